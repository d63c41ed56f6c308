/*
 * Upgrades members whose single purchase qualifies them for a higher tier, working through the
 * candidates from DAVipRetailSingleUp.Sel_VipRetailList in pages. Each page runs in its own
 * base-database transaction and moves each member and card to toviptype_id. It also books one
 * auto-audited points adjustment bill when any member has non-zero ZJSock, and issues coupons
 * where a ticket_id is set. Upgrade log rows go to the log database. After a page commits, one
 * message per member is sent through ProducterHelper; page size comes from the queue's api_params,
 * defaulting to 100.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess.system;
using BRARINO.Queue.DataAccess;
using Cloud.Domain.BusinessLogic;

using Cloud.Public.BusinessLogic;
using Cloud.Public.BusinessLogic.RabbitMQ;

using Cloud.Public.BusinessLogic.enums;

namespace BRARINO.Queue.BusinessLogic
{
    /// <summary>
    /// 队列 - 会员单笔消费达标自动升级作业
    /// 配置队列参数：每次升级会员条数
    /// </summary>
    [ApiAttr("接口队列-会员单笔消费达标自动升级作业")]
    public class BLVipRetailSingleUp : BaseBusiness
    {
        [ApiAttr("business.vipuser.retail.single.up", "会员单笔消费达标自动升级作业")]
        public CloudDataEntity VipRetailSingleUp()
        {
            CloudDataEntity entity = new CloudDataEntity();
                    
            DAVipRetailSingleUp da= new DAVipRetailSingleUp();

            using (DbLog log = this.self.GetDbLog())
            using (DbBase db = this.self.GetDbBase())
            {
                // The candidate query receives both connections; a null or empty result ends the
                // call as a success without writing anything.
                DbArray dbaTable = da.Sel_VipRetailList(db, log);
                if (dbaTable == null || dbaTable.Count <= 0)
                {
                    entity.Success = true;
                    entity.MessageInfo = "暂无有效数据!";
                    return entity;
                }

                //默认100条
                int SelCounts = 100;
                int SelectPage = 0;
                // A queue row whose api_params is above zero overrides the default page size;
                // zero, a negative value or a missing row keeps 100.
                DbObject dos = da.Getqueue(db);

                if (dos != null && dos.GetInt32("api_params") > 0)
                {
                    SelCounts = dos.GetInt32("api_params");
                }

                // Page count: 40 rows at 100 per page give 0.4, so one page. When
                // BLVipUpOrDowngrade.IsNumeric accepts the ratio's text, the ratio itself is used.
                // In the last branch, 250 rows at 100 per page give 2.5, truncated to 2 plus 1, so
                // three pages, the last holding 50 rows.
                double pagings = dbaTable.Count * 1.00 / SelCounts;
                if (pagings < 1)
                {
                    SelectPage = 1;
                }
                else if (BLVipUpOrDowngrade.IsNumeric(pagings.ToString(), 1))
                {
                    //可以除尽
                    SelectPage = Convert.ToInt32(pagings);
                }
                else
                {
                    //不能除尽
                    SelectPage = Convert.ToInt32(Math.Truncate(pagings)) + 1;
                }

                try
                {
                    for (int pageIndex = 1; pageIndex <= SelectPage; pageIndex++)
                    {
                        // Skip and Take are deferred, so each loop below walks the same slice of
                        // dbaTable again; page 3 at 100 per page covers zero-based rows 200 to
                        // 299.
                        var currPageSource = dbaTable.Skip((pageIndex - 1) * SelCounts).Take(SelCounts);

                        // One transaction per page means an error rolls back only the current
                        // page, while pages already committed stay upgraded.
                        db.BeginTransaction();

                        foreach (var item in currPageSource)
                        {
                            // The member and card updates run for every row of the page, whether
                            // or not it earns points, and receive the current viptype_id along
                            // with the target toviptype_id.
                            da.edit_vip_user(db, new
                            {
                                toviptype_id = item.GetValue("toviptype_id"),
                                update_date = this.self.GetDate,
                                update_name = "单笔消费升级",
                                vipuser_id = item.GetValue("vipuser_id"),
                                viptype_id = item.GetValue("viptype_id")
                            });

                            da.edit_vip_cardvip(db, new
                            {
                                toviptype_id = item.GetValue("toviptype_id"),
                                up_date = this.self.GetDate,
                                up_name = "单笔消费升级",
                                comment = "单笔消费达标,自动升级",
                                vipcard_id = item.GetValue("vipcard_id"),
                                viptype_id = item.GetValue("viptype_id")
                            });
                        }

                        int isin = 0;
                        string mcode = "未积分";
                        //A、如果积分有1个会员>0,就去账变流水里生成1张单据，进行积分审核登账。 单据备注 ：“本次共升级会员个数为XX”,XX是达到的会员数
                        //B、积分包含新明细，对会员生成积分变动流水及积分明细碎片
                        foreach (var item in currPageSource)
                        {
                            // One member with non-zero ZJSock is enough to create the adjustment
                            // bill; otherwise mcode stays "未积分" and is written into every log row
                            // of this page.
                            if (item.GetDecimal("ZJSock") != 0) { isin = 1; break; }
                        }

                        if (isin > 0)
                        {
                            string changeid = this.self.NewId; //账变编码

                            //获取积分调整账变单
                            DASystemFormBill dasfb = new DASystemFormBill();
                            // mcode receives the bill code issued for the points adjustment form
                            // type, tied to the new changeid.
                            mcode = dasfb.GetID(db, Cloud.Public.Entity.EnumFormType.rc_jlgzsj_bill, "0000", changeid);

                            // scomment counts every member of the page, including those with zero
                            // ZJSock, who get no detail line.
                            da.add_jfchange(db, new
                            {
                                id = changeid,
                                states = 0,
                                code = mcode,
                                typename = "升级赠送",
                                cr_date = this.self.GetDate,
                                comment = "会员单笔消费达标,自动升级赠送积分",
                                changedate = this.self.GetDate,
                                jftype_id = "单笔消费升级",
                                cz_type = 0,
                                by_hj = 0,
                                by_jfgz = 0,
                                scomment = "本次共升级会员个数为" + currPageSource.Count().ToString()
                            });

                            //积分调整流水微碎片
                            foreach (var lines in currPageSource)
                            {
                                if (lines.GetDecimal("ZJSock") != 0)
                                {
                                    // Each detail line adds RetailCentem points for one member and
                                    // is grouped under the bill through code = changeid; a comment
                                    // longer than 500 characters is cut to its first 499.
                                    da.add_jfchangeSub(db, new
                                    {
                                        id = this.self.NewId,
                                        code = changeid,
                                        vipuser_id = lines.GetValue("vipuser_id"),
                                        nums = lines.GetValue("RetailCentem"),
                                        comment = lines.GetString("comment").Length > 500 ? lines.GetString("comment").Substring(0, 499) : lines.GetString("comment"),
                                        cr_date = this.self.GetDate,
                                        jftype_id = "单笔消费升级"
                                    });
                                }
                            }

                            //修改积分调整单审核信息
                            da.edit_jfchange_status(db, new
                            {
                                states = 2,
                                sure = 1,
                                suser_id = this.self.UserId,
                                suser_name = this.self.UserName,
                                sure_date = this.self.GetDate,
                                scomment = "自动审核",
                                by_hj = 1,
                                user_id = this.self.UserId,
                                user_name = this.self.UserName,
                                cr_date = this.self.GetDate,
                                comment = "自动登账"
                            }, new
                            {
                                id = changeid
                            });

                            //启用会员积分积分调整登账（积分账户互斥处理）
                            BLVipAccountDomain bvad = new BLVipAccountDomain(this.self.Params);
                            // The bill is marked audited (states 2, sure 1) before
                            // BLVipAccountDomain.JFChangeSure posts it on the same db connection,
                            // so the posting falls inside the page's transaction.
                            bvad.JFChangeSure(db, changeid);
                        }

                        // Log rows are written through the log connection rather than db, so they
                        // sit outside the page's transaction; code = mcode ties each row to the
                        // adjustment bill.
                        foreach (var item in currPageSource)
                        {
                            //保存会员升级日志
                            var data = new
                            {
                                id = this.self.NewId,
                                retail_code = item.GetValue("retail_code"),
                                retail_date = item.GetValue("retail_date"),
                                depotid = item.GetValue("depotid"),
                                vipuser_id = item.GetValue("vipuser_id"),
                                vipcard_id = item.GetValue("vipcard_id"),
                                vipcode = item.GetValue("vipcode"),
                                lastbuydate = item.GetValue("lastbuydate"),
                                fcalcsums = item.GetValue("fcalcsums"),
                                vip_upsetid = item.GetValue("vip_upsetid"),
                                viptype_id = item.GetValue("viptype_id"),
                                viptype_code = item.GetValue("viptype_code"),
                                toviptype_id = item.GetValue("toviptype_id"),
                                toviptype_code = item.GetValue("toviptype_code"),
                                RetailSums = item.GetValue("RetailSums"),
                                RetailEndSums = item.GetValue("RetailEndSums"),
                                RetailCentem = item.GetValue("RetailCentem"),
                                ShowOrder = item.GetValue("ShowOrder"),
                                up_date = item.GetValue("up_date"),
                                up_type = 1,//0-创建时间，1-自动升级
                                cr_date = this.self.GetDate,
                                remark = "单笔消费升级自动创建",
                                code = mcode//积分调整会员积分账单
                            };

                            da.add_vip_retailsingleup(log, data);
                        }

                        //自动发放单笔消费升级电子券
                        foreach (var item in currPageSource)
                        {
                            // Only rows with a positive ticket_id get a coupon, and a template
                            // lookup that returns nothing, or a template without an id, skips the
                            // member. The coupon copies type, value and validity dates from the
                            // template and is issued as effective. Its ticket_code joins the
                            // template's tick_shut to a fresh id.
                            if (item.GetInt64("ticket_id") > 0)
                            {
                                DbObject tdo = da.getTicket(db, item.GetString("ticket_id"));

                                if (tdo == null || tdo.Count == 0) { continue; }

                                if (!string.IsNullOrWhiteSpace(tdo.GetString("id")))
                                {
                                    //获取电子劵代码
                                    da.insertTicketSub(db, new
                                    {
                                        id = this.self.NewId,
                                        states = Cloud.Public.BusinessLogic.enums.EnumTicketStates.effective,
                                        parent_id = tdo.GetString("id"),
                                        ticket_code = tdo.GetString("tick_shut") + this.self.NewId,
                                        tick_shut = this.self.NewId,
                                        ticktype_id = tdo.GetValue("ticktype_id"),
                                        usetype = tdo.GetValue("usetype"),
                                        ticket_value = tdo.GetValue("ticket_value"),
                                        s_begdate = tdo.GetValue("s_begdate"),
                                        s_enddate = tdo.GetValue("s_enddate"),
                                        sale_state = 0,
                                        vipuser_id = item.GetString("vipuser_id"),
                                        cr_date = this.self.GetDate,
                                        ptype = "单笔消费升级达标自动创建"
                                    });
                                }
                            }
                        }

                        db.Commit();

                        foreach (var item in currPageSource)
                        {
                            // Messages for this page are sent once its upgrades have committed.
                            ProducterHelper.SendRabbitMQ(self.Params.ToModel<CloudParamEntity>(), EnumProducterType.BS_VipRetailSingleUp, item.GetString("vipuser_id"), null);
                        }
                    }

                    entity.Success = true;
                    // The count covers every candidate row across all pages, not only the last
                    // page.
                    entity.MessageInfo = "升级完成,本次共升级会员个数为" + dbaTable.Count().ToString();

                    //返正API数据方便程序调用

                    return entity;
                }
                catch (Exception ex)
                {
                    // Rollback affects only the page in progress; the error is returned as Success
                    // = false with its message rather than rethrown.
                    db.Rollback();
                    entity.Success = false;
                    entity.MessageInfo = "单笔升级出错：" + ex.Message;
                    return entity;
                }
            }
        }
    }
}
