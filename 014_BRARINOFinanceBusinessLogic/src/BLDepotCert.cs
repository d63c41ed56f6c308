/**
* BLDepotCert.cs
* 收款凭证业务逻辑
* 
* 功能描述 : 收款凭证业务逻辑
* 
*/


using System;
using System.Text;
using Cloud.Public.DataAccess;
using System.Data;
using Cloud.Public;
using Cloud.Public.Entity;
using BRARINO.Finance.DataAccess;
using Cloud.Public.DataAccess.fields;
using Cloud.Public.DataAccess.system;

namespace BRARINO.Finance.BusinessLogic
{
    /// <summary>
    /// 收款凭证
    /// </summary>
    [ApiAttr("店铺凭证业务")]
    public class BLDepotCert : BaseBusiness
    {
        /// <summary>
        /// 获取界面查询字段
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.cert.depot.qfields.get", "获取店铺收款凭证查询界面字段列表")]
        public CloudDataEntity GetQueryFields()
        {
            DAFieldsCert dfc = new DAFieldsCert();

            CloudDataEntity vp = new CloudDataEntity();
            vp.Data = JsonHelper.ModelToJson(dfc.GetDepotCertFields());

            return vp;
        }

        /// <summary>
        /// 新增店铺收款凭证
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.cert.depot.item.add", "新增店铺收款凭证")]
        public CloudDataEntity Add()
        {
            CloudDataEntity vp = new CloudDataEntity();

            // Add stores a new store receipt voucher and returns its generated voucher number. The
            // client's "id" is kept as the row id and is also passed to GetID as SystemKey. The
            // number GetID returns goes into bill. The client's own "bill" value is stored as
            // orderid.
            using (DbBase db = self.GetDbBase())
            {
                DADepotCert dbi = new DADepotCert();
                DbObject vo = self.GetDbObject;

                string SystemKey = vo.GetString("id");//单据编号 添加的

                //单据编号 视图传过来的
                DASystemFormBill dfb = new DASystemFormBill();
                // Add, Addfk and Adddx all draw their voucher numbers with the same form type,
                // EnumFormType.DepotCert, so the three kinds of voucher get numbers from one form
                // type.
                string id = dfb.GetID(db, EnumFormType.DepotCert, self.UserId, SystemKey);

                // A new voucher starts with states, chk_sure and sure all at 0, which is the
                // starting point EditStates expects. userid is fixed at 0. The maker fields and
                // both dates come from the current session, not from the request. salestype is
                // taken from the client here, while Addfk and Adddx fix it.
                var srm = new
                {
                    id = vo.GetString("id"),//单据编号 视图传过来的
                    userid = 0,
                    bill = id,
                    orderid = vo.GetValue("bill"),
                    selltype = vo.GetValue("selltype"),
                    salestype = vo.GetValue("salestype"),
                    states = 0,
                    depot_id = vo.GetValue("depot_id"),
                    set_fktype = vo.GetValue("set_fktype"),
                    set_date = vo.GetValue("set_date"),
                    account_name = vo.GetValue("account_name"),
                    date = self.GetDate,
                    comment = vo.GetValue("comment"),
                    maker = self.UserId,
                    makername = self.UserName,
                    makedate = self.GetDate,
                    chk_sure = 0,
                    sure = 0
                };

                // The voucher id and store id are checked only after the number has been
                // requested, but before dbi.add is called.
                self.CheckStringParams("单据id", srm.id, true, 301);
                self.CheckObjectParams("店铺id", srm.depot_id, true, 301);

                // The property names of the anonymous object are exactly what DADepotCert.add
                // receives, so renaming one changes the data passed to the insert.
                dbi.add(db, srm);

                // The caller gets back the number produced by GetID, not the id it sent.
                vp.Data = id;
            }

            return vp;
        }

