/*
 * Builds and runs SQL for screens that review confirmed outgoing-indent requests (u_outindentsq)
 * and record review headers (u_outindentchk) against them. Two listing methods page the requests
 * of one d_type through the same optional filters and report each request's ordered quantity,
 * referenced quantity, difference and review state. The other methods insert review headers, lines
 * and style rows, maintain u_form_ref counters, and read request lines or review totals. The class
 * holds no state; each call works only through the DbBase it is given, so totals read by
 * GetOutIndentChkSummany reflect only the u_outindentchksub rows inserted before it runs.
 */
namespace BRARINO.OutIndent.DataAccess
{
    using Cloud.Public;
    using Cloud.Public.Entity;
    using System;
    using System.Data;
    using System.Text;

    public class DAOutIndentChkref
    {
        /// <summary>
        /// Pages confirmed requests (sure=1, ov_sure not 1) of the given d_type with totals taken
        /// straight from the request row. The states column is 0 when no review header has cz_id
        /// equal to the request. Otherwise it is 1 while znums minus u_form_refsub.thsp_nums is
        /// positive, else 2. Example: znums 10 and thsp_nums 4 give refnums 4, cynums 6 and states
        /// 1 once a review exists.
        /// </summary>
        public DbPageTable QueryOutIndentSQ(DbBase db, DbPageTable pt, CloudParamEntity p, int type)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("SELECT a.id,case when isnull((select top 1 1 from u_outindentchk where cz_id=a.id),'')!='' then (case when isnull(a.znums,0)-isnull(d.thsp_nums,0)>0 then 1 else 2 END) else 0 END AS states,\r\n    a.code,a.selltype,a.salestype,a.set_date,c.depotid AS setdepot_id,\r\n    c.s_name AS setdepot_name,b.depotid,b.s_name AS depot_name,\r\n    a.znums,a.spsums,a.jpsums,isnull(d.thsp_nums,0) as refnums,isnull(a.znums,0)-isnull(d.thsp_nums,0) as cynums,\r\n    a.cr_name,a.cr_date,a.chk_name,a.chk_date,a.sure_name,a.sure_date,\r\n    a.bill,a.comment,f.wms_name\r\nFROM dbo.u_outindentsq a\r\nLEFT join b_depot b ON a.depot_id=b.id \r\nLEFT JOIN dbo.b_depot c ON a.setdepot_id=c.id\r\nLEFT JOIN dbo.u_form_refsub d ON  a.id=d.code\r\nLEFT JOIN dbo.view_wms_states f ON f.wms_states = a.wms_states\r\nWHERE a.sure=1 AND a.d_type=@d_type AND (a.ov_sure<>1 OR a.ov_sure IS NULL)");
            // filter_states selects one value: 0 keeps requests with no review header, 1 those
            // with one, 2 those whose ordered quantity is fully covered by thsp_nums, 3 those with
            // a remainder. Values 2 and 3 do not look at review headers. The ISNULL(cz_id,0)
            // matters for "0": a NULL in a NOT IN list would make the test unknown for every row
            // and return nothing.
            if (p.Get("filter_states").Value == "0")
            {
                builder.AppendLine(" and a.id not in (select isnull(cz_id,0) from u_outindentchk(nolock))");
            }
            if (p.Get("filter_states").Value == "1")
            {
                builder.AppendLine(" and a.id in (select isnull(cz_id,0) from u_outindentchk(nolock) where cz_id > 0)");
            }
            if (p.Get("filter_states").Value == "2")
            {
                builder.AppendLine("and isnull(a.znums,0) <= isnull(d.thsp_nums,0)");
            }
            if (p.Get("filter_states").Value == "3")
            {
                builder.AppendLine("and isnull(a.znums,0) > isnull(d.thsp_nums,0)");
            }
            // filter_date picks which date column is bounded by @filter_begdate and
            // @filter_enddate; BETWEEN includes both ends, and any other value adds no date
            // clause.
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    builder.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    builder.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    builder.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }
            if (p.CheckParameter("filter_style"))
            {
                // GetStyle returns subquery text placed inside EXISTS. Its "a.style_id" resolves
                // to the style table aliased a inside the subquery, while code=a.id correlates
                // back to the outer request.
                builder.AppendFormat(" AND EXISTS(SELECT top 1 1 FROM (SELECT code FROM dbo.u_outindentsqstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }
            // A setdepot_id restriction is appended in both branches; only GetSetdpt's first
            // argument changes with whether filter_setdpt is present. The receiving-depot block
            // below follows the same pattern with GetGetdpt.
            if (p.CheckParameter("filter_setdpt"))
            {
                builder.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
            }
            else
            {
                builder.AppendFormat(" and exists({0})", p.GetSetdpt(0, "a.setdepot_id"));
            }
            if (p.CheckParameter("filter_getdpt"))
            {
                builder.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
            }
            else
            {
                builder.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id"));
            }
            // For this menu id, the ship-from and receiving depots must share a parentid, and it
            // must equal @parent_id, taken from p.Parent_Id.
            if (p.MenuId == 3001014)
            {
                builder.AppendLine(" and b.parentid = c.parentid and b.parentid = @parent_id");
            }
            // An empty search text adds nothing. Otherwise the text is matched as a substring of
            // the request code, both depots' codes and names, bill and comment.
            if (p.CheckParameter("filter_search_text"))
            {
                if (p.Get("filter_search_text").Value != "")
                {
                    builder.AppendLine(" and (a.code like '%'+@filter_search_text+'%' or c.depotid like '%'+@filter_search_text+'%' or c.s_name like '%'+@filter_search_text+'%' or b.depotid like '%'+@filter_search_text+'%' or b.s_name like '%'+@filter_search_text+'%' or a.bill like '%'+@filter_search_text+'%' or a.comment like '%'+@filter_search_text+'%')");
                }
            }
            // When this system parameter is on, a request is kept if one of its style rows belongs
            // to a brand selected for @plat_user_id. It is also kept if it is a request with
            // states 0 and no style rows at all, which the second UNION branch supplies.
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                builder.AppendLine("\r\nAND EXISTS (\r\n    SELECT TOP 1 1\r\n    FROM (\r\n        SELECT k1.code\r\n        FROM dbo.u_outindentsqstyle AS k1 (NOLOCK)\r\n        INNER JOIN (\r\n\t        SELECT t1.id AS style_id \r\n            FROM b_style AS t1 (NOLOCK)\r\n            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id\r\n            WHERE t2.user_id = @plat_user_id AND t2.selection = 1\r\n        ) AS k2 ON k1.style_id = k2.style_id\r\n        UNION ALL\r\n        SELECT s1.id AS code\r\n\t    FROM dbo.u_outindentsq AS s1 (NOLOCK)\r\n\t    LEFT JOIN u_outindentsqstyle AS s2 (NOLOCK) ON s2.code = s1.id\r\n\t    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' \r\n    ) AS r1\r\n\tWHERE r1.code = a.id\r\n)");
            }
            pt.Sql = builder.ToString();
            pt.PrimaryKey = "cr_date desc";
            // One anonymous object supplies every parameter the optional clauses might reference,
            // so all of them are passed even when their clause was not appended.
            return db.PageQuery(pt, new object[] { new { d_type = type, parent_id = p.Parent_Id, filter_states = p.Get("filter_states").Value, filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value, filter_search_text = p.Get("filter_search_text").Value, plat_user_id = p.User_Id } });
        }

