/*
 * Raises or lowers member types according to cumulative spending, working in batches of candidate
 * rows from Sel_VipUserList. A positive api_params on the queue row replaces the default batch
 * size of 100. Within each batch's own da transaction, member and card types are updated, one
 * score-change form is built and posted for rows with a nonzero ZJSock, every member is logged
 * through dblg, and linked tickets go only to rows whose d_type is 0. After each commit, one
 * RabbitMQ message is sent per member. IsNumeric is the regex check that decides whether the batch
 * quotient is whole.
 */
using Cloud.Domain.BusinessLogic;
using Cloud.Public;
using Cloud.Public.BusinessLogic.enums;
using Cloud.Public.BusinessLogic.RabbitMQ;
using Cloud.Public.DataAccess;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using BRARINO.Queue.DataAccess;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BRARINO.Queue.BusinessLogic
{
    /// <summary>
    /// Business class registered through ApiAttr. Besides the job, it exposes the static IsNumeric,
    /// which the single-purchase upgrade job also calls.
    /// </summary>
    [ApiAttr("接口队列-会员累计消费自动升降级作业")]
    public class BLVipUpOrDowngrade : BaseBusiness
    {
        /// <summary>
        /// Takes no arguments and returns a CloudDataEntity: Success with a count after all batches
        /// commit or when the list is empty, or failure with the exception text if a batch throws.
        /// Sel_VipUserList and Getqueue run outside the try block, so their exceptions are not
        /// caught here.
        /// </summary>
        [ApiAttr("business.vipuser.retail.upordowngrade", "会员累计消费自动升降级作业")]
        public CloudDataEntity VipUpOrDowngrade()
        {
            CloudDataEntity result = new CloudDataEntity();
            DAVipUpOrDowngrade dac = new DAVipUpOrDowngrade();
            // The log handle wraps the database handle. Log rows are written through it rather
            // than through da, on which each batch transaction is begun.
            using (DbLog dblg = self.GetDbLog())
            {
                using (DbBase da = self.GetDbBase())
                {
                    // Each row names a member and card, the current and target type, d_type, the
                    // ZJSock score delta, an optional ticket_id, and the spending figures copied
                    // into the log.
                    DbArray ary = dac.Sel_VipUserList(da, dblg);
                    if (ary == null || ary.Count <= 0)
                    {
                        result.Success = true;
                        result.MessageInfo = "暂无有效数据!";
                        return result;
                    }
                    // Taskcount is rows per batch. ParallelTaskCount is how many batches the loop
                    // below runs in sequence.
                    int Taskcount = 100;
                    int ParallelTaskCount = 0; //并行作业数
                    // Only a positive api_params replaces the size. A missing row, zero or a
                    // negative value keeps 100.
                    DbObject qudata = dac.Getqueue(da);
                    if (qudata != null)
                    {
                        if (qudata.GetInt32("api_params") > 0)
                        {
                            Taskcount = qudata.GetInt32("api_params");
                        }
                    }
                    // The batch count is rows over size, rounded up. For example, 1000 rows at 300
                    // gives 3.33, not whole, so 3 + 1 = 4 batches. 600 rows gives 2.0, printed as
                    // "2", which passes type 1 of IsNumeric, so 2 batches. Under one batch's worth
                    // gives 1.
                    double avgrecords = ary.Count * 1.0 / Taskcount;
                    if (avgrecords < 1)
                    {
                        ParallelTaskCount = 1;
                    }
                    else if (IsNumeric(avgrecords.ToString(),1))
                    {
                        ParallelTaskCount = Convert.ToInt32(avgrecords);
                    }
                    else
                    {
                        ParallelTaskCount = Convert.ToInt32(Math.Truncate(avgrecords)) + 1;
                    }

                    try
                    {
                        // Batch k takes rows (k-1)*Taskcount up to k*Taskcount-1. With 1000 rows
                        // at 300, the fourth batch holds rows 900 to 999.
                        for (int k = 1; k <= ParallelTaskCount; k++)
                        {
                            IEnumerable<DbObject> Units = ary.Skip((k - 1) * Taskcount).Take(Taskcount);
                            // Every da write up to Commit belongs to this batch only. Each loop
                            // below re-walks the same Units slice.
                            da.BeginTransaction();
                            foreach (DbObject _d in Units)
                            {
                                string issuedesc = "累计消费升级";
                                string issuedesc1 = "累计消费达标,自动升级";
                                // A d_type above 0 marks a downgrade, which only changes the
                                // labels written to the member and card. Any other value, negative
                                // included, keeps the upgrade labels.
                                if (_d.GetInt32("d_type") > 0)
                                {
                                    issuedesc = "累计消费降级";
                                    issuedesc1 = "累计消费不达标,自动降级";
                                }
                                //会员资料修改;会员卡修改
                                dac.edit_vip_user(da, new { toviptype_id = _d.GetValue("toviptype_id"), update_date = self.GetDate, update_name = issuedesc, vipuser_id = _d.GetValue("vipuser_id"), viptype_id = _d.GetValue("viptype_id") });
                                dac.edit_vip_cardvip(da, new { toviptype_id = _d.GetValue("toviptype_id"), up_date = self.GetDate, up_name = issuedesc, comment = issuedesc1, vipcard_id = _d.GetValue("vipcard_id"), viptype_id = _d.GetValue("viptype_id") });
                            }
                            // One nonzero ZJSock anywhere in the batch is enough to set issock and
                            // create a form. If none is found, xality stays at its default text,
                            // and that text becomes the form code in every log row.
                            int issock = 0;
                            foreach (DbObject _d1 in Units)
                            {
                                if (_d1.GetDecimal("ZJSock") != 0)
                                {
                                    issock = 1;
                                    break;
                                }
                            }
                            string xality = "未积分";
                            if (issock > 0)
                            {
                                //生成积分调整单
                                string jfchangeid = self.NewId;
                                DASystemFormBill dsftmp = new DASystemFormBill();
                                // GetID yields the readable number of a VipScoreChange form bound
                                // to the new id. The log rows store this number, not the id.
                                xality = dsftmp.GetID(da, EnumFormType.VipScoreChange, "0000", jfchangeid);
                                //增加积分调整单
                                dac.add_jfchange(da, new { id = jfchangeid, depotid = 0, xality, comment = "升降级调整", createdate = self.GetDate, CNOTE = "会员累计消费检查,自动增减积分", editdate = self.GetDate, CWHO = "累计消费自动升降级", SEND_SCORES = 0, USE_SCORES = 0, FORMTYPE = 0, CMEMO = "本次共处理会员个数为" + Units.Count().ToString() });
                                //添加积分调整单子表
                                foreach (DbObject _d2 in Units)
                                {
                                    // Only rows with a nonzero ZJSock get a detail line, and that
                                    // value itself is the line amount. The header's count still
                                    // covers every row.
                                    if (_d2.GetDecimal("ZJSock") != 0)
                                    {
                                        // Comments over 500 characters keep their first 499; a
                                        // 500-character comment is kept as is.
                                        dac.add_jfchangeSub(da, new { chscid = self.NewId, jfchangeid = jfchangeid, vipuserid = _d2.GetValue("vipuser_id"), quent = _d2.GetValue("ZJSock"), comment = _d2.GetString("comment").Length > 500 ? _d2.GetString("comment").Substring(0, 499) : _d2.GetString("comment"), createdate = self.GetDate, disped = "累计消费自动升降级" });
                                    }
                                }
                                //积分审单
                                dac.edit_jfchange_status(da, new { STATUS = 2, CSTATUS = 1, USERID1 = self.UserId, USERNAME1 = self.UserName, CREATEDATE1 = self.GetDate, CNOTE1 = "自动审核", FLAG = 1, USERID2 = self.UserId, USERNAME2 = self.UserName, CREATEDATE2 = self.GetDate, CNOTE2 = "自动登账" }, new { id = jfchangeid });
                                //积分登账
                                BLVipAccountDomain bdom = new BLVipAccountDomain(self.Params);
                                // The form is stamped audited and posted first, then JFChangeSure
                                // applies it using the same da handle before the batch commits.
                                bdom.JFChangeSure(da, jfchangeid);
                            }
                            //生成会员升降级记录表
                            foreach (DbObject _d2 in Units)
                            {
                                // One log row per member in the batch, changed points or not. It
                                // carries the before and after types, spending figures, ZJSock and
                                // the form code, and is written through dblg.
                                dac.add_vip_UpOrDowngradeLog(dblg, new { Id = self.NewId, vipuser_id = _d2.GetValue("vipuser_id"), vipcard_id = _d2.GetValue("vipcard_id"), vip_UpDownId = _d2.GetValue("vip_upsetid"), DepotId = _d2.GetValue("depotid"), Code = _d2.GetValue("code"), vipCode = _d2.GetValue("vipcode"), D_Type = _d2.GetValue("d_type"), S_Type = _d2.GetValue("s_type"), viptype_id = _d2.GetValue("viptype_id"), viptype_code = _d2.GetValue("viptype_code"), viptype_name = _d2.GetValue("viptype_name"), toviptype_id = _d2.GetValue("toviptype_id"), toviptype_code = _d2.GetValue("toviptype_code"), toviptype_name = _d2.GetValue("toviptype_name"), RetailDays = _d2.GetValue("RetailDays"), RetailSums = _d2.GetValue("RetailSums"), RetailCentem = _d2.GetValue("RetailCentem"), ShowOrder = _d2.GetValue("ShowOrder"), lastbuydate = _d2.GetValue("lastbuydate"), up_date = _d2.GetValue("up_date"), SureBeginDate = _d2.GetValue("SureBeginDate"), XFSums = _d2.GetValue("XFSums"), VipNowSock = _d2.GetValue("VipNowSock"), ZJSock = _d2.GetValue("ZJSock"), JFChangeCode = xality, status = 1, createdate = self.GetDate, cnote = "累计消费升降级", editdate = base.Self.GetDate });
                            }
                            //是否有赠送券,有就创建
                            foreach (DbObject _d2 in Units)
                            {
                                // Tickets go only to rows with d_type exactly 0, so downgrades
                                // never get one.
                                if (_d2.GetInt32("d_type") == 0)
                                {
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
                                                    // A ticket is inserted only if getTicket found a
                                                    // non-empty row with a non-blank id. It is created
                                                    // Locked with isget 0, its number is tick_shut plus
                                                    // a fresh id, and its type, value and dates are
                                                    // copied from the template.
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
                                                        memo = "累计消费升级达标自动创建"
                                                    });
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            da.Commit();
                            // Notices for this batch are sent once it has committed.
                            foreach (DbObject _d in Units)
                            {
                                // Each message gets its own CloudParamEntity, rebuilt by a JSON
                                // round trip of the current params, and carries one member's
                                // vipuser_id.
                                ProducterHelper.SendRabbitMQ(JsonHelper.JsonToModel<CloudParamEntity>(JsonHelper.ModelToJson(this.self.Params)), EnumProducterType.VipApi, _d.GetString("vipuser_id"), null, "id");
                            }
                        }
                        // Reached only when every batch has committed. The count reported is every
                        // row fetched.
                        result.Success = true;
                        result.MessageInfo = "升降级完成,本次共处理会员个数为" + ary.Count;

                    }
                    catch (Exception err)
                    {
                        // Only the open batch is rolled back. Batches committed earlier remain,
                        // and the remaining batches are not attempted.
                        da.Rollback();
                        result.Success = false;
                        result.MessageInfo = "累计升级出错：" + err.Message;
                    }

                }
            }
            return result;
        }

        /// <summary>
        /// Matches the whole of str against one of four patterns picked by type, and any other type
        /// returns false. Type 1 accepts digits only, so "3" passes while "2.5", "-1" and "" fail.
        /// Type 3 needs an optional minus and no leading zero, so "0" fails. Type 4 accepts an
        /// optional minus, digits and an optional fraction after a dot.
        /// </summary>
        public static bool IsNumeric(string str, int type)
        {
            if (type == 1)
                return Regex.IsMatch(str, @"^[0-9]\d*$");
            else if (type == 2)
                return Regex.IsMatch(str, @"^\d+(.\d+)?$");
            else if (type == 3)
                return Regex.IsMatch(str, @"^-?[1-9]\d*$");
            else if (type == 4)
                return Regex.IsMatch(str, @"^(-?\d+)(\.\d+)?$");
            else
                return false;
        }

    }
}