        /// <summary>
        /// 编辑店铺收款凭证
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.cert.depot.item.edit", "编辑店铺收款凭证")]
        public void Edit()
        {

            // Edit updates only descriptive fields. id, bill, states, chk_sure and sure are left
            // out of srm, so an edit cannot change a voucher's number or its audit and posting
            // state.
            using (DbBase db = self.GetDbBase())
            {
                DADepotCert dbi = new DADepotCert();
                DbObject vo = self.GetDbObject;

                // The maker, makername and makedate fields are overwritten with the editing user
                // and the current time. The original creator is not kept.
                var srm = new
                {
                    orderid = vo.GetValue("bill"),
                    selltype = vo.GetValue("selltype"),
                    salestype = vo.GetValue("salestype"),
                    depot_id = vo.GetValue("depot_id"),
                    set_fktype = vo.GetValue("set_fktype"),
                    set_date = vo.GetValue("set_date"),
                    account_name = vo.GetValue("account_name"),
                    comment = vo.GetValue("comment"),
                    maker = self.UserId,
                    makername = self.UserName,
                    makedate = self.GetDate
                };
                // srm has no id, so the id is read and checked straight from the request body. The
                // same value is then passed as the key to dbi.edit.
                self.CheckStringParams("单据id", vo.GetString("id"), true, 301);
                self.CheckObjectParams("店铺id", srm.depot_id, true, 301);
                // As in Add, the client's bill field is the order id; the voucher number stays.
                dbi.edit(db, srm, vo.GetString("id"));
            }

        }

        /// <summary>
        /// 删除店铺收款凭证
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.cert.depot.item.del", "删除店铺收款凭证")]
        public void Del()
        {
            using (DbBase db = self.GetDbBase())
            {
                // Del reads id through self.Get, as the paged queries do, rather than through the
                // DbObject body that Add and Edit use.
                string id = self.Get("id").Value;
                self.CheckStringParams("单据id", id, true, 301);
                DADepotCert dbi = new DADepotCert();
                dbi.del(db, id);
            }
        }

        /// <summary>
        /// 分页查询数据内容
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.cert.depot.page.get", "分页查询店铺收款凭证")]
        public CloudDataEntity Query()
        {
            CloudDataEntity cm = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {

                // Only PageIndex is set from the request before the call. Everything else that
                // dbi.query needs comes from the full self.Params collection.
                DbPageTable rn = new DbPageTable();
                rn.PageIndex = self.Get("pageindex").ToInt32();

                DADepotCert dbi = new DADepotCert();
                // The last argument is 0 here, 1 in Queryfk and 2 in Querydx. It is the only thing
                // that differs between the three paged endpoints. The same numbers are the
                // salestype values that Addfk and Adddx write.
                rn = dbi.query(db, rn, self.Params, 0);

                cm.Data = rn.ToJson();
                // RecordCount is copied next to the JSON page so the client can work out the
                // number of pages.
                cm.RecordCount = rn.RecordCount;
            }

            return cm;
        }

        /// <summary>
        /// 分页查询数据内容
        /// 店铺付款
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.cert.depotfk.page.get", "分页查询店铺付款凭证")]
        public CloudDataEntity Queryfk()
        {
            CloudDataEntity cm = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {

                DbPageTable rn = new DbPageTable();
                rn.PageIndex = self.Get("pageindex").ToInt32();

                DADepotCert dbi = new DADepotCert();
                // Mode 1 matches the salestype = 1 that Addfk writes.
                rn = dbi.query(db, rn, self.Params, 1);

                cm.Data = rn.ToJson();
                cm.RecordCount = rn.RecordCount;
            }

            return cm;
        }

        #region 店铺付款
        /// <summary>
        /// 获取界面查询字段
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.cert.depotfk.qfields.get", "获取店铺付款凭证查询界面字段列表")]
        public CloudDataEntity GetfkFields()
        {
            // The payment-voucher screen gets its fields from GetCertDepotSkqFields. The receipt
            // screen in GetQueryFields uses GetDepotCertFields instead.
            DAFieldsCert dfc = new DAFieldsCert();

            CloudDataEntity vp = new CloudDataEntity();
            vp.Data = JsonHelper.ModelToJson(dfc.GetCertDepotSkqFields());
            return vp;
        }

