/*
 * Holds one API log entry: a type name, an integer status, and an optional identifier, code,
 * parameter and result. These are filled either through constructors that take more arguments in
 * turn or through the settable properties.
 */
using System.Data.SqlClient;
using Cloud.Public.Entity;
using Cloud.Public;

namespace BRARINO.Quota.DataAccess
{
    /// <summary>
    /// API日志
    /// </summary>
    public class API_LogMsg
    {
        public API_LogMsg()
        {        
        }

        /// <summary>
        /// Members not passed here keep their defaults, so ApiID, ApiCode, ApiParam and ApiResult
        /// stay null.
        /// </summary>
        public API_LogMsg(string _typename,int _status)
        {
            typename = _typename;
            status = _status;
        }

        /// <summary>
        /// ApiParam and ApiResult are declared as object, so these constructors store strings in
        /// them, while code that uses the properties may assign any object.
        /// </summary>
        public API_LogMsg(string _typename, int _status,string _ApiParam, string _ApiResult)
        {            
            typename = _typename;
            status = _status;
            ApiParam = _ApiParam;
            ApiResult = _ApiResult;
        }
        public API_LogMsg(string _typename, int _status, string _ApiID, string _ApiParam, string _ApiResult)
        {
            typename = _typename;
            status = _status;
            ApiID = _ApiID;
            ApiParam = _ApiParam;
            ApiResult = _ApiResult;
        }
        /// <summary>
        /// This is the only overload that sets ApiCode, and every shorter overload leaves it null.
        /// </summary>
        public API_LogMsg(string _typename, int _status, string _ApiID, string _ApiCode, string _ApiParam, string _ApiResult)
        {
            typename = _typename;
            status = _status;
            ApiID = _ApiID;
            ApiCode = _ApiCode;
            ApiParam = _ApiParam;
            ApiResult = _ApiResult;
        }

        /// <summary>
        /// 数据类型
        /// </summary>
        public string typename { get; set; }
        /// <summary>
        /// 状态
        /// </summary>
        public int status { get; set; }
        /// <summary>
        /// 编号
        /// </summary>
        public string ApiID { get; set; }
        /// <summary>
        /// 单号
        /// </summary>
        public string ApiCode { get; set; }
        /// <summary>
        /// 参数
        /// </summary>
        public object ApiParam { get; set; }
        /// <summary>
        /// 返回值
        /// </summary>
        public object ApiResult { get; set; }


    }

}
