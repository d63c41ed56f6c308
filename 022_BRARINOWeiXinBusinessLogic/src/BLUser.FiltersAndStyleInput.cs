/*
 * Serves the cashier endpoints that build exact-filter templates, store chosen filters in
 * temporary tables, resolve a style from a barcode or style number, page through style candidates
 * for manual entry, and record scanned receiving quantities. Each public method takes its inputs
 * through self.Get and opens its own DbBase in a using block. Most methods hand their work to
 * FilterExactType, InsertExact, InsertExactByDialog, AddTmRule or to DAUser and DABiReport, and
 * put the result in a CloudDataEntity as JSON. AddTmtake is the only method that writes inside an
 * explicit transaction and returns nothing.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using BRARINO.WeiXin.DataAccess;
using System;
using System.Data;
using System.Linq;

namespace BRARINO.WeiXin.BusinessLogic
{
    public partial class BLUser : BaseBusiness
    {

        /// <summary>
        /// Builds the list of filter sections for one screen, chosen by the "title" parameter, and
        /// returns it serialized in Result.Data.
        /// </summary>
        [ApiAttr("business.weixin.cashier.filter.template.get", "获取单据精确筛选模板数据")]
        public CloudDataEntity GetFilterTemplate()
        {
            CloudDataEntity Result = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                DbObject Filter = new DbObject();
                // Titles are matched by exact string equality. A title that matches none of the
                // branches leaves Filter empty, and the empty object is still serialized.
                string title = this.self.Get("title").Value;
                if (title == "sellget")
                {
                    // Filter.Count() is evaluated after the previous assignment, so each call
                    // receives the number of entries already present: 0 for the first call, then
                    // whatever size the earlier calls left.
                    Filter = FilterExactType(db, Filter, "get_states", Filter.Count());
                    Filter = FilterExactType(db, Filter, "date", Filter.Count());
                    // Unlike the other calls, this one passes two type names in a single call, so
                    // both share one starting count.
                    Filter = FilterExactType(db, Filter, new string[] { "filter_power", "filter_getdpt" }, Filter.Count());
                    Filter = FilterExactType(db, Filter, "search", Filter.Count());
                }
                if (title == "indent")
                {
                    Filter = FilterExactType(db, Filter, "user", Filter.Count());
                    Filter = FilterExactType(db, Filter, "states", Filter.Count());
                    Filter = FilterExactType(db, Filter, "date", Filter.Count());
                    Filter = FilterExactType(db, Filter, "search", Filter.Count());
                }
                if (title == "power_supp")
                {
                    Filter = FilterExactType(db, Filter, "supp_type", Filter.Count());
                    Filter = FilterExactType(db, Filter, "supp_buyer", Filter.Count());
                    Filter = FilterExactType(db, Filter, "supp_class", Filter.Count());
                }
                if (title == "power_jms")
                {
                    Filter = FilterExactType(db, Filter, "mch_area", Filter.Count());
                    Filter = FilterExactType(db, Filter, "mch_province", Filter.Count());
                    Filter = FilterExactType(db, Filter, "mch_city", Filter.Count());
                    Filter = FilterExactType(db, Filter, "mch_district", Filter.Count());
                    Filter = FilterExactType(db, Filter, "mch_type", Filter.Count());
                    Filter = FilterExactType(db, Filter, "mch_onemch", Filter.Count());
                }
                // The power_dpt, power_setdpt and power_getdpt branches pass the same nine names
                // in the same order. A change meant for all three screens has to be made in each
                // branch.
                if (title == "power_dpt")
                {
                    Filter = FilterExactType(db, Filter, "dpt_type", Filter.Count());
                    Filter = FilterExactType(db, Filter, "dpt_mch", Filter.Count());
                    Filter = FilterExactType(db, Filter, "dpt_area", Filter.Count());
                    Filter = FilterExactType(db, Filter, "dpt_level", Filter.Count());
                    Filter = FilterExactType(db, Filter, "dpt_classify", Filter.Count());
                    Filter = FilterExactType(db, Filter, "dpt_dptarea", Filter.Count());
                    Filter = FilterExactType(db, Filter, "dpt_commissioner", Filter.Count());
                    Filter = FilterExactType(db, Filter, "dpt_sup_area", Filter.Count());
                    Filter = FilterExactType(db, Filter, "dpt_agent", Filter.Count());
                }
                if (title == "power_sty")
                {
                    // When system parameter P1022040 is true, only six style sections are added,
                    // starting with sty_xz. Otherwise 35 sections are added, starting with
                    // sty_brand, and sty_month comes after sty_year rather than before it.
                    if (this.self.SystemParams.GetBoolean("P1022040") == true)//系列模式
                    {
                        Filter = FilterExactType(db, Filter, "sty_xz", Filter.Count());
                        Filter = FilterExactType(db, Filter, "sty_month", Filter.Count());
                        Filter = FilterExactType(db, Filter, "sty_year", Filter.Count());
                        Filter = FilterExactType(db, Filter, "sty_mbtype", Filter.Count());
                        Filter = FilterExactType(db, Filter, "sty_dl", Filter.Count());
                        Filter = FilterExactType(db, Filter, "sty_xl", Filter.Count());
                    }
                    else//其他系列
                    {
                        Filter = FilterExactType(db, Filter, "sty_brand", Filter.Count());
                        Filter = FilterExactType(db, Filter, "sty_year", Filter.Count());
                        Filter = FilterExactType(db, Filter, "sty_month", Filter.Count());
                        Filter = FilterExactType(db, Filter, "sty_dl", Filter.Count());
                        Filter = FilterExactType(db, Filter, "sty_xl", Filter.Count());
                        Filter = FilterExactType(db, Filter, "sty_cloth", Filter.Count());
                        Filter = FilterExactType(db, Filter, "sty_xz", Filter.Count());
                        Filter = FilterExactType(db, Filter, "sty_type", Filter.Count());
                        Filter = FilterExactType(db, Filter, "sty_sex", Filter.Count());
                        Filter = FilterExactType(db, Filter, "sty_pitch", Filter.Count());
                        Filter = FilterExactType(db, Filter, "sty_patern", Filter.Count());
                        Filter = FilterExactType(db, Filter, "sty_bd", Filter.Count());
                        Filter = FilterExactType(db, Filter, "sty_selltype", Filter.Count());
                        Filter = FilterExactType(db, Filter, "sty_unit", Filter.Count());
                        Filter = FilterExactType(db, Filter, "sty_form", Filter.Count());
                        Filter = FilterExactType(db, Filter, "sty_stylist", Filter.Count());
                        Filter = FilterExactType(db, Filter, "sty_price", Filter.Count());
                        Filter = FilterExactType(db, Filter, "sty_material", Filter.Count());
                        Filter = FilterExactType(db, Filter, "sty_template", Filter.Count());
                        Filter = FilterExactType(db, Filter, "sty_element", Filter.Count());
                        Filter = FilterExactType(db, Filter, "sty_colour", Filter.Count());
                        Filter = FilterExactType(db, Filter, "sty_clothlen", Filter.Count());
                        Filter = FilterExactType(db, Filter, "sty_outside", Filter.Count());
                        Filter = FilterExactType(db, Filter, "sty_thickness", Filter.Count());
                        Filter = FilterExactType(db, Filter, "sty_buyer", Filter.Count());
                        Filter = FilterExactType(db, Filter, "sty_dh_month", Filter.Count());
                        Filter = FilterExactType(db, Filter, "sty_dh_type", Filter.Count());
                        Filter = FilterExactType(db, Filter, "sty_attribute", Filter.Count());
                        Filter = FilterExactType(db, Filter, "sty_color_system", Filter.Count());
                        Filter = FilterExactType(db, Filter, "sty_color_block", Filter.Count());
                        Filter = FilterExactType(db, Filter, "sty_ages", Filter.Count());
                        Filter = FilterExactType(db, Filter, "sty_mbtype", Filter.Count());
                        Filter = FilterExactType(db, Filter, "sty_produces", Filter.Count());
                        Filter = FilterExactType(db, Filter, "sty_sizegroup", Filter.Count());
                        Filter = FilterExactType(db, Filter, "sty_supplier", Filter.Count());
                    }
                }
                if (title == "power_setdpt")
                {
                    Filter = FilterExactType(db, Filter, "dpt_type", Filter.Count());
                    Filter = FilterExactType(db, Filter, "dpt_mch", Filter.Count());
                    Filter = FilterExactType(db, Filter, "dpt_area", Filter.Count());
                    Filter = FilterExactType(db, Filter, "dpt_level", Filter.Count());
                    Filter = FilterExactType(db, Filter, "dpt_classify", Filter.Count());
                    Filter = FilterExactType(db, Filter, "dpt_dptarea", Filter.Count());
                    Filter = FilterExactType(db, Filter, "dpt_commissioner", Filter.Count());
                    Filter = FilterExactType(db, Filter, "dpt_sup_area", Filter.Count());
                    Filter = FilterExactType(db, Filter, "dpt_agent", Filter.Count());
                }
                if (title == "power_getdpt")
                {
                    Filter = FilterExactType(db, Filter, "dpt_type", Filter.Count());
                    Filter = FilterExactType(db, Filter, "dpt_mch", Filter.Count());
                    Filter = FilterExactType(db, Filter, "dpt_area", Filter.Count());
                    Filter = FilterExactType(db, Filter, "dpt_level", Filter.Count());
                    Filter = FilterExactType(db, Filter, "dpt_classify", Filter.Count());
                    Filter = FilterExactType(db, Filter, "dpt_dptarea", Filter.Count());
                    Filter = FilterExactType(db, Filter, "dpt_commissioner", Filter.Count());
                    Filter = FilterExactType(db, Filter, "dpt_sup_area", Filter.Count());
                    Filter = FilterExactType(db, Filter, "dpt_agent", Filter.Count());
                }
                // This title offers the style groups by their type names. Only brand,
                // year, month and type are offered for this ranking.
                if (title == "畅销款排名")
                {
                    Filter = FilterExactType(db, Filter, "sty_brand", Filter.Count());//这里支持品牌，年份，月份，品类
                    Filter = FilterExactType(db, Filter, "sty_year", Filter.Count());
                    Filter = FilterExactType(db, Filter, "sty_month", Filter.Count());
                    Filter = FilterExactType(db, Filter, "sty_type", Filter.Count());
                }
                // Assigned after all branches, so the JSON reflects only the one branch whose
                // title matched.
                Result.Data = JsonHelper.ModelToJson(Filter);
            }
            return Result;
        }

        /// <summary>
        /// Saves the submitted exact-filter selection. A dialog-style title takes one path; any
        /// other title returns the names and flags of the temporary data that was built.
        /// </summary>
        [ApiAttr("business.weixin.cashier.filter.temp.add", "插入精确筛选模板临时表")]
        public CloudDataEntity GetFilterInsertTemp()
        {
            CloudDataEntity Result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                string filter_exact = self.Get("filter_exact").Value;
                DABiReport dao = new DABiReport();
                string title = self.Get("title").Value;
                // Any title outside these seven is reduced to an empty string, so an unrecognised
                // title takes the same path as no title at all.
                title = title == "power_supp" || title == "power_jms" || title == "power_dpt" || title == "power_sty" || title == "power_setdpt" || title == "power_getdpt" || title == "power_cstmer" ? title : "";
                if (title != "")
                {
                    // On this path Result.Data is never assigned, so the caller receives an entity
                    // with no data.
                    InsertExactByDialog(db, filter_exact, title);
                }
                else
                {
                    // Only these four fields of the InsertExact result are copied into the
                    // response. Any other fields it returns are dropped.
                    DbObject temp_data = InsertExact(db, filter_exact);
                    DbObject result = new DbObject();
                    result.Add("temp_dpt", temp_data.GetString("temp_dpt"));
                    result.Add("temp_style", temp_data.GetString("temp_style"));
                    result.Add("isdpt", temp_data.GetBoolean("isdpt"));
                    result.Add("issty", temp_data.GetBoolean("issty"));
                    Result.Data = JsonHelper.ModelToJson(result);
                }
            };
            return Result;
        }

        /// <summary>
        /// Resolves the input to clothing and style ids, either by barcode or by style number,
        /// depending on input_type.
        /// </summary>
        [ApiAttr("business.weixin.cashier.styleid.info.get", "获取款式编号")]
        public CloudDataEntity GetStyleCode()
        {
            CloudDataEntity dataEntity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                string input_type = self.Get("input_type").Value;
                string value = self.Get("value").Value;
                // A null, empty or whitespace value skips every lookup and returns an entity with
                // no Data and no RecordCount set.
                if (!String.IsNullOrWhiteSpace(value))
                {
                    DAUser dao = new DAUser();
                    // Any input_type other than the exact literal "按款号" is treated as a barcode
                    // and matched against b_clothingsub.tmid.
                    if (input_type != "按款号")
                    {
                        // TOP 1 returns at most one row even if several sub-records share the
                        // barcode. The CASTs return the ids as strings of up to 50 characters.
                        DbObject styleInfo = db.QueryItem(@"
SELECT TOP 1 
       CAST(b.id AS VARCHAR(50)) AS clothing_id,
       b.clothingid,
       CAST(b.style_id AS VARCHAR(50)) AS style_id,
       CAST(b.color_id AS VARCHAR(50)) AS color_id,
       CAST(b.size_id AS VARCHAR(50)) AS size_id
FROM b_clothingsub AS a
INNER JOIN b_clothing AS b ON a.code = b.id
WHERE a.tmid = @value", new { value = value });

                        dataEntity.Data = JsonHelper.ModelToJson(styleInfo);
                    }
                    else
                    {
                        // The style-number lookup also receives the current user's id.
                        System.Data.DataTable dataTable = dao.GetStyleCode(db, value, self.UserInfo.GetString("id"));
                        dataEntity.RecordCount = dataTable.Rows.Count;
                        // RecordCount is always set on this path, but Data is filled only when
                        // exactly one row matches. The caller can therefore tell "not found" (0)
                        // from "ambiguous" (for example 3) by the count alone.
                        if (dataTable.Rows.Count == 1)
                        {
                            dataEntity.Data = JsonHelper.ModelToJson(dataTable);
                        }
                    }
                }
            }
            return dataEntity;
        }

        /// <summary>
        /// Validates the typed style value and returns one page of matching style rows, with image
        /// paths made absolute and RecordCount holding the number of pages rather than the number
        /// of rows.
        /// </summary>
        [ApiAttr("business.weixin.cashier.styleinput.item.get", "手工款式录入校验")]
        public CloudDataEntity QueryStyleItem()
        {
            string value = self.Get("value").Value;
            // The value must be present, and 301 is the code passed with the check. All validation
            // happens before a connection is opened.
            self.CheckStringParams("款式", value, true, 301);
            CloudDataEntity dataEntity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAUser dao = new DAUser();
                DbPageTable pageTable = new DbPageTable();
                DbObject sysPar = self.SystemParams;
                int pageSize = sysPar.GetInt32("P1001302");
                // A zero page size from system parameter P1001302 would break the page arithmetic
                // below, so it falls back to 20.
                if (pageSize == 0)
                    pageSize = 20;
                int pageIndex = self.Get("pageindex").ToInt32();
                pageTable.PageIndex = pageIndex;
                pageTable.PageSize = pageSize;
                // The full request parameter set is passed on, so the query sees the value and any
                // other filters the caller sent.
                pageTable = dao.QueryStyleItem(db, pageTable, self.Params);
                DbArray dbArray = pageTable.Data;
                foreach (DbObject dataRow in dbArray)
                {
                    // Only rows with a non-empty file name are rewritten, giving UpdateUrl +
                    // "/UploadFiles/styleimage/" + name. Rows without an image keep their original
                    // value.
                    if (dataRow.GetString("image_url") != string.Empty && dataRow.GetString("image_url") != null)
                    {
                        string url = ConfigHelper.GetValue("UpdateUrl");
                        string picurl = url + "/UploadFiles/styleimage/" + dataRow.GetString("image_url");
                        dataRow.Set("image_url", picurl);
                    }
                }
                dataEntity.Data = pageTable.ToJson();
                // Ceiling division turns the row total into a page count. For example, 45 rows at
                // 20 per page gives (45 + 19) / 20 = 3, and 0 rows gives 19 / 20 = 0.
                dataEntity.RecordCount = (pageTable.RecordCount + pageSize - 1) / pageSize;
            }
            return dataEntity;
        }

        /// <summary>
        /// 条码系统-表面条码(衣管系统混批发),扫描条码获取收货明细
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.cashier.tmtake.item.add", "添加收货明细")]
        public void AddTmtake()
        {
            // Every write below, from the optional rule step through edit or insert, happens
            // between BeginTransaction and Commit. An exception before Commit means Commit is not
            // reached.
            using (DbBase db = self.GetDbBase())
            {
                DbObject dynValue = self.GetDbObject;
                string menuid = self.Get("menuid").Value;
                self.CheckStringParams("菜单编号", menuid, true, 301);
                // The per-scan quantity is required; if it is missing, a message is raised naming
                // the parameter.
                if (string.IsNullOrEmpty(self.Get("input_nums").Value))
                {
                    self.ShowRaiseMessage("系统未检测到界面参数【每次扫描数量】，操作失败！");
                }
                // A missing limit flag is written back into the request parameters as "true", so
                // the quantity limit is on by default.
                if (string.IsNullOrEmpty(self.Get("input_nums_out_args").Value))
                {
                    self.Params.Set("input_nums_out_args", "true", CloudDataType.String);
                }
                // The raw request values are converted here and stored in dynValue, which edit,
                // insert and AddTmRule read from.
                dynValue.Set("input_nums", self.Get("input_nums").ToInt32());
                dynValue.Set("input_nums_out_args", self.Get("input_nums_out_args").ToBool());
                string code = self.Get("code").Value;
                self.CheckStringParams("单据编号", code, true, 301);
                DAUser dao = new DAUser();
                // The transaction starts after all parameter checks, so failed validation never
                // leaves a transaction open.
                db.BeginTransaction();
                if (self.Get("is_rule").ToBool() == true)
                {
                    AddTmRule(db, dynValue);
                }
                // An existing receiving line for this code and item is updated through dao.edit.
                // This method does not compare against the source quantity on that path.
                if (dao.ExistsItem(db, dynValue, code))
                {
                    dynValue.Add("user_name", this.self.UserName);
                    dao.edit(db, dynValue, code); //有记录则修改记录信息
                }
                else
                {
                    DbObject dbObject = new DbObject();
                    // The source line is read from the table chosen by menuid: u_sellsub for
                    // 2001010 and u_movesub for 2001007, matched on code and clothing_id. Any
                    // other menuid raises "未配置".
                    if (menuid == "2001010")
                    {
                        dbObject = db.QueryItem("SELECT * FROM u_sellsub AS a WHERE a.code = @code AND a.clothing_id = @clothing_id", new { code = code, clothing_id = dynValue.GetString("clothing_id") });//订单
                    }
                    else if (menuid == "2001007")
                    {
                        dbObject = db.QueryItem("SELECT * FROM u_movesub AS a WHERE a.code = @code AND a.clothing_id = @clothing_id", new { code = code, clothing_id = dynValue.GetString("clothing_id") });//调拨单
                    }
                    else
                    {
                        self.ShowRaiseMessage("未配置");
                    }
                    Boolean input_nums_out_args = dynValue.GetBoolean("input_nums_out_args");
                    // When the limit is on, the scanned quantity may not exceed the source line's
                    // nums. For example, nums 5 with input 6 throws, while input 5 is accepted.
                    if (input_nums_out_args == true)
                    {
                        if (dbObject.GetInt32("nums") < dynValue.GetInt32("input_nums"))
                        {
                            throw new Exception("数量超出，不允许此操作");
                        }
                    }
                    // The new row keeps the source quantity as oldnums and the scanned quantity as
                    // curnums, stamped with a new id, the current date and the user name.
                    dao.insert(db, new
                    {
                        id = self.NewId,
                        code = code,
                        clothing_id = dynValue.GetString("clothing_id"),
                        oldnums = dbObject.GetString("nums"),
                        curnums = dynValue.GetInt32("input_nums"),
                        setdate = this.self.GetDate,
                        user_name = this.self.UserName,
                    });
                }
                // Commit is reached only if no step above threw, so the rule step and the edit or
                // insert are saved together.
                db.Commit();
            }
        }

    }
}
