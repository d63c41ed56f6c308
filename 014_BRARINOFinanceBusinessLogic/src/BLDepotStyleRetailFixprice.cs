/*
 * Serves the API endpoints for store style retail price-fixing orders, covering order headers, the
 * stores and styles linked to an order, style prices, and status changes. Each endpoint reads
 * request values through self and rejects missing ids with CheckStringParams. It then opens a
 * DbBase in a using block and passes the work to a new DADepotStyleRetailFixprice. Order-level
 * store and style calls take the order key as "code", while single-row deletes and edits take a
 * row "id". EditStates reads the order's current flags with check_status and uses them to decide
 * whether an audit, posting, un-audit or un-posting may proceed.
 */
using System;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess.fields;
using Cloud.Public.DataAccess.system;
using Cloud.Public.DataAccess.finance;
using Cloud.Public.BusinessLogic.finance;
using BRARINO.Finance.DataAccess;
namespace BRARINO.Finance.BusinessLogic
{
    /// <summary>
    /// 财务管理-店铺零售定价单-业务处理
    /// </summary>
    [ApiAttr("财务管理-店铺零售定价单-业务处理")]
    public class BLDepotStyleRetailFixprice : BaseBusiness
    {
        #region 定价单 处理
        /// <summary>
        /// 获取单据表头显示字段
        /// </summary>
        [ApiAttr("business.finace.retailpricefix.qfields.get", "获取单据查询界面字段列表")]
        public CloudDataEntity GetQueryColumns()
        {
            // The column list comes from DAFinanceColumns alone and is serialized to JSON, so no
            // database connection is opened here.
            DAFinanceColumns daField = new DAFinanceColumns();
            CloudDataEntity ret = new CloudDataEntity();
            ret.Data = JsonHelper.ModelToJson(daField.GetdptStyleSellFixPrice());
            return ret;
        }
        /// <summary>
        /// 分页查询店铺款定价单
        /// </summary>
        [ApiAttr("business.finace.retailpricefix.item.get", "分页查询店铺款定价单")]
        public CloudDataEntity Query()
        {

            CloudDataEntity ret = new CloudDataEntity();

            using (DbBase dba = self.GetDbBase())
            {
                DADepotStyleRetailFixprice da = new DADepotStyleRetailFixprice();
                DbPageTable pt = new DbPageTable();
                // The page number comes straight from the "pageindex" request value. The DA call
                // fills this page table and returns it, replacing pt.
                pt.PageIndex = self.Get("pageindex").ToInt32();
                // The whole request parameter set is passed on as filters, plus d_type converted
                // to an integer.
                pt = da.query(dba, pt, self.Params, self.Get("d_type").ToInt32());
                ret.Data = pt.ToJson();
                // RecordCount is copied from the filled table so the client can work out how many
                // pages there are alongside the rows in Data.
                ret.RecordCount = pt.RecordCount;
            }
            return ret;
        }
        /// <summary>
        /// 新增店铺款式零售定价单
        /// </summary>
        [ApiAttr("business.finace.retailpricefix.item.add", "新增款式零售定价单")]
        public CloudDataEntity Add()
        {
            CloudDataEntity ret = new CloudDataEntity();

            using (DbBase dba = self.GetDbBase())
            {
                var da = new DADepotStyleRetailFixprice();
                var p = self.GetDbObject;

                var form = new DASystemFormBill();
                // The new header starts with state 0 (open) and with both chksure and sure at 0.
                // EditStates later reads these flags to allow auditing and then posting.
                var sm = new
                {
                    id = p.GetString("id"),
                    code = form.GetID(dba, EnumFormType.StyleRetailFixPrice, self.UserId, p.GetString("id")),
                    billno = p.GetValue("bill"),
                    state = 0,//单据状态	0为开立，1为通过，2为不通过，3为作废
                    d_type = p.GetValue("d_type"),
                    sell_type = p.GetValue("selltype"),
                    set_date = p.GetDateTime("set_date"),
                    set_text = p.GetValue("set_text"),
                    chksure = 0,
                    sure = 0,
                    comment = p.GetValue("comment"),
                    creator = self.UserName,
                    create_date = self.GetDate,
                    merchant_id = self.Merchant_Id
                };

                // The id is required. If it is missing, CheckStringParams throws before da.add
                // runs.
                this.self.CheckStringParams("id", sm.id);
                da.add(dba, sm);
                // The caller receives the generated code, not the id.
                ret.Data = sm.code;
            }
            return ret;
        }
        /// <summary>
        /// 修改店铺款式零售定价单
        /// </summary>
        [ApiAttr("business.finace.retailpricefix.item.edit", "修改店铺款式零售定价单")]
        public void Edit()
        {
            CloudDataEntity ret = new CloudDataEntity();

            using (DbBase dba = self.GetDbBase())
            {
                DADepotStyleRetailFixprice da = new DADepotStyleRetailFixprice();
                var p = self.GetDbObject;

                var form = new DASystemFormBill();
                // Only descriptive fields and modifier details are sent. The state, the audit and
                // posting flags, the code and the creator are left out, so this endpoint does not
                // send them to da.edit.
                var sm = new
                {
                    billno = p.GetValue("bill"),
                    d_type = p.GetValue("d_type"),
                    sell_type = p.GetValue("selltype"),
                    set_date = p.GetDateTime("set_date"),
                    set_text = p.GetValue("set_text"),
                    comment = p.GetValue("comment"),
                    modifyer = self.UserName,
                    modify_date = self.GetDate
                };
                // The id is checked only after sm has been built. The same id becomes the key
                // argument of da.edit.
                this.self.CheckStringParams("id", p.GetString("id"), true, 301);
                da.edit(dba, sm, p.GetString("id"));
            }
        }

