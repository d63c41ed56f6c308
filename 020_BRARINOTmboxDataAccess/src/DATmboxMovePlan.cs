/*
 * Builds and runs the SQL that reconciles turnover boxes (u_tmbox and u_tmboxsub, matched to a
 * bill through their cz_id) against three kinds of bill: move plans (u_moveplan), dispatch bills
 * (u_move) and return receipts (u_msell), each with header, style and detail tables. For each kind
 * there is a Check query that returns only mismatched items and a Get...Dif query that lists items
 * with catalog names for display. Delete methods clear a bill's style and detail rows, GetInsert
 * queries rebuild those rows from the boxes, Insert methods write them back, and an Edit method
 * updates the header. The FHRefPlan methods compare a dispatch bill or return receipt with the
 * move plan its cz_id points to, and cap quantities at what that plan still leaves open. No state
 * is kept: every method casts the given DbBase to DbFactory and sends one statement with bill_id
 * bound as a parameter.
 */
using System.Linq;
using Cloud.Public;
using Cloud.Public.Entity;


namespace BRARINO.Tmbox.DataAccess
{
    /// <summary>
    /// Holds no fields, so one instance can serve any number of calls. The connection arrives
    /// through db on each call, so if several calls must run as one unit, the caller has to arrange
    /// that on that object.
    /// </summary>
    public class DATmboxMovePlan
    {
        /// <summary>
        /// 检查周转箱和移库单中不一致的货品并返回
        /// </summary>
        /// <param name="db">数据库连接对象</param>
        /// <param name="bill_id">单据id</param>
        /// <returns></returns>
        public DbArray CheckMovePlanDif(DbBase db, string bill_id)
        {
            // Totals box quantities per clothing_id over every u_tmbox whose cz_id is the bill id,
            // totals the plan's u_moveplansub lines the same way, and FULL JOINs the two so that
            // an item on only one side still appears, with the other side NULL. ISNULL turns a
            // missing side into 0 before the comparison. Box 5 against plan 3 is returned. A
            // box-absent item against plan 4 is returned with box.cz_id and box.clothing_id NULL.
            // 6 against 6 is dropped. The EXISTS test empties the whole result when the bill has
            // no box lines at all.
            string strSql = @"SELECT  box.cz_id ,
                                    box.clothing_id ,
                                    mpt.id ,
                                    mpt.clothing_id ,
                                    box.nums box_nums ,
                                    mpt.nums indepot_nums
                            FROM    ( SELECT    tb.cz_id ,
                                                tbs.clothing_id ,
                                                SUM(tbs.nums) nums
                                      FROM      u_tmbox tb
                                                INNER JOIN dbo.u_tmboxsub tbs ON tbs.code = tb.id
                                      WHERE     tb.cz_id = @bill_id
                                      GROUP BY  tb.cz_id ,
                                                tbs.clothing_id
                                    ) box
                                    FULL JOIN ( SELECT  mp.id ,
                                                        mps.clothing_id ,
                                                        SUM(mps.nums) nums
                                                FROM    dbo.u_moveplan mp
                                                        INNER JOIN dbo.u_moveplansub mps ON mp.id = mps.code
                                                WHERE   mp.id = @bill_id
                                                GROUP BY mp.id ,
                                                        mps.clothing_id
                                              ) mpt ON box.cz_id = mpt.id
                                                          AND box.clothing_id = mpt.clothing_id
                            WHERE   ISNULL(box.nums, 0) != ISNULL(mpt.nums, 0)
                                    AND EXISTS (SELECT  1 FROM  u_tmbox tb INNER JOIN dbo.u_tmboxsub tbs ON tbs.code = tb.id WHERE  tb.cz_id = @bill_id)";
        // The result holds only mismatched items, so an empty DbArray means either that every
        // total agrees or that no box line carries this bill id; the EXISTS clause makes both
        // cases look the same. Both sides' key columns are returned, and which pair is NULL shows
        // whether the item is missing from the boxes or from the plan. db must be a DbFactory at
        // run time, or the cast throws InvalidCastException.
        return ((DbFactory)db).Query(strSql,new { bill_id = bill_id });
        }

