// Plain stand-in for SQL Server, used where the start's connection string is empty (no SQL
// Server runs here). It records each statement with its bound parameters and, as SQL Server does,
// refuses one that reads an @name neither bound nor declared in the batch; it answers a query
// with one result set per SELECT that returns rows to the client, each with no rows, and a
// statement with 0 rows affected. Only a test's own call (QueueRows) may queue rows for it to
// answer the next result sets with.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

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
                var statement = new Statement { Sql = sql, Parameters = parameters ?? new Dictionary<string, object>() };
                statements.Add(statement);
                var code = Code(sql);
                var unbound = Unbound(code, statement.Parameters).FirstOrDefault();
                if (unbound != null) throw new DataException("Must declare the scalar variable \"@" + unbound + "\".");
                if (!query) return Tuple.Create((DataSet)null, 0);
                var set = new DataSet();
                for (int i = Math.Max(1, ResultSets(code)); i > 0; i--)
                    set.Tables.Add(DbFactory.ToTable(answers.Count > 0 ? answers.Dequeue() : new DbArray()));
                return Tuple.Create(set, set.Tables[0].Rows.Count);
            }
        }

        static readonly string[] StatementWords = { "select", "insert", "update", "delete", "merge", "set", "declare", "if", "else", "while",
            "begin", "end", "exec", "execute", "create", "drop", "alter", "truncate", "return", "print", "with", "open", "fetch", "close",
            "deallocate", "commit", "rollback", "raiserror", "throw", "goto", "break", "continue" };

        static readonly Regex DeclaredName = new Regex(@"\G\s*@(\w+)"), Word = new Regex(@"\G\w+");

        /// <summary>The batch with its string literals and comments blanked out.</summary>
        static string Code(string sql)
        {
            return Regex.Replace(sql ?? "", @"'(?:[^']|'')*'|--[^\n]*|/\*.*?\*/", " ", RegexOptions.Singleline);
        }

        /// <summary>The @names the batch reads that are neither bound nor declared in it; @@names
        /// and a procedure's own parameter names (exec proc @p = …) are no variables.</summary>
        static IEnumerable<string> Unbound(string code, Dictionary<string, object> parameters)
        {
            var known = new HashSet<string>(parameters.Keys.Select(k => k.TrimStart('@')), StringComparer.OrdinalIgnoreCase);
            foreach (Match d in Regex.Matches(code, @"\bdeclare\s+", RegexOptions.IgnoreCase))
                for (int i = d.Index + d.Length; ;)
                {
                    var name = DeclaredName.Match(code, i);
                    if (!name.Success) break;
                    known.Add(name.Groups[1].Value);
                    i = NextInList(code, i + name.Length);
                    if (i < 0) break;
                }
            code = Regex.Replace(code, @"\bexec(?:ute)?\s+[\w.\[\]]+[^;]*", e => Regex.Replace(e.Value, @"(?<![@\w])@\w+\s*=(?!=)", " "), RegexOptions.IgnoreCase);
            return Regex.Matches(code, @"(?<![@\w])@(\w+)").Cast<Match>().Select(m => m.Groups[1].Value).Where(n => !known.Contains(n)).Distinct();
        }

        /// <summary>After a declared name: where the next name of the same DECLARE list stands
        /// (after a comma outside parentheses), or -1 where the declaration ends.</summary>
        static int NextInList(string code, int i)
        {
            for (int depth = 0; i < code.Length; i++)
            {
                char c = code[i];
                if (c == '(') depth++;
                else if (c == ')') depth--;
                else if (depth == 0 && c == ',') return i + 1;
                else if (depth == 0 && c == ';') return -1;
                else if (depth == 0 && char.IsLetter(c) && (i == 0 || !char.IsLetterOrDigit(code[i - 1]) && "_@#".IndexOf(code[i - 1]) < 0))
                {
                    var word = Word.Match(code, i).Value;
                    if (StatementWords.Contains(word.ToLowerInvariant())) return -1;
                    i += word.Length - 1;
                }
            }
            return -1;
        }

        /// <summary>How many SELECTs of the batch return rows to the client: those outside
        /// parentheses that neither feed an INSERT or a cursor, assign variables, fill a table
        /// (SELECT … INTO), nor continue a UNION, EXCEPT or INTERSECT.</summary>
        static int ResultSets(string code)
        {
            var words = new List<string>();
            int depth = 0;
            foreach (Match t in Regex.Matches(code, @"[()]|@?@?\w+|[^\s\w()]"))
            {
                if (t.Value == "(") { if (depth++ == 0) words.Add("()"); }
                else if (t.Value == ")") depth--;
                else if (depth == 0) words.Add(t.Value.ToLowerInvariant());
            }
            int count = 0;
            for (int i = 0; i < words.Count; i++)
            {
                if (words[i] != "select") continue;
                var before = words.Take(i).Reverse().SkipWhile(w => w == "all" || w == "distinct");
                var previous = before.FirstOrDefault();
                if (previous == "union" || previous == "except" || previous == "intersect" || previous == "for") continue;
                var opener = before.FirstOrDefault(w => StatementWords.Contains(w) && w != "set" || w == "values" || w == ";");
                if (opener == "insert") continue;
                var rest = words.Skip(i + 1).TakeWhile(w => w != "from" && w != ";" && (w == "else" || w == "end" || !StatementWords.Contains(w))).ToList();
                int k = 0;
                while (k < rest.Count && (rest[k] == "top" || rest[k] == "distinct" || rest[k] == "()" || k > 0 && rest[k - 1] == "top")) k++;
                if (k + 1 < rest.Count && rest[k].StartsWith("@") && !rest[k].StartsWith("@@") && rest[k + 1] == "=") continue;
                if (rest.Contains("into")) continue;
                count++;
            }
            return count;
        }
    }
}
