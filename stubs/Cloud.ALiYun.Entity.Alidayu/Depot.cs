// Stand-ins for outside types the Depot parts take from Cloud.ALiYun.Entity.Alidayu: the SMS
// platform (plain: sends nothing and answers "", not "OK"), the framework's posting of a vip
// balance bill (plain: changes nothing), and Cond, a one-column condition { name, value } that
// binds as "name = value" where a where-object is expected.
using System;
using System.Collections.Generic;
using Cloud.Public;

namespace Cloud.ALiYun.Entity.Alidayu
{
    public partial class SendSmsPlat
    {
        public string GetSmsPlat(string mobile, string accessKeyId, string accessKeySecret, string signName, string templateCode, string templateParam)
        {
            return "";
        }
    }

    public partial class DSVipBalance
    {
        public DSVipBalance(CloudParamEntity p) { }
        public void ChkAndSure(DbBase db, string id, DateTime date, string comment) { }
    }

    public partial class Cond : Dictionary<string, object>
    {
        string column;
        object current;

        public Cond() : base(StringComparer.OrdinalIgnoreCase) { }

        public string name { get { return column; } set { column = value; Rebuild(); } }
        public object value { get { return current; } set { current = value; Rebuild(); } }

        void Rebuild()
        {
            Clear();
            if (!string.IsNullOrEmpty(column)) this[column] = current;
        }
    }
}
