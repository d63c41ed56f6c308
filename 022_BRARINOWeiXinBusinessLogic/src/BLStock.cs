/*
 * Serves the stock-query API endpoints that the ApiAttr names register. Each endpoint reads
 * request values and session data from this.self, opens a DbBase for the call, lets DAStock or an
 * inline query build the rows, and serializes them into a CloudDataEntity. Stored image names are
 * turned into full URLs by prefixing the configured UpdateUrl and the styleimage folder. For paged
 * endpoints RecordCount holds a page count, not a row count. Several cashier endpoints change
 * this.self.Params in place before the DAStock call, so DAStock sees the changed UserId and
 * whatever BLPubWeixin.ReturnExactParams adjusted.
 */
using System;
using System.Collections.Generic;
using BRARINO.WeiXin.DataAccess;
using Cloud.Public;
using Cloud.Public.Entity;
using System.Text;
using System.Data;
using Cloud.DataService.BusinessLogic;
using System.Data.SqlClient;
using System.Net;

namespace BRARINO.WeiXin.BusinessLogic
{
    /// <summary>
    /// Every public method is an endpoint with an ApiAttr route name. The methods keep no instance
    /// state of their own; all input comes through this.self, which BaseBusiness provides.
    /// </summary>
    [ApiAttr("查询店铺库存")]
    public class BLStock : BaseBusiness
    {
        /// <summary>
        /// Returns one page of style-level stock. PageIndex comes from "pageindex", and the filters
        /// reach DAStock.GetStyleStockInfo through the whole Params object. The page that DAStock
        /// returns replaces the local one.
        /// </summary>
        [ApiAttr("business.weixin.stock.style.page.get", "分页查询获取库存款式查询")]
        public CloudDataEntity GetStockStyle()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                DAStock da = new DAStock();
                DbPageTable page = new DbPageTable();
                // int.Parse throws if the PageSize setting is not an integer string. The value is
                // also the divisor for the page count below, so a setting of 0 would make that
                // division fail.
                int pageSize = int.Parse(ConfigHelper.GetValue("PageSize"));
                page.PageIndex = this.self.Get("pageindex").ToInt32();
                page = da.GetStyleStockInfo(db, page, this.self.Params);
                foreach (DbObject item in page.Data)
                {
                    // A stored name "a.jpg" becomes "<UpdateUrl>/UploadFiles/styleimage/a.jpg". A
                    // row with an empty name still gets the prefix and ends at the folder path.
                    string image_url = ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + item.GetString("image_url");
                    item.Set("image_url", image_url);
                }
                result.Data = page.ToJson();
                // Ceiling division turns rows into pages. With 41 rows and a page size of 20 this
                // gives (41 + 19) / 20 = 3, and 0 rows give 0 pages.
                result.RecordCount = (page.RecordCount + pageSize - 1) / pageSize;
            }
            return result;
        }

        /// <summary>
        /// Passes all request parameters to DAStock.GetByStyleSubStock and returns its array as it
        /// stands. Unlike the style list, image_url is not rewritten here.
        /// </summary>
        [ApiAttr("business.weixin.stock.item.get", "按款式查询获取库存")]
        public CloudDataEntity GetByStyleSubStock()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                DAStock da = new DAStock();
                DbArray resultArr = da.GetByStyleSubStock(db, this.self.Params);
                result.Data = JsonHelper.ModelToJson(resultArr);
            }
            return result;
        }

        /// <summary>
        /// Builds the filter from sku_screen, price_screen and the session's Depot_Id.
        /// DAStock.getStockPageSize receives the configured page size, so the page-count arithmetic
        /// happens in the data layer, and its single object is returned.
        /// </summary>
        [ApiAttr("business.weixin.stock.page.get", "获取库存查询最大页数")]
        public CloudDataEntity GetStockPageSize()
        {
            CloudDataEntity result = new CloudDataEntity();
            string sku_screen = this.self.Get("sku_screen").Value;
            string price_screen = this.self.Get("price_screen").Value;
            int pageSize = int.Parse(ConfigHelper.GetValue("PageSize"));
            DAStock da = new DAStock();
            using (DbBase db = this.self.GetDbBase())
            {
                DbObject vObj = da.getStockPageSize(db, this.self.Depot_Id, sku_screen, price_screen, pageSize);
                result.Data = JsonHelper.ModelToJson(vObj);
            }
            return result;
        }

        /// <summary>
        /// This list is paged by the "page" value rather than "pageindex". The page number and page
        /// size go straight to DAStock.getStockInfo, and no RecordCount is set on the result.
        /// </summary>
        [ApiAttr("business.weixin.stock.get", "查询库存")]
        public CloudDataEntity GetStockInfo()
        {
            CloudDataEntity result = new CloudDataEntity();
            string sku_screen = this.self.Get("sku_screen").Value;
            string price_screen = this.self.Get("price_screen").Value;
            int page = this.self.Get("page").ToInt32();
            int pageSize = int.Parse(ConfigHelper.GetValue("PageSize"));
            DAStock da = new DAStock();
            using (DbBase db = this.self.GetDbBase())
            {
                DbArray vObj = da.getStockInfo(db, this.self.Depot_Id, sku_screen, price_screen, page, pageSize);

                foreach (DbObject item in vObj)
                {
                    string image_url = ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + item.GetString("image_url");
                    item.Set("image_url", image_url);
                }
                result.Data = JsonHelper.ModelToJson(vObj);
            }
            return result;
        }

        /// <summary>
        /// Lists image rows for the given style_id and expands each image_url with the same prefix
        /// used elsewhere.
        /// </summary>
        [ApiAttr("business.weixin.stylecolor.image.item.get", "查询款色图片")]
        public CloudDataEntity GetStyleColorImage()
        {
            CloudDataEntity result = new CloudDataEntity();
            string style_id = this.self.Get("style_id").Value;
            DAStock da = new DAStock();
            using (DbBase db = this.self.GetDbBase())
            {
                DbArray resultArr = da.GetStyleColorImage(db, style_id);
                foreach (DbObject item in resultArr)
                {
                    string image_url = ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + item.GetString("image_url");
                    item.Set("image_url", image_url);
                }
                result.Data = JsonHelper.ModelToJson(resultArr);
            }
            return result;
        }

        /// <summary>
        /// Returns six fixed grid columns for the wholesale stock report. It is a shorter list than
        /// get_report_fields: it has no price column and no per-size measure columns.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.stock.fields.get", "批发库存字段列查询")]
        public CloudDataEntity GetWholeSaleRetailFields()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                List<ReportFieldsEntity> fields = new List<ReportFieldsEntity>();
                fields.Add(new ReportFieldsEntity() { Name = "#", Width = 50, Field = "xuhao", Fixed = true, Group = "合计" });
                fields.Add(new ReportFieldsEntity() { Name = "图", Width = 50, Field = "image_url", Fixed = true, Group = "" });
                fields.Add(new ReportFieldsEntity() { Name = "店铺名称", Width = 100, Field = "depot_name", Fixed = true, Group = "count" });
                fields.Add(new ReportFieldsEntity() { Name = "款式编号", Width = 100, Field = "styleid", Fixed = true, Group = "count" });
                fields.Add(new ReportFieldsEntity() { Name = "款式名称", Width = 120, Field = "style_name", Fixed = true, Group = "" });
                fields.Add(new ReportFieldsEntity() { Name = "颜色名称", Width = 80, Field = "color_name", Fixed = true, Group = "" });
                result.Data = JsonHelper.ModelToJson(fields);
            }
            return result;
        }

        /// <summary>
        /// Builds a pivoted wholesale stock report in dependent steps: base SQL, then the size
        /// column lists, the column count, the pivot SQL, the paged rows and finally the totals.
        /// Each step feeds the SQL text or the count produced by the step before it.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.stock.page.get", "批发库存查询")]
        public CloudDataEntity GetWholeSaleRetail()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                DAStock da = new DAStock();
                // QueryStockReport returns SQL text rather than rows. That text is embedded by the
                // column and pivot queries that follow.
                string strSql = da.QueryStockReport(db, this.self.Params);
                string columnname_knum = "knum";
                string columnname_pnum = "pnum";
                string columnname_wrnum = "wrnum";

                // Derives one column list per measure from the same base SQL. The names knum
                // (current stock), pnum (allocatable stock) and wrnum (not yet received) are the
                // prefixes the lists are built on.
                string stock_column = da.QueryColumn(db, strSql, columnname_knum, this.self.Params);
                string preside_column = da.QueryColumn(db, strSql, columnname_pnum, this.self.Params);
                string wrstock_column = da.QueryColumn(db, strSql, columnname_wrnum, this.self.Params);
                //查询列数
                int columnNumber = da.QueryColumnNumber(db, stock_column, columnname_knum.Length);
                // With no pivot columns nothing else runs, and the caller gets the freshly
                // constructed result with no Data or RecordCount assigned.
                if (columnNumber > 0)
                {
                    //查询列值
                    DbArray rises_arr_knum = da.QueryColumnData(db, stock_column);
                    DbArray rises_arr_pnum = da.QueryColumnData(db, preside_column);
                    DbArray rises_arr_wrnum = da.QueryColumnData(db, wrstock_column);
                    //列函数
                    string querySql = da.QueryData_Pivot(db, strSql, stock_column, preside_column, wrstock_column, columnNumber, this.self.Params);

                    DbPageTable ret = new DbPageTable();

                    ret.PageIndex = this.self.Get("pageindex").ToInt32();


                    // The page size defaults to 13 when the request sends no pagesize or sends 0.
                    // The local pagesize and ret.PageSize are kept equal because the local value
                    // is the divisor for the page count at the end.
                    int pagesize = 13;

                    if (this.self.Get("pagesize").ToInt32() == 0)
                    {
                        pagesize = 13;
                        ret.PageSize = 13;
                    }
                    else
                    {
                        pagesize = this.self.Get("pagesize").ToInt32();
                        ret.PageSize = this.self.Get("pagesize").ToInt32();
                    }

                    // Runs the pivot SQL for the requested page. The returned table replaces ret,
                    // so its RecordCount is the one used for the page count.
                    ret = da.GetWholeSaleStockInfo(db, ret, querySql);

                    foreach (DbObject item in ret.Data)
                    {
                        // Only rows with a non-empty image name get the URL prefix here. Empty or
                        // null names stay as they are, unlike the other list endpoints.
                        if (item.GetString("image_url") != "" && item.GetString("image_url") != null)
                        {
                            item.Set("image_url", ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + item.GetString("image_url"));
                        }
                    }

                    // The response nests the page JSON under "Data" and the totals under "Sums".
                    // The totals query receives querySql and the column count but no paging state.
                    DbObject obj1 = new DbObject();
                    obj1.Add("Data", ret.ToJson());
                    obj1.Add("Sums", JsonHelper.ModelToJson(da.GetWholeSaleStockBySummery(db, querySql, columnNumber)));

                    result.Data = JsonHelper.ModelToJson(obj1);

                    // MessageInfo carries the matching column definitions, so the grid layout
                    // arrives in the same response as the rows.
                    result.MessageInfo = JsonHelper.ModelToJson(get_report_fields(rises_arr_knum, rises_arr_pnum, rises_arr_wrnum));

                    result.RecordCount = (ret.RecordCount + pagesize - 1) / pagesize;
                }
            }
            return result;
        }

        /// <summary>
        /// Builds the report grid layout. It starts with seven fixed columns, including the current
        /// price x_price. Then for each measure it appends that measure's per-size columns followed
        /// by a total column. The measures come in the order allocatable, current, not-received,
        /// which differs from the argument order. The Field names such as pnum_total are what the
        /// grid reads from each data row.
        /// </summary>
        private List<ReportFieldsEntity> get_report_fields(DbArray rises_arr_knum, DbArray rises_arr_pnum, DbArray rises_arr_wrnum)
        {
            List<ReportFieldsEntity> fields = new List<ReportFieldsEntity>()
            {
                new ReportFieldsEntity(){ Name = "#", Width = 50, Field = "xuhao", Fixed = true, Group = "合计"},
                new ReportFieldsEntity() { Name = "图", Width = 50, Field = "image_url", Fixed = true, Group = "" },
                new ReportFieldsEntity() { Name = "店铺名称", Width = 100, Field = "depot_name", Fixed = true, Group = "count" },
                new ReportFieldsEntity() { Name = "款式编号", Width = 100, Field = "styleid", Fixed = true, Group = "count" },
                new ReportFieldsEntity() { Name = "款式名称", Width = 120, Field = "style_name", Fixed = true, Group = "" },
                new ReportFieldsEntity() { Name = "款式现价", Width = 65, Field = "x_price", Fixed = true, Group = "" },
                new ReportFieldsEntity() { Name = "颜色名称", Width = 80, Field = "color_name", Fixed = true, Group = "" }
            };

            //风格（可配库存）
            BLPublicRisesFields publicRisesFields = new BLPublicRisesFields();
            // SingleRisesFields appends to the passed list in place, one column per entry of the
            // array, under the given header with width 70 and group "sum". The call order
            // therefore fixes the left-to-right order of the column blocks.
            publicRisesFields.SingleRisesFields(fields, rises_arr_pnum, "col_field", "可配库存", "sizeid", false, false, "", 70, "sum");
            fields.Add(new ReportFieldsEntity() { Name = "可配库存|合计", Width = 70, Field = "pnum_total", Fixed = false, Group = "sum" });

            //风格（目前库存）
            publicRisesFields.SingleRisesFields(fields, rises_arr_knum, "col_field", "目前库存", "sizeid", false, false, "", 70, "sum");
            fields.Add(new ReportFieldsEntity() { Name = "目前库存|合计", Width = 70, Field = "knum_total", Fixed = false, Group = "sum" });

            //风格（未入库数量）
            publicRisesFields.SingleRisesFields(fields, rises_arr_wrnum, "col_field", "未入库数量", "sizeid", false, false, "", 70, "sum");
            fields.Add(new ReportFieldsEntity() { Name = "未入库数量|合计", Width = 70, Field = "wrnum_total", Fixed = false, Group = "sum" });

            return fields;
        }

        /// <summary>
        /// Returns a page of cashier stock by style. The page size comes from system parameter
        /// P1001302, the parameters are normalised, UserId is chosen, and the query variant is
        /// picked by menu.
        /// </summary>
        [ApiAttr("business.weixin.cashier.stock.style.page.get", "按款式分页查询库存数据")]
        public CloudDataEntity QueryCashierStockInfo()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                DAStock da = new DAStock();
                DbPageTable page = new DbPageTable();
                //系统参数
                DbObject sys_params = this.self.SystemParams;
                //分页参数
                int pageSize = sys_params.GetInt32("P1001302");
                // A missing or zero P1001302 setting falls back to 20 rows per page. This also
                // keeps the page-count division below from dividing by zero.
                if (pageSize == 0) pageSize = 20;
                int pageIndex = this.self.Get("pageindex").ToInt32();
                page.PageIndex = pageIndex;
                page.PageSize = pageSize;

                BLPubWeixin bl_pub = new BLPubWeixin();
                // ReturnExactParams returns nothing that is used here. Its effect reaches DAStock
                // only through the shared Params object, so it must run before the query.
                bl_pub.ReturnExactParams(this.self.Params);

                // When byemp is true, UserId is set to the session user's employeid; otherwise it
                // is set to userid_auto. DAStock reads the chosen value from Params.
                bool byemp = this.self.Get("byemp").ToBool();
                if (byemp)
                {
                    this.self.Params.UserId = this.self.Params.UserInfo.GetString("employeid");
                }
                else
                {
                    this.self.Params.UserId = this.self.Params.UserInfo.GetString("userid_auto");
                }

                string system_menuid = this.self.Get("system_menuid").Value;
                // Menu id "1000605" routes to the _YXPY query variant. Any other value, including
                // an empty one, uses the standard query.
                if (system_menuid == "1000605")
                    page = da.QueryCashierStockInfo_YXPY(db, page, sys_params, this.self.Params);
                else
                    page = da.QueryCashierStockInfo(db, page, sys_params, this.self.Params);

                foreach (DbObject item in page.Data)
                {
                    string image_url = ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + item.GetString("image_url");
                    item.Set("image_url", image_url);
                }
                result.Data = page.ToJson();
                result.RecordCount = (page.RecordCount + pageSize - 1) / pageSize;
            }

            return result;
        }

        /// <summary>
        /// Returns the column list for the cashier stock detail grid. It has color, color name and
        /// size, then price columns chosen by system parameter P1001314, then stock. Widths here
        /// are small numbers such as 10 and 14, on a different scale from the pixel-like widths in
        /// the report fields.
        /// </summary>
        [ApiAttr("business.weixin.cashier.stock.fields.sub.get", "获取库存明细表格字段")]
        public CloudDataEntity GetCashierSellGetSubFields()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                List<CashierSubFieldsEntity> listFields = new List<CashierSubFieldsEntity>();
                listFields.Add(new CashierSubFieldsEntity() { Name = "颜色", Width = 10, Field = "colorid", Click = false, Sort = true, Align = "left" });
                listFields.Add(new CashierSubFieldsEntity() { Name = "颜色名", Width = 14, Field = "color_name", Click = false, Sort = true, Align = "left" });
                listFields.Add(new CashierSubFieldsEntity() { Name = "尺码", Width = 10, Field = "sizeid", Click = false, Sort = true, Align = "left" });

                DbObject v_Sys = this.self.SystemParams;
                string orderPriceType = v_Sys.GetString("P1001314");
                // Examples of the mapping: a blank value or "销售价" gives one dj_price column
                // labelled 销售价, and "定价" gives dj_price labelled 定价. "调价" gives x_price plus
                // tj_price, and "定价+调价" gives x_price, dj_price and tj_price. Any other value adds
                // no price column.
                if (string.IsNullOrWhiteSpace(orderPriceType) || orderPriceType == "销售价")
                    listFields.Add(new CashierSubFieldsEntity() { Name = "销售价", Width = 10, Field = "dj_price", Click = false, Sort = true, Sort_Name = "dj_price" });
                else if (orderPriceType == "现价")
                    listFields.Add(new CashierSubFieldsEntity() { Name = "现价", Width = 10, Field = "x_price", Click = false, Sort = true, Sort_Name = "x_price" });
                else if (orderPriceType == "定价")
                    listFields.Add(new CashierSubFieldsEntity() { Name = "定价", Width = 10, Field = "dj_price", Click = false, Sort = true, Sort_Name = "dj_price" });
                else if (orderPriceType == "调价")
                {
                    listFields.Add(new CashierSubFieldsEntity() { Name = "现价", Width = 10, Field = "x_price", Click = false, Sort = true, Sort_Name = "x_price" });
                    listFields.Add(new CashierSubFieldsEntity() { Name = "调价", Width = 10, Field = "tj_price", Click = false, Sort = true, Sort_Name = "tj_price" });
                }
                else if (orderPriceType == "定价+调价")
                {
                    listFields.Add(new CashierSubFieldsEntity() { Name = "现价", Width = 10, Field = "x_price", Click = false, Sort = true, Sort_Name = "x_price" });
                    listFields.Add(new CashierSubFieldsEntity() { Name = "定价", Width = 10, Field = "dj_price", Click = false, Sort = true, Sort_Name = "dj_price" });
                    listFields.Add(new CashierSubFieldsEntity() { Name = "调价", Width = 10, Field = "tj_price", Click = false, Sort = true, Sort_Name = "tj_price" });
                }

                listFields.Add(new CashierSubFieldsEntity() { Name = "库存", Width = 10, Field = "k_num", Click = false, Sort = true, Sort_Name = "k_num" });

                if (listFields.Count <= 0)
                    this.self.ShowRaiseMessage("未配置汇总表格数据列！");

                result.Data = JsonHelper.ModelToJson(listFields);
            }

            return result;
        }


        /// <summary>
        /// Returns the cashier stock rows for one style. It prepares the parameters and routes by
        /// system_menuid to the standard or _YXPY variant, in the same way as
        /// QueryCashierStockInfo.
        /// </summary>
        [ApiAttr("business.weixin.cashier.stock.sub.get", "按款式查询获取库存")]
        public CloudDataEntity QueryCashierStockSubInfoByStyle()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                DAStock da = new DAStock();

                BLPubWeixin bl_pub = new BLPubWeixin();
                bl_pub.ReturnExactParams(this.self.Params);

                bool byemp = this.self.Get("byemp").ToBool();
                if (byemp)
                {
                    this.self.Params.UserId = this.self.Params.UserInfo.GetString("employeid");
                }
                else
                {
                    this.self.Params.UserId = this.self.Params.UserInfo.GetString("userid_auto");
                }

                string system_menuid = this.self.Get("system_menuid").Value;
                if (system_menuid == "1000605")
                {
                    DbArray resultArr = da.QueryCashierStockSubInfoByStyle_YXPY(db, this.self.Params);
                    result.Data = JsonHelper.ModelToJson(resultArr);
                }
                else
                {
                    DbArray resultArr = da.QueryCashierStockSubInfoByStyle(db, this.self.Params);
                    result.Data = JsonHelper.ModelToJson(resultArr);
                }
            }

            return result;
        }

        /// <summary>
        /// Pages cashier stock by depot and style with the same page-size rule as the style list.
        /// This endpoint sets UserId but does not call ReturnExactParams, and it does not rewrite
        /// image URLs.
        /// </summary>
        [ApiAttr("business.weixin.cashier.stock.dptsty.page.get", "按店铺+款式分页查询获取库存")]
        public CloudDataEntity QueryCashierStockSubInfoByDepotStyle()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                DAStock da = new DAStock();
                DbPageTable page = new DbPageTable();
                //系统参数
                DbObject sys_params = this.self.SystemParams;
                //分页参数
                int pageSize = sys_params.GetInt32("P1001302");
                if (pageSize == 0) pageSize = 20;
                int pageIndex = this.self.Get("pageindex").ToInt32();
                page.PageIndex = pageIndex;
                page.PageSize = pageSize;

                bool byemp = this.self.Get("byemp").ToBool();
                if (byemp)
                {
                    this.self.Params.UserId = this.self.Params.UserInfo.GetString("employeid");
                }
                else
                {
                    this.self.Params.UserId = this.self.Params.UserInfo.GetString("userid_auto");
                }               
                
                page = da.QueryCashierStockSubInfoByDepotStyle(db, page, sys_params, this.self.Params);

                result.Data = page.ToJson();
                result.RecordCount = (page.RecordCount + pageSize - 1) / pageSize;
            }
            return result;
        }

        /// <summary>
        /// Loads one style's header data for drill-down, adds its image URL and the colors that
        /// have stock rows, and returns the viewing flags of the current platform user in
        /// MessageInfo. A style_id is required and is checked with message code 301.
        /// </summary>
        [ApiAttr("business.weixin.cashier.styleinfo.main.item.get", "获取款式主单信息穿透数据")]
        public CloudDataEntity GetStyleInfoMain()
        {
            CloudDataEntity result = new CloudDataEntity();
            DAStock da = new DAStock();

            string style_id = this.self.Get("style_id").Value;
            this.self.CheckStringParams("款式编号", style_id, true, 301);

            using (DbBase db = this.self.GetDbBase())
            {
                // is_dpt becomes true only when the user lacks power 100034 in plat_user_powerext.
                // For depot users the check is skipped, leaving is_dpt false, when system
                // parameter P1002023 is on. DAStock.GetStyleInfoMain receives the flag.
                bool is_dpt = false;
                if (this.self.UserType == EnumUserType.Depot)
                {
                    if (!this.self.SystemParams.GetBoolean("P1002023"))
                        if (!db.ExistsSql("SELECT * FROM dbo.plat_user_powerext WHERE power_id = '100034' AND [user_id] = @user_id", new { user_id = this.self.User_Id }))
                            is_dpt = true;
                }
                else
                {
                    if (!db.ExistsSql("SELECT * FROM dbo.plat_user_powerext WHERE power_id = '100034' AND [user_id] = @user_id", new { user_id = this.self.User_Id }))
                        is_dpt = true;
                }
                DbObject obj = da.GetStyleInfoMain(db, style_id, is_dpt, this.self.Params);

                // The image URL is built unconditionally, so a style with no image gets a URL that
                // ends at the folder path.
                string image_url = ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + obj.GetString("image_url");
                obj.Set("image_url", image_url);

                // The inner join with b_stock keeps only colors that have at least one stock row
                // for the style. Grouping collapses the sizes into one row per color.
                // MAX(showorder) is needed because showorder is not in the GROUP BY, and colorid
                // breaks ties.
                DbArray color = db.Query(@"
SELECT CONVERT(VARCHAR(50), b.color_id) AS color_id,c.colorid,c.colorname AS color_name
FROM b_stock AS a
INNER JOIN b_clothing AS b ON a.clothing_id = b.id
INNER JOIN b_color AS c ON b.color_id = c.id
WHERE b.style_id = @style_id
GROUP BY b.color_id,c.colorid,c.colorname
ORDER BY MAX(c.showorder),c.colorid", new { style_id });
                obj.Set("arr_color", color);

                result.Data = JsonHelper.ModelToJson(obj);
                // byviewcost and byviewprice are read for the session's system_user_id. The power
                // check above uses this.self.User_Id instead.
                result.MessageInfo = JsonHelper.ModelToJson(db.QueryItem(
                    "SELECT TOP 1 a.byviewcost,a.byviewprice FROM dbo.plat_user AS a WHERE a.id = @user_id",
                    new { user_id = this.self.Params.UserInfo.GetString("system_user_id") }));
            }
            return result;
        }

        /// <summary>
        /// Returns a page of depot stock for one style and color. Both ids are required and are
        /// checked with code 301. Paging, parameter normalisation and the UserId choice follow the
        /// other cashier endpoints.
        /// </summary>
        [ApiAttr("business.weixin.cashier.styleinfo.stock.main.item.get", "获取款式穿透款色库存数据")]
        public CloudDataEntity GetStyleColorDptStockInfoMain()
        {
            CloudDataEntity result = new CloudDataEntity();
            DAStock da = new DAStock();

            string style_id = this.self.Get("style_id").Value;
            this.self.CheckStringParams("款式编号", style_id, true, 301);
            string color_id = this.self.Get("color_id").Value;
            this.self.CheckStringParams("颜色编号", color_id, true, 301);

            //库存状态
            string by_stock_states = this.self.Get("by_stock_states").Value;

            using (DbBase db = this.self.GetDbBase())
            {
                DbPageTable page = new DbPageTable();
                //系统参数
                DbObject sys_params = this.self.SystemParams;
                //分页参数
                int pageSize = sys_params.GetInt32("P1001302");
                if (pageSize == 0) pageSize = 20;
                int pageIndex = this.self.Get("pageindex").ToInt32();
                page.PageIndex = pageIndex;
                page.PageSize = pageSize;

                BLPubWeixin bl_pub = new BLPubWeixin();
                bl_pub.ReturnExactParams(this.self.Params);

                bool byemp = this.self.Get("byemp").ToBool();
                if (byemp)
                {
                    this.self.Params.UserId = this.self.Params.UserInfo.GetString("employeid");
                }
                else
                {
                    this.self.Params.UserId = this.self.Params.UserInfo.GetString("userid_auto");
                }

                page = da.GetStyleColorDptStockInfoMain(db, page, sys_params, this.self.Params);

                result.Data = page.ToJson();
                result.RecordCount = (page.RecordCount + pageSize - 1) / pageSize;
            }
            return result;
        }

        /// <summary>
        /// Returns the depot stock grid columns: two fixed depot columns, then one column per size
        /// that has stock rows for the style and color, then a total. The size set changes with the
        /// requested stock state, so the columns match the filtered data.
        /// </summary>
        [ApiAttr("business.weixin.cashier.styleinfo.stock.main.fields.sub.get", "获取库存明细表格字段")]
        public CloudDataEntity GetStyleColorDptStockFieldsInfoMain()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                List<CashierSubFieldsEntity> listFields = new List<CashierSubFieldsEntity>();
                listFields.Add(new CashierSubFieldsEntity() { Name = "仓店", Width = 130, Field = "depotid", Click = false, Sort = true, Fixed = true, Level = "仓店", Align = "left" });
                listFields.Add(new CashierSubFieldsEntity() { Name = "仓店", Width = 130, Field = "depot_name", Click = false, Sort = true, Fixed = true, Level = "仓店", Align = "left" });

                string style_id = this.self.Get("style_id").Value;
                this.self.CheckStringParams("款式编号", style_id, true, 301);
                string color_id = this.self.Get("color_id").Value;
                this.self.CheckStringParams("颜色编号", color_id, true, 301);
                string by_stock_states = this.self.Get("by_stock_states").Value;
                // by_stock_states only selects one of three fixed SQL fragments and is never put
                // into the SQL text. "库存不为0" keeps rows whose k_num, with null read as 0, is not
                // zero; "库存为0" keeps zero or null. "全部" or any other value adds no filter.
                DbArray sizeArr = db.Query(
@"
SELECT c.sizeid,c.sizename AS size_name
FROM b_stock AS a
INNER JOIN b_clothing AS b ON a.clothing_id = b.id
INNER JOIN b_size AS c ON b.size_id = c.id
WHERE b.style_id = @style_id AND color_id = @color_id
" + (
by_stock_states == "全部" ? "" :
by_stock_states == "库存不为0" ? "AND ISNULL(a.k_num, 0) != 0" :
by_stock_states == "库存为0" ? "AND ISNULL(a.k_num, 0) = 0" :
"") + @"
GROUP BY c.sizeid,c.sizename
ORDER BY MAX(c.showorder),c.sizeid", new { style_id, color_id });

                // Each size becomes a column whose name, field and sort key are all the size code.
                // For sizes S and M the grid shows S, M and then 合计 bound to stock_total.
                foreach (var item in sizeArr)
                    listFields.Add(new CashierSubFieldsEntity()
                    { Name = item.GetString("sizeid"), Width = 50, Field = item.GetString("sizeid"), Click = false, Sort = true, Sort_Name = item.GetString("sizeid") });

                listFields.Add(new CashierSubFieldsEntity() { Name = "合计", Width = 50, Field = "stock_total", Click = false, Sort = true, Sort_Name = "stock_total" });

                if (listFields.Count <= 0)
                    this.self.ShowRaiseMessage("未配置汇总表格数据列！");

                result.Data = JsonHelper.ModelToJson(listFields);
            }
            return result;
        }

        /// <summary>
        /// Returns a fixed catalogue of labels and the field keys they map to, in two groups:
        /// arr_retail for sales figures and arr_stock for stock movement figures. No database data
        /// is read.
        /// </summary>
        [ApiAttr("business.weixin.cashier.sales.more.analysis.fields.get", "查询销售库存分析主数据字段")]
        public CloudDataEntity GetSalesMoreAnalysisDataFields()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                DbArray arrRetail = new DbArray()
                {
                    new DbObject(){{"field_name","销售单数"},{"field_value","number"}},
                    new DbObject(){{"field_name","销售件数"},{"field_value","retail_znums"}},
                    new DbObject(){{"field_name","结算金额"},{"field_value","retail_spsums"}},
                    new DbObject(){{"field_name","优惠金额"},{"field_value","retail_yhsums"}},
                    new DbObject(){{"field_name","实销金额"},{"field_value","retail_fcalcsums"}},
                    new DbObject(){{"field_name","客单价"},{"field_value","cus_price"}},
                    new DbObject(){{"field_name","件单价"},{"field_value","unit_price"}},
                    new DbObject(){{"field_name","月累件数"},{"field_value","month_retail_znums"}},
                    new DbObject(){{"field_name","月累结算"},{"field_value","month_retail_spsums"}},
                    new DbObject(){{"field_name","月累实销"},{"field_value","month_retail_fcalcsums"}}
                };

                DbArray arrStock = new DbArray()
                {
                    new DbObject(){{"field_name","发货(收)"},{"field_value","get_sell"}},
                    new DbObject(){{"field_name","调拨(收)"},{"field_value","get_move"}},
                    new DbObject(){{"field_name","调拨(发)"},{"field_value","set_move"}},
                    new DbObject(){{"field_name","退货(发)"},{"field_value","set_outindent"}},
                    new DbObject(){{"field_name","销售"},{"field_value","retail"}},
                    new DbObject(){{"field_name","盘点差异"},{"field_value","inventory"}},
                    new DbObject(){{"field_name","昨日结余"},{"field_value","qc_stock"}},
                    new DbObject(){{"field_name","店余合计"},{"field_value","qm_stock"}},
                    new DbObject(){{"field_name","在途库存"},{"field_value","zt_stock"}},
                    new DbObject(){{"field_name","库存金额(元)"},{"field_value","stock_sums"}},
                    new DbObject(){{"field_name","目前实际库存"},{"field_value","qm_sj_stock"}}
                };
                DbObject obj = new DbObject()
                {
                    {"arr_retail",arrRetail},
                    {"arr_stock",arrStock}
                };
                result.Data = JsonHelper.ModelToJson(obj);
            }
            return result;
        }

        /// <summary>
        /// Returns one object of sales and stock figures for the session's depot on filter_date.
        /// Both the date and the depot id are required and are checked with code 301 before the
        /// database is opened.
        /// </summary>
        [ApiAttr("business.weixin.cashier.sales.more.analysis.data.get", "查询销售库存分析主数据")]
        public CloudDataEntity GetSalesMoreAnalysisData()
        {
            CloudDataEntity result = new CloudDataEntity();
            string filter_date = this.self.Get("filter_date").Value;
            this.self.CheckStringParams("日期", filter_date, true, 301);
            string depot_id = this.self.Depot_Id;
            this.self.CheckStringParams("店铺编号", depot_id, true, 301);

            DAStock da = new DAStock();
            using (DbBase db = this.self.GetDbBase())
            {
                DbObject obj = da.GetSalesMoreAnalysisData(db, depot_id, filter_date);
                result.Data = JsonHelper.ModelToJson(obj);
            }
            return result;
        }

        /// <summary>
        /// 查询要下载的文件是否存在
        /// </summary>
        /// <param name="url">文件路径</param>
        private static bool JudgeFileExist(string url)
        {
            try
            {
                // Sends a HEAD request with a one-second timeout, so only the status is fetched,
                // not the file body. Only status 200 counts as present. GetResponse throws for
                // error statuses and network failures, and those cases fall into the catch and
                // return false.
                var httpReq = (HttpWebRequest)WebRequest.CreateDefault(new Uri(url));
                httpReq.Method = "HEAD";
                httpReq.Timeout = 1000;
                var webRes = (HttpWebResponse)httpReq.GetResponse();
                return webRes.StatusCode == HttpStatusCode.OK;
            }
            catch
            {
                return false;
            }
        }
    }
}
