/*
 * Serves the cashier-side retail endpoints: listing sales bills, their detail lines, a single
 * bill's header, print data, payment and salesperson rows, per-style sales, and a whole-order
 * return. Each public method is reached through its ApiAttr route, reads request values through
 * self.Get or self.Params, opens a DbBase in a using block, and returns a CloudDataEntity whose
 * Data is usually JSON. Several methods come in pairs: a static column layout (the fields methods)
 * and a data method whose row keys match those column names. Paged methods take the page size
 * either from system parameter P1001302 (default 20) or from the PageSize config value, and put a
 * page count, not a row count, into RecordCount. The whole-order return refunds any recorded
 * third-party payment first, then copies the original bill into a new return bill with negated
 * style quantities inside one transaction, audits it and posts member points before committing.
 */
using Cloud.Public;
using Cloud.Public.BusinessLogic.system;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Domain;
using Cloud.Public.Entity;
using BRARINO.WeiXin.DataAccess;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Cloud.Domain.BusinessLogic;
using Cloud.DataService.BusinessLogic;
using Cloud.Public.BusinessLogic;
using System.Text;

namespace BRARINO.WeiXin.BusinessLogic
{
    /// <summary>
    /// Groups the retail query and return endpoints; every method depends on the inherited self
    /// context for request parameters, the current store (Depot_Id), user info, fresh ids (NewId),
    /// the current time (GetDate) and per-request temp table names (GetTempTable).
    /// </summary>
    [ApiAttr("销售管理")]
    public class BLRetail : BaseBusiness
    {
        /// <summary>
        /// Builds a fixed column layout for the sales list grid, in the order the Add calls run.
        /// Entries with fromtype 1 are header columns with width 100. Entries with fromtype 2 carry
        /// fieldcol 4 and fieldsummary true, and their fieldname values (znums, xpsums, spsums,
        /// fcalcsums) match the aliases of the totals row that GetCashierRetailData returns in
        /// MessageInfo. The client can therefore pair each summary column with its total by name.
        /// </summary>
        [ApiAttr("business.weixin.cashier.retail.fields.get", "销售字段列查询")]
        public CloudDataEntity GetCashierRetailFields()
        {
            CloudDataEntity returnEntity = new CloudDataEntity();

            using (DbBase dbBase = self.GetDbBase())
            {
                List<CashierFieldsEntity> list = new List<CashierFieldsEntity>();

                list.Add(new CashierFieldsEntity()
                {
                    fromtype = 1,
                    fieldid = "101001",
                    fieldname = "set_date",
                    fieldlabel = "销售日期",
                    fieldwidth = 100
                });

                list.Add(new CashierFieldsEntity()
                {
                    fromtype = 1,
                    fieldid = "100003",
                    fieldname = "bill",
                    fieldlabel = "自编号",
                    fieldwidth = 100
                });

                list.Add(new CashierFieldsEntity()
                {
                    fromtype = 1,
                    fieldid = "100006",
                    fieldname = "emp_name",
                    fieldlabel = "营业员",
                    fieldwidth = 100
                });

                list.Add(new CashierFieldsEntity()
                {
                    fromtype = 1,
                    fieldid = "100005",
                    fieldname = "vipinfo",
                    fieldlabel = "会员",
                    fieldwidth = 100
                });

                list.Add(new CashierFieldsEntity()
                {
                    fromtype = 1,
                    fieldid = "100006",
                    fieldname = "bd_centum",
                    fieldlabel = "本单积分",
                    fieldwidth = 100
                });

                list.Add(new CashierFieldsEntity()
                {
                    fromtype = 1,
                    fieldid = "100007",
                    fieldname = "comment",
                    fieldlabel = "备注",
                    fieldwidth = 100
                });

                // From here on the entries are summary columns: they have no width, but take
                // fieldcol and fieldsummary instead. Their fieldname must stay equal to the SUM
                // aliases in GetCashierRetailData.
                list.Add(new CashierFieldsEntity()
                {
                    fromtype = 2,
                    fieldid = "100008",
                    fieldname = "znums",
                    fieldlabel = "数量",
                    fieldcol = 4,
                    fieldsummary = true
                });
                
                list.Add(new CashierFieldsEntity()
                {
                    fromtype = 2,
                    fieldid = "100009",
                    fieldname = "xpsums",
                    fieldlabel = "现价金额",
                    fieldcol = 4,
                    fieldsummary = true
                });

                list.Add(new CashierFieldsEntity()
                {
                    fromtype = 2,
                    fieldid = "100010",
                    fieldname = "spsums",
                    fieldlabel = "结算金额",
                    fieldcol = 4,
                    fieldsummary = true
                });

                list.Add(new CashierFieldsEntity()
                {
                    fromtype = 2,
                    fieldid = "100011",
                    fieldname = "fcalcsums",
                    fieldlabel = "实销金额",
                    fieldcol = 4,
                    fieldsummary = true
                });

                // The list is serialized as a JSON array, so the column order seen by the client
                // is the order of the Add calls above.
                returnEntity.Data = JsonHelper.ModelToJson<List<CashierFieldsEntity>>(list);
            }

            return returnEntity;
        }

