// More of the stand-in for the outside framework's JsonHelper (see JsonHelper.cs): the typed
// forms of AsJson and of the ModelToJson extension.
namespace Cloud.Public
{
    public static partial class JsonHelper
    {
        public static string AsJson<T>(T model) { return ModelToJson(model); }
    }

    public static partial class JsonExtensions
    {
        public static string ModelToJson<T>(this T model) { return JsonHelper.ModelToJson(model); }
    }
}
