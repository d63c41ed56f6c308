/*
 * Provides the API operations for recharge-balance areas. They create, edit and delete an area
 * record, and add or remove the depots attached to an area. Each operation reads request fields
 * through `this.self`, opens a `DbBase` inside a `using` block and hands the write to a new
 * `DABalanceArea`. `Add` and `Edit` first require a non-empty code and name, then ask the data
 * layer about duplicates before they write.
 */
using System.Text;
//服务框架基类引用
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess;
//自己项目中其他类引用

using BRARINO.Vip.DataAccess;

namespace BRARINO.Vip.BusinessLogic
{
    [ApiAttr("会员管理-充值区域控制-业务")]
    public class BLBalanceArea : BaseBusiness
    {
        /// <summary>
        /// Chooses the depot action from `filter_type`: 0 adds and 1 removes. Any other value
        /// matches neither branch, so nothing is written. The whole `Params` collection is passed
        /// along with the request's `id`.
        /// </summary>
        [ApiAttr("business.vip.balance.area.depot.set", "添加或移除店铺")]
        public void SetDepot()
        {
            DbObject userObj = this.self.GetDbObject;
            int FilterType = this.self.Get("filter_type").AsInt32;
            using (DbBase db = this.self.GetDbBase())
            {
                DABalanceArea dal = new DABalanceArea();
                if (FilterType == 0)
                {
                    dal.add_depot(db, this.self.Params, userObj.GetString("id"));
                }
                if (FilterType == 1)
                {
                    dal.del_depot(db, this.self.Params, userObj.GetString("id"));
                }
            }
        }
        [ApiAttr("business.vip.balance.area.item.add","添加")]
        public void Add()
        {
            DbObject userObj = this.self.GetDbObject;
            // The empty-field checks run before a database connection is opened.
            this.CheckAddAndEdit(userObj);
            using (DbBase db = this.self.GetDbBase())
            {  
                CheckCodeName(db, userObj);
                DABalanceArea dal = new DABalanceArea();
                // The `id` comes from the request, not from `NewId`, so the caller supplies the
                // key. `creator` and `cr_date` are stamped by the server.
                dal.add(db, new
                    {
                        id = userObj.GetValue("id"),
                        code = userObj.GetValue("code"),
                        name = userObj.GetValue("name"),
                        cr_date = this.self.GetDate,
                        creator = this.self.UserName,
                        comment = userObj.GetValue("comment"),
                    });
            }
        }
        [ApiAttr("business.vip.balance.area.item.edit", "编辑")]
        public void Edit()
        {
            DbObject userObj = this.self.GetDbObject;
            this.CheckAddAndEdit(userObj);
            using (DbBase db = this.self.GetDbBase())
            {
                CheckCodeName(db, userObj);
                DABalanceArea dal = new DABalanceArea();
                // The first object lists the columns to set and the second is the key that selects
                // the row. The `id` itself is never changed, and the creator fields are left
                // alone.
                dal.edit(db, new
                {                   
                    code = userObj.GetValue("code"),
                    name = userObj.GetValue("name"),
                    edit_date = this.self.GetDate,
                    editor = this.self.UserName,
                    comment = userObj.GetValue("comment"),
                }, 
                new
                {
                    id = userObj.GetString("id")
                });
            }
        }
        [ApiAttr("business.vip.balance.area.item.del", "删除")]
        public void Del()
        {
            DbObject userObj = this.self.GetDbObject;
            using (DbBase db = this.self.GetDbBase())
            {
                DABalanceArea dal = new DABalanceArea();
                // Deletes the area row selected only by the request's `id`.
                dal.del(db, new
                {
                    id =userObj.GetString("id")
                });
            }
        }
        [ApiAttr("business.vip.balance.area.depot.del", "移除指定店铺")]
        public void DelDepot()
        {
            DbObject userObj = this.self.GetDbObject;
            using (DbBase db = this.self.GetDbBase())
            {
                DABalanceArea dal = new DABalanceArea();
                // Unlike `SetDepot`, this call passes only the `id` rather than the whole
                // parameter set.
                dal.del_depot_item(db, new
                {
                    id = userObj.GetString("id")
                });
            }
        }
        /// <summary>
        /// Sends `id`, `code` and `name` together to `checkCodeName`. A true result means a
        /// conflicting code or name was found, and the duplicate message is raised.
        /// </summary>
        private void CheckCodeName(DbBase db, DbObject obj)
        {
            DABalanceArea dal = new DABalanceArea();
            if (dal.checkCodeName(db, new {
                id=obj.GetString("id"),
                code=obj.GetString("code"),
                name=obj.GetString("name")
                }))
            {
                this.self.ShowRaiseMessage("编号或名称重复，不允许保存！");
            }
        }
        /// <summary>
        /// Code is checked before name, so a request missing both gets the code message first.
        /// </summary>
        private void CheckAddAndEdit(DbObject obj)
        {
            if (obj.IsNullOrEmpty("code"))
            {
                this.self.ShowRaiseMessage("区域编号不能为空！");
            }
            if (obj.IsNullOrEmpty("name"))
            {
                this.self.ShowRaiseMessage("区域名称不能为空！");
            }
        }
    }
}
