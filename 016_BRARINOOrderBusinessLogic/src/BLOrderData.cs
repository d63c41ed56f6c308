/*
 * Serves order-data endpoints for the store. They cover a member search that picks its data-access
 * query by user type, and a discount check run when a style is entered on a sale. They also cover
 * an edit that reassigns salespeople on a retail sale and rebuilds its per-employee totals. The
 * last is a mall-activity calculation that runs two stored procedures and hands back the query
 * text for the results. Each endpoint opens its own connection through self.GetDbBase and reads
 * request values and system or depot parameters from self.
 */
namespace BRARINO.Order.BusinessLogic
{
    using Cloud.Public;
    using Cloud.Public.BusinessLogic.depot;
    using Cloud.Public.BusinessLogic.domain;
    using Cloud.Public.Entity;
    using BRARINO.Order.DataAccess;
    using System;
    using System.Text;
    using Cloud.Public.BusinessLogic;

    [ApiAttr("销售订单-数据管理-业务")]
    public class BLOrderData : BaseBusiness
    {
        [ApiAttr("business.order.data.searchvip.getpage", "分页查询会员资料")]
        public CloudDataEntity SearchVipUserPage()
        {
            CloudDataEntity _data = new CloudDataEntity();
            using (var _db = self.GetDbBase())
            {
                DAOrderData _da = new DAOrderData();
                bool _ispdt = base.Self.UserParams.GetBoolean("P100042");
                // Department-type users get searchVipUserdpt, and every other user type gets
                // searchVipUser. Both receive the same request parameters.
                if(self.Params.UserType == EnumUserType.Dpt)
                {
                    _data.Data = _da.searchVipUserdpt(_db, self.Params);
                }
                else
                {
                    _data.Data = _da.searchVipUser(_db, self.Params);
                }
            }
            return _data;

        }

        /// <summary>
        /// Validates the discount or settlement price typed for one style and color against depot,
        /// system and user limits. Most rules return at the first failure with Success false and a
        /// message. With a blank style_id it returns the untouched entity.
        /// </summary>
        [ApiAttr("business.order.data.input.styledis.check", "录入款式时检查最低折扣")]
        public CloudDataEntity CheckInputStyleDiscount()
        {
            CloudDataEntity _data = new CloudDataEntity();
            using (var _db = self.GetDbBase())
            {
                DbObject _dbObject = self.GetDbObject;
                string _styleid = _dbObject.GetString("style_id");
                string _clothingid = _dbObject.GetString("color_id");
                DAOrderData _da = new DAOrderData();
                decimal _discount = _dbObject.GetDecimal("discount");
                decimal _s_price = _dbObject.GetDecimal("s_price");
                if (string.IsNullOrWhiteSpace(_styleid))
                {
                    return _data;
                }
                DbObject deparams = SystemParamsHelper.GetDepotParams(self.Depot_Id);
                var mindiscount = self.SystemParams.GetString("P1009057");
                // System parameter P1009057 picks the mode. When it equals the settlement-price
                // text, the entered s_price is checked. Any other value, including null, checks
                // the discount instead.
                if (mindiscount == "按结算价")
                {
                    DbObject spricectr = _da.checkInputStyleMinSprice(_db, new { depot_id = self.Depot_Id, style_id = _styleid, color_id = _clothingid, s_price = _s_price });
                    if (spricectr.GetBoolean("flag"))
                    {
                        StringBuilder _msg1 = new StringBuilder();
                        _msg1.AppendLine(string.Format("不允许此操作，店铺设置了款式的最低结算价：{0}  ！", Convert.ToDouble(spricectr.GetString("s_price"))));
                        _msg1.AppendLine("【P1009057】按结算价控制");
                        _data.Success = false;
                        _data.MessageInfo = _msg1.ToString();
                        return _data;
                    }
                    // With depot parameter P1123 on, a true result from
                    // checkInputStyleMinDiscount2 blocks the edit. The same check also ends the
                    // discount branch, so both modes apply it.
                    if (deparams.GetBoolean("P1123"))
                    {
                        bool ismindiscount2 = _da.checkInputStyleMinDiscount2(_db, new { depot_id = self.Depot_Id, style_id = _styleid, color_id = _clothingid });
                        if (ismindiscount2)
                        {
                            string msg = "【店铺参数】没有设置最低折扣的款式不允许修改！";
                            _data.Success = false;
                            _data.MessageInfo = msg;
                            return _data;
                        }
                    }
                }
                else
                {
                    decimal ismindiscount = _da.checkInputStyleMinDiscount(_db, new { depot_id = self.Depot_Id, style_id = _styleid, color_id = _clothingid, discount = _discount });
                    // -99 is the result meaning no limit was hit. Any other value is the style's
                    // minimum discount and is shown to the user.
                    if (ismindiscount != -99)
                    {
                        string msg = string.Format("不允许此操作，店铺设置了款式的最低折扣：{0}  ！", ismindiscount);
                        _data.Success = false;
                        _data.MessageInfo = msg;
                        return _data;
                    }

                    // Only users with a positive bydptdis get a personal floor, and an empty
                    // result skips the check. For example, with bydptdis 0.8 and an entered
                    // discount of 0.7, 0.8 > 0.7, so the entry is refused.
                    var curuser = _db.QueryItem(@"select bydptdis from plat_user where id = @user_id and isnull(bydptdis,0) > 0;", new { user_id = base.Self.User_Id });
                    if (!curuser.IsEmpty())
                    {
                        if (curuser.GetDecimal("bydptdis") > _discount)
                        {
                            string msg = "【用户权限】超出允许修改最低折扣值！";
                            _data.Success = false;
                            _data.MessageInfo = msg;
                            return _data;
                        }
                    }

                    if (deparams.GetBoolean("P1123"))
                    {
                        bool ismindiscount2 = _da.checkInputStyleMinDiscount2(_db, new { depot_id = self.Depot_Id, style_id = _styleid, color_id = _clothingid });
                        if (ismindiscount2)
                        {
                            string msg = "【店铺参数】没有设置最低折扣的款式不允许修改！";
                            _data.Success = false;
                            _data.MessageInfo = msg;
                            return _data;
                        }
                    }
                }

                DbObject _dtpDis = _da.checkdtpDiscount(_db, new { depot_id = self.Depot_Id, style_id = _styleid, color_id = _clothingid, discount = _discount });
                // Depot parameter P1120 is a last floor, reached only when all earlier rules
                // passed, and a null value skips it. It sets Success false and the message but
                // does not return early, so the method ends at the common return.
                if (deparams.GetString("P1120") != null)
                {
                    if (deparams.GetDecimal("P1120") > _discount)
                    {
                        string msg = "不允许超出店铺设置的最低折扣！";
                        _data.Success = false;
                        _data.MessageInfo = msg;
                    }
                }


            }
            return _data;
        }

