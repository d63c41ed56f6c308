/*
 * Compares the lines of a u_indent bill with the box lines whose cz_id points at it, and supplies
 * the rows used to rewrite that bill. Box quantities come from u_tmbox joined to u_tmboxsub and
 * are summed per clothing item. The comparison queries FULL JOIN these sums with the summed
 * u_indentsub lines. Other queries regroup the box lines per item or per style in the shape of
 * u_indentsub and u_indentstyle. The delete, insert and update methods write those tables and the
 * u_indent header through the shared DbBase.
 */
using System.Linq;
using Cloud.Public.Entity;
using Cloud.Public;
using System.Data;

namespace BRARINO.Tmbox.DataAccess
{
    /// <summary>
    /// Holds no state; every method acts only through the DbBase passed in.
    /// </summary>
    public class DATmboxIndent
    { 

        public DbArray CheckIndentDif(DbBase db, string bill_id)
        {
            // Returns one row per clothing item whose box total differs from its bill total.
            // Because of the FULL JOIN, an item on only one side still appears, with NULLs on the
            // missing side, and ISNULL counts it as 0. For example, 5 boxed and none ordered gives
            // 5 != 0, so the row is returned. The EXISTS clause makes the result empty whenever no
            // box points at the bill, even if the bill has lines.
            string s = @"SELECT  box.cz_id ,
                                    box.clothing_id ,
                                    indent.id ,
                                    indent.clothing_id ,
                                    box.nums box_nums ,
                                    indent.nums indent_nums
                            FROM    ( SELECT    tb.cz_id ,
                                                tbs.clothing_id ,
                                                SUM(tbs.nums) nums
                                      FROM      u_tmbox tb
                                                INNER JOIN dbo.u_tmboxsub tbs ON tbs.code = tb.id
                                      WHERE     tb.cz_id = @bill_id
                                      GROUP BY  tb.cz_id ,
                                                tbs.clothing_id
                                    ) box
                                    FULL JOIN ( SELECT  id.id ,
                                                        ids.clothing_id ,
                                                        SUM(ids.nums) nums
                                                FROM    dbo.u_indent id
                                                        INNER JOIN dbo.u_indentsub ids ON id.id = ids.code
                                                WHERE   id.id = @bill_id
                                                GROUP BY id.id ,
                                                        ids.clothing_id
                                              ) indent ON box.cz_id = indent.id
                                                          AND box.clothing_id = indent.clothing_id
                            WHERE   ISNULL(box.nums, 0) != ISNULL(indent.nums, 0)
                                    AND EXISTS (SELECT  1 FROM  u_tmbox tb INNER JOIN dbo.u_tmboxsub tbs ON tbs.code = tb.id WHERE  tb.cz_id = @bill_id)";
            return db.Query(s, new object[] { new { bill_id } });


        }



        public DataTable GetIndentDif(DbBase db, string bill_id)
        {
            // Unlike CheckIndentDif there is no filter, so every item on either side is listed,
            // matched or not. cy_nums is the bill quantity minus the boxed quantity. For example,
            // 10 ordered and 7 boxed gives 3, and 4 boxed with none ordered gives -4. ISNULL on
            // the joined ids picks whichever side exists, so names resolve for items on only one
            // side.
            string s = @"SELECT  ci.clothingid ,
                                    s.styleid ,
                                    s.s_name style_name ,
                                    c.colorid ,
                                    c.colorname color_name ,
                                    si.sizeid ,
                                    ISNULL(box.nums, 0) box_nums ,
                                    ISNULL(indent.nums, 0) nums ,
                                    ISNULL(indent.nums, 0) - ISNULL(box.nums, 0) cy_nums
                            FROM    ( SELECT    tb.cz_id ,
                                                tbs.clothing_id ,
                                                SUM(ISNULL(tbs.nums, 0)) nums
                                      FROM      u_tmbox tb
                                                INNER JOIN dbo.u_tmboxsub tbs ON tbs.code = tb.id
                                      WHERE     tb.cz_id = @bill_id
                                      GROUP BY  tb.cz_id ,
                                                tbs.clothing_id
                                    ) box
                                    FULL JOIN ( SELECT  id.id ,
                                                        ids.clothing_id ,
                                                        SUM(ISNULL(ids.nums, 0)) nums
                                                FROM    dbo.u_indent id
                                                        INNER JOIN dbo.u_indentsub ids ON id.id = ids.code
                                                WHERE   id.id = @bill_id
                                                GROUP BY id.id ,
                                                        ids.clothing_id
                                              ) indent ON box.cz_id = indent.id
                                                          AND box.clothing_id = indent.clothing_id
                                    LEFT OUTER JOIN dbo.u_indent idt ON ISNULL(box.cz_id, indent.id) = idt.id
                                    LEFT OUTER JOIN dbo.b_clothing ci ON ISNULL(box.clothing_id,
                                                                                indent.clothing_id) = ci.id
                                    LEFT OUTER JOIN dbo.b_style s ON ci.style_id = s.id
                                    LEFT OUTER JOIN dbo.b_color c ON ci.color_id = c.id
                                    LEFT OUTER JOIN dbo.b_size si ON ci.size_id = si.id
                                    ORDER BY s.styleid,c.colorid,si.showorder,si.sizeid";

            return db.QueryTable(s, new object[] { new { bill_id } }); 
        }

        public int DeleteIndentSub(DbBase db, string bill_id)
        {
            // Removes every u_indentsub line whose code is the bill id, and returns the count from
            // db.Execute.
            string s = "delete from dbo.u_indentsub where code=@bill_id";
            return db.Execute(s, new object[] { new { bill_id } }); 
        }

        public int DeleteIndentStyle(DbBase db, string bill_id)
        {
            // Removes every u_indentstyle line whose code is the bill id.
            string s = "delete from dbo.u_indentstyle where code=@bill_id";
            return db.Execute(s, new object[] { new { bill_id } }); 
        }

        public int InsertIndentSub(DbBase db, object data)
        {
            // The data object is handed to db.Insert as it is, for the u_indentsub table.
            return db.Insert("dbo.u_indentsub", data); 
        }


        public int InsertIndentStyle(DbBase db, object data)
        {
            // The data object is handed to db.Insert as it is, for the u_indentstyle table.
            return db.Insert("dbo.u_indentstyle", data); 
        }

        public DbArray GetInsertIndentSub(DbBase db, string bill_id, string style_id)
        {
            // Returns one row per clothing item of the bill's boxes, limited to one style, with
            // columns named like u_indentsub (code, style_code). Quantities are summed, and each
            // price or discount is the MAX over the box lines. For example, lines of 3 at 100 and
            // 2 at 120 give nums 5 and x_price 120. The WHERE on the left-joined clothing row also
            // drops items with no clothing record.
            string s = @"SELECT  box.cz_id code ,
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

            return db.Query(s, new object[] { new { bill_id, style_id } });

        }

        public DbArray GetInsertIndentStyle(DbBase db, string bill_id)
        {
            // Returns one row per style for the bill's boxes, with boxid set to an empty string.
            // Each total is the summed quantity times the MAX price of that style. For example, 5
            // pieces with s_price 120 gives spsums 600. Box lines with no clothing record group
            // together under a NULL style_id.
            string s = @"SELECT  box.cz_id code ,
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
            return db.Query(s, new object[] { new { bill_id } });
        }

        public int EditIndentMain(DbBase db, object data, object where)
        {
            // Updates the u_indent rows selected by where with the values in data.
            return db.Update("dbo.u_indent",data,where); 
        }
    }
}
