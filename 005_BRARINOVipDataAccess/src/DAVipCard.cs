/*
 * Data access for vip cards in vip_cardvip. It offers existence checks for a member or a card, a
 * paged card list for one vip type, and insert, update and delete by id. query always needs a
 * viptype_id parameter and narrows the list by whichever filters are present before passing it to
 * db.PageQuery.
 */
namespace BRARINO.Vip.DataAccess
{
    using Cloud.Public;
    using Cloud.Public.Entity;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// VIP卡类
    /// </summary>
    public class DAVipCard
    {
        public bool GetVipUser(DbBase db, string mobtel,string vipcode)
        {
            // True when any member has this vipcode or this mobile number; a match on either one
            // is enough.
            return db.ExistsSql("select 1 from vip_user where vipcode=@vipcode or mobtel=@mobtel", new { vipcode = vipcode ,mobtel= mobtel});
        }

        public bool GetVipCard(DbBase db,string code)
        {
            return db.ExistsSql("select 1 from vip_cardvip where code=@code", new { code = code });
        }

        public DbPageTable query(DbBase db,DbPageTable pt,CloudParamEntity p)
        {
            StringBuilder strSql = new StringBuilder();
            // dtype 0 is labelled as a physical card and any other value as a virtual card. The
            // inner join drops cards whose vip type is missing.
            strSql.AppendLine(@"SELECT a.id,a.states,a.code,a.dtype,c.code as type_code,
case a.dtype when 0 then '实体卡' else '虚拟卡' end as dtype_name,
c.name as type_name,a.vipuser_id,a.p1001,a.p1002,a.p1003,a.p1004,a.up_date,a.up_name,a.cr_name,a.cr_date,a.update_name,a.update_date,a.comment FROM dbo.vip_cardvip a
                            INNER JOIN dbo.vip_type c ON a.viptype_id=c.id
                            WHERE a.viptype_id=@viptype_id");

            if(p.CheckParameter("filter_type")) //类型
            {
                strSql.AppendLine(@"and a.dtype=@filter_type");
            }
            if (p.CheckParameter("filter_states")) //状态
            {
                strSql.AppendLine(@"and a.states=@filter_states");
            }
            if (p.CheckParameter("filter_date")) //日期
            {
                // filter_date "0" filters on cr_date and "1" on up_date; any other value adds no
                // date condition.
                if (p.Get("filter_date").Value=="0")
                {
                    strSql.AppendLine(@" and a.cr_date between @filter_begdate and @filter_enddate");
                }
                if(p.Get("filter_date").Value=="1")
                {
                    strSql.AppendLine(@" and a.up_date between @filter_begdate and @filter_enddate");
                }
            }

            if (p.CheckParameter("filter_search_text")) //搜索框
            {
                // Matches cards whose code contains the text, or whose holder's name or mobile
                // number contains it, with the holder found through vipuser_id.
                strSql.AppendLine(@" and (a.code like '%'+@filter_search_text+'%' OR
                                   EXISTS(SELECT TOP 1 1 FROM dbo.vip_user b WHERE a.vipuser_id=b.id 
    AND (b.name like '%'+@filter_search_text+'%' or b.mobtel like '%'+@filter_search_text+'%')))");
            }

            pt.Sql = strSql.ToString();
            // Pages are ordered by card code.
            pt.PrimaryKey = "code";
            return db.PageQuery(pt, new
            {
                viptype_id = p.Get("viptype_id").Value,
                filter_type = p.Get("filter_type").Value,
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
            });
        }

        public void add(DbBase db,object data)
        {
            db.Insert("vip_cardvip", data);
        }

        public void del(DbBase db,string id)
        {
            db.Delete("vip_cardvip", new { id = id });
        }

        public void Edit(DbBase db,object data,string id)
        {
            db.Update("vip_cardvip", data, new { id = id });
        }
    }
}
