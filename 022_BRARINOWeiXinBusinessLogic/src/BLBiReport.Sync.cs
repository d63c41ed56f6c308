/*
 * Builds temporary tables of depot ids and style ids that pass the exact-match filters of a BI
 * report request for the current user. InsertExact reads a JSON filter object and writes the
 * chosen filter values as rows of one shared temp table. For each of the two dimensions it then
 * runs an INSERT...SELECT that starts from the ids the user may access and adds one INNER JOIN on
 * that shared table for each filter key that has values. The temp table names and two flags saying
 * whether each table was built are returned in a DbObject.
 */
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.Entity;
using BRARINO.WeiXin.DataAccess;
using System.Collections.Generic;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace BRARINO.WeiXin.BusinessLogic
{
    /// <summary>
    /// BI报表
    /// </summary>
    [ApiAttr("微信BI报表")]
    public partial class BLBiReport : BaseBusiness
    {

        /// <summary>
        /// Returns an empty DbObject when filter_exact is null; otherwise it returns keys temp_dpt,
        /// temp_style, isdpt and issty, and each flag is true only when at least one filter of that
        /// dimension had values.
        /// </summary>
        private DbObject InsertExact(DbBase db,string filter_exact)
        {

            DbObject resultObj = new DbObject();

            // Nothing is created for a null filter string, so callers must not expect any of the
            // four keys in that case.
            if (filter_exact != null)
            {

                // Shared by both dimensions: the depot rows and style rows go into this same
                // table, and each join selects only its own rows by group_filter.
                string temp_exact = base.self.GetTempTable;
                db.Execute(@"CREATE TABLE " + temp_exact + @"
(
    group_id bigint,
    group_filter VARCHAR(100),
    group_name VARCHAR(100),
    group_value VARCHAR(100),
    group_type INT,
    success BIT
)");

                DbArray Param = new DbArray();
                bool dptFilter = false;
                // The CREATE TABLE for temp_dpt sits inside sql_dpt, so the table exists only when
                // dptFilter ends up true; with no depot filters the name is still returned but no
                // table is made, and isdpt is false.
                string temp_dpt = base.self.GetTempTable;
                StringBuilder sql_dpt = new StringBuilder();
                // Base set: depots the user may access, taken from the user-specific power table
                // in the permission database with access = 1; GROUP BY t1.id keeps repeated
                // permission rows from repeating a depot id.
                sql_dpt.AppendLine(@"
CREATE TABLE " + temp_dpt + @" (id bigint)
INSERT INTO " + temp_dpt + @"(id)
SELECT a.id
FROM dbo.b_depot AS a
INNER JOIN (
    SELECT t1.id 
    FROM " + base.self.Params.PowerDb_name + ".dbo.power_dpt" + base.self.Params.UserInfo.GetString("userid") + @" AS t1
    WHERE access = 1
    GROUP BY t1.id
) AS power_dpt ON a.id = power_dpt.id");

                // The JSON is parsed again for every key, and a missing key becomes an empty array
                // so the Count check simply skips that filter.
                DbArray filter_dpt_type = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_dpt_type") ?? new DbArray();
                if (filter_dpt_type.Count > 0)
                {
                    // Type names are mapped to d_type through view_dptype, so a depot matches when
                    // its type's name is among the chosen values.
                    sql_dpt.AppendLine(@"
INNER JOIN (
    SELECT t2.d_type
    FROM " + temp_exact + @" AS t1
	INNER JOIN dbo.view_dptype AS t2 ON t1.group_value = t2.typename
    WHERE t1.group_filter = 'filter_dpt_type'
) AS b ON a.d_type = b.d_type");

                    dptFilter = true;

                    // These elements are later inserted as temp_exact rows; the join above only
                    // sees rows whose group_filter equals 'filter_dpt_type', so the elements must
                    // carry that value.
                    Param.AddRange(filter_dpt_type);
                }

                DbArray filter_dpt_area = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_dpt_area") ?? new DbArray();
                if (filter_dpt_area.Count > 0)
                {
                    // Each added INNER JOIN narrows the set further, so different keys combine as
                    // AND while values under one key act as OR; for example area 'East' plus
                    // levels 'A' and 'B' keeps East depots of level A or B.
                    sql_dpt.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + temp_exact + @" AS t1
    WHERE t1.group_filter = 'filter_dpt_area'
) AS c ON a.st_area = c.group_value");
                    dptFilter = true;
                    Param.AddRange(filter_dpt_area);
                }

                DbArray filter_dpt_sup_area = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_dpt_sup_area") ?? new DbArray();
                if (filter_dpt_sup_area.Count > 0)
                {
                    sql_dpt.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + temp_exact + @" AS t1
    WHERE t1.group_filter = 'filter_dpt_sup_area'
) AS d ON a.st_sup_area = d.group_value");
                    dptFilter = true;
                    Param.AddRange(filter_dpt_sup_area);
                }

                DbArray filter_dpt_link_pro = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_dpt_link_pro") ?? new DbArray();
                if (filter_dpt_link_pro.Count > 0)
                {
                    sql_dpt.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + temp_exact + @" AS t1
    WHERE t1.group_filter = 'filter_dpt_link_pro'
) AS e ON a.st_province = e.group_value");
                    dptFilter = true;
                    Param.AddRange(filter_dpt_link_pro);
                }

                DbArray filter_dpt_link_city = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_dpt_link_city") ?? new DbArray();
                if (filter_dpt_link_city.Count > 0)
                {
                    sql_dpt.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + temp_exact + @" AS t1
    WHERE t1.group_filter = 'filter_dpt_link_city'
) AS f ON a.st_city = f.group_value");
                    dptFilter = true;
                    Param.AddRange(filter_dpt_link_city);
                }

                DbArray filter_dpt_link_area = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_dpt_link_area") ?? new DbArray();
                if (filter_dpt_link_area.Count > 0)
                {
                    sql_dpt.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + temp_exact + @" AS t1
    WHERE t1.group_filter = 'filter_dpt_link_area'
) AS g ON a.st_district = g.group_value");
                    dptFilter = true;
                    Param.AddRange(filter_dpt_link_area);
                }

                DbArray filter_dpt_level = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_dpt_level") ?? new DbArray();
                if (filter_dpt_level.Count > 0)
                {
                    sql_dpt.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + temp_exact + @" AS t1
    WHERE t1.group_filter = 'filter_dpt_level'
) AS h ON a.st_level = h.group_value");
                    dptFilter = true;
                    Param.AddRange(filter_dpt_level);
                }

                // The filter rows are inserted before the SELECT runs, because the joins read them
                // from temp_exact; if the same value appears twice under one key, the join has two
                // matching rows and the depot id is inserted twice.
                if (dptFilter)
                {
                    db.InsertDbArry(temp_exact, Param);
                    db.Execute(sql_dpt.ToString(), new { });
                }

                // The style pass follows the same pattern with its own parameter list; the depot
                // rows already in temp_exact do not affect it, because every style join filters on
                // a style key.
                DbArray Param2 = new DbArray();
                bool styFilter = false;
                string temp_style = base.self.GetTempTable;
                StringBuilder sql_style = new StringBuilder();
                // Base set: styles listed with access = 1 in the user-specific style power table;
                // the derived table keeps the alias power_dpt, which is only a name inside this
                // query.
                sql_style.AppendLine(@"
CREATE TABLE " + temp_style + @" (id bigint)
INSERT INTO " + temp_style + @"(id)
SELECT a.id
FROM dbo.b_style AS a
INNER JOIN (
    SELECT t1.id 
    FROM " + base.self.Params.PowerDb_name + ".dbo.power_sty" + base.self.Params.UserInfo.GetString("userid") + @" AS t1
    WHERE access = 1
    GROUP BY t1.id
) AS power_dpt ON a.id = power_dpt.id");

                DbArray filter_sty_brand = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_brand") ?? new DbArray();
                if (filter_sty_brand.Count > 0)
                {
                    // Brand names are resolved to ids through b_looksub and matched against
                    // brand_id, so a style is kept when its brand's name is among the chosen
                    // values.
                    sql_style.AppendLine(@"
INNER JOIN (
	SELECT t2.id AS group_id
	FROM " + temp_exact + @" AS t1
	INNER JOIN dbo.b_looksub AS t2 ON t1.group_value = t2.name
	WHERE t1.group_filter = 'filter_sty_brand'
) AS b ON a.brand_id = b.group_id");
                    styFilter = true;
                    Param2.AddRange(filter_sty_brand);
                }

                DbArray filter_sty_year = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_year") ?? new DbArray();
                if (filter_sty_year.Count > 0)
                {
                    sql_style.AppendLine(@"
INNER JOIN (
	SELECT t1.group_value
	FROM " + temp_exact + @" AS t1
	WHERE t1.group_filter = 'filter_sty_year'
) AS c ON a.st_year = c.group_value");
                    styFilter = true;
                    Param2.AddRange(filter_sty_year);
                }

                DbArray filter_sty_month = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_month") ?? new DbArray();
                if (filter_sty_month.Count > 0)
                {
                    sql_style.AppendLine(@"
INNER JOIN (
	SELECT t1.group_value
	FROM " + temp_exact + @" AS t1
	WHERE t1.group_filter = 'filter_sty_month'
) AS d ON a.st_month = d.group_value");
                    styFilter = true;
                    Param2.AddRange(filter_sty_month);
                }

                DbArray filter_sty_type = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_type") ?? new DbArray();
                if (filter_sty_type.Count > 0)
                {
                    sql_style.AppendLine(@"
INNER JOIN (
	SELECT t1.group_value
	FROM " + temp_exact + @" AS t1
	WHERE t1.group_filter = 'filter_sty_type'
) AS e ON a.st_type = e.group_value");
                    styFilter = true;
                    Param2.AddRange(filter_sty_type);
                }

                DbArray filter_sty_dl = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_dl") ?? new DbArray();
                if (filter_sty_dl.Count > 0)
                {
                    // SELECT * exposes group_value like the other joins, and only that column is
                    // used in the ON condition.
                    sql_style.AppendLine(@"
INNER JOIN (
	SELECT *
	FROM " + temp_exact + @" AS t1
	WHERE t1.group_filter = 'filter_sty_dl'
) AS f ON a.st_dl = f.group_value");
                    styFilter = true;
                    Param2.AddRange(filter_sty_dl);
                }

                DbArray filter_sty_xl = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_xl") ?? new DbArray();
                if (filter_sty_xl.Count > 0)
                {
                    sql_style.AppendLine(@"
INNER JOIN (
	SELECT *
	FROM " + temp_exact + @" AS t1
	WHERE t1.group_filter = 'filter_sty_xl'
) AS g ON a.st_xl = g.group_value");
                    styFilter = true;
                    Param2.AddRange(filter_sty_xl);
                }

                // As with depots, temp_style is created only here, so issty must be checked before
                // the table is read.
                if (styFilter)
                {
                    db.InsertDbArry(temp_exact, Param2);
                    db.Execute(sql_style.ToString(), new { });
                }

                // Table names are returned even when the matching flag is false, so the flags, not
                // the names, tell whether a table holds data.
                resultObj.Add("temp_dpt", temp_dpt);
                resultObj.Add("temp_style", temp_style);
                resultObj.Add("isdpt", dptFilter);
                resultObj.Add("issty", styFilter);
            }
            return resultObj;
        }

    }
}