        /// <summary>
        /// Reassigns a salesperson on selected lines of retail sale id and rebuilds that sale's
        /// per-employee totals in u_retailemp.
        /// </summary>
        [ApiAttr("business.order.data.employe.item.edit", "修改销售单营业员")]
        public void EditRetailEmp()
        {
            string _id = self.Get("id").Value;
            // _items holds the u_retailsub rows to change, and each row's id selects one line to
            // update.
            DbArray _items = this.Self.GetDbArray;
            string _emp_id = self.Get("emp_id").Value;
            if (string.IsNullOrWhiteSpace(_emp_id))
            {
                self.ShowRaiseMessage("营业员不能为空！");
            }

            DbObject deparams = SystemParamsHelper.GetDepotParams(self.Depot_Id);
            // Depot parameter P1138 governs edits. A value of -1 refuses all of them. A positive N
            // refuses sales whose sure_date plus N days is before now. Any other value sets no age
            // limit.
            int _sureedit = deparams.GetInt32("P1138");
            if (_sureedit == -1)
            {
                self.ShowRaiseMessage("店铺参数限制，不允许修改营业员！");
            }
            using (var _db = self.GetDbBase())
            {
                DAOrderData _da = new DAOrderData();
                DbObject _dbobj = _da.getItem(_db, _id);

                if (_sureedit > 0)
                {
                    // Example: with P1138 = 7 and a sale confirmed 10 days ago, sure_date + 7 days
                    // is 3 days in the past, so the edit is refused.
                    if (_dbobj.GetDateTime("sure_date").AddDays(_sureedit) < self.GetDate)
                    {
                        self.ShowRaiseMessage("不允许修改销售日期超过 " + _sureedit.ToString() + " 天的销售单！");
                    }
                }
                if (_dbobj.IsEmpty())
                {
                    self.ShowRaiseMessage("销售单已删除，不允许此操作！");
                }
                // The line updates, the delete of old summary rows and the insert of new ones all
                // run on _db inside this transaction and are committed together.
                _db.BeginTransaction();
                foreach (var _r in _items)
                {
                    _db.Update("u_retailsub", new { emp_id = _emp_id }, new { id = _r.GetString("id") });
                }
                // All u_retailemp rows for the sale are removed and regenerated from u_retailsub
                // rather than adjusted.
                _db.Delete("u_retailemp", new { code = _id });

                //判断营业员业绩提成参数
                if (self.SystemParams.GetBoolean("P1009005"))
                {
                    // When P1009005 is on, each employee's total is the sum of fcalcsums. Lines
                    // with a null or zero emp_id get no summary row.
                    string _sql1 = @"insert into u_retailemp(id,code,emp_id,sums,comment,cr_name,cr_date)
select dbo.func_id(), @id,emp_id,sum(fcalcsums) as fcalcsums,'店铺修改营业员',@cr_name,getdate()
from u_retailsub 
where code = @id and isnull(emp_id,0) <> 0
group by emp_id;";
                    _db.Execute(_sql1, new { id = _id, cr_name = self.UserName });
                }
                else
                {
                    // Otherwise the total is the sum of s_price times nums per employee. For
                    // example, lines of 3 × 100 and 1 × 50 give 350.
                    string _sql = @"insert into u_retailemp(id,code,emp_id,sums,comment,cr_name,cr_date)
select dbo.func_id(), @id,emp_id,sum(s_price*nums) as spsums,'店铺修改营业员',@cr_name,getdate()
from u_retailsub where code = @id and isnull(emp_id,0) <> 0
group by emp_id;";
                    _db.Execute(_sql, new { id = _id, cr_name = self.UserName });
                }




                _db.Commit();
            }
        }

