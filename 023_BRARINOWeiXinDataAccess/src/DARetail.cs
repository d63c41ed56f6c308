/*
 * Reads and writes retail sales documents: the u_retail header table and its child tables
 * u_retailsub (lines), u_retailemp (salespeople), u_retailskfs (payment rows) and u_retailstyle.
 * Every public method casts the given DbBase to DbFactory and runs SQL built in place. Some
 * methods return paged lists through DbPageTable, others return single rows or arrays, and the
 * print method fills caller-named tables. The OrderSingleOutIndent* readers return a document's
 * rows with quantities and amounts negated, and the Add* methods insert rows into the same tables.
 * ToSQLString is shared by GetCashierRetailData, which uses its filter query once for paging and
 * once to copy the rows into a summary table.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using System;
using System.Text;

namespace BRARINO.WeiXin.DataAccess
{
    public class DARetail
    {
        private string ToSQLString(CloudParamEntity p, string temp_summary = "")
        {
            StringBuilder s = new StringBuilder();

            // The INTO clause must sit between the select list and FROM; an empty temp_summary
            // leaves a plain SELECT.
            s.AppendLine($@"
SELECT a.id,a.code,a.cr_date
{(string.IsNullOrEmpty(temp_summary) ? "" : "INTO " + temp_summary)}
FROM dbo.u_retail AS a
WHERE ISNULL(a.sure, 0) = 1");

            // This condition is added unconditionally, so @filter_depot_id must be bound on every
            // call.
            s.AppendLine("AND a.depot_id = @filter_depot_id");

            //筛选-制单人
            if (!string.IsNullOrWhiteSpace(p.Get("filter_cr_user").Value))
            {
                // The presence of filter_cr_user turns this on, but the value compared is
                // @filter_username, which the callers bind from the user's username.
                s.AppendLine("AND a.cr_name = @filter_username");
            }

            //筛选-单据状态
            if (!string.IsNullOrWhiteSpace(p.Get("filter_states").Value))
            {
                s.AppendLine("AND a.states = @filter_states");
            }

            //筛选-开始日期and根据时间类型选择 0:单据日期，2:审核日期
            if (p.Get("filter_begdate").Value == "-1" || p.Get("filter_enddate").Value == "-1")
            {
            }
            else
            {
                // The two checks are independent. "0" filters on crdate and "2" on sure_date. Any
                // other value adds no date condition, even when both bounds are given.
                if (p.Get("filter_date").Value == "0")
                {
                    s.AppendLine("AND a.crdate BETWEEN @filter_begdate AND @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    s.AppendLine("AND a.sure_date BETWEEN @filter_begdate AND @filter_enddate"); 
                }
            }

            //筛选-搜索
            if (!string.IsNullOrWhiteSpace(p.Get("filter_search_text").Value))
            {
                // The alternatives are ORed, so a document matches if any one of them contains the
                // text. These are the set and issuing depots' code or name, or the document's
                // code, comment, bill, cz_code or selltype.
                s.AppendLine(@"AND (
EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.setdepot_id AND k1.depotid LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.setdepot_id AND k1.s_name LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.depot_id AND k1.depotid LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.depot_id AND k1.s_name LIKE '%'+@filter_search_text+'%')
OR a.code like '%'+@filter_search_text+'%'
OR a.comment like '%'+@filter_search_text+'%' 
OR a.bill like '%'+@filter_search_text+'%' 
OR a.cz_code like '%'+@filter_search_text+'%' 
OR a.selltype like '%'+@filter_search_text+'%')");
            }

            //参数-店铺查看款式权限是否启用
            if (p.SystemParams.GetBoolean("P1002033")) 
            {
                // With system parameter P1002033 on, a document is kept only if it appears in one
                // of two id sources. The first is a u_retailstyle row whose style's brand is
                // selected for @filter_user_id in plat_user_brand. The second is the document
                // being states = 0 with no u_retailstyle rows at all. UNION ALL merges both
                // sources, and EXISTS needs only one match.
                s.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_retailstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @filter_user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_retail AS s1 (NOLOCK)
	    LEFT JOIN u_retailstyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }

            return s.ToString();
        }

        /// <summary>
        /// Runs in this order: compute the iskt window from the depot's P1020 parameter, page the
        /// filtered ids with PageExecTempTable, optionally copy the filtered set into temp_summary,
        /// then enrich the ids found in pt.MainTempTable and put the rows in pt.Data.
        /// </summary>
        public DbPageTable GetCashierRetailData(DbBase db, DbPageTable pt, DbObject obj_params, CloudParamEntity p, string temp_summary)
        {
            //交易参数
            DbObject dbo_params = JsonHelper.JsonToDbObject(((DbFactory)db).QueryItem("SELECT paramjson FROM dbo.b_depot where id = @depot_id", new
            {
                depot_id = p.Depot_Id
            }).GetString("paramjson"));
            //根据交易参数传入SQL
            int result = 0;
            // P1020 counts days including today. For example, P1020 = 3 gives result = -2, so iskt
            // covers the day before yesterday through today. A blank P1020 or "-1" gives -9000, a
            // window reaching about 24 years back.
            if (!string.IsNullOrWhiteSpace(dbo_params.GetString("P1020")) && dbo_params.GetString("P1020") != "-1")
            {
                int days = dbo_params.GetInt32("P1020");
                result = -1 * (days - 1);
            }
            else
            {
                result = -9000;
            }

            //查询主表
            string main_sql = ToSQLString(p).ToString();
            StringBuilder sb_sql = new StringBuilder();
            sb_sql.AppendLine(main_sql);

            //统计今天，按照最新(本服务器时间)
            DbObject date = ((DbFactory)db).QueryItem("SELECT byretailday FROM plat_user AS a WHERE a.id = @user_id", new
            {
                user_id = p.UserInfo.GetString("system_user_id")
            });
            // byretailday comes from plat_user for the current system user, and 0 adds no limit.
            // For example, 7 moves max_time back 6 days, so confirmed dates from that day's
            // midnight through the end of today match: seven calendar days.
            int days_system = date.GetInt32("byretailday");
            if (days_system != 0)
            {
                // Formatting to yyyy-MM-dd and parsing back drops the time of day, so max_time
                // starts at midnight.
                string time_now = DateTime.Now.ToString("yyyy-MM-dd");
                DateTime max_time = Convert.ToDateTime(time_now);
                max_time = max_time.AddDays(-1 * (days_system - 1));

                string i_time = max_time.ToShortDateString();
                // Appended after the ToSQLString text, so this ANDs onto its WHERE clause. It
                // applies only to the paged query, not to the temp_summary copy below.
                sb_sql.AppendLine($@"AND a.sure_date BETWEEN '{i_time} 00:00:00' AND '{time_now} 23:59:59:887'");
            }

            #region Insert

            //写入汇总表
            pt.Sql = sb_sql.ToString();
            // The sort used by paging, newest cr_date first and then code; the enrichment query
            // orders its result the same way.
            pt.PrimaryKey = "cr_date DESC,code";
            ((DbFactory)db).PageExecTempTable(pt,
            new
            {
                filter_user_id = p.UserInfo.GetString("system_user_id"),
                filter_depot_id = p.Depot_Id,
                filter_cr_user = p.Get("filter_cr_user").Value,
                filter_username = p.UserInfo.GetString("username"),
                filter_states = p.Get("filter_states").Value,
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
            });

            // The copy into temp_summary runs only when both date bounds are given. It reruns the
            // filter query with an INTO clause and without paging, so the table receives every
            // matching id, but without the byretailday condition. If temp_summary is empty, this
            // is just a SELECT.
            if (p.Get("filter_begdate").Value == "-1" || p.Get("filter_enddate").Value == "-1")
            {
            }
            else
            {
                //写入全局临时表
                ((DbFactory)db).Execute(ToSQLString(p, temp_summary).ToString(),
                new
                {
                    filter_user_id = p.UserInfo.GetString("system_user_id"),
                    filter_depot_id = p.Depot_Id,
                    filter_cr_user = p.Get("filter_cr_user").Value,
                    filter_username = p.UserInfo.GetString("username"),
                    filter_states = p.Get("filter_states").Value,
                    filter_begdate = p.Get("filter_begdate").Value,
                    filter_enddate = p.Get("filter_enddate").Value,
                    filter_search_text = p.Get("filter_search_text").Value,
                });
            }
            #endregion

            // Creates #temp from the ids in pt.MainTempTable joined to u_retail and b_depot, then
            // adds columns and fills them with UPDATE joins. The added columns are the member
            // label, the salespeople names joined with '，' through FOR XML PATH with the trailing
            // separator cut by LEFT, the points summed from vip_account_records, and the quantity
            // and amount totals from u_retailsub. Documents without matching rows keep NULL in
            // these columns. iskt is '是' when sure_date falls from 00:00 of DATEADD(result)
            // through the end of today, and '否' otherwise.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT CAST(a.id AS VARCHAR(50)) AS id,
       a.vipuser_id,
       a.states,
       a.code,
       a.set_date,
       a.selltype,
       a.bill,
       a.comment,
       CAST(b.merchant_id AS VARCHAR(50)) AS merchant_id,
       CAST(a.depot_id AS VARCHAR(50)) AS depot_id,
       b.depotid,
       b.s_name AS depot_name,
       a.cr_name,
       a.cr_date,
       a.sure_name,
       a.sure_date,
       CASE WHEN ISNULL(a.sure_date, '') BETWEEN CONVERT(VARCHAR(10), DATEADD(DAY, {result.ToString()}, GETDATE()) ,126) + ' 00:00:00:000' AND CONVERT(VARCHAR(10), GETDATE() ,126) + ' 23:59:59:888' THEN '是' ELSE '否' END AS iskt
INTO #temp
FROM {pt.MainTempTable} AS tb2
INNER JOIN dbo.u_retail AS a ON tb2.id = a.id
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id

/*
    会员名称 vipinfo
*/
ALTER TABLE #temp ADD vipinfo VARCHAR(100)

