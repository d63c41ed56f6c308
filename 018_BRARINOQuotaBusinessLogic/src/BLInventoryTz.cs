/*
 * Provides the stocktake-plan (inventory notice) API: listing bills, building style grids, and
 * creating, editing and deleting bills. It also runs their review and posting state changes. Each
 * method opens its own database handle and delegates SQL to DAInventoryTz, except InitTable, which
 * queries directly. EditStates enforces the order of the flags: review first, then post, and the
 * reverse steps in reverse order. Edit never touches states, sure or chk_sure, so those flags
 * change only through Add's initial zeros and EditStates.
 */
using Cloud.Domain.BusinessLogic;
using Cloud.Public;
using Cloud.Public.DataAccess.fields;
using Cloud.Public.Entity;
using BRARINO.Quota.DataAccess;
using System.Collections.Generic;
using System.Data;

namespace BRARINO.Quota.BusinessLogic
{
    [ApiAttr("盘点业务-盘点通知-业务管理")]
    public class BLInventoryTz : Cloud.Public.Entity.BaseBusiness
    {
        /// <summary>
        /// Sets the requested page index and lets DAInventory.query return the filled page. The
        /// returned table replaces the one created here.
        /// </summary>
        private DbPageTable QueryData()
        {
            DbPageTable result = new DbPageTable();
            using (var db = this.self.GetDbBase())
            {
                DAInventory da = new DAInventory();
                result.PageIndex = this.self.Get("pageindex").ToInt32();
                result = da.query(db, result, this.self.Params);
            }
            return result;
        }