        /// <summary>
        /// 查询周转箱和移库单数量不一致的货品list
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        public object GetMovePlanDif(DbBase db, string bill_id)
        {
            #region sql

            // Uses the same per-clothing totals as CheckMovePlanDif, except that a group whose
            // line quantities are all NULL sums to 0 rather than NULL. It has no filter on
            // differences, so every item found on either side is listed, and items whose counts
            // agree come back with cy_nums 0. cy_nums is plan minus box: plan 10 with box 7 gives
            // 3, and box 12 gives -2. ISNULL on the join keys takes clothing_id from whichever
            // side exists, so items found only in the boxes still get style, colour and size
            // names.
            string strSql = @"SELECT  ci.clothingid ,
                                    s.styleid ,
                                    s.s_name style_name ,
                                    c.colorid ,
                                    c.colorname color_name ,
                                    si.sizeid ,
                                    ISNULL(box.nums, 0) box_nums ,
                                    ISNULL(mpt.nums, 0) nums ,
                                    ISNULL(mpt.nums, 0) - ISNULL(box.nums, 0) cy_nums
                            FROM    ( SELECT    tb.cz_id ,
                                                tbs.clothing_id ,
                                                SUM(ISNULL(tbs.nums, 0)) nums
                                      FROM      u_tmbox tb
                                                INNER JOIN dbo.u_tmboxsub tbs ON tbs.code = tb.id
                                      WHERE     tb.cz_id = @bill_id
                                      GROUP BY  tb.cz_id ,
                                                tbs.clothing_id
                                    ) box
                                    FULL JOIN ( SELECT  mp.id ,
                                                        mps.clothing_id ,
                                                        SUM(ISNULL(mps.nums, 0)) nums
                                                FROM    dbo.u_moveplan mp
                                                        INNER JOIN dbo.u_moveplansub mps ON mp.id = mps.code
                                                WHERE   mp.id = @bill_id
                                                GROUP BY mp.id ,
                                                        mps.clothing_id
                                              ) mpt ON box.cz_id = mpt.id
                                                          AND box.clothing_id = mpt.clothing_id
                                    LEFT OUTER JOIN dbo.u_indent idt ON ISNULL(box.cz_id, mpt.id) = idt.id
                                    LEFT OUTER JOIN dbo.b_clothing ci ON ISNULL(box.clothing_id,
                                                                                mpt.clothing_id) = ci.id
                                    LEFT OUTER JOIN dbo.b_style s ON ci.style_id = s.id
                                    LEFT OUTER JOIN dbo.b_color c ON ci.color_id = c.id
                                    LEFT OUTER JOIN dbo.b_size si ON ci.size_id = si.id
                                    ORDER BY s.styleid,c.colorid,si.showorder,si.sizeid";

            #endregion

            // Rows are sorted by styleid, colorid, the size's showorder and then sizeid, so sizes
            // follow their configured order within each colour. The b_clothing, b_style, b_color
            // and b_size joins are all LEFT joins, so a clothing_id with no catalog row is still
            // listed with NULL names, and in SQL Server's ascending order those NULL keys sort
            // first. QueryTable is used here instead of Query, and the method returns its result
            // typed only as object.
            return ((DbFactory)db).QueryTable(strSql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 删除移库单明细数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <returns></returns>
        public int DeleteMovePlanSub(DbBase db, string bill_id)
        {
            // Removes every u_moveplansub line whose code is the bill id, whatever style it
            // belongs to. The detail rows that GetInsertMovePlanSub rebuilds from the boxes are
            // keyed by the same code. Inserting them without this delete leaves the old lines
            // beside the new ones, and every query that sums u_moveplansub then adds both sets
            // together.
            string strSql = @"delete from dbo.u_moveplansub where code=@bill_id";
            // An id with no lines simply deletes nothing and is not treated as an error here; the
            // int is passed back exactly as DbFactory.Execute reports it.
            return ((DbFactory)db).Execute(strSql,
                                          new { bill_id = bill_id });
        }

        /// <summary>
        /// 删除移库单对应款式数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <returns></returns>
        public int DeleteMovePlanStyle(DbBase db, string bill_id)
        { 
            // Clears every u_moveplanstyle row for the bill, the style-level counterpart of
            // DeleteMovePlanSub. The rows from GetInsertMovePlanStyle also carry the bill id as
            // code, so both tables have to be cleared before both are refilled. Otherwise one
            // level ends up holding old and new rows together.
            string strSql=@"delete from dbo.u_moveplanstyle where code=@bill_id";
            // Follows the same anonymous-object parameter pattern as the other statements: its
            // bill_id property supplies @bill_id, so the two names stay in step.
            return ((DbFactory)db).Execute(strSql,
                                         new { bill_id = bill_id });
        
        }

        /// <summary>
        /// 根据周转箱查询出来需要插入到移库单款式表中的数据
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DbArray GetInsertMovePlanStyle(DbBase db, string bill_id)
        {

            // Rolls the bill's box lines up by style. Each clothing_id is mapped to a style_id
            // through b_clothing, quantities are summed, and each price column takes the highest
            // value in the group on its own, so j_cost and s_price may come from different lines.
            // For example, lines of 3 at s_price 100 and 2 at s_price 120 for one style give nums
            // 5, s_price 120 and spsums 600. Because b_clothing is a LEFT join, box lines whose
            // clothing is missing from the catalog are grouped together under a NULL style_id.
            string strSql = @"SELECT  box.cz_id code ,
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
            // The code column carries the bill id taken from cz_id, so each row is already tied to
            // the bill. An amount column is NULL when its price is NULL in every line of the
            // group, because MAX skips NULLs and NULL times a number is NULL. A bill with no box
            // lines returns no rows.
            return ((DbFactory)db).Query(strSql,
                       new { bill_id = bill_id });
        
        }

        /// <summary>
        /// 插入移库单款式数据
        /// </summary>
        /// <returns></returns>
        public int InsertMovePlanStyle(DbBase db, object data)
        {
            // Writes the record in data into u_moveplanstyle through DbFactory.Insert. Nothing
            // here checks for an existing row with the same code and style_id, so calling it twice
            // for one style leaves two rows unless the table itself refuses the second.
            return ((DbFactory)db).Insert("dbo.u_moveplanstyle", data);
        }

        /// <summary>
        /// 根据周转箱查询出来需要插入到移库单明细表中的数据
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DbArray GetInsertMovePlanSub(DbBase db, string bill_id,string style_id)
        {

            // Totals the bill's box lines per clothing_id, using the same price rule as the style
            // query (the highest value per column), then keeps only items whose b_clothing
            // style_id equals style_id. Because the filter is on ci.style_id, a clothing_id with
            // no catalog row is never returned. A NULL style_id argument matches nothing, because
            // = NULL is never true. style_code repeats the style on every row.
            string strSql = @"SELECT  box.cz_id code ,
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
            // Takes one style per call, so rebuilding all details means one call for each style
            // row returned by GetInsertMovePlanStyle. For a given style, the per-item quantities
            // here add up to that style row's nums, since both come from the same box lines. For
            // example, box lines of 3 and 2 for one clothing_id give one row with nums 5. No
            // amount columns are produced at this level.
            return ((DbFactory)db).Query(strSql,
                       new { bill_id = bill_id, style_id = style_id });
        
        }

        /// <summary>
        /// 插入移库单明细数据
        /// </summary>
        /// <returns></returns>
        public int InsertMovePlanSub(DbBase db, object data)
        {
            // Inserts one detail record into u_moveplansub through DbFactory.Insert. Like
            // InsertMovePlanStyle it makes no duplicate check, so DeleteMovePlanSub is what keeps
            // a rebuild from stacking onto earlier lines.
            return ((DbFactory)db).Insert("dbo.u_moveplansub", data);
        }

        /// <summary>
        /// 编辑移库单数量金额及数据
        /// </summary>
        /// <returns></returns>
        public int EditMovePlanMain(DbBase db, object data, object @where)
        {
            // Updates u_moveplan through DbFactory.Update, with data as the new values and where
            // as the row filter. Both are passed through untouched: the header's totals stay as
            // the caller computed them, and nothing here recomputes them from the style or detail
            // tables.
            return ((DbFactory)db).Update("dbo.u_moveplan", data, @where);
        }


        /// <summary>
        /// 检测出需要并配调度移库的货品
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <returns></returns>
        public DbArray CheckMoveCDDif(DbBase db, string bill_id)
        { 
            // Same reconciliation as CheckMovePlanDif, but the bill side is the u_movesub lines of
            // the u_move row whose id is bill_id, totalled per clothing_id. For example, boxes
            // holding 8 of an item against bill lines of 5 and 2 (total 7) return the item with
            // box_nums 8 and indepot_nums 7. An item found only on the bill comes back with its
            // box columns NULL.
            string strSql = @"SELECT  box.cz_id ,
                                    box.clothing_id ,
                                    mt.id ,
                                    mt.clothing_id ,
                                    box.nums box_nums ,
                                    mt.nums indepot_nums
                            FROM    ( SELECT    tb.cz_id ,
                                                tbs.clothing_id ,
                                                SUM(tbs.nums) nums
                                      FROM      u_tmbox tb
                                                INNER JOIN dbo.u_tmboxsub tbs ON tbs.code = tb.id
                                      WHERE     tb.cz_id = @bill_id
                                      GROUP BY  tb.cz_id ,
                                                tbs.clothing_id
                                    ) box
                                    FULL JOIN ( SELECT  m.id ,
                                                        ms.clothing_id ,
                                                        SUM(ms.nums) nums
                                                FROM    dbo.u_move m
                                                        INNER JOIN dbo.u_movesub ms ON m.id = ms.code
                                                WHERE   m.id = @bill_id
                                                GROUP BY m.id ,
                                                        ms.clothing_id
                                              ) mt ON box.cz_id = mt.id
                                                          AND box.clothing_id = mt.clothing_id
                            WHERE   ISNULL(box.nums, 0) != ISNULL(mt.nums, 0)
                                    AND EXISTS (SELECT  1 FROM  u_tmbox tb INNER JOIN dbo.u_tmboxsub tbs ON tbs.code = tb.id WHERE  tb.cz_id = @bill_id)";
            // As with the plan check, no rows means either that all totals agree or that no box
            // carries this id; the EXISTS clause gives both cases the same empty result. A caller
            // that must tell them apart needs a separate count of the box lines.
            return ((DbFactory)db).Query(strSql, new { bill_id = bill_id });

        }

        /// <summary>
        /// 查询周转箱和调度次单数量不一致的货品list
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        public object GetMoveCDDif(DbBase db, string bill_id)
        {
            #region sql

            // Lists every item found in the boxes or on the dispatch bill's u_movesub lines, with
            // names from the catalog, and does not filter out matches. cy_nums is bill minus box:
            // bill 7 and box 8 give -1, a bill-only item of 4 gives 4, and a box-only item of 3
            // gives -3. NULL line quantities count as 0 inside the sums, so an item whose lines
            // carry no quantity shows 0 rather than NULL.
            string strSql = @"SELECT  ci.clothingid ,
                                    s.styleid ,
                                    s.s_name style_name ,
                                    c.colorid ,
                                    c.colorname color_name ,
                                    si.sizeid ,
                                    ISNULL(box.nums, 0) box_nums ,
                                    ISNULL(mt.nums, 0) nums ,
                                    ISNULL(mt.nums, 0) - ISNULL(box.nums, 0) cy_nums
                            FROM    ( SELECT    tb.cz_id ,
                                                tbs.clothing_id ,
                                                SUM(ISNULL(tbs.nums, 0)) nums
                                      FROM      u_tmbox tb
                                                INNER JOIN dbo.u_tmboxsub tbs ON tbs.code = tb.id
                                      WHERE     tb.cz_id = @bill_id
                                      GROUP BY  tb.cz_id ,
                                                tbs.clothing_id
                                    ) box
                                    FULL JOIN ( SELECT  m.id ,
                                                        ms.clothing_id ,
                                                        SUM(ISNULL(ms.nums, 0)) nums
                                                FROM    dbo.u_move m
                                                        INNER JOIN dbo.u_movesub ms ON m.id = ms.code
                                                WHERE   m.id = @bill_id
                                                GROUP BY m.id ,
                                                        ms.clothing_id
                                              ) mt ON box.cz_id = mt.id
                                                          AND box.clothing_id = mt.clothing_id
                                    LEFT OUTER JOIN dbo.u_indent idt ON ISNULL(box.cz_id, mt.id) = idt.id
                                    LEFT OUTER JOIN dbo.b_clothing ci ON ISNULL(box.clothing_id,
                                                                                mt.clothing_id) = ci.id
                                    LEFT OUTER JOIN dbo.b_style s ON ci.style_id = s.id
                                    LEFT OUTER JOIN dbo.b_color c ON ci.color_id = c.id
                                    LEFT OUTER JOIN dbo.b_size si ON ci.size_id = si.id
                                    ORDER BY s.styleid,c.colorid,si.showorder,si.sizeid";

            #endregion

            // Sorted by style code, colour code, size showorder and size code. The LEFT joins keep
            // items missing from b_clothing as rows with NULL names. The result is returned
            // through QueryTable as object, the same way as GetMovePlanDif.
            return ((DbFactory)db).QueryTable(strSql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 删除调度移库单明细数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <returns></returns>
        public int DeleteMoveCDSub(DbBase db, string bill_id)
        {
            // Deletes every u_movesub line whose code is the bill id. CheckMoveCDDif sums these
            // same lines, and the FHRefPlan queries read them as this bill's quantities, so until
            // rows from GetInsertMoveCDSub are inserted again, those queries see the bill as
            // empty.
            string strSql = @"delete from dbo.u_movesub where code=@bill_id";
            // Runs as a statement separate from DeleteMoveCDStyle. If one succeeds and the other
            // fails, the style and detail tables disagree until both are rebuilt.
            return ((DbFactory)db).Execute(strSql,
                                          new { bill_id = bill_id });
        }

        /// <summary>
        /// 删除调度移库单对应款式数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <returns></returns>
        public int DeleteMoveCDStyle(DbBase db, string bill_id)
        {
            // Clears the bill's u_movestyle rows. GetInsertMoveCDFHRefPlanStyle reads those rows
            // as this bill's style quantities and prices, so between this delete and a reinsert
            // that query finds no style rows for the bill and returns nothing.
            string strSql = @"delete from dbo.u_movestyle where code=@bill_id";
            // A bill with no style rows deletes nothing; the result is handed back without any
            // check here.
            return ((DbFactory)db).Execute(strSql,
                                         new { bill_id = bill_id });
        
        }

        /// <summary>
        /// 根据周转箱查询出来需要插入到调度移库单款式表中的数据
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DbArray GetInsertMoveCDStyle(DbBase db, string bill_id)
        {

            // Builds the dispatch bill's style rows from the boxes exactly as
            // GetInsertMovePlanStyle does. The statement text is identical: box lines are grouped
            // by catalog style, quantities summed, the highest of each price taken, and the four
            // amounts multiplied out. For example, 4 units at j_cost 50 and 1 unit at j_cost 55
            // give nums 5, j_cost 55 and jcsums 275. Only the table the rows later go into
            // differs, so a change to this copy has to be repeated in the other two.
            string strSql = @"SELECT  box.cz_id code ,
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
            // Output is one row per style, keyed by code (the bill id) and style_id. A row with a
            // NULL style_id gathers the box lines whose clothing is not in b_clothing.
            return ((DbFactory)db).Query(strSql,
                       new { bill_id = bill_id });
        
        }

        /// <summary>
        /// 插入调度移库单款式数据
        /// </summary>
        /// <returns></returns>
        public int InsertMoveCDStyle(DbBase db, object data)
        {
            // Inserts one style record into u_movestyle through DbFactory.Insert.
            // GetInsertMoveCDFHRefPlanStyle later reads back the prices and quantities written
            // here for this bill.
            return ((DbFactory)db).Insert("dbo.u_movestyle", data);
        }

        /// <summary>
        /// 根据周转箱查询出来需要插入到调度移明细个表中的数据
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DbArray GetInsertMoveCDSub(DbBase db, string bill_id, string style_id)
        {

            // Same text as GetInsertMovePlanSub: the bill's box lines are totalled per clothing_id
            // with the highest of each price, and only items whose catalog style equals style_id
            // are kept. For example, for a style S, box lines of 2 and 3 for one clothing_id of S
            // give one row with nums 5, while items of other styles are left for their own calls.
            string strSql = @"SELECT  box.cz_id code ,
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
            // Each row carries code (the bill id) and style_code, so it names both the bill and
            // its style. Items absent from b_clothing cannot pass the style filter and are never
            // returned.
            return ((DbFactory)db).Query(strSql,
                       new { bill_id = bill_id, style_id = style_id });
        
        }

        /// <summary>
        /// 插入调度移库单明细数据
        /// </summary>
        /// <returns></returns>
        public int InsertMoveCDSub(DbBase db, object data)
        {
            // Inserts one detail record into u_movesub through DbFactory.Insert, with no duplicate
            // check. These rows are the lines that the FHRefPlan queries later sum as this bill's
            // own quantity.
            return ((DbFactory)db).Insert("dbo.u_movesub", data);

          }

        /// <summary>
        /// 编辑移库单数量金额及数据
        /// </summary>
        /// <returns></returns>
        public int EditMoveCDMain(DbBase db, object data, object @where)
        {
            // Updates u_move with data wherever where matches, passing both straight to
            // DbFactory.Update. This class never derives the totals written here from u_movesub or
            // u_movestyle.
            return ((DbFactory)db).Update("dbo.u_move", data, @where);
        }

        /// <summary>
        /// 检测出要配客退入库单的货品
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <returns></returns>
        public DbArray CheckMoveKQDif(DbBase db, string bill_id)
        {
            // Reconciles the boxes with a return receipt. Box totals per clothing_id are compared
            // with the u_msellsub lines of the u_msell row whose id is bill_id, FULL JOINed so
            // that items found on only one side are kept. Boxes 6 against receipt 6 is dropped.
            // Boxes 6 against receipt 9 comes back with box_nums 6 and indepot_nums 9. A
            // receipt-only item comes back with box_nums NULL. As in the other checks, the EXISTS
            // clause returns nothing when no box line carries the id.
            string strSql = @"SELECT  box.cz_id ,
                                    box.clothing_id ,
                                    mst.id ,
                                    mst.clothing_id ,
                                    box.nums box_nums ,
                                    mst.nums indepot_nums
                            FROM    ( SELECT    tb.cz_id ,
                                                tbs.clothing_id ,
                                                SUM(tbs.nums) nums
                                      FROM      u_tmbox tb
                                                INNER JOIN dbo.u_tmboxsub tbs ON tbs.code = tb.id
                                      WHERE     tb.cz_id = @bill_id
                                      GROUP BY  tb.cz_id ,
                                                tbs.clothing_id
                                    ) box
                                    FULL JOIN ( SELECT  ms.id ,
                                                        mss.clothing_id ,
                                                        SUM(mss.nums) nums
                                                FROM    dbo.u_msell ms
                                                        INNER JOIN dbo.u_msellsub mss ON ms.id = mss.code
                                                WHERE   ms.id = @bill_id
                                                GROUP BY ms.id ,
                                                        mss.clothing_id
                                              ) mst ON box.cz_id = mst.id
                                                          AND box.clothing_id = mst.clothing_id
                            WHERE   ISNULL(box.nums, 0) != ISNULL(mst.nums, 0)
                                    AND EXISTS (SELECT  1 FROM  u_tmbox tb INNER JOIN dbo.u_tmboxsub tbs ON tbs.code = tb.id WHERE  tb.cz_id = @bill_id)";
            // Boxes are matched only where their cz_id equals bill_id, the same value the
            // receipt's id must have. A box line filed under any other id is invisible to this
            // check.
            return ((DbFactory)db).Query(strSql, new { bill_id = bill_id });
         
        }

        /// <summary>
        /// 查询周转箱和客退入库次单数量不一致的货品list
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        public object GetMoveKQDif(DbBase db, string bill_id)
        {
            #region sql

            // Full listing for display: every item on either side, with catalog names and cy_nums
            // as receipt minus box. Receipt 9 against box 6 gives 3, a box-only item of 2 gives
            // -2, and matching counts give 0 and are listed as well. The nums column holds the
            // receipt total, with box_nums beside it.
            string strSql = @"SELECT  ci.clothingid ,
                                    s.styleid ,
                                    s.s_name style_name ,
                                    c.colorid ,
                                    c.colorname color_name ,
                                    si.sizeid ,
                                    ISNULL(box.nums, 0) box_nums ,
                                    ISNULL(mst.nums, 0) nums ,
                                    ISNULL(mst.nums, 0) - ISNULL(box.nums, 0) cy_nums
                            FROM    ( SELECT    tb.cz_id ,
                                                tbs.clothing_id ,
                                                SUM(ISNULL(tbs.nums, 0)) nums
                                      FROM      u_tmbox tb
                                                INNER JOIN dbo.u_tmboxsub tbs ON tbs.code = tb.id
                                      WHERE     tb.cz_id = @bill_id
                                      GROUP BY  tb.cz_id ,
                                                tbs.clothing_id
                                    ) box
                                    FULL JOIN ( SELECT  ms.id ,
                                                        mss.clothing_id ,
                                                        SUM(ISNULL(mss.nums, 0)) nums
                                                FROM    dbo.u_msell ms
                                                        INNER JOIN dbo.u_msellsub mss ON ms.id = mss.code
                                                WHERE   ms.id = @bill_id
                                                GROUP BY ms.id ,
                                                        mss.clothing_id
                                              ) mst ON box.cz_id = mst.id
                                                          AND box.clothing_id = mst.clothing_id
                                    LEFT OUTER JOIN dbo.u_indent idt ON ISNULL(box.cz_id, mst.id) = idt.id
                                    LEFT OUTER JOIN dbo.b_clothing ci ON ISNULL(box.clothing_id,
                                                                                mst.clothing_id) = ci.id
                                    LEFT OUTER JOIN dbo.b_style s ON ci.style_id = s.id
                                    LEFT OUTER JOIN dbo.b_color c ON ci.color_id = c.id
                                    LEFT OUTER JOIN dbo.b_size si ON ci.size_id = si.id
                                    ORDER BY s.styleid,c.colorid,si.showorder,si.sizeid";


            #endregion

            // Sorted by style, colour, size showorder and size code. Rows whose clothing is absent
            // from the catalog keep NULL names and come first in ascending order. The result is
            // returned as object through QueryTable.
            return ((DbFactory)db).QueryTable(strSql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 删除客退入库单明细数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <returns></returns>
        public int DeleteMoveKQSub(DbBase db, string bill_id)
        {
            // Deletes all u_msellsub lines of the receipt. The FHRefPlan return queries sum these
            // lines as the receipt's own quantity, so the receipt reads as holding nothing until
            // rows from GetInsertMoveKQSub are inserted again.
            string strSql = @"delete from dbo.u_msellsub where code=@bill_id";
            // Deleting by code alone removes the lines of every style at once. There is no
            // per-style variant here, so restoring the receipt means reinserting the lines for all
            // of its styles.
            return ((DbFactory)db).Execute(strSql,
                                          new { bill_id = bill_id });
        }

        /// <summary>
        /// 删除客退入库单对应款式数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <returns></returns>
        public int DeleteMoveKQStyle(DbBase db, string bill_id)
        {
            // Clears the receipt's u_msellstyle rows, which GetInsertMoveKQFHRefPlanStyle reads
            // for this receipt's style quantities and prices.
            string strSql = @"delete from dbo.u_msellstyle where code=@bill_id";
            // As with the other deletes, the int from DbFactory.Execute is passed back unchanged,
            // and no particular row count is required.
            return ((DbFactory)db).Execute(strSql,
                                         new { bill_id = bill_id });
        
        }

        /// <summary>
        /// 根据周转箱查询出来需要插入到客退入库单款式表中的数据
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DbArray GetInsertMoveKQStyle(DbBase db, string bill_id)
        {

            // Third copy of the box-to-style rollup, used to refill u_msellstyle: quantities are
            // summed per catalog style, each price takes its highest value, and the amounts are
            // quantity times price. For example, 2 units at x_price 80 and 2 at x_price 90 give
            // nums 4, x_price 90 and xpsums 360. discount is also the group's highest value and
            // enters none of the four amounts.
            string strSql = @"SELECT  box.cz_id code ,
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
            // When the receipt has no box lines the result is empty, leaving nothing to insert, so
            // after DeleteMoveKQStyle the receipt would have no style rows.
            return ((DbFactory)db).Query(strSql,
                       new { bill_id = bill_id });
        
        }

        /// <summary>
        /// 插入客退入库单款式数据
        /// </summary>
        /// <returns></returns>
        public int InsertMoveKQStyle(DbBase db, object data)
        {
            // Inserts one style record into u_msellstyle through DbFactory.Insert. The same
            // table's rows supply wsh_nums, ysh_nums and the prices in
            // GetInsertMoveKQFHRefPlanStyle.
            return ((DbFactory)db).Insert("dbo.u_msellstyle", data);

        }

        /// <summary>
        /// 根据周转箱查询出来需要插入到客退入个表中的数据
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DbArray GetInsertMoveKQSub(DbBase db, string bill_id, string style_id)
        {

            // Builds detail rows for one style of the receipt from box lines totalled per
            // clothing_id, with the highest of each price. The style filter goes through
            // b_clothing, so an item needs a catalog row to be returned. For example, box lines of
            // 1, 1 and 2 for one clothing_id give one row with nums 4.
            string strSql = @"SELECT  box.cz_id code ,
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
            // Produces no amount columns for detail rows. style_code and code tie each row to its
            // style and receipt, and one call covers exactly one style.
            return ((DbFactory)db).Query(strSql,
                       new { bill_id = bill_id, style_id = style_id });
        }

        /// <summary>
        /// 插入客退入明细数据
        /// </summary>
        /// <returns></returns>
        public int InsertMoveKQSub(DbBase db, object data)
        {
            // Inserts one detail record into u_msellsub with no duplicate check, so
            // DeleteMoveKQSub must have run first if a rebuild is not to stack lines.
            return ((DbFactory)db).Insert("dbo.u_msellsub", data);

        }

        /// <summary>
        /// 编辑客退入库单数量金额及数据
        /// </summary>
        /// <returns></returns>
        public int EditMoveKQMain(DbBase db, object data, object @where)
        {
            // Updates the u_msell header with data under the where filter. Like EditMovePlanMain
            // and EditMoveCDMain, it only passes both through to DbFactory.Update.
            return ((DbFactory)db).Update("dbo.u_msell", data, @where);
        }

        /// <summary>
        /// 检测出要配调度返晃的货品
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <returns></returns>
        public DbArray CheckMoveCDFHRefPlanDif(DbBase db, string bill_id)
        {
            // breft lists the lines of the move plan whose id equals this dispatch bill's cz_id,
            // one row per plan line, without summing. qwsh sums this bill's own u_movesub lines
            // per clothing_id, and only when its byref is 1. qysh sums the u_movesub lines of
            // every u_move with states 1 and the same cz_id, which includes this bill itself when
            // its own states is 1. An item is returned when wsh plus ysh exceeds the plan
            // quantity: plan 10, ysh 4 and wsh 8 give ref_nums 12 and cy_nums 2.
            string strSql = @"SELECT  reft.cz_id ,
                                    reft.clothing_id ,
                                    reft.wsh_nums ,
                                    reft.ysh_nums ,
                                    reft.wsh_nums + reft.ysh_nums ref_nums ,
                                    breft.nums bref_nums ,
                                    reft.wsh_nums + reft.ysh_nums - ISNULL(breft.nums, 0) cy_nums
                            FROM    ( SELECT    mp.id ,
                                                mpsub.clothing_id ,
                                                mpsub.nums
                                      FROM      dbo.u_moveplan mp
                                                INNER JOIN dbo.u_moveplansub mpsub ON mp.id = mpsub.code
                                                INNER JOIN dbo.u_move m ON m.cz_id = mp.id
                                      WHERE     m.id = @bill_id
                                    ) breft
                                    FULL JOIN ( SELECT  qwsh.cz_id ,
                                                        qwsh.clothing_id ,
                                                        qwsh.nums wsh_nums ,
                                                        ISNULL(qysh.nums, 0) ysh_nums
                                                FROM    ( SELECT    m.cz_id ,
                                                                    msub.clothing_id ,
                                                                    SUM(ISNULL(msub.nums, 0)) nums
                                                          FROM      dbo.u_move m
                                                                    INNER JOIN dbo.u_movesub msub ON m.id = msub.code
                                                          WHERE     m.id = @bill_id
                                                                    AND m.byref = 1
                                                          GROUP BY  m.cz_id ,
                                                                    msub.clothing_id
                                                        ) qwsh
                                                        LEFT OUTER JOIN ( SELECT    m.cz_id ,
                                                                                    msub.clothing_id ,
                                                                                    SUM(ISNULL(msub.nums,
                                                                                          0)) nums
                                                                          FROM      dbo.u_move m
                                                                                    INNER JOIN dbo.u_movesub msub ON m.id = msub.code
                                                                                    INNER JOIN ( SELECT
                                                                                          *
                                                                                          FROM
                                                                                          dbo.u_move m
                                                                                          WHERE
                                                                                          m.id = @bill_id
                                                                                          ) qr ON m.cz_id = qr.cz_id
                                                                          WHERE     m.states = 1
                                                                          GROUP BY  m.cz_id ,
                                                                                    msub.clothing_id
                                                                        ) qysh ON qwsh.cz_id = qysh.cz_id
                                                                                  AND qysh.clothing_id = qwsh.clothing_id
                                              ) reft ON reft.cz_id = breft.id
                                                        AND reft.clothing_id = breft.clothing_id
                            WHERE   ISNULL(reft.wsh_nums, 0) + ISNULL(reft.ysh_nums, 0) > ISNULL(breft.nums,
                                                                                          0)";
            // wsh 5 with ysh 4 gives 9, which is not above 10, so that item is dropped. An item on
            // the bill but not on the plan is compared against 0 and comes back with bref_nums
            // NULL. A plan-only item has wsh and ysh of 0, so it is returned only if its plan
            // quantity is negative. A NULL cz_id matches no plan and no sibling bill, so every
            // item with a positive quantity is returned.
            return ((DbFactory)db).Query(strSql, new { bill_id = bill_id });
            
             
        }

        /// <summary>
        /// 查询周转箱和调度移库单返晃数量大于计划单数量的货品list
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        public DbArray GetMoveCDFHRefPlanDif(DbBase db, string bill_id)
        {
            #region sql

            // Display version of the same comparison, with names from the catalog. bd_nums is this
            // bill's quantity, bdref_nums is the plan quantity minus ysh (the amount the plan
            // still leaves open), and cy_nums is how far bd_nums exceeds that amount. For example,
            // plan 10, ysh 4 and wsh 8 give bdref_nums 6 and cy_nums 2. Unlike
            // CheckMoveCDFHRefPlanDif, qwsh here has no byref condition, so the list is produced
            // for any bill whose lines exceed the plan.
            string strSql = @"SELECT  ci.clothingid ,
                                    s.styleid ,
                                    s.s_name style_name ,
                                    c.colorid ,
                                    c.colorname color_name ,
                                    si.sizeid ,
                                    reft.wsh_nums bd_nums ,
                                    ( ISNULL(breft.nums, 0) - reft.ysh_nums ) bdref_nums ,
                                    reft.wsh_nums - ( ISNULL(breft.nums, 0) - reft.ysh_nums ) cy_nums
                            FROM    ( SELECT    mp.id ,
                                                mpsub.clothing_id ,
                                                mpsub.nums
                                      FROM      dbo.u_moveplan mp
                                                INNER JOIN dbo.u_moveplansub mpsub ON mp.id = mpsub.code
                                                INNER JOIN dbo.u_move m ON m.cz_id = mp.id
                                      WHERE     m.id = @bill_id
                                    ) breft
                                    FULL JOIN ( SELECT  qwsh.cz_id ,
                                                        qwsh.clothing_id ,
                                                        qwsh.nums wsh_nums ,
                                                        ISNULL(qysh.nums, 0) ysh_nums
                                                FROM    ( SELECT    m.cz_id ,
                                                                    msub.clothing_id ,
                                                                    SUM(ISNULL(msub.nums, 0)) nums
                                                          FROM      dbo.u_move m
                                                                    INNER JOIN dbo.u_movesub msub ON m.id = msub.code
                                                          WHERE     m.id = @bill_id
                                                          GROUP BY  m.cz_id ,
                                                                    msub.clothing_id
                                                        ) qwsh
                                                        LEFT OUTER JOIN ( SELECT    m.cz_id ,
                                                                                    msub.clothing_id ,
                                                                                    SUM(ISNULL(msub.nums,
                                                                                          0)) nums
                                                                          FROM      dbo.u_move m
                                                                                    INNER JOIN dbo.u_movesub msub ON m.id = msub.code
                                                                                    INNER JOIN ( SELECT
                                                                                          *
                                                                                          FROM
                                                                                          dbo.u_move m
                                                                                          WHERE
                                                                                          m.id = @bill_id
                                                                                          ) qr ON m.cz_id = qr.cz_id
                                                                          WHERE     m.states = 1
                                                                          GROUP BY  m.cz_id ,
                                                                                    msub.clothing_id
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

            #endregion

            // For items on the bill but not on the plan, bdref_nums is minus ysh and cy_nums is
            // wsh plus ysh; wsh 3 and ysh 1 give -1 and 4. Rows are sorted by style, colour, size
            // showorder and size code, and returned as a DbArray through Query rather than through
            // QueryTable as the box listings are.
            return ((DbFactory)db).Query(strSql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 按款式查询要插入到调度移库单上返晃数量大于计划单数量的款式
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <returns></returns>
        public DbArray GetInsertMoveCDFHRefPlanStyle(DbBase db, string bill_id)
        {
            // Each row is one style line of this dispatch bill (u_movestyle) whose quantity is
            // capped at what the move plan still leaves open. The open amount is the plan quantity
            // minus ysh_nums, the style quantity already on bills with states = 1 that share this
            // bill's cz_id. Example: plan 10, ysh 4, wsh 8 gives 8 - (10 - 4) = 2 > 0, so nums =
            // 6. With wsh 5 the test gives -1, so nums stays 5. If ysh exceeds the plan (plan 10,
            // ysh 12, wsh 3), the test is 3 - (-2) = 5 > 0 and nums comes out as 0. The four
            // amount columns repeat the same CASE and multiply it by each price, so nums 6 at
            // s_price 120 gives spsums 720. A change to the cap must be made in all five CASE
            // copies or the amounts stop matching nums.
            string strSql = @"SELECT  reft.style_id ,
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
                            FROM    ( SELECT  mp.id ,
                                                clt.style_id ,
                                                SUM(ISNULL(mpsub.nums, 0)) nums
                                        FROM    dbo.u_moveplan mp
                                                INNER JOIN dbo.u_moveplansub mpsub ON mp.id = mpsub.code
                                                INNER JOIN dbo.u_move m ON m.cz_id = mp.id
                                                INNER JOIN dbo.u_movesub msub ON m.id = msub.code
                                                                                 AND mpsub.clothing_id = msub.clothing_id
                                                INNER JOIN dbo.b_clothing clt ON mpsub.clothing_id = clt.id
                                        WHERE   m.id = @bill_id
                                        GROUP BY mp.id ,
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
                                                 FROM   ( SELECT    m.cz_id ,
                                                                    msl.style_id ,
                                                                    ISNULL(msl.nums, 0) nums ,
                                                                    msl.j_cost ,
                                                                    msl.j_price ,
                                                                    msl.x_price ,
                                                                    msl.discount ,
                                                                    msl.s_price ,
                                                                    msl.comment
                                                          FROM      dbo.u_move m
                                                                    INNER JOIN dbo.u_movestyle msl ON m.id = msl.code
                                                          WHERE     m.id = @bill_id
                                                        ) qwsh
                                                        LEFT OUTER JOIN ( SELECT    m.cz_id ,
                                                                                    msl.style_id ,
                                                                                    SUM(ISNULL(msl.nums, 0)) nums
                                                                          FROM      dbo.u_move m
                                                                                    INNER JOIN dbo.u_movestyle msl ON m.id = msl.code
                                                                                    INNER JOIN ( SELECT
                                                                                          *
                                                                                          FROM
                                                                                          dbo.u_move m
                                                                                          WHERE
                                                                                          m.id = @bill_id
                                                                                          ) qr ON m.cz_id = qr.cz_id
                                                                          WHERE     m.states = 1
                                                                          GROUP BY  m.cz_id ,
                                                                                    msl.style_id
                                                                        ) qysh ON qwsh.cz_id = qysh.cz_id
                                                                                  AND qysh.style_id = qwsh.style_id
                                               ) reft ON reft.cz_id = breft.id
                                                         AND reft.style_id = breft.style_id";
            // Two joins shape the totals. The plan total per style counts only plan lines whose
            // clothing also appears on this bill's u_movesub lines, once for each matching bill
            // line, so a clothing_id entered twice on the bill counts its plan quantity twice.
            // qwsh takes each u_movestyle row as it stands, without grouping, so a style entered
            // on two rows gives two output rows, each capped against the whole plan total on its
            // own. The INNER JOIN drops styles with no plan match, and no byref condition applies.
            return ((DbFactory)db).Query(strSql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 查询要并入调度移库单去的返晃数量大于计划单数量的货品list
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <returns></returns>
        public DbArray GetInsertMoveCDFHRefPlanSub(DbBase db, string bill_id)
        {
            #region sql

            // Each row is one clothing_id of this dispatch bill, its u_movesub lines summed into
            // wsh and capped at what the plan still leaves open, using the same CASE as the style
            // query: nums = plan - ysh when wsh exceeds it, else wsh. Example: plan 10, ysh 4, wsh
            // 8 gives nums 6, and so do two lines of 5 and 5.
            string strSql = @"SELECT  ci.style_id ,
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
                            FROM    ( SELECT    mp.id ,
                                                mpsub.clothing_id ,
                                                mpsub.nums
                                      FROM      dbo.u_moveplan mp
                                                INNER JOIN dbo.u_moveplansub mpsub ON mp.id = mpsub.code
                                                INNER JOIN dbo.u_move m ON m.cz_id = mp.id
                                      WHERE     m.id = @bill_id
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
                                                 FROM   ( SELECT    m.cz_id ,
                                                                    msub.clothing_id ,
                                                                    SUM(ISNULL(msub.nums, 0)) nums ,
                                                                    MAX(msub.j_cost) j_cost ,
                                                                    MAX(msub.j_price) j_price ,
                                                                    MAX(msub.x_price) x_price ,
                                                                    MAX(msub.discount) discount ,
                                                                    MAX(msub.s_price) s_price ,
                                                                    MAX(msub.comment) comment
                                                          FROM      dbo.u_move m
                                                                    INNER JOIN dbo.u_movesub msub ON m.id = msub.code
                                                          WHERE     m.id = @bill_id
                                                          GROUP BY  m.cz_id ,
                                                                    msub.clothing_id
                                                        ) qwsh
                                                        LEFT OUTER JOIN ( SELECT    m.cz_id ,
                                                                                    msub.clothing_id ,
                                                                                    SUM(ISNULL(msub.nums,
                                                                                          0)) nums
                                                                          FROM      dbo.u_move m
                                                                                    INNER JOIN dbo.u_movesub msub ON m.id = msub.code
                                                                                    INNER JOIN ( SELECT
                                                                                          *
                                                                                          FROM
                                                                                          dbo.u_move m
                                                                                          WHERE
                                                                                          m.id = @bill_id
                                                                                          ) qr ON m.cz_id = qr.cz_id
                                                                          WHERE     m.states = 1
                                                                          GROUP BY  m.cz_id ,
                                                                                    msub.clothing_id
                                                                        ) qysh ON qwsh.cz_id = qysh.cz_id
                                                                                  AND qysh.clothing_id = qwsh.clothing_id
                                               ) reft ON reft.cz_id = breft.id
                                                         AND reft.clothing_id = breft.clothing_id
                                    LEFT OUTER JOIN dbo.b_clothing ci ON reft.clothing_id = ci.id";
            // style_id comes from b_clothing through a LEFT join, so it is NULL for clothing
            // missing from the catalog. Plan lines are not summed: a clothing_id planned on two
            // lines of 6 and 4 yields two rows, each capped against its own line, so wsh 8 with
            // ysh 0 gives 6 and 4. Prices and comment are the highest values among this bill's
            // lines for the item. Bill items absent from the plan are dropped by the INNER JOIN.
            return ((DbFactory)db).Query(strSql, new { bill_id = bill_id });

            #endregion

           
        }

        /// <summary>
        /// 检测出要配客退返晃的货品
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <returns></returns>
        public DbArray CheckMoveKQFHRefPlanDif(DbBase db, string bill_id)
        {
            // Same test as CheckMoveCDFHRefPlanDif, with the return receipt in place of the
            // dispatch bill. breft is the plan named by the receipt's cz_id, line by line. qwsh
            // sums this receipt's u_msellsub lines per clothing_id, only when its byref is 1. qysh
            // sums the lines of every u_msell with states 1 sharing that cz_id, this receipt
            // included when its own states is 1. For example, plan 5, ysh 0 and wsh 7 give
            // ref_nums 7, bref_nums 5 and cy_nums 2, so the item is returned; wsh 5 ties and is
            // dropped.
            string strSql = @"SELECT  reft.cz_id ,
                                    reft.clothing_id ,
                                    reft.wsh_nums ,
                                    reft.ysh_nums ,
                                    reft.wsh_nums + reft.ysh_nums ref_nums ,
                                    breft.nums bref_nums ,
                                    reft.wsh_nums + reft.ysh_nums - ISNULL(breft.nums, 0) cy_nums
                            FROM    ( SELECT    mp.id ,
                                                mpsub.clothing_id ,
                                                mpsub.nums
                                      FROM      dbo.u_moveplan mp
                                                INNER JOIN dbo.u_moveplansub mpsub ON mp.id = mpsub.code
                                                INNER JOIN dbo.u_msell ms ON ms.cz_id = mp.id
                                      WHERE     ms.id = @bill_id
                                    ) breft
                                    FULL JOIN ( SELECT  qwsh.cz_id ,
                                                        qwsh.clothing_id ,
                                                        qwsh.nums wsh_nums ,
                                                        ISNULL(qysh.nums, 0) ysh_nums
                                                FROM    ( SELECT    ms.cz_id ,
                                                                    mssub.clothing_id ,
                                                                    SUM(ISNULL(mssub.nums, 0)) nums
                                                          FROM      dbo.u_msell ms
                                                                    INNER JOIN dbo.u_msellsub mssub ON ms.id = mssub.code
                                                          WHERE     ms.id = @bill_id
                                                                    AND ms.byref = 1
                                                          GROUP BY  ms.cz_id ,
                                                                    mssub.clothing_id
                                                        ) qwsh
                                                        LEFT OUTER JOIN ( SELECT    ms.cz_id ,
                                                                                    mssub.clothing_id ,
                                                                                    SUM(ISNULL(mssub.nums,
                                                                                          0)) nums
                                                                          FROM      dbo.u_msell ms
                                                                                    INNER JOIN dbo.u_msellsub mssub ON ms.id = mssub.code
                                                                                    INNER JOIN ( SELECT
                                                                                          *
                                                                                          FROM
                                                                                          dbo.u_msell ms
                                                                                          WHERE
                                                                                          ms.id = @bill_id
                                                                                          ) qr ON ms.cz_id = qr.cz_id
                                                                          WHERE     ms.states = 1
                                                                          GROUP BY  ms.cz_id ,
                                                                                    mssub.clothing_id
                                                                        ) qysh ON qwsh.cz_id = qysh.cz_id
                                                                                  AND qysh.clothing_id = qwsh.clothing_id
                                              ) reft ON reft.cz_id = breft.id
                                                        AND reft.clothing_id = breft.clothing_id
                            WHERE   ISNULL(reft.wsh_nums, 0) + ISNULL(reft.ysh_nums, 0) > ISNULL(breft.nums,
                                                                                          0)";
            // A receipt whose byref is not 1 has no qwsh rows, so only plan-only items reach the
            // WHERE test, and each compares 0 with its plan quantity. Items on the receipt but
            // absent from the plan are compared against 0 and come back with bref_nums NULL.
            return ((DbFactory)db).Query(strSql, new { bill_id = bill_id });
            
             
        }

        /// <summary>
        /// 查询周转箱和客返入库单返晃数量大于计划单数量的货品list
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        public DbArray GetMoveKQFHRefPlanDif(DbBase db, string bill_id)
        {
            #region sql

            // Display list for the receipt: bd_nums is the receipt's quantity, bdref_nums is the
            // plan quantity minus ysh, and cy_nums is bd_nums minus bdref_nums. For example, plan
            // 12, ysh 5 and wsh 9 give bdref_nums 7 and cy_nums 2. With ysh 14 the plan is already
            // overrun and bdref_nums is -2, so wsh 1 gives cy_nums 3. qwsh carries no byref
            // condition here.
            string strSql = @"SELECT  ci.clothingid ,
                                    s.styleid ,
                                    s.s_name style_name ,
                                    c.colorid ,
                                    c.colorname color_name ,
                                    si.sizeid ,
                                    reft.wsh_nums bd_nums ,
                                    ( ISNULL(breft.nums, 0) - reft.ysh_nums ) bdref_nums ,
                                    reft.wsh_nums - ( ISNULL(breft.nums, 0) - reft.ysh_nums ) cy_nums
                            FROM    ( SELECT    mp.id ,
                                                mpsub.clothing_id ,
                                                mpsub.nums
                                      FROM      dbo.u_moveplan mp
                                                INNER JOIN dbo.u_moveplansub mpsub ON mp.id = mpsub.code
                                                INNER JOIN dbo.u_msell ms ON ms.cz_id = mp.id
                                      WHERE     ms.id = @bill_id
                                    ) breft
                                    FULL JOIN ( SELECT  qwsh.cz_id ,
                                                        qwsh.clothing_id ,
                                                        qwsh.nums wsh_nums ,
                                                        ISNULL(qysh.nums, 0) ysh_nums
                                                FROM    ( SELECT    ms.cz_id ,
                                                                    mssub.clothing_id ,
                                                                    SUM(ISNULL(mssub.nums, 0)) nums
                                                          FROM      dbo.u_msell ms
                                                                    INNER JOIN dbo.u_msellsub mssub ON ms.id = mssub.code
                                                          WHERE     ms.id = @bill_id
                                                          GROUP BY  ms.cz_id ,
                                                                    mssub.clothing_id
                                                        ) qwsh
                                                        LEFT OUTER JOIN ( SELECT    ms.cz_id ,
                                                                                    mssub.clothing_id ,
                                                                                    SUM(ISNULL(mssub.nums,
                                                                                          0)) nums
                                                                          FROM      dbo.u_msell ms
                                                                                    INNER JOIN dbo.u_msellsub mssub ON ms.id = mssub.code
                                                                                    INNER JOIN ( SELECT
                                                                                          *
                                                                                          FROM
                                                                                          dbo.u_msell ms
                                                                                          WHERE
                                                                                          ms.id = @bill_id
                                                                                          ) qr ON ms.cz_id = qr.cz_id
                                                                          WHERE     ms.states = 1
                                                                          GROUP BY  ms.cz_id ,
                                                                                    mssub.clothing_id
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

            #endregion
            // Rows are sorted by style, colour, size showorder and size code. The catalog LEFT
            // joins take clothing_id from the receipt side, falling back to the plan side when the
            // receipt side is NULL.
            return ((DbFactory)db).Query(strSql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 查询要插入的款式
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <returns></returns>
        public DbArray GetInsertMoveKQFHRefPlanStyle(DbBase db, string bill_id)
        {
            // Same capping as the dispatch style query, applied to the return receipt
            // (u_msellstyle) and the plan named by its cz_id. Example: plan 10, ysh 4, wsh 8 gives
            // nums 6 and, at j_cost 50, jcsums 300. With ysh above the plan the cap is 0: plan
            // 10, ysh 12, wsh 3 gives 0. The plan total per style counts only clothing
            // present on this receipt's u_msellsub lines, and counts a plan line once for each
            // matching receipt line.
            string strSql = @"SELECT  reft.style_id ,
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
                            FROM    ( SELECT  mp.id ,
                                                clt.style_id ,
                                                SUM(ISNULL(mpsub.nums, 0)) nums
                                        FROM    dbo.u_moveplan mp
                                                INNER JOIN dbo.u_moveplansub mpsub ON mp.id = mpsub.code
                                                INNER JOIN dbo.u_msell ms ON ms.cz_id = mp.id
                                                INNER JOIN dbo.u_msellsub mssub ON ms.id = mssub.code
                                                                                   AND mpsub.clothing_id = mssub.clothing_id
                                                INNER JOIN dbo.b_clothing clt ON mpsub.clothing_id = clt.id
                                        WHERE   ms.id = @bill_id
                                        GROUP BY mp.id ,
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
                                                 FROM   ( SELECT    ms.cz_id ,
                                                                    mssl.style_id ,
                                                                    ISNULL(mssl.nums, 0) nums ,
                                                                    mssl.j_cost ,
                                                                    mssl.j_price ,
                                                                    mssl.x_price ,
                                                                    mssl.discount ,
                                                                    mssl.s_price ,
                                                                    mssl.comment
                                                          FROM      dbo.u_msell ms
                                                                    INNER JOIN dbo.u_msellstyle mssl ON ms.id = mssl.code
                                                          WHERE     ms.id = @bill_id
                                                        ) qwsh
                                                        LEFT OUTER JOIN ( SELECT    ms.cz_id ,
                                                                                    mssl.style_id ,
                                                                                    SUM(ISNULL(mssl.nums, 0)) nums
                                                                          FROM      dbo.u_msell ms
                                                                                    INNER JOIN dbo.u_msellstyle mssl ON ms.id = mssl.code
                                                                                    INNER JOIN ( SELECT
                                                                                          *
                                                                                          FROM
                                                                                          dbo.u_msell ms
                                                                                          WHERE
                                                                                          ms.id = @bill_id
                                                                                          ) qr ON ms.cz_id = qr.cz_id
                                                                          WHERE     ms.states = 1
                                                                          GROUP BY  ms.cz_id ,
                                                                                    mssl.style_id
                                                                        ) qysh ON qwsh.cz_id = qysh.cz_id
                                                                                  AND qysh.style_id = qwsh.style_id
                                               ) reft ON reft.cz_id = breft.id
                                                         AND reft.style_id = breft.style_id";
            // qwsh takes each u_msellstyle row of the receipt ungrouped, so two rows for one style
            // are each capped against the same open amount, separately. Prices, discount and
            // comment come from that row itself rather than from a maximum. Styles missing from
            // the plan, or whose clothing has no line on this receipt's u_msellsub, are dropped by
            // the INNER JOINs. No byref condition applies.
            return ((DbFactory)db).Query(strSql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 查询要并入客退单的返晃货品
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <returns></returns>
        public DbArray GetInsertMoveKQFHRefPlanSub(DbBase db, string bill_id)
        {
            #region sql

            // One row per clothing_id of this receipt, its u_msellsub lines summed into wsh and
            // capped at plan - ysh when wsh exceeds it. Example: plan 10, ysh 4, wsh 8 gives 6, and
            // so do two lines of 5 and 5. Unplanned goods are dropped by the INNER JOIN, and plan
            // lines are not summed, so a clothing_id planned on two lines produces two rows.
            string strSql = @"SELECT  ci.style_id ,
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
                            FROM    ( SELECT    mp.id ,
                                                mpsub.clothing_id ,
                                                mpsub.nums
                                      FROM      dbo.u_moveplan mp
                                                INNER JOIN dbo.u_moveplansub mpsub ON mp.id = mpsub.code
                                                INNER JOIN dbo.u_msell ms ON ms.cz_id = mp.id
                                      WHERE     ms.id = @bill_id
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
                                                 FROM   ( SELECT    ms.cz_id ,
                                                                    mssub.clothing_id ,
                                                                    SUM(ISNULL(mssub.nums, 0)) nums ,
                                                                    MAX(mssub.j_cost) j_cost ,
                                                                    MAX(mssub.j_price) j_price ,
                                                                    MAX(mssub.x_price) x_price ,
                                                                    MAX(mssub.discount) discount ,
                                                                    MAX(mssub.s_price) s_price ,
                                                                    MAX(mssub.comment) comment
                                                          FROM      dbo.u_msell ms
                                                                    INNER JOIN dbo.u_msellsub mssub ON ms.id = mssub.code
                                                          WHERE     ms.id = @bill_id
                                                          GROUP BY  ms.cz_id ,
                                                                    mssub.clothing_id
                                                        ) qwsh
                                                        LEFT OUTER JOIN ( SELECT    ms.cz_id ,
                                                                                    mssub.clothing_id ,
                                                                                    SUM(ISNULL(mssub.nums,
                                                                                          0)) nums
                                                                          FROM      dbo.u_msell ms
                                                                                    INNER JOIN dbo.u_msellsub mssub ON ms.id = mssub.code
                                                                                    INNER JOIN ( SELECT
                                                                                          *
                                                                                          FROM
                                                                                          dbo.u_msell ms
                                                                                          WHERE
                                                                                          ms.id = @bill_id
                                                                                          ) qr ON ms.cz_id = qr.cz_id
                                                                          WHERE     ms.states = 1
                                                                          GROUP BY  ms.cz_id ,
                                                                                    mssub.clothing_id
                                                                        ) qysh ON qwsh.cz_id = qysh.cz_id
                                                                                  AND qysh.clothing_id = qwsh.clothing_id
                                               ) reft ON reft.cz_id = breft.id
                                                         AND reft.clothing_id = breft.clothing_id
                                    LEFT OUTER JOIN dbo.b_clothing ci ON reft.clothing_id = ci.id";
            // Prices, discount and comment are each the highest value, chosen independently, among
            // the receipt's lines for a clothing_id. style_id comes from b_clothing through a LEFT
            // join and is NULL when the clothing has no catalog row. For example, with two plan
            // lines of 3 and 2, wsh 4 and ysh 0, the rows give 3 and 2.
            return ((DbFactory)db).Query(strSql, new { bill_id = bill_id });

            #endregion

           
        }
    }
}
