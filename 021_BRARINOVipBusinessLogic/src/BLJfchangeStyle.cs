/*
 * Serves API calls for a points-for-goods scheme bill: a header row with dates and a description,
 * plus lists of VIP card types, shops and styles tied to it by the bill code. Each endpoint reads
 * its inputs from self, either as request parameters or as a posted DbObject, and opens its own
 * connection. The work then goes to DAJfchangeStyle or to inline SQL. ChkSure moves the header
 * between states through the checked and sure columns, and GetStyle deducts a member's points and
 * writes a posted retail sale in one transaction.
 */
using Cloud.Public.Entity;
using Cloud.Public.DataAccess;
using Cloud.Public.DataAccess.system;
using Cloud.Public.BusinessLogic;

using BRARINO.Vip.DataAccess;
using Cloud.Public;

using Cloud.DataService.BusinessLogic;
using Cloud.Public.BusinessLogic.system;
using Cloud.Public.BusinessLogic.domain;

namespace BRARINO.Vip.BusinessLogic
{
	[ApiAttr("业务管理-会员积分换商品-业务处理")]
	public class BLJfchangeStyle : BaseBusiness {
		[ApiAttr("business.vipjfchange.style.qfields.get", "获取积分换商品界面字段列表")]
		public CloudDataEntity GetQueryFields()
		{
			var result = new CloudDataEntity();

			var fields = new CloudFieldList();

			// The fields are serialized in the order listed, so this order is the order the client
			// receives.
			fields.AddFields(new CloudFieldEntity[] {
					new CloudFieldEntity(100001, "code", "单据编号", 177, "单据", ""),
					new CloudFieldEntity(100007, "begdate", "开始日期", 100, "明细", ""),
					new CloudFieldEntity(100008, "enddate", "结束日期", 100, "明细", ""),
					new CloudFieldEntity(100004, "set_name", "方案说明", 300, "明细", ""),
					new CloudFieldEntity(100009, "comment", "描述", 300, "明细", ""),
					new CloudFieldEntity(100010, "cr_name", "制单人", 80, "明细", ""),
					new CloudFieldEntity(100011, "cr_date", "制单日期", 140, "明细", ""),
					new CloudFieldEntity(100010, "chk_name", "审核人", 80, "明细", ""),
					new CloudFieldEntity(100011, "chk_date", "审核日期", 140, "明细", ""),
					new CloudFieldEntity(100010, "sure_name", "登帐人", 80, "明细", ""),
					new CloudFieldEntity(100011, "sure_date", "登帐日期", 140, "明细", "")
			});
			// The list goes back as a JSON string in Data, not as an object.
			result.Data = JsonHelper.ModelToJson(fields);
			return result;
		}

		[ApiAttr("business.vipjfchange.style.item.add", "添加单据主表")]
		public CloudDataEntity AddItem()
		{
            var result = new CloudDataEntity();
			// The posted "id" is stored in the code column, while the generated temporary number
			// is stored as num.
			DbObject item = self.GetDbObject;
			using (var conn = self.GetDbBase())
			{
				var smb = new BLSystemFormBill();
				// GetTempCode builds a provisional number with the "FJ" prefix for the
				// vip_jfchangestyle table and the current user. This value is what the caller
				// receives.
				string code = smb.GetTempCode(conn, "FJ", "vip_jfchangestyle", self.UserId);

				var da = new DAJfchangeStyle();
				int td_id = 0;
				string parent_id = null;
				// Staff users create the row with states 1 and their own Parent_Id. Any other user
				// type leaves states at 0 and parent_id null.
				if (self.UserType == EnumUserType.员工)
				{
					td_id = 1;
					parent_id = self.Parent_Id;
				}
				// A new header starts unchecked (checked 0) and unposted (sure 0), with d_type,
				// depot_id and tax fixed at 0.
				da.addItem(conn, new {
					code = item.GetValue("id"),
					d_type = 0,
					num = code,
					states = td_id,
					depot_id = 0,
					selltype = item.GetValue("selltype"),
					set_name = item.GetValue("set_name"),
					begdate = item.GetValue("begdate"),
					enddate = item.GetValue("enddate"),
					comment = item.GetValue("comment"),
					tax = 0,
					sure = 0,
					cr_name = self.UserName,
					cr_date = self.GetDate,
					@checked = 0,//是否审核
					parent_id = parent_id
				});
				// The caller gets the temporary number, not the posted id.
				result.Data = code;//成功则返回单号
			}

			return result;
		}

