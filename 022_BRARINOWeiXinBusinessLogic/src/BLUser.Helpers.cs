/*
 * Supplies private helpers for the BLUser business layer. It builds power-filter option groups,
 * reads depot parameters through a Redis cache with a database fallback, checks document
 * quantities against depot stock and returns a shortage grid, probes whether a URL answers, and
 * maps check tags to user messages. The largest path, dpSaveSub, matches a document's styles
 * against quota settings and expands the styles from the quota query into component items with
 * multiplied quantities. It rewrites item and style rows with fresh ids and box numbers, runs the
 * SQL text in transactions of up to 100 styles, and then refreshes the document's prices.
 */
using System;
using System.Linq;
using System.Data;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;
using System.Web;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.Domain;
using Cloud.Public.DataAccess;
using Cloud.Public.BusinessLogic;
using Cloud.Public.Domain.business;
using Cloud.Public.BusinessLogic.system;

using Cloud.NetPay.Entity;
using Cloud.Domain.BusinessLogic.business;
using Cloud.Domain.DataAccess.business;

using BRARINO.WeiXin.DataAccess;

namespace BRARINO.WeiXin.BusinessLogic
{
    /// <summary>
    /// 用户接口层
    /// </summary>
    public partial class BLUser : BaseBusiness
    {
        /// <summary>
        /// 根据授权过滤选项
        /// </summary>
        /// <param name="db"></param>
        /// <param name="obj"></param>
        /// <param name="type"></param>
        /// <param name="count"></param>
        private DbObject FilterExactType(DbBase db, DbObject obj, string[] type, int count)
        {
            // Builds one option entry for each recognised filter name in type, in the order given.
            // Names outside the seven handled ones add nothing, and a repeated name adds its entry
            // again. The whole array is stored in obj under the key count, so a caller passing
            // count 3 gets the options at key "3".
            DABiReport _biReport =  new DABiReport();

            int index = count;

            DbArray arr_option = new DbArray();

            foreach (var item in type)
            {
                // The power entry is the unrestricted choice: it carries an empty value and is the
                // only entry marked success true, while the others carry a short code in value.
                if (item == "filter_power")
                {
                    //每个filter函数初始化
                    arr_option.Add(new DbObject
                    {
                        { "group_filter", "filter_power" },
                        { "group_name", "选择权限" },
                        { "group_id", "" },
                        { "group_type", "power"},
                        { "group_value", "不限" },
                        { "value", "" },
                        { "success", true}
                    });
                }

                if (item == "filter_supplier")
                {
                    arr_option.Add(new DbObject
                    {
                        { "group_filter", "filter_supplier" },
                        { "group_name", "选择权限" },
                        { "group_id", "" },
                        { "group_type", "power"},
                        { "group_value", "选供应商" },
                        { "value", "supp" },
                        { "success", false}
                    });
                }

                if (item == "filter_merchant")
                {
                    arr_option.Add(new DbObject
                    {
                        { "group_filter", "filter_merchant" },
                        { "group_name", "选择权限" },
                        { "group_id", "" },
                        { "group_type", "power"},
                        { "group_value", "选结算方" },
                        { "value", "jms" },
                        { "success", false}
                    });
                }

                if (item == "filter_depot")
                {
                    arr_option.Add(new DbObject
                    {
                        { "group_filter", "filter_depot" },
                        { "group_name", "选择权限" },
                        { "group_id", "" },
                        { "group_type", "power"},
                        { "group_value", "选择店铺" },
                        { "value", "dpt" },
                        { "success", false}
                    });
                }

                if (item == "filter_style")
                {
                    arr_option.Add(new DbObject
                    {
                        { "group_filter", "filter_style" },
                        { "group_name", "选择权限" },
                        { "group_id", "" },
                        { "group_type", "power"},
                        { "group_value", "选择款式" },
                        { "value", "sty" },
                        { "success", false}
                    });
                }

                if (item == "filter_setdpt")
                {
                    arr_option.Add(new DbObject
                    {
                        { "group_filter", "filter_setdpt" },
                        { "group_name", "选择权限" },
                        { "group_id", "" },
                        { "group_type", "power"},
                        { "group_value", "选发货地" },
                        { "value", "setdpt" },
                        { "success", false}
                    });
                }

                if (item == "filter_getdpt")
                {
                    arr_option.Add(new DbObject
                    {
                        { "group_filter", "filter_getdpt" },
                        { "group_name", "选择权限" },
                        { "group_id", "" },
                        { "group_type", "power"},
                        { "group_value", "选收货地" },
                        { "value", "getdpt" },
                        { "success", false}
                    });
                }
            }

            // The post-increment changes only the local copy, so the key is exactly the count
            // passed in.
            obj.Add(index++.ToString(), arr_option);

            return obj;
        }

