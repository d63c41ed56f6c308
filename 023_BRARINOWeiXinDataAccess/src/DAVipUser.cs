/*
 * Reads and writes WeChat member data in SQL Server: member lookup by phone number or openid, card
 * types, stored-value recharge bills, retail and order history, balance and points ledgers, and
 * coupon exchange schemes. Every public method except getVipBalanceproById casts the DbBase it
 * receives to DbFactory and sends one parameterised statement through it. Values are passed as an
 * anonymous object whose property names match the @ names in the SQL. Members are found by
 * weixin_openid, and several queries first turn the openid into the internal vip_user id. The
 * balance history needs two calls in order: InsertBalanceInfoTemp fills a caller-named table, then
 * QueryBalanceInfo pages through that same table, and CheckTableName checks the name for both.
 */
namespace BRARINO.WeiXin.DataAccess
{
    using Cloud.Public;
    using Cloud.Public.Entity;
    using System;
    using System.Data;
    using System.Text;

    /// <summary>
    /// Has no fields, so all state lives in the database handle passed to each method and one
    /// instance can serve any number of calls.
    /// </summary>
    public class DAVipUser
    {
        /// <summary>
        /// Looks only at mobtel; unlike Update, a match on vipcode is not considered here.
        /// </summary>
        public bool CheckMobtel(DbBase db, string phoneNumbers)
        {
            DbFactory factory = (DbFactory)db;
            return factory.ExistsSql("SELECT TOP 1 1 FROM dbo.vip_user a WHERE a.mobtel=@phoneNumbers", new object[] { new { phoneNumbers } });
        }

        /// <summary>
        /// Runs the same statement as CheckVipRegister; both test whether the openid is already
        /// tied to a member.
        /// </summary>
        public bool CheckOpenid(DbBase db, string openid)
        {
            DbFactory factory = (DbFactory)db;
            return factory.ExistsSql("SELECT TOP 1 1 FROM dbo.vip_user a WHERE a.weixin_openid=@openid", new object[] { new { openid } });
        }

        /// <summary>
        /// Both conditions must hold on the same row. A phone number bound to a different openid
        /// gives false even when CheckMobtel and CheckOpenid are each true.
        /// </summary>
        public bool CheckMobtelBindOpenid(DbBase db, string phoneNumbers, string openid)
        {
            DbFactory factory = (DbFactory)db;
            return factory.ExistsSql("SELECT TOP 1 1 FROM dbo.vip_user a WHERE a.mobtel=@phoneNumbers and a.weixin_openid=@openid", new object[] { new { phoneNumbers, openid } });
        }

        /// <summary>
        /// Returns every column of the vip_user row that QueryItem yields for this openid.
        /// </summary>
        public DbObject getVipUserInfo(DbBase db, string openid)
        {
            DbFactory factory = (DbFactory)db;
            return factory.QueryItem("SELECT * FROM dbo.vip_user a WHERE a.weixin_openid=@openid", new object[] { new { openid } });
        }

        /// <summary>
        /// Picks the default card type: active (states 1), marked for cards and marked default. TOP
        /// 1 without ORDER BY means any one of several such rows may come back.
        /// </summary>
        public DbObject GetVipType(DbBase db)
        {
            DbFactory factory = (DbFactory)db;
            return factory.QueryItem("SELECT top 1 * FROM dbo.vip_type WHERE states = 1 and param_card = 1 AND param_default=1", new object[0]);
        }

        /// <summary>
        /// Maps an external userid to the internal plat_user id, aliased user_id, plus the
        /// username, and returns a DataTable rather than a single row.
        /// </summary>
        public DataTable GetVipUser(DbBase db, string UserID)
        {
            DbFactory factory = (DbFactory)db;
            return factory.QueryTable("SELECT a.id AS user_id,a.username FROM dbo.plat_user a WHERE a.userid=@UserID", new object[] { new { UserID } });
        }

        /// <summary>
        /// Maps an external depotid code to the internal b_depot id, aliased depot_id.
        /// </summary>
        public DataTable GetVipDepot(DbBase db, string VipDepotID)
        {
            DbFactory factory = (DbFactory)db;
            return factory.QueryTable("SELECT a.id AS depot_id FROM dbo.b_depot a WHERE a.depotid=@VipDepotID", new object[] { new { VipDepotID } });
        }

        /// <summary>
        /// Uses Single rather than QueryItem; getVipBalanceproById is the only other lookup here
        /// that does so.
        /// </summary>
        public DbObject GetVipTypeById(DbBase db, string viptype_id)
        {
            DbFactory factory = (DbFactory)db;
            string sql = "select * from vip_type where id=@viptype_id";
            return factory.Single(sql, new object[] { new { viptype_id } });
        }

        /// <summary>
        /// Matches on code or on name, so a name match is returned even when the code differs. TOP
        /// 1 without ORDER BY leaves the choice open when the code and the name match different
        /// rows.
        /// </summary>
        public DbObject GetVipTypeByCode(DbBase db, string viptype_code, string viptype_name)
        {
            DbFactory factory = (DbFactory)db;
            string sql = "select top 1 * from vip_type where code=@viptype_code OR name=@viptype_name";
            return factory.QueryItem(sql, new object[] { new { viptype_code, viptype_name } });
        }

