/*
 * Reads and saves per-depot automatic-delivery settings in u_automaticdelivery, and finds bills
 * due for automatic handling under those settings. GetData lists every depot the caller may see
 * with its settings, and UpdateData or InsertData write one settings row. Three settings pairs
 * drive three candidate queries, over u_selljh and u_sell, over u_move, and over u_msell. Each
 * query returns only ids, and the matching item methods load the full row for one id.
 */
using System.Data;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.SmartShop.DataAccess
{
    /// <summary>
    /// 自动送货 - 数据存取层
    /// </summary>
    public class DAAutomaticDelivery
    {
        /// <summary>
        /// 列表数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        public DataTable GetData(DbBase db, CloudParamEntity param)
        {
            // The query below joins the #getdpt temp table, which this SQL text never creates, so
            // the two setup calls must be added to the builder before Append.
            var sql = new SqlBuilderEntity((DbFactory)db);
            sql.AddPowerGetdpt(param);
            sql.AddPowerDepot(param);

            // LEFT JOIN keeps depots that have no settings row, with zero flags and days and an
            // empty bill_id. ROW_NUMBER numbers rows by depot code, so the first depot code gets
            // id 1.
            sql.Append(@"
SELECT
    ROW_NUMBER() OVER(ORDER BY main.depotid) id
  , main.id depot_id
  , main.depotid depot_code
  , main.s_name depot_name
  , ISNULL(vice.fhshbusiness,0) fhshbusiness
  , ISNULL(vice.fhshdays,0) fhshdays
  , ISNULL(vice.dbshbusiness,0) dbshbusiness
  , ISNULL(vice.dbshdays,0) dbshdays
  , ISNULL(vice.kqdbbusiness,0) kqdbbusiness
  , ISNULL(vice.kqdbdays,0) kqdbdays
  , ISNULL(vice.last_userid,'') last_userid
  , ISNULL(vice.last_username,'') last_username
  , ISNULL(vice.last_userdate,'') last_userdate
  , ISNULL(vice.id,'') bill_id
FROM
    b_depot main
INNER JOIN #getdpt gdpt ON gdpt.id = main.id
LEFT JOIN u_automaticdelivery vice ON vice.depot_id = main.id
;
");

            return sql.QueryTable(null);
        }

        public DbArray GetIsData(DbFactory db, string id)
        {
            // Matches on depot_id, so the argument is a depot id, not a settings row id.
            var sql = "SELECT * FROM u_automaticdelivery WHERE depot_id = @id";
            return db.Query(sql, new { id });
        }

        public DbArray getSellJhList(DbFactory db,string id)
        {
            // Matches on code, unlike checkSelljh, which matches on cz_id.
            var sql = "select * from u_selljhcode where code = @id";
            return db.Query(sql, new { id });
        }

        /// <summary>
        /// 修改
        /// </summary>
        /// <param name="db"></param>
        /// <param name="param"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public int UpdateData(DbFactory db, CloudParamEntity param, DbObject data)
        {
            // The six values are written into the SQL text as numbers from GetInt16. Input keys
            // differ from column names: fhsh=1 and fhshdays=3 become "fhshbusiness = 1" and
            // "fhshdays = 3".
            var sql = string.Format(@"
UPDATE
    u_automaticdelivery
SET
    fhshbusiness = {0}
  , fhshdays = {1}
  , dbshbusiness = {2}
  , dbshdays = {3}
  , kqdbbusiness = {4}
  , kqdbdays = {5}
  , last_userid = @last_userid
  , last_username = @last_username
  , last_userdate = GETDATE()
WHERE id = @bill_id
;
"
    , data.GetInt16("fhsh") //0
    , data.GetInt16("fhshdays")  //1
    , data.GetInt16("dbsh")  //2
    , data.GetInt16("dbshdays")  //3
    , data.GetInt16("kqdbsh")  //4
    , data.GetInt16("kqdbdays") //5
);

            // Only the row whose id equals bill_id changes. The user is stamped from param, and
            // the date from the server clock.
            return db.Execute(sql, new
            {
                last_userid = param.UserId,
                last_username = param.UserName,
                bill_id = data.GetString("bill_id")
            });
        }

        /// <summary>
        /// 新增
        /// </summary>
        /// <param name="db"></param>
        /// <param name="param"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public int InsertData(DbFactory db, CloudParamEntity param, DbObject data)
        {
            // The new row id comes from dbo.func_newid2() on the server, so the caller supplies
            // only depot_id and the six settings values.
            var sql = string.Format(@"
INSERT INTO u_automaticdelivery
(
    id
  , depot_id
  , fhshbusiness
  , fhshdays
  , dbshbusiness
  , dbshdays
  , kqdbbusiness
  , kqdbdays
  , last_userid
  , last_username
  , last_userdate
)
VALUES
(dbo.func_newid2(), @depot_id, 
{0}, {1}, 
{2}, {3}, 
{4}, {5}, 
@last_userid, @last_username, GETDATE())
;
"
    , data.GetInt16("fhsh")  //0
    , data.GetInt16("fhshdays")  //1
    , data.GetInt16("dbsh")  //2
    , data.GetInt16("dbshdays")  //3
    , data.GetInt16("kqdbsh")  //4
    , data.GetInt16("kqdbdays") //5
);

            return db.Execute(sql, new
            {
                depot_id = data.GetString("depot_id"),
                last_userid = param.UserId,
                last_username = param.UserName
            });
        }

        /// <summary>
        /// 获取自动送货-发货送货 门店
        /// </summary>
        /// <returns></returns>
        public DbArray GetAutoDeliveryFHSH_selljh(DbFactory db, CloudParamEntity param)
        {
            var sql = new SqlBuilderEntity(db);

            // Picks confirmed bills (sure > 0) that get_sure has not yet marked, for depots with
            // fhshbusiness = 1. DATEDIFF counts day boundaries, so a bill confirmed 3 days ago
            // passes when fhshdays is 3 or less, and fhshdays = 0 passes it on its own day.
            // DISTINCT removes repeats when a depot has several settings rows.
            sql.Append(@"
SELECT
  DISTINCT MAIN.id
FROM
    u_selljh main
INNER JOIN u_automaticdelivery uad ON uad.depot_id = main.depot_id
WHERE
    main.sure > 0 and ISNULL(main.get_sure,0)=0
    AND DATEDIFF(DAY, main.sure_date, GETDATE()) >= uad.fhshdays
    AND uad.fhshbusiness = 1
;
");
            return sql.Query(new { });
        }

        /// <summary>
        /// 获取自动送货送货单
        /// </summary>
        /// <returns></returns>
        public DbArray GetAutoDeliveryFHSH(DbFactory db, CloudParamEntity param)
        {
            var sql = new SqlBuilderEntity(db);

            // Same rules as the u_selljh query, but over u_sell. Bills already linked through
            // u_selljhcode.cz_id are excluded.
            sql.Append(@"
SELECT
    distinct main.id
FROM
    u_sell main
INNER JOIN u_automaticdelivery uad ON uad.depot_id = main.depot_id
WHERE
    main.sure > 0 and ISNULL(main.get_sure,0)=0
    AND DATEDIFF(DAY, main.sure_date, GETDATE()) >= uad.fhshdays
    AND uad.fhshbusiness = 1
	and not exists (select 1 from u_selljhcode aa where aa.cz_id=main.id)
;
");
            return sql.Query(new { });
        }

        public DbObject getItem(DbFactory db,string id)
        {
            var sql = "select * from u_sell where id = @id";
            // Returns the single u_sell row for this id.
            return db.QueryItem(sql, new { id });
        }

        public bool checkSelljh(DbFactory db,string id)
        {
            // True when any u_selljhcode row links to this bill through cz_id, the same link that
            // the u_sell candidate query excludes.
            string sql = "select id,code,cz_id from u_selljhcode a where a.cz_id = @id";
            return db.ExistsSql(sql, new { id });
        }

        /// <summary>
        /// 获取自动送货 调拨出库单
        /// </summary>
        /// <returns></returns>
        public DbArray GetAutoDeliveryDBSH(DbFactory db, CloudParamEntity param)
        {
            var sql = new SqlBuilderEntity(db);

            // Same due-date rule over u_move, using the dbshdays and dbshbusiness settings.
            sql.Append(@"
SELECT
   distinct main.id
FROM
    u_move main
INNER JOIN u_automaticdelivery uad ON uad.depot_id = main.depot_id
WHERE
    main.sure > 0 and ISNULL(main.get_sure,0)=0
    AND DATEDIFF(DAY, main.sure_date, GETDATE()) >= uad.dbshdays
    AND uad.dbshbusiness = 1
;
");
            return sql.Query(new { });
        }

        public DbObject getdbItem(DbFactory db,string id)
        {
            var sql = "select * from u_move where id = @id";
            // Loads one u_move row for an id returned by GetAutoDeliveryDBSH.
            return db.QueryItem(sql, new { id });
        }

        /// <summary>
        /// 获取自动送货 调拨出库单
        /// </summary>
        /// <returns></returns>
        public DbArray GetAutoDeliveryKQDB(DbFactory db, CloudParamEntity param)
        {
            var sql = new SqlBuilderEntity(db);

            // Same due-date rule over u_msell, using the kqdbdays and kqdbbusiness settings.
            sql.Append(@"
SELECT
   distinct main.id
FROM
    u_msell main
INNER JOIN u_automaticdelivery uad ON uad.depot_id = main.depot_id
WHERE
    main.sure > 0 and ISNULL(main.get_sure,0)=0
    AND DATEDIFF(DAY, main.sure_date, GETDATE()) >= uad.kqdbdays
    AND uad.kqdbbusiness = 1
;
");
            return sql.Query(new { });
        }

        public DbObject getkqdbItem(DbFactory db, string id)
        {
            var sql = "select * from u_msell where id = @id";
            // Loads one u_msell row for an id returned by GetAutoDeliveryKQDB.
            return db.QueryItem(sql, new { id });
        }
    }
}
