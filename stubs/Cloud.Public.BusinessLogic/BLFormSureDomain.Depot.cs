// Plain stand-in for the outside framework's approval of bills (Cloud.Domain.BusinessLogic),
// more members: approval of a move plan. The framework's own logic: changes nothing.
using System;
using Cloud.Public.Entity;

namespace Cloud.Domain.BusinessLogic
{
    public partial class BLFormSureDomain
    {
        public void ChkSureMovePlan(EnumFormSureType type, string id, DateTime date, string comment) { }
    }
}
