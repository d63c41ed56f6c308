/*
 * Data access for balance documents in vip_balance and their member detail rows in vip_balancesub,
 * which refer to the header through code. query lists headers with state, date, depot and text
 * filters. addsub and the detail methods maintain which members a document covers, along with
 * their balance and gift amounts. check_status and GetVipItem read the document flags and the
 * member account data that a caller checks before acting on a document.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using System;
using System.Linq;
using System.Text;

namespace BRARINO.Vip.DataAccess
{
    /// <summary>
    /// VIP余额记录表
    /// </summary>
    public class DAVipBalanceRecord
    {
        /// <summary>
        /// Only headers with d_type 0, 2 or 3 are listed. One condition is appended for each filter
        /// present, then the SQL and every parameter go to db.PageQuery.
        /// </summary>
        public DbPageTable query(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder strSql = new StringBuilder();

            strSql.AppendLine(@"SELECT a.id,a.states,a.code,a.d_type,a.set_date,a.set_text,a.selltype,a.zsums,a.wsums,a.cr_name
,a.cr_date,a.chk_name,a.depot_id,b.depotid,b.s_name AS depot_name,a.chk_date,a.sure_name,a.sure_date,a.comment,a.chk_sure,a.sure
FROM vip_balance a 
LEFT JOIN b_depot b on b.id=a.depot_id
WHERE a.d_type in (0,2,3)");

            // b comes from a LEFT JOIN, so for agents a header with no matching depot drops out,
            // because its null parentid never equals @parentid.
            if (p.UserType == EnumUserType.Agent)
            {
                strSql.AppendLine(" and b.parentid = @parentid");
            }

            if (p.CheckParameter("filter_states")) //状态
            {
                strSql.AppendLine(@"and a.states=@filter_states");
            }

            if (p.CheckParameter("filter_date")) //日期
            {
                if (p.Get("filter_date").Value == "0")
                {
                    strSql.AppendLine(@" and a.cr_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    strSql.AppendLine(@" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    strSql.AppendLine(@" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }

            // A depot condition is always added, wrapped in exists: GetDepot uses mode 1 when
            // filter_depot is given and mode 0 otherwise.
            if (p.CheckParameter("filter_depot")) //门店
            {
                strSql.AppendFormat(" and exists({0})", p.GetDepot(1, "a.depot_id"));
            }
            else
            {
                strSql.AppendFormat(" and exists({0})", p.GetDepot(0, "a.depot_id"));
            }

            if (p.CheckParameter("filter_search_text")) //搜索框
            {
                string search_text = p.Get("filter_search_text").Value;
                if (!string.IsNullOrWhiteSpace(search_text))
                {
                    strSql.AppendLine(@" and (a.code like '%'+@filter_search_text+'%' 
or a.set_text like '%'+@filter_search_text+'%' 
or a.comment like '%'+@filter_search_text+'%' )");
                }
            }

            pt.Sql = strSql.ToString();
            pt.PrimaryKey = "cr_date desc,code";
            return db.PageQuery(pt, new
            {
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                parentid = p.Parent_Id,
            });
        }

        public void add(DbBase db, object data)
        {
            db.Insert("vip_balance", data);
        }

        public void edit(DbBase db, object data, string p)
        {
            db.Update("vip_balance", data, new { id = p });
        }

        public void del(DbBase db, string id)
        {
            db.Execute("delete from vip_balancesub where code=@id", new { id = id });
            db.Execute("delete from vip_balance where id=@id", new { id = id });
        }

        public void addsub(DbBase db, string id, string table)
        {
            // The source {0} is placed into the SQL as written, so the caller passes a table or
            // subquery whose id column holds vip_user ids. Each id not yet linked to this code
            // gets one new detail row, and ids already linked are skipped.
            string sqlstr = string.Format(@"MERGE dbo.vip_balancesub AS sub
USING
(
	SELECT *
	FROM {0}
	) AS tb ON sub.vipuser_id=tb.id  and sub.code=@id
WHEN NOT MATCHED THEN INSERT(id,code,vipuser_id,cr_date)
VALUES(dbo.func_newid(),@id,tb.id,getdate());", table);
            db.Execute(sqlstr, new { id = id });
        }

        public void delsub(DbBase db, string id)
        {
            db.Execute("delete from vip_balancesub where id=@id", new { id = id });
        }

        public DbPageTable querysub(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder strSql = new StringBuilder();
            // The INNER JOIN to vip_user drops detail rows whose member no longer exists. The
            // depot shown is the member's own depot, not the header's.
            strSql.AppendLine(@"SELECT a.id,a.code,a.comment,a.balance,a.waysums,
	b.vipcode,b.name AS vip_name,b.mobtel AS vip_mobtel,
	c.depotid,c.s_name AS depot_name,b.code as vipuser_code
FROM dbo.vip_balancesub a
INNER JOIN dbo.vip_user  b ON a.vipuser_id=b.id
LEFT JOIN dbo.b_depot c ON b.depot_id = c.id
WHERE a.code=@id");

            pt.Sql = strSql.ToString();
            pt.PrimaryKey = "vipcode asc";
            return db.PageQuery(pt, new { id=p.Get("id").Value});
        }

        /// <summary>
        /// 清除明细
        /// </summary>
        public void clearSub(DbBase db, string code)
        {
            db.Execute("delete from vip_balancesub where code=@code", new { code = code });
        }

        public void editsub(DbBase db, object data, string id)
        {
            db.Update("dbo.vip_balancesub", data, new { id = id });
        }

        /// <summary>
        /// 批量修改VIP卡金额
        /// </summary>
        public void batcheditsub(DbBase db, decimal balance, decimal waysums, DateTime getDate, string userName, string id)
        {
            // Sets the same balance and waysums on every detail row of the document, stamping the
            // update date and user name.
            db.Execute("update dbo.vip_balancesub set balance=@balance,waysums=@waysums,update_date=@getDate,update_name=@userName where code=@id", new { balance = balance, waysums = waysums, getDate = getDate, userName = userName, id = id });
        }

        public DbObject check_status(DbBase db, string id)
        {
            // Returns only the id, check, confirm and sell-type columns that a caller needs to
            // test the document's state.
            return db.Single("select id,chk_sure,sure,selltype from vip_balance where id = @id", new { id = id });
        }
            /// <summary>
        /// 会员资料及账户余额
        /// </summary>
        public DbObject GetVipItem(DbBase db, string vipuser_id)
        {
            // The LEFT JOIN to vip_account still returns a member who has no account row, with the
            // account fields null.
            return db.QueryItem(@"SELECT a.id,a.vipcode,a.name,a.mobtel,
    b.centum account_centum,account_amount,account_money,a.image_url,
    b.balance as account_balance,b.waysums as account_way
FROM dbo.vip_user a
LEFT JOIN dbo.vip_account b ON a.id=b.vipuser_id
WHERE a.id = @vipuser_id", new { vipuser_id = vipuser_id });
        }
}
}
