/*
 * Reads and writes depot settlement documents (header table u_certdpt, detail rows in u_certsub)
 * and merchant documents (header table u_certmch), all through a DbBase the caller passes in. Each
 * method runs its statements directly on that DbBase and none opens a transaction, so the caller
 * decides how calls are grouped. Detail rows point to their header through u_certsub.code, which
 * holds the header id. SummeryMerchant can only find totals once detail rows whose code equals the
 * merchant header id exist, so it has to run after AddMerchantCertSub.
 */
namespace BRARINO.Finance.DataAccess {
    using Cloud.Public;
    using Cloud.Public.Entity;
    using System;
    using System.Text;

    public class DADepotCert {
        /// <summary>
        /// 新增
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data">表结构为 u_certdpt</param>
        public void add(DbBase db, Object data) {
            db.Insert("u_certdpt", data);
        }

        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data">表结构为 u_certdpt</param>
        /// <param name="id">需编辑记录的id</param>
        public void edit(DbBase db, Object data, string id) {
            // The anonymous object new { id } is the where clause, so only the row whose id column
            // equals the argument is updated.
            db.Update("u_certdpt", data, new { id });
        }

        /// <summary>
        ///  删除 
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void del(DbBase db, string id) {
            // Detail rows, which carry the header id in their code column, are deleted before the
            // header. These are two separate calls, so whether they succeed or fail together
            // depends on the caller's DbBase.
            db.Delete("u_certsub", new { code = id });
            db.Delete("u_certdpt", new { id });
        }

        /// <summary>
        /// 查询
        ///  当d_type=7时，为门店往来单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pg"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbPageTable query(DbBase db, DbPageTable pg, CloudParamEntity p, int d_type) {
            SqlBuilderEntity sql = new SqlBuilderEntity(db);

            // At most one of wssums and wfsums gets a value, because CASE has no ELSE and NULL
            // amounts count as 0. Example: yssums 100 and yfsums 30 give wssums 70 with wfsums
            // NULL, 30 and 100 give wfsums 70, and equal amounts give wfsums 0.
            sql.AppendLine(@"SELECT a.*,b.depotid,b.s_name AS depot_name,
	wssums = CASE WHEN isnull(a.yssums,0)>ISNULL(a.yfsums,0) THEN ISNULL(a.yssums,0)-ISNULL(a.yfsums,0) END,
	wfsums = CASE WHEN ISNULL(a.yssums,0)<=ISNULL(a.yfsums,0) THEN ISNULL(a.yfsums,0)-ISNULL(a.yssums,0) END	
FROM u_certdpt a
INNER JOIN dbo.b_depot b ON a.depot_id=b.id 
WHERE a.d_type=@d_type");

            // filter_states is bound after ToInt32, so it is compared to states as an integer.
            if (p.CheckParameter("filter_states")) {
                sql.AppendLine(" and a.states=@filter_states");
            }

            // The value of filter_date chooses the date column: "0" uses crdate, "1" uses chk_date
            // and "2" uses sure_date. Any other value adds no date condition, and BETWEEN includes
            // both end dates.
            if (p.CheckParameter("filter_date")) {
                if (p.Get("filter_date").Value == "0") {
                    sql.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1") {
                    sql.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2") {
                    sql.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }

            //当操作员是门店时
            if (p.UserType == EnumUserType.Depot) {
                // When a filter_depot parameter is present, SetPowerDepot builds the depot
                // restriction. Otherwise an EXISTS subquery that GetDepot builds around a.depot_id
                // is appended.
                if (p.CheckParameter("filter_depot")) {
                    sql.SetPowerDepot(p, "a.depot_id");
                } else {
                    sql.Sql.AppendFormat(" and exists({0})", p.GetDepot(0, "a.depot_id"));
                }
            }
            //当操作员是商户类型时使用
            else if (p.UserType == EnumUserType.Merchant) {
                // Merchant operators are limited to one depot, p.Depot_Id, which is bound as
                // filter_depot_id in the PageQuery call.
                sql.Sql.AppendFormat(" and a.depot_id = @filter_depot_id");
            }
            //当操作员是小区经理时
            else if (p.UserType == EnumUserType.Manage) {
                //如果是门店往来情况表，按 parentid 过滤
                if (p.MenuId == 3001029 || p.MenuId == 3001030) {
                    // For these two menu ids only, depots are further restricted to b.parentid
                    // equal to p.Parent_Id.
                    sql.AppendLine("and b.parentid = @parentid");
                }
                if (p.CheckParameter("filter_depot")) {
                    sql.SetPowerDepot(p, "a.depot_id");
                } else {
                    sql.Sql.AppendFormat(" and exists({0})", p.GetDepot(0, "a.depot_id"));
                }
            }

            if (p.CheckParameter("filter_search_text")) {
                // The same search text is matched as a substring against depot code, depot name,
                // document code, bill and comment. A row matches if any one of them matches.
                sql.AppendLine(@" and (b.depotid like '%'+@filter_search_text+'%' or b.s_name like '%'+@filter_search_text+'%' 
or a.code like '%'+@filter_search_text+'%'
or a.bill like '%'+@filter_search_text+'%'
or a.comment like '%'+@filter_search_text+'%')");
            }

            pg.Sql = sql.ToSql();
            // PrimaryKey receives a sort list, crdate descending and then code, rather than a
            // single column name.
            pg.PrimaryKey = "crdate desc,code";

            // Every parameter is supplied whichever clauses were appended, so the SQL text alone
            // decides which ones are used.
            return db.PageQuery(pg, new {
                d_type = d_type,
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                filter_depot_id = p.Depot_Id,
                parentid = p.Parent_Id,
            });
        }


        /// <summary>
        /// 获取一汇总单记录
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject check_status(DbBase db, String id) {
            // Only id, chk_sure and sure are read, so the caller can check the document's audit
            // and confirmation flags. The return value is whatever Single gives when no row
            // matches.
            return db.Single("select id,chk_sure,sure from dbo.u_certdpt where id=@id", new { id = id });
        }

        /// <summary>
        /// 检查直营门店往来情况单，的明细表是否存在，
        ///     生效前 必须有明细表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void check_chksure(DbBase db, String id) {
            // A ResultException is thrown when no u_certsub row has code equal to id. Its message
            // refuses the audit because no detail rows were entered.
            if (!db.ExistsSql("select top 1 1 from dbo.u_certsub where code=@id", new { id = id })) {
                throw new ResultException("没有录入单据明细，不允许审核！");
            }
        }

