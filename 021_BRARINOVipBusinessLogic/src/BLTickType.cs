/*
 * Serves the create, delete, edit, list and status-change calls for coupon types, each exposed
 * through an ApiAttr route. Every method opens its own DbBase in a using block and hands the SQL
 * to DATickType. Add and Edit first check code and name with VarIsEmpty, then run checkData on the
 * whole request before writing. New types start with states 0. EditStates then changes status,
 * with extra checks for the values -1 and 1.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using BRARINO.Vip.DataAccess;

namespace BRARINO.Vip.BusinessLogic
{
    /// <summary>
    /// 券业务
    /// </summary>
    [ApiAttr("业务管理-会员管理-券类型业务")]
    public class BLTickType : BaseBusiness
    {
        /// <summary>
        /// 增加券类型
        /// </summary>
        [ApiAttr("business.vipticktype.item.add", "添加券类型")]
        public void Add()
        {
            using (DbBase db = self.GetDbBase())
            {
                DbObject Params = self.GetDbObject;
                self.VarIsEmpty("优惠券类型编号", Params.GetString("code"));
                self.VarIsEmpty("优惠券类型名称", Params.GetString("name"));

                DATickType opr = new DATickType();
                // checkData receives the complete request object, so whatever it enforces on the
                // incoming fields runs before the insert is attempted.
                opr.checkData(db, Params);

                // The id comes from the request rather than being generated here, and states is
                // fixed at 0 for every new type. createdate and creatorid come from the server
                // clock and the logged-in user, not from the request.
                opr.add(db, new
                {
                    id = Params.GetValue("id"),
                    states = 0,
                    code = Params.GetValue("code"),
                    name = Params.GetValue("name"),
                    dtype = Params.GetValue("dtype"),
                    tick_shut = Params.GetValue("tick_shut"),
                    bycentun = Params.GetValue("bycentun"),
                    bydepot = Params.GetValue("bydepot"),
                    byvipdis = Params.GetValue("byvipdis"),
                    byxprice = Params.GetValue("byxprice"),
                    bynotuse = Params.GetValue("bynotuse"),
                    comment = Params.GetValue("comment"),
                    createdate = self.GetDate,
                    creatorid = self.UserName,
                });
            }
        }

        /// <summary>
        /// 删除券类型
        /// </summary>
        [ApiAttr("business.vipticktype.item.del", "删除券类型")]
        public void Del()
        {
            using (DbBase db = self.GetDbBase())
            {
                string id = self.Get("id").Value;
                self.VarIsEmpty("券类型编号", id);

                DATickType opr = new DATickType();
                // The row is removed through DATickType.del, keyed only by the id validated above.
                opr.del(db, id);
            }
        }

        /// <summary>
        /// 修改券类型
        /// </summary>
        [ApiAttr("business.vipticktype.item.edit", "修改券类型")]
        public void Edit()
        {
            using (DbBase db = self.GetDbBase())
            {
                DbObject Params = self.GetDbObject;
                self.VarIsEmpty("优惠券类型编号", Params.GetString("code"));
                self.VarIsEmpty("优惠券类型名称", Params.GetString("name"));

                DATickType opr = new DATickType();
                opr.checkData(db, Params);

                // The second argument is the match condition. The row whose id equals the request
                // id receives these fields, plus editdate and editorid taken from the server clock
                // and the current user.
                opr.edit(db, new
                {
                    states = Params.GetValue("states"),
                    code = Params.GetValue("code"),
                    name = Params.GetValue("name"),
                    dtype = Params.GetValue("dtype"),
                    tick_shut = Params.GetValue("tick_shut"),
                    bycentun = Params.GetValue("bycentun"),
                    bydepot = Params.GetValue("bydepot"),
                    byvipdis = Params.GetValue("byvipdis"),
                    byxprice = Params.GetValue("byxprice"),
                    bynotuse = Params.GetValue("bynotuse"),
                    comment = Params.GetValue("comment"),
                    editdate = self.GetDate,
                    editorid = self.UserName,
                }
                    , new { id = Params.GetString("id") });
            }
        }

        /// <summary>
        /// 查询券类型
        /// </summary>
        [ApiAttr("business.vipticktype.list.get", "查询券类型")]
        public CloudDataEntity Query()
        {
            CloudDataEntity res = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DATickType opr = new DATickType();
                // self.Params is passed unchanged as the filter to DATickType.query, and the
                // resulting DbArray is serialised to JSON as the response Data.
                res.Data = JsonHelper.ModelToJson<DbArray>(opr.query(db, self.Params));
            }
            return res;
        }


        /// <summary>
        /// 修改券类型状态
        /// </summary>
        [ApiAttr("business.vipticktype.item.states.set", "修改券类型状态")]
        public void EditStates()
        {
            using (DbBase db = self.GetDbBase())
            {
                string id = self.Get("id").Value;
                // states is read as an integer. The values -1 and 1 get the extra checks below,
                // and any other value goes straight to the update.
                int states = self.Get("states").AsInt32;
                self.VarIsEmpty("券类型编号", id);

                DATickType opr = new DATickType();
                if (states == -1)
                {
                    // Before deactivation (-1), existsTicketType looks for coupons already issued
                    // under this type id.
                    if (opr.existsTicketType(db, id))
                    {
                        self.ShowRaiseMessage("已有优惠券使用此方案，不可停用！");
                    }
                }
                if (states == 1)
                {
                    // This tests the row as stored, not the request values. A type with bydisup
                    // above 0 and dtype other than 2 matches. For example, bydisup 1 with dtype 1
                    // triggers the message, while bydisup 1 with dtype 2 does not.
                    string sql = "select 1 from vip_ticktype t1 where t1.id = @id and bydisup > 0 and dtype <> 2";
                    if (db.ExistsSql(sql, new { id = id }))
                    {
                        self.ShowRaiseMessage("[允许折上折] 只对折扣券生效！");
                    }
                }

                // Only states, editdate and editorid are written, so every other column of the
                // type keeps its value.
                opr.edit(db, new { states = states, editdate = self.GetDate, editorid = self.UserName }
                    , new { id = id });
            }
        }
    }
}
