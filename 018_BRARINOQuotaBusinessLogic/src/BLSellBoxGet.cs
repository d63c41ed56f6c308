/*
 * Receives dispatched goods box by box. API entry points return the query field layout and paged
 * receipt documents, record received quantities per box line, confirm or clear boxes, check
 * whether a document is ready for receipt, and build a discrepancy document from the gap between
 * shipped and received counts. Each entry point reads its input through self, opens a DbBase in a
 * using block, and hands SQL work to DASellBoxGet. Two private guards, check_box_get and
 * check_get_sure, load the parent document with getItem2 and throw ResultException according to
 * its sure, getchk_sure and get_sure flags. System parameter P1002024 switches InputGetNums
 * between strict scanning against packed lines and accepting unlisted items, and gates
 * EditGetNums.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Cloud.Public.Entity;
using Cloud.Public;
using BRARINO.Quota.DataAccess;
using System.Data;
using Cloud.Public.DataAccess.system;
using System.Data.SqlClient;
using Cloud.Public.BusinessLogic.domain;
using Cloud.Public.BusinessLogic.basics;
using Cloud.Public.BusinessLogic.system;

namespace BRARINO.Quota.BusinessLogic
{
    /// <summary>
    /// Every method takes request parameters, system parameters, the current user, new ids and
    /// database access from self.
    /// </summary>
    [ApiAttr("配发管理-商品发货-按箱收货-业务")]
    public class BLSellBoxGet : BaseBusiness
    {

        #region 实现接口上的方法
        /// <summary>
        /// Needs no database access: serializes the fixed column list from getqfields to JSON in
        /// Data.
        /// </summary>
        [ApiAttr("business.sellboxget.query.fields.get", "获取查询界面字段列表")]
        public CloudDataEntity GetQueryFields()
        {
            CloudDataEntity querydata = new CloudDataEntity();
            querydata.Data = JsonHelper.ModelToJson<List<CloudFieldEntity>>(getqfields());
            return querydata;
        }


        /// <summary>
        /// Returns one page of receipt documents as JSON, plus the total row count in RecordCount.
        /// </summary>
        [ApiAttr("business.sellboxget.data.page.get", "分页查询收货单据")]
        public CloudDataEntity QueryData()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dbbase = self.GetDbBase())
            {
                DbPageTable pdata = new DbPageTable();
                DASellBoxGet da = new DASellBoxGet();
                // Only PageIndex is set here. The other filters travel in self.Params to
                // PageQuery, and the table it returns replaces pdata.
                pdata.PageIndex = self.Get("pageindex").ToInt32();
                pdata = da.PageQuery(dbbase, pdata, self.Params);

                result.Data = pdata.ToJson();
                // RecordCount is returned apart from Data so the caller can page over the full
                // result, not just this page.
                result.RecordCount = pdata.RecordCount;
            }
            return result;
        }

        /// <summary>
        /// Overwrites a line's get_nums with the given value instead of adding to it, which is why
        /// the attribute marks it as single-user.
        /// </summary>
        [ApiAttr("business.sellboxget.sub.getnums.edit", "手工修改收货数量-不支持多人操作")]
        public void EditGetNums()
        {

            string cz_id = self.Get("cz_id").Value;
            int form_type = self.Get("form_type").AsInt32;
            // cz_id and box_id are both checked with CheckStringParams before any database work
            // starts.
            self.CheckStringParams("单据编号", cz_id, true, 301);

            string box_id = self.Get("box_id").AsString;
            self.CheckStringParams("装箱单号", box_id, true, 301);

            using (DbBase dbbase = self.GetDbBase())
            {
                // getobj is the request row. Its id picks the sub line and its nums becomes the
                // new received count.
                DbObject getobj = self.GetDbObject;
                DASellBoxGet da = new DASellBoxGet();
                // The parent document must be approved (sure non-zero) and not yet receipt-checked
                // (getchk_sure zero). Otherwise a ResultException stops the call before any write.
                DbObject getitem = da.getItem(dbbase, cz_id, form_type);
                if (getitem.GetInt32("sure") == 0)
                {
                    throw new ResultException("单据没有审核，不允许此操作！");
                }
                if (getitem.GetInt32("getchk_sure") > 0)
                {
                    throw new ResultException("单据已收货，不允许此操作！");
                }
                // The write happens only when P1002024 is true. When it is false the method
                // returns without changing anything.
                bool cansureget = self.SystemParams.GetBoolean("P1002024");
                if (cansureget)
                {

                    dbbase.BeginTransaction();
                    // Sets the stored value rather than adding: a line holding 3 that is sent nums
                    // 5 ends at 5, not 8. The row is found by getobj's id, not by box_id.
                    da.updateSub(dbbase, new { get_nums = getobj.GetInt32("nums") }, new { id = getobj.GetString("id") });

                    dbbase.Commit();
                }

            }
        }

        /// <summary>
        /// Adds a scanned quantity to a box line's received count. Tag 0 means an existing line was
        /// updated and Data holds {nums: new total}. Tag 1 means a new line was created and Data
        /// holds that line.
        /// </summary>
        [ApiAttr("business.sellboxget.sub.getnums.add", "扫描录入收货数量-支持多人")]
        public CloudDataEntity InputGetNums()
        {
            CloudDataEntity result = new CloudDataEntity();

            string cz_id = self.Get("cz_id").Value;
            int form_type = self.Get("form_type").AsInt32;
            self.CheckStringParams("单据编号", cz_id, true, 301);

            string box_id = self.Get("box_id").AsString;
            self.CheckStringParams("装箱单号", box_id, true, 301);

            using (DbBase dbbase = self.GetDbBase())
            {
                
                // getobj supplies clothing_id and nums. nums is added to the stored get_nums, so a
                // negative value lowers the count; a resulting total below zero is refused.
                DbObject getobj = self.GetDbObject;
                DASellBoxGet da = new DASellBoxGet();
                DbObject getitem = da.getItem(dbbase, cz_id, form_type);
                if (getitem.GetInt32("sure") == 0)
                {
                    throw new ResultException("单据没有审核，不允许此操作！");
                }
                if (getitem.GetInt32("getchk_sure") > 0)
                {
                    throw new ResultException("单据已收货，不允许此操作！");
                }

                bool cansureget = self.SystemParams.GetBoolean("P1002024");
                if (!cansureget)
                {
                    // The box line is looked up by box and item code, so each item appears at most
                    // once per box. Both branches rely on this. The line is read inside the
                    // transaction and locked until the commit, so a concurrent scan of the same
                    // item waits and adds to this one's total.
                    dbbase.BeginTransaction();
                    DbObject box_sub = da.getBoxSub(dbbase, box_id, getobj.GetString("clothing_id"));
                    // Worked case: packed nums 10, get_nums 7. A scan of 2 gives 9 and is saved. A
                    // scan of 4 gives 11, exceeds 10, and is refused with a message showing 10, 7
                    // and 4.
                    int new_get = getobj.GetInt32("nums") + box_sub.GetInt32("get_nums");
                    if (new_get < 0)
                    {
                        throw new ResultException("收货数量不允许小于【0】！");
                    }
                    // An empty result means the item is not on this box's packing list, which
                    // strict mode refuses. The message shows the request's sellbox value, not
                    // box_id.
                    if (box_sub.IsEmpty())
                    {
                        throw new ResultException(string.Format("商品条码在明细中不存在，箱号【{0}】！",self.Get("sellbox").Value));
                    }
                    if (new_get > box_sub.GetInt32("nums"))
                    {
                        throw new ResultException(string.Format("超出当前箱装箱数量，装箱数量【{0}】已收货【{1}】本次扫描【{2}】！", box_sub.GetInt32("nums"), box_sub.GetInt32("get_nums"), getobj.GetInt32("nums")));
                    }


                    // The row is addressed by the id of the line just looked up, so only this item
                    // in this box changes.
                    da.updateSub(dbbase, new { get_nums = new_get }, new { id = box_sub.GetString("id") });

                    dbbase.Commit();

                    // The caller receives only the new running total, not the whole line.
                    result.Tag = 0;
                    result.Data = JsonHelper.ModelToJson<DbObject>(new DbObject("nums", new_get));
                }
                else
                {
                    // Lenient mode: the same sum and negative check, but with no cap at the packed
                    // quantity, and unknown items are added to the box.
                    dbbase.BeginTransaction();
                    DbObject box_sub = da.getBoxSub(dbbase, box_id, getobj.GetString("clothing_id"));
                    int new_nums = getobj.GetInt32("nums") + box_sub.GetInt32("get_nums");// 旧的加上扫描
                    if (new_nums < 0)
                    {
                        throw new ResultException("收货数量不允许小于【0】！");
                    }
                    if (box_sub.IsEmpty()) // 并且不存在，那么就增加装箱单明细
                    {
                        // The new line records nums 0 (nothing was packed) and get_nums equal to
                        // the scan total, with box_id as its code. A first scan of 1 on an
                        // unlisted item gives packed 0, received 1.
                        var tuple_list = new { id = self.NewId, code = box_id, clothing_id = getobj.GetString("clothing_id"), nums = 0, get_nums = new_nums };
                        da.addSubClothing(dbbase, tuple_list);

                        dbbase.Commit();
                        result.Tag = 1;
                        // Tag 1 tells the caller to add a row. The full new line is read back
                        // through getNewClothingItem after the commit.
                        result.Data = JsonHelper.ModelToJson<DbObject>(da.getNewClothingItem(dbbase, tuple_list));
                    }
                    else
                    {
                        // There is no upper bound here: packed 10, received 10, scan 1 gives 11
                        // and is saved.
                        da.updateSub(dbbase, new { get_nums = new_nums }, new { id = box_sub.GetString("id") });

                        dbbase.Commit();

                        result.Tag = 0;
                        result.Data = JsonHelper.ModelToJson<DbObject>(new DbObject("nums", new_nums));
                    }

                }
            }
            return result;
        }

        /// <summary>
        /// Validates the document named by code with check_box_get, then runs updateGetSub2 for
        /// box_id and the current user inside a transaction.
        /// </summary>
        [ApiAttr("business.sellboxget.subbox.nums.get", "读入当前箱")]
        public void GetBoxNums()
        {
            
            string box_id = self.Get("box_id").Value;
            string  code= self.Get("code").Value;
            self.CheckStringParams("装箱单号", box_id, true, 301);

            using (DbBase dbbase = self.GetDbBase())
            {
                // code is passed as the document id. The call throws if the document is missing,
                // not posted, or already receipt-checked.
                check_box_get(dbbase, code, box_id);
                DASellBoxGet da = new DASellBoxGet();
                dbbase.BeginTransaction();
                da.updateGetSub2(dbbase, box_id, self.UserName);
                dbbase.Commit();
            }
        }

        /// <summary>
        /// Marks one box as confirmed after checking that the box exists, is not confirmed yet, and
        /// that its parent document still accepts receipt changes.
        /// </summary>
        [ApiAttr("business.selboxget.item.getsure.set", "确认当前箱状态")]
        public void GetSureBox()
        {
            string id = self.Get("id").Value;
           
            self.CheckStringParams("装箱单号", id, true, 301);
            

            using (DbBase dbbase = self.GetDbBase())
            {
                DASellBoxGet da = new DASellBoxGet();
                DbObject boxitem= da.getBoxItem(dbbase, id);

                if (boxitem.IsEmpty())
                {
                    throw new ResultException("装箱单不存在，不允许此操作！");
                }
                if (boxitem.GetBoolean("get_sure"))
                {
                    throw new ResultException("装箱单已确认，不允许此操作！");
                }
                string cz_id = boxitem.GetString("cz_id");
                // The parent is found through the box's own cz_id, so the request needs only the
                // box id.
                check_box_get(dbbase, cz_id, "");


                // Stamps the confirmation with the state text 已确认, the current date and the
                // current user. BoxSubClear resets these same four fields.
                var update_item = new { get_sure = 1, get_state = "已确认", getsure_date = self.GetDate, getsure_name = self.UserName };

                da.editBoxItem(dbbase, update_item, id);

            }
        }

        /// <summary>
        /// Like GetBoxNums, but calls updateGetSub3 with the document code instead of the box id,
        /// without an explicit transaction or user name.
        /// </summary>
        [ApiAttr("business.sellboxget.subbox.all.get", "读入所有箱明细")]
        public void GetBoxALLnums()
        {

            string box_id = self.Get("box_id").Value;
            string code = self.Get("code").Value;
            self.CheckStringParams("装箱单号", box_id, true, 301);

            using (DbBase dbbase = self.GetDbBase())
            {
                check_box_get(dbbase, code, box_id);
                DASellBoxGet da = new DASellBoxGet();
                da.updateGetSub3(dbbase,code);
            }
        }

        /// <summary>
        /// Pre-receipt check: validates the document, optionally blocks on unconfirmed boxes, and
        /// returns an integer from getChkGetNums in Tag.
        /// </summary>
        [ApiAttr("business.sellboxget.box.chksure.get", "收货检查")]
        public CloudDataEntity GetChkSure()
        {
            CloudDataEntity result = new CloudDataEntity();
            string code = self.Get("code").Value;
           
            self.CheckStringParams("单据编号", code, true, 301);
            using (DbBase dbbase = self.GetDbBase())
            {
                check_box_get(dbbase, code, "");
                DASellBoxGet da = new DASellBoxGet();

                // Under P1002038, a document that has boxes with any box still unconfirmed raises
                // a message. A document with no boxes skips the inner test.
                if (self.SystemParams.GetBoolean("P1002038"))
                {
                    if (da.existsSellTMBox(dbbase, code))
                    {
                        if (da.existsSellTMBoxNoSure(dbbase, code))
                        {
                            self.ShowRaiseMessage("参数控制，存在未确认的箱，不允许收货！");
                        }
                    }
                }

                // Tag carries the integer from getChkGetNums for the caller to act on.
                int nums=da.getChkGetNums(dbbase, code);

                result.Tag = nums;
            }
            return result;
        }

        /// <summary>
        /// Opens a connection and runs check_box_get on form_id. No write is made in this method.
        /// </summary>
        [ApiAttr("business.sellboxget.box.sure.get", "收货确认")]
        public void GetSure()
        {
            int form_type = self.Get("form_type").AsInt32;
            string form_id = self.Get("form_id").AsString;

            self.CheckStringParams("单据编号", form_id, true, 301);

            using (DbBase dbbase = self.GetDbBase())
            {
                check_box_get(dbbase, form_id, "");
            }
        }

        #region 发货差异单

        /// <summary>
        /// Builds a discrepancy document from one dispatch document: stages the difference lines,
        /// inserts a u_outindentset header, copies styles, lines and boxes under it, then refreshes
        /// summaries and prices.
        /// </summary>
        [ApiAttr("business.sellboxget.sell.cynums.add", "按收货数量生成退货发差异单")]
        public CloudDataEntity SellgetIntoCySub()
        {
            CloudDataEntity result = new CloudDataEntity();

            string id = self.Get("id").Value;
            self.CheckStringParams("发货单号", id, true, 301);

            using (DbBase dbbase = self.GetDbBase())
            {
                // 检查收货是否完成
                check_get_sure(dbbase, id);
                // 提取发货单据
                DASellBoxGet da = new DASellBoxGet();
                // The source header supplies code, merchant, depot, dispatch-side ids and
                // getsure_date, which are copied onto the new document.
                DbObject sell_obj = da.getSellItem(dbbase, id);
                // Difference lines are staged under a temporary form code. If existsCy finds none
                // under it, the call stops before a document number is issued.
                string temp_form_code = da.InsertcyTemptable(dbbase, id);
                if (!da.existsCy(dbbase, temp_form_code))
                {
                    throw new ResultException("不存在差异明细，不用生成差异单据！");
                }
                DASystemFormBill dao = new DASystemFormBill();
                string new_id = self.NewId;
                // The document number is issued through DASystemFormBill.GetID for type 退货发差异
                // before the transaction starts.
                string code = dao.GetID(dbbase, EnumFormType.退货发差异, self.UserId, new_id);

                // One transaction covers the header insert, the style, line and box copies and the
                // per-box loop, so they commit together.
                dbbase.BeginTransaction();
                // 这个需要引用表实体
                var new_item_tuple = new
                {
                    id = new_id,
                    d_type = 0, code = code, bill = code, selltype = "发收差异",
                    outtype = -1, cz_id = id,
                    cz_code = sell_obj.GetString("code"), merchant_id = sell_obj.GetString("merchant_id"), depot_id = sell_obj.GetString("depot_id"), setdepot_id = sell_obj.GetString("setdepot_id"), setmerchant_id = sell_obj.GetString("setmerchant_id"),
                    set_date = self.GetDate, getsure_date = sell_obj.GetValue("getsure_date"),
                    d_date = self.GetDate, comment = "发货单["+sell_obj.GetString("code")+"]收货差异处理",
                    sure = 0, get_sure = 0, chk_sure = 0,
                    cr_date = self.GetDate, cr_id = self.UserId, cr_name = self.UserName
                };
                // The header links back with cz_id and cz_code, and starts with sure, get_sure and
                // chk_sure at 0.
                self.TableInsert(dbbase, "u_outindentset", new_item_tuple);

                // The three copies use the staged temp code or the source id as their source and
                // the new header id as their target.
                da.insertOutsetStyle(dbbase, temp_form_code, new_item_tuple.id);
                da.insertOutsetSub(dbbase, temp_form_code, new_item_tuple.id);
                da.insertOutsetBox(dbbase, new_item_tuple.id,id);

                // 插入箱明细
                {
                     // Each discrepancy box becomes a new box with boxstyle 7, znums from cy_znums
                     // and pnums 0. Its tmcode is "TB" plus a second fresh id, separate from the
                     // box id.
                     DbArray cy_box_list = da.getcyboxList(dbbase, id);

                     foreach (DbObject item in cy_box_list)
                     {
                          string new_box_id= self.NewId;
                         da.addBox(dbbase, 
                             new
                             {
                                 id=new_box_id,
                                 d_type=0,
                                 tmcode="TB" + self.NewId,
                                 cz_code=new_item_tuple.code,
                                 cz_id=new_item_tuple.id, 
                                 sellbox=item.GetString("sellbox"),
                                 boxstyle=7,
                                 depot_id=item.GetString("depot_id"),
                                 znums=item.GetInt32("cy_znums"),// 按照实际收货差异！
                                 pnums=0,
                                 sure=0,
                                 cr_date=self.GetDate,
                                 cr_name=self.UserName
                              
                             });
                         
                         // 增加箱明细
                         da.insertBoxsub(dbbase,item.GetString("id"),new_box_id);
                     }
                }



                // Committed first, so the summary and price refreshes below run outside this
                // transaction.
                dbbase.Commit();
                BLRefreshSummary refresh = new BLRefreshSummary();
                refresh.RefreshOutindentset(dbbase, new_item_tuple.id);


                // 处理价格和算折扣！
                this.self.Params.Set("type", "差异", CloudDataType.stringtype);
                this.self.Params.Set("tmbox_id", id, CloudDataType.stringtype);
                Cloud.Public.BusinessLogic.system.BLStylePriceRefreshPublic price_adc = new Cloud.Public.BusinessLogic.system.BLStylePriceRefreshPublic(this.self.Params);
                price_adc.RefreshPricePublic(dbbase, new_item_tuple.id, 1000001);// 返回前先保存更新
 
                // Data returns the new document's code, not its id.
                result.Data = new_item_tuple.code;
            }
            return result;
        }

        /// <summary>
        /// Same flow for a merged dispatch document, with getSellJhItem and InsertcyTemptable2 as
        /// sources. It has no price refresh step.
        /// </summary>
        [ApiAttr("business.sellboxget.selljh.cynums.add", "按合并发货单生成退货发差异单")]
        public CloudDataEntity SellJhgetIntoCySub()
        {
            CloudDataEntity result = new CloudDataEntity();

            string id = self.Get("id").Value;
            self.CheckStringParams("发货单号", id, true, 301);

            using (DbBase dbbase = self.GetDbBase())
            {
                // 检查收货是否完成
                check_get_sure(dbbase, id);
                // 提取发货单据
                DASellBoxGet da = new DASellBoxGet();
                DbObject sell_obj = da.getSellJhItem(dbbase, id);
                string temp_form_code = da.InsertcyTemptable2(dbbase, id);

                if (!da.existsCy(dbbase, temp_form_code))
                {
                    throw new ResultException("不存在差异明细，不用生成差异单据！");
                }
                DASystemFormBill dao = new DASystemFormBill();
                string new_id = self.NewId;
                string code = dao.GetID(dbbase, EnumFormType.退货发差异, self.UserId, new_id);

                dbbase.BeginTransaction();
                // 这个需要引用表实体
                var new_item_tuple = new
                {
                    id = new_id,
                    d_type = 0, code = code, bill = code, selltype = "发收差异",
                    outtype = -1, cz_id = id,
                    cz_code = sell_obj.GetString("code"), merchant_id = sell_obj.GetString("merchant_id"), depot_id = sell_obj.GetString("depot_id"), setdepot_id = sell_obj.GetString("setdepot_id"), setmerchant_id = sell_obj.GetString("setmerchant_id"),
                    set_date = self.GetDate, getsure_date = sell_obj.GetValue("getsure_date"),
                    d_date = self.GetDate, comment = "合并发货单[" + sell_obj.GetString("code") + "]收货差异处理",
                    sure = 0, get_sure = 0, chk_sure = 0,
                    cr_date = self.GetDate, cr_id = self.UserId, cr_name = self.UserName
                };
                self.TableInsert(dbbase, "u_outindentset", new_item_tuple);

                da.insertOutsetStyle(dbbase, temp_form_code, new_item_tuple.id);
                da.insertOutsetSub(dbbase, temp_form_code, new_item_tuple.id);
                da.insertOutsetBox(dbbase, new_item_tuple.id, id);

                // 插入箱明细
                {
                    DbArray cy_box_list = da.getcyboxList(dbbase, id);

                    foreach (DbObject item in cy_box_list)
                    {
                        string new_box_id = self.NewId;
                        da.addBox(dbbase,
                            new
                            {
                                id = new_box_id,
                                d_type = 0,
                                tmcode = "TB" + self.NewId,
                                cz_code = new_item_tuple.code,
                                cz_id = new_item_tuple.id,
                                sellbox = item.GetString("sellbox"),
                                boxstyle = 7,
                                depot_id = item.GetString("depot_id"),
                                znums = item.GetInt32("cy_znums"),// 按照实际收货差异！
                                pnums = 0,
                                sure = 0,
                                cr_date = self.GetDate,
                                cr_name = self.UserName

                            });

                        // 增加箱明细
                        da.insertBoxsub(dbbase, item.GetString("id"), new_box_id);
                    }
                }
                // Here the summary refresh runs before Commit, inside the transaction.
                BLRefreshSummary refresh = new BLRefreshSummary();
                refresh.RefreshOutindentset(dbbase, new_item_tuple.id);

                result.Data = new_item_tuple.code;
                dbbase.Commit();
            }


            return result;
        }



        #endregion
        #region 清空装箱单

        /// <summary>
        /// Clears all lines of one box and resets its confirmation, after checking that the box
        /// exists and that its parent document is not yet receipt-checked.
        /// </summary>
        [ApiAttr("business.sellboxget.boxsub.clear", "清空箱明细")]
        public void BoxSubClear()
        {

            string id = self.Get("id").Value;
            using (DbBase dbbase = self.GetDbBase())
            {
                DASellBoxGet da = new DASellBoxGet();
                DbObject boxitem = da.getBoxItem(dbbase, id);

                if (boxitem.IsEmpty())
                {
                    self.ShowRaiseMessage("装箱单不存在，不允许此操作！");
                }
                // d_type chooses which parent to read: a plain dispatch document through
                // getSellItem, or a merged one through getSellJhItem.
                if (boxitem.GetInt32("d_type") == (int)EnumBoxFormType.发货单)
                {
                    var dt = da.getSellItem(dbbase, boxitem.GetString("cz_id"));
                    if (dt.GetInt32("getchk_sure") > 0)
                    {
                        self.ShowRaiseMessage("发货单已审核，不允许此操作！");
                    }
                }
                if (boxitem.GetInt32("d_type") == (int)EnumBoxFormType.合并发货单)
                {
                    var dt = da.getSellJhItem(dbbase, boxitem.GetString("cz_id"));
                    if (dt.GetInt32("getchk_sure") > 0)
                    {
                        self.ShowRaiseMessage("合并发货单已审核，不允许此操作！");
                    }
                }
                da.BoxSubClear(dbbase, id);
                // Undoes GetSureBox: get_sure 0, state 未确认, and the date and name set to DBNull.
                var not_sure_box_item = new { get_sure = 0, get_state = "未确认", getsure_date = DBNull.Value, getsure_name = DBNull.Value };
                da.editBoxItem(dbbase, not_sure_box_item, id);
                
            }
        }

        #endregion

        #endregion

        #region 私有方法
       


        /// <summary>
        /// 查询界面字段，注意 Required 最好全部 false。采用配置的方式设置是否必填
        /// </summary>
        /// <returns></returns>
        private List<CloudFieldEntity> getqfields()
        {

            // Each entry gives an id, column name, caption, width, group and aggregate; columns
            // marked "SUM" are totalled.
            List<CloudFieldEntity> fser = new List<CloudFieldEntity>();
            fser.AddRange(new CloudFieldEntity[]{
                new CloudFieldEntity(100001,"code","单据编号",165,"单据","",true,false, 0)
                ,new CloudFieldEntity(100002,"selltype","单据类型",75,"明细","",true,false, 0)
                ,new CloudFieldEntity(100003,"set_date","发货日期",80,"明细","",true,false, 0)
                ,new CloudFieldEntity(100004,"setdepotid","发货地",77,"明细","",true,false, 0)
                ,new CloudFieldEntity(100005,"setdepot_name","发货地名称",99,"明细","",true,false, 0)
                ,new CloudFieldEntity(100004,"depotid","收货地",77,"明细","",true,false, 0)
                ,new CloudFieldEntity(100005,"depot_name","收货地名称",99,"明细","",true,false, 0)
                
                ,new CloudFieldEntity(100008,"znums","发货数量",77,"明细","SUM",true,false, 0)
                , new CloudFieldEntity(100019, "fcfs_nums", "扫描收货", 77, "明细", "SUM", true, false, 0)
                , new CloudFieldEntity(100019, "z_box_nums", "总箱数", 77, "明细", "SUM", true, false, 0)
                ,new CloudFieldEntity(100009,"xpsums","现价金额",77,"明细","SUM",true,false, 0)
                ,new CloudFieldEntity(100901, "salestype", "销售类型", 75, "明细", "", true, false, 0)
                , new CloudFieldEntity(100020, "exp_set_name", "物流发货确认", 80, "明细", "", true, false, 0)
                , new CloudFieldEntity(100021, "exp_set_date", "物流发货日期", 140, "明细", "", true, false, 0)
                ,new CloudFieldEntity(100010,"cr_name","制单人",80,"明细","",true,false, 0)
                ,new CloudFieldEntity(100011,"cr_date","制单时间",140,"明细","",true,false, 0)
                ,new CloudFieldEntity(100012,"sure_name","发货人",80,"明细","",true,false, 0)
                ,new CloudFieldEntity(100013,"sure_date","发货时间",140,"明细","",true,false, 0)
                , new CloudFieldEntity(100014, "getsure_name", "收货人", 80, "明细", "", true, false, 0)
                , new CloudFieldEntity(100015, "getsure_date", "收货时间", 140, "明细", "", true, false, 0)
                ,new CloudFieldEntity(100016,"cz_code","参照单号",165,"明细","",true,false, 0)
                ,new CloudFieldEntity(100017,"bill","自编单号",165,"明细","",true,false, 0)
                ,new CloudFieldEntity(100018,"comment","单据备注",277,"明细","",true,false, 0)
                ,new CloudFieldEntity(101900,"wms_name","PDA状态",75,"明细","",true,false, 0)
                ,new CloudFieldEntity(100033,"exp_name","物流公司",100,"明细","",true,false, 0)
                ,new CloudFieldEntity(100034,"exp_number","物流单号",170,"明细","",true,false, 0)
            });

            return fser;

        }

        /// <summary>
        /// Requires the document from getItem2 to exist, be posted (sure non-zero) and not yet
        /// receipt-checked (getchk_sure zero). Used before any change to receipt data.
        /// </summary>
        private void check_box_get(DbBase db,string form_id,string box_id)
        {
            DASellBoxGet da = new DASellBoxGet();
            // 检查是否审核
            DbObject item=da.getItem2(db, form_id);
            if (item.IsEmpty())
            {
                throw new ResultException("单据不存在，不允许此操作！");
            }
            if (item.GetInt32("sure") == 0)
            {
                throw new ResultException("单据没有登帐，不允许此操作！");
            }
            if (item.GetInt32("getchk_sure") > 0)
            {
                throw new ResultException("单据已收货，不允许此操作！");
            }
        }
        /// <summary>
        /// The opposite gate, for generating discrepancies: the document must exist, be posted and
        /// already received (get_sure non-zero).
        /// </summary>
        private void check_get_sure(DbBase db, string form_id)
        {
            DASellBoxGet da = new DASellBoxGet();
            // 检查是否审核
            DbObject item = da.getItem2(db, form_id);
            if (item.IsEmpty())
            {
                throw new ResultException("单据不存在，不允许此操作！");
            }
            if (item.GetInt32("sure") == 0)
            {
                throw new ResultException("单据没有登帐，不允许此操作！");
            }

            if (item.GetInt32("get_sure") == 0)
            {
                throw new ResultException("单据没有收货，不允许此操作！");
            }

            // A discrepancy document found by getOutindentcy blocks the call, so each source gets
            // at most one through these methods.
            DbObject cys = da.getOutindentcy(db, form_id);
            if (!cys.IsEmpty())
            {
                throw new ResultException("已经生成过退货发货差异单据，不允许此操作！");
            }
        }
        #endregion
      
    }
}
