// Stand-ins for small value types of the outside framework (Cloud.Public): data-type names,
// user kinds, settings and database names; and small parameter holders: a statement's parameters
// made from one text value (Q), from a single value (f, Cloud.Public.Entity) or from none (k,
// Cloud.NetPay.Entity), and the four named values of a filter group (it, Cloud.Public.Domain).
using System;
using System.Configuration;

namespace Cloud.Public
{
    public static partial class CloudDataType
    {
        public const string String = "string", Nothing = "nothing", Bool = "bool", Char = "char", cdtString = "string",
            dbstring = "string", vbBoolean = "bool", BoolType = "bool", Text = "string", Key = "key", stringtype = "string",
            DATA_TYPE_STRING = "string", Varchar = "string", Int = "int";
    }

    public enum EnumUserType
    {
        Normal, Supplier, BaseUser, Merchant, Supply, Franchiser, U, C, SYS档案管理用户, SYS品牌管理用户, 零售导购员, Customer, Depot, Fa,
        UT200000, UT100000, 供应商, Central, Organ, business, merchant, merch, 员工, D, L, 总部, 配货方, Card, DPT, ClothingOrg, Shop,
        Branch, U3, U2, Dpt, WORKGROUP, Depart, Custom, 门店店员, Single_depart, Pos, U1, 职员, 会员, MA, AS, Agent, Root, User, PurUser,
        连锁店, 集团用户, 管理员, 总公司, Manage, BusinessUnit, A21_merchant, 店铺, 商家, depot
    }

    /// <summary>Settings of the start's App.config (appSettings).</summary>
    public static partial class ConfigHelper
    {
        public static string GetValue(string key) { return ConfigurationManager.AppSettings[key] ?? ""; }
        public static string GetValue(string key, string defaultValue) { return ConfigurationManager.AppSettings[key] ?? defaultValue; }
    }

    /// <summary>Names of the databases, as SQL refers to them, and new ids.</summary>
    public static partial class CloudHelper
    {
        public static string PowerDB() { return new DbPower().Database; }
        public static string BaseDB() { return new DbBase().Database; }
        public static string MasterDB() { return new Cloud.Public.Entity.DbMaster().Database; }
        public static string StockDB() { return new Cloud.Public.Entity.DbStock().Database; }
        public static string PowerDB_Name { get { return PowerDB(); } }
        public static string BaseDB_Name { get { return BaseDB(); } }
        public static string NewId() { return Guid.NewGuid().ToString("N"); }
        public static long DateTimestamp2() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds; }
    }

    public partial class CloudDataEntity
    {
        public CloudDataEntity() { Success = true; MessageInfo = ""; }
        public bool Success { get; set; }
        public string Data { get; set; }
        public string MessageInfo { get; set; }
        public int RecordCount { get; set; }
        public int Tag { get; set; }
        public object Value { get; set; }
        public bool Compression { get; set; }
        public string Fields { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true, Inherited = false)]
    public partial class ApiAttrAttribute : Attribute
    {
        public ApiAttrAttribute() { }
        public ApiAttrAttribute(string title) { Title = title; }
        public ApiAttrAttribute(string api, string title) { API = api; Title = title; }
        /// <summary>The API name of a method ("a.b.c").</summary>
        public string API { get; set; }
        public string Title { get; set; }
        public string id { get { return API; } set { API = value; } }
        public string name { get { return Title; } set { Title = value; } }
    }

    public static partial class ParameterExtensions
    {
        /// <summary>The parameters of a statement that takes this one value, bound to each @name it uses.</summary>
        public static h<string> Q(this string value) { return new h<string>(value); }
    }
}

namespace Cloud.Public.Domain
{
    /// <summary>One group of a filter template: the filter's name, its title, the id and the value.</summary>
    public partial class it<T1, T2, T3, T4>
    {
        public it(T1 filter, T2 name, T3 id, T4 value) { group_filter = filter; group_name = name; group_id = id; group_value = value; }
        public T1 group_filter { get; set; }
        public T2 group_name { get; set; }
        public T3 group_id { get; set; }
        public T4 group_value { get; set; }
    }
}

namespace Cloud.Public.Entity
{
    /// <summary>The parameters of a statement that takes a single value, bound to each @name it uses.</summary>
    public partial class f<T1> : ISingleValue
    {
        public f(T1 value) { Value = value; }
        public T1 Value { get; private set; }
        object ISingleValue.Value { get { return Value; } }
    }
}

namespace Cloud.NetPay.Entity
{
    /// <summary>The parameters of a statement that takes none.</summary>
    public partial class k { }
}