        /// <summary>
        /// Same filtering as QueryOutIndentSQ, done in three stages. First it pages the base rows
        /// into a temp table with typed NULL placeholders. Then one batch fills the quantities,
        /// amounts and states from line tables. Finally it reads the whole temp table back into
        /// pt.Data.
        /// </summary>
        public DbPageTable QueryOutIndentSQNew(DbBase db, DbPageTable pt, CloudParamEntity p, int type)
        {
            StringBuilder builder = new StringBuilder();
            // Filters are built first because the finished text is substituted into {0} at the end
            // of the base query's WHERE.
            if (p.Get("filter_states").Value == "0")
            {
                builder.AppendLine("AND a.id NOT IN (SELECT ISNULL(cz_id,0) FROM u_outindentchk (NOLOCK))");
            }
            if (p.Get("filter_states").Value == "1")
            {
                builder.AppendLine("AND a.id IN (SELECT ISNULL(cz_id,0) FROM u_outindentchk (NOLOCK) WHERE cz_id > 0)");
            }
            if (p.Get("filter_states").Value == "2")
            {
                builder.AppendLine("AND ISNULL(a.znums,0) <= ISNULL(d.thsp_nums,0)");
            }
            if (p.Get("filter_states").Value == "3")
            {
                builder.AppendLine("AND ISNULL(a.znums,0) > ISNULL(d.thsp_nums,0)");
            }
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    builder.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    builder.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    builder.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }
            if (p.CheckParameter("filter_style"))
            {
                builder.AppendFormat(" AND EXISTS(SELECT top 1 1 FROM (SELECT code FROM dbo.u_outindentsqstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }
            if (p.CheckParameter("filter_setdpt"))
            {
                builder.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
            }
            else
            {
                builder.AppendFormat(" and exists({0})", p.GetSetdpt(0, "a.setdepot_id"));
            }
            if (p.CheckParameter("filter_getdpt"))
            {
                builder.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
            }
            else
            {
                builder.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id"));
            }
            if (p.MenuId == 3001014)
            {
                builder.AppendLine(" and b.parentid = c.parentid and b.parentid = @parent_id");
            }
            if (p.CheckParameter("filter_search_text"))
            {
                if (p.Get("filter_search_text").Value != "")
                {
                    builder.AppendLine("and (a.code like '%'+@filter_search_text+'%' or c.depotid like '%'+@filter_search_text+'%' or c.s_name like '%'+@filter_search_text+'%' or b.depotid like '%'+@filter_search_text+'%' or b.s_name like '%'+@filter_search_text+'%' or a.bill like '%'+@filter_search_text+'%' or a.comment like '%'+@filter_search_text+'%')");
                }
            }
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                builder.AppendLine("\r\nAND EXISTS (\r\n    SELECT TOP 1 1\r\n    FROM (\r\n        SELECT k1.code\r\n        FROM dbo.u_outindentsqstyle AS k1 (NOLOCK)\r\n        INNER JOIN (\r\n\t        SELECT t1.id AS style_id \r\n            FROM b_style AS t1 (NOLOCK)\r\n            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id\r\n            WHERE t2.user_id = @plat_user_id AND t2.selection = 1\r\n        ) AS k2 ON k1.style_id = k2.style_id\r\n        UNION ALL\r\n        SELECT s1.id AS code\r\n\t    FROM dbo.u_outindentsq AS s1 (NOLOCK)\r\n\t    LEFT JOIN u_outindentsqstyle AS s2 (NOLOCK) ON s2.code = s1.id\r\n\t    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' \r\n    ) AS r1\r\n\tWHERE r1.code = a.id\r\n)");
            }
            StringBuilder builder2 = new StringBuilder();
            // In this query b is the ship-from depot (setdepot_id) and c the receiving depot, the
            // reverse of QueryOutIndentSQ, so the b./c. references in the appended filters apply
            // to the other depot than in that method. The CAST(NULL ...) columns give the temp
            // table typed columns that the later UPDATE statements fill; cznums exists only in
            // this variant.
            builder2.AppendLine(string.Format("\r\nSELECT a.id,a.code,a.selltype,a.salestype,a.set_date,c.depotid,\r\n       a.states,c.s_name AS depot_name,b.depotid as setdepot_id,b.s_name AS setdepot_name,\r\n       a.cr_name,a.cr_date,a.chk_name,a.chk_date,\r\n       a.sure_name,a.sure_date,a.bill,a.comment,a.wms_states,\r\n       CAST(NULL AS INT) AS znums,\r\n       CAST(NULL AS NUMERIC(18,6)) AS spsums,\r\n       CAST(NULL AS NUMERIC(18,6)) AS jpsums,\r\n       CAST(NULL AS INT) AS refnums,\r\n       CAST(NULL AS INT) AS cynums,\r\n       CAST(NULL AS INT) AS cznums\r\nFROM dbo.u_outindentsq AS a (NOLOCK)\r\nLEFT JOIN dbo.b_depot AS b (NOLOCK) ON a.setdepot_id = b.id \r\nLEFT JOIN dbo.b_depot AS c (NOLOCK) ON a.depot_id = c.id\r\nLEFT JOIN dbo.u_form_refsub d ON a.id = d.code\r\nWHERE a.sure > 0 AND ISNULL(a.ov_sure,0) = 0 AND a.d_type = @d_type\r\n{0}", builder.ToString()));
            pt.Sql = builder2.ToString();
            pt.PrimaryKey = "cr_date desc";
            // After PageExecTempTable runs, pt.MainTempTable is read and used as the table name
            // throughout the update batch and the final select.
            db.PageExecTempTable(pt, new object[] { new { d_type = type, parent_id = p.Parent_Id, filter_states = p.Get("filter_states").Value, filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value, filter_search_text = p.Get("filter_search_text").Value, user_id = p.UserId, plat_user_id = p.User_Id } });
            string mainTempTable = pt.MainTempTable;
            builder2.Clear();
            // Batch order matters because later steps read earlier results. znums, spsums and
            // jpsums are summed from the request's lines; a request with no lines keeps NULL, so
            // its cynums stays NULL too. #temp_ref sums review-line quantities per request and
            // keeps MAX(sure). refnums is set only when some review is confirmed, while cznums is
            // set regardless. Example: lines of 5 and 7 give znums 12; a confirmed review of 4
            // gives refnums 4, cynums 8 and states 1.
            builder2.AppendLine(string.Format("\r\n--更新数量和金额\r\nUPDATE a SET a.znums = b.znums,a.spsums = b.spsums,a.jpsums = b.jpsums\r\nFROM {0} AS a\r\nINNER JOIN (\t\r\n    SELECT k1.code,\r\n\t\t   SUM(k1.nums) AS znums,\r\n\t\t   SUM(k1.nums * k1.s_price) AS spsums,\r\n\t\t   SUM(k1.nums * k1.j_price) AS jpsums\r\n\tFROM dbo.u_outindentsqsub AS k1 (NOLOCK)\r\n\tINNER JOIN {1} AS k2 ON k1.code = k2.id\r\n\tGROUP BY k1.code\r\n) AS b ON a.id = b.code\r\n\r\n--获取参照数量（所有单据）\r\nIF OBJECT_ID('tempdb..#temp_ref') <> 0 DROP TABLE #temp_ref\r\nSELECT k1.cz_id AS sq_id,MAX(k1.sure) AS sure,SUM(k2.nums) AS refnums\r\nINTO #temp_ref\r\nFROM u_outindentchk AS k1 (NOLOCK)\r\nINNER JOIN u_outindentchksub AS k2 (NOLOCK) ON k1.id = k2.code\r\nINNER JOIN {2} AS k3 ON k1.cz_id = k3.id\r\nGROUP BY k1.cz_id\r\n\r\n--更新参照数量\r\nUPDATE a SET a.refnums = b.refnums\r\nFROM {3} AS a\r\nINNER JOIN #temp_ref AS b ON a.id = b.sq_id\r\nWHERE b.sure > 0;\r\n\r\n--更新参照数量\r\nUPDATE a SET a.cznums = b.refnums\r\nFROM {4} AS a\r\nINNER JOIN #temp_ref AS b ON a.id = b.sq_id;\r\n\r\n--更新差异数量\r\nUPDATE a SET a.cynums = a.znums - ISNULL(a.refnums,0)\r\nFROM {5} AS a\r\n\r\n--更新状态\r\nUPDATE a SET a.states = CASE WHEN a.id NOT IN (SELECT ISNULL(cz_id,0) FROM u_outindentchk (NOLOCK)) THEN 0 \r\n    WHEN ISNULL(a.znums,0) > ISNULL(a.refnums,0) THEN 1\r\n\tWHEN ISNULL(a.znums,0) <= ISNULL(a.refnums,0) THEN 2 ELSE 3 END\r\nFROM {6} AS a", new object[] { mainTempTable, mainTempTable, mainTempTable, mainTempTable, mainTempTable, mainTempTable, mainTempTable }));
            // Table names are formatted into the text, so the batch takes an empty parameter
            // object.
            db.Execute(builder2.ToString(), new object[] { new { } });
            StringBuilder builder3 = new StringBuilder();
            // Returns every row of the temp table, ordered newest cr_date first, replacing
            // whatever the paging step left in pt.Data.
            builder3.AppendLine(string.Format("\r\nSELECT a.id,a.states,a.code,a.selltype,a.salestype,a.set_date,a.setdepot_id,\r\n       a.setdepot_name,a.depotid,a.depot_name,\r\n       a.cr_name,a.cr_date,a.chk_name,a.chk_date,\r\n       a.sure_name,a.sure_date,a.bill,a.comment,a.znums,a.spsums,\r\n       a.jpsums,a.refnums,a.cynums,a.cznums\r\nFROM {0} a\r\nLEFT JOIN dbo.view_wms_states AS wms (NOLOCK) ON wms.wms_states = a.wms_states\r\nORDER BY a.cr_date DESC;", mainTempTable));
            pt.Data = db.Query(builder3.ToString(), null);
            return pt;
        }