        /// <summary>
        /// Binds the openid and depot to every member whose vipcode or mobtel equals the phone
        /// number. The birthday is written only when at least one such member has no st_birthday
        /// yet, and then the UPDATE sets it on all matching rows. Otherwise the stored birthday is
        /// kept. Example: a single match with an empty birthday gets openid, depot and birthday; a
        /// match whose birthday is already set gets only openid and depot.
        /// </summary>
        public void Update(DbBase db, string openid, string depot_id, string phoneNumbers, string birthday)
        {
            DbFactory factory = (DbFactory)db;
            // ISNULL(...,'') = '' treats a NULL birthday and an empty one alike.
            if (factory.ExistsSql("SELECT *\r\nFROM dbo.vip_user AS a\r\nWHERE (vipcode = @phoneNumbers OR mobtel = @phoneNumbers)\r\nAND ISNULL(a.st_birthday, '') = ''", new object[] { new { openid, depot_id, phoneNumbers, birthday } }))
            {
                factory.Execute("UPDATE a SET weixin_openid = @openid, depot_id = @depot_id, st_birthday = @birthday\r\nFROM dbo.vip_user AS a\r\nWHERE vipcode = @phoneNumbers OR mobtel = @phoneNumbers;", new object[] { new { openid, depot_id, phoneNumbers, birthday } });
            }
            else
            {
                factory.Execute("UPDATE a SET weixin_openid = @openid, depot_id = @depot_id\r\nFROM dbo.vip_user AS a\r\nWHERE vipcode = @phoneNumbers OR mobtel = @phoneNumbers;", new object[] { new { openid, depot_id, phoneNumbers, birthday } });
            }
        }

        /// <summary>
        /// Looks up a recharge bill header by its id.
        /// </summary>
        public DbObject GetVipBalanceById(DbBase db, string id)
        {
            DbFactory factory = (DbFactory)db;
            return factory.QueryItem("Select * from vip_balance WHERE id=@id", new object[] { new { id } });
        }

        /// <summary>
        /// Looks up a recharge bill header by its cz_code.
        /// </summary>
        public DbObject GetVipBalanceByCzCode(DbBase db, string cz_code)
        {
            DbFactory factory = (DbFactory)db;
            return factory.QueryItem("Select * from vip_balance WHERE cz_code=@cz_code", new object[] { new { cz_code } });
        }

        /// <summary>
        /// True when one vip_balance row carries both this id and this cz_code.
        /// </summary>
        public bool getBalanceOrderId(DbBase db, string id, string cz_code)
        {
            DbFactory factory = (DbFactory)db;
            return factory.ExistsSql("select * from vip_balance WHERE id=@id and cz_code=@cz_code", new object[] { new { id, cz_code } });
        }

        /// <summary>
        /// Writes cz_code onto the bill and returns the affected row count, which is 0 when no bill
        /// has the id.
        /// </summary>
        public int UpdateVipBalanceCzid(DbBase db, string id, string cz_code)
        {
            DbFactory factory = (DbFactory)db;
            return factory.Execute("UPDATE vip_balance SET cz_code=@cz_code WHERE id=@id", new object[] { new { cz_code, id } });
        }

        /// <summary>
        /// Deletes the recharge bill only while both chk_sure and sure are 0. A checked or
        /// confirmed bill is left alone and the method returns 0, so the caller can tell the two
        /// cases apart.
        /// </summary>
        public int Del(DbBase db, string id)
        {
            DbFactory factory = (DbFactory)db;
            return factory.Execute("delete from vip_balance  WHERE id=@id and chk_sure=0 and sure=0", new object[] { new { id } });
        }

        /// <summary>
        /// Removes detail rows by code, which links to vip_balance.id as the join in
        /// InsertBalanceInfoTemp shows. It has no confirmation guard of its own.
        /// </summary>
        public int Delsub(DbBase db, string code)
        {
            DbFactory factory = (DbFactory)db;
            return factory.Execute("delete from vip_balancesub  WHERE code=@code ", new object[] { new { code } });
        }

        /// <summary>
        /// Inserts the data object as a row of vip_cardvip.
        /// </summary>
        public void addcard(DbBase db, object data)
        {
            DbFactory factory = (DbFactory)db;
            factory.Insert("vip_cardvip", data);
        }

        /// <summary>
        /// Chooses an employee for the depot: first one whose st_class is '1', and only if none
        /// exists, any employee of that depot. The existence check and the first query share the
        /// same WHERE, so that branch is taken only when the query can find a row.
        /// </summary>
        public DbObject getEmploye(DbBase db, string depot_id)
        {
            DbFactory factory = (DbFactory)db;
            if (factory.ExistsSql("SELECT a.*\r\nFROM dbo.b_employe AS a\r\nINNER JOIN dbo.b_depot AS b ON a.depot_id = b.id\r\nWHERE b.id = @depot_id\r\nAND ISNULL(a.st_class, '') = '1'", new object[] { new { depot_id } }))
            {
                return factory.QueryItem("SELECT TOP 1 a.id\r\nFROM dbo.b_employe AS a\r\nINNER JOIN dbo.b_depot AS b ON a.depot_id = b.id\r\nWHERE b.id = @depot_id\r\nAND ISNULL(a.st_class, '') = '1'", new object[] { new { depot_id } });
            }
            return factory.QueryItem("SELECT TOP 1 a.id FROM dbo.b_employe a\r\nINNER JOIN dbo.b_depot b ON a.depot_id = b.id\r\nWHERE b.id = @depot_id", new object[] { new { depot_id } });
        }

        /// <summary>
        /// Inserts the data object as a new vip_user row.
        /// </summary>
        public void adduser(DbBase db, object data)
        {
            DbFactory factory = (DbFactory)db;
            factory.Insert("vip_user", data);
        }

        /// <summary>
        /// Returns the whole b_depot row for the internal depot id.
        /// </summary>
        public DbObject SelDepot(DbBase db, string depot_id)
        {
            DbFactory factory = (DbFactory)db;
            return factory.QueryItem("SELECT * FROM dbo.b_depot AS a WHERE a.id = @depot_id", new object[] { new { depot_id } });
        }

        /// <summary>
        /// Runs the same query as CheckOpenid.
        /// </summary>
        public bool CheckVipRegister(DbBase db, string openid)
        {
            DbFactory factory = (DbFactory)db;
            return factory.ExistsSql("SELECT top 1 1 FROM dbo.vip_user a WHERE a.weixin_openid=@openid", new object[] { new { openid } });
        }

