/*
 * Reads and writes order bills kept in u_outindentset, together with their style rows in
 * u_outindentsetstyle and their clothing-level lines in u_outindentsetsub. Paged list queries
 * build their SQL text step by step from CloudParamEntity filters and the caller's user type, then
 * pass named parameters to DbBase.PageQuery. Delete, summary and price methods keep the header,
 * style and line tables in step with each other and with the u_form_ref link counts and the
 * transfer bills in u_outindent that point back through cz_id. The class holds no fields, and
 * every method works only through the DbBase it is given, so how calls are grouped on one
 * connection is up to the caller.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.OutIndent.DataAccess
{
    /// <summary>
    /// Stateless data-access class; every method takes its DbBase from the caller, so instances can
    /// be shared freely.
    /// </summary>
    public class DAOutIndentSet
    {

        /// <summary>
        /// 从订货计划单添加(P1006001,按款、按体色号)
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public string insertCrossSubdata(DbBase db,string id)
        {
            // The builder runs the statement with the id bound, and its TableName is read after
            // Execute to form the returned FROM clause.
            SqlBuilderEntity sb = new SqlBuilderEntity(db);
            //交叉表生成两个临时表,一个列头,一个交叉表
            sb.AppendLine(@"WITH sub AS 
            (
            	SELECT a.clothing_id,a.nums,a.j_price,a.x_price,a.s_price,a.discount,a.j_cost,
            		b.style_id,b.color_id,b.size_id,b.rptsize_id,c.depot_id,a.comment
            	FROM u_outindentsetsub a,dbo.b_clothing b,u_outindentset c
            	WHERE a.code=@id and a.clothing_id=b.id and a.code=c.id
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
                b.[comment] AS style_comment,
                b.x_price as style_xprice,
                a.comment AS bill_style_comment,
                (
                    SELECT
                        MAX(bs.seatid)
                    FROM view_depot_clothing_seat vdcs
                    INNER JOIN b_seat bs ON bs.id = vdcs.seat_id
                    WHERE vdcs.depot_id = a.depot_id
                            AND vdcs.clothing_id = a.clothing_id
                ) AS seatid
            INTO @@temptable
            FROM sub a,dbo.b_style b,dbo.b_color c,dbo.b_size d,b_looksub e
            WHERE a.style_id=b.id AND a.color_id=c.id AND a.size_id=d.id and b.brand_id=e.id");

            // Only @id is bound; the anonymous object's property name must match the parameter
            // name in the CTE.
            sb.Execute(
                new
                {
                    id = id
                }
            );
            // The caller gets a FROM fragment with alias tb rather than rows, so it can add its
            // own select list and grouping over the built table.
            return "from " + sb.TableName + " as tb";
        } //end

        /// <summary>
        /// 款式列表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DataTable querystyle(DbBase db, string id)
        {
            // Style rows of one bill, sorted first by box and then by style code, so rows of the
            // same box stay together.
            string sql = @"SELECT   a.* ,
                                    b.styleid ,
                                    b.s_name
                            FROM    dbo.u_outindentsetstyle a
                                    INNER JOIN dbo.b_style b ON a.style_id = b.id
                            WHERE   a.code = @id
                            ORDER BY a.boxid ,b.styleid";
            return db.QueryTable(sql, new
            {
                id = id
            });
        }

        /// <summary>
        /// Filters lines by style_code, which is the id of one u_outindentsetstyle row (delsub
        /// deletes lines by that same link), not by the bill code.
        /// </summary>
        public DataTable querysub( DbBase db,string style_code )
        {
            // Returns one row per line with the clothing code and quantity; the inner join to
            // b_clothing drops lines whose clothing_id has no match.
            string sql = @"SELECT   a.style_code ,b.clothingid,
                                    --b.color_id ,
                                    --b.size_id ,
                                    a.nums
                            FROM    dbo.u_outindentsetsub a ,b_clothing b
                            WHERE   a.style_code = @style_code and a.clothing_id=b.id;";

            return db.QueryTable(sql, new
            {
                style_code = style_code
            });
        }

        /// <summary>
        /// 查询列表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbPageTable query(DbBase db, DbPageTable pt, CloudParamEntity p,int outindent)
        {
            // The WHERE 1=1 base lets every optional filter below start with AND without tracking
            // whether it is the first one.
            StringBuilder sb = new StringBuilder();

            // shcynums is the quantity not yet covered by ufr.thsh_nums, with NULLs taken as 0:
            // znums 50 and no u_form_refsub row gives 50, thsh_nums 20 gives 30. scan_num sums
            // u_tmbox.znums per bill through the grouped subquery, so boxes do not multiply header
            // rows. outindent is joined into the text as the reftype literal for the u_form_ref
            // join.
            sb.AppendLine(@"
SELECT a.*,ufr.thsh_nums AS shnums,ISNULL(a.znums,0)-ISNULL(ufr.thsh_nums,0) AS shcynums,b.depotid AS setdepotid,
    b.s_name AS setdepot_name,c.depotid AS depotid,c.s_name AS depot_name,
    f.wms_name,e.prn_count,e.prn_name,e.prn_date, mer.merchantid,mer.s_name merchant_name,tmbox.scan_num,
    t1.sure_name as getsure_name,t1.sure_date as getsure_date,sq.code AS sq_code,chk.code as chk_code,
    dd.exp_name,dd.exp_number,dd.get_address,dd.get_name,dd.get_phone
FROM dbo.u_outindentset a
INNER JOIN dbo.b_depot b ON a.setdepot_id=b.id
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
LEFT JOIN dbo.u_form_refsub AS ufr ON ufr.code=a.id
LEFT JOIN (select  a.id,sum(b.znums) scan_num from  u_outindentset a left join u_tmbox b on a.id=b.cz_id
group by a.id)tmbox on a.id=tmbox.id 
LEFT JOIN dbo.u_form_ref d ON a.id = d.code AND d.reftype='"+outindent+@"'
LEFT JOIN dbo.view_wms_states f ON f.wms_states = a.wms_states
LEFT JOIN s_print_info e on e.code=a.id
Left join  dbo.b_merchant mer on a.setmerchant_id=mer.id 
LEFT JOIN u_outindent t1 on a.id = t1.cz_id and t1.sure > 0
LEFT JOIN dbo.u_outindentchk chk ON chk.id=a.cz_id 
LEFT JOIN dbo.u_outindentsq sq ON sq.id=chk.cz_id 
LEFT JOIN u_logistics dd ON a.id=dd.code
WHERE 1=1");

            //如果是采购部可以看见所有的，如果是普通属于谁的看见谁的
            if (p.UserType == EnumUserType.D)//用户类型为商户时，只能查看对应的加盟商
            {
                // For user type D the bill's ordering depot must sit under the caller's Parent_Id,
                // bound below as parent_id.
                sb.AppendLine(" and b.parentid = @parent_id");
            }
            // CheckParameter only decides whether the clause is added; the value is always sent as
            // filter_states, converted with ToInt32.
            if (p.CheckParameter("filter_states"))
            {
                sb.AppendLine("and a.states=@filter_states");//订货状态。0未审核、1已审核、2已收货、3已调拨
            }
            if (p.CheckParameter("filter_dtype"))
            {
                sb.AppendLine(" and a.d_type=@filter_dtype");
            }
            //添加日期
            if (p.CheckParameter("filter_date"))
            {
                // filter_date picks the date column: "0" for crdate, "1" for chk_date, "2" for
                // sure_date; any other value adds no date clause while the begin and end
                // parameters are still sent. BETWEEN includes both ends.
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
            //关键字查询"部门店号/名称、部门店号/名称、订货编码、备注、往来票号"
            if (p.CheckParameter("filter_search_text"))
            {
                // An empty search text adds no clause, so an empty box lists everything.
                if (p.Get("filter_search_text").Value != "")
                {
                    // When filter_search_code is present the text must equal code, cz_code or bill
                    // exactly; without it the text is matched as a substring across depot codes
                    // and names, bill code, cz_code, comment, bill and selltype, plus an exact
                    // match on cybill_code with NULL read as empty.
                    if (p.CheckParameter("filter_search_code"))
                    {
                        sb.AppendLine(" and (a.code = @filter_search_text or a.cz_code = @filter_search_text or a.bill=@filter_search_text)");
                    }
                    else
                    {
                        sb.AppendLine(@" and (b.depotid like '%'+@filter_search_text+'%' 
or b.s_name like '%'+@filter_search_text+'%' 
or a.code like '%'+@filter_search_text+'%' 
or a.cz_code like '%'+@filter_search_text+'%'
or c.depotid like '%'+@filter_search_text+'%' or c.s_name like '%'+@filter_search_text+'%' or a.comment like '%'+@filter_search_text+'%' or a.cz_code like '%'+@filter_search_text+'%' 
or a.bill like '%'+@filter_search_text+'%'
or isnull(a.cybill_code,'') = @filter_search_text
or a.selltype like '%'+@filter_search_text+'%')");
                    }
                }
            }
            //加盟店查询
            if (p.CheckParameter("filter_merchant"))
            {
                // Each GetMerchant/GetSetdpt/GetGetdpt/GetDepot/GetStyle call returns SQL text
                // that is wrapped in EXISTS and tied to the named column of alias a.
                sb.AppendFormat(" and exists({0})", p.GetMerchant(EnumSearch.Search, "a.merchant_id"));
            }
            //管理员部门的情况
            if (p.UserType == EnumUserType.L)
            {
                //订货部门
                if (p.CheckParameter("filter_setdpt"))
                {
                    sb.AppendFormat(" and exists({0})", p.GetSetdpt(EnumSearch.Search, "a.setdepot_id"));
                }
                else
                {
                    sb.AppendFormat(" and exists({0})", p.GetSetdpt(EnumSearch.All, "a.setdepot_id"));
                }
                //收货部门
                if (p.CheckParameter("filter_getdpt"))
                {
                    sb.AppendFormat(" and exists({0})", p.GetGetdpt(EnumSearch.Search, "a.depot_id"));
                }
                else
                {
                    sb.AppendFormat(" and exists({0})", p.GetGetdpt(EnumSearch.All, "a.depot_id"));
                }
            }
            //加盟商的情况
            if (p.UserType == EnumUserType.D)
            {
                if (p.CheckParameter("filter_depot"))
                {
                    sb.AppendFormat(" and exists({0})", p.GetDepot(EnumSearch.Search, "a.setdepot_id"));
                }
                else
                {
                    sb.AppendFormat(" and exists({0})", p.GetDepot(EnumSearch.All, "a.setdepot_id"));
                }
                sb.AppendLine("AND b.parentid != c.parentid");
            }
            //款式编码/名称
            if (p.CheckParameter("filter_style"))
            {
                // Keeps a bill when any of its style rows matches the style filter; inside the
                // subquery, alias a is the style table, and the outer a.id is reached through
                // b.code.
                sb.AppendFormat(" AND EXISTS(SELECT * FROM (SELECT code FROM dbo.u_outindentsetstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(EnumSearch.Search, "a.style_id"));
            }
            //是否启用款式品牌权限
            if (p.SystemParams.GetBoolean("P1002033") == true)
            {
                // With system parameter P1002033 on, a bill passes when any of its style rows has
                // a style whose brand is selected for @user_id in plat_user_brand, or when it has
                // states 0 and no style row at all. Example: a new unchecked bill with no styles
                // yet still appears, while a checked bill with no styles does not.
                sb.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_outindentsetstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_outindentset AS s1 (NOLOCK)
	    LEFT JOIN u_outindentsetstyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }
            //如果滞销监控中心T2011030003+T2013050008配置勾选了仅看自己时（假设门店查看时）。只看店长自己创建的订货会单
            if (p.CheckParameter("filter_cr_user"))
            {
                // Limits the list to bills whose cr_name equals the caller's UserName, bound below
                // as username.
                sb.AppendLine(" and a.cr_name = @username");
            }
            // The finished text goes to the page table; PrimaryKey holds an ordering expression,
            // newest crdate first and then code, rather than a single column.
            pt.Sql = sb.ToString();
            pt.PrimaryKey = "crdate desc,code";
            // Every parameter is bound whether or not its clause was added, so the text may use
            // any subset of these names.
            return db.PageQuery(pt, new
            {
                filter_dtype = p.Get("filter_dtype").ToInt32(),
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                parent_id = p.Parent_Id,
                username = p.UserName,
                user_id = p.User_Id
            });
        } //end

        /// <summary>
        /// 配货查询列表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbPageTable queryData2(DbBase db, DbPageTable pt, CloudParamEntity p, int outindent)
        {
            // Unlike query, this list has no user-type branches: it starts from confirmed bills
            // only (sure > 0) and always applies the depot limits.
            StringBuilder sb = new StringBuilder();
            // The same quantity arithmetic as query: shcynums = ISNULL(znums,0) -
            // ISNULL(thsh_nums,0).
            sb.AppendLine(@"SELECT ufr.thsh_nums AS shnums,ISNULL(a.znums,0)-ISNULL(ufr.thsh_nums,0) AS shcynums,
    b.depotid AS setdepotid,b.s_name AS setdepot_name,c.depotid AS depotid,c.s_name AS depot_name,a.*,
    f.wms_name,e.prn_count,e.prn_name,e.prn_date,sq.code AS sq_code,chk.code as chk_code
FROM dbo.u_outindentset a
INNER JOIN dbo.b_depot b ON a.setdepot_id=b.id
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
LEFT JOIN dbo.u_form_refsub AS ufr ON ufr.code=a.id
LEFT JOIN dbo.u_form_ref d ON a.id = d.code AND d.reftype='" + outindent + @"'
LEFT JOIN dbo.view_wms_states f ON f.wms_states = a.wms_states
LEFT JOIN s_print_info e on e.code=a.id
LEFT JOIN dbo.u_outindentchk chk ON chk.id=a.cz_id 
LEFT JOIN dbo.u_outindentsq sq ON sq.id=chk.cz_id 
WHERE a.sure > 0");
            // Here the state filter reads fh_states, with NULL compared as 0, so filter value 0
            // also returns bills whose fh_states was never set.
            if (p.CheckParameter("filter_states"))  //订货状态
            {
                sb.AppendLine("and isnull(a.fh_states,0)=@filter_states");
            }
            if (p.CheckParameter("filter_dtype"))
            {
                sb.AppendLine(" and a.d_type=@filter_dtype");
            }
            // Keeps only bills whose ordering and receiving depots belong to different merchant_id
            // values.
            sb.AppendLine("and b.merchant_id <> c.merchant_id");
            if (p.CheckParameter("filter_date"))  //添加日期范围
            {
                if (p.Get("filter_date").Value == "0")  //添加日
                {
                    sb.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")  //审核日
                {
                    sb.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")  //审核日
                {
                    sb.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }
            // The ordering and receiving depot limits are applied for every user: Search when the
            // filter was given, All otherwise.
            if (p.CheckParameter("filter_setdpt"))  //起配部门
            {
                sb.AppendFormat(" and exists({0})", p.GetSetdpt(EnumSearch.Search, "a.setdepot_id"));
            }
            else
            {
                sb.AppendFormat(" and exists({0})", p.GetSetdpt(EnumSearch.All, "a.setdepot_id"));
            }
            if (p.CheckParameter("filter_getdpt"))  //配往部门
            {
                sb.AppendFormat(" and exists({0})", p.GetGetdpt(EnumSearch.Search, "a.depot_id"));
            }
            else
            {
                sb.AppendFormat(" and exists({0})", p.GetGetdpt(EnumSearch.All, "a.depot_id"));
            }
            if (p.CheckParameter("filter_style"))  //款式编码/名称
            {
                sb.AppendFormat(" AND EXISTS(SELECT top 1 1 FROM (SELECT code FROM dbo.u_outindentsetstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(EnumSearch.Search, "a.style_id"));
            }
            // Unlike query, the text clause is added whenever the parameter is present, without
            // the empty-text check, and it has no exact-code mode.
            if (p.CheckParameter("filter_search_text"))  //关键字查询"部门/编码,备注,往来票号"
            {
                sb.AppendLine(" and (b.depotid like '%'+@filter_search_text+'%' or b.s_name like '%'+@filter_search_text+'%' or a.code like '%'+@filter_search_text+'%'" +
                        @"
or a.cz_code like '%'+@filter_search_text+'%'
or c.depotid like '%'+@filter_search_text+'%' or c.s_name like '%'+@filter_search_text+'%' or a.comment like '%'+@filter_search_text+'%' or a.cz_code like '%'+@filter_search_text+'%' " +
                        @"
or a.bill like '%'+@filter_search_text+'%' " +
                        @"
or a.selltype like '%'+@filter_search_text+'%')");
            }
            //是否启用款式品牌权限
            if (p.SystemParams.GetBoolean("P1002033") == true)
            {
                // The same brand check as in query: a bill passes with a style of a brand selected
                // for @user_id, or with states 0 and no style rows.
                sb.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_outindentsetstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_outindentset AS s1 (NOLOCK)
	    LEFT JOIN u_outindentsetstyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }
            // Only the names used by this text's clauses are bound; parent_id and username are not
            // part of this query.
            pt.Sql = sb.ToString();
            pt.PrimaryKey = "crdate desc,code";
            return db.PageQuery(pt, new
            {
                filter_dtype = p.Get("filter_dtype").ToInt32(),
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                user_id = p.User_Id
            });
        } //end

        /// <summary>
        /// 查询列表(按商户查询)
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbPageTable queryMerchant(DbBase db, DbPageTable pt, CloudParamEntity p,int outindent)
        {
            // Same column set as query apart from the logistics fields, and it has no u_form_ref
            // join, so outindent is not used in this text.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(@"
SELECT ufr.thsh_nums  AS shnums ,ISNULL(a.znums,0) - ISNULL(ufr.thsh_nums,0) AS shcynums,b.depotid AS setdepotid,
    b.s_name AS setdepot_name,c.depotid AS depotid,c.s_name AS depot_name,a.*,
    f.wms_name,e.prn_count,e.prn_name,e.prn_date, mer.merchantid,mer.s_name merchant_name,tmbox.scan_num,
    t1.sure_name as getsure_name,t1.sure_date as getsure_date,sq.code AS sq_code,chk.code as chk_code
FROM dbo.u_outindentset a
INNER JOIN dbo.b_depot b ON a.setdepot_id=b.id
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
LEFT JOIN dbo.u_form_refsub AS ufr ON ufr.code=a.id
LEFT JOIN (select  a.id,sum(b.znums) scan_num from  u_outindentset a left join u_tmbox b on a.id=b.cz_id
group by a.id)tmbox on a.id=tmbox.id 
LEFT JOIN dbo.view_wms_states f ON f.wms_states = a.wms_states
Left join  dbo.b_merchant mer on a.setmerchant_id=mer.id 
LEFT join s_print_info e on e.code=a.id
LEFT JOIN u_outindent t1 on a.id = t1.cz_id and t1.sure > 0
LEFT JOIN dbo.u_outindentchk chk ON chk.id=a.cz_id 
LEFT JOIN dbo.u_outindentsq sq ON sq.id=chk.cz_id 
WHERE 1=1");
            // Branches on filter_date as in query: "0" crdate, "1" chk_date, "2" sure_date, and
            // nothing for other values.
            if (p.CheckParameter("filter_states"))
            {
                sb.AppendLine("and a.states=@filter_states");//订货状态。0未审核、1已审核、2已收货、3已调拨
            }
            if (p.CheckParameter("filter_dtype"))
            {
                sb.AppendLine(" and a.d_type=@filter_dtype");
            }
            //添加日期
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")  //添加日
                {
                    sb.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")  //审核日
                {
                    sb.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")  //审核日
                {
                    sb.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }
            //加盟店查询
            if (p.CheckParameter("filter_merchant"))
            {
                sb.AppendFormat(" and exists({0})", p.GetMerchant(EnumSearch.Search, "a.merchant_id"));
            }
            //订货部门
            if (p.CheckParameter("filter_setdpt"))
            {
                sb.AppendFormat(" and exists({0})", p.GetSetdpt(EnumSearch.Search, "a.setdepot_id"));
            }
            else
            {
                sb.AppendFormat(" and exists({0})", p.GetSetdpt(EnumSearch.All, "a.setdepot_id"));
            }
            //收货部门
            if (p.CheckParameter("filter_getdpt"))
            {
                sb.AppendFormat(" and exists({0})", p.GetGetdpt(EnumSearch.Search, "a.depot_id"));
            }
            else
            {
                sb.AppendFormat(" and exists({0})", p.GetGetdpt(EnumSearch.All, "a.depot_id"));
            }
            //防止加盟商看到配货
            if (p.UserType == EnumUserType.D)
            {
                sb.AppendLine("AND b.parentid = c.parentid and b.parentid = @parentid");
            }

            //款式编码/名称
            if (p.CheckParameter("filter_style"))
            {
                sb.AppendFormat(" AND EXISTS(SELECT * FROM (SELECT code FROM dbo.u_outindentsetstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(EnumSearch.Search, "a.style_id"));
            }
            if (p.CheckParameter("filter_search_text"))
            {
                // The text must equal code or cybill_code (NULL read as empty) exactly, while
                // depot codes, names and comment are matched as substrings; an empty text adds no
                // clause.
                if (p.Get("filter_search_text").Value != "")
                {
                    //关键字查询"部门店号/名称、部门店号/名称、订货单号、备注"
                    sb.AppendLine(" and (b.depotid like '%'+@filter_search_text+'%' or b.s_name like '%'+@filter_search_text+'%' " +
                        "\r\nor a.code=@filter_search_text" +
                        @"
or isnull(a.cybill_code,'') = @filter_search_text
or c.depotid like '%'+@filter_search_text+'%' 
or c.s_name like '%'+@filter_search_text+'%' 
or a.comment like '%'+@filter_search_text+'%')"
                    );
                }
            }
            //是否启用款式品牌权限
            if (p.SystemParams.GetBoolean("P1002033") == true)
            {
                // Brand check when P1002033 is on: a style of a brand selected for @user_id, or an
                // unchecked bill (states 0) with no style rows.
                sb.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_outindentsetstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_outindentset AS s1 (NOLOCK)
	    LEFT JOIN u_outindentsetstyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }
            if (p.CheckParameter("filter_cr_user"))
            {
                sb.AppendLine(" and a.cr_name = @username");
            }
            // Sorted newest crdate first and then by code, as in the other list queries.
            pt.Sql = sb.ToString();
            pt.PrimaryKey = "crdate desc,code";
            return db.PageQuery(pt, new
            {
                filter_dtype = p.Get("filter_dtype").ToInt32(),
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                username = p.UserName,
                parentid = p.Parent_Id,
                user_id = p.User_Id
            });
        } //end

        /// <summary>
        /// 新增
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void add(DbBase db, object data)
        {
            // Inserts one header row; any child style rows or lines are written separately.
            db.Insert("u_outindentset", data);
        }

        /// <summary>
        /// 修改
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void edit(DbBase db, object data, string p)
        {
            // Updates the single header row whose id equals p.
            db.Update("u_outindentset", data, new { id = p });
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void del(DbBase db, string id, int reftype)
        {
            //关联次数更改
            db.Execute("UPDATE u_form_ref SET refcount=ISNULL(refcount,0)-1 WHERE code=(SELECT cz_id FROM dbo.u_outindentset WHERE id=@id) and reftype=@reftype", new { id = id, reftype = reftype });
            // Removes the link row once the count falls to zero or below, e.g. refcount 1 becomes
            // 0 and the row goes; when no link row exists the comparison is NULL and nothing is
            // deleted.
            db.Execute(@"IF(SELECT refcount FROM u_form_ref WHERE code=(SELECT cz_id FROM dbo.u_outindentset WHERE id=@id) and reftype=@reftype)<=0
BEGIN
	DELETE FROM u_form_ref WHERE code=(SELECT cz_id FROM dbo.u_outindentset WHERE id=@id) and reftype=@reftype
END", new { id = id, reftype = reftype });

            // Style rows and lines go before the header, leaving no child rows behind.
            db.Execute("delete from u_outindentsetstyle where code=@id", new
            {
                id = id
            });
            db.Execute("delete from u_outindentsetsub where code=@id", new
            {
                id = id
            });
            db.Execute("delete from u_outindentset where id=@id", new
            {
                id = id
            });
        }

        /// <summary>
        /// 获得订货会单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject GetOutIndentSet(DbBase db, string id)
        {
            // Whole header row by id.
            return db.QueryItem("select * from u_outindentset where id = @id;", new {
                id = id
            });
        }

        /// <summary>
        /// 获得配货单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject GetOutIndentChk(DbBase db, string id)
        {
            // Whole u_outindentchk row by id; query, queryData2 and queryMerchant join this table
            // through the header's cz_id.
            return db.QueryItem("select * from u_outindentchk where id = @id;", new
            {
                id = id
            });
        }

        /// <summary>
        /// 获取明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray getFormSub(DbBase db, string id)
        {
            // One row per style in the bill: nums is summed over its clothing lines, and prices
            // and discount take the largest value among those lines; each log_ column carries the
            // same MAX value as its plain counterpart. The left joins keep lines without a
            // clothing or style match, which group under a NULL style_id.
            string sql = @"select b.style_id AS id,a.code,c.styleid,
	c.s_name AS style_name,c.helpid AS helpid,max(c.st_sup_stycode) as st_sup_stycode,
	SUM(a.nums) AS nums,
	MAX(a.x_price) AS log_x_price,MAX(a.discount) AS log_discount,MAX(a.s_price) AS log_s_price,
	MAX(a.x_price) AS x_price,MAX(a.discount) AS discount,MAX(a.s_price) AS s_price
from u_outindentsetsub a
left join b_clothing b on a.clothing_id = b.id
left join b_style c on b.style_id = c.id
WHERE a.code = @id
GROUP BY b.style_id,a.code,c.styleid,c.s_name,c.helpid
ORDER BY c.styleid";
            return db.Query(sql, new {
                id = id
            });
        }

        /// <summary>
        /// 查询单条数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject getItem(DbBase db, string id)
        {
            // The inner join to b_depot means a bill whose setdepot_id has no depot row is not
            // returned; parentid comes from the ordering depot.
            string sql = "select a.*,b.parentid from u_outindentset a,b_depot b where a.setdepot_id = b.id and a.id = @id;";
            return db.QueryItem(sql, new {
                id = id
            });
        }

        /// <summary>
        /// 批量删除
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void batchdel(DbBase db, string id, int reftype)
        {
            // The list goes through DAOutIndentChk.JoinIdList first; every statement below then
            // matches ids by wrapping both sides in commas, so for the list "12,34", ",34,"
            // matches inside ",12,34," while id 3 (",3,") does not.
            id = DAOutIndentChk.JoinIdList(id);
            //关联次数更改
            db.Execute("UPDATE u_form_ref SET refcount=ISNULL(refcount,0)-(SELECT COUNT(*) FROM dbo.u_outindentset t WHERE t.cz_id=u_form_ref.code AND CHARINDEX(',' + CAST(t.id AS NVARCHAR(50)) + ',', ',' + @id + ',') > 0) WHERE reftype=@reftype AND code IN (SELECT cz_id FROM dbo.u_outindentset WHERE CHARINDEX(',' + CAST(id AS NVARCHAR(50)) + ',', ',' + @id + ',') > 0)", new { id = id, reftype = reftype });
            // Deletes every link row of the affected source bills whose count reached zero or
            // below; the EXISTS guard skips the delete when none did.
            db.Execute(@"IF EXISTS(SELECT 1 FROM u_form_ref WHERE code IN (SELECT cz_id FROM dbo.u_outindentset WHERE CHARINDEX(',' + CAST(id AS NVARCHAR(50)) + ',', ',' + @id + ',') > 0) and reftype=@reftype and refcount<=0)
BEGIN
	DELETE FROM u_form_ref WHERE code IN (SELECT cz_id FROM dbo.u_outindentset WHERE CHARINDEX(',' + CAST(id AS NVARCHAR(50)) + ',', ',' + @id + ',') > 0) and reftype=@reftype and refcount<=0
END", new { id = id, reftype = reftype });

            // Child rows are removed by bill code before the headers themselves.
            db.Execute("delete from u_outindentsetstyle where CHARINDEX(',' + CAST(code AS NVARCHAR(50)) + ',', ',' + @id + ',') > 0", new
            {
                id = id
            });
            db.Execute("delete from u_outindentsetsub where CHARINDEX(',' + CAST(code AS NVARCHAR(50)) + ',', ',' + @id + ',') > 0", new
            {
                id = id
            });
            db.Execute("delete from u_outindentset where CHARINDEX(',' + CAST(id AS NVARCHAR(50)) + ',', ',' + @id + ',') > 0", new
            {
                id = id
            });
        }

        /// <summary>
        /// 更新数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="where"></param>
        public void updateItem(DbBase db, object data, object where)
        {
            // Update with a caller-built WHERE object, so it can touch several headers or match on
            // columns other than id.
            db.Update("u_outindentset", data, where);
        }

        /// <summary>
        /// 统计数量、零售金额、进货金额、销售金额、进货金额（软件补上）
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public DataTable GetSummany(DbBase db, string code)
        {
            // A single aggregate row over all lines of the bill: znums is the total quantity and
            // each other sum is nums times its price. Example: lines of 2 at s_price 100 and 3 at
            // s_price 50 give znums 5 and spsums 350.
            string sql = "select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums," +
            "\r\nsum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_outindentsetsub where code=@code";
            return db.QueryTable(sql, new { code = code });
        }

        /// <summary>
        /// 更新数量零售进货金额,零售金额，销售额（软件补上）
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        public void updatesummany(DbBase db, string code)
        {
            // An aggregate without GROUP BY returns one row even for a bill with no lines, so
            // Rows[0] exists; its sums are then DBNull and are passed on as such.
            DataTable data_sm = GetSummany(db, code);

            // Copies the five totals from that single row into the header columns of the same
            // names; call this after lines change so the header matches them.
            var data = new
            {
                znums = data_sm.Rows[0]["znums"],//总数量
                spsums = data_sm.Rows[0]["spsums"],//零售金额
                jcsums = data_sm.Rows[0]["jcsums"],//进货金额
                xpsums = data_sm.Rows[0]["xpsums"],//销售金额
                jpsums = data_sm.Rows[0]["jpsums"]//进价金额
            };

            db.Update("u_outindentset", data, new
            {
                id = code
            });
        }

        /// <summary>
        /// 根据加盟商查找应付款余额
        /// </summary>
        /// <param name="db"></param>
        /// <param name="merchant_id"></param>
        /// <returns></returns>
        public DbObject getMerchantAccount(DbBase db, string merchant_id)
        {
            // Reads the first row that the table-valued function func_get_merchant_account returns
            // for the merchant id.
            return db.QueryItem("select * from dbo.func_get_merchant_account(@id)", new
            {
                id = merchant_id
            });
        }

        #region --"desc":"进货款式维护"--
        /// <summary>
        /// 删除进货款式维护(需删除款式明细)
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_code"></param>
        public void delsub(DbBase db, string style_code)
        {
            // Removes one style row and every line linked to it through style_code, in one batch
            // with the same @id.
            string sql = "delete from u_outindentsetstyle where id=@id;" +
                "\r\ndelete from u_outindentsetsub where style_code=@id;";
            db.Execute(sql, new { id = style_code });
        }

        /// <summary>
        /// 删除体色码
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_code"></param>
        /// <param name="code"></param>
        public void delformlist(DbBase db, string style_code, string code)
        {
            // The target table name is built from CloudHelper.BaseDB() plus
            // "_Label.dbo.tm_formlist", so the delete reaches a table in another database; it
            // removes rows for bill @code whose clothing belongs to the style of style row @id.
            string sql = string.Format("DELETE FROM {0} WHERE code=@code AND clothing_id IN(SELECT b.id FROM dbo.u_outindentsetstyle a,dbo.b_clothing b WHERE a.style_id=b.style_id AND a.id=@id)", CloudHelper.BaseDB() + "_Label.dbo.tm_formlist");
            db.Execute(sql, new
            {
                id = style_code,
                code = code
            });
        }

        /// <summary>
        /// 编辑明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="p"></param>
        public void editsub(DbBase db, object data, string p)
        {
            // The same data object is applied to the style row (by id) and to all of its lines (by
            // style_code), so both tables receive the same column values.
            db.Update("u_outindentsetstyle", data, new { id = p });
            db.Update("u_outindentsetsub", data, new { style_code = p });
        }
        #endregion --"desc":"进货款式维护"--

        #region --"desc":"订货会单审核"--
        /// <summary>
        /// 订货会单审核
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public void check_chksure(DbBase db, string id)
        {
            // Checking is refused unless at least one line has a non-zero quantity; a bill whose
            // lines are all 0 throws just like one with no lines, while negative quantities pass.
            if (!db.ExistsSql("select top 1 1 from u_outindentsetsub where code=@id and nums != 0", new { id = id }))
            {
                throw new ResultException("没有录入单据明细，不允许审核！");
            }
        }

        /// <summary>
        /// 查询明细信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject check_status(DbBase db, string id)
        {
            // Reads only id, chk_sure and sure of the header.
            return db.Single("select id,chk_sure,sure from u_outindentset where id=@id", new { id = id });
        }

        /// <summary>
        /// 查询明细信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject getcheck_status(DbBase db, string id)
        {
            // Same three columns, but read from u_outindent by that table's own id.
            return db.Single("select id,chk_sure,sure from u_outindent where id=@id", new { id = id });
        }

        /// <summary>
        /// 获取调拨单信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject getOutindent(DbBase db, string id)
        {
            // The transfer bill whose cz_id points at the given bill id.
            return db.QueryItem("select * from u_outindent where cz_id = @id", new { id = id });
        }

        /// <summary>
        /// 更新成审核时的新价格
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void update_u_finan_price(DbBase db, string cz_id, string id)
        {
            // First copies x_price, s_price and discount from u_finan_price (matched by style,
            // bill code and @cz_id) into this bill's lines and style rows; the last two statements
            // then copy those new values into the lines and style rows of every u_outindent whose
            // cz_id is this bill. They must run in this order, or the transfer bills would receive
            // the old prices.
            string sql = @"UPDATE a
SET a.x_price = c.x_price,
	a.s_price = c.s_price,
	a.discount = c.discount
FROM u_outindentsetsub a,dbo.b_clothing b,u_finan_price c
WHERE a.clothing_id = b.id AND b.style_id = c.style_id
	AND a.code = @code AND a.code = c.code AND c.cz_id = @cz_id;

update a
SET a.x_price = b.x_price,
	a.s_price = b.s_price,
	a.discount = b.discount
from u_outindentsetstyle a,u_finan_price b
where a.code = b.code and a.style_id = b.style_id
    and a.code = @code and b.cz_id = @cz_id;

update b
SET b.x_price = c.x_price,
	b.s_price = c.s_price,
	b.discount = c.discount
from u_outindent a,u_outindentsub b,u_outindentsetsub c
where a.id = b.code and a.cz_id = @code and c.code = @code and b.clothing_id = c.clothing_id;

update b
SET b.x_price = c.x_price,
	b.s_price = c.s_price,
	b.discount = c.discount
from u_outindent a,u_outindentstyle b,u_outindentsetstyle c
where a.id = b.code and a.cz_id = @code and c.code = @code and b.style_id = c.style_id;
";
            // code receives id and cz_id receives cz_id; the order of the method's arguments is
            // the reverse of the bound names.
            db.Execute(sql, new {
                cz_id = cz_id,
                code = id
            });
        }

        /// <summary>
        /// 审核状态修改
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public void edit_status(DbBase db, object data, object where)
        {
            // Same table and form as updateItem: data holds the new values and where holds the row
            // filter.
            db.Update("u_outindentset", data, where);
        }

        /// <summary>
        /// 是否已经生成调拨退货单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool existsOutindent(DbBase db, string id)
        {
            // True when any transfer bill in u_outindent has cz_id equal to this bill id.
            return db.ExistsSql("select 1 from u_outindent where cz_id = @id", new { id = id });
        }

        #region --"desc":"检测订货会单是否用"--
        /// <summary>
        /// 检测订货会单是否被调拨单用
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool CheckOutindentUse(DbBase db, string id)
        {
            // The same test as existsOutindent: any u_outindent row whose cz_id is the given bill
            // id.
            return db.ExistsSql("SELECT 1 FROM dbo.u_outindent a WHERE a.cz_id=@id", new { id = id });
        }
        #endregion --"desc":"检测订货会单是否用"--

        /// <summary>
        /// 反审核检测
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public void check_outindent_toget(DbBase db, string id)
        {
        }
        #endregion --"desc":"订货会单审核"--
    }
}
