/*
 * Turns a wholesale order into stock documents within one DbBase session: a move plan that is
 * approved and then referenced into a move, an inventory adjustment that is approved and posted,
 * and a quota that may be approved and turned into a sell. Each builder inserts a header row,
 * fills its detail rows from a temp table named by the caller, refreshes the header totals, and
 * then calls the data-service approve (ChkSure) and post (Sure) steps in that order. Logistics
 * rows in u_logistics, keyed by document id, are copied from the order to the move plan and from
 * the move plan to the move it produces. Several steps write switches into self.Params or
 * self.Items before calling the data services, and nothing here removes them afterwards.
 */
using Cloud.Public;
using Cloud.Public.BusinessLogic.domain;
using Cloud.Public.BusinessLogic.refbill;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using Cloud.DataService.BusinessLogic;
using Cloud.Public.BusinessLogic.system;
using BRARINO.WeiXin.BusinessLogic;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using  BRARINO.WeiXin.DataAccess;

namespace BRARINO.WeiXin.BusinessLogic
{
    /// <summary>
    /// 订单管理
    /// </summary>
    public partial class BLOrder : BaseBusiness
    {

        /// <summary>
        /// 新建移仓单
        /// </summary>
        private void AddMSell(DbBase db,DbObject obj_order,string setdepot_id, string depot_id, string temp_check_stock,CloudDataEntity rt)
        {
            // Builds a move plan from obj_order that ships from setdepot_id to depot_id, then
            // approves and posts it and derives a move from it. When both depots are the same,
            // that move is also approved, posted and received straight away. temp_check_stock
            // names the table the detail rows are read from.
            var da_order = new DAOrder();

            // This id is the move plan's primary key, feeds its bill code, and is the code key of
            // the logistics row written for it later.
            var msell_id = self.NewId;//移仓单ID
            var da_systemBill = new DASystemFormBill();

            //发货仓库、送货仓库信息
            var setdepot_info = da_order.GetDepotInfo(db, setdepot_id);
            // The merchant and depot ids on both sides of the header come from these lookups, not
            // directly from the parameters.
            var depot_info = da_order.GetDepotInfo(db, depot_id);

            // The header starts unchecked and unposted (flag_check, flag_in and flag_out are all
            // 0). parentid and parentboxid tie it back to the order, and data_msell.comment is
            // reused later as the move's approval comment.
            var data_msell = new
            {
                id = msell_id,
                states = 0,
                boxid = obj_order.GetString("boxid"),
                boxcode = da_order.GetMaxMSellBoxidIndent(db).GetValue("boxid"),
                code = da_systemBill.GetID(db, EnumFormType.移仓单, self.UserInfo.GetString("userid_auto"), msell_id),
                biztypeid = 1,
                merchant_id = setdepot_info.GetString("merchant_id"),
                set_depotid = setdepot_info.GetString("id"),
                get_merchant_id = depot_info.GetString("merchant_id"),
                get_depotid = depot_info.GetString("id"),
                setdate = self.GetDate,
                builddate = self.GetDate,
                comment = obj_order.GetString("comment"),
                noticectype = "缺货调货",
                flag_check = 0,
                flag_in = 0,
                flag_out = 0,
                lr_date = self.GetDate,
                lr_userid = self.UserInfo.GetString("userid_auto"),
                lr_username = self.UserInfo.GetString("username"),
                parentboxid = obj_order.GetString("boxid"),
                parentid = obj_order.GetString("id"),
                rec_customer_id = obj_order.GetString("customer_id")
            };
            da_order.AddMovePlan(db, data_msell);
            // Detail rows are read from the temp table named by temp_check_stock and filed under
            // msell_id.
            da_order.AddMovePlanSub(db, temp_check_stock, msell_id);

            //批量更新主表总数、成本、零售金额、批发金额
            var bl_refreshsummary = new BLRefreshSummary();
            // Totals are recalculated only after the details exist, so the header's quantity and
            // amount columns reflect the rows just added.
            bl_refreshsummary.RefreshMoveplan(db, msell_id);

            //更新主表批发价、零售价是否固定
            var blStylePriceRefreshPublic = new BLStylePriceRefreshPublic(self.Params);
            // Runs after the summary refresh, so the price flags are set on the finished move
            // plan.
            blStylePriceRefreshPublic.RefreshPricePublic(db, msell_id, 1022001);

            //新增发货物流信息
            string userId = self.UserId;
            // Copies the order's logistics row into a new row keyed by msell_id. The P1001310
            // check below reads the receiving province and city from that row, so this call must
            // come first.
            AddOutStockLogistics(db, userId, obj_order, setdepot_info, msell_id);

            //此移仓单单据未填写收货客户信息，不允许审核！
            if (!db.ExistsSql(@"
SELECT TOP 1 1
FROM dbo.u_moveplan AS a
INNER JOIN dbo.h_customer AS b ON a.customer_id = b.id
WHERE a.id = @id AND ISNULL(a.customer_id, '') != ''", new { id = msell_id }))
            {
                self.ShowRaiseMessage("请选择客户！");
            }

            // When P1001309 is on, the move plan's customer must belong to the logged-in employee.
            // The customer's employe_id is compared with the user's id, and a mismatch aborts with
            // ResultException; a blank customer skips the check.
            if (self.SystemParams.GetBoolean("P1001309"))
            {
                var moveplan_info = db.QueryItem("SELECT a.customer_id FROM u_moveplan AS a WHERE a.id = @id", new { id = msell_id });
                var customer_id1 = moveplan_info.GetString("customer_id");
                if (!string.IsNullOrWhiteSpace(customer_id1))
                {
                    DbObject count = db.QueryItem(@"SELECT b.id AS employe_id
FROM dbo.h_customer AS a 
INNER JOIN dbo.b_employe AS b ON a.employe_id = b.id 
WHERE a.id = @customer_id", new { customer_id = customer_id1 });

                    if (count.GetString("employe_id") != self.UserInfo.GetString("id"))
                    {
                        throw new ResultException("系统参数控制【P1001309】，客户专属导购与登陆账号不一致！");
                    }
                }
            }

            // When P1001310 is on, the customer's st_province and st_city must both equal
            // get_province and get_city on the logistics row for msell_id. For example, a matching
            // province with a different city still throws.
            if (self.SystemParams.GetBoolean("P1001310")) //补货的批发客户和补货单的省市必须一致
            {
                var moveplan_info = db.QueryItem("SELECT a.customer_id FROM u_moveplan AS a WHERE a.id = @id", new { id = msell_id });
                var customer_id = moveplan_info.GetString("customer_id");
                if (!string.IsNullOrWhiteSpace(customer_id))
                {
                    DbObject cusinfo = db.QueryItem(@"SELECT a.st_province,a.st_city
FROM dbo.h_customer AS a 
WHERE a.id = @customer_id", new { customer_id = customer_id });

                    DbObject logisticsinfo = db.QueryItem(@"SELECT a.get_province AS st_province,a.get_city AS st_city FROM u_logistics AS a WHERE a.code = @id", new { id = msell_id });
                    if (cusinfo.GetString("st_province") != logisticsinfo.GetString("st_province") || cusinfo.GetString("st_city") != logisticsinfo.GetString("st_city"))
                    {
                        throw new ResultException("系统参数控制【P1001310】，补货单省市与批发客户省市不一致！");
                    }
                }
            }
            //此移仓单单据未填写收货客户信息，不允许审核！
            if (!db.ExistsSql(@"
SELECT TOP 1 1
FROM dbo.u_moveplan AS a
INNER JOIN dbo.h_customer AS b ON a.customer_id = b.id
WHERE a.id = @id AND ISNULL(a.customer_id, '') != ''", new { id = msell_id }))
            {
                self.ShowRaiseMessage("请选择客户！");
            }
            //需求移仓单审核
            var dsformpulbic = new DSFormPublic();
            // A move plan with zero detail rows, such as one built from an empty temp table, stops
            // here before any approval.
            if (da_order.GetMovePlanSubCount(db, msell_id)<=0)
            {
                throw new ResultException("没有单据明细，不允许此操作！");
            }
                


            // These settings are read by the DSMovePlan created next, and they stay in self.Params
            // after this method returns.
            self.Params.Set("userid", self.UserInfo.GetString("userid_auto"), CloudDataType.Nothing);
            self.Params.Set("username", self.UserInfo.GetString("username"), CloudDataType.Nothing);
            self.Params.Set("filter_ref_sub", "true", CloudDataType.Nothing);
            var ds_moveplan = new DSMovePlan(self.Params);
            // ChkSure (approve) runs before Sure (post); both use the current date and an empty
            // comment.
            ds_moveplan.ChkSure(db, msell_id, self.GetDate,"");
            ds_moveplan.Sure(db, msell_id, self.GetDate,"");


            var new_moveplan_id = self.NewId;
            var bl_fromrefpulbic = new BLFromRefPubilc();
            // Builds a move under new_moveplan_id that references the move plan msell_id, which
            // has just been approved and posted.
            bl_fromrefpulbic.MoveSellRefMovePlan(db, new_moveplan_id, msell_id, self);

 

            //如果发货和收货仓库是同一仓库，自动调库->收货仓库登账
            if (setdepot_id == depot_id)
            {
                //审核
                var ds_move = new DSMove(this.self.Params);
                // In the same-depot case the move is approved, posted and then received with
                // GetSure, all using the move plan's comment, so stock reaches the receiving depot
                // without a separate step.
                ds_move.ChkSure(db, new_moveplan_id, self.GetDate, data_msell.comment);
                ds_move.Sure(db, new_moveplan_id, self.GetDate, data_msell.comment);
                //出仓
                var ds_move_get = new DSMove(this.self.Params);
                ds_move_get.GetSure(db, new_moveplan_id, self.GetDate, data_msell.comment);
            }


            //物流信息复制
            var logistics_parent = db.QueryItem("SELECT * FROM u_logistics where code = @id", new { id = msell_id });
            // The move's own logistics row is looked up by its id; the parent row is the one
            // AddOutStockLogistics wrote for msell_id.
            var logistics_by = db.QueryItem("SELECT * FROM u_logistics where code = @id", new { id = new_moveplan_id });

            // The parent row is copied only when the move has no logistics row yet, so an existing
            // row is neither overwritten nor duplicated.
            if (logistics_by.Count == 0)
            {
                // Copies the carrier, fee and both address blocks from the move plan's row. The
                // new row gets a fresh id, the move id as its code, and the current date and user
                // name as its entry stamp.
                db.Insert("u_logistics", new
                { id = this.self.NewId, code = new_moveplan_id, builddate = this.self.GetDate, exp_name = logistics_parent.GetValue("exp_name"), exptype = logistics_parent.GetValue("exptype"), exp_rough_extra = logistics_parent.GetValue("exp_rough_extra"), valins_pay = logistics_parent.GetValue("valins_pay"), collection = logistics_parent.GetValue("collection"), set_company = logistics_parent.GetValue("set_company"), set_name = logistics_parent.GetValue("set_name"), set_province = logistics_parent.GetString("set_province"), set_city = logistics_parent.GetString("set_city"), set_district = logistics_parent.GetString("set_district"), set_phone = logistics_parent.GetString("set_phone"), set_mobile = logistics_parent.GetValue("set_mobile"), set_address = logistics_parent.GetString("set_address"), get_company = logistics_parent.GetValue("get_company"), get_name = logistics_parent.GetString("get_name"), get_province = logistics_parent.GetString("get_province"), get_region = logistics_parent.GetString("get_region"), get_city = logistics_parent.GetString("get_city"), get_district = logistics_parent.GetString("get_district"), get_phone = logistics_parent.GetString("get_phone"), get_mobile = logistics_parent.GetValue("get_mobile"), get_address = logistics_parent.GetString("get_address"), exp_nums = logistics_parent.GetValue("exp_nums"), exp_cartons = logistics_parent.GetValue("exp_cartons"), exp_weight = logistics_parent.GetValue("exp_weight"), exp_weight_sure = logistics_parent.GetValue("exp_weight_sure"), exp_extra = logistics_parent.GetValue("exp_extra"), exp_discount = logistics_parent.GetValue("exp_discount"), exp_s_price = logistics_parent.GetValue("exp_s_price"), exp_fkfs = logistics_parent.GetValue("exp_fkfs"), exp_y_price = logistics_parent.GetValue("exp_y_price"), exp_capacity = logistics_parent.GetValue("exp_capacity"), comment = logistics_parent.GetValue("comment"), lr_date = this.self.GetDate, lr_username = this.self.UserName }
                );
            }
        }

        /// <summary>
        /// Creates an inventory adjustment for the order in obj_main and fills its details from the
        /// temp table named by temp. It then refreshes the totals and approves and posts the
        /// adjustment, so the stock change takes effect before the method returns.
        /// </summary>
        private void AddInventoryTz(DbBase db, DbObject obj_main, string temp,string comment)
        {
            var da_order = new DAOrder();
            var da_systemBill = new DASystemFormBill();
            var upid = self.NewId;
            // The header is tied to the order through parentid and uses the order's depot and
            // merchant. It is entered under the fixed user values "0000" rather than the current
            // user.
            var data1 = new
            {
                id = upid,
                states = 0,
                code = da_systemBill.GetID(db, EnumFormType.仓库调整明细, self.UserId, upid),
                boxid = obj_main.GetString("boxid"),
                noticectype = "批发订单",
                commty = 3,
                boxcode = 0,
                depotid = obj_main.GetString("depot_id"),
                merchant_id = obj_main.GetValue("merchant_id"),
                setdate = self.GetDate,
                builddate = self.GetDate,
                flag_check = 0,
                flag_sure = 0,
                comment = comment,
                lr_date = self.GetDate,
                lr_userid = "0000",
                lr_username = "0000",
                flag_out = 0,
                parentid = obj_main.GetString("id")
            };

            da_order.AddInventoryTz(db, data1);
            // Detail rows are attached to data1.id, and self.Params is passed through to the
            // detail insert.
            da_order.AddInventoryTzSub(db, temp, data1.id, self.Params);

            //批量更新主表总数、成本、零售金额、批发金额
            var bl_refreshsummary = new BLRefreshSummary();
            // Totals are refreshed from the inserted details before approval, so the approval sees
            // the final amounts.
            bl_refreshsummary.RefreshInventory(db, data1.id);

            #region 补充逻辑： 将生成的仓库调整单审核

            //审核、登账
            var ds_inventory = new Cloud.DataService.BusinessLogic.DSInventory(self.Params);
            // Chksure runs before Sure, and both are stamped with the current date and the comment
            // "自动审核登账".
            ds_inventory.Chksure(db, data1.id, self.GetDate,"自动审核登账");
            ds_inventory.Sure(db, data1.id, self.GetDate,"自动审核登账");
            #endregion
        }

        /// <summary>
        /// 生成配货单 & 生成配货出货
        /// </summary>
        /// <returns></returns>
        private bool GenerateQuotaAndSell(DbBase db, string id, string quota_id, BLFromRefPubilc bl, CloudDataEntity rt,bool is_dpts)
        {
            // Fills a temp table with stock figures for order id and uses them to decide whether a
            // quota can be made. If so, it creates quota quota_id from the order; when P1022060 is
            // on, it also approves and posts the quota and creates a sell from it. The result is
            // always true, and partial-stock cases are reported through rt instead.
            var da_order = new DAIndent();

            //调用来源配货
            var orderInfo = da_order.GetIndent(db, id);
            // self.GetTempTable supplies the table name that CheckIndentBhPnums fills and the two
            // probes below read; the name is concatenated into the SQL text.
            var cloumnTable = self.GetTempTable;
            da_order.CheckIndentBhPnums(db, id, cloumnTable, self.Params);
            // Probe for rows that can be supplied: stock_cynums of 0 or more, or a negative
            // stock_cynums with kp_stock_nums above 0.
            var data_kpStockNums = db.Query("SELECT TOP 1 1 FROM " + cloumnTable + " AS a WHERE a.stock_cynums >= 0 OR (a.stock_cynums < 0 AND a.kp_stock_nums > 0)");
            // Probe for rows that are short of stock, meaning stock_cynums is below 0.
            var data_stockCynums = db.Query("SELECT TOP 1 1 FROM " + cloumnTable + " AS a WHERE a.stock_cynums < 0");
            var isSure = true;

            // If every row can be supplied (the first probe hits and the second finds none),
            // processing continues silently. If no row can be supplied but some are short, isSure
            // is turned off. A mix marks rt as partial unless is_dpts is set. With an empty temp
            // table neither probe hits, so isSure stays true.
            if (data_kpStockNums.Count > 0 && data_stockCynums.Count == 0)
            {
                //不进行任何处理操作  
                #region 无补单 无采购单

                //生成配货单
                #endregion
            }
            else if (data_kpStockNums.Count == 0 && data_stockCynums.Count > 0)
            {
                // No row can be supplied, so no quota is generated.
                isSure = false;
                //不进行任何处理操作  
                #region 无配货 有补单 无采购单

                //不生成配货单
                #endregion
            }
            else if (data_kpStockNums.Count > 0)
            {
                if (!is_dpts)
                {
                    // Tag -1 plus a message flags a partial allocation to the caller; the quota is
                    // still generated below.
                    rt.Tag = -1;
                    rt.MessageInfo = "部分明细已配货！";
                }
            }

            if (isSure)
            {
                // These switches are set for QuotaRefIndent and the services it calls, and they
                // are left set afterwards.
                self.Params.Set("filter_ref_sub", "true", CloudDataType.Nothing);
                self.Params.Set("filter_ref_pnum_over_scheduling", "true", CloudDataType.Nothing);
                self.Params.Set("no_refresh_logistics", "true", CloudDataType.Nothing);

                // Creates quota quota_id from the order's details, carrying over the order's
                // comment.
                bl.QuotaRefIndent(db, quota_id, id, orderInfo.GetString("comment"), "", self);

                //更新些信息  避免明细数据为0的配货单被审核
                var sql_to = @"select count(*) as c_nt from u_quotasub where code = @id and isnull(nums,0) <> 0";
                // Counts quota detail rows whose nums is non-zero, treating NULL as zero. For
                // example, three rows with nums 0, NULL and 0 give a c_nt of 0.
                var info_count = db.QueryItem(sql_to, new { id = quota_id });

                if (info_count.GetInt32("c_nt") == 0)
                {
                    // A quota with no non-zero lines is deleted so it can never be approved; this
                    // statement removes only the header row.
                    db.Execute(@"DELETE a FROM u_quota AS a WHERE a.id = @id", new { id = quota_id });
                }
                else
                {
                    #region 补充逻辑： 将关联的配货单审核

                    // Without P1022060, the quota stays unapproved and no sell is made.
                    if (self.SystemParams.GetBoolean("P1022060"))
                    {
                        if (da_order.GetQuotaSubCount(db, quota_id) > 0)
                        {
                            var quotainfo = da_order.GetQuota(db, quota_id);
                            if (quotainfo == null)
                                throw new ResultException("此单不存在，不允许审核！");

                            // no_refresh_logistics is also added to self.Items before the quota
                            // services run.
                            self.Items.Add(new CloudParameter("no_refresh_logistics", "true", CloudDataType.Varchar, ""));

                            //审核、登账
                            var ds_quota = new Cloud.DataService.BusinessLogic.DSQuota(self.Params);
                            // Approval and posting are dated with the order's set_date, not the
                            // current date.
                            ds_quota.ChkSure(db, quota_id, orderInfo.GetDateTime("set_date"), "");
                            ds_quota.Sure(db, quota_id, orderInfo.GetDateTime("set_date"), "");

                            // The quota is re-read so the flags checked next reflect what ChkSure
                            // and Sure wrote. If either flag is still 0, ResultException is thrown
                            // and no sell is created.
                            quotainfo = da_order.GetQuota(db, quota_id);

                            if (quotainfo.GetInt32("chk_sure") == 0)
                                throw new ResultException("此单据未审核，不允许生成发货单！");

                            if (quotainfo.GetInt32("sure") == 0)
                                throw new ResultException("此单据未登账，不允许生成发货单！");

                            //生成配货出仓单
                            var id_new = self.NewId;

                            // bypick is added and any filter_ref_pnum item is removed before
                            // SellRefQuota builds sell id_new from the posted quota.
                            self.Items.Add(new CloudParameter("bypick", "true", CloudDataType.Varchar, ""));
                            self.Items.Remove(self.Items.FirstOrDefault(t => t.Key == "filter_ref_pnum"));
                            bl.SellRefQuota(db, id_new, quota_id, self);
                        }
                    }
                    #endregion
                }
            }

            return true;
        }

        //新增发货物流表数据
        private void AddOutStockLogistics(DbBase db, string userid, DbObject obj_order, DbObject setdpt_info, string id)
        {
            // Adds a logistics row for document id by copying the row keyed by the order's id,
            // plus the sender's name and phone. The sender is the employee whose code equals
            // userid; their emergency phone is used when it is not blank, otherwise st_phone.
            // Unlike the copy at the end of AddMSell, set_name and set_phone are not copied.
            DbObject pub_info = db.QueryItem(@"
SELECT a.name AS emp_name,CASE
    WHEN ISNULL(a.st_emer_phone, '') != '' THEN a.st_emer_phone
    ELSE a.st_phone END AS st_phone
FROM dbo.b_employe AS a
WHERE a.code = @code", new { code = userid });

            var logistics_parent = db.QueryItem("SELECT * FROM u_logistics AS a WHERE a.code = @id", new { id = obj_order.GetString("id") });

            // Nothing is inserted when QueryItem returns null for the order's logistics row.
            if (logistics_parent != null)
            {
                db.Insert("u_logistics", new
                {
                    id = self.NewId,
                    code = id,
                    builddate = self.GetDate,
                    exp_name = logistics_parent.GetValue("exp_name"),
                    exptype = logistics_parent.GetValue("exptype"),
                    exp_rough_extra = logistics_parent.GetValue("exp_rough_extra"),
                    valins_pay = logistics_parent.GetValue("valins_pay"),
                    collection = logistics_parent.GetValue("collection"),
                    set_company = logistics_parent.GetValue("set_company"),
                    set_province = logistics_parent.GetString("set_province"),
                    set_city = logistics_parent.GetString("set_city"),
                    set_district = logistics_parent.GetString("set_district"),
                    set_mobile = logistics_parent.GetValue("set_mobile"),
                    set_address = logistics_parent.GetString("set_address"),
                    get_company = logistics_parent.GetValue("get_company"),
                    get_name = logistics_parent.GetString("get_name"),
                    get_province = logistics_parent.GetString("get_province"),
                    get_region = logistics_parent.GetString("get_region"),
                    get_city = logistics_parent.GetString("get_city"),
                    get_district = logistics_parent.GetString("get_district"),
                    get_phone = logistics_parent.GetString("get_phone"),
                    get_mobile = logistics_parent.GetValue("get_mobile"),
                    get_address = logistics_parent.GetString("get_address"),
                    exp_nums = logistics_parent.GetValue("exp_nums"),
                    exp_cartons = logistics_parent.GetValue("exp_cartons"),
                    exp_weight = logistics_parent.GetValue("exp_weight"),
                    exp_weight_sure = logistics_parent.GetValue("exp_weight_sure"),
                    exp_extra = logistics_parent.GetValue("exp_extra"),
                    exp_discount = logistics_parent.GetValue("exp_discount"),
                    exp_s_price = logistics_parent.GetValue("exp_s_price"),
                    exp_fkfs = logistics_parent.GetValue("exp_fkfs"),
                    exp_y_price = logistics_parent.GetValue("exp_y_price"),
                    exp_capacity = logistics_parent.GetValue("exp_capacity"),
                    comment = logistics_parent.GetValue("comment"),
                    lr_date = this.self.GetDate,
                    lr_username = this.self.UserName,
                    emp_name = pub_info.GetString("emp_name"),
                    emp_telephone = pub_info.GetString("st_phone")
                });
            }
        }

    }
}
