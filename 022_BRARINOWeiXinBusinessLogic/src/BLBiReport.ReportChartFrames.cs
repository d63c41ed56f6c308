/*
 * Serves the WeChat BI endpoints. These page stock data, list the reports and charts a user's
 * roles grant, describe a report's input conditions, and build grid column metadata by running a
 * report definition into temp tables. They also return the contents of a result temp table, with
 * totals when asked. Each method that calls into DABiReport first puts a user id into
 * self.Params.UserId, because the data layer reads it from self.Params. The page-data methods only
 * accept a session temp table whose name starts with # and has no prefix, since that name is
 * joined straight into SQL. Paged results report RecordCount as a page count, not a row count.
 */
using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Cloud.Public;
using BRARINO.WeiXin.DataAccess;
using Cloud.Public.Entity;

namespace BRARINO.WeiXin.BusinessLogic
{
    /// <summary>
    /// 微信BI报表
    /// </summary>
    [ApiAttr("微信BI报表")]
    public partial class BLBiReport : BaseBusiness
    {
        #region 获取系统参数中库存筛选选项
        /// <summary>
        /// Gets one page of stock data. The page size comes from system parameter P1001302, and the
        /// image base URL is passed to the data layer.
        /// </summary>
        [ApiAttr("business.weixin.cashier.stock2.page.get", "获取库存筛选数据")]
        public CloudDataEntity GetStock2DataInfo()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DABiReport da = new DABiReport();
                // When byemp is true the data layer sees the employee id, otherwise userid_auto;
                // this must be set before the call to da.GetStock2DataInfo below.
                bool byemp = self.Get("byemp").ToBool();
                if (byemp)
                {
                    self.Params.UserId = self.Params.UserInfo.GetString("employeid");
                }
                else
                {
                    self.Params.UserId = self.Params.UserInfo.GetString("userid_auto");
                }
                string imageurl = ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/";

                DbPageTable pagetable = new DbPageTable();
                DbObject GetStyle = self.SystemParams;
                int pagesize = GetStyle.GetInt32("P1001302");
                // A zero page size would break the page-count division below, so it falls back to
                // 20 rows.
                if (pagesize == 0)
                {
                    pagesize = 20;
                }
                int pageindex = self.Get("pageindex").ToInt32();
                pagetable.PageIndex = pageindex;
                pagetable.PageSize = pagesize;


