/*
 * Manages monthly cost-calculation bills: one u_cost_calc header per calc_yearmonth, and
 * u_cost_calcsub rows per style that carry the header id as code. GetYearMonth picks the next
 * month to calculate. Calc aggregates b_stock_records_nums_mcost by style and merges opening,
 * period and closing figures into a bill's rows. Calc takes opening figures from the previous
 * month's bill only when that bill has sure>0. WriteBackBillJCost copies the closing cost prices
 * into confirmed business documents. StockQuery and StycostQuery recompute a month's stock and
 * compare it with that month's confirmed bill.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Cloud.Public;
using Cloud.Public.Entity;
namespace BRARINO.Finance.DataAccess
{
    public class DAMCostCalc
    {
        /// <summary>
        /// Builds a paged list of bill headers, appending one condition for each filter that p
        /// carries.
        /// </summary>
        public DbPageTable GetBillsPager(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(@"SELECT 
a.id,
a.states,
a.code,
a.calc_yearmonth,
a.comment,
a.cr_name,
a.chk_name,
a.sure_name,
a.cr_date,
a.chk_date,
a.sure_date

FROM u_cost_calc a 
");
            // 1=1 lets every optional condition below begin with "and", whether or not an earlier
            // condition was added.
            sb.AppendLine(" WHERE 1=1 ");
            if (p.CheckParameter("filter_states"))
            {
                sb.AppendLine("and a.states=@filter_states");
            }
            if (p.CheckParameter("filter_cr_user"))
            {
                // The filter_cr_user flag only switches this condition on; the name compared is
                // p.UserName, bound as filter_username.
                sb.AppendLine("and a.cr_name = @filter_username");
            }
            // filter_date chooses which column the begdate–enddate range applies to: "0" is
            // cr_date, "1" is chk_date and "2" is sure_date; any other value adds no date
            // condition.
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    sb.AppendLine(" and a.cr_date between @filter_begdate and @filter_enddate");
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
            if (p.CheckParameter("filter_style"))
            {
                // Keeps headers that have at least one u_cost_calcsub row matching the condition
                // text from p.GetStyle(1, "a.style_id"). Inside the subquery, a is u_cost_calcsub,
                // while code=a.id refers back to the outer header.
                sb.AppendFormat(" AND EXISTS(SELECT top 1 1 FROM (SELECT a.code FROM u_cost_calcsub a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }
            if (p.CheckParameter("filter_search_text"))
            {
                sb.AppendLine(@" and (a.code like '%'+@filter_search_text+'%'
                    or a.comment like '%'+@filter_search_text+'%')");
            }
            pt.Sql = sb.ToString();
            pt.PrimaryKey = "cr_date desc";
            // All five parameters are passed whether or not their condition was appended;
            // filter_states is converted with ToInt32.
            return db.PageQuery(pt, new
            {
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                filter_username = p.UserName
            });
        }
        public void UpdateBill(DbBase db, object data,string id)
        {
            db.Update("u_cost_calc", data, new { id = id });
        }
        public void AddBill(DbBase db, object data)
        {
            db.Insert("u_cost_calc", data);
        }
        public DbObject GetBillInfo(DbBase db, string id)
        {
            string sql = string.Format(@"
select a.*
from u_cost_calc a
where a.id=@id
");
            return db.QueryItem(sql, new { id = id });
        }
        /// <summary>
        /// Returns the later of u_cost_config.beg_yearmonth and the month after the latest
        /// confirmed bill (sure&gt;0), both as seven-character text compared by MAX. The second
        /// branch appends "-01", adds one month and keeps the first seven characters of the
        /// style-120 text, so month 04 becomes 05 and month 12 rolls into 01 of the next year. With
        /// no confirmed bill that branch yields NULL, which MAX ignores, leaving the configured
        /// start month.
        /// </summary>
        public DbObject GetYearMonth(DbBase db)
        {
            string sql = string.Format(@"
  SELECT MAX(a.calc_yearmonth)AS calc_yearmonth
  FROM(
	  select beg_yearmonth as calc_yearmonth from u_cost_config
	  union all
      select CAST(CONVERT(VARCHAR(100),DATEADD(month,1,max(calc_yearmonth)+'-01'),120) AS VARCHAR(7)) as calc_yearmonth 
	    from u_cost_calc
		where sure>0
  )a
");
            return db.QueryItem(sql, new { });
        }
        /// <summary>
        /// Sets one row's closing cost price and recomputes its closing amount from the stored
        /// qm_nums. For example, price 12.5 with qm_nums 4 gives 50; a NULL qm_nums leaves the
        /// amount NULL.
        /// </summary>
        public void EditSub(DbBase db,string id,decimal qm_cost_price)
        {
            string sql = string.Format(@"
UPDATE A SET A.qm_cost_price=@qm_cost_price,a.qm_cost_sums=@qm_cost_price*a.qm_nums
FROM u_cost_calcsub A
WHERE A.id=@id 
");
            db.Execute(sql, new { id = id, qm_cost_price = qm_cost_price });
        }
        /// <summary>
        /// Recalculates every style's figures for bill code over beg_date..end_date in one batch
        /// and writes them into u_cost_calcsub. Each style reachable from B_CLOTHING gets a row
        /// even without stock records, because the records are LEFT JOINed; such a style's sums are
        /// NULL. Rows of this bill whose style is absent from #data are left untouched, since the
        /// MERGE has no clause for unmatched target rows.
        /// </summary>
        public void Calc(DbBase db,string beg_date,string end_date,string code)
        {
            // Each temp table is dropped first only when object_id finds it, so a rerun on the
            // same connection does not fail on SELECT INTO. qc_nums is the io_type-signed sum of
            // NUMS before beg_date; the period columns sum NUMS, or NUMS*S_PRICE, per formtype set
            // within the range. Styles with a confirmed previous-month bill take its closing
            // quantity, price and amount as their opening figures; other styles keep the computed
            // quantity, priced at B_STYLE.j_cost. The closing price divides opening plus in-depot
            // minus out-depot amounts by the same quantities, and falls back to j_cost when the
            // result is zero or NULL.
            string sql = string.Format(@"
  IF object_id('tempdb..#data')<>0 drop table #data;
  SELECT bb.style_id,
  SUM(CASE WHEN (AA.sure_date<@beg_date) THEN AA.io_type*AA.NUMS END) AS qc_nums,
  CAST(0 AS DECIMAL(18,6)) AS qc_cost_price,
  CAST(0 AS DECIMAL(18,6)) AS qc_cost_sums,
  SUM(CASE WHEN AA.formtype IN(1) AND (AA.sure_date BETWEEN @beg_date AND @end_date) THEN AA.NUMS END) AS bq_indepot_nums,
  SUM(CASE WHEN AA.formtype IN(1) AND (AA.sure_date BETWEEN @beg_date AND @end_date) THEN AA.NUMS*AA.S_PRICE END) AS bq_indepot_sums,
  SUM(CASE WHEN AA.formtype IN(5,7,9,11) AND (AA.sure_date BETWEEN @beg_date AND @end_date) THEN AA.NUMS END) AS bq_get_nums,
  SUM(CASE WHEN AA.formtype IN(4,6,7,10) AND (AA.sure_date BETWEEN @beg_date AND @end_date) THEN AA.NUMS END) AS bq_set_nums,
  SUM(CASE WHEN AA.formtype IN(12) AND (AA.sure_date BETWEEN @beg_date AND @end_date) THEN AA.NUMS END) AS bq_retail_nums,
  SUM(CASE WHEN AA.formtype IN(2) AND (AA.sure_date BETWEEN @beg_date AND @end_date) THEN AA.NUMS END) AS bq_outdepot_nums,
  SUM(CASE WHEN AA.formtype IN(2) AND (AA.sure_date BETWEEN @beg_date AND @end_date) THEN AA.NUMS*AA.S_PRICE END) AS bq_outdepot_sums,
  SUM(CASE WHEN AA.formtype IN(13) AND (AA.sure_date BETWEEN @beg_date AND @end_date) THEN AA.NUMS END) AS pc_nums,
  CAST(0 AS INT) AS qm_nums,
  CAST(0 AS DECIMAL(18,6)) AS qm_cost_price,
  CAST(0 AS DECIMAL(18,6)) AS qm_cost_sums
  INTO #data
  FROM B_CLOTHING BB(NOLOCK) LEFT JOIN b_stock_records_nums_mcost AA ON (BB.ID=AA.clothing_id AND AA.sure_date<=@end_date)
  GROUP BY BB.style_id

  IF object_id('tempdb..#data_qc')<>0 drop table #data_qc;
  SELECT B.style_id,B.qm_nums,B.qm_cost_price,B.qm_cost_sums INTO #data_qc
  FROM u_cost_calc A INNER JOIN u_cost_calcsub B ON A.id=B.code
  WHERE A.sure>0 AND A.calc_yearmonth=CAST(CONVERT(VARCHAR(100),DATEADD(M,-1,@beg_date),120) AS VARCHAR(7))

  --1.更新期初成本单价为当前款式档案j_cost.
  UPDATE A SET A.qc_cost_price=B.j_cost,A.qc_cost_sums=A.qc_nums*B.j_cost
  FROM #data A INNER JOIN B_STYLE B(NOLOCK) ON A.style_id=B.ID
  WHERE NOT EXISTS(SELECT 1 FROM #data_qc AA WHERE AA.style_id=A.style_id)

  --2.更新期初为上个月的计算单据的期末数据.
  UPDATE A SET A.qc_nums=B.qm_nums,A.qc_cost_price=B.qm_cost_price,A.qc_cost_sums=B.qm_cost_sums 
  FROM #data A INNER JOIN #data_qc B ON A.style_id=B.style_id

  --3.更新期末数量/成本单价
  UPDATE A SET A.qm_nums=NULLIF(ISNULL(A.qc_nums,0)+ISNULL(A.bq_indepot_nums,0)+ISNULL(A.bq_get_nums,0)
							-ISNULL(A.bq_set_nums,0)-ISNULL(A.bq_outdepot_nums,0)-ISNULL(A.bq_retail_nums,0)
							+ISNULL(A.pc_nums,0),0),
			  A.qm_cost_price=(ISNULL(A.qc_cost_sums,0)+ISNULL(A.bq_indepot_sums,0)-ISNULL(A.bq_outdepot_sums,0))*1.0000/NULLIF(ISNULL(A.qc_nums,0)+ISNULL(A.bq_indepot_nums,0)-ISNULL(A.bq_outdepot_nums,0),0)
  FROM #data A

  --4.如果算出来的成本单价为0或者NULL，需要更新为当前档案里的J_COST。
  UPDATE A SET A.qm_cost_price=B.j_cost
  FROM #data A INNER JOIN B_STYLE B(NOLOCK) ON A.style_id=B.ID
  WHERE ISNULL(A.qm_cost_price,0)=0

  --5.更新期末成本金额
  UPDATE A SET A.qm_cost_sums=NULLIF(a.qm_nums*a.qm_cost_price,0)
  FROM #data A

  --6.回写本次计算单据
  MERGE INTO u_cost_calcsub AS AA
  USING(SELECT * FROM #data)BB ON (AA.CODE=@code AND AA.STYLE_ID=BB.STYLE_ID)
  WHEN MATCHED THEN UPDATE SET AA.qc_nums=BB.qc_nums,AA.qc_cost_price=BB.qc_cost_price,AA.qc_cost_sums=BB.qc_cost_sums,
  AA.bq_indepot_nums=BB.bq_indepot_nums,AA.bq_indepot_sums=BB.bq_indepot_sums,AA.bq_get_nums=BB.bq_get_nums,AA.bq_set_nums=BB.bq_set_nums,
  AA.bq_retail_nums=BB.bq_retail_nums,AA.bq_outdepot_nums=BB.bq_outdepot_nums,AA.bq_outdepot_sums=BB.bq_outdepot_sums,AA.pc_nums=BB.pc_nums,
  AA.qm_nums=BB.qm_nums,AA.qm_cost_price=BB.qm_cost_price,AA.qm_cost_sums=BB.qm_cost_sums,AA.BY_CALC=1
  WHEN NOT MATCHED THEN INSERT([id],[code],[style_id],[qc_nums],[qc_cost_price],[qc_cost_sums],[bq_indepot_nums],[bq_indepot_sums],[bq_get_nums],[bq_set_nums],[bq_retail_nums],[bq_outdepot_nums],[bq_outdepot_sums],[pc_nums],[qm_nums],[qm_cost_price],[qm_cost_sums],[by_calc])
  VALUES(dbo.func_newid(),@code,BB.STYLE_ID,BB.[qc_nums],BB.[qc_cost_price],BB.[qc_cost_sums],BB.[bq_indepot_nums],BB.[bq_indepot_sums],BB.[bq_get_nums],BB.[bq_set_nums],BB.[bq_retail_nums],BB.[bq_outdepot_nums],BB.[bq_outdepot_sums],BB.[pc_nums],NULLIF(BB.[qm_nums],0),BB.[qm_cost_price],NULLIF(BB.[qm_cost_sums],0),1);


");
            // Example: opening 10 units at 20 (amount 200), in-depot 5 units worth 130 and nothing
            // else give a closing quantity of 15. The closing price is (200+130)/15 = 22, so the
            // closing amount is 330. A closing quantity or amount of zero is stored as NULL.
            db.Execute(sql, new { beg_date = beg_date, end_date = end_date, code = code });
        }
        /// <summary>
        /// Writes bill code's closing cost prices into the documents of mainTable that are
        /// confirmed (SURE&gt;0) with SURE_DATE in the range. mainTable must pass CheckTableName,
        /// which throws otherwise. The two detail tables are named by appending "style" and "sub",
        /// so main table X uses Xstyle and Xsub.
        /// </summary>
        public void WriteBackBillJCost(DbBase db,string beg_date, string end_date, string code,string mainTable)
        {
            CheckTableName(mainTable);
            string subTable1 = mainTable + "style";
            string subTable2 = mainTable + "sub";
            // The steps must run in this order. First, detail rows get J_COST from the calcsub row
            // for their clothing's style. Next, style rows copy J_COST from a detail row whose
            // STYLE_CODE equals their id. Last, each header's JCSUMS becomes the sum of
            // J_COST*NUMS over its detail rows. Detail rows whose style has no row in bill code
            // keep their old J_COST, because the joins are inner.
            string sql = string.Format(@"
--业务单据ID
IF object_id('tempdb..#data')<>0 drop table #data;
SELECT A.ID INTO #data FROM {0} A 
WHERE A.SURE_DATE BETWEEN @beg_date AND @end_date AND A.SURE>0

--SUB表
UPDATE A SET A.J_COST=D.QM_COST_PRICE
FROM {2} A INNER JOIN #data B ON A.CODE=B.ID
INNER JOIN B_CLOTHING C ON A.CLOTHING_ID=C.ID
INNER JOIN u_cost_calcsub D ON C.STYLE_ID=D.STYLE_ID
WHERE D.CODE=@code

--STYLE表
UPDATE A SET A.J_COST=C.J_COST
FROM {1} A INNER JOIN #data B ON A.CODE=B.ID
INNER JOIN {2} C ON (C.CODE=B.ID AND C.STYLE_CODE=A.ID)

--主表更新合计jcsums
UPDATE A SET A.JCSUMS=B.JCSUMS
FROM {0} A INNER JOIN (
    SELECT BB.CODE,SUM(BB.J_COST*BB.NUMS) AS JCSUMS FROM {2} BB 
    WHERE BB.CODE IN(SELECT CC.ID FROM #data CC)
    GROUP BY BB.CODE
)B ON A.ID=B.CODE
WHERE A.ID IN(SELECT AA.ID FROM #data AA)

", mainTable, subTable1,subTable2);
            db.Execute(sql, new { beg_date = beg_date, end_date = end_date, code = code });
        }
        /// <summary>
        /// The left join to b_style keeps calcsub rows whose style_id has no style record, with
        /// NULL style columns.
        /// </summary>
        public DbArray GetStyle(DbBase db, string code)
        {
            string sql = string.Format(@"
select a.*,b.styleid,b.s_name as stylename,b.helpid
from u_cost_calcsub a left join b_style b on a.style_id=b.id
where a.code=@code
");
            return db.Query(sql, new { code = code });
        }
        /// <summary>
        /// Removes the header and its detail rows, linked by code = header id, in one batch using
        /// the same id parameter.
        /// </summary>
        public int Del(DbBase db,string id)
        {
            return db.Execute(@"
delete from u_cost_calc where id=@id;
delete from u_cost_calcsub where code=@id;
", new { id = id });
        }
        public int Edit(DbBase db,object values,object where)
        {
            return db.Update("u_cost_calc", values, where);
        }
        /// <summary>
        /// The table name is checked before being formatted in, because identifiers cannot be bound
        /// as parameters. The result holds at most one row, so a non-empty result shows that some
        /// row has code equal to id.
        /// </summary>
        public DbArray GetBillSubs(DbBase db,string tablename,string id)
        {
            string sql = string.Format(@"
select top 1 id from {0} where code=@id; 
", CheckTableName(tablename));
            return db.Query(sql, new { id = id });
        }
        public DbObject GetBillStates(DbBase db, string tablename, string id)
        {
            string sql = string.Format(@"
select [states],calc_yearmonth from {0} where id=@id; 
", CheckTableName(tablename));
            return db.QueryItem(sql, new { id = id });
        }
        /// <summary>
        /// Rebuilds one month's stock per style, valued at x_price, and compares it with the
        /// confirmed bill for calc_yearmonth. AddPowerStyle(p) goes into the builder before the SQL
        /// text, and the SQL reads styles only from #sty, which this text does not create.
        /// </summary>
        public DbArray StockQuery(DbBase db,CloudParamEntity p,string beg_date, string end_date, string calc_yearmonth)
        {
            SqlBuilderEntity s = new SqlBuilderEntity(db);
            s.AddPowerStyle(p);
            // qm_ionums uses the same quantity formula as Calc, and qm_ioxpsums applies it to the
            // x_price amounts; zero totals become NULL. cy_nums and cy_sums are those totals minus
            // the bill's qm_nums and qm_cost_sums, with a missing side counted as 0, so 15 units
            // against a bill of 12 gives cy_nums 3. The final inner join drops styles without a
            // B_STYLE row.
            s.AppendLine(string.Format(@"

  IF object_id('tempdb..#data')<>0 drop table #data;
  SELECT bb.style_id,
  SUM(CASE WHEN (AA.sure_date<@beg_date) THEN AA.io_type*AA.NUMS END) AS qc_nums,
  SUM(CASE WHEN (AA.sure_date<@beg_date) THEN AA.io_type*AA.NUMS*AA.x_price END) AS qc_xpsums,
  SUM(CASE WHEN AA.formtype IN(1) AND (AA.sure_date BETWEEN @beg_date AND @end_date) THEN AA.NUMS END) AS bq_indepot_nums,
  SUM(CASE WHEN AA.formtype IN(1) AND (AA.sure_date BETWEEN @beg_date AND @end_date) THEN AA.NUMS*AA.x_price END) AS bq_indepot_xpsums,
  SUM(CASE WHEN AA.formtype IN(5,7,9,11) AND (AA.sure_date BETWEEN @beg_date AND @end_date) THEN AA.NUMS END) AS bq_get_nums,
  SUM(CASE WHEN AA.formtype IN(5,7,9,11) AND (AA.sure_date BETWEEN @beg_date AND @end_date) THEN AA.NUMS*AA.x_price END) AS bq_get_xpsums,
  SUM(CASE WHEN AA.formtype IN(2) AND (AA.sure_date BETWEEN @beg_date AND @end_date) THEN AA.NUMS END) AS bq_outdepot_nums,
  SUM(CASE WHEN AA.formtype IN(2) AND (AA.sure_date BETWEEN @beg_date AND @end_date) THEN AA.NUMS*AA.x_price END) AS bq_outdepot_xpsums,
  SUM(CASE WHEN AA.formtype IN(4,6,7,10) AND (AA.sure_date BETWEEN @beg_date AND @end_date) THEN AA.NUMS END) AS bq_set_nums,
  SUM(CASE WHEN AA.formtype IN(4,6,7,10) AND (AA.sure_date BETWEEN @beg_date AND @end_date) THEN AA.NUMS*AA.x_price END) AS bq_set_xpsums,
  SUM(CASE WHEN AA.formtype IN(12) AND (AA.sure_date BETWEEN @beg_date AND @end_date) THEN AA.NUMS END) AS bq_retail_nums,
  SUM(CASE WHEN AA.formtype IN(12) AND (AA.sure_date BETWEEN @beg_date AND @end_date) THEN AA.NUMS*AA.x_price END) AS bq_retail_xpsums,
  SUM(CASE WHEN AA.formtype IN(13) AND (AA.sure_date BETWEEN @beg_date AND @end_date) THEN AA.NUMS END) AS pc_nums,
  SUM(CASE WHEN AA.formtype IN(13) AND (AA.sure_date BETWEEN @beg_date AND @end_date) THEN AA.NUMS*AA.x_price END) AS pc_xpsums,
  CAST(0 AS INT) AS calccost_nums,
  CAST(0 AS DECIMAL(18,6)) AS calccost_sums,
  CAST(0 AS INT) AS cy_nums,
  CAST(0 AS DECIMAL(18,6)) AS cy_sums,
  CAST(0 AS INT) AS qm_ztnums,
  CAST(0 AS DECIMAL(18,6)) AS qm_ztxpsums,
  CAST(0 AS INT) AS qm_ionums,--历史库存
  CAST(0 AS DECIMAL(18,6)) AS qm_ioxpsums,--历史库存现价金额
  CAST(0 AS INT) AS qm_nums,
  CAST(0 AS DECIMAL(18,6)) AS qm_xpsums
  INTO #data
  FROM B_CLOTHING BB(NOLOCK) LEFT JOIN b_stock_records_nums_mcost AA ON (BB.ID=AA.clothing_id AND AA.sure_date<=@end_date)
  WHERE EXISTS(SELECT 1 FROM #sty aa where aa.id=bb.style_id)
  GROUP BY BB.style_id

  --1.更新计算单据里的成本单价和成本金额 到临时表
  IF object_id('tempdb..#data_calc')<>0 drop table #data_calc;
  SELECT B.style_id,B.qm_nums as calccost_nums,B.qm_cost_sums as calccost_sums INTO #data_calc
  FROM u_cost_calc A INNER JOIN u_cost_calcsub B ON A.id=B.code
  WHERE A.sure>0 AND A.calc_yearmonth=@calc_yearmonth

  --2.更新历史库存/历史库存现价金额
  UPDATE A SET A.qm_ionums=NULLIF(ISNULL(A.qc_nums,0)+ISNULL(A.bq_indepot_nums,0)+ISNULL(A.bq_get_nums,0)
							-ISNULL(A.bq_set_nums,0)-ISNULL(A.bq_outdepot_nums,0)-ISNULL(A.bq_retail_nums,0)
							+ISNULL(A.pc_nums,0),0),
               A.qm_ioxpsums=NULLIF(ISNULL(A.qc_xpsums,0)+ISNULL(A.bq_indepot_xpsums,0)+ISNULL(A.bq_get_xpsums,0)
							-ISNULL(A.bq_set_xpsums,0)-ISNULL(A.bq_outdepot_xpsums,0)-ISNULL(A.bq_retail_xpsums,0)
							+ISNULL(A.pc_xpsums,0),0)
  FROM #data A

  --3.更新成本差异
  UPDATE A SET A.calccost_nums=B.calccost_nums,A.calccost_sums=B.calccost_sums,
               A.cy_nums=ISNULL(A.qm_ionums,0)-ISNULL(B.calccost_nums,0),
               A.cy_sums=ISNULL(A.qm_ioxpsums,0)-ISNULL(B.calccost_sums,0)
  FROM #data A LEFT JOIN #data_calc B ON A.style_id=B.style_id

  --更新在途



   SELECT A.*,B.styleid,B.S_NAME AS stylename,B.x_price FROM #data A INNER JOIN B_STYLE B(nolock) ON A.STYLE_ID=B.ID

"));
            return s.Query(new
            {
                beg_date = beg_date,
                end_date = end_date,
                calc_yearmonth = calc_yearmonth
            });
        }
        /// <summary>
        /// Does the same per-style rebuild as StockQuery, but values each record at its j_cost and
        /// checks the result against the bill's cost figures for calc_yearmonth.
        /// </summary>
        public DbArray StycostQuery(DbBase db, CloudParamEntity p, string beg_date, string end_date, string calc_yearmonth)
        {
            SqlBuilderEntity s = new SqlBuilderEntity(db);
            s.AddPowerStyle(p);
            // For styles with a bill row, the opening amount is replaced by the bill's
            // qc_cost_sums, and the closing amount is qm_ionums times the bill's closing price.
            // Styles without a bill row keep the computed opening amount and a closing amount of
            // 0. Example: 15 units at a bill price of 22 give 330, and a bill amount of 264 leaves
            // cy_sums at 66.
            s.AppendLine(string.Format(@"

  IF object_id('tempdb..#data')<>0 drop table #data;
  SELECT bb.style_id,
  SUM(CASE WHEN (AA.sure_date<@beg_date) THEN AA.io_type*AA.NUMS END) AS qc_nums,
  SUM(CASE WHEN (AA.sure_date<@beg_date) THEN AA.io_type*AA.NUMS*AA.j_cost END) AS qc_jcsums,
  SUM(CASE WHEN AA.formtype IN(1) AND (AA.sure_date BETWEEN @beg_date AND @end_date) THEN AA.NUMS END) AS bq_indepot_nums,
  SUM(CASE WHEN AA.formtype IN(1) AND (AA.sure_date BETWEEN @beg_date AND @end_date) THEN AA.NUMS*AA.j_cost END) AS bq_indepot_jcsums,
  SUM(CASE WHEN AA.formtype IN(5,7,9,11) AND (AA.sure_date BETWEEN @beg_date AND @end_date) THEN AA.NUMS END) AS bq_get_nums,
  SUM(CASE WHEN AA.formtype IN(5,7,9,11) AND (AA.sure_date BETWEEN @beg_date AND @end_date) THEN AA.NUMS*AA.j_cost END) AS bq_get_jcsums,
  SUM(CASE WHEN AA.formtype IN(2) AND (AA.sure_date BETWEEN @beg_date AND @end_date) THEN AA.NUMS END) AS bq_outdepot_nums,
  SUM(CASE WHEN AA.formtype IN(2) AND (AA.sure_date BETWEEN @beg_date AND @end_date) THEN AA.NUMS*AA.j_cost END) AS bq_outdepot_jcsums,
  SUM(CASE WHEN AA.formtype IN(4,6,7,10) AND (AA.sure_date BETWEEN @beg_date AND @end_date) THEN AA.NUMS END) AS bq_set_nums,
  SUM(CASE WHEN AA.formtype IN(4,6,7,10) AND (AA.sure_date BETWEEN @beg_date AND @end_date) THEN AA.NUMS*AA.j_cost END) AS bq_set_jcsums,
  SUM(CASE WHEN AA.formtype IN(12) AND (AA.sure_date BETWEEN @beg_date AND @end_date) THEN AA.NUMS END) AS bq_retail_nums,
  SUM(CASE WHEN AA.formtype IN(12) AND (AA.sure_date BETWEEN @beg_date AND @end_date) THEN AA.NUMS*AA.j_cost END) AS bq_retail_jcsums,
  SUM(CASE WHEN AA.formtype IN(13) AND (AA.sure_date BETWEEN @beg_date AND @end_date) THEN AA.NUMS END) AS pc_nums,
  SUM(CASE WHEN AA.formtype IN(13) AND (AA.sure_date BETWEEN @beg_date AND @end_date) THEN AA.NUMS*AA.j_cost END) AS pc_jcsums,
  CAST(0 AS INT) AS calccost_nums,
  CAST(0 AS DECIMAL(18,6)) AS calccost_sums,
  CAST(0 AS INT) AS cy_nums,
  CAST(0 AS DECIMAL(18,6)) AS cy_sums,
  CAST(0 AS INT) AS qm_ztnums,
  CAST(0 AS DECIMAL(18,6)) AS qm_ztjcsums,
  CAST(0 AS INT) AS qm_ionums,--历史库存
  CAST(0 AS DECIMAL(18,6)) AS qm_iojcsums,--历史库存现价金额
  CAST(0 AS INT) AS qm_nums,
  CAST(0 AS DECIMAL(18,6)) AS qm_jcsums
  INTO #data
  FROM B_CLOTHING BB(NOLOCK) LEFT JOIN b_stock_records_nums_mcost AA ON (BB.ID=AA.clothing_id AND AA.sure_date<=@end_date)
  WHERE EXISTS(SELECT 1 FROM #sty aa where aa.id=bb.style_id)
  GROUP BY BB.style_id

  --1.更新计算单据里的成本单价和成本金额 到临时表
  IF object_id('tempdb..#data_calc')<>0 drop table #data_calc;
  SELECT B.style_id,B.qc_cost_sums as qc_calccost_sums,B.qm_cost_price as calccost_price,B.qm_nums as calccost_nums,B.qm_cost_sums as calccost_sums INTO #data_calc
  FROM u_cost_calc A INNER JOIN u_cost_calcsub B ON A.id=B.code
  WHERE A.sure>0 AND A.calc_yearmonth=@calc_yearmonth

  --更新期初成本金额=计算单据里的期初成本
  UPDATE A SET A.qc_jcsums=B.qc_calccost_sums
  FROM #data A INNER JOIN #data_calc B ON A.style_id=B.style_id

  --2.更新期末数量
  UPDATE A SET A.qm_ionums=NULLIF(ISNULL(A.qc_nums,0)+ISNULL(A.bq_indepot_nums,0)+ISNULL(A.bq_get_nums,0)
							-ISNULL(A.bq_set_nums,0)-ISNULL(A.bq_outdepot_nums,0)-ISNULL(A.bq_retail_nums,0)
							+ISNULL(A.pc_nums,0),0)
  FROM #data A
  
  --更新期末成本
  UPDATE A SET A.qm_iojcsums=A.qm_ionums*b.calccost_price
  FROM #data A INNER JOIN #data_calc B ON A.style_id=B.style_id

  --3.更新成本差异
  UPDATE A SET A.calccost_nums=B.calccost_nums,A.calccost_sums=B.calccost_sums,
               A.cy_nums=ISNULL(A.qm_ionums,0)-ISNULL(B.calccost_nums,0),
               A.cy_sums=ISNULL(A.qm_iojcsums,0)-ISNULL(B.calccost_sums,0)
  FROM #data A LEFT JOIN #data_calc B ON A.style_id=B.style_id

  --更新在途



   SELECT A.*,B.styleid,B.S_NAME AS stylename,B.x_price FROM #data A INNER JOIN B_STYLE B(nolock) ON A.STYLE_ID=B.ID

"));
            return s.Query(new
            {
                beg_date = beg_date,
                end_date = end_date,
                calc_yearmonth = calc_yearmonth
            });
        }
        /// <summary>
        /// Accepts only letters, digits, underscores and dots, so a schema-qualified name such as
        /// dbo.u_cost_calc passes, while spaces, brackets or quotes throw ArgumentException. The
        /// name is returned so callers can check it and format it in one expression.
        /// </summary>
        private static string CheckTableName(string name)
        {
            if (!Regex.IsMatch(name, @"^[A-Za-z0-9_.]+$"))
            {
                throw new ArgumentException("invalid table name", "name");
            }
            return name;
        }
    }
}
