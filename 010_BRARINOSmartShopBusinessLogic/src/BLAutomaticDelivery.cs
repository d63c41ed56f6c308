/*
 * Stores per-depot automatic receipt settings and confirms pending receipt and transfer documents
 * without user action. GetData and SettingAutoDelivery read and upsert the settings through
 * DAAutomaticDelivery. AutomaticDelivery works in three steps. It fetches four lists of pending
 * documents first, then confirms each document inside its own transaction. A failure rolls back
 * only that document and is logged through LogAdd, and the loop moves on to the next id. The user
 * name on self.Params is overwritten before the document services are built from it, so those
 * services carry that fixed label for the whole run.
 */
using System;
using System.Data;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using BRARINO.SmartShop.DataAccess;
using Cloud.DataService.BusinessLogic;

namespace BRARINO.SmartShop.BusinessLogic
{
    [ApiAttr("业务-商品智能-获取自动收货数据")]
    public class BLAutomaticDelivery : BaseBusiness
    {
        #region 获取自动收货数据
        /// <summary>
        /// 获取自动收货数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartshop.automaticdelivery.data.get", "获取自动收货数据")]
        public CloudDataEntity GetData()
        {
            var returnInfo = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                var dAutomaticDelivery = new DAAutomaticDelivery();
                DbObject outputParams = new DbObject();

                // The data layer builds the table from the request parameters, and the whole table
                // is serialized as JSON into Data with no further filtering here.
                System.Data.DataTable table = dAutomaticDelivery.GetData(dbBase, self.Params);
                returnInfo.Data = JsonHelper.ModelToJson(table);
            }
            return returnInfo;
        }
        #endregion