        /// <summary>
        /// 获取店参数
        /// </summary>
        private DbObject GetdptParams(DbFactory db, string depot_id)
        {
            //缓存Key
            string redisDptParams = "cloudstore.depot.params:" + self.DbNameBase() + ".depot." + depot_id;

            // The cache key includes the base database name and the depot id, so each database and
            // depot pair has its own entry. A hit returns the stored JSON parsed back into a
            // DbObject without touching the database.
            using (var redis = new RedisHelper())
            {
                if (redis.ExistsKey(redisDptParams))
                {
                    return JsonHelper.JsonToDbObject(redis.GetString(redisDptParams));
                }
            }

            // On a cache miss the parameters are read from the database.
            var da = new DAFormCheckCommon();
            var dbobj = da.getdptParams(db, depot_id);
            // A missing row is replaced by an empty object so the empty result is cached too.
            // Later calls for that depot then skip the database until the entry expires.
            if (dbobj == null)
            {
                //这里设置为空
                dbobj = new DbObject();
            }

            // The expiry is 180 × 24 × 3600 = 15,552,000 seconds.
            using (var redis = new RedisHelper())
            {
                //半年
                redis.Set(redisDptParams, dbobj.AsJson(), 180 * 24 * 3600);
            }
            return dbobj;
        }

