/*
 * Serves the multi-style, multi-store reference allocation bill through API endpoints. Each
 * endpoint reads request values from self, does its data work through DASmartRefQuota and returns
 * a CloudDataEntity. A bill is created in SaveBill with states 0 (draft), and only in that state
 * are its detail rows in u_smart_ref_quotasub filled or changed, by Calc, AutoQuota or EditSub.
 * StatesEdit approves the bill and then posts it; posting turns the detail rows into one u_quota
 * allocation bill per demand bill (cz_id) and links each one back. SingleSure and UpdateSellInfo
 * then act on each generated bill through that link. GetCalcParams turns the bill's calc_params
 * JSON into the shared filter values, and getstates is the state guard used before most writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Domain.BusinessLogic.business;
using Cloud.Public.Domain.business;
using Cloud.Public.Entity;
using Cloud.Public.BusinessLogic.domain;
using Cloud.Public.BusinessLogic.archives;
using Cloud.Public.BusinessLogic.system;
using Cloud.DataService.BusinessLogic;
using Cloud.Public.DataAccess.system;
using BRARINO.SmartShop.DataAccess;

namespace BRARINO.SmartShop.BusinessLogic
{
    /// <summary>
    /// The public methods are exposed under their ApiAttr keys. Each opens its own DbBase from
    /// self, so a caller only supplies the bill id and the request fields the method reads.
    /// </summary>
    [ApiAttr("多款多店参照配货")]
    public class BLSmartRefQuota : BaseBusiness
    {
        #region 主页签

        /// <summary>
        /// 单据列表
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartrefquota.bills.get", "多款多店参照配货单据列表查询")]
        public CloudDataEntity GetBillListPager()
        {
            CloudDataEntity rs = new CloudDataEntity();
            DbPageTable pt = new DbPageTable();
            using (DbBase db = self.GetDbBase())
            {
                var da = new DASmartRefQuota();
                // Page index and size are read with ToInt32 and carried in DbPageTable. The full
                // request Params also go to GetBillsPager, and pt is reassigned from its result
                // because that result carries Data and RecordCount.
                pt.PageIndex = self.Get("pageindex").ToInt32();
                pt.PageSize = self.Get("pagesize").ToInt32();
                pt = da.GetBillsPager(db, pt, self.Params);
            }
            // Only the page rows and the total record count are returned, so the client pages by
            // RecordCount.
            rs.Data = JsonHelper.ModelTofastJSON<DbArray>(pt.Data);
            rs.RecordCount = pt.RecordCount;
            return rs;
        }

        /// <summary>
        /// 获取单据信息 
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartrefquota.bill.get", "多款多店参照配货单据查询")]
        public CloudDataEntity GetBillInfo()
        {
            CloudDataEntity rs = new CloudDataEntity();
            var id = self.GetDbObject.GetString("id");
            using (DbBase db = self.GetDbBase())
            {
                var da = new DASmartRefQuota();
                var mainobj = da.GetBillInfo(db, id);
                // The already loaded main row is passed in, so GetCalcParams skips its own
                // GetBillInfo read. It still opens a separate DbBase for itself.
                var calcobj = GetCalcParams(id, mainobj);   //计算参数
                DbObject d = new DbObject();
                d.Set("main", mainobj.ModelToJson());
                // The style-color list is queried with the bill's setdepot_id plus the d_types
                // list and begin and end dates parsed from calc_params. The list therefore follows
                // whatever parameters are stored on the bill at read time.
                d.Set("stylec", da.QueryStylec(db, id, mainobj.GetString("setdepot_id"), calcobj.GetString("d_types"), calcobj.GetString("calc_begdate"), calcobj.GetString("calc_enddate")).ModelToJson());
                rs.Data = d.ModelToJson(); ;
            }
            return rs;
        }

        /// <summary>
        /// 保存单据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartrefquota.bill.save", "多款多店参照配货单据保存")]
        public CloudDataEntity SaveBill()
        {
            CloudDataEntity rs = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                var da = new DASmartRefQuota();
                var dao = new DASystemFormBill();
                string id = string.Empty;
                string code = string.Empty;
                var obj = self.GetDbObject;
                id = obj.GetString("id");
                code = obj.GetString("code");
                var bill = obj.GetString("bill");
                var calc_params = obj.GetString("calc_params");
                var setdepot_id = obj.GetString("setdepot_id");
                var selltype = obj.GetString("selltype");
                var salestype = obj.GetString("salestype");
                var comment = obj.GetString("comment");

                // A non-empty id means an existing bill is being updated. getstates throws when
                // the bill does not exist, and any state above 0 is refused, so only drafts can be
                // edited.
                if (!string.IsNullOrEmpty(id))
                {
                    if (getstates("u_smart_ref_quota", id) > 0)
                    {
                        throw new Exception("非草稿状态的单不允许保存！");
                    }
                    // Only the editable header fields change. code keeps the value sent by the
                    // client and is echoed back unchanged.
                    da.UpdateBill(
                        db,
                        new
                        {
                            bill,
                            setdepot_id,
                            calc_params,
                            selltype,
                            salestype,
                            comment,
                        },
                        id);

                }
                else
                {
                    // For a new bill, the id comes from self.NewId and the bill number from
                    // DASystemFormBill.GetID for form type ef_u_smart_refquota, keyed by the
                    // current user and the new id.
                    id = self.NewId;
                    code = dao.GetID(db, EnumFormType.ef_u_smart_refquota, self.UserId, id);

                    // All status flags start at 0, so getstates reports the new bill as a draft
                    // and every guarded endpoint in this class accepts it.
                    var p = new
                    {
                        id,
                        states = 0,
                        sure = 0,
                        code,
                        bill,
                        setdepot_id,
                        calc_params,
                        selltype,
                        salestype,
                        crt_name = self.UserName,
                        crt_date = self.GetDate,
                        sure_sell = 0,
                        isref_set= 0,
                        comment,
                    };
                    da.SaveBill(db, p);
                }
                // The response always carries id and code, so a client that saved a new bill
                // receives the generated values.
                var o = new DbObject();
                o.Set("id", id);
                o.Set("code", code);

                rs.Data = o.ModelToJson();
            }
            return rs;
        }

        /// <summary>
        /// 计算数量
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartrefquota.bill.calc", "计算数据")]
        public CloudDataEntity Calc()
        {
            CloudDataEntity rs = new CloudDataEntity();
            var da = new DASmartRefQuota();
            var id = self.GetDbObject.GetString("id");
            self.CheckStringParams("id", id, true, MessageID.msg301);

            // The state check runs on a separate connection before the transaction opens, so a
            // missing or non-draft bill fails before any write happens.
            if (getstates("u_smart_ref_quota", id) > 0)
            {
                throw new Exception("非草稿状态的单不允许操作！");
            }

            // DbPower supplies its Database value to da.Calc together with the user id. Both
            // handles stay open for the whole transaction.
            using (DbPower power = self.GetDbPower())
            using (DbBase db = self.GetDbBase())
            {
                // Parameters are read before BeginTransaction. GetCalcParams opens its own
                // connection, so it sees only committed bill data.
                DbObject o = GetCalcParams(id);

                db.BeginTransaction();

                // Calc builds the detail from the issuing depot, then refresh runs its deletions
                // against the current parameters in the same transaction. Commit is reached only
                // when both steps finish without an exception.
                da.Calc(db, power.Database, self.UserId, id, o.GetString("setdepot_id"));
                refresh(db, da, id, o);

                db.Commit();
            }
            return rs;
        }
        /// <summary>
        /// Runs the four DelSub deletions for the bill: DelSub1 is given the issuing depot, DelSub2
        /// the d_types list, and DelSub3 and DelSub4 only the bill id. It writes through the
        /// caller's db and never begins or commits a transaction, so Calc and Refresh wrap it in
        /// theirs.
        /// </summary>
        private void refresh(DbFactory db, DASmartRefQuota da, string id,DbObject p)
        {
            da.DelSub1(db, id, p.GetString("setdepot_id"));
            da.DelSub2(db, id, p.GetString("d_types"));
            da.DelSub3(db, id);
            da.DelSub4(db, id);
        }

        /// <summary>
        /// 刷新本单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartrefquota.bill.refresh", "刷新本单数据")]
        public CloudDataEntity Refresh()
        {
            CloudDataEntity rs = new CloudDataEntity();
            var da = new DASmartRefQuota();
            var id = self.GetDbObject.GetString("id");
            self.CheckStringParams("id", id, true, MessageID.msg301);

            if (getstates("u_smart_ref_quota", id) > 0)
            {
                throw new Exception("非草稿状态的单不允许操作！");
            }

            // Same guard and parameter read as Calc, but nothing is recalculated. Only the four
            // deletions of refresh run, inside one transaction.
            using (DbBase db = self.GetDbBase())
            {
                DbObject o = GetCalcParams(id);

                db.BeginTransaction();

                refresh(db, da, id, o);

                db.Commit();
            }
            return rs;
        }

        /// <summary>
        /// 获取计算的参数包
        /// </summary>
        /// <param name="id"></param>
        /// <param name="mainobj"></param>
        /// <returns></returns>
        private DbObject GetCalcParams(string id, DbObject mainobj = null)
        {
            // Flattens the bill's calc_params JSON into one DbObject with the keys setdepot_id,
            // d_types, calc_begdate, calc_enddate, auto_sure, auto_sell and p1012. Every query in
            // this class and SingleSure read their filters from it. Example: p1003 and p1005 true
            // with the rest false gives d_types "(0,2)".
            using (DbBase db = self.GetDbBase())
            {
                var da = new DASmartRefQuota();
                // With mainobj given, that row is used as is; with null, the bill is loaded by id
                // on this method's connection.
                var obj = mainobj == null ? da.GetBillInfo(db, id) : mainobj;
                DbObject o = new DbObject();
                DbObject d = JsonHelper.JsonToModel<DbObject>(obj.GetString("calc_params"));
                var p1003 = d.GetBoolean("p1003");
                var p1004 = d.GetBoolean("p1004");
                var p1005 = d.GetBoolean("p1005");
                var p1006 = d.GetBoolean("p1006");
                var p1007 = d.GetBoolean("p1007");
                var p1008 = d.GetBoolean("p1008");
                var p1009 = d.GetBoolean("p1009");
                var p1012 = d.GetBoolean("p1012");
                // d_types is built as a parenthesized comma list. Each true flag among p1003 to
                // p1007 appends its code 0 to 4 followed by a comma.
                var d_types = "(";
                if (p1003)
                    d_types += "0,";
                if (p1004)
                    d_types += "1,";
                if (p1005)
                    d_types += "2,";
                if (p1006)
                    d_types += "3,";
                if (p1007)
                    d_types += "4,";
                // With no flag set, the list would be "()", so it falls back to "(999999)" and
                // always holds exactly one value.
                if (d_types.Equals("("))
                {
                    d_types = "(999999)";
                }
                else
                {
                    // Otherwise the trailing comma is cut off. "(0,2," has length 5, Substring(0,
                    // 4) gives "(0,2", and the closing parenthesis makes "(0,2)".
                    d_types = d_types.Substring(0, d_types.Length - 1) + ")";
                }

                // p1001 and p1002 are passed on as raw strings for the calculation begin and end
                // dates; nothing here parses or checks them.
                var calc_begdate = d.GetString("p1001");
                var calc_enddate = d.GetString("p1002");

                o.Set("setdepot_id", obj.GetString("setdepot_id"));
                o.Set("d_types", d_types);
                o.Set("calc_begdate", calc_begdate);
                o.Set("calc_enddate", calc_enddate);

                // p1008 and p1009 are renamed auto_sure and auto_sell. SingleSure checks
                // auto_sure, and StatesEdit returns auto_sell to the client after posting.
                o.Set("auto_sure", p1008);
                o.Set("auto_sell", p1009);

                // p1012 keeps its own name. SingleSure uses it to decide whether GetStyleQuotadp
                // runs and the refreshes are repeated.
                o.Set("p1012", p1012);
                return o;
            }
        }

        /// <summary>
        /// 获取款色的需求单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartrefquota.indentbills.get", "多款多店参照配货单 获取款色的需求单")]
        public CloudDataEntity GetIndentBills()
        {
            CloudDataEntity rs = new CloudDataEntity();
            var id = self.GetDbObject.GetString("id");
            var style_id = self.GetDbObject.GetString("style_id");
            var color_id = self.GetDbObject.GetString("color_id");
            self.CheckStringParams("id", id, true, MessageID.msg301);
            self.CheckStringParams("style_id", style_id, true, MessageID.msg301);
            self.CheckStringParams("color_id", color_id, true, MessageID.msg301);

            using (DbBase db = self.GetDbBase())
            {
                var da = new DASmartRefQuota();

                // Demand bills for one style and color are filtered with the same depot, d_types
                // and date range as the main style-color list, so the two views use the same
                // parameters.
                var calcobj = GetCalcParams(id);

                var d = da.GetIndentBills(db, id, calcobj.GetString("setdepot_id"), calcobj.GetString("d_types"), calcobj.GetString("calc_begdate"),
                    calcobj.GetString("calc_enddate"), style_id, color_id);
                rs.Data = d.ModelToJson(); ;
            }
            return rs;
        }

        /// <summary>
        /// 查询颜色尺码需求信息
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartrefquota.cs2.get", "多款多店参照配货单据颜色尺码数量信息查询")]
        public CloudDataEntity QueryStyleCS2()
        {
            CloudDataEntity rs = new CloudDataEntity();
            var id = self.GetDbObject.GetString("id");
            var style_id = self.GetDbObject.GetString("style_id");
            var color_id = self.GetDbObject.GetString("color_id");
            self.CheckStringParams("id", id, true, MessageID.msg301);
            self.CheckStringParams("style_id", style_id, true, MessageID.msg301);
            self.CheckStringParams("color_id", color_id, true, MessageID.msg301);

            using (DbBase db = self.GetDbBase())
            {
                var da = new DASmartRefQuota();

                var calcobj = GetCalcParams(id);

                DbObject d = new DbObject();
                // The style's sizes and clothing items are returned next to datas2. datas2 holds
                // the color-size quantities queried with the bill's calc parameters for this style
                // and color.
                var sizes = da.GetStyleSizes(db, style_id);
                var clothings = da.GetStyleClothings(db, style_id);
                d.Set("sizes", sizes.ModelToJson());
                d.Set("clothings", clothings.ModelToJson());
                d.Set("datas2", da.QueryStyleCS2(db, id, calcobj.GetString("setdepot_id"), calcobj.GetString("d_types"), calcobj.GetString("calc_begdate"),
                    calcobj.GetString("calc_enddate"), style_id, color_id).ModelToJson());
                rs.Data = d.ModelToJson(); ;
            }
            return rs;
        }
        /// <summary>
        /// 查询颜色尺码需求信息
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartrefquota.cs3.get", "多款多店参照配货单据需求单的颜色尺码数量信息查询")]
        public CloudDataEntity QueryStyleCS3()
        {
            CloudDataEntity rs = new CloudDataEntity();
            var id = self.GetDbObject.GetString("id");
            var style_id = self.GetDbObject.GetString("style_id");
            var color_id = self.GetDbObject.GetString("color_id");
            var indent_id = self.GetDbObject.GetString("indent_id");
            var depot_id = self.GetDbObject.GetString("depot_id");
            var retail_begdate = self.GetDbObject.GetString("retail_begdate");
            var retail_enddate = self.GetDbObject.GetString("retail_enddate");
            // Unlike QueryStyleCS2, the receiving depot, demand bill and retail date range come
            // from the request, and all seven keys are required. Of the calc parameters only
            // setdepot_id is used.
            self.CheckStringParams("id", id, true, MessageID.msg301);
            self.CheckStringParams("style_id", style_id, true, MessageID.msg301);
            self.CheckStringParams("color_id", color_id, true, MessageID.msg301);
            self.CheckStringParams("indent_id", indent_id, true, MessageID.msg301);
            self.CheckStringParams("depot_id", depot_id, true, MessageID.msg301);
            self.CheckStringParams("retail_begdate", retail_begdate, true, MessageID.msg301);
            self.CheckStringParams("retail_enddate", retail_enddate, true, MessageID.msg301);

            using (DbBase db = self.GetDbBase())
            {
                var da = new DASmartRefQuota();

                var calcobj = GetCalcParams(id);

                DbObject d = new DbObject();
                var sizes = da.GetStyleSizes(db, style_id);
                var clothings = da.GetStyleClothings(db, style_id);
                d.Set("sizes", sizes.ModelToJson());
                d.Set("clothings", clothings.ModelToJson());
                // The retail dates sent by the client replace the calc_begdate and calc_enddate
                // stored on the bill for this query.
                d.Set("datas3", da.QueryStyleCS3(db, id, calcobj.GetString("setdepot_id"), depot_id,
                    style_id, color_id, indent_id, retail_begdate, retail_enddate).ModelToJson());
                rs.Data = d.ModelToJson(); ;
            }
            return rs;
        }

        /// <summary>
        /// 删除款色
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartrefquota.stylec.del", "删除款色明细")]
        public CloudDataEntity DelStylec()
        {
            CloudDataEntity rs = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                var da = new DASmartRefQuota();
                var id = self.GetDbObject.GetString("id");
                var stylec_id = self.GetDbObject.GetString("stylec_id");
                if (getstates("u_smart_ref_quota", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许删除！");
                }

                // Deletion runs in a transaction. A DelStylec result above zero commits; any other
                // result rolls back and throws "删除失败！".
                db.BeginTransaction();

                if (da.DelStylec(db, id, stylec_id) > 0)
                {
                    db.Commit();
                }
                else
                {
                    db.Rollback();
                    throw new Exception("删除失败！");
                }

            }
            return rs;
        }

        /// <summary>
        /// 删除收货地
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartrefquota.getdpts.del", "批量删除收货地")]
        public CloudDataEntity DelGetDpts()
        {
            CloudDataEntity rs = new CloudDataEntity();
            using (DbPower power = self.GetDbPower())
            using (DbBase db = self.GetDbBase())
            {
                var da = new DASmartRefQuota();
                var id = self.GetDbObject.GetString("id");
                if (getstates("u_smart_ref_quota", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许删除！");
                }
                // DelSelectDpts receives the bill id, the DbPower database and the user's id and
                // name; no transaction is opened around it here.
                da.DelSelectDpts(db, id, power.Database, self.UserId, self.UserName);
            }
            return rs;
        }

        /// <summary>
        /// 编辑明细
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartrefquota.sub.edit", "编辑配货数量")]
        public CloudDataEntity EditSub()
        {
            CloudDataEntity rs = new CloudDataEntity();
            var p = self.GetDbObject;
            var id = p.GetString("id");
            var style_code = p.GetString("style_code");
            var cz_id = p.GetString("cz_id");
            var setdepot_id = p.GetString("setdepot_id");
            var getdepot_id = p.GetString("getdepot_id");
            var clothing_id = p.GetString("clothing_id");
            // nums is the wanted quantity for one key made of demand bill, issuing depot,
            // receiving depot and clothing item. The stored row for that key is replaced, and 0
            // simply removes it.
            var nums = p.GetInt32("nums");
            self.CheckStringParams("id", id, true, MessageID.msg301);
            self.CheckStringParams("style_code", style_code, true, MessageID.msg301);
            self.CheckStringParams("cz_id", cz_id, true, MessageID.msg301);
            self.CheckStringParams("setdepot_id", setdepot_id, true, MessageID.msg301);
            self.CheckStringParams("getdepot_id", getdepot_id, true, MessageID.msg301);
            self.CheckStringParams("clothing_id", clothing_id, true, MessageID.msg301);
            if (getstates("u_smart_ref_quota", id) > 0)
            {
                throw new Exception("非草稿状态的单不允许操作！");
            }

            using (DbBase db = self.GetDbBase())
            {
                var da = new DASmartRefQuota();

                // A negative value is refused before any write. The currently stored quantity, or
                // "0" when none is stored, goes back in Data with Success false, so the caller
                // gets the old value back.
                if (nums < 0)
                {
                    var drsl = da.GetClothingDRSL(db, id, cz_id, setdepot_id, getdepot_id, clothing_id);
                    rs.Data = drsl == null ? "0" : drsl.GetString("nums");
                    rs.Success = false;
                    rs.MessageInfo = "不允许为负数！";
                    return rs;
                }

                // Delete and insert share one transaction so that either of the two checks below
                // can undo them.
                db.BeginTransaction();

                // Deleting first makes the insert act as an upsert for that key. With nums 0 no
                // new row is inserted.
                da.DelSub(db, id, cz_id, setdepot_id, getdepot_id, clothing_id);
                if (nums > 0)
                {
                    da.InsertSub(db, new
                    {
                        id = self.NewId,
                        code = id,
                        style_code,
                        cz_id,
                        setdepot_id,
                        getdepot_id,
                        clothing_id,
                        nums
                    });
                }

                // After the change, the total unallocated quantity for this demand bill and item
                // must be at least nums. Otherwise, or when no row comes back, the change is
                // rolled back. Example: unallocated 5 with nums 7 is refused, while nums 5 passes
                // this check.
                var wpsl = da.GetClothingWPSL(db, cz_id, clothing_id);  //总未配量
                if (wpsl == null || wpsl.GetInt32("nums") < nums)
                {
                    db.Rollback();
                    // The stored quantity is read after Rollback, so it returns the value as it
                    // was before this call.
                    var drsl = da.GetClothingDRSL(db, id, cz_id, setdepot_id, getdepot_id, clothing_id);
                    rs.Data = drsl == null ? "0" : drsl.GetString("nums");
                    rs.Success = false;
                    rs.MessageInfo = "输入的数量大于未配货数，不允许操作！";
                    return rs;
                }

                // Second check: the remaining allocatable quantity of the item at the issuing
                // depot for this bill must not drop below zero. Below zero rolls back with
                // "剩余可配不足！"; otherwise the change commits.
                var kdsl = da.GetClothingKDSL(db, id, setdepot_id, clothing_id);
                if (kdsl.GetInt32("nums") < 0)
                {
                    db.Rollback();
                    var drsl = da.GetClothingDRSL(db, id, cz_id, setdepot_id, getdepot_id, clothing_id);
                    rs.Data = drsl == null ? "0" : drsl.GetString("nums");
                    rs.Success = false;
                    rs.MessageInfo = "剩余可配不足！";
                }
                else
                {
                    // On success the kdsl row is returned, so the caller receives the remaining
                    // allocatable quantity after the edit.
                    db.Commit();
                    rs.Success = true;
                    rs.Data = kdsl.ModelToJson();
                }
            }
            return rs;
        }

        /// <summary>
        /// 删除单据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartrefquota.bill.del", "删除")]
        public CloudDataEntity DelBill()
        {
            CloudDataEntity rs = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DASmartRefQuota da = new DASmartRefQuota();
                var id = self.GetDbObject.GetString("id");
                if (getstates("u_smart_ref_quota", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许删除！");
                }

                // Deletion runs in a transaction after the draft check; DelBill is given only the
                // bill id.
                db.BeginTransaction();
                da.DelBill(db, id);
                db.Commit();
            }
            return rs;
        }

        #endregion

        #region 状态登账设置

        /// <summary>
        /// 登账审核
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartrefquota.states.edit", "审核登账")]
        public CloudDataEntity StatesEdit()
        {
            CloudDataEntity rs = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DASmartRefQuota da = new DASmartRefQuota();
                string id = self.GetDbObject.GetString("id");
                // typename selects the action. 审核 approves, 登账 posts, 反审核 withdraws approval and
                // 反登账 always throws. Any other value falls to default and then fails the ret check
                // below with "操作失败！".
                string typename = self.GetDbObject.GetString("typename");
                // date becomes chk_date for approval and posting; withdrawing approval uses
                // self.GetDate instead.
                DateTime date = self.GetDbObject.GetDateTime("date");
                DateTime comment = self.GetDbObject.GetDateTime("comment");
                // ret holds the result of da.Edit, and any branch that reaches the end with ret at
                // or below 0 throws.
                int ret = 0;
                DbArray ids = new DbArray();
                switch (typename)
                {
                    case "审核":
                        if (getstates("u_smart_ref_quota", id) > 0)
                            throw new Exception("非草稿状态的单不允许审核！");
                        // Approval needs a draft bill, at least one detail row, and no demand bill
                        // missing from the saved order. A missing order returns Success false with
                        // Data "0" and a message instead of throwing.
                        if (getsubscnt("u_smart_ref_quotasub", id) <= 0)
                            throw new Exception("没有明细，不允许操作！");
                        if (da.QueryIndentQuotaNoOrder(db, id).Count > 0)
                        {
                            rs.Success = false;
                            rs.Data = "0";
                            rs.MessageInfo = "请先设置配货单的审核登账顺序！";
                            return rs;
                        }
                        // Approval only changes flags: state_bill and sure_bill become 1,
                        // sure_sell becomes 0, and the checker name and date are recorded.
                        ret = da.Edit(
                            db,
                            new
                            {
                                state_bill = 1,
                                sure_bill = 1,
                                sure_sell = 0,
                                chk_name = self.UserName,
                                chk_date = date,
                            },
                            new { id });
                        break;
                    case "登账":
                        // Posting requires state 1, at least one detail row and a complete order.
                        // It then clears the bill's style-color rows and generates the allocation
                        // bills.
                        if (getstates("u_smart_ref_quota", id) != 1)
                            throw new Exception("非审核状态的单不允许登账！");
                        if (getsubscnt("u_smart_ref_quotasub", id) <= 0)
                            throw new Exception("没有明细，不允许操作！");
                        if (da.QueryIndentQuotaNoOrder(db, id).Count > 0)
                            throw new Exception("请先设置配货单的审核登账顺序！");
                        //清空款式明细
                        da.DelStylec(db, id);

                        var fbSv = new DASystemFormBill();
                        var dictPhs = new Dictionary<string, DbObject>();//配货单列表
                        var dictCzIdCode = new Dictionary<string, string>();
                        // The bill row supplies selltype, salestype and comment, which every
                        // generated allocation bill copies.
                        var DbObj_CalcParams = da.GetBillInfo(db, id);
                        //需求单-门店捡货
                        var subs = db.Query(@"
select a.*,
i.code as cz_code,
b.merchant_id as setmerchant_id,
c.merchant_id as getmerchant_id,
d.style_id
from u_smart_ref_quotasub a 
left join u_indent i on a.cz_id=i.id
left join b_depot b on a.setdepot_id=b.id
left join b_depot c on a.getdepot_id=c.id
left join b_clothing d on a.clothing_id=d.id
left join u_smart_ref_quotaorder o on (o.code=@code and o.cz_id=a.cz_id)
where a.code=@code and a.nums>0
order by o.showorder asc;
", new { code = id });
                        // Only the first row seen for each cz_id is kept. Its demand bill code,
                        // both depots and both merchants are packed into one string keyed by
                        // cz_id.
                        foreach (var _sub in subs)
                        {
                            string indentid = _sub.GetString("cz_id");
                            // Example: code A1, depots S and G, merchants M and N give
                            // "A1@S@G@M@N". The loop below splits this string back by index 0 to
                            // 4.
                            string _value = _sub.GetString("cz_code") + "@" + _sub.GetString("setdepot_id") + "@" + _sub.GetString("getdepot_id")
                                + "@" + _sub.GetString("setmerchant_id") + "@" + _sub.GetString("getmerchant_id");
                            if (!dictCzIdCode.ContainsKey(indentid))
                                dictCzIdCode.Add(indentid, _value);
                        }
                        // The transaction starts here, so headers, link rows, styles, detail rows
                        // and the state change commit together.
                        db.BeginTransaction();
                        var _setHeadSb = new StringBuilder();
                        // _setHeadSb holds one header insert and is executed once per demand bill.
                        // All style and detail inserts collect in _setHeadIndenConsumeSb and run
                        // as one batch after the loop.
                        var _setHeadIndenConsumeSb = new StringBuilder();
                        //生成配货单
                        foreach (var _item in dictCzIdCode)
                        {
                            // Each generated bill gets a fresh id, and GetID issues its bill
                            // number for form type ef_u_quota.
                            var _newId = self.NewId;
                            string indent_id = _item.Key, czcode = _item.Value.Split('@')[0], setdepot_id = _item.Value.Split('@')[1], getdepot_id = _item.Value.Split('@')[2],
                                setmerchant_id = _item.Value.Split('@')[3], getmerchant_id = _item.Value.Split('@')[4];
                            // d_type is 0 for every bill generated here.
                            int _d_type = 0;
                            //取出需求单下面的款式
                            var temp_subs = from m in subs.Where(m => m.GetString("cz_id") == indent_id && m.GetString("setdepot_id") == setdepot_id && m.GetString("getdepot_id") == getdepot_id) select m;
                            if (temp_subs == null || temp_subs.Count() < 0) continue;
                            // The distinct style ids fix the box numbering: each style's position
                            // in this list decides its box id.
                            var styles = temp_subs.Select(m => m.GetString("style_id")).ToList().Distinct().ToList();
                            if (styles == null || styles.Count() < 0) continue;
                            // ph records the bill's identifying values under its new id. Only the
                            // keys of dictPhs are returned after commit.
                            DbObject ph = new DbObject();
                            ph.Set("d_type", _d_type);
                            ph.Set("cz_id", indent_id);
                            ph.Set("cz_code", czcode);
                            ph.Set("setdepot_id", setdepot_id);
                            ph.Set("getdepot_id", getdepot_id);
                            ph.Set("setmerchant_id", setmerchant_id);
                            ph.Set("getmerchant_id", getmerchant_id);
                            dictPhs.Add(_newId, ph);
                            var _newbill = fbSv.GetID(db, EnumFormType.ef_u_quota, self.UserId, _newId);
                            _setHeadSb.Clear();
                            // Header row: state 0, bill pointing back to this reference bill's id,
                            // byref 1, and all three dates from self.GetDate. The creator,
                            // comment, selltype, salestype and cz fields are passed as parameters.
                            _setHeadSb.Append(string.Format(@"
insert into u_quota(id,states,code,bill,d_type,setmerchant_id,setdepot_id,depot_id,merchant_id,crdate,cr_date,cr_name,chk_date,chk_sure,chk_name,sure,set_date,comment,selltype,salestype,cz_id,cz_code,byref)
values('{0}',0,'{1}','{2}',{3},'{4}','{5}','{6}','{7}','{8}','{8}',@cr_name,'',0,'',0,'{8}',@comment,@selltype,@salestype,@cz_id,@cz_code,1);
", _newId, _newbill, id, _d_type, setmerchant_id, setdepot_id, getdepot_id, getmerchant_id, self.GetDate));
                            // createQuota runs the header text against db inside the open
                            // transaction, with the copied header values as parameters.
                            da.createQuota(db, _setHeadSb.ToString(), new
                            {
                                selltype = DbObj_CalcParams.GetValue("selltype"),
                                salestype = DbObj_CalcParams.GetValue("salestype"),
                                cz_id = indent_id,
                                cz_code = czcode,
                                cr_name = self.UserName,
                                comment = DbObj_CalcParams.GetString("comment") ?? "",
                            });

                            // InsertRef links the reference bill (code) to the new allocation bill
                            // (quota_id). SingleSure and UpdateSellInfo later update this link row
                            // by the same pair.
                            da.InsertRef(db, new
                            {
                                id = self.NewId,
                                code = id,
                                quota_id = _newId,
                            });

                            //生成配货单明细 款式
                            for (int i = 0; i < styles.Count(); i++)
                            {
                                //款式
                                var _styleid = styles[i];
                                // Each style gets a new u_quotastyle id, which its detail rows use
                                // as style_code, plus a box id from its 1-based position. The
                                // third style, with i = 2, gives "L00003".
                                var _iStyleId = self.NewId;
                                var _iBoxId = "L" + (i + 1).ToString().PadLeft(5, '0');
                                // Style prices are copied from b_style, with s_price set to
                                // x_price and discount set to 1.
                                _setHeadIndenConsumeSb.Append(string.Format(@"
insert into u_quotastyle(id,code,boxid,style_id,j_cost,j_price,x_price,s_price,discount)
select '{0}','{1}','{2}','{3}',a.j_cost,a.j_price,a.x_price,a.x_price,1 from b_style a where a.id='{3}';
", _iStyleId, _newId, _iBoxId, styles[i]));
                                //款式-颜色-尺寸明细
                                var iclothings = temp_subs.Where(m => m.GetString("style_id") == styles[i]);
                                // One u_quotasub row is written per detail row of the style,
                                // carrying its nums and the same b_style prices.
                                foreach (var _c in iclothings)
                                {
                                    var _iStyleCzId = self.NewId;
                                    _setHeadIndenConsumeSb.Append(string.Format(@"
insert into u_quotasub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,s_price,discount)
select '{0}','{1}','{2}','{3}',{4},a.j_cost,a.j_price,a.x_price,a.x_price,1 from b_style a where a.id='{5}';
", _iStyleCzId, _newId, _iStyleId, _c.GetString("clothing_id"), _c.GetInt32("nums"), styles[i]));
                                }
                            }

                        }
                        // The batch runs once for all generated bills. An empty parameter object
                        // is passed because the values are already formatted into the text.
                        da.createQuota(db, _setHeadIndenConsumeSb.ToString(), new { });
                        // Posting sets state_bill to 2 and sure_bill and sure_sell to 1 in the
                        // same transaction as the generated bills.
                        ret = da.Edit(
                            db,
                            new
                            {
                                state_bill = 2,
                                sure_bill = 1,
                                sure_sell = 1,
                                chk_name = self.UserName,
                                chk_date = date,
                            },
                            new { id });
                        db.Commit();

                        // The response holds the ids of the generated bills in ph_arr together
                        // with auto_sell from the calc parameters.
                        var results = new DbArray();
                        foreach (var _item in dictPhs)
                        {
                            results.Add(new DbObject("id", _item.Key));
                        }

                        var o = GetCalcParams(id);
                        var re = new DbObject();
                        re.Set("auto_sell", o.GetBoolean("auto_sell"));
                        re.Set("ph_arr", results.ModelToJson());
                        rs.Data = re.ModelToJson();
                        break;
                    case "反审核":
                        // Withdrawing approval works only from state 1 and resets all three flags
                        // to 0. A posted bill can't be reverted, because 反登账 always throws.
                        if (getstates("u_smart_ref_quota", id) != 1)
                            throw new Exception("非审核状态的单不允许反审核！");

                        ret = da.Edit(
                            db,
                            new
                            {
                                state_bill = 0,
                                sure_bill = 0,
                                sure_sell = 0,
                                chk_name = self.UserName,
                                chk_date = self.GetDate,
                            },
                            new { id });
                        break;
                    case "反登账":
                        throw new Exception("不允许反登账！");
                    default:
                        break;
                }
                if (ret <= 0)
                    throw new Exception("操作失败！");
            }
            return rs;
        }

        /// <summary>
        /// Finishes one generated allocation bill. It refreshes the bill's summary and prices, and
        /// with p1012 set it runs GetStyleQuotadp and repeats both refreshes. With auto_sure set,
        /// it checks the lock date, runs the GetQuota checks, and then calls ChkSure and Sure. Any
        /// exception is caught: Success becomes false and the message is stored in msg1 of the link
        /// row, so failures are reported per bill and the method returns normally.
        /// </summary>
        [ApiAttr("business.smartrefquota.single.sure", "单个审核登账")]
        public CloudDataEntity SingleSure()
        {
            CloudDataEntity rs = new CloudDataEntity();
            // billid is the reference bill and id the generated allocation bill. date is parsed
            // with Convert.ToDateTime and is used only in the lock-date check.
            string billid = self.Get("billid").Value;
            string id = self.Get("id").Value;
            DateTime date = Convert.ToDateTime(self.Get("date").Value);
            self.CheckStringParams("配货单id", id, true, MessageID.msg301);
            var da = new DASmartRefQuota();
            BLRefreshSummary rsmy = new BLRefreshSummary();
            DSQuota dsQdb = new DSQuota(self.Params);
            // Parameters come from the reference bill and are read before this method's connection
            // opens.
            var o = GetCalcParams(billid);
            using (var db = self.GetDbBase())
            {
                try
                {
                    rsmy.RefreshQuota(db, id);
                    BLStylePriceRefreshPublic blsr = new BLStylePriceRefreshPublic(self.Params);
                    blsr.RefreshPricePublic(db, id, 1021001);
                    // With p1012 set, GetStyleQuotadp runs on the bill, and then the summary and
                    // price refreshes run a second time.
                    if (o.GetBoolean("p1012"))
                    {
                        BLArchivesStyle bl = new BLArchivesStyle();
                        bl.GetStyleQuotadp(db, id, 1021001);
                        rsmy.RefreshQuota(db, id);
                        blsr.RefreshPricePublic(db, id, 1021001);
                    }
                    if (o.GetBoolean("auto_sure"))
                    {
                        BLFormCheckCommon bll = new BLFormCheckCommon(self.Params);
                        //校验锁账日期
                        bll.CheckLockzmDate(db, o.GetString("setdepot_id"), date);
                        // A non-zero tag from GetQuota aborts with the text from ConvertTag2Msg;
                        // tag 1, for example, gives "1可配库存不足".
                        FormCheckCommon fcc = bll.GetQuota(db, id);
                        if (fcc.tag != 0)
                            throw new Exception(ConvertTag2Msg(fcc.tag));

                        // ChkSure runs first and Sure second, both with the same date and note.
                        dsQdb.ChkSure(db, id, self.GetDate, "多款多店参照配货登账自动生成");
                        dsQdb.Sure(db, id, self.GetDate, "多款多店参照配货登账自动生成");

                        // On success the link row for this reference bill and allocation bill
                        // records the success message in msg1.
                        da.UpdateRef(db, new { msg1 = "自动登账成功" }, new { code = billid, quota_id = id });
                        rs.Success = true;
                    }
                    else
                    {
                        self.ShowRaiseMessage("没有设置自动登账！");
                    }
                }
                catch (Exception e)
                {
                    rs.Success = false;
                    // Writing the error message is guarded on its own, so a failure there is
                    // swallowed and rs still returns with Success false.
                    try
                    {
                        da.UpdateRef(db, new { msg1 = e.Message }, new { code = billid, quota_id = id });
                    }
                    catch
                    {

                    }
                }

            }

            return rs;
        }

        /// <summary>
        /// 更新扫描配货单-状态，捡货单号，提示消息
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartrefquota.sellinfo.update", "更新通知捡货信息")]
        public CloudDataEntity UpdateSellInfo()
        {
            CloudDataEntity rs = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                var da = new DASmartRefQuota();
                string id = self.GetDbObject.GetString("id");
                string quota_id = self.GetDbObject.GetString("quota_id");
                string sell_code = self.GetDbObject.GetString("sell_code");
                string msg1 = self.GetDbObject.GetString("msg1");
                // sell_code and msg1 are written to the link row matched by reference bill id and
                // allocation bill id; no state check applies here.
                da.UpdateRef(db, new { sell_code, msg1 }, new { code = id, quota_id });
            }
            return rs;
        }

        /// <summary>
        /// Maps a tag from the form checks to a message prefixed by its number. Values outside -1
        /// to 8 give "未知错误".
        /// </summary>
        private string ConvertTag2Msg(int tag)
        {
            string result = "未知错误";
            switch (tag)
            {
                case -1:
                    result = "-1异常";
                    break;
                case 0:
                    result = "0通过";
                    break;
                case 1:
                    result = "1可配库存不足";
                    break;
                case 2:
                    result = "2参照数量超出";
                    break;
                case 3:
                    result = "3装箱数量超出";
                    break;
                case 4:
                    result = "4可用余额不足";
                    break;
                case 5:
                    result = "5目前库存不足";
                    break;
                case 6:
                    result = "6目前余额不足";
                    break;
                case 7:
                    result = "7店铺已锁账";
                    break;
                case 8:
                    result = "8超出目标库存";
                    break;
            }
            return result;
        }
        #endregion

        #region 款色的配货数量修改
        /// <summary>
        /// 需求颜色智能配货
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartrefquota.autoquota.do", "自动配货")]
        public CloudDataEntity AutoQuota()
        {
            CloudDataEntity rs = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DASmartRefQuota da = new DASmartRefQuota();
                var id = self.GetDbObject.GetString("id");
                if (getstates("u_smart_ref_quota", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许操作！");
                }
                // Like approval, this needs a draft bill with every demand bill placed in the
                // saved order.
                if (da.QueryIndentQuotaNoOrder(db, id).Count > 0)
                    throw new Exception("请先设置配货单的审核登账顺序！");
                var p = GetCalcParams(id);
                var setdepot_id = p.GetString("setdepot_id");
                // d holds demand lines with xq_nums and yp_nums, and s holds the available p_num
                // per clothing item at the issuing depot. s is used up as lines are served, so the
                // row order of d decides which demand gets stock first.
                var d = da.GetIndentBillAutoQuota(db, id);
                var s = da.GetSetdepotStockAutoQuota(db, id, setdepot_id);
                StringBuilder sbSql = new StringBuilder();
                // The batch starts by clearing all detail rows of the bill, so the result replaces
                // earlier edits rather than adding to them.
                sbSql.Append(" delete from u_smart_ref_quotasub where code=@id;");
                //分配款色
                foreach (var item in d)
                {
                    int xqnums = item.GetInt32("xq_nums");
                    int ypnums = item.GetInt32("yp_nums");
                    // Unallocated quantity is demand minus already allocated; for example, 10 and
                    // 4 give 6. Zero or less skips the line.
                    int wpnums = xqnums - ypnums;

                    var czid = item.GetString("id");
                    var cloting_id = item.GetString("clothing_id");
                    var style_code = item.GetString("style_code");
                    var depot_id = item.GetString("depot_id");

                    // kpnums stays 0 when s has no row for the item, and kpobj is then a new
                    // object that is never read.
                    int kpnums = 0;//可配量
                    DbObject kpobj = new DbObject();
                    // The first stock row with the same clothing_id is used.
                    foreach (var _s in s)
                    {
                        if (_s.GetString("clothing_id") == cloting_id)
                        {
                            kpnums = _s.GetInt32("p_num");
                            kpobj = _s;
                            break;
                        }
                    }
                    if (wpnums > 0)
                    {
                        //有剩余可配
                        int sumnums = kpnums >= wpnums ? wpnums : kpnums;
                        // sumnums is the smaller of unallocated and available. 6 wanted with 4
                        // available gives 4 and leaves p_num at 0 for later lines. Only a positive
                        // amount writes a row.
                        if (sumnums > 0)
                        {
                            //配货给收货店铺
                            sbSql.Append(string.Format(@"
insert into u_smart_ref_quotasub(id,code,style_code,cz_id,setdepot_id,getdepot_id,clothing_id,nums)
values(dbo.func_newid(),@id,'{0}','{1}',@setdepot_id,'{2}','{3}',{4});
", style_code, czid, depot_id, cloting_id, sumnums));
                            // Lowering p_num on the shared stock row means later demand lines for
                            // the same item see only what is left.
                            kpobj.Set("p_num", kpnums - sumnums);//剩余可配量
                        }
                    }
                }
                // The delete and all inserts run as one batch in one transaction, with id and
                // setdepot_id bound as parameters.
                db.BeginTransaction();
                db.Execute(sbSql.ToString(), new { id, setdepot_id });
                db.Commit();
            }
            return rs;
        }

        /// <summary>
        /// 生成的配货单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartrefquota.quotas.get", "获取生成的配货单")]
        public CloudDataEntity GetQuotaBills()
        {
            CloudDataEntity rs = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DASmartRefQuota da = new DASmartRefQuota();
                var id = self.GetDbObject.GetString("id");
                // Reads the allocation bills recorded for this reference bill id.
                rs.Data = da.GetQuotaBills(db, id).ModelToJson();
            }
            return rs;
        }

        /// <summary>
        /// 获取生成的配货单款式
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartrefquota.quota.style.get", "获取生成的配货单款式")]
        public CloudDataEntity GetQuotaStyle()
        {
            CloudDataEntity rs = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DASmartRefQuota da = new DASmartRefQuota();
                var id = self.GetDbObject.GetString("id");
                rs.Data = da.GetQuotaStyle(db, id).ModelToJson();
            }
            return rs;
        }

        /// <summary>
        /// 获取生成的配货单款式明细
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartrefquota.quota.sub.get", "获取生成的配货单款式明细")]
        public CloudDataEntity GetQuotaSub()
        {
            CloudDataEntity rs = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DASmartRefQuota da = new DASmartRefQuota();
                var id = self.GetDbObject.GetString("id");
                var style_code = self.GetDbObject.GetString("style_code");
                var style_id = self.GetDbObject.GetString("style_id");
                // The style's sizes, colors and clothing items are returned together with the
                // detail rows of one style line (style_code) of the bill.
                var sizes = da.GetStyleSizes(db, style_id);
                var colors = da.GetStyleColors(db, style_id);
                var clothings = da.GetStyleClothings(db, style_id);
                var d = da.GetQuotaSub(db, id, style_code);
                DbObject o = new DbObject();
                o.Set("sizes", sizes.ModelToJson());
                o.Set("colors", colors.ModelToJson());
                o.Set("clothings", clothings.ModelToJson());
                o.Set("datas3", d.ModelToJson());
                rs.Data = o.ModelToJson();
            }
            return rs;
        }

        /// <summary>
        /// 删除单据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartrefquota.quota.bill.del", "删除配货单")]
        public CloudDataEntity DelQuota()
        {
            CloudDataEntity rs = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DASmartRefQuota da = new DASmartRefQuota();
                var id = self.GetDbObject.GetString("id");
                // The draft check reads u_quota, not the reference bill, so a generated bill can
                // be deleted while it is still in state 0.
                if (getstates("u_quota", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许删除！");
                }
                db.BeginTransaction();
                da.DelQuota(db, id);
                db.Commit();
            }
            return rs;
        }

        /// <summary>
        /// 修改配货单主属性
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartrefquota.quota.bill.edit", "修改配货单主属性")]
        public CloudDataEntity EditQuota()
        {
            CloudDataEntity rs = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DASmartRefQuota da = new DASmartRefQuota();
                var id = self.GetDbObject.GetString("id");
                var selltype = self.GetDbObject.GetString("selltype");
                var salestype = self.GetDbObject.GetString("salestype");
                var comment = self.GetDbObject.GetString("comment");
                if (getstates("u_quota", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许操作！");
                }
                // Header fields of a generated bill are updated directly, without a transaction.
                da.UpdateQuotaMain(db, new { selltype, salestype, comment }, id);
            }
            return rs;
        }

        /// <summary>
        /// 删除款式
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartrefquota.quota.style.del", "删除款式")]
        public CloudDataEntity DelQuotaStyle()
        {
            CloudDataEntity rs = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DASmartRefQuota da = new DASmartRefQuota();
                var id = self.GetDbObject.GetString("id");
                var style_code = self.GetDbObject.GetString("style_code");
                if (getstates("u_quota", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许删除！");
                }
                db.BeginTransaction();
                da.DelQuotaStyle(db, id, style_code);
                db.Commit();
            }
            return rs;
        }

        /// <summary>
        /// 修改款式折扣
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartrefquota.quota.styledis.edit", "修改款式折扣")]
        public CloudDataEntity EditStyleDis()
        {
            CloudDataEntity rs = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DASmartRefQuota da = new DASmartRefQuota();
                var id = self.GetDbObject.GetString("id");
                var style_code = self.GetDbObject.GetString("style_code");
                var discount = self.GetDbObject.GetDecimal("discount");
                // discount is required. The new sale price is discount times x_price; for example,
                // 0.8 on 200 gives 160.
                self.CheckDecimalParams("discount", discount, true, MessageID.msg301);
                if (getstates("u_quota", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许操作！");
                }
                // The style row is matched by its own id (style_code) and its detail rows by bill
                // and style_code. Both levels get the same discount and s_price.
                string sql = @"
update a 
set a.discount=@discount,
a.s_price=@discount*a.x_price
from u_quotastyle a 
where a.id=@style_code;

update a 
set a.discount=@discount,
a.s_price=@discount*a.x_price
from u_quotasub a 
where a.code=@id and a.style_code=@style_code;
";
                BLRefreshSummary bl = new BLRefreshSummary();
                db.BeginTransaction();
                db.Execute(sql, new { id, style_code, discount });
                // RefreshQuota runs inside the transaction, so the bill's summary is refreshed
                // from the new prices before commit.
                bl.RefreshQuota(db, id);
                db.Commit();
                // The header is read after commit and returned.
                rs.Data = da.GetQuotaBill(db, id).ModelToJson();
            }
            return rs;
        }

        /// <summary>
        /// 修改款式尺码
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartrefquota.quota.sub.edit", "修改明细")]
        public CloudDataEntity EditQuotaSub()
        {
            CloudDataEntity rs = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DASmartRefQuota da = new DASmartRefQuota();
                var id = self.GetDbObject.GetString("id");
                var style_code = self.GetDbObject.GetString("style_code");
                var clothing_id = self.GetDbObject.GetString("clothing_id");
                var nums = self.GetDbObject.GetInt32("nums");
                self.CheckIntParams("nums", nums, true, MessageID.msg301);
                // Zero is allowed and clears the cell; negative values throw before the state
                // check.
                if (nums < 0)
                    throw new Exception("数量不正确不允许操作！");
                if (getstates("u_quota", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许操作！");
                }
                string subsql = @"
delete from u_quotasub where code=@id and style_code=@style_code and clothing_id=@clothing_id;
";
                // The new detail row copies prices, discount and s_price from its u_quotastyle
                // row, so it matches any discount set by EditStyleDis.
                string addsql = @"
insert into u_quotasub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price)
select dbo.func_newid(),@id,@style_code,@clothing_id,@nums,b.j_cost,b.j_price,b.x_price, b.discount,b.s_price
from u_quotastyle b 
where b.id=@style_code;
";
                BLRefreshSummary bl = new BLRefreshSummary();
                db.BeginTransaction();
                // Delete, an optional insert and the summary refresh share one transaction; with
                // nums 0 the cell is left empty.
                db.Execute(subsql, new { id, style_code, clothing_id });

                if (nums > 0)
                {
                    db.Execute(addsql, new { id, style_code, clothing_id, nums });
                }
                bl.RefreshQuota(db, id);
                db.Commit();
                DbObject o = new DbObject();
                // The updated header and the single style row are both returned, so the caller can
                // redraw both levels.
                o.Set("main", da.GetQuotaBill(db, id).ModelToJson());
                o.Set("style", da.GetQuotaStyleSingle(db, style_code).ModelToJson());
                rs.Data = o.ModelToJson();
            }
            return rs;
        }

        /// <summary>
        /// 获取可配库存和单据数量有差异的数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartrefquota.pnumcheck.get", "获取可配库存和单据数量有差异的数据")]
        public CloudDataEntity GetPnumCY()
        {
            CloudDataEntity rs = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DASmartRefQuota da = new DASmartRefQuota();
                // str from the request is handed unchanged to ExquteQuery, and its rows are
                // returned.
                var str = self.GetDbObject.GetString("str");
                rs.Data = da.ExquteQuery(db, str).ModelToJson();
            }
            return rs;
        }

        #endregion

        #region 审核登账配货顺序设置
        //获取需求单配货顺序
        [ApiAttr("business.smartrefquota.setorder.get", "获取需求单配货顺序")]
        public CloudDataEntity GetIndentQuotaOrder()
        {
            CloudDataEntity rs = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                var id = self.GetDbObject.GetString("id");
                if (getstates("u_smart_ref_quota", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许操作！");
                }
                // Copies b_looksub entries with code '2007' into u_smart_dpt_level. The MERGE has
                // only a WHEN NOT MATCHED branch, so it inserts ids that are not there yet and
                // never changes existing rows, and showorder values already in the table stay as
                // they are.
                db.Execute(@"IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
SELECT a.id,a.lookid,a.name,a.showorder
INTO #temp_data
FROM dbo.b_looksub AS a
WHERE code = '2007'

MERGE dbo.u_smart_dpt_level AS aa
USING
(
	SELECT id,lookid,name,showorder 
    FROM #temp_data
) AS bb ON bb.id = aa.id
WHEN NOT MATCHED THEN INSERT(id,lookid,name,showorder)
VALUES(bb.id,bb.lookid,bb.name,bb.showorder);");
                DASmartRefQuota da = new DASmartRefQuota();
                var calcobj = GetCalcParams(id);   //计算参数

                // Demand bills are queried with the current calc parameters and then numbered 1 to
                // n in the returned order. That numbering overwrites any showorder the query
                // returned.
                var d = da.GetIndentQuota(db, id, calcobj.GetString("setdepot_id"), calcobj.GetString("d_types"), calcobj.GetString("calc_begdate"),
                    calcobj.GetString("calc_enddate"));
                for (int i = 0; i < d.Count; i++)
                {
                    d[i].Set("showorder", i + 1);
                }
                rs.Data = d.ModelToJson();
            }
            return rs;
        }
        //保存配货顺序
        [ApiAttr("business.smartrefquota.setorder.set", "保存需求单配货顺序")]
        public CloudDataEntity SaveOrder()
        {
            CloudDataEntity rs = new CloudDataEntity();
            using (var m = self.GetDbBase())
            {
                var id = self.GetDbObject.GetString("id");
                var arr = self.GetDbObject.GetString("arr").JsonToModel<DbArray>();
                if (getstates("u_smart_ref_quota", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许操作！");
                }
                DASmartRefQuota d = new DASmartRefQuota();
                // The saved order is replaced as a whole: old rows are deleted, and each array
                // entry is inserted with its index as showorder, so the first entry gets 0.
                // Posting sorts detail rows by this value.
                m.Execute(" delete from u_smart_ref_quotaorder where code=@id;", new { id });
                for (int i = 0; i < arr.Count; i++)
                {
                    m.Execute(@" 
insert into u_smart_ref_quotaorder(id,code,cz_id,showorder)
values(dbo.func_newid(),@id,@cz_id,@showorder);
", new { id, cz_id = arr[i].GetString("cz_id"), showorder = i });
                }
            }
            return rs;
        }

        //获取需求单配货顺序-明细数据
        [ApiAttr("business.smartrefquota.setorder.detail.get", "获取需求单配货顺序-明细数据")]
        public CloudDataEntity GetIndentQuotaOrderDetail()
        {
            CloudDataEntity rs = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                var id = self.GetDbObject.GetString("id");
                var cz_id = self.GetDbObject.GetString("cz_id");
                DASmartRefQuota da = new DASmartRefQuota();
                // Returns the detail of one demand bill (cz_id) within the reference bill, as
                // given by GetIndentQuotaDetail.
                var d = da.GetIndentQuotaDetail(db, id, cz_id);
                rs.Data = d.ModelToJson();
            }
            return rs;
        }

        /// <summary>
        /// 获取店铺等级数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartrefquota.level.rank.item.get", "获取需求单配货顺序-店铺等级数据")]
        public CloudDataEntity GetLevelRankInfo()
        {
            CloudDataEntity rs = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                var da = new DASmartRefQuota();
                var result = da.GetLevelRankInfo(db);
                rs.Data = result.ModelToJson();
            }
            return rs;
        }
        /// <summary>
        /// 保存店铺等级数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartrefquota.level.rank.item.edit", "修改需求单配货顺序-店铺等级数据")]
        public CloudDataEntity EditLevelRank()
        {
            CloudDataEntity rs = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                var id = self.Get("id").Value;
                var showorder = self.Get("showorder").ToInt32();
                var da = new DASmartRefQuota();
                // Updates showorder of one u_smart_dpt_level row by its id; the update is not
                // scoped to any bill and has no state check.
                db.Execute(@"UPDATE a SET a.showorder = @showorder FROM u_smart_dpt_level AS a WHERE a.id = @id",new { id, showorder});
            }
            return rs;
        }

        /// <summary>
        /// 删除配货顺序数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartrefquota.setorder.again", "重置需求单配货顺序")]
        public CloudDataEntity AgainLevelRank()
        {
            CloudDataEntity rs = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                var id = self.Get("id").Value;
                var da = new DASmartRefQuota();
                // Deletes every saved order row of the bill, without a state check.
                db.Execute(@"DELETE a FROM u_smart_ref_quotaorder AS a WHERE a.code = @id", new { id });
            }
            return rs;
        }
        #endregion

        /// <summary>
        /// Shared guard: reads the states column of the given table for id on its own connection.
        /// It throws "单据不存在！" when no row comes back, so callers also treat a missing bill as an
        /// error. Callers compare the result against 0 for draft or 1 for approved.
        /// </summary>
        private int getstates(string tablename, string id)
        {
            using (DbBase db = self.GetDbBase())
            {
                var da = new DASmartRefQuota();
                var res = da.GetBillStates(db, tablename, id);
                if (res == null)
                {
                    throw new Exception("单据不存在！");
                }
                return res.GetInt32("states");
            }
        }
        /// <summary>
        /// Counts the rows GetBillSubs returns for the given detail table and bill. Approval and
        /// posting both require the count to be above zero.
        /// </summary>
        private int getsubscnt(string tablename, string id)
        {
            using (DbBase db = self.GetDbBase())
            {
                var da = new DASmartRefQuota();
                var res = da.GetBillSubs(db, tablename, id);
                return res.Count;
            }
        }

    }
}
