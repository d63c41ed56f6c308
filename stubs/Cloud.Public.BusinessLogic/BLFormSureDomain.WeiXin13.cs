// Stand-in for the outside framework's approval of return applications, received sales and retail
// (BLFormSureDomain): the framework's own business logic. Plain stand-in: it changes nothing.
using System;
using Cloud.Public.Entity;

namespace Cloud.Domain.BusinessLogic
{
    public partial class BLFormSureDomain
    {
        public void ChkSureOutIndentSQ(EnumFormSureType type, string id, DateTime date, string comment) { }
        public void ChkSureSellGet(EnumFormSureType type, string id, DateTime date, string comment) { }
    }
}
