/*
 * For a row whose clothing_id matches the current object's, adds the product of the two nums
 * values to a running total and appends SQL text that replaces this code's detail line for
 * dp_clothing_id.
 */
using System;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.WeiXin.BusinessLogic
{
	public partial class BLUser : BaseBusiness
    {
        private sealed partial class kl
        {
            private static string QuoteText(object v)
            {
                // Doubling single quotes lets any value sit inside a quoted SQL literal; a null
                // value becomes an empty string.
                return Convert.ToString(v).Replace("'", "''");
            }

            internal void csw(Cloud.Public.DbObject i)
            {

                if (i.GetString("clothing_id") == this.obj.GetString("clothing_id"))
                {
                    // For example, obj nums "2" and row nums "3" give 6; text that is not an
                    // integer throws.
                    int nums = Convert.ToInt32(this.obj.GetString("nums"))*Convert.ToInt32(i.GetString("nums"));
                    this.csv.snum = this.csv.snum + nums;
                    // The delete comes before the insert, so repeated calls leave one detail row
                    // per code and dp_clothing_id.
                    this.csv.csp.stb.AppendLine(string.Format("DELETE {2} WHERE code='{0}' AND clothing_id='{1}';", QuoteText(this.csv.csp.csl.csk.code),
                                    QuoteText(this.obj.GetString("dp_clothing_id")), this.csv.csp.tabelnamesub));
                    // The discount is always written as 1, and the id comes from NewId.
                    this.csv.csp.stb.AppendLine(string.Format("insert into {9}(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,\r\n" +
                        "discount,comment)values(\r\n"+
                        "'{0}','{1}','{2}','{3}','{4}','{5}','{6}','{7}',1,'{8}');",
                         QuoteText(this.csv.csp.csl.csk.csj.self.NewId), QuoteText(this.csv.csp.csl.csk.code), QuoteText(this.csv.id),
                        QuoteText(this.obj.GetString("dp_clothing_id")), nums, QuoteText(this.csv.m.GetValue("j_cost")), 
                        QuoteText(this.csv.m.GetValue("j_price")), QuoteText(this.csv.m.GetValue("x_price")), QuoteText(this.csv.m.GetString("comment")),this.csv.csp.tabelnamesub));
                   
                }
            }
        }

    }
}
