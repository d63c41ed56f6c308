/*
 * Builds report grid column definitions from data rows, so a report can gain one column for each
 * value found in a query.
 */
using System.Collections.Generic;
using System.Text;
using Cloud.Public.DataAccess;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.BusinessLogic;
using BRARINO.WeiXin.DataAccess;
namespace BRARINO.WeiXin.BusinessLogic
{
    public class BLPublicRisesFields
    {
        /// <summary>
        /// Appends to and returns the same qarr list. Each row adds a column headed
        /// rises2|&lt;rises3 value&gt;, bound to its rises1 value and given fieldwidth. When
        /// istotal is set, a total column of fixed width 50 follows. A null rises_arr returns qarr
        /// unchanged, with no total column either.
        /// </summary>
        public List<ReportFieldsEntity> SingleRisesFields(List<ReportFieldsEntity> qarr, DbArray rises_arr, string rises1, string rises2,
            string rises3, bool Fixed, bool istotal, string total, int fieldwidth, string fieldsummany)
        {
            if (rises_arr != null)
            {
                foreach (DbObject d in rises_arr)
                {
                    qarr.Add(new ReportFieldsEntity { Name = rises2 + "|" + d.GetString(rises3), Width = fieldwidth, Field = d.GetString(rises1), Fixed = Fixed, Group = fieldsummany });
                }
                if (istotal)
                {
                    qarr.Add(new ReportFieldsEntity { Name = rises2 + "|" + total, Width = 50, Field = total, Fixed = Fixed, Group = fieldsummany });
                }
            }
            return qarr;
        }
    }
    public class ReportFieldsEntity
    {
        public string Name { get; set; }
        public int Width { get; set; }
        public string Field { get; set; }
        public bool Fixed { get; set; }
        public string Group { get; set; }
    }
}
