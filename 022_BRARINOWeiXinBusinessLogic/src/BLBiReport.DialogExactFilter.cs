/*
 * Turns a JSON set of attribute filters chosen in a dialog into row selections in a per-user table
 * for one kind of record, picked by title: suppliers, merchants, depots, allocation depots,
 * purchasing depots, styles or customers. It first creates a scratch table for the chosen filter
 * items. It then builds one INSERT…SELECT that copies into a second scratch table the ids of base
 * rows passing one INNER JOIN per non-empty filter category. Only when at least one category is
 * non-empty does it load the items, run that batch, clear the user's selection flags and set them
 * again for the matched ids. Within a category any listed value matches; across categories a row
 * must match all of them.
 */
using System.Collections.Generic;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using BRARINO.WeiXin.DataAccess;
using Cloud.DataService.BusinessLogic;
using Cloud.Public.DataAccess;
using Cloud.Domain.DataAccess;
using Cloud.Domain.BusinessLogic;

namespace BRARINO.WeiXin.BusinessLogic
{
    public partial class BLBiReport : BaseBusiness
    {
        #region 属性选项存临时表


        /// <summary>
        /// 属性选项存临时表
        /// </summary>
        private void InsertExactByDialog(DbBase db, string filter_exact, string title)
        {
            // A null filter string skips everything, including creating the scratch tables, so the
            // user's selections stay as they were. A non-null string is parsed again by JsonHelper
            // for every key read below rather than once up front.
            if (filter_exact != null)
            {
                // tmpbig holds every chosen filter item for the current title, tagged by
                // group_filter so that each join below picks out only its own category. It is
                // created even when every category turns out to be empty; it then stays empty and
                // nothing reads it.
                string tmpbig = self.GetTempTable;
                // Of these columns the joins below read only group_filter, group_value (compared
                // as text) and group_id (compared as a bigint); group_name, group_type and success
                // are not read anywhere in this method.
                db.Execute($@"
CREATE TABLE {tmpbig}(
    group_filter varchar(100),
    group_name varchar(100),
    group_id bigint,
    group_value varchar(100),
    group_type INT,
    success bit
)");
                // tmp gathers the items of every non-empty category for the chosen title; it goes
                // into tmpbig in a single insert just before the SELECT that reads it runs.
                DbArray tmp = new DbArray();
                // tableUser stays empty unless some filter was applied; only then is it set to the
                // user's selection table for the title.
                string tableUser = string.Empty;
                // isWhere becomes true as soon as one category adds a join and gates all database
                // work after tmpbig's creation. A filter JSON whose arrays are all empty or absent
                // therefore leaves the user's selections untouched instead of clearing them.
                bool isWhere = false;
                // sql first accumulates the CREATE and INSERT…SELECT batch for tmpsmall, and is
                // then cleared and reused for the selection UPDATE batch.
                StringBuilder sql = new StringBuilder();
                // tmpsmall receives the ids of base rows that pass every applied filter. Its
                // CREATE TABLE exists only as text in sql, so the table is created only when
                // isWhere leads to that batch being executed.
                string tmpsmall = self.GetTempTable;
                // The branches compare title with distinct literals, so at most one runs per call,
                // and an unknown title does nothing beyond creating tmpbig. isWhere, tmp and sql
                // are shared by name, but only the one matching branch ever uses them.
                if (title == "power_supp")
                {
                    // The INSERT…SELECT is left open after FROM so that the INNER JOIN clauses
                    // appended below attach to it, and the whole text later runs as one batch.
                    // With no joins appended it would copy every supplier id, which is why it is
                    // executed only when isWhere is true.
                    sql.AppendLine($@"
CREATE TABLE {tmpsmall} (id bigint)
INSERT INTO {tmpsmall}(id)
SELECT a.id
FROM dbo.b_supplier AS a (NOLOCK)");
                    // Where GetArray returns null, ?? substitutes an empty array, so a missing key
                    // contributes no join. For example, a JSON holding two items under
                    // filter_supptype and nothing else gives Count 2 here and Count 0 for the two
                    // supplier keys after it.
                    DbArray filter_supptype = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_supptype") ?? new DbArray();
                    // Every category follows the same three steps: append a join, set isWhere and
                    // add its items to tmp. A new category needs all three, plus an alias not used
                    // elsewhere in the batch.
                    if (filter_supptype.Count > 0)
                    {
                        // The derived table keeps only tmpbig rows tagged 'filter_supptype'.
                        // st_type is compared with group_value as text. Because the join is INNER,
                        // a supplier whose type equals any one listed value passes, and one whose
                        // type matches none is dropped from tmpsmall.
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_supptype'
) AS b ON a.st_type = b.group_value");
                        isWhere = true;
                        // The items are copied into tmp as they are. This code never sets
                        // group_filter itself, so an item joins its category only if the incoming
                        // JSON already carries the matching tag.
                        tmp.AddRange(filter_supptype);
                    }
                    // A second non-empty category narrows the result. For example, types {A, B}
                    // together with buyer {X} keep only suppliers whose st_type is A or B and
                    // whose buyer_name is X.
                    DbArray filter_suppbuyer = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_suppbuyer") ?? new DbArray();
                    if (filter_suppbuyer.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_suppbuyer'
) AS c ON a.buyer_name = c.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_suppbuyer);
                    }
                    DbArray filter_suppclass = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_suppclass") ?? new DbArray();
                    if (filter_suppclass.Count > 0)
                    {
                        // category_name is matched as text. The alias d must differ from b and c
                        // above, because SQL Server rejects repeated aliases in one statement.
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_suppclass'
) AS d ON a.category_name = d.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_suppclass);
                    }
                    // The order inside this block matters. tmpbig must be filled before the
                    // INSERT…SELECT reads it, and tmpsmall must be filled before the UPDATE joins
                    // to it.
                    if (isWhere)
                    {
                        // The items of every applied category go in with one call. If a value
                        // appears twice in one category, the join repeats that supplier id in
                        // tmpsmall. The later UPDATE tolerates this because it only sets the flag
                        // to 1.
                        db.InsertDbArry(tmpbig, tmp);
                        // The empty anonymous object passes no parameters. Filter values reach the
                        // query only as rows in tmpbig, never as text spliced into sql.
                        db.Execute(sql.ToString(), new { });
                        // Clearing is needed before reuse. Otherwise AppendLine would add the
                        // UPDATE text after the batch that has already run, and the next Execute
                        // would run that batch a second time.
                        sql.Clear();
                        // The user's table name is the database name from CloudHelper.PowerDB(),
                        // then dbo.power_supp, then the userid string. For a userid of 15 it ends
                        // in dbo.power_supp15. The UPDATEs below rely on that table having id and
                        // selection columns.
                        tableUser = $"{CloudHelper.PowerDB()}.dbo.power_supp" + self.UserInfo.GetString("userid");
                        // Clearing comes first so that the result replaces the earlier selection
                        // instead of adding to it. A row selected before but not matched now ends
                        // at 0. Only rows whose id is in tmpsmall are set to 1; ids not present in
                        // the user's table are ignored.
                        sql.AppendLine($@"
--清空选项
UPDATE a SET a.selection = 0 FROM {tableUser} AS a WHERE a.selection = 1;

--根据属性勾选
UPDATE a SET a.selection = 1
FROM {tableUser} AS a
INNER JOIN {tmpsmall} AS b ON a.id = b.id");
                        // This second batch reads tmpsmall, which was created by the first
                        // Execute, so the table must still exist on db when this runs.
                        db.Execute(sql.ToString(), new { });
                    }
                }
                // 经销商
                if (title == "power_jms")
                {
                    // Built like the supplier branch, but over b_merchant. Its selection table is
                    // the user's power_jms table.
                    sql.AppendLine($@"
CREATE TABLE {tmpsmall} (id bigint)
INSERT INTO {tmpsmall}(id)
SELECT a.id
FROM dbo.b_merchant AS a (NOLOCK)");
                    // The area, province, city and district filters are each matched as text
                    // against the st_ column of the same level. Choosing area {N} and province
                    // {P1, P2} keeps merchants in area N whose province is P1 or P2.
                    DbArray filter_mch_area = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_mch_area") ?? new DbArray();
                    if (filter_mch_area.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_mch_area'
) AS b ON a.st_area = b.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_mch_area);
                    }
                    DbArray filter_mch_province = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_mch_province") ?? new DbArray();
                    if (filter_mch_province.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_mch_province'
) AS c ON a.st_province = c.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_mch_province);
                    }
                    DbArray filter_mch_city = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_mch_city") ?? new DbArray();
                    if (filter_mch_city.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_mch_city'
) AS d ON a.st_city = d.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_mch_city);
                    }
                    DbArray filter_mch_district = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_mch_district") ?? new DbArray();
                    if (filter_mch_district.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_mch_district'
) AS e ON a.st_district = e.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_mch_district);
                    }
                    DbArray filter_mch_type = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_mch_type") ?? new DbArray();
                    if (filter_mch_type.Count > 0)
                    {
                        // Unlike the region filters, merchant type is matched by group_id against
                        // m_type. Items in this category therefore take part only through their
                        // group_id; their group_value is ignored.
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_id
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_mch_type'
) AS f ON a.m_type = f.group_id");
                        isWhere = true;
                        tmp.AddRange(filter_mch_type);
                    }
                    DbArray filter_mch_onemch = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_mch_onemch") ?? new DbArray();
                    if (filter_mch_onemch.Count > 0)
                    {
                        // This keeps merchants whose parentid equals one of the chosen group_id
                        // values. Items with no group_id cannot match, because a null never
                        // satisfies the join.
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_id
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_mch_onemch'
) AS g ON a.parentid = g.group_id");
                        isWhere = true;
                        tmp.AddRange(filter_mch_onemch);
                    }
                    // This runs the same load, select, clear and mark sequence as the supplier
                    // branch, aimed at the merchant selection table.
                    if (isWhere)
                    {
                        db.InsertDbArry(tmpbig, tmp);
                        db.Execute(sql.ToString(), new { });
                        sql.Clear();
                        // For a userid of 15 the target ends in dbo.power_jms15.
                        tableUser = $"{CloudHelper.PowerDB()}.dbo.power_jms" + self.UserInfo.GetString("userid");
                        sql.AppendLine($@"
--清空选项
UPDATE a SET a.selection = 0 FROM {tableUser} AS a WHERE a.selection = 1;

--根据属性勾选
UPDATE a SET a.selection = 1
FROM {tableUser} AS a
INNER JOIN {tmpsmall} AS b ON a.id = b.id");
                        db.Execute(sql.ToString(), new { });
                    }
                }
                //仓库
                if (title == "power_dpt")
                {
                    // The depot branch draws its ids from b_depot and has nine categories. Two of
                    // them, type and merchant, are not plain text matches.
                    sql.AppendLine($@"
CREATE TABLE {tmpsmall} (id bigint)
INSERT INTO {tmpsmall}(id)
SELECT a.id
FROM dbo.b_depot AS a (NOLOCK)");
                    DbArray filter_dpt_type = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_dpt_type") ?? new DbArray();
                    if (filter_dpt_type.Count > 0)
                    {
                        // The items give a type name in group_value, and view_dptype translates it
                        // to the d_type code stored on b_depot. A name not found in the view
                        // matches no depot. Because the join is INNER, that alone empties
                        // tmpsmall.
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t2.d_type
    FROM {tmpbig} AS t1
	INNER JOIN dbo.view_dptype AS t2 ON t1.group_value = t2.typename
    WHERE t1.group_filter = 'filter_dpt_type'
) AS b ON a.d_type = b.d_type");
                        isWhere = true;
                        tmp.AddRange(filter_dpt_type);
                    }
                    DbArray filter_dpt_mch = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_dpt_mch") ?? new DbArray();
                    if (filter_dpt_mch.Count > 0)
                    {
                        // A depot's merchant_id is compared with the item's group_id, so this
                        // category works on ids, not names.
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_id
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_dpt_mch'
) AS c ON a.merchant_id = c.group_id");
                        isWhere = true;
                        tmp.AddRange(filter_dpt_mch);
                    }
                    DbArray filter_dpt_area = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_dpt_area") ?? new DbArray();
                    if (filter_dpt_area.Count > 0)
                    {
                        // Area, level, classify, depot area, commissioner and upper area each
                        // compare one b_depot text column with group_value, under aliases d
                        // through i.
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_dpt_area'
) AS d ON a.st_area = d.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_dpt_area);
                    }
                    DbArray filter_dpt_level = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_dpt_level") ?? new DbArray();
                    if (filter_dpt_level.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_dpt_level'
) AS e ON a.st_level = e.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_dpt_level);
                    }
                    DbArray filter_dpt_classify = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_dpt_classify") ?? new DbArray();
                    if (filter_dpt_classify.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_dpt_classify'
) AS f ON a.st_depotclassify = f.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_dpt_classify);
                    }
                    DbArray filter_dpt_dptarea = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_dpt_dptarea") ?? new DbArray();
                    if (filter_dpt_dptarea.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_dpt_dptarea'
) AS g ON a.st_depotarea = g.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_dpt_dptarea);
                    }
                    DbArray filter_dpt_commissioner = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_dpt_commissioner") ?? new DbArray();
                    if (filter_dpt_commissioner.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_dpt_commissioner'
) AS h ON a.st_commissioner = h.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_dpt_commissioner);
                    }
                    DbArray filter_dpt_sup_area = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_dpt_sup_area") ?? new DbArray();
                    if (filter_dpt_sup_area.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_dpt_sup_area'
) AS i ON a.st_sup_area = i.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_dpt_sup_area);
                    }
                    DbArray filter_dpt_agent = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_dpt_agent") ?? new DbArray();
                    if (filter_dpt_agent.Count > 0)
                    {
                        // b_depot's parentid is compared with group_id, in the same way as
                        // filter_mch_onemch in the merchant branch.
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_id
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_dpt_agent'
) AS j ON a.parentid = j.group_id");
                        isWhere = true;
                        tmp.AddRange(filter_dpt_agent);
                    }
                    // Once any filter applies, the clearing UPDATE runs even if tmpsmall ends up
                    // empty. Filters that match nothing therefore leave the user with no depot
                    // selected, rather than with the old selection.
                    if (isWhere)
                    {
                        db.InsertDbArry(tmpbig, tmp);
                        db.Execute(sql.ToString(), new { });
                        sql.Clear();
                        // For a userid of 15 the target ends in dbo.power_dpt15.
                        tableUser = $"{CloudHelper.PowerDB()}.dbo.power_dpt" + self.UserInfo.GetString("userid");
                        sql.AppendLine($@"
--清空选项
UPDATE a SET a.selection = 0 FROM {tableUser} AS a WHERE a.selection = 1;

--根据属性勾选
UPDATE a SET a.selection = 1
FROM {tableUser} AS a
INNER JOIN {tmpsmall} AS b ON a.id = b.id");
                        db.Execute(sql.ToString(), new { });
                    }
                }
                // 款式
                if (title == "power_sty")
                {
                    // The style branch has 35 categories, so the INSERT…SELECT can carry up to 35
                    // joins. All are text matches on b_style columns except brand, size group and
                    // supplier.
                    sql.AppendLine($@"
CREATE TABLE {tmpsmall} (id BIGINT)
INSERT INTO {tmpsmall}(id)
SELECT a.id
FROM dbo.b_style AS a (NOLOCK)");
                    DbArray filter_sty_brand = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_brand") ?? new DbArray();
                    if (filter_sty_brand.Count > 0)
                    {
                        // Brand items carry a name that b_looksub maps to an id, which is compared
                        // with brand_id. If the same name appears on several b_looksub rows, each
                        // of their ids counts as chosen.
                        sql.AppendLine($@"
INNER JOIN (
	SELECT t2.id AS group_id
	FROM {tmpbig} AS t1
	INNER JOIN dbo.b_looksub AS t2 ON t1.group_value = t2.name
	WHERE t1.group_filter = 'filter_sty_brand'
) AS b ON a.brand_id = b.group_id");
                        isWhere = true;
                        tmp.AddRange(filter_sty_brand);
                    }
                    DbArray filter_sty_year = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_year") ?? new DbArray();
                    if (filter_sty_year.Count > 0)
                    {
                        // Year, month and the other plain categories that follow differ only in
                        // key, b_style column and alias. Each keeps styles whose column text
                        // equals one of the category's group_value entries.
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_sty_year'
) AS c ON a.st_year = c.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_sty_year);
                    }
                    DbArray filter_sty_month = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_month") ?? new DbArray();
                    if (filter_sty_month.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_sty_month'
) AS d ON a.st_month = d.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_sty_month);
                    }
                    DbArray filter_sty_dl = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_dl") ?? new DbArray();
                    if (filter_sty_dl.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_sty_dl'
) AS e ON a.st_dl = e.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_sty_dl);
                    }
                    DbArray filter_sty_xl = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_xl") ?? new DbArray();
                    if (filter_sty_xl.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_sty_xl'
) AS f ON a.st_xl = f.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_sty_xl);
                    }
                    DbArray filter_sty_cloth = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_cloth") ?? new DbArray();
                    if (filter_sty_cloth.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_sty_cloth'
) AS g ON a.st_cloth = g.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_sty_cloth);
                    }
                    DbArray filter_sty_xz = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_xz") ?? new DbArray();
                    if (filter_sty_xz.Count > 0)
                    {
                        // The same pattern continues category by category. Every added join can
                        // only remove styles from tmpsmall, never add them back.
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_sty_xz'
) AS h ON a.st_xz = h.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_sty_xz);
                    }
                    DbArray filter_sty_type = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_type") ?? new DbArray();
                    if (filter_sty_type.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_sty_type'
) AS i ON a.st_type = i.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_sty_type);
                    }
                    DbArray filter_sty_sex = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_sex") ?? new DbArray();
                    if (filter_sty_sex.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_sty_sex'
) AS j ON a.st_sex = j.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_sty_sex);
                    }
                    DbArray filter_sty_pitch = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_pitch") ?? new DbArray();
                    if (filter_sty_pitch.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_sty_pitch'
) AS k ON a.st_pitch = k.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_sty_pitch);
                    }
                    DbArray filter_sty_patern = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_patern") ?? new DbArray();
                    if (filter_sty_patern.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_sty_patern'
) AS l ON a.st_patern = l.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_sty_patern);
                    }
                    DbArray filter_sty_bd = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_bd") ?? new DbArray();
                    if (filter_sty_bd.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_sty_bd'
) AS m ON a.st_bd = m.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_sty_bd);
                    }
                    DbArray filter_sty_selltype = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_selltype") ?? new DbArray();
                    if (filter_sty_selltype.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_sty_selltype'
) AS n ON a.st_selltype = n.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_sty_selltype);
                    }
                    DbArray filter_sty_unit = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_unit") ?? new DbArray();
                    if (filter_sty_unit.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_sty_unit'
) AS o ON a.unit = o.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_sty_unit);
                    }
                    DbArray filter_sty_form = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_form") ?? new DbArray();
                    if (filter_sty_form.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_sty_form'
) AS p ON a.st_form = p.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_sty_form);
                    }
                    DbArray filter_sty_stylist = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_stylist") ?? new DbArray();
                    if (filter_sty_stylist.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_sty_stylist'
) AS q ON a.st_stylist = q.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_sty_stylist);
                    }
                    DbArray filter_sty_price = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_price") ?? new DbArray();
                    if (filter_sty_price.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_sty_price'
) AS r ON a.st_price = r.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_sty_price);
                    }
                    DbArray filter_sty_material = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_material") ?? new DbArray();
                    if (filter_sty_material.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_sty_material'
) AS s ON a.st_material = s.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_sty_material);
                    }
                    DbArray filter_sty_template = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_template") ?? new DbArray();
                    if (filter_sty_template.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_sty_template'
) AS t ON a.st_template = t.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_sty_template);
                    }
                    DbArray filter_sty_element = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_element") ?? new DbArray();
                    if (filter_sty_element.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_sty_element'
) AS u ON a.st_element = u.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_sty_element);
                    }
                    DbArray filter_sty_colour = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_colour") ?? new DbArray();
                    if (filter_sty_colour.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_sty_colour'
) AS v ON a.st_colour = v.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_sty_colour);
                    }
                    DbArray filter_sty_clothlen = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_clothlen") ?? new DbArray();
                    if (filter_sty_clothlen.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_sty_clothlen'
) AS w ON a.st_clothlen = w.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_sty_clothlen);
                    }
                    DbArray filter_sty_outside = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_outside") ?? new DbArray();
                    if (filter_sty_outside.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_sty_outside'
) AS x ON a.st_outside = x.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_sty_outside);
                    }
                    DbArray filter_sty_thickness = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_thickness") ?? new DbArray();
                    if (filter_sty_thickness.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_sty_thickness'
) AS y ON a.st_thickness = y.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_sty_thickness);
                    }
                    DbArray filter_sty_buyer = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_buyer") ?? new DbArray();
                    if (filter_sty_buyer.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_sty_buyer'
) AS z ON a.st_buyer = z.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_sty_buyer);
                    }
                    DbArray filter_sty_dh_month = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_dh_month") ?? new DbArray();
                    if (filter_sty_dh_month.Count > 0)
                    {
                        // Single letters b through z are used up by this point, so the remaining
                        // aliases run aa to aj. Every alias in the batch must stay distinct.
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_sty_dh_month'
) AS aa ON a.st_dh_month = aa.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_sty_dh_month);
                    }
                    DbArray filter_sty_dh_type = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_dh_type") ?? new DbArray();
                    if (filter_sty_dh_type.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_sty_dh_type'
) AS ab ON a.st_dh_type = ab.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_sty_dh_type);
                    }
                    DbArray filter_sty_attribute = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_attribute") ?? new DbArray();
                    if (filter_sty_attribute.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_sty_attribute'
) AS ac ON a.st_attribute = ac.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_sty_attribute);
                    }
                    DbArray filter_sty_color_system = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_color_system") ?? new DbArray();
                    if (filter_sty_color_system.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_sty_color_system'
) AS ad ON a.st_color_system = ad.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_sty_color_system);
                    }
                    DbArray filter_sty_color_block = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_color_block") ?? new DbArray();
                    if (filter_sty_color_block.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_sty_color_block'
) AS ae ON a.st_color_block = ae.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_sty_color_block);
                    }
                    DbArray filter_sty_ages = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_ages") ?? new DbArray();
                    if (filter_sty_ages.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_sty_ages'
) AS af ON a.st_ages = af.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_sty_ages);
                    }
                    DbArray filter_sty_mbtype = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_mbtype") ?? new DbArray();
                    if (filter_sty_mbtype.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_sty_mbtype'
) AS ag ON a.st_mbtype = ag.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_sty_mbtype);
                    }
                    DbArray filter_sty_produces = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_produces") ?? new DbArray();
                    if (filter_sty_produces.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_sty_produces'
) AS ah ON a.st_produces = ah.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_sty_produces);
                    }
                    DbArray filter_sty_sizegroup = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_sizegroup") ?? new DbArray();
                    if (filter_sty_sizegroup.Count > 0)
                    {
                        // Size group is matched by group_id against rptsizegrp_id, so these items
                        // take part only through their group_id.
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_id
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_sty_sizegroup'
) AS ai ON a.rptsizegrp_id = ai.group_id");
                        isWhere = true;
                        tmp.AddRange(filter_sty_sizegroup);
                    }
                    DbArray filter_sty_supplier = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_sty_supplier") ?? new DbArray();
                    if (filter_sty_supplier.Count > 0)
                    {
                        // Supplier is matched by group_id against supplier_id. It is the last
                        // style category, so its alias aj is the highest in use.
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_id
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_sty_supplier'
) AS aj ON a.supplier_id = aj.group_id");
                        isWhere = true;
                        tmp.AddRange(filter_sty_supplier);
                    }
                    // This runs the same load, select, clear and mark sequence, here over the
                    // possibly very long style join chain built above.
                    if (isWhere)
                    {
                        db.InsertDbArry(tmpbig, tmp);
                        db.Execute(sql.ToString(), new { });
                        sql.Clear();
                        // For a userid of 15 the target ends in dbo.power_sty15.
                        tableUser = $"{CloudHelper.PowerDB()}.dbo.power_sty" + self.UserInfo.GetString("userid");
                        sql.AppendLine($@"
--清空选项
UPDATE a SET a.selection = 0 FROM {tableUser} AS a WHERE a.selection = 1;

--根据属性勾选
UPDATE a SET a.selection = 1
FROM {tableUser} AS a
INNER JOIN {tmpsmall} AS b ON a.id = b.id");
                        db.Execute(sql.ToString(), new { });
                    }
                }
                //配货仓库
                if (title == "power_setdpt")
                {
                    // The allocation depot branch repeats the depot branch's nine filters word for
                    // word over b_depot; only the selection table differs. The three depot
                    // branches give the same result for the same filters only while they are
                    // edited together.
                    sql.AppendLine($@"
CREATE TABLE {tmpsmall} (id bigint)
INSERT INTO {tmpsmall}(id)
SELECT a.id
FROM dbo.b_depot AS a (NOLOCK)");
                    DbArray filter_dpt_type = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_dpt_type") ?? new DbArray();
                    if (filter_dpt_type.Count > 0)
                    {
                        // As in the depot branch, type names are translated through view_dptype,
                        // so an unknown name leaves tmpsmall empty.
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t2.d_type
    FROM {tmpbig} AS t1
	INNER JOIN dbo.view_dptype AS t2 ON t1.group_value = t2.typename
    WHERE t1.group_filter = 'filter_dpt_type'
) AS b ON a.d_type = b.d_type");
                        isWhere = true;
                        tmp.AddRange(filter_dpt_type);
                    }
                    DbArray filter_dpt_mch = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_dpt_mch") ?? new DbArray();
                    if (filter_dpt_mch.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_id
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_dpt_mch'
) AS c ON a.merchant_id = c.group_id");
                        isWhere = true;
                        tmp.AddRange(filter_dpt_mch);
                    }
                    DbArray filter_dpt_area = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_dpt_area") ?? new DbArray();
                    if (filter_dpt_area.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_dpt_area'
) AS d ON a.st_area = d.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_dpt_area);
                    }
                    DbArray filter_dpt_level = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_dpt_level") ?? new DbArray();
                    if (filter_dpt_level.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_dpt_level'
) AS e ON a.st_level = e.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_dpt_level);
                    }
                    DbArray filter_dpt_classify = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_dpt_classify") ?? new DbArray();
                    if (filter_dpt_classify.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_dpt_classify'
) AS f ON a.st_depotclassify = f.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_dpt_classify);
                    }
                    DbArray filter_dpt_dptarea = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_dpt_dptarea") ?? new DbArray();
                    if (filter_dpt_dptarea.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_dpt_dptarea'
) AS g ON a.st_depotarea = g.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_dpt_dptarea);
                    }
                    DbArray filter_dpt_commissioner = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_dpt_commissioner") ?? new DbArray();
                    if (filter_dpt_commissioner.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_dpt_commissioner'
) AS h ON a.st_commissioner = h.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_dpt_commissioner);
                    }
                    DbArray filter_dpt_sup_area = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_dpt_sup_area") ?? new DbArray();
                    if (filter_dpt_sup_area.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_dpt_sup_area'
) AS i ON a.st_sup_area = i.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_dpt_sup_area);
                    }
                    DbArray filter_dpt_agent = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_dpt_agent") ?? new DbArray();
                    if (filter_dpt_agent.Count > 0)
                    {
                        // parentid is compared with group_id here as in the other depot branches.
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_id
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_dpt_agent'
) AS j ON a.parentid = j.group_id");
                        isWhere = true;
                        tmp.AddRange(filter_dpt_agent);
                    }
                    // Here too, a filter that matches nothing clears every allocation depot the
                    // user had selected.
                    if (isWhere)
                    {
                        db.InsertDbArry(tmpbig, tmp);
                        db.Execute(sql.ToString(), new { });
                        sql.Clear();
                        // For a userid of 15 the target ends in dbo.power_setdpt15.
                        tableUser = $"{CloudHelper.PowerDB()}.dbo.power_setdpt" + self.UserInfo.GetString("userid");
                        sql.AppendLine($@"
--清空选项
UPDATE a SET a.selection = 0 FROM {tableUser} AS a WHERE a.selection = 1;

--根据属性勾选
UPDATE a SET a.selection = 1
FROM {tableUser} AS a
INNER JOIN {tmpsmall} AS b ON a.id = b.id");
                        db.Execute(sql.ToString(), new { });
                    }
                }
                //采购仓库
                if (title == "power_getdpt")
                {
                    // The purchasing depot branch has the same nine depot filters again. It writes
                    // to the user's power_getdpt table.
                    sql.AppendLine($@"
CREATE TABLE {tmpsmall} (id bigint)
INSERT INTO {tmpsmall}(id)
SELECT a.id
FROM dbo.b_depot AS a (NOLOCK)");
                    DbArray filter_dpt_type = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_dpt_type") ?? new DbArray();
                    if (filter_dpt_type.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t2.d_type
    FROM {tmpbig} AS t1
	INNER JOIN dbo.view_dptype AS t2 ON t1.group_value = t2.typename
    WHERE t1.group_filter = 'filter_dpt_type'
) AS b ON a.d_type = b.d_type");
                        isWhere = true;
                        tmp.AddRange(filter_dpt_type);
                    }
                    DbArray filter_dpt_mch = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_dpt_mch") ?? new DbArray();
                    if (filter_dpt_mch.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_id
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_dpt_mch'
) AS c ON a.merchant_id = c.group_id");
                        isWhere = true;
                        tmp.AddRange(filter_dpt_mch);
                    }
                    DbArray filter_dpt_area = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_dpt_area") ?? new DbArray();
                    if (filter_dpt_area.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_dpt_area'
) AS d ON a.st_area = d.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_dpt_area);
                    }
                    DbArray filter_dpt_level = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_dpt_level") ?? new DbArray();
                    if (filter_dpt_level.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_dpt_level'
) AS e ON a.st_level = e.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_dpt_level);
                    }
                    DbArray filter_dpt_classify = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_dpt_classify") ?? new DbArray();
                    if (filter_dpt_classify.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_dpt_classify'
) AS f ON a.st_depotclassify = f.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_dpt_classify);
                    }
                    DbArray filter_dpt_dptarea = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_dpt_dptarea") ?? new DbArray();
                    if (filter_dpt_dptarea.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_dpt_dptarea'
) AS g ON a.st_depotarea = g.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_dpt_dptarea);
                    }
                    DbArray filter_dpt_commissioner = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_dpt_commissioner") ?? new DbArray();
                    if (filter_dpt_commissioner.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_dpt_commissioner'
) AS h ON a.st_commissioner = h.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_dpt_commissioner);
                    }
                    DbArray filter_dpt_sup_area = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_dpt_sup_area") ?? new DbArray();
                    if (filter_dpt_sup_area.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_dpt_sup_area'
) AS i ON a.st_sup_area = i.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_dpt_sup_area);
                    }
                    DbArray filter_dpt_agent = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_dpt_agent") ?? new DbArray();
                    if (filter_dpt_agent.Count > 0)
                    {
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_id
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_dpt_agent'
) AS j ON a.parentid = j.group_id");
                        isWhere = true;
                        tmp.AddRange(filter_dpt_agent);
                    }
                    if (isWhere)
                    {
                        // Again tmpbig is loaded before the select runs, and tmpsmall is filled
                        // before the marking batch below.
                        db.InsertDbArry(tmpbig, tmp);
                        db.Execute(sql.ToString(), new { });
                        sql.Clear();
                        // For a userid of 15 the target ends in dbo.power_getdpt15.
                        tableUser = $"{CloudHelper.PowerDB()}.dbo.power_getdpt" + self.UserInfo.GetString("userid");
                        sql.AppendLine($@"
--清空选项
UPDATE a SET a.selection = 0 FROM {tableUser} AS a WHERE a.selection = 1;

--根据属性勾选
UPDATE a SET a.selection = 1
FROM {tableUser} AS a
INNER JOIN {tmpsmall} AS b ON a.id = b.id");
                        db.Execute(sql.ToString(), new { });
                    }
                }


                //客户
                if (title== "power_cstmer")
                {
                    // The customer branch draws its ids from h_customer and has four categories.
                    // Three match on ids and one on text.
                    sql.AppendLine($@"
CREATE TABLE {tmpsmall} (id BIGINT)
INSERT INTO {tmpsmall}(id)
SELECT a.id
FROM dbo.h_customer AS a (NOLOCK)");
                    DbArray filter_cstmer_dpt = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_cstmer_dpt") ?? new DbArray();
                    if (filter_cstmer_dpt.Count > 0)
                    {
                        // A customer's depot_id is compared with group_id, keeping customers
                        // attached to any chosen depot.
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_id
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_cstmer_dpt'
) AS b ON a.depot_id = b.group_id");
                        isWhere = true;
                        tmp.AddRange(filter_cstmer_dpt);
                    }
                    
                    DbArray filter_cstmer_emp = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_cstmer_emp") ?? new DbArray();
                    if (filter_cstmer_emp.Count > 0)
                    {
                        // employe_id is compared with group_id. The spelling employe_id is the
                        // actual column name and must be kept.
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_id
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_cstmer_emp'
) AS c ON a.employe_id = c.group_id");
                        isWhere = true;
                        tmp.AddRange(filter_cstmer_emp);
                    }
                    
                    DbArray filter_cstmer_brand = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_cstmer_brand") ?? new DbArray();
                    if (filter_cstmer_brand.Count > 0)
                    {
                        // Brand goes through h_customer_brand. A customer passes if some row for
                        // it has a chosen brand_id and selection = 1. A customer with two chosen
                        // brands yields two derived rows, so its id repeats in tmpsmall; this does
                        // not change the final flags.
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.customer_id AS group_id
    FROM dbo.h_customer_brand t1
    INNER JOIN {tmpbig} AS t2 ON t1.brand_id = t2.group_id
    WHERE t2.group_filter = 'filter_cstmer_brand'
    AND t1.selection = 1
) AS d ON a.id = d.group_id");
                        isWhere = true;
                        tmp.AddRange(filter_cstmer_brand);
                    }
                    
                    DbArray filter_cstmer_type = JsonHelper.JsonToDbObject(filter_exact).GetArray("filter_cstmer_type") ?? new DbArray();
                    if (filter_cstmer_type.Count > 0)
                    {
                        // Customer type is the only text match in this branch, comparing s_type
                        // with group_value.
                        sql.AppendLine($@"
INNER JOIN (
    SELECT t1.group_value
    FROM {tmpbig} AS t1
    WHERE t1.group_filter = 'filter_cstmer_type'
) AS e ON a.s_type = e.group_value");
                        isWhere = true;
                        tmp.AddRange(filter_cstmer_type);
                    }
                    // This is the last of the title branches and follows the same sequence.
                    if (isWhere)
                    {
                        db.InsertDbArry(tmpbig, tmp);
                        db.Execute(sql.ToString(), new { });
                        sql.Clear();
                        // For a userid of 15 the target ends in dbo.power_cstmer15.
                        tableUser = $"{CloudHelper.PowerDB()}.dbo.power_cstmer" + self.UserInfo.GetString("userid");
                        sql.AppendLine($@"
--清空选项
UPDATE a SET a.selection = 0 FROM {tableUser} AS a WHERE a.selection = 1;

--根据属性勾选
UPDATE a SET a.selection = 1
FROM {tableUser} AS a
INNER JOIN {tmpsmall} AS b ON a.id = b.id");
                        // After this call, selection is 1 on every id in the user's customer table
                        // that passed all applied filters. Every other row that was 1 before is
                        // now 0.
                        db.Execute(sql.ToString(), new { });
                    }
                }
            }
        }
        #endregion
    }
}
