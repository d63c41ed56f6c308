/*
 * Reads and writes each depot's day-end monitor date: u_depotdayend holds at most the one current
 * row per depot that the MERGE statements keep, and u_depotdayend_log takes an inserted history
 * row per change. The batch methods and the two listing queries work on the depot ids in the temp
 * table #dpt, which the statements join after AddPowerDepot is called on the same builder. The
 * single methods take one @depot_id instead. The Set and Log methods read the same fields, so one
 * data object can feed both.
 */
using System;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Depot.DataAccess
{
    public class DADepotDayEndMonitor
    {
        /// <summary>
        /// 仓库日结监控查询 
        /// </summary>
        public DbArray QueryDepotDayEndMonitor(DbBase db, CloudParamEntity p)
        {
            SqlBuilderEntity sql = new SqlBuilderEntity(db);
            // AddPowerDepot runs before the SQL is appended because the statement joins #dpt,
            // which limits the rows to its depot ids.
            sql.AddPowerDepot(p);
            // The LEFT JOIN to u_depotdayend keeps depots that have never been set; for them
            // dayend_date, update_date and update_name come back NULL. in_date is the server's
            // current time, the same for every row.
            sql.AppendLine(@"
SELECT a.id AS depot_id,a.states,a.st_area,b.merchantid AS one_merchantid,b.s_name AS one_merchant_name,
       c.merchantid AS two_merchantid, c.s_name AS two_merchant_name,
       a.depotid, a.s_name AS depot_name, e.typename, GETDATE() AS in_date,
       d.dayend_date,d.up_date AS update_date,d.up_name AS update_name
FROM dbo.b_depot AS a(NOLOCK)
INNER JOIN dbo.b_merchant AS b(NOLOCK) ON a.parentid = b.id
INNER JOIN dbo.b_merchant AS c(NOLOCK) ON a.merchant_id = c.id
LEFT JOIN dbo.u_depotdayend AS d ON a.id = d.depot_id
INNER JOIN dbo.view_dptype AS e ON a.d_type = e.d_type
INNER JOIN #dpt AS f ON a.id = f.id");
            // The statement has no parameters, so an empty object is passed.
            return sql.Query(new { });
        }

        /// <summary>
        /// 批量设置仓库日结监控日期
        /// </summary>
        public void BatchSetDepotDayEndMonitorDate(DbBase db, Object data, CloudParamEntity p)
        {
            SqlBuilderEntity sql = new SqlBuilderEntity(db);
            sql.AddPowerDepot(p);
            // Matched depots only get new dayend_date, up_date and up_name. New rows reuse
            // @up_date and @up_name as both the creation and the update values.
            sql.AppendLine(@"
MERGE dbo.u_depotdayend AS aa 
USING
(
	SELECT a.id AS depot_id
	FROM dbo.b_depot AS a
    INNER JOIN #dpt AS b ON a.id = b.id
) AS bb ON aa.depot_id = bb.depot_id
WHEN MATCHED THEN UPDATE SET aa.dayend_date = @dayend_date,aa.up_date = @up_date,aa.up_name = @up_name
WHEN NOT MATCHED THEN INSERT(depot_id,dayend_date,cr_date,cr_name,up_date,up_name)
VALUES(bb.depot_id,@dayend_date,@up_date,@up_name,@up_date,@up_name);");
            // data must supply dayend_date, up_date and up_name; no depot id is needed because the
            // depots come from #dpt.
            sql.Execute(data);
        }

        /// <summary>
        /// 批量设置仓库日结监控记录日志
        /// </summary>
        public void BatchSetDepotDayEndMonitorDateLog(DbBase db, Object data, CloudParamEntity p)
        {
            SqlBuilderEntity sql = new SqlBuilderEntity(db);
            sql.AddPowerDepot(p);
            // Inserts one log row per depot in #dpt, each with a new id from func_newid and
            // @up_date and @up_name as its creation values.
            sql.AppendLine(@"
INSERT INTO dbo.u_depotdayend_log(id,depot_id,dayend_date,cr_date,cr_name)
SELECT dbo.func_newid() AS id,a.id AS depot_id,@dayend_date,@up_date,@up_name
FROM dbo.b_depot AS a
INNER JOIN #dpt AS b ON a.id = b.id");
            sql.Execute(data);
        }


        /// <summary>
        /// 设置仓库日结监控日期
        /// </summary>
        public void SetDepotDayEndMonitorDate(DbBase db, Object data)
        {
            StringBuilder sb = new StringBuilder();
            // Same upsert as the batch version but for the single depot in @depot_id, so data must
            // also carry depot_id.
            sb.AppendLine(@"
MERGE dbo.u_depotdayend AS aa 
USING
(
	SELECT @depot_id AS depot_id
) AS bb ON aa.depot_id = bb.depot_id
WHEN MATCHED THEN UPDATE SET aa.dayend_date = @dayend_date,aa.up_date = @up_date,aa.up_name = @up_name
WHEN NOT MATCHED THEN INSERT(depot_id,dayend_date,cr_date,cr_name,up_date,up_name)
VALUES(bb.depot_id,@dayend_date,@up_date,@up_name,@up_date,@up_name);");
            db.Execute(sb.ToString(), data);
        }

        /// <summary>
        /// 获取仓库日结监控日期
        /// </summary>
        public DbObject GetDepotDayEndMonitorDate(DbBase db, CloudParamEntity p)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(@"SELECT TOP 1 * FROM dbo.u_depotdayend WHERE depot_id = @depot_id");
            // depot_id comes from p; TOP 1 returns a single row even though the MERGE keeps one
            // row per depot anyway.
            return db.QueryItem(sb.ToString(), new
            {
                depot_id = p.Get("depot_id").Value
            });
        }
        /// <summary>
        /// 设置仓库日结监控记录日志
        /// </summary>
        public void SetDepotDayEndMonitorDateLog(DbBase db, Object data)
        {
            // Appends one log row for @depot_id; earlier log rows are kept, so the table grows
            // with each call.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(@"
INSERT INTO dbo.u_depotdayend_log(id,depot_id,dayend_date,cr_date,cr_name)
SELECT dbo.func_newid() AS id,@depot_id AS depot_id,@dayend_date,@up_date,@up_name"); 
            db.Execute(sb.ToString(), data);
        }

        /// <summary>
        /// 仓库日结监控日志 
        /// </summary>
        public DbArray QueryDepotDayEndMonitorLog(DbBase db, CloudParamEntity p)
        {
            SqlBuilderEntity sql = new SqlBuilderEntity(db);
            sql.AddPowerDepot(p);
            // xuhao numbers the rows from 1 in order of creation time. The range widens the begin
            // date to the start of its day and the end date to the end of its day, so equal begin
            // and end dates cover that whole day.
            sql.AppendLine(@"
SELECT ROW_NUMBER() OVER(ORDER BY a.cr_date) AS xuhao,b.depotid,
       b.s_name AS depot_name,CAST(a.cr_date AS DATE) AS cr_date,
       a.dayend_date,a.cr_name,a.cr_date AS cr_datetime
FROM dbo.u_depotdayend_log AS a
INNER JOIN dbo.b_depot AS b ON a.depot_id =  b.id
INNER JOIN #dpt AS c ON a.depot_id = c.id
WHERE a.cr_date BETWEEN CONVERT(VARCHAR(10),@txt_begdate,120) + ' 00:00:00:000' AND CONVERT(VARCHAR(10),@txt_enddate,120) + ' 23:59:59:888'
ORDER BY a.cr_date");
            // Both dates are taken as given from p.
            return sql.Query(new {
                txt_begdate = p.Get("txt_begdate").Value,
                txt_enddate = p.Get("txt_enddate").Value
            });
        }
    }
}
