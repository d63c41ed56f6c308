/*
 * Reads and writes member records for a retail membership system through the shared DbBase helper,
 * over the tables vip_user, vip_cardvip, vip_type, vip_account, the ticket tables and b_depot.
 * Most methods run one parameterized SQL statement and return its row, rows, page or existence
 * flag. Card binding is a sequence: GetVipCarduse or GetVipCardId find a card whose states is 0,
 * then bindVipCard or EditStates set it to 1, after which those two lookups no longer find it. The
 * query builders append optional filters taken from a CloudParamEntity, and getQueryTable writes
 * matching member ids into a temporary table whose name can later be passed back to query as
 * filter_temptable.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using System;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;

namespace BRARINO.Vip.DataAccess
{
    /// <summary>
    /// Holds no fields, so every method works only on the connection and arguments it is given and
    /// the caller owns any transaction around a sequence of calls.
    /// </summary>
    public class DAVipUser
    {
        #region 会员方面的所有方法

        /// <summary>
        /// 验证会员是否存在
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="mobtel">手机号码</param>
        /// <param name="vipcode">会员号</param>
        /// <returns>返回true表示单据已经存在,返回false表示单据不存在</returns>
        public bool GetVipUser(DbBase db, string mobtel, string vipcode) 
        {
            // Returns true when either value matches a member, so one call checks both the member
            // code and the mobile number for duplicates; a match on only one of them is enough.
            return db.ExistsSql("select 1 from vip_user where vipcode=@vipcode or mobtel=@mobtel", new { vipcode = vipcode, mobtel = mobtel });
        }
        /// <summary>
        /// 验证查询是否已经使用此会员卡
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="mobtel">手机号码或者会员编码</param>
        /// <returns>返回true表示单据已经存在,返回false表示单据不存在</returns>
        public bool GetVipCard(DbBase db, string mobtel)
        {
            // Matches the card code in any state, bound or not, unlike GetVipCarduse below, which
            // also needs states = 0.
            return db.ExistsSql("select 1 from vip_cardvip where code=@mobtel", new { mobtel = mobtel });
        }
        /// <summary>
        /// 验证查询是否已经使用此会员卡
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="vipcode">手机号码或者会员编码</param>
        /// <returns>返回true表示单据已经存在,返回false表示单据不存在</returns>
        public bool GetVipCarduse(DbBase db, string vipcode)
        {
            // States 0 is the unbound state here, because bindVipCard and EditStates are the steps
            // that set it to 1; a card that has already been bound makes this return false.
            return db.ExistsSql("select 1 from vip_cardvip where code=@vipcode and states=0", new { vipcode = vipcode });
        }
        /// <summary>
        /// 插入VIP卡信息
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="data">对象</param>
        public void addcard(DbBase db, object data)
        {
            // The column set comes from the properties of data, so the caller decides which
            // vip_cardvip columns are filled, including states.
            db.Insert("vip_cardvip", data);
        }
        /// <summary>
        /// 返回vip_cardvip表的ID
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="code">会员码</param>
        /// <returns>会员卡的ID</returns>
        public string GetVipCardId(DbBase db, string code)
        {
            // Only an unbound card (states = 0) is found, so the id returned here is the one
            // bindVipCard expects; a card that was already bound yields no row.
            string sql = @"select id from vip_cardvip where code=@code and states = 0";
            // GetString is read straight off the QueryItem result, so this relies on whatever
            // QueryItem returns when no row matches.
            return db.QueryItem(sql, new { code = code }).GetString("id");

        }
        /// <summary>
        /// 插入会员信息
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="data">对象</param>
        public void adduser(DbBase db, object data)
        {
            // Column values come from the properties of data; the uniqueness checks in GetVipUser,
            // CheckVipInfo and CheckVipCode are separate calls and are not made here.
            db.Insert("vip_user", data);
        }
        /// <summary>
        /// 返回vip_type里面的信息
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="viptype_id">会员信息类别ID</param>
        /// <returns>会员类别信息</returns>
        public DbObject GetVipType(DbBase db, string viptype_id)
        {
            // Returns the full vip_type row, so callers can read any type setting from it by
            // column name.
            string sql = @"select * from vip_type where id=@viptype_id";
            return db.QueryItem(sql, new { viptype_id = viptype_id });
        }
        /// <summary>
        /// 返回vip_user里面的ID
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="vipcode">会员码</param>
        /// <returns>会员档案的ID</returns>
        public string GetVipUserId(DbBase db, string vipcode)
        {
            // The single argument is compared with both vipcode and mobtel, so a member can be
            // located by either value.
            string sql = @"select id from vip_user where vipcode=@vipcode or mobtel=@vipcode";
            // If a card code equals one member's vipcode and another member's mobtel, both rows
            // match and the one QueryItem returns decides the id.
            return db.QueryItem(sql, new { vipcode = vipcode }).GetString("id");
        }

        /// <summary>
        /// 读取账户信息信息
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="vipuser_id">会员ID</param>
        /// <returns>账户信息</returns>
        public DbObject getvip_account(DbBase db, string vipuser_id)
        {
            // Keyed on the member id, not on the account id, because vip_account holds one row per
            // member through vipuser_id.
            string sql = @"select * from vip_account a where vipuser_id=@vipuser_id";
            return db.QueryItem(sql, new { vipuser_id = vipuser_id });
        }
        /// <summary>
        /// 查询是否已经存在此VIP会员
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="vipcode">VIP会员码</param>
        /// <returns>VIP会员单据</returns>
        public DbObject GetVipUserByWhere(DbBase db, string vipcode)
        {
            StringBuilder sbSql = new StringBuilder();
            // Same match rule as GetVipUserId but returns the whole row through db.Single.
            sbSql.AppendLine("SELECT * FROM dbo.vip_user a WHERE a.vipcode=@vipcode OR a.mobtel=@vipcode");
            return db.Single(sbSql.ToString(), new { vipcode = vipcode });
        }
        /// <summary>
        /// 绑定VIP会员卡
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="vipuser_id">会员档案ID</param>
        /// <param name="vipcard_id">会员卡的ID</param>
        /// <param name="p">登录信息</param>
        public void bindVipCard(DbBase db, string vipuser_id, string vipcard_id, CloudParamEntity p)
        {
            StringBuilder sb = new StringBuilder();
            // Marks the card as bound (states 1), links it to the member and records who did it
            // and when; after this, GetVipCardId and GetVipCarduse no longer find the card.
            sb.AppendLine("update vip_cardvip set states=1,vipuser_id=@vipuser_id,up_date=getdate(),up_name=@username where id = @vipcard_id");
            // Copies the viptype_id of the card that vip_user.vipcard_id points to onto the member
            // row, so the member's type follows the card type.
            sb.AppendLine(@"update a SET a.viptype_id =b.viptype_id 
FROM vip_user a,dbo.vip_cardvip b WHERE a.vipcard_id = b.id
AND a.id = @vipuser_id;");
            // Both statements go in one batch and share the same parameter object, so @vipuser_id
            // is bound once for both.
            db.Execute(sb.ToString(), new { vipuser_id = vipuser_id, vipcard_id = vipcard_id, username = p.UserName });
        }
        /// <summary>
        /// 激活会员
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="id">会员卡的ID</param>
        public void EditStates(DbBase db, string id)
        {
            // Activates the card and every member whose vipcard_id is that card, in one batch; id
            // here is the card id, not the member id.
            db.Execute(@"update vip_cardvip set states=1 where id=@id 
                         update vip_user set states=1 where vipcard_id=@id", new { id = id });
        }
        /// <summary>
        /// 编辑会员信息
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="archive">会员信息对象</param>
        /// <param name="id">会员ID</param>
        /// <returns>无</returns>
        public void edituser(DbBase db, object archive, string id)
        {
            // Updates only the row whose id matches, with columns taken from the properties of
            // archive.
            db.Update("vip_user", archive, new { id = id });
        }
        /// <summary>
        /// 读取店铺信息信息
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="id">会员ID</param>
        /// <returns>店铺信息</returns>
        public DbObject getdepot(DbBase db, string id)
        {
            // The id is a member id; the inner join means a member with no matching depot returns
            // no row.
            return db.QueryItem(@"SELECT a.id,a.comment,a.s_name FROM dbo.b_depot a
INNER JOIN vip_user b ON a.id=b.depot_id
WHERE b.id=@id", new { id = id });
        }
        /// <summary>
        /// 删除会员信息
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="id">会员ID</param>
        /// <returns>无</returns>
        public void del(DbBase db, string id)
        {
            // Removes only the vip_user row with this id.
            db.Delete("vip_user", new { id = id });
        }
        /// <summary>
        /// 返回查询会员方案表
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="pt">分页对象</param>
        /// <param name="p">登录信息</param>
        /// <returns>返回一个DbPageTable对象</returns>
        public DbPageTable query(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            // Builds the member list for paging: a fixed select with many left joins, then filters
            // chosen from the parameters in p, all appended after WHERE 1=1 so every filter can
            // start with " and".
            StringBuilder sb = new StringBuilder();

            // Type name comes from the card's type (b.viptype_id), while PageQuery below takes it
            // from a.viptype_id. In the birthday column a month or day of 0 becomes NULL, and
            // concatenating NULL makes the whole value NULL; month 3 and day 15 give "3-15", month
            // 0 gives NULL.
            sb.AppendLine(@"SELECT 
    a.id,a.states,a.code,d.depotid,d.s_name AS depot_name,e.name AS employe_name,a.mobtel,a.name,
    c.code+' '+c.name AS viptype_name,a.vipcode,
    --f1.sssums account_sums, --弃用 ，取结算金额
    f1.spsums account_sums,
    f1.centum account_centum,
	f1.balance account_amount,f1.waysums account_money,
    a.st_sex,f.vipcode AS expvip_code,a.st_profession,
    a.st_birthday,
    CONVERT(VARCHAR(2),case when a.st_birth_month=0 then null else a.st_birth_month end)+'-'+CONVERT(VARCHAR(2),case when a.st_birth_day=0 then null else a.st_birth_day end) AS birthday,
    a.st_weixin,a.st_lx_qq,a.st_address,a.fbuyid,a.fbuysums,a.fbuydate,a.st_tzname,a.comment,
    a.cr_date,a.lastbuydate,
    a.baby_name1, --宝宝姓名1
    a.baby_sex1, --性别1
    a.baby_birth1, --宝宝生日1
    a.baby_name2, --宝宝姓名2
    a.baby_sex2, --性别2
    a.baby_birth2 AS baby_birth2 --宝宝生日2
    ,a.st_province,a.st_city,a.st_district,
    isnull(a.st_usertype,'-') as st_usertype,
	t2.depotid +' '+t2.s_name AS emp_depot_name,
    a.sms_phone,isnull(a.by_birth_lunar,0) as by_birth_lunar
FROM dbo.vip_user a
LEFT JOIN dbo.vip_cardvip(nolock) b ON a.vipcard_id=b.id
LEFT JOIN dbo.vip_type c ON b.viptype_id=c.id
LEFT JOIN dbo.b_depot(nolock) d ON a.depot_id=d.id
LEFT JOIN dbo.b_employe(nolock) e ON a.employe_id=e.id
LEFT JOIN vip_user(nolock) f ON a.expvip_id >0 and a.expvip_id=f.id 
LEFT JOIN dbo.vip_account(nolock) f1 ON a.id=f1.vipuser_id
LEFT JOIN dbo.b_depot(NOLOCK) t2 ON e.depot_id = t2.id
WHERE 1=1");

            // CheckParameter decides whether a filter applies; its value is bound later as a
            // parameter, not pasted into the SQL.
            if (p.CheckParameter("filter_states"))
            {
                sb.AppendLine(" and a.states=@filter_states");
            }

            if (p.CheckParameter("filter_viptype"))
            {
                sb.AppendLine(" and b.viptype_id=@filter_viptype");
            }
            // A U3 user sees only members of their own depot, bound from p.Depot_Id; every other
            // user type gets a depot EXISTS condition built by p.GetDepot on a.depot_id instead.
            if (p.UserType == EnumUserType.U3)
            {
                sb.AppendLine(" and a.depot_id = @filter_user_depot");
            }
            else
            {
                if(p.CheckParameter("filter_depot"))
                {
                    // GetDepot returns SQL text that is pasted in, with argument 1 when
                    // filter_depot was supplied and 0 when it was not.
                    sb.AppendFormat(" and exists({0})",p.GetDepot(1,"a.depot_id"));
                }
                else
                {
                    sb.AppendFormat(" and exists({0})", p.GetDepot(0, "a.depot_id"));
                }
            
            }
            // Restricts the list to ids stored in a temporary table, such as the one getQueryTable
            // returns.
            if (p.CheckParameter("filter_temptable"))
            {
                // The table name is concatenated into the SQL, so CheckTableName rejects any name
                // with characters other than word characters, #, dot and square brackets before it
                // is used.
                sb.AppendLine(" and a.id in(select t1.id from " + CheckTableName(p.Get("filter_temptable").Value) + " t1)");
            }
            // For U2 users the member's depot must have the parent id of the logged-in user; this
            // is added on top of the depot condition above.
            if(p.UserType==EnumUserType.U2)
            {
                sb.AppendLine(" and d.parentid = @filter_parent");
            }
            
            
            if (p.CheckParameter("filter_search"))
            {
                // An empty search string adds no condition, so it lists everything rather than
                // matching '%%'.
                if (p.Get("filter_search").Value != "")
                {
                    // Substring match on code, vipcode, mobtel, name and sms_phone; isnull keeps
                    // members with no sms_phone comparable instead of dropping them from that
                    // branch.
                    sb.AppendLine(@" and 
(
a.code like '%'+@filter_search+'%' 
or a.vipcode like '%'+@filter_search+'%' 
or a.mobtel like '%'+@filter_search+'%'
or a.name like '%'+@filter_search+'%'
or isnull(a.sms_phone,'') like '%'+@filter_search+'%'
)");
                }
            }

            pt.Sql = sb.ToString();
            // Both columns named here are in the select list above (d.depotid and a.vipcode).
            pt.PrimaryKey = "depotid,vipcode";
            // Every parameter is supplied whether or not its filter was appended, so the SQL text
            // alone decides which are used.
            return db.PageQuery(pt, new
            {
                filter_user_depot=p.Depot_Id,
                filter_viptype = p.Get("filter_viptype").Value,
                filter_states = p.Get("filter_states").Value,
                filter_search = p.Get("filter_search").Value,
                filter_parent = p.Parent_Id
            });
        }
        /// <summary>
        /// 会员基本资料及方案信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="vipcode"></param>
        /// <returns></returns>
        public DbObject getVipBaseInfo(DbBase db, string vipcode)
        {
            // The input is tried as the member id, vipcode, mobtel or code, so one text box can
            // take any of the four.
            string sql = @"SELECT a.*,
	b.states AS cardvip_states,b.viptype_id,
    c.code+'-'+c.name AS viptype_name,c.param_way_scale,
	d.spsums,d.sssums,d.centum,d.balance,d.waysums,
    e.name AS employe_name,t2.vipcode as expvip_code,
    a.states as vipuser_states
FROM vip_user a
LEFT JOIN vip_cardvip b ON a.vipcard_id=b.id
LEFT JOIN vip_type c ON b.viptype_id=c.id
LEFT JOIN vip_account d ON d.vipuser_id=a.id
LEFT JOIN dbo.b_employe e ON a.employe_id=e.id
left join vip_user t2 on a.expvip_id > 0 and a.expvip_id = t2.id
WHERE (cast(a.id as varchar(50)) = @vipcode or a.vipcode =@vipcode OR a.mobtel =@vipcode or a.code = @vipcode)    
";
            // Several members can match when one's code equals another's mobile number; QueryItem
            // then decides which single row comes back.
            return db.QueryItem(sql, new { vipcode = vipcode });

        }
        /// <summary>
        /// 会员基本资料及方案信息
        /// </summary>
        public DbObject getVipBaseInfodpt(DbBase db, string vipcode,CloudParamEntity p)
        {
            // Takes the prefix branch only for input of at least 11 characters and only when
            // vip_search_11 is set; a null vipcode throws here at Length.
            if (vipcode.Length >= 11 && p.CheckParameter("vip_search_11"))
            {
            // The prefix branch matches vipcode and mobtel with LIKE value+'%', so "12345678901"
            // also finds "123456789012". The inner join on func_get_depot_viptype keeps only
            // members whose type that function returns for the current depot. The birthday column
            // turns style 126 text such as "2000-03-15" into "03月15日".
            string sqldpt  = @"SELECT a.id,a.vipcode,a.mobtel,a.name,b.viptype_id,
    c.code+'-'+c.name AS viptype_name,
	c.param_way_scale,a.code,d.spsums,d.sssums,d.centum,d.balance,d.waysums,
    a.image_url,b.states,a.image_url,
    REPLACE(RIGHT(CONVERT(CHAR(10),a.st_birthday,126),5),'-','月')+'日' as vip_st_birthday,
    a.password,c.p1023,t2.vipcode as expvip_code,
    a.states as vipuser_states,
	t3.id AS reg_depot_id,t3.s_name AS reg_depot_name
FROM vip_user a(nolock)
LEFT JOIN vip_cardvip b(nolock) ON a.vipcard_id=b.id
LEFT JOIN vip_type c(nolock) ON b.viptype_id=c.id
LEFT JOIN vip_account d(nolock) ON d.vipuser_id=a.id
left join vip_user t2(nolock) on a.expvip_id > 0 and a.expvip_id = t2.id
LEFT JOIN dbo.b_depot t3(NOLOCK) ON a.depot_id = t3.id
INNER JOIN dbo.func_get_depot_viptype(@depot_id) AS s1 ON a.viptype_id = s1.viptype_id
WHERE (cast(a.id as varchar(50)) = @vipcode or a.vipcode like @vipcode+'%' OR a.mobtel like @vipcode+'%' or a.code = @vipcode)    
";
            // Query returns every match, so the count can be checked before choosing a row.
            DbArray dgdpt = db.Query(sqldpt, new { vipcode = vipcode ,depot_id=p.Depot_Id});

            // More than one match is ambiguous and no match is nothing found; both return an empty
            // DbObject so the caller sees no member rather than a guessed one.
            if (dgdpt.Count > 1)
            {
                return new DbObject();
            }
            else if (dgdpt.Count == 0)
            {
                return new DbObject();
            }
            else if(dgdpt.Count == 1)
                {
                  // Exactly one match is the only case that returns a member from the prefix
                  // branch.
                  return dgdpt[0];
                }
            }
            //查询会员
            string sql = @"SELECT a.id,a.vipcode,a.mobtel,a.name,b.viptype_id,
    c.code+'-'+c.name AS viptype_name,
	c.param_way_scale,a.code,d.spsums,d.sssums,d.centum,d.balance,d.waysums,
    a.image_url,b.states,a.image_url,
    REPLACE(RIGHT(CONVERT(CHAR(10),a.st_birthday,126),5),'-','月')+'日' as vip_st_birthday,
    a.password,c.p1023,t2.vipcode as expvip_code,
    a.states as vipuser_states,
	t3.id AS reg_depot_id,t3.s_name AS reg_depot_name
FROM vip_user a(nolock)
LEFT JOIN vip_cardvip b(nolock) ON a.vipcard_id=b.id
LEFT JOIN vip_type c(nolock) ON b.viptype_id=c.id
LEFT JOIN vip_account d(nolock) ON d.vipuser_id=a.id
left join vip_user t2(nolock) on a.expvip_id > 0 and a.expvip_id = t2.id
LEFT JOIN dbo.b_depot t3(NOLOCK) ON a.depot_id = t3.id
INNER JOIN dbo.func_get_depot_viptype(@depot_id) AS s1 ON a.viptype_id = s1.viptype_id
WHERE (cast(a.id as varchar(50)) = @vipcode or a.vipcode =@vipcode OR a.mobtel =@vipcode or a.code = @vipcode)    
";
            // Here QueryItem picks the row, so several exact matches are not rejected the way the
            // prefix branch rejects them.
            return db.QueryItem(sql, new { vipcode = vipcode, depot_id = p.Depot_Id });

        }
        /// <summary>
        /// 获取会员账户信息
        /// </summary>
        public DbObject getAccount(DbBase db, string id)
        {
            // Uses inner joins across member, card, type and account, so a member missing any one
            // of those rows returns nothing.
            string sql = @"SELECT a.id,a.vipcode,a.name,c.code+'-'+c.name AS viptype_name,d.centum,d.balance,d.waysums,
	c.param_way_scale
FROM dbo.vip_user a,dbo.vip_cardvip b,dbo.vip_type c,dbo.vip_account d
WHERE a.id = @id AND a.vipcard_id = b.id
	AND b.viptype_id=c.id
	AND a.id = d.vipuser_id";
            return db.QueryItem(sql, new { id = id });
        }
        /// <summary>
        /// 查询实体
        /// </summary>
        public DbObject getItem(DbBase db, string id)
        {
            // Full member row by id; getvipuserPass reads the password from it.
            return db.QueryItem(@"select * from vip_user where id = @id",new { id =id});
        }
        /// <summary>
        /// 检查手机号码是否重复
        /// </summary>
        public void CheckVipInfo(DbBase db, DbObject obj)
        {
            // Excludes the record's own id, so saving a member with an unchanged mobile number
            // does not trip the check; any other member with the same number throws.
            if (db.ExistsSql(@"select top 1 1 from vip_user where mobtel = @mobtel and id<>@id", new { mobtel = obj.GetString("mobtel"), id = obj.GetValue("id") }))
            {
                throw new ResultException("手机号码已经存在，不允许此操作！");
            }
        }
        /// <summary>
        /// 获取查询条件
        /// </summary>
        public string getQueryTable(DbBase db, CloudParamEntity p)
        {
            // SqlBuilderEntity takes the @@temptable placeholder in the select and writes the
            // matching ids into a table whose name comes back from TableName.
            SqlBuilderEntity sbsql = new SqlBuilderEntity(db,p);
            // The result has a single id column, the shape that the filter_temptable condition in
            // query reads as t1.id.
            sbsql.AppendLine(@"select a.id into @@temptable from vip_user(nolock) a
left join vip_account(nolock) b on a.id = b.vipuser_id
left join b_depot(nolock) c on a.depot_id = c.id
where 1=1");
            if (p.UserType == EnumUserType.U2)
            {
                sbsql.AppendLine(" and c.parentid = @filter_parent");
            }
            if (p.CheckParameter("filter_retail_date"))
            {
                // Keeps members with at least one confirmed retail sale (sure > 0) whose sure_date
                // falls in the range.
                sbsql.AppendLine(@" and exists(select 1 from u_retail(nolock) t1 where t1.sure > 0 and t1.vipuser_id = a.id
        and t1.sure_date between @filter_retail_begdate and @filter_retail_enddate)");
            }
            if (p.CheckParameter("filter_reg_date"))
            {
                sbsql.AppendLine(" and a.cr_date between @filter_reg_begdate and @filter_reg_enddate");
            }
            if (p.CheckParameter("filter_birth_date"))
            {
                // Compares only month and day as "MM-DD" text from style 126, so the year of birth
                // is ignored; a range from "03-01" to "03-31" finds every March birthday.
                sbsql.AppendLine(@" and right(convert(char(10),a.st_birthday,126),5) between
        right(convert(char(10),@filter_birth_begdate,126),5) and right(convert(char(10),@filter_birth_enddate,126),5)");
            }
            if (p.CheckParameter("filter_centum"))
            {
                // Uses the points (centum) of the vip_account row joined as b.
                sbsql.AppendLine(" and b.centum between @filter_centum_beg and @filter_centum_end");
            }
            if (p.CheckParameter("filter_viptype"))
            {
                sbsql.AppendLine(" and a.viptype_id = @filter_viptype_value ");
            }
            // Needs both bounds; a member with no lastbuydate counts from a fixed early date, so
            // such members fall in large day ranges.
            if (p.CheckParameter("filter_beg_retail_day") && p.CheckParameter("filter_end_retail_day"))
            {
                sbsql.AppendLine(" and DATEDIFF(dd,ISNULL(a.lastbuydate,'2000-01-11'),GETDATE()) between @filter_beg_retail_day and @filter_end_retail_day");
            }
            if (p.CheckParameter("filter_depot"))
            {
                // Same depot EXISTS as query, but added only when filter_depot is supplied.
                sbsql.AppendLine(string.Format(" and exists({0})", p.GetDepot(1, "a.depot_id")));
            }
            if (p.CheckParameter("filter_vipcode"))
            {
                // Exact match on either vipcode or mobtel.
                sbsql.AppendLine(" and (a.vipcode=@filter_vipcode or a.mobtel=@filter_vipcode)");
            }
            if (p.CheckParameter("filter_temptable"))
            {
                // A previous result table can narrow this one, again passing its name through
                // CheckTableName first.
                sbsql.AppendLine(" and a.id in(select t1.id from " + CheckTableName(p.Get("filter_temptable").Value) + " t1)");
            }

            // Execute runs the statement with all filter values bound, whether or not their
            // conditions were added.
            sbsql.Execute(new
            {
                filter_retail_begdate = p.Get("filter_retail_begdate").Value,
                filter_retail_enddate = p.Get("filter_retail_enddate").Value,
                filter_reg_begdate = p.Get("filter_reg_begdate").Value,
                filter_reg_enddate = p.Get("filter_reg_enddate").Value,
                filter_birth_begdate = p.Get("filter_birth_begdate").Value,
                filter_birth_enddate = p.Get("filter_birth_enddate").Value,
                filter_centum_beg = p.Get("filter_centum_beg").Value,
                filter_centum_end = p.Get("filter_centum_end").Value,
                filter_viptype_value = p.Get("filter_viptype_value").Value,
                filter_vipcode = p.Get("filter_vipcode").Value,
                filter_beg_retail_day = p.Get("filter_beg_retail_day").Value,
                filter_end_retail_day = p.Get("filter_end_retail_day").Value,
                filter_parent = p.Parent_Id
            });
            // Returns the temporary table name for later use as filter_temptable.
            return sbsql.TableName;
        }
        /// <summary>
        /// 分页查询会员
        /// </summary>
        public DbPageTable PageQuery(DbBase db, DbPageTable pg, CloudParamEntity p)
        {
            // Built without p, unlike getQueryTable, and read out with ToSql for paging instead of
            // being executed.
            SqlBuilderEntity sb = new SqlBuilderEntity(db);
            // The account sum column here is b.sssums and the type comes from a.viptype_id; the
            // U3, U2 and temporary table filters of query are not applied.
            sb.AppendLine(@"SELECT a.id,a.states,a.code,c.depotid,c.s_name AS depot_name,e.name AS employe_name,a.mobtel,a.name,
    d.code+' '+d.name AS viptype_name,a.vipcode,b.sssums account_sums,b.centum account_centum,
	b.balance account_amount,b.waysums account_money,
    a.st_sex,f.vipcode AS expvip_code,a.st_profession,
    a.st_birthday,
    CONVERT(VARCHAR(2),case when a.st_birth_month=0 then null else a.st_birth_month end)+'-'+CONVERT(VARCHAR(2),case when a.st_birth_day=0 then null else a.st_birth_day end) AS birthday,
    a.st_weixin,a.st_lx_qq,a.st_address,a.fbuyid,a.fbuysums,a.fbuydate,a.comment,
    a.cr_date,a.lastbuydate
FROM dbo.vip_user a
LEFT JOIN dbo.vip_account b ON a.id = b.vipuser_id
LEFT JOIN dbo.b_depot c ON a.depot_id=c.id 
LEFT JOIN dbo.vip_type d ON a.viptype_id = d.id
LEFT JOIN dbo.b_employe e ON a.employe_id=e.id
LEFT JOIN vip_user f ON a.expvip_id=f.id
WHERE 1=1");
            if (p.CheckParameter("filter_retail_date"))
            {
                sb.AppendLine(@" and exists(select 1 from u_retail(nolock) t1 where t1.sure > 0 and t1.vipuser_id = a.id
        and t1.sure_date between @filter_retail_begdate and @filter_retail_enddate)");
            }
            if (p.CheckParameter("filter_reg_date"))
            {
                sb.AppendLine(" and a.cr_date between @filter_reg_begdate and @filter_reg_enddate");
            }
            if (p.CheckParameter("filter_birth_date"))
            {
                sb.AppendLine(@" and right(convert(char(10),a.st_birthday,126),5) between
        right(convert(char(10),@filter_birth_begdate,126),5) and right(convert(char(10),@filter_birth_enddate,126),5)");
            }
            if (p.CheckParameter("filter_centum"))
            {
                sb.AppendLine(" and b.centum between @filter_centum_beg and @filter_centum_end");
            }
            if (p.CheckParameter("filter_viptype"))
            {
                sb.AppendLine(" and a.viptype_id = @filter_viptype_value ");
            }
            if (p.CheckParameter("filter_beg_retail_day") && p.CheckParameter("filter_end_retail_day"))
            {
                sb.AppendLine(" and DATEDIFF(dd,ISNULL(a.lastbuydate,'2000-01-11'),GETDATE()) between @filter_beg_retail_day and @filter_end_retail_day");
            }
            if (p.CheckParameter("filter_depot"))
            {
                sb.AppendLine(string.Format(" and exists({0})", p.GetDepot(1, "a.depot_id")));
            }
            if (p.CheckParameter("filter_vipcode"))
            {
                sb.AppendLine(" and (a.vipcode=@filter_vipcode or a.mobtel=@filter_vipcode)");
            }

            // The paging helper wraps this SQL, so it must stay a single select with no ORDER BY
            // of its own unless DbPageTable allows one.
            pg.Sql = sb.ToSql();
            pg.PrimaryKey = "depotid,vipcode";
            // No parent value is bound here because PageQuery adds no parent condition.
            return db.PageQuery(pg, new
            {
                filter_retail_begdate = p.Get("filter_retail_begdate").Value,
                filter_retail_enddate = p.Get("filter_retail_enddate").Value,
                filter_reg_begdate = p.Get("filter_reg_begdate").Value,
                filter_reg_enddate = p.Get("filter_reg_enddate").Value,
                filter_birth_begdate = p.Get("filter_birth_begdate").Value,
                filter_birth_enddate = p.Get("filter_birth_enddate").Value,
                filter_centum_beg = p.Get("filter_centum_beg").Value,
                filter_centum_end = p.Get("filter_centum_end").Value,
                filter_viptype_value = p.Get("filter_viptype_value").Value,
                filter_vipcode = p.Get("filter_vipcode").Value,
                filter_beg_retail_day = p.Get("filter_beg_retail_day").Value,
                filter_end_retail_day = p.Get("filter_end_retail_day").Value
            });
        }
        /// <summary>
        /// 获取会员的密码
        /// </summary>
        public string getvipuserPass(DbBase db, string vipuser_id)
        {
            // Goes through getItem, so the member is found by id only.
            DbObject dbo = getItem(db, vipuser_id);
            return dbo.GetString("password");
        }
        public void editPassword(DbBase db, object data, string id)
        {
            // Updates the member row by id with the columns in data, the same call edituser makes.
            db.Update("vip_user", data, new { id = id });
        }
        /// <summary>
        /// 读取券档案
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="ticket_id">券ID</param>
        public DbObject getvipticket(DbBase db,string ticket_id)
        {
            // Full ticket record by id.
            return db.QueryItem("SELECT * FROM dbo.vip_ticket where id = @ticket_id",new { ticket_id =ticket_id});
        }
        /// <summary>
        /// 读取券兑换方案
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="vipticket_change_id">兑换方案ID</param>
        public DbObject getTicketChange( DbBase db,string vipticket_change_id)
        {
            // Full exchange plan by id; the overload below also works out the points for a number
            // of tickets.
            return db.QueryItem(@"select * from vip_ticket_change where id = @vipticket_change_id", new { vipticket_change_id = vipticket_change_id });
        }
        /// <summary>
        /// 检查会员码是否重复
        /// </summary>
        public void CheckVipCode(DbBase db, DbObject obj)
        {
            // Compares vipcode with the value read from the object's "mobtel" field and skips the
            // record's own id; any other member holding that value throws.
            if (db.ExistsSql(@"select top 1 1 from vip_user where vipcode = @mobtel and id<>@id", new { mobtel = obj.GetString("mobtel"), id = obj.GetValue("id") }))
            {
                throw new ResultException("会员卡号已经存在，不允许此操作！");
            }
        }
        /// <summary>
        /// 编辑会员码
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="mobtel">会员码</param>
        /// <param name="id">会员ID</param>
        public void EditVipCode(DbBase db, string mobtel, string id)
        {
            StringBuilder sb = new StringBuilder();
            // Sets the member code of one member by id; call CheckVipCode first, because this
            // statement does not check for duplicates.
            sb.AppendLine(@"UPDATE a SET a.vipcode = @mobtel FROM dbo.vip_user a WHERE a.id = @id");
            db.Execute(sb.ToString(), new { mobtel = mobtel, id = id });
        }
        /// <summary>
        /// 编辑会员卡号
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="mobtel">会员卡号</param>
        /// <param name="id">会员卡的ID</param>
        public void EditVipCard(DbBase db, string mobtel, string id)
        {
            StringBuilder sb = new StringBuilder();
            // Sets the code of one card by its card id, not by member id; GetVipCard checks
            // whether a code is already in use.
            sb.AppendLine(@"UPDATE a SET a.code = @mobtel FROM dbo.vip_cardvip a WHERE a.id = @id");
            db.Execute(sb.ToString(), new { mobtel = mobtel, id = id });
        }
        /// <summary>
        /// 查询当前可用的券兑换方案，写入临时表
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="p">登录信息</param>
        /// <param name="obj">会员信息</param>
        /// <returns>临时表名称</returns>
        public string getTickChangeSet(DbBase db, CloudParamEntity p, DbObject obj)
        {
            // Lists the exchange plans the member can use today into a temporary table and returns
            // its name.
            SqlBuilderEntity sbSql = new SqlBuilderEntity(db, p);
            
            // A plan qualifies when plan and ticket are both active (states 1), the ticket is
            // usable, the plan dates include today and the member's card type is listed in
            // vip_ticket_changesub or a.d_type is 0. With set_type 0 a ticket runs from today for
            // useday days, so useday 30 labels it from today to today plus 29 days; otherwise
            // date_label shows its fixed begdate and enddate.
            sbSql.AppendLine(@"SELECT a.*,t2.begdate AS ticket_begdate,t2.enddate AS ticket_enddate,
	t2.name AS ticket_name,t2.ticket_value,t3.code+' ' +t3.name AS ticket_type_name,	
	CONVERT(VARCHAR(10),CASE ISNULL(t2.set_type,0) WHEN 0 THEN GETDATE() ELSE t2.begdate END ,126)+ '～'+
	CONVERT(VARCHAR(10),CASE ISNULL(t2.set_type,0) WHEN 0 THEN DATEADD(dd,t2.useday-1,GETDATE()) ELSE t2.enddate END,126)
	AS date_label
into @@temptable
FROM dbo.vip_ticket_change a
INNER JOIN vip_ticket t2 ON a.ticket_id = t2.id
LEFT JOIN dbo.vip_ticktype t3 ON t2.ticktype_id=t3.id
WHERE a.states = 1 AND t2.states = 1
	--判断券档案是否有效
	AND ((ISNULL(t2.set_type,0)=0 AND t2.useday>0)
				OR (CAST(GETDATE() AS DATE) BETWEEN t2.begdate AND t2.enddate)
				)	
	--判断VIP卡类型
	AND (EXISTS(SELECT 1 FROM dbo.vip_ticket_changesub t1
		WHERE a.id = t1.code AND t1.viptype_id =  @viptype_id
		) OR a.d_type = 0)
	--判断方案是否过期
	AND CAST(GETDATE() AS DATE) BETWEEN CAST(a.begdate AS DATE) AND CAST(a.enddate AS DATE)");
            //判断连锁还是单店
            if (p.UserType == EnumUserType.U2)
            {
                // U2 users see only plans of their own parent; everyone else sees plans with no
                // parent (NULL or 0).
                sbSql.AppendLine("and a.parent_id=@parent_id");
            }
            else
            {
                sbSql.AppendLine(@" and isnull(a.parent_id,0) = 0");
            }
            // obj must carry viptype_id, such as a row from getVipItem or getVipBaseInfo.
            sbSql.Execute(new { viptype_id = obj.GetString("viptype_id"), parent_id = p.Parent_Id });

            return sbSql.TableName;
        }
       
        /// <summary>
        /// 检查是否有卷发放数
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="ticket_id"></param>
        /// <returns>返回true表示还可以发放</returns>
        public bool CheckVipTicketNums(DbBase db ,string ticket_id)
        {
            // A ticket_nums of 0 means no limit and is swapped for a very large number. Otherwise
            // the ticket can still be issued only while ticket_nums exceeds the count of matching
            // vip_ticketsub rows. For example, with 3 allowed and 2 vip_ticketsub rows, 3 > 2 returns true;
            // with 3 rows it returns false.
            return db.ExistsSql(@"
SELECT TOP 1 1
FROM dbo.vip_ticket AS a
LEFT JOIN dbo.vip_ticketsub AS b ON a.id = b.code
WHERE a.id = @ticket_id
HAVING CASE WHEN MAX(ticket_nums) = 0 THEN 9999999999 ELSE MAX(ticket_nums) END > COUNT(b.code)", new { ticket_id = ticket_id });
        }

        /// <summary>
        /// 查询会员姓名
        /// </summary>
        public DbArray getVipCodename(DbBase db, string vip_name)
        {
            // Exact name match; several members can share a name, so the array may hold more than
            // one id.
            string sql = @"select id from vip_user where name = @name";
            return db.Query(sql,new { name =vip_name});
        }
        /// <summary>
        /// 会员基本资料及方案信息
        /// </summary>
        public DbObject getVipItem(DbBase db, string vipuser_id,string depot_id)
        {
            // Looks up by member id only; depot_id is bound in the parameter object but the SQL
            // does not use it, so no depot type limit applies here, unlike getVipBaseInfodpt.
            string sql = @"SELECT a.id,a.vipcode,a.mobtel,a.name,b.viptype_id,
    c.code+'-'+c.name AS viptype_name,
	c.param_way_scale,a.code,d.spsums,d.sssums,d.centum,d.balance,d.waysums,
    a.image_url,b.states,a.image_url,
    REPLACE(RIGHT(CONVERT(CHAR(10),a.st_birthday,126),5),'-','月')+'日' as vip_st_birthday,
    a.password,c.p1023,t2.vipcode as expvip_code,
    a.states as vipuser_states,
	t3.id AS reg_depot_id,t3.s_name AS reg_depot_name,
    c.p1025,c.byarea
FROM vip_user a(nolock)
LEFT JOIN vip_cardvip b(nolock) ON a.vipcard_id=b.id
LEFT JOIN vip_type c(nolock) ON b.viptype_id=c.id
LEFT JOIN vip_account d(nolock) ON d.vipuser_id=a.id
left join vip_user t2(nolock) on a.expvip_id > 0 and a.expvip_id = t2.id
LEFT JOIN dbo.b_depot t3(NOLOCK) ON a.depot_id = t3.id
where a.id = @vipuser_id;";

            return db.QueryItem(sql, new { vipuser_id = vipuser_id, depot_id = depot_id });
        }
        /// <summary>
        /// 会员查询返回数据
        /// </summary>
        public DbArray GetSearchVipcode(DbBase db, string vipcode,CloudParamEntity p)
        {
            // Returns only ids, possibly several, for the caller to choose between or load with
            // getVipItem.
            string sql = "";
            //1.精确查询，非11位或者明确输入
            if (vipcode.Length < 11)
            {
                // Under 11 characters every key must match exactly. A member is in scope when the
                // depot function lists their type or when they were registered at the current
                // depot; the left join plus "is not null" expresses that OR.
                sql = @"SELECT a.id
FROM vip_user a(nolock)
LEFT JOIN dbo.func_get_depot_viptype(@depot_id) AS s1 ON a.viptype_id = s1.viptype_id
WHERE (s1.viptype_id is not null or a.depot_id = @depot_id) AND
    (cast(a.id as varchar(50)) = @vipcode 
		OR a.vipcode = @vipcode 
		OR a.mobtel = @vipcode 
		OR a.code = @vipcode
		OR a.name = @vipcode
		)";
            }
            else
            {
                // At 11 characters or more, vipcode and mobtel match as prefixes, while id, code
                // and name still need an exact match.
                sql = @"SELECT a.id
FROM vip_user a(nolock)
LEFT JOIN dbo.func_get_depot_viptype(@depot_id) AS s1 ON a.viptype_id = s1.viptype_id
WHERE (s1.viptype_id is not null or a.depot_id = @depot_id) AND
    (cast(a.id as varchar(50)) = @vipcode 
		OR a.vipcode like @vipcode+'%' 
		OR a.mobtel like @vipcode+'%' 
		OR a.code = @vipcode
		OR a.name = @vipcode
		)";
            }
            return db.Query(sql, new { vipcode = vipcode,depot_id=p.Depot_Id});
        }
        /// <summary>
        /// 按照区域类型来验证是否可以进行兑换
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="viptype_id">会员类型</param>
        /// <param name="reg_depot_id">会员的注册店</param>
        /// <param name="depot_Id">当前店铺的ID</param>
        /// <returns></returns>
        public bool checkVipAreaDepot(DbFactory db,string viptype_id, string reg_depot_id, string depot_Id)
        {
                // Returns true only when the member type has area rows flagged by1 = 1 and the
                // rows joined for the current depot and for the member's registration depot share
                // the same code. Unlike the other methods it takes a DbFactory.
                string sqlarea = @"SELECT a.id
FROM dbo.vip_type a(NOLOCK)
LEFT JOIN vip_typearea b(NOLOCK) ON a.id = b.code
--当前店铺
LEFT JOIN vip_type_areadpt c1(NOLOCK) ON b.typearea_id=c1.code AND c1.depot_id= @depot_id
--会员所属店铺
LEFT JOIN vip_type_areadpt c2(NOLOCK) ON b.typearea_id=c1.code AND c2.depot_id= @reg_depot_id
WHERE a.id = @viptype_id
	AND b.by1 = 1     
	AND c1.code = c2.code";

            return db.ExistsSql(sqlarea,new { viptype_id = viptype_id,reg_depot_id=reg_depot_id,depot_Id=depot_Id});

        }
        /// <summary>
        /// 检查临时表名称只含有合法字符
        /// </summary>
        private static string CheckTableName(string name)
        {
            // Null or empty names pass and come back unchanged; anything else must be made only of
            // word characters, #, dot and square brackets, so "#tmp_vip" passes and "a b" throws.
            if (!string.IsNullOrEmpty(name) && !Regex.IsMatch(name, @"^[\w#\.\[\]]+$"))
            {
                throw new ResultException("临时表名称无效，不允许此操作！");
            }
            return name;
        }
        /// <summary>
        /// 获取会员的密码：有会员ID按ID，否则按会员卡号或手机号
        /// </summary>
        public string getvipuserPass(DbBase db, string vipuser_id, string vipcode)
        {
            // Prefers the member id; only a blank id falls back to the vipcode or mobtel lookup.
            if (!string.IsNullOrWhiteSpace(vipuser_id))
            {
                return getvipuserPass(db, vipuser_id);
            }
            // Matches vipcode or mobtel like GetVipUserId, and reads the password column straight
            // from the row.
            return db.QueryItem("select password from vip_user where vipcode=@vipcode or mobtel=@vipcode", new { vipcode = vipcode }).GetString("password");
        }
        /// <summary>
        /// 读取券兑换方案；centums 为兑换 ticket_count 张所需的积分
        /// </summary>
        public DbObject getTicketChange(DbBase db, string vipticket_change_id, int ticket_count)
        {
            // Adds a centums column equal to centum times ticket_count; for example a plan with
            // centum 200 and 3 tickets gives 600.
            return db.QueryItem(@"select *,centum*@ticket_count as centums from vip_ticket_change where id = @vipticket_change_id", new { vipticket_change_id = vipticket_change_id, ticket_count = ticket_count });
        }
        /// <summary>
        /// 按名称读取会员类别
        /// </summary>
        public DbObject GetVipTypeByName(DbBase db, object data)
        {
            // data must carry a name property; with duplicate names TOP 1 with no ORDER BY returns
            // any one of them.
            return db.QueryItem("select top 1 * from vip_type where name=@name", data);
        }
        /// <summary>
        /// 读取店铺信息
        /// </summary>
        public DbObject getDepotItem(DbBase db, string depot_id)
        {
            // Full depot row by depot id, unlike getdepot, which starts from a member id.
            return db.QueryItem("select * from b_depot where id = @depot_id", new { depot_id = depot_id });
        }
        /// <summary>
        /// 按会员卡号或手机号查询当前店铺可用的会员
        /// </summary>
        public DbArray QueryVipUserByVipcodeOrMobtel(DbBase db, string vipcode, string depot_id)
        {
            // Same depot scope rule as GetSearchVipcode, with an exact match on vipcode or mobtel
            // only, and returns enough columns to tell several matches apart.
            return db.Query(@"SELECT a.id,a.vipcode,a.mobtel
FROM vip_user a(nolock)
LEFT JOIN dbo.func_get_depot_viptype(@depot_id) AS s1 ON a.viptype_id = s1.viptype_id
WHERE (s1.viptype_id is not null or a.depot_id = @depot_id) AND (a.vipcode = @vipcode OR a.mobtel = @vipcode)", new { vipcode = vipcode, depot_id = depot_id });
        }
        /// <summary>
        /// 以CDP返回的手机号更新会员手机号
        /// </summary>
        public void edit_cdp_vipmobtel(DbBase db, string mobtel, string username, string id)
        {
            // Replaces the mobile number and stamps the editor and time; no duplicate check is
            // made here, unlike CheckVipInfo.
            db.Execute("UPDATE vip_user SET mobtel=@mobtel,ed_name=@username,ed_date=GETDATE() WHERE id=@id", new { mobtel = mobtel, username = username, id = id });
        }
        /// <summary>
        /// 以CDP返回的会员码更新会员卡号
        /// </summary>
        public void edit_cdp_vipcode(DbBase db, string vipcode, string username, string id)
        {
            // Replaces the member code and stamps the editor and time; CheckVipCode is not called
            // here.
            db.Execute("UPDATE vip_user SET vipcode=@vipcode,ed_name=@username,ed_date=GETDATE() WHERE id=@id", new { vipcode = vipcode, username = username, id = id });
        }
        /// <summary>
        /// 修改会员及其会员卡的会员类型
        /// </summary>
        public void edit_vip_user_typeid(DbBase db, object data)
        {
            // Changes the type on the member and on its card in one batch, so data must supply
            // viptype_id, ed_date, id, sure_name, comment and vipcard_id.
            db.Execute(@"UPDATE vip_user SET viptype_id=@viptype_id,ed_date=@ed_date WHERE id=@id
UPDATE vip_cardvip SET viptype_id=@viptype_id,up_date=@ed_date,up_name=@sure_name,comment=@comment WHERE id=@vipcard_id", data);
        }
        /// <summary>
        /// 添加积分调整单
        /// </summary>
        public void addJfChange(DbBase db, object data)
        {
            // Inserts the points adjustment header with the columns in data.
            db.Insert("vip_jfchange", data);
        }
        /// <summary>
        /// 添加积分调整明细
        /// </summary>
        public void addJfChangeSub(DbBase db, object data)
        {
            // Inserts one points adjustment detail row; each detail needs its own call.
            db.Insert("vip_jfchangesub", data);
        }
        /// <summary>
        /// 会员的期望礼品与服务
        /// </summary>
        public void EditDepotExt(DbBase db, object data)
        {
            // data must supply vipuser_id as the key plus the two hope fields.
            db.Execute("UPDATE vip_user SET st_hope_gift=@st_hope_gift,st_hope_service=@st_hope_service WHERE id=@vipuser_id", data);
        }
        /// <summary>
        /// 记下会员的修改人与修改时间
        /// </summary>
        public void addVIPupdate(DbBase db, DateTime date, string username, string id)
        {
            // Only stamps the editor and time; the caller passes the date instead of using the
            // server clock.
            db.Execute("UPDATE vip_user SET ed_date=@date,ed_name=@username WHERE id=@id", new { date = date, username = username, id = id });
        }
        /// <summary>
        /// 插入一行到指定的表
        /// </summary>
        public void AddTable(DbBase db, string table, object data)
        {
            // The table name is passed straight to Insert, so the caller decides which table gets
            // the row.
            db.Insert(table, data);
        }
        /// <summary>
        /// 零售单明细（CDP积分券查询用的金额、数量、款号、条码）
        /// </summary>
        public DbArray getVipRetailSub(DbBase db, object data)
        {
            // data must carry id, matched against u_retailsub.code; the aliases amount, num, spu
            // and sku are the names callers read. Left joins keep detail lines whose item or style
            // is missing, with null spu or sku.
            return db.Query(@"SELECT a.fcalcsums AS amount,a.nums AS num,c.styleid AS spu,b.clothingid AS sku
FROM u_retailsub a
LEFT JOIN dbo.b_clothing b ON a.clothing_id = b.id
LEFT JOIN dbo.b_style c ON b.style_id = c.id
WHERE a.code = @id", data);
        }
        /// <summary>
        /// 记录CDP接口日志
        /// </summary>
        public void AddLog(BaseBusiness log_self, CDPAPI_LogMsg log)
        {
            // Writes through a separate log connection from log_self, not through any DbBase used
            // by the other methods, and the using block disposes it after the single insert.
            using (DbLog dblog = log_self.GetDbLog())
            {
                // Copies six fields of the log message into CDPAPI_LogMsg one by one, so other
                // properties of log are not stored.
                dblog.Insert("CDPAPI_LogMsg", new { typename = log.typename, status = log.status, ApiID = log.ApiID, ApiCode = log.ApiCode, ApiParam = log.ApiParam, ApiResult = log.ApiResult });
            }
        }
        #endregion
    }
}
