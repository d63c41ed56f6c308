/*
 * Provides the endpoints for wholesale demand scheduling and for the per-employee "look at
 * picture" replenishment cart. Each method reads its request values through self.Get, checks the
 * required ones with CheckStringParams, opens one connection for the whole call and returns a
 * CloudDataEntity whose Data is JSON. The scheduling endpoints pass their work to DAIndent, which
 * often fills a per-request temp table that the method then queries. The picture endpoints share
 * one header row per employee in u_picture_indent and its lines in u_picture_indentsub. That
 * header must exist before lines are saved, so AddOrEditWholeSaleLookPictureIndent (or the cashier
 * path of SaveWholeSaleLookPictureIndentSubInfo) has to run first.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess;
using Cloud.Public.BusinessLogic;
using Cloud.ALiYun.Entity;
using BRARINO.WeiXin.DataAccess;
using Cloud.DataService.BusinessLogic;
using System.Data;
using System.Drawing.Imaging;
using System.Resources;

namespace BRARINO.WeiXin.BusinessLogic
{
    public partial class BLIndent : BaseBusiness
    {
		/// <summary>
		/// Returns one page of an indent's scheduling lines plus a column layout for the client
		/// grid. DAIndent fills a temp table for the indent, and this method pages over that table.
		/// </summary>
		[ApiAttr("business.weixin.wholesale.indent.scheduling.sub.get", "获取需求排单主数据")]
		public CloudDataEntity QueryIndentSchedulingSubInfo()
		{
			CloudDataEntity cde = new CloudDataEntity();
			string id = self.Get("id").Value;
			self.CheckStringParams("单据编号", id, true, 301);
            //****打开连接****//
            using (DbBase db = self.GetDbBase())
            {
                DAIndent dai = new DAIndent();
				//设置表格结构
				DbArray fields = new DbArray();
				// The layout has only the row-number column, so the client gets every data column
				// without headings defined here.
				fields.Add(new DbObject { { "name", "#" }, { "width", 55 }, { "field", "sys_row_number" }, { "fixed", false }, { "group", "count" } });
				
				

				// GetTempTable yields a table name for this request only.
				// QueryIndentBhSchedulingBySub creates and fills it, and the paging query below
				// must read it on the same connection.
				string tempTable = self.GetTempTable;
				

				dai.QueryIndentBhSchedulingBySub(db, id, tempTable,self.Params);
				//调用分页sql
				int _pageSize = self.Get("pagenumber").AsInt32;//分页条数
				DbPageTable dt = new DbPageTable();
				dt.PageIndex = self.Get("pageindex").ToInt32();//当前页	
                int pageSize=dt.PageSize = _pageSize;//分页条数
				StringBuilder sbSql = new StringBuilder();
				sbSql.AppendLine("SELECT * FROM " + tempTable + " AS a");
				dt.Sql = sbSql.ToString();
				// Rows are paged in clothingid order, so each page index returns the same rows
				// each time for unchanged data.
				dt.PrimaryKey = "clothingid ASC";
                dt = db.PageQuery(dt, new { });
				DbObject retDt = new DbObject();
				retDt.Set("fields", JsonHelper.ModelToJson(fields));
				retDt.Add("data", JsonHelper.ModelToJson(dt.Data));			
				cde.Data = JsonHelper.ModelToJson(retDt);
				// RecordCount holds the total number of rows, not the number of pages.
				// GetWholeSaleLookPictureIndentSubBySpu returns a page count instead.
				cde.RecordCount = dt.RecordCount;
            }
			return cde;
		}
        /// <summary>
        /// Closes one scheduling line of an indent. All three values are required, and the
        /// close-out itself is done in DAIndent with the full request parameters.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.scheduling.indent.item.over", "结案补货排单明细")]
        public CloudDataEntity OverIndentSchedulingSub()
        {
            CloudDataEntity cde = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                string id = self.Get("id").Value;
                string sub_id = self.Get("sub_id").Value;
                string dtype_name = self.Get("dtype_name").Value;
                self.CheckStringParams("单据编号", id, true, 301);
                self.CheckStringParams("明细编号", sub_id, true, 301);
                self.CheckStringParams("结案类型", dtype_name, true, 301);
                DAIndent da = new DAIndent();
                da.OverIndentSchedulingSub(db, self.Params, id,sub_id,dtype_name);
                
            }
            return cde;
        }
		/// <summary>
		/// Runs the checks that must pass before stock is allocated to an indent. Tag starts at 0,
		/// and each failing check sets it to 9999 before raising a message.
		/// </summary>
		[ApiAttr("business.weixin.wholesale.indent.stock.check", "检查需求数超出可配")]
		public CloudDataEntity CheckIndentSchedulingStock()
		{
			CloudDataEntity cde = new CloudDataEntity();
			string id = self.Get("id").Value;
			self.CheckStringParams("单据编号", id, true, 301);
			using (DbBase db = self.GetDbBase())
			{
			    cde.Tag = 0;

				DAIndent da = new DAIndent();
			
				string tempTable = self.GetTempTable;

		
				// CheckIndentBhPnums fills the temp table with per-line quantities. The two probes
				// below read its stock_cynums and kp_stock_nums columns.
				da.CheckIndentBhPnums(db, id, tempTable, self.Params);

				// Finds any line that can still take stock: either stock_cynums is zero or more,
				// or it is negative but kp_stock_nums is still positive.
				DbArray hasStctem = db.Query("SELECT TOP 1 1 FROM " + tempTable + " AS a WHERE a.stock_cynums >= 0 OR (a.stock_cynums < 0 AND a.kp_stock_nums > 0)");
				// Finds any line whose stock_cynums is negative, whether or not stock is available
				// for it.
				DbArray hasJunk = db.Query("SELECT TOP 1 1 FROM " + tempTable + " AS a WHERE a.stock_cynums < 0");

                // With system parameter P1001309 on, only the employee tied to the indent's
                // customer may proceed. An indent with no customer skips this check.
                if (self.SystemParams.GetBoolean("P1001309"))
                {
                    DbObject p1 = db.QueryItem("SELECT a.customer_id FROM u_indent AS a WHERE a.id = @id", new { id });
                    string customer_id = p1.GetString("customer_id");
                    if (!string.IsNullOrWhiteSpace(customer_id))
                    {
                        DbObject p2 = db.QueryItem(@"SELECT b.id AS employe_id
FROM dbo.h_customer AS a 
INNER JOIN dbo.b_employe AS b ON a.employe_id = b.id 
WHERE a.id = @customer_id", new { customer_id });
                        // Compares the customer's employee id with the logged-in user's id, so a
                        // customer with no employee also fails here.
                        if (p2.GetString("employe_id") != self.UserInfo.GetString("id"))
                        {
                            cde.Tag = 9999;
                            throw new ResultException("系统参数控制【P1001309】，客户专属导购与登陆账号不一致！");
                        }
                    }
                }

                // The remaining checks run in this order: the indent was deleted, the indent is
                // closed (ov_sure > 0), no lines are left to allocate, and no stock can be
                // allocated.
                DbObject main_info = db.QueryItem(@"SELECT * FROM u_indent WHERE id = @id", new { id });
                if (main_info.IsEmpty()) { cde.Tag = 9999; self.ShowRaiseMessage("单据已删除，不允许此操作！"); }
                if (main_info.GetInt32("ov_sure") > 0) { cde.Tag = 9999; self.ShowRaiseMessage("单据已结案，不允许此操作！"); }

                DbArray subCheckDt = da.GetIndentSubNums(db, id);
                // An empty result from GetIndentSubNums is reported as the indent being fully
                // allocated.
                if(subCheckDt.Count()==0){cde.Tag = 9999; self.ShowRaiseMessage("已配货完毕，不允许此操作！");}

				// Fails only when no line can take stock and at least one line is short. For
				// example, lines with stock_cynums of -2 and -1 and kp_stock_nums of 0 give
				// hasStctem empty and hasJunk non-empty, so allocation is refused.
				if(hasStctem.Count==0&&hasJunk.Count>0){cde.Tag = 9999; self.ShowRaiseMessage("无货可配，配货失败！");}

            }
			return cde;
		}

        #region 批发看图补货
        /// <summary>
        /// Checks brand rights only when the employee's picture cart already has lines. An empty
        /// cart, or an employee with no header, passes without checking the customer.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.lookpicture.brand.item.chk", "检查批发看图补货需求品牌权限")]
        public CloudDataEntity CheckBrandPower()
        {
            CloudDataEntity cde = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAIndent dai = new DAIndent();
                string employe_id = self.Get("employe_id").Value;
                self.CheckStringParams("登陆帐号", employe_id, true, 301);
                string customer_id = self.Get("customer_id").Value;
                self.CheckStringParams("客户", employe_id, true, 301);


                // Reads the employee's single cart header, keyed by employe_id. The header's id is
                // the code that its lines in u_picture_indentsub carry.
                DbObject pictureInfo = db.QueryItem(@"SELECT * FROM dbo.u_picture_indent AS a WHERE a.employe_id = @employe_id", new { employe_id });

                if (db.ExistsSql(@"SELECT TOP 1 1 FROM dbo.u_picture_indentsub AS b WHERE code = @id", new { id = pictureInfo.GetString("id") }))
                {
                    // Throws if DAIndent reports that this customer lacks rights to the brands of
                    // the styles in the cart.
                    if (!dai.CheckBrandPower(db, employe_id, customer_id))
                    {
                        throw new ResultException("当前客户没有款式品牌权限");
                    }
                }

            }
            return cde;
        }
        /// <summary>
        /// Returns the employee's cart header as assembled by DAIndent.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.lookpicture.indent.item.get", "批发看图补货需求主数据查询")]
        public CloudDataEntity GetWholeSaleLookPictureIndent()
        {
            CloudDataEntity cde = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
				string employe_id = self.Get("employe_id").Value;
				self.CheckStringParams("登陆帐号", employe_id, true, 301);

                DAIndent dai = new DAIndent();
                cde.Data = JsonHelper.ModelToJson(dai.GetWholeSaleLookPictureIndent(db, employe_id));
            }
            return cde;
        }
        /// <summary>
        /// Returns one page of the cart grouped by style, for a picture grid with a fixed 12 items
        /// per page.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.lookpicture.indent.spu.sub.get", "批发看图补货需求款式明细数据查询")]
        public CloudDataEntity GetWholeSaleLookPictureIndentSubBySpu()
        {
            CloudDataEntity cde = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                string employe_id = self.Get("employe_id").Value;
                self.CheckStringParams("登陆帐号", employe_id, true, 301);

                DAIndent dai = new DAIndent();

                DbPageTable dt = new DbPageTable();
                dt.PageIndex = self.Get("pageindex").ToInt32();//当前页	
                int pageSize = dt.PageSize = 12;//分页条数

                DbObject pictureInfo = db.QueryItem(@"SELECT * FROM dbo.u_picture_indent AS a WHERE a.employe_id = @employe_id", new { employe_id });

                // P1022029 is passed through to the data layer, which decides how it changes the
                // query. AddOrEditWholeSaleLookPictureIndent uses the same parameter to make the
                // customer optional.
                bool P1022029 = self.SystemParams.GetBoolean("P1022029");

                dt = dai.GetWholeSaleLookPictureIndentSub(db, dt, self.Params, pictureInfo, P1022029);
                DbArray data = dt.Data;

                // Turns each stored image file name into a full address under the configured
                // UpdateUrl. Rows with an empty or null name keep their value.
                foreach (DbObject row in data)
                {
                    if (row.GetString("image_url") != "" && row.GetString("image_url") != null)
                    {
                        string imageUrl = ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + row.GetString("image_url");
                        row.Set("image_url", imageUrl);
                    }
                }

                cde.Data = dt.ToJson();
                // Returns the number of pages, rounded up, rather than rows. For example, 25 rows
                // with a page size of 12 give (25 + 11) / 12 = 3.
                cde.RecordCount = (dt.RecordCount + pageSize - 1) / pageSize;
            }
            return cde;
        }
        /// <summary>
        /// Returns cart lines at the detail level. The cashier path gives a plain array without
        /// paging, while the other path gives a paged grid with a column layout chosen by
        /// type_index.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.lookpicture.indent.sku.sub.get", "批发看图补货需求下单明细数据查询")]
        public CloudDataEntity GetWholeSaleLookPictureIndentSubBySku()
        {
            CloudDataEntity cde = new CloudDataEntity();
            DAIndent dai = new DAIndent();
            // type_index ("by_way") selects the grouping: "2" adds a colour column, "3" adds
            // colour, size and a delete action column, and any other value shows style columns
            // only.
            string by_way = self.Get("type_index").Value;
            string filter_data = self.Get("filter_data").Value;
            using (DbBase db = self.GetDbBase())
            {
                string employe_id = self.Get("employe_id").Value;
                self.CheckStringParams("登陆帐号", employe_id, true, 301);
                bool byCashier = self.Get("by_cashier").ToBool();
                DbObject pictureInfo = db.QueryItem(@"SELECT * FROM dbo.u_picture_indent AS a WHERE a.employe_id = @employe_id", new { employe_id });
                if (byCashier)
                {                   
                    // The cashier path skips the image address rewrite and the grid layout, so its
                    // image_url values are returned exactly as the data layer gives them.
                    DbArray data = dai.GetWholeSaleLookPictureIndentSubBySkuByCashier(db, self.Params, employe_id, pictureInfo, filter_data);
                    cde.Data = JsonHelper.ModelToJson(data);
                }
                else {
                    int _pageSize = self.Get("pagenumber").AsInt32;//分页条数
                    DbPageTable dt = new DbPageTable();
                    dt.PageIndex = self.Get("pageindex").ToInt32();//当前页	
                    int pageSize = dt.PageSize = _pageSize;//分页条数

                    dt = dai.GetWholeSaleLookPictureIndentSubBySku(db, dt, self.Params, employe_id, pictureInfo, filter_data, by_way);
                    DbArray data = dt.Data;

                    foreach (DbObject row in data)
                    {
                        if (row.GetString("image_url") != "" && row.GetString("image_url") != null)
                        {
                            string imageUrl = ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + row.GetString("image_url");
                            row.Set("image_url", imageUrl);
                        }
                    }

                    //设置表格结构
                    DbArray fields = new DbArray();
                    if (by_way.Equals("3"))
                    {
                        // The delete column is added first so that it is the leftmost column. It
                        // is shown only when rows are per size, because each such row maps to one
                        // line that DeleteWholeSaleLookPictureIndentSubInfo can remove.
                        fields.Add(new DbObject { { "name", "操作" }, { "width", 60 }, { "edit", "true" }, { "field", "del" }, { "fixed", false }, { "group", "count" } });
                    }

                    fields.Add(new DbObject { { "name", "图片" }, { "width", 55 }, { "field", "image_url" }, { "fixed", false }, { "group", "count" } });

                    fields.Add(new DbObject { { "name", "款式编号" }, { "width", 130 }, { "field", "styleid" }, { "fixed", false }, { "group", "" } });
                    fields.Add(new DbObject { { "name", "款式名称" }, { "width", 140 }, { "field", "stylename" }, { "fixed", false }, { "group", "" } });

                    if (by_way.Equals("2"))
                    {
                        fields.Add(new DbObject { { "name", "颜色" }, { "width", 80 }, { "field", "colorname" }, { "fixed", false }, { "group", "" } });
                    }

                    if (by_way.Equals("3"))
                    {
                        fields.Add(new DbObject { { "name", "颜色" }, { "width", 80 }, { "field", "colorname" }, { "fixed", false }, { "group", "" } });
                        fields.Add(new DbObject { { "name", "尺码" }, { "width", 80 }, { "field", "sizename" }, { "fixed", false }, { "group", "" } });
                    }

                    fields.Add(new DbObject { { "name", "数量" }, { "width", 70 }, { "field", "nums" }, { "fixed", false }, { "group", "" } });
                    fields.Add(new DbObject { { "name", "结算价" }, { "width", 80 }, { "field", "s_price" }, { "fixed", false }, { "group", "" } });
                    fields.Add(new DbObject { { "name", "备注" }, { "width", 120 }, { "field", "comment" }, { "fixed", false }, { "group", "" } });
                    // The four stock columns use group "sum", while the other columns use "" or
                    // "count". The summary object sent with them is always empty, so any totals
                    // are left to the client.
                    fields.Add(new DbObject { { "name", "目前库存" }, { "width", 75 }, { "field", "k_num" }, { "fixed", false }, { "group", "sum" } });
                    fields.Add(new DbObject { { "name", "可配库存" }, { "width", 75 }, { "field", "p_num" }, { "fixed", false }, { "group", "sum" } });
                    fields.Add(new DbObject { { "name", "在途库存" }, { "width", 75 }, { "field", "zt_num" }, { "fixed", false }, { "group", "sum" } });
                    fields.Add(new DbObject { { "name", "合计库存" }, { "width", 75 }, { "field", "total_num" }, { "fixed", false }, { "group", "sum" } });
                    
                    DbObject retData = new DbObject();
                    retData.Set("fields", JsonHelper.ModelToJson(fields));
                    retData.Add("data", JsonHelper.ModelToJson(dt.Data));
                    retData.Add("summary", JsonHelper.ModelToJson(new DbObject()));

                    cde.Data = JsonHelper.ModelToJson(retData);
                    cde.RecordCount = dt.RecordCount;
                    cde.Data = JsonHelper.ModelToJson(retData);
                }

            }
            return cde;
        }
        /// <summary>
        /// Returns the detail quantities of a single style in the employee's cart, as built by
        /// DAIndent.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.lookpicture.indent.sku.data.get", "批发看图补货需求下单明细数据查询-汇总")]
        public CloudDataEntity GetWholeSaleLookPictureIndentSubBySkuData()
        {
            CloudDataEntity cde = new CloudDataEntity();
            DAIndent dai = new DAIndent();
            
            using (DbBase db = self.GetDbBase())
            {
                string employe_id = self.Get("employe_id").Value;
                self.CheckStringParams("登陆帐号", employe_id, true, 301);
                string style_id = self.Get("style_id").Value;
                self.CheckStringParams("款式编号", style_id, true, 301);

                DbArray data = dai.GetWholeSaleLookPictureIndentSubBySkuData(db, self.Params, employe_id, style_id);
                cde.Data = JsonHelper.ModelToJson(data);          
            }
            return cde;
        }
        /// <summary>
        /// Deletes the single cart line whose id matches. A non-matching id deletes nothing and
        /// still returns success.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.lookpicture.indent.sku.sub.del", "删除批发看图补货需求明细表格数据")]
        public CloudDataEntity DeleteWholeSaleLookPictureIndentSubInfo()
        {
            CloudDataEntity cde = new CloudDataEntity();
            DAIndent dai = new DAIndent();
            using (DbBase db = self.GetDbBase())
            {
                string id = self.Get("id").Value;
                self.CheckStringParams("明细id", id, true, 301);
                db.Execute(@"DELETE a FROM u_picture_indentsub AS a WHERE a.id = @id", new { id });
            }
            return cde;
        }
        /// <summary>
        /// Overwrites the quantity and price of one cart line. Only id and nums are required;
        /// s_price is passed to SQL as received.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.lookpicture.indent.sku.sub.edit", "修改批发看图补货需求明细表格数据")]
        public CloudDataEntity UpdateWholeSaleLookPictureIndentSubInfo()
        {
            CloudDataEntity cde = new CloudDataEntity();
            DAIndent dai = new DAIndent();
            using (DbBase db = self.GetDbBase())
            {
                string id = self.Get("id").Value;
                self.CheckStringParams("明细id", id, true, 301);
                string nums = self.Get("nums").Value;
                self.CheckStringParams("数量", nums, true, 301);
                string s_price = self.Get("s_price").Value;

                db.Execute(@"UPDATE a SET a.nums = @nums,a.s_price = @s_price FROM u_picture_indentsub AS a WHERE a.id = @id", new { id, nums, s_price });
            }
            return cde;
        }

        /// <summary>
        /// Creates or updates the employee's single cart header through a MERGE keyed on
        /// employe_id, so calling it again updates the same row instead of adding one.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.lookpicture.indent.eidt", "新增修改批发看图补货需求下单")]
        public CloudDataEntity AddOrEditWholeSaleLookPictureIndent()
        {
            CloudDataEntity cde = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                string employe_id = self.Get("employe_id").Value;
                self.CheckStringParams("登陆帐号", employe_id, true, 301);
                string customer_id = self.Get("customer_id").Value;//客户类型可为空
                // The customer is required unless P1022029 is on or the call comes from the
                // cashier.
                if (!self.SystemParams.GetBoolean("P1022029") && !self.Get("by_cashier").ToBool())
                {
                    self.CheckStringParams("客户编号", customer_id, true, 301);//客户类型可为空
                }
                string depot_id = self.Get("depot_id").Value;
                self.CheckStringParams("下单门店", depot_id, true, 301);
                string setdepot_id = self.Get("setdepot_id").Value;
                self.CheckStringParams("发货仓库", setdepot_id, true, 301);
                string comment = self.Get("comment").Value;

                // An empty or blank customer_id is stored as NULL. A new row gets its id from
                // dbo.func_id(), and cr_date and cr_name are set only on insert.
                db.Execute(@"MERGE INTO dbo.u_picture_indent AS aa
USING
(
	SELECT @employe_id AS employe_id,
		   CASE WHEN ISNULL(@customer_id, '') = '' THEN NULL ELSE @customer_id END AS customer_id,
		   @depot_id AS depot_id,
		   @setdepot_id AS setdepot_id,
		   @comment AS comment
) AS bb ON aa.employe_id = bb.employe_id
WHEN NOT MATCHED THEN INSERT(id,employe_id,customer_id,setdepot_id,depot_id,comment,cr_date,cr_name)
VALUES(dbo.func_id(),bb.employe_id,bb.customer_id,bb.setdepot_id,bb.depot_id,bb.comment,GETDATE(),@username)
WHEN MATCHED THEN UPDATE SET aa.customer_id = bb.customer_id,aa.depot_id = bb.depot_id,aa.setdepot_id = bb.setdepot_id,aa.comment = bb.comment;", new { employe_id, customer_id, depot_id, setdepot_id, comment, username = self.UserInfo.GetString("username") });
            }
            return cde;
        }

        /// <summary>
        /// Returns, for one style, the stock and the quantity already in the employee's cart for
        /// each colour and size pair.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.lookpicture.data.style.get", "按款获取批发看图补货需求明细表格数据")]
        public CloudDataEntity GetWholeSaleLookPictureIndentSubInfoByStyle()
        {
            CloudDataEntity cde = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DbPageTable dt = new DbPageTable();
                string employe_id = self.Get("employe_id").Value;
                self.CheckStringParams("登陆帐号", employe_id, true, 301);
                string style_id = self.Get("style_id").Value;
                self.CheckStringParams("款式编号", style_id, true, 301);

                string tempTable = self.GetTempTable;

                // Stock rows go in with nums 0, and cart rows go in with stock_nums left NULL.
                // Only stock in the depot whose depotid is '1001' is counted.
                db.Execute(@"
CREATE TABLE " + tempTable + @"
(
    color_id BIGINT,
    size_id BIGINT,
    stock_nums INT,
    nums INT
)

INSERT INTO " + tempTable + @"(color_id,size_id,stock_nums,nums)
SELECT b.color_id,b.size_id,SUM(a.p_num) AS stock_nums,0 AS nums
FROM dbo.b_stock AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
WHERE a.depot_id = (SELECT k1.id FROM b_depot k1 WHERE k1.depotid = '1001') AND b.style_id = @style_id
GROUP BY b.color_id,b.size_id

INSERT INTO " + tempTable + @"(color_id,size_id,nums)
SELECT c.color_id,c.size_id,SUM(b.nums) AS nums
FROM dbo.u_picture_indent AS a
INNER JOIN dbo.u_picture_indentsub AS b ON a.id = b.code
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
WHERE a.employe_id = @employe_id AND c.style_id = @style_id
GROUP BY c.color_id,c.size_id", new { employe_id, style_id });

                // Grouping merges the two kinds of rows per colour and size. SUM ignores NULL, so
                // a pair that is in the cart but has no stock row returns NULL for stock_nums
                // rather than 0. The ids are cast to VARCHAR so that they are returned as strings.
                string sql = @"
SELECT CAST(a.color_id AS VARCHAR(50)) AS color_id,
       CAST(a.size_id AS VARCHAR(50)) AS size_id,
       SUM(a.stock_nums) AS stock_nums,
       SUM(a.nums) AS nums
FROM " + tempTable + @" AS a
GROUP BY a.color_id,a.size_id";


                cde.Data = JsonHelper.ModelToJson(db.Query(sql, new { employe_id, style_id }));

            }
            return cde;
        }
        /// <summary>
        /// Saves a batch of cart lines sent as a JSON array in "data_sub" into the employee's cart.
        /// It adds new lines and overwrites quantities on matching lines.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.lookpicture.indent.sub.eidt", "修改批发看图补货需求明细表格数据")]
        public CloudDataEntity SaveWholeSaleLookPictureIndentSubInfo()
        {
            CloudDataEntity cde = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {

                string employe_id = self.Get("employe_id").Value;
                self.CheckStringParams("登陆帐号", employe_id, true, 301);
                string data_sub = self.Get("data_sub").Value;
                if (string.IsNullOrWhiteSpace(data_sub))
                {
                    self.ShowRaiseMessage("明细数据为空，无法修改！");
                }
                DbArray data_subDt = JsonHelper.JsonToDbArray(data_sub);

                // A cashier call creates or updates the header itself, using the session depot, so
                // the header check below passes without a separate header save.
                if (self.Get("by_cashier").ToBool())
                {
                    string depot_id = self.Depot_Id;
                    self.CheckStringParams("下单门店", depot_id, true, 301);

                    db.Execute(@"
MERGE INTO dbo.u_picture_indent AS aa
USING
(
	SELECT @employe_id AS employe_id,@depot_id AS depot_id
) AS bb ON aa.employe_id = bb.employe_id
WHEN NOT MATCHED THEN INSERT(id,employe_id,depot_id,cr_date,cr_name)
VALUES(dbo.func_id(),bb.employe_id,bb.depot_id,GETDATE(),@username)
WHEN MATCHED THEN UPDATE SET aa.depot_id = bb.depot_id;", new { employe_id, depot_id, username = self.UserInfo.GetString("username") });                
                }


                // Every other call needs a header saved beforehand by
                // AddOrEditWholeSaleLookPictureIndent. Its id becomes the code of each line
                // written below.
                DbObject pictureInfo = db.QueryItem(@"SELECT * FROM dbo.u_picture_indent AS a WHERE a.employe_id = @employe_id", new { employe_id });
                if (string.IsNullOrEmpty(pictureInfo.GetString("id"))) { self.ShowRaiseMessage("请先保存主单数据，再下单!"); }

                string tempTable = self.GetTempTable;

                // The temp table's columns are the fields that the later SQL reads from each
                // posted element: style, colour, size, quantity, price and comment.
                db.Execute(@"CREATE TABLE " + tempTable + @"(style_id BIGINT,color_id BIGINT,size_id BIGINT,nums INT,s_price MONEY,comment VARCHAR(500))");
                db.InsertDbArry(tempTable, data_subDt);

                // Input rows are summed per size and price, matched to b_clothing to get
                // clothing_id, and rows whose total is 0 are dropped, so a 0 neither inserts nor
                // changes a line. A matching line (same clothing, code and price, with NULL
                // treated as 0) has nums replaced, not added to. For example, posting 2 and 3 of
                // one size at price 50 sets that line to 5. A new line also stores the comment.
                // Every new line in one save gets the same show_order, the current maximum plus 1.
                string sql = @"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT a.style_id,a.color_id,a.size_id,SUM(a.nums) AS nums,a.s_price,MAX(a.comment) AS comment
INTO #temp
FROM " + tempTable + @" AS a
GROUP BY a.style_id,a.color_id,a.size_id,a.s_price

DECLARE @show_order INT
SELECT @show_order = MAX(ISNULL(a.show_order, 0)) FROM u_picture_indentsub AS a WHERE a.code = @code

--数量明细
MERGE INTO u_picture_indentsub AS aa
USING
(
	SELECT b.id AS clothing_id,SUM(ISNULL(a.nums, 0)) AS nums,a.s_price,MAX(a.comment) AS comment
	FROM #temp AS a
	INNER JOIN dbo.b_clothing AS b ON a.style_id = b.style_id AND a.color_id = b.color_id AND a.size_id = b.size_id
	GROUP BY b.id,a.s_price
	HAVING SUM(ISNULL(a.nums, 0)) != 0
) AS bb ON aa.clothing_id = bb.clothing_id AND aa.code = @code AND ISNULL(aa.s_price, 0) = ISNULL(bb.s_price, 0)
WHEN MATCHED THEN UPDATE SET aa.nums = bb.nums,aa.update_date = GETDATE(),aa.update_name = @username
WHEN NOT MATCHED THEN INSERT(id,code,clothing_id,nums,s_price,comment,cr_date,cr_name,show_order)
VALUES(dbo.func_id(),@code,bb.clothing_id,bb.nums,bb.s_price,bb.comment,GETDATE(),@username,ISNULL(@show_order, 0) + 1);";

                db.Execute(sql, new { code = pictureInfo.GetString("id"), username = self.UserInfo.GetString("username") });

            }
            return cde;
        }




        #endregion
    }
   

	
}
