/*
 * Exposes member-tier rule maintenance and several member reports as API operations, each
 * registered by its ApiAttr name. The write operations read the request through self, open a
 * DbBase in a using block and pass the data to DAVipupSet. Add and Edit run a private validation
 * helper first; Del and EditStates do not. A rule is created with states 0, and EditStates then
 * sets it to 1 or -1, checking the stored rule's days and amounts before enabling it. The report
 * methods share one shape: open a DbReport, parse self.Data into query parameters, call a
 * DAVipupSet query and map its first two tables into a compressed CloudDataEntity.
 */
using System.Text;
using Cloud.Public;
using BRARINO.Vip.DataAccess;
using Cloud.Public.Entity;

namespace BRARINO.Vip.BusinessLogic
{
    /// <summary>
    /// 升降级规则
    /// </summary>
    [ApiAttr("会员业务-升降级规则-业务处理")]
    public class BLVipupSet : BaseBusiness
    {
        /// <summary>
        /// 增加
        /// </summary>
        [ApiAttr("business.vipupset.item.add", "添加规则")]
        public void Add()
        {
            // The using block disposes the connection when Add returns, after the insert below.
            using (DbBase db = self.GetDbBase())
            {
                DbObject obj = self.GetDbObject;
                // Validation runs on the submitted values before the insert. The add check has no
                // duplicate ShowOrder lookup; only the edit path calls existsShoworder.
                this.proc_check_add_obj(db, obj);

                DAVipupSet da = new DAVipupSet();
                // The id comes from the request and is not generated here. states is fixed at 0,
                // and crdate and cruser come from self.GetDate and self.UserName, so any client
                // values for these three are ignored.
                da.add(db, new
                {
                    id = obj.GetValue("id"),
                    states = 0,//标示
                    d_type = obj.GetValue("d_type"),
                    s_type = obj.GetValue("s_type"),
                    viptype_id = obj.GetValue("viptype_id"),
                    toviptype_id = obj.GetValue("toviptype_id"),
                    RetailDays = obj.GetValue("RetailDays"),
                    RetailSums = obj.GetValue("RetailSums"),
                    RetailEndSums = obj.GetValue("RetailEndSums"),
                    RetailCentem = obj.GetValue("RetailCentem"),
                    ShowOrder = obj.GetValue("ShowOrder"),
                    comment = obj.GetValue("comment"),
                    crdate = self.GetDate,
                    cruser = self.UserName,
                    ticket_id = obj.GetValue("ticket_id"),
                    RetailBegDate = obj.GetValue("RetailBegDate"),
                    begcentum = obj.GetValue("begcentum"),
                    endcentum = obj.GetValue("endcentum"),
                    ticket_num = obj.GetValue("ticket_num"),
                });
            }
        }
        /// <summary>
        /// 编辑规则
        /// </summary>
        [ApiAttr("business.vipupset.item.edit", "编辑规则")]
        public void Edit()
        {
            using (DbBase db = self.GetDbBase())
            {
                DbObject obj = self.GetDbObject;
                this.proc_check_edit_obj(db,obj);
              
                DAVipupSet da = new DAVipupSet();
                // The update object leaves out d_type, states, crdate and cruser, so those keep
                // their stored values. The row to change is picked by the id string passed as the
                // last argument.
                da.edit(db, new
                {
                     s_type = obj.GetValue("s_type"),
                     viptype_id = obj.GetValue("viptype_id"),
                     toviptype_id = obj.GetValue("toviptype_id"),
                     RetailDays = obj.GetValue("RetailDays"),
                     RetailSums = obj.GetValue("RetailSums"),
                     RetailEndSums = obj.GetValue("RetailEndSums"),
                     RetailCentem = obj.GetValue("RetailCentem"),
                     ShowOrder = obj.GetValue("ShowOrder"),
                     comment = obj.GetValue("comment"),
                     ticket_id = obj.GetValue("ticket_id"),
                     RetailBegDate = obj.GetValue("RetailBegDate"),
                     begcentum = obj.GetValue("begcentum"),
                     endcentum = obj.GetValue("endcentum"),
                     ticket_num = obj.GetValue("ticket_num"),
                },
                obj.GetString("id"));//ID
            }
        }
        /// <summary>
        /// 删除
        /// </summary>
        [ApiAttr("business.vipupset.item.del", "删除规则")]
        public void Del()
        {
            using (DbBase db = self.GetDbBase())
            {
                DbObject obj = self.GetDbObject;
                DAVipupSet da = new DAVipupSet();
                // Deletes by the request's id string with no validation or state check.
                da.del(db,obj.GetString("id"));
            }
        }
        /// <summary>
        /// 编辑状态
        /// </summary>
        [ApiAttr("business.vipupset.states.edit", "编辑状态")]
        public void EditStates()
        {
            using (DbBase db = self.GetDbBase())
            {
                DAVipupSet da = new DAVipupSet();
                // id and states are read as request parameters through self.Get, not from the
                // DbObject body used by Add and Edit.
                string id = self.Get("id").Value;
                int states = self.Get("states").AsInt32;

                // The checks below use the stored row, not the request. A rule must therefore
                // already be saved with its days and amounts before it can be enabled.
                DbObject vipup = da.getItem(db, id);
                enum_vip_upset_d_type d_type = (enum_vip_upset_d_type)vipup.GetInt32("d_type");
                //启用
                if (states == 1)
                {
                    // A degrading rule needs both RetailDays and RetailSums above zero. For
                    // example, RetailDays 30 with RetailSums 0 raises the amount message.
                    if (d_type == enum_vip_upset_d_type.degrading)//降级
                    {
                        // Written as !(x > 0), so both zero and negative day counts fail.
                        if (!(vipup.GetInt32("RetailDays") > 0))
                        {
                            self.ShowRaiseMessage("没有设置消费天数！");
                        }
                        if (vipup.GetDecimal("RetailSums") <= 0)
                        {
                            self.ShowRaiseMessage("没有设置消费金额！");
                        }
                    }
                    // For an upgrade, only positivity is tested for each end of the range. For
                    // example, RetailSums 100 with RetailEndSums 0 raises the message. The code
                    // does not compare the two ends.
                    if (d_type == enum_vip_upset_d_type.upgrade)//升级
                    {
                        if (vipup.GetDecimal("RetailSums") <= 0)
                        {
                            self.ShowRaiseMessage("没有设置消费用金额范围！");
                        }
                        if (vipup.GetDecimal("RetailEndSums") <= 0)
                        {
                            self.ShowRaiseMessage("没有设置消费用金额范围！");
                        }
                    }
                    // A ticket rule only needs RetailDays. d_type values other than these three
                    // reach the enable write with no checks.
                    if(d_type == enum_vip_upset_d_type.ticket)//券兑换
                    {
                        if (!(vipup.GetInt32("RetailDays") > 0))
                        {
                            self.ShowRaiseMessage("没有设置消费天数！");
                        }
                    }
                    // Only the states column is written; the rule's other fields stay as stored.
                    da.edit(db, new
                    {
                         states = 1//启用
                    },
                    id);//ID

                }//禁用
                else
                {
                    // Any states value other than 1, such as 0, -1 or 2, writes -1. The initial 0
                    // set by Add is therefore never written back by this method.
                    da.edit(db, new
                    {
                          states = -1//禁用
                    },
                    id);//ID
                }
            }
        }

