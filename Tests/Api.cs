// Helpers of the tests: one API call through the start's own entry, with the SQL Server
// stand-in behind it.
using System;
using System.Collections.Generic;
using System.Linq;
using Cloud.Public;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public static class Api
    {
        /// <summary>Clears the stand-in, queues the given answers, and runs the call.</summary>
        public static CloudDataEntity Call(string api, string json = null, params DbArray[] answers)
        {
            return Call(api, json, null, answers);
        }

        /// <summary>The same, with the request adjusted first (the user, the system parameters).</summary>
        public static CloudDataEntity Call(string api, string json, Action<CloudParamEntity> adjust, params DbArray[] answers)
        {
            SqlServerStandIn.Reset();
            foreach (var rows in answers) SqlServerStandIn.QueueRows(rows);
            var request = BackEnd.Program.Request(json);
            if (adjust != null) adjust(request);
            return BackEnd.Program.Invoke(api, request);
        }

        public static List<SqlServerStandIn.Statement> Statements { get { return SqlServerStandIn.Statements; } }

        /// <summary>The statements whose SQL holds the text.</summary>
        public static List<SqlServerStandIn.Statement> Sql(string text)
        {
            return Statements.Where(s => s.Sql.Contains(text)).ToList();
        }

        /// <summary>The value bound under the name on the one statement whose SQL holds the text.</summary>
        public static object Param(string text, string name) { return Sql(text).Single().Parameters[name]; }

        public static DbArray Rows(params DbObject[] rows) { return new DbArray(rows); }
    }
}
