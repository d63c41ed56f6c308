/*
 * Reconciles the quantities on a document, identified by code, against the counted quantities kept
 * per clothing item in u_tmtake. The ref* queries each merge one source detail table with u_tmtake
 * into a single row per clothing_id, then join style, color, size and supplier data for display.
 * The single-row methods check, insert and update u_tmtake rows by code plus clothing_id or by id,
 * and clearSub removes a code's rows from u_tmtake and u_tmtake_box together. The box methods
 * apply or validate a whole style box's contents against the same tables; every method runs on the
 * caller's DbBase.
 */
using System;
using System.Linq;
using System.Text;

using Cloud.Public;
using Cloud.Public.Entity;
using System.Data;

namespace BRARINO.Tmbox.DataAccess
{
    public class DATmTake
    {
        /// <summary>
        /// Source rows enter the CTE with a NULL id and zero d_nums, while u_tmtake rows enter with
        /// zero nums, so grouping sums each side separately. Example: sell lines of 3 and 2 for one
        /// item plus a u_tmtake row with id 7 and d_nums 4 give one row with id 7, nums 5 and
        /// d_nums 4. An item that has no u_tmtake row gets its id from dbo.func_id(). Only u_tmtake
        /// rows whose d_nums is non-zero are merged, so counted-only items with d_nums of 0 are
        /// dropped.
        /// </summary>
        public DbArray refsell(DbBase db, string code)
        {
            string strSql = @"WITH sub AS 
(
	SELECT ISNULL(MAX(id),dbo.func_id()) AS id,code,tb.clothing_id,SUM(nums) AS nums,
			SUM(tb.d_nums) AS d_nums,MAX(update_date) AS update_date
	FROM 
	(
		SELECT NULL AS id,a.code,a.clothing_id,a.nums,CAST(0 AS INT) AS d_nums,NULL AS update_date
		FROM dbo.u_sellsub a WHERE a.code=@code
		UNION ALL 
		SELECT t1.id ,t1.code,t1.clothing_id,0,t1.d_nums,t1.update_date FROM dbo.u_tmtake t1
		WHERE t1.code =@code AND ISNULL(t1.d_nums,0) <> 0
		) tb GROUP BY code,tb.clothing_id
	)
SELECT aa.id,aa.code,aa.clothing_id,aa.nums,aa.d_nums,cc.styleid,cc.s_name,cc.helpid,cc.image_url,
	dd.colorid,dd.colorname,ee.sizeid,cc.styleid+dd.colorid+ee.sizeid AS clothingid,
    cc.x_price,sp.s_name as st_supplier_name,aa.update_date
FROM sub AS aa 
LEFT JOIN dbo.b_clothing zz ON zz.id = aa.clothing_id
LEFT JOIN dbo.b_style cc ON zz.style_id=cc.id
LEFT JOIN dbo.b_color dd ON zz.color_id=dd.id
LEFT JOIN dbo.b_size ee ON zz.size_id=ee.id
LEFT JOIN dbo.b_supplier sp ON cc.supplier_id = sp.id
ORDER BY aa.code,cc.styleid,dd.colorid,ee.showorder,ee.sizeid;
";
            return db.Query(strSql, new { code });
        }

        /// <summary>
        /// Same merge as refsell, with u_selljhsub as the source detail table.
        /// </summary>
        public DbArray refselljh(DbBase db, string code)
        {
            string strSql = @"WITH sub AS 
(
	SELECT ISNULL(MAX(id),dbo.func_id()) AS id,code,tb.clothing_id,SUM(nums) AS nums,
			SUM(tb.d_nums) AS d_nums,MAX(update_date) AS update_date
	FROM 
	(
		SELECT NULL AS id,a.code,a.clothing_id,a.nums,CAST(0 AS INT) AS d_nums,NULL AS update_date
		FROM dbo.u_selljhsub a WHERE a.code=@code
		UNION ALL 
		SELECT t1.id ,t1.code,t1.clothing_id,0,t1.d_nums,t1.update_date FROM dbo.u_tmtake t1
		WHERE t1.code =@code AND ISNULL(t1.d_nums,0) <> 0
		) tb GROUP BY code,tb.clothing_id
	)
SELECT aa.id,aa.code,aa.clothing_id,aa.nums,aa.d_nums,cc.styleid,cc.s_name,cc.helpid,cc.image_url,
	dd.colorid,dd.colorname,ee.sizeid,cc.styleid+dd.colorid+ee.sizeid AS clothingid,
    cc.x_price,sp.s_name as st_supplier_name,aa.update_date
FROM sub AS aa 
LEFT JOIN dbo.b_clothing zz ON zz.id = aa.clothing_id
LEFT JOIN dbo.b_style cc ON zz.style_id=cc.id
LEFT JOIN dbo.b_color dd ON zz.color_id=dd.id
LEFT JOIN dbo.b_size ee ON zz.size_id=ee.id
LEFT JOIN dbo.b_supplier sp ON cc.supplier_id = sp.id
ORDER BY aa.code,cc.styleid,dd.colorid,ee.showorder,ee.sizeid;

";
            return db.Query(strSql, new { code });
        }

