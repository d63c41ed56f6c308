// Stand-in for the outside framework's bill-number maker DASystemFormBill
// (Cloud.Public.DataAccess.system): a new bill code is the day (yyyyMMdd) and the next number of
// the kind of bill on that day, five digits, counted in the table sys_formbill_serial.
using System;
using Cloud.Public;
using Cloud.Public.Entity;

namespace Cloud.Public.DataAccess.system
{
    public partial class DASystemFormBill
    {
        /// <summary>The code of a new bill of the given kind, made by a user for the bill id.</summary>
        public string GetID(DbFactory db, EnumFormType type, string userId, string billId)
        {
            return GetIDByDate(db, type.ToString(), DateTime.Now, userId, billId);
        }

        string GetIDByDate(DbFactory db, string type, DateTime date, string userId, string billId)
        {
            var key = new { form_type = type, bill_date = date.ToString("yyyyMMdd"), user_id = userId, bill_id = billId };
            var row = db.QueryItem(@"update sys_formbill_serial set serial = serial + 1 output inserted.serial
where form_type = @form_type and bill_date = @bill_date", key);
            int serial = row.GetInt32("serial");
            if (serial == 0)
            {
                serial = 1;
                db.Execute(@"insert into sys_formbill_serial (form_type, bill_date, serial, user_id, bill_id)
values (@form_type, @bill_date, 1, @user_id, @bill_id)", key);
            }
            return key.bill_date + serial.ToString("D5");
        }
    }
}
