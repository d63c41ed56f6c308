// Stand-in for the outside framework's JsonHelper (Cloud.Public): the typed form of ModelTofastJSON.
namespace Cloud.Public
{
    public static partial class JsonHelper
    {
        public static string ModelTofastJSON<T>(T model) { return ModelToJson(model); }
    }
}
