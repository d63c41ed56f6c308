/*
 * Turns an order's detail rows into outbound stock documents inside one database transaction.
 * CreateOutStockData copies the rows into a session temp table, then routes them by the sending
 * depot. Depots whose d_type is in the listed set go to AddSell, which writes and approves a
 * u_indent bill. Depots sharing a parentid with the receiving depot go to AddMove, which writes
 * and approves a u_moveplan bill and derives a move from it. Any other case goes to AddMSell.
 * After the chosen path, a reconciliation query compares allocated quantities with the order's own
 * lines, and the transaction is then committed.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using Cloud.Public;
using BRARINO.WeiXin.DataAccess;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using Cloud.Public.BusinessLogic.domain;
using Cloud.Public.DataAccess;
using Cloud.DataService.BusinessLogic;

namespace BRARINO.WeiXin.BusinessLogic
{
	///
	///订单管理
	///
	public partial class BLOrder : BaseBusiness
	{
        /// <summary>
        /// Does nothing when arr_sub is empty. Otherwise the temp table named by self.GetTempTable
        /// is the only detail source handed to the Add* methods, so it has to be filled before the
        /// transaction starts. setdepot_id is the sending depot and depot_id the receiving one.
        /// is_dpts is passed on only on the AddSell path.
        /// </summary>
        private void CreateOutStockData(DbBase db, DbObject obj_order, string setdepot_id, string depot_id, DbArray arr_sub, CloudDataEntity rt, bool is_dpts = false)
        {
            // With no detail rows, no temp table, transaction or document is created.
            if (arr_sub.Count <= 0)
            {

                return;
            }
            //复制 批发明细数据(需要判断明细条数)
            Cloud.Public.BusinessLogic.tools.BulkCopyHelper bulk_copy_helper = new Cloud.Public.BusinessLogic.tools.BulkCopyHelper();

            // The rows are serialized to JSON and read back as a DataTable, so their property
            // names become column names. That is why the SELECT below can refer to clothing_id,
            // nums, j_cost and so on.
            DataTable items_table = JsonHelper.JsonToModel<DataTable>(JsonHelper.ModelToJson(arr_sub));
            // The helper loads the DataTable into a staging table and returns that table's name.
            string temp_check_stock_name = bulk_copy_helper.GetTMPtable(items_table, self);
            // This second name is the table the SELECT INTO creates. Only this table, not the
            // staging one, is passed to AddSell, AddMove and AddMSell.
            string temp_check_stock = self.GetTempTable;


            // Only the listed columns are copied, with nums cast to INT. SELECT INTO creates the
            // table, so it must not exist yet under this name.
            db.Execute(
                @"
                SELECT a.clothing_id,a.style_id,CAST(a.nums AS INT) AS nums,a.comment,a.j_cost,a.j_price,a.x_price,a.discount,a.s_price
                INTO " + temp_check_stock + @"
                FROM " + temp_check_stock_name + @" AS a
                "
                );


            //在库存合理的情况下才生成单据
            DbArray task_count_array = db.Query(
                @"
                SELECT * FROM " + temp_check_stock + @"
                "
                );

            //检查并库存是否合理，如果不合理则返回
            if (task_count_array.Count() > 0)
            {
                // Everything from document creation through the reconciliation check below runs in
                // this transaction, up to the Commit.
                db.BeginTransaction();
                
                // The test is on setdepot_id, the sending depot, even though the parameter is
                // named depot_id. If the sender's d_type is one of the six listed values, the
                // sell/indent path is taken ahead of the parentid comparison.
                if (db.ExistsSql(@"SELECT TOP 1 1 FROM dbo.b_depot AS a WHERE a.id = @depot_id AND a.d_type IN (0,1,80,81,90,91)", new DbPara("depot_id", setdepot_id)))
                {
                    // Only this branch forwards is_dpts.
                    AddSell(db, obj_order, setdepot_id, depot_id, temp_check_stock, rt, is_dpts);
                }
                else if (db.ExistsSql("SELECT TOP 1 1 WHERE (SELECT parentid FROM b_depot AS a WHERE a.id = @setdepot_id) = (SELECT parentid FROM b_depot AS a WHERE a.id = @depot_id)", new DbPara("setdepot_id", setdepot_id), new DbPara("depot_id", depot_id)))
                {
                    // Reached when both depots have the same parentid. If either depot has a NULL
                    // parentid, the equality is not true and control falls through to AddMSell.
                    AddMove(db, obj_order, setdepot_id, depot_id, temp_check_stock, rt);   
                }
                else
                {
                    // Fallback for every sender that is neither in the d_type list nor under the
                    // same parent as the receiver.
                    AddMSell(db, obj_order, setdepot_id, depot_id, temp_check_stock, rt);
                }

                //校验是否已生成补货单
                if (db.ExistsSql(
                    @"IF OBJECT_ID('tempdb..#temp_id') <> 0 DROP TABLE #temp_id
                    SELECT a.id,a.boxid
                    INTO #temp_id
                    FROM dbo.u_order AS a
                    WHERE a.d_type = 17
                    AND a.id = @id

                    IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
                    CREATE TABLE #temp_data
                    (
                        d_type_name VARCHAR(50),
	                    id BIGINT,
	                    order_id BIGINT,
	                    setdepot_id BIGINT,
	                    clothing_id BIGINT,
	                    code VARCHAR(50),
	                    nums INT,
	                    mh_nums INT,
	                    ph_nums INT,
	                    fh_nums INT,
	                    comment VARCHAR(500),
	                    states INT,
	                    sure VARCHAR(50),
	                    sure_name VARCHAR(50),
	                    sure_date DATETIME,
	                    xq_ov_sure VARCHAR(50),
	                    ph_ov_sure VARCHAR(50)
                    )

                    INSERT INTO #temp_data(d_type_name, id, order_id, setdepot_id, clothing_id, code, nums, mh_nums, comment, states, sure_name, sure_date, sure, xq_ov_sure, ph_ov_sure)
                    SELECT '仓发' AS d_type_name,a.id,a.cz_id,MAX(a.setdepot_id) AS setdepot_id,b.clothing_id,MAX(a.code) AS code,
                           SUM(b.nums) AS nums,SUM(b.nums) AS mh_nums,MAX(a.comment) AS comment,MAX(a.states) AS states,MAX(a.sure_name) AS sure_name,
                           MAX(a.sure_date) AS sure_date,MAX(ISNULL(a.sure, 0)) AS sure,
	                       MAX(CASE WHEN ISNULL(a.ov_sure, 0) = 0 THEN '' ELSE '1' END) AS xq_ov_sure,'' AS ph_ov_sure
                    FROM dbo.u_indent AS a
                    INNER JOIN dbo.u_indentsub AS b ON a.id = b.code
                    INNER JOIN dbo.b_depot AS c ON a.setdepot_id = c.id
                    WHERE ISNULL(a.cz_id, '') != ''
                    AND EXISTS(SELECT TOP 1 1 FROM #temp_id AS k1 WHERE k1.id = a.cz_id)
                    AND a.sure > 0
                    GROUP BY a.id,a.cz_id,b.clothing_id
                    
                    UPDATE a SET a.ph_nums = b.ph_nums,
                                 a.ph_ov_sure = b.ph_ov_sure
                    FROM #temp_data AS a
                    INNER JOIN (
                        SELECT a.cz_id AS id,b.clothing_id,SUM(b.nums) AS ph_nums,MAX(CASE WHEN ISNULL(a.ov_sure, 0) = 0 THEN '' ELSE '1' END) AS ph_ov_sure
                        FROM dbo.u_quota AS a
                        INNER JOIN dbo.u_quotasub AS b ON a.id = b.code
                        INNER JOIN dbo.u_indent AS c ON a.cz_id = c.id
                        WHERE a.sure > 0
					    AND ISNULL(c.cz_id, '') != ''
					    AND EXISTS(SELECT TOP 1 1 FROM #temp_id AS k1 WHERE k1.id = c.cz_id)
                        GROUP BY a.cz_id,b.clothing_id
                    ) AS b ON a.id = b.id AND b.clothing_id = a.clothing_id
                    
					UPDATE a SET a.fh_nums = b.fh_nums
					FROM #temp_data AS a
					INNER JOIN (
						--参照数量，结案单据取发货数量
						SELECT a.cz_id AS id,c.clothing_id,SUM(c.nums) AS fh_nums
						FROM dbo.u_quota AS a
						INNER JOIN dbo.u_sell AS b ON a.id = b.cz_id
						INNER JOIN dbo.u_sellsub AS c ON b.id = c.code
						WHERE b.sure > 0
						AND EXISTS(
							SELECT TOP 1 1
							FROM dbo.u_indent AS t1
							WHERE t1.id = a.cz_id 
							AND ISNULL(t1.cz_id, '') != ''
							AND EXISTS(SELECT TOP 1 1 FROM #temp_id AS k1 WHERE k1.id = t1.cz_id)
						)
						GROUP BY a.cz_id,c.clothing_id
					) AS b ON a.id = b.id AND b.clothing_id = a.clothing_id

					INSERT INTO #temp_data(d_type_name, id,order_id, setdepot_id, clothing_id, code, nums, ph_nums, comment, states, sure_name, sure_date, sure, xq_ov_sure, ph_ov_sure)
                    SELECT '店调' AS d_type_name,a.id,a.cz_id,MAX(a.setdepot_id) AS setdepot_id,b.clothing_id,MAX(a.code) AS code,
                           SUM(b.nums) AS nums,SUM(b.nums) AS ph_nums,MAX(a.comment) AS comment,MAX(a.states) AS states,MAX(a.sure_name) AS sure_name,
                           MAX(a.sure_date) AS sure_date,MAX(ISNULL(a.sure, 0)) AS sure,
                           MAX(CASE WHEN ISNULL(a.ov_sure, 0) = 0 THEN '' ELSE '1' END) AS xq_ov_sure,
                           MAX(CASE WHEN ISNULL(a.ov_sure, 0) = 0 THEN '' ELSE '1' END) AS ph_ov_sure
                    FROM dbo.u_moveplan AS a
                    INNER JOIN dbo.u_moveplansub AS b ON a.id = b.code
                    INNER JOIN dbo.b_depot AS c ON a.setdepot_id = c.id
                    WHERE ISNULL(a.cz_id, '') != ''
                    AND EXISTS(SELECT TOP 1 1 FROM #temp_id AS k1 WHERE k1.id = a.cz_id)
                    AND a.d_type = 0
                    AND a.sure > 0
                    GROUP BY a.id,a.cz_id,b.clothing_id
                    
                    UPDATE a SET a.fh_nums = b.fh_nums,
                                 a.ph_ov_sure = b.ph_ov_sure
                    FROM #temp_data AS a
                    INNER JOIN (
                        SELECT a.id,c.clothing_id,SUM(c.nums) AS fh_nums,MAX(CASE WHEN ISNULL(a.ov_sure, 0) = 0 THEN '' ELSE '1' END) AS ph_ov_sure
                        FROM dbo.u_moveplan AS a
                        INNER JOIN dbo.u_move AS b ON a.id = b.cz_id
                        INNER JOIN dbo.u_movesub AS c ON b.id = c.code
                        WHERE b.sure > 0 AND ISNULL(a.cz_id, '') != ''
					    AND EXISTS(SELECT TOP 1 1 FROM #temp_id AS k1 WHERE k1.id = a.cz_id)
                        GROUP BY a.id,c.clothing_id
                    ) AS b ON a.id = b.id AND b.clothing_id = a.clothing_id

                    INSERT INTO #temp_data(d_type_name, id, order_id, setdepot_id, clothing_id, code, nums, ph_nums, comment, states, sure_name, sure_date, sure, xq_ov_sure, ph_ov_sure)
                    SELECT '店调' AS d_type_name,a.id,a.cz_id,MAX(a.setdepot_id) AS setdepot_id,b.clothing_id,MAX(a.code) AS code,
                           SUM(b.nums) AS nums,SUM(b.nums) AS ph_nums,MAX(a.comment) AS comment,MAX(a.states) AS states,MAX(a.sure_name) AS sure_name,
                           MAX(a.sure_date) AS sure_date,MAX(ISNULL(a.sure, 0)) AS sure,
                           MAX(CASE WHEN ISNULL(a.ov_sure, 0) = 0 THEN '' ELSE '1' END) AS xq_ov_sure,
                           MAX(CASE WHEN ISNULL(a.ov_sure, 0) = 0 THEN '' ELSE '1' END) AS ph_ov_sure
                    FROM dbo.u_moveplan AS a
                    INNER JOIN dbo.u_moveplansub AS b ON a.id = b.code
                    INNER JOIN dbo.b_depot AS c ON a.setdepot_id = c.id
                    WHERE ISNULL(a.cz_id, '') != ''
                    AND EXISTS(SELECT TOP 1 1 FROM #temp_id AS k1 WHERE k1.id = a.cz_id)
                    AND a.d_type = 1
                    AND a.sure > 0
                    GROUP BY a.id,a.cz_id,b.clothing_id
                    
                    UPDATE a SET a.fh_nums = b.fh_nums,
                                 a.ph_ov_sure = b.ph_ov_sure
                    FROM #temp_data AS a
                    INNER JOIN (
                        SELECT a.id,c.clothing_id,SUM(c.nums) AS fh_nums,MAX(CASE WHEN ISNULL(a.ov_sure, 0) = 0 THEN '' ELSE '1' END) AS ph_ov_sure
                        FROM dbo.u_moveplan AS a
                        INNER JOIN dbo.u_msell AS b ON a.id = b.cz_id
                        INNER JOIN dbo.u_msellsub AS c ON b.id = c.code
                        WHERE b.sure > 0 AND ISNULL(a.cz_id, '') != ''
					    AND EXISTS(SELECT TOP 1 1 FROM #temp_id AS k1 WHERE k1.id = a.cz_id)
                        GROUP BY a.id,c.clothing_id
                    ) AS b ON a.id = b.id AND b.clothing_id = a.clothing_id

                    UPDATE a SET a.ph_nums = CASE WHEN a.ph_ov_sure = '1' THEN a.fh_nums ELSE a.ph_nums END,
								 a.mh_nums = CASE WHEN a.xq_ov_sure = '1' THEN CASE WHEN a.ph_ov_sure = '1' THEN a.fh_nums ELSE a.ph_nums END ELSE a.nums END
                    FROM #temp_data AS a

                    SELECT aa.boxid,aa.clothing_id,aa.nums,bb.mh_nums,bb.ph_nums,bb.fh_nums
					FROM (
						SELECT a.id AS order_id,b.clothing_id,MAX(a.boxid) AS boxid,SUM(b.nums) AS nums
						FROM dbo.u_order AS a
						INNER JOIN dbo.u_ordersub AS b ON a.id = b.code
						WHERE EXISTS(SELECT TOP 1 1 FROM #temp_data AS c WHERE a.id = c.order_id)
						AND b.nums > 0
						AND NOT EXISTS(SELECT TOP 1 1 FROM dbo.h_style_customer AS t1 WHERE t1.style_id = b.style_id)
						GROUP BY a.id,b.clothing_id
					) AS aa
					INNER JOIN (
						SELECT tt.order_id,tt.clothing_id,SUM(tt.mh_nums) AS mh_nums,SUM(tt.ph_nums) AS ph_nums,SUM(tt.fh_nums) AS fh_nums FROM #temp_data AS tt GROUP BY tt.order_id,tt.clothing_id
					) AS bb ON aa.order_id = bb.order_id AND aa.clothing_id = bb.clothing_id
					WHERE bb.mh_nums > aa.nums
                    "
                    , new DbPara("id", obj_order.GetString("id"))))
                {
                    self.ShowRaiseMessage("已调货完毕，请勿重新生成，如补货单未配货，请在【补货界面】根据【客户订单的批次号】查询单据后在明细界面点击【重配】或【结案】按钮！");
                }

                // Reached after the chosen Add* path and the reconciliation check have both run.
                db.Commit();
            }
            else
            {
                // An empty temp table means no document is created and no transaction is opened.
                self.ShowRaiseMessage("当前库存不足（可配-占用），操作失败！");
            }
        }

        /// <summary>
        /// Creates a u_indent bill from the temp table rows. It refreshes the bill's totals and
        /// prices, attaches logistics and runs the customer and depot checks. It then marks the
        /// bill approved and hands it to GenerateQuotaAndSell. Every step uses the caller's db, so
        /// all of this belongs to the caller's transaction.
        /// </summary>
        private void AddSell(DbBase db, DbObject obj_order, string setdepot_id, string depot_id, string temp_check_stock, CloudDataEntity rt, bool is_dpts)
        {
            DAOrder dao_order = new DAOrder();
            // id is the key of the new indent. The detail rows, price refresh, logistics row and
            // every check below look the bill up by this id.
            string id = self.NewId;

            DASystemFormBill dao_bill = new DASystemFormBill();



            DbObject depot_info_send = dao_order.GetDepotInfo(db, setdepot_id);
            DbObject depot_info = dao_order.GetDepotInfo(db, depot_id);

            // sure starts at 0 and is set to 1 only by the TableUpdate after the checks. set_date
            // comes from the order's sure_date, while send_date and sure_date take the current
            // time. wx_boxid and wx_id keep the link back to the order.
            var ins_indent = new
            {
                id = id,
                d_type = 0,
                boxid = obj_order.GetString("boxid"),
                boxid_indent = dao_order.GetMaxIndentBoxidIndent(db).GetValue("boxid"),
                code = dao_bill.GetID(db, EnumFormType.ftSell, self.UserInfo.GetString("userid_auto"), id),
                indent_type = 1,
                merchant_id = depot_info_send.GetString("merchant_id"),
                setdepot_id = depot_info_send.GetString("id"),
                merchant_other = depot_info.GetString("merchant_id"),
                depot_id = depot_info.GetString("id"),
                set_date = obj_order.GetDateTime("sure_date"),
                send_date = self.GetDate,
                comment = obj_order.GetString("comment"),
                from_type = "缺货调货",
                sure_price = 0,
                sure = 0,
                invalid = 0,
                sure_date = self.GetDate,
                sure_userid = self.UserInfo.GetString("userid_auto"),
                sure_name = self.UserInfo.GetString("username"),
                wx_boxid = obj_order.GetString("boxid"),
                wx_id = obj_order.GetString("id"),
                customer_id = obj_order.GetString("customer_id"),
                need_delivery = 1     //发货时需要配货明细
            };
            // The header has to exist before its sub rows are added under the same id.
            dao_order.AddIndent(db, ins_indent);
            // Detail rows are inserted from the temp table under id. This is the only point where
            // the copied order lines reach the indent.
            dao_order.AddIndentSub(db, temp_check_stock, id);

            BLRefreshSummary bl_refresh_summary = new BLRefreshSummary();
            // Recomputes the indent's summary from the sub rows just inserted, before prices are
            // refreshed.
            bl_refresh_summary.RefreshIndent(db, id);

            //计算价格
            Cloud.Public.BusinessLogic.system.BLStylePriceRefreshPublic bl_style_price = new Cloud.Public.BusinessLogic.system.BLStylePriceRefreshPublic(self.Params);
            // Re-prices the indent's lines using the form code passed as the third argument.
            bl_style_price.RefreshPricePublic(db, id, 1020102);

            string userid = self.UserId;

            // Must run before the P1001310 check, which reads the u_logistics row whose code is
            // this indent id.
            AddOutStockLogistics(db, userid, obj_order, depot_info_send, id);
            
            // The indent's customer_id must be non-empty and must match an h_customer row.
            if (!db.ExistsSql(
                @"
                SELECT TOP 1 1
                FROM dbo.u_indent AS a
                INNER JOIN dbo.h_customer AS b ON a.customer_id = b.id
                WHERE a.id = @id AND ISNULL(a.customer_id, '') != ''
                ", new DbPara("id", id)))
            {
                self.ShowRaiseMessage("请选择客户！");
            }

            //系统参数-》步骤786
            if (self.SystemParams.GetBoolean("P1001309"))
            {
                // The customer is read back from the saved indent rather than from obj_order.
                DbObject obj = db.QueryItem(@"SELECT a.customer_id FROM u_indent AS a WHERE a.id = @id", new DbPara("id", id));
                string customerId = obj.GetString("customer_id");
                // A blank customer skips this rule entirely.
                if (!string.IsNullOrWhiteSpace(customerId))
                {
                    DbObject employeObj = db.QueryItem(
                        @"SELECT b.id AS employe_id
                        FROM dbo.h_customer AS a 
                        INNER JOIN dbo.b_employe AS b ON a.employe_id = b.id 
                        WHERE a.id = @customer_id"
                        , new DbPara("customer_id", customerId)
                        );

                    // The employee linked to the customer must be the logged-in user's id; if not,
                    // a ResultException stops the operation.
                    if (employeObj.GetString("employe_id") != self.UserInfo.GetString("id"))
                    {
                        throw new ResultException("系统参数控制【P1001309】，客户专属导购与登陆账号不一致！");
                    }
                }
            }

            // When enabled, requires the customer's province and city to match the receiving
            // province and city on the indent's logistics row.
            if (self.SystemParams.GetBoolean("P1001310"))
            {
                DbObject obj = db.QueryItem(@"SELECT a.customer_id FROM u_indent AS a WHERE a.id = @id", new DbPara("id", id));
                string customerId = obj.GetString("customer_id");
                if (!string.IsNullOrWhiteSpace(customerId))
                {
                    DbObject customerObj = db.QueryItem(
                        @"SELECT a.st_province,a.st_city
                        FROM dbo.h_customer AS a 
                        WHERE a.id = @customer_id"
                        , new DbPara("customer_id", customerId)
                        );

                    // Receiving columns are aliased to st_province/st_city so the comparison below
                    // reads the same keys from both objects.
                    DbObject indentObj = db.QueryItem(@"SELECT a.get_province AS st_province,a.get_city AS st_city FROM u_logistics AS a WHERE a.code = @id", new DbPara("id", id));

                    // Both fields must match as strings; either difference throws.
                    if (customerObj.GetString("st_province") != indentObj.GetString("st_province") || customerObj.GetString("st_city") != indentObj.GetString("st_city"))
                    {
                        throw new ResultException("系统参数控制【P1001310】，补货单省市与批发客户省市不一致！");
                    }
                }
            }

            //验证必须绑定客户时的逻辑
            if (!db.ExistsSql(
                @"
                SELECT TOP 1 1
                FROM dbo.u_indent AS a
                INNER JOIN dbo.h_customer AS b ON a.customer_id = b.id
                WHERE a.id = @id AND ISNULL(a.customer_id, '') != ''
                ", new DbPara("id", id)))
            {
                self.ShowRaiseMessage("请选择客户！");
            }

            DSFormPublic bl_form_public = new DSFormPublic();
            // The check is run on the sending depot.
            if (!bl_form_public.CheckDepotForStore(db, ins_indent.setdepot_id))
            {
                self.ShowRaiseMessage("【系统控制】只允许从仓库到店铺！");
            }

            // Guards against an indent with no detail rows before the approval update that follows
            // marks it approved (states 2, sure 1, ov_exesure 1) in a single statement.
            if (dao_order.GetIndentSubCount(db, id) <= 0)
            {
                throw new ResultException("没有单据明细，不允许此操作！");
            }

            //审核
            self.TableUpdate(db, "u_indent", new { states = 2, sure = 1, sure_date = self.GetDate, sure_userid = self.UserInfo.GetString("userid_auto"), sure_name = self.UserInfo.GetString("username"), ov_exesure = 1, ov_exesure_date = self.GetDate, ov_exesure_userid = self.UserInfo.GetString("userid_auto"), ov_exesure_name = self.UserInfo.GetString("username") }, new DbPara("id", id));
            
            // bl_ref and a fresh key for the next document are created here and passed on, so
            // GenerateQuotaAndSell receives the approved indent id, a new id and the shared
            // context together.
            Cloud.Public.BusinessLogic.refbill.BLFromRefPubilc bl_ref = new Cloud.Public.BusinessLogic.refbill.BLFromRefPubilc();
            string indent_id = self.NewId;

            // Receives the same rt and is_dpts that CreateOutStockData was given.
            GenerateQuotaAndSell(db, id, indent_id, bl_ref, rt, is_dpts);

        }

        /// <summary>
        /// Mirrors AddSell for a u_moveplan bill, with one difference: approval goes through
        /// DSMovePlan rather than a direct table update. A move document is then derived from the
        /// plan. When sender and receiver are the same depot, that move is also confirmed and
        /// received. The plan's logistics row is copied onto the move if it has none.
        /// </summary>
        private void AddMove(DbBase db, DbObject obj_order, string setdepot_id, string depot_id, string temp_check_stock, CloudDataEntity rt)
        {
            DAOrder dao_order = new DAOrder();
            string id = self.NewId;

            DASystemFormBill dao_bill = new DASystemFormBill();



            DbObject depot_info_send = dao_order.GetDepotInfo(db, setdepot_id);
            DbObject depot_info = dao_order.GetDepotInfo(db, depot_id);

            // Unlike AddSell, set_date is the current time rather than the order's sure_date.
            // indent_type is 0 here and 1 in AddSell.
            var ins = new
            {
                id = id,
                d_type = 0,
                boxid = obj_order.GetString("boxid"),
                boxid_indent = dao_order.GetMaxMoveBoxidIndent(db).GetValue("boxid"),
                code = dao_bill.GetID(db, EnumFormType.ftMovePlan, self.UserInfo.GetString("userid_auto"), id),
                indent_type = 0,
                merchant_id = depot_info_send.GetString("merchant_id"),
                setdepot_id = depot_info_send.GetString("id"),
                merchant_other = depot_info.GetString("merchant_id"),
                depot_id = depot_info.GetString("id"),
                set_date = self.GetDate,
                send_date = self.GetDate,
                comment = obj_order.GetString("comment"),
                from_type = "缺货调货",
                sure_price = 0,
                sure = 0,
                invalid = 0,
                sure_date = self.GetDate,
                sure_userid = self.UserInfo.GetString("userid_auto"),
                sure_name = self.UserInfo.GetString("username"),
                wx_boxid = obj_order.GetString("boxid"),
                wx_id = obj_order.GetString("id"),
                customer_id = obj_order.GetString("customer_id")
            };
            
            // The header has to be inserted before AddMovePlanSub fills detail rows under the same
            // id.
            dao_order.AddMovePlan(db, ins);
            // Detail rows come from the same temp table that CreateOutStockData filled.
            dao_order.AddMovePlanSub(db, temp_check_stock, id);

            BLRefreshSummary bl_refresh_summary = new BLRefreshSummary();
            bl_refresh_summary.RefreshMoveplan(db, id);

            Cloud.Public.BusinessLogic.system.BLStylePriceRefreshPublic bl_style_price = new Cloud.Public.BusinessLogic.system.BLStylePriceRefreshPublic(self.Params);
            // Same price refresh as AddSell, with a different form code.
            bl_style_price.RefreshPricePublic(db, id, 1022001);

            string userid = self.UserId;

            // The P1001310 check below reads u_logistics by this plan id, so this call has to
            // happen first.
            AddOutStockLogistics(db, userid, obj_order, depot_info_send, id);

            if (!db.ExistsSql(
                @"
                SELECT TOP 1 1
                FROM dbo.u_moveplan AS a
                INNER JOIN dbo.h_customer AS b ON a.customer_id = b.id
                WHERE a.id = @id AND ISNULL(a.customer_id, '') != ''
                ", new DbPara("id", id)))
            {
                self.ShowRaiseMessage("请选择客户！");
            }

            // Same exclusive-guide rule as in AddSell, with the customer read from u_moveplan.
            if (self.SystemParams.GetBoolean("P1001309"))
            {
                DbObject obj = db.QueryItem(@"SELECT a.customer_id FROM u_moveplan AS a WHERE a.id = @id", new DbPara("id", id));
                string customerId = obj.GetString("customer_id");
                if (!string.IsNullOrWhiteSpace(customerId))
                {
                    DbObject employeObj = db.QueryItem(
                        @"SELECT b.id AS employe_id
                        FROM dbo.h_customer AS a 
                        INNER JOIN dbo.b_employe AS b ON a.employe_id = b.id 
                        WHERE a.id = @customer_id"
                        , new DbPara("customer_id", customerId)
                        );

                    // A mismatch between the customer's employee and the logged-in user's id
                    // throws.
                    if (employeObj.GetString("employe_id") != self.UserInfo.GetString("id"))
                    {
                        throw new ResultException("系统参数控制【P1001309】，客户专属导购与登陆账号不一致！");
                    }
                }
            }

            // Same province/city rule as in AddSell, with the customer read from the move plan.
            if (self.SystemParams.GetBoolean("P1001310"))
            {
                DbObject obj = db.QueryItem(@"SELECT a.customer_id FROM u_moveplan AS a WHERE a.id = @id", new DbPara("id", id));
                string customerId = obj.GetString("customer_id");
                if (!string.IsNullOrWhiteSpace(customerId))
                {
                    DbObject customerObj = db.QueryItem(
                        @"SELECT a.st_province,a.st_city
                        FROM dbo.h_customer AS a 
                        WHERE a.id = @customer_id"
                        , new DbPara("customer_id", customerId)
                        );

                    DbObject indentObj = db.QueryItem(@"SELECT a.get_province AS st_province,a.get_city AS st_city FROM u_logistics AS a WHERE a.code = @id", new DbPara("id", id));

                    // Any difference in province or city throws.
                    if (customerObj.GetString("st_province") != indentObj.GetString("st_province") || customerObj.GetString("st_city") != indentObj.GetString("st_city"))
                    {
                        throw new ResultException("系统参数控制【P1001310】，补货单省市与批发客户省市不一致！");
                    }
                }
            }

            if (!db.ExistsSql(
                @"
                SELECT TOP 1 1
                FROM dbo.u_moveplan AS a
                INNER JOIN dbo.h_customer AS b ON a.customer_id = b.id
                WHERE a.id = @id AND ISNULL(a.customer_id, '') != ''
                ", new DbPara("id", id)))
            {
                self.ShowRaiseMessage("请选择客户！");
            }

            DSFormPublic bl_form_public = new DSFormPublic();

            // The plan must have at least one detail row before it is approved.
            if (dao_order.GetMovePlanSubCount(db, id) <= 0)
            {
                throw new ResultException("没有单据明细，不允许此操作！");
            }

            // These values go into the shared self.Params before DSMovePlan and DSMove are
            // constructed with it, so they see the user and the filter_ref_sub flag.
            self.Params.Set("userid", self.UserInfo.GetString("userid_auto"));
            self.Params.Set("username", self.UserInfo.GetString("username"));
            self.Params.Set("filter_ref_sub", "true");//生成过滤

            // Constructed after the Params.Set calls so that it receives those values.
            DSMovePlan ds_mp = new DSMovePlan(self.Params);

            // 审核
            ds_mp.ChkSure(db, id, self.GetDate, "");
            // ChkSure runs before Sure, both against the same plan id and timestamp.
            ds_mp.Sure(db, id, self.GetDate, "");
            string move_id = self.NewId;
            Cloud.Public.BusinessLogic.refbill.BLFromRefPubilc bl_ref = new Cloud.Public.BusinessLogic.refbill.BLFromRefPubilc();
            // Creates a move document with key move_id from the approved plan. The logistics
            // lookup further down uses move_id.
            bl_ref.MoveRefMovePlan(db, move_id, id, self);

            // Only when sending and receiving depot are the same is the new move confirmed and
            // then received in the same call.
            if (setdepot_id == depot_id)
            {
                DSMove ds_m = new DSMove(self.Params);
                ds_m.ChkSure(db, move_id, self.GetDate, ins.comment);
                ds_m.Sure(db, move_id, self.GetDate, ins.comment);

                DSMove ds_sx = new DSMove(self.Params);
                // A second DSMove instance performs the receiving step on the same move.
                ds_sx.GetSure(db, move_id, self.GetDate, ins.comment);

                // Writes the plan's merchant and depot back onto obj_order.
                obj_order.Set("merchant_id", ins.merchant_id);
                obj_order.Set("depot_id", ins.depot_id);
            }

            // The plan's logistics row is the source; the move's own row, if present, means
            // nothing needs copying.
            DbObject exist_logistics = db.QueryItem("SELECT * FROM u_logistics where code = @id", new DbPara("id", id));
            DbObject exist_logistics_new = db.QueryItem("SELECT * FROM u_logistics where code = @id", new DbPara("id", move_id));

            // Copies only when the move has no u_logistics row. The copy gets a new id, code set
            // to move_id, the current time for adddate and indate, and the current user name.
            if (exist_logistics_new.Count == 0)
            {
                // Sender, receiver, express and cost fields are copied one by one from the plan's
                // logistics row.
                db.Insert(
                "u_logistics",
                new
                {
                    id = self.NewId,
                    code = move_id,
                    adddate = self.GetDate,
                    exp_name = exist_logistics.GetValue("exp_name"),
                    exptype = exist_logistics.GetValue("exptype"),
                    exp_rough_extra = exist_logistics.GetValue("exp_rough_extra"),
                    valins_pay = exist_logistics.GetValue("valins_pay"),
                    collection = exist_logistics.GetValue("collection"),
                    set_company = exist_logistics.GetValue("set_company"),
                    set_name = exist_logistics.GetValue("set_name"),
                    set_province = exist_logistics.GetString("set_province"),
                    set_city = exist_logistics.GetString("set_city"),
                    set_district = exist_logistics.GetString("set_district"),
                    set_phone = exist_logistics.GetString("set_phone"),
                    set_mobile = exist_logistics.GetValue("set_mobile"),
                    set_address = exist_logistics.GetString("set_address"),
                    get_company = exist_logistics.GetValue("get_company"),
                    get_name = exist_logistics.GetString("get_name"),
                    get_province = exist_logistics.GetString("get_province"),
                    get_region = exist_logistics.GetString("get_region"),
                    get_city = exist_logistics.GetString("get_city"),
                    get_district = exist_logistics.GetString("get_district"),
                    get_phone = exist_logistics.GetString("get_phone"),
                    get_mobile = exist_logistics.GetValue("get_mobile"),
                    get_address = exist_logistics.GetString("get_address"),
                    exp_nums = exist_logistics.GetValue("exp_nums"),
                    exp_cartons = exist_logistics.GetValue("exp_cartons"),
                    exp_weight = exist_logistics.GetValue("exp_weight"),
                    exp_weight_sure = exist_logistics.GetValue("exp_weight_sure"),
                    exp_extra = exist_logistics.GetValue("exp_extra"),
                    exp_discount = exist_logistics.GetValue("exp_discount"),
                    exp_s_price = exist_logistics.GetValue("exp_s_price"),
                    exp_fkfs = exist_logistics.GetValue("exp_fkfs"),
                    exp_y_price = exist_logistics.GetValue("exp_y_price"),
                    exp_capacity = exist_logistics.GetValue("exp_capacity"),
                    comment = exist_logistics.GetValue("comment"),
                    indate = self.GetDate,
                    inuser = self.UserName
                }
                );
            }
        }
    }
}
