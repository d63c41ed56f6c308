/*
 * Reads and writes repair orders in c_productmaintain, plus the outbound request documents linked
 * to them. The paged list builds its rows into a temporary table through SqlBuilderEntity, limits
 * them to the depots in #dpt, and hands a SELECT over that table to PageQuery. The other methods
 * each run one query, insert or update, casting the DbBase argument to DbFactory. The header,
 * style and sub rows of an outbound request are inserted separately, and UpdateOutIndentSQSummany
 * then totals the sub rows onto the header. A repair's by3 holds its request code, and the list
 * and detail queries join on it to find the outindentset code.
 */
using System.Text;
using System.Data;

namespace BRARINO.WeiXin.DataAccess
{
    public class DARepair
    {
        /// <summary>
        /// 维修单列表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public Cloud.Public.Entity.DbPageTable GetRepairInfo(Cloud.Public.DbBase db, Cloud.Public.Entity.DbPageTable pt,
            Cloud.Public.CloudParamEntity p)
        {
            // The filterData parameter holds a JSON object, and which of its keys are present
            // decides the extra WHERE clauses added below.
            Cloud.Public.DbObject filterData = Cloud.Public.JsonHelper.JsonToDbObject(p.Get("filterData").Value);
            Cloud.Public.Entity.SqlBuilderEntity builder = new Cloud.Public.Entity.SqlBuilderEntity((Cloud.Public.DbFactory)db);
            string depot_id = p.Depot_Id;
            // The main query inner-joins #dpt, so only repairs whose depot is in that table are
            // listed. For a store login, #dpt holds just the logged-in depot, and any leftover
            // #dpt is dropped first so that SELECT INTO does not fail.
            if (p.UserType != Cloud.Public.EnumUserType.ClothingOrg)
            {
                builder.AddPowerDepot(p);
            }
            else  //门店登录
            {
                builder.AppendFormat(
@"
IF OBJECT_ID('tempdb.dbo.#dpt')<>0 DROP TABLE #dpt;
SELECT a.id INTO #dpt FROM dbo.b_depot AS a WHERE id = @depot_id;");
            }
            // states turns the three confirmation flags into one code, with null read as 0. For
            // example, setchk_sure=1, chk_sure=1 and sure=0 gives 2. xuhao numbers rows by
            // creation day, newest first, and is the paging key. A null ptype counts as 2,
            // headquarters repair. The left-join chain from by3 through sq, chk and sell gives a
            // null outindentset_code if any link is missing. WHERE 1 = 1 lets every filter start
            // with AND.
            builder.AppendLine(
@"
SELECT ROW_NUMBER() OVER(ORDER BY CONVERT(VARCHAR(10), a.cr_date, 126) DESC) AS xuhao,
	   CASE WHEN ISNULL(a.setchk_sure, 0) = 0 THEN 0
			WHEN (ISNULL(a.setchk_sure, 0) > 0 AND ISNULL(a.chk_sure, 0) = 0) THEN 1
			WHEN (ISNULL(a.chk_sure, 0) > 0 AND ISNULL(a.sure, 0) = 0) THEN 2
			WHEN ISNULL(a.sure, 0) > 0 THEN 3 END AS states,
	   CAST(a.id AS VARCHAR(50)) AS id,a.productid,a.selltype,a.st_area,a.image_url,a.bill,a.retailname,a.tel,a.depot_id,a.depotid,
	   b.s_name AS depot_name,a.accept_date,a.styleid,c.s_name AS style_name,a.clothing_id,a.clothingid,a.color_name,a.s_price,
	   a.buy_date,a.newold,a.repairday,a.exigence,a.repairtext,CONVERT(VARCHAR(10), a.setchk_date, 126) AS setchk_date,  
	   a.retype,a.recompany,a.readd,a.retel,a.rename,a.renametel,a.retext,CONVERT(VARCHAR(10), a.setsure_date, 126) AS setsure_date,
	   CONVERT(VARCHAR(10), a.getchk_date, 126) AS getchk_date,a.planrepairday,a.qualitytext,a.taketext,
	   a.takedissent,a.taketype,a.charge,a.chargetext,a.chargesums,a.takename,a.takepic,a.movetype,a.movecompany,
	   a.moveadd,a.movename,a.movetel,a.movenametel,
	   CONVERT(VARCHAR(10), a.getsure_date, 126) AS getsure_date,
	   CONVERT(VARCHAR(10), a.chksure_date, 126) AS chksure_date,
	   CONVERT(VARCHAR(10), a.sure_date, 126) AS sure_date,
	   a.my1,a.my2,a.clienttext,a.by3,(CASE WHEN isnull(a.ptype, 2) = 2 THEN '总部维修' ELSE '本地维修' END) AS ptypestr,a.ptype,a.cr_date,
       sell.code AS outindentset_code
INTO @@temptable
FROM c_productmaintain AS a
INNER JOIN b_depot AS b ON a.depot_id = b.id
INNER JOIN b_style AS c ON a.styleid = c.styleid
INNER JOIN #dpt d ON d.id = b.id
LEFT JOIN dbo.u_outindentsq AS sq ON a.by3 = sq.code
LEFT JOIN dbo.u_outindentchk AS chk ON sq.id = chk.cz_id
LEFT JOIN dbo.u_outindentset AS sell ON chk.id = sell.cz_id
WHERE 1 = 1");
            // The key only switches the filter on; the bounds come from filter_begdate and
            // filter_enddate. Dates are compared as yyyy-mm-dd text, so both ends are inclusive
            // whole days.
            if (filterData.ContainsKey("filter_cr_date"))
            {
                builder.AppendFormat(
@"AND CONVERT(VARCHAR(10), a.accept_date, 126) BETWEEN @filter_begdate AND @filter_enddate");
            }
            // Any billtype value other than the two named ones adds no ptype condition. The state
            // filter is read only when the filter_billtype key exists.
            if (filterData.ContainsKey("filter_billtype"))
            {
                if (filterData.GetString("filter_billtype") == "本地维修")
                {
                    builder.AppendFormat(" AND ISNULL(a.ptype, 2) = 1");
                }
                else if (filterData.GetString("filter_billtype") == "总部维修")
                {
                    builder.AppendFormat(" AND ISNULL(a.ptype, 2) = 2");
                }
                // An empty string means no state filter. Each label picks one states code from the
                // CASE above: 未提交 is 0, 待处理 is 1, 未收货 is 2, and both 已收货 and 已接收 are 3.
                if (filterData.GetString("filter_states") != "")
                {
                    if (filterData.GetString("filter_states") == "未提交")
                    {
                        builder.AppendFormat(" AND ISNULL(a.setchk_sure, 0) = 0 ");
                    }
                    else if (filterData.GetString("filter_states") == "待处理")
                    {
                        builder.AppendFormat(" AND ISNULL(a.setchk_sure,0)>0 AND isnull(a.chk_sure,0)=0  ");
                    }
                    else if (filterData.GetString("filter_states") == "未收货")
                    {
                        builder.AppendFormat(" AND isnull(a.chk_sure,0)>0 AND isnull(a.sure,0)=0 ");
                    }
                    else if (filterData.GetString("filter_states") == "已收货" || filterData.GetString("filter_states") == "已接收")
                    {
                        builder.AppendFormat(" AND isnull(a.sure, 0) > 0 ");
                    }
                }
            }
            // Execute runs the whole batch and fills the temporary table. The named values bind
            // @filter_begdate, @filter_enddate and @depot_id in the SQL above.
            builder.Execute(new
            {
                filter_begdate = filterData.GetString("filter_begdate"),
                filter_enddate = filterData.GetString("filter_enddate"),
                depot_id = p.Depot_Id
            });
            // TableName is read after Execute, and the paged SELECT reads from that table instead
            // of repeating the joins.
            string tableName = builder.TableName;
            StringBuilder viewName = new StringBuilder();
            viewName.AppendLine("SELECT * FROM " + tableName + " AS a");
            pt.Sql = viewName.ToString();
            // The paging key must be xuhao, the row number given in the temporary table.
            pt.PrimaryKey = "xuhao";
            // The wrapping SELECT has no parameters of its own, so an empty object is passed.
            return ((Cloud.Public.DbFactory)db).PageQuery(pt, new { });
        }


        /// <summary>
        /// 货品编号
        /// </summary>
        /// <param name="db"></param>
        /// <param name="clothingid"></param>
        /// <returns></returns>
        public Cloud.Public.DbObject GetClothing(Cloud.Public.DbBase db, string clothingid)
        {
            // Finds one SKU by its code, with its color code and name and its size id. j_price
            // comes from the style row. NOLOCK reads without waiting on locks, so uncommitted data
            // may be returned.
            string sql = @"SELECT CAST(a.id AS VARCHAR(50)) AS clothing_id,a.clothingid,a.styleid,c.colorid,c.colorname AS color_name,a.sizeid,b.j_price
 FROM dbo.b_clothing a (NOLOCK)
 LEFT JOIN dbo.b_style b (NOLOCK) ON a.style_id=b.id
 LEFT JOIN dbo.b_color c (NOLOCK) ON a.color_id=c.id
 WHERE a.clothingid=@clothingid";
            return ((Cloud.Public.DbFactory)db).QueryItem(sql, new { clothingid = clothingid });
        }

        /// <summary>
        /// 服装编号
        /// </summary>
        /// <param name="db"></param>
        /// <param name="styleid"></param>
        /// <returns></returns>
        public Cloud.Public.DbObject GetStyle(Cloud.Public.DbBase db, string styleid)
        {
            // The code is matched as a substring, and TOP 1 has no ORDER BY, so when several
            // active styles match, which one is returned is not fixed. s_price repeats x_price and
            // discount is fixed at 1. show_name joins code, name and helpid, with a null helpid
            // read as empty.
            string sql = @"SELECT TOP 1 CAST(a.id AS VARCHAR(50)) AS id,a.styleid AS code,a.s_name AS name,a.styleid+'、'+a.s_name+'、'+ISNULL(a.helpid, '') AS show_name,a.x_price,a.j_cost,a.j_price,a.x_price AS s_price,1.000000 AS discount,a.image_url,a.px_price,a.k_price,a.jy_price
 FROM dbo.b_style a (NOLOCK)
 WHERE a.states = 1 AND (a.styleid LIKE '%'+@styleid+'%')";
            return ((Cloud.Public.DbFactory)db).QueryItem(sql, new { styleid = styleid });
        }

        /// <summary>
        /// 服装颜色
        /// </summary>
        /// <param name="style_id"></param>
        /// <returns></returns>
        public System.Data.DataTable GetColor(Cloud.Public.DbBase db, string style_id)
        {
            // style_id is the style's internal id, not its code. Only active color rows are
            // returned, and showorder numbers them 1, 2, … by color code.
            return ((Cloud.Public.DbFactory)db).QueryTable(@"
SELECT CAST(a.color_id AS VARCHAR(50)) AS color_id, b.colorid, b.colorname, ROW_NUMBER() OVER (ORDER BY b.colorid) AS showorder
FROM dbo.b_style sty, dbo.b_stylesubc a, dbo.b_color b
WHERE sty.id = a.style_id AND a.color_id = b.id AND a.states = 1 AND sty.id = @style_id;", new { style_id = style_id }
);
        }

        /// <summary>
        /// 服装尺码
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_id"></param>
        /// <returns></returns>
        public System.Data.DataTable GetSize(Cloud.Public.DbBase db, string style_id)
        {
            // Returns at most 30 active sizes, numbered in order of the size table's showorder and
            // then sizeid.
            return ((Cloud.Public.DbFactory)db).QueryTable(@"
SELECT TOP 30 CAST(a.size_id AS VARCHAR(50)) AS size_id, b.sizeid, b.sizename, ROW_NUMBER() OVER (ORDER BY b.showorder, b.sizeid) AS showorder
FROM dbo.b_style sty, dbo.b_stylesubs a, dbo.b_size b
WHERE sty.id = a.style_id AND a.size_id = b.id AND a.states = 1 AND sty.id = @style_id;",
                new
                {
                    style_id = style_id
                }
            );
        }

        /// <summary>
        /// 维修单上报取新增
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public void Add(Cloud.Public.DbBase db, object data)
        {
            ((Cloud.Public.DbFactory)db).Insert("c_productmaintain", data);
        }

        /// <summary>
        /// 维修单明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="UpdateUrl"></param>
        /// <returns></returns>
        /// <remarks>
        /// 获取出库单号
        /// </remarks>
        public Cloud.Public.DbObject GetProduct(Cloud.Public.DbBase db, string id, string UpdateUrl)
        {
            // Uses the same states CASE as the list, so the codes agree. image_url gets the
            // UpdateUrl prefix, and a null UpdateUrl adds nothing; a null stored image_url still
            // gives null. The dates are cut to yyyy-mm-dd.
            string sql = @"
SELECT CAST(a.id AS VARCHAR(50)) AS id,
       CASE WHEN ISNULL(a.setchk_sure, 0) = 0 THEN 0
	  	    WHEN (ISNULL(a.setchk_sure, 0) > 0 AND ISNULL(a.chk_sure, 0) = 0) THEN 1
	  	    WHEN (ISNULL(a.chk_sure, 0) > 0 AND ISNULL(a.sure, 0) = 0) THEN 2
	  	    WHEN ISNULL(a.sure, 0) > 0 THEN 3 END AS states,
       a.productid,
       a.selltype,
       a.st_area,
       a.bill,
       a.retailname,
       a.tel,
	   a.depot_id,
       a.depotid,
       a.accept_date,
       a.styleid,
	   a.clothing_id,
       a.clothingid,
       a.color_name,
       a.s_price,
       a.buy_date,
       a.newold,
       a.repairday, 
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
       CONVERT(CHAR(10), a.setsure_date, 126) AS setsure_date,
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
       ISNULL(@UpdateUrl, '') + a.image_url AS image_url,
       a.clienttext,
       a.by3,
       a.ptype,
       a.DptExpressNumber,
       a.ExpressNumber,
       sell.code AS outindentset_code
FROM dbo.c_productmaintain AS a
LEFT JOIN dbo.u_outindentsq AS sq ON a.by3 = sq.code
LEFT JOIN dbo.u_outindentchk AS chk ON sq.id = chk.cz_id
LEFT JOIN dbo.u_outindentset AS sell ON chk.id = sell.cz_id
WHERE a.id = @id";
            // QueryItem returns the single detail row for this repair id.
            return ((Cloud.Public.DbFactory)db).QueryItem(sql, new { id = id, UpdateUrl = UpdateUrl });
        }

        /// <summary>
        /// 维修单: 修改维修信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public void Update(Cloud.Public.DbBase db, object data, string id)
        {
            ((Cloud.Public.DbFactory)db).Update("c_productmaintain", data, new { id = id });
        }

        /// <summary>
        /// 维修单: 取得相应的款式信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public Cloud.Public.DbObject GetRepairInfo(Cloud.Public.DbBase db, string id)
        {
            // Gathers what an outbound request needs: the repair's depot and its merchant as the
            // sending side, and the cost and price fields of the repaired SKU. With left joins, a
            // missing depot or clothing row gives nulls instead of no row.
            return ((Cloud.Public.DbFactory)db).QueryItem(@"
SELECT a.productid, a.by3, b.id AS setdepot_id, b.merchant_id AS setmerchant_id, a.clothing_id, c.style_id, c.j_cost,c.j_price, c.x_price
FROM dbo.c_productmaintain AS a (NOLOCK)
LEFT JOIN dbo.b_depot AS b (NOLOCK) ON a.depot_id = b.id
LEFT JOIN dbo.b_clothing AS c (NOLOCK) ON a.clothing_id = c.id
WHERE a.id = @id;", new { id = id });
        }

        /// <summary>
        /// 查询出库单是否已生成
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool ExistsOutIndentSQ(Cloud.Public.DbFactory db, object data)
        {
            // data must carry a code value. The result is true if any request header with that
            // code exists, so a request can be checked before it is inserted again.
            return db.ExistsSql("SELECT TOP 1 1 FROM dbo.u_outindentsq WHERE code = @code ", data);
        }

        /// <summary>
        /// 出库单-申请-主表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddOutIndentSQ(Cloud.Public.DbBase db, object data)
        {
            ((Cloud.Public.DbFactory)db).Insert("dbo.u_outindentsq", data);
        }

        /// <summary>
        /// 出库单-申请-款式表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddOutIndentSQStyle(Cloud.Public.DbBase db, object data)
        {
            ((Cloud.Public.DbFactory)db).Insert("dbo.u_outindentsqstyle", data);
        }

        /// <summary>
        /// 出库单-申请-子表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddOutIndentSQSub(Cloud.Public.DbBase db, object data)
        {
            ((Cloud.Public.DbFactory)db).Insert("dbo.u_outindentsqsub", data);
        }

        /// <summary>
        /// 更新申请单抬头表的合计
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        public void UpdateOutIndentSQSummany(Cloud.Public.DbBase db, string code)
        {
            // SUM with no matching rows still returns one row with null totals, so Rows[0] exists
            // even before any sub rows are inserted. Run this after the sub rows are in. For
            // example, sub rows of 2 and 3 pieces at s_price 100 give znums 5 and spsums 500.
            DataTable dt = GetOutIndentSQSummany(db, code);
            // The @ prefixes are C# verbatim identifiers, so the property and column names are
            // znums, spsums and so on. The update is keyed on the id column with the code value
            // passed in.
            var data = new
            {
                @znums = dt.Rows[0]["znums"],
                @spsums = dt.Rows[0]["spsums"],
                @jcsums = dt.Rows[0]["jcsums"],
                @xpsums = dt.Rows[0]["xpsums"],
                @jpsums = dt.Rows[0]["jpsums"]
            };
            ((Cloud.Public.DbFactory)db).Update("dbo.u_outindentsq", data, new { id = code });
        }

        /// <summary>
        /// 取申请单抬头表的合计
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        public System.Data.DataTable GetOutIndentSQSummany(Cloud.Public.DbBase db, string code)
        {
            // Each total multiplies nums by the price or cost stored on the same sub row, over
            // every sub row with this code.
            return ((Cloud.Public.DbFactory)db).QueryTable(@"
SELECT SUM(nums) AS znums, SUM(nums * s_price) AS spsums, SUM(nums * j_cost) AS jcsums, SUM(nums * x_price) AS xpsums,SUM(nums * j_price) AS jpsums
FROM dbo.u_outindentsqsub
WHERE code = @code;", new { code = code });
        }


        /// <summary>
        /// 维修单: 更新出库申请单号
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="by3"></param>
        public void EditRepairStates(Cloud.Public.DbBase db, string id, string by3)
        {
            ((Cloud.Public.DbFactory)db).Execute(@"UPDATE c_productmaintain SET by3 = @by3 where id=@id", new { id = id, by3 = by3 });
        }
    }
}
