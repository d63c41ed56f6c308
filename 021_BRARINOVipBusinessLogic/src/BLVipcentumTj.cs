/*
 * Serves the HTTP API for member points adjustment bills, each exposed through an ApiAttrAttribute
 * route. A bill is created with states, chk_sure and sure at zero, then gets card type, store and
 * style detail rows. EditStates moves it through audit, posting, cancel audit and cancel posting.
 * proc_check_edit is the shared guard that blocks editing and deleting once a bill is audited.
 * Every data change goes through a DAVipcentumTj instance and a DbBase that lives only for one
 * request. Only AddDepot writes SQL directly, for posted bills.
 */
using Cloud.Public;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using BRARINO.Vip.DataAccess;

namespace BRARINO.Vip.BusinessLogic
{
    [ApiAttrAttribute("业务管理-会员积分调整方案-业务处理")]
    public class BLVipcentumTj:BaseBusiness
    {
        [ApiAttrAttribute("business.viptype.centumtj.queryfields.get","获取查询界面字段列表")]
        public CloudDataEntity GetFields2()
        {
            var data = new CloudDataEntity();
            var listField = new CloudFieldList();
            listField.AddFields(new CloudFieldEntity[]{
                new CloudFieldEntity(100001,"code","单据编号",190,"单据","",true,false),
                new CloudFieldEntity(100003,"begdate","生效日期",83,"明细","",true,false),
                new CloudFieldEntity(100003,"enddate","结束日期",83,"明细","",true,false),
                new CloudFieldEntity(100021,"comment","方案说明",250,"明细","",true,false),
                new CloudFieldEntity(100013,"cr_name","制单人",69,"明细", "",true,false),
                new CloudFieldEntity(100014,"cr_date","制单时间",144,"明细","",true,false),
                new CloudFieldEntity(100015,"chk_name","审核人",69,"明细","",true,false),
                new CloudFieldEntity(100016,"chk_date","审核时间",144,"明细","",true,false),
                new CloudFieldEntity(100017,"sure_name","登帐人",69,"明细","",true,false),
                new CloudFieldEntity(100018,"sure_date","登帐时间",144,"明细","",true,false)
            });
            data.Data = JsonHelper.ModelToJson<CloudFieldList>(listField);
            return data;
        }

        [ApiAttrAttribute("business.viptype.centumtj.page.get","分页查询单据")]
        public CloudDataEntity PageGet2()
        {
            var data = new CloudDataEntity();
            // The database connection is disposed when the using block ends, so the page table
            // must be turned into JSON inside it.
            using (DbBase db = self.GetDbBase())
            {
                DbPageTable table = new DbPageTable();
                table.PageIndex = self.FP.PageIndex;
                var dao = new DAVipcentumTj();
                // pageData returns the table that is used from here on, replacing the empty one
                // that only carried PageIndex. RecordCount is copied separately so the client gets
                // the total as well as this page.
                table=dao.pageData(db,table,self.Params);
                data.Data = table.ToJson();
                data.RecordCount = table.RecordCount;
            }
            return data;
        }
        [ApiAttrAttribute("business.viptype.centumtj.item.add","新增")]
        public CloudDataEntity Add()
        {
            var data = new CloudDataEntity();
            DbObject dbObj = self.GetDbObject;
            using (DbBase db= self.GetDbBase())
            {
                DASystemFormBill dao = new DASystemFormBill();
                // The bill number is fetched before the insert so it can be stored in the row and
                // sent back to the caller in Data.
                string code = dao.GetCode(db,"u_vipcentumtj", self.UserId, "TB");
                int s_source = 0;
                string line_id = null;
                // WORKGROUP users stamp their Parent_Id as line_id and mark s_source as 1. Other
                // users leave line_id null and s_source 0.
                if(self.UserType==EnumUserType.WORKGROUP)
                {
                    line_id = self.Parent_Id;
                    s_source = 1;
                }
                // A new bill always starts with states 0, chk_sure 0 and sure 0, so it can be
                // edited and deleted until it is audited. The id comes from the client object, not
                // from the generated code.
                var dbp = new
                {
                    id = dbObj.GetValue("id"), states = 0, code = code, bill = dbObj.GetValue("bill")
                    , s_source = s_source, selltype = dbObj.GetValue("selltype"), begdate = dbObj.GetValue("begdate"), enddate = dbObj.GetValue("enddate"), comment = dbObj.GetValue("comment")
                    , chk_sure = 0, sure = 0
                    , GetDate = self.GetDate, UserId = self.UserId, UserName = self.UserName, line_id = line_id, by_nostydis_set = dbObj.GetValue("by_nostydis_set")
                    , s_type = dbObj.GetValue("s_type"), s_style_type = dbObj.GetValue("s_style_type"), by_weekday = dbObj.GetValue("by_weekday")
                    , st_weekday = dbObj.GetValue("st_weekday"), byvipfilter = dbObj.GetValue("byvipfilter"), vipfilter_id = dbObj.GetValue("vipfilter_id")
                };
                var service = new DAVipcentumTj();
                service.add(db,dbp);
                data.Data = code;
            }
            return data;
        }

