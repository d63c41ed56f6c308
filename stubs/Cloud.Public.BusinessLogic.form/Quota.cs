// Plain stand-ins for the outside framework's bill checks (Cloud.Public.BusinessLogic.form) that
// the Quota parts call: bill-state, depot-lock and box checks, merchant-account recalculation, and
// their enums. That logic is the framework's own business domain: the checks pass and nothing
// changes.
using System;
using Cloud.Public;

namespace Cloud.Public.BusinessLogic.form
{
    public enum EnumCheckError { NullOrEmpty }
    public enum EnumCAccount { Customer }
    public enum EnumRabbitMQSolveStates { success, emptyArray, failure }

    public partial class BLFormCheckPublic
    {
        public BLFormCheckPublic(CloudParamEntity p) { }
        public void CheckBillStates(DbBase db, string id) { }
    }

    public partial class BLFormCheckDomain
    {
        /// <summary>True when the depot is locked for that date (never, here).</summary>
        public bool CheckDepotLock(DbBase db, string depot_id, DateTime date) { return false; }
    }

    public partial class BLFormTmBoxPublic
    {
        public void BatchDel(DbBase db, string id) { }
    }

    public partial class BLMerchantAccount
    {
        public void CalcMerchantAccount(DbBase db, string merchant_id) { }
    }

    /// <summary>The retail bill's list columns: a plain field list.</summary>
    public partial class DAQuotaGridColumns
    {
        public System.Collections.Generic.List<CloudFieldEntity> GetRetailqFields() { return new System.Collections.Generic.List<CloudFieldEntity>(); }
    }
}
