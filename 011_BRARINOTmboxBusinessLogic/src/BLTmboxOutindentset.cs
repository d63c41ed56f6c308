/*
 * Builds reference details for a document, choosing between two DATmboxOutindentset methods by
 * whether the document refers to an existing check record. It also copies the document's details
 * into a packing list and updates the list summary afterwards.
 */
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Tmbox.BusinessLogic
{
    [ApiAttr("装箱业务-退货发货单-业务处理")]
    public class BLTmboxOutindentset : BaseBusiness
    {
        [ApiAttr("business.tmbox.outindentset.ref.add", "生成参照明细")]
        public void AddRefsub()
        {
            string id = self.Get("code").Value;
            self.CheckStringParams("单据编号", id);
            using (DbBase db = self.GetDbBase())
            {
                var DA = new DataAccess.DATmboxOutindentset();

                //退货发货单生成装箱单，判断是否为退货批核单生成
                {
                    // The header is loaded first because its cz_id names the possible reference
                    // record.
                    DbObject headerObject = DA.getOutindentSet(db, id);
                    if (headerObject.IsEmpty()) { self.ShowRaiseMessage("单据已删除，不允许此操作！"); }

                    string refBillID;
                    refBillID = headerObject.GetString("cz_id");

                    // addRefchkSub is used only when cz_id is non-blank and getOutindentChk finds
                    // a record for it. A blank cz_id and a reference that no longer exists both
                    // fall back to addRefsub on the document alone.
                    if (!string.IsNullOrWhiteSpace(refBillID))
                    {
                        DbObject refBillObject = DA.getOutindentChk(db, refBillID);
                        if (!refBillObject.IsEmpty())
                        {
                            DA.addRefchkSub(db, id, refBillID);
                        }
                        else
                        {
                            DA.addRefsub(db, id);
                        }
                    }
                    else
                    {
                        DA.addRefsub(db, id);
                    }
                }
            }
        }
        [ApiAttr("business.tmbox.outindentset.sub.copy", "读入单据明细到装箱单")]
        public void CopySubToTmbox()
        {
            string id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id);
            string boxid = self.Get("boxid").Value;
            self.CheckStringParams("装箱单号", boxid);
            using (DbBase db = self.GetDbBase())
            {
                var DA = new DataAccess.DATmboxOutindentset();
                DA.copySubTobox(db, id, boxid);
                // The summary update follows the copy, so it counts the rows just copied.
                DA.updateBoxSummary(db, boxid);
            }
        }
    }
}