        /// <summary>
        /// Returns the member profile for an openid with points (centum), balance, waysums and the
        /// count of usable coupons. The LEFT JOINs keep the member even without an account, card
        /// type, coupons or depot, and ISNULL turns the missing numbers into 0.
        /// </summary>
        public DbArray GetVipInfo(DbBase db, string openid)
        {
            DbFactory factory = (DbFactory)db;
            // The CTE counts, per member, the vip_ticketsub rows with states 1 whose begdate to
            // enddate span covers today. Dates are compared as style 23 (yyyy-mm-dd) text, so time
            // of day is ignored: a coupon that ends today in the morning still counts for the
            // whole day.
            string sql = "\r\nWITH sub AS \r\n(\r\nSELECT a.vipuser_id,COUNT(1) AS tick_nums \r\nFROM vip_ticketsub a\r\nwhere CASE WHEN CONVERT(varchar(100), GETDATE(), 23) BETWEEN CONVERT(varchar(100), a.begdate, 23) AND  CONVERT(varchar(100), a.enddate, 23) THEN '1' ELSE '0' END ='1'\r\nAND ISNULL(a.vipuser_id,'')!='' AND a.states=1\r\nGROUP BY a.vipuser_id\r\n)\r\nSELECT CONVERT(varchar(50), a.id) AS vipuser_id,a.name as user_name,a.st_sex,CONVERT(VARCHAR(10),a.st_birthday,126) AS st_birthday,a.st_address,a.st_lx_email,a.mobtel,d.name as type_name,ISNULL(b.centum,0) AS centum,ISNULL(b.balance,0) AS balance,ISNULL(b.waysums,0) AS waysums,isnull(tick_nums,0) as tick_nums,f.depotid,f.s_name AS depot_name,f.f_name AS depot_f_name\r\nFROM dbo.vip_user a\r\nLEFT JOIN dbo.vip_account b ON a.id=b.vipuser_id\r\nLEFT JOIN dbo.vip_type d ON d.id=a.viptype_id\r\nLEFT JOIN sub e ON e.vipuser_id=a.id\r\nLEFT JOIN dbo.b_depot f ON f.id=a.depot_id\r\nWHERE weixin_openid=@openid";
            return factory.Query(sql, new object[] { new { openid } });
        }

        /// <summary>
        /// Lists confirmed (sure &gt; 0) retail bills of the member whose sure_date lies between
        /// the two bounds inclusive, newest first.
        /// </summary>
        public DbArray GetVipRecordInfo(DbBase db, string openid, DateTime startTime, DateTime endTime)
        {
            DbFactory factory = (DbFactory)db;
            string sql = "SELECT CAST(b.id AS VARCHAR(30)) AS id,c.depotid,c.s_name AS depot_name,c.f_name AS depot_f_name,b.sure_date,b.code,b.znums,b.spsums \r\nFROM dbo.vip_user a\r\nINNER JOIN dbo.u_retail b ON a.id = b.vipuser_id\r\nINNER JOIN dbo.b_depot c ON b.depot_id=c.id\r\nWHERE a.weixin_openid = @openid AND b.sure_date BETWEEN @startTime AND @endTime\r\nand b.sure > 0\r\nORDER BY b.sure_date DESC";
            return factory.Query(sql, new object[] { new { openid, startTime, endTime } });
        }

        /// <summary>
        /// Returns the line items of one bill id, grouped by item and price. filter_type "" or "1"
        /// reads u_retail together with its points record, while "0", "2" or "3" read u_order; any
        /// other value leaves the builder empty. Lines for the same item at the same prices merge,
        /// so nums and sp_sums are summed. Two sales of one item at different discounts stay as two
        /// rows.
        /// </summary>
        public DbArray GetVipRecordSubInfo(DbBase db, CloudParamEntity p)
        {
            DbFactory factory = (DbFactory)db;
            StringBuilder sb = new StringBuilder();
            if ((p.Get("filter_type").Value == "") || (p.Get("filter_type").Value == "1"))
            {
                // The INNER JOIN to vip_account_records drops bills without a points record, and
                // centum comes from that record. Bill-level fields repeat on every line, so MAX
                // just picks that one value.
                sb.AppendLine("\r\nSELECT MAX(f.style_id) AS style_id,MAX(b.sure_date) AS sure_date,MAX(b.code) AS code,MAX(e.s_name) AS depot_name,\r\n       MAX(b.znums) as znums,MAX(b.spsums) AS spsums, CAST(MAX(d.centum)  AS DECIMAL(18, 2)) AS centum,\r\n       MAX(g.image_url) AS image_url,f.clothingid,g.s_name AS stylename,h.colorname,i.sizeid,i.sizename,SUM(c.nums) AS nums,\r\n       CAST(c.x_price AS DECIMAL(18, 2)) AS x_price, CAST(c.discount AS DECIMAL(18, 2)) AS discount, \r\n       CAST(c.s_price AS DECIMAL(18, 2)) AS s_price,CAST(SUM(c.s_price*c.nums) AS DECIMAL(18, 2)) AS sp_sums\r\nFROM dbo.u_retail AS b\r\nINNER JOIN dbo.u_retailsub AS c ON c.code = b.id\r\nINNER JOIN dbo.vip_account_records AS d ON d.bill_id = b.id\r\nINNER JOIN dbo.b_depot AS e ON e.id = b.depot_id\r\nINNER JOIN dbo.b_clothing AS f ON f.id = c.clothing_id\r\nINNER JOIN dbo.b_style AS g ON g.id = f.style_id\r\nINNER JOIN dbo.b_color AS h ON h.id = f.color_id\r\nINNER JOIN dbo.b_size AS i ON i.id = f.size_id\r\nWHERE b.id = @id\r\nGROUP BY f.clothingid,g.s_name,h.colorname,i.sizeid,i.sizename,c.x_price,c.discount,c.s_price");
            }
            if (((p.Get("filter_type").Value == "0") || (p.Get("filter_type").Value == "2")) || (p.Get("filter_type").Value == "3"))
            {
                // Orders return set_date under the alias sure_date and have no centum column, so
                // callers see the same date field name for both bill kinds.
                sb.AppendLine("\r\nSELECT MAX(f.style_id) AS style_id,MAX(b.set_date) AS sure_date,MAX(b.code) AS code,MAX(e.s_name) AS depot_name,\r\n       MAX(b.znums) as znums,MAX(b.spsums) AS spsums,MAX(g.image_url) AS image_url,f.clothingid,\r\n       g.s_name AS stylename,h.colorname,i.sizeid,i.sizename,SUM(c.nums) AS nums,\r\n       CAST(c.x_price AS DECIMAL(18, 2)) AS x_price, CAST(c.discount AS DECIMAL(18, 2)) AS discount, \r\n       CAST(c.s_price AS DECIMAL(18, 2)) AS s_price,CAST(SUM(c.s_price*c.nums) AS DECIMAL(18, 2)) AS sp_sums\r\nFROM dbo.u_order AS b\r\nINNER JOIN dbo.u_ordersub AS c ON c.code = b.id\r\nINNER JOIN dbo.b_depot AS e ON e.id = b.depot_id\r\nINNER JOIN dbo.b_clothing AS f ON f.id = c.clothing_id\r\nINNER JOIN dbo.b_style AS g ON g.id = f.style_id\r\nINNER JOIN dbo.b_color AS h ON h.id = f.color_id\r\nINNER JOIN dbo.b_size AS i ON i.id = f.size_id\r\nWHERE b.id = @id\r\nGROUP BY f.clothingid,g.s_name,h.colorname,i.sizeid,i.sizename,c.x_price,c.discount,c.s_price");
            }
            // Only id is bound. filter_type chooses the SQL text and is never sent to the
            // database.
            return factory.Query(sb.ToString(), new object[] { new { id = p.Get("id").Value } });
        }

