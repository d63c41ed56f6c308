/*
 * Exposes three API entry points that feed the mobile retail summary report. The two data methods
 * follow the same steps. When the filter date type asks for the current week, they overwrite the
 * begin and end date filters in self.Params with that week. They then parse the filter_exact JSON
 * into department and style settings and pass both, together with the mutated Params, to the
 * DABiReport query. GetRetailInfo also adds the P1001304 system setting to Params and wraps the
 * query result with a field descriptor list. The Params changes must happen before the query,
 * because the data layer reads its filters from that shared object. GetRetailRankGroup only
 * returns fixed grouping option lists chosen by report menu name.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;

using Cloud.Public;
using Cloud.Public.Entity;


namespace BRARINO.WeiXin.BusinessLogic
{
    public partial class BLBiReport : BaseBusiness
    {
        /// <summary>
        /// 获取销售报表汇总数据
        /// </summary>
        /// <returns>销售报表汇总数据</returns>
        [ApiAttr("business.weixin.bi.retail.item.get", "获取销售报表汇总数据")]
        public CloudDataEntity GetRetailInfo()
        {
            #region 对于日期类型处理
            // Only the exact value "本周" triggers this; for any other value the caller-supplied
            // filter_begdate and filter_enddate stay as they are.
            if (self.Get("filter_date_type").Value == "本周")
            {
                DateTime NowTime = DateTime.Now;
                // DayOfWeek counts Sunday as 0, so subtracting 1 gives the days since Monday. For
                // example, Wednesday (3) gives 2, so Monday is two days back.
                int week = (int)NowTime.DayOfWeek - 1;//今天为星期几,算出是距离本周一是几天
                if (week < 0)//为负表今天是星期天
                    week += 7;

                DateTime beforeweek = NowTime.AddDays(-week);//本周周一的时间
                DateTime endweek = beforeweek.AddDays(6);//本周周日的时间

                // The time of day carried by NowTime is dropped here because only the yyyy-MM-dd
                // part is written. The range covers whole days from Monday to Sunday, including
                // future days of the current week.
                self.Params.Set("filter_begdate", beforeweek.ToString("yyyy-MM-dd"));
                self.Params.Set("filter_enddate", endweek.ToString("yyyy-MM-dd"));
            }
            #endregion

            CloudDataEntity _result = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                DataAccess.DABiReport _daBiReport = new DataAccess.DABiReport();

                DbObject sysObj = self.SystemParams;

                string curr_price = sysObj.GetString("P1001304");
                // The system setting is copied into Params so the data access call can read it
                // from the same parameter object as the other filters.
                self.Params.Set("filter_price", curr_price);

                #region 精确控制条件处理
                DbObject tempParamObj = JsonHelper.JsonToDbObject(self.Get("filter_exact").Value);
                string temp_dpt = tempParamObj.GetString("temp_dpt");
                string temp_style = tempParamObj.GetString("temp_style");
                // These four values are passed to the query as separate arguments, not through
                // Params.
                bool isdpt = tempParamObj.GetBoolean("isdpt");
                bool issty = tempParamObj.GetBoolean("issty");
                #endregion

                #region 报表项设置
                // Each entry pairs a display label (Name) with the key of a value in the returned
                // Data (Value). Every entry except the three count entries sets ToFix. The last
                // three also carry Check_Cost true and Check_Price false. The array order is the
                // order in which the entries are serialized.
                DbArray fs = new DbArray();
                fs.Add(new DbObject(new Dictionary<string, object>() { { "Name", "销售笔数" }, { "Value", "re_count" } }));
                fs.Add(new DbObject(new Dictionary<string, object>() { { "Name", "平均折扣" }, { "Value", "re_avg_dis" }, { "ToFix", true } }));
                fs.Add(new DbObject(new Dictionary<string, object>() { { "Name", "件单价" }, { "Value", "re_unit_price" }, { "ToFix", true } }));
                fs.Add(new DbObject(new Dictionary<string, object>() { { "Name", "客单价" }, { "Value", "re_guest_price" }, { "ToFix", true } }));
                fs.Add(new DbObject(new Dictionary<string, object>() { { "Name", "连带率" }, { "Value", "re_relat_rate" }, { "ToFix", true } }));
                fs.Add(new DbObject(new Dictionary<string, object>() { { "Name", "会销比" }, { "Value", "re_vip_rate" }, { "ToFix", true } }));
                fs.Add(new DbObject(new Dictionary<string, object>() { { "Name", "人效" }, { "Value", "re_people_rate" }, { "ToFix", true } }));
                fs.Add(new DbObject(new Dictionary<string, object>() { { "Name", "坪效" }, { "Value", "re_level_rate" }, { "ToFix", true } }));
                fs.Add(new DbObject(new Dictionary<string, object>() { { "Name", "会员人数" }, { "Value", "vip_count" } }));
                fs.Add(new DbObject(new Dictionary<string, object>() { { "Name", "复购人数" }, { "Value", "backbuy_cnt" } }));
                fs.Add(new DbObject(new Dictionary<string, object>() { { "Name", "复购金额" }, { "Value", "backbuy_sums" }, { "ToFix", true } }));
                fs.Add(new DbObject(new Dictionary<string, object>() { { "Name", "复购率" }, { "Value", "backbuy_rate" }, { "ToFix", true } }));
                fs.Add(new DbObject(new Dictionary<string, object>() { { "Name", "复购金额比" }, { "Value", "backbuy_sums_rate" }, { "ToFix", true } }));
                fs.Add(new DbObject(new Dictionary<string, object>() { { "Name", "充值金额" }, { "Value", "balance" }, { "ToFix", true } }));
                fs.Add(new DbObject(new Dictionary<string, object>() { { "Name", "赠送金额" }, { "Value", "waysums" }, { "ToFix", true } }));
                fs.Add(new DbObject(new Dictionary<string, object>() { { "Name", "毛利率" }, { "Value", "gross_rate" }, { "ToFix", true }, { "Check_Cost", true }, { "Check_Price", false } }));
                fs.Add(new DbObject(new Dictionary<string, object>() { { "Name", "毛利润" }, { "Value", "gross_sums" }, { "ToFix", true }, { "Check_Cost", true }, { "Check_Price", false } }));
                fs.Add(new DbObject(new Dictionary<string, object>() { { "Name", "实际成本金额" }, { "Value", "jcsums" }, { "ToFix", true }, { "Check_Cost", true }, { "Check_Price", false } }));
                #endregion

                DbObject retObj = new DbObject();
                // This call, unlike the payment-method query, also receives the system parameter
                // object.
                retObj.Add("Data", _daBiReport.GetRetailInfo(dbBase, temp_dpt, temp_style, isdpt, issty, sysObj, self.Params));
                retObj.Add("Fields", fs);

                // The response is a single JSON object holding both the query result under Data
                // and the descriptor list under Fields.
                _result.Data = JsonHelper.ModelToJson<DbObject>(retObj);
            }

            return _result;
        }

        /// <summary>
        /// 获取销售报表收款方式汇总数据
        /// </summary>
        /// <returns>销售报表汇总数据</returns>
        [ApiAttr("business.weixin.bi.retail.skfs.get", "获取销售报表收款方式汇总数据")]
        public CloudDataEntity GetRetailSkfsInfo()
        {
            CloudDataEntity _result = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                #region 对于日期类型处理
                // The same current-week rewrite as in GetRetailInfo. It runs here after the
                // connection is obtained, but it still happens before the query reads Params.
                if (self.Get("filter_date_type").Value == "本周")
                {
                    DateTime NowTime = DateTime.Now;
                    int week = (int)NowTime.DayOfWeek - 1;//今天为星期几,算出是距离本周一是几天
                    if (week < 0)//为负表今天是星期天
                        week += 7;

                    DateTime beforeweek = NowTime.AddDays(-week);//本周周一的时间
                    DateTime endweek = beforeweek.AddDays(6);//本周周日的时间

                    self.Params.Set("filter_begdate", beforeweek.ToString("yyyy-MM-dd"));
                    self.Params.Set("filter_enddate", endweek.ToString("yyyy-MM-dd"));
                }
                #endregion
                DataAccess.DABiReport _daBiReport = new DataAccess.DABiReport();

                #region 精确控制条件处理
                DbObject tempParamObj = JsonHelper.JsonToDbObject(self.Get("filter_exact").Value);
                string temp_dpt = tempParamObj.GetString("temp_dpt");
                string temp_style = tempParamObj.GetString("temp_style");
                bool isdpt = tempParamObj.GetBoolean("isdpt");
                bool issty = tempParamObj.GetBoolean("issty");
                #endregion

                // No filter_price is set on this path, and no field descriptors are added; the
                // query result array is serialized directly.
                _result.Data = JsonHelper.ModelToJson<DbArray>(_daBiReport.GetRetailSkfsInfo(dbBase, temp_dpt, temp_style, isdpt, issty, self.Params));
            }

            return _result;
        }

        /// <summary>
        /// 获取销售报表汇总条件
        /// </summary>
        /// <returns>销售报表汇总条件</returns>
        [ApiAttr("business.weixin.bi.retail.group.get", "获取销售报表汇总条件")]
        public CloudDataEntity GetRetailRankGroup()
        {
            CloudDataEntity _result = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                List<string> group_list = new List<string>();

                string report_name = self.Get("filter_report_menu_name").Value;

                #region 销售排名
                // The menu name is matched exactly against two names. Any other value falls
                // through to the general list below.
                if (report_name == "销售排名")
                {
                    group_list.Add("店铺地区");
                    group_list.Add("店铺省份");
                    group_list.Add("店铺");
                }
                #endregion
                #region 售罄率
                else if (report_name == "售罄率")
                {
                    group_list.Add("店铺地区");
                    group_list.Add("督导分区");
                    group_list.Add("店铺");
                }
                #endregion
                #region 其他
                else
                {
                    group_list.Add("店铺");
                    group_list.Add("店铺类别");
                    group_list.Add("款号");
                    group_list.Add("款色");
                    group_list.Add("款式");
                    group_list.Add("款式年份");
                    group_list.Add("款式季节");
                    group_list.Add("款式种类");
                    group_list.Add("款式大类");
                    group_list.Add("款式小类");
                    group_list.Add("营业员-按单");
                    group_list.Add("营业员-按明细");
                    group_list.Add("制单人");
                    group_list.Add("店铺+款号");
                    group_list.Add("店铺+款色");
                    group_list.Add("店铺+款式");
                    group_list.Add("VIP会员");
                }
                #endregion

                // The options are serialized as a JSON string array in the order they were added.
                _result.Data = JsonHelper.ModelToJson<List<string>>(group_list);
            }

            return _result;
        }
    }
}