        [ApiAttr("business.inventory.plan.form.init", "初始化")]
        public CloudDataEntity InitTable()
        {
            CloudDataEntity obj = new CloudDataEntity();
            using (var db = this.self.GetDbBase())
            {
                // The condition 1=2 returns no rows. The result is an empty table with b_style's
                // columns plus brand_name and supplier_name as null varchar(200), which gives the
                // client the row shape for a new grid.
                obj.Data = JsonHelper.ModelTofastJSON(db.QueryTable(@"select *,cast(null as varchar(200)) as brand_name,
    cast(null as varchar(200)) as supplier_name
from b_style where 1=2;"));
            }
            return obj;
        }

        [ApiAttr("business.inventory.plan.qfields.get", "获取查询界面字段列表")]
        public CloudDataEntity GetQuotaFields()
        {
            CloudDataEntity result = new CloudDataEntity();
            var da = new Cloud.Public.DataAccess.fields.DAFieldsInventory();
            result.Data = JsonHelper.ModelToJson(da.GetInventorytzFields());
            return result;
        }

        [ApiAttr("business.inventory.plan.page.get", "分页查询单据")]
        public CloudDataEntity QueryStock()
        {
            CloudDataEntity result = new CloudDataEntity();
            DbPageTable pageTable = new DbPageTable();
            using (var db = this.self.GetDbBase())
            {
                DAInventoryTz da = new DAInventoryTz();
                // Only the page index is set here. da.queryStock receives the request parameters
                // and returns the page table that is used from then on.
                pageTable.PageIndex = this.self.Get("pageindex").ToInt32();
                pageTable = da.queryStock(db, pageTable, this.self.Params);
            }

            result.Data = pageTable.ToJson();
            // RecordCount is copied separately so the client gets the total row count alongside
            // the serialized page.
            result.RecordCount = pageTable.RecordCount;
            return result;
        }

        [ApiAttr("business.inventory.plan.stylefields.get", "获取款式字段列表")]
        public CloudDataEntity GetStyleFields()
        {
            CloudDataEntity result = new CloudDataEntity();
            List<CloudFieldEntity> list = new List<CloudFieldEntity>();
            // The first constructor arguments rise from 100100 to 101500. Only styleid has the
            // group "单据", and every other column has "明细".
            list.AddRange(new CloudFieldEntity[] {
                new CloudFieldEntity(100100,"styleid","款式编号",120,"单据","",true,false,0),
                new CloudFieldEntity(100200,"s_name","款式名称",150,"明细","",true,false,0),
                new CloudFieldEntity(100300,"helpid","助记码",100,"明细","",true,false,0),
                new CloudFieldEntity(100301,"brand_name","品牌",80,"明细","",true,false,0),
                new CloudFieldEntity(100400,"st_year","年份",80,"明细","",true,false,0),
                new CloudFieldEntity(100500,"st_month","季节",80,"明细","",true,false,0),
                new CloudFieldEntity(100901,"st_dl","大类",80,"明细","",true,false,0),
                new CloudFieldEntity(101000,"st_xl","小类",80,"明细","",true,false,0),
                new CloudFieldEntity(101100,"st_xz","种类",80,"明细","",true,false,0),
                new CloudFieldEntity(101200,"st_patern","风格",80,"明细","",true,false,0),
                new CloudFieldEntity(101300,"st_bd","波段",80,"明细","",true,false,0),
                new CloudFieldEntity(101400,"supplier_name","供应商",80,"明细","",true,false,0),
                new CloudFieldEntity(101500,"comment","备注",300,"明细","",true,false,0)
            });
            result.Data = JsonHelper.ModelToJson(list);
            return result;
        }

        [ApiAttr("business.inventory.plan.style.get", "查询款式明细")]
        public CloudDataEntity QueryStyle()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (var db = this.self.GetDbBase())
            {
                var id = this.self.Get("id").Value;
                this.self.CheckStringParams("id", id, true, 301);
                DAInventoryTz da = new DAInventoryTz();
                DbPageTable pagetable = new DbPageTable();
                // Two queries run for one request. querystyle2 is paged with the request's index
                // and size and supplies only RecordCount, while Data comes from querystyle, whose
                // paging is not set here.
                pagetable.PageIndex = this.self.Params.PageIndex;
                pagetable.PageSize = this.self.Params.PageSize;
                pagetable = da.querystyle2(db, pagetable, id);
                result.Data = JsonHelper.ModelTofastJSON(da.querystyle(db, id));
                result.RecordCount = pagetable.RecordCount;
            }
            return result;
        }

        [ApiAttr("business.inventory.plan.item.add", "新增单据")]
        public CloudDataEntity Add()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (var db = this.self.GetDbBase())
            {
                var d = this.self.GetDbObject;
                Cloud.Public.DataAccess.system.DASystemFormBill dassFormBill = new Cloud.Public.DataAccess.system.DASystemFormBill();
                string code = "";
                // The bill code is generated from the form type, the current user and the bill id
                // before any parameter is validated, so GetID runs even when the checks below then
                // reject the request.
                code = dassFormBill.GetID(db, EnumFormType.InventoryPlan, this.self.UserId, d.GetString("id"));
                var param = new
                {
                    id = d.GetString("id"),
                    states = d.GetValue("states"),
                    code,
                    bill = d.GetValue("bill"),
                    selltype = d.GetValue("selltype"),
                    salestype = d.GetValue("salestype"),
                    type = d.GetString("d_type_name") == "全局盘点" ? 0 : 1,
                    d_type = 0,
                    depot_id = d.GetString("depot_id"),
                    merchant_id = d.GetValue("merchant_id"),
                    set_date = d.GetValue("set_date"),
                    sec_time = this.self.GetDate,
                    sure = 0,
                    chk_sure = 0,
                    comment = d.GetValue("comment"),
                    modify_time = this.self.GetDate,
                    modify_user_id = this.self.UserId,
                    modify_user = this.self.UserName
                };
                this.self.CheckStringParams("单据编号", param.id, true, 301);
                this.self.CheckStringParams("单据编号", code, true, 301);
                this.self.CheckStringParams("盘点仓店", param.depot_id, true, 301);

                DAInventoryTz da = new DAInventoryTz();
                da.add(db, param);
                // The generated code, not the bill id, is returned so the client can show the bill
                // number.
                result.Data = param.code;
            }
            return result;
        }

        [ApiAttr("business.inventory.plan.item.edit", "编辑单据")]
        public void Edit()
        {
            using (var db = this.self.GetDbBase())
            {
                var d = this.self.GetDbObject;

                var id = d.GetString("id");
                // The update set omits code, states, sure and chk_sure. Editing a bill therefore
                // never changes its review or posting status.
                var param = new
                {
                    bill = d.GetValue("bill"),
                    selltype = d.GetValue("selltype"),
                    salestype = d.GetValue("salestype"),
                    type = d.GetString("d_type_name") == "全局盘点" ? 0 : 1,
                    depot_id = d.GetString("depot_id"),
                    merchant_id = d.GetValue("merchant_id"),
                    set_date = d.GetValue("set_date"),
                    comment = d.GetValue("comment"),
                    modify_time = this.self.GetDate,
                    modify_user = this.self.UserName
                };
                this.self.CheckStringParams("单据编号", id, true, 301);
                this.self.CheckStringParams("盘点仓店", param.depot_id, true, 301);

                DAInventoryTz da = new DAInventoryTz();
                da.edit(db, param, id);
            }
        }

