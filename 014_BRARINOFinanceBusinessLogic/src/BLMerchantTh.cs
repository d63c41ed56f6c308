/*
 * Handles return-amount adjustment bills: query fields, paged bills, header create and edit,
 * detail rows, and audit and posting. Plain reads and writes go to DAMerchantTh, aliased as
 * Business. Deleting a whole bill and changing its status are delegated to DSMerchantTH, built
 * from the request parameters. Save, Del, ChkAndSure and SelMchAdd wrap their work in a
 * transaction on their own DbBase. The detail save, delete and clear and the batch adjustment call
 * the DAO without opening one here.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess.system;
using Cloud.DataService.BusinessLogic;

using BRARINO.Finance.DataAccess;

using Business = BRARINO.Finance.DataAccess.DAMerchantTh;

using System;

namespace BRARINO.Finance.BusinessLogic
{
    /// <summary>
    /// 退货金额调整业务
    /// </summary>
    [ApiAttr("财务管理-退货金额调整-业务")]
    public class BLMerchantTh : BaseBusiness
    {
        [ApiAttr("business.cert.merchantth.qfields.get", "查询界面字段列表")]
        public CloudDataEntity GetQueryFields()
        {
            // No database connection is opened here; the field list comes straight from the DAO.
            Business business = new Business();
            CloudDataEntity result = new CloudDataEntity();
            result.Data = JsonHelper.ModelToJson(business.getQueryFields());
            return result;
        }

        [ApiAttr("business.cert.merchantth.page.get", "分页查询单据")]
        public CloudDataEntity PageQuery()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                DbPageTable dt = new DbPageTable();
                // Only the page index is set here, so the page size is whatever DbPageTable or the
                // DAO applies.
                dt.PageIndex = self.Get("pageindex").ToInt32();

                Business business = new Business();
                dt = business.query(dbBase, dt, self.Params);

                result.Data = dt.ToJson();
                result.RecordCount = dt.RecordCount;
            }
            return result;
        }

        [ApiAttr("business.cert.merchantth.sub.get", "按单查询明细")]
        public CloudDataEntity QuerySub()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                // Details are looked up by the code parameter, which must not be empty.
                string code = self.Get("code").Value;
                self.CheckStringParams("单据id", code);

                Business business = new Business();
                result.Data = JsonHelper.ModelToJson(business.querysub(dbBase, code));
            }
            return result;
        }

        [ApiAttr("business.cert.merchantth.item.add", "新增单据")]
        public CloudDataEntity Add()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                DbObject dbo = self.GetDbObject;

                Business business = new Business();
                DASystemFormBill onf = new DASystemFormBill();
                // The bill id is supplied by the client, and the code comes from
                // DASystemFormBill.GetID for the TH_CERT form type using that id. A new bill
                // starts as a draft with sums 0 and set_date at the server time, and its code is
                // returned as Data.
                var item = new
                {
                    id = dbo.GetString("id"),
                    states = 0,
                    code = onf.GetID(dbBase, EnumFormType.TH_CERT, self.UserId, dbo.GetString("id")),
                    bill = dbo.GetValue("bill"),
                    cz_id = dbo.GetValue("cz_id"),
                    cz_code = dbo.GetValue("cz_code"),
                    selltype = dbo.GetValue("selltype"),
                    set_text = dbo.GetValue("set_text"),
                    sums = 0,
                    set_date = self.GetDate,
                    comment = dbo.GetValue("comment"),
                    cr_date = self.GetDate,
                    cr_id = self.UserId,
                    cr_name = self.UserName,
                    chk_sure = 0,
                    sure = 0
                };

                business.add(dbBase, item);
                result.Data = item.code;
            }
            return result;
        }

        [ApiAttr("business.cert.merchantth.item.save", "保存单据")]
        public void Save()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                dbBase.BeginTransaction();
                DbObject dbo = self.GetDbObject;
                // Only bill, selltype, set_text and comment are updated. The user name and the
                // server time form the update stamp.
                var item = new
                {
                    bill = dbo.GetValue("bill"),
                    selltype = dbo.GetValue("selltype"),
                    set_text = dbo.GetValue("set_text"),
                    comment = dbo.GetValue("comment"),
                    up_id = self.UserName,
                    up_date = self.GetDate

                };

                self.CheckStringParams("单据编号", dbo.GetString("id"));

                Business business = new Business();
                business.edit(dbBase, item, dbo.GetString("id"));
                dbBase.Commit();
            }
        }

        [ApiAttr("business.cert.merchantth.item.del", "删除单据")]
        public void Del()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                string id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id);
                // Removing the whole bill is left to DSMerchantTH, inside the transaction opened
                // here.
                DSMerchantTH dsMerchantTH = new DSMerchantTH(self.Params);
                dbBase.BeginTransaction();
                dsMerchantTH.Del(dbBase, id);
                dbBase.Commit();
            }
        }

        [ApiAttr("business.cert.merchantth.itemlist.edit", "批量调整")]
        public void SubListEdit()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                string id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id);

                Business business = new Business();
                business.sublistEdit(dbBase, self.Params, id);
            }
        }

        [ApiAttr("business.cert.merchantth.item.chksure", "审核登帐单据")]
        public void ChkAndSure()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                DbObject dbo = self.GetDbObject;
                // States 1 audits and 2 posts, both using the posted date and comment; 3 reverses
                // the audit using only the id. States 0, or any other value, does nothing, but the
                // transaction is still begun and committed.
                int rebillstatus = dbo.GetInt32("states");// 1：审核 2：登帐 3：反审核
                DateTime date = dbo.GetDateTime("date");
                string comment = dbo.GetString("comment");
                string id = dbo.GetString("id");
                self.CheckStringParams("单据编号", id);

                dbBase.BeginTransaction();
                DSMerchantTH ldsBack = new DSMerchantTH(self.Params);
                switch (rebillstatus)
                {
                    case 0:
                        break;
                    case 1:
                        //审核单据
                        ldsBack.Chksure(dbBase, id, date, comment);

                        break;
                    case 2:
                        //登账单据
                        ldsBack.Sure(dbBase, id, date, comment);

                        break;
                    case 3:
                        //未审核单据
                        ldsBack.UnChksure(dbBase, id);

                        break;
                }
                dbBase.Commit();
            }
        }

        [ApiAttr("business.cert.merchantth.selmch.add", "添加选择的客户")]
        public void SelMchAdd()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                // The bill is identified by the code parameter. It is passed to addsub as the id,
                // together with all request parameters.
                string id = self.Get("code").Value;
                self.CheckStringParams("单据编号", id);

                Business business = new Business();
                dbBase.BeginTransaction();
                business.addsub(dbBase, id, self.Params);
                dbBase.Commit();
            }
        }

        [ApiAttr("business.cert.merchantth.itemsub.save", "保存明细")]
        public void SaveSub()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                DbObject dbo = self.GetDbObject;
                // Here id names the detail row, not the bill. Only sums, backdate and comment are
                // updated.
                string id = dbo.GetString("id");

                var item = new
                {
                    sums = dbo.GetValue("sums"),
                    backdate = dbo.GetValue("backdate"),
                    comment = dbo.GetValue("comment"),
                    up_id = self.UserName,
                    up_date = self.GetDate

                };

                Business business = new Business();
                business.updateSub(dbBase, item, id);
            }
        }

        [ApiAttr("business.cert.merchantth.itemsub.del", "删除明细")]
        public void DelSub()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                string id = self.Get("id").Value;
                // An empty or blank id ends the call silently, where ClearSub and the other
                // methods raise a parameter error through CheckStringParams.
                if (string.IsNullOrWhiteSpace(id))
                {
                    //参数错误
                    return;
                }
                Business business = new Business();
                business.delsub(dbBase, id);
            }
        }

        [ApiAttr("business.cert.merchantth.itemsub.clear", "清空明细")]
        public void ClearSub()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                string id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id);

                Business business = new Business();
                business.clearSub(dbBase, id);
            }
        }
    }
}
