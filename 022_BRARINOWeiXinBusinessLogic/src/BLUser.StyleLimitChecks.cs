/*
 * Exposes WeChat-side API endpoints that work on sales, replenishment, move and transfer-sale
 * documents, plus one endpoint that builds the WeChat menu tree. Each endpoint reads its request
 * values through self.Get, validates required ones with CheckStringParams, opens a DbBase inside a
 * using block and returns a CloudDataEntity whose Data is a JSON string. The listing endpoints sit
 * behind system-parameter switches and return {"data":[]} when the switch is off. The stock-check
 * query and the stock-fix edit look up the same id in u_move, u_msell and u_outindentset, so they
 * act on the same three document kinds. The listing endpoints also share the same seven-column
 * grid layout and the same pageindex/pagenumber paging.
 */
using System;
using System.Data;
using System.Text;
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.Entity;
using Cloud.Public.BusinessLogic;
using BRARINO.WeiXin.DataAccess;
using Cloud.DataService.BusinessLogic;
using Cloud.Public.BusinessLogic.domain;

namespace BRARINO.WeiXin.BusinessLogic
{
    public partial class BLUser : BaseBusiness
    {
        #region 获取需要控制的款
        /// <summary>
        /// Only does real work when P1022045 is on. It reads the customer's first_area and
        /// province/city/district from the table that group_type selects. When first_area is 0 it
        /// returns one page of styles from DAUser.QueryLimitNumsStyleItem together with grid column
        /// definitions; in every other case it returns {"data":[]}.
        /// </summary>
        [ApiAttr("business.weixin.system.limit.style.item.get", "晨曦定制-获取货品控制超出的款")]
        public CloudDataEntity QueryLimitNumsStyleItem()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAUser da = new DAUser();
                // group_type is required, and its value picks which table supplies the customer
                // region below.
                String group_type = self.Get("group_type").Value;
                self.CheckStringParams("汇总类型", group_type, true, 301);
                String id = self.Get("id").Value;
                // style_id is optional here and is passed through to the data layer unchanged;
                // only the "看图补货" branch makes it required.
                String style_id = self.Get("style_id").Value;
                if (self.SystemParams.GetBoolean("P1022045"))
                {
                    DbObject temp = new DbObject();
                    if (group_type == "销售")
                    {
                        self.CheckStringParams("单据编号", id, true, 301);
                        // For "销售" the region comes from the customer on the u_order row. ISNULL
                        // turns a NULL first_area into 0 and NULL location fields into empty
                        // strings, so a customer with no first_area takes the listing branch
                        // below.
                        temp = db.QueryItem(@"SELECT ISNULL(b.first_area, 0) AS first_area,ISNULL(b.st_province, '') AS st_province,ISNULL(b.st_city, '') AS st_city,ISNULL(b.st_district, '') AS st_district
FROM dbo.u_order AS a
INNER JOIN dbo.h_customer AS b ON a.customer_id = b.id
WHERE a.id = @id", new { id });
                    }
                    else if (group_type == "补货")
                    {
                        self.CheckStringParams("单据编号", id, true, 301);//单据编号
                        // For "补货" the region comes the same way, but through u_indent instead of
                        // u_order.
                        temp = db.QueryItem(@"SELECT ISNULL(b.first_area, 0) AS first_area,ISNULL(b.st_province, '') AS st_province,ISNULL(b.st_city, '') AS st_city,ISNULL(b.st_district, '') AS st_district
FROM dbo.u_indent AS a
INNER JOIN dbo.h_customer AS b ON a.customer_id = b.id
WHERE a.id = @id", new { id });
                        String customer_id = temp.GetString("customer_id");
                        self.CheckStringParams("客户编号", id, true, 301);
                    }
                    else if (group_type == "看图补货")
                    {
                        // For "看图补货" there is no document to look through, so the customer id is
                        // taken from the request and h_customer is queried directly.
                        String customer_id = self.Get("customer_id").Value;
                        self.CheckStringParams("客户编号", customer_id, true, 301);
                        self.CheckStringParams("款式编号", style_id, true, 301);
                        temp = db.QueryItem(@"SELECT ISNULL(a.first_area, 0) AS first_area,ISNULL(a.st_province, '') AS st_province,ISNULL(a.st_city, '') AS st_city,ISNULL(a.st_district, '') AS st_district
FROM dbo.h_customer AS a
WHERE a.id = @customer_id", new { customer_id });
                    }
                    else
                    {
                        self.ShowRaiseMessage("控货模式，传递参数错误！");
                    }
                    // first_area decides whether a list is returned. For example, a customer with
                    // first_area NULL reads as 0 and gets the paged style list, while a customer
                    // with first_area 3 gets an empty data array.
                    int first_area = temp.GetInt32("first_area");
                    if (first_area == 0)
                    {
                        String st_province = temp.GetString("st_province");
                        String st_city = temp.GetString("st_city");
                        String st_district = temp.GetString("st_district");
                        // Column definitions for the client grid: header text, width, bound field,
                        // fixed flag and group. Only the row-number column carries "count" as its
                        // group. The same seven columns are built again in QueryNoXpfStyleItem.
                        DbArray fields = new DbArray();
                        fields.Add(new DbObject() { 
                            {"name","#"},
                            {"width",55},
                            {"field","sys_row_number"},
                            {"fixed",false},
                            {"group","count"},
                        });
                        fields.Add(new DbObject() { 
                            {"name","款式编号"},
                            {"width",100},
                            {"field","styleid"},
                            {"fixed",false},
                            {"group",""},
                        });
                        fields.Add(new DbObject() { 
                            {"name","款式名称"},
                            {"width",110},
                            {"field","style_name"},
                            {"fixed",false},
                            {"group",""},
                        });
                        fields.Add(new DbObject() { 
                            {"name","年份"},
                            {"width",110},
                            {"field","st_year"},
                            {"fixed",false},
                            {"group",""},
                        });
                        fields.Add(new DbObject() { 
                            {"name","季节"},
                            {"width",110},
                            {"field","st_month"},
                            {"fixed",false},
                            {"group",""},
                        });
                        fields.Add(new DbObject() { 
                            {"name","大类"},
                            {"width",110},
                            {"field","st_dl"},
                            {"fixed",false},
                            {"group",""},
                        });
                        fields.Add(new DbObject() { 
                            {"name","小类"},
                            {"width",110},
                            {"field","st_xl"},
                            {"fixed",false},
                            {"group",""},
                        });
                        // pagenumber is used as the page size and pageindex as the page to fetch;
                        // both go into the DbPageTable that the data layer fills.
                        int pagenumber = self.Get("pagenumber").AsInt32;
                        DbPageTable dt = new DbPageTable();
                        dt.PageIndex = self.Get("pageindex").ToInt32();
                        dt.PageSize = pagenumber;
                        // The data layer gets the region, style_id, group_type, the full request
                        // params and id, and returns a DbPageTable that replaces dt.
                        dt = da.QueryLimitNumsStyleItem(db, dt, st_province, st_city, st_district, style_id, group_type, self.Params, id);
                        // fields and data are each serialized to JSON strings before the wrapper
                        // object is serialized again, so the client receives JSON strings nested
                        // inside JSON.
                        DbObject temp_data = new DbObject() {
                            {"fields",JsonHelper.ModelToJson(fields)},
                            {"data",JsonHelper.ModelToJson(dt.Data)},
                        };
                        entity.Data = JsonHelper.ModelToJson(temp_data);
                        // RecordCount carries the total row count from the data layer so the
                        // client can page through the results.
                        entity.RecordCount = dt.RecordCount;
                    }
                    else
                    {
                        // A customer with a non-zero first_area gets only an empty "data" key,
                        // with no "fields" key.
                        entity.Data = JsonHelper.ModelToJson(new DbObject() { 
                            {"data",JsonHelper.ModelToJson(new DbArray())},
                        });
                    }
                }
                else
                {
                    entity.Data = JsonHelper.ModelToJson(new DbObject() { 
                        {"data",JsonHelper.ModelToJson(new DbArray())},
                    });
                }
            }
            return entity;
        }
        #endregion
        #region 获取不配需配发款

        /// <summary>
        /// 获取不配需配发款
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.system.noxpf.style.item.get", "获取不配需配发款")]
        public CloudDataEntity QueryNoXpfStyleItem()
        {
            // Only works when P1002051 is on. It copies the document's depot_id/clothing_id lines
            // into a temp table chosen by group_type, then hands that table's name to
            // DAUser.QueryNoXpfStyleItem for a paged style list. The result uses the same
            // {"fields","data"} shape as QueryLimitNumsStyleItem.
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAUser da = new DAUser();
                // Both id and group_type are required for this endpoint, unlike the limit query
                // where id depends on the branch.
                var id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);
                var group_type = self.Get("group_type").Value;
                self.CheckStringParams("汇总类型", group_type, true, 301);
                if (self.SystemParams.GetBoolean("P1002051"))
                {
                    DbArray fields = new DbArray();
                    fields.Add(new DbObject() { 
                        {"name","#"},
                        {"width",55},
                        {"field","sys_row_number"},
                        {"fixed",false},
                        {"group","count"},
                    });
                    fields.Add(new DbObject() { 
                        {"name","款式编号"},
                        {"width",100},
                        {"field","styleid"},
                        {"fixed",false},
                        {"group",""},
                    });
                    fields.Add(new DbObject() { 
                        {"name","款式名称"},
                        {"width",110},
                        {"field","style_name"},
                        {"fixed",false},
                        {"group",""},
                    });
                    fields.Add(new DbObject() { 
                        {"name","年份"},
                        {"width",110},
                        {"field","st_year"},
                        {"fixed",false},
                        {"group",""},
                    });
                    fields.Add(new DbObject() { 
                        {"name","季节"},
                        {"width",110},
                        {"field","st_month"},
                        {"fixed",false},
                        {"group",""},
                    });
                    fields.Add(new DbObject() { 
                        {"name","大类"},
                        {"width",110},
                        {"field","st_dl"},
                        {"fixed",false},
                        {"group",""},
                    });
                    fields.Add(new DbObject() { 
                        {"name","小类"},
                        {"width",110},
                        {"field","st_xl"},
                        {"fixed",false},
                        {"group",""},
                    });
                    // GetTempTable supplies the table name that each SELECT ... INTO below creates
                    // and that the data layer later reads.
                    String tempdata = self.GetTempTable;
                    // The group types are tested with separate ifs and not else-if. Only "销售",
                    // "调拨" and "补货" fill the table; for any other value no SELECT ... INTO runs
                    // before the data layer is called.
                    if (group_type == "销售")
                    {
                        db.Execute(@"SELECT a.depot_id,b.clothing_id
INTO " + tempdata + @"
FROM dbo.u_order AS a
INNER JOIN dbo.u_ordersub AS b ON a.id = b.code
WHERE a.id = @id", new { id });
                    }
                    if (group_type == "调拨")
                    {
                        // For "调拨" the lines of u_move and u_msell with this id are combined with
                        // UNION ALL. An id found in both tables adds rows from each, and duplicate
                        // rows are kept.
                        db.Execute(@"
SELECT depot_id,clothing_id
INTO " + tempdata + @"
FROM (
    SELECT a.depot_id,b.clothing_id
    FROM dbo.u_move AS a
    INNER JOIN dbo.u_movesub AS b ON a.id = b.code
    WHERE a.id = @id
    UNION ALL
    SELECT a.depot_id,b.clothing_id
    FROM dbo.u_msell AS a
    INNER JOIN dbo.u_msellsub AS b ON a.id = b.code
    WHERE a.id = @id
) AS k1", new { id });
                    }
                    if (group_type == "补货")
                    {
                        db.Execute(@"SELECT a.depot_id,b.clothing_id
INTO " + tempdata + @"
FROM dbo.u_indent AS a
INNER JOIN dbo.u_indentsub AS b ON a.id = b.code
WHERE a.id = @id", new { id });
                    }

                    int pagenumber = self.Get("pagenumber").AsInt32;
                    DbPageTable dt = new DbPageTable();
                    dt.PageIndex = self.Get("pageindex").ToInt32();
                    dt.PageSize = pagenumber;
                    // The data layer receives the temp table by name, so it must run after the
                    // SELECT ... INTO above in the same db session.
                    dt = da.QueryNoXpfStyleItem(db, dt, self.Params, tempdata);
                    DbObject temp_data = new DbObject() {
                        {"fields",JsonHelper.ModelToJson(fields)},
                        {"data",JsonHelper.ModelToJson(dt.Data)},
                    };
                    entity.Data = JsonHelper.ModelToJson(temp_data);
                    entity.RecordCount = dt.RecordCount;
                }
                else
                {
                    entity.Data = JsonHelper.ModelToJson(new DbObject() { 
                        {"data",JsonHelper.ModelToJson(new DbArray())},
                    });
                }
            }
            return entity;
        }

        #endregion
        #region 获取库存不足的款

        /// <summary>
        /// 获取库存不足的款
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.system.check.stock.style.item.get", "获取库存不足的款")]
        public CloudDataEntity QueryCheckStockStyleItem()
        {
            // Gated by P1001345. It finds the first of u_move, u_msell or u_outindentset that
            // holds the id, builds per-item quantity totals into a temp table and passes them to
            // CheckStock for the document's depot. It returns CheckStock's result with Tag 996 or
            // 997 when a shortage type is reported, and an empty data array otherwise.
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAUser da = new DAUser();
                String id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);
                // When the switch is off, the call returns at once with empty data and Success set
                // to true, and no document is looked up.
                if (!base.SystemParams.GetBoolean("P1001345"))
                {
                    entity.Data = JsonHelper.ModelToJson(new DbObject() { 
                        {"data", JsonHelper.ModelToJson(new DbArray())},
                    });
                    entity.Success = true;
                    return entity;
                }
                // The tables are probed in a fixed order: u_move, then u_msell, then
                // u_outindentset. The first match returns, so an id present in more than one table
                // is only checked against the first one.
                DbObject temp = db.QueryItem("SELECT setdepot_id AS depot_id FROM u_move AS a WHERE a.id = @id", new { id });
                if (!temp.IsEmpty())
                {
                    // For u_move the issuing depot is setdepot_id, aliased to depot_id in the
                    // query above.
                    String depot_id = temp.GetString("depot_id");

                    // Parameters for this depot; its P1017 flag is passed to CheckStock.
                    DbObject paramdpt = GetdptParams(db, depot_id);

                    SqlBuilderEntity sb = new SqlBuilderEntity(db);
                    // Builds one row per clothing_id with three sums. nums is the quantity on the
                    // document's own lines. box_nums is the quantity in u_tmbox packing boxes
                    // whose cz_id is this document. ref_nums is the quantity on the confirmed
                    // (sure>0) u_moveplan this document refers to, minus the lines of every
                    // confirmed u_move made from that plan. Example: a plan of 10, confirmed moves
                    // of 4, 5 on the document and 3 boxed gives (5, 3, 6).
                    sb.AppendLine(@"WITH sub AS
(
	--单据数量
	SELECT a.clothing_id,a.nums AS nums,cast(0 as int) AS box_nums,CAST(0 AS INT) AS ref_nums
	FROM dbo.u_movesub AS a  
	WHERE a.code = @id
    UNION ALL
	--装箱数量
	SELECT b.clothing_id,0,b.nums,0
	FROM dbo.u_tmbox a,dbo.u_tmboxsub b
	WHERE a.id = b.code AND a.cz_id = @id
    UNION ALL
	--参照单据
	SELECT c.clothing_id,0,0,-1*c.nums
	FROM dbo.u_moveplan a,dbo.u_move b,u_movesub c
	WHERE a.id=b.cz_id AND b.id=c.code
		AND EXISTS(SELECT 1 FROM dbo.u_move t1 WHERE t1.id=@id AND t1.cz_id=a.id)
		AND b.sure>0
	UNION ALL
    SELECT b.clothing_id,0,0,b.nums
	FROM dbo.u_moveplan a,dbo.u_moveplansub b
	WHERE a.id=b.code AND a.sure>0 
		AND EXISTS(SELECT 1 FROM u_move t1 WHERE t1.id=@id AND t1.cz_id=a.id)
)
SELECT sub.clothing_id,SUM(sub.nums) AS nums,SUM(sub.box_nums) AS box_nums,SUM(sub.ref_nums) AS ref_nums
INTO @@temptable
FROM sub 
GROUP BY sub.clothing_id;");
                    // This binds @id and creates the temp table named by sb.TableName. It must run
                    // before CheckStock reads that table.
                    sb.Execute(new { id });
                    //调用可用库存函数，取出没审核数量
                    CloudDataEntity kc_entity = CheckStock(db, sb.TableName, depot_id, paramdpt.GetBoolean("P1017"));
                    // CheckStock's Tag picks the reply. Tag 1 returns its entity relabelled 996,
                    // Tag 2 returns it relabelled 997, and any other Tag gives an empty data
                    // array. In every case Success is true.
                    if (kc_entity.Tag == 1)
                    {
                        entity = kc_entity;
                        entity.Success = true;
                        entity.Tag = 996;//自动修正配码
                    }
                    else if (kc_entity.Tag == 2)
                    {
                        entity = kc_entity;
                        entity.Success = true;
                        entity.Tag = 997;//自动修正款式、尺码
                    }
                    else
                    {
                        entity.Data = JsonHelper.ModelToJson(new DbObject() { 
                            {"data", JsonHelper.ModelToJson(new DbArray())},
                        });
                        entity.Success = true;
                    }
                    return entity;
                }
                
                // The u_msell branch works the same way, but depot_id is read directly, and the
                // reference sums use u_msell documents made from the same u_moveplan.
                temp = db.QueryItem("SELECT depot_id FROM dbo.u_msell AS a WHERE a.id = @id", new { id });
                if (!temp.IsEmpty())
                {
                    DSMsell api_do = new DSMsell(self.Params);
                    String depot_id = temp.GetString("depot_id");

                    DbObject paramdpt = GetdptParams(db, depot_id);

                    SqlBuilderEntity sb = new SqlBuilderEntity(db);
                    sb.AppendLine(@"WITH sub AS
(
	--单据数量
	SELECT a.clothing_id,a.nums AS nums,cast(0 as int) AS box_nums,CAST(0 AS INT) AS ref_nums
	FROM u_msellsub a  
	WHERE a.code=@id
    UNION ALL
	--装箱数量
	SELECT b.clothing_id,0,b.nums,0
	FROM dbo.u_tmbox a,dbo.u_tmboxsub b
	WHERE a.id=b.code AND a.cz_id=@id
    UNION ALL
	--参照单据
	SELECT c.clothing_id,0,0,-1*c.nums
	FROM dbo.u_moveplan a,dbo.u_msell b,u_msellsub c
	WHERE a.id=b.cz_id AND b.id=c.code
		AND EXISTS(SELECT 1 FROM dbo.u_msell t1 WHERE t1.id=@id AND t1.cz_id=a.id)
		AND b.sure>0
	UNION ALL
    SELECT b.clothing_id,0,0,b.nums
	FROM dbo.u_moveplan a,dbo.u_moveplansub b
	WHERE a.id=b.code AND a.sure>0 
		AND EXISTS(SELECT 1 FROM u_msell t1 WHERE t1.id=@id AND t1.cz_id=a.id)
	)
SELECT sub.clothing_id,SUM(sub.nums) AS nums,SUM(sub.box_nums) AS box_nums,SUM(sub.ref_nums) AS ref_nums
INTO @@temptable
FROM sub 
GROUP BY sub.clothing_id;");
                    sb.Execute(new { id });
                    //调用可用库存函数，取出没审核数量
                    CloudDataEntity kc_entity = CheckStock(db, sb.TableName, depot_id, paramdpt.GetBoolean("P1017"));
                    if (kc_entity.Tag == 1)
                    {
                        entity = kc_entity;
                        entity.Success = true;
                        entity.Tag = 996;//自动修正配码
                    }
                    else if (kc_entity.Tag == 2)
                    {
                        entity = kc_entity;
                        entity.Success = true;
                        entity.Tag = 997;//自动修正款式、尺码
                    }
                    else
                    {
                        entity.Data = JsonHelper.ModelToJson(new DbObject() { 
                            {"data", JsonHelper.ModelToJson(new DbArray())},
                        });
                        entity.Success = true;
                    }
                    return entity;
                }

                // The u_outindentset branch uses setdepot_id as the depot and u_outindentchk as
                // the plan that the reference quantities come from.
                temp = db.QueryItem("SELECT setdepot_id FROM dbo.u_outindentset AS a WHERE a.id = @id", new { id });
                if (!temp.IsEmpty())
                {
                    DSOutindentSet api_do = new DSOutindentSet(self.Params);
                    String depot_id = temp.GetString("setdepot_id");

                    DbObject paramdpt = GetdptParams(db, depot_id);

                    SqlBuilderEntity sb = new SqlBuilderEntity(db);
                    sb.AppendLine(@"WITH sub AS
(
	--单据数量
	SELECT a.clothing_id,a.nums AS nums,cast(0 as int) AS box_nums,CAST(0 AS INT) AS ref_nums
	FROM u_outindentsetsub a  
	WHERE a.code=@id
    UNION ALL
	--装箱数量
	SELECT b.clothing_id,0,b.nums,0
	FROM dbo.u_tmbox a,dbo.u_tmboxsub b
	WHERE a.id=b.code AND a.cz_id=@id
    UNION ALL
	--参照单据
	SELECT c.clothing_id,0,0,-1*c.nums
	FROM dbo.u_outindentchk a,dbo.u_outindentset b,u_outindentsetsub c
	WHERE a.id=b.cz_id AND b.id=c.code
		AND EXISTS(SELECT 1 FROM dbo.u_outindentset t1 WHERE t1.id=@id AND t1.cz_id=a.id)
		AND b.sure>0
	UNION ALL
    SELECT b.clothing_id,0,0,b.nums
	FROM dbo.u_outindentchk a,dbo.u_outindentchksub b
	WHERE a.id=b.code AND a.sure>0 
		AND EXISTS(SELECT 1 FROM u_outindentset t1 WHERE t1.id=@id AND t1.cz_id=a.id)
)
SELECT sub.clothing_id,SUM(sub.nums) AS nums,SUM(sub.box_nums) AS box_nums,SUM(sub.ref_nums) AS ref_nums
INTO @@temptable
FROM sub 
GROUP BY sub.clothing_id;");
                    sb.Execute(new { id });
                    //调用可用库存函数，取出没审核数量
                    CloudDataEntity kc_entity = CheckStock(db, sb.TableName, depot_id, paramdpt.GetBoolean("P1017"));
                    if (kc_entity.Tag == 1)
                    {
                        entity = kc_entity;
                        entity.Success = true;
                        entity.Tag = 996;//自动修正配码
                    }
                    else if (kc_entity.Tag == 2)
                    {
                        entity = kc_entity;
                        entity.Success = true;
                        entity.Tag = 997;//自动修正款式、尺码
                    }
                    else
                    {
                        entity.Data = JsonHelper.ModelToJson(new DbObject() { 
                            {"data", JsonHelper.ModelToJson(new DbArray())},
                        });
                        entity.Success = true;
                    }
                    return entity;
                }
            }
            // Reached only when the id is in none of the three tables. The entity goes back as
            // constructed, with no Data assigned.
            return entity;
        }

        #endregion
        #region 修正库存不足的款
        /// <summary>
        /// 修正库存不足的款
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.system.check.stock.style.item.edit", "修正库存不足的款")]
        public CloudDataEntity EditCheckStockStyleItem()
        {
            // Applies the correction that edit_type selects to the lines of each document that
            // carries the id, then refreshes that document's summary. Unlike the stock check, all
            // three tables are tried, so one id found in several tables is edited in each of them.
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAUser da = new DAUser();
                String id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);
                String edit_type = self.Get("edit_type").Value;
                self.CheckStringParams("修正类型", edit_type, true, 301);
                // isexists records whether any of the three lookups found the id; if none did, the
                // call ends with the "单据类型错误" message.
                Boolean isexists = false;

                DbObject temp = db.QueryItem("SELECT depot_id,chk_sure FROM u_move AS a WHERE a.id = @id", new { id });
                if (!temp.IsEmpty())
                {
                    isexists = true;
                    // A chk_sure greater than 0 means the document is approved, and the message
                    // below reports that the operation is not allowed.
                    if (temp.GetInt32("chk_sure") > 0)
                    {
                        self.ShowRaiseMessage("单据已审核，不允许此操作！");
                    }
                    // edit_type "1" runs the ByPm update and "2" runs the ByKm update. Any other
                    // value changes no lines, but the summary refresh below still runs.
                    if (edit_type == "1")
                    {
                        da.UpdateMoveSubByPm(db, id);
                    }
                    if (edit_type == "2")
                    {
                        da.UpdateMoveSubByKm(db, id);
                    }
                    // The refresh comes after the line updates, so it is computed from the
                    // corrected lines.
                    BLRefreshSummary module = new BLRefreshSummary();
                    module.RefreshMove(db, id);
                }

                temp = db.QueryItem("SELECT depot_id,chk_sure FROM dbo.u_msell AS a WHERE a.id = @id", new { id });
                if (!temp.IsEmpty())
                {
                    isexists = true;
                    if (temp.GetInt32("chk_sure") > 0)
                    {
                        self.ShowRaiseMessage("单据已审核，不允许此操作！");
                    }
                    if (edit_type == "1")
                    {
                        da.UpdateMSellSubByPm(db, id);
                    }
                    if (edit_type == "2")
                    {
                        da.UpdateMSellSubByKm(db, id);
                    }
                    BLRefreshSummary module = new BLRefreshSummary();
                    module.RefreshMsell(db, id);
                }

                temp = db.QueryItem("SELECT setdepot_id,chk_sure FROM dbo.u_outindentset AS a WHERE a.id = @id", new { id });
                if (!temp.IsEmpty())
                {
                    isexists = true;
                    if (temp.GetInt32("chk_sure") > 0)
                    {
                        self.ShowRaiseMessage("单据已审核，不允许此操作！");
                    }
                    if (edit_type == "1")
                    {
                        da.UpdateOutIndentSetSubByPm(db, id);
                    }
                    if (edit_type == "2")
                    {
                        da.UpdateOutIndentSetSubByKm(db, id);
                    }
                    BLRefreshSummary module = new BLRefreshSummary();
                    module.RefreshOutindentset(db, id);
                }

                // This check runs only after all three tables have been tried.
                if (!isexists)
                {
                    self.ShowRaiseMessage("单据类型错误！");
                }
            }
            return entity;
        }

        #endregion
        #region 获取菜单列表

        /// <summary>
        /// 获取菜单列表
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.system.menulist.item.get", "获取菜单列表")]
        public CloudDataEntity GetCashierMenulList()
        {
            // Returns the top-level plat_menu_wx rows for d_type, each with a "data" array of its
            // plat_menusub_wx children. Children are filtered only when d_type is "1".
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                String d_type = self.Get("d_type").Value;
                // A missing or blank d_type falls back to "0", which lists every child menu with
                // no filtering.
                if (String.IsNullOrWhiteSpace(d_type))
                {
                    d_type = "0";
                }
                DbArray records = db.Query(@"SELECT * FROM dbo.plat_menu_wx AS a WHERE a.d_type = @d_type ORDER BY showorder,groupid", new { d_type });
                foreach (DbObject item in records)
                {
                    if (d_type == "1")
                    {
                        // If the user's depot has d_type 0 or 1, only the whitelisted menuids
                        // listed in the query are shown. Otherwise the exclusion list built below
                        // applies.
                        if (db.ExistsSql(@"SELECT TOP 1 1
FROM dbo.plat_user AS a
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
WHERE a.id = @user_id
AND b.d_type IN (0, 1)", new { user_id = self.UserInfo.GetString("system_user_id") }))
                        {
                            DbArray arr = db.Query(@"SELECT * FROM dbo.plat_menusub_wx AS a WHERE a.d_type = @d_type AND a.code = @id AND a.menuid IN (9001011,9001002,9001003,9001004,9001012,9001013,9001014,9001015,9001006,9001099) ORDER BY showorder,a.menuid", new { id = item.GetString("id"), d_type });
                            item.Add("data", arr);
                        }
                        else
                        {
                            // By default four menuids are excluded. With P1001344 on, 9001006 is
                            // excluded as well, unless the employee's st_dut is '店长'. For example,
                            // a non-店长 employee with the switch on loses five menus, while a 店长
                            // loses four.
                            String temps = "9001012,9001013,9001014,9001015";
                            DbObject paramspld = self.SystemParams;
                            Boolean tempbz = paramspld.GetBoolean("P1001344");
                            if (tempbz)
                            {
                                temps = "9001012,9001013,9001014,9001015,9001006";
                                // The employee check uses UserInfo "id", while the depot check
                                // above uses "system_user_id".
                                String emp_id = self.UserInfo.GetString("id");
                                if (db.ExistsSql(@"SELECT TOP 1 1
                                FROM dbo.b_employe AS a
                                WHERE a.id = @emp_id AND a.st_dut = '店长'", new { emp_id }))
                                {
                                    temps = "9001012,9001013,9001014,9001015";
                                }
                            }
                            // temps holds only the literal id lists assigned above; its value is
                            // joined into the NOT IN clause.
                            DbArray arr = db.Query(@"SELECT * FROM dbo.plat_menusub_wx AS a WHERE a.d_type = @d_type AND a.code = @id AND a.menuid NOT IN (" + temps + ") ORDER BY showorder,a.menuid", new { id = item.GetString("id"), d_type });
                            item.Add("data", arr);
                        }
                    }
                    else
                    {
                        DbArray arr = db.Query(@"SELECT * FROM dbo.plat_menusub_wx AS a WHERE a.d_type = @d_type AND a.code = @id ORDER BY showorder,a.menuid", new { id = item.GetString("id"), d_type });
                        item.Add("data", arr);
                    }
                }
                // The top-level records, each holding its nested "data" child array, are
                // serialized together into a single JSON string.
                entity.Data = JsonHelper.ModelToJson(records);
            }
            return entity;
        }

        #endregion
    }
}
