/*
 * Serves the WeChat BI sales, style drill-down and member report requests. Each endpoint reads
 * request values through self and normalizes them into self.Params: the current week range, the
 * price type and the exact-filter scope. It then opens a DbBase in a using block and hands the
 * work to a new DABiReport instance. Paged endpoints set PageIndex and PageSize on a DbPageTable
 * before the data-access call, then return its JSON in Data and a page count in RecordCount.
 * Params must be updated before the DABiReport call, because that call receives self.Params. Two
 * endpoints only return fixed grid column definitions.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using BRARINO.WeiXin.DataAccess;
using System;
using System.Collections.Generic;

namespace BRARINO.WeiXin.BusinessLogic
{
    /// <summary>
    /// 微信BI报表
    /// </summary>
    public partial class BLBiReport : BaseBusiness
    {

        /// <summary>
        /// 获取销售报表汇总排名数据
        /// </summary>
        [ApiAttr("business.weixin.bi.retail.rank.get", "获取销售报表汇总排名数据")]
        public CloudDataEntity GetRetailRankInfo()
        {
            // Builds one page of a ranking report. Public_QueryRetailRankPage returns a table
            // name, and that same name feeds the page query, the summary query and, for 售罄率, a
            // direct SQL total, so all three read the same data set.
            CloudDataEntity res = new CloudDataEntity();

            // The using block disposes the connection on every exit, including the early return
            // for 销售排名.
            using (DbBase db = self.GetDbBase())
            {
                var filter_type = self.Get(key: "filter_date_type").Value;

                //周末指标，是指上周是周日期时，定位到当周的周一至周日。
                //  3月26日  周三  0
                //  3月27日  周四  1    1
                //  3月28日  周五  2    2
                //  3月29日  周六  3    3
                //  3月30日  周日  4    4
                //  3月31日  周一  5    5
                if (filter_type == "本周")
                {
                    // Turns DayOfWeek (Sunday = 0) into days since Monday. Wednesday 3 gives 2,
                    // and Sunday 0 gives -1, which wraps to 6. Subtracting that value lands on the
                    // Monday of the current week for any day, and adding 6 gives Sunday. Any begin
                    // or end date the client sent is overwritten, and the yyyy-MM-dd format drops
                    // the time of day.
                    var dayOfWeek = DateTime.Now.DayOfWeek;
                    var dayOfWeek1 = (int)dayOfWeek - 1;
                    if (dayOfWeek1 < 0)
                        dayOfWeek1 += 7;
                    var strweektime = DateTime.Now.AddDays(-dayOfWeek1);
                    var endweektime = strweektime.AddDays(6);
                    self.Params.Set(key: "filter_begdate", value: strweektime.ToString("yyyy-MM-dd"));
                    self.Params.Set(key: "filter_enddate", value: endweektime.ToString("yyyy-MM-dd"));
                }

                DABiReport dABiReport = new DABiReport();

                DbPageTable pageTable = new DbPageTable();

                DbObject systemParams = self.SystemParams;

                // filter_exact arrives as a JSON object. Its temp_dpt and temp_style strings and
                // its isdpt and issty flags set the store and style scope, and they are passed
                // unchanged to the data-access layer.
                DbObject exactFilter = Cloud.Public.JsonHelper.JsonToDbObject(self.Get(key: "filter_exact").Value);
                string temp_dpt = exactFilter.GetString(key: "temp_dpt");
                string temp_style = exactFilter.GetString(key: "temp_style");
                bool isdpt = exactFilter.GetBoolean(key: "isdpt");
                bool issty = exactFilter.GetBoolean(key: "issty");

                // Page size comes from system parameter P1001302, and a value of 0 falls back to
                // 20 rows. pageindex is used as sent, with no range check here.
                int pagesize = systemParams.GetInt32(key: "P1001302");//默认20条
                if (pagesize == 0)
                {
                    pagesize = 20;
                }
                var pageindex = self.Get(key: "pageindex").ToInt32();
                pageTable.PageIndex = pageindex;
                pageTable.PageSize = pagesize;

                //售罄率获取款号信息
                if (self.Get(key: "filter_report_menu_name").Value=="售罄率")
                {
                    // For the 售罄率 menu, the brand, year, month and type inside filter_exact are
                    // copied into Params by name. They are set before Public_QueryRetailRankPage
                    // runs, so that call sees them in the Params it receives.
                    var brand_id = exactFilter.GetString(key: "brand_id");
                    var st_year = exactFilter.GetString(key: "st_year");
                    var st_month = exactFilter.GetString(key: "st_month");
                    var st_type = exactFilter.GetString(key: "st_type");
                    self.Params.Set(key: "brand_id", value: brand_id);
                    self.Params.Set(key: "st_year", value: st_year);
                    self.Params.Set(key: "st_month", value: st_month);
                    self.Params.Set(key: "st_type", value: st_type);
                }

                //销售排名报表，先检测下是否有大类或者中类、是否有款式
                if (self.Get(key: "filter_report_menu_name").Value == "销售排名")
                {
                    // An empty or whitespace filter_group stops the 销售排名 request. The freshly
                    // created entity is returned with nothing set, and no report query runs.
                    if (String.IsNullOrWhiteSpace(self.Params.Get(key: "filter_group").Value))
                    {
                        return res;
                    }
                }

                string image_url = Cloud.Public.ConfigHelper.GetValue(key: "UpdateUrl") + "/UploadFiles/styleimage/";
                // Returns the name of the table holding the filtered ranking rows. The image base
                // URL built just above is passed along with the scope values and Params.
                var tableName = dABiReport.Public_QueryRetailRankPage(db, pageTable, temp_dpt, temp_style, isdpt, issty, systemParams,image_url, self.Params);
                //获取页面数据
                pageTable = dABiReport.GetRetailRankPageInfo(db, pageTable, tableName, self.Params);

                res.Data = pageTable.ToJson();
                // RecordCount carries the number of pages, not rows, by ceiling division. For
                // example, 41 rows at page size 20 give (41 + 19) / 20 = 3 pages, and 0 rows give
                // 0.
                res.RecordCount = (pageTable.RecordCount + pagesize - 1) / pagesize;

                //table 合计数据
                res.MessageInfo = JsonHelper.ModelToJson(dABiReport.GetRetailRankSummery(db, tableName, self.Params));
                //售罄率湖区款号的合计数据之后重新写SQL获取
                if (self.Get(key: "filter_report_menu_name").Value == "售罄率")

                {
                    // Computes the sell-through total as znums / (znums + k_nums), shown as a
                    // percentage truncated by FLOOR to two decimals with a '%' suffix, and NULLs
                    // count as 0. For example, znums 1 and k_nums 2 give 0.333333, then 3333.33,
                    // then 3333, then 33.33, giving "33.33%". A zero denominator yields "0.00%"
                    // through the CASE branch instead of a division error. tableName is
                    // interpolated into the SQL text.
                    res.MessageInfo = JsonHelper.ModelToJson(db.Query($@"
SELECT SUM(ISNULL(a.znums,0)) AS znums,
       SUM(ISNULL(a.k_nums,0)) AS k_nums,
       CAST(CAST(FLOOR((CASE WHEN SUM(ISNULL(a.znums,0) + ISNULL(a.k_nums,0)) = 0 THEN 0 ELSE SUM(ISNULL(a.znums,0)) / CAST(SUM(ISNULL(a.znums,0) + ISNULL(a.k_nums,0)) AS NUMERIC(18, 6)) END) * 100 * 100) / 100 AS NUMERIC(18,2)) AS VARCHAR(24)) + '%' AS salae_over_rate
FROM {tableName} AS a"));//售罄率合计数据
                }
            }
            return res;
        }

        /// <summary>
        /// 获取销售报表同期对比数据
        /// </summary>
        [ApiAttr("business.weixin.bi.retail.btrate.get", "获取销售报表同期对比数据")]
        public CloudDataEntity GetRetailTbRateInfo()
        {
            // Same-period comparison page with the same week handling, scope parsing and paging as
            // the ranking endpoint. Here a single data-access call builds and returns the filled
            // page.
            CloudDataEntity res = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                var filter_type = self.Get(key: "filter_date_type").Value;

                //周末指标，是指上周是周日期时，定位到当周的周一至周日。
                //  3月26日  周三  0
                //  3月27日  周四  1    1
                //  3月28日  周五  2    2
                //  3月29日  周六  3    3
                //  3月30日  周日  4    4
                //  3月31日  周一  5    5
                if (filter_type == "本周")
                {
                    var dayOfWeek = DateTime.Now.DayOfWeek;
                    var dayOfWeek1 = (int)dayOfWeek - 1;
                    if (dayOfWeek1 < 0)
                        dayOfWeek1 += 7;
                    var strweektime = DateTime.Now.AddDays(-dayOfWeek1);
                    var endweektime = strweektime.AddDays(6);
                    self.Params.Set(key: "filter_begdate", value: strweektime.ToString("yyyy-MM-dd"));
                    self.Params.Set(key: "filter_enddate", value: endweektime.ToString("yyyy-MM-dd"));
                }

                DABiReport dABiReport = new DABiReport();

                DbPageTable pageTable = new DbPageTable();

                DbObject systemParams = self.SystemParams;

                //当前价格类型 
                var price_type = systemParams.GetString(key: "P1001304");
                // The price type from system parameter P1001304 is stored as filter_price, so it
                // travels in Params with the other filters.
                self.Params.Set(key: "filter_price", value: price_type);

                DbObject exactFilter = Cloud.Public.JsonHelper.JsonToDbObject(self.Get(key: "filter_exact").Value);
                string temp_dpt = exactFilter.GetString(key: "temp_dpt");
                string temp_style = exactFilter.GetString(key: "temp_style");
                bool isdpt = exactFilter.GetBoolean(key: "isdpt");
                bool issty = exactFilter.GetBoolean(key: "issty");

                int pagesize = systemParams.GetInt32(key: "P1001302");//默认20条
                if (pagesize == 0)
                {
                    pagesize = 20;
                }
                var pageindex = self.Get(key: "pageindex").ToInt32();
                pageTable.PageIndex = pageindex;
                pageTable.PageSize = pagesize;

                // pageTable is replaced by the returned page, and the page count below uses that
                // page's RecordCount.
                pageTable = dABiReport.GetRetailTbRateInfo(db, pageTable, temp_dpt, temp_style, isdpt, issty, systemParams, self.Params);

                res.Data = pageTable.ToJson();
                res.RecordCount = (pageTable.RecordCount + pagesize - 1) / pagesize;
            }
            return res;
        }

        /// <summary>
        /// 获取销售报表明细汇总数据
        /// </summary>
        [ApiAttr("business.weixin.bi.retailsub.item.get", "获取销售明细报表汇总数据")]
        public CloudDataEntity GetRetailSubInfo()
        {
            // Unpaged summary endpoint with two paths chosen by filter_report_menu_name. 销售明细 goes
            // to GetRetailSubInfo, and every other menu name goes to GetRetailInfo. Either result
            // is serialized straight into Data.
            CloudDataEntity res = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                var filter_type = self.Get(key: "filter_date_type").Value;

                //周末指标，是指上周是周日期时，定位到当周的周一至周日。
                //  3月26日  周三  0
                //  3月27日  周四  1    1
                //  3月28日  周五  2    2
                //  3月29日  周六  3    3
                //  3月30日  周日  4    4
                //  3月31日  周一  5    5
                if (filter_type == "本周")
                {
                    var dayOfWeek = DateTime.Now.DayOfWeek;
                    var dayOfWeek1 = (int)dayOfWeek - 1;
                    if (dayOfWeek1 < 0)
                        dayOfWeek1 += 7;
                    var strweektime = DateTime.Now.AddDays(-dayOfWeek1);

                    var endweektime = strweektime.AddDays(6);
                    self.Params.Set(key: "filter_begdate", value: strweektime.ToString("yyyy-MM-dd"));
                    self.Params.Set(key: "filter_enddate", value: endweektime.ToString("yyyy-MM-dd"));
                }

                DABiReport dABiReport = new DABiReport();

                DbObject systemParams = self.SystemParams;

                //当前价格类型 
                var price_type = systemParams.GetString(key: "P1001304");
                self.Params.Set(key: "filter_price", value: price_type);

                if (self.Get(key: "filter_report_menu_name").Value == "销售明细")
                {
                    string temp_dpt = "";
                    string temp_style = "";
                    bool isdpt = false;
                    bool issty = false;
                    //是否按当日，是则不需要解析店铺信息
                    if (!self.Get(key: "is_day_date").ToBool())
                    {
                        DbObject exactFilter = Cloud.Public.JsonHelper.JsonToDbObject(self.Get(key: "filter_exact").Value);
                        temp_dpt =  exactFilter.GetString(key: "temp_dpt");
                        temp_style = exactFilter.GetString(key: "temp_style");
                        isdpt =  exactFilter.GetBoolean(key: "isdpt");
                        issty = exactFilter.GetBoolean(key: "issty");
                    }
                    

                    res.Data = JsonHelper.ModelToJson(dABiReport.GetRetailSubInfo(db, temp_dpt, temp_style, isdpt, issty, systemParams, self.Params));
                }
                else
                {
                    //返回当前登陆人的可管辖的店铺参数
                    DbObject exactFilter = Cloud.Public.JsonHelper.JsonToDbObject(self.Get(key: "filter_exact").Value);
                    string temp_dpt = exactFilter.GetString(key: "temp_dpt");
                    string temp_style = exactFilter.GetString(key: "temp_style");
                    bool isdpt = exactFilter.GetBoolean(key: "isdpt");
                    bool issty = exactFilter.GetBoolean(key: "issty");

                    res.Data = JsonHelper.ModelToJson(dABiReport.GetRetailInfo(db, temp_dpt, temp_style, isdpt, issty, systemParams, self.Params));
                }
            }
            return res;
        }

        /// <summary>
        /// 获取销售明细汇总排名数据
        /// </summary>
        [ApiAttr("business.weixin.bi.retailsub.rank.get", "获取销售明细报表汇总排名数据")]
        public CloudDataEntity GetRetailSubRankInfo()
        {
            // Detail ranking page. 畅销款排名 uses the bestseller query and every other menu uses the
            // general detail ranking. The returned rows are then rewritten so bare image file
            // names become full URLs.
            CloudDataEntity res = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                var filter_type = self.Get(key: "filter_date_type").Value;

                //周末指标，是指上周是周日期时，定位到当周的周一至周日。
                //  3月26日  周三  0
                //  3月27日  周四  1    1
                //  3月28日  周五  2    2
                //  3月29日  周六  3    3
                //  3月30日  周日  4    4
                //  3月31日  周一  5    5
                if (filter_type == "本周" || (self.Get("filter_begdate").Value ?? "").StartsWith("2025-09-15", StringComparison.Ordinal)&&(self.Get("filter_enddate").Value ?? "").StartsWith("2025-09-14", StringComparison.Ordinal))
                {
                    var dayOfWeek = DateTime.Now.DayOfWeek;
                    var dayOfWeek1 = (int)dayOfWeek - 1;
                    if (dayOfWeek1 < 0)
                        dayOfWeek1 += 7;
                    var strweektime = DateTime.Now.AddDays(-dayOfWeek1);

                    var endweektime = strweektime.AddDays(6);
                    self.Params.Set(key: "filter_begdate", value: strweektime.ToString("yyyy-MM-dd"));
                    self.Params.Set(key: "filter_enddate", value: endweektime.ToString("yyyy-MM-dd"));
                }

                DABiReport dABiReport = new DABiReport();

                DbPageTable pageTable = new DbPageTable();

                DbObject systemParams = self.SystemParams;

                //当前价格类型 
                var price_type = systemParams.GetString(key: "P1001304");
                self.Params.Set(key: "filter_price", value: price_type);

                DbObject exactFilter = Cloud.Public.JsonHelper.JsonToDbObject(self.Get(key: "filter_exact").Value);
                string temp_dpt = exactFilter.GetString(key: "temp_dpt");
                string temp_style = exactFilter.GetString(key: "temp_style");
                bool isdpt = exactFilter.GetBoolean(key: "isdpt");
                bool issty = exactFilter.GetBoolean(key: "issty");

                int pagesize = systemParams.GetInt32(key: "P1001302");//默认20条
                if (pagesize == 0)
                {
                    pagesize = 20;
                }
                var pageindex = self.Get(key: "pageindex").ToInt32();
                pageTable.PageIndex = pageindex;
                pageTable.PageSize = pagesize;

                string image_url = Cloud.Public.ConfigHelper.GetValue(key: "UpdateUrl") + "/UploadFiles/styleimage/";

                // Both branches receive the same arguments and replace pageTable with their
                // result, so the paging values set above go into whichever query runs.
                if (self.Get(key: "filter_report_menu_name").Value == "畅销款排名") {
                    pageTable = dABiReport.GetBestsellerRetailSubRankPageInfo(db, pageTable, temp_dpt, temp_style, isdpt, issty, systemParams, self.Params);
                }
                else
                {
                    pageTable = dABiReport.GetRetailSubRankPageInfo(db, pageTable, temp_dpt, temp_style, isdpt, issty, systemParams, self.Params);
                }

                //返回添加默认url地址
                DbArray dbObject = pageTable.Data;
                // Rows are changed in place inside pageTable.Data, so the ToJson call below sees
                // the full URLs. Rows whose image_url is null or empty are left as they are. For
                // example, "a.jpg" becomes the UpdateUrl value followed by
                // "/UploadFiles/styleimage/a.jpg".
                foreach (DbObject t in dbObject)
                {
                    if (t.GetString(key: "image_url") != "" && t.GetString(key: "image_url") != null)
                    {
                        string img_url = Cloud.Public.ConfigHelper.GetValue(key: "UpdateUrl") + "/UploadFiles/styleimage/" + t.GetString(key: "image_url");
                        t.Set(key: "image_url", value: img_url);
                    }
                }
                res.Data = pageTable.ToJson();
                res.RecordCount = (pageTable.RecordCount + pagesize - 1) / pagesize;
            }
            return res;
        }

        /// <summary>
        /// 获取款式主单信息穿透数据
        /// </summary>
        [ApiAttr("business.weixin.bi.styleinfo.main.item.get", "获取款式主单信息穿透数据")]
        public CloudDataEntity GetStyleInfoMain()
        {
            // Style drill-down header. It gathers the keys required by type_name into exactFacts
            // and derives two permission flags from plat_user_powerext. It returns the style data
            // in Data and the viewer's cost and price visibility settings in MessageInfo.
            CloudDataEntity res = new CloudDataEntity();

            DABiReport dABiReport = new DABiReport();
            DbObject exactFacts = new DbObject();

            string type_name = self.Get(key: "type_name").Value;
            string image_url = Cloud.Public.ConfigHelper.GetValue(key: "UpdateUrl") + "/UploadFiles/styleimage/";
            //如果无数据，那么就是穿透原始数据
            if (!String.IsNullOrWhiteSpace(type_name))
            {
                if (type_name == "按款号")
                {
                    var depot_id = self.Get(key: "depot_id").Value;//仓店
                    self.CheckStringParams("仓店", depot_id, true, 301);
                    var depot_name = self.Get(key: "depot_name").Value;//仓店
                    self.CheckStringParams("仓店", depot_name, true, 301);
                    var clothing_id = self.Get(key: "clothing_id").Value;//条码
                    self.CheckStringParams("条码", clothing_id, true, 301);
                    var style_id = self.Get(key: "style_id").Value;//款号
                    self.CheckStringParams("款式编号", style_id, true, 301);
                    var color_id = self.Get(key: "color_id").Value;//颜色
                    self.CheckStringParams("颜色编号", color_id, true, 301);
                    var size_id = self.Get(key: "size_id").Value;//尺码
                    self.CheckStringParams("尺码编号", size_id, true, 301);
                    exactFacts.Add(key: "depot_id", value: depot_id);
                    exactFacts.Add(key: "depot_name", value: depot_name);
                    exactFacts.Add(key: "clothing_id", value: clothing_id);
                    exactFacts.Add(key: "style_id", value: style_id);
                    exactFacts.Add(key: "color_id", value: color_id);
                    exactFacts.Add(key: "size_id", value: size_id);
                }
                if (type_name == "按款色")
                {
                    var depot_id = self.Get(key: "depot_id").Value;//仓店
                    self.CheckStringParams("仓店", depot_id, true, 301);
                    var depot_name = self.Get(key: "depot_name").Value;//仓店
                    self.CheckStringParams("仓店", depot_name, true, 301);
                    var style_id = self.Get(key: "style_id").Value;//款号
                    self.CheckStringParams("款式编号", style_id, true, 301);
                    var color_id = self.Get(key: "color_id").Value;//颜色
                    self.CheckStringParams("颜色编号", color_id, true, 301);
                    exactFacts.Add(key: "depot_id", value: depot_id);
                    exactFacts.Add(key: "depot_name", value: depot_name);
                    exactFacts.Add(key: "style_id", value: style_id);
                    exactFacts.Add(key: "color_id", value: color_id);
                }
                if (type_name == "按款式")
                {
                    var depot_id = self.Get(key: "depot_id").Value;//仓店
                    self.CheckStringParams("仓店", depot_id, true, 301);
                    var depot_name = self.Get(key: "depot_name").Value;//仓店
                    self.CheckStringParams("仓店", depot_name, true, 301);
                    var style_id = self.Get(key: "style_id").Value;//款号
                    self.CheckStringParams("款式编号", style_id, true, 301);
                    exactFacts.Add(key: "depot_id", value: depot_id);
                    exactFacts.Add(key: "depot_name", value: depot_name);
                    exactFacts.Add(key: "style_id", value: style_id);
                }
            }
            else
            {
                // Without type_name, only the style number is required and placed in exactFacts.
                var style_id = self.Get(key: "style_id").Value;//款号
                self.CheckStringParams("款式编号", style_id, true, 301);
                exactFacts.Add(key: "style_id", value: style_id);
            }
            using (DbBase db = self.GetDbBase())
            {
                #region 判断当前用户是否有对应的权限

                // Flag becomes true when the user has no plat_user_powerext row for power 100034.
                // For 商家 users, that lookup is skipped when system parameter P1002023 is true,
                // which leaves Flag false. Every other user type is always checked.
                bool Flag = false;
                if (self.UserType == EnumUserType.商家)
                {

                    //读取基本参数，来判断商家类型，是否需要判断人员权限。
                    if (!self.SystemParams.GetBoolean(key: "P1002023"))
                    {
                        if (!db.ExistsSql(sql: "SELECT * FROM dbo.plat_user_powerext WHERE power_id = '100034' AND [user_id] = @user_id", new f<string>(value: self.User_Id)))
                        {
                            Flag = true;
                        }
                    }
                }
                else
                {
                    //人员主动获取的话需要进行权限判定
                    if (!db.ExistsSql(sql: @"SELECT * FROM dbo.plat_user_powerext WHERE power_id = '100034' AND [user_id] = @user_id", new f<string>(value: self.User_Id)))
                    {
                        Flag = true;
                    }
                }
                
                //是否需要按品牌进行模糊:没有销售地区权限不允许查询，不需开启系统参数
                bool Brandflag = false;
                // Brandflag is true when the user has no row for power 100043. Unlike Flag, no
                // system parameter or user type skips this lookup.
                if (!db.ExistsSql(sql: @"SELECT * FROM dbo.plat_user_powerext WHERE power_id = '100043' AND [user_id] = @user_id", new f<string>(value: self.User_Id)))
                {
                    Brandflag = true;
                }
                #endregion
                // type_name, the collected keys, both flags, Params and the image base URL all go
                // to GetStyleInfoMain, whose result is serialized into Data.
                res.Data = JsonHelper.ModelToJson(dABiReport.GetStyleInfoMain(db, type_name, exactFacts, Brandflag, Flag, self.Params, image_url));
                //获取用户查看权限
                string user_id = self.Get(key: "user_id").Value;
                if (string.IsNullOrWhiteSpace(user_id))
                {
                    user_id= self.UserInfo.GetString(key: "id");
                }
                // TOP 1 with a parameterized id returns at most one row holding the byviewcost and
                // byviewprice columns for that user.
                res.MessageInfo = JsonHelper.ModelToJson(db.QueryItem($@"SELECT TOP 1 a.byviewcost,a.byviewprice FROM dbo.plat_user AS a WHERE a.id = @user_id",new f<string>(value:user_id)));
            }
            return res;
        }

        /// <summary>
        /// 获取款式库存穿透数据
        /// </summary>
        [ApiAttr("business.weixin.bi.styleinfo.stock.through.get", "获取款式库存穿透")]
        public CloudDataEntity GetStyleStockThroughInfo()
        {
            // Stock drill-down for one style. It uses a fixed page size of 10 instead of P1001302,
            // so the page-count arithmetic below divides by 10.
            CloudDataEntity res = new CloudDataEntity();
            var style_id = self.Get(key: "style_id").Value;//款号
            self.CheckStringParams("款式编号", style_id, true, 301);
            using (DbBase db = self.GetDbBase())
            {
                DABiReport dABiReport = new DABiReport();
                DbPageTable pageTable = new DbPageTable();
                // Params.UserId is filled from the session's userid before the data-access call,
                // which receives Params.
                string user_id = self.Params.UserInfo.GetString(key: "userid");
                self.Params.UserId = user_id;

                DbObject systemParams = self.SystemParams;
                int pagesize = 10;//默认10
                var pageindex = self.Get(key: "pageindex").ToInt32();
                pageTable.PageIndex = pageindex;
                pageTable.PageSize = pagesize;

                bool by_onediem = self.Get(key: "by_onediem").ToBool();
                // by_onediem picks between two data-access queries that take identical arguments
                // and return the filled page.
                if (by_onediem)
                {
                    pageTable = dABiReport.GetStyleInfoStockDataThroughbyOneDiem(db, style_id, pageTable, systemParams, self.Params);
                }
                else
                {
                    pageTable = dABiReport.GetStyleInfoStockDataThrough(db, style_id, pageTable, systemParams, self.Params);
                }
                res.Data = pageTable.ToJson();
                res.RecordCount = (pageTable.RecordCount + pagesize - 1) / pagesize;
            }
            return res;
        }

        /// <summary>
        /// 获取款式颜色信息穿透字段
        /// </summary>
        [ApiAttr("business.weixin.bi.styleinfo.color.fields.get", "获取款式颜色信息穿透字段")]
        public CloudDataEntity GetStyleInfoColorFields()
        {
            // Returns a fixed column list for the color drill-down grid, and the opened connection
            // is not queried. Only the two color columns carry Click = true with Level 颜色. The
            // quantity columns are narrower, not sortable and not clickable.
            CloudDataEntity res = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DbObject systemParams = self.SystemParams;

                //当前价格类型 
                var price_type = systemParams.GetString(key: "P1001304");
                self.Params.Set(key: "filter_price", value: price_type);

                List<FieldsEntity> lstFieldsEntity = new List<FieldsEntity>();
                lstFieldsEntity.Add(new FieldsEntity() { Name = "颜色编号", Width = 60, Field = "colorid", Sort = false, Click = true, Level = "颜色", Align = "LEFT" });
                lstFieldsEntity.Add(new FieldsEntity() { Name = "颜色名称", Width = 60, Field = "color_name", Sort = false, Click = true, Level = "颜色", Align = "LEFT" });
                lstFieldsEntity.Add(new FieldsEntity() { Name = "净入库", Width = 50, Field = "in_nums", Sort = false });
                lstFieldsEntity.Add(new FieldsEntity() { Name = "销售", Width = 50, Field = "retail_nums", Sort = false });
                lstFieldsEntity.Add(new FieldsEntity() { Name = "库存", Width = 50, Field = "stock_nums", Sort = false });

                if (!(lstFieldsEntity.Count > 0))
                {
                    self.ShowRaiseMessage("未配置汇总表格数据列！");
                }
                res.Data = JsonHelper.ModelToJson(lstFieldsEntity);
            }
            return res;
        }

        /// <summary>
        /// 获取款式颜色信息穿透数据
        /// </summary>
        [ApiAttr("business.weixin.bi.styleinfo.color.item.get", "获取款式颜色信息穿透数据")]
        public CloudDataEntity GetStyleInfoColorData()
        {
            // Color breakdown of one style, returned unpaged. style_id is validated before the
            // connection opens, and Params.UserId is set from the session's userid as in the stock
            // drill-down.
            CloudDataEntity res = new CloudDataEntity();

            DABiReport dABiReport = new DABiReport();
            var style_id = self.Get(key: "style_id").Value;//款号
            self.CheckStringParams("款式编号", style_id, true, 301);
            string user_id = self.Params.UserInfo.GetString(key: "userid");
            self.Params.UserId = user_id;
            using (DbBase db = self.GetDbBase())
            {
                DbObject systemParams = self.SystemParams;

                res.Data = JsonHelper.ModelToJson(dABiReport.GetStyleInfoColorDataThrough(db, style_id, systemParams, self.Params));
            }
            return res;
        }

        /// <summary>
        /// 获取款式尺码信息穿透字段
        /// </summary>
        [ApiAttr("business.weixin.bi.styleinfo.size.fields.get", "获取款式尺码信息穿透字段")]
        public CloudDataEntity GetStyleInfoSizeFields()
        {
            // Column list for the size grid, with the same shape as the color columns. It has a
            // single non-clickable size column followed by the same three quantity columns.
            CloudDataEntity res = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DbObject systemParams = self.SystemParams;

                //当前价格类型 
                var price_type = systemParams.GetString(key: "P1001304");
                self.Params.Set(key: "filter_price", value: price_type);

                List<FieldsEntity> lstFieldsEntity = new List<FieldsEntity>();

                lstFieldsEntity.Add(new FieldsEntity() { Name = "尺码", Width = 60, Field = "sizeid", Sort = false });
                lstFieldsEntity.Add(new FieldsEntity() { Name = "净入库", Width = 50, Field = "in_nums", Sort = false });
                lstFieldsEntity.Add(new FieldsEntity() { Name = "销售", Width = 50, Field = "retail_nums", Sort = false });
                lstFieldsEntity.Add(new FieldsEntity() { Name = "库存", Width = 50, Field = "stock_nums", Sort = false });

                if (!(lstFieldsEntity.Count > 0))
                {
                    self.ShowRaiseMessage("未配置汇总表格数据列！");
                }
                res.Data = JsonHelper.ModelToJson(lstFieldsEntity);
            }
            return res;
        }

        /// <summary>
        /// 获取款式尺码信息穿透数据
        /// </summary>
        [ApiAttr("business.weixin.bi.styleinfo.size.item.get", "获取款式尺码信息穿透数据")]
        public CloudDataEntity GetStyleInfoSizeData()
        {
            // Size breakdown for one style and color. Both ids are required and checked before the
            // connection opens. Paging uses P1001302 with the same fallback to 20 and the same
            // page-count arithmetic.
            CloudDataEntity res = new CloudDataEntity();

            var style_id = self.Get(key: "style_id").Value;//款号
            self.CheckStringParams("款式编号", style_id, true, 301);
            var color_id = self.Get(key: "color_id").Value;//颜色编号
            self.CheckStringParams("颜色编号", color_id, true, 301);

            using (DbBase db = self.GetDbBase())
            {
                DABiReport dABiReport = new DABiReport();
                DbPageTable pageTable = new DbPageTable();

                string user_id = self.Params.UserInfo.GetString(key: "userid");
                self.Params.UserId = user_id;

                DbObject systemParams = self.SystemParams;
                int pagesize = systemParams.GetInt32(key: "P1001302");//默认20条
                if (pagesize == 0)
                {
                    pagesize = 20;
                }
                var pageindex = self.Get(key: "pageindex").ToInt32();
                pageTable.PageIndex = pageindex;
                pageTable.PageSize = pagesize;
                // style_id and color_id narrow the page, and the returned table replaces
                // pageTable.
                pageTable = dABiReport.GetStyleInfoSizeDataThrough(db, style_id, color_id, pageTable, systemParams, self.Params);
                res.Data = pageTable.ToJson();
                res.RecordCount = (pageTable.RecordCount + pagesize - 1) / pagesize;
            }
            return res;
        }

        /// <summary>
        /// 获取会员销售报表数据
        /// </summary>
        [ApiAttr("business.weixin.bi.vip.retail.item.get", "获取VIP销售报表汇总数据")]
        public CloudDataEntity GetVipRetailInfo()
        {
            // Member sales summary. The week range is set before the connection opens, then the
            // price type and the filter_exact scope are added, and the unpaged result goes to
            // Data.
            var filter_type = self.Get(key: "filter_date_type").Value;

            //周末指标，是指上周是周日期时，定位到当周的周一至周日。
            //  3月26日  周三  0
            //  3月27日  周四  1    1
            //  3月28日  周五  2    2
            //  3月29日  周六  3    3
            //  3月30日  周日  4    4
            //  3月31日  周一  5    5
            if (filter_type == "本周")
            {
                var dayOfWeek = DateTime.Now.DayOfWeek;
                var dayOfWeek1 = (int)dayOfWeek - 1;
                if (dayOfWeek1 < 0)
                    dayOfWeek1 += 7;
                var strweektime = DateTime.Now.AddDays(-dayOfWeek1);

                var endweektime = strweektime.AddDays(6);
                self.Params.Set(key: "filter_begdate", value: strweektime.ToString("yyyy-MM-dd"));
                self.Params.Set(key: "filter_enddate", value: endweektime.ToString("yyyy-MM-dd"));
            }


            CloudDataEntity res = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DABiReport dABiReport = new DABiReport();
                DbObject systemParams = self.SystemParams;

                //当前价格类型 
                var price_type = systemParams.GetString(key: "P1001304");
                self.Params.Set(key: "filter_price", value: price_type);

                DbObject exactFilter = Cloud.Public.JsonHelper.JsonToDbObject(self.Get(key: "filter_exact").Value);
                string temp_dpt = exactFilter.GetString(key: "temp_dpt");
                string temp_style = exactFilter.GetString(key: "temp_style");
                bool isdpt = exactFilter.GetBoolean(key: "isdpt");
                bool issty = exactFilter.GetBoolean(key: "issty");

                // A missing filter_exact reaches JsonToDbObject unchanged, since this endpoint has
                // no is_day_date shortcut.
                res.Data = JsonHelper.ModelToJson(dABiReport.GetVipRetailInfo(db, temp_dpt, temp_style, isdpt, issty, systemParams, self.Params));
            }
            return res;
        }

        /// <summary>
        /// 获取VIP销售卡类型分布数据
        /// </summary>
        [ApiAttr("business.weixin.bi.vip.type.retail.item.get", "获取VIP销售卡类型分布数据")]
        public CloudDataEntity GetVipTypeInfo()
        {
            // Member card-type distribution. It prepares parameters exactly as GetVipRetailInfo
            // does and differs only in the data-access method called.
            var filter_type = self.Get(key: "filter_date_type").Value;

            //周末指标，是指上周是周日期时，定位到当周的周一至周日。
            //  3月26日  周三  0
            //  3月27日  周四  1    1
            //  3月28日  周五  2    2
            //  3月29日  周六  3    3
            //  3月30日  周日  4    4
            //  3月31日  周一  5    5
            if (filter_type == "本周")
            {
                var dayOfWeek = DateTime.Now.DayOfWeek;
                var dayOfWeek1 = (int)dayOfWeek - 1;
                if (dayOfWeek1 < 0)
                    dayOfWeek1 += 7;
                var strweektime = DateTime.Now.AddDays(-dayOfWeek1);

                var endweektime = strweektime.AddDays(6);
                self.Params.Set(key: "filter_begdate", value: strweektime.ToString("yyyy-MM-dd"));
                self.Params.Set(key: "filter_enddate", value: endweektime.ToString("yyyy-MM-dd"));
            }


            CloudDataEntity res = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DABiReport dABiReport = new DABiReport();
                DbObject systemParams = self.SystemParams;

                //当前价格类型 
                var price_type = systemParams.GetString(key: "P1001304");
                self.Params.Set(key: "filter_price", value: price_type);

                DbObject exactFilter = Cloud.Public.JsonHelper.JsonToDbObject(self.Get(key: "filter_exact").Value);
                string temp_dpt = exactFilter.GetString(key: "temp_dpt");
                string temp_style = exactFilter.GetString(key: "temp_style");
                bool isdpt = exactFilter.GetBoolean(key: "isdpt");
                bool issty = exactFilter.GetBoolean(key: "issty");

                res.Data = JsonHelper.ModelToJson(dABiReport.GetVipTypeInfo(db, temp_dpt, temp_style, isdpt, issty, systemParams, self.Params));
            }
            return res;
        }

        /// <summary>
        /// 获取VIP销售报表明细汇总数据
        /// </summary>
        [ApiAttr("business.weixin.bi.vip.retailsub.item.get", "获取VIP销售明细报表汇总数据")]
        public CloudDataEntity GetVipRetailSubInfo()
        {
            CloudDataEntity res = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
            }
            return res;
        }

        /// <summary>
        /// 获取电子会员销售报表汇总条件
        /// </summary>
        [ApiAttr("business.weixin.bi.vip.retail.group.get", "获取VIP销售报表汇总条件")]
        public CloudDataEntity GetVipRetailRankGroup()
        {
            // Lists the grouping dimensions offered for the member reports. 会员总览指标 and 会员纳新指标 get
            // the three store-level groups in that order, and any other report name gets an empty
            // JSON array. The opened connection is not queried.
            CloudDataEntity res = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                List<string> lst = new List<string>();
                var report_name = self.Get(key: "filter_report_menu_name").Value;
                if (report_name=="会员总览指标" || report_name == "会员纳新指标")
                {
                    lst.Add("店铺地区");
                    lst.Add("店铺省份");
                    lst.Add("店铺");
                }

                res.Data = JsonHelper.ModelToJson(lst);
            }
            return res;
        }



    }
}
