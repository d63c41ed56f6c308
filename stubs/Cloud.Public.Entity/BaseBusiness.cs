// Stand-in for the outside framework's BaseBusiness (Cloud.Public.Entity): the base of every
// handler class. The host (the start) hands it the request in Params: the call's parameters,
// its JSON data and the signed-in user. Handlers reach it as self/Self.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Cloud.Public;

namespace Cloud.Public.Entity
{
    public partial class BaseBusiness
    {
        static long lastOrderId;
        string tempTable;

        public BaseBusiness() { Params = new CloudParamEntity(); }

        /// <summary>The request, handed in by the host.</summary>
        public CloudParamEntity Params { get; set; }

        public BaseBusiness self { get { return this; } }
        public BaseBusiness Self { get { return this; } }

        public CloudParameter this[string name] { get { return Params.Get(name); } }
        public CloudParameter Get(string key) { return Params.Get(key); }
        public List<CloudParameter> Items { get { return Params.Items; } }

        /// <summary>The request's data: its JSON text, as an object and as a list of rows.</summary>
        public string Data { get { return Params.Data; } }
        public DbObject GetDbObject { get { return JsonHelper.JsonToDbObject(Data); } }
        public DbArray GetDbArray { get { return JsonHelper.JsonToDbArray(Data); } }
        public DbPageTable FP { get { return new DbPageTable { PageIndex = Get("pageindex").ToInt32(), PageSize = Get("pagesize").ToInt32() }; } }

        // ---- the signed-in user ----
        public string UserId { get { return Params.UserId; } }
        public string User_Id { get { return Params.UserId; } }
        public string UserName { get { return Params.UserName; } }
        public EnumUserType UserType { get { return Params.UserType; } }
        public string Depot_Id { get { return Params.Depot_Id; } }
        public string Parent_Id { get { return Params.Parent_Id; } }
        public string Merchant_Id { get { return Params.Merchant_Id; } }
        public int MenuId { get { return Params.MenuId; } }
        public DbObject UserInfo { get { return Params.UserInfo; } }
        public DbObject SystemParams { get { return Params.SystemParams; } }
        public DbObject UserParams { get { return Params.UserInfo; } }
        public MenuPowerEntity GetMenuPower { get { return new MenuPowerEntity(); } }
        public MenuPowerEntity MenuPower { get { return GetMenuPower; } }

        // ---- values of the call ----
        public DateTime GetDate { get { return DateTime.Now; } }
        public string NewId { get { return Guid.NewGuid().ToString(); } }

        /// <summary>A new number, unique and rising within this program.</summary>
        public long OrderId
        {
            get
            {
                long now = long.Parse(DateTime.Now.ToString("yyMMddHHmmssfff"));
                long last, next;
                do { last = Interlocked.Read(ref lastOrderId); next = Math.Max(now, last + 1); }
                while (Interlocked.CompareExchange(ref lastOrderId, next, last) != last);
                return next;
            }
        }

        /// <summary>The temporary table of this call.</summary>
        public string GetTempTable
        {
            get { return tempTable ?? (tempTable = "#tmp_" + Guid.NewGuid().ToString("N").Substring(0, 12)); }
        }

        public string DbNameBase() { return CloudHelper.BaseDB(); }
        public string GetRedisKey(string name, string key) { return DbNameBase() + "." + name + "." + key; }

        // ---- databases ----
        public DbBase GetDbBase() { return new DbBase(); }
        public DbLog GetDbLog() { return new DbLog(); }
        public DbStock GetDbStock() { return new DbStock(); }
        public DbReport GetDbReport() { return new DbReport(); }
        public DbLabel GetDbLabel() { return new DbLabel(); }
        public DbPower GetDbPower() { return new DbPower(); }
        public DbMaster GetDbMaster() { return new DbMaster(); }
        public DbTemp GetDbTemp() { return new DbTemp(); }

        public int TableInsert(DbFactory db, string table, object data) { return db.Insert(table, data); }
        public int TableUpdate(DbFactory db, string table, object data, object where) { return db.Update(table, data, where); }

        // ---- checks ----
        public void ShowRaiseMessage(string message) { throw new ResultException(message); }

        public void VarIsEmpty(string title, object value)
        {
            if (value == null || string.IsNullOrWhiteSpace(value.ToString())) ShowRaiseMessage(title + "不能为空！");
        }

        public void CheckStringParams(string title, object value, bool required = true, int messageId = 301)
        {
            if (required) VarIsEmpty(title, value);
        }

        public void CheckObjectParams(string title, object value, bool required = true, int messageId = 301)
        {
            if (required) VarIsEmpty(title, value);
        }

        public void CheckIntParams(string title, object value, bool required = true, int messageId = 301)
        {
            CheckNumber(title, value, required, NumberStyles.Integer);
        }

        public void CheckDecimalParams(string title, object value, bool required = true, int messageId = 301)
        {
            CheckNumber(title, value, required, NumberStyles.Number);
        }

        public void CheckDateTimeParams(string title, object value, bool required = true, int messageId = 301)
        {
            if (required) VarIsEmpty(title, value);
            DateTime d;
            string s = value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
            if (s != "" && !(value is DateTime) && !DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                ShowRaiseMessage(title + "不是有效的日期！");
        }

        void CheckNumber(string title, object value, bool required, NumberStyles style)
        {
            if (required) VarIsEmpty(title, value);
            decimal d;
            string s = value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
            if (s != "" && !decimal.TryParse(s, style, CultureInfo.InvariantCulture, out d))
                ShowRaiseMessage(title + "不是有效的数字！");
        }
    }

    /// <summary>What the signed-in user's menu lets him see.</summary>
    public partial class MenuPowerEntity
    {
        public bool byViewcost { get { return true; } }
        public bool byViewpirce { get { return true; } }
    }
}