        /// <summary>
        /// 删除店铺款式零售零售定价单
        /// </summary> 
        [ApiAttr("business.finace.retailpricefix.item.del", "删除店铺款式零售定价单")]
        public void Del()
        {
            using (DbBase dba = self.GetDbBase())
            {
                // Here the order is identified by "id", not by "code".
                var id = self.Get("id").Value;
                this.self.CheckStringParams("id", id, true, 301);
                DADepotStyleRetailFixprice da = new DADepotStyleRetailFixprice();
                // The delete runs inside an explicit transaction, and Commit is reached only if
                // da.del returns without throwing.
                dba.BeginTransaction();
                da.del(dba, id);
                dba.Commit();
            }
        }
        #endregion

        #region 店铺处理
        /// <summary>
        /// 获取零售定价单关联的店铺
        /// </summary>
        [ApiAttr("business.finace.retailpricefix.depot.get", "获取定价单关联的店铺")]
        public CloudDataEntity GetDepot()
        {
            CloudDataEntity ret = new CloudDataEntity();

            using (DbBase dba = self.GetDbBase())
            {
                // The order key is read from "code" and must be present before the linked stores
                // are loaded.
                var code = self.Get("code").Value;
                this.self.CheckStringParams("单据id", code, true, 301);
                DADepotStyleRetailFixprice da = new DADepotStyleRetailFixprice();
                ret.Data = JsonHelper.ModelToJson(da.getDepot(dba, code));
            }
            return ret;
        }

        /// <summary>
        /// 添加零售定价单关联的店铺
        /// </summary>
        [ApiAttr("business.finace.retailpricefix.depot.add", "添加定价单关联的店铺")]
        public void AddDepot()
        {
            // The key is validated before the connection is opened, so a missing code costs no
            // database work.
            var code = self.Get("code").Value;
            this.self.CheckStringParams("单据id", code, true, 301);
            using (DbBase dba = self.GetDbBase())
            {
                DADepotStyleRetailFixprice da = new DADepotStyleRetailFixprice();
                // The full request parameter set goes to addDepot, which takes the stores to link
                // from it.
                da.addDepot(dba, code, self.Params);
            }
        }

        /// <summary>
        ///  删除定价零售价单关联的店铺
        /// </summary> 
        [ApiAttr("business.finace.retailpricefix.depot.del", "删除定价单关联的店铺")]
        public void DelDepot()
        {
            using (DbBase dba = self.GetDbBase())
            {
                // This id is checked under the label 店铺编号 and is the only key passed to delDepot.
                // No order code is involved.
                var id = self.Get("id").Value;
                this.self.CheckStringParams("店铺编号", id, true, 301);
                DADepotStyleRetailFixprice da = new DADepotStyleRetailFixprice();
                da.delDepot(dba, id);
            }
        }

        /// <summary>
        /// 批量删除定价零售价单关联的店铺
        /// </summary>
        [ApiAttr("business.finace.retailpricefix.depot.rd", "批量删除定价单关联的店铺")]
        public void RemoveDepot()
        {
            // Unlike DelDepot, this takes the order code and hands the request parameters to
            // removeDepot for the batch removal.
            var code = self.Get("code").Value;
            this.self.CheckStringParams("单据id", code, true, 301);
            using (DbBase dba = self.GetDbBase())
            {
                DADepotStyleRetailFixprice da = new DADepotStyleRetailFixprice();
                da.removeDepot(dba, code, self.Params);
            }
        }

