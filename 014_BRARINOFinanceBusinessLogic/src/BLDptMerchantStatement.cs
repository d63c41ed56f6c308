/*
 * Provides the shop-side settlement statement endpoints: summary, detail and drill-down queries,
 * locking and unlocking the statement up to a date, and month-end locking of certificates. Every
 * method opens its own DbBase and creates a new DADptMerchantStatement, aliased as Business.
 * Request parameters are passed straight through to it, so their filtering and checking happen in
 * that data layer. The lock and unlock methods run two date checks before any write, then make the
 * change and its log entry in one transaction.
 */
using System.Collections.Generic;
using Cloud.Public;
using Cloud.Public.DataAccess.system;
using Business = BRARINO.Finance.DataAccess.DADptMerchantStatement;

using Cloud.Public.Entity;

namespace BRARINO.Finance.BusinessLogic
{
    /// <summary>
    /// 店铺查询对帐单功能
    /// </summary>
    [ApiAttr("店铺查询对帐单功能")]
    public class BLDptMerchantStatement : BaseBusiness
    {
        /// <summary>
        /// 店铺查询客户对账单汇总数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.dpt.merchant.statement.main.get", "店铺查询结算方对账单汇总数据")]
        public CloudDataEntity GetDptMerchantStatementMain()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                Business business = new Business();
                result.Data = JsonHelper.ModelToJson(business.QueryMain(dbBase, self.Params));
            }
            return result;
        }
        /// <summary>
        /// 店铺查询客户对账单明细数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.dpt.merchant.statement.sub.get", "店铺查询结算方对账单明细数据")]
        public CloudDataEntity GetDptMerchantStatementSub()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                Business business = new Business();
                result.Data = JsonHelper.ModelToJson(business.QuerySub(dbBase, self.Params));
            }
            return result;
        }
        /// <summary>
        /// 店铺查询客户对账单穿透明细数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.dpt.merchant.statement.accout.get", "店铺查询结算方对账单穿透明细数据")]
        public CloudDataEntity GetDptMerchantStatementAccout()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                Business business = new Business();
                // The form type read first decides the shape of the response. Certificate data is
                // returned as a JSON list; any other type is returned as an object holding
                // arr_size and arr_data.
                DbObject dboEnum = business.QueryEnumMerchantAccoutFormType(dbBase, self.Params);
                int formtype = dboEnum.GetInt32("formtype");
                if (formtype == (int)EnumFormType.CERT)
                {
                    result.Data = JsonHelper.ModelToJson(business.QueryCertAccout(dbBase, self.Params));
                }
                else
                {
                    // Non-certificate drill-down goes through a temp table named by the session.
                    // Matching rows are inserted first, GetTempSize reads sizes from that table,
                    // and QueryBillAccout uses both the table and those sizes, so the three calls
                    // must run in this order on the same connection.
                    string tempTable = self.GetTempTable;
                    business.InsertTemp(dbBase, self.Params, tempTable);
                    DbArray dboTemp = business.GetTempSize(dbBase, tempTable);
                    DbArray dboBill = business.QueryBillAccout(dbBase, tempTable, dboTemp);

                    DbObject dboResult = new DbObject();
                    // Each part is serialized to JSON before it is added, and the wrapping object
                    // is then serialized again.
                    dboResult.Add("arr_size", JsonHelper.ModelToJson(dboTemp));
                    dboResult.Add("arr_data", JsonHelper.ModelToJson(dboBill));
                    result.Data = JsonHelper.ModelToJson(dboResult);
                }
                // Tag carries the form type so the caller can tell which of the two shapes Data
                // holds.
                result.Tag = formtype;
            }
            return result;
        }
        /// <summary>
        /// 店铺查询客户对账单锁账
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.dpt.merchant.statement.accout.lock", "店铺查询结算方对账单锁账")]
        public CloudDataEntity LockDptMerchantStatementAccout()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                Business business = new Business();

                // A lock date earlier than the last statement lock is refused, and so is one later
                // than the back-office shop lock date. Both checks run before the transaction
                // starts, so a refused request writes nothing.
                if (business.CheckLockDateInMerchantLast(dbBase, self.Params))
                {
                    throw new ResultException("选择锁帐日期，不能在上次锁帐日期之前！");
                }
                if (business.CheckLockDateInDepotLast(dbBase, self.Params))
                {
                    throw new ResultException("选择锁账日期，不能在后台店铺锁帐日期之后！");
                }

                // The lock update and its log row are committed together. The log stores the
                // requested zmlockdate, the LOCK flag, the server time and the user name.
                dbBase.BeginTransaction();
                business.LockDptMerchantStatementAccout(dbBase, self.Params, self.GetDate, self.UserName);
                business.AddLockLog(dbBase, new
                {
                    laccflag = (int)EnumLockFlag.LOCK,
                    user_id = self.Merchant_Id,
                    merchant_id = self.Merchant_Id,
                    lockdate = self.Get("zmlockdate").Value,
                    comment = "锁账",
                    cr_date = self.GetDate,
                    cr_name = self.UserName
                });
                dbBase.Commit();
            }
            return result;
        }
        /// <summary>
        /// 店铺查询客户对账单反锁账
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.dpt.merchant.statement.accout.reflock", "店铺查询结算方对账单反锁账")]
        public CloudDataEntity RefLockDptMerchantStatementAccout()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                Business business = new Business();

                // Unlocking reverses the merchant-side bound: the date may not be after the last
                // lock date. The depot check is the same one that locking uses.
                if (business.CheckRefLockDateInMerchantLast(dbBase, self.Params))
                {
                    throw new ResultException("选择反锁帐日期，不能在上次锁帐日期之后！");
                }
                if (business.CheckLockDateInDepotLast(dbBase, self.Params))
                {
                    throw new ResultException("选择反锁账日期，不能在后台店铺锁帐日期之后！");
                }

                dbBase.BeginTransaction();
                business.RefLockDptMerchantStatementAccout(dbBase, self.Params, self.GetDate, self.UserName);
                // This log entry differs from the one made by locking only in its UNLOCK flag and
                // its comment.
                business.AddLockLog(dbBase, new
                {
                    laccflag = (int)EnumLockFlag.UNLOCK,
                    user_id = self.Merchant_Id,
                    merchant_id = self.Merchant_Id,
                    lockdate = self.Get("zmlockdate").Value,
                    comment = "反锁账",
                    cr_date = self.GetDate,
                    cr_name = self.UserName
                });
                dbBase.Commit();
            }
            return result;
        }
        /// <summary>
        /// 店铺查询对帐单锁账、后台店铺锁帐日期
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.dpt.merchant.statement.accout.lockdate", "店铺查询结算方和店铺锁账日期")]
        public CloudDataEntity GetMerchantAndDepotLockDate()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                Business business = new Business();
                result.Data = JsonHelper.ModelToJson(business.GetMerchantAndDepotLockDate(dbBase, self.Params));
            }
            return result;
        }

        [ApiAttr("business.dpt.merchant.statement.accout.sub.batch", "批量导出明细获取明细")]
        public CloudDataEntity GetMerchantSubBatch()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                Business business = new Business();
                result.Data = "";
            }
            return result;
        }

        /// <summary>
        /// 获取结算方凭证锁账页面的数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.dpt.merchant.certlock.item.get", "查询结算方凭证锁账数据")]
        public CloudDataEntity GetMerchantCertLock()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                Business business = new Business();
                DbArray dba = business.GetMerchantCertLock(dbBase, self.Params);
                // Both date fields are replaced in place by formatted strings before
                // serialization. The lock date is written as yyyy-MM-dd, and the creation stamp as
                // yyyy-MM-dd HH:mm:ss.
                foreach (var dbo in dba as List<DbObject>)
                {
                    dbo.Set("cert_zmlockdate", dbo.GetDateTime("cert_zmlockdate").ToString("yyyy-MM-dd"));
                    dbo.Set("cert_zmlock_cr_date", dbo.GetDateTime("cert_zmlock_cr_date").ToString("yyyy-MM-dd HH:mm:ss"));
                }
                result.Data = JsonHelper.ModelToJson(dba);
            }
            return result;
        }

        /// <summary>
        /// 结算方月末锁账
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.dpt.merchant.certlock.add", "结算方凭证锁账")]
        public CloudDataEntity CertLockDptMerchantStatementAccout()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                Business business = new Business();

                // Certificate locking and the batch of log rows share one transaction. Unlike the
                // statement lock, no date checks are made before writing.
                dbBase.BeginTransaction();
                business.LockMerchantCert(dbBase, self.Params, self.GetDate, self.UserName);
                business.BatchAddLockLog(dbBase, self.Params, self.GetDate, self.UserName);
                dbBase.Commit();
            }
            return result;
        }
    }
}
