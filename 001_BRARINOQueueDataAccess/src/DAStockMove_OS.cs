/*
 * Queries that support moving stock into a depot whose SKUs have gone negative, pulling from
 * depots marked with a priority. ChkMinSku reports whether the receiving depot has any negative
 * SKU. Sel_DepotclassifyList lists source depots in priority order, each paired with that
 * receiving depot. Sel_MoveList works out how much of each short SKU one source can cover.
 * GetMoveSummany totals the lines of a move document, UpdateMoveSummany writes values back to its
 * header, and every method runs on the caller's DbBase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cloud.Public;
using System.Data;

namespace BRARINO.Queue.DataAccess
{
    /// <summary>
    /// 总仓出现负库存，需要按优先级从标记的仓回调
    /// </summary>
    public class DAStockMove_OS
    {
        #region 获取配货明细
        /// <summary>
        /// 获取配货明细
        /// </summary>
        public DataSet Sel_MoveList(DbBase db, object data)
        {
            // The SELECT INTO returns no rows, so two result sets come back: table 0 sums the
            // cover per style and table 1 gives the same figures per SKU. dbnum is the smaller of
            // the shortage and the source's stock, so cy_num -5 with k_num 3 gives 3, and cy_num
            // -2 with k_num 7 gives 2. Only source rows with stock above zero count, and s_price
            // copies x_price.
            string sql = @"
IF OBJECT_ID('tempdb..#Temp_SkuStock')<>0 DROP TABLE #Temp_SkuStock;

--获取【1001深圳门店总仓】SKU负库存的数据
SELECT
    C.[clothingid] ,
    A.[clothing_id] ,
    C.[style_id],
    ISNULL(A.[k_num], 0) AS cy_num
INTO #Temp_SkuStock
FROM
    [dbo].[view_b_stock] A
    INNER JOIN [dbo].[b_depot] B ON A.[depot_id] = B.[id]
    INNER JOIN [dbo].[b_clothing] C ON A.[clothing_id] = C.[id]
WHERE
    B.[depotid] = @depotid
    AND ISNULL(A.[k_num], 0) < 0
ORDER BY
    C.[clothingid];

--SELECT * FROM #Temp_SkuStock;

--获取【标记仓】满足的库存款式汇总
SELECT
    --B.*,
    b.[style_id],
    b.[style_id] AS style_code,
    --a.[k_num],
    SUM(CASE WHEN ABS(ISNULL(B.cy_num, 0)) >= ISNULL(A.[k_num], 0) THEN ABS(ISNULL(A.[k_num], 0)) 
		  WHEN ABS(ISNULL(B.cy_num, 0)) < ISNULL(A.[k_num], 0) THEN ABS(ISNULL(B.cy_num, 0))
		  ELSE 0 END ) AS dbnum,
	MAX(c.j_cost) AS j_cost,
	MAX(c.j_price) AS j_price,
	MAX(c.x_price) AS x_price,
	MAX(c.x_price) AS s_price,
	1 AS discount,
	NULL AS comment
FROM
    [dbo].[view_b_stock] A
    INNER JOIN #Temp_SkuStock B ON A.[clothing_id] = B.[clothing_id]
    LEFT JOIN b_style c ON b.[style_id] = c.id
    INNER JOIN [dbo].[b_depot] D ON A.[depot_id]=D.[id]
WHERE
    1 = 1 
    AND d.[depotid]=@setdepotid
    AND ISNULL(A.[k_num], 0)>0
GROUP BY b.[style_id]
ORDER BY MAX(C.[styleid])

--获取【标记仓】满足的库存SKU明细
SELECT
	b.[style_id],
    a.[clothing_id],
    (CASE WHEN ABS(ISNULL(B.cy_num, 0)) >= ISNULL(A.[k_num], 0) THEN ABS(ISNULL(A.[k_num], 0)) 
		  WHEN ABS(ISNULL(B.cy_num, 0)) < ISNULL(A.[k_num], 0) THEN ABS(ISNULL(B.cy_num, 0))
		  ELSE 0 END ) AS dbnum,
	C.j_cost,
	C.j_price,
	C.x_price,
	C.x_price AS s_price,
	1 AS discount,
	NULL AS comment
FROM
    [dbo].[view_b_stock] A
    INNER JOIN #Temp_SkuStock B ON A.[clothing_id] = B.[clothing_id]
    LEFT JOIN b_style c ON b.[style_id] = c.id
    INNER JOIN [dbo].[b_depot] D ON A.[depot_id]=D.[id]
WHERE
    1 = 1 
    AND d.[depotid]=@setdepotid
    AND ISNULL(A.[k_num], 0)>0
--GROUP BY b.[style_id]
ORDER BY C.[styleid]

";
            return db.QueryDataSet(sql,data);
        }
        #endregion

        #region 获取配货单汇总数量和金额
        public DbObject GetMoveSummany(DbBase db, string id)
        {
            // Totals quantity and quantity-weighted amounts over the move lines. For example,
            // lines of 2 at s_price 10 and 3 at s_price 20 give znums 5 and spsums 80. With no
            // lines, every column is NULL.
            return db.Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_movesub where code=@id
             ",new { id });
        }
        #endregion

        #region 回写配货单汇总数据---配货单主表
         public void UpdateMoveSummany(DbBase db, object data, string code)
         {
             db.Update("u_move", data, new { code });
        }
        #endregion

        #region 按优先级获取店铺信息
        /// <summary>
        /// 按优先级获取店铺信息
        /// </summary>
        public DbArray Sel_DepotclassifyList(DbBase db, object data)
        {
            // Each active depot of d_type 0 or 1 with a positive st_depotclassify is paired with
            // the @depotid depot through an always-true LEFT JOIN. If that depot is missing, the
            // sources still come back with NULL receiving columns. Rows sort by the class as an
            // integer, so class 1 precedes class 2.
            string sql =
@"
--按优先级获取店铺信息
SELECT
    CAST(ISNULL(A.[st_depotclassify], 0) AS INT) AS st_depotclassify,
    --C.[userid] AS cr_user,
    --C.[username] AS cr_name,
    '冲减负库存' AS selltype,
    '冲减负库存' AS salestype,
    A.[id] AS setdepot_id,
    A.merchant_id AS setmerchant_id,
    A.[depotid] AS setdepotid,
    A.[s_name] AS setdepotname,
    B.[id] AS depot_id,
    b.merchant_id AS merchant_id,
    B.[depotid] AS getdepotid,
    B.[s_name] AS getdepotname,
    GETDATE() AS set_date ,
    '总仓出现负库存，需要按优先级从标记的仓回调' comment
FROM
    [dbo].[b_depot] A
    LEFT JOIN [dbo].[b_depot] B ON 1=1 AND B.[depotid]=@depotid
    --LEFT JOIN [dbo].[plat_user] C ON 1=1 AND C.[userid]=@userid
WHERE
    A.[d_type] IN ( 0, 1 ) 
    AND ISNULL(A.[states], 0) > 0 
    AND ISNULL(A.[st_depotclassify], 0) > 0
    AND ISNULL(A.[st_depotclassify], '') !=''
ORDER BY CAST(ISNULL(A.[st_depotclassify], 0) AS INT)  
";
            return db.Query(sql, data);
        }
        #endregion

        #region 获取【1001深圳门店总仓】SKU负库存数据
        public bool ChkMinSku(DbBase db, object data)
        {
            // This uses the same filter as the first step of Sel_MoveList, so true means that
            // query's negative-SKU table gets at least one row.
            string sql =
@"
--获取【1001深圳门店总仓】SKU负库存的数据
SELECT TOP 1 1
FROM
    [dbo].[view_b_stock] A
    INNER JOIN [dbo].[b_depot] B ON A.[depot_id] = B.[id]
    INNER JOIN [dbo].[b_clothing] C ON A.[clothing_id] = C.[id]
WHERE
    B.[depotid] =@depotid
    AND ISNULL(A.[k_num], 0) < 0
";
            return db.ExistsSql(sql, data);
        }
        #endregion
    }
}