        /// <summary>
        /// 清空零售定价单关联的店铺
        /// </summary>
        [ApiAttr("business.finace.retailpricefix.depot.clear", "清空所有定价单关联的店铺")]
        public void ClearDepot()
        {
            // Only the order code is passed, and clearDepot receives no other parameters.
            var code = self.Get("code").Value;
            this.self.CheckStringParams("单据id", code, true, 301);
            using (DbBase dba = self.GetDbBase())
            {
                DADepotStyleRetailFixprice da = new DADepotStyleRetailFixprice();
                da.clearDepot(dba, code);
            }
        }
        #endregion

        #region 款式处理

        /// <summary>
        /// 添加零售定价单选择的款式
        /// </summary>
        [ApiAttr("business.finace.retailpricefix.style.add", "添加定价单选择的款式")]
        public void AddStyle()
        {
            // The order key for adding styles is read from the "id" request value, even though it
            // is held in a variable named code.
            var code = self.Get("id").Value;
            this.self.CheckStringParams("单据id", code, true, 301);
            using (DbBase dba = self.GetDbBase())
            {
                DADepotStyleRetailFixprice da = new DADepotStyleRetailFixprice();
                da.addStyle(dba, code, self.Params);//传入code分支
            }
        }

        /// <summary>
        /// 选择款式定价方案拷贝到零售款式定价明细
        /// </summary>
        [ApiAttr("business.finace.retailpricefix.follow.copy", "拷贝款式定价方案到零售款式定价明细")]
        public void CopyFollowToSty()
        {
            // Two keys are required: the order code, and follow_id naming the pricing plan whose
            // entries are copied into this order's style details.
            var code = self.Get("code").Value;
            var follow_id = self.Get("follow_id").Value;//定价方案单
            this.self.CheckStringParams("单据id", code, true, 301);
            this.self.CheckStringParams("单id", follow_id, true, 301);
            using (DbBase dba = self.GetDbBase())
            {
                DADepotStyleRetailFixprice da = new DADepotStyleRetailFixprice();
                // The remaining request parameters are also passed through to copyFollowToSty.
                da.copyFollowToSty(dba, code, follow_id, self.Params);
            }
        }

            /// <summary>
        /// 零售定价单款式分页查询
        /// </summary>
        [ApiAttr("business.finace.retailpricefix.style.get", "分页查询定价单款式明细")]
        public CloudDataEntity GetStylePage()
        {
            CloudDataEntity ret = new CloudDataEntity();
            using (DbBase dba = self.GetDbBase())
            {
                // This follows the same paging pattern as Query, but is limited to one order code
                // and passes no other filters.
                var code = self.Get("code").Value;
                this.self.CheckStringParams("单据id", code, true, 301);
                DbPageTable pt = new DbPageTable();
                pt.PageIndex = this.self.Get("pageindex").ToInt32();
                DADepotStyleRetailFixprice da = new DADepotStyleRetailFixprice();
                pt = da.getStylePage(dba, pt, code);
                ret.RecordCount = pt.RecordCount;
                ret.Data = pt.ToJson();
            }
            return ret;
        }

        /// <summary>
        /// 删除零售定价单款式
        /// </summary>
        [ApiAttr("business.finace.retailpricefix.style.del", "删除零售定价单款式")]
        public void DelStyle()
        {
            CloudDataEntity ret = new CloudDataEntity();
            using (DbBase dba = self.GetDbBase())
            {
                DADepotStyleRetailFixprice da = new DADepotStyleRetailFixprice();
                // Get is called on the base class here, not through self. The value is a style row
                // id checked under the label 款式id.
                var code = Get("id").Value;
                this.self.CheckStringParams("款式id", code, true, 301);
                da.delstyle(dba, code);
            }
        }


        /// <summary>
        /// 清空零售定价单款式明细
        /// </summary>
        [ApiAttr("business.finace.retailpricefix.style.clear", "清空零售定价单款式明细")]
        public void ClearStyle()
        {
            CloudDataEntity ret = new CloudDataEntity();
            using (DbBase dba = self.GetDbBase())
            {
                DADepotStyleRetailFixprice da = new DADepotStyleRetailFixprice();
                // The order code comes from "code", and all style detail rows for that order are
                // cleared in one DA call.
                var code = Get("code").Value;
                this.self.CheckStringParams("单据id", code, true, 301);
                da.clearstyle(dba, code);
            }
        }

