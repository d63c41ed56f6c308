/*
 * Reads, writes and checks rows of the u_logistics table, keyed either by the code column or by
 * id. It also looks up a depot row by either of its two identifiers, and loads logistics data for
 * a list of sell bills into a temporary table. Each method uses the database object it is given.
 * Where that parameter is declared as DbBase, the method casts it to DbFactory, so passing any
 * other DbBase throws InvalidCastException. existsExpNumber is a guard: it throws instead of
 * returning a result. getFormList returns a table name rather than rows.
 */
using System.Linq;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Quota.DataAccess
{
    /// <summary>
    ///  物流单
    /// </summary> 
    public class DAEditLogistics
    {
        /// <summary>
        /// 查询数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public DbArray query(DbBase db, string code)
        {
            // Returns every logistics row whose code matches, so the caller gets a DbArray that
            // may be empty or hold several rows.
            string s = "select * from u_logistics where code=@code";
            return ((DbFactory)db).Query(s, new { code });
        }

        /// <summary>
        ///  单个数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public DbObject getItem(DbFactory db, string code)
        {
            // The LEFT JOIN keeps the logistics row even when no u_express row has cz_id equal to
            // the code; chk_sure is then null.
            var ret = db.QueryItem(@"select a.*,b.set_sure  AS chk_sure
FROM u_logistics a
LEFT JOIN dbo.u_express b ON a.code = b.cz_id
where a.code = @code",new {code});
            return ret;
        }

        /// <summary>
        /// 写入数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void add(DbBase db, object data)
        {
            ((DbFactory)db).Insert("u_logistics", data);
        }

        /// <summary>
        /// 更新数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="v"></param>
        public void edit(DbBase db, object data, string v)
        {
            ((DbFactory)db).Update("u_logistics", data, new { id = v });
        }

        /// <summary>
        /// 更新数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="where"></param>
        public void edit2(DbBase db, object data,object where)
        {
            ((DbFactory)db).Update("u_logistics", data, where);
        }

        /// <summary>
        /// 是否存在
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool existsItem(DbFactory db, string id)
        {
            // Compares against the code column, not id; the anonymous property named id only binds
            // the @id placeholder.
            return db.ExistsSql("select 1 from u_logistics where code = @id", new { id });
        }

        /// <summary>
        /// 写入单个数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void addItem(DbFactory db, object data)
        {
            // Same insert as add, but takes a DbFactory directly, so no cast happens.
            db.Insert("u_logistics", data);
        }

        /// <summary>
        /// 获取单个数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="depot_id"></param>
        /// <param name="depotid"></param>
        /// <returns></returns>
        public DbObject getDepot(DbFactory db, string depot_id,string depotid)
        {
            // A row qualifies when either condition holds: depot_id is matched against the id
            // column and depotid against the depotid column, so a caller can supply whichever
            // identifier it has.
            return db.QueryItem(@"select * from b_depot where id = @depot_id or depotid = @depotid",new { depot_id, depotid });
        }

        /// <summary>
        /// 检查快递单号是否已经存在
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        public void existsExpNumber(DbBase db, object p)
        {
            // p must carry id and exp_number. The row with the caller's own id is skipped, and
            // rows with a null or empty exp_number never count as a clash.
            string s = @"SELECT TOP 1 1 FROM dbo.u_logistics 
WHERE id <> @id AND ISNULL(exp_number,'')<> ''
	AND exp_number = @exp_number";
            if (((DbFactory)db).ExistsSql(s, p))
            {
                // A clash aborts the calling operation with a ResultException carrying the message
                // shown to the user.
                throw new ResultException("快递单号已经被其它单据占用！");
            }
        }

        public string getFormList(DbBase db, DbArray data)
        {
            // u_sell drives the query and every join is LEFT, so a sell bill without a logistics
            // row still appears with null b.* columns. The EXISTS keeps only bills whose id is
            // listed in @form_list.
            string s = @"select b.*,a.code AS bill_code,
	c.depotid AS setdepotid,c.s_name AS setdepot_name,
	d.depotid AS depotid,d.s_name AS depot_name
into @@temptable
from u_sell a
LEFT JOIN dbo.u_logistics b ON a.id = b.code 
LEFT JOIN dbo.b_depot c ON a.setdepot_id = c.id
LEFT JOIN dbo.b_depot d ON a.depot_id = d.id
WHERE EXISTS(SELECT 1 FROM @form_list t1 WHERE t1.value = a.id);";
            // The ids from data are registered as the @form_list key list on db before Execute
            // runs, so the statement can read them; Execute itself gets no extra parameters.
            SqlBuilderEntity sb = new SqlBuilderEntity((DbFactory)db);
            sb.AppendLine(s);
            ((DbFactory)db).AddParameterKeyList("@form_list", data.AsTableForKey("id",""));
            sb.Execute((object)null);
            // The caller receives the builder's table name, not rows, and queries that table for
            // the results.
            return sb.TableName;
        }
    }
}
