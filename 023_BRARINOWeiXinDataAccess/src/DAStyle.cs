/*
 * Builds and runs the SQL Server statements behind wholesale style maintenance: paging and loading
 * styles, validating codes, editing a style and its extension row, image rows, the colours and
 * sizes attached to a style, and lookup, colour, size and size-group records. Every method takes
 * the caller's DbBase or DbFactory and runs its statements through it; no method opens or commits
 * a transaction itself. A style's colour rows in b_stylesubc and size rows in b_stylesubs feed
 * ApplyStyle, which expands them into b_clothing items and b_clothingsub barcodes, while the
 * delete methods clear barcodes before items. ReturnMaxCode turns the highest existing code into
 * the next one for the Get...Code methods.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.WeiXin.DataAccess
{
    /// <summary>
    /// 微商款式档案管理数据层
    /// </summary>
    public class DAStyle
    {
        #region 批发款式档案管理 WeiXin_StyleArchives
        //=========================================款式档案管理============================================
        /// <summary>
        /// 查询批发款式档案
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        public DbPageTable QueryWholeSaleStylePage(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            // The parsed filter object decides both which WHERE clauses are appended and which
            // values are bound when PageQuery runs.
            DbObject param = JsonHelper.JsonToDbObject(p.Get("filterData").Value);

            StringBuilder sb = new StringBuilder();
            // id is cast to text as style_id so callers receive the identifier as a string; WHERE
            // 1 = 1 lets every optional filter be appended as its own AND line.
            sb.AppendLine(@"SELECT cr_date,states,CAST(id AS VARCHAR(50)) AS style_id,a.styleid,a.s_name AS style_name,a.image_url,a.x_price
FROM dbo.b_style AS a
WHERE 1 = 1");
            // With no filterData every style is listed, only ordered and paged.
            if (!string.IsNullOrEmpty(p.Get("filterData").Value))
            {
                // filter_states maps screen codes to stored states: "0" gives 0, "2" gives -1 and
                // "3" gives 1; any other value, such as "1", adds no state condition at all.
                if (param.ContainsKey("filter_states"))
                {
                    if (param.GetString("filter_states") == "0")  //未启用
                    {
                        sb.AppendLine("AND a.states = 0");
                    }
                    else if (param.GetString("filter_states") == "2")  //停用
                    {
                        sb.AppendLine("AND a.states = -1");
                    }
                    else if (param.GetString("filter_states") == "3")  //启用
                    {
                        sb.AppendLine("AND a.states = 1");
                    }
                }
                // Only the presence of filter_cr_date switches this on; the range itself comes
                // from filter_begdate and filter_enddate, each cut to yyyy-mm-dd by CONVERT style
                // 126 and widened to 00:00:00 and 23:59:59, so both end days are included in full.
                if (param.ContainsKey("filter_cr_date"))
                {
                    sb.AppendLine(@"AND a.cr_date BETWEEN CONVERT(VARCHAR(10),@filter_begdate,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_enddate,126)+' 23:59:59'");
                }
                // style_id and brand_id are compared directly with the stored ids.
                if (param.ContainsKey("style_id")) sb.AppendLine("AND a.id = @style_id");
                if (param.ContainsKey("brand_id")) sb.AppendLine("AND a.brand_id = @brand_id");
                // Year, month, type and the two category filters receive b_looksub ids, but
                // b_style holds the looked-up name, so each id is turned into its name by a
                // subquery; the alias a inside the subquery refers to b_looksub only.
                if (param.ContainsKey("styear_id")) sb.AppendLine("AND a.st_year = (SELECT a.name FROM dbo.b_looksub AS a WHERE a.id = @styear_id)");
                if (param.ContainsKey("stmonth_id")) sb.AppendLine("AND a.st_month = (SELECT a.name FROM dbo.b_looksub AS a WHERE a.id = @stmonth_id)");
                if (param.ContainsKey("sttype_id")) sb.AppendLine("AND a.st_type = (SELECT a.name FROM dbo.b_looksub AS a WHERE a.id = @sttype_id)");
                if (param.ContainsKey("stdl_id")) sb.AppendLine("AND a.st_dl = (SELECT a.name FROM dbo.b_looksub AS a WHERE a.id = @stdl_id)");
                if (param.ContainsKey("stxl_id")) sb.AppendLine("AND a.st_xl = (SELECT a.name FROM dbo.b_looksub AS a WHERE a.id = @stxl_id)");
                // A keyword matches as a substring of the code, the name, helpid or comment, any
                // one being enough.
                if (param.ContainsKey("filter_keywords"))
                    sb.AppendLine(@"AND (
                                        a.styleid LIKE '%' + @filter_keywords + '%' OR
                                        a.s_name LIKE '%' + @filter_keywords + '%' OR
                                        a.helpid LIKE '%' + @filter_keywords + '%' OR
                                        a.comment LIKE '%' + @filter_keywords + '%')");
            }
            // The finished text goes to the page table; PageQuery supplies the paging around it.
            pt.Sql = sb.ToString();
            // Used as the ordering: newest creation date first, with styleid breaking ties between
            // styles created at the same moment.
            pt.PrimaryKey = "cr_date DESC,styleid";
            // Every parameter is bound whether or not its clause was appended; values for absent
            // keys are simply not referenced by the SQL.
            return db.PageQuery(pt, new
            {
                depot_id = p.Depot_Id,
                filter_begdate = param.GetString("filter_begdate"),
                filter_enddate = param.GetString("filter_enddate"),
                style_id = param.GetString("style_id"),
                brand_id = param.GetString("brand_id"),
                styear_id = param.GetString("styear_id"),
                stmonth_id = param.GetString("stmonth_id"),
                sttype_id = param.GetString("sttype_id"),
                stdl_id = param.GetString("stdl_id"),
                stxl_id = param.GetString("stxl_id"),
                filter_keywords = param.GetString("filter_keywords")
            });
        }
        /// <summary>
        /// 获取微信款式档案信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbObject GetWholeSaleStyleInfo(DbBase db, CloudParamEntity p)
        {
            // SqlBuilderEntity runs the SELECT ... INTO @@temptable; later statements reach the
            // filled table through sb.TableName, so all enrichment works on a copy of the
            // requested style instead of on b_style.
            SqlBuilderEntity sb = new SqlBuilderEntity(db);
            sb.Sql.AppendLine(@"
SELECT CAST(a.id AS VARCHAR(50)) AS style_id,
	   CAST(a.brand_id AS VARCHAR(50)) AS brand_id,
	   CAST(a.supplier_id AS VARCHAR(50)) AS supplier_id,
       a.states,a.styleid,a.s_name AS style_name,a.helpid,a.unit,a.comment,a.j_cost,
       a.h_cost,a.x_price,a.j_price,a.px_price,a.pj_price,a.k_price,a.jy_price,a.st_year,a.st_month,a.st_dl,a.st_xl,a.st_cloth,a.st_xz,
       a.st_type,a.st_sex,a.st_pitch,a.st_patern,a.st_bd,a.st_selltype,a.st_form,
       a.st_stylist,a.st_price,a.st_deser,a.st_material,a.st_template,a.st_element,a.st_colour,
       a.st_clothlen,a.st_outside,a.st_thickness,a.st_buyer,a.st_dh_month,a.st_dh_type, CONVERT(VARCHAR(10),a.st_dh_date,126) AS st_dh_date,
       a.st_attribute,a.st_color_system,a.st_color_block,a.st_wl,a.st_ages,a.st_mbtype,a.st_produces,
       a.st_weight,CONVERT(VARCHAR(10),a.st_htdate,126) AS st_htdate,a.st_supplier1,a.st_supplier2,a.st_supplier3,a.st_supplier4,a.st_sup_stycode,
       a.st_sup_styprice,a.st_sup_stydis,a.st_sup_stycard,a.rptsizegrp_id,a.image_url,
       CAST('' AS VARCHAR(100)) AS sizegroup_code,CAST('' AS VARCHAR(100)) AS sizegroup_name
INTO @@temptable
FROM dbo.b_style AS a
WHERE a.id = @style_id");
            // Only this style's row is copied, so the working table holds the one style being
            // loaded.
            sb.Execute(new { style_id = p.Get("style_id").Value });

            string table = sb.TableName;
            // The new columns are added in their own Execute call: SQL Server compiles a whole
            // batch before running it, so an UPDATE naming a column added by ALTER in the same
            // batch would fail to compile.
            db.Execute(@"
ALTER TABLE " + table + @" ADD st_brand VARCHAR(100)
ALTER TABLE " + table + @" ADD color_str VARCHAR(500)
ALTER TABLE " + table + @" ADD size_str VARCHAR(500)");
            // Fills st_brand from b_looksub, then builds the colour and size display strings from
            // colours and sizes enabled both on the style and in the master tables. STUFF(..., 1,
            // 1, '') removes the leading separator that FOR XML PATH concatenation leaves: colours
            // A and B produce "、A、B", which becomes "A、B". A style with no enabled colours matches
            // nothing in the inner join and keeps color_str NULL; sizegroup_code and
            // sizegroup_name keep the empty strings from the initial SELECT when no size group
            // matches.
            db.Execute(@"
UPDATE a SET a.st_brand = b.name
FROM " + table + @" AS a
INNER JOIN dbo.b_looksub AS b ON a.brand_id = b.id

IF OBJECT_ID('tempdb..#temp_color') <> 0 DROP TABLE #temp_color
SELECT a.style_id,b.colorid,b.colorname AS color_name
INTO #temp_color
FROM dbo.b_stylesubc AS a
INNER JOIN dbo.b_color AS b ON a.color_id = b.id
WHERE a.style_id = @style_id AND a.states = 1 AND b.states = 1
ORDER BY b.showorder,b.colorid,b.colorname

IF OBJECT_ID('tempdb..#temp_size') <> 0 DROP TABLE #temp_size
SELECT a.style_id,b.sizeid,b.sizename AS size_name
INTO #temp_size
FROM dbo.b_stylesubs AS a
INNER JOIN dbo.b_size AS b ON a.size_id = b.id
WHERE a.style_id = @style_id AND a.states = 1 AND b.states = 1
ORDER BY b.showorder,b.sizeid,b.sizename

--颜色
UPDATE t1 SET t1.color_str = t2.color_str
FROM " + table + @" AS t1
INNER JOIN (
    SELECT style_id,STUFF((SELECT '、' + t1.color_name FROM #temp_color AS t1 WHERE t1.style_id = a.style_id FOR XML PATH('')), 1, 1, '') AS color_str
    FROM #temp_color AS a
) AS t2 ON t1.style_id = t2.style_id

--尺码
UPDATE t1 SET t1.size_str = t2.size_str
FROM " + table + @" AS t1
INNER JOIN (
    SELECT style_id,STUFF((SELECT '、' + t1.size_name FROM #temp_size AS t1 WHERE t1.style_id = a.style_id FOR XML PATH('')), 1, 1, '') AS size_str
    FROM #temp_size AS a
) AS t2 ON t1.style_id = t2.style_id

--尺码组
UPDATE t1 SET t1.sizegroup_code = t2.code,t1.sizegroup_name = t2.name
FROM " + table + @" AS t1
INNER JOIN dbo.b_sizegroup AS t2 ON t1.rptsizegrp_id = t2.id", new { style_id = p.Get("style_id").Value });
            // A second ALTER batch for the same compile reason: supplier and the three ext_sty_
            // columns must exist before the next batch writes them.
            db.Execute(@"
ALTER TABLE " + table + @" ADD supplier VARCHAR(500)
ALTER TABLE " + table + @" ADD ext_sty_tuan VARCHAR(500)
ALTER TABLE " + table + @" ADD ext_sty_kxing VARCHAR(500)
ALTER TABLE " + table + @" ADD ext_sty_uxing VARCHAR(500)");
            // The supplier name comes from b_supplier and the three extension fields from
            // b_style_ext; a style without a b_style_ext row keeps NULL in those columns.
            db.Execute(@"
UPDATE a SET a.supplier = b.s_name
FROM " + table + @" AS a
INNER JOIN dbo.b_supplier AS b ON a.supplier_id = b.id

UPDATE a SET a.ext_sty_tuan = b.ext_sty_tuan,a.ext_sty_kxing = b.ext_sty_kxing,a.ext_sty_uxing = b.ext_sty_uxing
FROM " + table + @" AS a
INNER JOIN dbo.b_style_ext AS b ON b.style_id = a.style_id", new { style_id = p.Get("style_id").Value });
            // Returns the working table's row with every column added above, which the next call
            // reads as a single item.
            return db.QueryItem(@"SELECT * FROM " + table);
        }
        /// <summary>
        /// 获取款式信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject GetStyle(DbBase db, string id)
        {
            // Returns the raw b_style row with all its columns, without any of the names and
            // strings GetWholeSaleStyleInfo adds.
            string sql = "SELECT * FROM dbo.b_style AS a WHERE a.id = @id";
            return db.QueryItem(sql, new { id = id });
        }
        /// <summary>
        /// 获取颜色信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_id"></param>
        /// <returns></returns>
        public DbArray GetWholeSaleColorInfo(DbBase db, string style_id)
        {
            // Lists every enabled colour, not only the style's. Each row starts with states 99 and
            // the UPDATE copies the state from the style's b_stylesubc row where one exists, so 99
            // marks a colour not attached to this style and any other value is that attachment's
            // own state. group_value is the code in brackets followed by the name: code 01 and
            // name Red give "[01]Red". A blank st_colour is replaced by a fixed label in both
            // output and sort, and a NULL showorder sorts as 99999.
            string sql = @"
IF OBJECT_ID('tempdb..#temp_color')<>0 DROP TABLE #temp_color
SELECT CAST(a.id AS VARCHAR(50)) AS color_id,a.colorid,a.colorname AS color_name,'['+a.colorid+']' + a.colorname AS group_value,
       CASE WHEN ISNULL(a.st_colour, '') = '' THEN '未知' ELSE a.st_colour END AS st_colour,99 AS states
INTO #temp_color
FROM dbo.b_color AS a
WHERE a.states = 1
ORDER BY CASE WHEN ISNULL(a.st_colour, '') = '' THEN '未知' ELSE a.st_colour END,ISNULL(a.showorder,'99999'),a.colorid,a.colorname

UPDATE a SET a.states = b.states
FROM #temp_color AS a
INNER JOIN (
	SELECT b.color_id,b.states
	FROM dbo.b_style AS a
	INNER JOIN dbo.b_stylesubc AS b ON a.id = b.style_id
	WHERE a.id = @style_id
) AS b ON a.color_id = b.color_id

SELECT * FROM #temp_color";
            return db.Query(sql, new { style_id = style_id });
        }
        /// <summary>
        /// 获取尺码信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_id"></param>
        /// <returns></returns>
        public DbArray GetWholeSaleSizeInfo(DbBase db, string style_id)
        {
            // Lists every enabled size of every enabled size group, one row per group membership,
            // so a size belonging to two groups appears twice. xuhao numbers the rows by group
            // showorder, group name, size showorder, size code and size name. states starts at 99
            // and takes the style's b_stylesubs state only where both the size and the group, the
            // style's rptsizegrp_id, match.
            string sql = @"
IF OBJECT_ID('tempdb..#temp_size')<>0 DROP TABLE #temp_size
SELECT CAST(c.id AS VARCHAR(50)) AS size_id,c.sizeid,c.sizename AS size_name,'['+c.sizeid+']' + c.sizename AS group_value,a.name AS sizegroup_name,99 AS states,CAST(a.id AS VARCHAR(50)) AS rptsizegrp_id,ROW_NUMBER() OVER(ORDER BY a.showorder,a.name,ISNULL(c.showorder,'99999'),c.sizeid,c.sizename) AS xuhao
INTO #temp_size
FROM dbo.b_sizegroup AS a
INNER JOIN dbo.b_sizegroups AS b ON a.id = b.code
INNER JOIN dbo.b_size AS c ON b.size_id = c.id
WHERE a.states = 1 AND c.states = 1
ORDER BY a.showorder,a.name,ISNULL(c.showorder,'99999'),c.sizeid,c.sizename

UPDATE a SET a.states = b.states
FROM #temp_size AS a
INNER JOIN (
	SELECT b.size_id,b.states,a.rptsizegrp_id
	FROM dbo.b_style AS a
	INNER JOIN dbo.b_stylesubs AS b ON a.id = b.style_id
	WHERE a.id = @style_id
) AS b ON a.size_id = b.size_id AND a.rptsizegrp_id = b.rptsizegrp_id 

UPDATE a SET a.xuhao = 0
FROM #temp_size AS a
INNER JOIN (
	SELECT b.size_id,b.states,a.rptsizegrp_id
	FROM dbo.b_style AS a
	INNER JOIN dbo.b_stylesubs AS b ON a.id = b.style_id
	WHERE a.id = @style_id
) AS b ON a.rptsizegrp_id = b.rptsizegrp_id 

SELECT * FROM #temp_size ORDER BY xuhao";
            // The last UPDATE joins on rptsizegrp_id alone and sets xuhao to 0 for every row of
            // the style's own size group, so when the style has at least one b_stylesubs row its
            // group comes first under ORDER BY xuhao; a style with no size rows zeroes nothing and
            // the list keeps the plain group order.
            return db.Query(sql, new { style_id = style_id });
        }
        /// <summary>
        /// 是否存在服装挂牌的款式
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool Existsclothingsub(DbFactory db, object data)
        {
            // True when any b_clothingsub row carries this style's code; data must supply @id, the
            // b_style id, which the subquery resolves to its styleid.
            return db.ExistsSql("SELECT TOP 1 1 FROM dbo.b_clothingsub AS a WHERE a.styleid = (SELECT styleid FROM dbo.b_style AS t1 WHERE t1.id = @id)", data);
        }
        /// <summary>
        /// 验证数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pe"></param>
        /// <param name="p"></param>
        public void CheckData(DbBase db, CloudParamEntity pe, object p)
        {
            // p must carry id, styleid and helpid. Excluding the row's own id lets an edit keep
            // its current code, while a new style, whose id is not stored yet, is checked against
            // all existing styles.
            if (db.ExistsSql("SELECT TOP 1 1 FROM dbo.b_style WHERE id <> @id AND styleid = @styleid", p)) throw new ResultException("款式编码不能重复！");
            // helpid uniqueness applies only while system parameter P1002119 is false, and a NULL
            // or empty helpid never counts as a duplicate.
            if (!SystemParamsHelper.GetParams().GetBoolean("P1002119"))
            {
                if (db.ExistsSql("SELECT TOP 1 1 FROM dbo.b_style WHERE id <> @id AND helpid = @helpid AND ISNULL(@helpid, '') <> ''", p)) throw new ResultException("参数【P1002119】控制，助记码不能重复！");
            }
        }
        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="style_id"></param>
        public void Edit(DbBase db, object data, string style_id)
        {
            // Writes data's properties to the b_style row with this id; no checks run here, the
            // uniqueness rules sit in CheckData.
            db.Update("b_style", data, new { id = style_id });
        }
        /// <summary>
        /// 编辑款式附加表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="style_id"></param>
        public void UpdateExt(DbBase db, object data, string style_id)
        {
            // Update-or-insert on b_style_ext keyed by style_id; for the insert branch data must
            // itself include style_id, since only data is written.
            if (db.ExistsSql("SELECT style_id FROM dbo.b_style_ext WHERE style_id = @style_id", new { style_id = style_id }))
            {
                db.Update("b_style_ext", data, new { style_id = style_id });
            }
            else
            {
                db.Insert("b_style_ext", data);
            }
        }
        /// <summary>
        /// 添加 b_styleimage
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddStyleImage(DbBase db, object data)
        {
            db.Insert("b_styleimage", data);
        }
        /// <summary>
        /// 修改图片地址
        /// </summary>
        /// <param name="db"></param>
        /// <param name="image_url"></param>
        /// <param name="update_date"></param>
        /// <param name="styleid"></param>
        /// <returns></returns>
        public int EditImageUrl(DbBase db, string image_url, string update_date, string styleid)
        {
            // Matches the style by its code, not its id, and sets image_url together with
            // update_date; returns the int that db.Update gives back.
            return db.Update("b_style", new { image_url = image_url, update_date = update_date }, new { styleid = styleid });
        }
        /// <summary>
        /// 编辑款式图片
        /// </summary>
        /// <param name="db"></param>
        /// <param name="where"></param>
        /// <returns></returns>
        public int EditImageIndex(DbBase db, object where)
        {
            // Replaces the image in one slot: the id is looked up from the code, any b_styleimage
            // row with the same style and image_index is deleted, the style's update_date is
            // touched and a new row is inserted, so this path leaves one image per index. where
            // must provide styleid, imageindex, image_url and username. If no style has that code,
            // @style_id stays NULL, the delete and update touch nothing and the insert still adds
            // a row with a NULL style_id.
            string sql = @"DECLARE @style_id BIGINT;
SELECT @style_id = id FROM b_style WHERE styleid = @styleid;
DELETE A FROM b_styleimage A WHERE a.style_id = @style_id AND image_index = @imageindex;
update b_style set update_date=getdate() where id=@style_id;
INSERT INTO b_styleimage(style_id,image_index,image_url,style_code,cr_date,cr_name)
SELECT @style_id,@imageindex,@image_url,@styleid,GETDATE(),@username;";
            return db.Execute(sql, where);
        }
        /// <summary>
        /// 新加款式
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void Add(DbBase db, object data)
        {
            db.Insert("b_style", data);
        }
        /// <summary>
        /// 申请前检查颜色尺码设置
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_id"></param>
        public void CheckColorAndSize(DbBase db, string style_id)
        {
            // Each check needs at least one row with states = 1, so a style whose colours are all
            // disabled fails the same way as one with none. Colours are tested first, so a style
            // missing both reports only the colour error.
            if (!db.ExistsSql("select top 1 1 from b_stylesubc where style_id=@id and states = 1", new { id = style_id })) throw new ResultException("没有设置颜色或款式颜色未启用！");
            if (!db.ExistsSql("select top 1 1 from b_stylesubs where style_id=@id and states = 1", new { id = style_id })) throw new ResultException("没有设置尺码或款式尺码未启用！");
        }
        /// <summary>
        /// 检查是否设置尺码组
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_id"></param>
        /// <returns></returns>
        public bool CheckSizeGroup(DbBase db, string style_id)
        {
            // True only when the style's rptsizegrp_id points at an existing b_sizegroup row; a
            // NULL or unmatched group id gives false. The comma join with both conditions in WHERE
            // behaves as an inner join.
            string sql = @"SELECT top 1 b.id FROM dbo.b_style a ,b_sizegroup b
where a.id = @id and a.rptsizegrp_id = b.id";
            return db.ExistsSql(sql, new { id = style_id });
        }
        /// <summary>
        /// 检查款式下的尺码是不是在尺码组中存在
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_id"></param>
        /// <returns></returns>
        public bool CheckSizeGroupSize(DbBase db, string style_id)
        {
            // Returns true when a mismatch exists: some enabled size of the style is not a member
            // of the style's report size group. The CTE collapses repeated code and size pairs. If
            // rptsizegrp_id is NULL the subquery yields no rows, NOT IN is true for every size,
            // and any enabled size makes the result true.
            string sql = @"WITH sub AS
(
SELECT a.code, a.size_id
FROM dbo.b_sizegroups a
GROUP BY a.code, a.size_id
)
SELECT top 1 1
FROM dbo.b_style a
INNER JOIN b_stylesubs b ON a.id = b.style_id
WHERE b.size_id NOT IN(SELECT t1.size_id FROM sub t1 WHERE a.rptsizegrp_id = t1.code)
AND a.id = @id and b.states=1";
            return db.ExistsSql(sql, new { id = style_id });
        }
        /// <summary>
        /// 申报款式
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        public void ApplyStyle(DbBase db, object p)
        {
            // All parts go into one batch, and their order matters: items are merged first, then
            // their oldclothing codes are filled, and only then are both codes copied into
            // b_clothingsub, so the barcode merges see final values. Any item with a blank
            // oldclothing gets styleid + colorid + the trimmed size_help alias of its size in the
            // style's group when that alias is set, otherwise its own clothingid; items whose size
            // is not in the group get clothingid from the plain UPDATE. rptsize_id is then copied
            // from the group membership.
            StringBuilder sb = new StringBuilder();
            // Every pairing of a style colour and a style size whose states are not 0 is merged
            // into b_clothing, keyed by style, colour and size. clothingid concatenates the codes:
            // style S01, colour 02 and size M give "S0102M". New items copy j_price into pj_price
            // and x_price into px_price and start with a NULL oldclothing; existing items get
            // prices and codes refreshed but keep their id and oldclothing. No row is deleted
            // here, so items for pairings removed since remain unless a delete method clears them.
            sb.AppendLine(@"MERGE dbo.b_clothing AS aa
using
(
	SELECT LOWER(dbo.func_newid()) AS id,c.id AS style_id,
		a.color_id,b.size_id,
		c.j_cost,c.j_price,c.x_price,
		c.styleid+d.colorid+e.sizeid AS clothingid,
        c.styleid,d.colorid,e.sizeid,
        c.styleid+d.colorid+e.sizeid AS oldclothing
	FROM dbo.b_stylesubc a,dbo.b_stylesubs b,
		dbo.b_style c,dbo.b_color d,dbo.b_size e
	WHERE a.style_id=b.style_id 
		AND a.style_id=c.id 
        AND c.id=@id
		AND a.color_id=d.id AND b.size_id=e.id
		AND a.states<>0 AND b.states<>0
) AS bb ON aa.style_id=bb.style_id AND aa.color_id=bb.color_id AND aa.size_id=bb.size_id	
WHEN 
NOT MATCHED THEN INSERT(id,style_id,color_id,size_id,j_cost,j_price,x_price,pj_price,px_price,clothingid,styleid,colorid,sizeid,oldclothing,cr_date)
	VALUES(bb.id,bb.style_id,bb.color_id,bb.size_id,bb.j_cost,bb.j_price,bb.x_price,bb.j_price,bb.x_price,bb.clothingid,
        bb.styleid,bb.colorid,bb.sizeid,NULL,getdate())
WHEN MATCHED THEN UPDATE 
SET aa.j_cost=bb.j_cost,
	aa.j_price=bb.j_price,
	aa.x_price=bb.x_price,
	aa.pj_price=bb.j_price,
	aa.px_price=bb.x_price,
	aa.clothingid=bb.clothingid,        
    aa.styleid=bb.styleid,
    aa.colorid=bb.colorid,
    aa.sizeid=bb.sizeid,
    aa.update_date = getdate();

--生成商家条码
--商家条码=款式编码+颜色+尺码组尺码别名
UPDATE a
SET a.oldclothing = case when isnull(c.size_help,'')='' then a.clothingid else a.styleid+a.colorid+ + RTRIM(LTRIM(c.size_help)) end
FROM dbo.b_clothing a,dbo.b_style b,dbo.b_sizegroups c
WHERE a.style_id = b.id AND b.rptsizegrp_id=c.code AND a.size_id = c.size_id
    and isnull(a.oldclothing,'')=''
    AND b.id=@id;

UPDATE dbo.b_clothing SET oldclothing = clothingid
WHERE style_id=@id AND isnull(oldclothing,'')='';

--生成报表尺码组尺码
UPDATE a SET a.rptsize_id=c.rptsize_id
FROM dbo.b_clothing a,dbo.b_style b,dbo.b_sizegroups c
WHERE a.style_id = b.id AND b.rptsizegrp_id=c.code AND a.size_id = c.size_id
AND b.id=@id;");
            // Each item gets a b_clothingsub row with tmid = clothingid and state 0, added only
            // when no row with that tmid exists, and code pointing at the b_clothing id. The
            // second merge does the same for oldclothing; where oldclothing equals clothingid the
            // first merge already inserted that tmid, so no second row appears. Existing barcode
            // rows are never updated.
            sb.AppendLine(@"MERGE dbo.b_clothingsub AS aa
USING
(
	SELECT a.id AS code,
		b.styleid+c.colorid+d.sizeid AS clothingid,
		b.styleid,c.colorid,d.sizeid
	FROM b_clothing a,dbo.b_style b,dbo.b_color c,dbo.b_size d
	WHERE a.style_id=b.id
		AND b.id = @id 
		AND a.color_id=c.id 
		AND a.size_id=d.id
	) AS bb  ON aa.tmid=bb.clothingid
WHEN NOT MATCHED
THEN INSERT(id,code,clothingid,styleid,colorid,sizeid,states,tmid)
VALUES(dbo.func_newid(),bb.code,bb.clothingid,bb.styleid,bb.colorid,bb.sizeid,0,bb.clothingid);

--生成oldclothing到条码表
MERGE dbo.b_clothingsub AS aa
USING
(
	SELECT a.id AS code,
		a.oldclothing AS clothingid,
		b.styleid,c.colorid,d.sizeid
	FROM b_clothing a,dbo.b_style b,dbo.b_color c,dbo.b_size d
	WHERE a.style_id=b.id
		AND b.id = @id 
		AND a.color_id=c.id 
		AND a.size_id=d.id
        AND isnull(oldclothing,'')<>''
	) AS bb  ON aa.tmid=bb.clothingid
WHEN NOT MATCHED
THEN INSERT(id,code,clothingid,styleid,colorid,sizeid,states,tmid)
VALUES(dbo.func_newid(),bb.code,bb.clothingid,bb.styleid,bb.colorid,bb.sizeid,0,bb.clothingid);
");
            // Sets stylecolor on every colour row of the style, enabled or not, to styleid +
            // colorid, so "S01" and "02" give "S0102", and stamps update_date; the source comes
            // from b_stylesubc itself, so only the update branch is needed.
            sb.AppendLine(@"MERGE dbo.b_stylesubc AS aa
USING
(
	SELECT b.id,a.styleid+d.colorid AS stylecolor
	FROM dbo.b_style a,dbo.b_stylesubc b,dbo.b_color d
	WHERE a.id=b.style_id AND b.color_id=d.id
		AND a.id=@id
	) AS bb  ON aa.id=bb.id
WHEN MATCHED
THEN UPDATE SET aa.stylecolor=bb.stylecolor,aa.update_date = getdate();");
            // The whole batch runs in one Execute with p, which must supply @id, the b_style id
            // used by every part.
            db.Execute(sb.ToString(), p);
        }
        /// <summary>
        /// 编辑款式状态
        /// </summary>
        /// <param name="db"></param>
        /// <param name="states"></param>
        /// <param name="update_date"></param>
        /// <param name="style_id"></param>
        /// <param name="update_name"></param>
        public void EditStates(DbBase db, int states, DateTime update_date, string style_id, string update_name)
        {
            // Writes the state with the user and time of the change; the state filter in
            // QueryWholeSaleStylePage uses the values 0, -1 and 1.
            db.Update("b_style", new { states = states, update_date = update_date, update_name = update_name }, new { id = style_id });
        }
        #endregion

        #region  批发商品编号 WeiXin_GoodsCode
        //=========================================款式颜色尺码=================================
        /// <summary>
        /// 验证设置数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        public void CheckLookSubData(DbBase db, object p)
        {
            // p must carry id, code, lookid and name; within one code both lookid and name must be
            // unique among other rows, and lookid is tested first.
            if (db.ExistsSql("select 1 from b_looksub where id<>@id and code=@code and lookid=@lookid", p)) throw new ResultException("资料编号不能重复！");
            if (db.ExistsSql("select 1 from b_looksub where id<>@id and code=@code and name=@name", p)) throw new ResultException("资料名称不能重复！");
        }
        /// <summary>
        /// 验证数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        public void CheckColorData(DbBase db, object p)
        {
            // Only other colours are compared, so editing a colour without changing colorid
            // passes.
            if (db.ExistsSql("select 1 from b_color where id<>@id and colorid = @colorid", p)) throw new ResultException("颜色编号不能重复！");
        }
        /// <summary>
        /// 尺码验证 
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        public void CheckSizeData(DbBase db, object p)
        {
            // Same rule for sizes: sizeid must be unique among other rows.
            if (db.ExistsSql("select 1 from b_size where id<>@id and sizeid = @sizeid", p)) throw new ResultException("尺码编号不能重复！");
        }
        /// <summary>
        /// 通过尺码组代码查找尺码
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray getSizeHelpList(DbBase db, string id, string size_help, string size_id)
        {
            // Returns the other sizes of group @id that already use the same non-blank size_help
            // alias, leaving out size_id itself; an empty result means the alias is free.
            // ApplyStyle builds oldclothing from this alias, so two sizes sharing it in one group
            // would yield the same code for the same colour.
            string sql = @"SELECT * 
FROM dbo.b_sizegroups a
WHERE a.code = @id and a.size_help = @size_help and a.size_id <> @size_id
	AND ISNULL(a.size_help,'') <> ''";
            return db.Query(sql, new { id = id, size_help = size_help, size_id = size_id });
        }
        /// <summary>
        /// 更改尺码资料状态
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="states"></param>
        /// <param name="p"></param>
        public void UpdateSizeGroupStates(DbBase db, object data, int states, object p)
        {
            // states picks the operation: -1 deletes the membership rows matched by p, 1 inserts
            // data, -3 updates the rows matched by p with data; any other value does nothing.
            if (states == -1)
            {
                db.Delete("b_sizegroups", p);
            }
            else if (states == 1)
            {
                db.Insert("b_sizegroups", data);
            }
            else if (states == -3)
            {
                db.Update("b_sizegroups", data, p);
            }
        }
        /// <summary>
        /// 获取尺码资料
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray GetSizeGroupArray(DbFactory db, string id)
        {
            // Only enabled sizes belonging to group id, ordered by showorder and then size code.
            string sql = @"SELECT a.sizeid,a.sizename,a.showorder
FROM b_size a
INNER JOIN dbo.b_sizegroups b ON a.id=b.size_id AND b.code=@id
WHERE a.states=1
ORDER BY a.showorder,a.sizeid";
            return db.Query(sql, new { id = id });
        }
        /// <summary>
        /// 尺码资料
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="id"></param>
        public void EditSizeGroup(DbBase db, object data, string id)
        {
            db.Update("b_sizegroup", data, new { id = id });
        }
        /// <summary>
        /// 新增颜色
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddColor(DbBase db, object data)
        {
            db.Insert("b_color", data);
        }
        /// <summary>
        /// 新增尺码
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddSize(DbBase db, object data)
        {
            db.Insert("b_size", data);
        }
        /// <summary>
        /// 新增资料
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddLookSub(DbBase db, object data)
        {
            db.Insert("b_looksub", data);
        }
        /// <summary>
        /// 获得资料编码
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <param name="filed"></param>
        /// <returns></returns>
        public string GetLookSubCode(DbBase db, string code, string filed)
        {
            // filed is concatenated into the SQL as a column name of b_looksub, not bound as a
            // parameter. Ordering by length first and then by value makes digit codes compare by
            // size: between 9 and 10 plain text order puts 9 first, while the longer 10 wins here.
            // The top value within the code goes to ReturnMaxCode.
            DbObject obj = db.QueryItem(@"
SELECT TOP 1 a." + filed + @"
FROM dbo.b_looksub AS a
WHERE code = @code
ORDER BY LEN(a." + filed + @") DESC,a." + filed + @" DESC", new { code = code });
            return ReturnMaxCode(obj.GetString(filed));
        }
        /// <summary>
        /// 获得颜色编码
        /// </summary>
        /// <param name="db"></param>
        /// <param name="filed"></param>
        /// <returns></returns>
        public string GetColorCode(DbBase db, string filed)
        {
            // Same length-then-value maximum over all of b_color, with no code filter; the empty
            // anonymous object binds no parameters.
            DbObject obj = db.QueryItem(@"
SELECT TOP 1 a." + filed + @"
FROM dbo.b_color AS a
ORDER BY LEN(a." + filed + @") DESC,a." + filed + @" DESC", new { });
            return ReturnMaxCode(obj.GetString(filed));
        }
        /// <summary>
        /// 获得尺码编码
        /// </summary>
        /// <param name="db"></param>
        /// <param name="filed"></param>
        /// <returns></returns>
        public string GetSizeCode(DbBase db, string filed)
        {
            // Same maximum over all of b_size, in the named column.
            DbObject obj = db.QueryItem(@"
SELECT TOP 1 a." + filed + @"
FROM dbo.b_size AS a
ORDER BY LEN(a." + filed + @") DESC,a." + filed + @" DESC", new { });
            return ReturnMaxCode(obj.GetString(filed));
        }
        /// <summary>
        /// Produces the code that follows data_value. Blank or whitespace input gives "001". An
        /// all-digit value is incremented and left-padded with zeros to its old length: "0099"
        /// gives "0100", and "999" gives "1000" because padding never shortens.
        /// </summary>
        private string ReturnMaxCode(string data_value)
        {
            string code = "";
            if (!string.IsNullOrWhiteSpace(data_value))
            {
                string str = data_value;
                int len = str.Length;
                if (len > 0)
                {
                    if (System.Text.RegularExpressions.Regex.IsMatch(str, @"^[+-]?\d*$"))//检查类型是不是int
                    {
                        code = (Convert.ToInt32(str) + 1).ToString().PadLeft(len, '0');
                    }
                    else
                    {
                        // For a value that is not all digits, suffixes are tried from the whole
                        // string down to one character, and the first all-digit one is incremented
                        // and joined back to its prefix: for "A09", "A09" fails, "09" matches,
                        // becomes 10, and the result is "A10".
                        bool IK = true;
                        for (int k = len; k > 0; k--)
                        {
                            string testStr1 = str.Substring(0, str.Length - k);
                            string testStr = str.Substring(str.Length - k, k);
                            if (System.Text.RegularExpressions.Regex.IsMatch(testStr, @"^[+-]?\d*$"))
                            {
                                code = testStr1 + (Convert.ToInt32(testStr) + 1).ToString();
                                code = code.ToString().PadLeft(2, '0');
                                IK = false;
                                break;
                            }
                        }
                        // No digit suffix at all, as in "AB": "01" is appended, giving "AB01".
                        if (IK)
                        {
                            code = str + "1".ToString().PadLeft(2, '0');
                        }
                    }
                }
                else
                {
                    code = "001";
                }
            }
            else
            {
                code = "001";
            }
            return code;
        }
        #endregion

        #region 批发款式颜色 WeiXin_StyleColors
        //=========================================批发款式颜色==================================
        /// <summary>
        /// 检查款式颜色是否存在
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_id"></param>
        /// <param name="color_id"></param>
        /// <returns></returns>
        public bool ExistsColor(DbBase db, string style_id, string color_id)
        {
            // Tests existence regardless of state, so a disabled colour row still counts.
            return db.ExistsSql("SELECT TOP 1 1 FROM dbo.b_stylesubc AS a WHERE a.style_id = @style_id AND a.color_id = @color_id", new { style_id = style_id, color_id = color_id });
        }
        /// <summary>
        /// 添加款式颜色
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        public void AddStyleColor(DbBase db, object p)
        {
            db.Insert("b_stylesubc", p);
        }
        /// <summary>
        /// 在款式颜色表删除颜色
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_id"></param>
        /// <param name="color_id"></param>
        public void DeleteStyleColor(DbBase db, string style_id, string color_id)
        {
            // Removes the colour from the style together with its generated items; barcode rows go
            // first because they are found through the b_clothing ids that the last statement
            // deletes.
            string sql = @"
DELETE FROM dbo.b_stylesubc WHERE style_id = @style_id AND color_id = @color_id;
DELETE FROM dbo.b_clothingsub WHERE code IN (SELECT id FROM dbo.b_clothing WHERE style_id = @style_id AND color_id = @color_id);
DELETE FROM dbo.b_clothing WHERE style_id = @style_id AND color_id = @color_id;";
            db.Execute(sql, new { style_id = style_id, color_id = color_id });
        }
        /// <summary>
        /// 检查款式颜色有没有可以被取消的尺码
        /// </summary>
        /// <param name="db"></param>
        /// <param name="where"></param>
        public void CheckStyleColorStates(DbBase db, object where)
        {
            db.Execute("exec proc_check_stylestates @style_id,@color_id,@size_id,@is_style;", where);
        }
        /// <summary>
        /// 编辑款式颜色
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        public void EditStyleColor(DbBase db, object p1, object p2)
        {
            // p1 holds the values to write and p2 the match condition on b_stylesubc.
            db.Update("b_stylesubc", p1, p2);
        }
        /// <summary>
        /// 检查款式尺码是否存在
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_id"></param>
        /// <param name="size_id"></param>
        /// <returns></returns>
        public bool ExistsSize(DbBase db, string style_id, string size_id)
        {
            // Tests existence regardless of state, so a disabled size row still counts.
            return db.ExistsSql("SELECT TOP 1 1 FROM dbo.b_stylesubs AS a WHERE a.style_id = @style_id AND a.size_id = @size_id", new { style_id = style_id, size_id = size_id });
        }
        /// <summary>
        /// 添加款式尺码
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        public void AddStyleSize(DbBase db, object p)
        {
            db.Insert("b_stylesubs", p);
        }
        /// <summary>
        /// 在款式尺码表删除尺码
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_id"></param>
        /// <param name="size_id"></param>
        public void DeleteStyleSize(DbBase db, string style_id, string size_id)
        {
            // Same order as DeleteStyleColor: size row, then barcodes found through the items,
            // then the items themselves.
            string sql = @"
DELETE FROM dbo.b_stylesubs WHERE style_id = @style_id AND size_id = @size_id;
DELETE FROM dbo.b_clothingsub WHERE code IN (SELECT id FROM dbo.b_clothing WHERE style_id = @style_id AND size_id = @size_id);
DELETE FROM dbo.b_clothing WHERE style_id = @style_id AND size_id = @size_id;";
            db.Execute(sql, new { style_id = style_id, size_id = size_id });
        }
        /// <summary>
        /// 检查款式颜色有没有可以被取消的尺码
        /// </summary>
        /// <param name="db"></param>
        /// <param name="where"></param>
        public void CheckStyleSizeStates(DbBase db, object where)
        {
            db.Execute("exec proc_check_stylestates @style_id,@color_id,@size_id,@is_style;", where);
        }
        /// <summary>
        /// 编辑款式
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        public void EditStyleSize(DbBase db, object p1, object p2)
        {
            // p1 holds the values to write and p2 the match condition on b_stylesubs.
            db.Update("b_stylesubs", p1, p2);
        }
        #endregion

        #region 微商批发款式复制
        /// <summary>
        /// 删除款式
        /// </summary>
        /// <param name="db"></param>
        /// <param name="where"></param>
        public void delStyle(DbBase db, object where)
        {
            //执行一系列的删除操作
            string sql =
                @"DELETE FROM dbo.b_stylesubc WHERE style_id=@style_id;
                DELETE FROM b_stylesubs WHERE style_id=@style_id;
                DELETE FROM dbo.b_clothingsub WHERE code IN(SELECT id FROM dbo.b_clothing WHERE style_id=@style_id);
                DELETE FROM dbo.b_clothing WHERE style_id=@style_id;
                DELETE FROM b_styleattr WHERE style_id = @style_id;
                DELETE FROM b_style_sellprice WHERE style_id = @style_id;
                DELETE FROM dbo.b_styleimage WHERE style_id=@style_id;
                DELETE FROM dbo.b_style_tmlabel WHERE style_id = @style_id;
                DELETE FROM b_style WHERE id = @style_id;";
            // where must supply style_id. Child rows are deleted first, barcodes before items
            // since they are found through b_clothing ids, and the b_style row last.
            db.Execute(sql, where);
        }
        /// <summary>
        /// 微商批发款式复制
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_id"></param>
        /// <param name="new_style_id"></param>
        /// <param name="new_styleid"></param>
        /// <param name="username"></param>
        /// <param name="cr_date"></param>
        public void CopyWholeSaleStyleInfo(DbBase db, string style_id, string new_style_id, string new_styleid,
            string username, DateTime cr_date)
        {
            // Copies the style row under new_style_id and new_styleid with states reset to 0 and
            // the caller's name and time as creator; every other listed column comes from the
            // source. helpid becomes the new code when P1002119 is false, matching the uniqueness
            // rule CheckData applies in that case, and is copied unchanged otherwise.
            db.Execute(@"
INSERT INTO dbo.b_style
(
	id, states, styleid, s_name, helpid, brand_id, st_brand, st_year, st_month, st_dl, st_xl, st_cloth, st_xz, st_type,
	st_sex, st_pitch, st_patern, st_bd, st_selltype, st_form, st_stylist, st_price, j_price, x_price, pj_price, px_price,
	j_cost, h_cost, unit, comment, cr_name, cr_date, style_label, sizegroup_id,
	rptsizegrp_id, st_material, st_style, st_template, st_collar, st_element, st_colour, st_clothlen, st_outside,
	st_thickness, st_dh_month, st_dh_type, st_dh_date, st_attribute, st_color_system, st_color_block, st_buyer,
	supplier_id, st_wl, st_ec1, st_ec2, st_ec3, st_ages, st_mbtype, st_sell_label, oldstyleid, st_produces, st_no_back,
	st_weight, by_sync, by_notbi_sync, st_htdate, ec_next_set, stock_share_flag, k_price, shut_py,
	st_deser, st_supplier1, st_supplier2, st_supplier3, st_supplier4, st_sup_stycode, st_sup_styprice, st_sup_stydis,
	st_sup_stycard, st_sup_s_name, st_sup_f_name, st_sup_address, st_no_xpf, youzan_state, youzan_cr_date,
	youzan_edit_date, rec_brand_id, jy_price, hs_cost, limit_nums
)
SELECT @new_style_id AS id, 0 AS states, @new_styleid AS styleid, s_name, 
    " + (!SystemParamsHelper.GetParams().GetBoolean("P1002119") ? "@new_styleid" : "a.helpid") + @" AS helpid, 
    brand_id, st_brand, st_year, st_month, st_dl, st_xl, st_cloth, st_xz, st_type,
	st_sex, st_pitch, st_patern, st_bd, st_selltype, st_form, st_stylist, st_price, j_price, x_price, pj_price, px_price,
	j_cost, h_cost, unit, comment, @username AS cr_name, @cr_date AS cr_date, style_label, sizegroup_id,
	rptsizegrp_id, st_material, st_style, st_template, st_collar, st_element, st_colour, st_clothlen, st_outside,
	st_thickness, st_dh_month, st_dh_type, st_dh_date, st_attribute, st_color_system, st_color_block, st_buyer,
	supplier_id, st_wl, st_ec1, st_ec2, st_ec3, st_ages, st_mbtype, st_sell_label, oldstyleid, st_produces, st_no_back,
	st_weight, by_sync, by_notbi_sync, st_htdate, ec_next_set, stock_share_flag, k_price, shut_py,
	st_deser, st_supplier1, st_supplier2, st_supplier3, st_supplier4, st_sup_stycode, st_sup_styprice, st_sup_stydis,
	st_sup_stycard, st_sup_s_name, st_sup_f_name, st_sup_address, st_no_xpf, youzan_state, youzan_cr_date,
	youzan_edit_date, rec_brand_id, jy_price, hs_cost, limit_nums
FROM dbo.b_style AS a
WHERE a.id = @style_id", new
            {
                style_id = style_id,
                new_style_id = new_style_id,
                new_styleid = new_styleid,
                username = username,
                cr_date = cr_date
            });

            // Colour rows get fresh ids from dbo.func_id, keep their state, image and other
            // fields, and have stylecolor rebuilt from the new code, so new code "S02" with colour
            // "02" gives "S0202".
            db.Execute(@"
INSERT INTO dbo.b_stylesubc(id, states, style_id, color_id, stylecolor, image_url, cr_name, cr_date, comment, dj_states, cz_color_id)
SELECT dbo.func_id() AS id,a.states,@new_style_id AS style_id, a.color_id, @new_styleid + b.colorid AS stylecolor, a.image_url, @username AS cr_name, @cr_date AS cr_date, a.comment, a.dj_states, a.cz_color_id
FROM dbo.b_stylesubc AS a
INNER JOIN dbo.b_color AS b ON a.color_id = b.id
WHERE a.style_id = @style_id", new
            {
                style_id = style_id,
                new_style_id = new_style_id,
                new_styleid = new_styleid,
                username = username,
                cr_date = cr_date
            });

            // Size rows are copied the same way, with fresh ids and their states kept.
            db.Execute(@"
INSERT INTO dbo.b_stylesubs(id, states, style_id, size_id, comment, cr_name, cr_date)
SELECT dbo.func_id() AS id,a.states,@new_style_id AS style_id, a.size_id, a.comment, @username AS cr_name, @cr_date AS cr_date
FROM dbo.b_stylesubs AS a
WHERE a.style_id = @style_id", new
            {
                style_id = style_id,
                new_style_id = new_style_id,
                username = username,
                cr_date = cr_date
            });

            // Label settings are copied when the source has a b_style_tmlabel row. Items,
            // barcodes, images and extension data are not copied here, so the new style has no
            // b_clothing rows until ApplyStyle runs for it.
            db.Execute(@"
INSERT INTO dbo.b_style_tmlabel
(
	style_id, label_1, label_2, label_3, label_4, label_5, label_6, label_7, label_8, label_9, label_10, label_11,
	label_12, label_13, label_14, label_15, label_16, label_17, label_18, label_19, label_20, label_21, label_22,
	label_23, label_24, label_25, label_26, label_27, label_28, label_29, label_30, label_31, label_32, label_33,
	label_34, label_35, label_36, label_37, label_38, label_39, label_40, label_41, label_42, label_43, label_44,
	label_45, label_46, label_47, label_48, label_49, label_50, cr_name, cr_date,
    sizegroup_id, wach_id_1, wach_id_2, wach_id_3, wach_id_4, wach_id_5, wach_id_6, wach_id_7, wach_id_8
)
SELECT @new_style_id AS style_id, label_1, label_2, label_3, label_4, label_5, label_6, label_7, label_8, label_9, label_10, label_11,
	label_12, label_13, label_14, label_15, label_16, label_17, label_18, label_19, label_20, label_21, label_22,
	label_23, label_24, label_25, label_26, label_27, label_28, label_29, label_30, label_31, label_32, label_33,
	label_34, label_35, label_36, label_37, label_38, label_39, label_40, label_41, label_42, label_43, label_44,
	label_45, label_46, label_47, label_48, label_49, label_50, @username AS cr_name, @cr_date AS cr_date,
    sizegroup_id, wach_id_1, wach_id_2, wach_id_3, wach_id_4, wach_id_5, wach_id_6, wach_id_7, wach_id_8
FROM dbo.b_style_tmlabel AS a
WHERE a.style_id = @style_id", new
            {
                style_id = style_id,
                new_style_id = new_style_id,
                username = username,
                cr_date = cr_date
            });
        }
        #endregion
    }
}
