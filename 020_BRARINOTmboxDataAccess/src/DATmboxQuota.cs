/*
 * Runs the SQL Server reads and writes that rebuild and cross-check bill tables. The box data in
 * u_tmbox and u_tmboxsub is checked against u_quota bills, and the same is done for u_sell bills,
 * each on its own. For each bill type, a Check query lists clothing whose box totals differ from
 * the bill's detail totals, and a Get query returns the same comparison with display columns.
 * Delete methods clear the bill's sub and style tables, GetInsert queries compute replacement rows
 * from the boxes, and Insert and Edit methods write rows back. A second set compares a u_quota
 * bill with its u_indent parent, and a u_sell bill with its u_quota parent, and computes
 * quantities capped by what the parent still allows. Every method takes its DbBase from the caller
 * and the class keeps no state, so transactions and call order are the caller's concern.
 */
using System.Linq;
using Cloud.Public;
using Cloud.Public.Entity;
using System.Data.SqlClient;

namespace BRARINO.Tmbox.DataAccess
{
    /// <summary>
    /// Has no fields and no constructor, so one instance can serve any number of calls. Each method
    /// passes an anonymous object whose property names match the @ parameters in its SQL, so
    /// renaming a C# parameter renames the value the query looks for.
    /// </summary>
    public class DATmboxQuota
    {
        /// <summary>
        /// 验证贴膜产生的配货单差异
        /// </summary>
        public DbArray CheckQuotaPHDif(DbBase db, string bill_id)
        {
            // Sums box detail quantities per clothing for the boxes whose cz_id is the bill. It
            // also sums the bill's u_quotasub per clothing, then FULL JOINs the two so clothing on
            // only one side still appears. Only pairs whose totals differ are kept, with NULL read
            // as 0. Example: boxes hold A 5 and the bill holds A 3 and B 2; A (5 vs 3) and B (NULL
            // box_nums vs 2) are both returned. The EXISTS clause makes the result empty whenever
            // no box line points at the bill, whatever the bill itself holds.
            string sql = @"SELECT  box.cz_id ,
                                    box.clothing_id ,
                                    qt.id ,
                                    qt.clothing_id ,
                                    box.nums box_nums ,
                                    qt.nums indepot_nums
                            FROM    ( SELECT    tb.cz_id ,
                                                tbs.clothing_id ,
                                                SUM(tbs.nums) nums
                                      FROM      u_tmbox tb
                                                INNER JOIN dbo.u_tmboxsub tbs ON tbs.code = tb.id
                                      WHERE     tb.cz_id = @bill_id
                                      GROUP BY  tb.cz_id ,
                                                tbs.clothing_id
                                    ) box
                                    FULL JOIN ( SELECT  q.id ,
                                                        qs.clothing_id ,
                                                        SUM(qs.nums) nums
                                                FROM    dbo.u_quota q
                                                        INNER JOIN dbo.u_quotasub qs ON q.id = qs.code
                                                WHERE   q.id = @bill_id
                                                GROUP BY q.id ,
                                                        qs.clothing_id
                                              ) qt ON box.cz_id = qt.id
                                                          AND box.clothing_id = qt.clothing_id
                            WHERE   ISNULL(box.nums, 0) != ISNULL(qt.nums, 0)
                                    AND EXISTS (SELECT  1 FROM  u_tmbox tb INNER JOIN dbo.u_tmboxsub tbs ON tbs.code = tb.id WHERE  tb.cz_id = @bill_id)";
            // An empty result means one of two things: every clothing total matches between boxes
            // and bill, or no box line refers to the bill at all. The caller cannot tell these
            // cases apart from this result alone.
            return db.Query(sql, new { bill_id });
        }
        /// <summary>
        /// 获取贴膜产生的配货单差异
        /// </summary>
        public object GetQuotaPHDif(DbBase db, string bill_id)
        {
            // Uses the same per-clothing FULL JOIN as CheckQuotaPHDif, but keeps every row,
            // matching ones included. It has no EXISTS guard, so a bill without boxes lists all
            // its lines with box_nums 0. cy_nums is bill minus box: box 5 and bill 3 give -2; box
            // 0 and bill 2 give 2. The clothing id comes from whichever side is present before
            // b_clothing, style, color and size supply the display columns. Rows are ordered by
            // style code, color code, size showorder, then sizeid.
            string sql = @"SELECT  ci.clothingid ,
                                    s.styleid ,
                                    s.s_name style_name ,
                                    c.colorid ,
                                    c.colorname color_name ,
                                    si.sizeid ,
                                    ISNULL(box.nums, 0) box_nums ,
                                    ISNULL(qt.nums, 0) nums ,
                                    ISNULL(qt.nums, 0) - ISNULL(box.nums, 0) cy_nums
                            FROM    ( SELECT    tb.cz_id ,
                                                tbs.clothing_id ,
                                                SUM(ISNULL(tbs.nums, 0)) nums
                                      FROM      u_tmbox tb
                                                INNER JOIN dbo.u_tmboxsub tbs ON tbs.code = tb.id
                                      WHERE     tb.cz_id = @bill_id
                                      GROUP BY  tb.cz_id ,
                                                tbs.clothing_id
                                    ) box
                                    FULL JOIN ( SELECT  q.id ,
                                                        qs.clothing_id ,
                                                        SUM(ISNULL(qs.nums, 0)) nums
                                                FROM    dbo.u_quota q
                                                        INNER JOIN dbo.u_quotasub qs ON q.id = qs.code
                                                WHERE   q.id = @bill_id
                                                GROUP BY q.id ,
                                                        qs.clothing_id
                                              ) qt ON box.cz_id = qt.id
                                                          AND box.clothing_id = qt.clothing_id
                                    LEFT OUTER JOIN dbo.u_indent idt ON ISNULL(box.cz_id, qt.id) = idt.id
                                    LEFT OUTER JOIN dbo.b_clothing ci ON ISNULL(box.clothing_id,
                                                                                qt.clothing_id) = ci.id
                                    LEFT OUTER JOIN dbo.b_style s ON ci.style_id = s.id
                                    LEFT OUTER JOIN dbo.b_color c ON ci.color_id = c.id
                                    LEFT OUTER JOIN dbo.b_size si ON ci.size_id = si.id
                                    ORDER BY s.styleid,c.colorid,si.showorder,si.sizeid";
            // Goes through QueryTable rather than Query, so the caller receives that table form
            // typed only as object and must cast it to use it.
            return db.QueryTable(sql, new { bill_id });
        }
        /// <summary>
        /// 删除配货单明细表
        /// </summary>
        public int DeleteQuotaPHSub(DbBase db, string bill_id)
        {
            // Removes every detail row of the bill whose code is bill_id. The GetInsert queries
            // for u_quota read only the box tables and b_clothing, so running this delete before
            // or after them leaves their input unchanged.
            string sql = "delete from dbo.u_quotasub where code=@bill_id";
            // Returns whatever count db.Execute reports for the delete.
            return db.Execute(sql, new { bill_id });
        }
        /// <summary>
        /// 删除配货单款式表
        /// </summary>
        public int DeleteQuotaPHStyle(DbBase db, string bill_id)
        {
            // Clears the bill's u_quotasub counterpart at style level, that is, every u_quotastyle
            // row whose code is bill_id. Rows of the shape returned by GetInsertQuotaPHStyle are
            // what InsertQuotaPHStyle writes back into this table.
            string sql = "delete from dbo.u_quotastyle where code=@bill_id";
            // Returns the count reported by db.Execute.
            return db.Execute(sql, new { bill_id });
        }
        /// <summary>
        /// 获取配货单款式表需要修改的数据
        /// </summary>
        public DbArray GetInsertQuotaPHStyle(DbBase db, string bill_id)
        {
            // Groups the bill's box lines by style, found through b_clothing; clothing with no
            // b_clothing row falls into one group whose style_id is NULL. nums is the sum of line
            // quantities, while each price and the discount is the MAX over the group's lines, so
            // mixed prices collapse to the highest. Example: lines of 3 at s_price 100 and 2 at
            // 120 give nums 5, s_price 120 and spsums 600. The four sums multiply nums by s_price,
            // j_cost, x_price and j_price. boxid is always the empty string, and code is the bill
            // id taken from cz_id.
            string sql = @"SELECT  box.cz_id code ,
                                    '' boxid ,
                                    box.style_id ,
                                    box.nums ,
                                    box.j_cost ,
                                    box.j_price ,
                                    box.x_price ,
                                    box.discount ,
                                    box.s_price ,
                                    ( nums * s_price ) spsums ,
                                    ( nums * j_cost ) jcsums ,
                                    ( nums * x_price ) xpsums ,
                                    ( nums * j_price ) jpsums
                            FROM    ( SELECT    tb.cz_id ,
                                                ci.style_id style_id ,
                                                SUM(tbs.nums) nums ,
                                                MAX(tbs.j_cost) j_cost ,
                                                MAX(tbs.j_price) j_price ,
                                                MAX(tbs.x_price) x_price ,
                                                MAX(tbs.discount) discount ,
                                                MAX(tbs.s_price) s_price
                                      FROM      dbo.u_tmbox tb
                                                INNER JOIN dbo.u_tmboxsub tbs ON tb.id = tbs.code
                                                LEFT OUTER JOIN dbo.b_clothing ci ON tbs.clothing_id = ci.id
                                      WHERE     tb.cz_id = @bill_id
                                      GROUP BY  tb.cz_id ,
                                                ci.style_id
                                    ) box";
            // Returns one row per style found among the bill's boxes, or an empty DbArray when no
            // box line refers to the bill.
            return db.Query(sql, new { bill_id });
        }
        /// <summary>
        /// 插入配货单款式表数据
        /// </summary>
        public int InsertQuotaPHStyle(DbBase db, object data)
        {
            // Hands data to db.Insert for dbo.u_quotastyle unchanged; which columns are written
            // depends on the members of data and on DbBase.
            return db.Insert("dbo.u_quotastyle", data);
        }
        /// <summary>
        /// 获取配货配货单明细表需要修改的数据
        /// </summary>
        public DbArray GetInsertQuotaPHSub(DbBase db, string bill_id, string style_id)
        {
            // For each clothing in the bill's boxes, sums the quantities and takes the MAX of each
            // price and the discount. It then keeps only clothing whose b_clothing style_id equals
            // style_id. Because the filter is on ci.style_id, the LEFT JOIN acts as an inner one:
            // clothing without a b_clothing row matches nothing, and neither does a NULL style_id
            // argument. style_code repeats the style id. Example: for style S, boxes holding A 2
            // at 50 and A 1 at 50 give one row A with nums 3 and s_price 50.
            string sql = @"SELECT  box.cz_id code ,
                                    ci.style_id style_code ,
                                    box.clothing_id ,
                                    box.nums ,
                                    box.j_cost ,
                                    box.j_price ,
                                    box.x_price ,
                                    box.discount ,
                                    box.s_price
                            FROM    ( SELECT    tb.cz_id ,
                                                tbs.clothing_id ,
                                                SUM(tbs.nums) nums ,
                                                MAX(tbs.j_cost) j_cost ,
                                                MAX(tbs.j_price) j_price ,
                                                MAX(tbs.x_price) x_price ,
                                                MAX(tbs.discount) discount ,
                                                MAX(tbs.s_price) s_price
                                      FROM      dbo.u_tmbox tb
                                                INNER JOIN dbo.u_tmboxsub tbs ON tb.id = tbs.code
                                      WHERE     tb.cz_id = @bill_id
                                      GROUP BY  tb.cz_id ,
                                                tbs.clothing_id
                                    ) box
                                    LEFT OUTER JOIN dbo.b_clothing ci ON box.clothing_id = ci.id
                            WHERE   ci.style_id = @style_id ";
            // Each call covers one style, so getting every detail row takes one call per style
            // value.
            return db.Query(sql, new { bill_id, style_id });
        }
        /// <summary>
        /// 插入配货单明细表数据
        /// </summary>
        public int InsertQuotaPHSub(DbBase db, object data)
        {
            // Passes data straight to db.Insert for dbo.u_quotasub, the table that
            // DeleteQuotaPHSub empties, and returns the int that Insert reports.
            return db.Insert("dbo.u_quotasub", data);
        }
        /// <summary>
        /// 修改配货单主表
        /// </summary>
        public int EditQuotaPHMain(DbBase db, object data, object where)
        {
            // Updates the dbo.u_quota rows chosen by where with the values in data. Both objects
            // go to db.Update as they are, so how where selects rows is decided by DbBase.
            return db.Update("dbo.u_quota",data, where);
        }
        /// <summary>
        /// 验证贴膜产生的铺货单差异
        /// </summary>
        public DbArray CheckQuotaFHDif(DbBase db, string bill_id)
        {
            // Runs the same comparison as CheckQuotaPHDif, with u_sell and u_sellsub in place of
            // u_quota and u_quotasub; indepot_nums holds the sell bill's total. Example: boxes
            // hold A 4 and the sell bill holds A 4 and C 1; only C is returned, with box_nums
            // NULL. If no box line refers to the bill, the EXISTS clause makes the result empty.
            string sql = @"SELECT  box.cz_id ,
                                    box.clothing_id ,
                                    st.id ,
                                    st.clothing_id ,
                                    box.nums box_nums ,
                                    st.nums indepot_nums
                            FROM    ( SELECT    tb.cz_id ,
                                                tbs.clothing_id ,
                                                SUM(tbs.nums) nums
                                      FROM      u_tmbox tb
                                                INNER JOIN dbo.u_tmboxsub tbs ON tbs.code = tb.id
                                      WHERE     tb.cz_id = @bill_id
                                      GROUP BY  tb.cz_id ,
                                                tbs.clothing_id
                                    ) box
                                    FULL JOIN ( SELECT  s.id ,
                                                        ss.clothing_id ,
                                                        SUM(ss.nums) nums
                                                FROM    dbo.u_sell s
                                                        INNER JOIN dbo.u_sellsub ss ON s.id = ss.code
                                                WHERE   s.id = @bill_id
                                                GROUP BY s.id ,
                                                        ss.clothing_id
                                              ) st ON box.cz_id = st.id
                                                          AND box.clothing_id = st.clothing_id
                            WHERE   ISNULL(box.nums, 0) != ISNULL(st.nums, 0)
                                    AND EXISTS (SELECT  1 FROM  u_tmbox tb INNER JOIN dbo.u_tmboxsub tbs ON tbs.code = tb.id WHERE  tb.cz_id = @bill_id)";
            // Non-empty means at least one clothing total differs between the boxes and the sell
            // bill.
            return db.Query(sql, new { bill_id });
        }
        /// <summary>
        /// 获取贴膜产生的铺货单差异
        /// </summary>
        public object GetQuotaFHDif(DbBase db, string bill_id)
        {
            // Display version of CheckQuotaFHDif. It keeps every clothing from either side: nums
            // is the sell bill's total, box_nums the box total and cy_nums their difference, with
            // NULL read as 0 inside each sum and in the outer expressions. Example: sell 6 and
            // boxes 4 give cy_nums 2. With no boxes at all, every sell line appears with box_nums
            // 0. Rows are ordered by style code, color code, size showorder and sizeid.
            string sql = @"SELECT  ci.clothingid ,
                                    s.styleid ,
                                    s.s_name style_name ,
                                    c.colorid ,
                                    c.colorname color_name ,
                                    si.sizeid ,
                                    ISNULL(box.nums, 0) box_nums ,
                                    ISNULL(st.nums, 0) nums ,
                                    ISNULL(st.nums, 0) - ISNULL(box.nums, 0) cy_nums
                            FROM    ( SELECT    tb.cz_id ,
                                                tbs.clothing_id ,
                                                SUM(ISNULL(tbs.nums, 0)) nums
                                      FROM      u_tmbox tb
                                                INNER JOIN dbo.u_tmboxsub tbs ON tbs.code = tb.id
                                      WHERE     tb.cz_id = @bill_id
                                      GROUP BY  tb.cz_id ,
                                                tbs.clothing_id
                                    ) box
                                    FULL JOIN ( SELECT  s.id ,
                                                        ss.clothing_id ,
                                                        SUM(ISNULL(ss.nums, 0)) nums
                                                FROM    dbo.u_sell s
                                                        INNER JOIN dbo.u_sellsub ss ON s.id = ss.code
                                                WHERE   s.id = @bill_id
                                                GROUP BY s.id ,
                                                        ss.clothing_id
                                              ) st ON box.cz_id = st.id
                                                          AND box.clothing_id = st.clothing_id
                                    LEFT OUTER JOIN dbo.u_indent idt ON ISNULL(box.cz_id, st.id) = idt.id
                                    LEFT OUTER JOIN dbo.b_clothing ci ON ISNULL(box.clothing_id,
                                                                                st.clothing_id) = ci.id
                                    LEFT OUTER JOIN dbo.b_style s ON ci.style_id = s.id
                                    LEFT OUTER JOIN dbo.b_color c ON ci.color_id = c.id
                                    LEFT OUTER JOIN dbo.b_size si ON ci.size_id = si.id
                                    ORDER BY s.styleid,c.colorid,si.showorder,si.sizeid";
            // Returned through QueryTable as object, like GetQuotaPHDif, so callers cast it the
            // same way.
            return db.QueryTable(sql, new { bill_id });
        }
        /// <summary>
        /// 删除铺货单明细表
        /// </summary>
        public int DeleteQuotaFHSub(DbBase db, string bill_id)
        {
            // Removes all u_sellsub rows of the sell bill. GetInsertQuotaFHStyle and
            // GetInsertQuotaFHSub read only the box tables, u_tmboxref and b_clothing, so they see
            // the same data before and after this delete.
            string sql = "delete from dbo.u_sellsub where code=@bill_id";
            // Returns the count reported by db.Execute.
            return db.Execute(sql, new { bill_id });
        }
        /// <summary>
        /// 删除铺货单款式表
        /// </summary>
        public int DeleteQuotaFHStyle(DbBase db, string bill_id)
        {
            // Clears dbo.u_sellstyle for the bill; this is the style-level counterpart of
            // DeleteQuotaFHSub.
            string sql = "delete from dbo.u_sellstyle where code=@bill_id";
            // Returns the count reported by db.Execute.
            return db.Execute(sql, new { bill_id });
        }
        /// <summary>
        /// 获取铺货单款式表需要修改的数据
        /// </summary>
        public DbArray GetInsertQuotaFHStyle(DbBase db, string bill_id)
        {
            // Unlike the u_quota version, the box lines only decide which clothing belongs to the
            // bill. The DISTINCT subquery reduces them to (cz_id, clothing_id) pairs, and
            // quantities and prices come from u_tmboxref rows whose code is the bill and whose
            // clothing matches. DISTINCT stops a clothing packed in several boxes from multiplying
            // its ref rows: A in 3 boxes with one ref row of 10 sums to 10, not 30. A style whose
            // clothing has no ref rows at all gets NULL nums and NULL sums.
            string sql = @"SELECT  box.cz_id code ,
                                    '' boxid ,
                                    box.style_id ,
                                    box.nums ,
                                    box.j_cost ,
                                    box.j_price ,
                                    box.x_price ,
                                    box.discount ,
                                    box.s_price ,
                                    ( nums * s_price ) spsums ,
                                    ( nums * j_cost ) jcsums ,
                                    ( nums * x_price ) xpsums ,
                                    ( nums * j_price ) jpsums
                            FROM    ( SELECT    tb.cz_id ,
                                                ci.style_id style_id ,
                                                SUM(tbref.nums) nums ,
                                                MAX(tbref.j_cost) j_cost ,
                                                MAX(tbref.j_price) j_price ,
                                                MAX(tbref.x_price) x_price ,
                                                MAX(tbref.discount) discount ,
                                                MAX(tbref.s_price) s_price
                                      FROM      ( SELECT DISTINCT tb.cz_id ,
                                                        tbs.clothing_id
                                                  FROM  dbo.u_tmbox tb
                                                        INNER JOIN dbo.u_tmboxsub tbs ON tb.id = tbs.code
                                                  WHERE tb.cz_id = @bill_id
                                                ) tb
                                                LEFT OUTER JOIN dbo.b_clothing ci ON tb.clothing_id = ci.id
                                                LEFT OUTER JOIN dbo.u_tmboxref tbref ON tb.cz_id = tbref.code AND tb.clothing_id = tbref.clothing_id
                                      WHERE     tb.cz_id = @bill_id
                                      GROUP BY  tb.cz_id ,
                                                ci.style_id
                                    ) box";
            // Grouped by style through b_clothing, with MAX for the prices and discount as in
            // GetInsertQuotaPHStyle; an empty result means no box line refers to the bill.
            return db.Query(sql, new { bill_id });
        }
        /// <summary>
        /// 插入铺货单款式表数据
        /// </summary>
        public int InsertQuotaFHStyle(DbBase db, object data)
        {
            // Passes data to db.Insert for dbo.u_sellstyle unchanged.
            return db.Insert("dbo.u_sellstyle", data);
        }
        /// <summary>
        /// 获取铺货单明细表需要修改的数据
        /// </summary>
        public DbArray GetInsertQuotaFHSub(DbBase db, string bill_id, string style_id)
        {
            // Takes each clothing of the bill's boxes once through DISTINCT, sums its u_tmboxref
            // quantities and takes the MAX prices. It then keeps the clothing whose b_clothing
            // style_id equals style_id. Example: A packed in two boxes, with ref rows of 4 and 6,
            // yields nums 10. A clothing with no ref row appears with NULL nums and prices; one
            // with no b_clothing row never passes the style filter.
            string sql = @"SELECT  box.cz_id code ,
                                    ci.style_id style_code ,
                                    box.clothing_id ,
                                    box.nums ,
                                    box.j_cost ,
                                    box.j_price ,
                                    box.x_price ,
                                    box.discount ,
                                    box.s_price
                            FROM    ( SELECT    tb.cz_id ,
                                                tb.clothing_id ,
                                                SUM(tbref.nums) nums ,
                                                MAX(tbref.j_cost) j_cost ,
                                                MAX(tbref.j_price) j_price ,
                                                MAX(tbref.x_price) x_price ,
                                                MAX(tbref.discount) discount ,
                                                MAX(tbref.s_price) s_price
                                      FROM      ( SELECT DISTINCT tb.cz_id ,
                                                        tbs.clothing_id
                                                  FROM  dbo.u_tmbox tb
                                                        INNER JOIN dbo.u_tmboxsub tbs ON tb.id = tbs.code
                                                  WHERE tb.cz_id = @bill_id
                                                ) tb
                                                LEFT OUTER JOIN dbo.u_tmboxref tbref ON tb.cz_id = tbref.code AND tb.clothing_id = tbref.clothing_id
                                      WHERE     tb.cz_id = @bill_id
                                      GROUP BY  tb.cz_id ,
                                                tb.clothing_id
                                    ) box
                                    LEFT OUTER JOIN dbo.b_clothing ci ON box.clothing_id = ci.id
                            WHERE   ci.style_id = @style_id ";
            // Returns one style's detail rows per call; rows for other styles need further calls
            // with their style ids.
            return db.Query(sql, new { bill_id, style_id });
        }
        /// <summary>
        /// 插入铺货单明细表数据
        /// </summary>
        public int InsertQuotaFHSub(DbBase db, object data)
        {
            // Passes data to db.Insert for dbo.u_sellsub unchanged.
            return db.Insert("dbo.u_sellsub", data);
        }
        /// <summary>
        /// 修改铺货单主表
        /// </summary>
        public int EditQuotaFHMain(DbBase db, object data, object where)
        {
            // Updates the dbo.u_sell rows chosen by where with data; both are handed to db.Update
            // as they are.
            return db.Update("dbo.u_sell", data, where);
        }
        /// <summary>
        /// 验证配货产生的订货单差异
        /// </summary>
        public DbArray CheckQuotaRefIndentDif(DbBase db, string bill_id)
        {
            // breft lists the u_indentsub lines of the indent whose id is the quota bill's cz_id.
            // qwsh sums the bill's own u_quotasub per clothing, but only when the bill's byref is
            // 1. qysh sums u_quotasub per clothing over every u_quota that shares that cz_id and
            // has states 1, the bill included when its states is 1. A row is kept when qwsh plus
            // qysh exceeds the indent quantity, with NULL read as 0. Example: indent A 10,
            // states-1 bills 6 and this bill 5 give ref_nums 11 and cy_nums 1. When byref is not
            // 1, qwsh is empty and every reft value is NULL.
            string sql = @"SELECT  reft.cz_id ,
                                    reft.clothing_id ,
                                    reft.wsh_nums ,
                                    reft.ysh_nums ,
                                    reft.wsh_nums + reft.ysh_nums ref_nums ,
                                    breft.nums bref_nums ,
                                    reft.wsh_nums + reft.ysh_nums - ISNULL(breft.nums, 0) cy_nums
                            FROM    ( SELECT    i.id ,
                                                isub.clothing_id ,
                                                isub.nums
                                      FROM      dbo.u_indent i
                                                INNER JOIN dbo.u_indentsub isub ON i.id = isub.code
                                                INNER JOIN dbo.u_quota q ON q.cz_id = i.id
                                      WHERE     q.id = @bill_id
                                    ) breft
                                    FULL JOIN ( SELECT  qwsh.cz_id ,
                                                        qwsh.clothing_id ,
                                                        qwsh.nums wsh_nums ,
                                                        ISNULL(qysh.nums, 0) ysh_nums
                                                FROM    ( SELECT    q.cz_id ,
                                                                    qsub.clothing_id ,
                                                                    SUM(ISNULL(qsub.nums, 0)) nums
                                                          FROM      dbo.u_quota q
                                                                    INNER JOIN dbo.u_quotasub qsub ON q.id = qsub.code
                                                          WHERE     q.id = @bill_id
                                                                    AND q.byref = 1
                                                          GROUP BY  q.cz_id ,
                                                                    qsub.clothing_id
                                                        ) qwsh
                                                        LEFT OUTER JOIN ( SELECT    q.cz_id ,
                                                                                    qsub.clothing_id ,
                                                                                    SUM(ISNULL(qsub.nums,
                                                                                          0)) nums
                                                                          FROM      dbo.u_quota q
                                                                                    INNER JOIN dbo.u_quotasub qsub ON q.id = qsub.code
                                                                                    INNER JOIN ( SELECT
                                                                                          *
                                                                                          FROM
                                                                                          dbo.u_quota q
                                                                                          WHERE
                                                                                          q.id = @bill_id
                                                                                          ) qr ON q.cz_id = qr.cz_id
                                                                          WHERE     q.states = 1
                                                                          GROUP BY  q.cz_id ,
                                                                                    qsub.clothing_id
                                                                        ) qysh ON qwsh.cz_id = qysh.cz_id
                                                                                  AND qysh.clothing_id = qwsh.clothing_id
                                              ) reft ON reft.cz_id = breft.id
                                                        AND reft.clothing_id = breft.clothing_id
                            WHERE   ISNULL(reft.wsh_nums, 0) + ISNULL(reft.ysh_nums, 0) > ISNULL(breft.nums,
                                                                                          0)";
            // Clothing that is on the bill but not on the indent is compared against 0, so any
            // positive quantity for it is returned.
            return db.Query(sql, new { bill_id });
        }
        /// <summary>
        /// 获取配货产生的订货单差异
        /// </summary>
        public DbArray GetQuotaRefIndentDif(DbBase db, string bill_id)
        {
            // Shares the breft and reft subqueries of CheckQuotaRefIndentDif, except that the
            // byref = 1 condition is absent, so any quota bill is compared. nums is the bill's
            // quantity, and box_nums is what the indent still allows after the states-1 bills,
            // that is, indent minus ysh. cy_nums is the excess. Example: indent 10, ysh 6 and bill
            // 5 give box_nums 4 and cy_nums 1. Rows pass the same greater-than test; style, color
            // and size come from the clothing id of whichever side is present.
            string sql = @"SELECT  ci.clothingid ,
                                    s.styleid ,
                                    s.s_name style_name ,
                                    c.colorid ,
                                    c.colorname color_name ,
                                    si.sizeid ,
                                    reft.wsh_nums nums ,
                                    ( ISNULL(breft.nums, 0) - reft.ysh_nums ) box_nums ,
                                    reft.wsh_nums - ( ISNULL(breft.nums, 0) - reft.ysh_nums ) cy_nums
                            FROM    ( SELECT    i.id ,
                                                isub.clothing_id ,
                                                isub.nums
                                      FROM      dbo.u_indent i
                                                INNER JOIN dbo.u_indentsub isub ON i.id = isub.code
                                                INNER JOIN dbo.u_quota q ON q.cz_id = i.id
                                      WHERE     q.id = @bill_id
                                    ) breft
                                    FULL JOIN ( SELECT  qwsh.cz_id ,
                                                        qwsh.clothing_id ,
                                                        qwsh.nums wsh_nums ,
                                                        ISNULL(qysh.nums, 0) ysh_nums
                                                FROM    ( SELECT    q.cz_id ,
                                                                    qsub.clothing_id ,
                                                                    SUM(ISNULL(qsub.nums, 0)) nums
                                                          FROM      dbo.u_quota q
                                                                    INNER JOIN dbo.u_quotasub qsub ON q.id = qsub.code
                                                          WHERE     q.id = @bill_id
                                                          GROUP BY  q.cz_id ,
                                                                    qsub.clothing_id
                                                        ) qwsh
                                                        LEFT OUTER JOIN ( SELECT    q.cz_id ,
                                                                                    qsub.clothing_id ,
                                                                                    SUM(ISNULL(qsub.nums,
                                                                                          0)) nums
                                                                          FROM      dbo.u_quota q
                                                                                    INNER JOIN dbo.u_quotasub qsub ON q.id = qsub.code
                                                                                    INNER JOIN ( SELECT
                                                                                          *
                                                                                          FROM
                                                                                          dbo.u_quota q
                                                                                          WHERE
                                                                                          q.id = @bill_id
                                                                                          ) qr ON q.cz_id = qr.cz_id
                                                                          WHERE     q.states = 1
                                                                          GROUP BY  q.cz_id ,
                                                                                    qsub.clothing_id
                                                                        ) qysh ON qwsh.cz_id = qysh.cz_id
                                                                                  AND qysh.clothing_id = qwsh.clothing_id
                                              ) reft ON reft.cz_id = breft.id
                                                        AND reft.clothing_id = breft.clothing_id
                                    LEFT OUTER JOIN dbo.b_clothing ci ON ISNULL(reft.clothing_id,
                                                                                breft.clothing_id) = ci.id
                                    LEFT OUTER JOIN dbo.b_style s ON ci.style_id = s.id
                                    LEFT OUTER JOIN dbo.b_color c ON ci.color_id = c.id
                                    LEFT OUTER JOIN dbo.b_size si ON ci.size_id = si.id
                            WHERE   ISNULL(reft.wsh_nums, 0) + ISNULL(reft.ysh_nums, 0) > ISNULL(breft.nums,
                                                                                          0)
                            ORDER BY s.styleid ,
                                    c.colorid ,
                                    si.showorder ,
                                    si.sizeid";
            // Returned as a DbArray through Query, not through QueryTable as in GetQuotaPHDif and
            // GetQuotaFHDif.
            return db.Query(sql, new { bill_id });
        }
        /// <summary>
        /// 获取配货产生订货单的款式信息
        /// </summary>
        public DbArray GetInsertQuotaRefIndentStyle(DbBase db, string bill_id)
        {
            // Computes style rows for the quota bill, capped by the indent. breft sums indent
            // quantities per style, counting only clothing that is also on the bill's u_quotasub.
            // reft takes the bill's u_quotastyle rows as wsh, with prices and comment, and ysh as
            // the style total over states-1 quotas on the same indent. With avail = indent minus
            // ysh, nums is wsh when wsh fits within avail; otherwise it is avail, floored at 0.
            // Example with indent 10 and ysh 6: wsh 5 gives 4, and wsh 3 gives 3. With ysh 12, wsh
            // 5 gives 0. The four sums multiply that nums by each price.
            string sql = @"SELECT  reft.style_id ,
                                    reft.j_cost ,
                                    reft.j_price ,
                                    reft.x_price ,
                                    reft.discount ,
                                    reft.s_price ,
                                    reft.comment ,
                                    ( CASE WHEN reft.wsh_nums - ( ISNULL(breft.nums, 0) - reft.ysh_nums ) > 0
                                           THEN ( CASE WHEN ISNULL(breft.nums, 0) - reft.ysh_nums > 0 THEN ISNULL(breft.nums, 0) - reft.ysh_nums ELSE 0 END )
                                           ELSE reft.wsh_nums
                                      END ) nums ,
                                    ( ( CASE WHEN reft.wsh_nums - ( ISNULL(breft.nums, 0) - reft.ysh_nums ) > 0
                                             THEN ( CASE WHEN ISNULL(breft.nums, 0) - reft.ysh_nums > 0 THEN ISNULL(breft.nums, 0) - reft.ysh_nums ELSE 0 END )
                                             ELSE reft.wsh_nums
                                        END ) * s_price ) spsums ,
                                    ( ( CASE WHEN reft.wsh_nums - ( ISNULL(breft.nums, 0) - reft.ysh_nums ) > 0
                                             THEN ( CASE WHEN ISNULL(breft.nums, 0) - reft.ysh_nums > 0 THEN ISNULL(breft.nums, 0) - reft.ysh_nums ELSE 0 END )
                                             ELSE reft.wsh_nums
                                        END ) * j_cost ) jcsums ,
                                    ( ( CASE WHEN reft.wsh_nums - ( ISNULL(breft.nums, 0) - reft.ysh_nums ) > 0
                                             THEN ( CASE WHEN ISNULL(breft.nums, 0) - reft.ysh_nums > 0 THEN ISNULL(breft.nums, 0) - reft.ysh_nums ELSE 0 END )
                                             ELSE reft.wsh_nums
                                        END ) * x_price ) xpsums ,
                                    ( ( CASE WHEN reft.wsh_nums - ( ISNULL(breft.nums, 0) - reft.ysh_nums ) > 0
                                             THEN ( CASE WHEN ISNULL(breft.nums, 0) - reft.ysh_nums > 0 THEN ISNULL(breft.nums, 0) - reft.ysh_nums ELSE 0 END )
                                             ELSE reft.wsh_nums
                                        END ) * j_price ) jpsums
                            FROM    (   SELECT    i.id ,
                                                    clt.style_id ,
                                                    SUM(ISNULL(isub.nums,0)) nums
                                          FROM      dbo.u_indent i
                                                    INNER JOIN dbo.u_indentsub isub ON i.id = isub.code
                                                    INNER JOIN dbo.u_quota q ON q.cz_id = i.id
                                                    INNER JOIN dbo.u_quotasub qsub ON q.id = qsub.code
                                                                                      AND isub.clothing_id = qsub.clothing_id
                                                    INNER JOIN dbo.b_clothing clt ON isub.clothing_id = clt.id
                                          WHERE     q.id = @bill_id
                                          GROUP BY  i.id ,
                                                    clt.style_id
                                    ) breft
                                    INNER JOIN ( SELECT qwsh.cz_id ,
                                                        qwsh.style_id ,
                                                        qwsh.nums wsh_nums ,
                                                        ISNULL(qysh.nums, 0) ysh_nums ,
                                                        qwsh.j_cost ,
                                                        qwsh.j_price ,
                                                        qwsh.x_price ,
                                                        qwsh.discount ,
                                                        qwsh.s_price ,
                                                        qwsh.comment
                                                 FROM   ( SELECT    q.cz_id ,
                                                                    qsl.style_id ,
                                                                    ISNULL(qsl.nums, 0) nums ,
                                                                    qsl.j_cost ,
                                                                    qsl.j_price ,
                                                                    qsl.x_price ,
                                                                    qsl.discount ,
                                                                    qsl.s_price ,
                                                                    qsl.comment
                                                          FROM      dbo.u_quota q
                                                                    INNER JOIN dbo.u_quotastyle qsl ON q.id = qsl.code
                                                          WHERE     q.id = @bill_id
                                                        ) qwsh
                                                        LEFT OUTER JOIN ( SELECT    q.cz_id ,
                                                                                    qsl.style_id ,
                                                                                    SUM(ISNULL(qsl.nums, 0)) nums
                                                                          FROM      dbo.u_quota q
                                                                                    INNER JOIN dbo.u_quotastyle qsl ON q.id = qsl.code
                                                                                    INNER JOIN ( SELECT
                                                                                          *
                                                                                          FROM
                                                                                          dbo.u_quota q
                                                                                          WHERE
                                                                                          q.id = @bill_id
                                                                                          ) qr ON q.cz_id = qr.cz_id
                                                                          WHERE     q.states = 1
                                                                          GROUP BY  q.cz_id ,
                                                                                    qsl.style_id
                                                                        ) qysh ON qwsh.cz_id = qysh.cz_id
                                                                                  AND qysh.style_id = qwsh.style_id
                                               ) reft ON reft.cz_id = breft.id
                                                         AND reft.style_id = breft.style_id";
            // The INNER JOIN drops styles found on only one side, so a style on the bill with no
            // matching indent clothing produces no row.
            return db.Query(sql, new { bill_id });
        }
        /// <summary>
        /// 获取配货产生订货单的明细表信息
        /// </summary>
        public DbArray GetInsertQuotaRefIndentSub(DbBase db, string bill_id)
        {
            // Detail-level counterpart of GetInsertQuotaRefIndentStyle. breft holds the indent's
            // u_indentsub lines as they are, reft holds the bill's u_quotasub lines with prices
            // and comment, and ysh sums u_quotasub per clothing over states-1 quotas sharing the
            // indent. nums uses the same cap: indent 8, ysh 8 and wsh 2 give avail 0, so nums is
            // 0; indent 8, ysh 3 and wsh 2 give 2. style_id comes from b_clothing and is NULL for
            // clothing with no b_clothing row.
            string sql = @"SELECT  ci.style_id ,
                                    reft.clothing_id ,
                                    reft.j_cost ,
                                    reft.j_price ,
                                    reft.x_price ,
                                    reft.discount ,
                                    reft.s_price ,
                                    reft.comment ,
                                    ( CASE WHEN reft.wsh_nums - ( ISNULL(breft.nums, 0) - reft.ysh_nums ) > 0
                                           THEN ( CASE WHEN ISNULL(breft.nums, 0) - reft.ysh_nums > 0 THEN ISNULL(breft.nums, 0) - reft.ysh_nums ELSE 0 END )
                                           ELSE reft.wsh_nums
                                      END ) nums
                            FROM    ( SELECT    i.id ,
                                                isub.clothing_id ,
                                                isub.nums
                                      FROM      dbo.u_indent i
                                                INNER JOIN dbo.u_indentsub isub ON i.id = isub.code
                                                INNER JOIN dbo.u_quota q ON q.cz_id = i.id
                                      WHERE     q.id = @bill_id
                                    ) breft
                                    INNER JOIN ( SELECT qwsh.cz_id ,
                                                        qwsh.clothing_id ,
                                                        qwsh.nums wsh_nums ,
                                                        ISNULL(qysh.nums, 0) ysh_nums ,
                                                        qwsh.j_cost ,
                                                        qwsh.j_price ,
                                                        qwsh.x_price ,
                                                        qwsh.discount ,
                                                        qwsh.s_price ,
                                                        qwsh.comment
                                                 FROM   ( SELECT    q.cz_id ,
                                                                    qsub.clothing_id ,
                                                                    ISNULL(qsub.nums, 0) nums ,
                                                                    qsub.j_cost ,
                                                                    qsub.j_price ,
                                                                    qsub.x_price ,
                                                                    qsub.discount ,
                                                                    qsub.s_price ,
                                                                    qsub.comment
                                                          FROM      dbo.u_quota q
                                                                    INNER JOIN dbo.u_quotasub qsub ON q.id = qsub.code
                                                          WHERE     q.id = @bill_id
                                                        ) qwsh
                                                        LEFT OUTER JOIN ( SELECT    q.cz_id ,
                                                                                    qsub.clothing_id ,
                                                                                    SUM(ISNULL(qsub.nums,
                                                                                          0)) nums
                                                                          FROM      dbo.u_quota q
                                                                                    INNER JOIN dbo.u_quotasub qsub ON q.id = qsub.code
                                                                                    INNER JOIN ( SELECT
                                                                                          *
                                                                                          FROM
                                                                                          dbo.u_quota q
                                                                                          WHERE
                                                                                          q.id = @bill_id
                                                                                          ) qr ON q.cz_id = qr.cz_id
                                                                          WHERE     q.states = 1
                                                                          GROUP BY  q.cz_id ,
                                                                                    qsub.clothing_id
                                                                        ) qysh ON qwsh.cz_id = qysh.cz_id
                                                                                  AND qysh.clothing_id = qwsh.clothing_id
                                               ) reft ON reft.cz_id = breft.id
                                                         AND reft.clothing_id = breft.clothing_id
                                    LEFT OUTER JOIN dbo.b_clothing ci ON reft.clothing_id = ci.id";
            // Produces no price sums, only the capped quantity per clothing with its unit prices
            // and comment. Clothing missing from either the indent or the bill is dropped by the
            // INNER JOIN.
            return db.Query(sql, new { bill_id });
        }
        /// <summary>
        /// 验证铺货产生的配货单差异
        /// </summary>
        public DbArray CheckQuotaFHRefQuotaPHDif(DbBase db, string bill_id)
        {
            // Runs the same test as CheckQuotaRefIndentDif one level down. breft lists the
            // u_quotasub lines of the quota whose id is the sell bill's cz_id. swsh sums the sell
            // bill's u_sellsub per clothing, only when its byref is 1. sysh sums u_sellsub over
            // all u_sell rows sharing that cz_id with states 1. A clothing is returned when swsh
            // plus sysh exceeds the quota quantity. Example: quota A 12, states-1 sells 9 and this
            // sell 4 give ref_nums 13 and cy_nums 1.
            string sql = @"SELECT  reft.cz_id ,
                                    reft.clothing_id ,
                                    reft.wsh_nums ,
                                    reft.ysh_nums ,
                                    reft.wsh_nums + reft.ysh_nums ref_nums ,
                                    breft.nums bref_nums ,
                                    reft.wsh_nums + reft.ysh_nums - ISNULL(breft.nums, 0) cy_nums
                            FROM    ( SELECT    q.id ,
                                                qsub.clothing_id ,
                                                qsub.nums
                                      FROM      dbo.u_quota q
                                                INNER JOIN dbo.u_quotasub qsub ON q.id = qsub.code
                                                INNER JOIN dbo.u_sell s ON s.cz_id = q.id
                                      WHERE     s.id = @bill_id
                                    ) breft
                                    FULL JOIN ( SELECT  swsh.cz_id ,
                                                        swsh.clothing_id ,
                                                        swsh.nums wsh_nums ,
                                                        ISNULL(sysh.nums, 0) ysh_nums
                                                FROM    ( SELECT    s.cz_id ,
                                                                    ssub.clothing_id ,
                                                                    SUM(ISNULL(ssub.nums, 0)) nums
                                                          FROM      dbo.u_sell s
                                                                    INNER JOIN dbo.u_sellsub ssub ON s.id = ssub.code
                                                          WHERE     s.id = @bill_id
                                                                    AND s.byref = 1
                                                          GROUP BY  s.cz_id ,
                                                                    ssub.clothing_id
                                                        ) swsh
                                                        LEFT OUTER JOIN ( SELECT    s.cz_id ,
                                                                                    ssub.clothing_id ,
                                                                                    SUM(ISNULL(ssub.nums,
                                                                                          0)) nums
                                                                          FROM      dbo.u_sell s
                                                                                    INNER JOIN dbo.u_sellsub ssub ON s.id = ssub.code
                                                                                    INNER JOIN ( SELECT
                                                                                          *
                                                                                          FROM
                                                                                          dbo.u_sell s
                                                                                          WHERE
                                                                                          s.id = @bill_id
                                                                                          ) sr ON s.cz_id = sr.cz_id
                                                                          WHERE     s.states = 1
                                                                          GROUP BY  s.cz_id ,
                                                                                    ssub.clothing_id
                                                                        ) sysh ON swsh.cz_id = sysh.cz_id
                                                                                  AND sysh.clothing_id = swsh.clothing_id
                                              ) reft ON reft.cz_id = breft.id
                                                        AND reft.clothing_id = breft.clothing_id
                            WHERE   ISNULL(reft.wsh_nums, 0) + ISNULL(reft.ysh_nums, 0) > ISNULL(breft.nums,
                                                                                          0)";
            // Clothing on the sell bill but not on the quota is compared against 0, so any
            // positive quantity for it is returned; a byref other than 1 leaves the sell side
            // empty.
            return db.Query(sql, new { bill_id });
        }
        /// <summary>
        /// 获取铺货产生的配货单差异
        /// </summary>
        public DbArray GetQuotaFHRefQuotaPHDif(DbBase db, string bill_id)
        {
            // Display form of CheckQuotaFHRefQuotaPHDif without the byref filter. nums is the sell
            // bill's quantity, box_nums is the quota quantity minus sysh, and cy_nums is their
            // difference. Example: quota 12, sysh 9 and sell 4 give box_nums 3 and cy_nums 1. Only
            // rows that pass the greater-than test are kept; they are labelled and ordered as in
            // GetQuotaRefIndentDif.
            string sql = @"SELECT  ci.clothingid ,
                                    s.styleid ,
                                    s.s_name style_name ,
                                    c.colorid ,
                                    c.colorname color_name ,
                                    si.sizeid ,
                                    reft.wsh_nums nums ,
                                    ( ISNULL(breft.nums, 0) - reft.ysh_nums ) box_nums ,
                                    reft.wsh_nums - ( ISNULL(breft.nums, 0) - reft.ysh_nums ) cy_nums
                            FROM    ( SELECT    q.id ,
                                                qsub.clothing_id ,
                                                qsub.nums
                                      FROM      dbo.u_quota q
                                                INNER JOIN dbo.u_quotasub qsub ON q.id = qsub.code
                                                INNER JOIN dbo.u_sell s ON s.cz_id = q.id
                                      WHERE     s.id = @bill_id
                                    ) breft
                                    FULL JOIN ( SELECT  swsh.cz_id ,
                                                        swsh.clothing_id ,
                                                        swsh.nums wsh_nums ,
                                                        ISNULL(sysh.nums, 0) ysh_nums
                                                FROM    ( SELECT    s.cz_id ,
                                                                    ssub.clothing_id ,
                                                                    SUM(ISNULL(ssub.nums, 0)) nums
                                                          FROM      dbo.u_sell s
                                                                    INNER JOIN dbo.u_sellsub ssub ON s.id = ssub.code
                                                          WHERE     s.id = @bill_id
                                                          GROUP BY  s.cz_id ,
                                                                    ssub.clothing_id
                                                        ) swsh
                                                        LEFT OUTER JOIN ( SELECT    s.cz_id ,
                                                                                    ssub.clothing_id ,
                                                                                    SUM(ISNULL(ssub.nums,
                                                                                          0)) nums
                                                                          FROM      dbo.u_sell s
                                                                                    INNER JOIN dbo.u_sellsub ssub ON s.id = ssub.code
                                                                                    INNER JOIN ( SELECT
                                                                                          *
                                                                                          FROM
                                                                                          dbo.u_sell s
                                                                                          WHERE
                                                                                          s.id = @bill_id
                                                                                          ) sr ON s.cz_id = sr.cz_id
                                                                          WHERE     s.states = 1
                                                                          GROUP BY  s.cz_id ,
                                                                                    ssub.clothing_id
                                                                        ) sysh ON swsh.cz_id = sysh.cz_id
                                                                                  AND sysh.clothing_id = swsh.clothing_id
                                              ) reft ON reft.cz_id = breft.id
                                                        AND reft.clothing_id = breft.clothing_id
                                    LEFT OUTER JOIN dbo.b_clothing ci ON ISNULL(reft.clothing_id,
                                                                                breft.clothing_id) = ci.id
                                    LEFT OUTER JOIN dbo.b_style s ON ci.style_id = s.id
                                    LEFT OUTER JOIN dbo.b_color c ON ci.color_id = c.id
                                    LEFT OUTER JOIN dbo.b_size si ON ci.size_id = si.id
                            WHERE   ISNULL(reft.wsh_nums, 0) + ISNULL(reft.ysh_nums, 0) > ISNULL(breft.nums,
                                                                                          0)
                            ORDER BY s.styleid ,
                                    c.colorid ,
                                    si.showorder ,
                                    si.sizeid";
            // Returns a DbArray that is empty when every clothing on the sell bill stays within
            // what its quota leaves after the states-1 sells.
            return db.Query(sql, new { bill_id });
        }
        /// <summary>
        /// 获取铺货产生配货单的款式信息
        /// </summary>
        public DbArray GetInsertQuotaFHRefQuotaPHStyle(DbBase db, string bill_id)
        {
            // Style rows for the sell bill, capped by its parent quota. breft sums u_quotasub
            // quantities per style, counting only clothing that also appears on the sell bill's
            // u_sellsub. reft pairs the bill's u_sellstyle rows with sysh, the style total over
            // states-1 sells sharing the quota. nums follows the same cap as
            // GetInsertQuotaRefIndentStyle: quota 20, sysh 15 and wsh 8 give avail 5, so nums is
            // 5. Each sum multiplies nums by one price, and the INNER JOIN keeps only styles found
            // on both sides.
            string sql = @"SELECT  reft.style_id ,
                                    reft.j_cost ,
                                    reft.j_price ,
                                    reft.x_price ,
                                    reft.discount ,
                                    reft.s_price ,
                                    reft.comment ,
                                    ( CASE WHEN reft.wsh_nums - ( ISNULL(breft.nums, 0) - reft.ysh_nums ) > 0
                                           THEN ( CASE WHEN ISNULL(breft.nums, 0) - reft.ysh_nums > 0 THEN ISNULL(breft.nums, 0) - reft.ysh_nums ELSE 0 END )
                                           ELSE reft.wsh_nums
                                      END ) nums ,
                                    ( ( CASE WHEN reft.wsh_nums - ( ISNULL(breft.nums, 0) - reft.ysh_nums ) > 0
                                             THEN ( CASE WHEN ISNULL(breft.nums, 0) - reft.ysh_nums > 0 THEN ISNULL(breft.nums, 0) - reft.ysh_nums ELSE 0 END )
                                             ELSE reft.wsh_nums
                                        END ) * s_price ) spsums ,
                                    ( ( CASE WHEN reft.wsh_nums - ( ISNULL(breft.nums, 0) - reft.ysh_nums ) > 0
                                             THEN ( CASE WHEN ISNULL(breft.nums, 0) - reft.ysh_nums > 0 THEN ISNULL(breft.nums, 0) - reft.ysh_nums ELSE 0 END )
                                             ELSE reft.wsh_nums
                                        END ) * j_cost ) jcsums ,
                                    ( ( CASE WHEN reft.wsh_nums - ( ISNULL(breft.nums, 0) - reft.ysh_nums ) > 0
                                             THEN ( CASE WHEN ISNULL(breft.nums, 0) - reft.ysh_nums > 0 THEN ISNULL(breft.nums, 0) - reft.ysh_nums ELSE 0 END )
                                             ELSE reft.wsh_nums
                                        END ) * x_price ) xpsums ,
                                    ( ( CASE WHEN reft.wsh_nums - ( ISNULL(breft.nums, 0) - reft.ysh_nums ) > 0
                                             THEN ( CASE WHEN ISNULL(breft.nums, 0) - reft.ysh_nums > 0 THEN ISNULL(breft.nums, 0) - reft.ysh_nums ELSE 0 END )
                                             ELSE reft.wsh_nums
                                        END ) * j_price ) jpsums
                            FROM    ( SELECT  q.id ,
                                                clt.style_id ,
                                                SUM(ISNULL(qsub.nums,0)) nums
                                        FROM    dbo.u_quota q
                                                INNER JOIN dbo.u_quotasub qsub ON q.id = qsub.code
                                                INNER JOIN dbo.u_sell s ON s.cz_id = q.id
                                                INNER JOIN dbo.u_sellsub ssub ON s.id = ssub.code
                                                                                    AND ssub.clothing_id = qsub.clothing_id
                                                INNER JOIN dbo.b_clothing clt ON qsub.clothing_id = clt.id
                                        WHERE   s.id = @bill_id
                                        GROUP BY q.id ,
                                                clt.style_id
                                    ) breft
                                    INNER JOIN ( SELECT swsh.cz_id ,
                                                        swsh.style_id ,
                                                        swsh.nums wsh_nums ,
                                                        ISNULL(sysh.nums, 0) ysh_nums ,
                                                        swsh.j_cost ,
                                                        swsh.j_price ,
                                                        swsh.x_price ,
                                                        swsh.discount ,
                                                        swsh.s_price ,
                                                        swsh.comment
                                                 FROM   ( SELECT    s.cz_id ,
                                                                    slsl.style_id ,
                                                                    ISNULL(slsl.nums, 0) nums ,
                                                                    slsl.j_cost ,
                                                                    slsl.j_price ,
                                                                    slsl.x_price ,
                                                                    slsl.discount ,
                                                                    slsl.s_price ,
                                                                    slsl.comment
                                                          FROM      dbo.u_sell s
                                                                    INNER JOIN dbo.u_sellstyle slsl ON s.id = slsl.code
                                                          WHERE     s.id = @bill_id
                                                        ) swsh
                                                        LEFT OUTER JOIN ( SELECT    s.cz_id ,
                                                                                    slsl.style_id ,
                                                                                    SUM(ISNULL(slsl.nums,
                                                                                          0)) nums
                                                                          FROM      dbo.u_sell s
                                                                                    INNER JOIN dbo.u_sellstyle slsl ON s.id = slsl.code
                                                                                    INNER JOIN ( SELECT
                                                                                          *
                                                                                          FROM
                                                                                          dbo.u_sell q
                                                                                          WHERE
                                                                                          q.id = @bill_id
                                                                                          ) sr ON s.cz_id = sr.cz_id
                                                                          WHERE     s.states = 1
                                                                          GROUP BY  s.cz_id ,
                                                                                    slsl.style_id
                                                                        ) sysh ON swsh.cz_id = sysh.cz_id
                                                                                  AND sysh.style_id = swsh.style_id
                                               ) reft ON reft.cz_id = breft.id
                                                         AND reft.style_id = breft.style_id";
            // Yields no code or boxid column, only the style, unit prices, comment, capped nums
            // and the four sums.
            return db.Query(sql, new { bill_id });
        }
        /// <summary>
        /// 获取铺货产生配货单的明细表信息
        /// </summary>
        public DbArray GetInsertQuotaFHRefQuotaPHSub(DbBase db, string bill_id)
        {
            // Detail rows for the sell bill. Each u_sellsub line of the bill is matched by
            // clothing to the parent quota's u_quotasub lines, and nums is capped as in
            // GetInsertQuotaRefIndentSub. Example: quota 6, sysh 2 and wsh 3 give avail 4, so nums
            // is 3. style_id comes from b_clothing, and clothing absent from either the quota or
            // the sell bill is dropped by the INNER JOIN.
            string sql = @"SELECT  ci.style_id ,
                                    reft.clothing_id ,
                                    reft.j_cost ,
                                    reft.j_price ,
                                    reft.x_price ,
                                    reft.discount ,
                                    reft.s_price ,
                                    reft.comment ,
                                    ( CASE WHEN reft.wsh_nums - ( ISNULL(breft.nums, 0) - reft.ysh_nums ) > 0
                                           THEN ( CASE WHEN ISNULL(breft.nums, 0) - reft.ysh_nums > 0 THEN ISNULL(breft.nums, 0) - reft.ysh_nums ELSE 0 END )
                                           ELSE reft.wsh_nums
                                      END ) nums
                            FROM    ( SELECT    q.id ,
                                                qsub.clothing_id ,
                                                qsub.nums
                                      FROM      dbo.u_quota q
                                                INNER JOIN dbo.u_quotasub qsub ON q.id = qsub.code
                                                INNER JOIN dbo.u_sell s ON s.cz_id = q.id
                                      WHERE     s.id = @bill_id
                                    ) breft
                                    INNER JOIN ( SELECT swsh.cz_id ,
                                                        swsh.clothing_id ,
                                                        swsh.nums wsh_nums ,
                                                        ISNULL(sysh.nums, 0) ysh_nums ,
                                                        swsh.j_cost ,
                                                        swsh.j_price ,
                                                        swsh.x_price ,
                                                        swsh.discount ,
                                                        swsh.s_price ,
                                                        swsh.comment
                                                 FROM   ( SELECT    s.cz_id ,
                                                                    ssub.clothing_id ,
                                                                    ISNULL(ssub.nums, 0) nums ,
                                                                    ssub.j_cost ,
                                                                    ssub.j_price ,
                                                                    ssub.x_price ,
                                                                    ssub.discount ,
                                                                    ssub.s_price ,
                                                                    ssub.comment
                                                          FROM      dbo.u_sell s
                                                                    INNER JOIN dbo.u_sellsub ssub ON s.id = ssub.code
                                                          WHERE     s.id = @bill_id
                                                        ) swsh
                                                        LEFT OUTER JOIN ( SELECT    s.cz_id ,
                                                                                    ssub.clothing_id ,
                                                                                    SUM(ISNULL(ssub.nums,
                                                                                          0)) nums
                                                                          FROM      dbo.u_sell s
                                                                                    INNER JOIN dbo.u_sellsub ssub ON s.id = ssub.code
                                                                                    INNER JOIN ( SELECT
                                                                                          *
                                                                                          FROM
                                                                                          dbo.u_sell s
                                                                                          WHERE
                                                                                          s.id = @bill_id
                                                                                          ) sr ON s.cz_id = sr.cz_id
                                                                          WHERE     s.states = 1
                                                                          GROUP BY  s.cz_id ,
                                                                                    ssub.clothing_id
                                                                        ) sysh ON swsh.cz_id = sysh.cz_id
                                                                                  AND sysh.clothing_id = swsh.clothing_id
                                               ) reft ON reft.cz_id = breft.id
                                                         AND reft.clothing_id = breft.clothing_id
                                    LEFT OUTER JOIN dbo.b_clothing ci ON reft.clothing_id = ci.id";
            // Prices, discount and comment come from the sell bill's own lines, not from the
            // quota; only the quantity is capped.
            return db.Query(sql, new { bill_id });
        }
    }
}