UPDATE a SET a.vipinfo = '【'+ b.vipcode + '】' + RTRIM(LTRIM(replace(replace(replace(replace(b.name,'-',''),'/',''),'\',''),'?','')))
FROM #temp AS a
INNER JOIN vip_user AS b ON a.vipuser_id = b.id

/*
    营业员 emp_name
*/
IF OBJECT_ID('tempdb.dbo.#temp_emp') <> 0 DROP TABLE #temp_emp;
SELECT a.code AS id,b.name AS emp_name
INTO #temp_emp
FROM dbo.u_retailemp AS a
LEFT JOIN dbo.b_employe AS b on a.emp_id = b.id
INNER JOIN #temp AS c ON a.code = c.id
GROUP BY a.code,b.name

ALTER TABLE #temp ADD emp_name VARCHAR(100)

UPDATE a SET a.emp_name = b.emp_name
FROM #temp AS a
INNER JOIN (
	SELECT a.id,CASE WHEN ISNULL(a.emp_name, '') = '' THEN '' ELSE CASE WHEN ISNULL(a.emp_name, '') = '' THEN '' ELSE LEFT(a.emp_name, LEN(a.emp_name) - 1) END END AS emp_name
	FROM (
		SELECT a.id,(SELECT a.emp_name + '，' FROM #temp_emp AS c WHERE c.id = a.id FOR XML PATH('')) AS emp_name
		FROM #temp_emp AS a
	) AS a
) AS b ON b.id = a.id

/*
    本单积分 bd_centum
*/
ALTER TABLE #temp ADD bd_centum NUMERIC(18, 6)

UPDATE a SET a.bd_centum = b.bd_centum
FROM #temp AS a
INNER JOIN (
    SELECT t1.bill_id,SUM(ISNULL(t1.centum,0)) AS bd_centum 
    FROM vip_account_records AS t1 (NOLOCK) 
    INNER JOIN #temp AS t2 ON t1.bill_id = t2.id
    GROUP BY t1.bill_id
) AS b ON b.bill_id = a.id

/*
	数量 znums
	现价金额 xpsums
	结算金额 spsums
	实销金额 fcalcsums
*/
ALTER TABLE #temp ADD znums INT
ALTER TABLE #temp ADD xpsums NUMERIC(18, 6)
ALTER TABLE #temp ADD spsums NUMERIC(18, 6)
ALTER TABLE #temp ADD fcalcsums NUMERIC(18, 6)

UPDATE a SET a.znums = b.znums,a.xpsums = b.xpsums,a.spsums = b.spsums,a.fcalcsums = b.fcalcsums
FROM #temp AS a
INNER JOIN (
	SELECT t2.id,
           SUM(t1.nums) AS znums,
           SUM(t1.x_price * t1.nums) AS xpsums,
           SUM(t1.s_price * t1.nums) AS spsums,
           SUM(t1.fcalcsums) AS fcalcsums
	FROM dbo.u_retailsub AS t1
	INNER JOIN #temp AS t2 ON t1.code = t2.id
	GROUP BY t2.id
) AS b ON a.id = b.id

SELECT * FROM #temp ORDER BY cr_date DESC,code");

            // The batch has no placeholders, since result and the table name are written into the
            // text, so no parameters are passed.
            pt.Data = ((DbFactory)db).Query(sb.ToString(), null);

            return pt;
        }

        /// <summary>
        /// Fills four tables named by the caller for one document id: header, lines, salespeople
        /// and payments. Names go in through string.Format at {0}, and each statement is a SELECT
        /// INTO, which creates its table and fails if it already exists. The header uses #temp to
        /// collect employee codes and names, and STUFF(...,1,1,'') drops the leading comma of each
        /// list. A null company is bound as an empty string.
        /// </summary>
        public void GetCashierRetailPrint(DbBase db,string main_table,string sub_table,string emp_table,string skfs_table,string id, string company)
        {
            //备注公司 + id
            string sql = @"
IF OBJECT_ID('tempdb..#temp')<>0 DROP TABLE #temp
SELECT b.code,c.code AS empcode,c.name AS empname 
INTO #temp
FROM u_retail a (NOLOCK) 
INNER JOIN u_retailemp b (NOLOCK) ON a.id = b.code
LEFT JOIN b_employe c (NOLOCK) ON c.id = b.emp_id
WHERE a.id=@id

SELECT @company AS company,'销售单' AS title,a.[id],a.[states],a.[code],a.[bill],a.[d_type],retail_class,a.retail_weather,a.retail_temperature,a.retail_receipt,a.retail_card,[set_date],ssums,a.[znums],a.[spsums],a.[xpsums],a.[jcsums],a.[jpsums],xjprice,zlsums,c.vipcode,c.name as vipname,c.mobtel AS 会员手机号,d.centum,a.[crdate],a.[comment],a.[chk_sure],a.[chk_date],a.[chk_user],a.[chk_name],a.[chk_comment],a.[sure],a.[sure_date],a.[sure_user],a.[sure_name],a.[cr_date],a.[cr_user],a.[cr_name],a.[sure_comment],a.[update_name],a.[update_date],a.[selltype],b.depotid AS setdepot_id,b.s_name AS setdepot_name,b.depotid,b.s_name AS depot_name,b.f_name as depot_f_name,b.st_phone,b.st_area,b.st_fax,b.st_province,b.st_city,b.st_district,b.st_lx_name,b.st_tel,b.st_number,b.st_add,b.st_bank,a.xpsums-a.spsums AS dispsums,a.fcalcsums,a.xssums,
  (
      SELECT SUM(ISNULL(t1.centum,0)) AS bd_centum 
      FROM vip_account_records t1 (NOLOCK) 
      WHERE t1.bill_id=@id 
      GROUP BY t1.bill_id
  ) AS bd_centum,d.balance,d.waysums,empcode,empname
INTO {0}
FROM dbo.u_retail AS a (NOLOCK)
LEFT JOIN dbo.b_depot AS b ON a.depot_id = b.id
LEFT JOIN vip_user AS c ON c.id = a.vipuser_id
LEFT JOIN vip_account AS d ON d.vipuser_id = a.vipuser_id
LEFT JOIN (
        select a.code,
        STUFF((select ','+empcode from #temp t1 WHERE t1.code = a.code for xml path('')),1,1,'') AS empcode,
        STUFF((select ','+empname from #temp t2 WHERE t2.code = a.code for xml path('')),1,1,'') AS empname
        FROM #temp as a 
        GROUP BY a.code
) AS emp ON emp.code = a.id
WHERE a.id = @id";
            ((DbFactory)db).Execute(string.Format(sql, main_table), new { id = id, company = company ?? "" });

            // system_xuhao numbers the lines by clothingid, and the clustered index on it is
            // created in the same batch once the table exists.
            sql = @"
SELECT  ROW_NUMBER() OVER(ORDER BY f.clothingid) AS system_xuhao, 
        f.clothingid,
        b.styleid,
        b.s_name,
        b.helpid,        
        c.colorid,
        c.colorname,
        '[' + c.colorid + '] '+c.colorname AS color,
        d.sizeid,
        a.nums,
        a.j_cost,
        a.j_price,
        a.x_price,
        a.discount,
        a.s_price,
        a.nums*a.j_cost AS jcsums,
        a.nums*a.j_price AS jpsums,
        a.nums*a.x_price AS xpsums,
        a.nums*a.s_price AS spsums,
        g.code AS emp_code,
        g.name AS emp_name,
        '[' + g.code + ']' + g.name AS emp,
        a.comment
INTO {0}
FROM dbo.u_retailsub AS a
LEFT JOIN b_clothing AS f ON a.clothing_id = f.id
LEFT JOIN dbo.b_style AS b ON f.style_id = b.id
LEFT JOIN dbo.b_color AS c ON f.color_id = c.id
LEFT JOIN dbo.b_size AS d ON f.size_id = d.id
LEFT JOIN dbo.b_employe AS g ON g.id = a.emp_id
WHERE a.code=@id 
ORDER BY f.clothingid

CREATE CLUSTERED INDEX idx_system_xuhao ON {0}(system_xuhao)";
            ((DbFactory)db).Execute(string.Format(sql, sub_table), new { id = id });

            // One row per salesperson of the document, with code and name joined by two spaces for
            // display.
            sql = @"
SELECT b.code,b.name,b.code + '  ' + b.name AS emp 
INTO {0}
FROM dbo.u_retailemp AS a   
LEFT JOIN dbo.b_employe AS b ON a.emp_id = b.id
WHERE a.code = @id
ORDER BY b.code";
            ((DbFactory)db).Execute(string.Format(sql, emp_table), new { id = id });

            // Payment rows with zero or null amounts are left out. sky shows the method name
            // followed by the amount rounded to two decimals, for example a sum of 12.345 shows as
            // 12.35.
            sql = @"
SELECT b.lookid,b.name,a.sums,b.name + '  ' + CONVERT(VARCHAR(20), CAST(a.sums AS NUMERIC(18, 2))) AS sky 
INTO {0}
FROM dbo.u_retailskfs AS a
LEFT JOIN dbo.b_looksub AS b ON a.skfs_id = b.id
WHERE a.code = @id AND ISNULL(a.sums,0) != 0
ORDER BY b.lookid";
            ((DbFactory)db).Execute(string.Format(sql, skfs_table), new { id = id });
        }

        public DbPageTable GetCashierRetailSubInfo(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            SqlBuilderEntity sqlb = new SqlBuilderEntity((DbFactory)db, p);
            sqlb.AppendLine($@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT a.id,a.code
INTO #temp
FROM dbo.u_retail AS a (NOLOCK)
WHERE a.id = @id;");


            if (p.Get("filter_group").Value == "款号")
            {
                // is_out is 1 when any u_retail row has cz_id equal to this id, the same test
                // checkRetail uses to reject documents that already have a return. is_min marks
                // negative-quantity lines. The merge groups by subid, so each line stays one row,
                // and MAX simply carries its single value. The INNER JOINs drop lines lacking
                // clothing, style, colour, size or b_stylesubc rows. image_url prefers the style
                // image over the b_stylesubc one.
                sqlb.AppendLine($@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT CAST(tb.id AS VARCHAR(50)) AS id,CAST(tb.code AS VARCHAR(50)) AS code,CAST(b.id AS VARCHAR(50)) AS subid,
       b.clothing_id,b.nums,b.x_price,b.discount,b.s_price,b.nums * b.x_price AS xpsums,
       b.nums * b.s_price AS spsums,b.fcalcsums,
       CONVERT(INT, CASE ISNULL((SELECT TOP 1 t1.id FROM u_retail t1 where t1.cz_id = @id), 0) WHEN 0 THEN 0 ELSE 1 END) AS is_out,
       CONVERT(INT, b.back) AS back,
       CASE WHEN ISNULL(b.nums,0) < 0 THEN 1 ELSE 0 END AS is_min,
       c.name AS emp_name
INTO #temp_main
FROM #temp AS tb
INNER JOIN dbo.u_retailsub AS b ON tb.id = b.code
LEFT JOIN dbo.b_employe AS c ON b.emp_id = c.id
WHERE 1 = 1

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT a.id,
       MAX(a.code) AS code,
       a.subid,
       CAST(a.clothing_id AS VARCHAR(50)) AS clothing_id,
       MAX(CAST(b.clothingid AS VARCHAR(50))) AS clothingid,
       CAST(b.style_id AS VARCHAR(50)) AS style_id,
       CAST(b.color_id AS VARCHAR(50)) AS color_id,
       CAST(b.size_id AS VARCHAR(50)) AS size_id,
       MAX(c.styleid) AS styleid,
       MAX(c.s_name) + ' | ' + MAX(a.emp_name) AS style_name,
       MAX(d.colorid) AS colorid,
       MAX(d.colorname) AS color_name,
       MAX(e.sizeid) AS sizeid,
       SUM(ISNULL(a.nums,0)) AS nums,
       MAX(a.x_price) AS x_price,
       MAX(a.discount) AS discount,
       MAX(a.s_price) AS s_price,
       SUM(ISNULL(a.xpsums, 0)) AS xpsums,
       SUM(ISNULL(a.spsums, 0)) AS spsums,
       SUM(ISNULL(a.fcalcsums, 0)) AS fcalcsums,
       MAX(ISNULL(c.image_url, f.image_url)) AS image_url,
       MAX(ISNULL(a.is_out, 0)) AS is_out,
       MAX(ISNULL(a.back, 0)) AS is_partout,
       MAX(ISNULL(a.is_min, 0)) AS is_min
INTO #temp_merge
FROM #temp_main AS a
INNER JOIN b_clothing AS b ON a.clothing_id = b.id
INNER JOIN b_style AS c ON b.style_id = c.id
INNER JOIN b_color AS d ON b.color_id = d.id
INNER JOIN b_size AS e ON b.size_id = e.id
INNER JOIN b_stylesubc AS f ON c.id = f.style_id AND d.id = f.color_id
GROUP BY a.id,a.subid,a.clothing_id,b.style_id,b.color_id,b.size_id");

                // Pages the merged lines by style, colour and size code.
                pt.PrimaryKey = "styleid,colorid,sizeid";
            }

            sqlb.AppendLine(@"
SELECT *
INTO @@temptable
FROM #temp_merge AS a");

            sqlb.Execute(new { id = p.Get("id").Value });
            //主表
            string main_table = sqlb.TableName;

            //sql
            var sql = new StringBuilder();
            sql.AppendLine("SELECT * FROM " + main_table + " AS a");
            pt.Sql = sql.ToString();

            // The table name is already written into pt.Sql, so no parameters are needed.
            return ((DbFactory)db).PageQuery(pt, new { });
        }

        public DbObject getRetailPageSize(DbBase db, string depot_id,string d_type, string startTime, string endTime, int pagesize)
        {
            var sql = new StringBuilder();
            sql.AppendLine(@"
SELECT COUNT(1)/@pagesize AS pagesize
FROM dbo.u_retail a
WHERE a.depot_id=@depot_id
AND a.sure>0 ");
            //订单类型
            if(d_type=="0")
            {
                // Only "0" selects this list of types. Any other d_type value, including null,
                // selects the list below.
                sql.AppendLine("AND a.d_type IN (0,1,2,3,11,12)");
            }
            else
            {
                sql.AppendLine("AND a.d_type IN (7,13,14)");
            }
            
            #region 查询条件

            // The date filter is applied only when both bounds are given.
            if (startTime != "-1" && endTime != "-1")
            {
                // Style 126 turns sure_date into yyyy-mm-dd text, so the bounds are compared as
                // strings and must use the same format. A document confirmed at 18:00 on the
                // endTime day still matches, because only the date part is compared.
                sql.AppendLine("AND a.sure > 0 AND CONVERT(VARCHAR(10),a.sure_date,126) BETWEEN @startTime AND @endTime");
            }
            #endregion

            return ((DbFactory)db).QueryItem(sql.ToString(),new { depot_id=depot_id, pagesize = pagesize, startTime = startTime, endTime = endTime });
        }


        /// <summary>
        /// Pages the confirmed documents of the caller's depot for the chosen type group and
        /// optional date range. Each row carries the member code and a cleaned name: '-', '/', '\'
        /// and '?' removed, then trimmed. It also carries the summed points and the same iskt flag
        /// as GetCashierRetailData.
        /// </summary>
        public DbPageTable GetRetailInfo(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            //交易参数
            DbObject dbo_params = JsonHelper.JsonToDbObject(((DbFactory)db).QueryItem("SELECT paramjson FROM dbo.b_depot where id = @depot_id", new
            {
                depot_id = p.Depot_Id
            }).GetString("paramjson"));
            //根据交易参数传入SQL
            int result = 0;
            // Same window rule as GetCashierRetailData: for example, P1020 = 1 gives 0, so only
            // today's confirmations count for iskt.
            if (!string.IsNullOrWhiteSpace(dbo_params.GetString("P1020")) && dbo_params.GetString("P1020") != "-1")
            {
                int days = dbo_params.GetInt32("P1020");
                result = -1 * (days - 1);
            }
            else
            {
                result = -9000;
            }

            //SQL
            var sql = new StringBuilder();
            // The LEFT JOIN keeps documents without a member, with vipcode and vipname NULL. The
            // centum subquery yields NULL when no account records exist for the document.
            sql.AppendLine($@"
SELECT CAST(b.id AS VARCHAR(50)) AS id,b.sure_date,b.code,b.znums,b.spsums,b.fcalcsums,YEAR(b.sure_date) AS years,
       MONTH(b.sure_date) AS months,b.comment,c.vipcode,RTRIM(LTRIM(replace(replace(replace(replace(c.name,'-',''),'/',''),'\',''),'?',''))) AS vipname,
       (
           SELECT SUM(ISNULL(t1.centum,0)) AS bd_centum 
           FROM vip_account_records t1 (NOLOCK) 
           WHERE t1.bill_id = b.id
           GROUP BY t1.bill_id
       ) AS centum,
	   CASE WHEN ISNULL(b.sure_date, '') BETWEEN CONVERT(VARCHAR(10), DATEADD(DAY, {result}, GETDATE()) ,126) + ' 00:00:00:000' AND CONVERT(VARCHAR(10), GETDATE() ,126) + ' 23:59:59:888' THEN '是' ELSE '否' END AS iskt 
FROM dbo.u_retail b
LEFT JOIN dbo.vip_user AS c ON b.vipuser_id = c.id
WHERE b.depot_id = @depot_id
AND b.sure > 0");
            //订单类型
            if (p.Get("d_type").AsString == "0")
            {
                sql.AppendLine("AND b.d_type IN (0,1,2,3,11,12)");
            }
            else
            {
                sql.AppendLine("AND b.d_type IN (7,13,14)");
            }
            
            #region 查询条件

            // The date filter is applied only when both bounds are given.
            if (p.Get("startTime").AsString != "-1" && p.Get("endTime").AsString != "-1")
            {
                // Bounds are compared as yyyy-mm-dd text, as in getRetailPageSize. When either is
                // "-1" the clause is absent and the bound values are ignored.
                sql.AppendLine("AND b.sure > 0 AND CONVERT(VARCHAR(10),b.sure_date,126) BETWEEN @startTime AND @endTime");
            }
            #endregion

            pt.Sql = sql.ToString();
            // Newest confirmation first, then document code.
            pt.PrimaryKey = "sure_date desc,code";
            return ((DbFactory)db).PageQuery(pt, new { depot_id = p.Depot_Id, startTime = p.Get("startTime").Value, endTime = p.Get("endTime").Value });
        }

        /// <summary>
        /// Returns the lines of one document, leaving out zero-quantity lines, with prices cast to
        /// two decimals and line amounts to six. is_out follows the cz_id rule used elsewhere. The
        /// order is style, colour, then size showorder with sizeid breaking ties.
        /// </summary>
        public DbArray getRetailSubInfo(DbBase db, string id)
        {
            var sql = @"
SELECT CAST(b.id as varchar(50)) AS id,CAST(c.id as varchar(50)) AS subid,b.sure_date,b.code,e.s_name AS depot_name,
       b.znums,b.spsums,g.image_url,f.clothingid,g.s_name AS stylename,h.colorid,h.colorname,i.sizeid,i.sizename,
       c.nums,CAST(c.x_price AS DECIMAL(18, 2)) AS x_price, CAST(c.discount AS DECIMAL(18, 2)) AS discount, 
       CAST(c.s_price AS DECIMAL(18, 2)) AS s_price,CAST(c.s_price*c.nums AS DECIMAL(18, 6)) AS sp_sums,
       CAST(c.fcalcsums AS DECIMAL(18, 6)) AS fcalcsums,
       CASE ISNULL((SELECT TOP 1 t1.id FROM u_retail t1 where t1.cz_id=@id),0) WHEN 0 THEN 0 ELSE 1 END AS is_out,
       ISNULL(c.back,0) AS is_partout,
       CASE WHEN ISNULL(c.nums,0) < 0 THEN 1 ELSE 0 END AS is_min
FROM dbo.u_retail b
INNER JOIN dbo.u_retailsub c ON c.code = b.id
INNER JOIN dbo.b_depot e ON e.id = b.depot_id
INNER JOIN dbo.b_clothing f ON f.id = c.clothing_id
INNER JOIN dbo.b_style g ON g.id=f.style_id
INNER JOIN dbo.b_color h ON h.id=f.color_id
INNER JOIN dbo.b_size i ON i.id=f.size_id
WHERE b.id=@id AND c.nums!=0
ORDER BY g.styleid,h.colorid,i.showorder,i.sizeid";

            return ((DbFactory)db).Query(sql, new { id = id });
        }

        /// <summary>
        /// Unlike the print query, zero-sum payment rows are included here. Rows come out in
        /// view_skfs showorder.
        /// </summary>
        public DbArray getRetailSkfsInfo(DbBase db, string id)
        {
            var sql = @"SELECT d.name,c.sums
FROM dbo.u_retail b
INNER JOIN dbo.u_retailskfs c ON c.code = b.id
INNER JOIN dbo.view_skfs d ON d.id=skfs_id
WHERE b.id=@id
ORDER BY d.showorder";

            return ((DbFactory)db).Query(sql, new { id = id });
        }

        public DbObject OrderSingleOutIndent(DbBase db, string id)
        {
            var sql = @"
SELECT code,bill,selltype,d_type,depot_id,vipuser_id,set_date,-znums AS znums,-spsums AS spsums,-xpsums AS xpsums,
    -jcsums AS jcsums,-jpsums AS jpsums,-ssums AS ssums,NULL AS cxsums,NULL AS xjprice,NULL AS zlsums,NULL AS xssums,-fcalcsums AS fcalcsums,
    -vip_balance AS vip_balance,-vip_waysums AS vip_waysums,retail_class,retail_weather,retail_temperature,retail_receipt,retail_card,dk_use,
    -1 * dk_centum AS dk_centum,by_emp_set,pay_hx_number
FROM dbo.u_retail 
WHERE id=@id";

            return ((DbFactory)db).QueryItem(sql, new { id = id });
        }

        /// <summary>
        /// Inserts p as a new u_retail row through DbFactory.Insert; the same pattern recurs for
        /// each child table below.
        /// </summary>
        public void Add(DbBase db, object p)
        {
            ((DbFactory)db).Insert("u_retail", p);
        }
        /// <summary>
        /// Style rows are returned as stored, with no sign change, unlike the other
        /// OrderSingleOutIndent* readers.
        /// </summary>
        public DbArray OrderSingleOutIndentStyle(DbBase db, string id)
        {
            var sql = @"select * from u_retailstyle a where a.code = @id";

            return ((DbFactory)db).Query(sql, new { id = id });
        }

        //检查单据
        public void checkRetail(DbBase db, string id)
        {
            // Checks run in this order, and the first failure throws ResultException: document not
            // found, whole-document return (back = 1), negative total quantity, and any document
            // whose cz_id points at this one.
            var sql = $@"select * from u_retail where id = @id";
            
            DbObject data = ((DbFactory)db).QueryItem(sql, new { id = id });
            // An empty row is the not-found case; the later reads assume a row exists.
            if (data.Count == 0)
            {
                throw new ResultException("销售单不存在，不允许此操作！");
            }
            if (data.GetInt32("back") == 1)
            {
                throw new ResultException("整单退货的单据，不允许此操作！");
            }
            // A negative znums is taken as a sign that lines were returned.
            if (data.GetInt32("znums") < 0)
            {
                throw new ResultException("存在明细退货，不允许此操作！");
            }
            sql = $@"select * from u_retail where cz_id = @id";
            if (((DbFactory)db).ExistsSql(sql, new { id = id }))
            {
                throw new ResultException("销售单已退货，不允许此操作！");
            }
        }

        public void AddStyle(DbBase db, object p)
        {
            ((DbFactory)db).Insert("u_retailstyle", p);
        }
        /// <summary>
        /// Only nums, fcalcsums and vipcentum are negated, and unit prices stay positive. Amounts
        /// computed as quantity times price then come out negative: nums 2 at s_price 50 becomes -2
        /// and -100.
        /// </summary>
        public DbArray OrderSingleOutIndentSub(DbBase db, string id)
        {
            var sql = @"SELECT a.id,a.style_code,clothing_id,b.style_id,b.color_id,b.size_id,-nums AS nums,
    a.j_cost,a.j_price,a.x_price,discount,s_price,fcalcprice,fssums,-fcalcsums AS fcalcsums,back,
    -vipcentum AS vipcentum,vipdiscount,comment,vips_price,emp_id
FROM dbo.u_retailsub a
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE code=@id";

            return ((DbFactory)db).Query(sql, new { id = id });
        }

        public void AddSub(DbBase db, object p)
        {
            ((DbFactory)db).Insert("u_retailsub", p);
        }
        /// <summary>
        /// Salesperson shares are negated so a mirrored document's sums offset the source's.
        /// </summary>
        public DbArray OrderSingleOutIndentEmp(DbBase db, string id)
        {
            var sql = @"SELECT emp_id,-sums as sums,comment
FROM dbo.u_retailemp
WHERE code=@id";

            return ((DbFactory)db).Query(sql, new { id = id });
        }

        public void AddEmp(DbBase db, object p)
        {
            ((DbFactory)db).Insert("u_retailemp", p);
        }
        /// <summary>
        /// Payment amounts are negated, and the byfcalc and bycard flags are copied unchanged.
        /// </summary>
        public DbArray OrderSingleOutIndentSkfs(DbBase db, string id)
        {

            var sql = @"SELECT skfs_id,-sums as sums,comment,byfcalc,bycard
FROM dbo.u_retailskfs
WHERE code=@id";

            return ((DbFactory)db).Query(sql, new { id = id });
        }

        public void AddSkfs(DbBase db, object p)
        {
            ((DbFactory)db).Insert("u_retailskfs", p);
        }

        /// <summary>
        /// Recomputes header totals from the document's lines, for writing back with UpdateSummany.
        /// A document with no lines gives NULL in every sum, because SQL aggregates over zero rows
        /// return NULL.
        /// </summary>
        public DbObject GetRetailSummany(DbBase db, string id)
        {
            return ((DbFactory)db).Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_retailsub where code=@id
             ", new { id = id });
        }

        /// <summary>
        /// The code argument is matched against the id column, not the code column.
        /// </summary>
        public void UpdateSummany(DbBase db, object data, string code)
        {
            ((DbFactory)db).Update("u_retail", data, new { id = code });
        }
        /// <summary>
        /// Applies the given column values to every u_retail row matching the where object.
        /// </summary>
        public void edit_status(DbBase db, object data, object where)
        {
            ((DbFactory)db).Update("u_retail", data, where);
        }
        /// <summary>
        /// Looks up by document number (code), not by id.
        /// </summary>
        public DbObject getOrder(DbBase db, string code)
        {
            var sql = @"select * from u_retail where code = @code";
            return ((DbFactory)db).QueryItem(sql, new { code = code });
        }

        //支付 单笔明细
        public DbObject Get_hx_micropay(DbBase db, string id)
        {
            // Returns the lzj_hd_micropay record of document @id joined to view_u_retail. It
            // returns only when that document is confirmed (sure = 1), with sure_date formatted by
            // style 120 as yyyy-mm-dd hh:mi:ss.
            string spl = @"
SELECT b.id,
       A.[mchtNo],
       A.[storeNo],
       A.[barCode],
       A.[outOrderNo],
       A.[transAmount],
       A.[callbackUrl],
       A.[confirmCode],
       A.[ledgerModel],
       A.[RorderNo],
       A.[RtradeTime],
       A.[RtransAmount],
       A.[RconfirmCode],
       A.[RpaymentType],
       A.[RneedPasswd],
       A.[RchannelOrderNo],
       A.[RpayChannelOrderNo],
       A.[RsubAppId],
       A.[RsubOpenId],
       A.[RuserPayAmount],
       A.[RplatformAmount],
       A.[RshopCounponAmount],
       A.[RoutOrderNo],
       A.[RtradeStatus],
       A.[cr_date],
       A.[edit_date],
	   b.code,
	   CONVERT(VARCHAR(23),b.sure_date,120) AS sure_date
FROM [dbo].[lzj_hd_micropay] A
    INNER JOIN dbo.view_u_retail B
        ON A.code = B.id
WHERE A.code = @id and b.sure=1 ";
            return ((DbFactory)db).QueryItem(spl, new { id = id });
        }

        /// <summary>
        /// 按款汇总
        /// </summary>
        public DbPageTable GetStyleRetailInfo(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            //SQL
            var sql = new StringBuilder();
            // Returns one row per style with its own quantity and amount, plus the depot-wide
            // totals from derived table e. e is joined on depot_id, so every style row carries the
            // same totals. NUMERIC(18,0) rounds amounts to whole units.
            sql.AppendLine($@"
SELECT CONVERT(VARCHAR(30),d.id) AS style_id,MAX(d.styleid) AS styleid,MAX(d.s_name) AS style_name,MAX(d.image_url) AS image_url,
       SUM(b.nums) AS style_nums,CAST(SUM(b.nums*b.s_price) AS NUMERIC(18,0)) AS style_spsums,MAX(e.znums) AS znums,MAX(e.spsums) AS spsums
FROM dbo.u_retail a
INNER JOIN dbo.u_retailsub b ON a.id=b.code
INNER JOIN dbo.b_clothing c ON c.id=b.clothing_id
INNER JOIN dbo.b_style d ON d.id=c.style_id
INNER JOIN (
	SELECT t1.depot_id,SUM(t2.nums) AS znums,CAST(SUM(t2.nums*t2.s_price) AS NUMERIC(18,0)) AS spsums
	FROM dbo.u_retail t1
	INNER JOIN dbo.u_retailsub t2 ON t1.id=t2.code
    INNER JOIN dbo.b_clothing t3 ON t3.id=t2.clothing_id
    WHERE t1.depot_id=@depot_id
");
            #region 查询条件
            //查询款号
            if (p.Get("screen").AsString.Trim() != "")
            {
                // This filter sits inside e before its GROUP BY, so it narrows the depot totals.
                sql.AppendLine("AND t3.styleid LIKE '%'+@screen+'%'");
            }
            //查询日期
            if (p.Get("startTime").AsString != "-1".Trim() && p.Get("endTime").AsString != "-1".Trim())
            {
                sql.AppendLine("AND t1.sure_date BETWEEN @startTime AND @endTime");
            }
            #endregion

            // Closes derived table e; the conditions after this line filter the outer per-style
            // rows.
            sql.AppendLine(@"GROUP BY t1.depot_id 
) e ON e.depot_id = a.depot_id
WHERE a.depot_id=@depot_id AND isnull(b.nums,0)!=0");

            #region 查询条件
            //查询款号
            if (p.Get("screen").AsString.Trim() != "")
            {
                // Repeats the style and date filters on the outer query so the style rows and e
                // cover the same documents.
                sql.AppendLine("AND d.styleid LIKE '%'+@screen+'%'");
            }
            //查询日期
            if (p.Get("startTime").AsString != "-1".Trim() && p.Get("endTime").AsString != "-1".Trim())
            {
                sql.AppendLine("AND a.sure_date BETWEEN @startTime AND @endTime");
            }
            #endregion

            sql.AppendLine("GROUP BY d.id");

            pt.Sql = sql.ToString();
            // Pages by style code, descending.
            pt.PrimaryKey = "styleid desc";
            return ((DbFactory)db).PageQuery(pt, new {depot_id=p.Depot_Id, startTime = p.Get("startTime").Value, endTime = p.Get("endTime").Value, screen = p.Get("screen").AsString });
        }

        /// <summary>
        /// 按款汇总--明细
        /// </summary>
        public DbArray GetByStyleSubRetail(DbBase db, CloudParamEntity p)
        {
            //SQL
            var sql = new StringBuilder();
            // Breaks one style down by clothingid, colour and size for the depot, leaving out
            // zero-quantity lines. There is no ORDER BY, so showorder is returned for the caller
            // to sort sizes.
            sql.AppendLine(@"SELECT CONVERT(VARCHAR(30),d.id) AS style_id,c.clothingid,d.styleid,MAX(d.s_name) AS style_name,e.colorid,MAX(e.colorname) AS color_name,f.sizeid AS sizeid,MAX(f.showorder) AS showorder,SUM(b.nums) AS nums,SUM(b.nums*b.s_price) AS spsums
	FROM dbo.u_retail a
	INNER JOIN dbo.u_retailsub b ON a.id=b.code
	INNER JOIN dbo.b_clothing c ON c.id=b.clothing_id
	INNER JOIN dbo.b_style d ON d.id=c.style_id
	INNER JOIN dbo.b_color e ON e.id=c.color_id
	INNER JOIN dbo.b_size f ON f.id=c.size_id
	WHERE a.depot_id=@depot_id AND d.id=@style_id AND isnull(b.nums,0)!=0");

            #region 查询条件
            
            //查询日期
            if (p.Get("startTime").AsString != "-1".Trim() && p.Get("endTime").AsString != "-1".Trim())
            {
                sql.AppendLine("AND a.sure_date BETWEEN @startTime AND @endTime");
            }
            #endregion

            // Grouping includes the codes, so each clothingid, colour and size combination yields
            // one row.
            sql.AppendLine("GROUP BY d.id,c.clothingid,d.styleid,e.colorid,f.sizeid");

            // style_id is read from the request, while depot_id comes from the caller's own depot.
            return ((DbFactory)db).Query(sql.ToString(), new { depot_id = p.Depot_Id, style_id=p.Get("style_id").Value, startTime = p.Get("startTime").Value, endTime = p.Get("endTime").Value });
        }
    }
}
