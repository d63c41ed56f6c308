/*
 * Data access for customer records in h_customer and the related vip tables, with every method
 * running its SQL through the DbBase passed in. The two paging methods share one pattern: create a
 * SqlBuilderEntity, optionally add depot or customer permission sets, append a SELECT INTO
 * @@temptable with the chosen filters, execute it with named parameters and return the builder's
 * TableName. The temp table holds only row ids plus a page number or sequence number, so callers
 * read the full rows from it later. The other methods are single lookups, existence checks,
 * inserts and one MERGE, and they share no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Vip.DataAccess
{
    public class DACustomer
    {
        /// <summary>
        /// Returns a new list of the same column definitions on each call. Several entries share
        /// the same first number, for example 100004 for mobtel, discount and vip_code, and 100018
        /// for the four address columns.
        /// </summary>
        public List<CloudFieldEntity> GetQueryFields()
        {
            List<CloudFieldEntity> fileds = new List<CloudFieldEntity>();
            fileds.AddRange(new CloudFieldEntity[]{
                new CloudFieldEntity(100023, "code", "客户编号", 165, "明细"),
                new CloudFieldEntity(100005, "name", "客户名称", 100, "明细"),
                new CloudFieldEntity(100006, "s_type", "客户类型", 80, "明细"),
                new CloudFieldEntity(100004, "mobtel", "手机号码", 100, "明细"),
                new CloudFieldEntity(100001, "depotid", "店铺编号", 80, "明细"),
                new CloudFieldEntity(100002, "depot_name", "店铺名称", 100, "明细"),
                new CloudFieldEntity(100004, "discount", "客户折扣", 70, "明细"),
                new CloudFieldEntity(100012, "st_sex", "性别", 55, "明细"),
                new CloudFieldEntity(100015, "st_birthday", "生日", 80, "明细"),
                new CloudFieldEntity(100016, "st_weixin", "微信号", 80, "明细"),
                new CloudFieldEntity(100018, "st_province", "省份", 55, "明细"),
                new CloudFieldEntity(100018, "st_city", "城市", 55, "明细"),
                new CloudFieldEntity(100018, "st_district", "区", 55, "明细"),
                new CloudFieldEntity(100018, "st_address", "详细地址", 200, "明细"),
                new CloudFieldEntity(100003, "employe_name", "专属导购", 80, "明细"),
                new CloudFieldEntity(100003, "emp_depot_name", "专属门店", 120, "明细"),
                new CloudFieldEntity(100004, "vip_code", "会员流水号", 170, "明细"),
                new CloudFieldEntity(100024, "cr_name", "创建人", 100, "明细"),
                new CloudFieldEntity(100024, "cr_date", "创建时间", 130, "明细"),
                new CloudFieldEntity(100024, "comment", "备注", 250, "明细"),
            });
            return fileds;
        }


        // 分页获取数据表
        public string getDataTable(DbBase db, CloudParamEntity p)
        {
            SqlBuilderEntity sqlb = new SqlBuilderEntity(db, p);
            // A value of -9 skips both AddPowerDepot here and the #dpt clause further down. The
            // two checks must stay in step, because the later clause reads #dpt.
            int filter_depot = p.Get("filter_depot").AsInt32;
            //没选择门店默认 当前用户有权限的所有门店
            if (filter_depot != -9)
            {
                sqlb.AddPowerDepot(p);
            }
            //判断是否选择了客户类型
            if (p.CheckParameter("filter_custmer"))
            {
                sqlb.AddPowerCstmer(p);//过滤客户
            }
            // 仅查询ids, 这样查出的数据量比较小
            sqlb.AppendLine(
                string.Format(@"SELECT a.id,(ROW_NUMBER()OVER(ORDER BY a.code)-1) / {0} +1 AS pageindex
into @@temptable
FROM h_customer a
left join b_depot(nolock) b on a.depot_id = b.id
left join dbo.b_employe(NOLOCK) c ON a.employe_id = c.id
LEFT JOIN b_depot(NOLOCK) t1 ON c.depot_id = t1.id
where 1=1
", p.PageSize));
            // Conditions are appended after "where 1=1", so each one starts with " and". Page
            // numbers come from integer division. With PageSize 20, rows 1 to 20 give (0..19)/20+1
            // = 1 and row 21 gives 20/20+1 = 2.
            int filter_states = p.Get("filter_states").AsInt32;
            if (filter_states != -9)
            {
                sqlb.AppendLine(" and a.states = @filter_states");
            }
            if (filter_depot != -9)
            {
                sqlb.AppendLine(" and a.depot_id in(select id from #dpt)");
            }
            // Uses the same parameter check as the AddPowerCstmer call above, so #cstmer is
            // referenced only when that call ran.
            if (p.CheckParameter("filter_custmer"))
            {
                sqlb.AppendLine(" and a.id in(select id from #cstmer)");
            }
            string filter_search = p.Get("filter_search").Value;
            if (!String.IsNullOrWhiteSpace(filter_search))
            {
                // The search text stays a parameter and is wrapped in '%' inside SQL, giving a
                // substring match over customer columns, the customer's depot (b) and the employee
                // (c).
                sqlb.AppendLine(@" and (
        a.code like '%'+@filter_search+'%'
    or  a.name like '%'+@filter_search+'%'
    or  a.mobtel like '%'+@filter_search+'%'
    or a.comment like '%'+@filter_search+'%'
    or b.depotid like '%'+@filter_search+'%'
    or b.s_name like '%'+@filter_search+'%'
    or c.name like '%'+@filter_search+'%'
    )");
            }

            // Both parameters are always passed, even when their clauses were not appended.
            sqlb.Execute(new
            {
                filter_states = filter_states,
                filter_search = filter_search,
            });
            // Name of the temp table holding id and pageindex for every matching customer.
            return sqlb.TableName;
        }

        /// <summary> 获取普通会员 </summary>
        public DbObject GetVipType(DbBase db)
        {
            return db.QueryItem("SELECT * FROM dbo.vip_type WHERE param_default = 1");
        }
        /// <summary> 手机号码是否已使用 </summary>
        public bool existsMobtel(DbBase db, object where)
        {
            // The id <> @id term leaves out the row being checked, so a customer keeping their own
            // number is not a duplicate. The where object must carry mobtel and id.
            const string sql = "SELECT TOP 1 * FROM h_customer WHERE mobtel = @mobtel AND id <> @id";
            return db.ExistsSql(sql, where);
        }
        /// <summary> 用户姓名是否已存在 </summary>
        public bool existsName(DbBase db, object where)
        {
            const string sql = @"SELECT TOP 1 * FROM h_customer where name = @name and id <> @id";
            return db.ExistsSql(sql, where);
        }

        /// <summary> 添加会员 </summary>
        public void addItem(DbBase db, object item)
        {
            db.Insert("h_customer", item);
        }
        /// <summary> 获取DS会员信息，兼容老会员资料 </summary>
        public DbObject GetVipUser(DbBase db, string mobtel)
        {
            // Matches the same value against vipcode or mobtel. If different rows match, TOP 1
            // without ORDER BY returns any one of them.
            return db.QueryItem("select top 1 * from vip_user where vipcode=@mobtel OR mobtel=@mobtel", new
            {
                mobtel = mobtel,
            });
        }
        /// <summary> 检查是否已存在DS会员卡 </summary>
        public bool GetVipCard(DbBase db, string mobtel)
        {
            // Compares the card code column with the mobile number.
            return db.ExistsSql("select 1 from vip_cardvip where code=@mobtel", new
            {
                mobtel = mobtel,
            });
        }
        /// <summary> 添加会员卡资料 </summary>
        public void AddCard(DbBase db, object data)
        {
            db.Insert("vip_cardvip", data);
        }
        /// <summary> 添加会员资料 </summary>
        public void AddUser(DbBase db, object data)
        {
            db.Insert("vip_user", data);
        }

        //分页获取会员资料报表
        public string getReportTable(DbBase db, CloudParamEntity p)
        {
            // The optional filters here are chosen by CheckParameter on filter_depot and
            // filter_cstmer, not by the -9 test and the filter_custmer name used in getDataTable.
            SqlBuilderEntity sqlb = new SqlBuilderEntity(db, p);
            if (p.CheckParameter("filter_depot")) //有选择门店
            {
                sqlb.AddPowerDepot(p);
            }
            if (p.CheckParameter("filter_cstmer"))
            {
                sqlb.AddPowerCstmer(p);//过滤客户
            }

            // Only rows with sure > 0 are kept, numbered 1 upward from the newest set_date.
            sqlb.AppendLine(@"SELECT a.id,ROW_NUMBER()OVER(ORDER BY a.set_date DESC ) AS system_xuhao
INTO @@temptable
FROM dbo.h_balance_customer a
LEFT JOIN u_order b ON a.order_id = b.id 
LEFT JOIN dbo.b_depot c ON a.depot_id = c.id
LEFT JOIN dbo.b_employe d ON a.employe_id = d.id
LEFT JOIN dbo.h_customer(nolock) e ON a.customer_id = e.id
WHERE a.sure>0");

            // A value of 0 filters on set_date and any other value filters on sure_date. BETWEEN
            // includes both bounds.
            if (p.Get("filter_date_type").AsInt32 == 0)
            {
                sqlb.AppendLine(" and a.set_date between @begdate and @enddate");
            }
            else
            {
                sqlb.AppendLine(" and a.sure_date between @begdate and @enddate");
            }
            if (p.CheckParameter("filter_depot")) //有选择门店
            {
                sqlb.AppendLine(" and a.depot_id in(select id from #dpt)");
            }
            if (p.CheckParameter("filter_cstmer"))
            {
                sqlb.AppendLine(" and a.customer_id in(select id from #cstmer)");
            }

            string filter_search = p.Get("filter_search").AsString;
            if (!String.IsNullOrWhiteSpace(filter_search))
            {
                // With a box type given, the search is only an exact boxid match. boxid is cast to
                // text, so 1234 matches "1234" but not "123".
                if (p.CheckParameter("filter_box_type"))//如果查询单据类型不等于0，则为指定单据类型
                {
                    sqlb.AppendLine(@" and cast(a.boxid as varchar(100))=@filter_search");
                }
                else
                {
                    sqlb.AppendLine(@" and (
    cast(a.boxid as varchar(100))=@filter_search
    or d.name like '%'+@filter_search+'%'
    or c.depotid like '%'+@filter_search+'%'
    or c.s_name like '%'+@filter_search+'%'
    or e.mobtel like '%'+@filter_search+'%'
    or e.name like '%'+@filter_search+'%'
)");
                }
            }

            // begdate and enddate are always bound, because one of the two date clauses is always
            // appended.
            sqlb.Execute(new
            {
                begdate = p.Get("filter_begdate").Value,
                enddate = p.Get("filter_enddate").Value,
                filter_search = filter_search,
            });
            // Name of the temp table holding id and system_xuhao for each matching balance row.
            return sqlb.TableName;
        }
    
        /// <summary> 手机号码在同一商户内是否已使用 </summary>
        public bool existsMerchantMobtel(DbBase db, object where)
        {
            // ISNULL maps NULL and empty merchant to the same value, so a customer with NULL
            // s_merchant counts as the same merchant as a request with ''.
            const string sql = "SELECT TOP 1 * FROM h_customer WHERE mobtel = @mobtel AND id <> @id AND ISNULL(s_merchant,'') = ISNULL(@s_merchant,'')";
            return db.ExistsSql(sql, where);
        }
        /// <summary> 客户名称在同一商户内是否已存在 </summary>
        public bool existsMerchantName(DbBase db, object where)
        {
            // Same rule as the mobile check above, applied to name. The where object must carry
            // name, id and s_merchant.
            const string sql = "SELECT TOP 1 * FROM h_customer WHERE name = @name AND id <> @id AND ISNULL(s_merchant,'') = ISNULL(@s_merchant,'')";
            return db.ExistsSql(sql, where);
        }
        /// <summary> 批发客户使用的品牌（selection = 1 为已选） </summary>
        public DbArray DAGetCustomerBrand(DbBase db, CloudParamEntity p)
        {
            // Lists every brand row stored for the customer whose id is passed in p, along with
            // its selection flag.
            return db.Query(@"SELECT a.brand_id,a.selection FROM h_customer_brand a WHERE a.customer_id = @id", new { id = p.Get("id").Value });
        }
        /// <summary> 选中的批发客户（客户权限表中的客户） </summary>
        public DbArray DAGetCustomerCount(DbBase db, CloudParamEntity p, string power_cstmer)
        {
            // power_cstmer is placed directly into the SQL as a table source and must name a table
            // with an id column. The result is the count of customers whose id appears in it.
            return db.Query(@"SELECT COUNT(1) AS counts FROM h_customer a WHERE EXISTS(SELECT 1 FROM " + power_cstmer + " t WHERE t.id = a.id)");
        }
        /// <summary> 批量设置批发客户使用的品牌 </summary>
        public void SetCustomerBrand(DbBase db, CloudParamEntity p, string customerIds, string selection)
        {
            // STRING_SPLIT turns the comma list into one source row per customer, all paired with
            // one brand. For example, "3,7" with brand 5 gives (3,5) and (7,5). Missing pairs are
            // inserted and existing pairs get their selection overwritten, so repeating the call
            // does not create duplicate rows.
            db.Execute(@"MERGE INTO h_customer_brand AS a
USING (SELECT c.value AS customer_id, @brand_id AS brand_id FROM STRING_SPLIT(@ids, ',') c) AS b
    ON a.customer_id = b.customer_id AND a.brand_id = b.brand_id
WHEN NOT MATCHED THEN INSERT(customer_id,brand_id,selection) VALUES(b.customer_id,b.brand_id,@selection)
WHEN MATCHED THEN UPDATE SET a.selection = @selection;", new { ids = customerIds, brand_id = p.Get("brand_id").Value, selection = selection });
        }
}
}
