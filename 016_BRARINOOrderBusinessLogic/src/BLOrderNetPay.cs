/*
 * Takes mobile and card payments for sales orders and manages the payment keys behind them.
 * DoNetPay and PushPosMacPay send a payment to a provider. When it succeeds, they turn the order
 * into a retail sale through PublicOrderToRetail, calling OrderToRetailPC and then JFHandle with
 * its result. DoNetPayMISPOS does the same after logging a payment the counter terminal already
 * completed. Provider keys come from GetPayKey, which throws when none are stored, and the
 * operator endpoints read, insert or update those keys.
 */
namespace BRARINO.Order.BusinessLogic
{
    using Cloud.NetPay.Entity;
    using Cloud.Public;
    using Cloud.Public.BusinessLogic.depot;
    using Cloud.Public.Entity;
    using BRARINO.Order.DataAccess;
    using System;
    using System.Text;

    [ApiAttr("订单业务-移动支付")]
    public class BLOrderNetPay : BaseBusiness
    {
        /// <summary>
        /// Charges a scanned payment code for an order and, on success, converts the order to a
        /// retail sale. Success reports the payment result.
        /// </summary>
        [ApiAttr("business.order.netpay.do", "移动支付")]
        public CloudDataEntity DoNetPay()
        {
            CloudDataEntity _data = new CloudDataEntity();
            using (var _db = self.GetDbBase())
            {
                DAOrderNetPay _da = new DAOrderNetPay();
                string _orderid = self.Get("id").Value;
                decimal _paymoney = self.Get("money").ToDecimal();
                string _barcode = self.Get("barcode").Value;
                self.CheckStringParams("订单编号", _orderid);
                self.CheckDecimalParams("支付金额", _paymoney);
                self.CheckStringParams("付款码", _barcode);

                // Amounts of zero or less are refused before any provider call.
                if (_paymoney <= 0) throw new Exception("支付金额必须大于0！");
                if (string.IsNullOrEmpty(_barcode))
                {
                    throw new Exception("无效的付款码！");
                }

                bool _netpaystates = false;
                string _payType = self.SystemParams.GetString("P1001060");
                // P1001060 picks the provider. Null, empty or the named default uses PayApiRequest
                // with stored keys, and the MIS工行 value uses MISPayApiRequest. Any other value
                // makes no call and leaves the payment unsuccessful.
                if (string.IsNullOrEmpty(_payType) || _payType.Equals("求新支付"))
                { 
                    DbObject _paykey = GetPayKey(_db);
                    //下单
                    PayApiRequest _remote = new PayApiRequest(self.Params);
                    // A one-character code makes Substring throw ArgumentOutOfRangeException. Only
                    // the first two digits choose the wallet type, and unknown prefixes raise a
                    // ResultException.
                    string _barcodekey = _barcode.Substring(0, 2); //微信：10到15开头  支付宝：25到30开 负对应的二维码支付系统
                    switch (_barcodekey)
                    {
                        case "25": case "26": case "27": case "28": case "29": case "30":
                            _netpaystates = _remote.SubmitBarCodePay(_orderid, _paykey.GetString("lf_Key"), _paykey.GetString("scr_Key"), _paymoney, _barcode, PayTypeEnum.支付宝, self);
                            break;
                        case "10": case "11": case "12": case "13": case "14": case "15":
                            _netpaystates = _remote.SubmitBarCodePay(_orderid, _paykey.GetString("lf_Key"), _paykey.GetString("scr_Key"), _paymoney, _barcode, PayTypeEnum.微信, self);
                            break;
                        // Prefix 31 is sent as PayTypeEnum.百度钱包.
                        case "31":
                            _netpaystates = _remote.SubmitBarCodePay(_orderid, _paykey.GetString("lf_Key"), _paykey.GetString("scr_Key"), _paymoney, _barcode, PayTypeEnum.百度钱包, self);
                            break;
                        default:
                            throw new ResultException("无效的付款码！");
                    }
                } else if (_payType.Equals("MIS工行"))
                {
                    // The MIS path reads its payment and mode ids from system parameters P1001061
                    // and P1001062 and its key pair from configuration. It also sends a fresh id
                    // from self.NewId with the request.
                    string _mispayid = self.SystemParams.GetString("P1001061");
                    string _modeid = self.SystemParams.GetString("P1001062");
                    string _MISPrivateKey = ConfigHelper.GetValue("MIS_PRIVATE_KEY");
                    string _MISPublicKey = ConfigHelper.GetValue("MIS_PUBLIC_KEY");

                    //下单
                    MISPayApiRequest MISrequest = new MISPayApiRequest(self.Params);
                    // The amount is multiplied by 100 before sending, so 12.50 goes out as
                    // 1250.00.
                    _netpaystates = MISrequest.SubmitBarCodePay(_orderid, _mispayid, _modeid, self.NewId, _MISPrivateKey, _MISPublicKey, _paymoney * 100, _barcode, self);
                }
                //支付成功处理跳码
                if (_netpaystates)
                {
                    // JFHandle receives the Data of the OrderToRetailPC result, and that result
                    // then replaces _data as the reply.
                    PublicOrderToRetail _otr = new PublicOrderToRetail();
                    CloudDataEntity _back = _otr.OrderToRetailPC(_db, _orderid, self.Params);
                    _otr.JFHandle(_db, _back.Data, self.Params);
                    _data = _back;
                }
                _data.Success = _netpaystates;
                return _data;
            }
        }

