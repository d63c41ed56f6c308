/*
 * Returns boxing detail rows as JSON, handing every request parameter straight to
 * DATmboxBoningSub.GetBoxingSub.
 */
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Tmbox.BusinessLogic
{
    [ApiAttr("款式装箱档案明细")]
    public class BLTmboxBoningSub : BaseBusiness
    {
        [ApiAttr("business.boxningsub.indepotitem.get", "款式装箱档案明细")]
        public CloudDataEntity GetBoxSub()
        {

            CloudDataEntity res = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DataAccess.DATmboxBoningSub DA = new DataAccess.DATmboxBoningSub();
                // The filter values come from the request parameters as a whole, so this method
                // reads none itself.
                res.Data = JsonHelper.ModelToJson(DA.GetBoxingSub(db, this.self.Params));
            }
            return res;
        }
    }
}
