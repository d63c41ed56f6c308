/*
 * Turns the choices made in a combination-filter dialog into row selections in a per-user
 * permission table. The JSON in filter_exact holds one array per criterion. Every non-empty array
 * is copied into a shared filter-value temp table, and each one adds an INNER JOIN that keeps the
 * base-table rows whose column matches one of that criterion's values. The ids that survive all
 * joins go into a second temp table. The chosen power table then has its selection flags cleared
 * and set again for exactly those ids. The title decides which base table, which criteria and
 * which power table are used, and the filter rows must be inserted before the join batch that
 * reads them runs.
 */
using System.Collections.Generic;
using System.Text;
using Cloud.Public.Entity;
using Cloud.Public;
namespace BRARINO.WeiXin.BusinessLogic
{
    public partial class BLUser : BaseBusiness
    {
        /// <summary>
        /// 点击组合选择对话框里面的【确定】按钮
        /// </summary>
        /// <param name="db"></param>
        /// <param name="filter_exact"></param>
        /// <param name="title"></param>
        private void InsertExactByDialog(DbBase db, string filter_exact, string title)
        {
            var collect = new DbObject();

            // A null filter string skips everything, so no temp tables are created and no
            // selection flag changes. An empty or unrecognised title still reaches the CREATE
            // TABLE below, but then no branch runs and the new table stays empty.
            if (filter_exact != null)
            {
                // This name is used for the table that holds one row per chosen filter value.
                // Every join subquery below reads it by group_filter, so the same name has to
                // appear in the CREATE, the insert and all the appended joins of a call.
                var GetTempTable = self.GetTempTable;

                // The table is created before any title check. group_filter tags each row with the
                // JSON key it came from, group_value carries text criteria compared against
                // varchar columns, and group_id carries numeric criteria compared against id
                // columns. The joins below read only group_filter, group_value and group_id.
                db.Execute(@"
CREATE TABLE " + GetTempTable + @"(
    group_filter varchar(100),
    group_name varchar(100),
    group_id bigint,
    group_value varchar(100),
    success bit
)");
                //创建一个数组用于存储点击组合选择弹出框点击【确定】后，勾选的条件
                var tmpArray = new DbArray();
                // Each title branch builds its own power-table name from the database prefix, a
                // fixed table stem and the user key. The name is only set when that branch has at
                // least one criterion.
                string powerTable = "";
                // This flag turns true as soon as any criterion array is non-empty, and it gates
                // both the insert and the SQL execution. Title values are compared for equality
                // with distinct literals, so at most one branch runs in a call and the flag never
                // carries over between branches.
                bool marked = false;
                // The builder is used twice in a branch. It first holds the CREATE/INSERT…SELECT
                // batch with its joins, and is then cleared and refilled with the two UPDATE
                // statements.
                var sbSql = new StringBuilder();
                // The getter is read a second time for the table that collects the matched
                // base-table ids. Both this table and the filter-value table are made with CREATE
                // TABLE in the same session, so the two names must differ or the second CREATE
                // fails.
                var tmpTable = self.GetTempTable;
                //获取当前选中客户编号
                var StrKehuNo = self.UserInfo.GetString("userid_auto");
                //判断是否是按业务员授权开通权限
                var isByEmp = self.Get("byemp").ToBool();
                // When the byemp setting is true, the per-customer key is replaced by an
                // employee-based key. This redirects every power-table name built later in the
                // call.
                if (isByEmp)
                {
                    // The key comes from Params.UserInfo rather than the UserInfo read above. For
                    // an employeid of 15 the key becomes "emp_15", so the supplier branch would
                    // target a table named power_suppemp_15.
                    StrKehuNo = "emp_" + self.Params.UserInfo.GetString("employeid");
                }
                //供应商
                if (title == "power_supp")
                {
                    //以供应商表为基础构建一张临时表用于存储组合筛选后需要勾选的数据
                    sbSql.AppendLine(@"
CREATE TABLE " + tmpTable + " (id bigint)\r\n" +
@"INSERT INTO " + tmpTable + "(id)\r\n" +
@"SELECT a.id" + @"
FROM dbo.b_supplier AS a (NOLOCK)");
                    // filter_exact is parsed again inside each title branch. Only the keys that
                    // the branch asks for are read, and any other key in the JSON is ignored.
                    var jsonObj = JsonHelper.JsonToDbObject(filter_exact);
                    // If GetArray yields null for a missing key, the fallback empty array gives it
                    // a Count of 0, so an absent key is treated exactly like an empty selection.
                    var tmp_filter_suppliertype = jsonObj.GetArray("filter_supptype") ?? new DbArray();
                    // An empty criterion adds no join and so places no restriction on the result.
                    // A criterion the user left blank therefore matches every supplier rather than
                    // none.
                    if (tmp_filter_suppliertype.Count > 0)
                    {
                        // Each criterion is a separate INNER JOIN, so criteria combine with AND
                        // while values inside one criterion combine with OR. For example, supptype
                        // {A,B} plus suppbuyer {X} keeps suppliers whose st_type is A or B and
                        // whose buyer_name is X.
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_supptype'
) AS b ON a.st_type = b.group_value");
                        // Setting the flag here records that at least one join exists. Without it
                        // the batch would not be run at all.
                        marked = true;
                        // The elements are added as they arrive from the JSON, so each must
                        // already carry group_filter equal to this key plus the matching
                        // group_value or group_id. Otherwise the join subquery finds no rows and
                        // the result is empty.
                        tmpArray.AddRange(tmp_filter_suppliertype);
                    }

                    // The buyer criterion matches on the supplier's buyer_name text through
                    // group_value.
                    var tmp_filter_suppbuyer = jsonObj.GetArray("filter_suppbuyer") ?? new DbArray();
                    if (tmp_filter_suppbuyer.Count > 0)
                    {
                        // Alias c must stay unique among the joins of this batch. Each criterion
                        // in a branch gets its own alias because they all share one FROM clause.
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_suppbuyer'
) AS c ON a.buyer_name = c.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_suppbuyer);
                    }

                    // The class criterion matches category_name against group_value, in the same
                    // way as the two criteria above.
                    var tmp_filter_suppclass = jsonObj.GetArray("filter_suppclass") ?? new DbArray();
                    if (tmp_filter_suppclass.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_suppclass'
) AS d ON a.category_name = d.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_suppclass);
                    }
                    // With no non-empty criterion, nothing below runs. The id table is never
                    // created and the existing selection in the power table is left unchanged.
                    if (marked)
                    {
                        //将客户点击弹框后勾选的数据插入到临时表
                        db.InsertDbArry(GetTempTable, tmpArray);
                        // The filter rows were inserted just before this batch because its joins
                        // read them. Running the batch first would match no rows and create an
                        // empty id table.
                        db.Execute(sbSql.ToString(), new { });
                        // The builder is cleared so the UPDATE batch does not also contain the
                        // CREATE TABLE just executed, which would fail because that table now
                        // exists.
                        sbSql.Clear();
                        // The target lives in the database named by PowerDB, and its table name
                        // ends with the user key. For key 1001 the result is
                        // <PowerDB>.dbo.power_supp1001.
                        powerTable = CloudHelper.PowerDB() + ".dbo.power_supp" + StrKehuNo;
                        // Clearing comes first, so after both statements only ids found in the id
                        // table have selection 1. Ids with no row in the power table are ignored.
                        // Duplicate ids from the joins are harmless because the flag is only set
                        // to 1.
                        sbSql.AppendLine(@"
--清空选项
UPDATE a SET a.selection = 0 FROM " + powerTable + " AS a WHERE a.selection = 1;\r\n" +
@"
--根据属性勾选
UPDATE a SET a.selection = 1
FROM " + powerTable + @" AS a
INNER JOIN " + tmpTable + @" AS b ON a.id = b.id");
                        // The clear and the re-mark run in one batch, separated by a semicolon and
                        // a line break.
                        db.Execute(sbSql.ToString(), new { });
                    }
                }
                //商户
                if (title == "power_jms")
                {
                    //以商户表为基础构建一张临时表用于存储组合筛选后需要勾选的数据
                    sbSql.AppendLine(@"
CREATE TABLE " + tmpTable + " (id bigint)\r\n" +
@"INSERT INTO " + tmpTable + "(id)\r\n" +
@"SELECT a.id" + @"
FROM dbo.b_merchant AS a (NOLOCK)");
                    // The merchant branch parses the same JSON but reads only merchant keys, so
                    // keys left over from other dialogs have no effect here.
                    var jsonMchObj = JsonHelper.JsonToDbObject(filter_exact);
                    // The area criterion compares st_area text with group_value.
                    var tmp_filter_mch_area = jsonMchObj.GetArray("filter_mch_area") ?? new DbArray();
                    if (tmp_filter_mch_area.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_mch_area'
) AS b ON a.st_area = b.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_mch_area);
                    }

