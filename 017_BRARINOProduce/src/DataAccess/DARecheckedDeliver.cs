/*
 * Serves the recheck step for confirmed delivery bills: a filtered list from u_sell, its lines
 * from u_sellsub, setting or clearing the recheck flag, and two retail-price updates. Each method
 * runs one statement on the caller's DbBase, so calls share no state beyond the database rows.
 * Values from the list feed the other methods. GetDeliverSubList matches its id against the line
 * table's code column, while the flag and bill-price methods match id against u_sell.id. Recheck
 * state lives in sv_sure, sv_name and sv_date on the bill row.
 */
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Produce.DataAccess
{
    /// <summary>
    /// 类名：DARecheckedDeliver
    /// 描述  : 已复核-发货单
    /// 创建时间  : 2015/6/29
    /// </summary>
    public class DARecheckedDeliver
    {
        /// <summary>
        /// 获取发货单列表
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="param">传入参数:状态,开始日期,结束日期,查询条件</param>
        /// <returns>列表用DbArry对象</returns>
        public DbArray GetDeliverList(DbBase db, CloudParamEntity param)
        {
            SqlBuilderEntity sql = new SqlBuilderEntity(db);
            // The SELECT below joins the #dpt temp table, which the appended text never creates,
            // so these permission calls stay ahead of Append on the same builder. The inner join
            // then keeps only bills whose depot id appears in #dpt.
            sql.AddPowerDepot(param);
            sql.AddPowerStyle(param);
            // Slot {0} is the recheck filter: status "0" adds nothing, "1" keeps rows whose
            // sv_sure is 0 or NULL, and any other value keeps only sv_sure = 1. Slot {1} adds a
            // substring match on code unless seach is exactly empty. Only fixed fragments are
            // formatted in, and dates and search text go in as parameters. Rows need sure > 0 and
            // sure_date inside the inclusive range, newest first. The setdepot columns are aliased
            // so they stay apart from the first depot's. An sv_sure other than 0, 1 or NULL shows
            // as NULL text.
            sql.Append(string.Format(@"
SELECT
            main.id
          , main.code
          , main.bill
          , main.cz_code
          , depot.id
          , depot.depotid
          , depot.s_name
          , setdepot.id setid
          , setdepot.depotid setdepotid
          , setdepot.s_name setname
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
            u_sell main
INNER JOIN  b_depot depot ON depot.id = main.depot_id
INNER JOIN  b_depot setdepot ON setdepot.id = main.setdepot_id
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
            // A null seach still makes slot {1} add the LIKE clause, but the ?? binds "", giving
            // LIKE '%%', which matches any non-null code.
            var values = new { begdate = param.Get("begdate").Value, enddate = param.Get("enddate").Value, seach = param.Get("seach").Value ?? "" };
            return sql.Query(values);
        }
        /// <summary>
        /// 获取发货单详情
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="param">传入参数:id-发货单号</param>
        /// <returns>列表用DbArry对象</returns>
        public DbArray GetDeliverSubList(DbBase db, CloudParamEntity param)
        {
            SqlBuilderEntity sql = new SqlBuilderEntity(db);
            // Lines are picked by u_sellsub.code. The inner joins to SKU, style, color and size
            // drop any line missing one of them. spsums is per line: nums 3 and s_price 59.5 give
            // 178.5, and a NULL in either counts as 0.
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
            u_sellsub mainsub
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
        /// 发货单-复核
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="param">传入参数:UserId-用户Id,id-复核Id</param>
        /// <returns>受影响的行数</returns>
        public int Rechecked(DbBase db, CloudParamEntity param)
        {
            // Marks the bill rechecked and stamps the caller's UserId and the database server's
            // time. It returns 0 when no u_sell row has that id.
            return db.Execute(@"UPDATE  u_sell SET sv_sure = 1, sv_name = @username, sv_date = GETDATE() WHERE id = @id"
                    , new { username = param.UserId, id = param.Get("id").Value });
        }
        /// <summary>
        /// 发货单-反复核
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="param">传入参数:UserId-用户Id,id-复核Id</param>
        /// <returns>受影响的行数</returns>
        public int NonRechecked(DbBase db, CloudParamEntity param)
        {
            // Clearing the flag still overwrites sv_name and sv_date, so those columns record
            // whoever acted last rather than who rechecked.
            return db.Execute(@"UPDATE  u_sell SET sv_sure = 0, sv_name = @username, sv_date = GETDATE() WHERE id = @id"
                    , new { username = param.UserId, id = param.Get("id").Value });
        }
        /// <summary>
        /// 发货单-修改主表零售价
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="param">传入参数:id-復核ID</param>
        /// <param name="data">业务对象：spsums-零售价</param>
        /// <returns>受影响的行数</returns>
        public int EditMainPrice(DbBase db, CloudParamEntity param, DbObject data)
        {
            // Writes the bill-level spsums straight from data, keyed by param's id. The lines are
            // not read, so this total can differ from the line sums the detail query shows.
            return db.Update("u_sell", new { spsums = data.GetString("spsums") }, new { id = param.Get("id").Value });
        }

        /// <summary>
        /// 发货单-修改子表零售价
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="param">传入参数</param>
        /// <param name="data">业务对象：id-子表Id，s_price-零售价，discount-折扣</param>
        /// <returns>受影响的行数</returns>
        public int EditMainSubPrice(DbBase db, CloudParamEntity param, DbObject data)
        {
            // The row is chosen by data's id. Only s_price and discount change, and u_sell.spsums
            // is left as is, so keeping the bill total in step needs its own EditMainPrice call.
            return db.Update("u_sellsub", new { s_price = data.GetString("s_price"), discount = data.GetString("discount") }, new { id = data.GetString("id") });
        }
    }
}
