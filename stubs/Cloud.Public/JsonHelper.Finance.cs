// Stand-in for the outside framework's JsonHelper (Cloud.Public), the typed form of
// ModelTofastJSON that the Finance parts call: the JSON of a model.
namespace Cloud.Public
{
    public static partial class JsonHelper
    {
        public static string ModelTofastJSON<T>(T model) { return ModelToJson(model); }
    }
}
