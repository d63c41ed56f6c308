/*
 * Backs the recheck screen for confirmed stock-out bills: u_outdepot rows with depot and supplier
 * for the list, u_outdepotsub lines for detail, a flag toggle, and retail-price edits. Methods are
 * stateless wrappers, each issuing one query or update through the DbBase passed in. A typical
 * flow lists bills, opens one by its code for lines, then rechecks or edits by id. The detail
 * query compares id to the line's code column, and the other methods compare it to u_outdepot.id.
 */
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Produce.DataAccess
{
    /// <summary>
    /// 类名：DARecheckedOutDepot
    /// 描述  : 已复核-出库单
    /// 创建时间  : 2015/6/30
    /// </summary>
    public class DARecheckedOutDepot
    {
        /// <summary>
        /// 出库单-获取列表
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="param">传入参数</param>
        /// <returns>DbArray对象</returns>
        public DbArray GetOutDepotList(DbBase db, CloudParamEntity param)
        {
            SqlBuilderEntity sql = new SqlBuilderEntity(db);
            // #dpt is joined in the SELECT but not created by it, so these permission calls have
            // to be added to the builder first. Only bills whose depot id is in #dpt survive the
            // inner join.
            sql.AddPowerDepot(param);
            sql.AddPowerStyle(param);
            // status picks {0}: "0" adds no filter, "1" adds ISNULL(sv_sure,0) = 0 so NULL reads
            // as not rechecked, and any other string adds sv_sure = 1. A non-empty seach fills {1}
            // with a LIKE on code. Rows also need sure > 0 and sure_date within both dates
            // inclusive, sorted newest first. Depot and supplier are inner joins, so a bill
            // without a matching supplier is not listed.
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
            u_outdepot main
INNER JOIN  b_depot depot ON depot.id = main.depot_id
INNER JOIN  b_supplier supp ON supp.id = main.supplier_id
INNER JOIN  #dpt dpt ON dpt.id = depot.id
WHERE
            sure > 0
            AND sure_date
            BETWEEN @begdate AND @enddate
{0}
{1}
ORDER BY
            main.sure_date DESC
;
", (param.Get("status").Value == "0" ? "" : (param.Get("status").Value == "1" ? " AND ISNULL(main.sv_sure,0) = 0" : " AND main.sv_sure = 1")), (param.Get("seach").Value == "" ? "" : " AND main.code LIKE '%' + @seach + '%'")));
            // A null seach passes the == "" test, so the LIKE is kept. Binding "" then matches
            // every non-null code.
            var values = new { begdate = param.Get("begdate").Value, enddate = param.Get("enddate").Value, seach = param.Get("seach").Value ?? "" };
            return sql.Query(values);
        }
        /// <summary>
        /// 出库单-获取详情
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="param">传入参数:id-出库单号</param>
        /// <returns>DbArry对象</returns>
        public DbArray GetOutDepotSubList(DbBase db, CloudParamEntity param)
        {
            SqlBuilderEntity sql = new SqlBuilderEntity(db);
            // u_outdepotsub lines whose code equals the id are joined through the SKU to style,
            // color and size. A line missing any of these is omitted. spsums = nums × s_price with
            // NULL as 0: nums 4 and s_price 12.5 give 50.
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
            u_outdepotsub mainsub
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
        /// 出库单-复核
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="param">传入参数</param>
        /// <returns>受影响的行数</returns>
        public int Rechecked(DbBase db, CloudParamEntity param)
        {
            // Flags the bill as rechecked, recording param.UserId and the server's current time.
            // It affects 0 rows if the id is unknown.
            return db.Execute(@"UPDATE  u_outdepot SET sv_sure = 1, sv_name = @username, sv_date = GETDATE() WHERE id = @id"
                    , new { username = param.UserId, id = param.Get("id").Value });
        }
        /// <summary>
        /// 出库单-反复核
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="param">传入参数</param>
        /// <returns>受影响的行数</returns>
        public int NonRechecked(DbBase db, CloudParamEntity param)
        {
            // Resets the flag to 0 and overwrites the same name and time columns, so they reflect
            // the latest action of either kind.
            return db.Execute(@"UPDATE  u_outdepot SET sv_sure = 0, sv_name = @username, sv_date = GETDATE() WHERE id = @id"
                    , new { username = param.UserId, id = param.Get("id").Value });
        }
        /// <summary>
        /// 出库单-修改主表零售价
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="param">传入参数:id-復核ID</param>
        /// <param name="data">业务对象：spsums-零售价</param>
        /// <returns>受影响的行数</returns>
        public int EditMainPrice(DbBase db, CloudParamEntity param, DbObject data)
        {
            // spsums is set from data by param's id without summing the lines. It can therefore
            // disagree with the totals in GetOutDepotSubList.
            return db.Update("u_outdepot", new { spsums = data.GetString("spsums") }, new { id = param.Get("id").Value });
        }

        /// <summary>
        /// 出库单-修改子表零售价
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="param">传入参数</param>
        /// <param name="data">业务对象：id-子表Id，s_price-零售价，discount-折扣</param>
        /// <returns>受影响的行数</returns>
        public int EditMainSubPrice(DbBase db, CloudParamEntity param, DbObject data)
        {
            // Uses data's id to find the line and writes s_price and discount only. The bill's
            // spsums stays unchanged unless EditMainPrice is also called.
            return db.Update("u_outdepotsub", new { s_price = data.GetString("s_price"), discount = data.GetString("discount") }, new { id = data.GetString("id") });
        }
    }
}