                    // The province criterion compares st_province text with group_value, and its
                    // alias c is distinct from the area join's b.
                    var tmp_filter_mch_province = jsonMchObj.GetArray("filter_mch_province") ?? new DbArray();
                    if (tmp_filter_mch_province.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_mch_province'
) AS c ON a.st_province = c.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_mch_province);
                    }

                    // The city criterion narrows the result further. For example, choosing both a
                    // province and a city keeps only merchants that match both.
                    var tmp_filter_mch_city = jsonMchObj.GetArray("filter_mch_city") ?? new DbArray();
                    if (tmp_filter_mch_city.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_mch_city'
) AS d ON a.st_city = d.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_mch_city);
                    }

                    // The district criterion compares st_district with group_value under alias e.
                    var tmp_filter_mch_district = jsonMchObj.GetArray("filter_mch_district") ?? new DbArray();
                    if (tmp_filter_mch_district.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_mch_district'
) AS e ON a.st_district = e.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_mch_district);
                    }

                    var tmp_filter_mch_type = jsonMchObj.GetArray("filter_mch_type") ?? new DbArray();
                    if (tmp_filter_mch_type.Count > 0)
                    {
                        // This criterion is numeric. It reads group_id, not group_value, and
                        // compares it with m_type, so its elements must supply group_id.
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_id
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_mch_type'
) AS f ON a.m_type = f.group_id");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_mch_type);
                    }

                    var tmp_filter_mch_onemch = jsonMchObj.GetArray("filter_mch_onemch") ?? new DbArray();
                    if (tmp_filter_mch_onemch.Count > 0)
                    {
                        // The parent criterion matches parentid against group_id, which keeps
                        // merchants that sit under one of the chosen parent merchants.
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_id
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_mch_onemch'
) AS g ON a.parentid = g.group_id");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_mch_onemch);
                    }

                    // As in the supplier branch, the branch has no effect when every merchant
                    // criterion is empty.
                    if (marked)
                    {
                        //将客户点击弹框后勾选的数据插入到临时表
                        db.InsertDbArry(GetTempTable, tmpArray);
                        // This batch creates the id table and fills it through all the joins in
                        // one execution. The filter rows inserted on the line above must already
                        // be present.
                        db.Execute(sbSql.ToString(), new { });
                        sbSql.Clear();
                        // Merchant selections are written to the power_jms table for the same user
                        // key.
                        powerTable = CloudHelper.PowerDB() + ".dbo.power_jms" + StrKehuNo;
                        sbSql.AppendLine(@"
--清空选项
UPDATE a SET a.selection = 0 FROM " + powerTable + " AS a WHERE a.selection = 1;\r\n" +
@"
--根据属性勾选
UPDATE a SET a.selection = 1
FROM " + powerTable + @" AS a
INNER JOIN " + tmpTable + @" AS b ON a.id = b.id");
                        // The power_jms selection is cleared and then re-marked from the id table.
                        db.Execute(sbSql.ToString(), new { });
                    }
                }
                //门店
                if (title == "power_dpt")
                {
                    //以门店表为基础构建一张临时表用于存储组合筛选后需要勾选的数据
                    sbSql.AppendLine(@"
CREATE TABLE " + tmpTable + " (id bigint)\r\n" +
@"INSERT INTO " + tmpTable + "(id)\r\n" +
@"SELECT a.id" + @"
FROM dbo.b_depot AS a (NOLOCK)");
                    // The depot branch reads the keys prefixed filter_dpt_. The two later depot
                    // branches read the same keys.
                    var jsonDptObj = JsonHelper.JsonToDbObject(filter_exact);
                    // The depot type is compared as a number: d_type is matched against group_id.
                    var tmp_filter_dpt_type = jsonDptObj.GetArray("filter_dpt_type") ?? new DbArray();
                    if (tmp_filter_dpt_type.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_id
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_dpt_type'
) AS b ON a.d_type = b.group_id");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_dpt_type);
                    }

                    // The merchant criterion matches the depot's merchant_id against group_id, so
                    // only depots belonging to the chosen merchants are kept.
                    var tmp_filter_dpt_mch = jsonDptObj.GetArray("filter_dpt_mch") ?? new DbArray();
                    if (tmp_filter_dpt_mch.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_id
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_dpt_mch'
) AS c ON a.merchant_id = c.group_id");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_dpt_mch);
                    }

                    // Area, level, classify, depot area, commissioner and sup_area are text
                    // criteria compared through group_value.
                    var tmp_filter_dpt_area = jsonDptObj.GetArray("filter_dpt_area") ?? new DbArray();
                    if (tmp_filter_dpt_area.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_dpt_area'
) AS d ON a.st_area = d.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_dpt_area);
                    }

                    // The level criterion matches st_level under alias e.
                    var tmp_filter_dpt_level = jsonDptObj.GetArray("filter_dpt_level") ?? new DbArray();
                    if (tmp_filter_dpt_level.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_dpt_level'
) AS e ON a.st_level = e.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_dpt_level);
                    }

                    // The classify criterion matches the st_depotclassify column, which does not
                    // share its name with the JSON key.
                    var tmp_filter_dpt_classify = jsonDptObj.GetArray("filter_dpt_classify") ?? new DbArray();
                    if (tmp_filter_dpt_classify.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_dpt_classify'
) AS f ON a.st_depotclassify = f.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_dpt_classify);
                    }

                    // The depot-area key filter_dpt_dptarea maps to the st_depotarea column.
                    var tmp_filter_dpt_dptarea = jsonDptObj.GetArray("filter_dpt_dptarea") ?? new DbArray();
                    if (tmp_filter_dpt_dptarea.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_dpt_dptarea'
) AS g ON a.st_depotarea = g.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_dpt_dptarea);
                    }

                    // The commissioner criterion compares st_commissioner text under alias h.
                    var tmp_filter_dpt_commissioner = jsonDptObj.GetArray("filter_dpt_commissioner") ?? new DbArray();
                    if (tmp_filter_dpt_commissioner.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_dpt_commissioner'
) AS h ON a.st_commissioner = h.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_dpt_commissioner);
                    }

                    // The sup_area criterion compares st_sup_area text under alias i.
                    var tmp_filter_dpt_sup_area = jsonDptObj.GetArray("filter_dpt_sup_area") ?? new DbArray();
                    if (tmp_filter_dpt_sup_area.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_dpt_sup_area'
) AS i ON a.st_sup_area = i.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_dpt_sup_area);
                    }

                    // The agent criterion is numeric and matches parentid against group_id, in the
                    // same way as the merchant branch's parent criterion.
                    var tmp_filter_dpt_agent = jsonDptObj.GetArray("filter_dpt_agent") ?? new DbArray();
                    if (tmp_filter_dpt_agent.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_id
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_dpt_agent'
) AS j ON a.parentid = j.group_id");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_dpt_agent);
                    }

                    // The depot branch runs its batches only when at least one of its nine
                    // criteria is non-empty.
                    if (marked)
                    {
                        //将客户点击弹框后勾选的数据插入到临时表
                        db.InsertDbArry(GetTempTable, tmpArray);
                        // The id table here is built from b_depot. The same id table name would be
                        // reused if another branch ran, but only one branch runs per call.
                        db.Execute(sbSql.ToString(), new { });
                        sbSql.Clear();
                        // Depot selections go to the power_dpt table for this user key.
                        powerTable = CloudHelper.PowerDB() + ".dbo.power_dpt" + StrKehuNo;
                        sbSql.AppendLine(@"
--清空选项
UPDATE a SET a.selection = 0 FROM " + powerTable + " AS a WHERE a.selection = 1;\r\n" +
@"
--根据属性勾选
UPDATE a SET a.selection = 1
FROM " + powerTable + @" AS a
INNER JOIN " + tmpTable + @" AS b ON a.id = b.id");
                        // The power_dpt selection now matches the filtered depot ids.
                        db.Execute(sbSql.ToString(), new { });
                    }
                }
                //款式
                if (title == "power_sty")
                {
                    //以款式表为基础构建一张临时表用于存储组合筛选后需要勾选的数据
                    sbSql.AppendLine(@"
CREATE TABLE " + tmpTable + @" (id BIGINT)
INSERT INTO " + tmpTable + @"(id)
SELECT a.id
FROM dbo.b_style AS a (NOLOCK)");
                    // The style branch has the largest set of criteria, and each one follows the
                    // same add-join, set-flag, collect-values pattern.
                    var jsonStyObj = JsonHelper.JsonToDbObject(filter_exact);
                    // The brand criterion is numeric and matches brand_id against group_id.
                    var tmp_filter_sty_brand = jsonStyObj.GetArray("filter_sty_brand") ?? new DbArray();
                    if (tmp_filter_sty_brand.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_id
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_sty_brand'
) AS b ON a.brand_id = b.group_id");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_sty_brand);
                    }

                    // Year and month are text criteria compared through group_value, so values
                    // must match the stored text exactly.
                    var tmp_filter_sty_year = jsonStyObj.GetArray("filter_sty_year") ?? new DbArray();
                    if (tmp_filter_sty_year.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_sty_year'
) AS c ON a.st_year = c.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_sty_year);
                    }

                    var tmp_filter_sty_month = jsonStyObj.GetArray("filter_sty_month") ?? new DbArray();
                    if (tmp_filter_sty_month.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_sty_month'
) AS d ON a.st_month = d.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_sty_month);
                    }

                    // The dl and xl criteria match the st_dl and st_xl columns of the same name.
                    var tmp_filter_sty_dl = jsonStyObj.GetArray("filter_sty_dl") ?? new DbArray();
                    if (tmp_filter_sty_dl.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_sty_dl'
) AS e ON a.st_dl = e.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_sty_dl);
                    }

                    var tmp_filter_sty_xl = jsonStyObj.GetArray("filter_sty_xl") ?? new DbArray();
                    if (tmp_filter_sty_xl.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_sty_xl'
) AS f ON a.st_xl = f.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_sty_xl);
                    }

                    // The cloth criterion compares st_cloth with group_value under alias g.
                    var tmp_filter_sty_cloth = jsonStyObj.GetArray("filter_sty_cloth") ?? new DbArray();
                    if (tmp_filter_sty_cloth.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_sty_cloth'
) AS g ON a.st_cloth = g.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_sty_cloth);
                    }

                    var tmp_filter_sty_xz = jsonStyObj.GetArray("filter_sty_xz") ?? new DbArray();
                    if (tmp_filter_sty_xz.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_sty_xz'
) AS h ON a.st_xz = h.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_sty_xz);
                    }

                    // The style type criterion compares st_type. The supplier branch uses a column
                    // with the same name on a different base table.
                    var tmp_filter_sty_type = jsonStyObj.GetArray("filter_sty_type") ?? new DbArray();
                    if (tmp_filter_sty_type.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_sty_type'
) AS i ON a.st_type = i.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_sty_type);
                    }

                    // The sex criterion compares st_sex with group_value under alias j.
                    var tmp_filter_sty_sex = jsonStyObj.GetArray("filter_sty_sex") ?? new DbArray();
                    if (tmp_filter_sty_sex.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_sty_sex'
) AS j ON a.st_sex = j.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_sty_sex);
                    }

                    var tmp_filter_sty_pitch = jsonStyObj.GetArray("filter_sty_pitch") ?? new DbArray();
                    if (tmp_filter_sty_pitch.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_sty_pitch'
) AS k ON a.st_pitch = k.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_sty_pitch);
                    }

                    // The key is spelled filter_sty_patern with the matching column st_patern, so
                    // both the JSON and the column must use this spelling.
                    var tmp_filter_sty_patern = jsonStyObj.GetArray("filter_sty_patern") ?? new DbArray();
                    if (tmp_filter_sty_patern.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_sty_patern'
) AS l ON a.st_patern = l.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_sty_patern);
                    }

                    var tmp_filter_sty_bd = jsonStyObj.GetArray("filter_sty_bd") ?? new DbArray();
                    if (tmp_filter_sty_bd.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_sty_bd'
) AS m ON a.st_bd = m.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_sty_bd);
                    }

                    // The sell-type criterion compares st_selltype with group_value under alias n.
                    var tmp_filter_sty_selltype = jsonStyObj.GetArray("filter_sty_selltype") ?? new DbArray();
                    if (tmp_filter_sty_selltype.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_sty_selltype'
) AS n ON a.st_selltype = n.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_sty_selltype);
                    }

                    // The unit criterion is the one style criterion whose column has no st_
                    // prefix: it matches the unit column.
                    var tmp_filter_sty_unit = jsonStyObj.GetArray("filter_sty_unit") ?? new DbArray();
                    if (tmp_filter_sty_unit.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_sty_unit'
) AS o ON a.unit = o.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_sty_unit);
                    }

                    var tmp_filter_sty_form = jsonStyObj.GetArray("filter_sty_form") ?? new DbArray();
                    if (tmp_filter_sty_form.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_sty_form'
) AS p ON a.st_form = p.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_sty_form);
                    }

                    // The stylist criterion compares st_stylist with group_value under alias q.
                    var tmp_filter_sty_stylist = jsonStyObj.GetArray("filter_sty_stylist") ?? new DbArray();
                    if (tmp_filter_sty_stylist.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_sty_stylist'
) AS q ON a.st_stylist = q.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_sty_stylist);
                    }

                    // The price criterion is matched as text against group_value, so it is an
                    // exact value match and not a numeric range.
                    var tmp_filter_sty_price = jsonStyObj.GetArray("filter_sty_price") ?? new DbArray();
                    if (tmp_filter_sty_price.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_sty_price'
) AS r ON a.st_price = r.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_sty_price);
                    }

                    var tmp_filter_sty_material = jsonStyObj.GetArray("filter_sty_material") ?? new DbArray();
                    if (tmp_filter_sty_material.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_sty_material'
) AS s ON a.st_material = s.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_sty_material);
                    }

                    // The template criterion compares st_template under alias t.
                    var tmp_filter_sty_template = jsonStyObj.GetArray("filter_sty_template") ?? new DbArray();
                    if (tmp_filter_sty_template.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_sty_template'
) AS t ON a.st_template = t.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_sty_template);
                    }

                    var tmp_filter_sty_element = jsonStyObj.GetArray("filter_sty_element") ?? new DbArray();
                    if (tmp_filter_sty_element.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_sty_element'
) AS u ON a.st_element = u.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_sty_element);
                    }

                    // The colour criterion compares st_colour with group_value under alias v.
                    var tmp_filter_sty_colour = jsonStyObj.GetArray("filter_sty_colour") ?? new DbArray();
                    if (tmp_filter_sty_colour.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_sty_colour'
) AS v ON a.st_colour = v.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_sty_colour);
                    }

                    var tmp_filter_sty_clothlen = jsonStyObj.GetArray("filter_sty_clothlen") ?? new DbArray();
                    if (tmp_filter_sty_clothlen.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_sty_clothlen'
) AS w ON a.st_clothlen = w.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_sty_clothlen);
                    }

                    var tmp_filter_sty_outside = jsonStyObj.GetArray("filter_sty_outside") ?? new DbArray();
                    if (tmp_filter_sty_outside.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_sty_outside'
) AS x ON a.st_outside = x.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_sty_outside);
                    }

                    // The thickness criterion compares st_thickness under alias y.
                    var tmp_filter_sty_thickness = jsonStyObj.GetArray("filter_sty_thickness") ?? new DbArray();
                    if (tmp_filter_sty_thickness.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_sty_thickness'
) AS y ON a.st_thickness = y.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_sty_thickness);
                    }

                    // This criterion uses alias z, the last single letter. The joins after it
                    // switch to two-letter aliases.
                    var tmp_filter_sty_buyer = jsonStyObj.GetArray("filter_sty_buyer") ?? new DbArray();
                    if (tmp_filter_sty_buyer.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_sty_buyer'
) AS z ON a.st_buyer = z.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_sty_buyer);
                    }

                    // The two-letter aliases aa, ab and so on continue the sequence. Any new
                    // criterion in this branch needs an alias not yet used in the batch.
                    var tmp_filter_sty_dh_month = jsonStyObj.GetArray("filter_sty_dh_month") ?? new DbArray();
                    if (tmp_filter_sty_dh_month.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_sty_dh_month'
) AS aa ON a.st_dh_month = aa.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_sty_dh_month);
                    }

                    // The dh_type criterion compares st_dh_type under alias ab.
                    var tmp_filter_sty_dh_type = jsonStyObj.GetArray("filter_sty_dh_type") ?? new DbArray();
                    if (tmp_filter_sty_dh_type.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_sty_dh_type'
) AS ab ON a.st_dh_type = ab.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_sty_dh_type);
                    }

                    var tmp_filter_sty_attribute = jsonStyObj.GetArray("filter_sty_attribute") ?? new DbArray();
                    if (tmp_filter_sty_attribute.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_sty_attribute'
) AS ac ON a.st_attribute = ac.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_sty_attribute);
                    }

                    // The colour-system and colour-block criteria compare their st_ columns
                    // through group_value.
                    var tmp_filter_sty_color_system = jsonStyObj.GetArray("filter_sty_color_system") ?? new DbArray();
                    if (tmp_filter_sty_color_system.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_sty_color_system'
) AS ad ON a.st_color_system = ad.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_sty_color_system);
                    }

                    var tmp_filter_sty_color_block = jsonStyObj.GetArray("filter_sty_color_block") ?? new DbArray();
                    if (tmp_filter_sty_color_block.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_sty_color_block'
) AS ae ON a.st_color_block = ae.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_sty_color_block);
                    }

                    // The ages criterion compares st_ages with group_value under alias af.
                    var tmp_filter_sty_ages = jsonStyObj.GetArray("filter_sty_ages") ?? new DbArray();
                    if (tmp_filter_sty_ages.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_sty_ages'
) AS af ON a.st_ages = af.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_sty_ages);
                    }

                    var tmp_filter_sty_mbtype = jsonStyObj.GetArray("filter_sty_mbtype") ?? new DbArray();
                    if (tmp_filter_sty_mbtype.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_sty_mbtype'
) AS ag ON a.st_mbtype = ag.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_sty_mbtype);
                    }

                    // The produces criterion compares st_produces under alias ah.
                    var tmp_filter_sty_produces = jsonStyObj.GetArray("filter_sty_produces") ?? new DbArray();
                    if (tmp_filter_sty_produces.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_sty_produces'
) AS ah ON a.st_produces = ah.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_sty_produces);
                    }

                    // The size-group criterion is numeric and matches rptsizegrp_id against
                    // group_id.
                    var tmp_filter_sty_sizegroup = jsonStyObj.GetArray("filter_sty_sizegroup") ?? new DbArray();
                    if (tmp_filter_sty_sizegroup.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_id
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_sty_sizegroup'
) AS ai ON a.rptsizegrp_id = ai.group_id");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_sty_sizegroup);
                    }

                    // The supplier criterion is numeric and matches supplier_id against group_id,
                    // which keeps styles from the chosen suppliers.
                    var tmp_filter_sty_supplier = jsonStyObj.GetArray("filter_sty_supplier") ?? new DbArray();
                    if (tmp_filter_sty_supplier.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_id
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_sty_supplier'
) AS aj ON a.supplier_id = aj.group_id");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_sty_supplier);
                    }
                    // With all style criteria empty, the power_sty selection stays as it was.
                    if (marked)
                    {
                        //将客户点击弹框后勾选的数据插入到临时表
                        db.InsertDbArry(GetTempTable, tmpArray);
                        db.Execute(sbSql.ToString(), new { });
                        sbSql.Clear();
                        // Style selections are written to the power_sty table for this user key.
                        powerTable = CloudHelper.PowerDB() + ".dbo.power_sty" + StrKehuNo;
                        sbSql.AppendLine(@"
--清空选项
UPDATE a SET a.selection = 0 FROM " + powerTable + " AS a WHERE a.selection = 1;\r\n" +
@"
--根据属性勾选
UPDATE a SET a.selection = 1
FROM " + powerTable + @" AS a
INNER JOIN " + tmpTable + @" AS b ON a.id = b.id");
                        // The power_sty selection is cleared and then re-marked from the id table.
                        db.Execute(sbSql.ToString(), new { });
                    }
                }
                //设置门店
                if (title == "power_setdpt")
                {
                    //以门店表为基础构建一张临时表用于存储组合筛选后需要勾选的数据
                    sbSql.AppendLine(@"
CREATE TABLE " + tmpTable + " (id bigint)\r\n" +
@"INSERT INTO " + tmpTable + "(id)\r\n" +
@"SELECT a.id" + @"
FROM dbo.b_depot AS a (NOLOCK)");
                    // This branch filters b_depot with the same nine criteria as the power_dpt
                    // branch. Only the target power table differs.
                    var jsonSetDptObj = JsonHelper.JsonToDbObject(filter_exact);
                    // The same filter_dpt_ keys are read, so one set of depot choices in the JSON
                    // serves whichever depot title is passed.
                    var tmp_filter_dpt_type = jsonSetDptObj.GetArray("filter_dpt_type") ?? new DbArray();
                    if (tmp_filter_dpt_type.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_id
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_dpt_type'
) AS b ON a.d_type = b.group_id");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_dpt_type);
                    }

                    // The merchant criterion matches the depot's merchant_id against group_id.
                    var tmp_filter_dpt_mch = jsonSetDptObj.GetArray("filter_dpt_mch") ?? new DbArray();
                    if (tmp_filter_dpt_mch.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_id
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_dpt_mch'
) AS c ON a.merchant_id = c.group_id");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_dpt_mch);
                    }

                    // The area criterion compares st_area with group_value under alias d.
                    var tmp_filter_dpt_area = jsonSetDptObj.GetArray("filter_dpt_area") ?? new DbArray();
                    if (tmp_filter_dpt_area.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_dpt_area'
) AS d ON a.st_area = d.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_dpt_area);
                    }

                    var tmp_filter_dpt_level = jsonSetDptObj.GetArray("filter_dpt_level") ?? new DbArray();
                    if (tmp_filter_dpt_level.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_dpt_level'
) AS e ON a.st_level = e.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_dpt_level);
                    }

                    var tmp_filter_dpt_classify = jsonSetDptObj.GetArray("filter_dpt_classify") ?? new DbArray();
                    if (tmp_filter_dpt_classify.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_dpt_classify'
) AS f ON a.st_depotclassify = f.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_dpt_classify);
                    }

                    // The depot-area key maps to st_depotarea, as in the power_dpt branch.
                    var tmp_filter_dpt_dptarea = jsonSetDptObj.GetArray("filter_dpt_dptarea") ?? new DbArray();
                    if (tmp_filter_dpt_dptarea.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_dpt_dptarea'
) AS g ON a.st_depotarea = g.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_dpt_dptarea);
                    }

                    var tmp_filter_dpt_commissioner = jsonSetDptObj.GetArray("filter_dpt_commissioner") ?? new DbArray();
                    if (tmp_filter_dpt_commissioner.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_dpt_commissioner'
) AS h ON a.st_commissioner = h.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_dpt_commissioner);
                    }

                    var tmp_filter_dpt_sup_area = jsonSetDptObj.GetArray("filter_dpt_sup_area") ?? new DbArray();
                    if (tmp_filter_dpt_sup_area.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_dpt_sup_area'
) AS i ON a.st_sup_area = i.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_dpt_sup_area);
                    }

                    // The agent criterion matches parentid against group_id under alias j.
                    var tmp_filter_dpt_agent = jsonSetDptObj.GetArray("filter_dpt_agent") ?? new DbArray();
                    if (tmp_filter_dpt_agent.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_id
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_dpt_agent'
) AS j ON a.parentid = j.group_id");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_dpt_agent);
                    }

                    // The batches run only when at least one depot criterion is non-empty.
                    if (marked)
                    {
                        // The filter rows must be inserted before the join batch executes, as in
                        // the other branches.
                        db.InsertDbArry(GetTempTable, tmpArray);
                        db.Execute(sbSql.ToString(), new { });
                        sbSql.Clear();
                        // The result is written to power_setdpt, not power_dpt, even though the
                        // depot ids come from the same joins.
                        powerTable = CloudHelper.PowerDB() + ".dbo.power_setdpt" + StrKehuNo;
                        sbSql.AppendLine(@"
--清空选项
UPDATE a SET a.selection = 0 FROM " + powerTable + " AS a WHERE a.selection = 1;\r\n" +
@"
--根据属性勾选
UPDATE a SET a.selection = 1
FROM " + powerTable + @" AS a
INNER JOIN " + tmpTable + @" AS b ON a.id = b.id");
                        // The power_setdpt selection now matches the filtered depot ids.
                        db.Execute(sbSql.ToString(), new { });
                    }
                }
                //配货门店
                if (title == "power_getdpt")
                {
                    //以门店表为基础构建一张临时表用于存储组合筛选后需要勾选的数据
                    sbSql.AppendLine(@"
CREATE TABLE " + tmpTable + " (id bigint)\r\n" +
@"INSERT INTO " + tmpTable + "(id)\r\n" +
@"SELECT a.id" + @"
FROM dbo.b_depot AS a (NOLOCK)");
                    // The distribution-depot branch is a third copy of the depot criteria, and its
                    // results go to power_getdpt.
                    var jsonGetDptObj = JsonHelper.JsonToDbObject(filter_exact);
                    // The type criterion matches d_type against group_id under alias b.
                    var tmp_filter_dpt_type = jsonGetDptObj.GetArray("filter_dpt_type") ?? new DbArray();
                    if (tmp_filter_dpt_type.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_id
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_dpt_type'
) AS b ON a.d_type = b.group_id");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_dpt_type);
                    }

                    // The merchant criterion matches merchant_id against group_id under alias c.
                    var tmp_filter_dpt_mch = jsonGetDptObj.GetArray("filter_dpt_mch") ?? new DbArray();
                    if (tmp_filter_dpt_mch.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_id
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_dpt_mch'
) AS c ON a.merchant_id = c.group_id");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_dpt_mch);
                    }

                    var tmp_filter_dpt_area = jsonGetDptObj.GetArray("filter_dpt_area") ?? new DbArray();
                    if (tmp_filter_dpt_area.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_dpt_area'
) AS d ON a.st_area = d.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_dpt_area);
                    }

                    var tmp_filter_dpt_level = jsonGetDptObj.GetArray("filter_dpt_level") ?? new DbArray();
                    if (tmp_filter_dpt_level.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_dpt_level'
) AS e ON a.st_level = e.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_dpt_level);
                    }

                    // The classify criterion compares st_depotclassify with group_value under
                    // alias f.
                    var tmp_filter_dpt_classify = jsonGetDptObj.GetArray("filter_dpt_classify") ?? new DbArray();
                    if (tmp_filter_dpt_classify.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_dpt_classify'
) AS f ON a.st_depotclassify = f.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_dpt_classify);
                    }

                    var tmp_filter_dpt_dptarea = jsonGetDptObj.GetArray("filter_dpt_dptarea") ?? new DbArray();
                    if (tmp_filter_dpt_dptarea.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_dpt_dptarea'
) AS g ON a.st_depotarea = g.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_dpt_dptarea);
                    }

                    var tmp_filter_dpt_commissioner = jsonGetDptObj.GetArray("filter_dpt_commissioner") ?? new DbArray();
                    if (tmp_filter_dpt_commissioner.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_dpt_commissioner'
) AS h ON a.st_commissioner = h.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_dpt_commissioner);
                    }

                    var tmp_filter_dpt_sup_area = jsonGetDptObj.GetArray("filter_dpt_sup_area") ?? new DbArray();
                    if (tmp_filter_dpt_sup_area.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_dpt_sup_area'
) AS i ON a.st_sup_area = i.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_dpt_sup_area);
                    }

                    // The agent criterion matches parentid against group_id under alias j.
                    var tmp_filter_dpt_agent = jsonGetDptObj.GetArray("filter_dpt_agent") ?? new DbArray();
                    if (tmp_filter_dpt_agent.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_id
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_dpt_agent'
) AS j ON a.parentid = j.group_id");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_dpt_agent);
                    }

                    // Without any depot criterion this branch leaves power_getdpt untouched.
                    if (marked)
                    {
                        db.InsertDbArry(GetTempTable, tmpArray);
                        // The join batch runs only after the filter rows exist in the filter-value
                        // table.
                        db.Execute(sbSql.ToString(), new { });
                        sbSql.Clear();
                        // Depot ids filtered here are marked in power_getdpt for the same user
                        // key.
                        powerTable = CloudHelper.PowerDB() + ".dbo.power_getdpt" + StrKehuNo;
                        sbSql.AppendLine(@"
--清空选项
UPDATE a SET a.selection = 0 FROM " + powerTable + " AS a WHERE a.selection = 1;\r\n" +
@"
--根据属性勾选
UPDATE a SET a.selection = 1
FROM " + powerTable + @" AS a
INNER JOIN " + tmpTable + @" AS b ON a.id = b.id");
                        // The power_getdpt selection is cleared and then re-marked from the id
                        // table.
                        db.Execute(sbSql.ToString(), new { });
                    }
                }
                //客户
                if (title == "power_cstmer")
                {
                    //以客户表为基础构建一张临时表用于存储组合筛选后需要勾选的数据
                    sbSql.AppendLine(@"
CREATE TABLE " + tmpTable + @" (id BIGINT)
INSERT INTO " + tmpTable + @"(id)
SELECT a.id
FROM dbo.h_customer AS a (NOLOCK)");
                    // The customer branch builds its id table from h_customer and has four
                    // criteria, one of which works through a link table.
                    var jsonCstObj = JsonHelper.JsonToDbObject(filter_exact);
                    // The depot criterion is numeric and matches the customer's depot_id against
                    // group_id.
                    var tmp_filter_cstmer_dpt = jsonCstObj.GetArray("filter_cstmer_dpt") ?? new DbArray();
                    if (tmp_filter_cstmer_dpt.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_id
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_cstmer_dpt'
) AS b ON a.depot_id = b.group_id");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_cstmer_dpt);
                    }

                    // The employee criterion matches employe_id against group_id, which keeps
                    // customers assigned to the chosen employees.
                    var tmp_filter_cstmer_emp = jsonCstObj.GetArray("filter_cstmer_emp") ?? new DbArray();
                    if (tmp_filter_cstmer_emp.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_id
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_cstmer_emp'
) AS c ON a.employe_id = c.group_id");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_cstmer_emp);
                    }

                    // A customer matches the brand criterion when h_customer_brand links it to a
                    // chosen brand_id with selection = 1.
                    var tmp_filter_cstmer_brand = jsonCstObj.GetArray("filter_cstmer_brand") ?? new DbArray();
                    if (tmp_filter_cstmer_brand.Count > 0)
                    {
                        // The subquery can return one customer once for each matching brand, so
                        // the join can repeat that customer's id in the id table. This is harmless
                        // because the later UPDATE only sets the flag to 1.
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.customer_id AS group_id
    FROM dbo.h_customer_brand t1
    INNER JOIN " + GetTempTable + @" AS t2 ON t1.brand_id = t2.group_id
    WHERE t2.group_filter = 'filter_cstmer_brand'
    AND t1.selection = 1
) AS d ON a.id = d.group_id");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_cstmer_brand);
                    }

                    // The customer type is a text criterion comparing s_type with group_value.
                    var tmp_filter_cstmer_type = jsonCstObj.GetArray("filter_cstmer_type") ?? new DbArray();
                    if (tmp_filter_cstmer_type.Count > 0)
                    {
                        sbSql.AppendLine(@"
INNER JOIN (
    SELECT t1.group_value
    FROM " + GetTempTable + @" AS t1
    WHERE t1.group_filter = 'filter_cstmer_type'
) AS e ON a.s_type = e.group_value");
                        marked = true;
                        tmpArray.AddRange(tmp_filter_cstmer_type);
                    }

                    // When every customer criterion is empty, the power_cstmer selection is left
                    // as it was.
                    if (marked)
                    {
                        //将客户点击弹框后勾选的数据插入到临时表
                        db.InsertDbArry(GetTempTable, tmpArray);
                        // This batch creates the customer id table and fills it from h_customer
                        // through the active joins.
                        db.Execute(sbSql.ToString(), new { });
                        sbSql.Clear();
                        // Customer selections are written to power_cstmer, and under byemp the
                        // user key becomes the employee-based key.
                        powerTable = CloudHelper.PowerDB() + ".dbo.power_cstmer" + StrKehuNo;
                        sbSql.AppendLine(@"
--清空选项
UPDATE a SET a.selection = 0 FROM " + powerTable + " AS a WHERE a.selection = 1;\r\n" +
@"
--根据属性勾选
UPDATE a SET a.selection = 1
FROM " + powerTable + @" AS a
INNER JOIN " + tmpTable + @" AS b ON a.id = b.id");
                        // After this runs, power_cstmer rows have selection 1 exactly where their
                        // id was produced by the customer joins.
                        db.Execute(sbSql.ToString(), new { });
                    }
                }
            }
        }
    }
}