        //编辑验证
        private void proc_check_edit_obj(DbBase db, DbObject obj)
        {
            //规则序号
            if (!(obj.GetInt32("ShowOrder") > 0))
            {
                // ShowOrder must be positive; 0, negative or missing values all fail the !(x > 0)
                // test.
                self.ShowRaiseMessage("请设置规则序号！");
            }
            //卡类型1
            if (!(obj.GetInt64("viptype_id") > 0))
            {
                // The card type ids are read as Int64 and must be above zero for both source and
                // target.
                self.ShowRaiseMessage("请设置源会员卡类型！");
            }
            //卡类型2
            if (!(obj.GetInt64("toviptype_id") > 0))
            {
                self.ShowRaiseMessage("请设置升级会员卡类型！");
            }
            //字段相同
            if (obj.GetString("viptype_id") == obj.GetString("toviptype_id"))
            {
                // The two ids are compared as strings. For example, viptype_id 7 and toviptype_id
                // 7 match and raise the same-type message.
                self.ShowRaiseMessage("源卡类型与升级卡类型不能相同！");
            }

            // The lookup receives the submitted id, ShowOrder and d_type. d_type here is the
            // request's value, even though Edit does not write d_type.
            DAVipupSet da = new DAVipupSet();
            //规则序号重复
            if (da.existsShoworder(db, new { id = obj.GetString("id"), ShowOrder = obj.GetInt32("ShowOrder"), d_type = obj.GetInt32("d_type") }))
            {
                self.ShowRaiseMessage("规则序号已经存在！");
            }

            //消费天数
            if (obj.GetInt32("RetailDays") > 9999)
            {
                // Upper bound only: 10000 raises the message, 9999 passes, and no lower bound is
                // checked here.
                self.ShowRaiseMessage("设置消费天数不能超过9999！");
            }
        }

