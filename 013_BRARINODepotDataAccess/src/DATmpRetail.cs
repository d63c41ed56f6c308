using Cloud.Public;

namespace BRARINO.Depot.DataAccess
{
    public class DATmpRetail
    {

        /// <summary>
        /// 添加销售记录
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void add(DbBase db, object data)
        {
            db.Insert("u_tmpretail", data);
        }

        /// <summary>
        /// 修改
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="id"></param>
        public void edit(DbBase db, object data, string id)
        {
            db.Update("u_tmpretail", data, new { id = id });
        }

        /// <summary>
        /// 删除销售单明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void delSub(DbBase db, string id)
        {
            db.Delete("u_tmpretailsub", new { code = id });
        }

        /// <summary>
        /// 增加明细记录
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        public void addSub(DbBase db, object p)
        {
            db.Insert("u_tmpretailsub", p);
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void delItem(DbBase db, string id)
        {
            db.Delete("u_tmpretail", new { id = id });
            delSub(db, id);
        }
    }
}
