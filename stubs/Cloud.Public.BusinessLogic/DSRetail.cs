// Plain stand-in for the outside framework's retail-bill logic DSRetail (Cloud.Public.BusinessLogic):
// approval, posting, lines, payments and totals of a retail bill. That logic is the framework's own
// business domain: these calls change nothing (the editing check passes).
using System;
using Cloud.Public;

namespace Cloud.Public.BusinessLogic
{
    public partial class DSRetail
    {
        public DSRetail(CloudParamEntity p) { }
        public bool P1009038 { get; set; }
        public void CheckEditing(DbBase db, string code) { }
        public void RefreshSummary(DbBase db, string code) { }
        public void CalcSums(DbBase db, string code) { }
        public void ChkSure(DbBase db, string code, DateTime date, string comment) { }
        public void Sure(DbBase db, string code, DateTime date, string comment) { }
        public void UnChksure(DbBase db, string code) { }
        public void UnSure(DbBase db, string code) { }
        public void AddSubObj(DbBase db, object data) { }
        public void AddStyleObj(DbBase db, object data) { }
        public void AddEmpObj(DbBase db, object data) { }
        public void EditSub(DbBase db, object data, object where) { }
        public void DelSubFromId(DbBase db, string id) { }
    }
}
