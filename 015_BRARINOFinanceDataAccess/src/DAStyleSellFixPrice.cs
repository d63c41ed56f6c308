/*
 * Price-adjustment bills: headers in u_pricefollow, each holding style lines in u_pricefollowsub.
 * query pages headers of one d_type with optional filters. addstyle and addRetailStyle copy chosen
 * styles into a bill, and batcheditstyle changes the lines of a bill and then recomputes the
 * dependent price column. check_chksure blocks approval of a bill without lines.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Finance.DataAccess
{
    public class DAStyleSellFixPrice
    {
        public DbPageTable query(DbBase db, DbPageTable pt, CloudParamEntity p, int d_type)
        {
            var sqlSB = new StringBuilder();

            // The base WHERE always filters on d_type. AppendLine ends the text with a newline, so
            // the filters appended later can start with "and".
            sqlSB.AppendLine("SELECT id,code,bill,states,d_type,selltype,set_date,set_text,cr_name,\r\ncr_date,chk_name,chk_date,chk_sure,sure,sure_name,sure_date,comment \r\nFROM dbo.u_pricefollow a\r\nWHERE d_type=@d_type");

            if (p.CheckParameter("filter_states")) {

                sqlSB.AppendLine("and a.states=@filter_states");
            }

            if (p.CheckParameter("filter_date")) {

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

            if (p.CheckParameter("filter_search_text")) {

                sqlSB.AppendLine(" and (a.code like '%'+@filter_search_text+'%' or a.set_text like '%'+@filter_search_text+'%')");
            }

            // The style filter keeps a bill if at least one of its lines has a style that passes
            // the p.GetStyle subquery.
            if (p.CheckParameter("filter_style")) {

                sqlSB.AppendFormat(" and exists(select 1 from u_pricefollowsub t1 where exists({0}) and t1.code=a.id) ", p.GetStyle(1, "t1.style_id"));
            }

            pt.Sql = sqlSB.ToString();
            pt.PrimaryKey = "cr_date desc,code";

            return db.PageQuery(pt, new {
                d_type        = d_type,
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate    = p.Get("filter_begdate").Value,
                filter_enddate    = p.Get("filter_enddate").Value,
                filter_search_text    = p.Get("filter_search_text").Value
            });
        }
        public void add(DbBase db,object data) {

            db.Insert("u_pricefollow", data);
        }

        public void edit(DbBase db, object data, string id) {

            db.Update("u_pricefollow", data, new { id = id });
        }

        public void del(DbBase db, string id) {

            db.Delete("u_pricefollow", new { id = id });
        }

        /// <summary>
        /// Adds one line per style that passes p.GetStyle and is not already on the bill, so
        /// repeating the call adds no duplicates. New lines start at discount 1 with s_price equal
        /// to px_price; j_price and x_price are taken from pj_price and px_price.
        /// </summary>
        public void addstyle(DbBase db, string id, CloudParamEntity p)
        {
            var sqlSB = new StringBuilder();

            sqlSB.AppendLine("INSERT INTO dbo.u_pricefollowsub(id,code,style_id,j_price,x_price,discount,s_price)\r\nSELECT dbo.func_newid(),@id,id,a.pj_price,a.px_price,1,a.px_price FROM b_style a WHERE 1=1");

            sqlSB.AppendFormat(" AND EXISTS({0})", p.GetStyle(1, "a.id"));

            sqlSB.AppendLine(" AND NOT EXISTS(SELECT 1 from u_pricefollowsub sub WHERE sub.code=@id AND a.id=sub.style_id)");

            db.Execute(sqlSB.ToString(),new {
                id = id
            });
        }

        public void delstyle(DbBase db, string id)
        {
            db.Delete("u_pricefollowsub", new { id = id });
        }
        /// <summary>
        /// Deletes every line of a bill by its code, whereas delstyle deletes one line by its id.
        /// </summary>
        public void clearstyle(DbBase db, string code) {
            db.Delete("u_pricefollowsub", new { code = code });
        }

        /// <summary>
        /// value is put straight into the SET clause and applied to every line of the bill. For
        /// dtype 1 and 2 it then sets s_price = x_price*discount (200 at 0.75 gives 150). For dtype
        /// 3 it sets discount = s_price/x_price (150/200 gives 0.75), or 0 when x_price is null or
        /// 0. Any other dtype runs nothing.
        /// </summary>
        public void batcheditstyle(DbBase db, string value, string code, int dtype)
        { 
            var sqlSB =new System.Text.StringBuilder();
            if (dtype == 1)
            {
                sqlSB.Append("update u_pricefollowsub set " + value + " where code = @code;\r\nupdate u_pricefollowsub set s_price=x_price * discount where code=@code;");
                db.Execute(sqlSB.ToString(), new { code = code });
            }
            if (dtype == 2)
            {
                sqlSB.Append("update u_pricefollowsub set " + value + " where code = @code;\r\nupdate u_pricefollowsub set s_price=x_price * discount where code=@code;");
                db.Execute(sqlSB.ToString(), new { code = code });
            }
            if (dtype == 3)
            {
                sqlSB.Append("update u_pricefollowsub set " + value + " where code = @code;\r\nupdate u_pricefollowsub set discount=case isnull(x_price,0) when 0 then 0 else s_price / x_price end where code=@code;");
                db.Execute(sqlSB.ToString(), new { code = code });
            }
        }

        /// <summary>
        /// Lines are listed only when their style has states 1 and its brand is a states-1 lookup
        /// row with code '1000'; lines failing either test do not appear.
        /// </summary>
        public DbPageTable getStylePage(DbBase db, DbPageTable pt, string code)
        {
            string sql = "SELECT a.id,a.j_price,a.x_price,a.s_price,a.discount,\r\n\tc.name AS brand_name,b.st_year,b.st_month,b.st_dl,\r\n\tb.styleid,b.s_name AS style_name,b.helpid\r\nFROM dbo.u_pricefollowsub a,dbo.b_style b,dbo.b_looksub c\r\nWHERE a.style_id=b.id and a.code=@code\r\n\tAND b.brand_id=c.id AND c.code='1000'\r\n\tAND c.states = 1 AND b.states = 1";

            pt.Sql = sql;
            pt.PrimaryKey = "styleid";

            return db.PageQuery(pt, new { code = code });
        }

        public DbObject check_status(DbBase db, string id)
        {
            return db.Single("select id,chk_sure,sure from u_pricefollow where id=@id",new { id = id });
        }

        /// <summary>
        /// Throws ResultException when the bill has no style lines, so a header-only bill cannot
        /// pass this check.
        /// </summary>
        public void check_chksure(DbBase db, string id)
        {
            if (!db.ExistsSql("select top 1 1 from u_pricefollowsub where code=@id", new { id = id }))
            {
                throw new ResultException("没有录入款式明细，不允许审核！");
            }
        }
        public void edit_status(DbBase db, object p1, object p2)
        {
            db.Update("u_pricefollow", p1, p2);
        }

        /// <summary>
        /// Same as addstyle, but the line prices come from b_style.j_price and x_price instead of
        /// pj_price and px_price.
        /// </summary>
        public void addRetailStyle(DbBase db, string id, CloudParamEntity p)
        {
            var sqlSB = new StringBuilder();
            sqlSB.AppendLine("INSERT INTO dbo.u_pricefollowsub(id,code,style_id,j_price,x_price,discount,s_price)\r\nSELECT dbo.func_newid(),@id,id,a.j_price,a.x_price,1,a.x_price FROM b_style a WHERE 1=1");
            sqlSB.AppendFormat(" AND EXISTS({0})", p.GetStyle(1, "a.id"));
            sqlSB.AppendLine(" AND NOT EXISTS(SELECT 1 from u_pricefollowsub sub WHERE sub.code=@id AND a.id=sub.style_id)");

            db.Execute(sqlSB.ToString(), new
            {
                id = id
            });
        }
        
    }
}
