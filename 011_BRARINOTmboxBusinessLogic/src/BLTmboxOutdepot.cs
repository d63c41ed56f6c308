/*
 * Exposes two API endpoints for return-to-factory packing that follow the same pattern as the
 * inbound ones. AddRefsub builds reference details for a document code. CopySubToTmbox copies a
 * document's details into box boxid and then refreshes that box's summary. Both check their
 * parameters with CheckStringParams before opening a connection and delegate to DATmboxOutdepot
 * inside a using block.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess;
using BRARINO.Tmbox.DataAccess;

namespace BRARINO.Tmbox.BusinessLogic
{
    /// <summary>
    /// 退厂装箱业务
    /// </summary>
    [ApiAttr("装箱业务-商品退厂单-业务处理")]
    public class BLTmboxOutdepot : BaseBusiness
    {
        /// <summary>
        /// 生成参照明细
        /// </summary>
        [ApiAttr("business.tmbox.outdepot.ref.add", "生成参照明细")]
        public void AddRefsub()
        {
            string code = this.self.Get("code").Value;
            this.self.CheckStringParams("单据编号", code, true, 301);

            using (DbBase base_ = this.self.GetDbBase())
            {
                DATmboxOutdepot datmbox = new DATmboxOutdepot();
                datmbox.addRefsub(base_, code);
            }
        }

        /// <summary>
        /// 读入单据明细到装箱单
        /// </summary>
        [ApiAttr("business.tmbox.outdepot.sub.copy", "读入单据明细到装箱单")]
        public void CopySubToTmbox()
        {
            string id = this.self.Get("id").Value;
            this.self.CheckStringParams("单据编号", id, true, 301);
            string boxid = this.self.Get("boxid").Value;
            this.self.CheckStringParams("装箱单号", boxid, true, 301);           

            using (DbBase base_ = this.self.GetDbBase())
            {
                DATmboxOutdepot datmbox = new DATmboxOutdepot();
                // The copy runs before updateBoxSummary on the same connection, so the summary
                // step sees the rows just copied.
                datmbox.copySubTobox(base_,id,boxid);
                datmbox.updateBoxSummary(base_, boxid);
            }
        }   
    }
}
