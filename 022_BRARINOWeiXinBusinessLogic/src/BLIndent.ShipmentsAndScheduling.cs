/*
 * Serves wholesale indent data to the WeiXin client: the shipments raised from an indent, one
 * shipment's line items grouped per SKU, live express tracking, a stock shortfall check, and
 * scheduling views in three layouts. Every endpoint reads its arguments from base.self, checks the
 * document id, opens one DbBase for the call, and returns a CloudDataEntity whose Data is a JSON
 * string. Indents reach shipments through u_quota: u_sell.cz_id points to a u_quota row, and that
 * row's cz_id is the indent id. The stock check and scheduling endpoints first have DAIndent fill
 * a per-request temp table, then page it with PageQuery and send it with a column layout for the
 * client grid.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Cloud.NetPay.Entity;
using Cloud.Public;
using Cloud.Public.BusinessLogic;
using Cloud.Public.BusinessLogic.tools;
using Cloud.Public.DataAccess;
using Cloud.Public.Domain;
using Cloud.Public.Entity;

using BRARINO.WeiXin.DataAccess;

namespace BRARINO.WeiXin.BusinessLogic
{
    /// <summary>
    /// 需求单
    /// </summary>
    public partial class BLIndent : BaseBusiness
    {
        #region 批发——需求下的发货单数据列表
        /// <summary>
        /// Lists every u_sell shipment linked to the indent through u_quota, each with a pick or
        /// ship status text. It returns {bysell, data}, where bysell tells the client whether the
        /// indent has any shipment yet.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.indentbysell.get", "获取需求对应的发货单数据")]
        public CloudDataEntity GetIndentBySellInfo()
        {
            CloudDataEntity resultEntity = new CloudDataEntity();
            string id = base.self.Get("id").Value;

            // The id is checked before any database work, so a blank id never opens a connection.
            base.self.CheckStringParams("单据编号", id, true, 301);

            using (DbBase dbBase = base.self.GetDbBase())
            {
                DAIndent daIndent = new DAIndent();

                // Loads the indent so that an unknown or deleted id is reported before the
                // shipment query runs. Later queries bind the id read back from this row, not the
                // raw request value.
                DbObject indedntInfo = dbBase.QueryItem("SELECT * FROM u_indent WHERE id = @id", new
                {
                    id = id
                });

                if (indedntInfo.IsEmpty())
                {
                    base.self.ShowRaiseMessage("单据已删除，不允许此操作！");
                }

                // When system parameter P1001309 is on, only the employee assigned to the indent's
                // customer may see its shipments. When it is off, any caller who gets this far
                // receives the list.
                if (base.self.SystemParams.GetBoolean("P1001309"))
                {
                    DbObject customerDbobj = dbBase.QueryItem(@"SELECT a.customer_id FROM u_indent AS a WHERE a.id = @id"
                    , new
                    {
                        id = indedntInfo.GetString("id")
                    });
                    // An indent whose customer_id is blank or whitespace skips the employee check
                    // entirely, even with the parameter on.
                    string customer_id = customerDbobj.GetString("customer_id");

                    if (!String.IsNullOrWhiteSpace(customer_id))
                    {
                        // Joins the customer to b_employe, so the comparison below only uses an
                        // employee id that exists in b_employe.
                        DbObject employeInfo = dbBase.QueryItem(@"SELECT b.id AS employe_id
FROM dbo.h_customer AS a 
INNER JOIN dbo.b_employe AS b ON a.employe_id = b.id 
WHERE a.id = @customer_id", new
                        {
                            customer_id = customer_id
                        });

                        // This is an ordinal string comparison with the logged-in user's id. A
                        // mismatch throws ResultException, which aborts the request instead of
                        // returning an error entity.
                        if (employeInfo.GetString("employe_id") != base.self.UserInfo.GetString("id"))
                        {
                            throw new ResultException("系统参数控制【P1001309】，客户专属导购与登陆账号不一致！");
                        }

                    }
                }

                // Copies every matching shipment into #temp_data. The LEFT JOIN to u_sellpick sets
                // jh_states to 0 when no pick row exists. The UPDATEs then run in order, and a
                // later one overwrites an earlier one. Example: states=1, byselljh=0, jh_states=1
                // gets '待发货' and then '捡货中'. states=2 gets '已发货', and the pick updates skip it
                // because they need states<2. A row with byselljh not 0 and states below 2 keeps
                // an empty text. The final update gives '物流已提' to any shipment with an express row
                // in state 1, whatever its earlier text.
                DbArray sellList = dbBase.Query(@"
IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
SELECT '选择' AS handle,
       '查询明细' AS handle1,
       CAST(a.id AS VARCHAR(100)) AS id,
       a.code,
       a.znums,
       a.comment,
	   a.states,
	   ISNULL(a.byselljh, 0) AS byselljh,
	   ISNULL(e.states, 0) AS jh_states,
       CAST('' AS VARCHAR(100)) AS jh_states_text,
       CASE WHEN ISNULL(a.sure, 0) = 0 THEN '否' ELSE '是' END AS sure,
       a.sure_name,
       a.sure_date
INTO #temp_data
FROM dbo.u_sell AS a
INNER JOIN dbo.u_quota AS b ON a.cz_id = b.id
LEFT JOIN dbo.u_sellpick e ON a.id = e.code
WHERE b.cz_id = @id

UPDATE a SET a.jh_states_text = '待发货' 
FROM #temp_data AS a 
WHERE a.byselljh = 0

UPDATE a SET a.jh_states_text = '已发货' 
FROM #temp_data AS a 
WHERE a.states = 2

UPDATE a SET a.jh_states_text = '待捡货' 
FROM #temp_data AS a 
WHERE a.states < 2 AND a.byselljh = 0 AND a.jh_states = 0

UPDATE a SET a.jh_states_text = '捡货中' 
FROM #temp_data AS a 
WHERE a.states < 2 AND a.byselljh = 0 AND a.jh_states = 1

UPDATE a SET a.jh_states_text = '捡货完毕' 
FROM #temp_data AS a 
WHERE a.states < 2 AND a.byselljh = 0 AND a.jh_states = 2

UPDATE a SET a.jh_states_text = '物流已提' 
FROM #temp_data AS a
INNER JOIN u_express AS b ON a.id = b.cz_id
WHERE ISNULL(b.states, 0) = 1

SELECT * FROM #temp_data", new
                {
                    id = indedntInfo.GetString("id")
                });

                // bysell is true exactly when at least one shipment row came back. With no
                // shipments the call still succeeds, sending bysell false and an empty data array
                // instead of null.
                if (sellList.Count > 0)
                {
                    DbObject resultObj = new DbObject();
                    resultObj.Add("bysell", true);
                    resultObj.Add("data", sellList);
                    resultEntity.Data = JsonHelper.ModelToJson(resultObj);
                }
                else
                {
                    DbObject resultObj = new DbObject();
                    resultObj.Add("bysell", false);
                    resultObj.Add("data", new DbArray());
                    resultEntity.Data = JsonHelper.ModelToJson(resultObj);
                }
            }
            return resultEntity;
        }
        #endregion

        #region 批发——发货单对应的配发明细数据
        /// <summary>
        /// Returns one row per clothing SKU for a single source document. It sums the line
        /// quantities and adds style, colour and size details and a full image URL.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.indentbysell.sub.get", "获取需求对应的发货单明细数据")]
        public CloudDataEntity GetIndentBySellSubInfo()
        {
            CloudDataEntity resultEntity = new CloudDataEntity();
            string id = base.self.Get("id").Value;
            base.self.CheckStringParams("单据编号", id, true, 301);
            // d_type_name chooses which line table the document id is looked up in. It is
            // optional: it is not checked like id.
            string isPClothing = base.self.Get("d_type_name").Value;

            using (DbBase dbBase = base.self.GetDbBase())
            {
                DAIndent daIndent = new DAIndent();


                // The default is u_sellsub. Three document type names switch to u_movesub,
                // u_msellsub or u_ordersub. The names differ from one another, so at most one of
                // the separate if blocks matches, and any other value, including empty, keeps
                // u_sellsub.
                string sellSubTable = "u_sellsub";
                if (isPClothing == "(同)店调")
                {
                    sellSubTable = "u_movesub";
                }

                if (isPClothing == "(跨)店调")
                {
                    sellSubTable = "u_msellsub";
                }

                if (isPClothing == "订单")
                {
                    sellSubTable = "u_ordersub";
                }

                // #temp_main copies the document's lines, matching code = id, and leaves fh_nums
                // null. #temp_summery then groups them by clothing_id: SUM(nums) becomes fh_nums
                // and MAX takes one value for each other column. Example: two lines for SKU 7 with
                // nums 3 at s_price 50 and nums 2 at s_price 45 become one row with fh_nums 5,
                // s_price 50 and spsums 250. The inner joins drop SKUs that have no matching
                // style, colour or size row. xuhao numbers the rows in the same order as the final
                // ORDER BY. The last CASE gives fh_nums again, as NULL where the sum is 0.
                DbArray dataList = dbBase.Query(@"IF OBJECT_ID('tempdb..#temp_main')<>0 DROP TABLE #temp_main
CREATE TABLE #temp_main
(
	sub_id VARCHAR(50),
	clothing_id BIGINT,
	nums INT,
	x_price NUMERIC(18,6),
	j_price NUMERIC(18,6),
	discount NUMERIC(18,6),
	s_price NUMERIC(18,6),
	comment VARCHAR(300),
	fh_nums INT
)

INSERT INTO #temp_main(sub_id,clothing_id,nums,x_price,j_price,discount,s_price,comment)
SELECT a.id,a.clothing_id,a.nums,a.x_price,a.j_price,a.discount,a.s_price,a.comment
FROM " + sellSubTable + @" AS a
WHERE a.code = @id

IF OBJECT_ID('tempdb..#temp_summery')<>0 DROP TABLE #temp_summery
SELECT MAX(a.sub_id) AS sub_id,a.clothing_id,MAX(comment) AS comment,MAX(a.x_price) AS x_price,MAX(a.j_price) AS j_price,
       MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,SUM(a.nums) AS fh_nums
INTO #temp_summery
FROM #temp_main AS a
GROUP BY a.clothing_id

SELECT ROW_NUMBER() OVER(ORDER BY c.styleid,d.colorid,e.showorder,e.sizeid) AS xuhao,
       a.sub_id,c.styleid AS code,CAST(b.color_id AS VARCHAR(50)) AS color_id,d.colorid,d.colorname,a.discount,
	   CAST(b.style_id AS VARCHAR(50)) AS id,a.j_price,c.s_name AS name,a.fh_nums,
       a.s_price,c.styleid+'、'+c.s_name AS show_name,CAST(b.size_id AS VARCHAR(50)) AS size_id, 
       e.sizeid, e.sizename,a.s_price * a.fh_nums AS spsums,CAST(b.style_id AS VARCHAR(50)) AS style_id,
       c.styleid +' '+c.s_name AS styleid, a.x_price,c.image_url,a.comment,
       CASE WHEN ISNULL(a.fh_nums, 0) != 0 THEN a.fh_nums END AS fh_nums
FROM #temp_summery AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
INNER JOIN dbo.b_style AS c ON b.style_id = c.id
INNER JOIN dbo.b_color AS d ON b.color_id = d.id
INNER JOIN dbo.b_size AS e ON b.size_id = e.id
ORDER BY c.styleid,d.colorid,e.showorder,e.sizeid;", new
                {
                    id = id
                });

                // Turns stored image names into absolute URLs using the UpdateUrl config value and
                // the styleimage upload folder. Rows with an empty or null image_url keep it as
                // is, so the client can tell when no image exists.
                foreach (DbObject item in dataList)
                {
                    if (item.GetString("image_url") != "" && item.GetString("image_url") != null)
                    {
                        item.Set("image_url", ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + item.GetString("image_url"));
                    }
                }

                resultEntity.Data = JsonHelper.ModelToJson(dataList);
            }

            return resultEntity;
        }
        #endregion

        /// <summary>
        /// Finds a shipment to track and forwards the tracking query to the
        /// business.exp.status.query service through PostHelper. It passes back that service's
        /// data, or its error message.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.logistics.express.get", "获取配发物流快递实时路径数据")]
        public CloudDataEntity GetLogisticsExpressInfo()
        {
            CloudDataEntity resultEntity = new CloudDataEntity();
            string id = base.self.Get("id").Value;
            // With bysell true, the shipment is looked up directly by exp_sell_id. Otherwise it is
            // found from the indent id through u_quota. The indent id is required in both modes,
            // because it is checked below either way.
            bool bySell = base.self.Get("bysell").ToBool();
            string exp_sell_id = base.self.Get("exp_sell_id").Value;

            base.self.CheckStringParams("单据编号", id, true, 301);

            using (DbBase dbBase = base.self.GetDbBase())
            {
                DbObject sellData = new DbObject();

                if (bySell)
                {
                    // This only confirms that the u_sell row exists. It does not check that the
                    // shipment belongs to the indent given by id.
                    sellData = dbBase.QueryItem(@"SELECT a.id FROM u_sell AS a WHERE a.id = @exp_sell_id"
                    , new
                    {
                        exp_sell_id = exp_sell_id
                    });

                    if (sellData.IsEmpty())
                    {
                        base.self.ShowRaiseMessage("单据未发货，不允许此操作！");
                    }
                }
                else
                {
                    // This is the same indent-to-shipment path that GetIndentBySellInfo uses. Only
                    // the id of the row QueryItem returns is sent on to the tracking service.
                    sellData = dbBase.QueryItem(@"
SELECT a.id
FROM dbo.u_sell AS a
INNER JOIN dbo.u_quota AS b ON a.cz_id = b.id
INNER JOIN dbo.u_indent AS c ON b.cz_id = c.id
WHERE c.id = @id"
                   , new
                   {
                       id = id
                   });

                    if (sellData.IsEmpty())
                    {
                        base.self.ShowRaiseMessage("单据未发货，不允许此操作！");
                    }
                }

                // Passes the caller's auto user id and user name to the invoked service as the
                // identity for the inner call.
                DbObject obj = new DbObject();
                obj.Add("UserId", base.self.UserInfo.GetString("userid_auto"));
                obj.Add("UserName", base.self.UserInfo.GetString("username"));

                PostHelper postHelper = new PostHelper();
                // The tracking service receives only the shipment id, as sell_id. The indent id is
                // not forwarded.
                postHelper.AddItem("sell_id", sellData.GetString("id"));

                CloudDataEntity resultEntitySp = postHelper.Invoke(base.self, "business.exp.status.query", new DbArray(), obj, false);

                // A successful call with blank or whitespace Data becomes a failure with a "no
                // live logistics information" message. A failed call passes its own MessageInfo
                // through unchanged, and its Data is not copied.
                bool isOk = resultEntitySp.Success;
                if (isOk)
                {
                    if (String.IsNullOrWhiteSpace(resultEntitySp.Data))
                    {
                        resultEntity.Success = false;
                        resultEntity.MessageInfo = @"未查询到实时物流信息！";
                    }
                    else
                    {
                        resultEntity.Data = resultEntitySp.Data;
                    }
                }
                else
                {
                    resultEntity.Success = false;
                    resultEntity.MessageInfo = resultEntitySp.MessageInfo;
                }
            }
            return resultEntity;
        }

        /// <summary>
        /// Pages through the temp table that DAIndent.CheckIndentBhPnums builds for the indent,
        /// with a fixed column layout. Which rows count as over-demand is decided inside that
        /// method; this one only pages and serialises them.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.indent.stock.check.get", "获取需求数超出可配数据")]
        public CloudDataEntity CheckIndentStockDataInfo()
        {
            CloudDataEntity resultEntity = new CloudDataEntity();
            string id = base.self.Get("id").Value;
            base.self.CheckStringParams("单据编号", id, true, 301);

            using (DbBase dbBase = base.self.GetDbBase())
            {
                DAIndent daIndent = new DAIndent();

                DbArray fields = new DbArray();
                // Each layout entry gives a header name, a pixel width, the source column, a fixed
                // flag and a group. The field values must match the column names in the temp
                // table, or the grid shows empty columns. Only the row-number column has a "count"
                // group.
                fields.Add(new DbObject(new Dictionary<String, Object>() { { "name", "#" }, { "width", 55 }, { "field", "sys_row_number" }, { "fixed", false }, { "group", "count" } }));
                fields.Add(new DbObject(new Dictionary<String, Object>() { { "name", "款号" }, { "width", 180 }, { "field", "clothingid" }, { "fixed", false }, { "group", "" } }));
                fields.Add(new DbObject(new Dictionary<String, Object>() { { "name", "款式编号" }, { "width", 100 }, { "field", "styleid" }, { "fixed", false }, { "group", "" } }));
                fields.Add(new DbObject(new Dictionary<String, Object>() { { "name", "款式名称" }, { "width", 110 }, { "field", "style_name" }, { "fixed", false }, { "group", "" } }));
                fields.Add(new DbObject(new Dictionary<String, Object>() { { "name", "颜色编号" }, { "width", 80 }, { "field", "colorid" }, { "fixed", false }, { "group", "" } }));
                fields.Add(new DbObject(new Dictionary<String, Object>() { { "name", "颜色名称" }, { "width", 80 }, { "field", "color_name" }, { "fixed", false }, { "group", "" } }));
                fields.Add(new DbObject(new Dictionary<String, Object>() { { "name", "尺码" }, { "width", 80 }, { "field", "sizeid" }, { "fixed", false }, { "group", "" } }));
                fields.Add(new DbObject(new Dictionary<String, Object>() { { "name", "补货数量" }, { "width", 70 }, { "field", "nums" }, { "fixed", false }, { "group", "" } }));
                fields.Add(new DbObject(new Dictionary<String, Object>() { { "name", "可配库存" }, { "width", 70 }, { "field", "stock_nums" }, { "fixed", false }, { "group", "" } }));
                fields.Add(new DbObject(new Dictionary<String, Object>() { { "name", "排单数" }, { "width", 70 }, { "field", "scheduling_nums" }, { "fixed", false }, { "group", "" } }));
                fields.Add(new DbObject(new Dictionary<String, Object>() { { "name", "有效可配" }, { "width", 70 }, { "field", "kp_stock_nums" }, { "fixed", false }, { "group", "" } }));

                // GetTempTable supplies a table name for this request. CheckIndentBhPnums must
                // fill that table before the paging SELECT below reads from it, and it also
                // receives the full request parameters.
                String tableName = base.self.GetTempTable;
                daIndent.CheckIndentBhPnums(dbBase, id, tableName, base.self.Params);

                #region 数据


                // pagenumber is used as the page size and pageindex as the page to return. Both
                // come straight from the request without range checks here.
                int pageCount = base.self.Get("pagenumber").AsInt32;
                DbPageTable pageTable = new DbPageTable()
                {
                    PageIndex = base.self.Get("pageindex").ToInt32(),
                    PageSize = pageCount
                };

                StringBuilder sbSql = new StringBuilder();
                sbSql.AppendLine(@"SELECT * FROM " + tableName + @" AS a");

                pageTable.Sql = sbSql.ToString();
                // PrimaryKey holds the ordering expression PageQuery pages by. Here rows are
                // ordered by clothingid.
                pageTable.PrimaryKey = "clothingid ASC";


                // The anonymous parameter object is empty because the SQL binds no parameters; the
                // table name is part of the text.
                pageTable = dbBase.PageQuery(pageTable
                    , new
                    {

                    });

                DbObject resultObj = new DbObject();
                // fields and data are each serialised to JSON strings first and then nested in
                // resultObj. So the outer JSON carries them as string values, which the client has
                // to parse again.
                resultObj.Set("fields", JsonHelper.ModelToJson(fields));
                resultObj.Add("data", JsonHelper.ModelToJson(pageTable.Data));

                resultEntity.Data = JsonHelper.ModelToJson(resultObj);
                // RecordCount is the total number of rows in the temp table, not the size of this
                // page, so the client can build its pager.
                resultEntity.RecordCount = pageTable.RecordCount;
                #endregion
            }

            return resultEntity;
        }

        #region 排单数据
        /// <summary>
        /// Returns scheduling rows for an indent in one of three layouts chosen by dtype_name: per
        /// bill, per style or per SKU. Any other value matches no branch, and the call returns an
        /// entity with no Data set.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.indent.scheduling.get", "获取需求排单主数据")]
        public CloudDataEntity QueryIndentSchedulingInfo()
        {
            CloudDataEntity resultEntity = new CloudDataEntity();
            string id = base.self.Get("id").Value;
            base.self.CheckStringParams("单据编号", id, true, 301);


            using (DbBase dbBase = base.self.GetDbBase())
            {
                DAIndent daIndent = new DAIndent();

                if (base.self.Get("dtype_name").Value == "按单")
                {
                    // Column layout for the per-bill view. Every Field must be a column produced
                    // by QueryIndentBhSchedulingByBill. is_weixin is shown as a checkbox, and the
                    // quantity column is the only one with colours.
                    List<FieldsEntity> fields = new List<FieldsEntity>();
                    fields.Add(new FieldsEntity() { Name = "#", Width = 55, Field = "sys_row_number", Click = false, Fixed = true, Level = "", Align = "center" });
                    fields.Add(new FieldsEntity() { Name = "wx", Width = 50, Field = "is_weixin", Click = false, Fixed = false, Level = "", Align = "center" ,TextType = "checkbox"});
                    fields.Add(new FieldsEntity() { Name = "批次", Width = 90, Field = "boxid", Click = false, Fixed = true, Level = "", Align = "center" });
                    fields.Add(new FieldsEntity() { Name = "发货地编号", Width = 100, Field = "setdepotid", Click = false, Fixed = true, Level = "", Align = "center" });
                    fields.Add(new FieldsEntity() { Name = "发货地名称", Width = 120, Field = "setdepot_name", Click = false, Fixed = true, Level = "", Align = "center" });
                    fields.Add(new FieldsEntity() { Name = "收货地编号", Width = 100, Field = "depotid", Click = false, Fixed = true, Level = "", Align = "center" });
                    fields.Add(new FieldsEntity() { Name = "收货地名称", Width = 120, Field = "depot_name", Click = false, Fixed = true, Level = "", Align = "center" });
                    fields.Add(new FieldsEntity() { Name = "款号", Width = 120, Field = "clothingid", Click = false, Fixed = true, Level = "", Align = "center" });
                    fields.Add(new FieldsEntity() { Name = "数量", Width = 60, Field = "scheduling_nums", Click = false, Fixed = false, Level = "", Align = "center", BColor = "tomato", TColor = "white",NullZero = true });
                    fields.Add(new FieldsEntity() { Name = "款式编号", Width = 100, Field = "styleid", Click = false, Fixed = false, Level = "", Align = "center" });
                    fields.Add(new FieldsEntity() { Name = "款式名称", Width = 100, Field = "style_name", Click = false, Fixed = false, Level = "", Align = "center" });
                    fields.Add(new FieldsEntity() { Name = "颜色编号", Width = 80, Field = "colorid", Click = false, Fixed = false, Level = "", Align = "center" });
                    fields.Add(new FieldsEntity() { Name = "颜色名称", Width = 80, Field = "color_name", Click = false, Fixed = false, Level = "", Align = "center" });
                    fields.Add(new FieldsEntity() { Name = "尺码", Width = 80, Field = "sizeid", Click = false, Fixed = false, Level = "", Align = "center" });
                    fields.Add(new FieldsEntity() { Name = "登账时间", Width = 165, Field = "sure_date", Click = false, Fixed = false, Level = "", Align = "center" });
                    fields.Add(new FieldsEntity() { Name = "单号", Width = 195, Field = "code", Click = false, Fixed = false, Level = "", Align = "center" });

                    String tableName = base.self.GetTempTable;


                    // Fills the request's temp table with scheduling rows for the indent. The
                    // paging SELECT below depends on this call having run first.
                    daIndent.QueryIndentBhSchedulingByBill(dbBase, id, tableName, base.self.Params);

                    #region 数据


                    int pageCount = base.self.Get("pagenumber").AsInt32;
                    DbPageTable pageTable = new DbPageTable()
                    {
                        PageIndex = base.self.Get("pageindex").ToInt32(),
                        PageSize = pageCount
                    };

                    StringBuilder sbSql = new StringBuilder();
                    sbSql.AppendLine(@"SELECT * FROM " + tableName + @" AS a");

                    pageTable.Sql = sbSql.ToString();
                    // Rows are ordered by is_weixin, then sure_date, then clothingid. Only the
                    // last has an explicit ASC, but SQL Server sorts the first two ascending by
                    // default as well.
                    pageTable.PrimaryKey = "is_weixin,sure_date,clothingid ASC";


                    pageTable = dbBase.PageQuery(pageTable
                        , new
                        {

                        });

                    DbObject resultObj = new DbObject();
                    resultObj.Set("fields", JsonHelper.ModelToJson(fields));
                    resultObj.Add("data", JsonHelper.ModelToJson(pageTable.Data));

                    resultEntity.Data = JsonHelper.ModelToJson(resultObj);
                    resultEntity.RecordCount = pageTable.RecordCount;
                    #endregion
                }
                else if (base.self.Get("dtype_name").Value == "按款")
                {
                    String tableName = base.self.GetTempTable;
                    // Per-style layout. Unlike the bill view, this view changes the temp table
                    // after DAIndent fills it and before paging.
                    daIndent.QueryIndentBhSchedulingBySty(dbBase, id, tableName, base.self.Params);

                    #region 数据

                    int pageCount = base.self.Get("pagenumber").AsInt32;
                    DbPageTable pageTable = new DbPageTable()
                    {
                        PageIndex = base.self.Get("pageindex").ToInt32(),
                        PageSize = pageCount
                    };

                    // Adds btn_over to the filled temp table. The column must exist before the
                    // UPDATEs in the next batch can set it.
                    dbBase.Execute(@"ALTER TABLE " + tableName + @" ADD btn_over VARCHAR(50)");
                    // Every row first gets '结案', and rows whose scheduling_ov_sure is 1 are then
                    // set to '-'. Rows with null or zero wp_nums are deleted, so they are neither
                    // shown nor counted in RecordCount. Example: wp_nums 4 with scheduling_ov_sure
                    // 0 shows '结案'; wp_nums 4 with 1 shows '-'; wp_nums 0 is removed.
                    dbBase.Execute(@"
UPDATE a SET a.btn_over = '结案' FROM " + tableName + @" AS a
UPDATE a SET a.btn_over = '-' FROM " + tableName + @" AS a WHERE a.scheduling_ov_sure = 1

--UPDATE a SET a.btn_over = '-' FROM " + tableName + @" AS a WHERE ISNULL(a.wp_nums, 0) = 0
DELETE a FROM " + tableName + @" AS a WHERE ISNULL(a.wp_nums, 0) = 0");

                    StringBuilder sbSql = new StringBuilder();
                    sbSql.AppendLine(@"SELECT * FROM " + tableName + @" AS a");

                    pageTable.Sql = sbSql.ToString();
                    // Pages by styleid, since the per-style table has one row per style.
                    pageTable.PrimaryKey = "styleid ASC";

                    pageTable = dbBase.PageQuery(pageTable
                        , new
                        {

                        });

                    // The layout is built after the query here, but it does not depend on the
                    // query. btn_over is the only column with Click set, so the client treats it
                    // as the row's action.
                    List<FieldsEntity> fields = new List<FieldsEntity>();
                    fields.Add(new FieldsEntity() { Name = "#", Width = 40, Field = "sys_row_number", Click = false, Fixed = true, Level = "", Align = "center" });
                    fields.Add(new FieldsEntity() { Name = "操作", Width = 40, Field = "btn_over", Click = true, Fixed = true, Level = "", Align = "center", TColor = "red" });
                    fields.Add(new FieldsEntity() { Name = "款式编号", Width = 95, Field = "styleid", Click = false, Fixed = false, Level = "", Align = "center" });
                    fields.Add(new FieldsEntity() { Name = "款式名称", Width = 95, Field = "style_name", Click = false, Fixed = false, Level = "", Align = "center" });
                    fields.Add(new FieldsEntity() { Name = "数量", Width = 70, Field = "nums", Click = false, Fixed = false, Level = "", Align = "center" ,NullZero = true});
                    fields.Add(new FieldsEntity() { Name = "结案数量", Width = 70, Field = "over_nums", Click = false, Fixed = false, Level = "", Align = "center", BColor = "tomato", TColor = "white" , NullZero = true});
                    fields.Add(new FieldsEntity() { Name = "未配数量", Width = 70, Field = "wp_nums", Click = false, Fixed = false, Level = "", Align = "center", BColor = "tomato", TColor = "white" , NullZero = true});
                    fields.Add(new FieldsEntity() { Name = "排单数量", Width = 70, Field = "scheduling_nums", Click = false, Fixed = false, Level = "", Align = "center", NullZero = true});
                    fields.Add(new FieldsEntity() { Name = "可配库存", Width = 70, Field = "stock_nums", Click = false, Fixed = false, Level = "", Align = "center", NullZero = true });
                    fields.Add(new FieldsEntity() { Name = "剩余可配", Width = 70, Field = "kp_stock_nums", Click = false, Fixed = false, Level = "", Align = "center", BColor = "tomato", TColor = "white" , NullZero = true});
                    fields.Add(new FieldsEntity() { Name = "结案状态", Width = 70, Field = "scheduling_ov_sure", Click = false, Fixed = false, Level = "", Align = "center", TextType = "checkbox" });

                    DbObject resultObj = new DbObject();
                    resultObj.Set("fields", JsonHelper.ModelToJson(fields));
                    resultObj.Add("data", JsonHelper.ModelToJson(pageTable.Data));

                    resultEntity.Data = JsonHelper.ModelToJson(resultObj);
                    resultEntity.RecordCount = pageTable.RecordCount;
                    #endregion
                }
                else if (base.self.Get("dtype_name").Value == "按SKU")
                {
                    String tableName = base.self.GetTempTable;
                    // Per-SKU layout. It uses the same btn_over labelling and zero-wp_nums
                    // deletion as the per-style branch, applied to the table
                    // QueryIndentBhSchedulingBySub fills.
                    daIndent.QueryIndentBhSchedulingBySub(dbBase, id, tableName, base.self.Params);

                    #region 数据

                    int pageCount = base.self.Get("pagenumber").AsInt32;
                    DbPageTable pageTable = new DbPageTable()
                    {
                        PageIndex = base.self.Get("pageindex").ToInt32(),
                        PageSize = pageCount
                    };



                    // The temp table must not already have a btn_over column, or this ALTER fails.
                    // The per-style branch makes the same assumption.
                    dbBase.Execute(@"ALTER TABLE " + tableName + @" ADD btn_over VARCHAR(50)");
                    dbBase.Execute(@"
UPDATE a SET a.btn_over = '结案' FROM " + tableName + @" AS a
UPDATE a SET a.btn_over = '-' FROM " + tableName + @" AS a WHERE a.scheduling_ov_sure = 1

--UPDATE a SET a.btn_over = '-' FROM " + tableName + @" AS a WHERE ISNULL(a.wp_nums, 0) = 0
DELETE a FROM " + tableName + @" AS a WHERE ISNULL(a.wp_nums, 0) = 0");

                    StringBuilder sbSql = new StringBuilder();
                    sbSql.AppendLine(@"SELECT * FROM " + tableName + @" AS a");

                    pageTable.Sql = sbSql.ToString();
                    // Pages by xuhao, which must be a column of the table filled by
                    // QueryIndentBhSchedulingBySub. Paging fails if that method does not produce
                    // it.
                    pageTable.PrimaryKey = "xuhao";

                    pageTable = dbBase.PageQuery(pageTable
                        , new
                        {

                        });

                    List<FieldsEntity> fields = new List<FieldsEntity>();
                    fields.Add(new FieldsEntity() { Name = "#", Width = 40, Field = "sys_row_number", Click = false, Fixed = true, Level = "", Align = "center" });
                    fields.Add(new FieldsEntity() { Name = "操作", Width = 60, Field = "btn_over", Click = true, Fixed = true, Level = "", Align = "center", TColor = "red" });
                    fields.Add(new FieldsEntity() { Name = "款号", Width = 120, Field = "clothingid", Click = false, Fixed = true, Level = "", Align = "center" });
                    fields.Add(new FieldsEntity() { Name = "款式编号", Width = 95, Field = "styleid", Click = false, Fixed = false, Level = "", Align = "center" });
                    fields.Add(new FieldsEntity() { Name = "款式名称", Width = 95, Field = "style_name", Click = false, Fixed = false, Level = "", Align = "center" });
                    // Both colour columns carry the same Level value. In every other column Level
                    // is empty.
                    fields.Add(new FieldsEntity() { Name = "颜色", Width = 75, Field = "colorid", Click = false, Fixed = false, Level = "颜色", Align = "center" });
                    fields.Add(new FieldsEntity() { Name = "颜色", Width = 75, Field = "color_name", Click = false, Fixed = false, Level = "颜色", Align = "center" });
                    fields.Add(new FieldsEntity() { Name = "尺码", Width = 55, Field = "sizeid", Click = false, Fixed = false, Level = "", Align = "center" });
                    fields.Add(new FieldsEntity() { Name = "数量", Width = 70, Field = "nums", Click = false, Fixed = false, Level = "", Align = "center", NullZero = true });
                    fields.Add(new FieldsEntity() { Name = "未配数量", Width = 70, Field = "wp_nums", Click = false, Fixed = false, Level = "", Align = "center", BColor = "tomato", TColor = "white", NullZero = true });
                    fields.Add(new FieldsEntity() { Name = "排单数量", Width = 70, Field = "scheduling_nums", Click = false, Fixed = false, Level = "", Align = "center", NullZero = true });
                    fields.Add(new FieldsEntity() { Name = "可配库存", Width = 70, Field = "stock_nums", Click = false, Fixed = false, Level = "", Align = "center", NullZero = true });
                    fields.Add(new FieldsEntity() { Name = "剩余可配", Width = 70, Field = "kp_stock_nums", Click = false, Fixed = false, Level = "", Align = "center", BColor = "tomato", TColor = "white", NullZero = true });
                    fields.Add(new FieldsEntity() { Name = "结案状态", Width = 70, Field = "scheduling_ov_sure", Click = false, Fixed = false, Level = "", Align = "center", TextType = "checkbox" });

                    DbObject resultObj = new DbObject();
                    resultObj.Set("fields", JsonHelper.ModelToJson(fields));
                    resultObj.Add("data", JsonHelper.ModelToJson(pageTable.Data));

                    resultEntity.Data = JsonHelper.ModelToJson(resultObj);
                    resultEntity.RecordCount = pageTable.RecordCount;
                    #endregion
                }
            }

            // For an unrecognised dtype_name this is still the fresh entity, with no Data and no
            // RecordCount set.
            return resultEntity;
        }
        #endregion
    }
}
