// Stand-ins for the outside framework's domain helpers (Cloud.Public.Domain) that the Quota parts
// call: the company name, report bands and plain report field lists.
using System.Collections.Generic;
using Cloud.Public;
using Cloud.Public.Entity;

namespace Cloud.Public.Domain
{
    public partial class BLSystem
    {
        /// <summary>The company name of the system settings (setting CompanyName of the start's config).</summary>
        public string CompanyName(DbFactory db) { return ConfigHelper.GetValue("CompanyName"); }
    }

    /// <summary>One header band of a report: id, name, caption.</summary>
    public partial class CustomReportBand
    {
        public CustomReportBand(int id, string name, string title) { Id = id; Name = name; Title = title; }
        public int Id { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
    }

    public partial class CustomReportBandArray : List<CustomReportBand> { }

    public partial class CustomReportFieldsList : List<CustomReportFields> { }
}

namespace Cloud.Public.Domain.business
{
    /// <summary>The result of a bill check: tag 0 passes, otherwise tagMsg says why.</summary>
    public partial class FormCheckCommon
    {
        public int tag { get; set; }
        public string tagMsg { get; set; }
    }

    /// <summary>Plain stand-in for the framework's bill checks: every check passes.</summary>
    public partial class BLFormCheckCommon
    {
        public BLFormCheckCommon(CloudParamEntity p) { }
        public void CheckLockzmDate(DbBase db, string depot_id, System.DateTime date) { }
        public FormCheckCommon GetQuota(DbBase db, string id) { return new FormCheckCommon { tag = 0, tagMsg = "" }; }
    }
}
