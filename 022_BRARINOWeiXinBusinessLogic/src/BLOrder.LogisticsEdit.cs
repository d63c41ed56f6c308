/*
 * Edits the shipping details of one document, found by the request's id. The id is first looked up
 * in u_order. When no order matches, the id must exist in u_sell, u_move or u_msell, and the edit
 * is refused once the matching logistics row has a non-empty exp_number. When an order matches,
 * the edit is refused if the order is closed (ov_sure above zero). Otherwise the JSON body is read
 * into receiver, carrier and amount fields, and the u_logistics row whose code is the id is
 * updated, or inserted when none exists; for orders, the same values are also copied to the
 * logistics rows of linked u_indent records.
 */
using System.Text;
using System.Data;

using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.Entity;
using Cloud.Public.BusinessLogic;

using BRARINO.WeiXin.DataAccess;
using BRARINO.WeiXin.BusinessLogic;
using System.Web;

namespace BRARINO.WeiXin.BusinessLogic
{
    /// <summary>
    /// 订单管理
    /// </summary>
    public partial class BLOrder : BaseBusiness
    {
        /// <summary>
        /// Reads the id from the request parameters and the new values from the JSON body in
        /// self.Data. The returned entity carries no data on any path, so outcomes show only as
        /// database writes or as a message passed to ShowRaiseMessage.
        /// </summary>
        [ApiAttr("public.weixin.wholesale.orderbysell.logistics.edit", "修改客户订单物流信息数据")]
        public CloudDataEntity EditQuotaLogisticsInfo()
        {
            CloudDataEntity _entity = new CloudDataEntity();

            string id = self.Get("id").Value;

            // Validation runs before any query, so an id rejected here never reaches the database.
            self.CheckStringParams("单据编号", id, true, 301);

            // One connection serves every query and write below, and the using block disposes of
            // it when the block ends, on the early returns too.
            using (var db = self.GetDbBase())
            {
                DAOrder _d = new DAOrder();
                // Whether the id names a row in u_order picks the branch: no row leads to the
                // sales/move document path below, and a row leads to the order path in the else
                // branch, which also reads ov_sure from this full row.
                DbObject _dbobj = db.QueryItem("SELECT * FROM u_order WHERE id = @id", new { id = id });
                if (_dbobj.IsEmpty())
                {
                    // UNION ALL over the three tables returns a row when the id is in any of them.
                    // The result is only tested for emptiness, so matches in more than one table
                    // make no difference here.
                    DbObject _sellobj = db.QueryItem(@"SELECT id FROM dbo.u_sell AS a WHERE a.id = @id UNION ALL
SELECT id FROM dbo.u_move AS a WHERE a.id = @id UNION ALL
SELECT id FROM dbo.u_msell AS a WHERE a.id = @id", new { id = id });
                    // An id found in none of u_order, u_sell, u_move or u_msell is treated as
                    // deleted: the message is raised and nothing is written.
                    if (_sellobj.IsEmpty())
                    {
                        this.self.ShowRaiseMessage("单据已删除，不允许此操作！");
                        return _entity;
                    }

                    // Repeats the union with the code column added. Since every branch filters on
                    // a.id = @id, the id read from this row equals the request id, so the waybill
                    // check below and the update's @code both target the logistics row whose code
                    // is the request id.
                    DbObject _matchObj = db.QueryItem(@"
SELECT a.id,a.code FROM dbo.u_sell AS a WHERE a.id = @id
UNION ALL
SELECT a.id,a.code FROM dbo.u_move AS a WHERE a.id = @id
UNION ALL
SELECT a.id,a.code FROM dbo.u_msell AS a WHERE a.id = @id"
                        , new { id = id });

                    // A shipping record with a non-empty exp_number means the waybill has already
                    // been printed. The edit is then refused.
                    if (
                            db.ExistsSql(@"
SELECT TOP 1 1
FROM dbo.u_logistics AS a
WHERE a.code = @code AND ISNULL(exp_number, '') != ''", new { code = _matchObj.GetString("id") }))
                    {
                        // Returning here, before the body is parsed, leaves a printed waybill's
                        // stored logistics values untouched.
                        this.self.ShowRaiseMessage("电子面单已打印，不允许此操作！");
                        return _entity;
                    }

                    // The body is parsed only after every refusal check has passed.
                    DbObject _tbody = JsonHelper.JsonToDbObject(self.Data);

                    string exp_name = _tbody.GetString("exp_name");
                    string exp_type = _tbody.GetString("exp_type");
                    var exp_fkfs = _tbody.GetString("exp_fkfs");
                    string get_company = _tbody.GetString("get_company");
                    string get_name = _tbody.GetString("get_name");
                    string get_province = _tbody.GetString("get_province");
                    string get_city = _tbody.GetString("get_city");
                    string get_region = _tbody.GetString("get_region");
                    var get_phone = _tbody.GetString("get_phone");
                    var get_address = _tbody.GetString("get_address");
                    // Amounts are read as text first: an empty string becomes 0 and anything else
                    // goes through GetDecimal, so "" gives 0 and "12.5" gives 12.5. Whether a
                    // value is zero then decides how each column is written below.
                    decimal exp_weight_sure = _tbody.GetString("exp_weight_sure") == "" ? 0 : _tbody.GetDecimal("exp_weight_sure");
                    decimal exp_extra = _tbody.GetString("exp_extra") == "" ? 0 : _tbody.GetDecimal("exp_extra");
                    decimal exp_rough_extra = _tbody.GetString("exp_rough_extra") == "" ? 0 : _tbody.GetDecimal("exp_rough_extra");
                    var exp_comment = _tbody.GetString("exp_comment") == "" ? "" : _tbody.GetString("exp_comment");
                    decimal valins_pay = _tbody.GetString("valins_pay") == "" ? 0 : _tbody.GetDecimal("valins_pay");
                    decimal collection = _tbody.GetString("collection") == "" ? 0 : _tbody.GetDecimal("collection");

                    // Rows are matched by code equal to the id. When one exists, the UPDATE text
                    // is built on each call: each of the five amounts that is zero writes NULL
                    // instead of its parameter. For example, exp_extra 0 adds "a.exp_extra =
                    // null," while 3 adds "a.exp_extra = @exp_extra,". Otherwise the else block
                    // inserts a row with a new id and stores zero amounts as 0 rather than NULL.
                    // The new row also copies get_region into get_county, takes the employee name
                    // and phone via u_order.vip_emp_id (emergency phone preferred when non-empty),
                    // and records the current user and time.
                    if (db.ExistsSql("SELECT TOP 1 1 FROM u_logistics AS a WHERE a.code = @id", new { id = id }))
                    {
                        //物流单已存在，修改物流信息
                        db.Execute(@"
UPDATE a SET a.exp_name = @exp_name,
             a.exptype = @exp_type,
             a.exp_fkfs = @exp_fkfs,
             a.get_company = @get_company,
             a.get_name = @get_name,
             a.get_province = @get_province,
             a.get_city = @get_city,
             a.get_region = @get_region,
             a.get_phone = @get_phone,
	         a.get_address = @get_address,
             " + (exp_weight_sure != 0 ? "a.exp_weight_sure = @exp_weight_sure," : "a.exp_weight_sure = null,") + @"
             " + (exp_extra != 0 ? "a.exp_extra = @exp_extra," : "a.exp_extra = null,") + @"
             " + (exp_rough_extra != 0 ? "a.exp_rough_extra = @exp_rough_extra," : "a.exp_rough_extra = null,") + @"
             " + (valins_pay != 0 ? "a.valins_pay = @valins_pay," : "a.valins_pay = null,") + @"
             
                        " + (collection != 0 ? "a.collection = @collection," : "a.collection = null,") + @"
             a.comment = @exp_comment
FROM dbo.u_logistics AS a
WHERE a.code = @code", new
                        {
                            exp_name,
                            exp_type,
                            exp_fkfs,
                            get_company,
                            get_name,
                            get_province,
                            get_city,
                            get_region,
                            get_phone,
                            get_address,
                            exp_weight_sure,
                            exp_extra,
                            exp_rough_extra,
                            valins_pay,
                            collection,
                            exp_comment,
                            code = _matchObj.GetString("id")
                        });
                    }
                    else
                    {
                        //获取零售员工信息
                        DbObject _vip = db.QueryItem(@"
SELECT b.name AS emp_name,CASE
    WHEN ISNULL(b.st_emer_phone, '') != '' THEN b.st_emer_phone
    ELSE b.st_phone END AS st_phone 
FROM dbo.u_order AS a
INNER JOIN dbo.b_employe AS b ON a.vip_emp_id = b.id
WHERE a.id = @id", new { id = id });

                        //新增物流单
                        db.Insert("u_logistics", new
                        {
                            id = self.NewId
                         ,
                            code = id
                         ,
                            exp_fkfs = exp_fkfs
                         ,
                            exp_name = exp_name
                         ,
                            exptype = exp_type
                         ,
                            exp_rough_extra = exp_rough_extra
                         ,
                            valins_pay = valins_pay
                         ,
                            collection = collection
                         ,
                            comment = exp_comment
                         ,
                            get_company = get_company
                         ,
                            get_name = get_name
                         ,
                            get_province = get_province
                         ,
                            get_city = get_city
                         ,
                            get_region = get_region
                         ,
                            get_county = get_region
                         ,
                            get_phone = get_phone
                         ,
                            get_address = get_address
                         ,
                            exp_emp_name = _vip.GetString("emp_name")
                         ,
                            exp_emp_tel = _vip.GetString("st_phone")
                         ,
                            exp_weight_sure = exp_weight_sure
                         ,
                            exp_extra = exp_extra
                         ,
                            mtime = self.GetDate
                         ,
                            emp_id = this.self.UserName
                        });
                    }

                    // The sales/move path ends here, so the order-only steps below (the ov_sure
                    // check and the copy to u_indent rows) do not apply to it.
                    return _entity;
                }
                else
                {
                    // An order with ov_sure above zero is closed and cannot be edited. No
                    // printed-waybill check is made on this path, so ov_sure is the only gate.
                    if (_dbobj.GetInt32("ov_sure") > 0)
                    {
                        // The refusal returns before the body is read, so nothing in u_logistics
                        // changes for a closed order.
                        this.self.ShowRaiseMessage("单据已结案，不允许此操作！");
                        return _entity;
                    }

                    // Field parsing from here to the numeric defaults matches the sales/move path,
                    // so the same empty-to-zero rule applies.
                    DbObject _tbody = JsonHelper.JsonToDbObject(self.Data);

                    string exp_name = _tbody.GetString("exp_name");
                    string exp_type = _tbody.GetString("exp_type");
                    var exp_fkfs = _tbody.GetString("exp_fkfs");
                    string get_company = _tbody.GetString("get_company");
                    string get_name = _tbody.GetString("get_name");
                    string get_province = _tbody.GetString("get_province");
                    string get_city = _tbody.GetString("get_city");
                    string get_region = _tbody.GetString("get_region");
                    var get_phone = _tbody.GetString("get_phone");
                    var get_address = _tbody.GetString("get_address");
                    decimal exp_weight_sure = _tbody.GetString("exp_weight_sure") == "" ? 0 : _tbody.GetDecimal("exp_weight_sure");
                    decimal exp_extra = _tbody.GetString("exp_extra") == "" ? 0 : _tbody.GetDecimal("exp_extra");
                    decimal exp_rough_extra = _tbody.GetString("exp_rough_extra") == "" ? 0 : _tbody.GetDecimal("exp_rough_extra");
                    var exp_comment = _tbody.GetString("exp_comment") == "" ? "" : _tbody.GetString("exp_comment");
                    decimal valins_pay = _tbody.GetString("valins_pay") == "" ? 0 : _tbody.GetDecimal("valins_pay");
                    decimal collection = _tbody.GetString("collection") == "" ? 0 : _tbody.GetDecimal("collection");

                    // The order's own logistics row decides between update and insert. The insert
                    // in the else block mirrors the other path: a new id, code set to the order
                    // id, zero amounts stored as 0, get_county equal to get_region, and the
                    // handler name and phone taken from the order's vip_emp_id employee,
                    // preferring st_emer_phone when it is non-empty.
                    if (db.ExistsSql("SELECT TOP 1 1 FROM u_logistics AS a WHERE a.code = @id", new { id = id }))
                    {
                        // Updates the order's own logistics row, writing zero amounts as NULL in
                        // the same way as the other path.
                        db.Execute(@"
UPDATE a SET a.exp_name = @exp_name,
             a.exptype = @exp_type,
             a.exp_fkfs = @exp_fkfs,
             a.get_company = @get_company,
             a.get_name = @get_name,
             a.get_province = @get_province,
             a.get_city = @get_city,
             a.get_region = @get_region,
             a.get_phone = @get_phone,
	         a.get_address = @get_address,
             " + (exp_weight_sure != 0 ? "a.exp_weight_sure = @exp_weight_sure," : "a.exp_weight_sure = null,") + @"
             " + (exp_extra != 0 ? "a.exp_extra = @exp_extra," : "a.exp_extra = null,") + @"
             " + (exp_rough_extra != 0 ? "a.exp_rough_extra = @exp_rough_extra," : "a.exp_rough_extra = null,") + @"
             " + (valins_pay != 0 ? "a.valins_pay = @valins_pay," : "a.valins_pay = null,") + @"
             " + (collection != 0 ? "a.collection = @collection," : "a.collection = null,") + @"
             a.comment = @exp_comment
FROM dbo.u_logistics AS a
WHERE a.code = @id", new
                        {
                            exp_name,
                            exp_type,
                            exp_fkfs,
                            get_company,
                            get_name,
                            get_province,
                            get_city,
                            get_region,
                            get_phone,
                            get_address,
                            exp_weight_sure,
                            exp_extra,
                            exp_rough_extra,
                            valins_pay,
                            collection,
                            exp_comment,
                            id = id
                        });

                        // Copies the same values onto every logistics row whose code is the id of
                        // a u_indent record with cz_id equal to this order. It runs only when the
                        // order's own row already existed, so a first-time insert leaves those
                        // linked rows unchanged. If no u_indent row points at the order, the
                        // statement changes nothing.
                        db.Execute(@"
UPDATE a SET a.exp_name = @exp_name,
             a.exptype = @exp_type,
             a.exp_fkfs = @exp_fkfs,
             a.get_company = @get_company,
             a.get_name = @get_name,
             a.get_province = @get_province,
             a.get_city = @get_city,
             a.get_region = @get_region,
             a.get_phone = @get_phone,
	         a.get_address = @get_address,
             " + (exp_weight_sure != 0 ? "a.exp_weight_sure = @exp_weight_sure," : "a.exp_weight_sure = null,") + @"
             " + (exp_extra != 0 ? "a.exp_extra = @exp_extra," : "a.exp_extra = null,") + @"
             " + (exp_rough_extra != 0 ? "a.exp_rough_extra = @exp_rough_extra," : "a.exp_rough_extra = null,") + @"
             " + (valins_pay != 0 ? "a.valins_pay = @valins_pay," : "a.valins_pay = null,") + @"
             " + (collection != 0 ? "a.collection = @collection," : "a.collection = null,") + @"
             a.comment = @exp_comment
FROM dbo.u_logistics AS a
INNER JOIN dbo.u_indent AS b ON a.code = b.id
WHERE b.cz_id = @id", new
                        {
                            exp_name,
                            exp_type,
                            exp_fkfs,
                            get_company,
                            get_name,
                            get_province,
                            get_city,
                            get_region,
                            get_phone,
                            get_address,
                            exp_weight_sure,
                            exp_extra,
                            exp_rough_extra,
                            valins_pay,
                            collection,
                            exp_comment,
                            id = id
                        });
                    }
                    else
                    {
                        //获取零售员工信息
                        DbObject _vip = db.QueryItem(@"
SELECT b.name AS emp_name,CASE
    WHEN ISNULL(b.st_emer_phone, '') != '' THEN b.st_emer_phone
    ELSE b.st_phone END AS st_phone 
FROM dbo.u_order AS a
INNER JOIN dbo.b_employe AS b ON a.vip_emp_id = b.id
WHERE a.id = @id", new { id = id });

                        //新增物流单
                        db.Insert("u_logistics", new
                        {
                            id = self.NewId
                         ,
                            code = id
                         ,
                            exp_fkfs = exp_fkfs
                         ,
                            exp_name = exp_name
                         ,
                            exptype = exp_type
                         ,
                            exp_rough_extra = exp_rough_extra
                         ,
                            valins_pay = valins_pay
                         ,
                            collection = collection
                         ,
                            comment = exp_comment
                         ,
                            get_company = get_company
                         ,
                            get_name = get_name
                         ,
                            get_province = get_province
                         ,
                            get_city = get_city
                         ,
                            get_region = get_region
                         ,
                            get_county = get_region
                         ,
                            get_phone = get_phone
                         ,
                            get_address = get_address
                         ,
                            exp_emp_name = _vip.GetString("emp_name")
                         ,
                            exp_emp_tel = _vip.GetString("st_phone")
                         ,
                            exp_weight_sure = exp_weight_sure
                         ,
                            exp_extra = exp_extra
                         ,
                            mtime = this.self.GetDate
                         ,
                            emp_id = this.self.UserName
                        });
                    }
                }
            }

            // Reached after the order path's update or insert; the entity is still the empty one
            // created at the start.
            return _entity;
        }
    }
}
