/*
 * Creates inventory count bills by referencing an inventory notice. GetInventoryFields returns the
 * column definitions for the reference screen, and InventoryData returns one page of notices.
 * Ref_Add turns one chosen notice into a new count bill inside a single transaction. It writes the
 * header, the reference link and the style rows in that order, and reads the new bill back before
 * committing.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess;
using BRARINO.Quota.DataAccess;
using System.Data;

namespace BRARINO.Quota.BusinessLogic
{
    #region 盘点单参照业务处理
    [ApiAttr("盘点单参照业务处理")]
    public class BLInventoryref : BaseBusiness
    {

        #region 参照界面查询盘点通知单字段
        /// <summary>
        /// 参照界面查询盘点通知单字段
        /// </summary>
        /// <returns>结果集</returns>
        [ApiAttr("business.inventory.plan.fields.ref", "参照界面查询盘点通知单字段")]
        public CloudDataEntity GetInventoryFields()
        {
            // Needs no database connection. Data carries the JSON form of
            // GetInventoryFromInventoryTz, and Fields carries the reference field list from the
            // second object.
            Cloud.Public.DataAccess.fields.DAFieldsRefbill datFields = new Cloud.Public.DataAccess.fields.DAFieldsRefbill();
            Cloud.Public.DataAccess.fields.DAMemTableFields datRFields = new Cloud.Public.DataAccess.fields.DAMemTableFields();

            CloudDataEntity entity = new CloudDataEntity();
            entity.Data = JsonHelper.ModelToJson(datFields.GetInventoryFromInventoryTz());
            entity.Fields = datRFields.GetRefInventoryFromInventoryTzFields();
            return entity;
        }
        #endregion

        #region 盘点通知单参照界面查询数据
        /// <summary>
        /// 盘点通知单参照界面查询数据
        /// </summary>
        [ApiAttr("business.inventory.plan.tzdata.ref", "盘点通知单参照界面查询数据")]
        public CloudDataEntity InventoryData()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                DAInventoryref dat = new DAInventoryref();
                DbPageTable ptable = new DbPageTable();
                // pageindex and dtype come from the request. dtype is passed as its own argument
                // to QueryInventoryTz, and the full parameter set goes along as well. RecordCount
                // is copied from the returned page.
                ptable.PageIndex = this.self.Get("pageindex").ToInt32();
                int t_dtype = this.self.Get("dtype").ToInt32();
                ptable = dat.QueryInventoryTz(db, ptable, this.self.Params, t_dtype);
                entity.Data = ptable.ToJson();
                entity.RecordCount = ptable.RecordCount;
            }
            return entity;
        }
        #endregion

        #region 盘点通知单参照生成盘点单
        /// <summary>
        /// 盘点通知单参照生成盘点单
        /// </summary>
        [ApiAttr("business.inventory.plan.todata.ref", "参照盘点通知单生成盘点单")]
        public CloudDataEntity Ref_Add()
        {
            CloudDataEntity entity = new CloudDataEntity();

            using (DbBase db = this.self.GetDbBase())
            {
                // The transaction opens before the id check and every read, and Commit is the last
                // step. The header, link row and style rows are therefore committed together.
                db.BeginTransaction();
                DAInventoryref dat = new DAInventoryref();

                string _id = this.self.Get("id").Value;
                this.self.CheckStringParams("单据id", _id, true, 301);

                Cloud.Public.DataAccess.system.DASystemFormBill datFormBill = new Cloud.Public.DataAccess.system.DASystemFormBill();

                // n_id is generated once and used in three places: as the header id, as the key
                // passed to GetID for the bill code, and as the pid of every style row.
                string n_id = this.self.NewId;
                DbObject plan_entity = dat.GetInventoryTZ(db, _id);
                // Header fields are copied from the notice. states, down, sure and add_type start
                // at 0 and chk_sure at 1, while bill_date and lastdate both take the current date.
                var data = new
                {
                    id = n_id,
                    add_type = 0,
                    code = datFormBill.GetID(db, EnumFormType.mdpdy, this.self.UserId, n_id),
                    plan_id = plan_entity.GetValue("id"),
                    plan_code = plan_entity.GetValue("code"),
                    states = 0,
                    d_type = plan_entity.GetString("d_type"),
                    merchant_id = plan_entity.GetString("merchant_id"),
                    depot_id = plan_entity.GetString("depot_id"),
                    set_date = plan_entity.GetValue("set_date"),
                    bill_date = this.self.GetDate,
                    comment = plan_entity.GetValue("comment"),
                    selltype = plan_entity.GetValue("selltype"),
                    salestype = plan_entity.GetValue("salestype"),
                    down = 0,
                    sure = 0,
                    lastdate = this.self.GetDate,
                    lastuser = this.self.UserId,
                    lastname = this.self.UserName,
                    chk_sure = 1
                };
                dat.AddInventoryTZ(db, data); //盘点单
                // 业务单之间参照关系
                DbObject d_object = dat.formrefbill(db, plan_entity.GetString("id"), 1028, 1058);
                if (d_object == null)
                {
                    var from = new
                    {
                        id = this.self.NewId,
                        states = 1,
                        toid = plan_entity.GetValue("id"),
                        tof_type = 1028,
                        f_type = 1058,
                        sys = 1
                    };
                    dat.AddFromRef(db, from);
                }
                else
                {
                    dat.UptFromRef(db, plan_entity.GetString("id"), 1028);
                }


                // Style rows are read using the new bill's depot_id (copied from the notice) and
                // the request parameters.
                DbArray plan_style = dat.GetInventoryTzStyle(db, _id, data.depot_id, this.self.Params);
                foreach (DbObject item in plan_style)
                {
                    // boxid is left-padded to five characters and prefixed with L, so "7" becomes
                    // "L00007". PadLeft never truncates, so "123456" becomes "L123456".
                    var subentity = new
                    {
                        id = this.self.NewId,
                        pid = n_id,
                        boxid = "L" + item.GetString("boxid").PadLeft(5, '0'),
                        style_id = item.GetValue("style_id"),
                        j_cost = item.GetValue("j_cost"),
                        j_price = item.GetValue("j_price"),
                        x_price = item.GetValue("x_price"),
                        discount = item.GetValue("discount"),
                        s_price = item.GetValue("s_price")
                    };
                    dat.AddInventoryTzStyle(db, subentity);
                }
                // The new bill is read back through the open transaction before Commit, so the
                // response already includes the inserted header and rows.
                entity.Data = JsonHelper.ModelToJson(dat.GetInventoryItem(db, n_id));
                db.Commit();
            }
            return entity;
        }
        #endregion
    }
    #endregion
}
