// Stand-in for the outside framework's CloudFieldEntity (Cloud.Public): one column of a result
// grid as a handler describes it to the front end (id, field, title, width, group header, sum
// kind, shown, fixed); a plain field list, serialized as it is.
namespace Cloud.Public
{
    public partial class CloudFieldEntity
    {
        public CloudFieldEntity(int fieldId, string field, string title, int width)
            : this(fieldId, field, title, width, "", "", true, false) { }

        public CloudFieldEntity(int fieldId, string field, string title, int width, string summary, bool visible, bool fixedColumn)
            : this(fieldId, field, title, width, "", summary, visible, fixedColumn) { }

        public CloudFieldEntity(int fieldId, string field, string title, int width, string group, string summary, bool visible, bool fixedColumn)
        {
            FieldId = fieldId; Field = field; Title = title; Width = width;
            Group = group; Summary = summary; Visible = visible; Fixed = fixedColumn;
        }

        public int FieldId { get; set; }
        public string Field { get; set; }
        public string Title { get; set; }
        public int Width { get; set; }
        public string Group { get; set; }
        public string Summary { get; set; }
        public bool Visible { get; set; }
        public bool Fixed { get; set; }
    }
}
