/*
 * Maintains vip_typecash rules, each tied to a VIP type, and the depots they apply to in
 * vip_typecash_dpt, whose code column holds the rule id. Simple inserts, updates, deletes and
 * existence checks go straight through DbFactory. The depot methods build their SQL with
 * SqlBuilderEntity, and those that call AddPowerDepot read the depot set it places in #dpt. Insert
 * and InsertAll replace a rule's whole depot list: Insert with the permitted depots or none,
 * InsertAll with every depot in b_depot.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using System;
using System.Data;

namespace BRARINO.Vip.DataAccess
{
    public class DAViptypeCash
    {
       public void add(DbBase db, object data)
        {
            ((DbFactory)db).Insert("vip_typecash", data);
        }

        public void update(DbBase db, object data, string id)
        {
            ((DbFactory)db).Update("vip_typecash", data, new { id = id });
        }

        public DbArray QueryDptSub(DbBase db, CloudParamEntity p)
        {
            // The rule is found by its code; because the subquery is compared with =, SQL Server
            // raises an error if more than one rule has that code.
            SqlBuilderEntity sql = new SqlBuilderEntity((DbFactory)db, p);
                sql.Append(@"
SELECT c.depotid,c.s_name depotName,c.helpid,d.merchantid,d.s_name AS merchantName
FROM dbo.vip_typecash a 
INNER JOIN dbo.vip_typecash_dpt b ON a.id = b.code
INNER JOIN dbo.b_depot c ON c.id = b.depot_id
INNER JOIN dbo.b_merchant d ON c.merchant_id = d.id
WHERE a.id = (SELECT id FROM dbo.vip_typecash WHERE code =@code) 
 ORDER BY depotid 
");
                return sql.Query(new { code = p.Get("code").Value });
        }

        public DbArray queryName(DbBase db, CloudParamEntity p,string name)
        {
            SqlBuilderEntity sql = new SqlBuilderEntity((DbFactory)db, p);
            // The name argument is compared with vip_type.id, and the type's code is returned.
            sql.Append(@"select b.code  from vip_type b where b.id=@name        
                                    ");
            return sql.Query(new { name = name} );
        }
        

        public DbArray query(DbBase db, CloudParamEntity p)
        {
            SqlBuilderEntity sql = new SqlBuilderEntity((DbFactory)db, p);
            // begdate and enddate are cut to the first 10 characters of CONVERT style 20, which is
            // the year-month-day part.
            sql.Append(@"select a.id, a.states as states,a.code,a.id as cash_id,a.name AS typecashName,b.code+' '+b.name AS typename,b.name,
                                    a.s_centum ,a.s_money,a.comment,a.cr_name,a.cr_date,CONVERT(VARCHAR(10),a.begdate,20) as begdate,a.start_centum,a.fb_scale,
                                    CONVERT(VARCHAR(10),a.enddate,20) as enddate,a.by_scale,a.dk_scale
                                    FROM vip_typecash a
                                    INNER  JOIN dbo.vip_type b ON a.viptype_id = b.id            
                                    ");
            if (p.CheckParameter("filter_states"))
            {
                sql.AppendLine(" and a.states=@filter_states");
            }
            sql.AppendLine(" ORDER BY viptype_id,a.code,cr_date");
            return sql.Query(new { filter_states = p.Get("filter_states").Value });
        }

        public void Insert(DbBase db, CloudParamEntity p)
        {
            SqlBuilderEntity sql = new SqlBuilderEntity((DbFactory)db, p);
            sql.AddPowerDepot(p);
            // states decides whether the depot list is rebuilt or only cleared; Convert.ToBoolean
            // treats a null value as false.
            if (Convert.ToBoolean(p.Get("states").Value) == true)
            {
                 // #main is dropped first in case it is left over from an earlier run on the
                 // connection, then filled with the rule id paired with every depot in #dpt.
                 // Because the old rows are deleted before the merge, none match, so one row is
                 // inserted per permitted depot.
                 sql.AppendLine(@"
if object_id('tempdb..#main')<>0 drop table #main;
SELECT c.id,a.id code  into #main FROM dbo.vip_typecash a , #dpt c  WHERE a.id=@id

delete from  vip_typecash_dpt where code=@id   

merge into vip_typecash_dpt a
using #main b on (a.code=b.code)
when not matched then insert (id,code,depot_id) values(dbo.func_newid(),b.code,b.id);
");
            }
            else
            {
                // With states false the rule is left with no depots at all.
                sql.AppendLine(@"
delete from vip_typecash_dpt where code=@id  
");
            }
            sql.Execute(new { id = p.Get("id").Value });
        }

        public void InsertAll(DbBase db, CloudParamEntity p,string code)
        {
            SqlBuilderEntity sql = new SqlBuilderEntity((DbFactory)db, p);
            // Same rebuild as Insert, but it pairs the rule with every b_depot row and skips
            // AddPowerDepot; code is the vip_typecash id.
            sql.AppendLine(@"
if object_id('tempdb..#main')<>0 drop table #main;
SELECT c.id,a.id code  into #main FROM dbo.vip_typecash a , b_depot c  WHERE a.id=@code

delete from  vip_typecash_dpt where code=@code   

merge into vip_typecash_dpt a
using #main b on (a.code=b.code)
when not matched then insert (id,code,depot_id) values(dbo.func_newid(),b.code,b.id);
");
            sql.Execute(new { code = code });
        }

        public DataTable queryalldpt(DbBase db, CloudParamEntity p)
        {
            SqlBuilderEntity sql = new SqlBuilderEntity((DbFactory)db, p);
            sql.Append(@"
SELECT a.id,a.depotid,a.s_name AS depotName,a.helpid,b.merchantid,b.s_name AS merchantName
                                    FROM dbo.b_depot a
                                    INNER JOIN dbo.b_merchant b ON a.merchant_id = b.id
");
            // Lists every depot with its merchant, without any permission filter.
            return sql.QueryTable(new {  });
        }

        public DataTable querydpt(DbBase db, CloudParamEntity p)
        {
            SqlBuilderEntity sql = new SqlBuilderEntity((DbFactory)db, p);
            sql.AddPowerDepot(p);
            // Unless all is the literal text all, rows are limited to the depots in #dpt;
            // otherwise they are joined to a table in the CloudPower database instead, even though
            // AddPowerDepot has already run.
            if (p.Get("all").Value != "all")
            {
                sql.Append(@"SELECT a.id,a.depotid,a.s_name AS depotName,a.helpid,b.merchantid,b.s_name AS merchantName
                                    FROM dbo.b_depot a
                                    INNER JOIN dbo.b_merchant b ON a.merchant_id = b.id
                                    INNER JOIN #dpt c on c.id = a.id
                                    WHERE 1=1
                                    ORDER BY a.depotid");
            }
            else
            {
                sql.Append(@"SELECT a.id,a.depotid,a.s_name AS depotName,a.helpid,b.merchantid,b.s_name AS merchantName
                                    FROM dbo.b_depot a
                                    INNER JOIN dbo.b_merchant b ON a.merchant_id = b.id
                                    INNER JOIN CloudPower.dbo.power_dpt1123 c on c.id = a.id
                                    WHERE 1=1
                                    ORDER BY a.depotid");            
            }
            
            return sql.QueryTable(new { });
        }

        public DbArray QueryVipTypeList(DbBase db, CloudParamEntity p)
        {
            SqlBuilderEntity sql = new SqlBuilderEntity((DbFactory)db);
            sql.Append(@"  SELECT id,name FROM dbo.vip_type  ORDER BY code");
            return sql.Query(new { });
        }

        public bool existsInsertCode(DbBase db, object where)
        {
            // where must carry code and id; the id excludes the rule being edited.
            string Sql = "select top 1 1 from vip_typecash where code = @code and id <> @id";
            return ((DbFactory)db).ExistsSql(Sql, where);
        }

        public bool existsName(DbBase db, object where)
        {
            string Sql = "select top 1 1 from vip_typecash where name = @name and id <> @id";
            return ((DbFactory)db).ExistsSql(Sql, where);
        }

        public bool existsViptype(DbBase db, object where)
        {
            // where must carry viptype_id; this confirms the VIP type a cash rule points to
            // exists.
            string Sql = "select top 1 1 from vip_type where id = @viptype_id";
            return ((DbFactory)db).ExistsSql(Sql, where);
        }

        public bool existsVipcode(DbBase db, object where)
        {
            // Has no id exclusion, which suits new rules; existsEditVipcode adds that exclusion
            // for edits.
            string Sql = "select top 1 1 from vip_typecash where code = @code";
            return ((DbFactory)db).ExistsSql(Sql, where);
        }

        public bool existsEditVipcode(DbBase db, object where)
        {
            string Sql = "select top 1 1 from vip_typecash where code = @code " +
                         " and id <> @id";
            return ((DbFactory)db).ExistsSql(Sql, where);
        }
        
        public void edit(DbBase db, object data, object where)
        {
            ((DbFactory)db).Update("vip_typecash", data, where);
        }

        public DbObject getItem(DbBase db, string id)
        {
            return ((DbFactory)db).QueryItem("select * from vip_typecash where id = @id", new { id = id });
        }

        public void del(DbBase db, object where)
        {
            ((DbFactory)db).Delete("vip_typecash", where);
        }
    }
}
