// Stand-in for the outside framework's DbFactory (Cloud.Public): a stored procedure called with a
// list of SqlParameter (the promotion run), bound by the parameters' names like the other forms.
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace Cloud.Public
{
    public partial class DbFactory
    {
        public int ExecuteProc(string procedure, IEnumerable<SqlParameter> parameters)
        {
            return ExecuteProc(procedure, parameters.ToDictionary(p => p.ParameterName.TrimStart('@'), p => p.Value));
        }
    }
}
