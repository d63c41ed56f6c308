/*
 * Data access for finance settings and bills: depot settlement periods, payment-method and
 * income/expense item lookups, mall settlement bills and wholesale settlement bills. Every method
 * takes its connection object from the caller and runs one query or one batch on it. Several
 * batches write more than one table, but no method opens a transaction itself. Mall settlement
 * bills are built in three steps: the header is inserted, RefreshMallBill fills the summary lines
 * from confirmed retail sales, and AddMallItems adds item lines from the enabled income/expense
 * items. Paged lists add optional filters to a fixed SELECT and pass every filter parameter each
 * time, whether or not it is used.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Finance.DataAccess
{
    public class DAScjs
    {
        #region 公共部分
        /// <summary>
        /// Lists the depots the user may access (access=1 and selection=1) from a per-user table
        /// whose name is built from dbname and userid, for example dbname "P" and userid "42" give
        /// P.dbo.power_dpt42. Each depot is left-joined to its period setup for set_year. states is
        /// 1 and id holds the setup id when a setup exists; otherwise states is 0, id is '' and
        /// dtype falls back to '0'.
        /// </summary>
        public DbArray GetSelectdpts(DbPower db, string dbbase, string dbname, string userid, int set_year)
        {
            string sql = string.Format(@"
select 
case when c.id is null then '' else cast(c.id as varchar(50)) end as id,
power.id as depot_id,
case when c.id is NULL then 0 else 1 end as states,
b.depotid,
b.s_name as depotname,
b.st_area,
cast(isnull(c.dtype,0) as varchar(10)) as dtype
from {0}.dbo.power_dpt{1} as power 
left join {2}.dbo.b_depot b on power.id=b.id 
left join {2}.dbo.b_depot_kdset c on(c.depot_id=b.id and c.set_year=@set_year)
where power.access = 1 and power.selection=1
order by b.depotid
", dbname, userid, dbbase);

            return db.Query(sql, new { set_year = set_year });
        }

        /// <summary>
        /// Returns one period row of the depot, from a year other than set_year, whose date range
        /// overlaps [d1, d2]. The test NOT(end &lt; d1 OR beg &gt; d2) is the usual
        /// interval-overlap check: 2023-01-01..2023-01-31 against d1=2023-01-15, d2=2023-02-10
        /// overlaps. Dates come back as yyyy-mm-dd (style 23). TOP 1 has no ORDER BY, so which
        /// overlapping row comes back is not fixed.
        /// </summary>
        public DbObject queryUnionDate(DbFactory db, string depot_id, int set_year, string d1, string d2)
        {
            var sql = @"
select top 1 a.set_year,a.set_month,
CONVERT(varchar(100), a.set_beg_date, 23) as set_beg_date,
CONVERT(varchar(100), a.set_end_date, 23) as set_end_date
from
b_depot_kdsub a left join b_depot_kdset b on a.code=b.id
WHERE
b.depot_id=@depot_id and
NOT (a.set_year=@set_year) and
NOT ((a.set_end_date < @d1) OR (a.set_beg_date > @d2))
";

            return db.Single(sql, new { depot_id = depot_id, set_year = set_year, d1 = d1, d2 = d2 });
        }

        /// <summary>
        /// Same overlap check as queryUnionDate, but it leaves out the single period row with the
        /// given id instead of a whole year. A period being edited is therefore not reported as
        /// overlapping itself.
        /// </summary>
        public DbObject queryUnionDate1(DbFactory db, string depot_id, string id, string d1, string d2)
        {
            var sql = @"
select top 1 a.set_year,a.set_month,
CONVERT(varchar(100), a.set_beg_date, 23) as set_beg_date,
CONVERT(varchar(100), a.set_end_date, 23) as set_end_date
from
b_depot_kdsub a left join b_depot_kdset b on a.code=b.id
WHERE
b.depot_id=@depot_id and
NOT (a.id=@id) and
NOT ((a.set_end_date < @d1) OR (a.set_beg_date > @d2))
";

            return db.Single(sql, new { depot_id = depot_id, id = id, d1 = d1, d2 = d2 });
        }
        #endregion

        #region 批发结算方式
        /// <summary>
        /// Deletes every period row whose code is the given setup id, which clears all periods of
        /// that setup in one statement.
        /// </summary>
        public void delkdsub(DbBase db, string id)
        {
            db.Execute("delete from b_depot_kdsub where code=@id", new { id });
        }

        public void executeSql(DbBase db, string sql, object data)
        {
            db.Execute(sql, data);
        }

        public DbArray query(DbBase db, string sql, object data)
        {
            return db.Query(sql, data);
        }

        public DbArray querysubs(DbBase db, string id)
        {
            var sql = "select * from b_depot_kdsub where code=@id";
            return db.Query(sql, new { id });
        }

        /// <summary>
        /// Reaches the period rows through their setup header, so only periods whose header matches
        /// both depot_id and set_year come back.
        /// </summary>
        public DbArray querysubs2(DbBase db, string depot_id, int set_year)
        {
            var sql = @"
select b.* 
from b_depot_kdset a inner join b_depot_kdsub b on a.id=b.code
where a.depot_id=@depot_id and a.set_year=@set_year
";

            return db.Query(sql, new { depot_id = depot_id, set_year = set_year });
        }

        public void updatemain(DbBase db, object values, object where)
        {
            db.Update("b_depot_kdset", values, where);
        }

        public void updatesub(DbBase db, object values, object where)
        {
            db.Update("b_depot_kdsub", values, where);
        }

        #endregion

        #region 收款方式
        /// <summary>
        /// Reads the lookup rows with code 2001 in states -1, 1 or 2, in showorder order. Null
        /// by_set5 and by_set6 come back as bit 0, so callers never see null flags.
        /// </summary>
        public DbArray queryskfs(DbFactory db)
        {
            var sql = @"select 
a.id,
a.states,
a.code,
a.lookid,
a.name,
case when a.by_set5 is null then cast(0 as bit) else a.by_set5 end as by_set5,
case when a.by_set6 is null then cast(0 as bit) else a.by_set6 end as by_set6,
a.cr_name,
a.cr_date
 from b_looksub a 
where a.code=2001 and a.states in(-1,1,2)
order by a.showorder asc;
";
            return db.Query(sql, new { });
        }

        /// <summary>
        /// The row is matched by lookid, not by id.
        /// </summary>
        public void saveskfs(DbBase db, object data, string lookid)
        {
            db.Update("b_looksub", data, new { lookid = lookid });
        }
        #endregion

        #region 收支科目

        public DbArray querysckm(DbFactory db)
        {
            var sql = "select *,id as sckm_id,name as sckmname from b_sckmset order by showorder asc;";
            return db.Query(sql, new { });
        }
        /// <summary>
        /// Same as querysckm, but only rows with states &gt; 0; both methods alias id and name as
        /// sckm_id and sckmname.
        /// </summary>
        public DbArray QueryEnableSckms(DbFactory db)
        {
            var sql = "select *,id as sckm_id,name as sckmname from b_sckmset where states>0 order by showorder asc;";
            return db.Query(sql, new { });
        }

        public void savesckm(DbBase db, object data, string id)
        {
            db.Update("b_sckmset", data, new { id = id });
        }

        /// <summary>
        /// The states=0 condition limits the delete to rows with that state; for any other state
        /// the statement removes nothing and reports nothing.
        /// </summary>
        public void delsckm(DbBase db, string id)
        {
            db.Execute("delete from b_sckmset where id=@id and states=0;", new { id = id });
        }

        public void addsckm(DbBase db, object data)
        {
            db.Insert("b_sckmset", data);
        }
        #endregion

        #region Mall settlement
        public void UpdateMallBill(DbBase db, object data, string id)
        {
            db.Update("u_mall_settlement", data, new { id = id });
        }

        public void UpdateMallSub(DbBase db, object data, string id)
        {
            db.Update("u_mall_settlementsub", data, new { id = id });
        }

        public void UpdateMallItem(DbBase db, object data, object where)
        {
            db.Update("u_mall_settlementitem", data, where);
        }

        public void AddMallItem(DbBase db, object data)
        {
            db.Insert("u_mall_settlementitem", data);
        }

        /// <summary>
        /// Next showorder for a new item line of a bill is the current maximum plus one. With
        /// existing orders 1, 2 and 5 it returns 6; with no lines isnull gives 0 and it returns 1.
        /// </summary>
        public int GetAddMallItemShowOrder(DbBase db, string id)
        {
            string sql = "select isnull(max(showorder),0) as showorder from u_mall_settlementitem where code=@code";
            return db.QueryItem(sql, new { code = id }).GetInt32("showorder") + 1;
        }

        public void SaveMallBill(DbBase db, object data)
        {
            db.Insert("u_mall_settlement", data);
        }

        /// <summary>
        /// Removes item lines, then summary lines, then the header of one mall bill in a single
        /// batch, children before the parent.
        /// </summary>
        public void DelMallBill(DbFactory db, string id)
        {
            var sql = string.Format(@"
delete from u_mall_settlementitem where code=@id;
delete from u_mall_settlementsub where code=@id;
delete from u_mall_settlement where id=@id;
");

            db.Execute(sql, new { id });
        }

        public void DelMallItem(DbFactory db, string id)
        {
            var sql = string.Format(@"
delete from u_mall_settlementitem where id=@id;
");

            db.Execute(sql, new { id });
        }

        /// <summary>
        /// Descending showorder puts the regular-price row (showorder 888888 from RefreshMallBill)
        /// first. SQL Server sorts NULLs lowest, so promotion rows with a null showorder follow it,
        /// ordered by amount descending.
        /// </summary>
        public DbArray GetSubs(DbBase db, string code)
        {
            var sql = string.Format(@"
select 
a.*
from u_mall_settlementsub a
where a.code=@code ORDER BY showorder DESC,sys_spsums DESC;
");

            return db.Query(sql, new { code = code });
        }

        public DbArray GetItems(DbBase db, string code)
        {
            var sql = string.Format(@"
select 
a.*
from u_mall_settlementitem a
where a.code=@code order by a.showorder asc;
");

            return db.Query(sql, new { code = code });
        }

        public DbArray GetDepots(DbBase db, string code)
        {
            var sql = string.Format(@"
select 
a.depot_id,
b.depotid,
b.s_name as depotname,
b.helpid
from u_pricechangestytjdpt a
left join b_depot b on a.depot_id=b.id
where a.code=@code
");

            return db.Query(sql, new { code = code });
        }

        /// <summary>
        /// Pages settlement bills from u_certedit. WHERE 1=1 lets each optional filter begin with
        /// "and".
        /// </summary>
        public DbPageTable GetBillsPager(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            System.Text.StringBuilder sqlSB = new StringBuilder();
            sqlSB.AppendLine(@"SELECT 
a.id,
a.states,
a.code,
a.comment,
a.set_year,
a.set_month,
a.cr_name,
a.chk_name,
a.sure_name,
a.cr_date,
a.chk_date,
a.sure_date

FROM u_certedit a 
");
            sqlSB.AppendLine(" WHERE 1=1 ");
            if (p.CheckParameter("filter_states"))
            {
                sqlSB.AppendLine("and a.states=@filter_states");
            }
            // This filter shows only bills created by the current user; @filter_username comes
            // from p.UserName, not from the request.
            if (p.CheckParameter("filter_cr_user"))
            {
                sqlSB.AppendLine("and a.cr_name = @filter_username");
            }
            // filter_date chooses the date column: "0" created, "1" checked, "2" confirmed; any
            // other value adds no date clause.
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    sqlSB.AppendLine(" and a.cr_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    sqlSB.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    sqlSB.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }
            if (p.CheckParameter("filter_search_text"))
            {
                sqlSB.AppendLine(@" and (a.code like '%'+@filter_search_text+'%'
            or a.comment like '%'+@filter_search_text+'%')");
            }

            pt.Sql = sqlSB.ToString();
            pt.PrimaryKey = "cr_date desc";
            // All parameters are sent on every call, and SQL that does not use some of them
            // ignores them.
            return db.PageQuery(pt, new
            {
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                filter_username = p.UserName
            });
        }

        /// <summary>
        /// Same paging and filters as GetBillsPager over u_mall_settlement, with depot code and
        /// name joined in and an optional depot restriction.
        /// </summary>
        public DbPageTable GetMallBillsPager(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            System.Text.StringBuilder sqlSB = new StringBuilder();
            sqlSB.AppendLine(@"SELECT 
a.id,
a.states,
a.code,
a.depot_id,
b.depotid,
b.s_name as depotname,
a.begdate,
a.enddate,
a.cr_name,
a.chk_name,
a.sure_name,
a.cr_date,
a.chk_date,
a.sure_date,
a.comment

FROM u_mall_settlement a left join b_depot b on a.depot_id=b.id
");
            sqlSB.AppendLine(" WHERE 1=1 ");
            if (p.CheckParameter("filter_states"))
            {
                sqlSB.AppendLine("and a.states=@filter_states");
            }
            if (p.CheckParameter("filter_cr_user"))
            {
                sqlSB.AppendLine("and a.cr_name = @filter_username");
            }
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    sqlSB.AppendLine(" and a.cr_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    sqlSB.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    sqlSB.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }
            // The depot restriction applies only to users of the employee type who send
            // filter_dpt. p.GetDepot supplies the subquery that is matched against a.depot_id
            // inside EXISTS.
            if (p.UserType == EnumUserType.职员)
            {
                if (p.CheckParameter("filter_dpt"))
                {
                    sqlSB.AppendFormat(" and exists({0}) ", p.GetDepot(1, "a.depot_id"));
                }
            }
            if (p.CheckParameter("filter_search_text"))
            {
                sqlSB.AppendLine(@" and (a.code like '%'+@filter_search_text+'%'
            or a.comment like '%'+@filter_search_text+'%')");
            }

            pt.Sql = sqlSB.ToString();
            pt.PrimaryKey = "cr_date desc";
            return db.PageQuery(pt, new
            {
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                filter_username = p.UserName
            });
        }

        public DbObject GetBillInfo(DbBase db, string id)
        {
            var sql = string.Format(@"
select a.*
from u_certedit a
where a.id=@id
");
            return db.Single(sql, new { id = id });
        }

        public DbObject GetMallBillInfo(DbBase db, string id)
        {
            var sql = string.Format(@"
select a.*,b.depotid,b.s_name as depotname
from u_mall_settlement a left join b_depot b on a.depot_id=b.id
where a.id=@id
");
            return db.Single(sql, new { id = id });
        }

        /// <summary>
        /// Rebuilds the summary lines of mall bill id from confirmed retail sales (sure &gt; 0) of
        /// the depot whose sure_date lies between begdate and enddate. Sales are grouped by
        /// promotion, and a null promotion means regular price. sys_xpsums is the sum of
        /// nums*x_price. sys_discount is k_dis of the kdsub row, or 0 when kdsub_id matches none.
        /// sys_spsums = xpsums*(k_dis+sc_scale): 1000 at k_dis 0.3 and sc_scale 0.05 gives 350.
        /// Lines are matched on isnull(salespro_id,0). Existing lines get new amounts but keep
        /// their typename and showorder.
        /// </summary>
        public void RefreshMallBill(DbBase db, string id, string depot_id, string begdate, string enddate, string kdsub_id)
        {
            // The MERGE target is the whole table, so the "t.code=@code" on the
            // not-matched-by-source branch is what keeps the delete to this bill's lines; without
            // it, every other bill's lines would be deleted.
            var sql = string.Format(@"
merge into u_mall_settlementsub t
using
(
    SELECT a.*,
    isnull(b.k_dis,0) as sys_discount,
    isnull(a.sys_xpsums,0)* (isnull(b.k_dis,0)+isnull(a.sc_scale,0)) as sys_spsums
    FROM
    (
        --正价/促销方案名称
        select 
        bb.salespro_id,
        case when bb.salespro_id is null then '正价' else isnull(cc.sales_name,'促销方案名称') end as typename,
        case when bb.salespro_id is null then 888888 else NULL end as showorder,
        sum(dd.nums*dd.x_price) as sys_xpsums,
        ff.sc_scale
        from u_retail aa 
        inner join u_retailsub dd on dd.code=aa.id
        left join u_ordersalespro bb on aa.order_id=bb.code
        left join u_salespro cc on bb.salespro_id=cc.id
        left join u_salespro_depot ff on (ff.code=cc.id and ff.depot_id=aa.depot_id) 
        where 
        aa.sure>0
        and aa.depot_id=@depot_id
        and aa.sure_date between @begdate and @enddate
        group by bb.salespro_id,cc.sales_name,ff.sc_scale
    )a left join b_depot_kdsub b on(b.id=@kdsub_id)
) s on(t.code=@code and ISNULL(t.salespro_id,0)=ISNULL(s.salespro_id,0))
when not matched by target then insert(id,code,salespro_id,typename,showorder,sys_xpsums,sys_discount,sc_scale,sys_spsums)values(dbo.func_newid(),@code,s.salespro_id,s.typename,s.showorder,s.sys_xpsums,s.sys_discount,s.sc_scale,s.sys_spsums)
when matched then update set t.sys_xpsums=s.sys_xpsums,t.sys_discount=s.sys_discount,t.sc_scale=s.sc_scale,t.sys_spsums=s.sys_spsums
when not matched by source and t.code=@code then delete;
");

            db.Execute(sql, new { code = id, depot_id = depot_id, begdate = begdate, enddate = enddate, kdsub_id = kdsub_id });
        }

        public void AddMallItems(DbBase db, string id)
        {
            var sql = string.Format(@"
MERGE INTO u_mall_settlementitem t
USING
(
select aa.* from b_sckmset aa where aa.states=1
)s on(t.code=@id)
WHEN NOT MATCHED THEN INSERT(ID,CODE,ITEMNAME,SHOWORDER)
VALUES(dbo.func_newid(),@id,s.name,s.showorder);
");
            db.Execute(sql, new { id = id });
        }

        #endregion

        #region 批发结算单
        public DbArray GetBillsubs(DbBase db, string id)
        {
            var sql = string.Format(@"
select a.*,b.depotid,b.s_name as depotname
from u_certeditsub a left join b_depot b on a.depot_id=b.id
where a.code=@id
order by b.depotid asc;
");

            return db.Query(sql, new { id = id });
        }

        /// <summary>
        /// Reads the states column of one row, from the table named by tablename.
        /// </summary>
        public DbObject GetBillStates(DbBase db, string tablename, string id)
        {
            var sql = string.Format(@"
select [states] from {0} where id=@id; 
", tablename);
            return db.Single(sql, new { id = id });
        }

        /// <summary>
        /// Returns only the depot ids from the same per-user table that GetSelectdpts uses, with
        /// the same access and selection filter.
        /// </summary>
        public DbArray GetSelectDpts(DbBase db, string powerdb, string userid)
        {
            string sql = string.Format(@"
select 
power.id as depot_id
from {0}.dbo.power_dpt{1} as power
where power.access = 1 and power.selection=1
", powerdb, userid);

            return db.Query(sql, new { });
        }

        public void UpdateCertBill(DbBase db, object data, string id)
        {
            db.Update("u_certedit", data, new { id = id });
        }

        public void UpdateCertBillSub(DbBase db, object data, object where)
        {
            db.Update("u_certeditsub", data, where);
        }

        public void SaveCertBill(DbBase db, object data)
        {
            db.Insert("u_certedit", data);
        }

        /// <summary>
        /// Deletes the header and all its lines in one batch and returns what db.Execute reports.
        /// </summary>
        public int DelCertEdit(DbBase db, string id)
        {
            var sql = @"
delete from u_certedit where id=@id;
delete from u_certeditsub where code=@id;
";
            return db.Execute(sql, new { id });
        }

        /// <summary>
        /// Removes one depot's lines from a settlement bill and leaves the header and the other
        /// depots' lines in place.
        /// </summary>
        public int DelCertEditSub(DbBase db, string code, string depot_id)
        {
            var sql = @"
delete from u_certeditsub where code=@code and depot_id=@depot_id;
";
            return db.Execute(sql, new { code, depot_id });
        }

        public int Edit(DbBase db, object values, object where)
        {
            return db.Update("u_certedit", values, where);
        }

        public int EditMall(DbBase db, object values, object where)
        {
            return db.Update("u_mall_settlement", values, where);
        }
        #endregion
    }
}
