// Stand-in for the outside framework's SqlBuilderEntity (Cloud.Public.Entity): builds one batch
// of SQL on a database. @@temptable in the batch stands for the builder's own temporary table
// (TableName); the AddPower* calls first fill the user's permission rows into #dpt, #sty, ...
// The request's parameters, when given, are bound beside the call's own.
using System.Collections.Generic;
using System.Data;
using System.Text;
using Cloud.Public;

namespace Cloud.Public.Entity
{
    public partial class SqlBuilderEntity
    {
        readonly DbFactory db;
        readonly CloudParamEntity param;

        public SqlBuilderEntity(DbFactory db) : this(db, null) { }

        public SqlBuilderEntity(DbFactory db, CloudParamEntity p)
        {
            this.db = db;
            param = p;
            Sql = new StringBuilder();
            TableName = "#t" + System.Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        public StringBuilder Sql { get; private set; }

        /// <summary>The temporary table that @@temptable stands for.</summary>
        public string TableName { get; set; }

        public SqlBuilderEntity AppendLine(string sql) { Sql.AppendLine(sql); return this; }
        public void Append(string sql) { Sql.Append(sql); }
        public void AppendFormat(string format, params object[] args) { Sql.AppendFormat(format, args); }
        public void Clear() { Sql.Clear(); }

        public string ToSql() { return Sql.ToString().Replace("@@temptable", TableName); }

        public int Execute() { return Execute(null); }
        public int Execute(object p) { return db.Execute(ToSql(), Bind(p)); }
        public DbArray Query(object p) { return db.Query(ToSql(), Bind(p)); }
        public DbObject QueryItem(object p) { return db.QueryItem(ToSql(), Bind(p)); }
        public DataTable QueryTable(object p) { return db.QueryTable(ToSql(), Bind(p)); }
        public DataSet QueryDataSet(object p) { return db.QueryDataSet(ToSql(), Bind(p)); }

        Dictionary<string, object> Bind(object p)
        {
            var values = DbFactory.Parameters(param);
            foreach (var kv in DbFactory.Parameters(p)) values[kv.Key] = kv.Value;
            return values;
        }

        // ---- the user's permission rows ----
        public void AddPowerDepot(CloudParamEntity p) { AddPower(p, "dptemp", "#dpt"); }
        public void AddPowerDepot2(CloudParamEntity p) { AddPower(p, "dptemp", "#dpt"); }
        public void AddDptUserDepot(CloudParamEntity p) { AddPower(p, "dptemp", "#dpt"); }
        public void AddPowerGetdpt(CloudParamEntity p) { AddPower(p, "getdptemp", "#getdpt"); }
        public void AddPowerSetdpt(CloudParamEntity p) { AddPower(p, "setdptemp", "#setdpt"); }
        public void AddPowerStyle(CloudParamEntity p) { AddPower(p, "styemp", "#sty"); }
        public void AddPowerMerchant(CloudParamEntity p) { AddPower(p, "mertemp", "#jms"); }
        public void AddPowerCstmer(CloudParamEntity p) { AddPower(p, "cstmertemp", "#cstmer"); }
        public void AddPowerSupplier(CloudParamEntity p) { AddPower(p, "supptemp", "#supp"); }

        void AddPower(CloudParamEntity p, string kind, string table)
        {
            Sql.AppendLine("IF OBJECT_ID('tempdb.." + table + "') IS NOT NULL DROP TABLE " + table + ";");
            Sql.AppendLine("SELECT id INTO " + table + " FROM " + p.PowerDb_name + ".dbo.power_" + kind + "_" + p.UserId + " WHERE selection = 1 AND access = 1;");
        }
    }
}
