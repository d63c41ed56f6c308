/*
 * Moves a wholesale indent through stock allocation, closing, re-allocation and the reading and
 * editing of its logistics data. GenerateQuotaAndSell and AgainWholeSaleIndent run the same
 * pipeline. DAIndent fills a temp table with per-line stock figures, two existence queries sort
 * the result into all, none or some allocatable, and flags set on self.Params steer
 * BLFromRefPubilc.QuotaRefIndent into a quota. When P1022060 is on, that quota is checked and
 * posted through DSQuota, and then SellRefQuota may build a sell. Documents chain as indent, then
 * quota (u_quota.cz_id = indent id), then sell (u_sell.cz_id = quota id), and u_logistics rows
 * hang off the indent or sell id through their code column. Every public API repeats the P1001309
 * check that the customer's dedicated employee is the logged-in user.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Cloud.Public.Entity;
using Cloud.Public;
using BRARINO.WeiXin.DataAccess;
using Cloud.Public.BusinessLogic;
using System.Data;
using Cloud.Public.Domain;
using System.Linq;
using Cloud.Public.DataAccess;
using Cloud.DataService.BusinessLogic;
using Cloud.Public.BusinessLogic.refbill;

namespace BRARINO.WeiXin.BusinessLogic
{
    /// <summary>
    /// 进销存-订货需求单
    /// </summary>
    public partial class BLIndent : BaseBusiness
    {
        #region 生成配货单&发货单

        /// <summary>
        /// 生成配货单&发货单
        /// </summary>
        private bool GenerateQuotaAndSell(DbBase db, string id,
            string quota_id,
            DbObject obj,
            BLFromRefPubilc bl, CloudDataEntity rt,
            bool is_dpts = false)
        {
            // The temp table name comes from self, and CheckIndentBhPnums fills it with each
            // line's stock figures. Both existence queries below read that table, so this call
            // must run first.
            DAIndent da = new DAIndent();
            string temp_table = self.GetTempTable;
            da.CheckIndentBhPnums(db, id, temp_table, self.Params);

            // 所有都更新到 and b.stock_cynums > 0 含当前可售库存>0 ok
            DbArray data_cau_can_ref = db.Query("SELECT TOP 1 1 FROM " + temp_table + @" AS a WHERE a.stock_cynums >= 0 OR (a.stock_cynums < 0 AND a.kp_stock_nums > 0)");
            // This counts every row with negative stock_cynums, including rows the previous query
            // accepts through kp_stock_nums > 0. A single row with stock_cynums -2 and
            // kp_stock_nums 3 makes both counts non-zero, so it lands in the partial branch.
            DbArray data_no_can_ref = db.Query("SELECT TOP 1 1 FROM " + temp_table + @" AS a WHERE a.stock_cynums < 0");
            // If the temp table is empty, both counts are zero, no branch matches, and allocation
            // still goes ahead.
            if (data_cau_can_ref.Count > 0 && data_no_can_ref.Count == 0)//全部可以配
            {
                //ok
            }
            else if (data_cau_can_ref.Count == 0 && data_no_can_ref.Count > 0)//无可以配
            {
                // With is_dpts the method returns false before creating any quota, and the caller
                // decides what to do. Otherwise the message goes through ShowRaiseMessage.
                if (!is_dpts)
                    self.ShowRaiseMessage("无货可配，配货失败！");
                else
                    return false;
            }
            else if (data_cau_can_ref.Count > 0)//部分可以配
            {
                if (!is_dpts)
                {
                    // rt belongs to the caller, so Tag -1 plus MessageInfo is how a partial
                    // allocation is reported back. Under is_dpts nothing is recorded.
                    rt.Tag = -1;
                    rt.MessageInfo = "部分明细已配货！";
                }
                else { }
            }

            // These flags go on the shared self.Params and reach QuotaRefIndent through self. They
            // stay set for every later call in this request, including DSQuota, which is built
            // from the same Params.
            self.Params.Set("filter_ref_sub", "true");
            self.Params.Set("filter_ref_pnum_over_scheduling", "true");
            self.Params.Set("no_refresh_logistics", "true");//参数控制【不刷新物流信息】
            // The quota takes the caller-supplied quota_id and the indent's comment. The empty
            // fourth argument differs from the "重配" passed in AgainWholeSaleIndent.
            bl.QuotaRefIndent(db, quota_id, id, obj.GetString("comment"), "", self);
            if (self.SystemParams.GetBoolean("P1022060"))//P1022060：开启，单据审核后，生成发货单；关闭，单据审核后，不生成发货单。 
            {
                // A quota with no detail lines means nothing was allocated, so posting and sell
                // generation are both skipped and the method still returns true.
                if (da.GetQuotaSubCount(db, quota_id) > 0)//已生成配货单，判断是否执行生成发货单
                {
                    DbObject q_entity = da.GetQuota(db, quota_id);//配货单
                    if (q_entity == null)
                        throw new ResultException("此单不存在，不允许审核！");

                    // This copies the flag into self.Items as well; Params already holds it from
                    // the earlier Set.
                    self.Items.Add(new CloudParameter("no_refresh_logistics", "true"));//参数控制【不刷新物流信息】
                    DSQuota ds_quota = new DSQuota(self.Params);
                    // ChkSure has to run before Sure, and both are dated with the indent's
                    // set_date. AgainWholeSaleIndent uses self.GetDate instead.
                    ds_quota.ChkSure(db, quota_id, obj.GetDateTime("set_date"), "P1022060参数控制，自动生成");
                    ds_quota.Sure(db, quota_id, obj.GetDateTime("set_date"), "P1022060参数控制，自动生成");

                    // The quota is re-read because the earlier q_entity still holds pre-posting
                    // chk_sure and sure values, which would fail the checks below.
                    q_entity = da.GetQuota(db, quota_id);//配货单
                    if (q_entity.GetInt32("chk_sure") == 0)
                        throw new ResultException("此单据未审核，不允许生成发货单！");
                    if (q_entity.GetInt32("sure") == 0)
                        throw new ResultException("此单据未登账，不允许生成发货单！");


                    if (self.SystemParams.GetBoolean("P1022061"))//开启（P1022060 = 1 有效）：单据生成时，校验现有库存够生成发货单，生成配货单即生成发货单；关闭，生成配货单时，不关注库存数量。
                    {
                        // Each generated sell gets a fresh id from self.NewId.
                        string sell_entity_id = self.NewId;

                        // Adds bypick and removes the first Items entry keyed filter_ref_pnum
                        // before SellRefQuota receives self.
                        self.Items.Add(new CloudParameter("bypick", "true"));
                        self.Items.Remove(self.Items.FirstOrDefault(t => t.Key == "filter_ref_pnum"));
                        bl.SellRefQuota(db, sell_entity_id, quota_id, self);
                    }
                }
            }
            // The only false result is the no-stock case under is_dpts; every other path that
            // reaches here returns true.
            return true;
        }

        #endregion

        #region 结案缺货补货需求单

        /// <summary>
        /// Closes an indent, but only when it exists, is not already closed, and every quota and
        /// sell raised from it has states = 2.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.indent.over", "结案缺货补货需求单")]
        public CloudDataEntity OverWholeSaleIndent()
        {
            var rt = new CloudDataEntity();

            var id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id);

            using (var db = self.GetDbBase())
            {
                DAIndent da = new DAIndent();

                #region 客户专属导购&登陆账号参数控制验证

                // Loads the indent's customer, joins to that customer's employee, and compares the
                // employee id with the logged-in user's id. An indent with no customer skips the
                // check.
                if (self.SystemParams.GetBoolean("P1001309"))
                {
                    //客户专属导购&登陆账号参数控制验证
                    DbObject indent = db.QueryItem("SELECT a.customer_id FROM u_indent AS a WHERE a.id = @id", new { id });
                    string customer_id = indent.GetString("customer_id");

                    if (!string.IsNullOrWhiteSpace(customer_id))
                    {
                        DbObject cus = db.QueryItem(@"SELECT b.id AS employe_id
FROM dbo.h_customer AS a 
INNER JOIN dbo.b_employe AS b ON a.employe_id = b.id 
WHERE a.id = @customer_id", new { customer_id });

                        if (cus.GetString("employe_id") != self.UserInfo.GetString("id"))
                            throw new ResultException("系统参数控制【P1001309】，客户专属导购与登陆账号不一致！");
                    }
                }

                #endregion

                //单据查询
                var indent_entity = db.QueryItem("SELECT * FROM u_indent WHERE id = @id", new { id });
                //做分享查看检查无权限的请求会导致删除不同步的问题
                if (indent_entity.IsEmpty())
                    throw new ResultException("单据已删除，不允许此操作！");
                //检查单据是否已结案
                if (indent_entity.GetInt32("over") > 0)
                    throw new ResultException("单据已结案，不允许此操作！");

                //检查单据存在未处理的配货单
                if (db.ExistsSql("SELECT * FROM u_quota AS a WHERE a.cz_id = @id AND a.states != 2", new { id }))
                    throw new ResultException("存在未处理的配货单，请联系后台人员删除或者结案！");
                // Follows sells through their quota back to this indent, so a sell still open on
                // any quota of the indent blocks closing.
                if (db.ExistsSql(@"SELECT TOP 1 1
FROM dbo.u_sell AS a
INNER JOIN dbo.u_quota AS b ON a.cz_id = b.id
WHERE b.cz_id = @id AND a.states != 2", new { id }))
                    throw new ResultException("存在未处理的发货单，请联系后台人员删除或者结案！");

                // The close runs with the current user name and date and without an explicit
                // transaction, after all checks have passed.
                da.OverWholeSaleIndent(db, id, self.UserName, self.GetDate);
            }
            return rt;
        }

        #endregion

        #region 缺货补货需求单重新配货

        /// <summary>
        /// Re-allocates the quantities an indent still needs into a new quota, and can post it and
        /// generate a sell inside one transaction.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.indent.again", "缺货补货需求单重新配货")]
        public CloudDataEntity AgainWholeSaleIndent()
        {
            var rt = new CloudDataEntity();

            var id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id);

            // The caller's quota_comment becomes the new quota's comment.
            var quota_comment = self.Get("quota_comment").Value;
            using (var db = self.GetDbBase())
            {
                // When filter_form_setdpt is passed but blank, it is filled with the indent's
                // setdepot_id; a non-blank value is left as given.
                if (self.Params.CheckParameter("filter_form_setdpt"))
                {
                    string indent_dpt_id = db.QueryItem("SELECT a.setdepot_id FROM dbo.u_indent AS a WHERE a.id = @indent_id", new { indent_id = id }).GetString("setdepot_id");
                    if (string.IsNullOrWhiteSpace(self.Get("filter_form_setdpt").Value))
                        self.Params.Set("filter_form_setdpt", indent_dpt_id);
                }

                DAIndent da = new DAIndent();

                #region 开启系统参数【P1022029】，不允许手动做的补货使用重配功能！

                // Under P1022029, only an indent whose cz_id matches a u_order row passes; any
                // other indent gets the message.
                if (self.SystemParams.GetBoolean("P1022029"))
                {
                    if (!db.ExistsSql("SELECT TOP 1 1 FROM u_indent AS a WHERE EXISTS(SELECT TOP 1 1 FROM u_order AS t1 WHERE t1.id = a.cz_id) AND a.id = @id", new { id }))
                        self.ShowRaiseMessage("【P1022029】系统参数控制，不允许手工做的补货使用重配功能！");
                }

                #endregion

                #region 客户专属导购&登陆账号参数控制验证

                // Same dedicated-employee check as in OverWholeSaleIndent.
                if (self.SystemParams.GetBoolean("P1001309"))
                {
                    //客户专属导购&登陆账号参数控制验证
                    DbObject indent = db.QueryItem("SELECT a.customer_id FROM u_indent AS a WHERE a.id = @id", new { id });
                    string customer_id = indent.GetString("customer_id");

                    if (!string.IsNullOrWhiteSpace(customer_id))
                    {
                        DbObject cus = db.QueryItem(@"SELECT b.id AS employe_id
FROM dbo.h_customer AS a 
INNER JOIN dbo.b_employe AS b ON a.employe_id = b.id 
WHERE a.id = @customer_id", new { customer_id });

                        if (cus.GetString("employe_id") != self.UserInfo.GetString("id"))
                            throw new ResultException("系统参数控制【P1001309】，客户专属导购与登陆账号不一致！");
                    }
                }

                #endregion

                //单据查询
                var indent_entity = db.QueryItem("SELECT * FROM u_indent WHERE id = @id", new { id });
                //做分享查看检查无权限的请求会导致删除不同步的问题
                if (indent_entity.IsEmpty())
                    self.ShowRaiseMessage("单据已删除，不允许此操作！");
                //检查单据是否已结案
                if (indent_entity.GetInt32("ov_sure") > 0)
                    self.ShowRaiseMessage("单据已结案，不允许此操作！");

                // The remaining quantities are read before the transaction starts. An empty result
                // means everything is already allocated.
                DbArray indsub_data = da.GetIndentSubNums(db, id);
                // Everything from here up to Commit runs in one transaction; the validation
                // queries above run outside it.
                db.BeginTransaction();

                if (indsub_data.Count() == 0)
                    self.ShowRaiseMessage("已配货完毕，不允许此操作！");
                else
                {
                    BLFromRefPubilc indent_blfr = new Cloud.Public.BusinessLogic.refbill.BLFromRefPubilc();
                    // The quota id is taken before it is known whether any line will be allocated,
                    // which is why an empty quota is deleted further down.
                    string quota_id = self.NewId;//配货单 ——  当前配货单号
                    // With P1022059 off, nothing is allocated and the transaction commits with an
                    // empty result.
                    if (self.SystemParams.GetBoolean("P1022059"))//开启：缺货补货需求单重新配货
                    {
                        string temp_table = self.GetTempTable;
                        da.CheckIndentBhPnums(db, id, temp_table, self.Params);

                        // 所有都更新到 and b.stock_cynums > 0 含当前可售库存>0 ok
                        DbArray data_cau_can_ref = db.Query("SELECT TOP 1 1 FROM " + temp_table + @" AS a WHERE a.stock_cynums >= 0 OR (a.stock_cynums < 0 AND a.kp_stock_nums > 0)");
                        // Unlike GenerateQuotaAndSell, this query excludes rows with positive
                        // kp_stock_nums. A single row with -2 and 3 gives counts 1 and 0, so it is
                        // treated as fully allocatable.
                        DbArray data_no_can_ref = db.Query("SELECT TOP 1 1 FROM " + temp_table + @" AS a WHERE a.stock_cynums < 0 AND a.kp_stock_nums = 0");
                        if (data_cau_can_ref.Count > 0 && data_no_can_ref.Count == 0)//全部可以配
                        {
                            //ok
                        }
                        else if (data_cau_can_ref.Count == 0 && data_no_can_ref.Count > 0)//无可以配
                        {
                            self.ShowRaiseMessage("无货可配，配货失败！");
                        }
                        else if (data_cau_can_ref.Count > 0)//部分可以配
                        {
                            rt.Tag = -1;
                            rt.MessageInfo = "部分明细已配货！";
                        }


                        self.Params.Set("filter_ref_sub", "true");
                        self.Params.Set("filter_ref_pnum_over_scheduling", "true");
                        self.Params.Set("no_refresh_logistics", "true");//参数控制【不刷新物流信息】
                        // is_again is set only on this re-allocation path, together with the three
                        // flags shared with GenerateQuotaAndSell.
                        self.Params.Set("is_again", "1");//重配时预配
                        // The "重配" argument marks the quota as a re-allocation.
                        indent_blfr.QuotaRefIndent(db, quota_id, id, quota_comment, "重配", self);

                        //判断明细是否全已配【所有重算全部配完，不得只是全部配齐】 ok
                        string strIsOverSql = "select count(*) as c_nt from u_quotasub where code = @id and isnull(nums,0) <> 0";
                        // Counts lines of the new quota with non-zero nums. If every line came out
                        // with nums 0, c_nt is 0 and the quota header is deleted, so no empty
                        // quota is left behind.
                        DbObject isOverEntiy = db.QueryItem(strIsOverSql, new { id = quota_id });
                        if (isOverEntiy.GetInt32("c_nt") == 0)//已配完
                            db.Execute("DELETE a FROM u_quota AS a WHERE a.id = @id", new { id = quota_id });
                        else
                        {
                            if (self.SystemParams.GetBoolean("P1022060"))//P1022060：开启，单据审核后，生成发货单；关闭，单据审核后，不生成发货单。 
                            {
                                if (da.GetQuotaSubCount(db, quota_id) > 0)//已生成配货单，判断是否执行生成发货单
                                {
                                    DbObject q_entity = da.GetQuota(db, quota_id);//配货单
                                    if (q_entity == null)
                                        throw new ResultException("此单不存在，不允许审核！");

                                    DSQuota ds_quota = new DSQuota(self.Params);
                                    // ChkSure runs before Sure, both dated today rather than with
                                    // the indent's set_date.
                                    ds_quota.ChkSure(db, quota_id, self.GetDate, "P1022060参数控制，自动生成");
                                    ds_quota.Sure(db, quota_id, self.GetDate, "P1022060参数控制，自动生成");

                                    q_entity = da.GetQuota(db, quota_id);//配货单
                                    if (q_entity.GetInt32("chk_sure") == 0)
                                        throw new ResultException("此单据未审核，不允许生成发货单！");
                                    if (q_entity.GetInt32("sure") == 0)
                                        throw new ResultException("此单据未登账，不允许生成发货单！");


                                    if (self.SystemParams.GetBoolean("P1022061"))//开启（P1022060 = 1 有效）：单据生成时，校验现有库存够生成发货单，生成配货单即生成发货单；关闭，生成配货单时，不关注库存数量。
                                    {
                                        string sell_id = self.NewId;
                                        // Here bypick is set on Params, not Items, and
                                        // filter_ref_pnum is not removed before SellRefQuota.
                                        self.Params.Set("bypick", "true");
                                        indent_blfr.SellRefQuota(db, sell_id, quota_id, self);
                                    }
                                }
                            }
                        }
                    }
                }
                // Commit is reached only if no exception was thrown, so the quota, its posting and
                // the sell are committed together.
                db.Commit();
            }
            return rt;
        }

        #endregion

        #region 获取配发物流信息

        /// <summary>
        /// Returns one u_logistics row as JSON, looked up by sell id or by indent id depending on
        /// bysell.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.quota.logistics.get", "获取配发物流信息数据")]
        public CloudDataEntity GetQuotaLogisticsInfo()
        {
            var rt = new CloudDataEntity();
            var id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id);

            using (var db = self.GetDbBase())
            {
                DAIndent da = new DAIndent();
                // With bysell true, id is a sell id; otherwise it is an indent id.
                var bySell = self.Get("bysell").ToBool();//是否通过发货单查询

                if (bySell)
                {
                    var sell_entity = db.QueryItem("SELECT * FROM u_sell WHERE id = @id", new { id });
                    //查询单据(做分享查看检查无权限的请求会导致删除不同步的问题)
                    if (sell_entity.IsEmpty())
                        self.ShowRaiseMessage("单据已删除，不允许此操作！");
                    //检查单据是否已结案
                    if (sell_entity.GetInt32("ov_sure") > 0)
                        self.ShowRaiseMessage("单据已结案，不允许此操作！");

                    #region 客户专属导购&登陆账号参数控制验证

                    // Walks sell to quota to indent, picking up the indent's id and code for the
                    // customer check and the output.
                    DbObject indent_entity = db.QueryItem(@"
SELECT a.id,c.code,c.id AS indent_id
FROM dbo.u_sell AS a
INNER JOIN dbo.u_quota AS b ON a.cz_id = b.id
INNER JOIN dbo.u_indent AS c ON b.cz_id = c.id
WHERE a.id = @id", new { id });

                    if (self.SystemParams.GetBoolean("P1001309"))
                    {
                        // The customer check uses the indent reached through the chain, not the
                        // sell.
                        DbObject indent = db.QueryItem("SELECT a.customer_id FROM u_indent AS a WHERE a.id = @id", new { id = indent_entity.GetString("indent_id") });
                        string customer_id = indent.GetString("customer_id");

                        if (!string.IsNullOrWhiteSpace(customer_id))
                        {
                            DbObject cus = db.QueryItem(@"SELECT b.id AS employe_id
FROM dbo.h_customer AS a 
INNER JOIN dbo.b_employe AS b ON a.employe_id = b.id 
WHERE a.id = @customer_id", new { customer_id });

                            if (cus.GetString("employe_id") != self.UserInfo.GetString("id"))
                                throw new ResultException("系统参数控制【P1001309】，客户专属导购与登陆账号不一致！");
                        }
                    }
                    #endregion

                    // Reads the sell's own logistics row (code = sell id) but reports the indent's
                    // code through the @code parameter; isedit is always '1'.
                    string infoSql = @"
SELECT @code AS code,a.exp_name,a.exp_number,a.get_company,a.get_name,
       a.get_province,a.get_city,a.get_region,a.get_phone,
       a.get_address,a.exp_weight_sure,a.exp_extra,a.exptype AS exp_type,a.exp_fkfs,
       a.exp_rough_extra,a.valins_pay,a.collection,a.comment AS exp_comment,'1' AS isedit
FROM dbo.u_logistics AS a
WHERE a.code = @id";
                    DbObject infoEntity = new DbObject();
                    infoEntity = db.QueryItem(infoSql, new { id = indent_entity.GetString("id"), code = indent_entity.GetString("code") });
                    rt.Data = JsonHelper.ModelToJson(infoEntity);
                }
                else
                {
                    // Indent branch: the same deleted and closed checks, applied to u_indent.
                    var indent_entity = db.QueryItem("SELECT * FROM u_indent WHERE id = @id", new { id });
                    if (indent_entity.IsEmpty())
                        self.ShowRaiseMessage("单据已删除，不允许此操作！");
                    if (indent_entity.GetInt32("ov_sure") > 0)
                        self.ShowRaiseMessage("单据已结案，不允许此操作！");

                    #region 客户专属导购&登陆账号参数控制验证

                    if (self.SystemParams.GetBoolean("P1001309"))
                    {
                        string customer_id = indent_entity.GetString("customer_id");
                        if (!string.IsNullOrWhiteSpace(customer_id))
                        {
                            DbObject cus = db.QueryItem(@"SELECT b.id AS employe_id
FROM dbo.h_customer AS a 
INNER JOIN dbo.b_employe AS b ON a.employe_id = b.id 
WHERE a.id = @customer_id", new { customer_id });

                            if (cus.GetString("employe_id") != self.UserInfo.GetString("id"))
                                throw new ResultException("系统参数控制【P1001309】，客户专属导购与登陆账号不一致！");
                        }
                    }
                    #endregion

                    // If the indent already has a sell, that sell's logistics row is shown;
                    // otherwise the indent's own row is shown.
                    DbObject sell_entity = db.QueryItem(@"
SELECT a.id,c.code
FROM dbo.u_sell AS a
INNER JOIN dbo.u_quota AS b ON a.cz_id = b.id
INNER JOIN dbo.u_indent AS c ON b.cz_id = c.id
WHERE c.id = @id", new { id });

                    DbObject infoEntity = new DbObject();//导入物流信息对象

                    //都生成信息
                    if (sell_entity.IsEmpty())
                    {
                        // Joining u_indent supplies the code column for the indent's own row.
                        infoEntity = db.QueryItem(@"
SELECT b.code,a.exp_name,a.exp_number,a.get_company,a.get_name,
       a.get_province,a.get_city,a.get_region,a.get_phone,
	   a.get_address,a.exp_weight_sure,a.exp_extra,a.exptype AS exp_type,a.exp_fkfs,
       a.exp_rough_extra,a.valins_pay,a.collection,a.comment AS exp_comment,'1' AS isedit
FROM dbo.u_logistics AS a
INNER JOIN dbo.u_indent AS b ON a.code = b.id
WHERE a.code = @id", new { id });
                    }
                    else
                    {
                        var infoSql = @"
SELECT @code AS code,a.exp_name,a.exp_number,a.get_company,a.get_name,
       a.get_province,a.get_city,a.get_region,a.get_phone,
	   a.get_address,a.exp_weight_sure,a.exp_extra,a.exptype AS exp_type,a.exp_fkfs,
       a.exp_rough_extra,a.valins_pay,a.collection,a.comment AS exp_comment,'1' AS isedit
FROM dbo.u_logistics AS a
WHERE a.code = @id";
                        // The sell's row is read, labelled with the indent's code.
                        infoEntity = db.QueryItem(infoSql, new { id = sell_entity.GetString("id"), code = sell_entity.GetString("code") });
                    }

                    // If no logistics row is found, the query result is serialized as it stands.
                    rt.Data = JsonHelper.ModelToJson(infoEntity);
                }
            }
            return rt;
        }

        #endregion

        #region 修改配发物流信息数据

        /// <summary>
        /// Overwrites the logistics fields of an indent or sell from the JSON body, and copies them
        /// to the indent's sell when one exists.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.quota.logistics.edit", "修改配发物流信息数据")]
        public CloudDataEntity EditQuotaLogisticsInfo()
        {
            var rt = new CloudDataEntity();
            var id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id);

            using (var db = self.GetDbBase())
            {
                DAIndent ds = new DAIndent();

                // id may be an indent id or a sell id; the closed check runs only when it matches
                // an indent.
                var indent_entity = db.QueryItem("SELECT * FROM u_indent WHERE id = @id", new { id });
                if (indent_entity.IsEmpty())
                {
                    indent_entity = db.QueryItem("SELECT * FROM u_sell WHERE id = @id", new { id });
                    if (indent_entity.IsEmpty())
                        self.ShowRaiseMessage("单据已删除，不允许此操作！");
                }
                else
                {
                    if (indent_entity.GetInt32("ov_sure") > 0)
                        self.ShowRaiseMessage("单据已结案，不允许此操作！");
                }

                // The sell is found only through an indent. When id is itself a sell id this
                // returns nothing, and only the row at that id is updated.
                DbObject sell_entity = db.QueryItem(@"
SELECT a.id
FROM dbo.u_sell AS a
INNER JOIN dbo.u_quota AS b ON a.cz_id = b.id
INNER JOIN dbo.u_indent AS c ON b.cz_id = c.id
WHERE c.id = @id", new { id });

                // A non-empty exp_number on the sell's logistics row blocks the edit.
                if (db.ExistsSql(@"
SELECT TOP 1 1
FROM dbo.u_logistics AS a
WHERE a.code = @sell_id AND ISNULL(exp_number, '') != ''", new { sell_id = sell_entity.GetString("id") }))
                    self.ShowRaiseMessage("电子面单已打印，不允许此操作！");



                // The new values are read from the request body in self.Data.
                DbObject model = JsonHelper.JsonToDbObject(self.Data);
                var exp_name = model.GetString("exp_name");
                var exp_type = model.GetString("exp_type");
                var exp_fkfs = model.GetString("exp_fkfs");
                var get_company = model.GetString("get_company");
                var get_name = model.GetString("get_name");
                var get_province = model.GetString("get_province");
                var get_city = model.GetString("get_city");
                var get_region = model.GetString("get_region");
                var get_phone = model.GetString("get_phone");
                var get_address = model.GetString("get_address");
                // A blank numeric field becomes 0, and any other text is read with GetDecimal.
                var exp_weight_sure = model.GetString("exp_weight_sure") == "" ? decimal.Zero : model.GetDecimal("exp_weight_sure");
                var exp_extra = model.GetString("exp_extra") == "" ? decimal.Zero : model.GetDecimal("exp_extra");
                var exp_rough_extra = model.GetString("exp_rough_extra") == "" ? decimal.Zero : model.GetDecimal("exp_rough_extra");
                var exp_comment = model.GetString("exp_comment") == "" ? "" : model.GetString("exp_comment");
                var valins_pay = model.GetString("valins_pay") == "" ? decimal.Zero : model.GetDecimal("valins_pay");
                var collection = model.GetString("collection") == "" ? decimal.Zero : model.GetDecimal("collection");




                // Each numeric column gets its parameter only when non-zero and NULL otherwise, so
                // an input of "0" or "" is stored as NULL. The row updated is the one whose code
                // equals the given id.
                db.Execute(@"
UPDATE a SET a.exp_name = @exp_name,
             a.exptype = @exp_type,
             a.exp_fkfs = @exp_fkfs,
             a.get_company = @get_company,
             a.get_name = @get_name,
             a.get_province = @get_province,
             a.get_city = @get_city,
             a.get_region = @get_region,
             a.get_phone = @get_phone,
	         a.get_address = @get_address,
             " + (exp_weight_sure != decimal.Zero ? "a.exp_weight_sure = @exp_weight_sure," : "a.exp_weight_sure = null,") + @"
             " + (exp_extra != decimal.Zero ? "a.exp_extra = @exp_extra," : "a.exp_extra = null,") + @"
             " + (exp_rough_extra != decimal.Zero ? "a.exp_rough_extra = @exp_rough_extra," : "a.exp_rough_extra = null,") + @"
             " + (valins_pay != decimal.Zero ? "a.valins_pay = @valins_pay," : "a.valins_pay = null,") + @"
             " + (collection != decimal.Zero ? "a.collection = @collection," : "a.collection = null,") + @"
             a.comment = @exp_comment
FROM dbo.u_logistics AS a
WHERE a.code = @id", new { id, exp_name, exp_type, exp_fkfs, get_company, get_name, get_province, get_city, get_region, get_phone, get_address, exp_weight_sure, exp_extra, exp_rough_extra, valins_pay, collection, exp_comment });

                // With no sell, only the row updated above changes.
                if (sell_entity.IsEmpty())
                {
                    //未生成发货单，更新新订货单
                }
                else
                {
                    // The same values go to the sell's logistics row, so the indent's row and the
                    // sell's row end up identical.
                    db.Execute(@"
UPDATE a SET a.exp_name = @exp_name,
             a.exptype = @exp_type,
             a.exp_fkfs = @exp_fkfs,
             a.get_company = @get_company,
             a.get_name = @get_name,
             a.get_province = @get_province,
             a.get_city = @get_city,
             a.get_region = @get_region,
             a.get_phone = @get_phone,
	         a.get_address = @get_address,
             " + (exp_weight_sure != decimal.Zero ? "a.exp_weight_sure = @exp_weight_sure," : "a.exp_weight_sure = null,") + @"
             " + (exp_extra != decimal.Zero ? "a.exp_extra = @exp_extra," : "a.exp_extra = null,") + @"
             " + (exp_rough_extra != decimal.Zero ? "a.exp_rough_extra = @exp_rough_extra," : "a.exp_rough_extra = null,") + @"
             " + (valins_pay != decimal.Zero ? "a.valins_pay = @valins_pay," : "a.valins_pay = null,") + @"
             " + (collection != decimal.Zero ? "a.collection = @collection," : "a.collection = null,") + @"
             a.comment = @exp_comment
FROM dbo.u_logistics AS a
WHERE a.code = @id", new { id = sell_entity.GetString("id"), exp_name, exp_type, exp_fkfs, get_company, get_name, get_province, get_city, get_region, get_phone, get_address, exp_weight_sure, exp_extra, exp_rough_extra, valins_pay, collection, exp_comment });
                }
            }
            // The result carries no data; success is signalled by returning without an exception.
            return rt;
        }

        #endregion
    }
}
