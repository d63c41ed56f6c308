/*
 * Lookups for quota-related bills. Quota, move plan and sell headers are each read together with
 * the parentid of their depot. Other methods test whether u_quota_sp rows exist for a cz_id, or
 * load a filtered u_quota_sp list into a temporary table.
 */
namespace BRARINO.Finance.DataAccess
{
	using Cloud.Public;
	using Cloud.Public.Entity;
	using System.Data.SqlClient;
	public class DAQuotaSp
	{
		/// <summary>
		/// Because of the inner join, no row comes back when the quota's depot is missing from
		/// b_depot.
		/// </summary>
		public DbObject getQuota(DbBase db, string id)
		{
			string sql = @"select a.*,b.parentid from u_quota a,b_depot b where a.id = @id and a.depot_id = b.id;";
			return db.QueryItem(sql, new { id = id });
		}
        public DbObject getMsellplan(DbBase db, string id)
        {
            string sql = @"select a.*,b.parentid from u_moveplan a,b_depot b where a.id = @id and a.depot_id = b.id;";
            return db.QueryItem(sql, new { id = id });
        }

        /// <summary>
        /// True when a u_quota_sp row with chk_sure 0 exists for this cz_id.
        /// </summary>
        public bool existsForm(DbBase db, string id)
        {
            string sql = "SELECT id FROM dbo.u_quota_sp WHERE chk_sure = 0 AND cz_id = @id";
            return db.ExistsSql(sql, new { id = id });
        }

        /// <summary>
        /// True when a row with chk_sure 1 exists for this cz_id and its end_date is today or
        /// later. Only the date part of GETDATE is compared.
        /// </summary>
        public bool existsForm2(DbBase db, string id)
        {
            string sql = "SELECT id FROM dbo.u_quota_sp WHERE chk_sure = 1 AND cz_id = @id and CAST(GETDATE() AS DATE) <= end_date;";
            return db.ExistsSql(sql, new { id = id });
        }

        public string getDataTable(DbBase db, CloudParamEntity p)
        {
            SqlBuilderEntity sbe = new SqlBuilderEntity(db,p );
            sbe.AddPowerMerchant(p);

            // show_id numbers the rows from the newest set_date down.
            sbe.AppendLine(@"SELECT  ROW_NUMBER()OVER(ORDER BY set_date DESC) AS show_id,a.*, 
    b.depotid as setdepotid,b.s_name as setdepot_name,
    c.depotid as depotid,c.s_name as depot_name,
    d.merchantid
INTO @@temptable
FROM dbo.u_quota_sp  a
left join view_b_depot b on a.setdepot_id = b.id 
left join view_b_depot c on a.depot_id = c.id
left join view_b_merchant d on a.merchant_id = d.id
where a.merchant_id in(select id from #jms)");
            sbe.AppendLine(" and a.set_date between @begdate and @enddate");
            // Filter codes are offset by one, so 0 means no filter. For example, filter_states 2
            // binds 1 and matches states = 1.
            if (p.Get("filter_states").AsInt32 > 0)
            {
                sbe.AppendLine(" and a.states = @filter_states");
            }
            if (p.Get("filter_type").AsInt32 > 0)
            {
                sbe.AppendLine(" and a.d_type = @filter_type");
            }
            
            sbe.Execute(new { begdate = p.Get("filter_begdate").Value, enddate = p.Get("filter_enddate").Value, filter_states = p.Get("filter_states").AsInt32 - 1, filter_type = p.Get("filter_type").AsInt32 - 1 });
            return sbe.TableName;
        }

        public DbObject getSell(DbBase db, string id)
        {
            string sql = @"select a.*,b.parentid from u_sell a,b_depot b where a.id = @id and a.depot_id = b.id;";
            return db.QueryItem(sql, new { id = id });
        }
    }
}