        /// <summary>
        /// 选定后删除零售定价单中的款式
        /// </summary>
        [ApiAttr("business.finace.retailpricefix.stylesel.del", "删除定价单中选定的款式")]
        public void DelStyleSel()
        {
            // The order code identifies the order, and the request parameters carry the selected
            // styles for delStyleSel.
            var code = self.Get("code").Value;
            this.self.CheckStringParams("单据id", code, true, 301);
            using (DbBase dba = self.GetDbBase())
            {
                DADepotStyleRetailFixprice da = new DADepotStyleRetailFixprice();
                da.delStyleSel(dba, code, self.Params);
            }
        }


        /// <summary>
        /// 批量修改零售定价单中的款式价格
        /// </summary>
        [ApiAttr("business.finace.retailpricefix.style.batch", "批量修改定价单中的款式价格")]
        public void BatchEditStyle()
        {
            CloudDataEntity ret = new CloudDataEntity();
            using (DbBase dba = self.GetDbBase())
            {
                DADepotStyleRetailFixprice da = new DADepotStyleRetailFixprice();
                // The value is passed on as an unparsed string and is not validated here. How it
                // is interpreted depends on dtype.
                string value = Get("value").Value;
                string code = Get("code").Value; //单据id
                // dtype 0 means a rate and 1 means a fixed price. Any other integer is still
                // passed through to batcheditstyle unchanged.
                int dtype = self.Get("dtype").ToInt32();//0率、1固价
                this.self.CheckStringParams("单据id", code, true, 301);
                da.batcheditstyle(dba, value, code, dtype);
            }
        }


        /// <summary>
        /// 单行修改零售定价单中的款式价格
        /// </summary>
        [ApiAttr("business.finace.retailpricefix.style.edit", "单行修改定价单中的款式价格")]
        public void EditStylePrice()
        {
            using (DbBase dba = self.GetDbBase())
            {
                var p = self.GetDbObject;
                // The three price fields are forwarded exactly as read. This method does no
                // calculation between x_price, discount and s_price.
                var sm = new
                {
                    x_price = p.GetValue("x_price"),
                    discount = p.GetValue("discount"),
                    s_price = p.GetValue("s_price")
                };
                // The key is a single style row id, not the order code.
                string code = p.GetString("id");//款式id
                this.self.CheckStringParams("款式id", code, true, 301);
                DADepotStyleRetailFixprice da = new DADepotStyleRetailFixprice();
                da.editStylePrice(dba, sm, code);
            }
        }
        #endregion