        [ApiAttrAttribute("business.viptype.centumtj.item.edit", "编辑")]
        public CloudDataEntity Edit()
        {
            var data = new CloudDataEntity();
            DbObject dbObj = self.GetDbObject;
            using(DbBase db= self.GetDbBase())
            {
                // Runs before the update so that an audited or missing bill is rejected first.
                proc_check_edit(db,dbObj.GetString("id"));
                // The update leaves out states, code, s_source, line_id and the audit flags, so
                // editing cannot change the bill's workflow position.
                var dbp = new
                {
                    bill = dbObj.GetValue("bill"), selltype = dbObj.GetValue("selltype")
                    , begdate = dbObj.GetValue("begdate"), enddate = dbObj.GetValue("enddate"), comment = dbObj.GetValue("comment")
                    , UserName = self.UserName, GetDate = self.GetDate, by_nostydis_set = dbObj.GetValue("by_nostydis_set")
                    , s_type = dbObj.GetValue("s_type"), s_style_type = dbObj.GetValue("s_style_type"), by_weekday = dbObj.GetValue("by_weekday")
                    , st_weekday = dbObj.GetValue("st_weekday"), byvipfilter = dbObj.GetValue("byvipfilter"), vipfilter_id = dbObj.GetValue("vipfilter_id")
                };
                var wherep = new { id = dbObj.GetString("id") };
                var service = new DAVipcentumTj();
                service.edit(db,dbp,wherep);
            }
            return data;
        }

        [ApiAttrAttribute("business.viptype.centumtj.item.del","删除")]
        public void Del()
        {
            // The id is checked before a connection is opened.
            string id = self.Get("id").Value;
            self.CheckStringParams("单据编号",id,true,301);
            using(DbBase db= self.GetDbBase())
            {
                proc_check_edit(db,id);
                var dao = new DAVipcentumTj();
                // The delete runs in its own transaction, which starts only after the audit guard
                // has run.
                db.BeginTransaction();
                dao.del(db,id);
                db.Commit();
            }
        }

