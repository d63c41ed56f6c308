// Stand-in for the outside framework's CloudFieldEntity (Cloud.Public): one column of a query's
// field list (id, field name, caption, width, group, how it is summed, shown, fixed, order), as
// the handlers hand it to the client. A plain declaration.
namespace Cloud.Public
{
    public partial class CloudFieldEntity
    {
        public CloudFieldEntity(int fieldId, string field, string title, int width)
            : this(fieldId, field, title, width, "", "", true, false, 0) { }

        public CloudFieldEntity(int fieldId, string field, string title, int width, string group, string summary, bool visible, bool isFixed, int order)
        {
            FieldId = fieldId; Field = field; Title = title; Width = width; Group = group;
            Summary = summary; Visible = visible; Fixed = isFixed; Order = order;
        }

        public int FieldId { get; set; }
        public string Field { get; set; }
        public string Title { get; set; }
        public int Width { get; set; }
        public string Group { get; set; }
        public string Summary { get; set; }
        public bool Visible { get; set; }
        public bool Fixed { get; set; }
        public int Order { get; set; }
    }
}
