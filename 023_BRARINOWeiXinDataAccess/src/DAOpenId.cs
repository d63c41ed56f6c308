/*
 * Runs single SQL statements for depot lookups and for weixin-related employee, user, VIP and
 * message-template data, keeping no state between calls. QueryDepotInfo pages active depots by
 * distance from a given point. QueryMsgEmployeInfo finds employees to notify, and
 * QueryMsgDepotInfo lists each one's depots that are low on stock.
 */
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;


namespace BRARINO.WeiXin.DataAccess
{
    public class DAOpenId
    {
        public DbObject GetDepotDistanceInfoPageSize(DbBase db, string longitude, string latitude, int pagesize)
        {
            StringBuilder s = new StringBuilder();
            // The integer division truncates: 25 qualifying depots with pagesize 10 gives 2.
            s.AppendLine(@"SELECT COUNT(1)/@pagesize AS pagesize FROM (
SELECT * FROM b_depot a
WHERE a.d_type NOT IN(0,1,80,81,90,91) AND a.states=1
) a");

            return db.QueryItem(s.ToString(), new { longitude = longitude, latitude = latitude, pagesize = pagesize });
        }
        public DbArray GetDepotDistanceInfo(DbBase db, string longitude, string latitude, int page, int pagesize)
        {
            StringBuilder s = new StringBuilder();
            return db.Query(s.ToString(), new { longitude = longitude, latitude = latitude, page = page, pagesize = pagesize });
        }

