// Stand-in for the outside framework's DbObject (Cloud.Public): one named value added as a whole.
namespace Cloud.Public
{
    public partial class DbObject
    {
        public void Add(Cloud.Domain.BusinessLogic.business.KeyValue value) { this[value.Key] = value.Value; }
    }
}