        /// <summary>
        /// Returns payment methods and amounts for one bill, choosing u_retailskfs or u_orderskfs
        /// by filter_type in the same way as GetVipRecordSubInfo. Zero or NULL amounts are left
        /// out, and rows follow view_skfs.showorder.
        /// </summary>
        public DbArray GetVipRecordSkfsInfo(DbBase db, CloudParamEntity p)
        {
            DbFactory factory = (DbFactory)db;
            StringBuilder sb = new StringBuilder();
            if ((p.Get("filter_type").Value == "") || (p.Get("filter_type").Value == "1"))
            {
                sb.AppendLine("\r\nSELECT d.name,c.sums\r\nFROM dbo.u_retail AS b \r\nINNER JOIN dbo.u_retailskfs AS c ON c.code = b.id\r\nINNER JOIN dbo.view_skfs AS d ON d.id=skfs_id\r\nWHERE b.id = @id AND ISNULL(c.sums,0)!=0\r\nORDER BY d.showorder");
            }
            if (((p.Get("filter_type").Value == "0") || (p.Get("filter_type").Value == "2")) || (p.Get("filter_type").Value == "3"))
            {
                sb.AppendLine("\r\nSELECT d.name,c.sums\r\nFROM dbo.u_order AS b \r\nINNER JOIN dbo.u_orderskfs AS c ON c.code = b.id\r\nINNER JOIN dbo.view_skfs AS d ON d.id=skfs_id\r\nWHERE b.id = @id AND ISNULL(c.sums,0)!=0\r\nORDER BY d.showorder");
            }
            return factory.Query(sb.ToString(), new object[] { new { id = p.Get("id").Value } });
        }

        /// <summary>
        /// True only when the member has a birthday that is neither NULL nor empty; an unknown
        /// openid also gives false.
        /// </summary>
        public bool CheckBirthday(DbBase db, string openid)
        {
            DbFactory factory = (DbFactory)db;
            return factory.ExistsSql("SELECT TOP 1 1 FROM dbo.vip_user a WHERE a.weixin_openid=@openid and ISNULL(a.st_birthday,'')!=''", new object[] { new { openid } });
        }

        /// <summary>
        /// Updates the vip_user columns given by data on rows whose weixin_openid equals openid,
        /// and returns the affected count.
        /// </summary>
        public int SaveUserInfo(DbBase db, object data, string openid)
        {
            DbFactory factory = (DbFactory)db;
            return factory.Update("vip_user", data, new { weixin_openid = openid });
        }

        /// <summary>
        /// Lists balance movements from vip_account_records where balance or waysums is non-zero,
        /// labelled by formtype: 10, 11, and 12 or 0 each get a label, and any other formtype gets
        /// NULL. The depot shown is the member's own depot (a.depot_id), not the depot of each
        /// record.
        /// </summary>
        public DbArray GetVipBalanceRecordInfo(DbBase db, string openid)
        {
            DbFactory factory = (DbFactory)db;
            // Amounts come back as decimal(18,2) text. Rows are ordered by cr_date, while
            // sure_date is the date column returned.
            string sql = "\r\nSELECT  CASE b.formtype\r\n          WHEN 10 THEN '充值'\r\n          WHEN 11 THEN '反充值'\r\n          WHEN 12 THEN '消费'\r\n          WHEN 0 THEN '消费'\r\n        END AS bill_type ,\r\n        c.s_name AS depot_name ,\r\n        CASE WHEN b.balance > 0 THEN CAST(Convert(decimal(18,2),b.balance) AS VARCHAR(50))\r\n             ELSE CAST(Convert(decimal(18,2),b.balance) AS VARCHAR(50))\r\n        END AS balance ,\r\n       CASE WHEN b.waysums > 0 THEN CAST(Convert(decimal(18,2),b.waysums) AS VARCHAR(50))\r\n             ELSE CAST(Convert(decimal(18,2),b.waysums) AS VARCHAR(50))\r\n        END AS waysums ,\r\n        b.sure_date\r\nFROM    dbo.vip_user a\r\n        INNER JOIN dbo.vip_account_records b ON a.id = b.vipuser_id\r\n        INNER JOIN dbo.b_depot c ON c.id = a.depot_id\r\nWHERE a.weixin_openid = @openid AND (ISNULL(b.balance,0) != 0 OR ISNULL(b.waysums,0) != 0)\r\nORDER BY b.cr_date DESC ";
            return factory.Query(sql, new object[] { new { openid } });
        }

