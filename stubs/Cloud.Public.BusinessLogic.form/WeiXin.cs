// Stand-in for the outside framework's form states (Cloud.Public.BusinessLogic.form): the states of
// a stock-take as the handlers pass them, a plain declaration.
namespace Cloud.Public.BusinessLogic.form
{
    public enum EnumStates
    {
        init = 0, Chksure = 1, Sure = 2, UnChksure = 3, Unsure = 4
    }
}
