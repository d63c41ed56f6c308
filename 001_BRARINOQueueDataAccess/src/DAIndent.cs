using System.Collections.Generic;
using Cloud.Public;

namespace BRARINO.Queue.DataAccess
{
    /// <summary>
    /// 订单
    /// </summary>
    public class DAIndent
    {
        /// <summary>
        /// 生成订单操作的单据记录
        /// </summary>
        /// <param name="db"></param>
        public void GetIndentCzInfo(DbBase db, CloudParamEntity p)
        {
            ((DbFactory)db).Execute(@"MERGE INTO u_indent_cz  AS aa
USING
(
	SELECT cz_id,id FROM dbo.u_quota t1
	WHERE cz_id >0
	) AS bb ON aa.code = bb.cz_id AND aa.cz_id = bb.id 
WHEN NOT MATCHED THEN INSERT(code,cz_id,cr_date)
VALUES(bb.cz_id,bb.id,GETDATE());");
        }
    }
}
