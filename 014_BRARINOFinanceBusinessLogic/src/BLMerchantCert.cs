/*
 * Exposes the API endpoints for two kinds of settlement-party receipt certificates. The first kind
 * is the main certificate, which DAMerchantCert creates, edits, deletes and pages, and which
 * DSCert moves through audit and posting. The second kind is the "other receipt" bill, whose
 * header sits in u_certmchext and whose lines sit in u_certsubext. Each endpoint reads its inputs
 * from self, opens its own DbBase in a using block, hands persistence to DAMerchantCert, and
 * returns a CloudDataEntity carrying JSON, a code or nothing. For u_certmchext, the error messages
 * tie states 0, 1 and 2 to draft, audited and posted, and getstates gates every edit, delete and
 * transition on that value. The helpers getstates, getsubscnt and the CheckMchSType methods open
 * their own DbBase rather than using the caller's db object.
 */
using System;
using System.Collections.Generic;
using Cloud.DataService.BusinessLogic;
using Cloud.Public;
using BRARINO.Finance.DataAccess;
using Cloud.Public.DataAccess;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess.system;
using Cloud.Public.DataAccess.fields;


namespace BRARINO.Finance.BusinessLogic
{
    /// <summary>
    /// 业务逻辑：结算方收款凭证
    /// </summary>
    [ApiAttr("财务管理-结算方凭证-业务处理")]
    public class BLMerchantCert : BaseBusiness
    {
        /// <summary>
        /// 查询界面字段列表
        /// </summary>
        [ApiAttr("business.cert.merchant.qfields.get","获取结算方收款凭证查询界面字段列表")]
        public CloudDataEntity GetQueryFields()
        {
            // No DbBase is opened here. The field list returned by GetCertMerchantqFields is
            // serialized to JSON and placed in Data.
            DAFieldsCert dafieldscert=new DAFieldsCert();
            CloudDataEntity cll = new CloudDataEntity();
            cll.Data= JsonHelper.ModelToJson<List<CloudFieldEntity>>(dafieldscert.GetCertMerchantqFields());
            return cll;
        }

        /// <summary>
        /// 新增结算方收款凭证
        /// </summary>
        [ApiAttr("business.cert.merchant.item.add", "新增结算方收款凭证")]
        public CloudDataEntity Add()
        {
            var cl = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                var objHead = self.GetDbObject;

                DASystemFormBill sysbll = new DASystemFormBill();
                // GetID receives the form type mc_cert, the current user and the client-supplied
                // id. The string it returns is stored as the certificate code and is also what the
                // endpoint returns in cl.Data, so the caller gets the code back, not the id.
                string new_id = sysbll.GetID(db, EnumFormType.mc_cert, self.UserId, objHead.GetString("id"));
                // s_type and state are both fixed at 0. Adddj writes state 1 instead, which is the
                // only difference in this header. The check_* fields are filled from the current
                // user and server date at creation time, while sure starts at 0 (unconfirmed).
                var param = new
                {
                    id = objHead.GetString("id"),                                    //单据id                    
                    s_type = 0,                                                          //一级结算方凭证
                    code = new_id,                                                    //单据编码
                    bill = objHead.GetValue("bill"),                                 //凭据类型
                    selltype = objHead.GetValue("selltype"),                          //券种

                    state = 0,                                                      //单据类型(供应商收款凭证)
                    merchant_id = objHead.GetString("merchant_id"),                      //收款供应商
                    set_fktype = objHead.GetValue("set_fktype"),                      //结算方式
                    set_date=objHead.GetValue("set_date"),                             //兑付日期
                    account_name=objHead.GetValue("account_name"),                 //账号名称
     
                    date = self.GetDate,                                       //凭证日期
                    comment = objHead.GetValue("comment"),                //备注
                    check_id = self.UserId,                                    //审核人id
                    check_name = self.UserName,                              //审核人名称
                    check_date = self.GetDate,                                 //审核日期
                    pd_service = 0,                                    //兑付服务方式
                    sure = 0//审核确认状态
                    
                };

                // Under menu 3001034, a merchant_id equal to the caller's Parent_Id is refused.
                // The message says first-level certificates must be handled at headquarters.
                if(self.MenuId==3001034)
                {
                    if (param.merchant_id == self.Parent_Id)
                    {
                        throw new ResultException("一级结算方凭证请在总部操作！");
                    }
                }

                // Both id and merchant_id are required, and code 301 is reported when either is
                // missing. The same code is used by every parameter check in this class.
                self.CheckStringParams("单据id", param.id, true, 301);
                self.CheckObjectParams("结算方id", param.merchant_id, true, 301);
                DAMerchantCert mercert = new DAMerchantCert();
                // The insert runs without an explicit transaction, because it is a single add
                // call.
                mercert.add(db, param);
                cl.Data = new_id;
                

            }