        /// <summary>
        /// 新店铺付款凭证
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.cert.depotfk.item.add", "新增店铺付款凭证")]
        public CloudDataEntity Addfk()
        {
            // Addfk builds the same record as Add. The only difference is that salestype is forced
            // to 1, whatever the client sends.
            CloudDataEntity vp = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DADepotCert dbi = new DADepotCert();
                DbObject vo = self.GetDbObject;

                string SystemKey = vo.GetString("id");//单据编号 添加的

                //单据编号 视图传过来的
                DASystemFormBill dfb = new DASystemFormBill();
                string id = dfb.GetID(db, EnumFormType.DepotCert, self.UserId, SystemKey);

                var srm = new
                {
                    id = vo.GetString("id"),//单据编号 视图传过来的
                    userid = 0,
                    bill = id,
                    orderid = vo.GetValue("bill"),
                    selltype = vo.GetValue("selltype"),//销售类型
                    salestype = 1,//收款=1，
                    depot_id = vo.GetValue("depot_id"),//店铺
                    set_fktype = vo.GetValue("set_fktype"),//付款方式
                    set_date = vo.GetValue("set_date"),//付款日期
                    account_name = vo.GetValue("account_name"),//银行名称
                    date = self.GetDate,//当前时间
                    comment = vo.GetValue("comment"),//备注
                    maker = self.UserId,//操作员
                    makername = self.UserName,//操作员姓名
                    makedate = self.GetDate,//制单日期
                    chk_sure = 0,//审核状态
                    sure = 0//登账状态
                };
                self.CheckStringParams("单据id", srm.id, true, 301);
                self.CheckObjectParams("店铺id", srm.depot_id, true, 301);

                dbi.add(db, srm);

                vp.Data = id;
            }
            return vp;
        }
        #endregion

        #region 代销收款凭证
        /// <summary>
        /// 新增代销收款凭证
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.cert.depotdx.item.add", "新增代销收款凭证")]
        public CloudDataEntity Adddx()
        {
            // Adddx builds the same record as Add and Addfk, but always writes salestype 2.
            // Querydx lists these rows with mode 2.
            CloudDataEntity vp = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DADepotCert dbi = new DADepotCert();
                DbObject vo = self.GetDbObject;

                string SystemKey = vo.GetString("id");//单据编号 添加的

                //单据编号 视图传过来的
                DASystemFormBill dfb = new DASystemFormBill();
                string id = dfb.GetID(db, EnumFormType.DepotCert, self.UserId, SystemKey);

                var srm = new
                {
                    id = vo.GetString("id"),//单据编号 视图传过来的
                    userid = 0,
                    bill = id,
                    orderid = vo.GetValue("bill"),
                    selltype = vo.GetValue("selltype"),//销售类型
                    salestype = 2,//代销
                    depot_id = vo.GetValue("depot_id"),//店铺
                    set_fktype = vo.GetValue("set_fktype"),//付款方式
                    set_date = vo.GetValue("set_date"),//付款日期
                    account_name = vo.GetValue("account_name"),//银行名称
                    date = self.GetDate,//当前时间
                    comment = vo.GetValue("comment"),//备注
                    maker = self.UserId,//操作员
                    makername = self.UserName,//操作员姓名
                    makedate = self.GetDate,//制单日期
                    chk_sure = 0,//审核状态
                    sure = 0//登账状态
                };

                // The order is the same as in Add: the voucher number is generated first, then
                // both ids are checked, then the row is inserted.
                self.CheckStringParams("单据id", srm.id, true, 301);
                self.CheckObjectParams("店铺id", srm.depot_id, true, 301);

                dbi.add(db, srm);

                vp.Data = id;
            }

