/*
 * Exposes four API endpoints for inbound packing. Two of them build reference detail rows from a
 * document code. The other two copy a document's detail rows into the packing box boxid and then
 * refresh that box's summary. Each method reads its parameters from self and checks them with
 * CheckStringParams (flag true, code 301) before it opens a connection. The work is then handed to
 * one DATmboxIndepot instance inside a using block, which disposes the DbBase when the call ends.
 * The indepotplan pair and the plain pair follow the same pattern but call different data-access
 * methods.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess;
using BRARINO.Tmbox.DataAccess;

namespace BRARINO.Tmbox.BusinessLogic
{
    /// <summary>
    /// 入库装箱业务
    /// </summary>
    [ApiAttr("装箱业务-商品入库单-业务处理")]
    public class BLTmboxIndepot : BaseBusiness
    {

        /// <summary>
        /// 到货通知单生成参照明细
        /// </summary>
        [ApiAttr("business.tmbox.indepotplan.ref.add", "到货通知单生成参照明细")]
        public void IndepotplanAddRefsub()
        {
            string code = this.self.Get("code").Value;
            // The code parameter is checked before GetDbBase is called, so a value rejected here
            // never opens a connection.
            this.self.CheckStringParams("单据编号", code, true, 301);

            using (DbBase base_ = this.self.GetDbBase())
            {
                DATmboxIndepot datmbox = new DATmboxIndepot();
                datmbox.IndepotplanaddRefsub(base_, code);
            }
        }

        /// <summary>
        /// 到货通知单读入单据明细到装箱单
        /// </summary>
        [ApiAttr("business.tmbox.indepotplan.sub.copy", "到货通知单读入单据明细到装箱单")]
        public void IndepotplanCopySubToTmbox()
        {
            string id = this.self.Get("id").Value;
            // Both id and boxid are checked before any connection is opened.
            this.self.CheckStringParams("单据编号", id, true, 301);
            string boxid = this.self.Get("boxid").Value;
            this.self.CheckStringParams("装箱单号", boxid, true, 301);

            using (DbBase base_ = this.self.GetDbBase())
            {
                DATmboxIndepot datmbox = new DATmboxIndepot();
                // The copy runs before updateBoxSummary on the same connection, so the summary
                // step sees the rows just copied for boxid.
                datmbox.IndepotplancopySubTobox(base_, id, boxid);
                datmbox.updateBoxSummary(base_, boxid);
            }
        }   


        /// <summary>
        /// 生成参照明细
        /// </summary>
        [ApiAttr("business.tmbox.indepot.ref.add", "生成参照明细")]
        public void AddRefsub()
        {
            string code = this.self.Get("code").Value;
            this.self.CheckStringParams("单据编号", code, true, 301);

            using (DbBase base_ = this.self.GetDbBase())
            {
                DATmboxIndepot datmbox = new DATmboxIndepot();
                datmbox.addRefsub(base_, code);
            }
        }

        /// <summary>
        /// 读入单据明细到装箱单
        /// </summary>
        [ApiAttr("business.tmbox.indepot.sub.copy", "读入单据明细到装箱单")]
        public void CopySubToTmbox()
        {
            string id = this.self.Get("id").Value;
            this.self.CheckStringParams("单据编号", id, true, 301);
            string boxid = this.self.Get("boxid").Value;
            this.self.CheckStringParams("装箱单号", boxid, true, 301);

            using (DbBase base_ = this.self.GetDbBase())
            {
                DATmboxIndepot datmbox = new DATmboxIndepot();
                datmbox.copySubTobox(base_, id, boxid);
                // The order is the same as in the plan variant: copy first, then refresh the
                // summary for boxid on the same connection.
                datmbox.updateBoxSummary(base_, boxid);
            }
        }   
    }
}
