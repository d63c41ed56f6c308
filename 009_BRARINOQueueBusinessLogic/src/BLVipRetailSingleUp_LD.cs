/*
 * Moves members whose single purchase met an upgrade threshold to a new member type, in batches.
 * Candidates come from Sel_VipRetailList, and a positive api_params on the queue row replaces the
 * default batch size of 100. Each batch has its own transaction on da. In it the member and card
 * types are rewritten, one score-change form is built and posted for rows with a nonzero ZJSock, a
 * history row is written per member through dblg, and any linked ticket is issued. After the
 * commit, one RabbitMQ message goes out per member.
 */
using BRARINO.Queue.DataAccess;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Cloud.Domain.BusinessLogic;
using Cloud.Public;
using Cloud.Public.BusinessLogic.enums;
using Cloud.Public.BusinessLogic.RabbitMQ;
using Cloud.Public.DataAccess;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;

namespace BRARINO.Queue.BusinessLogic
{
    /// <summary>
    /// Business class registered through ApiAttr with no fields of its own. The date, new ids, user
    /// and params all come from self.
    /// </summary>
    [ApiAttr("接口队列-会员单笔消费达标自动升级作业-ixrifen")]
    public class BLVipRetailSingleUp_LD : BaseBusiness
    {
        /// <summary>
        /// Takes no arguments and reports only through the returned entity. Success is true when
        /// every batch commits or when there is nothing to do, and false with the exception text
        /// when a batch throws. The candidate query and the queue lookup run before the try block,
        /// so their exceptions reach the caller instead.
        /// </summary>
        [ApiAttr("business.vipuser.retail.single.up_ld", "会员单笔消费达标自动升级作业-ixrifen")]
        public CloudDataEntity VipRetailSingleUp()
        {
            CloudDataEntity result = new CloudDataEntity();
            DAVipRetailSingleUp_LD dac = new DAVipRetailSingleUp_LD();
            // The log handle is opened first and disposed last. History rows go through it rather
            // than through da, the handle that carries each batch's transaction.
            using (DbLog dblg = self.GetDbLog())
            {
                using (DbBase da = self.GetDbBase())
                {
                    // Each row names a member, a card, the current and target type, the ZJSock
                    // score delta, an optional ticket_id, and the sale fields later copied into
                    // history.
                    DbArray ary = dac.Sel_VipRetailList(da, dblg);
                    if (ary == null || ary.Count <= 0)
                    {
                        result.Success = true;
                        result.MessageInfo = "暂无有效数据!";
                        return result;
                    }

                    // Taskcount is the batch size. ParallelTaskCount is the number of batches,
                    // which the loop below runs one after another.
                    int Taskcount = 100;
                    int ParallelTaskCount = 0; //并行作业数
                    // A missing queue row, or an api_params of zero or less, leaves the batch size
                    // at 100.
                    DbObject qudata = dac.Getqueue(da);
                    if (qudata != null)
                    {
                        if (qudata.GetInt32("api_params") > 0)
                        {
                            Taskcount = qudata.GetInt32("api_params");
                        }
                    }
                    // The batch count is rows divided by batch size, rounded up. For example, 250
                    // rows at 100 gives 2.5, which is not whole, so 2 + 1 = 3 batches. 300 rows
                    // gives 3.0, printed as "3", which passes the digits-only check, so 3 batches.
                    // 40 rows gives 0.4, so 1 batch.
                    double avgrecords = ary.Count * 1.0 / Taskcount;
                    if (avgrecords < 1)
                    {
                        ParallelTaskCount = 1;
                    }
                    else if (BLVipUpOrDowngrade.IsNumeric(avgrecords.ToString(),1))
                    {
                        ParallelTaskCount = Convert.ToInt32(avgrecords);
                    }
                    else
                    {
                        ParallelTaskCount = Convert.ToInt32(Math.Truncate(avgrecords)) + 1;
                    }

                    try
                    {
                        // Batch k covers rows (k-1)*Taskcount through k*Taskcount-1. With 250 rows
                        // and a size of 100, the third batch holds rows 200 to 249.
                        for (int k = 1; k <= ParallelTaskCount; k++)
                        {
                            // Each loop below walks this same slice, so every step sees exactly
                            // this batch's members.
                            IEnumerable<DbObject> Units = ary.Skip((k - 1) * Taskcount).Take(Taskcount);
                            da.BeginTransaction();
                            foreach (DbObject _d in Units)
                            {
                                //会员资料修改;会员卡修改
                                dac.edit_vip_user(da, new { toviptype_id = _d.GetValue("toviptype_id"), update_date = self.GetDate, update_name = "单笔消费升级", vipuser_id = _d.GetValue("vipuser_id"), viptype_id = _d.GetValue("viptype_id") });
                                // The card gets the same target type as the member record above,
                                // and both updates also receive the current viptype_id.
                                dac.edit_vip_cardvip(da, new { toviptype_id = _d.GetValue("toviptype_id"), up_date = self.GetDate, up_name = "单笔消费升级", comment = "单笔消费达标,自动升级", vipcard_id = _d.GetValue("vipcard_id"), viptype_id = _d.GetValue("viptype_id") });
                            }
                            // issock turns to 1 at the first row with a nonzero ZJSock, and only
                            // then is a score-change form made. Without a form, xality keeps its
                            // default text, and every history row of the batch stores that text as
                            // its form code.
                            int issock = 0;
                            string xality = "未积分";
                            foreach (DbObject _d1 in Units)
                            {
                                if (_d1.GetDecimal("ZJSock") != 0)
                                {
                                    issock = 1;
                                    break;
                                }
                            }
                            if (issock > 0)
                            {
                                //生成积分调整单
                                string jfchangeid = self.NewId;
                                DASystemFormBill dsftmp = new DASystemFormBill();
                                // GetID returns the readable number of a VipScoreChange form tied
                                // to the id just generated. That number, not the id, is stamped on
                                // the history rows below.
                                xality = dsftmp.GetID(da, EnumFormType.VipScoreChange, "0000", jfchangeid);
                                //增加积分调整单
                                dac.add_jfchange(da, new { id = jfchangeid, depotid = 0, xality, comment = "升级赠送", createdate = self.GetDate, CNOTE = "会员单笔消费达标,自动升级赠送积分", editdate = self.GetDate, CWHO = "单笔消费升级", SEND_SCORES = 0, USE_SCORES = 0, FORMTYPE = 0, CMEMO = "本次共升级会员个数为" + Units.Count().ToString() });
                                //添加积分调整单子表
                                foreach (DbObject _d2 in Units)
                                {
                                    // Rows with a zero ZJSock get no detail line, although the
                                    // header count above includes them.
                                    if (_d2.GetDecimal("ZJSock") != 0)
                                    {
                                        // A comment longer than 500 characters is cut to its first
                                        // 499; one of exactly 500 characters is kept whole.
                                        dac.add_jfchangeSub(da, new { chscid = self.NewId, jfchangeid = jfchangeid, vipuserid = _d2.GetValue("vipuser_id"), quent = _d2.GetValue("RetailCentem"), comment = _d2.GetString("comment").Length > 500 ? _d2.GetString("comment").Substring(0, 499) : _d2.GetString("comment"), createdate = self.GetDate, disped = "单笔消费升级" });
                                    }
                                }
                                //积分审单
                                dac.edit_jfchange_status(da, new { STATUS = 2, CSTATUS = 1, USERID1 = self.UserId, USERNAME1 = self.UserName, CREATEDATE1 = self.GetDate, CNOTE1 = "自动审核", FLAG = 1, USERID2 = self.UserId, USERNAME2 = self.UserName, CREATEDATE2 = self.GetDate, CNOTE2 = "自动登账" }, new { id = jfchangeid });
                                //积分登账
                                BLVipAccountDomain bdom = new BLVipAccountDomain(self.Params);
                                // Once the header is marked audited and posted, JFChangeSure
                                // applies the form through the same da handle while the batch
                                // transaction is still open.
                                bdom.JFChangeSure(da, jfchangeid);
                            }
                            //生成会员单笔特消记录表
                            foreach (DbObject _d2 in Units)
                            {
                                // Every member in the batch gets a history row, whether or not
                                // points were given. These rows are written through dblg, not da.
                                dac.add_vip_retailsingleup(dblg, new
                                {
                                    retailsingleupid = self.NewId,
                                    retail_code = _d2.GetValue("retail_code"),
                                    retail_date = _d2.GetValue("retail_date"),
                                    depotid = _d2.GetValue("depotid"),
                                    vipuser_id = _d2.GetValue("vipuser_id"),
                                    vipcard_id = _d2.GetValue("vipcard_id"),
                                    vipcode = _d2.GetValue("vipcode"),
                                    lastbuydate = _d2.GetValue("lastbuydate"),
                                    fcalcsums = _d2.GetValue("fcalcsums"),
                                    vip_upsetid = _d2.GetValue("vip_upsetid"),
                                    viptype_id = _d2.GetValue("viptype_id"),
                                    viptype_code = _d2.GetValue("viptype_code"),
                                    toviptype_id = _d2.GetValue("toviptype_id"),
                                    toviptype_code = _d2.GetValue("toviptype_code"),
                                    RetailSums = _d2.GetValue("RetailSums"),
                                    RetailEndSums = _d2.GetValue("RetailEndSums"),
                                    RetailCentem = _d2.GetValue("RetailCentem"),
                                    ShowOrder = _d2.GetValue("ShowOrder"),
                                    up_date = _d2.GetValue("up_date"),
                                    status = 1,
                                    createdate = self.GetDate,
                                    cnote = "单笔消费升级自动创建",
                                    jfchangecode = xality
                                });
                            }
                            //是否有赠送券,有就创建
                            foreach (DbObject _d2 in Units)
                            {
                                // A ticket is issued only when ticket_id is positive and getTicket
                                // returns a non-empty row with a non-blank id. Otherwise the
                                // member is skipped without notice.
                                if (_d2.GetInt64("ticket_id") > 0)
                                {
                                    //升级赠送卡券
                                    DbObject ticketdata = dac.getTicket(da, _d2.GetString("ticket_id"));
                                    if (ticketdata != null)
                                    {
                                        if (ticketdata.Count != 0)
                                        {
                                            if (!string.IsNullOrWhiteSpace(ticketdata.GetString("id")))
                                            {
                                                // The ticket starts Locked with isget 0. Its number
                                                // is the template's tick_shut prefix followed by a
                                                // fresh id, and its type, use, value and validity
                                                // dates come from the template.
                                                dac.insertTicketSub(da, new
                                                {
                                                    id = self.NewId,
                                                    status = EnumTicketStates.Locked,
                                                    ticketid = ticketdata.GetString("id"),
                                                    ticketno = ticketdata.GetString("tick_shut") + self.NewId,
                                                    sendformid = self.NewId,
                                                    ticketgroupid = ticketdata.GetValue("ticktype_id"),
                                                    usetype = ticketdata.GetValue("usetype"),
                                                    totalsum = ticketdata.GetValue("ticket_value"),
                                                    effectivedate = ticketdata.GetValue("s_begdate"),
                                                    expiredate = ticketdata.GetValue("s_enddate"),
                                                    isget = 0,
                                                    vipcustomerid = _d2.GetString("vipuser_id"),
                                                    createdate = self.GetDate,
                                                    memo = "单笔消费升级达标自动创建"
                                                });
                                            }
                                        }
                                    }
                                }
                            }

                            da.Commit();
                            // Notices for this batch are sent once it has committed.
                            foreach (DbObject _d in Units)
                            {
                                // Params goes through a JSON round trip, so each message gets its
                                // own CloudParamEntity built from the current params, carrying one
                                // member's vipuser_id.
                                ProducterHelper.SendRabbitMQ(JsonHelper.JsonToModel<CloudParamEntity>(JsonHelper.ModelToJson(this.self.Params)), EnumProducterType.VipApi, _d.GetString("vipuser_id"), null, "id");
                            }
                        }
                        result.Success = true;
                        result.MessageInfo = "升级完成,本次共升级会员个数为" + ary.Count;

                    }
                    catch (Exception err)
                    {
                        // Rollback reaches only the batch that was open. Earlier batches stay
                        // committed, and later ones are never started.
                        da.Rollback();
                        result.Success = false;
                        result.MessageInfo = "单笔升级出错：" + err.Message;
                    }
                }
            }
            return result;
        }
    }
}
