// Stand-in for the outside framework's CloudFieldEntity (Cloud.Public): one column of a list
// screen (id, field, caption, width, group, summing), as the field-list calls return it.
namespace Cloud.Public
{
    public partial class CloudFieldEntity
    {
        public CloudFieldEntity(int fieldId, string fieldName, string title, int width, string group = "", string summary = "",
            bool visible = true, bool locked = false, int fieldType = 0)
        {
            FieldId = fieldId; FieldName = fieldName; Title = title; Width = width; Group = group;
            Summary = summary; Visible = visible; Locked = locked; FieldType = fieldType;
        }

        public int FieldId { get; set; }
        public string FieldName { get; set; }
        public string Title { get; set; }
        public int Width { get; set; }
        public string Group { get; set; }
        public string Summary { get; set; }
        public bool Visible { get; set; }
        public bool Locked { get; set; }
        public int FieldType { get; set; }
    }
}
