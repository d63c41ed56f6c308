/*
 * Serves API requests for mall cards by reading request data from the inherited self context and
 * writing through DAMallCard. Each method opens its own connection with GetDbBase, and the using
 * block disposes it when the method ends. Add and Edit check the required fields and the
 * uniqueness of code and name in vip_mall_card before writing. The other methods delete a card,
 * change its state, or link cards to depots.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess;

using BRARINO.Vip.DataAccess;

namespace BRARINO.Vip.BusinessLogic
{
	[ApiAttr("会员管理-商场卡-业务")]
	public class BLMallCard : BaseBusiness {
		[ApiAttr("business.vipuser.mallcard.item.add", "新增商场卡")]
		public void Add()
		{
			DbObject item = self.GetDbObject;
			if(string.IsNullOrWhiteSpace(item.GetString("code"))){
				self.ShowRaiseMessage("商场卡号不有为空！");
			}
			if(string.IsNullOrWhiteSpace(item.GetString("s_name"))){
				self.ShowRaiseMessage("商场卡名称不能为空！");
			}
			using (var conn = self.GetDbBase())
			{
				// Creation date and creator come from the context, not the request; the id is
				// taken from the request as given.
				var data = new {
					id = item.GetValue("id"),
					states = item.GetValue("states"),
					code = item.GetValue("code"),
					s_name  = item.GetValue("s_name"),
					d_type  = item.GetValue("d_type"),
					discount  = item.GetValue("discount"),
					s_phone  = item.GetValue("s_phone"),
					s_fax  = item.GetValue("s_fax"),
					s_lx_name  = item.GetValue("s_lx_name"),
					s_address  = item.GetValue("s_address"),
					comment  = item.GetValue("comment"),
					cr_date = self.GetDate,
					cr_name = self.UserName
				};
				// The id <> @id clause skips the row with the item's own id, so only other cards
				// with the same code count as duplicates.
				if (conn.ExistsSql("select id from vip_mall_card where id <>@id and code = @code", new { id = data.id, code = data.code })) {
					self.ShowRaiseMessage("商场卡号已存在！");
				}
				if (conn.ExistsSql("select id from vip_mall_card where id <>@id and s_name = @s_name", new { id = data.id, s_name = data.s_name})) {
					self.ShowRaiseMessage("商场卡名称已存在！");
				}
				if (data.discount == null) {
					self.ShowRaiseMessage("请录入商场卡折扣！");
				}
				var da = new DAMallCard();
				da.add(conn, data);
			}
		}

		[ApiAttr("business.vipuser.mallcard.item.edit", "编辑商场卡")]
		public void Edit()
		{
			DbObject item = self.GetDbObject;
			if(string.IsNullOrWhiteSpace(item.GetString("code"))){
				self.ShowRaiseMessage("商场卡号不有为空！");
			}
			if(string.IsNullOrWhiteSpace(item.GetString("s_name"))){
				self.ShowRaiseMessage("商场卡名称不能为空！");
			}
			using (var conn = self.GetDbBase())
			{
				// Leaves out id, states and the creation fields, so an edit never changes them;
				// the id is passed to edit only as the row to match.
				var data = new {
					code = item.GetValue("code"),
					s_name  = item.GetValue("s_name"),
					d_type  = item.GetValue("d_type"),
					discount  = item.GetValue("discount"),
					s_phone  = item.GetValue("s_phone"),
					s_fax  = item.GetValue("s_fax"),
					s_lx_name  = item.GetValue("s_lx_name"),
					s_address  = item.GetValue("s_address"),
					comment  = item.GetValue("comment")
				};
				// When editing card 5, whose code is already A, its own row is excluded, so
				// keeping code A passes this check.
				if (conn.ExistsSql("select id from vip_mall_card where id <>@id and code = @code", new { id = item.GetString("id"),code = data.code })) {
					self.ShowRaiseMessage("商场卡号已存在！");
				}
				if (conn.ExistsSql("select id from vip_mall_card where id <>@id and s_name = @s_name", new { id = item.GetString("id"), s_name = data.s_name})) {
					self.ShowRaiseMessage("商场卡名称已存在！");
				}
				if (data.discount == null) {
					self.ShowRaiseMessage("请录入商场卡折扣！");
				}
				var da = new DAMallCard();
				da.edit(conn, data, new {id = item.GetString("id")});
			}
		}

		[ApiAttr("business.vipuser.mallcard.item.del", "删除商场卡")]
		public void Del()
		{
			DbObject item = self.GetDbObject;
			using (var conn = self.GetDbBase())
			{
				// Deletes directly by id, without going through DAMallCard.
				conn.Delete("vip_mall_card", new
				             {
					id = item.GetString("id")
				});
			}
		}
		[ApiAttr("business.vipuser.mallcard.states.edit", "状态编辑")]
		public void EditStates()
		{
			string id = self.Get("id").Value;
			int states = self.Get("states").AsInt32;
			using (var conn = self.GetDbBase()) {
				var da = new DAMallCard();
				// Only the states column is written for the given id.
				da.edit(conn, new { states = states }, new {id = id});
			}
		}
		
		[ApiAttr("business.vipuser.mallcard.depot.add", "添加或移除店铺")]
		public void AddDepot()
		{
			string card_id = self.Get("id").Value;
			int add = self.Get("add").AsInt32;
			using (var conn = self.GetDbBase()) {
				var da = new DAMallCard();
				// An add of 1 links depots and 0 unlinks them; any other value does nothing. The
				// whole request parameter set is passed through.
				if(add == 1) {
					da.addDepot(conn, card_id, self.Params);
				}
				if(add == 0)
				{
					da.delDepot(conn, card_id, self.Params);
				}
			}
		}

		[ApiAttr("business.vipuser.mallcard.dpt.list.add", "按店铺添加商场卡")]
		public void AdddptForCard()
		{
			string depot_id = self.Get("depot_id").Value;
			DbArray list = self.GetDbArray;
			using (var conn = self.GetDbBase()) {
				var da = new DAMallCard();
				
				// Makes one insert per array element on the shared connection; an empty array
				// inserts nothing.
				foreach (DbObject item in list) {
					da.insertCarddpt(conn, depot_id, item.GetString("id"));
				}
			}
		}
	}
}
