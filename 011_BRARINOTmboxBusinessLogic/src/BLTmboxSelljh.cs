/*
 * Generates reference details from a document code, and copies a document's details into a packing
 * list. After the copy it records the current user and date as take information, then refreshes
 * the list summary, all through DATmboxSelljh.
 */
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Tmbox.BusinessLogic
{
    [ApiAttr("装箱业务-合并捡货单-业务处理")]
    public class BLTmboxSelljh : BaseBusiness
    {
        [ApiAttr("business.tmbox.selljh.ref.add", "生成参照明细")]
        public void AddRefsub()
        {
            string id = self.Get("code").Value;
            self.CheckStringParams("单据编号", id);
            using (DbBase db = self.GetDbBase())
            {
                var DA = new DataAccess.DATmboxSelljh();
                DA.addRefsub(db, id);
            }
        }
        [ApiAttr("business.tmbox.selljh.sub.copy", "读入单据明细到装箱单")]
        public void CopySubToTmbox()
        {
            string id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id);
            string boxid = self.Get("boxid").Value;
            self.CheckStringParams("装箱单号", boxid);
            using (DbBase db = self.GetDbBase())
            {
                var DA = new DataAccess.DATmboxSelljh();
                DA.copySubTobox(db, id, boxid);
                // The take name and date are recorded against the source document id, not the box
                // id, between the copy and the summary refresh.
                DA.UpdateBoxTakeInfo(db, new { take_name = self.UserName, take_date = self.GetDate, code = id });
                DA.updateBoxSummary(db, boxid);
            }
        }
    }
}
