// Stand-in for the outside framework's database access (Cloud.Public): DbFactory and the
// databases derived from it. Builds the SQL of Insert/Update/Delete/paging from a table name and
// an object, binds @name parameters from anonymous objects, DbObject or CloudParamEntity, runs
// transactions, and turns rows into DbObject/DbArray/DataTable. It runs on SQL Server through
// System.Data.SqlClient with the connection string of the start's config under the database's
// name; where that setting is empty, SqlServerStandIn answers in the server's place.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Cloud.Public.BusinessLogic.domain;
using Cloud.Public.Entity;

namespace Cloud.Public
{
    public class DbFactory : IDisposable
    {
        readonly string connectionString;
        SqlConnection connection;
        SqlTransaction transaction;
        bool standInTransaction;
        readonly Dictionary<string, object> extraParameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public DbFactory() : this("DbBase") { }

        protected DbFactory(string name)
        {
            var setting = ConfigurationManager.ConnectionStrings[name];
            connectionString = setting == null ? "" : setting.ConnectionString;
            var builder = new SqlConnectionStringBuilder(connectionString);
            Database = string.IsNullOrEmpty(builder.InitialCatalog) ? name.ToLowerInvariant() : builder.InitialCatalog;
        }

        /// <summary>The name of this database, as other databases' SQL refers to it.</summary>
        public string Database { get; private set; }

        bool StandIn { get { return string.IsNullOrWhiteSpace(connectionString); } }

        public T As<T>() where T : DbFactory { return (T)this; }

        // ---- transactions ----
        public void BeginTransaction()
        {
            if (StandIn) { standInTransaction = true; SqlServerStandIn.Run("begin transaction", null, false); return; }
            Open();
            transaction = connection.BeginTransaction();
        }

        public void BeginCommittableTransaction() { BeginTransaction(); }

        public void Commit()
        {
            if (StandIn)
            {
                if (standInTransaction) SqlServerStandIn.Run("commit transaction", null, false);
                standInTransaction = false;
                return;
            }
            if (transaction != null) transaction.Commit();
            transaction = null;
        }

        public void CommitTransaction() { Commit(); }

        public void Rollback()
        {
            if (StandIn)
            {
                if (standInTransaction) SqlServerStandIn.Run("rollback transaction", null, false);
                standInTransaction = false;
                return;
            }
            if (transaction != null) transaction.Rollback();
            transaction = null;
        }

        public void Dispose()
        {
            Rollback();
            if (connection != null) connection.Dispose();
            connection = null;
        }

        // ---- plain SQL ----
        public int Execute(string sql) { return Execute(sql, null); }

        public int Execute(string sql, object param)
        {
            return Run(sql, param, false).Item2;
        }

        public int ExecuteProc(string procedure, object param)
        {
            var values = Parameters(param);
            var sql = "exec " + procedure + " " + string.Join(", ", values.Keys.Select(k => "@" + k + "=@" + k));
            return Execute(sql.TrimEnd(), values);
        }

        public DbArray Query(string sql) { return Query(sql, null); }

        public DbArray Query(string sql, object param) { return ToArray(QueryTable(sql, param)); }

        public DataTable QueryTable(string sql) { return QueryTable(sql, null); }

        public DataTable QueryTable(string sql, object param)
        {
            var set = Run(sql, param, true).Item1;
            return set.Tables.Count > 0 ? set.Tables[0] : new DataTable();
        }

        public DataSet QueryDataSet(string sql, object param)
        {
            return Run(sql, param, true).Item1;
        }

        public DbObject QueryItem(string sql) { return QueryItem(sql, null); }

        public DbObject QueryItem(string sql, object param)
        {
            var rows = Query(sql, param);
            return rows.Count > 0 ? rows[0] : new DbObject();
        }

        public bool ExistsSql(string sql) { return ExistsSql(sql, null); }

        public bool ExistsSql(string sql, object param) { return Query(sql, param).Count > 0; }

        public int GetRowsCount(string sql) { return Query(sql).Count; }

        /// <summary>The first row of a query, or of the table whose key columns match; null when there is none.</summary>
        public DbObject Single(string sqlOrTable, object where)
        {
            var w = Parameters(where);
            var rows = IsTableName(sqlOrTable) ? Query("select top 1 * from " + sqlOrTable + Where(w, ""), w) : Query(sqlOrTable, where);
            return rows.Count > 0 ? rows[0] : null;
        }

