/*
 * Data access for regional presale activities: a header table u_presell, a depot list u_preselldpt
 * and a clothing list u_presellsub, whose code column holds the header id. Header writes go
 * through the generic Insert, Update and Delete calls of DbBase. Child rows are added and removed
 * either in bulk, through permission temp tables built by SqlBuilderEntity, or one at a time by
 * row id. UpdateSetData copies a confirmed activity into the per-depot working table s_preselldpt,
 * DeleteSetData removes it again by header id, and QueryAdvanceRetail reads that table back joined
 * to depot and clothing names.
 */
namespace BRARINO.Depot.DataAccess
{
    using System.Data.Common;
    using System.Text;

    using Cloud.Public;
    using Cloud.Public.Entity;

    /// <summary>
    /// 描述：各地预售活动 DA层
    /// </summary>
    public class DAAdvanceRetailActivity
    {
        #region 主体操作方法
        /// <summary>
        /// 各地预售主体查询
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbPageTable QueryMain(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            #region 动态sql

            // Builds the paged header query; each filter present in p appends one AND clause to
            // the always-true base condition.
            StringBuilder strSql = new StringBuilder();
            strSql.AppendLine("SELECT * FROM u_presell AS a WHERE 1 = 1");
            // 促销方式选择
            if (p.CheckParameter("filter_custom1"))
            {
                // Maps '0' and '1' to the stored selltype labels; any other value makes the CASE
                // return NULL, so the comparison matches no rows.
                strSql.AppendLine("AND a.selltype = (CASE WHEN @filter_custom1 = '0' THEN '活动预售' WHEN @filter_custom1 = '1' THEN '定制预售' END)");
            }
            // 查询人员
            if (p.CheckParameter("filter_cr_user"))
            {
                // The check is on filter_cr_user, but the value bound to @filter_username is
                // p.UserName, so the rows are limited to those created by the calling user.
                strSql.AppendLine("and a.cr_name = @filter_username");
            }
            // 加入状态过滤
            if (p.CheckParameter("filter_states"))
            {
                strSql.AppendLine(@"AND a.states = @filter_states");
            }
            // 日期过滤
            if (p.CheckParameter("filter_date"))
            {
                // filter_date picks the column that the begin and end dates apply to: 0 is
                // cr_date, 1 is chk_date, 2 is sure_date. Any other value adds no date clause.
                if (p.Get("filter_date").Value == "0")
                {
                    strSql.AppendLine(@"AND a.cr_date BETWEEN @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    strSql.AppendLine(@"AND a.chk_date BETWEEN @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    strSql.AppendLine(@"AND a.sure_date BETWEEN @filter_begdate and @filter_enddate");
                }
            }
            // 像查过滤
            if (p.CheckParameter("filter_search_text"))
            {
                // The text is matched as a substring of code, bill or comment. It is bound as a
                // parameter and concatenated with the wildcards in SQL.
                strSql.AppendLine(@"
AND (a.code like '%'+@filter_search_text+'%' 
OR a.bill like '%'+@filter_search_text+'%'
OR a.comment like '%'+@filter_search_text+'%'
)");
            }
            pt.Sql = strSql.ToString();
            // Holds an ordering expression, newest sure_date first and then code, and not a single
            // key column.
            pt.PrimaryKey = "sure_date desc,code";

            #endregion

            // Every parameter is supplied whether or not its clause was appended; filter_states is
            // converted to an integer here.
            var prame = new
            {
                filter_custom1 = p.Get("filter_custom1").Value,
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                filter_username = p.UserName
            };

            var returnPageTable = db.PageQuery(pt, prame);

            return returnPageTable;
        }

        /// <summary>
        /// 各地预售主体添加
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void Add(DbBase db, object data)
        {
            // The caller's data object supplies the u_presell column values.
            db.Insert("u_presell", data);
        }

        /// <summary>
        /// 各地预售主体修改
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="id"></param>
        public void Edit(DbBase db, object data,string id)
        {
            // Updates only the u_presell row whose id equals the given id.
            db.Update("u_presell", data, new { id = id });
        }

        /// <summary>
        /// 各地预售款式信息修改
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="id"></param>
        public void EditStySub(DbBase db, object data, string id)
        {
            // Edits one clothing line of an activity, selected by its own row id rather than by
            // the activity code.
            db.Update("u_presellsub", data, new { id = id });
        }

        /// <summary>
        /// 各地预售款式信息修改(批量)
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="where"></param>
        public void BatchEditStySub(DbBase db, object data,object where)
        {
            // The caller supplies the match condition, so a single call can update every clothing
            // line that matches it, for example all lines of one code.
            db.Update("u_presellsub", data, where);
        }

        /// <summary>
        /// 各地预售门店信息查询
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        public DbArray QueryActDepotInfo(DbBase db,CloudParamEntity p)
        {
            #region 动态sql

            // Lists the depots attached to one activity; the code parameter is the header id that
            // AddDepotSub stores in u_preselldpt.code.
            var strSql = new StringBuilder();
            strSql.AppendLine(@"
SELECT a.id, depotid, s_name AS depot_name
FROM dbo.u_preselldpt AS a
INNER JOIN b_depot AS b ON a.depot_id = b.id
WHERE a.code = @code;");
            var returnValue = db.Query(strSql.ToString(), new 
            { code =  p.Get("code").Value});
            #endregion
            return returnValue;
        }

        /// <summary>
        /// 各地预售款式信息查询
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        public DbPageTable QueryActStyleInfo(DbBase db,DbPageTable pt,CloudParamEntity p)
        {
            #region 动态sql

            var strSql = new StringBuilder();
            // xuhao numbers rows by style, color, size order and size; adv_nums is always returned
            // as 0 by this query.
            strSql.AppendLine(@"
SELECT ROW_NUMBER() OVER(ORDER BY c.styleid,d.colorid,e.showorder,e.sizeid) AS xuhao,a.id, b.clothingid,c.styleid,c.s_name AS style_name,d.colorid,d.colorname AS color_name,e.sizeid,a.nums,0 AS adv_nums,a.pay_scale,a.comment,e.showorder AS size_order
FROM dbo.u_presellsub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
INNER JOIN dbo.b_style AS c ON b.style_id = c.id
INNER JOIN dbo.b_color AS d ON b.color_id = d.id
INNER JOIN dbo.b_size AS e ON b.size_id = e.id
WHERE a.code = @code");
            pt.Sql = strSql.ToString();
            // The ordering uses the alias size_order (b_size.showorder), so sizes sort by display
            // order before sizeid.
            pt.PrimaryKey = "styleid,colorid,size_order,sizeid";
            var returnValue = db.PageQuery(pt, new
            {
                code = p.Get("code").Value
            });
            #endregion
            return returnValue;
        }

        /// <summary>
        /// 添加各地预售门店销售明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="p"></param>
        public void AddDepotSub(DbBase db, string id, CloudParamEntity p)
        {
            #region 动态sql

            // The MERGE below joins the temp table #dpt, so AddPowerDepot has to run before the
            // SQL is appended.
            var sqlbuild = new SqlBuilderEntity(db);
            sqlbuild.AddPowerDepot(p);  // 添加门店权限表
            // Only unmatched depot and code pairs are inserted, so depots already attached are
            // skipped and repeating the call adds no duplicates. New ids come from dbo.func_id().
            sqlbuild.AppendLine(@"
MERGE INTO dbo.u_preselldpt AS aa 
USING
(
	SELECT @id as code,a.id as depot_id
    FROM dbo.b_depot a
	INNER JOIN #dpt b ON b.id = a.id
) AS bb ON aa.depot_id = bb.depot_id and aa.code = bb.code
WHEN NOT MATCHED 
THEN INSERT(id,code,depot_id)
VALUES(dbo.func_id(),bb.code,bb.depot_id);");

            var args = new { id = id, usercode = p.UserName };
            sqlbuild.Execute(args);
            #endregion
        }

        /// <summary>
        /// 删除各地预售门店销售明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="p"></param>
        public void RemoveDepotSub(DbBase db, string id,CloudParamEntity p)
        {
            #region 动态sql

            // Removes only the depots of this activity that also appear in #dpt, so other depots
            // of the activity stay attached.
            var sqlbuild = new SqlBuilderEntity(db);
            sqlbuild.AddPowerDepot(p);  // 添加门店权限表
            sqlbuild.AppendLine(@"
DELETE a FROM dbo.u_preselldpt AS a
INNER JOIN #dpt b ON a.depot_id = b.id
WHERE a.code = @id");

            var args = new { id = id };
            sqlbuild.Execute(args);
            #endregion
        }

        /// <summary>
        /// 添加各地预售款式明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="p"></param>
        public void AddStyleSub(DbBase db, string id, CloudParamEntity p)
        {
            #region 动态sql

            // Each style in #sty expands to every b_clothing row of that style. Two styles with 6
            // color and size rows each give 12 lines.
            var sqlbuild = new SqlBuilderEntity(db);
            sqlbuild.AddPowerStyle(p);  // 添加款式权限表
            // New lines start with nums 0 and pay_scale 0; existing clothing lines of the same
            // code are left untouched.
            sqlbuild.AppendLine(@"
MERGE INTO dbo.u_presellsub AS aa 
USING
(
	SELECT @id AS code,a.id AS clothing_id
    FROM dbo.b_clothing AS a
	INNER JOIN #sty AS b ON a.style_id = b.id
) AS bb ON aa.clothing_id = bb.clothing_id AND aa.code = bb.code
WHEN NOT MATCHED 
THEN INSERT(id,code,clothing_id,nums,pay_scale)
VALUES(dbo.func_id(),bb.code,bb.clothing_id,0,0);");
            var args = new { id = id, usercode = p.UserName };
            sqlbuild.Execute(args);
            #endregion
        }

        /// <summary>
        /// 删除各地预售款式明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="p"></param>
        public void RemoveStyleSub(DbBase db, string id, CloudParamEntity p)
        {
            #region 动态sql

            var sqlbuild = new SqlBuilderEntity(db);
            sqlbuild.AddPowerStyle(p);  // 添加款式权限表
            // Deletes by style: every clothing line whose style is in #sty goes, whatever its
            // color or size.
            sqlbuild.AppendLine(@"
DELETE a FROM dbo.u_presellsub AS a
INNER JOIN b_clothing AS b ON a.clothing_id =  b.id
INNER JOIN #sty AS c ON b.style_id = c.id
WHERE a.code = @id");

            var args = new { id = id };
            sqlbuild.Execute(args);
            #endregion
        }

        /// <summary>
        /// 各地预售主体删除
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void Delete(DbBase db, string id)
        {
            #region 动态sql

            // Deletes the header by id, then its depot and clothing lines by code, which holds
            // that same id.
            StringBuilder strSql = new StringBuilder();
            strSql.AppendLine(@"DELETE a FROM dbo.u_presell AS a WHERE a.id = @id
DELETE a FROM dbo.u_preselldpt AS a WHERE a.code = @id
DELETE a FROM dbo.u_presellsub AS a WHERE a.code = @id");
            #endregion
            db.Execute(strSql.ToString(), new { id = id });
        }

        /// <summary>
        /// 各地预售门店删除
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void DelDepotSub(DbBase db, string id)
        {
            #region 动态sql

            // Removes one depot line by its own row id, unlike RemoveDepotSub, which removes by
            // depot set.
            StringBuilder strSql = new StringBuilder();
            strSql.AppendLine(@"DELETE a FROM dbo.u_preselldpt AS a WHERE a.id = @id");
            #endregion
            db.Execute(strSql.ToString(), new { id = id });
        }

        /// <summary>
        /// 各地预售款式删除
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void DelStyleSub(DbBase db, string id)
        {
            #region 动态sql

            // Removes one clothing line by its own row id.
            StringBuilder strSql = new StringBuilder();
            strSql.AppendLine(@"DELETE a FROM dbo.u_presellsub AS a WHERE a.id = @id");
            #endregion
            db.Execute(strSql.ToString(), new { id = id });
        }

        #endregion

        #region 区域总仓、门店、款式工作配置

        /// <summary>
        /// 确认生成相应的的区域总仓、门店、款式工作配置
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="username"></param>
        public void UpdateSetData(DbBase db,string id,string username)
        {
            #region 动态sql

            // Flattens one activity into per-depot rows in s_preselldpt. The IF OBJECT_ID drops
            // let the batch run again on the same connection without a duplicate temp table error.
            StringBuilder strSql = new StringBuilder();
            // s_style_type 0 gives one row per depot with no clothing_id and the header nums and
            // pay_scale. Type 2 crosses depots with the activity's clothing lines but keeps the
            // header nums and pay_scale. Any other type keeps each line's own nums and pay_scale.
            // Lines with a negative pay_scale are left out, while NULL counts as 0 and is kept.
            // With 3 depots and 4 lines this gives 12 rows. Existing s_preselldpt rows for those
            // depots are deleted first, whatever activity wrote them. With no depots nothing is
            // deleted or inserted.
            strSql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main;
SELECT TOP 1 id,code,begdate,enddate,s_style_type,nums,pay_scale
INTO #temp_main
FROM u_presell AS a
WHERE a.id = @id

IF OBJECT_ID('tempdb..#temp_dpt') <> 0 DROP TABLE #temp_dpt;
SELECT depot_id
INTO #temp_dpt
FROM u_preselldpt AS a
WHERE a.code = @id

IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data;
CREATE TABLE #temp_data
(
	id BIGINT,
	code VARCHAR(200),
	begdate DATETIME,
	enddate DATETIME,
	s_style_type INT,
	depot_id BIGINT,
	clothing_id BIGINT,
	nums INT,
	pay_scale DECIMAL(18,2)
)

IF OBJECT_ID('tempdb..#temp_sub')<>0 DROP TABLE #temp_sub;
CREATE TABLE #temp_sub
(
	clothing_id BIGINT,
	nums INT,
	pay_scale DECIMAL(18,2)
)

IF EXISTS(SELECT TOP 1 1 FROM #temp_main WHERE s_style_type = 0)
BEGIN
	INSERT INTO #temp_data(id,code,begdate,enddate,s_style_type,depot_id,nums,pay_scale)
    SELECT a.id,a.code,a.begdate,a.enddate,a.s_style_type,b.depot_id,a.nums,a.pay_scale
    FROM #temp_main AS a,#temp_dpt AS b
END
ELSE IF EXISTS(SELECT TOP 1 1 FROM #temp_main WHERE s_style_type = 2)
BEGIN
    INSERT INTO #temp_sub(clothing_id)
    SELECT clothing_id
    FROM u_presellsub AS a
    WHERE a.code = @id
    AND ISNULL(pay_scale,0)>=0;

	INSERT INTO #temp_data(id,code,begdate,enddate,s_style_type,depot_id,clothing_id,nums,pay_scale)
    SELECT a.id,a.code,a.begdate,a.enddate,a.s_style_type,b.depot_id,c.clothing_id,a.nums,a.pay_scale
    FROM #temp_main AS a,#temp_dpt AS b,#temp_sub AS c;
END
ELSE
BEGIN
    INSERT INTO #temp_sub(clothing_id,nums,pay_scale)
    SELECT clothing_id,nums,pay_scale
    FROM u_presellsub AS a
    WHERE a.code = @id
    AND ISNULL(pay_scale,0)>=0;

	INSERT INTO #temp_data(id,code,begdate,enddate,s_style_type,depot_id,clothing_id,nums,pay_scale)
    SELECT a.id,a.code,a.begdate,a.enddate,a.s_style_type,b.depot_id,c.clothing_id,c.nums,c.pay_scale
    FROM #temp_main AS a,#temp_dpt AS b,#temp_sub AS c;
END

DELETE a 
FROM s_preselldpt AS a
INNER JOIN #temp_data AS b ON a.depot_id = b.depot_id

INSERT INTO s_preselldpt(depot_id,clothing_id,nums,pay_scale,begdate,enddate,cz_id,cz_code,cr_name,cr_date,s_style_type)
SELECT depot_id,clothing_id,nums,pay_scale,begdate,enddate,id,code,@username,GETDATE(),s_style_type
FROM #temp_data");
            #endregion
            // username is written to cr_name; cr_date comes from the server's GETDATE().
            var prame = new { id = id, username = username };
            db.Execute(strSql.ToString(), prame);
        }

        /// <summary>
        /// 删除区域总仓、门店、款式工作配置中的该单据的数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void DeleteSetData(DbBase db,string id)
        {
            // Removes the working rows of one activity: UpdateSetData stores the header id in
            // cz_id.
            db.Delete("s_preselldpt", new { cz_id = id });
        }

        #endregion

        #region 预售效果查询

        /// <summary>
        /// 预售效果查询
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbArray QueryAdvanceRetail(DbBase db, CloudParamEntity p)
        {
            #region 动态sql

            // Reads the whole working table with no filter and an empty parameter object.
            StringBuilder strSql = new StringBuilder();
            // LEFT JOINs keep type 0 rows, which have no clothing_id, with NULL style, color and
            // size. The type number becomes a text label, and any value other than 0 or 2 gets the
            // third label.
            strSql.AppendLine(@"
SELECT b.depotid,b.s_name AS depot_name,
	   c.clothingid,
       d.styleid,d.s_name AS style_name,
       e.colorid,e.colorname AS color_name,
       f.sizeid,a.nums,a.pay_scale,
       a.begdate,a.enddate,a.cz_code,
       a.cr_date,a.cr_name,
       CASE WHEN a.s_style_type = 0 THEN '全场款式' WHEN a.s_style_type = 2 THEN '排除款式' ELSE '指定款式' END AS s_style_type
FROM dbo.s_preselldpt AS a
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
LEFT JOIN dbo.b_clothing AS c ON a.clothing_id = c.id
LEFT JOIN dbo.b_style AS d ON d.id = c.style_id
LEFT JOIN dbo.b_color AS e ON e.id = c.color_id
LEFT JOIN dbo.b_size AS f ON f.id = c.size_id
ORDER BY b.depotid,d.styleid,e.colorid,f.showorder,f.sizeid");

            #endregion
            return db.Query(strSql.ToString(), new
            {
                
            });
        }

        #endregion
    }
}
