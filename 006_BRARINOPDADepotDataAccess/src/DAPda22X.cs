/*
 * Data-access helpers for depot bills that run SQL against tables through the DbFactory passed in,
 * with no state held between calls. Most methods insert, delete or select one table by id or code;
 * the rest keep totals in step. u_cz_records entries are checked, added and removed by cz_id
 * through existsCZ, saveCZ and delCZ. Header totals are derived from their detail lines, so
 * updateInventorysummany and refreshSummary give current figures only once the u_inventorysub or
 * u_styleboxsub lines for that code are written.
 */
using Cloud.Public;
using System.Data;
using System;
using System.Data.SqlClient;
using System.Data.Common;
namespace BRARINO.PDADepot.DataAccess
{
  public  class DAPda22X
    {
        public void addindepot(DbFactory db, object data)
        {
            db.Insert ("u_indepot", data);
        }
        public void adducodeuse(DbFactory db, object data)
        {
             db.Insert("tm_formlist", data);
        }
        /// <summary>
        /// Looks up the u_cz_records row whose cz_id equals the given id, so a caller can tell
        /// whether saveCZ has already recorded it.
        /// </summary>
        public DbObject existsCZ(DbFactory db,string id)
        {
            var sql = "select * from u_cz_records where cz_id=@id";
            return db.Single(sql, new { id = id });
        }
        public int saveCZ(DbFactory db,string id)
        {
            // The row key comes from the database function dbo.func_newid, and the caller's id is
            // stored in cz_id.
            var sql = "insert into u_cz_records(id,cz_id) values(dbo.func_newid(),@id)";
            return db.Execute(sql,new { id = id });
        }
        /// <summary>
        /// Removes every u_cz_records row with this cz_id and returns the number of rows deleted.
        /// </summary>
        public int delCZ(DbFactory db,string id)
        {
            var sql = "delete from u_cz_records where cz_id=@id";
            return db.Execute(sql,new { id = id });
        }
        public void addoutdepot(DbFactory db, object data)
        {
            db.Insert("u_outdepot", data);
        }

        public void addinventory(DbFactory db, object data)
        {
            db.Insert("u_inventory", data);
        }

        public DataTable GetInventorySummany(DbFactory db, string code)
        {
            // An aggregate with no GROUP BY always yields one row, with NULL sums when no
            // u_inventorysub line has this code. Each price total is nums times unit price summed
            // over lines: lines of 2 at 50 and 3 at 40 give spsums 220.
            string sql = @"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_inventorysub where code=@code";
            return db.QueryTable(sql, new { code = code });
        }
        public void updateInventorysummany(DbFactory db, string code)
        {
            // Rows[0] always exists because the summary query returns exactly one row, so a code
            // with no lines writes NULL totals rather than failing.
            DataTable tmp = GetInventorySummany(db, code);
            var dr = tmp.Rows[0];
            var summary = new
            {
                znums = dr["znums"],
                spsums = dr["spsums"],
                jcsums = dr["jcsums"],
                xpsums = dr["xpsums"],
                jpsums = dr["jpsums"],
            };
            // The totals go to the u_inventory header whose id equals the detail code.
            db.Update("u_inventory", summary, new { id = code });
        }

        public void addoutindentsq(DbFactory db, object data)
        {
            db.Insert("u_outindentsq", data);
        }
        public void addthfh(DbFactory db, object data)
        {
            db.Insert("u_outindentset", data);
        }

        public void addtqdbfh(DbFactory db, object data)
        {
            db.Insert("u_move", data);
        }
        public void addkqdbfh(DbBase db, object data)
        {
            // Accepts the more general DbBase and converts it with As<DbFactory> before inserting.
            db.As<DbFactory>().Insert("u_msell", data);
        }

        public DbArray ExistsItemPDA(DbFactory db, string code)
        {
            // Only lines with a nonzero d_nums count, so lines whose d_nums is zero do not show up
            // as existing.
            string sql = "select id from u_tmtake where code=@code AND d_nums<>0";
            return db.Query(sql, new { code = code });
        }

        public void delTmtake(DbFactory db, string code)
        {
            db.Delete("u_tmtake", new { code = code });
        }

        public void insert(DbFactory db, object obj)
        {
            db.Insert("u_tmtake", obj);
        }



        public DbObject queryStock(DbFactory db, string depot_id, string clothing_id)
        {
            var sql = "select * from b_stock(nolock) where depot_id=@depot_id and clothing_id=@clothing_id";
            return db.Single(sql, new { depot_id = depot_id, clothing_id = clothing_id });
        }

        public DbObject queryIndepot(DbFactory db,string id)
        {
            var sql = "select * from u_indepot where id=@id";
            return db.Single (sql, new { id = id });
        }

        public void delInventoryext(DbFactory db, string id)
        {
            db.Delete("u_inventory", new { id = id });
        }

        public void delInventoryextStyle(DbFactory db, string id)
        {
            db.Delete("u_inventorystyle", new { code = id });
        }

        public void delInventoryextSub(DbFactory db, string id)
        {
            db.Delete("u_inventorysub", new { code = id });
        }
        public void delstockformbill(DbFactory db, string id)
        {
            db.Delete("stock_form_bill", new { id = id });
        }
        public void delSub(DbFactory db, string id)
        {
            db.Delete("u_styleboxsub", new { code = id });
        }

        public void refreshSummary(DbFactory db, string code)
        {
            // Recomputes the box total from all its lines instead of adding to it; with no lines
            // left the subquery gives NULL.
            var sql = @"update a
set a.znums = (select sum(nums) from u_styleboxsub where code = @code),a.update_date=getdate() 
from u_stylebox a where id = @code";
            db.Execute(sql, new { code = code });
        }

        public void addSub(DbFactory db, DbObject obj)
        {
            // Quantities are merged by code and clothing_id: adding 2 to a line holding 3 leaves
            // 5, and the header znums grows by the same 2, so header and lines stay in step only
            // if every change goes through here or refreshSummary.
            var sql = @"MERGE INTO dbo.u_styleboxsub AS aa
USING
(
	SELECT @id AS id,
		@code AS code,
		@clothing_id AS clothing_id,
		@nums AS nums
	) AS bb ON aa.code = bb.code AND aa.clothing_id = bb.clothing_id
WHEN MATCHED THEN UPDATE SET aa.nums = ISNULL(aa.nums,0)+ISNULL(bb.nums,0)
WHEN NOT MATCHED THEN INSERT(id,code,clothing_id,nums)
VALUES(bb.id,bb.code,bb.clothing_id,bb.nums);

update a
set a.znums = isnull(a.znums,0)+isnull(@nums,0)
from u_stylebox a
where a.id = @code;
";
            db.Execute(sql, obj);

        }

    }
}
