/*
 * Lists confirmed store inventory transfer documents (u_inventorytz) and supports turning them
 * into store inventory documents (u_inventory). A transfer counts as converted once some
 * u_inventory row has cz_id pointing at it. QueryInventoryTz builds a paged list SQL step by step
 * from permissions and optional filters. The remaining methods do single steps of a conversion:
 * read the transfer document and its styles, insert the inventory header and styles, check, insert
 * or increment reference rows in u_form_ref, and read the resulting inventory header with its
 * depot. Methods taking DbBase cast it to DbFactory.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Quota.DataAccess
{
    /// <summary>
    /// 门店盘点转调拨
    /// </summary>
    public class DAInventoryref
    {
        /// <summary>
        /// 查询门店盘点转调拨列表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <param name="type">点击引用按钮时的方式0：全局盘点1：局部盘点</param>
        /// <returns></returns>
        public DbPageTable QueryInventoryTz(DbBase db, DbPageTable pt, CloudParamEntity p, int type)
        {
            StringBuilder s = new StringBuilder();
            // The states column is 0 when no u_inventory row references the transfer and 2 when
            // one does. d_type 0 is labelled global, any other value local. Only documents with
            // sure=1 are listed.
            s.AppendLine(@"
SELECT a.id,CASE ISNULL(c.id,0) WHEN 0 THEN 0 ELSE 2 END AS states,a.code,a.selltype,a.salestype,a.set_date,b.depotid,b.s_name AS depot_name,
       a.znums,a.spsums,a.cr_name,a.cr_date,a.chk_name,a.chk_date,a.sure_name,a.sure_date,f.wms_name,
       case a.d_type when 0 then '全局盘点' else '局部盘点' end as d_type_name
FROM dbo.u_inventorytz a
INNER JOIN dbo.b_depot b ON a.depot_id=b.id
LEFT JOIN dbo.u_inventory c ON c.cz_id=a.id
LEFT JOIN dbo.view_wms_states f ON f.wms_states = a.wms_states
WHERE a.sure=1");

            //门店权限
            if (p.byCheckDepot)
            {
                // The first GetDepot argument is 1 when byCheckDepot is set and 0 otherwise;
                // either subquery limits a.depot_id through EXISTS.
                s.AppendFormat(" and exists({0})", p.GetDepot(1, "a.depot_id"));
            }
            else
            {
                s.AppendFormat(" and exists({0})", p.GetDepot(0, "a.depot_id"));
            }

            if (p.CheckParameter("filter_states"))
            {
                // Values other than 0 or 1 add no condition, so every state is listed.
                int type1 = p.Get("filter_states").AsInt32;
                //filter_states状态0:未转入，1：已转入
                if (type1 == 0)
                {
                    s.AppendLine(" and c.id is null");
                }
                if (type1 == 1)
                {
                    s.AppendLine(" and c.id is not null");
                }
            }

            // The filter_date value picks which column is bounded by the inclusive BETWEEN range:
            // "0" uses created, "1" checked and "2" confirmed date. Any other value adds no date
            // filter.
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    s.AppendLine(" and a.cr_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    s.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    s.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }
            if (p.CheckParameter("filter_search_text"))
            {
                // The search text stays a parameter and is wrapped in wildcards, so "A01" matches
                // a code like "XA01Y", a depot number, a depot name or the comment.
                s.AppendLine(@" and (a.code like '%'+@filter_search_text+'%'
or b.depotid like '%'+@filter_search_text+'%' or b.s_name like '%'+@filter_search_text+'%' or a.comment like '%'+@filter_search_text+'%')");
            }

            //款式权限
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                // A document passes if any of its styles belongs to a brand selected for @user_id.
                // It also passes if it has states 0 and no style rows at all, so empty drafts stay
                // visible.
                s.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_inventorytzstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_inventorytz AS s1 (NOLOCK)
	    LEFT JOIN u_inventorytzstyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }
            pt.Sql = s.ToString();
            // PrimaryKey is given a sort expression: newest set_date first, ties broken by code.
            pt.PrimaryKey = "set_date desc,code";

            // Every parameter is supplied whether or not its condition was appended, so each
            // placeholder the built SQL can contain, including @user_id from the style block, has
            // a value.
            return ((DbFactory)db).PageQuery(pt, new
            {
                filter_d_type = p.Get("filter_d_type").ToInt32(),
                filter_states=p.Get("filter_states").ToInt32(),
                filter_begdate=p.Get("filter_begdate").Value,
                filter_enddate=p.Get("filter_enddate").Value,
                filter_search_text=p.Get("filter_search_text").Value,
                user_id = p.User_Id
            });
        }

        /// <summary>
        /// 获取盘点转调拨单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public DbObject GetInventoryTZ(DbBase db, string id)
        {
            // Reads the transfer header by id as a single DbObject.
            return ((DbFactory)db).Single("select * from dbo.u_inventorytz where id=@id", new { id });
        }

        /// <summary>
        /// 写入盘点转前到服务器
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddInventoryTZ(DbBase db, object data)
        {
            ((DbFactory)db).Insert("u_inventory", data);
        }

        /// <summary>
        /// 读取引用记录
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="reftype"></param>
        /// <param name="dtype"></param>
        /// <returns></returns>
        public DbObject formrefbill(DbBase db, string id, int reftype, int dtype)
        {
            // id is bound as a parameter, while reftype and dtype are written into the SQL as
            // quoted literals. A matching reference row yields op = 1.
            return ((DbFactory)db).Single("SELECT 1 as op FROM u_form_ref WHERE code =@id AND reftype = '" + reftype + "' AND dtype ='" + dtype + "'", new { id });
        }

        /// <summary>
        /// 写入引用记录
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddFromRef(DbBase db, object data)
        {
            ((DbFactory)db).Insert("u_form_ref", data);
        }

        /// <summary>
        /// Adds one to refcount, counting null as 0: null becomes 1 and 3 becomes 4. It touches
        /// every row matching both code and reftype.
        /// </summary>
        public void UptFromRef(DbBase db, string id,int reftype)
        {
            ((DbFactory)db).Execute("UPDATE u_form_ref SET refcount=ISNULL(refcount,0)+1 WHERE code=@id and reftype=@reftype", new { id, reftype });
        }

        /// <summary>
        /// 获取需要转入的款式列表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="inventorytz_id"></param>
        /// <param name="setdepot_id"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbArray GetInventoryTzStyle(DbBase db, string inventorytz_id,string setdepot_id, CloudParamEntity p)
        {
            StringBuilder s=new StringBuilder();
            // boxid numbers rows 1, 2, 3… in style_id order. Prices come from b_style, discount is
            // the constant '1', and s_price repeats x_price.
            s.AppendLine(@"SELECT ROW_NUMBER()OVER(ORDER BY a.style_id) AS boxid,a.style_id,b.j_cost,b.j_price,b.x_price,'1' AS discount,b.x_price AS s_price
FROM u_inventorytzstyle a 
INNER JOIN dbo.b_style b ON a.style_id=b.id
WHERE a.code=@inventorytz_id");
            return ((DbFactory)db).Query(s.ToString(), new
            {
                inventorytz_id = inventorytz_id,
                setdepot_id = setdepot_id
            });
        }

        /// <summary>
        /// 写入门店盘点单款式
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data_style"></param>
        public void AddInventoryTzStyle(DbBase db, object data_style)
        {
            ((DbFactory)db).Insert("u_inventorystyle", data_style);
        }

        /// <summary>
        /// 获取门店盘点表头信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public DataTable GetInventoryItem(DbBase db,string id)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(@"SELECT a.*,b.depotid AS depotid,b.s_name AS depot_name
FROM dbo.u_inventory a
INNER JOIN dbo.b_depot b ON a.depot_id=b.id
WHERE a.id=@id");
           // Because of the INNER JOIN, an inventory row whose depot_id has no b_depot row yields
           // an empty table, the same as an unknown id.
           return ((DbFactory)db).QueryTable(sb.ToString(), new { id = id });
        }

    }
}
