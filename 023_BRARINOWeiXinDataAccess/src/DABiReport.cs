/*
 * Builds and runs SQL that produces a depot selection list and updates its check flags.
 * GetSelectDepotInfo either copies dbo.b_depot into a new table named by temp, with each row
 * checked 'true', or reads an existing table named by dpt_temp. SaveSelectDepotInfo then sets
 * 'true' or 'false' on the dpt_temp table, depending on whether each depot_id appears in the temp
 * table. Table names pass through QuoteName before they are spliced into the SQL.
 */
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using BRARINO.WeiXin.DataAccess;

namespace BRARINO.WeiXin.DataAccess
{
    /// <summary>
    /// BI报表-配货业务-业务处理
    /// </summary>
    [ApiAttr("BI报表-配货业务-业务处理")]
    public partial class DABiReport
    {
        #region 获取查看的仓库数据集
        /// <summary>
        /// 获取查看的仓库数据集
        /// </summary>
        /// <param name="db">db</param>
        /// <param name="temp">#表</param>
        /// <param name="dpt_temp">是否存在仓库临时表</param>
        /// <returns>仓库数据集</returns>
        public DbArray GetSelectDepotInfo(DbBase db, string temp, string dpt_temp)
        {
            StringBuilder strSql = new StringBuilder();

            // When dpt_temp is empty or whitespace, a fresh table is built. Otherwise the existing
            // table is returned as it stands.
            if (string.IsNullOrWhiteSpace(dpt_temp))
            {
                // SELECT INTO creates the table named temp, so that table must not already exist.
                // depot_id is cast to a string here, and SaveSelectDepotInfo matches on this
                // column.
                strSql.AppendLine(@"
SELECT CAST(a.id AS VARCHAR(100)) AS depot_id,a.depotid,a.s_name AS depot_name,a.helpid,CAST('true' AS VARCHAR(20)) AS [check]
INTO " + QuoteName(temp) + @"
FROM dbo.b_depot AS a
ORDER BY a.depotid

SELECT * FROM " + QuoteName(temp));
            }
            else
            {
                strSql.AppendLine(@"SELECT * FROM " + QuoteName(dpt_temp));
            }
            return db.Query(strSql.ToString());
        }
        #endregion

        /// <summary>
        /// 将表名作为带方括号的标识符输出
        /// </summary>
        private static string QuoteName(string name)
        {
            // Doubling each closing bracket keeps it inside the identifier. For example, "a]b"
            // becomes "[a]]b]".
            return "[" + name.Replace("]", "]]") + "]";
        }

        #region 保存查看的仓库数据集
        /// <summary>
        /// 保存查看的仓库数据集
        /// </summary>
        /// <param name="db">db</param>
        /// <param name="dtype"> 1：全选 0：反选</param>
        /// <param name="dpt_temp">是否存在仓库临时表</param>
        /// <param name="temp">#表</param>
        public void SaveSelectDepotInfo(DbBase db, bool dtype, string dpt_temp, string temp)
        {
            StringBuilder strSql = new StringBuilder();
            string dptTable = QuoteName(dpt_temp);
            string selTable = QuoteName(temp);

            // When dtype is true, depots listed in temp become 'true' and all others become
            // 'false'. When it is false, listed depots become 'false' and the rest become 'true'.
            if (dtype)
            {
                strSql.AppendLine(@"
UPDATE a SET a.[check] = 'true'
FROM " + dptTable + @" AS a 
WHERE EXISTS(SELECT TOP 1 1 FROM " + selTable + @" AS b WHERE a.depot_id = b.depot_id)

UPDATE a SET a.[check] = 'false'
FROM " + dptTable + @" AS a 
WHERE NOT EXISTS(SELECT TOP 1 1 FROM " + selTable + @" AS b WHERE a.depot_id = b.depot_id)");
            }
            else
            {
                strSql.AppendLine(@"
UPDATE a SET a.[check] = 'false'
FROM " + dptTable + @" AS a 
WHERE EXISTS(SELECT TOP 1 1 FROM " + selTable + @" AS b WHERE a.depot_id = b.depot_id)

UPDATE a SET a.[check] = 'true'
FROM " + dptTable + @" AS a 
WHERE NOT EXISTS(SELECT TOP 1 1 FROM " + selTable + @" AS b WHERE a.depot_id = b.depot_id)");
            }

            // Both UPDATEs run as one batch. Together they cover every row, since one handles the
            // rows that match temp and the other handles the rows that do not.
            db.Execute(strSql.ToString(), new { });
        }
        #endregion
    }
}
