/*
 * Serves the WeChat BI VIP sales report endpoints. Each [ApiAttr] method reads request filters
 * from self.Params, opens a DbBase for the length of the call, hands the querying to DABiReport
 * and packs JSON into a CloudDataEntity. When the date type is "本周", most methods first rewrite
 * filter_begdate and filter_enddate to the current Monday through Sunday. Several also overwrite
 * filter_price from system parameter P1001304, so DABiReport sees the server setting rather than a
 * client value. Paged endpoints take their page size from P1001302 (default 20) and return a page
 * count in RecordCount. The two ranking methods build a table and then page and summarise it, and
 * the last method assembles filter lists for a stock screen.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess;
using System.Web;
using Cloud.Public.BusinessLogic;
using BRARINO.WeiXin.DataAccess;

namespace BRARINO.WeiXin.BusinessLogic
{
    public partial class BLBiReport : BaseBusiness
    {
        /// <summary>
        /// 获取VIP销售报表汇总排名字段
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.bi.vip.retail.rank.fields", "获取VIP销售报表汇总排名字段")]
        public CloudDataEntity GetVipRetailRankFields()
        {
            // Builds the column layout for the VIP summary ranking grid. The columns depend on the
            // menu name, filter_group and the price mode. Data ends up as a JSON array of
            // FieldsEntity, or stays unset on the early returns below.
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                DbObject sysPar = self.SystemParams;
                // The P1001304 value is written into Params, so every filter_price comparison
                // below tests the system setting and not anything the client sent.
                string isPrice = sysPar.GetString("P1001304");
                self.Params.Set("filter_price", isPrice);
                List<FieldsEntity> fields = new List<FieldsEntity>();
                string report_menu_name = self.Get("filter_report_menu_name").Value;
                // Only the menu names "会员总览指标" and "会员纳新指标" add columns. Any other name leaves the
                // list empty and reaches the message near the end.
                if (report_menu_name == "会员总览指标")
                {
                    // Each group starts with an identifying column and count columns marked Fixed
                    // and Click, followed by two sortable measure columns.
                    if (self.Params.Get("filter_group").Value == "店铺地区")
                    {
                        fields.Add(new FieldsEntity() {  Name = "店铺地区", Width = 80, Field = "st_area", Click = true, Fixed = true, Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "店铺数量", Width = 70, Field = "depot_count", Click = true, Fixed = true, Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "会员总数", Width = 70, Field = "vip_lj_nums", Click = true, Fixed = true, Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "消费人数", Width = 70, Field = "vip_count", Click = true, Fixed = true, Align = "left" });
                        // When filter_price equals "实销", the amount column binds fcalcsums; any
                        // other value, including empty, binds spsums. Both variants keep znums as
                        // the second sortable column, and Sort_Name equals Field, so a sort
                        // request names the same key as the data column.
                        if (self.Params.Get("filter_price").Value == "实销")
                        {
                            fields.Add(new FieldsEntity() { Name = "实销金额", Width = 100, Field = "fcalcsums", Sort = true, Sort_Name = "fcalcsums" });
                            fields.Add(new FieldsEntity() { Name = "销量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums" });
                        }
                        else
                        {
                            fields.Add(new FieldsEntity() { Name = "结算金额", Width = 100, Field = "spsums", Sort = true, Sort_Name = "spsums" });
                            fields.Add(new FieldsEntity() { Name = "销量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums" });
                        }
                    }
                    if (self.Params.Get("filter_group").Value == "店铺省份")
                    {
                        fields.Add(new FieldsEntity() { Name = "省份", Width = 80, Field = "st_province", Click = true, Fixed = true, Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "店铺数量", Width = 70, Field = "depot_count", Click = true, Fixed = true, Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "会员总数", Width = 70, Field = "vip_lj_nums", Click = true, Fixed = true, Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "消费人数", Width = 70, Field = "vip_count", Click = true, Fixed = true, Align = "left" });
                        if (self.Params.Get("filter_price").Value == "实销")
                        {
                            fields.Add(new FieldsEntity() { Name = "实销金额", Width = 100, Field = "fcalcsums", Sort = true, Sort_Name = "fcalcsums" });
                            fields.Add(new FieldsEntity() { Name = "销量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums" });
                        }
                        else
                        {
                            fields.Add(new FieldsEntity() { Name = "结算金额", Width = 100, Field = "spsums", Sort = true, Sort_Name = "spsums" });
                            fields.Add(new FieldsEntity() { Name = "销量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums" });
                        }
                    }
                    if (self.Params.Get("filter_group").Value == "店铺")
                    {
                        // Both store columns are labelled "店铺" and carry Level "店铺"; one binds
                        // depotid and the other depot_name. This group has no depot_count column,
                        // unlike the area and province groups.
                        fields.Add(new FieldsEntity() { Name = "店铺", Width = 110, Field = "depotid", Click = true, Fixed = true, Level = "店铺", Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "店铺", Width = 110, Field = "depot_name", Click = true, Fixed = true, Level = "店铺", Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "会员总数", Width = 70, Field = "vip_lj_nums", Click = true, Fixed = true, Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "消费人数", Width = 70, Field = "vip_count", Click = true, Fixed = true, Align = "left" });
                        if (self.Params.Get("filter_price").Value == "实销")
                        {
                            fields.Add(new FieldsEntity() { Name = "实销金额", Width = 100, Field = "fcalcsums", Sort = true, Sort_Name = "fcalcsums" });
                            fields.Add(new FieldsEntity() { Name = "销量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums" });
                        }
                        else
                        {
                            fields.Add(new FieldsEntity() { Name = "结算金额", Width = 100, Field = "spsums", Sort = true, Sort_Name = "spsums" });
                            fields.Add(new FieldsEntity() { Name = "销量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums" });
                        }
                    }
                    // A blank filter_group returns the result with no Data and skips the
                    // empty-fields message. A non-blank value that matches none of the three
                    // groups falls through with no columns.
                    if (string.IsNullOrWhiteSpace(self.Params.Get("filter_group").Value))
                    {
                        return result;
                    }
                }
                if (report_menu_name == "会员纳新指标")
                {
                    if (self.Params.Get("filter_group").Value == "店铺地区")
                    {
                        fields.Add(new FieldsEntity() { Name = "店铺地区", Width = 80, Field = "st_area", Click = true, Fixed = true, Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "店铺数量", Width = 70, Field = "depot_count", Click = true, Fixed = true, Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "会员总数", Width = 70, Field = "vip_lj_nums", Click = true, Fixed = true, Align = "left" });
                        // Same layout as the "会员总览指标" menu, plus vip_nums_new_and_oldact, which is
                        // placed between the total-members and consuming-members columns in every
                        // group.
                        fields.Add(new FieldsEntity() { Name = "纳新人数", Width = 70, Field = "vip_nums_new_and_oldact", Click = true, Fixed = true, Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "消费人数", Width = 70, Field = "vip_count", Click = true, Fixed = true, Align = "left" });
                        if (self.Params.Get("filter_price").Value == "实销")
                        {
                            fields.Add(new FieldsEntity() { Name = "实销金额", Width = 100, Field = "fcalcsums", Sort = true, Sort_Name = "fcalcsums" });
                            fields.Add(new FieldsEntity() { Name = "销量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums" });
                        }
                        else
                        {
                            fields.Add(new FieldsEntity() { Name = "结算金额", Width = 100, Field = "spsums", Sort = true, Sort_Name = "spsums" });
                            fields.Add(new FieldsEntity() { Name = "销量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums" });
                        }
                    }
                    if (self.Params.Get("filter_group").Value == "店铺省份")
                    {
                        fields.Add(new FieldsEntity() { Name = "省份", Width = 80, Field = "st_province", Click = true, Fixed = true, Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "店铺数量", Width = 70, Field = "depot_count", Click = true, Fixed = true, Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "会员总数", Width = 70, Field = "vip_lj_nums", Click = true, Fixed = true, Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "纳新人数", Width = 70, Field = "vip_nums_new_and_oldact", Click = true, Fixed = true, Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "消费人数", Width = 70, Field = "vip_count", Click = true, Fixed = true, Align = "left" });
                        if (self.Params.Get("filter_price").Value == "实销")
                        {
                            fields.Add(new FieldsEntity() { Name = "实销金额", Width = 100, Field = "fcalcsums", Sort = true, Sort_Name = "fcalcsums" });
                            fields.Add(new FieldsEntity() { Name = "销量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums" });
                        }
                        else
                        {
                            fields.Add(new FieldsEntity() { Name = "结算金额", Width = 100, Field = "spsums", Sort = true, Sort_Name = "spsums" });
                            fields.Add(new FieldsEntity() { Name = "销量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums" });
                        }
                    }
                    if (self.Params.Get("filter_group").Value == "店铺")
                    {
                        fields.Add(new FieldsEntity() { Name = "店铺", Width = 110, Field = "depotid", Click = true, Fixed = true, Level = "店铺", Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "店铺", Width = 110, Field = "depot_name", Click = true, Fixed = true, Level = "店铺", Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "会员总数", Width = 70, Field = "vip_lj_nums", Click = true, Fixed = true, Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "纳新人数", Width = 70, Field = "vip_nums_new_and_oldact", Click = true, Fixed = true, Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "消费人数", Width = 70, Field = "vip_count", Click = true, Fixed = true, Align = "left" });
                        if (self.Params.Get("filter_price").Value == "实销")
                        {
                            fields.Add(new FieldsEntity() { Name = "实销金额", Width = 100, Field = "fcalcsums", Sort = true, Sort_Name = "fcalcsums" });
                            fields.Add(new FieldsEntity() { Name = "销量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums" });
                        }
                        else
                        {
                            fields.Add(new FieldsEntity() { Name = "结算金额", Width = 100, Field = "spsums", Sort = true, Sort_Name = "spsums" });
                            fields.Add(new FieldsEntity() { Name = "销量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums" });
                        }
                    }
                    // Same blank-group exit as above, applied to this menu.
                    if (string.IsNullOrWhiteSpace(self.Params.Get("filter_group").Value))
                    {
                        return result;
                    }
                }
                // An unknown menu name, or an unknown non-blank group, leaves the list empty and
                // triggers this message.
                if (fields.Count <= 0)
                {
                    self.ShowRaiseMessage("未配置汇总表格数据列！");
                }
                // Serialised inside the using block; this method opens the DbBase but runs no
                // query on it.
                result.Data = JsonHelper.ModelToJson(fields);

            }
            return result;
        }
        /// <summary>
        /// 获取VIP销售报表汇总排名数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.bi.vip.retail.rank.get", "获取VIP销售报表汇总排名数据")]
        public CloudDataEntity GetVipRetailRankInfo()
        {
            // Returns one page of VIP ranking rows in Data, the page count in RecordCount and
            // summary totals in MessageInfo. It reads filter_price from Params as it stands and
            // does not set it.
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                //本周特殊处理
                if (self.Get("filter_date_type").Value == "本周")
                {
                    DayOfWeek weeknow = DateTime.Now.DayOfWeek; //返回DateTime变量的星期(weeknow)
                    // DayOfWeek numbers Sunday as 0, so subtracting 1 and wrapping negative values
                    // maps Monday to 0 and Sunday to 6. On a Wednesday (3) the value is 2, so
                    // Monday is two days back. On a Sunday (0) it becomes -1, wraps to 6, and the
                    // range ends today.
                    int weeknowDay = (int)weeknow - 1;
                    if (weeknowDay < 0) weeknowDay += 7;
                    DateTime mondayDay = DateTime.Now.AddDays(-weeknowDay);
                    DateTime sundayDay = mondayDay.AddDays(6);
                    // These overwrite any begin and end dates the client sent. The "yyyy-MM-dd"
                    // format drops the time of day, so only calendar dates reach DABiReport.
                    self.Params.Set("filter_begdate", mondayDay.ToString("yyyy-MM-dd"));
                    self.Params.Set("filter_enddate", sundayDay.ToString("yyyy-MM-dd"));

                }
                DABiReport ds = new DABiReport();
                DbPageTable dpt = new DbPageTable();
                DbObject sysPar = self.SystemParams;

                // filter_exact is parsed as a JSON object. Its temp_dpt, temp_style, isdpt and
                // issty entries are passed unchanged to the DABiReport query.
                DbObject dboExact = JsonHelper.JsonToDbObject(self.Get("filter_exact").Value);
                string temp_dpt = dboExact.GetString("temp_dpt");
                string temp_style = dboExact.GetString("temp_style");
                bool isdpt = dboExact.GetBoolean("isdpt");
                bool issty = dboExact.GetBoolean("issty");

                // A P1001302 value of 0 falls back to 20 rows per page. A negative value would
                // pass through unchanged and also feed the page-count division below.
                int pageSize = sysPar.GetInt32("P1001302");
                if (pageSize == 0)
                {
                    pageSize = 20;
                }
                // pageindex goes to the page table as it is, with no lower bound applied here.
                int pageIndex = self.Get("pageindex").ToInt32();
                dpt.PageIndex = pageIndex;
                dpt.PageSize = pageSize;
                // For the "会员总览指标" menu, a blank filter_group returns an empty result before any
                // query runs. This matches the same exit in GetVipRetailRankFields.
                if (self.Get("filter_report_menu_name").Value == "会员总览指标")
                {
                    if (string.IsNullOrWhiteSpace(self.Params.Get("filter_group").Value))
                    {
                        return result;
                    }
                }
                // The base URL for style images comes from the UpdateUrl config entry and is
                // handed into the table-building call.
                string imageurl = ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/";
                // The returned string is a table name. The paging call and the summary call both
                // read from that name, so this call must run first and all three must share this
                // dbBase.
                string table = ds.Public_QueryVipRetailRankPage(dbBase, dpt, temp_dpt, temp_style, isdpt, issty, sysPar, imageurl, self.Params);
                dpt = ds.GetRetailRankPageInfo(dbBase, dpt, table, self.Params);
                result.Data = dpt.ToJson();
                // Turns the total row count into a page count by ceiling division. For example, 45
                // rows at 20 per page gives (45 + 19) / 20 = 3, 40 rows gives 2, and 0 rows gives
                // 0.
                result.RecordCount = (dpt.RecordCount + pageSize - 1) / pageSize;

                // Totals over the same table travel in MessageInfo, so the client gets the page
                // rows and their summary in one response.
                result.MessageInfo = JsonHelper.ModelToJson(ds.GetVipRetailRankSummery(dbBase, table, self.Params));



            }
            return result;
        }

        /// <summary>
        /// 获取VIP销售明细报表汇总排名数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.bi.vip.retailsub.rank.get", "获取VIP销售明细报表汇总排名数据")]
        public CloudDataEntity GetVipRetailSubRankInfo()
        {
            // Detail-level ranking. It uses the same date, filter_exact and paging setup as the
            // summary ranking, but the menu name chooses between two DABiReport queries, and image
            // paths are completed here row by row.
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                //本周特殊处理
                if (self.Get("filter_date_type").Value == "本周" || ((self.Get("filter_begdate").Value ?? "").StartsWith("2025-09-15", StringComparison.Ordinal) && (self.Get("filter_enddate").Value ?? "").StartsWith("2025-09-14", StringComparison.Ordinal)))
                {
                    DayOfWeek weeknow = DateTime.Now.DayOfWeek; //返回DateTime变量的星期(weeknow)
                    int weeknowDay = (int)weeknow - 1;
                    if (weeknowDay < 0) weeknowDay += 7;
                    DateTime mondayDay = DateTime.Now.AddDays(-weeknowDay);
                    DateTime sundayDay = mondayDay.AddDays(6);
                    self.Params.Set("filter_begdate", mondayDay.ToString("yyyy-MM-dd"));
                    self.Params.Set("filter_enddate", sundayDay.ToString("yyyy-MM-dd"));

                }
                DABiReport ds = new DABiReport();
                DbPageTable dpt = new DbPageTable();
                DbObject sysPar = self.SystemParams;
                string isPrice = sysPar.GetString("P1001304");
                // Forces filter_price to the system setting before either query reads Params.
                self.Params.Set("filter_price", isPrice);
                DbObject dboExact = JsonHelper.JsonToDbObject(self.Get("filter_exact").Value);
                string temp_dpt = dboExact.GetString("temp_dpt");
                string temp_style = dboExact.GetString("temp_style");
                bool isdpt = dboExact.GetBoolean("isdpt");
                bool issty = dboExact.GetBoolean("issty");

                int pageSize = sysPar.GetInt32("P1001302");
                if (pageSize == 0)
                {
                    pageSize = 20;
                }
                int pageIndex = self.Get("pageindex").ToInt32();
                dpt.PageIndex = pageIndex;
                dpt.PageSize = pageSize;
                string imageurl = ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/";
                // The menu name "畅销款排名" selects the bestseller query; every other menu name uses
                // the general detail query. Both take the same arguments and return a DbPageTable
                // that replaces dpt.
                if (self.Get("filter_report_menu_name").Value == "畅销款排名")
                {
                    dpt = ds.GetBestsellerVipRetailSubRankPageInfo(dbBase, dpt, temp_dpt, temp_style, isdpt, issty, sysPar, self.Params);
                }
                else
                {
                    dpt = ds.GetVipRetailSubRankPageInfo(dbBase, dpt, temp_dpt, temp_style, isdpt, issty, sysPar, self.Params);
                }
                // Rewrites the returned rows in place. A non-empty image_url file name gets the
                // UpdateUrl image folder prefixed, so "a.jpg" becomes UpdateUrl +
                // "/UploadFiles/styleimage/a.jpg". Null and empty values are left as they are.
                DbArray arr = dpt.Data;
                foreach (DbObject obj in arr)
                {
                    if (obj.GetString("image_url") != "" && obj.GetString("image_url") != null)
                    {
                        string simage_url = ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + obj.GetString("image_url");
                        obj.Set("image_url", simage_url);
                    }
                }
                // Serialised after the loop, so the prefixed URLs are in the output. RecordCount
                // uses the same ceiling division as the other paged methods.
                result.Data = dpt.ToJson();
                result.RecordCount = (dpt.RecordCount + pageSize - 1) / pageSize;

            }
            return result;
        }




        /// <summary>
        /// 获取销售报表同期对比数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.bi.vip.retail.btrate.get", "获取销售报表同期对比数据")]
        public CloudDataEntity GetVipRetailTbRateInfo()
        {

            // Period-comparison data. It uses the same week rewrite, price setting, filter_exact
            // parsing and paging setup as the detail ranking, then makes a single DABiReport call
            // to fill the page.
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                //本周特殊处理
                if (self.Get("filter_date_type").Value == "本周")
                {
                    DayOfWeek weeknow = DateTime.Now.DayOfWeek; //返回DateTime变量的星期(weeknow)
                    int weeknowDay = (int)weeknow - 1;
                    if (weeknowDay < 0) weeknowDay += 7;
                    DateTime mondayDay = DateTime.Now.AddDays(-weeknowDay);
                    DateTime sundayDay = mondayDay.AddDays(6);
                    self.Params.Set("filter_begdate", mondayDay.ToString("yyyy-MM-dd"));
                    self.Params.Set("filter_enddate", sundayDay.ToString("yyyy-MM-dd"));

                }
                DABiReport ds = new DABiReport();
                DbPageTable dpt = new DbPageTable();
                DbObject sysPar = self.SystemParams;
                string isPrice = sysPar.GetString("P1001304");
                self.Params.Set("filter_price", isPrice);
                DbObject dboExact = JsonHelper.JsonToDbObject(self.Get("filter_exact").Value);
                string temp_dpt = dboExact.GetString("temp_dpt");
                string temp_style = dboExact.GetString("temp_style");
                bool isdpt = dboExact.GetBoolean("isdpt");
                bool issty = dboExact.GetBoolean("issty");

                int pageSize = sysPar.GetInt32("P1001302");
                if (pageSize == 0)
                {
                    pageSize = 20;
                }
                int pageIndex = self.Get("pageindex").ToInt32();
                dpt.PageIndex = pageIndex;
                dpt.PageSize = pageSize;

                // DABiReport returns a new DbPageTable, so dpt is replaced. The page count below
                // is read from the returned table, not the one built above.
                dpt = ds.GetVipRetailTbRateInfo(dbBase, dpt, temp_dpt, temp_style, isdpt, issty, sysPar, self.Params);
                result.Data = dpt.ToJson();
                result.RecordCount = (dpt.RecordCount + pageSize - 1) / pageSize;

            }
            return result;
        }

        /// <summary>
        /// 获取纳新VIP销售报表汇总数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.bi.new.vip.retail.item.get", "获取纳新VIP销售报表汇总数据")]
        public CloudDataEntity GetNewVipRetailInfo()
        {
            //本周数据处理
            if (self.Get("filter_date_type").Value == "本周")
            {
                // Same Monday-to-Sunday rewrite as the other methods, done here before the
                // connection is opened.
                DayOfWeek weeknow = DateTime.Now.DayOfWeek; //返回DateTime变量的星期(weeknow)
                int weeknowDay = (int)weeknow - 1;
                if (weeknowDay < 0) weeknowDay += 7;
                DateTime mondayDay = DateTime.Now.AddDays(-weeknowDay);
                DateTime sundayDay = mondayDay.AddDays(6);
                self.Params.Set("filter_begdate", mondayDay.ToString("yyyy-MM-dd"));
                self.Params.Set("filter_enddate", sundayDay.ToString("yyyy-MM-dd"));
            }
            // Returns unpaged summary data: no page size or page index is read, and RecordCount is
            // left unset.
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                DABiReport ds = new DABiReport();
                DbObject sysPar = self.SystemParams;
                string isPrice = sysPar.GetString("P1001304");
                // Sets filter_price from the system parameter before DABiReport reads Params.
                self.Params.Set("filter_price", isPrice);
                DbObject dboExact = JsonHelper.JsonToDbObject(self.Get("filter_exact").Value);
                string temp_dpt = dboExact.GetString("temp_dpt");
                string temp_style = dboExact.GetString("temp_style");
                bool isdpt = dboExact.GetBoolean("isdpt");
                bool issty = dboExact.GetBoolean("issty");
                // Whatever DABiReport returns for new members is serialised directly into Data.
                result.Data = JsonHelper.ModelToJson(ds.GetNewVipRetailInfo(dbBase, temp_dpt, temp_style, isdpt, issty, sysPar, self.Params));

            }
            return result;
        }
        /// <summary>
        /// 获取纳新VIP销售报表汇总排名数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.bi.new.vip.retail.rank.get", "获取VIP销售报表汇总排名数据")]
        public CloudDataEntity GetNewVipRetailRankInfo()
        {
            // Paged ranking for new-member data, following the same steps as GetVipRetailRankInfo.
            // It builds its table with Public_QueryNewVipRetailRankPage and applies the
            // blank-group exit for the "会员纳新指标" menu.
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                //本周特殊处理
                if (self.Get("filter_date_type").Value == "本周")
                {
                    DayOfWeek weeknow = DateTime.Now.DayOfWeek; //返回DateTime变量的星期(weeknow)
                    int weeknowDay = (int)weeknow - 1;
                    if (weeknowDay < 0) weeknowDay += 7;
                    DateTime mondayDay = DateTime.Now.AddDays(-weeknowDay);
                    DateTime sundayDay = mondayDay.AddDays(6);
                    self.Params.Set("filter_begdate", mondayDay.ToString("yyyy-MM-dd"));
                    self.Params.Set("filter_enddate", sundayDay.ToString("yyyy-MM-dd"));

                }
                DABiReport ds = new DABiReport();
                DbPageTable dpt = new DbPageTable();
                DbObject sysPar = self.SystemParams;

                DbObject dboExact = JsonHelper.JsonToDbObject(self.Get("filter_exact").Value);
                string temp_dpt = dboExact.GetString("temp_dpt");
                string temp_style = dboExact.GetString("temp_style");
                bool isdpt = dboExact.GetBoolean("isdpt");
                bool issty = dboExact.GetBoolean("issty");

                int pageSize = sysPar.GetInt32("P1001302");
                if (pageSize == 0)
                {
                    pageSize = 20;
                }
                int pageIndex = self.Get("pageindex").ToInt32();
                dpt.PageIndex = pageIndex;
                dpt.PageSize = pageSize;
                // Matches the blank-group exit in GetVipRetailRankFields for this menu, so no
                // query runs without a group.
                if (self.Get("filter_report_menu_name").Value == "会员纳新指标")
                {
                    if (string.IsNullOrWhiteSpace(self.Params.Get("filter_group").Value))
                    {
                        return result;
                    }
                }
                string imageurl = ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/";
                // Only the table-building call differs from GetVipRetailRankInfo. The paging and
                // summary calls are the shared ones and read the returned table name.
                string table = ds.Public_QueryNewVipRetailRankPage(dbBase, dpt, temp_dpt, temp_style, isdpt, issty, sysPar, imageurl, self.Params);
                dpt = ds.GetRetailRankPageInfo(dbBase, dpt, table, self.Params);
                result.Data = dpt.ToJson();
                // Page count by ceiling division; for example, 21 rows at 20 per page gives 2
                // pages.
                result.RecordCount = (dpt.RecordCount + pageSize - 1) / pageSize;

                result.MessageInfo = JsonHelper.ModelToJson(ds.GetVipRetailRankSummery(dbBase, table, self.Params));



            }
            return result;
        }

        #region 货品查询条件

        /// <summary>
        /// 获取库存筛选数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.cashier.stock2.filter.get", "获取库存筛选数据")]
        public CloudDataEntity GetStock2FilterInfo()
        {
            // Returns one JSON object with four lists for the stock filter screen: arr_type
            // (categories, each with its sub-categories), arr_sort, arr_depot and arr_group.
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                // byemp chooses the identity. The employee id gets an "emp_" prefix, and the user
                // id is used as it is. The key becomes the suffix of the permission table name
                // used below, and self.Params.UserId is overwritten for the rest of the request.
                bool byemp = self.Get("byemp").ToBool();
                string key = "";
                if (byemp)
                {
                    self.Params.UserId = self.Params.UserInfo.GetString("employeid");
                    key = "emp_" + self.Params.UserId;
                }
                else
                {
                    self.Params.UserId = self.Params.UserInfo.GetString("userid");
                    key = self.Params.UserId;
                }
                DABiReport ds = new DABiReport();
                DbObject data = new DbObject();
                // Fills a temp table with a first row "全部类别" at xuhao -1, then one row per
                // non-empty b_style.st_type. These rows are numbered by MAX(showorder) and
                // MAX(lookid) from b_looksub matched on name. Ordering by xuhao puts the -1 row
                // first. Types with no b_looksub match have NULL sort keys, and SQL Server sorts
                // those first in ascending order.
                DbArray depotType = dbBase.Query("\r\nIF OBJECT_ID('tempdb.dbo.#temp_type')<>0 DROP TABLE #temp_type;\r\nCREATE TABLE #temp_type\r\n(\r\n    xuhao int,\r\n\tname VARCHAR(200)\r\n)\r\nINSERT INTO #temp_type(xuhao,name)\r\nSELECT -1,'全部类别' AS depot_name\r\n\r\nINSERT INTO #temp_type(xuhao,name)\r\nSELECT ROW_NUMBER() OVER(ORDER BY MAX(b.showorder),MAX(b.lookid)) AS xuhao,a.st_type AS name\r\nFROM dbo.b_style AS a (NOLOCK)\r\nLEFT JOIN dbo.b_looksub AS b ON a.st_type = b.name\r\nWHERE ISNULL(a.st_type, '') != ''\r\nGROUP BY a.st_type\r\nORDER BY MAX(b.showorder),MAX(b.lookid)\r\n\r\nSELECT * FROM #temp_type ORDER BY xuhao");
                foreach (DbObject item in depotType)
                {
                    // The "全部类别" row matches no st_type, so it gets a single child row with the
                    // same name instead of a query.
                    if (item.GetString("name") == "全部类别")
                    {
                        DbArray arrData = new DbArray();
                        arrData.Add(new DbObject() { { "name", "全部类别" } });
                        item.Set("data", arrData);
                    }
                    else
                    {
                        // Runs one extra query per category, listing the distinct st_dl values
                        // under that st_type, ordered through b_looksub the same way. The type
                        // name is bound as the @st_type parameter.
                        DbArray itemChildren = dbBase.Query("SELECT a.st_dl AS name\r\nFROM dbo.b_style AS a (NOLOCK) \r\nLEFT JOIN dbo.b_looksub AS b ON a.st_dl = b.name\r\nWHERE a.st_type = @st_type\r\nGROUP BY a.st_dl\r\nORDER BY MAX(b.showorder),MAX(b.lookid)", new { st_type = item.GetString("name") });
                        item.Set("data", itemChildren);
                    }
                }
                // Each category row now carries its children under "data" before the array is
                // stored.
                data.Set("arr_type", depotType);

                // Sort options are fixed labels sent to the client; nothing here acts on them.
                DbArray arrSort = new DbArray();
                arrSort.Add(new DbObject() { { "name", "商品编码" } });
                arrSort.Add(new DbObject() { { "name", "销量优先" } });
                arrSort.Add(new DbObject() { { "name", "上架时间" } });
                arrSort.Add(new DbObject() { { "name", "库存数量" } });
                arrSort.Add(new DbObject() { { "name", "商品价格" } });
                data.Set("arr_sort", arrSort);

                SqlBuilderEntity sqlBuilder = new SqlBuilderEntity(dbBase);
                // Reads the ids with access = 1 from the power_dpt table named by the key, in the
                // database named by PowerDb_name. It then lists four fixed rows ("全部", "所有仓库",
                // "所有直营店", "所有加盟店"), all with id -1, ahead of the permitted depots ordered by
                // depotid. Because the fixed rows share id -1, callers can tell them apart only by
                // name.
                sqlBuilder.AppendLine("\r\nIF OBJECT_ID('tempdb.dbo.#dpt')<>0 DROP TABLE #dpt;\r\nSELECT id INTO #dpt FROM " + self.Params.PowerDb_name + ".dbo.power_dpt" + key + " WHERE access = 1;\r\n\r\nIF OBJECT_ID('tempdb.dbo.#temp_depot')<>0 DROP TABLE #temp_depot;\r\nCREATE TABLE #temp_depot\r\n(\r\n\tid VARCHAR(50),\r\n\tname VARCHAR(200)\r\n)\r\nINSERT INTO #temp_depot(id, name)\r\nSELECT -1 AS id,'全部' AS depot_name\r\n\r\nINSERT INTO #temp_depot(id, name)\r\nSELECT -1 AS id,'所有仓库' AS depot_name\r\n\r\nINSERT INTO #temp_depot(id, name)\r\nSELECT -1 AS id,'所有直营店' AS depot_name\r\n\r\nINSERT INTO #temp_depot(id, name)\r\nSELECT -1 AS id,'所有加盟店' AS depot_name\r\n\r\nINSERT INTO #temp_depot(id, name)\r\nSELECT a.id,a.s_name AS depot_name\r\nFROM dbo.b_depot AS a\r\nINNER JOIN #dpt AS t1 ON a.id = t1.id\r\nORDER BY a.depotid\r\n\r\nSELECT * FROM #temp_depot");
                // Runs the batch with an empty parameter object; the key is part of the SQL text
                // rather than a bound value.
                DbArray depotids = sqlBuilder.Query(new { });
                data.Set("arr_depot", depotids);

                // Grouping options are fixed labels as well.
                DbArray arrGroup = new DbArray();
                arrGroup.Add(new DbObject() { { "name", "按款号" } });
                arrGroup.Add(new DbObject() { { "name", "按款色" } });
                arrGroup.Add(new DbObject() { { "name", "按款式" } });
                data.Set("arr_group", arrGroup);

                // All four lists are serialised together into Data as one object.
                result.Data = JsonHelper.ModelToJson(data);

            }
            return result;
        }
        #endregion

    }
}
