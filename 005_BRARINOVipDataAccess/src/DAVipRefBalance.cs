/*
 * Manages stored-value adjustment documents: headers in vip_balance (only d_type 1 and 4 are
 * listed) and member lines in vip_balancesub, linked by line code = header id. query and querysub
 * page headers and lines. The add, edit and delete methods maintain both tables. synsub fills
 * every line with the negated current account values. The Exists* methods test whether accounts
 * cover a line's amount, either for one member or across a whole document.
 */
#region 命名空间引用
using System;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
#endregion

namespace BRARINO.Vip.DataAccess
{
    /// <summary>
    /// VIP充值
    /// </summary>
    public class DAVipRefBalance
    {
        public DbPageTable query(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            var sql = new StringBuilder();
            sql.AppendLine(
                @"SELECT a.id,a.states,a.code,a.d_type,a.set_date,a.set_text,a.selltype,a.zsums,a.wsums,a.cr_name
,a.cr_date,a.chk_name,a.depot_id,b.depotid,b.s_name AS depot_name,a.chk_date,a.sure_name,a.sure_date,a.comment,a.chk_sure,a.sure
FROM vip_balance a 
LEFT JOIN b_depot b on b.id=a.depot_id
WHERE a.d_type in(1,4)");

            // Store-level users see only documents whose depot has their parent id as parentid;
            // d_type is not narrowed further.
            if (p.UserType == EnumUserType.DPT)
            {
                sql.AppendLine(" and b.parentid=@parent_id");
            }

            if (p.CheckParameter("filter_states"))
            {
                sql.AppendLine("and a.states=@filter_states");
            }
            // The date filter works as in the other query methods: "0" cr_date, "1" chk_date, "2"
            // sure_date, inclusive range, and other values add nothing.
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                    sql.AppendLine(" and a.cr_date between @filter_begdate and @filter_enddate");
                if (p.Get("filter_date").Value == "1")
                    sql.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                if (p.Get("filter_date").Value == "2")
                    sql.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
            }
            if (p.CheckParameter("filter_search_text"))
            {
                string text = p.Get("filter_search_text").Value;
                // Whitespace-only text is skipped; other text must appear in code, set_text or
                // comment.
                if (!string.IsNullOrWhiteSpace(text))
                {
                    sql.AppendLine(
                        @" and (a.code like '%'+@filter_search_text+'%' 
or a.set_text like '%'+@filter_search_text+'%' 
or a.comment like '%'+@filter_search_text+'%' )");
                }
            }

            // A depot permission condition is added in both cases; only the first argument to
            // GetDepot changes with filter_depot.
            if (p.CheckParameter("filter_depot"))
            {
                sql.AppendFormat(" and exists({0})", p.GetDepot(1, "a.depot_id"));
            }
            else
            {
                sql.AppendFormat(" and exists({0})", p.GetDepot(0, "a.depot_id"));
            }
           
           

            pt.Sql = sql.ToString();
            pt.PrimaryKey = "cr_date desc,code";
            // Parameters are always bound; filter_states is converted to an integer, and the dates
            // and text go as strings.
            return db.PageQuery(pt, new
            {
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                parent_id = p.Parent_Id
            });
        }


        public void add(DbBase db, object data)
        {
            db.Insert("vip_balance", data);
        }

        public void edit(DbBase db, object data, string p)
        {
            db.Update("vip_balance", data, new
            {
                id = p
            });
        }

        public void del(DbBase db, string id)
        {
            // Lines are deleted before the header, so no vip_balancesub row is left pointing at a
            // removed document.
            db.Execute("delete from vip_balancesub where code=@id", new { id = id });
            db.Execute("delete from vip_balance where id=@id", new { id = id });
        }

        public void addsub(DbBase db, string id, string table)
        {
            // One line is added per member id in the given table's id column; members already on
            // document id are matched and skipped, so repeated calls do not duplicate lines.
            var sqlStr =
                string.Format(
                    @"MERGE dbo.vip_balancesub AS sub
USING
(
	SELECT *
	FROM {0}
	) AS tb ON sub.vipuser_id=tb.id  and sub.code=@id
WHEN NOT MATCHED THEN INSERT(id,code,vipuser_id,cr_date)
VALUES(dbo.func_newid(),@id,tb.id,getdate());",
                    table);

            // new { id } creates a property named id, which binds to @id in the statement.
            db.Execute(sqlStr, new { id });
        }

        /// <summary>
        /// 删除子表数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void delsub(DbBase db, string id)
        {
            db.Execute("delete from vip_balancesub where id=@id", new { id = id });
        }

