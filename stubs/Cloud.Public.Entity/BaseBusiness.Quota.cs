// Stand-in for the outside framework's BaseBusiness (Cloud.Public.Entity), the forms the Quota parts
// call beside the others: the parameter checks with the kind of error named by EnumCheckError.
using Cloud.Public.BusinessLogic.form;

namespace Cloud.Public.Entity
{
    public partial class BaseBusiness
    {
        public void CheckStringParams(string title, object value, bool required, EnumCheckError error) { CheckStringParams(title, value, required); }
        public void CheckIntParams(string title, object value, bool required, EnumCheckError error) { CheckIntParams(title, value, required); }
    }
}
