/*
 * Data access for balance promotion documents in u_vipbalancepro and their linked tables. It
 * covers a paged and filtered list, header and detail insert, update and delete, the vip type
 * detail list, depot links and ticket links. Every method runs on the DbBase passed in and opens
 * nothing itself. Detail rows in u_vipbalanceprosub, depot rows in u_vipbalanceprodpt and ticket
 * rows in u_vipbalancepro_ticket point at the header through their code column, which holds the
 * header id.
 */
namespace BRARINO.Vip.DataAccess
{
    using Cloud.Public;
    using Cloud.Public.Entity;
    using System.Data;
    using System.Text;

    /// <summary>
    /// 多种余额单
    /// </summary>
    public class DAVipBalance
    {
        /// <summary>
        /// Builds the list SQL step by step, appending one AND condition for each filter that is
        /// present. It then hands the SQL to db.PageQuery with every parameter bound, used or not.
        /// Agents see only rows with d_type 1 and their own parent_id; other users see rows whose
        /// d_type is 0 or null.
        /// </summary>
        public DbPageTable query(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder strSql = new StringBuilder();

            strSql.AppendLine(@"SELECT a.*
FROM u_vipbalancepro a WHERE 1=1");

            //使用方
            if (p.UserType == EnumUserType.Agent)
            {
                strSql.AppendLine(" and isnull(a.d_type,0)=1 and a.parent_id=@parent_id");
            }
            else
            {
                strSql.AppendLine(" and isnull(a.d_type,0)=0");
            }

            if (p.CheckParameter("filter_states")) //状态
            {
                strSql.AppendLine(@"and a.states=@filter_states");
            }
            // filter_date picks the date column: "0" is creation, "1" is check and "2" is
            // confirmation. BETWEEN includes both ends, and any other value adds no date
            // condition.
            if (p.CheckParameter("filter_date")) //日期
            {
                if (p.Get("filter_date").Value == "0")
                {
                    strSql.AppendLine(@" and a.cr_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    strSql.AppendLine(@" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    strSql.AppendLine(@" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }

            if (p.CheckParameter("filter_search_text")) //搜索框
            {
                string search_text = p.Get("filter_search_text").Value;
                // Blank or whitespace text adds no condition; otherwise a row matches when the
                // text appears anywhere in code, card_text or comment.
                if (!string.IsNullOrWhiteSpace(search_text))
                {
                    strSql.AppendLine(@" and (a.code like '%'+@filter_search_text+'%' 
or a.card_text like '%'+@filter_search_text+'%' 
or a.comment like '%'+@filter_search_text+'%' )");
                }
            }

            pt.Sql = strSql.ToString();
            // Ordering string for the page: newest cr_date first, with ties broken by code.
            pt.PrimaryKey = "cr_date desc,code";
            return db.PageQuery(pt, new
            {
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                parent_id = p.Parent_Id,
            });
        }

        public void add(DbBase db, object data)
        {
            db.Insert("u_vipbalancepro", data);
        }

        public void addsub(DbBase db, object data)
        {
            db.Insert("u_vipbalanceprosub", data);
        }

        public void edit(DbBase db, object data, string p)
        {
            db.Update("u_vipbalancepro", data, new { id = p });
        }

        /// <summary>
        /// Removes the detail rows and ticket rows, both matched on code, and the header matched on
        /// id; the same id value is used for all three.
        /// </summary>
        public void del(DbBase db, string id)
        {
            db.Execute("delete from u_vipbalanceprosub where code=@id", new { id = id });
            db.Execute("delete from u_vipbalancepro where id=@id", new { id = id });
            db.Execute("delete from u_vipbalancepro_ticket where code=@id", new { id = id });
        }

        public void delsub(DbBase db, string id)
        {
            db.Execute("delete from u_vipbalanceprosub where id=@id", new { id=id });
        }

        /// <summary>
        /// VIP卡种明细
        /// </summary>
        public DataTable querysub(DbBase db, string id)
        {
            // The left join keeps detail rows whose vip type no longer exists, with null code and
            // name.
            string sqlstr = @"SELECT a.id,b.code as viptype_code,b.name as viptype_name 
FROM u_vipbalanceprosub a 
left join vip_type b on a.viptype_id = b.id 
where a.code=@id
order by b.code";
            return db.QueryTable(sqlstr, new { id = id });
        }

        /// <summary>
        /// True when this vip type is already a detail of the document, so callers can avoid adding
        /// a duplicate detail row.
        /// </summary>
        public bool ExistsVip(DbBase db, string viptype_id, string id)
        {
            return db.ExistsSql("select 1 from u_vipbalanceprosub where viptype_id=@viptype_id and code=@id", new { viptype_id = viptype_id, id = id });
        }

        /// <summary>
        /// 清除VIP卡种
        /// </summary>
        public void clearSub(DbBase db,string code)
        {
            db.Execute("delete from u_vipbalanceprosub where code=@code", new { code = code });
        }

        /// <summary>
        /// 获取基础数据
        /// </summary>
        public DbObject getItem(DbBase db, string code)
        {
            return db.QueryItem("select * from u_vipbalancepro where id = @code", new { code = code });
        }

        /// <summary>
        /// 添加门店
        /// </summary>
        public void addDepot(DbBase db, CloudParamEntity p, string code)
        {
            // The MERGE reads the #dpt temporary table, so AddPowerDepot must be on the builder
            // before the SQL; both run in the one sb.Execute call.
            SqlBuilderEntity sb = new SqlBuilderEntity(db);
            sb.AddPowerDepot(p);
            // Agents may add only the depots in #dpt whose b_depot.parentid is their own parent
            // id; other users add every depot in #dpt. WHEN NOT MATCHED inserts only depots not
            // yet linked to this code, so repeating the call adds no duplicates.
            if (p.UserType == EnumUserType.Agent)
            {
                sb.AppendLine(@"MERGE u_vipbalanceprodpt AS aa
USING
(
	SELECT a.id FROM #dpt a,b_depot b 
    where a.id = b.id and b.parentid = @parentid
	) AS bb ON aa.code = @code AND aa.depot_id = bb.id
WHEN NOT MATCHED THEN INSERT(id,code,depot_id,cr_name,cr_date)
VALUES(dbo.func_id(),@code,bb.id,@username,GETDATE());");
            }
            else
            {
                sb.AppendLine(@"MERGE u_vipbalanceprodpt AS aa
USING
(
	SELECT id FROM #dpt 
	) AS bb ON aa.code = @code AND aa.depot_id = bb.id
WHEN NOT MATCHED THEN INSERT(id,code,depot_id,cr_name,cr_date)
VALUES(dbo.func_id(),@code,bb.id,@username,GETDATE());");
            }

            
            sb.Execute(new { code = code, username = p.UserName, parentid = p.Parent_Id });
        }

        /// <summary>
        /// Unlinks from this document only the depots listed in #dpt; links to other depots stay.
        /// </summary>
        public void ClearDepot(DbBase db, CloudParamEntity p, string code)
        {
            SqlBuilderEntity sb = new SqlBuilderEntity(db);
            sb.AddPowerDepot(p);
            sb.AppendLine("delete from u_vipbalanceprodpt where code = @code and depot_id in(select id from #dpt);");
            sb.Execute(new { code = code });
        }

        public void delDepotItem(DbBase db,string id)
        {
            db.Delete("u_vipbalanceprodpt",new { id = id});
        }

        public void addTicket(DbBase db, string code, string ticket_id)
        {
            // Inserts a ticket link with nums 1 only when the code and ticket pair is absent; an
            // existing pair is left unchanged, nums included.
            DbObject dbObj = db.QueryItem("select id from u_vipbalancepro_ticket where code = @code and ticket_id = @ticket_id", new { code = code, ticket_id = ticket_id });
            if (dbObj.IsEmpty())
            {
                db.Insert("u_vipbalancepro_ticket", new { id = CloudHelper.NewId(), code = code, ticket_id = ticket_id, nums = 1 });
            }

        }
    }
}