        public DbPageTable querysub(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            var sql = new StringBuilder();
            // The account join is LEFT, so members with no vip_account row still appear, with NULL
            // current balance and bonus.
            sql.AppendLine(
                @"SELECT a.id,c.id as vipuser_id,c.code AS vipuser_code,c.name AS vip_name,c.vipcode,b.balance AS vip_balance,b.waysums as vip_waysums,a.balance,a.waysums,a.code,a.comment
FROM dbo.vip_balancesub a
left JOIN dbo.vip_account b ON a.vipuser_id=b.vipuser_id
INNER JOIN dbo.vip_user c ON a.vipuser_id=c.id
WHERE a.code=@id");
            pt.Sql = sql.ToString();
            pt.PrimaryKey = "vipcode asc";
            return db.PageQuery(pt, new { id = p.Get("id").Value });
        }

        /// <summary>
        /// 清空子档数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        public void clearSub(DbBase db, string code)
        {
            db.Execute("delete from vip_balancesub where code=@code", new { code = code });
        }

        /// <summary>
        /// 是否存在VIP
        /// </summary>
        /// <param name="db"></param>
        /// <param name="vipuser_id"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool ExistsVip(DbBase db, string vipuser_id, string id)
        {
            // True when the member already has a line on this document; addsub's MERGE skips such
            // members on its own.
            return
                db.ExistsSql("select 1 from vip_balancesub where vipuser_id=@vipuser_id and code=@id",
                             new { vipuser_id = vipuser_id, id = id });
        }

        public void editsub(DbBase db, object data, string id)
        {
            db.Update("dbo.vip_balancesub", data, new { id = id });
        }

        public bool ExistsAccountBalance(DbBase db, decimal balance, string vipuser_id)
        {
            // Checks a deduction against the stored balance: balance 50 with amount -30 tests 50
            // >= 30 and passes, while -80 fails. A NULL balance counts as 0, and a member with no
            // vip_account row always gives false.
            return
                db.ExistsSql(@"SELECT top 1 1 FROM vip_account
WHERE ISNULL(balance, 0) >= -1 * @balance AND vipuser_id = @vipuser_id", new
                                                                             {
                                                                                 balance = balance,
                                                                                 vipuser_id = vipuser_id
                                                                             });
        }

        public bool ExistsAccountWaysums(DbBase db, decimal waysums, string vipuser_id)
        {
            // The same test as ExistsAccountBalance, applied to the bonus amount waysums.
            return
                db.ExistsSql(@"SELECT top 1 1 FROM vip_account
WHERE ISNULL(waysums, 0) >= -1 * @waysums AND vipuser_id = @vipuser_id", new
                                                                              {
                                                                                  waysums = waysums,
                                                                                  vipuser_id = vipuser_id
                                                                              });
        }

        /// <summary>
        /// 更新子当数据数量
        /// </summary>
        /// <param name="db"></param>
        /// <param name="getDate"></param>
        /// <param name="userName"></param>
        /// <param name="id"></param>
        public void synsub(DbBase db, DateTime getDate, string userName, string id)
        {
            // Each line gets the negated current account values plus the update stamp: balance 80
            // and bonus 10 give a line of -80 and -10. Because of the INNER JOIN, lines whose
            // member has no vip_account row are left unchanged.
            db.Execute(@"
WITH sub AS
(
SELECT b.balance AS balance_account,b.waysums AS waysums_account,a.*
FROM dbo.vip_balancesub a
INNER JOIN dbo.vip_account b ON a.vipuser_id=b.vipuser_id
WHERE a.code=@id
)
UPDATE vip_balancesub SET balance=-sub.balance_account,waysums=-sub.waysums_account,update_date=@getDate,update_name=@userName
FROM sub 
WHERE vip_balancesub.id=sub.id AND vip_balancesub.code=@id
", new { getDate = getDate, userName = userName, id = id });
        }

        /// <summary>
        /// 审核时检查单据数量与vip余额大小
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool ExistsAccountBalanceBySure(DbBase db, string id)
        {
            // Returns true if any one line of the document has balance >= -line balance. A NULL
            // account balance fails the comparison, so that line does not count.
            return
                 db.ExistsSql(@"SELECT b.balance AS balance_account,b.waysums AS waysums_account,a.*
FROM dbo.vip_balancesub a
INNER JOIN dbo.vip_account b ON a.vipuser_id=b.vipuser_id
WHERE b.balance>=-1*a.balance AND a.code=@id", new { id = id });
        }

        public bool ExistsAccountWaysumsBySure(DbBase db, string id)
        {
            // The same any-line test as ExistsAccountBalanceBySure, on waysums.
            return
                 db.ExistsSql(@"SELECT b.balance AS balance_account,b.waysums AS waysums_account,a.*
FROM dbo.vip_balancesub a
INNER JOIN dbo.vip_account b ON a.vipuser_id=b.vipuser_id
WHERE b.waysums>=-1*a.waysums AND a.code=@id", new { id = id });
        } 
    }
}
