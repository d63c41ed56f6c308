// Plain stand-in for the outside framework's approval domain (Cloud.Domain.BusinessLogic):
// approving/posting a transfer plan is the framework's own logic; this call changes nothing.
using System;

namespace Cloud.Domain.BusinessLogic
{
    public partial class BLFormSureDomain
    {
        public void ChkSureMovePlan(Cloud.Public.Entity.EnumFormSureType type, string id, DateTime date, string comment) { }
    }
}
