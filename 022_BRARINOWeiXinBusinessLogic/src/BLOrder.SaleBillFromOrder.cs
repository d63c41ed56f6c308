/*
 * Serves three wholesale customer-order APIs on the partial BLOrder class. OrderBySellAddOrder
 * checks the order's state and loads the client's selected detail rows into a bulk-copied
 * temporary table. It then compares the quantities to bill against what the order requested and
 * what linked orders already billed. If any item is over-billed it returns a grid; otherwise it
 * calls the retail bill-add API, and optionally the confirm API, inside one transaction.
 * GetWholeSaleOrderByGroupFields returns column definitions for the grouped view, and
 * GetWholeSaleOrderSubInfoByGroup returns one page of grouped rows plus totals, both read through
 * DAOrder.
 */
namespace BRARINO.WeiXin.BusinessLogic
{
    using Cloud.Domain.BusinessLogic;
    using Cloud.Public;
    using Cloud.Public.BusinessLogic.tools;
    using Cloud.Public.Entity;
    using BRARINO.WeiXin.DataAccess;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Web;

    public partial class BLOrder : BaseBusiness
    {
        #region 客户订单生成销售开单
        /// <summary>
        /// 客户订单生成销售开单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.wholesale.orderbysell.retail.add", "客户订单生成销售开单")]
        public CloudDataEntity OrderBySellAddOrder()
        {
            // result keeps its default values unless the shortage grid or the bill-add response
            // fills it, so an empty selection still returns this object.
            var result = new CloudDataEntity();

            // All three inputs are required. depot_id comes from the session property rather than
            // the request, so its check only confirms that the caller is bound to a store.
            string id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id, true, 301);
            string depot_id = self.Depot_Id;
            self.CheckStringParams("店铺编号", depot_id, true, 301);
            string dtype = self.Get("dtype").Value;//dtype为操作类型，kd为开单，in为退入，out为退货
            // dtype is compared with "out" to choose the sf_nums filters below and with "bill_out"
            // to set the back flag. Any other value takes the normal billing path.
            self.CheckStringParams("操作类型", dtype, true, 301);

