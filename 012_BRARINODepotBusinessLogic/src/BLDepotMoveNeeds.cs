/*
 * Serves the store transfer-request bill. It lists the requests a store ships or asks for and
 * changes their state. It turns a request into a shipping bill and builds the bill's header, style
 * lines and colour-size detail lines. Each endpoint opens its own DbBase from self, reads its
 * parameters from the request, and hands the SQL work to a new DADepotMoveNeeds. Detail-line
 * writes refresh per-style totals with updatestylesum and then bill totals with updatesummany, all
 * inside that write's transaction.
 */
using System;
using System.Linq;
using System.Data;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess.system;
using Cloud.Public.DataAccess.form;
using Cloud.Public.BusinessLogic.refbill;
using Cloud.Domain.BusinessLogic;
using BRARINO.Depot.DataAccess;
using Cloud.Public.DataAccess;


namespace BRARINO.Depot.BusinessLogic
{
    /// <summary>
    /// 店铺调货需求单
    /// </summary>
    [ApiAttr("店铺业务-店铺调货需求单")]
    public class BLDepotMoveNeeds : BaseBusiness
    {
        #region 查询调拨通知单
        /// <summary>
        /// 获取我发货的调拨单列表
        /// </summary>
        [ApiAttr("business.moveplan.setdepotneed.get", "获取我发货的调拨单列表")]
        public CloudDataEntity GetListRetail()
        {
            // The states, the date range and the filter_getdpt flag come from the request body and
            // go to GetMoveList together with the session Params. The DbArray it returns is
            // serialised as the response Data.
            using (DbBase dbbase = self.GetDbBase())
            {
                DADepotMoveNeeds da = new DADepotMoveNeeds();
                DbObject obj = self.GetDbObject;
                string states = obj.GetString("filter_states");
                string begdate = obj.GetString("filter_begdate");
                string enddate = obj.GetString("filter_enddate");
                bool filter_getdpt = obj.GetBoolean("filter_getdpt");
                return new CloudDataEntity() { Data = JsonHelper.ModelToJson<DbArray>(da.GetMoveList(dbbase, self.Params, states, begdate, enddate, filter_getdpt)) };
            }
        }

        /// <summary>
        /// 获取我请求的调拨单列表
        /// </summary>
        [ApiAttr("business.moveplan.getdepotneed.get", "获取我请求的调拨单列表")]
        public CloudDataEntity GetList()
        {
            // Works like GetListRetail, except that it calls GetMoveList1 and forwards
            // filter_setdpt instead of filter_getdpt.
            using (DbBase dbbase = self.GetDbBase())
            {
                DADepotMoveNeeds da = new DADepotMoveNeeds();
                DbObject obj = self.GetDbObject;
                string states = obj.GetString("filter_states");
                string begdate = obj.GetString("filter_begdate");
                string enddate = obj.GetString("filter_enddate");
                bool filter_setdpt = obj.GetBoolean("filter_setdpt");
                return new CloudDataEntity() { Data = JsonHelper.ModelToJson<DbArray>(da.GetMoveList1(dbbase, self.Params, states, begdate, enddate, filter_setdpt)) };
            }
        }
        /// <summary>
        /// 修改我发货的状态
        /// </summary>
        [ApiAttr("business.moveplan.setdepot.needstates.edit", "修改我发货的状态")]
        public void EditStates()
        {
            using (DbBase dbbase = self.GetDbBase())
            {
                DADepotMoveNeeds da = new DADepotMoveNeeds();
                DbObject obj = self.GetDbObject;
                // The new state is read from the filter_states key, the same key the list
                // endpoints use as a filter. It is written to bill id together with the current
                // date and the user name.
                string states = obj.GetString("filter_states");
                string id = obj.GetString("id");
                da.EditStates(dbbase, self.Params, states, id, self.GetDate, self.UserName);
            }
        }

