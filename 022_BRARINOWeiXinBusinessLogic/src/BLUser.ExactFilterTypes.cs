/*
 * Builds groups of filter options and adds them to a DbObject the caller passes in, picking the
 * group by the type string. Each type it knows yields one DbArray of option entries, stored under
 * the key count.ToString(). The type strings all differ, so a call adds at most one key, and an
 * unknown or null type returns obj unchanged. A few groups are fixed lists built in code; the rest
 * come from the database, either through DABiReport.GetLookSubInfo with a lookup code or through
 * inline SQL run by db.Query. Database rows become entries by building an it object from a filter
 * key, a label, the row id and the row name, serialising it to JSON and parsing that back into a
 * DbObject, while the supplier group also reads session data to pick a per-user permission table
 * whose name is cleaned by SafeIdentifier.
 */
namespace BRARINO.WeiXin.BusinessLogic
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Text;
    using System.Web;
    using System.Web.Script.Serialization;

    using Cloud.DataService.BusinessLogic;
    using Cloud.Public;
    using Cloud.Public.BusinessLogic;
    using Cloud.Public.Domain;
    using Cloud.Public.Entity;
    using BRARINO.WeiXin.DataAccess;

    /// <summary>
    /// <para>业务逻辑类:用户基本信息业务逻辑</para>
    /// </summary>
    public partial class BLUser : BaseBusiness
    {
        /// <summary>
        /// 供应链的过滤常规
        /// </summary>
        /// <param name="db">数据库</param>
        /// <param name="obj">传入对象dbo</param>
        /// <param name="type">类型</param>
        /// <param name="count">计数器</param>
        internal DbObject FilterExactType(DbBase db, DbObject obj, string type, int count)
        {
            // Only the branches that pass a lookup code to GetLookSubInfo use this helper; the
            // branches with inline SQL call db.Query on the database handle instead.
            DABiReport dab = new DABiReport();
            // The key counter starts at the caller's count and is bumped with a post-increment, so
            // the group added by this call is stored under the original count: for count = 4 the
            // key is "4". The incremented value stays local. A caller that adds several groups
            // into the same obj has to advance its own count to keep the keys distinct, for
            // example by checking whether obj gained a key.
            int i = count;
            // Scratch array for the group being built; the branch that runs assigns a fresh
            // DbArray before filling it, so the group stored in obj is a new array each call.
            DbArray doary = null;
            // Holds the raw rows for the database-backed branches; it is set to null before each
            // branch and then filled by GetLookSubInfo or db.Query when that branch's type
            // matches.
            DbArray query_li = null;

            // 查询针对个人
            if (type == "user")
            {
                // A single switch-type option keyed filter_cr_user, with both its value and its
                // success flag starting as false.
                doary = new DbArray();
                doary.Add(new DbObject(new Dictionary<string, object> { 
					{ "group_filter", "filter_cr_user" },
					{ "group_name", "查询我建立单据" },
					{ "group_id", "" },
					{ "group_type", "switch" },
					{ "value", false },
					{ "success", false }
				}));
                // The fixed groups are added whenever their type matches, unlike the database
                // groups further down, which are skipped when no rows come back.
                obj.Add((i++).ToString(), doary);
            }
            // 查询针对基础状态
            if (type == "states")
            {
                // Status group with four entries sharing the filter key filter_states. The first
                // is the unrestricted entry, with an empty group_id, an empty string value and
                // success = true. The others have group_id "0", "1" and "2" and hold the matching
                // integers 0, 1 and 2 as their value.
                doary = new DbArray();
                doary.Add(new DbObject(new Dictionary<string, object> {
					{ "group_filter", "filter_states" },
					{ "group_name", "单据状态" },
					{ "group_id", "" },
					{ "group_value", "不限" },
					{ "value", "" },
					{ "success", true }
				}));
                // Only the first entry carries a success key; the coded entries leave it out
                // rather than setting it to false, so a reader that looks up success on them finds
                // no key.
                doary.Add(new DbObject(new Dictionary<string, object> { 
					{ "group_filter", "filter_states" },
					{ "group_name", "单据状态" },
					{ "group_id", "0" },
					{ "group_value", "草稿" },
					{ "value", 0 }
				}));
                doary.Add(new DbObject(new Dictionary<string, object> { 
					{ "group_filter", "filter_states" },
					{ "group_name", "单据状态" },
					{ "group_id", "1" },
					{ "group_value", "已审核" },
					{ "value", 1 }
				}));
                doary.Add(new DbObject(new Dictionary<string, object> { 
					{ "group_filter", "filter_states" },
					{ "group_name", "单据状态" },
					{ "group_id", "2" },
					{ "group_value", "已登账" },
					{ "value", 2 }
				}));

                obj.Add((i++).ToString(), doary);
            }
	     // 查询针对收货基础状态
            if (type == "get_states")
            {
                // Receiving-status variant: it reuses the filter_states key and the same group
                // label as the states group, but offers only the two codes 0 and 1 after the
                // unrestricted entry. Both groups therefore feed values into the same filter key,
                // and a code such as 1 has a different label in each.
                doary = new DbArray();
                doary.Add(new DbObject(new Dictionary<string, object> {
					{ "group_filter", "filter_states" },
					{ "group_name", "单据状态" },
					{ "group_id", "" },
					{ "group_value", "不限" },
					{ "value", "" },
					{ "success", true }
				}));
                // As in the states group, the coded entries leave out success, so only the
                // unrestricted entry of this group has that key.
                doary.Add(new DbObject(new Dictionary<string, object> { 
					{ "group_filter", "filter_states" },
					{ "group_name", "单据状态" },
					{ "group_id", "0" },
					{ "group_value", "未收货" },
					{ "value", 0 }
				}));
                doary.Add(new DbObject(new Dictionary<string, object> { 
					{ "group_filter", "filter_states" },
					{ "group_name", "单据状态" },
					{ "group_id", "1" },
					{ "group_value", "已收货" },
					{ "value", 1 }
				}));

                obj.Add((i++).ToString(), doary);
            }
            // 查询针对日期的筛选
            if (type == "date")
            {
                // Date group keyed filter_date. Its choices are held in value as the strings "",
                // "0", "1" and "2", while the status groups use integers, so a reader comparing
                // values has to expect both types. Here success is set on the entry whose value is
                // "0", not on the unrestricted entry.
                doary = new DbArray();
                doary.Add(new DbObject(new Dictionary<string, object> {
					{ "group_filter", "filter_date" },
					{ "group_name", "单据日期" },
					{ "group_id", "" },
					{ "group_value", "不限" },
					{ "value", "" },
					{ "success", false }
				}));
                // This entry has the same empty group_id as its siblings, so value is the only
                // field that tells the date choices apart.
                doary.Add(new DbObject(new Dictionary<string, object> { 
					{ "group_filter", "filter_date" },
					{ "group_name", "单据日期" },
					{ "group_id", "" },
					{ "group_value", "制单日期" },
					{ "value", "0" },
					{ "success", true }
				}));
                doary.Add(new DbObject(new Dictionary<string, object> { 
					{ "group_filter", "filter_date" },
					{ "group_name", "单据日期" },
					{ "group_id", "" },
					{ "group_value", "审核日期" },
					{ "value", "1" }
				}));
                doary.Add(new DbObject(new Dictionary<string, object> { 
					{ "group_filter", "filter_date" },
					{ "group_name", "单据日期" },
					{ "group_id", "" },
					{ "group_value", "登账日期" },
					{ "value", "2" }
				}));

                obj.Add((i++).ToString(), doary);
            }
            // 搜索
            if (type == "search")
            {
                // Free-text search group: a single input-type entry keyed filter_search_text, with
                // an empty string value and success false; no database call is made for it.
                doary = new DbArray();
                doary.Add(new DbObject(new Dictionary<string, object> {
					{ "group_filter", "filter_search_text" },
					{ "group_name", "模糊搜索" },
					{ "group_id", "" },
					{ "group_type", "input" },
					{ "value", "" },
					{ "success", false }
				}));

                obj.Add((i++).ToString(), doary);
            }
            // 选择供应商类别
            query_li = null;
            // From here on each branch follows one pattern: clear query_li, fetch rows, wrap each
            // row as an entry, and add the group to obj only when at least one row was wrapped.
            // Only the branch whose type matches does any work, since the type strings all differ.
            if (type == "supp_type")
            {
                doary = new DbArray();
                // GetLookSubInfo is called with the lookup code "2005". The loop below reads id
                // and name from each returned row, so the rows need those two columns for the
                // entries to carry values.
                query_li = dab.GetLookSubInfo(db, "2005");
                // The returned DbArray is walked through a cast to List<DbObject>, so each element
                // is handled as one DbObject row.
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    // Each entry gets four strings in this order: the filter key filter_supptype,
                    // the group label, the row's id and the row's name. Every other database
                    // branch passes its own key and label in the same positions.
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_supptype", "供应商类别", item.GetString("id"), item.GetString("name"));
                    // The entry is converted by serialising the it object with ModelToJson and
                    // parsing the text back with JsonToDbObject. The resulting DbObject keys are
                    // therefore whatever names the serialiser writes for that object's members,
                    // not keys chosen in this method.
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                // An empty lookup leaves doary empty; then no key is added and the counter is not
                // advanced, so obj comes back exactly as it was passed in.
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 选择供应商买手
            query_li = null;
            // Same pattern, with lookup code "2020" and filter key filter_suppbuyer.
            if (type == "supp_buyer")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "2020");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_suppbuyer", "供应商买手", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 选择供应商品类
            query_li = null;
            // Same pattern, with lookup code "2021" and filter key filter_suppclass.
            if (type == "supp_class")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "2021");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_suppclass", "供应商品类", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            #region 结算方类型
            // 地区分类
            query_li = null;
            // The dpt_area branch further down passes the same lookup code "2006", so both groups
            // list the same rows and differ only in their filter key and label.
            if (type == "mch_area")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "2006");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    // These entries carry filter_mch_area as their key; the dpt_area branch wraps
                    // the same lookup rows under filter_dpt_area.
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_mch_area", "按地区", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 省级地区分类
            query_li = null;
            if (type == "mch_province")
            {
                // Returns one row per distinct non-blank st_province in b_merchant. ISNULL drops
                // both NULL and empty strings, GROUP BY collapses repeats, and ROW_NUMBER over the
                // province gives lookid, so the final ORDER BY sorts by name under the column's
                // collation. For provinces "B", NULL, "", "A", "B" the result is two rows, "A"
                // then "B". NOLOCK reads without taking shared locks, so values from uncommitted
                // transactions may appear.
                String sql = @"
WITH sub AS 
(
	SELECT dbo.func_id() AS id,ROW_NUMBER() OVER(ORDER BY st_province) AS lookid,st_province AS name
	FROM dbo.b_merchant (NOLOCK)
	WHERE ISNULL(st_province,'')<>''
	GROUP BY st_province
)
SELECT a.id,a.name
FROM sub AS a
ORDER BY a.lookid;";
                doary = new DbArray();
                // Inline SQL runs through db.Query directly rather than through the lookup helper.
                // The rows are wrapped exactly like lookup rows, and the loop reads only the id
                // and name columns.
                query_li = db.Query(sql);
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    // Here the id comes from dbo.func_id() in the query, not from any merchant
                    // column, so the province name is the only value taken from the merchant data.
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_mch_province", "按省份", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 市级地区分类
            query_li = null;
            if (type == "mch_city")
            {
                // Same shape as the province query, over st_city. Cities are grouped by name
                // alone, so two provinces with a city of the same name yield a single entry.
                String sql = @"
WITH sub AS 
(
	SELECT dbo.func_id() AS id,ROW_NUMBER()OVER(ORDER BY st_city) AS lookid,st_city AS name
	FROM dbo.b_merchant (NOLOCK)
	WHERE ISNULL(st_city,'') <> ''
	GROUP BY st_city
)
SELECT a.id,a.name
FROM sub AS a
ORDER BY a.lookid;";
                doary = new DbArray();
                query_li = db.Query(sql);
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_mch_city", "按城市", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 区域级地区分类
            query_li = null;
            if (type == "mch_district")
            {
                // Same shape again, over st_district; districts are also grouped by name alone,
                // without regard to city or province.
                String sql = @"
WITH sub AS 
(
	SELECT dbo.func_id() AS id,ROW_NUMBER()OVER(ORDER BY st_district) AS lookid,st_district AS name
	FROM dbo.b_merchant (NOLOCK)
	WHERE ISNULL(st_district,'')<>''
	GROUP BY st_district
)
SELECT a.id,a.name
FROM sub AS a
ORDER BY a.lookid;";
                doary = new DbArray();
                query_li = db.Query(sql);
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_mch_district", "按区域", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 结算方类型
            query_li = null;
            if (type == "mch_type")
            {
                // Fixed list with no table access: four rows with ids '10', '20', '30' and '50'.
                // ORDER BY lookid compares strings, which matches numeric order here only because
                // every code has two digits; a code such as '100' would sort before '20'.
                String sql = @"
SELECT a.id,a.name
FROM (
	SELECT '10' AS id,'10' AS lookid,'总公司' AS name UNION ALL
	SELECT '20' AS id,'20' AS lookid,'分公司' AS name UNION ALL
	SELECT '30' AS id,'30' AS lookid,'代理商' AS name UNION ALL
	SELECT '50' AS id,'50' AS lookid,'加盟商' AS name
) AS a
ORDER BY a.lookid;";
                doary = new DbArray();
                query_li = db.Query(sql);
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    // Each entry takes one of the fixed ids, '10', '20', '30' or '50', together
                    // with its matching label from the rows above.
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_mch_type", "按结算方类别", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 一级结算方
            query_li = null;
            if (type == "mch_onemch")
            {
                // First-level settlement parties are the b_merchant rows with s_type = 0, ordered
                // by merchantid. Unlike the dpt_mch query below, this query does not filter on
                // states.
                String sql = @"
SELECT a.id,a.merchantid AS lookid,a.s_name AS name
FROM b_merchant AS a (NOLOCK)
WHERE s_type = 0
ORDER BY a.merchantid;";
                doary = new DbArray();
                query_li = db.Query(sql);
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    // The entry id is the merchant's id column; merchantid is selected as lookid
                    // and only sets the order.
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_mch_onemch", "一级结算方", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            #endregion

            #region 店铺类型
            // 店铺类别 d_type
            query_li = null;
            if (type == "dpt_type")
            {
                // The view's d_type and typename columns are renamed to id and name so the shared
                // wrapping loop can read them. There is no ORDER BY, so entries follow whatever
                // order the view returns.
                String sql = @"SELECT d_type AS id,typename AS name FROM dbo.view_dptype";
                doary = new DbArray();
                query_li = db.Query(sql);
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_dpt_type", "店铺类别", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 按结算方
            query_li = null;
            if (type == "dpt_mch")
            {
                // Lists every merchant whose states is not 0, ordered by merchantid, under the
                // same id and name columns as the other queries.
                String sql = @"
SELECT a.id,a.merchantid AS lookid,a.s_name AS name
FROM dbo.b_merchant AS a (NOLOCK)
WHERE a.states <> 0
ORDER BY a.merchantid;";
                doary = new DbArray();
                query_li = db.Query(sql);
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_dpt_mch", "按结算方", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 店铺区域 2006
            query_li = null;
            // Uses lookup code "2006", the same code as the mch_area branch, under the filter key
            // filter_dpt_area.
            if (type == "dpt_area")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "2006");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_dpt_area", "店铺区域", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 店铺等级 2007
            query_li = null;
            // Same pattern, with lookup code "2007" and filter key filter_dpt_level.
            if (type == "dpt_level")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "2007");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_dpt_level", "店铺等级", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 店铺分级 2008
            query_li = null;
            // Same pattern, with lookup code "2008" and filter key filter_dpt_classify.
            if (type == "dpt_classify")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "2008");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_dpt_classify", "店铺分级", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 店铺分区 2009
            query_li = null;
            // Same pattern, with lookup code "2009" and filter key filter_dpt_dptarea.
            if (type == "dpt_dptarea")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "2009");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_dpt_dptarea", "店铺分区", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 专员分区 2010
            query_li = null;
            // Same pattern, with lookup code "2010" and filter key filter_dpt_commissioner.
            if (type == "dpt_commissioner")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "2010");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_dpt_commissioner", "专员分区", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 督导分区 2011
            query_li = null;
            // Same pattern, with lookup code "2011" and filter key filter_dpt_sup_area.
            if (type == "dpt_sup_area")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "2011");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_dpt_sup_area", "督导分区", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 按代理商
            query_li = null;
            if (type == "dpt_agent")
            {
                // Agent list: merchants whose states is not 0 and whose m_type is 10, 20, 30 or
                // 80, ordered by merchantid. Each merchant row is read once, so a merchant appears
                // at most once.
                String sql = @"
SELECT id,merchantid AS lookid,s_name AS name
FROM b_merchant AS a (NOLOCK)
WHERE states <> 0 AND m_type IN (10,20,30,80)
ORDER BY merchantid";
                doary = new DbArray();
                query_li = db.Query(sql);
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    // Agents use the merchant id column as the entry id. An agent entry and a
                    // dpt_mch entry for the same merchant therefore carry equal ids under
                    // different filter keys.
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_dpt_agent", "按代理商", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            #endregion

            #region 款式类型
            // 款式品牌 1000
            query_li = null;
            if (type == "sty_brand")
            {
                doary = new DbArray();
                // The brand branch passes a third argument to GetLookSubInfo, the current user's
                // User_Id from base.self. The other lookup calls in this method pass only the
                // database and a code.
                query_li = dab.GetLookSubInfo(db, "1000", base.self.User_Id);
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_sty_brand", "款式品牌", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 款式年份 1001
            query_li = null;
            if (type == "sty_year")
            {
                doary = new DbArray();
                // Same pattern, with lookup code "1001" and filter key filter_sty_year.
                query_li = dab.GetLookSubInfo(db, "1001");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_sty_year", "款式年份", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 款式季节 1002
            query_li = null;
            if (type == "sty_month")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "1002");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_sty_month", "款式季节", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 款式大类 1003
            query_li = null;
            if (type == "sty_dl")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "1003");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_sty_dl", "款式大类", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 款式小类 1004
            query_li = null;
            if (type == "sty_xl")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "1004");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_sty_xl", "款式小类", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 款式布种 1005
            query_li = null;
            if (type == "sty_cloth")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "1005");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_sty_cloth", "款式布种", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 款式科目 1006
            query_li = null;
            if (type == "sty_xz")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "1006");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_sty_xz", "款式科目", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 款式种类 1007
            query_li = null;
            if (type == "sty_type")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "1007");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_sty_type", "款式种类", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 款式性别 1008
            query_li = null;
            if (type == "sty_sex")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "1008");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_sty_sex", "款式性别", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 款式定位 1009
            query_li = null;
            if (type == "sty_pitch")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "1009");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_sty_pitch", "款式定位", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 款式定位 1010
            query_li = null;
            // The label passed here is the same text as the sty_pitch group's label. The two
            // groups are told apart only by their filter keys, filter_sty_pitch and
            // filter_sty_patern, and their lookup codes, 1009 and 1010.
            if (type == "sty_patern")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "1010");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_sty_patern", "款式定位", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 款式波段 1011
            query_li = null;
            if (type == "sty_bd")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "1011");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_sty_bd", "款式波段", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 销售类型 1013
            query_li = null;
            // Same pattern, with lookup code "1013" and filter key filter_sty_selltype.
            if (type == "sty_selltype")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "1013");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_sty_selltype", "销售类型", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 计量单位 1014
            query_li = null;
            if (type == "sty_unit")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "1014");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_sty_unit", "计量单位", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 打板师傅 1015
            query_li = null;
            if (type == "sty_form")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "1015");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_sty_form", "打板师傅", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 设计师 1016
            query_li = null;
            if (type == "sty_stylist")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "1016");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_sty_stylist", "设计师", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 价格带 1017
            query_li = null;
            // Same pattern, with lookup code "1017" and filter key filter_sty_price.
            if (type == "sty_price")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "1017");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_sty_price", "价格带", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 面料 1018
            query_li = null;
            if (type == "sty_material")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "1018");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_sty_material", "面料", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 版型 1020
            query_li = null;
            if (type == "sty_template")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "1020");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_sty_template", "版型", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 领型 1021
            query_li = null;
            if (type == "sty_element")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "1021");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_sty_element", "领型", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 元素 1022
            query_li = null;
            if (type == "sty_colour")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "1022");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_sty_colour", "元素", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 衣长 1024
            query_li = null;
            if (type == "sty_clothlen")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "1024");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_sty_clothlen", "衣长", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 袖长 1025
            query_li = null;
            if (type == "sty_outside")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "1025");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_sty_outside", "袖长", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 厚度 1026
            query_li = null;
            if (type == "sty_thickness")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "1026");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_sty_thickness", "厚度", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 买手 1027
            query_li = null;
            // Style buyers use lookup code "1027" and filter key filter_sty_buyer. This group is
            // separate from the supplier buyer group, which uses code "2020" and filter_suppbuyer.
            if (type == "sty_buyer")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "1027");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_sty_buyer", "买手", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 订货季度 1028
            query_li = null;
            if (type == "sty_dh_month")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "1028");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_sty_dh_month", "订货季度", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 订货类型 1029
            query_li = null;
            if (type == "sty_dh_type")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "1029");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_sty_dh_type", "订货类型", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 款式属性 1031
            query_li = null;
            if (type == "sty_attribute")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "1031");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_sty_attribute", "款式属性", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 款式色系 1032
            query_li = null;
            if (type == "sty_color_system")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "1032");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_sty_color_system", "款式色系", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 款式色块 1033
            query_li = null;
            if (type == "sty_color_block")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "1033");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_sty_color_block", "款式色块", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 年龄段 1034
            query_li = null;
            if (type == "sty_ages")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "1034");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_sty_ages", "年龄段", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 目标类别 1035
            query_li = null;
            if (type == "sty_mbtype")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "1035");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_sty_mbtype", "目标类别", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 产地 1036
            query_li = null;
            // Same pattern, with lookup code "1036" and filter key filter_sty_produces; this is
            // the last branch backed by a lookup code.
            if (type == "sty_produces")
            {
                doary = new DbArray();
                query_li = dab.GetLookSubInfo(db, "1036");
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_sty_produces", "产地", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 报表尺码组 b_sizegroup
            query_li = null;
            if (type == "sty_sizegroup")
            {
                // Size groups are read from b_sizegroup rather than through the lookup helper:
                // only rows with states = 1, ordered by code.
                string tsql = @"
SELECT a.id,a.code AS lookid,a.name
FROM dbo.b_sizegroup AS a (NOLOCK)
WHERE states = 1
ORDER BY a.code;";
                doary = new DbArray();
                query_li = db.Query(tsql);
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    // Same four-argument wrapping as elsewhere; the code column selected as lookid
                    // only orders the rows.
                    it<String, String, String, String> it = 
                        new it<String, String, String, String>("filter_sty_sizegroup", "报表尺码组", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            // 供应商
            query_li = null;
            // Like the brand branch, this branch depends on the caller: it reads session data from
            // base.self to pick the permission table that decides which suppliers can be listed.
            if (type == "sty_supplier")
            {
                // Will hold the full name of the permission table. It is spliced into the SQL text
                // below, because identifiers cannot be passed as query parameters.
                String pwdb = "";
                String userid = base.self.UserInfo.GetString("userid");
                // The byemp request value chooses between an employee-based permission table and a
                // user-based one.
                bool byemp = base.self.Get("byemp").ToBool();
                // 通过员工账号
                if (byemp)
                {
                    userid = base.self.Get("userid").Value;
                    String user_id = base.self.Get("user_id").Value;
                    // In the employee path, the table suffix is the employeid field of
                    // Params.UserInfo.
                    userid = base.self.Params.UserInfo.GetString("employeid");
                    // The name has three parts: the database from CloudHelper.PowerDB(), the dbo
                    // schema, and power_suppemp_ followed by the cleaned id. For employee id
                    // "E-07" the suffix becomes "E07", giving power_suppemp_E07.
                    pwdb = CloudHelper.PowerDB() + ".dbo.power_suppemp_" + SafeIdentifier(userid);
                }
                else
                {
                    // The non-employee path uses userid_auto from UserInfo with the prefix
                    // power_supp; for example, "u 1024" becomes power_supp followed by "u1024".
                    pwdb = CloudHelper.PowerDB() + ".dbo.power_supp" + SafeIdentifier(base.self.UserInfo.GetString("userid_auto"));
                }
                doary = new DbArray();
                // EXISTS keeps a supplier with states = 1 only if the permission table holds a row
                // with the same id and access = 1. Several matching permission rows still yield
                // the supplier once. There is no ORDER BY, so the order of the entries is not
                // fixed by the query.
                string tsql = @"
SELECT a.id,a.supplierid AS lookid,a.s_name AS name
FROM dbo.b_supplier AS a (NOLOCK)
WHERE states = 1
AND EXISTS(SELECT power.id FROM " + pwdb + @" AS power WHERE access = 1 AND power.id = a.id);";
                // The built text, including the permission table name, is run as a single query;
                // SafeIdentifier has already limited the id part of that name to letters, digits
                // and underscores.
                query_li = db.Query(tsql);
                foreach (DbObject item in (List<DbObject>)query_li)
                {
                    it<String, String, String, String> it = new it<String, String, String, String>("filter_sty_supplier", "款式供应商", item.GetString("id"), item.GetString("name"));
                    doary.Add(Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson<it<String, String, String, String>>(it)));
                }
                if (doary.Count > 0)
                {
                    obj.Add((i++).ToString(), doary);
                }
            }
            #endregion
            // Returns the same obj instance that was passed in, with at most one new key added.
            return obj;
        }

        /// <summary>
        /// 表名片段只保留字母、数字和下划线
        /// </summary>
        private static String SafeIdentifier(String value)
        {
            // Keeps, in order, only characters for which char.IsLetterOrDigit is true, plus
            // underscores: "ab-12;x" becomes "ab12x". IsLetterOrDigit accepts Unicode letters and
            // digits, so non-ASCII letters such as Chinese characters also survive. A null input
            // is treated as empty and yields an empty string, and none of dots, spaces, brackets
            // or semicolons can reach the table name.
            return new String((value ?? "").Where(ch => char.IsLetterOrDigit(ch) || ch == '_').ToArray());
        }
    }
}
