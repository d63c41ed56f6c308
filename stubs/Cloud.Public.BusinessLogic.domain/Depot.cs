// Stand-ins for outside types of Cloud.Public.BusinessLogic.domain used by the Depot parts: the
// refresh of bill summaries (plain: the framework's own logic, changes nothing), the message id
// of a bill-number check, and the approval states of a pre-sale bill (-1 not passed, 1 in
// approval, as the bill's states column reads elsewhere in the code).
using Cloud.Public;

namespace Cloud.Public.BusinessLogic.domain
{

    public static partial class StringFormCheckType
    {
        public const int 单号 = 301;
    }

    public enum EnumSureStatus
    {
        不通过 = -1, 审批或执行中 = 1
    }
}
