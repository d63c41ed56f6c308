// Stand-in for the outside framework's enum EnumSearch (Cloud.Public.Entity): which rows of a
// user's permission table a data-permission filter keeps. Search = only the rows the user
// selected (the flag 1 of CloudParamEntity.GetDepot & co.), All = every row the user may see (0).
namespace Cloud.Public.Entity
{
    public enum EnumSearch
    {
        All = 0,
        Search = 1
    }
}
