/*
 * Posts an approved retail price-change bill without a session user, writing a fixed system
 * identity and comment. It then adds the matching style price rows through BLSellstyPricetj in one
 * transaction.
 */
using System.Text;
using Cloud.Public.Entity;
using Cloud.Public;
using BRARINO.Finance.DataAccess;
using Cloud.Public.BusinessLogic.finance;

namespace BRARINO.Finance.BusinessLogic
{
    [ApiAttr("财务管理-调价管理-自动任务")]
    public class BLPriceChangeTask : BaseBusiness
    {
        [ApiAttr("business.pricechange.task.retailprice.sure", "自动登帐零售调价单")]
        public void AutoSureRetailPrice()
        {
            var obj = self.GetDbObject;
            using (var db = self.GetDbBase())
            {
                var dapt = new DAPriceChangeTask();
                // The bill is loaded by the request id, and its chk_sure and sure flags decide
                // whether posting may go ahead: it needs to be approved and not yet posted.
                var pritem = dapt.getPricechangeItem(db, obj.GetString("id"));
                if (pritem.IsEmpty())
                {
                    self.ShowRaiseMessage("调价单据不存在！");
                }
                if(pritem.GetInt32("chk_sure")==0)
                {
                    self.ShowRaiseMessage("单据未审核！");
                }
                if (pritem.GetInt32("sure") > 0)
                {
                    self.ShowRaiseMessage("单据已登帐！");
                }
                var id = obj.GetString("id");
                // status is fixed at 2, so the switch always runs the case 2 branch. That branch
                // checks the flags again, throwing ResultException when they fail.
                var status = 2;
                var date = self.GetDate;
                var comment = "系统预约自动登帐";

                var dasd = new DAPricechangestytjcolor();

                switch (status)
                {
                    case 2:
                        if (pritem.GetInt32("sure") > 0)
                        {
                            throw new ResultException("单据已登帐，不允许此操作！");
                        }
                        if (pritem.GetInt32("chk_sure") == 0)
                        {
                            throw new ResultException("单据没有审核，不允许此操作！");
                        }
                        db.BeginTransaction();
                        // sure is written as 2 with status 1, and the fixed id and name take the
                        // place of the session user. The edit and AddRetailPriceTjSty share the
                        // transaction closed by the Commit below.
                        dasd.edit(db, new { sure = 2, status = 1, sure_id = "0000", sure_name = "系统管理员", sure_comment = comment, sure_date = date }, id);
                        var blsp = new BLSellstyPricetj(self.Params);
                        blsp.AddRetailPriceTjSty(db, id);
                        db.Commit();
                        break;
                }
            }

        }
    }
}
