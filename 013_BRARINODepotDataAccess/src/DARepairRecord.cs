/*
 * Reads and writes repair work orders in c_productmaintain as they move between stores and
 * headquarters, and supports the outbound requests and printouts built from them. pageQuery,
 * unpageQuery, Query and GetPrintProductMainSql build SQL in pieces. They start with a column
 * list, add a status CASE and FROM/WHERE chosen by a type code, then append status, region and
 * date filters. Status is carried by nullable flag columns (setchk_sure, set_sure, getchk_sure,
 * get_sure, chk_sure, sure), always read through ISNULL so a missing flag counts as 0. Date
 * filters compare yyyy-mm-dd text, so every caller's begdate and enddate are cut to their first
 * ten characters. The remaining methods look up goods, colours, sizes and depots, copy rows into
 * print tables, and insert request headers and lines whose totals updatesummany recomputes.
 */
using System;
using System.Text;
using System.Data.SqlClient;
using Cloud.Public;
using Cloud.Public.Entity;
using System.Data.Common;
using System.Data;

namespace BRARINO.Depot.DataAccess
{
    /// <summary>
    /// 维修工单数据库访问层
    /// </summary>
    public class DARepairRecord
    {




        /// <summary>
        /// 添加
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void add(DbBase db, Object data)
        {
            // Inserts data as a new c_productmaintain row; which columns are written follows from
            // the members of data as db.Insert maps them.
            db.Insert("c_productmaintain", data);
        }

        /// <summary>
        /// 修改
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void update(DbBase db, Object data, Object id)
        {
            // Writes the members of data onto the c_productmaintain row that id selects, through
            // db.Update.
            db.Update("c_productmaintain", data, id);
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void del(DbBase db, String id)
        {
            // T-SQL accepts DELETE without FROM, so this removes every row whose id equals the
            // bound @id; the value is passed as a parameter, not spliced into the text.
            string sql = "DELETE dbo.c_productmaintain WHERE id=@id";
            db.Query(sql, new { id });
        }

        //未处理 出货确认
        public void UpdateProduct(DbBase db, string type, string ids, string sub)
        {
            // sql stays empty unless one of the type names below matches; an empty or null type
            // returns before any query runs.
            string sql = "";
            if (!string.IsNullOrEmpty(type))
            {
                // sub "0" selects the headquarters-side confirmations; any other value, null
                // included, selects the store-side receipt confirmation.
                if (sub == "0")
                {
                    if (type == "收货确认")
                    {
                        // Ids are matched by wrapping both the row id and the list in commas, so
                        // ",12," is found in ",3,12," but not in ",112,". Example: ids "3,12"
                        // becomes ",3,12,", and rows 3 and 12 get getchk_sure=1 with the server's
                        // current time in getchk_date.
                        sql = "update c_productmaintain set getchk_sure=1,getchk_date=getdate() where CHARINDEX(',' + CAST(id AS NVARCHAR(50)) + ',', ',' + @ids + ',') > 0";
                    }
                    else if (type == "完成确认")
                    {
                        // Marks the repair finished for every listed id: get_sure=1 and
                        // getsure_date stamped with the server time.
                        sql = "update c_productmaintain set get_sure = 1, getsure_date=getdate() where CHARINDEX(',' + CAST(id AS NVARCHAR(50)) + ',', ',' + @ids + ',') > 0";
                    }
                    else if (type == "发货确认")
                    {
                        // Marks shipment back for every listed id; only chk_sure is set and no
                        // date column is stamped here.
                        sql = "update c_productmaintain set chk_sure=1 where CHARINDEX(',' + CAST(id AS NVARCHAR(50)) + ',', ',' + @ids + ',') > 0";
                    }
                }
                else
                {
                    if (type == "已处理出货未收货")
                    {
                        // Store-side receipt: sure=1 and sure_date stamped, which puts the order
                        // into the 已收货 state that the list queries test with sure>0.
                        sql = "update c_productmaintain set sure=1,sure_date=getdate() where CHARINDEX(',' + CAST(id AS NVARCHAR(50)) + ',', ',' + @ids + ',') > 0";
                    }
                }

            }
            else
            { return; }
            // The list is cleaned by NormalizeIdList before binding, so quoted or padded entries
            // still match the comma search.
            db.Query(sql, new { ids = NormalizeIdList(ids) });
        }

        /// <summary>
        /// Turns a comma list such as " '5', '12' " into "5,12" so the CHARINDEX tests in
        /// UpdateProduct and GetPrintProductMainSql2 compare bare ids. Null or empty input is
        /// returned unchanged, and an empty entry stays as an empty slot between commas.
        /// </summary>
        private static string NormalizeIdList(string ids)
        {
            if (string.IsNullOrEmpty(ids))
            {
                return ids;
            }
            string[] parts = ids.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                // Trims whitespace, then single quotes, then whitespace again, so both "'7'" and "
                // ' 7 ' " become "7".
                parts[i] = parts[i].Trim().Trim('\'').Trim();
            }
            return string.Join(",", parts);
        }