            return cl;
        }
        /// <summary>
        /// 编辑凭证
        /// </summary>
        [ApiAttr("business.cert.merchant.item.edit", "编辑结算方收款凭证")]
        public void Edit()
        {
            using (DbBase db = self.GetDbBase())
            {

                var objHead = self.GetDbObject;

                DAMerchantCert mercert = new DAMerchantCert();
                // The stored row is loaded so that its merchant_id can be compared with the
                // incoming one further down.
                var item = mercert.getItem(db, objHead.GetString("id"));


                // Only these editable columns plus the modifier and modify date are sent to edit.
                // id, code, state and the check fields keep their stored values, and the id is
                // passed to edit as a separate argument.
                var param = new
                {
                    bill = objHead.GetValue("bill"),                                   //凭据类型
                    selltype = objHead.GetValue("selltype"),                          //券种
             
                    merchant_id = objHead.GetString("merchant_id"),                      //供应商id
                    set_fktype = objHead.GetValue("set_fktype"),                      //付款方式
                    set_date=objHead.GetValue("set_date"),                             //兑付日期
                    account_name=objHead.GetValue("account_name"),                 //账号名称
      
                    comment = objHead.GetValue("comment"),                //备注


                    modify_id = self.UserName,                               //修改人
                    modify_date = self.GetDate,                                 //修改时间
                    
                };
                // A transaction is opened so that the optional clearSubDepot and the header edit
                // commit together.
                db.BeginTransaction();
                // When the merchant changes, the clearSubDepot rows for this certificate id are
                // removed before the header is updated. If the merchant stays the same, those rows
                // are left in place.
                if (param.merchant_id != item.GetString("merchant_id"))
                {
                    mercert.clearSubDepot(db, objHead.GetString("id"));
                }

                // This is the same menu 3001034 / Parent_Id rule that Add applies.
                if (self.MenuId == 3001034)
                { 
                    if (param.merchant_id == self.Parent_Id)
                    {
                        throw new ResultException("一级结算方凭证请在总部操作！");
                    }
                }

                self.CheckStringParams("单据id", objHead.GetString("id"), true, 301);
                self.CheckObjectParams("结算方id", param.merchant_id, true, 301);

                mercert.edit(db, param, objHead.GetString("id"));
                // Commit is reached only when none of the preceding checks has thrown.
                db.Commit();
                
                
           

           }
        }
        /// <summary>
        /// 删除同
        /// </summary>
        [ApiAttr("business.cert.merchant.item.del", "删除结算方收款凭证")]
        public void Del()
        {
            using (DbBase db = self.GetDbBase())
            {
                // The certificate id comes straight from the request. The id-required check is the
                // only test made before del runs.
                string id = self.Get("id").Value;

                self.CheckStringParams("单据id", id, true, 301);
                DAMerchantCert mercert = new DAMerchantCert();

                mercert.del(db, id);
            }
        }