        /// <summary>
        ///  修改状态
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="where"></param>
        public void edit_status(DbBase db, Object data, Object where) {
            // Both the set columns and the where clause come from the caller, so this update can
            // touch many rows if the where object is broad.
            db.Update("dbo.u_certdpt", data, where);
        }

        /// <summary>
        /// 获取门店往来情况单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_id"></param>
        /// <returns></returns>
        public object GetDepotCertSub(DbBase db, string bill_id) {
            // The comma joins are inner joins. A header with no detail rows, or whose depot_id has
            // no b_depot row, returns nothing. set_date is cast to DATE, which drops the time
            // part.
            string sql = @"SELECT  t_d.code ,
                                    t_dpt.depotid ,
                                    t_dpt.s_name depotname ,
                                    t_d.set_fktype ,
                                    CAST(t_d.set_date AS DATE) set_date ,
                                    t_d.comment m_comment ,
                                    t_sub.boxid ,
                                    t_sub.st_km_code ,
                                    t_sub.st_km_name ,
                                    t_sub.st_zy ,
                                    t_sub.yfsums ,
                                    t_sub.yssums ,
                                    t_sub.comment sub_comment
                            FROM    dbo.u_certdpt t_d ,
                                    dbo.u_certsub t_sub ,
                                    dbo.b_depot t_dpt
                            WHERE   t_d.id = t_sub.code
                                    AND t_d.depot_id = t_dpt.id
                                    AND t_d.id = @bill_id";
            return db.Query(sql, new { bill_id = bill_id });
        }

