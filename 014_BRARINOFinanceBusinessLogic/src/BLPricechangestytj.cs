/*
 * Exposes API operations for style price-change bills (款式调价单): creating and editing the bill
 * header, moving it through its audit and posting states, attaching stores, styles and sales
 * types, and running batch price calculations. Each endpoint reads its inputs through self, opens
 * a DbBase inside a using block and hands the SQL work to DAPricechangestytj, except CalcDecimals,
 * which runs its own update statements. A bill's progress is held in the header flags chk_sure
 * (audited) and sure (posted) together with a states column. The state-change methods allow
 * posting only after audit, and they require posting to be reversed before audit can be reversed.
 * Writes with several steps open a transaction and reach Commit only after every step has run.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess;
using Cloud.Public;
using Cloud.Public.DataAccess.fields;
using Cloud.Public.DataAccess.system;
using BRARINO.Finance.DataAccess;
using Cloud.Public.BusinessLogic.finance;

namespace BRARINO.Finance.BusinessLogic
{
    /// <summary>
    /// 款式调价单
    /// </summary>
    [ApiAttr("业务管理-财务管理-款式调价业务")]
    public class BLPricechangestytj : BaseBusiness
    {
        #region 增删改查
        /// <summary>
        /// 增加款式调价单
        /// </summary>
        /// <returns>结果集</returns>
        [ApiAttr("business.pricechangestytj.item.add", "增加款式调价单")]
        public CloudDataEntity Add()
        {
            CloudDataEntity result = new CloudDataEntity();
            // DASystemFormBill is used only to generate the bill code, through GetID with form
            // type PriceChangeTj for the current user, seeded with the id the client sent.
            DASystemFormBill dao = new DASystemFormBill();
            using (DbBase db = self.GetDbBase())
            {
                DbObject row = self.GetDbObject;
                // The header starts unaudited and unposted: sure, chk_sure and num are all 0, and
                // the print_* fields are stamped with the current user and server time. The
                // request's begdate and enddate are stored as discountbegdate and discountenddate.
                // The id comes from the request here, whereas AddZk and AddJG generate it.
                var isert = new
                {
                    id = row.GetValue("id"),
                    num = 0,
                    code = dao.GetID(db, EnumFormType.PriceChangeTj, self.UserId, row.GetString("id")),
                    bill = row.GetValue("bill"),
                    d_type = row.GetValue("d_type"),
                    set_date = row.GetValue("set_date"),
                    get_date = row.GetValue("get_date"),
                    set_text = row.GetValue("set_text"),
                    discountbegdate = row.GetValue("begdate"),
                    discountenddate = row.GetValue("enddate"),
                    date = self.GetDate,
                    comment = row.GetValue("comment"),
                    sure = 0,
                    chk_sure = 0,
                    print_date = self.GetDate,
                    print_id = self.UserId,
                    print_name = self.UserName,
                    selltype = row.GetValue("selltype"),
                    merchant_id = self.Merchant_Id
                };

                var dp = new DAPricechangestytj();
                dp.add(db, isert);
                // The whole inserted object is serialized back, so the caller receives the
                // generated code along with the values that were stored.
                result.Data = JsonHelper.ModelToJson(isert);
            }
            return result;
        }

        /// <summary>
        /// 删除款式调价单
        /// </summary>
        [ApiAttr("business.pricechangestytj.item.del", "删除款式调价单")]
        public void Del()
        {
            string id = self.Get("id").Value;

            // The bill id is validated as required (flag true) before any database work starts.
            self.CheckStringParams("单据编号", id, true, 301);

            using (DbBase db = self.GetDbBase())
            {
                var dp = new DAPricechangestytj();
                // The header, its store rows and its style detail rows are deleted in one
                // transaction, which is committed only after all three deletes have run. Unlike
                // the copy and sales-type methods, this method does not read chk_sure first.
                db.BeginTransaction();
                dp.del(db, id);
                dp.deldpt(db, id);
                dp.delsub(db, id);
                db.Commit();
            }
        }

        /// <summary>
        /// 修改款式调价单
        /// </summary>
        [ApiAttr("business.pricechangestytj.item.edit", "修改款式调价单")]
        public void Edit()
        {
            using (DbBase db = self.GetDbBase())
            {
                DbObject row = self.GetDbObject;
                string id = row.GetString("id");

                // The id is read from the posted object, not from the query string, and it is
                // validated before the update object is built.
                self.CheckStringParams("单据编号", id, true, 301);

                // begdate and enddate are passed under these names, whereas Add stores the same
                // request values as discountbegdate and discountenddate, so the column mapping is
                // left to edit. The client supplies states directly, and print_name and print_date
                // are restamped with the current user and time.
                var inert = new
                {
                    states = row.GetValue("states"),
                    bill=row.GetValue("bill"),
                    set_date = row.GetValue("set_date"),
                    get_date = row.GetValue("get_date"),
                    set_text = row.GetValue("set_text"),
                    begdate = row.GetValue("begdate"),
                    enddate = row.GetValue("enddate"),
                    comment=row.GetValue("comment"),
                    print_name = self.UserName,
                    print_date = self.GetDate,
                    selltype = row.GetValue("selltype")

                };

                var dp = new DAPricechangestytj();
                // The update is a single edit keyed by id and runs without an explicit
                // transaction.
                dp.edit(db, inert, id);
            }
        }


        /// <summary>
        /// 修改款式调价单状态
        /// </summary>
        [ApiAttr("business.pricechangestytj.states.edit", "修改款式调价单状态")]
        public void EditStates()
        {
            // The posted object carries the bill id, the action code in states, the date and the
            // comment. The date and comment are written only by the audit and post actions; the
            // two reverse actions stamp the server time instead.
            DbObject req = self.GetDbObject;
            string id = req.GetString("id");
            int states = req.GetInt32("states");
            DateTime date = req.GetDateTime("date");
            string comment = req.GetString("comment");


            self.CheckStringParams("单据编号", req.GetString("id"), true, 301);
            self.CheckIntParams("状态", states, true, 301);
            self.CheckDateTimeParams("日期", date, true, 301);

            using (DbBase db = self.GetDbBase())
            {
                var dp = new DAPricechangestytj();
                //获取单据信息
                var bill = dp.getBill(db, id);
                // getBill returning null is the only existence check. Every action below also
                // depends on the bill's current chk_sure and sure values.
                if (bill == null)
                {
                    throw new ResultException("单据不存在，不允许此操作！");
                }

                // The transaction opens only after the existence check, and Commit runs once at
                // the end. A states value outside 1 to 4 matches no branch, so it commits without
                // changing anything.
                db.BeginTransaction();

                //1、审核
                if (states == 1)
                {
                    // Audit (1) is allowed only while chk_sure is 0. It sets both states and
                    // chk_sure to 1 and records the request date as print_date.
                    if (bill.GetInt32("chk_sure") > 0)
                    {
                        throw new ResultException("单据已审核，不允许此操作！");
                    }
                    var isert = new { states = 1, chk_sure = 1, print_id = self.UserId, print_name = self.UserName, comment = comment, print_date = date };
                    dp.edit(db, isert, id);
                }

                //2、登帐
                if (states == 2)
                {
                    // Posting (2) first rejects a bill that is already posted, then one that is
                    // not audited. For example, a bill with chk_sure 1 and sure 0 passes both
                    // checks and ends with states 2 and sure 1.
                    if (bill.GetInt32("sure")>0)
                    {
                        throw new ResultException("单据已登帐，不允许此操作！");
                    }
                    if (bill.GetInt32("chk_sure") == 0)
                    {
                        throw new ResultException("单据没有审核，不允许此操作！");
                    }
                    var isert = new { states = 2, sure = 1, print_id = self.UserId, print_name = self.UserName, comment = comment, print_date = date };
                    dp.edit(db, isert, id);
                }
                //3、反审核
                if (states == 3)
                {
                    // Reverse audit (3) needs a bill that is audited but not posted. It returns
                    // states to 0, clears chk_sure and stamps check_date and check_per with the
                    // server time and the current user. The request date and comment are ignored
                    // here.
                    if (bill.GetInt32("chk_sure") == 0)
                    {
                        throw new ResultException("此单据没有审核，不允许此操作！");
                    }
                    if (bill.GetInt32("sure") > 0)
                    {
                        throw new ResultException("此单据已登帐，不允许此操作！");
                    }
                    var isert = new { states = 0, chk_sure = 0, print_id = self.UserId, print_name = self.UserName, print_date = self.GetDate,check_date=self.GetDate,check_per=self.UserName };
                    dp.edit(db, isert, id);
                }
                //4、反登帐
                if (states == 4)
                {
                    // Reverse posting (4) needs sure to be set. It moves states back to 1 and
                    // leaves chk_sure at 1, so the bill stays audited and can be posted again or
                    // have its audit reversed.
                    if (bill.GetInt32("sure") == 0)
                    {
                        throw new ResultException("此单据没有登账，不允许反登账！");
                    }
                    var isert = new { states = 1, sure = 0, print_id = self.UserId, print_name = self.UserName, print_date = self.GetDate, check_date = self.GetDate, check_per = self.UserName};
                    dp.edit(db, isert, id);
                }

                db.Commit();
            }
        }
        #endregion


        #region 表格列
        /// <summary>
        /// 查询款式调价单表格字段
        /// </summary>
        /// <returns>表格列集</returns>
        [ApiAttr("business.pricechangestytj.fields.get", "查询款式调价单表格字段")]
        public CloudDataEntity QueryFields()
        {
            // Returns the grid column definitions from DAFieldsPricechangetj without opening a
            // database connection.
            var result = new CloudDataEntity();
            var dao = new DAFieldsPricechangetj();
            result.Data = JsonHelper.ModelToJson(dao.GetPricechangetjxs());
            return result;
        }

        #endregion


        #region 查询

        /// <summary>
        /// 分页查询款式调价单
        /// </summary>
        [ApiAttr("business.pricechangestytj.page.get", "分页查询款式调价单")]
        public CloudDataEntity PageQuery()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                var dp = new DAPricechangestytj();
                DbPageTable dt = new DbPageTable();
                // Only the page index comes from the request; the page size stays at the
                // DbPageTable default.
                dt.PageIndex = self.Get("pageindex").ToInt32();
                int type = 0;
                // The type argument selects which listing pageQuery returns. It is 0 by default
                // and 2 when the request comes from menu 1081031. SellPageQuery always passes 1,
                // ZKPageQuery passes 3 and JGPageQuery passes 4.
                if (self.MenuId == 1081031)
                {
                    type = 2;
                }
                // pageQuery returns the filled table, which replaces dt. Its RecordCount carries
                // the total row count the client needs for paging.
                dt = dp.pageQuery(db, dt, self.Params, type);
                result.Data = dt.ToJson();
                result.RecordCount = dt.RecordCount;
            }
            return result;
        }
        /// <summary>
        /// 分页查询发货款式调价单
        /// </summary>
        [ApiAttr("business.prcechange.selltj.page.get", "分页查询发货款式调价单")]
        public CloudDataEntity SellPageQuery()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                var dp = new DAPricechangestytj();
                DbPageTable dt = new DbPageTable();
                dt.PageIndex = self.Get("pageindex").ToInt32();
                // Always uses listing type 1, with the default page size.
                dt = dp.pageQuery(db, dt, self.Params, 1);
                result.Data = dt.ToJson();
                result.RecordCount = dt.RecordCount;
            }
            return result;
        }

        /// <summary>
        /// 分页查询最低折扣款式调价单
        /// </summary>
        [ApiAttr("business.pricechangestytj.zk.page.get", "分页查询最低折扣款式调价单")]
        public CloudDataEntity ZKPageQuery()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                var dp = new DAPricechangestytj();
                DbPageTable dt = new DbPageTable();
                dt.PageIndex = self.Get("pageindex").ToInt32();
                // The page size is fixed at 20. Type 3 is the same number that AddZk stores as
                // d_type.
                dt.PageSize = 20;
                dt = dp.pageQuery(db, dt, self.Params, 3);
                result.Data = dt.ToJson();
                result.RecordCount = dt.RecordCount;
            }
            return result;
        }
        #endregion


        #region 调价单店铺

        /// <summary>
        /// 添加选择的店铺
        /// </summary>
        [ApiAttr("business.pricechangestytj.depot.add", "添加选择的店铺")]
        public void AddDepot()
        {
            string id = self.Get("id").Value;
            // The id is taken from the query parameter first. When that is empty, it falls back to
            // the posted object's id field, so either calling form works.
            if (id == "" || string.IsNullOrEmpty(id))
            {
                id = self.GetDbObject.GetString("id");
            }

            self.CheckStringParams("单据编号", id, true, 301);

            using (DbBase db = self.GetDbBase())
            {
                var dp = new DAPricechangestytj();
                // The store selection is not parsed here; addDepot reads it directly from
                // self.Params.
                dp.addDepot(db, id, self.Params);
            }
        }

        /// <summary>
        ///添加选择的款式
        /// </summary>
        [ApiAttr("business.pricechangestytj.style.add", "添加选择的款式")]
        public void AddStyle()
        {
            string id = self.Get("id").Value;

            self.CheckStringParams("单据编号", id, true, 301);

            using (DbBase db = self.GetDbBase())
            {
                var dp = new DAPricechangestytj();
                // When filter_depot is present, styles are added to that single store through
                // addDptStyle, and the store id then becomes required. Without it, addAllStyle
                // handles the whole bill.
                if (self.Params.CheckParameter("filter_depot"))
                {
                    string depot_id = self.Params["filter_depot"].Value;

                    self.CheckStringParams("店铺id", depot_id, true, 301);

                    dp.addDptStyle(db, id, depot_id, self.Params);
                }
                else
                {
                    dp.addAllStyle(db, id, self.Params);
                }

            }
        }

        /// <summary>
        /// 获取调价单店铺列表
        /// </summary>
        [ApiAttr("business.pricechangestytj.dptlist.get", "获取调价单店铺列表")]
        public CloudDataEntity GetDptList()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                string id = self.Get("id").Value;
                // Uses the same fallback from the query parameter to the posted object's id as
                // AddDepot.
                if (id == "" || string.IsNullOrEmpty(id))
                {
                    id = self.GetDbObject.GetString("id");
                }

                self.CheckStringParams("单据编号", id, true, 301);

                DAPricechangestytj dp = new DAPricechangestytj();
                result.Data = JsonHelper.ModelToJson(dp.getDptList(db, id));
            }
            return result;
        }

        /// <summary>
        /// 获取调价单店铺款式列表
        /// </summary>
        [ApiAttr("business.pricechangestytj.dptstylist.get", "获取调价单店铺款式列表")]
        public CloudDataEntity GetDptStyList()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                string id = self.Get("id").Value;

                self.CheckStringParams("单据编号", id, true, 301);

                // The bill id and the store id are both required, because the style list is paged
                // per store within one bill.
                string depot_id = self.Get("depot_id").Value;

                self.CheckStringParams("店铺id", depot_id, true, 301);

                DAPricechangestytj dp = new DAPricechangestytj();
                DbPageTable dt = new DbPageTable();
                dt.PageIndex = self.Get("pageindex").ToInt32();
                dt = dp.getDptStyList(db, dt, id, depot_id);
                result.Data = dt.ToJson();
                result.RecordCount = dt.RecordCount;
            }
            return result;
        }


        /// <summary>
        /// 删除调价单店铺
        /// </summary>
        [ApiAttr("business.pricechangestytj.depot.del", "删除调价单店铺")]
        public void DelDepot()
        {
            using (DbBase db = self.GetDbBase())
            {
                // id identifies the store row removed by deldptItem. code and depot_id identify
                // the style lines removed by deldptStyle.
                string id = self.Get("id").Value;
                string code = self.Get("code").Value;

                self.CheckStringParams("单据编号", code, true, 301);

                string depot_id = self.Get("depot_id").Value;

                self.CheckStringParams("店铺编号", id, true, 301);

                var dp = new DAPricechangestytj();
                // Both deletes run in one transaction, so a store row and its style lines are
                // committed together.
                db.BeginTransaction();

                dp.deldptItem(db, id);
                dp.deldptStyle(db, code, depot_id);

                db.Commit();

            }

        }

        /// <summary>
        /// 删除调价单店铺款式
        /// </summary>
        [ApiAttr("business.pricechangestytj.dptsty.del", "删除调价单店铺款式")]
        public void DelDepotStyle()
        {
            using (DbBase db = self.GetDbBase())
            {
                // Removes a single style line, identified by the bill code, the store and the
                // style id.
                string code = self.Get("code").Value;

                self.CheckStringParams("单据编号", code, true, 301);

                string depot_id = self.Get("depot_id").Value;

                self.CheckStringParams("店铺编号", depot_id, true, 301);

                string style_id = self.Get("style_id").Value;

                self.CheckStringParams("款式编号", depot_id, true, 301);

                var dp = new DAPricechangestytj();
                dp.deldptStyleItem(db, code, depot_id, style_id);
            }
        }
        #endregion


        #region 批量调价并从表
        /// <summary>
        /// 批量计算调价单
        /// </summary>
        [ApiAttr("business.pricechangestytj.calc.edit", "批量计算调价单")]
        public void CalcPriceChange()
        {
            // param_type sets the scope: 0 means one store, and depot_id is then required; 1 means
            // every store on the bill. Other values pass validation but run no calculation.
            int param_type = self.Get("param_type").ToInt32();
            int param_calctype = self.Get("param_calctype").ToInt32();
            // The adjustment value is parsed as a float. The calculation method and the target
            // field name (param_calcname) are passed through unchanged for the data layer to
            // apply.
            float param_value = self.Get("param_value").ToFloat();
            string param_calcname = self.Get("param_calcname").Value;
            string code = self.Get("id").Value;
            string depot_id = self.Get("depot_id").Value;

            self.CheckStringParams("单据编号", code, true, 301);
            self.CheckIntParams("应用类型", param_type, true, 301);
            self.CheckIntParams("计算方式", param_calctype, true, 301);
            self.CheckObjectParams("值", param_value, true, 301);
            self.CheckStringParams("调整字段", param_calcname, true, 301);
            if (param_type == 0)
            {
                self.CheckStringParams("店铺编号", depot_id, true, 301);
            }

            using (DbBase db = self.GetDbBase())
            {
                var dp = new DAPricechangestytj();
                // Each branch is a single data-layer call, with no explicit transaction here.
                if (param_type == 0)
                {
                    dp.calcDepotPrice(db, param_calctype, param_calcname, param_value, code, depot_id);
                }
                if (param_type == 1)
                {
                    dp.calcAllDptPrice(db, param_calctype, param_calcname, param_value, code);
                }
            }

        }

        /// <summary>
        /// 移除选定的款式
        /// </summary>
        [ApiAttr("business.pricechangestytj.style.del", "移除选定的款式")]
        public void DelStyle()
        {
            string id = self.Get("id").Value;

            self.CheckStringParams("单据编号", id, true, 301);

            using (DbBase db = self.GetDbBase())
            {
                var dp = new DAPricechangestytj();
                // The styles to remove are read by delStyle from self.Params.
                dp.delStyle(db, id, self.Params);
            }
        }

        /// <summary>
        /// 编辑款式的价格
        /// </summary>
        [ApiAttr("business.pricechangestytj.style.edit", "编辑款式的价格")]
        public void editStyle()
        {
            using (DbBase db = self.GetDbBase())
            {
                var dp = new DAPricechangestytj();

                var dbobj = self.GetDbObject;
                // The id here is the detail line's id, not the bill's id.
                self.CheckStringParams("款式明细", dbobj.GetString("id"), true, 301);

                // Only x_price, s_price and discount are overwritten, exactly as sent. Discount is
                // not recalculated from the prices here, unlike in CalcDecimals.
                var isert = new
                {
                    x_price = dbobj.GetValue("x_price"),
                    s_price = dbobj.GetValue("s_price"),
                    discount = dbobj.GetValue("discount")
                };
                dp.editStyle(db, isert, dbobj.GetString("id"));
            }
        }
        #endregion


        #region 拷贝调价单

        /// <summary>
        /// 拷贝调价单
        /// </summary>
        [ApiAttr("business.pricechangestytj.style.copy.set", "拷贝调价单")]
        public void CopytjForm()
        {
            string code = self.Get("code").Value;

            // code, taken from the query string, names the bill that is checked. The posted
            // object's id is passed as the second argument to procCopytjForm.
            self.CheckStringParams("单据编号", code, true, 301);

            using (DbBase db = self.GetDbBase())
            {
                var dp = new DAPricechangestytj();
                var dbPrent = self.GetDbObject;

                DbObject row = dp.getItem(db, code);
                // An empty row means the bill was not found. A bill with chk_sure above 0 is also
                // rejected, so the copy runs only against an unaudited bill.
                if (row.IsEmpty())
                {
                    throw new ResultException("单据不存在，不允许此操作！");
                }
                if (row.GetInt32("chk_sure")  > 0)
                {
                    throw new ResultException("单据已审核，不允许此操作！");
                }

                dp.procCopytjForm(db,code, dbPrent.GetString("id"));
            }

        }
        #endregion


        #region 四舍五入计算
        /// <summary>
        /// 发货调价四舍五入计算
        /// </summary>
        [ApiAttr("business.pricechange.sell.style.sumdecimals.set", "发货调价四舍五入计算")]
        public void CalcDecimals()
        {
            string code = self.Get("code").Value;
            // sum_type and sum_decimals are passed unchanged to dbo.func_calc_decimals, which does
            // the rounding.
            int sum_type = self.Get("sum_type").AsInt32;
            int sum_decimals = self.Get("sum_decimals").AsInt32;

            // A code shorter than 10 characters goes to ShowRaiseMessage with the empty-code
            // message.
            if (code.Length < 10)
            {
                self.ShowRaiseMessage("单据编号不能为空！");
            }

            using (DbBase db = self.GetDbBase())
            {
                // First, the s_price of every detail line on the bill is rewritten through
                // func_calc_decimals.
                string strsql = @"update a
set a.s_price = dbo.func_calc_decimals(a.s_price,@sum_type,@sum_decimals)
from u_pricechangestytjsub a
where a.code = @code;
";
                db.Execute(strsql, new { code = code, sum_type = sum_type, sum_decimals = sum_decimals });

                // This runs after the rounding, so the discount reflects the rounded price. For
                // example, x_price 200 and rounded s_price 158 give a discount of 0.79. Lines
                // whose x_price is null or 0 skip the division and instead take s_price as x_price
                // and j_price, with discount 1.
                strsql = @"update a
set a.discount = a.s_price / a.x_price
from u_pricechangestytjsub a
where a.code = @code and isnull(a.x_price,0) > 0;

update a
set a.x_price = a.s_price,
    a.j_price = a.s_price,
    a.discount = 1
from u_pricechangestytjsub a
where a.code = @code and isnull(a.x_price,0) = 0;";
                db.Execute(strsql, new { code = code});
            }
        }

        #endregion


        #region 发货调价单

        /// <summary>
        /// 添加选择的款式
        /// </summary>
        [ApiAttr("business.pricechange.sell.style.add", "添加选择的款式到店铺发货款式调价单")]
        public void AddSellStyle()
        {
            var code = self.Get("id").Value;

            self.CheckStringParams("单据编号", code, true, 301);

            using (DbBase db = self.GetDbBase())
            {
                var dao = new DAPricechangestytj();
                // Mirrors AddStyle, except that the single-store branch calls addsellDptStyle. The
                // branch without a store uses the same addAllStyle as AddStyle.
                if (self.Params.CheckParameter("filter_depot"))
                {
                    var depot_id = self.Params["filter_depot"].Value;

                    self.CheckStringParams("店铺id", depot_id, true, 301);

                    dao.addsellDptStyle(db, code, depot_id, self.Params);
                }
                else
                {
                    dao.addAllStyle(db, code, self.Params);
                }

            }
        }

        /// <summary>
        /// 修改店铺发货款式调价单状态
        /// </summary>
        [ApiAttr("business.pricechange.sell.states.edit", "修改店铺发货款式调价单状态")]
        public void EditSellStates()
        {
            // Follows the same four actions and checks as EditStates. The posting actions also
            // maintain the sales price special rows through BLSellstyPricetj.
            DbObject req = self.GetDbObject;
            var code = req.GetString("id");
            int states = req.GetInt32("states");
            DateTime date = req.GetDateTime("date");
            string comment = req.GetString("comment");


            self.CheckStringParams("单据编号", req.GetString("id"), true, 301);
            self.CheckIntParams("状态", states, true, 301);
            self.CheckDateTimeParams("日期", date, true, 301);

            using (DbBase db = self.GetDbBase())
            {
                var dao = new DAPricechangestytj();
                //获取单据信息
                var bill = dao.getBill(db, code);
                if (bill == null)
                {
                    throw new ResultException("单据不存在，不允许此操作！");
                }

                db.BeginTransaction();

                //1、审核
                if (states == 1)
                {
                    if (bill.GetInt32("chk_sure") > 0)
                    {
                        throw new ResultException("单据已审核，不允许此操作！");
                    }
                    var isert = new { states = 1, chk_sure = 1, print_id = self.UserId, print_name = self.UserName, comment = comment, print_date = date };
                    dao.edit(db, isert, code);
                }

                //2、登帐
                if (states == 2)
                {
                    // Posting requires the bill to be audited and not yet posted, in that order.
                    if (bill.GetInt32("sure") > 0)
                    {
                        throw new ResultException("单据已登帐，不允许此操作！");
                    }
                    if (bill.GetInt32("chk_sure") == 0)
                    {
                        throw new ResultException("单据没有审核，不允许此操作！");
                    }
                    var isert = new { states = 2, sure = 1, print_id = self.UserId, print_name = self.UserName, comment = comment, print_date = date };
                    dao.edit(db, isert, code);

                    //插入销售款式特价单
                    var blsp = new BLSellstyPricetj(self.Params);
                    // The sales price rows are inserted through the same db and inside the same
                    // transaction as the flag change, so both are committed together.
                    blsp.AddSellPriceChangetjsty(db, code);
                }
                //3、反审核
                if (states == 3)
                {
                    if (bill.GetInt32("chk_sure") == 0)
                    {
                        throw new ResultException("此单据没有审核，不允许此操作！");
                    }
                    if (bill.GetInt32("sure") > 0)
                    {
                        throw new ResultException("此单据已登帐，不允许此操作！");
                    }
                    var isert = new { states = 0, chk_sure = 0, print_id = self.UserId, print_name = self.UserName, print_date = self.GetDate, check_date = self.GetDate, check_per = self.UserName };
                    dao.edit(db, isert, code);
                }
                //4、反登帐
                if (states == 4)
                {
                    // Reverse posting requires sure to be set, and it returns the bill to audited
                    // state 1.
                    if (bill.GetInt32("sure") == 0)
                    {
                        throw new ResultException("此单据没有登账，不允许反登账！");
                    }
                    var isert = new { states = 1, sure = 0, print_id = self.UserId, print_name = self.UserName, print_date = self.GetDate, check_date = self.GetDate, check_per = self.UserName };
                    dao.edit(db, isert, code);
                    
                    //删除销售款式特价单
                    var blsp = new BLSellstyPricetj(self.Params);
                    // Removing the sales price rows shares the transaction with the flag reset, so
                    // undoing a posting undoes both.
                    blsp.DelSellPriceChangetjsty(db, code);
                }

                db.Commit();
            }
        }

        #endregion


        #region 最低折扣



        /// <summary>
        /// 增加款式调价单--最低折扣
        /// </summary>
        /// <returns>结果集</returns>
        [ApiAttr("business.pricechangestytj.item.addZk", "增加款式调价单")]
        public CloudDataEntity AddZk()
        {
            CloudDataEntity result = new CloudDataEntity();
            DASystemFormBill dao = new DASystemFormBill();
            using (DbBase db = self.GetDbBase())
            {
                DbObject row = self.GetDbObject;
                // The id is generated by self.NewId, and the same value seeds GetID for the bill
                // code.
                var code = self.NewId;
                // d_type is fixed at 3, while bill and selltype are stored as empty strings. The
                // remaining fields follow Add.
                var isert = new
                {
                    id = code,
                    num = 0,
                    code = dao.GetID(db, EnumFormType.PriceChangeTj, self.UserId, code), 
                    bill = "",
                    d_type = 3,
                    set_date = row.GetValue("set_date"),
                    get_date = row.GetValue("get_date"),
                    set_text = row.GetValue("set_text"),
                    discountbegdate = row.GetValue("begdate"),
                    discountenddate = row.GetValue("enddate"),
                    date = self.GetDate,
                    comment = row.GetValue("comment"),
                    sure = 0,
                    chk_sure = 0,
                    print_date = self.GetDate,
                    print_id = self.UserId,
                    print_name = self.UserName,
                    selltype = "",
                    merchant_id = self.Merchant_Id
                };

                var dp = new DAPricechangestytj();
                dp.add(db, isert);
                // Only the generated id and code are returned, not the whole inserted row.
                DbObject dbobj = new DbObject();
                dbobj.Add("id", code);
                dbobj.Add("code", isert.code);
                result.Data = JsonHelper.ModelToJson(dbobj);
            }
            return result;
        }



        /// <summary>
        /// 拷贝最低折扣单据
        /// </summary>
        [ApiAttr("business.pricechangestytj.style.copyzd", "拷贝最低折扣")]
        public void CopyZd()
        {
            using (DbBase db = self.GetDbBase())
            {
                var dao = new DAPricechangestytj();
                var dbPrent = self.GetDbObject;
                // Unlike CopytjForm, the bill code comes from the posted object. It is checked for
                // existence and for being unaudited in the same way.
                var code = dbPrent.GetString("code");

                self.CheckStringParams("单据编号", code, true, 301);

                DbObject row = dao.getItem(db, code);
                if (row.IsEmpty())
                {
                    throw new ResultException("单据不存在，不允许此操作！");
                }
                if (row.GetInt32("chk_sure") > 0)
                {
                    throw new ResultException("单据已审核，不允许此操作！");
                }

                dao.procCopytjForm(db, code, dbPrent.GetString("id"));
            }

        }


        /// <summary>
        /// 获取最低折扣拷贝单据
        /// </summary>
        [ApiAttr("business.pricechangestytj.copyzd.get", "获取最低折扣拷贝单据")]
        public CloudDataEntity GetCopyZd()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                var dao = new DAPricechangestytj();
                var dbFilter = self.GetDbObject;
                // Each filter date is extended with a time of day, so a start day becomes
                // 00:00:00.001 of that day and an end day becomes 23:59:59.997. The range
                // therefore spans whole days and is passed on as strings.
                var begdate = dbFilter.GetString("filter_begdate") + " 00:00:00.001";
                var enddate = dbFilter.GetString("filter_enddate") + " 23:59:59.997";
                result.Data = JsonHelper.ModelToJson(dao.GetCopyZd(db, begdate,enddate));
            }
            return result;
        }


        #endregion



        #region 款色调价拷贝
        /// <summary>
        /// 查询店铺款色调价信息
        /// </summary>
        [ApiAttr("business.pricechangestytj.color.zd.get", "查询店铺款色调价信息")]
        public CloudDataEntity GetHisTj()
        {
            CloudDataEntity result = new CloudDataEntity();

            var id = self.Get("id").Value;//单据编号
            var depot_id = self.Get("depot_id").Value;//店铺编号
            var flag = self.Get("flag").Value;//是否包含历史单据
            // Only the first 10 characters of begdate and enddate are kept before a time is
            // appended, so each parameter needs at least 10 characters.
            var begDate = self.Get("begdate").Value.Substring(0, 10) + " 00:00:00.000"; ;//起始日期字符串
            var endDate = self.Get("enddate").Value.Substring(0, 10) + " 23:59:59.888"; ;//结束日期字符串


            self.CheckStringParams("单据编号", id, true, 301);
            self.CheckStringParams("店铺编号", depot_id, true, 301);
            self.CheckStringParams("是否包含失效单据", flag, true, 301);

            using (DbBase db = self.GetDbBase())
            {
                var dao = new DAPricechangestytj();
                //生成查询临时表
                result.MessageInfo = dao.getHisTj(db, self.Params, depot_id, flag, begDate, endDate);

                // Reads the whole generated table, sorted by styleid and then colorid.
                result.Data = JsonHelper.ModelToJson(db.Query("SELECT * FROM " + result.MessageInfo + " ORDER BY styleid,colorid;"));
            }
            return result;
        }


        /// <summary>
        /// 按调价单查询店铺调价信息
        /// </summary>
        [ApiAttr("business.pricechangestytj.code.zd.get", "按调价单查询店铺调价信息")]
        public CloudDataEntity GetHisTjByCode()
        {
            var result = new CloudDataEntity();

            // The store id comes from the setdepot_id parameter, not from depot_id.
            var depot_id = self.Get("setdepot_id").Value;//店铺编号
            var code = self.Get("code").Value;//单据编号



            self.CheckStringParams("店铺编号", depot_id, true, 301);
            self.CheckStringParams("单据编号", code, true, 301);

            using (DbBase db = self.GetDbBase())
            {
                var dao = new DAPricechangestytj();
                result.Data = JsonHelper.ModelToJson(dao.getHisTjByCode(db, self.Params, depot_id, code));
            }
            return result;
        }


        /// <summary>
        /// 拷贝店铺款色调价信息
        /// </summary>
        [ApiAttr("business.pricechangestytj.color.zd.copy", "拷贝店铺款色调价信息")]
        public CloudDataEntity CopyHisTj()
        {
            CloudDataEntity result = new CloudDataEntity();
            var id = self.Get("id").Value;//单据编号
            var setdepot_id = self.Get("setdepot_id").Value;//单据所属店铺编号
            var depot_id = self.Get("depot_id").Value;//店铺编号
            var flag = self.Get("flag").Value;//是否包含历史单据
            var tjid = self.Get("tjid").Value;//店铺库存key 表名
            // type 0 copies from the temporary table named in temptable, and type 1 copies from
            // the earlier bill given by tjid. Any other type only opens and commits an empty
            // transaction.
            var type = self.Get("type").ToInt32();//拷贝类型，0，款色调价，1，历史调价单
            var temptable = self.Get("temptable").Value;//临时表

            self.CheckStringParams("单据编号", id, true, 301);
            // A flag of "1" makes depot_id required. Any other flag replaces depot_id with an
            // empty string before it reaches the data layer.
            if (flag.Equals("1"))//选择店铺
            {
                self.CheckStringParams("店铺编号", depot_id, true, 301);
            }
            else
            {
                depot_id = "";
            }
            var dao = new DAPricechangestytj();

            using (DbBase db = self.GetDbBase())
            {
                db.BeginTransaction();
                if (type == 0)
                {
                    dao.copyHisTj(db, id, temptable, depot_id);
                }
                else if (type == 1)
                {
                    dao.copyHisTjByTJId(db, id, setdepot_id, depot_id, tjid);
                }
                db.Commit();
            }

            // The result is always returned empty; the copy's outcome is not reported.
            return result;
        }
        #endregion



        #region 销售类型


        /// <summary>
        /// 添加销售类型
        /// </summary>
        [ApiAttr("business.pricechangestytj.salestype.list.add", "添加销售类型")]
        public void AddSalesType()
        {
            var code = self.Get("code").AsString;

            self.CheckStringParams("单据编号", code, true, 301);

            using (DbBase db = self.GetDbBase())
            {
                // checkInput throws unless the bill exists and is still unaudited, so sales types
                // change only while chk_sure is 0.
                checkInput(db, code);

                var dao = new DAPricechangestytj();

                db.BeginTransaction();

                // Each element of the posted array adds one line, with its id stored as look_id.
                // All inserts share one transaction, and an empty array just commits nothing.
                var req = self.GetDbArray;
                foreach (var row in req)
                {
                    dao.addSalesType(db, new { code = code, look_id = row.GetString("id") });
                }
                
                db.Commit();
            }
        }


        /// <summary>
        /// 添加销售类型-结算方
        /// </summary>
        [ApiAttr("business.pricechangestytj.salestype.merchant.add", "添加销售类型-结算方")]
        public void AddSalesTypeAndMerchant()
        {
            var code = self.Get("code").AsString;
            using (DbBase db = self.GetDbBase())
            {
                // The bill code is not passed through CheckStringParams here, but checkInput still
                // requires an existing, unaudited bill.
                checkInput(db, code);

                var dao=new DAPricechangestytj();

                int sales_type = self.Get("sales_type").AsInt32;
                string sales_code = self.Get("sales_code").AsString;
                // sales_type 100 calls AddSalesMerchant_1 with the code sent as tjsales_code. 101
                // calls AddSalesMerchant_2 with it sent as sales_code. Other values do nothing.
                if (sales_type == 100)
                {
                    dao.AddSalesMerchant_1(db,new {code=code,tjsales_code=sales_code},self.Params);
                }
                if (sales_type == 101)
                {
                    dao.AddSalesMerchant_2(db, new { code = code, sales_code = sales_code }, self.Params);
                }
            }
        }


        /// <summary>
        /// 删除销售类型
        /// </summary>
        [ApiAttr("business.pricechangestytj.salestype.item.del", "删除销售类型")]
        public void DelSalesType()
        {
            var req = self.GetDbObject;
            // id identifies the sales-type line to delete, and code identifies its bill, which
            // checkInput checks first.
            var id = req.GetString("id");
            var code =req.GetString("code");

            using (DbBase db = self.GetDbBase())
            {
                checkInput(db, code);

                var dao = new DAPricechangestytj();

                db.BeginTransaction();
                dao.delSalesType(db, id);
                db.Commit();
            }
        }


        /// <summary>
        /// 批量调整折扣
        /// </summary>
        [ApiAttr("business.pricechangestytj.salestype.batchdis.edit", "批量调整折扣")]
        public void EditSalesTypeDiscount()
        {
            using (DbBase db = self.GetDbBase())
            {
                var code = self.Get("code").AsString;

                checkInput(db, code);

                var dao = new DAPricechangestytj();

                int sales_type = self.Get("sales_type").AsInt32;
                // sales_type 1 applies the discount to the single sales type given by sales_id,
                // sent as tjsales_code. sales_type 2 applies it to the whole bill. The discount is
                // read as a decimal.
                if (sales_type == 1)
                {
                    dao.batchSalesTypeDiscount_1(db, new
                    {
                        discount = self.Get("sales_discount").AsDecimal,
                        code = code,
                        tjsales_code = self.Get("sales_id").AsString
                    });
                }
                if (sales_type == 2)
                {
                    dao.batchSalesTypeDiscount_2(db, new
                    {
                        discount = self.Get("sales_discount").AsDecimal,
                        code = code
                    });
                }
            }
        }


        /// <summary>
        /// 修改款式调价单状态
        /// </summary>
        [ApiAttr("business.pricechangestytj.salestype.chksure.set", "审核登帐单据")]
        public void SalesTypeChkSure()
        {
            // Uses the same four actions as EditStates, but checks existence with getItem and
            // IsEmpty. Each branch opens its own transaction only after its checks pass, so a
            // rejected action never starts one.
            DbObject req = self.GetDbObject;
            string id = req.GetString("id");
            int states = req.GetInt32("states");
            DateTime date = req.GetDateTime("date");
            string comment = req.GetString("comment");


            self.CheckStringParams("单据编号", req.GetString("id"), true, 301);
            self.CheckIntParams("状态", states, true, 301);
            self.CheckDateTimeParams("日期", date, true, 301);

            using (DbBase db = self.GetDbBase())
            {
                var dao = new DAPricechangestytj();
                //获取单据信息
                var bill = dao.getItem(db, id);
                if (bill.IsEmpty())
                {
                    throw new ResultException("单据已删除，不允许此操作！");
                }

                
                //1、审核
                if (states == 1)
                {
                    if (bill.GetInt32("chk_sure") > 0)
                    {
                        throw new ResultException("单据已审核，不允许此操作！");
                    }
                    db.BeginTransaction();
                    var isert = new { states = 1, chk_sure = 1, print_id = self.UserId, print_name = self.UserName, comment = comment, print_date = date };
                    dao.edit(db, isert, id);
                    db.Commit();
                }

                //2、登帐
                if (states == 2)
                {
                    // Posting additionally runs SalesTypeSure with the current user name, inside
                    // the same transaction as the header update.
                    if (bill.GetInt32("sure") > 0)
                    {
                        throw new ResultException("单据已登帐，不允许此操作！");
                    }
                    if (bill.GetInt32("chk_sure") == 0)
                    {
                        throw new ResultException("单据没有审核，不允许此操作！");
                    }
                    db.BeginTransaction();
                    var isert = new { states = 2, sure = 1, print_id = self.UserId, print_name = self.UserName, comment = comment, print_date = date };
                    dao.edit(db, isert, id);

                    dao.SalesTypeSure(db, id, self.UserName);
                    db.Commit();

                }
                //3、反审核
                if (states == 3)
                {
                    if (bill.GetInt32("chk_sure") == 0)
                    {
                        throw new ResultException("此单据没有审核，不允许此操作！");
                    }
                    if (bill.GetInt32("sure") > 0)
                    {
                        throw new ResultException("此单据已登帐，不允许此操作！");
                    }
                    db.BeginTransaction();
                    var isert = new { states = 0, chk_sure = 0, print_id = self.UserId, print_name = self.UserName, print_date = self.GetDate, check_date = self.GetDate, check_per = self.UserName };
                    dao.edit(db, isert, id);
                    db.Commit();
                }
                //4、反登帐
                if (states == 4)
                {
                    // Reverse posting additionally runs SalesTypeUnSure before the commit, so the
                    // sales-type effects and the header flags are reversed together.
                    if (bill.GetInt32("sure") == 0)
                    {
                        throw new ResultException("此单据没有登账，不允许反登账！");
                    }
                    db.BeginTransaction();
                    var isert = new { states = 1, sure = 0, print_id = self.UserId, print_name = self.UserName, print_date = self.GetDate, check_date = self.GetDate, check_per = self.UserName };
                    dao.edit(db, isert, id);

                    dao.SalesTypeUnSure(db, id);

                    db.Commit();

                }

            }
        }
        #endregion



        #region 经管款色调价


        /// <summary>
        /// 分页查询经管款色调价单
        /// </summary>
        [ApiAttr("business.pricechangestytj.jg.page.get", "分页查询经管款色调价单")]
        public CloudDataEntity JGPageQuery()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                var dp = new DAPricechangestytj();
                DbPageTable dt = new DbPageTable();
                dt.PageIndex = self.Get("pageindex").ToInt32();
                // The page size is fixed at 20 and the listing type is 4, the same number AddJG
                // stores as d_type.
                dt.PageSize = 20;
                dt = dp.pageQuery(db, dt, self.Params,4);
                result.Data = dt.ToJson();
                result.RecordCount = dt.RecordCount;
            }
            return result;
        }



        /// <summary>
        /// 增加款式调价单
        /// </summary>
        /// <returns>结果集</returns>
        [ApiAttr("business.pricechangestytj.item.addjg", "增加经管款色调价单")]
        public CloudDataEntity AddJG()
        {
            CloudDataEntity result = new CloudDataEntity();
            DASystemFormBill dao = new DASystemFormBill();
            using (DbBase db = self.GetDbBase())
            {
                DbObject row = self.GetDbObject;
                // Works like AddZk: the id comes from self.NewId, d_type is fixed at 4, bill and
                // selltype are empty, and only the id and code are returned.
                var code = self.NewId;
                var isert = new
                {
                    id = code,
                    num = 0,
                    code = dao.GetID(db, EnumFormType.PriceChangeTj, self.UserId, code),
                    bill = "",
                    d_type = 4,
                    set_date = row.GetValue("set_date"),
                    get_date = row.GetValue("get_date"),
                    set_text = row.GetValue("set_text"),
                    discountbegdate = row.GetValue("begdate"),
                    discountenddate = row.GetValue("enddate"),
                    date = self.GetDate,
                    comment = row.GetValue("comment"),
                    sure = 0,
                    chk_sure = 0,
                    print_date = self.GetDate,
                    print_id = self.UserId,
                    print_name = self.UserName,
                    selltype = "",
                    merchant_id = self.Merchant_Id
                };

                var dp = new DAPricechangestytj();
                dp.add(db, isert);
                DbObject dbobj = new DbObject();
                dbobj.Add("id", code);
                dbobj.Add("code", isert.code);
                result.Data = JsonHelper.ModelToJson(dbobj);
            }
            return result;
        }

        #endregion



        #region 公共方法

        /// <summary>
        /// 检验销售类型输入是否符合规范
        /// </summary>
        void checkInput(DbBase db, string code)
        {
            // Shared guard for the sales-type endpoints. It throws ResultException when getItem
            // finds no bill or when chk_sure shows the bill is already audited.
            var dao = new DAPricechangestytj();
            var bill = dao.getItem(db, code);
            if (bill.IsEmpty())
            {
                throw new ResultException("单据已删除，不允许此操作！");
            }
            if (bill.GetInt32("chk_sure") > 0)
            {
                throw new ResultException("单据已审核，不允许此操作！");
            }
        }

        #endregion

    }
}
