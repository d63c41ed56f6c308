using Cloud.Public;
using System;
using System.Linq;
using System.Text;

namespace BRARINO.Order.DataAccess
{
    public class DAOrderNetPay
    {
        public DbObject GetPayKey(DbBase db, CloudParamEntity p)
        {
            return db.QueryItem("SELECT * FROM b_user_play_info where user_id=@id", new { id = p.User_Id });
        }

        public void update(DbBase db, string tablename, object values, object where)
        {
            db.Update(tablename, values, where);
        }

        /// <summary>
        /// Returns the first io_type 1 log row for any order_id belonging to the given retail
        /// document; other matching rows are not read.
        /// </summary>
        public DbObject queryLog(DbBase db, string retail_id)
        {
            string sql = @"
select a.orderid,a.paymoney 
from s_netpay_log a
where 
a.order_id in (select bb.order_id from u_retail bb where bb.id=@retail_id) 
and a.io_type=1";
            return db.Single(sql, new { retail_id = retail_id });
        }

        /// <summary>
        /// 网银收款设置窗口
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbArray GetNetPayInfoSetDepot(DbBase db, CloudParamEntity p)
        {
            StringBuilder sql = new StringBuilder();
            sql.AppendLine(@"SELECT a.id,a.depotid,a.s_name AS depot_name 
FROM dbo.b_depot a 
WHERE 1=1");


            // Shop filtering is only added when the filter_depot parameter is present; otherwise
            // every row of b_depot is listed.
            if (p.CheckParameter("filter_depot")) {
                sql.AppendFormat(" and exists({0})", p.GetDepot(1, "a.id"));
            }
            // AppendFormat writes no line break, but ORDER BY still follows a space-free closing
            // parenthesis, which SQL accepts.
            sql.AppendLine("ORDER BY a.depotid");

            return db.Query(sql.ToString(), new { });
        }
        /// <summary>
        /// 网银收款设置窗口的操作员信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public Cloud.Public.Entity.DbPageTable GetNetPayInfoSetOperator(DbBase db, Cloud.Public.Entity.DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder sql = new StringBuilder();
            sql.AppendLine(@"SELECT a.id,userid,username,b.depotid,b.s_name AS depot_name,c.lf_key,c.scr_key,c.apikey,c.signkey,c.update_date,c.update_name
FROM dbo.plat_user a
INNER JOIN dbo.b_depot b ON a.depot_id=b.id 
LEFT JOIN b_user_play_info c ON c.user_id=a.id
WHERE a.depot_id=@depot_id");
            pt.Sql = sql.ToString();
            // The paging key is depotid, yet all rows share one depot_id here, so paging order
            // across these operators rests on how PageQuery handles equal keys.
            pt.PrimaryKey = "depotid";
            return db.PageQuery(pt, new { depot_id = p.Get("depot_id").Value});
        }

        /// <summary>
        /// True when a key row already exists for this user id; callers use it to choose between
        /// insert and edit.
        /// </summary>
        public bool Exists_Operator(DbBase db, CloudParamEntity p)
        {
            StringBuilder sql = new StringBuilder();
            return db.ExistsSql("select * from b_user_play_info where user_id=@id", new { id = p.Get("id").Value });
        }

        public void InsertNetPayInfoSetOperator(DbBase db, object data)
        {
            StringBuilder sql = new StringBuilder();
            db.Insert("b_user_play_info", data);
        }

        public void EditNetPayInfoSetOperator(DbBase db,object data,object where)
        {
            StringBuilder sql = new StringBuilder();
            db.Update("b_user_play_info", data, where);
        }

        /// <summary>
        /// Records a third-party payment (skfs_id 2004) on order id and takes the same amount off
        /// the 2001 row for that code. The MERGE only inserts when no 2004 row exists yet, so a
        /// repeat call leaves both the stored 2004 sum and the 2001 row unchanged.
        /// </summary>
        public void UpdateOrderSkfs(Cloud.Public.DbBase db, string orderid, string id, decimal money, CloudParamEntity p)
        {
            // The UPDATE runs only when the MERGE inserted the 2004 row, and does nothing if there
            // is no 2001 row for this code. Example: 2001 sum 100 and money 30 leaves 2001 at 70
            // with a new 2004 row of 30.
            db.Execute(@"
--插入空的第三方支付金额
MERGE INTO dbo.u_orderpcskfs AS aa 
USING
(
	SELECT @code AS code,id AS skfs_id,value_bit AS byfcalc
	FROM view_skfs 
	WHERE id=@skfs_id
) AS bb ON aa.code=bb.code AND aa.skfs_id=bb.skfs_id
WHEN NOT MATCHED THEN INSERT(id,code,skfs_id,sums,byfcalc,cr_name,cr_date,skfs_code)
VALUES(dbo.func_newid(),@code,@skfs_id,@money,bb.byfcalc,@cr_name,GETDATE(),@orderid);

IF @@ROWCOUNT > 0
UPDATE a SET a.sums=a.sums-@money
FROM dbo.u_orderpcskfs a
WHERE code=@code AND a.skfs_id='2001'"
, new { code = id, skfs_id = "2004", cr_name = p.UserName ,orderid=orderid, money = money});
        }
    }
}
