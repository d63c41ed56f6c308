// Stand-in for the outside framework's PostHelper (Cloud.Public.BusinessLogic.tools): calls
// another API of the program through the host. The program that loads the parts (the start)
// hands in Host; an API that no loaded part answers comes back as Success false.
using System;
using Cloud.Public;
using Cloud.Public.Entity;

namespace Cloud.Public.BusinessLogic.tools
{
    public partial class PostHelper
    {
        /// <summary>Runs one API call by name; set by the program that hosts the handlers.</summary>
        public static Func<string, CloudParamEntity, CloudDataEntity> Host;

        readonly CloudParamEntity items = new CloudParamEntity();

        public PostHelper() { Params = new PostParams(); }

        public PostParams Params { get; private set; }

        public void AddItem(string key, string value) { items.Set(key, value); }

        public CloudDataEntity Invoke(BaseBusiness self, string api) { return Invoke(self, api, null, null, Params.AsyncEnabled); }

        public CloudDataEntity Invoke(BaseBusiness self, string api, bool async) { return Invoke(self, api, null, null, async); }

        public CloudDataEntity Invoke(BaseBusiness self, string api, DbArray data, DbObject info, bool async)
        {
            var p = Request(self);
            foreach (var item in items.Items) p.Set(item.Key, item.Value);
            if (info != null) foreach (var kv in info) p.Set(kv.Key, kv.Value is string || kv.Value == null ? kv.Value : JsonHelper.ModelToJson(kv.Value));
            p.Data = items.Data ?? (data != null && data.Count > 0 ? JsonHelper.ModelToJson(data) : JsonHelper.ModelToJson(info ?? new DbObject()));
            return Call(api, p);
        }

        public static void AddItemsParamStr(DbArray items, string key, string value)
        {
            items.Add(new DbObject { { "key", key }, { "value", value } });
        }

        /// <summary>The text of a call: its API name, its data and its parameters.</summary>
        public static string GetJsonParamStr(BaseBusiness self, string api, DbObject data, DbArray items)
        {
            return JsonHelper.ModelToJson(new DbObject { { "api", api }, { "data", data }, { "items", items } });
        }

        public static CloudDataEntity2 post(BaseBusiness self, string json, bool async)
        {
            var call = JsonHelper.JsonToDbObject(json);
            var p = Request(self);
            foreach (var item in call.GetArray("items")) p.Set(item.GetString("key"), item.GetString("value"));
            p.Data = JsonHelper.ModelToJson(call.GetObject("data"));
            var result = Call(call.GetString("api"), p);
            return new CloudDataEntity2 { Success = result.Success, MessageInfo = result.MessageInfo, Data = result.Data };
        }

        static CloudParamEntity Request(BaseBusiness self)
        {
            var from = self.Params;
            return new CloudParamEntity
            {
                UserId = from.UserId, UserName = from.UserName, UserType = from.UserType, Depot_Id = from.Depot_Id,
                Parent_Id = from.Parent_Id, Merchant_Id = from.Merchant_Id, MenuId = from.MenuId,
                UserInfo = from.UserInfo, SystemParams = from.SystemParams
            };
        }

        static CloudDataEntity Call(string api, CloudParamEntity p)
        {
            if (Host == null) return new CloudDataEntity { Success = false, MessageInfo = "no host to call " + api };
            return Host(api, p);
        }
    }

    public partial class PostParams
    {
        public bool AsyncEnabled { get; set; }
    }
}

namespace Cloud.Public.BusinessLogic
{
    public partial class CloudDataEntity2
    {
        public bool Success { get; set; }
        public string MessageInfo { get; set; }
        public string Data { get; set; }
    }
}
