/*
 * Data access for a document kept in u_certth, with one detail row per merchant in u_certthsub.
 * Each detail row's code holds the header id. query returns header pages filtered by state, date,
 * merchant and search text, and querysub returns the detail rows joined to merchant names. The
 * add, edit and delete methods write the header and detail tables directly. addsub and sublistEdit
 * change the detail rows in bulk.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Finance.DataAccess
{
    public class DAMerchantTh
    {
        /// <summary>
        /// 获取单据查询时的字段关键字
        /// </summary>
        /// <returns></returns>
        public List<CloudFieldEntity> getQueryFields()
        {
            // Builds a new list on each call, so a caller may change it without affecting later
            // calls.
            List<CloudFieldEntity> fields = new List<CloudFieldEntity>();

            fields.AddRange(new CloudFieldEntity[] {
                new CloudFieldEntity(100100, "code", "单据编号",165),
                new CloudFieldEntity(100200, "selltype", "单据类型",75),
                new CloudFieldEntity(100500, "set_text", "调整说明",200),
                new CloudFieldEntity(101800, "comment", "单据备注",277),
                new CloudFieldEntity(101100, "cr_name", "制单人", 80),
                new CloudFieldEntity(101200, "cr_date", "制单时间", 140),
                new CloudFieldEntity(101300, "chk_name", "审核人", 80),
                new CloudFieldEntity(101400, "chk_date", "审核时间", 140),
                new CloudFieldEntity(101500, "sure_name", "登帐人", 80),
                new CloudFieldEntity(101600, "sure_date", "登帐时间", 140)
            });

            return fields;
        }

        #region 查询方法
        /// <summary>
        /// 查询资金调整单
        /// </summary>
        /// <param name="pg">分页对象</param>
        /// <param name="p">参数对象</param>
        /// <returns></returns>
        public DbPageTable query(DbBase db, DbPageTable pg, CloudParamEntity p)
        {
            SqlBuilderEntity builder = new SqlBuilderEntity(db);

            builder.AppendLine("SELECT a.* FROM u_certth a\r\nWHERE 1=1");
            
            //状态
            if (p.CheckParameter("filter_states"))
                builder.AppendLine(" and a.states=@filter_states");

            // filter_date picks the column: "0" is crdate, "1" is chk_date and "2" is sure_date.
            // Any other value adds no date condition.
            if (p.CheckParameter("filter_date"))
            {
                //制单时间
                if (p.Get("filter_date").Value == "0")
                    builder.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
                //审核时间
                if (p.Get("filter_date").Value == "1")
                    builder.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                //登帐时间
                if (p.Get("filter_date").Value == "2")
                    builder.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
            }
            
            // Keeps a header only if at least one of its detail merchants passes the condition
            // from GetMerchant.
            if (p.byCheckMerchant)
                builder.Sql.AppendFormat(" and exists(select top 1 1 from u_certthsub t1 \r\nwhere exists({0}) and t1.code = a.id)", p.GetMerchant(1,"t1.merchant_id"));
            
            if (p.CheckParameter("filter_search_text"))
                builder.AppendLine(" \r\nand (a.code like '%'+@filter_search_text+'%'\r\nor a.bill like '%'+@filter_search_text+'%'\r\nor a.comment like '%'+@filter_search_text+'%')");
            
            pg.Sql = builder.ToSql();
            pg.PrimaryKey = "crdate desc,code";

            // All four parameters are passed even when their clauses were not added, and
            // filter_states is always converted with ToInt32.
            return db.PageQuery(pg, new 
            {
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value
            });
        }

        /// <summary>
        /// 查询资金调整单明细
        /// </summary>
        /// <param name="code">单号</param>
        /// <returns></returns>
        public DbArray querysub(DbBase db, string code)
        {
            // The inner join drops detail rows whose merchant record no longer exists.
            string sql = 
@"SELECT a.*,b.merchantid,b.s_name as merchant_name,
    b.helpid as merchant_help
FROM dbo.u_certthsub a
INNER JOIN dbo.b_merchant b ON a.merchant_id=b.id
WHERE code = @code
order by b.merchantid;";
            return db.Query(sql, new { code = code });
        }

        #endregion

        #region 单据添加删除修改

        public void add(DbBase db,object data)
        {
            db.Insert("u_certth", data);
        }

        public void addsub(DbBase db, string id, CloudParamEntity p)
        {
            SqlBuilderEntity builder = new SqlBuilderEntity(db);
            builder.AddPowerMerchant(p);
            // The MERGE selects merchant ids from #jms and is appended after AddPowerMerchant so
            // that it runs later in the same batch. It inserts only the merchants not yet on
            // document id, so repeated calls add no duplicates.
            builder.AppendLine(
@"MERGE u_certthsub AS aa
USING
(
	SELECT id FROM #jms t2    
	) bb ON aa.merchant_id=bb.id AND aa.code=@id
WHEN NOT MATCHED THEN INSERT(id,code,merchant_id)
VALUES(dbo.func_newid(),@id,bb.id);");
            builder.Execute(new 
            {
                id = id
            });
        }

        /// <summary>
        /// 修改
        /// </summary>
        /// <param name="data">修改数据</param>
        /// <param name="id">ID</param>
        public void edit(DbBase db,object data,  string id)
        {
            db.Update("u_certth", data, new { id = id });
        }

        public void editsub(DbBase db, object data, string id)
        {
            db.Update("u_certthsub", data, new { id = id });
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="id">id</param>
        public void del(DbBase db, string id)
        {
            // The header and its detail rows are removed by two separate Delete calls.
            db.Delete("u_certth", new { id = id });
            db.Delete("u_certthsub", new { code = id });
        }

        public void delsub(DbBase db, string id)
        {
            db.Delete("u_certthsub", new { id = id });
        }

        public void batchdelsub(DbBase db, string id)
        {
            db.Delete("u_certthsub", new { code = id });
        }

        public void updateSub(DbBase db, object data, string id)
        {
            db.Update("u_certthsub", data, new { id = id });
        }

        /// <summary>
        /// 批量修改
        /// </summary>
        /// <param name="p">参数对象</param>
        /// <param name="id">单据ID</param>
        public void sublistEdit(DbBase db, CloudParamEntity p, string id)
        {
            StringBuilder BX = new StringBuilder();
            // Nothing runs when neither sums nor date was supplied. Otherwise each supplied value
            // is written to every detail row of the document in one batch; for example, passing
            // only date sets backdate on all rows and leaves sums as it was.
            if (!p.CheckParameter("sums") && !p.CheckParameter("date")) return;
            if (p.CheckParameter("sums"))
                BX.AppendLine("update a set a.sums = @sums from u_certthsub a where a.code = @id;");
            if (p.CheckParameter("date"))
                BX.AppendLine("update a set a.backdate = @date from u_certthsub a where a.code = @id;");

            db.Execute(BX.ToString(), new 
            {
                date = p.Get("date").Value,
                sums = p.Get("sums").Value,
                id = id
            });
        }

        /// <summary>
        /// 清空单据
        /// </summary>
        /// <param name="id">单据ID</param>
        public void clearSub(DbBase db, string id) {
            db.Delete("u_certthsub", new { code = id });
        }

        #endregion
    }
}
