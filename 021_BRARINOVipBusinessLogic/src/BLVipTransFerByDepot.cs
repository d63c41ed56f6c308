/*
 * Moves VIP members from one depot to another. The selection entry lists depots, TransferSetDepot
 * reassigns members from depot_idY to depot_idM, and AddVIPTransrecord writes one transfer record
 * for each member found under depot_idY.
 */
using System;
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess.fields;
using BRARINO.Vip.DataAccess;

namespace BRARINO.Vip.BusinessLogic
{
    [ApiAttr("业务管理-会员管理-按店铺转移VIP资料")]
    public class BLVIPTransFerByDepot : BaseBusiness
    {
        [ApiAttr("business.vipzy.depot.get", "选择店铺")]
        public CloudDataEntity GetVIPTransFerByDepotTable()
        {
            CloudDataEntity d = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVIPTransFerByDepot da = new DAVIPTransFerByDepot();
                d.Data = JsonHelper.ModelToJson(da.GetVIPTransFerByDepotTable(db, self.Params));
            }
            return d;
        }

        [ApiAttr("business.vipuser.transferby.depot.set", "按店铺转移VIP资料")]
        public void TransferSetDepot()
        {
            string depot_idY = self.Get("depot_idY").Value;
            string depot_idM = self.Get("depot_idM").Value;
            // filter_clear_emp is read as a boolean and passed to edituser unchanged, after both
            // depot ids pass CheckStringParams.
            bool flag = self.Get("filter_clear_emp").ToBool();

            self.CheckStringParams("店铺编号", depot_idY, true, 301);
            self.CheckStringParams("店铺编号", depot_idM, true, 301);

            using (DbBase db = self.GetDbBase())
            {
                DAVIPTransFerByDepot da = new DAVIPTransFerByDepot();
                da.edituser(db, depot_idY, depot_idM, flag);
            }
        }

        [ApiAttr("business.vipuser.transferrecord.depot.add", "增加按店铺转移VIP资料记录")]
        public void AddVIPTransrecord()
        {
            string depot_idY = self.Get("depot_idY").Value;
            string depot_idM = self.Get("depot_idM").Value;
            string username = self.UserName;
            // The record time is DateTime.Now turned into a string, so its format follows the
            // server's current culture, not a fixed pattern.
            string date = DateTime.Now.ToString();
            self.CheckStringParams("店铺编号", depot_idY, true, 301);
            self.CheckStringParams("店铺编号", depot_idM, true, 301);

            using (DbBase db = self.GetDbBase())
            {
                DAVIPTransFerByDepot da = new DAVIPTransFerByDepot();
                DbArray array = da.GetVIPforDepot(db, depot_idY);
                // Each member gets its own insert with the same username and time. No transaction
                // wraps the loop, so a failure partway through leaves the earlier records written.
                foreach (DbObject o in array)
                {
                    string vipuser_id = o.GetString("id");
                    da.addVIPTransrecord(db, vipuser_id, depot_idY, depot_idM, username, date);
                     
                }
            }
        }

    }
}
