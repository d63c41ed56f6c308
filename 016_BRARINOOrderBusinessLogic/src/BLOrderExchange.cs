/*
 * Runs the exchange workflow for a confirmed retail sale. It loads the sale's lines for exchange,
 * validates an item code the user enters for return or replacement, lists the sizes and items of a
 * style, and finally writes a new confirmed exchange order. Query, CheckSkuInfo and AddOrder each
 * require the sale to exist with sure = 1, apply store parameter P1131 as an on/off switch and day
 * limit, and run CheckSkfsIsOut on its payment methods. AddOrder stages the submitted lines in a
 * temporary table and validates them, then writes and posts the new order inside one transaction;
 * label print records follow on a separate label connection.
 */
using System;
using System.Text;
using Cloud.Public;
using Cloud.Public.DataAccess.system;
using BRARINO.Order.DataAccess;
using Cloud.Public.Entity;
using Cloud.Domain.BusinessLogic;
using Cloud.DataService.BusinessLogic;

namespace BRARINO.Order.BusinessLogic
{
    /// <summary>
    /// 换货
    /// </summary>
    [ApiAttr("销售订单-业务管理-换货")]
    public class BLOrderExchange : BaseBusiness
    {
        /// <summary>
        /// 查询待换货明细数据
        /// </summary>
        [ApiAttr("business.exchange.item.get", "查询待换货明细数据")]
        public CloudDataEntity Query()
        {
            // Tag is 1 on success; on every failure path an exception is thrown instead of
            // returning rop.
            CloudDataEntity rop = new CloudDataEntity();

            // The connection is disposed at the end of the block, so everything below, including
            // the P1131 date check, must run inside it.
            using (DbBase db = self.GetDbBase())
            {
                //获取云端单据
                string code = self.Get("code").Value;
                // The sale code is mandatory; 301 is passed through as the error code for a
                // missing value.
                self.CheckStringParams("单号", code, true, 301);
                //----------------------
                DAOrderExchange dal = new DAOrderExchange();

                //获取零售单信息
                DbObject model = dal.GetRetail(db, code);
                //零售单id
                string id = model.GetString("id");

                //店铺参数
                DbObject paramjson = db.QueryItem("SELECT paramjson FROM dbo.b_depot WHERE id = @depot_id", new
                {
                    depot_id = this.self.Depot_Id
                }).GetString("paramjson").JsonToDbObject();
                //不允许退货
                if (paramjson.GetInt32("P1131") == -1)
                {
                    // P1131 = -1 forbids exchanges entirely. A value of 0 passes both checks and
                    // imposes no day limit.
                    throw new ResultException("店铺参数【P1131】控制不允许换货！");
                }
                //允许可退货天数
                if (paramjson.GetInt32("P1131") > 0)
                {
                    // Only runs for a positive P1131, which is read as a maximum number of days
                    // since the sale's sure_date.
                    StringBuilder sb = new StringBuilder();

                    // The day count is formatted into the SQL as an integer from GetInt32, while
                    // sure_date is passed as a parameter. Example: P1131 = 7 sets @begdate to
                    // seven days before now, and the row is returned only when sure_date is
                    // earlier than that.
                    sb.AppendLine(string.Format(@"
DECLARE @begdate DATETIME
SET @begdate = DATEADD(DAY, -({0}), GETDATE())

SELECT TOP 1 1 WHERE @begdate > @sure_date", paramjson.GetInt32("P1131")));

                    // ExistsSql is true when the SELECT returns its single row, which here means
                    // the sale is too old to exchange.
                    var result = db.ExistsSql(sb.ToString(), new { sure_date = model.GetValue("sure_date") });

                    // A true result means the sale is outside the allowed window.
                    if (result == true)
                    {
                        // The message embeds the same P1131 day count that was used in the SQL.
                        throw new ResultException(string.Format("店铺参数【P1131】控制不允许可换货天数超出{0}天！", paramjson.GetInt32("P1131")));
                    }
                }
                
                //检验付款方式是否存在立减
                CheckSkfsIsOut(db, id);

                // Holds the sale's lines; it is assigned only once the sale is found and
                // confirmed.
                DbArray detailList = null;

                // An empty model means GetRetail found no sale for the code. This check comes
                // after the P1131 and payment checks, which have already read fields from the
                // model.
                if (model.Count == 0)
                {
                    // Tag is set to -1 just before the exception is thrown.
                    rop.Tag = -1;
                    throw new ResultException("销售单不存在！");
                }
                else
                {
                    // Only sales with sure equal to 1 can be exchanged; any other value is
                    // rejected.
                    if (model.GetInt32("sure") != 1)
                    {
                        rop.Tag = -1;
                        // Unconfirmed or unposted sales cannot be exchanged.
                        throw new ResultException("销售单未审核或登账,不允许换货！");
                    }
                    else
                    {
                        // Tag 1 marks a successful lookup.
                        rop.Tag = 1;
                        // Lines are fetched by the sale's internal id, not by the code supplied by
                        // the caller.
                        detailList = dal.Query(db, model.GetString("id"));
                        // The lines are serialised to JSON into Data.
                        rop.Data = Cloud.Public.JsonHelper.ModelToJson(detailList);
                    }
                }
            }

            // Reached only when the sale exists, is confirmed and passed every check above.
            return rop;
        }

        /// <summary>
        /// 检查录入换货款号信息
        /// </summary>
        [ApiAttr("business.exchange.sku.item.check", "检查录入换货款号信息")]
        public CloudDataEntity CheckSkuInfo()
        {
            // Validates one item code against the sale before it is added to the exchange list;
            // type selects whether it is the returned side or the replacement side.
            CloudDataEntity rop = new CloudDataEntity();

            // The sale lookup, P1131 checks, payment check and item lookup all share this
            // connection.
            using (DbBase db = self.GetDbBase())
            {
                // A new DAOrderExchange instance is created per request.
                DAOrderExchange dal = new DAOrderExchange();

                //获取云端单据
                string code = self.Get("code").Value;
                //款号
                string clothingid = self.Get("clothingid").Value;
                //交易类型
                int type = self.Get("type").ToInt32();

                // Both the sale code and the item code must be non-empty before any database
                // lookup.
                self.CheckStringParams("单号", code, true, 301);
                // The item code is validated with the same 301 code as the sale code.
                self.CheckStringParams("换货款号", clothingid, true, 301);
                // Repeats the check on the sale code.
                self.CheckStringParams("单号", code, true, 301);

                //获取零售单信息
                DbObject model = dal.GetRetail(db, code);
                // Here, unlike in Query, existence and confirmation are checked before the store
                // parameter and payment checks.
                if (model.Count == 0)
                {
                    // No sale matched the code.
                    throw new ResultException("销售单不存在！");
                }
                else
                {
                    // Only confirmed sales (sure = 1) pass.
                    if (model.GetInt32("sure") != 1)
                    {
                        // Same rejection message as in Query and AddOrder.
                        throw new ResultException("销售单未审核或登账,不允许换货！");
                    }
                }
                
                //店铺参数
                DbObject paramjson = db.QueryItem("SELECT paramjson FROM dbo.b_depot WHERE id = @depot_id", new
                {
                    depot_id = this.self.Depot_Id
                }).GetString("paramjson").JsonToDbObject();
                //不允许退货
                if (paramjson.GetInt32("P1131") == -1)
                {
                    // Same P1131 rule as in Query: -1 blocks exchanges.
                    throw new ResultException("店铺参数【P1131】控制不允许换货！");
                }
                //允许可退货天数
                if (paramjson.GetInt32("P1131") > 0)
                {
                    // Positive P1131 is a day limit measured back from the current database time.
                    StringBuilder sb = new StringBuilder();

                    // Same SQL as in Query: with P1131 = 30 the sale must be no more than 30 days
                    // older than GETDATE().
                    sb.AppendLine(string.Format(@"
DECLARE @begdate DATETIME
SET @begdate = DATEADD(DAY, -({0}), GETDATE())

SELECT TOP 1 1 WHERE @begdate > @sure_date", paramjson.GetInt32("P1131")));

                    // The sale's sure_date is bound as @sure_date.
                    var result = db.ExistsSql(sb.ToString(), new { sure_date = model.GetValue("sure_date") });

                    // True means the sale is outside the window.
                    if (result == true)
                    {
                        // Rejects the code with the configured day count in the message.
                        throw new ResultException(string.Format("店铺参数【P1131】控制不允许可换货天数超出{0}天！", paramjson.GetInt32("P1131")));
                    }
                }

                //零售单id
                string id = model.GetString("id");

                //检验付款方式是否存在立减
                CheckSkfsIsOut(db, id);

                //退货时检测款号存在
                if (type == 0)
                {
                    //检测退货款号存在
                    DbObject clothingModel = dal.CheckSkuInfoIsExistsByOut(db, code, clothingid);
                    // type 0 is the returned side: the item must be found among the sale's own
                    // lines for this code.
                    if (!(clothingModel.Count > 0))
                    {
                        // The entered item could not be matched on the sale.
                        throw new ResultException("退货款号不存在，请重新录入！");
                    }

                    // Runs a further DAL check on the returned item against the sale
                    // (checkRetailPart).
                    dal.checkRetailPart(db, code, clothingid);

                    // The matched returned item is sent back as JSON.
                    rop.Data = JsonHelper.ModelToJson(clothingModel);
                }
                //换货时检测款号存在
                else
                {
                    //检测换货款号存在
                    DbObject skfsModel = dal.CheckSkuInfoIsExistsByChange(db, code, clothingid);
                    // Any type other than 0 is treated as the replacement side and looked up with
                    // CheckSkuInfoIsExistsByChange.
                    if (!(skfsModel.Count > 0))
                    {
                        // The replacement item could not be found.
                        throw new ResultException("换货款号不存在，请重新录入！");
                    }

                    // Returns the matched replacement item as JSON.
                    rop.Data = JsonHelper.ModelToJson(skfsModel);
                }
            }

            // Data holds whichever item model matched.
            return rop;
        }

        /// <summary>
        /// 获取款式明细数据
        /// </summary>
        [ApiAttr("business.exchange.data.item.get", "获取款式明细数据")]
        public CloudDataEntity GetSkuInfo()
        {
            // Returns the sizes and items of one style for the picker; no sale is involved in this
            // method.
            CloudDataEntity rop = new CloudDataEntity();

            //款号
            var data = this.self.Get("data").Value;
            // type is passed unchanged to all three DAL calls, so the style lookup and the two
            // lists use the same mode.
            var type = this.self.Get("type").ToInt32();

            // The existence check and both list queries share one connection.
            using (DbBase db = this.self.GetDbBase())
            {
                // A new DAOrderExchange instance for this request.
                DAOrderExchange dal = new DAOrderExchange();

                // Fails early if the style in data is not found for this type.
                if (!dal.checkStyle(db, data, type))
                {
                    // Throws a plain Exception, not a ResultException like the other methods.
                    throw new Exception("该款式不存在！");
                }

                // Size list for the style.
                DbArray sizes = dal.GetStyleSizes(db, data, type);
                // Item list for the same style and type.
                DbArray clothings = dal.GetStyleClothings(db, data, type);

                // Result object with two keys, sizes and clothings, each holding a JSON string.
                var ret = new DbObject();
                // Sizes are serialised before being stored under the key.
                ret.Set("sizes", JsonHelper.ModelToJson(sizes));
                // The item list is serialised the same way.
                ret.Set("clothings", JsonHelper.ModelToJson(clothings));

                // The wrapper is serialised again, so the client receives JSON whose two values
                // are themselves JSON text.
                rop.Data = JsonHelper.ModelToJson(ret);
            }

            // Data is the wrapper JSON holding the sizes and clothings strings.
            return rop;
        }

        /// <summary>
        /// 生成销售单
        /// </summary>
        [ApiAttr("business.exchange.order.add", "生成销售单")]
        public CloudDataEntity AddOrder()
        {
            // Builds the exchange order. Validation and staging happen first; all writes to the
            // order run between BeginTransaction and Commit.
            CloudDataEntity rop = new CloudDataEntity();
            // The same DAL instance is used later for the label records on the separate label
            // connection.
            DAOrderExchange dal = new DAOrderExchange();
            // rid is generated once and used as the new order's id, as the key for the bill number
            // and as order_id on every child row.
            string rid = self.NewId;
            // Starts empty and is filled from the staged table; it is read after the main
            // connection is closed.
            DbArray arrEmps = new DbArray();

            // Submitted exchange lines. Each row's states value decides whether it is staged (1 or
            // 2) or ignored.
            DbArray array = self.GetDbArray;
            //零售单号
            var code = self.Get("code").Value;
            // The original sale's code is required.
            self.CheckStringParams("销售单号", code, true, 301);
            //零售单备注
            var comment = self.Get("comment").Value;

            // All validation, staging and order writes use this connection; the label records use
            // a different one.
            using (DbBase db = self.GetDbBase())
            {
                #region[1、]
                // Name of the temporary table that holds the submitted lines for the set-based
                // checks and queries below.
                string tableName = self.GetTempTable;

                //获取零售单信息
                DbObject model = dal.GetRetail(db, code);
                // 零售单id
                string id = model.GetString("id");

                // id was read from the model before this emptiness check.
                if (model.Count == 0)
                {
                    // No sale for the code.
                    throw new ResultException("销售单不存在！");
                }
                else
                {
                    // Only sure = 1 sales may be exchanged.
                    if (model.GetInt32("sure") != 1)
                    {
                        // Rejects unconfirmed or unposted sales.
                        throw new ResultException("销售单未审核或登账,不允许换货！");
                    }
                }

                // Helper for the stocktake and lock-date checks.
                var d = new DSFormPublic();

                // Checks the store and the current business date (GetDate) for a posted stocktake
                // after that date.
                if (d.CheckInventory(db, this.self.Depot_Id, this.self.GetDate))
                {
                    // Raised through ShowRaiseMessage, not thrown directly like the P1131 errors.
                    this.self.ShowRaiseMessage("【系统控制】销售日期之后有盘点单登帐，不允许此操作！");
                }

                // Second date gate: the store's lock date against the business date.
                if (d.CheckdepotLockDate(db, this.self.Depot_Id, this.self.GetDate))
                {
                    // Reported through ShowRaiseMessage in the same way.
                    this.self.ShowRaiseMessage("【系统控制】店铺已锁帐到销售日期之后，不允许此操作！");
                }

                //店铺参数
                DbObject paramjson = db.QueryItem("SELECT paramjson FROM dbo.b_depot WHERE id = @depot_id", new
                {
                    depot_id = this.self.Depot_Id
                }).GetString("paramjson").JsonToDbObject();
                //不允许退货
                if (paramjson.GetInt32("P1131") == -1)
                {
                    // Same P1131 rule: -1 blocks exchanges.
                    throw new ResultException("店铺参数【P1131】控制不允许换货！");
                }
                //允许可退货天数
                if (paramjson.GetInt32("P1131") > 0)
                {
                    // Same day-limit check as in Query and CheckSkuInfo, repeated here before any
                    // writes.
                    StringBuilder sb = new StringBuilder();

                    // Example: P1131 = 15 rejects a sale confirmed more than 15 days before
                    // GETDATE().
                    sb.AppendLine(string.Format(@"
DECLARE @begdate DATETIME
SET @begdate = DATEADD(DAY, -({0}), GETDATE())

SELECT TOP 1 1 WHERE @begdate > @sure_date", paramjson.GetInt32("P1131")));

                    // Bound to the original sale's sure_date.
                    var result = db.ExistsSql(sb.ToString(), new { sure_date = model.GetValue("sure_date") });

                    // True means the sale is outside the allowed window.
                    if (result == true)
                    {
                        // Stops before the temporary table is created.
                        throw new ResultException(string.Format("店铺参数【P1131】控制不允许可换货天数超出{0}天！", paramjson.GetInt32("P1131")));
                    }
                }
                
                //检验付款方式是否存在立减
                CheckSkfsIsOut(db, id);

                //检验零售总单是否存在
                dal.checkRetail(db, id);

                //创建临时表
                dal.InsertTemp(db, tableName);

                //添加临时表数据
                foreach (DbObject model1 in array)
                {
                    // states 1 and 2 are staged as states 1 and 2 respectively, with identical
                    // fields; downstream queries in DAOrderExchange separate them by states.
                    if (model1.GetInt32("states") == 1)
                    {
                        // Staged row for a line with states 1.
                        var dbModel = new
                        {
                            id = model1.GetString("id"),
                            tmcode = model1.GetString("tmcode"),
                            style_code = model1.GetString("style_code"),
                            clothing_id = model1.GetString("clothing_id"),
                            clothingid = model1.GetString("clothingid"),
                            change_nums = model1.GetString("change_nums"),
                            states = 1
                        };
                        // Inserts the row into the temporary table named by tableName.
                        dal.AddRetailSubTemp(db, tableName, dbModel);
                    }

                    // Rows whose states is neither 1 nor 2 are never staged.
                    if (model1.GetInt32("states") == 2)
                    {
                        // Staged row for a line with states 2; the fields are the same as for
                        // states 1.
                        var dbModel = new
                        {
                            id = model1.GetString("id"),
                            tmcode = model1.GetString("tmcode"),
                            style_code = model1.GetString("style_code"),
                            clothing_id = model1.GetString("clothing_id"),
                            clothingid = model1.GetString("clothingid"),
                            change_nums = model1.GetString("change_nums"),
                            states = 2
                        };
                        // Staged into the same temporary table.
                        dal.AddRetailSubTemp(db, tableName, dbModel);
                    }
                }
                //零售单SUB换货数量数据验证
                dal.checkRetailPartNums(db, tableName, id);

                //不允许负库存退货
                if (self.SystemParams.GetBoolean("P1001108"))
                {
                    // Runs only when system parameter P1001108 is on. It looks up a stock row for
                    // the sale against the staged lines.
                    DbObject skdModel = dal.CheckOutStockSub(db, id, tableName);

                    // The follow-up check runs only when a row was returned.
                    if (!skdModel.IsEmpty())
                    {
                        // Checks the staged lines against the stock row found above
                        // (CheckOutStockSubEnough).
                        dal.CheckOutStockSubEnough(db, skdModel.GetString("id"), tableName);
                    }
                }

                //检验是否是换货
                if (!(dal.GetRetailSubTemp(db, tableName)))
                {
                    // If GetRetailSubTemp returns false, the request is rejected with a plain
                    // Exception.
                    throw new Exception("无退换货的数据！");
                }

                //退货导购员（换货的导购员）
                arrEmps = dal.GetEmp(db, tableName);

                //退货店铺
                var depot_code = this.self.Depot_Id;
                // The store id comes from the session; an empty value stops the request here,
                // before the bill number is fetched.
                this.self.CheckStringParams("退货店铺编号", depot_code, true, 301);
                #endregion

                #region[2、添加零售退货单
                #region[1、添加销售单]

                // Produces the next bill number for this order type.
                DASystemFormBill dalSFB = new DASystemFormBill();
                // Called with rid before BeginTransaction, so the number is obtained outside the
                // transaction.
                var codeStr = dalSFB.GetID(db, EnumFormType.销售换货单, this.self.UserId, rid);

                // Every write from here to Commit belongs to this transaction.
                db.BeginTransaction();

                //添加零售单主表
                var retailModel = new {
                    id = rid,
                    counter = 0,
                    code = codeStr,
                    bill = model.GetValue("bill"),
                    selltype = model.GetValue("selltype"),
                    style = enum_u_retail_d_type.销售换货,
                    depot_id = depot_code,
                    vipuser_id = model.GetString("vipuser_id"),
                    viptype_id = model.GetValue("viptype_id"),
                    date = this.self.GetDate,
                    znums = model.GetValue("znums"),
                    spsums = model.GetValue("spsums"),
                    xpsums = model.GetValue("xpsums"),
                    jcsums = model.GetValue("jcsums"),
                    jpsums = model.GetValue("jpsums"),
                    sure_date = this.self.GetDate,
                    retail_class = model.GetValue("retail_class"),
                    retail_weather = model.GetValue("retail_weather"),
                    retail_temperature = model.GetValue("retail_temperature"),
                    retail_receipt = model.GetValue("retail_receipt"),
                    retail_card = model.GetValue("retail_card"),
                    @ref = model.GetString("id"),
                    ref_code = model.GetString("code"),
                    remark = comment == "" ? "退换单号：" + code : comment,
                    pay_hx_number = model.GetString("pay_hx_number"),
                    ye_sums = 0,
                    jf_sums = 0,
                    sure = 1,
                    counter_day = 0,
                    counter_month = 0,
                    counter_year = 0,
                    pl = 0,
                    ReceiveDate = this.self.GetDate,
                    sec_user = this.self.UserName,
                    sec_userid = this.self.UserId
                };
                // Header: most fields are copied from the original sale, while ref and ref_code
                // link back to it. A blank comment becomes a remark holding the original code.
                // sure is already 1, and the totals are overwritten further down.
                dal.Add(db, retailModel);

                //明细
                DbArray retailSubList = dal.GetRetailSub(db, tableName, id);
                // One new line for each row GetRetailSub returns from the staged table and the
                // original sale id.
                foreach (DbObject retailSub in retailSubList)
                {
                    // Each line gets a new id and order_id = rid. Prices and discounts come from
                    // the query row, and old_subid keeps the link to the original line.
                    dal.AddSub(db, new
                    {
                        id = this.self.NewId,
                        order_id = rid,
                        states = retailSub.GetString("states"),
                        style_code = retailSub.GetString("style_code"),
                        clothing_id = retailSub.GetValue("clothing_id"),
                        nums = retailSub.GetInt32("nums"),
                        j_cost = retailSub.GetValue("j_cost"),
                        j_price = retailSub.GetValue("j_price"),
                        x_price = retailSub.GetValue("x_price"),
                        discount = retailSub.GetValue("discount"),
                        s_price = retailSub.GetValue("s_price"),
                        fcalcprice = retailSub.GetValue("fcalcprice"),
                        fssums = retailSub.GetValue("fssums"),
                        fcalcsums = retailSub.GetDecimal("fcalcsums"),
                        back = retailSub.GetValue("back"),
                        vipcentum = retailSub.GetDecimal("vipcentum"),
                        vipdiscount = retailSub.GetValue("vipdiscount"),
                        comment = retailSub.GetValue("comment"),
                        vips_price = retailSub.GetValue("vips_price"),
                        emp_id = retailSub.GetValue("emp_id"),
                        sc_discount = retailSub.GetValue("sc_discount"),
                        sc_price = retailSub.GetValue("sc_price"),
                        sc_sums = retailSub.GetDecimal("sc_sums"),
                        acc_price = retailSub.GetValue("acc_price"),
                        acc_sums = retailSub.GetDecimal("acc_sums"),
                        centum_yh = retailSub.GetValue("centum_yh"),
                        ticket_yh = retailSub.GetDecimal("ticket_yh"),
                        dk_centum = retailSub.GetDecimal("dk_centum"),
                        st_selltype = retailSub.GetValue("st_selltype"),
                        fac_dis = retailSub.GetDecimal("fac_dis"),
                        fac_price = retailSub.GetDecimal("fac_price"),
                        fac_spsums = retailSub.GetDecimal("fac_spsums"),
                        fac_calcsums = retailSub.GetDecimal("fac_calcsums"),
                        mallactmgr_id = retailSub.GetValue("mallactmgr_id"),
                        pay_hx_price = retailSub.GetDecimal("pay_hx_price"),
                        ReceiveDate = this.self.GetDate,
                        sec_user = this.self.UserName,
                        old_subid = retailSub.GetString("old_subid")
                    });
                }

                //款式明细
                DbArray styles = dal.GetRetailStyle(db, tableName, rid);
                // Style rows are built from the staged table keyed by the new order id rid.
                foreach (DbObject mf in styles)
                {
                    // Quantities are stored negated: a returned nums of 2 is written as -2. The
                    // style row keeps the id from the query instead of a new one.
                    dal.AddStyle(db, new
                    {
                        id = mf.GetString("id"),
                        order_id = rid,
                        states = mf.GetString("states"),
                        boxid = mf.GetValue("boxid"),
                        style_id = mf.GetValue("style_id"),
                        nums = -1 * mf.GetInt32("nums"),
                        j_cost = mf.GetValue("j_cost"),
                        j_price = mf.GetValue("j_price"),
                        x_price = mf.GetValue("x_price"),
                        discount = mf.GetValue("discount"),
                        s_price = mf.GetValue("s_price"),
                        comment = mf.GetValue("comment")
                    });
                }
                
                //明细导购
                DbArray orderSingleOutIndentList = dal.OrderSingleOutIndentEmp(db, id);
                // Salesperson rows come from the original sale (id), not from the staged lines,
                // and are copied under the new order.
                foreach (DbObject orderSingleOutIndentEmp in orderSingleOutIndentList)
                {
                    // Each copied salesperson row gets a new id and keeps its emp_id, sums and
                    // comment.
                    dal.AddEmp(db, new
                    {
                        id = this.self.NewId,
                        order_id = rid,
                        emp_id = orderSingleOutIndentEmp.GetValue("emp_id"),
                        sums = orderSingleOutIndentEmp.GetValue("sums"),
                        comment = orderSingleOutIndentEmp.GetValue("comment"),
                        ReceiveDate = this.self.GetDate,
                        sec_user = this.self.UserName
                    });
                }

                //支付方式
                DbObject skfsModel = dal.GetSkfs(db, id);
                // Exactly one payment row is written, taking skfs_id from the original sale, with
                // fee 1 and type 0. Its code column holds the new order id.
                dal.AddSkfs(db, new
                {
                    id = self.NewId,
                    code = rid,
                    skfs_id = skfsModel.GetValue("skfs_id"),
                    type = 0,
                    comment = "",
                    fee = 1,
                    ReceiveDate = this.self.GetDate,
                    sec_user = this.self.UserName
                });

                //查询Y+M+D生成的汇总数据
                DbObject zsModel = dal.GetRetailSummany(db, rid);

                //更新列值
                dal.UpdateSummany(db, new
                {
                    znums = zsModel.GetValue("znums"),
                    spsums = zsModel.GetValue("spsums"),
                    jcsums = zsModel.GetValue("jcsums"),
                    xpsums = zsModel.GetValue("xpsums"),
                    jpsums = zsModel.GetValue("jpsums"),
                }, rid);

                //单据状态表
                dal.edit_status(db, new
                {
                    guid = 2,
                    sure = 1,
                    sure_user = this.self.UserId,
                    sure_name = this.self.UserName,
                    sure_date = this.self.GetDate,
                    counter = 1,
                    counter_user = this.self.UserId,
                    counter_name = this.self.UserName,
                    counter_date = this.self.GetDate,
                    ReceiveDate = this.self.GetDate,
                    sec_user = this.self.UserName
                }, new { id = rid });

                //T+1和先进先出制库存检查
                DbObject departModel = dal.SelDepot(db, retailModel.depot_id);
                // P1014 is a store parameter read from the store of the new order
                // (retailModel.depot_id).
                bool bHaveInStock = departModel.GetString("paramjson").JsonToDbObject().GetBoolean("P1014");
                // When P1014 is on, CheckStock must return false for the new order to proceed.
                if (bHaveInStock)
                {
                    // True from CheckStock means a line has no stock or exceeds it.
                    if (dal.CheckStock(db, retailModel.id))
                    {
                        // Thrown inside the open transaction, before Commit.
                        throw new ResultException("店铺参数【P1014】单据明细存在无库存或库存超出，不允许此操作！");
                    }
                }

                // System parameter P1009032 triggers the same CheckStock on the new order,
                // independently of P1014.
                if (self.SystemParams.GetBoolean("P1009032"))
                {
                    // Same query as the P1014 check.
                    if (dal.CheckStock(db, retailModel.id))
                    {
                        // The error message names the system parameter instead of the store
                        // parameter.
                        throw new ResultException("系统参数【P1009032】单据明细存在无库存或库存超出，不允许此操作！");
                    }
                }

                //检查共享库存
                if (self.SystemParams.GetBoolean("P1001108"))
                {
                    // With P1001108 on, shared stock is checked for the new order.
                    if (dal.checkStockShare(db, retailModel.id))
                    {
                        // Reported through ShowRaiseMessage, like the date gates.
                        self.ShowRaiseMessage("【系统控制】已启用共享库存，共享库存不足！");
                    }
                }

                // Confirm/post logic is built on the same db, so it takes part in this
                // transaction.
                BLFormSureDomain blFormSureDomain = new BLFormSureDomain(self.Params, db);
                // Runs the retail confirm-and-post check for the new order at the business date.
                blFormSureDomain.ChkSureRetail(EnumFormSureType.零售单审核登账, retailModel.id, self.GetDate, "");

                //零售单登账
                BLVipAccountDomain blVipAccountDomain = new BLVipAccountDomain(self.Params);
                // Posts the order through BLVipAccountDomain. Unlike the confirm domain, it is
                // given db in the call, not in the constructor.
                blVipAccountDomain.RetailSure(db, retailModel.id);

                // Commits all rows written since BeginTransaction.
                db.Commit();
                #endregion

                #endregion
            }

            //添加标签打印记录
            using (DbLabel db1 = self.GetDbLabel())
            {
                // One label record for each row from GetEmp on the staged table. This runs after
                // Commit on a separate connection.
                foreach (DbObject arrEmp in arrEmps)
                {
                    // Each record points to the new order (code = rid). The staged tmcode,
                    // clothingid, clothing_id and change_nums go into styleId, clothingStyleId,
                    // clothingId and updown.
                    dal.AddTmFormLIst(db1, new                        
                    {
                        id = this.self.NewId,
                        form_type = "2001001",
                        code = rid,
                        styleId = arrEmp.GetString("tmcode"),
                        clothingStyleId = arrEmp.GetString("clothingid"),
                        clothingId = arrEmp.GetString("clothing_id"),
                        updown = arrEmp.GetString("change_nums"),
                        sec_user = this.self.UserName,
                        ReceiveDate = this.self.GetDate,
                        states = 1
                    });
                }
            }
            // Data is never set, so callers only learn success from the absence of an exception.
            return rop;
        }

        /// <summary>
        /// 检验付款方式是否存在立减
        /// </summary>
        private void CheckSkfsIsOut(DbBase db, string id)
        {
            // Used by Query, CheckSkuInfo and AddOrder; id is the sale's internal id, not its
            // code.
            DAOrderExchange dal = new DAOrderExchange();

            // With P1009048 on, two DAL checks can each block the exchange. With it off, two other
            // checks only report through ShowRaiseMessage.
            if (self.SystemParams.GetBoolean("P1009048"))
            {
                // First of two checks that end in the same error.
                if (dal.CheckRetailSkfs1(db, id))
                {
                    // Rejects sales paid partly by coupon, points or promotion.
                    throw new ResultException("系统参数控制【P1009048】单据支付方式存在【优惠券、积分抵扣、促销优惠】，不允许换货！");
                }

                // Second check, with the identical message.
                if (dal.CheckRetailSkfs2(db, id))
                {
                    // Same message as above, so the caller cannot tell which check failed.
                    throw new ResultException("系统参数控制【P1009048】单据支付方式存在【优惠券、积分抵扣、促销优惠】，不允许换货！");
                }
            }
            else
            {
                // When existsSkfs1 is true, the names of the matching payment methods are loaded
                // for the message.
                if (dal.existsSkfs1(db, id))
                {
                    // Takes non-zero payment rows whose method in view_skfs has byout = 1; a.code
                    // is matched against the sale id.
                    var skfsModelList=db.Query("SELECT b.name\r\nFROM dbo.u_retailskfs AS a,dbo.view_skfs AS b\r\nWHERE a.skfs_id = b.id AND ISNULL(b.byout,0) = 1\r\nAND a.code = @id\r\nAND ISNULL(a.sums,0) <> 0", new { id = id });
                    // Names are joined with 】,【 and wrapped in brackets. Example: names A and B
                    // give 【A】,【B】.
                    this.self.ShowRaiseMessage("收款方式设置【" + skfsModelList.GetArrayJoinStr("name", "】,【") + "】不允许部份退货！");
                }

                // Same check against system payment methods.
                if (dal.existsSkfs2(db, id))
                {
                    // view_skfs_sys holds its key in code, which is cast to BIGINT to join with
                    // skfs_id.
                    var skfsModelList=db.Query("SELECT b.name\r\nFROM dbo.u_retailskfs AS a, dbo.view_skfs_sys AS b\r\nWHERE a.skfs_id = CAST(b.code AS BIGINT) AND ISNULL(b.byout, 0) = 1\r\nAND a.code = @id\r\nAND ISNULL(a.sums, 0) <> 0", new { id = id });
                    // Same message format as the first branch.
                    this.self.ShowRaiseMessage("收款方式设置【" + skfsModelList.GetArrayJoinStr("name", "】,【") + "】不允许部份退货！");
                }
            }
        }
    }
}
