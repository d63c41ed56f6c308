// Stand-in for the outside framework's DataFieldEntity (Cloud.Public.BusinessLogic): the data
// types of a list column (CloudFieldEntity.FieldType).
namespace Cloud.Public.BusinessLogic
{
    public static partial class DataFieldEntity
    {
        public static partial class FieldType
        {
            public const int String = 0;
        }
    }
}