        /// <summary>
        /// Lists confirmed recharge plans (sure &gt; 0, ov_sure 0 or NULL) valid today that have a
        /// u_vipbalanceprosub row for the given card type.
        /// </summary>
        public DbArray getBalanceList(DbBase db, string viptype_id)
        {
            DbFactory factory = (DbFactory)db;
            // label0 is a fixed prefix plus the row number in card_text order, so the plan sorted
            // first gets 1 and the next gets 2. label2 shows begdate and enddate as yyyy-mm-dd
            // through CHAR(10) with style 126.
            string sql = "SELECT  CAST(a.id AS VARCHAR(30)) AS id,\r\n\t'方案'+LTRIM(ROW_NUMBER()OVER(ORDER BY a.card_text)) AS label0,\r\n\t'1.'+a.card_text AS label1,\r\n\t'2.有效期'+CONVERT(CHAR(10),a.begdate,126)+'至'+CONVERT(CHAR(10),a.enddate,126) AS label2,\r\n\ta.card_sums,a.card_way\r\nFROM dbo.u_vipbalancepro a\r\nWHERE ISNULL(ov_sure,0) = 0\r\n\tAND a.sure > 0\r\n\tAND CAST(GETDATE() AS DATE) BETWEEN begdate AND enddate\r\n\tAND EXISTS(SELECT 1 FROM dbo.u_vipbalanceprosub t1\r\n\tWHERE t1.code = a.id AND t1.viptype_id=@viptype_id)\r\nORDER BY a.card_text";
            return factory.Query(sql, new object[] { new { viptype_id } });
        }

        /// <summary>
        /// Takes a DbFactory directly, so no cast is needed. It returns the plan only while today's
        /// date, compared as yyyy-mm-dd text, lies within begdate and enddate.
        /// </summary>
        public DbObject getVipBalanceproById(DbFactory db, string id)
        {
            string sql = "SELECT * from [u_vipbalancepro] where id=@id and (CONVERT(varchar(100), GETDATE(), 23) between CONVERT(varchar(100), begdate, 23) and CONVERT(varchar(100), enddate, 23))";
            return db.Single(sql, new object[] { new { id } });
        }

        /// <summary>
        /// Inserts data as a vip_balance header row; its detail rows go in through addsub.
        /// </summary>
        public void @add(DbBase db, object data)
        {
            DbFactory factory = (DbFactory)db;
            factory.Insert("vip_balance", data);
        }

        /// <summary>
        /// Inserts data as a vip_balancesub detail row.
        /// </summary>
        public void addsub(DbBase db, object data)
        {
            DbFactory factory = (DbFactory)db;
            factory.Insert("vip_balancesub", data);
        }

        /// <summary>
        /// Returns the member's points history with formtype 0, 1 or 2. bill_code is taken by
        /// bill_id from u_retail for formtype 0 and from vip_jfchange for the others.
        /// </summary>
        public DbArray getVipAccountRecords(DbBase db, string vipuser_id)
        {
            DbFactory factory = (DbFactory)db;
            string sql = "\r\nselect a.* ,\r\ncase a.formtype when 0 then '销售业务'\r\nwhen 1 then '积分调整'\r\nwhen 2 then '积分抵扣'\r\nwhen 10 then '会员储值-充值'\r\nwhen 11 then '会员储值-反充值'\r\nwhen 12 then '会员储值-使用'\r\nelse '其它' end as formtype_name,\r\nCASE WHEN a.formtype=0 THEN (SELECT code FROM u_retail t1 WHERE t1.id=a.bill_id)\r\nELSE (SELECT code FROM dbo.vip_jfchange t2 WHERE t2.id=a.bill_id) END AS bill_code\r\nfrom [vip_account_records] a\r\nwhere a.vipuser_id=@vipuser_id and a.formtype in(0,1,2)\r\n";
            return factory.Query(sql, new object[] { new { vipuser_id } });
        }

