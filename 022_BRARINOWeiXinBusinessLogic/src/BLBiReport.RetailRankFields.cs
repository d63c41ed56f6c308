/*
 * Builds the column layout for a retail ranking report, exposed as the API method
 * business.weixin.bi.retail.rank.fields. The method reads three inputs: a system parameter that
 * picks the price mode, a report-menu name and a grouping choice. From them it appends column
 * definitions (header, width, bound data field, sort, fixed and click flags) to a list. The price
 * mode is written back into the request parameters before any branch reads it, so every amount and
 * rate column follows the system setting. The list is serialized to JSON into the returned
 * entity's Data, except for the 销售排名/明细 combination, which returns the entity before Data is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;

using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess;
using BRARINO.WeiXin.DataAccess;

namespace BRARINO.WeiXin.BusinessLogic
{
    public partial class BLBiReport : BaseBusiness
    {
        /// <summary>
        /// 【查看】字段
        /// </summary>
        [ApiAttr("business.weixin.bi.retail.rank.fields", "获取销售报表汇总排名字段")]
        public CloudDataEntity GetRetailRankFields()
        {
            // The entity is created outside the database scope so that one instance serves both
            // exits: the early return for 明细 inside the using block and the return at the end of
            // the method.
            CloudDataEntity retData = new CloudDataEntity();
            // The handle obtained from GetDbBase is disposed when this block ends, and that
            // includes the early return for the 明细 grouping. All parameter reads and column
            // building happen inside this scope.
            using (base.self.GetDbBase())
            {
                // The value of system parameter P1001304 becomes the price mode. Every branch
                // below compares it only against 实销, so any other value, empty or missing, selects
                // the settlement-amount columns bound to spsums.
                DbObject sysParams = this.self.SystemParams;
                string filter_price = sysParams.GetString("P1001304");
                // Any filter_price the caller sent is overwritten with the system value. Every
                // later filter_price check in this method therefore follows the system setting
                // rather than the request.
                this.self.Params.Set("filter_price", filter_price, CloudDataType.Char);
                // Columns accumulate here in the order they will appear in the serialized JSON
                // array. Branches only append; nothing is removed or reordered before
                // serialization.
                List<FieldsEntity> fields = new List<FieldsEntity>();
                // The menu name comes from self.Get, while filter_group and filter_price come from
                // Params. Any value other than 销售排名 or 售罄率 falls through to the final else branch.
                string filter_report_menu_name = this.self.Get("filter_report_menu_name").Value;
                // In the 销售排名 branch, each grouping builds a fixed head (row number, group key,
                // store count or store id and name, then target) followed by three price-mode
                // columns. The grouping checks are separate ifs rather than else-ifs, but they
                // compare against distinct literals, so at most one of them adds columns.
                if (filter_report_menu_name == "销售排名")
                {
                    // Worked example for grouping by store area with price mode 实销: the list ends
                    // up with seven columns, xuhao, st_area, depot_count, mb_sums, fcalcsums,
                    // mb_reach_sx_rate and znums. Their widths total 40+80+70+80+100+70+80 = 520.
                    if (this.self.Params.Get("filter_group").Value == "店铺地区")
                    {
                        // The row-number column sets an empty Level and centre alignment. The key
                        // columns of the store, style, colour, staff and member groupings carry a
                        // non-empty Level instead.
                        fields.Add(new FieldsEntity() { Name = "序号", Width = 40, Field = "xuhao", Click = true, Fixed = true, Level = "", Align = "center" });
                        // The area key is fixed and clickable like the other head columns but has
                        // no Sort flag; only the price-mode columns after the target are sortable
                        // here.
                        fields.Add(new FieldsEntity() { Name = "店铺地区", Width = 80, Field = "st_area", Click = true, Fixed = true, Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "店铺数量", Width = 70, Field = "depot_count", Click = true, Fixed = true, Align = "left" });
                        // Only the target column sets Custom1, here to 金额格式化. None of the amount
                        // columns added anywhere in this method set it.
                        fields.Add(new FieldsEntity() { Name = "目标", Width = 80, Field = "mb_sums", Click = true, Fixed = true, Align = "left", Custom1 = "金额格式化" });
                        // The head columns set Click and Fixed. The price-mode columns set Sort
                        // instead, each with a Sort_Name equal to its own field.
                        if (this.self.Params.Get("filter_price").Value == "实销")
                        {
                            fields.Add(new FieldsEntity() { Name = "实销金额", Width = 100, Field = "fcalcsums", Sort = true, Sort_Name = "fcalcsums" });
                            // The rate column binds a different field per price mode.
                            // mb_reach_sx_rate pairs with fcalcsums here, and mb_reach_js_rate
                            // pairs with spsums in the else branch, so the rate always matches the
                            // amount column shown beside it.
                            fields.Add(new FieldsEntity() { Name = "完成率", Width = 70, Field = "mb_reach_sx_rate", Sort = true, Sort_Name = "mb_reach_sx_rate" });
                            fields.Add(new FieldsEntity() { Name = "销量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums" });
                        }
                        else
                        {
                            // Any price mode other than 实销 lands here and shows spsums under the
                            // header 结算金额. The quantity column znums is the same in both modes.
                            fields.Add(new FieldsEntity() { Name = "结算金额", Width = 100, Field = "spsums", Sort = true, Sort_Name = "spsums" });
                            fields.Add(new FieldsEntity() { Name = "完成率", Width = 70, Field = "mb_reach_js_rate", Sort = true, Sort_Name = "mb_reach_js_rate" });
                            fields.Add(new FieldsEntity() { Name = "销量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums" });
                        }
                    }
                    // This grouping has the same layout as store area, with st_province as the key
                    // and a 60-wide store-count column. With 实销 the widths total 510 instead of
                    // 520.
                    if (this.self.Params.Get("filter_group").Value == "店铺省份")
                    {
                        fields.Add(new FieldsEntity() { Name = "序号", Width = 40, Field = "xuhao", Click = true, Fixed = true, Level = "", Align = "center" });
                        fields.Add(new FieldsEntity() { Name = "省份", Width = 80, Field = "st_province", Click = true, Fixed = true, Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "店铺数量", Width = 60, Field = "depot_count", Click = true, Fixed = true, Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "目标", Width = 80, Field = "mb_sums", Click = true, Fixed = true, Align = "left", Custom1 = "金额格式化" });
                        if (this.self.Params.Get("filter_price").Value == "实销")
                        {
                            fields.Add(new FieldsEntity() { Name = "实销金额", Width = 100, Field = "fcalcsums", Sort = true, Sort_Name = "fcalcsums" });
                            fields.Add(new FieldsEntity() { Name = "完成率", Width = 70, Field = "mb_reach_sx_rate", Sort = true, Sort_Name = "mb_reach_sx_rate" });
                            fields.Add(new FieldsEntity() { Name = "销量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums" });
                        }
                        else
                        {
                            fields.Add(new FieldsEntity() { Name = "结算金额", Width = 100, Field = "spsums", Sort = true, Sort_Name = "spsums" });
                            fields.Add(new FieldsEntity() { Name = "完成率", Width = 70, Field = "mb_reach_js_rate", Sort = true, Sort_Name = "mb_reach_js_rate" });
                            fields.Add(new FieldsEntity() { Name = "销量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums" });
                        }
                    }
                    // Grouping by single store replaces the store-count column with two store key
                    // columns and keeps the target and price-mode columns unchanged.
                    if (this.self.Params.Get("filter_group").Value == "店铺")
                    {
                        fields.Add(new FieldsEntity() { Name = "序号", Width = 40, Field = "xuhao", Click = true, Fixed = true, Level = "", Align = "center" });
                        // This column and the next both use the header 店铺 and Level 店铺. This one
                        // binds depotid and the next binds depot_name.
                        fields.Add(new FieldsEntity() { Name = "店铺", Width = 110, Field = "depotid", Click = true, Fixed = true, Level = "店铺", Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "店铺", Width = 110, Field = "depot_name", Click = true, Fixed = true, Level = "店铺", Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "目标", Width = 80, Field = "mb_sums", Click = true, Fixed = true, Align = "left", Custom1 = "金额格式化" });
                        if (this.self.Params.Get("filter_price").Value == "实销")
                        {
                            fields.Add(new FieldsEntity() { Name = "实销金额", Width = 100, Field = "fcalcsums", Sort = true, Sort_Name = "fcalcsums" });
                            fields.Add(new FieldsEntity() { Name = "完成率", Width = 70, Field = "mb_reach_sx_rate", Sort = true, Sort_Name = "mb_reach_sx_rate" });
                            fields.Add(new FieldsEntity() { Name = "销量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums" });
                        }
                        else
                        {
                            fields.Add(new FieldsEntity() { Name = "结算金额", Width = 100, Field = "spsums", Sort = true, Sort_Name = "spsums" });
                            fields.Add(new FieldsEntity() { Name = "完成率", Width = 70, Field = "mb_reach_js_rate", Sort = true, Sort_Name = "mb_reach_js_rate" });
                            fields.Add(new FieldsEntity() { Name = "销量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums" });
                        }
                    }
                    // The 明细 grouping adds no columns and leaves the method here. As a result, the
                    // empty-column message below is not raised and Data on the returned entity is
                    // never assigned.
                    if (this.self.Params.Get("filter_group").Value == "明细")
                    {
                        return retData;
                    }
                }
                else if (filter_report_menu_name == "售罄率")
                {
                    // In the 售罄率 branch the columns do not depend on the price mode, and no
                    // row-number column is added. Each grouping ends with the sales quantity
                    // znums, the stock k_nums and the rate field salae_over_rate, each sortable by
                    // its own field.
                    if (this.self.Params.Get("filter_group").Value == "店铺地区")
                    {
                        // Worked example for the 店铺地区 grouping: four columns, st_area, znums,
                        // k_nums and salae_over_rate, each 80 wide, for 320 in total.
                        fields.Add(new FieldsEntity() { Name = "店铺地区", Width = 80, Field = "st_area", Click = true, Fixed = true, Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "累计销量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums" });
                        fields.Add(new FieldsEntity() { Name = "库存", Width = 80, Field = "k_nums", Sort = true, Sort_Name = "k_nums" });
                        fields.Add(new FieldsEntity() { Name = "售罄率", Width = 80, Field = "salae_over_rate", Sort = true, Sort_Name = "salae_over_rate" });
                    }
                    // Grouping by 督导分区 keys rows on st_sup_area and is otherwise identical to the
                    // store-area layout above.
                    if (this.self.Params.Get("filter_group").Value == "督导分区")
                    {
                        fields.Add(new FieldsEntity() { Name = "督导分区", Width = 80, Field = "st_sup_area", Click = true, Fixed = true, Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "累计销量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums" });
                        fields.Add(new FieldsEntity() { Name = "库存", Width = 80, Field = "k_nums", Sort = true, Sort_Name = "k_nums" });
                        fields.Add(new FieldsEntity() { Name = "售罄率", Width = 80, Field = "salae_over_rate", Sort = true, Sort_Name = "salae_over_rate" });
                    }
                    // The store grouping uses separate 130-wide id and name columns, both with
                    // Level 店铺, giving five columns and a total width of 500.
                    if (this.self.Params.Get("filter_group").Value == "店铺")
                    {
                        fields.Add(new FieldsEntity() { Name = "店铺编号", Width = 130, Field = "depotid", Click = true, Fixed = true, Level = "店铺", Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "店铺名称", Width = 130, Field = "depot_name", Click = true, Fixed = true, Level = "店铺", Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "累计销量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums" });
                        fields.Add(new FieldsEntity() { Name = "库存", Width = 80, Field = "k_nums", Sort = true, Sort_Name = "k_nums" });
                        fields.Add(new FieldsEntity() { Name = "售罄率", Width = 80, Field = "salae_over_rate", Sort = true, Sort_Name = "salae_over_rate" });
                    }
                }
                else
                {
                    // The else branch covers every other menu name. Each of its groupings starts
                    // with the row-number column and ends with two price-mode columns: quantity
                    // znums, then either fcalcsums or spsums. Unlike 销售排名, it adds no target,
                    // store-count or rate columns. A grouping value not listed here leaves the
                    // list empty.
                    if (this.self.Params.Get("filter_group").Value == "店铺")
                    {
                        // The head columns of this grouping match those of the store grouping
                        // under 售罄率, with the row-number column added in front.
                        fields.Add(new FieldsEntity() { Name = "序号", Width = 40, Field = "xuhao", Click = true, Fixed = true, Level = "", Align = "center" });
                        fields.Add(new FieldsEntity() { Name = "店铺编号", Width = 130, Field = "depotid", Click = true, Fixed = true, Level = "店铺", Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "店铺名称", Width = 130, Field = "depot_name", Click = true, Fixed = true, Level = "店铺", Align = "left" });
                        // Of the two price-mode columns, the quantity column names two sort
                        // fields: znums followed by the amount field of the current mode. The
                        // amount column sorts by its own field alone.
                        if (this.self.Params.Get("filter_price").Value == "实销")
                        {
                            // With 实销 the quantity Sort_Name is znums,fcalcsums. With any other
                            // mode it becomes znums,spsums in the else branch below, so the
                            // secondary sort field always matches the amount column beside it.
                            fields.Add(new FieldsEntity() { Name = "数量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums,fcalcsums" });
                            fields.Add(new FieldsEntity() { Name = "实销金额", Width = 120, Field = "fcalcsums", Sort = true, Sort_Name = "fcalcsums" });
                        }
                        else
                        {
                            fields.Add(new FieldsEntity() { Name = "数量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums,spsums" });
                            fields.Add(new FieldsEntity() { Name = "结算金额", Width = 120, Field = "spsums", Sort = true, Sort_Name = "spsums" });
                        }
                    }
                    // The store-category grouping keys rows on dtype_name. The key has no Level
                    // and is 130 wide, matching the store id and name widths in this branch.
                    if (this.self.Params.Get("filter_group").Value == "店铺类别")
                    {
                        fields.Add(new FieldsEntity() { Name = "序号", Width = 40, Field = "xuhao", Click = true, Fixed = true, Level = "", Align = "center" });
                        // A single 130-wide key column keeps this layout at four columns:
                        // 40+130+80+120 = 370 wide.
                        fields.Add(new FieldsEntity() { Name = "店铺类别", Width = 130, Field = "dtype_name", Click = true, Fixed = true, Align = "left" });
                        if (this.self.Params.Get("filter_price").Value == "实销")
                        {
                            fields.Add(new FieldsEntity() { Name = "数量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums,fcalcsums" });
                            fields.Add(new FieldsEntity() { Name = "实销金额", Width = 120, Field = "fcalcsums", Sort = true, Sort_Name = "fcalcsums" });
                        }
                        else
                        {
                            fields.Add(new FieldsEntity() { Name = "数量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums,spsums" });
                            fields.Add(new FieldsEntity() { Name = "结算金额", Width = 120, Field = "spsums", Sort = true, Sort_Name = "spsums" });
                        }
                    }
                    // The style-number grouping inserts an image column between the row number and
                    // the key.
                    if (this.self.Params.Get("filter_group").Value == "款号")
                    {
                        fields.Add(new FieldsEntity() { Name = "序号", Width = 40, Field = "xuhao", Click = true, Fixed = true, Level = "", Align = "center" });
                        // Type image is set only on the 图片 columns, all bound to image_url and 55
                        // wide. The three groupings that add one are 款号, 款色 and 款式.
                        fields.Add(new FieldsEntity() { Name = "图片", Width = 55, Field = "image_url", Click = true, Fixed = true, Align = "left", Type="image" });
                        // clothingid carries no Level, unlike the styleid and colorid columns in
                        // the groupings that follow.
                        fields.Add(new FieldsEntity() { Name = "款号", Width = 120, Field = "clothingid", Click = true, Fixed = true, Align = "left" });
                        if (this.self.Params.Get("filter_price").Value == "实销")
                        {
                            fields.Add(new FieldsEntity() { Name = "数量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums,fcalcsums" });
                            fields.Add(new FieldsEntity() { Name = "实销金额", Width = 120, Field = "fcalcsums", Sort = true, Sort_Name = "fcalcsums" });
                        }
                        else
                        {
                            fields.Add(new FieldsEntity() { Name = "数量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums,spsums" });
                            fields.Add(new FieldsEntity() { Name = "结算金额", Width = 120, Field = "spsums", Sort = true, Sort_Name = "spsums" });
                        }
                    }
                    // 款色 is the widest grouping in this branch. It has eight columns: row number,
                    // image, style id and name, colour id and name, then the two price-mode
                    // columns. Their widths total 40+55+120+120+80+80+80+120 = 695.
                    if (this.self.Params.Get("filter_group").Value == "款色")
                    {
                        fields.Add(new FieldsEntity() { Name = "序号", Width = 40, Field = "xuhao", Click = true, Fixed = true, Level = "", Align = "center" });
                        fields.Add(new FieldsEntity() { Name = "图片", Width = 55, Field = "image_url", Click = true, Fixed = true, Align = "left" ,Type="image"});
                        // The style id and name columns share Level 款式, so both belong to the same
                        // key, as the store id and name do with 店铺.
                        fields.Add(new FieldsEntity() { Name = "款式编号", Width = 120, Field = "styleid", Click = true, Fixed = true, Level = "款式", Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "款式名称", Width = 120, Field = "style_name", Click = true, Fixed = true, Level = "款式", Align = "left" });
                        // The colour columns use Level 颜色 and the style columns above use 款式, so
                        // style and colour keys are tagged separately within one row.
                        fields.Add(new FieldsEntity() { Name = "颜色编号", Width = 80, Field = "colorid", Click = true, Fixed = true, Level = "颜色", Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "颜色名称", Width = 80, Field = "color_name", Click = true, Fixed = true, Level = "颜色", Align = "left" });
                        if (this.self.Params.Get("filter_price").Value == "实销")
                        {
                            fields.Add(new FieldsEntity() { Name = "数量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums,fcalcsums" });
                            fields.Add(new FieldsEntity() { Name = "实销金额", Width = 120, Field = "fcalcsums", Sort = true, Sort_Name = "fcalcsums" });
                        }
                        else
                        {
                            fields.Add(new FieldsEntity() { Name = "数量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums,spsums" });
                            fields.Add(new FieldsEntity() { Name = "结算金额", Width = 120, Field = "spsums", Sort = true, Sort_Name = "spsums" });
                        }
                    }
                    // The 款式 grouping matches 款色 without the colour columns, and its style columns
                    // are widened from 120 to 130.
                    if (this.self.Params.Get("filter_group").Value == "款式")
                    {
                        fields.Add(new FieldsEntity() { Name = "序号", Width = 40, Field = "xuhao", Click = true, Fixed = true, Level = "", Align = "center" });
                        fields.Add(new FieldsEntity() { Name = "图片", Width = 55, Field = "image_url", Click = true, Fixed = true, Align = "left", Type = "image" });
                        fields.Add(new FieldsEntity() { Name = "款式编号", Width = 130, Field = "styleid", Click = true, Fixed = true, Level = "款式", Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "款式名称", Width = 130, Field = "style_name", Click = true, Fixed = true, Level = "款式", Align = "left" });
                        if (this.self.Params.Get("filter_price").Value == "实销")
                        {
                            fields.Add(new FieldsEntity() { Name = "数量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums,fcalcsums" });
                            fields.Add(new FieldsEntity() { Name = "实销金额", Width = 120, Field = "fcalcsums", Sort = true, Sort_Name = "fcalcsums" });
                        }
                        else
                        {
                            fields.Add(new FieldsEntity() { Name = "数量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums,spsums" });
                            fields.Add(new FieldsEntity() { Name = "结算金额", Width = 120, Field = "spsums", Sort = true, Sort_Name = "spsums" });
                        }
                    }
                    // The next five groupings (款式年份, 款式季节, 款式种类, 款式大类, 款式小类) share one shape: row
                    // number, one 100-wide key column without Level, then the two price-mode
                    // columns, for 40+100+80+120 = 340 wide. Only the key field differs: st_year,
                    // st_month, st_type, st_dl and st_xl.
                    if (this.self.Params.Get("filter_group").Value == "款式年份")
                    {
                        fields.Add(new FieldsEntity() { Name = "序号", Width = 40, Field = "xuhao", Click = true, Fixed = true, Level = "", Align = "center" });
                        fields.Add(new FieldsEntity() { Name = "款式年份", Width = 100, Field = "st_year", Click = true, Fixed = true, Align = "left" });
                        if (this.self.Params.Get("filter_price").Value == "实销")
                        {
                            fields.Add(new FieldsEntity() { Name = "数量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums,fcalcsums" });
                            fields.Add(new FieldsEntity() { Name = "实销金额", Width = 120, Field = "fcalcsums", Sort = true, Sort_Name = "fcalcsums" });
                        }
                        else
                        {
                            fields.Add(new FieldsEntity() { Name = "数量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums,spsums" });
                            fields.Add(new FieldsEntity() { Name = "结算金额", Width = 120, Field = "spsums", Sort = true, Sort_Name = "spsums" });
                        }
                    }
                    // The header 款式季节 binds st_month as its key field.
                    if (this.self.Params.Get("filter_group").Value == "款式季节")
                    {
                        fields.Add(new FieldsEntity() { Name = "序号", Width = 40, Field = "xuhao", Click = true, Fixed = true, Level = "", Align = "center" });
                        fields.Add(new FieldsEntity() { Name = "款式季节", Width = 100, Field = "st_month", Click = true, Fixed = true, Align = "left" });
                        if (this.self.Params.Get("filter_price").Value == "实销")
                        {
                            fields.Add(new FieldsEntity() { Name = "数量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums,fcalcsums" });
                            fields.Add(new FieldsEntity() { Name = "实销金额", Width = 120, Field = "fcalcsums", Sort = true, Sort_Name = "fcalcsums" });
                        }
                        else
                        {
                            fields.Add(new FieldsEntity() { Name = "数量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums,spsums" });
                            fields.Add(new FieldsEntity() { Name = "结算金额", Width = 120, Field = "spsums", Sort = true, Sort_Name = "spsums" });
                        }
                    }
                    if (this.self.Params.Get("filter_group").Value == "款式种类")
                    {
                        fields.Add(new FieldsEntity() { Name = "序号", Width = 40, Field = "xuhao", Click = true, Fixed = true, Level = "", Align = "center" });
                        fields.Add(new FieldsEntity() { Name = "款式种类", Width = 100, Field = "st_type", Click = true, Fixed = true, Align = "left" });
                        if (this.self.Params.Get("filter_price").Value == "实销")
                        {
                            fields.Add(new FieldsEntity() { Name = "数量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums,fcalcsums" });
                            fields.Add(new FieldsEntity() { Name = "实销金额", Width = 120, Field = "fcalcsums", Sort = true, Sort_Name = "fcalcsums" });
                        }
                        else
                        {
                            fields.Add(new FieldsEntity() { Name = "数量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums,spsums" });
                            fields.Add(new FieldsEntity() { Name = "结算金额", Width = 120, Field = "spsums", Sort = true, Sort_Name = "spsums" });
                        }
                    }
                    if (this.self.Params.Get("filter_group").Value == "款式大类")
                    {
                        fields.Add(new FieldsEntity() { Name = "序号", Width = 40, Field = "xuhao", Click = true, Fixed = true, Level = "", Align = "center" });
                        fields.Add(new FieldsEntity() { Name = "款式大类", Width = 100, Field = "st_dl", Click = true, Fixed = true, Align = "left" });
                        if (this.self.Params.Get("filter_price").Value == "实销")
                        {
                            fields.Add(new FieldsEntity() { Name = "数量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums,fcalcsums" });
                            fields.Add(new FieldsEntity() { Name = "实销金额", Width = 120, Field = "fcalcsums", Sort = true, Sort_Name = "fcalcsums" });
                        }
                        else
                        {
                            fields.Add(new FieldsEntity() { Name = "数量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums,spsums" });
                            fields.Add(new FieldsEntity() { Name = "结算金额", Width = 120, Field = "spsums", Sort = true, Sort_Name = "spsums" });
                        }
                    }
                    if (this.self.Params.Get("filter_group").Value == "款式小类")
                    {
                        fields.Add(new FieldsEntity() { Name = "序号", Width = 40, Field = "xuhao", Click = true, Fixed = true, Level = "", Align = "center" });
                        fields.Add(new FieldsEntity() { Name = "款式小类", Width = 100, Field = "st_xl", Click = true, Fixed = true, Align = "left" });
                        if (this.self.Params.Get("filter_price").Value == "实销")
                        {
                            fields.Add(new FieldsEntity() { Name = "数量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums,fcalcsums" });
                            fields.Add(new FieldsEntity() { Name = "实销金额", Width = 120, Field = "fcalcsums", Sort = true, Sort_Name = "fcalcsums" });
                        }
                        else
                        {
                            fields.Add(new FieldsEntity() { Name = "数量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums,spsums" });
                            fields.Add(new FieldsEntity() { Name = "结算金额", Width = 120, Field = "spsums", Sort = true, Sort_Name = "spsums" });
                        }
                    }
                    // The two salesperson groupings, 营业员-按单 and 营业员-按明细, produce identical column
                    // lists. Both bind code and name with Level 导购.
                    if (this.self.Params.Get("filter_group").Value == "营业员-按单")
                    {
                        fields.Add(new FieldsEntity() { Name = "序号", Width = 40, Field = "xuhao", Click = true, Fixed = true, Level = "", Align = "center" });
                        // The staff code and name are both fixed, clickable key columns 80 wide,
                        // narrower than the 130-wide store and member keys.
                        fields.Add(new FieldsEntity() { Name = "编号", Width = 80, Field = "code", Click = true, Fixed = true, Level = "导购", Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "姓名", Width = 80, Field = "name", Click = true, Fixed = true, Level = "导购", Align = "left" });
                        if (this.self.Params.Get("filter_price").Value == "实销")
                        {
                            fields.Add(new FieldsEntity() { Name = "数量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums,fcalcsums" });
                            fields.Add(new FieldsEntity() { Name = "实销金额", Width = 120, Field = "fcalcsums", Sort = true, Sort_Name = "fcalcsums" });
                        }
                        else
                        {
                            fields.Add(new FieldsEntity() { Name = "数量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums,spsums" });
                            fields.Add(new FieldsEntity() { Name = "结算金额", Width = 120, Field = "spsums", Sort = true, Sort_Name = "spsums" });
                        }
                    }
                    if (this.self.Params.Get("filter_group").Value == "营业员-按明细")
                    {
                        fields.Add(new FieldsEntity() { Name = "序号", Width = 40, Field = "xuhao", Click = true, Fixed = true, Level = "", Align = "center" });
                        fields.Add(new FieldsEntity() { Name = "编号", Width = 80, Field = "code", Click = true, Fixed = true, Level = "导购", Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "姓名", Width = 80, Field = "name", Click = true, Fixed = true, Level = "导购", Align = "left" });
                        if (this.self.Params.Get("filter_price").Value == "实销")
                        {
                            fields.Add(new FieldsEntity() { Name = "数量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums,fcalcsums" });
                            fields.Add(new FieldsEntity() { Name = "实销金额", Width = 120, Field = "fcalcsums", Sort = true, Sort_Name = "fcalcsums" });
                        }
                        else
                        {
                            fields.Add(new FieldsEntity() { Name = "数量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums,spsums" });
                            fields.Add(new FieldsEntity() { Name = "结算金额", Width = 120, Field = "spsums", Sort = true, Sort_Name = "spsums" });
                        }
                    }
                    // The 制单人 grouping reuses the code and name fields but tags them with Level
                    // 制单人 instead of 导购.
                    if (this.self.Params.Get("filter_group").Value == "制单人")
                    {
                        fields.Add(new FieldsEntity() { Name = "序号", Width = 40, Field = "xuhao", Click = true, Fixed = true, Level = "", Align = "center" });
                        fields.Add(new FieldsEntity() { Name = "编号", Width = 80, Field = "code", Click = true, Fixed = true, Level = "制单人", Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "姓名", Width = 80, Field = "name", Click = true, Fixed = true, Level = "制单人", Align = "left" });
                        if (this.self.Params.Get("filter_price").Value == "实销")
                        {
                            fields.Add(new FieldsEntity() { Name = "数量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums,fcalcsums" });
                            fields.Add(new FieldsEntity() { Name = "实销金额", Width = 120, Field = "fcalcsums", Sort = true, Sort_Name = "fcalcsums" });
                        }
                        else
                        {
                            fields.Add(new FieldsEntity() { Name = "数量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums,spsums" });
                            fields.Add(new FieldsEntity() { Name = "结算金额", Width = 120, Field = "spsums", Sort = true, Sort_Name = "spsums" });
                        }
                    }
                    // The combined groupings put the store id and name columns first, then the key
                    // columns of the matching single grouping, and leave out the image column.
                    if (this.self.Params.Get("filter_group").Value == "店铺+款号")
                    {
                        fields.Add(new FieldsEntity() { Name = "序号", Width = 40, Field = "xuhao", Click = true, Fixed = true, Level = "", Align = "center" });
                        fields.Add(new FieldsEntity() { Name = "店铺编号", Width = 130, Field = "depotid", Click = true, Fixed = true, Level = "店铺", Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "店铺名称", Width = 130, Field = "depot_name", Click = true, Fixed = true, Level = "店铺", Align = "left" });
                        // clothingid keeps its 120 width and has no Level, as in the 款号 grouping.
                        fields.Add(new FieldsEntity() { Name = "款号", Width = 120, Field = "clothingid", Click = true, Fixed = true, Align = "left" });
                        if (this.self.Params.Get("filter_price").Value == "实销")
                        {
                            fields.Add(new FieldsEntity() { Name = "数量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums,fcalcsums" });
                            fields.Add(new FieldsEntity() { Name = "实销金额", Width = 120, Field = "fcalcsums", Sort = true, Sort_Name = "fcalcsums" });
                        }
                        else
                        {
                            fields.Add(new FieldsEntity() { Name = "数量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums,spsums" });
                            fields.Add(new FieldsEntity() { Name = "结算金额", Width = 120, Field = "spsums", Sort = true, Sort_Name = "spsums" });
                        }
                    }
                    // 店铺+款色 is the widest layout in the method. It has nine columns totalling
                    // 40+130+130+130+130+80+80+80+120 = 920, with its style columns widened to 130
                    // compared with the single 款色 grouping.
                    if (this.self.Params.Get("filter_group").Value == "店铺+款色")
                    {
                        fields.Add(new FieldsEntity() { Name = "序号", Width = 40, Field = "xuhao", Click = true, Fixed = true, Level = "", Align = "center" });
                        fields.Add(new FieldsEntity() { Name = "店铺编号", Width = 130, Field = "depotid", Click = true, Fixed = true, Level = "店铺", Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "店铺名称", Width = 130, Field = "depot_name", Click = true, Fixed = true, Level = "店铺", Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "款式编号", Width = 130, Field = "styleid", Click = true, Fixed = true, Level = "款式", Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "款式名称", Width = 130, Field = "style_name", Click = true, Fixed = true, Level = "款式", Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "颜色编号", Width = 80, Field = "colorid", Click = true, Fixed = true, Level = "颜色", Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "颜色名称", Width = 80, Field = "color_name", Click = true, Fixed = true, Level = "颜色", Align = "left" });
                        if (this.self.Params.Get("filter_price").Value == "实销")
                        {
                            fields.Add(new FieldsEntity() { Name = "数量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums,fcalcsums" });
                            fields.Add(new FieldsEntity() { Name = "实销金额", Width = 120, Field = "fcalcsums", Sort = true, Sort_Name = "fcalcsums" });
                        }
                        else
                        {
                            fields.Add(new FieldsEntity() { Name = "数量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums,spsums" });
                            fields.Add(new FieldsEntity() { Name = "结算金额", Width = 120, Field = "spsums", Sort = true, Sort_Name = "spsums" });
                        }
                    }
                    // 店铺+款式 narrows the style columns to 80, whereas the single 款式 grouping uses
                    // 130.
                    if (this.self.Params.Get("filter_group").Value == "店铺+款式")
                    {
                        fields.Add(new FieldsEntity() { Name = "序号", Width = 40, Field = "xuhao", Click = true, Fixed = true, Level = "", Align = "center" });
                        fields.Add(new FieldsEntity() { Name = "店铺编号", Width = 130, Field = "depotid", Click = true, Fixed = true, Level = "店铺", Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "店铺名称", Width = 130, Field = "depot_name", Click = true, Fixed = true, Level = "店铺", Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "款式编号", Width = 80, Field = "styleid", Click = true, Fixed = true, Level = "款式", Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "款式名称", Width = 80, Field = "style_name", Click = true, Fixed = true, Level = "款式", Align = "left" });
                        if (this.self.Params.Get("filter_price").Value == "实销")
                        {
                            fields.Add(new FieldsEntity() { Name = "数量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums,fcalcsums" });
                            fields.Add(new FieldsEntity() { Name = "实销金额", Width = 120, Field = "fcalcsums", Sort = true, Sort_Name = "fcalcsums" });
                        }
                        else
                        {
                            fields.Add(new FieldsEntity() { Name = "数量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums,spsums" });
                            fields.Add(new FieldsEntity() { Name = "结算金额", Width = 120, Field = "spsums", Sort = true, Sort_Name = "spsums" });
                        }
                    }
                    // The VIP grouping binds vipcode and name with Level 会员. The name field is
                    // also bound by the salesperson and 制单人 groupings, which differ only in header
                    // and Level.
                    if (this.self.Params.Get("filter_group").Value == "VIP会员")
                    {
                        fields.Add(new FieldsEntity() { Name = "序号", Width = 40, Field = "xuhao", Click = true, Fixed = true, Level = "", Align = "center" });
                        // The card-number column binds vipcode rather than code, so it is the only
                        // key field in this branch not shared with another grouping.
                        fields.Add(new FieldsEntity() { Name = "会员卡号", Width = 130, Field = "vipcode", Click = true, Fixed = true, Level = "会员", Align = "left" });
                        fields.Add(new FieldsEntity() { Name = "会员名称", Width = 130, Field = "name", Click = true, Fixed = true, Level = "会员", Align = "left" });
                        if (this.self.Params.Get("filter_price").Value == "实销")
                        {
                            fields.Add(new FieldsEntity() { Name = "数量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums,fcalcsums" });
                            fields.Add(new FieldsEntity() { Name = "实销金额", Width = 120, Field = "fcalcsums", Sort = true, Sort_Name = "fcalcsums" });
                        }
                        else
                        {
                            fields.Add(new FieldsEntity() { Name = "数量", Width = 80, Field = "znums", Sort = true, Sort_Name = "znums,spsums" });
                            fields.Add(new FieldsEntity() { Name = "结算金额", Width = 120, Field = "spsums", Sort = true, Sort_Name = "spsums" });
                        }
                    }
                }
                // Every path except 明细 under 销售排名 reaches this check. An empty list means the menu
                // and grouping combination matched no branch, for example 售罄率 with 款号, or a
                // grouping value outside the listed literals.
                if (fields.Count <= 0)
                {
                    // The message reports that no columns have been configured for the summary
                    // table.
                    this.self.ShowRaiseMessage("未配置汇总表格数据列！");
                }
                // The whole list is serialized as a JSON array into Data, in the order the columns
                // were added. The entity carries only the column layout, not report rows.
                retData.Data = JsonHelper.ModelToJson<List<FieldsEntity>>(fields);
            }
            // Every path except the 明细 early return exits here, with Data holding the serialized
            // column list.
            return retData;
        }
    }
}
