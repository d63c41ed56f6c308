// Stand-in for the outside framework's h<T1> (Cloud.Public): the parameters of a statement that
// takes a single value, bound to each @name the statement uses.
namespace Cloud.Public
{
    public partial class h<T1> : ISingleValue
    {
        public h(T1 value) { Value = value; }
        public T1 Value { get; private set; }
        object ISingleValue.Value { get { return Value; } }
    }

    public interface ISingleValue
    {
        object Value { get; }
    }
}