            return vp;
        }

        /// <summary>
        /// 分页查询数据内容
        /// 代销收款凭证
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.cert.depotdx.page.get", "分页查询代销收款凭证")]
        public CloudDataEntity Querydx()
        {
            CloudDataEntity cm = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {

                DbPageTable rn = new DbPageTable();
                rn.PageIndex = self.Get("pageindex").ToInt32();

                DADepotCert dbi = new DADepotCert();
                rn = dbi.query(db, rn, self.Params, 2);

                cm.Data = rn.ToJson();
                cm.RecordCount = rn.RecordCount;
            }

            return cm;
        }
        #endregion

        /// <summary>
        /// 状态设置
        /// 0：开启
        /// 1：审核
        /// 2：登账
        /// 3：反审核
        /// 4：反登账
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.cert.depot.states.edit", "编辑店铺凭证状态")]
        public void EditStates()
        {
            // EditStates moves a voucher through its audit and posting flags. On a fresh voucher
            // (states 0, chk_sure 0, sure 0), asking for 2 fails because it is unaudited. Asking
            // for 1 gives 1/1/0, then 2 gives 2/1/1. Now 3 fails because the voucher is posted, 4
            // gives 1/1/0, and 3 then returns it to 0/0/0.
            using (DbBase db = self.GetDbBase())
            {
                DbObject vo = self.GetDbObject;
                string id = vo.GetString("id");
                DateTime date = vo.GetDateTime("date");
                string comment = vo.GetString("comment");
                // states is an int, so any value other than 0 to 4, and 0 itself, reaches a case
                // that writes nothing.
                int states = vo.GetInt32("states");
                self.CheckIntParams("状态", states, true, 301);
                self.CheckStringParams("id", id, true, 301);
                DADepotCert dbi = new DADepotCert();
                // The current flags are read once, before the switch. A null result means no
                // voucher has that id, and each of cases 1 to 4 rejects a null.
                var dbo = dbi.check_status(db, id);
                switch (states)
                {
                    case 0:
                        //开启

                        break;
                    // Audit needs a date and rejects a voucher that is already audited. The date
                    // is stored as chk_date and the comment as memo1. check_chksure runs before
                    // the null and flag checks.
                    case 1:
                        //审核
                        self.CheckDateTimeParams("日期", date, true, 301);
                        dbi.check_chksure(db, id);
                        if (dbo == null)
                        {
                            throw new ResultException("此单不存在，不允许审核！");
                        }
                        if (dbo.GetInt32("chk_sure") == 1)
                        {
                            throw new ResultException("此单据已审核，不允许再次审核！");
                        }
                        dbi.edit_status(db, new { chk_sure = 1, states = 1, chk_surer = self.UserId, chk_surername = self.UserName, chk_date = date, memo1 = comment, lastdate = self.GetDate, lastuser = self.UserName }, new { id = id });
                        break;
                    // Posting needs a date, chk_sure = 1 and sure = 0. The date goes to sure_date
                    // and the comment to memo2, and states becomes 2.
                    case 2:
                        //登账
                        self.CheckDateTimeParams("日期", date, true, 301);
                        if (dbo == null)
                        {
                            throw new ResultException("此单不存在，不允许审核！");
                        }
                        if (dbo.GetInt32("sure") == 1)
                        {
                            throw new ResultException("此单据已登账，不允许再次登账！");
                        }
                        if (dbo.GetInt32("chk_sure") == 0)
                        {
                            throw new ResultException("此单据没有审核，不允许登账！");
                        }
                        dbi.edit_status(db, new { states = 2, sure = 1, surer = self.UserId, surername = self.UserName, sure_date = date, memo2 = comment, lastdate = self.GetDate, lastuser = self.UserName }, new { id = id });
                        break;
                    // Unaudit is allowed only when the voucher is audited and not yet posted, so
                    // the steps must be undone in reverse order. It uses neither the date nor the
                    // comment. It stamps chk_date and sure_date with the current time and sets
                    // states back to 0.
                    case 3:
                        //反审核
                        if (dbo == null)
                        {
                            throw new ResultException("此单不存在，不允许审核！");
                        }
                        if (dbo.GetInt32("chk_sure") == 0)
                        {
                            throw new ResultException("此单据没有审核，不允许反审核！");
                        }
                        if (dbo.GetInt32("sure") == 1)
                        {
                            throw new ResultException("此单据已登帐，不允许反审核！");
                        }
                        dbi.edit_status(db, new { chk_sure = 0, states = 0, chk_surer = self.UserId, chk_surername = self.UserName, sure_date = self.GetDate, chk_date = self.GetDate, lastuser = self.UserName }, new { id = id });
                        break;
                    case 4:
                        //反登账
                        if (self.SystemParams.GetBoolean("P1010002"))
                        {
                            self.ShowRaiseMessage("【系统控制】财务凭证不允许反登帐，请冲帐处理！");
                        }
                        if (dbo == null)
                        {
                            throw new ResultException("此单不存在，不允许审核！");
                        }
                        if (dbo.GetInt32("sure") == 0)
                        {
                            throw new ResultException("此单据没有登账，不允许反登账！");
                        }
                        // A voucher that already has a settlement-party voucher made by
                        // DepotCertToMerchantCert cannot be unposted. Unposting also leaves
                        // chk_sure at 1 and sets states back to 1, the audited state.
                        bool flag = dbi.CheckMerchantCertExists(db, id);
                        if (flag)
                        {
                            throw new ResultException("此单据存在关联的结算方收款凭证，不允许反登账！");
                        }
                        dbi.edit_status(db, new { states = 1, sure = 0, surer = self.UserId, surername = self.UserName, sure_date = self.GetDate, chk_date = self.GetDate, lastuser = self.UserName }, new { id = id });
                        break;
                    default: break;
                }
            }
        }

        /// <summary>
        /// 穿透-获取店铺凭证明细
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.cert.depot.sub.get", "穿透-获取店铺凭证明细")]
        public CloudDataEntity GetDepotCertSub()
        {
            CloudDataEntity vp = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                // The id here is the voucher key. The detail rows from GetDepotCertSub are
                // serialized as they are, with no paging.
                string id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);
                DADepotCert dfb = new DADepotCert();

                vp.Data = JsonHelper.ModelToJson<object>(dfb.GetDepotCertSub(db, id));
            }
            return vp;
        }

        /// <summary>
        /// 生成结算方收款凭证
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.cert.dpttomch.sub.get", "生产结算方收款凭证")]
        public CloudDataEntity DepotCertToMerchantCert()
        {
            // DepotCertToMerchantCert makes one settlement-party voucher from a store voucher. If
            // ExistsMerchantCert reports one already exists, the request is refused. Otherwise the
            // header is written, then every detail line, then the totals (SummeryMerchant), then
            // the audited and posted flags, and last the store voucher is marked through
            // CalcMchCertext. vp is returned without Data being set.
            CloudDataEntity vp = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DADepotCert dfb = new DADepotCert();
                DASystemFormBill dbi = new DASystemFormBill();
                string id = self.Get("id").Value;//店铺收款凭证单据编号
                self.CheckStringParams("单据编号", id, true, 301);
                var db_c = dfb.ExistsMerchantCert(db, id);//结算方收款凭证
                if (db_c)
                {
                    throw new ResultException("已存在生成的结算方收款凭证，不能重新生成！");
                }
                else
                {
                    // The new header copies its fields from the store voucher record. orderid
                    // points back to that voucher's id, and merchant_id is read from the same
                    // record.
                    DbObject dbo = dfb.GetDptCert(db, id);//店铺收款凭证
                    // guid is used as the new voucher's id, as the SystemKey for its MerchantCert
                    // number, and as the orderid of each copied detail line, which ties the lines
                    // to the header.
                    string guid = self.NewId;
                    var srm = new
                    {
                        id = guid, //GUID格式
                        userid = 0,
                        bill = dbi.GetID(db, EnumFormType.MerchantCert, self.UserId, guid),
                        orderid = dbo.GetValue("id"),//订单id
                        selltype = dbo.GetValue("selltype"),//销售类型
                        salestype = dbo.GetValue("salestype"),
                        states = 0,//单据状态1临时 2审核 3登账
                        merchant_id = dbo.GetString("merchant_id"),//结算方
                        set_fktype = dbo.GetValue("set_fktype"),//结算方式
                        set_date = dbo.GetValue("set_date"),//制单日期
                        account_name = dbo.GetValue("account_name"),//银行帐号
                        date = self.GetDate,
                        comment = dbo.GetValue("comment"),//备注
                        maker = self.UserId,
                        makername = self.UserName,
                        makedate = self.GetDate,
                        chk_sure = 0,//审核状态
                        sure = 0//登帐状态
                    };
                    dfb.AddMerchantCert(db, srm);
                    DbArray dba = dfb.GetDptCertSub(db, id);//店铺收款凭证明细
                    // Each detail line gets its own new id. The account code and name, summary,
                    // debit (yfsums) and credit (yssums) amounts, boxid and comment are copied
                    // unchanged.
                    foreach (DbObject subdbo in dba)
                    {
                        var srms = new
                        {
                            id = self.NewId,
                            orderid = guid,//收款凭证ID
                            boxid = subdbo.GetValue("boxid"),//客户结账方案ID
                            st_km_code = subdbo.GetValue("st_km_code"),//科目编码
                            st_km_name = subdbo.GetValue("st_km_name"),//科目名称
                            st_zy = subdbo.GetValue("st_zy"),//摘要
                            yfsums = subdbo.GetValue("yfsums"),//借方
                            yssums = subdbo.GetValue("yssums"),//贷方
                            comment = subdbo.GetValue("comment"),//备注
                        };
                        dfb.AddMerchantCertSub(db, srms);
                    }
                    // The totals are computed only after all the lines have been inserted, so they
                    // cover every copied line.
                    dfb.SummeryMerchant(db, guid);
                    //修改结算方收款凭证状态
                    dfb.EditStates(db, new { states = 2, sure = 1, surername = self.UserName, sure_date = self.GetDate, chk_sure = 1, chk_surer = self.UserName, chk_date = self.GetDate }, new { id = guid });
                    //修改已结转
                    dfb.CalcMchCertext(db, id);
                }
            }
            // The new voucher is created already audited and posted (states 2, chk_sure 1, sure
            // 1). Because of this, case 4 of EditStates will then refuse to unpost the source
            // store voucher.
            return vp;
        }

    }
}
