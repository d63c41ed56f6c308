/*
 * Uploads pending retail sales documents to each store's esPOS HTTP endpoint and records the
 * outcome of each one. RetailesPOSUpload reads the store list and stops the whole run if any
 * column of a store row is empty. For each store it reads that store's sale documents, and for
 * each document it loads the line items and tender rows by docNo. It builds an esPOS_Enity from
 * these rows, posts it as JSON through FileIO.RestfulPostWebRequest and parses the reply. It
 * writes a masked request/response log with RetailRequestLog and finally stores an up_status, date
 * and message against the document id.
 */
namespace BRARINO.Queue.BusinessLogic
{
    using Cloud.Public;
    using Cloud.Public.Entity;
    using BRARINO.Queue.DataAccess;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    [ApiAttr("示例客户-esPOS销售同步接口")]
    public class BLRetailesPOSUpload_BRIMEREL : BaseBusiness
    {
        /// <summary>
        /// An exception from the store query, the sale query or a status update reaches the outer
        /// catch, which ends the run with Success=false. An exception while building, posting or
        /// parsing a single document is caught per document, so the loop moves on to the next one.
        /// </summary>
        [ApiAttr("business.retail.espos.upload", "esPOS销售同步接口")]
        public CloudDataEntity RetailesPOSUpload()
        {
            CloudDataEntity _cdeReturn = new CloudDataEntity();
            DARetailesPOSUpload_BRIMEREL _da = new DARetailesPOSUpload_BRIMEREL();
            // Both handles are disposed when the method returns on any path. Only the store-list
            // query gets _dbLog; every other query and the status update use _dbBase alone.
            using (DbLog _dbLog = base.self.GetDbLog())
            {
                using (DbBase _dbBase = base.self.GetDbBase())
                {
                    try
                    {
                        DbArray daDepot = _da.Sel_esPOSDptList(_dbBase, _dbLog);
                        // A null or empty store list is not an error: the method returns at once
                        // with Success=true and a "no valid data" message.
                        if ((daDepot != null) && (daDepot.Count > 0))
                        {
                            foreach (DbObject depot in daDepot)
                            {
                                string _key = "";
                                bool _isEmpty = false;
                                // Every column of the store row must be non-empty. The first empty
                                // one aborts the whole run with that column name, so later stores
                                // are skipped, while stores already processed keep their written
                                // statuses. A column whose value is null throws on ToString and is
                                // reported through the outer catch.
                                foreach (KeyValuePair<string, object> item in depot)
                                {
                                    if (string.IsNullOrEmpty(item.Value.ToString()))
                                    {
                                        _key = item.Key.ToString();
                                        _isEmpty = true;
                                        break;
                                    }
                                }
                                if (_isEmpty)
                                {
                                    _cdeReturn.Success = false;
                                    _cdeReturn.MessageInfo = _key + "参数的值为空！";

                                    return _cdeReturn;
                                }
                                string depotid = depot.GetString("depotid");
                                string url = depot.GetString("apiurl");
                                string apiKey = depot.GetString("apiKey");
                                // Sale documents are fetched per store using only the store's
                                // depotid. The apiurl and apiKey from the same row are used for
                                // every document of that store.
                                DbArray daSale = _da.Sel_DptRetailList(_dbBase, new { depotid = depotid });

                                if ((daSale != null) && (daSale.Count > 0))
                                {
                                    foreach (DbObject docSal in daSale)
                                    {
                                        // Each document starts out as failed, with status -1 and a
                                        // "could not get sale detail" message. Only an errorCode
                                        // of "0" from the endpoint changes the status to 1.
                                        int _upstatus = -1;
                                        string _upMsg = "未能获取销售单明细信息，请检查单据!";
                                        try
                                        {
                                            DbArray daSaleSub = _da.Sel_RetailSubList(_dbBase, new { code = docSal.GetString("docNo") });
                                            DbArray daSaleTen = _da.Sel_RetailSkfsList(_dbBase, new { code = docSal.GetString("docNo") });
                                            // A document with no line items or no tender rows is
                                            // never posted. Its status is still written as -1 with
                                            // the default message by the finally block.
                                            if ((daSaleSub != null) && (daSaleSub.Count > 0) && (daSaleTen != null) && (daSaleTen.Count > 0))
                                            {
                                                // Fields that are not set here, such as signature,
                                                // voidDocNo, vipCode and salesman, keep the defaults
                                                // declared on the entity classes.
                                                esPOS_Enity postEntity = new esPOS_Enity
                                                {
                                                    apiKey = apiKey,
                                                    docKey = docSal.GetString("docKey"),
                                                    transHeader = new transHeader
                                                    {
                                                        txDate = docSal.GetString("txDate"),
                                                        ledgerDatetime = docSal.GetString("ledgerDatetime"),
                                                        storeCode = docSal.GetString("storeCode"),
                                                        tillId = docSal.GetString("tillId"),
                                                        docNo = docSal.GetString("docNo"),
                                                    },
                                                    salesTotal = new salesTotal
                                                    {
                                                        cashier = docSal.GetString("cashier"),
                                                        netQty = docSal.GetDecimal("netQty"),
                                                        netAmount = docSal.GetDecimal("netAmount")
                                                    }
                                                };
                                                List<salesItem> _list = new List<salesItem>();
                                                foreach (DbObject _doc in daSaleSub)
                                                {
                                                    salesItem _item = new salesItem
                                                    {
                                                        salesLineNumber = _doc.GetInt64("salesLineNumber"),
                                                        itemCode = _doc.GetString("itemCode"),
                                                        itemOrgId = _doc.GetString("itemOrgId"),
                                                        itemLotNum = _doc.GetString("itemLotNum"),
                                                        qty = _doc.GetDecimal("qty"),
                                                        netAmount = _doc.GetDecimal("netAmount"),
                                                        salesItemRemark = _doc.GetString("salesItemRemark")
                                                    };
                                                    _list.Add(_item);
                                                }
                                                postEntity.salesItem = _list;
                                                List<salesTender> _listSkzh = new List<salesTender>();
                                                foreach (DbObject _doc in daSaleTen)
                                                {
                                                    salesTender _item = new salesTender
                                                    {
                                                        baseCurrencyCode = _doc.GetString("baseCurrencyCode"),
                                                        tenderCode = _doc.GetString("tenderCode"),
                                                        payAmount = _doc.GetDecimal("payAmount"),
                                                        baseAmount = _doc.GetDecimal("baseAmount")
                                                    };
                                                    _listSkzh.Add(_item);
                                                }
                                                postEntity.salesTender = _listSkzh;
                                                postEntity.orgSalesMemo = new orgSalesMemo();
                                                FileIO _FileIO = new FileIO();
                                                // Transport failures and non-success HTTP responses
                                                // do not throw here. They come back as text starting
                                                // with "Error:", which then goes through the JSON
                                                // parsing below.
                                                string result = _FileIO.RestfulPostWebRequest(url, JsonHelper.ModelToJson(postEntity), Encoding.UTF8);
                                                // The message is changed once the post is done. It
                                                // stays as "abnormal sync result" only when the
                                                // reply is empty or parses to null; a parse
                                                // exception is replaced by the catch message
                                                // instead.
                                                _upMsg = "获取接口同步返回结果异常!";
                                                if (!string.IsNullOrEmpty(result))
                                                {
                                                    salesRespone _respone = JsonHelper.JsonToModel<salesRespone>(result);
                                                    if (_respone != null)
                                                    {
                                                        // The reply's errorCode is compared after trimming.
                                                        // For example, " 0 " counts as success, and any
                                                        // other code, such as "1" or "998", is recorded
                                                        // together with errorMessage. A null errorCode
                                                        // throws and ends up in the per-document catch, so
                                                        // no log is written for that document.
                                                        if (_respone.errorCode.Trim() == "0")
                                                        {
                                                            _upstatus = 1;
                                                            _upMsg = "销售单同步成功，返回代码：" + _respone.errorCode.Trim();
                                                        }
                                                        else
                                                        {
                                                            _upMsg = "销售单同步失败，错误代码：" + _respone.errorCode.Trim() + ",错误描述：" + _respone.errorMessage;
                                                        }
                                                    }
                                                }
                                                // The key is masked only after the post has used it,
                                                // so the payload serialized again for the log never
                                                // contains the real apiKey. Moving this line above
                                                // the post would send the mask to the endpoint.
                                                postEntity.apiKey = "******";
                                                // The log entry is written only for documents that
                                                // were actually posted. docKey is used as the entry
                                                // title, and an empty reply is logged as an empty
                                                // string.
                                                RetailRequestLog(depotid, postEntity.transHeader.docNo, postEntity.docKey, url, JsonHelper.ModelToJson(postEntity), string.IsNullOrEmpty(result) ? "" : result);
                                            }
                                        }
                                        catch (Exception er)
                                        {
                                            _upMsg = "销售单同步出错：" + er.Message;
                                        }
                                        finally
                                        {
                                            // Runs for every document whether it succeeded,
                                            // failed, was skipped or threw. The row is keyed by
                                            // its id column, not by docNo. If this update itself
                                            // throws, the exception reaches the outer catch and
                                            // stops the rest of the run.
                                            _da.edit_up_status(_dbBase, new
                                            {
                                                up_status = _upstatus,
                                                up_date = base.self.GetDate,
                                                up_msg = _upMsg
                                            }, new { id = docSal.GetString("id") });
                                        }

                                    }
                                }
                            }
                        }
                        else
                        {
                            _cdeReturn.Success = true;
                            _cdeReturn.MessageInfo = "暂无有效数据!";

                            return _cdeReturn;
                        }
                    }
                    catch (Exception er)
                    {
                        // Stores and documents handled before the exception keep the statuses
                        // already written; only the returned result reports the failure.
                        _cdeReturn.Success = false;
                        _cdeReturn.MessageInfo = "espos销售同步接口处理出错：" + er.Message;
                    }
                }
            }

            // When all stores are processed without error, the method returns the entity as
            // constructed; nothing on this path sets its Success or MessageInfo.
            return _cdeReturn;
        }

