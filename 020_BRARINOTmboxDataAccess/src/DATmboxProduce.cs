/*
 * Rebuilds and checks the child rows of several bill types (u_plan, u_plansked, u_indepotplan,
 * u_indepot, u_outdepotplan, u_outdepot, u_make) from the box rows in u_tmbox and u_tmboxsub whose
 * cz_id equals the bill id. Every method takes a DbBase from the caller and makes one call on it,
 * so any transaction and the order of calls stay with the caller. In the first six regions the Add
 * methods copy box data straight into a bill's style table and then its detail table with INSERT
 * ... SELECT; the style table must be filled first, because each detail row looks up its style
 * row's id. Get...Summany then totals the detail table for Update...Summany to write onto the
 * header. The re-pull regions instead return rows for the caller to insert one at a time, after a
 * Check method reports per-clothing quantity mismatches; the last two regions cap a referencing
 * bill's quantities by what its source bill still has left.
 */
using System;
using System.Data;
using System.Linq;
using Cloud.Public;

namespace BRARINO.Tmbox.DataAccess
{
    /// <summary>
    /// Holds no fields, so an instance keeps no state between calls and each method depends only on
    /// the DbBase and ids passed to it. In most methods one bill_id ties three things together: the
    /// id of the target bill's header row, the code of that bill's style and detail rows, and the
    /// cz_id of the u_tmbox rows gathered for it.
    /// </summary>
    public class DATmboxProduce
    {
        #region 生产计划
        /// <summary>
        /// Deletes the style rows and the detail rows of the plan bill in one batch of two
        /// statements, so that AddPlanStySub and AddPlanSub start from empty child tables; without
        /// this step the Add methods place a second set of rows beside the old ones.
        /// </summary>
        public void DelPlanItemSub(DbBase db, string bill_id)
        {
            // Both deletes key on code, which in the child tables holds the header id passed in as
            // bill_id.
            string sql = @"delete from u_planstyle where code=@bill_id;
                                 delete from u_plansub where code=@bill_id;";
            // The single anonymous object supplies @bill_id to both statements of the batch.
            db.Execute(sql, new { bill_id = bill_id });
        }
        /// <summary>
        /// 添加生产计划款式
        /// </summary>
        public void AddPlanStySub(DbBase db, string bill_id)
        {
            // Groups the detail rows of every box whose cz_id is bill_id by style_id, giving one
            // u_planstyle row per style. boxid is 'L' plus the row number padded to five digits:
            // for the 3rd style '000000'+'3' is '0000003', RIGHT(...,5) keeps '00003', so boxid is
            // 'L00003'. Numbering follows the largest b_style.styleid of each group. Prices and
            // cost come from b_style through MAX, discount is fixed at 1 and s_price copies
            // x_price. A row number above 99999 keeps only its last five digits.
            string sql = @"INSERT INTO dbo.u_planstyle(id ,code ,boxid ,style_id ,nums ,j_price ,x_price ,j_cost ,comment,discount,s_price)
        SELECT dbo.func_newid() AS NewGuid,@bill_id,'L'+right('000000'+cast(ROW_NUMBER()OVER(ORDER BY max(c.styleid)) as varchar(10)),5) AS boxid,b.style_id,SUM(b.nums) AS nums,MAX(c.j_price) AS j_price,MAX(c.x_price) AS x_price,MAX(c.j_cost) AS j_cost,MAX(a.comment) AS comment,
            1,MAX(c.x_price)
        FROM dbo.u_tmbox a
        LEFT JOIN dbo.u_tmboxsub b ON b.code=a.id
        LEFT JOIN dbo.b_style c ON c.id=b.style_id
        WHERE cz_id=@bill_id
        GROUP BY b.style_id";
            // Because both joins are LEFT JOINs, a box with no detail rows still forms a group,
            // one whose style_id is null; a second call without DelPlanItemSub adds another full
            // set of styles with boxid numbering restarted at L00001.
            db.Execute(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 添加生产计划明细及颜色尺码数量
        /// </summary>
        public void AddPlanSub(DbBase db, string bill_id)
        {
            // Builds one u_plansub row per style, color and size across all boxes of the bill,
            // with nums summed and prices from b_style. style_code is the id of the u_planstyle
            // row for the same bill and style, found by the last LEFT JOIN, so AddPlanStySub must
            // run first; otherwise style_code is null. If u_planstyle held two rows for one style,
            // grouping by d.id would give each color and size two rows, each carrying the full
            // sum.
            string sql = @"INSERT INTO dbo.u_plansub(id,code,style_code,style_id,color_id,size_id,nums,x_price,j_price,j_cost,comment,s_price,discount)
        SELECT dbo.func_newid() as NewGuid,@bill_id,d.id,b.style_id,b.color_id,b.size_id,SUM(b.nums),MAX(c.x_price) AS x_price,MAX(c.j_price) AS j_price,MAX(c.j_cost) AS j_cost,MAX(a.comment) AS comment,
            max(c.x_price),1
        FROM dbo.u_tmbox a
        LEFT JOIN dbo.u_tmboxsub b ON b.code=a.id
        LEFT JOIN dbo.b_style c ON c.id=b.style_id
        LEFT JOIN dbo.u_planstyle d ON d.code=a.cz_id AND d.style_id = b.style_id
        WHERE cz_id=@bill_id
        GROUP BY b.style_id,b.color_id,b.size_id,d.id";
            // When no box has cz_id equal to bill_id the select yields no rows and the detail
            // table stays empty.
            db.Execute(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 获取总计
        /// </summary>
        public DbObject GetPlanSummany(DbBase db, string bill_id)
        {
            // Totals the bill's detail rows: znums is the quantity, while spsums, jcsums, xpsums
            // and jpsums are quantity times s_price, j_cost, x_price and j_price. Example: rows of
            // 2 at s_price 50 and 3 at 40 give znums 5 and spsums 2×50+3×40=220. With no detail
            // rows every SUM is NULL in the single row returned.
            string sql = @"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
        sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_plansub where code=@bill_id
                     ";
            // db.Single hands back that one aggregate row as a DbObject.
            return db.Single(sql, new { bill_id = bill_id });
        }
        /// <summary>
        /// 修改主表总计数量及金额
        /// </summary>
        public void UpdatePlanSummany(DbBase db, object data_Summany, string bill_id)
        {
            // Writes the members of data_Summany onto the u_plan header whose id is bill_id; the
            // caller chooses the values, such as totals built from GetPlanSummany.
            db.Update("u_plan", data_Summany, new { id = bill_id });
        }
        #endregion
        #region 生产排期
        /// <summary>
        /// Same two-table clear as DelPlanItemSub, here for the schedule tables u_planskedstyle and
        /// u_planskedsub, and needed before AddPlanSkedStySub for the same reason.
        /// </summary>
        public void DelPlanSkedItemSub(DbBase db, string bill_id)
        {
            string sql = @"delete from u_planskedstyle where code=@bill_id;
                                 delete from u_planskedsub where code=@bill_id;";
            // Both deletes share the @bill_id binding from this one object.
            db.Execute(sql, new { bill_id = bill_id });
        }
        /// <summary>
        /// 添加生产计划款式
        /// </summary>
        public void AddPlanSkedStySub(DbBase db, string bill_id)
        {
            // Same per-style grouping and 'L00001'-style boxid numbering as AddPlanStySub, written
            // to u_planskedstyle; here s_price comes before discount in both the column list and
            // the select, so s_price still receives x_price and discount 1.
            string sql = @"INSERT INTO dbo.u_planskedstyle(id ,code ,boxid ,style_id ,nums ,j_price ,x_price ,j_cost ,comment,s_price,discount)
        SELECT dbo.func_newid() AS NewGuid,@bill_id,'L'+right('000000'+cast(ROW_NUMBER()OVER(ORDER BY max(c.styleid)) as varchar(10)),5) AS boxid,b.style_id,SUM(b.nums) AS nums,MAX(c.j_price) AS j_price,MAX(c.x_price) AS x_price,MAX(c.j_cost) AS j_cost,MAX(a.comment) AS comment,
            max(c.x_price),1
        FROM dbo.u_tmbox a
        LEFT JOIN dbo.u_tmboxsub b ON b.code=a.id
        LEFT JOIN dbo.b_style c ON c.id=b.style_id
        WHERE cz_id=@bill_id
        GROUP BY b.style_id";
            // Repeated calls without DelPlanSkedItemSub add duplicate style rows.
            db.Execute(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 添加生产计划明细及颜色尺码数量
        /// </summary>
        public void AddPlanSkedSub(DbBase db, string bill_id)
        {
            // Per style, color and size detail for the schedule, with style_code taken from
            // u_planskedstyle rather than u_planstyle, so AddPlanSkedStySub has to run first for
            // the link to be filled.
            string sql = @"INSERT INTO dbo.u_planskedsub(id,code,style_code,style_id,color_id,size_id,nums,x_price,j_price,j_cost,comment,s_price,discount)
        SELECT dbo.func_newid() as NewGuid,@bill_id,d.id,b.style_id,b.color_id,b.size_id,SUM(b.nums),MAX(c.x_price) AS x_price,MAX(c.j_price) AS j_price,MAX(c.j_cost) AS j_cost,MAX(a.comment) AS comment,
            max(c.x_price),1
        FROM dbo.u_tmbox a
        LEFT JOIN dbo.u_tmboxsub b ON b.code=a.id
        LEFT JOIN dbo.b_style c ON c.id=b.style_id
        LEFT JOIN dbo.u_planskedstyle d ON d.code=a.cz_id AND d.style_id = b.style_id
        WHERE cz_id=@bill_id
        GROUP BY b.style_id,b.color_id,b.size_id,d.id";
            // Quantities are summed across all boxes of the bill: two boxes holding 4 and 6 of one
            // color and size give one row of 10.
            db.Execute(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 获取总计
        /// </summary>
        public DbObject GetPlanSkedSummany(DbBase db, string bill_id)
        {
            // Same five totals as GetPlanSummany, read from u_planskedsub; an empty bill yields
            // NULLs, not zeros.
            string sql = @"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
        sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_planskedsub where code=@bill_id
                     ";
            // Returns the single aggregate row.
            return db.Single(sql, new { bill_id = bill_id });
        }
        /// <summary>
        /// 修改主表总计数量及金额
        /// </summary>
        public void UpdatePlanSkedSummany(DbBase db, object data_Summany, string bill_id)
        {
            // Updates the u_plansked header whose id is bill_id with the values in data_Summany.
            db.Update("u_plansked", data_Summany, new { id = bill_id });
        }
        #endregion

        #region 独立计划
        /// <summary>
        /// Clears u_indepotplanstyle and u_indepotplansub for the bill so the two Add methods below
        /// rebuild them from the boxes.
        /// </summary>
        public void DelIndepotPlanItemSub(DbBase db, string bill_id)
        {
            string sql = @"delete from u_indepotplanstyle where code=@bill_id;
                                 delete from u_indepotplansub where code=@bill_id;";
            // One execution runs both deletes; the style table is cleared first, then the detail
            // table.
            db.Execute(sql, new { bill_id = bill_id });
        }
        /// <summary>
        /// 添加生产计划款式
        /// </summary>
        public void AddIndepotPlanStySub(DbBase db, string bill_id)
        {
            // One u_indepotplanstyle row per style of the bill's boxes, with boxid numbered
            // 'L00001', 'L00002'… in order of the largest styleid, prices from b_style, s_price
            // set to x_price and discount to 1.
            string sql = @"INSERT INTO dbo.u_indepotplanstyle(id ,code ,boxid ,style_id ,nums ,j_price ,x_price ,j_cost ,comment,s_price,discount)
        SELECT dbo.func_newid() AS NewGuid,@bill_id,'L'+right('000000'+cast(ROW_NUMBER()OVER(ORDER BY max(c.styleid)) as varchar(10)),5) AS boxid,b.style_id,SUM(b.nums) AS nums,MAX(c.j_price) AS j_price,MAX(c.x_price) AS x_price,MAX(c.j_cost) AS j_cost,MAX(a.comment) AS comment,
            max(c.x_price),1
        FROM dbo.u_tmbox a
        LEFT JOIN dbo.u_tmboxsub b ON b.code=a.id
        LEFT JOIN dbo.b_style c ON c.id=b.style_id
        WHERE cz_id=@bill_id
        GROUP BY b.style_id";
            // The insert draws only on u_tmbox, u_tmboxsub and b_style, so existing
            // u_indepotplanstyle rows of the bill do not affect it.
            db.Execute(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 添加生产计划明细及颜色尺码数量
        /// </summary>
        public void AddIndepotPlanSub(DbBase db, string bill_id)
        {
            // Detail rows per style, color and size for u_indepotplan; style_code links each row
            // to its u_indepotplanstyle row by bill and style, which AddIndepotPlanStySub must
            // have created.
            string sql = @"INSERT INTO dbo.u_indepotplansub(id,code,style_code,style_id,color_id,size_id,nums,x_price,j_price,j_cost,comment,s_price,discount)
        SELECT dbo.func_newid() as NewGuid,@bill_id,d.id,b.style_id,b.color_id,b.size_id,SUM(b.nums),MAX(c.x_price) AS x_price,MAX(c.j_price) AS j_price,MAX(c.j_cost) AS j_cost,MAX(a.comment) AS comment,
            max(c.x_price),1
        FROM dbo.u_tmbox a
        LEFT JOIN dbo.u_tmboxsub b ON b.code=a.id
        LEFT JOIN dbo.b_style c ON c.id=b.style_id
        LEFT JOIN dbo.u_indepotplanstyle d ON d.code=a.cz_id AND d.style_id = b.style_id
        WHERE cz_id=@bill_id
        GROUP BY b.style_id,b.color_id,b.size_id,d.id";
            // A style with no matching style row still inserts, with style_code null, because the
            // join is a LEFT JOIN.
            db.Execute(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 获取总计
        /// </summary>
        public DbObject GetIndepotPlanSummany(DbBase db, string bill_id)
        {
            // Totals u_indepotplansub for the bill: for 4 pieces at j_cost 20 and 6 at 15, jcsums
            // is 80+90=170.
            string sql = @"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
        sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_indepotplansub where code=@bill_id
                     ";
            // Returns the single aggregate row.
            return db.Single(sql, new { bill_id = bill_id });
        }
        /// <summary>
        /// 修改主表总计数量及金额
        /// </summary>
        public void UpdateIndepotPlanSummany(DbBase db, object data_Summany, string bill_id)
        {
            // Writes the given totals onto the u_indepotplan header with id bill_id.
            db.Update("u_indepotplan", data_Summany, new { id = bill_id });
        }
        #endregion

        #region 独立生产单
        /// <summary>
        /// Clears u_indepotstyle and u_indepotsub for the bill before they are rebuilt from the
        /// boxes.
        /// </summary>
        public void DelIndepotItemSub(DbBase db, string bill_id)
        {
            string sql = @"delete from u_indepotstyle where code=@bill_id;
delete from u_indepotsub where code=@bill_id;";
            // Both deletes run in one call with the same @bill_id.
            db.Execute(sql, new { bill_id = bill_id });
        }
        /// <summary>
        /// 添加生产计划款式
        /// </summary>
        public void AddIndepotStySub(DbBase db, string bill_id)
        {
            // One u_indepotstyle row per style, numbered into boxid as 'L' plus five digits, with
            // MAX prices from b_style, s_price equal to x_price and discount 1.
            string sql = @"INSERT INTO dbo.u_indepotstyle(id ,code ,boxid ,style_id ,nums ,j_price ,x_price ,j_cost ,comment,s_price,discount)
        SELECT dbo.func_newid() AS NewGuid,@bill_id,'L'+right('000000'+cast(ROW_NUMBER()OVER(ORDER BY max(c.styleid)) as varchar(10)),5) AS boxid,b.style_id,SUM(b.nums) AS nums,MAX(c.j_price) AS j_price,MAX(c.x_price) AS x_price,MAX(c.j_cost) AS j_cost,MAX(a.comment) AS comment,
            MAX(c.x_price),1
        FROM dbo.u_tmbox a
        LEFT JOIN dbo.u_tmboxsub b ON b.code=a.id
        LEFT JOIN dbo.b_style c ON c.id=b.style_id
        WHERE cz_id=@bill_id
        GROUP BY b.style_id";
            // Groups with no style still form a row, since both joins are LEFT JOINs.
            db.Execute(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 添加生产计划明细及颜色尺码数量
        /// </summary>
        public void AddIndepotSub(DbBase db, string bill_id)
        {
            // Detail rows for u_indepot per style, color and size; each style_code is the id of
            // the u_indepotstyle row of the same bill and style, so AddIndepotStySub must run
            // before this.
            string sql = @"INSERT INTO dbo.u_indepotsub(id,code,style_code,style_id,color_id,size_id,nums,x_price,j_price,j_cost,comment,s_price,discount)
        SELECT dbo.func_newid() as NewGuid,@bill_id,d.id,b.style_id,b.color_id,b.size_id,SUM(b.nums),MAX(c.x_price) AS x_price,MAX(c.j_price) AS j_price,MAX(c.j_cost) AS j_cost,MAX(a.comment) AS comment,
                max(c.x_price),1
        FROM dbo.u_tmbox a
        LEFT JOIN dbo.u_tmboxsub b ON b.code=a.id
        LEFT JOIN dbo.b_style c ON c.id=b.style_id
        LEFT JOIN dbo.u_indepotstyle d ON d.code=a.cz_id AND d.style_id = b.style_id
        WHERE cz_id=@bill_id
        GROUP BY b.style_id,b.color_id,b.size_id,d.id
        ";
            // Nothing is inserted when no box carries this bill id in cz_id.
            db.Execute(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 获取总计
        /// </summary>
        public DbObject GetIndepotSummany(DbBase db, string bill_id)
        {
            // Same quantity and amount totals over u_indepotsub; xpsums for 3 pieces at x_price 99
            // is 297.
            string sql = @"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
        sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_indepotsub where code=@bill_id
                     ";
            // Returns the single aggregate row.
            return db.Single(sql, new { bill_id = bill_id });
        }
        /// <summary>
        /// 修改主表总计数量及金额
        /// </summary>
        public void UpdateIndepotSummany(DbBase db, object data_Summany, string bill_id)
        {
            // Writes data_Summany onto the u_indepot header with id bill_id.
            db.Update("u_indepot", data_Summany, new { id = bill_id });
        }
        #endregion

        #region 出货计划
        /// <summary>
        /// Clears u_outdepotplanstyle and u_outdepotplansub for the bill ahead of the two Add
        /// methods below.
        /// </summary>
        public void DelOutdepotPlanItemSub(DbBase db, string bill_id)
        {
            string sql = @"delete from u_outdepotplanstyle where code=@bill_id;
                                 delete from u_outdepotplansub where code=@bill_id;";
            // One call runs both deletes.
            db.Execute(sql, new { bill_id = bill_id });
        }
        /// <summary>
        /// 添加生产计划款式
        /// </summary>
        public void AddOutdepotPlanStySub(DbBase db, string bill_id)
        {
            // One u_outdepotplanstyle row per style of the boxes; the column list ends with
            // discount then s_price and the select supplies 1 then x_price in that order, matching
            // AddPlanStySub.
            string sql = @"INSERT INTO dbo.u_outdepotplanstyle(id ,code ,boxid ,style_id ,nums ,j_price ,x_price ,j_cost ,comment,discount,s_price)
        SELECT dbo.func_newid() AS NewGuid,@bill_id,'L'+right('000000'+cast(ROW_NUMBER()OVER(ORDER BY max(c.styleid)) as varchar(10)),5) AS boxid,b.style_id,SUM(b.nums) AS nums,MAX(c.j_price) AS j_price,MAX(c.x_price) AS x_price,MAX(c.j_cost) AS j_cost,MAX(a.comment) AS comment,
            1,max(c.x_price)
        FROM dbo.u_tmbox a
        LEFT JOIN dbo.u_tmboxsub b ON b.code=a.id
        LEFT JOIN dbo.b_style c ON c.id=b.style_id
        WHERE cz_id=@bill_id
        GROUP BY b.style_id";
            // Boxid numbering restarts at L00001 on each call.
            db.Execute(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 添加生产计划明细及颜色尺码数量
        /// </summary>
        public void AddOutdepotPlanSub(DbBase db, string bill_id)
        {
            // Detail rows per style, color and size for u_outdepotplan, each linked through
            // style_code to the u_outdepotplanstyle row of its style, so the style insert has to
            // come first.
            string sql = @"INSERT INTO dbo.u_outdepotplansub(id,code,style_code,style_id,color_id,size_id,nums,x_price,j_price,j_cost,comment,s_price,discount)
        SELECT dbo.func_newid() as NewGuid,@bill_id,d.id,b.style_id,b.color_id,b.size_id,SUM(b.nums),MAX(c.x_price) AS x_price,MAX(c.j_price) AS j_price,MAX(c.j_cost) AS j_cost,MAX(a.comment) AS comment,
            max(c.x_price),1
        FROM dbo.u_tmbox a
        LEFT JOIN dbo.u_tmboxsub b ON b.code=a.id
        LEFT JOIN dbo.b_style c ON c.id=b.style_id
        LEFT JOIN dbo.u_outdepotplanstyle d ON d.code=a.cz_id AND d.style_id = b.style_id
        WHERE cz_id=@bill_id
        GROUP BY b.style_id,b.color_id,b.size_id,d.id";
            // All boxes with cz_id equal to bill_id contribute; their quantities add up per color
            // and size.
            db.Execute(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 获取总计
        /// </summary>
        public DbObject GetOutdepotPlanSummany(DbBase db, string bill_id)
        {
            // Totals u_outdepotplansub for the bill; jpsums for 10 pieces at j_price 12 is 120.
            string sql = @"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
        sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_outdepotplansub where code=@bill_id
                     ";
            // Returns the single aggregate row.
            return db.Single(sql, new { bill_id = bill_id });
        }
        /// <summary>
        /// 修改主表总计数量及金额
        /// </summary>
        public void UpdateOutdepotPlanSummany(DbBase db, object data_Summany, string bill_id)
        {
            // Writes data_Summany onto the u_outdepotplan header with id bill_id.
            db.Update("u_outdepotplan", data_Summany, new { id = bill_id });
        }
        #endregion
        #region 出货单
        /// <summary>
        /// Clears u_outdepotstyle and u_outdepotsub for the bill before the rebuild.
        /// </summary>
        public void DelOutdepotItemSub(DbBase db, string bill_id)
        {
            string sql = @"delete from u_outdepotstyle where code=@bill_id;
                                 delete from u_outdepotsub where code=@bill_id;";
            // Both deletes bind the same bill_id.
            db.Execute(sql, new { bill_id = bill_id });
        }
        /// <summary>
        /// 添加生产计划款式
        /// </summary>
        public void AddOutdepotStySub(DbBase db, string bill_id)
        {
            // One u_outdepotstyle row per style, with 'L'-numbered boxid, prices from b_style,
            // s_price equal to x_price and discount 1.
            string sql = @"INSERT INTO dbo.u_outdepotstyle(id ,code ,boxid ,style_id ,nums ,j_price ,x_price ,j_cost ,comment,s_price,discount)
        SELECT dbo.func_newid() AS NewGuid,@bill_id,'L'+right('000000'+cast(ROW_NUMBER()OVER(ORDER BY max(c.styleid)) as varchar(10)),5) AS boxid,b.style_id,SUM(b.nums) AS nums,MAX(c.j_price) AS j_price,MAX(c.x_price) AS x_price,MAX(c.j_cost) AS j_cost,MAX(a.comment) AS comment,
            max(c.x_price),1
        FROM dbo.u_tmbox a
        LEFT JOIN dbo.u_tmboxsub b ON b.code=a.id
        LEFT JOIN dbo.b_style c ON c.id=b.style_id
        WHERE cz_id=@bill_id
        GROUP BY b.style_id";
            // Calling again without DelOutdepotItemSub adds another full set of style rows.
            db.Execute(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 添加生产计划明细及颜色尺码数量
        /// </summary>
        public void AddOutdepotSub(DbBase db, string bill_id)
        {
            // Detail rows for u_outdepot, with discount listed before s_price and the select
            // giving 1 then x_price to match; style_code comes from u_outdepotstyle, filled by
            // AddOutdepotStySub.
            string sql = @"INSERT INTO dbo.u_outdepotsub(id,code,style_code,style_id,color_id,size_id,nums,x_price,j_price,j_cost,comment,discount,s_price)
        SELECT dbo.func_newid() as NewGuid,@bill_id,d.id,b.style_id,b.color_id,b.size_id,SUM(b.nums),MAX(c.x_price) AS x_price,MAX(c.j_price) AS j_price,MAX(c.j_cost) AS j_cost,MAX(a.comment) AS comment,
            1,max(c.x_price)
        FROM dbo.u_tmbox a
        LEFT JOIN dbo.u_tmboxsub b ON b.code=a.id
        LEFT JOIN dbo.b_style c ON c.id=b.style_id
        LEFT JOIN dbo.u_outdepotstyle d ON d.code=a.cz_id AND d.style_id = b.style_id
        WHERE cz_id=@bill_id
        GROUP BY b.style_id,b.color_id,b.size_id,d.id";
            // Quantities add up across boxes per style, color and size.
            db.Execute(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 获取总计
        /// </summary>
        public DbObject GetOutdepotSummany(DbBase db, string bill_id)
        {
            // Totals u_outdepotsub for the bill into znums and the four amount sums.
            string sql = @"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
        sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_outdepotsub where code=@bill_id
                     ";
            // Returns the single aggregate row.
            return db.Single(sql, new { bill_id = bill_id });
        }
        /// <summary>
        /// 修改主表总计数量及金额
        /// </summary>
        public void UpdateOutdepotSummany(DbBase db, object data_Summany, string bill_id)
        {
            // Writes data_Summany onto the u_outdepot header with id bill_id.
            db.Update("u_outdepot", data_Summany, new { id = bill_id });
        }
        #endregion

        #region 重新拉合计划

        /// <summary>
        /// 选单数量与计划数量核对
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="bill_id">单号</param>
        /// <returns>核对结果</returns>
        public DbArray CheckProduceJHDif(DbBase db, string bill_id)
        {
            //核对选单数量与计划数量是否一致（除了选单中的款式外，剩余款式要求计划数量为零）
            string sql = @"SELECT  box.cz_id,box.clothing_id,pt.id,pt.clothing_id,box.nums AS box_nums,pt.nums AS indepot_nums FROM (
	SELECT tb.cz_id,tbs.clothing_id,SUM(tbs.nums) AS nums FROM u_tmbox tb INNER JOIN dbo.u_tmboxsub tbs ON tbs.code=tb.id 
	WHERE tb.cz_id=@bill_id
	GROUP BY tb.cz_id,tbs.clothing_id)  box 
		FULL JOIN(
	SELECT p.id,ps.clothing_id,SUM(ps.nums) AS nums FROM dbo.u_plan p INNER JOIN dbo.u_plansub ps ON p.id=ps.code 
	WHERE p.id=@bill_id 
	GROUP BY p.id,ps.clothing_id) pt ON box.cz_id=pt.id AND box.clothing_id=pt.clothing_id
WHERE ISNULL(box.nums,0) <> ISNULL(pt.nums,0) 
        AND EXISTS (SELECT 1 FROM  u_tmbox tb INNER JOIN dbo.u_tmboxsub tbs ON tbs.code=tb.id 
	WHERE tb.cz_id=@bill_id)";
            // Returns one row per clothing_id whose summed box quantity differs from its summed
            // u_plansub quantity for the bill, with ISNULL counting a clothing missing on one side
            // as 0: box 10 against plan 8 returns a row, and plan 5 with no box row returns one
            // too. The FULL JOIN keeps clothing found on either side. The EXISTS test empties the
            // result whenever the bill has no box detail at all, so an empty result means either
            // no difference or no boxes.
            return db.Query(sql,
                new { bill_id = bill_id });
        }

        /// <summary>
        /// 生产计划要货数量与选单数量核对数据源 
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="bill_id">单号</param>
        /// <returns>核对结果</returns>
        public DataTable GetProduceJHDif(DbBase db, string bill_id)
        {
            // Same FULL JOIN of box and plan totals per clothing, but with no filter on
            // differences, so matching clothing appear too with cy_nums 0. cy_nums is plan minus
            // box: plan 8 and box 10 give -2. Whichever side holds the clothing id, it is resolved
            // to clothing, style, color and size codes, and rows sort by style code, color code,
            // size showorder, then size code. ISNULL inside each SUM makes a clothing whose
            // quantities are all null total 0 instead of null.
            string sql = @"SELECT ci.clothingid,s.styleid,s.s_name AS style_name,c.colorid,c.colorname AS color_name,si.sizeid,ISNULL(box.nums,0) box_nums,ISNULL(pt.nums,0) nums ,
ISNULL(pt.nums,0) - ISNULL(box.nums,0) cy_nums
FROM (
	SELECT tb.cz_id,tbs.clothing_id,SUM(ISNULL(tbs.nums,0)) AS nums FROM u_tmbox tb INNER JOIN dbo.u_tmboxsub tbs ON tbs.code=tb.id 
	WHERE tb.cz_id=@bill_id
	GROUP BY tb.cz_id,tbs.clothing_id)  box 
		FULL JOIN(
	SELECT p.id,ps.clothing_id,SUM(ISNULL(ps.nums,0)) AS nums FROM dbo.u_plan p INNER JOIN dbo.u_plansub ps ON p.id=ps.code 
	WHERE p.id=@bill_id  
	GROUP BY p.id,ps.clothing_id) pt ON box.cz_id=pt.id AND box.clothing_id=pt.clothing_id
LEFT JOIN dbo.u_indent idt ON ISNULL(box.cz_id,pt.id)=idt.id
LEFT JOIN dbo.b_clothing ci ON ISNULL(box.clothing_id, pt.clothing_id)=ci.id
LEFT JOIN dbo.b_style s ON ci.style_id=s.id
LEFT JOIN dbo.b_color c ON ci.color_id=c.id
LEFT JOIN dbo.b_size si ON ci.size_id=si.id
ORDER BY s.styleid,c.colorid,si.showorder,si.sizeid";
            // QueryTable returns a DataTable, unlike the DbArray of the check.
            return db.QueryTable(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 删除生产计划明细数据
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="bill_id">单号</param>
        public Int32 DeleteProduceJHSub(DbBase db, string bill_id)
        {
            // Clears only the plan's detail rows; the style rows have their own delete below.
            string sql = @"delete from dbo.u_plansub where code=@bill_id";
            // Returns the value db.Execute gives for the delete.
            return db.Execute(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 删除生产计划款式数据
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="bill_id">单号</param>
        public Int32 DeleteProduceJHStyle(DbBase db, string bill_id)
        {
            // Kept apart from the detail delete so the caller can clear both tables before
            // reinserting.
            string sql = @"delete from dbo.u_planstyle where code=@bill_id";
            return db.Execute(sql, new { bill_id = bill_id });
        }

        /// <summary>
        ///  插入生产计划款式数据源
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="bill_id">单号</param>
        public DbArray GetInsertProduceJHStyle(DbBase db, string bill_id)
        {
            // One row per style of the bill's boxes, with the style reached through b_clothing;
            // nums is summed, and prices, cost and discount are the MAX of the u_tmboxsub values,
            // not b_style. boxid comes back empty, and the four total columns multiply the summed
            // nums by each price: 12 pieces at s_price 30 give spsums 360. A clothing missing from
            // b_clothing falls into a group whose style_id is null, because that join is a LEFT
            // JOIN.
            string sql = @"SELECT  box.cz_id AS code,'' AS boxid,box.style_id,box.nums,box.j_cost,box.j_price,box.x_price,box.discount,box.s_price,
 (nums*s_price) AS spsums,(nums*j_cost) AS jcsums,(nums*x_price) AS xpsums,(nums*j_price) AS jpsums
FROM
(
SELECT tb.cz_id,ci.style_id AS style_id,SUM(tbs.nums) AS nums,MAX(tbs.j_cost) AS j_cost,
MAX(tbs.j_price) AS j_price,MAX(tbs.x_price) AS x_price,MAX(tbs.discount) AS discount,
MAX(tbs.s_price) AS s_price
FROM dbo.u_tmbox tb
INNER JOIN dbo.u_tmboxsub tbs ON tb.id=tbs.code
LEFT JOIN dbo.b_clothing ci ON tbs.clothing_id=ci.id
WHERE tb.cz_id=@bill_id
GROUP BY tb.cz_id,ci.style_id
) box";
            // Returns one element per style; nothing is written here.
            return db.Query(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 生产计划款式插入
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="data">插入数据</param>
        public Int32 InsertProduceJHStyle(DbBase db, object data)
        {
            // Inserts data as one row of u_planstyle and returns what db.Insert returns.
            return db.Insert("dbo.u_planstyle", data);
        }

        /// <summary>
        /// 插入生产计划明细数据源
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="bill_id">单号</param>
        /// <param name="style_id">款式ID</param>
        public DbArray GetInsertProduceJHSub(DbBase db, string bill_id, string style_id)
        {
            // Rows per clothing_id across the bill's boxes, limited to clothing of the given
            // style_id; the INNER JOIN to b_clothing drops clothing missing from it, which the
            // style query above would still count. style_code carries the clothing's style_id. Two
            // boxes holding 4 and 6 of one clothing give nums 10.
            string sql = @"SELECT  box.cz_id AS code,ci.style_id AS style_code,box.clothing_id,box.nums,box.j_cost,box.j_price,box.x_price,box.discount,box.s_price
FROM
(
SELECT tb.cz_id,tbs.clothing_id,SUM(tbs.nums) AS nums,MAX(tbs.j_cost) AS j_cost,
MAX(tbs.j_price) AS j_price,MAX(tbs.x_price) AS x_price,MAX(tbs.discount) AS discount,
MAX(tbs.s_price) AS s_price
FROM dbo.u_tmbox tb
INNER JOIN dbo.u_tmboxsub tbs ON tb.id=tbs.code
WHERE tb.cz_id=@bill_id
GROUP BY tb.cz_id,tbs.clothing_id
) box
INNER JOIN dbo.b_clothing ci ON box.clothing_id=ci.id
WHERE ci.style_id=@style_id ";
            // bill_id and style_id bind by name; style_id is typically one of the styles returned
            // by GetInsertProduceJHStyle.
            return db.Query(sql, new { bill_id = bill_id, style_id = style_id });
        }
        
        /// <summary>
        /// 生产计划明细插入数据
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="data">数据</param>
        public Int32 InsertProduceJHSub(DbBase db, object data)
        {
            // Inserts one detail row into u_plansub.
            return db.Insert("dbo.u_plansub", data);
        }

        /// <summary>
        /// 编辑生产计划主表数据
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="data">数据</param>
        /// <param name="where">条件</param>
        public Int32 EditProduceJHMain(DbBase db, object data, object where)
        {
            // Updates the u_plan rows matching where with the values in data; unlike
            // UpdatePlanSummany, the caller supplies the condition too.
            return db.Update("dbo.u_plan", data, where);
        }
        
        #endregion

        #region 重新拉做计划

        /// <summary>
        /// 选单数量与计划数量核对
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="bill_id">单号</param>
        /// <returns>核对结果</returns>
        public DbArray CheckProduceZZDif(DbBase db, string bill_id) {
            //核对选单数量与计划数量是否一致（除了选单中的款式外，剩余款式要求计划数量为零）
            string sql = @"SELECT  box.cz_id,box.clothing_id,mt.id,mt.clothing_id,box.nums AS box_nums,mt.nums AS indepot_nums FROM (
	SELECT tb.cz_id,tbs.clothing_id,SUM(tbs.nums) AS nums FROM u_tmbox tb INNER JOIN dbo.u_tmboxsub tbs ON tbs.code=tb.id 
	WHERE tb.cz_id=@bill_id
	GROUP BY tb.cz_id,tbs.clothing_id)  box 
		FULL JOIN(
	SELECT m.id,ms.clothing_id,SUM(ms.nums) AS nums FROM dbo.u_make m INNER JOIN dbo.u_makesub ms ON m.id=ms.code 
	WHERE m.id=@bill_id 
	GROUP BY m.id,ms.clothing_id) mt ON box.cz_id=mt.id AND box.clothing_id=mt.clothing_id
WHERE ISNULL(box.nums,0) <> ISNULL(mt.nums,0) 
        AND EXISTS (SELECT 1 FROM  u_tmbox tb INNER JOIN dbo.u_tmboxsub tbs ON tbs.code=tb.id 
	WHERE tb.cz_id=@bill_id)";
            // Same mismatch check per clothing_id as CheckProduceJHDif, comparing box totals with
            // u_makesub totals under the u_make header with id bill_id; the column is named
            // indepot_nums but holds the make quantity, and no box detail means no rows.
            return db.Query(sql,
                new { bill_id = bill_id });
        }

        /// <summary>
        /// 做计划要货数量与选单数量核对数据源 
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="bill_id">单号</param>
        /// <returns>核对结果</returns>
        public object GetProduceZZDif(DbBase db, string bill_id)
        {
            // Full list of box against make quantities per clothing with codes, cy_nums being make
            // minus box (make 6, box 4 gives 2), sorted by style, color, size showorder and size
            // code.
            string sql = @"SELECT ci.clothingid,s.styleid,s.s_name AS style_name,c.colorid,c.colorname AS color_name,si.sizeid,ISNULL(box.nums,0) box_nums,ISNULL(mt.nums,0) nums ,
ISNULL(mt.nums,0) - ISNULL(box.nums,0) cy_nums
FROM (
	SELECT tb.cz_id,tbs.clothing_id,SUM(ISNULL(tbs.nums,0)) AS nums FROM u_tmbox tb INNER JOIN dbo.u_tmboxsub tbs ON tbs.code=tb.id 
	WHERE tb.cz_id=@bill_id
	GROUP BY tb.cz_id,tbs.clothing_id)  box 
		FULL JOIN(
	SELECT m.id,ms.clothing_id,SUM(ISNULL(ms.nums,0)) AS nums FROM dbo.u_make m INNER JOIN dbo.u_makesub ms ON m.id=ms.code 
	WHERE m.id=@bill_id  
	GROUP BY m.id,ms.clothing_id) mt ON box.cz_id=mt.id AND box.clothing_id=mt.clothing_id
LEFT JOIN dbo.u_indent idt ON ISNULL(box.cz_id,mt.id)=idt.id
LEFT JOIN dbo.b_clothing ci ON ISNULL(box.clothing_id, mt.clothing_id)=ci.id
LEFT JOIN dbo.b_style s ON ci.style_id=s.id
LEFT JOIN dbo.b_color c ON ci.color_id=c.id
LEFT JOIN dbo.b_size si ON ci.size_id=si.id
ORDER BY s.styleid,c.colorid,si.showorder,si.sizeid";
            // Declared as object, but carries the DataTable from QueryTable.
            return db.QueryTable(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 删除做计划明细数据
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="bill_id">单号</param>
        public Int32 DeleteProduceZZSub(DbBase db, string bill_id)
        {
            // Clears the make bill's detail rows.
            string sql = @"delete from dbo.u_makesub where code=@bill_id";
            return db.Execute(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 删除做计划款式数据
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="bill_id">单号</param>
        public Int32 DeleteProduceZZStyle(DbBase db, string bill_id)
        {
            // Clears the make bill's style rows.
            string sql = @"delete from dbo.u_makestyle where code=@bill_id";
            return db.Execute(sql, new { bill_id = bill_id });
        }

        /// <summary>
        ///  插入做计划款式数据源
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="bill_id">单号</param>
        public DbArray GetInsertProduceZZStyle(DbBase db, string bill_id)
        {
            // Per-style rows from the bill's boxes for u_makestyle, with summed nums, MAX prices
            // from u_tmboxsub, an empty boxid and precomputed totals (nums times each price).
            string sql = @"SELECT  box.cz_id AS code,'' AS boxid,box.style_id,box.nums,box.j_cost,box.j_price,box.x_price,box.discount,box.s_price,
 (nums*s_price) AS spsums,(nums*j_cost) AS jcsums,(nums*x_price) AS xpsums,(nums*j_price) AS jpsums
FROM
(
SELECT tb.cz_id,ci.style_id AS style_id,SUM(tbs.nums) AS nums,MAX(tbs.j_cost) AS j_cost,
MAX(tbs.j_price) AS j_price,MAX(tbs.x_price) AS x_price,MAX(tbs.discount) AS discount,
MAX(tbs.s_price) AS s_price
FROM dbo.u_tmbox tb
INNER JOIN dbo.u_tmboxsub tbs ON tb.id=tbs.code
LEFT JOIN dbo.b_clothing ci ON tbs.clothing_id=ci.id
WHERE tb.cz_id=@bill_id
GROUP BY tb.cz_id,ci.style_id
) box";
            // Returns rows only; insertion is done through InsertProduceZZStyle.
            return db.Query(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 做计划款式插入
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="data">插入数据</param>
        public Int32 InsertProduceZZStyle(DbBase db, object data)
        {
            // Inserts one row into u_makestyle.
            return db.Insert("dbo.u_makestyle", data);
        }

        /// <summary>
        /// 插入做计划明细数据源
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="bill_id">单号</param>
        /// <param name="style_id">款式ID</param>
        public DbArray GetInsertProduceZZSub(DbBase db, string bill_id, string style_id)
        {
            // Per-clothing rows of one style for u_makesub, summed over all boxes of the bill,
            // with style_code holding the style_id from b_clothing.
            string sql = @"SELECT  box.cz_id AS code,ci.style_id AS style_code,box.clothing_id,box.nums,box.j_cost,box.j_price,box.x_price,box.discount,box.s_price
FROM
(
SELECT tb.cz_id,tbs.clothing_id,SUM(tbs.nums) AS nums,MAX(tbs.j_cost) AS j_cost,
MAX(tbs.j_price) AS j_price,MAX(tbs.x_price) AS x_price,MAX(tbs.discount) AS discount,
MAX(tbs.s_price) AS s_price
FROM dbo.u_tmbox tb
INNER JOIN dbo.u_tmboxsub tbs ON tb.id=tbs.code
WHERE tb.cz_id=@bill_id
GROUP BY tb.cz_id,tbs.clothing_id
) box
INNER JOIN dbo.b_clothing ci ON box.clothing_id=ci.id
WHERE ci.style_id=@style_id ";
            // Binds both parameters by name.
            return db.Query(sql, new { bill_id = bill_id, style_id = style_id });
        }

        /// <summary>
        /// 做计划明细插入数据
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="data">数据</param>
        public Int32 InsertProduceZZSub(DbBase db, object data)
        {
            // Inserts one row into u_makesub.
            return db.Insert("dbo.u_makesub", data);
        }

        /// <summary>
        /// 编辑做计划主表数据
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="data">数据</param>
        /// <param name="where">条件</param>
        public Int32 EditProduceZZMain(DbBase db, object data, object where)
        {
            // Updates u_make rows matching where with data.
            return db.Update("dbo.u_make", data, where);
        }
        
        #endregion

        #region 重新拉生产排期

        /// <summary>
        /// 选单数量与计划数量核对
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="bill_id">单号</param>
        /// <returns>核对结果</returns>
        public DbArray CheckProduceCCDif(DbBase db, string bill_id)
        {
            //核对选单数量与计划数量是否一致（除了选单中的款式外，剩余款式要求计划数量为零）
            string sql = @"SELECT  box.cz_id,box.clothing_id,pskt.id,pskt.clothing_id,box.nums AS box_nums,pskt.nums AS indepot_nums FROM (
	SELECT tb.cz_id,tbs.clothing_id,SUM(tbs.nums) AS nums FROM u_tmbox tb INNER JOIN dbo.u_tmboxsub tbs ON tbs.code=tb.id 
	WHERE tb.cz_id=@bill_id
	GROUP BY tb.cz_id,tbs.clothing_id)  box 
		FULL JOIN(
	SELECT psk.id,psks.clothing_id,SUM(psks.nums) AS nums FROM dbo.u_plansked psk INNER JOIN dbo.u_planskedsub psks ON psk.id=psks.code 
	WHERE psk.id=@bill_id 
	GROUP BY psk.id,psks.clothing_id) pskt ON box.cz_id=pskt.id AND box.clothing_id=pskt.clothing_id
WHERE ISNULL(box.nums,0) <> ISNULL(pskt.nums,0) 
        AND EXISTS (SELECT 1 FROM  u_tmbox tb INNER JOIN dbo.u_tmboxsub tbs ON tbs.code=tb.id 
	WHERE tb.cz_id=@bill_id)";
            // Mismatch check per clothing_id between box totals and u_planskedsub totals under the
            // u_plansked header; a clothing with box 3 and no schedule row returns box_nums 3 and
            // indepot_nums null.
            return db.Query(sql,
                new { bill_id = bill_id });
        }

        /// <summary>
        /// 生产排期要货数量与选单数量核对数据源 
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="bill_id">单号</param>
        /// <returns>核对结果</returns>
        public object GetProduceCCDif(DbBase db, string bill_id)
        {
            // All clothing of the box and schedule sides with codes, cy_nums as schedule minus
            // box, including rows that match.
            string sql = @"SELECT ci.clothingid,s.styleid,s.s_name AS style_name,c.colorid,c.colorname AS color_name,si.sizeid,ISNULL(box.nums,0) box_nums,ISNULL(pskt.nums,0) nums ,
ISNULL(pskt.nums,0) - ISNULL(box.nums,0) cy_nums
FROM (
	SELECT tb.cz_id,tbs.clothing_id,SUM(ISNULL(tbs.nums,0)) AS nums FROM u_tmbox tb INNER JOIN dbo.u_tmboxsub tbs ON tbs.code=tb.id 
	WHERE tb.cz_id=@bill_id
	GROUP BY tb.cz_id,tbs.clothing_id)  box 
		FULL JOIN(
	SELECT psk.id,psks.clothing_id,SUM(ISNULL(psks.nums,0)) AS nums FROM dbo.u_plansked psk INNER JOIN dbo.u_planskedsub psks ON psk.id=psks.code 
	WHERE psk.id=@bill_id  
	GROUP BY psk.id,psks.clothing_id) pskt ON box.cz_id=pskt.id AND box.clothing_id=pskt.clothing_id
LEFT JOIN dbo.u_indent idt ON ISNULL(box.cz_id,pskt.id)=idt.id
LEFT JOIN dbo.b_clothing ci ON ISNULL(box.clothing_id, pskt.clothing_id)=ci.id
LEFT JOIN dbo.b_style s ON ci.style_id=s.id
LEFT JOIN dbo.b_color c ON ci.color_id=c.id
LEFT JOIN dbo.b_size si ON ci.size_id=si.id
ORDER BY s.styleid,c.colorid,si.showorder,si.sizeid";
            // Declared as object; the value is the DataTable from QueryTable.
            return db.QueryTable(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 删除生产排期明细数据
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="bill_id">单号</param>
        public Int32 DeleteProduceCCSub(DbBase db, string bill_id)
        {
            // Clears u_planskedsub for the bill.
            string sql = @"delete from dbo.u_planskedsub where code=@bill_id";
            return db.Execute(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 删除生产排期款式数据
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="bill_id">单号</param>
        public Int32 DeleteProduceCCStyle(DbBase db, string bill_id)
        {
            // Clears u_planskedstyle for the bill.
            string sql = @"delete from dbo.u_planskedstyle where code=@bill_id";
            return db.Execute(sql, new { bill_id = bill_id });
        }

        /// <summary>
        ///  插入生产排期款式数据源
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="bill_id">单号</param>
        public DbArray GetInsertProduceCCStyle(DbBase db, string bill_id)
        {
            // Per-style rows for u_planskedstyle with summed nums, MAX prices from the box detail,
            // empty boxid and precomputed totals.
            string sql = @"SELECT  box.cz_id AS code,'' AS boxid,box.style_id,box.nums,box.j_cost,box.j_price,box.x_price,box.discount,box.s_price,
 (nums*s_price) AS spsums,(nums*j_cost) AS jcsums,(nums*x_price) AS xpsums,(nums*j_price) AS jpsums
FROM
(
SELECT tb.cz_id,ci.style_id AS style_id,SUM(tbs.nums) AS nums,MAX(tbs.j_cost) AS j_cost,
MAX(tbs.j_price) AS j_price,MAX(tbs.x_price) AS x_price,MAX(tbs.discount) AS discount,
MAX(tbs.s_price) AS s_price
FROM dbo.u_tmbox tb
INNER JOIN dbo.u_tmboxsub tbs ON tb.id=tbs.code
LEFT JOIN dbo.b_clothing ci ON tbs.clothing_id=ci.id
WHERE tb.cz_id=@bill_id
GROUP BY tb.cz_id,ci.style_id
) box";
            // Returns the rows without writing.
            return db.Query(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 生产排期款式插入
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="data">插入数据</param>
        public Int32 InsertProduceCCStyle(DbBase db, object data)
        {
            // Inserts one row into u_planskedstyle.
            return db.Insert("dbo.u_planskedstyle", data);
        }

        /// <summary>
        /// 插入生产排期明细数据源
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="bill_id">单号</param>
        /// <param name="style_id">款式ID</param>
        public DbArray GetInsertProduceCCSub(DbBase db, string bill_id, string style_id)
        {
            // Per-clothing rows of one style for u_planskedsub, quantities summed across the
            // bill's boxes.
            string sql = @"SELECT  box.cz_id AS code,ci.style_id AS style_code,box.clothing_id,box.nums,box.j_cost,box.j_price,box.x_price,box.discount,box.s_price
FROM
(
SELECT tb.cz_id,tbs.clothing_id,SUM(tbs.nums) AS nums,MAX(tbs.j_cost) AS j_cost,
MAX(tbs.j_price) AS j_price,MAX(tbs.x_price) AS x_price,MAX(tbs.discount) AS discount,
MAX(tbs.s_price) AS s_price
FROM dbo.u_tmbox tb
INNER JOIN dbo.u_tmboxsub tbs ON tb.id=tbs.code
WHERE tb.cz_id=@bill_id
GROUP BY tb.cz_id,tbs.clothing_id
) box
INNER JOIN dbo.b_clothing ci ON box.clothing_id=ci.id
WHERE ci.style_id=@style_id ";
            // Binds bill_id and style_id by name.
            return db.Query(sql, new { bill_id = bill_id, style_id = style_id });
        }

        /// <summary>
        /// 生产排期明细插入数据
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="data">数据</param>
        public Int32 InsertProduceCCSub(DbBase db, object data)
        {
            // Inserts one row into u_planskedsub.
            return db.Insert("dbo.u_planskedsub", data);
        }

        /// <summary>
        /// 编辑生产排期主表数据
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="data">数据</param>
        /// <param name="where">条件</param>
        public Int32 EditProduceCCMain(DbBase db, object data, object where)
        {
            // Updates u_plansked rows matching where with data.
            return db.Update("dbo.u_plansked", data, where);
        }
        
        #endregion

        #region 重新拉单据--单头款式 下单部-订货通知

        /// <summary>
        /// 选单与订货通知单头款式数据核对
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="bill_id">单号</param>
        public DbArray CheckProduceDHTZDif(DbBase db, string bill_id)
        {
            //核对选单数量与计划数量是否一致（除了选单中的款式外，剩余款式要求计划数量为零）
            string sql = @"SELECT  box.cz_id,box.clothing_id,ippt.id,ippt.clothing_id,box.nums AS box_nums,ippt.nums AS indepot_nums FROM (
	SELECT tb.cz_id,tbs.clothing_id,SUM(tbs.nums) AS nums FROM u_tmbox tb INNER JOIN dbo.u_tmboxsub tbs ON tbs.code=tb.id 
	WHERE tb.cz_id=@bill_id
	GROUP BY tb.cz_id,tbs.clothing_id)  box 
		FULL JOIN(
	SELECT ipp.id,ipps.clothing_id,SUM(ipps.nums) AS nums FROM dbo.u_indepotplan ipp INNER JOIN dbo.u_indepotplansub ipps ON ipp.id=ipps.code 
	WHERE ipp.id=@bill_id 
	GROUP BY ipp.id,ipps.clothing_id) ippt ON box.cz_id=ippt.id AND box.clothing_id=ippt.clothing_id
WHERE ISNULL(box.nums,0) <> ISNULL(ippt.nums,0) 
        AND EXISTS (SELECT 1 FROM  u_tmbox tb INNER JOIN dbo.u_tmboxsub tbs ON tbs.code=tb.id 
	WHERE tb.cz_id=@bill_id)";
            // Mismatch check per clothing_id between box totals and u_indepotplansub totals under
            // the u_indepotplan header with id bill_id; a difference in either direction returns a
            // row.
            return db.Query(sql,
                new { bill_id = bill_id });
        }

        /// <summary>
        /// 获取数量不一致数据
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="bill_id">单号</param>
        public object GetProduceDHTZDif(DbBase db, string bill_id)
        {
            // All clothing with codes, box_nums, the in-depot plan quantity as nums and cy_nums as
            // plan minus box, sorted by style, color and size.
            string sql = @"SELECT ci.clothingid,s.styleid,s.s_name AS style_name,c.colorid,c.colorname AS color_name,si.sizeid,ISNULL(box.nums,0) box_nums,ISNULL(ippt.nums,0) nums ,
ISNULL(ippt.nums,0) - ISNULL(box.nums,0) cy_nums
FROM (
	SELECT tb.cz_id,tbs.clothing_id,SUM(ISNULL(tbs.nums,0)) AS nums FROM u_tmbox tb INNER JOIN dbo.u_tmboxsub tbs ON tbs.code=tb.id 
	WHERE tb.cz_id=@bill_id
	GROUP BY tb.cz_id,tbs.clothing_id)  box 
		FULL JOIN(
	SELECT ipp.id,ipps.clothing_id,SUM(ISNULL(ipps.nums,0)) AS nums FROM dbo.u_indepotplan ipp INNER JOIN dbo.u_indepotplansub ipps ON ipp.id=ipps.code 
	WHERE ipp.id=@bill_id  
	GROUP BY ipp.id,ipps.clothing_id) ippt ON box.cz_id=ippt.id AND box.clothing_id=ippt.clothing_id
LEFT JOIN dbo.u_indent idt ON ISNULL(box.cz_id,ippt.id)=idt.id
LEFT JOIN dbo.b_clothing ci ON ISNULL(box.clothing_id, ippt.clothing_id)=ci.id
LEFT JOIN dbo.b_style s ON ci.style_id=s.id
LEFT JOIN dbo.b_color c ON ci.color_id=c.id
LEFT JOIN dbo.b_size si ON ci.size_id=si.id
ORDER BY s.styleid,c.colorid,si.showorder,si.sizeid";
            // Declared as object; holds the DataTable from QueryTable.
            return db.QueryTable(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 删除订货通知单头明细表数据
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="bill_id">单号</param>
        public Int32 DeleteProduceDHTZSub(DbBase db, string bill_id)
        {
            // Clears u_indepotplansub for the bill.
            string sql = @"delete from dbo.u_indepotplansub where code=@bill_id";
            return db.Execute(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 删除订货通知单头款式表数据
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="bill_id">单号</param>
        public Int32 DeleteProduceDHTZStyle(DbBase db, string bill_id)
        {
            // Clears u_indepotplanstyle for the bill.
            string sql = @"delete from dbo.u_indepotplanstyle where code=@bill_id";
            return db.Execute(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 获取订货通知单头款式表数据
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="bill_id">单号</param>
        public DbArray GetInsertProduceDHTZStyle(DbBase db, string bill_id)
        {
            // Per-style rows for u_indepotplanstyle: summed nums, MAX prices and discount from the
            // box detail, empty boxid and totals per price.
            string sql = @"SELECT  box.cz_id AS code,'' AS boxid,box.style_id,box.nums,box.j_cost,box.j_price,box.x_price,box.discount,box.s_price,
 (nums*s_price) AS spsums,(nums*j_cost) AS jcsums,(nums*x_price) AS xpsums,(nums*j_price) AS jpsums
FROM
(
SELECT tb.cz_id,ci.style_id AS style_id,SUM(tbs.nums) AS nums,MAX(tbs.j_cost) AS j_cost,
MAX(tbs.j_price) AS j_price,MAX(tbs.x_price) AS x_price,MAX(tbs.discount) AS discount,
MAX(tbs.s_price) AS s_price
FROM dbo.u_tmbox tb
INNER JOIN dbo.u_tmboxsub tbs ON tb.id=tbs.code
LEFT JOIN dbo.b_clothing ci ON tbs.clothing_id=ci.id
WHERE tb.cz_id=@bill_id
GROUP BY tb.cz_id,ci.style_id
) box";
            // Returns the rows without writing.
            return db.Query(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 插款式数据到订货通知单头款式表
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="data">款式数据</param>
        public Int32 InsertProduceDHTZStyle(DbBase db, object data)
        {
            // Inserts one row into u_indepotplanstyle.
            return db.Insert("dbo.u_indepotplanstyle", data);
        }

        /// <summary>
        /// 获取订货通知单头明细表数据
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="bill_id">单号</param>
        /// <param name="style_id">款式ID</param>
        public DbArray GetInsertProduceDHTZSub(DbBase db, string bill_id, string style_id)
        {
            // Per-clothing rows of one style for u_indepotplansub, each clothing's quantity summed
            // over all boxes of the bill.
            string sql = @"SELECT  box.cz_id AS code,ci.style_id AS style_code,box.clothing_id,box.nums,box.j_cost,box.j_price,box.x_price,box.discount,box.s_price
FROM
(
SELECT tb.cz_id,tbs.clothing_id,SUM(tbs.nums) AS nums,MAX(tbs.j_cost) AS j_cost,
MAX(tbs.j_price) AS j_price,MAX(tbs.x_price) AS x_price,MAX(tbs.discount) AS discount,
MAX(tbs.s_price) AS s_price
FROM dbo.u_tmbox tb
INNER JOIN dbo.u_tmboxsub tbs ON tb.id=tbs.code
WHERE tb.cz_id=@bill_id
GROUP BY tb.cz_id,tbs.clothing_id
) box
INNER JOIN dbo.b_clothing ci ON box.clothing_id=ci.id
WHERE ci.style_id=@style_id ";
            // Binds both ids by name.
            return db.Query(sql, new { bill_id = bill_id, style_id = style_id });
        }

        /// <summary>
        /// 将数据插入到订货通知单头明细表中
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="data">插入数据</param>
        public Int32 InsertProduceDHTZSub(DbBase db, object data)
        {
            // Inserts one row into u_indepotplansub.
            return db.Insert("dbo.u_indepotplansub", data);
        }

        /// <summary>
        /// 编辑订货通知单头主表
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="data">编辑数据</param>
        /// <param name="where">条件</param>
        public Int32 EditProduceDHTZMain(DbBase db, object data, object where)
        {
            // Updates u_indepotplan rows matching where with data.
            return db.Update("dbo.u_indepotplan", data, where);
        }
        
        #endregion

        #region 重新拉单据--单头明细 下单部-订货通知

        /// <summary>
        /// 选单与订货通知单头明细数据核对
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="bill_id">单号</param>
        /// <returns>核对结果</returns>
        public DbArray CheckProduceRKDif(DbBase db, string bill_id)
        {
            //核对选单数量与计划数量是否一致（除了选单中的款式外，剩余款式要求计划数量为零）
            string sql = @"SELECT  box.cz_id,box.clothing_id,ipt.id,ipt.clothing_id,box.nums AS box_nums,ipt.nums AS indepot_nums FROM (
	SELECT tb.cz_id,tbs.clothing_id,SUM(tbs.nums) AS nums FROM u_tmbox tb INNER JOIN dbo.u_tmboxsub tbs ON tbs.code=tb.id 
	WHERE tb.cz_id=@bill_id
	GROUP BY tb.cz_id,tbs.clothing_id)  box 
		FULL JOIN(
	SELECT ip.id,ips.clothing_id,SUM(ips.nums) AS nums FROM dbo.u_indepot ip INNER JOIN dbo.u_indepotsub ips ON ip.id=ips.code 
	WHERE ip.id=@bill_id 
	GROUP BY ip.id,ips.clothing_id) ipt ON box.cz_id=ipt.id AND box.clothing_id=ipt.clothing_id
WHERE ISNULL(box.nums,0) <> ISNULL(ipt.nums,0) 
        AND EXISTS (SELECT 1 FROM  u_tmbox tb INNER JOIN dbo.u_tmboxsub tbs ON tbs.code=tb.id 
	WHERE tb.cz_id=@bill_id)";
            // Mismatch check per clothing_id between box totals and u_indepotsub totals under the
            // u_indepot header with id bill_id.
            return db.Query(sql,
                new { bill_id = bill_id });
        }

        /// <summary>
        /// 订货通知单头明细表与选单数量核对数据
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="bill_id">单号</param>
        /// <returns>核对结果</returns>
        public object GetProduceRKDif(DbBase db, string bill_id)
        {
            // Full list of box against in-depot quantities per clothing with codes; cy_nums is
            // in-depot minus box.
            string sql = @"SELECT ci.clothingid,s.styleid,s.s_name AS style_name,c.colorid,c.colorname AS color_name,si.sizeid,ISNULL(box.nums,0) box_nums,ISNULL(ipt.nums,0) nums ,
ISNULL(ipt.nums,0) - ISNULL(box.nums,0) cy_nums
FROM (
	SELECT tb.cz_id,tbs.clothing_id,SUM(ISNULL(tbs.nums,0)) AS nums FROM u_tmbox tb INNER JOIN dbo.u_tmboxsub tbs ON tbs.code=tb.id 
	WHERE tb.cz_id=@bill_id
	GROUP BY tb.cz_id,tbs.clothing_id)  box 
		FULL JOIN(
	SELECT ip.id,ips.clothing_id,SUM(ISNULL(ips.nums,0)) AS nums FROM dbo.u_indepot ip INNER JOIN dbo.u_indepotsub ips ON ip.id=ips.code 
	WHERE ip.id=@bill_id  
	GROUP BY ip.id,ips.clothing_id) ipt ON box.cz_id=ipt.id AND box.clothing_id=ipt.clothing_id
LEFT JOIN dbo.u_indent idt ON ISNULL(box.cz_id,ipt.id)=idt.id
LEFT JOIN dbo.b_clothing ci ON ISNULL(box.clothing_id, ipt.clothing_id)=ci.id
LEFT JOIN dbo.b_style s ON ci.style_id=s.id
LEFT JOIN dbo.b_color c ON ci.color_id=c.id
LEFT JOIN dbo.b_size si ON ci.size_id=si.id
ORDER BY s.styleid,c.colorid,si.showorder,si.sizeid";
            // Declared as object; holds the DataTable from QueryTable.
            return db.QueryTable(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 删除订货通知单头明细表数据
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="bill_id">单号</param>
        public Int32 DeleteProduceRKSub(DbBase db, string bill_id)
        {
            // Clears u_indepotsub for the bill.
            string sql = @"delete from dbo.u_indepotsub where code=@bill_id";
            return db.Execute(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 删除订货通知单头款式表数据
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="bill_id">单号</param>
        public Int32 DeleteProduceRKStyle(DbBase db, string bill_id)
        {
            // Clears u_indepotstyle for the bill.
            string sql = @"delete from dbo.u_indepotstyle where code=@bill_id";
            return db.Execute(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 获取订货通知单头款式表数据
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="bill_id">单号</param>
        /// <returns>数据源</returns>
        public DbArray GetInsertProduceRKStyle(DbBase db, string bill_id)
        {
            // Per-style rows for u_indepotstyle with summed nums, MAX prices from the box detail,
            // empty boxid and totals per price.
            string sql = @"SELECT  box.cz_id AS code,'' AS boxid,box.style_id,box.nums,box.j_cost,box.j_price,box.x_price,box.discount,box.s_price,
 (nums*s_price) AS spsums,(nums*j_cost) AS jcsums,(nums*x_price) AS xpsums,(nums*j_price) AS jpsums
FROM
(
SELECT tb.cz_id,ci.style_id AS style_id,SUM(tbs.nums) AS nums,MAX(tbs.j_cost) AS j_cost,
MAX(tbs.j_price) AS j_price,MAX(tbs.x_price) AS x_price,MAX(tbs.discount) AS discount,
MAX(tbs.s_price) AS s_price
FROM dbo.u_tmbox tb
INNER JOIN dbo.u_tmboxsub tbs ON tb.id=tbs.code
LEFT JOIN dbo.b_clothing ci ON tbs.clothing_id=ci.id
WHERE tb.cz_id=@bill_id
GROUP BY tb.cz_id,ci.style_id
) box";
            // Returns the rows without writing.
            return db.Query(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 插款式数据到订货通知单头款式表
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="data">插入数据</param>
        public Int32 InsertProduceRKStyle(DbBase db, object data)
        {
            // Inserts one row into u_indepotstyle.
            return db.Insert("dbo.u_indepotstyle", data);
        }

        /// <summary>
        /// 获取订货通知单头明细表数据
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="bill_id">单号</param>
        /// <param name="style_id">款式ID</param>
        /// <returns>数据源</returns>
        public DbArray GetInsertProduceRKSub(DbBase db, string bill_id, string style_id)
        {
            // Per-clothing rows of one style for u_indepotsub, summed across the bill's boxes.
            string sql = @"SELECT  box.cz_id AS code,ci.style_id AS style_code,box.clothing_id,box.nums,box.j_cost,box.j_price,box.x_price,box.discount,box.s_price
FROM
(
SELECT tb.cz_id,tbs.clothing_id,SUM(tbs.nums) AS nums,MAX(tbs.j_cost) AS j_cost,
MAX(tbs.j_price) AS j_price,MAX(tbs.x_price) AS x_price,MAX(tbs.discount) AS discount,
MAX(tbs.s_price) AS s_price
FROM dbo.u_tmbox tb
INNER JOIN dbo.u_tmboxsub tbs ON tb.id=tbs.code
WHERE tb.cz_id=@bill_id
GROUP BY tb.cz_id,tbs.clothing_id
) box
INNER JOIN dbo.b_clothing ci ON box.clothing_id=ci.id
WHERE ci.style_id=@style_id ";
            // Binds both ids by name.
            return db.Query(sql, new { bill_id = bill_id, style_id = style_id });
        }

        /// <summary>
        /// 将数据插入到订货通知单头明细表中
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="data">数据</param>
        public Int32 InsertProduceRKSub(DbBase db, object data)
        {
            // Inserts one row into u_indepotsub.
            return db.Insert("dbo.u_indepotsub", data);
        }

        /// <summary>
        /// 编辑订货通知单头主表
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="data">编辑数据</param>
        /// <param name="where">条件</param>
        public Int32 EditProduceRKMain(DbBase db, object data, object where)
        {
            // Updates u_indepot rows matching where with data.
            return db.Update("dbo.u_indepot", data, where);
        }
        
        #endregion

        #region 重新拉单据--单头明细 出货计划-贸易部出货计划

        /// <summary>
        /// 选单与贸易部出货计划数据核对
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="bill_id">单号</param>
        /// <returns>核对结果</returns>
        public DbArray CheckProduceTCTZDif(DbBase db, string bill_id)
        {
            //核对选单数量与计划数量是否一致（除了选单中的款式外，剩余款式要求计划数量为零）
            string sql = @"SELECT  box.cz_id,box.clothing_id,odpt.id,odpt.clothing_id,box.nums AS box_nums,odpt.nums AS indepot_nums FROM (
	SELECT tb.cz_id,tbs.clothing_id,SUM(tbs.nums) AS nums FROM u_tmbox tb INNER JOIN dbo.u_tmboxsub tbs ON tbs.code=tb.id 
	WHERE tb.cz_id=@bill_id
	GROUP BY tb.cz_id,tbs.clothing_id)  box 
		FULL JOIN(
	SELECT odp.id,odps.clothing_id,SUM(odps.nums) AS nums FROM dbo.u_outdepotplan odp INNER JOIN dbo.u_outdepotplansub odps ON odp.id=odps.code 
	WHERE odp.id=@bill_id 
	GROUP BY odp.id,odps.clothing_id) odpt ON box.cz_id=odpt.id AND box.clothing_id=odpt.clothing_id
WHERE ISNULL(box.nums,0) <> ISNULL(odpt.nums,0) 
        AND EXISTS (SELECT 1 FROM  u_tmbox tb INNER JOIN dbo.u_tmboxsub tbs ON tbs.code=tb.id 
	WHERE tb.cz_id=@bill_id)";
            // Mismatch check per clothing_id between box totals and u_outdepotplansub totals under
            // the u_outdepotplan header with id bill_id.
            return db.Query(sql,
                new { bill_id = bill_id });
        }

        /// <summary>
        /// 贸易部出货计划与选单数量核对数据
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="bill_id">单号</param>
        /// <returns>核对结果</returns>
        public object GetProduceTCTZDif(DbBase db, string bill_id)
        {
            // Full list of box against out-depot plan quantities with codes; cy_nums is plan minus
            // box.
            string sql = @"SELECT ci.clothingid,s.styleid,s.s_name AS style_name,c.colorid,c.colorname AS color_name,si.sizeid,ISNULL(box.nums,0) box_nums,ISNULL(odpt.nums,0) nums ,
ISNULL(odpt.nums,0) - ISNULL(box.nums,0) cy_nums
FROM (
	SELECT tb.cz_id,tbs.clothing_id,SUM(ISNULL(tbs.nums,0)) AS nums FROM u_tmbox tb INNER JOIN dbo.u_tmboxsub tbs ON tbs.code=tb.id 
	WHERE tb.cz_id=@bill_id
	GROUP BY tb.cz_id,tbs.clothing_id)  box 
		FULL JOIN(
	SELECT odp.id,odps.clothing_id,SUM(ISNULL(odps.nums,0)) AS nums FROM dbo.u_outdepotplan odp INNER JOIN dbo.u_outdepotplansub odps ON odp.id=odps.code 
	WHERE odp.id=@bill_id  
	GROUP BY odp.id,odps.clothing_id) odpt ON box.cz_id=odpt.id AND box.clothing_id=odpt.clothing_id
LEFT JOIN dbo.u_indent idt ON ISNULL(box.cz_id,odpt.id)=idt.id
LEFT JOIN dbo.b_clothing ci ON ISNULL(box.clothing_id, odpt.clothing_id)=ci.id
LEFT JOIN dbo.b_style s ON ci.style_id=s.id
LEFT JOIN dbo.b_color c ON ci.color_id=c.id
LEFT JOIN dbo.b_size si ON ci.size_id=si.id
ORDER BY s.styleid,c.colorid,si.showorder,si.sizeid";
            // Declared as object; holds the DataTable from QueryTable.
            return db.QueryTable(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 删除贸易部出货计划明细表数据
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="bill_id">单号</param>
        public Int32 DeleteProduceTCTZSub(DbBase db, string bill_id)
        {
            // Clears u_outdepotplansub for the bill.
            string sql = @"delete from dbo.u_outdepotplansub where code=@bill_id";
            return db.Execute(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 删除贸易部出货计划款式表数据
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="bill_id">单号</param>
        public Int32 DeleteProduceTCTZStyle(DbBase db, string bill_id)
        {
            // Clears u_outdepotplanstyle for the bill.
            string sql = @"delete from dbo.u_outdepotplanstyle where code=@bill_id";
            return db.Execute(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 获取贸易部出货计划款式表数据
        /// </summary>
        /// <param name="db">数据访问对象</param>
        /// <param name="bill_id">单号</param>
        /// <returns>数据源</returns>
        public DbArray GetInsertProduceTCTZStyle(DbBase db, string bill_id)
        {
            // Per-style rows for u_outdepotplanstyle with summed nums, MAX prices from the box
            // detail, empty boxid and totals per price.
            string sql = @"SELECT  box.cz_id AS code,'' AS boxid,box.style_id,box.nums,box.j_cost,box.j_price,box.x_price,box.discount,box.s_price,
 (nums*s_price) AS spsums,(nums*j_cost) AS jcsums,(nums*x_price) AS xpsums,(nums*j_price) AS jpsums
FROM
(
SELECT tb.cz_id,ci.style_id AS style_id,SUM(tbs.nums) AS nums,MAX(tbs.j_cost) AS j_cost,
MAX(tbs.j_price) AS j_price,MAX(tbs.x_price) AS x_price,MAX(tbs.discount) AS discount,
MAX(tbs.s_price) AS s_price
FROM dbo.u_tmbox tb
INNER JOIN dbo.u_tmboxsub tbs ON tb.id=tbs.code
LEFT JOIN dbo.b_clothing ci ON tbs.clothing_id=ci.id
WHERE tb.cz_id=@bill_id
GROUP BY tb.cz_id,ci.style_id
) box";
            // Returns the rows without writing.
            return db.Query(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 插款式数据到贸易部出货计划款式表
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="data">插入数据</param>
        public Int32 InsertProduceTCTZStyle(DbBase db, object data)
        {
            // Inserts one row into u_outdepotplanstyle.
            return db.Insert("dbo.u_outdepotplanstyle", data);
        }

        /// <summary>
        /// 获取贸易部出货计划明细表数据
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="bill_id">单号</param>
        /// <param name="style_id">款式ID</param>
        /// <returns>数据源</returns>
        public DbArray GetInsertProduceTCTZSub(DbBase db, string bill_id, string style_id)
        {
            // Per-clothing rows of one style for u_outdepotplansub, summed across the bill's
            // boxes.
            string sql = @"SELECT  box.cz_id AS code,ci.style_id AS style_code,box.clothing_id,box.nums,box.j_cost,box.j_price,box.x_price,box.discount,box.s_price
FROM
(
SELECT tb.cz_id,tbs.clothing_id,SUM(tbs.nums) AS nums,MAX(tbs.j_cost) AS j_cost,
MAX(tbs.j_price) AS j_price,MAX(tbs.x_price) AS x_price,MAX(tbs.discount) AS discount,
MAX(tbs.s_price) AS s_price
FROM dbo.u_tmbox tb
INNER JOIN dbo.u_tmboxsub tbs ON tb.id=tbs.code
WHERE tb.cz_id=@bill_id
GROUP BY tb.cz_id,tbs.clothing_id
) box
INNER JOIN dbo.b_clothing ci ON box.clothing_id=ci.id
WHERE ci.style_id=@style_id ";
            // Binds both ids by name.
            return db.Query(sql, new { bill_id = bill_id, style_id = style_id });
        }

        /// <summary>
        /// 将数据插入到贸易部出货计划明细表中
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="data">插入数据</param>
        public Int32 InsertProduceTCTZSub(DbBase db, object data)
        {
            // Inserts one row into u_outdepotplansub.
            return db.Insert("dbo.u_outdepotplansub", data);
        }

        /// <summary>
        /// 编辑贸易部出货计划主表
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="data">编辑数据</param>
        /// <param name="where">条件</param>
        public Int32 EditProduceTCTZMain(DbBase db, object data, object where)
        {
            // Updates u_outdepotplan rows matching where with data.
            return db.Update("dbo.u_outdepotplan", data, where);
        }
        
        #endregion

        #region 重新拉单据--单头明细 出货订单-贸易部出货订单

        /// <summary>
        /// 选单与贸易部出货订单数据核对
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="bill_id">单号</param>
        public DbArray CheckProduceTCDif(DbBase db, string bill_id)
        {
            //核对选单数量与计划数量是否一致（除了选单中的款式外，剩余款式要求计划数量为零）
            string sql = @"SELECT  box.cz_id,box.clothing_id,odt.id,odt.clothing_id,box.nums AS box_nums,odt.nums AS indepot_nums FROM (
	SELECT tb.cz_id,tbs.clothing_id,SUM(tbs.nums) AS nums FROM u_tmbox tb INNER JOIN dbo.u_tmboxsub tbs ON tbs.code=tb.id 
	WHERE tb.cz_id=@bill_id
	GROUP BY tb.cz_id,tbs.clothing_id)  box 
		FULL JOIN(
	SELECT od.id,ods.clothing_id,SUM(ods.nums) AS nums FROM dbo.u_outdepot od INNER JOIN dbo.u_outdepotsub ods ON od.id=ods.code 
	WHERE od.id=@bill_id 
	GROUP BY od.id,ods.clothing_id) odt ON box.cz_id=odt.id AND box.clothing_id=odt.clothing_id
WHERE ISNULL(box.nums,0) <> ISNULL(odt.nums,0) 
        AND EXISTS (SELECT 1 FROM  u_tmbox tb INNER JOIN dbo.u_tmboxsub tbs ON tbs.code=tb.id 
	WHERE tb.cz_id=@bill_id)";
            // Mismatch check per clothing_id between box totals and u_outdepotsub totals under the
            // u_outdepot header with id bill_id.
            return db.Query(sql,
                new { bill_id = bill_id });
        }

        /// <summary>
        /// 贸易部出货订单与选单数量核对数据
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="bill_id">单号</param>
        public object GetProduceTCDif(DbBase db, string bill_id)
        {
            // Full list of box against out-depot quantities with codes; cy_nums is out-depot minus
            // box.
            string sql = @"SELECT ci.clothingid,s.styleid,s.s_name AS style_name,c.colorid,c.colorname AS color_name,si.sizeid,ISNULL(box.nums,0) box_nums,ISNULL(odt.nums,0) nums ,
ISNULL(odt.nums,0) - ISNULL(box.nums,0) cy_nums
FROM (
	SELECT tb.cz_id,tbs.clothing_id,SUM(ISNULL(tbs.nums,0)) AS nums FROM u_tmbox tb INNER JOIN dbo.u_tmboxsub tbs ON tbs.code=tb.id 
	WHERE tb.cz_id=@bill_id
	GROUP BY tb.cz_id,tbs.clothing_id)  box 
		FULL JOIN(
	SELECT od.id,ods.clothing_id,SUM(ISNULL(ods.nums,0)) AS nums FROM dbo.u_outdepot od INNER JOIN dbo.u_outdepotsub ods ON od.id=ods.code 
	WHERE od.id=@bill_id  
	GROUP BY od.id,ods.clothing_id) odt ON box.cz_id=odt.id AND box.clothing_id=odt.clothing_id
LEFT JOIN dbo.u_indent idt ON ISNULL(box.cz_id,odt.id)=idt.id
LEFT JOIN dbo.b_clothing ci ON ISNULL(box.clothing_id, odt.clothing_id)=ci.id
LEFT JOIN dbo.b_style s ON ci.style_id=s.id
LEFT JOIN dbo.b_color c ON ci.color_id=c.id
LEFT JOIN dbo.b_size si ON ci.size_id=si.id
ORDER BY s.styleid,c.colorid,si.showorder,si.sizeid";
            // Declared as object; holds the DataTable from QueryTable.
            return db.QueryTable(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 删除贸易部出货订单明细表数据源
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="bill_id">单号</param>
        public Int32 DeleteProduceTCSub(DbBase db, string bill_id)
        {
            // Clears u_outdepotsub for the bill.
            string sql = @"delete from dbo.u_outdepotsub where code=@bill_id";
            return db.Execute(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 删除贸易部出货订单款式表数据
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="bill_id">单号</param>
        public Int32 DeleteProduceTCStyle(DbBase db, string bill_id)
        {
            // Clears u_outdepotstyle for the bill.
            string sql = @"delete from dbo.u_outdepotstyle where code=@bill_id";
            return db.Execute(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 获取贸易部出货订单款式表数据源
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="bill_id">单号</param>
        public DbArray GetInsertProduceTCStyle(DbBase db, string bill_id)
        {
            // Per-style rows for u_outdepotstyle with summed nums, MAX prices from the box detail,
            // empty boxid and totals per price.
            string sql = @"SELECT  box.cz_id AS code,'' AS boxid,box.style_id,box.nums,box.j_cost,box.j_price,box.x_price,box.discount,box.s_price,
 (nums*s_price) AS spsums,(nums*j_cost) AS jcsums,(nums*x_price) AS xpsums,(nums*j_price) AS jpsums
FROM
(
SELECT tb.cz_id,ci.style_id AS style_id,SUM(tbs.nums) AS nums,MAX(tbs.j_cost) AS j_cost,
MAX(tbs.j_price) AS j_price,MAX(tbs.x_price) AS x_price,MAX(tbs.discount) AS discount,
MAX(tbs.s_price) AS s_price
FROM dbo.u_tmbox tb
INNER JOIN dbo.u_tmboxsub tbs ON tb.id=tbs.code
LEFT JOIN dbo.b_clothing ci ON tbs.clothing_id=ci.id
WHERE tb.cz_id=@bill_id
GROUP BY tb.cz_id,ci.style_id
) box";
            // Returns the rows without writing.
            return db.Query(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 将款式插入到贸易部出货订单款式表
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="data">插入数据</param>
        public Int32 InsertProduceTCStyle(DbBase db, object data)
        {
            // Inserts one row into u_outdepotstyle.
            return db.Insert("dbo.u_outdepotstyle", data);
        }

        /// <summary>
        /// 获取贸易部出货订单明细表
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="bill_id">单号</param>
        /// <param name="style_id">款式ID</param>
        public DbArray GetInsertProduceTCSub(DbBase db, string bill_id, string style_id)
        {
            // Per-clothing rows of one style for u_outdepotsub, summed across the bill's boxes.
            string sql = @"SELECT  box.cz_id AS code,ci.style_id AS style_code,box.clothing_id,box.nums,box.j_cost,box.j_price,box.x_price,box.discount,box.s_price
FROM
(
SELECT tb.cz_id,tbs.clothing_id,SUM(tbs.nums) AS nums,MAX(tbs.j_cost) AS j_cost,
MAX(tbs.j_price) AS j_price,MAX(tbs.x_price) AS x_price,MAX(tbs.discount) AS discount,
MAX(tbs.s_price) AS s_price
FROM dbo.u_tmbox tb
INNER JOIN dbo.u_tmboxsub tbs ON tb.id=tbs.code
WHERE tb.cz_id=@bill_id
GROUP BY tb.cz_id,tbs.clothing_id
) box
INNER JOIN dbo.b_clothing ci ON box.clothing_id=ci.id
WHERE ci.style_id=@style_id ";
            // Binds both ids by name.
            return db.Query(sql, new { bill_id = bill_id, style_id = style_id });
        }

        /// <summary>
        /// 将明细数据插入到贸易部出货订单明细表中
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="data">插入数据</param>
        public Int32 InsertProduceTCSub(DbBase db, object data)
        {
            // Inserts one row into u_outdepotsub.
            return db.Insert("dbo.u_outdepotsub", data);
        }

        /// <summary>
        /// 编辑贸易部出货订单主表数据
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="data">编辑数据</param>
        /// <param name="where">条件</param>
        public Int32 EditProduceTCMain(DbBase db, object data, object where)
        {
            // Updates u_outdepot rows matching where with data.
            return db.Update("dbo.u_outdepot", data, where);
        }
        
        #endregion

        #region 重新拉单据--生产订货通知-订货通知

        /// <summary>
        /// 选单订货通知单头明细表比较数据源
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="bill_id">单号</param>
        public DbArray CheckProduceDHTZRefSCZZDif(DbBase db, string bill_id)
        {
            // Checks the u_indepotplan bill against the u_make bill named by its cz_id. breft
            // lists that make's detail rows per clothing; reft pairs wsh_nums, this bill's
            // quantity per clothing read only when its byref is 1, with ysh_nums, the quantity of
            // that clothing over every u_indepotplan sharing this cz_id with states 1. A row comes
            // back when wsh plus ysh exceeds the make quantity: make 100, ysh 70 and wsh 40 give
            // ref_nums 110 and cy_nums 10. When byref is not 1 the bill side is empty, so positive
            // make quantities never pass the filter.
            string sql = @"SELECT reft.cz_id,reft.clothing_id,reft.wsh_nums,reft.ysh_nums,reft.wsh_nums+reft.ysh_nums AS ref_nums,breft.nums AS bref_nums,
                                    reft.wsh_nums+reft.ysh_nums-ISNULL(breft.nums,0) AS cy_nums FROM (
            SELECT m.id,msub.clothing_id,msub.nums FROM dbo.u_make m INNER JOIN dbo.u_makesub msub ON m.id=msub.code 
            INNER JOIN dbo.u_indepotplan ipp ON ipp.cz_id=m.id
                WHERE ipp.id=@bill_id  )breft FULL JOIN(
SELECT qwsh.cz_id,qwsh.clothing_id,qwsh.nums AS wsh_nums,ISNULL(qysh.nums,0) AS ysh_nums FROM (
    SELECT ipp.cz_id,ippsub.clothing_id,SUM(ISNULL(ippsub.nums,0)) AS nums FROM dbo.u_indepotplan ipp INNER JOIN dbo.u_indepotplansub ippsub ON ipp.id=ippsub.code 
    WHERE ipp.id=@bill_id AND ipp.byref=1  
    GROUP BY ipp.cz_id,ippsub.clothing_id) qwsh LEFT JOIN
    (
    SELECT ipp.cz_id,ippsub.clothing_id,SUM(ISNULL(ippsub.nums,0)) AS nums FROM dbo.u_indepotplan ipp INNER JOIN dbo.u_indepotplansub ippsub ON ipp.id=ippsub.code 
    INNER JOIN (SELECT * FROM dbo.u_indepotplan ipp WHERE ipp.id=@bill_id) qr ON ipp.cz_id=qr.cz_id 
    WHERE ipp.states=1 GROUP BY ipp.cz_id,ippsub.clothing_id) qysh ON qwsh.cz_id=qysh.cz_id AND qysh.clothing_id=qwsh.clothing_id) reft 
    ON reft.cz_id=breft.id AND reft.clothing_id=breft.clothing_id 
WHERE ISNULL(reft.wsh_nums,0) + ISNULL(reft.ysh_nums,0) > ISNULL(breft.nums,0)";
            // Binds only bill_id; the make bill is reached through the in-depot plan's cz_id.
            return db.Query(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 获取订货通知单头明细表比较数据源
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="bill_id">单号</param>
        public DbArray GetProduceDHTZRefSCZZDif(DbBase db, string bill_id)
        {
            // Lists the clothing whose quantities exceed the make, with codes: bd_nums is this
            // bill's quantity, bdref_nums what the make leaves after the states-1 bills (make
            // minus ysh), and cy_nums the excess, bd_nums minus bdref_nums. With make 100, ysh 70
            // and wsh 40, bdref_nums is 30 and cy_nums 10. This query reads the bill's rows
            // whatever its byref, and sorts by style, color, size showorder and size code.
            string sql = @"SELECT ci.clothingid,s.styleid,s.s_name AS style_name,c.colorid,c.colorname AS color_name,si.sizeid,reft.wsh_nums AS bd_nums,ISNULL(breft.nums,0)- reft.ysh_nums AS bdref_nums,
                                    reft.wsh_nums-(ISNULL(breft.nums,0)-reft.ysh_nums) AS cy_nums FROM (
            SELECT m.id,msub.clothing_id,msub.nums FROM dbo.u_make m INNER JOIN dbo.u_makesub msub ON m.id=msub.code 
            INNER JOIN dbo.u_indepotplan ipp ON ipp.cz_id=m.id
                WHERE ipp.id=@bill_id  )breft FULL JOIN(
SELECT qwsh.cz_id,qwsh.clothing_id,qwsh.nums AS wsh_nums,ISNULL(qysh.nums,0) AS ysh_nums FROM (
    SELECT ipp.cz_id,ippsub.clothing_id,SUM(ISNULL(ippsub.nums,0)) AS nums FROM dbo.u_indepotplan ipp INNER JOIN dbo.u_indepotplansub ippsub ON ipp.id=ippsub.code 
    WHERE ipp.id=@bill_id   
    GROUP BY ipp.cz_id,ippsub.clothing_id) qwsh LEFT JOIN
    (
    SELECT ipp.cz_id,ippsub.clothing_id,SUM(ISNULL(ippsub.nums,0)) AS nums FROM dbo.u_indepotplan ipp INNER JOIN dbo.u_indepotplansub ippsub ON ipp.id=ippsub.code 
    INNER JOIN (SELECT * FROM dbo.u_indepotplan ipp WHERE ipp.id=@bill_id) qr ON ipp.cz_id=qr.cz_id 
    WHERE ipp.states=1 GROUP BY ipp.cz_id,ippsub.clothing_id) qysh ON qwsh.cz_id=qysh.cz_id AND qysh.clothing_id=qwsh.clothing_id) reft 
    ON reft.cz_id=breft.id AND reft.clothing_id=breft.clothing_id LEFT JOIN dbo.b_clothing ci ON ISNULL(reft.clothing_id,breft.clothing_id)=ci.id
    LEFT JOIN dbo.b_style s ON ci.style_id=s.id LEFT JOIN dbo.b_color c ON ci.color_id=c.id LEFT JOIN dbo.b_size si ON ci.size_id=si.id 
WHERE ISNULL(reft.wsh_nums,0) + ISNULL(reft.ysh_nums,0) > ISNULL(breft.nums,0)
    ORDER BY s.styleid,c.colorid,si.showorder,si.sizeid";
            // Returns a DbArray, where the difference lists of the earlier regions return a
            // DataTable.
            return db.Query(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 获取数据比较后订货通知单头款式表
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="bill_id">单号</param>
        public DbArray GetInsertProduceDHTZRefSCZZStyle(DbBase db, string bill_id)
        {
            // One row per style with the quantity capped at what the make leaves: the CASE gives
            // make minus ysh when wsh exceeds it, otherwise wsh, so wsh 40 against 100-70 yields
            // 30 and wsh 20 yields 20. breft sums the make per style only over clothing that also
            // appear in this bill's detail, reft takes prices and comment from this bill's own
            // style rows, and the INNER JOIN drops styles missing on either side. Each total
            // repeats the CASE times one price.
            string sql = @"SELECT reft.style_id,reft.j_cost,reft.j_price,reft.x_price,reft.discount,reft.s_price,reft.comment,
            CASE WHEN reft.wsh_nums-(ISNULL(breft.nums,0)-reft.ysh_nums)>0 THEN (ISNULL(breft.nums,0)-reft.ysh_nums) ELSE reft.wsh_nums END AS nums,
            (CASE WHEN reft.wsh_nums-(ISNULL(breft.nums,0)-reft.ysh_nums)>0 THEN (ISNULL(breft.nums,0)-reft.ysh_nums) ELSE reft.wsh_nums END)*s_price AS spsums,
            (CASE WHEN reft.wsh_nums-(ISNULL(breft.nums,0)-reft.ysh_nums)>0 THEN (ISNULL(breft.nums,0)-reft.ysh_nums) ELSE reft.wsh_nums END)*j_cost AS jcsums,
            (CASE WHEN reft.wsh_nums-(ISNULL(breft.nums,0)-reft.ysh_nums)>0 THEN (ISNULL(breft.nums,0)-reft.ysh_nums) ELSE reft.wsh_nums END)*x_price AS xpsums,
            (CASE WHEN reft.wsh_nums-(ISNULL(breft.nums,0)-reft.ysh_nums)>0 THEN (ISNULL(breft.nums,0)-reft.ysh_nums) ELSE reft.wsh_nums END)*j_price AS jpsums
            FROM (
			SELECT m.id,clt.style_id,SUM(ISNULL(msub.nums,0)) AS nums FROM dbo.u_make m INNER JOIN dbo.u_makesub msub ON m.id=msub.code 
			INNER JOIN dbo.u_indepotplan ipp on ipp.cz_id=m.id 
			INNER JOIN dbo.u_indepotplansub ippsub ON ipp.id=ippsub.code AND msub.clothing_id=ippsub.clothing_id
			INNER JOIN dbo.b_clothing clt ON msub.clothing_id=clt.id
                WHERE ipp.id=@bill_id 
				GROUP BY m.id,clt.style_id)breft INNER JOIN(
SELECT qwsh.cz_id,qwsh.style_id,qwsh.nums AS wsh_nums,ISNULL(qysh.nums,0) AS ysh_nums,qwsh.j_cost,qwsh.j_price,qwsh.x_price,qwsh.discount,qwsh.s_price,qwsh.comment FROM (
    SELECT ipp.cz_id,ippsl.style_id,ISNULL(ippsl.nums,0) AS nums,ippsl.j_cost,ippsl.j_price,ippsl.x_price,ippsl.discount,ippsl.s_price,ippsl.comment FROM dbo.u_indepotplan ipp INNER JOIN dbo.u_indepotplanstyle ippsl ON ipp.id=ippsl.code 
    WHERE ipp.id=@bill_id 
     ) qwsh LEFT JOIN
    (
    SELECT ipp.cz_id,ippsl.style_id,SUM(ISNULL(ippsl.nums,0)) AS nums FROM dbo.u_indepotplan ipp INNER JOIN dbo.u_indepotplanstyle ippsl ON ipp.id=ippsl.code 
    INNER JOIN (SELECT * FROM dbo.u_indepotplan ipp WHERE ipp.id=@bill_id) qr ON ipp.cz_id=qr.cz_id 
    WHERE ipp.states=1 GROUP BY ipp.cz_id,ippsl.style_id) qysh ON qwsh.cz_id=qysh.cz_id AND qysh.style_id=qwsh.style_id) reft 
    ON reft.cz_id=breft.id AND reft.style_id=breft.style_id";
            // Returns rows only; this region has no delete, insert or update methods of its own.
            return db.Query(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 获取数据比较后订货通知单头明细表
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="bill_id">单号</param>
        public DbArray GetInsertProduceDHTZRefSCZZSub(DbBase db, string bill_id)
        {
            // Same cap per clothing: nums is make minus ysh when this bill's quantity exceeds it,
            // otherwise this bill's quantity, with prices and comment from this bill's detail rows
            // and style_id from b_clothing. Clothing the make lacks are dropped by the INNER JOIN.
            // When ysh exceeds the make the cap goes below zero: make 50, ysh 60, wsh 5 gives
            // 5-(-10)=15>0, so nums is -10.
            string sql = @"SELECT ci.style_id,reft.clothing_id,reft.j_cost,reft.j_price,reft.x_price,reft.discount,reft.s_price,reft.comment,
            CASE WHEN reft.wsh_nums-(ISNULL(breft.nums,0)-reft.ysh_nums)>0 THEN (ISNULL(breft.nums,0)-reft.ysh_nums) ELSE reft.wsh_nums END AS nums 
            FROM (
            SELECT m.id,msub.clothing_id,msub.nums FROM dbo.u_make m INNER JOIN dbo.u_makesub msub ON m.id=msub.code 
            INNER JOIN dbo.u_indepotplan ipp ON ipp.cz_id=m.id
                WHERE ipp.id=@bill_id  )breft INNER JOIN(
SELECT qwsh.cz_id,qwsh.clothing_id,qwsh.nums AS wsh_nums,ISNULL(qysh.nums,0) AS ysh_nums,qwsh.j_cost,qwsh.j_price,qwsh.x_price,qwsh.discount,qwsh.s_price,qwsh.comment FROM (
    SELECT ipp.cz_id,ippsub.clothing_id,ISNULL(ippsub.nums,0) AS nums,ippsub.j_cost,ippsub.j_price,ippsub.x_price,ippsub.discount,ippsub.s_price,ippsub.comment FROM dbo.u_indepotplan ipp INNER JOIN dbo.u_indepotplansub ippsub ON ipp.id=ippsub.code 
    WHERE ipp.id=@bill_id 
     ) qwsh LEFT JOIN
    (
    SELECT ipp.cz_id,ippsub.clothing_id,SUM(ISNULL(ippsub.nums,0)) AS nums FROM dbo.u_indepotplan ipp INNER JOIN dbo.u_indepotplansub ippsub ON ipp.id=ippsub.code 
    INNER JOIN (SELECT * FROM dbo.u_indepotplan ipp WHERE ipp.id=@bill_id) qr ON ipp.cz_id=qr.cz_id 
    WHERE ipp.states=1 GROUP BY ipp.cz_id,ippsub.clothing_id) qysh ON qwsh.cz_id=qysh.cz_id AND qysh.clothing_id=qwsh.clothing_id) reft 
    ON reft.cz_id=breft.id AND reft.clothing_id=breft.clothing_id LEFT JOIN dbo.b_clothing ci ON reft.clothing_id=ci.id ";
            // Binds only bill_id.
            return db.Query(sql, new { bill_id = bill_id });
        }

        #endregion

        #region 重新拉单据--订货通知-生产做计划

        /// <summary>
        /// 选单订货通知单头明细表比较数据源
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="bill_id">单号</param>
        public DbArray CheckProduceRKRefDHTZDif(DbBase db, string bill_id)
        {
            // Same over-allocation check one level down: the u_indepot bill against the
            // u_indepotplan its cz_id names, with wsh read from this bill only when byref is 1 and
            // ysh summed over u_indepot bills with states 1 that share that cz_id. Plan 50, ysh 30
            // and wsh 25 give ref_nums 55 and cy_nums 5.
            string sql = @"SELECT reft.cz_id,reft.clothing_id,reft.wsh_nums,reft.ysh_nums,reft.wsh_nums+reft.ysh_nums AS ref_nums,breft.nums AS bref_nums,
                                    reft.wsh_nums+reft.ysh_nums-ISNULL(breft.nums,0) AS cy_nums FROM (
            SELECT ipp.id,ippsub.clothing_id,ippsub.nums FROM dbo.u_indepotplan ipp INNER JOIN dbo.u_indepotplansub ippsub ON ipp.id=ippsub.code 
            INNER JOIN dbo.u_indepot ip ON ip.cz_id=ipp.id
                WHERE ip.id=@bill_id  )breft FULL JOIN(
SELECT qwsh.cz_id,qwsh.clothing_id,qwsh.nums AS wsh_nums,ISNULL(qysh.nums,0) AS ysh_nums FROM (
    SELECT ip.cz_id,ipsub.clothing_id,SUM(ISNULL(ipsub.nums,0)) AS nums FROM dbo.u_indepot ip INNER JOIN dbo.u_indepotsub ipsub ON ip.id=ipsub.code 
    WHERE ip.id=@bill_id AND ip.byref=1  
    GROUP BY ip.cz_id,ipsub.clothing_id) qwsh LEFT JOIN
    (
    SELECT ip.cz_id,ipsub.clothing_id,SUM(ISNULL(ipsub.nums,0)) AS nums FROM dbo.u_indepot ip INNER JOIN dbo.u_indepotsub ipsub ON ip.id=ipsub.code 
    INNER JOIN (SELECT * FROM dbo.u_indepot ip WHERE ip.id=@bill_id) qr ON ip.cz_id=qr.cz_id 
    WHERE ip.states=1 GROUP BY ip.cz_id,ipsub.clothing_id) qysh ON qwsh.cz_id=qysh.cz_id AND qysh.clothing_id=qwsh.clothing_id) reft 
    ON reft.cz_id=breft.id AND reft.clothing_id=breft.clothing_id 
WHERE ISNULL(reft.wsh_nums,0) + ISNULL(reft.ysh_nums,0) > ISNULL(breft.nums,0)";
            // Binds only bill_id; the in-depot plan is reached through the in-depot bill's cz_id.
            return db.Query(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 获取订货通知单头明细表比较数据源
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="bill_id">单号</param>
        public DbArray GetProduceRKRefDHTZDif(DbBase db, string bill_id)
        {
            // Lists the excess per clothing with codes: bd_nums is this in-depot bill's quantity,
            // bdref_nums the plan quantity less ysh, and cy_nums their difference; plan 50, ysh 30
            // and wsh 25 give 20 and 5. Unlike the check, the bill's rows are read whatever its
            // byref.
            string sql = @"SELECT ci.clothingid,s.styleid,s.s_name AS style_name,c.colorid,c.colorname AS color_name,si.sizeid,reft.wsh_nums AS bd_nums,ISNULL(breft.nums,0)- reft.ysh_nums AS bdref_nums,
                                    reft.wsh_nums-(ISNULL(breft.nums,0)-reft.ysh_nums) AS cy_nums FROM (
            SELECT ipp.id,ippsub.clothing_id,ippsub.nums FROM dbo.u_indepotplan ipp INNER JOIN dbo.u_indepotplansub ippsub ON ipp.id=ippsub.code 
            INNER JOIN dbo.u_indepot ip ON ip.cz_id=ipp.id
                WHERE ip.id=@bill_id  )breft FULL JOIN(
SELECT qwsh.cz_id,qwsh.clothing_id,qwsh.nums AS wsh_nums,ISNULL(qysh.nums,0) AS ysh_nums FROM (
    SELECT ip.cz_id,ipsub.clothing_id,SUM(ISNULL(ipsub.nums,0)) AS nums FROM dbo.u_indepot ip INNER JOIN dbo.u_indepotsub ipsub ON ip.id=ipsub.code 
    WHERE ip.id=@bill_id   
    GROUP BY ip.cz_id,ipsub.clothing_id) qwsh LEFT JOIN
    (
    SELECT ip.cz_id,ipsub.clothing_id,SUM(ISNULL(ipsub.nums,0)) AS nums FROM dbo.u_indepot ip INNER JOIN dbo.u_indepotsub ipsub ON ip.id=ipsub.code 
    INNER JOIN (SELECT * FROM dbo.u_indepot ip WHERE ip.id=@bill_id) qr ON ip.cz_id=qr.cz_id 
    WHERE ip.states=1 GROUP BY ip.cz_id,ipsub.clothing_id) qysh ON qwsh.cz_id=qysh.cz_id AND qysh.clothing_id=qwsh.clothing_id) reft 
    ON reft.cz_id=breft.id AND reft.clothing_id=breft.clothing_id LEFT JOIN dbo.b_clothing ci ON ISNULL(reft.clothing_id,breft.clothing_id)=ci.id
    LEFT JOIN dbo.b_style s ON ci.style_id=s.id LEFT JOIN dbo.b_color c ON ci.color_id=c.id LEFT JOIN dbo.b_size si ON ci.size_id=si.id 
WHERE ISNULL(reft.wsh_nums,0) + ISNULL(reft.ysh_nums,0) > ISNULL(breft.nums,0)
    ORDER BY s.styleid,c.colorid,si.showorder,si.sizeid";
            // Returns the rows as a DbArray.
            return db.Query(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 获取数据比较后订货通知单头款式表
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="bill_id">单号</param>
        public DbArray GetInsertProduceRKRefDHTZStyle(DbBase db, string bill_id)
        {
            // Per-style rows for u_indepotstyle capped at what the in-depot plan leaves after the
            // states-1 in-depot bills: wsh 25 against 50-30 yields 20. breft sums the plan per
            // style over clothing also present in this bill's detail, prices and comment come from
            // this bill's style rows, and styles missing on either side drop out; the totals
            // multiply the capped quantity by each price.
            string sql = @"SELECT reft.style_id,reft.j_cost,reft.j_price,reft.x_price,reft.discount,reft.s_price,reft.comment,
            CASE WHEN reft.wsh_nums-(ISNULL(breft.nums,0)-reft.ysh_nums)>0 THEN (ISNULL(breft.nums,0)-reft.ysh_nums) ELSE reft.wsh_nums END AS nums,
            (CASE WHEN reft.wsh_nums-(ISNULL(breft.nums,0)-reft.ysh_nums)>0 THEN (ISNULL(breft.nums,0)-reft.ysh_nums) ELSE reft.wsh_nums END)*s_price AS spsums,
            (CASE WHEN reft.wsh_nums-(ISNULL(breft.nums,0)-reft.ysh_nums)>0 THEN (ISNULL(breft.nums,0)-reft.ysh_nums) ELSE reft.wsh_nums END)*j_cost AS jcsums,
            (CASE WHEN reft.wsh_nums-(ISNULL(breft.nums,0)-reft.ysh_nums)>0 THEN (ISNULL(breft.nums,0)-reft.ysh_nums) ELSE reft.wsh_nums END)*x_price AS xpsums,
            (CASE WHEN reft.wsh_nums-(ISNULL(breft.nums,0)-reft.ysh_nums)>0 THEN (ISNULL(breft.nums,0)-reft.ysh_nums) ELSE reft.wsh_nums END)*j_price AS jpsums
            FROM (
			SELECT ipp.id,clt.style_id,SUM(ISNULL(ippsub.nums,0)) AS nums FROM dbo.u_indepotplan ipp INNER JOIN dbo.u_indepotplansub ippsub ON ipp.id=ippsub.code 
			INNER JOIN dbo.u_indepot ip on ip.cz_id=ipp.id 
			INNER JOIN dbo.u_indepotsub ipsub ON ip.id=ipsub.code AND ippsub.clothing_id=ipsub.clothing_id
			INNER JOIN dbo.b_clothing clt ON ippsub.clothing_id=clt.id
                WHERE ip.id=@bill_id 
				GROUP BY ipp.id,clt.style_id)breft INNER JOIN(
SELECT qwsh.cz_id,qwsh.style_id,qwsh.nums AS wsh_nums,ISNULL(qysh.nums,0) AS ysh_nums,qwsh.j_cost,qwsh.j_price,qwsh.x_price,qwsh.discount,qwsh.s_price,qwsh.comment
FROM (
    SELECT ip.cz_id,ipsl.style_id,ISNULL(ipsl.nums,0) AS nums,ipsl.j_cost,ipsl.j_price,ipsl.x_price,ipsl.discount,ipsl.s_price,ipsl.comment FROM dbo.u_indepot ip INNER JOIN dbo.u_indepotstyle ipsl ON ip.id=ipsl.code 
    WHERE ip.id=@bill_id 
     ) qwsh LEFT JOIN
    (
    SELECT ip.cz_id,ipsl.style_id,SUM(ISNULL(ipsl.nums,0)) AS nums FROM dbo.u_indepot ip INNER JOIN dbo.u_indepotstyle ipsl ON ip.id=ipsl.code 
    INNER JOIN (SELECT * FROM dbo.u_indepot ip WHERE ip.id=@bill_id) qr ON ip.cz_id=qr.cz_id 
    WHERE ip.states=1 GROUP BY ip.cz_id,ipsl.style_id) qysh ON qwsh.cz_id=qysh.cz_id AND qysh.style_id=qwsh.style_id) reft 
    ON reft.cz_id=breft.id AND reft.style_id=breft.style_id";
            // Returns rows only; the insert methods of the earlier regions are separate.
            return db.Query(sql, new { bill_id = bill_id });
        }

        /// <summary>
        /// 获取数据比较后订货通知单头明细表
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="bill_id">单号</param>
        public DbArray GetInsertProduceRKRefDHTZSub(DbBase db, string bill_id)
        {
            // Per-clothing rows for u_indepotsub with nums capped the same way and style_id looked
            // up in b_clothing; prices and comment come from this bill's own detail rows, and
            // clothing the plan lacks are dropped by the INNER JOIN.
            string sql = @"SELECT ci.style_id,reft.clothing_id,reft.j_cost,reft.j_price,reft.x_price,reft.discount,reft.s_price,reft.comment,
            CASE WHEN reft.wsh_nums-(ISNULL(breft.nums,0)-reft.ysh_nums)>0 THEN (ISNULL(breft.nums,0)-reft.ysh_nums) ELSE reft.wsh_nums END AS nums 
            FROM (
            SELECT ipp.id,ippsub.clothing_id,ippsub.nums FROM dbo.u_indepotplan ipp INNER JOIN dbo.u_indepotplansub ippsub ON ipp.id=ippsub.code 
            INNER JOIN dbo.u_indepot ip ON ip.cz_id=ipp.id
                WHERE ip.id=@bill_id  )breft INNER JOIN(
SELECT qwsh.cz_id,qwsh.clothing_id,qwsh.nums AS wsh_nums,ISNULL(qysh.nums,0) AS ysh_nums,qwsh.j_cost,qwsh.j_price,qwsh.x_price,qwsh.discount,qwsh.s_price,qwsh.comment FROM (
    SELECT ip.cz_id,ipsub.clothing_id,ISNULL(ipsub.nums,0) AS nums,ipsub.j_cost,ipsub.j_price,ipsub.x_price,ipsub.discount,ipsub.s_price,ipsub.comment FROM dbo.u_indepot ip INNER JOIN dbo.u_indepotsub ipsub ON ip.id=ipsub.code 
    WHERE ip.id=@bill_id 
     ) qwsh LEFT JOIN
    (
    SELECT ip.cz_id,ipsub.clothing_id,SUM(ISNULL(ipsub.nums,0)) AS nums FROM dbo.u_indepot ip INNER JOIN dbo.u_indepotsub ipsub ON ip.id=ipsub.code 
    INNER JOIN (SELECT * FROM dbo.u_indepot ip WHERE ip.id=@bill_id) qr ON ip.cz_id=qr.cz_id 
    WHERE ip.states=1 GROUP BY ip.cz_id,ipsub.clothing_id) qysh ON qwsh.cz_id=qysh.cz_id AND qysh.clothing_id=qwsh.clothing_id) reft 
    ON reft.cz_id=breft.id AND reft.clothing_id=breft.clothing_id LEFT JOIN dbo.b_clothing ci ON reft.clothing_id=ci.id ";
            // Binds only bill_id.
            return db.Query(sql, new { bill_id = bill_id });
        }
        #endregion
    }
}
