/*
 * Reads and writes quotations (u_quota) and the sell bills (u_sell) built from them, using the
 * DbBase or DbFactory each caller passes in; the class keeps no fields of its own. QueryQuota
 * pages confirmed quotations and derives each one's status from how much of it sell bills already
 * reference. GetQuotaSub works out the quantity of each item still to carry into a new sell bill,
 * optionally capped by stock at the sending depot. The insert and update helpers write sell bill
 * details, style rows, reference records and logistics. GetSellSummany totals the detail rows for
 * UpdateSummany, so details must be written before header totals are refreshed.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Quota.DataAccess
{
    public class DASellref
    {
        #region Query
        /// <summary>
        /// Runs in two phases: the filtered SQL goes into pt.Sql and PageExecTempTable writes the
        /// requested page of quotation ids into pt.MainTempTable. A second query then joins those
        /// ids back to u_quota for display columns and stores the rows in pt.Data.
        /// </summary>
        public DbPageTable QueryQuota(DbBase db, DbPageTable pt, CloudParamEntity p, int type)
        {
            var sb = new StringBuilder();
            // Only quotations with sure = 1 and ov_sure other than 1 are listed, with NULL counted
            // as 0. d.phfc_nums is the referenced quantity taken from u_form_refsub rows whose
            // code is the quotation id.
            sb.AppendLine(@"
SELECT a.id,a.code,a.crdate,d.phfc_nums,c.depotid AS setdepot_id,
    c.s_name AS setdepot_name,b.depotid,b.s_name AS depot_name
FROM dbo.u_quota AS a 
LEFT JOIN dbo.b_depot b ON a.depot_id=b.id 
LEFT JOIN dbo.b_depot c ON a.setdepot_id=c.id
LEFT JOIN dbo.u_form_refsub d ON  a.id=d.code
WHERE ISNULL(a.sure,0) = 1 AND ISNULL(a.ov_sure,0) <> 1");

            if (p.CheckParameter("filter_states"))//状态
            {
                // Status is 0 when no sell bill has cz_id pointing at the quotation. It is 1 when
                // such bills exist and znums minus phfc_nums is still positive, otherwise 2.
                // Example: znums 100 and phfc_nums 40 give 60 > 0, so 1; phfc_nums 100 gives 2.
                sb.AppendLine("AND case when isnull((select top 1 1 from u_sell(nolock) where cz_id>0 and cz_id=a.id),'')!='' then (case when isnull(a.znums,0)-isnull(d.phfc_nums,0)>0 then 1 else 2 END) else 0 END=@filter_states");
            }
            if (p.CheckParameter("filter_date"))
            {
                // filter_date picks the ranged column: 0 for crdate, 1 for chk_date, 2 for
                // sure_date. Any other value adds no date condition, and BETWEEN includes both
                // ends.
                if (p.Get("filter_date").Value == "0")
                {
                    sb.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    sb.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    sb.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }
            //style
            if (p.CheckParameter("filter_style"))
            {
                // Keeps a quotation only when one of its u_quotastyle rows matches the style
                // subquery from GetStyle, correlated on code = a.id.
                sb.AppendFormat(" AND EXISTS(SELECT top 1 1 FROM (SELECT code FROM dbo.u_quotastyle a WHERE exists({0})) b WHERE code=a.id)"
                    , p.GetStyle(1, "a.style_id"));
            }
            //setdpt
            if (p.CheckParameter("filter_setdpt"))
            {
                // A send-depot condition is appended in both branches; only the first argument to
                // GetSetdpt changes with whether filter_setdpt was sent. The receive-depot block
                // below follows the same pattern.
                sb.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
            }
            else
            {
                sb.AppendFormat(" and exists({0})", p.GetSetdpt(0, "a.setdepot_id"));
            }

            //getdpt
            if (p.CheckParameter("filter_getdpt"))
            {
                sb.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
            }
            else
            {
                sb.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id"));
            }

            //菜单
            if (p.MenuId == 3001009)
            {
                // Under menu id 3001009, both depots must share one parent, and that parent must
                // equal p.Parent_Id.
                sb.AppendLine(" and b.parentid = c.parentid and b.parentid = @parent_id");
            }


            if (p.CheckParameter("filter_search_text"))//单号查询
            {
                // Empty search text adds nothing. Otherwise a substring match on the code, either
                // depot's code or name, bill, or comment keeps the row.
                if (p.Get("filter_search_text").Value != "")
                {
                    sb.AppendLine(
    @"AND (
a.code like '%'+@filter_search_text+'%' 
OR c.depotid like '%'+@filter_search_text+'%' 
OR c.s_name like '%'+@filter_search_text+'%' 
OR b.depotid like '%'+@filter_search_text+'%' 
OR b.s_name like '%'+@filter_search_text+'%' 
OR a.bill like '%'+@filter_search_text+'%' 
OR a.comment like '%'+@filter_search_text+'%')");
                }
            }

            // When system parameter P1002033 is on, a quotation stays only if one of its styles
            // has a brand selected for @user_id in plat_user_brand. The other way it stays is if
            // it has states 0 and no u_quotastyle rows at all.
            if (p.SystemParams.GetBoolean("P1002033")) // 按用户品牌权限过滤
            {
                sb.AppendLine(
                 "\r\nAND EXISTS (" +
                 "\r\n    SELECT TOP 1 1" +
                 "\r\n    FROM (" +
                 "\r\n        SELECT k1.code" +
                 "\r\n        FROM dbo.u_quotastyle AS k1 (NOLOCK)" +
                 "\r\n        INNER JOIN (" +
                "\r\n\t        SELECT t1.id AS style_id " +
                 "\r\n            FROM b_style AS t1 (NOLOCK)" +
                 "\r\n            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id" +
                 "\r\n            WHERE t2.user_id = @user_id AND t2.selection = 1" +
                 "\r\n        ) AS k2 ON k1.style_id = k2.style_id" +
                 "\r\n        UNION ALL" +
                 "\r\n        SELECT s1.id AS code" +
                 "\r\n\t    FROM dbo.u_quota AS s1 (NOLOCK)" +
                 "\r\n\t    LEFT JOIN u_quotastyle AS s2 (NOLOCK) ON s2.code = s1.id" +
                 "\r\n\t    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' " +
                 "\r\n    ) AS r1" +
                 "\r\n\tWHERE r1.code = a.id" +
                 "\r\n)");
            }

            pt.Sql = sb.ToString();
            // Paging order puts the newest crdate first and breaks ties by code.
            pt.PrimaryKey = "crdate desc,code";
            // All six values are bound whether or not their clause was appended above.
            db.PageExecTempTable(pt, new
            {
                parent_id = p.Parent_Id,
                filter_states = p.Get("filter_states").Value,
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                user_id = p.User_Id
            });

            var sql = new StringBuilder();
            // refnums is phfc_nums, or 0 when there is none, and cynums is znums minus refnums.
            // Example: znums 100 and phfc_nums 30 give refnums 30 and cynums 70. Rows keep the
            // page order through sys_row_number.
            sql.AppendLine(string.Format(@"
SELECT a.id,CASE WHEN ISNULL((SELECT top 1 1 FROM u_sell WHERE cz_id=a.id),'')!='' 
                 THEN (CASE WHEN ISNULL(a.znums,0)-ISNULL(tb2.phfc_nums,0)>0 THEN 1 ELSE 2 END) ELSE 0 END AS states,
    a.code,a.selltype,a.salestype,a.set_date,tb2.setdepot_id,tb2.setdepot_name,tb2.depotid,tb2.depot_name,
    a.znums,a.spsums,ISNULL(tb2.phfc_nums,0) as refnums,ISNULL(a.znums,0) - ISNULL(tb2.phfc_nums,0) as cynums,
    a.cr_name,a.cr_date,a.chk_name,a.chk_date,a.sure_name,a.sure_date,
    a.bill,a.comment,f.wms_name
FROM {0} AS tb2
LEFT JOIN dbo.u_quota AS a on tb2.id = a.id
LEFT JOIN dbo.view_wms_states f ON f.wms_states = a.wms_states
ORDER BY tb2.sys_row_number", pt.MainTempTable));

            // The same pt object is returned, now carrying Data alongside the paging values set by
            // PageExecTempTable.
            pt.Data = db.Query(sql.ToString());
            return pt;
        }
        public bool existsSellforQuota(DbBase db, string quota_id)
        {
            // True when any sell bill references the quotation through a positive cz_id.
            return db.ExistsSql("select id from u_sell where cz_id > 0 and cz_id = @quota_id", new
            {
                quota_id = quota_id
            });
        }

        //读取对应供应商的打折扣比
        public decimal getdjkj_rate(DbBase db, object where)
        {
            // where must supply depot_id. The rate comes from the merchant that is the depot's
            // parent, and a NULL djkj_scale reads as 0.
            DbObject oMaster = db.QueryItem(@"SELECT isnull(b.djkj_scale ,0) as djkj_scale
FROM b_depot a,dbo.b_merchant b
WHERE a.parentid = b.id AND a.id = @depot_id;", where);
            return oMaster.GetDecimal("djkj_scale");
        }
        #endregion

        //读取报价单
        public DbObject GetQuota(DbBase db, string id)
        {
            return db.Single("select * from dbo.u_quota where id=@id", new { id = id });
        }

        //更新备货状态
        public void UpdateRefStates(DbBase db, int refstates, string quota_id)
        {
            // The value lands in wms_states, which QueryQuota's second query turns into wms_name
            // through view_wms_states.
            db.Update("u_quota", new { wms_states = refstates }, new { id = quota_id });
        }

        public void AddSell(DbBase db, object data)
        {
            db.Insert("u_sell", data);
        }

        //判断是否存在形式发票表中
        public DbObject formrefbill(DbBase db, string id, int reftype, int dtype)
        {
            // Yields a row with op = 1 when u_form_ref holds this code with the given reftype and
            // dtype.
            return db.Single("SELECT 1 as op FROM u_form_ref WHERE code =@id AND reftype = '" + reftype + "' AND dtype ='" + dtype + "'", new
            {
                id = id
            });
        }

        public void AddFromRef(DbBase db, object data)
        {
            db.Insert("u_form_ref", data);
        }

        //修改引用次数
        public void UptFromRef(DbBase db, string id, int reftype)
        {
            // Adds one to refcount, treating NULL as 0, on every row matching the code and
            // reftype.
            db.Execute("UPDATE u_form_ref SET refcount=ISNULL(refcount,0)+1 WHERE code=@id and reftype=@reftype", new
            {
                id = id,
                reftype = reftype
            });
        }

        //获取报价单明细
        public DbArray GetQuotaSub(DbBase db, string quota_id, string setdepot_id, CloudParamEntity p)
        {
            // Every shape shares two CTEs. sub sums quotation details per clothing item. cysub
            // sums the quantities already in confirmed (sure > 0) sell bills created by reference
            // (byref = 1) from this quotation. Remaining is sub minus cysub.
            var sb = new StringBuilder();

            if (p.CheckParameter("filter_ref_pnum")) // 发货仓负数
            {
                // Remaining is capped by p_num at the sending depot. Example: quoted 10 and sold 4
                // leave 6; p_num 5 yields 5, and p_num 8 yields 6. Items with no stock row fail
                // cc.p_num > 0 because it compares NULL, so they are dropped along with zero or
                // negative stock.
                sb.AppendLine(
@"WITH sub AS 
(	
SELECT a.clothing_id,b.style_id,b.color_id,b.size_id,SUM(a.nums) AS nums,MAX(a.j_cost) AS j_cost,
		MAX(a.x_price) AS x_price,MAX(a.j_price) AS j_price,MAX(a.discount) AS discount,
		MAX(a.s_price) AS s_price,MAX(a.comment) AS comment
FROM u_quotasub a 
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE a.code=@quota_id
GROUP BY a.clothing_id,b.style_id,b.color_id,b.size_id
	),
cysub AS
(
SELECT b.clothing_id,c.style_id,c.color_id,c.size_id,SUM(b.nums) AS nums
FROM dbo.u_sell a
INNER JOIN dbo.u_sellsub b ON a.id=b.code
INNER JOIN dbo.b_clothing c ON b.clothing_id=c.id
WHERE a.byref=1 AND a.sure>0 AND a.cz_id=@quota_id
GROUP BY b.clothing_id,c.style_id,c.color_id,c.size_id
	),
stock AS 
(
SELECT a.clothing_id,b.style_id,b.color_id,b.size_id,a.p_num
FROM view_b_stock a
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE depot_id=@setdepot_id
	)
SELECT aa.clothing_id,aa.style_id,aa.color_id,aa.size_id,
	CASE WHEN ISNULL(aa.nums,0)-ISNULL(bb.nums,0) > cc.p_num 
		THEN cc.p_num ELSE ISNULL(aa.nums,0)-ISNULL(bb.nums,0) END AS nums,
	aa.j_cost,aa.x_price,aa.j_price,aa.discount,aa.s_price,aa.comment
FROM sub aa
LEFT JOIN cysub bb ON aa.clothing_id=bb.clothing_id
LEFT JOIN stock cc ON aa.clothing_id=cc.clothing_id
WHERE cc.p_num > 0 and CASE WHEN ISNULL(aa.nums,0)-ISNULL(bb.nums,0) > cc.p_num 
		THEN cc.p_num ELSE ISNULL(aa.nums,0)-ISNULL(bb.nums,0) END>0");

                if (p.CheckParameter("filter_ref_style"))
                {
                    // The style permission subquery joins the final WHERE of the statement just
                    // appended, through aa.style_id.
                    sb.AppendFormat(" AND EXISTS({0})", UserPowerData.GetStyle(p.UserId, 1, "aa.style_id"));
                }
            }

            // Same as the p_num branch but capped by k_num. If both stock filters are set, both
            // statements run in one batch and the caller reads the first (p_num) result.
            if (p.CheckParameter("filter_ref_knum")) // 发货仓正数
            {
                // The leading semicolon ends any statement before it, since a WITH clause cannot
                // follow another statement in the same batch without one.
                sb.AppendLine(
@";WITH sub AS 
(	
SELECT a.clothing_id,b.style_id,b.color_id,b.size_id,SUM(a.nums) AS nums,MAX(a.j_cost) AS j_cost,
		MAX(a.x_price) AS x_price,MAX(a.j_price) AS j_price,MAX(a.discount) AS discount,
		MAX(a.s_price) AS s_price,MAX(a.comment) AS comment
FROM u_quotasub a 
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE a.code=@quota_id
GROUP BY a.clothing_id,b.style_id,b.color_id,b.size_id
	),
cysub AS
(
SELECT b.clothing_id,c.style_id,c.color_id,c.size_id,SUM(b.nums) AS nums
FROM dbo.u_sell a
INNER JOIN dbo.u_sellsub b ON a.id=b.code
INNER JOIN dbo.b_clothing c ON b.clothing_id=c.id
WHERE a.byref=1 AND a.sure>0 AND a.cz_id=@quota_id
GROUP BY b.clothing_id,c.style_id,c.color_id,c.size_id
	),
stock AS 
(
SELECT a.clothing_id,b.style_id,b.color_id,b.size_id,a.k_num
FROM view_b_stock a
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE depot_id=@setdepot_id
	)
SELECT aa.clothing_id,aa.style_id,aa.color_id,aa.size_id,
	CASE WHEN ISNULL(aa.nums,0)-ISNULL(bb.nums,0) > cc.k_num 
		THEN cc.k_num ELSE ISNULL(aa.nums,0)-ISNULL(bb.nums,0) END AS nums,
	aa.j_cost,aa.x_price,aa.j_price,aa.discount,aa.s_price,aa.comment
FROM sub aa
LEFT JOIN cysub bb ON aa.clothing_id=bb.clothing_id
LEFT JOIN stock cc ON aa.clothing_id=cc.clothing_id
WHERE cc.k_num >0 and CASE WHEN ISNULL(aa.nums,0)-ISNULL(bb.nums,0) > cc.k_num 
		THEN cc.k_num ELSE ISNULL(aa.nums,0)-ISNULL(bb.nums,0) END>0");

                if (p.CheckParameter("filter_ref_style"))
                {
                    sb.AppendFormat(" AND EXISTS({0})", UserPowerData.GetStyle(p.UserId, 1, "aa.style_id"));
                }
            }


            // Without a stock filter, remaining is not capped. A row is kept when ABS(quoted)
            // minus ABS(sold) is positive, so negative quantities carry over too. Example: quoted
            // -5 and sold -2 give 5 - 2 = 3 > 0 and nums -3.
            if (!p.CheckParameter("filter_ref_pnum") && !p.CheckParameter("filter_ref_knum")) // 从报价单明细带入
            {
                sb.AppendLine(
@"WITH sub AS 
(	
SELECT a.clothing_id,b.style_id,b.color_id,b.size_id,SUM(a.nums) AS nums,MAX(a.j_cost) AS j_cost,
		MAX(a.x_price) AS x_price,MAX(a.j_price) AS j_price,MAX(a.discount) AS discount,
		MAX(a.s_price) AS s_price,MAX(a.comment) AS comment
FROM u_quotasub a 
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE a.code=@quota_id
GROUP BY a.clothing_id,b.style_id,b.color_id,b.size_id
	),
cysub AS
(
SELECT b.clothing_id,c.style_id,c.color_id,c.size_id,SUM(b.nums) AS nums
FROM dbo.u_sell a
INNER JOIN dbo.u_sellsub b ON a.id=b.code
INNER JOIN dbo.b_clothing c ON b.clothing_id=c.id
WHERE a.byref=1 AND a.sure>0 AND a.cz_id=@quota_id
GROUP BY b.clothing_id,c.style_id,c.color_id,c.size_id
	)
SELECT aa.clothing_id,aa.style_id,aa.color_id,aa.size_id,
	ISNULL(aa.nums,0)-ISNULL(bb.nums,0) AS nums,
	aa.j_cost,aa.x_price,aa.j_price,aa.discount,aa.s_price,aa.comment
FROM sub aa
LEFT JOIN cysub bb ON aa.clothing_id=bb.clothing_id
WHERE 1=1 and ABS(ISNULL(aa.nums,0))-ABS(ISNULL(bb.nums,0))>0
--WHERE 1=1 and ISNULL(aa.nums,0)-ISNULL(bb.nums,0)>0
");

                if (p.CheckParameter("filter_ref_style"))
                {
                    sb.AppendFormat(" AND EXISTS({0})", UserPowerData.GetStyle(p.UserId, 1, "aa.style_id"));
                }
            }

            // setdepot_id is bound even for the plain shape, which never reads it.
            return db.Query(sb.ToString(),
            new
            {
                quota_id = quota_id,
                setdepot_id = setdepot_id
            });
        }

        //写入明细
        public void AddSellSub(DbBase db, object data)
        {
            db.Insert("u_sellsub", data);
        }

        //生成款式表
        public void AddSellStyle(DbBase db, object data)
        {
            db.Insert("u_sellstyle", data);
        }

        //读取款式表
        public DbArray GetSellStyle(DbBase db, string id)
        {
            // Collapses sell details to one row per style. boxid numbers the styles from 1 in
            // styleid order, and id is the largest style_code among the style's details.
            string sql = @"SELECT ROW_NUMBER()OVER(ORDER BY c.styleid) AS boxid,
	MAX(a.style_code) AS id,b.style_id,SUM(a.nums) AS nums,
	MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,
	MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,MAX(a.comment) AS comment	
FROM u_sellsub a
INNER JOIN dbo.b_clothing b ON b.id=a.clothing_id
INNER JOIN dbo.b_style c ON b.style_id=c.id
WHERE a.clothing_id=b.id AND a.code=@id
GROUP BY b.style_id,c.styleid";

            return db.Query(sql, new
            {
                id = id
            });
        }

        //读取单据信息
        public DbObject GetSellSummany(DbBase db, string id)
        {
            // znums sums quantities, and each other total sums quantity times its price. Example:
            // rows of 3 at s_price 10 and 2 at s_price 20 give spsums 70. A bill with no detail
            // rows gets NULL totals, since SQL SUM over no rows is NULL.
            return db.Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_sellsub where code=@id
             ", new
            {
                id = id
            });
        }

        //更新单据信息
        public void UpdateSummany(DbBase db, object data, string code)
        {
            // Writes the given columns onto the sell bill whose id equals code.
            db.Update("u_sell", data, new
            {
                id = code
            });
        }

        //读取物流信息
        public DbObject GetLogistics(DbFactory db, string id)
        {
            // Unlike most methods here, this one and AddLogisticeItem take a DbFactory rather than
            // a DbBase.
            return db.QueryItem("select * from u_logistics where code = @id", new
            {
                id = id
            });
        }

        //新增物流信息
        public void AddLogisticeItem(DbFactory db, object data)
        {
            db.Insert("u_logistics", data);
        }

        //打印
        public System.Data.DataTable GetSellItem(DbBase db, string id)
        {
            var sb = new StringBuilder();
            // Both depot joins are inner joins, so a sell bill whose setdepot_id or depot_id has
            // no b_depot row returns no row for printing.
            sb.AppendLine(
@"SELECT a.*,b.depotid AS setdepotid,b.s_name AS setdepot_name,
	c.depotid AS depotid,c.s_name AS depot_name
FROM dbo.u_sell a
INNER JOIN dbo.b_depot b ON a.setdepot_id=b.id
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
WHERE a.id=@id");

            return db.QueryTable(sb.ToString(),
    new
    {
        id = id
    });
        }
    }
}
