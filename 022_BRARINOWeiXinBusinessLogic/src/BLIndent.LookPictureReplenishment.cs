/*
 * Builds the "look at pictures" restock workflow for wholesale WeChat ordering: it turns an
 * employee's picture order and a caller-supplied temp table of lines into a sales order, and
 * serves the customer-tracking grid and two category navigation lists. The restock method reads
 * the employee's u_picture_indent row and then either merges the temp lines into today's newest
 * matching open look-picture order or creates a new one. In both cases the actual write is
 * delegated through PostHelper to the indent edit or add API. The two navigation methods choose a
 * b_style category column from system parameters, and the horizontal list is filtered by the value
 * picked in the vertical list.
 */
using Cloud.Public;
using Cloud.Public.BusinessLogic.refbill;
using Cloud.Public.BusinessLogic.tools;
using Cloud.Public.Domain.tools;
using Cloud.Public.Entity;
using BRARINO.WeiXin.DataAccess;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace BRARINO.WeiXin.BusinessLogic
{
	public partial class BLIndent : BaseBusiness
	{
		/// <summary>
		/// 生成补货单
		/// </summary>
		/// <returns></returns>
		[ApiAttr("business.weixin.wholesale.lookpicture.indent.indentbh.add", "生成补货单")]
		public CloudDataEntity AddWholeSaleLookPictureIndentIndentBh()
		{
			CloudDataEntity loResult = new CloudDataEntity();

			using (DbBase loDb = self.GetDbBase())
			{
				DAIndent loDaIndent = new DAIndent();

				string llEmployeId = self.Get("employe_id").Value;
				self.CheckStringParams("登陆帐号", llEmployeId, true, WarningLevel.Warning);

				string llByMerge = self.Get("by_merge").Value;
				self.CheckStringParams("生成方式", llByMerge, true, WarningLevel.Warning);

				string llTempName = self.Get("temp_name").Value;
				self.CheckStringParams("临时表", llTempName, true, WarningLevel.Warning);

				// The name is spliced directly into the SQL text below, so only '#', letters,
				// digits, underscore and dots may appear: "#tmp_1" or "dbo.t1" pass, while "t1; x"
				// or "[t1]" are reported as invalid.
				if (!String.IsNullOrEmpty(llTempName) && !Regex.IsMatch(llTempName, @"^[#\w\.]+$"))
				{
					self.ShowRaiseMessage("临时表名称无效！");
				}

				// Each employee has one picture-order header. Its id keys the detail rows checked
				// next, and its shipping depot, depot and customer become the defaults for the
				// indent being built.
				DbObject loPicIndent = loDb.QueryItem("SELECT * FROM dbo.u_picture_indent AS a WHERE a.employe_id = @employe_id", new { employe_id = llEmployeId });

				if (!loDb.ExistsSql("SELECT TOP 1 1 FROM dbo.u_picture_indentsub AS b WHERE code = @id", new { id = loPicIndent.GetString("id") }))
				{
					self.ShowRaiseMessage("当前下单明细为空，请先下单！");
				}

				string llSetDepotId = loPicIndent.GetString("setdepot_id");
				string llDepotId = loPicIndent.GetString("depot_id");
				string llCustomerId = loPicIndent.GetString("customer_id");

				// In cashier mode the shipping depot and comment come from the request and are
				// written back into loPicIndent, so the "add" branch, which reads setdepot_id and
				// comment from loPicIndent, picks up the overridden values.
				bool llByCashier = self.Get("by_cashier").ToBool();
				if (llByCashier)
				{
					llSetDepotId = self.Get("setdepot_id").Value;
					self.CheckStringParams("发货地", llSetDepotId, true, WarningLevel.Warning);
					loPicIndent.Set("setdepot_id", llSetDepotId);
					loPicIndent.Set("comment", self.Get("comment").Value);
					llDepotId = loPicIndent.GetString("depot_id");
				}

				// The transaction opens only after all parameter and data checks, so those checks
				// do no database work that needs rolling back.
				loDb.BeginTransaction();

				if (llByMerge == "merge")
				{
					// The merge target is the most recently created order that is still open
					// (states = 0), was made from pictures (by_look = 1), has the same shipping
					// depot, depot and customer, and has a set_date on today's calendar day. Style
					// 120 truncated to 10 characters compares dates as yyyy-mm-dd.
					DbObject loLastIndent = loDb.QueryItem(@"SELECT TOP 1 * FROM dbo.u_indent AS a WHERE a.states = 0 AND a.by_look = 1 AND a.setdepot_id = @setdepot_id AND a.depot_id = @depot_id AND a.customer_id = @customer_id AND CONVERT(VARCHAR(10),a.set_date,120) = CONVERT(VARCHAR(10),GETDATE(),120) ORDER BY cr_date DESC", new { customer_id = llCustomerId, setdepot_id = llSetDepotId, depot_id = llDepotId });
					string llIndent = loLastIndent.GetString("id");

					if (!loDb.ExistsSql("SELECT TOP 1 1 FROM dbo.u_indent AS a WHERE a.id = @id", new { id = llIndent }))
					{
						self.ShowRaiseMessage("检测合并单据不存在！");
					}

					if (loLastIndent.GetString("states") == "2")
					{
						self.ShowRaiseMessage("合并单据已结算，不允许合单！");
					}

					DbObject loInfo = new DbObject();
					loInfo.Add("UserId", self.UserInfo.GetString("userid_auto"));
					loInfo.Add("UserName", self.UserInfo.GetString("username"));

					// The existing order lines and the temp rows are unioned and then grouped per
					// garment, so quantities add up and prices take the maximum. For example, 3 of
					// a garment already on the order plus 2 of it in the temp table gives one row
					// with nums = 5. Temp rows contribute an empty comment.
					DbArray loArraySub = loDb.Query(@"
SELECT k1.clothing_id,k1.style_id,k1.color_id,k1.size_id,SUM(k1.nums) AS nums,
	   MAX(k1.x_price) AS x_price,MAX(k1.s_price) AS s_price,MAX(k1.discount) AS discount,MAX(k1.comment) AS comment
FROM 
(
	SELECT b.clothing_id,MAX(c.style_id) AS style_id,MAX(c.color_id) AS color_id,MAX(c.size_id) AS size_id,
		   SUM(b.nums) AS nums,b.x_price,MAX(b.j_cost) AS j_cost,MAX(b.j_price) AS j_price,b.s_price,MAX(b.discount) AS discount,
		   MAX(a.comment) AS comment
	FROM dbo.u_indent AS a
	INNER JOIN dbo.u_indentsub AS b ON a.id = b.code
	INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
	WHERE a.id = @id
	GROUP BY b.clothing_id,b.x_price,b.s_price
	UNION ALL
	SELECT a.clothing_id,a.style_id,a.color_id,a.size_id,
		   a.nums,a.x_price,a.j_cost,a.j_price,a.s_price,a.discount,'' AS comment
	FROM " + llTempName + @" AS a
) AS k1
GROUP BY k1.clothing_id,k1.style_id,k1.color_id,k1.size_id", new { id = llIndent });

					// The edit call receives the existing order id plus the full merged line set.
					// It keeps that order's set_date and comment rather than the picture order's.
					PostHelper loPost = new PostHelper();
					loPost.AddItem("id", llIndent);
					loPost.AddItem("setdepot_id", llSetDepotId);
					loPost.AddItem("depot_id", llDepotId);
					loPost.AddItem("customer_id", llCustomerId);
					loPost.AddItem("set_date", loLastIndent.GetString("set_date"));
					loPost.AddItem("comment", loLastIndent.GetString("comment"));
					loPost.AddItem("selltype", "看图补货");
					loPost.AddItem("arr_sub", JsonHelper.ModelToJson(loArraySub));

					var loResultIndent = loPost.Invoke(self, "business.weixin.wholesale.indent.item.edit", new DbArray(), loInfo);

					// A successful call with blank Data still counts as a failure. Only non-blank
					// Data is passed back to the caller as the result.
					if (loResultIndent.Success)
					{
						if (String.IsNullOrWhiteSpace(loResultIndent.Data))
						{
							loResult.Success = false;
							loResult.MessageInfo = "生成失败！" + loResult.MessageInfo;
						}
						else
						{
							loResult.Data = loResultIndent.Data;
						}
					}
					else
					{
						loResult.Success = false;
						loResult.MessageInfo = loResultIndent.MessageInfo;
					}
				}
				else if (llByMerge == "add")
				{
					// A new order takes the temp rows unchanged, with no merging against existing
					// lines.
					DbArray loArraySub = loDb.Query(@"
SELECT a.clothing_id,a.style_id,a.color_id,a.size_id,
	   a.nums,a.x_price,a.j_cost,a.j_price,a.s_price,a.discount
FROM " + llTempName + " AS a");

					DbObject loInfo = new DbObject();
					loInfo.Add("UserId", self.UserInfo.GetString("userid_auto"));
					loInfo.Add("UserName", self.UserInfo.GetString("username"));

					PostHelper loPost = new PostHelper();
					// The new order is flagged by_look = 1, which is the flag the merge query
					// looks for. A later "merge" on the same day can therefore find it.
					loPost.AddItem("dtype", "2");
					loPost.AddItem("customer_id", llCustomerId);
					loPost.AddItem("setdepot_id", loPicIndent.GetString("setdepot_id"));
					loPost.AddItem("depot_id", loPicIndent.GetString("depot_id"));
					loPost.AddItem("xqbh_comment", loPicIndent.GetString("comment"));
					loPost.AddItem("selltype", "看图补货");
					loPost.AddItem("arr_sub", JsonHelper.ModelToJson(loArraySub));
					loPost.AddItem("by_look", "1");
					loPost.AddItem("quota_d_type", self.Get("quota_d_type").Value);
					loPost.AddItem("by_cashier", llByCashier ? "1" : "0");

					var loResultBh = loPost.Invoke(self, "business.weixin.wholesale.indent.item.add", new DbArray(), loInfo);

					if (loResultBh.Success)
					{
						if (String.IsNullOrWhiteSpace(loResultBh.Data))
						{
							loResult.Success = false;
							loResult.MessageInfo = "生成失败！" + loResult.MessageInfo;
						}
						else
						{
							loResult.Data = loResultBh.Data;
						}
					}
					else
					{
						loResult.Success = false;
						loResult.MessageInfo = loResultBh.MessageInfo;
					}
				}
				else
				{
					self.ShowRaiseMessage("类型未知，生成失败！");
				}

				// Commit is reached on both branches, including when the delegated call reported
				// failure in loResult.
				loDb.Commit();
			}

			return loResult;
		}

		/// <summary>
		/// 查询客户跟踪
		/// </summary>
		/// <returns></returns>
		[ApiAttr("business.weixin.wholesale.lookpicture.indent.track.item.get", "查询客户跟踪")]
		public CloudDataEntity GetWholeSaleLookPictureIndentDataTrack()
		{
			CloudDataEntity loResult = new CloudDataEntity();
			DAIndent loDaIndent = new DAIndent();

			String llTypeIndex = self.Get("type_index").Value;
			String llFilterData = self.Get("filter_data").Value;

			using (DbBase loDb = self.GetDbBase())
			{
				// pagenumber is used as the page size and pageindex as the page to return. The
				// DAIndent call fills Data and RecordCount for that page.
				int liPageNumber = self.Get("pagenumber").AsInt32;

				DbPageTable loPageTable = new DbPageTable();
				loPageTable.PageIndex = self.Get("pageindex").ToInt32();
				loPageTable.PageSize = liPageNumber;
				loPageTable = loDaIndent.GetWholeSaleLookPictureIndentDataTrack(loDb, loPageTable, self.Params, llFilterData, llTypeIndex);

				DbArray loFields = new DbArray();

				// Column descriptors for the client grid. "group" names the footer aggregate for a
				// column: a count for customer name, sums for quantity and amount, and none
				// otherwise.
				loFields.Add(new DbObject(new Dictionary<string, object> { { "name", "客户名称" }, { "width", 110 }, { "field", "customer_name" }, { "rowclick", "true" }, { "fixed", false }, { "group", "count" } }));
				loFields.Add(new DbObject(new Dictionary<string, object> { { "name", "客户类型" }, { "width", 100 }, { "field", "s_type" }, { "rowclick", "true" }, { "fixed", false }, { "group", "" } }));
				loFields.Add(new DbObject(new Dictionary<string, object> { { "name", "数量" }, { "width", 110 }, { "field", "nums" }, { "rowclick", "true" }, { "fixed", false }, { "group", "sum" } }));
				loFields.Add(new DbObject(new Dictionary<string, object> { { "name", "结算金额" }, { "width", 100 }, { "field", "spsums" }, { "rowclick", "true" }, { "fixed", false }, { "group", "sum" } }));
				loFields.Add(new DbObject(new Dictionary<string, object> { { "name", "最后销售日期" }, { "width", 135 }, { "field", "last_goods_date" }, { "rowclick", "true" }, { "fixed", false }, { "group", "" } }));
				loFields.Add(new DbObject(new Dictionary<string, object> { { "name", "未拿货天数" }, { "width", 90 }, { "field", "not_indent_day_number" }, { "rowclick", "true" }, { "fixed", false }, { "group", "" } }));

				// Each part is serialized on its own and then the wrapper is serialized again, so
				// fields, data and summary reach the client as JSON strings inside a JSON object.
				// The summary part is always an empty object.
				DbObject loResultData = new DbObject();
				loResultData.Set("fields", JsonHelper.ModelToJson(loFields));
				loResultData.Add("data", JsonHelper.ModelToJson(loPageTable.Data));
				loResultData.Add("summary", JsonHelper.ModelToJson(new DbObject()));

				loResult.Data = JsonHelper.ModelToJson(loResultData);
				loResult.RecordCount = loPageTable.RecordCount;
				loResult.Data = JsonHelper.ModelToJson(loResultData);
			}

			return loResult;
		}




		/// <summary>
		/// 获取竖向导航栏的属性
		/// </summary>
		/// <returns></returns>
		[ApiAttr("business.weixin.wholesale.lookpicture.vertical.attr.get", "获取竖向导航栏的属性")]
		public CloudDataEntity GetFilterVerticalAttrName()
		{
			CloudDataEntity loResult = new CloudDataEntity();

			using (DbBase loDb = self.GetDbBase())
			{
				String llEmployeId = self.Get("employe_id").Value;
				self.CheckStringParams("登陆帐号", llEmployeId, true, WarningLevel.Warning);

				
				// The column name is concatenated into the SQL text. It can only be one of four
				// fixed literals and falls back to st_type when P1001346 holds any other value.
				string llStStringName = "st_type";
				string llEnumValue = self.SystemParams.GetString("P1001346");
				switch (llEnumValue)
				{
					case "款式种类":
						llStStringName = "st_type";
						break;
					case "款式大类":
						llStStringName = "st_dl";
						break;
					case "款式小类":
						llStStringName = "st_xl";
						break;
					case "款式科目":
						llStStringName = "st_xz";
						break;
				}


				StringBuilder loSql = new StringBuilder();

				// Rows come out in order_no order: a single '全部' row first, then each distinct
				// non-empty category of active styles, then one '未分类' row only if some active
				// style has that column empty.
				loSql.AppendLine(@"
SELECT aa.name,aa.order_no
FROM (
	SELECT '全部' AS name,1 AS order_no
	UNION ALL
	SELECT CASE WHEN ISNULL(a." + llStStringName + @", '') = '' THEN '未分类' ELSE a." + llStStringName + @" END AS name,2 AS order_no
	FROM dbo.b_style AS a
	WHERE a.states = 1
	AND ISNULL(a." + llStStringName + @", '') != ''
	GROUP BY CASE WHEN ISNULL(a." + llStStringName + @", '') = '' THEN '未分类' ELSE a." + llStStringName + @" END
	UNION ALL
	SELECT TOP 1 '未分类' AS name,3 AS order_no
	FROM dbo.b_style AS a
	WHERE a.states = 1
	AND ISNULL(a." + llStStringName + @", '') = ''
) AS aa
ORDER BY aa.order_no");

				// The query has no parameters, so an empty anonymous object is passed.
				loResult.Data = JsonHelper.ModelToJson(loDb.Query(loSql.ToString(), new { }));
			}

			return loResult;
		}

		/// <summary>
		/// 获取横向导航栏的属性
		/// </summary>
		/// <returns></returns>
		[ApiAttr("business.weixin.wholesale.lookpicture.horizon.attr.get", "获取横向导航栏的属性")]
		public CloudDataEntity GetFilterHorizonAttrName()
		{
			CloudDataEntity loResult = new CloudDataEntity();

			using (DbBase loDb = self.GetDbBase())
			{
				String llEmployeId = self.Get("employe_id").Value;
				self.CheckStringParams("登陆帐号", llEmployeId, true, WarningLevel.Warning);


				string llStStringName = "st_type";
				// The vertical column mirrors GetFilterVerticalAttrName's mapping of P1001346, so
				// the value picked in the vertical list is compared against the same column here.
				string llVerticalStName = "st_type";
				switch (self.SystemParams.GetString("P1001346"))
				{
					case "款式大类":
						llVerticalStName = "st_dl";
						break;
					case "款式小类":
						llVerticalStName = "st_xl";
						break;
					case "款式科目":
						llVerticalStName = "st_xz";
						break;
				}

				// The horizontal column is chosen the same way but from P1001347, with st_type as
				// the default.
				string llEnumValue = self.SystemParams.GetString("P1001347");
				switch (llEnumValue)
				{
					case "款式种类":
						llStStringName = "st_type";
						break;
					case "款式大类":
						llStStringName = "st_dl";
						break;
					case "款式小类":
						llStStringName = "st_xl";
						break;
					case "款式科目":
						llStStringName = "st_xz";
						break;
				}


				StringBuilder loSql = new StringBuilder();

				// Same three-part shape as the vertical list, but only styles whose vertical
				// column equals @filter_vertical_name are counted. The match is plain equality
				// against stored values.
				loSql.AppendLine(@"
SELECT aa.name,aa.order_no
FROM (
	SELECT '全部' AS name,1 AS order_no
	UNION ALL
	SELECT CASE WHEN ISNULL(a." + llStStringName + @", '') = '' THEN '未分类' ELSE a." + llStStringName + @" END AS name,2 AS order_no
	FROM dbo.b_style AS a
	WHERE a.states = 1
	AND ISNULL(a." + llStStringName + @", '') != ''
	AND a." + llVerticalStName + @" = @filter_vertical_name
	GROUP BY CASE WHEN ISNULL(a." + llStStringName + @", '') = '' THEN '未分类' ELSE a." + llStStringName + @" END
	UNION ALL
	SELECT TOP 1 '未分类' AS name,3 AS order_no
	FROM dbo.b_style AS a
	WHERE a.states = 1
	AND ISNULL(a." + llStStringName + @", '') = ''
	AND a." + llVerticalStName + @" = @filter_vertical_name
) AS aa
ORDER BY aa.order_no");

				// The vertical selection arrives as filter_vertical_name and is bound as a
				// parameter rather than spliced into the SQL text.
				loResult.Data = JsonHelper.ModelToJson(loDb.Query(loSql.ToString(), new { filter_vertical_name = self.Get("filter_vertical_name").Value }));
			}

			return loResult;
		}
	}
}
