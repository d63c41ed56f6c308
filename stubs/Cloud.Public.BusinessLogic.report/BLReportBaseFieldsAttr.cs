// Stand-in for the outside framework's BLReportBaseFieldsAttr (Cloud.Public.BusinessLogic.report):
// the style-attribute columns of a report; a plain (empty) field list.
using Cloud.Public.Entity;

namespace Cloud.Public.BusinessLogic.report
{
    public partial class BLReportBaseFieldsAttr
    {
        public CustomReportFields[] GetStyleFields(string alias, bool visible) { return new CustomReportFields[0]; }
    }
}
