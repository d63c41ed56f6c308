/*
 * Data access for receipt vouchers: a u_certlist header with u_certlistsub lines, linked through
 * code, which holds the header id. The supplier voucher region copies a voucher into u_certmch and
 * u_certsub. Checkexists rejects a code that was already used as a u_certmch comment prefix, and
 * CheckCertlist rejects lines without st_zy. The Get and Add methods then read the header and
 * lines and insert them into the target tables.
 */
namespace BRARINO.Finance.DataAccess
{
	using Cloud.Public;
	using Cloud.Public.Entity;
	using System;
	using System.Data;
	using System.Data.SqlClient;
	using System.Text;
	using System.Linq;
	public class DAReceiptVoucher
	{
		public void add(DbBase db, object data)
		{
			db.Insert("u_certlist", data);
		}
		public void edit(DbBase db, object data, string id)
		{
			db.Update("u_certlist", data, new { id = id });
		}
		/// <summary>
		/// Removes the header together with all of its lines.
		/// </summary>
		public void del(DbBase db, string id)
		{
			db.Delete("u_certlist", new { id = id });
			db.Delete("u_certlistsub", new { code = id });
		}
		public void editsub(DbBase db, object data, string id)
		{
			db.Update("u_certlistsub", data, new { id = id });
		}
		public void delcertlistsub(DbBase db, string id)
		{
			db.Delete("u_certlistsub", new { id = id });
		}
		/// <summary>
		/// Returns the row of this d_type with the newest cr_date.
		/// </summary>
		public DbObject GetCertlist(DbBase db, int d_type)
		{
			string sql = @"SELECT TOP 1 id,code,set_date,states FROM u_certlist WHERE d_type=@d_type ORDER BY cr_date DESC";
			return db.QueryItem(sql, new { d_type = d_type });
		}
		public DbArray Getlooksub(DbBase db)
		{
			string sql = @"select code,name from b_looksub where 1=1
and code in ('4001','4003')
order by showorder,lookid,name";
			return db.Query(sql);
		}
		/// <summary>
		/// wssums = yfsums - yssums, with nulls treated as 0, so 500 and 200 give 300. yssum is
		/// always returned as 0.
		/// </summary>
		public DbArray GetCertlistsubList(DbBase db, string code)
		{
			string sql = @"SELECT a.id AS certlistsub_id,a.mch_sup_dpt_id,a.boxid,b.merchantid,b.s_name AS merchant_name,a.st_sk_type,a.st_acc_name,a.st_zy,ISNULL(a.yfsums,0) AS yfsums,ISNULL(a.yssums,0) AS yssums,(ISNULL(a.yfsums,0)-ISNULL(a.yssums,0)) AS wssums,0 AS yssum,a.comment FROM u_certlistsub a
               LEFT JOIN dbo.b_merchant b ON a.mch_sup_dpt_id=b.id
               WHERE a.code=@code
               ORDER BY a.boxid";
			return db.Query(sql, new { code = code });
		}
		public DbArray GetCertlistsub(DbBase db, string code)
		{
			string sql = @"SELECT mch_sup_dpt_id FROM u_certlistsub WHERE code=@code";
			return db.Query(sql, new { code = code });
		}
		public DbArray GetMerchant(DbBase db, CloudParamEntity p)
		{
			// The table name is built from PowerDb_name and UserId, so each user reads a separate
			// power_jms table. Only rows with selection 1 and access 1 are returned.
			string sql = @"SELECT * FROM " + p.PowerDb_name + ".dbo.power_jms" + p.UserId + @" WHERE selection=1 AND access = 1;";
			return db.Query(sql);
		}
		public int getBox(DbBase db, string v)
		{
			string sql = @"select isnull(max(boxid),0) as boxid from u_certlistsub where code=@code";
			DbObject row = db.QueryItem(sql, new { code = v });
			return row.GetInt32("boxid");
		}
		public DbObject getBill(DbBase db, string id)
		{
			return db.Single("select id,chk_sure,sure from u_certlist where id=@id", new { id = id });
		}

		#region 生成供应商凭证

		public DbObject GetCertlistToMerchantCert(DbBase db, string id)
		{
			StringBuilder sql = new StringBuilder();
			sql.AppendLine(@"SELECT * FROM dbo.u_certlist WHERE id=@id");
			return db.QueryItem(sql.ToString(), new { id = id });
		}

		public void AddCertlistToMerchantCert(DbBase db, object data)
		{
			db.Insert("u_certmch", data);
		}

		/// <summary>
		/// 获取供应商凭证子表
		/// </summary>
		public DbArray GetCertlistToMerchantCertSub(DbBase db, string id)
		{
			StringBuilder sql = new StringBuilder();
			sql.AppendLine(@"SELECT * FROM dbo.u_certlistsub WHERE code=@id");
			return db.Query(sql.ToString(), new { id = id });
		}

		public void AddCertlistToMerchantCertSub(DbBase db, object data_sub)
		{
			db.Insert("u_certsub", data_sub);
		}
		/// <summary>
		/// Throws as soon as any u_certmch comment begins with code.
		/// </summary>
		public void Checkexists(DbBase db, string code)
		{
			StringBuilder sql = new StringBuilder();
			sql.AppendLine("SELECT * FROM dbo.u_certmch where comment like @code+'%'");
			DbArray list = db.Query(sql.ToString(), new { code = code });
			if (list.Count > 0)
			{
				throw new Exception("已经提交过一次");
			}
		}
		/// <summary>
		/// 检查子表数据是否合法
		/// </summary>
		public DbArray CheckCertlist(DbBase db, string id)
		{
			StringBuilder sql = new StringBuilder();
			sql.AppendLine("SELECT * FROM dbo.u_certlistsub WHERE code=@id");
			DbArray list = db.Query(sql.ToString(), new { id = id });
			foreach (DbObject obj in list)
			{
				if (obj.GetString("st_zy") == null || obj.GetString("st_zy") == "")
				{
					throw new ResultException("有单据未填写金额摘要，不允许生成！");
				}
			}
			return null;
		}

		public DbArray GetCsub(DbBase db, string code)
		{
			string sql = "SELECT * FROM u_certlistsub WHERE code=@code;";
			return db.Query(sql, new { code = code });
		}

		/// <summary>
		/// styledpc is placed as-is inside NOT IN, so it must be a comma-separated SQL value list.
		/// </summary>
		public object GetTargetSetType(DbBase db, CloudParamEntity p, string styledpc)
		{
			StringBuilder sql = new StringBuilder();
			sql.AppendFormat("SELECT id,merchantid,s_name FROM b_merchant WHERE merchantid NOT IN({0});", styledpc);
			return db.Query(sql.ToString());
		}
		#endregion
	}
}
