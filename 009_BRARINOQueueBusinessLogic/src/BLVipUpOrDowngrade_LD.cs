/*
 * Moves members to new levels based on accumulated spending, working from the due rows returned by
 * the data-access object. Each row holds current and target level, card, a points change and
 * possibly a coupon template. The list is cut into batches sized by queue configuration. Each
 * batch is one transaction on db that updates member and card levels, builds, audits and posts one
 * points form, issues upgrade coupons and writes history through dbLog. Once a batch commits, a
 * RabbitMQ message goes out for each of its members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Cloud.Domain.BusinessLogic;
using Cloud.Public;
using Cloud.Public.BusinessLogic.enums;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using BRARINO.Queue.DataAccess;
using Cloud.Public.BusinessLogic.RabbitMQ;

namespace BRARINO.Queue.BusinessLogic
{
    /// <summary>
    /// Has no fields. Each run uses only the connections, user and parameters obtained from self.
    /// </summary>
    [ApiAttr("接口队列-会员累计消费自动升降级作业-云帆商场")]
    public class BLVipUpOrDowngrade_LD : BaseBusiness
    {
        /// <summary>
        /// Never throws to the caller. An empty list gives true with a no-data message, a full run
        /// gives true with the total row count, and an exception gives false with its text.
        /// </summary>
        [ApiAttr("business.vipuser.retail.upordowngrade_ld", "会员累计消费自动升降级作业-云帆商场")]
        public CloudDataEntity VipUpOrDowngrade()
        {
            CloudDataEntity re = new CloudDataEntity();
            // The single access object for the run. Business writes use db and history rows use
            // dbLog.
            DAVipUpOrDowngrade_LD da = new DAVipUpOrDowngrade_LD();
            using (DbLog dbLog = self.GetDbLog())
            using (DbBase db = self.GetDbBase())
            {
                //查询会员作业列表               
                DbArray array = da.Sel_VipUserList(db, dbLog);
                // With a null or empty list the job returns success at once. No transaction is
                // begun and nothing is sent.
                if (array == null || array.Count <= 0)
                {
                    re.Success = true;
                    re.MessageInfo = "暂无有效数据!";
                    return re;
                }
                //分批次每次100条数据
                int pagesize = 100;

                //得到总页数
                int totalpage = 0;
                //查询配置参数分批次每次的处理量
                DbObject queue = da.Getqueue(db);
                // The configured value replaces 100 only when positive, which keeps pagesize above
                // zero for the division below. A missing queue row or a zero value leaves 100.
                if (queue != null && queue.GetInt32("api_params") > 0)
                {
                    pagesize = queue.GetInt32("api_params");
                }

                // Rounds the batch count up. At pagesize 100, 250 rows give d = 2.5; "2.5" is not
                // all digits, so 2 + 1 = 3. 300 rows give "3", which matches, so 3. 60 rows give
                // 0.6, under 1, so 1.
                double d = Convert.ToDouble((array.Count * 1.0) / pagesize);
                if (d < 1)
                    totalpage = 1;
                else if (IsNumeric(d.ToString(), 1))
                    totalpage = Convert.ToInt32(d);
                else
                    totalpage = Convert.ToInt32(Math.Truncate(d)) + 1;
                // Commits happen per batch. A failure in a later batch leaves the earlier batches
                // committed, and the rollback reaches only the batch in progress.
                try
                {
                    //批量处理
                    for (int i = 1; i <= totalpage; i++)
                    {
                        //按照每次批次取出一批数据
                        IEnumerable<DbObject> entities = array.Skip((i - 1) * pagesize).Take(pagesize);
                        //开启事物
                        db.BeginTransaction();
                        // The Skip/Take query is lazy and is enumerated again by each loop below,
                        // always over the same slice. At 100 per batch, 250 rows make a last batch
                        // of rows 201 to 250.
                        foreach (DbObject item in entities)
                        {
                            //修改会员,卡的会员级别
                            string code = "累计消费升级";
                            string comment = "累计消费达标,自动升级";
                            // Only d_type above zero selects the downgrade texts. Other values
                            // keep the upgrade texts, which are written as the updater name on
                            // member and card.
                            if (item.GetInt32("d_type") > 0)
                            {
                                code = "累计消费降级";
                                comment = "累计消费不达标,自动降级";
                            }
                            // The member and then the card get the target level. Both updates
                            // belong to the batch transaction and are undone together if a later
                            // step fails.
                            da.edit_vip_user(db, new
                            {
                                toviptype_id = item.GetValue("toviptype_id"),
                                update_date = base.self.GetDate,
                                update_name = code,
                                vipuser_id = item.GetValue("vipuser_id"),
                                viptype_id = item.GetValue("viptype_id")
                            });
                            da.edit_vip_cardvip(db, new
                            {
                                toviptype_id = item.GetValue("toviptype_id"),
                                up_date = base.self.GetDate,
                                up_name = code,
                                comment = comment,
                                vipcard_id = item.GetValue("vipcard_id"),
                                viptype_id = item.GetValue("viptype_id")
                            });

                        }
                        //进行积分调整
                        int jifen = 0;
                        // Any nonzero points change, gain or loss, marks the batch as needing a
                        // points form. The scan ends at the first one.
                        foreach (DbObject item in entities)
                        {
                            if (item.GetDecimal("ZJSock") != 0)
                            {
                                jifen = 1;
                                break;
                            }
                        }
                        // Kept as jfcode on each history row when the batch has no points change.
                        string formcode = "未积分";
                        if (jifen > 0)
                        {
                            // The batch gets a single adjustment header jf. Its comment counts all
                            // rows in the batch, although detail lines are written only for rows
                            // with a nonzero change.
                            string jf = base.self.NewId;
                            DASystemFormBill dcode = new DASystemFormBill();
                            // Gets the form number for VipSock_Change tied to jf, through db and
                            // so within the batch transaction.
                            formcode = dcode.GetID(db, EnumFormType.VipSock_Change, "0000", jf);
                            //添加积分调整单
                            da.add_jfchange(db, new
                            {
                                jf,
                                formtype = 0,
                                formcode,
                                operatetype = "升降级调整",
                                operatedate = base.self.GetDate,
                                operateman = "会员累计消费检查,自动增减积分",
                                createdate = base.self.GetDate,
                                createman = "累计消费自动升降级",
                                code = 0,
                                isposmakesock = 0,
                                isposmanual = 0,
                                comment = "本次共处理会员个数为" + entities.Count()
                            });
                            //生成积分调整明细
                            foreach (DbObject item in entities)
                            {
                                // Repeats the nonzero test. Comments over 500 characters are cut
                                // to 499; a 500-character comment stays as it is.
                                if (item.GetDecimal("ZJSock") != 0)
                                {
                                    da.add_jfchangeSub(db, new
                                    {
                                        jfsub = base.self.NewId,
                                        jf,
                                        vipuserid = item.GetValue("vipuser_id"),
                                        socknum = item.GetValue("ZJSock"),
                                        comment = item.GetString("comment").Length > 500 ? item.GetString("comment").Substring(0, 499) : item.GetString("comment"),
                                        operatedate = base.self.GetDate,
                                        operateman = "累计消费自动升降级"
                                    });
                                }
                            }
                            //审批积分调整单
                            da.edit_jfchange_status(db, new
                            {
                                state = 2,
                                auditing = 1,
                                auditingmanid = base.self.UserId,
                                auditingman = base.self.UserName,
                                auditingdate = base.self.GetDate,
                                auditingcomment = "自动审核",
                                status = 1,
                                suredate_empid = base.self.UserId,
                                suredate_name = base.self.UserName,
                                suredate_date = base.self.GetDate,
                                suredate_memo = "自动登账"
                            }, new
                            {
                                jf = jf
                            });

                            //积分调整单登账               
                            BLVipAccountDomain blVipAccount = new BLVipAccountDomain(base.self.Params);
                            // The status update comes first, marking the header audited and
                            // confirmed, then JFChangeSure posts it on the same db. Points and
                            // level changes commit or roll back together.
                            blVipAccount.JFChangeSure(db, jf);
                        }
                        //添加升降级记录
                        foreach (DbObject item in entities)
                        {
                            // Writes through dbLog, not db, where the batch transaction was begun.
                            // One history row per batch row, carrying the batch form number or the
                            // placeholder.
                            da.add_vip_UpOrDowngradeLog(dbLog, new
                            {
                                id = base.self.NewId,
                                vipuser_id = item.GetValue("vipuser_id"),
                                vipcard_id = item.GetValue("vipcard_id"),
                                vip_upsetid = item.GetValue("vip_upsetid"),
                                depotid = item.GetValue("depotid"),
                                code = item.GetValue("code"),
                                vipcode = item.GetValue("vipcode"),
                                d_type = item.GetValue("d_type"),
                                s_type = item.GetValue("s_type"),
                                viptype_id = item.GetValue("viptype_id"),
                                viptype_code = item.GetValue("viptype_code"),
                                viptype_name = item.GetValue("viptype_name"),
                                toviptype_id = item.GetValue("toviptype_id"),
                                toviptype_code = item.GetValue("toviptype_code"),
                                toviptype_name = item.GetValue("toviptype_name"),
                                RetailDays = item.GetValue("RetailDays"),
                                RetailSums = item.GetValue("RetailSums"),
                                RetailCentem = item.GetValue("RetailCentem"),
                                ShowOrder = item.GetValue("ShowOrder"),
                                lastbuydate = item.GetValue("lastbuydate"),
                                up_date = item.GetValue("up_date"),
                                SureBeginDate = item.GetValue("SureBeginDate"),
                                XFSums = item.GetValue("XFSums"),
                                VipNowSock = item.GetValue("VipNowSock"),
                                ZJSock = item.GetValue("ZJSock"),
                                jfcode = formcode,
                                ispos = 1,
                                optime = base.self.GetDate,
                                comment = "累计消费升降级",
                                create_date = base.Self.GetDate,
                            });
                        }
                        //满足升级添加券
                        foreach (DbObject item in entities)
                        {
                            // Only rows with d_type equal to 0 and a ticket_id above zero can get
                            // a coupon. A template that is missing, empty or has a blank id means
                            // no coupon for that member, and no error.
                            if (item.GetInt32("d_type") == 0)
                            {
                                if (item.GetInt64("ticket_id") > 0)
                                {
                                    DbObject ticketobjsub = da.getTicket(db, item.GetString("ticket_id"));
                                    if (ticketobjsub != null && ticketobjsub.Count > 0)
                                    {
                                        if (!string.IsNullOrWhiteSpace(ticketobjsub.GetString("id")))
                                        {
                                            // Type, use type, value and dates come from the
                                            // template. tick_shut is the template value followed
                                            // by a NewId, and vipuserid links the coupon to the
                                            // member.
                                            da.insertTicketSub(db, new
                                            {
                                                id = self.NewId,
                                                states = EnumTicketStates.正常可用,
                                                ticktype_id = ticketobjsub.GetString("id"),
                                                tick_shut = ticketobjsub.GetString("tick_shut") + self.NewId,
                                                ticket_id = self.NewId,
                                                ticktype__id = ticketobjsub.GetValue("ticktype_id"),
                                                usetype = ticketobjsub.GetValue("usetype"),
                                                ticket_value = ticketobjsub.GetValue("ticket_value"),
                                                begin_date = ticketobjsub.GetValue("s_begdate"),
                                                end_date = ticketobjsub.GetValue("s_enddate"),
                                                iscommit = 0,
                                                vipuserid = item.GetString("vipuser_id"),
                                                createdate = self.GetDate,
                                                comment = "累计消费升级达标自动创建",
                                            });
                                        }
                                    }
                                }
                            }
                        }
                        //批量处理结束
                        db.Commit();
                        //发送升降级消息
                        foreach (DbObject obj in entities)
                        {
                            //发送自定义事物消息                       
                            ProducterHelper.SendRabbitMQ(JsonHelper.JsonToModel<CloudParamEntity>(JsonHelper.ModelToJson(base.self.Params)), EnumProducterType.升降级事物, obj.GetString("vipuser_id"), null, "id");
                        }
                    }
                    // Set only once all batches have committed and sent messages. The messages
                    // follow each Commit, one per row keyed by vipuser_id with a CloudParamEntity
                    // rebuilt from the JSON of self.Params, so a batch that fails before commit
                    // sends none.
                    re.Success = true;
                    re.MessageInfo = "升降级完成,本次共处理会员个数为" + array.Count;
                }
                catch (Exception ex)
                {
                    // The first exception stops processing. Remaining batches and their messages
                    // are skipped.
                    db.Rollback();
                    // Both connections are still disposed by the using blocks after this failure
                    // result.
                    re.Success = false;
                    re.MessageInfo = "累计升级出错：" + ex.Message;
                }
            }
            // Common exit for success and failure. Only the no-data case returns before this.
            return re;
        }
        /// <summary>
        /// Checks the whole of str against the pattern picked by type: 1 digits only, 2 digits with
        /// an optional fraction, 3 an optional minus then a nonzero first digit, 4 an optional
        /// minus and an optional fraction. Other types give false. Only type 1 is used here, to
        /// test whether the batch ratio is a whole number.
        /// </summary>
        public static bool IsNumeric(string str, int type)
        {
            if (type == 1)
            {
                // "3" and "12" match; "2.5" and "-3" do not.
                return Regex.IsMatch(str, @"^[0-9]\d*$");
            }
            else if (type == 2)
            {
                return Regex.IsMatch(str, @"^\d+(.\d+)?$");
            }
            else if (type == 3)
            {
                return Regex.IsMatch(str, @"^-?[1-9]\d*$");
            }
            else if (type == 4)
            {
                return Regex.IsMatch(str, @"^(-?\d+)(\.\d+)?$");
            }
            else
            {
                return false;
            }
        }
    }
}
