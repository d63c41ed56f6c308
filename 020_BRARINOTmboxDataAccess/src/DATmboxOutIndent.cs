/*
 * Runs parameterized SQL against packing boxes and three kinds of outbound bills, and returns
 * query results or row counts through the DbBase each method receives. The class keeps no state of
 * its own. For each bill kind, a Check query returns only the clothing whose boxed total differs
 * from the bill's lines. A Get…Dif query lists every clothing with both totals and their gap.
 * GetInsert queries turn boxed quantities into style rows and clothing rows, and Delete, Insert
 * and Edit methods write the bill's tables. The reference regions instead compare a bill with the
 * upstream bill its cz_id names, capping quantities at what that bill has left.
 */
namespace BRARINO.Tmbox.DataAccess {
    using System;
    using Cloud.Public;

    /// <summary>
    /// Methods are grouped into regions by bill kind. SQ methods use the u_outindentsq tables, SP
    /// methods the u_outindentchk tables, and FH methods the u_outindentset tables. Each kind has a
    /// main table, a per-clothing sub table and a per-style table, and detail rows point to their
    /// main row through code. Box-based methods read u_tmbox, whose cz_id holds the bill a box was
    /// packed against, and u_tmboxsub, whose code holds the box id. Any ordering, such as clearing
    /// old lines before inserting rebuilt ones, is left to the caller.
    /// </summary>
    public class DATmboxOutIndent {
        #region 销售部分，通过销售产品出库单生成

        /// <summary>
        /// 校验产品出库单配货差异情况
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <returns></returns>
        public DbArray CheckOutIndentSQDif(DbBase db, string bill_id) {
            // Sums box quantities per clothing for every box whose cz_id is the bill. It also sums
            // the bill's sub quantities per clothing, then full-joins the two, so clothing present
            // on only one side still gives a row with nulls on the other side. ISNULL makes a
            // missing side count as 0 in the comparison. Example: boxes hold 10 of item A, and the
            // bill has 8 of A and 3 of B. That gives row A (10 against 8) and row B (null against
            // 3). An item with 5 on both sides is left out.
            string sql = @"SELECT  box.cz_id ,
                                    box.clothing_id ,
                                    oisqt.id ,
                                    oisqt.clothing_id ,
                                    box.nums box_nums ,
                                    oisqt.nums indepot_nums
                            FROM    ( SELECT    tb.cz_id ,
                                                tbs.clothing_id ,
                                                SUM(tbs.nums) nums
                                      FROM      u_tmbox tb
                                                INNER JOIN dbo.u_tmboxsub tbs ON tbs.code = tb.id
                                      WHERE     tb.cz_id = @bill_id
                                      GROUP BY  tb.cz_id ,
                                                tbs.clothing_id
                                    ) box
                                    FULL JOIN ( SELECT  oisq.id ,
                                                        oisqs.clothing_id ,
                                                        SUM(oisqs.nums) nums
                                                FROM    dbo.u_outindentsq oisq
                                                        INNER JOIN dbo.u_outindentsqsub oisqs ON oisq.id = oisqs.code
                                                WHERE   oisq.id = @bill_id
                                                GROUP BY oisq.id ,
                                                        oisqs.clothing_id
                                              ) oisqt ON box.cz_id = oisqt.id
                                                          AND box.clothing_id = oisqt.clothing_id
                            WHERE   ISNULL(box.nums, 0) != ISNULL(oisqt.nums, 0)
                                    AND EXISTS (SELECT  1 FROM  u_tmbox tb INNER JOIN dbo.u_tmboxsub tbs ON tbs.code = tb.id WHERE  tb.cz_id = @bill_id)";
            // The EXISTS test makes the whole result empty when no box line is packed against the
            // bill. An empty array therefore means either that every clothing total matches or
            // that nothing has been boxed yet, and this result alone does not tell them apart.
            // bill_id is bound once as @bill_id and used in all three places it appears.
            return db.Query(sql, new { bill_id });
        }

        /// <summary>
        /// 获取产品出库单配货差异
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <returns></returns>
        public object GetOutIndentSQDif(DbBase db, string bill_id) {
            // Builds the same box-versus-bill full join as the check query, but with no difference
            // filter and no EXISTS guard. It lists every clothing on either side, matching ones
            // included, and returns rows even when nothing is boxed. Missing sides read as 0, and
            // cy_nums is the bill quantity minus the boxed quantity: bill 8 and box 10 give
            // cy_nums -2, while bill 3 with nothing boxed gives 3. The clothing lookup takes
            // whichever side's clothing_id is not null, so one-sided rows still get style, color
            // and size.
            string sql = @"SELECT  ci.clothingid ,
                                    s.styleid ,
                                    s.s_name style_name ,
                                    c.colorid ,
                                    c.colorname color_name ,
                                    si.sizeid ,
                                    ISNULL(box.nums, 0) box_nums ,
                                    ISNULL(oisqt.nums, 0) nums ,
                                    ISNULL(oisqt.nums, 0) - ISNULL(box.nums, 0) cy_nums
                            FROM    ( SELECT    tb.cz_id ,
                                                tbs.clothing_id ,
                                                SUM(ISNULL(tbs.nums, 0)) nums
                                      FROM      u_tmbox tb
                                                INNER JOIN dbo.u_tmboxsub tbs ON tbs.code = tb.id
                                      WHERE     tb.cz_id = @bill_id
                                      GROUP BY  tb.cz_id ,
                                                tbs.clothing_id
                                    ) box
                                    FULL JOIN ( SELECT  oisq.id ,
                                                        oisqs.clothing_id ,
                                                        SUM(ISNULL(oisqs.nums, 0)) nums
                                                FROM    dbo.u_outindentsq oisq
                                                        INNER JOIN dbo.u_outindentsqsub oisqs ON oisq.id = oisqs.code
                                                WHERE   oisq.id = @bill_id
                                                GROUP BY oisq.id ,
                                                        oisqs.clothing_id
                                              ) oisqt ON box.cz_id = oisqt.id
                                                          AND box.clothing_id = oisqt.clothing_id
                                    LEFT OUTER JOIN dbo.u_indent idt ON ISNULL(box.cz_id, oisqt.id) = idt.id
                                    LEFT OUTER JOIN dbo.b_clothing ci ON ISNULL(box.clothing_id,
                                                                                oisqt.clothing_id) = ci.id
                                    LEFT OUTER JOIN dbo.b_style s ON ci.style_id = s.id
                                    LEFT OUTER JOIN dbo.b_color c ON ci.color_id = c.id
                                    LEFT OUTER JOIN dbo.b_size si ON ci.size_id = si.id
                                    ORDER BY s.styleid,c.colorid,si.showorder,si.sizeid";
            // Rows are ordered by style code, color code, the size table's showorder and then size
            // code, so sizes follow their display order within each style and color. Unlike the
            // check query, this goes through db.QueryTable and is returned as object, not DbArray.
            return db.QueryTable(sql, new { bill_id });
        }