        #region 设置自动收货数据
        /// <summary>
        /// 设置自动收货数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartshop.automaticdelivery.data.setting", "设置自动收货数据")]
        public CloudDataEntity SettingAutoDelivery()
        {
            var returnInfo = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                var dAutomaticDelivery = new DAAutomaticDelivery();
                DbObject outputParams = new DbObject();

                // The posted body must hold a "data" array, and each element is one depot's
                // settings row.
                DbObject dbData = JsonHelper.JsonToDbObject(self.Data);
                DbArray dbArray = dbData.GetArray("data");
                foreach (DbObject dbdata in dbArray)
                {
                    // The number of rows already stored for this depot_id picks insert or update,
                    // so saving is an upsert keyed on depot_id. For example, a depot with no
                    // stored row gets nums 0 and is inserted, while one with a row gets updated.
                    int nums = dAutomaticDelivery.GetIsData(dbBase, dbdata.GetString("depot_id")).Count;
                    // The flags arrive as booleans and are rewritten in place as 1 or 0 before the
                    // row goes to the data layer.
                    dbdata.Set("fhsh", dbdata.GetBoolean("fhsh") ? 1 : 0);
                    dbdata.Set("dbsh", dbdata.GetBoolean("dbsh") ? 1 : 0);
                    // The stored column is kqdbsh, but its value is read from the posted key kqdb.
                    dbdata.Set("kqdbsh", dbdata.GetBoolean("kqdb") ? 1 : 0);
                    if (nums < 1)
                    {
                        dAutomaticDelivery.InsertData(dbBase, self.Params, dbdata);
                    }
                    else
                    {
                        dAutomaticDelivery.UpdateData(dbBase, self.Params, dbdata);
                    }
                }
            }
            return returnInfo;
        }
        #endregion

        #region 执行自动收货
        /// <summary>
        /// 执行自动收货
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartshop.automaticdelivery.data.autoDelivery", "执行自动收货")]
        public CloudDataEntity AutomaticDelivery()
        {
            var returnInfo = new CloudDataEntity();

            using (DbBase dbBase = self.GetDbBase())
            {
                var dAutomaticDelivery = new DAAutomaticDelivery();
                //当前时间，按配置表配置自动收货


                DbArray resultShOrderSelljh = dAutomaticDelivery.GetAutoDeliveryFHSH_selljh(dbBase, self.Params);
                // All four lists are read before any document is confirmed, so changes made by the
                // loops below do not change which ids get processed in this run.
                DbArray resultShOrder = dAutomaticDelivery.GetAutoDeliveryFHSH(dbBase, self.Params);
                DbArray resultDbOrder = dAutomaticDelivery.GetAutoDeliveryDBSH(dbBase, self.Params);
                DbArray resultKdSh = dAutomaticDelivery.GetAutoDeliveryKQDB(dbBase, self.Params);

                // This must run before the four services below are constructed, because each of
                // them is given self.Params.
                self.Params.UserName = "超时自动收货";
                DSSellJh dssellJh = new DSSellJh(self.Params);
                DSSell dsShOrder = new DSSell(self.Params); //收货
                DSMove dsDbOrder = new DSMove(self.Params); //调拨收货
                DSMsell dsKdOrder = new DSMsell(self.Params);//跨区调拨


                string bill_id = string.Empty;

                // For a merged receipt, the merged document and every bill listed for it (cz_id)
                // are confirmed in one transaction. If any bill fails, the merged document is
                // rolled back together with it.
                foreach (DbObject dbData in resultShOrderSelljh)
                {
                    string id = dbData.GetString("id");
                    // inTran is true only between BeginTransaction and Commit. An exception from
                    // getSellJhList, which runs before the transaction opens, therefore skips
                    // Rollback and is only logged.
                    bool inTran = false;
                    try
                    {
                        DbArray bilList=dAutomaticDelivery.getSellJhList(dbBase,id);
                        bill_id = string.Empty;
                        dbBase.BeginTransaction();
                        inTran = true;
                        dssellJh.GetSure(dbBase, id, DateTime.Now, "自动收货");
                        foreach (DbObject dbBill in bilList)
                        {
                            string bilId = dbBill.GetString("cz_id");
                            // Each linked bill is confirmed with the same trailing false argument
                            // used for plain store receipts below.
                            dsShOrder.GetSure(dbBase, bilId, DateTime.Now, "自动收货", false);
                        }
                        dbBase.Commit();
                        inTran = false;
                        LogAdd("正在自动收货，店铺合单收货 " + id + " ", 1, "成功！");

                    }
                    catch (Exception e)
                    {
                        if (inTran) dbBase.Rollback();
                        LogAdd("正在自动收货，店铺合单收货 " + id + " ", 0, e.ToString());
                    }
                }

                // Plain store receipts, one transaction per document id.
                foreach (DbObject dbData in resultShOrder)
                {
                    string id = dbData.GetString("id");
                    try
                    {
                        dbBase.BeginTransaction();
                        dsShOrder.GetSure(dbBase, id, DateTime.Now, "自动收货", false);
                        dbBase.Commit();
                        LogAdd("正在自动收货，店铺收货 " + id + " ", 1, "成功！");

                    }
                    catch (Exception e)
                    {
                        dbBase.Rollback();
                        LogAdd("正在自动收货，店铺收货 " + id + " ", 0, e.ToString());
                    }
                }

                // Same-region transfers are confirmed through DSMove.
                foreach (DbObject dbData in resultDbOrder)
                {
                    string id = dbData.GetString("id");
                    try
                    {
                        dbBase.BeginTransaction();
                        dsDbOrder.GetSure(dbBase, dbData.GetString("id"), DateTime.Now, "自动收货");
                        dbBase.Commit();
                        LogAdd("正在自动收货，同区调拨收货 " + id + " ", 1, "成功！");
                    }
                    catch (Exception e)
                    {
                        dbBase.Rollback();
                        LogAdd("正在自动收货，同区调拨收货 " + id + " ", 0, e.ToString());
                    }
                }

                // Cross-region transfers are confirmed through DSMsell.
                foreach (DbObject dbData in resultKdSh)
                {
                    string  id=dbData.GetString("id");
                    try
                    {
                        dbBase.BeginTransaction();
                        dsKdOrder.GetSure(dbBase, dbData.GetString("id"), DateTime.Now, "自动收货");
                        dbBase.Commit();
                        LogAdd("正在自动收货，跨区调拨收货 " + id + " ", 1, "成功！");
                    }
                    catch (Exception e)
                    {
                        dbBase.Rollback();
                        LogAdd("正在自动收货，跨区调拨收货 " + id + " ", 0, e.ToString());
                    }
                }
                


            }

            return returnInfo;
        }
        #endregion

        #region 记录日志
        /// <summary>
        /// Each call writes one row to log_api_invoke_system through a DbLog obtained separately
        /// from the business dbBase. invoke_success is 1 on success and 0 on failure, and on
        /// failure the message holds the full exception text. invoke_date and invoke_timespan are
        /// both set to the current time.
        /// </summary>
        private void LogAdd(string invoke_params, int invoke_success, string invoke_message)
        {
            using (DbLog dbLog = self.GetDbLog())
            {
                dbLog.Insert("log_api_invoke_system", new
                {
                    invoke_api = "自动收货日志记录",
                    invoke_date = DateTime.Now,
                    invoke_params = invoke_params,
                    invoke_success = invoke_success,
                    invoke_message = invoke_message,
                    invoke_timespan = DateTime.Now
                });
            }
        }
        #endregion
    }
}
