/*
 * Keeps per-depot yearly settlement settings, bills with their detail rows, and the state changes
 * those bills go through. Setup runs in order. A year row in b_depot_kdset comes first
 * (CreatSetYear), then twelve monthly date ranges in b_depot_kdsub (CreatDate), then rates and
 * amounts on those months (Savekdsub, Setkdsub). Each public method reads its input from
 * this.self, opens a DbBase, delegates the work to DAScjs or to SQL built here, and returns a
 * CloudDataEntity whose Data is JSON. The two bill families, u_certedit and u_mall_settlement,
 * share getstates as a gate: only a bill whose states value is 0 or lower may be edited or
 * deleted. States move 0 to 1 to 2 through Edit and EditMall.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public.Entity;
using Cloud.Public;
using Cloud.DataService.BusinessLogic;
using BRARINO.Finance.DataAccess;
using Cloud.Public.DataAccess.system;

namespace BRARINO.Finance.BusinessLogic
{
    /// <summary>
    /// The API-attributed class holds no fields, so every call works only from request data, the
    /// database and the base class members it inherits. Several batch methods build one SQL string
    /// and run it inside a single BeginTransaction/Commit pair, which makes the whole batch apply
    /// or not apply together.
    /// </summary>
    [Cloud.Public.ApiAttr("商场结算")]
    public class BLScjs : BaseBusiness
    {
        #region 记账
        /// <summary>
        /// 建立年份且有扣点设置且有收款方式设置的已选店铺
        /// </summary>
        /// <returns>已选的店铺 创建年份 结算等配置</returns>
        [Cloud.Public.ApiAttr("business.scjs.dpts.query", "根据年份查询已选择店铺信息")]
        public CloudDataEntity GetSelectedDpts()
        {
            var data = new CloudDataEntity();
            // The year comes from set_year and is checked with CheckIntParams before any
            // connection opens. The DAScjs query is then given both the business database name and
            // the DbPower database name, together with the caller's UserId, so two users asking
            // for the same year can get different depot lists.
            int year = this.self.GetDbObject.GetInt32("set_year");
            this.self.CheckIntParams("年份", year, true);
            DAScjs dao = new DAScjs();
            using (DbBase db = this.self.GetDbBase())
            {
                using (DbPower power = this.self.GetDbPower())
                {
                    DbArray dba = dao.GetSelectdpts(power, db.Database, power.Database, this.self.UserId, year);
                    data.Data = JsonHelper.ModelToJson(dba);
                }
            }
            return data;
        }

        /// <summary>
        /// Loads the month rows of one setting, looked up by its id. Each row also gets a
        /// year_month string: set_year 2024 and set_month 3 give "2024-03". PadLeft keeps the month
        /// at two digits, so every value has the same yyyy-MM shape that SaveCertBill later splits
        /// on '-'.
        /// </summary>
        [Cloud.Public.ApiAttr("business.scjs.kdset.query", "根据店铺+年份查询设置的日期明细")]
        public CloudDataEntity QueryKdset()
        {
            var data = new CloudDataEntity();
            string id = this.self.GetDbObject.GetString("id");
            this.self.CheckStringParams("id", id, true);

            DAScjs dao = new DAScjs();
            using (DbBase db = this.self.GetDbBase())
            {
                var dba = dao.querysubs(db, id);
                foreach (DbObject dbo in dba)
                {
                    dbo.Set("year_month", dbo.GetString("set_year") + "-" + dbo.GetString("set_month").PadLeft(2, '0'));
                }
                data.Data = JsonHelper.ModelToJson(dba);
            }
            return data;
        }


        /// <summary>
        /// Does the same job as QueryKdset, but the rows are found by depot_id plus set_year
        /// instead of by the setting's id. Neither input is passed to a Check helper here, so empty
        /// values go straight to querysubs2.
        /// </summary>
        [Cloud.Public.ApiAttr("business.scjs.kdset.query2", "根据店铺+年份查询设置的日期明细")]
        public CloudDataEntity QueryKdset2()
        {
            var data = new CloudDataEntity();
            string depot_id = this.self.GetDbObject.GetString("depot_id");
            int set_year = this.self.GetDbObject.GetInt32("set_year");

            DAScjs dao = new DAScjs();
            using (DbBase db = this.self.GetDbBase())
            {
                var dba = dao.querysubs2(db, depot_id, set_year);
                foreach (DbObject dbo in dba)
                {
                    dbo.Set("year_month", dbo.GetString("set_year") + "-" + dbo.GetString("set_month").PadLeft(2, '0'));
                }
                data.Data = JsonHelper.ModelToJson(dba);
            }
            return data;
        }

        /// <summary>
        /// For a batch of (depot_id, set_year) pairs, this reports whether each pair already has a
        /// b_depot_kdset row. Input rows are loaded into a temp table and left-joined to the
        /// settings and depot tables, so every requested pair comes back once for each settings row
        /// that matches it.
        /// </summary>
        [Cloud.Public.ApiAttr("business.scjs.kdsetmain.query", "根据店铺数组+年份查询设置主表")]
        public CloudDataEntity QueryKdsetMain()
        {
            var data = new CloudDataEntity();
            DbArray dba = this.self.GetDbArray;
            // Every row is checked before any SQL text is built. A bad row therefore stops the
            // call before the database is touched.
            foreach (DbObject dbo in dba)//检查数据
            {
                string depot_id = dbo.GetString("depot_id");
                int set_year = dbo.GetInt32("set_year");
                this.self.CheckStringParams("店铺编号", depot_id, true);
                this.self.CheckIntParams("建立年份", set_year, true);
            }

            StringBuilder sb = new StringBuilder();
            // The temp table is dropped first if it exists. A #tmp left over from earlier work on
            // the same session would otherwise make CREATE TABLE fail.
            sb.Append(@"
IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
( 
 [depot_id] VARCHAR(50),
 [set_year] int,
);
");
            foreach (DbObject dbo in dba)
            {
                // depot_id comes from the client and is embedded as a quoted literal through
                // SqlText. set_year is formatted straight in because GetInt32 has already made it
                // an int.
                sb.Append(string.Format("insert into #tmp(depot_id,set_year)values({0},{1});"
                    , SqlText(dbo.GetString("depot_id")), dbo.GetInt32("set_year")));
            }

            // A missing settings row shows up as id '' with states 0 and dtype '0'. A matching row
            // gives its id as text, states 1 and its own dtype, which tells the client which pairs
            // still need CreatSetYear.
            sb.Append(@"

--返回数据
select 
case when b.id is null then '' else cast(b.id as varchar(50)) end as id,
case when b.id is NULL then 0 else 1 end as states,
c.id as depot_id,
c.depotid,
c.s_name as depotname,
c.st_area,
cast(isnull(b.dtype,0) as varchar(10)) as dtype
from #tmp a left join b_depot_kdset b on(a.depot_id=b.depot_id and a.set_year=b.set_year)
left join b_depot c on a.depot_id=c.id

");
            DAScjs dao = new DAScjs();
            using (DbBase db = this.self.GetDbBase())
            {
                // The drop, create, inserts and select run as one batch on one connection inside a
                // transaction, so the temp table that the select reads is the one this batch just
                // filled.
                db.BeginTransaction();
                var dba1 = dao.query(db, sb.ToString(), null);
                db.Commit();
                data.Data = JsonHelper.ModelToJson(dba1);
            }
            return data;
        }


        /// <summary>
        /// Creates the yearly settings row for each (depot_id, set_year) pair that does not have
        /// one yet. It then returns the same shape as QueryKdsetMain, so the client can refresh its
        /// list from the response.
        /// </summary>
        [Cloud.Public.ApiAttr("business.scjs.setyear.add", "建立年份")]
        public CloudDataEntity CreatSetYear()
        {
            var data = new CloudDataEntity();

            DbArray dba = this.self.GetDbArray;
            foreach (DbObject dbo in dba)//检查数据
            {
                string depot_id = dbo.GetString("depot_id");
                int set_year = dbo.GetInt32("set_year");
                this.self.CheckStringParams("店铺编号", depot_id, true);
                this.self.CheckIntParams("建立年份", set_year, true);
            }

            StringBuilder sb = new StringBuilder();
            sb.Append(@"
IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
( 
 [dtype] int,
 [depot_id] VARCHAR(50),
 [set_year] int,
);
");
            foreach (DbObject dbo in dba)
            {
                // Every new settings row starts with dtype 0. The cast only pins the literal to an
                // int inside string.Format.
                sb.Append(string.Format("insert into #tmp(dtype,depot_id,set_year)values({0},{1},{2});"
                    ,(int)0, SqlText(dbo.GetString("depot_id")), dbo.GetInt32("set_year")));
            }

            // MERGE inserts only when no row matches, and the matched branch is commented out. A
            // pair that already exists keeps its id, dtype and creation fields, so calling this
            // again for the same pair adds nothing.
            sb.Append(@"
merge into b_depot_kdset as t
using
(
select * from #tmp
) as s on t.depot_id=s.depot_id and t.set_year=s.set_year
when not matched then insert(id,dtype,depot_id,set_year,cr_date,cr_name)values(dbo.func_newid(),s.dtype,s.depot_id,s.set_year,getdate(),@username);
--when matched then update set t.dtype=s.dtype,t.update_date=getdate(),t.update_name=@username;

--返回数据
select 
case when b.id is null then '' else cast(b.id as varchar(50)) end as id,
case when b.id is NULL then 0 else 1 end as states,
c.id as depot_id,
c.depotid,
c.s_name as depotname,
c.st_area,
cast(isnull(b.dtype,0) as varchar(10)) as dtype
from #tmp a left join b_depot_kdset b on(a.depot_id=b.depot_id and a.set_year=b.set_year)
left join b_depot c on a.depot_id=c.id

");
            DAScjs dao = new DAScjs();
            using (DbBase db = this.self.GetDbBase())
            {
                db.BeginTransaction();
                // The @username parameter in the MERGE insert is bound from UserName through this
                // anonymous object. The SQL text has no other parameters.
                var dba1 = dao.query(db, sb.ToString(), new { username = this.self.UserName });
                db.Commit();
                data.Data = JsonHelper.ModelToJson(dba1);
            }
            return data;
        }
        #endregion


        /// <summary>
        /// Replaces all twelve month ranges of one setting, whose id is stored as code in
        /// b_depot_kdsub. The client supplies only the first month's begin and end dates, and the
        /// other months are derived from them.
        /// </summary>
        [Cloud.Public.ApiAttr("business.scjs.subdate.set", "设置日期")]
        public CloudDataEntity CreatDate()
        {
            var data = new CloudDataEntity();
            DbArray dba = this.self.GetDbArray;
            DAScjs dao = new DAScjs();

            using (DbBase db = this.self.GetDbBase())
            {
                // In this first pass both dates go through Convert.ToDateTime, which throws on
                // text it cannot parse. Bad dates in any row therefore fail the request before any
                // SQL is built or run.
                foreach (DbObject dbo in dba)//检查数据
                {
                    string id = dbo.GetString("id");
                    string depot_id = dbo.GetString("depot_id");
                    string depotname = dbo.GetString("depotname");
                    int set_year = dbo.GetInt32("set_year");
                    int set_month = 0;
                    string begdate = dbo.GetString("begdate");
                    string enddate = dbo.GetString("enddate");
                    this.self.CheckStringParams("id", id, true);
                    this.self.CheckStringParams("店铺编号", depot_id, true);
                    this.self.CheckIntParams("建立年份", set_year, true);
                    this.self.CheckStringParams("第一个月的开始日期", begdate, true);
                    this.self.CheckStringParams("第一个月的结束日期", enddate, true);
                    DateTime d = Convert.ToDateTime(enddate);
                    string endstr1 = d.ToString("yyyy-MM-dd");
                    d = Convert.ToDateTime(begdate);
                    d = d.AddMonths(11);
                    d = d.AddDays(11);
                    string endstr2 = d.ToString("yyyy-MM-dd");
                }

                StringBuilder sb = new StringBuilder();
                foreach (DbObject dbo in dba)
                {
                    string id = dbo.GetString("id");
                    string depot_id = dbo.GetString("depot_id");
                    int set_year = dbo.GetInt32("set_year");
                    int set_month = 0;
                    string begdate = dbo.GetString("begdate");
                    string enddate = dbo.GetString("enddate"); 
                    string endstr3 = dbo.GetString("enddate");

                    // The setting's existing month rows are deleted ahead of its new inserts in
                    // the same batch. Calling this twice therefore leaves twelve rows, not
                    // twenty-four.
                    sb.Append(string.Format("delete from b_depot_kdsub where code={0};", SqlText(id)));
                    // Begin 2024-01-05 and end 2024-02-04 give month 1 = 01-05..02-04, month 2 =
                    // 02-05..03-04, month 3 = 03-05..04-04. Each begin date is the day after the
                    // previous end date.
                    for (int i = 1; i <= 12; i++)
                    {
                        int _month = i;
                        string _begdate = begdate;
                        string _enddate = enddate;
                        DateTime d = Convert.ToDateTime(enddate);
                        d = d.AddDays(1);
                        begdate = d.ToString("yyyy-MM-dd");
                        // Each end date is computed from the original first end date (endstr3)
                        // plus i months, not from the previous month's end. With a first end of
                        // 2024-01-31, the ends are 02-29 and then 03-31. Chaining from 02-29
                        // instead would give 03-29 and drift from there.
                        d = Convert.ToDateTime(endstr3);
                        d = d.AddMonths(i);
                        enddate = d.ToString("yyyy-MM-dd");
                        // The insert uses _begdate and _enddate, which were captured before the
                        // two lines above moved begdate and enddate on to the next month. The
                        // first month keeps the client's raw strings, while later months use
                        // yyyy-MM-dd.
                        sb.Append($@"
insert into b_depot_kdsub(id,code,set_year,set_month,set_beg_date,set_end_date,cr_date,cr_name)
values(dbo.func_newid(),{SqlText(id)},{set_year},{_month},{SqlText(_begdate)},{SqlText(_enddate)},getdate(),@username);
                        ");
                    }

                }

                // All deletes and inserts for every depot in the request run as one batch in a
                // single transaction.
                db.BeginTransaction();
                dao.executeSql(db, sb.ToString(), new { username = this.self.UserName });
                db.Commit();
            }
            return data;
        }


        #region 记账第二步，设置扣点

        /// <summary>
        /// Sets a new dtype on one settings row and then calls delkdsub with the same id. The two
        /// calls are separate statements and are not wrapped in BeginTransaction here.
        /// </summary>
        [Cloud.Public.ApiAttr("business.scjs.kddtype.change", "变更dtype")]
        public CloudDataEntity Changekddtype()
        {
            var data = new CloudDataEntity();
            string id = this.self.GetDbObject.GetString("id");
            string dtype = this.self.GetDbObject.GetString("dtype");
            this.self.CheckStringParams("id", id, true);
            this.self.CheckStringParams("dtype", dtype, true);

            DAScjs dao = new DAScjs();
            using (DbBase db = this.self.GetDbBase())
            {
                dao.updatemain(db, new { dtype = Convert.ToInt32(dtype), update_date = this.self.GetDate, update_name = this.self.UserName }, new { id = id });
                dao.delkdsub(db, id);
            }
            return data;
        }


        /// <summary>
        /// Updates dates and rate fields month by month, one b_depot_kdsub row per array element,
        /// all inside one transaction. The check helpers run inside the loop, so a failing row
        /// throws before Commit, and the updates already sent for earlier rows never reach Commit.
        /// </summary>
        [Cloud.Public.ApiAttr("business.scjs.kdsub.save", "保存扣点相关设置")]
        public CloudDataEntity Savekdsub()
        {
            var data = new CloudDataEntity();
            DbArray dba = this.self.GetDbArray;

            DAScjs dao = new DAScjs();
            using (DbBase db = this.self.GetDbBase())
            {
                db.BeginTransaction();
                foreach (DbObject dbo in dba)
                {
                    string id = dbo.GetString("id");
                    string depot_id = dbo.GetString("depot_id");
                    int set_year = dbo.GetInt32("set_year");
                    string depotname = dbo.GetString("depotname");
                    string set_beg_date = dbo.GetString("set_beg_date");
                    string set_end_date = dbo.GetString("set_end_date");
                    object k_dis = dbo.GetValue("k_dis");
                    object y_sums = dbo.GetValue("y_sums");
                    object y_dis = dbo.GetValue("y_dis");

                    this.self.CheckStringParams("id", id, true);
                    this.self.CheckStringParams("开始日期", set_beg_date, true);
                    this.self.CheckStringParams("结束日期", set_end_date, true);

                    // The dates are compared as parsed DateTime values, not as strings. A begin
                    // date equal to the end date is accepted.
                    if (Convert.ToDateTime(set_beg_date) > Convert.ToDateTime(set_end_date))
                    {
                        throw new Exception("开始日期不能大于结束日期!");
                    }
                    // k_dis, y_sums and y_dis are passed through as raw objects from GetValue. No
                    // type or range is applied to them here.
                    dao.updatesub(db, new { set_beg_date = set_beg_date, set_end_date = set_end_date,k_dis=k_dis,y_sums=y_sums,y_dis=y_dis, update_date = this.self.GetDate, update_name = this.self.UserName }, new { id = id });
                }
                db.Commit();
            }
            return data;
        }


        /// <summary>
        /// Applies one value to a single field of every month row whose code equals the given id.
        /// For example, {id:"A", type:1, nums:500} sets y_sums to 500 on all of setting A's months.
        /// </summary>
        [Cloud.Public.ApiAttr("business.scjs.kdsub.edit", "批量设置扣点与金额")]
        public CloudDataEntity Setkdsub()
        {
            var data = new CloudDataEntity();
            DbArray dba = this.self.GetDbArray;

            foreach (DbObject dbo in dba)//检查数据
            {
                string id = dbo.GetString("id");
                int type = dbo.GetInt32("type");
                decimal nums = dbo.GetDecimal("nums");

                this.self.CheckStringParams("id", id, true);
                this.self.CheckIntParams("type", type, true);
                this.self.CheckDecimalParams("nums", nums, true);

            }

            StringBuilder sb = new StringBuilder();
            foreach (DbObject dbo in dba)
            {
                int type = dbo.GetInt32("type");
                // type picks the column: 0 updates k_dis, 1 updates y_sums, 2 updates y_dis. Any
                // other type adds no statement for that row. The decimal is formatted straight
                // into the SQL text, not bound as a parameter.
                if(type==0)
                {
                    sb.Append(string.Format("update a set a.k_dis={0} from b_depot_kdsub a where a.code={1};", dbo.GetDecimal("nums"),SqlText(dbo.GetString("id"))));
                }else if(type==1)
                {
                    sb.Append(string.Format("update a set a.y_sums={0} from b_depot_kdsub a where a.code={1};", dbo.GetDecimal("nums"), SqlText(dbo.GetString("id"))));
                }
                else if (type == 2)
                {
                    sb.Append(string.Format("update a set a.y_dis={0} from b_depot_kdsub a where a.code={1};", dbo.GetDecimal("nums"), SqlText(dbo.GetString("id"))));
                }
            }
            DAScjs dao = new DAScjs();

            using (DbBase db = this.self.GetDbBase())
            {
                db.BeginTransaction();
                // No parameters are bound here because this batch has no @ placeholders.
                dao.executeSql(db, sb.ToString(), new { });
                db.Commit();
            }
            return data;
        }
        #endregion
        #region 记账第3步，设置收款方式
        /// <summary>
        /// 获取所有的收款方式- 缺省创建了状态6的数据
        /// </summary>
        /// <returns></returns>
        [Cloud.Public.ApiAttr("business.scjs.skfs.query", "查询收款方式")]
        public CloudDataEntity Queryskfs()
        {
            var data = new CloudDataEntity();
            DAScjs dao = new DAScjs();
            using (DbBase db = this.self.GetDbBase())
            {
                // Only passes the query result through as JSON. The rows themselves come entirely
                // from DAScjs.queryskfs.
                DbArray dba = dao.queryskfs(db);
                data.Data = JsonHelper.ModelToJson(dba);
            }
            return data;
        }

        /// <summary>
        /// 设置收款方式
        /// </summary>
        /// <returns></returns>
        [Cloud.Public.ApiAttr("business.scjs.skfs.edit", "修改收款方式")]
        public CloudDataEntity saveskfs()
        {
            var data = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                DAScjs dao = new DAScjs();

                // lookid picks the record, and only the two flags by_set5 and by_set6 are written.
                // GetBoolean decides what value an absent key produces.
                string lookid = this.self.GetDbObject.GetString("lookid");
                bool by_set5 = this.self.GetDbObject.GetBoolean("by_set5");
                bool by_set6 = this.self.GetDbObject.GetBoolean("by_set6");
                object update = new { by_set5 = by_set5, by_set6 = by_set6 };
                dao.saveskfs(db, update, lookid);
            }
            return data;
        }
        #endregion

        #region 记账第4步，设置科目
        /// <summary>
        /// 判断商场结算科目是否已经启用
        /// </summary>
        /// <returns></returns>
        [Cloud.Public.ApiAttr("business.scjs.sckm.query", "查询商场科目")]
        public CloudDataEntity QuerySckm()
        {
            var data = new CloudDataEntity();
            DAScjs dao = new DAScjs();
            using (DbBase db = this.self.GetDbBase())
            {
                // Returns whatever querysckm yields with no filtering here. CerteditSetdepots uses
                // the same query when it generates detail rows.
                DbArray dba = dao.querysckm(db);
                data.Data = JsonHelper.ModelToJson(dba);
            }
            return data;
        }

        [Cloud.Public.ApiAttr("business.scjs.sckm.edit", "修改商场结算科目")]
        public CloudDataEntity savesckm()
        {
            var data = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                DAScjs dao = new DAScjs();
                DbObject dbo = this.self.GetDbObject;
                string id = dbo.GetString("id");
                int states = dbo.GetInt32("states");
                string code = dbo.GetString("code");
                string name = dbo.GetString("name");
                object showorder = dbo.GetValue("showorder");
                string comment = dbo.GetString("comment");

                // A non-empty id means edit, and an empty one means create. The states value read
                // above is used only on the create path.
                if (!string.IsNullOrEmpty(id))//修改科目
                {
                    object update;
                    // Having a states key at all turns the call into a pure enable/disable switch
                    // that touches only that column. Without the key, name is required, and name,
                    // showorder and comment are updated together.
                    if (dbo.ContainsKey("states"))
                    {
                        update = new { states = dbo.GetInt32("states") };
                    }
                    else
                    {
                        this.self.CheckStringParams("name", name, true);
                        update = new { name = name, showorder = showorder, comment = comment };
                    }
                    dao.savesckm(db, update, id);
                }
                else
                {
                    //新建科目
                    id = this.self.NewId;
                    dao.addsckm(db, new
                    {
                        id = id,
                        states = states,
                        code = code,
                        name = name,
                        showorder = showorder,
                        comment = comment,
                        cr_date = this.self.GetDate,
                        cr_name = this.self.UserName
                    });
                    data.Data = id;

                }
            }
            return data;
        }

        [Cloud.Public.ApiAttr("business.scjs.sckm.del", "删除商场结算科目")]
        public CloudDataEntity delsckm()
        {
            var data = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                DAScjs dao = new DAScjs();
                DbObject dbo = this.self.GetDbObject;
                // The id goes to delsckm unchecked. What an empty or unknown id does is left to
                // that data-access call.
                string id = dbo.GetString("id");
                dao.delsckm(db, id);
            }
            return data;
        }

        #endregion

        #region 费用凭证录入

        /// <summary>
        /// 显示当前用户视野里能看到的单据
        /// </summary>
        /// <returns></returns>
        [Cloud.Public.ApiAttr("business.scjs.certbills.get", "费用凭证录入单据列表查询")]
        public CloudDataEntity GetBillListPager()
        {
            var data = new CloudDataEntity();
            var pageTable = new DbPageTable();

            using (DbBase db = this.self.GetDbBase())
            {
                DAScjs dao = new DAScjs();
                // The page index and size come from request values, while GetBillsPager receives
                // the whole Params collection for any other filters. The year_month decoration
                // below runs after the connection is disposed, because it touches only rows that
                // are already in memory.
                pageTable.PageIndex = this.self.Get("pageindex").ToInt32();
                pageTable.PageSize = this.self.Get("pagesize").ToInt32();
                pageTable = dao.GetBillsPager(db, pageTable, this.self.Params);
            }
            foreach (DbObject dbo in pageTable.Data)
            {
                dbo.Set("year_month", dbo.GetString("set_year") + "-" + dbo.GetString("set_month").PadLeft(2, '0'));
            }
            data.Data = JsonHelper.ModelTofastJSON(pageTable.Data);
            data.RecordCount = pageTable.RecordCount;
            return data;
        }

        /// <summary>
        /// 打开单据
        /// </summary>
        /// <returns></returns>
        [Cloud.Public.ApiAttr("business.scjs.certbill.get", "费用凭证录入单据查询")]
        public CloudDataEntity GetBillInfo()
        {
            var data = new CloudDataEntity();
            string id = this.self.GetDbObject.GetString("id");
            using (DbBase db = this.self.GetDbBase())
            {
                DAScjs dao = new DAScjs();
                DbObject dbomain = dao.GetBillInfo(db, id);
                DbObject all = new DbObject();
                // The response bundles three JSON parts: the bill header with year_month added,
                // the subject list from QueryEnableSckms, and the bill's detail rows. An unknown
                // id returns an empty string instead of an object.
                if (dbomain != null)
                {
                    dbomain.Set("year_month", dbomain.GetString("set_year") + "-" + dbomain.GetString("set_month").PadLeft(2, '0'));
                    all.Set("main", JsonHelper.ModelToJson(dbomain));
                    all.Set("sckms", JsonHelper.ModelToJson(dao.QueryEnableSckms(db)));
                    all.Set("subs", JsonHelper.ModelToJson(dao.GetBillsubs(db, id)));
                    data.Data = JsonHelper.ModelToJson(all);
                }
                else
                {
                    data.Data = "";
                }
            }
            return data;
        }

        /// <summary>
        /// 设置店铺  加店 跟据选的店铺，启用科目，生成相应的明细
        /// </summary>
        /// <returns></returns>
        [Cloud.Public.ApiAttr("business.scjs.certedit.setdepots", "设置店铺")]
        public CloudDataEntity CerteditSetdepots()
        {
            var data = new CloudDataEntity();
            using (DbPower power = this.self.GetDbPower())
            {
                using (DbBase db = this.self.GetDbBase())
                {
                    DAScjs dao = new DAScjs();
                    DbObject dbomain = this.self.GetDbObject;
                    string p_id = dbomain.GetString("id");
                    this.self.CheckStringParams("单据id", p_id, true);
                    // Only draft bills may get new depots. getstates also throws when the bill
                    // does not exist.
                    if (getstates("u_certedit", p_id) > 0)
                    {
                        throw new Exception("非草稿状态的单不允许编辑！");
                    }

                    DbArray subs = dao.GetBillsubs(db, p_id);
                    DbArray alldepots = dao.GetSelectDpts(db, power.Database, this.self.UserId);
                    DbArray sckms = dao.querysckm(db);

                    StringBuilder sb = new StringBuilder();

                    // A depot is skipped when any detail row already carries its depot_id.
                    // Subjects added later are therefore never filled in for depots that are
                    // already on the bill.
                    foreach (DbObject dbodepot in alldepots)
                    {
                        string depot_id = dbodepot.GetString("depot_id");
                        bool exists = false;
                        foreach (DbObject dbosub in subs)
                        {
                            if (dbosub.GetString("depot_id") == depot_id)
                            {
                                exists = true;
                                break;
                            }
                        }
                        if (!exists)
                        {
                            // A missing depot gets one detail row for each subject. With 3
                            // selected depots, 1 already on the bill and 4 subjects, the batch
                            // holds 2 × 4 = 8 inserts.
                            foreach (DbObject dbosckm in sckms)
                            {
                                sb.Append($@"
insert into u_certeditsub(id,code,depot_id,sckm_id,cr_date,cr_name)
values(dbo.func_newid(),{SqlText(p_id)},{SqlText(depot_id)},{SqlText(dbosckm.GetString("id"))},getdate(),@username);
");
                            }

                        }

                    }
                    db.BeginTransaction();
                    dao.executeSql(db, sb.ToString(), new { username = this.self.UserName });
                    db.Commit();
                }
            }
            return data;
        }


        /// <summary>
        /// 保存凭证单据主表
        /// </summary>
        /// <returns></returns>
        [Cloud.Public.ApiAttr("business.scjs.cert.bill.save", "保存费用录入单")]
        public CloudDataEntity SaveCertBill()
        {
            var data = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                DAScjs dao = new DAScjs();
                DASystemFormBill daBill = new DASystemFormBill();
                string id = string.Empty;
                string code = string.Empty;

                id = this.self.GetDbObject.GetString("id");
                code = this.self.GetDbObject.GetString("code");

                string year_month = this.self.GetDbObject.GetString("year_month");
                string comment = this.self.GetDbObject.GetString("comment");
                // year_month must contain '-': "2024-03" gives set_year "2024" and set_month "03".
                // Text without '-' makes [1] throw IndexOutOfRangeException, and a null value
                // throws NullReferenceException.
                string set_year = year_month.Split('-')[0];
                string set_month = year_month.Split('-')[1];


                // An existing id updates only year, month and comment on a draft bill. In that
                // case the code sent back is simply the one the client sent in.
                if (!string.IsNullOrEmpty(id))
                {
                    if (getstates("u_certedit", id) > 0)
                    {
                        throw new Exception("非草稿状态的单不允许编辑！");
                    }
                    dao.UpdateCertBill(db, new { set_year = set_year, set_month = set_month,
                        comment = comment }
                        , id);
                }
                else
                {
                    id = this.self.NewId;
                    // A new bill gets its id from NewId and its document number from GetID under
                    // the expense-entry form type. The bill starts as states 0, which is draft.
                    code = daBill.GetID(db, EnumFormType.财务费用录入单, this.self.UserId, id);
                    dao.SaveCertBill(db, new
                    {
                        id = id,
                        states = 0,
                        subs = 0,
                        code = code,
                        set_year = set_year,
                        set_month = set_month,
                        cr_name = this.self.UserName,
                        cr_date = this.self.GetDate,
                        update_num = 0,
                        update_states = 0,
                        comment = comment
                    });
                }
                // The response always carries both id and code, so after a create the client can
                // switch to editing with the generated values.
                DbObject dboID = new DbObject();
                dboID.Set("id", id);
                dboID.Set("code", code);
                data.Data = JsonHelper.ModelToJson(dboID);
            }
            return data;
        }

        #endregion

        #region 费用凭证录入的明细

        [Cloud.Public.ApiAttr("business.scjs.cert.billsub.save", "保存费用录入单明细")]
        public CloudDataEntity SaveCertBillSub()
        {
            var data = new CloudDataEntity();
            var arraySub = this.self.GetDbArray;
            DAScjs dao = new DAScjs();
            using (DbBase db = this.self.GetDbBase())
            {
                foreach (var sub in arraySub)
                {
                    string subid = string.Empty;
                    string depotid = string.Empty;
                    string sckmid = string.Empty;
                    decimal sums = 0;
                    subid = sub.GetString("id");
                    depotid = sub.GetString("depot_id");
                    sckmid = sub.GetString("sckm_id");
                    sums = sub.GetDecimal("sums");

                    // Each element updates only sums. The row must match id, depot_id and sckm_id
                    // all at once, so an element whose depot or subject differs from the stored
                    // row changes nothing.
                    dao.UpdateCertBillSub(db,
                        new
                        {
                            sums = sums
                        },
                        new
                        {
                            id = subid,
                            depot_id = depotid,
                            sckm_id = sckmid

                        }
                        );
                }
            }
            return data;
        }
        #endregion

        #region 费用凭证录入的删除

        [Cloud.Public.ApiAttr("business.scjs.cert.bill.del", "删除")]
        public CloudDataEntity DelCertBill()
        {
            var data = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                DAScjs dao = new DAScjs();
                string code = this.self.GetDbObject.GetString("id");
                if (getstates("u_certedit", code) > 0)
                {
                    throw new Exception("非草稿状态的单不允许删除！");
                }

                db.BeginTransaction();
                // DelCertEdit must report at least one affected row. Zero means nothing was
                // deleted, so the transaction is rolled back and an error is raised.
                if (dao.DelCertEdit(db, code) > 0)
                {
                    db.Commit();
                }
                else
                {
                    db.Rollback();
                    throw new Exception("删除失败！");
                }
            }
            return data;
        }


        [Cloud.Public.ApiAttr("business.scjs.cert.billsub.del", "删除明细")]
        public CloudDataEntity DelCertBillSub()
        {
            var data = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                DAScjs dao = new DAScjs();
                string code = this.self.GetDbObject.GetString("id");
                string depotid = this.self.GetDbObject.GetString("depot_id");

                if (getstates("u_certedit", code) > 0)
                {
                    throw new Exception("非草稿状态的单不允许删除！");
                }

                db.BeginTransaction();
                // Removes all detail rows of one depot on this bill, with the same
                // rollback-and-throw rule when nothing is affected.
                if (dao.DelCertEditSub(db, code, depotid) > 0)
                {
                    db.Commit();
                }
                else
                {
                    db.Rollback();
                    throw new Exception("删除失败！");
                }
            }
            return data;
        }
        #endregion

        #region 费用凭证录入的状态操作
        [Cloud.Public.ApiAttr("business.scjs.cert.bill.edit", "编辑状态")]
        public CloudDataEntity Edit()
        {
            var data = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                DAScjs dao = new DAScjs();
                string id = this.self.GetDbObject.GetString("id");
                string editname = this.self.GetDbObject.GetString("typename");
                DateTime dt_date = this.self.GetDbObject.GetDateTime("date");
                DateTime dt_comment = this.self.GetDbObject.GetDateTime("comment");

                int result = 0;
                var arrayResult = new DbArray();
                // typename drives the workflow. "审核" moves 0 to 1, "登账" moves 1 to 2, "反审核" moves
                // 1 back to 0, and "反登账" is always refused. Any other name leaves result at 0 and
                // ends in the failure exception below.
                switch (editname)
                {
                    case "审核":
                        {
                            if (getstates("u_certedit", id) > 0)
                                throw new Exception("非草稿状态的单不允许审核！");
                            // deposit_states and a_states are set alongside states. The date
                            // written as update_date comes from the client's date field, not from
                            // the server clock.
                            result = dao.Edit(db, new { states = 1, deposit_states = 1, a_states = 0, update_name = this.self.UserName, update_date = dt_date }, new { id = id });
                        }
                        break;
                    case "登账":
                        {
                            // Posting requires states to be exactly 1. Draft and posted bills both
                            // fall through to the exception below.
                            if (getstates("u_certedit", id) == 1)
                            {
                                //确定登账就生成收费通知单
                                result = dao.Edit(db, new { states = 2, a_states = 1, deposit_states = 1, update_name = this.self.UserName, update_date = dt_date }, new { id = id });

                                db.Commit();
                                break;
                            }
                            throw new Exception("非审核状态的单不允许登账！");

                        }
                    case "反审核":
                        {
                            if (getstates("u_certedit", id) == 1)
                            {
                                // Reverting an approved bill resets all three state columns to 0
                                // and stamps the server date instead of the client date.
                                result = dao.Edit(db, new { states = 0, deposit_states = 0, a_states = 0, update_name = this.self.UserName, update_date = this.self.GetDate }, new { id = id });
                                break;
                            }
                            throw new Exception("非审核状态的单不允许反审核！");
                        }
                    case "反登账":
                        {
                            throw new Exception("不允许反登账！");
                        }
                    default:
                        break;
                }
                // The check covers both unrecognised names and updates that affected no row,
                // because Edit returns the affected count.
                if (result <= 0)
                    throw new Exception("操作失败！");
            }
            return data;
        }

        #endregion

        #region 扣款单

        /// <summary>
        /// 扣款单编辑状态 审核
        /// </summary>
        /// <returns></returns>
        [Cloud.Public.ApiAttr("business.mall.bill.edit", "编辑状态")]
        public CloudDataEntity EditMall()
        {
            var data = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                DAScjs dao = new DAScjs();
                string id = this.self.GetDbObject.GetString("id");
                string editname = this.self.GetDbObject.GetString("typename");
                DateTime dt_date = this.self.GetDbObject.GetDateTime("date");
                DateTime dt_comment = this.self.GetDbObject.GetDateTime("comment");

                int result = 0;
                var arrayResult = new DbArray();
                // Follows the same state machine as Edit but on u_mall_settlement through
                // EditMall. The one difference is that "反登账" is allowed here.
                switch (editname)
                {
                    case "审核":
                        {
                            if (getstates("u_mall_settlement", id) > 0)
                                throw new Exception("非草稿状态的单不允许审核！");
                            result = dao.EditMall(db, new { states = 1, deposit_states = 1, a_states = 0, update_name = this.self.UserName, update_date = dt_date }, new { id = id });
                        }
                        break;
                    case "登账":
                        {
                            if (getstates("u_mall_settlement", id) == 1)
                            {
                                result = dao.EditMall(db, new { states = 2, a_states = 1, deposit_states = 1, update_name = this.self.UserName, update_date = dt_date }, new { id = id });
                                db.Commit();
                                break;
                            }
                            throw new Exception("非审核状态的单不允许登账！");

                        }
                    case "反审核":
                        {
                            if (getstates("u_mall_settlement", id) == 1)
                            {
                                result = dao.EditMall(db, new { states = 0, deposit_states = 0, a_states = 0, update_name = this.self.UserName, update_date = this.self.GetDate }, new { id = id });
                                break;
                            }
                            throw new Exception("非审核状态的单不允许反审核！");
                        }
                    case "反登账":
                        {
                            // Only a posted bill, with states 2, can be unposted. It returns to
                            // states 1 with a_states 1 and deposit_states 0, so it can then be
                            // reverted again to draft through "反审核".
                            if (getstates("u_mall_settlement", id) == 2)
                            {
                                result = dao.EditMall(db, new { states = 1, a_states = 1, deposit_states = 0, update_name = this.self.UserName, update_date = this.self.GetDate }, new { id = id });
                                break;
                            }
                            throw new Exception("非登账状态的单不允许反登账！");
                        }
                    default:
                        break;
                }
                // An unknown typename or zero affected rows both end in the same failure
                // exception.
                if (result <= 0)
                    throw new Exception("操作失败！");
            }
            return data;
        }


        /// <summary>
        /// 显示当前用户视野里能看到的单据
        /// </summary>
        /// <returns></returns>
        [Cloud.Public.ApiAttr("business.mall.bills.get", "单据分页列表")]
        public CloudDataEntity GetMallBillListPager()
        {
            var data = new CloudDataEntity();
            var pageTable = new DbPageTable();

            using (DbBase db = this.self.GetDbBase())
            {
                DAScjs dao = new DAScjs();
                pageTable.PageIndex = this.self.Get("pageindex").ToInt32();
                pageTable.PageSize = this.self.Get("pagesize").ToInt32();
                // The page index and size are read from the request, and GetMallBillsPager
                // receives the whole Params collection. Unlike GetBillListPager, no year_month
                // field is added to these rows.
                pageTable = dao.GetMallBillsPager(db, pageTable, this.self.Params);
            }

            data.Data = JsonHelper.ModelTofastJSON(pageTable.Data);
            data.RecordCount = pageTable.RecordCount;
            return data;
        }

        /// <summary>
        /// 扣款单 保存表头
        /// </summary>
        /// <returns></returns>
        [Cloud.Public.ApiAttr("business.mall.bill.save", "保存")]
        public CloudDataEntity SaveMallBill()
        {
            var data = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                DAScjs dao = new DAScjs();
                DASystemFormBill daBill = new DASystemFormBill();
                DbObject param = this.self.GetDbObject;

                string id = param.GetString("id");
                string code = param.GetString("code");
                string depot_id = param.GetString("depot_id");
                string kdsub_id = param.GetString("kdsub_id");
                string begdate = param.GetString("begdate");
                string enddate = param.GetString("enddate");
                string comment = param.GetString("comment");

                // The date check runs before the create/update choice, so it applies to both
                // paths. Text that cannot be parsed throws FormatException from
                // Convert.ToDateTime.
                if (Convert.ToDateTime(begdate) > Convert.ToDateTime(enddate))
                {
                    throw new Exception("结算开始日期不能大于结算结束日期！");
                }


                // Updating a draft rewrites depot, month row, dates and comment together. A depot
                // is required only on the create path below.
                if (!string.IsNullOrEmpty(id))
                {
                    if (getstates("u_mall_settlement", id) > 0)
                    {
                        throw new Exception("非草稿状态的单不允许操作！");
                    }
                    dao.UpdateMallBill(db, new { depot_id = depot_id, kdsub_id = kdsub_id, begdate = begdate, enddate = enddate, comment = comment }, id);
                }
                else
                {
                    this.self.CheckStringParams("结算店铺", depot_id, true);
                    id = this.self.NewId;
                    // The document number comes from GetID under the customer-deduction form type.
                    // New bills start with states and m_states both 0.
                    code = daBill.GetID(db, EnumFormType.商场客户扣款, this.self.UserId, id);
                    dao.SaveMallBill(db, new
                    {
                        id = id,
                        depot_id = depot_id,
                        kdsub_id = kdsub_id,
                        states = 0,
                        m_states = 0,
                        code = code,
                        begdate = begdate,
                        enddate = enddate,
                        cr_name = this.self.UserName,
                        cr_date = this.self.GetDate,
                        update_num = 0,
                        update_states = 0,
                        comment = comment
                    });
                }
                DbObject dboID = new DbObject();
                dboID.Set("id", id);
                dboID.Set("code", code);
                data.Data = JsonHelper.ModelToJson(dboID);
            }
            return data;
        }


        [Cloud.Public.ApiAttr("business.mall.bill.params.save", "保存结算单信息")]
        public CloudDataEntity SaveP()
        {
            var data = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                DAScjs dao = new DAScjs();
                DbObject param = this.self.GetDbObject;
                string id = param.GetString("id");
                object oP = param.GetValue("p");
                if (getstates("u_mall_settlement", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许操作！");
                }

                // Only the p column is written, with the value passed through exactly as the
                // client sent it.
                dao.UpdateMallBill(db, new { p = oP }, id);
            }
            return data;
        }


        /// <summary>
        /// 删除单据信息-不可逆
        /// </summary>
        /// <returns></returns>
        [Cloud.Public.ApiAttr("business.mall.bill.del", "删除")]
        public CloudDataEntity DelMallBill()
        {
            var data = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                DAScjs dao = new DAScjs();
                DASystemFormBill daBill = new DASystemFormBill();
                DbObject param = this.self.GetDbObject;

                string id = param.GetString("id");

                if (getstates("u_mall_settlement", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许操作！");
                }

                // The delete runs inside a transaction. What DelMallBill removes beyond the header
                // row is decided by that data-access call.
                db.BeginTransaction();
                dao.DelMallBill(db, id);
                db.Commit();
            }
            return data;
        }

        /// <summary>
        /// 删除单据明细-不可逆
        /// </summary>
        /// <returns></returns>

        [Cloud.Public.ApiAttr("business.mall.item.del", "删除item")]
        public CloudDataEntity DelMallItem()
        {
            var data = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                DAScjs dao = new DAScjs();
                DASystemFormBill daBill = new DASystemFormBill();
                DbObject param = this.self.GetDbObject;

                string id = param.GetString("id");
                string itemid = param.GetString("item_id");

                if (getstates("u_mall_settlement", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许操作！");
                }
                // The item must belong to this bill, which ContainsId checks against the bill's
                // own item list. An item id from another bill is rejected even though the delete
                // itself is by item id alone.
                if (!ContainsId(dao.GetItems(db, id), itemid))
                {
                    throw new Exception("明细不存在！");
                }

                dao.DelMallItem(db, itemid);
            }
            return data;
        }

        /// <summary>
        /// 打开单据
        /// </summary>
        /// <returns></returns>
        [Cloud.Public.ApiAttr("business.mall.bill.get", "获取单据")]
        public CloudDataEntity GetBill()
        {
            var data = new CloudDataEntity();
            string id = this.self.GetDbObject.GetString("id");
            this.self.CheckStringParams("单据id", id, true);
            using (DbBase db = this.self.GetDbBase())
            {
                DAScjs dao = new DAScjs();
                DbObject dbomain = dao.GetMallBillInfo(db, id);
                DbObject all = new DbObject();
                DbArray subArray = dao.GetSubs(db, id);
                DbArray itemArray = dao.GetItems(db, id);

                // The difference fields are worked out here and not stored. For example,
                // sys_discount 20 and sc_scale 5 give sum_discount 25, and then sc_discount 22
                // gives cy_discount 3.
                foreach (DbObject sub in subArray)
                {
                    sub.Set("sum_discount", sub.GetDecimal("sys_discount") + sub.GetDecimal("sc_scale"));
                    sub.Set("cy_xpsums", sub.GetDecimal("sys_xpsums") - sub.GetDecimal("sc_xpsums"));
                    // This line reads sum_discount, which is set two lines above, so the order of
                    // these assignments matters.
                    sub.Set("cy_discount", sub.GetDecimal("sum_discount") - sub.GetDecimal("sc_discount"));
                    sub.Set("cy_spsums", sub.GetDecimal("sys_spsums") - sub.GetDecimal("sc_spsums"));
                }
                all.Set("main", JsonHelper.ModelToJson(dbomain));

                all.Set("subs", JsonHelper.ModelToJson(subArray));
                all.Set("items", JsonHelper.ModelToJson(itemArray));

                data.Data = JsonHelper.ModelToJson(all);
            }
            return data;
        }

        /// <summary>
        /// 初步生成一个表头和2个结果
        /// 已经生成过的 有结果的，不会重复生成
        /// 账目数据生成
        /// </summary>
        /// <returns></returns>
        [Cloud.Public.ApiAttr("business.mall.bill.refresh", "刷新单据")]
        public CloudDataEntity RefreshMallBill()
        {
            var data = new CloudDataEntity();
            string id = this.self.GetDbObject.GetString("id");
            this.self.CheckStringParams("单据id", id, true);

            using (DbBase db = this.self.GetDbBase())
            {
                DAScjs dao = new DAScjs();
                DbObject dbomain = dao.GetMallBillInfo(db, id);
                string begdate = dbomain.GetString("begdate");
                string enddate = dbomain.GetString("enddate");
                string kdsub_id = dbomain.GetString("kdsub_id");
                // The rebuild is driven by the stored header, not by request values. An unknown id
                // leaves dbomain null, and the GetString calls above then throw before anything is
                // rebuilt.
                dao.RefreshMallBill(db, id,dbomain.GetString("depot_id"),begdate,enddate,kdsub_id);

                DbArray itemArray=dao.GetItems(db,id);
                // Fee items are seeded only when the bill has none. Items that were added or
                // edited by hand survive later refreshes without being duplicated.
                if(itemArray.Count==0)
                {
                    //费用和保底管理费的信息-业务上认为除了外来数据，自己之前没有任何费用信息，因此只取外来数据
                    dao.AddMallItems(db, id);
                }
            }
            return data;
        }

        [Cloud.Public.ApiAttr("business.mall.bill.sub.edit", "编辑sub")]
        public CloudDataEntity EditMallSub()
        {
            var data = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                DAScjs dao = new DAScjs();
                DASystemFormBill daBill = new DASystemFormBill();
                DbObject param = this.self.GetDbObject;

                string id = param.GetString("id");
                var sub_id = param.GetString("sub_id");
                var sc_xpsums= param.GetValue("sc_xpsums");
                var sc_discount = param.GetValue("sc_discount");
                var sc_spsums = param.GetValue("sc_spsums");
                var cy_type = param.GetValue("cy_type");
                var comment = param.GetValue("comment");

                if (getstates("u_mall_settlement", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许操作！");
                }
                // The sub row must belong to this bill before its sc_* fields, cy_type and comment
                // are overwritten.
                if (!ContainsId(dao.GetSubs(db, id), sub_id))
                {
                    throw new Exception("明细不存在！");
                }
                dao.UpdateMallSub(db
                    ,new { sc_xpsums = sc_xpsums, sc_discount = sc_discount, sc_spsums = sc_spsums,cy_type=cy_type ,comment=comment}, sub_id);

            }
            return data;
        }

        [Cloud.Public.ApiAttr("business.mall.bill.item.edit", "编辑item")]
        public CloudDataEntity EditMallItem()
        {
            var data = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                DAScjs dao = new DAScjs();
                DASystemFormBill daBill = new DASystemFormBill();
                DbObject param = this.self.GetDbObject;

                string id = param.GetString("id");
                string item_id = param.GetString("item_id");
                var itemname = param.GetValue("itemname");
                var d1 = param.GetValue("d1");
                var d2 = param.GetValue("d2");
                var d3 = param.GetValue("d3");
                var d4 = param.GetValue("d4");
                var d5 = param.GetValue("d5");
                var d6 = param.GetValue("d6");
                var d7 = param.GetValue("d7");
                var d8 = param.GetValue("d8");
                var comment= param.GetValue("comment");

                this.self.CheckObjectParams("税后费用项目", itemname, true);

                if (getstates("u_mall_settlement", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许操作！");
                }
                // An empty item_id means add: the new item takes the next showorder for this bill
                // and its new id is returned in Data.
                if(string.IsNullOrEmpty(item_id))
                {
                    int showorder = dao.GetAddMallItemShowOrder(db, id);
                    var data_add = new { id = this.self.NewId, p_id = id, itemname = itemname, showorder = showorder, d1 = d1, d2 = d2, d3 = d3, d4 = d4, d5 = d5,
                        d6 = d6, d7 = d7, d8 = d8,comment=comment };
                    dao.AddMallItem(db, data_add);
                    data.Data = data_add.id;
                }
                else
                {
                    // The update matches both id and p_id, so an item id that belongs to another
                    // bill changes no row.
                    dao.UpdateMallItem(db
                        , new { itemname = itemname, d1 = d1, d2 = d2, d3 = d3, d4 = d4, d5 = d5, d6 = d6, d7 = d7, d8 = d8,comment=comment }
                        , new { id = item_id, p_id = id });
                }
            }
            return data;
        }
        #endregion
        /// <summary>
        /// Reads a bill's states value and throws when the bill is missing. Every draft check in
        /// this class also serves as an existence check through this method.
        /// </summary>
        private int getstates(string tablename, string id)
        {
            // It opens its own DbBase separate from the caller's, so the state it reads is not
            // taken from the caller's open transaction.
            using (DbBase db = this.self.GetDbBase())
            {
                DAScjs dao = new DAScjs();
                DbObject data = dao.GetBillStates(db, tablename, id);
                if (data == null)
                {
                    throw new Exception("单据不存在！");
                }
                return data.GetInt32("states");
            }
        }

        /// <summary>
        /// Does a linear, case-sensitive scan comparing each row's id string with the given id. It
        /// returns false for an empty array.
        /// </summary>
        private static bool ContainsId(DbArray array, string id)
        {
            foreach (DbObject dbo in array)
            {
                if (dbo.GetString("id") == id)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a T-SQL string literal by doubling embedded single quotes and wrapping the result
        /// in quotes. For example, O'Neil becomes 'O''Neil'.
        /// </summary>
        private static string SqlText(object value)
        {
            return "'" + Convert.ToString(value).Replace("'", "''") + "'";
        }

    }
}
