/*
 * Builds and runs SQL Server statements over style design rows in b_style_desgin and their color
 * and size lines in b_style_desginsub, and writes plans, styles and SKU rows derived from them.
 * The two paging methods start from a fixed SELECT ending in "where 1=1" and append one AND clause
 * per supplied filter, then hand the text and a set of named values to DbBase.PageQuery. The
 * lookup methods return single rows, tables or arrays, and the insert methods pass objects
 * straight to DbBase.Insert. Comma-separated id or name lists go through ToInList and are spliced
 * into IN clauses as quoted literals, because one named parameter carries only one value. The
 * class keeps no fields, and each call works on the DbBase it is given.
 */
using System.Linq;
using System.Data;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Indent.DataAccess
{
    /// <summary>
    /// Stateless data access class, so one instance can serve any number of calls and connections.
    /// </summary>
    public class DAPurchaseEdition
    {
        /// <summary>
        /// Pages design rows using filters read from p. Each optional clause is added only when p
        /// reports the parameter as present, but every named value is still passed to PageQuery.
        /// </summary>
        public DbPageTable pageQuery(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            var sb = new StringBuilder();
            // The three lookup joins each select b_looksub rows of one code group, so
            // a.st_type_id, a.st_dl_id and a.st_xl_id resolve to display names. states_img maps
            // states 0, 1 and -1 to fixed label text and anything else, including NULL, to a
            // fallback label.
            sb.AppendLine(@"SELECT a.*,
                            (CASE WHEN a.states=0 THEN '未审版'
                            WHEN a.states=1 THEN '审版已通过'
                            WHEN a.states=-1 THEN '审版未通过'
                            ELSE '未知' END) AS states_img,
                            c.s_name AS st_type,d.s_name AS st_dl,e.s_name AS st_xl 
                            FROM dbo.b_style_desgin a
                            --LEFT JOIN  b_style_desgin_image b ON a.id=b.code
                            LEFT JOIN (select id,name AS s_name 
                            FROM b_looksub where 1=1
                            and code=1007) c ON a.st_type_id=c.id
                            LEFT JOIN (select id,name AS s_name 
                            FROM b_looksub where 1=1
                            and code=1003) d ON a.st_dl_id=d.id
                            LEFT JOIN (select id,name AS s_name 
                            FROM b_looksub where 1=1
                            and code=1004) e ON a.st_xl_id=e.id
                             where 1=1 ");
            //过虑条件
            if (p.CheckParameter("filter_states"))
            {
                // filter_states is passed below as p.Get("filter_states").ToInt32(), so the
                // comparison is made against an integer value.
                sb.AppendLine("and a.states=@filter_states");
            }
            //日期过虑
            if (p.CheckParameter("filter_date"))
            {
                // filter_date chooses the column for the date range: "0" filters on cr_date and
                // "1" filters on chk_date. Any other value adds no date clause, although the begin
                // and end dates are still bound.
                if (p.Get("filter_date").Value == "0")
                {
                    sb.AppendLine(" and a.cr_date between @filter_begdate and @filter_enddate");
                }

                if (p.Get("filter_date").Value == "1")
                {
                    sb.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
            }
            //门店
            if (p.CheckDepot("filter_depot"))
            {
                // Keeps a design only if at least one depot linked to it through
                // u_pricechangestytjdpt appears in the table named by p.PowerDepotTable with
                // selection=1 and access=1. The table name is inserted as text because a table
                // name can't be bound as a parameter.
                sb.AppendLine(string.Format(@" and exists(select 1 from {0} t1,u_pricechangestytjdpt t2 
where t2.code = a.id and t1.id = t2.depot_id and t1.selection=1 and t1.access = 1)", p.PowerDepotTable));
            }

            if (p.CheckParameter("filter_search_text"))
            {
                // An empty search text adds nothing, so the LIKE clause below never runs with an
                // empty pattern.
                if (p.Get("filter_search_text").Value != "")
                {
                    // The term is wrapped in % on both sides, so it matches anywhere inside code,
                    // comment, st_sup_lx_name or cr_name.
                    sb.AppendLine(@" and (a.code like '%'+@filter_search_text+'%' 
or a.comment like '%'+@filter_search_text+'%' 
or a.st_sup_lx_name like '%'+@filter_search_text+'%'
or a.cr_name like '%'+@filter_search_text+'%')");
                }
            }

            pt.Sql = sb.ToString();
            // PrimaryKey holds an ordering expression, newest cr_date first and then code, not a
            // bare column name.
            pt.PrimaryKey = "cr_date desc,code";

            return db.PageQuery(pt, new
            {
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
            });
        }


        /// <summary>
        /// Pages design rows the same way as pageQuery, but the filters arrive as separate string
        /// arguments. p is used only to produce the supplier EXISTS subquery. plan, labelsx's
        /// companions and the other flags select which clauses are added, and unknown values add
        /// nothing.
        /// </summary>
        public DbPageTable pageQuery1(DbBase db, DbPageTable pt, CloudParamEntity p, string filter_states, string filter_date, string filter_begdate, string filter_enddate, string filter_search_text, string plan, string labelcg, string labelsx, string labelgy, string cg, string sx)
        {
            var sb = new StringBuilder();
            // The derived states column merges review and order status. A states value other than
            // 1 is returned unchanged. When states is 1, the column becomes 2 if plan_states is 1
            // and stays 1 otherwise. For example, states=1 with plan_states=1 gives 2, and
            // states=-1 gives -1. The extra joins g, h and w, on codes 1000, 1001 and 1002, exist
            // so the attribute filters below can test their names.
            sb.AppendLine(@"
SELECT a.id,a.code,a.styleid,a.s_name,a.st_brand_id,a.st_year_id,a.st_month_id,a.st_type_id,a.st_dl_id,a.st_xl_id,a.st_price_id,a.st_color_system_id,a.
	   rptsizegrp_id,a.buy_nums,a.buy_price,a.st_sup_lx_name,a.st_sup_mobile,a.st_supid,a.st_specific,a.cr_name,a.cr_date,a.update_name,a.update_date,a.
	   comment,a.updatetime,a.chk_name,a.chk_sure,a.chk_date,a.chk_comment,a.brate,a.retailprice,a.plan_id,a.plan_states,a.plan_text,a.st_sup_s_name,a.
	   st_sup_f_name,a.st_sup_address,a.st_sup_stycode,a.st_sup_styprice,a.st_sup_stydis,a.st_sup_stycard,
	   CASE WHEN ISNULL(a.states, '') != 1 THEN a.states 
	        ELSE CASE WHEN ISNULL(a.plan_states, '') = 1 THEN 2 ELSE 1 END 
	   END AS states,
	   CASE WHEN a.states = 0 THEN '未审版' 
			WHEN a.states = 1 THEN '审版已通过' 
			WHEN a.states = -1 THEN '审版未通过' ELSE '未知' END AS states_img, 
	   CASE WHEN a.plan_states = 0 THEN '未下单' 
			WHEN a.plan_states = 1 THEN '已下单' ELSE '未下单' END AS plan_states_img, 
		c.s_name AS st_type, d.s_name AS st_dl, e.s_name AS st_xl
FROM dbo.b_style_desgin a --LEFT JOIN  b_style_desgin_image b ON a.id=b.code
LEFT JOIN ( SELECT id, name AS s_name FROM b_looksub WHERE 1= 1 AND code= 1000 ) g ON a.st_brand_id = g.id
LEFT JOIN ( SELECT id, name AS s_name FROM b_looksub WHERE 1= 1 AND code= 1001 ) h ON a.st_year_id = h.id
LEFT JOIN ( SELECT id, name AS s_name FROM b_looksub WHERE 1= 1 AND code= 1002 ) w ON a.st_month_id = w.id
LEFT JOIN ( SELECT id, name AS s_name FROM b_looksub WHERE 1= 1 AND code= 1007 ) c ON a.st_type_id = c.id
LEFT JOIN ( SELECT id, name AS s_name FROM b_looksub WHERE 1= 1 AND code= 1003 ) d ON a.st_dl_id = d.id
LEFT JOIN ( SELECT id, name AS s_name FROM b_looksub WHERE 1= 1 AND code= 1004 ) e ON a.st_xl_id = e.id
LEFT JOIN b_supplier sup ON a.st_supid = sup.supplierid
WHERE 1 = 1");
            //过虑条件

            if (filter_states == "0")
                sb.AppendLine("AND ISNULL(a.states,0) = 0");
            else if (filter_states == "1")
                sb.AppendLine("AND ISNULL(a.states,0) = 1");
            else if (filter_states == "2")
                sb.AppendLine("AND ISNULL(a.states,0) = -1");
            else if (filter_states == "3")
                sb.AppendLine("AND ISNULL(a.states,0) = 1 AND (ISNULL(a.plan_states,0) = 0 OR ISNULL(a.plan_states,0) = -1)");
            else if (filter_states == "4")
                sb.AppendLine("AND ISNULL(a.states,0) = 1 AND ISNULL(a.plan_states,0) = 1");
            
            //日期过虑
            if (filter_date != "")
            {
                // The date range logic matches pageQuery: "0" uses cr_date, "1" uses chk_date, and
                // any other non-empty value adds no clause.
                if (filter_date == "0")
                {
                    sb.AppendLine(" and a.cr_date between @filter_begdate and @filter_enddate");
                }

                if (filter_date == "1")
                {
                    sb.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
            }
            //业务类，款式包括采购

            if (labelcg == "1" && cg != "")
            {
                // cg is a comma list of creator names, expanded by ToInList. For example, "Ann,Bo"
                // becomes N'Ann',N'Bo'.
                sb.AppendLine(string.Format(@" and a.cr_name in({0})", ToInList(cg)));
            }

            //款式属性类
            if (labelsx != "" && sx != "")
            {
                // labelsx holds one of the label strings that GetCondition2 returns. Each branch
                // picks the join alias built from the same lookup code that GetCondition2 maps to
                // that label, so the chosen attribute's names are matched against the sx list.
                if (labelsx == "品牌")
                {
                    sb.AppendLine(string.Format(@" and g.s_name in({0})", ToInList(sx)));
                }
                else if (labelsx == "年份")
                {
                    sb.AppendLine(string.Format(@" and h.s_name in({0})", ToInList(sx)));
                }
                else if (labelsx == "季节")
                {
                    sb.AppendLine(string.Format(@" and w.s_name in({0})", ToInList(sx)));
                }
                else if (labelsx == "种类")
                {
                    sb.AppendLine(string.Format(@" and c.s_name in({0})", ToInList(sx)));
                }
                else if (labelsx == "大类")
                {
                    sb.AppendLine(string.Format(@" and d.s_name in({0})", ToInList(sx)));
                }
                else if (labelsx == "小类")
                {
                    sb.AppendLine(string.Format(@" and e.s_name in({0})", ToInList(sx)));
                }
            }
            //供应商类
            if (labelgy == "1")
            {
                // Wraps whatever SQL p.GetSupplier returns for the sup alias inside EXISTS. sup is
                // the LEFT JOIN of b_supplier on st_supid.
                sb.AppendLine(string.Format(@" and exists({0})", p.GetSupplier(1, "sup.id")));
            }
           
            if (filter_search_text != "")
            {
                sb.AppendLine(@" and (a.code like '%'+@filter_search_text+'%' 
or a.comment like '%'+@filter_search_text+'%' 
or a.st_sup_lx_name like '%'+@filter_search_text+'%'
or a.cr_name like '%'+@filter_search_text+'%')");
            }

            pt.Sql = sb.ToString();
            pt.PrimaryKey = "cr_date desc,code";

            // filter_states is bound as the raw string. The states clauses above are written as
            // literals and don't refer to @filter_states.
            return db.PageQuery(pt, new
            {
                filter_states = filter_states,
                filter_begdate = filter_begdate,
                filter_enddate = filter_enddate,
                filter_search_text = filter_search_text,
            });
        }
        /// <summary>
        /// Returns the single design row whose id equals code, with brand, year, month, type,
        /// class, subclass and price names resolved from b_looksub. i.id is returned as
        /// supplier_id, and it is NULL when no supplier matches st_supid.
        /// </summary>
        public  System.Data.DataTable GetSub(DbBase db,string code)
        {
            return db.QueryTable(@"
SELECT a.*,i.id AS supplier_id,b.s_name AS st_brand,f.s_name AS st_year,g.s_name AS st_month,c.s_name AS st_type,d.s_name AS st_dl,e.s_name AS st_xl,h.s_name AS st_price
FROM dbo.b_style_desgin a
LEFT JOIN (select id,name AS s_name FROM b_looksub where 1=1 AND code=1000) b ON a.st_brand_id=b.id
LEFT JOIN (select id,name AS s_name FROM b_looksub where 1=1 AND code=1007) c ON a.st_type_id=c.id
LEFT JOIN (select id,name AS s_name FROM b_looksub where 1=1 AND code=1003) d ON a.st_dl_id = d.id 
LEFT JOIN (select id,name AS s_name FROM b_looksub where 1=1 AND code=1004) e ON a.st_xl_id=e.id
LEFT JOIN (select id,name AS s_name FROM b_looksub where 1=1 AND code=1001) f ON a.st_year_id=f.id
LEFT JOIN (select id,name AS s_name FROM b_looksub where 1=1 AND code=1002) g ON a.st_month_id=g.id
LEFT JOIN (select id,name AS s_name FROM b_looksub where 1=1 AND code=1017) h ON a.st_price_id=h.id
LEFT JOIN dbo.b_supplier AS i ON a.st_supid = i.supplierid
WHERE a.id = @code;",new {code=code});
        }

        /// <summary>
        /// Lists the distinct active colors used by a design's lines. GROUP BY removes the repeats
        /// caused by each color appearing once per size, and showorder is renumbered from 1 in
        /// colorid order.
        /// </summary>
        public System.Data.DataTable GetColor(DbBase db, string  code)
        {
            return db.QueryTable(@"SELECT color_id,a.colorid,a.colorname,
    ROW_NUMBER()OVER(ORDER BY a.colorid) AS showorder
FROM dbo.b_color a,b_style_desginsub b
WHERE a.id=b.color_id and b.code=@code and a.states=1
group by color_id,a.colorid,a.colorname",new { code=code });
        }
        /// <summary>
        /// Lists the distinct active sizes of a design, numbered by b_size.showorder and then
        /// sizeid. TOP 30 caps the result at thirty sizes.
        /// </summary>
        public System.Data.DataTable GetSize(DbBase db, string code)
        {
            return db.QueryTable(@"SELECT TOP 30 size_id,a.sizeid,a.sizename,
	ROW_NUMBER()OVER(ORDER BY a.showorder,a.sizeid) AS showorder
FROM dbo.b_size a,dbo.b_style_desginsub b
WHERE a.id=b.size_id and b.code=@code and a.states=1
group by size_id,a.sizeid,a.sizename,a.showorder;", new { code = code });
        }
        /// <summary>
        /// Returns one row per design line with its color and size codes and quantity as snum.
        /// Unlike GetColor and GetSize, it neither filters on states nor removes duplicates.
        /// </summary>
        public System.Data.DataTable GetSubColor(DbBase db, string code)
        {
            return db.QueryTable(@"SELECT a.color_id,e.colorid,e.colorname,a.size_id,d.sizeid,d.sizename,a.nums AS snum
,ROW_NUMBER()OVER(ORDER BY d.showorder,d.sizeid) AS showorder
FROM  b_style_desginsub a,dbo.b_size d,dbo.b_color e
WHERE a.code=@code AND a.size_id=d.id  AND a.color_id=e.id",new {code=code});
        }
        public System.Data.DataTable GetSumSub(DbBase db,string code)
        {
            // SUM over no rows yields one row with NULL, so a design without lines returns NULL
            // rather than 0.
            return db.QueryTable(@"SELECT SUM(nums) AS nums FROM b_style_desginsub WHERE code=@code;",new {code=code });
        }
        //修改
        public DbArray UpdateList(DbBase db, string id,string states,string chk_sure,string chk_date,string chk_comment,string name)
        {
            // Writes the review result. Every column is overwritten, including chk_name, which is
            // set from name.
            var sql = @"UPDATE b_style_desgin SET states=@states,chk_sure=@chk_sure,chk_date=@chk_date,chk_comment=@chk_comment,chk_name=@name WHERE id=@id;";
            return db.Query(sql, new { id = id,states=states,chk_sure=chk_sure,chk_date=chk_date,chk_comment=chk_comment,name=name});
        }
        //采购条件
        public DbObject GetPrice(DbBase db)
        {
            // Finds the b_stynumber row that the row named by the fixed num_value text points to
            // through num_join.
            string sql = @"SELECT * FROM b_stynumber WHERE id=(SELECT num_join FROM dbo.b_stynumber WHERE num_value='价格带');";
            return db.QueryItem(sql, new { }); ;
        }
        public DbArray GetPriceSub(DbBase db,string id,string st_id)
        {
            // st_id names a column of b_style_desgin and is put inside square brackets with any ]
            // doubled. For example, "st_dl_id" becomes b.[st_dl_id]. The query returns the
            // distinct price band codes whose parent matches a num_id linked to that column's
            // value on design @id.
            string sql = string.Format(@"SELECT cz_id,num_value FROM b_stynum_code 
                        WHERE look_code=(SELECT id FROM b_stynumber WHERE num_value='价格带')
                        AND parent_id IN(
                        SELECT DISTINCT a.num_id FROM b_stynum_code a 
                        INNER JOIN b_style_desgin b ON a.cz_id=b.[{0}]
                        WHERE b.id=@id)
                        GROUP BY cz_id,num_value;", st_id.Replace("]", "]]"));
            return db.Query(sql, new { id=id});
        }
        public DbArray getImage(DbBase db, string id)
        {
            // Returns every image row attached to design @id through its code column.
            string sql = @"SELECT * 
FROM dbo.b_style_desgin_image AS a
WHERE a.code = @id";
            return db.Query(sql, new { id = id });
        }
       
        public DbArray GetCondition(DbBase db)
        {
            // Lists the distinct creator names that pageQuery1 can filter on through cg.
            string sql = @"SELECT cr_name FROM dbo.b_style_desgin GROUP BY cr_name;";
            return db.Query(sql, new { }); ;
        }
        public DbArray GetCondition2(DbBase db)
        {
            // Produces one label per lookup code group that actually has rows. These labels are
            // the exact strings that pageQuery1 compares labelsx against. Groups with no b_looksub
            // rows produce no label.
            string sql = @"SELECT (CASE WHEN code=1000 THEN '品牌'
		    WHEN code=1001 THEN '年份'
		    WHEN code=1002 THEN '季节'
			WHEN code=1007 THEN '种类'
			WHEN code=1003 THEN '大类'
			WHEN code=1004 THEN '小类'
		    ELSE '未知' END) AS code
            FROM b_looksub WHERE code IN('1000','1001','1002','1007','1003','1004')
            GROUP BY code;";
            return db.Query(sql, new { }); ;
        }
        public DbArray GetConditionSx(DbBase db,string code)
        {
            // Returns the names in one lookup code group as code. These are the values a caller
            // would send back as pageQuery1's sx list.
            string sql = @"SELECT name AS code FROM b_looksub WHERE code=@code";
            return db.Query(sql, new { code=code}); ;
        }
        public DbArray Getstyledesgin(DbBase db,string ids)
        {
            // Loads the designs listed in ids with type and class names, skipping any already
            // ordered (plan_states 1). NULL plan_states counts as 0, so those rows are kept. The
            // ids value is spliced through ToInList, and the ids parameter passed below is not
            // referenced by the text.
            string sql = string.Format(@"SELECT a.*,
                                        c.s_name AS st_type,d.s_name AS st_dl,e.s_name AS st_xl 
                                        FROM dbo.b_style_desgin a
                                        LEFT JOIN (select id,name AS s_name 
                                        FROM b_looksub where 1=1
                                        and code=1007) c ON a.st_type_id=c.id
                                        LEFT JOIN (select id,name AS s_name 
                                        FROM b_looksub where 1=1
                                        and code=1003) d ON a.st_dl_id=d.id
                                        LEFT JOIN (select id,name AS s_name 
                                        FROM b_looksub where 1=1
                                        and code=1004) e ON a.st_xl_id=e.id
                                        WHERE a.id IN({0}) and ISNULL(a.plan_states,0)!='1';",ToInList(ids));
            return db.Query(sql,new {ids=ids });
        }

        public DbArray Getstyledesgin2(DbBase db, string ids)
        {
            // Same as Getstyledesgin but without the plan_states filter, so ordered designs are
            // included.
            string sql = string.Format(@"SELECT a.*,
                                        c.s_name AS st_type,d.s_name AS st_dl,e.s_name AS st_xl 
                                        FROM dbo.b_style_desgin a
                                        LEFT JOIN (select id,name AS s_name 
                                        FROM b_looksub where 1=1
                                        and code=1007) c ON a.st_type_id=c.id
                                        LEFT JOIN (select id,name AS s_name 
                                        FROM b_looksub where 1=1
                                        and code=1003) d ON a.st_dl_id=d.id
                                        LEFT JOIN (select id,name AS s_name 
                                        FROM b_looksub where 1=1
                                        and code=1004) e ON a.st_xl_id=e.id
                                        WHERE a.id IN({0});", ToInList(ids));
            return db.Query(sql, new { ids = ids });
        }
        public DbArray Getesgin(DbBase db, string ids)
        {
            // Returns raw design rows for the listed ids with no lookup joins.
            string sql = string.Format(@"SELECT * FROM dbo.b_style_desgin WHERE id IN({0});", ToInList(ids));
            return db.Query(sql, new { ids = ids });
        }
        public DbArray Getdesginstyle(DbBase db,string id)
        {
            // Finds b_style rows that share the styleid of design @id. The subquery must yield at
            // most one row, or SQL Server raises an error.
            string sql = string.Format(@"SELECT * FROM b_style WHERE styleid=(SELECT styleid FROM b_style_desgin WHERE id=@id);");
            return db.Query(sql, new { id = id });
        }
        //查找款式信息
        public DbArray Getdesginsub(DbBase db,string id)
        {
            // Returns every color and size line of design @id.
            string sql = string.Format(@"SELECT * FROM dbo.b_style_desginsub WHERE code=@id;");
            return db.Query(sql, new { id = id });
        }
        //对应生成款式
        public DbArray Getdesginsub2(DbBase db, string id,string style_id)
        {
            var sql = new StringBuilder();
            // Pairs each design line with the b_clothing SKU of style @style_id that has the same
            // color and size, carrying that style's prices. Lines with no matching SKU are dropped
            // by the inner join, so AddClothing must have run for the style first.
            sql.AppendLine(@"
SELECT a.nums,b.clothing_id,b.x_price,b.j_price,b.j_cost
FROM dbo.b_style_desginsub AS a
INNER JOIN (
    SELECT k1.id AS clothing_id,k1.color_id,k1.size_id,k2.x_price,k2.j_price,k2.j_cost
    FROM dbo.b_clothing AS k1
    INNER JOIN dbo.b_style AS k2 ON k1.style_id = k2.id
    WHERE k1.style_id = @style_id
) AS b ON b.color_id = a.color_id AND b.size_id = a.size_id
WHERE a.code = @id;");
            return db.Query(sql.ToString(), new { id = id,style_id=style_id});
        }
        public System.Data.DataTable GetSummany(DbBase db,string code)
        {
            // Totals quantity and quantity-weighted prices over a plan's lines. For example, two
            // lines with nums 2 and 3 and s_price 10 give znums 5 and spsums 50.
            return db.QueryTable(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_plansub where code=@code",new { code=code });
        }
        /// <summary>
        /// Recomputes the totals from u_plansub and copies them onto the u_plan row with the same
        /// code. Call it after adding or changing lines. The aggregate always returns exactly one
        /// row, so Rows[0] exists even when the plan has no lines.
        /// </summary>
        public void updatesummany(DbBase db,string code)
        {
            System.Data.DataTable dt = GetSummany(db, code);
            db.Update("u_plan", new
            {
                znums = dt.Rows[0]["znums"],
                spsums = dt.Rows[0]["spsums"],
                jcsums = dt.Rows[0]["jcsums"],
                xpsums = dt.Rows[0]["xpsums"],
                jpsums = dt.Rows[0]["jpsums"]
            }, new { code = code });
        }
        public void EditState(DbBase db,string mainid,string plan_states,string id,string text)
        {
            // Links design @id to plan @mainid and records its order status and text.
            db.Execute(@"UPDATE b_style_desgin SET plan_id=@mainid,plan_states=@plan_states,plan_text=@text where id=@id", new { mainid = mainid, plan_states = plan_states, text = text, id = id });
        }
        public void EditDataState(DbBase db,string ids)
        {
            // Clears plan_text for every listed design without touching plan_id or plan_states.
            db.Execute(string.Format(@"UPDATE b_style_desgin SET plan_text='' where id in({0})",ToInList(ids)));
        }

        /// <summary>
        /// Turns a comma list into SQL Unicode literals. Items are trimmed, empty ones are dropped,
        /// and an item already wrapped in single quotes is unwrapped and unescaped before being
        /// escaped again. For example, "a, 'b''c' ,,d" gives N'a',N'b''c',N'd'. A null or empty
        /// input returns an empty string.
        /// </summary>
        private static string ToInList(string list)
        {
            var items = (list ?? string.Empty).Split(',')
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .Select(s => s.Length >= 2 && s.StartsWith("'") && s.EndsWith("'") ? s.Substring(1, s.Length - 2).Replace("''", "'") : s)
                .Select(s => "N'" + s.Replace("'", "''") + "'");
            return string.Join(",", items.ToArray());
        }
        //判断单据是否存在
        public DbObject Checkbill(DbBase db,string code)
        {
            var sql = new StringBuilder();
            // Returns the plan whose bill number equals code, or whatever QueryItem yields when
            // none matches.
            sql.AppendLine(@"SELECT * FROM u_plan AS a WHERE a.bill=@code");
            return db.QueryItem(sql.ToString(), new { code = code });
        }
        public DbObject CheckDepotExists(DbBase db, string depotid)
        {
            var sql = new StringBuilder();
            sql.AppendLine("SELECT * FROM b_depot AS a WHERE a.depotid=@depotid");
            return db.QueryItem(sql.ToString(), new { depotid = depotid });
        }

        public void CheckBill(DbBase db,string id)
        {
            if (!db.ExistsSql(@"
SELECT TOP 1 1
FROM dbo.b_style_desgin AS a
INNER JOIN dbo.b_supplier AS b ON a.st_supid = b.supplierid
WHERE a.id = @id", new { id = id }))
            {
                throw new ResultException("供应商不存在！");
            }

            if (!db.ExistsSql(@"SELECT TOP 1 1
FROM dbo.b_style_desgin AS a
WHERE a.id = @id AND ISNULL(a.retailprice,0)>0", new { id = id }))
            {
                throw new ResultException("零售价不能为0！");
            }
        }
        //判断供应商是否存在
        public DbObject CheckSupplierExists(DbBase db,string code)
        {
            var sql = new StringBuilder();
            // Only suppliers whose states is greater than 0 are returned. NULL states counts as 0
            // and is excluded.
            sql.AppendLine(@"SELECT * FROM b_supplier AS a WHERE a.supplierid=@code and ISNULL(a.states,0) >0 ");
            return db.QueryItem(sql.ToString(), new { code = code });
        }

        public bool isExistsSupplierId(DbBase db, string supplierid)
        {
            StringBuilder sql = new StringBuilder();
            sql.AppendLine(@"
SELECT TOP 1 1 
FROM b_supplier AS a 
WHERE a.supplierid = @supplierid AND ISNULL(a.states,0) > 0 ");

            // Matches CheckSupplierExists's rule but returns only a boolean.
            return db.ExistsSql(sql.ToString(), new { supplierid = supplierid });
        }

        public bool isExistsSupplierMobile(DbBase db, string mobile)
        {
            var sql = new StringBuilder();
            sql.AppendLine(@"
SELECT TOP 1 1 
FROM b_supplier AS a 
WHERE (a.st_phone = @mobile OR a.st_tel = @mobile) AND ISNULL(a.states,0) > 0 ");

            // A phone number matches whether it is stored in st_phone or st_tel, among suppliers
            // with states above 0.
            return db.ExistsSql(sql.ToString(), new { mobile = mobile });
        }
        //添加
        public void add(DbBase db,object data)
        {
            // Inserts the plan header. Lines go in through Addsub, after which updatesummany
            // refreshes the header totals.
            db.Insert("u_plan", data);
        }
        public void Addstyle(DbBase db,object data)
        {
            db.Insert("u_planstyle", data);
        }
        public void Addsub(DbBase db, object data)
        {
            db.Insert("u_plansub", data);
        }
        //检查款号是否存在
        public DbObject CheckStyle(DbBase db,string code)
        {
            var sql = new StringBuilder();
            sql.AppendLine(@"SELECT * FROM b_style AS a WHERE a.styleid=@code");
            return db.QueryItem(sql.ToString(), new { code = code });
        }
        //检查品牌是否存在
        public DbObject CheckBrand(DbBase db,string brand_id)
        {
            // Checks the brand id only within lookup group '1000'.
            return db.QueryItem(@"SELECT * FROM b_looksub WHERE code = '1000' AND id=@brand_id",new { brand_id=brand_id});
        }
        //获取款式属性
        public DbObject GetStyleSx(DbBase db,string id)
        {
            // Reads a lookup row by id across all groups, so the caller must already know which
            // group the id belongs to.
            return db.QueryItem(@"SELECT * FROM b_looksub WHERE id=@id",new { id=id});
        }
        //获取供应商
        public DbObject GetSupplier(DbBase db, string id)
        {
            return db.QueryItem(@"SELECT * FROM dbo.b_supplier WHERE supplierid=@id", new { id=id});
        }
        public void AddStyle(DbBase db,object data)
        {
            // The style must be inserted before its colors and sizes, because AddClothing joins
            // b_stylesubc and b_stylesubs back to b_style.
            db.Insert("b_style", data);
        }

        public void AddStyleColor(DbBase db,object data)
        {
            db.Insert("b_stylesubc",data);
        }
        public void AddStyleSize(DbBase db,object data)
        {
            db.Insert("b_stylesubs", data);
        }

        public DbArray GetStyColor(DbBase db,string id)
        {
            // Returns the distinct colors used by design @id, the set a caller would insert as the
            // new style's colors.
            string sql = string.Format(@"SELECT a.id,a.colorid FROM dbo.b_color a
            INNER JOIN dbo.b_style_desginsub b ON a.id=b.color_id
            WHERE b.code=@id
            GROUP BY a.id,a.colorid;");
            return db.Query(sql, new { id = id }); ;
        }
        public DbArray GetStySize(DbBase db, string id)
        {
            // Returns the distinct size ids used by design @id.
            string sql = string.Format(@"SELECT a.id FROM dbo.b_size a
            INNER JOIN dbo.b_style_desginsub b ON a.id=b.size_id
            WHERE b.code=@id
            GROUP BY a.id;");
            return db.Query(sql, new { id = id }); ;
        }

        public void AddClothing(DbBase db,string id)
        {
            var sql = new StringBuilder();
            // clothingid is styleid, colorid and sizeid joined as text. For example, "S1", "01"
            // and "M" give "S101M". Matching is done on style, color and size ids, so rerunning
            // the method updates rows instead of duplicating them.
            sql.AppendLine(@"MERGE dbo.b_clothing AS aa
using
(
	SELECT LOWER(dbo.func_newid()) AS id,c.id AS style_id,
		a.color_id,b.size_id,
		c.j_cost,c.j_price,c.x_price,
		c.styleid+d.colorid+e.sizeid AS clothingid,
        c.styleid,d.colorid,e.sizeid,
        c.styleid+d.colorid+e.sizeid AS oldclothing
	FROM dbo.b_stylesubc a,dbo.b_stylesubs b,
		dbo.b_style c,dbo.b_color d,dbo.b_size e
	WHERE a.style_id=b.style_id 
		AND a.style_id=c.id 
        AND c.id=@id
		AND a.color_id=d.id AND b.size_id=e.id
		AND a.states<>0 AND b.states<>0
) AS bb ON aa.style_id=bb.style_id AND aa.color_id=bb.color_id AND aa.size_id=bb.size_id	
WHEN 
NOT MATCHED THEN INSERT(id,style_id,color_id,size_id,j_cost,j_price,x_price,pj_price,px_price,clothingid,styleid,colorid,sizeid,oldclothing,cr_date)
	VALUES(bb.id,bb.style_id,bb.color_id,bb.size_id,bb.j_cost,bb.j_price,bb.x_price,bb.j_price,bb.x_price,bb.clothingid,
        bb.styleid,bb.colorid,bb.sizeid,bb.oldclothing,getdate())
WHEN MATCHED THEN UPDATE 
SET aa.j_cost=bb.j_cost,
	aa.j_price=bb.j_price,
	aa.x_price=bb.x_price,
	aa.pj_price=bb.j_price,
	aa.px_price=bb.x_price,
	aa.clothingid=bb.clothingid,        
    aa.styleid=bb.styleid,
    aa.colorid=bb.colorid,
    aa.sizeid=bb.sizeid,
    aa.update_date = getdate();

--生成商家条码
--商家条码=款式编码+颜色+尺码组尺码别名
UPDATE a
SET a.oldclothing = case when isnull(c.size_help,'')='' then a.clothingid else a.styleid+a.colorid+ + RTRIM(LTRIM(c.size_help)) end,
    a.rptsize_id=c.rptsize_id
FROM dbo.b_clothing a,dbo.b_style b,dbo.b_sizegroups c
WHERE a.style_id = b.id AND b.rptsizegrp_id=c.code AND a.size_id = c.size_id		
    AND b.id=@id;
");

            // Both barcode merges only insert, keyed on tmid. An existing barcode row is never
            // changed, and an oldclothing equal to clothingid adds no second row. The oldclothing
            // merge depends on the UPDATE above having already filled that column.
            sql.AppendLine(@"MERGE dbo.b_clothingsub AS aa
USING
(
	SELECT a.id AS code,
		b.styleid+c.colorid+d.sizeid AS clothingid,
		b.styleid,c.colorid,d.sizeid
	FROM b_clothing a,dbo.b_style b,dbo.b_color c,dbo.b_size d
	WHERE a.style_id=b.id
		AND b.id = @id 
		AND a.color_id=c.id 
		AND a.size_id=d.id
	) AS bb  ON aa.tmid=bb.clothingid
WHEN NOT MATCHED
THEN INSERT(id,code,clothingid,styleid,colorid,sizeid,states,tmid)
VALUES(dbo.func_newid(),bb.code,bb.clothingid,bb.styleid,bb.colorid,bb.sizeid,0,bb.clothingid);

--生成oldclothing到条码表
MERGE dbo.b_clothingsub AS aa
USING
(
	SELECT a.id AS code,
		a.oldclothing AS clothingid,
		b.styleid,c.colorid,d.sizeid
	FROM b_clothing a,dbo.b_style b,dbo.b_color c,dbo.b_size d
	WHERE a.style_id=b.id
		AND b.id = @id 
		AND a.color_id=c.id 
		AND a.size_id=d.id
        AND isnull(oldclothing,'')<>''        
	) AS bb  ON aa.tmid=bb.clothingid
WHEN NOT MATCHED
THEN INSERT(id,code,clothingid,styleid,colorid,sizeid,states,tmid)
VALUES(dbo.func_newid(),bb.code,bb.clothingid,bb.styleid,bb.colorid,bb.sizeid,0,bb.clothingid);
");

            db.Execute(sql.ToString(), new { id = id });
        }

        public DbObject GetStyle(DbBase db,string styleid)
        {
            // Returns the b_style row with the given style code, the value AddClothing's
            // clothingid strings start with.
            return db.QueryItem(@"SELECT * FROM b_style where styleid=@styleid",new { styleid=styleid});
        }
        
    }
}
