/*
 * Maintains points special-price activities: a header in vip_jfchangestyle, clothing lines in
 * vip_jfchangestylesub, member types in vip_jfchangstyle_type and depots in
 * vip_jfchangstyle_depot, with each child row's code holding the header id. The depot and style
 * methods call AddPowerDepot or AddPowerStyle before the SQL is appended, so the statement can
 * read #dpt or #sty. The MERGE statements insert only pairs that are missing, so repeating an add
 * creates no duplicates. Store clerks (门店店员) deal only with store documents under their parent id,
 * and other users deal with d_type 0 documents.
 */
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Vip.DataAccess
{
    /// <summary>
    /// P661 积分活动(特价活动设置)
    /// </summary>
    public class DAJfchangeStyle
    {
        /// <summary>
        /// 活动单据新增
        /// </summary>
        public void addItem(DbBase db, object data)
        {
            db.Insert("vip_jfchangestyle", data);
        }
        /// <summary>
        /// 查询活动单据
        /// </summary>
        public DbPageTable pageQuery(DbBase db, DbPageTable pg, CloudParamEntity p)
        {
            var sql = new StringBuilder();
            sql.AppendLine(@"SELECT * FROM vip_jfchangestyle where 1=1");
            // Clerks see d_type 1 documents whose parent_id equals their own Parent_Id. Every
            // other user type sees documents whose d_type is 0 or null.
            if (p.UserType == EnumUserType.门店店员)
            {
                sql.AppendLine(" and isnull(d_type,0) = 1 and parent_id = @parentid");
            }else
            {
                sql.AppendLine(" and isnull(d_type,0) = 0");
            }

            // The value is read before the presence check; when the parameter is absent it is
            // still passed but no condition uses it.
            int filter_states = p.Get("filter_states").AsInt32;
            if (p.CheckParameter("filter_states"))
            {
                // Values below 2 match states exactly (for example 0 or 1). Values of 2 or more
                // select states 2 and −1.
                if (filter_states < 2)
                {
                    sql.AppendLine(" and states = @filter_states");
                }
                else
                {
                    sql.AppendLine(" and states in(2,-1)"); //全部
                }
            }

            // filter_date picks the column compared with begdate and enddate: 0 uses cr_date, 1
            // uses chk_date and 2 uses sure_date. Any other value adds no date condition.
            int filter_date = p.Get("filter_date").AsInt32;
            if (p.CheckParameter("filter_date"))
            {
                if (filter_date == 0)
                {
                    sql.AppendLine(" and cr_date between @begdate and @enddate");
                }
                if (filter_date == 1)
                {
                    sql.AppendLine(" and chk_date between @begdate and @enddate");
                }
                if (filter_date == 2)
                {
                    sql.AppendLine(" and sure_date between @begdate and @enddate");
                }
            }

            string filter_text = p.Get("filter_search_text").Value;
            // Blank or whitespace text adds no filter. Otherwise it is a substring match on code,
            // set_name or comment.
            if (!string.IsNullOrWhiteSpace(filter_text))
            {
                sql.AppendLine(" and (\r\n    code like '%'+@filter_search_text+'%' or\r\n    set_name like '%'+@filter_search_text+'%' or\r\n    comment like '%'+@filter_search_text+'%'\r\n)");
            }

            pg.Sql = sql.ToString();
            // This sort text puts the newest documents first.
            pg.PrimaryKey = " cr_date desc";
            return db.PageQuery(pg, new
            {
                filter_states = filter_states,
                begdate = p.Get("filter_begdate").Value,
                enddate = p.Get("filter_enddate").Value,
                filter_search_text = filter_text,
                parentid = p.Parent_Id
            });
        }
        /// <summary>
        /// 删除指定类型
        /// </summary>
        public void delItem(DbBase db, string id)
        {
            // The header and all three child tables are deleted by the same id, without first
            // checking that the document exists.
            db.Delete("vip_jfchangestyle", new { id = id });
            db.Delete("vip_jfchangestylesub", new { code = id });
            db.Delete("vip_jfchangstyle_type", new { code = id });
            db.Delete("vip_jfchangstyle_depot", new { code = id });
        }
        /// <summary>
        /// 删除指定类型
        /// </summary>
        public void delViptype(DbBase db, object where)
        {
            db.Delete("vip_jfchangstyle_type", where);
        }
        /// <summary>
        /// 新增指定会员类型
        /// </summary>
        public void addViptype(DbBase db, object data)
        {
            db.Insert("vip_jfchangstyle_type", data);
        }
        /// <summary>
        /// 追加门店档案
        /// </summary>
        public void addDepot(DbBase db, CloudParamEntity p, string code)
        {
            var sqlbuild = new SqlBuilderEntity(db);
            sqlbuild.AddPowerDepot(p);
            // For clerks, #dpt is narrowed to depots whose b_depot.parentid equals the user's
            // Parent_Id. Other users add every depot in #dpt.
            if (p.UserType == EnumUserType.门店店员)
            {
                sqlbuild.AppendLine(@"MERGE INTO vip_jfchangstyle_depot AS aa
USING
(
	SELECT a.*
	FROM #dpt a,b_depot t1 
    where a.id = t1.id and t1.parentid = @parentid
	) AS bb ON aa.depot_id = bb.id AND aa.code = @code
WHEN NOT MATCHED THEN INSERT(code,depot_id)
VALUES(@code,bb.id);");
            }
            else
            {
                sqlbuild.AppendLine(@"MERGE INTO vip_jfchangstyle_depot AS aa
USING
(
	SELECT *
	FROM #dpt 
	) AS bb ON aa.depot_id = bb.id AND aa.code = @code
WHEN NOT MATCHED THEN INSERT(code,depot_id)
VALUES(@code,bb.id);");
            }
            //生成表，并插入数据 --> #power_depot
            sqlbuild.Execute(new { code = code,parentid=p.Parent_Id});
        }
        /// <summary>
        /// 追加款色
        /// </summary>
        public void addStyle(DbBase db, CloudParamEntity p, string code)
        {
            var sqlbuild = new SqlBuilderEntity(db);
            sqlbuild.AddPowerStyle(p);
            // Each selected style adds one line per b_clothing row of that style. A clothing item
            // already on this document is skipped, and new lines get a fresh id and the current
            // user name.
            sqlbuild.AppendLine(@"MERGE INTO vip_jfchangestylesub AS aa
USING
(
	SELECT t1.id AS clothing_id
	FROM dbo.b_clothing t1,#sty t2,dbo.b_style t3
	WHERE t1.style_id = t2.id AND t2.id = t3.id 
		) AS bb ON aa.code = @code
			AND aa.clothing_id = bb.clothing_id
WHEN NOT MATCHED THEN INSERT(id,code,clothing_id,cr_date,cr_name)
VALUES(dbo.func_newid(),@code,bb.clothing_id,GETDATE(),@username);");
            //生成表，并插入数据 --> #power_depot#power_style
            sqlbuild.Execute(new { code = code,username=p.UserName});
        }
        /// <summary>
        /// 删除门店档案
        /// </summary>
        public void delDepot(DbBase db, CloudParamEntity p, string code)
        {
            var sqlbuild = new SqlBuilderEntity(db);
            sqlbuild.AddPowerDepot(p);
            // Only this document's depots that appear in #dpt are removed.
            sqlbuild.AppendLine(@"delete a from vip_jfchangstyle_depot a,#dpt b
where a.code = @code and a.depot_id = b.id;");
            //生成表，并插入数据 --> #power_depot
            sqlbuild.Execute(new { code = code });
        }
        /// <summary>
        /// 查询商品款色资料
        /// </summary>
        public DbPageTable pageStyle(DbBase db, DbPageTable pg, string code)
        {
            // ROW_NUMBER orders lines by style, colour, size display order and size, and that
            // number is the paging key. Because these are inner joins, a line whose clothing,
            // style, colour or size row is missing does not appear.
            pg.Sql = @"SELECT ROW_NUMBER()OVER(ORDER BY c.styleid,c1.colorid,s1.showorder,s1.sizeid) AS pagexuhao,
    a.*,
	b.clothingid,c.styleid,c.s_name AS style_name,c.helpid AS style_help,
	c1.colorid,c1.colorname AS color_name,
	s1.sizeid,c.x_price
FROM dbo.vip_jfchangestylesub a,dbo.b_clothing b,dbo.b_style c,dbo.b_color c1,b_size s1
WHERE a.code = @code
	AND a.clothing_id = b.id
	AND b.style_id = c.id
	AND b.color_id = c1.id
	AND b.size_id = s1.id
";
            pg.PrimaryKey = "pagexuhao";
            return db.PageQuery(pg, new { code = code });
        }
        /// <summary>
        /// 删除款色
        /// </summary>
        public void delStyle(DbBase db, CloudParamEntity p, string code)
        {
            var sqlbuild = new SqlBuilderEntity(db);
            sqlbuild.AddPowerStyle(p);
            // A line is removed when its clothing item belongs to a style in #sty, which removes
            // every colour and size of that style.
            sqlbuild.AppendLine(@"delete a from vip_jfchangestylesub a ,b_clothing b,#sty d
where a.code = @code and a.clothing_id = b.id and b.style_id = d.id;");
            //生成表，并插入数据 --> #power_style
            sqlbuild.Execute(new { code = code });
        }
        /// <summary>
        /// 批量编辑款色积分
        /// </summary>
        public void batcheditvalue(DbBase db, object data, object where)
        {
            // The columns in data are set on every line matching where, which lets one call change
            // many lines.
            db.Update("vip_jfchangestylesub", data, where);
        }
        /// <summary>
        /// 积分特价活动编辑
        /// </summary>
        public void edit(DbBase db, object data, object where)
        {
            db.Update("vip_jfchangestyle", data, where);
        }
        /// <summary>
        /// 读取会员信息
        /// </summary>
        public DbObject getVipUser(DbBase db, string vipuser_id)
        {
            // With left joins, the member is returned even without a card, type or account; in
            // that case viptype_name or centum comes back null.
            string sql = @"SELECT a.id,a.name AS vip_name,a.vipcode,a.mobtel,c.name AS viptype_name,
  c.id as viptype_id,d.centum
FROM dbo.vip_user a
LEFT JOIN dbo.vip_cardvip b ON a.vipcard_id = b.id
LEFT JOIN vip_type c ON a.viptype_id = c.id
LEFT JOIN vip_account d on a.id = d.vipuser_id
WHERE A.id = @vipuser_id;";
            return db.QueryItem(sql, new { vipuser_id = vipuser_id });
        }
        /// <summary>
        /// 读取单据
        /// </summary>
        public DbObject getItem(DbBase db, string id)
        {
            // Returns the full header row for the given id.
            return db.QueryItem("select * from vip_jfchangestyle where id = @id", new { id = id });
        }
    }
}