        //添加验证
        private void proc_check_add_obj(DbBase db, DbObject obj)
        {
            //规则序号
            if (!(obj.GetInt32("ShowOrder") > 0))
            {
                // Same field checks as the edit validation, minus the ShowOrder duplicate lookup.
                self.ShowRaiseMessage("请设置规则序号！");
            }
            //卡类型1
            if (!(obj.GetInt64("viptype_id") > 0))
            {
                self.ShowRaiseMessage("请设置源会员卡类型！");
            }
            //卡类型2
            if (!(obj.GetInt64("toviptype_id") > 0))
            {
                self.ShowRaiseMessage("请设置升级会员卡类型！");
            }

            //字段相同
            if (obj.GetString("viptype_id") == obj.GetString("toviptype_id"))
            {
                self.ShowRaiseMessage("源卡类型与升级卡类型不能相同！");
            }

            //消费天数
            if (obj.GetInt32("RetailDays") > 9999)
            {
                // Same 9999 ceiling on RetailDays as in the edit path.
                self.ShowRaiseMessage("设置消费天数不能超过9999！");
            }
        }



        /// <summary>
        /// 会员升降级记录查询
        /// </summary>
        [ApiAttr("report.define.viplevelupdownlog.query", "会员升降级记录查询")]
        public CloudDataEntity VipLevelUpDownLog()
        {
            // Report queries use a DbReport connection rather than the DbBase used by the rule
            // writes.
            using (DbReport dbr = self.GetDbReport())
            {
                CloudDataEntity result = new CloudDataEntity();

                DAVipupSet da = new DAVipupSet();
                // The JSON in self.Data becomes a DbObject of filter values, passed along with
                // self.Params to the data layer.
                var dbp = Cloud.Public.JsonHelper.JsonToDbObject(self.Data);
                string temp = self.GetTempTable;
                // The log connection from self.GetDbLog() is passed alongside the report
                // connection.
                var ch = da.VipLevelUpDownLog(dbr, this.self.GetDbLog(), self.Params, dbp);
                if (ch != null && ch.Tables.Count > 0)
                {
                    if (ch.Tables[0] != null)
                    {
                        // Table 0 is serialized into MessageInfo and table 1 into Data, both as
                        // JSON strings.
                        result.MessageInfo = Cloud.Public.JsonHelper.ModelToJson<System.Data.DataTable>(ch.Tables[0]);
                    }
                    if (ch.Tables[1] != null)
                    {
                        result.Data = Cloud.Public.JsonHelper.ModelToJson<System.Data.DataTable>(ch.Tables[1]);
                    }

                }
                // Compression is set even when the query returned no tables and both fields stay
                // unset.
                result.Compression = true;
                return result;
            }
        }

        /// <summary>
        /// 会员单笔消费达标升级记录查询
        /// </summary>
        [ApiAttr("report.define.vipretailsingleup.query", "会员单笔消费达标升级记录查询")]
        public CloudDataEntity VipRetailSingleUpLog()
        {
            // Same flow as VipLevelUpDownLog, but it calls VipRetailSingleUpLog in the data layer.
            using (DbReport dbr = self.GetDbReport())
            {
                CloudDataEntity result = new CloudDataEntity();

                DAVipupSet da = new DAVipupSet();
                var dbp = Cloud.Public.JsonHelper.JsonToDbObject(self.Data);
                string temp = self.GetTempTable;
                var ch = da.VipRetailSingleUpLog(dbr, this.self.GetDbLog(), self.Params, dbp);
                if (ch != null && ch.Tables.Count > 0)
                {
                    if (ch.Tables[0] != null)
                    {
                        result.MessageInfo = Cloud.Public.JsonHelper.ModelToJson<System.Data.DataTable>(ch.Tables[0]);
                    }
                    if (ch.Tables[1] != null)
                    {
                        result.Data = Cloud.Public.JsonHelper.ModelToJson<System.Data.DataTable>(ch.Tables[1]);
                    }

                }
                result.Compression = true;
                return result;
            }
        }

        /// <summary>
        /// VIP发展率分析报表
        /// </summary>
        [ApiAttr("report.define.vipcarddevelop.query", "VIP发展率分析报表")]
        public CloudDataEntity VipCardDevelopReport()
        {
            // Same flow again, calling VipCardDevelopReport.
            using (DbReport dbr = self.GetDbReport())
            {
                CloudDataEntity result = new CloudDataEntity();

                DAVipupSet da = new DAVipupSet();
                var dbp = Cloud.Public.JsonHelper.JsonToDbObject(self.Data);
                string temp = self.GetTempTable;
                var ch = da.VipCardDevelopReport(dbr, this.self.GetDbLog(), self.Params, dbp);
                if (ch != null && ch.Tables.Count > 0)
                {
                    if (ch.Tables[0] != null)
                    {
                        result.MessageInfo = Cloud.Public.JsonHelper.ModelToJson<System.Data.DataTable>(ch.Tables[0]);
                    }
                    if (ch.Tables[1] != null)
                    {
                        result.Data = Cloud.Public.JsonHelper.ModelToJson<System.Data.DataTable>(ch.Tables[1]);
                    }

                }
                result.Compression = true;
                return result;
            }
        }

