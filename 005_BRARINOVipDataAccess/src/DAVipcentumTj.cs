/*
 * Maintains points-rate plans: a header in u_vipcentumtj plus per-type, per-depot and per-style
 * child rows, all linked by child code = header id. It publishes plans into s_followcentum, or
 * into s_followcentum_viptype and s_followcentum_style. The depot and style add/delete methods
 * append SQL that reads #dpt or #sty, and each first calls AddPowerDepot or AddPowerStyle on the
 * same builder. The exists* methods report whether each child set has rows, and del removes the
 * children before the header.
 */
#region
using Cloud.Public;
using Cloud.Public.Entity;
#endregion

namespace BRARINO.Vip.DataAccess
{
    public class DAVipcentumTj
    {
        public void add(DbBase db, object data)
        {
            db.Insert("u_vipcentumtj", data);
        }

        public void edit(DbBase db, object data, object where)
        {
            db.Update("u_vipcentumtj", data, where);
        }


        public void addVipType(DbBase db, string id, CloudParamEntity p)
        {
            // Adds the VIP types the user has selected in s_power_viptype (selection = 1) that
            // still exist in vip_type. Types already on the plan match and are skipped, so
            // repeated calls add nothing.
            var sql =
                @"MERGE INTO u_vipcentumtj_type AS aa
USING
(
	SELECT @code AS code,data_id AS viptype_id 
	FROM s_power_viptype a,vip_type b 
	WHERE a.data_id = b.id
		AND a.user_id = @user_id AND a.selection = 1
	) AS bb ON aa.code = bb.code AND aa.viptype_id = bb.viptype_id
WHEN NOT MATCHED THEN INSERT(id,code,viptype_id)
VALUES(dbo.func_id(),bb.code,bb.viptype_id);";

            db.Execute(sql, new { user_id = p.User_ID, code = id });
        }