        /// <summary>
        /// 分页查询
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <param name="pt"></param>
        /// <returns></returns>
        public DbPageTable pageQuery(DbBase db, CloudParamEntity p, DbPageTable pt, String begdate, String enddate, String RadioBtn, string type)
        {
            // Builds one paged statement in this order: shared columns, a status CASE plus
            // FROM/WHERE chosen by type, status and date filters, the region filter, then
            // PageQuery. The FROM clause is added only when type is "1", "2" or "3" and RadioBtn
            // is non-empty.
            SqlBuilderEntity s = new SqlBuilderEntity(db);


            #region SQL
            // The shared column list ends without a trailing comma because each type branch starts
            // its own text with one. xuhao numbers rows by getchk_date as yyyy-mm-dd text, newest
            // first, and selltype is replaced by its name from b_looksub.
            s.AppendFormat(@"
       SELECT row_number() over (order by CONVERT(CHAR(10), a.getchk_date, 126) DESC) as xuhao,
       a.id,
       a.productid,
	   (select name from b_looksub where code='3014' and a.selltype=lookid) as selltype,
       a.image_url,
       a.st_area,
       a.bill,
       a.retailname,
	   a.depot_id,
       a.depotid,
       b.s_name AS depot_name,
       a.accept_date,   --受理日期
       a.styleid,
	   a.clothing_id,
       a.clothingid,
       a.color_name,
       a.s_price,
       a.buy_date,
       a.newold,
       a.repairday,   --维修时限
       a.exigence,
       a.repairtext,
       CONVERT(CHAR(10), a.setchk_date, 126) AS setchk_date,  
       a.retype,
       a.recompany,
       a.readd,
       a.retel,
       a.rename,
       a.renametel,
       a.retext,
       CONVERT(CHAR(10), a.setsure_date, 126) AS setsure_date,--退回日期
       CONVERT(CHAR(10), a.getchk_date, 126) AS getchk_date,--登记日期
       a.planrepairday,
       a.qualitytext,
       a.taketext,
       a.takedissent,
       a.taketype,
       a.charge,
       a.chargetext,
       a.chargesums,
       a.takename,
       a.takepic,
       a.movetype,
       a.movecompany,
       a.moveadd,
       a.movename,
       a.movetel,
       a.movenametel,
       CONVERT(CHAR(10), a.getsure_date, 126) AS getsure_date,
       CONVERT(CHAR(10), a.chksure_date, 126) AS chksure_date,
       CONVERT(CHAR(10), a.sure_date, 126) AS sure_date,
       a.my1,
       a.my2,
       a.clienttext,
       by3,
       a.ptype,
       c.s_name stylename,
	   d.s_name suppliername

");

            if (RadioBtn != "" && type == "1")
            {
                // Type 1 keeps only headquarters repairs (ISNULL(ptype,2)=2) in depots of
                // p.PowerDepotTable with selection=1 and access=1. The CASE is evaluated top to
                // bottom and the first match wins, so setchk_sure 1, chk_sure 1 and sure 0 gives
                // 已处理出货未收货.
                s.AppendFormat(string.Format(@" 
,CASE WHEN ISNULL(a.setchk_sure, 0) = 0 THEN '未提交' 
WHEN (isnull(a.setchk_sure,0)>0 AND isnull(a.chk_sure,0)=0) THEN '已提交待处理' 
WHEN (isnull(a.chk_sure,0)>0 AND isnull(a.sure,0)=0) THEN '已处理出货未收货'
WHEN isnull(a.sure,0)>0 THEN '已收货' 
END AS states
FROM c_productmaintain a
INNER JOIN b_depot b ON a.depot_id = b.id
INNER JOIN b_clothing clo ON a.clothing_id = clo.id
INNER JOIN b_style c ON clo.style_id=c.id
LEFT JOIN b_supplier d ON c.supplier_id=d.id
WHERE a.depot_id = b.id AND ISNULL(a.ptype, 2) = 2 and exists(select 1 from {0} t1 where t1.id = a.depot_id and t1.selection=1 and t1.access = 1)", p.PowerDepotTable));

                // Each RadioBtn label appends the same condition as its WHEN in the CASE above; 全部
                // or an unrecognised label adds no status filter.
                if (RadioBtn == "全部")
                {
                    s.AppendFormat(" ");
                }
                else if (RadioBtn == "未提交")
                {
                    s.AppendFormat(" AND ISNULL(a.setchk_sure, 0) = 0 ");
                }
                else if (RadioBtn == "已提交待处理")
                {
                    s.AppendFormat(" AND isnull(a.setchk_sure,0)>0 AND isnull(a.chk_sure,0)=0  ");
                }
                else if (RadioBtn == "已处理出货未收货")
                {
                    s.AppendFormat(" AND isnull(a.chk_sure,0)>0 AND isnull(a.sure,0)=0 ");
                }
                else if (RadioBtn == "已收货")
                {
                    s.AppendFormat(" AND isnull(a.sure,0)>0 ");
                }

                // Type 1 always limits accept_date to the range. CONVERT style 126 yields
                // yyyy-mm-dd text, so BETWEEN compares strings and needs both bounds in that same
                // form.
                s.AppendFormat(@" AND CONVERT(CHAR(10), a.accept_date, 126) BETWEEN @begdate AND @enddate");



            }

            if (RadioBtn != "" && type == "2")
            {
                // Type 2 adds supplier, brand, year and month columns and also requires the style
                // to appear in p.PowerStyleTable. Its states follow the return leg through
                // set_sure, getchk_sure, get_sure and chk_sure.
                s.AppendFormat(string.Format(@" ,d.s_name as supplier_name,e.name as brand_name,c.st_year,c.st_month
,CASE WHEN (isnull(a.set_sure,0)>0 and isnull(a.getchk_sure,0)=0) THEN '已退回未收货' 
WHEN (isnull(a.getchk_sure,0)>0 and isnull(a.get_sure,0)=0) THEN '已收货待处理' 
WHEN (isnull(a.get_sure,0)>0 and isnull(a.chk_sure,0)=0) THEN '已处理未发货'
WHEN isnull(a.chk_sure,0)>0 THEN '已发货' 
END AS states
FROM c_productmaintain a
INNER JOIN b_depot b ON a.depot_id = b.id
INNER JOIN b_clothing clo ON a.clothing_id = clo.id
INNER JOIN b_style c ON clo.style_id=c.id
LEFT JOIN b_supplier d ON c.supplier_id=d.id
LEFT JOIN dbo.b_looksub e ON c.brand_id=e.id
WHERE ISNULL(a.ptype, 2) = 2 and exists(select 1 from {0} t1 where t1.id = a.depot_id and t1.selection=1 and t1.access = 1) and exists(select 1 from {1} t1 where t1.id = c.id and t1.selection=1 and t1.access = 1)", p.PowerDepotTable,
p.PowerStyleTable));

                // Here the date range comes only with some labels: 全部 and 已退回未收货 are not
                // date-limited, 已收货待处理 and 已收货 test getchk_date, and 已处理未发货 and 已发货 test
                // accept_date.
                if (RadioBtn == "全部")
                {
                    s.AppendFormat(" ");
                }
                else if (RadioBtn == "已退回未收货")
                {
                    s.AppendFormat(" AND isnull(a.set_sure,0)>0 and isnull(a.getchk_sure,0)=0   ");
                }
                else if (RadioBtn == "已收货待处理")
                {
                    s.AppendFormat(" AND isnull(a.getchk_sure,0)>0 and isnull(a.get_sure,0)=0 AND CONVERT(CHAR(10), a.getchk_date, 126) BETWEEN @begdate AND @enddate");
                }
                else if (RadioBtn == "已处理未发货")
                {
                    s.AppendFormat(" AND isnull(a.get_sure,0)>0 and isnull(a.chk_sure,0)=0 AND CONVERT(CHAR(10), a.accept_date, 126) BETWEEN @begdate AND @enddate");
                }
                else if (RadioBtn == "已发货")
                {
                    s.AppendFormat(" AND isnull(a.chk_sure,0)>0 AND CONVERT(CHAR(10), a.accept_date, 126) BETWEEN @begdate AND @enddate");
                }
                else if (RadioBtn == "已收货")
                {
                    s.AppendFormat(" AND isnull(a.getchk_sure,0)>0 AND CONVERT(CHAR(10), a.getchk_date, 126) BETWEEN @begdate AND @enddate");
                }

            }
            if (RadioBtn != "" && type == "3")
            {
                // Type 3 shows both repair kinds. ptypestr names each one, with a NULL ptype
                // counting as 2 (总部维修), and member and price columns are added. The date range
                // sits in the WHERE itself, so every status label is date-limited. An order with
                // neither setchk_sure nor getchk_sure set matches no WHEN and gets a NULL states.
                s.AppendFormat(string.Format(@",a.vipcode,a.centum,a.jf_price,a.xj_price,(case when isnull(a.ptype,2)=2 then '总部维修' else '本地维修' end) as ptypestr,
CASE WHEN (isnull(a.setchk_sure,0)>0 and isnull(a.getchk_sure,0)=0) THEN '在途' 
WHEN (isnull(a.getchk_sure,0)>0 and isnull(a.get_sure,0)=0) THEN '待处理' 
WHEN (isnull(a.get_sure,0)>0 and isnull(a.chk_sure,0)=0) THEN '已维修未发出' 
WHEN (isnull(a.chk_sure,0)>0 and isnull(a.sure,0)=0) THEN '已发出未收货' 
WHEN isnull(a.sure,0)>0 THEN '已收货' 
END AS states
FROM c_productmaintain a
INNER JOIN b_depot b ON a.depot_id = b.id
INNER JOIN b_clothing clo ON a.clothing_id = clo.id
INNER JOIN b_style c ON clo.style_id=c.id
LEFT JOIN b_supplier d ON c.supplier_id=d.id
WHERE a.depot_id = b.id AND CONVERT(CHAR(10), a.accept_date, 126) BETWEEN @begdate AND @enddate 
and exists(select 1 from {0} t1 where t1.id = a.depot_id and t1.selection=1 and t1.access = 1)", p.PowerDepotTable));

                if (RadioBtn == "全部")
                {
                    s.AppendFormat(" ");
                }
                else if (RadioBtn == "在途")
                {
                    s.AppendFormat(" AND isnull(a.setchk_sure,0)>0 and isnull(a.getchk_sure,0)=0 ");
                }
                else if (RadioBtn == "待处理")
                {
                    s.AppendFormat(" AND isnull(a.getchk_sure,0)>0 and isnull(a.get_sure,0)=0 ");
                }
                else if (RadioBtn == "已维修未发出")
                {
                    s.AppendFormat(" AND isnull(a.get_sure,0)>0 and isnull(a.chk_sure,0)=0 ");
                }
                else if (RadioBtn == "已发出未收货")
                {
                    s.AppendFormat(" AND isnull(a.chk_sure,0)>0 and isnull(a.sure,0)=0  ");
                }
                else if (RadioBtn == "已收货")
                {
                    s.AppendFormat(" AND isnull(a.sure,0)>0  ");
                }
            }


            // Users of type MA see only depots whose b_depot.parentid equals the bound Parent_Id.
            if (p.UserType == EnumUserType.MA)
            {
                s.AppendFormat(" and b.parentid = @parent_id ");
            }

            pt.Sql = s.Sql.ToString();
            // PageQuery pages on the row-number column; the leading space is part of the string as
            // passed.
            pt.PrimaryKey = " xuhao";

            // begdate and enddate need at least ten characters, since Substring(0, 10) throws
            // otherwise and null throws before that; only their yyyy-mm-dd prefix reaches the SQL.
            return db.PageQuery(pt, new { p.Parent_Id, 
                begdate = begdate.Substring(0, 10), 
                enddate = enddate.Substring(0, 10) });
            #endregion
        }

        /// <summary>
        /// 导出
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbArray unpageQuery(DbBase db, CloudParamEntity p, String begdate, String enddate, String RadioBtn, string type, string ptype_name, string filter_text)
        {
            // Unpaged export counterpart of pageQuery, returned as a DbArray. It differs in the
            // depot set-up, in returning raw selltype values, in the type 2 text search and ptype
            // column, and in the ptype_name filter at the end.
            SqlBuilderEntity s = new SqlBuilderEntity(db);
            string depart_id = p.Depot_Id;
            // Users other than AS get AddPowerDepot; for AS a statement selecting the user's own
            // depot (p.Depot_Id) into #dpt is written into the text.
            if (p.UserType != EnumUserType.AS)
            {
                s.AddPowerDepot(p);
            }
            else
            {
                s.AppendFormat(string.Format(@"IF OBJECT_ID('tempdb.dbo.#dpt')<>0 
select id  into #dpt from b_depot where id={0}
", depart_id));
            }

            #region SQL
            // selltype is returned as the stored value here, not the b_looksub name that pageQuery
            // shows.
            s.AppendFormat(@"
    IF OBJECT_ID('tempdb.dbo.#dpt')<>0 DROP TABLE #dpt;
           SELECT row_number() over (order by CONVERT(CHAR(10), a.getchk_date, 126) DESC) as xuhao,
       a.id,
       a.productid,
	   a.selltype,
       a.image_url,
       a.st_area,
       a.bill,
       a.retailname,
	   a.depot_id,
       a.depotid,
       b.s_name AS depot_name,
       a.accept_date,   --受理日期
       a.styleid,
	   a.clothing_id,
       a.clothingid,
       a.color_name,
       a.s_price,
       a.buy_date,
       a.newold,
       a.repairday,   --维修时限
       a.exigence,
       a.repairtext,
       CONVERT(CHAR(10), a.setchk_date, 126) AS setchk_date,  
       a.retype,
       a.recompany,
       a.readd,
       a.retel,
       a.rename,
       a.renametel,
       a.retext,
       CONVERT(CHAR(10), a.setsure_date, 126) AS setsure_date,--退回日期
       CONVERT(CHAR(10), a.getchk_date, 126) AS getchk_date,--登记日期
       a.planrepairday,
       a.qualitytext,
       a.taketext,
       a.takedissent,
       a.taketype,
       a.charge,
       a.chargetext,
       a.chargesums,
       a.takename,
       a.takepic,
       a.movetype,
       a.movecompany,
       a.moveadd,
       a.movename,
       a.movetel,
       a.movenametel,
       CONVERT(CHAR(10), a.getsure_date, 126) AS getsure_date,
       CONVERT(CHAR(10), a.chksure_date, 126) AS chksure_date,
       CONVERT(CHAR(10), a.sure_date, 126) AS sure_date,
       a.my1,
       a.my2,
       a.clienttext,
       by3,
       a.ptype,
       c.s_name stylename,
	   d.s_name suppliername

");

            if (RadioBtn != "" && type == "1")
            {
                s.AppendFormat(string.Format(@" 
,CASE WHEN ISNULL(a.setchk_sure, 0) = 0 THEN '未提交' 
WHEN (isnull(a.setchk_sure,0)>0 AND isnull(a.chk_sure,0)=0) THEN '已提交待处理' 
WHEN (isnull(a.chk_sure,0)>0 AND isnull(a.sure,0)=0) THEN '已处理出货未收货'
WHEN isnull(a.sure,0)>0 THEN '已收货' 
END AS states
FROM c_productmaintain a
INNER JOIN b_depot b ON a.depot_id = b.id
INNER JOIN b_clothing clo ON a.clothing_id = clo.id
INNER JOIN b_style c ON clo.style_id=c.id
LEFT JOIN b_supplier d ON c.supplier_id=d.id
WHERE a.depot_id = b.id AND ISNULL(a.ptype, 2) = 2 and exists(select 1 from {0} t1 where t1.id = a.depot_id and t1.selection=1 and t1.access = 1)", p.PowerDepotTable));

                if (RadioBtn == "全部")
                {
                    s.AppendFormat(" ");
                }
                else if (RadioBtn == "未提交")
                {
                    s.AppendFormat(" AND ISNULL(a.setchk_sure, 0) = 0 ");
                }
                else if (RadioBtn == "已提交待处理")
                {
                    s.AppendFormat(" AND isnull(a.setchk_sure,0)>0 AND isnull(a.chk_sure,0)=0  ");
                }
                else if (RadioBtn == "已处理出货未收货")
                {
                    s.AppendFormat(" AND isnull(a.chk_sure,0)>0 AND isnull(a.sure,0)=0 ");
                }
                else if (RadioBtn == "已收货")
                {
                    s.AppendFormat(" AND isnull(a.sure,0)>0 ");
                }

                s.AppendFormat(@" AND CONVERT(CHAR(10), a.accept_date, 126) BETWEEN @begdate AND @enddate");



            }

            if (RadioBtn != "" && type == "2")
            {
                // The type 2 export drops the ptype=2 condition, so both repair kinds appear and
                // the ptype_name column labels them.
                s.AppendFormat(string.Format(@" ,d.s_name as supplier_name,e.name as brand_name,c.st_year,c.st_month
,CASE WHEN (isnull(a.set_sure,0)>0 and isnull(a.getchk_sure,0)=0) THEN '已退回未收货' 
WHEN (isnull(a.getchk_sure,0)>0 and isnull(a.get_sure,0)=0) THEN '已收货待处理' 
WHEN (isnull(a.get_sure,0)>0 and isnull(a.chk_sure,0)=0) THEN '已处理未发货'
WHEN isnull(a.chk_sure,0)>0 THEN '已发货' 
END AS states,
(case when isnull(a.ptype,2)=2 then '总部维修' else '本地维修' end) as ptype_name
FROM c_productmaintain a
INNER JOIN b_depot b ON a.depot_id = b.id
INNER JOIN b_clothing clo ON a.clothing_id = clo.id
INNER JOIN b_style c ON clo.style_id=c.id
LEFT JOIN b_supplier d ON c.supplier_id=d.id
LEFT JOIN dbo.b_looksub e ON c.brand_id=e.id
WHERE exists(select 1 from {0} t1 where t1.id = a.depot_id and t1.selection=1 and t1.access = 1) and exists(select 1 from {1} t1 where t1.id = c.id and t1.selection=1 and t1.access = 1)", 
p.PowerDepotTable, p.PowerStyleTable));

                // Unlike in pageQuery, these type 2 labels carry no date test of their own; the
                // accept_date range appended after the text search applies to every label.
                if (RadioBtn == "全部")
                {
                    s.AppendFormat(" ");
                }
                else if (RadioBtn == "已退回未收货")
                {
                    s.AppendFormat(" AND isnull(a.set_sure,0)>0 and isnull(a.getchk_sure,0)=0");
                }
                else if (RadioBtn == "已收货待处理")
                {
                    s.AppendFormat(" AND isnull(a.getchk_sure,0)>0 and isnull(a.get_sure,0)=0");
                }
                else if (RadioBtn == "已处理未发货")
                {
                    s.AppendFormat(" AND isnull(a.get_sure,0)>0 and isnull(a.chk_sure,0)=0");
                }
                else if (RadioBtn == "已发货")
                {
                    s.AppendFormat(" AND isnull(a.chk_sure,0)>0");
                }
                else if (RadioBtn == "已收货")
                {
                    s.AppendFormat(" AND isnull(a.getchk_sure,0)>0");
                }

                
                // The search term is bound once and tested as a substring of many columns with
                // LIKE, so % or _ typed by the user act as wildcards; an empty term adds nothing.
                if (filter_text != "")
                {
                    s.AppendFormat(@" and (a.productid like '%'+@filter_text+'%'
                                      or a.bill like '%'+@filter_text+'%'
                                      or a.selltype like '%'+@filter_text+'%'
                                      or a.st_area like '%'+@filter_text+'%'
                                      or a.depot_id like '%'+@filter_text+'%'
                                      or b.s_name like '%'+@filter_text+'%'
                                      or a.accept_date like '%'+@filter_text+'%'
                                      or a.styleid like '%'+@filter_text+'%'
                                      or a.clothing_id like '%'+@filter_text+'%'
                                      or a.clothingid like '%'+@filter_text+'%'
                                      or a.repairtext like '%'+@filter_text+'%'
                                      or a.retype like '%'+@filter_text+'%'
                                      or a.ptype like '%'+@filter_text+'%'
                                      or a.retailname like '%'+@filter_text+'%'
                                      or a.planrepairday like '%'+@filter_text+'%'
                                      or a.taketype like '%'+@filter_text+'%'
                                      or a.getsure_date like '%'+@filter_text+'%'
                                      or a.chargesums like '%'+@filter_text+'%'
                                      or a.chksure_date like '%'+@filter_text+'%'
                                      or a.sure_date like '%'+@filter_text+'%'
                                      or a.my1 like '%'+@filter_text+'%')");
                }

                s.AppendFormat(@" AND CONVERT(CHAR(10), a.accept_date, 126) BETWEEN @begdate AND @enddate");

            }
            if (RadioBtn != "" && type == "3")
            {
                // Same type 3 view as in pageQuery; the date range in its WHERE is appended again
                // below, which leaves the result unchanged.
                s.AppendFormat(string.Format(@",a.vipcode,a.centum,a.jf_price,a.xj_price,(case when isnull(a.ptype,2)=2 then '总部维修' else '本地维修' end) as ptypestr,
CASE WHEN (isnull(a.setchk_sure,0)>0 and isnull(a.getchk_sure,0)=0) THEN '在途' 
WHEN (isnull(a.getchk_sure,0)>0 and isnull(a.get_sure,0)=0) THEN '待处理' 
WHEN (isnull(a.get_sure,0)>0 and isnull(a.chk_sure,0)=0) THEN '已维修未发出' 
WHEN (isnull(a.chk_sure,0)>0 and isnull(a.sure,0)=0) THEN '已发出未收货' 
WHEN isnull(a.sure,0)>0 THEN '已收货' 
END AS states
FROM c_productmaintain a
INNER JOIN b_depot b ON a.depot_id = b.id
INNER JOIN b_clothing clo ON a.clothing_id = clo.id
INNER JOIN b_style c ON clo.style_id=c.id
LEFT JOIN b_supplier d ON c.supplier_id=d.id
WHERE a.depot_id = b.id AND CONVERT(CHAR(10), a.accept_date, 126) BETWEEN @begdate AND @enddate 
and exists(select 1 from {0} t1 where t1.id = a.depot_id and t1.selection=1 and t1.access = 1)", p.PowerDepotTable));

                if (RadioBtn == "全部")
                {
                    s.AppendFormat(" ");
                }
                else if (RadioBtn == "在途")
                {
                    s.AppendFormat(" AND isnull(a.setchk_sure,0)>0 and isnull(a.getchk_sure,0)=0 ");
                }
                else if (RadioBtn == "待处理")
                {
                    s.AppendFormat(" AND isnull(a.getchk_sure,0)>0 and isnull(a.get_sure,0)=0 ");
                }
                else if (RadioBtn == "已维修未发出")
                {
                    s.AppendFormat(" AND isnull(a.get_sure,0)>0 and isnull(a.chk_sure,0)=0 ");
                }
                else if (RadioBtn == "已发出未收货")
                {
                    s.AppendFormat(" AND isnull(a.chk_sure,0)>0 and isnull(a.sure,0)=0  ");
                }
                else if (RadioBtn == "已收货")
                {
                    s.AppendFormat(" AND isnull(a.sure,0)>0  ");
                }

                s.AppendFormat(@" AND CONVERT(CHAR(10), a.accept_date, 126) BETWEEN @begdate AND @enddate");
            }

            // MA users are again limited to depots under the bound Parent_Id.
            if (p.UserType == EnumUserType.MA)
            {
                s.AppendFormat(" and b.parentid = @parent_id ");
            }
            // 本地维修 keeps ptype '1' and 总部维修 keeps all other values; rows whose ptype is NULL pass
            // neither test, because a comparison with NULL is not true.
            if (ptype_name == "本地维修")
            {
                s.AppendFormat(" and a.ptype='1' ");
            }
            else if(ptype_name=="总部维修")
            {
                s.AppendFormat(" and a.ptype<>'1' ");
            }
            #endregion
            // filter_text is always bound, even when no search clause was added; Parent_Id is read
            // only by the MA clause.
            return s.Query(new
            {
                p.Parent_Id,
                begdate = begdate.Substring(0, 10),
                enddate = enddate.Substring(0, 10),

                filter_text
            });
        }



        /// <summary>
        /// 根据品牌原货号获得货品信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="clothingid"></param>
        /// <returns></returns>
        public DbObject Getclothing(DbBase db, string clothingid)
        {
            // Looks up goods by their code clothingid, with the style's j_price and the colour
            // name; the LEFT JOINs keep the item when style or colour is missing and leave those
            // columns null.
            string sql = @"SELECT a.id AS clothing_id,a.clothingid,a.styleid,a.sizeid,b.j_price,c.colorname
 FROM dbo.b_clothing a (NOLOCK)
 LEFT JOIN dbo.b_style b (NOLOCK) ON a.style_id=b.id
 LEFT JOIN dbo.b_color c (NOLOCK) ON a.color_id=c.id
 WHERE a.clothingid=@clothingid";
            return db.QueryItem(sql, new { clothingid });
        }

        public DbObject GetProduct(DbBase db, string id)
        {
            // Loads one work order by id, with its raw fields and dates as yyyy-mm-dd text; unlike
            // the list queries, it joins no status label and no depot name.
            string sql = @"SELECT a.id,
       a.productid,
       a.selltype,
       a.st_area,
       a.bill,
       a.retailname,
       a.tel,
	   a.depot_id,
       a.depotid,
       a.accept_date,   --受理日期
       a.styleid,
	   a.clothing_id,
       a.clothingid,
       a.color_name,
       a.s_price,
       a.buy_date,
       a.newold,
       a.repairday,   --维修时限
       a.exigence,
       a.repairtext,
       CONVERT(CHAR(10), a.setchk_date, 126) AS setchk_date,  --退回日期
       a.retype,
       a.recompany,
       a.readd,
       a.retel,
       a.rename,
       a.renametel,
       a.retext,
       CONVERT(CHAR(10), a.setsure_date, 126) AS setsure_date,--登记日期
       CONVERT(CHAR(10), a.getchk_date, 126) AS getchk_date,
       a.planrepairday,
       a.qualitytext,
       a.taketext,
       a.takedissent,
       a.taketype,
       a.charge,
       a.chargetext,
       a.chargesums,
       a.takename,
       a.takepic,
       a.movetype,
       a.movecompany,
       a.moveadd,
       a.movename,
       a.movetel,
       a.movenametel,
       CONVERT(CHAR(10), a.getsure_date, 126) AS getsure_date,
       CONVERT(CHAR(10), a.chksure_date, 126) AS chksure_date,
       CONVERT(CHAR(10), a.sure_date, 126) AS sure_date,
       a.my1,
       a.my2,
       a.image_url,
       a.clienttext,
       a.by3,
       a.ptype
FROM dbo.c_productmaintain a WHERE a.id=@id";

            return db.QueryItem(sql, new { id });
        }

        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbArray Query(DbBase db, CloudParamEntity p, String begdate, String enddate, string RadioBtn, string ptype)
        {
            // Returns an unpaged list of work orders in the depots of #dpt. Each row carries its
            // status label, and the list is filtered by accept_date range, ptype and RadioBtn.
            SqlBuilderEntity s = new SqlBuilderEntity(db);
            string depart_id = p.Depot_Id;
            if (p.UserType != EnumUserType.AS)
            {
                s.AddPowerDepot(p);
            }
            else
            {
                // For AS users #dpt is dropped if present and refilled with only their own depot,
                // so the SELECT INTO cannot fail on an existing table; other users get
                // AddPowerDepot.
                s.AppendFormat(string.Format(@" IF OBJECT_ID('tempdb.dbo.#dpt')<>0 DROP TABLE #dpt;
SELECT id INTO #dpt FROM b_depot where id={0}
", depart_id));
            }

            // The FROM mixes a comma join with INNER JOIN #dpt: #dpt restricts b, and the WHERE
            // links a to b, so only orders of depots in #dpt come back.
            s.AppendFormat(@"
       SELECT row_number() over (order by CONVERT(CHAR(10), a.getchk_date, 126) DESC) as xuhao,
CASE WHEN ISNULL(a.setchk_sure, 0) = 0 THEN '未提交' WHEN (isnull(a.setchk_sure,0)>0 AND isnull(a.chk_sure,0)=0) THEN '已提交待处理' WHEN (isnull(a.chk_sure,0)>0 AND isnull(a.sure,0)=0) THEN '已处理出货未收货' WHEN isnull(a.sure,0)>0 THEN '已收货' END AS states,
       a.id,
       a.productid,
       a.selltype,
       a.st_area,
       a.image_url,
       a.bill,
       a.retailname,
       a.tel,
	   a.depot_id,
       a.depotid,
       b.s_name AS depot_name,
       a.accept_date,   --受理日期
       a.styleid,
	   a.clothing_id,
       a.clothingid,
       a.color_name,
       a.s_price,
       a.buy_date,
       a.newold,
       a.repairday,   --维修时限
       a.exigence,
       a.repairtext,
       CONVERT(CHAR(10), a.setchk_date, 126) AS setchk_date,  
       a.retype,
       a.recompany,
       a.readd,
       a.retel,
       a.rename,
       a.renametel,
       a.retext,
       CONVERT(CHAR(10), a.setsure_date, 126) AS setsure_date,--退回日期
       CONVERT(CHAR(10), a.getchk_date, 126) AS getchk_date,--登记日期
       a.planrepairday,
       a.qualitytext,
       a.taketext,
       a.takedissent,
       a.taketype,
       a.charge,
       a.chargetext,
       a.chargesums,
       a.takename,
       a.takepic,
       a.movetype,
       a.movecompany,
       a.moveadd,
       a.movename,
       a.movetel,
       a.movenametel,
       CONVERT(CHAR(10), a.getsure_date, 126) AS getsure_date,
       CONVERT(CHAR(10), a.chksure_date, 126) AS chksure_date,
       CONVERT(CHAR(10), a.sure_date, 126) AS sure_date,
       a.my1,
       a.my2,
       a.clienttext,
       a.by3,
       a.ptype,
       (case when isnull(a.ptype,2)=2 then '总部维修' else '本地维修' end) as ptypestr
FROM c_productmaintain a,b_depot b
INNER JOIN #dpt d ON d.id = b.id
WHERE a.depot_id = b.id and 1=1
");
            s.AppendFormat(@" AND CONVERT(CHAR(10), a.accept_date, 126) BETWEEN @begdate AND @enddate");

            // Here a NULL ptype counts as 2, so 总部维修 includes orders with no ptype; 全部 or an
            // unrecognised value adds nothing.
            if (ptype != "")
            {
                if (ptype == "全部")
                {
                    s.AppendFormat(" ");
                }
                else if (ptype == "本地维修")
                {
                    s.AppendFormat(" AND ISNULL(a.ptype, 2) = 1");
                }
                else if (ptype == "总部维修")
                {
                    s.AppendFormat(" AND ISNULL(a.ptype, 2) = 2");
                }



            }
            // These are the same status filters as the type 1 view, each matching its WHEN in the
            // states CASE above.
            if (RadioBtn != "")
            {
                if (RadioBtn == "全部")
                {
                    s.AppendFormat(" ");
                }
                else if (RadioBtn == "未提交")
                {
                    s.AppendFormat(" AND ISNULL(a.setchk_sure, 0) = 0 ");
                }
                else if (RadioBtn == "已提交待处理")
                {
                    s.AppendFormat(" AND isnull(a.setchk_sure,0)>0 AND isnull(a.chk_sure,0)=0  ");
                }
                else if (RadioBtn == "已处理出货未收货")
                {
                    s.AppendFormat(" AND isnull(a.chk_sure,0)>0 AND isnull(a.sure,0)=0 ");
                }
                else if (RadioBtn == "已收货")
                {
                    s.AppendFormat(" AND isnull(a.sure,0)>0 ");
                }

            }
            // ptype and Depot_Id are bound, though the text uses neither as a parameter.
            return s.Query(new
            {
                begdate = begdate.Substring(0, 10),
                enddate = enddate.Substring(0, 10),
                ptype,
                p.Depot_Id
            });
        }

        /// <summary>
        /// 查询维修受理单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbObject GetPosDpt(DbBase db, CloudParamEntity p)
        {
            // Returns the depot row for the current user, with depotid built as code, a space and
            // name. The SELECT joins #dpt, so the AddDptUserDepot call is appended first in the
            // batch.
            SqlBuilderEntity s = new SqlBuilderEntity(db);
            s.AddDptUserDepot(p);
            s.AppendFormat(@"
SELECT a.id as depot_id,a.st_area,(a.depotid +  ' ' + a.s_name) as depotid FROM dbo.b_depot a
INNER JOIN #dpt dpt on a.id=dpt.id
");
            return s.QueryItem(new { });
          
        }


        /// <summary>
        /// 获取款式颜色
        /// </summary>
        /// <param name="db"></param>
        /// <param name="styleid">款式编号</param>
        /// <returns></returns>
        public DataTable GetColor(DbBase db, string styleid)
        {
            // Returns the active colours (states=1) of a style matched by styleid or helpid;
            // showorder is a fresh 1-based number ordered by colorid.
            string sql = @"SELECT color_id,b.colorid,b.colorname,
    ROW_NUMBER()OVER(ORDER BY b.colorid) AS showorder
FROM dbo.b_style sty,dbo.b_stylesubc a,dbo.b_color b
WHERE sty.id=a.style_id and a.color_id=b.id and a.states=1 and (sty.styleid=@styleid OR sty.helpid=@styleid)";
            return db.QueryTable(sql, new { styleid });
        }

        /// <summary>
        /// 获取款式尺码
        /// </summary>
        /// <param name="db"></param>
        /// <param name="styleid">款式编码</param>
        /// <returns></returns>
        public DataTable GetSize(DbBase db, string styleid)
        {
            // Returns at most 30 active sizes of the style; showorder numbers them by
            // b_size.showorder, then sizeid.
            string sql = @"SELECT TOP 30 a.size_id,b.sizeid,b.sizename,
	ROW_NUMBER()OVER(ORDER BY b.showorder,b.sizeid) AS showorder
FROM dbo.b_style sty,dbo.b_stylesubs a,dbo.b_size b
WHERE sty.id=a.style_id and a.size_id=b.id and a.states=1 and (sty.styleid=@styleid OR sty.helpid=@styleid);";
            return db.QueryTable(sql, new { styleid });
        }

        /// <summary>
        /// 获取货号明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="styleid"></param>
        /// <param name="color_id"></param>
        /// <param name="sizeid"></param>
        /// <returns></returns>
        public DbObject GetClothingItem(DbBase db, string styleid, string color_id, string sizeid)
        {
            // Resolves the goods row for a style code, colour id and size code, such as values
            // picked from GetColor and GetSize.
            string sql = @"SELECT a.id AS clothing_id,a.clothingid,a.styleid,a.sizeid,b.j_price,c.colorname
 FROM dbo.b_clothing a (NOLOCK)
 LEFT JOIN dbo.b_style b (NOLOCK) ON a.style_id=b.id
 LEFT JOIN dbo.b_color c (NOLOCK) ON a.color_id=c.id
 WHERE (b.styleid=@styleid or b.helpid=@styleid) AND a.color_id=@color_id AND a.sizeid=@sizeid";
            return db.QueryItem(sql, new { styleid, color_id, sizeid });
        }

        /// <summary>
        /// 获取图片路径
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject getImage(DbBase db, string id)
        {
            // Reads only the stored image path of one work order.
            string sql = "SELECT image_url FROM dbo.c_productmaintain WHERE id=@id";
            return db.QueryItem(sql, new { id });
        }

        /// <summary>
        /// 获取维修店铺
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DbArray GetDepot(DbBase db)
        {

            // Returns all depot columns for the d_type values in the fixed list, with s_name
            // repeated as depot_name, sorted by code and then name.
            string sql = @"SELECT *,s_name AS depot_name FROM dbo.b_depot WHERE d_type IN(0,1,10,80,81,90,91) ORDER BY depotid,depot_name";
            return db.Query(sql, new { });
        }

        /// <summary>
        /// 获取跟踪数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbArray GetTrack(DbBase db, CloudParamEntity p, string begdate, string enddate)
        {
            SqlBuilderEntity s = new SqlBuilderEntity(db);
            s.AddPowerDepot(p);
            // Returns six rows, each a label mz with a count cnt, for orders in #dpt accepted
            // within the range. The counts overlap: 已维修数 counts every order with get_sure set,
            // including ones already sent or received, while 在途数 and 待处理数 exclude later stages.
            // Example: a submitted order with get_sure and chk_sure set adds to 总数, 已维修数 and 已发出数.
            s.Append(@"--总数
SELECT '总数' AS mz,ISNULL(COUNT(*),0) AS cnt FROM c_productmaintain a
INNER JOIN #dpt dpt on a.depot_id=dpt.id
WHERE ISNULL(setchk_sure,0)>0  AND CONVERT(CHAR(10),accept_date,126) BETWEEN @begdate AND @enddate
UNION ALL 
--在途数
select '在途数' AS mz,isnull(count(*),0) as cnt from c_productmaintain a
INNER JOIN #dpt dpt on a.depot_id=dpt.id 
where isnull(setchk_sure,0)>0  and convert(char(10),accept_date,126) BETWEEN @begdate AND @enddate and isnull(getchk_sure,0)=0 
UNION ALL 
--待处理数
select '待处理数' AS mz,isnull(count(*),0) as cnt from c_productmaintain a
INNER JOIN #dpt dpt on a.depot_id=dpt.id 
where isnull(getchk_sure,0)>0  and convert(char(10),accept_date,126) BETWEEN @begdate AND @enddate and isnull(get_sure,0)=0 
UNION ALL 
--已维修数
select '已维修数' AS mz,isnull(count(*),0) as cnt from c_productmaintain a
INNER JOIN #dpt dpt on a.depot_id=dpt.id 
where isnull(get_sure,0)>0  and convert(char(10),accept_date,126) BETWEEN @begdate AND @enddate 
UNION ALL 
--已发出数
select '已发出数' AS mz,isnull(count(*),0) as cnt from c_productmaintain a
INNER JOIN #dpt dpt on a.depot_id=dpt.id 
where isnull(chk_sure,0)>0  and convert(char(10),accept_date,126) BETWEEN @begdate AND @enddate
UNION ALL 
--已接收数
select '已接收数' AS mz,isnull(count(*),0) as cnt from c_productmaintain a
INNER JOIN #dpt dpt on a.depot_id=dpt.id
where isnull(sure,0)>0  and convert(char(10),accept_date,126) BETWEEN @begdate AND @enddate ");
            // Only the two dates are bound; depot scope comes from #dpt.
            return s.Query(new
            {
                begdate = begdate.Substring(0, 10),
                enddate = enddate.Substring(0, 10)
            });
        }



        /// <summary>
        /// 打印维修记录表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        public void GetPrintProductMainSql(DbBase db, CloudParamEntity p, string main_table, string begdate, string enddate, string RadioBtn)
        {
            SqlBuilderEntity s = new SqlBuilderEntity(db);

            // Creates the table named by main_table with SELECT INTO, so that table must not exist
            // yet; the Chinese aliases become its column headings. 处理结果 and 签收 are left empty for
            // filling by hand, and rows are numbered by accept_date, then depotid.
            s.AppendFormat(@"SELECT row_number()over(order by a.accept_date,a.depotid) as 序号
      ,a.newold AS 分类,a.getchk_date AS 收货时间
      ,b.s_name AS 店铺名称,a.clothingid AS 货品编号
	  ,d.s_name AS 款式名称,a.repairtext AS 维修内容
	  ,a.takename AS 受理人,'' AS 处理结果,'' AS 签收
  INTO {0}
  FROM [dbo].[c_productmaintain] a
  INNER JOIN dbo.b_depot b ON b.id=a.depot_id
  INNER JOIN dbo.b_clothing c ON a.clothing_id=c.id
  INNER JOIN dbo.b_style d ON c.style_id=d.id", main_table);

            // An empty RadioBtn adds no WHERE at all and copies every work order; otherwise only
            // headquarters repairs in permitted depots are kept, with the type 2 status labels.
            if (RadioBtn != "")
            {
                s.AppendFormat(string.Format(@" WHERE ISNULL(a.ptype, 2) = 2 and exists(select 1 from {0} t1 where t1.id = a.depot_id and t1.selection=1 and t1.access = 1)", p.PowerDepotTable));


                // Date limits come only with 已收货待处理, 已处理未发货 and 已发货, and all three test
                // accept_date here.
                if (RadioBtn == "全部")
                {
                    s.AppendFormat(" ");
                }
                else if (RadioBtn == "已退回未收货")
                {
                    s.AppendFormat(" AND isnull(a.set_sure,0)>0 and isnull(a.getchk_sure,0)=0 ");
                }
                else if (RadioBtn == "已收货待处理")
                {
                    s.AppendFormat(@" AND isnull(a.getchk_sure,0)>0 and isnull(a.get_sure,0)=0 AND CONVERT(CHAR(10), a.accept_date, 126) BETWEEN @begdate AND @enddate");
                }
                else if (RadioBtn == "已处理未发货")
                {
                    s.AppendFormat(@" AND isnull(a.get_sure,0)>0 and isnull(a.chk_sure,0)=0 AND CONVERT(CHAR(10), a.accept_date, 126) BETWEEN @begdate AND @enddate");
                }
                else if (RadioBtn == "已发货")
                {
                    s.AppendFormat(@" AND isnull(a.chk_sure,0)>0 AND CONVERT(CHAR(10), a.accept_date, 126) BETWEEN @begdate AND @enddate");
                }
            }
            // Execute runs the SELECT INTO; nothing is returned, and the rows are left in
            // main_table.
            s.Execute(new
            {
                begdate = begdate.Substring(0, 10),
                enddate = enddate.Substring(0, 10),
            });
        }



        /// <summary>
        /// 打印维修记录表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        public void GetPrintProductMainSql2(DbBase db, CloudParamEntity p, string main_table, string ids)
        {
            #region SQL
            // Same print layout with extra columns (fee, order numbers, customer, repair type) for
            // a chosen set of orders. Ids are matched with the comma-wrapping test after
            // NormalizeIdList, as in UpdateProduct.
            string sql = string.Format(@"SELECT row_number()over(order by a.accept_date,a.depotid) as 序号
      ,a.newold AS 分类,a.getchk_date AS 收货时间
      ,b.s_name AS 店铺名称,a.clothingid AS 货品编号
	  ,d.s_name AS 款式名称,a.repairtext AS 维修内容
	  ,a.takename AS 受理人,'' AS 处理结果,'' AS 签收
      ,a.chargesums AS 维修费用,a.productid AS 维修单号
      ,a.retailname AS 顾客姓名,a.tel AS 顾客电话
      ,a.selltype AS 维修类型,a.bill AS 自编单号
  INTO {0}
  FROM [dbo].[c_productmaintain] a
  INNER JOIN dbo.b_depot b ON b.id=a.depot_id
  INNER JOIN dbo.b_clothing c ON a.clothing_id=c.id
  INNER JOIN dbo.b_style d ON c.style_id=d.id
  WHERE CHARINDEX(',' + CAST(a.id AS NVARCHAR(50)) + ',', ',' + @ids + ',') > 0", main_table);
            #endregion
            // The statement writes into main_table; the value returned by db.Query is not used.
            db.Query(sql, new { ids = NormalizeIdList(ids) });
        }



        /// <summary>
        /// 根据主表Id获取申请表信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject Get_productmaintain(DbBase db, string id)
        {
            // Fetches the fields needed to raise an outbound request from a work order: the
            // sending depot and its merchant, plus the item's style, cost and prices. The LEFT
            // JOINs keep the order when its depot or item is missing.
            return db.QueryItem(@"
                            SELECT 
                            a.productid,
                            a.by3,
                            b.id AS setdepot_id,    --发货地
                            b.merchant_id as setmerchant_id, --发货地结算方
                            a.clothing_id,
                            c.style_id,
                            c.j_cost,
                            c.j_price,
                            c.x_price
                            FROM c_productmaintain a (NOLOCK)
                            LEFT JOIN dbo.b_depot b (NOLOCK) ON a.depot_id=b.id
                            LEFT JOIN dbo.b_clothing c (NOLOCK) ON a.clothing_id=c.id
                            WHERE a.id=@id
                            ", new { id });
        }

        /// <summary>
        /// 检查单号是否存在
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool Existsoutindentsq(DbFactory db, Object data)
        {
            // Returns true when a u_outindentsq row with the given code exists; data must carry a
            // code member for @code. Unlike the other methods, this one takes a DbFactory.
            return db.ExistsSql("select top 1 1 from u_outindentsq where code=@code ", data);
        }
        /// <summary>
        /// Inserts a request header into u_outindentsq.
        /// </summary>
        public void addsq(DbBase db, Object data)
        {
            db.Insert("u_outindentsq", data);
        }
        /// <summary>
        /// Inserts one style line of a request into u_outindentsqstyle.
        /// </summary>
        public void Addsqstyle(DbBase db, Object data)
        {
            db.Insert("u_outindentsqstyle", data);
        }

        /// <summary>
        /// Inserts one detail line into u_outindentsqsub; updatesummany totals these lines.
        /// </summary>
        public void Addsqsub(DbBase db, Object data)
        {
            db.Insert("u_outindentsqsub", data);
        }
        /// <summary>
        /// Recomputes the header totals from the detail lines and writes them to the u_outindentsq
        /// row whose id equals code. Run it after the detail inserts so the sums include them.
        /// </summary>
        public void updatesummany(DbBase db, string code)
        {
            // SUM without GROUP BY always yields exactly one row, so Rows[0] exists even when
            // there are no lines; in that case every total is NULL.
            System.Data.DataTable dt = GetSummany(db, code);
            // Example: lines of 2 at s_price 50 and 1 at s_price 30 give znums 3 and spsums 130;
            // the other totals use j_cost, x_price and j_price the same way.
            Object data = new
            {
                znums = dt.Rows[0]["znums"],
                spsums = dt.Rows[0]["spsums"],
                jcsums = dt.Rows[0]["jcsums"],
                xpsums = dt.Rows[0]["xpsums"],
                jpsums = dt.Rows[0]["jpsums"]
            };
            db.Update("u_outindentsq", data, new { id = code });
        }

        /// <summary>
        /// Totals quantity, and quantity times each price, over every detail line of one request
        /// code.
        /// </summary>
        public DataTable GetSummany(DbBase db, string code)
        {
            string sql = @"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_outindentsqsub where code=@code";
            return db.QueryTable(sql, new { code });
        }

        /// <summary>
        /// 修改状态
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="by3"></param>
        public void EditState(DbBase db, string id, string by3)
        {
            // Sets by3 on the order whose id matches; no other column changes.
            db.Execute(@"UPDATE c_productmaintain SET by3=@by3 where id=@id", new { id, by3 });
        }


        public DataTable RepairImpExport(DbBase db, CloudParamEntity p)
        {
            // Builds a merchant deposit statement as eight text columns A to H, with rows grouped
            // by xuhao 2 to 9. It reads #merch_dj and #merch_dj_sub, which this batch does not
            // create, so they must already exist on the same connection.
            StringBuilder s = new StringBuilder();

            // wssums and wfsums hold the positive difference between djyf and djys: djyf 500 and
            // djys 300 give wssums 200 and wfsums NULL, and equal values leave both NULL. The
            // printing user's id is concatenated into row 9's text, while the dates arrive as
            // @filter_begdate and @filter_enddate.
            s.AppendLine(@"
IF OBJECT_ID('tempdb..#merch_dj_main')<>0 DROP TABLE #merch_dj_main;
SELECT a.merchant_id,b.merchantid,b.s_name AS merchant_name,b.st_fax,b.st_lx_name,b.p_pzsums AS p_bz_sums,a.qcdj,a.djyf,a.djys,a.qmdj
,CASE WHEN ISNULL(a.djyf,0)>ISNULL(a.djys,0) THEN ISNULL(a.djyf,0)-ISNULL(a.djys,0) END AS wssums
,CASE WHEN ISNULL(a.djys,0)>ISNULL(a.djyf,0) THEN ISNULL(a.djys,0)-ISNULL(a.djyf,0) END  AS wfsums,b.comment
INTO #merch_dj_main
FROM #merch_dj a
INNER JOIN dbo.view_b_merchant b ON a.merchant_id=b.id
ORDER BY b.merchantid

IF OBJECT_ID('tempdb..#table')<>0 DROP TABLE #table;
CREATE TABLE #table
(
	xuhao INT,
	A VARCHAR(100),
	B VARCHAR(100),
	C VARCHAR(100),
	D VARCHAR(100),
	E VARCHAR(100),
	F VARCHAR(100),
	G VARCHAR(100),
	H VARCHAR(100),
)
INSERT #table
SELECT 2 AS xuhao,'加盟商名称：' + ISNULL(a.merchant_name,'') AS A,'' AS B,'' AS C,
				  '传真：' +ISNULL(a.st_fax,'') AS D,'' AS E,'' AS F,
				  '联系人：' + ISNULL(a.st_lx_name,'') AS G,'' AS H 
FROM #merch_dj_main a
INSERT #table
SELECT 3 AS xuhao,'统计日期：'+@filter_begdate+'至'+@filter_enddate AS A,'' AS B,'' AS C,
                  '保证金：' +CAST(ISNULL(a.p_bz_sums,0) AS VARCHAR(30)) AS D,'' AS E,'' AS F,
                  '备注：'+ISNULL(comment,'') AS G,'' AS H 
FROM #merch_dj_main a
INSERT #table
SELECT 4 AS xuhao,'期初订金：'+CAST(ISNULL(a.qcdj,0) AS VARCHAR(30)) AS A,'' AS B,'' AS C,
                  '' AS D,'' AS E,'' AS F,'' AS G,'' AS H
FROM #merch_dj_main a
INSERT #table
SELECT 5 AS xuhao,'日期' AS A,'摘要' AS B,'数量' AS C,'应收金额' AS D,'已收金额' AS E,'付款方式' AS F,'余额' AS G,'备注' AS H
INSERT #table
SELECT 6 AS xuhao,CONVERT(VARCHAR(19),sure_date,120) AS A,st_zy AS B,'' AS C,yfsums AS
 D,yssums AS E,set_fktype AS F,'' AS G,a.comment AS H
FROM #merch_dj_sub a
ORDER BY a.sure_date
INSERT #table
SELECT 7 AS xuhao,'本期发生额' AS A,'' AS B,'' AS C,SUM(ISNULL(a.yfsums,0)) AS D,SUM(ISNULL(a.yssums,0)) AS E,'' AS F,'' AS G,'' AS H
FROM #merch_dj_sub a
INSERT #table
SELECT 8 AS xuhao,'期末余额：'+CAST(ISNULL(a.qmdj,0) AS VARCHAR(30)) AS A,'' AS B,'' AS C,
                  '' AS D,'' AS E,'' AS F,'' AS G,'' AS H
FROM #merch_dj_main a
INSERT #table
SELECT 9 AS xuhao,'打印日期：' + CONVERT(VARCHAR(19),GETDATE(),120) AS A,'' AS B,'' AS C,
                  '打印人：" + p.UserId + @"' AS D,'' AS E,'' AS F,
                  '对方确认人：' AS G,'' AS H
SELECT A,B,C,D,E,F,G,H FROM #table");

            // Get(...).Value is read for three names, and filter_merchant is bound alongside the
            // two dates.
            return db.QueryTable(s.ToString(), new
            {
                filter_merchant = p.Get("filter_merchant").Value,
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value
            });
        }

    }


}