        /// <summary>
        /// Matches on the pair code and clothing_id, which is also the key that edit updates by.
        /// </summary>
        public bool ExistsItem(DbBase db, DbObject obj)
        {
            string strSql = "select top 1 1 from u_tmtake where code=@code and clothing_id=@clothing_id";
            return db.ExistsSql(strSql, new { code = obj.GetString("code"), clothing_id = obj.GetString("clothing_id") });
        }

        /// <summary>
        /// Looks a row up by its id alone, as read from the id field of obj.
        /// </summary>
        public bool ExistsItem2(DbBase db, DbObject obj)
        {
            string strSql = "select top 1 1 from u_tmtake where id = @id";
            return db.ExistsSql(strSql, new { id = obj.GetString("id") });
        }

        /// <summary>
        /// Overwrites d_nums with the given value rather than adding to it, and stamps the current
        /// time and the user_name field; every row matching code and clothing_id is changed.
        /// </summary>
        public void edit(DbBase db, DbObject obj)
        {
            db.Update("u_tmtake",
                new
                {
                    d_nums = obj.GetValue("d_nums"),
                    update_date = DateTime.Now,
                    update_user = obj.GetString("user_name"),
                },
                new
                {
                    code = obj.GetString("code"),
                    clothing_id = obj.GetString("clothing_id")
                });
        }

        /// <summary>
        /// Passes obj straight to the insert on u_tmtake, so the caller supplies every column
        /// value.
        /// </summary>
        public void insert(DbBase db, object obj)
        {
            db.Insert("u_tmtake", obj);
        }

        /// <summary>
        /// Unlike refsell, this query merges all u_tmtake rows for the code, so items counted with
        /// a d_nums of 0 still appear, with nums 0.
        /// </summary>
        public object refoutindent(DbBase db, string code)
        {
            string strSql = @"WITH sub AS 
(
	SELECT ISNULL(MAX(id),dbo.func_id()) AS id,code,tb.clothing_id,SUM(nums) AS nums,
			SUM(tb.d_nums) AS d_nums,MAX(update_date) AS update_date
	FROM 
	(
		SELECT NULL AS id,a.code,a.clothing_id,a.nums,CAST(0 AS INT) AS d_nums,NULL AS update_date
		FROM dbo.u_outindentsub a WHERE a.code = @code
		UNION ALL 
		SELECT t1.id ,t1.code,t1.clothing_id,0,t1.d_nums,t1.update_date FROM dbo.u_tmtake t1
		WHERE t1.code = @code
		) tb GROUP BY code,tb.clothing_id
	)
SELECT aa.id,aa.code,aa.clothing_id,aa.nums,aa.d_nums,cc.styleid,cc.s_name,cc.helpid,cc.image_url,
	dd.colorid,dd.colorname,ee.sizeid,cc.styleid+dd.colorid+ee.sizeid AS clothingid,
    cc.x_price,sp.s_name as st_supplier_name,aa.update_date
FROM sub AS aa 
LEFT JOIN dbo.b_clothing zz ON zz.id = aa.clothing_id
LEFT JOIN dbo.b_style cc ON zz.style_id=cc.id
LEFT JOIN dbo.b_color dd ON zz.color_id=dd.id
LEFT JOIN dbo.b_size ee ON zz.size_id=ee.id
LEFT JOIN dbo.b_supplier sp ON cc.supplier_id = sp.id
ORDER BY aa.code,cc.styleid,dd.colorid,ee.showorder,ee.sizeid;
";
            return db.Query(strSql, new { code });
        }

        /// <summary>
        /// The where object must carry both code and clothing_id, since the SQL names both
        /// parameters.
        /// </summary>
        public bool ExistsItem3(DbBase db, object where)
        {
            string strSql = "select top 1 1 from u_tmtake where code=@code and clothing_id=@clothing_id";
            return db.ExistsSql(strSql, where);
        }

        /// <summary>
        /// Both deletes run in one batch, so a code's box records and item rows are removed
        /// together.
        /// </summary>
        public void clearSub(DbBase db, string code)
        {
            string strSql = @"delete from u_tmtake where code = @code;
delete from u_tmtake_box where code = @code;";
            db.Execute(strSql, new { code });
        }

