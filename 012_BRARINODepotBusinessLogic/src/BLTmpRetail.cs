/*
 * Manages temporary cashier bills and their detail lines through DATmpRetail: add, edit and delete
 * the header, and replace all lines. Add requires a bill id and depot id; edit and delete need
 * only the id; saving lines needs the id and at least one line. Header writes are single calls to
 * the data layer, while the line save clears and re-inserts every line inside one transaction.
 */
using Cloud.Public;
using Cloud.Public.BusinessLogic.tools;
using Cloud.Public.Entity;
using BRARINO.Depot.DataAccess;
using System.Text;

namespace BRARINO.Depot.BusinessLogic
{
    [ApiAttr("店铺临时收银业务管理")]
    public class BLTmpRetail : BaseBusiness
    {
        [ApiAttr("business.tmpretail.item.add", "添加店铺临时收银单")]
        public void Add()
        {
            using (var db = base.self.GetDbBase())
            {
                DbObject number = base.self.GetDbObject;
                // Both the bill id and the depot id are required; CheckStringParams receives the
                // field's display name, the value, a required flag and the number 301.
                base.self.CheckStringParams("单据编号", number.GetString("id"), true, 301);
                base.self.CheckStringParams("店铺编号", number.GetString("depot_id"), true, 301);

                Cloud.Public.DataAccess.system.DASystemFormBill basefb = new Cloud.Public.DataAccess.system.DASystemFormBill();

                // A new bill always starts with states 0 and sync 0; cr_name takes the user id
                // while ov_name takes the user name, and both dates are the server date.
                var act = new
                {
                    id = number.GetValue("id"),
                    states = 0,
                    bill = number.GetValue("bill"),
                    selltype = number.GetValue("selltype"),
                    sync = 0,    //先设置为没有同步状态
                    depot_id = number.GetValue("depot_id"),
                    merchant_id = number.GetValue("merchant_id"),
                    vip_id = number.GetValue("vip_id"),
                    set_date = number.GetValue("set_date"),
                    znums = number.GetValue("znums"),
                    cr_date = base.self.GetDate,
                    ov_date = base.self.GetDate,
                    cr_name = base.self.UserId,
                    ov_name = base.self.UserName,
                    retail_class = number.GetValue("retail_class"),
                    retail_weather = number.GetValue("retail_weather"),
                    retail_temperature = number.GetValue("retail_temperature"),
                    retail_receipt = number.GetValue("retail_receipt"),
                    retail_card = number.GetValue("retail_card"),
                    comment = number.GetValue("comment")
                };
                DATmpRetail tmpRetail = new DATmpRetail();
                tmpRetail.add(db, act);

            }
        }

        [ApiAttr("business.tmpretail.item.edit", "编辑店铺临时收银单")]
        public void Edit()
        {
            using (var db = base.self.GetDbBase())
            {
                DbObject number = base.self.GetDbObject;
                base.self.CheckStringParams("单据编号", number.GetString("id"), true, 301);

                Cloud.Public.DataAccess.system.DASystemFormBill basefb = new Cloud.Public.DataAccess.system.DASystemFormBill();


                // Edit rewrites these header fields only; depot_id, merchant_id, cr_name and
                // cr_date keep their stored values.
                var act = new
                {
                    states = number.GetValue("states"),
                    vip_id = number.GetValue("vip_id"),
                    bill = number.GetValue("bill"),
                    selltype = number.GetValue("selltype"),
                    set_date = number.GetValue("set_date"),
                    znums = number.GetValue("znums"),
                    ov_date = base.self.GetDate,
                    ov_name = base.self.UserName,
                    retail_class = number.GetValue("retail_class"),
                    retail_weather = number.GetValue("retail_weather"),
                    retail_temperature = number.GetValue("retail_temperature"),
                    retail_receipt = number.GetValue("retail_receipt"),
                    retail_card=number.GetValue("retail_card"),
                    comment = number.GetValue("comment")
                };
                DATmpRetail stockOut = new DATmpRetail();

                // The update is keyed by the posted id, which is passed separately from the field
                // set.
                stockOut.edit(db, act, number.GetString("id"));
            }
        }

        [ApiAttr("business.tmpretail.item.del", "删作店铺临时收银单据与明细")]
        public void Del()
        {
            using (var db = base.self.GetDbBase())
            {
                string id = base.self.Get("id").Value;
                base.self.CheckStringParams("单据编号", id, true, 301);

                DATmpRetail stockOut = new DATmpRetail();
                // delItem receives only the bill id; per the endpoint name it removes the bill
                // header and its lines.
                stockOut.delItem(db, id);
            }
        }

        [ApiAttr("business.tmpretail.sub.save", "保存临时收银单据明细")]
        public void SaveSub()
        {
            string id = base.self.Get("id").Value;
            base.self.CheckStringParams("单据编号", id, true, 301);

            using (var db = base.self.GetDbBase())
            {
                // The lines come from the posted array; an empty array is rejected before any
                // change is made.
                DbArray subList = base.self.GetDbArray;
                if (subList.Count == 0)
                {
                    throw new ResultException("明细不能为空！");
                }

                DATmpRetail stockOut = new DATmpRetail();

                // Lines are replaced as a whole: all existing lines of the bill are deleted, then
                // each posted line is inserted, and all of it is committed together at the end.
                db.BeginTransaction();
                //先删除明细
                stockOut.delSub(db, id);

                foreach (var row in subList)
                {
                    // Each line gets a new id and is tied to the bill through pid, so posted line
                    // ids are not reused.
                    var actionS = new { id = base.self.NewId, pid = id, style_id = row.GetString("style_id"), color_id = row.GetString("color_id"), size_id = row.GetString("size_id"), nums = row.GetValue("nums"), x_price = row.GetValue("x_price"), j_price = row.GetValue("j_price"), j_cost = row.GetValue("j_cost"), discount = row.GetValue("discount"), s_price = row.GetValue("s_price"), comment = row.GetValue("comment") };
                    stockOut.addSub(db, actionS);
                }
                db.Commit();
            }
        }
    }
}
