/*
 * Handles packing for a document in four endpoints: generating reference details from the document
 * code, copying document details into a packing list, and receiving-side versions of both. Each
 * endpoint opens its own DbBase and creates a DATmboxMoveset. Both copy endpoints follow the copy
 * with updateBoxSummary on the box id.
 */
using System;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Tmbox.BusinessLogic
{
    [ApiAttr("装箱业务-店铺调拨发货单-业务处理")]
    public class BLTmboxMoveset : BaseBusiness
    {
        [ApiAttr("business.tmbox.moveset.ref.add", "生成参照明细")]
        public void AddRefsub()
        {
            // The document id is read from the code parameter here, while the copy endpoints read
            // it from id.
            string id = self.Get("code").Value;
            self.CheckStringParams("单据编号", id);
            using (DbBase db = self.GetDbBase())
            {
                var DA = new DataAccess.DATmboxMoveset();
                DA.addRefsub(db, id);
            }
        }
        [ApiAttr("business.tmbox.moveset.sub.copy", "读入单据明细到装箱单")]
        public void CopySubToTmbox()
        {
            string id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id);
            string boxid = self.Get("boxid").Value;
            self.CheckStringParams("装箱单号", boxid);
            using (DbBase db = self.GetDbBase())
            {
                var DA = new DataAccess.DATmboxMoveset();
                DA.copySubTobox(db, id, boxid);
                // The summary refresh runs after the copy, so the totals include the copied rows.
                DA.updateBoxSummary(db, boxid);
            }
        }

        [ApiAttr("business.tmbox.moveget.ref.add", "调拨按箱收货生成参照明细")]
        public void AddGetSub()
        {
            string id = self.Get("code").Value;
            // This endpoint checks code itself with IsNullOrWhiteSpace instead of
            // CheckStringParams, so a blank or whitespace-only code reports the message.
            if (System.String.IsNullOrWhiteSpace(id)) { self.ShowRaiseMessage("单据编号不能为空！"); }
            
            using (DbBase db = self.GetDbBase())
            {
                var DA = new DataAccess.DATmboxMoveset();
                DA.AddGetRefSub(db, id);
            }
        }
        [ApiAttr("business.tmbox.moveget.sub.copy", "调拨按箱收货读入单据明细")]
        public void CopyGetSubToTmbox()
        {
            string id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id);
            string boxid = self.Get("boxid").Value;
            self.CheckStringParams("装箱单号", boxid);
            using (DbBase db = self.GetDbBase())
            {
                var DA = new DataAccess.DATmboxMoveset();
                // This uses the receiving copy, copyGetSubTobox, but the same summary update as
                // CopySubToTmbox.
                DA.copyGetSubTobox(db, id, boxid);
                DA.updateBoxSummary(db, boxid);
            }
        }
    }
    
}
