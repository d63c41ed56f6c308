/*
 * Reads a single u_pricechangestytj row by id through DbBase.QueryItem.
 */
namespace BRARINO.Finance.DataAccess
{
	using Cloud.Public;
	using Cloud.Public.Entity;
	using System.Data.SqlClient;
	public class DAPriceChangeTask
	{
		//资料查询
		public DbObject getPricechangeItem(DbBase db,string id)
		{
			string sql = "select * from u_pricechangestytj where id = @id";
			return db.QueryItem(sql, new { id = id });
		}
	}
}