                pagetable = da.GetStock2DataInfo(db, pagetable, imageurl, self.Params);
                result.Data = pagetable.ToJson();
                // Ceiling division turns rows into pages: 45 rows at 20 per page gives (45+19)/20
                // = 3, and 0 rows gives 0.
                result.RecordCount = (pagetable.RecordCount + pagesize - 1) / pagesize;
            }
            return result;
        }
        #endregion

        #region BI报表 - 获取报表框架分组
        /// <summary>
        /// 读取可载入的报表定义
        /// </summary>
        /// <returns>返回数据集</returns>
        [ApiAttr("business.weixin.bi.report.frame.group.get", "获取报表框架分组")]
        public CloudDataEntity GetReportFrameGroupName()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                string user_id = self.UserInfo.GetString("id");
                // Returns active reports (states = 1) granted to this user through any role with
                // role_type 1. GROUP BY removes duplicates when several roles grant the same
                // report, and reports with no group are labelled '无' and sorted by group, then
                // code.
                DbArray arr = db.Query(@"
SELECT t1.id,t1.code,t1.name,ISNULL(t1.gtext,'无') AS gtext
FROM dbo.s_report t1
WHERE t1.id IN (
	SELECT c.data_id
	FROM dbo.plat_user a,dbo.plat_userrole b,plat_role_sule c
	WHERE a.id = b.code AND b.role_id = c.role_id
		AND a.id = @user_id AND c.role_type = 1
	GROUP BY c.data_id
) AND t1.states = 1
ORDER BY ISNULL(t1.gtext,'无'),t1.code;", new { user_id = user_id });

                DbArray result2 = new DbArray();
                // Each report becomes a menu tile with a fixed icon, color, badge and enable flag;
                // only id, name and gtext come from the row.
                foreach (DbObject item in arr)
                {
                    DbObject result3 = new DbObject();
                    result3.Add("id", item.GetString("id"));
                    result3.Add("icon", "newshot");
                    result3.Add("color", "gray");
                    result3.Add("badge", "0");
                    result3.Add("name", item.GetString("name"));
                    result3.Add("enable", true);
                    result3.Add("gtext", item.GetString("gtext"));
                    result2.Add(result3);
                }

                result.Data = JsonHelper.ModelToJson(result2);
            }
            return result;
        }
        #endregion

        #region BI报表 - 获取报表框架条件
        /// <summary>
        /// 按SQL定义，获取输入条件
        /// </summary>
        [ApiAttr("business.weixin.bi.report.frame.factor.get", "获取报表框架条件")]
        public CloudDataEntity GetReportFrameFactor()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                string report_id = self.Get("id").Value;
                // The report id is required and is checked before any query runs.
                self.CheckStringParams("报表编号", report_id, true, 301);

                // Reads the single header row of the report definition, including its sel_* flags
                // and audit names and dates.
                DbObject arr_dialogs = db.QueryItem(@"
SELECT id,states,code,name,comment,sel_supp,sel_jms,sel_sty,sel_setdpt,sel_getdpt,
       sel_dpt,sel_cstmer,cr_name,cr_date,update_name,update_date,isnull(gtext, '无') as gtext
FROM dbo.s_report
WHERE id = @id
ORDER BY code", new { id = report_id });

                // The input parameters of the report, in display order p_xuhao.
                DbArray arr_fields = db.Query(@"SELECT * FROM s_report_params WHERE code = @id ORDER BY p_xuhao", new { id = report_id });

                DbObject result2 = new DbObject();
                result2.Add("arr_dialogs", arr_dialogs);
                result2.Add("arr_fields", arr_fields);
                //组装下拉选项
                foreach (DbObject arr_field in arr_fields)
                {
                    // For a type 5 (drop-down) parameter, p_listdata holds SQL. It runs with @id
                    // bound to the report id, and its value column is collected into a string
                    // array whose JSON replaces the SQL text.
                    if (arr_field.GetString("p_type") == "5")
                    {
                        string listsql = arr_field.GetString("p_listdata");
                        DbArray arr_list = db.Query(listsql, new { id = report_id });
                        string[] listdata = arr_list.Select(p => p.GetString("value")).ToArray();
                        arr_field.Set("p_listdata", JsonHelper.ModelToJson(listdata));
                    }
                }
                result.Data = JsonHelper.ModelToJson(result2);
            }
            return result;
        }
        #endregion

        #region BI报表 - 获取报表框架字段列
        /// <summary>
        /// 按SQL定义，载入报表结构
        /// </summary>
        [ApiAttr("business.weixin.bi.report.frame.columns.get", "获取报表框架字段列")]
        public CloudDataEntity GetReportFrameColumns()
        {
            CloudDataEntity result = new CloudDataEntity();
            // UserId is set to userid first but always overwritten by one of the two branches
            // below; the employee branch adds the "emp_" prefix here.
            string userid = self.Params.UserInfo.GetString("userid");
            self.Params.UserId = userid;
            bool byemp = self.Get("byemp").ToBool();
            if (byemp)
            {
                self.Params.UserId = "emp_" + self.Params.UserInfo.GetString("employeid");
            }
            else
            {
                self.Params.UserId = self.Params.UserInfo.GetString("userid_auto");
            }

            string report_id = self.Get("id").Value;
            //生成参数表
            DbObject rpara = self.GetDbObject;
            if (rpara == null)
            {
                rpara = new DbObject();
            }
            using (DbReport db = self.GetDbReport())
            {
                DABiReport da = new DABiReport();
                // Loads the report definition by id; an empty row means the report no longer
                // exists.
                DbObject row = da.getSql(db, report_id);
                if (row.IsEmpty())
                {
                    self.ShowRaiseMessage("报表已删除！");
                }

                List<FieldsEntity> list = new List<FieldsEntity>();

                //临时表
                string fieldstable = self.GetTempTable;
                string fieldstype = self.GetTempTable;

                // Defaults are added only when the client did not send the key (checked without
                // case), so values from the client always win.
                if (!rpara.ExistsIgnoreCase("depotid"))
                {
                    rpara.Add("depotid", self.UserInfo.GetString("depotid"));
                }
                if (!rpara.ExistsIgnoreCase("userid"))
                {
                    rpara.Add("userid", self.UserId);
                }

                //批量同步语句
                da.execFields(db, row, rpara, self.Params, fieldstable, fieldstype);
                //执行SQL
                if (!string.IsNullOrWhiteSpace(self.Get("query").Value))
                {
                    result.Data = da.execReport(db, row, rpara, self.Params, fieldstable);
                }
                //读取字段
                DbArray arr = db.Query("select * from " + fieldstable, null);
                DbArray arr2 = db.Query("select * from " + fieldstype, null);
                // Builds a field_name to upper-cased summary type map, skipping fields with a
                // blank type, so a stored "sum" matches "SUM" below.
                DbObject rtypes = new DbObject();
                foreach (DbObject row2 in arr2)
                {
                    if (row2.GetString("field_type") != "")
                    {
                        rtypes.Add(row2.GetString("field_name"), row2.GetString("field_type").ToUpper());
                    }
                }

                // Column ids are numbered from 1001 in the row order of the field table.
                int id = 1000;
                string ftype = "";
                foreach (DbObject row3 in arr)
                {
                    id++;
                    FieldsEntity field = new FieldsEntity();
                    field.Id = id;
                    field.Field = row3.GetString("field_name");
                    field.Name = row3.GetString("field_label");
                    field.Width = row3.GetInt32("field_width");
                    field.Sort = true;
                    // Only SUM, MIN, MAX, COUNT and AVG set SumType; any other type leaves the
                    // column without a total.
                    ftype = rtypes.GetString(field.Field);
                    if (ftype == "SUM")
                    {
                        field.SumType = "SUM";
                    }
                    if (ftype == "MIN")
                    {
                        field.SumType = "MIN";
                    }
                    if (ftype == "MAX")
                    {
                        field.SumType = "MAX";
                    }
                    if (ftype == "COUNT")
                    {
                        field.SumType = "COUNT";
                    }
                    if (ftype == "AVG")
                    {
                        field.SumType = "AVG";
                    }
                    list.Add(field);
                }
                //删除临时表
                db.Execute("DROP TABLE " + fieldstable, null);

                // The column list goes in MessageInfo, while Data holds whatever execReport
                // returned when the query was run.
                result.MessageInfo = JsonHelper.ModelToJson(list);
            }
            return result;
        }
        #endregion

        #region BI报表 - 获取报表框架数据
        /// <summary>
        /// 按SQL定义，执行查询
        /// </summary>
        [ApiAttr("business.weixin.bi.report.frame.sql.execute", "获取报表框架数据")]
        public CloudDataEntity GetReportFramePageData()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                string table_name = self.Get("temp").Value;
                self.CheckStringParams("报表数据", table_name, true, 301);
                // The name is joined into SQL text below, so anything other than a plain # temp
                // table name is refused with a message and an empty result.
                if (!IsTempTableName(table_name))
                {
                    self.ShowRaiseMessage("报表数据无效！");
                    return result;
                }

                DABiReport da = new DABiReport();

                DbPageTable pagetable = new DbPageTable();
                DbObject GetStyle = self.SystemParams;
                int pagesize = GetStyle.GetInt32("P1001302");
                if (pagesize == 0)
                {
                    pagesize = 20;
                }
                int pageindex = self.Get("pageindex").ToInt32();
                pagetable.PageIndex = pageindex;
                pagetable.PageSize = pagesize;

                string imageurl = ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/";
                // The data layer pages the temp table with the same page size and index rules as
                // the stock query.
                pagetable = da.GetReportFramePageData(db, pagetable, table_name, GetStyle, self.Params);
                DbArray arr = pagetable.Data;

                foreach (DbObject item in arr)
                {
                    // A non-empty image_url is turned into a full URL, e.g. "a.jpg" becomes
                    // UpdateUrl + "/UploadFiles/styleimage/a.jpg".
                    if (item.GetString("image_url") != "" && item.GetString("image_url") != null)
                    {
                        string image_url = ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + item.GetString("image_url");
                        item.Set("image_url", image_url);
                    }
                }

                DbArray arrFilds = new DbArray();
                // summery is a JSON array of objects with Field and SumType, the same shape as the
                // column list built by GetReportFrameColumns.
                DbArray summeryArr = JsonHelper.JsonToDbArray(self.Get("summery").Value);
                DbArray result_summery = new DbArray();
                if (summeryArr.Count > 0)
                {
                    foreach (DbObject item in summeryArr)
                    {
                        // Field names are joined into SQL, so any name that fails the pattern
                        // check is dropped instead of queried.
                        if (!IsSafeSqlName(item.GetString("Field")))
                        {
                            continue;
                        }
                        if (item.GetString("SumType") == "SUM")
                        {
                            // Builds one select item per field, e.g. Field qty with SUM gives
                            // "SUM(qty) AS qty"; COUNT always counts rows with COUNT(1), whatever
                            // the column.
                            arrFilds.Add(new DbObject("filds", "SUM(" + item.GetString("Field") + ") AS " + item.GetString("Field")));
                        }
                        if (item.GetString("SumType") == "MIN")
                        {
                            arrFilds.Add(new DbObject("filds", "MIN(" + item.GetString("Field") + ") AS " + item.GetString("Field")));
                        }
                        if (item.GetString("SumType") == "MAX")
                        {
                            arrFilds.Add(new DbObject("filds", "MAX(" + item.GetString("Field") + ") AS " + item.GetString("Field")));
                        }
                        if (item.GetString("SumType") == "COUNT")
                        {
                            arrFilds.Add(new DbObject("filds", "COUNT(1) AS " + item.GetString("Field")));
                        }
                        if (item.GetString("SumType") == "AVG")
                        {
                            arrFilds.Add(new DbObject("filds", "AVG(" + item.GetString("Field") + ") AS " + item.GetString("Field")));
                        }
                    }

                    string arrFilds_field = sfStringHelper.GetArrayJoinStr(arrFilds, "filds", ",");

                    // With no usable summary fields no query runs and Summery is an empty array.
                    if (arrFilds.Count > 0)
                    {
                        // Aggregates with no GROUP BY give one totals row over the whole temp
                        // table, not only the current page.
                        result_summery = db.Query("SELECT TOP 1 " + arrFilds_field + " FROM " + table_name, new { });
                    }
                }

                DbObject arr_result = new DbObject();
                arr_result.Add("Data", pagetable.ToJson());
                arr_result.Add("Summery", JsonHelper.ModelToJson(result_summery));
                result.Data = JsonHelper.ModelToJson(arr_result);
                // Same ceiling division as the stock query, e.g. 41 rows at 20 per page gives 3
                // pages.
                result.RecordCount = (pagetable.RecordCount + pagesize - 1) / pagesize;
            }
            return result;
        }
        #endregion

        #region BI报表 - 获取图表框架分组
        /// <summary>
        /// 获取图表框架分组
        /// </summary>
        /// <returns>返回数据集</returns>
        [ApiAttr("business.weixin.bi.chart.frame.group.get", "获取图表框架分组")]
        public CloudDataEntity GetChartFrameGroupName()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                string user_id = self.UserInfo.GetString("id");
                // Same permission query as the report list, but over s_chart.
                DbArray arr = db.Query(@"
SELECT t1.id,t1.code,t1.name,ISNULL(t1.gtext,'无') AS gtext
FROM dbo.s_chart t1
WHERE t1.id IN (
	SELECT c.data_id
	FROM dbo.plat_user a,dbo.plat_userrole b,plat_role_sule c
	WHERE a.id = b.code AND b.role_id = c.role_id
		AND a.id = @user_id AND c.role_type = 1
	GROUP BY c.data_id
) AND t1.states = 1
ORDER BY ISNULL(t1.gtext,'无'),t1.code;", new { user_id = user_id });
                DbArray result2 = new DbArray();
                // Charts get the same fixed tile shape as reports.
                foreach (DbObject item in arr)
                {
                    DbObject result3 = new DbObject();
                    result3.Add("id", item.GetString("id"));
                    result3.Add("icon", "newshot");
                    result3.Add("color", "gray");
                    result3.Add("badge", "0");
                    result3.Add("name", item.GetString("name"));
                    result3.Add("enable", true);
                    result3.Add("gtext", item.GetString("gtext"));
                    result2.Add(result3);
                }

                result.Data = JsonHelper.ModelToJson(result2);
            }
            return result;
        }
        #endregion

        #region BI报表 - 获取图表框架字段列
        /// <summary>
        /// 获取图表框架字段列
        /// </summary>
        [ApiAttr("business.weixin.bi.chart.frame.columns.get", "获取报表框架字段列")]
        public CloudDataEntity GetChartFrameColumns()
        {
            CloudDataEntity result = new CloudDataEntity();
            // Unlike the report columns method, the employee branch here uses the employee id
            // without a prefix.
            string userid = self.Params.UserInfo.GetString("userid");
            self.Params.UserId = userid;
            bool byemp = self.Get("byemp").ToBool();
            if (byemp)
            {
                self.Params.UserId = self.Params.UserInfo.GetString("employeid");
            }
            else
            {
                self.Params.UserId = self.Params.UserInfo.GetString("userid_auto");
            }

            string chart_id = self.Get("id").Value;
            //生成参数表
            DbObject rpara = self.GetDbObject;
            if (rpara == null)
            {
                rpara = new DbObject();
            }
            using (DbReport db = self.GetDbReport())
            {
                DABiReport da = new DABiReport();
                // The chart definition is loaded through the same getSql call used for reports.
                DbObject row = da.getSql(db, chart_id);
                if (row.IsEmpty())
                {
                    self.ShowRaiseMessage("图表已删除！");
                }

                //临时表
                string fieldstable = self.GetTempTable;
                //执行SQL
                if (!string.IsNullOrWhiteSpace(self.Get("query").Value))
                {
                    result.Data = da.execChart(db, row, rpara, self.Params, fieldstable);
                }
            }
            return result;
        }
        #endregion

        #region BI报表 - 获取图表框架数据
        /// <summary>
        /// 获取图表框架数据
        /// </summary>
        [ApiAttr("business.weixin.bi.chart.frame.sql.execute", "获取报表框架数据")]
        public CloudDataEntity GetChartFramePageData()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                string table_name = self.Get("temp").Value;
                self.CheckStringParams("报表数据", table_name, true, 301);
                // Same temp table name check as the report page data, because the name is joined
                // into the SELECT below.
                if (!IsTempTableName(table_name))
                {
                    self.ShowRaiseMessage("报表数据无效！");
                    return result;
                }
                DABiReport da = new DABiReport();
                // Returns every row of the temp table at once, with no paging or summary.
                result.Data = JsonHelper.ModelToJson(db.Query("SELECT * FROM " + table_name + " AS a"));
            }
            return result;
        }
        #endregion

        /// <summary>
        /// Allows only word characters, #, dots and square brackets, e.g. "qty", "t.qty" and
        /// "[qty]" pass, while "qty)" or "a b" fail; null or empty is rejected.
        /// </summary>
        private static bool IsSafeSqlName(string name)
        {
            return !string.IsNullOrEmpty(name) && Regex.IsMatch(name, @"^[\w#\.\[\]]+$");
        }

        /// <summary>
        /// 报表结果表只能是本次会话的临时表（#开头，不带库名、架构名）
        /// </summary>
        private static bool IsTempTableName(string name)
        {
            // Exactly one # followed by word characters, e.g. "#r123" passes, while "##g", "#t.x"
            // and "r123" fail.
            return !string.IsNullOrEmpty(name) && Regex.IsMatch(name, @"^#\w+$");
        }
    }
}
