// Plain stand-in for SQL Server, used where the start's connection string is empty (no SQL
// Server runs here). It records each statement with its bound parameters, answers a query with
// no rows and a statement with 0 rows affected; only a test's own call (QueueRows) may queue
// rows for it to answer the next query with.
using System;
using System.Collections.Generic;
using System.Data;

namespace Cloud.Public
{
    public static partial class SqlServerStandIn
    {
        public partial class Statement
        {
            public string Sql { get; set; }
            public Dictionary<string, object> Parameters { get; set; }
            public override string ToString()
            {
                var text = Sql;
                foreach (var kv in Parameters) text += "\n    @" + kv.Key + " = " + JsonHelper.ModelToJson(kv.Value);
                return text;
            }
        }

        static readonly object Gate = new object();
        static readonly List<Statement> statements = new List<Statement>();
        static readonly Queue<DbArray> answers = new Queue<DbArray>();

        /// <summary>Every statement that reached the stand-in, in order.</summary>
        public static List<Statement> Statements
        {
            get { lock (Gate) return new List<Statement>(statements); }
        }

        /// <summary>Queues the rows that the next query is answered with (for tests only).</summary>
        public static void QueueRows(DbArray rows)
        {
            lock (Gate) answers.Enqueue(rows ?? new DbArray());
        }

        public static void Reset()
        {
            lock (Gate) { statements.Clear(); answers.Clear(); }
        }

        internal static Tuple<DataSet, int> Run(string sql, Dictionary<string, object> parameters, bool query)
        {
            lock (Gate)
            {
                statements.Add(new Statement { Sql = sql, Parameters = parameters ?? new Dictionary<string, object>() });
                if (!query) return Tuple.Create((DataSet)null, 0);
                var rows = answers.Count > 0 ? answers.Dequeue() : new DbArray();
                var set = new DataSet();
                set.Tables.Add(DbFactory.ToTable(rows));
                return Tuple.Create(set, rows.Count);
            }
        }
    }
}
