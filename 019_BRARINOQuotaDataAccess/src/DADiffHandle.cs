/*
 * Builds a target document from a source document by taking the source header and its grouped line
 * quantities, subtracting the d_nums recorded in u_tmtake under the same code, and writing header,
 * line and style rows to target tables. The same pattern repeats for four families: u_sell feeds
 * u_outindentset, u_move and u_msell feed their own tables, and u_outindent has only the read side
 * here. Each family's Diff method throws ResultException unless u_tmtake holds a nonzero d_nums
 * for the code. The Set-side queries aggregate lines already inserted under a code into style rows
 * and totals, which the update method writes onto the header whose id is that code. No method
 * opens or ends a transaction, so the caller owns the DbBase and any transaction around the
 * inserts.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Quota.DataAccess
{
    /// <summary>
    /// Holds no fields, so each call depends only on its arguments and the rows in the database it
    /// is given.
    /// </summary>
    public class DADiffHandle
    {
        /// <summary>
        /// Guards the sell family; the caller runs it before GetSellSub, whose inner join to
        /// u_tmtake would otherwise return no rows and leave a target document with no lines.
        /// </summary>
        public void GetSellToOutIndentSetDiff(DbBase db, string sell_id)
        {
            // TOP 1 with a constant column only tests existence. ISNULL maps a null d_nums to 0,
            // so rows whose d_nums is null or zero do not satisfy the check.
            string strSQL = @"SELECT top 1 1 FROM dbo.u_tmtake a WHERE ISNULL(d_nums,0)!=0 AND a.code=@sell_id";

            if (db.ExistsSql(strSQL, new { sell_id = sell_id }) == false)
            {
                // Nothing has been written at this point, so the exception leaves the database
                // unchanged by this method.
                throw new ResultException("未进行条码扫描！");
            }
        }

        /// <summary>
        /// 获取发出单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="sell_id"></param>
        /// <returns></returns>
        public DbObject GetSell(DbBase db, string sell_id)
        {
            // Matches the u_sell row whose id equals sell_id; the same value is the code that the
            // line query and the u_tmtake check filter on.
            return db.Single("select * from dbo.u_sell where id=@sell_id", new { sell_id = sell_id });
        }

        /// <summary>
        /// 添加发出入库单主表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddOutIndentSet(DbBase db, object data)
        {
            // The columns written come from the members of data, so the caller's object must match
            // the u_outindentset columns.
            db.Insert("u_outindentset", data);
        }

        /// <summary>
        /// 获取发出单明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="sell_id"></param>
        /// <returns></returns>
        public DbArray GetSellSub(DbBase db, string sell_id)
        {
            StringBuilder strSQL = new StringBuilder();

            // Lines are grouped per code, style_code, style_id, color_id and size_id; nums is
            // summed and each other column takes its own MAX, so mixed prices in one group resolve
            // separately. Example: two lines with nums 10 and 4 give 14; with d_nums 12 the row
            // returns 2, with 14 it is dropped, with 16 it returns -2. The inner join drops any
            // group with no u_tmtake row for the same code, style, color and size. Two u_tmtake
            // rows for one key yield two output rows.
            strSQL.AppendLine(@"WITH sub AS
(
   SELECT a.code,a.style_id,a.color_id,a.size_id,SUM(a.nums) AS nums ,MAX(a.j_cost) AS j_cost,MAX(a.x_price) AS x_price,MAX(a.j_price) AS j_price,MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,MAX(a.comment) AS comment
   FROM u_sellsub a
   WHERE a.code=@sell_id
   GROUP BY a.code,a.style_code,a.style_id,a.color_id,a.size_id
),
tm AS
(
   SELECT *
   FROM dbo.u_tmtake a
   WHERE a.code=@sell_id
)
SELECT aa.style_id,aa.color_id,aa.size_id,ISNULL(aa.nums,0)-ISNULL(bb.d_nums,0) AS nums,aa.j_cost,aa.x_price,aa.j_price,aa.discount,aa.s_price,aa.comment
FROM sub aa
INNER JOIN tm bb ON bb.code = aa.code and aa.style_id=bb.style_id AND aa.color_id=bb.color_id AND aa.size_id=bb.size_id
WHERE ISNULL(aa.nums,0)-ISNULL(bb.d_nums,0)!=0");

            // Returns only the differences, so an empty result means every joined group matched
            // d_nums exactly.
            return db.Query(strSQL.ToString(), new { sell_id = sell_id });
        }

        /// <summary>
        /// 添加发出入库单明细表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data_sub"></param>
        public void AddOutIndentSetSub(DbBase db, object data_sub)
        {
            // Inserts into u_outindentsetsub, the table that GetOutIndentSetStyle and
            // GetOutIndentSetSummany later read by code.
            db.Insert("u_outindentsetsub", data_sub);
        }

        /// <summary>
        /// 添加发出入库单分表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddOutIndentSetStyle(DbBase db, object data)
        {
            // The rows passed here can come from GetOutIndentSetStyle, which groups the lines
            // already written under the code.
            db.Insert("u_outindentsetstyle", data);
        }

        /// <summary>
        /// 获取发出入库单SUB数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray GetOutIndentSetStyle(DbBase db, string id)
        {
            // Reads back lines inserted through AddOutIndentSetSub, so it returns nothing for the
            // code until those inserts are done. The join to b_style drops lines whose style_id
            // has no b_style row. boxid numbers the grouped styles 1, 2, 3 in b.styleid order, and
            // id takes the largest style_code in the group.
            string strSQL = @"SELECT ROW_NUMBER()OVER(ORDER BY b.styleid) AS boxid,
	MAX(a.style_code) AS id,a.style_id,SUM(a.nums) AS nums,
	MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,
	MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,MAX(a.comment) AS comment	
FROM u_outindentsetsub a,dbo.b_style b
WHERE a.style_id=b.id AND a.code=@id
GROUP BY a.style_id,b.styleid";
            return db.Query(strSQL, new { id = id });
        }

        /// <summary>
        /// 获取发出入库单合计
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject GetOutIndentSetSummany(DbBase db, string id)
        {
            // SUM over no rows yields NULL, so a code with no lines returns one row whose every
            // total is null rather than zero. Each total multiplies nums by one price column per
            // line before summing: lines of 2 at s_price 50 and 3 at 40 give spsums 220.
            return db.Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_outindentsetsub where code=@id
             ", new { id = id });
        }

        /// <summary>
        /// 更新合计
        /// </summary>
        public void OutIndentSetUpdateSummany(DbBase db, Object data, string code)
        {
            // Matches the header by id while the lines are stored under code, so the code argument
            // must be the header id used with AddOutIndentSetSub.
            db.Update("u_outindentset", data, (object)new { id = code });
        }

        /// <summary>
        /// Guards the move family with the same u_tmtake test as the sell family, keyed on
        /// moveget_id.
        /// </summary>
        public void GetMoveGetToMoveSetDiff(DbBase db, string moveget_id)
        {
            string strSQL = @"SELECT top 1 1 FROM dbo.u_tmtake a WHERE ISNULL(d_nums,0)!=0 AND a.code=@moveget_id";

            if (db.ExistsSql(strSQL, new { moveget_id = moveget_id }) == false)
            {
                throw new ResultException("未进行条码扫描！");
            }
        }

        /// <summary>
        /// 获取发出单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="moveget_id"></param>
        /// <returns></returns>
        public DbObject GetMoveGet(DbBase db, string moveget_id)
        {
            // Reads the source header from u_move, the same table AddMoveSet writes the target
            // header into, so the two are told apart only by id.
            return db.Single("select * from dbo.u_move where id=@moveget_id", new { moveget_id = moveget_id });
        }

        /// <summary>
        /// 添加发出入库单主表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddMoveSet(DbBase db, object data)
        {
            // Writes the target header into u_move; its id has to be the code later passed to
            // GetMoveSetStyle, GetMoveSetSummany and MoveSetUpdateSummany.
            db.Insert("u_move", data);
        }

        /// <summary>
        /// 获取发出单明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="moveget_id"></param>
        /// <returns></returns>
        public DbArray GetMoveGetSub(DbBase db, string moveget_id)
        {
            StringBuilder strSQL = new StringBuilder();

            // Same difference query as the sell family but reading u_movesub; see GetSellSub for
            // the grouping, join and filter, including that negative differences are kept.
            strSQL.AppendLine(@"WITH sub AS
(
   SELECT a.code,a.style_id,a.color_id,a.size_id,SUM(a.nums) AS nums ,MAX(a.j_cost) AS j_cost,MAX(a.x_price) AS x_price,MAX(a.j_price) AS j_price,MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,MAX(a.comment) AS comment
   FROM u_movesub a
   WHERE a.code=@moveget_id
   GROUP BY a.code,a.style_code,a.style_id,a.color_id,a.size_id
),
tm AS
(
   SELECT *
   FROM dbo.u_tmtake a
   WHERE a.code=@moveget_id
)
SELECT aa.style_id,aa.color_id,aa.size_id,ISNULL(aa.nums,0)-ISNULL(bb.d_nums,0) AS nums,aa.j_cost,aa.x_price,aa.j_price,aa.discount,aa.s_price,aa.comment
FROM sub aa
INNER JOIN tm bb ON bb.code = aa.code and aa.style_id=bb.style_id AND aa.color_id=bb.color_id AND aa.size_id=bb.size_id
WHERE ISNULL(aa.nums,0)-ISNULL(bb.d_nums,0)!=0");
            // The source lines and the target lines written by AddMoveSetSub share u_movesub and
            // are kept apart by code.
            return db.Query(strSQL.ToString(), new { moveget_id = moveget_id });
        }

        /// <summary>
        /// 添加发出入库单明细表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data_sub"></param>
        public void AddMoveSetSub(DbBase db, object data_sub)
        {
            // Inserted rows carry the target code, which the style and summary queries filter on.
            db.Insert("u_movesub", data_sub);
        }

        /// <summary>
        /// 添加发出入库单分表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddMoveSetStyle(DbBase db, object data)
        {
            // Target style rows go to u_movestyle, while the source and target lines share
            // u_movesub.
            db.Insert("u_movestyle", data);
        }

        /// <summary>
        /// 获取发出入库单SUB数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray GetMoveSetStyle(DbBase db, string id)
        {
            // Same per-style grouping as GetOutIndentSetStyle over u_movesub; it sees every line
            // under the code, so calling it before all lines are inserted gives partial totals.
            string strSQL = @"SELECT ROW_NUMBER()OVER(ORDER BY b.styleid) AS boxid,
	MAX(a.style_code) AS id,a.style_id,SUM(a.nums) AS nums,
	MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,
	MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,MAX(a.comment) AS comment	
FROM u_movesub a,dbo.b_style b
WHERE a.style_id=b.id AND a.code=@id
GROUP BY a.style_id,b.styleid";
            return db.Query(strSQL, new { id = id });
        }

        /// <summary>
        /// 获取发出入库单合计
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject GetMoveSetSummany(DbBase db, string id)
        {
            // Returns null totals when the code has no lines in u_movesub.
            return db.Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_movesub where code=@id
             ", new { id = id });
        }

        /// <summary>
        /// 更新合计
        /// </summary>
        public void MoveSetUpdateSummany(DbBase db, Object data, string code)
        {
            // Updates the u_move row whose id equals code; the source header in the same table is
            // untouched unless it has that id.
            db.Update("u_move", data, (object)new { id = code });
        }

        /// <summary>
        /// Guards the msell family with the same existence test on u_tmtake, keyed on msellget_id.
        /// </summary>
        public void GetMsellGetToMsellSetDiff(DbBase db, string msellget_id)
        {
            string strSQL = @"SELECT top 1 1 FROM dbo.u_tmtake a WHERE ISNULL(d_nums,0)!=0 AND a.code=@msellget_id";

            if (db.ExistsSql(strSQL, new { msellget_id = msellget_id }) == false)
            {
                throw new ResultException("未进行条码扫描！");
            }
        }

        /// <summary>
        /// 获取发出单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="msellget_id"></param>
        /// <returns></returns>
        public DbObject GetMsellGet(DbBase db, string msellget_id)
        {
            // Source header comes from u_msell, the same table AddMsellSet writes to.
            return db.Single("select * from dbo.u_msell where id=@msellget_id", new { msellget_id = msellget_id });
        }

        /// <summary>
        /// 添加发出入库单主表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddMsellSet(DbBase db, object data)
        {
            // The target header's id is the code under which AddMsellSetSub must store lines for
            // the later totals update to match.
            db.Insert("u_msell", data);
        }

        /// <summary>
        /// 获取发出单明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="msellget_id"></param>
        /// <returns></returns>
        public DbArray GetMsellGetSub(DbBase db, string msellget_id)
        {
            StringBuilder strSQL = new StringBuilder();

            // Difference query over u_msellsub with the same grouping, inner join to u_tmtake and
            // nonzero filter as GetSellSub.
            strSQL.AppendLine(@"WITH sub AS
(
   SELECT a.code,a.style_id,a.color_id,a.size_id,SUM(a.nums) AS nums ,MAX(a.j_cost) AS j_cost,MAX(a.x_price) AS x_price,MAX(a.j_price) AS j_price,MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,MAX(a.comment) AS comment
   FROM u_msellsub a
   WHERE a.code=@msellget_id
   GROUP BY a.code,a.style_code,a.style_id,a.color_id,a.size_id
),
tm AS
(
   SELECT *
   FROM dbo.u_tmtake a
   WHERE a.code=@msellget_id
)
SELECT aa.style_id,aa.color_id,aa.size_id,ISNULL(aa.nums,0)-ISNULL(bb.d_nums,0) AS nums,aa.j_cost,aa.x_price,aa.j_price,aa.discount,aa.s_price,aa.comment
FROM sub aa
INNER JOIN tm bb ON bb.code = aa.code and aa.style_id=bb.style_id AND aa.color_id=bb.color_id AND aa.size_id=bb.size_id
WHERE ISNULL(aa.nums,0)-ISNULL(bb.d_nums,0)!=0");
            // Rows with a difference of zero are excluded, so a fully matched document yields an
            // empty array.
            return db.Query(strSQL.ToString(), new { msellget_id = msellget_id });
        }

        /// <summary>
        /// 添加发出入库单明细表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data_sub"></param>
        public void AddMsellSetSub(DbBase db, object data_sub)
        {
            // Source and target lines share u_msellsub and are separated only by code.
            db.Insert("u_msellsub", data_sub);
        }

        /// <summary>
        /// 添加发出入库单分表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddMsellSetStyle(DbBase db, object data)
        {
            // Writes target style rows to u_msellstyle.
            db.Insert("u_msellstyle", data);
        }

        /// <summary>
        /// 获取发出入库单SUB数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray GetMsellSetStyle(DbBase db, string id)
        {
            // Same grouping as the other style queries over u_msellsub; lines without a b_style
            // match are left out of the result.
            string strSQL = @"SELECT ROW_NUMBER()OVER(ORDER BY b.styleid) AS boxid,
	MAX(a.style_code) AS id,a.style_id,SUM(a.nums) AS nums,
	MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,
	MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,MAX(a.comment) AS comment	
FROM u_msellsub a,dbo.b_style b
WHERE a.style_id=b.id AND a.code=@id
GROUP BY a.style_id,b.styleid";
            return db.Query(strSQL, new { id = id });
        }

        /// <summary>
        /// 获取发出入库单合计
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject GetMsellSetSummany(DbBase db, string id)
        {
            // Totals are null when no u_msellsub rows carry the code.
            return db.Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_msellsub where code=@id
             ", new { id = id });
        }

        /// <summary>
        /// 更新合计
        /// </summary>
        public void MsellSetUpdateSummany(DbBase db, Object data, string code)
        {
            // Writes the totals onto the u_msell row whose id equals code.
            db.Update("u_msell", data, (object)new { id = code });
        }

        /// <summary>
        /// Guards the outindent read side with the same u_tmtake test, keyed on outindentget_id.
        /// </summary>
        public void GetOutIndentGetToOutIndentSetDiff(DbBase db, string outindentget_id)
        {
            string strSQL = @"SELECT top 1 1 FROM dbo.u_tmtake a WHERE ISNULL(d_nums,0)!=0 AND a.code=@outindentget_id";

            if (db.ExistsSql(strSQL, new { outindentget_id = outindentget_id }) == false)
            {
                // Raised before any read of u_outindent, so the later methods see only codes that
                // passed this test when called in that order.
                throw new ResultException("未进行条码扫描！");
            }
        }

        /// <summary>
        /// 获取发出单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="outindentget_id"></param>
        /// <returns></returns>
        public DbObject GetOutIndentGet(DbBase db, string outindentget_id)
        {
            // Reads the source header from u_outindent by id.
            return db.Single("select * from dbo.u_outindent where id=@outindentget_id", new { outindentget_id = outindentget_id });
        }

        /// <summary>
        /// 获取发出单明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="outindentget_id"></param>
        /// <returns></returns>
        public DbArray GetOutIndentGetSub(DbBase db, string outindentget_id)
        {
            StringBuilder strSQL = new StringBuilder();

            // Difference query over u_outindentsub with the same grouping, inner join and nonzero
            // filter as GetSellSub; negative differences are returned as well.
            strSQL.AppendLine(@"WITH sub AS
(
   SELECT a.code,a.style_id,a.color_id,a.size_id,SUM(a.nums) AS nums ,MAX(a.j_cost) AS j_cost,MAX(a.x_price) AS x_price,MAX(a.j_price) AS j_price,MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,MAX(a.comment) AS comment
   FROM u_outindentsub a
   WHERE a.code=@outindentget_id
   GROUP BY a.code,a.style_code,a.style_id,a.color_id,a.size_id
),
tm AS
(
   SELECT *
   FROM dbo.u_tmtake a
   WHERE a.code=@outindentget_id
)
SELECT aa.style_id,aa.color_id,aa.size_id,ISNULL(aa.nums,0)-ISNULL(bb.d_nums,0) AS nums,aa.j_cost,aa.x_price,aa.j_price,aa.discount,aa.s_price,aa.comment
FROM sub aa
INNER JOIN tm bb ON bb.code = aa.code and aa.style_id=bb.style_id AND aa.color_id=bb.color_id AND aa.size_id=bb.size_id
WHERE ISNULL(aa.nums,0)-ISNULL(bb.d_nums,0)!=0");
            // The result is the last read for this family; the class has no insert or update
            // methods aimed at u_outindent.
            return db.Query(strSQL.ToString(), new { outindentget_id = outindentget_id });
        }
    }
}
