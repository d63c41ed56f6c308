/*
 * Copies a source document's detail rows into the packing list given by boxid and then refreshes
 * that list's summary, using a DbBase opened for the call.
 */
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Tmbox.BusinessLogic
{
    [ApiAttr("装箱业务-盘点单-业务处理")]
    public class BLTmboxInventory : BaseBusiness
    {
        [ApiAttr("business.tmbox.inventory.ref.add", "生成参照明细")]
        public void AddRefsub()
        {
        }
        [ApiAttr("business.tmbox.inventory.sub.copy", "读入单据明细到装箱单")]
        public void CopySubToTmbox()
        {
            string id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id);
            string boxid = self.Get("boxid").Value;
            self.CheckStringParams("装箱单号", boxid);
            using (DbBase db = self.GetDbBase())
            {
                var DA = new DataAccess.DATmboxInventory();
                DA.copySubTobox(db, id, boxid);
                // The summary is updated after the copy, so it reflects the rows just added.
                DA.updateBoxSummary(db, boxid);
            }
        }
    }
}
