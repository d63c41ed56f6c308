/*
 * Reads and writes points-change documents: a header row in vip_jfchange and member lines in
 * vip_jfchangesub, linked by line code = header id. query pages headers by user type and optional
 * filters, and querysub pages one document's lines. addSub merges members from a caller-named
 * table into a document. check_status, check_chksure and edit_status serve approval, and
 * check_chksure refuses a document that has no lines. UpdateCentumRedit fills each line with the
 * negated current points of its member.
 */
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
namespace BRARINO.Vip.DataAccess
{
    public class DAVipPointsChange
    {
        public DbPageTable query(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            var sql = new StringBuilder();
            sql.AppendLine(
                @"SELECT id,a.states,a.code,a.selltype,a.set_date,a.set_text,a.cr_date,
a.cr_name,a.chk_sure,a.chk_date,a.chk_name,a.chk_comment,a.sure,a.sure_date,a.sure_name,
a.sure_comment,a.comment FROM dbo.vip_jfchange a WHERE 1=1");

            // Store-level (DPT) users see only d_type 1 documents with their parent id. Other
            // users see only d_type 0 documents, and a NULL d_type counts as 0.
            if (p.UserType == EnumUserType.DPT)
            {
                sql.AppendLine(" and isnull(a.d_type,0) = 1 and a.parent_id=@parent_id");
            }
            else
            {
                sql.AppendLine(" and isnull(a.d_type,0) = 0");
            }
            if (p.CheckParameter("filter_states"))
            {
                sql.AppendLine("and a.states=@filter_states");
            }
            if (p.CheckParameter("filter_date"))
            {
                // filter_date picks the column for the inclusive begin/end range: "0" uses
                // cr_date, "1" chk_date and "2" sure_date. Any other value adds no date condition.
                if (p.Get("filter_date").Value == "0")
                    sql.AppendLine(" and a.cr_date between @filter_begdate and @filter_enddate");
                if (p.Get("filter_date").Value == "1")
                    sql.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                if (p.Get("filter_date").Value == "2")
                    sql.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
            }
            if (p.CheckParameter("filter_search_text"))
            {
                // Blank or whitespace text adds no condition; other text must appear as a
                // substring of code, set_text or comment.
                if (!string.IsNullOrWhiteSpace(p.Get("filter_search_text").Value))
                {
                    sql.AppendLine(
                        @" and (a.code like '%'+@filter_search_text+'%' or a.set_text 
like '%'+@filter_search_text+'%' or a.comment like '%'+@filter_search_text+'%')");
                }
            }
            if (p.CheckParameter("filter_depot"))
            {
                // Keeps a header only if at least one of its lines belongs to a member whose depot
                // passes the GetDepot filter; a line matches its header through t1.code = a.id.
                sql.AppendFormat(@" AND EXISTS (
SELECT top 1 1 FROM dbo.vip_jfchangesub t1 
INNER JOIN dbo.vip_user t2 ON t1.vipuser_id = t2.id WHERE exists({0})
    and t1.code=a.id)", p.GetDepot(1, "t2.depot_id"));
            }

            pt.Sql = sql.ToString();
            // Used as the paging sort order: newest creation date first, then code.
            pt.PrimaryKey = "cr_date desc,code";
            // Every parameter is bound even when its condition was not added; filter_states is
            // converted with ToInt32, the rest go as text.
            return db.PageQuery(pt, new
                                        {
                                            filter_states = p.Get("filter_states").ToInt32(),
                                            filter_begdate = p.Get("filter_begdate").Value,
                                            filter_enddate = p.Get("filter_enddate").Value,
                                            filter_search_text = p.Get("filter_search_text").Value,
                                            parent_id = p.Parent_Id
                                        });
        }

        public DbPageTable querysub(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            var sql = new StringBuilder();
            sql.AppendLine(
                @"SELECT a.id,a.code,a.centum,a.comment,
	b.vipcode,b.name AS vip_name,b.mobtel AS vip_mobtel,
	c.depotid,c.s_name AS depot_name,b.code as vipuser_code
FROM dbo.vip_jfchangesub a
INNER JOIN dbo.vip_user  b ON a.vipuser_id=b.id
LEFT JOIN dbo.b_depot c ON b.depot_id = c.id
WHERE a.code=@code");
            pt.Sql = sql.ToString();
            pt.PrimaryKey = "vipcode asc";
            return db.PageQuery(pt, new
                                        {
                                            code = p.Get("code").Value
                                        });
        }

        public void add(DbBase db, object data)
        {
            db.Insert("vip_jfchange", data);
        }

        public void edit(DbBase db, object data, string id)
        {
            db.Update("vip_jfchange", data, new
                                                {
                                                    id = id
                                                });
        }

        public void del(DbBase db, string id)
        {
            db.Delete("vip_jfchange", new { id = id });
        }

        public void delsub(DbBase db, string id)
        {
            db.Delete("vip_jfchangesub", new { id = id });
        }

        public void addSub(DbBase db, string code, string table)
        {
            // The given table must have an id column holding member ids. Members already on the
            // document match and are skipped, so repeating the call adds no duplicate lines. New
            // lines get ids from dbo.func_newid().
            var sqlStr =
                string.Format(
                    @"MERGE dbo.vip_jfchangesub AS sub
USING
(
	SELECT *
	FROM {0}
	) AS tb ON sub.vipuser_id=tb.id  and sub.code=@code
WHEN NOT MATCHED THEN INSERT(id,code,vipuser_id,cr_date)
VALUES(dbo.func_newid(),@code,tb.id,getdate());",
                    table);

            db.Execute(sqlStr, new
                                         {
                                             code = code
                                         });
        }


       


        public DbObject check_status(DbBase db, string id)
        {
            // Returns the document's approval flags and selltype, so callers can decide on status
            // changes.
            return db.Single("select id,chk_sure,sure,selltype from vip_jfchange where id=@id", new
                                                                                                    {
                                                                                                        id = id
                                                                                                    });
        }

        public void check_chksure(DbBase db, string id)
        { 
             // Approval precondition: it throws ResultException when the document has no line rows
             // and returns quietly otherwise.
             if(!db.ExistsSql("select top 1 1 from vip_jfchangesub where code=@id", new
                                                                                                {
                                                                                                    id = id
                                                                                                }))
                 throw new ResultException("没有录入单据明细，不允许审核！");
        }

        public void edit_status(DbBase db, object data, object where)
        {
            // Unlike edit, the caller builds the where object, so it can hold conditions beyond
            // the id.
            db.Update("vip_jfchange", data, where);
        }

        

        public void editSub(DbBase db, object data, string id)
        {
            db.Update("vip_jfchangesub", data, new
                                                 {
                                                     id = id
                                                 });
        }


        public DbObject getItem(DbBase db, string id)
        {
            return db.QueryItem("select * from vip_jfchange where id = @id",
                             new { id = id });
        }

        /// <summary>
        /// 重新计算VIP积分进行处理
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void UpdateCentumRedit(DbBase db , string id)
        { 
            // Each line is joined to its member's account and gets the negated points: account
            // centum 120 gives line centum -120, and -15 gives 15. Lines whose member has no
            // vip_account row keep their value.
            db.Execute(@"UPDATE a
SET a.centum = b.centum * -1
FROM dbo.vip_jfchangesub a,dbo.vip_account b
WHERE a.vipuser_id = b.vipuser_id
	AND a.code = @id", new { id = id });
        }
    }
}
