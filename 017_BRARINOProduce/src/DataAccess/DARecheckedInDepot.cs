/*
 * Handles the recheck step for confirmed stock-in bills in u_indepot and their lines in
 * u_indepotsub: listing, line detail, setting or clearing the recheck flag, and editing retail
 * prices. Every method runs a single statement on the caller's DbBase, with no state kept between
 * calls. Rows from GetInDepotList supply the later inputs. The line query matches its id against
 * the line table's code, while the flag and bill-price methods match id against u_indepot.id.
 */
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Produce.DataAccess
{
    /// <summary>
    /// 类名：DARecheckedInDepot
    /// 描述  : 已复核-入库单
    /// 创建时间  : 2015/6/30
    /// </summary>
    public class DARecheckedInDepot
    {
        /// <summary>
        /// 入库单-获取列表
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="param">传入参数</param>
        /// <returns>DbArray对象</returns>
        public DbArray GetInDepotList(DbBase db, CloudParamEntity param)
        {
            SqlBuilderEntity sql = new SqlBuilderEntity(db);
            // The query's inner join on #dpt needs that temp table in the same batch, and the
            // appended SELECT never creates it, so the two permission calls must run before
            // Append. Bills whose depot is not in #dpt are dropped.
            sql.AddPowerDepot(param);
            sql.AddPowerStyle(param);
            // Each bill comes with its depot and its supplier from b_supplier, and a bill missing
            // either is dropped by the inner joins. {0} depends on status: "0" returns all, "1"
            // returns not yet rechecked with NULL counted as 0, and anything else returns
            // rechecked. {1} adds a code substring match when seach is not exactly empty.
            // main.sure must be above 0 and sure_date between the two dates inclusive. The CASE
            // turns sv_sure 0/NULL and 1 into display text.
            sql.Append(string.Format(@"
SELECT
            main.id
          , main.code
          , main.bill
          , main.cz_code
          , depot.id
          , depot.depotid
          , depot.s_name
          , supp.id
          , supp.supplierid
          , supp.s_name
          , main.znums
          , main.xpsums
          , main.spsums
          , main.cr_name
          , CAST(main.cr_date AS date) cr_date
          , main.chk_name
          , CAST(main.chk_date AS date) chk_date
          , main.sure
          , main.sure_name
          , CAST(main.sure_date AS date) sure_date
          , CASE
              WHEN ISNULL ( main.sv_sure, 0 ) = 0 THEN '未复核'
              WHEN ISNULL ( main.sv_sure, 0 ) = 1 THEN '已复核'
            END sv_sure
          , main.sv_name
          , CAST(main.sv_date AS date) sv_date
FROM
            u_indepot main
INNER JOIN  b_depot depot ON depot.id = main.depot_id
INNER JOIN  b_supplier supp ON supp.id = main.supplier_id
INNER JOIN  #dpt dpt ON dpt.id = depot.id
WHERE
            main.sure > 0
            AND main.sure_date
            BETWEEN @begdate AND @enddate
{0}
{1}
ORDER BY
            main.sure_date DESC
;
", (param.Get("status").Value == "0" ? "" : (param.Get("status").Value == "1" ? " AND ISNULL(main.sv_sure,0) = 0" : " AND main.sv_sure = 1")), (param.Get("seach").Value == "" ? "" : " AND main.code LIKE '%' + @seach + '%'")));
            // When seach is null the LIKE clause is still added, and binding "" makes it match
            // every non-null code, the same rows as no search.
            var values = new { begdate = param.Get("begdate").Value, enddate = param.Get("enddate").Value, seach = param.Get("seach").Value ?? "" };
            return sql.Query(values);
        }
        /// <summary>
        /// 入库单-获取详情
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="param">传入参数:id-入库单号</param>
        /// <returns>DbArry对象</returns>
        public DbArray GetInDepotSubList(DbBase db, CloudParamEntity param)
        {
            SqlBuilderEntity sql = new SqlBuilderEntity(db);
            // Detail lines come from u_indepotsub where code equals the passed id. spsums is
            // computed per line: nums 10 and s_price 25 give 250. ISNULL makes a missing quantity
            // or price yield 0 rather than NULL.
            sql.Append(@"
SELECT
            mainsub.id
          , style.styleid
          , style.s_name
          , color.colorid
          , color.colorname
          , size.sizeid
          , size.sizename
          , mainsub.nums
          , mainsub.j_cost
          , mainsub.j_price
          , mainsub.x_price
          , mainsub.discount
          , mainsub.s_price
          , ISNULL ( mainsub.nums, 0 ) * ISNULL ( mainsub.s_price, 0 ) spsums
FROM
            u_indepotsub mainsub
INNER JOIN  b_clothing sku ON sku.id = mainsub.clothing_id
INNER JOIN  b_style style ON style.id = sku.style_id
INNER JOIN  b_color color ON color.id = sku.color_id
INNER JOIN  b_size size ON size.id = sku.size_id
WHERE
            mainsub.code = @id
;
");
            var value = new { id = param.Get("id").Value };
            return sql.Query(value);
        }
        /// <summary>
        /// 入库单-复核
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="param">传入参数</param>
        /// <returns>受影响的行数</returns>
        public int Rechecked(DbBase db, CloudParamEntity param)
        {
            // Sets sv_sure to 1, stamping sv_name with param.UserId and sv_date with the server
            // clock. The result is 0 if the id matches no row.
            return db.Execute(@"UPDATE  u_indepot SET sv_sure = 1, sv_name = @username, sv_date = GETDATE() WHERE id = @id"
                    , new { username = param.UserId, id = param.Get("id").Value });
        }
        /// <summary>
        /// 入库单-反复核
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="param">传入参数:UserId-用户ID</param>
        /// <returns>受影响的行数</returns>
        public int NonRechecked(DbBase db, CloudParamEntity param)
        {
            // The undo writes 0 and also replaces sv_name and sv_date, so afterwards the stamp
            // shows the undoing user and time.
            return db.Execute(@"UPDATE  u_indepot SET sv_sure = 0, sv_name = @username, sv_date = GETDATE() WHERE id = @id"
                    , new { username = param.UserId, id = param.Get("id").Value });
        }
        /// <summary>
        /// 入库单-修改主表零售价
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="param">传入参数:id-複核ID</param>
        /// <param name="data">业务对象：spsums-零售价</param>
        /// <returns>受影响的行数</returns>
        public int EditMainPrice(DbBase db, CloudParamEntity param, DbObject data)
        {
            // The new total is taken from data as given and written to the bill row found by
            // param's id. The lines are not consulted, so this value and the line sums can
            // diverge.
            return db.Update("u_indepot", new { spsums = data.GetString("spsums") }, new { id = param.Get("id").Value });
        }

        /// <summary>
        /// 入库单-修改子表零售价
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="param">传入参数</param>
        /// <param name="data">业务对象：id-子表Id，s_price-零售价，discount-折扣</param>
        /// <returns>受影响的行数</returns>
        public int EditMainSubPrice(DbBase db, CloudParamEntity param, DbObject data)
        {
            // The target line is identified by data's id. discount and s_price are written
            // together, and u_indepot.spsums is untouched, so the bill total needs a separate
            // EditMainPrice call.
            return db.Update("u_indepotsub", new { s_price = data.GetString("s_price"), discount = data.GetString("discount") }, new { id = data.GetString("id") });
        }
    }
}
