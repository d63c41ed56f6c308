/*
 * Builds paged lists for confirming the shipping and receipt of logistics documents of types 4, 6
 * and 8, and in most queries also type 15. GetLogisticsSetQueryData answers in a single query. The
 * other list methods run in two stages. First they pick one of several SQL variants from the
 * request filters and run it through SqlBuilderEntity.Execute, which stores numbered rows in a
 * work table. Then they build a second query over sql.TableName that adds depot names, carrier
 * data, WMS state names and box counts, and pass it to db.PageQuery. GetLogisticsSetPenetQueryData
 * fills a drill-down table for one document and returns that table's name.
 */
using System.Data.SqlClient;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.SmartShop.DataAccess
{
    /// <summary>
    /// Groups the queries of this screen. Every method receives the open DbBase, and the list
    /// methods also receive the paging descriptor that they fill and return.
    /// </summary>
    [ApiAttr("商品智能-物流发货确认-数据管理")]
    public class DALogisticsSet
    {
        /// <summary>
        /// Single query with no work table. It collects each distinct document of type 4, 6 or 8
        /// that has stock records confirmed in the date range, and reports its header together with
        /// box totals.
        /// </summary>
        public DbPageTable GetLogisticsSetQueryData(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            // The inner t1 keeps one row per form name, type and bill id, so a document with many
            // stock records appears once. The id is left-joined to u_sell, u_move and u_msell, and
            // each CASE reads from the table that matches the type: 4 uses u_sell, 6 uses u_move
            // and 8 uses u_msell. Dates are compared as the first ten characters of style 126
            // text, so both ends are inclusive whole days and a record confirmed late on the end
            // day still matches. The INNER joins to b_depot drop documents whose depot row is
            // missing. box_nums and znums total the u_tmbox rows of each group.
            var sql = @"SELECT formname,t2.id,t2.code,t2.selltype,t2.set_date,b.depotid AS setdepotid,
b.s_name AS setdepot_name,c.depotid AS depotid,c.s_name AS depot_name,d.exp_name,
d.exp_number,t2.salestype,t2.cr_name,t2.cr_date,t2.chk_name,t2.chk_date,
t2.sure_name,t2.sure_date,t2.cz_code,t2.bill,t2.comment,t2.wms_states,
COUNT(e.cz_id) AS box_nums,SUM(e.znums) AS znums 
FROM (
	SELECT t1.formname,t1.bill_id AS id,
		(CASE t1.formtype WHEN 4 THEN c.code WHEN 6 THEN d.code WHEN 8 THEN e.code END) AS code,
		(CASE t1.formtype WHEN 4 THEN c.selltype WHEN 6 THEN d.selltype WHEN 8 THEN e.selltype END) AS selltype,
		(CASE t1.formtype WHEN 4 THEN c.set_date WHEN 6 THEN d.set_date WHEN 8 THEN e.set_date END) AS set_date,
		(CASE t1.formtype WHEN 4 THEN c.setdepot_id WHEN 6 THEN d.setdepot_id WHEN 8 THEN e.setdepot_id END) AS setdepot_id,
		(CASE t1.formtype WHEN 4 THEN c.depot_id WHEN 6 THEN d.depot_id WHEN 8 THEN e.depot_id END) AS depot_id,
		(CASE t1.formtype WHEN 4 THEN c.salestype WHEN 6 THEN d.salestype WHEN 8 THEN e.salestype END) AS salestype,
		(CASE t1.formtype WHEN 4 THEN c.cr_name WHEN 6 THEN d.cr_name WHEN 8 THEN e.cr_name END) AS cr_name,
		(CASE t1.formtype WHEN 4 THEN c.cr_date WHEN 6 THEN d.cr_date WHEN 8 THEN e.cr_date END) AS cr_date,
		(CASE t1.formtype WHEN 4 THEN c.chk_name WHEN 6 THEN d.chk_name WHEN 8 THEN e.chk_name END) AS chk_name,
		(CASE t1.formtype WHEN 4 THEN c.chk_date WHEN 6 THEN d.chk_date WHEN 8 THEN e.chk_date END) AS chk_date,
		(CASE t1.formtype WHEN 4 THEN c.sure_name WHEN 6 THEN d.sure_name WHEN 8 THEN e.sure_name END) AS sure_name,
		(CASE t1.formtype WHEN 4 THEN c.sure_date WHEN 6 THEN d.sure_date WHEN 8 THEN e.sure_date END) AS sure_date,
		(CASE t1.formtype WHEN 4 THEN c.cz_code WHEN 6 THEN d.cz_code WHEN 8 THEN e.cz_code END) AS cz_code,
		(CASE t1.formtype WHEN 4 THEN c.bill WHEN 6 THEN d.bill WHEN 8 THEN e.bill END) AS bill,
		(CASE t1.formtype WHEN 4 THEN c.comment WHEN 6 THEN d.comment WHEN 8 THEN e.comment END) AS comment,
		(CASE t1.formtype WHEN 4 THEN c.wms_states WHEN 6 THEN d.wms_states WHEN 8 THEN e.wms_states END) AS wms_states
	FROM 
	(
		SELECT DISTINCT b.formname,a.formtype,a.bill_id 
		FROM dbo.b_stock_records a
		INNER JOIN dbo.view_formtype b ON b.formtype = a.formtype
		WHERE a.formtype IN('4', '6', '8')
		AND CONVERT(VARCHAR(10), a.sure_date, 126) BETWEEN CONVERT(VARCHAR(10), @filter_begdate, 126) AND CONVERT(VARCHAR(10), @filter_enddate, 126)
	) t1
	LEFT JOIN dbo.u_sell c ON c.id=t1.bill_id
	LEFT JOIN dbo.u_move d ON d.id=t1.bill_id
	LEFT JOIN dbo.u_msell e ON e.id=t1.bill_id
) t2
INNER JOIN dbo.b_depot b ON b.id=t2.setdepot_id
INNER JOIN dbo.b_depot c ON c.id=t2.depot_id
LEFT JOIN u_logistics d ON d.code=t2.id
LEFT JOIN dbo.u_tmbox e ON e.cz_id=t2.id
GROUP BY t2.sure_date,formname,t2.id,t2.code,t2.selltype,t2.set_date,b.depotid,
b.s_name,c.depotid,c.s_name,d.exp_name,d.exp_number,t2.salestype,
t2.cr_name,t2.cr_date,t2.chk_name,t2.chk_date,t2.sure_name,
t2.sure_date,t2.cz_code,t2.bill,t2.comment,t2.wms_states";

            pt.Sql = sql.ToString();
            // Both key columns are part of the grouped select list, so the paging layer can use
            // them on the result.
            pt.PrimaryKey = "sure_date,selltype";
            // The two dates are the only parameters. They are passed as given, and the SQL reduces
            // them to their date part.
            return db.PageQuery(pt, new { filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value });
        }

        /// <summary>
        /// Receipt list for the caller's own depot. It shows documents bound for p.Depot_Id whose
        /// u_express row has set_sure = 1.
        /// </summary>
        public DbPageTable pageQueryGetdpt(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            var sql = new SqlBuilderEntity(db);

            // A search text overrides every other filter: the exact document code is matched and
            // the date range is ignored.
            if (p.CheckParameter("filter_search_text"))
            {
                // Because c.set_sure = 1 is tested in WHERE, the LEFT JOIN to u_express keeps only
                // documents that have such a row. exp_states is 0 when get_sure is null or 0, and
                // 1 otherwise. ROW_NUMBER ordered by sure_date descending gives system_xuhao,
                // which is later used as the paging key.
                sql.AppendLine(@"
WITH sub AS 
(
	SELECT ROW_NUMBER() OVER(ORDER BY a.sure_date DESC) AS system_xuhao,a.*,b.formname AS formtype_name,
	    (case isnull(c.get_sure,0) when 0 then 0 else 1 end) AS exp_states,
        c.set_name as exp_set_name,c.set_date as exp_set_date,
        c.get_name as exp_get_name,c.get_date as exp_get_date
    FROM b_stock_business a
    LEFT JOIN view_formtype b on a.formtype = b.formtype
    LEFT JOIN dbo.u_express c ON a.id = c.cz_id
    WHERE a.formtype IN (4,6,8)
        AND c.set_sure = 1
        AND a.code = @filter_search_text            
		AND a.depot_id = @depot_id
) 
SELECT * INTO @@temptable FROM sub;");
            }
            else
            {
                // With no search text, filter_finish keeps only documents in the date range whose
                // get_sure is null or 0.
                if (p.CheckParameter("filter_finish"))
                {
                    sql.AppendLine(@"
WITH sub AS 
(
	SELECT ROW_NUMBER() OVER(ORDER BY a.sure_date DESC) AS system_xuhao,a.*,b.formname AS formtype_name,
	    (case isnull(c.get_sure,0) when 0 then 0 else 1 end) AS exp_states,
        c.set_name as exp_set_name,c.set_date as exp_set_date,
        c.get_name as exp_get_name,c.get_date as exp_get_date
    FROM b_stock_business a
    LEFT JOIN view_formtype b on a.formtype = b.formtype
    LEFT JOIN dbo.u_express c ON a.id = c.cz_id
    WHERE a.formtype IN (4,6,8)
        AND c.set_sure = 1
        AND isnull(c.get_sure,0) = 0
		AND a.sure_date BETWEEN @begdate AND @enddate
		AND a.depot_id = @depot_id
) 
SELECT * INTO @@temptable FROM sub;");
                }
                else
                {
                    // Default case: every document in the date range for this depot that has
                    // set_sure = 1, whatever its get_sure value.
                    sql.AppendLine(@"
WITH sub AS 
(
	SELECT ROW_NUMBER() OVER(ORDER BY a.sure_date DESC) AS system_xuhao,a.*,b.formname  as formtype_name,
	    (case isnull(c.get_sure,0) when 0 then 0 else 1 end) AS exp_states,
        c.set_name as exp_set_name,c.set_date as exp_set_date,
        c.get_name as exp_get_name,c.get_date as exp_get_date
    FROM b_stock_business a
    LEFT JOIN view_formtype b on a.formtype = b.formtype
    LEFT JOIN dbo.u_express c ON a.id = c.cz_id
    WHERE a.formtype IN (4,6,8)   
        AND c.set_sure = 1     
		AND a.sure_date BETWEEN @begdate AND @enddate
		AND a.depot_id = @depot_id
) 
SELECT * INTO @@temptable FROM sub");
                }
            }

            // All four values are supplied whichever variant was chosen, so each variant finds the
            // parameters it names. This must run before the second query, which reads the rows
            // stored here.
            sql.Execute(new
            {
                begdate = p.Get("filter_begdate").Value,
                enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                depot_id = p.Depot_Id,
            });

            // Second stage, which enriches the stored rows. box_count counts view_u_tmbox rows per
            // document. ok_box_count counts u_expressub rows with get_sure = 1. Both are limited
            // to ids in the work table, and both stay null through the LEFT JOINs when a document
            // has none. For example, a document with 4 boxes, 3 of them with get_sure = 1, shows 4
            // and 3.
            var s = new System.Text.StringBuilder();

            s.AppendLine(@"
SELECT a.*,b.depotid AS setdepotid,b.s_name AS setdepot_name,
	c.depotid,c.s_name AS depot_name,e.exp_name,e.exp_number,
	f.wms_name,f1.box_count,f2.ok_box_count
FROM " + sql.TableName + @" a
LEFT JOIN dbo.b_depot b ON a.setdepot_id = b.id 
LEFT JOIN b_depot c ON a.depot_id = c.id 
LEFT JOIN dbo.u_logistics e ON a.id = e.code
LEFT JOIN dbo.view_wms_states f ON a.wms_states= f.wms_states
--计算有多少箱
LEFT JOIN
(
	SELECT t1.cz_id ,COUNT(*) AS box_count
	FROM dbo.view_u_tmbox t1," + sql.TableName + @" as t2
    WHERE t1.cz_id = t2.id
	GROUP BY t1.cz_id
) AS f1 ON a.id = f1.cz_id
--计算收货确认箱数
LEFT JOIN 
(
	SELECT a1.cz_id,COUNT(*) AS ok_box_count
	FROM dbo.u_express a1 ,u_expressub b1," + sql.TableName + @" as t2
	WHERE a1.id = b1.code AND a1.cz_id = t2.id AND b1.get_sure = 1
	GROUP BY a1.cz_id
) AS f2 ON a.id = f2.cz_id");

            pt.Sql = s.ToString();
            // system_xuhao is unique for each stored row, so it serves as the paging key.
            pt.PrimaryKey = "system_xuhao";
            // No parameters are needed here, because the filters were already applied when the
            // work table was filled.
            return db.PageQuery(pt, new { });
        }

        /// <summary>
        /// Shipping list for the caller's depot as sender (setdepot_id = p.Depot_Id). It reads
        /// view_stock_business_unsure with types 4, 6, 8 and 15 and byselljh = 0.
        /// </summary>
        public DbPageTable pageQuerydpt(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            var sql = new SqlBuilderEntity(db);
            string date_where = "";

            #region 添加日期

            // filter_date_type chooses which date is filtered. 0 uses the document's sure_date and
            // also requires sure > 0. 1 uses the u_express set_date. Any other value leaves
            // date_where empty, so the list then has no date limit.
            if (p.Get("filter_date_type").AsInt32 == 0)
            {
                date_where = "AND a.sure > 0 AND a.sure_date BETWEEN @begdate AND @enddate";
            }
            else if (p.Get("filter_date_type").AsInt32 == 1)
            {
                // Because c is left-joined, documents without a u_express row have a null set_date
                // and drop out under this option.
                date_where = "AND c.set_date BETWEEN @begdate AND @enddate";
            }
            #endregion

            // A search by exact code ignores the date option. Unlike the receipt lists there is no
            // set_sure test, so documents with no express row stay in the list with exp_states 0.
            if (p.CheckParameter("filter_search_text"))
            {
                sql.AppendLine(@"
WITH sub AS 
(
	SELECT ROW_NUMBER() OVER(ORDER BY a.sure_date DESC) AS system_xuhao,a.*,b.formname AS formtype_name,
	    ISNULL(c.states,0) AS exp_states,
        c.set_name as exp_set_name,c.set_date as exp_set_date,
        c.get_name as exp_get_name,c.get_date as exp_get_date
    FROM view_stock_business_unsure AS a
    LEFT JOIN view_formtype AS b on a.formtype = b.formtype
    LEFT JOIN dbo.u_express AS c ON a.id = c.cz_id
    WHERE a.formtype IN (4,6,8,15) 
        AND a.byselljh = 0          --排除合并捡货的发货单
        AND a.code = @filter_search_text            
		AND a.setdepot_id = @depot_id
) 
SELECT * INTO @@temptable FROM sub;");
            }
            else
            {
                // filter_finish keeps only documents whose u_express states is null or 0, which
                // includes documents that have no express row at all.
                if (p.CheckParameter("filter_finish"))
                {
                    sql.AppendLine(@"
WITH sub AS 
(
	SELECT ROW_NUMBER() OVER(ORDER BY a.sure_date DESC) AS system_xuhao,a.*,b.formname  as formtype_name,
	    ISNULL(c.states,0) AS exp_states,
        c.set_name as exp_set_name,c.set_date as exp_set_date,
        c.get_name as exp_get_name,c.get_date as exp_get_date
    FROM view_stock_business_unsure AS a
    LEFT JOIN view_formtype AS b on a.formtype = b.formtype
    LEFT JOIN dbo.u_express AS c ON a.id = c.cz_id
    WHERE a.formtype IN (4,6,8,15) 
        AND a.byselljh = 0       --排除合并捡货的发货单
        AND ISNULL(c.states,0) = 0
	    " + date_where + @"
		AND a.setdepot_id = @depot_id
) 
SELECT * INTO @@temptable FROM sub;");
                }
                else
                {
                    // date_where is spliced into the SQL text rather than passed as a value. Only
                    // the two date parameters inside it are bound by Execute.
                    sql.AppendLine(@"
WITH sub AS 
(
	SELECT ROW_NUMBER() OVER(ORDER BY a.sure_date DESC) AS system_xuhao,a.*,b.formname  as formtype_name,
	    ISNULL(c.states,0) AS exp_states,
        c.set_name as exp_set_name,c.set_date as exp_set_date,
        c.get_name as exp_get_name,c.get_date as exp_get_date
    FROM view_stock_business_unsure AS a
    LEFT JOIN view_formtype AS b on a.formtype = b.formtype
    LEFT JOIN dbo.u_express AS c ON a.id = c.cz_id
    WHERE a.formtype IN (4,6,8,15) 
        AND a.byselljh = 0        --排除合并捡货的发货单      
	    " + date_where + @" 
		AND a.setdepot_id = @depot_id
) 
SELECT * INTO @@temptable FROM sub;");
                }
            }
            #region 执行
            // @begdate and @enddate are bound even when date_where is empty or a search text made
            // them unused.
            sql.Execute(new
            {
                begdate = p.Get("filter_begdate").Value,
                enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                depot_id = p.Depot_Id,
            });
            #endregion

            #region 查询数据
            var s = new System.Text.StringBuilder();

            // Same enrichment as the receipt lists, except that ok_box_count counts every
            // u_expressub row of the document's express records, with no get_sure test.
            s.AppendLine(@"
SELECT a.*,b.depotid AS setdepotid,b.s_name AS setdepot_name,
	   c.depotid,c.s_name AS depot_name,e.exp_name,e.exp_number,
	   f.wms_name,f1.box_count,f2.ok_box_count
FROM " + sql.TableName + @" a
LEFT JOIN dbo.b_depot b ON a.setdepot_id = b.id 
LEFT JOIN b_depot c ON a.depot_id = c.id 
LEFT JOIN dbo.u_logistics e ON a.id = e.code
LEFT JOIN dbo.view_wms_states f ON a.wms_states= f.wms_states
--计算有多少箱
LEFT JOIN
(
	SELECT t1.cz_id ,COUNT(*) AS box_count
	FROM dbo.view_u_tmbox t1," + sql.TableName + @" as t2
    WHERE t1.cz_id = t2.id
	GROUP BY t1.cz_id
) AS f1 ON a.id = f1.cz_id
--计算确认箱数
LEFT JOIN 
(
	SELECT a1.cz_id,COUNT(*) AS ok_box_count
	FROM dbo.u_express a1 ,u_expressub b1," + sql.TableName + @" as t2
	WHERE a1.id = b1.code AND a1.cz_id = t2.id
	GROUP BY a1.cz_id
) AS f2 ON a.id = f2.cz_id");

            pt.Sql = s.ToString();
            pt.PrimaryKey = "system_xuhao";
            return db.PageQuery(pt, new { });
            #endregion
        }

        /// <summary>
        /// Shipping list across depots, limited by permissions. Instead of a single depot id, a row
        /// is kept only when its sending depot is in #setdpt and its receiving depot is in #getdpt.
        /// </summary>
        public DbPageTable pageQuery(DbBase db, DbPageTable pt, CloudParamEntity p)
        {

            var sql = new SqlBuilderEntity(db);
            // The EXISTS tests in the query read #setdpt and #getdpt, so both of these calls have
            // to come before Execute.
            sql.AddPowerSetdpt(p);//设置此用户在此模块上操作的的出货地的权限
            sql.AddPowerGetdpt(p);//设置此用户在此模块上操作的收货地的权限
            string date_where = "";

            #region 添加日期

            // Same date choices as pageQuerydpt, plus option 2, which filters on the u_logistics
            // set_date. That option is why this query also joins u_logistics as e.
            if (p.Get("filter_date_type").AsInt32 == 0)
            {
                date_where = "AND a.sure > 0 AND a.sure_date BETWEEN @begdate AND @enddate";
            }
            else if (p.Get("filter_date_type").AsInt32 == 1)
            {
                date_where = "AND c.set_date BETWEEN @begdate AND @enddate";
            }
            else if (p.Get("filter_date_type").AsInt32 == 2)
            {
                date_where = "AND e.set_date BETWEEN @begdate AND @enddate";
            }
            #endregion
            // Unlike the other list methods there is no search-text or filter_finish branch. The
            // date option and the two permission tables are the only filters before filter_states.
            sql.AppendLine(@"
WITH sub AS 
(
	SELECT ROW_NUMBER() OVER(ORDER BY a.sure_date DESC) AS system_xuhao,a.*,b.formname AS formtype_name,
	    ISNULL(c.states,0) AS exp_states,
        c.set_name as exp_set_name,c.set_date as exp_set_date,
        c.get_name as exp_get_name,c.get_date as exp_get_date
    FROM view_stock_business_unsure a
    LEFT JOIN view_formtype b on a.formtype = b.formtype
    LEFT JOIN dbo.u_express c ON a.id = c.cz_id
    LEFT JOIN dbo.u_logistics e ON a.id = e.code
    WHERE a.formtype IN (4,6,8,15) 
        AND a.byselljh = 0          --排除合并捡货的发货单
        " + date_where + @"
		AND EXISTS(SELECT 1 FROM #setdpt t1 WHERE t1.id = a.setdepot_id)
		AND EXISTS(SELECT 1 FROM #getdpt t2 WHERE t2.id = a.depot_id)
) 
SELECT * INTO @@temptable FROM sub;");
            // No depot id is passed here, because depot limits come from #setdpt and #getdpt.
            sql.Execute(new
            {
                begdate = p.Get("filter_begdate").Value,
                enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value
            });

            #region 查询数据
            var s = new System.Text.StringBuilder();

            // Adds two columns to the shared ones: the total st_weight of the express sub rows,
            // and the u_logistics set_date as yyyy-mm-dd text (style 23). WHERE 1=1 lets each
            // filter_states case below be appended with its own AND.
            s.AppendLine(@"SELECT a.*,b.depotid AS setdepotid,b.s_name AS setdepot_name,
	c.depotid,c.s_name AS depot_name,e.exp_name,e.exp_number,
	f.wms_name,f1.box_count,f2.ok_box_count,f2.st_weight,
    CONVERT(varchar(100), e.set_date, 23) as logst_set_date
FROM " + sql.TableName + @" a
LEFT JOIN dbo.b_depot b ON a.setdepot_id = b.id 
LEFT JOIN b_depot c ON a.depot_id = c.id 
LEFT JOIN dbo.u_logistics e ON a.id = e.code
LEFT JOIN dbo.view_wms_states f ON a.wms_states= f.wms_states
--计算有多少箱
LEFT JOIN
(
	SELECT t1.cz_id ,COUNT(*) AS box_count
	FROM dbo.view_u_tmbox t1," + sql.TableName + @" as t2
    WHERE t1.cz_id = t2.id
	GROUP BY t1.cz_id
) AS f1 ON a.id = f1.cz_id
--计算确认箱数
LEFT JOIN 
(
	SELECT a1.cz_id,COUNT(*) AS ok_box_count,SUM(st_weight) st_weight
	FROM dbo.u_express a1 ,u_expressub b1," + sql.TableName + @" as t2
	WHERE a1.id = b1.code AND a1.cz_id = t2.id
	GROUP BY a1.cz_id
) AS f2 ON a.id = f2.cz_id
WHERE 1=1");

            //1物流确认数量等于箱数量
            if (p.Get("filter_states").Value == "1")
            {
                // Counts must be equal and both present, because comparing nulls is never true in
                // SQL. A document with no boxes is therefore left out, while one with 5 boxes and
                // 5 sub rows is kept.
                s.AppendLine("AND f1.box_count=f2.ok_box_count");
            }
            //1未登账
            if (p.Get("filter_states").Value == "2")
            {
                // A missing ok_box_count is read as 0, so documents without any express sub row
                // match.
                s.AppendLine("AND isnull(f2.ok_box_count,0) = 0");
            }
            if (p.Get("filter_states").Value == "3")
            {
                // With 5 boxes and 3 sub rows, 5 > 3 keeps the row. With no boxes it is dropped,
                // since 0 > 0 is false. A filter_states value other than 1, 2 or 3 adds no
                // condition.
                s.AppendLine("AND isnull(f1.box_count,0)>isnull(f2.ok_box_count,0)");
            }

            pt.Sql = s.ToString();
            pt.PrimaryKey = "system_xuhao";
            return db.PageQuery(pt, new { });
            #endregion
        }

        /// <summary>
        /// Receipt list like pageQueryGetdpt, but it reads view_stock_business with types 4, 6, 8
        /// and 15 and byselljh = 0, and takes depot limits from the permission tables instead of
        /// p.Depot_Id.
        /// </summary>
        public DbPageTable pageQueryGet(DbBase db, DbPageTable pt, CloudParamEntity p)
        {

            var sql = new SqlBuilderEntity(db);
            sql.AddPowerSetdpt(p);//设置此用户在此模块上操作的的出货地的权限
            sql.AddPowerGetdpt(p);//设置此用户在此模块上操作的收货地的权限

            // An exact code search again overrides the dates. Otherwise filter_finish keeps only
            // documents whose get_sure is null or 0, and the default keeps every document with
            // set_sure = 1 in the range.
            if (p.CheckParameter("filter_search_text"))
            {
                sql.AppendLine(@"WITH sub AS 
(
	SELECT ROW_NUMBER() OVER(ORDER BY a.sure_date DESC) AS system_xuhao,a.*,b.formname AS formtype_name,
	    (case isnull(c.get_sure,0) when 0 then 0 else 1 end) AS exp_states,
        c.set_name as exp_set_name,c.set_date as exp_set_date,
        c.get_name as exp_get_name,c.get_date as exp_get_date
    FROM view_stock_business a
    LEFT JOIN view_formtype b on a.formtype = b.formtype
    LEFT JOIN dbo.u_express c ON a.id = c.cz_id
    WHERE a.formtype IN (4,6,8,15) AND a.byselljh=0--排除合并捡货的发货单
        AND c.set_sure = 1
        AND a.code = @filter_search_text            
		AND EXISTS(SELECT 1 FROM #setdpt t1 WHERE t1.id = a.setdepot_id)
		AND EXISTS(SELECT 1 FROM #getdpt t2 WHERE t2.id = a.depot_id)
	) 
SELECT * INTO @@temptable FROM sub;");
            }
            else
            {
                if (p.CheckParameter("filter_finish"))
                {
                    sql.AppendLine(@"WITH sub AS 
(
	SELECT ROW_NUMBER() OVER(ORDER BY a.sure_date DESC) AS system_xuhao,a.*,b.formname  as formtype_name,
	    (case isnull(c.get_sure,0) when 0 then 0 else 1 end) AS exp_states,
        c.set_name as exp_set_name,c.set_date as exp_set_date,
        c.get_name as exp_get_name,c.get_date as exp_get_date
    FROM view_stock_business a
    LEFT JOIN view_formtype b on a.formtype = b.formtype
    LEFT JOIN dbo.u_express c ON a.id = c.cz_id
    WHERE a.formtype IN (4,6,8,15) AND a.byselljh=0--排除合并捡货的发货单
        AND c.set_sure = 1
        AND isnull(c.get_sure,0) = 0
		AND a.sure_date BETWEEN @begdate AND @enddate
		AND EXISTS(SELECT 1 FROM #setdpt t1 WHERE t1.id = a.setdepot_id)
		AND EXISTS(SELECT 1 FROM #getdpt t2 WHERE t2.id = a.depot_id)
) 
SELECT * INTO @@temptable FROM sub;");
                }
                else
                {
                    sql.AppendLine(@"
WITH sub AS 
(
	SELECT ROW_NUMBER() OVER(ORDER BY a.sure_date DESC) AS system_xuhao,a.*,b.formname  as formtype_name,
	    (case isnull(c.get_sure,0) when 0 then 0 else 1 end) AS exp_states,
        c.set_name as exp_set_name,c.set_date as exp_set_date,
        c.get_name as exp_get_name,c.get_date as exp_get_date
    FROM view_stock_business a
    LEFT JOIN view_formtype b on a.formtype = b.formtype
    LEFT JOIN dbo.u_express c ON a.id = c.cz_id
    WHERE a.formtype IN (4,6,8,15) AND a.byselljh=0--排除合并捡货的发货单
        AND c.set_sure = 1     
		AND a.sure_date BETWEEN @begdate AND @enddate
		AND EXISTS(SELECT 1 FROM #setdpt t1 WHERE t1.id = a.setdepot_id)
		AND EXISTS(SELECT 1 FROM #getdpt t2 WHERE t2.id = a.depot_id)
	) 
SELECT * INTO @@temptable FROM sub;");
                }
            }

            // Fills the work table before the enrichment query reads it through sql.TableName.
            sql.Execute(new
            {
                begdate = p.Get("filter_begdate").Value,
                enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value
            });

            var s = new System.Text.StringBuilder();

            // Here ok_box_count counts only sub rows with get_sure = 1, the same as in
            // pageQueryGetdpt.
            s.AppendLine(@"
SELECT a.*,b.depotid AS setdepotid,b.s_name AS setdepot_name,
	   c.depotid,c.s_name AS depot_name,e.exp_name,e.exp_number,
	   f.wms_name,f1.box_count,f2.ok_box_count
FROM " + sql.TableName + @" a
LEFT JOIN dbo.b_depot b ON a.setdepot_id = b.id 
LEFT JOIN b_depot c ON a.depot_id = c.id 
LEFT JOIN dbo.u_logistics e ON a.id = e.code
LEFT JOIN dbo.view_wms_states f ON a.wms_states= f.wms_states
--计算有多少箱
LEFT JOIN
(
	SELECT t1.cz_id ,COUNT(*) AS box_count
	FROM dbo.view_u_tmbox t1," + sql.TableName + @" as t2
    WHERE t1.cz_id = t2.id
	GROUP BY t1.cz_id
) f1 ON a.id = f1.cz_id
--计算收货确认箱数
LEFT JOIN 
(
	SELECT a1.cz_id,COUNT(*) AS ok_box_count
	FROM dbo.u_express a1 ,u_expressub b1," + sql.TableName + @" as t2
	WHERE a1.id = b1.code AND a1.cz_id = t2.id AND b1.get_sure = 1
	GROUP BY a1.cz_id
) f2 ON a.id = f2.cz_id
");

            pt.Sql = s.ToString();
            pt.PrimaryKey = "system_xuhao";
            return db.PageQuery(pt, new { });
        }

        /// <summary>
        /// 物流确认穿透查询-临时表格
        /// </summary>
        public string GetLogisticsSetPenetQueryData(DbBase db, string id)
        {
            // Fills a work table with one row per box of the given document and per matching
            // u_expressub row, then returns the table name so the caller can read the rows.
            // Because of the LEFT JOINs, a document without boxes still gives one row with null
            // box columns. The CASE labels only three form names, and any other form name gives a
            // null formtype.
            var d = new SqlBuilderEntity(db);

            d.Sql.AppendLine(@"SELECT CASE a.formname 
		WHEN 'u_sell' THEN '发货单' 
		WHEN 'u_msell' THEN '跨区发货' 
	    WHEN 'u_selljh' THEN '合单发货' END AS formtype, --业务类型
	   a.code, --发/合单流水号 
	   b.code AS boxcode, --装箱单流水号
	   c.cr_name AS	fhqrname, --物流出货确认人
	   c.cr_date as fhqrdate, --物流出货确认时间
       c.st_weight,c.express_code,c.express_company,
	   d.depotid AS setdepotid, --发货地编号
	   d.s_name AS setdepot_name, --发货地名称
	   e.depotid, --收货地编号
	   e.s_name AS depot_name, --收货地名称
	   a.sure_date, --发/合单发货登账时间
	   a.sure_name, --发/合单发货登账人
	   a.get_sure	--发/合单收货登账标识	   
INTO @@temptable
FROM dbo.view_stock_business_unsure a
LEFT JOIN dbo.u_tmbox b ON b.cz_id=a.id
LEFT JOIN u_expressub c on b.code=c.tm_code  
LEFT JOIN dbo.b_depot d ON a.setdepot_id=d.id
LEFT JOIN dbo.b_depot e ON a.depot_id=e.id 
WHERE a.id = @id");

            // id is bound as a parameter rather than spliced into the SQL text.
            d.Execute(new { id = id });

            // Only the table name goes back to the caller; the rows remain in the work table.
            return d.TableName;
        }
    }
}
