/*
 * Handles the ext variant of merchant bills: u_certmchext headers with u_certsubext details joined
 * on code = id. It covers paging, CRUD, recalculating a merchant's balance and a merchant period
 * report. Deletes always remove details before the header. Only posted bills (sure > 0) feed
 * CalcMchCertext, GetData and GetDataSub.
 */
using System;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
namespace BRARINO.Finance.DataAccess
{
    public partial class DAMerchantCert
    {

        /// <summary>
        /// Pages bill headers with their detail totals. The left join keeps bills that have no
        /// details, whose sums are then null.
        /// </summary>
        public DbPageTable GetBillsPager(DbBase db, DbPageTable pt,CloudParamEntity p) 
        {
            StringBuilder s = new StringBuilder();
            // wssums is filled when yfsums exceeds yssums, and yssums2 when yssums exceeds yfsums.
            // With equal totals both are null.
            s.AppendLine(@"SELECT 
a.id,
a.states,
a.code,
cast(a.set_date as date) as set_date,
a.comment,
a.cr_name,
a.chk_name,
a.sure_name,
a.cr_date,
a.chk_date,
a.sure_date,
jms.merchantid,
jms.s_name as merchantname,
sum(b.yfsums) as yfsums,
sum(b.yssums) as yssums,
case when isnull(sum(b.yfsums),0)>isnull(sum(b.yssums),0) then isnull(sum(b.yfsums),0)-isnull(sum(b.yssums),0) else null end as wssums,
case when isnull(sum(b.yfsums),0)<isnull(sum(b.yssums),0) then isnull(sum(b.yssums),0)-isnull(sum(b.yfsums),0) else null end as yssums2
FROM u_certmchext a left join u_certsubext b on a.id=b.code
left join b_merchant jms on a.merchant_id=jms.id

");
            // The always-true WHERE 1=1 lets every optional filter below start with "and".
            s.AppendLine(@" WHERE 1=1 ");
            if(p.CheckParameter("filter_states"))
            {
                s.AppendLine("and a.states=@filter_states");
            }

            if(p.CheckParameter("filter_cr_user"))
            {
                // This creator filter compares cr_user with the user's id (p.UserId), not with a
                // name.
                s.AppendLine("and a.cr_user = @filter_username");
            }

            // Values 0, 1 and 2 pick cr_date, chk_date or sure_date for the range. Any other value
            // adds nothing.
            if(p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                        {
                            s.AppendLine(" and a.cr_date between @filter_begdate and @filter_enddate");
                        }
                        if (p.Get("filter_date").Value == "1")
                        {
                            s.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                        }
                        if (p.Get("filter_date").Value == "2")
                        {
                            s.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                        }
            }

            // Head-office users see merchants with s_type 0. Chain-store users see s_type 1 under
            // their own Merchant_Id. Other user types get no merchant clause. Passing
            // filter_merchant switches GetMerchant's first argument from 0 to 1.
            if (p.UserType == EnumUserType.总公司)
            {
                s.AppendFormat(" AND EXISTS({0}) and jms.s_type=0 ",p.GetMerchant(p.CheckParameter("filter_merchant") ? 1 : 0, "a.merchant_id"));
            }
            else if (p.UserType == EnumUserType.连锁店)
            {
                s.AppendFormat(" AND EXISTS({0}) and jms.s_type=1 and jms.parentid=@merchant_id ", p.GetMerchant(p.CheckParameter("filter_merchant") ? 1 : 0, "a.merchant_id"));
            }

            if(p.CheckParameter("filter_search_text"))
            {
                s.AppendLine(@" and (a.code like '%'+@filter_search_text+'%'
                            or a.comment like '%'+@filter_search_text+'%')");
            }

            // The GROUP BY comes after all WHERE fragments and must list every non-aggregated
            // select column, including the cast set_date.
            s.AppendLine(@"
group by a.id,
a.states,
a.code,
cast(a.set_date as date),
a.comment,
a.cr_name,
a.chk_name,
a.sure_name,
a.cr_date,
a.chk_date,
a.sure_date,
jms.merchantid,
jms.s_name
");

            pt.Sql = s.ToString();
            pt.PrimaryKey = "cr_date desc";
            
            // All parameters are bound whether or not their filter was used.
            return ((DbFactory)db).PageQuery(pt, new { 
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                filter_username=p.UserId,
                merchant_id = p.Merchant_Id
            });
        }
        
        //明细
        public DbArray Getsubs(DbBase db, string code)
        {
            // Unlike the pager, the difference columns here fall back to 0, not null, when the
            // amounts do not favour them.
            string sql = string.Format(@"
select 
a.id,
a.boxid,
a.st_km_code,
a.st_km_name,
a.st_zy,
a.yfsums,
a.yssums,
case when isnull(a.yfsums,0)>isnull(a.yssums,0) then isnull(a.yfsums,0)-isnull(a.yssums,0) else 0 end as wssums,
case when isnull(a.yfsums,0)<isnull(a.yssums,0) then isnull(a.yssums,0)-isnull(a.yfsums,0) else 0 end as yssums2,
a.comment
from u_certsubext a
where a.code=@code
");
            return ((DbFactory)db).Query(sql, new { code});
        }

        public void UpdateBill(DbBase db, object data,string id)
        {
            ((DbFactory)db).Update("u_certmchext", data, new { id });
        }

        public void SaveBill(DbBase db, object data) 
        {
            ((DbFactory)db).Insert("u_certmchext", data); 
        }

        /// <summary>
        /// Runs both deletes in one batch, details first, then the header.
        /// </summary>
        public void DelBill(DbFactory db, string id)
        { 
            string sql=string.Format(@"
delete from u_certsubext where code=@id;
delete from u_certmchext where id=@id;
");
            db.Execute(sql, new { id});
        }
        /// <summary>
        /// Returns the header with its merchant fields. The left join keeps the header even when
        /// its merchant row is missing.
        /// </summary>
        public DbObject GetBillInfo(DbBase db ,string id)
        {
            string sql = string.Format(@"
select 
a.id,
a.code,
a.states,
a.bill,
a.set_date,
a.set_fktype,
a.account_name,
a.comment,
b.id as merchant_id,
b.merchantid,
b.s_name as merchantname,
b.parentid,b.s_type
from u_certmchext a left join b_merchant b on a.merchant_id=b.id
where a.id=@id
");
            return ((DbFactory)db).Single(sql, new { id});
        }

        public void DelSub(DbFactory db, string id) 
        {
            string sql = string.Format(@"
delete from u_certsubext where id=@id;
");
            db.Execute(sql, new {id});
        }

        public int Edit(DbBase db, object values, object where)
        {
            return ((DbFactory)db).Update("u_certmchext", values, where);
        }
        
        public void EditBillSub(DbBase db, object data,string id)
        {
            ((DbFactory)db).Update("u_certsubext", data, new { id });
        }

        /// <summary>
        /// Reads the states column from whichever table is named. The name is bracket-quoted per
        /// dotted part because it cannot be a parameter.
        /// </summary>
        public DbObject GetBillStates(DbBase db, string tablename,string id)
        {
            string sql = string.Format(@"
select [states] from {0} where id=@id; 
",QuoteObjectName(tablename));
            return ((DbFactory)db).Single(sql, new { id});
        }

        /// <summary>
        /// Sets the merchant's p_pzsums to yssums minus yfsums across its posted bills. For yssums
        /// 800 and yfsums 300 it becomes 500. With no posted bills the left join gives nulls, which
        /// isnull turns into 0.
        /// </summary>
        public void CalcMchCertext(DbFactory db, string merchant_id)
        {
            string s = string.Format(@"
update a 
set a.p_pzsums=isnull(b.yssums,0)-isnull(b.yfsums,0)
from b_merchant a left join 
(
    select 
    a.merchant_id,
    sum(b.yfsums) as yfsums,
    sum(b.yssums) as yssums
    from u_certmchext a left join u_certsubext b on a.id=b.code
    where 
    a.sure>0
    --and a.sure_date<=GETDATE()
    and a.merchant_id=@merchant_id
    group by a.merchant_id
) b on a.id=b.merchant_id
WHERE a.id=@merchant_id

");
            db.Execute(s, new { merchant_id });
        }
        #region 往来单位报表

        /// <summary>
        /// Builds the merchant balance report for the begdate–enddate range from posted bills. The
        /// opening balance counts bills before begdate, the period sums count bills inside the
        /// range, and the closing balance counts bills up to enddate. Each balance is yfsums minus
        /// yssums.
        /// </summary>
        public DbArray GetData(DbBase db, CloudParamEntity p)
        {
            SqlBuilderEntity s_ = new SqlBuilderEntity((DbFactory)db);
            // Adds the permission clause to the batch ahead of the script. The script seeds #tmp
            // with every id in #jms, so merchants with no posted bills still get a row.
            s_.AddPowerMerchant(p);
            s_.Sql.AppendLine(@"
IF OBJECT_ID('tempdb..#tmp')<>0 DROP TABLE #tmp;
CREATE TABLE #tmp
(
    merchant_id bigint,
    qcsums decimal(18,2),
    bqyfsums decimal(18,2),
    bqyssums decimal(18,2),
    qmsums decimal(18,2),
)

insert into #tmp(merchant_id)
select id from #jms

update a 
set a.qcsums=isnull(b.qcyfsums,0)-isnull(b.qcyssums,0),
 a.bqyfsums=b.bqyfsums,
 a.bqyssums=b.bqyssums,
 a.qmsums=isnull(b.qmyfsums,0)-isnull(b.qmyssums,0)
from #tmp a left join 
(
    select 
    a.merchant_id,
    sum(case when a.sure_date<@begdate then b.yfsums else 0 end) as qcyfsums,
    sum(case when a.sure_date<@begdate then b.yssums else 0 end) as qcyssums,
    sum(case when a.sure_date between @begdate and @enddate then b.yfsums else 0 end) as bqyfsums,
    sum(case when a.sure_date between @begdate and @enddate then b.yssums else 0 end) as bqyssums,
    sum(case when a.sure_date<=@enddate then b.yfsums else 0 end) as qmyfsums,
    sum(case when a.sure_date<=@enddate then b.yssums else 0 end) as qmyssums
    from u_certmchext a left join u_certsubext b on a.id=b.code
    where 
    a.sure>0
    and a.sure_date<=@enddate
    group by a.merchant_id
) b on a.merchant_id=b.merchant_id

update a 
set a.qcsums=null
from #tmp a
where a.qcsums=0;

update a 
set a.qmsums=null
from #tmp a
where a.qmsums=0;

select a.*,b.merchantid, b.s_name as merchantname,b.helpid
from #tmp a left join b_merchant b (nolock) on a.merchant_id=b.id

");
            
            // Only the first ten characters of each date value are kept, then the start and end of
            // day are appended. A value shorter than ten characters makes Substring throw
            // ArgumentOutOfRangeException.
            return s_.Query(new { 
                begdate=p.Get("begdate").Value.Substring(0, 10) + " 00:00:00.000", 
                enddate = p.Get("enddate").Value.Substring(0, 10) + " 23:59:59.888"
            });
        }

        /// <summary>
        /// Lists the detail lines of one merchant's posted bills whose sure_date falls in the
        /// range, in sure_date order. The bounds are passed through as given, unlike GetData.
        /// </summary>
        public DbArray GetDataSub(DbBase db, string merchant_id, string begdate, string enddate)
        {
            string sql = string.Format(@"
select
cast(b.sure_date as date) as sure_date,
b.code,
cast(b.set_date as date) as set_date,
b.set_fktype,
b.account_name,
a.st_km_code,
a.st_km_name,
a.st_zy,
a.yfsums,
a.yssums,
case when isnull(a.yfsums,0)>isnull(a.yssums,0) then isnull(a.yfsums,0)-isnull(a.yssums,0) else 0 end as wssums,
case when isnull(a.yfsums,0)<isnull(a.yssums,0) then isnull(a.yssums,0)-isnull(a.yfsums,0) else 0 end as yssums2,
a.comment
from u_certsubext a left join u_certmchext b on a.code=b.id
where b.sure>0
and b.merchant_id=@merchant_id
and b.sure_date between @begdate and @enddate
order by b.sure_date;
", "");
            return ((DbFactory)db).Query(sql, new { 
                merchant_id,
                begdate,
                enddate
            });
        }
        #endregion
    }
}