        /// <summary>
        /// Same merge as refsell, with u_movesub as the source detail table.
        /// </summary>
        public DbArray refmove(DbBase db, string code)
        {
            string strSql = @"WITH sub AS 
(
	SELECT ISNULL(MAX(id),dbo.func_id()) AS id,code,tb.clothing_id,SUM(nums) AS nums,
			SUM(tb.d_nums) AS d_nums,MAX(update_date) AS update_date
	FROM 
	(
		SELECT NULL AS id,a.code,a.clothing_id,a.nums,CAST(0 AS INT) AS d_nums,NULL AS update_date
		FROM dbo.u_movesub a WHERE a.code=@code
		UNION ALL 
		SELECT t1.id ,t1.code,t1.clothing_id,0,t1.d_nums,t1.update_date FROM dbo.u_tmtake t1
		WHERE t1.code =@code AND ISNULL(t1.d_nums,0) <> 0
		) tb GROUP BY code,tb.clothing_id
	)
SELECT aa.id,aa.code,aa.clothing_id,aa.nums,aa.d_nums,cc.styleid,cc.s_name,cc.helpid,cc.image_url,
	dd.colorid,dd.colorname,ee.sizeid,cc.styleid+dd.colorid+ee.sizeid AS clothingid,
    cc.x_price,sp.s_name as st_supplier_name,aa.update_date
FROM sub AS aa 
LEFT JOIN dbo.b_clothing zz ON zz.id = aa.clothing_id
LEFT JOIN dbo.b_style cc ON zz.style_id=cc.id
LEFT JOIN dbo.b_color dd ON zz.color_id=dd.id
LEFT JOIN dbo.b_size ee ON zz.size_id=ee.id
LEFT JOIN dbo.b_supplier sp ON cc.supplier_id = sp.id
ORDER BY aa.code,cc.styleid,dd.colorid,ee.showorder,ee.sizeid;
";
            return db.Query(strSql, new { code });
        }

        /// <summary>
        /// Follows edit's pattern: p1 holds the values to set and p2 the matching condition.
        /// </summary>
        public void editsub(DbBase db, object p1, object p2)
        {
            db.Update("u_tmtake", p1, p2);
        }

        /// <summary>
        /// Like refoutindent, this query merges every u_tmtake row for the code, including zero
        /// counts.
        /// </summary>
        public DbArray refmsell(DbBase db, string code)
        {
            string strSql = @"WITH sub AS 
(
	SELECT ISNULL(MAX(id),dbo.func_id()) AS id,code,tb.clothing_id,SUM(nums) AS nums,
			SUM(tb.d_nums) AS d_nums,MAX(update_date) AS update_date
	FROM 
	(
		SELECT NULL AS id,a.code,a.clothing_id,a.nums,CAST(0 AS INT) AS d_nums,NULL AS update_date
		FROM dbo.u_msellsub a WHERE a.code = @code
		UNION ALL 
		SELECT t1.id ,t1.code,t1.clothing_id,0,t1.d_nums,t1.update_date FROM dbo.u_tmtake t1
		WHERE t1.code = @code
		) tb GROUP BY code,tb.clothing_id
	)
SELECT aa.id,aa.code,aa.clothing_id,aa.nums,aa.d_nums,cc.styleid,cc.s_name,cc.helpid,cc.image_url,
	dd.colorid,dd.colorname,ee.sizeid,cc.styleid+dd.colorid+ee.sizeid AS clothingid,
    cc.x_price,sp.s_name as st_supplier_name,aa.update_date
FROM sub AS aa 
LEFT JOIN dbo.b_clothing zz ON zz.id = aa.clothing_id
LEFT JOIN dbo.b_style cc ON zz.style_id=cc.id
LEFT JOIN dbo.b_color dd ON zz.color_id=dd.id
LEFT JOIN dbo.b_size ee ON zz.size_id=ee.id
LEFT JOIN dbo.b_supplier sp ON cc.supplier_id = sp.id
ORDER BY aa.code,cc.styleid,dd.colorid,ee.showorder,ee.sizeid;
";
            return db.Query(strSql, new { code });
        }

        /// <summary>
        /// The code argument is compared with u_stylebox.boxid, not with a document code; only box
        /// lines with a positive quantity are returned.
        /// </summary>
        public DbArray getStyleBoxSub(DbBase db, string code)
        {
            string strSql = @"SELECT c.clothingid,b.nums
FROM dbo.u_stylebox a,dbo.u_styleboxsub b,dbo.b_clothing c
WHERE a.id = b.code AND b.clothing_id = c.id
    AND isnull(b.nums,0) > 0
    AND a.boxid = @code";
            return db.Query(strSql, new { code });
        }

