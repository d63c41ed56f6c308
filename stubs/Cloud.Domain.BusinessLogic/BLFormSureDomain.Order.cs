// Further calls of the outside framework's approval domain (see Domain.cs): a plain stand-in that
// changes nothing.
using System;
using Cloud.Public.Entity;

namespace Cloud.Domain.BusinessLogic
{
    public partial class BLFormSureDomain
    {
        public void ChkSureRetail(EnumFormSureType type, string id, DateTime date, string comment = "") { }
    }
}