        /// <summary>
        /// Completes a payment or refund already carried out by the serial MIS-POS terminal. It
        /// logs the terminal's result and, for incoming payments, converts the order to a retail
        /// sale.
        /// </summary>
        [ApiAttr("business.order.netpay.mispos.do", "工行MIS-POS串口移动支付/退款完成")]
        public CloudDataEntity DoNetPayMISPOS()
        {
            CloudDataEntity _data = new CloudDataEntity();
            using (var _db = self.GetDbBase())
            {
                DAOrderNetPay _da = new DAOrderNetPay();
                string _orderid = self.Get("order_id").Value;
                int _iotype = self.Get("io_type").ToInt32();     //1入款 2出款
                string _result_data = self.Get("result_data").Value;
                // The flag is set true and never changed, so Success is true whenever the method
                // returns normally.
                bool _netpaystates = true;

                string _MIS_mode = self.SystemParams.GetString("P1001062");
                //保存支付日志
                _db.BeginTransaction();
                // result_data is parsed from JSON before PayLog records it. The transaction opened
                // above covers the order conversion done on _db and is committed after it.
                PayLog.HandleNetPayLogMISPOS(_orderid, _MIS_mode, self.NewId, _iotype, JsonHelper.JsonToDbObject(_result_data), self, 2000, 1);


                // Only io_type 1 converts the order. Other values, such as 2, only reach the
                // logging step.
                if (_netpaystates && _iotype == 1)
                {
                    PublicOrderToRetail _otr = new PublicOrderToRetail();
                    CloudDataEntity _back = _otr.OrderToRetailPC(_db, _orderid, self.Params);
                    _otr.JFHandle(_db, _back.Data, self.Params);
                    _data = _back;
                }
                _db.Commit();
                _data.Success = _netpaystates;
                return _data;
            }
        }

        /// <summary>
        /// Tells whether a retail document was paid through MIS-POS by looking for a log row of
        /// m_paytype 6 joined on order_id. It sets Tag -1 when none exists. Otherwise it sets Tag
        /// 1, puts the amount in Value and the row as JSON in Data.
        /// </summary>
        [ApiAttr("business.order.netpay.mispos.check", "检查是否是MIS-POS支付的")]
        public CloudDataEntity CheckNetPayMISPOS()

        {
            CloudDataEntity _data = new CloudDataEntity();
            using (var _db = self.GetDbBase())
            {
                DAOrderNetPay _da = new DAOrderNetPay();


                string _id = self.Get("id").Value;

                DbObject _dbobj = _db.QueryItem(@"select top 1 b.result_params,b.paymoney from u_retail a(nolock) inner join s_netpay_log b(nolock) on a.order_id=b.order_id where a.id=@id and b.m_paytype=6", new { id = _id });

                if (_dbobj.IsEmpty())
                {
                    _data.Tag = -1;
                }
                else
                {
                    _data.Tag = 1;
                    // Formatted with two decimals, so 12.5 becomes "12.50".
                    _data.Value = _dbobj.GetDecimal("paymoney").ToString("#0.00");
                    _data.Data = JsonHelper.ModelToJson(_dbobj);
                }
                return _data;
            }
        }