        /// <summary>
        /// When b is true the box's quantities are negated and subtracted, for example d_nums 5
        /// minus a box line of 3 gives 2, and the box's u_tmtake_box record is deleted. Otherwise
        /// they are added and one u_tmtake_box row per matching u_stylebox is inserted with its
        /// znums. The MERGE has only a WHEN MATCHED branch, so box items with no u_tmtake row for
        /// the code are skipped.
        /// </summary>
        public void AddBoxGet(DbBase db, string code, string boxid, bool b)
        {
            if (b)
            {
                string strSql = @"MERGE INTO dbo.u_tmtake AS a
USING
(
	SELECT t2.clothing_id,-1*t2.nums as nums
	FROM dbo.u_stylebox t1,dbo.u_styleboxsub t2
	WHERE t1.id = t2.code AND t1.boxid = @boxid
	) AS b ON a.code = @code AND a.clothing_id = b.clothing_id
WHEN MATCHED THEN UPDATE SET a.d_nums=ISNULL(a.d_nums,0)+ISNULL(b.nums,0),a.update_date = getdate();

delete a from u_tmtake_box a where code = @code and exists(select 1 from u_stylebox t1 where t1.boxid=@boxid
            and t1.id = a.box_id);
";
                db.Execute(strSql, new { boxid, code });
            }
            else
            {
                string strSql = @"MERGE INTO dbo.u_tmtake AS a
USING
(
	SELECT t2.clothing_id,t2.nums as nums
	FROM dbo.u_stylebox t1,dbo.u_styleboxsub t2
	WHERE t1.id = t2.code AND t1.boxid = @boxid
	) AS b ON a.code = @code AND a.clothing_id = b.clothing_id
WHEN MATCHED THEN UPDATE SET a.d_nums=ISNULL(a.d_nums,0)+ISNULL(b.nums,0),a.update_date = getdate();

insert into u_tmtake_box(code,box_id,nums)
select @code,a.id,a.znums
from u_stylebox a
where a.boxid = @boxid;
";
                db.Execute(strSql, new { boxid, code });
            }
        }        

        /// <summary>
        /// filter_box_del selects the removal checks, which require an existing box record and a
        /// non-negative result, and its false value selects the adding checks.
        /// </summary>
        public void checkboxInputGet(DbBase db, string code,string boxid,bool filter_box_del)
        {
            string strSql = "select * from u_stylebox a where boxid = @boxid";
            // An empty result, with Count equal to 0, means no box has this boxid; only the first
            // matching row's id is used afterwards.
            DbObject obj = db.QueryItem(strSql, new { boxid });
            if (obj.Count == 0)
            {
                throw new ResultException("箱号不存在，不允许此操作！");
            }
            string box_id = obj.GetString("id");

            // When adding, the box must not already be recorded for this code.
            if (!filter_box_del)
            {
                strSql = "select top 1 1 from u_tmtake_box where code = @code and box_id=@box_id";
                if (db.ExistsSql(strSql, new { code, box_id }))
                {
                    throw new ResultException("此箱已收货扫描，不允许此操作！");
                }
            }
            else
            {
                strSql = "select top 1 1 from u_tmtake_box where code = @code and box_id=@box_id";
                if (!db.ExistsSql(strSql, new { code, box_id }))
                {
                    throw new ResultException("此箱没有扫描过，不允许此操作！");
                }
            }

            // u_styleboxsub.code holds the box's u_stylebox id; any box item with no u_tmtake row
            // for the document code fails the check.
            strSql = @"SELECT TOP 1 1
FROM dbo.u_styleboxsub a
WHERE a.code = @box_id
	AND NOT EXISTS(SELECT 1 FROM dbo.u_tmtake t1
		WHERE t1.code = @code AND t1.clothing_id = a.clothing_id)";
            if (db.ExistsSql(strSql, new { box_id, code }))
            {
                throw new ResultException("装箱的商品与发货明细不相符，不允许此操作！");
            }

            // The box's quantities are negated and summed with the current d_nums per item; for
            // example d_nums 2 with a box line of 3 gives -1, which triggers the error. The nums
            // column in the CTE does not affect the HAVING test.
            if (filter_box_del)
            {
                strSql = @"WITH sub AS
(
	SELECT clothing_id,0 AS nums,-1*nums AS d_nums FROM dbo.u_styleboxsub where code = @box_id
	UNION ALL
	SELECT clothing_id,nums,d_nums FROM dbo.u_tmtake where code = @code
	) 
SELECT sub.clothing_id,SUM(d_nums) AS d_nums
FROM sub 
GROUP BY sub.clothing_id
HAVING SUM(d_nums) < 0 ";
                if (db.ExistsSql(strSql, new { box_id, code }))
                {
                    throw new ResultException("按箱减数后收货明细为负数，不允许此操作！");
                }
            }
        }
    }
}
