/*
 * Exposes the VIP card-type API endpoints. Each public method reads the request through base.self,
 * opens a DbBase in a using block and hands persistence to a new DAVipType. Add and Edit share the
 * checkItem duplicate check and the same mapping of request keys to columns. State, brand, area
 * and member-day operations each work on one card type. After a successful write, Edit,
 * EditStates, EditBrandSet and SaveAreaType publish the request parameters to RabbitMQ, keyed by
 * the card-type id or code; Add, Del and SaveVipDayParam publish nothing.
 */
using System.Text;
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.Entity;
using BRARINO.Vip.DataAccess;
using Cloud.Public.BusinessLogic.RabbitMQ;

namespace BRARINO.Vip.BusinessLogic
{
    /// <summary>
    /// The class holds no fields, so methods share nothing but the request context in base.self,
    /// and each method creates its own DAVipType.
    /// </summary>
    [ApiAttr("VIP卡类型业务处理")]
    public class BLVipType : BaseBusiness
    {
        /// <summary>
        /// 添加会员卡类型
        /// </summary>
        [ApiAttr("business.viptype.item.add", "添加会员卡类型")]
        public void Add()
        {
            // GetString values feed the presence checks and the duplicate check, while GetValue
            // passes the raw request values through to the insert.
            DbObject param = base.self.GetDbObject;
            using (DbBase db = base.self.GetDbBase())
            {
                // id, code and name are each checked for presence, with ParamIsNull as the return
                // state.
                base.self.CheckStringParams("卡类型编号", param.GetString("id"), true, ApiReturnStateType.ParamIsNull);
                base.self.CheckStringParams("卡类型编号", param.GetString("code"), true, ApiReturnStateType.ParamIsNull);
                base.self.CheckStringParams("卡类型名称", param.GetString("name"), true, ApiReturnStateType.ParamIsNull);

                // Throws ResultException when DAVipType.existsItem returns true for this id, code
                // and name, so nothing is inserted.
                this.checkItem(db, param.GetString("id"), param.GetString("code"), param.GetString("name"));

                DAVipType da = new DAVipType();
                // New types start at state 0. Request keys and column names differ: param_default
                // and param_card go to columns p1001 and p1002, request keys p1001 to p1038 go to
                // by1 to by38 (for example, request p1005 is stored in by5), ticket_id goes to
                // ticket_amt, and param_way_scale and byarea go to p1041 and p1042.
                da.add(db, new
                {
                    id = param.GetValue("id"),
                    state = 0,
                    code = param.GetValue("code"),
                    name = param.GetValue("name"),
                    p1001 = param.GetValue("param_default"),
                    p1002 = param.GetValue("param_card"),
                    vipcentum = param.GetValue("vipcentum"),
                    vipstore = param.GetValue("vipstore"),
                    comment = param.GetValue("comment"),
                    optionid = base.self.UserName,
                    opdate = base.self.GetDate,
                    by1 = param.GetValue("p1001"),
                    by2 = param.GetValue("p1002"),
                    by3 = param.GetValue("p1003"),
                    by4 = param.GetValue("p1004"),
                    by5 = param.GetValue("p1005"),
                    by6 = param.GetValue("p1006"),
                    by7 = param.GetValue("p1007"),
                    by8 = param.GetValue("p1008"),
                    by9 = param.GetValue("p1009"),
                    by10 = param.GetValue("p1010"),
                    by11 = param.GetValue("p1011"),
                    by12 = param.GetValue("p1012"),
                    by13 = param.GetValue("p1013"),
                    by14 = param.GetValue("p1014"),
                    by15 = param.GetValue("p1015"),
                    by16 = param.GetValue("p1016"),
                    by17 = param.GetValue("p1017"),
                    by18 = param.GetValue("p1018"),
                    by19 = param.GetValue("p1019"),
                    by20 = param.GetValue("p1020"),
                    by21 = param.GetValue("p1021"),
                    by22 = param.GetValue("p1022"),
                    by23 = param.GetValue("p1023"),
                    by24 = param.GetValue("p1024"),
                    by25 = param.GetValue("p1025"),
                    by26 = param.GetValue("p1026"),
                    by27 = param.GetValue("p1027"),
                    by28 = param.GetValue("p1028"),
                    by29 = param.GetValue("p1029"),
                    by30 = param.GetValue("p1030"),
                    by31 = param.GetValue("p1031"),
                    by32 = param.GetValue("p1032"),
                    by33 = param.GetValue("p1033"),
                    by34 = param.GetValue("p1034"),
                    by35 = param.GetValue("p1035"),
                    by36 = param.GetValue("p1036"),
                    by37 = param.GetValue("p1037"),
                    by38 = param.GetValue("p1038"),
                    ticket_amt = param.GetValue("ticket_id"),
                    ticket_nums = param.GetValue("ticket_nums"),
                    p1041 = param.GetValue("param_way_scale"),
                    p1042 = param.GetValue("byarea")

                });
            }
        }