        /// <summary>
        /// 删除产品出库单款色码
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <returns></returns>
        public int DeleteOutIndentSQSub(DbBase db, string bill_id) {
            // Removes every per-clothing line whose code is the bill id, however many there are;
            // an id with no lines removes nothing. Style lines sit in a different table and are
            // cleared only by DeleteOutIndentSQStyle, so calling one delete leaves the other table
            // as it was.
            string sql = @"delete from dbo.u_outindentsqsub where code=@bill_id";
            // Returns the int from db.Execute. InsertOutIndentSQSub writes to this same table, so
            // inserting rebuilt lines without this delete first would leave the old lines beside
            // the new ones.
            return db.Execute(sql, new { bill_id });
        }

        /// <summary>
        /// 删除产品出库单款色
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <returns></returns>
        public int DeleteOutIndentSQStyle(DbBase db, string bill_id) {
            // Clears the per-style table the same way the sub delete clears the per-clothing
            // table: every row whose code equals the bill id goes, and the main u_outindentsq row
            // is not touched.
            string sql = @"delete from dbo.u_outindentsqstyle where code=@bill_id";
            // Returns the int from db.Execute. The rows GetInsertOutIndentSQStyle builds carry
            // code equal to this same bill id, so this delete covers the rows a rebuild from boxes
            // would produce.
            return db.Execute(sql, new { bill_id });
        }

        /// <summary>
        /// 获取产品出库单款色信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <returns></returns>
        public DbArray GetInsertOutIndentSQStyle(DbBase db, string bill_id) {
            // Aggregates the bill's box lines per style by joining each line's clothing to
            // b_clothing. It sums nums and takes the largest value of each price field within the
            // style, and each amount is nums times the chosen price. Example: lines of 3 at
            // s_price 100 and 2 at s_price 120 in one style give nums 5, s_price 120 and spsums
            // 600. Because the clothing join is a left join, box lines whose clothing has no
            // b_clothing row are grouped under a null style_id instead of being dropped.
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
            // Each row has code set to the bill id and boxid set to an empty string, alongside
            // style_id, the prices and the four sums. A bill with no box lines yields an empty
            // array. MAX is taken per column, so a row's discount and prices may come from
            // different box lines of the style.
            return db.Query(sql, new { bill_id });
        }

        /// <summary>
        /// 插入产品出库单款色
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public int InsertOutIndentSQStyle(DbBase db, Object data) {
            // Writes one row into u_outindentsqstyle and returns the int from db.Insert. The
            // method adds nothing of its own, so every column value, code included, comes from
            // data.
            return db.Insert("dbo.u_outindentsqstyle", data);
        }

        /// <summary>
        /// 获取配货箱单信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <param name="style_id"></param>
        /// <returns></returns>
        public DbArray GetInsertOutIndentSQSub(DbBase db, string bill_id, string style_id) {
            // Sums box quantities per clothing for the bill, taking the largest of each price
            // field across that clothing's box lines. It keeps only clothing whose b_clothing
            // style_id equals style_id. The WHERE on ci.style_id discards clothing missing from
            // b_clothing, and a null style_id matches nothing under standard null comparison. So
            // the null-style group GetInsertOutIndentSQStyle can return finds no clothing rows
            // here.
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
            // Yields one style's clothing lines, with code as the bill id and style_code as the
            // style; unlike the style query it computes no amount columns. Example: box lines of 4
            // and 6 for the same clothing give one row with nums 10.
            return db.Query(sql, new { bill_id, style_id });
        }

        /// <summary>
        /// 插入产品出库单款色码
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public int InsertOutIndentSQSub(DbBase db, Object data) {
            // Writes one per-clothing row into u_outindentsqsub from the caller's data and returns
            // the int from db.Insert; no column is filled in here.
            return db.Insert("dbo.u_outindentsqsub", data);
        }

        /// <summary>
        /// 修改产品出库单主单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="where"></param>
        /// <returns></returns>
        public int EditOutIndentSQMain(DbBase db, Object data, Object where) {
            // Updates u_outindentsq with the values in data on the rows selected by where. Both
            // objects are built by the caller, and this class sets no field on the main row
            // itself.
            return db.Update("dbo.u_outindentsq", data, where);
        }

        #endregion

        #region 用货部门部分，通过产品出库单配货生成出库单

        /// <summary>
        /// 校验产品出库单配货差异情况
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <returns></returns>
        public DbArray CheckOutIndentSPDif(DbBase db, string bill_id) {
            // Same comparison as CheckOutIndentSQDif, but the bill side reads u_outindentchk and
            // u_outindentchksub. Items are matched on bill id and clothing_id. A row appears only
            // when the boxed and billed totals differ after a missing side is read as 0. For
            // example, an item billed at 4 with nothing boxed is returned with box_nums null and
            // indepot_nums 4.
            string sql = @"SELECT  box.cz_id ,
                                    box.clothing_id ,
                                    oichkt.id ,
                                    oichkt.clothing_id ,
                                    box.nums box_nums ,
                                    oichkt.nums indepot_nums
                            FROM    ( SELECT    tb.cz_id ,
                                                tbs.clothing_id ,
                                                SUM(tbs.nums) nums
                                      FROM      u_tmbox tb
                                                INNER JOIN dbo.u_tmboxsub tbs ON tbs.code = tb.id
                                      WHERE     tb.cz_id = @bill_id
                                      GROUP BY  tb.cz_id ,
                                                tbs.clothing_id
                                    ) box
                                    FULL JOIN ( SELECT  oichk.id ,
                                                        oichks.clothing_id ,
                                                        SUM(oichks.nums) nums
                                                FROM    dbo.u_outindentchk oichk
                                                        INNER JOIN dbo.u_outindentchksub oichks ON oichk.id = oichks.code
                                                WHERE   oichk.id = @bill_id
                                                GROUP BY oichk.id ,
                                                        oichks.clothing_id
                                              ) oichkt ON box.cz_id = oichkt.id
                                                          AND box.clothing_id = oichkt.clothing_id
                            WHERE   ISNULL(box.nums, 0) != ISNULL(oichkt.nums, 0)
                                    AND EXISTS (SELECT  1 FROM  u_tmbox tb INNER JOIN dbo.u_tmboxsub tbs ON tbs.code = tb.id WHERE  tb.cz_id = @bill_id)";
            // The EXISTS guard again empties the result when no box line points at this bill id,
            // so an empty array also covers a bill that has not been boxed at all.
            return db.Query(sql, new { bill_id });
        }

