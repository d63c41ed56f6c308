// Stand-in for the outside framework's CloudFieldEntity (Cloud.Public): one column of a grid as
// the front end shows it (position, field, title, width). A plain declaration.
namespace Cloud.Public
{
    public partial class CloudFieldEntity
    {
        public CloudFieldEntity(int fieldId, string field, string title, int width = 100)
        {
            FieldId = fieldId; Field = field; Title = title; Width = width;
        }

        public int FieldId { get; set; }
        public string Field { get; set; }
        public string Title { get; set; }
        public int Width { get; set; }
    }
}