        /// <summary>
        /// Builds one paged query of the member's bills from filter_type. "" gives confirmed retail
        /// bills always limited to the filter_begdate to filter_enddate range. "1" gives confirmed
        /// retail bills and applies the range only when filter_date is present. "0", "2" and "3"
        /// give orders with d_type 9, each with its own status condition. Any other value leaves
        /// the SQL empty.
        /// </summary>
        public DbPageTable QueryRetailInfo(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            DbFactory factory = (DbFactory)db;
            if (p.Get("filter_type").Value == "")
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("SELECT CAST(b.id AS VARCHAR(30)) AS id,c.depotid,c.s_name AS depot_name,c.f_name AS depot_f_name,b.sure_date,b.code,b.znums,b.spsums \r\nFROM dbo.vip_user a\r\nINNER JOIN dbo.u_retail b ON a.id = b.vipuser_id\r\nINNER JOIN dbo.b_depot c ON b.depot_id=c.id\r\nWHERE a.weixin_openid = @filter_openid AND b.sure_date BETWEEN @filter_begdate AND @filter_enddate\r\nand b.sure > 0");
                pt.Sql = sb.ToString();
                // The empty-filter path returns here, so the builder2 logic below is never reached
                // for it.
                pt.PrimaryKey = "sure_date desc,code";
                return factory.PageQuery(pt, new object[] { new { filter_openid = p.Get("openid").Value, filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value } });
            }
            StringBuilder builder2 = new StringBuilder();
            if (((p.Get("filter_type").Value == "0") || (p.Get("filter_type").Value == "2")) || (p.Get("filter_type").Value == "3"))
            {
                builder2.AppendLine("\r\nSELECT CAST(a.id AS VARCHAR(30)) AS id,b.depotid,b.s_name AS depot_name,\r\n       b.f_name AS depot_f_name,a.set_date AS sure_date,a.code,a.znums,a.spsums \r\nFROM dbo.u_order AS a\r\nINNER JOIN dbo.b_depot AS b ON a.depot_id = b.id\r\nINNER JOIN dbo.vip_user AS c ON a.vipuser_id = c.id\r\nWHERE c.weixin_openid = @filter_openid\r\nAND a.d_type = 9");
                if (p.Get("filter_type").Value == "0")
                {
                    // Value 0: active, checked, not confirmed, and the customer notified.
                    builder2.AppendLine("AND a.states = 1 AND chk_sure = 1 AND a.sure = 0 AND by_notice_customer = 1");
                }
                if (p.Get("filter_type").Value == "2")
                {
                    // Value 2: active and neither checked nor confirmed, or the customer was never
                    // notified (NULL counts as 0). The OR sits in parentheses, so it stays inside
                    // the d_type and openid filter.
                    builder2.AppendLine("AND ((a.states = 1 AND chk_sure = 0 AND a.sure = 0) OR ISNULL(by_notice_customer,0) = 0)");
                }
                if (p.Get("filter_type").Value == "3")
                {
                    // Value 3: states -1 with both checked and confirmed set.
                    builder2.AppendLine("AND a.states = -1 AND chk_sure = 1 AND a.sure = 1");
                }
                // filter_date only switches the date filter on; the bounds come from
                // filter_begdate and filter_enddate. For orders the range is tested on sure_date,
                // while set_date is the date shown.
                if (p.CheckParameter("filter_date"))
                {
                    builder2.AppendLine("AND a.sure_date BETWEEN @filter_begdate AND @filter_enddate");
                }
            }
            if (p.Get("filter_type").Value == "1")
            {
                builder2.AppendLine("\r\nSELECT CAST(a.id AS VARCHAR(30)) AS id,b.depotid,b.s_name AS depot_name,\r\n       b.f_name AS depot_f_name,a.sure_date,a.code,a.znums,a.spsums \r\nFROM dbo.u_retail AS a\r\nINNER JOIN dbo.b_depot AS b ON a.depot_id = b.id\r\nINNER JOIN dbo.vip_user AS c ON a.vipuser_id = c.id\r\nWHERE a.sure > 0 \r\nAND c.weixin_openid = @filter_openid");
                // As for orders, the date range applies only when filter_date is present.
                if (p.CheckParameter("filter_date"))
                {
                    builder2.AppendLine("AND a.sure_date BETWEEN @filter_begdate AND @filter_enddate");
                }
            }
            pt.Sql = builder2.ToString();
            // Both branches alias their date column as sure_date, so the same PrimaryKey text fits
            // either branch.
            pt.PrimaryKey = "sure_date desc,code";
            return factory.PageQuery(pt, new object[] { new { filter_openid = p.Get("openid").Value, filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value } });
        }