            using (DbBase db = self.GetDbBase())
            {
                // CheckOrderCustom runs against the order id before any state check, on the same
                // connection used for the rest of the method.
                DAOrder order = new DAOrder();
                order.CheckOrderCustom(db, id);
                //检查单据是否已结案
                var sure_obj = order.GetOrder(db, id);
                // Three state guards follow: a missing order, an order whose sure flag is 0, and
                // an order whose ov_sure flag is 1. Any nonzero sure value passes the second
                // check.
                if(sure_obj.IsEmpty())
                {
                    self.ShowRaiseMessage("单据已删除，不允许此操作！");
                }
                if(sure_obj.GetInt32("sure")==0)
                {
                    self.ShowRaiseMessage("当前单据未结算，不允许此操作！");
                }
                if(sure_obj.GetInt32("ov_sure")==1)
                {
                    self.ShowRaiseMessage("当前单据已结案，不允许此操作！");
                }

                // arr_sub is the client's JSON array of detail rows. The same rows are filtered
                // again in SQL, so client-side selection alone does not decide what is billed.
                var subjs = JsonHelper.JsonToDbArray(self.Get("arr_sub").Value);
                if (dtype == "out")
                {
                    self.ShowRaiseMessage("退货功能已取消，若不继续发，则请结案！");
                    //进行无单退货的判断
                    int countNoOrder = subjs.Where(x => x.GetInt32("nums") <= 0).ToList().Count();
                    if (countNoOrder > 0)
                    {
                        throw new ResultException("无单退货单，不允许再次手工退货！");
                    }
                }

                // Each row is reprojected to a fixed set of typed fields so the DataTable built
                // next has a stable schema. The client key "check" is renamed ck, which both SQL
                // filters below test.
                subjs = JsonHelper.JsonToDbArray(JsonHelper.ModelToJson(subjs.Select(data => new
                {
                    clothing_id = data.GetString("clothing_id"),
                    style_id = data.GetString("style_id"),
                    color_id = data.GetString("color_id"),
                    size_id = data.GetString("size_id"),
                    nums = data.GetInt32("nums"),
                    fh_nums = data.GetInt32("fh_nums"),
                    sf_nums = data.GetInt32("sf_nums"),
                    x_price = data.GetDecimal("x_price"),
                    j_cost = data.GetDecimal("j_cost"),
                    j_price = data.GetDecimal("j_price"),
                    s_price = data.GetDecimal("s_price"),
                    discount = data.GetDecimal("discount"),
                    comment = data.GetString("comment"),
                    ck = data.GetInt32("check"),
                }).ToList()));

                //生成N个临时表
                BulkCopyHelper helper = new BulkCopyHelper();
                // The rows are round-tripped through JSON into a DataTable so BulkCopyHelper can
                // bulk-load them. GetTMPtable returns the table name, which is concatenated
                // directly into the later SQL text.
                var dt = JsonHelper.JsonToModel<DataTable>(JsonHelper.ModelToJson(subjs));
                string orderTable = helper.GetTMPtable(dt, self);

                if (dtype == "out")
                {
                    // Only the return path asks DAOrder to compare the loaded rows with what was
                    // already sold on this order.
                    if (order.CheckOrderIsOutOrderEx(db, id, orderTable,self.Params))
                    {
                        self.ShowRaiseMessage("退货超出销售数量，无法退货！");
                    }
                }

                // A second temporary table name holds the per-item shortage totals computed by the
                // next statement.
                string temptable = self.GetTempTable;
                //防止开单数量大于订单数 为负数
                db.Execute(@"
                SELECT a.clothing_id,SUM(a.indent_nums) AS indent_nums,SUM(a.kd_nums) AS kd_nums,SUM(a.nums) AS nums
                INTO " + temptable + @"
                FROM
                (
                	SELECT b.clothing_id,b.nums AS indent_nums,0 AS kd_nums,0 AS nums
                	FROM dbo.u_order AS a
                	INNER JOIN dbo.u_ordersub AS b ON a.id = b.code
                	WHERE a.id = @id
                	UNION ALL
                      SELECT b.clothing_id,0 AS indent_nums,b.nums AS kd_nums,0 AS nums
                	FROM dbo.u_order AS a
                	INNER JOIN dbo.u_ordersub AS b ON a.id = b.code
                	WHERE a.cz_id = @id
                	UNION ALL
                      SELECT a.clothing_id,0 AS indent_nums,0 AS kd_nums,CAST(isnull(a.sf_nums,0) AS INT) AS nums
                	FROM " + orderTable + @" AS a
                    WHERE ISNULL(a.ck,0)=1
                    " + (dtype == "out" ? "AND ISNULL(a.sf_nums,0) < 0" : "AND ISNULL(a.sf_nums,0) != 0") + @"
                ) AS a
                GROUP BY a.clothing_id
                HAVING SUM(ISNULL(a.indent_nums,0)-ISNULL(a.kd_nums,0)-ISNULL(a.nums,0)) < 0
                ", new { id });

                // Any surviving row means at least one item would exceed its requested quantity.
                // The method then returns a grid describing those items instead of creating a
                // bill.
                if (db.ExistsSql(@"SELECT TOP 1 1 FROM " + temptable + " AS a", new { id }))
                {
                    // Each column entry has a caption, a pixel width, a field key matching an
                    // alias in the query below, a fixed flag and an empty group.
                    DbArray cols = new DbArray();
                    cols.Add(new DbObject(new Dictionary<string, object>()
                    {
                        {"name",  "款式编号"},
                        {"width",  120},
                        {"field",  "styleid"},
                        {"fixed",  false},
                        {"group",  ""}
                    }));

                    cols.Add(new DbObject(new Dictionary<string, object>()
                    {
                        {"name", "款式名称" },
                        {"width",  110},
                        {"field",  "style_name"},
                        {"fixed",  false},
                        {"group",  ""}
                    }));

                    cols.Add(new DbObject(new Dictionary<string, object>()
                    {
                        {"name", "颜色" },
                        {"width",  120},
                        {"field",  "color_name"},
                        {"fixed",  false},
                        {"group",  ""}
                    }));

                    cols.Add(new DbObject(new Dictionary<string, object>()
                    {
                        {"name", "尺码" },
                        {"width",  110},
                        {"field",  "size_name"},
                        {"fixed",  false},
                        {"group",  ""}
                    }));

                    cols.Add(new DbObject(new Dictionary<string, object>()
                    {
                        {"name", "需求数量" },
                        {"width",  70},
                        {"field",  "indent_nums"},
                        {"fixed",  false},
                        {"group",  ""}
                    }));

                    cols.Add(new DbObject(new Dictionary<string, object>()
                    {
                        {"name", "已开单数量" },
                        {"width",  70},
                        {"field",  "kd_nums"},
                        {"fixed",  false},
                        {"group",  ""}
                    }));

                    cols.Add(new DbObject(new Dictionary<string, object>()
                    {
                        {"name", "数量" },
                        {"width",  70},
                        {"field",  "nums"},
                        {"fixed",  false},
                        {"group",  ""}
                    }));

                    // The grid is sent as Fields plus Data. The rows are joined to style, color
                    // and size names and ordered by style, color, size display order, then size
                    // id.
                    DbObject data = new DbObject();
                    data.Add("Fields", cols);
                    data.Add("Data",
                    db.Query(@"
SELECT CONVERT(VARCHAR(100),clothing_id) AS clothing_id,b.clothingid,c.styleid,c.s_name AS style_name,d.colorname AS color_name,e.sizeid,e.sizename AS size_name,a.indent_nums,a.kd_nums,a.nums
FROM " + temptable + @" AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
INNER JOIN dbo.b_style AS c ON b.style_id = c.id
INNER JOIN dbo.b_color AS d ON b.color_id = d.id
INNER JOIN dbo.b_size AS e ON b.size_id = e.id
ORDER BY c.styleid,d.colorid,e.showorder,e.sizeid
"));
                    //也通知是否有异常
                    result.Tag = 996;
                    // The method returns before any transaction begins, so the shortage path
                    // writes nothing except the temporary tables.
                    result.Data = JsonHelper.ModelToJson(data);
                    return result;
                }

                //开始生成开单数据
                var arr_sub = db.Query(@"
SELECT a.clothing_id,a.style_id,a.color_id,a.size_id,
      CAST(isnull(a.sf_nums,0) AS INT) AS nums,
      a.x_price,a.j_cost,a.j_price,a.s_price,a.discount,
      cast(isnull(a.s_price,0) as decimal(18,6))*cast(isnull(a.sf_nums,0) as int) as spsums,a.comment
FROM " + orderTable + @" AS a
WHERE ISNULL(a.ck,0)=1
" + (dtype == "out" ? "AND CAST(isnull(a.sf_nums,0) AS INT) < 0" : "AND CAST(isnull(a.sf_nums,0) AS INT) != 0"));

                // When no row survives the filter, no bill is attempted and the else branch raises
                // a message.
                if (arr_sub.Count() > 0)
                {
                    //占用余额
                    DbObject bcjRecharge= db.QueryItem(@"SELECT SUM(t1.balance) AS occupy_sums
                    FROM dbo.h_balance_customer AS t1
                    WHERE t1.order_id = @id
                    AND ISNULL(t1.by_occupy, 0) = 1", new { id });
                    // bcjRechargeSum stays 0 unless the occupied balance can cover the whole new
                    // bill.
                    decimal bcjRechargeSum = 0;
                    //有余额
                    decimal totalUserBalance = bcjRecharge.GetDecimal("occupy_sums");
                    if (totalUserBalance > 0)
                    {
                        var result_view = db.QueryItem(@"SELECT SUM(t1.use_occupy_sums) AS use_occupy_sums
                        FROM dbo.u_order AS t1
                        WHERE t1.cz_id = @id", new { id });
                        decimal use_occupy_sums = result_view.GetDecimal("use_occupy_sums");
                        //求总款
                        decimal total = arr_sub.Sum(x => x.GetDecimal("spsums"));
                        // Balance use is all or nothing. With 1000 occupied, 700 already used by
                        // child orders and a total of 250, 950 is within 1000, so 250 is applied.
                        // With a total of 400, 1100 exceeds 1000, so nothing is applied.
                        if (totalUserBalance >= use_occupy_sums + total)
                        {
                            bcjRechargeSum = total;
                        }
                    }

                    // The transaction begins only after all reads and checks and is committed
                    // after both nested API calls.
                    db.BeginTransaction();
                    // user_info carries the current user's auto id and name into the nested API
                    // invocations.
                    DbObject user_info = new DbObject();
                    user_info.Add("UserId", self.UserInfo.GetString("userid_auto"));
                    user_info.Add("UserName", self.UserInfo.GetString("username"));

                    // The order's customer_id and vip_emp_id (aliased employe_id) become the
                    // customer and employee of the new bill.
                    var _result_od = db.QueryItem(@"select customer_id,vip_emp_id as employe_id from u_order as a where a.id=@id", new { id });
                    string jsonrs = "{}";
                    bool addsrbcj = false;
                    var arr_skfs = new DbArray();

                    //增加个参数，可以让其生成零售单使用
                    var ph = new PostHelper();
                    ph.AddItem("customer_id", _result_od.GetString("customer_id"));
                    ph.AddItem("employe_id", _result_od.GetString("employe_id"));
                    ph.AddItem("d_type", "0");
                    ph.AddItem("arr_sub", JsonHelper.ModelToJson(arr_sub));
                    ph.AddItem("arr_skfs", JsonHelper.ModelToJson(arr_skfs));
                    ph.AddItem("byemp", "1");
                    ph.AddItem("by_look", "0");
                    ph.AddItem("by_cus_order", "1");
                    ph.AddItem("by_cus_order", "1");
                    ph.AddItem("use_occupy_sums", bcjRechargeSum.ToString());
                    ph.AddItem("chk_id", id);
                    ph.AddItem("set_date", self.GetDate.ToString());
                    ph.AddItem("comment", _result_od.GetString("comment"));
                    ph.AddItem("comment", _result_od.GetString("comment"));
                    ph.AddItem("add_wl","0");
                    ph.AddItem("back",(dtype== "bill_out")?"1":"");
                    ph.AddItem("by_indent", "1");

                    // The nested call runs through the same self context, so it reaches the
                    // bill-add API by its name rather than by direct method call.
                    CloudDataEntity temp_result = ph.Invoke(this.self, "business.weixin.wholesale.retail.item.add", new DbArray(), user_info,false);
                    if (temp_result.Success)
                    {
                        // A successful call with blank Data is still treated as a failure.
                        // Otherwise Data is JSON from which bill_id is read later.
                        if (string.IsNullOrWhiteSpace(temp_result.Data))
                        {
                            result.Success = false;
                            result.MessageInfo = "生成失败！" + result.MessageInfo;
                            self.ShowRaiseMessage("生成失败！" + result.MessageInfo);
                        }
                        else
                        {
                            addsrbcj = true;
                            jsonrs = temp_result.Data;
                            result.Data = jsonrs;
                        }
                    }
                    else
                    {
                        result.Success = false;
                        result.MessageInfo = temp_result.MessageInfo;
                        self.ShowRaiseMessage(temp_result.MessageInfo);
                    }

                    // The follow-up confirm runs only when a bill was created and the boolean
                    // system parameter P1022025 is true.
                    if (addsrbcj)
                    {
                        bool is_sure = self.SystemParams.GetBoolean("P1022025");
                        if (is_sure)
                        {
                            PostHelper ph_temp = new PostHelper();
                            // The confirm call targets the newly created bill, whose id is read
                            // from the bill-add response.
                            ph_temp.AddItem("id", JsonHelper.JsonToDbObject(jsonrs).GetString("bill_id"));
                            ph_temp.AddItem("customer_id", _result_od.GetString("customer_id"));
                            ph_temp.AddItem("arr_sub", JsonHelper.ModelToJson(arr_sub));
                            // Builds one payment row per listed payment method, each amount taken
                            // by subquery from u_orderskfs. Here @id is the new bill_id, not the
                            // incoming order id. An absent method yields a NULL amount. The last
                            // branch reads yhsums from u_order joined to h_customer, so it adds a
                            // row only when that id exists in u_order with a matching customer.
                            ph_temp.AddItem("arr_skfs", JsonHelper.ModelToJson(db.Query(@"SELECT '2001' AS id,'2001' AS code,'现金' AS skfsname,(SELECT a.sums FROM dbo.u_orderskfs AS a WHERE a.code = @id AND a.skfs_id = '2001') AS sums,'' AS comment,'' AS sub_id
                            UNION ALL
                            SELECT '2002' AS id,'2002' AS code,'微信支付' AS skfsname,(SELECT a.sums FROM dbo.u_orderskfs AS a WHERE a.code = @id AND a.skfs_id = '2002') AS sums,'' AS comment,'' AS sub_id
                            UNION ALL
                            SELECT '2003' AS id,'2003' AS code,'支付宝' AS skfsname,(SELECT a.sums FROM dbo.u_orderskfs AS a WHERE a.code = @id AND a.skfs_id = '2003') AS sums,'' AS comment,'' AS sub_id
                            UNION ALL
                            SELECT '2004' AS id,'2004' AS code,'刷卡支付' AS skfsname,(SELECT a.sums FROM dbo.u_orderskfs AS a WHERE a.code = @id AND a.skfs_id = '2004') AS sums,'' AS comment,'' AS sub_id
                            UNION ALL
                            SELECT '9002' AS id,'9002' AS code,'汇款' AS skfsname,(SELECT a.sums FROM dbo.u_orderskfs AS a WHERE a.code = @id AND a.skfs_id = '9002') AS sums,'' AS comment,(SELECT a.sub_id FROM dbo.u_orderskfs AS a WHERE a.code = @id AND a.skfs_id = '9002') AS sub_id
                            UNION ALL
                            SELECT '9004' AS id,'9004' AS code,'还款抵扣' AS skfsname,(SELECT SUM(a.balance) AS balance FROM dbo.h_balance_customer AS a WHERE a.chk_order_id = @id) AS sums,'' AS comment,'' AS sub_id
                            UNION ALL
                            SELECT '2007' AS id,'2007' AS code,'优惠券' AS skfsname,(SELECT a.sums FROM dbo.u_orderskfs AS a WHERE a.code = @id AND a.skfs_id = '2007') AS sums,'' AS comment,'' AS sub_id
                            UNION ALL
                            SELECT '2008' AS id,'2008' AS code,'促销优惠' AS skfsname,a.yhsums AS sums,'' AS comment,'' AS sub_id
                            FROM dbo.u_order AS a
                            INNER JOIN dbo.h_customer AS b ON a.customer_id = b.id
                            WHERE a.id = @id", new { id = JsonHelper.JsonToDbObject(jsonrs).GetString("bill_id") })));

                            // This posts the same lines plus the payment rows to the confirm API.
                            // A failure copies its message into result before the raise.
                            CloudDataEntity temp_result_sure = ph_temp.Invoke(this.self, "business.weixin.wholesale.retail.item.sure", new DbArray(), user_info,false);
                            if (temp_result_sure.Success)
                            {
                            }
                            else
                            {
                                result.Success = false;
                                result.MessageInfo = temp_result_sure.MessageInfo;
                                self.ShowRaiseMessage(temp_result_sure.MessageInfo);
                            }
                        }
                    }


                    // Commits the bill creation and any confirmation as one unit.
                    db.Commit();
                }
                else
                {
                    self.ShowRaiseMessage("请选择明细或检查是否已发货！");
                }
            }

            // On success, result.Data holds the bill-add response JSON that contains bill_id.
            return result;
        }
        #endregion
        #region 批发需求订单按汇总字段列查询
        /// <summary>
        /// 批发需求订单按汇总字段列查询
        /// </summary>
        [ApiAttr("business.weixin.wholesale.orderbygroup.fields.get", "批发需求订单按汇总字段列查询")]
        public CloudDataEntity GetWholeSaleOrderByGroupFields()
        {
            var result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                // group_type is required, but only "按款式汇总" produces columns; any other value
                // returns an empty JSON list.
                string group_type = self.Get("group_type").Value;
                self.CheckStringParams("汇总类型", group_type, true, 301);

                var fields = new List<FieldsEntity>();
                //制作列
                if (group_type == "按款式汇总")
                {
                    // The first seven columns are fixed. SumType labels the index column's footer,
                    // counts suppliers and sums every quantity column, and the quantity columns
                    // also set NullZero.
                    fields.Add(new FieldsEntity() { Name = "#", Width = 45, Field = "xuhao", Fixed = true, SumType = "合计" });
                    fields.Add(new FieldsEntity() { Name = "厂商", Width = 90, Field = "supplier_name", Fixed = true, SumType = "count" });
                    fields.Add(new FieldsEntity() { Name = "图", Width = 50, Field = "image_url", Fixed = true, SumType = "" });
                    fields.Add(new FieldsEntity() { Name = "款式编号", Width = 170, Field = "styleid", Fixed = true, SumType = "" });
                    fields.Add(new FieldsEntity() { Name = "款式名称", Width = 170, Field = "style_name", Fixed = true, SumType = "" });
                    fields.Add(new FieldsEntity() { Name = "订单数", Width = 55, Field = "order_znums", Fixed = true, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity() { Name = "需求数", Width = 55, Field = "indent_znums", Fixed = true, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity() { Name = "调货数", Width = 55, Field = "mh_znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity() { Name = "配货数", Width = 55, Field = "ph_znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity() { Name = "发货数", Width = 55, Field = "fh_znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity() { Name = "欠货数", Width = 55, Field = "qf_znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity() { Name = "需配差", Width = 70, Field = "xpcy_znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity() { Name = "需发差", Width = 70, Field = "xfcy_znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity() { Name = "配发差", Width = 70, Field = "pfcy_znums", Fixed = false, SumType = "sum", NullZero = true });
                }
                // The column list is serialized as the whole response, with no database access
                // needed for it.
                result.Data = JsonHelper.ModelToJson(fields);
            }

            return result;
        }
        #endregion
        #region 批发需求订单按明细查询
        /// <summary>
        /// 批发需求订单按明细查询
        /// </summary>
        [ApiAttr("business.weixin.wholesale.orderbygroup.page.get", "批发需求订单按明细查询")]
        public CloudDataEntity GetWholeSaleOrderSubInfoByGroup()
        {
            var result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                string temptable = self.GetTempTable;
                // by_editdis is looked up by the current user's code and defaults to 0 through
                // isnull. It is then passed into the page query.
                var empObj = db.QueryItem("select isnull(by_editdis,0) as by_editdis from b_employe where code = @code", new { code = self.UserId });
                DAOrder order_Da = new DAOrder();
                DbPageTable data = new DbPageTable();
                // The page index comes from the request, while the page size is fixed at 12, the
                // same value held in isSureInt.
                data.PageIndex = self.Get("pageindex").ToInt32();
                int isSureInt = 12;
                data.PageSize = 12;
                //图片路径
                var imgUrl = ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/";
                //获取数据
                data = order_Da.GetWholeSaleOrderSubInfoByGroup(db, data, self.Params, temptable, imgUrl, empObj.GetInt32("by_editdis"));

                DbObject data_sum = new DbObject();
                // Page rows and summary totals are packed into one object so the client receives
                // both in a single response.
                data_sum.Add("Data", data.ToJson());
                data_sum.Add("Sums", JsonHelper.ModelToJson(order_Da.GetWholeSaleOrderByGroupSummery(db, temptable)));
                result.Data = JsonHelper.ModelToJson(data_sum);
                // RecordCount becomes a page count by ceiling division: 25 records give (25+11)/12
                // = 3, 24 give 2, and 0 give 0.
                result.RecordCount = (data.RecordCount + isSureInt - 1) / isSureInt;
            }

            return result;
        }
        #endregion
    }
}