        /// <summary>
        /// 获取产品出库单配货差异
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <returns></returns>
        public object GetOutIndentSPDif(DbBase db, string bill_id) {
            // Lists every clothing on either side of the box-versus-u_outindentchk join with both
            // totals and cy_nums, the billed quantity minus the boxed one. Box 7 against billed 5
            // gives cy_nums -2. Matching items appear with cy_nums 0, and rows come back even with
            // nothing boxed, in which case every box_nums is 0.
            string sql = @"SELECT  ci.clothingid ,
                                    s.styleid ,
                                    s.s_name style_name ,
                                    c.colorid ,
                                    c.colorname color_name ,
                                    si.sizeid ,
                                    ISNULL(box.nums, 0) box_nums ,
                                    ISNULL(oichkt.nums, 0) nums ,
                                    ISNULL(oichkt.nums, 0) - ISNULL(box.nums, 0) cy_nums
                            FROM    ( SELECT    tb.cz_id ,
                                                tbs.clothing_id ,
                                                SUM(ISNULL(tbs.nums, 0)) nums
                                      FROM      u_tmbox tb
                                                INNER JOIN dbo.u_tmboxsub tbs ON tbs.code = tb.id
                                      WHERE     tb.cz_id = @bill_id
                                      GROUP BY  tb.cz_id ,
                                                tbs.clothing_id
                                    ) box
                                    FULL JOIN ( SELECT  oichk.id ,
                                                        oichks.clothing_id ,
                                                        SUM(ISNULL(oichks.nums, 0)) nums
                                                FROM    dbo.u_outindentchk oichk
                                                        INNER JOIN dbo.u_outindentchksub oichks ON oichk.id = oichks.code
                                                WHERE   oichk.id = @bill_id
                                                GROUP BY oichk.id ,
                                                        oichks.clothing_id
                                              ) oichkt ON box.cz_id = oichkt.id
                                                          AND box.clothing_id = oichkt.clothing_id
                                    LEFT OUTER JOIN dbo.u_indent idt ON ISNULL(box.cz_id, oichkt.id) = idt.id
                                    LEFT OUTER JOIN dbo.b_clothing ci ON ISNULL(box.clothing_id,
                                                                                oichkt.clothing_id) = ci.id
                                    LEFT OUTER JOIN dbo.b_style s ON ci.style_id = s.id
                                    LEFT OUTER JOIN dbo.b_color c ON ci.color_id = c.id
                                    LEFT OUTER JOIN dbo.b_size si ON ci.size_id = si.id
                                    ORDER BY s.styleid,c.colorid,si.showorder,si.sizeid";
            // Ordered by style, color, size showorder and size code, and returned through
            // db.QueryTable as object, like the SQ version.
            return db.QueryTable(sql, new { bill_id });
        }

        /// <summary>
        /// 删除用货部门单色码
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <returns></returns>
        public int DeleteOutIndentSPSub(DbBase db, string bill_id) {
            // Clears every per-clothing line of the u_outindentchk bill whose code is bill_id.
            // Lines built from boxes can then be inserted without doubling the old ones.
            string sql = @"delete from dbo.u_outindentchksub where code=@bill_id";
            // Returns the int from db.Execute; the style table is cleared separately by
            // DeleteOutIndentSPStyle.
            return db.Execute(sql, new { bill_id });
        }

        /// <summary>
        /// 删除用货部门单款色
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <returns></returns>
        public int DeleteOutIndentSPStyle(DbBase db, string bill_id) {
            // Clears the bill's rows in u_outindentchkstyle, the table InsertOutIndentSPStyle
            // writes to, matching on code only.
            string sql = @"delete from dbo.u_outindentchkstyle where code=@bill_id";
            // Returns the int from db.Execute. The main row is not checked, so an id with no style
            // rows simply removes nothing.
            return db.Execute(sql, new { bill_id });
        }

        /// <summary>
        /// 获取用货部门单款色信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <returns></returns>
        public DbArray GetInsertOutIndentSPStyle(DbBase db, string bill_id) {
            // Produces one row per style from the bill's box lines, in the same form as the SQ
            // version. Each row has the summed nums, the largest of each price, and nums times
            // each price as spsums, jcsums, xpsums and jpsums. Example: 5 items and 3 items at
            // j_cost 40 in one style give nums 8 and jcsums 320. code carries the bill id and
            // boxid is empty.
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
            // Box lines are selected by tb.cz_id only, so this query never reads u_outindentchk.
            // It returns rows for any id that boxes were packed against.
            return db.Query(sql, new { bill_id });
        }

        /// <summary>
        /// 插入用货部门单款色
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public int InsertOutIndentSPStyle(DbBase db, Object data) {
            // Writes one style row into u_outindentchkstyle from data and returns the int from
            // db.Insert.
            return db.Insert("dbo.u_outindentchkstyle", data);
        }


        /// <summary>
        /// 获取配货箱单信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <param name="style_id"></param>
        /// <returns></returns>
        public DbArray GetInsertOutIndentSPSub(DbBase db, string bill_id, string style_id) {
            // Gives per-clothing box totals for one style, as in GetInsertOutIndentSQSub. Box
            // lines are grouped by clothing, each price takes its largest value, and the
            // b_clothing style filter drops clothing with no b_clothing row.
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
            // Takes both bill_id and style_id as parameters. Calling it once for each non-null
            // style_id from GetInsertOutIndentSPStyle covers every boxed clothing that has a
            // style.
            return db.Query(sql, new { bill_id, style_id });
        }

        /// <summary>
        /// 插入用货部门单款色码
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public int InsertOutIndentSPSub(DbBase db, Object data) {
            // Writes one per-clothing row into u_outindentchksub from data and returns the int
            // from db.Insert.
            return db.Insert("dbo.u_outindentchksub", data);
        }

        /// <summary>
        /// 修改用货部门主单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="where"></param>
        /// <returns></returns>
        public int EditOutIndentSPMain(DbBase db, Object data, Object where) {
            // Updates the u_outindentchk rows matched by where with the fields in data; the filter
            // and the values come entirely from the caller.
            return db.Update("dbo.u_outindentchk", data, where);
        }

        #endregion

        #region 发货部门，通过用货部门配货生成出库单

