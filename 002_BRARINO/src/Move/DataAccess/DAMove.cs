/*
 * Data access for transfer bills: the header table u_move, its style rows in u_movestyle and its
 * item lines in u_movesub. Each method takes a DbBase, casts it to DbFactory and runs
 * parameterised SQL, so every statement runs on whatever connection the caller passes in. The two
 * list queries build their WHERE clauses from the filters present in CloudParamEntity. Deleting
 * bills first adjusts the plan reference counts in u_form_ref and then removes child rows before
 * the header. Totals on the header are recomputed from its lines through GetSummany and
 * updatesummany.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public;
using System.Data;
using Cloud.Public.Entity;

namespace BRARINO.Move.DataAccess
{
    public class DAMove
    {
        #region 新增按箱转移单
        /// <summary>
        /// Copies the lines of one bill, joined with style, colour, size and brand details, into
        /// the builder's temp table and returns "from &lt;table&gt; as tb", which a caller can
        /// append to its own SELECT list. The comma joins act as inner joins, so a line whose style
        /// has no matching b_looksub brand row is left out. Amounts are per line: for example, nums
        /// 3 and x_price 50 give xpsums 150. seatid is the highest seatid among the seats mapped to
        /// that line's sending depot and item, and is NULL when there is no mapping.
        /// </summary>
        public string insertCrossSubdata(DbBase db, string id)
        {
            SqlBuilderEntity data = new SqlBuilderEntity((DbFactory)db);

            data.AppendLine(@"WITH sub AS 
(
	SELECT a.clothing_id,a.nums,a.j_price,a.x_price,a.s_price,a.discount, a.j_cost,
		b.style_id,b.color_id,b.size_id,b.rptsize_id,c.setdepot_id,a.comment
	FROM u_movesub a,dbo.b_clothing b,u_move AS c
	WHERE a.code=@id AND a.clothing_id=b.id AND a.code=c.id
	) 
SELECT b.styleid,b.s_name AS style_name,b.helpid AS style_help,
	c.colorid,c.colorname AS color_name,d.sizeid,d.showorder AS size_order,
    a.rptsize_id,
	a.nums,a.j_price,a.x_price,a.s_price,a.discount,
	a.nums*a.x_price AS xpsums,a.nums*a.s_price AS spsums,a.j_cost,a.nums*a.j_cost AS jhsums,
	e.[name] AS brand_name ,
    b.[st_year] ,
    b.[st_month] ,
    b.[st_dl] ,
    b.[st_xl] ,
    b.[st_cloth] ,
    b.[st_xz] ,
    b.[st_type] ,
    b.[st_sex] ,
    b.[st_pitch] ,
    b.[st_patern] ,
    b.[st_bd] ,
    b.[st_selltype] ,
    b.[st_form] ,
    b.[st_stylist] ,
    b.[st_price] ,
    b.[unit],
    b.[st_weight],
    b.[comment] AS style_comment,
    b.x_price as style_xprice,
    a.comment AS bill_style_comment,
    (
        SELECT MAX(bs.seatid)
        FROM view_depot_clothing_seat vdcs
        INNER JOIN b_seat bs ON bs.id = vdcs.seat_id
        WHERE vdcs.depot_id = a.setdepot_id AND vdcs.clothing_id = a.clothing_id
    ) AS seatid
INTO @@temptable
FROM sub a,dbo.b_style b,dbo.b_color c,dbo.b_size d,b_looksub e
WHERE a.style_id=b.id AND a.color_id=c.id AND a.size_id=d.id and b.brand_id=e.id");

            // The SELECT ... INTO only fills the temp table, so it has to run before the table
            // name is handed back.
            data.Execute(new { id = id });

            return "from " + data.TableName + " as tb";
        }
        #endregion

        #region 补货单刷新
        /// <summary>
        /// Lists every line of the bills in the comma-separated ids string in a temp table and
        /// returns the table name. 序号 is a running number in the same order as the ORDER BY: type,
        /// positioning, subclass, style, colour, size, item.
        /// </summary>
        public string PatchSeachBillDetail(DbBase db, string ids)
        {
            SqlBuilderEntity query = new SqlBuilderEntity((DbFactory)db);
            // The CHARINDEX test removes quotes and spaces from @ids and wraps both sides in
            // commas, so only whole ids match. For example, "'12', 3" becomes ",12,3,", which
            // contains ",12," but not ",1,".
            query.Append(@"
SELECT
    ROW_NUMBER() OVER (ORDER BY
                           style.st_type
                         , style.st_pitch
                         , style.st_xl
                         , style.styleid
                         , color.colorid
                         , size.sizeid
                         , sku.clothingid
                      ) AS 序号
  , style.st_type as 款式种类
  , style.st_pitch as 款式定位
  , style.st_xl as 款式小类
  , style.styleid as 款式编码
  , style.s_name as 款式名称
  , color.colorid as 颜色编号
  , color.colorname as 颜色名称
  , size.sizeid as 尺码
  --, size.sizename size_name
  , sku.clothingid as 货号
  , depot.s_name as 收货地名称
  , main.code as 单号
  , mainsub.nums as 单据数量
into @@temptable
FROM
    u_move main
INNER JOIN u_movesub mainsub ON mainsub.code = main.id
INNER JOIN b_clothing sku ON sku.id = mainsub.clothing_id
INNER JOIN b_style style ON style.id = sku.style_id
INNER JOIN b_color color ON color.id = sku.color_id
INNER JOIN b_size size ON size.id = sku.size_id
INNER JOIN b_depot depot ON depot.id = main.depot_id
WHERE
    CHARINDEX(',' + CONVERT(NVARCHAR(MAX), main.id) + ',', ',' + REPLACE(REPLACE(@ids, '''', ''), ' ', '') + ',') > 0
ORDER BY
    style.st_type
  , style.st_pitch
  , style.st_xl
  , style.styleid
  , color.colorid
  , size.sizeid
  , sku.clothingid
;
");

            query.Execute(new { ids = ids });

            return query.TableName;
        }

        #endregion

        /// <summary>
        /// Returns a bill's style rows with the style code and name, ordered by box and then by
        /// style code.
        /// </summary>
        public DataTable querystyle(DbBase db, string id)
        {
            string sql = @"SELECT   a.* ,
                                    b.styleid ,
                                    b.s_name
                            FROM    dbo.u_movestyle a
                                    INNER JOIN dbo.b_style b ON a.style_id = b.id
                            WHERE   a.code = @id
                            ORDER BY a.boxid ,b.styleid";
            return ((DbFactory)db).QueryTable(sql, new
            {
                id = id
            });
        }

        /// <summary>
        /// Returns the item lines of one u_movesub style_code with each item's clothingid and
        /// quantity.
        /// </summary>
        public DataTable querysub(DbBase db, string style_code)
        {
            string sql = @"SELECT   a.style_code ,b.clothingid,
                                    --b.color_id ,
                                    --b.size_id ,
                                    a.nums
                            FROM    dbo.u_movesub a ,b_clothing b
                            WHERE   a.style_code = @style_code and a.clothing_id=b.id;";
            return ((DbFactory)db).QueryTable(sql, new
            {
                style_code = style_code
            });

        }

        /// <summary>
        /// 分页查询
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt">分页实体的临时表</param>
        /// <param name="p">参数对象</param>
        /// <param name="batchseach">批量查询</param>
        /// <returns></returns>
        public DbPageTable query(DbBase db, DbPageTable pt, CloudParamEntity p, DbArray batchseach)
        {
            // Step one collects only a.id, code and crdate for the matching bills. The detail
            // columns are built later, and only for the rows PageExecTempTable places in
            // pt.MainTempTable.
            StringBuilder builder = new StringBuilder();
            builder.AppendLine(@"
SELECT a.id,a.code,a.crdate
FROM u_move AS a
INNER JOIN dbo.b_depot AS b ON a.setdepot_id = b.id
INNER JOIN dbo.b_depot AS c ON a.depot_id = c.id
WHERE 1 = 1");

            // Each filter is added only when its parameter is present. The values are bound later
            // as named parameters.
            if (p.CheckParameter("filter_states"))
            {
                builder.AppendLine("and a.states=@filter_states");
            }

            // Restricts to bills created by the current user; the value is p.UserName, not the
            // filter's own value.
            if (p.CheckParameter("filter_cr_user"))
            {
                builder.AppendLine("and a.cr_name = @filter_username");
            }

            if (p.CheckParameter("filter_date"))
            {
                // filter_date chooses the date column: "0" for creation, "1" for check, "2" for
                // confirm. Any other value adds no date condition even when begin and end dates
                // are given.
                if (p.Get("filter_date").Value == "0")
                {
                    builder.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    builder.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    builder.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }

            if (p.CheckParameter("filter_search_text"))
            {
                string filter_search_text = p.Get("filter_search_text").Value;
                // Blank search text adds no condition. With filter_search_code the text must equal
                // the bill code or cz_code exactly; otherwise it is matched as a substring in both
                // depots, the code and the text columns.
                if (!string.IsNullOrWhiteSpace(filter_search_text))
                {
                    if (p.CheckParameter("filter_search_code"))
                    {
                        builder.AppendLine(" and (a.code = @filter_search_text or a.cz_code = @filter_search_text)");
                    }
                    else
                    {
                        builder.AppendLine(" AND (b.depotid like '%'+@filter_search_text+'%' or b.s_name like '%'+@filter_search_text+'%' \r\nor a.code like '%'+@filter_search_text+'%'\r\nor c.depotid like '%'+@filter_search_text+'%' or c.s_name like '%'+@filter_search_text+'%' \r\nor a.cz_code like '%'+@filter_search_text+'%'\r\nor a.comment like '%'+@filter_search_text+'%'\r\nor a.bill like '%'+@filter_search_text+'%'\r\nor a.selltype like '%'+@filter_search_text+'%')");
                    }
                }
            }

            // Supplier users are limited by both the sending depot and the receiving depot; Normal
            // users only by the sending depot; other user types get no depot restriction here. The
            // first argument is 1 when the matching filter parameter is present and 0 otherwise.
            if (p.UserType == EnumUserType.Supplier)
            {
                if (p.CheckParameter("filter_setdpt"))
                {
                    builder.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
                }
                else
                {
                    builder.AppendFormat(" and exists({0})", p.GetSetdpt(0, "a.setdepot_id"));
                }

                if (p.CheckParameter("filter_getdpt"))
                {
                    builder.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
                }
                else
                {
                    builder.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id"));
                }
            }
            if (p.UserType == EnumUserType.Normal)
            {
                if (p.CheckParameter("filter_depot"))
                {
                    builder.AppendFormat(" and exists({0})", p.GetDepot(1, "a.setdepot_id"));
                }
                else
                {
                    builder.AppendFormat(" and exists({0})", p.GetDepot(0, "a.setdepot_id"));
                }
            }

            if (p.CheckParameter("filter_style"))
            {
                // Keeps bills that have at least one u_movestyle row whose style satisfies the
                // style filter.
                builder.AppendFormat(" AND EXISTS(SELECT top 1 1 FROM (SELECT code FROM dbo.u_movestyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }

            #region 品牌权限
            // When system parameter P1002033 is on, a bill is visible if any of its styles belongs
            // to a brand selected for the user. A bill with states 0 and no style rows at all is
            // also visible, through the second UNION ALL branch.
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                builder.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_movestyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @filter_user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_move AS s1 (NOLOCK)
	    LEFT JOIN u_movestyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }
            #endregion

            pt.Sql = builder.ToString();
            // The paging order is newest creation date first, with code breaking ties.
            pt.PrimaryKey = "crdate desc,code";
            ((DbFactory)db).PageExecTempTable(pt, new
            {
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                filter_username = p.UserName,
                filter_user_id = p.User_Id
            });

            // Step two rejoins u_move from the page temp table and keeps its sys_row_number order.
            // sum_weight is line quantity times style weight, summed per bill and limited to bills
            // in that same table.
            StringBuilder query = new StringBuilder();
            // dsnums is NULL until get_sure is positive. Then it is the u_tmtake d_nums total if
            // that total is nonzero, and znums otherwise. dscynums is znums minus dsnums, with
            // NULL taken as 0. For example, znums 100 and a d_nums total of 90 give dsnums 90 and
            // dscynums 10; with get_sure 0 they give NULL and 100.
            query.AppendLine(string.Format(@"
SELECT a.*,b.depotid AS setdepotid,b.s_name AS setdepot_name,
    c.depotid AS depotid,c.s_name AS depot_name,f.wms_name,e.prn_count,e.prn_name,e.prn_date,g.znums AS plan_nums,
    (CASE WHEN ISNULL(get_sure,0) > 0 THEN 
        CASE WHEN ISNULL(f1.mvfs_nums,0) != 0 
              THEN f1.mvfs_nums ELSE a.znums 
        END ELSE NULL
    END) as dsnums,
    ISNULL(a.znums,0)-ISNULL(
    (CASE WHEN ISNULL(get_sure,0) > 0 THEN 
        CASE WHEN ISNULL(f1.mvfs_nums,0) != 0 
              THEN f1.mvfs_nums ELSE a.znums 
        END ELSE NULL
    END)
    ,0) AS dscynums,dd.get_address,dd.get_name,dd.get_phone,dd.exp_number,dd.exp_name,
    sum_weight
FROM {0} AS tb2
LEFT JOIN dbo.u_move AS a ON tb2.id = a.id
INNER JOIN dbo.b_depot AS b ON a.setdepot_id=b.id
INNER JOIN dbo.b_depot AS c ON a.depot_id=c.id
LEFT JOIN dbo.view_wms_states AS f ON f.wms_states = a.wms_states
LEFT JOIN s_print_info AS e on e.code=a.id
left join u_logistics dd  on a.id=dd.code
LEFT JOIN dbo.u_moveplan AS g ON g.id=a.cz_id
LEFT JOIN (
    SELECT t1.code,SUM(t1.nums * t3.st_weight) AS sum_weight
    FROM u_movesub AS t1
    INNER JOIN b_clothing AS t2 ON t1.clothing_id = t2.id
    INNER JOIN b_style AS t3 ON t2.style_id = t3.id
    INNER JOIN {1} AS t4 ON t1.code = t4.id
    GROUP BY t1.code
) AS h ON h.code = a.id
LEFT JOIN (select t1.code,SUM(d_nums) AS mvfs_nums from u_tmtake t1 GROUP BY code) AS f1 ON a.id = f1.code
ORDER BY tb2.sys_row_number", pt.MainTempTable, pt.MainTempTable));

            pt.Data = ((DbFactory)db).Query(query.ToString(), null);
            return pt;
        }

        /// <summary>
        /// 分页查询  调入检索   调出查看
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <param name="batchseach"></param>
        /// <returns></returns>
        public DbPageTable query2(DbBase db, DbPageTable pt, CloudParamEntity p, DbArray batchseach)
        {
            // Unlike query, the filters are appended straight to the full detail SELECT, and the
            // whole statement is handed to PageQuery in one step.
            StringBuilder query = new StringBuilder();
            query.AppendLine(@"SELECT a.*,b.depotid AS setdepotid,b.s_name AS setdepot_name,
	c.depotid AS depotid,c.s_name AS depot_name,f.wms_name,e.prn_count,e.prn_name,e.prn_date,g.znums AS plan_nums,
(CASE WHEN ISNULL(get_sure,0) > 0 THEN 
    CASE WHEN ISNULL(f1.mvfs_nums,0) != 0 
          THEN f1.mvfs_nums ELSE a.znums 
    END ELSE NULL
END) as dsnums,
ISNULL(a.znums,0)-ISNULL(
(CASE WHEN ISNULL(get_sure,0) > 0 THEN 
    CASE WHEN ISNULL(f1.mvfs_nums,0) != 0 
          THEN f1.mvfs_nums ELSE a.znums 
    END ELSE NULL
END)
,0) AS dscynums,dd.get_address,dd.get_name,dd.get_phone,dd.exp_name,dd.exp_number
FROM dbo.u_move a
INNER JOIN dbo.b_depot b ON a.setdepot_id=b.id
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
LEFT JOIN dbo.view_wms_states f ON f.wms_states = a.wms_states
LEFT JOIN s_print_info e on e.code=a.id
LEFT JOIN dbo.u_moveplan g ON g.id=a.cz_id
left join u_logistics dd  on a.id=dd.code 
LEFT JOIN (select t1.code,SUM(d_nums) AS mvfs_nums from u_tmtake t1 GROUP BY code) AS f1 ON a.id = f1.code
WHERE 1=1");

            if (p.CheckParameter("filter_states"))
            {
                query.AppendLine("and a.states=@filter_states");
            }

            if (p.CheckParameter("filter_cr_user"))
            {
                query.AppendLine("and a.cr_name = @filter_username");
            }

            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    query.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    query.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    query.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }

            if (p.CheckParameter("filter_search_text"))
            {
                string filter_search_text = p.Get("filter_search_text").Value;
                if (!string.IsNullOrWhiteSpace(filter_search_text))
                {
                    if (p.CheckParameter("filter_search_code"))
                    {
                        query.AppendLine(" and (a.code = @filter_search_text or a.cz_code = @filter_search_text)");
                    }
                    else
                    {
                        query.AppendLine(" and (b.depotid like '%'+@filter_search_text+'%' or b.s_name like '%'+@filter_search_text+'%' \r\nor a.code like '%'+@filter_search_text+'%'\r\nor c.depotid like '%'+@filter_search_text+'%' or c.s_name like '%'+@filter_search_text+'%' \r\nor a.cz_code like '%'+@filter_search_text+'%'\r\nor a.comment like '%'+@filter_search_text+'%'\r\nor a.bill like '%'+@filter_search_text+'%'\r\nor a.selltype like '%'+@filter_search_text+'%')");
                    }

                }
            }
            //2017-08-21 同级别仓库权限管理需求
            if (p.MenuId == 3001018)
            {
                query.AppendLine("and b.parentid = c.parentid and b.parentid = @parentid");
            }
            // Both depot restrictions apply here whatever the user type, unlike in query.
            if (p.CheckParameter("filter_setdpt"))
            {
                query.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
            }
            else
            {
                query.AppendFormat(" and exists({0})", p.GetSetdpt(0, "a.setdepot_id"));
            }

            if (p.CheckParameter("filter_getdpt"))
            {
                query.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
            }
            else
            {
                query.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id"));
            }

            if (p.CheckParameter("filter_style"))
            {
                query.AppendFormat(" AND EXISTS(SELECT * FROM (SELECT code FROM dbo.u_movestyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }

            #region 品牌权限
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                query.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_movestyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @filter_user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_move AS s1 (NOLOCK)
	    LEFT JOIN u_movestyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }
            #endregion

            pt.Sql = query.ToString();
            pt.PrimaryKey = "crdate desc,code";
            
            return ((DbFactory)db).PageQuery(pt, new
            {
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                filter_username = p.UserName,
                parentid=p.Parent_Id,
                filter_user_id = p.User_Id
            });
        }

        /// <summary>
        /// Inserts data as a new u_move row.
        /// </summary>
        public void add(DbBase db,object data)
        {
            ((DbFactory)db).Insert(@"u_move", data);
        }

        /// <summary>
        /// Updates the u_move row whose id equals p with the members of data.
        /// </summary>
        public void edit(DbBase db, object data, string p)
        {
            string tablename = @"u_move";
            ((DbFactory)db).Update(tablename, data, new { id = p });
        }

        /// <summary>
        /// Deletes one bill. It first lowers the refcount of the u_form_ref row for this bill's
        /// plan (cz_id) and the given reftype, and drops that row once the count reaches 0 or
        /// below. These steps look up cz_id through u_move, so they must run before the header is
        /// deleted. The style and line rows go before the header.
        /// </summary>
        public void del(DbBase db, string id,int reftype)
        {
            //更新计划单占用数量
            ((DbFactory)db).Execute(@"UPDATE u_form_ref SET refcount=ISNULL(refcount,0)-1 WHERE code=(SELECT cz_id FROM dbo.u_move WHERE id=@id) and reftype=@reftype", new { id = id, reftype = reftype });
            //若数量<=0，则删除关联信息
            ((DbFactory)db).Execute(@"IF(SELECT refcount FROM u_form_ref WHERE code=(SELECT cz_id FROM dbo.u_move WHERE id=@id) and reftype=@reftype)<=0
BEGIN
	DELETE FROM u_form_ref WHERE code=(SELECT cz_id FROM dbo.u_move WHERE id=@id) and reftype=@reftype
END",new {id=id,reftype=reftype });
            // The three deletes cover every table keyed by this bill id that this class writes to,
            // in child-to-parent order.
            string style = "delete from u_movestyle where code=@id";
            string sub = "delete from u_movesub where code=@id";
            string head = "delete from u_move where id=@id";

            ((DbFactory)db).Execute(style, new
            {
                id = id
            });

            ((DbFactory)db).Execute(sub, new
            {
                id = id
            });

            ((DbFactory)db).Execute(head, new
            {
                id = id
            });


        }

        /// <summary>
        /// 返回转移计划id
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param> 更新的转移单
        /// <returns></returns>
        public DbObject GetMovePlanInfo(DbBase db, string id)
        {
            // Returns the bill's cz_id, the plan it was created from.
            StringBuilder query = new StringBuilder();
            query.AppendLine("select cz_id from u_move where id=@id");
            return ((DbFactory)db).QueryItem(query.ToString(), new { id = id });
        }

        /// <summary>
        /// The batch form of del for a comma-separated id list, matched with the same whole-id
        /// CHARINDEX test. Each plan's refcount drops by the number of listed bills that point to
        /// it. For example, ids "5,6" both with cz_id 9 lower plan 9's count by 2.
        /// </summary>
        public void batchdel(DbBase db, string id,int reftype)
        {
            //更新计划单占用数量
            ((DbFactory)db).Execute(@"UPDATE u_form_ref SET refcount=ISNULL(refcount,0)-(SELECT COUNT(1) FROM dbo.u_move m WHERE m.cz_id=u_form_ref.code AND CHARINDEX(',' + CONVERT(NVARCHAR(MAX), m.id) + ',', ',' + REPLACE(REPLACE(@id, '''', ''), ' ', '') + ',') > 0) WHERE code IN(SELECT cz_id FROM dbo.u_move WHERE CHARINDEX(',' + CONVERT(NVARCHAR(MAX), id) + ',', ',' + REPLACE(REPLACE(@id, '''', ''), ' ', '') + ',') > 0) and reftype=@reftype", new { id = id, reftype = reftype });
            //若数量<=0，则删除关联信息
            ((DbFactory)db).Execute(@"IF EXISTS(SELECT 1 FROM u_form_ref WHERE code IN(SELECT cz_id FROM dbo.u_move WHERE CHARINDEX(',' + CONVERT(NVARCHAR(MAX), id) + ',', ',' + REPLACE(REPLACE(@id, '''', ''), ' ', '') + ',') > 0) and reftype=@reftype and refcount<=0)
BEGIN
	DELETE FROM u_form_ref WHERE code IN(SELECT cz_id FROM dbo.u_move WHERE CHARINDEX(',' + CONVERT(NVARCHAR(MAX), id) + ',', ',' + REPLACE(REPLACE(@id, '''', ''), ' ', '') + ',') > 0) and reftype=@reftype and refcount<=0
END",new {id=id,reftype=reftype});
            string style = "delete from u_movestyle where CHARINDEX(',' + CONVERT(NVARCHAR(MAX), code) + ',', ',' + REPLACE(REPLACE(@id, '''', ''), ' ', '') + ',') > 0";
            string sub = "delete from u_movesub where CHARINDEX(',' + CONVERT(NVARCHAR(MAX), code) + ',', ',' + REPLACE(REPLACE(@id, '''', ''), ' ', '') + ',') > 0";
            string head = "delete from u_move where CHARINDEX(',' + CONVERT(NVARCHAR(MAX), id) + ',', ',' + REPLACE(REPLACE(@id, '''', ''), ' ', '') + ',') > 0";

            ((DbFactory)db).Execute(style, new
            {
                id = id
            });

            ((DbFactory)db).Execute(sub, new
            {
                id = id
            });

            ((DbFactory)db).Execute(head, new
            {
                id = id
            });


        }

        /// <summary>
        /// Sums the bill's lines into one row of totals. SUM still returns a single row when there
        /// are no lines, so Rows[0] always exists, but then its values are NULL.
        /// </summary>
        public DataTable GetSummany(DbBase db, string code)
        {
            return ((DbFactory)db).QueryTable("select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,\r\nsum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums,sum(nums*get_x_price) AS getxpsums,\r\nsum(nums*get_s_price) AS getspsums from u_movesub where code=@code", new { code = code });
        }

        /// <summary>
        /// Writes the totals from GetSummany onto the u_move header. The DataRow values are passed
        /// as they are, so a bill without lines gets DBNull totals.
        /// </summary>
        public void updatesummany(DbBase db, string code)
        {
            var dt = this.GetSummany(db, code);
            var obj = new
            {
                znums = dt.Rows[0]["znums"],
                spsums = dt.Rows[0]["spsums"],
                jcsums = dt.Rows[0]["jcsums"],
                xpsums = dt.Rows[0]["xpsums"],
                jpsums = dt.Rows[0]["jpsums"],
                getxpsums = dt.Rows[0]["getxpsums"],
                getspsums = dt.Rows[0]["getspsums"]
            };

            ((DbFactory)db).Update("u_move", obj, new { id = code });
        }

        /// <summary>
        /// style_code is the u_movestyle id. Removes that style row and every line whose style_code
        /// points to it.
        /// </summary>
        public void delsub(DbBase db, string style_code)
        {
            string query = "delete from u_movestyle where id=@id;\r\ndelete from u_movesub where style_code=@id;";
            ((DbFactory)db).Execute(query, new { id = style_code });
        }

        public void delformlist(DbBase db, string style_code,string code)
        {
            string dropcode = string.Format(@"DELETE FROM {0}", Cloud.Public.CloudHelper.BaseDB() + "_Label.dbo.tm_formlist") + " WHERE code=@code AND clothing_id IN(SELECT b.id FROM dbo.u_movestyle a,dbo.b_clothing b WHERE a.style_id=b.style_id AND a.id=@id)";
            ((DbFactory)db).Execute(dropcode, new { id = style_code, code = code });
        }

        /// <summary>
        /// The same data object updates the style row by id and every line of that style by
        /// style_code.
        /// </summary>
        public void editsub(DbBase db, object data, string p)
        {
            ((DbFactory)db).Update("u_movestyle", data, new { id = p });
            ((DbFactory)db).Update("u_movesub", data, new { style_code = p });
        }

        /// <summary>
        /// 校验单据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void check_chksure(DbBase db, string id)
        {
            // Only a line with nonzero quantity counts. A bill whose lines are all zero fails the
            // same way as one with no lines.
            bool exists = ((DbFactory)db).ExistsSql("select top 1 1 from u_movesub where code = @id and nums != 0", new { id = id });

            if (!exists)
            {
                // The message says that no bill details have been entered, so the bill cannot be
                // audited.
                throw new ResultException("没有录入单据明细，不允许审核！");
            }

        }

        public DbObject check_status(DbBase db, string id)
        {
            // Reads the id and the three status flags of one bill so the caller can check its
            // state before a change.
            DbObject statusInfo = ((DbFactory)db).Single("select id,chk_sure,sure,get_sure from u_move where id=@id", new { id = id });

            return statusInfo;
        }

        /// <summary>
        /// Updates u_move with a where object supplied by the caller, so several rows can be
        /// touched at once.
        /// </summary>
        public void edit_status(DbBase db, object data, object where)
        {
            ((DbFactory)db).Update("u_move", data, where);
        }

        /// <summary>
        /// Closes the plan the bill came from (ov_sure=1) and records who closed it and when.
        /// Nothing changes when the bill has no cz_id.
        /// </summary>
        public void UpdatePlanStates(DbBase db, string ov_name, DateTime ov_date, string id)
        {
            ((DbFactory)db).Execute(@"UPDATE dbo.u_moveplan SET ov_sure=1,ov_name=@ov_name,ov_date=@ov_date WHERE id=(SELECT cz_id FROM dbo.u_move WHERE id=@id)", new
            {
                ov_name = ov_name,
                ov_date = ov_date,
                id = id
            });
        }

        //判断转移计划单是否关闭
        public bool CheckMovePlanOv(DbBase db,string id)
        {
            // True only when the bill's plan exists and ov_sure is 1. A missing bill or an empty
            // cz_id gives false.
            return ((DbFactory)db).ExistsSql(@"SELECT ov_sure,* FROM dbo.u_moveplan a WHERE a.id=(SELECT a.cz_id FROM dbo.u_move a WHERE a.id=@id) AND a.ov_sure=1",new { id = id });
        }
    }
}
