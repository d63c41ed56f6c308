/*
 * Stores and reads u_plan records together with their u_planstyle rows and u_plansub detail rows.
 * query pages through plans the same two-step way: filters feed PageExecTempTable, then a display
 * query joins pt.MainTempTable back to the plan and its lookups. The delete methods remove detail
 * and style rows before the u_plan header. updatesummany recomputes header totals from u_plansub
 * through GetSummany. check_chksure and CheckMakeSub throw ResultException when a record has no
 * detail row with nonzero nums.
 */
using System;
using System.Text;
using System.Data;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Produce.DataAccess
{
    public class DAPlan
    {
        public string insertCrossSubdata(DbBase db, string id)
        {
            SqlBuilderEntity sb = new SqlBuilderEntity(db);
            sb.AppendLine(@"WITH sub AS 
(
	SELECT a.clothing_id,a.nums,a.j_price,a.x_price,a.s_price,a.discount, a.j_cost,
		b.style_id,b.color_id,b.size_id,b.rptsize_id,a.comment
	FROM u_plansub a,dbo.b_clothing b
	WHERE a.code=@id and a.clothing_id=b.id
	) 
SELECT b.styleid,b.s_name AS style_name,b.helpid AS style_help,
	c.colorid,c.colorname AS color_name,d.sizeid,d.showorder AS size_order,
    a.rptsize_id,
	a.nums,a.j_price,a.x_price,a.s_price,a.discount,
	a.nums*a.x_price AS xpsums,a.nums*a.s_price AS spsums, a.j_cost,a.nums*a.j_cost AS jhsums,
	e.[name] AS brand_name ,
    b.[st_year] ,
    b.[st_month] ,
    b.[st_dl] ,
    b.[st_xl] ,
    b.[st_cloth] ,
    b.[st_xz] ,
    b.[st_type] ,
    b.[st_sex] ,
    b.[st_pitch] ,
    b.[st_patern] ,
    b.[st_bd] ,
    b.[st_selltype] ,
    b.[st_form] ,
    b.[st_stylist] ,
    b.[st_price] ,
    b.[unit],
    b.[comment] AS style_comment,
    b.x_price AS style_xprice,
    a.comment AS bill_style_comment
INTO @@temptable
FROM sub a,dbo.b_style b,dbo.b_color c,dbo.b_size d,b_looksub e
WHERE a.style_id=b.id AND a.color_id=c.id AND a.size_id=d.id and b.brand_id=e.id");
            sb.Execute(new { id = id });
            return "from " + sb.TableName + " as tb";
        }
        /// <summary>
        /// Removes one u_planstyle row by id and every u_plansub row carrying it as style_code.
        /// </summary>
        public void delsub(DbBase db, string style_code)
        {
            string sql = @"delete from u_planstyle where id=@id;
delete from u_plansub where style_code=@id";
            db.Execute(sql, new { id = style_code });
        }

        public void insertstyle(DbBase db, object p)
        {
            db.Insert("u_planstyle", p);
        }
        public void insertsub(DbBase db, object p)
        {
            db.Insert("u_plansub", p);
        }

        public void add(DbBase db, object data)
        {
            db.Insert("u_plan", data);
        }
        public void edit(DbBase db, object data, string p)
        {
            db.Update("u_plan", data, new { id = p });
        }

        /// <summary>
        /// Detail and style rows are deleted first, then the header row.
        /// </summary>
        public void del(DbBase db, string id)
        {
            db.Execute("delete from u_planstyle where code=@id", new { id = id });
            db.Execute("delete from u_plansub where code=@id", new { id = id });
            db.Execute("delete from u_plan where id=@id", new { id = id });
        }

        /// <summary>
        /// id is a comma-separated list. Wrapping both sides in commas matches whole items only.
        /// With "A1,B2", code A1 gives ",A1," and is found in ",A1,B2,", while code A gives ",A,"
        /// and is not.
        /// </summary>
        public void batchdel(DbBase db, string id)
        {
            db.Execute("delete from u_planstyle where charindex(','+code+',', ','+@id+',') > 0", new { id = id });
            db.Execute("delete from u_plansub where charindex(','+code+',', ','+@id+',') > 0", new { id = id });
            db.Execute("delete from u_plan where charindex(','+id+',', ','+@id+',') > 0", new { id = id });
        }

        public DataTable GetSummany(DbBase db, string code)
        {
            return db.QueryTable("select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,\r\nsum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_plansub where code=@code", new { code = code });
        }

        /// <summary>
        /// The aggregate query always returns one row, so Rows[0] exists. With no detail, every
        /// total is DBNull, and that is what gets written to u_plan.
        /// </summary>
        public void updatesummany(DbBase db, string code)
        {
            System.Data.DataTable dt = GetSummany(db, code);
            var p = new
            {
                znums = dt.Rows[0]["znums"],
                spsums = dt.Rows[0]["spsums"],
                jcsums = dt.Rows[0]["jcsums"],
                xpsums = dt.Rows[0]["xpsums"],
                jpsums = dt.Rows[0]["jpsums"]
            };
            db.Update("u_plan", p, new { id = code });
        }
        /// <summary>
        /// The same data object updates the u_planstyle row by id and every u_plansub row with that
        /// style_code, so its fields have to exist in both tables.
        /// </summary>
        public void editsub(DbBase db, object data, string p)
        {
            db.Update("u_planstyle", data, new { id = p });
            db.Update("u_plansub", data, new { style_code = p });
        }

        public DbPageTable query(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(@"SELECT a.id,a.code,a.crdate FROM dbo.u_plan a WHERE 1=1");
            if (p.CheckParameter("filter_states"))
            {
                sb.AppendLine("and a.states=@filter_states");
            }
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    sb.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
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
            if (p.CheckParameter("filter_supplier"))
            {
                sb.AppendFormat(" and exists({0})", p.GetSupplier(1, "a.supplier_id"));
            }
            if (p.CheckParameter("filter_getdpt"))
            {
                sb.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
            }
            if (p.CheckParameter("filter_style"))
            {
                sb.AppendFormat(" AND EXISTS(SELECT top 1 1 FROM (SELECT code FROM dbo.u_planstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1,"a.style_id"));
            }
            // Matched against cr_user, which is bound to p.UserId, while user_id below is bound to
            // p.User_Id.
            if (p.CheckParameter("filter_cr_user"))
            {
                sb.Append(" and a.cr_user = @cr_user");
            }
            if (p.CheckParameter("filter_search_text"))
            {
                // An empty search string adds no clause. Unlike the make query, this one also
                // searches cz_code and selltype.
                if (p.Get("filter_search_text").Value != "")
                {
                    sb.AppendLine(@" and (
a.code like '%'+@filter_search_text+'%'
or a.cz_code like '%'+@filter_search_text+'%'
or a.bill like '%'+@filter_search_text+'%'
or a.comment like '%'+@filter_search_text+'%'
or a.selltype like '%'+@filter_search_text+'%'
)");
                }
            }

            // The brand rule from QueryMakeData, applied here to u_planstyle and u_plan.
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                sb.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_planstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_plan AS s1 (NOLOCK)
	    LEFT JOIN u_planstyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }
            pt.Sql = sb.ToString();
            pt.PrimaryKey = "crdate desc,code";
            db.PageExecTempTable(pt, new
            {
                filter_d_type = p.Get("filter_d_type").ToInt32(),
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                cr_user = p.UserId,
                user_id = p.User_Id
            });

            StringBuilder sb1 = new StringBuilder();
            // cznums is sczd_nums from u_form_refsub. cynums is znums minus sczd_nums with no
            // ISNULL, so a plan with no u_form_refsub row gets NULL for both.
            sb1.AppendLine(string.Format(@"
SELECT a.*,d.sczd_nums as cznums,(a.znums - d.sczd_nums) AS cynums,b.supplierid,b.s_name AS supplier_name,c.depotid,c.s_name AS depot_name,f.wms_name
FROM {0} AS tb2
LEFT JOIN dbo.u_plan AS a on tb2.id = a.id
LEFT JOIN dbo.b_supplier AS b ON a.supplier_id = b.id
LEFT JOIN dbo.b_depot AS c ON a.depot_id = c.id
LEFT JOIN dbo.u_form_refsub AS d ON a.id = d.code
LEFT JOIN dbo.view_wms_states AS f ON f.wms_states = a.wms_states
ORDER BY tb2.sys_row_number", pt.MainTempTable));
            pt.Data = db.Query(sb1.ToString());
            return pt;
        }

        public DbObject getPlan(DbBase db, string id)
        {
            return db.QueryItem(@"select * from u_plan where id = @id", new { id = id });
        }

        public DataTable querystyle(DbBase db, string id)
        {
            string sqlText = @"SELECT a.*,b.styleid,b.s_name
FROM dbo.u_planstyle a
INNER JOIN dbo.b_style b ON a.style_id=b.id
WHERE a.code = @id
ORDER BY a.boxid,b.styleid";
            return db.QueryTable(sqlText, new { id = id });
        }

        /// <summary>
        /// Returns style_code, clothingid and nums for the detail rows of one style row.
        /// </summary>
        public DataTable querysub(DbBase db, string style_code)
        {
            string sqlText = @"SELECT a.style_code,b.clothingid,a.nums
        --,b.color_id,b.size_id,a.nums
                            FROM dbo.u_plansub a,b_clothing b
                            WHERE a.style_code=@style_code and a.clothing_id=b.id";
            return db.QueryTable(sqlText, new { style_code = style_code });
        }

        /// <summary>
        /// Before audit, at least one u_plansub row for this plan must have nums not equal to 0;
        /// otherwise ResultException is thrown.
        /// </summary>
        public void check_chksure(DbBase db, string id)
        {
            if (!db.ExistsSql("select top 1 1 from u_plansub where code=@id and nums != 0", new { id = id }))
            {
                throw new ResultException("没有录入单据明细，不允许审核！");
            }
        }

        /// <summary>
        /// True when any u_make row has cz_id equal to this plan id.
        /// </summary>
        public bool CheckMakeUse(DbBase db, string id)
        {
            return db.ExistsSql(@"SELECT 1 FROM dbo.u_make a WHERE a.cz_id=@id", new { id = id });
        }

        public DbObject check_status(DbBase db, string id)
        {
            return db.Single("select id,chk_sure,sure from dbo.u_plan where id=@id", new { id = id });
        }

        /// <summary>
        /// The where object is passed straight through, so it decides which u_plan rows change.
        /// </summary>
        public void edit_status(DbBase db, object data, object where)
        {
            db.Update("u_plan", data, where);
        }

        /// <summary>
        /// Same rule as check_chksure, applied to the u_makesub rows of a u_make record.
        /// </summary>
        public void CheckMakeSub(DbBase db, string id)
        {
            if (!db.ExistsSql("select top 1 1 from dbo.u_makesub where code=@id and nums != 0", new { id = id }))
            {
                throw new ResultException("没有录入单据明细，不允许审核！");
            }
        }

        public DbObject GetMake(DbBase db, string id)
        {
            return db.QueryItem(@"select * from u_make where id = @id", new { id = id });
        }
    }
}