        /// <summary>
        /// 校验发货部门单配货差异情况
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <returns></returns>
        public DbArray CheckOutIndentFHDif(DbBase db, string bill_id) {
            // Compares boxed totals with the u_outindentset bill's sub totals per clothing. The
            // two sides are full-joined so either may be missing, and only unequal pairs are kept.
            // Example: boxed 6 and billed 6 for item A is dropped, while 2 boxed of an item C the
            // bill lacks is returned with indepot_nums null.
            string sql = @"SELECT  box.cz_id ,
                                    box.clothing_id ,
                                    oist.id ,
                                    oist.clothing_id ,
                                    box.nums box_nums ,
                                    oist.nums indepot_nums
                            FROM    ( SELECT    tb.cz_id ,
                                                tbs.clothing_id ,
                                                SUM(tbs.nums) nums
                                      FROM      u_tmbox tb
                                                INNER JOIN dbo.u_tmboxsub tbs ON tbs.code = tb.id
                                      WHERE     tb.cz_id = @bill_id
                                      GROUP BY  tb.cz_id ,
                                                tbs.clothing_id
                                    ) box
                                    FULL JOIN ( SELECT  ois.id ,
                                                        oiss.clothing_id ,
                                                        SUM(oiss.nums) nums
                                                FROM    dbo.u_outindentset ois
                                                        INNER JOIN dbo.u_outindentsetsub oiss ON ois.id = oiss.code
                                                WHERE   ois.id = @bill_id
                                                GROUP BY ois.id ,
                                                        oiss.clothing_id
                                              ) oist ON box.cz_id = oist.id
                                                          AND box.clothing_id = oist.clothing_id
                            WHERE   ISNULL(box.nums, 0) != ISNULL(oist.nums, 0)
                                    AND EXISTS (SELECT  1 FROM  u_tmbox tb INNER JOIN dbo.u_tmboxsub tbs ON tbs.code = tb.id WHERE  tb.cz_id = @bill_id)";
            // Returns an empty array when no box line exists for the bill, because of the EXISTS
            // condition, even when the bill's own sub lines are not empty.
            return db.Query(sql, new { bill_id });
        }

        /// <summary>
        /// 获取发货部门单配货差异
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <returns></returns>
        public object GetOutIndentFHDif(DbBase db, string bill_id) {
            // Gives the full difference list for the shipping bill: every clothing boxed or billed
            // for it, with box_nums, nums and cy_nums equal to nums minus box_nums. Each missing
            // side reads as 0. Billed 9 against boxed 9 shows cy_nums 0, and a clothing boxed once
            // but not billed shows cy_nums -1.
            string sql = @"SELECT  ci.clothingid ,
                                    s.styleid ,
                                    s.s_name style_name ,
                                    c.colorid ,
                                    c.colorname color_name ,
                                    si.sizeid ,
                                    ISNULL(box.nums, 0) box_nums ,
                                    ISNULL(oist.nums, 0) nums ,
                                    ISNULL(oist.nums, 0) - ISNULL(box.nums, 0) cy_nums
                            FROM    ( SELECT    tb.cz_id ,
                                                tbs.clothing_id ,
                                                SUM(ISNULL(tbs.nums, 0)) nums
                                      FROM      u_tmbox tb
                                                INNER JOIN dbo.u_tmboxsub tbs ON tbs.code = tb.id
                                      WHERE     tb.cz_id = @bill_id
                                      GROUP BY  tb.cz_id ,
                                                tbs.clothing_id
                                    ) box
                                    FULL JOIN ( SELECT  ois.id ,
                                                        oiss.clothing_id ,
                                                        SUM(ISNULL(oiss.nums, 0)) nums
                                                FROM    dbo.u_outindentset ois
                                                        INNER JOIN dbo.u_outindentsetsub oiss ON ois.id = oiss.code
                                                WHERE   ois.id = @bill_id
                                                GROUP BY ois.id ,
                                                        oiss.clothing_id
                                              ) oist ON box.cz_id = oist.id
                                                          AND box.clothing_id = oist.clothing_id
                                    LEFT OUTER JOIN dbo.u_indent idt ON ISNULL(box.cz_id, oist.id) = idt.id
                                    LEFT OUTER JOIN dbo.b_clothing ci ON ISNULL(box.clothing_id,
                                                                                oist.clothing_id) = ci.id
                                    LEFT OUTER JOIN dbo.b_style s ON ci.style_id = s.id
                                    LEFT OUTER JOIN dbo.b_color c ON ci.color_id = c.id
                                    LEFT OUTER JOIN dbo.b_size si ON ci.size_id = si.id
                                    ORDER BY s.styleid,c.colorid,si.showorder,si.sizeid";
            // Sorted by style, color, size showorder and size code, and returned through
            // db.QueryTable as object.
            return db.QueryTable(sql, new { bill_id });
        }

        /// <summary>
        /// 删除发货部门单色码
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <returns></returns>
        public int DeleteOutIndentFHSub(DbBase db, string bill_id) {
            // Deletes all per-clothing lines of the shipping bill, found by code equal to bill_id,
            // in u_outindentsetsub.
            string sql = @"delete from dbo.u_outindentsetsub where code=@bill_id";
            // Returns the int from db.Execute; the per-style table is handled by
            // DeleteOutIndentFHStyle.
            return db.Execute(sql, new { bill_id });
        }

        /// <summary>
        /// 删除发货部门单款色
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <returns></returns>
        public int DeleteOutIndentFHStyle(DbBase db, string bill_id) {
            // Deletes all per-style rows of the shipping bill from u_outindentsetstyle, again
            // matching code to bill_id.
            string sql = @"delete from dbo.u_outindentsetstyle where code=@bill_id";
            // Returns the int from db.Execute. Together with the sub delete, this clears both
            // detail tables while the main u_outindentset row stays.
            return db.Execute(sql, new { bill_id });
        }

        /// <summary>
        /// 获取发货部门单款色信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <returns></returns>
        public DbArray GetInsertOutIndentFHStyle(DbBase db, string bill_id) {
            // Applies the same per-style aggregation of box lines as the other two regions, keyed
            // by the bill id in tb.cz_id. If a style's lines carry discount 0.9 and 1.0, the row
            // gets 1.0, since each MAX is taken per column independently. The chosen discount and
            // prices may therefore come from different box lines.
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
            // Returns one row per distinct style_id among the bill's box lines. Clothing missing
            // from b_clothing is gathered into a single null-style row.
            return db.Query(sql, new { bill_id });
        }

        /// <summary>
        /// 插入发货部门单款色
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public int InsertOutIndentFHStyle(DbBase db, Object data) {
            // Writes one style row into u_outindentsetstyle from data and returns the int from
            // db.Insert.
            return db.Insert("dbo.u_outindentsetstyle", data);
        }


        /// <summary>
        /// 获取配货箱单信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <param name="style_id"></param>
        /// <returns></returns>
        public DbArray GetInsertOutIndentFHSub(DbBase db, string bill_id, string style_id) {
            // Gives per-clothing box totals for one style of the shipping bill. Example: clothing
            // X boxed in three boxes as 2, 2 and 1 becomes a single row with nums 5 and code equal
            // to the bill id.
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
            // Clothing with another style, or with no b_clothing row, is filtered out after the
            // join, so an unknown style_id returns an empty array.
            return db.Query(sql, new { bill_id, style_id });
        }

        /// <summary>
        /// 插入发货部门单款色码
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public int InsertOutIndentFHSub(DbBase db, Object data) {
            // Writes one per-clothing row into u_outindentsetsub from data and returns the int
            // from db.Insert.
            return db.Insert("dbo.u_outindentsetsub", data);
        }

