/*
 * Generates reference details for a document from its code, and copies the document's details into
 * a packing list, refreshing the list summary afterwards; each call opens its own DbBase and
 * DATmboxOutindentsq.
 */
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Tmbox.BusinessLogic
{
    [ApiAttr("装箱业务-退货申请单-业务处理")]
    public class BLTmboxOutindentsq : BaseBusiness
    {
        [ApiAttr("business.tmbox.outindentsq.ref.add", "生成参照明细")]
        public void AddRefsub()
        {
            // The document id comes from the code parameter.
            string id = self.Get("code").Value;
            self.CheckStringParams("单据编号", id);
            using (DbBase db = self.GetDbBase())
            {
                var DA = new DataAccess.DATmboxOutindentsq();
                DA.addRefsub(db, id);
            }
        }
        [ApiAttr("business.tmbox.outindentsq.sub.copy", "读入单据明细到装箱单")]
        public void CopySubToTmbox()
        {
            string id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id);
            string boxid = self.Get("boxid").Value;
            self.CheckStringParams("装箱单号", boxid);
            using (DbBase db = self.GetDbBase())
            {
                var DA = new DataAccess.DATmboxOutindentsq();
                DA.copySubTobox(db, id, boxid);
                // The summary runs after the copy, so it reflects the new rows.
                DA.updateBoxSummary(db, boxid);
            }
        }
        
    }
    
}