        public bool Exists(string table, object where)
        {
            var w = Parameters(where);
            return ExistsSql("select 1 from " + table + Where(w, ""), w);
        }

        public DbObject Single(string sql) { return Single(sql, null); }

        public bool ExistsSql(string sql, params DbPara[] paras) { return ExistsSql(sql, (object)paras); }

        public int ExecuteProc(string procedure, IEnumerable<SqlParameter> parameters)
        {
            return ExecuteProc(procedure, parameters.ToDictionary(p => p.ParameterName.TrimStart('@'), p => p.Value));
        }

        // ---- table statements ----
        public int Insert(string table, object data)
        {
            var values = Parameters(data);
            var sql = "insert into " + table + " (" + string.Join(", ", values.Keys) + ") values (" + string.Join(", ", values.Keys.Select(k => "@" + k)) + ")";
            return Execute(sql, values);
        }

        public void InsertDbArry(string table, DbArray rows)
        {
            if (rows == null) return;
            foreach (var row in rows) Insert(table, row);
        }

        public int Update(string table, object data, object where)
        {
            var values = Parameters(data);
            var w = Parameters(where);
            var all = new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase);
            foreach (var kv in w) all["w_" + kv.Key] = kv.Value;
            var sql = "update " + table + " set " + string.Join(", ", values.Keys.Select(k => k + "=@" + k)) + Where(w, "w_");
            return Execute(sql, all);
        }

        public int Delete(string table, object where)
        {
            var w = Parameters(where);
            return Execute("delete from " + table + Where(w, ""), w);
        }

        // ---- paging ----
        public DbPageTable PageQuery(DbPageTable pt, object param)
        {
            var values = Parameters(param);
            int size = pt.PageSize > 0 ? pt.PageSize : 20;
            int index = pt.PageIndex > 0 ? pt.PageIndex : 1;
            values["page_from"] = (index - 1) * size + 1;
            values["page_to"] = index * size;
            string order = string.IsNullOrEmpty(pt.PrimaryKey) ? "(select 0)" : pt.PrimaryKey;
            string sql = "select * from (select row_number() over (order by " + order + ") as row_num, count(1) over () as record_count, t.* from (\r\n"
                + pt.Sql + "\r\n) t) p where row_num between @page_from and @page_to order by row_num";
            var rows = Query(sql, values);
            pt.RecordCount = rows.Count > 0 && rows[0].ContainsKey("record_count") ? rows[0].GetInt32("record_count") : rows.Count;
            pt.Data = rows;
            return pt;
        }

        /// <summary>Runs the page's SQL into a temporary table (@@temptable), then pages over it.</summary>
        public DbPageTable PageExecTempTable(DbPageTable pt, object param)
        {
            if (string.IsNullOrEmpty(pt.MainTempTable)) pt.MainTempTable = "#t" + Guid.NewGuid().ToString("N").Substring(0, 12);
            Execute(pt.Sql.Replace("@@temptable", pt.MainTempTable), param);
            var paged = new DbPageTable { PageIndex = pt.PageIndex, PageSize = pt.PageSize, PrimaryKey = pt.PrimaryKey, Sql = "select * from " + pt.MainTempTable };
            PageQuery(paged, param);
            pt.RecordCount = paged.RecordCount;
            pt.Data = paged.Data;
            return pt;
        }

        // ---- parameters ----
        public void AddParameterKeyList(string name, DataTable table) { extraParameters[name.TrimStart('@')] = table; }

        public void ClearParameters() { extraParameters.Clear(); }

        /// <summary>The named values of an anonymous object, a DbObject, a CloudParamEntity, a dictionary,
        /// or an array of these (a later value of a name wins).</summary>
        public static Dictionary<string, object> Parameters(object param)
        {
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (param == null || param is string) return values;
            if (param is CloudParamEntity)
            {
                foreach (var item in ((CloudParamEntity)param).Items) values[item.Key] = item.Value;
            }
            else if (param is IDictionary<string, object>)
            {
                foreach (var kv in (IDictionary<string, object>)param) values[kv.Key] = kv.Value;
            }
            else if (param is object[])
            {
                foreach (var part in (object[])param)
                    foreach (var kv in Parameters(part)) values[kv.Key] = kv.Value;
            }
            else if (param is IEnumerable<CloudParameter>)
            {
                foreach (var item in (IEnumerable<CloudParameter>)param) values[item.Key] = item.Value;
            }
            else
            {
                foreach (var prop in param.GetType().GetProperties())
                    if (prop.GetIndexParameters().Length == 0) values[prop.Name] = prop.GetValue(param, null);
            }
            return values;
        }

