/*
 * Exposes the API endpoints for retail price-change bills that work at the level of a style and
 * colour within a depot. It covers paged and full listings, adding and removing depots and
 * style-colours, recalculating and rounding prices, copying earlier adjustments, and moving a bill
 * through audit and posting states. Each endpoint reads its arguments from self, validates them
 * with the Check*Params helpers and opens its own DbBase in a using block. Most of the data work
 * is passed to DAPricechangestytjcolor. Multi-step writes are wrapped in BeginTransaction/Commit
 * on that same connection.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public;
using BRARINO.Finance.DataAccess;
using Entity = Cloud.Public.Entity;

namespace BRARINO.Finance.BusinessLogic
{
    /// <summary>
    /// Each public method is an endpoint identified by the id in its ApiAttr, and there is no
    /// shared state between calls. Every request creates a fresh data-access object and its own
    /// connection.
    /// </summary>
    [ApiAttr("财务管理-零售调价-款色调价业务")]
    public class BLPricechangestytjcolor : Entity.BaseBusiness
    {
        /// <summary>
        /// Returns one page of style-colour rows for a single depot on a bill, with the page number
        /// taken from pageindex.
        /// </summary>
        [ApiAttr(id = "business.pricechangestytj.color.dptstylist.get", name = "获取调价单店铺款色列表")]
        public CloudDataEntity GetDptStyList()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dBase = self.GetDbBase())
            {
                var code = self.Get("id").Value;
                var depot = self.Get("depot_id").Value;
                // The subs fallback is used only when both id and depot_id are empty. When subs
                // has several entries, the loop overwrites code and depot each time, so the last
                // entry wins. When subs is empty, both stay empty and the checks below reject
                // them.
                if (code == "" && depot == "")
                {
                    var subs = JsonHelper.JsonToDbArray(self.Get("subs").Value);
                    foreach (DbObject db in subs)
                    {
                        code = db.GetString("id");
                        depot = db.GetString("depot_id");
                    }

                }
                self.CheckStringParams("单据编号", code);
                self.CheckStringParams("店铺编号", depot);
                var dal = new DAPricechangestytjcolor();
                var page = new Entity.DbPageTable();
                page.PageIndex = self.Get("pageindex").ToInt32();
                // The whole request parameter set is also passed through, so the data layer can
                // apply any extra filters the caller supplied.
                page = dal.getDptStyList(dBase, page, code, depot,self.Params);
                result.Data = page.ToJson();
                // RecordCount is the total across all pages, not the number of rows in this page,
                // which lets the client size its pager.
                result.RecordCount = page.RecordCount;
            }
            return result;
        }
        /// <summary>
        /// Mirrors GetDptStyList from the other side: it lists the depots for one style on the
        /// bill. The style_id value is held in a variable called depot.
        /// </summary>
        [ApiAttr(id = "business.pricechangestytj.color.stydptlist.get", name = "获取调价单款色店铺列表")]
        public CloudDataEntity GetStyDptList()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dBase = self.GetDbBase())
            {
                var code = self.Get("id").Value;
                var depot = self.Get("style_id").Value;
                self.CheckStringParams("单据编号", code);
                self.CheckStringParams("款式id", depot);
                var dal = new DAPricechangestytjcolor();
                var page = new Entity.DbPageTable();
                page.PageIndex = self.Get("pageindex").ToInt32();
                page = dal.getStyDptList(dBase, page, code, depot);
                result.Data = page.ToJson();
                result.RecordCount = page.RecordCount;
            }
            return result;
        }

        /// <summary>
        /// Removes one depot from a bill. id identifies the depot row itself, while code plus
        /// depot_id select that depot's style-colour rows.
        /// </summary>
        [ApiAttr(id = "business.pricechangestytj.color.depot.del", name = "删除调价单店铺")]
        public void DelDepot()
        {
            using (DbBase dBase = self.GetDbBase())
            {
                var code = self.Get("id").Value;
                var mcode = self.Get("code").Value;
                self.CheckStringParams("单据编号", mcode);
                var depot = self.Get("depot_id").Value;
                self.CheckStringParams("店铺编号", code);
                var dal = new DAPricechangestytjcolor();
                // Both deletes run in one transaction, so a depot row and its style-colour rows
                // are removed together or not at all.
                dBase.BeginTransaction();
                dal.deldptItem(dBase, code);
                dal.deldptStyle(dBase, mcode,depot);
                dBase.Commit();
            }
        }

        /// <summary>
        /// Deletes a single style-colour line by its id, with no transaction and no bill-state
        /// check.
        /// </summary>
        [ApiAttr(id = "business.pricechangestytj.color.dptsty.del", name = "删除调价单店铺款色")]
        public void DelDepotStyle()
        {
            using (DbBase dBase = self.GetDbBase())
            {
                var code = self.Get("id").Value;
                self.CheckStringParams("款式颜色", code);
                var dal = new DAPricechangestytjcolor();
                dal.deldptStyleItem(dBase, code);
            }
        }

        /// <summary>
        /// Deletes a whole bill. The master row, its depot rows and its sub rows are removed in
        /// this order within one transaction, keyed by the same bill code.
        /// </summary>
        [ApiAttr(id = "business.pricechangestytj.color.item.del", name = "删除款色调价单")]
        public void Del()
        {
            var code = self.Get("id").Value;
            self.CheckStringParams("单据编号", code);
            using (DbBase dBase = self.GetDbBase())
            {
                var dal = new DAPricechangestytjcolor();
                dBase.BeginTransaction();
                dal.del(dBase, code);
                dal.deldpt(dBase, code);
                dal.delsub(dBase, code);
                dBase.Commit();
            }
        }

        /// <summary>
        /// Bulk-recalculates one price field (param_calcname) on a bill, using a calculation mode
        /// (param_calctype) and a value (param_value).
        /// </summary>
        [ApiAttr(id = "business.pricechangestytj.color.calc.edit", name = "批量计算调价单")]
        public void CalcPriceChange()
        {
            int paramtype = self.Get("param_type").ToInt32();
            int calctype = self.Get("param_calctype").ToInt32();
            decimal paramvalue = self.Get("param_value").ToDecimal();
            string calcname = self.Get("param_calcname").Value;
            var mcode = self.Get("id").Value;
            var depot = self.Get("depot_id").Value;
            self.CheckStringParams("单据编号", mcode);
            self.CheckIntParams("应用类型", paramtype);
            self.CheckIntParams("计算方式", calctype);
            self.CheckObjectParams("值", paramvalue);
            self.CheckStringParams("调整字段", calcname);
            // A depot is required only for per-depot application (param_type 0).
            if (paramtype == 0)
            {
                self.CheckStringParams("店铺编号", depot);
            }
            using (DbBase dBase = self.GetDbBase())
            {
                var colordal = new DAPricechangestytjcolor();
                //按店调整
                if (paramtype == 0)
                {
                    colordal.calcDepotPrice(dBase, calctype, calcname, paramvalue, mcode,depot);
                }
                //批量调整
                if (paramtype == 1)
                {
                   colordal.calcAllDptPrice(dBase, calctype, calcname, paramvalue, mcode);
                }
            }
        }

        /// <summary>
        /// Removes the style-colours chosen in the request parameters from the bill; the data layer
        /// reads the selection from self.Params.
        /// </summary>
        [ApiAttr(id = "business.pricechangestytj.color.style.del", name = "移除选定的款色")]
        public void DelStyle()
        {
            var id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id);
            using (DbBase dBase = self.GetDbBase())
            {
                var dal = new DAPricechangestytjcolor();
                dal.delStyle(dBase, id, self.Params);
            }
        }

        /// <summary>
        /// Removes the depots chosen in the request parameters from the bill.
        /// </summary>
        [ApiAttr(id = "business.pricechangestytj.depot.style.del", name = "移除选定的店铺")]
        public void DelDepotPL()
        {
            var id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id);
            using (DbBase dBase = self.GetDbBase())
            {
                var dal = new DAPricechangestytjcolor();
                dal.DelDepotPL(dBase, id, self.Params);
            }
        }

        /// <summary>
        /// Updates the list price, sale price and discount of one style-colour line. Fields missing
        /// from the posted object are passed as whatever GetValue returns for them.
        /// </summary>
        [ApiAttr(id = "business.pricechangestytj.color.style.edit", name = "编辑款色的价格")]
        public void editStyle()
        {
            using (DbBase dBase = self.GetDbBase())
            {
                var dal = new DAPricechangestytjcolor();
                var item = self.GetDbObject;
                self.CheckStringParams("款色明细", item.GetString("id"));
                var param = new
                {
                    x_price = item.GetValue("x_price"),
                    s_price = item.GetValue("s_price"),
                    discount = item.GetValue("discount")
                };
                dal.editStyle(dBase, param, item.GetString("id"));
            }
        }

        /// <summary>
        /// Adds style-colours to a bill. With filter_depot present, they are added to that one
        /// depot only. Without it, they are added across every depot already on the bill.
        /// </summary>
        [ApiAttr(id = "business.pricechangestytj.color.style.add", name = "添加选择的款色到店铺零售款色调价单")]
        public void AddSellStyle()
        {
            var id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id);
            using (DbBase dBase = self.GetDbBase())
            {
                var dal = new DAPricechangestytjcolor();
                if (self.Params.CheckParameter("filter_depot"))
                {
                    string depotid = self.Params["filter_depot"].Value;
                    self.CheckStringParams("店铺id", depotid);
                    dal.addsellDptStyle(dBase, id, depotid, self.Params);
                }
                else
                {
                    // Adding across all depots creates one row per style per depot. The product is
                    // therefore capped before inserting: 500 styles × 400 depots = 200,000 is
                    // rejected, while 300 × 500 = 150,000 is allowed because the test is strictly
                    // greater than the limit.
                    int selstyleCount = dal.getSelStyleCount(dBase, self.Params);
                    int seldepotCount = dal.getSeldptCount(dBase, id);
                    if (selstyleCount * seldepotCount > 150000)
                    {
                        throw new Entity.ResultException("店铺与款色交叉记录数超出15万，请分单据编辑！");
                    }
                    dal.addAllStyle(dBase,id,self.Params);
                }
            }
        }
        
        /// <summary>
        /// Drives the bill's state machine through the chk_sure and sure flags. State 1 audits
        /// (chk_sure 1), 2 posts (chk_sure 2, sure 1), 3 reverses the audit (both 0) and 4 reverses
        /// posting (back to chk_sure 1, sure 0).
        /// </summary>
        [ApiAttr(id = "business.pricechange.stylecolor.states.edit", name = "修改店铺零售款色调价单状态")]
        public void EditSellStates()
        {
            var dbObj = self.GetDbObject;
            var mcode = dbObj.GetString("id");
            var states = dbObj.GetInt32("states");
            var date = dbObj.GetDateTime("date");
            var comment = dbObj.GetString("comment");
            var billtype = dbObj.GetString("type");
            self.CheckStringParams("单据编号", dbObj.GetString("id"));
            self.CheckIntParams("状态", states);
            self.CheckDateTimeParams("日期", date);
            using (DbBase dBase = self.GetDbBase())
            {
                var dal = new DAPricechangestytjcolor();
                // The bill is loaded before the transaction opens, and every guard in the switch
                // tests this snapshot.
                var mItem = dal.getBill(dBase, mcode);
                if (mItem == null)
                {
                    throw new Entity.ResultException("单据不存在，不允许此操作！");
                }
                // State values other than 1 to 4 match no case, so the transaction commits without
                // changing anything.
                dBase.BeginTransaction();
                switch (states)
                {
                    case 1:
                        // Auditing is refused once chk_sure is non-zero, which covers both audited
                        // bills and posted bills.
                        if (mItem.GetInt32("chk_sure") > 0)
                        {
                            throw new Entity.ResultException("单据已审核，不允许此操作！");
                        }
                        var param = new
                        {
                            chk_sure = 1,
                            sure = 0,
                            chkid = self.UserId,
                            chkname = self.UserName,
                            remark = comment,
                            chk_date = date
                        };
                        dal.edit(dBase, param, mcode);
                        break;
                    case 2:
                        // Posting requires the bill to be audited and not yet posted. The flags
                        // are written first, and then the retail price records are generated
                        // inside the same transaction.
                        if (mItem.GetInt32("sure") > 0)
                        {
                            throw new Entity.ResultException("单据已登帐，不允许此操作！");
                        }
                        if (mItem.GetInt32("chk_sure") == 0)
                        {
                            throw new Entity.ResultException("单据没有审核，不允许此操作！");
                        }
                        var param2 = new
                        {
                            chk_sure = 2,
                            sure = 1,
                            chkid = self.UserId,
                            chkname = self.UserName,
                            remark = comment,
                            chk_date = date
                        };
                        dal.edit(dBase, param2, mcode);
                        //审核时针对单据类型的特殊处理
                        var nbill = new Cloud.Public.BusinessLogic.finance.BLSellstyPricetj(self.Params);
                        // The type field chooses how the retail prices are generated. "最低折扣" uses
                        // the B variant of the shared finance logic, "经管调价" uses this class's own
                        // data layer with the current user's name, and any other value uses the
                        // standard AddRetailPriceTjSty.
                        switch (billtype)
                        {
                            case "最低折扣":
                                nbill.AddRetailPriceTjStyB(dBase, mcode);
                                break;
                            case "经管调价":
                                dal.addRetailPriceTjStyJG(dBase, mcode, self.UserName);
                                break;
                            default:
                                nbill.AddRetailPriceTjSty(dBase, mcode);
                                break;

                        }

                        break;
                    case 3://反审
                        // Reversing an audit is allowed only for a bill that is audited but not
                        // posted. The request's date and comment are ignored here: the server date
                        // fills both date fields and the remark becomes the user name.
                        if (mItem.GetInt32("chk_sure") == 0)
                        {
                            throw new Entity.ResultException("此单据没有审核，不允许此操作！");
                        }
                        if (mItem.GetInt32("sure") > 0)
                        {
                            throw new Entity.ResultException("此单据已登帐，不允许此操作！");
                        }
                        var param3 = new
                        {
                            chk_sure = 0,
                            sure = 0,
                            chkid = self.UserId,
                            chkname = self.UserName,
                            reverse_date = self.GetDate,
                            chk_date = self.GetDate,
                            remark = self.UserName
                        };
                        dal.edit(dBase, param3, mcode);
                        break;
                    case 4://反登账操作：
                        // Reversing a posting returns the bill to audited-only and deletes the
                        // retail price records generated at posting, inside the same transaction.
                        if (mItem.GetInt32("sure") == 0)
                        {
                            throw new Entity.ResultException("此单据没有登账，不允许反登账！");
                        }
                        var param4 = new
                        {
                            chk_sure = 1,
                            sure = 0,
                            chkid = self.UserId,
                            chkname = self.UserName,
                            reverse_date = self.GetDate,
                            chk_date = self.GetDate,
                            remark = self.UserName
                        };
                        dal.edit(dBase, param4, mcode);
                        var nubill = new Cloud.Public.BusinessLogic.finance.BLSellstyPricetj(self.Params);
                        nubill.DelRetailPriceTjSty(dBase, mcode);

                        break;
                }
                dBase.Commit();
            }
        }

        /// <summary>
        /// Deletes style-colour rows whose stock is zero. It refuses when the bill is missing or
        /// already audited.
        /// </summary>
        [ApiAttr(id = "business.pricechange.stylecolor.stock.clear", name = "清空库存为0的款色")]
        public void ClearStockZero()
        {
            var mcode = self.Get("id").Value;
            self.CheckStringParams("单据编号", mcode);
            using (DbBase dBase = self.GetDbBase())
            {
                var dal = new DAPricechangestytjcolor();
                // Unlike EditSellStates, this lookup uses getItem, and an empty object (not null)
                // means the bill was not found.
                var mItem = dal.getItem(dBase, mcode);
                if (mItem.IsEmpty())
                {
                    throw new Entity.ResultException("单据不存在，不允许此操作！");
                }
                if (mItem.GetInt32("chk_sure")>0)
                {
                    throw new Entity.ResultException("单据已审核，不允许此操作！");
                }
                dal.delZeroStockDptStyle(dBase, mcode);
            }
        }

        /// <summary>
        /// Returns all style-colour rows for a bill without paging, after confirming through
        /// getBillB that the bill exists.
        /// </summary>
        [ApiAttr(id = "business.pricechangestytj.color.dptstylistB.get", name = "获取调价单店铺款色列表")]
        public CloudDataEntity GetDptStyListB()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dBase = self.GetDbBase())
            {
                var code = self.Get("id").Value;
                self.CheckStringParams("单据编号", code);
                var dal = new DAPricechangestytjcolor();
                var mItem = dal.getBillB(dBase, code);
                if (mItem == null)
                {
                    throw new Entity.ResultException("款式单据不存在！");
                }
                result.Data = JsonHelper.ModelToJson<DbArray>(dal.getDptStyListB(dBase, code));
            }
            return result;
        }

        /// <summary>
        /// Looks up earlier price adjustments for a depot within a date range. The data layer
        /// builds a result table and returns its name.
        /// </summary>
        [ApiAttr(id = "business.pricechangestytj.color.historytj.get", name = "查询店铺款色调价信息")]
        public CloudDataEntity GetHisTj()
        {
            CloudDataEntity result = new CloudDataEntity();
            var id = self.Get("id").Value;
            var depot = self.Get("depot_id").Value;
            var flag = self.Get("flag").Value;
            // Both dates must have at least 10 characters, since Substring(0, 10) throws
            // otherwise. Only the yyyy-MM-dd part is kept. The range then runs from midnight to
            // 23:59:59.888 on the end day, so the whole end day is included.
            var begdate = self.Get("begdate").Value.Substring(0, 10) + " 00:00:00.000";
            var enddate = self.Get("enddate").Value.Substring(0, 10) + " 23:59:59.888";
            self.CheckStringParams("单据编号", id);
            self.CheckStringParams("店铺编号", depot);
            self.CheckStringParams("是否包含失效单据", flag);
            using (DbBase dBase = self.GetDbBase())
            {
                var dal = new DAPricechangestytjcolor();
                // The returned table name is sent back to the caller in MessageInfo. It is also
                // used straight away to read the rows, ordered by style and then colour.
                result.MessageInfo = dal.getHisTj(dBase, self.Params, depot, flag, begdate, enddate);
                result.Data = JsonHelper.ModelToJson<DbArray>(dBase.Query("SELECT * FROM " + result.MessageInfo + " ORDER BY styleid,colorid;", new object[] { }));
            }
            return result;
        }

        /// <summary>
        /// Returns a depot's price-adjustment details taken from one specific earlier bill code.
        /// </summary>
        [ApiAttr(id = "business.pricechangestytj.code.historytj.get", name = "按调价单查询店铺调价信息")]
        public CloudDataEntity GetHisTjByCode()
        {
            CloudDataEntity result = new CloudDataEntity();
            var depot = self.Get("setdepot_id").Value;
            var code = self.Get("code").Value;
            self.CheckStringParams("店铺编号", depot);
            self.CheckStringParams("单据编号", code);
            using (DbBase dBase = self.GetDbBase())
            {
                var dal = new DAPricechangestytjcolor();
                result.Data = JsonHelper.ModelToJson<DbArray>(dal.getHisTjByCode(dBase, self.Params, depot, code));
            }
            return result;
        }

        /// <summary>
        /// Copies earlier price adjustments into the bill with code id. The result object is always
        /// returned empty.
        /// </summary>
        [ApiAttr(id = "business.pricechangestytj.color.historytj.copy", name = "拷贝店铺款色调价信息")]
        public CloudDataEntity CopyHisTj()
        {
            CloudDataEntity result = new CloudDataEntity();
            var mcode = self.Get("id").Value;
            var depot = self.Get("setdepot_id").Value;
            var depotid = self.Get("depot_id").Value;
            var flag = self.Get("flag").Value;
            var tjid = self.Get("tjid").Value;
            var type = self.Get("type").ToInt32();
            var temptable = self.Get("temptable").Value;
            self.CheckStringParams("单据编号", mcode);
            // A flag of "1" limits the copy to the depot in depot_id. Any other flag clears
            // depotid to an empty string, which the data layer receives in place of a depot.
            if (flag.Equals("1"))
            {
                self.CheckStringParams("店铺编号", depotid);
            }
            else
            {
                depotid = "";
            }
            var dal = new DAPricechangestytjcolor();
            using (DbBase dBase = self.GetDbBase())
            {
                dBase.BeginTransaction();
                // A type of 0 copies from the result table named in temptable. A type of 1 copies
                // the adjustment identified by tjid for the source depot setdepot_id. Any other
                // type opens and commits an empty transaction.
                if (type == 0)
                {
                    dal.copyHisTj(dBase, mcode, temptable, depotid);
                }
                else if (type == 1)
                {
                    dal.copyHisTjByTJId(dBase, mcode, depot, depotid, tjid);
                }

                dBase.Commit();
            }
            return result;
        }

        /// <summary>
        /// Rounds every sale price on a bill with dbo.func_calc_decimals, using sum_type and
        /// sum_decimals. It then re-derives the discount and fallback prices so they stay
        /// consistent with the new sale price.
        /// </summary>
        [ApiAttr(id = "business.pricechangestytj.color.sumdecimals.type.set", name = "零售调价单四舍五入计算")]
        public void CalcSumDecimals()
        {
            var mCode = self.Get("code").Value;
            var type = self.Get("sum_type").AsInt32;
            var decimals = self.Get("sum_decimals").AsInt32;
            // Codes shorter than 10 characters, including an empty one, trigger ShowRaiseMessage
            // before any database work.
            if (mCode.Length < 10)
            {
                self.ShowRaiseMessage("单据编号不能为空！");
            }
            using (var db = self.GetDbBase())
            {
                var sql = @"update a
set a.s_price = dbo.func_calc_decimals(a.s_price,@sum_type,@sum_decimals)
from u_pricechangestytjcolor a
where a.code = @code;
";
                // The rounding must run first, because the following statements compute the
                // discount from the rounded s_price.
                db.Execute(sql, new { code = mCode, sum_type = type, sum_decimals = decimals });
                // When x_price is positive, discount = s_price / x_price; for example, a rounded
                // s_price of 80 against an x_price of 100 gives 0.8. When x_price is null or 0,
                // the division is avoided: the list price and j_price are set to the sale price
                // and the discount is fixed at 1.
                sql = @"update a
set a.discount = a.s_price / a.x_price
from u_pricechangestytjcolor a
where a.code = @code and isnull(a.x_price,0) > 0;

update a
set a.x_price = a.s_price,
    a.j_price = a.s_price,
    a.discount = 1
from u_pricechangestytjcolor a
where a.code = @code and isnull(a.x_price,0) = 0;";
                // Both statements run in one Execute call without a transaction. They also run
                // separately from the rounding update above.
                db.Execute(sql, new { code = mCode });
            }
        }

        /// <summary>
        /// Works the same way as GetDptStyList, including the subs fallback where the last entry
        /// wins, but reads the "经管调价" bill rows through getDptStyjgList.
        /// </summary>
        [ApiAttr(id = "business.pricechangestytj.color.dptstyjglist.get", name = "获取经管调价单店铺款色列表")]
        public CloudDataEntity GetDptStyJgList()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dBase = self.GetDbBase())
            {
                var code = self.Get("id").Value;
                var depot = self.Get("depot_id").Value;
                // As in GetDptStyList, subs is read only when both id and depot_id are empty. An
                // empty subs array leaves both values empty for the checks to reject.
                if (code == "" && depot == "")
                {
                    var subs = JsonHelper.JsonToDbArray(self.Get("subs").Value);
                    foreach (DbObject db in subs)
                    {
                        code = db.GetString("id");
                        depot = db.GetString("depot_id");
                    }

                }
                self.CheckStringParams("单据编号", code);
                self.CheckStringParams("店铺编号", depot);
                var dal = new DAPricechangestytjcolor();
                var page = new Entity.DbPageTable();
                page.PageIndex = self.Get("pageindex").ToInt32();
                page = dal.getDptStyjgList(dBase, page, code, depot, self.Params);
                result.Data = page.ToJson();
                result.RecordCount = page.RecordCount;
            }
            return result;
        }
    }
}