        /// <summary>
        /// Returns the serial port from depot parameter P1122 without opening a database
        /// connection.
        /// </summary>
        [ApiAttr("business.order.netpay.mispos.port", "获取MIS-POS支付的串口")]
        public CloudDataEntity GetComPort()
        {
            CloudDataEntity _data = new CloudDataEntity();
            DbObject deparams = SystemParamsHelper.GetDepotParams(self.Depot_Id);
            _data.Data = deparams.GetString("P1122");
            return _data;
        }

        /// <summary>
        /// Refunds the logged amount of a store document's mobile payment to the original provider
        /// order.
        /// </summary>
        [ApiAttr("business.order.netpay.return", "订单退款")]
        public CloudDataEntity ReturnNetOutPay()
        {
            CloudDataEntity _data = new CloudDataEntity();
            using (var _db = self.GetDbBase())
            {
                DAOrderNetPay _da = new DAOrderNetPay();
                string _retailid = self.Get("id").Value;//id是门店单据id

                DbObject _dbobj = _da.queryLog(_db, _retailid);
                // Only a null result from queryLog is treated as no payment found.
                if (_dbobj == null)
                {
                    throw new ResultException("未找到原支付信息！");
                }

                string _payType = self.SystemParams.GetString("P1001060");
                if (string.IsNullOrEmpty(_payType) || _payType.Equals("求新支付"))
                {
                    DbObject _paykey = GetPayKey(_db);
                    PayApiRequest _remote = new PayApiRequest(self.Params);
                    // The refund takes the provider order id and paymoney from the log, not from
                    // the request.
                    _remote.RefundBarCodePay(_retailid, _dbobj.GetString("orderid"), _paykey.GetString("lf_Key"), _paykey.GetString("scr_Key"), "退款", _dbobj.GetDecimal("paymoney"), self);
                }
                else if (_payType.Equals("MIS工行"))
                {
                    // The MIS branch always throws, so such refunds never reach the Success line.
                    throw new ResultException("MIS工行 接口");
                }
                // Reached once the branch above returns without throwing.
                _data.Success = true;
                return _data;
            }
        }

        /// <summary>
        /// Pushes a card payment request to a POS device. If the device reports success, it records
        /// the payment on the order, recalculates the order and converts it to a retail sale.
        /// </summary>
        [ApiAttr("business.order.netpay.pos.push", "推送POS唤起支付")]
        public CloudDataEntity PushPosMacPay()
        {
            CloudDataEntity _data = new CloudDataEntity();
            using (var _db = self.GetDbBase())
            {
                string _orderid = self.Get("id").Value;
                decimal _paymoney = self.Get("money").ToDecimal();
                self.CheckStringParams("订单编号", _orderid);
                self.CheckDecimalParams("支付金额", _paymoney);
                if (_paymoney <= 0) throw new ResultException("支付金额必须大于0！");
                DbObject _paykey = GetPayKey(_db);
                // This path uses the apikey and signkey columns of the key row, not lf_Key and
                // scr_Key.
                string _lfkey = _paykey.GetString("apikey");
                string _scrkey = _paykey.GetString("signkey");
                string _qs = "pos.card.push";
                string _m_paymode = "123456";
                string _m_paymodemx = "sunmi.order";

                PayApiRequest _remote = new PayApiRequest(self.Params);
                DbObject _data1 = _remote.PushPosMacPay(_orderid, _lfkey, _scrkey, _qs, _m_paymodemx, _m_paymode, _paymoney, self);
                // states in the device reply decides whether the order is updated and converted.
                // It also becomes the returned Success value.
                if (_data1.GetBoolean("states"))
                {
                    DAOrderNetPay _da = new DAOrderNetPay();
                    //修改订单支付信息
                    _da.UpdateOrderSkfs(_db, _data1.GetString("orderid"), _orderid, _paymoney, self.Params);
                    // This runs after the payment update and before conversion. It passes only the
                    // id, while CalcHrMallActSums also passes the P1009038 flag.
                    _db.Execute("proc_calc_orderpc_fcalcsums @id", new { id = _orderid });

                    PublicOrderToRetail _otr = new PublicOrderToRetail();
                    CloudDataEntity _back = _otr.OrderToRetailPC(_db, _orderid, self.Params);
                    _otr.JFHandle(_db, _back.Data, self.Params);
                    _data = _back;
                }
                _data.Success = _data1.GetBoolean("states");
                return _data;
            }
        }