        public void addDepot(DbBase db, string id, CloudParamEntity p)
        {
            var sqlEntity = new SqlBuilderEntity(db);
            sqlEntity.AddPowerDepot(p);

            // Store-level users add only the #dpt depots whose parentid equals their parent id;
            // other users add every depot in #dpt.
            if (p.UserType == EnumUserType.DPT)
            {
                sqlEntity.AppendLine(
                    @"MERGE INTO u_vipcentumtj_depot AS aa
USING
(
	SELECT @code AS code,a.id as depot_id 
	FROM #dpt a,b_depot t1
    where a.id = t1.id and t1.parentid = @parentid
	) AS bb ON aa.code = bb.code AND aa.depot_id = bb.depot_id
WHEN NOT MATCHED THEN INSERT(id,code,depot_id)
VALUES(dbo.func_id(),bb.code,bb.depot_id);");
            }
            else
            {
                sqlEntity.AppendLine(
                    @"MERGE INTO u_vipcentumtj_depot AS aa
USING
(
	SELECT @code AS code,a.id as depot_id 
	FROM #dpt a		
	) AS bb ON aa.code = bb.code AND aa.depot_id = bb.depot_id
WHEN NOT MATCHED THEN INSERT(id,code,depot_id)
VALUES(dbo.func_id(),bb.code,bb.depot_id);"
                    );
            }

            // parentid is bound in both cases; the non-DPT statement simply does not reference it.
            sqlEntity.Execute(new { code = id, parentid = p.Parent_Id });
        }

        public void delDepot(DbBase db, string id, CloudParamEntity p)
        {
            var sqlEntity = new SqlBuilderEntity(db);
            sqlEntity.AddPowerDepot(p);

       
            // Only depots listed in #dpt are removed, so depots outside that set stay on the plan.
            sqlEntity.AppendLine(@"delete from u_vipcentumtj_depot 
where code = @id and depot_id in(select id from #dpt);");
            sqlEntity.Execute(new { id = id });
        }

        /// <summary>
        /// 分页
        /// </summary>
        public DbPageTable pageData(DbBase db, DbPageTable page, CloudParamEntity p)
        {
            var sql = new SqlBuilderEntity(db);
            sql.AppendLine(@"SELECT * 
FROM dbo.u_vipcentumtj a
where 1=1");

            // One specific menu id limits the list to s_type 1 plans.
            if (p.MenuId == 1090040)
            {
                sql.AppendLine(" and a.s_type = 1");
            }
            // Same visibility rule as the other document lists: DPT users get d_type 1 rows with
            // their parent id, and others get d_type 0 or NULL.
            if (p.UserType == EnumUserType.DPT)
            {
                sql.AppendLine(" and isnull(a.d_type,0)=1 and a.parent_id = @parentid");
            }
            else
            {
                sql.AppendLine(" and isnull(a.d_type,0)=0");
            }


            if (p.CheckParameter("filter_date"))
            {
                // filter_date is read as an integer here: 0, 1 and 2 select cr_date, chk_date and
                // sure_date, and other values add no date condition.
                int filterDate = p.Get("filter_date").AsInt32;
                if (filterDate == 0)
                    sql.AppendLine(" and a.cr_date between @begdate and @enddate");
                if (filterDate == 1)
                    sql.AppendLine(" and a.chk_date between @begdate and @enddate");
                if (filterDate == 2)
                    sql.AppendLine(" and a.sure_date between @begdate and @enddate");
            }

            if (p.CheckParameter("filter_states"))
                sql.AppendLine(" and a.states = @filter_states");

            if (p.CheckParameter("filter_search_text"))
            {
                var text = p.Get("filter_search_text").Value;
                // Blank text adds nothing; otherwise code or comment must contain it, bound as
                // @filter_text.
                if (!string.IsNullOrWhiteSpace(text))
                    sql.AppendLine(@" and (
    a.code like '%'+@filter_text+'%'
    or a.comment like '%'+@filter_text+'%'
)");
            }

            page.Sql = sql.Sql.ToString();
            page.PrimaryKey = "cr_date desc";
            return db.PageQuery(page, new
                                          {
                                              begdate = p.Get("filter_begdate").Value,
                                              enddate = p.Get("filter_enddate").Value,
                                              filter_states = p.Get("filter_states").Value,
                                              filter_text = p.Get("filter_search_text").Value,
                                              parentid = p.Parent_Id
                                          });
        }

        #region 样式

        public void addStyle(DbBase db, string id, CloudParamEntity p)
        {
            var sqlEntity = new SqlBuilderEntity(db);
            sqlEntity.AddPowerStyle(p);
            // New style rows start with scales 1, and styles already on the plan keep their
            // current scales.
            sqlEntity.AppendLine(
                @"MERGE INTO u_vipcentumtj_style AS aa
USING
(
	SELECT @code AS code,a.id as style_id 
	from #sty as a
	) AS bb ON aa.code = bb.code AND aa.style_id = bb.style_id
WHEN NOT MATCHED THEN INSERT(id,code,style_id,scales)
VALUES(dbo.func_id(),bb.code,bb.style_id,1);");

            sqlEntity.Execute(new { code = id });
        }

        public void delStyle(DbBase db, string id, CloudParamEntity p)
        {
            var sqlEntity = new SqlBuilderEntity(db);
            sqlEntity.AddPowerStyle(p);
            // Only styles listed in #sty are removed from the plan.
            sqlEntity.AppendLine(
                @"delete from u_vipcentumtj_style
where code = @id and style_id in(select id from #sty);");
            sqlEntity.Execute(new { id = id });
        }

        /// <summary>
        ///     删除数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void del(DbBase db, string id)
        {
            // Child rows are deleted before the header; published s_followcentum rows are not
            // touched here, and delfollowcentum clears them by cz_id.
            db.Delete("u_vipcentumtj_style", new { code = id });
            db.Delete("u_vipcentumtj_depot", new { code = id });
            db.Delete("u_vipcentumtj_type", new { code = id });
            db.Delete("u_vipcentumtj", new { id = id });
        }

        /// <summary>
        ///     分页
        /// </summary>
        public DbPageTable pageStyle(DbBase db, DbPageTable page, CloudParamEntity p)
        {
            // Because of the inner joins, a style row whose style or brand is missing from b_style
            // or view_brand is left out of the page.
            var sql = @"SELECT a.*,b.styleid,b.s_name AS style_name,
	b.st_year,b.st_month,
	c.code +' '+name AS st_brand
FROM u_vipcentumtj_style a,dbo.b_style b,dbo.view_brand c
WHERE a.style_id = b.id
	AND b.brand_id = c.id 
    and a.code = @code";
            page.Sql = sql;
            page.PrimaryKey = "styleid";
            return db.PageQuery(page, new { code = p.Get("id").Value });
        }

        #endregion

        #region 基本方法

        /// <summary>
        /// 存在VIP类型数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool existsType(DbBase db, string id)
        {
            return
                db.ExistsSql("select top 1 1 from u_vipcentumtj_type where code = @id",
                             new { id = id });
        }

        /// <summary>
        /// 存在店铺数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool existsDepot(DbBase db, string id)
        {
            return
                db.ExistsSql("select top 1 1 from u_vipcentumtj_depot where code = @id",
                             new { id = id });
        }

        /// <summary>
        /// 存在货品样式数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool existsStyle(DbBase db, string id)
        {
            return
                db.ExistsSql("select top 1 1 from u_vipcentumtj_style where code = @id",
                             new { id = id });
        }

        public DbObject getItem(DbBase db, string id)
        {
            return
                db.QueryItem("select * from u_vipcentumtj where id = @id",
                             new { id = id });
        }

        public void editScales(DbBase db, string id, decimal val)
        {
            // Sets one rate on every style row of the plan, while editScalesItem changes a single
            // row by its own id.
            db.Update("u_vipcentumtj_style",
                           new { scales = val },
                           new { code = id });
        }

        public void editScalesItem(DbBase db, string id, decimal val)
        {
            db.Update("u_vipcentumtj_style",
                new { scales = val },
                new { id = id });
        }

        /// <summary>
        /// vip类型
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void delType(DbBase db, string id)
        {
            // Deletes one type row by its own id, not by plan code.
            db.Delete("u_vipcentumtj_type", new { id = id });
        }

        public void delfollowcentum(DbBase db, string id)
        {
            db.Delete("s_followcentum", new { cz_id = id });
        }

        #endregion

        /// <summary>
        /// 同步到数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void syncIntodata(DbBase db, string id)
        {
            // The source is the cross product of the plan's types, depots and styles (2 types × 3
            // depots × 4 styles gives 24 rows), so a plan with an empty child set publishes
            // nothing. A matching type, depot and style row is overwritten even if another plan
            // wrote it, including cz_id. The first ten characters of each date get 00:00:00.000 or
            // 23:59:59.997 appended.
            var sql =
                @"MERGE INTO s_followcentum AS aa
USING
(
	SELECT b.viptype_id,c.depot_id,d.style_id,a.begdate,a.enddate,d.scales,
		a.id AS cz_id,a.code,a.by_nostydis_set
	FROM u_vipcentumtj a,dbo.u_vipcentumtj_type b,dbo.u_vipcentumtj_depot c,dbo.u_vipcentumtj_style d
	WHERE a.id = b.code AND a.id = c.code AND a.id = d.code
		AND a.id = @id
	) bb ON aa.viptype_id= bb.viptype_id AND aa.depot_id = bb.depot_id AND aa.style_id = bb.style_id
WHEN MATCHED THEN UPDATE SET aa.scales = bb.scales,aa.cz_id = bb.cz_id,
	aa.begdate = cast(bb.begdate as varchar(10))+' 00:00:00.000',
    aa.enddate = cast(bb.enddate as varchar(10))+' 23:59:59.997',
    aa.by_nostydis_set = bb.by_nostydis_set
WHEN NOT MATCHED THEN INSERT(viptype_id,depot_id,style_id,begdate,enddate,scales,cz_id,by_nostydis_set)
VALUES(bb.viptype_id,bb.depot_id,bb.style_id,cast(bb.begdate as varchar(10))+' 00:00:00.000',cast(bb.enddate as varchar(10))+' 23:59:59.997',bb.scales,bb.cz_id,bb.by_nostydis_set);";

            db.Execute(sql, new { id = id });
        }

        public void EditDepotScales(DbBase db, string id, decimal val)
        {
            db.Update("u_vipcentumtj_depot",
                      new { scales = val },
                      new { code = id });
        }

        public void syncIntoDataViptype(DbBase db, string id)
        {
            // #table1 holds the plan's type × depot pairs; styles are not crossed in. It deletes
            // this plan's viptype rows and also any plan's rows for the same pairs, so the last
            // published plan owns each pair. Style rows left without a viptype row are then
            // dropped. SELECT * depends on #table1's column order matching the insert list: id
            // goes to code, by_nostydis_set to by_nodis_set, and s_style_type to by_style_type.
            var sqlStr =
                @"SELECT b.viptype_id,c.depot_id,ISNULL(c.scales,0) AS scales,a.id,
	a.begdate,a.enddate,ISNULL(a.by_nostydis_set,0) by_nostydis_set,ISNULL(a.s_style_type,0) s_style_type,
	GETDATE() AS crdate
INTO #table1
FROM dbo.u_vipcentumtj a,dbo.u_vipcentumtj_type b,dbo.u_vipcentumtj_depot c
WHERE a.id = b.code AND a.id = c.code
	AND a.id = @id;


DELETE a FROM s_followcentum_viptype a WHERE a.code = @id OR EXISTS(SELECT 1 
FROM #table1 t1 WHERE a.viptype_id = t1.viptype_id AND a.depot_id = t1.depot_id);

DELETE a FROM s_followcentum_style a 
WHERE NOT EXISTS(SELECT 1 FROM s_followcentum_viptype t1 WHERE A.code = t1.code);

INSERT INTO s_followcentum_viptype(viptype_id,depot_id,scales,code,begdate,enddate,by_nodis_set,by_style_type,cr_date)
SELECT * FROM  #table1;

INSERT INTO s_followcentum_style(code,style_id,cr_date)
SELECT a.code, a.style_id,GETDATE()
FROM u_vipcentumtj_style a
WHERE a.code = @id;
";
            db.Execute(sqlStr, new { id = id });
        }

        /// <summary>
        /// 删除积分联动vip类别数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void delfollowcentum_viptype(DbBase db, string id)
        {
            // Removes only this plan's published rows; rows of other plans stay.
            var sqlStr = "delete from s_followcentum_viptype where code = @id;\r\n" +
                         "delete from s_followcentum_style where code = @id;";
            db.Execute(sqlStr, new { id = id });
        }
    
        /// <summary>
        /// Adds the user's permitted depots to the plan, as addDepot above, at the given rate for
        /// the depots added now.
        /// </summary>
        public void addDepot(DbBase db, string id, decimal scales, CloudParamEntity p)
        {
            // Only depot rows whose scales is still NULL get the given rate. That covers the
            // depots just merged in and any earlier rows of the plan never given a rate, while
            // rows with a rate keep it.
            addDepot(db, id, p);
            db.Execute("UPDATE u_vipcentumtj_depot SET scales = @scales WHERE code = @code AND scales IS NULL;", new { scales = scales, code = id });
        }
}
}
