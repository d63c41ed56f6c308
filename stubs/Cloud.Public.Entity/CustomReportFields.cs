// Stand-in for the outside framework's report field definitions (Cloud.Public.Entity): the columns
// of a user-defined (cross-tab) report. A handler lists the columns in a CustomReportFieldsArray
// and picks the cross (column-heading) and summed ones from it by id; these are plain field lists,
// serialized as they are for the front end's report engine.
using System.Collections.Generic;
using System.Linq;

namespace Cloud.Public.Entity
{
    public partial class CustomReportFields
    {
        public CustomReportFields(int id, int parentId, string field, string title, int width, EnumFieldSummany summany,
            string orderField, bool flag1, bool flag2, bool flag3, string format, string expression, int sort)
            : this(id, parentId, field, title, width, summany, orderField, flag1, flag2, flag3, false, format, expression, sort) { }

        public CustomReportFields(int id, int parentId, string field, string title, int width, EnumFieldSummany summany,
            string orderField, bool flag1, bool flag2, bool flag3, bool flag4, string format, string expression, int sort)
        {
            Id = id; ParentId = parentId; Field = field; Title = title; Width = width; Summany = summany;
            OrderField = orderField; Flags = new[] { flag1, flag2, flag3, flag4 }; Format = format; Expression = expression; Sort = sort;
        }

        public int Id { get; set; }
        public int ParentId { get; set; }
        public string Field { get; set; }
        public string Title { get; set; }
        public int Width { get; set; }
        public EnumFieldSummany Summany { get; set; }
        /// <summary>The expression the column's values are ordered by.</summary>
        public string OrderField { get; set; }
        public bool[] Flags { get; set; }
        public string Format { get; set; }
        public string Expression { get; set; }
        public int Sort { get; set; }
    }

    public partial class CustomReportFieldsArray : List<CustomReportFields>
    {
        /// <summary>The column of that id, to head the cross-tab's columns.</summary>
        public CustomReportFields GetCrossItem(int id) { return this.FirstOrDefault(f => f.Id == id); }

        /// <summary>The column of that id, to be summed.</summary>
        public CustomReportFields GetSummanyItem(int id) { return this.FirstOrDefault(f => f.Id == id); }
    }
}
