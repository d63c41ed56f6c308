// Stand-ins for the outside framework's helpers of Cloud.Public.Entity that the member (Vip)
// handlers call: a list of grid columns, the approval request of a bill, the system log, the SMS
// record writer, depot parameters, a key maker, and plain enums/constants. The log, the SMS record
// and the depot parameters are the framework's own business: plain stand-ins that change nothing.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Cloud.Public;

namespace Cloud.Public.Entity
{
    /// <summary>The columns of a grid, as the front end receives them.</summary>
    public partial class CloudFieldList : List<CloudFieldEntity>
    {
        public void AddFields(params CloudFieldEntity[] fields) { AddRange(fields); }
    }


    public static partial class LogHelper2
    {
        public static void AddSysLog(string name, object param, string result, int status) { }
        public static void AddSysLog1(string name, string code, string param, string result, string message, int status) { }
    }



    /// <summary>Makes a key from a text (a hex digest), e.g. the Redis key of a mobile number.</summary>
    public partial class AesHelp
    {
        public string Eecode(string text)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""))).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>The parameters set on a depot; none here.</summary>
    public static partial class myHelper
    {
        public static DbObject GetDepotParams(DbFactory db, string depotId) { return new DbObject(); }
    }

    /// <summary>A depot's own parameters as the framework keeps them (cached in Redis there); empty here.</summary>
    public static partial class SystemParamsHelper
    {
        public static DbObject GetRdsDepotParams(DbBase db, string depot_id) { return new DbObject(); }
    }

    public static partial class enum_u_retail_d_type
    {
        public const int 单品 = 0;
    }

    public enum enum_vip_upset_d_type { degrading, upgrade, ticket }
}

namespace Cloud.Public.Entity.common
{
    public static partial class yesNo
    {
        public const int No = 0, Yes = 1;
    }
}

namespace Cloud.Public.DataAccess
{
    public static partial class ApiReturnStateType
    {
        public const int ParamIsNull = 301;
    }
}

namespace Cloud.Public.BusinessLogic.RabbitMQ
{
    public static partial class UsingStatusType
    {
        public const int DEFAULT = 1;
    }
}