        /// <summary>
        ///  门店分页查询
        /// </summary> 
        public DbPageTable QueryDepotInfo(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder s = new StringBuilder();
            // distance is the haversine great-circle distance in kilometres, radius 6378.138, from
            // @latitude/@longitude, rounded to 2 places. Depots without coordinates get -1 and
            // FLAG 0, so "FLAG desc,distance" lists located depots nearest first and the rest
            // last. Depots are also skipped when paramjson starts with a double quote or P1202 is
            // anything but 'false', and a missing P1202 counts as 'false'.
            s.AppendLine(@"
        SELECT a.*,CASE WHEN distance='-1' THEN 0 ELSE 1 END FLAG--,b.st_shop 
        FROM (
            SELECT cast(id as varchar(36)) as id,a.id AS depot_id,depotid,s_name,f_name,st_add,st_phone,st_latitude,st_longitude,ISNULL(ROUND(6378.138*2*ASIN(SQRT(POWER(SIN((@latitude*PI()/180-st_latitude*PI()/180)/2),2)+COS(@latitude*PI()/180)*COS(st_latitude*PI()/180)*POWER(SIN((@longitude*PI()/180-st_longitude*PI()/180)/2),2))),2),-1) AS distance 
            FROM b_depot a
            WHERE a.d_type NOT IN(0,1,80,81,90,91)
            AND a.states=1
            AND ISNULL(paramjson,'') not like '""%'
            AND ISNULL((SELECT StringValue FROM [dbo].[parseJSON](ISNULL(paramjson,'{}')) WHERE Name='P1202'),'false')='false'
        ) AS a 
        LEFT JOIN (
              SELECT a.depot_id,stuff((select ',' + t1.name FROM b_employe t1 WHERE t1.depot_id=a.depot_id AND t1.st_dut='店长' FOR XML PATH('')),1,1,'') AS st_shop   
              FROM b_employe a
              WHERE a.st_dut='店长'
              GROUP BY a.depot_id
        ) AS b ON a.depot_id=b.depot_id
        WHERE 1=1");
            // Only null is checked, so an empty screen still adds the clause, and LIKE '%%' then
            // matches any depot whose name, address or phone is non-null.
            if (p.Get("screen").Value != null){
                s.AppendLine("AND (a.s_name like '%'+@screen+'%' or a.st_add like '%'+@screen+'%' or a.st_phone like '%'+@screen+'%')");
            }
            pt.Sql = s.ToString();
            pt.PrimaryKey = "FLAG desc,distance";
            return db.PageQuery(pt, new { screen = p.Get("screen").Value, longitude = p.Get("longitude").Value, latitude = p.Get("latitude").Value });
        }
        /// <summary>
        /// 编辑营业员信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="p"></param>
        public void editEmp(DbBase db, object data, string p)
        {
            // Updates the b_employe row whose id is p with the columns of data.
            db.Update("b_employe", data, new {id=p});
        }
        /// <summary>
        /// 重置营业员
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        public void EmployeBack(DbBase db, string p)
        {
            string sql = @"UPDATE a SET a.weixin_openid=NULL FROM dbo.b_employe a WHERE a.id=@id"; 
            db.Execute(sql, new { id = p });
        }

        public void UserBack(DbBase db, string openid)
        {
            // Clears the binding on every plat_user row that holds this openid.
            string sql = @"UPDATE a SET a.weixin_openid = NULL FROM dbo.plat_user AS a WHERE a.weixin_openid = @openid";
            db.Execute(sql, new { openid = openid });
        }

        /// <summary>
        /// 获取指定VIP的手机号码
        /// </summary>
        /// <param name="db"></param>
        /// <param name="vipcode"></param>
        /// <returns></returns>
        public DbObject GetVipPhone(DbBase db, string vipcode)
        {
            // The argument matches either vipcode or mobtel, and only members with states = 1
            // count.
            string sql = "SELECT a.id,a.mobtel,a.sms_phone FROM dbo.vip_user a WHERE (a.vipcode=@vipcode OR a.mobtel=@vipcode) AND a.states = 1";

            return db.QueryItem(sql, new { vipcode = vipcode });
            
        }

        /// <summary>
        /// 查询指定代码模板的相关信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public DbObject QueryMsgSettingsByCode(DbFactory db, string code)
        {
            // The states = 1 condition turns the LEFT JOIN into a match only for templates with an
            // s_template_msg row switched on.
            return db.QueryItem(@"
SELECT a.name,a.code,ISNULL(b.states,0) AS states,b.tm_code,b.tm_id,b.first_data,b.keyword1_data,
       b.keyword2_data,b.keyword3_data,b.keyword4_data,b.keyword5_data,b.remark_data
FROM dbo.view_template_msg AS a
LEFT JOIN dbo.s_template_msg AS b ON a.code = b.code
WHERE a.code = @code AND ISNULL(b.states, 0) = 1", new { code = code });
        }

        //查询门店店员信息 1.微信推送；2店员资料中的“门店总店长”勾选为允许
        public DbArray QueryMsgEmployeInfo(DbFactory db)
        {
            // Grouping by cz_id folds an employee's several notice rows into one; the employee
            // must be active, have a non-empty openid and have by_weixin_notice = 1.
            return db.Query(@"
SELECT a.cz_id AS employe_id,MAX(b.weixin_openid) AS weixin_openid
FROM b_weixin_notice AS a
INNER JOIN dbo.b_employe AS b ON a.cz_id = b.id
WHERE ISNULL(b.states, 0) = 1 AND ISNULL(b.weixin_openid, '') != '' AND ISNULL(b.by_weixin_notice, 0) = 1 
GROUP BY a.cz_id", new { });
        }

        //查询门店缺货门店 on 营业员 d_type(0门店、1仓库)'
        public DbArray QueryMsgDepotInfo(DbFactory db,string employe_id)
        {
            // Lists the employee's d_type 0 notice depots holding an item whose k_num is positive
            // but below its kc_dw_nums threshold. Sorting by LEN first puts depotid '9' before
            // '10'.
            return db.Query(@"
IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
SELECT a.cz_id,a.depot_id
INTO #temp_data
FROM b_weixin_notice AS a
WHERE a.d_type = 0 AND a.cz_id = @employe_id

SELECT c.id,c.depotid,MAX(c.s_name) AS depot_name
FROM dbo.view_b_stock AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
INNER JOIN dbo.b_depot AS c ON a.depot_id = c.id
INNER JOIN #temp_data AS d ON d.depot_id = a.depot_id
WHERE ISNULL(a.k_num, 0) > 0 AND ISNULL(a.k_num, 0) < ISNULL(b.kc_dw_nums, 0) AND ISNULL(b.kc_dw_nums, 0) > 0 
GROUP BY c.id,c.depotid
ORDER BY LEN(c.depotid),c.depotid", new { employe_id = employe_id });
        }
    }
}
