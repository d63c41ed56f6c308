/*
 * Turns an edited smart allocation plan into replenishment bills. Save stores one depot and item
 * quantity line for the current user. AddBill runs in one transaction and has two independent
 * branches, chosen by request flags: one builds u_indent bills and the other builds u_quota bills.
 * Each branch takes the same path. It creates one header bill per depot row, records each new bill
 * id in a temp table and loads the allocated lines for those ids. It then writes style summary
 * rows and item rows, and refreshes the bills. Where the flags ask for it, it checks and posts
 * each bill and raises linked bills.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.BusinessLogic;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess.system;
using Cloud.Public.BusinessLogic.system;
using Cloud.Public.BusinessLogic.domain;
using Cloud.Domain.BusinessLogic.business;
using Cloud.Domain.BusinessLogic.formchksure;
using Cloud.Domain.BusinessLogic;
using BRARINO.SmartShop.DataAccess;
using Cloud.Public.BusinessLogic.refbill;

namespace BRARINO.SmartShop.BusinessLogic
{
    /// <summary>
    /// Both actions read their inputs from the request: the edited row comes from self.GetDbObject,
    /// and the filter values come from self.Get and self.Params.
    /// </summary>
    [ApiAttr("商品智能-店铺智能配货-编辑")]
    public class BLDepotQuotaData : BaseBusiness
    {
        /// <summary>
        /// Writes one edited quantity to storage through DADepotQuotaData.save. The user id is
        /// passed along with the row, so the stored data belongs to the calling user.
        /// </summary>
        [ApiAttr("business.smartshop.depotquota.data.save", "保存智能配货数据明细")]
        public void Save()
        {
            // The request row must carry depot_id, clothingid and nums. nums is read with GetInt32
            // and passed on as a number.
            var prm = self.GetDbObject;

            using (var db = self.GetDbBase())
            {
                var da = new DADepotQuotaData();
                // The anonymous object's property names are the parameters that
                // DADepotQuotaData.save receives. Renaming one changes what save gets.
                da.save(db, new
                {
                    user_id = self.Params.User_Id,
                    depot_id = prm.GetString("depot_id"),
                    clothingid = prm.GetString("clothingid"),
                    nums = prm.GetInt32("nums"),
                });

            }
        }

        /// <summary>
        /// Both branches share one connection and one transaction. Any ResultException thrown along
        /// the way leaves the method before db.Commit, so no part of the run reaches the commit.
        /// </summary>
        [ApiAttr("business.smartshop.depotquota.bill.add", "生成单据")]
        public void AddBill()
        {
            var prm = self.GetDbObject;

            using (var db = self.GetDbBase())
            {
                // Every insert, refresh, check and post below runs inside this transaction,
                // including those made by the helper classes that receive db.
                db.BeginTransaction();

                var da = new DADepotQuotaData();
                var damm = new DASystemFormBill();
                var bbll = new BLRefreshSummary();

                // filter_defdistype is used only by the quota branch, where it is passed to
                // GetQuotaSub.
                var filterdefdistype = self.Get("filter_defdistype").Value;

                var filterdepot = self.Get("filter_setdptid").Value;
                var filterdate = self.Get("filter_setdate").Value;
                var filterType = self.Get("filter_selltype").Value;
                // These three flags are set on self.Params before any helper is built from
                // self.Params, so every helper created later in this method sees them as True.
                self.Params.Set("filter_ref_sub", "True", CloudDataType.Bool);
                self.Params.Set("filter_ref_knum", "True", CloudDataType.Bool);
                self.Params.Set("bypick", "True", CloudDataType.Bool);

                #region 生成调拨

                // Indent branch. It runs only when filter_czindent is present, and it can run in
                // the same call as the quota branch further down.
                if (self.Params.CheckParameter("filter_czindent"))
                {
                    // code is declared outside the loop. If czindentdtype matches no case, code
                    // keeps its last value: empty for the first depot and the previous depot's
                    // code after that.
                    string code = "";
                    var filtercodenextcomment2 = self.Get("filter_czindent_comment1").Value;
                    var filtercodenextcomment3 = self.Get("filter_czindent_comment2").Value;
                    var filtercodenextcomment4 = self.Get("filter_czindent_comment3").Value;

                    // filter_czindent_dtype picks the bill kind. Values 0 to 4 select the form
                    // type passed to damm.GetID here and the price template number used later in
                    // the refresh loop.
                    var czindentdtype = self.Get("filter_czindent_dtype").ToInt32();

                    // GetDepot returns one row per target depot. Each row supplies merchant_id,
                    // depot_id, setmerchant_id and setdepot_id for one new bill, so N rows give N
                    // bills.
                    var depot = da.GetDepot(db, filterdepot, self.Params);

                    var sbMain = new StringBuilder();

                    var tempTable = self.GetTempTable;
                    // sbMain is not run here. It collects the temp table's create statement plus
                    // one mapping insert per bill, and it is handed whole to GetIndentSub.
                    sbMain.AppendLine("create table " + tempTable + "(new_id char(36),depot_id char(36));");
                    foreach (var item in depot)
                    {
                        // The new bill id is drawn first because damm.GetID takes it together with
                        // the form type to produce the bill code.
                        var id = self.NewId;
                        switch (czindentdtype)
                        {
                            case 0:
                                code = damm.GetID(db, EnumFormType.ResupplyBoxed, self.UserId, id);
                                break;
                            case 1:
                                code = damm.GetID(db, EnumFormType.ResupplyCommCode, self.UserId, id);
                                break;
                            case 2:
                                code = damm.GetID(db, EnumFormType.ReplenishBox, self.UserId, id);
                                break;
                            case 3:
                                code = damm.GetID(db, EnumFormType.ReplenishCommCode, self.UserId, id);
                                break;
                            case 4:
                                code = damm.GetID(db, EnumFormType.ReplenishStyle, self.UserId, id);
                                break;
                            default:
                                break;
                        }

                        var sb = new StringBuilder();
                        // INSERT ... SELECT fills columns by position. The aliases are only
                        // labels, so the last value goes to cr_user even though its alias reads
                        // user_id.
                        sb.AppendLine("INSERT INTO dbo.u_indent(id,states,code,bill,cz_id,cz_code,selltype,d_type,merchant_id,depot_id,setmerchant_id,setdepot_id,set_date,get_date,crdate,comment,chk_sure,sure,cr_date,cr_user,cr_name)");
                        sb.AppendLine("SELECT '" + id + "' AS id,");
                        sb.AppendLine("0 AS states,");
                        sb.AppendLine("'" + code + "' AS code,");
                        sb.AppendLine("'智能配货' AS bill,");
                        sb.AppendLine("NULL AS cz_id,");
                        sb.AppendLine("NULL AS cz_code,");
                        // Text that comes from filters or the user name passes through SqlText so
                        // that embedded quotes stay inside the SQL string literal.
                        sb.AppendLine("'" + SqlText(filterType) + "' AS selltype,");
                        // d_type is written as the quoted dtype number, for example '2' when
                        // filter_czindent_dtype is 2.
                        sb.AppendLine("'" + czindentdtype + "' AS d_type");
                        sb.AppendLine(",'" + item.GetValue("merchant_id") + "' as merchant_id,");
                        sb.AppendLine("'" + item.GetValue("depot_id") + "' as depot_id,");
                        sb.AppendLine("'" + item.GetValue("setmerchant_id") + "' AS setmerchant_id, ");
                        sb.AppendLine("'" + item.GetValue("setdepot_id") + "' setdepot_id,");
                        sb.AppendLine("'" + SqlText(filterdate) + "' AS set_date,");
                        sb.AppendLine("'" + SqlText(filterdate) + "' AS get_date,GETDATE() AS crdate,");
                        sb.AppendLine("'" + SqlText(filtercodenextcomment2) + "' AS comment,");
                        sb.AppendLine("0 AS chk_sure,");
                        sb.AppendLine("0 AS sure,");
                        sb.AppendLine("GETDATE() AS cr_date,");
                        sb.AppendLine("'" + self.Params.UserId + "' AS user_id,");
                        sb.AppendLine("'" + SqlText(self.Params.UserName) + "' AS cr_name");

                        // Each header is inserted at once, inside the loop, so the bill row exists
                        // before GetIndentSub loads lines for it.
                        da.AddIndent(db, sb.ToString());

                        // Each pair maps the new bill id to its depot_id. GetIndentSub, GetNewId
                        // and Check_MerchantAccount_Indent all receive this same table name.
                        sbMain.AppendLine(@"
                        INSERT INTO " + tempTable + @"(new_id,depot_id)
                        SELECT '" + id + "' AS new_id,'" + item.GetValue("depot_id") + @"' AS depot_id;");
                    }


                    // Returns the allocated item lines for the new bills. Each line carries code,
                    // sty_id, style_id, boxid, clothing_id, nums and the price fields used below.
                    var newBill = da.GetIndentSub(db, sbMain, tempTable, new
                    {
                        user_id = self.Params.User_Id,
                    });

                    // Lines with nums equal to 0 are dropped before grouping. Lines that share
                    // boxid, code and style_id are folded into one style row.
                    var billHeader = (from v in newBill where v.GetInt32("nums") != 0 group v by new
                    {
                        boxid = v.GetValue("boxid"),
                        code = v.GetValue("code"),
                        style_id = v.GetValue("style_id"),

                    } into g select new
                           {
                               // boxid, code and style_id are group keys, so Max just returns
                               // their shared value. For sty_id and the prices, Max keeps the
                               // largest value in the group.
                               sty_id = g.Max(p => p.GetValue("sty_id")),
                               code = g.Max(p => p.GetValue("code")),
                               boxid = "L" + g.Max(p => p.GetString("boxid").PadLeft(5, '0')),
                               style_id = g.Max(p => p.GetValue("style_id")),
                               nums = g.Sum(p => p.GetInt32("nums")),
                               j_cost = g.Max(p => p.GetDecimal("j_cost")),
                               j_price = g.Max(p => p.GetDecimal("j_price")),
                               x_price = g.Max(p => p.GetDecimal("x_price")),
                               discount = g.Max(p => p.GetDecimal("discount")),
                               s_price = g.Max(p => p.GetDecimal("s_price")),
                           }).ToArray();


                    #region 插入表头信息
                    var sbHeader = new StringBuilder();
                    foreach (var item in billHeader)
                    {
                        // The style row's id is sty_id. Each item row below stores the same sty_id
                        // as style_code, which is how items tie back to their style row.
                        sbHeader.AppendLine(@"
                            INSERT INTO dbo.u_indentstyle(id, code, boxid, style_id, nums, j_cost, j_price, x_price, discount, s_price)
                            SELECT '" + item.sty_id + "' as id,'" + item.code + "' AS code,'" + item.boxid + "' AS boxid,'" + item.style_id + "' AS style_id,'" + item.nums + "' AS nums,'" + item.j_cost + "' AS j_cost,'" + item.j_price + "' AS j_price,'" + item.x_price + "' AS x_price,'" + item.discount + "' AS discount,'" + item.s_price + "' AS s_price");
                    }
                    // All style inserts go to AddIndentStyle as one batch.
                    da.AddIndentStyle(db, sbHeader.ToString());
                    #endregion
                    #region 插入表身信息
                    var sbBody = new StringBuilder();
                    foreach (var item in newBill)
                    {
                        // Unlike the style rows, item rows are not filtered on nums, so zero
                        // quantity lines are written too. Each item row gets a fresh id.
                        sbBody.AppendLine(@"
                            INSERT INTO dbo.u_indentsub(id, code,style_code,clothing_id, nums, j_cost, j_price, x_price, discount, s_price)
                            SELECT '" + self.NewId + "' as id,'" + item.GetValue("code") + "' AS code,'" + item.GetValue("sty_id") + "' AS style_code,'" + item.GetValue("clothing_id") + "' AS clothing_id," + item.GetInt32("nums") + " AS nums," + item.GetDecimal("j_cost") + " AS j_cost," + item.GetDecimal("j_price") + " AS j_price," + item.GetDecimal("x_price") + " AS x_price," + item.GetDecimal("discount") + " AS discount," + item.GetDecimal("s_price") + " AS s_price");
                    }
                    da.AddIndentSub(db, sbBody.ToString());
                    #endregion
                    // Reads the new bill ids back from the temp table. The steps below run once
                    // per bill.
                    var newid = da.GetNewId(db, tempTable);

                    // mainTempType stays 0 when czindentdtype matches none of the cases.
                    var mainTempType = 0;
                    foreach (var item in newid)
                    {

                        switch (czindentdtype)
                        {
                            case 0:
                                mainTempType = 1020101;
                                break;
                            case 1:
                                mainTempType = 1020102;
                                break;
                            case 2:
                                mainTempType = 1020103;
                                break;
                            case 3:
                                mainTempType = 1020104;
                                break;
                            case 4:
                                mainTempType = 1020105;
                                break;
                            default:
                                break;
                        }

                        var id = item.GetString("new_id");
                        // Prices are refreshed first, using the template number chosen above.
                        // RefreshIndent follows, so any figures it derives are built on the
                        // rewritten prices.
                        var sprp = new BLStylePriceRefreshPublic(self.Params);
                        sprp.RefreshPricePublic(db, id, mainTempType);
                        // stockidnew is drawn before the check. It is used only as the id passed
                        // to QuotaRefIndent.
                        var stockidnew = self.NewId;
                        bbll.RefreshIndent(db, id);

                        // The check entity carries the bill id, today's date and a fixed comment,
                        // together with the current user's id and name.
                        var chkData = new DbObject();
                        chkData.Set("id", id);
                        chkData.Set("date", self.GetDate);
                        chkData.Set("comment", "智能配货");
                        var chkModel = new FormChksureEntity(chkData);
                        chkModel.userid = self.UserId;
                        chkModel.username = self.UserName;
                        var chkBll = new BLFormChksureIndent(chkModel);
                        // Chksure runs before Sure: each bill is checked and then posted in the
                        // same pass.
                        chkBll.Chksure(db);
                        chkBll.Sure(db);

                        // With filter_czindent_quota set, each posted indent is linked to a new
                        // quota bill through QuotaRefIndent, which takes the two comment filters.
                        if (self.Params.CheckParameter("filter_czindent_quota"))
                        {
                            var bllF = new BLFromRefPubilc();
                            bllF.QuotaRefIndent(db, stockidnew, id, filtercodenextcomment3, filtercodenextcomment4, self);
                        }

                    }

                    // Check_MerchantAccount_Indent returns rows with an id, taken from the bills
                    // in the temp table. Each id is checked and posted as a ReplenishQuota form
                    // below.
                    var plOut = da.Check_MerchantAccount_Indent(db, tempTable);
                    foreach (var item in plOut)
                    {
                        #region 平台补货审核登账

                        string issueId = item.GetString("id");
                        // stockid is used only when the linked sell bill is created at the end of
                        // this loop.
                        var stockid = self.NewId;

                        //修改单据状态:审核
                        DbObject data0 = new DbObject();
                        data0.Add("states", 1);
                        var bll0 = new BLFormStatesCheckCommon(self.Params);
                        // data0 holds only states. It is set to 1 here and reused with 2 before
                        // posting, so that CheckForm runs once for each stage.
                        bll0.CheckForm(db, EnumFormType.ReplenishQuota, data0);

                        //审核单据
                        DbObject mdChk = null;
                        // The status is read before check_chksure is called, so the guards below
                        // test the bill as it stood before that call.
                        mdChk = da.check_status(db, issueId);

                        // One date is taken and used for both the check and the post, so both
                        // stages carry the same date.
                        DateTime chkDate = self.GetDate;
                        da.check_chksure(db, issueId);

                        // A missing bill or a bill already checked stops the whole run with a
                        // ResultException.
                        if (mdChk == null)
                        {
                            throw new ResultException("此单不存在，不允许审核！");
                        }
                        if (mdChk.GetInt32("chk_sure") == 1)
                        {
                            throw new ResultException("此单据已审核，不允许再次审核！");
                        }
                        var bllSure = new BLFormSureDomain(self.Params, db);
                        // ChkSure is the first stage. The post below only goes ahead if a fresh
                        // read shows chk_sure set.
                        bllSure.ChkSureQuota(EnumFormSureType.ChkSure, issueId, chkDate, "智能配货自动审核");

                        //修改单据状态:登账
                        data0.Set("states", 2);
                        bll0.CheckForm(db, EnumFormType.ReplenishQuota, data0);

                        //审核登账
                        mdChk = da.check_status(db, issueId);
                        // The status is read again after the check. Posting is refused if the bill
                        // is missing, already posted, or still unchecked.
                        if (mdChk == null)
                        {
                            throw new ResultException("此单不存在，不允许登账！");
                        }
                        if (mdChk.GetInt32("sure") == 1)
                        {
                            throw new ResultException("此单据已登账，不允许再次登账！");
                        }
                        if (mdChk.GetInt32("chk_sure") == 0)
                        {
                            throw new ResultException("此单据没有审核，不允许登账！");
                        }
                        var bllSure1 = new BLFormSureDomain(self.Params, db);
                        // AccSure is the second stage and uses the same date as the check.
                        bllSure1.ChkSureQuota(EnumFormSureType.AccSure, issueId, chkDate, "智能配货自动登账");

                        #endregion


                        //生成关联单据
                        if (self.Params.CheckParameter("filter_czindent_quota") && self.Params.CheckParameter("filter_czindent_selltz"))
                        {
                            // Both filter_czindent_quota and filter_czindent_selltz must be set
                            // before SellRefQuota creates a bill linked to the posted one.
                            var bllF = new BLFromRefPubilc();
                            bllF.SellRefQuota(db, stockid, issueId, self);
                        }
                    }




                }
                #endregion
                // Quota branch. It mirrors the indent branch but uses its own temp table and the
                // u_quota tables.
                if (self.Params.CheckParameter("filter_czquota"))
                {

                    var filtercodenextcomment2 = self.Get("filter_czquota_comment2").Value;
                    var filtercodenextcomment3 = self.Get("filter_czquotq_comment3").Value;
                    // Each depot row again gives one quota bill. Every bill uses the
                    // ReplenishQuota form type, with no dtype choice.
                    var depot = da.GetDepot(db, filterdepot, self.Params);
                    var sbMainQuote = new StringBuilder();

                    var tempTable = self.GetTempTable;
                    sbMainQuote.AppendLine("create table " + tempTable + "(new_id char(36),depot_id char(36));");
                    foreach (var item in depot)
                    {
                        var id = self.NewId;
                        // The id is drawn first because damm.GetID needs it to produce the bill
                        // code.
                        var code = damm.GetID(db, EnumFormType.ReplenishQuota, self.UserId, id);

                        var sb = new StringBuilder();
                        sb.AppendLine("INSERT INTO dbo.u_quota(id,states,code,bill,cz_id,cz_code,selltype,d_type,merchant_id,depot_id,setmerchant_id,setdepot_id,set_date,get_date,crdate,comment,comment1,chk_sure,sure,cr_date,cr_user,cr_name)");
                        sb.AppendLine("SELECT '" + id + "' AS id,");
                        sb.AppendLine("0 AS states,");
                        sb.AppendLine("'" + code + "' AS code,");
                        sb.AppendLine("'智能配货' AS bill,");
                        sb.AppendLine("NULL AS cz_id,");
                        sb.AppendLine("NULL AS cz_code,");
                        sb.AppendLine("'" + SqlText(filterType) + "' AS selltype,");
                        // Unlike indents, quota bills always get d_type 0. They also carry a
                        // second comment in comment1.
                        sb.AppendLine("0 AS d_type");
                        sb.AppendLine(",'" + item.GetValue("merchant_id") + "' as merchant_id,");
                        sb.AppendLine("'" + item.GetValue("depot_id") + "' as depot_id,");
                        sb.AppendLine("'" + item.GetValue("setmerchant_id") + "' AS setmerchant_id, ");
                        sb.AppendLine("'" + item.GetValue("setdepot_id") + "' setdepot_id,");
                        sb.AppendLine("'" + SqlText(filterdate) + "' AS set_date,");
                        sb.AppendLine("'" + SqlText(filterdate) + "' AS get_date,GETDATE() AS crdate,");
                        sb.AppendLine("'" + SqlText(filtercodenextcomment2) + "' AS comment,");
                        sb.AppendLine("'" + SqlText(filtercodenextcomment3) + "' AS comment1,");
                        sb.AppendLine("0 AS chk_sure,");
                        sb.AppendLine("0 AS sure,");
                        sb.AppendLine("GETDATE() AS cr_date,");
                        sb.AppendLine("'" + self.Params.UserId + "' AS user_id,");
                        sb.AppendLine("'" + SqlText(self.Params.UserName) + "' AS cr_name");

                        // Each quota header is inserted inside the loop, before GetQuotaSub loads
                        // the lines for these bills.
                        da.AddQuota(db, sb.ToString());

                        sbMainQuote.AppendLine(@"
                        INSERT INTO " + tempTable + @"(new_id,depot_id)
                        SELECT '" + id + "' AS new_id,'" + item.GetValue("depot_id") + @"' AS depot_id;");
                    }


                    // GetQuotaSub also takes filterdefdistype and the same temp table script and
                    // name.
                    var newBill = da.GetQuotaSub(db, filterdefdistype, sbMainQuote, tempTable, new
                    {
                        user_id = self.Params.User_Id,
                    });

                    // Same grouping as the indent branch: zero lines are dropped and rows are
                    // folded on boxid, code and style_id. nums is summed and the other fields take
                    // their Max.
                    var billHeader = (from v in newBill where v.GetInt32("nums") != 0
                                      group v by new
                                      {
                                          boxid = v.GetValue("boxid"),
                                          code = v.GetValue("code"),
                                          style_id = v.GetValue("style_id"),
                                      }
                                          into g
                                          select new
                                         {
                                             sty_id = g.Max(p => p.GetValue("sty_id")),
                                             code = g.Max(p => p.GetValue("code")),
                                             boxid = "L" + g.Max(p => p.GetString("boxid").PadLeft(5, '0')),
                                             style_id = g.Max(p => p.GetValue("style_id")),
                                             nums = g.Sum(p => p.GetInt32("nums")),
                                             j_cost = g.Max(p => p.GetDecimal("j_cost")),
                                             j_price = g.Max(p => p.GetDecimal("j_price")),
                                             x_price = g.Max(p => p.GetDecimal("x_price")),
                                             discount = g.Max(p => p.GetDecimal("discount")),
                                             s_price = g.Max(p => p.GetDecimal("s_price")),
                                         }).ToArray();


                    #region 插入表头信息
                    var sbHeader = new StringBuilder();
                    foreach (var item in billHeader)
                    {
                        // As in the indent branch, the style row id is sty_id, and the item rows
                        // refer to it through style_code.
                        sbHeader.AppendLine(@"
                            INSERT INTO dbo.u_quotastyle(id, code, boxid, style_id, nums, j_cost, j_price, x_price, discount, s_price)
                            SELECT '" + item.sty_id + "' as id,'" + item.code + "' AS code,'" + item.boxid + "' AS boxid,'" + item.style_id + "' AS style_id,'" + item.nums + "' AS nums,'" + item.j_cost + "' AS j_cost,'" + item.j_price + "' AS j_price,'" + item.x_price + "' AS x_price,'" + item.discount + "' AS discount,'" + item.s_price + "' AS s_price");
                    }
                    // All style rows go to AddQuotaStyle in one call.
                    da.AddQuotaStyle(db, sbHeader.ToString());
                    #endregion
                    #region 插入表身信息

                    // Item rows are written for every loaded line, zero quantities included, and
                    // each gets a fresh id.
                    var sbBody = new StringBuilder();
                    foreach (var item in newBill)
                    {
                        sbBody.AppendLine(@"
                            INSERT INTO dbo.u_quotasub(id, code,style_code,clothing_id, nums, j_cost, j_price, x_price, discount, s_price)
                            SELECT '" + self.NewId + "' as id,'" + item.GetValue("code") + "' AS code,'" + item.GetValue("sty_id") + "' AS style_code,'" + item.GetValue("clothing_id") + "' AS clothing_id," + item.GetInt32("nums") + " AS nums," + item.GetDecimal("j_cost") + " AS j_cost," + item.GetDecimal("j_price") + " AS j_price," + item.GetDecimal("x_price") + " AS x_price," + item.GetDecimal("discount") + " AS discount," + item.GetDecimal("s_price") + " AS s_price");
                    }
                    da.AddQuotaSub(db, sbBody.ToString());

                    #endregion


                    // Each new quota bill is refreshed once here, whether or not the check step
                    // runs later.
                    var newid = da.GetNewId(db, tempTable);

                    foreach (var item in newid)
                    {

                        var id = item.GetString("new_id");
                        bbll.RefreshQuota(db, id);
                    }




                    //审核登账模块
                    if (self.Params.CheckParameter("filter_czquota_sure"))
                    {
                        // Only the ids returned by Check_MerchantAccount_Quota are repriced,
                        // checked and posted. Bills it does not return are left as created.
                        var plOutAutoChkSure = da.Check_MerchantAccount_Quota(db, tempTable);
                        foreach (var item in plOutAutoChkSure)
                        {
                            string issueId = item.GetString("id");

                            var sprp = new BLStylePriceRefreshPublic(self.Params);
                            // Prices are refreshed with template 1021001, and then RefreshQuota
                            // runs again so that any derived figures follow the new prices.
                            sprp.RefreshPricePublic(db, issueId, 1021001);
                            bbll.RefreshQuota(db, issueId);
                            // stockidnew is used only as the id of the linked sell bill created at
                            // the end of this loop.
                            var stockidnew = self.NewId;



                            #region 平台补货审核登账

                            //修改单据状态:审核
                            DbObject data0 = new DbObject();
                            // Same two-stage flow as in the indent branch. states is set to 1 and
                            // the bill is checked, then states is set to 2 and the bill is posted.
                            data0.Add("states", 1);
                            var bll0 = new BLFormStatesCheckCommon(self.Params);
                            bll0.CheckForm(db, EnumFormType.ReplenishQuota, data0);

                            //审核单据
                            DbObject mdChk = null;
                            // The status read happens before check_chksure, so the guards test the
                            // state from before that call.
                            mdChk = da.check_status(db, issueId);

                            DateTime chkDate = self.GetDate;
                            da.check_chksure(db, issueId);

                            if (mdChk == null)
                            {
                                // A missing or already checked bill throws, which skips the commit
                                // for the whole run.
                                throw new ResultException("此单不存在，不允许审核！");
                            }
                            if (mdChk.GetInt32("chk_sure") == 1)
                            {
                                throw new ResultException("此单据已审核，不允许再次审核！");
                            }
                            var bllSure = new BLFormSureDomain(self.Params, db);
                            // The check stage runs here. The post only goes ahead if a fresh read
                            // shows chk_sure set.
                            bllSure.ChkSureQuota(EnumFormSureType.ChkSure, issueId, chkDate, "智能配货自动审核");

                            //修改单据状态:登账
                            data0.Set("states", 2);
                            // The same data0 is reused with states 2 for the posting stage.
                            bll0.CheckForm(db, EnumFormType.ReplenishQuota, data0);

                            //审核登账
                            mdChk = da.check_status(db, issueId);
                            // Posting is refused if the bill is missing, already posted, or not
                            // yet checked.
                            if (mdChk == null)
                            {
                                throw new ResultException("此单不存在，不允许登账！");
                            }
                            if (mdChk.GetInt32("sure") == 1)
                            {
                                throw new ResultException("此单据已登账，不允许再次登账！");
                            }
                            if (mdChk.GetInt32("chk_sure") == 0)
                            {
                                throw new ResultException("此单据没有审核，不允许登账！");
                            }
                            var bllSure1 = new BLFormSureDomain(self.Params, db);
                            // The post uses the same date taken before the check.
                            bllSure1.ChkSureQuota(EnumFormSureType.AccSure, issueId, chkDate, "智能配货自动登账");

                            #endregion


                            //生成关联单据
                            if (self.Params.CheckParameter("filter_czquota") && self.Params.CheckParameter("filter_czquota_selltz"))
                            {
                                // filter_czquota is always true inside this branch, so
                                // filter_czquota_selltz alone decides whether SellRefQuota runs.
                                var bllF = new BLFromRefPubilc();
                                bllF.SellRefQuota(db, stockidnew, issueId, self);
                            }



                        }
                    }

                }


                // Reached only when neither branch threw. Both branches' bills, refreshes, checks
                // and posts are committed together.
                db.Commit();
            }
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal: a'b becomes
        /// a''b.
        /// </summary>
        private static string SqlText(string value)
        {
            // A null value stays null. When it is concatenated into the SQL it adds no characters,
            // so the literal written is ''.
            return value == null ? null : value.Replace("'", "''");
        }

    }
}
