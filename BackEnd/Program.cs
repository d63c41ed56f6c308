// The start: answers one API call of the loaded parts.
//   mono BackEnd.exe <api name> ['<parameters as one JSON object>']
// It finds the public method whose [ApiAttr] has that name in the BaseBusiness classes of the
// loaded parts, creates its class, hands it the request (the parameters and the signed-in user
// of App.config), invokes it and prints the result as JSON. Statements that reached the SQL
// Server stand-in go to standard error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Cloud.Public;
using Cloud.Public.BusinessLogic.tools;
using Cloud.Public.Entity;
using Newtonsoft.Json.Linq;

namespace BackEnd
{
    public static class Program
    {
        static Dictionary<string, MethodInfo> apis;

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: BackEnd.exe <api name> ['<parameters as one JSON object>']");
                return 2;
            }
            CloudDataEntity result = Run(args[0], args.Length > 1 ? args[1] : null);
            Console.WriteLine(JsonHelper.ModelToJson(result));
            foreach (var statement in SqlServerStandIn.Statements)
                Console.Error.WriteLine("-- SQL Server stand-in:\n" + statement + "\n");
            return result.Success ? 0 : 1;
        }

        /// <summary>Answers one API call; a message the handler raises comes back as Success false.</summary>
        public static CloudDataEntity Run(string api, string json)
        {
            return Invoke(api, Request(json));
        }

        public static CloudDataEntity Invoke(string api, CloudParamEntity request)
        {
            MethodInfo method;
            if (!Apis().TryGetValue(api, out method))
                return new CloudDataEntity { Success = false, MessageInfo = "API not found: " + api };
            try
            {
                var handler = (BaseBusiness)Activator.CreateInstance(method.DeclaringType);
                handler.Params = request;
                var args = method.GetParameters().Select(p => (object)request.Get(p.Name).Value).ToArray();
                var value = method.Invoke(handler, args);
                return value as CloudDataEntity ?? new CloudDataEntity();
            }
            catch (TargetInvocationException e)
            {
                var inner = e.InnerException;
                while (inner is TargetInvocationException && inner.InnerException != null) inner = inner.InnerException;
                return new CloudDataEntity { Success = false, MessageInfo = inner is ResultException ? inner.Message : inner.GetType().Name + ": " + inner.Message };
            }
        }

        /// <summary>The request: the parameters of the JSON object, its text as the call's data, and the user of App.config.</summary>
        public static CloudParamEntity Request(string json)
        {
            var p = new CloudParamEntity
            {
                UserId = ConfigHelper.GetValue("User.Id"),
                UserName = ConfigHelper.GetValue("User.Name"),
                UserType = (EnumUserType)Enum.Parse(typeof(EnumUserType), ConfigHelper.GetValue("User.Type", "Normal")),
                Depot_Id = ConfigHelper.GetValue("User.Depot_Id"),
                Parent_Id = ConfigHelper.GetValue("User.Parent_Id"),
                Merchant_Id = ConfigHelper.GetValue("User.Merchant_Id"),
                MenuId = int.Parse(ConfigHelper.GetValue("User.MenuId", "0")),
                UserInfo = JsonHelper.JsonToDbObject(ConfigHelper.GetValue("User.Info")),
                SystemParams = JsonHelper.JsonToDbObject(ConfigHelper.GetValue("SystemParams")),
                Data = string.IsNullOrWhiteSpace(json) ? "{}" : json
            };
            var token = JToken.Parse(p.Data);
            if (token is JObject)
                foreach (var prop in ((JObject)token).Properties())
                    p.Set(prop.Name, prop.Value.Type == JTokenType.String ? (string)prop.Value
                        : prop.Value.Type == JTokenType.Null ? "" : prop.Value.ToString(Newtonsoft.Json.Formatting.None));
            return p;
        }

        /// <summary>API name to handler method, over the BaseBusiness classes of the loaded parts.
        /// A name that stands on more than one method is answered by the first in the order of
        /// assembly, class and method name.</summary>
        static Dictionary<string, MethodInfo> Apis()
        {
            if (apis != null) return apis;
            PostHelper.Host = Invoke;
            var dir = Path.GetDirectoryName(new Uri(typeof(Program).Assembly.CodeBase).LocalPath);
            var found = new Dictionary<string, MethodInfo>();
            var methods = Directory.GetFiles(dir, "BRARINO*.dll").OrderBy(f => f, StringComparer.Ordinal)
                .Select(Assembly.LoadFrom)
                .SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseBusiness).IsAssignableFrom(t) && !t.IsAbstract)
                .OrderBy(t => t.FullName, StringComparer.Ordinal)
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Instance).OrderBy(m => m.Name, StringComparer.Ordinal));
            foreach (var m in methods)
                foreach (ApiAttrAttribute attr in m.GetCustomAttributes(typeof(ApiAttrAttribute), false))
                    if (!string.IsNullOrEmpty(attr.API) && !found.ContainsKey(attr.API)) found[attr.API] = m;
            return apis = found;
        }
    }
}
