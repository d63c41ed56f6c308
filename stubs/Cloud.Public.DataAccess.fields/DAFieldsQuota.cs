// Stand-in for the outside framework's field-list class DAFieldsQuota
// (Cloud.Public.DataAccess.fields): the columns of the logistics shipping list
// (DALogisticsSet.pageQuery), a plain field list.
using System.Collections.Generic;
using Cloud.Public;

namespace Cloud.Public.DataAccess.fields
{
    public partial class DAFieldsQuota
    {
        public List<CloudFieldEntity> GetLogisticsSetQueryFields()
        {
            return new List<CloudFieldEntity>
            {
                new CloudFieldEntity(100001, "formname", "业务类型", 88),
                new CloudFieldEntity(100002, "code", "单据编号", 165),
                new CloudFieldEntity(100003, "setdepotid", "发货地编号", 88),
                new CloudFieldEntity(100004, "depotid", "收货地编号", 88),
                new CloudFieldEntity(100005, "sure_date", "登账时间", 120),
                new CloudFieldEntity(100006, "comment", "备注", 120)
            };
        }
    }
}