        [ApiAttrAttribute("business.viptype.centumtj.states.edit","审核登帐")]
        public void EditStates()
        {
            DbObject objDB = self.GetDbObject;
            string id = objDB.GetString("id");
            self.CheckStringParams("单据编号",id,true,301);
            using(DbBase db = self.GetDbBase())
            {
                var dao = new DAVipcentumTj();
                // The flags are read from the stored row, not from the request, so a client cannot
                // fake an audited or posted state.
                DbObject dataDB = dao.getItem(db,id);
                if(dataDB.IsEmpty())
                    self.ShowRaiseMessage("单据不存在，不允许此操作！");
                var states = objDB.GetInt32("states");
                // A nonzero value counts as set, so a 2 in the column behaves the same as a 1.
                var chk_sure = dataDB.GetInt32("chk_sure") > 0;
                var sure = dataDB.GetInt32("sure") > 0;
                if(states == 1 & chk_sure)
                    self.ShowRaiseMessage("单据已审核，不允许此操作！");
                if(states == 2 && !chk_sure)
                    self.ShowRaiseMessage("单据没有审核，不允许此操作！");
                if(states == 2 & sure)
                    self.ShowRaiseMessage("单据已登帐，不允许此操作！");
                if(states == 3 & sure)
                    self.ShowRaiseMessage("单据已登帐，不允许此操作！");
                if(states == 3 && !chk_sure)
                    self.ShowRaiseMessage("单据没有审核，不允许此操作！");
                if(states == 4 & !sure)
                    self.ShowRaiseMessage("单据没有登帐，不允许此操作！");
                switch (states)
                {
                    case 1://审核
                        // Before auditing, the bill must have card type and store detail rows.
                        if(!dao.existsType(db,id))
                            self.ShowRaiseMessage("没有设置卡类型，不允许此操作！");
                        if(!dao.existsDepot(db,id))
                            self.ShowRaiseMessage("没有设置店铺，不允许此操作！");
                        // Style rows are required only when the stored s_style_type is nonzero.
                        if (dataDB.GetInt32("s_style_type") != 0)
                        {
                            if (!dao.existsStyle(db, id))
                                self.ShowRaiseMessage("没有设置款式，不允许此操作！");
                        }
                        // After an audit, states is 1 and chk_sure is 1, which makes
                        // proc_check_edit block later edits.
                        var checkParam = new { states = 1, chk_sure = 1, UserId = self.UserId
                            , GetDate = self.GetDate, UserName = self.UserName };
                        var p1W = new { id = id };
                        dao.edit(db,checkParam,p1W);
                        break;
                    case 2://登帐
                        // After posting, states is 2 and sure is 1, and the audit flag stays set.
                        var sureParam = new { states = 2, sure = 1, UserId = self.UserId
                            , GetDate = self.GetDate, UserName = self.UserName };
                        db.BeginTransaction();
                        dao.edit(db,sureParam,new { id = id });
                        db.Commit();
                        break;
                    case 3://取消审核
                        // Cancelling an audit returns the bill to states 0 with chk_sure 0. It is
                        // editable again and needs a new audit before posting.
                        var uncheckParam = new { states = 0, chk_sure = 0, UserId = self.UserId
                            , UserName = self.UserName };
                        dao.edit(db,uncheckParam,new { id = id });
                        break;
                    case 4://撤销登帐
                        // Cancelling posting returns the bill to states 1, still audited, with
                        // sure 0.
                        var plogin = new { states = 1, sure = 0, UserId = self.UserId
                            , UserName = self.UserName };
                        db.BeginTransaction();
                        // MenuId picks which dao removal method runs first. The removal and the
                        // flag reset then commit together.
                        if (self.MenuId == 1090040)
                        {
                            dao.delfollowcentum_viptype(db, id);
                        }
                        else
                        {
                            dao.delfollowcentum(db, id);
                        }
                        dao.edit(db,plogin,new { id = id });
                        db.Commit();
                        break;
                }                
            }
        }

        /// <summary>
        /// Shared guard for Edit, Del and DelTypeItem. It raises a message when the bill row is
        /// missing or when chk_sure is above zero.
        /// </summary>
        private void proc_check_edit(DbBase db,string id)
        {
            var dao = new DAVipcentumTj();
            var objDB = dao.getItem(db,id);
            if(objDB.IsEmpty())
                self.ShowRaiseMessage("单据不存在，不允许此操作！");
            if(objDB.GetInt32("chk_sure") > 0)
                self.ShowRaiseMessage("单据已审核，不允许编辑！");
        }

        [ApiAttrAttribute("business.viptype.centumti.viptype.add","添加卡类型")]
        public void AddVipType()
        {
            string id = self.Get("id").Value;
            self.CheckStringParams("单据编号",id,true,301);
            using (DbBase db= self.GetDbBase())
            {
                DAVipcentumTj dao = new DAVipcentumTj();
                dao.addVipType(db,id,self.Params);
            }
        }