        /// <summary>
        /// 编辑会员卡类型
        /// </summary>
        [ApiAttr("business.viptype.item.edit", "修改会员卡类型")]
        public void Edit()
        {
            DbObject param = base.self.GetDbObject;
            using (DbBase db = base.self.GetDbBase())
            {
                base.self.CheckStringParams("卡类型编号", param.GetString("id"), true, ApiReturnStateType.ParamIsNull);
                base.self.CheckStringParams("卡类型编号", param.GetString("code"), true, ApiReturnStateType.ParamIsNull);
                base.self.CheckStringParams("卡类型名称", param.GetString("name"), true, ApiReturnStateType.ParamIsNull);

                // The id being edited is passed along with code and name, exactly as Add does.
                this.checkItem(db, param.GetString("id"), param.GetString("code"), param.GetString("name"));

                // Edit writes the same column mapping as Add but without id or state, so editing
                // never changes a type's state. The row is chosen by the id given as the last
                // argument.
                DAVipType da = new DAVipType();
                // Edit sends the request's byarea to column p1042 and its param_way_scale to
                // p1041, the same columns that Add uses.
                da.edit(db, new
                {
                    code = param.GetValue("code"),
                    name = param.GetValue("name"),
                    p1001 = param.GetValue("param_default"),
                    p1002 = param.GetValue("param_card"),
                    vipcentum = param.GetValue("vipcentum"),
                    vipstore = param.GetValue("vipstore"),
                    comment = param.GetValue("comment"),
                    optionid = base.self.UserName,
                    opdate = base.self.GetDate,
                    by1 = param.GetValue("p1001"),
                    by2 = param.GetValue("p1002"),
                    by3 = param.GetValue("p1003"),
                    by4 = param.GetValue("p1004"),
                    by5 = param.GetValue("p1005"),
                    by6 = param.GetValue("p1006"),
                    by7 = param.GetValue("p1007"),
                    by8 = param.GetValue("p1008"),
                    by9 = param.GetValue("p1009"),
                    by10 = param.GetValue("p1010"),
                    by11 = param.GetValue("p1011"),
                    by12 = param.GetValue("p1012"),
                    by13 = param.GetValue("p1013"),
                    by14 = param.GetValue("p1014"),
                    by15 = param.GetValue("p1015"),
                    by16 = param.GetValue("p1016"),
                    by17 = param.GetValue("p1017"),
                    by18 = param.GetValue("p1018"),
                    by19 = param.GetValue("p1019"),
                    by20 = param.GetValue("p1020"),
                    by21 = param.GetValue("p1021"),
                    by22 = param.GetValue("p1022"),
                    by23 = param.GetValue("p1023"),
                    by24 = param.GetValue("p1024"),
                    by25 = param.GetValue("p1025"),
                    by26 = param.GetValue("p1026"),
                    by27 = param.GetValue("p1027"),
                    by28 = param.GetValue("p1028"),
                    by29 = param.GetValue("p1029"),
                    by30 = param.GetValue("p1030"),
                    by31 = param.GetValue("p1031"),
                    by32 = param.GetValue("p1032"),
                    by33 = param.GetValue("p1033"),
                    by34 = param.GetValue("p1034"),
                    by35 = param.GetValue("p1035"),
                    by36 = param.GetValue("p1036"),
                    by37 = param.GetValue("p1037"),
                    by38 = param.GetValue("p1038"),
                    ticket_amt = param.GetValue("ticket_id"),
                    ticket_nums = param.GetValue("ticket_nums"),

                    p1041 = param.GetValue("param_way_scale"),
                    p1042 =param.GetValue("byarea")
                }, param.GetString("id"));
            }

            // Runs outside the using block, so it runs only if the update did not throw. It builds
            // a fresh CloudParamEntity from a JSON round trip of the request parameters and keys
            // the message by the card-type id.
            ProducterHelper.SendRabbitMQ(JsonHelper.JsonToModel<CloudParamEntity>(JsonHelper.ModelToJson<CloudParamEntity>(this.self.Params)), EnumProducterType.车仓_VIP卡类型, param.GetString("id"));
        }

