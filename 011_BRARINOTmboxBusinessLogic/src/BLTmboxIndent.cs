/*
 * Exposes three API actions on the requirement record named by the request's "id" value. One
 * reports whether the data-access layer finds differences for it, one returns those differences as
 * JSON, and one rebuilds the record's style and sub rows and then rewrites its main totals. Each
 * action opens its own database connection in a using block and leaves all SQL to DATmboxIndent.
 * The edit action needs its deletes, inserts and totals update to run in the order shown, inside
 * one transaction.
 */
using System.Text;

using Cloud.Public;
using Cloud.Public.Entity;
using BRARINO.Tmbox.DataAccess;
using Cloud.DataService.BusinessLogic;
using Cloud.Public.DataAccess.system;
using Cloud.Public.DataAccess;
using System.Data;

namespace BRARINO.Tmbox.BusinessLogic
{
    [ApiAttr("装箱扫描需求业务")]
    public class BLTmboxIndent : BaseBusiness
    {
        [ApiAttr("business.boxindent.item.checkdif", "检查需求单和装箱单是否存在差异")]
        public CloudDataEntity CheckIndentDif()
        {
            var msg = new CloudDataEntity();

            using (DbBase db = this.self.GetDbBase())
            {
                DATmboxIndent da = new DATmboxIndent();
                string id = self.Get("id").Value;

                DbArray result = da.CheckIndentDif(db, id);

                // Only the row count matters here: any returned row sets Tag to 1, an empty result
                // sets 0, and no Data is attached.
                if (result.Count > 0)
                {
                    msg.Tag = 1;
                }
                else
                {
                    msg.Tag = 0;
                }
            }
            return msg;
        }

        [ApiAttr("business.boxindent.item.getdif", "获取需求单和装箱单差异数据")]
        public CloudDataEntity GetIndentDif()
        {
            var msg = new CloudDataEntity();

            using (DbBase db = this.self.GetDbBase())
            {
                DATmboxIndent da = new DATmboxIndent();
                string id = self.Get("id").Value;

                // The difference rows come back as a DataTable and are serialized into Data as
                // JSON.
                msg.Data = JsonHelper.ModelToJson<DataTable>(da.GetIndentDif(db, id));
            }

            return msg;
        }

        [ApiAttr("business.boxindent.item.editdif", "修改需求单和装箱单差异数据")]
        public CloudDataEntity EditIndentDif()
        {
            var msg = new CloudDataEntity();

            using (DbBase db = this.self.GetDbBase())
            {
                DATmboxIndent da = new DATmboxIndent();
                string id = self.Get("id").Value;

                // The transaction is opened before the deletes, so the removal and the rebuild are
                // committed together.
                db.BeginTransaction();

                // Sub rows and style rows for this id are removed first, then rebuilt from the
                // rows GetInsertIndentStyle returns.
                int delete_subresult = da.DeleteIndentSub(db, id);
                int delete_styleresult = da.DeleteIndentStyle(db, id);

                DbArray styleresult = da.GetInsertIndentStyle(db, id);
                int main_nums = 0;
                // These totals accumulate over every style row. If no style rows come back, the
                // main record is still updated, with all totals set to zero.
                decimal main_j_sums = 0, main_j_sums2 = 0, main_x_sums = 0, main_s_sums = 0;
                if (styleresult != null && styleresult.Count > 0)
                {
                    int index = 0;
                    foreach (DbObject obj in styleresult)
                    {
                        index++;
                        // The running index is left-padded with zeros to five digits. For example,
                        // index 7 gives "0000" + "7" = "00007", so the item code is "L00007".
                        // Index 123456 is longer than five digits and is used unpadded.
                        string indexstr = "00000";
                        if (index.ToString().Length > indexstr.Length)
                        {
                            indexstr = index.ToString();
                        }
                        else
                        {
                            indexstr = indexstr.Substring(0, indexstr.Length - index.ToString().Length) + index.ToString();
                        }
                        // The new style id is kept so that each sub row inserted below links to it
                        // through style_code.
                        string styleid = this.self.NewId;
                        int insert_styleresult = da.InsertIndentStyle(db, new
                        {
                            id = styleid,
                            code = obj.GetString("code"),
                            item_code = "L" + indexstr,
                            style_id = obj.GetString("style_id"),
                            nums = obj.GetInt32("nums"),
                            j_cost = obj.GetDecimal("j_cost"),
                            j_price = obj.GetDecimal("j_price"),
                            x_price = obj.GetDecimal("x_price"),
                            discount = obj.GetDecimal("discount"),
                            s_price = obj.GetDecimal("s_price")
                        });
                        // The totals add up the query's precomputed columns jpsums, jcsums, xpsums
                        // and spsums rather than multiplying prices by nums here.
                        main_nums += obj.GetInt32("nums");
                        main_j_sums += obj.GetDecimal("jpsums");
                        main_j_sums2 += obj.GetDecimal("jcsums");
                        main_x_sums += obj.GetDecimal("xpsums");
                        main_s_sums += obj.GetDecimal("spsums");

                        // Sub rows are fetched per style_id, so each group attaches only to the
                        // style row just inserted.
                        DbArray subresult = da.GetInsertIndentSub(db, id, obj.GetString("style_id"));
                        if (subresult != null && subresult.Count > 0)
                        {
                            foreach (DbObject ls in subresult)
                            {
                                int insert_subresult = da.InsertIndentSub(db, new
                                {
                                    id = this.self.NewId,
                                    code = ls.GetString("code"),
                                    style_code = styleid,
                                    clothing_id = ls.GetString("clothing_id"),
                                    nums = ls.GetInt32("nums"),
                                    j_cost = ls.GetDecimal("j_cost"),
                                    j_price = ls.GetDecimal("j_price"),
                                    x_price = ls.GetDecimal("x_price"),
                                    discount = ls.GetDecimal("discount"),
                                    s_price = ls.GetDecimal("s_price")
                                });
                            }
                        }
                    }
                }
                // The first object holds the new totals and the second selects the main row by id.
                int edit_mainresult = da.EditIndentMain(db, new
                {
                    nums = main_nums,
                    j_sums = main_j_sums,
                    j_sums2 = main_j_sums2,
                    x_sums = main_x_sums,
                    s_sums = main_s_sums
                },
                new { id = id });

                // Commit is reached only if every step above completes without throwing.
                db.Commit();

            }

            // Nothing is set on msg, so callers receive an empty entity.
            return msg;
        }
    }
}
