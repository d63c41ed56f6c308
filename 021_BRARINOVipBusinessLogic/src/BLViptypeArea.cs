/*
 * Manages the areas that VIP card types can be tied to, and the shops assigned to each area. Each
 * method checks request fields, opens a DbBase in a using block and delegates to a new
 * DAViptypeArea. Add and EditArea reject the request when existsData reports a clash on id, code
 * and name. None of these methods publishes a RabbitMQ message.
 */
using System.Text;
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.Entity;
using BRARINO.Vip.DataAccess;

namespace BRARINO.Vip.BusinessLogic
{
    [ApiAttr("业务管理-会员管理-会员区域管理")]
    public class BLViptypeArea : BaseBusiness
    {
        [ApiAttr("business.vip.typearea.item.add", "添加区域")]
        public void Add()
        {
            DbObject pobj = base.self.GetDbObject;
            // These field checks run before any database connection is opened.
            pobj.CheckIsNull("id", "添加的区域不能为空！");
            pobj.CheckIsNull("code", "编号不能为空！");
            pobj.CheckIsNull("name", "名称不能为空！");

            using (DbBase db = base.self.GetDbBase())
            {
                DAViptypeArea da = new DAViptypeArea();
                // existsData receives id, code and name together; when it returns true, the insert
                // is abandoned with ResultException.
                if (da.existsData(db, new { id = pobj.GetString("id"), code = pobj.GetString("code"), name = pobj.GetString("name") })) { throw new ResultException("数据重复，请检查编号与名称！"); }
                // states is taken from the request as given, whereas card types always start at 0.
                da.add(db, new
                {
                    id = pobj.GetValue("id"),
                    states = pobj.GetValue("states"),
                    code = pobj.GetValue("code"),
                    name = pobj.GetValue("name"),
                    comment = pobj.GetValue("comment"),
                    opdate = base.self.GetDate,
                    optionid = base.self.UserName
                });
            }
        }

        [ApiAttr("business.vip.typearea.item.del", "删除区域")]
        public void DelArea()
        {
            DbObject pobj = base.self.GetDbObject;
            pobj.CheckIsNull("id", "要删除的区域不能为空！");

            using (DbBase db = base.self.GetDbBase())
            {
                DAViptypeArea da = new DAViptypeArea();
                // The area is looked up by id before the delete.
                DbObject iobj = da.getItem(db, new { id = pobj.GetString("id") });
                if (iobj.IsEmpty()) { base.self.ShowRaiseMessage("区域不存在，不允许此操作！"); }
                da.del(db, new { id = pobj.GetString("id") });
            }
        }

        [ApiAttr("business.vip.typearea.item.edit", "修改区域")]
        public void EditArea()
        {
            DbObject pobj = base.self.GetDbObject;
            pobj.CheckIsNull("id", "修改的内容不能为空！");
            pobj.CheckIsNull("code", "编号不能为空！");
            pobj.CheckIsNull("name", "名称不能为空！");

            using (DbBase db = base.self.GetDbBase())
            {
                DAViptypeArea da = new DAViptypeArea();
                // Same duplicate check as Add, passing the edited row's own id.
                if (da.existsData(db, new { id = pobj.GetString("id"), code = pobj.GetString("code"), name = pobj.GetString("name") })) { throw new ResultException("数据重复，请检查编号与名称！"); }

                // The row to update is chosen by id, and id itself is not among the written
                // columns.
                da.edit(db, new
                {
                    states = pobj.GetValue("states"),
                    code = pobj.GetValue("code"),
                    name = pobj.GetValue("name"),
                    comment = pobj.GetValue("comment"),
                    opdate = base.self.GetDate,
                    optionid = base.self.UserName
                }, pobj.GetString("id"));
            }
        }

        /// <summary>
        /// VIP卡类型区域状态编辑
        /// </summary>
        [ApiAttr("business.vip.typearea.states.edit", "修改状态")]//服务调用
        public void EditStates()
        {
            string id = base.self.Get("id").Value;
            base.self.CheckStringParams("区域", id, true, ApiReturnStateType.ParamIsNull);
            // AsInt32 is used here, where BLVipType.EditStates uses ToInt32. There is no DEFAULT
            // special case, so every value goes straight into states.
            int states = base.self.Get("states").AsInt32;
            using (DbBase db = base.self.GetDbBase())
            {
                DAViptypeArea da = new DAViptypeArea();
                da.edit(db, new
                {
                    states = states,
                    optionid = base.self.UserName,
                    opdate = base.self.GetDate
                }, id);
            }
        }

        [ApiAttr("business.vip.typearea.depot.add", "添加店铺")]
        public void AddDepot()
        {
            string code = base.self.Get("code").Value;
            base.self.CheckStringParams("区域编号", code, true, ApiReturnStateType.ParamIsNull);
            using (DbBase db = base.self.GetDbBase())
            {
                DAViptypeArea da = new DAViptypeArea();
                // The full request parameters and the area code go to adddepot, which picks the
                // shops to add. DelDepot passes deldepot the same two inputs.
                da.adddepot(db, base.self.Params, code);
            }
        }

        [ApiAttr("business.vip.typearea.depot.del", "移除店铺")]
        public void DelDepot()
        {
            string code = base.self.Get("code").Value;
            base.self.CheckStringParams("区域编号", code, true, ApiReturnStateType.ParamIsNull);
            using (DbBase db = base.self.GetDbBase())
            {
                DAViptypeArea da = new DAViptypeArea();
                da.deldepot(db, base.self.Params, code);
            }
        }

    }
}
