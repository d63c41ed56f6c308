/*
 * Holds the fields of one log entry for a CDP interface call: a type name and an integer status,
 * the API id and code, the call's parameter and result, a result code, a plan type, a shop code
 * and a plan id. The constructors fill more and more of the leading fields, and the remaining
 * properties are set through their public setters.
 */
namespace BRARINO.Vip.DataAccess
{
    /// <summary>
    /// CDP接口记录日志参数
    /// </summary>
    public class CDPAPI_LogMsg
    {
        public string typename { get; set; }

        public int status { get; set; }

        public string ApiID { get; set; }

        /// <summary>
        /// 接口编码
        /// </summary>
        public string ApiCode { get; set; }

        public object ApiParam { get; set; }

        /// <summary>
        /// 返回结果
        /// </summary>
        public object ApiResult { get; set; }

        public string ResultCode { get; set; }

        public int PlanType { get; set; }

        /// <summary>
        /// 门店编码
        /// </summary>
        public string ShopCode { get; set; }

        /// <summary>
        /// 计划MsgID
        /// </summary>
        public string PlanId { get; set; }

        public CDPAPI_LogMsg()
        {
        }

        public CDPAPI_LogMsg(string _typename, int _status)
        {
            this.typename = _typename;
            this.status = _status;
        }

        /// <summary>
        /// The result arrives as a string but is stored in the object-typed ApiResult. ApiParam,
        /// ResultCode, PlanType, ShopCode and PlanId keep their defaults (null or 0) in every
        /// constructor.
        /// </summary>
        public CDPAPI_LogMsg(string _typename, int _status, string _ApiResult)
        {
            this.typename = _typename;
            this.status = _status;
            this.ApiResult = _ApiResult;
        }

        public CDPAPI_LogMsg(string _typename, int _status, string _ApiResult, string _ApiID)
        {
            this.typename = _typename;
            this.status = _status;
            this.ApiResult = _ApiResult;
            this.ApiID = _ApiID;
        }

        public CDPAPI_LogMsg(string _typename, int _status, string _ApiResult, string _ApiID, string _ApiCode)
        {
            this.typename = _typename;
            this.status = _status;
            this.ApiResult = _ApiResult;
            this.ApiID = _ApiID;
            this.ApiCode = _ApiCode;
        }
    }

}
