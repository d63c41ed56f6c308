// Stand-in for the outside framework's request parameters (Cloud.Public): the named values of one
// API call, the signed-in user's fields, and the data-permission helpers that restrict a query to
// the depots, styles, suppliers and merchants in the user's permission tables
// ({power db}.dbo.power_*temp_{user id}, rows with access = 1; flag 1 or EnumSearch.Search keeps
// only the rows the user selected, selection = 1).
using System;
using System.Collections.Generic;
using System.Linq;
using Cloud.Public.Entity;

namespace Cloud.Public
{
    public partial class CloudParamEntity
    {
        public CloudParamEntity()
        {
            Items = new List<CloudParameter>();
            UserInfo = new DbObject();
            SystemParams = new DbObject();
            UserType = EnumUserType.Normal;
            PowerDb_name = CloudHelper.PowerDB();
        }

        public List<CloudParameter> Items { get; private set; }

        /// <summary>The request's data as JSON text (the body of the call).</summary>
        public string Data { get; set; }
        public int PageIndex { get { return Get("pageindex").ToInt32(); } }
        public int PageSize { get { return Get("pagesize").ToInt32(); } }

        // ---- the signed-in user ----
        public string UserId { get; set; }
        public string User_Id { get { return UserId; } set { UserId = value; } }
        public string User_ID { get { return UserId; } set { UserId = value; } }
        public string UserName { get; set; }
        public EnumUserType UserType { get; set; }
        public string Depot_Id { get; set; }
        public string Parent_Id { get; set; }
        public string Merchant_Id { get; set; }
        public int MenuId { get; set; }
        public string PowerDb_name { get; set; }
        public DbObject UserInfo { get; set; }
        public DbObject SystemParams { get; set; }

        public CloudParameter Get(string key)
        {
            return Items.FirstOrDefault(t => string.Equals(t.Key, key, StringComparison.OrdinalIgnoreCase)) ?? new CloudParameter(key, "");
        }

        /// <summary>True when the parameter was given with a value.</summary>
        public bool CheckParameter(string name) { return !string.IsNullOrEmpty(Get(name).Value); }

        public void Set(string key, object value) { Set(key, value, CloudDataType.String); }

        public void Set(string key, object value, string type)
        {
            Items.RemoveAll(t => string.Equals(t.Key, key, StringComparison.OrdinalIgnoreCase));
            Items.Add(new CloudParameter(key, value == null ? "" : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), type, ""));
        }

        // ---- data permission ----
        public string PowerDepotTable { get { return PowerTable("dptemp"); } }
        public string PowerGetdptTable { get { return PowerTable("getdptemp"); } }
        public string PowerSetdptTable { get { return PowerTable("setdptemp"); } }
        public string PowerStyleTable { get { return PowerTable("styemp"); } }

        public bool byCheckDepot { get { return CheckParameter("filter_depot"); } }
        public bool byCheckGetdpt { get { return CheckParameter("filter_getdpt"); } }
        public bool byCheckSetdpt { get { return CheckParameter("filter_setdpt"); } }
        public bool byCheckStyle { get { return CheckParameter("filter_style"); } }
        public bool byCheckMerchant { get { return CheckParameter("filter_merchant"); } }

        public bool CheckDepot(string depot_id) { return true; }
        public bool CheckSetdpt(string depot_id) { return true; }

        public string GetDepot(int flag, string column) { return PowerExists("dptemp", flag, column); }
        public string GetGetdpt(int flag, string column) { return PowerExists("getdptemp", flag, column); }
        public string GetSetdpt(int flag, string column) { return PowerExists("setdptemp", flag, column); }
        public string GetStyle(int flag, string column) { return PowerExists("styemp", flag, column); }
        public string GetSupplier(int flag, string column) { return PowerExists("supptemp", flag, column); }
        public string GetMerchant(int flag, string column) { return PowerExists("mertemp", flag, column); }

        public string GetDepot(EnumSearch flag, string column) { return GetDepot((int)flag, column); }
        public string GetGetdpt(EnumSearch flag, string column) { return GetGetdpt((int)flag, column); }
        public string GetSetdpt(EnumSearch flag, string column) { return GetSetdpt((int)flag, column); }
        public string GetStyle(EnumSearch flag, string column) { return GetStyle((int)flag, column); }
        public string GetMerchant(EnumSearch flag, string column) { return GetMerchant((int)flag, column); }

        string PowerTable(string kind) { return PowerDb_name + ".dbo.power_" + kind + "_" + UserId; }

        string PowerExists(string kind, int flag, string column)
        {
            return "SELECT TOP 1 1 FROM " + PowerTable(kind) + " AS t1 WHERE t1.access = 1 AND t1.id = " + column + (flag == 1 ? " AND t1.selection = 1" : "");
        }
    }
}
