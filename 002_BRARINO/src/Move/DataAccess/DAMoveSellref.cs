/*
 * Builds and runs the SQL for turning approved transfer plans (u_moveplan) into outbound transfer
 * documents (u_msell). One query lists the plans a user may reference and works out how much of
 * each is still open. Another returns, per item, the quantity still open, which can be capped by
 * stock in the sending depot. The remaining methods insert the new header, line and style rows,
 * roll line totals back onto the header, and record references in u_form_ref. The class holds no
 * state, so every call runs on the DbBase it is given.
 */
using System;
using System.Data;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Move.DataAccess
{
    /// <summary>
    /// Stateless data access for referencing transfer plans into u_msell documents; each method
    /// runs one statement on the caller's DbBase.
    /// </summary>
    public class DAMoveSellref
    {
        /// <summary>
        /// 调拨出库单引用分页
        /// </summary>
        public DbPageTable QueryMovePlan(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            // The states column is 0 when no u_msell row has this plan as cz_id. It is 1 when such
            // rows exist and quantity is still open, otherwise 2. For example, znums 10 and
            // kqfc_nums 4 give cynums 6 and, once a u_msell row exists, states 1. Only confirmed
            // plans of d_type 1 whose ov_sure is not 1 are listed.
            StringBuilder oSql = new StringBuilder();
            oSql.AppendLine("SELECT a.id,case when isnull((select top 1 1 from u_msell where cz_id=a.id),'')!='' then (case when isnull(a.znums,0)-isnull(d.kqfc_nums,0)>0 then 1 else 2 END) else 0 END AS states,\r\n    a.code,a.selltype,a.salestype,a.set_date,c.depotid AS setdepot_id,\r\n    c.s_name AS setdepot_name,b.depotid,b.s_name AS depot_name,\r\n    a.znums,a.spsums,isnull(d.kqfc_nums,0) as refnums,isnull(a.znums,0)-isnull(d.kqfc_nums,0) as cynums,\r\n    a.cr_name,a.cr_date,a.chk_name,a.chk_date,a.sure_name,a.sure_date,\r\n    a.bill,a.comment,f.wms_name\r\nFROM dbo.u_moveplan a\r\nLEFT join b_depot b ON a.depot_id=b.id \r\nLEFT JOIN dbo.b_depot c ON a.setdepot_id=c.id\r\nLEFT JOIN dbo.u_form_refsub d ON  a.id=d.code\r\nLEFT JOIN dbo.view_wms_states f ON f.wms_states = a.wms_states\r\nWHERE a.sure=1 AND a.d_type=1 AND (a.ov_sure<>1 OR a.ov_sure IS NULL)");
            if (p.CheckParameter("filter_states"))
            {
                // SQL Server does not allow a select-list alias in WHERE, so the states expression
                // is repeated here. Any change to the column above must also be made here.
                oSql.AppendLine("AND case when isnull((select top 1 1 from u_msell where cz_id=a.id),'')!='' then (case when isnull(a.znums,0)-isnull(d.kqfc_nums,0)>0 then 1 else 2 END) else 0 END=@filter_states");
            }
            if (p.CheckParameter("filter_date"))
            {
                // filter_date chooses which date column the inclusive BETWEEN range applies to:
                // "0" for created, "1" for checked, "2" for confirmed. Any other value adds no
                // date condition, even if begin and end dates were sent.
                if (p.Get("filter_date").Value == "0")
                {
                    oSql.AppendLine(" and a.cr_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value =="1")
                {
                    oSql.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    oSql.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }
            // For U users both the sending and receiving depot are always restricted. The helper
            // gets 1 when the caller supplied the matching filter parameter and 0 otherwise.
            if (p.UserType == EnumUserType.U)
            {
                if (p.CheckParameter("filter_setdpt"))
                {
                    oSql.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
                }
                else
                {
                    oSql.AppendFormat(" and exists({0})", p.GetSetdpt(0, "a.setdepot_id"));
                }
                if (p.CheckParameter("filter_getdpt"))
                {
                    oSql.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
                }
                else
                {
                    oSql.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id"));
                }
            }

            if (p.UserType == EnumUserType.C)
            {
                // Under this menu, the sending depot must belong to @parent_id and the receiving
                // depot must sit under a different parent. Only the sending depot gets the extra
                // restriction; other menus restrict the receiving depot instead.
                if (p.MenuId == 3001036)
                {
                    oSql.AppendLine(" and c.parentid = @parent_id and b.parentid<>c.parentid");
                    if (p.CheckParameter("filter_setdpt"))
                    {
                        oSql.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
                    }
                    else
                    {
                        oSql.AppendFormat(" and exists({0})", p.GetSetdpt(0, "a.setdepot_id"));
                    }
                }
                else
                {
                    if (p.CheckParameter("filter_depot"))
                    {
                        oSql.AppendFormat(" and exists({0})", p.GetDepot(1, "a.depot_id"));
                    }
                    else
                    {
                        oSql.AppendFormat(" and exists({0})", p.GetDepot(0, "a.depot_id"));
                    }
                }
            }

            if (p.CheckParameter("filter_style"))
            {
                // The plan qualifies when any of its u_moveplanstyle rows matches the style
                // restriction, tested through the plan id held in code.
                oSql.AppendFormat("AND EXISTS(SELECT top 1 1 FROM (SELECT code FROM dbo.u_moveplanstyle a WHERE exists({0})) b WHERE code = a.id)", p.GetStyle(1, "a.style_id"));
            }
            if (p.CheckParameter("filter_search_text"))
            {
                // The search is skipped for a blank or whitespace-only value. Otherwise it matches
                // the text anywhere in the plan code, depot codes and names, bill or comment.
                if (string.IsNullOrWhiteSpace(p.Get("filter_search_text").Value) == false)
                {
                    oSql.AppendLine("\r\nAND (a.code LIKE '%'+@filter_search_text+'%' \r\nOR c.depotid LIKE '%'+@filter_search_text+'%' \r\nOR c.s_name LIKE '%'+@filter_search_text+'%' \r\nOR b.depotid LIKE '%'+@filter_search_text+'%' \r\nOR b.s_name LIKE '%'+@filter_search_text+'%' \r\nOR a.bill LIKE '%'+@filter_search_text+'%' \r\nOR a.comment LIKE '%'+@filter_search_text+'%')");
                }
            }
            #region 品牌权限增加
            // When system parameter P1002033 is on, a plan passes if it has a style whose brand is
            // selected for @user_id. It also passes if its states is 0 and it has no
            // u_moveplanstyle rows at all.
            if (p.SystemParams.GetBoolean("P1002033") == true)
            {
                oSql.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_moveplanstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_moveplan AS s1 (NOLOCK)
	    LEFT JOIN u_moveplanstyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }
            #endregion 

            // The page descriptor takes the finished SQL and a newest-first cr_date expression
            // before PageQuery runs.
            pt.Sql = oSql.ToString();
            pt.PrimaryKey = "cr_date desc";
            // Every named parameter is bound on each call, even when the clause that uses it was
            // not appended, so the SQL and this object can change independently.
            return db.PageQuery(pt, new
            {
                parent_id = p.Parent_Id,
                filter_states = p.Get("filter_states").Value,
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                user_id = p.User_Id
            });
        }

        /// <summary>
        /// 获取物流信息
        /// </summary>
        public DbObject GetLogistics(DbBase db,string cz_id)
        {
            // Returns the u_logistics row whose code matches the given transfer document id.
            return db.QueryItem("select * from u_logistics where code = @id", new { id = cz_id });
        }

        /// <summary>
        /// 判断是否已存在调拨出库
        /// </summary>
        public bool existMsell(DbBase db, string id)
        {
            // True when any u_msell row already references this plan through cz_id, the same link
            // the states column tests.
            return db.ExistsSql("select id from u_msell where cz_id = @id", new { id = id });
        }

        public DbObject GetMovePlan(DbBase db, string id)
        {
            // Reads the plan header row by its id.
            return db.Single("select * from dbo.u_moveplan where id=@id", new { id = id });
        }

        public void UpdateRefStates(DbBase db, int refstates, string quota_id)
        {
            // Writes refstates onto the u_quota row with the given id.
            db.Update("u_quota", new { refstates = refstates }, new { id = quota_id });
        }

        /// <summary>
        /// 新增主单数据
        /// </summary>
        public void AddMove(DbBase db, object data)
        {
            // Inserts the outbound header. Its lines, styles and totals are written by later calls
            // that key on its id.
            db.Insert("u_msell", data);
        }

        public DbObject formrefbill(DbBase db, string id, int reftype, int dtype)
        {
            // Returns a row with op = 1 when u_form_ref already holds this code with the given
            // reftype and dtype. The two integers go into the text as quoted literals, not as
            // bound parameters.
            return db.Single("SELECT 1 as op FROM u_form_ref WHERE code =@id AND reftype = '" + reftype + "' AND dtype ='" + dtype + "'", new { id = id });
        }

        /// <summary>
        /// 新增引用对应表
        /// </summary>
        public void AddFromRef(DbBase db, object data)
        {
            // Inserts a new u_form_ref row. UptFromRef changes the count on an existing one.
            db.Insert("u_form_ref", data);
        }

        public void UptFromRef(DbBase db, string id, int reftype)
        {
            // Adds one to refcount for the matching reference rows, treating a NULL count as 0, so
            // NULL becomes 1 and 2 becomes 3. If nothing matches, nothing changes.
            db.Execute("UPDATE u_form_ref SET refcount=ISNULL(refcount,0)+1 WHERE code=@id and reftype=@reftype", new { id = id, reftype = reftype });
        }
        /// <summary>
        /// 获取配货可用明细数据
        /// </summary>
        public DbArray GetMovePlanSub(DbBase db, string moveplan_id, string setdepot_id, CloudParamEntity p)
        {
            // Exactly one of three queries is built. The sub CTE sums plan quantity per item and
            // keeps the largest price fields. The cysub CTE sums quantity already on confirmed
            // (sure>0), referenced (byref=1) u_msell documents for this plan. The open quantity is
            // sub minus cysub.
            StringBuilder oSql = new StringBuilder();
            if (p.CheckParameter("filter_ref_pnum"))
            {
                // The open quantity is capped by p_num in the sending depot. For example, plan 10
                // and shipped 4 leave 6; with p_num 5 the row returns 5, and with p_num 8 it
                // returns 6. Items with no stock row, or zero open quantity, drop out because the
                // WHERE tests fail.
                oSql.AppendLine("WITH sub AS \r\n                (\t\r\nSELECT a.clothing_id,b.style_id,b.color_id,b.size_id,SUM(a.nums) AS nums,MAX(a.j_cost) AS j_cost,\r\n\t\tMAX(a.x_price) AS x_price,MAX(a.j_price) AS j_price,MAX(a.discount) AS discount,\r\n\t\tMAX(a.s_price) AS s_price,MAX(a.comment) AS comment,\r\n        MAX(a.get_x_price) as get_x_price,\r\n        MAX(a.get_s_price) as get_s_price,\r\n        MAX(a.get_discount) as get_discount\r\nFROM u_moveplansub a \r\nINNER JOIN dbo.b_clothing b ON a.clothing_id=b.id\r\nWHERE a.code=@moveplan_id\r\nGROUP BY a.clothing_id,b.style_id,b.color_id,b.size_id\r\n\t                ),\r\n                cysub AS\r\n                (\r\nSELECT b.clothing_id,c.style_id,c.color_id,c.size_id,SUM(b.nums) AS nums\r\nFROM dbo.u_msell a\r\nINNER JOIN dbo.u_msellsub b ON a.id=b.code\r\nINNER JOIN dbo.b_clothing c ON b.clothing_id=c.id\r\nWHERE a.byref=1 AND a.sure>0 AND a.cz_id=@moveplan_id\r\nGROUP BY b.clothing_id,c.style_id,c.color_id,c.size_id\r\n\t                ),\r\n                stock AS \r\n                (\r\nSELECT a.clothing_id,b.style_id,b.color_id,b.size_id,a.p_num\r\nFROM b_stock a(nolock)\r\nINNER JOIN dbo.b_clothing b ON a.clothing_id=b.id\r\nWHERE depot_id=@setdepot_id\r\n\t                )\r\nSELECT aa.clothing_id,aa.style_id,aa.color_id,aa.size_id,\r\n\tCASE WHEN ISNULL(aa.nums,0)-ISNULL(bb.nums,0) > cc.p_num \r\n\t\tTHEN cc.p_num ELSE ISNULL(aa.nums,0)-ISNULL(bb.nums,0) END AS nums,\r\n\taa.j_cost,aa.x_price,aa.j_price,aa.discount,aa.s_price,aa.comment,\r\n    aa.get_x_price,aa.get_s_price,aa.get_discount\r\nFROM sub aa\r\nLEFT JOIN cysub bb ON aa.clothing_id=bb.clothing_id\r\nLEFT JOIN stock cc ON aa.clothing_id=cc.clothing_id\r\nWHERE cc.p_num >0 and CASE WHEN ISNULL(aa.nums,0)-ISNULL(bb.nums,0) > cc.p_num \r\n\t\tTHEN cc.p_num ELSE ISNULL(aa.nums,0)-ISNULL(bb.nums,0) END>0");
                if (p.CheckParameter("filter_ref_style"))
                {
                    // The style restriction is appended to the final SELECT's WHERE, so it filters
                    // on the item's style_id after the open quantity is worked out.
                    oSql.AppendFormat(" AND EXISTS({0})", UserPowerData.GetStyle(p.UserId, 1, "aa.style_id"));
                }
            }
            else if (p.CheckParameter("filter_ref_knum"))
            {
                // This is the same query as the p_num branch, but it caps by k_num. If both
                // filter_ref_pnum and filter_ref_knum are set, only the p_num query is used.
                oSql.AppendLine("WITH sub AS \r\n                (\t\r\nSELECT a.clothing_id,b.style_id,b.color_id,b.size_id,SUM(a.nums) AS nums,MAX(a.j_cost) AS j_cost,\r\n\t\tMAX(a.x_price) AS x_price,MAX(a.j_price) AS j_price,MAX(a.discount) AS discount,\r\n\t\tMAX(a.s_price) AS s_price,MAX(a.comment) AS comment,\r\n        MAX(a.get_x_price) as get_x_price,\r\n        MAX(a.get_s_price) as get_s_price,\r\n        MAX(a.get_discount) as get_discount\r\nFROM u_moveplansub a \r\nINNER JOIN dbo.b_clothing b ON a.clothing_id=b.id\r\nWHERE a.code=@moveplan_id\r\nGROUP BY a.clothing_id,b.style_id,b.color_id,b.size_id\r\n\t                ),\r\n                cysub AS\r\n                (\r\nSELECT b.clothing_id,c.style_id,c.color_id,c.size_id,SUM(b.nums) AS nums\r\nFROM dbo.u_msell a\r\nINNER JOIN dbo.u_msellsub b ON a.id=b.code\r\nINNER JOIN dbo.b_clothing c ON b.clothing_id=c.id\r\nWHERE a.byref=1 AND a.sure>0 AND a.cz_id=@moveplan_id\r\nGROUP BY b.clothing_id,c.style_id,c.color_id,c.size_id\r\n\t                ),\r\n                stock AS \r\n                (\r\nSELECT a.clothing_id,b.style_id,b.color_id,b.size_id,a.k_num\r\nFROM b_stock a(nolock)\r\nINNER JOIN dbo.b_clothing b ON a.clothing_id=b.id\r\nWHERE depot_id=@setdepot_id\r\n\t                )\r\nSELECT aa.clothing_id,aa.style_id,aa.color_id,aa.size_id,\r\n\tCASE WHEN ISNULL(aa.nums,0)-ISNULL(bb.nums,0) > cc.k_num \r\n\t\tTHEN cc.k_num ELSE ISNULL(aa.nums,0)-ISNULL(bb.nums,0) END AS nums,\r\n\taa.j_cost,aa.x_price,aa.j_price,aa.discount,aa.s_price,aa.comment,\r\n    aa.get_x_price,aa.get_s_price,aa.get_discount\r\nFROM sub aa\r\nLEFT JOIN cysub bb ON aa.clothing_id=bb.clothing_id\r\nLEFT JOIN stock cc ON aa.clothing_id=cc.clothing_id\r\nWHERE cc.k_num >0 and CASE WHEN ISNULL(aa.nums,0)-ISNULL(bb.nums,0) > cc.k_num \r\n\t\tTHEN cc.k_num ELSE ISNULL(aa.nums,0)-ISNULL(bb.nums,0) END>0");
                if (p.CheckParameter("filter_ref_style"))
                {
                    oSql.AppendFormat(" AND EXISTS({0})", UserPowerData.GetStyle(p.UserId, 1, "aa.style_id"));
                }
            }
            // This fallback has no stock CTE: it returns every item with open quantity above 0,
            // whatever the sending depot holds. @setdepot_id is bound but not used in this branch.
            if (p.CheckParameter("filter_ref_pnum")==false && p.CheckParameter("filter_ref_knum") == false)
            {
                oSql.AppendLine("WITH sub AS \r\n                (\t\r\nSELECT a.clothing_id,b.style_id,b.color_id,b.size_id,SUM(a.nums) AS nums,MAX(a.j_cost) AS j_cost,\r\n\t\tMAX(a.x_price) AS x_price,MAX(a.j_price) AS j_price,MAX(a.discount) AS discount,\r\n\t\tMAX(a.s_price) AS s_price,MAX(a.comment) AS comment,\r\n        MAX(a.get_x_price) as get_x_price,\r\n        MAX(a.get_s_price) as get_s_price,\r\n        MAX(a.get_discount) as get_discount\r\nFROM u_moveplansub a \r\nINNER JOIN dbo.b_clothing b ON a.clothing_id=b.id\r\nWHERE a.code=@moveplan_id\r\nGROUP BY a.clothing_id,b.style_id,b.color_id,b.size_id\r\n\t                ),\r\n                cysub AS\r\n                (\r\nSELECT b.clothing_id,c.style_id,c.color_id,c.size_id,SUM(b.nums) AS nums\r\nFROM dbo.u_msell a\r\nINNER JOIN dbo.u_msellsub b ON a.id=b.code\r\nINNER JOIN dbo.b_clothing c ON b.clothing_id=c.id\r\nWHERE a.byref=1 AND a.sure>0 AND a.cz_id=@moveplan_id\r\nGROUP BY b.clothing_id,c.style_id,c.color_id,c.size_id\r\n\t                )\r\nSELECT aa.clothing_id,aa.style_id,aa.color_id,aa.size_id,\r\nISNULL(aa.nums,0)-ISNULL(bb.nums,0) AS nums,\r\naa.j_cost,aa.x_price,aa.j_price,aa.discount,aa.s_price,aa.comment,\r\n    aa.get_x_price,aa.get_s_price,aa.get_discount\r\nFROM sub aa\r\nLEFT JOIN cysub bb ON aa.clothing_id=bb.clothing_id\r\nWHERE 1=1 and ISNULL(aa.nums,0)-ISNULL(bb.nums,0)>0");
                if (p.CheckParameter("filter_ref_style"))
                {
                    oSql.AppendFormat(" AND EXISTS({0})", UserPowerData.GetStyle(p.UserId, 1, "aa.style_id"));
                }
            }
            return db.Query(oSql.ToString(), new { moveplan_id = moveplan_id, setdepot_id = setdepot_id });
        }
        public void AddMoveSub(DbBase db, object data)
        {
            // Inserts one outbound line row. GetMovePlanSub's row shape supplies the quantity and
            // price fields for it.
            db.Insert("u_msellsub", data);
        }
        public void AddMoveStyle(DbBase db, object data)
        {
            // Inserts one per-style row for the outbound document.
            db.Insert("u_msellstyle", data);
        }

        public DbArray GetMoveStyle(DbBase db, string id)
        {
            // Groups the document's lines by style. boxid numbers the groups from 1 in
            // b_style.styleid order, and the price fields take the largest value found in each
            // group.
            string oSql = @"SELECT ROW_NUMBER()OVER(ORDER BY c.styleid) AS boxid,
	MAX(a.style_code) AS id,b.style_id,SUM(a.nums) AS nums,
	MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,
	MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,MAX(a.comment) AS comment,
    MAX(a.get_x_price) as get_x_price,
    MAX(a.get_s_price) as get_s_price,
    MAX(a.get_discount) as get_discount
FROM u_msellsub a
INNER JOIN dbo.b_clothing b ON b.id=a.clothing_id
INNER JOIN dbo.b_style c ON b.style_id=c.id
WHERE a.clothing_id=b.id AND a.code=@id
GROUP BY b.style_id,c.styleid";
            return db.Query(oSql, new { id = id });
        }

        public DbObject GetMoveSummany(DbBase db,string id)
        {
            // Totals quantity and each quantity-times-price sum over the document's lines. It
            // reflects only lines already inserted, and SUM gives NULL when the document has none.
            return db.Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,
    sum(nums*j_cost) as jcsums,
    sum(nums*x_price) as xpsums,
    sum(nums*j_price) as jpsums,
    sum(nums*get_x_price) AS getxpsums,
    sum(nums*get_s_price) AS getspsums
from u_msellsub where code=@id
             ", new { id = id });
        }

        public void UpdateSummany(DbBase db, object data, string code)
        {
            // Writes the given fields onto the u_msell row whose id is code.
            db.Update("u_msell",data,new {id=code});
        }

        public DataTable GetMoveItem(DbBase db, string id)
        {
            StringBuilder oSql = new StringBuilder();
            // The inner joins mean a document whose sending or receiving depot is missing from
            // b_depot returns no row. The depot codes and names are returned alongside all the
            // header columns.
            oSql.AppendLine(@"SELECT a.*,b.depotid AS setdepotid,b.s_name AS setdepot_name,
	c.depotid AS depotid,c.s_name AS depot_name
FROM dbo.u_msell a
INNER JOIN dbo.b_depot b ON a.setdepot_id=b.id
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
WHERE a.id=@id");
            return db.QueryTable(oSql.ToString(), new { id = id });
        }
    }
}