        /// <summary>
        /// 查询供应商收款凭证
        /// </summary>
        [ApiAttr("business.cert.merchant.page.get", "分页查询结算方收款凭证")]
        public CloudDataEntity Query()
        {
            var cl = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DbPageTable page = new DbPageTable();
                // Only PageIndex is set, so PageSize keeps whatever DbPageTable starts with. The
                // final argument to query is 0 here and 1 in Querydj; Add and Adddj write those
                // same two values as the state.
                page.PageIndex = self.Get("pageindex").ToInt32();

                DAMerchantCert mer = new DAMerchantCert();
               
                page = mer.query(db, page,self.Params, 0);

                cl.Data = page.ToJson();
                cl.RecordCount = page.RecordCount;
            }
            return cl;
        }

        /// <summary>
        /// 查询供应商订金收款凭证
        /// </summary>
        [ApiAttr("business.cert.merchantdj.page.get", "分页查询结算方订金收款凭证")]
        public CloudDataEntity Querydj()
        {
            var cl = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DbPageTable page = new DbPageTable();
                // This follows the same paging flow as Query, with the final query argument set to
                // 1.
                page.PageIndex = self.Get("pageindex").ToInt32();

                DAMerchantCert mer = new DAMerchantCert();
               
                page = mer.query(db, page,self.Params, 1);

                cl.Data = page.ToJson();
                cl.RecordCount = page.RecordCount;
            }
            return cl;
        }
        /// <summary>
        /// 新增结算方订金收款凭证
        /// </summary>
        [ApiAttr("business.cert.merchantdj.item.add", "新增结算方订金收款凭证")]
        public CloudDataEntity Adddj()
        {
            var cl = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                var objHead = self.GetDbObject;

                DASystemFormBill sysbll = new DASystemFormBill();
                string new_id = sysbll.GetID(db, EnumFormType.mc_cert, self.UserId, objHead.GetString("id"));
                // This header matches Add except for two things: state is 1, and merchant_id is
                // read with GetValue rather than GetString. This endpoint also applies no menu or
                // Parent_Id rule.
                var param = new
                {
                    id = objHead.GetString("id"),                                    //单据id                    
                    s_type = 0,                                                          //一级结算方凭证
                    code = new_id,                                                //单据编码
                    bill = objHead.GetValue("bill"),                                 //凭据类型
                    selltype = objHead.GetValue("selltype"),                          //券种

                    state = 1,                                                      //单据类型(供应商收订金凭证)
                    merchant_id = objHead.GetValue("merchant_id"),                      //收款供应商
                    set_fktype = objHead.GetValue("set_fktype"),                      //结算方式
                    set_date=objHead.GetValue("set_date"),                             //兑付日期
                    account_name=objHead.GetValue("account_name"),                 //账号名称
     
                    date = self.GetDate,                                       //凭证日期
                    comment =objHead.GetValue("comment"),                //备注
                    check_id = self.UserId,                                    //审核人id
                    check_name = self.UserName,                              //审核人名称
                    check_date = self.GetDate,                                 //审核日期
                    pd_service = 0,                                    //兑付服务方式
                    sure = 0//审核确认状态
                    
                };

                self.CheckStringParams("单据id", param.id, true, 301);
                self.CheckObjectParams("结算方id", param.merchant_id, true, 301);
                DAMerchantCert mercert = new DAMerchantCert();
                mercert.add(db, param);
                cl.Data = new_id;
                

            }

            return cl;
        }




        //订金凭证生成供应商凭证

        /// <summary>
        /// 订金收款凭证生成结算方收款凭证
        /// </summary>
        [ApiAttr("business.cert.djtomerchant.item.add", "订金收款凭证生成结算方收款凭证")]
        public CloudDataEntity DjCertToMerchantCert()
        {
            var cl = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {

                // This is the id of the deposit certificate that the new receipt certificate is
                // generated from.
                var mch_dj_cert_id = self.Get("id").Value;

                DAMerchantCert mercert = new DAMerchantCert();

                var dj_bill = mercert.getItem(db,mch_dj_cert_id);
                // The deposit certificate must have sure equal to 1. The message says it has to be
                // posted first.
                if(dj_bill.GetInt32("sure")!=1)
                {
                    self.ShowRaiseMessage("凭证没有登帐，不允许此操作！");
                }
                if(dj_bill.IsEmpty())
                {
                    self.ShowRaiseMessage("凭证不存在，不允许此操作！");
                }

                // The deposit's sure_date is reused as the posting date passed to ChkSureMch and
                // SureMch below. As a result, the generated certificate is posted on the same date
                // as its deposit.
                var money_date = dj_bill.GetDateTime("sure_date");


                DASystemFormBill sysbll = new DASystemFormBill();

                // One transaction covers the header insert, the copied lines, the total update and
                // both DSCert calls.
                db.BeginTransaction();

                //凭证表头
                var dj_cert_head=mercert.GetDjCertToMerchantCert(db, mch_dj_cert_id);

                // The new id comes from NewId, and the code is then obtained from GetID for that
                // id.
                string new_id = self.NewId;

                string new_code=sysbll.GetID(db, EnumFormType.mc_cert, self.UserId, new_id);
                // The header fields are copied from the deposit header. state 0 makes the result a
                // regular receipt certificate, mch_dj_cert_id keeps the link back to the deposit,
                // and comment is set to the deposit code followed by "订金凭证生成" (generated from the
                // deposit certificate).
                var param = new
                {
                    id = new_id,                                    //单据id                    
                    s_type = 0,                                                          //一级结算方凭证
                    mch_dj_cert_id = mch_dj_cert_id,                                  //订金凭证id
                    code = new_code,                                                //单据编码
                    bill = dj_cert_head.GetValue("bill"),                                 //凭据类型
                    selltype = dj_cert_head.GetValue("selltype"),                          //券种

                    state = 0,                                                      //单据类型(供应商收款凭证)
                    merchant_id = dj_cert_head.GetString("merchant_id"),                      //收款供应商
                    set_fktype = dj_cert_head.GetValue("set_fktype"),                      //结算方式
                    set_date=dj_cert_head.GetValue("set_date"),                             //兑付日期
                    account_name=dj_cert_head.GetValue("account_name"),                 //账号名称
     
                    date = self.GetDate,                                       //凭证日期
                    comment = dj_cert_head.GetString("code")+"订金凭证生成",                //备注
                    check_id = self.UserId,                                    //审核人id
                    check_name = self.UserName,                              //审核人名称
                    check_date = self.GetDate,                                 //审核日期
                    pd_service = 0,                                    //兑付服务方式
                    sure = 0//审核确认状态
                    
                };

                mercert.AddDjCertToMerchantCert(db, param);


                var dj_cert_subs=mercert.GetDjCertToMerchantCertSub(db,mch_dj_cert_id);
                //凭证明细
                foreach(var dj_cert_sub in dj_cert_subs)
                {
                    var paramsub = new
                    {
                        id=self.NewId,
                        pid = new_id,//凭证id
                        boxid=dj_cert_sub.GetValue("boxid"), //借贷方向
                        st_km_code=dj_cert_sub.GetValue("st_km_code"), //会计科目
                        st_km_name=dj_cert_sub.GetValue("st_km_name"), //辅助核算项目
                        st_zy=dj_cert_sub.GetValue("st_zy"),  //自定义项
                        yfsums=-1*dj_cert_sub.GetDecimal("yfsums"),//供方活动资金-调整金额
                        yssums=-1*dj_cert_sub.GetDecimal("yssums"),//券调整金额
                        comment=dj_cert_sub.GetValue("comment"),//备注
                        modify_id = self.UserName,
                        modify_date = self.GetDate
                    };
                    mercert.AddDjCertToMerchantCertSub(db, paramsub);
                }
                // The header totals are read back from the newly inserted lines through getSum and
                // written with updateMchCert. This step must come after the loop so that every
                // copied line is included in the sums.
                var sumpram=mercert.getSum(db,new_id);
                mercert.updateMchCert(db,new{yfsums=sumpram.GetValue("yfsums"),yssums=sumpram.GetValue("yssums")},new_id );
                //订金凭证生成便是审核登账
                DSCert mcert = new DSCert(self.Params);
                // ChkSureMch (audit) runs before SureMch (post), both on the same db and with
                // money_date. This matches the order of states 1 then 2 in EditStates.
                mcert.ChkSureMch(db,new_id,money_date,"订金凭证生成");
                mcert.SureMch(db, new_id, money_date, "订金凭证生成");

                db.Commit();

            }

            // Data is never set, so the caller receives an empty entity on success.
            return cl;
        }



        /// <summary>
        /// 审核登帐
        /// </summary>
        [ApiAttr("business.cert.merchant.states.edit", "编辑结算方凭证状态")]
        public void EditStates()
        {
            using (DbBase db = self.GetDbBase())
            {
                // id, date, comment and the target states value are all taken from the request
                // object. date and comment are used only by the audit and post branches.
                var obj = self.GetDbObject;                
                string id = obj.GetString("id");
                DateTime date = obj.GetDateTime("date");
                string comment = obj.GetString("comment");
                int states = obj.GetInt32("states");


                // states is required, and so is the certificate id.
                self.CheckIntParams("状态", states, true, 301);
                self.CheckStringParams("单据编号", id, true, 301);

                db.BeginTransaction();
                DSCert scert = new DSCert(self.Params);
                // The states value selects the action: 0 does nothing, 1 audits, 2 posts, 3
                // reverses the audit and 4 reverses the posting. Any other value matches no case,
                // so only the empty transaction is opened and committed.
                switch (states)
                {
                    case 0:
                        break;
                    case 1:
                        scert.ChkSureMch(db, id, date, comment);
                        break;
                    case 2:
                        scert.SureMch(db, id, date, comment);
                        break;
                    case 3:
                        scert.UnChksureMch(db, id);
                        break;
                    case 4:
                        // When system parameter P1010002 is true, reversing a posting is refused
                        // and the message asks for a reversing entry instead. When it is false,
                        // UnsureMch runs.
                        if (self.SystemParams.GetBoolean("P1010002"))//系统参数
                        {
                            self.ShowRaiseMessage("【系统控制】财务凭证不允许反登帐，请冲帐处理！");
                        }
                        scert.UnsureMch(db, id);
                        break;

                }
              

                // The single commit covers whichever DSCert call ran.
                db.Commit();
            }
        }


        /// <summary>
        /// 结算方凭证明细穿透后的明细分页查询
        /// </summary>
        [ApiAttr("business.cert.merchant.sub.get", "穿透-获取结算方凭证明细")]
        public CloudDataEntity GetMerchantCertSub()
        {
            var cl = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                string id=self.Get("id").Value;

                self.CheckStringParams("单据编号", id, true, 301);
                DAMerchantCert mcert = new DAMerchantCert();
                // The line data returned by GetMerchantCertSub is serialized as object.
                cl.Data = JsonHelper.ModelToJson<object>(mcert.GetMerchantCertSub(db, id));

            }
            return cl;
        }


        /// <summary>
        /// 查询供应商的进销存
        /// </summary>
        [ApiAttr("business.merchant.queryio", "结算-查询店铺每天进销存")]
        public CloudDataEntity GetDepotIO()
        {
            var cl = new CloudDataEntity();
            // depot_id and year_month are read from the request object. Only the year and month of
            // year_month are used, so any day inside a month produces that month's figures.
            string depotid = self.GetDbObject.GetString("depot_id");
            DateTime year_month = self.GetDbObject.GetDateTime("year_month");

            int year = year_month.Year;
            int month = year_month.Month;

            using (DbBase db = self.GetDbBase())
            {
                // The DbStock connection is opened inside the DbBase block. GetDepotIO receives
                // the stock connection together with db.Database, not the base connection itself.
                using (DbStock dbstock = self.GetDbStock())
                {
                    DAMerchantCert damccert = new DAMerchantCert();

                    cl.Data = JsonHelper.ModelToJson<DbArray>(damccert.GetDepotIO(dbstock, db.Database, depotid, year, month));
                }
            }

            return cl;
        }

        /// <summary>
        /// 查询店铺盈利报表
        /// </summary>
        [ApiAttr("business.merchant.profit.query", "结算-查询店铺盈利报表")]
        public CloudDataEntity GetDepotProfitData()
        {
            var cl = new CloudDataEntity();
            DateTime year_month = self.GetDbObject.GetDateTime("year_month");
            int year = year_month.Year;
            int month = year_month.Month;
            using (DbBase dbbase = self.GetDbBase())
            {
                using (DbPower dbpower = self.GetDbPower())
                {
                    using (DbStock dbstock = self.GetDbStock())
                    {
                        DAMerchantCert damccert = new DAMerchantCert();
                        // Three connections are opened, but only dbstock is passed as a
                        // connection. The power and base connections contribute only their
                        // Database values, and the result is scoped by the current UserId.
                        cl.Data = JsonHelper.ModelToJson<DbArray>(damccert.GetDepotProfitData(dbstock, dbpower.Database, dbbase.Database, year, month, self.UserId));
                    }
                }
            }
           return cl;
        }

        /// <summary>
        /// Reads the states column of one row from the named table, using its own DbBase. A null
        /// row throws "单据不存在" (bill does not exist), so every state check that goes through this
        /// helper also rejects unknown ids.
        /// </summary>
        private int getstates(string tablename,string id)
        {
            using (DbBase db = self.GetDbBase())
            {
                DAMerchantCert dampact = new DAMerchantCert();

                var obj = dampact.GetBillStates(db,tablename,id);
                if (obj == null)
                {
                    throw new Exception("单据不存在！");
                }
                return obj.GetInt32("states");
            }
        }

        /// <summary>
        /// Counts the detail lines that Getsubs returns for the bill id. Callers use a count of 0
        /// or less to refuse audit and posting.
        /// </summary>
        private int getsubscnt(string id)
        {
            using (DbBase db = self.GetDbBase())
            {
                DAMerchantCert dampact = new DAMerchantCert();

                var list = dampact.Getsubs(db, id);
                return list.Count;
            }
        }

        [ApiAttr("business.mchcert.extbill.pager", "结算方其他收款凭证分页查询")]
        public CloudDataEntity GetBillListPager()
        {

            CloudDataEntity cl = new CloudDataEntity();
            DbPageTable dpt = new DbPageTable();
            using (DbBase db = self.GetDbBase())
            {
                DAMerchantCert dampact = new DAMerchantCert();
                // This paged query sets both PageIndex and PageSize from the request, unlike Query
                // and Querydj.
                dpt.PageIndex = self.Get("pageindex").ToInt32();
                dpt.PageSize = self.Get("pagesize").ToInt32();
                dpt = dampact.GetBillsPager(db, dpt, self.Params);

            }

            // dpt.Data is serialized with ModelTofastJSON rather than ModelToJson, and RecordCount
            // is returned alongside it.
            cl.Data = JsonHelper.ModelTofastJSON<DbArray>(dpt.Data);
            cl.RecordCount = dpt.RecordCount;
            return cl;
        }


        [ApiAttr("business.mchcert.extbill.save", "保存")]
        public CloudDataEntity SaveBill()
        {

            CloudDataEntity cl = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {

                DAMerchantCert dampact = new DAMerchantCert();

                DASystemFormBill dasysform = new DASystemFormBill();


                // An empty or null id selects the create branch, and any other id selects the
                // update branch.
                var id = self.Get("id").Value;
                var code = self.Get("code").Value;
                var bill = self.Get("bill").Value;
                var merchant_id = self.Get("merchant_id").Value;
                var set_fktype = self.Get("set_fktype").Value;
                var account_name = self.Get("account_name").Value;
                var set_date = self.Get("set_date").Value;
                var comment = self.Get("comment").Value;
                var system_menu_id = self.Get("system_menu_id").Value;

                self.CheckStringParams("结算方", merchant_id, true, 301);

               
    
                if (!string.IsNullOrEmpty(id))
                {
                    // An existing bill can be updated only while states is 0 (draft). getstates
                    // throws for an id that does not exist.
                    if (getstates("u_certmchext", id) > 0)
                    {
                        throw new Exception("非草稿状态的单不允许编辑！");
                    }

                    // The merchant level must fit the calling menu before the update is applied,
                    // as checked by DoCheckMchStype.
                    CheckMchSTypeById(merchant_id, system_menu_id);

                    // The update leaves states, code, date and the creator fields unchanged. The
                    // code returned afterwards is whatever value the client sent.
                    dampact.UpdateBill(db, new
                    {
                        merchant_id = merchant_id,
                        bill = bill,
                        set_fktype = set_fktype,
                        account_name = account_name,
                        set_date = set_date,
                        comment = comment

                    }, id);




                }
                else
                {
                    // The same menu and merchant-level check runs for new bills.
                    CheckMchSTypeById(merchant_id, system_menu_id);

                    // A new bill gets a fresh id and a code from GetCode for u_certmchext. It
                    // starts with states, isflush and current_state all at 0, which makes it a
                    // draft.
                    id = self.NewId;
                    code = dasysform.GetCode(db, "u_certmchext", self.UserId);
                    dampact.SaveBill(db, new
                    {
                        id = id,
                        states = 0,
                        code = code,
                        bill = bill,
                        date = self.GetDate,
                        set_date = set_date,
                        merchant_id = merchant_id,
                        set_fktype = set_fktype,
                        account_name = account_name,
                        uid = self.UserId,
                        uname = self.UserName,
                        udate = self.GetDate,
                        isflush = 0,
                        current_state = 0,
                        comment = comment

                    });


                }


                // Both branches return the same id/code pair, wrapped as JSON.
                DbObject dbo = new DbObject();
                dbo.Set("id", id);
                dbo.Set("code", code);
                cl.Data = JsonHelper.ModelToJson<DbObject>(dbo);

            }



            return cl;
        }

        [ApiAttr("business.mchcert.extbill.del", "删除")]
        public CloudDataEntity DelBill()
        {

            CloudDataEntity cl = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {

                DAMerchantCert dampact = new DAMerchantCert();

                var id = self.Get("id").Value;
                // Only a draft bill can be deleted. The delete runs inside a transaction, so
                // everything DelBill removes is committed together.
                if (getstates("u_certmchext", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许操作！");
                }
                db.BeginTransaction();
                dampact.DelBill(db, id);
                db.Commit();

            }



            return cl;
        }

        [ApiAttr("business.mchcert.extbill.get", "获取单据")]
        public CloudDataEntity GetBill()
        {

            CloudDataEntity cl = new CloudDataEntity();
            var id = self.Get("id").Value;

            self.CheckStringParams("单据id", id, true, 301);

            using (DbBase db = self.GetDbBase())
            {

                DAMerchantCert dampact = new DAMerchantCert();

                DbObject dbo = new DbObject();
                // The header and lines are serialized separately. They are then stored as the JSON
                // strings "main" and "subs" inside an outer JSON object.
                DbObject head = dampact.GetBillInfo(db, id);
                DbArray subs = dampact.Getsubs(db, id);
                dbo.Set("main", JsonHelper.ModelToJson<DbObject>(head));
                dbo.Set("subs", JsonHelper.ModelToJson<DbArray>(subs));



                cl.Data = JsonHelper.ModelToJson<DbObject>(dbo);
            }



            return cl;
        }






        [ApiAttr("business.mchcert.extsub.del", "删除选定的记录")]
        public CloudDataEntity DelSubs()
        {

            CloudDataEntity cl = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {

                DAMerchantCert dampact = new DAMerchantCert();

                var id = self.Get("id").Value;
                self.CheckStringParams("明细id", id, true, 301);
                // The parent bill of the line sent here is checked with getstates, and the line id
                // is then passed to DelSub.
                string subpid = db.QueryItem("select pid from u_certsubext WHERE id=@id", new { id = id }).GetString("pid");
                // A line can be deleted only while its parent bill is a draft. getstates throws
                // when the parent row is missing.
                if (getstates("u_certmchext", subpid) > 0)
                {
                    throw new Exception("非草稿状态的单不允许操作！");
                }
                dampact.DelSub(db, id);

            }


            return cl;
        }


        [ApiAttr("business.mchcert.extbill.states.edit", "审核登账")]
        public CloudDataEntity StatesEdit()
        {

            CloudDataEntity cl = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {

                DAMerchantCert dampact = new DAMerchantCert();


                var id = self.Get("id").Value;
                var states = self.Get("states").ToInt32();
                var date = self.Get("date").ToDateTime();
                var comment = self.Get("comment").Value;
                var menuid = self.Get("system_menu_id").Value;


                // States 1 (audit) and 2 (post) require the bill to be in the preceding state, to
                // have at least one line and to pass the menu check. States 3 and 4 reverse those
                // two steps. Any other value matches no case, and an empty cl is returned.
                switch (states)
                {
                    case 1:
                        if (getstates("u_certmchext", id) > 0) throw new Exception("非草稿状态的单不允许审核！");
                        if (getsubscnt(id) <= 0) throw new Exception("没有录入明细，不允许操作！");
                        CheckMchSTypeByBill(id, menuid);

                        // The first object holds the columns to set and the second holds the match
                        // on id. check_date comes from the request date, not from the server
                        // clock.
                        dampact.Edit(db, new
                        {
                            states = 1,
                            current_state = 1,
                            isflush = 0,
                            check_name = self.UserName,
                            check_date = date
                        }, new
                        {
                            id=id
                        });
                        break;
                    case 2:
                        if (getstates("u_certmchext", id) != 1) throw new Exception("非审核状态的单不允许登账！");
                        if (getsubscnt(id) <= 0) throw new Exception("没有录入明细，不允许操作！");
                        CheckMchSTypeByBill(id, menuid);
                        // The merchant_id is read before the transaction begins. CalcMchCertext
                        // for that merchant runs after the state Edit inside the same transaction,
                        // so the state change and the recalculation commit together.
                        string mid = db.QueryItem("select merchant_id from u_certmchext WHERE id=@id", new { id = id }).GetString("merchant_id");
                        db.BeginTransaction();
                        dampact.Edit(db, new
                        {
                            states = 2,
                            current_state =1,
                            isflush =1,
                            check_name = self.UserName,
                            check_date = date
                        }, new
                        {
                            id = id
                        });
                        dampact.CalcMchCertext(db,mid);
                        db.Commit();
                        break;
                    case 3:
                        // Reversing the audit returns the bill to draft with all flags set to 0.
                        // check_name and check_date are overwritten with the current user and the
                        // server date.
                        if (getstates("u_certmchext", id) != 1) throw new Exception("非审核状态的单不允许反审核！");
                        dampact.Edit(db, new
                        {
                            states = 0,
                            current_state = 0,
                            isflush = 0,
                            check_name = self.UserName,
                            check_date = self.GetDate
                        }, new
                        {
                            id = id
                        });
                        break;
                    case 4:
                        if (getstates("u_certmchext", id) != 2) throw new Exception("非登账状态的单不允许反登账！");
                        // mid is declared in the states 2 section. Because C# switch sections
                        // share one scope, this section assigns it without redeclaring it.
                        mid = db.QueryItem("select merchant_id from u_certmchext WHERE id=@id", new { id = id }).GetString("merchant_id");
                        db.BeginTransaction();
                        // Reversing the posting returns the bill to audited with isflush set to 0
                        // and leaves the check fields unchanged. The merchant's figures are then
                        // recalculated in the same transaction.
                        dampact.Edit(db, new
                        {
                            states = 1,
                            current_state = 1,
                            isflush = 0
                        }, new
                        {
                            id = id
                        });
                        dampact.CalcMchCertext(db, mid);
                        db.Commit();

                        break;

                }
            }



            return cl;
        }

        [ApiAttr("business.mchcert.extsub.add", "添加明细")]
        public CloudDataEntity AddBillSub()
        {

            CloudDataEntity cl = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {

                DAMerchantCert dampact = new DAMerchantCert();

                // The parent bill id arrives as "id", and the line receives its own NewId on
                // insert.
                var pid = self.Get("id").Value;
                var boxid = self.Get("boxid").ToInt32();
                var st_km_code = self.Get("st_km_code").Value;
                var st_km_name = self.Get("st_km_name").Value;
                var st_zy = self.Get("st_zy").Value;
                var yfsums = self.Get("yfsums").Value;
                var yssums = self.Get("yssums").Value;
                var comment = self.Get("comment").Value;

                // Lines can be added only while the parent bill is a draft. getstates throws if
                // the parent does not exist.
                if (getstates("u_certmchext", pid) > 0)
                {
                    throw new Exception("非草稿状态的单不允许编辑！");
                }


                // The line is inserted directly with db.Insert, and yfsums and yssums are passed
                // as the raw request strings. No header total is recalculated at this point.
                db.Insert("u_certsubext", new
                {
                    id = self.NewId,
                    pid = pid,
                    boxid = boxid,
                    st_km_code = st_km_code,
                    st_km_name = st_km_name,
                    st_zy = st_zy,
                    yfsums = yfsums,
                    yssums = yssums,
                    comment = comment
                });


            }



            return cl;
        }

        [ApiAttr("business.mchcert.extsub.edit", "编辑明细")]
        public CloudDataEntity EditBillSub()
        {

            CloudDataEntity cl = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {

                DAMerchantCert dampact = new DAMerchantCert();
                var billid = self.Get("billid").Value;
                var subid = self.Get("id").Value;
                var boxid = self.Get("boxid").ToInt32();
                var st_km_code = self.Get("st_km_code").Value;
                var st_km_name = self.Get("st_km_name").Value;
                var st_zy = self.Get("st_zy").Value;
                var yfsums = self.Get("yfsums").Value;
                var yssums = self.Get("yssums").Value;
                var comment = self.Get("comment").Value;

                // The line's real parent is looked up, and both that parent and the billid
                // supplied by the client must be drafts. This stops a line from being edited
                // through a different bill id.
                string subpid = db.QueryItem("select pid from u_certsubext WHERE id=@id", new { id = subid }).GetString("pid");

                if (getstates("u_certmchext", billid) > 0 || getstates("u_certmchext", subpid) > 0)
                {
                    throw new Exception("非草稿状态的单不允许编辑！");
                }

                dampact.EditBillSub(db, new
                {
                    boxid = boxid,
                    st_km_code = st_km_code,
                    st_km_name = st_km_name,
                    st_zy = st_zy,
                    yfsums = yfsums,
                    yssums = yssums,
                    comment = comment

                }, subid);


            }



            return cl;
        }


        private void CheckMchSTypeById(string merchant_id, string menuid)
        {
            DAMerchantCert dauhexpense = new DAMerchantCert();

            using (DbBase db = self.GetDbBase())
            {
                // Reads the merchant's s_type from b_merchant and passes it to DoCheckMchStype
                // with the menu id.
                var result = db.QueryItem("select s_type from b_merchant where id=@merchant_id ", new { merchant_id = merchant_id });
                int str = result.GetInt32("s_type");
                if (result.IsEmpty())
                {
                    self.ShowRaiseMessage("结算方不存在！");
                }
                DoCheckMchStype(str, menuid);
            }
        }



        /// <summary>
        /// Under menu 3001084, s_type 0 is refused (the branch version allows only second-level
        /// parties). Under menu 1081035, s_type 1 is refused (headquarters allows only first-level
        /// parties). Any other menu id passes, and a null menuid makes Equals throw.
        /// </summary>
        private void DoCheckMchStype(int s_type, string menuid)
        {


            if (menuid.Equals("3001084"))
            {
                if (s_type == 0)
                {
                    self.ShowRaiseMessage("分支版本只允许选择二级结算方！");
                }
            }
            else if (menuid.Equals("1081035"))
            {
                if (s_type == 1)
                {
                    self.ShowRaiseMessage("总部版本只允许选择一级结算方！");
                }
            }


        }

        /// <summary>
        /// Unlike CheckMchSTypeById, this check takes s_type from the row returned by GetBillInfo
        /// rather than from b_merchant. It then applies the same menu rule.
        /// </summary>
        private void CheckMchSTypeByBill(string id, string menuid)
        {
            DAMerchantCert dauhexpense = new DAMerchantCert();

            using (DbBase db = self.GetDbBase())
            {
                var result = dauhexpense.GetBillInfo(db,id);
                int s_type = result.GetInt32("s_type");

                string merchant_id = result.GetString("merchant_id");
                string parentid = result.GetString("parentid");

                DoCheckMchStype(s_type, menuid);
            }
        }


        /// <summary>
        /// 其他收款凭证对账单汇总
        /// </summary>		
        [ApiAttr("business.mchcert.extstatement.query", "查询其他收款凭证对账单")]
        public CloudDataEntity QueryMchCertextStatement()
        {
            CloudDataEntity cl = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAMerchantCert dampact = new DAMerchantCert();

                // The full request Params is passed through to GetData, and the returned DbArray
                // is serialized to JSON.
                cl.Data = Cloud.Public.JsonHelper.ModelToJson<DbArray>(dampact.GetData(db, self.Params));

            }
            return cl;
        }



        /// <summary>
        /// 查询其他收款凭证对账单明细
        /// </summary>		
        [ApiAttr("business.mchcert.extstatementsub.query", "查询其他收款凭证对账单明细")]
        public CloudDataEntity QueryMchCertextStatementsub()
        {
            CloudDataEntity cl = new CloudDataEntity();
            // merchant_id, begdate and enddate are passed to GetDataSub as the raw request
            // strings.
            var merchant_id = self.Get("merchant_id").Value;
            var begdate = self.Get("begdate").Value;
            var enddate = self.Get("enddate").Value;
            using (DbBase db = self.GetDbBase())
            {
                DAMerchantCert dampact = new DAMerchantCert();

                cl.Data = Cloud.Public.JsonHelper.ModelToJson<DbArray>(dampact.GetDataSub(db, merchant_id, begdate, enddate));

            }
            return cl;
        }






    }
}
