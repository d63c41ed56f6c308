/*
 * Reads and writes order tables through the DbBase passed to each method. The read queries fill
 * year and month pickers, page through active styles that have images, and load a style's colours,
 * sizes and details, plus the current user's latest unconfirmed header. Rows are inserted into the
 * header (u_indent), style-line (u_indentstyle) and detail (u_indentsub) tables. After detail rows
 * change, updatesummany and updatstysummany re-aggregate u_indentsub through GetSummany and
 * GetStySummany and write the totals back, so they belong after the inserts or deletes they
 * summarise.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Indent.DataAccess
{
    /// <summary>
    /// Holds no fields; each method works only through its DbBase argument.
    /// </summary>
    public class DAIndentChart
    {
        /// <summary>
        /// 发单-年下拉框查询
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DataTable GetYear(DbBase db)
        {
            // ISNULL(st_year,0)<>0 drops both NULL and zero years, and GROUP BY yields one row per
            // distinct year in ascending order.
            return db.QueryTable(@"SELECT st_year FROM dbo.b_style
WHERE ISNULL(st_year,0)<>0 
GROUP BY st_year
ORDER BY st_year", new { });
        }
        /// <summary>
        /// 发单-年月下拉框查询
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DataTable GetMonth(DbBase db)
        {
            // Returns one row per distinct year/month pair, sorted by year and then month, so the
            // caller can nest months under their year.
            return db.QueryTable(@"SELECT st_year,st_month FROM dbo.b_style
WHERE ISNULL(st_year,0)<>0 
GROUP BY st_year,st_month
ORDER BY st_year,st_month;", new { });
        }
        /// <summary>
        /// 发单-图片的查询
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DbArray getImage(DbBase db,string id)
        {
            // Matches on the styleid column rather than the id key, and returns every row that
            // matches.
            string sql = "SELECT image_url FROM dbo.b_style WHERE styleid=@id";
            return db.Query(sql, new { id });
        }
        /// <summary>
        /// 发单-分页查询
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="mo"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public DbPageTable pageQuery1(DbBase db,DbPageTable pt,CloudParamEntity p,string mo,int type,string st,string styleid)
        {
            // The WHERE clause is picked in order: a non-empty styleid wins over type and mo. With
            // type 0, mo is a year, or the literal 全部款式 for no year filter. With any other type,
            // st is the year and mo the month. For example, an empty styleid, type 0 and mo 全部款式
            // lists all active styles that have an image.
            StringBuilder buidler = new StringBuilder();
            //表头查询
            if (string.IsNullOrEmpty(styleid))
            {
                if (type == 0)
                {
                    if (mo == "全部款式")
                    {
                        // Every branch keeps only rows with states>0 and a non-empty image_url,
                        // and numbers them by styleid into xuhao.
                        buidler.AppendLine(@"SELECT row_number() over(order by styleid) as xuhao,image_url,
                    styleid,id as style_id 
                    FROM dbo.b_style where states>0 AND image_url IS NOT NULL AND image_url<>''");
                    }
                    else
                    {
                        buidler.AppendLine(@"SELECT row_number() over(order by styleid) as xuhao,image_url,
                    styleid,id as style_id 
                    FROM dbo.b_style where states>0 AND st_year=@mo AND image_url IS NOT NULL AND image_url<>''");
                    }
                }
                else
                {
                    buidler.AppendLine(@"SELECT row_number() over(order by styleid) as xuhao,image_url,styleid,id as style_id  
            FROM dbo.b_style where states>0 AND st_year=@st AND st_month=@mo AND image_url IS NOT NULL AND image_url<>''");
                }
            }
            else
            {
                buidler.AppendLine(@"SELECT row_number() over(order by styleid) as xuhao,image_url,
                    styleid,id as style_id 
                    FROM dbo.b_style where states>0 AND image_url IS NOT NULL AND image_url<>'' AND styleid=@styleid ");
            }

            // PageQuery pages on xuhao, which row_number makes unique within the generated result.
            pt.Sql = buidler.ToString();
            pt.PrimaryKey = "xuhao";
            // All three values are always bound; each SQL branch uses only the ones it names.
            return db.PageQuery(pt, new { mo, st, styleid });
        }
        /// <summary>
        /// 发单-查询款式的颜色
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id">id款式表中的id</param>
        /// <returns></returns>
        public DataTable GetColor(DbBase db,string id)
        {
            // Lists the colours linked to the style with states=1. showorder is renumbered 1..n by
            // colorid here, not read from a table.
            return db.QueryTable(@"SELECT a.color_id,b.colorid,b.colorname,
    ROW_NUMBER()OVER(ORDER BY b.colorid) AS showorder
FROM dbo.b_stylesubc a,dbo.b_color b
WHERE a.color_id=b.id and a.style_id=@id and a.states=1", new { id });
        }
        /// <summary>
        /// 发单-查询款式的尺码
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id">id款式表中的id</param>
        /// <returns></returns>
        public DataTable GetSize(DbBase db, string id)
        {
            // The same pattern for sizes, capped at 30 rows; showorder is numbered by the size's
            // stored showorder and then by sizeid.
            return db.QueryTable(@"SELECT TOP 30 a.size_id,b.sizeid,b.sizename,
	ROW_NUMBER()OVER(ORDER BY b.showorder,b.sizeid) AS showorder
FROM dbo.b_stylesubs a,dbo.b_size b
WHERE a.size_id=b.id and a.style_id=@id and a.states=1;", new { id });
        }
        /// <summary>
        /// 发单-查询单张表头的数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id">id表b_style中的id</param>
        /// <returns></returns>
        public DbArray GetStyleData(DbBase db ,CloudParamEntity p,string id)
        {
            // Both colour and size joins are LEFT JOINs, so a style with 3 colours and 4 sizes
            // gives 12 rows, each carrying every b_style column. A style with neither still gives
            // one row with NULL colour and size. colorid and sizeid come back as code(name) text,
            // and the brand name comes only from b_looksub rows with code 1000.
            return db.Query(@"SELECT c.colorid + '('+c.colorname+')' AS colorid,
                              e.sizeid + '('+e.sizename+')' AS sizeid,l.name as brandid,a.* 
                              FROM dbo.b_style a
                              LEFT JOIN dbo.b_stylesubc b ON a.id=b.style_id
                              LEFT JOIN dbo.b_color c ON b.color_id=c.id
                              LEFT JOIN dbo.b_stylesubs d ON a.id=d.style_id
                              LEFT JOIN dbo.b_size e ON d.size_id=e.id
                              LEFT JOIN dbo.b_looksub l ON a.brand_id=l.id AND l.code=1000 WHERE a.id=@id", new { id });
        }
        /// <summary>
        /// 发单-查询发单主档中最后一条数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbObject GetIndentData(DbBase db ,CloudParamEntity p)
        {
            // Picks the newest header by cr_date for the current user where d_type=1 and chk_sure
            // is NULL or below 1.
            return db.QueryItem(@"SELECT TOP 1 id,code,znums FROM u_indent WHERE d_type=1 AND ISNULL(chk_sure,0)<1 AND cr_user=@userid 
            ORDER BY cr_date DESC", new { userid = p.UserId });
        }
        /// <summary>
        /// 发单-查询发单款式中最后一条数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <param name="id">发单主档的code</param>
        /// <param name="style_id">款式表的id</param>
        /// <returns></returns>
        public DbObject GetIndentStyleData(DbBase db, CloudParamEntity p,string id,string style_id)
        {
            // Finds the style line by the header's code and the style id.
            return db.QueryItem(@"SELECT * FROM u_indentstyle WHERE code=@id and style_id=@style_id", new { id, style_id });
        }

        public DbObject GetDepotData(DbBase db,CloudParamEntity p,string id)
        {
            // Looks the depot up by its id key; GetSetDepotData below matches helpid instead.
            return db.QueryItem("SELECT * FROM dbo.b_depot WHERE id=@id", new { id });
        }

        /// <summary>
        /// 店铺设置id获取数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject GetSetDepotData(DbBase db, CloudParamEntity p, string id)
        {
            return db.QueryItem("SELECT * FROM dbo.b_depot WHERE helpid=@id", new { id });
        }

        /// <summary>
        /// 发单-发单主档添加
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void add(DbBase db,object data)
        {          
            // Inserts the caller's object as a u_indent row; the total columns are written
            // afterwards by updatesummany.
            db.Insert("u_indent", data);
        }

        /// <summary>
        /// 发单-发单款式添加
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void addsty(DbBase db, object data)
        {
            db.Insert("u_indentstyle",data);
        }

        /// <summary>
        /// 发单-发单明细添加
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void addsub(DbBase db, object data)
        {
            db.Insert("u_indentsub", data);
        }

        /// <summary>
        /// 发单-发单主档添加或者修改后的汇总
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        public void updatesummany(DbBase db, string code)
        {
            // An aggregate without GROUP BY always returns exactly one row, so Rows[0] exists. If
            // there are no detail rows, every sum is NULL and NULLs get written.
            DataTable dt=GetSummany(db, code);
            var sets = new
            {
                znums = dt.Rows[0]["znums"],
                spsums = dt.Rows[0]["spsums"],
                jcsums = dt.Rows[0]["jcsums"],
                xpsums = dt.Rows[0]["xpsums"],
                jpsums=dt.Rows[0]["jpsums"]
            };
            // u_indentsub.code holds the header id, so the same value selects the header row by
            // id.
            db.Update("u_indent", sets, new { id = code });
        }

        /// <summary>
        /// 发单-发单款式添加或者修改后的汇总
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        public void updatstysummany(DbBase db, string code,string id)
        {
            // Only the quantity total is copied to the style line, although GetStySummany also
            // returns price totals.
            DataTable dt = GetStySummany(db, code,id);
            var sets = new
            {
                znums= dt.Rows[0]["znums"]
            };
            // The style line is keyed by header code plus its own id, which is the value
            // u_indentsub stores in style_code.
            db.Update("u_indentstyle", sets, new { code, id });
        }

        /// <summary>
        /// 发单-发单主档汇总
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public DataTable GetSummany(DbBase db, string code)
        {
            // Each total is quantity times one price. For example, detail rows (nums 2, s_price
            // 100) and (nums 3, s_price 50) give znums 5 and spsums 350.
            return db.QueryTable(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_indentsub where code=@code", new { code });
        }

        /// <summary>
        /// 发单-发单款式汇总
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public DataTable GetStySummany(DbBase db, string code,string style_code)
        {
            return db.QueryTable(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_indentsub where code=@code and style_code=@style_code", new { code, style_code });
        }

        /// <summary>
        /// 删除款式数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="style_code"></param>
        public void delstylesub(DbBase db, string id,string style_code)
        {
            // Detail rows go first, then the style line; both are matched by header code, and the
            // style line by id = style_code.
            db.Delete("u_indentsub", new { code = id, style_code });
            db.Delete("u_indentstyle", new { code = id, id = style_code });
        }

        /// <summary>
        /// 取得定单款式信息
        /// </summary>
        /// <param name="style_id"></param>
        /// <returns></returns>
        public DbArray GetStyle(DbBase db,string style_id)
        {
            
            // Matches the id key but still returns an array through Query.
            return db.Query(@"SELECT * FROM dbo.b_style WHERE id=@style_id", new { style_id });
        }

        /// <summary>
        /// 取得定单款式信息
        /// </summary>
        /// <param name="id">主档的id</param>
        /// <returns></returns>
        public DbObject GetIdentStyle(DbBase db,string id,string style_id)
        {

            // Same lookup as GetIndentStyleData, with the dbo schema written out.
            return db.QueryItem(@"SELECT * FROM dbo.u_indentstyle WHERE code=@id and style_id=@style_id", new { id, style_id });
        }

        /// <summary>
        /// 根据款式，颜色和尺码设置发单明细参数
        /// </summary>
        /// <param name="style_id"></param>
        /// <returns></returns>
        public DbObject querylabSub(DbBase db,string style_id,string color_id,string sizeid)
        {
            // Resolves a style/colour/size combination to a b_clothing row and returns its id and
            // cost and price fields for building detail lines. Size is matched on sizeid, not
            // size_id.
            return db.Single(@"SELECT a.id AS clothing_id,a.j_cost,a.j_price,a.x_price FROM dbo.b_clothing a
WHERE a.style_id=@style_id AND a.color_id = @color_id AND a.sizeid = @sizeid", new { style_id, color_id, sizeid });
        }

        /// <summary>
        /// Overload chosen by argument count: for one header code, lists each ordered SKU of the
        /// style with its colour, size and quantity (snum), numbered by size showorder.
        /// </summary>
        public DataTable GetColor(DbBase db, string style_id,string code)
        {
            return db.QueryTable(@"SELECT c.color_id,e.colorid,e.colorname,d.sizeid,d.sizename,a.nums AS snum
,ROW_NUMBER()OVER(ORDER BY d.showorder,d.sizeid) AS showorder
FROM  u_indentsub a,dbo.b_clothing c,dbo.b_size d,dbo.b_color e
WHERE c.style_id=@style_id  AND a.code=@code
AND a.clothing_id=c.id AND c.size_id=d.id  AND c.color_id=e.id", new { style_id, code });
        }

    }
}