        static string Where(Dictionary<string, object> where, string prefix)
        {
            return where.Count == 0 ? "" : " where " + string.Join(" and ", where.Keys.Select(k => k + "=@" + prefix + k));
        }

        static bool IsTableName(string s) { return Regex.IsMatch(s.Trim(), @"^[\w\.\[\]#@]+$"); }

        static readonly Regex DbName = new Regex(@"@@(db[a-z]+)\b");
        static readonly Regex ParamName = new Regex(@"(?<![@\w])@(\w+)");

        /// <summary>Runs one statement; returns the rows of a query and the rows a statement affected.</summary>
        Tuple<DataSet, int> Run(string sql, object param, bool query)
        {
            sql = DbName.Replace(sql, m => DatabaseName(m.Groups[1].Value));
            var all = Parameters(param);
            foreach (var kv in extraParameters) all[kv.Key] = kv.Value;
            var used = new HashSet<string>(ParamName.Matches(sql).Cast<Match>().Select(m => m.Groups[1].Value), StringComparer.OrdinalIgnoreCase);
            if (param is ISingleValue) foreach (var name in used) all[name] = ((ISingleValue)param).Value;
            var bound = all.Where(kv => used.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
            if (StandIn) return SqlServerStandIn.Run(sql, bound, query);

            Open();
            using (var cmd = new SqlCommand(sql, connection, transaction))
            {
                foreach (var kv in bound)
                {
                    var p = cmd.Parameters.AddWithValue("@" + kv.Key, kv.Value ?? DBNull.Value);
                    if (kv.Value is DataTable) p.SqlDbType = SqlDbType.Structured;
                }
                if (!query) return Tuple.Create((DataSet)null, cmd.ExecuteNonQuery());
                var set = new DataSet();
                using (var adapter = new SqlDataAdapter(cmd)) adapter.Fill(set);
                return Tuple.Create(set, set.Tables.Count > 0 ? set.Tables[0].Rows.Count : 0);
            }
        }

        static string DatabaseName(string name)
        {
            var setting = ConfigurationManager.ConnectionStrings[name];
            if (setting != null && !string.IsNullOrWhiteSpace(setting.ConnectionString))
                return new SqlConnectionStringBuilder(setting.ConnectionString).InitialCatalog;
            return name;
        }

        void Open()
        {
            if (connection != null) return;
            connection = new SqlConnection(connectionString);
            connection.Open();
        }

        public static DbArray ToArray(DataTable table)
        {
            var rows = new DbArray();
            if (table == null) return rows;
            foreach (DataRow row in table.Rows)
            {
                var obj = new DbObject();
                foreach (DataColumn col in table.Columns) obj[col.ColumnName] = row[col] is DBNull ? null : row[col];
                rows.Add(obj);
            }
            return rows;
        }

        public static DataTable ToTable(IEnumerable<DbObject> rows)
        {
            var table = new DataTable();
            foreach (var row in rows)
            {
                foreach (var kv in row)
                    if (!table.Columns.Contains(kv.Key))
                        table.Columns.Add(kv.Key, kv.Value == null ? typeof(object) : kv.Value.GetType());
                var r = table.NewRow();
                foreach (var kv in row) r[kv.Key] = kv.Value ?? DBNull.Value;
                table.Rows.Add(r);
            }
            return table;
        }
    }

    public partial class DbBase : DbFactory
    {
        public DbBase() : base("DbBase") { }
    }

    public partial class DbLog : DbFactory
    {
        public DbLog() : base("DbLog") { }
    }

    public partial class DbLabel : DbFactory
    {
        public DbLabel() : base("DbLabel") { }
    }

    public partial class DbPower : DbFactory
    {
        public DbPower() : base("DbPower") { }
    }
}

namespace Cloud.Public.Entity
{
    public partial class DbStock : DbFactory
    {
        public DbStock() : base("DbStock") { }
    }

    public partial class DbReport : DbFactory
    {
        public DbReport() : base("DbReport") { }
    }

    public partial class DbMaster : DbFactory
    {
        public DbMaster() : base("DbMaster") { }
    }

    public partial class DbTemp : DbFactory
    {
        public DbTemp() : base("DbTemp") { }
    }
}
