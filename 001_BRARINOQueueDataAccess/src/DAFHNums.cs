/*
 * Rebuilds three summary tables of goods quantities moving through the depots registered in
 * u_fh_regiondpt, u_fh_regiondptsub and u_fh_fhdpt: order demand, net transfers and allocations to
 * stores. Each method runs one SQL batch on the given DbFactory. The batch first empties its table
 * and then fills it by MERGE from a grouped query, so each table holds a full snapshot rather than
 * increments. The methods share no state and can run in any order. Every source query counts only
 * confirmed documents (sure > 0) whose sure_date is earlier than the date three months before
 * today.
 */
using System.Collections.Generic;
using System.Linq;
using Cloud.Public;

namespace BRARINO.Queue.DataAccess
{
    public class DAFHNums
    {
        /// <summary>
        /// Fills s_fh_nums_xq with demand quantities keyed by regional depot, counterpart depot,
        /// style and item, so both demand directions land in one table.
        /// </summary>
        public void GetFHxqNums(DbFactory db)
        {
            // The second leg swaps depot_id and setdepot_id so that both legs put the regional
            // depot in setdepot_id. UNION ALL keeps duplicate lines, so the GROUP BY adds them:
            // two order lines of 3 and 5 for the same store and item give nums 8. Because the
            // DELETE empties the target first, every row arrives through the insert branch with a
            // fresh id from dbo.func_newid().
            db.Execute(@"
DELETE FROM s_fh_nums_xq;

MERGE INTO s_fh_nums_xq AS t
USING
(
	SELECT u.setdepot_id,u.depot_id,u.style_id,u.clothing_id,SUM(u.nums) AS nums FROM(
	--1.店铺向区域仓做的【订、补、铺、买断、代销】需求数量汇总
	--setdepot_id:区域仓  depot_id区域仓下的店铺
	SELECT a.setdepot_id,a.depot_id,d.style_id,c.clothing_id,c.nums
	FROM  u_indentsub c 
	INNER JOIN u_indent a ON c.code=a.id
	INNER JOIN b_clothing d ON c.clothing_id=d.id
	WHERE  a.sure>0 AND a.sure_date<CAST(DateAdd(Month,-3,getdate()) AS DATE)
	AND EXISTS
	(
		SELECT 1 FROM u_fh_regiondpt aa
		WHERE aa.states=1 
		AND a.setdepot_id=aa.depot_id 
	)
	AND EXISTS
	(
		SELECT 1 FROM u_fh_regiondptsub bb
		WHERE a.depot_id=bb.depot_id
	)
	
	UNION ALL

	--2.区域仓向分货仓做的需求数
	--setdepot_id:区域仓  depot_id分货仓
	SELECT a.depot_id as setdepot_id,a.setdepot_id as depot_id,d.style_id,c.clothing_id,c.nums
	FROM  u_indentsub c 
	INNER JOIN u_indent a ON c.code=a.id
	INNER JOIN b_clothing d ON c.clothing_id=d.id
	WHERE  a.sure>0 AND a.sure_date<CAST(DateAdd(Month,-3,getdate()) AS DATE)
	AND EXISTS
	(
		SELECT 1 FROM u_fh_fhdpt aa 
		WHERE aa.states=1 AND a.setdepot_id=aa.depot_id 
	)
	AND EXISTS
	(
		SELECT 1 FROM u_fh_regiondpt aa
		WHERE aa.states=1 AND a.depot_id=aa.depot_id 
	)
	) u
	GROUP BY u.setdepot_id,u.depot_id,u.style_id,u.clothing_id
) as s on(s.setdepot_id=t.setdepot_id and s.depot_id=t.depot_id and s.style_id=t.style_id and s.clothing_id=t.clothing_id)
WHEN NOT MATCHED BY TARGET THEN INSERT(id,setdepot_id,depot_id,style_id,clothing_id,nums,cr_date)VALUES(dbo.func_newid(),s.setdepot_id,s.depot_id,s.style_id,s.clothing_id,s.nums,GETDATE())
WHEN MATCHED THEN UPDATE SET t.nums=s.nums,t.cr_date=GETDATE();
");
        }

        /// <summary>
        /// Fills s_fh_nums_yf with net transfer quantities per regional depot, style and item.
        /// </summary>
        public void GetFHyfNums(DbFactory db)
        {
            // Transfers from active distribution depots to active regional depots are netted
            // against transfers going the other way, matched on depot and item. For example, 50
            // sent and 8 returned give nums 42. With no return row the LEFT JOIN leaves B.NUMS
            // null, and ISNULL keeps the 50.
            db.Execute(@"
DELETE FROM s_fh_nums_yf;

MERGE INTO s_fh_nums_yf AS t
USING
(
	--2.分货仓库调拨给区域仓的调拨数量
	--depot_id:区域仓id
	SELECT a.depot_id,a.style_id,a.clothing_id,ISNULL(A.NUMS,0)-ISNULL(B.NUMS,0) AS nums FROM(
		SELECT a.depot_id,d.style_id,c.clothing_id,
		SUM(c.nums) as nums
		FROM  u_movesub c 
		INNER JOIN u_move a ON c.code=a.id
		INNER JOIN b_clothing d ON c.clothing_id=d.id
		WHERE  1=1
		and a.sure>0 AND a.sure_date<CAST(DateAdd(Month,-3,getdate()) AS DATE)
		AND a.setdepot_id IN(SELECT depot_id FROM u_fh_fhdpt dpt WHERE dpt.states=1)
		AND a.depot_id IN(SELECT depot_id FROM u_fh_regiondpt dpt WHERE dpt.states=1)
		GROUP BY a.depot_id,d.style_id,c.clothing_id
	) a
	LEFT JOIN
	(
		--回收数量（区域仓调拨给分货仓库）
		SELECT aa.setdepot_id as depot_id,cc.clothing_id,SUM(cc.nums) AS nums
		FROM  u_movesub cc
		LEFT JOIN u_move aa ON cc.code=aa.id
		WHERE  aa.sure>0 AND aa.sure_date<CAST(DateAdd(Month,-3,getdate()) AS DATE)
		AND aa.setdepot_id IN(SELECT depot_id FROM u_fh_regiondpt dpt WHERE dpt.states=1)
		AND aa.depot_id IN(SELECT depot_id FROM u_fh_fhdpt dpt WHERE dpt.states=1)
		GROUP BY aa.setdepot_id,cc.clothing_id
	)b on a.depot_id=b.depot_id and a.clothing_id=b.clothing_id
) as s on(s.depot_id=t.depot_id and s.style_id=t.style_id and s.clothing_id=t.clothing_id)
WHEN NOT MATCHED BY TARGET THEN INSERT(id,depot_id,style_id,clothing_id,nums,cr_date)VALUES(dbo.func_newid(),s.depot_id,s.style_id,s.clothing_id,s.nums,GETDATE())
WHEN MATCHED THEN UPDATE SET t.nums=s.nums,t.cr_date=GETDATE();
");
        }

        /// <summary>
        /// Fills s_fh_nums_ph with allocation quantities (u_quota) from active regional depots to
        /// their member stores, per regional depot, store, style and item.
        /// </summary>
        public void GetFHphNums(DbFactory db)
        {
            // Unlike the transfer snapshot, nothing is subtracted here; the quantity is the plain
            // sum of the allocation lines within the date window.
            db.Execute(@"
DELETE FROM s_fh_nums_ph;

MERGE INTO s_fh_nums_ph AS t
USING
(
	--区域仓配货给店铺
	select bb.setdepot_id,bb.depot_id,d.style_id,aa.clothing_id,sum(aa.nums) as nums
	from u_quotasub aa INNER join u_quota bb on aa.code=bb.id
	INNER JOIN b_clothing d ON aa.clothing_id=d.id
	where bb.sure>0 and bb.sure_date<CAST(DateAdd(Month,-3,getdate()) AS DATE)
	and bb.setdepot_id IN(SELECT depot_id FROM u_fh_regiondpt dpt WHERE dpt.states=1)
	AND bb.depot_id IN(SELECT depot_id FROM u_fh_regiondptsub dpt)
	GROUP BY bb.setdepot_id,bb.depot_id,d.style_id,aa.clothing_id
	
) as s on(s.setdepot_id=t.setdepot_id and s.depot_id=t.depot_id and s.style_id=t.style_id and s.clothing_id=t.clothing_id)
WHEN NOT MATCHED BY TARGET THEN INSERT(id,setdepot_id,depot_id,style_id,clothing_id,nums,cr_date)VALUES(dbo.func_newid(),s.setdepot_id,s.depot_id,s.style_id,s.clothing_id,s.nums,GETDATE())
WHEN MATCHED THEN UPDATE SET t.nums=s.nums,t.cr_date=GETDATE();

");
        }
    }
}
