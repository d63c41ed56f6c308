// Stand-in for the outside framework's CloudFieldEntity (Cloud.Public): one column of a list or
// report as the client shows it (id, field name, title, width, group, summary, shown, locked, kind).
namespace Cloud.Public
{
    public partial class CloudFieldEntity
    {
        public CloudFieldEntity(int fieldId, string field, string title, int width = 0, string group = "", string summary = "",
            bool visible = true, bool locked = false, int kind = 0)
        {
            FieldId = fieldId; Field = field; Title = title; Width = width; Group = group; Summary = summary;
            Visible = visible; Locked = locked; Kind = kind;
        }

        public int FieldId { get; set; }
        public string Field { get; set; }
        public string Title { get; set; }
        public int Width { get; set; }
        public string Group { get; set; }
        public string Summary { get; set; }
        public bool Visible { get; set; }
        public bool Locked { get; set; }
        public int Kind { get; set; }
    }
}