        [ApiAttr("business.viptype.item.del", "删除会员卡类型")]
        public void Del()
        {
            // Here the connection is opened before id is read and checked, and no RabbitMQ message
            // follows the delete.
            using (DbBase db = base.self.GetDbBase())
            {
                DAVipType da = new DAVipType();
                string id = base.self.Get("id").Value;
                base.self.CheckStringParams("会员卡类型编号", id, true, ApiReturnStateType.ParamIsNull);
                da.del(db, id);
            }
        }

        /// <summary>
        /// 查询会员卡类型
        /// </summary>
        [ApiAttr("business.viptype.list.get", "查询会员卡类型")]
        public CloudDataEntity Query()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = base.self.GetDbBase())
            {
                DAVipType da = new DAVipType();
                // The whole request parameter set is the filter for query, and the rows come back
                // as a JSON string in Data.
                result.Data = JsonHelper.ModelToJson(da.query(db, base.self.Params));
            }

            return result;
        }

        /// <summary>
        /// VIP卡类型状态编辑
        /// </summary>
        [ApiAttr("business.viptype.states.edit", "编辑会员卡类型状态")]//服务调用
        public void EditStates()
        {
            string id = base.self.Get("id").Value;
            using (DbBase db = base.self.GetDbBase())
            {
                // The states parameter is converted with ToInt32.
                int states = base.self.Get("states").ToInt32();
                base.self.CheckStringParams("会员卡类型编号", id, true, ApiReturnStateType.ParamIsNull);
                DAVipType da = new DAVipType();
                // The DEFAULT value goes through editDefault. Any other value is written straight
                // into the states column with the operator and date.
                if (states == (int)UsingStatusType.DEFAULT) da.editDefault(db, id);
                else
                {
                    da.edit(db, new
                    {
                        states = states,
                        optionid = base.self.UserName,
                        opdate = base.self.GetDate
                    }, id);
                }
            }

            // The message is sent on both branches, keyed by id.
            ProducterHelper.SendRabbitMQ(JsonHelper.JsonToModel<CloudParamEntity>(JsonHelper.ModelToJson<CloudParamEntity>(this.self.Params)), EnumProducterType.车仓_VIP卡类型, id);
        }

        /// <summary>
        /// 获取洗车卡品牌设置
        /// </summary>
        [ApiAttr("business.viptype.brand.get", "获取会员品牌设置")]
        public CloudDataEntity GetVipBrand()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = base.self.GetDbBase())
            {
                // Brand settings are looked up by the card-type code, not by id.
                string code = base.self.Get("code").Value;
                base.self.CheckStringParams("卡类型编号", code, true, ApiReturnStateType.ParamIsNull);

                DAVipType da = new DAVipType();
                result.Data = JsonHelper.ModelToJson(da.getTypeBrand(db, code));
            }

            return result;
        }

        [ApiAttr("business.viptype.brand.set", "更新卡类型品牌设置")]
        public void EditBrandSet()
        {
            string id = base.self.Get("id").Value;
            using (DbBase db = base.self.GetDbBase())
            {
                base.self.CheckStringParams("卡类型编号", id, true, ApiReturnStateType.ParamIsNull);

                DAVipType da = new DAVipType();
                DbObject param = base.self.GetDbObject;
                // This is an upsert. If existsBrand finds a row for this type id and brand_id,
                // that row's byrate, bycentum and vipcentum are overwritten; otherwise a new row
                // is inserted.
                if (this.ExistsBrand(db, id, param.GetString("brand_id")))
                {
                    da.editBrandSet(db, id, param.GetString("brand_id"), new
                    {
                        byrate = param.GetValue("byrate"),
                        bycentum = param.GetValue("bycentum"),
                        vipcentum = param.GetValue("vipcentum"),
                        optionid = base.self.UserName,
                        opdate = base.self.GetDate
                    });
                }
                else
                {
                    // The new row gets a NewId key, and its code column holds the card-type id
                    // from the request, which ties the setting to its type.
                    da.addBrandSet(db, new
                    {
                        id = base.self.NewId,
                        code = id,
                        brand_id = param.GetValue("brand_id"),
                        byrate = param.GetValue("byrate"),
                        bycentum = param.GetValue("bycentum"),
                        vipcentum = param.GetValue("vipcentum"),
                        optionid = base.self.UserName,
                        opdate = base.self.GetDate
                    });
                }
            }

            // Keyed by the card-type id, as in Edit.
            ProducterHelper.SendRabbitMQ(JsonHelper.JsonToModel<CloudParamEntity>(JsonHelper.ModelToJson<CloudParamEntity>(this.self.Params)), EnumProducterType.车仓_VIP卡类型, id);
        }

        /// <summary>
        /// 编辑会员卡类型区域设置
        /// </summary>
        [ApiAttr("business.viptype.area.item.save", "保存区域设置")]
        public void SaveAreaType()
        {
            // Unlike most methods here, code is checked before the connection is opened.
            string code = base.self.Get("code").Value;
            base.self.CheckStringParams("卡类型", code, true, ApiReturnStateType.ParamIsNull);
            using (DbBase db = base.self.GetDbBase())
            {
                //检查卡类型是否存在
                DAVipType da = new DAVipType();
                DbObject param = base.self.GetDbObject;
                // Two lookups come before the update: the card type by code, then the area by the
                // request's id.
                DbObject typeItem = da.getItem(db, code);
                if (typeItem.IsEmpty())
                {
                    base.self.ShowRaiseMessage("卡类型不存在，不允许此操作！");
                }
                DbObject areaItem = da.getAreaItem(db, param.GetString("id"));
                if (areaItem.IsEmpty())
                {
                    base.self.ShowRaiseMessage("区域档案不存在，不允许此操作！");
                }
                // The area is identified by the row that getAreaItem loaded, not by the raw
                // request id.
                da.updateVipTypeArea(db, new
                {
                    code = code,
                    typearea_id=areaItem.GetString("id"),
                    by1 = param.GetValue("by1"),
                    by2 = param.GetValue("by2"),
                    username = base.self.UserName
                });
            }
            // This message is keyed by the card-type code rather than an id.
            ProducterHelper.SendRabbitMQ(JsonHelper.JsonToModel<CloudParamEntity>(JsonHelper.ModelToJson<CloudParamEntity>(this.self.Params)), EnumProducterType.车仓_VIP卡类型, code);
        }

        /// <summary>
        /// 获取会员日参数设置
        /// </summary>
        [ApiAttr("business.viptype.vipday.param.get", "获取会员日参数设置")]
        public CloudDataEntity GetVipDayParam()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = base.self.GetDbBase())
            {
                // Member-day parameters are read by card-type id.
                string id = base.self.Get("id").Value;
                base.self.CheckStringParams("会员卡类型编号", id, true, ApiReturnStateType.ParamIsNull);

                DAVipType da = new DAVipType();
                result.Data = JsonHelper.ModelToJson(da.GetVipDayParam(db, id));
            }

            return result;
        }

        /// <summary>
        /// 保存会员日参数设置
        /// </summary>
        [ApiAttr("business.viptype.vipday.param.save", "保存会员日参数设置")]
        public CloudDataEntity SaveVipDayParam()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = base.self.GetDbBase())
            {
                string id = base.self.Get("id").Value;
                base.self.CheckStringParams("会员卡类型编号", id, true, ApiReturnStateType.ParamIsNull);

                DAVipType da = new DAVipType();
                // The whole parameter set goes to SaveVipDayParam. The returned CloudDataEntity
                // has no Data set, and no RabbitMQ message follows.
                da.SaveVipDayParam(db, id, this.self.Params);
            }

            return result;
        }

        /// <summary>
        /// 会员卡类型重复的检查点
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="code"></param>
        /// <param name="name"></param>
        private void checkItem(DbBase db, string id, string code, string name)
        {
            // Shared by Add and Edit. It turns a true result from existsItem into a
            // ResultException, which stops the caller before any write.
            DAVipType da = new DAVipType();
            if (da.existsItem(db, id, code, name))
            {
                throw new ResultException("会员卡类型编号或名称已存在！");
            }
        }

        /// <summary>
        /// 判断品牌存不存在
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="brand_id"></param>
        /// <returns></returns>
        private bool ExistsBrand(DbBase db, string id, string brand_id)
        {
            // Used only by EditBrandSet, to choose between updating and inserting a brand setting.
            DAVipType da = new DAVipType();
            return da.existsBrand(db, id, brand_id);
        }
    }
}
