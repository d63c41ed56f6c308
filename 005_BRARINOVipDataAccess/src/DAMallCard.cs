/*
 * Keeps mall recommendation card documents in vip_mall_card and their depots in vip_mall_carddpt,
 * where each depot row's code holds the card id. addDepot and delDepot act on the depots in #dpt
 * prepared by AddPowerDepot, and insertCarddpt links one given depot.
 */
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Vip.DataAccess
{
    /// <summary>
    /// P660 推荐卡设置
    /// </summary>
    public class DAMallCard
    {
        /// <summary>
        /// 新增积分商城推荐卡设置单据
        /// </summary>
        public void add(DbBase db, object data)
        {
            db.Insert("vip_mall_card", data);
        }

        /// <summary>
        /// 积分商城推荐卡设置单据编辑
        /// </summary>
        public void edit(DbBase db, object data, object where)
        {
            db.Update("vip_mall_card", data, where);
        }
        /* 门店 积分商城，推荐积分商城*/
        /// <summary>
        /// 添加适用门店
        /// </summary>
        public void addDepot(DbBase db, string id, CloudParamEntity p)
        {
            var sqlbuild = new SqlBuilderEntity(db, p);
            sqlbuild.AddPowerDepot(p);
            // The MERGE adds only depot links the card lacks, and each new row takes its id from
            // dbo.func_id().
            sqlbuild.AppendLine(@"MERGE INTO vip_mall_carddpt AS a
USING
(
	SELECT id FROM #dpt
	) b ON a.code=@code AND a.depot_id = b.id
WHEN NOT MATCHED THEN INSERT(id,code,depot_id)
VALUES(dbo.func_id(),@code,b.id);");
            //生成表，并插入数据 #dpt
            sqlbuild.Execute(new { code = id });
        }
        /// <summary>
        /// 删除适用门店
        /// </summary>
        public void delDepot(DbBase db, string id, CloudParamEntity p)
        {
            var sqlbuild = new SqlBuilderEntity(db, p);
            sqlbuild.AddPowerDepot(p);
            // Only links to depots in #dpt are removed; the card's other depots remain.
            sqlbuild.AppendLine(@"delete a from vip_mall_carddpt a
where a.code = @id and a.depot_id in(select id from #dpt);");
            //生成表，并插入数据 #dpt
            sqlbuild.Execute(new { id = id });
        }
        public void insertCarddpt( DbBase db,string depot_id,string card_id)
        {
           // The insert below runs only when this lookup finds no link, so an existing pair is
           // left as is. A new row's id comes from CloudHelper.NewId() rather than from the SQL
           // function used in addDepot.
           DbObject defult =  db.QueryItem("select id from vip_mall_carddpt where depot_id=@depot_id and code= @card_Id",new { depot_id = depot_id, card_Id = card_id });

            if (defult.IsEmpty())
            {
                db.Insert("vip_mall_carddpt", new { id = CloudHelper.NewId(), code = card_id, depot_id = depot_id });
            }
        }
    }
}