        /// <summary>
        /// 修改发货部门主单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="where"></param>
        /// <returns></returns>
        public int EditOutIndentFHMain(DbBase db, Object data, Object where) {
            // Updates u_outindentset with data on the rows matched by where. Both objects come
            // from the caller.
            return db.Update("dbo.u_outindentset", data, where);
        }

        #endregion

        #region 销售用部门，通过用货部门订单修改单生成出库单

        /// <summary>
        /// 校验用货订单修改单与产品出库单之间的差异
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <returns></returns>
        public DbArray CheckOutIndentSPRefSQDif(DbBase db, string bill_id) {
            // Here bill_id is a u_outindentchk bill whose cz_id names a u_outindentsq bill, the
            // base, and breft lists that base's sub lines. qwsh sums this bill's own sub lines per
            // clothing, but only when its byref is 1. qysh sums, per clothing, the sub lines of
            // every u_outindentchk bill sharing the same cz_id whose states is 1, this bill
            // included when its own states is 1. A clothing is returned when wsh_nums plus
            // ysh_nums exceeds the base quantity, and cy_nums is the excess.
            string sql = @"SELECT  reft.cz_id ,
                                    reft.clothing_id ,
                                    reft.wsh_nums ,
                                    reft.ysh_nums ,
                                    reft.wsh_nums + reft.ysh_nums ref_nums ,
                                    breft.nums bref_nums ,
                                    reft.wsh_nums + reft.ysh_nums - ISNULL(breft.nums, 0) cy_nums
                            FROM    ( SELECT    oisq.id ,
                                                oisqsub.clothing_id ,
                                                oisqsub.nums
                                      FROM      dbo.u_outindentsq oisq
                                                INNER JOIN dbo.u_outindentsqsub oisqsub ON oisq.id = oisqsub.code
                                                INNER JOIN dbo.u_outindentchk oichk ON oichk.cz_id = oisq.id
                                      WHERE     oichk.id = @bill_id
                                    ) breft
                                    FULL JOIN ( SELECT  qwsh.cz_id ,
                                                        qwsh.clothing_id ,
                                                        qwsh.nums wsh_nums ,
                                                        ISNULL(qysh.nums, 0) ysh_nums
                                                FROM    ( SELECT    oichk.cz_id ,
                                                                    oichksub.clothing_id ,
                                                                    SUM(ISNULL(oichksub.nums, 0)) nums
                                                          FROM      dbo.u_outindentchk oichk
                                                                    INNER JOIN dbo.u_outindentchksub oichksub ON oichk.id = oichksub.code
                                                          WHERE     oichk.id = @bill_id
                                                                    AND oichk.byref = 1
                                                          GROUP BY  oichk.cz_id ,
                                                                    oichksub.clothing_id
                                                        ) qwsh
                                                        LEFT OUTER JOIN ( SELECT    oichk.cz_id ,
                                                                                    oichksub.clothing_id ,
                                                                                    SUM(ISNULL(oichksub.nums,
                                                                                          0)) nums
                                                                          FROM      dbo.u_outindentchk oichk
                                                                                    INNER JOIN dbo.u_outindentchksub oichksub ON oichk.id = oichksub.code
                                                                                    INNER JOIN ( SELECT
                                                                                          *
                                                                                          FROM
                                                                                          dbo.u_outindentchk oichk
                                                                                          WHERE
                                                                                          oichk.id = @bill_id
                                                                                          ) qr ON oichk.cz_id = qr.cz_id
                                                                          WHERE     oichk.states = 1
                                                                          GROUP BY  oichk.cz_id ,
                                                                                    oichksub.clothing_id
                                                                        ) qysh ON qwsh.cz_id = qysh.cz_id
                                                                                  AND qysh.clothing_id = qwsh.clothing_id
                                              ) reft ON reft.cz_id = breft.id
                                                        AND reft.clothing_id = breft.clothing_id
                            WHERE   ISNULL(reft.wsh_nums, 0) + ISNULL(reft.ysh_nums, 0) > ISNULL(breft.nums,
                                                                                          0)";
            // Example: base 10, confirmed bills 6 and this bill 5 give ref_nums 11 and cy_nums 1.
            // When byref is not 1, qwsh is empty and every row comes only from breft with reft
            // null. The filter then compares 0 with the base, so a non-negative base returns no
            // rows.
            return db.Query(sql, new { bill_id });
        }

