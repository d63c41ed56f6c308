/*
 * Data access for birthday discount documents. The header is u_vipbirthdaydis, and its vip type
 * list u_vipbirthdaydis_type and style list u_vipbirthdaydis_style are both keyed to the header by
 * code. PageQuery lists headers, and the Add, Edit, type and style methods maintain a draft, with
 * AddVipType and AddStyle merging from the user's selections. SyncIntoData copies a document into
 * the s_vipbirthdaydis_type and s_vipbirthdaydis_style tables, and DeleteSyncIntoData removes that
 * copy again.
 */
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Vip.DataAccess
{
    /// <summary>
    /// VIP生日折扣单
    /// </summary>
    public class DAVipBirthdayDiscount
    {
        #region 获取生日折扣列表
        /// <summary>
        /// 获取生日折扣列表
        /// </summary>
        public DbPageTable PageQuery(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            // Agents see only rows with d_type 1 and their own parent_id; other users see rows
            // with d_type 0 or null. Each filter present appends one condition.
            var sb = new SqlBuilderEntity(db);
            sb.AppendLine(@"
SELECT * 
FROM dbo.u_vipbirthdaydis a
WHERE 1 = 1");

            if (p.UserType == EnumUserType.Agent)
            {
                sb.AppendLine("AND ISNULL(a.d_type, 0) = 1 AND a.parent_id = @parent_id");
            }
            else
            {
                sb.AppendLine("AND ISNULL(a.d_type, 0) = 0");
            }

            if (p.CheckParameter("filter_date")) //日期
            {
                // filter_date, read as an integer, chooses cr_date (0), chk_date (1) or sure_date
                // (2); any other value adds no date condition.
                var filter = p.Get("filter_date").AsInt32;
                if (filter == 0)
                {
                    sb.AppendLine("AND a.cr_date BETWEEN @begdate AND @enddate");
                }
                if (filter == 1)
                {
                    sb.AppendLine("AND a.chk_date BETWEEN @begdate AND @enddate");
                }
                if (filter == 2)
                {
                    sb.AppendLine("AND a.sure_date BETWEEN @begdate AND @enddate");
                }
            }

            if (p.CheckParameter("filter_states")) //状态
            {
                sb.AppendLine(" AND a.states = @filter_states");
            }

            if (p.CheckParameter("filter_search_text"))
            {
                string search_text = p.Get("filter_search_text").Value;
                // Non-blank text matches rows whose code or comment contains it anywhere; the
                // parameter is bound under the name filter_text.
                if (!string.IsNullOrWhiteSpace(search_text))
                {
                    sb.AppendLine(@"AND (a.code LIKE '%'+@filter_text+'%' 
OR a.comment LIKE '%'+@filter_text+'%'
)");
                }
            }

            // The SQL is taken from sb.Sql and run through db.PageQuery, with the newest cr_date
            // first.
            pt.Sql = sb.Sql.ToString();
            pt.PrimaryKey = "cr_date DESC";

            return db.PageQuery(pt, new
            {
                begdate = p.Get("filter_begdate").Value,
                enddate = p.Get("filter_enddate").Value,
                filter_states = p.Get("filter_states").Value,
                filter_text = p.Get("filter_search_text").Value,
                parent_id = p.Parent_Id
            });
        } 
        #endregion

        #region 获取数据
        /// <summary>
        /// 获取数据
        /// </summary>
        public DbObject GetData(DbBase db, string id)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.AppendLine(@"SELECT * FROM dbo.u_vipbirthdaydis WHERE id = @id");
            return db.QueryItem(strSql.ToString(), new { id = id });
        } 
        #endregion

        #region 新增
        /// <summary>
        /// 新增
        /// </summary>
        public void Add(DbBase db, object data)
        {
            db.Insert("u_vipbirthdaydis", data);
        } 
        #endregion

        #region 编辑
        /// <summary>
        /// 编辑
        /// </summary>
        public void Edit(DbBase db, object data, object where)
        {
            db.Update("u_vipbirthdaydis", data, where);
        } 
        #endregion

        #region 删除
        /// <summary>
        /// 删除
        /// </summary>
        public void Delete(DbBase db, string id)
        {
            // Removes the style and type rows by code before removing the header by id.
            db.Delete("u_vipbirthdaydis_style", new { code = id });
            db.Delete("u_vipbirthdaydis_type", new { code = id });
            db.Delete("u_vipbirthdaydis", new { id = id });
        } 
        #endregion

        #region 获取VIP卡种
        /// <summary>
        /// 获取VIP卡种
        /// </summary>
        public DbArray QuerySubVipType(DbBase db, string id)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.AppendLine(@"
SELECT a.*,b.code AS viptype_code,b.name AS viptype_name
FROM u_vipbirthdaydis_type AS a
LEFT JOIN dbo.vip_type AS b ON a.viptype_id = b.id
WHERE a.code = @id
ORDER BY b.code,b.name");
            return db.Query(strSql.ToString(), new { id = id });
        } 
        #endregion

        #region 添加VIP卡种
        /// <summary>
        /// 添加VIP卡种
        /// </summary>
        public void AddVipType(DbBase db, string id, CloudParamEntity p)
        {
            // The source rows are the vip types marked selection = 1 for this user in
            // s_power_viptype that still exist in vip_type. Types already on the document are
            // skipped, so repeated calls add nothing twice.
            string strSql = @"
MERGE INTO u_vipbirthdaydis_type AS aa
USING
(
	SELECT @code AS code,data_id AS viptype_id 
	FROM s_power_viptype a,vip_type b 
	WHERE a.data_id = b.id AND a.user_id = @user_id AND a.selection = 1
) AS bb ON aa.code = bb.code AND aa.viptype_id = bb.viptype_id
WHEN NOT MATCHED THEN INSERT(id,code,viptype_id)
VALUES(dbo.func_id(),bb.code,bb.viptype_id);";
            db.Execute(strSql, new { user_id = p.User_ID, code = id });
        } 
        #endregion

        #region 删除
        /// <summary>
        /// 删除
        /// </summary>
        public void DelType(DbBase db, string id)
        {
            db.Delete("u_vipbirthdaydis_type", new { id = id });
        } 
        #endregion

        #region 查询货号
        /// <summary>
        /// 查询货号
        /// </summary>
        public DbPageTable PageQuerySubStyle(DbBase db, DbPageTable pt, string id)
        {
            var sb = new SqlBuilderEntity(db);
            sb.AppendLine(@"
SELECT a.*, b.styleid, b.s_name AS style_name, b.st_year, b.st_month, c.code + ' ' + name AS st_brand
FROM u_vipbirthdaydis_style AS a
INNER JOIN dbo.b_style AS b ON a.style_id = b.id
INNER JOIN dbo.view_brand AS c ON b.brand_id = c.id
WHERE a.code = @id");

            // Only styles found in b_style with a brand in view_brand are listed, because both
            // joins are inner.
            pt.Sql = sb.Sql.ToString();
            pt.PrimaryKey = "styleid";

            return db.PageQuery(pt, new
            {
                id = id,
            });
        } 
        #endregion

        #region  添加货号
        /// <summary>
        /// 添加货号
        /// </summary>
        public void AddStyle(DbBase db, string id, CloudParamEntity p)
        {
            var sb = new SqlBuilderEntity(db);
            // The MERGE reads #sty, so AddPowerStyle must be added to the builder first; styles
            // already on the document are skipped.
            sb.AddPowerStyle(p);
            sb.AppendLine(@"
MERGE INTO u_vipbirthdaydis_style AS aa
USING
(
	SELECT @code AS code, a.id AS style_id 
	FROM #sty as a
) AS bb ON aa.code = bb.code AND aa.style_id = bb.style_id
WHEN NOT MATCHED THEN INSERT(id, code, style_id)
VALUES(dbo.func_id(), bb.code, bb.style_id);");

            sb.Execute(new { code = id });
        } 
        #endregion

        #region 删除款式
        /// <summary>
        /// 删除款式
        /// </summary>
        public void DelStyle(DbBase db, string id, CloudParamEntity p)
        {
            var sb = new SqlBuilderEntity(db);
            // Removes only the styles that are in #sty; other styles on the document stay.
            sb.AddPowerStyle(p);
            sb.AppendLine(@"
DELETE FROM u_vipbirthdaydis_style
WHERE code = @id AND style_id IN (SELECT id FROM #sty);");

            sb.Execute(new { id = id });
        } 
        #endregion

        #region 检查数据
        /// <summary>
        /// 检查数据
        /// </summary>
        public DbObject getItem(DbBase db, string id)
        {
            return db.QueryItem("SELECT * FROM u_vipbirthdaydis WHERE id = @id",
                 new { id = id });
        } 
        #endregion

        public void EditNums(DbBase db, string id, int val)
        {
            // Sets nums on one type row by its id, whereas BathEditNums sets it on every type row
            // of a document by code.
            db.Update("u_vipbirthdaydis_type", new { nums = val}, new { id = id});
        }

        public void BathEditNums(DbBase db, string id, int val)
        {
            db.Update("u_vipbirthdaydis_type", new { nums = val }, new { code = id });
        }

        public bool ExistsType(DbBase db, string id)
        {
            // True when at least one type row of the document has a nonzero nums, with a null nums
            // counted as 0.
            return db.ExistsSql("SELECT TOP 1 1 FROM u_vipbirthdaydis_type WHERE code = @id AND ISNULL(nums,0) <> 0", new { id = id });
        }

        public bool ExistsStyle(DbBase db, string id)
        {
            // True when the document has at least one style row, whatever its content.
            return db.ExistsSql("SELECT TOP 1 1 FROM u_vipbirthdaydis_style WHERE code = @id", new { id = id });
        }

        #region 同步数据
        /// <summary>
        /// 同步数据
        /// </summary>
        public void SyncIntoData(DbBase db, string id, string cr_name)
        {
            // Runs as one batch. It first drops any leftover #temp_main so that SELECT INTO can
            // create it again, then fills it with one row per vip type of the document, turning a
            // null nums or s_style_type into 0. Next it deletes every synced type row for those
            // vip types, whichever document it came from, then the style rows whose code has no
            // type row left, and finally inserts the document's types and styles. Example: Y was
            // synced with T1 only, and X with T1 and T2 is synced now; Y's T1 row is removed and
            // so are Y's styles.
            string strSql = @"
IF OBJECT_ID('tempdb..#temp_main')<>0 DROP TABLE #temp_main
SELECT b.viptype_id,a.id AS code,ISNULL(b.nums,0) AS nums,a.id,a.begdate,
       a.enddate,ISNULL(a.s_style_type,0) s_style_type,
       GETDATE() AS cr_date
INTO #temp_main
FROM dbo.u_vipbirthdaydis AS a
INNER JOIN dbo.u_vipbirthdaydis_type AS b ON a.id = b.code
WHERE a.id = @id;

DELETE a 
FROM dbo.s_vipbirthdaydis_type AS a 
WHERE EXISTS (
    SELECT 1 
    FROM #temp_main t1 
    WHERE a.viptype_id = t1.viptype_id
);

DELETE a 
FROM dbo.s_vipbirthdaydis_style AS a 
WHERE NOT EXISTS(SELECT 1 FROM dbo.s_vipbirthdaydis_type t1 WHERE A.code = t1.code);

INSERT INTO dbo.s_vipbirthdaydis_type(viptype_id,code,begdate,enddate,cr_date,cr_name,nums,s_style_type)
SELECT viptype_id,code,begdate,enddate,cr_date,@cr_name,nums,s_style_type 
FROM #temp_main;

INSERT INTO dbo.s_vipbirthdaydis_style(code,style_id,cr_date,cr_name)
SELECT a.code,a.style_id,GETDATE() AS cr_date,@cr_name
FROM u_vipbirthdaydis_style AS a
WHERE a.code = @id;";
            db.Execute(strSql, new { id = id, cr_name = cr_name});
        } 
        #endregion

        #region 删除单据
        /// <summary>
        /// 删除单据
        /// </summary>
        public void DeleteSyncIntoData(DbBase db, string id)
        {
            // Removes the synced copy of this document from both s_ tables; the u_ draft rows
            // stay.
            string strSql = @"
DELETE FROM dbo.s_vipbirthdaydis_type WHERE code = @id;
DELETE FROM dbo.s_vipbirthdaydis_style WHERE code = @id;";
            db.Execute(strSql, new { id = id});
        }
        #endregion
    }
}