        [ApiAttrAttribute("business.viptype.centumti.depot.add","添加店铺")]
        public void AddDepot()
        {
            string id = self.Get("id").Value;
            self.CheckStringParams("单据编号",id,true,301);
            using (DbBase db = self.GetDbBase())
            {
                var dao = new DAVipcentumTj();
                // The bill counts as posted only when sure is exactly 1, and a null sure is
                // treated as 0. Unposted bills take the plain addDepot call in the else branch.
                if(db.ExistsSql(@"SELECT TOP 1 1 FROM dbo.u_vipcentumtj AS a
WHERE a.id = @id AND ISNULL(a.sure, 0) = 1", new object[]{new { id = id }}))
                {
                    db.BeginTransaction();
                    //已登帐
                    //获取倍率
                    decimal scales = db.QueryItem(@"SELECT MAX(ISNULL(s1.scales,0)) AS scales FROM dbo.u_vipcentumtj_depot AS s1
WHERE s1.code = @id",new object[]{new { id = id }}).GetDecimal("scales");
                    // The store rows are inserted in the same transaction as the follow-up table
                    // refresh below.
                    dao.addDepot(db,id,scales,self.Params);
                    var sbu = new SqlBuilderEntity(db);                    
                    // The store filter is added to the builder before the block below, so whatever
                    // it appends runs first. The block then reads the #dpt table.
                    sbu.AddPowerDepot(self.Params);
                    // Builds one #temp_data row for each card type and store pair; for example, 2
                    // types and 3 stores give 6 rows. Any existing s_followcentum_viptype row for
                    // the same type and store is deleted, whatever bill it came from. Rows not
                    // matched on bill code and store are then inserted.
                    sbu.Sql.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#temp_data')<>0 DROP TABLE #temp_data;
SELECT b.viptype_id,c.id AS depot_id,@scales AS scales,@id AS id,
	   a.begdate,a.enddate,ISNULL(a.by_nostydis_set,0) by_nostydis_set,ISNULL(a.s_style_type,0) AS by_style_type,
	   GETDATE() AS crdate,a.st_weekday,a.by_weekday,a.byvipfilter,a.vipfilter_id
INTO #temp_data
FROM dbo.u_vipcentumtj AS a,dbo.u_vipcentumtj_type AS b,#dpt AS c
WHERE a.id = b.code	AND a.id = @id

DELETE a FROM s_followcentum_viptype a WHERE EXISTS(SELECT 1 
FROM #temp_data t1 WHERE a.viptype_id = t1.viptype_id AND a.depot_id = t1.depot_id);

MERGE INTO dbo.s_followcentum_viptype AS aa
USING
(
	SELECT * FROM #temp_data
) AS bb ON aa.code = bb.id AND aa.depot_id = bb.depot_id
WHEN NOT MATCHED THEN INSERT(viptype_id,depot_id,scales,code,begdate,enddate,by_nodis_set,
    by_style_type,cr_date,st_weekday,by_weekday,byvipfilter,vipfilter_id)
VALUES(bb.viptype_id,bb.depot_id,bb.scales,bb.id,bb.begdate,bb.enddate,bb.by_nostydis_set,
by_style_type,bb.crdate,bb.st_weekday,bb.by_weekday,bb.byvipfilter,bb.vipfilter_id);");
                    // @id and @scales in the SQL are bound from this object.
                    sbu.Execute(new { id = id, scales = scales});
                    db.Commit();
                }
                else
                {
                    // On an unposted bill, stores are only added as detail rows. The follow-up
                    // table is filled when the bill is later processed.
                    dao.addDepot(db,id,self.Params);
                }
            }
        }

        [ApiAttrAttribute("business.viptype.centumti.depot.del","移除店铺")]
        public void DelDepot()
        {
            string id = self.Get("id").Value;
            self.CheckStringParams("单据编号",id,true,301);
            using (DbBase db = self.GetDbBase())
            {
                DAVipcentumTj dao = new DAVipcentumTj();
                // Passes the bill id and request parameters to the dao, which picks out the stores
                // to remove.
                dao.delDepot(db,id,self.Params);
            }
        }

        [ApiAttrAttribute("business.viptype.centumtj.type.item.del","删除卡类型")]
        public void DelTypeItem()
        {
            // Here id is the card type row, and the owning bill comes from the "code" parameter.
            // That bill is the one checked for audit state.
            string id = self.Get("id").Value;
            self.CheckStringParams("编号",id,true,301);
            using (DbBase db = self.GetDbBase())
            {
                // An audited bill rejects removal of card types before the transaction starts.
                proc_check_edit(db,self.Get("code").Value);
                var dao = new DAVipcentumTj();
                db.BeginTransaction();
                dao.delType(db,id);
                db.Commit();
            }
        }

        [ApiAttrAttribute("business.viptype.centumti.style.add","添加款式")]
        public void AddStyle()
        {
            string id = self.Get("id").Value;
            self.CheckStringParams("单据编号",id,true,301);
            using (DbBase db = self.GetDbBase())
            {
                DAVipcentumTj dao = new DAVipcentumTj();
                // The bill id and request parameters are passed on as given.
                dao.addStyle(db,id,self.Params);
            }
        }

        [ApiAttrAttribute("business.viptype.centumti.style.del","移除款式")]
        public void DelStyle()
        {
            string id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id, true, 301);
            using (DbBase db = self.GetDbBase())
            {
                DAVipcentumTj dao = new DAVipcentumTj();
                // The style removal is handed to the dao together with the request parameters.
                dao.delStyle(db,id,self.Params);
            }
        }

        [ApiAttrAttribute("business.viptype.centumtj.style.query","分页查询款式明细")]
        public CloudDataEntity PageStyle()
        {
	        var data = new CloudDataEntity();
	        using (DbBase db = self.GetDbBase())
            {
                DbPageTable pgTable = new DbPageTable();
                // The page index is read from Params here, while PageGet2 reads it from FP.
                pgTable.PageIndex = self.Params.PageIndex;
                DAVipcentumTj dao = new DAVipcentumTj();
                pgTable = dao.pageStyle(db,pgTable,self.Params);
                data.Data = pgTable.ToJson();
                data.RecordCount = pgTable.RecordCount;
            }
            return data;
        }

        [ApiAttrAttribute("business.viptype.centumtj.async.add","异步生成后台数据")]
        public void AysncIntoFollowcentum()
        {
            string id = self.Get("id").Value;
            // A blank id returns quietly, without raising a message like the other endpoints do.
            if(string.IsNullOrWhiteSpace(id))
                return;
            using (DbBase db = self.GetDbBase())
            {
                DAVipcentumTj dao = new DAVipcentumTj();
                // MenuId chooses between the card type variant and the general variant of the
                // sync.
                if (self.MenuId == 1090040)
                {
                    dao.syncIntoDataViptype(db,id);
                }
                else
                {
                    dao.syncIntodata(db,id);
                }
            }
        }

        #region 调整倍率[Scales]
	[ApiAttrAttribute("business.viptype.centumtj.scales.edit","批量调整倍率")]
        public void EditBathScales()
        {
	        string id = self.Get("id").Value;
	        self.CheckStringParams("单据编号",id,true,301);

	        decimal val = self.Get("val").AsDecimal;
	        if(val<0)
            {
                self.ShowRaiseMessage("值不允许小于零！");
            }
	        using (DbBase db=self.GetDbBase())
            {
                var dao = new DAVipcentumTj();
                // The same MenuId branch as in the sync and cancel posting paths picks the dao
                // method to call.
                if (self.MenuId == 1090040)
                {
                    dao.EditDepotScales(db, id, val);
                }
                else
                {
                    dao.editScales(db, id, val);
                }
            }
        }

        [ApiAttrAttribute("business.viptype.centumtj.scales.item.edit","调整倍率")]
        public void EditScales()
        {
	        DbObject dbobj=self.GetDbObject;
	        string id=dbobj.GetString("id");
	        self.CheckStringParams("单据编号",id,true,301);

	        decimal scales=dbobj.GetDecimal("scales");
	        if(scales<0)
            {
                self.ShowRaiseMessage("值不允许小于零！");
            }
	        using (DbBase db= self.GetDbBase())
            {
                DAVipcentumTj dao = new DAVipcentumTj();
                dao.editScalesItem(db,id,scales);
            }
        }
        #endregion
    }
}