        /// <summary>
        /// 检查库存验证
        /// </summary>
        /// <param name="P1017">为真不要检查</param>
        private CloudDataEntity CheckStock(DbBase db, string tableName, string depot_id, bool P1017)
        {
            // Returns Success true with no Data when P1017 is set. Otherwise it runs two existence
            // queries and then a paged detail query over tableName, which must have clothing_id
            // and nums columns.
            CloudDataEntity item = new CloudDataEntity();
            item.Success = true;

            if(P1017)
            {
                return item;
            }

            // Column definitions for the grid; each field name must match an alias produced by the
            // detail query below.
            DbArray fields = new DbArray();

            // Stays p_num unless the first check passes and the second fails, in which case it
            // becomes k_num.
            string check = "p_num"; //可配数

            // First check: any row with a non-zero quantity whose p_num stock at the depot is
            // below that quantity sets Tag 1. A row with no stock record counts as stock 0.
            if (db.ExistsSql(
@"SELECT TOP 1 1 
FROM " + tableName + @" AS a
LEFT JOIN dbo.b_stock AS b (NOLOCK) ON b.depot_id = @depot_id AND a.clothing_id = b.clothing_id
WHERE ISNULL(b.p_num, 0) < ISNULL(a.nums, 0) AND ISNULL(a.nums, 0) <> 0;",
new
{
    depot_id = depot_id
}))
            {
                check = "p_num";
                item.Tag = 1;
                item.Success = false;
            }

            // The k_num check runs only when the p_num check passed. Example: nums 5, p_num 6 and
            // k_num 3 pass the first check and fail this one, which sets Tag 2 and makes the grid
            // compare against k_num.
            if(item.Success && db.ExistsSql(
@"SELECT TOP 1 1 
FROM " + tableName + @" AS a
LEFT JOIN dbo.b_stock AS b (NOLOCK) ON b.depot_id = @depot_id AND a.clothing_id = b.clothing_id
WHERE ISNULL(b.k_num, 0) < ISNULL(a.nums, 0) AND ISNULL(a.nums, 0) <> 0;",
new
{
    depot_id = depot_id
}))
            {
                check = "k_num";
                item.Tag = 2;
                item.Success = false;
            }

            //显示列
            fields.Add(new DbObject
            {
                { "name", "#" },
                { "width", 55 },
                { "field", "sys_row_number" },
                { "fixed", false },
                { "group", "count" }
            });

            fields.Add(new DbObject
            {
                { "name", "款号" },
                { "width", 100 },
                { "field", "clothingid" },
                { "fixed", false },
                { "group", "" }
            });

            fields.Add(new DbObject
            {
                { "name", "款式编号" },
                { "width", 100 },
                { "field", "styleid" },
                { "fixed", false },
                { "group", "" }
            });

            fields.Add(new DbObject
            {
                { "name", "款式名称" },
                { "width", 110 },
                { "field", "style_name" },
                { "fixed", false },
                { "group", "" }
            });


            fields.Add(new DbObject
            {
                { "name", "颜色编号" },
                { "width", 110 },
                { "field", "colorid" },
                { "fixed", false },
                { "group", "" }
            });

            fields.Add(new DbObject
            {
                { "name", "颜色名称" },
                { "width", 110 },
                { "field", "color_name" },
                { "fixed", false },
                { "group", "" }
            });


            fields.Add(new DbObject
            {
                { "name", "尺码" },
                { "width", 110 },
                { "field", "sizeid" },
                { "fixed", false },
                { "group", "" }
            });

            fields.Add(new DbObject
            {
                { "name", "单据数量" },
                { "width", 110 },
                { "field", "nums" },
                { "fixed", false },
                { "group", "" }
            });

            // The heading names the stock column that was actually compared, taken from check.
            fields.Add(new DbObject
            {
                { "name", check == "k_num" ? "目前库存" : "可配库存" },
                { "width", 110 },
                { "field", "stock_nums" },
                { "fixed", false },
                { "group", "" }
            });

            fields.Add(new DbObject
            {
                { "name", "库存差异" },
                { "width", 110 },
                { "field", "stock_cynums" },
                { "fixed", false },
                { "group", "" }
            });

            var sql_step1 = new DbPageTable();
            StringBuilder stb_step1 = new StringBuilder();

            // Lists only rows where the chosen stock minus the document quantity is negative, with
            // missing values treated as 0. The INNER JOIN drops rows whose clothing_id has no
            // b_clothing record. Example: nums 5 and p_num 2 give stock_cynums -3.
            stb_step1.AppendLine(@"
SELECT b.clothingid,a.clothing_id,d.styleid,d.s_name AS style_name,
	   e.colorid,e.colorname AS color_name,f.sizeid,f.showorder,
	   a.nums,a.box_nums,a.ref_nums,c." + check + @" AS stock_nums,
	   ISNULL(a.nums, 0)  - ISNULL(a.box_nums, 0) AS box_cynums,  --装箱差异 = 单据数量 - 装箱数量
	   ISNULL(a.ref_nums, 0) - ISNULL(a.nums, 0) AS ref_cynums, --参照差异
	   ISNULL(c." + check + @", 0) - ISNULL(a.nums, 0) AS stock_cynums  --库存差异
FROM " + tableName + @" AS a
INNER JOIN dbo.b_clothing AS b (nolock) ON a.clothing_id = b.id
LEFT JOIN dbo.b_stock AS c (nolock) ON c.depot_id = @depot_id AND b.id = c.clothing_id
LEFT JOIN dbo.b_style AS d (nolock) ON b.style_id = d.id
LEFT JOIN dbo.b_color AS e (nolock) ON b.color_id = e.id
LEFT JOIN dbo.b_size AS f (nolock) ON b.size_id = f.id
WHERE ISNULL(c." + check + @", 0) - ISNULL(a.nums, 0) < 0");


            sql_step1.Sql = stb_step1.ToString();
            // Set to the style, colour and size-order columns of the result.
            sql_step1.PrimaryKey = "styleid,colorid,showorder";

            sql_step1 = db.PageQuery(sql_step1, new
            {
                depot_id = depot_id
            });

            // fields and data are each serialised with ModelToJson, and then the whole object is
            // serialised again into Data.
            DbObject obj = new DbObject();
            obj.Set("fields", fields.ModelToJson());
            obj.Add("data", sql_step1.Data.ModelToJson());

            item.Data = obj.ModelToJson();
            item.RecordCount = sql_step1.RecordCount;

            return item;
        }

        /// <summary>
        /// 判断远程文件是否存在
        /// </summary>
        /// <param name="fileUrl"></param>
        bool RemoteFileExists(string fileUrl)
        {
            // Any response counts as existing. An exception while creating the request or getting
            // the response, such as one for an HTTP error status, returns false.
            bool result = false;
            WebResponse response = null;
            try
            {
                WebRequest wr = WebRequest.Create(fileUrl); response = wr.GetResponse();
                result = response != null;
            }
            catch (Exception)
            {
                result = false;
            }
            finally
            {
                if (response != null)
                {
                    //关闭掉response的连接，没有这一步会导至超时。
                    response.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// 装箱抛单保存
        /// </summary>
        /// <param name="dtype"></param>
        /// <param name="code"></param>
        private void dpSaveSub(string dtype, string code)
        {
            // Only two document types are handled. Any other type, an empty style or item list,
            // missing quota rows, or no style shared between the document and the quota settings
            // returns before any SQL is written.
            using (var db = self.GetDbBase())
            {
                var da = new DAUser();

                //选择字段清单值
                self.CheckStringParams("单据编号", code, true, 301);

                int pretype = 0;

                string tabelname = "";
                string tabelnamesub = "";

                switch (dtype)
                {
                    case "需求单":
                        // The demand order passes pretype 2001005 to the data-access calls and to
                        // the price refresh, while the same-area transfer keeps pretype 0.
                        pretype = 2001005;
                        tabelname = "u_indentstyle";
                        tabelnamesub = "u_indentsub";
                        break;
                    case "同区调拨发货单":
                        tabelname = "u_movestyle";
                        tabelnamesub = "u_movesub";
                        break;
                    default:
                        break;
                }

                // Reached with empty names only for an unhandled dtype.
                if (tabelname == "" || tabelnamesub == "") return;

                var da_style = da.Getindent(db, code, pretype, tabelname);

                if (da_style.Count() == 0) return;

                var data_stylesub = da.Getindentsub(db, code, pretype, tabelnamesub);

                if (data_stylesub.Count() == 0) return;

                var sinde_max = da.GetindentBoxid(db, code, pretype, tabelname);
                // The highest existing box id is continued only when it starts with "L". For
                // "L00012" the split yields "00012" and boxidmax becomes 12; otherwise numbering
                // starts from 0.
                string result_max = sinde_max.GetString("boxid").Substring(0, 1);
                int boxidmax = 0;
                if (result_max == "L")
                    boxidmax = Convert.ToInt32(sinde_max.GetString("boxid").Split('L')[1]);

                var data_styledpzk = da.Getquotadpzk(db);
                // Stops when there are no quota settings or the first settings row has sure equal
                // to "False".
                if (data_styledpzk.Count() == 0 || data_styledpzk[0].GetString("sure") == "False") return;


                var data_styledpdp = da.Getquotadpdp(db, code, tabelname);
                if (data_styledpdp.Count() == 0 || data_styledpzk[0].GetString("sure") == "False") return;

                string styledpc = "";

                //对条件
                da_style.ForEach(delegate(DbObject m)
                {
                    data_styledpzk.ForEach(delegate(DbObject j)
                    {
                        if (j.GetString("style_id") == m.GetString("style_id"))
                        {
                            styledpc = styledpc + "'" + j.GetString("style_id") + "',";
                        }
                    });
                });


                // When no order style matches a quota style, styledpc is empty and nothing is
                // written.
                if (styledpc == "") return;
                styledpc = styledpc.Remove(styledpc.Length - 1, 1);

                StringBuilder stb = new StringBuilder();
                int iCnt = 0;

                // Each row returned by the quota query produces one new style row. Its new id is
                // also written as style_code on every item row created for it, which links those
                // items to the style.
                data_styledpdp.ForEach(delegate(DbObject m)
                {
                    // Components are fetched for this quota style, limited to the shared style
                    // list built above.
                    var styledpsub = da.Getquotadpsub(db, m.GetString("style_id"), styledpc);

                    string id = self.NewId;
                    string boxid = "";
                    int snum = 0;

                    // Increments the box counter and pads it to five digits after "L". For
                    // example, a counter of 12 becomes 13 and gives "L00013", and 3 gives
                    // "L00004".
                    if (boxidmax >= 0 && boxidmax < 9)
                    {
                        boxidmax++;
                        boxid = "L0000" + boxidmax.ToString();
                    }
                    if (boxidmax >= 9 && boxidmax < 99)
                    {
                        boxidmax++;
                        boxid = "L000" + boxidmax.ToString();
                    }
                    if (boxidmax >= 99 && boxidmax < 999)
                    {
                        boxidmax++;
                        boxid = "L00" + boxidmax.ToString();
                    }
                    if (boxidmax >= 999 && boxidmax < 9999)
                    {
                        boxidmax++;
                        boxid = "L0" + boxidmax.ToString();
                    }

                    // Finds target items (dp_clothing_id) that more than one component row maps
                    // to. Each of these is merged into one item row, and its rows are removed from
                    // styledpsub so the per-row pass below does not write them again.
                    List<IGrouping<string, DbObject>> list = styledpsub.GroupBy(x => x.GetString("dp_clothing_id")).Where(x => x.Count() > 1).ToList();
                    list.ForEach(delegate(IGrouping<string, DbObject> y)
                    {
                        //查询是否有重复款
                        List<DbObject> Typelist = new List<DbObject>();
                        // Sum of document quantity times component quantity across the merged
                        // rows. Two components with nums 2, matching document rows of 3 and 4,
                        // give 2×3 + 2×4 = 14.
                        int summuns = 0;
                        styledpsub.ForEach(delegate(DbObject g)
                        {
                            if (g.GetString("dp_clothing_id") == y.Key)
                            {
                                Typelist.Add(g);
                            }
                        });
                        // Rows whose dp_clothing_id equals this key are dropped from the per-item
                        // pass below.
                        styledpsub.RemoveAll(u => u.GetString("dp_clothing_id") == y.Key);
                        foreach (var item in Typelist)
                        {
                            data_stylesub.ForEach(delegate(DbObject i)
                            {
                                if (i.GetString("clothing_id") == item.GetString("clothing_id"))
                                {
                                    int nums = Convert.ToInt32(i.GetString("nums")) * Convert.ToInt32(item.GetString("nums"));
                                    summuns += nums;
                                }
                            });
                        }
                        // The existing item row for this document and target item is deleted
                        // before the merged row is inserted, so a rerun replaces the row rather
                        // than duplicating it.
                        stb.AppendLine(string.Format(@"DELETE {2} WHERE code='{0}' AND clothing_id='{1}';", SqlQuote(code), SqlQuote(y.Key), tabelnamesub));
                        stb.AppendLine(@"insert into " + tabelnamesub + @"(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,
discount,comment)values(
'{0}','{1}','{2}','{3}','{4}','{5}','{6}','{7}',1,'{8}');"
                             .FormatWith(
                            self.NewId,
                            SqlQuote(code),
                            id,
                            SqlQuote(y.Key),
                            summuns,
                            m.GetValue("j_cost"),
                            m.GetValue("j_price"),
                            m.GetValue("x_price"),
                            SqlQuote(m.GetString("comment"))
                        ));
                        // snum totals all item quantities written for this style and becomes the
                        // style row's nums.
                        snum += summuns;
                    });
                    // The remaining components each map to a single target item. Every matching
                    // document row writes its own delete and insert, with a quantity of component
                    // nums times document nums.
                    foreach (var item in styledpsub)
                    {
                        data_stylesub.ForEach(delegate(DbObject i)
                        {
                            if (i.GetString("clothing_id") == item.GetString("clothing_id"))
                            {
                                int num = Convert.ToInt32(item.GetString("nums")) * Convert.ToInt32(i.GetString("nums"));
                                snum = snum + num;
                                stb.AppendLine(string.Format(@"DELETE {2} WHERE code='{0}' AND clothing_id='{1}';", SqlQuote(code), SqlQuote(item.GetString("dp_clothing_id")), tabelnamesub));
                                stb.AppendLine(@"insert into " + tabelnamesub + @"(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,
discount,comment)values(
'{0}','{1}','{2}','{3}','{4}','{5}','{6}','{7}',1,'{8}');"
                                    .FormatWith(
                                    self.NewId,
                                    SqlQuote(code),
                                    id,
                                    SqlQuote(item.GetString("dp_clothing_id")),
                                    num,
                                    m.GetValue("j_cost"),
                                    m.GetValue("j_price"),
                                    m.GetValue("x_price"),
                                    SqlQuote(m.GetString("comment"))
                                ));
                            }
                        });
                    }
                    // The style row for this style id is replaced with the new id, the new box id
                    // and the accumulated total.
                    stb.AppendLine(string.Format(@"DELETE dbo.{2} WHERE code='{0}' AND style_id='{1}';", SqlQuote(code), SqlQuote(m.GetString("style_id")), tabelname));
                    stb.AppendLine(@"insert into " + tabelname + @"(id,code,boxid,style_id,x_price,discount,nums,j_price,j_cost,comment)
values('{0}','{1}','{2}','{3}','{4}',1,'{5}','{6}','{7}','{8}');".FormatWith(
                        id,
                        SqlQuote(code),
                        boxid,
                        SqlQuote(m.GetString("style_id")),
                        //x_price
                        m.GetValue("x_price"),
                        snum,
                        m.GetValue("j_price"),
                        m.GetValue("j_cost"),
                        SqlQuote(m.GetString("comment"))
                        ));
                    // Statements are flushed every 100 styles, each batch in its own transaction,
                    // so a failure in a later batch leaves earlier batches committed.
                    iCnt++;
                    if (iCnt == 100)
                    {
                        db.BeginTransaction();
                        db.Execute(stb.ToString());
                        db.Commit();
                        // Clearing the builder keeps the next batch from re-running statements
                        // that are already committed.
                        stb.Clear();
                        iCnt = 0;
                    }
                });


                // Writes whatever is left after the last full batch of 100.
                if (stb.ToString() != "")
                {
                    db.BeginTransaction();
                    db.Execute(stb.ToString());
                    db.Commit();
                }

                //刷新调拨款价 
                BLStylePriceRefreshPublic backplan = new BLStylePriceRefreshPublic(self.Params);

                // Prices for the rewritten document are refreshed with the same pretype after all
                // batches are committed.
                backplan.RefreshPricePublic(db, code, pretype);
            }
        }

        /// <summary>
        /// 获取查询sql语句类型
        /// </summary>
        private void GetQuerySql(FormCheckCommon item)
        {
            // Maps a check tag to its message, testing the values in the order 6, 22, 8, 4, 3,
            // 1001108, 1. Any other tag, including 0 and 2, gives the pass message.
            if (item.tag == 6)
            {
                self.ShowRaiseMessage("补过货不允许退货！");
            }
            else if (item.tag == 22)
            {
                self.ShowRaiseMessage("参照数量超出！");
            }
            else if (item.tag == 8)
            {
                self.ShowRaiseMessage("超出目标库存！");
            }
            else if (item.tag == 4)
            {
                self.ShowRaiseMessage("余额不足！");
            }
            else if (item.tag == 3)
            {
                self.ShowRaiseMessage("装箱数量超出！");
            }
            else if (item.tag == 1001108)
            {
                self.ShowRaiseMessage("共享库存不足！");
            }
            else if (item.tag == 1)
            {
                self.ShowRaiseMessage("可配库存不足！");
            }
            else
            {
                self.ShowRaiseMessage("检查通过！");
            }
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string SqlQuote(string value)
        {
            // Doubles each single quote so the value can sit inside a '...' SQL literal; for
            // example, O'Neil becomes O''Neil. A null value is returned unchanged.
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