        /// <summary>
        /// Builds the member's stored-value history into a new table named by temp: recharges
        /// (states 1), reverse recharges (states 2) and uses (states 3), each row carrying the
        /// member's overall balance and waysums totals. QueryBalanceInfo must then be called with
        /// the same name. SELECT INTO fails if a table of that name already exists.
        /// </summary>
        public void InsertBalanceInfoTemp(DbBase db, CloudParamEntity p, string temp)
        {
            DbFactory factory = (DbFactory)db;
            StringBuilder sb = new StringBuilder();
            // If the openid has no member, @vipuser_id stays NULL and no rows are inserted.
            // Recharges are confirmed vip_balance bills with d_type 0, 2, 3, 4 or 9, and reversals
            // are those with d_type 1, both tied to the member through vip_balancesub. Uses are
            // account records of formtype 0 or 12 joined to u_retail. The totals subquery yields
            // one row, so ON 1 = 1 stamps the same sums on every row: records of +100 and -30 give
            // balance_sums 70 everywhere. The final filter keeps rows where balance or waysums is
            // non-zero, and xuhao numbers them newest first.
            sb.AppendLine("\r\nIF OBJECT_ID('tempdb..#VipAccountRecord')<>0 DROP TABLE #VipAccountRecord\r\nCREATE TABLE #VipAccountRecord\r\n(\r\n\tstates int,\r\n\tform_type INT,\r\n\tid char(36),\r\n\tcode varchar(100),\r\n\tselltype varchar(100),\r\n\tsure_date DATETIME,\r\n\tdepotid VARCHAR(100),\r\n\tdepot_name varchar(100),\r\n\tbalance DECIMAL(18,2),\r\n\twaysums DECIMAL(18,2),\r\n\tbalance_sums DECIMAL(18,2),\r\n\twaysums_sums DECIMAL(18,2)\r\n)\r\n\r\nDECLARE @vipuser_id BIGINT\r\nSELECT @vipuser_id = id FROM dbo.vip_user (NOLOCK) WHERE weixin_openid = @filter_openid\r\n\r\n--充值金额\r\nINSERT INTO #VipAccountRecord(states,form_type,id,code,selltype,sure_date,depotid,depot_name,balance,waysums)\r\nSELECT 1 as states, 1 AS form_type,a.id,a.code,a.selltype,a.sure_date,c.depotid,c.s_name AS depot_name,isnull(b.balance,0) as balance,\r\n       isnull(b.waysums,0) as waysums\r\nFROM dbo.vip_balance a (NOLOCK)\r\nINNER JOIN dbo.vip_balancesub b (NOLOCK) ON b.code = a.id\r\nINNER JOIN dbo.b_depot c (NOLOCK) ON c.id = a.depot_id\r\nWHERE a.d_type IN (0,2,3,4,9) AND a.sure > 0\r\nAND b.vipuser_id = @vipuser_id\r\n\r\n--反充值金额\r\nINSERT INTO #VipAccountRecord(states,form_type,id,code,selltype,sure_date,depotid,depot_name,balance,waysums)\r\nSELECT 2 as states, 2 AS form_type, a.id, a.code, a.selltype, a.sure_date, c.depotid, c.s_name AS depot_name,\r\n       isnull(b.balance,0) AS balance, isnull(b.waysums,0) AS waysums\r\nFROM dbo.vip_balance a (NOLOCK)\r\nINNER JOIN dbo.vip_balancesub b (NOLOCK) ON b.code=a.id\r\nINNER JOIN dbo.b_depot c (NOLOCK) ON c.id=a.depot_id\r\nWHERE a.d_type=1  AND a.sure > 0\r\nAND b.vipuser_id = @vipuser_id\r\n\r\n--使用储值\r\nINSERT INTO #VipAccountRecord(states,form_type,id,code,selltype,sure_date,depotid,depot_name,balance,waysums)\r\nSELECT 3 as states, 3 AS form_type,a.id,b.code,b.selltype,b.sure_date,c.depotid,c.s_name AS depot_name,\r\n       ISNULL(a.balance,0) AS use_balance,ISNULL(a.waysums,0) AS use_waysums \r\nFROM dbo.vip_account_records a (NOLOCK)\r\nINNER JOIN dbo.u_retail b (NOLOCK) ON a.bill_id=b.id\r\nINNER JOIN dbo.b_depot c (NOLOCK) ON b.depot_id=c.id\r\nWHERE a.formtype in (0,12) \r\nAND b.vipuser_id = @vipuser_id\r\n\r\nUPDATE a SET a.balance_sums = b.balance,a.waysums_sums = b.waysums\r\nFROM #VipAccountRecord AS a\r\nINNER JOIN (\r\n\tSELECT SUM(CASE WHEN t1.balance > 0 THEN Convert(decimal(18,2),ISNULL(t1.balance,0))\r\n\t\t   ELSE Convert(decimal(18,2),ISNULL(t1.balance,0)) END) AS balance,\r\n\t\t   SUM(CASE WHEN t1.waysums > 0 THEN Convert(decimal(18,2),ISNULL(t1.waysums,0))\r\n\t\t\t        ELSE Convert(decimal(18,2),ISNULL(t1.waysums,0)) END) AS waysums \r\n\tFROM vip_account_records t1 \r\n\tWHERE t1.vipuser_id = @vipuser_id\r\n) AS b ON 1 = 1\r\n\r\nSELECT ROW_NUMBER() OVER(ORDER BY a.sure_date desc) AS xuhao,\r\n       CASE a.form_type WHEN 3 THEN '消费' WHEN 1 THEN '充值' WHEN 2 THEN '反充值' END AS bill_type ,*\r\nINTO " + CheckTableName(temp) + "\r\nFROM #VipAccountRecord AS a \r\nWHERE 1=1\r\nAND ISNULL(a.balance,0) != 0 OR ISNULL(a.waysums,0) != 0");
            factory.Execute(sb.ToString(), new object[] { new { filter_openid = p.Get("openid").Value, filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value } });
        }

        /// <summary>
        /// Pages through the table filled by InsertBalanceInfoTemp. The name is checked again
        /// because it is joined into the SQL text, and no parameters are bound.
        /// </summary>
        public DbPageTable QueryBalanceInfo(DbBase db, DbPageTable pt, string temp)
        {
            DbFactory factory = (DbFactory)db;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("\r\nSELECT xuhao,bill_type,states,form_type,id,code,selltype,sure_date,depotid,depot_name,\r\n       balance,waysums,balance_sums,waysums_sums\r\nFROM " + CheckTableName(temp));
            pt.Sql = sb.ToString();
            pt.PrimaryKey = "sure_date desc";
            return factory.PageQuery(pt, new object[] { new { } });
        }

        /// <summary>
        /// Pages the member's points records with formtype 0, 1, 2 or 12 and non-zero centum.
        /// Formtypes 0 and 12 share a label and both take bill_code from u_retail; the others take
        /// it from vip_jfchange. centum_sums is the member's total centum over all records,
        /// including records outside this filter, and is repeated on each row.
        /// </summary>
        public DbPageTable QueryCentumInfo(DbBase db, DbPageTable pt, CloudParamEntity p, string vipuser_id)
        {
            DbFactory factory = (DbFactory)db;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("            \r\nSELECT a.* ,\r\n    CASE a.formtype\r\n    WHEN 0 THEN '销售业务'\r\n    WHEN 1 THEN '积分调整'\r\n    WHEN 2 THEN '积分抵扣'\r\n    WHEN 12 THEN '销售业务'\r\n    ELSE '其它' END AS formtype_name,\r\n    CASE WHEN a.formtype = 0 OR a.formtype = 12 THEN (SELECT code FROM u_retail t1 WHERE t1.id = a.bill_id )\r\n    ELSE(SELECT code FROM dbo.vip_jfchange t2 WHERE t2.id = a.bill_id) END AS bill_code,\r\n    (\r\n        SELECT SUM(ISNULL(t1.centum, 0)) AS centum\r\n        FROM vip_account_records t1\r\n        WHERE t1.vipuser_id = a.vipuser_id\r\n        GROUP BY vipuser_id\r\n    ) AS centum_sums\r\nFROM dbo.vip_account_records AS a\r\nWHERE a.vipuser_id = @vipuser_id\r\nAND a.formtype IN (0, 1, 2, 12)\r\nAND ISNULL(a.centum, 0)!= 0");
            pt.Sql = sb.ToString();
            pt.PrimaryKey = "sure_date desc";
            return factory.PageQuery(pt, new object[] { new { vipuser_id, filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value } });
        }

