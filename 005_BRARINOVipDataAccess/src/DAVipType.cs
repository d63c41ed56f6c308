/*
 * Data access for VIP types in vip_type and the tables linked to them: per-brand rates in
 * vip_typebrand, area links in vip_typearea, and one parameter row per type in vip_type_param.
 * Every method casts the DbBase it is given to DbFactory and runs one insert, update, delete,
 * existence check or query. The methods share no state, so any ordering is up to the caller, such
 * as calling existsItem before add or edit, or existsBrand before choosing editBrandSet or
 * addBrandSet.
 */
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Vip.DataAccess
{
    public class DAVipType
    {
        public void add(DbBase db, object data)
        {
            ((DbFactory)db).Insert("vip_type", data);
        }

        public void edit(DbBase db, object data, string id)
        {
            ((DbFactory)db).Update("vip_type", data, new { id = id });
        }

        /// <summary>
        /// True when a type with any other id already uses the code or the name; either match is
        /// enough, and the id exclusion keeps an edited type from colliding with itself.
        /// </summary>
        public bool existsItem(DbBase db, string id, string code, string name)
        {
            return ((DbFactory)db).ExistsSql("select top 1 1 from vip_type where id<>@id and (code=@code or name = @name)", new { id = id, code = code, name = name });
        }

        public void del(DbBase db, string id)
        {
            ((DbFactory)db).Delete("vip_type", new { id = id });
        }

        public DbArray query(DbBase db, CloudParamEntity p)
        {
            // ticket_name is empty when no ticket is linked; otherwise it is the ticket name
            // followed by its value in parentheses, with a null value read as 0 and cast to two
            // decimals, so 12.5 shows as 12.50.
            StringBuilder Sql = new StringBuilder(@"select a.*,
	CASE WHEN  b.id IS NULL THEN '' 
	    ELSE b.name+' （面值/折扣：'+LTRIM(CAST(ISNULL(b.ticket_value,0.00) AS NUMERIC(12,2))) + '）'  END AS ticket_name
FROM vip_type a
left join dbo.view_vip_ticket b ON a.ticket_id = b.id");
            if (p.CheckParameter("filter_states"))
            {
                // The where clause is added only when filter_states is given, so without it every
                // type is returned.
                Sql.AppendLine(" where a.states=@filter_states");
            }
            Sql.AppendLine(" order by code");

            return ((DbFactory)db).Query(Sql.ToString(), new { filter_states = p.Get("filter_states").ToInt32() });
        }

        public void editDefault(DbBase db, string id)
        {
            // The first statement clears the flag on every type and the second sets it on one,
            // which leaves at most one default; if the id matches no row, no type is default
            // afterward.
            string Sql =
@"update vip_type set param_default=0;
update vip_type set param_default=1 where id=@id;";
            ((DbFactory)db).Execute(Sql, new { id = id });
        }

        public DbArray getTypeBrand(DbBase db, string code)
        {
            // Starts from the active b_looksub rows with code '1000' and left joins the settings
            // of the given type, so each such brand appears even without a vip_typebrand row, then
            // with a null id and byrate and bycentum of 0; the code argument is matched against
            // viptype_id.
            string Sql =
@"SELECT b.id,a.id AS brand_id,a.name AS brand_name,a.lookid AS brand_code,
	ISNULL(b.byrate,0) AS byrate,ISNULL(b.bycentum,0) AS bycentum,
    vipcentum
FROM dbo.b_looksub a
LEFT JOIN dbo.vip_typebrand b ON a.id=b.brand_id AND b.viptype_id=@code
WHERE a.states = 1 AND a.code='1000'
ORDER BY a.lookid,a.name;";
            return ((DbFactory)db).Query(Sql, new { code = code });
        }

        public bool existsBrand(DbBase db, string id, string brand_id)
        {
            string Sql =
@"select top 1 1 from vip_typebrand where viptype_id=@id
    and brand_id=@brand_id";
            return ((DbFactory)db).ExistsSql(Sql, new { id = id, brand_id = brand_id });
        }

        public void editBrandSet(DbBase db, string id, string v, object data)
        {
            ((DbFactory)db).Update("vip_typebrand", data, new { viptype_id = id, brand_id = v });
        }

        public void addBrandSet(DbBase db, object data)
        {
            ((DbFactory)db).Insert("vip_typebrand", data);
        }

        public DbObject getItem(DbBase db, string code)
        {
            return ((DbFactory)db).QueryItem("select * from vip_type where id = @code", new { code = code });
        }

        public DbObject getAreaItem(DbBase db, string id)
        {
            return ((DbFactory)db).QueryItem("select * from vip_type_area where id = @id", new { id = id });
        }

        public void updateVipTypeArea(DbBase db, object data)
        {
            StringBuilder Sql = new StringBuilder();
            // Delete then insert replaces the link for one code and typearea_id pair, so repeating
            // the call still leaves one row; data must carry code, typearea_id, username, by1 and
            // by2.
            Sql.AppendLine(@"delete from vip_typearea where code = @code and typearea_id = @typearea_id;
insert into vip_typearea(id,code,typearea_id,cr_name,cr_date,by1,by2)
values(dbo.func_id(),@code,@typearea_id,@username,getdate(),@by1,@by2);");
            ((DbFactory)db).Execute(Sql.ToString(), data);
        }

        public DbArray GetVipDayParam(DbBase db,string id)
        {
            // The parameter row is first read into variables; when none exists @viptype_id stays
            // null, the filter on subquery a drops its only row, and the result is empty.
            // Otherwise each Value element of json_param becomes one row next to the type's
            // settings, and a null or empty array still gives one row with a null value because of
            // the left join.
            return ((DbFactory)db).Query(
@"
DECLARE @viptype_id BIGINT,@dtype INT,@json_param VARCHAR(4000),@by_enable INT,@discount NUMERIC(18,6),@centum NUMERIC(18,6)
SELECT @viptype_id = @id,
       @dtype = dtype ,
       @json_param = json_param ,
       @by_enable = by_enable ,
       @discount = discount ,
       @centum = centum 
FROM vip_type_param WHERE viptype_id = @id

SELECT * 
FROM (
	SELECT @viptype_id AS viptype_id,@dtype AS dtype,@by_enable AS by_enable,@discount AS discount,@centum AS centum
    WHERE ISNULL(@viptype_id,'') != ''
) AS a
LEFT JOIN
( 
	SELECT @id AS viptype_id,json.StringValue AS value
	FROM fn_parsejsonarray(ISNULL(@json_param,'[]')) AS json
	WHERE json.NAME = 'Value'
) AS b ON a.viptype_id = b.viptype_id", new { id = id });
        }

        /// <summary>
        /// MERGE keyed on viptype_id updates the type's existing parameter row or inserts it, so
        /// each type keeps a single row; the five values are passed as read from p.
        /// </summary>
        public void SaveVipDayParam(DbBase db,string id,CloudParamEntity p)
        {
            ((DbFactory)db).Execute(
@"
MERGE INTO vip_type_param AS aa 
USING
(
	SELECT @viptype_id AS viptype_id,
           @dtype AS dtype,
           @json_param AS json_param,
           @by_enable AS by_enable,
           @discount AS discount,
           @centum AS centum
) AS bb ON aa.viptype_id = bb.viptype_id
WHEN MATCHED THEN UPDATE SET aa.dtype = bb.dtype,
                             aa.json_param =  bb.json_param,
                             aa.by_enable =  bb.by_enable,
                             aa.discount =  bb.discount,
                             aa.centum =  bb.centum
WHEN NOT MATCHED THEN INSERT(viptype_id,dtype,json_param,by_enable,discount,centum)
VALUES(bb.viptype_id,bb.dtype,bb.json_param,bb.by_enable,bb.discount,bb.centum);", new {viptype_id = id,
                 dtype = p.Get("dtype").Value, json_param = p.Get("json_param").Value,
                 by_enable = p.Get("by_enable").Value, discount = p.Get("discount").Value,
                 centum = p.Get("centum").Value });

        }
    }
}
