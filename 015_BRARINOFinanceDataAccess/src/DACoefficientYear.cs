/*
 * Data access for a coefficient-year document: a header table u_oefficientyear whose child rows in
 * u_oefficientyearsub point back via their code column, which holds the header id. Every method
 * takes a caller-supplied DbBase and runs one statement. pageQuery builds a filtered paged list.
 * The add/edit/del and sub-row methods each write a single table, so deleting a header leaves its
 * sub rows until delsub is called. addCoefficientYear copies a header's sub rows into
 * c_oefficientyear keyed by year, and delCoefficientYear removes rows there by code.
 */
using System;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Finance.DataAccess
{
    public class DACoefficientYear 
    {

        /// <summary>
        /// 列表查询
        /// </summary>
        public DbPageTable pageQuery(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder sb = new StringBuilder();
            // The WHERE 1=1 lets every optional filter below be appended with a leading "and".
            sb.AppendLine("SELECT * FROM dbo.u_oefficientyear a WHERE 1=1 ");

          
            if (p.CheckParameter("filter_states"))
            {
                sb.AppendLine("and a.states=@filter_states");
            }
            if (p.CheckParameter("filter_date"))
            {
                // The filter_date value picks which date column the begdate/enddate range applies
                // to: "0" is cr_date, "1" is chk_date and "2" is sure_date; any other value adds
                // no date condition.
                if (p.Get("filter_date").Value == "0")
                {
                    sb.AppendLine(" and a.cr_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    sb.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    sb.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }
            
          
            if (p.CheckParameter("filter_cr_user"))
            {
                // @filter_cr_user is bound to p.UserId, not to the filter_cr_user value, so this
                // filter limits results to the current user's rows.
                sb.AppendLine(" and a.cr_user = @filter_cr_user");  
            }
            if (p.CheckParameter("filter_search_text"))
            {
                // Empty text is skipped because '%'+''+'%' would match every non-null code or
                // comment.
                if (p.Get("filter_search_text").Value != "")
                {
                    sb.AppendLine(" and (a.code like '%'+@filter_search_text+'%' \r\nor a.comment like '%'+@filter_search_text+'%')");
                }
            }
            pt.Sql = sb.ToString();
            // PrimaryKey carries the sort order here: newest cr_date first, then code.
            pt.PrimaryKey = "cr_date desc,code";
            // All parameters are bound whether or not their clause was appended; ones the SQL does
            // not reference are ignored.
            return db.PageQuery(pt, new { filter_states = p.Get("filter_states").ToInt32()
            , filter_begdate = p.Get("filter_begdate").Value
            , filter_enddate = p.Get("filter_enddate").Value
            ,filter_search_text = p.Get("filter_search_text").Value
            ,filter_cr_user = p.UserId
            });
        }

        /// <summary>
        /// 新增
        /// </summary>
        public void add(DbBase db, object data)
        {
            db.Insert("u_oefficientyear", data);
        }

        /// <summary>
        /// 修改
        /// </summary>
        public void edit(DbBase db, object data, string id)
        {
            db.Update("u_oefficientyear", data, new { id = id });
        }

        /// <summary>
        /// 删除
        /// </summary>
        public void del(DbBase db, string id)
        {
            db.Delete("u_oefficientyear", new { id = id });
        }



        /// <summary>
        /// 删除子项
        /// </summary>
        public void delsub(DbBase db, string code)
        {
            // Removes every sub row of one header; the argument is the header id, stored in the
            // sub rows' code column.
            db.Delete("u_oefficientyearsub", new { code = code });
        }
        /// <summary>
        /// 子项明细
        /// </summary>
        public DbArray GetSubList(DbBase db, string code)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat(@"SELECT * FROM dbo.u_oefficientyearsub where code=@code ");
            return db.Query(sb.ToString(), new { code = code });
        }

        /// <summary>
        /// 修改
        /// </summary>
        public void UpdateCoeYear(DbBase db, object data, string id)
        {
            db.Update("u_oefficientyearsub", data, new { id = id });
        }

        /// <summary>
        /// 新增
        /// </summary>
        public void InsertCoeYear(DbBase db, object data)
        {
            db.Insert("u_oefficientyearsub", data);
        }

        /// <summary>
        /// 删除
        /// </summary>
        public void DeleteCoeYear(DbBase db, string id)
        {
            db.Delete("u_oefficientyearsub", new { id = id });
        }

        /// <summary>
        /// 从款号表提取年份
        /// </summary>
        public string Query(DbBase db)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(@"SELECT DISTINCT st_year FROM dbo.b_style WHERE st_year<>'' AND states>0
ORDER BY st_year");
            // Returns the distinct non-empty st_year values of styles with states>0, ascending, as
            // JSON text.
            return db.Query(sb.ToString(), new { }).ModelToJson();
        }

        /// <summary>
        /// 获取单据信息
        /// </summary>
        public DbObject getBill(DbBase db, string id)
        {
            // Only the id and the two status columns chk_sure and sure are read.
            return db.Single("select id,chk_sure,sure from u_oefficientyear where id=@id", new { id = id });
        }



        /// <summary>
        /// 系数年份审批
        /// </summary>
        public void addCoefficientYear(DbBase db, string id, string userName)
        {

            // The MERGE matches on year alone, so approving overwrites any existing row for that
            // year, even one written by another header, and replaces its code. For example, if
            // year 2023 came from header A and header B approves a 2023 sub row, that row then
            // holds B's code and coefficients. Unmatched years are inserted with states 1, the
            // current time and the given user name.
            string sql = @"MERGE c_oefficientyear AS aa
USING
(
	SELECT b.code,b.year,b.costxs,b.fixedxs,b.comment,a.begdate,a.enddate
	FROM dbo.u_oefficientyear a,dbo.u_oefficientyearsub b
	WHERE a.id=b.code AND a.id=@code
	) bb ON aa.year=bb.year
WHEN MATCHED THEN 
UPDATE SET aa.code=bb.code,aa.year=bb.year,aa.costxs=bb.costxs,aa.fixedxs=bb.fixedxs,aa.comment=bb.comment,aa.begdate=bb.begdate,aa.enddate=bb.enddate
WHEN NOT MATCHED THEN
INSERT (states,code,year,costxs,fixedxs,comment,begdate,enddate,cr_date,cr_name)
VALUES(1,bb.code,bb.year,bb.costxs,bb.fixedxs,bb.comment,bb.begdate,bb.enddate,GETDATE(),@username);";



            db.Execute(sql, new { code = id, username = userName });


        }

        public void delCoefficientYear(DbBase db, string id)
        {
            // Deletes by code, so only rows still carrying this header id go; years since taken
            // over by another header's merge remain.
            db.Delete("c_oefficientyear", new { code = id });
        }
    }
}
