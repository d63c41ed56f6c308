/*
 * Supports the purchase plan screens: it reads attribute headers and their selectable values,
 * turns a client's list of selected attributes into a new style number, a color-by-size grid and a
 * set of attribute columns, stores plan header, sub and image rows, and then lists, loads and
 * validates saved plans. Every method works through the DbBase it is given, and the class keeps no
 * state between calls. The selection array list_type is read by position: AutoStyleid builds the
 * style prefix from the entries before the last four, while AddPurchPlanSubInfo takes its color
 * list and size group from the last two. The sub and image tables point to a plan by storing its
 * id in code, and the read queries join on that.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;

using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.WeiXin.DataAccess
{
    /// <summary>
    /// 采购计划单
    /// </summary>
    public class DAPurchPlan
    {
        #region 获取基础属性档案资料
        /// <summary>
        /// 获取基础属性档案资料
        /// </summary>
        /// <param name="db">数据库连接对象</param>
        /// <param name="p">参数对象</param>
        /// <returns></returns>
        public DbArray GetPurchPlanBaseAttrInfo(DbBase db, CloudParamEntity p)
        {
            // Returns every attribute header row of b_stynumber, ordered by num_type. id and
            // num_join come back as text. check_id, check_index and disabled are constant columns
            // (NULL, NULL and 'true'), so every row has the same shape whatever the table holds.
            StringBuilder s = new StringBuilder();

            s.AppendLine(@"
SELECT CAST(id AS VARCHAR(30)) AS id, 
       code, 
       num_value,
       num_value AS sel_name,
       CAST(num_join AS VARCHAR(30)) AS num_join,
       num_type, 
       NULL AS check_id, 
       NULL AS check_index,
       'true' AS disabled
FROM dbo.b_stynumber AS a
ORDER BY num_type;"); 

            return db.Query(s.ToString(), new { });
        }
        #endregion

        #region 获取基础属性明细档案资料
        /// <summary>
        /// 获取基础属性明细档案资料
        /// </summary>
        /// <param name="db">数据库连接对象</param>
        /// <param name="p">参数对象</param>
        /// <returns></returns>
        public DbArray GetPurchPlanBaseAttrSubInfo(DbBase db, CloudParamEntity p)
        {
            StringBuilder s = new StringBuilder();

            // Gathers the selectable values of every attribute into #temp in five passes, because
            // each kind of value lives in its own table. Generic attributes come from b_looksub as
            // value_str-name (value_str A and name Red give A-Red, and a NULL value_str makes the
            // whole label NULL). Price band and color system come from b_looksub as the plain
            // name. Colors come from b_color as [colorid]colorname with sel_id set, and size
            // groups from b_sizegroup as [code]name. The first pass excludes the four names the
            // other passes take, so each header feeds exactly one pass.
            s.AppendLine(@"
IF OBJECT_ID('tempdb..#temp')<>0 DROP TABLE #temp
CREATE TABLE #temp
(
	parent_id VARCHAR(30),
	look_code VARCHAR(30),
	num_id VARCHAR(30),
	num_type INT,
	num_value VARCHAR(50),
    sel_id VARCHAR(50),
    sel_name VARCHAR(50),
	check_states VARCHAR(30),
	cz_id VARCHAR(30)
)

INSERT INTO #temp(parent_id,look_code,num_id,num_type,num_value,sel_name,check_states,cz_id)
SELECT CAST(b.parent_id AS VARCHAR(30)) AS parent_id, CAST(b.look_code AS VARCHAR(30)) AS look_code, 
	   CAST(b.num_id AS VARCHAR(30)) AS num_id, b.num_type,
	   CAST(c.value_str AS VARCHAR(10)) +'-'+ c.name AS num_value,
       c.name AS sel_name,
       NULL AS check_states,CAST(cz_id AS VARCHAR(30)) AS cz_id
FROM dbo.b_stynumber AS a
INNER JOIN dbo.b_stynum_code AS b ON a.id = b.look_code
INNER JOIN dbo.b_looksub AS c ON b.cz_id = c.id
WHERE a.num_value NOT IN ('价格带','色系','颜色','尺码组')
ORDER BY b.num_type,c.showorder,c.lookid,c.name

--价格带
INSERT INTO #temp(parent_id,look_code,num_id,num_type,num_value,sel_name,check_states,cz_id)
SELECT CAST(b.parent_id AS VARCHAR(30)) AS parent_id, CAST(b.look_code AS VARCHAR(30)) AS look_code, 
	   CAST(b.num_id AS VARCHAR(30)) AS num_id, b.num_type,
	   c.name AS num_value,
       c.name AS sel_name,
       NULL AS check_states,CAST(cz_id AS VARCHAR(30)) AS cz_id
FROM dbo.b_stynumber AS a
INNER JOIN dbo.b_stynum_code AS b ON a.id = b.look_code
INNER JOIN dbo.b_looksub AS c ON b.cz_id = c.id
WHERE a.num_value = '价格带'
ORDER BY b.num_type,c.showorder,c.lookid,c.name

--色系
INSERT INTO #temp(parent_id,look_code,num_id,num_type,num_value,sel_name,check_states,cz_id)
SELECT CAST(b.parent_id AS VARCHAR(30)) AS parent_id, CAST(b.look_code AS VARCHAR(30)) AS look_code, 
	   CAST(b.num_id AS VARCHAR(30)) AS num_id, b.num_type,
	   c.name AS num_value,
       c.name AS sel_name,
       NULL AS check_states,CAST(cz_id AS VARCHAR(30)) AS cz_id
FROM dbo.b_stynumber AS a
INNER JOIN dbo.b_stynum_code AS b ON a.id = b.look_code
INNER JOIN dbo.b_looksub AS c ON b.cz_id = c.id
WHERE a.num_value = '色系'
ORDER BY b.num_type,c.showorder,c.lookid,c.name

--颜色
INSERT INTO #temp(parent_id,look_code,num_id,num_type,num_value,sel_id,sel_name,check_states,cz_id)
SELECT CAST(b.parent_id AS VARCHAR(30)) AS parent_id, CAST(b.look_code AS VARCHAR(30)) AS look_code, 
	   CAST(b.num_id AS VARCHAR(30)) AS num_id, b.num_type,
	   '['+c.colorid+']' + c.colorname AS num_value,
       c.colorid AS sel_id,
       c.colorname AS sel_name,
       NULL AS check_states,CAST(cz_id AS VARCHAR(30)) AS cz_id
FROM dbo.b_stynumber AS a
INNER JOIN dbo.b_stynum_code AS b ON a.id = b.look_code
INNER JOIN dbo.b_color AS c ON b.cz_id = c.id
WHERE a.num_value = '颜色'
ORDER BY b.num_type,c.showorder,c.colorid,c.colorname;

--尺码组
INSERT INTO #temp(parent_id,look_code,num_id,num_type,num_value,sel_name,check_states,cz_id)
SELECT CAST(b.parent_id AS VARCHAR(30)) AS parent_id, CAST(b.look_code AS VARCHAR(30)) AS look_code, 
	   CAST(b.num_id AS VARCHAR(30)) AS num_id, b.num_type,
	   '['+c.code+']' + c.name AS num_value,
       c.name AS sel_name,
       NULL AS check_states,CAST(cz_id AS VARCHAR(30)) AS cz_id
FROM dbo.b_stynumber AS a
INNER JOIN dbo.b_stynum_code AS b ON a.id = b.look_code
INNER JOIN dbo.b_sizegroup AS c ON b.cz_id = c.id
WHERE a.num_value = '尺码组'
ORDER BY b.num_type,c.showorder,c.code,c.name;

SELECT * FROM #temp ORDER BY num_type"); 

            // Only the num_type order is fixed in the returned rows, because the ORDER BY on each
            // INSERT does not carry over to the final SELECT. sel_id is filled only for color rows
            // and is NULL on all others.
            return db.Query(s.ToString(), new { });
        }
        #endregion

        #region 获取款式配色配码的数据
        /// <summary>
        /// 获取款式配色配码的数据
        /// </summary>
        /// <param name="db">数据库连接对象</param>
        /// <param name="p">参数对象</param>
        /// <param name="temp1">前端传过来的百分比</param>
        /// <returns></returns>
        public DbArray AddPurchPlanSubInfo(DbBase db, CloudParamEntity p,string temp1)
        {
            StringBuilder s = new StringBuilder();

            // list_type is the client's JSON array of selected attributes, each with a check_id.
            // It is read by position, not by attribute name.
            DbArray list_type = JsonHelper.JsonToDbArray(p.Get("list_type").Value);
            // index + 2 is Count - 2 and feeds the color query, and index + 3 is Count - 1 and
            // feeds the size query. The Count - 2 check_id may be an array, so serialising it and
            // stripping brackets, quotes and spaces turns ["12","15"] into 12,15 for the SQL list
            // test.
            int index = list_type.Count - 4;

            //获取自动的样衣号
            string styleid = AutoStyleid(db, list_type);

            //获取色系ID
            string color_id = JsonHelper.ModelToJson(list_type[index + 2].GetValue("check_id")).Replace("[", "").Replace("]", "").Trim().Replace("\"", "");
            //款号的颜色id
            string num_id= list_type[index + 3].GetString("check_id");

            //首先查询对应的色系里面，颜色和尺码组（最多各支持15个）
            s.AppendLine(@"
--获取颜色数据（最多支持15个颜色）
IF OBJECT_ID('tempdb..#temp_color') <> 0 DROP TABLE #temp_color
SELECT TOP 15 CAST(a.id AS VARCHAR(30)) AS color_id,a.colorid,a.colorname AS color_name
INTO #temp_color
FROM dbo.b_color AS a
INNER JOIN b_stynum_code AS b ON a.id = b.cz_id
WHERE CHARINDEX(',' + CAST(b.num_id AS VARCHAR(30)) + ',', ',' + REPLACE(@color_id, ' ', '') + ',') > 0

--获取尺码数据（最多支持15个尺码）
IF OBJECT_ID('tempdb..#temp_size') <> 0 DROP TABLE #temp_size
SELECT TOP 15 CAST(c.id AS VARCHAR(30)) AS size_id,c.sizeid,c.showorder
INTO #temp_size
FROM dbo.b_sizegroup AS a
INNER JOIN b_sizegroups AS b ON a.id = b.code
INNER JOIN b_size AS c ON b.size_id = c.id
INNER JOIN b_stynum_code AS d ON a.id = d.cz_id
WHERE d.num_id =  @num_id

SELECT @styleid+a.colorid+b.sizeid AS clothingid,@styleid AS styleid,a.color_id,a.colorid,a.color_name,b.size_id,b.sizeid
FROM #temp_color AS a,#temp_size AS b
ORDER BY a.colorid,b.showorder,b.sizeid");

            // Both the id and the list are wrapped in commas, so with list 12,15 the id 1 tests
            // ,1, against ,12,15, and misses, while 12 matches. TOP 15 without ORDER BY caps each
            // side at 15 rows but leaves the choice of rows to the server. Every color is paired
            // with every size, giving at most 225 rows, and clothingid = styleid + colorid +
            // sizeid, so AB0042 + 01 + M gives AB004201M. Nothing is saved here.
            return db.Query(s.ToString(), new { styleid, color_id, num_id });
        }
        #endregion

        #region 获取最大的款号的方法
        /// <summary>
        /// 获取最大的款号的方法
        /// </summary>
        /// <param name="db">数据库连接对象</param>
        /// <param name="arr">参数</param>
        /// <returns></returns>
        public string AutoStyleid(DbBase db, DbArray arr)
        {
            DbArray list_type = arr;
            // The prefix comes from the entries before the last four. a counts down from index to
            // 1 and the loop reads list_type[index - a], so with Count 8 it reads positions 0, 1,
            // 2 and 3 in that order. With four entries or fewer the loop does not run and the
            // prefix is empty.
            int index = list_type.Count - 4;
            StringBuilder returny = new StringBuilder();
            int a = 0;
            for(a = index; a>0; a--)
            {
                // Takes the first value_str of the b_looksub value linked to the entry's check_id.
                // If an entry has no such row, the whole number is abandoned with an exception.
                DbObject num_value = db.QueryItem(@"
SELECT top 1 ISNULL(value_str,'') AS value_str
FROM b_stynum_code AS a
INNER JOIN b_looksub AS b ON a.cz_id = b.id
WHERE a.num_id = @check_id", new { check_id = list_type[index - a].GetValue("check_id") });
                if (num_value == null || num_value.Count == 0)
                    throw new Exception("检查未找属性档案资料，请确认数据的有效性！");

                // Spaces are removed and an empty code becomes X, so every entry read adds at
                // least one character to the prefix.
                string str = num_value.GetString("value_str").Replace(" ", "");
                if (str == "")
                    str = "X";

                returny.Append(str);
            }
            string styleid = returny.ToString();

            //截一下右边，看看有没有新款做，如果没有新款号，则以当前的最大的为基础加1
            string query = @"SELECT TOP 1 styleid FROM b_style_desgin
WHERE styleid like @styleid + '%' order by LEN(styleid) desc, styleid desc;";
            // Finds the highest saved style number that starts with the prefix. Sorting by length
            // first ranks AB10000 above AB9999, which plain text order would not. Only rows
            // already in b_style_desgin count, so repeated calls made before a save return the
            // same number.
            DataTable query_style = db.QueryTable(query, new { styleid });

            //获取款号长度
            string num_length = "select top 1 number from b_stynumber;";
            // The serial width comes from the number column of whichever b_stynumber row TOP 1
            // returns. An empty table makes Rows[0] throw, and a NULL value makes Convert.ToInt32
            // throw.
            DataTable num = db.QueryTable(num_length, null);
            int style_num_length = Convert.ToInt32(num.Rows[0]["number"]);

            if (query_style.Rows.Count == 0)
            {
                // With no saved match the serial starts at 1, padded to the width, so prefix AB
                // with width 4 gives AB0001.
                styleid = styleid.Trim() + "1".PadLeft(style_num_length, '0');
            }
            else//查询 出结果
            {
                //截取款式流水号
                string old_styleid = query_style.Rows[0]["styleid"].ToString().Trim();
                int endnum = 0;
                // The serial is the whole tail after the prefix, so a counter that grew past the
                // width is read whole. A tail that is not all digits leaves endnum at 0, so the new
                // number restarts at 1.
                int.TryParse(old_styleid.Substring(styleid.Length), out endnum);
                //加1个
                endnum++;

                // For example, with prefix AB, width 4 and a found AB0041, the tail 0041 parses to
                // 41, becomes 42 and gives AB0042.
                styleid += endnum.ToString().PadLeft(style_num_length, '0');
            }
            //返回款号
            return styleid;
        }
        #endregion

        #region 返回款式的颜色尺码信息
        /// <summary>
        /// 返回款式的颜色尺码信息
        /// </summary>
        /// <param name="db">数据库连接对象</param>
        /// <param name="list_type">参数</param>
        /// <returns></returns>
        public DbObject ReturnStyleAttr(DbBase db, DbArray list_type)
        {
            // Maps each selected attribute to a column key that holds the chosen value's cz_id.
            // The keys are the b_style_desgin columns that GetPurchPlanDesginMainInfo reads back.
            DbObject style_attr = new DbObject();
            for (int i = 0; i < list_type.Count; i++)
            {
                // Color entries get no key; colors appear per row as color_id in b_style_desginsub
                // instead.
                if (list_type[i].GetString("num_value") == "颜色")
                    continue;

                // TOP 1 inside the join picks a single code row for the check_id, so the attribute
                // name and cz_id both come from that one row.
                DbObject numberAttr = db.QueryItem(@"
SELECT a.num_value,a.num_type,cz_id
FROM dbo.b_stynumber AS a
INNER JOIN (
	SELECT TOP 1 t1.look_code,cz_id
	FROM b_stynum_code AS t1 
	WHERE t1.num_id = @check_id
) AS b ON a.id = b.look_code", new { check_id = list_type[i].GetString("check_id")});


                // A recognised attribute name sets its key from cz_id: the brand header sets
                // st_brand_id and the season header sets st_month_id. Names outside this list add
                // nothing.
                switch (numberAttr.GetString("num_value"))
                {
                    case "品牌": style_attr.Add("st_brand_id", numberAttr.GetValue("cz_id")); break;
                    case "年份": style_attr.Add("st_year_id", numberAttr.GetValue("cz_id")); break;
                    case "季节": style_attr.Add("st_month_id", numberAttr.GetValue("cz_id")); break;
                    case "种类": style_attr.Add("st_type_id", numberAttr.GetValue("cz_id")); break;
                    case "大类": style_attr.Add("st_dl_id", numberAttr.GetValue("cz_id")); break;
                    case "小类": style_attr.Add("st_xl_id", numberAttr.GetValue("cz_id")); break;
                    case "价格带": style_attr.Add("st_price_id", numberAttr.GetValue("cz_id")); break;
                    case "色系": style_attr.Add("st_color_system_id", numberAttr.GetValue("cz_id")); break;
                    case "尺码组": style_attr.Add("rptsizegrp_id", numberAttr.GetValue("cz_id")); break;
                }
            }
            return style_attr;
        }
        #endregion

        #region 根据手机号码查询供应商信息
        /// <summary>
        /// 根据手机号码查询供应商信息
        /// </summary>
        /// <param name="db">数据库连接对象</param>
        /// <param name="p">参数对象</param>
        /// <returns></returns>
        public DbObject GetPurchPlanSupplierInfo(DbBase db, CloudParamEntity p)
        {
            StringBuilder s = new StringBuilder();

            // A blank or whitespace-only mobtel returns an empty object without running a query.
            if (!string.IsNullOrWhiteSpace(p.Get("mobtel").Value))
            {
                // The number may match either st_phone or st_tel. If several suppliers share it,
                // the ascending ORDER BY makes the one with the earliest cr_date win.
                s.AppendLine(@"
SELECT TOP 1 supplierid,s_name,f_name,st_lx_name,st_add,comment
FROM dbo.b_supplier AS a
WHERE (st_phone = @mobtel OR st_tel = @mobtel)
ORDER BY cr_date");
                return db.QueryItem(s.ToString(), new { mobtel = p.Get("mobtel").Value });
            }
            else
            {
                return new DbObject();
            }
        }
        #endregion

        #region 保存款式配色配码主表数据
        /// <summary>
        /// 保存款式配色配码主表数据
        /// </summary>
        /// <param name="db">数据库连接对象</param>
        /// <param name="data"></param>
        public void AddDesgin(DbBase db, object data)
        {
            // Stores the header row. Sub and image rows refer to it through their code column,
            // which holds this row's id, since the read queries join on code = id.
            db.Insert("b_style_desgin", data);
        }
        #endregion

        #region 保存款式配色配码子表数据
        /// <summary>
        /// 保存款式配色配码子表数据
        /// </summary>
        /// <param name="db">数据库连接对象</param>
        /// <param name="data">数据对象</param>
        public void AddDesginSub(DbBase db, object data)
        {
            // Each row is one color and size with its quantity in nums. GetPurchPlanDesginMainInfo
            // sums nums per code to get the plan's total.
            db.Insert("b_style_desginsub", data);
        }
        #endregion

        #region 保存款式配色配码图片数据
        /// <summary>
        /// 保存款式配色配码图片数据
        /// </summary>
        /// <param name="db">数据库连接对象</param>
        /// <param name="data">数据对象</param>
        public void AddDesginImage(DbBase db, object data)
        {
            // Image rows are read back ordered by image_url, and the first URL serves as the
            // plan's picture in the list and header queries.
            db.Insert("b_style_desgin_image", data);
        }
        #endregion

        #region 获取采购订单列表
        /// <summary>
        /// 获取采购订单列表
        /// </summary>
        /// <param name="db">数据库连接对象</param>
        /// <param name="p">参数对象</param>
        /// <returns></returns>
        public DbPageTable GetPurchPlanDesginInfo(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder s = new StringBuilder();

            // WHERE 1 = 1 lets each later filter be appended as an AND line. chk_date is cut to
            // yyyy-mm-dd by style 126 and length 10. image_url is the alphabetically first image
            // of the plan, or NULL when the plan has none.
            s.AppendLine(@"
SELECT CAST(id AS VARCHAR(30)) AS id,a.states,a.code,a.styleid,a.s_name,a.buy_nums,
       a.buy_price,a.brate,a.retailprice,CONVERT(VARCHAR(10),a.chk_date,126) AS chk_date,a.cr_date,
       (SELECT TOP 1 image_url FROM dbo.b_style_desgin_image AS t1 WHERE t1.code = a.id ORDER BY t1.image_url) AS image_url
FROM b_style_desgin AS a
WHERE 1 = 1");


            // filter_states 0, 1 and 2 select plans whose states and chk_sure are both 0, both 1
            // or both -1, with NULL read as 0. Any other value adds no status filter.
            int filter_states = p.Get("filter_states").AsInt32;
            switch (filter_states)
            {
                case 0: s.AppendLine(@"AND ISNULL(states,0) = 0 AND ISNULL(chk_sure,0) = 0"); break;
                case 1: s.AppendLine(@"AND ISNULL(states,0) = 1 AND ISNULL(chk_sure,0) = 1"); break;
                case 2: s.AppendLine(@"AND ISNULL(states,0) = -1 AND ISNULL(chk_sure,0) = -1"); break;
            }


            // "-1" turns date filtering off. Values 0/1/2 also repeat the status condition, and
            // plans still in progress are filtered by creation date while approved or rejected
            // ones use check date. A range is applied only when at least one end is not "-1"; if
            // only one end is given, the other end is left open.
            if (p.Get("filter_date").Value != "-1")
            {
                if (p.Get("filter_date").Value == "0")
                {
                    if (p.Get("filter_begdate").AsString != "-1" || p.Get("filter_enddate").AsString != "-1")
                    {
                        s.AppendLine(@"AND ISNULL(states,0) = 0 AND ISNULL(chk_sure,0) = 0 AND a.cr_date BETWEEN COALESCE(@filter_begdate, a.cr_date) AND COALESCE(@filter_enddate, a.cr_date)");
                    }
                }
                if (p.Get("filter_date").Value == "1")
                {
                    if (p.Get("filter_begdate").AsString != "-1" || p.Get("filter_enddate").AsString != "-1")
                    {
                        s.AppendLine(@"AND ISNULL(states,0) = 1 AND ISNULL(chk_sure,0) = 1 AND a.chk_date BETWEEN COALESCE(@filter_begdate, a.chk_date) AND COALESCE(@filter_enddate, a.chk_date)");
                    }
                }
                if (p.Get("filter_date").Value == "2")
                {
                    if (p.Get("filter_begdate").AsString != "-1" || p.Get("filter_enddate").AsString != "-1")
                    {
                        s.AppendLine(@"AND ISNULL(states,0) = -1 AND ISNULL(chk_sure,0) = -1 AND a.chk_date BETWEEN COALESCE(@filter_begdate, a.chk_date) AND COALESCE(@filter_enddate, a.chk_date)");
                    }
                }
                
            }

            pt.Sql = s.ToString();
            // PrimaryKey carries an ordering expression here: newest cr_date first, then code.
            pt.PrimaryKey = "cr_date desc,code";

            // An end given as -1 is passed as NULL, and COALESCE(NULL, column) makes that bound
            // the row's own date, which leaves that end open. Rows whose date column is NULL still
            // drop out, because a comparison with NULL is never true.
            return db.PageQuery(pt, new { filter_begdate = p.Get("filter_begdate").AsString == "-1" ? null : p.Get("filter_begdate").Value,filter_enddate = p.Get("filter_enddate").AsString == "-1" ? null : p.Get("filter_enddate").Value });
        }
        #endregion

        #region 获取采购计划单主表数据
        /// <summary>
        /// 获取采购计划单主表数据
        /// </summary>
        /// <param name="db">数据库连接对象</param>
        /// <param name="p">参数对象</param>
        /// <returns></returns>
        public DbObject GetPurchPlanDesginMainInfo(DbBase db, CloudParamEntity p)
        {
            StringBuilder s = new StringBuilder();

            // Loads one plan header by id with its total quantity znums (the sum of sub-row nums)
            // and amount sums = znums * buy_price, so 30 pieces at 25 give 750. Because of the
            // inner join to #temp_nums, a plan with no sub rows returns no row at all.
            s.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_nums')<>0 DROP TABLE #temp_nums
SELECT t1.code,SUM(nums) AS znums 
INTO #temp_nums 
FROM b_style_desginsub AS t1 
WHERE t1.code = @id
GROUP BY t1.code

IF OBJECT_ID('tempdb..#temp')<>0 DROP TABLE #temp
SELECT CAST(a.id AS VARCHAR(30)) AS id,a.code,a.styleid,a.s_name,a.buy_nums,
       a.buy_price,a.brate,a.retailprice,a.st_specific,a.st_sup_lx_name,
	   a.st_sup_mobile,a.st_supid,a.comment,a.st_brand_id,a.st_year_id,a.st_month_id,
	   a.st_type_id,a.st_dl_id,a.st_xl_id,a.st_price_id,a.st_color_system_id,a.rptsizegrp_id,
       b.znums,b.znums * a.buy_price AS sums
INTO #temp
FROM b_style_desgin AS a
INNER JOIN #temp_nums AS b ON a.id = b.code
WHERE a.id = @id

ALTER TABLE #temp ADD image_url varchar(300)
ALTER TABLE #temp ADD str_name varchar(100)
ALTER TABLE #temp ADD str_st_price varchar(100)

UPDATE a SET a.image_url = (SELECT top 1 image_url FROM dbo.b_style_desgin_image AS a WHERE a.code = @id ORDER BY image_url)
FROM #temp AS a

UPDATE a SET a.str_name = ISNULL(a.str_name,'') + CASE WHEN ISNULL(b.name,'')!='' THEN '品牌：'+b.name+' / ' END
FROM #temp AS a
INNER JOIN dbo.b_looksub AS b ON a.st_brand_id = b.id

UPDATE a SET a.str_name = ISNULL(a.str_name,'') + CASE WHEN ISNULL(b.name,'')!='' THEN '年份：'+b.name+' / ' END
FROM #temp AS a
INNER JOIN dbo.b_looksub AS b ON a.st_year_id = b.id

UPDATE a SET a.str_name = ISNULL(a.str_name,'') + CASE WHEN ISNULL(b.name,'')!='' THEN '季节：'+b.name+' / ' END
FROM #temp AS a
INNER JOIN dbo.b_looksub AS b ON a.st_month_id = b.id

UPDATE a SET a.str_name = ISNULL(a.str_name,'') + CASE WHEN ISNULL(b.name,'')!='' THEN '种类：'+b.name+' / ' END
FROM #temp AS a
INNER JOIN dbo.b_looksub AS b ON a.st_type_id = b.id

UPDATE a SET a.str_name = ISNULL(a.str_name,'') + CASE WHEN ISNULL(b.name,'')!='' THEN '大类：'+b.name+' / ' END 
FROM #temp AS a
INNER JOIN dbo.b_looksub AS b ON a.st_dl_id = b.id

UPDATE a SET a.str_name = ISNULL(a.str_name,'') + CASE WHEN ISNULL(b.name,'')!='' THEN '小类：'+b.name END
FROM #temp AS a
INNER JOIN dbo.b_looksub AS b ON a.st_xl_id = b.id

UPDATE a SET a.str_st_price = b.name
FROM #temp AS a
INNER JOIN dbo.b_looksub AS b ON a.st_price_id = b.id

SELECT * FROM #temp AS a");

            // str_name is built by appending a labelled b_looksub name for st_brand_id,
            // st_year_id, st_month_id, st_type_id, st_dl_id and st_xl_id, in that order, with ' /
            // ' after each but the last. An id with no b_looksub row is skipped by the inner join
            // and leaves the text as it was. str_st_price holds the price band name.
            return db.QueryItem(s.ToString(), new { id = p.Get("id").Value });
        }
        #endregion

        #region 获取采购计划单款式子表数据
        /// <summary>
        /// 获取采购计划单款式子表数据
        /// </summary>
        /// <param name="db">数据库连接对象</param>
        /// <param name="p">参数对象</param>
        /// <returns></returns>
        public DbArray GetPurchPlanDesginSubInfo(DbBase db, CloudParamEntity p)
        {
            StringBuilder s = new StringBuilder();

            // Rebuilds clothingid as styleid + colorid + sizeid, the same rule AddPurchPlanSubInfo
            // uses, and keeps the same color-then-size order. Sub rows whose color or size no
            // longer exists are dropped by the inner joins.
            s.AppendLine(@"
DECLARE @styleid VARCHAR(100)
SELECT @styleid = a.styleid FROM dbo.b_style_desgin AS a WHERE a.id = @id

SELECT @styleid + b.colorid + c.sizeid AS clothingid,@styleid AS styleid,b.colorid,b.colorname,c.sizeid,
	   c.showorder AS size_order,a.nums
FROM b_style_desginsub AS a
INNER JOIN dbo.b_color AS b ON a.color_id = b.id
INNER JOIN dbo.b_size AS c ON a.size_id = c.id
WHERE a.code = @id
ORDER BY b.colorid,size_order,c.sizeid");

            return db.Query(s.ToString(), new { id = p.Get("id").Value });
        }
        #endregion

        #region 获取采购计划单图片子表资料
        /// <summary>
        /// 获取采购计划单图片子表资料
        /// </summary>
        /// <param name="db">数据库连接对象</param>
        /// <param name="p">参数对象</param>
        /// <returns></returns>
        public DbArray GetPurchPlanDesginImageInfo(DbBase db, CloudParamEntity p)
        {
            StringBuilder s = new StringBuilder();

            // type is the constant 'image' on every row. All images of the plan are returned, in
            // no fixed order.
            s.AppendLine(@"
SELECT CAST(a.id AS VARCHAR(30)) AS id,'image' AS type,image_url
FROM dbo.b_style_desgin_image AS a
WHERE a.code = @id");

            return db.Query(s.ToString(), new { id = p.Get("id").Value });
        }
        #endregion
        #region 审核款式配色配码

        /// <summary>
        /// 审核款式配色配码
        /// </summary>
        /// <param name="db">数据库连接对象</param>
        /// <param name="id">单据ID</param>
        public void CheckBill(DbBase db,string id)
        {
            // Only validates and changes no data, throwing ResultException at the first rule that
            // fails. A plan id that does not exist fails the supplier test first.
            if (!db.ExistsSql(@"
SELECT TOP 1 1
FROM dbo.b_style_desgin AS a
INNER JOIN dbo.b_supplier AS b ON a.st_supid = b.supplierid
WHERE a.id = @id", new { id = id }))
            {
                throw new ResultException("供应商不存在！");
            }

            // ISNULL(retailprice,0) > 0 rejects NULL, zero and negative prices, not only zero.
            if (!db.ExistsSql(@"SELECT TOP 1 1
FROM dbo.b_style_desgin AS a
WHERE a.id = @id AND ISNULL(a.retailprice,0)>0", new { id = id }))
            {
                throw new ResultException("零售价不能为0！");
            }
        }
        #endregion


    }
}
