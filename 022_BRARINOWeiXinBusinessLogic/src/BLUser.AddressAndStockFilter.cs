/*
 * The partial BLUser class serves three API needs: it returns the address hierarchy as nested
 * JSON, it has a log endpoint, and it holds a private helper that turns exact-match filters into
 * depot and style id sets. The helper writes every requested filter value into one shared temp
 * table, tagging each row with its filter key in group_filter. It then builds each id table by
 * inner-joining the base table against the tagged rows, so every extra filter narrows the set. The
 * returned DbObject carries the temp table names and flags that say whether each table was built.
 */
using System.Collections.Generic;
using System.Text;
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.Entity;
using Cloud.Public.BusinessLogic;
using Cloud.ALiYun.Entity;
using Cloud.DataService.BusinessLogic;
using Cloud.Domain.BusinessLogic;
using Cloud.Domain.DataAccess;
using System.Web;
using Cloud.NetPay.Entity;

namespace BRARINO.WeiXin.BusinessLogic
{
    /// <summary>
    /// 提供系统中使用的 API 接口
    /// </summary>
    public partial class BLUser : BaseBusiness
    {
        #region 基础数据接口

        /// <summary>
        /// 获取地址数据集列表
        /// </summary>
        [ApiAttr("business.weixin.system.address.item.get", "获取地址数据集列表")]
        public CloudDataEntity GetCashierAddressList()
        {
            var r = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                // Four levels of b_address_data are nested: d_type 0 rows are linked to d_type 1
                // rows through provinceCode, then to d_type 2 through cityCode, then to d_type 3
                // through areaCode. Each lower level is built as a FOR JSON array in a children
                // column. Only the top level has an ORDER BY, so SQL Server does not guarantee the
                // order of the nested arrays.
                r.Data = JsonHelper.ModelToJson(db.Query(@"
SELECT a.code,a.name,
   	(
   	   		SELECT k1.code,k1.name,
      	   		(
         	   			SELECT k2.code,k2.name,
         	    		(
         	    	    	SELECT k3.code,k3.name
         	    	    	FROM dbo.b_address_data AS k3
         	    	    	WHERE k3.d_type = 3 AND k3.areaCode = k2.code
         	    	    	FOR JSON PATH
         	    		) AS children
         				FROM dbo.b_address_data AS k2
         				WHERE k2.d_type = 2 AND k2.cityCode = k1.code
         				FOR JSON PATH
      				) AS children
   	   		FROM dbo.b_address_data AS k1
   	   		WHERE k1.d_type = 1 AND k1.provinceCode = a.code
   			FOR JSON PATH
   		) AS children
FROM dbo.b_address_data AS a
WHERE a.d_type = 0
ORDER BY a.code,a.name"));
            }

            return r;
        }
        #endregion

        #region 开放业务获取 API

        /// <summary>
        /// 按钮点击操作事件日志
        /// </summary>
        [ApiAttr("business.weixin.system.btn.apilog.item.add", "按钮点击操作事件日志")]
        public CloudDataEntity AddBtnApiLog()
        {
            var r = new CloudDataEntity();

            return r;
        }
        #endregion

        #region 库存信息

        /// <summary>
        /// 读取执行库存中精确条件数据
        /// </summary>
        private DbObject InsertExact(DbBase db, string filter_exact)
        {
            // When filter_exact is null, no SQL runs and the returned DbObject has none of the
            // temp_dpt, temp_style, isdpt or issty keys, so callers must allow for their absence.
            var r = new DbObject();

            //条件类型：精确
            if (filter_exact != null)
            {
                // Holds the filter values for both the depot and the style sections. Id-typed
                // filters such as type and brand are matched through group_id; all other filters
                // are matched through group_value.
                var exactTable = self.GetTempTable;

                db.Execute(@"CREATE TABLE " + exactTable + @"
(
    group_id bigint,
    group_filter VARCHAR(100),
    group_name VARCHAR(100),
    group_value VARCHAR(100),
    group_type INT,
    success BIT
)");

                #region 库存条件

                var qeDepotFilter = new DbArray();
                var depotIsFilter = false;
                var depotTempTable = self.GetTempTable;
                var sbQeDepotFilter = new StringBuilder();
                // The statement starts by selecting every depot, and each join appended below
                // narrows it. Values within one filter act as OR, while different filters combine
                // as AND.
                sbQeDepotFilter.AppendLine(@"
CREATE TABLE " + depotTempTable + @" (id bigint)
INSERT INTO " + depotTempTable + @"(id)
SELECT a.id
FROM dbo.b_depot AS a");

                // filter_exact is parsed again for each key. A missing key gives an empty array,
                // which skips that filter.
                var depotFilterTypeData = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_dpt_type") ?? new DbArray();
                if (depotFilterTypeData.Count > 0)
                {
                    // If one filter lists the same value twice, the join matches each depot twice,
                    // so its id appears twice in the temp table.
                    sbQeDepotFilter.AppendLine(@"
INNER JOIN (
    SELECT t1.group_id
    FROM " + exactTable + @" AS t1
    WHERE t1.group_filter = 'filter_dpt_type'
) AS c ON a.d_type = c.group_id");

                    depotIsFilter = true;
                    qeDepotFilter.AddRange(depotFilterTypeData);
                }

                var depotFilterAreaData = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_dpt_area") ?? new DbArray();
                if (depotFilterAreaData.Count > 0)
                {
                    sbQeDepotFilter.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + exactTable + @" AS t1
    WHERE t1.group_filter = 'filter_dpt_area'
) AS b ON a.st_area = b.group_value");

                    depotIsFilter = true;
                    qeDepotFilter.AddRange(depotFilterAreaData);
                }

                var depotFilterLevelData = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_dpt_level") ?? new DbArray();
                if (depotFilterLevelData.Count > 0)
                {
                    sbQeDepotFilter.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + exactTable + @" AS t1
    WHERE t1.group_filter = 'filter_dpt_level'
) AS d ON a.st_level = d.group_value");

                    depotIsFilter = true;
                    qeDepotFilter.AddRange(depotFilterLevelData);
                }

                // With no depot filter, the script never runs and depotTempTable is never created,
                // but its name is still returned. The isdpt flag, which is false in that case, is
                // what tells callers not to read that table.
                if (depotIsFilter)
                {
                    // The filter rows must be in exactTable before the script runs, because its
                    // joins read them. The joins choose rows by group_filter, so an element whose
                    // group_filter does not match the key it came from is ignored.
                    db.InsertDbArry(exactTable, qeDepotFilter);

                    db.Execute(sbQeDepotFilter.ToString(), new { });
                }
                #endregion

                #region 款式条件

                var qeStyleFilter = new DbArray();
                var styleIsFilter = false;
                var styleTempTable = self.GetTempTable;
                var sbQeStyleFilter = new StringBuilder();
                sbQeStyleFilter.AppendLine(@"
CREATE TABLE " + styleTempTable + @" (id bigint)
INSERT INTO " + styleTempTable + @"(id)
SELECT a.id
FROM dbo.b_style AS a");

                // Brand is the only style filter matched on an id. It compares brand_id with
                // group_id, while the year, month, type, dl and xl filters compare text columns
                // with group_value.
                var styleFilterTypeData = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_brand") ?? new DbArray();
                if (styleFilterTypeData.Count > 0)
                {
                    sbQeStyleFilter.AppendLine(@"
INNER JOIN (
	SELECT t1.group_id
	FROM " + exactTable + @" AS t1
	WHERE t1.group_filter = 'filter_sty_brand'
) AS b ON a.brand_id = b.group_id");

                    styleIsFilter = true;
                    qeStyleFilter.AddRange(styleFilterTypeData);
                }

                var styleFilterAreaData = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_year") ?? new DbArray();
                if (styleFilterAreaData.Count > 0)
                {
                    sbQeStyleFilter.AppendLine(@"
INNER JOIN (
	SELECT t1.group_value
	FROM " + exactTable + @" AS t1
	WHERE t1.group_filter = 'filter_sty_year'
) AS c ON a.st_year = c.group_value");

                    styleIsFilter = true;
                    qeStyleFilter.AddRange(styleFilterAreaData);
                }

                var styleFilterMonthData = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_month") ?? new DbArray();
                if (styleFilterMonthData.Count > 0)
                {
                    sbQeStyleFilter.AppendLine(@"
INNER JOIN (
	SELECT t1.group_value
	FROM " + exactTable + @" AS t1
	WHERE t1.group_filter = 'filter_sty_month'
) AS d ON a.st_month = d.group_value");

                    styleIsFilter = true;
                    qeStyleFilter.AddRange(styleFilterMonthData);
                }

                var styleFilterTypeNameData = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_type") ?? new DbArray();
                if (styleFilterTypeNameData.Count > 0)
                {
                    sbQeStyleFilter.AppendLine(@"
INNER JOIN (
	SELECT t1.group_value
	FROM " + exactTable + @" AS t1
	WHERE t1.group_filter = 'filter_sty_type'
) AS e ON a.st_type = e.group_value");

                    styleIsFilter = true;
                    qeStyleFilter.AddRange(styleFilterTypeNameData);
                }

                var styleFilterDlData = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_dl") ?? new DbArray();
                if (styleFilterDlData.Count > 0)
                {
                    // Only group_value from this subquery is used by the join, so SELECT * here
                    // returns the same rows as selecting that one column.
                    sbQeStyleFilter.AppendLine(@"
INNER JOIN (
	SELECT *
	FROM " + exactTable + @" AS t1
	WHERE t1.group_filter = 'filter_sty_dl'
) AS f ON a.st_dl = f.group_value");

                    styleIsFilter = true;
                    qeStyleFilter.AddRange(styleFilterDlData);
                }

                var styleFilterXlData = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_xl") ?? new DbArray();
                if (styleFilterXlData.Count > 0)
                {
                    sbQeStyleFilter.AppendLine(@"
INNER JOIN (
	SELECT *
	FROM " + exactTable + @" AS t1
	WHERE t1.group_filter = 'filter_sty_xl'
) AS g ON a.st_xl = g.group_value");

                    styleIsFilter = true;
                    qeStyleFilter.AddRange(styleFilterXlData);
                }

                if (styleIsFilter)
                {
                    // Depot filter rows may already be in exactTable at this point. Each style
                    // join filters on its own group_filter, so those depot rows do not affect the
                    // style result.
                    db.InsertDbArry(exactTable, qeStyleFilter);

                    db.Execute(sbQeStyleFilter.ToString(), new { });
                }
                #endregion

                // Both names are always returned whenever filter_exact is not null. isdpt and
                // issty show which of the two tables was actually created and filled.
                r.Add("temp_dpt", depotTempTable);
                r.Add("temp_style", styleTempTable);
                r.Add("isdpt", depotIsFilter);
                r.Add("issty", styleIsFilter);
            }

            return r;
        }
        #endregion

    }
}
