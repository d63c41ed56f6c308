/*
 * Resolves and records scanned express numbers and packing-box codes for dispatch and receipt. A
 * scanned code is first looked up as a u_logistics.exp_number (f_type 1), then as a u_tmbox.code
 * (f_type 2). Either lookup yields a business document id, and the document's u_express row is
 * found through cz_id. u_expressub holds the scanned codes: dispatch checks look for d_type 0
 * rows, while receipt checks read get_sure on both u_expressub and u_express. The message methods
 * return text that still contains the @@text1 and @@text placeholders, which the caller fills in.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.SmartShop.DataAccess
{
    public class DAExpress
    {
        /// <summary>
        /// 快递发货扫描条码验证
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public DbObject checkInputCode(DbBase db, string code)
        {
            var returnNumber = new DbObject();
            // Rejects a code that already has a dispatch scan row, before any lookup is made.
            var sql = @"SELECT top 1 1 FROM u_expressub WHERE tm_code = @code and d_type = 0;";
            if (((DbFactory)db).ExistsSql(sql, new { code = code }))
            {
                throw new ResultException("快递单号或装箱单号已扫描！");
            }

            // The flags make the box lookup run only when the logistics lookup finds nothing. The
            // exception is thrown only when both lookups miss.
            bool noOne = false;
            bool noTwo = false;
            sql = @"SELECT TOP 1 code as id,1 as f_type FROM dbo.u_logistics WHERE ISNULL(exp_number,'')<> '' AND exp_number = @code";
            returnNumber = ((DbFactory)db).QueryItem(sql, new { code = code });
            if (returnNumber.IsNullOrEmpty("id"))
            {
                noOne = true;
            }
            if (noOne)
            {
                sql = @"SELECT TOP 1 cz_id as id,2 as f_type FROM dbo.u_tmbox WHERE code = @code";
                returnNumber = ((DbFactory)db).QueryItem(sql, new { code = code });
                if (returnNumber.IsNullOrEmpty("id"))
                {
                    noTwo = true;
                }
            }
            if (noOne && noTwo)
            {
                throw new ResultException("【" + code + "】快递单号或装箱单号不存在！");
            }
            // The resolved document id is matched to u_express.cz_id. The returned object carries
            // id, f_type and express_id.
            var p = ((DbFactory)db).QueryItem("select top 1 * from u_express where cz_id = @code", new { code = returnNumber.GetValue("id") });
            returnNumber.Add("express_id", p.GetValue("id"));
            return returnNumber;
        }
        /// <summary>
        /// 获取条码信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public DbObject isSure(DbBase db, string code)
        {
            // Uses the same lookup order as checkInputCode, but a miss does not throw. strid keeps
            // its initial value and is still passed to the final view_stock_business query.
            string strid = string.Empty;
            string sql;
            sql = @"SELECT TOP 1 code as id,1 as f_type FROM dbo.u_logistics WHERE ISNULL(exp_number,'')<> '' AND exp_number = @code";
            DbObject number = ((DbFactory)db).QueryItem(sql, new { code = code });
            if (number != null && !string.IsNullOrEmpty(number.GetString("id")))
            {
                strid = number.GetString("id");
            }
            else
            {
                sql = @"select b.cz_id from dbo.u_tmbox b WHERE b.code = @code";
                var o = ((DbFactory)db).Single(sql, new { code = code });
                if (o != null)
                {
                    strid = o.GetString("cz_id");
                }
            }
            sql = "select top 1 * from view_stock_business where id =@id";
            return ((DbFactory)db).Single(sql, new { id = strid });
        }
        /// <summary>
        /// 保存快递单号
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        public void addExpressSub(DbBase db, object p)
        {
            ((DbFactory)db).Insert("u_expressub", p);
        }
        /// <summary>
        /// 新增快递信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        public void addExpress(DbBase db, object p)
        {
            ((DbFactory)db).Insert("u_express", p);
        }
        /// <summary>
        /// 检查是否已经取得快递单号
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool existsExpress(DbBase db, string id)
        {
            // True once a u_express row exists for the business document id held in cz_id.
            return ((DbFactory)db).ExistsSql("select top 1 1 from u_express where cz_id = @id", new { id = id });
        }
        public void updateExpressKDDH(DbBase db, object data, string id)
        {
            ((DbFactory)db).Update("u_express", data, new { id = id });
        }
        /// <summary>
        /// 检查装箱单的业务明细是否都已扫描
        /// </summary>
        /// <param name="db"></param>
        /// <param name="where"></param>
        /// <returns></returns>
        public bool existsBoxFinish(DbBase db, object where)
        {
            // True while at least one box code under @box_id has no u_expressub row under
            // @express_id. False means every code was scanned, or the box has no codes. where must
            // supply both parameters.
            var sql = @"select 1 from u_tmbox a where not exists(select 1 from u_expressub t1 where t1.code = @express_id and t1.tm_code = a.code)
    and a.cz_id = @box_id";
            return ((DbFactory)db).ExistsSql(sql, where);
        }
        /// <summary>
        /// 物流扫描，查询装箱单条码
        /// </summary>
        /// <param name="db"></param>
        /// <param name="cz_id"></param>
        /// <returns></returns>
        public DbArray gettmbox(DbBase db, string cz_id)
        {
            // Lists every code of the box with sure_flag 1 if a scan row exists. The LEFT JOIN
            // keeps unscanned codes with 0, and a code scanned more than once appears once per
            // scan row. In SQL Server a descending sort puts null cr_date last, so the newest
            // scans come first and unscanned codes come last.
            var sql = @"
select 
a.code,
case when b.id is null then 0 else 1 end as 'sure_flag' 
from u_tmbox a left join u_expressub b on b.tm_code = a.code
where a.cz_id=@cz_id
order by b.cr_date desc
";
            return ((DbFactory)db).Query(sql, new { cz_id = cz_id });
        }
        /// <summary>
        /// 获取发货完成提醒语句
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public string getExpressSetMsg(DbBase db, string id)
        {
            // Joins u_express to view_stock_business through cz_id, and that to view_formtype
            // through formtype, to put the form name and document code into the template.
            var sql = @"SELECT '【'+c.formname+'】单据编号【'+b.code+'】扫描@@text1【@@text】'+CASE a.states WHEN 0 THEN '' ELSE '' END as msg
FROM dbo.u_express a,dbo.view_stock_business b,dbo.view_formtype c
WHERE a.id = @id and a.cz_id = b.id
	AND b.formtype = c.formtype";
            var o = ((DbFactory)db).QueryItem(sql, new { id = id });
            return o.GetString("msg");
        }
        /// <summary>
        /// Receipt-side checks, run in order: the code must have a u_expressub row, that row must
        /// not be received yet, and its parent u_express (the row's code column) must not be
        /// received yet. The row is returned for the caller to update.
        /// </summary>
        public DbObject checkInputCode2(DbBase db, string code)
        {
            var returnNumber = ((DbFactory)db).QueryItem("select * from u_expressub where tm_code = @code", new { code = code });
            if (returnNumber.IsNullOrEmpty("code"))
            {
                throw new ResultException("快递单号或装箱单号没有发货确认！");
            }
            if (returnNumber.GetBoolean("get_sure")) {
                throw new ResultException("快递单号或装箱单号已扫描！");
            }
            if (((DbFactory)db).ExistsSql("select 1 from u_express where id = @code and get_sure = 1", new { code = returnNumber.GetString("code") })) {
                throw new ResultException("业务单据已收货确认！");
            }
            return returnNumber;
        }
        public void updateExpressget(DbBase db, object data, object where)
        {
            ((DbFactory)db).Update("u_expressub", data, where);
        }
        public string getExpressSetMsg2(DbBase db, string id)
        {
            var sql = @"SELECT '【'+c.formname+'】单据编号【'+b.code+'】扫描@@text1【@@text】'+CASE a.get_sure WHEN 0 THEN '' ELSE '' END as msg
FROM dbo.u_express a,dbo.view_stock_business b,dbo.view_formtype c
WHERE a.id = @id and a.cz_id = b.id
	AND b.formtype = c.formtype";
            var o = ((DbFactory)db).QueryItem(sql, new { id = id });
            return o.GetString("msg");
        }
        public bool existsExpressGet(DbBase db, string code)
        {
            // True while any tm_type 1 row under the express id is unreceived; a null get_sure
            // counts as unreceived.
            var sql = @"select 1  from u_expressub where code = @code and isnull(get_sure,0)=0 and tm_type = 1";
            return ((DbFactory)db).ExistsSql(sql, new { code = code });
        }
        public void updateExpressget2(DbBase db, object data, object where)
        {
            ((DbFactory)db).Update("u_express", data, where);
        }
        /// <summary>
        /// 判断是否有快递单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public DbObject WightCheckInputCode(DbBase db, string code)
        {
            // Checks only the box-code path and does not throw when the box is not found, unlike
            // checkInputCode.
            var returnNumber = new DbObject();
            var sql = @"SELECT top 1 1 FROM u_expressub WHERE tm_code = @code and d_type = 0;";
            if (((DbFactory)db).ExistsSql(sql, new { code = code }))
            {
                throw new ResultException("装箱单号已扫描！");
            }
            sql = @"SELECT TOP 1 cz_id as id,2 as f_type FROM dbo.u_tmbox WHERE code = @code";
            returnNumber = ((DbFactory)db).QueryItem(sql, new { code = code });
            var p = ((DbFactory)db).QueryItem("select top 1 id from u_express where cz_id = @code", new { code = returnNumber.GetValue("id") });
            returnNumber.Add("express_id", p.GetValue("id"));
            return returnNumber;
        }
        /// <summary>
        /// 检查是否已经取得快递单号
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool WightExistsExpress(DbBase db, string id)
        {
            return ((DbFactory)db).ExistsSql("select top 1 1 from u_express where cz_id = @id", new { id = id });
        }
    }
}
