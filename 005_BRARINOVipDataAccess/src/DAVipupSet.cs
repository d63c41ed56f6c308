/*
 * Reads and writes rows of the vip_upset table and builds three VIP reports as SQL Server batches.
 * The CRUD methods hand a caller-supplied DbBase the table name and an id key, and DbBase does the
 * insert, update, delete or query. Each report method creates a SqlBuilderEntity on the report
 * database and calls AddPowerDepot with the request parameters. It then appends one T-SQL script
 * and runs it with values read from the JSON in param.Data. Every script first returns a
 * column-definition table (name, caption, width, summary type) and then the data rows, and reads
 * log tables through the database name taken from the DbLog.
 */
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using System.Data.SqlClient;
using System.Data;

namespace BRARINO.Vip.DataAccess
{
    /// <summary>
    /// Holds no fields; every method works only through the DbBase or DbReport passed in, so one
    /// instance can serve any connection.
    /// </summary>
    public class DAVipupSet
    {
        /// <summary>
        /// Inserts the given object as a new vip_upset row; how its members map to columns is left
        /// to DbBase.Insert.
        /// </summary>
        public void add(DbBase db, object data)
        {
            db.Insert("vip_upset", data);
        }

        /// <summary>
        /// Updates the vip_upset row whose id equals the given id with the values carried by data.
        /// </summary>
        public void edit(DbBase db, object data, string id)
        {
            db.Update("vip_upset", data, new { id = id });
        }

        public bool existsShoworder(DbBase db, object where)
        {
            string sqlstr = @"select id from vip_upset where id<>@id
and showorder = @ShowOrder
and d_type = @d_type";

            return db.ExistsSql(sqlstr, where);
        }

        /// <summary>
        /// Returns the vip_upset row with the given id, with all its columns, through QueryItem.
        /// </summary>
        public DbObject getItem(DbBase db, string id)
        {
            return db.QueryItem("select * from vip_upset where id = @id", new { id = id });
        }

        /// <summary>
        /// Deletes the vip_upset row with the given id.
        /// </summary>
        public void del(DbBase db, string id)
        {
            db.Delete("vip_upset", new { id = id });
        }