        /// <summary>
        /// 店铺调拨发货
        /// </summary>
        [ApiAttr("business.moveplan.setdepot.needstates.send", "店铺调拨发货")]
        public CloudDataEntity EditMovePlan()
        {
            // result starts empty and gets a message only from one of the two d_type branches
            // below.
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dbbase = self.GetDbBase())
            {
                DADepotMoveNeeds da = new DADepotMoveNeeds();
                string id = self.GetDbObject.GetString("id");
                // The plan's d_type decides which shipping bill is generated, and its states value
                // decides which approval steps still have to run.
                DbObject planObj = da.GetMovePlan(dbbase, id);
                string typeid = planObj.GetString("d_type");
                int planStates = planObj.GetInt32("states");
                BLFormSureDomain blforsure = new BLFormSureDomain(self.Params, dbbase);
                // States 0 runs the warehouse approval and then the automatic one. States 1 runs
                // only the automatic one. Any other value skips approval. planStates is read once
                // and not changed, so at most one of these branches runs.
                if (planStates == 0)
                {
                    blforsure.ChkSureMovePlan(Cloud.Public.Entity.EnumFormSureType.仓管审核, id, DateTime.Now, "店铺调拨需求单");
                    blforsure.ChkSureMovePlan(EnumFormSureType.自动审核, id, DateTime.Now, "店铺调拨需求单");
                }
                if (planStates == 1)
                {
                    blforsure.ChkSureMovePlan(EnumFormSureType.自动审核, id, DateTime.Now, "店铺调拨需求单");
                }
                // One new id is drawn before the branches. It becomes the id of the generated
                // shipping bill, which lets GetMoveItem read that bill's code back after the
                // commit.
                string newid = self.NewId;
                // d_type "0" copies the plan into a shipping bill through MoveRefMovePlan inside a
                // transaction. The new bill's code is looked up only after Commit, so the lookup
                // sees the committed row.
                if (typeid == "0")
                {
                    dbbase.BeginTransaction();
                    BLFromRefPubilc bl = new BLFromRefPubilc();
                    bl.MoveRefMovePlan(dbbase, newid, id, self);
                    dbbase.Commit();
                    string newBillCode = da.GetMoveItem(dbbase, newid, typeid).GetString("code");
                    result.MessageInfo = "仓店调拨发货单[" + newBillCode + "]生成成功!";
                    result.Success = true;
                }
                // d_type "1" follows the same steps through MoveSellRefMovePlan with the
                // cross-area message. For any other d_type no bill is created and result comes
                // back with no message set.
                if (typeid == "1")
                {
                    dbbase.BeginTransaction();
                    BLFromRefPubilc bl = new BLFromRefPubilc();
                    bl.MoveSellRefMovePlan(dbbase, newid, id, self);
                    dbbase.Commit();
                    string newBillCode = da.GetMoveItem(dbbase, newid, typeid).GetString("code");
                    result.MessageInfo = "跨区调拨发货单[" + newBillCode + "]生成成功!";
                    result.Success = true;
                }
                // The plan is set to state "1" after either branch, and also when neither branch
                // ran. This runs outside the transaction used for the copy.
                da.EditStates(dbbase, self.Params, "1", id, self.GetDate, self.UserName);
            }
            return result;
        } 
        #endregion

