/*
 * Turns confirmed orders into a stock plan using two work tables. InsertTemp copies the matching
 * order details into the caller-named table temp1. QueryColumn maps each size found there to
 * column1..n in a second table whose name it returns (temp2), and QueryColumnNumber,
 * QueryColumnData and QueryData_Pivot then read both tables to build a style-by-colour grid with
 * one column per size. AddPlan and InsertPlanSub write the plan header, style lines and detail
 * lines from temp1, so InsertTemp must run first and the same db should be used throughout.
 */
using System.Text;
using System.Data;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Indent.DataAccess
{
    public class DAIndentToPlan
    {
        public void InsertTemp(DbBase db, string temp1, CloudParamEntity p)
        {
            SqlBuilderEntity builder = new SqlBuilderEntity(db);

            // These create #setdpt, #getdpt and #sty, which filter the query below by setdepot_id,
            // depot_id and style.
            builder.AddPowerSetdpt(p);
            builder.AddPowerGetdpt(p);
            builder.AddPowerStyle(p);

            // #clot is dropped first so a second call in the same session can recreate it with
            // SELECT INTO. Only headers with d_type=0 and sure>0 whose sure_date falls in the
            // range are copied.
            builder.AppendLine(@"
IF OBJECT_ID('tempdb..#clot')<>0 DROP TABLE #clot
SELECT a.id,a.style_id,a.color_id,a.size_id
INTO #clot
FROM dbo.b_clothing AS a
INNER JOIN dbo.#sty AS b ON a.style_id = b.id

SELECT b.clothing_id,t3.style_id,t3.color_id,t3.size_id,b.nums,b.comment
INTO " + temp1 + @"
FROM dbo.u_indent AS a
INNER JOIN dbo.u_indentsub AS b ON a.id = b.code
INNER JOIN #setdpt AS t1 ON a.setdepot_id = t1.id
INNER JOIN #getdpt AS t2 ON a.depot_id = t2.id
INNER JOIN #clot AS t3 ON b.clothing_id = t3.id
WHERE a.d_type = 0 
AND a.sure > 0
AND a.sure_date BETWEEN @filter_begdate AND @filter_enddate");

            // The date bounds come from the request parameters, not from method arguments.
            builder.Execute(new { filter_begdate = p.Get("filter_begdate").Value,
                                  filter_enddate = p.Get("filter_enddate").Value });
        }

        public string QueryColumn(DbBase db, string temp1, CloudParamEntity p)
        {
            SqlBuilderEntity builder = new SqlBuilderEntity(db);

            // The INTO target is the builder's @@temptable placeholder, and builder.TableName is
            // returned as temp2. Sizes are numbered by showorder, so the lowest showorder becomes
            // column1; GROUP BY keeps one row per size.
            builder.AppendLine(@"
SELECT a.size_id,b.sizeid,'column'+CONVERT(VARCHAR(10),ROW_NUMBER() OVER(ORDER BY b.showorder)) AS col_field
INTO @@temptable
FROM " + temp1 + @" a
INNER JOIN dbo.b_size b ON a.size_id = b.id
GROUP BY a.size_id,b.sizeid,b.showorder
ORDER BY b.showorder");

            builder.Execute(new { });

            return builder.TableName;
        }


        public int QueryColumnNumber(DbBase db, string temp2)
        {
            // RIGHT with len-6 strips the six-letter prefix "column", so column12 becomes 12.
            // Casting to INT makes 10 sort above 9, and TOP 1 gives the highest number.
            string sql = @"
SELECT TOP 1 CAST(RIGHT(col_field,len(col_field)-6) AS INT) as number
FROM " + temp2 + @"
ORDER BY CAST(RIGHT(col_field,len(col_field)-6) AS INT) DESC";

            return db.QueryItem(sql, new { }).GetInt32("number");
        }

        public DbArray QueryColumnData(DbBase db, string temp2)
        {
            // Returns the whole size-to-column map, which the caller can use for column headers.
            string sql = "select * from " + temp2;

            return db.Query(sql, new { });
        }

        /// <summary>
        /// Builds four SQL fragments from number. For number=3, colArray is column1,column2,column3
        /// and heji adds three SUM(ISNULL) terms. colData is a.column1,a.column2 AS
        /// column2,a.column3 AS column3. Each fragment starts with column1 even when number is
        /// below 1.
        /// </summary>
        public DbArray QueryData_Pivot(DbBase db, string temp1, string temp2, int number, CloudParamEntity p)
        {
            SqlBuilderEntity builder = new SqlBuilderEntity(db);

            //行转列 例如:((column1)
            string colArray = "column1";
            for (int i = 2; i <= number; i++)
            {
                colArray += ",column" + i;
            }

            //数量合计  例如:SUM(ISNULL(column1,0)) AS column1
            string sum = "SUM(ISNULL(column1,0)) AS column1";
            for (int i = 2; i <= number; i++)
            {
                sum += ",SUM(ISNULL(column" + i + ",0)) AS column" + i;
            }

            //合计 例如:SUM(ISNULL(column1,0))+SUM(ISNULL(column2,0))+...+SUM(ISNULL(column15,0))
            string heji = "SUM(ISNULL(column1,0))";
            for (int i = 2; i <= number; i++)
            {
                heji += "+ SUM(ISNULL(column" + i + ",0))";
            }

            //行转动态列 例如:(a.column1,a.column2,...,a.column15)
            string colData = "a.column1";
            for (int i = 2; i <= number; i++)
            {
                colData += ",a.column" + i + " AS column" + i;
            }

            // PIVOT groups by every column it does not consume, and size_id stays in the result,
            // so each #temp_pivot1 row has only its own size's column filled.
            builder.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_pivot1') <> 0 DROP TABLE #temp_pivot1;
WITH sub AS
(
    SELECT a.style_id,a.color_id,a.size_id,a.nums,b.col_field
    FROM " + temp1 + @" a
    INNER JOIN " + temp2 + @" b ON b.size_id = a.size_id
)
SELECT *
INTO #temp_pivot1
FROM sub a
PIVOT(SUM(nums) FOR col_field IN(" + colArray + @")) AS t1;");

            // Regrouping by style and colour merges those per-size rows. ISNULL turns missing
            // sizes into 0, and xiaoji is the sum across all size columns.
            builder.AppendLine(@"
WITH sub AS
(
    SELECT a.style_id,a.color_id," + sum + "," + heji + @" AS xiaoji
    FROM #temp_pivot1 a
    GROUP BY a.style_id,a.color_id
)
SELECT ROW_NUMBER() OVER(ORDER BY b.styleid,c.colorid,c.showorder) AS xuhao,
       b.styleid,b.s_name AS style_name,c.colorid,c.colorname AS color_name," + colData + @",xiaoji
FROM sub AS a
INNER JOIN dbo.b_style AS b (NOLOCK) ON a.style_id = b.id
INNER JOIN dbo.b_color AS c (NOLOCK) ON a.color_id = c.id
ORDER BY b.styleid,c.colorid,c.showorder");

            return builder.Query(new { });
        }

        /// <summary>
        /// Returns the distinct styles in temp1, which can drive one InsertPlanSub call per style.
        /// </summary>
        public DbArray GetIndentStyle(DbBase db, string temp1)
        {
            string sql = @"
SELECT style_id 
FROM " + temp1 + @" 
GROUP BY style_id";

            return db.Query(sql);
        }

        /// <summary>
        /// 添加备货计划书主档
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddPlan(DbBase db, object data)
        {
            db.Insert("dbo.u_plan", data);
        }

        /// <summary>
        /// Writes one plan style line per style, with nums summed and the longest-sorting comment
        /// kept via MAX. Each temp1 row then becomes one detail line under it. boxid is CZ plus a
        /// five-digit, zero-padded row number, so the seventh style gets CZ00007.
        /// </summary>
        public void InsertPlanSub(DbBase db, string temp1, string id, CloudParamEntity p, string style_id)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(@"
--款式明细
INSERT INTO dbo.u_planstyle(id,code,boxid,style_id,nums,comment)
SELECT dbo.func_newid() AS id,@code AS code,'CZ'+RIGHT('00000'+ CAST(ROW_NUMBER()OVER(ORDER BY a.style_id) AS VARCHAR(50)),5) AS boxid,
       style_id,SUM(a.nums) AS nums,MAX(a.comment) AS comment
FROM " + temp1 + " a");

            // An empty style_id applies no style filter, so all styles in temp1 are written.
            if (style_id != "")
            {
                sb.AppendLine("WHERE a.style_id = @style_id");
            }

            // Details find their style line by style_id, and b.code=@code restricts that lookup to
            // this plan's lines.
            sb.AppendLine(@"GROUP BY style_id;
--数量明细
INSERT INTO dbo.u_plansub(id,code,style_code,clothing_id,nums,comment)
SELECT dbo.func_newid(),@code AS code,b.id AS style_code,a.clothing_id,a.nums,a.comment
FROM " + temp1 + @" a
INNER JOIN u_planstyle b ON a.style_id = b.style_id
WHERE 1 = 1");

            if (style_id != "")
            {
                sb.AppendLine("AND a.style_id = @style_id");
            }

            sb.AppendLine(@"AND b.code = @code;");

            // The plan id is bound as @code for both inserts.
            db.Execute(sb.ToString(), new { code = id, style_id });
        }
    }
}
