/*
 * Exposes the store allocation service calls, which stage their results in database temporary
 * tables and return those tables' names rather than rows. GetData and GetData2 build one batched
 * SQL script through SqlBuilderEntity: a fixed base of setup steps, plus optional steps switched
 * on by individual request filters, executed once with the depot and user as parameters.
 * GetDataSub and the two field-list methods return JSON layouts only and touch no data. GetDataSub
 * names GetQueryDepotQuotaSub as the query that fills its cross report from a previously staged
 * table. GetAccount and GetDepotQuotaGroup hand the work to DADepotQuota and return the name of
 * the table it filled.
 */
using System.Collections.Generic;
using Cloud.DataService.BusinessLogic;
using Cloud.Public;
using Cloud.Domain.BusinessLogic;
using Cloud.Public.BusinessLogic;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess;
using BRARINO.SmartShop.DataAccess;

namespace BRARINO.SmartShop.BusinessLogic
{
    /// <summary>
    /// Business class for the allocation screens; every public method returns a CloudDataEntity
    /// whose Data is either a temp-table name or a JSON string.
    /// </summary>
    [ApiAttr("商品智能-店铺智能配货-业务")]
    public class BLDepotQuota : BaseBusiness
    {
        /// <summary>
        /// Builds and runs the whole allocation calculation in one batch and returns the name of
        /// the temp table holding the result, so a later call can read it by name.
        /// </summary>
        [ApiAttr("business.smartshop.depotquota.data.get", "智能配货需求计算")]
        public CloudDataEntity GetData()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DADepotQuota method = new DADepotQuota();
                // Runs before any temp table or SQL is created, so anything it rejects stops the
                // request before work starts.
                method.checkQuotaData(db, self.Params);
                // Two separate temp tables are obtained here: temptable receives the per-store
                // calculation, and get_temptable is passed only to the retail-by-day step as a
                // second working table.
                string temptable = method.getTemptable(db);
                string get_temptable = method.getdptTemptable(db);
                SqlBuilderEntity sqlBuilder = new SqlBuilderEntity(db);
                // The two permission restrictions are attached to the builder before any SQL text
                // is appended, so they are in place for the whole script.
                sqlBuilder.AddPowerStyle(self.Params);
                sqlBuilder.AddPowerGetdpt(self.Params);
                // The flag is stored on the data-access object before initData and the execute
                // calls build their SQL text, so any of them that reads it sees this request's
                // value.
                method.filter_indent_chkorsure = self.Params.CheckParameter("filter_indent_chkorsure");
                // Steps are appended in a fixed order and nothing runs until Execute at the end,
                // so each appended fragment can rely on the tables filled by the fragments
                // appended before it.
                sqlBuilder.AppendLine(method.initData(self.Params));
                // Always appended, together with the style-color step below and the stock step
                // near the end; these three form the base script that runs regardless of filters.
                sqlBuilder.AppendLine(method.executeSetdptKcAndQuota(temptable));
                if (self.Params.CheckParameter("filter_setdptztkc"))
                {
                    sqlBuilder.AppendLine(method.executeSetdptZt(temptable));
                }
                sqlBuilder.AppendLine(method.executeSetdptStyleColor(temptable));
                if (self.Params.CheckParameter("filter_retailday"))
                {
                    // The day count is read with ToInt32, so the filter value must convert to an
                    // integer; for example filter_retailday "30" passes 30 to the by-day retail
                    // step.
                    sqlBuilder.AppendLine(method.executeGetdptRetailByDay(temptable, get_temptable, self.Get("filter_retailday").ToInt32()));
                }
                // Each indent filter from dh through md independently adds its own step, so any
                // combination of the five can be present in one batch.
                if (self.Params.CheckParameter("filter_indent_dh"))
                {
                    sqlBuilder.AppendLine(method.executeGetdptIndentDh(temptable));
                }
                if (self.Params.CheckParameter("filter_indent_bh"))
                {
                    sqlBuilder.AppendLine(method.executeGetdptIndentBh(temptable));
                }
                if (self.Params.CheckParameter("filter_indent_pc"))
                {
                    sqlBuilder.AppendLine(method.executeGetdptIndentPc(temptable));
                }
                if (self.Params.CheckParameter("filter_indent_dx"))
                {
                    sqlBuilder.AppendLine(method.executeGetdptIndentDx(temptable));
                }
                if (self.Params.CheckParameter("filter_indent_md"))
                {
                    sqlBuilder.AppendLine(method.executeGetdptIndentMd(temptable));
                }
                // A retail date range is added only when both the begin and end dates are
                // supplied; one date on its own adds no retail step at all.
                if (self.Params.CheckParameter("filter_retail_begdate") && self.Params.CheckParameter("filter_retail_enddate"))
                {
                    sqlBuilder.AppendLine(method.executeGetdptRetail(temptable, self.Get("filter_retail_begdate").Value, self.Get("filter_retail_enddate").Value));
                }
                if (self.Params.CheckParameter("filter_retail_bh"))
                {
                    sqlBuilder.AppendLine(method.executeGetdptRetailBh(temptable));
                }
                // Always appended after the optional demand steps, so it runs once all of the
                // enabled ones have been applied.
                sqlBuilder.AppendLine(method.executeGetdptKc(temptable));
                if (self.Params.CheckParameter("filter_getdptztkc"))
                {
                    sqlBuilder.AppendLine(method.executeGetdptZt(temptable));
                }
                // The anonymous object supplies the named parameters for the entire batch:
                // depot_id comes from filter_setdptid and user_id from the caller's user id, and
                // the SQL fragments must use exactly these names.
                sqlBuilder.Execute(new
                {
                    depot_id = self.Get("filter_setdptid").Value,
                    user_id = self.Params.User_Id,
                });
                // Only the table name is returned; the computed rows stay in the database for
                // follow-up calls to read.
                result.Data = temptable;
            }
            return result;
        }


        /// <summary>
        /// Same pipeline as GetData but driven by DADepotQuota2, which keeps both table names in
        /// its own fields, so most execute steps take no table argument.
        /// </summary>
        private CloudDataEntity GetData2()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DADepotQuota2 method = new DADepotQuota2();
                method.checkQuotaData(db, self.Params);
                string temptable = method.getTemptable(db);
                string get_temptable = method.getdptTemptable(db);
                SqlBuilderEntity sqlBuilder = new SqlBuilderEntity(db);
                sqlBuilder.AddPowerStyle(self.Params);
                sqlBuilder.AddPowerGetdpt(self.Params);
                method.filter_indent_chkorsure = self.Params.CheckParameter("filter_indent_chkorsure");
                // Both names must be set on the object before the first execute call below,
                // because those calls are not given the table names as arguments.
                method.temptable = temptable;
                method.get_temptable = get_temptable;
                sqlBuilder.AppendLine(method.initData(self.Params));
                sqlBuilder.AppendLine(method.executeSetdptKcAndQuota());
                if (self.Params.CheckParameter("filter_setdptztkc"))
                {
                    sqlBuilder.AppendLine(method.executeSetdptZt());
                }
                sqlBuilder.AppendLine(method.executeSetdptStyleColor());
                // Unlike GetData, a getdpt data step always runs here against the second temp
                // table, before any of the optional retail or indent steps.
                sqlBuilder.AppendLine(method.executeGetdptData(get_temptable));
                if (self.Params.CheckParameter("filter_retailday"))
                {
                    sqlBuilder.AppendLine(method.executeGetdptRetailByDay(self.Get("filter_retailday").ToInt32()));
                }
                if (self.Params.CheckParameter("filter_indent_dh"))
                {
                    sqlBuilder.AppendLine(method.executeGetdptIndentDh());
                }
                if (self.Params.CheckParameter("filter_indent_bh"))
                {
                    sqlBuilder.AppendLine(method.executeGetdptIndentBh());
                }
                if (self.Params.CheckParameter("filter_indent_pc"))
                {
                    sqlBuilder.AppendLine(method.executeGetdptIndentPc());
                }
                if (self.Params.CheckParameter("filter_indent_dx"))
                {
                    sqlBuilder.AppendLine(method.executeGetdptIndentDx());
                }
                if (self.Params.CheckParameter("filter_indent_md"))
                {
                    sqlBuilder.AppendLine(method.executeGetdptIndentMd());
                }
                if (self.Params.CheckParameter("filter_retail_begdate") && self.Params.CheckParameter("filter_retail_enddate"))
                {
                    sqlBuilder.AppendLine(method.executeGetdptRetail(self.Get("filter_retail_begdate").Value, self.Get("filter_retail_enddate").Value));
                }
                if (self.Params.CheckParameter("filter_retail_bh"))
                {
                    sqlBuilder.AppendLine(method.executeGetdptRetailBh());
                }
                sqlBuilder.AppendLine(method.executeGetdptKc());
                if (self.Params.CheckParameter("filter_getdptztkc"))
                {
                    sqlBuilder.AppendLine(method.executeGetdptZt());
                }
                // The parameter names here are try_setdptid and try_operator rather than depot_id
                // and user_id, so they must match whatever names the DADepotQuota2 SQL refers to.
                sqlBuilder.Execute(new
                {
                    try_setdptid = self.Get("filter_setdptid").Value,
                    try_operator = self.Params.User_Id,
                });
                result.Data = temptable;
            }
            return result;
        }


        /// <summary>
        /// Returns a JSON cross-report definition, not data; the report engine later calls the
        /// query named in report_query to get the rows.
        /// </summary>
        [ApiAttr("business.smartshop.depotquotasub.data.get", "获取智能配货数据明细")]
        public CloudDataEntity GetDataSub()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DefineReportRegister define = new DefineReportRegister();
                define.bycross = true;
                define.report_type = EnumDefineReport.cross;
                // Names GetQueryDepotQuotaSub in this class as the method that supplies rows for
                // the report.
                define.report_query = "GetQueryDepotQuotaSub";
                CustomReportFieldsArray fields = new CustomReportFieldsArray();
                // filter_stydpt selects the style-first column order; filter_dptsty and the case
                // with neither filter both fall through to the depot-first order.
                if (self.Params.CheckParameter("filter_stydpt"))//按款
                {
                    fields = getStyleColorReportFields();
                }
                else if (self.Params.CheckParameter("filter_dptsty"))
                {
                    fields = getDepotStyleColorFields();
                }
                else
                {
                    fields = getDepotStyleColorFields();
                }
                // All fields become group fields first; the cross and summary lookups below then
                // pick particular entries out of the same array by id.
                define.AddGroupFields(fields);
                // The lookups depend on both field arrays giving ids 100017, 100018 and 100019 to
                // the same columns (sizeid, d_type and nums), so either layout yields size and
                // type across the columns and quantity as the totalled value.
                define.AddCrossFields(new CustomReportFields[]{
                            fields.GetCrossItem(100018),//类型
                            fields.GetCrossItem(100017),//尺码
                        });
                define.AddSummanyFields(new CustomReportFields[]{
                            fields.GetSummanyItem(100019),//数量合计
                        });
                result.Data = JsonHelper.ModelToJson(define);
            }
            return result;
        }

        /// <summary>
        /// Style-first layout: style and color columns, price and the category columns, then
        /// receiving-store columns, and finally size, type and quantity.
        /// </summary>
        private CustomReportFieldsArray getStyleColorReportFields()
        {
            CustomReportFieldsArray result = new CustomReportFieldsArray();
            // The key columns styleid, colorid and getdepotid pass one more boolean argument than
            // the other entries, and x_price and nums use a different boolean pattern from the
            // descriptive columns.
            result.AddRange(new CustomReportFields[]{
                    new CustomReportFields(100001,0,"tb.styleid","款式编码",90,EnumFieldSummany.count,"tb.styleid",true,true,false,true,"","",0),
                    new CustomReportFields(100002,0,"tb.style_name","款式名称",70,EnumFieldSummany.first,"tb.style_name",true,true,false,"","",0),
                    new CustomReportFields(100003,0,"tb.colorid","颜色编号",70,EnumFieldSummany.first,"tb.colorid",true,true,false,true,"","",0),
                    new CustomReportFields(100004,0,"tb.color_name","颜色名称",70,EnumFieldSummany.first,"tb.color_name",true,true,false,"","",0),
                    new CustomReportFields(100005,0,"tb.x_price","零售价",70,EnumFieldSummany.first,"tb.x_price",false,false,true,"","",0),
                    new CustomReportFields(100006,0,"tb.st_dl","大类",70,EnumFieldSummany.first,"tb.st_dl",true,true,false,"","",0),
                    new CustomReportFields(100007,0,"tb.st_xl","小类",70,EnumFieldSummany.first,"tb.st_xl",true,true,false,"","",0),
                    new CustomReportFields(100008,0,"tb.st_type","种类",70,EnumFieldSummany.first,"tb.st_type",true,true,false,"","",0),
                    new CustomReportFields(100009,0,"tb.st_bd","波段",70,EnumFieldSummany.first,"tb.st_bd",true,true,false,"","",0),
                    new CustomReportFields(100010,0,"tb.st_patern","风格",70,EnumFieldSummany.first,"tb.st_patern",true,true,false,"","",0),
                    new CustomReportFields(100011,0,"tb.getdepotid","收货地编号",70,EnumFieldSummany.first,"tb.getdepotid",true,true,false,true,"","",0),
                    new CustomReportFields(100012,0,"tb.getdepot_name","收货地名称",70,EnumFieldSummany.first,"tb.getdepot_name",true,true,false,"","",0),
                    new CustomReportFields(100013,0,"tb.depot_grade","等级",70,EnumFieldSummany.first,"tb.st_proportion",true,true,false,"","",0),
                    new CustomReportFields(100014,0,"tb.depot_proportion","面积",70,EnumFieldSummany.first,"",true,true,false,"","",0),
                    new CustomReportFields(100015,0,"tb.depot_type","类别",70,EnumFieldSummany.first,"",true,true,false,"","",0),
                    new CustomReportFields(100016,0,"tb.depot_break","断码",70,EnumFieldSummany.first,"",true,true,false,"","",0),
                    new CustomReportFields(100017,0,"tb.sizeid","尺码",70,EnumFieldSummany.first,"max(tb.size_order)",true,true,false,"","",0),
                    new CustomReportFields(100018,0,"tb.d_type","类型",60,EnumFieldSummany.first,"max(tb.type_sort)",true,true,false,"","",0),
                    new CustomReportFields(100019,0,"tb.nums","数量合计",60,EnumFieldSummany.sum,"",false,false,true,"","",0),
                });
            return result;
        }

        /// <summary>
        /// Holds the same columns as getStyleColorReportFields but with the store columns moved to
        /// the front, so ids 100001 to 100016 point to different columns than in the style-first
        /// array.
        /// </summary>
        private CustomReportFieldsArray getDepotStyleColorFields()
        {
            CustomReportFieldsArray result = new CustomReportFieldsArray();
            result.AddRange(new CustomReportFields[]{
                    new CustomReportFields(100001,0,"tb.getdepotid","收货地编号",70,EnumFieldSummany.first,"tb.getdepotid",true,true,false,true,"","",0),
                    new CustomReportFields(100002,0,"tb.getdepot_name","收货地名称",70,EnumFieldSummany.first,"tb.getdepot_name",true,true,false,"","",0),
                    new CustomReportFields(100003,0,"tb.depot_grade","等级",70,EnumFieldSummany.first,"tb.st_proportion",true,true,false,"","",0),
                    new CustomReportFields(100004,0,"tb.depot_proportion","面积",70,EnumFieldSummany.first,"",true,true,false,"","",0),
                    new CustomReportFields(100005,0,"tb.depot_type","类别",70,EnumFieldSummany.first,"",true,true,false,"","",0),
                    new CustomReportFields(100006,0,"tb.depot_break","断码",70,EnumFieldSummany.first,"",true,true,false,"","",0),
                    new CustomReportFields(100007,0,"tb.styleid","款式编码",90,EnumFieldSummany.count,"tb.styleid",true,true,false,true,"","",0),
                    new CustomReportFields(100008,0,"tb.style_name","款式名称",70,EnumFieldSummany.first,"tb.style_name",true,true,false,"","",0),
                    new CustomReportFields(100009,0,"tb.colorid","颜色编号",70,EnumFieldSummany.first,"tb.colorid",true,true,false,true,"","",0),
                    new CustomReportFields(100010,0,"tb.color_name","颜色名称",70,EnumFieldSummany.first,"tb.color_name",true,true,false,"","",0),
                    new CustomReportFields(100011,0,"tb.x_price","零售价",70,EnumFieldSummany.first,"tb.x_price",false,false,true,"","",0),
                    new CustomReportFields(100012,0,"tb.st_dl","大类",70,EnumFieldSummany.first,"tb.st_dl",true,true,false,"","",0),
                    new CustomReportFields(100013,0,"tb.st_xl","小类",70,EnumFieldSummany.first,"tb.st_xl",true,true,false,"","",0),
                    new CustomReportFields(100014,0,"tb.st_type","种类",70,EnumFieldSummany.first,"tb.st_type",true,true,false,"","",0),
                    new CustomReportFields(100015,0,"tb.st_bd","波段",70,EnumFieldSummany.first,"tb.st_bd",true,true,false,"","",0),
                    new CustomReportFields(100016,0,"tb.st_patern","风格",70,EnumFieldSummany.first,"tb.st_patern",true,true,false,"","",0),
                    new CustomReportFields(100017,0,"tb.sizeid","尺码",70,EnumFieldSummany.first,"max(tb.size_order)",true,true,false,"","",0),
                    new CustomReportFields(100018,0,"tb.d_type","类型",60,EnumFieldSummany.first,"max(tb.type_sort)",true,true,false,"","",0),
                    new CustomReportFields(100019,0,"tb.nums","数量合计",60,EnumFieldSummany.sum,"",false,false,true,"","",0),
                });
            return result;
        }

        /// <summary>
        /// Row source for the report defined by GetDataSub: reads the rows from the table named in
        /// filter_temptable, using the report database connection rather than the base one.
        /// </summary>
        public CloudDataEntity GetQueryDepotQuotaSub()
        {
            CloudDataEntity result = new CloudDataEntity();
            string temptable = self.Get("filter_temptable").Value;
            // The data parameter is parsed from JSON into a DbObject here, but only the table
            // name, the user id and the raw Params are passed on to QueryDepotQuotaSub.
            DbObject condition = JsonHelper.JsonToModel<DbObject>(self.Get("data").Value);
            using (DbReport db = self.GetDbReport())
            {
                DADepotQuota df = new DADepotQuota();
                // The user id travels as a named parameter object, separate from the full Params
                // that are also passed along.
                result.Data = df.QueryDepotQuotaSub(db, new { user_id = self.Params.User_Id }, temptable, self.Params);
            }
            return result;
        }

        /// <summary>
        /// Static column definitions for the account balance screen; there is no database access,
        /// so the layout is the same on every call.
        /// </summary>
        [ApiAttr("business.smartshop.account.fields.get", "获取智能配货结算方余额查询界面字段列表")]
        public CloudDataEntity QueryFields()
        {
            CloudDataEntity result = new CloudDataEntity();
            List<CloudFieldEntity> fieldsList = new List<CloudFieldEntity>();
            // The fifth argument groups columns under a shared header label, and the sixth sets
            // the footer: literal text on the first column, COUNT on the name column, and SUM on
            // the amount columns.
            fieldsList.AddRange(new CloudFieldEntity[] { 
                new CloudFieldEntity(100001, "merchantid", "结算方编号", 88, "结算方","合计", true, false),
                new CloudFieldEntity(100002, "s_name", "结算方名称", 88, "结算方","COUNT", true, false),
                new CloudFieldEntity(100003, "m_type", "类别", 77, "结算方","", true, false),
                new CloudFieldEntity(100004, "st_phone", "联系电话", 77, "结算方","", true, false),
                new CloudFieldEntity(100005, "style_count", "配货款数", 77, "本次配货", "SUM", true, false),
                new CloudFieldEntity(100006, "nums", "配货数量", 77, "本次配货","SUM", true, false),
                new CloudFieldEntity(100007, "spsums", "配货金额", 77, "本次配货","SUM", true, false),
                new CloudFieldEntity(100008, "p_xysums", "信誉额度", 77, "余额","SUM", true, false),
                new CloudFieldEntity(100009, "p_djsums", "冻结金额", 77, "余额","SUM", true, false),
                new CloudFieldEntity(100010, "ypwtzje", "已配未通知金额", 77, "余额","SUM", true, false),
                new CloudFieldEntity(100011, "ytzwfje", "已通知未发金额", 77, "余额","SUM", true, false),
                new CloudFieldEntity(100012, "mqye", "目前余额", 77, "余额", "SUM", true, false),
                new CloudFieldEntity(100013, "kyye", "可用余额", 77, "余额","SUM", true, false),
                new CloudFieldEntity(100014, "p_pfsums", "配货临时信誉额度", 77, "余额","SUM", true, false),
                new CloudFieldEntity(100015, "enough", "余额足够", 77, "余额", "", true, false),
            });
            result.Data = JsonHelper.ModelToJson(fieldsList);
            return result;
        }

        /// <summary>
        /// 获取智能配货结算方余额
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartshop.account.data.get", "获取智能配货结算方余额")]
        public CloudDataEntity GetAccount()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DADepotQuota df = new DADepotQuota();
                string temptable = self.GetTempTable;
                // filter_defdistype is passed through unchanged and not checked here; whatever
                // handling it needs happens inside GetAccount.
                string filter_defdistype = self.Get("filter_defdistype").Value;
                // The DbArray returned by GetAccount is kept in a local, and the response consists
                // only of the table name.
                DbArray getdist_supplierid = df.GetAccount(db, self.Params, temptable, filter_defdistype);
                result.Data = temptable;
            }
            return result;
        }

        /// <summary>
        /// Static column definitions for the summary screen: store descriptor columns, the two
        /// chosen grouping columns, then four header groups that each carry style, style-color, SKU
        /// and quantity counts.
        /// </summary>
        [ApiAttr("business.smartshop.depotquotagroup.fields.get", "获取智能配货数据汇总界面字段列表")]
        public CloudDataEntity QueryGroupFields()
        {
            CloudDataEntity result = new CloudDataEntity();
            List<CloudFieldEntity> fieldsList = new List<CloudFieldEntity>();
            fieldsList.AddRange(new CloudFieldEntity[] {
                new CloudFieldEntity(100001, "depotid", "收货地编号", 80, "","合计", true, false),
                new CloudFieldEntity(100002, "depot_name", "收货地名称", 80, "", "COUNT", true, false),
                new CloudFieldEntity(100003, "depot_grade", "等级", 70, "", "", true, false),
                new CloudFieldEntity(100004, "depot_proportion", "面积", 70, "","", true, false),
                new CloudFieldEntity(100005, "depot_type", "类别", 70, "","", true, false),
                new CloudFieldEntity(100006, "depot_break", "断码", 70, "","", true, false),
                new CloudFieldEntity(100007, "group1", "汇总方式1", 70, "", "", true, false),
                new CloudFieldEntity(100008, "group2", "汇总方式2", 70, "", "", true, false),

                new CloudFieldEntity(100009, "quota_sty", "款数", 70, "本次配货","SUM", true, false),
                new CloudFieldEntity(100010, "quota_stycol", "款色数", 70, "本次配货","SUM", true, false),
                new CloudFieldEntity(100011, "quota_sku", "sku数", 70, "本次配货","SUM", true, false),
                new CloudFieldEntity(100012, "quota_nums", "数量", 70, "本次配货","SUM", true, false),
                
                new CloudFieldEntity(100013, "stock_sty", "款数", 70, "库存","SUM", true, false),
                new CloudFieldEntity(100014, "stock_stycol", "款色数", 70, "库存","SUM", true, false),
                new CloudFieldEntity(100015, "stock_sku", "sku数", 70, "库存","SUM", true, false),
                new CloudFieldEntity(100016, "stock_nums", "数量", 70, "库存","SUM", true, false),

                new CloudFieldEntity(100017, "target_sty", "款数", 70, "目标","SUM", true, false),
                new CloudFieldEntity(100018, "target_stycol", "款色数", 70, "目标","SUM", true, false),
                new CloudFieldEntity(100019, "target_sku", "sku数", 70, "目标","SUM", true, false),
                new CloudFieldEntity(100020, "target_nums", "数量", 70, "目标","SUM", true, false),

                new CloudFieldEntity(100021, "contrast_sty", "款数", 70, "目标对比","SUM", true, false),
                new CloudFieldEntity(100022, "contrast_stycol", "款色数", 70, "目标对比","SUM", true, false),
                new CloudFieldEntity(100023, "contrast_sku", "sku数", 70, "目标对比","SUM", true, false),
                new CloudFieldEntity(100024, "contrast_nums", "数量", 70, "目标对比","SUM", true, false),
            });
            result.Data = JsonHelper.ModelToJson(fieldsList);
            return result;
        }

        /// <summary>
        /// Summarises allocation data by two grouping attributes, using two temp tables: the first
        /// is filled with detail, the second receives the summary whose name is returned.
        /// </summary>
        [ApiAttr("business.smartshop.depotquotagroup.data.get", "获取智能配货数据汇总")]
        public CloudDataEntity GetDepotQuotaGroup()
        {
            CloudDataEntity result = new CloudDataEntity();
            string filter_group1 = self.Get("filter_group1").Value;
            string filter_group2 = self.Get("filter_group2").Value;
            // Both grouping labels go through CheckStringParams with error code 301 before any
            // database work begins.
            self.CheckStringParams("汇总方式1", filter_group1, true, 301);
            self.CheckStringParams("汇总方式2", filter_group2, true, 301);
            using (DbBase db = self.GetDbBase())
            {
                string temptable = self.GetTempTable;
                DADepotQuota df = new DADepotQuota();
                // Fills the first temp table before the grouping labels are turned into column
                // names, because only the second call needs those names.
                df.GetDepotQuotaGroup(db, self.Params, temptable);
                string group1 = null;
                string group2 = null;
                // Maps each grouping label to a column name, for example the by-price-band label
                // gives st_price; any label other than the six listed leaves group1 null, and that
                // null is passed on as is.
                switch (filter_group1)
                {
                    case "按大类":
                        group1 = "st_dl"; break;
                    case "按小类":
                        group1 = "st_xl"; break;
                    case "按种类":
                        group1 = "st_type"; break;
                    case "按风格":
                        group1 = "st_patern"; break;
                    case "按波段":
                        group1 = "st_bd"; break;
                    case "按价格带":
                        group1 = "st_price"; break;
                }
                // Uses the same six-way mapping for the second grouping; group1 and group2 may
                // resolve to the same column.
                switch (filter_group2)
                {
                    case "按大类":
                        group2 = "st_dl"; break;
                    case "按小类":
                        group2 = "st_xl"; break;
                    case "按种类":
                        group2 = "st_type"; break;
                    case "按风格":
                        group2 = "st_patern"; break;
                    case "按波段":
                        group2 = "st_bd"; break;
                    case "按价格带":
                        group2 = "st_price"; break;
                }
                // A second name is taken from GetTempTable for the summary output; the detail
                // table name is passed alongside it so the summary step can read from the first
                // table.
                string get_temptable = self.GetTempTable;
                df.GetDepotQuotaGroupData(db, temptable, get_temptable, group1, group2);

                // Returns the summary table's name, not the detail table's, so follow-up reads get
                // the grouped rows.
                result.Data = get_temptable;
            }
            return result;
        }
    }
}
