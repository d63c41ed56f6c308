/*
 * Maintains VIP type areas in vip_type_area and the depots assigned to them in vip_type_areadpt.
 * The plain methods pass where objects built by the caller straight to DbFactory. adddepot and
 * deldepot first have AddPowerDepot fill #dpt from p, then add or remove depots within that set.
 */
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Vip.DataAccess
{
    public class DAViptypeArea
    {
        public bool existsData(DbBase db, object where)
        {
            // where must carry id, code and name; the result is true when any other area uses the
            // same code or name.
            return ((DbFactory)db).ExistsSql("select top 1 1 from vip_type_area where (id<>@id) and(code=@code or name = @name)", where);
        }

        public void add(DbBase db, object data)
        {
            ((DbFactory)db).Insert("vip_type_area", data);
        }

        public void edit(DbBase db, object data, string id)
        {
            ((DbFactory)db).Update("vip_type_area", data, new { id = id });
        }

        public DbObject getItem(DbBase db, object where)
        {
            return ((DbFactory)db).QueryItem("select * from vip_type_area where id = @id", where);
        }

        public void del(DbBase db, object where)
        {
            ((DbFactory)db).Delete("vip_type_area", where);
        }

        public void adddepot(DbBase db, CloudParamEntity p, string code)
        {
            SqlBuilderEntity sql = new SqlBuilderEntity((DbFactory)db);
            sql.AddPowerDepot(p);
            // A depot already in vip_type_areadpt under any code is skipped, so this insert links
            // each depot to one area at most.
            sql.AppendLine(@"insert into vip_type_areadpt(id,code,depot_id,cr_date,cr_name)
select dbo.func_id(),@code,id,getdate(),@username
from #dpt
where id not in(select depot_id from vip_type_areadpt);");
            sql.Execute(new { code = code, username = p.UserName });
        }

        public void deldepot(DbBase db, CloudParamEntity p, string code)
        {
            SqlBuilderEntity sql = new SqlBuilderEntity((DbFactory)db);
            sql.AddPowerDepot(p);
            sql.AppendLine(@"delete from vip_type_areadpt where code = @code 
and depot_id in(select id from #dpt);");
            sql.Execute(new { code = code });
        }
    }
}