        /// <summary>
        /// Returns one page of sales bills for the current store, plus a totals row in MessageInfo
        /// and the page count in RecordCount. The data-access call fills the temp table named by
        /// GetTempTable, and the totals query below joins that table's id column to
        /// u_retailsub.code. For that reason the totals must be read after GetCashierRetailData and
        /// on the same dbBase.
        /// </summary>
        [ApiAttr("business.weixin.cashier.retail.page.get", "分页查询销售数据")]
        public CloudDataEntity GetCashierRetailData()
        {
            CloudDataEntity returnEntity = new CloudDataEntity();

            using (DbBase dbBase = self.GetDbBase())
            {
                string mainStoreId = self.Depot_Id;
                // The store id is required; an empty value is rejected with error code 301 before
                // any query runs.
                self.CheckStringParams("店铺编号", mainStoreId, true, 301);

                DARetail da = new DARetail();

                //分页信息
                DbPageTable pageData = new DbPageTable();
                DbObject param = self.SystemParams;
                int pageSize = param.GetInt32("P1001302");
                // GetInt32 yields 0 when P1001302 is absent or set to 0; in that case a page holds
                // 20 rows. The same size is used below for the page count, so both stay
                // consistent.
                if (pageSize == 0)
                {
                    pageSize = 20;
                }
                // The client's pageindex is passed through unchanged here, unlike GetRetailInfo,
                // which adds 1 to a zero-based page.
                int pageindex = self.Get("pageindex").ToInt32();
                pageData.PageIndex = pageindex;
                pageData.PageSize = pageSize;

                BLPubWeixin blPubWeixin = new BLPubWeixin();
                // This runs before UserId is overwritten below, so the UserId the data access sees
                // is the one chosen by the byemp switch.
                blPubWeixin.ReturnExactParams(self.Params);

                // With byemp true, the query runs under the employee id from the user info
                // (employeid). Otherwise it runs under userid_auto. The value reaches the data
                // access only through self.Params.UserId.
                bool byemp = self.Get("byemp").ToBool();
                if (byemp)
                {
                    self.Params.UserId = self.Params.UserInfo.GetString("employeid");
                }
                else
                {
                    self.Params.UserId = self.Params.UserInfo.GetString("userid_auto");
                }


                // The temp table name is taken once and reused. The data-access call fills it, and
                // the totals query reads it.
                string retailtmp = self.GetTempTable;
                pageData = da.GetCashierRetailData(dbBase, pageData, param, self.Params, retailtmp);

                returnEntity.Data = pageData.ToJson();

                // If either date filter is "-1", no totals are computed and MessageInfo carries an
                // empty JSON array. Otherwise MessageInfo holds one object with the four sums.
                if (self.Get("filter_begdate").Value == "-1" || self.Get("filter_enddate").Value == "-1")
                {
                    returnEntity.MessageInfo = JsonHelper.ModelToJson(new DbArray());
                }
                else
                {
                    // xpsums and spsums are line price times quantity summed over all detail lines
                    // of the bills in the temp table. For example, two lines of 3 at 100 and 1 at
                    // 50 give xpsums 350 and znums 4.
                    returnEntity.MessageInfo = JsonHelper.ModelToJson(dbBase.QueryItem(@"
SELECT SUM(t1.nums) AS znums,
       SUM(t1.x_price * t1.nums) AS xpsums,
       SUM(t1.s_price * t1.nums) AS spsums,
       SUM(t1.fcalcsums) AS fcalcsums
FROM dbo.u_retailsub AS t1
INNER JOIN " + retailtmp + " AS t2 ON t1.code = t2.id"));
                }

                // Ceiling division turns the row count into a page count. For example, 45 rows at
                // size 20 give (45+19)/20 = 3, and 0 rows give 19/20 = 0.
                returnEntity.RecordCount = (pageData.RecordCount + pageSize - 1) / pageSize;
            }

            return returnEntity;
        }

        /// <summary>
        /// Returns the column layout for the sales detail grid. Columns are produced only when the
        /// filter_group parameter equals the literal 款号. For any other value the list stays empty
        /// and ShowRaiseMessage is called. As a side effect, the method stores system parameter
        /// P1001304 in the request parameters.
        /// </summary>
        [ApiAttr("business.weixin.cashier.retail.fields.sub.get", "获取销售明细表格字段")]
        public CloudDataEntity GetCashierRetailSubFields()
        {
            CloudDataEntity returnEntity = new CloudDataEntity();

            using (DbBase dbBase = self.GetDbBase())
            {
                DbObject param = self.SystemParams;
                string p1001304 = param.GetString("P1001304");
                // P1001304 is written into self.Params under the key filter_price, so it is in the
                // request parameters for the rest of this request.
                self.Params.Set("filter_price", p1001304);

                List<CashierSubFieldsEntity> list = new List<CashierSubFieldsEntity>();

                if (self.Params.Get("filter_group").Value == "款号")
                {
                    // The first column is a fixed button column. Its Control array holds one
                    // control of type custom1, and Click true lets the client react when the
                    // button is pressed.
                    list.Add(new CashierSubFieldsEntity()
                    {
                        Name = "操作",
                        Width = 77,
                        Field = "button",
                        Click = true,
                        Fixed = true,
                        Level = "",
                        Type = "button",
                        Control = new DbArray
                        {
                            new DbObject
                            {
                                { "control_type", "custom1" },
                                { "control_text", "部分退货" }
                            }
                        }
                    });

                    // The image column's values come from GetCashierRetailSubInfo, which turns
                    // stored file names into full URLs.
                    list.Add(new CashierSubFieldsEntity()
                    {
                        Name = "图片",
                        Width = 60,
                        Field = "image_url",
                        Click = true,
                        Fixed = true,
                        Type = "image"
                    });

                    // The identifier columns from here to sizeid are Fixed, left-aligned and
                    // sortable by their own field.
                    list.Add(new CashierSubFieldsEntity()
                    {
                        Name = "款号",
                        Width = 120,
                        Field = "clothingid",
                        Click = false,
                        Sort = true,
                        Fixed = true,
                        Align = "left"
                    });

                    list.Add(new CashierSubFieldsEntity()
                    {
                        Name = "款式编号",
                        Width = 120,
                        Field = "styleid",
                        Click = false,
                        Sort = true,
                        Fixed = true,
                        Align = "left"
                    });

                    list.Add(new CashierSubFieldsEntity()
                    {
                        Name = "款式名称",
                        Width = 120,
                        Field = "style_name",
                        Click = false,
                        Sort = true,
                        Fixed = true,
                        Align = "left"
                    });

                    list.Add(new CashierSubFieldsEntity()
                    {
                        Name = "颜色编号",
                        Width = 77,
                        Field = "colorid",
                        Click = false,
                        Sort = true,
                        Fixed = true,
                        Align = "left"
                    });

                    list.Add(new CashierSubFieldsEntity()
                    {
                        Name = "颜色名称",
                        Width = 77,
                        Field = "color_name",
                        Click = false,
                        Sort = true,
                        Fixed = true,
                        Align = "left"
                    });

                    list.Add(new CashierSubFieldsEntity()
                    {
                        Name = "尺码",
                        Width = 70,
                        Field = "sizeid",
                        Click = false,
                        Sort = true,
                        Fixed = true,
                        Align = "left"
                    });

                    // The numeric columns from here on are not Fixed, and each names its sort key
                    // in Sort_Name. The quantity column sorts by "nums,xpsums", while the others
                    // sort by their own field.
                    list.Add(new CashierSubFieldsEntity()
                    {
                        Name = "数量",
                        Width = 70,
                        Field = "nums",
                        Click = false,
                        Sort = true,
                        Sort_Name = "nums,xpsums"
                    });

                    list.Add(new CashierSubFieldsEntity()
                    {
                        Name = "现价",
                        Width = 88,
                        Field = "x_price",
                        Click = false,
                        Sort = true,
                        Sort_Name = "x_price"
                    });

                    list.Add(new CashierSubFieldsEntity()
                    {
                        Name = "折扣",
                        Width = 88,
                        Field = "discount",
                        Click = false,
                        Sort = true,
                        Sort_Name = "discount"
                    });

                    list.Add(new CashierSubFieldsEntity()
                    {
                        Name = "结算价",
                        Width = 88,
                        Field = "s_price",
                        Click = false,
                        Sort = true,
                        Sort_Name = "s_price"
                    });

                    list.Add(new CashierSubFieldsEntity()
                    {
                        Name = "现价金额",
                        Width = 88,
                        Field = "xpsums",
                        Click = false,
                        Sort = true,
                        Sort_Name = "xpsums"
                    });

                    list.Add(new CashierSubFieldsEntity()
                    {
                        Name = "结算金额",
                        Width = 88,
                        Field = "spsums",
                        Click = false,
                        Sort = true,
                        Sort_Name = "spsums"
                    });

                    list.Add(new CashierSubFieldsEntity()
                    {
                        Name = "实销金额",
                        Width = 88,
                        Field = "fcalcsums",
                        Click = false,
                        Sort = true,
                        Sort_Name = "fcalcsums"
                    });
                }

                // An empty layout is reported through ShowRaiseMessage instead of being returned.
                // With the single branch above, this happens whenever filter_group is not 款号.
                if (!(list.Count > 0))
                {
                    self.ShowRaiseMessage("未配置汇总表格数据列！");
                }

                // The layout is serialized in Add order; the Field values must match the row keys
                // returned by the detail data methods.
                returnEntity.Data = JsonHelper.ModelToJson<List<CashierSubFieldsEntity>>(list);
            }

            return returnEntity;
        }

        /// <summary>
        /// Returns one page of detail lines for a bill, using the same page size rules as
        /// GetCashierRetailData. Image file names are expanded into URLs before serializing.
        /// </summary>
        [ApiAttr("business.weixin.cashier.retail.data.sub.get", "获取销售明细表格数据")]
        public CloudDataEntity GetCashierRetailSubInfo()
        {
            CloudDataEntity returnEntity = new CloudDataEntity();

            using (DbBase dbBase = self.GetDbBase())
            {
                DARetail da = new DARetail();
                //分页信息
                DbPageTable pageData = new DbPageTable();
                string id = self.Get("id").Value;
                // The bill id is required (error code 301). The data access receives the id
                // through self.Params rather than through this local variable.
                self.CheckStringParams("单据编号", id, true, 301);
                DbObject param = self.SystemParams;
                int pageSize = param.GetInt32("P1001302");
                if (pageSize == 0)
                {
                    pageSize = 20;
                }
                int pageindex = self.Get("pageindex").ToInt32();
                pageData.PageIndex = pageindex;
                pageData.PageSize = pageSize;
                pageData = da.GetCashierRetailSubInfo(dbBase, pageData, self.Params);

                DbArray pageArray = pageData.Data;

                foreach (DbObject t1 in pageArray)
                {
                    // Only rows with a non-empty, non-null image name are rewritten, so rows
                    // without an image keep their empty value.
                    if (t1.GetString("image_url") != "" && t1.GetString("image_url") != null)
                    {
                        // Example: a stored name a.jpg becomes the UpdateUrl config value followed
                        // by /UploadFiles/styleimage/a.jpg. The config value is read again for
                        // each row.
                        string img_url = ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + t1.GetString("image_url");
                        t1.Set("image_url", img_url);
                    }
                }




                returnEntity.Data = pageData.ToJson();
                // This is the same ceiling division as in GetCashierRetailData; it gives pages,
                // not rows.
                returnEntity.RecordCount = (pageData.RecordCount + pageSize - 1) / pageSize;
            }

            return returnEntity;
        }

        /// <summary>
        /// For one bill and one style, returns quantity per color and size, summed over the bill's
        /// detail lines. Lines reach the style through b_clothing. Both ids are required, passed as
        /// SQL parameters, and color_id and size_id come back cast to VARCHAR(50). The result is
        /// not paged.
        /// </summary>
        [ApiAttr("business.weixin.cashier.retail.data.style.get", "按款获取销售明细表格数据")]
        public CloudDataEntity GetCashierRetailSubInfoByStyle()
        {
            CloudDataEntity returnEntity = new CloudDataEntity();

            using (DbBase dbBase = self.GetDbBase())
            {
                DbPageTable pageData = new DbPageTable();
                string id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);
                string styleId = self.Get("style_id").Value;
                self.CheckStringParams("款式编号", styleId, true, 301);

                returnEntity.Data = JsonHelper.ModelToJson(dbBase.Query(@"
SELECT CAST(b.color_id AS VARCHAR(50)) AS color_id,
       CAST(b.size_id AS VARCHAR(50)) AS size_id,
       SUM(a.nums) AS nums
FROM dbo.u_retailsub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
WHERE a.code = @id AND b.style_id = @style_id
GROUP BY b.color_id,b.size_id", new { id, style_id = styleId }));
            }

            return returnEntity;
        }


        /// <summary>
        /// Returns the header of one bill, enriched in a single SQL batch with the member label,
        /// points earned, totals, a returnable flag (iskt) and a negative-quantity flag (is_min).
        /// Whether the bill is returnable depends on the store's paramjson P1020, which sets the
        /// return window in days counted back from today.
        /// </summary>
        [ApiAttr("business.weixin.cashier.retail.byid.get", "按单查询销售主单数据")]
        public CloudDataEntity GetCashierRetailById()
        {
            CloudDataEntity returnEntity = new CloudDataEntity();

            using (DbBase dbBase = self.GetDbBase())
            {
                string id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);
                string depot_id = self.Depot_Id;
                self.CheckStringParams("店铺编号", depot_id, true, 301);

                //根据店铺参数判断销售单可退货时间范围
                DbObject depot_param_json = JsonHelper.JsonToDbObject(dbBase.QueryItem("SELECT paramjson FROM dbo.b_depot where id = @depot_id", new { depot_id = depot_id }).GetString("paramjson"));
                int days_len = 0; //根据销售审核日期计算可退货天数：参数 P1020 > 0 表示审核日起 XX 天内允许退货
                // Tracing the window: P1020 = 7 gives days_len = -(7-1) = -6, so the window runs
                // from 00:00 six days ago to the end of today, which is seven calendar days. P1020
                // = 1 gives 0, which means today only. A blank value or "-1" uses -9000 days, so
                // the window reaches about 24 years back.
                if (!string.IsNullOrWhiteSpace(depot_param_json.GetString("P1020")) && depot_param_json.GetString("P1020") != "-1")
                {
                    int day_param_value = depot_param_json.GetInt32("P1020");
                    days_len = -1 * (day_param_value - 1);
                }
                else
                {//允许任意时间退货
                    days_len = -9000;
                }

                // The SQL first drops any #temp left on the connection and builds it from the
                // single bill, then adds columns step by step. iskt is '是' when sure_date lies
                // inside the window; an unaudited bill has a null sure_date, which ISNULL turns
                // into 1900-01-01, so it gets '否'. vipinfo and bd_centum stay NULL when the bill
                // has no member or no point records. is_min is 1 if any detail line has nums below
                // 0. days_len is an int, spliced into the SQL text.
                returnEntity.Data = JsonHelper.ModelToJson(dbBase.QueryItem(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT CAST(a.id AS VARCHAR(50)) AS id,
       a.vipuser_id,
       a.states,
       a.code,
       a.set_date,
       a.selltype,
       a.bill,
       a.comment,
       CAST(b.merchant_id AS VARCHAR(50)) AS merchant_id,
       CAST(a.depot_id AS VARCHAR(50)) AS depot_id,
       b.depotid,
       b.s_name AS depot_name,
       a.cr_name,
       a.cr_date,
       a.sure_name,
       a.sure_date,
       CASE WHEN ISNULL(a.sure_date, '') BETWEEN CONVERT(VARCHAR(10), DATEADD(DAY, " + days_len + @", GETDATE()) ,126) + ' 00:00:00:000' AND CONVERT(VARCHAR(10), GETDATE() ,126) + ' 23:59:59:888' THEN '是' ELSE '否' END AS iskt
INTO #temp
FROM dbo.u_retail AS a
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
WHERE a.id = @id

/*
    会员名称 vipinfo
*/
ALTER TABLE #temp ADD vipinfo VARCHAR(100)

UPDATE a SET a.vipinfo = '【'+ b.vipcode + '】' + RTRIM(LTRIM(replace(replace(replace(replace(b.name,'-',''),'/',''),'\',''),'?','')))
FROM #temp AS a
INNER JOIN vip_user AS b ON a.vipuser_id = b.id

/*
    本单积分 bd_centum
*/
ALTER TABLE #temp ADD bd_centum NUMERIC(18, 6)

UPDATE a SET a.bd_centum = b.bd_centum
FROM #temp AS a
INNER JOIN (
    SELECT t1.bill_id,SUM(ISNULL(t1.centum,0)) AS bd_centum 
    FROM vip_account_records AS t1 (NOLOCK) 
    INNER JOIN #temp AS t2 ON t1.bill_id = t2.id
    GROUP BY t1.bill_id
) AS b ON b.bill_id = a.id

/*
	数量 znums
	现价金额 xpsums
	结算金额 spsums
	实销金额 fcalcsums
*/
ALTER TABLE #temp ADD znums INT
ALTER TABLE #temp ADD xpsums NUMERIC(18, 6)
ALTER TABLE #temp ADD spsums NUMERIC(18, 6)
ALTER TABLE #temp ADD fcalcsums NUMERIC(18, 6)

UPDATE a SET a.znums = b.znums,a.xpsums = b.xpsums,a.spsums = b.spsums,a.fcalcsums = b.fcalcsums
FROM #temp AS a
INNER JOIN (
	SELECT t2.id,
           SUM(t1.nums) AS znums,
           SUM(t1.x_price * t1.nums) AS xpsums,
           SUM(t1.s_price * t1.nums) AS spsums,
           SUM(t1.fcalcsums) AS fcalcsums
	FROM dbo.u_retailsub AS t1
	INNER JOIN #temp AS t2 ON t1.code = t2.id
	GROUP BY t2.id
) AS b ON a.id = b.id

ALTER TABLE #temp ADD is_min INT

UPDATE a SET a.is_min = b.is_min
FROM #temp AS a
INNER JOIN (
	SELECT t1.code,MAX(CASE WHEN ISNULL(t1.nums,0) < 0 THEN 1 ELSE 0 END) AS is_min
	FROM dbo.u_retailsub AS t1
	INNER JOIN #temp AS t2 ON t1.code = t2.id
	GROUP BY t1.code
) AS b ON a.id = b.code

SELECT * FROM #temp ORDER BY cr_date DESC,code", new { id }));
            }

            return returnEntity;
        }


		/// <summary>
		/// Builds the print payload for one bill. First, the company name is read through a
		/// separate master-database connection. Then the data access fills four temp tables on the
		/// business database, and this method reads them back into one object with keys main_table
		/// and sub_table1 to sub_table3.
		/// </summary>
		[ApiAttr("business.weixin.cashier.retail.print.get", "销售打印格式")]
		public CloudDataEntity GetCashierRetailPrint()
		{
			string companyName = "";
			BLSystem blSystem = new BLSystem();

			// The master connection is disposed before the business connection opens, so the two
			// are never held at once.
			using (DbMaster dbBase = self.GetDbMaster())
			{
				companyName = blSystem.CompanyName(dbBase);
			}

			CloudDataEntity returnEntity = new CloudDataEntity();

			using (DbBase dbBase = self.GetDbBase())
			{
				string id = self.Get("id").Value;

				// The four tables share one per-request base name and differ only by the suffixes
				// M, S, E and K. They must be read on the same dbBase, after GetCashierRetailPrint
				// has filled them.
				string main_table = self.GetTempTable + "M";
				string sub_table = self.GetTempTable + "S";
				string emp_table = self.GetTempTable + "E";
				string skfs_table = self.GetTempTable + "K";

				DARetail darecounting = new DARetail();
				darecounting.GetCashierRetailPrint(dbBase, main_table, sub_table, emp_table, skfs_table, id, companyName);

				DbObject dbPrintData = new DbObject();
				// main_table is read with QueryItem, giving a single object. The three sub tables
				// are arrays holding the detail lines, salesperson rows and payment-method rows,
				// in that order.
				dbPrintData.Add("main_table", dbBase.QueryItem("SELECT * FROM " + main_table + " AS a"));
				dbPrintData.Add("sub_table1", dbBase.Query("SELECT * FROM " + sub_table + " AS a"));
				dbPrintData.Add("sub_table2", dbBase.Query("SELECT * FROM " + emp_table + " AS a"));
				dbPrintData.Add("sub_table3", dbBase.Query("SELECT * FROM " + skfs_table + " AS a"));

				returnEntity.Data = JsonHelper.ModelToJson(dbPrintData);
			}

			return returnEntity;
		}


		/// <summary>
		/// Returns the data access's page-size information for the current store, filtered by
		/// d_type and the start and end times. The page size comes from the PageSize config value,
		/// and int.Parse throws if that value is missing or not an integer.
		/// </summary>
		[ApiAttr("business.weixin.retail.page.get", "获取销售单最大页数")]
		public CloudDataEntity GetRetailPageSize()
		{
			var returnEntity = new CloudDataEntity();

			string d_type = self.Get("d_type").Value;
			string startTime = self.Get("startTime").Value;
			string endTime = self.Get("endTime").Value;
			string screen = self.Get("screen").Value;

			int pagesize = int.Parse(ConfigHelper.GetValue("PageSize"));

			DARetail darecounting = new DARetail();
			using (DbBase dbBase = self.GetDbBase())
			{
				DbObject retailNum = darecounting.getRetailPageSize(dbBase, self.Depot_Id, d_type, startTime, endTime, pagesize);
				returnEntity.Data = JsonHelper.ModelToJson(retailNum);
			}
			return returnEntity;
		}

		/// <summary>
		/// Returns one page of sales or return bills. The client's page number is zero-based, and
		/// RecordCount is computed with the PageSize config value.
		/// </summary>
		[ApiAttr("business.weixin.retail.get", "查询销售/退货")]
		public CloudDataEntity GetRetailInfo()
		{
			CloudDataEntity returnEntity = new CloudDataEntity();

			using (DbBase dbBase = self.GetDbBase())
			{

				DARetail da = new DARetail();

				//分页信息
				DbPageTable pageData = new DbPageTable();
				int pagesize = int.Parse(ConfigHelper.GetValue("PageSize"));
				int pageindex = self.Get("page").ToInt32();
				// The client's page 0 becomes PageIndex 1, page 1 becomes 2, and so on.
				pageData.PageIndex = pageindex + 1;
				pageData = da.GetRetailInfo(dbBase, pageData, self.Params);

				returnEntity.Data = pageData.ToJson();

				// Ceiling division as elsewhere. For example, 41 rows at PageSize 20 give 3 pages.
				returnEntity.RecordCount = (pageData.RecordCount + pagesize - 1) / pagesize;
			}

			return returnEntity;

		}

		/// <summary>
		/// Returns the detail lines of a bill with image names expanded to URLs.
		/// </summary>
		[ApiAttr("business.weixin.retailsub.get", "查询销售/退货明细")]
		public CloudDataEntity GetRetailSubInfo()
		{
			var returnEntity = new CloudDataEntity();
			var data_set = new DbArray();
			var obj_returnData = new DbObject();
			var id = self.Get("id").Value;


			DARetail da = new DARetail();
			using (DbBase dbBase = self.GetDbBase())
			{
				var returnCode = da.getRetailSubInfo(dbBase, id);
				foreach (var row in returnCode)
				{
					// Unlike GetCashierRetailSubInfo, there is no empty check here. A row with an
					// empty image name therefore gets the styleimage folder path itself.
					row.Set("image_url", ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + row.GetString("image_url"));
				}
				returnEntity.Data = JsonHelper.ModelToJson(returnCode);
			}
			return returnEntity;

		}

		/// <summary>
		/// Returns the payment-method rows of a bill exactly as the data access yields them.
		/// </summary>
		[ApiAttr("business.weixin.retailskfs.get", "查询销售/退货收款方式")]
		public CloudDataEntity GetRetailSkfsInfo()
		{
			var returnEntity = new CloudDataEntity();
			var data_set = new DbArray();
			var obj_returnData = new DbObject();
			var id = self.Get("id").Value;


			DARetail da = new DARetail();
			using (DbBase dbBase = self.GetDbBase())
			{
				var returnCode = da.getRetailSkfsInfo(dbBase, id);

				returnEntity.Data = JsonHelper.ModelToJson(returnCode);
			}
			return returnEntity;

		}

		/// <summary>
		/// Performs a whole-order return for the sales bill id. It checks the store's P1114
		/// parameter and runs checkRetail, and it refunds a recorded third-party payment before any
		/// write. It then creates a new return bill under a fresh id, inside one transaction.
		/// Header, style rows (quantity negated), detail lines, salespeople and payment methods are
		/// copied from the original. Totals are recomputed, the bill is marked audited and run
		/// through the audit domain, and redeemed points are reversed and the member account posted
		/// before Commit. Data returns the new bill id, and MessageInfo returns its code.
		/// </summary>
		[ApiAttr("business.weixin.outindent.out", "微信整单退货")]
		public CloudDataEntity SearchVipUserPage()
		{
			CloudDataEntity returnEntity = new CloudDataEntity();


			string id = self.Get("id").Value;
			self.CheckStringParams("销售单号", id, true, 301);



			using (DbBase dbBase = self.GetDbBase())
			{
				DARetail da = new DARetail();
				//id为销售单单号
				var orderId = self.NewId;

				//获取单据主信息
				var orderPart = da.OrderSingleOutIndent(dbBase, id);

				string comment = self.Get("comment").Value;


				//获取门店参数
				DbObject depot_param_json = JsonHelper.JsonToDbObject(dbBase.QueryItem("SELECT paramjson FROM dbo.b_depot where id = @depot_id", new { depot_id = orderPart.GetValue("depot_id") }).GetString("paramjson"));

				// true blocks the return. When P1114 is blank, the default true applies, so the
				// return proceeds only when the store sets P1114 to a value that GetBoolean reads
				// as false.
				bool is_flag_par = true;//销售单整单退货参数默认不允许整单退货
				if (!string.IsNullOrWhiteSpace(depot_param_json.GetString("P1114")))
				{
					is_flag_par = depot_param_json.GetBoolean("P1114");
				}

				if (is_flag_par)//不允许退货
				{
					self.ShowRaiseMessage("店铺参数【P1114】控制，不允许整单退货！");
				}

				//验证是否可退货
				da.checkRetail(dbBase, id);

				#region 支付接口处理----单据订单退款

				// The refund branch runs only when the original bill recorded a pay_hx_number. The
				// refund call comes before BeginTransaction below, so it is not part of the
				// transaction committed at the end.
				if (!string.IsNullOrEmpty(orderPart.GetString("pay_hx_number")))
				{
					DbObject hxPay = da.Get_hx_micropay(dbBase, id);
					if (hxPay != null && hxPay.Count > 0)
					{
						DbObject refundParams = new DbObject();
						// zhx_retid ties the refund to the new return bill's id. zhx_ret_sjid is a
						// separate fresh id. zhx_old_sjid and pay_sums come from the original
						// payment record's outOrderNo and RtransAmount.
						refundParams.Set("zhx_retid", orderId);
						refundParams.Set("zhx_ret_sjid", self.NewId);
						refundParams.Set("code", id);
						refundParams.Set("zhx_old_sjid", hxPay.GetString("outOrderNo"));
						refundParams.Set("pay_sums", hxPay.GetString("RtransAmount"));
						refundParams.Set("depot_id", self.Depot_Id);
						refundParams.Set("refundReason", hxPay.GetString("code") + "整单退货");
						//超过90天的交易需传原交易日期
						if ((self.GetDate - hxPay.GetDateTime("sure_date")).TotalDays > 90)
						{
							refundParams.Set("oriTradeDate", hxPay.GetString("sure_date"));
						}
						BLRetailHxPay blRetailHxPay = new BLRetailHxPay();
						// The refund also receives a log connection from GetDbLog. A failed result
						// stops the return through ShowRaiseMessage, with the provider message
						// appended.
						CloudDataEntity refundResult = blRetailHxPay.UnitedtradeRefund(dbBase, self.GetDbLog(), refundParams);
						if (!refundResult.Success)
						{
							Self.ShowRaiseMessage("环迅支付退款失败," + refundResult.MessageInfo);
						}
					}
					else
					{
						Self.ShowRaiseMessage("环迅支付退款失败,未能获取原始单据,请核查!");
					}
				}

				#endregion

				//获取新单号
				var formBill = new DASystemFormBill();
				// The new bill code is drawn for form type fe_Retail under the current user and
				// the new bill id, before the transaction begins.
				string code = formBill.GetID(dbBase, EnumFormType.fe_Retail, this.self.UserInfo.GetString("userid"), orderId);



				// Every insert and update from here to Commit runs inside this transaction on
				// dbBase. The header inserted next copies the original's totals, but UpdateSummany
				// below replaces the quantity and amount totals with values summed from the new
				// lines.
				dbBase.BeginTransaction();
				//生成单据主信息
				da.Add(dbBase, new
				{
					//单据编号
					id = orderId,
					states = 0,
					code = code,
					//流水单号
					bill = orderPart.GetValue("bill"),
					selltype = orderPart.GetValue("selltype"),
					//零售退货
					d_type = enum_u_retail_d_type.r_Cash_Return_Sale,
					//门店
					depot_id = orderPart.GetValue("depot_id"),
					//会员
					vipuser_id = orderPart.GetValue("vipuser_id"),
					//零售日期
					set_date = self.GetDate,

					//	数量
					znums = orderPart.GetValue("znums"),
					//	结算金额
					spsums = orderPart.GetValue("spsums"),
					//	现价金额
					xpsums = orderPart.GetValue("xpsums"),
					//	吊牌金额
					jcsums = orderPart.GetValue("jcsums"),
					//	进价金额(成本额)
					jpsums = orderPart.GetValue("jpsums"),

					//	手工优惠
					ssums = orderPart.GetValue("ssums"),
					//	促销优惠
					cxsums = orderPart.GetValue("cxsums"),
					//	抹零金额
					xjprice = orderPart.GetValue("xjprice"),
					//	整零折扣优惠
					zlsums = orderPart.GetValue("zlsums"),
					xssums = orderPart.GetValue("xssums"),
					//	实销金额
					fcalcsums = orderPart.GetValue("fcalcsums"),
					//	vip余额
					vip_balance = orderPart.GetValue("vip_balance"),
					vip_waysums = orderPart.GetValue("vip_waysums"),

					sure_date = self.GetDate,
					retail_class = orderPart.GetValue("retail_class"),
					retail_weather = orderPart.GetValue("retail_weather"),
					retail_temperature = orderPart.GetValue("retail_temperature"),
					retail_receipt = orderPart.GetValue("retail_receipt"),
					retail_card = orderPart.GetValue("retail_card"),
					//原销售单
					old_id = id,
					old_code = orderPart.GetString("code"),
					comment = "微信小程序销售单【" + orderPart.GetString("code") + "】整单商品退货",
					check_code = 0,
					checkout = 0,
					pause = 1,
					cr_date = self.GetDate,
					cr_name = self.UserInfo.GetString("username"),
					cr_code = self.UserInfo.GetString("userid"),
					dk_use = orderPart.GetBoolean("dk_use"),
					dk_centum = orderPart.GetDecimal("dk_centum"),
					retail_end = 1,
					retail_act = 0,
					p_id = orderPart.GetValue("by_emp_set"),
					nocentum = orderPart.GetValue("nocentum")
				});

				
				//生成单据详细表（零售退货明细 u_retailsub）
				DbObject objStyle = new DbObject();

				// Style rows are copied first because the detail lines inserted afterwards link to
				// the new style row ids.
				var orderPartStyle = da.OrderSingleOutIndentStyle(dbBase, id);

				foreach (var b1 in orderPartStyle)
				{
					var style_id = self.NewId;

					// objStyle maps each original style row id to its new id. The detail lines
					// below look up their style_code in it to get the matching new style row.
					objStyle.Set(b1.GetString("id"), style_id);

					// Each style row is stored with states -2 and its quantity negated. For
					// example, nums 3 becomes -3.
					da.AddStyle(dbBase, new
					{
						id = style_id,
						code = orderId,
						states = -2,
						boxid = b1.GetValue("boxid"),
						style_id = b1.GetValue("style_id"),
						nums = b1.GetInt32("nums") * -1,
						j_cost = b1.GetValue("j_cost"),
						j_price = b1.GetValue("j_price"),
						x_price = b1.GetValue("x_price"),
						discount = b1.GetValue("discount"),
						s_price = b1.GetValue("s_price"),
						comment = b1.GetValue("comment"),
					});
				}

				var orderPartSub = da.OrderSingleOutIndentSub(dbBase, id);
				foreach (var b1 in orderPartSub)
				{
					// Each detail line gets a fresh id, points to the return bill through code,
					// and is flagged back = true. The salesperson on the line comes from emp_id as
					// p_id.
					da.AddSub(dbBase, new
					{
						id = self.NewId,
						code = orderId,
						//关联款式表ID
						style_id = objStyle.GetString(b1.GetString("style_code")),
						clothing_id = b1.GetValue("clothing_id"),
						nums = b1.GetValue("nums"),
						j_cost = b1.GetValue("j_cost"),
						j_price = b1.GetValue("j_price"),
						x_price = b1.GetValue("x_price"),
						discount = b1.GetValue("discount"),
						s_price = b1.GetValue("s_price"),
						fcalcprice = b1.GetValue("fcalcprice"),
						fssums = b1.GetValue("fssums"),
						fcalcsums = b1.GetValue("fcalcsums"),
						back = true,

						vipcentum = b1.GetValue("vipcentum"),
						vipdiscount = b1.GetValue("vipdiscount"),
						comment = b1.GetValue("comment"),
						vips_price = b1.GetValue("vips_price"),
						p_id = b1.GetValue("emp_id"),
						cr_date = self.GetDate,
						cr_name = self.UserInfo.GetString("username")

					});
				}

				//营业员设置
				var orderPartEmp = da.OrderSingleOutIndentEmp(dbBase, id);
				// Salesperson rows are copied to the return bill, with each row's sums stored as
				// p_require.
				foreach (var b1 in orderPartEmp)
				{
					da.AddEmp(dbBase, new
					{
						id = self.NewId,
						code = orderId,   //记得对应回记录id
						p_id = b1.GetValue("emp_id"),
						p_require = b1.GetValue("sums"),
						comment = b1.GetValue("comment"),
						cr_date = self.GetDate,
						cr_name = self.UserInfo.GetString("username")
					});
				}

				//收款方式添加
				var orderPartSkfs = da.OrderSingleOutIndentSkfs(dbBase, id);
				// Payment-method rows are copied with their amounts and the byfcalc and bycard
				// flags, each under a fresh id.
				foreach (var b1 in orderPartSkfs)
				{
					da.AddSkfs(dbBase, new
					{
						id = self.NewId,
						code = orderId,   //记得对应回记录id
						skfs_id = b1.GetValue("skfs_id"),
						sums = b1.GetValue("sums"),
						comment = b1.GetValue("comment"),
						byfcalc = b1.GetValue("byfcalc"),
						bycard = b1.GetValue("bycard"),
						cr_date = self.GetDate,
						cr_name = self.UserInfo.GetString("username")
					});
				}

				//汇总本单
				var orderSummary = da.GetRetailSummany(dbBase, orderId);

				// Recomputes znums, spsums, jcsums, xpsums and jpsums from the lines just inserted
				// for the return bill. The recomputed values overwrite the totals copied from the
				// original header.
				da.UpdateSummany(dbBase, new
				{
					znums = orderSummary.GetValue("znums"),
					spsums = orderSummary.GetValue("spsums"),
					jcsums = orderSummary.GetValue("jcsums"),
					xpsums = orderSummary.GetValue("xpsums"),
					jpsums = orderSummary.GetValue("jpsums")
				}, orderId);

				// The time is captured once and passed to the audit below. The status update that
				// follows marks the new bill with states 2, checkout 1 and retail_act 1, and fills
				// the creator, auditor and send fields with the current user and time.
				var dt_date = self.GetDate;

				//更新销售单——流程设置
				da.edit_status(dbBase, new
				{
					states = 2,
					checkout = 1,
					cr_code = this.self.UserInfo.GetString("userid"),
					cr_name = this.self.UserInfo.GetString("username"),
					cr_date = self.GetDate,
					retail_act = 1,
					sure_code = this.self.UserInfo.GetString("userid"),
					sure_name = this.self.UserInfo.GetString("username"),
					sure_date = self.GetDate,
					send_date = self.GetDate,
					editname = this.self.UserInfo.GetString("username"),
					pause = 1
				}, new { id = orderId });



				// 审核
				BLFormSureDomain _blFormSureDomain = new BLFormSureDomain(self.Params, dbBase);
				// The return bill is audited with fs_Sure, using the date captured above, inside
				// the same transaction.
				_blFormSureDomain.ChkSureRetail(EnumFormSureType.fs_Sure, orderId, dt_date, "");


				//冲销本单积分换购消耗的会员积分
				if (orderPart.GetBoolean("dk_use") && orderPart.GetDecimal("dk_centum") != 0)
				{
					CloudParamEntity cloudParamEntity = self.Params;
					cloudParamEntity.UserId = this.self.UserInfo.GetString("userid");
					cloudParamEntity.UserName = this.self.UserInfo.GetString("username");
					DSVipUser dsVipUser = new DSVipUser(cloudParamEntity);
					// The points spent in the original redemption are posted back as a negative
					// change. For example, dk_centum 200 is passed as -200. This runs only when
					// dk_use is set and dk_centum is non-zero.
					dsVipUser.SetCentum(dbBase, orderPart.GetString("vipuser_id"), -1 * orderPart.GetDecimal("dk_centum"), "积分换购", "积分换购", "");


				}

				BLVipAccountDomain _blVipAccountDomain = new BLVipAccountDomain(self.Params);
				// The member account posting for the return bill runs last, just before Commit.
				_blVipAccountDomain.RetailSure(dbBase, orderId);

				dbBase.Commit();

				// Data carries the new bill's id and MessageInfo its code, not the original's.
				returnEntity.Data = orderId;
				returnEntity.MessageInfo = code;

			}

			return returnEntity;

		}



		/// <summary>
		/// Looks up a sales bill by its code, not its id, and fails with ResultException when no
		/// row is found. It then runs the same checkRetail validation as the whole-order return and
		/// returns the bill id, which can be passed on to the return route.
		/// </summary>
		[ApiAttr("business.weixin.outindent.chk", "微信整单退货检查")]
		public CloudDataEntity CheckOrder()
		{
			CloudDataEntity returnEntity = new CloudDataEntity();

			using (DbBase dbBase = self.GetDbBase())
			{

				string code = self.Get("code").Value;
				self.CheckStringParams("销售单号", code, true, 301);


				DARetail da = new DARetail();

				var order = da.getOrder(dbBase, code);

				if (order.Count == 0)
				{
					throw new Cloud.Public.Entity.ResultException("销售单不存在！");
				}

				string id = order.GetString("id");

				da.checkRetail(dbBase, id);

				returnEntity.Data = id;
			}
			return returnEntity;

		}

		/// <summary>
		/// Returns one page of per-style sales rows. pageindex is used unchanged, image names are
		/// expanded for every row, and RecordCount is a page count based on the PageSize config
		/// value.
		/// </summary>
		[ApiAttr("business.weixin.retailstyle.report.page.get", "分页查询获取销售款式")]
		public CloudDataEntity GetStockStyle()
		{
			CloudDataEntity returnEntity = new CloudDataEntity();

			using (DbBase dbBase = self.GetDbBase())
			{
				//获取接口数据
				DARetail da = new DARetail();

				//分页信息
				DbPageTable pageData = new DbPageTable();
				int pagesize = int.Parse(ConfigHelper.GetValue("PageSize"));
				int pageindex = self.Get("pageindex").ToInt32();
				pageData.PageIndex = pageindex;
				pageData = da.GetStyleRetailInfo(dbBase, pageData, self.Params);

				foreach (DbObject b in pageData.Data)//迭代更新款图片路径
				{
					// Every row is rewritten with no empty check, so a missing image name leaves
					// the bare folder path.
					b.Set("image_url", ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + b.GetString("image_url"));
				}

				returnEntity.Data = pageData.ToJson();
				returnEntity.RecordCount = (pageData.RecordCount + pagesize - 1) / pagesize;

			}
			return returnEntity;

		}

		/// <summary>
		/// Passes all request parameters to GetByStyleSubRetail and returns its result unpaged.
		/// </summary>
		[ApiAttr("business.weixin.retail.report.item.get", "按款式查询获取库存")]
		public CloudDataEntity GetByStyleSubStock()
		{
			CloudDataEntity returnEntity = new CloudDataEntity();

			//获取接口数据
			using (DbBase dbBase = self.GetDbBase())
			{
				DARetail da = new DARetail();

				var dataStock = da.GetByStyleSubRetail(dbBase, self.Params);

				returnEntity.Data = JsonHelper.ModelToJson(dataStock);

			}
			return returnEntity;

		}
		/// <summary>
		/// 订单转零售单
		/// </summary>
		/// <param name="id">订单id</param>
		/// <returns>零售单id</returns>
		private CloudDataEntity OrderToRetail(DbBase db, string id)
		{

			// Converts an order into a retail bill on the caller's connection and returns the new
			// bill id in Data and its code in MessageInfo. It opens no transaction of its own.
			CloudDataEntity result = new CloudDataEntity();

			DAOrder _da = new DAOrder();
			DASystemFormBill _form = new DASystemFormBill();

			DbObject order = _da.GetOrder(db, id);
			// NewId is evaluated once when this object is built. data.id is then reused as the
			// code of every child row below, and GetID draws the bill code for fe_Retail keyed by
			// the order id. The new bill takes d_type 0 and keeps the order's set_date.
			var data = new
			{
				//单据编号
				id = self.NewId,
				states = 0,
				order_id = id,
				code = _form.GetID(db, EnumFormType.fe_Retail, this.self.UserInfo.GetString("userid"), id),
				bill = order.GetValue("bill"),
				selltype = order.GetValue("selltype"),
				d_type = 0,
				depot_id = order.GetValue("depot_id"),
				vipuser_id = order.GetValue("vipuser_id"),
				viptype_id = order.GetValue("viptype_id"),
				set_date = order.GetValue("set_date"),
				znums = order.GetValue("znums"),
				spsums = order.GetValue("spsums"),
				xpsums = order.GetValue("xpsums"),
				jcsums = order.GetValue("jcsums"),
				jpsums = order.GetValue("jpsums"),

				ssums = order.GetValue("ssums"),
				cxsums = order.GetValue("cxsums"),
				xjprice = order.GetValue("xjprice"),
				zlsums = order.GetValue("zlsums"),
				xssums = order.GetValue("xssums"),
				fcalcsums = order.GetValue("fcalcsums"),
				yhsums = order.GetValue("yhsums"),

				vip_balance = order.GetValue("vip_balance"),
				vip_waysums = order.GetValue("vip_waysums"),

				sure_date = this.self.GetDate,
				retail_class = order.GetValue("retail_class"),
				retail_weather = order.GetValue("retail_weather"),
				retail_temperature = order.GetValue("retail_temperature"),
				retail_receipt = order.GetValue("retail_receipt"),
				retail_card = order.GetValue("retail_card"),
				comment = order.GetValue("comment"),
				checkout = 0,
				pause = 0,
				cr_date = this.self.GetDate,
				cr_name = this.self.UserInfo.GetString("username"),
				cr_code = this.self.UserInfo.GetString("userid")
			};

			_da.@add(db, data);
			//生成单据详细表（销售单明细 u_retailsub）
			var detailResult = _da.GetOrderSub(db, id);
			// ToList is needed here: without it, each enumeration would call self.NewId again. The
			// join below and the style insert loop would then see different ids for the same style
			// row. The rows are ordered by styleid.
			var resultStyle = (from t1 in detailResult.OrderBy(a => a.GetString("styleid"))
							  select new { id = self.NewId, states = t1.GetInt32("states"), boxid = t1.GetValue("boxid"), style_id = t1.GetString("style_id"), code = data.id, nums = t1.GetInt32("nums"), j_cost = t1.GetValue("j_cost"), j_price = t1.GetValue("j_price"), x_price = t1.GetValue("x_price"), s_price = t1.GetValue("s_price"), discount = t1.GetValue("discount"), comment = t1.GetValue("comment") }).ToList();

			// Detail rows are matched to style rows by boxid. style_code keeps the original
			// style_id, and that value is what the insert below passes.
			var resultType = from t1 in resultStyle
							 join t2 in detailResult on t1.boxid equals t2.GetValue("boxid")
							 select new { id = self.NewId, styleid = t1.id, style_code = t1.style_id, code = data.id, clothing_id = t2.GetValue("clothing_id"), nums = t2.GetInt32("nums"), j_cost = t2.GetDecimal("j_cost"), j_price = t2.GetDecimal("j_price"), x_price = t2.GetDecimal("x_price"), discount = t2.GetDecimal("discount"), s_price = t2.GetDecimal("s_price"), fcalcprice = t2.GetDecimal("fcalcprice"), fssums = t2.GetDecimal("fssums"), fcalcsums = t2.GetDecimal("fcalcsums"), back = t2.GetValue("back"), vipcentum = t2.GetValue("vipcentum"), vipdiscount = t2.GetValue("vipdiscount"), vips_price = t2.GetValue("vips_price"), cr_name = t2.GetValue("cr_name"), cr_date = t2.GetValue("cr_date"), comment = t2.GetValue("comment"), emp_id = t2.GetValue("emp_id") };

			foreach (var item in resultType)
			{
				_da.AddRetailSub(db, new
				{
					item.id,
					item.code,
					item.style_code,
					item.clothing_id,
					item.nums,
					item.j_cost,
					item.j_price,
					item.x_price,
					item.discount,
					item.s_price,
					item.fcalcprice,
					item.fssums,
					item.fcalcsums,
					item.back,
					item.vipcentum,
					item.vips_price,
					item.cr_date,
					item.cr_name,
					item.comment,
					item.emp_id
				});
			}
			//STATES的值来自于款式表的明细
			int line_val = 1;
			foreach (var item in resultStyle)
			{
				_da.AddRetailStyle(db, new
				{
					item.id,
					item.states,
					boxid = "L" + line_val.ToString().PadLeft(5, '0'),
					item.style_id,
					item.code,
					item.nums,
					item.j_cost,
					item.j_price,
					item.x_price,
					item.s_price,
					item.discount,
					item.comment
				});

				line_val += 1;
			}

			//生成单据详细表（收款方式 u_retailskfs）
			var resultSkfs = _da.GetRetailSkfs(db, id);
			// Payment-method rows are copied from the order to the new bill, each under a fresh id
			// and stamped with the current user and time.
			foreach (var item in resultSkfs)
			{
				_da.AddRetailSkfs(db, new
				{
					id = self.NewId,
					code = data.id,
					skfs_id = item.GetValue("skfs_id"),
					sums = item.GetValue("sums"),
					bycard = item.GetValue("bycard"),
					comment = item.GetValue("comment"),
					cr_name = self.UserInfo.GetString("username"),
					cr_date = this.self.GetDate,
					byfcalc = item.GetValue("byfcalc")

				});
			}

			//	u_retailemp

			var resultEmp = _da.GetRetailEmp(db, id);
			// Salesperson rows are copied, with each row's sums stored as p_require.
			foreach (var item in resultEmp)
			{
				_da.AddRetailEmp(db, new
				{
					id = self.NewId,
					code = data.id,
					p_id = item.GetValue("emp_id"),
					p_require = item.GetValue("sums"),
					comment = item.GetValue("comment"),
					cr_name = self.UserInfo.GetString("username"),
					cr_date = this.self.GetDate
				});
			}

			//	u_retailsalespro
			var resultPromote = _da.GetRetailPromote(db, id);
			// Promotion rows are copied with their promotion, activity, ticket and points values.
			foreach (var item in resultPromote)
			{


				_da.AddRetailPromote(db, new
				{
					id = self.NewId,
					code = data.id,
					salespro_id = item.GetValue("salespro_id"),
					salesact_id = item.GetValue("salesact_id"),
					cxsums = item.GetValue("cxsums"),
					givenums = item.GetValue("givenums"),
					ticket_id = item.GetValue("ticket_id"),
					centum = item.GetValue("centum")
				});
			}




			//	u_retailsalesprosub
			var resultPromoteSub = _da.GetRetailPromoteSub(db, id);
			// Promotion detail rows per item are copied, including their own boxid values, which
			// are not renumbered like the style rows.
			foreach (var item in resultPromoteSub)
			{
				_da.AddRetailPromoteSub(db, new
				{
					id = self.NewId,
					code = data.id,
					salesact_id = item.GetValue("salesact_id"),
					clothing_id = item.GetValue("clothing_id"),
					nums = item.GetValue("nums"),
					x_price = item.GetValue("x_price"),
					discount = item.GetValue("discount"),
					s_price = item.GetValue("s_price"),
					spsums = item.GetValue("spsums"),
					cxdis = item.GetValue("cxdis"),
					cxs_price = item.GetValue("cxs_price"),
					cxsums = item.GetValue("cxsums"),
					boxid = item.GetValue("boxid")
				});
			}

			//	u_retailsalespropro
			var resultPromotePro = _da.GetRetailPromotePro(db, id);
			// Per-promotion totals are copied unchanged to the new bill.
			foreach (var item in resultPromotePro)
			{

				_da.AddRetailPromotePro(db, new
				{
					id = self.NewId,
					code = data.id,
					salespro_id = item.GetValue("salespro_id"),
					znums = item.GetValue("znums"),
					spsums = item.GetValue("spsums"),
					cxsums = item.GetValue("cxsums"),
					yhsums = item.GetValue("yhsums"),
					sc_scale = item.GetValue("sc_scale"),
					pricetype = item.GetValue("pricetype")
				});
			}


			//汇总本单
			var resultSummary = _da.GetRetailSummany(db, data.id);
			// The bill's quantity and amount totals are recomputed from the inserted lines and
			// overwrite the values copied from the order header.
			_da.UpdateSummany(db, new
			{
				znums = resultSummary.GetValue("znums"),
				spsums = resultSummary.GetValue("spsums"),
				jcsums = resultSummary.GetValue("jcsums"),
				xpsums = resultSummary.GetValue("xpsums"),
				jpsums = resultSummary.GetValue("jpsums")
			}, data.id);

			//更新销售单流程设置
			string cr_code = this.self.UserInfo.GetString("userid");
			string cr_name = this.self.UserInfo.GetString("username");
			// The audit below is dated with the order's set_date, not the current time; the
			// whole-order return, by contrast, uses the current time.
			DateTime edit_date = order.GetDateTime("set_date");
			// The new bill is marked with states 2, checkout 1 and send_code 1, and the current
			// user is recorded as creator, auditor and editor.
			_da.edit_status(db, new
			{
				states = 2,
				checkout = 1,
				cr_code,
				cr_name,
				cr_date = this.self.GetDate,
				send_code = 1,
				sure_code = cr_code,
				sure_name = cr_name,
				sure_date = this.self.GetDate,
				send_date = this.self.GetDate,
				edit_user = cr_name
			}, new { id = data.id });

			//审核
			BLFormSureDomain _blFormSureDomain = new BLFormSureDomain(self.Params, db);
			// Audit runs last, after all child rows and totals exist for data.id.
			_blFormSureDomain.ChkSureRetail(EnumFormSureType.fs_Sure, data.id, edit_date, "");

			result.Data = data.id;
			result.MessageInfo = data.code;
			return result;
		}







	}
}
