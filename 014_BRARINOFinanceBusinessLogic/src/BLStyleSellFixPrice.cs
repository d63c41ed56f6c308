/*
 * Handles the style shipping-price and retail-price plan bills as API endpoints: the query field
 * list, paged lists, creating and editing bill headers, deleting bills, managing each bill's style
 * lines, and moving a bill through audit and posting. Each method opens a DbBase connection in a
 * using block, reads request values through self, and hands the work to a new DAStyleSellFixPrice
 * or DASystemFormBill object. A bill starts at status 0 with chk_sure and sure both 0. EditStates
 * moves it to audited (status 1, chk_sure 1) and then posted (status 2, sure 1), and can step it
 * back one stage at a time.
 */
using System;
using System.Text;
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.DataAccess.system;
using Cloud.Public.DataAccess.fields;
using Cloud.Public.Entity;
using System.Web;
using BRARINO.Finance.DataAccess;

namespace BRARINO.Finance.BusinessLogic
{
    /// <summary>
    /// 财务管理-款式发货定价方案
    /// </summary>
    [ApiAttr("财务管理-款式发货定价模板业务")]
    public class BLStyleSellFixPrice : BaseBusiness
    {
        /// <summary>
        /// 获取相应查询列表
        /// </summary>
        /// <returns>查询的列表</returns>
        [ApiAttr("business.finace.sellpricetmp.qfields.get", "获取单据查询界面字段列表")]
        public CloudDataEntity GetQueryColumns()
        {
            // No database connection is opened here. The column definitions come straight from
            // DAFinanceColumns.GetStyleSellPriceTemplate and are serialized to JSON into Data.
            DAFinanceColumns com = new DAFinanceColumns();
            CloudDataEntity entity = new CloudDataEntity();
            entity.Data = Cloud.Public.JsonHelper.ModelToJson(com.GetStyleSellPriceTemplate());
            return entity;
        }
        /// <summary>
        /// 分页查询款式发货定价模板
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.finace.sellpricetmp.item.get", "分页查询款式发货定价方案")]
        public CloudDataEntity Query()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                DAStyleSellFixPrice dAStyleSellFixPrice = new DAStyleSellFixPrice();
                DbPageTable dbPageTable = new DbPageTable();
                // Only the page index is taken from the request, from the "pageindex" key. The
                // page size is not set in this method.
                dbPageTable.PageIndex = self.Get("pageindex").ToInt32();
                // The last argument 1 selects the shipping-price variant. QueryRetail makes the
                // same call with 0, and that flag is the only difference between the two
                // endpoints. The DA returns the page table that replaces the one passed in.
                dbPageTable = dAStyleSellFixPrice.query(dbBase, dbPageTable, self.Params, 1);
                entity.Data = dbPageTable.ToJson();
                // RecordCount carries the total match count for the pager, while Data holds only
                // the rows of the requested page.
                entity.RecordCount = dbPageTable.RecordCount;
            }
            return entity;
        }
        /// <summary>
        /// 分页查询款式零售定价模板
        /// </summary>
        [ApiAttr("business.finace.retailpricetmp.item.get", "分页查询款式零售定价方案")]
        public CloudDataEntity QueryRetail()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                DAStyleSellFixPrice dAStyleSellFixPrice = new DAStyleSellFixPrice();
                DbPageTable dbPageTable = new DbPageTable();
                dbPageTable.PageIndex = self.Get("pageindex").ToInt32();
                // Flag 0 picks the retail-price variant of the same query Query runs with 1.
                dbPageTable = dAStyleSellFixPrice.query(dbBase, dbPageTable, self.Params, 0);
                entity.Data = dbPageTable.ToJson();
                entity.RecordCount = dbPageTable.RecordCount;
            }
            return entity;
        }
        /// <summary>
        /// 新增发货定价
        /// </summary>
        [ApiAttr("business.finace.sellpricetmp.item.add", "新增款式发货定价方案")]
        public CloudDataEntity Add()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                DAStyleSellFixPrice dAStyleSellFixPrice = new DAStyleSellFixPrice();
                DbObject obj = self.GetDbObject;
                DASystemFormBill dASystemFormBill = new DASystemFormBill();
                string creator_id = self.UserId;
                // The new header is built with status 0 and with chk_sure and sure set to 0, so it
                // starts unaudited and unposted until EditStates advances it. Its code is
                // generated by DASystemFormBill.GetID from the shipping-price form type, the
                // current user id and the client-supplied id.
                var param = new
                {
                    id = obj.GetString("id"),
                    code = dASystemFormBill.GetID(dbBase, Cloud.Public.Entity.EnumFormType.款式发货定价, creator_id, obj.GetString("id")),
                    bill = obj.GetValue("bill"),
                    status = 0,
                    d_type = obj.GetValue("d_type"),
                    selltype = obj.GetValue("selltype"),
                    set_date = obj.GetDateTime("set_date"),
                    set_text = obj.GetValue("set_text"),
                    chk_sure = 0,
                    sure = 0,
                    comment = obj.GetValue("comment"),
                    creator_name = self.UserName,
                    created = self.GetDate
                };
                // The id is validated only after param, and with it the generated code, has been
                // built. The error code 301 is the one every parameter check in this class uses.
                self.CheckStringParams("id", param.id, true, 301);
                dAStyleSellFixPrice.add(dbBase, param);
                // The caller gets back the generated bill code, not the id it sent.
                entity.Data = param.code;
            }
            return entity;
        }
        /// <summary>
        /// 编辑发货定价
        /// </summary>
        [ApiAttr("business.finace.sellpricetmp.item.edit", "修改款式发货定价方案")]
        public void Edit()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                DAStyleSellFixPrice dAStyleSellFixPrice = new DAStyleSellFixPrice();
                DbObject obj = self.GetDbObject;
                DASystemFormBill dASystemFormBill = new DASystemFormBill();
                // Only user-editable columns are included, so Edit cannot change status, chk_sure,
                // sure, code or creator fields. The row key goes to edit separately as the third
                // argument.
                var param = new
                {
                    bill = obj.GetValue("bill"),
                    d_type = obj.GetValue("d_type"),
                    selltype = obj.GetValue("selltype"),
                    set_date = obj.GetDateTime("set_date"),
                    set_text = obj.GetValue("set_text"),
                    comment = obj.GetValue("comment"),
                    modifier_name = self.UserName,
                    modified = self.GetDate,
                };
                // The id is read from obj again because param has no id member.
                self.CheckStringParams("id", obj.GetString("id"), true, 301);
                dAStyleSellFixPrice.edit(dbBase, param, obj.GetString("id"));
            }
        }
        /// <summary>
        /// 删除发货定价
        /// </summary>
        [ApiAttr("business.finace.sellpricetmp.item.del", "删除款式发货定价方案")]
        public void Del()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                // The raw "id" string is passed to del unchanged, so any multi-id format is
                // interpreted by del.
                string ids = self.Get("id").Value;
                self.CheckStringParams("id", ids, true, 301);
                DAStyleSellFixPrice dAStyleSellFixPrice = new DAStyleSellFixPrice();
                // The delete runs inside an explicit transaction. Commit is reached only if del
                // returns without throwing.
                dbBase.BeginTransaction();
                dAStyleSellFixPrice.del(dbBase, ids);
                dbBase.Commit();
            }
        }
        /// <summary>
        /// 获取发货定价方案-款式明细表
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.finace.sellpricetmp.style.get", "分页查询定价方案款式明细")]
        public CloudDataEntity GetStylePage()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                // Style lines are paged by the bill code, and a missing code is rejected before
                // any query runs.
                string code = self.Get("code").Value;
                self.CheckStringParams("单据id", code, true, 301);
                DbPageTable dbPageTable = new DbPageTable();
                dbPageTable.PageIndex = self.Get("pageindex").ToInt32();
                DAStyleSellFixPrice dASty = new DAStyleSellFixPrice();
                dbPageTable = dASty.getStylePage(dbBase, dbPageTable, code);
                entity.RecordCount = dbPageTable.RecordCount;
                entity.Data = dbPageTable.ToJson();
            }
            return entity;
        }

        /// <summary>
        /// 添加款式发货定价方案
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.finace.sellpricetmp.style.add", "添加款式发货定价方案")]
        public void AddStyle()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                DAStyleSellFixPrice dASty = new DAStyleSellFixPrice();
                // The id and the whole request parameter set are passed to addstyle. This method
                // checks none of them.
                string value = Get("id").Value;
                dASty.addstyle(dbBase, value, self.Params);
            }
        }
        /// <summary>
        /// 添加零售定价方案款式明细
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.finace.retailpricetmp.style.add", "添加零售定价方案款式明细")]
        public void AddRetailStyle()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                DAStyleSellFixPrice dASty = new DAStyleSellFixPrice();
                string value = Get("id").Value;
                // This is the retail counterpart of AddStyle: the same inputs go to
                // addRetailStyle, with no checks here.
                dASty.addRetailStyle(dbBase, value, self.Params);
            }
        }
        /// <summary>
        /// 删除款式发货定价方案
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.finace.sellpricetmp.style.del", "删除款式发货定价方案")]
        public void DelStyle()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                DAStyleSellFixPrice dASty = new DAStyleSellFixPrice();
                string ids = Get("id").Value;
                // These are style line ids, so DelStyle removes individual lines rather than whole
                // bills.
                self.CheckStringParams("款式id", ids, true, 301);
                dASty.delstyle(dbBase, ids);
            }
        }
        /// <summary>
        /// 清空款式发货定价方案
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.finace.sellpricetmp.style.clear", "清空款式发货定价方案")]
        public void ClearStyle()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                DAStyleSellFixPrice dASty = new DAStyleSellFixPrice();
                // ClearStyle works on every line of one bill, identified by its code, which must
                // be non-empty.
                string code = Get("code").Value;
                self.CheckStringParams("单据id", code, true, 301);
                dASty.clearstyle(dbBase, code);
            }
        }
        /// <summary>
        /// 批量修改款式发货定价方案
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.finace.sellpricetmp.style.batch", "批量修改款式发货定价方案")]
        public void BatchEditStyle()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                DAStyleSellFixPrice dASty = new DAStyleSellFixPrice();
                string value = Get("value").Value;
                string code = Get("code").Value;
                // The dtype mode and value are forwarded as given, and only code is validated
                // before batcheditstyle runs.
                int dtype = self.Get("dtype").ToInt32();
                self.CheckStringParams("单据id", code, true, 301);
                dASty.batcheditstyle(dbBase, value, code, dtype);
            }
        }
        /// <summary>
        /// 发货定价单据状态编辑
        /// </summary>
        [ApiAttr("business.finace.sellpricetmp.states.edit", "编辑款式发货定价方案状态")]
        public void EditStates()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                
                // One endpoint serves four transitions, chosen by the integer "states": 1 audit, 2
                // post, 3 reverse audit, 4 reverse posting.
                DbObject obj = self.GetDbObject;
                string id = obj.GetString("id");
                DateTime date = obj.GetDateTime("date");
                string comment = obj.GetString("comment");
                int states = obj.GetInt32("states");
                self.CheckIntParams("状态", states, true, 301);
                self.CheckStringParams("id", id, true, 301);
                DAStyleSellFixPrice dAStyle = new DAStyleSellFixPrice();
                // The bill's current flags are read once here, before the switch, and every case
                // checks this snapshot. When no bill with this id is found, nbill is null and each
                // case throws.
                var nbill = dAStyle.check_status(dbBase, id);
                string modifier_id = self.UserId;
                string modifier_name = self.UserName;
                DateTime modified = self.GetDate;
                var time_now = self.GetDate;
                // Worked example: a new bill (chk_sure 0, sure 0) under states 1 becomes status 1.
                // Under 2 it then becomes status 2 with sure 1. Under 4 it returns to status 1,
                // and under 3 it returns to status 0. A states value outside 1–4 matches no case,
                // so nothing is written.
                switch (states)
                {
                    //审核
                    case 1:
                        {
                            // Audit requires a date from the request, which is stored as chk_date.
                            // The reversal cases stamp server time instead.
                            self.CheckDateTimeParams("日期", date, true, 301);
                            dAStyle.check_chksure(dbBase, id);
                            if (nbill == null)
                            {
                                throw new ResultException("此单不存在，不允许审核！");
                            }
                            if (nbill.GetInt32("chk_sure") == 1)
                            {
                                throw new ResultException("此单据已审核，不允许再次审核！");
                            }
                            // The first anonymous object holds the columns to set. The second
                            // passes the bill id separately from those values.
                            dAStyle.edit_status(dbBase, new
                            {
                                status = 1,
                                chk_sure = 1,
                                chk_modifier_id = modifier_id,
                                chk_modifier_name = modifier_name,
                                chk_date = date,
                                comment = comment,
                                modified = modified,
                                modifier_name = modifier_name,
                            }, new
                            {
                                id
                            });

                        }
                        break;
                    //登账
                    case 2:
                        {
                            self.CheckDateTimeParams("日期", date, true, 301);
                            if (nbill == null)
                            {
                                throw new ResultException("此单不存在，不允许登帐！");
                            }
                            if (nbill.GetInt32("sure") == 1)
                            {
                                throw new ResultException("此单据已登账，不允许再次登账！");
                            }
                            // Posting is allowed only on an audited bill, so a bill cannot skip
                            // from status 0 to 2.
                            if (nbill.GetInt32("chk_sure") == 0)
                            {
                                throw new ResultException("此单据没有审核，不允许登账！");
                            }
                            dAStyle.edit_status(dbBase, new
                            {
                                status = 2,
                                sure = 1,
                                sure_modifier_id = modifier_id,
                                sure_modifier_name = modifier_name,
                                sure_date = date,
                                comment = comment,
                                modified = modified,
                                modifier_name = modifier_name,
                            }, new { id });
                        }
                        break;
                    //反审核
                    case 3:
                        {
                            if (nbill == null)
                            {
                                throw new ResultException("此单不存在，不允许审核！");
                            }
                            if (nbill.GetInt32("chk_sure") == 0)
                            {
                                throw new ResultException("此单据没有审核，不允许反审核！");
                            }
                            // A posted bill cannot be un-audited; it must be un-posted with states
                            // 4 first.
                            if (nbill.GetInt32("sure") == 1)
                            {
                                throw new ResultException("此单据已登帐，不允许反审核！");
                            }
                            // comment is not part of this update. chk_date and chk_modifier are
                            // overwritten with the server time and the reversing user.
                            dAStyle.edit_status(dbBase, new
                            {
                                status = 0,
                                chk_sure = 0,
                                chk_modifier_id = modifier_id,
                                chk_modifier_name = modifier_name,
                                chk_date = time_now,
                                modified = modified,
                                modifier_name = modifier_name,
                            }, new { id });
                        }
                        break;
                    //反登账
                    case 4:
                        {
                            if (nbill == null)
                            {
                                throw new ResultException("此单不存在，不允许审核！");
                            }
                            // Reverse posting checks only the sure flag. It restores status 1 with
                            // chk_sure untouched, so the bill stays audited.
                            if (nbill.GetInt32("sure") == 0)
                            {
                                throw new ResultException("此单据没有登账，不允许反登账！");
                            }
                            dAStyle.edit_status(dbBase, new
                            {
                                status = 1,
                                sure = 0,
                                sure_modifier_id = modifier_id,
                                sure_modifier_name = modifier_name,
                                sure_date = time_now,
                                modified = modified,
                                modifier_name = modifier_name,
                            }, new { id });
                        }
                        break;
                }

            }
        }
    }
}
