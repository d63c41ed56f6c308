/*
 * Builds and runs SQL Server statements for move plans in u_moveplan and their style and sub rows.
 * It covers two filtered list queries, an upsert of a plan's need state, single-record and lookup
 * reads, colour and size grids, and upkeep of style rows and totals. Every method runs its text on
 * the DbBase or DbFactory the caller passes, with values bound as named parameters from an
 * anonymous object. Totals flow upward: sub rows in u_moveplansub feed updatestylesum for a style
 * row and updatesummany for the plan header, so those refreshes must run after the sub rows
 * change. No state is kept between calls.
 */
using System;
using System.Data;
using System.Text;
using System.Linq;

using Cloud.Public;

using Cloud.Public.Entity;

namespace BRARINO.Depot.DataAccess
{
    public  class DADepotMoveNeeds
    {
        /// <summary>
        /// Returns plans whose setdepot_id is the caller's depot (p.Depot_Id). dfnums is mvfc_nums
        /// from u_form_refsub, and dfcynums is znums minus that value with nulls counted as 0, e.g.
        /// znums 10 and mvfc_nums 4 give 6. needstates is taken from c_moveplan_need_state, which
        /// EditStates writes.
        /// </summary>
        public DbArray GetMoveList(DbBase db,CloudParamEntity p,string filter_states,string filter_begdate,string filter_enddate,bool filter_getdpt)
        {
             StringBuilder s = new StringBuilder();
            // WHERE 1=1 lets every later condition be appended starting with AND.
            s.AppendFormat(@"SELECT ufr.mvfc_nums AS dfnums ,
    ( isnull(a.znums,0) - isnull(ufr.mvfc_nums,0) ) AS dfcynums,b.depotid AS setdepotid,
    b.s_name AS setdepot_name,
    c.depotid AS depotid,c.s_name AS depot_name,a.*,f.wms_name,sta.states as needstates
FROM dbo.u_moveplan a
INNER JOIN dbo.b_depot b ON a.setdepot_id=b.id
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
LEFT JOIN dbo.u_form_refsub AS ufr ON ufr.code = a.id 
LEFT JOIN dbo.view_wms_states f ON f.wms_states = a.wms_states
LEFT JOIN dbo.c_moveplan_need_state sta ON sta.code = a.id
WHERE 1=1 ");
            s.Append(" and b.id =@depot_id");
            if (!string.IsNullOrEmpty(filter_states))
             {
                 // Keeps plans with ov_sure below 1 (null as 0) that no u_move or u_msell row
                 // references through cz_id and whose need state is not -1.
                 if (filter_states=="待发货")
                 {
                     s.AppendLine(
                         " and ISNULL(a.ov_sure,0) < 1 AND NOT EXISTS(SELECT t1.cz_id FROM dbo.u_move t1 WHERE t1.cz_id=a.id) AND NOT EXISTS(SELECT t2.cz_id FROM dbo.u_msell t2 WHERE t2.cz_id=a.id) and ISNULL(sta.states,0)!= -1");
                 }
                 // Keeps plans referenced by at least one u_move or u_msell row, again excluding
                 // need state -1. A filter_states value other than these three adds no state
                 // condition.
                 if (filter_states=="已发货")
                 {
                     s.AppendLine(" AND (EXISTS(SELECT t1.cz_id FROM dbo.u_move t1 WHERE t1.cz_id=a.id) OR EXISTS(SELECT t2.cz_id FROM dbo.u_msell t2 WHERE t2.cz_id=a.id)) and ISNULL(sta.states,0)!= -1");
                 }
                 // Need state -1 is the only value this branch matches, and the two branches above
                 // both exclude it.
                 if (filter_states == "已取消")
                 {
                     s.AppendLine(" and ISNULL(sta.states,0)= -1");
                 }
             }
             // The column tested against the date range depends on filter_states: sta.cr_date for
             // the -1 branch, a.cr_date for the no-limit value, and a.chk_date for all others,
             // including an empty filter_states. Only filter_begdate is checked for emptiness, and
             // the range includes both ends.
             if (!string.IsNullOrEmpty(filter_begdate))
             {
                 if (filter_states == "已取消")
                 {
                     s.AppendLine(" and sta.cr_date between @filter_begdate and @filter_enddate");
                 }
                 else if (filter_states == "不限")
                 {
                     s.AppendLine(" and a.cr_date between @filter_begdate and @filter_enddate");
                 }
                 else
                 {
                      s.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                 }
             }
            // GetGetdpt builds a subquery from a.depot_id, and the plan is kept only if that
            // subquery returns a row.
            if (filter_getdpt)
            {
                s.AppendFormat(" and exists({0})",p.GetGetdpt(1,"a.depot_id"));
            }
            // Newest plans come first, and code breaks ties.
            s.AppendFormat(" ORDER BY a.crdate desc,a.code");
            // Both dates are always sent, even when the text does not use them.
            return db.Query(s.ToString(),new{filter_begdate,filter_enddate,depot_id = p.Depot_Id});
        }

        /// <summary>
        /// Same columns as GetMoveList, but keyed on the plan's depot_id (join c) rather than
        /// setdepot_id. Its state filters also test a.states: 0 for the first branch and 1 for the
        /// second, with null counted as 0.
        /// </summary>
        public DbArray GetMoveList1(DbBase db, CloudParamEntity p, string filter_states, string filter_begdate, string filter_enddate, bool filter_setdpt)
        {
            StringBuilder s = new StringBuilder();
            s.AppendFormat(@"SELECT ufr.mvfc_nums AS dfnums ,
    ( isnull(a.znums,0) - isnull(ufr.mvfc_nums,0) ) AS dfcynums,b.depotid AS setdepotid,
    b.s_name AS setdepot_name,
    c.depotid AS depotid,c.s_name AS depot_name,a.*,f.wms_name,sta.states as needstates
FROM dbo.u_moveplan a
INNER JOIN dbo.b_depot b ON a.setdepot_id=b.id
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
LEFT JOIN dbo.u_form_refsub AS ufr ON ufr.code = a.id 
LEFT JOIN dbo.view_wms_states f ON f.wms_states = a.wms_states
LEFT JOIN dbo.c_moveplan_need_state sta ON sta.code = a.id
WHERE 1=1 ");
            s.Append(" and c.id =@depot_id");
            if (!string.IsNullOrEmpty(filter_states))
            {
                if (filter_states == "草稿")
                {
                    s.AppendLine(" and ISNULL(a.states,0)=0 and ISNULL(sta.states,0)!= -1");
                }
                if (filter_states =="已审核")
                {
                    s.AppendLine(
                        " and ISNULL(a.states,0)=1 and ISNULL(sta.states,0)!= -1");
                }
                if (filter_states == "已发货")
                {
                    s.AppendLine(" AND (EXISTS(SELECT t1.cz_id FROM dbo.u_move t1 WHERE t1.cz_id=a.id) OR EXISTS(SELECT t2.cz_id FROM dbo.u_msell t2 WHERE t2.cz_id=a.id)) and ISNULL(sta.states,0)!= -1");
                }
                if (filter_states == "已取消")
                {
                    s.AppendLine(" and ISNULL(sta.states,0)= -1");
                }
            }
            // Date column mapping here: a.cr_date for the first state, a.chk_date for the second
            // and third, sta.cr_date for -1, and a.cr_date for anything else. The fallback differs
            // from GetMoveList, which uses chk_date.
            if (!string.IsNullOrEmpty(filter_begdate))
            {
                if (filter_states == "草稿")
                {
                    s.AppendLine(" and a.cr_date between @filter_begdate and @filter_enddate");
                }
                else if (filter_states == "已审核" || filter_states == "已发货")
                {
                    s.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                else if (filter_states == "已取消")
                {
                    s.AppendLine(" and sta.cr_date between @filter_begdate and @filter_enddate");
                }
                else
                {
                    s.AppendLine(" and a.cr_date between @filter_begdate and @filter_enddate");
                }
            }
            // Mirrors the depot restriction in GetMoveList, but with GetSetdpt applied to
            // a.setdepot_id.
            if (filter_setdpt)
            {
                s.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
            }
            s.AppendFormat(" ORDER BY a.crdate desc,a.code");
            return db.Query(s.ToString(), new { filter_begdate, filter_enddate, depot_id = p.Depot_Id });
        }

        /// <summary>
        /// Upserts the need-state row of plan id. When a row with code = id exists, only states
        /// changes, and cr_name and cr_date keep their first values. Otherwise a row is inserted
        /// with an id from dbo.func_newid() and an empty comment. If no u_moveplan row has this id,
        /// the MERGE source is empty and nothing is written.
        /// </summary>
        public void EditStates(DbBase db, CloudParamEntity p, string states, string id, DateTime cr_date, string cr_name)
        {
            StringBuilder s = new StringBuilder();
            s.AppendFormat(@"MERGE dbo.c_moveplan_need_state AS T
USING
(
	SELECT t1.id FROM dbo.u_moveplan t1 where t1.id=@id
) S ON T.code=S.id
WHEN MATCHED THEN
UPDATE SET T.states=@states
WHEN NOT MATCHED THEN 
INSERT(id,code,states,cr_name,cr_date,comment)
VALUES(dbo.func_newid(),S.id,@states,@cr_name,@cr_date,'');");
            db.Execute(s.ToString(), new { states, id, cr_date, cr_name});
        }
        
        public DbObject GetMovePlan(DbBase db, string id)
        {
            StringBuilder sql=new StringBuilder();
            sql.AppendLine(
                @"SELECT a.*
FROM dbo.u_moveplan a
WHERE a.id=@id");
            return db.QueryItem(sql.ToString(), new{id});
        }

        /// <summary>
        /// type chooses the table: "0" reads u_move and "1" reads u_msell. A null or empty type
        /// returns null before any query runs.
        /// </summary>
        public DbObject GetMoveItem(DbBase db, string id ,string type)
        {
            StringBuilder sql=new StringBuilder();
            if (string.IsNullOrEmpty(type))
            {
                return null;
            }
            if (type == "0")
            {
                sql.AppendLine(
                @"SELECT a.*
FROM dbo.u_move a
WHERE a.id=@id");
            }
            if (type =="1")
            {
                 sql.AppendLine(
                @"SELECT a.*
FROM dbo.u_msell a
WHERE a.id=@id");
            }
            return db.QueryItem(sql.ToString(), new { id,type });
        }

        /// <summary>
        /// Reads b_looksub entries under the fixed code 3002, sorted by showorder, then lookid and
        /// name. GetMovesalestype is the same read for code 3010.
        /// </summary>
        public DataTable GetMoveType(DbBase db)
        {
            StringBuilder sql=new StringBuilder();
            sql.AppendLine(@"select * from b_looksub where 1=1
 and code='3002'
order by showorder,lookid,name");
            return db.QueryTable(sql.ToString(),new{});
        }

        public DataTable GetMovesalestype(DbBase db)
        {
            StringBuilder sql=new StringBuilder();
            sql.AppendLine(@"select * from b_looksub where 1=1
 and code='3010'
order by showorder,lookid,name");
            return db.QueryTable(sql.ToString(),new{});
        }

        /// <summary>
        /// Lists the enabled colours (states = 1) of a style. showorder is recomputed as 1, 2, 3 in
        /// colorid order, so it is a position, not a stored value.
        /// </summary>
        public DataTable GetColor(DbBase db, string style_id)
        {
            string sql =
@"SELECT color_id,b.colorid,b.colorname,
    ROW_NUMBER()OVER(ORDER BY b.colorid) AS showorder
FROM dbo.b_stylesubc a,dbo.b_color b
WHERE a.color_id=b.id and a.style_id=@style_id and a.states=1";
            return db.QueryTable(sql,new{style_id});
        }

        /// <summary>
        /// Returns at most 30 enabled sizes of a style. showorder is renumbered from
        /// b_size.showorder, then sizeid.
        /// </summary>
        public DataTable GetSize(DbBase db,string style_id)
        {
            string sql =
            @"SELECT TOP 30 a.size_id,b.sizeid,b.sizename,
	ROW_NUMBER()OVER(ORDER BY b.showorder,b.sizeid) AS showorder
FROM dbo.b_stylesubs a,dbo.b_size b
WHERE a.size_id=b.id and a.style_id=@style_id and a.states=1;";
            return db.QueryTable(sql,new{style_id});
        }
        /// <summary>
        /// style_code is the id of a u_moveplanstyle row (see updatestylesum and delsub), so this
        /// reads one style line's quantities. Each sub row is resolved through b_clothing to its
        /// colour and size, and its nums is returned as snum.
        /// </summary>
        public DataTable GetColorSize(DbBase db , string style_code)
        {
            string sql =@"SELECT c.color_id,e.colorid,e.colorname,d.sizeid,d.sizename,a.nums AS snum
,ROW_NUMBER()OVER(ORDER BY d.showorder,d.sizeid) AS showorder
FROM  u_moveplansub a,dbo.b_clothing c,dbo.b_size d,dbo.b_color e
WHERE a.style_code=@style_code
AND a.clothing_id=c.id AND c.size_id=d.id  AND c.color_id=e.id";
            return db.QueryTable(sql,new{style_code});
        }
        public DbObject GetMoveJudge(DbBase db, string id)
        {
            // Only merchant_id is read from the depot.
            string sql = @"SELECT merchant_id FROM dbo.b_depot WHERE id=@id";
            return db.QueryItem(sql,new{id});
        }
        public void add(DbBase db,object data)
        {
            // Inserts data as a u_moveplan row. The header total columns can then be recomputed
            // from sub rows with updatesummany.
            db.Insert("u_moveplan",data);
        }

        public DbObject GetDepot(DbBase db, string id)
        {
            string sql = @"SELECT * FROM dbo.b_depot WHERE id=@id";
            return db.QueryItem(sql, new { id });
        }
        /// <summary>
        /// code is both the u_moveplansub.code filter and the u_moveplan id being updated. An
        /// aggregate without GROUP BY always yields one row, so Rows[0] exists even for a plan with
        /// no sub rows; the sums are then null. Example: subs with nums 2 and 3 at x_price 10 give
        /// znums 5 and xpsums 50.
        /// </summary>
        public void updatesummany(DbBase db, string code)
        {
            DataTable dt = GetSummany(db,code);
            var data = new{znums=dt.Rows[0]["znums"],spsums=dt.Rows[0]["spsums"],jcsums=dt.Rows[0]["jcsums"],xpsums=dt.Rows[0]["xpsums"],jpsums=dt.Rows[0]["jpsums"],getxpsums=dt.Rows[0]["getxpsums"],getspsums=dt.Rows[0]["getspsums"] };
            db.Update("u_moveplan",data ,new { id = code });
        }

        public DataTable GetSummany(DbBase db, string code)
        {
            // Each total is nums times one unit field: s_price, j_cost, x_price, j_price,
            // get_x_price or get_s_price.
            string sql ="select sum(nums) as znums,sum(nums*s_price) as spsums,\r\nsum(nums*j_cost) as jcsums,sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums,\r\nsum(nums*get_x_price) AS getxpsums,sum(nums*get_s_price) AS getspsums \r\nfrom u_moveplansub where code=@code";
            return db.QueryTable(sql, new{code});
        }

        public void updatestylesum(DbBase db, string style_code)
        {
            StringBuilder s = new StringBuilder();
            // Sets the style row's nums to the sum of its sub rows' nums. With no sub rows, SUM
            // gives null and nums becomes null.
            s.AppendFormat(@"UPDATE dbo.u_moveplanstyle SET nums = (select sum(nums) from u_moveplansub where style_code=@style_code) WHERE id=@style_code;");
            db.Execute(s.ToString(), new {style_code});
        }
        /// <summary>
        /// Adds a style row for the given style id unless that style is already on this plan; an
        /// unknown style id adds nothing.
        /// </summary>
        public void InsetMovePlanStyle(DbBase db, string code,string styleid)
        {
            StringBuilder s = new StringBuilder();
            // Matching on T.code = @code as well lets the same style appear once per plan. A new
            // row starts at box 1 with nums 0 and discount 1, and s_price is copied from x_price.
            s.AppendFormat(@"MERGE dbo.u_moveplanstyle AS T
USING
(
	SELECT t2.id AS style_id,t2.j_cost,t2.j_price,t2.x_price FROM dbo.b_style t2 where t2.styleid=@styleid
) S ON T.style_id=S.style_id AND T.code=@code
WHEN NOT MATCHED THEN 
INSERT(id,code,boxid,style_id,nums,j_cost,j_price,x_price,discount,s_price,comment)
VALUES(dbo.func_newid(),@code,1,S.style_id,0,S.j_cost,S.j_price,S.x_price,1,S.x_price,'');");
            db.Execute(s.ToString(), new { code,styleid });
        }
        public DbObject getstyle(DbBase db, string styleid)
        {
            // Reads the same b_style columns the MERGE in InsetMovePlanStyle uses, for one
            // styleid.
            return db.QueryItem(
                @"SELECT t2.id AS style_id,
       t2.j_cost,
       t2.j_price,
       t2.x_price
FROM dbo.b_style t2
WHERE t2.styleid = @styleid;",
              new { styleid});
        }
        public DbObject getclothing(DbBase db , string style_id,string color_id,string sizeid)
        {
            // Finds the b_clothing id for one style, colour and size. The prices returned come
            // from b_style, not from the clothing row.
            return db.QueryItem(
                @"SELECT a.id AS clothing_id,
	   b.x_price,
	   b.j_price,
	   b.j_cost
FROM dbo.b_clothing a,dbo.b_style b 
WHERE a.style_id=b.id AND b.id = @style_id AND a.color_id = @color_id AND a.sizeid=@sizeid",
              new { style_id,color_id,sizeid});
        }

        /// <summary>
        /// type widens the match: the first value returns every clothing row of the style, the
        /// second only those of color_id, and the third only those of sizeid.
        /// </summary>
        public DbArray getbatchclothing(DbBase db, string style_id, string color_id, string sizeid,string type)
        {
            string sql = "";
            if (type == "所有")
            {
                sql =
                    @"SELECT a.id AS clothing_id,
	   b.x_price,
	   b.j_price,
	   b.j_cost
FROM dbo.b_clothing a,dbo.b_style b 
WHERE a.style_id=b.id AND a.style_id = @style_id";
            }
            if (type == "行")
            {
                sql = @"SELECT a.id AS clothing_id,
	   b.x_price,
	   b.j_price,
	   b.j_cost
FROM dbo.b_clothing a,dbo.b_style b 
WHERE a.style_id=b.id AND a.style_id = @style_id AND a.color_id = @color_id";
            }
            if (type == "列")
            {
                sql = @"SELECT a.id AS clothing_id,
	   b.x_price,
	   b.j_price,
	   b.j_cost
FROM dbo.b_clothing a,dbo.b_style b 
WHERE a.style_id=b.id AND a.style_id = @style_id AND a.sizeid=@sizeid";
            }
            return db.Query(sql,new { style_id, color_id, sizeid });
        }

        /// <summary>
        /// Removes one style line: its sub rows go first, then the u_moveplanstyle row whose id
        /// they carry as style_code. Plan header totals are not refreshed here.
        /// </summary>
        public void delsub(DbFactory db, string id)
        {
            db.Execute("delete from u_moveplansub where style_code=@id", new {id});
            db.Execute("delete from u_moveplanstyle where id=@id", new {id});
        }

        public DataTable querystyle(DbBase db, string id)
        {
            // xnums and snums are amounts, not counts: nums times x_price or s_price, e.g. 4 at 25
            // gives 100. Lines are ordered by box, then style code.
            string sql =@"SELECT   a.* ,
                                    b.styleid ,
                                    b.s_name,
                                    (a.nums * a.x_price) AS xnums,
                                    (a.nums * a.s_price) AS snums
                            FROM    dbo.u_moveplanstyle a
                                    INNER JOIN dbo.b_style b ON a.style_id = b.id
                            WHERE   a.code = @id
                            ORDER BY a.boxid ,b.styleid";
            return db.QueryTable(sql,new{id});
        }

    }
}