		[ApiAttr("business.vipjfchange.style.page.get", "分页查询单据主表")]
		public CloudDataEntity PageQuery()
		{
			var result = new CloudDataEntity();
			using (var conn = self.GetDbBase())
			{
				var da = new DAJfchangeStyle();
				DbPageTable pt = new DbPageTable();
				// Only the page index comes from FP; the filter criteria pass through as
				// self.Params to pageQuery.
				pt.PageIndex = FP.PageIndex;
				pt = da.pageQuery(conn, pt, self.Params);
				
				// RecordCount is the total across all pages, while Data holds only the current
				// page.
				result.RecordCount = pt.RecordCount;
				result.Data = pt.ToJson();
			}

			return result;
		}

		[ApiAttr("business.vipjfchange.style.item.del", "删除单据")]
		public void DelItem()
		{
			string id = self.Get("id").Value;
			self.VarIsEmpty("单据编号", id);
			using (var conn = self.GetDbBase()) {
				var da = new DAJfchangeStyle();

				// The delete runs inside a transaction that is committed only after delItem
				// returns. If delItem throws, Commit is skipped.
				conn.BeginTransaction();
				
				da.delItem(conn, id);

				conn.Commit();
			}
		}

		[ApiAttr("business.vipjfchange.style.viptype.add", "保存VIP卡类型")]
		public void SaveViptype()
		{
			string code = self.Get("id").Value;
			string viptype_id = self.Get("viptype_id").Value;
			self.VarIsEmpty("单据编号", code);
			using (var conn = self.GetDbBase()) {
				// There are three modes: "del" removes one code and card-type pair, "del_all"
				// clears every card type of the bill, and otherwise card types are added.
				if (self.Params.CheckParameter("del")) {
					conn.Execute(@"delete from vip_jfchangstyle_type where code = @code and viptype_id = @viptype_id;", new {code = code, viptype_id = viptype_id});
				}
				else if (self.Params.CheckParameter("del_all")) {
					conn.Execute(@"delete from vip_jfchangstyle_type where code = @code;", new {code = code});
				}
				else
				{
					// The MERGE adds each card type the current user has marked with selection = 1
					// in s_power_viptype, unless the bill already lists it, and stores sel = 1.
					// Existing pairs are left untouched, so repeating the call adds no duplicates.
					// In this branch the viptype_id parameter is not used.
					var db = new SqlBuilderEntity(conn, self.Params);
					db.AppendLine(@"MERGE INTO vip_jfchangstyle_type AS aa
USING
(
	SELECT t1.data_id 
	FROM s_power_viptype t1
	WHERE t1.user_id = @user_id AND t1.selection = 1
 ) AS bb ON aa.code = @code
	AND aa.viptype_id = bb.data_id
WHEN NOT MATCHED THEN INSERT(code,viptype_id,sel)
VALUES(@code,bb.data_id,1);");
					db.Execute(new {
						code = code,
						user_id = self.User_Id
					});
				}
			}
		}

		[ApiAttr("business.vipjfchange.style.depot.add", "保存店铺")]
		public void SaveDepot()
		{
			string code = self.Get("id").Value;
			self.VarIsEmpty("单据编号", code);
			using (var conn = self.GetDbBase()) {
				var da = new DAJfchangeStyle();
				// Whether "states" is present, as CheckParameter reports it, chooses removal over
				// adding. The full parameter set goes to the data access call either way.
				if (self.Params.CheckParameter("states"))
				{
					//删除
					da.delDepot(conn, self.Params, code);
				}
				else {
					//添加
					da.addDepot(conn, self.Params, code);
				}
			}
		}

		[ApiAttr("business.vipjfchange.style.cloth.add", "保存款式")]
		public void SaveCloth()
		{
			string code = self.Get("id").Value;
			self.VarIsEmpty("单据编号", code);
			using (var conn = self.GetDbBase()) {
				var da = new DAJfchangeStyle();
				// A filter_states of -1 removes styles; any other value adds them.
				if(self.Get("filter_states").AsInt32 == -1){
					//删除
					da.delStyle(conn, self.Params, code);
				}
				else {
					//添加
					da.addStyle(conn, self.Params, code);
				}
			}
		}

		[ApiAttr("business.vipjfchange.style.cloth.get", "分页查询款式")]
		public CloudDataEntity PageQueryCloth()
		{
			var result = new CloudDataEntity();
			string code = self.Get("id").Value;
			self.VarIsEmpty("单据编号", code);
			using (var conn = self.GetDbBase()) {
				var da = new DAJfchangeStyle();
				DbPageTable pt = new DbPageTable();
				// pageStyle receives only the bill code, so the style page is not filtered
				// further.
				pt.PageIndex = self.FP.PageIndex;
				pt = da.pageStyle(conn, pt, code);
				
				result.RecordCount = pt.RecordCount;
				result.Data = pt.ToJson();
			}

			return result;
		}

		[ApiAttr("business.vipjfchange.style.value.edit", "款式批量调整")]
		public void BatchEditValue()
		{
			string code = self.Get("id").Value;
			// filter_type chooses the column written on every style row of the bill: 1 writes
			// centum, 3 writes s_price, and any other value writes s_centum. For example, type 3
			// with value 20 sets s_price to 20 on all rows with that code.
			int type = self.Get("filter_type").AsInt32;
			decimal value = self.Get("value").AsDecimal;
			self.VarIsEmpty("单据编号", code);
			// Zero passes this check, so a batch can reset a column to 0.
			if(value < 0){
				throw new ResultException("批量调整值不能小于零！");
			}
			using (var conn = self.GetDbBase()) {
				var da = new DAJfchangeStyle();
				if(type == 1){
					da.batcheditvalue(conn, new {
						centum = value,
						up_date = self.GetDate,
						up_name = self.UserName
					}, new {
						code = code
					});
				}
				else if (type == 3) {
					da.batcheditvalue(conn, new {
						s_price = value,
						up_date = self.GetDate,
						up_name = self.UserName
					}, new {
						code = code
					});
				}
				else {
					da.batcheditvalue(conn, new {
						s_centum = value,
						up_date = self.GetDate,
						up_name = self.UserName
					}, new {
						code = code
					});
				}
			}
		}

		[ApiAttr("business.vipjfchange.style.value.set", "编辑积分或加钱")]
		public void EditValue()
		{
			// Unlike the batch edit, this updates a single row by its id, writes all three values
			// together and leaves up_date and up_name unchanged.
			var item = self.GetDbObject;
			self.VarIsEmpty("修改的记录", item.GetString("id"));
			using (var conn = self.GetDbBase()) {
				var da = new DAJfchangeStyle();
				da.batcheditvalue(conn, new {
					centum = item.GetDecimal("centum"),
					s_price = item.GetDecimal("s_price"),
					s_centum = item.GetDecimal("s_centum")
				}, new {id = item.GetString("id")});
			}
		}

		[ApiAttr("business.vipjfchange.style.chksure.set", "审核登帐")]
		public void ChkSure()
		{
			string id = self.Get("id").Value;
			int states = self.Get("states").AsInt32;
			using (var conn = self.GetDbBase())
			{
				// A states of -1 from the request parameters reverses posting. Any other value
				// takes the action from the states field of the posted object instead.
				if (states == -1)
				{
					//反登帐
					DAJfchangeStyle da = new DAJfchangeStyle();
					DbObject form = da.getItem(conn, id);
					// The checks run in order: the bill exists, it is not stopped (states -1), and
					// it has been posted (sure not 0).
					if(form.IsEmpty())
					{
						self.ShowRaiseMessage("单据不存在，不允许此操作！");
					}
					if(form.GetInt32("states") == -1){
						self.ShowRaiseMessage("单据已停用，不允许此操作！");
					}
					if (form.GetInt32("sure") == 0)
					{
						self.ShowRaiseMessage("单据未登帐，不允许此操作！");
					}
					// Reversal sets sure to -1 and checked to 0, recording the time and user in
					// the sure_ fields.
					da.edit(conn, new {
						sure = -1,
						sure_date = self.GetDate,
						sure_name = self.UserName,
						@checked =0
					},new {id = id});
				}
				else {
					FormChksureEntity f = new FormChksureEntity();
					DbObject item = self.GetDbObject;
					f.id = item.GetString("id");
					f.date = item.GetDateTime("date");
					// The posted integer is cast straight to EnumFormSureType. A value that
					// matches none of the three branches below updates nothing.
					f.states = (EnumFormSureType)item.GetInt32("states");
					f.comment = item.GetString("comment");

					DAJfchangeStyle da = new DAJfchangeStyle();
					//反审
					if(f.states == EnumFormSureType.反审){
						// 反审 resets both flags to 0. 审核 sets checked 1 and stores chk_date, while
						// 登帐 sets checked 2 and stores sure_date; both of these set sure to 1.
						da.edit(conn, new {
							@checked = 0,
							sure = 0,
							chk_name = self.UserId,
							sure_name = self.UserName
						},new {id = f.id});
					}
					//审核
					if(f.states == EnumFormSureType.审核){
						da.edit(conn, new {
							@checked = 1,
							sure = 1,
							chk_name = self.UserId,
							sure_name = self.UserName,
							chk_date = f.date
						},new {id = f.id});
					}
					//登帐
					if(f.states == EnumFormSureType.登帐){
						da.edit(conn, new {
							@checked = 2,
							sure = 1,
							chk_name = self.UserId,
							sure_name = self.UserName,
							sure_date = f.date
						},new {id = f.id});
					}
				}
			}
		}

		[ApiAttr("business.vipjfchange.style.centum.set", "兑换商品")]
		public void GetStyle()
		{
            using (DbBase conn = self.GetDbBase())
            {
				// Reads the chosen scheme row by the posted id: the clothing item, its points cost
				// and the extra cash price.
				DbObject jfchange = conn.QueryItem("select clothing_id,centum,s_price from vip_jfchangestylesub where id = @id", new { id = self.GetDbObject.GetString("id") });
                string vipuser_id = self.Get("vipuser_id").Value;
				DAJfchangeStyle da = new DAJfchangeStyle();
				DbObject vipuser_item = da.getVipUser(conn, vipuser_id);
				// The member is looked up by vipuser_id, and a result whose id reads as empty is
				// treated as no member.
				if(vipuser_item.GetString("id") == "")
				{
					throw new ResultException("会员不存在，不允许此操作！");
				}
				if(jfchange.IsEmpty())
				{
					throw new ResultException("兑换商品不存在，不允许此操作！");
				}
				// An equal balance passes: a member with 100 points can redeem a 100-point item
				// and is left with 0.
				if(vipuser_item.GetDecimal("centum") < jfchange.GetDecimal("centum")){
					throw new ResultException("会员积分小于允许兑换积分，不允许此操作！");
				}
				var da_vip = new DSVipUser(self.Params);
				var ds = new DSRetail(self.Params);
				// The checks above run outside the transaction. Everything from the point
				// deduction to ChkAndSure is committed together at the end.
				conn.BeginTransaction();
				string id = self.NewId;
				//扣除积分
				da_vip.SetCentumExGoods(conn, vipuser_id, -1 * jfchange.GetDecimal("centum"), "积分换购", "积分换购", id);
				string num = new DASystemFormBill().GetID(conn, EnumFormType.积分换商品, self.UserId, id);
				ds.AddRetail(conn, new {
					id = id,
					bill_id = 0,
					num = num,
					date = self.GetDate,
					depot_id = self.Depot_Id,
					title = "积分换购",
					d_type = enum_u_retail_d_type.单品,
					vipuser_id = vipuser_id,
					sys_date = self.GetDate,
					cr_date = self.GetDate,
					sure = 0,
					@checked = 0,
					viptype_id = vipuser_item.GetString("viptype_id"),
					cr_name = self.UserName,
					cr_id = self.UserId,
					remark = "会员积分换购",
					centum = jfchange.GetDecimal("centum"),
				});
				// The sale has a single line: one unit of the clothing item at the scheme's
				// s_price.
				ds.AddSub(conn, id, jfchange.GetString("clothing_id"), 1, jfchange.GetDecimal("s_price"), "会员积分换购");
				// The points line carries 0 as money and the points in the next argument. A cash
				// line is added only when s_price is above 0. For example, centum 500 and s_price
				// 30 give two lines: "积分抵扣" with 0 and 500, and "现金" with 30 and 0.
				ds.AddSkfs(conn, id, "积分抵扣", 0, jfchange.GetDecimal("centum"), "积分抵扣");
				if (jfchange.GetDecimal("s_price") > 0)
				{
					ds.AddSkfs(conn, id, "现金", jfchange.GetDecimal("s_price"), 0, "换购加钱");
				}
				DbObject gdflag = myHelper.GetDepotParams(conn, self.Depot_Id);
				//库存控制
				if (gdflag.GetBoolean("P1014"))
				{
					DbArray inv_store = ds.CheckStoreSure(conn, id);
					if (!inv_store.IsEmpty())
					{
						self.ShowRaiseMessage("店铺控制，无库存不允许此操作！");
					}
				}
				// Totals are computed and the summary refreshed before ChkAndSure posts the sale
				// with the current date, all ahead of Commit.
				ds.CalcSums(conn, id);
				var BLR = new BLRefreshSummary();
				BLR.RefreshRetail(conn, id);
				ds.ChkAndSure(conn, id, self.GetDate, "积分换购");
				conn.Commit();
            }
		}
	}
}
