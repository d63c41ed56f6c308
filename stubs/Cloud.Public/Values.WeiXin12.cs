// Stand-ins for small parameter holders of the outside framework: a statement's parameters made
// from one text value (Q), and the four named values of a filter group (it).
namespace Cloud.Public
{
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