        #region 店铺调拨需求单
        #region 款式颜色尺码
        #region 获取款号列表
        /// <summary>
        /// 查询调拨通知单款式明细
        /// </summary>
        [ApiAttr("business.moveplan.needs.style.get", "查询调拨通知单款式明细")]
        public CloudDataEntity QueryStyle()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dbbase = self.GetDbBase())
            {
                // The bill id is read through self.Get rather than from the DbObject body, and it
                // passes CheckStringParams before querystyle runs.
                string id = self.Get("id").Value;
                self.CheckStringParams("id", id, true, 301);
                DADepotMoveNeeds da = new DADepotMoveNeeds();
                DataTable dt = da.querystyle(dbbase, id);
                result.Data = JsonHelper.ModelToJson<DataTable>(dt);
            }
            return result;
        }
        #endregion
        #region 款式颜色尺码列表
        /// <summary>
        /// 获取款式颜色尺码列表
        /// </summary>
        [ApiAttr("business.moveplan.need.colorsize.get", "获取款式颜色尺码列表")]
        public CloudDataEntity GetcolorsizeList()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dbbase = self.GetDbBase())
            {
                DADepotMoveNeeds da = new DADepotMoveNeeds();
                DbObject objs = new DbObject();
                // The colour and size lists are keyed by style_id, but the colour-size matrix is
                // keyed by style_code, so the caller has to send both; only style_id is checked.
                // Each table is serialised on its own, and the three results are then serialised
                // together as one object.
                string code = self.Get("style_code").Value;
                string id = self.Get("style_id").Value;
                self.CheckStringParams("款式id", id, true, 301);
                objs.Add("color", JsonHelper.ModelToJson<DataTable>(da.GetColor(dbbase, id)));
                objs.Add("size", JsonHelper.ModelToJson<DataTable>(da.GetSize(dbbase, id)));
                objs.Add("colorsize", JsonHelper.ModelToJson<DataTable>(da.GetColorSize(dbbase, code)));
                result.Data = JsonHelper.ModelToJson<DbObject>(objs);
            }
            return result;
        }
        #endregion
        #endregion
        #region 获取单据类型
        /// <summary>
        /// 获取单据类型
        /// </summary>
        [ApiAttr("business.moveplan.needtype.get", "获取单据类型")]
        public CloudDataEntity GetMoveType()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dbbase = self.GetDbBase())
            {
                DADepotMoveNeeds da = new DADepotMoveNeeds();
                DbObject objs = new DbObject();
                // Returns both lookup tables in one response, under the keys MoveType and
                // Movesalestype.
                objs.Add("MoveType", JsonHelper.ModelToJson<DataTable>(da.GetMoveType(dbbase)));
                objs.Add("Movesalestype", JsonHelper.ModelToJson<DataTable>(da.GetMovesalestype(dbbase)));
                result.Data = JsonHelper.ModelToJson<DbObject>(objs);
            }
            return result;
        }
        #endregion
        #region 判断单据是同区还是跨区
        /// <summary>
        /// 判断商家是否一样
        /// </summary>
        [ApiAttr("business.moveplan.needtype.judge", "判断单据是同区还是跨区")]
        public CloudDataEntity GetMoveJudge()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dbbase = self.GetDbBase())
            {
                DADepotMoveNeeds da = new DADepotMoveNeeds();
                DbObject obj = self.GetDbObject;
                string setid = obj.GetString("setdepot_id");
                string id = obj.GetString("depot_id");
                // Each depot id is resolved to its merchant separately. The two merchant ids are
                // returned side by side, and the caller compares them.
                string setmerid = da.GetMoveJudge(dbbase, setid).GetString("merchant_id");
                string merid = da.GetMoveJudge(dbbase, id).GetString("merchant_id");
                DbObject objs = new DbObject();
                objs.Add("setmerchant_id", setmerid);
                objs.Add("merchant_id", merid);
                result.Data = JsonHelper.ModelToJson<DbObject>(objs);
            }
            return result;
        }
        #endregion
        #region 添加新记录
        /// <summary>
        /// 新增调拨通知单
        /// </summary>
        [ApiAttr("business.moveplan.needitem.add", "新增调拨通知单")]
        public CloudDataEntity Add()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dbbase = self.GetDbBase())
            {

                DADepotMoveNeeds da = new DADepotMoveNeeds();
                DbObject obj = self.GetDbObject;
                DASystemFormBill daa = new DASystemFormBill();
                // d_type picks the numbering series: 0 draws the next number from 单据01发货单 and 1
                // from 单据01通知单. For any other value name stays empty and is then passed to the
                // 单据编号 check. The number is drawn with the new id before any parameter check runs.
                int typeid = obj.GetInt32("d_type");
                string name = "";
                string newid = self.NewId;
                switch (typeid)
                {
                    case 0://同区调拨单
                        name = daa.GetID(dbbase, EnumFormType.单据01发货单, self.UserId, newid);
                        break;
                    case 1://跨区调拨单
                        name = daa.GetID(dbbase, EnumFormType.单据01通知单, self.UserId, newid);
                        break;
                }
                // In the header row, app_date, state_date and the state user come from the
                // session, and states1 and states2 start at 0. Every other field is copied from
                // the request as given.
                var planData = new
                {
                    id = newid,
                    states = obj.GetValue("states"),
                    code = name,
                    bill = obj.GetValue("bill"),
                    cz_id = obj.GetValue("cz_id"),
                    cz_code = obj.GetValue("cz_code"),
                    selltype = obj.GetValue("selltype"),
                    salestype = obj.GetValue("salestype"),
                    getselltype = obj.GetValue("getselltype"),
                    d_type = typeid,
                    setmerchant_id = obj.GetString("setmerchant_id"),
                    setdepot_id = obj.GetString("setdepot_id"),
                    depot_id = obj.GetString("depot_id"),
                    merchant_id = obj.GetString("merchant_id"),
                    set_date = obj.GetValue("set_date"),
                    get_date = obj.GetValue("get_date"),
                    app_date = self.GetDate,
                    comment = obj.GetValue("comment"),
                    backrate = obj.GetValue("backrate"),
                    backdate = obj.GetValue("backdate"),
                    states1 = 0,
                    states2 = 0,
                    state_date = self.GetDate,
                    state_user = self.UserId,
                    state_name = self.UserName
                };
                // The checks run on the assembled values after the bill number has been issued.
                // depot_id and setdepot_id are the only request fields checked here.
                self.CheckStringParams("id", planData.id, true, 301);
                self.CheckStringParams("单据编号", name, true, 301);
                self.CheckStringParams("店铺", planData.depot_id, true, 301);
                self.CheckStringParams("发货仓库", planData.setdepot_id, true, 301);
                da.add(dbbase, planData);
                // The response returns the new id, d_type and code. The style and detail endpoints
                // read a bill id from their id parameter and store it in the code column of their
                // rows.
                DbObject obj2 = new DbObject();
                obj2.Add("id", newid);
                obj2.Add("d_type", planData.d_type);
                obj2.Add("code", planData.code);
                result.Data = JsonHelper.ModelToJson<DbObject>(obj2);
            }
            return result;
        }
        #endregion
        #region 获取当前店铺信息
        /// <summary>
        /// 获取当前店铺信息
        /// </summary>
        [ApiAttr("business.moveplan.need.depot.get", "获取当前店铺信息")]
        public CloudDataEntity GetDepot()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dbbase = self.GetDbBase())
            {
                DADepotMoveNeeds da = new DADepotMoveNeeds();
                // Uses the session's Depot_Id, so it reads no request parameters.
                result.Data = JsonHelper.ModelToJson<DbObject>(da.GetDepot(dbbase, self.Depot_Id));
            }
            return result;
        }
        #endregion
        #region 添加款表

        /// <summary>
        /// 添加调拨通知单款式表
        /// </summary>
        [ApiAttr("business.moveplan.need.style.save", "添加调拨通知单款式表")]
        public void InsetMovePlanStyle()
        {
            using (DbBase dbbase = self.GetDbBase())
            {
                // fid is the header id. It is stored in the style row's code column and passed to
                // GetBillInfo against u_moveplan before any write.
                string fid = this.self.Get("id").Value;
                string fstyleid = this.self.Get("styleid").Value;
                string fboxid = this.self.Get("boxid").Value;
                base.self.CheckStringParams("单据编号", fid, true, 301);
                DAFormCheckPublic chk = new DAFormCheckPublic();
                chk.GetBillInfo(dbbase, "u_moveplan", fid);

                DADepotMoveNeeds da = new DADepotMoveNeeds();
                // Prices come from the style lookup. The sale price starts equal to x_price, with
                // discount 1 and quantity 1.
                DbObject obji = da.getstyle(dbbase, fstyleid);
                // boxid is L followed by the box number left-padded with zeros to five characters:
                // "12" becomes "L00012". A value that is already five or more characters long is
                // left unpadded.
                var a = new
                {
                    id = this.self.NewId,
                    code = fid,
                    boxid = "L" + fboxid.PadLeft(5, '0'),
                    style_id = obji.GetString("style_id"),
                    x_price = obji.GetValue("x_price"),
                    discount = 1,
                    s_price = obji.GetValue("x_price"),
                    nums = 1,
                    j_price = obji.GetValue("j_price"),
                    j_cost = obji.GetValue("j_cost")
                };
                // The insert and updatesummany share one transaction, so the bill total is
                // recalculated after the new style row exists.
                dbbase.BeginTransaction();
                StringBuilder sql = new StringBuilder();
                sql.AppendLine(@"insert into u_moveplanstyle(id,code,boxid,style_id,x_price,discount,s_price,nums,j_price,j_cost)
values(@id,@code,@boxid,@style_id,@x_price,@discount,@s_price,@nums,@j_price,@j_cost);");
                // The property names of the anonymous object bind to the @ parameters of the
                // insert.
                dbbase.Execute(sql.ToString(), new object[] { a });
                da.updatesummany(dbbase, fid);
                dbbase.Commit();
            }
        }
        #endregion
        #region 添加明细表

        /// <summary>
        /// 添加调拨通知单明细表
        /// </summary>
        [ApiAttr("business.moveplan.need.sub.save", "添加调拨通知单明细表")]
        public void InsetMovePlanSub()
        {
            using (DbBase dbbase = self.GetDbBase())
            {
                // The size key is read as "sizeid", while style and colour use underscored names.
                // EditSub and BatchSaveSub read the same keys.
                string fstyleid = this.self.Get("style_id").Value;
                string fcoloridid = this.self.Get("color_id").Value;
                string fsizeid = this.self.Get("sizeid").Value;
                string fnums = this.self.Get("nums").Value;
                string fid = this.self.Get("id").Value;
                string fstylecode = this.self.Get("style_code").Value;
                base.self.CheckStringParams("单据编号", fid, true, 301);
                DAFormCheckPublic chk = new DAFormCheckPublic();
                chk.GetBillInfo(dbbase, "u_moveplan", fid);
                DADepotMoveNeeds da = new DADepotMoveNeeds();
                // Resolves style, colour and size to one clothing row, whose id and prices fill
                // the detail line. This lookup runs before the transaction begins.
                DbObject obji = da.getclothing(dbbase, fstyleid, fcoloridid, fsizeid);
                dbbase.BeginTransaction();
                var a = new
                {
                    id = this.self.NewId,
                    code = fid,
                    style_code = fstylecode,
                    clothing_id = obji.GetString("clothing_id"),
                    nums = fnums,
                    j_cost = obji.GetValue("j_cost"),
                    j_price = obji.GetValue("j_price"),
                    x_price = obji.GetValue("x_price"),
                    discount = 1,
                    s_price = obji.GetValue("x_price"),
                    style_id = fstyleid,
                    color_id = fcoloridid,
                    sizeid = fsizeid
                };
                StringBuilder sql = new StringBuilder();
                // Deleting any existing line for the same style, colour and size before the insert
                // makes this call a replace. Sending the same cell twice leaves one line with the
                // latest nums, not two lines.
                sql.AppendLine(@"delete from u_moveplansub where code = @code and style_code=@style_code and clothing_id in (
SELECT id FROM dbo.b_clothing WHERE style_id=@style_id AND color_id=@color_id AND sizeid=@sizeid)");
                sql.AppendLine(@"insert into u_moveplansub(id,code,style_code,clothing_id,
nums,j_cost,j_price,x_price,discount,s_price)values(
@id,@code,@style_code,@clothing_id,@nums,@j_cost,@j_price,@x_price,@discount,@s_price);");
                dbbase.Execute(sql.ToString(), new object[] { a });
                // Style totals are refreshed first and bill totals second, both before Commit.
                da.updatestylesum(dbbase, fstylecode);
                da.updatesummany(dbbase, fid);
                dbbase.Commit();
            }
        }
        #endregion
        #region 修改记录
        /// <summary>
        /// 修改明细数据
        /// </summary>
        [ApiAttr("business.moveplan.need.sub.edit", "修改明细数据")]
        public void EditSub()
        {
            using (DbBase dbbase = self.GetDbBase())
            {
                DADepotMoveNeeds da = new DADepotMoveNeeds();
                string fstyleid = this.self.Get("style_id").Value;
                string fcoloridid = this.self.Get("color_id").Value;
                string fsizeid = this.self.Get("sizeid").Value;
                string fnums = this.self.Get("nums").Value;
                string fid = this.self.Get("id").Value;
                string fstylecode = this.self.Get("style_code").Value;
                DbObject obji = da.getclothing(dbbase, fstyleid, fcoloridid, fsizeid);
                this.self.CheckStringParams("id", fid, true, 301);
                dbbase.BeginTransaction();
                StringBuilder sql = new StringBuilder();
                // The delete clears other lines for this style, colour and size, keeping the line
                // that the UPDATE then targets.
                sql.AppendLine(@"delete from u_moveplansub where code = @code and style_code=@style_code and clothing_id <> @clothing_id and clothing_id in (
SELECT id FROM dbo.b_clothing WHERE style_id=@style_id AND color_id=@color_id AND sizeid=@sizeid)");
                // Only nums changes. If no line exists yet for this clothing id, the UPDATE
                // matches no rows and nothing is inserted, so the cell has to be created first
                // through InsetMovePlanSub or BatchSaveSub.
                sql.AppendLine(@"UPDATE u_moveplansub SET nums=@nums where code=@code AND style_code=@style_code AND clothing_id=@clothing_id;");
                dbbase.Execute(sql.ToString(), new object[] { new { code = fid, style_code = fstylecode, style_id = fstyleid, color_id = fcoloridid, sizeid = fsizeid, clothing_id = obji.GetString("clothing_id"), nums = fnums } });
                da.updatestylesum(dbbase, fstylecode);
                da.updatesummany(dbbase, fid);
                dbbase.Commit();
            }
        }
        #endregion
        #region 批量保存明细表

        /// <summary>
        /// 批量保存明细表
        /// </summary>
        [ApiAttr("business.moveplan.need.sub.batch.save", "批量保存明细表")]
        public void BatchSaveSub()
        {
            using (DbBase dbbase = self.GetDbBase())
            {
                DADepotMoveNeeds da = new DADepotMoveNeeds();
                string fstyleid = this.self.Get("style_id").Value;
                string fcoloridid = this.self.Get("color_id").Value;
                string fsizeid = this.self.Get("sizeid").Value;
                string fnums = this.self.Get("nums").Value;
                string fid = this.self.Get("id").Value;
                string ftype = this.self.Get("type").Value;
                string fstylecode = this.self.Get("style_code").Value;
                // getbatchclothing picks the clothing rows to write from the same style, colour,
                // size and type inputs that set the delete scope below.
                DbArray obji = da.getbatchclothing(dbbase, fstyleid, fcoloridid, fsizeid, ftype);
                this.self.CheckStringParams("id", fid, true, 301);
                dbbase.BeginTransaction();
                StringBuilder sql = new StringBuilder();
                // type sets what is cleared before the rows are re-inserted. 所有 clears every line
                // of the style on this bill, 行 clears one colour across all sizes, and 列 clears
                // one size across all colours. Any other type clears nothing, and the empty
                // builder then skips the Execute.
                if (ftype == "所有")
                {
                    sql.AppendLine(@"delete from u_moveplansub where code = @code and style_code=@style_code");
                }
                if (ftype == "行")
                {
                    sql.AppendLine(@"delete from u_moveplansub where code = @code and style_code=@style_code and clothing_id in (
SELECT id FROM dbo.b_clothing WHERE style_id=@style_id AND color_id=@color_id)");
                }
                if (ftype == "列")
                {
                    sql.AppendLine(@"delete from u_moveplansub where code = @code and style_code=@style_code and clothing_id in (
SELECT id FROM dbo.b_clothing WHERE style_id=@style_id AND sizeid=@sizeid)");
                }
                if (sql.Length > 0)
                {
                    dbbase.Execute(sql.ToString(), new object[] { new { code = fid, style_code = fstylecode, style_id = fstyleid, color_id = fcoloridid, sizeid = fsizeid } });
                }
                // Each clothing row gets its own new id and the same nums. Its prices are read as
                // strings from the lookup, and s_price equals x_price at discount 1. An empty
                // lookup result clears the scope and inserts nothing.
                foreach (DbObject item in obji)
                {
                    dbbase.Execute(@"insert into u_moveplansub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price)
values(@id,@code,@style_code,@clothing_id,@nums,@j_cost,@j_price,@x_price,@discount,@s_price);",
                        new object[] { new { id = this.self.NewId, code = fid, style_code = fstylecode, clothing_id = item.GetString("clothing_id"), nums = fnums,
                            j_cost = item.GetString("j_cost"), j_price = item.GetString("j_price"), x_price = item.GetString("x_price"), discount = 1, s_price = item.GetString("x_price") } });
                }

                da.updatestylesum(dbbase, fstylecode);
                da.updatesummany(dbbase, fid);
                dbbase.Commit();
            }
        }
        #endregion
        #region 删除调拨通知单明细
        /// <summary>
        /// 删除调拨通知单明细
        /// </summary>
        [ApiAttr("business.moveplan.need.itemsub.del", "删除调拨通知单明细")]
        public void Del()
        {
            using (DbBase dbbase = self.GetDbBase())
            {
                DADepotMoveNeeds da = new DADepotMoveNeeds();
                // The style_code value, held in fstyleid, is the only input to delsub, and the
                // deletion runs in its own transaction.
                string fstyleid = this.self.Get("style_code").Value;
                dbbase.BeginTransaction();
                da.delsub(dbbase, fstyleid);
                dbbase.Commit();
            }
        } 
        #endregion
        #endregion
    }
}