        /// <summary>
        /// 返回升降级类别
        /// </summary>
        [ApiAttr("business.vipupset.stype.list.get", "返回升降级计算方式")]
        public CloudDataEntity GetvipUpSetstype()
        {
            // Builds a fixed list in memory; no database is opened.
            DbArray list = new DbArray();
            CloudDataEntity result = new CloudDataEntity();

            // s_type 2 groups values 1 and 2, and s_type 3 groups values 3 and 4. The value
            // numbers run 1 to 4 across both groups.
            list.Add(new DbObject { { "s_type",2 },{ "value", 1 }, { "name", "指定天数未消费" } });
            list.Add(new DbObject { { "s_type",2 },{ "value", 2 }, { "name", "指定天数未达到金额" } });
            list.Add(new DbObject { { "s_type",3 },{ "value", 3 }, { "name", "升级" } });
            list.Add(new DbObject { { "s_type",3 },{ "value", 4 }, { "name","降级"} });
            result.Data = Cloud.Public.JsonHelper.ModelToJson<DbArray>(
                list
            );

            // Only Data is set; MessageInfo and Compression are left at their defaults.
            return result;
        }

        /// <summary>
        /// 会员升降级记录查询-renrator
        /// </summary>
        [ApiAttr("report.define.viplevelupdownlog.query_lanvavex", "会员升降级记录查询-renrator")]
        public CloudDataEntity VipLevelUpDownLog_LANVAVEX()
        {
            using (DbReport dbr = self.GetDbReport())
            {
                CloudDataEntity result = new CloudDataEntity();

                DAVipupSet da = new DAVipupSet();
                var dbp = Cloud.Public.JsonHelper.JsonToDbObject(self.Data);
                string temp = self.GetTempTable;
                // This makes the same data-layer call as VipLevelUpDownLog, so it returns the same
                // output under a different API name.
                var ch = da.VipLevelUpDownLog(dbr, this.self.GetDbLog(), self.Params, dbp);
                if (ch != null && ch.Tables.Count > 0)
                {
                    if (ch.Tables[0] != null)
                    {
                        result.MessageInfo = Cloud.Public.JsonHelper.ModelToJson<System.Data.DataTable>(ch.Tables[0]);
                    }
                    if (ch.Tables[1] != null)
                    {
                        result.Data = Cloud.Public.JsonHelper.ModelToJson<System.Data.DataTable>(ch.Tables[1]);
                    }

                }
                result.Compression = true;
                return result;
            }
        }

        /// <summary>
        /// 会员单笔消费达标升级记录查询
        /// </summary>
        [ApiAttr("report.define.vipretailsingleup.query_lanvavex", "会员单笔消费达标升级记录查询")]
        public CloudDataEntity VipRetailSingleUpLog_IXTATOR()
        {
            using (DbReport dbr = self.GetDbReport())
            {
                CloudDataEntity result = new CloudDataEntity();

                DAVipupSet da = new DAVipupSet();
                var dbp = Cloud.Public.JsonHelper.JsonToDbObject(self.Data);
                string temp = self.GetTempTable;
                // This makes the same call as VipRetailSingleUpLog; only its ApiAttr name, which
                // carries the _lanvavex suffix, differs.
                var ch = da.VipRetailSingleUpLog(dbr, this.self.GetDbLog(), self.Params, dbp);
                if (ch != null && ch.Tables.Count > 0)
                {
                    if (ch.Tables[0] != null)
                    {
                        result.MessageInfo = Cloud.Public.JsonHelper.ModelToJson<System.Data.DataTable>(ch.Tables[0]);
                    }
                    if (ch.Tables[1] != null)
                    {
                        result.Data = Cloud.Public.JsonHelper.ModelToJson<System.Data.DataTable>(ch.Tables[1]);
                    }

                }
                result.Compression = true;
                return result;
            }
        }
        #region 构造方法

        /// <summary>
        /// Only calls the base constructor; all request state is reached through self at call time.
        /// </summary>
        public BLVipupSet()
            : base()
        {
            //此为自定义业务逻辑构造方法,可手动添加业务逻辑
        }

        #endregion
    }
}