        /// <summary>
        /// 用货部门订单修改单与产品出库单之间的差异
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <returns></returns>
        public DbArray GetOutIndentSPRefSQDif(DbBase db, string bill_id) {
            // Uses the same base and reference join as the check query, without the byref
            // condition, plus clothing, style, color and size lookups. bd_nums is this bill's
            // quantity, bdref_nums is what the base has left after confirmed bills, and cy_nums is
            // how far this bill goes past that. Example: base 10, confirmed 6 and this bill 5 give
            // bdref_nums 4 and cy_nums 1.
            string sql = @"SELECT  ci.clothingid ,
                                    s.styleid ,
                                    s.s_name style_name ,
                                    c.colorid ,
                                    c.colorname color_name ,
                                    si.sizeid ,
                                    reft.wsh_nums bd_nums ,
                                    ( ISNULL(breft.nums, 0) - reft.ysh_nums ) bdref_nums ,
                                    reft.wsh_nums - ( ISNULL(breft.nums, 0) - reft.ysh_nums ) cy_nums
                            FROM    ( SELECT    oisq.id ,
                                                oisqsub.clothing_id ,
                                                oisqsub.nums
                                      FROM      dbo.u_outindentsq oisq
                                                INNER JOIN dbo.u_outindentsqsub oisqsub ON oisq.id = oisqsub.code
                                                INNER JOIN dbo.u_outindentchk oisp ON oisp.cz_id = oisq.id
                                      WHERE     oisp.id = @bill_id
                                    ) breft
                                    FULL JOIN ( SELECT  qwsh.cz_id ,
                                                        qwsh.clothing_id ,
                                                        qwsh.nums wsh_nums ,
                                                        ISNULL(qysh.nums, 0) ysh_nums
                                                FROM    ( SELECT    oichk.cz_id ,
                                                                    oichksub.clothing_id ,
                                                                    SUM(ISNULL(oichksub.nums, 0)) nums
                                                          FROM      dbo.u_outindentchk oichk
                                                                    INNER JOIN dbo.u_outindentchksub oichksub ON oichk.id = oichksub.code
                                                          WHERE     oichk.id = @bill_id
                                                          GROUP BY  oichk.cz_id ,
                                                                    oichksub.clothing_id
                                                        ) qwsh
                                                        LEFT OUTER JOIN ( SELECT    oichk.cz_id ,
                                                                                    oichksub.clothing_id ,
                                                                                    SUM(ISNULL(oichksub.nums,
                                                                                          0)) nums
                                                                          FROM      dbo.u_outindentchk oichk
                                                                                    INNER JOIN dbo.u_outindentchksub oichksub ON oichk.id = oichksub.code
                                                                                    INNER JOIN ( SELECT
                                                                                          *
                                                                                          FROM
                                                                                          dbo.u_outindentchk oichk
                                                                                          WHERE
                                                                                          oichk.id = @bill_id
                                                                                          ) qr ON oichk.cz_id = qr.cz_id
                                                                          WHERE     oichk.states = 1
                                                                          GROUP BY  oichk.cz_id ,
                                                                                    oichksub.clothing_id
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
            // Only rows where this bill plus confirmed bills exceed the base are returned, sorted
            // by style, color, size showorder and size code. Unlike the box-based difference
            // lists, this uses db.Query and returns a DbArray.
            return db.Query(sql, new { bill_id });
        }

        /// <summary>
        /// 获取用货部门订单修改单与产品出库单之间的差异的式样信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <returns></returns>
        public DbArray GetInsertOutIndentSPRefSQStyle(DbBase db, string bill_id) {
            // Builds style lines from this change bill's own style rows. nums is the change
            // quantity capped at the remainder, which is the base minus ysh. For example, with a
            // remainder of 6, a wsh of 8 gives 6 and a wsh of 5 gives 5. If ysh already exceeds
            // the base, nums is 0.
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
                            FROM    ( SELECT  oisq.id ,
                                                clt.style_id ,
                                                SUM(ISNULL(oisqsub.nums, 0)) nums
                                        FROM    dbo.u_outindentsq oisq
                                                INNER JOIN dbo.u_outindentsqsub oisqsub ON oisq.id = oisqsub.code
                                                INNER JOIN dbo.u_outindentchk oichk ON oichk.cz_id = oisq.id
                                                INNER JOIN dbo.u_outindentchksub oichksub ON oichk.id = oichksub.code
                                                                                             AND oisqsub.clothing_id = oichksub.clothing_id
                                                INNER JOIN dbo.b_clothing clt ON oisqsub.clothing_id = clt.id
                                        WHERE   oichk.id = @bill_id
                                        GROUP BY oisq.id ,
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
                                                 FROM   ( SELECT    oichk.cz_id ,
                                                                    oichksl.style_id ,
                                                                    ISNULL(oichksl.nums, 0) nums ,
                                                                    oichksl.j_cost ,
                                                                    oichksl.j_price ,
                                                                    oichksl.x_price ,
                                                                    oichksl.discount ,
                                                                    oichksl.s_price ,
                                                                    oichksl.comment
                                                          FROM      dbo.u_outindentchk oichk
                                                                    INNER JOIN dbo.u_outindentchkstyle oichksl ON oichk.id = oichksl.code
                                                          WHERE     oichk.id = @bill_id
                                                        ) qwsh
                                                        LEFT OUTER JOIN ( SELECT    oichk.cz_id ,
                                                                                    oichksl.style_id ,
                                                                                    SUM(ISNULL(oichksl.nums, 0)) nums
                                                                          FROM      dbo.u_outindentchk oichk
                                                                                    INNER JOIN dbo.u_outindentchkstyle oichksl ON oichk.id = oichksl.code
                                                                                    INNER JOIN ( SELECT
                                                                                          *
                                                                                          FROM
                                                                                          dbo.u_outindentchk oichk
                                                                                          WHERE
                                                                                          oichk.id = @bill_id
                                                                                          ) qr ON oichk.cz_id = qr.cz_id
                                                                          WHERE     oichk.states = 1
                                                                          GROUP BY  oichk.cz_id ,
                                                                                    oichksl.style_id
                                                                        ) qysh ON qwsh.cz_id = qysh.cz_id
                                                                                  AND qysh.style_id = qwsh.style_id
                                               ) reft ON reft.cz_id = breft.id
                                                         AND reft.style_id = breft.style_id";
            // reft and breft are inner-joined on cz_id and style. A style therefore appears only
            // when it is among this bill's style rows and also has base clothing that matches this
            // bill's sub lines. The four sums multiply the capped nums by this bill's own style
            // prices: nums 4 and s_price 50 give spsums 200. Rows carry no code or boxid column.
            return db.Query(sql, new { bill_id });
        }

        /// <summary>
        /// 获取用货部门订单修改单与产品出库单之间的差异的式样重点信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <returns></returns>
        public DbArray GetInsertOutIndentSPRefSQSub(DbBase db, string bill_id) {
            // Per-clothing counterpart of the style query. The base is the u_outindentsq bill's
            // sub lines, and wsh is each sub line of this bill with its prices and comment. ysh is
            // the per-clothing sum over bills with the same cz_id and states 1. Only clothing on
            // both the base and this bill survives the inner join. nums uses the same cap: base 10
            // and ysh 6 leave 4, so wsh 5 gives 4, wsh 3 gives 3, and ysh 12 gives 0.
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
                            FROM    ( SELECT    oisq.id ,
                                                oisqsub.clothing_id ,
                                                oisqsub.nums
                                      FROM      dbo.u_outindentsq oisq
                                                INNER JOIN dbo.u_outindentsqsub oisqsub ON oisq.id = oisqsub.code
                                                INNER JOIN dbo.u_outindentchk oichk ON oichk.cz_id = oisq.id
                                      WHERE     oichk.id = @bill_id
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
                                                 FROM   ( SELECT    oichk.cz_id ,
                                                                    oichksub.clothing_id ,
                                                                    ISNULL(oichksub.nums, 0) nums ,
                                                                    oichksub.j_cost ,
                                                                    oichksub.j_price ,
                                                                    oichksub.x_price ,
                                                                    oichksub.discount ,
                                                                    oichksub.s_price ,
                                                                    oichksub.comment
                                                          FROM      dbo.u_outindentchk oichk
                                                                    INNER JOIN dbo.u_outindentchksub oichksub ON oichk.id = oichksub.code
                                                          WHERE     oichk.id = @bill_id
                                                        ) qwsh
                                                        LEFT OUTER JOIN ( SELECT    oichk.cz_id ,
                                                                                    oichksub.clothing_id ,
                                                                                    SUM(ISNULL(oichksub.nums,
                                                                                          0)) nums
                                                                          FROM      dbo.u_outindentchk oichk
                                                                                    INNER JOIN dbo.u_outindentchksub oichksub ON oichk.id = oichksub.code
                                                                                    INNER JOIN ( SELECT
                                                                                          *
                                                                                          FROM
                                                                                          dbo.u_outindentchk oichk
                                                                                          WHERE
                                                                                          oichk.id = @bill_id
                                                                                          ) qr ON oichk.cz_id = qr.cz_id
                                                                          WHERE     oichk.states = 1
                                                                          GROUP BY  oichk.cz_id ,
                                                                                    oichksub.clothing_id
                                                                        ) qysh ON qwsh.cz_id = qysh.cz_id
                                                                                  AND qysh.clothing_id = qwsh.clothing_id
                                               ) reft ON reft.cz_id = breft.id
                                                         AND reft.clothing_id = breft.clothing_id
                                    LEFT OUTER JOIN dbo.b_clothing ci ON reft.clothing_id = ci.id";
            // style_id comes from a left join on b_clothing, so it is null for clothing with no
            // b_clothing row, but the row itself is kept. No byref condition applies here.
            return db.Query(sql, new { bill_id });
        }

        #endregion

        #region 发货部门，通过用货部门订单修改单生成出库单

        /// <summary>
        /// 校验发货订单修改单与用货部门单之间的差异
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <returns></returns>
        public DbArray CheckOutIndentFHRefSPDif(DbBase db, string bill_id) {
            // Runs the same reference check one level down. bill_id is a u_outindentset bill whose
            // cz_id names a u_outindentchk bill, the base. qwsh sums this shipping bill's sub
            // lines per clothing, only when its byref is 1. qysh sums the sub lines of every
            // shipping bill sharing that cz_id whose states is 1. A clothing is reported when wsh
            // plus ysh exceeds the base quantity, with cy_nums as the excess.
            string sql = @"SELECT  reft.cz_id ,
                                    reft.clothing_id ,
                                    reft.wsh_nums ,
                                    reft.ysh_nums ,
                                    reft.wsh_nums + reft.ysh_nums ref_nums ,
                                    breft.nums bref_nums ,
                                    reft.wsh_nums + reft.ysh_nums - ISNULL(breft.nums, 0) cy_nums
                            FROM    ( SELECT    oichk.id ,
                                                oichksub.clothing_id ,
                                                oichksub.nums
                                      FROM      dbo.u_outindentchk oichk
                                                INNER JOIN dbo.u_outindentchksub oichksub ON oichk.id = oichksub.code
                                                INNER JOIN dbo.u_outindentset ois ON ois.cz_id = oichk.id
                                      WHERE     ois.id = @bill_id
                                    ) breft
                                    FULL JOIN ( SELECT  qwsh.cz_id ,
                                                        qwsh.clothing_id ,
                                                        qwsh.nums wsh_nums ,
                                                        ISNULL(qysh.nums, 0) ysh_nums
                                                FROM    ( SELECT    ois.cz_id ,
                                                                    oisub.clothing_id ,
                                                                    SUM(ISNULL(oisub.nums, 0)) nums
                                                          FROM      dbo.u_outindentset ois
                                                                    INNER JOIN dbo.u_outindentsetsub oisub ON ois.id = oisub.code
                                                          WHERE     ois.id = @bill_id
                                                                    AND ois.byref = 1
                                                          GROUP BY  ois.cz_id ,
                                                                    oisub.clothing_id
                                                        ) qwsh
                                                        LEFT OUTER JOIN ( SELECT    ois.cz_id ,
                                                                                    oisub.clothing_id ,
                                                                                    SUM(ISNULL(oisub.nums,
                                                                                          0)) nums
                                                                          FROM      dbo.u_outindentset ois
                                                                                    INNER JOIN dbo.u_outindentsetsub oisub ON ois.id = oisub.code
                                                                                    INNER JOIN ( SELECT
                                                                                          *
                                                                                          FROM
                                                                                          dbo.u_outindentset ois
                                                                                          WHERE
                                                                                          ois.id = @bill_id
                                                                                          ) qr ON ois.cz_id = qr.cz_id
                                                                          WHERE     ois.states = 1
                                                                          GROUP BY  ois.cz_id ,
                                                                                    oisub.clothing_id
                                                                        ) qysh ON qwsh.cz_id = qysh.cz_id
                                                                                  AND qysh.clothing_id = qwsh.clothing_id
                                              ) reft ON reft.cz_id = breft.id
                                                        AND reft.clothing_id = breft.clothing_id
                            WHERE   ISNULL(reft.wsh_nums, 0) + ISNULL(reft.ysh_nums, 0) > ISNULL(breft.nums,
                                                                                          0)";
            // Example: base 8, confirmed shipping 8 and this bill 2 give ref_nums 10 and cy_nums
            // 2. A clothing this bill lacks comes only from breft, with reft null, and fails the
            // filter for any non-negative base.
            return db.Query(sql, new { bill_id });
        }

        /// <summary>
        /// 获取用货部门订单修改单与发货部门出库单之间的差异
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <returns></returns>
        public DbArray GetOutIndentFHRefSPDif(DbBase db, string bill_id) {
            // Lists, with clothing, style, color and size codes, every clothing where this
            // shipping bill plus confirmed shipping bills on the same base exceed the base
            // u_outindentchk bill. The byref condition of the check query is not applied.
            // bdref_nums is the base left after confirmed bills, and cy_nums is this bill's
            // quantity beyond it: base 8, confirmed 5 and this bill 4 give bdref_nums 3 and
            // cy_nums 1.
            string sql = @"SELECT  ci.clothingid ,
                                    s.styleid ,
                                    s.s_name style_name ,
                                    c.colorid ,
                                    c.colorname color_name ,
                                    si.sizeid ,
                                    reft.wsh_nums bd_nums ,
                                    ( ISNULL(breft.nums, 0) - reft.ysh_nums ) bdref_nums ,
                                    reft.wsh_nums - ( ISNULL(breft.nums, 0) - reft.ysh_nums ) cy_nums
                            FROM    ( SELECT    oichk.id ,
                                                oichksub.clothing_id ,
                                                oichksub.nums
                                      FROM      dbo.u_outindentchk oichk
                                                INNER JOIN dbo.u_outindentchksub oichksub ON oichk.id = oichksub.code
                                                INNER JOIN dbo.u_outindentset ois ON ois.cz_id = oichk.id
                                      WHERE     ois.id = @bill_id
                                    ) breft
                                    FULL JOIN ( SELECT  qwsh.cz_id ,
                                                        qwsh.clothing_id ,
                                                        qwsh.nums wsh_nums ,
                                                        ISNULL(qysh.nums, 0) ysh_nums
                                                FROM    ( SELECT    ois.cz_id ,
                                                                    oissub.clothing_id ,
                                                                    SUM(ISNULL(oissub.nums, 0)) nums
                                                          FROM      dbo.u_outindentset ois
                                                                    INNER JOIN dbo.u_outindentsetsub oissub ON ois.id = oissub.code
                                                          WHERE     ois.id = @bill_id
                                                          GROUP BY  ois.cz_id ,
                                                                    oissub.clothing_id
                                                        ) qwsh
                                                        LEFT OUTER JOIN ( SELECT    ois.cz_id ,
                                                                                    oissub.clothing_id ,
                                                                                    SUM(ISNULL(oissub.nums,
                                                                                          0)) nums
                                                                          FROM      dbo.u_outindentset ois
                                                                                    INNER JOIN dbo.u_outindentsetsub oissub ON ois.id = oissub.code
                                                                                    INNER JOIN ( SELECT
                                                                                          *
                                                                                          FROM
                                                                                          dbo.u_outindentset ois
                                                                                          WHERE
                                                                                          ois.id = @bill_id
                                                                                          ) qr ON ois.cz_id = qr.cz_id
                                                                          WHERE     ois.states = 1
                                                                          GROUP BY  ois.cz_id ,
                                                                                    oissub.clothing_id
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
            // Ordered by style, color, size showorder and size code, and returned as a DbArray
            // through db.Query.
            return db.Query(sql, new { bill_id });
        }

        /// <summary>
        /// 获取用货部门订单修改单与发货部门出库单之间的差异的式样信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <returns></returns>
        public DbArray GetInsertOutIndentFHRefSPStyle(DbBase db, string bill_id) {
            // Builds shipping style lines. nums is the change quantity capped at the remainder,
            // the base minus ysh, and 0 if ysh already exceeds the base. The base
            // counts only the clothing that is on both the requesting-department bill and this
            // shipping bill's sub lines. Styles missing on either side are dropped.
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
                            FROM    ( SELECT  oichk.id ,
                                                clt.style_id ,
                                                SUM(ISNULL(oichksub.nums, 0)) nums
                                        FROM    dbo.u_outindentchk oichk
                                                INNER JOIN dbo.u_outindentchksub oichksub ON oichk.id = oichksub.code
                                                INNER JOIN dbo.u_outindentset ois ON ois.cz_id = oichk.id
                                                INNER JOIN dbo.u_outindentsetsub oissub ON ois.id = oissub.code
                                                                                           AND oichksub.clothing_id = oissub.clothing_id
                                                INNER JOIN dbo.b_clothing clt ON oichksub.clothing_id = clt.id
                                        WHERE   ois.id = @bill_id
                                        GROUP BY oichk.id ,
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
                                                 FROM   ( SELECT    ois.cz_id ,
                                                                    oissl.style_id ,
                                                                    ISNULL(oissl.nums, 0) nums ,
                                                                    oissl.j_cost ,
                                                                    oissl.j_price ,
                                                                    oissl.x_price ,
                                                                    oissl.discount ,
                                                                    oissl.s_price ,
                                                                    oissl.comment
                                                          FROM      dbo.u_outindentset ois
                                                                    INNER JOIN dbo.u_outindentsetstyle oissl ON ois.id = oissl.code
                                                          WHERE     ois.id = @bill_id
                                                        ) qwsh
                                                        LEFT OUTER JOIN ( SELECT    ois.cz_id ,
                                                                                    oissl.style_id ,
                                                                                    SUM(ISNULL(oissl.nums, 0)) nums
                                                                          FROM      dbo.u_outindentset ois
                                                                                    INNER JOIN dbo.u_outindentsetstyle oissl ON ois.id = oissl.code
                                                                                    INNER JOIN ( SELECT
                                                                                          *
                                                                                          FROM
                                                                                          dbo.u_outindentset ois
                                                                                          WHERE
                                                                                          ois.id = @bill_id
                                                                                          ) qr ON ois.cz_id = qr.cz_id
                                                                          WHERE     ois.states = 1
                                                                          GROUP BY  ois.cz_id ,
                                                                                    oissl.style_id
                                                                        ) qysh ON qwsh.cz_id = qysh.cz_id
                                                                                  AND qysh.style_id = qwsh.style_id
                                               ) reft ON reft.cz_id = breft.id
                                                         AND reft.style_id = breft.style_id";
            // Each sum is the capped nums times this shipping bill's own style price. The rows
            // carry style_id, prices and comment but no code column. Example: a remainder of 3 and
            // wsh 5 give nums 3, so j_price 20 gives jpsums 60.
            return db.Query(sql, new { bill_id });
        }

        /// <summary>
        /// 获取用货部门订单修改单与发货部门出库单之间的差异的式样重点信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <returns></returns>
        public DbArray GetInsertOutIndentFHRefSPSub(DbBase db, string bill_id) {
            // Per-clothing version for the shipping bill. The base is each sub line of the
            // referenced u_outindentchk bill, and wsh is each sub line of this shipping bill with
            // its prices and comment. ysh is the per-clothing sum over shipping bills on the same
            // base whose states is 1, and the inner join keeps only clothing on both bills.
            // Example: base 6 and ysh 2 leave 4. With wsh 4, the test 4 - 4 > 0 fails, so nums is
            // wsh, 4.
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
                            FROM    ( SELECT    oichk.id ,
                                                oichksub.clothing_id ,
                                                oichksub.nums
                                      FROM      dbo.u_outindentchk oichk
                                                INNER JOIN dbo.u_outindentchksub oichksub ON oichk.id = oichksub.code
                                                INNER JOIN dbo.u_outindentset ois ON ois.cz_id = oichk.id
                                      WHERE     ois.id = @bill_id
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
                                                 FROM   ( SELECT    ois.cz_id ,
                                                                    oissub.clothing_id ,
                                                                    ISNULL(oissub.nums, 0) nums ,
                                                                    oissub.j_cost ,
                                                                    oissub.j_price ,
                                                                    oissub.x_price ,
                                                                    oissub.discount ,
                                                                    oissub.s_price ,
                                                                    oissub.comment
                                                          FROM      dbo.u_outindentset ois
                                                                    INNER JOIN dbo.u_outindentsetsub oissub ON ois.id = oissub.code
                                                          WHERE     ois.id = @bill_id
                                                        ) qwsh
                                                        LEFT OUTER JOIN ( SELECT    ois.cz_id ,
                                                                                    oissub.clothing_id ,
                                                                                    SUM(ISNULL(oissub.nums,
                                                                                          0)) nums
                                                                          FROM      dbo.u_outindentset ois
                                                                                    INNER JOIN dbo.u_outindentsetsub oissub ON ois.id = oissub.code
                                                                                    INNER JOIN ( SELECT
                                                                                          *
                                                                                          FROM
                                                                                          dbo.u_outindentset ois
                                                                                          WHERE
                                                                                          ois.id = @bill_id
                                                                                          ) qr ON ois.cz_id = qr.cz_id
                                                                          WHERE     ois.states = 1
                                                                          GROUP BY  ois.cz_id ,
                                                                                    oissub.clothing_id
                                                                        ) qysh ON qwsh.cz_id = qysh.cz_id
                                                                                  AND qysh.clothing_id = qwsh.clothing_id
                                               ) reft ON reft.cz_id = breft.id
                                                         AND reft.clothing_id = breft.clothing_id
                                    LEFT OUTER JOIN dbo.b_clothing ci ON reft.clothing_id = ci.id";
            // style_id is looked up through a left join on b_clothing and is null when the
            // clothing has no b_clothing row. The query sets no order on the rows.
            return db.Query(sql, new { bill_id });
        }

        #endregion
    }
}
