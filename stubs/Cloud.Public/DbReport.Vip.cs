// Stand-in for the outside framework's report database DbReport (Cloud.Public.Entity): callers
// that work on the report database through a DbBase variable get a DbBase on the report
// database's connection string.
using Cloud.Public;

namespace Cloud.Public
{
    public partial class DbBase
    {
        internal DbBase(string name) : base(name) { }
    }
}

namespace Cloud.Public.Entity
{
    public partial class DbReport
    {
        public static implicit operator DbBase(DbReport db) { return new DbBase("DbReport"); }
    }
}
