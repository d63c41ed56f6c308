/*
 * Maintains VIP type discount settings. vip_typedis holds beg_centum to end_centum ranges per
 * brand, box and VIP type, and vip_typedisub holds the discount rows of one vip_typedis row,
 * linked through its code column. Rules in vip_typedis_rule, with their chosen brands in
 * vip_typedis_rule_brand, are expanded by addRule into vip_typedis and vip_typedisub rows whose
 * code points back to the rule, and delRule removes those generated rows again. checkRule throws
 * when no brand has the rule selected. The Jf methods work on the separate vip_typejf_rule tables.
 */
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Vip.DataAccess
{
    public class DAVipTypeDiscount
    {
        public DbArray GetVipCardTypeCentum(DbBase db, CloudParamEntity p)
        {
            StringBuilder Sql = new StringBuilder();
            Sql.AppendLine(@"
SELECT a.id,c.name AS brand_name,boxid,a.viptype_id,b.code +' '+ b.name AS type_name,beg_centum ,end_centum,a.comment 
FROM vip_typedis a
INNER JOIN vip_type b ON a.viptype_id=b.id
INNER JOIN b_looksub c ON a.brand_id=c.id 
WHERE 1=1 and a.brand_id=@brand_id
order by a.boxid,b.code");
            // Returns every range of one brand, ordered by boxid and then by VIP type code; the
            // inner joins drop rows whose type or brand has no matching row.
            return ((DbFactory)db).Query(Sql.ToString(), new { brand_id = p.Get("brand_id").Value });
        }

        public bool GetChkVipCardType(DbBase db, string id, int boxid, string brand_id, string viptype_id)
        {
            StringBuilder Sql = new StringBuilder();
            Sql.AppendLine("SELECT top 1 1 FROM vip_typedis where boxid=@boxid and brand_id=@brand_id AND viptype_id=@viptype_id");
            // With an id given, the row being edited is excluded so it is not counted as its own
            // duplicate; with a blank id every row counts, as for a new record.
            if (!string.IsNullOrWhiteSpace(id))
            {
                Sql.AppendLine(" AND id NOT IN(@id)");
            }
            return ((DbFactory)db).ExistsSql(Sql.ToString(), new { id = id, viptype_id = viptype_id, brand_id = brand_id, boxid = boxid });
        }

        public bool GetChkVipCardBoxid(DbBase db, string id,string brand_id, string boxid)
        {
            StringBuilder Sql = new StringBuilder();
            Sql.AppendLine("SELECT top 1 1 FROM vip_typedis where brand_id=@brand_id AND boxid=@boxid");
            // Same exclusion as GetChkVipCardType, but this checks that a boxid appears once per
            // brand, whatever the type.
            if (!string.IsNullOrWhiteSpace(id))
            {
                Sql.AppendLine(" AND id NOT IN(@id)");
            }
            return ((DbFactory)db).ExistsSql(Sql.ToString(), new { id = id, boxid = boxid, brand_id = brand_id });
        }

        public void AddVipCardTypeCentum(DbBase db, object data)
        {
            ((DbFactory)db).Insert("vip_typedis", data);
        }

        public void EditVipCardTypeCentum(DbBase db, object data, string id)
        {
            ((DbFactory)db).Update("vip_typedis", data, new { id = id });
        }

        /// <summary>
        /// Removes the discount rows whose code is this range's id before the range itself, so no
        /// vip_typedisub row is left pointing at a deleted vip_typedis id.
        /// </summary>
        public void DelVipCardTypeCentum(DbBase db,string id)
        {
            ((DbFactory)db).Delete("vip_typedisub",new { code = id});
            ((DbFactory)db).Delete("vip_typedis", new { id = id});
        }

        public object GetVipCardTypeDiscount(DbBase db, CloudParamEntity p)
        {
            StringBuilder Sql = new StringBuilder();
            Sql.AppendLine(
@"SELECT * FROM vip_typedisub 
WHERE 1=1 and code=@code
ORDER BY code,boxid;");
            return ((DbFactory)db).Query(Sql.ToString(), new { code = p.Get("code").Value });
        }

        public void AddVipCardTypeDiscount(DbBase db, object data)
        {
            ((DbFactory)db).Insert("vip_typedisub", data);
        }

        public void DelVipCardTypeDiscount(DbBase db, string id)
        {
            ((DbFactory)db).Delete("vip_typedisub", new { id = id });
        }

        public void EditVipCardTypeDiscount(DbBase db, object data, string id)
        {
            ((DbFactory)db).Update("vip_typedisub", data, new { id = id });
        }

        public bool GetChkVipCardDisBoxid(DbBase db, string code, string id, int boxid)
        {
            StringBuilder Sql = new StringBuilder();
            // Keeps boxid unique within one code's discount rows; here id is always compared with
            // <>, not only when it is given.
            Sql.AppendLine("SELECT top 1 1 FROM vip_typedisub where code=@code and boxid=@boxid and id<>@id");
            return ((DbFactory)db).ExistsSql(Sql.ToString(), new {code = code, id = id, boxid = boxid});
        }
        
        public void saveRule(DbBase db, object data)
        {
            ((DbFactory)db).Insert("vip_typedis_rule", data);
        }

        public void editRule(DbBase db, object data, string id)
        {
            ((DbFactory)db).Update("vip_typedis_rule", data, new { id = id });
        }


        public DbPageTable getPageRule(DbBase db, DbPageTable pg, CloudParamEntity p)
        {
            StringBuilder Sql = new StringBuilder(
@"SELECT a.*,b.code +' '+b.name AS viptype_name
FROM vip_typedis_rule a,dbo.vip_type b
WHERE a.viptype_id=b.id");
            pg.PrimaryKey = "viptype_name,boxid";
            if (p.CheckParameter("filter_states"))
            {
                Sql.AppendLine(" and a.states = @filter_states");
            }
            if (p.CheckParameter("filter_search_text"))
            {
                // This is a substring match on either code or name, so filter_search_text 01
                // matches a code such as A012.
                Sql.AppendLine(" and ( b.code like '%'+@filter_search_text+'%' \r\nor b.name like '%'+@filter_search_text+'%')");
            }
            pg.Sql = Sql.ToString();
            return ((DbFactory)db).PageQuery(pg, new { filter_states = p.Get("filter_states").Value, filter_search_text = p.Get("filter_search_text").Value });
        }

        public void delRule(DbBase db, string id)
        {
            StringBuilder Sql = new StringBuilder();
            // Discount rows are deleted first, found through the vip_typedis rows generated from
            // the rule (code equal to the rule id), because the second statement deletes those
            // rows and the link would be gone.
            Sql.AppendLine(
@"DELETE a FROM vip_typedisub a
WHERE EXISTS(SELECT 1 FROM vip_typedis t1 WHERE a.code = t1.id AND t1.code=@code);
DELETE FROM vip_typedis WHERE code = @code;");
            ((DbFactory)db).Execute(Sql.ToString(), new { code = id });
        }

        public void checkRule(DbBase db, string id)
        {
            StringBuilder Sql = new StringBuilder();
            Sql.AppendLine("SELECT * FROM dbo.vip_typedis_rule_brand WHERE code = @code AND selection = 1");
            // Throws a ResultException when no brand row of the rule has selection = 1, which
            // stops the operation before anything is written.
            if (!((DbFactory)db).ExistsSql(Sql.ToString(), new { code = id }))
            {
                throw new ResultException("没有品牌启用此规则，不允许此操作！");
            }
        }

        public void saveRuleBrand(DbBase db,object p)
        {
            StringBuilder Sql = new StringBuilder();
            // Rows are matched by new_id alone: a known new_id only changes selection, and any
            // other new_id inserts a row. The brand id arrives as @id and the rule id as @code.
            Sql.AppendLine(
@"MERGE INTO vip_typedis_rule_brand AS a
USING
(
	SELECT @new_id AS id,@id AS brand_id,@selection AS selection,@code AS code
	) b ON a.id = b.id
WHEN NOT MATCHED THEN INSERT(id,code,brand_id,selection)VALUES(b.id,b.code,b.brand_id,b.selection)
WHEN MATCHED THEN UPDATE SET a.selection=b.selection;");
            ((DbFactory)db).Execute(Sql.ToString(), p);
        }

        public void addRule(DbBase db, string id)
        {
            StringBuilder Sql = new StringBuilder();
            // The first statement creates one vip_typedis row per brand selected for the rule,
            // copying the rule's box, type and range and storing the rule id in code. The second
            // adds one vip_typedisub row with boxid 1 for each vip_typedis row carrying that code,
            // including any made earlier. For example, a rule with three selected brands yields
            // three ranges, each with one discount row.
            Sql.AppendLine(
@"--生成vip_typedis表
INSERT INTO vip_typedis(id,brand_id,boxid,viptype_id,beg_centum,end_centum,comment,cr_date,code)
SELECT dbo.func_newid(),a.brand_id,b.boxid,b.viptype_id,b.beg_centum,b.end_centum,b.comment,GETDATE() AS cr_date,
    b.id
FROM vip_typedis_rule_brand a,vip_typedis_rule b
WHERE a.code = b.id AND b.id = @id and a.selection = 1;

--生成vip_typedisub表
INSERT INTO dbo.vip_typedisub(id,code,boxid,beg_discount,end_discount,discount,comment,cr_date)
SELECT dbo.func_newid(),t2.id AS code,1,t1.beg_discount,t1.end_discount,t1.discount,t1.comment,
	GETDATE() AS cr_date
FROM vip_typedis_rule t1,vip_typedis t2
WHERE t1.id = @id AND t1.id = t2.code;");
            ((DbFactory)db).Execute(Sql.ToString(), new { id = id});
        }

        public void delRuleItem(DbBase db,string id)
        {
            StringBuilder Sql = new StringBuilder();
            // Removes the rule and its brand choices; vip_typedis rows generated from it are not
            // touched here, as delRule clears those.
            Sql.AppendLine(
@"DELETE FROM vip_typedis_rule WHERE id = @id;
DELETE FROM vip_typedis_rule_brand WHERE code = @id;");
            ((DbFactory)db).Execute(Sql.ToString(), new { id = id});
        }
    
        public void saveJfRuleBrand(DbBase db, object p)
        {
            // Matched on new_id, as saveRuleBrand; the points rules keep their brands in
            // vip_typejf_rule_brand.
            ((DbFactory)db).Execute(@"MERGE INTO vip_typejf_rule_brand AS a
USING
(
	SELECT @new_id AS id,@brand_id AS brand_id,@selection AS selection,@rule_id AS code
	) b ON a.id = b.id
WHEN NOT MATCHED THEN INSERT(id,code,brand_id,selection)VALUES(b.id,b.code,b.brand_id,b.selection)
WHEN MATCHED THEN UPDATE SET a.selection=b.selection;", p);
        }

        /// <summary>
        /// 会员按款式折扣积分政策，放入临时表，返回表名
        /// </summary>
        public string getJfRuledata(DbBase db, CloudParamEntity p)
        {
            // The rows are copied into the builder's table for @@temptable and left joined to
            // vip_type, so viptype_name is null when the type is missing.
            var sql = new SqlBuilderEntity(db, p);
            sql.AppendLine(@"SELECT a.*,b.name AS viptype_name
into @@temptable
FROM vip_typejf_rule a
LEFT JOIN vip_type b ON a.viptype_id = b.id;");
            sql.Execute();
            return sql.TableName;
        }
}
}
