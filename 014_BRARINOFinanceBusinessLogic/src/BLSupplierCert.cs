/*
 * Manages supplier payment vouchers as API endpoints: the query field list, creating, editing,
 * deleting and paging vouchers, moving them through audit and posting, and a drill-through detail
 * read. Each method opens a DbBase connection in a using block and delegates to a new
 * DASupplierCert object, with DASystemFormBill generating voucher codes. States follow the same 0
 * → 1 (audited) → 2 (posted) flow, driven by the chk_sure and sure flags. Reverse posting
 * additionally consults the system parameter P1010002.
 */
using System;
using System.Text;
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.DataAccess.system;
using Cloud.Public.DataAccess.fields;
using Cloud.Public.Entity;
using System.Web;
using BRARINO.Finance.DataAccess;

namespace BRARINO.Finance.BusinessLogic
{
    #region 供应商付款
    /// <summary>
    /// 供应商付款凭证
    /// </summary>
    [ApiAttr("供应商付款凭证业务")]
    public class BLSupplierCert : BaseBusiness
    {
        /// <summary>
        /// 获取相应列
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.cert.supplier.qfields.get", "获取供应商付款凭证查询界面字段列表")]
        public CloudDataEntity GetQueryFields()
        {
            // The field list comes from DAFieldsCert.GetSupplierCertFields without opening a
            // database connection.
            DAFieldsCert com = new DAFieldsCert();
            CloudDataEntity entity = new CloudDataEntity();
            entity.Data = Cloud.Public.JsonHelper.ModelToJson(com.GetSupplierCertFields());
            return entity;
        }
        /// <summary>
        /// 新增供应商付款凭证
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.cert.supplier.item.add", "新增供应商付款凭证")]
        public CloudDataEntity Add()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                DASupplierCert dAFBC = new DASupplierCert();
                DbObject obj = self.GetDbObject;
                DASystemFormBill dASystemFormBill = new DASystemFormBill();
                string creator_id = self.UserId;
                // The generated code is kept in a local variable. It is stored as the voucher code
                // and also returned to the caller.
                string id = dASystemFormBill.GetID(dbBase, Cloud.Public.Entity.EnumFormType.财务供应商凭证, creator_id, obj.GetString("id"));
                // Every voucher starts at status 0, unaudited and unposted, with d_type fixed at 0
                // whatever the request contains. account_date and created take server time.
                var param = new
                {
                    id = obj.GetString("id"),
                    status = 0,
                    code = id,
                    bill = obj.GetValue("bill"),
                    selltype = obj.GetValue("selltype"),
                    d_type = 0,
                    supplier_id = obj.GetValue("supplier_id"),
                    set_fktype = obj.GetValue("set_fktype"),
                    set_date = obj.GetValue("set_date"),
                    account_name = obj.GetValue("account_name"),
                    account_date = self.GetDate,
                    comment = obj.GetValue("comment"),
                    creator_id = self.UserId,
                    creator_name = self.UserName,
                    created = self.GetDate,
                    chk_sure = 0,
                    sure = 0
                };
                self.CheckStringParams("单据id", param.id, true, 301);
                // supplier_id is an object from GetValue, so it is checked with CheckObjectParams,
                // and the voucher is rejected without one.
                self.CheckObjectParams("供应商id", param.supplier_id, true, 301);
                dAFBC.add(dbBase, param);
                entity.Data = id;
            }
            return entity;
        }
        /// <summary>
        /// 编辑供应商付款凭证
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.cert.supplier.item.edit", "编辑供应商付款凭证")]
        public void Edit()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                DASupplierCert dAFBC = new DASupplierCert();
                DbObject obj = self.GetDbObject;
                // Status flags, code, creator fields and account_date are left out, so Edit cannot
                // alter them. The voucher id is passed to edit separately.
                var param = new
                {
                    bill = obj.GetValue("bill"),
                    selltype = obj.GetValue("selltype"),
                    supplier_id = obj.GetValue("supplier_id"),
                    set_fktype = obj.GetValue("set_fktype"),
                    set_date = obj.GetValue("set_date"),
                    account_name = obj.GetValue("account_name"),
                    comment = obj.GetValue("comment"),
                    modifier_name = self.UserName,
                    modified = self.GetDate,
                };
                self.CheckStringParams("单据id", obj.GetString("id"), true, 301);
                // Edits are held to the same rules as creation, so a voucher cannot lose its
                // supplier.
                self.CheckObjectParams("供应商id", param.supplier_id, true, 301);

                dAFBC.edit(dbBase, param, obj.GetString("id"));
            }
        }
        /// <summary>
        /// 删除供应商付款凭证
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.cert.supplier.item.del", "删除供应商付款凭证")]
        public void Del()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                string ids = self.Get("id").Value;
                self.CheckStringParams("单据id", ids, true, 301);
                DASupplierCert dAFBC = new DASupplierCert();
                // Deletion runs without an explicit transaction here; the raw id string goes
                // straight to del.
                dAFBC.del(dbBase, ids);
            }
        }
        /// <summary>
        /// 分页查询供应商付款凭证
        /// </summary>
        [ApiAttr("business.cert.supplier.page.get", "分页查询供应商付款凭证")]
        public CloudDataEntity Query()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                DbPageTable dbPageTable = new DbPageTable();
                dbPageTable.PageIndex = self.Get("pageindex").ToInt32();
                DASupplierCert dAFBC = new DASupplierCert();
                // Paging reads the index from "pageindex" and passes the full request parameters
                // as filters.
                dbPageTable = dAFBC.query(dbBase, dbPageTable, self.Params);
                entity.Data = dbPageTable.ToJson();
                entity.RecordCount = dbPageTable.RecordCount;
            }
            return entity;
        }
        /// <summary>
        /// 供应商付款凭证状态编辑
        /// </summary>
        [ApiAttr("business.cert.supplier.states.edit", "编辑供应商凭证状态")]
        public void EditStates()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                DbObject obj = self.GetDbObject;
                string id = obj.GetString("id");
                DateTime date = obj.GetDateTime("date");
                // The date is validated before the state is known, so every transition requires
                // one. This includes reversals 3 and 4, which write server time instead.
                self.CheckDateTimeParams("日期", date, true, 301);
                string comment = obj.GetString("comment");
                int states = obj.GetInt32("states");
                self.CheckIntParams("状态", states, true, 301);
                self.CheckStringParams("id", id, true, 301);
                DASupplierCert dAFBC = new DASupplierCert();
                // The voucher's flags are read once before the switch. A null result means no
                // voucher with that id was found, and each case throws.
                var nbill = dAFBC.check_status(dbBase, id);
                string modifier_id = self.UserId;
                string modifier_name = self.UserName;
                DateTime modified = self.GetDate;
                var time_now = self.GetDate;
                switch (states)
                {
                    //审核
                    case 1:
                        {
                            self.CheckDateTimeParams("日期", date, true, 301);
                            // check_chksure runs before the null and duplicate-audit checks. The
                            // audit then sets status 1 and chk_sure 1 with the request date.
                            dAFBC.check_chksure(dbBase, id);
                            if (nbill == null)
                            {
                                throw new ResultException("此单不存在，不允许审核！");
                            }
                            if (nbill.GetInt32("chk_sure") == 1)
                            {
                                throw new ResultException("此单据已审核，不允许再次审核！");
                            }
                            dAFBC.edit_status(dbBase, new
                            {
                                status = 1,
                                chk_sure = 1,
                                chk_modifier_id = modifier_id,
                                chk_modifier_name = modifier_name,
                                chk_date = date,
                                comment = comment,
                                modified = modified,
                                modifier_name = modifier_name,
                            }, new
                            {
                                id
                            });

                        }
                        break;
                    //登账
                    case 2:
                        {
                            self.CheckDateTimeParams("日期", date, true, 301);
                            if (nbill == null)
                            {
                                throw new ResultException("此单不存在，不允许审核！");
                            }
                            if (nbill.GetInt32("sure") == 1)
                            {
                                throw new ResultException("此单据已登账，不允许再次登账！");
                            }
                            // Posting requires an audited voucher, and the update sets status 2
                            // and sure 1.
                            if (nbill.GetInt32("chk_sure") == 0)
                            {
                                throw new ResultException("此单据没有审核，不允许登账！");
                            }
                            dAFBC.edit_status(dbBase, new
                           {
                               status = 2,
                               sure = 1,
                               sure_modifier_id = modifier_id,
                               sure_modifier_name = modifier_name,
                               sure_date = date,
                               comment = comment,
                               modified = modified,
                               modifier_name = modifier_name,
                           }, new { id });
                        }
                        break;
                    //反审核
                    case 3:
                        {
                            if (nbill == null)
                            {
                                throw new ResultException("此单不存在，不允许审核！");
                            }
                            if (nbill.GetInt32("chk_sure") == 0)
                            {
                                throw new ResultException("此单据没有审核，不允许反审核！");
                            }
                            // An audit cannot be reversed on a posted voucher. In that case,
                            // reverse posting with states 4 must come first.
                            if (nbill.GetInt32("sure") == 1)
                            {
                                throw new ResultException("此单据已登帐，不允许反审核！");
                            }
                            dAFBC.edit_status(dbBase, new
                            {
                                status = 0,
                                chk_sure = 0,
                                chk_modifier_id = modifier_id,
                                chk_modifier_name = modifier_name,
                                chk_date = time_now,
                                modified = modified,
                                modifier_name = modifier_name,
                            }, new { id });
                        }
                        break;
                    //反登账
                    case 4:
                        {
                            // When system parameter P1010002 is true, ShowRaiseMessage is called
                            // with a message saying vouchers may not be reverse-posted and need an
                            // offsetting entry. Whether processing continues after it depends on
                            // ShowRaiseMessage.
                            if (self.SystemParams.GetBoolean("P1010002"))
                            {
                                self.ShowRaiseMessage("【系统控制】财务凭证不允许反登帐，请冲帐处理！");
                            }
                            if (nbill == null)
                            {
                                throw new ResultException("此单不存在，不允许审核！");
                            }
                            if (nbill.GetInt32("sure") == 0)
                            {
                                throw new ResultException("此单据没有登账，不允许反登账！");
                            }
                            // Reverse posting returns the voucher to status 1 and stamps sure_date
                            // with server time. chk_sure is untouched, so the voucher stays
                            // audited.
                            dAFBC.edit_status(dbBase, new
                            {
                                status = 1,
                                sure = 0,
                                sure_modifier_id = modifier_id,
                                sure_modifier_name = modifier_name,
                                sure_date = time_now,
                                modified = modified,
                                modifier_name = modifier_name,
                            }, new { id });
                        }
                        break;
                }
            }
        }
        /// <summary>
        /// Drill-through read: it returns the detail records behind one supplier voucher,
        /// identified by the "id" parameter, which must be non-empty.
        /// </summary>
        [ApiAttr("business.cert.supplier.sub.get", "穿透-获取供应商凭证明细")]
        public CloudDataEntity GetSupplierCertSub()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                string id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);             
                DASupplierCert dAFB = new DASupplierCert();
                // The DA result is serialized with ModelToJson, not ToJson as in the paged
                // endpoints, and RecordCount is left unset.
                entity.Data = Cloud.Public.JsonHelper.ModelToJson(dAFB.GetSupplierCertSub(dbBase, id));
            }
            return entity;
        }
    }
    #endregion
}
