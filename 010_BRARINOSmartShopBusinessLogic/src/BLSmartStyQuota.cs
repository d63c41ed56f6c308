/*
 * Handles the API calls of a multi-style, multi-store allocation bill: saving its header,
 * calculating and listing demand, editing or generating allocation lines, and turning them into
 * quota bills. GetCalcParams turns the bill's JSON calc_params into a shipping depot, a type list
 * and a date range, which the queries pass to DASmartStyQuota. Allocation lines in
 * u_smart_sty_quotasub are entered by hand in EditSub, generated from demand in AutoQuota, or
 * generated from store levels and size targets in AutoMove2. Auditing and posting need the right
 * state, at least one line and an empty result from QueryIndentQuotaNoOrder. Posting writes one
 * u_quota per shipping and receiving depot pair, which SingleSure then refreshes and may post.
 * State checks go through getstates, which opens its own connection and throws for an unknown id.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Cloud.DataService.BusinessLogic;
using Cloud.Domain.BusinessLogic.business;
using Cloud.Public;
using Cloud.Public.BusinessLogic.archives;
using Cloud.Public.BusinessLogic.domain;
using Cloud.Public.BusinessLogic.system;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Domain.business;
using Cloud.Public.Entity;
using BRARINO.SmartShop.DataAccess;
using System.Linq;

namespace BRARINO.SmartShop.BusinessLogic
{
    /// <summary>
    /// 多款多门店不同尺码发货
    /// </summary>
    [ApiAttr("多款多店按款配货")]
    public class BLSmartStyQuota : BaseBusiness
    {
        #region 公开方法
        /// <summary>
        /// 左侧单据列表和右侧单据信息
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartstyquota.bills.get", "多款多店按款配货单据列表查询")]
        public CloudDataEntity GetBillListPager()
        {
            // Paging values are read from the request and set on the table before the data-access
            // call. That call returns the table with Data and RecordCount filled, and both are
            // copied into the response.
            var entity = new CloudDataEntity();
            var table = new DbPageTable();
            using (var db = self.GetDbBase())
            {
                var da = new DASmartStyQuota();
                table.PageIndex = self.Get("pageindex").ToInt32();
                table.PageSize = self.Get("pagesize").ToInt32();
                table = da.GetBillsPager(db, table, self.Params);
            }
            entity.Data = JsonHelper.ModelTofastJSON(table.Data);
            entity.RecordCount = table.RecordCount;
            return entity;
        }

        /// <summary>
        /// 左侧数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartstyquota.bill.get", "多款多店按款配货单据查询")]
        public CloudDataEntity GetBillInfo()
        {
            var entity = new CloudDataEntity();
            var id = self.GetDbObject.GetString("id");//单据编号
            using (var db = self.GetDbBase())
            {
                var da = new DASmartStyQuota();
                //获取单据主信息
                var row = da.GetBillInfo(db, id);

                //获取款色数据
                var calc_params = GetCalcParams(id, row);
                // The main row is read first and handed to GetCalcParams so the bill row is not
                // loaded a second time. Its setdepot_id, the derived type list and the calculation
                // date range then filter the style-colour query.
                var styles = da.QueryStylec(db, id, row.GetString("setdepot_id"), calc_params.GetString("d_types"), calc_params.GetString("calc_begdate"), calc_params.GetString("calc_enddate"));

                var data = new DbObject();
                // Both parts are serialised to JSON text first and the wrapper is serialised
                // again, so the client receives main and stylec as nested JSON strings.
                data.Set("main", JsonHelper.ModelToJson(row));
                data.Set("stylec", JsonHelper.ModelToJson(styles));

                entity.Data = JsonHelper.ModelToJson(data);
            }
            return entity;
        }

        /// <summary>
        /// 左侧导入数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartstyquota.bill.save", "多款多店按款配货单据保存")]
        public CloudDataEntity SaveBill()
        {
            var entity = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var da = new DASmartStyQuota();
                var dasys = new DASystemFormBill();

                var id = string.Empty;
                var code = string.Empty;
                var obj = self.GetDbObject;
                id = obj.GetString("id");
                code = obj.GetString("code");
                var bill = obj.GetString("bill");//抬头数据
                var calc_params = obj.GetString("calc_params");//配置项数据
                var setdepot_id = obj.GetString("setdepot_id");//发货地编号
                var selltype = obj.GetString("selltype");//调拨类型
                var salestype = obj.GetString("salestype");//销售类型
                var comment = obj.GetString("comment");//备注

                // A non-empty id means an update, allowed only while getstates reports 0 (draft);
                // getstates throws if the id matches no bill. On update the code is not
                // regenerated, so the returned code is whatever the request sent.
                if (!string.IsNullOrEmpty(id))
                {
                    if (getstates("u_smart_sty_quota", id) > 0)
                        throw new Exception("非草稿状态的单不允许保存！");
                    //修改
                    da.UpdateBill(db, new { bill, setdepot_id, calc_params, selltype, salestype, comment }, id);
                }
                else
                {
                    //新增
                    id = self.NewId;
                    // A new bill gets a fresh id and a code from the numbering service for form
                    // type p2210. It starts in state 0 with byref, auto_sell and auto_sure all 0,
                    // and calc_params is stored as the raw JSON text from the request.
                    code = dasys.GetID(db, EnumFormType.p2210, self.UserId, id);
                    object o = new { id, states = 0, byref = 0, code, bill, setdepot_id, calc_params, selltype, salestype, crname = self.UserName, crdate = self.GetDate, auto_sell = 0, auto_sure = 0, comment };
                    da.SaveBill(db, o);
                }

                // id and code are returned so the client can keep working on a newly created bill
                // by its id.
                var returnobj = new DbObject();
                returnobj.Set("id", id);
                returnobj.Set("code", code);

                entity.Data = JsonHelper.ModelToJson(returnobj);
            }
            return entity;
        }

        [ApiAttr("business.smartstyquota.bill.calc", "计算数据")]
        /// <summary>
        /// 单据计算数据
        /// </summary>
        /// <returns></returns>
        public CloudDataEntity Calc()
        {
            var entity = new CloudDataEntity();
            var dastyquota = new DASmartStyQuota();
            var id = self.GetDbObject.GetString("id");//单据编号
            self.CheckStringParams("id", id);
            // The state check runs through getstates on a separate connection, before any
            // transaction is opened.
            if (getstates("u_smart_sty_quota", id) > 0)
                throw new Exception("非草稿状态的单不允许操作！");
            using (var dbpower = self.GetDbPower())
            {
                using (var dbbase = self.GetDbBase())
                {
                    // Parameters are read from the saved bill before BeginTransaction, through the
                    // connection GetCalcParams opens for itself.
                    var calcparams = GetCalcParams(id);
                    dbbase.BeginTransaction();
                    //每次计算都清空明细，重新计算，进行刷新
                    dastyquota.Calc(dbbase, dbpower.Database, self.UserId, id);//清空、插入款色
                    // The data layer first rebuilds the style-colour rows, using the power
                    // database name and the user id. refresh then deletes allocation quantities,
                    // suggested quantities and detail rows in that order. Commit runs only after
                    // both steps return.
                    refresh(dbbase, dastyquota, id, calcparams);
                    dbbase.Commit();
                }
            }
            return entity;
        }

        /// <summary>
        /// Shared by Calc and Refresh and run on the caller's connection and transaction. Only the
        /// allocation-quantity delete is narrowed by the shipping depot from the parameters; the
        /// other two deletes use just the bill id.
        /// </summary>
        private void refresh(DbFactory db, DASmartStyQuota da, string id, DbObject p)
        {
            da.DelSub1(db, id, p.GetString("setdepot_id"));//删除配货数量
            da.DelSub3(db, id);//删除建议配货数量
            da.DelSub2(db, id);//删除明细
        }

        /// <summary>
        /// 单据计算数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartstyquota.bill.refresh", "刷新本单数据")]
        public CloudDataEntity Refresh()
        {
            // Uses the same guard and transaction as Calc but does not rebuild the style-colour
            // rows, so only the allocation, suggestion and detail data are cleared.
            var entity = new CloudDataEntity();
            var dastyquota = new DASmartStyQuota();
            var id = self.GetDbObject.GetString("id");//单据编号
            self.CheckStringParams("id", id);
            if (getstates("u_smart_sty_quota", id) > 0)
                throw new Exception("非草稿状态的单不允许操作！");
            using (var dbbase = self.GetDbBase())
            {
                var calcparams = GetCalcParams(id);
                dbbase.BeginTransaction();
                refresh(dbbase, dastyquota, id, calcparams);
                dbbase.Commit();
            }
            return entity;
        }

        /// <summary>
        /// 获取计算参数
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        private DbObject GetCalcParams(string id, DbObject mainobj = null)
        {
            // Opens its own base connection even when mainobj is supplied. With mainobj null, the
            // bill row is loaded by id. The row's calc_params column holds a JSON object whose
            // p-keys become the flat values the queries need.
            using (var db = self.GetDbBase())
            {
                var dao = new DASmartStyQuota();
                var maindb = mainobj == null ? dao.GetBillInfo(db, id) : mainobj;

                //获取单据参数
                var calc_params = new DbObject();
                // p1003 to p1007 each add one numeric type, 0 to 4, to the type list. p1008 and
                // p1009 become auto_sure and auto_sell, and p1012 is passed on under its own name.
                var param = JsonHelper.JsonToModel<DbObject>(maindb.GetString("calc_params"));

                var d_type0 = param.GetBoolean("p1003");
                var d_type1 = param.GetBoolean("p1004");
                var d_type2 = param.GetBoolean("p1005");
                var d_type3 = param.GetBoolean("p1006");
                var d_type4 = param.GetBoolean("p1007");
                var auto_sure = param.GetBoolean("p1008");
                var auto_sell = param.GetBoolean("p1009");
                var p1012 = param.GetBoolean("p1012");

                // Builds a parenthesised list for the queries. Example: p1003 and p1005 true gives
                // "(0,2," and cutting the trailing comma gives "(0,2)". With no flag set, a fixed
                // single-value list is used, so the text is never the empty "()".
                var d_types = "(";
                if (d_type0) d_types += "0,";
                if (d_type1) d_types += "1,";
                if (d_type2) d_types += "2,";
                if (d_type3) d_types += "3,";
                if (d_type4) d_types += "4,";
                if (d_types.Equals("("))
                {
                    d_types = "(999999)";
                }
                else
                {
                    d_types = d_types.Substring(0, d_types.Length - 1) + ")";
                }

                // p1001 and p1002 are passed on unchanged as the start and end of the calculation
                // date range; they are neither parsed nor validated here.
                var calc_begdate = param.GetString("p1001");
                var calc_enddate = param.GetString("p1002");

                // setdepot_id comes from the bill row rather than from calc_params. This matters
                // when QueryStyleCS3 passes in a row it built from request fields.
                calc_params.Set("setdepot_id", maindb.GetString("setdepot_id"));
                calc_params.Set("d_types", d_types);
                calc_params.Set("calc_begdate", calc_begdate);
                calc_params.Set("calc_enddate", calc_enddate);
                calc_params.Set("auto_sure", auto_sure);
                calc_params.Set("auto_sell", auto_sell);
                calc_params.Set("p1012", p1012);

                return calc_params;
            }
        }

        /// <summary>
        /// 获取款色需求单数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartstyquota.indentbills.get", "多款多店按款配货单 获取款色的需求")]
        public CloudDataEntity GetIndentBills()
        {
            var entity = new CloudDataEntity();
            var id = self.GetDbObject.GetString("id");//单据编号
            var style_id = self.GetDbObject.GetString("style_id");
            var color_id = self.GetDbObject.GetString("color_id");
            var retail_begdate = self.GetDbObject.GetString("retail_begdate");
            var retail_enddate = self.GetDbObject.GetString("retail_enddate");
            // All five inputs are required. The retail date range comes from the request, while
            // the shipping depot, the type list and the calculation range come from the saved
            // bill.
            self.CheckStringParams("id", id);
            self.CheckStringParams("style_id", style_id);
            self.CheckStringParams("color_id", color_id);
            self.CheckStringParams("retail_begdate", retail_begdate);
            self.CheckStringParams("retail_enddate", retail_enddate);
            using (var db = self.GetDbBase())
            {
                var da = new DASmartStyQuota();
                var calcparams = GetCalcParams(id);
                var rows = da.GetIndentBills(db, id, calcparams.GetString("setdepot_id"), calcparams.GetString("d_types"), calcparams.GetString("calc_begdate"), calcparams.GetString("calc_enddate"), style_id, color_id, retail_begdate, retail_enddate);
                entity.Data = JsonHelper.ModelToJson(rows);
            }
            return entity;
        }

        /// <summary>
        /// 查询颜色尺码2
        /// </summary>
        /// <remarks>
        /// 右侧颜色尺码2
        /// </remarks>
        /// <returns></returns>
        [ApiAttr("business.smartstyquota.cs2.get", "多款多店按款配货单据颜色尺码数量信息查询")]
        public CloudDataEntity QueryStyleCS2()
        {
            var entity = new CloudDataEntity();
            var id = self.GetDbObject.GetString("id");//单据编号
            var style_id = self.GetDbObject.GetString("style_id");
            var color_id = self.GetDbObject.GetString("color_id");

            self.CheckStringParams("id", id);
            self.CheckStringParams("style_id", style_id);
            self.CheckStringParams("color_id", color_id);
            using (var db = self.GetDbBase())
            {
                var da = new DASmartStyQuota();
                var calcparams = GetCalcParams(id);
                var returnobject = new DbObject();

                // Sizes and clothing rows of the style are returned beside the quantities so the
                // client can lay out the colour-size grid. datas2 is limited by the bill's
                // shipping depot, types and calculation dates.
                var dbsizes = da.GetStyleSizes(db, style_id);
                var dbclothings = da.GetStyleClothings(db, style_id);
                var datas2 = da.QueryStyleCS2(db, id, calcparams.GetString("setdepot_id"), calcparams.GetString("d_types"), calcparams.GetString("calc_begdate"), calcparams.GetString("calc_enddate"), style_id, color_id);

                returnobject.Set("sizes", JsonHelper.ModelToJson(dbsizes));
                returnobject.Set("clothings", JsonHelper.ModelToJson(dbclothings));
                returnobject.Set("datas2", JsonHelper.ModelToJson(datas2));

                entity.Data = JsonHelper.ModelToJson(returnobject);
            }
            return entity;
        }

        /// <summary>
        /// 查询颜色尺码3(双击需求单)
        /// </summary>
        /// <remarks>
        /// 右侧颜色尺码3
        /// </remarks>
        /// <returns></returns>
        [ApiAttr("business.smartstyquota.cs3.get", "多款多店按款配货单据需求单的颜色尺码数量信息查询")]
        public CloudDataEntity QueryStyleCS3()
        {
            var entity = new CloudDataEntity();
            var id = self.GetDbObject.GetString("id");//单据编号
            var style_id = self.GetDbObject.GetString("style_id");
            var color_id = self.GetDbObject.GetString("color_id");
            var depot_id = self.GetDbObject.GetString("depot_id");

            var retail_begdate = self.GetDbObject.GetString("retail_begdate");
            var retail_enddate = self.GetDbObject.GetString("retail_enddate");

            self.CheckStringParams("id", id);
            self.CheckStringParams("style_id", style_id);
            self.CheckStringParams("color_id", color_id);
            self.CheckStringParams("depot_id", depot_id);
            self.CheckStringParams("retail_begdate", retail_begdate);
            self.CheckStringParams("retail_enddate", retail_enddate);
            using (var db = self.GetDbBase())
            {
                var da = new DASmartStyQuota();

                var paramsObject = new DbObject();

                //menuid为1024009时，带入计算参数
                var menuid = self.GetDbObject.GetString("menuid");
                // Only for this menu id are the settings taken from the request instead of the
                // saved bill. A main row is assembled from request fields and passed to
                // GetCalcParams, which reads setdepot_id and calc_params from it as it would from
                // the stored bill.
                if (menuid == "1024009")
                {
                    paramsObject.Add("setdepot_id", self.GetDbObject.GetString("setdepot_id"));
                    paramsObject.Add("depot_id", depot_id);
                    paramsObject.Add("menuid", menuid);
                    // The object named p1012 holds the whole settings set and is serialised to the
                    // JSON text GetCalcParams parses. p1008, p1009 and p1012 are fixed to false,
                    // so only the date range and the type flags from the request have an effect.
                    var p1012 = new DbObject();
                    p1012.Add("p1001", self.GetDbObject.GetString("p1001"));
                    p1012.Add("p1002", self.GetDbObject.GetString("p1002"));
                    p1012.Add("p1003", self.GetDbObject.GetBoolean("p1003"));
                    p1012.Add("p1004", self.GetDbObject.GetBoolean("p1004"));
                    p1012.Add("p1005", self.GetDbObject.GetBoolean("p1005"));
                    p1012.Add("p1006", self.GetDbObject.GetBoolean("p1006"));
                    p1012.Add("p1007", self.GetDbObject.GetBoolean("p1007"));
                    p1012.Add("p1008", false);
                    p1012.Add("p1009", false);
                    p1012.Add("p1012", false);
                    paramsObject.Add("calc_params", JsonHelper.ModelToJson(p1012));
                }
                else
                {
                    // With null, GetCalcParams loads the stored bill by id.
                    paramsObject = null;
                }

                var calcparams = GetCalcParams(id, paramsObject);
                var returnobject = new DbObject();

                var dbsizes = da.GetStyleSizes(db, style_id);
                var dbclothings = da.GetStyleClothings(db, style_id);
                // Two date ranges are passed: the retail range from the request and the
                // calculation range from the parameters.
                var datas3 = da.QueryStyleCS3(db, id, calcparams.GetString("setdepot_id"), depot_id, style_id, color_id, retail_begdate, retail_enddate, calcparams.GetString("calc_begdate"), calcparams.GetString("calc_enddate"), calcparams.GetString("d_types"));

                returnobject.Set("sizes", JsonHelper.ModelToJson(dbsizes));
                returnobject.Set("clothings", JsonHelper.ModelToJson(dbclothings));
                returnobject.Set("datas3", JsonHelper.ModelToJson(datas3));

                entity.Data = JsonHelper.ModelToJson(returnobject);
            }
            return entity;
        }

        /// <summary>
        /// HU00201:删除款色明细
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartstyquota.stylec.del", "删除款色明细")]
        public CloudDataEntity DelStylec()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                DASmartStyQuota da = new DASmartStyQuota();
                string id = self.GetDbObject.GetString("id");//单号
                string stylecid = self.GetDbObject.GetString("stylec_id");//款色编号
                // The transaction commits only if the data layer reports at least one deleted row.
                // Zero rows, for example for an unknown stylec_id, roll back and are reported as a
                // failed delete.
                if (getstates("u_smart_sty_quota", id) > 0)
                    throw new Exception("非草稿状态的单不允许删除！");

                db.BeginTransaction();
                if (da.DelStylec(db, id, stylecid) > 0)
                    db.Commit();
                else
                {
                    db.Rollback();
                    throw new Exception("删除失败！");
                }
            }
            return entity;
        }

        /// <summary>
        /// 批量删除收货地
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartstyquota.getdpts.del", "批量删除收货地")]
        public CloudDataEntity DelGetDpts()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (var dbpower = self.GetDbPower())
            {
                using (var db = self.GetDbBase())
                {
                    var da = new DASmartStyQuota();
                    string id = self.GetDbObject.GetString("id");//单号
                    if (getstates("u_smart_sty_quota", id) > 0)
                        throw new Exception("非草稿状态的单不允许删除！");//检查状态   
                    // The data layer removes the selected receiving depots using the power
                    // database name and the user id and name. No transaction is opened here.
                    da.DelSelectDpts(db, id, dbpower.Database, self.UserId, self.UserName);
                }
            }
            return entity;
        }

        /// <summary>
        /// 修改配货数量
        /// </summary>
        /// <returns>
        /// 1.ajax返回标记
        /// </returns>
        [ApiAttr("business.smartstyquota.sub.edit", "编辑配货数量")]
        public CloudDataEntity EditSub()
        {
            CloudDataEntity entity = new CloudDataEntity();
            var obj = self.GetDbObject;
            var id = obj.GetString("id");
            var style_code = obj.GetString("style_code");
            var setdepot_id = obj.GetString("setdepot_id");
            var getdepot_id = obj.GetString("getdepot_id");
            var clothing_id = obj.GetString("clothing_id");
            // nums is the quantity for one shipping depot, receiving depot and clothing item. Zero
            // removes the line and a positive value replaces it.
            var nums = obj.GetInt32("nums");

            self.CheckStringParams("id", id);
            self.CheckStringParams("style_code", style_code);
            self.CheckStringParams("setdepot_id", setdepot_id);
            self.CheckStringParams("getdepot_id", getdepot_id);
            self.CheckStringParams("clothing_id", clothing_id);

            if (getstates("u_smart_sty_quota", id) > 0)
                throw new Exception("非草稿状态的单不允许操作！");
            using (var db = self.GetDbBase())
            {
                var da = new DASmartStyQuota();
                // A negative entry is refused before any data changes. Data carries the quantity
                // currently saved for that line, or "0" when there is none, so the client can
                // restore the cell.
                if (nums < 0)
                {
                    var tcnt = da.GetClothingDRSL(db, id, setdepot_id, getdepot_id, clothing_id);
                    entity.Data = (tcnt == null ? "0" : tcnt.GetString("nums"));
                    entity.Success = false;
                    entity.MessageInfo = "不允许为负数！";
                    return entity;
                }

                // Delete-then-insert replaces the line instead of adding to it; with nums 0 only
                // the delete runs.
                db.BeginTransaction();
                //先删除再插入
                da.DelSub(db, id, setdepot_id, getdepot_id, clothing_id);
                if (nums > 0)
                    da.InsertSub(db, new { newid = self.NewId, id, style_code, setdepot_id, getdepot_id, clothing_id, nums });
                //更新款色-尺码明细中配货数量和未配数量
                var r2 = da.GetClothingKDSL(db, id, setdepot_id, clothing_id);
                // The remaining quantity for the clothing item at the shipping depot is read
                // inside the same transaction, so it already counts the new line. Example: 10
                // available, 7 allocated to other stores and 5 entered gives -2, so the edit is
                // rolled back.
                if (r2.GetInt32("nums") < 0)
                {
                    db.Rollback();
                    // This is read after the rollback, so the returned value is the quantity
                    // before this edit.
                    var scnt = da.GetClothingDRSL(db, id, setdepot_id, getdepot_id, clothing_id);
                    entity.Data = (scnt == null ? "0" : scnt.GetString("nums"));
                    entity.Success = false;
                    entity.MessageInfo = "剩余可配不足！";
                }
                else
                {
                    // On success the remaining-quantity row is returned so the client can update
                    // its display.
                    db.Commit();
                    entity.Success = true;
                    entity.Data = JsonHelper.ModelToJson(r2);
                }
            }
            return entity;
        }

        /// <summary>
        /// 单据删除
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartstyquota.bill.del", "删除")]
        public CloudDataEntity DelBill()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var da = new DASmartStyQuota();
                string id = self.GetDbObject.GetString("id");
                if (getstates("u_smart_sty_quota", id) > 0)
                    throw new Exception("非草稿状态的单不允许删除！");
                // Only draft bills reach this point; the data layer's delete runs inside one
                // transaction.
                db.BeginTransaction();
                da.DelBill(db, id);
                db.Commit();
            }
            return entity;
        }

        /// <summary>
        /// 审核、登账、反审核、反登账公共  用于窗体：u_smart_sty_quota
        /// </summary>
        /// <returns>
        /// 1.ajax返回标记
        /// </returns>
        /// <remarks>
        /// 操作成功：前台关闭窗口，刷新查询
        /// 操作失败：报错
        /// 
        /// list[0]：id
        /// ls_type:=list[1]：typename
        /// list[2]:date
        /// list[3]:comment
        /// </remarks> 
        [ApiAttr("business.smartstyquota.states.edit", "审核登账")]
        public CloudDataEntity StatesEdit()
        {
            var entity = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var da = new DASmartStyQuota();
                var id = self.GetDbObject.GetString("id");//单据编号
                var typename = self.GetDbObject.GetString("typename");//命令类型
                var date = self.GetDbObject.GetDateTime("date");//日期
                var comment = self.GetDbObject.GetDateTime("comment");
                // returntag holds the rows affected by the status update. Any branch that leaves
                // it at 0 or below ends in the generic failure exception after the switch,
                // including an unrecognised typename through the default case.
                int returntag = 0;
                var id_arr = new DbArray();
                switch (typename)
                {
                    case "审核":
                        #region 审核
                        // Audit needs a draft bill, at least one allocation line and an empty
                        // result from QueryIndentQuotaNoOrder. That last condition is reported as
                        // Success false with a message rather than thrown.
                        if (getstates("u_smart_sty_quota", id) > 0) throw new Exception("非草稿状态的单不允许审核！");
                        if (getsubscnt("u_smart_sty_quotasub", id) <= 0) throw new Exception("没有明细，不允许操作！");
                        if (da.QueryIndentQuotaNoOrder(db, id).Count > 0)
                        {
                            entity.Success = false;
                            entity.Data = "0";
                            entity.MessageInfo = "请先设置配货单的审核登账顺序！";
                            return entity;
                        }
                        // Audit sets chk_sure and sure to 1 with btype 0, recording the user and
                        // the date sent in the request.
                        returntag = da.Edit(db, new { chk_sure = 1, sure = 1, btype = 0, chk_name = self.UserName, chk_date = date }, new { id });
                        break;
                    #endregion
                    case "登账":
                        #region 登账
                        // Posting needs state 1 (audited) and repeats the line and order checks;
                        // here the order condition throws.
                        if (getstates("u_smart_sty_quota", id) != 1) throw new Exception("非审核状态的单不允许登账！");
                        if (getsubscnt("u_smart_sty_quotasub", id) <= 0) throw new Exception("没有明细，不允许操作！");
                        if (da.QueryIndentQuotaNoOrder(db, id).Count > 0) throw new Exception("请先设置配货单的审核登账顺序！");

                        // The intermediate style-colour data is cleared before the allocation
                        // lines are turned into quota bills; this runs before the transaction
                        // begins.
                        da.DelStylec(db, id);//清空中间表数据

                        //获取各种参数
                        var bldoc = new DASystemFormBill();
                        var dic = new Dictionary<string, DbObject>();
                        var dic2 = new Dictionary<string, string>();
                        var diaobomainobj = da.GetBillInfo(db, id);

                        // Only lines with a positive quantity are read. Each is joined to the
                        // merchants of its shipping and receiving depots and to the style of its
                        // clothing item, and sorted by the saved showorder of its depot pair.
                        var dbarray = db.Query(@"
select a.*,
b.merchant_id as setmerchant_id,
c.merchant_id as getmerchant_id,
d.style_id
from u_smart_sty_quotasub a
left join b_depot b on a.setdepot_id=b.id
left join b_depot c on a.getdepot_id=c.id
left join b_clothing d on a.clothing_id=d.id
left join u_smart_sty_quotaorder o on (o.code=@code and o.setdepot_id=a.setdepot_id and o.getdepot_id=a.getdepot_id)
where a.code=@code and a.nums>0
order by o.showorder asc;
", new { code = id });
                        // Groups the lines by depot pair. The key joins the shipping and receiving
                        // depot ids with '@', and the value joins their merchant ids the same way.
                        // Only the first row of each pair adds an entry.
                        foreach (DbObject row in dbarray)
                        {
                            var oout = row.GetString("setdepot_id") + "@" +
                                row.GetString("getdepot_id");

                            var oin = row.GetString("setmerchant_id") + "@" +
                                row.GetString("getmerchant_id");

                            if (!dic2.ContainsKey(oout))
                                dic2.Add(oout, oin);
                        }
                        // The transaction starts after the reads. All quota headers, reference
                        // rows and detail rows are written before Commit.
                        db.BeginTransaction();
                        //生成配货单并串联配货来源
                        var sb = new StringBuilder();
                        var sb1 = new StringBuilder();
                        foreach (var items in dic2)
                        {
                            //1.插入配货单
                            var quota_id = self.NewId;
                            // The key and value are split back on '@' into the four ids; this
                            // relies on the ids themselves containing no '@'.
                            var setdepot_id = items.Key.Split('@')[0];
                            var getdepot_id = items.Key.Split('@')[1];
                            var setmerchant_id = items.Value.Split('@')[0];
                            var getmerchant_id = items.Value.Split('@')[1];
                            var d_type = 0;//统一默认生成常规单

                            // filter keeps the lines of the current pair, and style_arr keeps
                            // their distinct styles, each of which becomes one style row in the
                            // new quota.
                            var filter = dbarray.Where(m => m.GetString("setdepot_id") == setdepot_id && m.GetString("getdepot_id") == getdepot_id);
                            if ((filter == null) || (filter.Count() < 0))
                                continue;
                            var style_arr = filter.Select(m => m.GetString("style_id")).ToList().Distinct().ToList();
                            if ((style_arr == null) || (style_arr.Count() < 0))
                                continue;
                            // dic records each new quota id with its header values; after commit
                            // its keys are returned to the client.
                            dic.Add(quota_id, new DbObject() {
                                {"d_type",d_type},
                                {"setdepot_id",setdepot_id},
                                {"getdepot_id",getdepot_id},
                                {"setmerchant_id",setmerchant_id},
                                {"getmerchant_id",getmerchant_id}
                            });
                            //生成单据
                            var quotaid = bldoc.GetID(db, EnumFormType.p1012, self.UserId, quota_id);
                            // The quota gets a code from the numbering service for form type
                            // p1012. The header copies selltype, salestype and comment from the
                            // allocation bill, stores the bill's code as bill, and uses the
                            // current date for the creation and set dates.
                            sb.Clear();
                            sb.Append(@"
insert into u_quota(id,states,code,bill,d_type,setmerchant_id,setdepot_id,depot_id,merchant_id,crdate,cr_date,cr_name,chk_date,chk_sure,chk_name,sure,set_date,comment,selltype,salestype,byref)
values(@quota_id,0,@quota_code,@bill,@d_type,@setmerchant_id,@setdepot_id,@depot_id,@merchant_id,@crdate,@crdate,@cr_name,'',0,'',0,@crdate,@comment,@selltype,@salestype,0);
");

                            // The header is written at once through createQuota, while the style
                            // and size inserts are only collected in sb1.
                            da.createQuota(db, sb.ToString(), new
                            {
                                selltype = diaobomainobj.GetValue("selltype"),
                                salestype = diaobomainobj.GetValue("salestype"),
                                comment = diaobomainobj.GetString("comment"),
                                quota_id,
                                quota_code = quotaid,
                                bill = diaobomainobj.GetString("code"),
                                d_type,
                                setmerchant_id,
                                setdepot_id,
                                depot_id = getdepot_id,
                                merchant_id = getmerchant_id,
                                crdate = self.GetDate.ToString(),
                                cr_name = self.UserName
                            });
                            //2.生成引用来源
                            da.InsertRef(db, new { newid = self.NewId, type = id, ref_id = quota_id });

                            // A reference row has just linked the allocation bill id (as type) to
                            // the new quota id. SingleSure and UpdateSellInfo later find that row
                            // by the same pair.
                            for (int i = 0; i < style_arr.Count; i++)
                            {
                                var style_id = style_arr[i];
                                var style_code_new = self.NewId; //款式编号
                                // Box ids number the styles within one quota from 1, padded to
                                // five digits: i 0 gives "L00001" and i 11 gives "L00012".
                                var boxid = "L" + (i + 1).ToString().PadLeft(5, '0');
                                // j_cost, j_price and x_price are copied from b_style, with
                                // s_price set equal to x_price and discount 1.
                                sb1.Append(string.Format(@"
insert into u_quotastyle(id,code,boxid,style_id,j_cost,j_price,x_price,s_price,discount)
select '{0}','{1}','{2}','{3}',a.j_cost,a.j_price,a.x_price,a.x_price,1 from b_style a where a.id='{3}';
", style_code_new, quota_id, boxid, style_arr[i]));

                                // Each line of this pair for the style becomes one u_quotasub row
                                // under the new style row, keeping its quantity and the style's
                                // prices.
                                var style_arr1 = filter.Where(m => m.GetString("style_id") == style_arr[i]);
                                foreach (var rows in style_arr1)
                                {
                                    var newsubid = self.NewId;
                                    sb1.Append(string.Format(@"
insert into u_quotasub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,s_price,discount)
select '{0}','{1}','{2}','{3}',{4},a.j_cost,a.j_price,a.x_price,a.x_price,1 from b_style a where a.id='{5}';
",
                                     newsubid, quota_id, style_code_new, rows.GetString("clothing_id"), rows.GetInt32("nums"), style_arr[i]));
                                }
                            }
                        }
                        //更新配货单的款色、尺码明细
                        da.createQuota(db, sb1.ToString(), new { });
                        // Once all collected style and size inserts have run as one batch, the
                        // allocation bill is marked with btype 2 and both confirmation flags set,
                        // using the request date.
                        returntag = da.Edit(db, new { btype = 2, chk_sure = 1, sure = 1, chk_name = self.UserName, chk_date = date }, new { id });
                        db.Commit();

                        //返回配货单id
                        var resDbarray = new DbArray();
                        foreach (var items in dic)
                        {
                            resDbarray.Add(new DbObject("id", items.Key));
                        }
                        // The response carries auto_sell from the bill's parameters and ph_arr,
                        // the ids of the quotas created by this posting.
                        var newmain = GetCalcParams(id);
                        var new_main = new DbObject();
                        new_main.Set("auto_sell", newmain.GetBoolean("auto_sell"));
                        new_main.Set("ph_arr", JsonHelper.ModelToJson(resDbarray));
                        entity.Data = JsonHelper.ModelToJson(new_main);
                        break;
                    #endregion
                    case "反审核":
                        #region 反审核
                        // Unaudit applies only in state 1 and resets both flags and btype to 0.
                        // The date stored is the current date, not the request date.
                        if (getstates("u_smart_sty_quota", id) != 1) throw new Exception("非审核状态的单不允许反审核！");
                        returntag = da.Edit(db, new { chk_sure = 0, sure = 0, btype = 0, chk_name = self.UserName, chk_date = self.GetDate }, new { id });
                        break;
                    #endregion
                    case "反登账":
                        #region 反登账
                        // Reversing a posting is always refused.
                        throw new Exception("不允许反登账！");
                    #endregion
                    default:
                        break;
                }
                if (returntag <= 0) throw new Exception("操作失败！");
            }
            return entity;
        }

        /// <summary>
        /// 单个调拨单 审核登账
        /// </summary>
        /// <returns></returns>
        /// <remarks>
        /// 操作成功：前台关闭窗口，刷新查询
        /// 操作失败：报错
        /// </remarks>
        [ApiAttr("business.smartstyquota.single.sure", "单个审核登账")]
        public CloudDataEntity SingleSure()
        {
            CloudDataEntity entity = new CloudDataEntity();
            // billid is the allocation bill and id is one of the quotas it generated. The date,
            // converted from request text, is used only for the lock check.
            string billid = self.Get("billid").Value;
            string id = self.Get("id").Value;
            DateTime date = Convert.ToDateTime(self.Get("date").Value);
            self.CheckStringParams("配货单id", id);
            var da = new DASmartStyQuota();
            BLRefreshSummary blrs = new BLRefreshSummary(); //刷新-临时汇总
            var dsquota = new DSQuota(self.Params);
            // Parameters are read from the allocation bill before the connection is opened.
            var main = GetCalcParams(billid);
            using (var db = self.GetDbBase())
            {
                try
                {
                    //1.刷新单据数据
                    //2.刷新价格
                    blrs.RefreshQuota(db, id);//刷新款色
                    // The quota's summary is refreshed first, then its prices; the numeric
                    // argument is passed unchanged to the price and discount routines.
                    BLStylePriceRefreshPublic blstylepricerefresh = new BLStylePriceRefreshPublic(self.Params);
                    blstylepricerefresh.RefreshPricePublic(db, id, 1021001);
                    //刷新款色折扣
                    if (main.GetBoolean("p1012"))
                    {
                        // With p1012 set, style discounts are applied, and then the summary and
                        // prices are refreshed again so they reflect those discounts.
                        BLArchivesStyle style = new BLArchivesStyle();
                        style.GetStyleQuotadp(db, id, 1021001);
                        blrs.RefreshQuota(db, id);//刷新款色
                        blstylepricerefresh.RefreshPricePublic(db, id, 1021001);
                    }

                    //3.自动登账
                    if (main.GetBoolean("auto_sure"))
                    {
                        //检验：是否真的过了锁账日期
                        var formblretailscng = new BLFormCheckCommon(self.Params);
                        // The lock check uses the shipping depot from the allocation bill's
                        // parameters.
                        formblretailscng.CheckLockzmDate(db, main.GetString("setdepot_id"), date);

                        //检验：调拨单数据
                        var checkdata = formblretailscng.GetQuota(db, id);
                        // A nonzero tag from the quota check stops posting. ConvertTag2Msg turns
                        // the tag into the exception text, which the catch below writes to the
                        // reference row.
                        if (checkdata.tag != 0)
                            throw new Exception(ConvertTag2Msg(checkdata.tag));
                        //4.生成调拨单
                        dsquota.ChkSure(db, id, this.self.GetDate, "多款多店按款配货登账自动生成");
                        dsquota.Sure(db, id, this.self.GetDate, "多款多店按款配货登账自动生成");

                        // On success, the reference row for this bill and quota gets a success
                        // comment.
                        da.UpdateRef(db, new { @comment = "自动登账成功" }, new { type = billid, id });
                        entity.Success = true;
                    }
                    else
                    {
                        self.ShowRaiseMessage("没有设置自动登账！");
                    }
                }
                catch (Exception ex)
                {
                    // Any failure sets Success false and stores the exception message in the
                    // reference row. If that update also fails, the failure is swallowed so the
                    // response still returns.
                    entity.Success = false;
                    try
                    {
                        da.UpdateRef(db, new { @comment = ex.Message }, new { type = billid, id });
                    }
                    catch { }
                }
            }
            return entity;
        }

        /// <summary>
        /// 更新通知捡货信息
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartstyquota.sellinfo.update", "更新通知捡货信息")]
        public CloudDataEntity UpdateSellInfo()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var da = new DASmartStyQuota();
                string billid = self.GetDbObject.GetString("id");
                string quota_id = self.GetDbObject.GetString("quota_id");
                string sell_code = self.GetDbObject.GetString("sell_code");
                string msg1 = self.GetDbObject.GetString("msg1");
                // Stores the pick notice code and message on the reference row for the allocation
                // bill and quota pair.
                da.UpdateRef(db, new { sell_code, @comment = msg1 }, new { type = billid, id = quota_id });
            }

            return entity;
        }

        private string ConvertTag2Msg(int tag)
        {
            // Maps a check tag from GetQuota to a message that keeps the number as a prefix.
            // Values outside -1 to 8 give a generic unknown-error message.
            switch (tag)
            {
                case -1: return "-1异常";
                case 0: return "0通过";
                case 1: return "1可配库存不足";
                case 2: return "2参照数量超出";
                case 3: return "3装箱数量超出";
                case 4: return "4可用余额不足";
                case 5: return "5目前库存不足";
                case 6: return "6目前余额不足";
                case 7: return "7店铺已锁账";
                case 8: return "8超出目标库存";
                default: return "未知错误";
            }
        }

        /// <summary>
        /// 一键按款配货
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartstyquota.autoquota.do", "自动配货")]
        public CloudDataEntity AutoQuota()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var da = new DASmartStyQuota();

                var id = self.GetDbObject.GetString("id");
                //校验状态
                if (getstates("u_smart_sty_quota", id) > 0)
                    throw new Exception("非草稿状态的单不允许操作！");

                //获取单据的优先级顺序 u_smart_sty_quotaorder（没有的话，返回错误）
                if (da.QueryIndentQuotaNoOrder(db, id).Count > 0)
                    throw new Exception("请先设置配货单的审核登账顺序！");

                //获取配置项数据
                var main = GetCalcParams(id);

                var setdepot_id = main.GetString("setdepot_id");

                // xq_arr holds demand rows per receiving depot and clothing item, where yp_nums is
                // subtracted from the demand xq_nums. yp_arr holds the shipping depot's stock per
                // clothing item in p_num.
                var xq_arr = da.GetIndentBillAutoQuota(db, id, setdepot_id, main.GetString("d_types"), main.GetString("calc_begdate"), main.GetString("calc_enddate"));//需求单
                var yp_arr = da.GetSetdepotStockAutoQuota(db, id, setdepot_id);//发货地设置库存
                //首先删除之前的一键配货数据，再根据参数重新生成
                StringBuilder sbNew = new StringBuilder();
                // The batch starts by deleting every line of the bill, so a rerun replaces earlier
                // allocations, including hand-edited ones, instead of adding to them.
                sbNew.Append(@" delete from u_smart_sty_quotasub where code=@id;");

                //插入一键配货数据
                foreach (var row in xq_arr)
                {
                    var xq_nums = row.GetInt32("xq_nums");
                    var yp_nums = row.GetInt32("yp_nums");
                    // Outstanding need is xq_nums minus yp_nums; a row with none produces no line.
                    var xq_nums2 = xq_nums - yp_nums;
                    var clothing_id = row.GetString("clothing_id");
                    var style_code = row.GetString("style_code");
                    var depot_id = row.GetString("depot_id");
                    //循环匹配款式样衣
                    var yp_nums2 = 0;//需要匹配的样衣数量
                    var rows1 = new DbObject();
                    // Takes the first stock row for the same clothing item. Without one, yp_nums2
                    // stays 0 and rows1 is an unattached object, so nothing is inserted.
                    foreach (DbObject rows2 in yp_arr)
                    {
                        if (rows2.GetString("clothing_id") == clothing_id)
                        {
                            yp_nums2 = rows2.GetInt32("p_num");
                            rows1 = rows2;
                            break;
                        }

                    }
                    if (xq_nums2 > 0)
                    {
                        // Allocates the smaller of need and remaining stock, then lowers p_num in
                        // the shared stock row so later demand rows compete for what is left.
                        // Example: with stock 5, store A needs 3 and gets 3, leaving 2; store B
                        // needs 4 and gets 2; a third store gets nothing. The order of xq_arr
                        // decides who is served first.
                        int tjnums = (yp_nums2 >= xq_nums2 ? xq_nums2 : yp_nums2);
                        if (tjnums > 0)
                        {
                            // Text values are embedded with their single quotes doubled, while the
                            // bill id and shipping depot go in as parameters.
                            sbNew.Append($@"
insert into u_smart_sty_quotasub(id,code,style_code,setdepot_id,getdepot_id,clothing_id,nums)
values(dbo.func_newid(),@id,'{style_code.Replace("'", "''")}',@setdepot_id,'{depot_id.Replace("'", "''")}','{clothing_id.Replace("'", "''")}',{tjnums});
");
                            rows1.Set("p_num", yp_nums2 - tjnums);
                        }
                    }
                }

                // The delete and all inserts run as one statement batch inside one transaction.
                db.BeginTransaction();
                db.Execute(sbNew.ToString(), new { id, setdepot_id });
                db.Commit();
            }
            return entity;
        }

        /// <summary>
        ///  获取配货单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartstyquota.quotas.get", "获取生成的配货单")]
        public CloudDataEntity GetQuotaBills()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var da = new DASmartStyQuota();
                var id = self.GetDbObject.GetString("id");
                entity.Data = JsonHelper.ModelToJson(da.GetQuotaBills(db, id));
            }
            return entity;
        }

        /// <summary>
        ///  获取配货单款式
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartstyquota.quota.style.get", "获取生成的配货单款式")]
        public CloudDataEntity GetQuotaStyle()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var da = new DASmartStyQuota();
                var id = self.GetDbObject.GetString("id");
                entity.Data = JsonHelper.ModelToJson(da.GetQuotaStyle(db, id));
            }
            return entity;
        }

        /// <summary>
        ///  获取配货单颜色尺码
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartstyquota.quota.sub.get", "获取生成的配货单款式明细")]
        public CloudDataEntity GetQuotaSub()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var da = new DASmartStyQuota();
                var id = self.GetDbObject.GetString("id");
                var style_code = self.GetDbObject.GetString("style_code");
                var style_id = self.GetDbObject.GetString("style_id");
                var dbsizes = da.GetStyleSizes(db, style_id);
                var dbcolors = da.GetStyleColors(db, style_id);
                var dbclothings = da.GetStyleClothings(db, style_id);
                var datas3 = da.GetQuotaSub(db, id, style_code);
                var returnobject = new DbObject();
                returnobject.Set("sizes", JsonHelper.ModelToJson(dbsizes));
                returnobject.Set("colors", JsonHelper.ModelToJson(dbcolors));
                returnobject.Set("clothings", JsonHelper.ModelToJson(dbclothings));
                returnobject.Set("datas3", JsonHelper.ModelToJson(datas3));
                entity.Data = JsonHelper.ModelToJson(returnobject);
            }
            return entity;
        }

        /// <summary>
        /// 删除配货单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartstyquota.quota.bill.del", "删除配货单")]
        public CloudDataEntity DelQuota()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var da = new DASmartStyQuota();
                var id = self.GetDbObject.GetString("id");
                // The quota endpoints check the state in u_quota rather than in the allocation
                // bill, so a generated quota can be edited only while it is a draft.
                if (getstates("u_quota", id) > 0)
                    throw new Exception("非草稿状态的单不允许删除！");
                db.BeginTransaction();
                da.DelQuota(db, id);
                db.Commit();
            }
            return entity;
        }

        /// <summary>
        /// 修改配货单主属性
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartstyquota.quota.bill.edit", "修改配货单主属性")]
        public CloudDataEntity EditQuota()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var da = new DASmartStyQuota();
                var id = self.GetDbObject.GetString("id");
                var selltype = self.GetDbObject.GetString("selltype");
                var salestype = self.GetDbObject.GetString("salestype");
                var comment = self.GetDbObject.GetString("comment");
                if (getstates("u_quota", id) > 0)
                    throw new Exception("非草稿状态的单不允许操作！");
                // Only selltype, salestype and comment change, and no transaction is opened.
                da.UpdateQuotaMain(db, new { selltype, salestype, comment }, id);
            }
            return entity;
        }

        /// <summary>
        /// 删除配货单款式
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartstyquota.quota.style.del", "删除款式")]
        public CloudDataEntity DelQuotaStyle()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var da = new DASmartStyQuota();
                var id = self.GetDbObject.GetString("id");
                var style_code = self.GetDbObject.GetString("style_code");
                if (getstates("u_quota", id) > 0)
                    throw new Exception("非草稿状态的单不允许删除！");
                db.BeginTransaction();
                da.DelQuotaStyle(db, id, style_code);
                db.Commit();
            }
            return entity;
        }

        /// <summary>
        /// 更改款式折扣
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartstyquota.quota.styledis.edit", "修改款式折扣")]
        public CloudDataEntity EditStyleDis()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var da = new DASmartStyQuota();
                var id = self.GetDbObject.GetString("id");
                var style_code = self.GetDbObject.GetString("style_code");
                var discount = self.GetDbObject.GetDecimal("discount");
                self.CheckDecimalParams("discount", discount);
                if (getstates("u_quota", id) > 0)
                    throw new Exception("非草稿状态的单不允许操作！");
                // Sets the discount on the style row, whose id is style_code, and on all of its
                // size rows, recalculating s_price from x_price. Example: discount 0.8 and x_price
                // 100 give 80.
                var sql = @"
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

                var blrs = new BLRefreshSummary(); //刷新-临时汇总
                db.BeginTransaction();
                db.Execute(sql, new { id, style_code, discount });

                //刷新临时汇总
                blrs.RefreshQuota(db, id);
                db.Commit();

                // The quota header is read after Commit, so the returned values include the
                // refreshed summary.
                entity.Data = JsonHelper.ModelToJson(da.GetQuotaBill(db, id));
            }
            return entity;
        }

        /// <summary>
        /// 修改配货单款式
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartstyquota.quota.sub.edit", "修改明细")]
        public CloudDataEntity EditQuotaSub()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var da = new DASmartStyQuota();
                var id = self.GetDbObject.GetString("id");
                var style_code = self.GetDbObject.GetString("style_code");
                var clothing_id = self.GetDbObject.GetString("clothing_id");
                var nums = self.GetDbObject.GetInt32("nums");
                // CheckIntParams runs first. Negative values are then rejected, and 0 only deletes
                // the size row.
                self.CheckIntParams("nums", nums);
                if (nums < 0) throw new Exception("数量不正确不允许操作！");
                if (getstates("u_quota", id) > 0)
                    throw new Exception("非草稿状态的单不允许操作！");
                var sql_del = @"
delete from u_quotasub where code=@id and style_code=@style_code and clothing_id=@clothing_id;
";
                // The new row copies cost, prices, discount and sale price from the quota's style
                // row, so a discount set earlier applies to newly added sizes.
                var sql_insert = @"
insert into u_quotasub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price)
select dbo.func_newid(),@code,@style_code,@clothing_id,@nums,b.j_cost,b.j_price,b.x_price, b.discount,b.s_price
from u_quotastyle b 
where b.id=@style_code;
";
                //插入配货明细表、刷新配货数量
                var blrs = new BLRefreshSummary(); //刷新-临时汇总

                db.BeginTransaction();
                db.Execute(sql_del, new { id, style_code, clothing_id });
                if (nums > 0)
                {
                    db.Execute(sql_insert, new { code = id, style_code, clothing_id, nums });
                }

                //刷新
                blrs.RefreshQuota(db, id);
                db.Commit();
                var retobj = new DbObject();
                // The header and the single style row are read after Commit and returned together.
                retobj.Set("main", JsonHelper.ModelToJson(da.GetQuotaBill(db, id)));
                retobj.Set("style", JsonHelper.ModelToJson(da.GetQuotaStyleSingle(db, style_code)));
                entity.Data = JsonHelper.ModelToJson(retobj);
            }
            return entity;
        }

        /// <summary>
        ///  获取可配库存和单据数量有差异的数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartstyquota.pnumcheck.get", "获取可配库存和单据数量有差异的数据")]
        public CloudDataEntity GetPnumCY()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var da = new DASmartStyQuota();
                var ScriptString = self.GetDbObject.GetString("str");
                entity.Data = JsonHelper.ModelToJson(da.ExquteQuery(db, ScriptString));
            }
            return entity;
        }

        /// <summary>
        ///  配货顺序设置-获取数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartstyquota.setorder.get", "获取需求单配货顺序")]
        public CloudDataEntity GetIndentQuotaOrder()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var id = self.GetDbObject.GetString("id");
                if (getstates("u_smart_sty_quota", id) > 0)
                    throw new Exception("非草稿状态的单不允许操作！");
                var da = new DASmartStyQuota();
                var calc_params = GetCalcParams(id);
                var rows = da.GetIndentQuota(db, id, calc_params.GetString("setdepot_id"), calc_params.GetString("d_types"), calc_params.GetString("calc_begdate"), calc_params.GetString("calc_enddate"));
                // showorder is set to 1, 2, 3 and so on, following the order of the rows the data
                // layer returns.
                for (int i = 0; i < rows.Count; i++)
                {
                    rows[i].Set("showorder", i + 1);
                }
                entity.Data = JsonHelper.ModelToJson(rows);
            }
            return entity;
        }

        /// <summary>
        ///  配货顺序设置-保存数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartstyquota.setorder.set", "保存需求单配货顺序")]
        public CloudDataEntity SaveOrder()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var id = self.GetDbObject.GetString("id");
                // arr is a JSON array of shipping and receiving depot pairs in the wanted order.
                var datas = JsonHelper.JsonToModel<DbArray>(self.GetDbObject.GetString("arr"));
                if (getstates("u_smart_sty_quota", id) > 0)
                    throw new Exception("非草稿状态的单不允许操作！");
                var da = new DASmartStyQuota();
                // All saved orders of the bill are removed and rewritten, each pair taking its
                // array position from 0 as showorder. The posting query sorts lines by these
                // values.
                db.Execute(" delete from u_smart_sty_quotaorder where code=@id;", new { id });
                for (int i = 0; i < datas.Count; i++)
                {
                    db.Execute(" \r\ninsert into u_smart_sty_quotaorder(id,code,setdepot_id,getdepot_id,showorder)\r\nvalues(dbo.func_newid(),@id,@setdepot_id,@getdepot_id,@showorder);\r\n",
                        new { id, setdepot_id = datas[i].GetString("setdepot_id"), getdepot_id = datas[i].GetString("getdepot_id"), showorder = i });
                }
            }
            return entity;
        }

        /// <summary>
        ///  配货顺序设置-获取颜色尺码数数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartstyquota.setorder.detail.get", "获取需求单配货顺序-明细数据")]
        public CloudDataEntity GetIndentQuotaOrderDetail()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var id = self.GetDbObject.GetString("id");
                var setdepot_id=self.GetDbObject.GetString("setdepot_id");
                var getdepot_id = self.GetDbObject.GetString("getdepot_id");
                var da = new DASmartStyQuota();
                // Returns the detail rows for one shipping and receiving depot pair; no state
                // check is made.
                var rows = da.GetIndentQuotaDetail(db, id, setdepot_id, getdepot_id);
                entity.Data = JsonHelper.ModelToJson(rows);
            }
            return entity;
        }

        /// <summary>
        ///  按款配货-获取配货方向
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartstyquota.dptsty.get", "按款配货-获取需要配货的店铺和款式")]
        public CloudDataEntity GetAutoInfo()
        {
            CloudDataEntity entity = new CloudDataEntity();
            string id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id);
            using (var db = self.GetDbBase())
            {
                var da = new DASmartStyQuota();
                var returnobject = new DbObject();
                // The bill's working data is refreshed for the user in the power database before
                // the stores and styles are read. Only the store count is returned, while the
                // styles are returned in full.
                da.RefreshBill(db, CloudHelper.PowerDB(), self.UserId, id);
                var depts = da.GetSelectdpts(db, CloudHelper.PowerDB(), self.UserId, self.UserName);
                var styles = da.GetSelectStyles(db, CloudHelper.PowerDB(), self.UserId, self.UserName);
                returnobject.Set("depot_nums", depts.Count);
                returnobject.Set("styles", JsonHelper.ModelToJson(styles));
                entity.Data = JsonHelper.ModelToJson(returnobject);
            }
            return entity;
        }

        /// <summary>
        ///  按款配货-一键配货
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartstyquota.automove.set", "按款配货-一键配货")]
        public CloudDataEntity AutoMove2()
        {
            CloudDataEntity entity = new CloudDataEntity();
            string id = self.Get("id").Value;
            string setdepot_id = self.Get("setdepot_id").Value;
            string setdepotname = self.Get("setdepotname").Value;
            string style_id = self.Get("style_id").Value;
            string color_id = self.Get("color_id").Value;
            string styleid = self.Get("styleid").Value;
            string stylename = self.Get("stylename").Value;
            string colorid = self.Get("colorid").Value;
            string colorname = self.Get("colorname").Value;
            // str1 lists store levels in allocation order and str2 lists size ids, both
            // comma-separated. str3 is a '|' list of levels that have their own per-size targets,
            // and str4 is the matching '|' list of comma-separated targets. str5 holds default
            // targets per size, and str6 the sizes whose shortage stops the run.
            string str1 = self.Get("str1").Value;
            string str2 = self.Get("str2").Value;
            string str3 = self.Get("str3").Value;
            string str4 = self.Get("str4").Value;
            string str5 = self.Get("str5").Value;
            var str6 = self.Get("str6").Value;
            self.CheckStringParams("单据编号", id);
            self.CheckStringParams("款式编号", style_id);
            self.CheckStringParams("分配顺序", str1);
            self.CheckStringParams("分配码数", str2);
            using (var db = self.GetDbBase())
            {
                var da = new DASmartStyQuota();
                StringBuilder sbm = new StringBuilder();
                // Each per-size target list is indexed in step with sizes, so it needs at least as
                // many entries as str2 has sizes.
                var sizes = new List<string>(str2.Split(','));
                var levels = new List<string>(str1.Split(','));
                var nums = new List<string>(str3.Split('|'));
                var numitems = new List<string>(str4.Split('|'));
                var maxnums = new List<string>(str5.Split(','));
                var noitems = new List<string>(str6.Split(','));

                //1.查询此款是否已无库存
                var chstyle = da.ChcekDM(db, setdepot_id, style_id, color_id, str2);
                // chstyle is the shipping depot's stock per size id for this style and colour. If
                // any size listed in str6 has no stock, the run stops before anything is deleted,
                // and only the message is returned.
                foreach (var items in sizes)
                {
                    if ((chstyle.GetInt32(items) <= 0) && (noitems.Contains(items)))
                    {
                        entity.MessageInfo = string.Format(@"
发货地【{0}】，款式【{1}】，颜色【{2}】，尺码【{3}】已无库存，不继续分配！", setdepotname, styleid, colorid, items);
                        return entity;
                    }
                }

                //2.获取当前款所有尺码的库存数量
                var dptstocks = da.GetDptStockInfo(db, id, style_id, color_id);

                //3.删除配货中间表
                db.Execute(@"delete a from u_smart_sty_quotasub a inner join b_clothing b(nolock) on a.clothing_id=b.id where a.code=@code and b.style_id=@style_id and b.color_id=@color_id;",
                    new { code = id, style_id, color_id });

                // Existing lines for this style and colour have just been removed, so each run
                // rebuilds them. The merge adds to a line with the same bill, style row, depots
                // and clothing item, or inserts a new one; for example, 2 merged onto an existing
                // 3 gives 5.
                var mergeSql = @"
MERGE INTO u_smart_sty_quotasub as t
using(
    select @code as code,b.id as style_code,@setdepot_id as setdepot_id,@getdepot_id as getdepot_id,a.id as clothing_id,@nums as nums
    from b_clothing a,u_smart_sty_quotastylec b
    where a.style_id=@style_id and a.color_id=@color_id and a.sizeid=@sizeid
    and b.code=@code and a.style_id=b.style_id and a.color_id=b.color_id
) as s
on(t.code=s.code and t.style_code=s.style_code and t.setdepot_id=s.setdepot_id and t.getdepot_id=s.getdepot_id and t.clothing_id=s.clothing_id)
when not matched then insert(id,code,style_code,setdepot_id,getdepot_id,clothing_id,nums)
values(dbo.func_newid(),s.code,s.style_code,s.setdepot_id,s.getdepot_id,s.clothing_id,s.nums)
when matched then update set t.nums=isnull(t.nums,0)+isnull(s.nums,0);
";

                for (int t = 0; t < levels.Count; t++)
                {

                    var level = levels[t];
                    // Stores are processed level by level in str1 order. A level that has its own
                    // entry in str3 uses that target list, and the others use str5.
                    var depots = dptstocks.Where(p => p.GetString("st_level") == level);
                    var timesizes = nums.Contains(level) ? GetPrioritySizeNums(nums, numitems, level) : maxnums;

                    foreach (var depot in depots)
                    {
                        var additem = 0;
                        // additem counts the sizes where the store already holds at least the
                        // target; if every size qualifies, the store is skipped. Example: targets
                        // 2,2,2 and store stock 3,2,1 count 2, so the store is still served.
                        for (int i = 0; i < sizes.Count; i++)
                        {
                            //店铺库存已达配货量
                            if (depot.GetInt32(sizes[i]) >= Convert.ToInt32(timesizes[i]))
                            {
                                additem++;
                            }
                        }
                        //所有尺码都已达配货量则不分配
                        if (additem >= timesizes.Count)
                        {
                            sbm.Append(string.Format(@"
配货店铺【{0}】，款式【{1}】，颜色【{2}】，店铺总库存充足，不分配。", depot.GetString("depotid") + depot.GetString("depotname"), styleid, colorid));
                            continue;
                        }
                        var merges = new List<object>();
                        for (int i = 0; i < sizes.Count; i++)
                        {
                            string sizeid = sizes[i];
                            var timesize = Convert.ToInt32(timesizes[i]);
                            // A shortage in a str6 size stops the whole run. Merges collected for
                            // this store are not executed, but those of earlier stores are already
                            // written.
                            if ((chstyle.GetInt32(sizeid) < timesize) && (noitems.Contains(sizeid)))
                            {
                                sbm.Append(string.Format(@"
发货地【{0}】，款式【{1}】，颜色【{2}】库存不足({3}断码)，不再分配！", setdepotname, styleid, colorid, sizeid));
                                entity.MessageInfo = sbm.ToString();
                                return entity;
                            }
                            else if ((chstyle.GetInt32(sizeid) < timesize) && (noitems.Count > 0)) //库存不足以配货但是还有补码
                            {
                                // For other sizes, the target is cut to the remaining stock, never
                                // below 0, and a size with no stock is skipped. Split always
                                // returns at least one element, so noitems.Count is above 0 here.
                                // Example: target 3 with stock 2 gives 2.
                                timesize = Math.Max(chstyle.GetInt32(sizeid), 0);
                                //根本没库存继续处理下个
                                if (timesize <= 0) continue;
                            }
                            // With chk_bydiff set, only the gap to the store's own stock is sent,
                            // floored at 0: target 3 with store stock 1 gives 2.
                            bool chkbydiff = self.Get("chk_bydiff").ToBool();
                            if (chkbydiff)
                            {
                                timesize = (timesize - depot.GetInt32(sizeid)) < 0 ? 0 : (timesize - depot.GetInt32(sizeid));
                            }

                            merges.Add(new { code = id, style_id, color_id, setdepot_id, getdepot_id = depot.GetString("depot_id"), sizeid, nums = timesize });
                            sbm.Append(string.Format(@"
配货店铺【{0}】，款式【{1}】，颜色【{2}】，尺码【{3}】，分配数量【{4}】", depot.GetString("depotid") + depot.GetString("depotname"), styleid, colorid, sizeid, timesize));
                            // The shipping stock is lowered by what this store received, so later
                            // stores and levels see only the rest.
                            chstyle.Set(sizeid, chstyle.GetInt32(sizeid) - timesize);
                        }
                        // A store's merges run only after all of its sizes pass, one statement per
                        // size.
                        foreach (var merge in merges)
                        {
                            db.Execute(mergeSql, merge);
                        }
                    }
                }
                // The message holds one line for each allocation and each skipped store.
                entity.MessageInfo = sbm.ToString();
            }
            return entity;
        }

        /// <summary>
        ///  获取配货明细
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartstyquota.autodetail.get", "获取配货明细")]
        public CloudDataEntity GetDetail()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var da = new DASmartStyQuota();
                var id = self.GetDbObject.GetString("id");
                entity.Data = JsonHelper.ModelToJson(da.GetDetail(db, id));
            }
            return entity;
        }
        #endregion

        #region 辅助方法

        /// <summary>
        /// 根据单号和表名获取单据状态
        /// </summary>
        /// <param name="tablename">单据（主表）名</param>
        /// <param name="id">单号</param>
        /// <returns>-1-查询出错；0-草稿；1-审核；2-登账；3-作废</returns>
        private int getstates(string tablename, string id)
        {
            // Opens its own connection, so the state is read outside any transaction of the
            // caller. A missing bill raises an exception instead of returning a code.
            using (var db = self.GetDbBase())
            {
                var da = new DASmartStyQuota();
                var orow = da.GetBillStates(db, tablename, id);
                if (orow == null)
                {
                    throw new Exception("单据不存在！");
                }
                return orow.GetInt32("states");
            }
        }

        /// <summary>
        /// 根据单号获取子表中数据数量
        /// </summary>
        /// <param name="tablename">单据（明细表）名</param>
        /// <param name="id">单号</param>
        /// <returns></returns>
        private int getsubscnt(string tablename, string id)
        {
            using (var db = self.GetDbBase())
            {
                var da = new DASmartStyQuota();
                // Counts detail rows of the named table for the bill; audit and posting require at
                // least one.
                var odbarray = da.GetBillSubs(db, tablename, id);
                return odbarray.Count;
            }
        }

        private List<string> GetPrioritySizeNums(List<string> str3List, List<string> str4List, string depotLevel)
        {
            // When the two lists differ in length, ShowRaiseMessage is called before the lookup.
            if (!(str3List.Count == str4List.Count))
            {
                self.ShowRaiseMessage("优先等级和优先尺码配比数量不一致！");
            }
            // The first position of the level in str3List selects the comma list at the same
            // position in str4List, and a level that is not found falls back to position 0.
            // Example: str3 "A|B", str4 "1,2,2|1,1,1" and level B give ["1","1","1"].
            int index = 0;
            for (int i = 0; i < str3List.Count; i++)
            {
                if (str3List[i] == depotLevel)
                {
                    index = i;
                    break;
                }
            }
            var array = new List<string>(str4List[index].Split(','));
            return array;
        }
        #endregion
    }
}