        /// <summary>
        /// Opens a connection but queries nothing, and only returns Success true.
        /// </summary>
        [ApiAttr("business.order.netpay.card.get", "获取银行卡订单")]
        public CloudDataEntity GetPosMacPay()
        {
            CloudDataEntity _data = new CloudDataEntity();
            using (var _db = self.GetDbBase())
            {
                _data.Success = true;
                return _data;
            }
        }

        /// <summary>
        /// 获取支付参数
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        private DbObject GetPayKey(DbBase db)
        {
            DAOrderNetPay _da = new DAOrderNetPay();
            // The key row is looked up from the request parameters. An empty row (Count 0) throws
            // rather than being returned.
            DbObject _dbobj = _da.GetPayKey(db, self.Params);
            if (_dbobj.Count > 0)
            {
                return _dbobj;
            }
            else
            {
                throw new Exception("lfKey或scrKey为空！");
            }
        }

        /// <summary>
        /// Returns the depots listed for payment setup as JSON.
        /// </summary>
        [ApiAttr("business.order.netpay.depot.get", "查询收款信息店铺")]
        public CloudDataEntity GetNetPayInfoSetDepot()
        {
            CloudDataEntity _data = new CloudDataEntity();
            using (var _db = self.GetDbBase())
            {
                DAOrderNetPay _da = new DAOrderNetPay();
                DbArray _dbararry = _da.GetNetPayInfoSetDepot(_db, self.Params);
                _data.Data = JsonHelper.ModelToJson(_dbararry);
            }
            return _data;
        }

        /// <summary>
        /// Returns one page of operator payment settings. The page number comes from the pageindex
        /// request value, and RecordCount carries the total.
        /// </summary>
        [ApiAttr("business.order.netpay.operator.get", "查询收款信息操作员")]
        public CloudDataEntity GetNetPayInfoSetOperator()
        {
            CloudDataEntity _data = new CloudDataEntity();
            DbPageTable _dbpagetable = new DbPageTable();
            using (var _db = self.GetDbBase())
            {
                DAOrderNetPay _da2 = new DAOrderNetPay();
                _dbpagetable.PageIndex = self.Get("pageindex").ToInt32();
                _dbpagetable = _da2.GetNetPayInfoSetOperator(_db, _dbpagetable, self.Params);
                _data.Data = _dbpagetable.ToJson();
                _data.RecordCount = _dbpagetable.RecordCount;
            }
            return _data;
        }

        /// <summary>
        /// Creates or updates an operator's payment keys, with Exists_Operator choosing the path.
        /// An insert stores the id with cr_time and cr_name. An update matches user_id to the same
        /// id and stamps md_time and md_name.
        /// </summary>
        [ApiAttr("business.order.netpay.operator.edit", "修改操作员收款信息")]
        public CloudDataEntity EditNetPayInfoSetOperator()
        {
            CloudDataEntity _data = new CloudDataEntity();
            using (var _db = self.GetDbBase())
            {
                var _da = new DAOrderNetPay();
                if (!_da.Exists_Operator(_db, self.Params))
                {
                    _da.InsertNetPayInfoSetOperator(_db, new
                    {
                        id = self.Get("id").Value,
                        lf_key = self.Get("lf_key").Value,
                        scr_key = self.Get("scr_key").Value,
                        apikey = self.Get("apikey").Value,
                        signkey = self.Get("signkey").Value,//推送POS秘钥
                        cr_time = self.GetDate,
                        cr_name = self.UserName
                    });
                }
                else
                {
                    _da.EditNetPayInfoSetOperator(_db,
                        new
                        {
                            lf_key = self.Get("lf_key").Value,
                            scr_key = self.Get("scr_key").Value,
                            apikey = self.Get("apikey").Value,
                            signkey = self.Get("signkey").Value,//推送POS秘钥
                            md_time = self.GetDate,
                            md_name = self.UserName
                        },
                        new
                        {
                            user_id = self.Get("id").Value
                        }
                    );
                }
            }
            // No fields are set on the returned entity.
            return _data;
        }
    }
}