        #region 审核，反审，登账，反登账
        /// <summary>
        /// 修改定价单的状态
        /// </summary>
        [ApiAttr("business.finace.retailpricefix.states.edit", "修改定价单的状态")]
        public void EditStates()
        {
            using (DbBase dba = self.GetDbBase())
            {
                var p = self.GetDbObject;
                var id = p.GetString("id");
                DateTime date = p.GetDateTime("date"); //日期
                string comment = p.GetString("comment"); //备注
                // The requested transition comes from "states". Branch 0 and any unlisted value
                // fall through without changes.
                var states = p.GetInt32("states");//状态  审核=1,登账=2,反审核=3,反登账=4
                self.CheckIntParams("状态", states, true, 301);
                this.self.CheckStringParams("单据编号", id, true, 301);
                this.self.CheckDateTimeParams("日期", date, true, 301);
                DADepotStyleRetailFixprice da = new DADepotStyleRetailFixprice();
                // The current record is loaded once before the switch. A null dt means no order
                // with this id, and each active branch tests for that itself.
                DbObject dt = da.check_status(dba, id);
                switch (states)
                {
                    case 0: //开立
                        break;
                    case 1: //审核
                        {
                            this.self.CheckDateTimeParams("日期", date, true, 301);
                            // check_chksure is called before the null and already-audited checks
                            // that follow.
                            da.check_chksure(dba, id);
                            if (dt == null) { throw new ResultException("此单不存在，不允许审核！"); }
                            // An order can be audited only once. If chk_sure is already 1, the
                            // request is rejected with no write.
                            if (dt.GetInt32("chk_sure") == 1) { throw new ResultException("此单据已审核，不允许再次审核！"); }
                            // The audit sets chksure and states to 1 and takes chk_date from the
                            // request date. sure_date is set to the server's current date.
                            var sm = new
                            {
                                chksure = 1,
                                states = 1,
                                chker = self.UserId,
                                chkname = self.UserName,
                                chk_date = date,
                                suretext = comment,
                                sure_date = self.GetDate,//登账日期
                                update_user = this.self.UserName
                            };
                            var sm1 = new
                            {
                                id = id
                            };
                            da.edit_status(dba, sm, sm1);
                        } break;
                    case 2: //登账
                        {
                            this.self.CheckDateTimeParams("日期", date, true, 301);//记录日期

                            if (dt == null) { throw new ResultException("此单不存在，不允许登帐！"); }
                            // Posting needs three things: the order exists, sure is 0 and chk_sure
                            // is not 0. Because the test is != 0, the value 2 written below also
                            // counts as already posted.
                            if (dt.GetInt32("sure") != 0) { throw new ResultException("此单据已登账，不允许再次登账！"); }
                            if (dt.GetInt32("chk_sure") == 0) { throw new ResultException("此单据没有审核，不允许登账！"); }

                            // sure is written as 2. The request date is stored as record_date, and
                            // sure_date is set to the current date.
                            var sm = new
                            {
                                sure = 2,
                                states = 1,
                                creator = self.UserId,
                                creator_name = self.UserName,
                                record_date = date,
                                suretext = comment,
                                sure_date = self.GetDate,//登账日期
                                update_user = this.self.UserName
                            };
                            var sm1 = new
                            {
                                id = id
                            };
                            // The status is written before the statistics rows are added, and both
                            // calls share one transaction.
                            dba.BeginTransaction();
                            da.edit_status(dba, sm, sm1);

                            // The statistics writer is built from the same request parameters and
                            // writes through the same dba, so its rows share the open transaction.
                            var sellstyPricetj = new BLSellstyPricetj(this.self.Params);
                            sellstyPricetj.AddRetailPricefixSty(dba, id);//定价单登账写入表core_pricing_tj。
                            dba.Commit();
                        } break;
                    case 3: //反审核
                        {
                            // Un-auditing needs an audited order that has not been posted. For
                            // example, with chk_sure 1 and sure 2, the request is rejected here.
                            if (dt == null) { throw new ResultException("此单不存在，不允许审核！"); }
                            if (dt.GetInt32("chk_sure") == 0) { throw new ResultException("此单据没有审核，不允许反审核！"); }
                            if (dt.GetInt32("sure") != 0) { throw new ResultException("此单据已登帐，不允许反审核！"); }

                            // chksure and states both return to 0, so the order can be audited
                            // again through branch 1.
                            var sm = new
                            {
                                chksure = 0,
                                states = 0,
                                chker = self.UserId,
                                chkname = self.UserName,
                                chk_date = self.GetDate,
                                sure_date = self.GetDate,//反审核，登账日期，状态清空
                                update_user = this.self.UserName
                            };
                            var sm1 = new
                            {
                                id = id
                            };
                            da.edit_status(dba, sm, sm1);
                        } break;
                    case 4: //反登账
                        {
                            if (dt == null) { throw new ResultException("此单不存在，不允许审核！"); }
                            // Un-posting checks only that sure is non-zero. It does not test
                            // chk_sure.
                            if (dt.GetInt32("sure") == 0) { throw new ResultException("此单据没有登账，不允许反登账！"); }
                            // sm leaves chksure out and sets states 1 and sure 0. For example,
                            // after posting (chk_sure 1, sure 2), un-posting sets sure back to 0.
                            // The order then passes the un-audit checks in branch 3 and may also
                            // be posted again through branch 2.
                            var sm = new
                            {
                                states = 1, //反登账，状态变成审核
                                sure = 0,
                                creator = self.UserId,
                                creator_name = self.UserName,
                                record_date = self.GetDate, //反登账，记录日期，状态清空
                                sure_date = self.GetDate,//登账日期
                                update_user = this.self.UserName
                            };
                            var sm1 = new
                            {
                                id = id
                            };
                            // The status change is written first, then the statistics rows added
                            // at posting are removed for this order id, in one transaction.
                            dba.BeginTransaction();
                            da.edit_status(dba, sm, sm1);

                            // The statistics removal goes through DASellstyPricetj directly, while
                            // posting adds the rows through BLSellstyPricetj.
                            var stytj = new DASellstyPricetj();
                            stytj.delRetailPricefixSty(dba, id);//定价单反登账处理*core_pricing_tj。
                            dba.Commit();
                        } break;
                    default: break;
                }

            }
        }

        #endregion

    }
}