        /// <summary>
        /// Builds the upgrade or downgrade log report. A d_type of 0 picks the upgrade captions;
        /// any other value picks the downgrade captions plus the extra s_type column. In both cases
        /// only log rows whose d_type equals that value are kept. Rows come from
        /// vip_UpOrDowngradeLog in the log database, joined to member, depot and #dpt, and are
        /// sorted and numbered newest sure_date first.
        /// </summary>
        public DataSet VipLevelUpDownLog(DbReport db, DbLog log, CloudParamEntity param, DbObject data) {

            SqlBuilderEntity p = new SqlBuilderEntity(db);
            // Called before Append so whatever it contributes comes ahead of the script in the
            // batch; the script joins #dpt to limit depots but does not create that table itself.
            p.AddPowerDepot(param);

            // Report filters arrive as JSON in param.Data and become the SQL parameter values
            // passed at the end.
            var cond = JsonHelper.JsonToDbObject(param.Data);

            // sure_date is turned into a 'yyyy-mm-dd' string (style 120) and compared as text, so
            // begdate and enddate must use that form, and enddate takes in its whole day. The
            // search term is wrapped in % on both sides and tested against code, vipcode, mobtel
            // and name, so a match in any one of them keeps the row. lastbuydate values on or
            // before the cutoff in the CASE come back as NULL. s_type is turned into its label in
            // every case, but only the downgrade column list shows it.
            p.Append(@"
--if object_id('tempdb..#dpt')<>0 drop table #dpt;--当前用户所选店

---选店
--SELECT id INTO #dpt FROM CloudPower..power_dpt1087 a where a.[selection]=1 and a.access = 1

IF Object_id('Tempdb..#temp_vip_Column') <>0  DROP TABLE  #temp_vip_Column;

--字段列
create table #temp_vip_Column  
(
  [id] int IDENTITY (1, 1) NOT NULL ,
  ColumnName varchar(50),        
  Caption varchar(50),                
  Width int default 80,              
  GroupName varchar(100),
  SummaryType INT default(6)
);

/*
SummaryType:
Sum = 0,
Min = 1,
Max = 2,
Count = 3,
Average = 4,
Custom = 5,
None = 6
*/

insert into #temp_vip_Column(ColumnName,Caption,Width,SummaryType) values('rid','序号',60,3);
insert into #temp_vip_Column(ColumnName,Caption,Width) values('code','顾客编号',160);
insert into #temp_vip_Column(ColumnName,Caption,Width) values('vipcode','VIP卡号',90);
insert into #temp_vip_Column(ColumnName,Caption,Width) values('name','会员名称',120);
insert into #temp_vip_Column(ColumnName,Caption,Width) values('mobtel','手机号码',90);

insert into #temp_vip_Column(ColumnName,Caption,Width) values('depotid','业务发生店铺',100);
insert into #temp_vip_Column(ColumnName,Caption,Width) values('dtpname','店铺名称',120);
insert into #temp_vip_Column(ColumnName,Caption,Width) values('cr_date','注册时间',100);
insert into #temp_vip_Column(ColumnName,Caption,Width) values('ShowOrder','规则序号',80);
insert into #temp_vip_Column(ColumnName,Caption,Width) values('XFSums','消费金额',100);
insert into #temp_vip_Column(ColumnName,Caption,Width) values('lastbuydate','最后消费时间',100);

IF @d_type=0
BEGIN
	INSERT into #temp_vip_Column(ColumnName,Caption,Width) values('viptype_code','升级前卡类型',80);
	insert into #temp_vip_Column(ColumnName,Caption,Width) values('viptype_name','升级前卡类型名称',110);
	insert into #temp_vip_Column(ColumnName,Caption,Width) values('toviptype_code','升级后卡类型',80);
	insert into #temp_vip_Column(ColumnName,Caption,Width) values('toviptype_name','升级后卡类型名称',110);
	insert into #temp_vip_Column(ColumnName,Caption,Width) values('sure_date','升级时间',100);
	
	insert into #temp_vip_Column(ColumnName,Caption,Width) values('ZJSock','奖励积分',100);
	insert into #temp_vip_Column(ColumnName,Caption,Width) values('jf_code','奖励积分调整单号',160);
END
ELSE
BEGIN
	INSERT into #temp_vip_Column(ColumnName,Caption,Width) values('viptype_code','降级前卡类型',80);
	insert into #temp_vip_Column(ColumnName,Caption,Width) values('viptype_name','降级前卡类型名称',110);
	insert into #temp_vip_Column(ColumnName,Caption,Width) values('toviptype_code','降级后卡类型',80);
	insert into #temp_vip_Column(ColumnName,Caption,Width) values('toviptype_name','降级后卡类型名称',110);
	insert into #temp_vip_Column(ColumnName,Caption,Width) values('sure_date','降级时间',100);
	
	insert into #temp_vip_Column(ColumnName,Caption,Width) values('s_type','降级计算方式',120);
	insert into #temp_vip_Column(ColumnName,Caption,Width) values('ZJSock','扣减积分',100);
	insert into #temp_vip_Column(ColumnName,Caption,Width) values('jf_code','扣减积分调整单号',160);
END

SELECT * FROM #temp_vip_Column;

SELECT
    ROW_NUMBER() OVER(ORDER BY vl.[sure_date] desc ) AS rid,
    vu.[code],
    VU.[vipcode],
    vu.[name],
    VU.[mobtel],
    CONVERT(VARCHAR(23),VU.[cr_date],120) AS cr_date,
    vl.[ShowOrder],
    vl.[XFSums],
    VL.[viptype_code],
    VL.[viptype_name],
    VL.[toviptype_code],
    VL.[toviptype_name],
    CONVERT(VARCHAR(23),(CASE WHEN VL.[lastbuydate]<=CONVERT(DATETIME,'2010-01-01') THEN NULL ELSE VL.[lastbuydate] END),120) AS lastbuydate,
    CONVERT(VARCHAR(23),VL.[sure_date],120) AS sure_date,
    VL.[ZJSock],
    VL.[jf_code],
    VL.[depotid],
    bd.[s_name] as dtpname,
    (CASE ISNULL(VL.s_type,0) WHEN 1 THEN '指定天数未消费' WHEN 2 THEN '指定天数未达到金额' ELSE '无' END) as s_type
FROM
    " + log.Database + @".[dbo].vip_UpOrDowngradeLog vl
    INNER JOIN [dbo].[vip_user] vu ON vl.[vipuser_id] = vu.[id]
    INNER JOIN [dbo].[b_depot] bd ON vl.[depotid]=bd.[depotid]
    INNER JOIN #dpt dpt on bd.id=dpt.id
WHERE 1=1
    --AND (CASE WHEN @d_type > -1 THEN vl.[d_type] ELSE -1 END)=@d_type
    AND vl.[d_type]=@d_type
    AND CONVERT(VARCHAR(10),VL.[sure_date],120)>=@begdate
    AND CONVERT(VARCHAR(10),VL.[sure_date],120)<=@enddate
    AND (
    vu.code like '%'+@filter_search+'%' 
    or vu.vipcode like '%'+@filter_search+'%' 
    or vu.mobtel like '%'+@filter_search+'%'
    or vu.name like '%'+@filter_search+'%'
    )
ORDER BY vl.[sure_date] desc
");

            // The member names of the anonymous object below must match the @ names used in the
            // script: d_type, begdate, enddate and filter_search.
            int d_type = cond.GetInt32("d_type");
            string begdate = cond.GetString("begdate");
            string enddate = cond.GetString("enddate");
            string filter_search = cond.GetString("filter_search");
            // Passes the four values as named parameters; the only text joined into the script is
            // the log database name.
            return p.QueryDataSet(new
            {
                d_type = d_type,
                begdate = begdate,
                enddate = enddate,
                filter_search = filter_search
            });
        }

        /// <summary>
        /// Builds the report of upgrades set off by a single sale, using rows from
        /// vip_retailsingleup in the log database. Card type names come from vip_type by LEFT JOIN,
        /// so a missing type leaves the name NULL instead of dropping the row. Only upgrade
        /// captions exist here and no d_type filter is applied. Rows are numbered and sorted newest
        /// sure_date first.
        /// </summary>
        public DataSet VipRetailSingleUpLog(DbReport db, DbLog log, CloudParamEntity param, DbObject data)
        {

            SqlBuilderEntity p = new SqlBuilderEntity(db);
            p.AddPowerDepot(param);

            var cond = JsonHelper.JsonToDbObject(param.Data);

            // fcalcsums is returned as XFSums and RetailCentem as ZJSock so the data column names
            // match the ColumnName entries in the definition table; the date and search filters
            // work as in VipLevelUpDownLog.
            p.Append(@"
--if object_id('tempdb..#dpt')<>0 drop table #dpt;--当前用户所选店

---选店
--SELECT id INTO #dpt FROM CloudPower..power_dpt1087 a where a.[selection]=1 and a.access = 1
IF Object_id('Tempdb..#temp_vipsingle_Column') <>0  DROP TABLE  #temp_vipsingle_Column;

--字段列
create table #temp_vipsingle_Column  
(
  [id] int IDENTITY (1, 1) NOT NULL ,
  ColumnName varchar(50),        
  Caption varchar(50),                
  Width int default 80,              
  GroupName varchar(100),
  SummaryType INT default(6)
);

/*
SummaryType:
Sum = 0,
Min = 1,
Max = 2,
Count = 3,
Average = 4,
Custom = 5,
None = 6
*/

insert into #temp_vipsingle_Column(ColumnName,Caption,Width,SummaryType) values('rid','序号',60,3);
insert into #temp_vipsingle_Column(ColumnName,Caption,Width) values('code','顾客编号',160);
insert into #temp_vipsingle_Column(ColumnName,Caption,Width) values('vipcode','VIP卡号',90);
insert into #temp_vipsingle_Column(ColumnName,Caption,Width) values('name','会员名称',120);
insert into #temp_vipsingle_Column(ColumnName,Caption,Width) values('mobtel','手机号码',90);

insert into #temp_vipsingle_Column(ColumnName,Caption,Width) values('depotid','业务发生店铺',100);
insert into #temp_vipsingle_Column(ColumnName,Caption,Width) values('dtpname','店铺名称',120);
insert into #temp_vipsingle_Column(ColumnName,Caption,Width) values('retail_code','销售单号',160);
insert into #temp_vipsingle_Column(ColumnName,Caption,Width) values('retail_date','销售时间',100);
insert into #temp_vipsingle_Column(ColumnName,Caption,Width) values('XFSums','消费金额',100);

insert into #temp_vipsingle_Column(ColumnName,Caption,Width) values('ShowOrder','规则序号',80);
insert into #temp_vipsingle_Column(ColumnName,Caption,Width) values('lastbuydate','最后消费时间',100);
insert into #temp_vipsingle_Column(ColumnName,Caption,Width) values('viptype_code','升级前卡类型',80);
insert into #temp_vipsingle_Column(ColumnName,Caption,Width) values('viptype_name','升级前卡类型名称',110);
insert into #temp_vipsingle_Column(ColumnName,Caption,Width) values('toviptype_code','升级后卡类型',80);

insert into #temp_vipsingle_Column(ColumnName,Caption,Width) values('toviptype_name','升级后卡类型名称',110);
insert into #temp_vipsingle_Column(ColumnName,Caption,Width) values('sure_date','升级时间',100);
insert into #temp_vipsingle_Column(ColumnName,Caption,Width) values('ZJSock','奖励积分',100);
insert into #temp_vipsingle_Column(ColumnName,Caption,Width) values('jf_code','奖励积分调整单号',160);

SELECT * FROM #temp_vipsingle_Column;

SELECT
	ROW_NUMBER() OVER(ORDER BY vr.[sure_date] desc) AS rid,
	--(CASE WHEN vr.[d_type]=0 THEN '升级' ELSE '降级' END) AS d_type,
    vu.[code],
    VU.[vipcode],
    vu.[name],
    VU.[mobtel],
    vr.[depotid],
    bd.[s_name] as dtpname,
    
    vr.[retail_code],
    CONVERT(VARCHAR(23),vr.[retail_date],120) AS retail_date,
    vr.[fcalcsums] AS XFSums,
    --CONVERT(VARCHAR(23),VU.[cr_date],120) AS cr_date,
    vr.[ShowOrder],
    vr.[viptype_code],
    vt1.[name] AS viptype_name,
    vr.[toviptype_code],
    vt2.[name] AS toviptype_name,
    CONVERT(VARCHAR(23),(CASE WHEN vr.[lastbuydate]<=CONVERT(DATETIME,'2010-01-01') THEN NULL ELSE vr.[lastbuydate] END),120) AS lastbuydate,
    CONVERT(VARCHAR(23),vr.[sure_date],120) AS sure_date,
    vr.[RetailCentem] AS ZJSock,
    vr.[jf_code]
FROM
   " + log.Database + @".[dbo].vip_retailsingleup vr
    INNER JOIN [dbo].[vip_user] vu ON vr.[vipuser_id] = vu.[id]
    INNER JOIN [dbo].[b_depot] bd ON vr.[depotid]=bd.[depotid]
    LEFT JOIN [dbo].[vip_type] vt1 ON vr.[viptype_id]=vt1.[id]
    LEFT JOIN [dbo].[vip_type] vt2 ON vr.[toviptype_id]=vt2.[id]
    INNER JOIN #dpt dpt on bd.id=dpt.id
WHERE 1=1
    AND CONVERT(VARCHAR(10),vr.[sure_date],120)>=@begdate
    AND CONVERT(VARCHAR(10),vr.[sure_date],120)<=@enddate
    AND (
    vu.code like '%'+@filter_search+'%' 
    or vu.vipcode like '%'+@filter_search+'%' 
    or vu.mobtel like '%'+@filter_search+'%'
    or vu.name like '%'+@filter_search+'%'
    )
ORDER BY vr.[sure_date] desc
");
            // Only these three filters are read, since the script has no @d_type parameter.
            string begdate = cond.GetString("begdate");
            string enddate = cond.GetString("enddate");
            string filter_search = cond.GetString("filter_search");
            return p.QueryDataSet(new
            {
                begdate = begdate,
                enddate = enddate,
                filter_search = filter_search
            });
        }

        /// <summary>
        /// Builds a per-depot card development report for the month before bDate. It counts gold
        /// ('01') and platinum ('02') cards whose up_date falls in that month, and counts confirmed
        /// upgrades 01 to 02, 01 to 03 and 02 to 03 from the log. These counts become development
        /// percentages. The result is the column definitions, then one row per depot in #dpt
        /// followed by a totals row.
        /// </summary>
        public DataSet VipCardDevelopReport(DbReport db, DbLog log, CloudParamEntity param, DbObject data) {

            SqlBuilderEntity p = new SqlBuilderEntity(db);
            p.AddPowerDepot(param);

            // Here cond supplies only bDate; the script derives its month range from it.
            var cond = JsonHelper.JsonToDbObject(param.Data);

            // Statement order matters here. #tempdptMain starts every count at 0, and the gold and
            // platinum count updates touch only depots that have a matching group. Gold_Develop is
            // set in the same UPDATE as Gold_to_DiamondCard and reads the Gold_to_PlatinumCard
            // value written just before. A rate is upgrades*1.0 divided by the previous count (or
            // by 1 when that count is 0), times 100, rounded to two places with '%' added. For
            // example, 3 plus 1 upgrades over 40 gold cards give '10.00%', and 2 over 0 give
            // '200.00%'. The totals row sorts last through asctype 1 and recomputes its rates from
            // the sums.
            p.Append(@"
/*

华丝卡类型
01	金卡
02	白金卡
03	钻石卡
*/

--选店
--if object_id('tempdb..#dpt')<>0 drop table #dpt;--当前用户所选店
--SELECT id INTO #dpt FROM CloudPower..power_dpt1087 a WHERE a.[selection]=1 and a.access = 1;

DECLARE @begdate VARCHAR(10),@enddate VARCHAR(10);

--指定日期的上月第一天和上月最后一天 
SELECT @begdate=CONVERT(VARCHAR(10),CONVERT(datetime,CONVERT(char(8),DATEADD(m,-1,@bDate),120)+'1'),120),
	   @enddate=CONVERT(VARCHAR(10),CONVERT(datetime,CONVERT(char(8),@bDate,120)+'1')-1,120)

--SELECT @begdate,@enddate;

if object_id('tempdb..#tempdptMain')<>0 drop table #tempdptMain;--店铺卡主数据列表
if object_id('tempdb..#tempGoldAndPlatinumCard')<>0 drop table #tempGoldAndPlatinumCard;--上月金卡数,白金卡数
if object_id('tempdb..#tempGold_to_PlatinumCard')<>0 drop table #tempGold_to_PlatinumCard;--上月金卡晋升白金卡数
if object_id('tempdb..#tempGold_to_DiamondCard')<>0 drop table #tempGold_to_DiamondCard;--上月金卡晋升钻石卡数
if object_id('tempdb..#tempPlatinum_to_DiamondCard')<>0 drop table #tempPlatinum_to_DiamondCard;--上月白金卡晋升钻石卡数
IF Object_id('Tempdb..#tempCard_Develop_Column') <>0  DROP TABLE  #tempCard_Develop_Column;

--字段列
create table #tempCard_Develop_Column  
(
  [id] int IDENTITY (1, 1) NOT NULL ,
  ColumnName varchar(50),        
  Caption varchar(50),                
  Width int default 80,              
  GroupName varchar(100),
  SummaryType INT default(6)
);

/*
SummaryType:
Sum = 0,
Min = 1,
Max = 2,
Count = 3,
Average = 4,
Custom = 5,
None = 6
*/
insert into #tempCard_Develop_Column(ColumnName,Caption,Width) values('rid','序号',60);
insert into #tempCard_Develop_Column(ColumnName,Caption,Width,SummaryType) values('depotid','仓店编号',100,3);
insert into #tempCard_Develop_Column(ColumnName,Caption,Width) values('s_name','仓店名称',200);

insert into #tempCard_Develop_Column(ColumnName,Caption,Width,SummaryType) values('lastGoldCard','上月金卡数',100,0);
insert into #tempCard_Develop_Column(ColumnName,Caption,Width,SummaryType) values('Gold_to_PlatinumCard','晋升白金卡数',100,0);
insert into #tempCard_Develop_Column(ColumnName,Caption,Width,SummaryType) values('Gold_to_DiamondCard','晋升钻石卡数',100,0);
insert into #tempCard_Develop_Column(ColumnName,Caption,Width) values('Gold_Develop','金卡发展率',100);

insert into #tempCard_Develop_Column(ColumnName,Caption,Width,SummaryType) values('lastPlatinumCard','上月白金卡数',100,0);
insert into #tempCard_Develop_Column(ColumnName,Caption,Width,SummaryType) values('Platinum_to_DiamondCard','晋升钻石卡数',100,0);
insert into #tempCard_Develop_Column(ColumnName,Caption,Width) values('Platinum_Develop','白金卡发展率',100);

--店铺类型明细：店铺分级,专员分区,新店/老店
select
	b.[id],
	a.[depotid],
	a.[s_name],
	0 AS lastGoldCard,
	0 AS Gold_to_PlatinumCard,
	0 AS Gold_to_DiamondCard,
	--CAST(0 AS DECIMAL(12,4)) AS Gold_Develop,
	cast('' as varchar(50)) AS Gold_Develop,
	0 AS lastPlatinumCard,
	0 AS Platinum_to_DiamondCard,
	--CAST(0 AS DECIMAL(12,4)) AS Platinum_Develop
	cast('' as varchar(50)) AS Platinum_Develop
into #tempdptMain
from
	#dpt b 
	inner join [dbo].[b_depot] a on b.[id]=a.[id]
where 1=1
order by a.[depotid];

--SELECT * FROM #tempdptMain;
--RETURN;

--获取上月金卡数和上月白金卡数:
--1.会员档案中在上月是金卡和白金卡。
--2.会员升降级记录中，上月有升降级为金卡和白金卡的数据。
SELECT
    DPT.[depotid],
    vt.[code] AS viptype_code,
    COUNT(*) AS lastGoldAndPlatinum_nums
INTO #tempGoldAndPlatinumCard
FROM
    [dbo].[vip_user] vu
    INNER JOIN [dbo].[vip_cardvip] vc ON vu.vipcard_id = vc.id
    INNER JOIN dbo.vip_type vt ON vu.viptype_id=vt.id
    LEFT JOIN vip_account va ON vu.[id]=va.[vipuser_id]
	--LEFT JOIN [dbo].[b_depot] DPT ON vu.[depot_id]=DPT.ID
	INNER JOIN #tempdptMain DPT ON vu.[depot_id]=DPT.ID
WHERE 1=1
	AND ISNULL(vu.[states],0)=1
	AND ISNULL(vc.[states],0)=1
	AND ISNULL(vt.[states],0)=1
	AND vc.[up_date] IS NOT NULL
	AND CONVERT(VARCHAR(10),vc.[up_date],126)>=@begdate
	AND CONVERT(VARCHAR(10),vc.[up_date],126)<=@enddate
GROUP BY DPT.[depotid],vt.[code]
ORDER BY DPT.[depotid],vt.[code];

--金卡数
UPDATE A
SET A.[lastGoldCard]=ISNULL(B.lastGoldAndPlatinum_nums,0)
FROM #tempdptMain A 
LEFT JOIN #tempGoldAndPlatinumCard B ON A.[depotid]=B.[depotid]
WHERE B.[viptype_code]='01';

--白金卡数
UPDATE A
SET A.lastPlatinumCard=ISNULL(B.lastGoldAndPlatinum_nums,0)
FROM #tempdptMain A 
LEFT JOIN #tempGoldAndPlatinumCard B ON A.[depotid]=B.[depotid]
WHERE B.[viptype_code]='02';

--金卡升白金卡
SELECT
    DPT.[depotid],
    COUNT(*) AS Gold_to_PlatinumCard
INTO #tempGold_to_PlatinumCard
FROM
    " + log.Database + @".[dbo].vip_UpOrDowngradeLog vl
    --INNER JOIN [dbo].[vip_user] vu ON vl.[vipuser_id] = vu.[id]
    --INNER JOIN [dbo].[b_depot] bd ON vl.[depotid] = bd.[depotid]
    --INNER JOIN #dpt dpt on bd.id=dpt.id
    INNER JOIN #tempdptMain DPT ON vl.[depotid]=DPT.[depotid]
WHERE
    1 = 1 
    AND vl.[d_type] = 0 
    AND vl.[viptype_code] = '01' 
    AND vl.toviptype_code = '02'
    AND ISNULL(VL.sure,0)=1
    AND CONVERT(VARCHAR(10),VL.[sure_date],126)>=@begdate
	AND CONVERT(VARCHAR(10),vL.[sure_date],126)<=@enddate
GROUP BY DPT.[depotid]
ORDER BY DPT.[depotid];

UPDATE A
SET A.Gold_to_PlatinumCard=ISNULL(B.Gold_to_PlatinumCard,0)
FROM #tempdptMain A 
LEFT JOIN #tempGold_to_PlatinumCard B ON A.[depotid]=B.[depotid];
    
--金卡升钻石卡    
SELECT
    DPT.[depotid],
    COUNT(*) AS Gold_to_DiamondCard
INTO #tempGold_to_DiamondCard
FROM
    " + log.Database + @".[dbo].vip_UpOrDowngradeLog vl
    INNER JOIN #tempdptMain DPT ON vl.[depotid]=DPT.[depotid]
WHERE
    1 = 1 
    AND vl.[d_type] = 0 
    AND vl.[viptype_code] = '01' 
    AND vl.toviptype_code = '03'
    AND ISNULL(VL.sure,0)=1
    AND CONVERT(VARCHAR(10),VL.[sure_date],126)>=@begdate
	AND CONVERT(VARCHAR(10),vL.[sure_date],126)<=@enddate
GROUP BY DPT.[depotid]
ORDER BY DPT.[depotid];

UPDATE A
SET A.Gold_to_DiamondCard=ISNULL(B.Gold_to_DiamondCard,0),
	A.[Gold_Develop]=CONVERT(varchar(50),CAST((A.[Gold_to_PlatinumCard]+ISNULL(B.Gold_to_DiamondCard,0))*1.0/(CASE ISNULL(A.[lastGoldCard],0) WHEN 0 THEN 1 ELSE A.[lastGoldCard] END)*100 as decimal(18,2)))+'%'
FROM #tempdptMain A 
LEFT JOIN #tempGold_to_DiamondCard B ON A.[depotid]=B.[depotid];
    
--白金卡升钻石卡    
SELECT
    DPT.[depotid],
    COUNT(*) AS Platinum_to_DiamondCard
INTO #tempPlatinum_to_DiamondCard
FROM
    " + log.Database + @".[dbo].vip_UpOrDowngradeLog vl
    INNER JOIN #tempdptMain DPT ON vl.[depotid]=DPT.[depotid]
WHERE
    1 = 1 
    AND vl.[d_type] = 0 
    AND vl.[viptype_code] = '02' 
    AND vl.toviptype_code = '03'
    AND ISNULL(VL.sure,0)=1
    AND CONVERT(VARCHAR(10),VL.[sure_date],126)>=@begdate
	AND CONVERT(VARCHAR(10),vL.[sure_date],126)<=@enddate
GROUP BY DPT.[depotid]
ORDER BY DPT.[depotid];

UPDATE A
SET A.[Platinum_to_DiamondCard]=ISNULL(B.Platinum_to_DiamondCard,0),
	A.[Platinum_Develop] =CONVERT(varchar(50),CAST(ISNULL(B.Platinum_to_DiamondCard,0)*1.0/(CASE ISNULL(A.[lastPlatinumCard],0) WHEN 0 THEN 1 ELSE A.[lastPlatinumCard] END)*100 as decimal(18,2)))+'%'
FROM #tempdptMain A 
LEFT JOIN #tempPlatinum_to_DiamondCard B ON A.[depotid]=B.[depotid];

SELECT * FROM #tempCard_Develop_Column;

SELECT ROW_NUMBER() OVER ( ORDER BY A.[asctype],A.[depotid] ) AS rid ,A.* FROM
(
SELECT
	0 AS asctype,
    A.*
FROM
    #tempdptMain A
UNION ALL
SELECT
	1 AS asctype,
    0 AS id,
    ' ' AS depotid,
    '合   计' AS s_name,
    SUM(lastGoldCard) AS lastGoldCard,
    SUM(Gold_to_PlatinumCard) AS Gold_to_PlatinumCard,
    SUM(Gold_to_DiamondCard) AS Gold_to_DiamondCard,
    CONVERT(varchar(50),CAST((SUM(Gold_to_PlatinumCard)+SUM(Gold_to_DiamondCard))*1.0/(CASE SUM(lastGoldCard) WHEN 0 THEN 1 ELSE SUM(lastGoldCard) END)*100 as decimal(18,2)))+'%'  AS Gold_Develop,
    SUM(lastPlatinumCard) AS lastPlatinumCard,
    SUM(Platinum_to_DiamondCard) AS Platinum_to_DiamondCard,
    CONVERT(varchar(50),CAST(SUM(Platinum_to_DiamondCard)*1.0/(CASE SUM(lastPlatinumCard) WHEN 0 THEN 1 ELSE SUM(lastPlatinumCard) END)*100 as decimal(18,2)))+'%' AS Platinum_Develop
FROM
    #tempdptMain A
) A ORDER BY A.[asctype],A.[depotid]
");
            // bDate is the only parameter. The script sets @begdate to the first day of the
            // previous month by formatting DATEADD(m,-1,@bDate) as 'yyyy-mm-' and adding '1'. It
            // sets @enddate to the day before the first of bDate's own month, so the range always
            // covers exactly that previous calendar month.
            string bDate = cond.GetString("bDate");
            // Only two statements in the script return rows, so the results are the column
            // definitions first and the depot rows with their totals second.
            return p.QueryDataSet(new
            {
                bDate = bDate
            });
        }
    }

}