        /// <summary>
        /// Throws ResultException when any review header already has cz_id equal to this request,
        /// and returns normally otherwise, so calling it before AddOutIndentChk prevents a second
        /// review for one request.
        /// </summary>
        public void checkorder(DbBase db, string outindentsq_id)
        {
            if (db.ExistsSql("SELECT TOP 1 1 FROM dbo.u_outindentchk a WHERE a.cz_id=@id", new object[] { new { id = outindentsq_id } }))
            {
                throw new ResultException("已生成退货审批，无法再次生成！");
            }
        }

        
        public DbObject GetOutIndentSQ(DbBase db, string id)
        {
            return db.Single("select * from dbo.u_outindentsq where id=@id", new object[] { new { id = id } });
        }

        /// <summary>
        /// Writes the refstates value into the request's wms_states column, matched by id.
        /// </summary>
        public void UpdateRefStates(DbBase db, int refstates, string outindentsq_id)
        {
            db.Update("u_outindentsq", new { wms_states = refstates }, new { id = outindentsq_id });
        }

        public void AddOutIndentChk(DbBase db, object data)
        {
            db.Insert("u_outindentchk", data);
        }

        /// <summary>
        /// Looks up a u_form_ref row by code, reftype and dtype; when one exists the returned
        /// object carries op=1.
        /// </summary>
        public DbObject formrefbill(DbBase db, string id, int reftype, int dtype)
        {
            string sql = "SELECT 1 as op FROM u_form_ref WHERE code =@id AND reftype = @reftype AND dtype = @dtype";
            return db.Single(sql, new { id = id, reftype = reftype, dtype = dtype });
        }

