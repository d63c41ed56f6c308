// Stand-ins for the outside framework's field-list classes (Cloud.Public.DataAccess.fields) that the
// Quota parts call: plain (empty) field lists of the query and reference screens.
using System.Collections.Generic;
using Cloud.Public;

namespace Cloud.Public.DataAccess.fields
{
    public partial class DAFieldsQuota
    {
        public List<CloudFieldEntity> GetQuotaqFields() { return new List<CloudFieldEntity>(); }
        public List<CloudFieldEntity> GetSellqFields() { return new List<CloudFieldEntity>(); }
        public List<CloudFieldEntity> GetSellPcikqFields() { return new List<CloudFieldEntity>(); }
        public List<CloudFieldEntity> GetSellJhqFields() { return new List<CloudFieldEntity>(); }
    }

    public partial class DAFieldsRefbill
    {
        public List<CloudFieldEntity> GetInventoryFromInventoryTz() { return new List<CloudFieldEntity>(); }
        public List<CloudFieldEntity> GetQuotaFromIndent() { return new List<CloudFieldEntity>(); }
        public List<CloudFieldEntity> GetSellFromQuota() { return new List<CloudFieldEntity>(); }
    }

    /// <summary>The reference screens' in-memory table columns, as JSON text.</summary>
    public partial class DAMemTableFields
    {
        public string GetRefInventoryFromInventoryTzFields() { return "[]"; }
        public string GetRefQuotaFromIndentFields() { return "[]"; }
        public string GetRefSellFromQuotaFields() { return "[]"; }
    }

    public partial class DAFieldsInventory
    {
        public List<CloudFieldEntity> GetInventorycyFields(bool viewCost) { return new List<CloudFieldEntity>(); }
        public List<CloudFieldEntity> GetInventoryFieldsPower(string viewCost) { return new List<CloudFieldEntity>(); }
        public List<CloudFieldEntity> GetInventoryNoHandleFields() { return new List<CloudFieldEntity>(); }
        public List<CloudFieldEntity> GetInventorytzFields() { return new List<CloudFieldEntity>(); }
    }
}
