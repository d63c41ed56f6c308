/*
 * Maintains per-bill stock movement rows in the stock_records_nums table under the @@dbstock
 * prefix, driven by the auto_stock_records_nums work table. getauto_stock_records_nums reads up to
 * 100 pending entries (sure NULL or 0) ordered by show_order. AsyncViewStockRecordsNums rebuilds
 * one bill's rows from view_stock_records_nums, del_view_stock_records_nums only removes them, and
 * edit_auto_stock_records_nums updates work-table rows.
 */
using System.Collections.Generic;
using System.Linq;
using Cloud.Public.Entity;
using Cloud.Public;

namespace BRARINO.Queue.DataAccess
{
    public class DAStockRecords
    {
        public DbArray getauto_stock_records_nums(DbFactory db)
        {
            return db.Query(@"select top 100 * 
from auto_stock_records_nums t1
where isnull(t1.sure,0) = 0
order by show_order;");
        }
        public void AsyncViewStockRecordsNums(DbBase db, object where)
        {
            SqlBuilderEntity command = new SqlBuilderEntity(db);
            // Deleting before inserting means a rerun for the same bill_id replaces that bill's
            // rows instead of adding a second copy.
            command.AppendLine(@"delete from @@dbstock.dbo.stock_records_nums where bill_id = @bill_id;
insert into @@dbstock.dbo.stock_records_nums(formtype, form_name, bill_id, sure_date, sure_date2, depot_id, clothing_id, nums, rk_nums, tc_nums, fc_nums, fs_nums, mf_nums, ms_nums, kf_nums, ks_nums, ls_nums, pc_nums, tf_nums, ts_nums, jxc_nums, j_cost, j_price, x_price, discount, s_price)
select formtype, form_name, bill_id, sure_date, sure_date2, depot_id, clothing_id, nums, rk_nums, tc_nums, fc_nums, fs_nums, mf_nums, ms_nums, kf_nums, ks_nums, ls_nums, pc_nums, tf_nums, ts_nums, jxc_nums, j_cost, j_price, x_price, discount, s_price
from view_stock_records_nums
where bill_id = @bill_id;");
            command.Execute(where);
        }
        public void del_view_stock_records_nums(DbBase db, object where)
        {
            SqlBuilderEntity command = new SqlBuilderEntity(db);
            command.AppendLine(@"delete from @@dbstock.dbo.stock_records_nums where bill_id = @bill_id;");
            command.Execute(where);
        }


        public void edit_auto_stock_records_nums(DbBase db, object data, object where)
        {
            db.Update("auto_stock_records_nums", data, where);
        }
    }
}
