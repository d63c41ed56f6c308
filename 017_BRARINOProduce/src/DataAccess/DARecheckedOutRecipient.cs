/*
 * Provides the recheck workflow for confirmed direct-store requisition bills stored in
 * u_outindent, with lines in u_outindentsub. It lists bills with their depot and second depot,
 * shows lines, sets or clears sv_sure, and edits retail prices. Each method is a single statement
 * on the supplied DbBase and keeps no state. List rows provide the inputs: the line query takes an
 * id compared to the line's code, and the flag and bill-price methods take u_outindent.id.
 */
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Produce.DataAccess
{
    /// <summary>
    /// 类名：DARecheckedOutRecipient
    /// 描述  : 已复核-直营领用单
    /// 创建时间  : 2015/6/30
    /// </summary>
    public class DARecheckedOutRecipient
    {
        /// <summary>
        /// 直营领用单-获取列表
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="param">传入参数</param>
        /// <returns>DbArray对象</returns>
        public DbArray GetOutRecipientList(DbBase db, CloudParamEntity param)
        {
            SqlBuilderEntity sql = new SqlBuilderEntity(db);
            // The permission setup goes on the builder before the SELECT because that SELECT joins
            // #dpt without creating it. Bills whose depot is absent from #dpt are filtered out by
            // the inner join.
            sql.AddPowerDepot(param);
            sql.AddPowerStyle(param);
            // Both depot_id and setdepot_id join b_depot, and the second copy is aliased setid,
            // setdepotid and setname to keep the columns apart. {0}: status "0" means all, "1"
            // means sv_sure 0 or NULL, and any other value means sv_sure = 1. {1}: a code
            // substring match unless seach is exactly empty. Only rows with sure > 0 and sure_date
            // in the inclusive range are returned, latest first. sv_sure outside 0, 1 or NULL
            // yields NULL text.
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
            u_outindent main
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
            // If seach is null the clause is still appended, and the ?? binds "", so LIKE '%%'
            // returns every non-null code.
            var values = new { begdate = param.Get("begdate").Value, enddate = param.Get("enddate").Value, seach = param.Get("seach").Value ?? "" };
            return sql.Query(values);
        }
        /// <summary>
        /// 直营领用单-获取详情
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="param">传入参数:id-领用单号</param>
        /// <returns>DbArry对象</returns>
        public DbArray GetOutRecipientSubList(DbBase db, CloudParamEntity param)
        {
            SqlBuilderEntity sql = new SqlBuilderEntity(db);
            // Lines are taken from u_outindentsub by code and inner-joined through the SKU, so a
            // line lacking a style, color or size is skipped. spsums per line: nums 2 and s_price
            // 88 give 176, with NULL treated as 0.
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
            u_outindentsub mainsub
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
        /// 直营领用单-复核
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="param">传入参数</param>
        /// <returns>受影响的行数</returns>
        public int Rechecked(DbBase db, CloudParamEntity param)
        {
            // Sets the recheck flag to 1 and stamps the acting UserId and the server's clock. It
            // returns 0 if no bill has the id.
            return db.Execute(@"UPDATE  u_outindent SET sv_sure = 1, sv_name = @username, sv_date = GETDATE() WHERE id = @id"
                    , new { username = param.UserId, id = param.Get("id").Value });
        }
        /// <summary>
        /// 直营领用单-反复核
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="param">传入参数</param>
        /// <returns>受影响的行数</returns>
        public int NonRechecked(DbBase db, CloudParamEntity param)
        {
            // Resets the flag and overwrites the same stamp, so sv_name and sv_date always show
            // the most recent toggle.
            return db.Execute(@"UPDATE  u_outindent SET sv_sure = 0, sv_name = @username, sv_date = GETDATE() WHERE id = @id"
                    , new { username = param.UserId, id = param.Get("id").Value });
        }
        /// <summary>
        /// 直营领用单-修改主表零售价
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="param">传入参数:id-復核ID</param>
        /// <param name="data">业务对象：spsums-零售价</param>
        /// <returns>受影响的行数</returns>
        public int EditMainPrice(DbBase db, CloudParamEntity param, DbObject data)
        {
            // Writes data's spsums to the bill found by param's id. No line sums are computed, so
            // the stored total may differ from the detail view.
            return db.Update("u_outindent", new { spsums = data.GetString("spsums") }, new { id = param.Get("id").Value });
        }

        /// <summary>
        /// 直营领用单-修改子表零售价
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="param">传入参数</param>
        /// <param name="data">业务对象：id-子表Id，s_price-零售价，discount-折扣</param>
        /// <returns>受影响的行数</returns>
        public int EditMainSubPrice(DbBase db, CloudParamEntity param, DbObject data)
        {
            // Finds the line by data's id and changes s_price and discount. The bill total in
            // u_outindent is not updated here.
            return db.Update("u_outindentsub", new { s_price = data.GetString("s_price"), discount = data.GetString("discount") }, new { id = data.GetString("id") });
        }
    }
}