        public DbArray GetTickChangeSet(DbBase db, CloudParamEntity p)
        {
            DbFactory factory = (DbFactory)db;
            SqlBuilderEntity sb = new SqlBuilderEntity(factory, p);
            // For set_type 0, the coupon dates are worked out from today. With useday 7 it runs
            // from today to six days later, because DATEADD adds useday - 1. Otherwise the
            // coupon's fixed begdate and enddate are shown, and date_label joins the two dates
            // with a separator.
            sb.AppendLine("\r\nDECLARE @viptype_id BIGINT\r\nSELECT @viptype_id = a.viptype_id FROM dbo.vip_user AS a WHERE a.weixin_openid = @openid\r\n\r\nSELECT CONVERT(varchar(50), a.id) AS id,a.states,a.code,a.d_type,a.selltype,a.set_name,a.centum,\r\n       CONVERT(varchar(50), a.ticket_id) AS ticket_id,a.begdate,a.enddate,a.comment,\r\n       CONVERT(VARCHAR(10),CASE ISNULL(t2.set_type, 0) WHEN 0 THEN GETDATE() ELSE t2.begdate END, 126) AS ticket_begdate, \r\n       CONVERT(VARCHAR(10), CASE ISNULL(t2.set_type, 0) WHEN 0 THEN DATEADD(dd, t2.useday - 1, GETDATE()) ELSE t2.enddate END, 126) AS ticket_enddate, \r\n       t2.name AS ticket_name,t2.ticket_value, t3.code + ' ' + t3.name AS ticket_type_name,\r\n       CONVERT(VARCHAR(10),CASE ISNULL(t2.set_type, 0) WHEN 0 THEN GETDATE() ELSE t2.begdate END, 126) + '～' + \r\n       CONVERT(VARCHAR(10), CASE ISNULL(t2.set_type, 0) WHEN 0 THEN DATEADD(dd, t2.useday - 1, GETDATE()) ELSE t2.enddate END, 126) AS date_label,\r\n       ISNULL(t2.min_spsums, 0) AS min_spsums\r\nFROM dbo.vip_ticket_change a\r\nINNER JOIN vip_ticket t2 ON a.ticket_id = t2.id\r\nLEFT JOIN dbo.vip_ticktype t3 ON t2.ticktype_id = t3.id\r\nWHERE a.states = 1\r\nAND t2.states = 1\r\n--判断券档案是否有效\r\nAND ((ISNULL(t2.set_type,0)=0 AND t2.useday>0) OR (CAST(GETDATE() AS DATE) BETWEEN t2.begdate AND t2.enddate))\t\r\n--判断VIP卡类型\r\nAND (EXISTS(SELECT 1 FROM dbo.vip_ticket_changesub t1 WHERE a.id = t1.code AND t1.viptype_id = @viptype_id) OR a.d_type = 0)\r\n--判断方案是否过期\r\nAND CAST(GETDATE() AS DATE) BETWEEN CAST(a.begdate AS DATE) AND CAST(a.enddate AS DATE)");
            return sb.Query(new { openid = p.Get("openid").Value });
        }

        /// <summary>
        /// Returns the whole vip_ticket_change row for the scheme id.
        /// </summary>
        public DbObject GetTicketChange(DbBase db, string vipticket_change_id)
        {
            DbFactory factory = (DbFactory)db;
            return factory.QueryItem("select * from vip_ticket_change where id = @vipticket_change_id", new object[] { new { vipticket_change_id } });
        }

        /// <summary>
        /// Returns the vip_account row that holds the member's balance and points totals.
        /// </summary>
        public DbObject GetVipAccount(DbBase db, string vipuser_id)
        {
            DbFactory factory = (DbFactory)db;
            string sql = "select * from vip_account a where vipuser_id=@vipuser_id";
            return factory.QueryItem(sql, new object[] { new { vipuser_id } });
        }

        /// <summary>
        /// True while the coupon can still be issued, judged by comparing its ticket_nums cap with
        /// the number of vip_ticketsub rows already linked to it.
        /// </summary>
        public bool CheckVipTicketNums(DbBase db, string ticket_id)
        {
            DbFactory factory = (DbFactory)db;
            // Without GROUP BY the whole set forms one group, and HAVING decides whether its
            // single row survives. A ticket_nums of 0 is treated as a cap of 9999999999. Example:
            // ticket_nums 5 with 3 linked rows gives 5 > 3, which is true; with 5 rows it is
            // false. COUNT(b.code) counts only matched rows. An unknown ticket_id makes MAX NULL
            // and the comparison unknown, so the result is false.
            return factory.ExistsSql("\r\nSELECT TOP 1 1\r\nFROM dbo.vip_ticket AS a\r\nLEFT JOIN dbo.vip_ticketsub AS b ON a.id = b.code\r\nWHERE a.id = @ticket_id\r\nHAVING CASE WHEN MAX(ticket_nums) = 0 THEN 9999999999 ELSE MAX(ticket_nums) END > COUNT(b.code)", new object[] { new { ticket_id } });
        }

        /// <summary>
        /// Checks a table name that will be joined into SQL text. Null or empty is returned
        /// unchanged; otherwise every character must be a letter, digit, '_', '#' or '.'. Example:
        /// '#vip_tmp1' passes, while 'x;y' throws ArgumentException with parameter name temp.
        /// char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII.
        /// </summary>
        private static string CheckTableName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return name;
            }
            foreach (char c in name)
            {
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '#' && c != '.')
                {
                    throw new ArgumentException("Invalid table name.", "temp");
                }
            }
            return name;
        }
    }
}
