/*
 * Serves API endpoints for electronic waybills tied to one shipping document, identified by
 * sell_id: local lookup, label printing, cloud printing, reprinting, cancelling, tracking, and a
 * two-step batch run. Each endpoint reads request values through self. It loads the document, its
 * boxes and its logistics record through DAExpressPrint. It then builds a userparams object and
 * passes it to a BLExpress100 method. After printing, the returned task ids and waybill number are
 * stored in the reference tables and in u_logistics.exp_number. In the batch flow,
 * QueryElectronicWaybillInfo builds a checked temp table and returns its name.
 * EnterElectronicWaybillInfo takes that name back, runs each passing row through an internal print
 * or cancel API, and records the outcome in the same table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess;
using Cloud.Public.BusinessLogic;
using Cloud.Public.BusinessLogic.exp;
using Cloud.Public.BusinessLogic.tools;
using BRARINO.SmartShop.DataAccess;
namespace BRARINO.SmartShop.BusinessLogic
{

    /// <summary>
    /// 电子面单打印 相关
    /// </summary>
    [ApiAttr("电子面单打印 相关")]
    public class BLExpressPrint: BaseBusiness
    {

        #region 公共接口

        #region 电子面单打印
        /// <summary>
        /// 查询电子面单打印信息
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.exp.print.query", "电子面单本地查询")]
        public CloudDataEntity QueryPrintExp()
        {
            CloudDataEntity baseresult = new CloudDataEntity();

            DAExpressPrint dao = new DAExpressPrint();
            //前台获取参数
            string sell_id = self.Get("sell_id").Value; //发货单据ID
            string depot_id = self.Get("depot_id").Value; //仓库ID

            self.CheckStringParams("发货单id", sell_id, true, 301);

            using (DbBase DB = self.GetDbBase())
            {
                DbObject returnval = new DbObject();
                // Each part is serialized to JSON text before it is added to returnval, and
                // returnval is serialized again. The client therefore reads data, val and val_type
                // as JSON strings that it must parse a second time.
                returnval.Add("data", JsonHelper.ModelToJson(dao.QueryRefInfos(DB, sell_id)));//订单原始数据
                returnval.Add("val", JsonHelper.ModelToJson(dao.QueryExpsName(DB, sell_id))); //模板数据
                returnval.Add("val_type", JsonHelper.ModelToJson(dao.QueryExpsTypeName(DB, sell_id))); //模板数据
                baseresult.Data = JsonHelper.ModelToJson(returnval);
                // The carrier list for depot_id is returned in MessageInfo, separate from the
                // per-document Data.
                baseresult.MessageInfo = JsonHelper.ModelToJson(dao.QueryCexps(DB, depot_id)); // 所有可用的物流公司
            }

            return baseresult;
        }

        /// <summary>
        /// 打印电子面单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.exp.print.do", "电子面单打印")]
        public CloudDataEntity PrintExp()
        {
            CloudDataEntity baseresult = new CloudDataEntity();

            DAExpressPrint dao = new DAExpressPrint();
            //前台获取参数
            string sell_id = self.Get("sell_id").Value; //发货单据ID
            string inner_code = self.Get("inner_code").Value; //物流公司内码
            self.CheckStringParams("发货单id", sell_id, true, 301);
            self.CheckStringParams("快递公司", inner_code, true, 301);

            // BoxList is declared outside the first connection scope because the save phase uses
            // it again after the remote print call.
            DbObject userparams = new DbObject();
            DbArray BoxList = new DbArray();
            using (DbBase DB = self.GetDbBase())
            {
                DbObject sell_item = dao.GetItem(DB, sell_id);
                if (sell_item.IsEmpty())
                {
                    self.ShowRaiseMessage("当前发货单不存在，无法获取电子面单！");
                }
                string depot_id = sell_item.GetString("depot_id");

                // The box list sets how many labels are requested through count. It also sets how
                // many sub rows are written later, one per box, in list order.
                BoxList = dao.QueryTmBoxs(DB, sell_id);
                if (BoxList.Count == 0)
                {
                    self.ShowRaiseMessage("当前发货单没有装箱，无法获取电子面单！");
                }

                //收发货人信息
                userparams.Set("sell_id", sell_id);
                userparams.Set("code", sell_item.GetString("code"));
                userparams.Set("depot_id", depot_id);
                userparams.Set("kuaidicom", inner_code);
                userparams.Set("count", BoxList.Count);

                #region 如果为空，就用收发货地址去拿 物流公司信息尽量用收发货 而不用单据

                // The logistics record for this document and depot is the preferred source of
                // sender and receiver details; the depot records below are used only when it is
                // empty.
                DbObject wl_item = dao.GetLogisticsItem(DB, sell_id, depot_id);

                #endregion

                if (wl_item.IsEmpty()) 
                {
                    // The fallback takes the sender from the depot named by the document's
                    // setdepot_id and the receiver from the document's own depot_id.
                    DbObject set_item = dao.GetDepotItem(DB, sell_item.GetString("setdepot_id"));
                    DbObject get_item = dao.GetDepotItem(DB, depot_id);

                    //如果快递信息为空，取收发货地址基础资料，如果No取到，则不予处理
                    if (!(!String.IsNullOrWhiteSpace(set_item.GetString("st_lx_name")) &&
                    !String.IsNullOrWhiteSpace(set_item.GetString("st_phone")) &&
                    !String.IsNullOrWhiteSpace(set_item.GetString("st_add")) &&

                    !String.IsNullOrWhiteSpace(get_item.GetString("st_lx_name")) &&
                    !String.IsNullOrWhiteSpace(get_item.GetString("st_phone")) &&
                    !String.IsNullOrWhiteSpace(get_item.GetString("st_add"))))
                    {
                        self.ShowRaiseMessage("当前收发货地的物流信息不完整，无法获取电子面单！");
                    }

                    userparams.Set("recManName", get_item.GetString("st_lx_name"));
                    userparams.Set("recManMobile", get_item.GetString("st_phone"));
                    userparams.Set("recManPrintAddr", get_item.GetString("st_add")); //拼接字符串 省+市+区+地址
                    userparams.Set("sendManName", set_item.GetString("st_lx_name"));
                    userparams.Set("sendManMobile", set_item.GetString("st_phone"));
                    userparams.Set("sendManPrintAddr", set_item.GetString("st_add"));

                    // Both branches send the same fixed cargo text and a blank weight.
                    userparams.Set("cargo", "衣服");
                    userparams.Set("weight", "");
                }
                else
                {
                    userparams.Set("recManName", wl_item.GetString("get_name"));
                    userparams.Set("recManMobile", wl_item.GetString("get_phone"));
                    userparams.Set("recManPrintAddr", wl_item.GetString("get_address")); //拼接字符串 省+市+区+地址
                    userparams.Set("sendManName", wl_item.GetString("set_name"));
                    userparams.Set("sendManMobile", wl_item.GetString("set_phone"));
                    userparams.Set("sendManPrintAddr", wl_item.GetString("set_address"));

                    userparams.Set("cargo", "衣服");
                    //重量 单位kg
                    userparams.Set("weight", "");
                }
            }

            // The remote request is made after the first connection is disposed, so no connection
            // is held open while waiting for the reply.
            BLExpress100 express100 = new BLExpress100();
            DbObject resultVal = express100.PrintImg(self, userparams);

            if (resultVal != null)
            {
                string taskId = resultVal.GetString("taskId");
                string kuaidicom = resultVal.GetString("kuaidicom");
                string kuaidinum = resultVal.GetString("kuaidinum");
                string imgBase64 = resultVal.GetString("imgBase64"); //快递单Base64数组，与子任务Id顺序一致（图片使用md5压缩）

                string kdComOrderNum = null;
                // kdComOrderNum is read from the first element of the eOrder JSON array. Any parse
                // error or empty array is swallowed and leaves it null, and null is then stored as
                // kd_num.
                if (resultVal.ContainsKey("eOrder"))
                {
                    try
                    {
                        DbArray eOrderArray = JsonHelper.JsonToDbArray(resultVal.GetString("eOrder"));
                        kdComOrderNum = eOrderArray[0].GetString("kdComOrderNum");
                    }
                    catch { }
                }

                // The image list is parsed by stripping brackets, double quotes and literal
                // backslash-n sequences, then splitting on commas. For example, ["a","b"] becomes
                // a and b. Empty entries are kept, so [] yields one empty string, not zero.
                List<string> base64Strs = imgBase64 == null ? new List<string>() : imgBase64.Replace("[","").Replace("]","").Replace("\"","").Replace("\\n","").Split(',').ToList();
                string needChildTaskIdsStr = resultVal.GetString("needChildTaskIds"); //子引用的Ids
                // Child task ids are split with RemoveEmptyEntries, so [] yields zero ids. A
                // response with one main task and two children yields a count of 2.
                List<string> needChildTaskIds = needChildTaskIdsStr == null ? new List<string>() : needChildTaskIdsStr.Replace("[", "").Replace("]", "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                //保存单据
                string doccode = self.NewId;
                // The new reference id doubles as the code on every sub row, which links the sub
                // rows back to this record; child_sums stores the number of child task ids.
                var sub = new
                {
                    id = doccode,
                    flag = 0,
                    sell_id = sell_id,
                    task_id = taskId,
                    child_sums = needChildTaskIds.Count,
                    kuaidicom = kuaidicom,
                    kuaidinum = kuaidinum,
                    kd_num = kdComOrderNum,
                    cr_date = self.GetDate,
                    cr_name = self.UserName,
                    update_date = self.GetDate,
                    update_name = self.UserName,
                };
                using (DbBase DB = self.GetDbBase())
                {
                    //如果有子订单，比对子订单个数
                    if (BoxList.Count != base64Strs.Count || BoxList.Count != (needChildTaskIds.Count + 1))
                    {
                        self.ShowRaiseMessage(string.Format("当前箱数{0}与返回的面单数{1}不一致！", BoxList.Count, base64Strs.Count));
                    }

                    DbArray TmRefSubList = new DbArray();
                    for (int i = 0; i < BoxList.Count; i++)
                    {
                        DbObject Box = BoxList[i];
                        DbObject TmRefSubdoc = new DbObject();
                        TmRefSubdoc.Set("id", self.NewId);
                        TmRefSubdoc.Set("code", doccode);
                        TmRefSubdoc.Set("tmbox_id", Box.GetString("id"));
                        // Box 0 takes the main task id and box i takes child id i-1. With 3 boxes,
                        // that gives taskId, then needChildTaskIds[0], then needChildTaskIds[1].
                        TmRefSubdoc.Set("task_id", i == 0 ? sub.task_id : needChildTaskIds[i-1]);
                        TmRefSubdoc.Set("show_order", i);
                        TmRefSubdoc.Set("base64_str", base64Strs[i]);
                        TmRefSubList.Add(TmRefSubdoc);
                    }
                    BulkCopyHelper helper = new BulkCopyHelper();
                    // The sub rows are converted through JSON into a DataTable and bulk-copied
                    // into a temp table before the transaction starts; AddRefSub then receives
                    // only that table's name.
                    string temp_tmref_sublist = helper.GetTMPtableMax(JsonHelper.JsonToModel<DataTable>(JsonHelper.ModelToJson(TmRefSubList)), self);
                    // DelRef, AddRef, AddRefSub and the u_logistics update all run inside one
                    // transaction, with DelRef called before the inserts.
                    DB.BeginTransaction();
                    dao.DelRef(DB, sell_id);
                    dao.AddRef(DB, sub);
                    dao.AddRefSub(DB, temp_tmref_sublist);
                    // The waybill number is written to u_logistics where code equals sell_id.
                    // EnterElectronicWaybillInfo checks this exp_number to refuse a second label
                    // request.
                    DB.Update("u_logistics", new { exp_number = kuaidinum }, new { code = sell_id });
                    DB.Commit();

                    // The saved references are re-read after Commit, in the same shape as the data
                    // part that QueryPrintExp returns.
                    baseresult.Data = JsonHelper.ModelToJson(dao.QueryRefInfos(DB, sell_id));//订单原始数据
                }
            }
            else
            {
                self.ShowRaiseMessage("返回数据为空!");
            }
            return baseresult;
        } 
        #endregion

        #region 物流轨迹
        /// <summary>
        /// 查询电子面单物流轨迹信息
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.exp.status.query", "查询物流信息")]
        public CloudDataEntity QueryExpStatus()
        {
            CloudDataEntity baseresult = new CloudDataEntity();

            DAExpressPrint dao = new DAExpressPrint();
            //前台获取参数
            string sell_id = self.Get("sell_id").Value; //发货单据ID
            self.CheckStringParams("发货单id", sell_id, true, 301);

            DbObject userparams = new DbObject();
            using (DbBase DB = self.GetDbBase())
            {
                DbObject sell_item = dao.GetItem(DB, sell_id);

                string depot_id = sell_item.GetString("depot_id");

                // The carrier code and waybill number come from the stored reference record, so
                // tracking depends on a print having saved them first.
                DbObject CexpRef = dao.GetCexpRefItem(DB, sell_id);
                userparams.Set("com", CexpRef.GetString("kuaidicom"));
                userparams.Set("num", CexpRef.GetString("kuaidinum"));
                userparams.Set("depot_id", depot_id);
                userparams.Set("sell_id", sell_id);

                if (string.IsNullOrWhiteSpace(CexpRef.GetString("kuaidicom")) || string.IsNullOrWhiteSpace(CexpRef.GetString("kuaidinum")))
                {
                    self.ShowRaiseMessage(string.Format("未找到物流信息！"));
                }
            }

            BLExpress100 express100 = new BLExpress100();
            // Val is the raw JSON reply. When it is blank, the method returns without setting
            // Data.
            string Val = express100.QueryTrack(self, userparams); 
            if (!String.IsNullOrWhiteSpace(Val))
            {
                DbObject returninfo = JsonHelper.JsonToDbObject(Val);
                // Both fields are compared as text, so only a message of exactly ok with a status
                // of the string 200 counts as success, and only then is the data array returned.
                if (returninfo.GetString("message") == "ok" && returninfo.GetString("status") == "200")
                {
                    baseresult.Data = JsonHelper.ModelToJson(returninfo.GetArray("data"));
                }
                else
                {
                    self.ShowRaiseMessage(string.Format("获取物流信息失败:{0}", returninfo.GetString("message")));
                }
            }

            return baseresult;
        }
        #endregion

        #region 电子面单打印 取消
        /// <summary>
        /// 电子面单打印取消
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.exp.print.del", "电子面单取消")]
        public CloudDataEntity DelExp()
        {
            CloudDataEntity baseresult = new CloudDataEntity();

            DAExpressPrint dao = new DAExpressPrint();
            //前台获取参数
            string sell_id = self.Get("sell_id").Value; //发货单据ID
            self.CheckStringParams("发货单id", sell_id, true, 301);

            DbObject userparams = new DbObject();
            using (DbBase DB = self.GetDbBase())
            {
                DbObject sell_item = dao.GetItem(DB, sell_id);
                string depot_id = sell_item.GetString("depot_id");

                DbObject CexpRef = dao.GetCexpRefItem(DB, sell_id);
                // When no reference record exists for the document, the method returns the empty
                // entity without contacting the provider.
                if (CexpRef.IsEmpty()) { return baseresult; }
                userparams.Set("kuaidicom", CexpRef.GetString("kuaidicom"));
                userparams.Set("kuaidinum", CexpRef.GetString("kuaidinum"));
                // The provider order number saved at print time is sent as orderId, and exptype
                // comes from the document itself.
                userparams.Set("orderId", CexpRef.GetString("kdComOrderNum"));
                userparams.Set("depot_id", depot_id);
                userparams.Set("exptype", sell_item.GetString("exptype"));
                userparams.Set("sell_id", sell_id);
            }

            BLExpress100 express100 = new BLExpress100();
            DbObject resultInfo = express100.PrintClean(self, userparams);
            if (resultInfo != null)
            {
                // Success is the text 200 in returnCode. Only then is DelRef run, on a fresh
                // connection and without an explicit transaction.
                if (resultInfo.GetString("returnCode") == "200")
                {
                    using (DbBase DB = self.GetDbBase())
                    {
                        dao.DelRef(DB, sell_id);
                    }
                }
                else
                {
                    // On any other return code, the provider's message is shown as it stands.
                    self.ShowRaiseMessage((resultInfo.GetString("message")));
                }
            }
            else
            {
                self.ShowRaiseMessage(("取消失败！"));
            }

            return baseresult;
        } 
        #endregion
       
        #region 电子面单打印 V2
        /// <summary>
        /// 打印电子面单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.exp.print.cloud.do", "电子面单打印(云打印)")]
        public CloudDataEntity PrintExpEOrder()
        {
            CloudDataEntity baseresult = new CloudDataEntity();
            DAExpressPrint dao = new DAExpressPrint();
            // The whole body sits in a try block. Any exception is reported with ex.ToString(),
            // which puts the full exception text, including the stack trace, into the message.
            try
            {
                //前台获取参数
                string sell_id = self.Get("sell_id").Value; //发货单据ID
                string inner_code = self.Get("inner_code").Value; //物流公司内码
                string exp_name = self.Get("exp_name").Value; //物流公司名称
                string exp_type = self.Get("exp_type").Value; //物流公司类型
                string exp_rough_extra = self.Get("exp_rough_extra").Value;
                string api_siid = self.Get("api_siid").Value;

                self.CheckStringParams("发货单id", sell_id, true, 301);
                self.CheckStringParams("快递公司", inner_code, true, 301);
                // A printer is required here. api_siid uses the same values that GetPrintSetting
                // lists from c_expapi.api_siid.
                self.CheckStringParams("打印机", api_siid, true, 301);

                DbObject userparams = new DbObject();
                DbArray BoxList = new DbArray();
                using (DbBase DB = self.GetDbBase())
                {
                    DbObject sell_item = dao.GetItem(DB, sell_id);
                    if (sell_item.IsEmpty())
                    {
                        self.ShowRaiseMessage("当前发货单不存在，无法获取电子面单！");
                    }
                    string depot_id = sell_item.GetString("depot_id");

                    BoxList = dao.QueryTmBoxs(DB, sell_id);
                    if (BoxList.Count == 0)
                    {
                        self.ShowRaiseMessage("当前发货单没有装箱，无法获取电子面单！");
                    }

                    //收发货人信息
                    userparams.Set("sell_id", sell_id);
                    userparams.Set("code", sell_item.GetString("code"));
                    userparams.Set("depot_id", depot_id);
                    userparams.Set("kuaidicom", inner_code);
                    userparams.Set("count", BoxList.Count);
                    DbObject wl_item = dao.GetLogisticsItem(DB, sell_id, depot_id);

                    // Unlike PrintExp, this method has no fallback to depot addresses: a missing
                    // logistics record only raises the incomplete-information message.
                    if (wl_item.IsEmpty())
                    {
                        self.ShowRaiseMessage("当前收发货地的物流信息不完整，无法获取电子面单！");
                    }
                    else 
                    {
                        userparams.Set("recManName", wl_item.GetString("get_name"));
                        userparams.Set("recManMobile", wl_item.GetString("get_phone"));
                        userparams.Set("recManPrintAddr", wl_item.GetString("get_address")); //拼接字符串 省+市+区+地址
                        userparams.Set("sendManName", wl_item.GetString("set_name"));
                        userparams.Set("sendManMobile", wl_item.GetString("set_phone"));
                        userparams.Set("sendManPrintAddr", wl_item.GetString("set_address"));
                        
                        userparams.Set("cargo", "服饰");
                        // Weight is sent only for the three carrier codes listed. For example,
                        // inner_code jd sends the stored exp_weight, while any other code sends an
                        // empty string.
                        userparams.Set("weight", (inner_code=="jd"|| inner_code=="jingdongkuaiyun"|| inner_code=="jtexpress") ? wl_item.GetString("exp_weight") : "");
                        userparams.Set("payType", wl_item.GetString("payType"));
                        userparams.Set("exptype", wl_item.GetString("exptype"));
                        userparams.Set("exp_rough_extra", wl_item.GetString("exp_rough_extra"));
                        userparams.Set("remark", sell_item.GetString("exp_remark"));
                        userparams.Set("valinsPay", wl_item.GetString("valinsPay"));
                        userparams.Set("collection", wl_item.GetString("collection"));
                        userparams.Set("api_siid", api_siid);
                    }

                }

                BLExpress100 express100 = new BLExpress100();
                // The cloud print reply is not expected to carry images, so no image list is
                // parsed or compared with the box count.
                DbObject resultVal = express100.PrintEOrder(self, userparams);

                if (resultVal != null)
                {
                    string taskId = resultVal.GetString("taskId");
                    string kuaidicom = resultVal.GetString("kuaidicom");
                    string kuaidinum = resultVal.GetString("kuaidinum");

                    string kdComOrderNum = null;
                    if (resultVal.ContainsKey("eOrder"))
                    {
                        try
                        {
                            DbArray eOrderArray = JsonHelper.JsonToDbArray(resultVal.GetString("eOrder"));
                            kdComOrderNum = eOrderArray[0].GetString("kdComOrderNum");
                        }
                        catch { }
                    }
                    string needChildTaskIdsStr = resultVal.GetString("needChildTaskIds"); //子引用的Ids
                    // Child task ids are used only for their count in child_sums; the sub rows
                    // below do not take them.
                    List<string> needChildTaskIds = needChildTaskIdsStr == null ? new List<string>() : needChildTaskIdsStr.Replace("[", "").Replace("]", "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    //保存单据
                    string doccode = self.NewId;
                    var sub = new
                    {
                        id = doccode,
                        flag = 0,
                        sell_id = sell_id,
                        task_id = taskId,
                        child_sums = needChildTaskIds.Count,
                        kuaidicom = kuaidicom,
                        kuaidinum = kuaidinum,
                        kd_num = kdComOrderNum,
                        cr_date = self.GetDate,
                        cr_name = self.UserName,
                        update_date = self.GetDate,
                        update_name = self.UserName,
                    };
                    using (DbBase DB = self.GetDbBase())
                    {
                        DbArray TmRefSubList = new DbArray();
                        // Every box row gets the main task id and an empty base64_str. The box
                        // count is written without being checked against the reply.
                        for (int i = 0; i < BoxList.Count; i++)
                        {
                            DbObject Box = BoxList[i];
                            DbObject TmRefSubdoc = new DbObject();
                            TmRefSubdoc.Set("id", self.NewId);
                            TmRefSubdoc.Set("code", doccode);
                            TmRefSubdoc.Set("tmbox_id", Box.GetString("id"));
                            TmRefSubdoc.Set("task_id", sub.task_id);
                            TmRefSubdoc.Set("show_order", i);
                            TmRefSubdoc.Set("base64_str","");
                            TmRefSubList.Add(TmRefSubdoc);
                        }
                        BulkCopyHelper helper = new BulkCopyHelper();
                        string temp_tmref_sublist = helper.GetTMPtableMax(JsonHelper.JsonToModel<DataTable>(JsonHelper.ModelToJson(TmRefSubList)), self);
                        // The same four writes as in PrintExp, in the same order and within one
                        // transaction.
                        DB.BeginTransaction();
                        dao.DelRef(DB, sell_id);
                        dao.AddRef(DB, sub);
                        dao.AddRefSub(DB, temp_tmref_sublist);
                        DB.Update("u_logistics", new { exp_number = kuaidinum }, new { code = sell_id });
                        DB.Commit();

                        baseresult.Data = JsonHelper.ModelToJson(dao.QueryRefInfos(DB, sell_id));//订单原始数据
                    }
                }
                else
                {
                    self.ShowRaiseMessage("返回数据为空!");
                }
            }
            catch (Exception ex)
            {
                self.ShowRaiseMessage("打印出错：" + ex.ToString());
            }
            return baseresult;
        }
        #endregion

        #region 电子面单打印 old
        /// <summary>
        /// 打印电子面单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.exp.print.cloud.old.do", "重新打印电子面单(云打印)")]
        public CloudDataEntity PrintExpEOrderOld()
        {
            CloudDataEntity baseresult = new CloudDataEntity();

            DAExpressPrint dao = new DAExpressPrint();
            //前台获取参数
            string sell_id = self.Get("sell_id").Value; //发货单据ID

            self.CheckStringParams("发货单id", sell_id, true, 301);

            DbObject userparams = new DbObject();
            using (DbBase DB = self.GetDbBase())
            {
                DbObject sell_item = dao.GetItem(DB, sell_id);
                if (sell_item.IsEmpty())
                {
                    self.ShowRaiseMessage("当前发货单不存在，无法获取电子面单！");
                }
                string depot_id = sell_item.GetString("depot_id");


                // The query joins each reference to its sub rows and so can match one row per box.
                // QueryItem yields a single row, whose task_id is sent for the reprint.
                DbObject taskRef = DB.QueryItem(@"
SELECT b.task_id
FROM c_exp_ref AS a
INNER JOIN dbo.c_exp_refsub AS b ON a.id = b.code
WHERE a.sell_id = @sell_id", new { sell_id = sell_id });
                if (taskRef.IsEmpty())
                {
                    self.ShowRaiseMessage("当前发货单的任务ID（taskId）不存在，无法重打电子面单！");
                }

                BLExpress100 express100 = new BLExpress100();
                DbObject requestMsg = new DbObject();
                // The reprint request carries only the stored task id, the document's depot and
                // sell_id; it does not rebuild address data.
                requestMsg.Add("taskId", taskRef.GetString("task_id"));
                requestMsg.Add("depot_id", sell_item.GetString("depot_id"));
                requestMsg.Add("sell_id", sell_id);
                //重新打印电子面单
                express100.PrintOld(self, requestMsg);
            }


            // The result of PrintOld is not inspected, and the returned entity carries no data.
            return baseresult;
        }
        #endregion
        #region 获取打印机

        /// <summary>
        /// 获取打印机
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.exp.print,setting.get", "获取打印机")]
        public CloudDataEntity GetPrintSetting()
        {
            CloudDataEntity baseresult = new CloudDataEntity();

            DAExpressPrint dao = new DAExpressPrint();
            //前台获取参数
            string sell_id = self.Get("sell_id").Value; //发货单据ID
            string depot_id = self.Get("depot_id").Value; //仓库ID

            self.CheckStringParams("发货单id", sell_id, true, 301);

            using (DbBase DB = self.GetDbBase())
            {
                DbObject returnval = new DbObject();
                // Each distinct api_siid gets a zero-based index in name order. For example,
                // printers A and B become 0/A and 1/B.
                baseresult.Data = JsonHelper.ModelToJson(DB.Query(@"
SELECT ROW_NUMBER() OVER(ORDER BY api_siid) - 1 AS siid_index,api_siid AS siid_name 
FROM dbo.c_expapi AS a 
GROUP BY api_siid"));
            }

            return baseresult;
        }
        #endregion

        #region 获取临时单据
        /// <summary>
        /// 查询获取电子面单的业务单据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.electronic.waybill.item.get", "查询获取电子面单的业务单据")]
        public CloudDataEntity QueryElectronicWaybillInfo()
        {
            CloudDataEntity baseresult = new CloudDataEntity();
            string d_type = self.Get("d_type").Value;
            self.CheckStringParams("操作类型", d_type, true, 301);

            // The rows posted by the handheld client are expected to carry an id column, which is
            // used for the join to the business table.
            DbArray master_list = self.GetDbArray;//手持端传入的临时表ID集合
            if (master_list.Count() == 0)
            {
                // An empty list is passed to CheckStringParams as a blank required value, which
                // reports a missing document number.
                self.CheckStringParams("单据编号", "", true, 301);
            }

            DAExpressPrint dao = new DAExpressPrint();
            using (DbBase DB = self.GetDbBase())
            {
                DbObject returnVal = new DbObject();
                BulkCopyHelper helper = new BulkCopyHelper();
                DataTable dt = JsonHelper.JsonToModel<DataTable>(JsonHelper.ModelToJson(master_list));
                // The posted ids are bulk-copied into a temp table so they can be joined in SQL.
                string temp_table_master_list = helper.GetTMPtable(dt, self);
                string temp_table_map = "";
                // The menu id chooses the source table: transfer menus read u_move, retail menus
                // read u_msell, and borrow and return menus read u_borrow. The return menus share
                // their forward menu's table.
                if (self.MenuId == 2001006 /* 调拨查询 */)
                {
                    temp_table_map = "u_move";
                }
                else if (self.MenuId == 2001008 /* 零售单据查询 */)
                {
                    temp_table_map = "u_msell";
                }
                else if (self.MenuId == 2001007 /* 调拨退货查询 */)
                {
                    temp_table_map = "u_move";
                }
                else if (self.MenuId == 2001009 /* 零售退货查询 */)
                {
                    temp_table_map = "u_msell"; // 取的是订单数据
                }
                else if (self.MenuId == 1101018 /* 仓库借货查询 */)
                {
                    temp_table_map = "u_borrow";
                }
                else if (self.MenuId == 1101019 /* 仓库还货查询 */)
                {
                    temp_table_map = "u_borrow"; // 取的是订单数据
                }
                else
                {
                    self.ShowRaiseMessage("当前菜单未配置！");
                }
                // SELECT INTO creates this result table with states 0 and a blank states_text. The
                // LEFT JOIN leaves the receiver fields NULL when no u_logistics row exists, so
                // those rows fail the checks. The six checks run in order and each overwrites
                // states_text, so the last failed field's text wins. For example, a row missing
                // both the name and the address ends with the address message and states -1.
                string temp_table_result = self.GetTempTable;
                //获取业务单据 
                DB.Execute(@"
SELECT a.id,a.code,a.znums,a.spsums,a.cr_date,a.cr_name,a.comment,c.get_name,c.get_phone AS get_mobile,c.get_province,
       c.get_city,c.get_district,c.get_address,0 AS states,CAST('' AS VARCHAR(8000)) AS states_text,c.exp_name,c.exptype
INTO " + temp_table_result + @"
FROM " + temp_table_map + @" AS a
INNER JOIN " + temp_table_master_list + @" AS b ON a.id = b.id
LEFT JOIN dbo.u_logistics AS c ON a.id = c.code

UPDATE a SET a.states_text = '【收件人】不能为空',a.states = -1
FROM " + temp_table_result + @" AS a
WHERE ISNULL(get_name, '') = ''

UPDATE a SET a.states_text = '【收件手机号】不能为空',a.states = -1
FROM " + temp_table_result + @" AS a
WHERE ISNULL(get_mobile, '') = ''

UPDATE a SET a.states_text = '【收件省份】不能为空',a.states = -1
FROM " + temp_table_result + @" AS a
WHERE ISNULL(get_province, '') = ''

UPDATE a SET a.states_text = '【收件市】不能为空',a.states = -1
FROM " + temp_table_result + @" AS a
WHERE ISNULL(get_city, '') = ''

UPDATE a SET a.states_text = '【收件区】不能为空',a.states = -1
FROM " + temp_table_result + @" AS a
WHERE ISNULL(get_district, '') = ''

UPDATE a SET a.states_text = '【收件地址】不能为空',a.states = -1
FROM " + temp_table_result + @" AS a
WHERE ISNULL(get_address, '') = ''");

                baseresult.Data = JsonHelper.ModelToJson(DB.Query("SELECT * FROM " + temp_table_result));
                // The temp table name is returned so the client can send it back as invalid_temp
                // to EnterElectronicWaybillInfo.
                baseresult.MessageInfo = temp_table_result;
            }
            return baseresult;
        } 
        #endregion

        #region 执行操作
        /// <summary>
        /// 执行 获取电子面单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.electronic.waybill.item.enter", "【获取/取消】电子面单的业务单据")]
        public CloudDataEntity EnterElectronicWaybillInfo()
        {
            CloudDataEntity baseresult = new CloudDataEntity();
            string d_type = self.Get("d_type").Value;
            self.CheckStringParams("操作类型", d_type, true, 301);
            // invalid_temp is the result table name that QueryElectronicWaybillInfo returned in
            // MessageInfo, and it is concatenated into the SQL below.
            string invalid_temp = self.Get("invalid_temp").Value;
            self.CheckStringParams("临时表", invalid_temp, true, 301);
            // Only letters, digits, underscore, #, dot and square brackets are accepted in the
            // table name. For example, #t_1 passes, while a name containing a space or a semicolon
            // gets the invalid-name message.
            if (!Regex.IsMatch(invalid_temp ?? "", @"^[A-Za-z0-9_#\.\[\]]+$"))
            {
                self.ShowRaiseMessage("临时表名称无效！");
            }
            DAExpressPrint dao = new DAExpressPrint();
            using (DbBase DB = self.GetDbBase())
            {
                // The same six menu ids accepted by QueryElectronicWaybillInfo are accepted here.
                if (self.MenuId == 2001006
                    || self.MenuId == 2001008
                    || self.MenuId == 2001007
                    || self.MenuId == 2001009
                    || self.MenuId == 1101018
                    || self.MenuId == 1101019
                    )
                {
                    //菜单验证通过
                }
                else
                {
                    this.self.ShowRaiseMessage("当前菜单未配置！");
                }
                // The current user's id and name are passed along to each internal API call.
                DbObject dynamicParams = new DbObject();
                dynamicParams.Add("UserId", self.UserId);
                dynamicParams.Add("UserName", self.UserName);

                // Only rows that passed every check in the query step, those with states 0, are
                // processed; rows with states -1 are left as they are.
                DbArray all = DB.Query("SELECT id FROM " + invalid_temp + " AS a WHERE a.states = 0");
                foreach (DbObject temp in all)
                {
                    string id = temp.GetString("id");

                    // When d_type is 1 and u_logistics already has a non-blank exp_number for the
                    // id, the row is marked -1 and no API is called.
                    if (d_type == "1" /*获取电子面单*/ && DB.ExistsSql("SELECT TOP 1 1 FROM u_logistics AS a WHERE a.code = @id AND ISNULL(exp_number , '') != ''", new { id = id }))
                    {
                        //判断是否已经存在快递面单 
                        DB.Execute("UPDATE a SET a.states_text = '快递单已存在，请先取消！',a.states = -1 FROM " + invalid_temp + " AS a WHERE a.id = @id", new { id = id });
                    }
                    else
                    {
                        PostHelper ph = new PostHelper();
                        ph.AddItem("id", id);
                        ph.AddItem("menuid", self.MenuId.ToString());

                        // d_type 1 calls the label-order API. Any other value calls the cancel
                        // API, and the row id and menu id are posted to either one.
                        string f_api = "business.exp.print.lableorder";
                        if (d_type != "1")//作废
                        {
                            f_api = "business.exp.print.cancel";
                        }
                        CloudDataEntity result = ph.Invoke(self, f_api, new DbArray(), dynamicParams, false);
                        bool PostSuccess = result.Success; //获取电子面单的执行结果
                        if (PostSuccess)
                        {
                            // A successful call with blank Data still counts as a failure: the row
                            // gets states -1 and the returned MessageInfo as its text.
                            if (string.IsNullOrWhiteSpace(result.Data))
                            {
                                DB.Execute("UPDATE a SET a.states_text = @states_text,a.states = -1 FROM " + invalid_temp + " AS a WHERE a.id = @id", new { states_text = result.MessageInfo, id = id });
                            }
                            else
                            {
                                // A successful call with non-blank Data marks the row 1 and stores
                                // that Data as its status text.
                                DB.Execute("UPDATE a SET a.states_text = @states_text,a.states = 1 FROM " + invalid_temp + " AS a WHERE a.id = @id", new { states_text = result.Data, id = id });
                            }
                        }
                        else
                        {
                            DB.Execute("UPDATE a SET a.states_text = @states_text,a.states = -1 FROM " + invalid_temp + " AS a WHERE a.id = @id", new { states_text = result.MessageInfo, id = id });
                        }
                    }
                }

                // Every row of the temp table is returned, including rows marked in the query
                // step, so the client sees the outcome of each one.
                baseresult.Data = JsonHelper.ModelToJson(DB.Query("SELECT * FROM " + invalid_temp));
                baseresult.MessageInfo = invalid_temp;
            }
            return baseresult;
        } 
        #endregion

        #region 电子面单物流轨迹
        /// <summary>
        /// 物流轨迹
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.electronic.waybill.node.item.get", "查询电子面单物流节点")]
        public CloudDataEntity ElectronicWaybillInfo()
        {
            CloudDataEntity baseresult = new CloudDataEntity();
            // The method requires id, then returns the entity without setting Data or MessageInfo.
            string id = this.self.Get("id").Value;
            self.CheckStringParams("单据编号", id, true, 301);
            DAExpressPrint dao = new DAExpressPrint();
            using (DbBase DB = this.self.GetDbBase())
            {
            }
            return baseresult;
        }

        #endregion

        #endregion
    }
}