        #region 商户往来情况
        /// <summary>
        /// 检查商户往来记录是否存在
        /// </summary>
        /// <param name="db"></param>
        public bool ExistsMerchantCert(DbBase db, string id) {
            StringBuilder sql = new StringBuilder();
            // The match is on cz_id, not id. The query is the same as in CheckMerchantCertExists.
            sql.AppendLine("SELECT TOP 1 1 FROM dbo.u_certmch WHERE cz_id = @id");
            return db.ExistsSql(sql.ToString(), new { id = id });
        }

        /// <summary>
        ///  获取门店往来记录
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject GetDptCert(DbBase db, string id) {
            StringBuilder sql = new StringBuilder();
            // TOP 1 with a filter on a.id returns the depot header plus merchant_id from the
            // joined b_depot row.
            sql.AppendLine(@"SELECT top 1 b.merchant_id,a.* 
FROM dbo.u_certdpt AS a
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
WHERE a.id = @id");
            return db.QueryItem(sql.ToString(), new { id = id });
        }


        /// <summary>
        /// 添加一个商户往来记录
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddMerchantCert(DbBase db, Object data) {
            db.Insert("u_certmch", data);
        }

        /// <summary>
        /// 获取门店往来记录的明细信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray GetDptCertSub(DbBase db, string id) {
            StringBuilder sql = new StringBuilder();
            // This returns every detail row of the depot document, selected by code equal to the
            // header id.
            sql.AppendLine("SELECT * FROM dbo.u_certsub WHERE code = @id");
            return db.Query(sql.ToString(), new { id = id });
        }

        /// <summary>
        /// 添加一个商户往来记录的明细信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddMerchantCertSub(DbBase db, Object data) {
            db.Insert("u_certsub", data);
        }

        /// <summary>
        /// 汇总商户往来情况单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void SummeryMerchant(DbBase db, string id) {
            StringBuilder sql = new StringBuilder();
            // The detail amounts grouped by code are written onto the u_certmch row whose id
            // equals that code. Example: detail yfsums 10 and 20 set the header yfsums to 30. With
            // no detail rows the join matches nothing, so the header totals stay as they were
            // rather than becoming 0.
            sql.AppendLine(@"
UPDATE a SET a.yfsums = b.yfsums,a.yssums = b.yssums
FROM dbo.u_certmch AS a
INNER JOIN (
	SELECT code,SUM(yfsums) AS yfsums,SUM(yssums) AS yssums 
	FROM dbo.u_certsub 
	WHERE code = @id
	GROUP BY code
) AS b ON a.id = b.code");
            db.Execute(sql.ToString(), new { id = id });
        }

        /// <summary>
        /// 更改状态
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="where"></param>
        public void EditStates(DbBase db, Object data, Object where) {
            db.Update("u_certmch", data, where);
        }

        /// <summary>
        /// 计算商户往来情况账面上，账面金额=往来借方总计-往来贷方总计
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void CalcMchCertext(DbBase db, string id) {
            // The merchant of u_certmchext row @id is found first. Then all of that merchant's
            // u_certmchext headers are summed where sure > 0 and sure_date is not later than now,
            // with their u_certsubext details joined. p_pzsums is set to yssums minus yfsums, so
            // 500 and 200 give 300. If no header qualifies, p_pzsums is left unchanged.
            string sql = string.Format(@"
UPDATE a SET a.p_pzsums=isnull(b.yssums,0)-isnull(b.yfsums,0)
FROM b_merchant a 
INNER JOIN (
    select a.merchant_id,sum(b.yfsums) as yfsums,sum(b.yssums) as yssums
    FROM u_certmchext a 
    left join u_certsubext b on a.id=b.code
    WHERE a.sure > 0
    AND a.sure_date<=GETDATE()
    AND a.merchant_id IN (select aa.merchant_id FROM u_certmchext AS aa WHERE aa.id=@id)
    GROUP BY a.merchant_id
) AS b ON a.id = b.merchant_id");
            db.Execute(sql, new { id = id });
        }

        /// <summary>
        /// 检查是否存在相同的往来情况单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool CheckMerchantCertExists(DbBase db, string id) {
            // This is true when any u_certmch row already has cz_id equal to the argument. It is
            // the same check as ExistsMerchantCert.
            return db.ExistsSql(@"SELECT top 1 1 FROM u_certmch WHERE cz_id=@id", new { id = id });
        }
        #endregion
    }
}
