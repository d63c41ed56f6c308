/*
 * Serves customer-order work through three methods exposed under ApiAttr names on the BLOrder
 * partial class. One builds a paged grid of an order's rows with column definitions, limited to
 * depots flagged for shipping and optionally to the customer's own guide. The other two close
 * either a whole order or a single indent or move plan under it. Each reads the document id from
 * the request and the depot from the session, opens one DbBase per call, and relies on the cz_id
 * chain linking u_order, u_indent, u_quota, u_moveplan and the shipment tables. Closing runs the
 * unposted-document checks first, then applies database updates and stock hooks in a fixed order,
 * and may post a sales document through another API.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.BusinessLogic;
using Cloud.Public.BusinessLogic.stock;
using Cloud.Public.BusinessLogic.tools;
using Cloud.Domain.BusinessLogic;
using BRARINO.WeiXin.DataAccess;

namespace BRARINO.WeiXin.BusinessLogic
{
    /// <summary>
    /// 客户订单
    /// </summary>
    public partial class BLOrder : BaseBusiness
    {
        #region 订单
        /// <summary>
        /// Returns one page of an order's rows for the grid. It builds a temp table of eligible
        /// ship-from depots and asks DAOrder.QueryOrderBySellInfo for the rows. It then adds a
        /// default editable quantity to each row and returns a column list plus the rows, all as
        /// JSON strings.
        /// </summary>
        [ApiAttr("public.weixin.wholesale.orderbysell.outstock.get", "获取客户订单对应的发货单数据")]
        public CloudDataEntity GetOrderBySellInfo()
        {
            CloudDataEntity result = new CloudDataEntity();

            // The id comes from the request, while depot_id comes from the session
            // (self.Depot_Id); both go through CheckStringParams as required values with code 301.
            string id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id, true, 301);
            string depot_id = self.Depot_Id;
            self.CheckStringParams("店铺编号", depot_id, true, 301);
            // type_name is not validated. Only the exact value "按明细" selects the detail layout
            // below; any other value, including an empty one, gets the per-document layout.
            string type_name = self.Get("type_name").Value;

            using (DbBase db = self.GetDbBase())
            {
                DAOrder order = new DAOrder();
                //1.获取单据信息
                DbObject order_item = db.QueryItem("SELECT * FROM u_order WHERE id = @id", new { id = id });
                //单据已经删除
                if (order_item.IsEmpty())
                {
                    // An empty row means no u_order row has this id; later steps read
                    // order_item.GetString("id") from this row.
                    self.ShowRaiseMessage("单据已删除，不允许此操作！");
                }

                // SELECT ... INTO creates the table, so the name from GetTempTable has to be one
                // not already in use on this connection.
                string tt_store = this.self.GetTempTable;
                // A depot qualifies only when it is active (states = 1), has d_type 0 or 1, and
                // its paramjson has P1250 equal to the string 'true'. A null paramjson is read as
                // an empty JSON object and so fails that test. showorder takes the P1251 entry, or
                // 99 when it is absent, and travels with the table into QueryOrderBySellInfo.
                db.Execute(@"
SELECT id AS depot_id,a.depotid,ISNULL((SELECT StringValue FROM [dbo].[parseJSON](ISNULL(paramjson,'{}')) WHERE Name = 'P1251'), 99) AS showorder
INTO " + tt_store + @"
FROM dbo.b_depot AS a
WHERE a.states = 1
AND a.d_type IN (0, 1)
AND ISNULL((SELECT StringValue FROM [dbo].[parseJSON](ISNULL(paramjson,'{}')) WHERE Name = 'P1250'), 'false') = 'true'");
                // With no qualifying depot the request is refused, and the message asks an
                // administrator to configure ship-from depots in the store-parameter screen.
                if (!db.ExistsSql("SELECT TOP 1 1 FROM " + tt_store + " AS a"))
                {
                    self.ShowRaiseMessage("请联系管理员在【店铺参数】界面配置可以调货的仓店");
                }


                // With system parameter P1001309 on, only the guide linked to the order's customer
                // may read it. The customer's employe_id, found through h_customer joined to
                // b_employe, is compared with the logged-in user's id, and a mismatch throws
                // ResultException. An order with a blank customer_id skips the check.
                if (self.SystemParams.GetBoolean("P1001309"))
                {
                    // This re-reads u_order using the id taken from order_item, the row already
                    // confirmed to exist above.
                    DbObject topQ = db.QueryItem("SELECT a.customer_id FROM u_order AS a WHERE a.id = @id", new
                    {
                        id = order_item.GetString("id")
                    });
                    string customer_id = topQ.GetString("customer_id");
                    if (!string.IsNullOrWhiteSpace(customer_id))
                    {
                        //允许前台用户单
                        DbObject customerItem = db.QueryItem(@"SELECT b.id AS employe_id
            FROM dbo.h_customer AS a 
            INNER JOIN dbo.b_employe AS b ON a.employe_id = b.id 
            WHERE a.id = @customer_id", new
        {
            customer_id = customer_id
        });

                        if (customerItem.GetString("employe_id") != this.self.UserInfo.GetString("id"))
                        {
                            throw new ResultException("系统参数控制【P1001309】，客户专属导购与登陆账号不一致！");
                        }
                    }
                }

                // The page size comes from the request field "pagenumber" and the page index from
                // "pageindex"; neither is range-checked here.
                int pagenumber = self.Get("pagenumber").AsInt32;
                DbPageTable pageTable = new DbPageTable();
                pageTable.PageIndex = self.Get("pageindex").ToInt32();
                int pagesize = pagenumber;
                pageTable.PageSize = pagenumber;

                List<FieldsEntity> list = new List<FieldsEntity>();
                // The query receives the request parameters, the order id, the eligible-depot temp
                // table, the layout name and the session depot. It returns one page of rows plus
                // the total count later copied to RecordCount.
                DbPageTable data = order.QueryOrderBySellInfo(db, pageTable, self.Params, order_item.GetString("id"), tt_store, type_name, depot_id);

                DbArray store_array = data.Data;

                // Adds edit_nums to every row as the default quantity to enter. It is the smaller
                // of the still-assignable amount (p_num minus scheduling_nums) and the unallocated
                // quantity wp_nums, or null when nothing is assignable.
                foreach (DbObject store in store_array)
                {
                    // Example: p_num 10 and scheduling_nums 4 leave 6 assignable. With wp_nums 8,
                    // 8 - 6 = 2 > 0, so edit_nums is 6; with wp_nums 5, 5 - 6 < 0, so edit_nums is
                    // 5. When wp_nums equals the assignable amount, both branches give the same
                    // number.
                    if (store.GetInt32("p_num") - store.GetInt32("scheduling_nums") > 0)
                    {
                        if (store.GetInt32("wp_nums") - (store.GetInt32("p_num") - store.GetInt32("scheduling_nums")) > 0)
                        {
                            store.Add("edit_nums", store.GetInt32("p_num") - store.GetInt32("scheduling_nums"));
                        }
                        else
                        {
                            store.Add("edit_nums", store.GetInt32("wp_nums"));
                        }
                    }
                    else
                    {
                        // A zero or negative remainder, such as p_num 3 with scheduling_nums 3,
                        // gives null rather than 0.
                        store.Add("edit_nums", null);
                    }
                }

                // The detail layout starts with a select-all checkbox column, shows the stock and
                // allocation figures (k_num, p_num, and wp_nums in red), and ends with the
                // editable edit_nums input. The other layout is read-only and per source document,
                // adding the sending depot, closure checkboxes, posting names and dates, and the
                // document code.
                if (type_name == "按明细")
                {
                    list.Add(new FieldsEntity
                    {
                        Name = "选择",
                        Width = 50,
                        Field = "check",
                        Fixed = true,
                        Level = "",
                        Edit = true,
                        TextType = "checkbox",
                        AllCheck = true
                    });
                    list.Add(new FieldsEntity
                    {
                        Name = "款式编号",
                        Width = 95,
                        Field = "styleid",
                        Fixed = false,
                        Level = "货号"
                    });
                    list.Add(new FieldsEntity
                    {
                        Name = "款式名称",
                        Width = 95,
                        Field = "style_name",
                        Fixed = false,
                        Level = "货号"
                    });
                    list.Add(new FieldsEntity
                    {
                        Name = "颜色",
                        Width = 75,
                        Field = "colorid",
                        Fixed = false,
                        Level = "颜色"
                    });
                    list.Add(new FieldsEntity
                    {
                        Name = "颜色",
                        Width = 75,
                        Field = "color_name",
                        Fixed = false,
                        Level = "颜色"
                    });
                    list.Add(new FieldsEntity
                    {
                        Name = "尺码",
                        Width = 55,
                        Field = "sizeid",
                        Fixed = false,
                        Level = "尺码"
                    });
                    list.Add(new FieldsEntity
                    {
                        Name = "尺码名称",
                        Width = 55,
                        Field = "size_name",
                        Fixed = false,
                        Level = "尺码"
                    });
                    // Quantity columns set SumType "sum" and NullZero true; the editable edit_nums
                    // column added later sets neither.
                    list.Add(new FieldsEntity
                    {
                        Name = "数量",
                        Width = 70,
                        Field = "nums",
                        Fixed = false,
                        SumType = "sum",
                        NullZero = true
                    });
                    list.Add(new FieldsEntity
                    {
                        Name = "调货数",
                        Width = 70,
                        Field = "mh_nums",
                        Fixed = false,
                        SumType = "sum",
                        NullZero = true
                    });
                    list.Add(new FieldsEntity
                    {
                        Name = "配货数",
                        Width = 70,
                        Field = "sj_ph_nums",
                        Fixed = false,
                        SumType = "sum",
                        NullZero = true
                    });
                    list.Add(new FieldsEntity
                    {
                        Name = "发货数",
                        Width = 70,
                        Field = "fh_nums",
                        Fixed = false,
                        SumType = "sum",
                        NullZero = true
                    });
                    list.Add(new FieldsEntity
                    {
                        Name = "未配数",
                        Width = 70,
                        Field = "wp_nums",
                        Fixed = false,
                        SumType = "sum",
                        NullZero = true,
                        TColor = "red"
                    });
                    list.Add(new FieldsEntity
                    {
                        Name = "排单数",
                        Width = 70,
                        Field = "scheduling_nums",
                        Fixed = false,
                        SumType = "sum",
                        NullZero = true
                    });
                    list.Add(new FieldsEntity
                    {
                        Name = "本店库存",
                        Width = 70,
                        Field = "k_num",
                        Fixed = false,
                        SumType = "sum",
                        NullZero = true
                    });
                    list.Add(new FieldsEntity
                    {
                        Name = "可配数",
                        Width = 70,
                        Field = "p_num",
                        Fixed = false,
                        SumType = "sum",
                        NullZero = true
                    });
                    // This column reuses the caption "数量" already used for nums. Its Field,
                    // edit_nums, is what binds it to the values computed in the loop above.
                    list.Add(new FieldsEntity
                    {
                        Name = "数量",
                        Width = 70,
                        Field = "edit_nums",
                        Fixed = false,
                        TextType = "input",
                        Edit = true
                    });
                    list.Add(new FieldsEntity
                    {
                        Name = "备注",
                        Width = 200,
                        Field = "comment",
                        Fixed = true,
                        Level = ""
                    });
                }
                else
                {
                    // sys_row_number is not set anywhere in this method, so it has to arrive in
                    // the rows returned by the query.
                    list.Add(new FieldsEntity
                    {
                        Name = "#",
                        Width = 40,
                        Field = "sys_row_number",
                        Fixed = true,
                        Level = ""
                    });
                    list.Add(new FieldsEntity
                    {
                        Name = "类型",
                        Width = 55,
                        Field = "d_type_name",
                        Fixed = true,
                        Level = ""
                    });
                    list.Add(new FieldsEntity
                    {
                        Name = "发方编号",
                        Width = 120,
                        Field = "setdepotid",
                        Fixed = true,
                        Level = "发货仓店"
                    });
                    list.Add(new FieldsEntity
                    {
                        Name = "发货地名称",
                        Width = 120,
                        Field = "setdepot_name",
                        Fixed = true,
                        Level = "发货仓店"
                    });
                    list.Add(new FieldsEntity
                    {
                        Name = "款式编号",
                        Width = 95,
                        Field = "styleid",
                        Fixed = false,
                        Level = "货号"
                    });
                    list.Add(new FieldsEntity
                    {
                        Name = "款式名称",
                        Width = 95,
                        Field = "style_name",
                        Fixed = false,
                        Level = "货号"
                    });
                    list.Add(new FieldsEntity
                    {
                        Name = "颜色",
                        Width = 75,
                        Field = "colorid",
                        Fixed = false,
                        Level = "颜色"
                    });
                    list.Add(new FieldsEntity
                    {
                        Name = "颜色",
                        Width = 75,
                        Field = "color_name",
                        Fixed = false,
                        Level = "颜色"
                    });
                    list.Add(new FieldsEntity
                    {
                        Name = "尺码",
                        Width = 55,
                        Field = "sizeid",
                        Fixed = false,
                        Level = "尺码"
                    });
                    list.Add(new FieldsEntity
                    {
                        Name = "尺码名称",
                        Width = 55,
                        Field = "size_name",
                        Fixed = false,
                        Level = "尺码"
                    });
                    list.Add(new FieldsEntity
                    {
                        Name = "需求数",
                        Width = 70,
                        Field = "nums",
                        Fixed = false,
                        SumType = "sum",
                        NullZero = true
                    });
                    list.Add(new FieldsEntity
                    {
                        Name = "配货数",
                        Width = 70,
                        Field = "ph_nums",
                        Fixed = false,
                        SumType = "sum",
                        NullZero = true
                    });
                    list.Add(new FieldsEntity
                    {
                        Name = "发货数",
                        Width = 70,
                        Field = "fh_nums",
                        Fixed = false,
                        SumType = "sum",
                        NullZero = true
                    });
                    // xq_ov_sure and ph_ov_sure are checkbox columns but, unlike the detail
                    // layout's check column, carry no Edit flag.
                    list.Add(new FieldsEntity
                    {
                        Name = "需求结案",
                        Width = 90,
                        Field = "xq_ov_sure",
                        Fixed = true,
                        Level = "",
                        TextType = "checkbox"
                    });
                    list.Add(new FieldsEntity
                    {
                        Name = "配货结案",
                        Width = 90,
                        Field = "ph_ov_sure",
                        Fixed = true,
                        Level = "",
                        TextType = "checkbox"
                    });
                    list.Add(new FieldsEntity
                    {
                        Name = "登账人",
                        Width = 80,
                        Field = "sure_name",
                        Fixed = true,
                        Level = ""
                    });
                    list.Add(new FieldsEntity
                    {
                        Name = "登账日期",
                        Width = 160,
                        Field = "sure_date",
                        Fixed = true,
                        Level = ""
                    });
                    list.Add(new FieldsEntity
                    {
                        Name = "发货登账人",
                        Width = 160,
                        Field = "sell_sure_name",
                        Fixed = true,
                        Level = ""
                    });
                    list.Add(new FieldsEntity
                    {
                        Name = "发货登账日期",
                        Width = 160,
                        Field = "sell_sure_date",
                        Fixed = true,
                        Level = ""
                    });
                    list.Add(new FieldsEntity
                    {
                        Name = "备注",
                        Width = 150,
                        Field = "comment",
                        Fixed = true,
                        Level = ""
                    });
                    list.Add(new FieldsEntity
                    {
                        Name = "单号",
                        Width = 200,
                        Field = "code",
                        Fixed = true,
                        Level = ""
                    });
                }

                // The response is nested JSON. fields, data and an empty summary are each
                // serialized to a string inside result_data, which is then serialized again into
                // result.Data, so a reader must decode the inner values a second time.
                DbObject result_data = new DbObject();
                result_data.Set("fields", JsonHelper.ModelToJson<List<FieldsEntity>>(list));
                result_data.Add("data", JsonHelper.ModelToJson<DbArray>(data.Data));
                result_data.Add("summary", JsonHelper.ModelToJson<DbObject>(new DbObject()));
                result.Data = JsonHelper.ModelToJson<DbObject>(result_data);
                // RecordCount is the total from the page table, not the number of rows on this
                // page.
                result.RecordCount = data.RecordCount;
                result.Data = JsonHelper.ModelToJson<DbObject>(result_data);
            }

            return result;
        }

        /// <summary>
        /// 结案接口
        /// </summary>
        /// <returns></returns>
        [ApiAttr("public.weixin.wholesale.order.item.over", "结案客户订单或销售开单")]
        public CloudDataEntity OverOrder()
        {
            // Closes a posted customer order. After validation, DAOrder.QuotaOverOrderIsOutOrder
            // fills a temp table, and the linked u_indent, u_quota and u_moveplan rows are flagged
            // closed with per-plan stock hooks. Then either a sales document is posted through
            // another API (when P1022025 is on) or the u_order row is closed directly.
            CloudDataEntity result = new CloudDataEntity();
            string id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id, true, 301);
            string depot_id = self.Depot_Id;
            self.CheckStringParams("店铺编号", depot_id, true, 301);

            using (DbBase db = self.GetDbBase())
            {
                DAOrder dao = new DAOrder();

                // CheckOrderCustom runs before the order row is loaded, so it works from the raw
                // id alone.
                dao.CheckOrderCustom(db, id);

                //1.获取单据信息
                DbObject indent_item = dao.GetOrder(db, id);
                //单据已经删除
                if (indent_item.IsEmpty())
                {
                    self.ShowRaiseMessage("单据已删除，不允许此操作！");
                }
                // The order must be posted (sure not 0) and not yet closed (ov_sure not 1).
                if (indent_item.GetInt32("sure") == 0)
                {
                    self.ShowRaiseMessage("当前单据未结算，不允许此操作！");
                }
                if (indent_item.GetInt32("ov_sure") == 1)
                {
                    self.ShowRaiseMessage("当前单据已结案，不允许此操作！");
                }

                // Child u_order rows that point back through cz_id and are still unposted block
                // the close.
                if (db.ExistsSql("SELECT TOP 1 1 FROM u_order AS a WHERE a.cz_id = @id AND sure = 0", new { id = id }))
                {
                    self.ShowRaiseMessage("已生成销售开单存在未结算单据，无法结案！");
                }

                // The next three queries walk the chains from the order: u_indent.cz_id to the
                // order, u_quota.cz_id to the indent, u_sell.cz_id to the quota, and
                // u_moveplan.cz_id to the order with u_move or u_msell under each plan. Any
                // unposted (sure = 0) document at the end of a chain blocks the close, and the
                // message gives the count of joined rows found.
                DbArray sell_list = db.Query(@"SELECT a.*
FROM dbo.u_sell AS a
INNER JOIN dbo.u_quota AS b ON a.cz_id = b.id
INNER JOIN dbo.u_indent AS c ON b.cz_id = c.id
WHERE a.sure = 0
AND c.cz_id = @id", new { id = id });

                if (sell_list.Count() > 0)
                {
                    self.ShowRaiseMessage("存在【" + sell_list.Count().ToString() + "】张未发货的仓库发货单，请联系仓库停止发货，删除未发发货单！");
                }

                DbArray movePlan_list = db.Query(@"SELECT b.*
FROM dbo.u_move AS a
INNER JOIN dbo.u_moveplan AS b ON a.cz_id = b.id
WHERE a.sure = 0
AND b.cz_id = @id", new { id = id });

                if (movePlan_list.Count() > 0)
                {
                    self.ShowRaiseMessage("存在【" + movePlan_list.Count().ToString() + "】张未发货的门店调出单，请联系对应门店停止发货，删除门店调出单！");
                }

                // u_msell rows are checked separately from u_move even though both hang off
                // u_moveplan. The count is of joined rows, one per matching u_msell and plan pair.
                DbArray mSell_list = db.Query(@"SELECT b.*
FROM dbo.u_msell AS a
INNER JOIN dbo.u_moveplan AS b ON a.cz_id = b.id
WHERE a.sure = 0
AND b.cz_id = @id", new { id = id });

                if (mSell_list.Count() > 0)
                {
                    self.ShowRaiseMessage("存在【" + mSell_list.Count().ToString() + "】张未发货的门店调出单，请联系对应门店停止发货，删除门店调出单！");
                }



                // This carries the current user's userid_auto and username into the API call below
                // as its user context.
                DbObject outOrderUserInfo = new DbObject();
                outOrderUserInfo.Add("UserId", this.self.UserInfo.GetString("userid_auto"));
                outOrderUserInfo.Add("UserName", this.self.UserInfo.GetString("username"));

                // The temp table receives the rows produced by QuotaOverOrderIsOutOrder. Its nums
                // column later feeds both the posted sales document and the stock adjustment.
                string tt_isOutOrder = this.self.GetTempTable;
                //更新关闭数，需求订货数
                dao.QuotaOverOrderIsOutOrder(db, id, tt_isOutOrder, this.self.Params);

                //根据系统参数，确定是否立即生成销售开单
                DbArray rowData = db.Query("SELECT * FROM " + tt_isOutOrder + " AS a");
                // Closing happens only when the temp table has rows. With none, no ov_sure flag is
                // changed and the empty result is returned.
                if (rowData.Count() > 0)
                {
                    //批发订单结案
                    db.Execute("UPDATE a SET a.ov_sure = 1,a.ov_name = @username,a.ov_date = @date FROM u_indent AS a WHERE a.cz_id = @id", new { id = id, username = this.self.UserInfo.GetString("username"), date = this.self.GetDate });
                    // Quotas are reached through their indent. Every closing update here writes
                    // the same username and self.GetDate.
                    db.Execute("UPDATE a SET a.ov_sure = 1,a.ov_name = @username,a.ov_date = @date FROM u_quota AS a INNER JOIN u_indent AS b ON a.cz_id = b.id WHERE b.cz_id = @id", new { id = id, username = this.self.UserInfo.GetString("username"), date = this.self.GetDate });
                    // The stock hook runs for each u_moveplan linked to this order through cz_id,
                    // and it runs before the plan's ov_sure flag is set on the next update.
                    DbArray plan_list = db.Query("SELECT a.id FROM u_moveplan AS a WHERE a.cz_id = @id", new { id = id });
                    if (plan_list.Count() > 0)
                    {
                        BLFormStockCommon bl = new BLFormStockCommon(self.Params);
                        foreach (DbObject plan in plan_list)
                        {
                            bl.FormQuotaOvSure(db, plan.GetString("id"));
                        }
                    }
                    //调出计划结案
                    db.Execute("UPDATE a SET a.ov_sure = 1,a.ov_name = @username,a.ov_date = @date FROM u_moveplan AS a WHERE a.cz_id = @id", new { id = id, username = this.self.UserInfo.GetString("username"), date = this.self.GetDate });
                    // FormMovePlanOvSure runs for each plan only after the plans carry ov_sure =
                    // 1, using the same id list read before that update.
                    if (plan_list.Count() > 0)
                    {
                        BLFormStockCommon bl = new BLFormStockCommon(self.Params);
                        foreach (DbObject plan in plan_list)
                        {
                            bl.FormMovePlanOvSure(db, plan.GetString("id"));
                        }
                    }

                    // P1022025 decides whether closing also creates a sales document from the
                    // temp-table rows. When it is off, the u_order row is closed at once and no
                    // stock adjustment is made here.
                    bool p1022025 = this.self.SystemParams.GetBoolean("P1022025");
                    //是否生成销售开单
                    if (p1022025)
                    {
                        DbArray othersData = new DbArray();
                        PostHelper post = new PostHelper();
                        post.AddItem("id", id);
                        post.AddItem("arr_sub", JsonHelper.ModelToJson<DbArray>(rowData));
                        post.AddItem("dtype", "bill_out");
                        post.AddItem("by_indent", "1");
                        // The call sends the order id, the temp rows as JSON in arr_sub, dtype
                        // "bill_out" and by_indent "1" to
                        // business.weixin.wholesale.orderbysell.retail.add, with outOrderUserInfo
                        // as the user context.
                        CloudDataEntity postResult = post.Invoke(this.self, "business.weixin.wholesale.orderbysell.retail.add", othersData, outOrderUserInfo, true);
                        if (postResult.Success == true)
                        {
                            // A successful call with blank Data is treated as a failure: the
                            // result is marked unsuccessful and the message is raised. The u_order
                            // row is closed only when the call returns data.
                            if (string.IsNullOrWhiteSpace(postResult.Data))
                            {
                                result.Success = false;
                                result.MessageInfo = "生成失败！" + result.MessageInfo;
                                self.ShowRaiseMessage("生成失败！" + result.MessageInfo);
                            }
                            else
                            {
                                db.Execute("UPDATE a SET a.ov_sure = 1,a.ov_name = @username,a.ov_date = @date FROM u_order AS a WHERE a.id = @id", new { id = id, username = this.self.UserInfo.GetString("username"), date = this.self.GetDate });
                                // Loads the order together with its depot's merchant_id, limited
                                // to d_type 17; this row is what AddInventoryTz receives.
                                DbObject order_item = db.QueryItem("SELECT b.merchant_id,a.* FROM u_order AS a INNER JOIN b_depot AS b ON a.depot_id = b.id WHERE a.id = @id AND a.d_type = 17", new { id = id });
                                // Flips the sign of every nums in the temp table, so 3 becomes -3
                                // and -2 becomes 2. The existence test is therefore true exactly
                                // when some row started positive, and AddInventoryTz then books
                                // the table under the given label.
                                db.Execute("UPDATE a SET a.nums = -1 * a.nums FROM " + tt_isOutOrder + " AS a");
                                if (db.ExistsSql("SELECT TOP 1 1 FROM " + tt_isOutOrder + " AS a WHERE a.nums < 0"))
                                {
                                    AddInventoryTz(db, order_item, tt_isOutOrder, "批发零售-冲减库存-退货");
                                }
                            }
                        }
                        else
                        {
                            // A failed call copies its message into result and raises it; the
                            // indent, quota and plan updates made earlier in this method are not
                            // reversed here.
                            result.Success = false;
                            result.MessageInfo = postResult.MessageInfo;
                            self.ShowRaiseMessage(postResult.MessageInfo);
                        }
                    }
                    else
                    {
                        db.Execute("UPDATE a SET a.ov_sure = 1,a.ov_name = @username,a.ov_date = @date FROM u_order AS a WHERE a.id = @id", new { id = id, username = this.self.UserInfo.GetString("username"), date = this.self.GetDate });
                    }

                }
            }

            return result;
        }


        /// <summary>
        /// 结案接口
        /// </summary>
        /// <returns></returns>
        [ApiAttr("public.weixin.wholesale.order.indent.item.over", "结案客户订单下的调货单据")]
        public CloudDataEntity OverIndentOrMove()
        {
            // Closes one child document of a customer order, given either a u_indent id or a
            // u_moveplan id. It finds the parent order, checks that it is posted and open, rejects
            // unposted downstream shipments, deletes unposted u_quota, u_move and u_msell rows,
            // runs the matching stock hook and flags the child closed.
            CloudDataEntity result = new CloudDataEntity();
            string id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id, true, 301);
            string depot_id = self.Depot_Id;
            self.CheckStringParams("店铺编号", depot_id, true, 301);

            using (DbBase db = self.GetDbBase())
            {
                DAOrder dao = new DAOrder();

                dao.CheckOrderCustom(db, id);

                // The UNION ALL reads cz_id from whichever of u_indent or u_moveplan holds this
                // id, and GROUP BY with TOP 1 reduces it to one parent order id. GetOrder is
                // called with that value before the emptiness check on indent_item further down.
                DbObject indent_item = db.QueryItem(@"
SELECT TOP 1 aa.cz_id
FROM (
    SELECT a.cz_id FROM dbo.u_indent AS a WHERE a.id = @id
    UNION ALL
    SELECT a.cz_id FROM dbo.u_moveplan AS a WHERE a.id = @id
) AS aa
group by aa.cz_id", new { id = id });

                //1.获取单据信息
                DbObject order_item = dao.GetOrder(db, indent_item.GetString("cz_id"));
                //单据已经删除
                if (order_item.IsEmpty())
                {
                    self.ShowRaiseMessage("单据已删除，不允许此操作！");
                }
                // This is the same sure == 0 test as in OverOrder, applied to the parent order
                // found through cz_id.
                if (order_item.GetInt32("sure") == 0)
                {
                    self.ShowRaiseMessage("当前单据未登账，不允许此操作！");
                }
                if (order_item.GetInt32("ov_sure") == 1)
                {
                    self.ShowRaiseMessage("当前单据已结案，不允许此操作！");
                }

                if (indent_item.IsEmpty())
                {
                    self.ShowRaiseMessage("单据已删除，不允许此操作！");
                }


                // Unlike OverOrder, these checks are scoped to the single child: c.id and b.id are
                // compared with the given id, so only shipments under this indent or this plan
                // block the close.
                DbArray sell_list = db.Query(@"SELECT a.*
FROM dbo.u_sell AS a
INNER JOIN dbo.u_quota AS b ON a.cz_id = b.id
INNER JOIN dbo.u_indent AS c ON b.cz_id = c.id
WHERE a.sure = 0
AND c.id = @id", new { id = id });

                if (sell_list.Count() > 0)
                {
                    self.ShowRaiseMessage("存在【" + sell_list.Count().ToString() + "】张未发货的仓库发货单，请联系仓库停止发货，删除未发发货单！");
                }

                DbArray movePlan_list = db.Query(@"SELECT b.*
FROM dbo.u_move AS a
INNER JOIN dbo.u_moveplan AS b ON a.cz_id = b.id
WHERE a.sure = 0
AND b.id = @id", new { id = id });

                if (movePlan_list.Count() > 0)
                {
                    self.ShowRaiseMessage("存在【" + movePlan_list.Count().ToString() + "】张未发货的门店调出单，请联系对应门店停止发货，删除门店调出单！");
                }

                DbArray mSell_list = db.Query(@"SELECT b.*
FROM dbo.u_msell AS a
INNER JOIN dbo.u_moveplan AS b ON a.cz_id = b.id
WHERE a.sure = 0
AND b.id = @id", new { id = id });

                if (mSell_list.Count() > 0)
                {
                    self.ShowRaiseMessage("存在【" + mSell_list.Count().ToString() + "】张未发货的门店调出单，请联系对应门店停止发货，删除门店调出单！");
                }

                // Unposted quotas under the indent are deleted outright; posted ones remain and
                // are flagged closed at the end.
                db.Execute(@"DELETE a
FROM dbo.u_quota AS a
INNER JOIN dbo.u_indent AS b ON a.cz_id = b.id
WHERE a.sure = 0
AND b.id = @id", new { id = id });


                // Unposted u_move rows are deleted before FormMovePlanOvSure runs, and only a plan
                // of d_type 0 gets that hook.
                db.Execute(@"DELETE a
FROM dbo.u_move AS a
INNER JOIN dbo.u_moveplan AS b ON a.cz_id = b.id
WHERE a.sure = 0
AND b.id = @id", new { id = id });

                if (db.ExistsSql("SELECT top 1 1 FROM u_moveplan AS a WHERE a.id = @id AND d_type = 0", new { id = id }))
                {
                    BLFormStockCommon bl = new BLFormStockCommon(self.Params);
                    bl.FormMovePlanOvSure(db, id);
                }

                // u_msell rows are deleted next, and a plan of d_type 1 gets FormMSellPlanOvSure
                // instead. A plan of any other d_type, or an indent id, gets neither hook.
                db.Execute(@"DELETE a
FROM dbo.u_msell AS a
INNER JOIN dbo.u_moveplan AS b ON a.cz_id = b.id
WHERE a.sure = 0
AND b.id = @id", new { id = id });

                if (db.ExistsSql("SELECT top 1 1 FROM u_moveplan AS a WHERE a.id = @id AND d_type = 1", new { id = id }))
                {
                    BLFormStockCommon bl = new BLFormStockCommon(self.Params);
                    bl.FormMSellPlanOvSure(db, id);
                }

                // Each of these three updates matches only in the table that holds the id. For an
                // indent id the u_moveplan update changes nothing; for a plan id the u_quota
                // subquery returns no row, so its comparison matches nothing. The name written
                // here comes from self.UserName, whereas OverOrder uses UserInfo's username.
                db.Query("UPDATE a SET a.ov_sure = 1,ov_name = @username,a.ov_date = @date FROM u_indent AS a WHERE a.id = @id", new { id = id, username = this.self.UserName, date = this.self.GetDate });
                db.Query("UPDATE a SET a.ov_sure = 1,ov_name = @username,a.ov_date = @date FROM u_quota AS a WHERE a.cz_id = (SELECT TOP 1 t1.id FROM u_indent AS t1 WHERE t1.id = @id)", new { id = id, username = this.self.UserName, date = this.self.GetDate });
                db.Query("UPDATE a SET a.ov_sure = 1,ov_name = @username,a.ov_date = @date FROM u_moveplan AS a WHERE a.id = @id", new { id = id, username = this.self.UserName, date = this.self.GetDate });

            }

            // result is returned as created; problems are reported only through the raised
            // messages above.
            return result;
        }
        #endregion
    }
}