        public void AddFromRef(DbBase db, object data)
        {
            db.Insert("u_form_ref", data);
        }
        /// <summary>
        /// Increments refcount and treats NULL as 0, so a first increment stores 1; no row changes
        /// when code and reftype match nothing.
        /// </summary>
        public void UptFromRef(DbBase db, string id, int reftype)
        {
            db.Execute("UPDATE u_form_ref SET refcount=ISNULL(refcount,0)+1 WHERE code=@id and reftype=@reftype", new { id = id, reftype = reftype });
        }

        /// <summary>
        /// Returns the quantity of each clothing item on the request still open for review. Request
        /// lines are grouped per clothing with summed nums and MAX prices and comment. Then the
        /// summed lines of confirmed (sure&gt;0) by-reference (byref=1) reviews of the same request
        /// are subtracted. Only positive remainders are kept: 10 ordered and 3 reviewed gives 7,
        /// while 10 and 10 drops the item.
        /// </summary>
        public DbArray GetOutIndentSQSub(DbBase db, string outindentsq_id, string setdepot_id, CloudParamEntity p)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("WITH sub AS \r\n                (\t\r\nSELECT a.clothing_id,b.style_id,b.color_id,b.size_id,SUM(a.nums) AS nums,MAX(a.j_cost) AS j_cost,\r\n\t\tMAX(a.x_price) AS x_price,MAX(a.j_price) AS j_price,MAX(a.discount) AS discount,\r\n\t\tMAX(a.s_price) AS s_price,MAX(a.comment) AS comment\r\nFROM u_outindentsqsub a \r\nINNER JOIN dbo.b_clothing b ON a.clothing_id=b.id\r\nWHERE a.code=@outindentsq_id\r\nGROUP BY a.clothing_id,b.style_id,b.color_id,b.size_id\r\n\t                ),\r\n                cysub AS\r\n                (\r\nSELECT b.clothing_id,c.style_id,c.color_id,c.size_id,SUM(b.nums) AS nums\r\nFROM dbo.u_outindentchk a\r\nINNER JOIN dbo.u_outindentchksub b ON a.id=b.code\r\nINNER JOIN dbo.b_clothing c ON b.clothing_id=c.id\r\nWHERE a.byref=1 AND a.sure>0 AND a.cz_id=@outindentsq_id\r\nGROUP BY b.clothing_id,c.style_id,c.color_id,c.size_id\r\n\t                )\r\nSELECT aa.clothing_id,aa.style_id,aa.color_id,aa.size_id,\r\nISNULL(aa.nums,0)-ISNULL(bb.nums,0) AS nums,\r\naa.j_cost,aa.x_price,aa.j_price,aa.discount,aa.s_price,aa.comment\r\nFROM sub aa\r\nLEFT JOIN cysub bb ON aa.clothing_id=bb.clothing_id\r\nWHERE 1=1 and ISNULL(aa.nums,0)-ISNULL(bb.nums,0)>0");
            if (p.CheckParameter("filter_ref_style"))
            {
                // The optional style filter uses UserPowerData with p.UserId and restricts on the
                // CTE's aa.style_id.
                builder.AppendFormat(" AND EXISTS({0})", UserPowerData.GetStyle(p.UserId, 1, "aa.style_id"));
            }
            return db.Query(builder.ToString(), new { outindentsq_id = outindentsq_id, setdepot_id = setdepot_id });
        }

        public void AddOutIndentChkSub(DbBase db, object data)
        {
            db.Insert("u_outindentchksub", data);
        }

        public void AddOutIndentChkStyle(DbBase db, object data)
        {
            db.Insert("u_outindentchkstyle", data);
        }

        public DbArray GetOutIndentChkStyle(DbBase db, string id)
        {
            // Groups a review's lines by style, numbering rows as boxid in style-code order. id is
            // MAX(style_code), nums is the sum, and prices, discount and comment are MAX values.
            string sql = "SELECT ROW_NUMBER()OVER(ORDER BY c.styleid) AS boxid,\r\n\tMAX(a.style_code) AS id,b.style_id,SUM(a.nums) AS nums,\r\n\tMAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,\r\n\tMAX(a.discount) AS discount,MAX(a.s_price) AS s_price,MAX(a.comment) AS comment\t\r\nFROM u_outindentchksub a\r\nINNER JOIN dbo.b_clothing b ON b.id=a.clothing_id\r\nINNER JOIN dbo.b_style c ON b.style_id=c.id\r\nWHERE a.clothing_id=b.id AND a.code=@id\r\nGROUP BY b.style_id,c.styleid";
            return db.Query(sql, new { id = id });
        }

        public DbObject GetOutIndentChkSummany(DbBase db, string id)
        {
            // Totals a review's lines: quantity plus amounts at s_price, j_cost, x_price and
            // j_price. With no lines, SQL SUM yields NULL in each column.
            string sql = "select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,\r\nsum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_outindentchksub where code=@id\r\n             ";
            return db.Single(sql, new { id = id });
        }

        /// <summary>
        /// Updates the review header whose id equals code with the columns carried by data, such as
        /// the totals read above.
        /// </summary>
        public void UpdateSummany(DbBase db, object data, string code)
        {
            db.Update("u_outindentchk", data, new { id = code });
        }

        public DataTable GetOutIndentChkItem(DbBase db, string id)
        {
            StringBuilder builder = new StringBuilder();
            // Both depot joins are INNER, so a header whose setdepot_id or depot_id has no b_depot
            // row yields an empty table.
            builder.AppendLine("SELECT a.*,b.depotid AS setdepotid,b.s_name AS setdepot_name,\r\n\tc.depotid AS depotid,c.s_name AS depot_name\r\nFROM dbo.u_outindentchk a\r\nINNER JOIN dbo.b_depot b ON a.setdepot_id=b.id\r\nINNER JOIN dbo.b_depot c ON a.depot_id=c.id\r\nWHERE a.id=@id");
            return db.QueryTable(builder.ToString(), new { id = id });
        }
    }
}
