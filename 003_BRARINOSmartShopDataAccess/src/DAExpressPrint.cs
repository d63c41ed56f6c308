/*
 * Reads what is needed to print express waybills for u_sell documents and stores the printed
 * results. GetItem and GetLogisticsItem combine the sale with its u_logistics row and with the
 * carrier settings in c_exp for the sale's depot. QueryExpsName chains three lookups, reusing the
 * sale's depot for both the API id and the carrier match. Printed waybills are kept as one
 * c_exp_ref header per sale plus c_exp_refsub rows. DelRef removes both levels, and AddRef and
 * AddRefSub write them back.
 */
using System.Linq;
using System.Text;
using Cloud.Public.Entity;
using Cloud.Public;

namespace BRARINO.SmartShop.DataAccess
{
    public class DAExpressPrint
    {
        /// <summary>
        /// 获取单据信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject GetItem(DbBase db, string id)
        {
            // exp_remark carries the depot's depotid. The LEFT JOIN returns a sale that has no
            // logistics row, with exptype '' and exp_rough_extra 0.00. A sale whose depot is
            // missing from b_depot returns nothing.
            var sql = @"
select 
       a.* ,
       b.depotid AS exp_remark,
	   ISNULL(u.exptype,'') AS exptype,
       CONVERT(DECIMAL(18, 2), ISNULL(u.exp_rough_extra, 0)) AS exp_rough_extra
FROM   u_sell a
       INNER JOIN dbo.b_depot b ON a.depot_id = b.id
       left join u_logistics u on a.id=u.code
where a.id=@id
";
            return ((DbFactory)db).QueryItem(sql, new { id = id });
        }
        /// <summary>
        /// 获取物流信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="depot_id"></param>
        /// <returns></returns>
        public DbObject GetLogisticsItem(DbBase db, string id, string depot_id)
        {
            // c_exp is matched on carrier name, express type and depot. exp_weight defaults to '1'
            // when null or empty. The pay type name is looked up in b_looksub from exp_fkfs,
            // falling back to c_exp's payType. valinsPay and collection take the u_logistics value
            // first, then c_exp, then 0.
            var sql = @"
SELECT
         a.get_name ,
         a.get_phone ,
         a.get_address ,
         a.set_name ,
         a.set_phone ,
         a.set_address ,
         ISNULL(a.exptype,'') AS exptype,
         (CASE WHEN ISNULL(exp_weight,'')='' THEN '1' ELSE ISNULL(exp_weight,'') END) AS exp_weight,
         CONVERT(DECIMAL(18, 2), ISNULL(a.exp_rough_extra, 0)) AS exp_rough_extra,
         --ISNULL(a.exp_fkfs,b.payType) as exp_fkfs, --支付方式
		 (SELECT l.value_str FROM dbo.b_looksub l WHERE l.code='2023'AND l.name=isnull(a.exp_fkfs,b.payType)) AS payType, --支付方式
		 isnull(a.valins_pay,(CASE WHEN ISNULL(b.valinsPay,'')='' THEN 0 ELSE ISNULL(b.valinsPay,'0') END)) as valinsPay, --保价额度
		 isnull(a.collection,(CASE WHEN ISNULL(b.collection,'')='' THEN 0 ELSE ISNULL(b.collection,'0') END)) as collection --代收货款额度
FROM     u_logistics a
     LEFT JOIN c_exp b ON a.exp_name=b.name AND a.exptype=b.exptype AND b.depot_id=@depot_id
where a.code=@id
";
            return ((DbFactory)db).QueryItem(sql, new { id = id, depot_id = depot_id });
        }
        public DbObject GetCexpItem(DbBase db, string depot_id)
        {
            // TOP 1 has no ORDER BY, so when a depot has several active carriers, which one is
            // returned is not fixed.
            var sql = @"
select 
top 1 a.*
from c_exp a 
where a.depot_id=@depot_id and a.states=1
";
            return ((DbFactory)db).QueryItem(sql, new { depot_id = depot_id });
        }
        public DbObject GetCexpRefItem(DbBase db, string id)
        {
            var sql = @"
select 
a.*
from c_exp_ref a 
where a.sell_id=@id
";
            return ((DbFactory)db).QueryItem(sql, new { id = id });
        }
        /// <summary>
        /// 获取调出门店信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="depot_id"></param>
        /// <returns></returns>
        public DbObject GetDepotItem(DbBase db, string depot_id)
        {
            var sql = @"
select 
a.*
from b_depot a 
where a.id=@depot_id
";
            return ((DbFactory)db).QueryItem(sql, new { depot_id = depot_id });
        }
        /// <summary>
        /// 查询单据面单信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray QueryRefInfos(DbBase db, string id)
        {
            // Returns each stored waybill of the sale with the header's kuaidicom and kuaidinum,
            // plus a label built from show_order, in show_order order.
            var str = "SELECT a.*,b.kuaidicom,b.kuaidinum,'面单' + CAST(a.show_order AS VARCHAR(50)) AS show_order_str\r\n"
                + "FROM c_exp_refsub AS a \r\nINNER JOIN c_exp_ref AS b ON a.code = b.id\r\nWHERE b.sell_id = @id\r\nORDER BY a.show_order ASC;";
            return ((DbFactory)db).Query(str, new { id = id });
        }
        /// <summary>
        /// 查询快递公司名称
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject QueryExpsName(DbBase db, string id)
        {
            // The first three queries each take a single row, so a missing sale, logistics row or
            // API setting leaves the later parameters without a value. GROUP BY api_siid still
            // yields one item when the depot has several. The final query keeps active c_exp rows
            // of the depot whose inner_code equals the comment of the b_looksub entry named
            // exp_name.
            var u_sell = ((DbFactory)db).QueryItem("SELECT depot_id FROM u_sell WHERE id = @id", new { id = id });
            var u_logistics = ((DbFactory)db).QueryItem("SELECT exp_name,exptype AS exp_type,exp_rough_extra FROM dbo.u_logistics WHERE code = @id", new { id = id });
            var expapi = ((DbFactory)db).QueryItem("SELECT api_siid AS api_siid FROM dbo.c_expapi AS a WHERE a.depot_id = @depot_id GROUP BY api_siid", new { depot_id = u_sell.GetString("depot_id") });
            var sqlStb = @"
SELECT a.name,inner_code,@exp_type AS exp_type,@exp_rough_extra AS exp_rough_extra,ISNULL(@api_siid, '') AS api_siid
FROM dbo.c_exp AS a
INNER JOIN (
	SELECT *
	FROM dbo.b_looksub AS k1
	WHERE code = '2004' AND k1.name = @exp_name
) AS b ON a.inner_code = b.comment
WHERE a.states = 1 AND a.depot_id = @depot_id
GROUP BY a.depot_id,a.name,inner_code";
            return ((DbFactory)db).QueryItem(sqlStb.ToString(),
                new { api_siid = expapi.GetString("api_siid"), depot_id = u_sell.GetString("depot_id"), exp_name = u_logistics.GetString("exp_name"), exp_type = u_logistics.GetString("exp_type"), exp_rough_extra = u_logistics.GetString("exp_rough_extra") });
        }
        /// <summary>
        /// 查询快递类型快递公司名称
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray QueryExpsTypeName(DbBase db, string id)
        {
            // Returns the distinct carrier name, express type and expygfy for active c_exp rows in
            // the sale's depot.
            var u_sell = ((DbFactory)db).QueryItem("SELECT depot_id FROM u_sell WHERE id = @id", new { id = id });
            var sqlStb = new StringBuilder();
            sqlStb.AppendLine(@"
SELECT b.name AS exp_name,a.exptype AS exp_type,a.expygfy
FROM dbo.c_exp AS a 
INNER JOIN dbo.b_looksub AS b ON a.inner_code = b.comment
WHERE a.states = 1 AND a.depot_id = @depot_id
GROUP BY b.name,a.exptype,a.expygfy");
            return ((DbFactory)db).Query(sqlStb.ToString(),
                new { depot_id = u_sell.GetString("depot_id") });
        }
        public DbArray QueryCexps(DbBase db, string depot_id)
        {
            // The grouping collapses duplicate active carriers per depot into one row each, with a
            // null by_default read as 0.
            var sql = @"
SELECT a.inner_code,a.name,ISNULL(a.by_default, 0) AS by_default
FROM dbo.c_exp AS a
WHERE a.depot_id = @depot_id AND a.states = 1
GROUP BY a.inner_code,a.name,ISNULL(a.by_default,0)
ORDER BY a.inner_code ASC;";
            return ((DbFactory)db).Query(sql, new { depot_id = depot_id });
        }
        /// <summary>
        /// 获取装箱单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray QueryTmBoxs(DbBase db, string id)
        {
            // Box ids come back in sellbox order.
            var sql = @"
select 
a.id
from u_tmbox a 
where a.cz_id=@id
order by a.sellbox asc;
";
            return ((DbFactory)db).Query(sql, new { id = id });
        }
        public void DelRef(DbBase db, string sell_id)
        {
            // The header id is looked up by sell_id, and its detail rows are deleted before the
            // header itself. If several headers share the sell_id, the variable holds only one of
            // them.
            var sql = string.Format(@"
declare @id varchar(50)='';
select @id=id from c_exp_ref where sell_id=@sell_id;

delete from c_exp_refsub where code=@id;
delete from c_exp_ref where id=@id;
");
            ((DbFactory)db).Execute(sql, new { sell_id = sell_id });
        }
        /// <summary>
        /// 打印保存主信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddRef(DbFactory db, object data)
        {
            db.Insert("c_exp_ref", data);
        }
        /// <summary>
        /// Copies every row of the caller-named table, which must have the six listed columns. An
        /// empty parameter object is passed because the SQL has no parameters.
        /// </summary>
        public void AddRefSub(DbBase db, string tableName)
        {
            var sql = string.Format(@"
insert into c_exp_refsub(id,code,tmbox_id,task_id,show_order,base64_str)
select id,code,tmbox_id,task_id,show_order,base64_str from {0} a
", tableName);
            ((DbFactory)db).Execute(sql, new { });
        }
    }
}