        [ApiAttr("business.inventory.plan.item.del", "删除单据")]
        public void Del()
        {
            using (var db = this.self.GetDbBase())
            {
                string id = this.self.Get("id").Value;
                this.self.CheckStringParams("单据编号", id, true, 301);
                DAInventoryTz da = new DAInventoryTz();
                // The delete runs inside a transaction that is committed only if da.del returns
                // without throwing.
                db.BeginTransaction();
                da.del(db, id);
                db.Commit();
            }
        }

        [ApiAttr("business.inventory.plan.states.edit", "单据审核登帐")]
        public void EditStates()
        {
            // States a bill through review and posting. 1 reviews and 2 posts. 3 undoes review and
            // 4 undoes posting. A bill reviewed but not posted (chk_sure 1, sure 0) accepts 2 or
            // 3. Once posted it accepts only 4, and after that 2 or 3 again.
            using (var db = this.self.GetDbBase())
            {
                var r = this.self.GetDbObject;
                string id = r.GetString("id");
                var date = r.GetDateTime("date");
                var comment = r.GetString("comment");
                // The date is required only for review (1) and posting (2), where it is written to
                // sec_time. The undo steps ignore it.
                var states = r.GetInt32("states");
                this.self.CheckIntParams("状态", states, true, 301);
                this.self.CheckStringParams("单据编号", id, true, 301);
                db.BeginTransaction();
                DAInventoryTz da = new DAInventoryTz();
                // The current row is read inside the transaction, and each case validates its
                // flags against it before writing.
                var row = da.getItem(db, id);
                switch (states)
                {
                    // A value of 0, or any value without a case, changes nothing but still reaches
                    // Commit.
                    case 0:
                        break;
                    case 1:
                        {
                            this.self.CheckDateTimeParams("日期", date, true, 301);
                            if (row == null)
                            {
                                throw new ResultException("此单不存在，不允许审核！");
                            }
                            if (row.GetInt32("chk_sure") == 1)
                            {
                                throw new ResultException("此单据已审核，不允许再次审核！");
                            }
                            da.edit(db, new { states = 1, chk_sure = 1, sure_user = this.self.UserName, sec_time = date, comment }, id);
                            break;
                        }
                    case 2:
                        {
                            this.self.CheckDateTimeParams("日期", date, true, 301);
                            if (row == null)
                            {
                                throw new ResultException("此单不存在，不允许审核！");
                            }
                            if (row.GetInt32("sure") == 1)
                            {
                                throw new ResultException("此单据已登账，不允许再次登账！");
                            }
                            if (row.GetInt32("chk_sure") == 0)
                            {
                                throw new ResultException("此单据没有审核，不允许登账！");
                            }
                            da.edit(db, new { states = 2, sure = 1, sure_user = this.self.UserName, sec_time = date, comment }, id);
                            break;
                        }
                    case 3:
                        {
                            if (row == null)
                            {
                                throw new ResultException("此单不存在，不允许审核！");
                            }
                            if (row.GetInt32("chk_sure") == 0)
                            {
                                throw new ResultException("此单据没有审核，不允许反审核！");
                            }
                            if (row.GetInt32("sure") == 1)
                            {
                                throw new ResultException("此单据已登帐，不允许反审核！");
                            }
                            // Undoing review sets states back to 0. It is allowed only while the
                            // bill is reviewed and not posted, so a posted bill must be unposted
                            // first.
                            da.edit(db, new { states = 0, chk_sure = 0, sure_user = this.self.UserName }, id);
                            break;
                        }
                    case 4:
                        {
                            if (row == null)
                            {
                                throw new ResultException("此单不存在，不允许审核！");
                            }
                            if (row.GetInt32("sure") == 0)
                            {
                                throw new ResultException("此单据没有登账，不允许反登账！");
                            }
                            // check_chksure is called before the flags are reset. Afterwards the
                            // bill returns to states 1, reviewed but not posted.
                            da.check_chksure(db, id);
                            da.edit(db, new { states = 1, sure = 0, sure_user = this.self.UserName }, id);
                            break;
                        }
                }
                db.Commit();
            }
        }

        [ApiAttr("business.inventory.plan.style.add", "添加款式")]
        public void Addstyle()
        {
            using (var db = this.self.GetDbBase())
            {
                // The bill id and the remaining request parameters go straight to the data layer.
                // No id check is made here, unlike Add and Del.
                var id = this.self.Get("id").Value;
                DAInventoryTz da = new DAInventoryTz();
                da.addStyle(db, id, this.self.Params);
            }
        }

        [ApiAttr("business.inventory.plan.style.del", "删除款式")]
        public void DelStyle()
        {
            using (var db = this.self.GetDbBase())
            {
                var id = this.self.Get("id").Value;
                DAInventoryTz da = new DAInventoryTz();
                da.delStyle(db, id, this.self.Params);
            }
        }


    }
}