        /// <summary>
        /// Recalculates an order's amounts and mall-activity figures by stored procedure. It then
        /// returns in Data the SQL text that lists each line with its activity, not the result
        /// rows.
        /// </summary>
        [ApiAttr("business.order.data.hrmallact.calc.get", "红人定制收银商场活动计算")]
        public CloudDataEntity CalcHrMallActSums()
        {
            CloudDataEntity _data = new CloudDataEntity();

            DbObject _param = this.Self.GetDbObject;
            string _orderid = _param.GetString("id");
            if (string.IsNullOrWhiteSpace(_orderid))
            {
                self.ShowRaiseMessage("请关联需要计算的销售单！");
            }

            using (var _db = self.GetDbBase())
            {
                // fcalcsums is computed first with the P1009038 flag. The mall-sums procedure then
                // runs on the same order.
                _db.Execute("proc_calc_orderpc_fcalcsums @id,@p1009038", new { id = _orderid, p1009038 = self.SystemParams.GetBoolean("P1009038") });
                _db.Execute(@"exec proc_calc_orderpc_mallsums @id;", new { id = _orderid });
            }

            // Single quotes in the order id are doubled and a null id becomes empty, so the id
            // stays inside the string literal. Lines with no activity show '无' for number and
            // name, and rows are sorted by boxid.
            _data.Data = @"SELECT b.styleid,b.colorid,b.sizeid,a.nums,a.nums*a.s_price AS spsums,
	a.mallactmgr_id,
    case ISNULL(a.mallactmgr_id,-1) when -1 then '无' else c.mall_act_number end AS mall_act_number,
    case ISNULL(a.mallactmgr_id,-1) when -1 then '无' else c.mall_act_name end AS mall_act_name,
	a.fac_dis,a.fac_price,a.fac_spsums,a.fac_calcsums
FROM dbo.u_orderpcsub a
LEFT JOIN b_clothing b ON a.clothing_id = b.id
LEFT JOIN dbo.u_mall_actmgr c ON a.mallactmgr_id = c.id
WHERE a.code = '" + (_orderid ?? string.Empty).Replace("'", "''") + @"'
ORDER BY a.boxid;";

            return _data;
        }

        /// <summary>
        /// Accepts an optional sign, digits, an optional point and more digits. As every part is
        /// optional, an empty string, "+" or "." also match. A null value makes Regex.IsMatch throw
        /// ArgumentNullException.
        /// </summary>
        private static bool IsNumeric(string value)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(value, @"^[+-]?\d*[.]?\d*$");
        }

    }
}