        /// <summary>
        ///日志记录
        /// </summary>
        private static void RetailRequestLog(string depotid, string pRetailId, string titleMsg, string url, string postValue, string retValue)
        {
            // Appends to BaseDirectory\esPOS_RetailLog\{depotid}\Request\{docNo}.txt, for example
            // esPOS_RetailLog\D01\Request\S100.txt for store D01 and document S100. Repeated
            // uploads of the same document add to that file instead of replacing it. Every
            // failure, including a concurrent writer holding the file under FileShare.None, is
            // swallowed, so logging never interrupts the upload.
            try
            {

                FileIO _fileio = new FileIO();
                if (!_fileio.FolderExists(AppDomain.CurrentDomain.BaseDirectory + "\\esPOS_RetailLog\\" + depotid + "\\Request"))
                {
                    _fileio.CreateFolder(AppDomain.CurrentDomain.BaseDirectory + "\\esPOS_RetailLog\\" + depotid + "\\Request");
                }
                var _info = new FileInfo(AppDomain.CurrentDomain.BaseDirectory + "\\esPOS_RetailLog\\" + depotid + "\\Request\\" + pRetailId + ".txt");
                var _fs = _info.Open(FileMode.Append, FileAccess.Write, FileShare.None);
                // Writes the request block and the response block, each with its own DateTime.Now
                // stamp, encoded with Encoding.Default rather than UTF-8.
                var _contents = System.Text.Encoding.Default.GetBytes("<!--" + titleMsg + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 调用 " + url + " 请求数据如下:-->\r\n" +
                                postValue + "\r\n\r\n\r\n<!--" + titleMsg + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 返回结果如下:-->\r\n" + retValue + "\r\n\r\n\r\n");
                _fs.Write(_contents, 0, _contents.Length);
                _fs.Close();
            }
            catch { }
        }
    }
}
