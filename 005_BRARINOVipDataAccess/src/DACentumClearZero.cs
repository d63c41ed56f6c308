/*
 * Builds and posts documents that clear members' points to zero, using s_vipclearcentum as a work
 * table split per operator by userid. GetCentumZero fills it for one member type: opening points
 * are the sum of records dated before filter_date, and closing points are the sum of all records.
 * GetCentumZeroByValid pages the rows with a state label, and CentumZeroInvaildEdit lowers opening
 * points that exceed closing points. Add writes a vip_jfchange header and AddSub writes negated
 * lines into vip_jfchangesub from the work rows. check_chksure refuses approval of a document
 * without lines, and DelData empties the operator's work rows.
 */
using System;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Vip.DataAccess
{
    public class DACentumClearZero
    {
        /// <summary>
        /// 据时间过滤清零积分数据
        /// </summary>
        public DbPageTable GetCentumZeroByValid(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            var sql = new StringBuilder();
            
            // The state is '可清零' when opening ≤ closing, that is, the member still holds at least
            // what was earned before the date. For example qc 100 and qm 150 gives 可清零, while qc
            // 100 and qm 60 gives 积分不足. Null values count as 0.
            sql.AppendLine(@"
SELECT * FROM (
	SELECT b.id AS vipuser_id,b.vipcode,b.name AS vipname,b.mobtel,a.qc_centum,qm_centum AS qm_centum,a.cr_date,a.viptype_id,CASE WHEN ISNULL(a.qc_centum,0) <= ISNULL(a.qm_centum,0) THEN '可清零' ELSE '积分不足' END AS states
	FROM s_vipclearcentum AS a
	INNER JOIN vip_user AS b ON a.vipuser_id = b.id
    WHERE a.userid = @userid
) AS a");
            // When isshow is true, only clearable rows are listed. The WHERE applies to the outer
            // derived table aliased a.
            if (p.Get("isshow").ToBool())
            {
                sql.AppendLine(@"WHERE ISNULL(a.qc_centum,0) <= ISNULL(a.qm_centum,0)");
            }
            pt.Sql = sql.ToString();
            // This is the same comparison the state label uses, and it is also the condition
            // AddSub uses when it picks rows.
            pt.PrimaryKey = "states,vipcode";
            return db.PageQuery(pt, new { userid = p.UserId });
        }

        public DbArray GetVipType(DbBase db)
        {
            var sql = new StringBuilder();
            sql.AppendLine("SELECT id,name FROM dbo.vip_type");
            // The empty anonymous object supplies no parameters; every vip_type row is returned.
            return db.Query(sql.ToString(), new {});
        }

        /// <summary>
        /// 计算会员积分是否要清零
        /// </summary>
        public void GetCentumZero(DbBase db, String temp, CloudParamEntity p)
        {
            StringBuilder sql = new StringBuilder();
            // The script first deletes this operator's old rows, so running it again starts fresh.
            // #temp keeps only nonzero point records of members of type @filter_viptype. Only
            // members with records before the date get a row, and the UPDATE fills qm_centum for
            // those rows alone. Rows with zero opening points are then dropped. Example: +100
            // before the date, then +50 and −30 after it, gives qc 100 and qm 120.
            sql.AppendLine(@"
DELETE s_vipclearcentum WHERE userid=@userid

IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT a.vipuser_id,b.depot_id,a.sure_date,a.centum
INTO #temp
FROM dbo.vip_account_records a
LEFT JOIN dbo.vip_user b on a.vipuser_id = b.id
INNER JOIN dbo.vip_type c on b.viptype_id = c.id
WHERE isnull(a.centum,0) != 0 and c.id = @filter_viptype

--期初积分 qc_jf
INSERT INTO s_vipclearcentum(vipuser_id,qc_centum,userid,cr_date,viptype_id)
SELECT vipuser_id,SUM(centum),@userid,@filter_date,@filter_viptype
FROM #temp 
WHERE sure_date < @filter_date
GROUP BY vipuser_id

--期末积分 qm_jf
UPDATE a SET qm_centum = b.qm_centum,userid = @userid,cr_date = @filter_date,viptype_id = @filter_viptype
FROM s_vipclearcentum AS a
INNER JOIN (
	SELECT t1.vipuser_id,SUM(t1.centum) AS qm_centum 
	FROM #temp AS t1 
	GROUP BY t1.vipuser_id
) AS b ON a.vipuser_id = b.vipuser_id
WHERE a.userid = @userid

DELETE s_vipclearcentum WHERE userid = @userid AND ISNULL(qc_centum,0) = 0");
            // The date and member type come from p, and the rows are tagged with the caller's
            // UserId.
            db.Execute(sql.ToString(), new { userid = p.UserId, filter_date = p.Get("filter_date").Value, filter_viptype = p.Get("filter_viptype").Value });
        }
        /// <summary>
        /// 清零积分数据编辑
        /// </summary>
        public void CentumZeroInvaildEdit(DbBase db, CloudParamEntity p)
        {
            var sql = new StringBuilder();
            // A row whose opening points exceed its closing points has its opening lowered to the
            // closing value, so only what remains is cleared. For example qc 100 and qm 60 becomes
            // qc 60.
            sql.AppendLine(@"UPDATE a SET a.qc_centum = a.qm_centum
FROM s_vipclearcentum a
WHERE a.userid = @userid AND ISNULL(a.qc_centum,0) > ISNULL(a.qm_centum,0)");
            // Unless isloss is set, rows with negative closing points are left out of the
            // lowering. The appended AND extends the WHERE above.
            if (!p.Get("isloss").ToBool())
                sql.AppendLine(@"AND ISNULL(a.qm_centum,0) >= 0");
            // Rows brought down to zero by the update are removed, as GetCentumZero does.
            sql.AppendLine(@"DELETE s_vipclearcentum WHERE userid = @userid AND ISNULL(qc_centum,0) = 0");
            db.Execute(sql.ToString(), new { userid = p.UserId, filter_date = p.Get("filter_date").Value });
        }
        /// <summary>
        /// 新增积分清零单据
        /// </summary>
        public void Add(DbBase db, object data)
        {
            db.Insert("vip_jfchange", data);
        }

        /// <summary>
        /// 添加积分清零单据明细
        /// </summary>
        public void AddSub(DbBase db, String new_id, CloudParamEntity p)
        {
            // Each line's centum is the opening points negated, so qc 100 posts −100. The header
            // id goes into code, and only rows with qc ≤ qm are posted.
            db.Execute(@"
INSERT INTO dbo.vip_jfchangesub(id,code,vipuser_id,centum,cr_date,cr_name)
SELECT dbo.func_newid(),@id,a.vipuser_id,-1 * a.qc_centum, GETDATE(),@userid
FROM s_vipclearcentum a
WHERE a.userid = @userid AND ISNULL(a.qc_centum,0) <= ISNULL(a.qm_centum,0)", new { id = new_id, userid = p.UserId });
        }
        /// <summary>
        /// 审核会员积分清零
        /// </summary>
        public DbObject check_status(DbBase db, string id)
        {
            // Returns the header's chk_sure and sure columns so the caller can read its state.
            return db.Single("select id,chk_sure,sure from vip_jfchange where id=@id", new { id = id });
        }
        /// <summary>
        /// 审核会员积分清零-判断单据是否存在明细
        /// </summary>
        public void check_chksure(DbBase db, string id)
        {
            // Throws ResultException when the document has no lines at all.
            if (!db.ExistsSql("select top 1 1 from vip_jfchangesub where code=@id", new { id = id }))
            {
                throw new ResultException("没有录入单据明细，不允许审核！");
            }
        }
        /// <summary>
        /// 会员积分清零状态改变
        /// </summary>
        public void edit_status(DbBase db, object data, object where)
        {
            db.Update("vip_jfchange", data, where);
        }
        public void DelData(DbBase db, CloudParamEntity p)
        {
            // Removes every work row belonging to the caller's UserId.
            db.Delete("s_vipclearcentum", new { userid = p.UserId });
        }
    
        /// <summary>
        /// 添加积分清零单据明细：只取该店铺的会员，明细备注为单据备注
        /// </summary>
        public void AddSub(DbBase db, String new_id, CloudParamEntity p, string comment, string depot_id)
        {
            // Works like the other AddSub, but it takes only work rows whose depot_id equals the
            // given depot and it copies comment onto each line.
            db.Execute(@"
INSERT INTO dbo.vip_jfchangesub(id,code,vipuser_id,centum,cr_date,cr_name,comment)
SELECT dbo.func_newid(),@id,a.vipuser_id,-1 * a.qc_centum, GETDATE(),@userid,@comment
FROM s_vipclearcentum a
WHERE a.userid = @userid AND a.depot_id = @depot_id AND ISNULL(a.qc_centum,0) <= ISNULL(a.qm_centum,0)", new { id = new_id, userid = p.UserId, comment = comment, depot_id = depot_id });
        }
}
}
