/*
 * Generates reference details from a document code, and copies a document's detail rows into a
 * packing list, refreshing the list summary afterwards; both go through DATmboxMsellset on a
 * DbBase opened for each call.
 */
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Tmbox.BusinessLogic
{
    [ApiAttr("装箱业务-跨区调拨发货单-业务处理")]
    public class BLTmboxMsellset : BaseBusiness
    {
        [ApiAttr("business.tmbox.msellset.ref.add", "生成参照明细")]
        public void AddRefsub()
        {
            // The document id is read from the code parameter, not id.
            string id = self.Get("code").Value;
            self.CheckStringParams("单据编号", id);
            using (DbBase db = self.GetDbBase())
            {
                var DA = new DataAccess.DATmboxMsellset();
                DA.addRefsub(db, id);
            }
        }
        [ApiAttr("business.tmbox.msellset.sub.copy", "读入单据明细到装箱单")]
        public void CopySubToTmbox()
        {
            string id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id);
            string boxid = self.Get("boxid").Value;
            self.CheckStringParams("装箱单号", boxid);
            using (DbBase db = self.GetDbBase())
            {
                var DA = new DataAccess.DATmboxMsellset();
                DA.copySubTobox(db, id, boxid);
                // The summary runs after the copy, so its totals cover the new rows.
                DA.updateBoxSummary(db, boxid);
            }
        }
    }
}
