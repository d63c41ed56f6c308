/*
 * Works out each line's VIP price on an order, adds a member birthday discount when one applies,
 * and rounds the results into the order lines. The order and member records are loaded first, and
 * the birthday discount is picked by GetBirthdayDiscount. The order lines are then copied into a
 * temporary table and given either a VIP-day discount or the per-line VIP discount. Each line is
 * then sorted into full, partial or no birthday discount. Finally every line is rounded by the
 * depot's amount rule, written back, and the order summary is refreshed inside one transaction.
 * The method returns the unrounded line values as JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.BusinessLogic.domain;
using BRARINO.Order.DataAccess;
using System.Web;

namespace BRARINO.Order.BusinessLogic
{
    [ApiAttr("销售订单-业务管理-新收银")]
    public partial class BLOrderPC : BaseBusiness
    {
        /// <summary>
        /// Takes the order id from the request parameter "id". It sets Data to the computed lines,
        /// or sets Tag to 0 and returns early when the order yields no temporary lines.
        /// </summary>
        [ApiAttr("business.system.order.vipdiscount.pc", "订单-获取款式VIP折扣")]
        public CloudDataEntity GetOrderVipDiscount()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                string id = self.Get("id").Value;
                DAOrderPC dao = new DAOrderPC();

                // Every order, line and temp-table update below runs in this transaction. Commit
                // is called only at the end of the normal path, so the early return for an empty
                // temp table leaves the transaction uncommitted.
                db.BeginTransaction();

                #region 获取单据基础数据和会员基础数据
                DbObject obj_data = dao.GetOrder(db, id);
                // The member is looked up by the vipuser_id stored on the order. A missing lunar
                // flag reads as false (0) and a missing birthday reads as an empty string, so the
                // later checks see usable values.
                DbObject obj_vip = db.QueryItem(@"
SELECT a.id AS vipuser_id,a.vipcode,ISNULL(a.by_birth_lunar, 0) AS by_birth_lunar,ISNULL(a.st_birthday, '') AS st_birthday
FROM dbo.vip_user AS a
WHERE a.id = @vipuser_id", new { vipuser_id = obj_data.GetString("vipuser_id") });
                bool by_birth_lunar = obj_vip.GetBoolean("by_birth_lunar");
                string st_birthday = obj_vip.GetString("st_birthday");
                // -99 is the sentinel for "no birthday discount". It is tested before any line is
                // priced, and GetBirthdayDiscount returns the same value, so a real discount never
                // takes this value.
                decimal BirthdayDiscount = -99;

                // A member with no stored birthday never gets a birthday discount. The order's
                // birthday parameters are still updated from the request parameters.
                if (string.IsNullOrWhiteSpace(st_birthday))
                {
                    BirthdayDiscount = -99;
                    dao.UpdateBirthDisParam(db, id, self.Params);
                }

                string birthday_date = "";
                // The SQL joins the current year with the month and day of the stored birthday and
                // passes the result through func_IsLeapYear. The returned value is then parsed and
                // reformatted as yyyy-MM-dd, so birthday_date is always in that form when it
                // reaches the birthday queries.
                if (!string.IsNullOrWhiteSpace(st_birthday))
                {
                    //生日日期
                    st_birthday = db.QueryItem(@"SELECT dbo.func_IsLeapYear(CONVERT(VARCHAR(4), DATENAME(YEAR, GETDATE())) + '-' + CONVERT(VARCHAR(2), DATENAME(MONTH, @st_birthday)) + '-' + CONVERT(VARCHAR(2), DATENAME(DAY, @st_birthday))) AS st_birthday", new { st_birthday = st_birthday }).GetString("st_birthday");
                    //生日国阳历
                    birthday_date = Convert.ToDateTime(st_birthday).ToString("yyyy-MM-dd");

                    //农历转国阳历
                    if(by_birth_lunar && self.SystemParams.GetBoolean("P1009074"))
                    {
                        // Converts the date only when the member's lunar flag and system parameter
                        // P1009074 are both true. Otherwise the current-year date from the stored
                        // month and day is used as it is.
                        birthday_date = LunarToSolar(birthday_date);
                    }

                    // The order record, not the member record, is passed as the third argument.
                    // GetBirthdayDiscount reads vipuser_id from it, and the order also has that
                    // column.
                    BirthdayDiscount = GetBirthdayDiscount(db, id, obj_data, birthday_date);
                }

                //生日是VIP3
                if(self.SystemParams.GetBoolean("P1009016"))
                {
                    // When P1009016 is on, the request flag by_novip_birthdis cancels any birthday
                    // discount found above. The order's birthday parameters are reset the same way
                    // as for a member with no birthday.
                    if (self.Get("by_novip_birthdis").AsBoolean)
                    {
                        BirthdayDiscount = -99;
                        dao.UpdateBirthDisParam(db, id, self.Params);
                    }
                }
                

                // Reads the member type's settings through the member's card. p1030 chooses how an
                // unfolded order combines the discounts, and p1033 to p1036 are read in the
                // discount branches below. ISNULL gives defaults when a column is empty.
                DbObject menu_vip = db.QueryItem(@"
SELECT ISNULL(p1030, '默认') AS p1030,
       ISNULL(p1033, 0) AS p1033,
       ISNULL(p1034, '默认') AS p1034,
       ISNULL(p1035, 0) AS p1035,
       ISNULL(p1036, '默认') AS p1036
FROM dbo.vip_user AS a
INNER JOIN dbo.vip_cardvip AS b ON a.vipcard_id = b.id
INNER JOIN dbo.vip_type AS c ON b.viptype_id = c.id
WHERE a.id = @vipuser_id", new { vipuser_id = obj_vip.GetString("vipuser_id") });
                #endregion
               
                #region 生成临时表
                // The temp table name is concatenated straight into the SQL below. TempOrderSub
                // fills it with this order's lines, and every later line computation reads from
                // it.
                string table_tmp = self.GetTempTable;

                //生成临时表
                dao.TempOrderSub(db, id, table_tmp);

                //临时表不存在
                if (!db.ExistsSql("SELECT TOP 1 1 FROM " + table_tmp))
                {
                    // An order with no lines in the temp table stops here. Tag is 0, Data is not
                    // set, and no line or summary update is made.
                    BirthdayDiscount = -99;
                    dao.UpdateBirthDisParam(db, id, self.Params);
                    entity.Tag = 0;
                    return entity;
                }
                #endregion

                #region 日优惠

                // A VIP-day discount takes precedence over the per-line VIP discounts. When
                // GetVipDayDiscount returns any fields, its single discount is applied to the
                // whole temp table.
                DbObject dis_day = dao.GetVipDayDiscount(db, id);
                if (dis_day.Count > 0)
                {
                    //会员优惠是否包含生日优惠
                    bool by_viptypediscount_birth = menu_vip.GetBoolean("p1035");
                    //同生日日期优惠 优先取最小折扣
                    string birth_mindiscount_ontime = menu_vip.GetString("p1036");

                    // One discount value for every row of the temp table, whatever the style or
                    // brand of the line.
                    dao.EditOrderSubByVipDay(db, table_tmp, dis_day.GetDecimal("discount"));
                }
                else
                {
                    //会员优惠是否包含生日优惠
                    bool by_viptypediscount_birth = menu_vip.GetBoolean("p1033");
                    //同生日日期优惠 优先取最小折扣
                    string birth_mindiscount_ontime = menu_vip.GetString("p1034");

                    // Without a day discount, each temp line is priced by its own VIP type, brand,
                    // centum and current vipdiscount, one update per row.
                    DbArray arr = dao.GetOrderSubTemp(db, table_tmp);
                    foreach (DbObject r in arr)
                    {
                        dao.EditOrderSubByVip(db, table_tmp, r.GetString("id"), r.GetString("viptype_id"), r.GetString("brand_id"), r.GetDecimal("centum"), r.GetDecimal("vipdiscount"));
                    }
                }
                #endregion

                #region 生日优惠
                // Re-reads the temp table after the day or VIP update, so arr_discount already
                // carries the VIP discount that the birthday rules combine with. arr_data collects
                // one output row per line for the rounding step.
                DbArray arr_discount = dao.GetOrderSubTemp(db, table_tmp);
                DbArray arr_data = new DbArray();
                // The isfold flag from GetIsFold chooses how discounts combine. When it is set,
                // the birthday discount multiplies the existing VIP discount and price. When it is
                // not set, the birthday discount replaces the VIP discount and the price is taken
                // from x_price.
                DbObject item;

                //判断单据中是否折叠
                DbObject obj_isfold = dao.GetIsFold(db, id);

                 //无生日优惠
                if(BirthdayDiscount == -99)
                {
                    // No birthday discount applies, so each line keeps its VIP values unchanged.
                    // Multiplying by 1 leaves the value as it is.
                    foreach(DbObject x in arr_discount)
                    {
                        item = new DbObject();
                        item.Add("id", x.GetString("id"));
                        item.Add("x_price", x.GetDecimal("x_price"));
                        item.Add("vipdiscount", x.GetDecimal("vipdiscount") * 1);
                        item.Add("vips_price", x.GetDecimal("vips_price") * 1);
                        item.Add("vip_base_discount", x.GetDecimal("vip_base_discount") * 1);//VIP基础折扣
                        item.Add("nums", x.GetInt32("nums"));
                        arr_data.Add(item);
                    }
                    //无生日优惠 修改主单生日优惠字段
                    dao.UpdateIsBirthDay(db, id);
                }
                else
                {
                    //查询单据中的款式 去生日头表查询是否维护生日优惠
                    DbArray arr_number = dao.GetBirthdayByNumBer(db, table_tmp, obj_data.GetString("vipuser_id"), birthday_date);
                    //生日优惠品牌
                    string ls_birthday_brand = dao.InsertBirthdayBrand(db, obj_data.GetString("vipuser_id"));
                    // With P1009066 on, is_dif_pe becomes true when any order line has a brand
                    // missing from the member's birthday-brand table. That sends the order to the
                    // per-style branch even if no styles are maintained.
                    bool is_dif_pe = false;
                    if (self.SystemParams.GetBoolean("P1009066"))
                    {
                        // The query is true if at least one temp row has a brand_id with no match
                        // in the table named by ls_birthday_brand.
                        is_dif_pe = db.ExistsSql("SELECT TOP 1 1 FROM " + table_tmp + " AS a WHERE NOT EXISTS (SELECT TOP 1 1 FROM " + ls_birthday_brand + " AS k1 WHERE k1.brand_id = a.brand_id)");
                    }
                    //生日优惠表中没有维护过略品牌或款式信息
                    if (arr_number.Count == 0 && !is_dif_pe)
                    {
                        //折叠
                        if (obj_isfold.GetBoolean("isfold"))
                        {
                            // Folded example: with vipdiscount 0.9, vips_price 90 and a birthday
                            // discount of 0.8, the line gets 0.72 and 72.
                            foreach (DbObject x in arr_discount)
                            {
                                item = new DbObject();
                                item.Add("id", x.GetString("id"));
                                item.Add("x_price", x.GetDecimal("x_price"));
                                item.Add("vipdiscount", x.GetDecimal("vipdiscount") * BirthdayDiscount);
                                item.Add("vips_price", x.GetDecimal("vips_price") * BirthdayDiscount);
                                item.Add("vip_base_discount", x.GetDecimal("vip_base_discount") * 1);//VIP基础折扣
                                item.Add("nums", x.GetInt32("nums"));
                                arr_data.Add(item);
                            }
                        }
                        //不折叠
                        else
                        {
                            //取最小折扣值
                            string s_birthday_mindiscount = menu_vip.GetString("p1030");

                            // Unfolded, every line gets the birthday discount unless p1030 holds
                            // the minimum-discount option value checked below.
                            foreach (DbObject x in arr_discount)
                            {
                                item = new DbObject();
                                item.Add("id", x.GetString("id"));
                                item.Add("x_price", x.GetDecimal("x_price"));
                                // With the minimum-discount option the smaller of the two
                                // discounts wins. For vipdiscount 0.9 and a birthday discount of
                                // 0.8 on x_price 100, the line gets 0.8 and 80. For vipdiscount
                                // 0.7 the line keeps 0.7 and its old vips_price.
                                if (s_birthday_mindiscount == "取最小折扣值")
                                {
                                    decimal d1 = x.GetDecimal("vipdiscount");
                                    if (d1 > BirthdayDiscount)
                                    {
                                        item.Add("vipdiscount", BirthdayDiscount);
                                        item.Add("vips_price", x.GetDecimal("x_price") * (BirthdayDiscount));                                       
                                    }
                                    else
                                    {
                                        item.Add("vipdiscount", x.GetDecimal("vipdiscount") * 1);
                                        item.Add("vips_price", x.GetDecimal("vips_price") * 1);
                                    }
                                }
                                else
                                {
                                    // Replaces the VIP discount outright. The price is computed
                                    // from the list price x_price, not from the already discounted
                                    // vips_price.
                                    item.Add("vipdiscount", BirthdayDiscount);
                                    item.Add("vips_price", x.GetDecimal("x_price") * (BirthdayDiscount));                                    
                                }
                                item.Add("vip_base_discount", x.GetDecimal("vip_base_discount") * 1);//VIP基础折扣
                                item.Add("nums", x.GetInt32("nums"));
                                arr_data.Add(item);
                            }
                        }
                        //有生日优惠 修改主单生日优惠字段
                        dao.UpdateBirthDisParamByYes(db, id, self.Params);
                    }
                    else
                    {
                        // Splits the lines by the type of the maintained birthday row with the
                        // same style_id. arr_dis holds fully discountable lines and arr_nodis
                        // holds lines excluded from the birthday discount. arr_dispart holds the
                        // maintained partial rows themselves, not order lines.
                        List<DbObject> arr_dis = arr_discount.Where(x => arr_number.Any(j => j.GetString("type") == "可优惠" && j.GetString("style_id") == x.GetString("style_id"))).ToList();
                        //生日优惠表中的款式 例外款式
                        List<DbObject> arr_dispart = arr_number.Where(j => j.GetString("type") == "部分可优惠").ToList();
                        List<DbObject> arr_nodis = arr_discount.Where(x => arr_number.Any(j => j.GetString("type") == "无优惠" && j.GetString("style_id") == x.GetString("style_id"))).ToList();

                        if (self.SystemParams.GetBoolean("P1009066"))
                        {
                            // Groups the temp lines by style. A style gets the first dtype value
                            // if at least one of its brands is found in the birthday-brand table,
                            // because MAX over the two labels picks that value. Otherwise it gets
                            // the second value.
                            DbArray arr_brand = db.Query(@"
SELECT a.styleid,MAX(CASE WHEN ISNULL(b.brand_id, '') = '' THEN '没权限' ELSE '有权限' END) AS dtype
FROM " + table_tmp + @" AS a 
LEFT JOIN " + ls_birthday_brand + @" AS b ON a.brand_id = b.brand_id
GROUP BY a.styleid");
                            //该款式能成功找到品牌 是可优惠款
                            string[] arr_brand_old = (from x in arr_brand where x.GetString("dtype") == "有权限" select x.GetString("styleid")).ToArray<string>();
                            //旧 该款式未找到品牌 是不可优惠
                            string[] old_arr_nobrand = (from x in arr_brand where x.GetString("dtype") == "没权限" select x.GetString("styleid")).ToArray<string>();

                            //没维护生日优惠可优惠的款式
                            if (arr_number.Count == 0)
                            {
                                //如果没有维护可优惠款  不可优惠款和部分可优惠款不进行生日折扣
                                arr_dis = arr_dis.Except(arr_dis.Where(x =>old_arr_nobrand.Contains(x.GetString("styleid"))).ToArray()).ToList();
                            }
                            //已经维护过可优惠款
                            else
                            {
                                //已经维护过与生日优惠款相同明细 即存在不同 不可优惠款和部分可优惠款不进行生日折扣
                                arr_dis = arr_dis.Except(arr_dis.Where(x => old_arr_nobrand.Contains(x.GetString("styleid"))).ToArray()).ToList();
                                // Partial rows whose style has no permitted brand are dropped, so
                                // no line of that style gets a partial discount.
                                arr_dispart = arr_dispart.Except(arr_dispart.Where(x => old_arr_nobrand.Contains(x.GetString("styleid"))).ToArray()).ToList();
                                //其余款式为不可优惠款
                                arr_nodis = arr_discount.Except(arr_discount.Where(x => arr_dis.Select(a => a.GetString("styleid")).ToArray().Contains(x.GetString("styleid"))).ToArray()).ToList();
                                // arr_nodis is rebuilt as every order line whose style is in
                                // neither arr_dis nor arr_dispart. This replaces the list built
                                // earlier from the "no discount" rows.
                                arr_nodis = arr_nodis.Except(arr_nodis.Where(x => arr_dispart.Select(a => a.GetString("styleid")).ToArray().Contains(x.GetString("styleid"))).ToArray()).ToList();
                            }
                        }

                        //可优惠款 赋值为会员生日推广折扣
                        if (arr_dis.Count > 0)
                        {
                            //折叠
                            if (obj_isfold.GetBoolean("isfold"))
                            {
                                // Same folded rule as the no-maintenance case: the birthday
                                // discount multiplies the line's current discount and price.
                                foreach (DbObject x in arr_dis)
                                {
                                    item = new DbObject();
                                    item.Add("id", x.GetString("id"));
                                    item.Add("x_price", x.GetDecimal("x_price"));
                                    item.Add("vipdiscount", x.GetDecimal("vipdiscount") * BirthdayDiscount);
                                    item.Add("vips_price", x.GetDecimal("vips_price") * BirthdayDiscount);
                                    item.Add("vip_base_discount", x.GetDecimal("vip_base_discount") * 1);//VIP基础折扣
                                    item.Add("nums", x.GetInt32("nums"));
                                    arr_data.Add(item);
                                }
                            }
                            //不折叠
                            else
                            {
                                // Same unfolded rule: the birthday discount replaces the VIP
                                // discount, and the price is x_price times that discount.
                                foreach (DbObject x in arr_dis)
                                {
                                    item = new DbObject();
                                    item.Add("id", x.GetString("id"));
                                    item.Add("x_price", x.GetDecimal("x_price"));
                                    item.Add("vipdiscount", BirthdayDiscount);
                                    item.Add("vips_price", x.GetDecimal("x_price") * BirthdayDiscount);
                                    item.Add("vip_base_discount", x.GetDecimal("vip_base_discount") * 1);//VIP基础折扣
                                    item.Add("nums", x.GetInt32("nums"));
                                    arr_data.Add(item);
                                }
                            }
                        }

                        //部分可优惠款
                        foreach (DbObject x in arr_dispart)
                        {
                            //部分款式按销售顺序前多少件进行优惠
                            DbArray arr1 = dao.GetPartRetailInfo(db, table_tmp, x.GetString("style_id"));

                            // GetPartRetailInfo numbers the style's lines in xuhao. Only lines
                            // numbered up to valid_nums get the birthday discount. With valid_nums
                            // 2 and lines numbered 1, 2 and 3, the first two are discounted and
                            // the third keeps its VIP values.
                            foreach (DbObject y in arr1)
                            {
                                // A new row is built for each line of the style, so each output
                                // row has its own id, price and discount values.
                                item = new DbObject();
                                //在优惠件数范围内 计算生日优惠
                                if (y.GetInt32("xuhao") <= x.GetInt32("valid_nums"))
                                {
                                    //折叠
                                    if (obj_isfold.GetBoolean("isfold"))
                                    {
                                        item.Add("id", y.GetString("id"));
                                        item.Add("x_price", y.GetDecimal("x_price"));
                                        item.Add("vipdiscount", y.GetDecimal("vipdiscount") * BirthdayDiscount);
                                        item.Add("vips_price", y.GetDecimal("vips_price") * BirthdayDiscount);
                                        item.Add("vip_base_discount", y.GetDecimal("vip_base_discount") * 1);//VIP基础折扣
                                        item.Add("nums", y.GetInt32("nums"));
                                    }
                                    //不折叠
                                    else
                                    {
                                        item.Add("id", y.GetString("id"));
                                        item.Add("x_price", y.GetDecimal("x_price"));
                                        item.Add("vipdiscount", BirthdayDiscount);
                                        item.Add("vips_price", y.GetDecimal("x_price") * BirthdayDiscount);
                                        item.Add("vip_base_discount", y.GetDecimal("vip_base_discount") * 1);//VIP基础折扣
                                        item.Add("nums", y.GetInt32("nums"));
                                    }
                                }
                                //不在优惠件数范围内 不计算生日优惠
                                else
                                {
                                    // Lines past the partial quota keep their VIP discount and
                                    // price unchanged.
                                    item.Add("id", y.GetString("id"));
                                    item.Add("x_price", y.GetDecimal("x_price"));
                                    item.Add("vipdiscount", y.GetDecimal("vipdiscount") * 1);
                                    item.Add("vips_price", y.GetDecimal("vips_price") * 1);
                                    item.Add("vip_base_discount", y.GetDecimal("vip_base_discount") * 1);//VIP基础折扣
                                    item.Add("nums", y.GetInt32("nums"));
                                }
                                arr_data.Add(item);
                            }
                        }

                        //不可优惠款 以会员等级折扣为准 其他折扣取复选框指定折扣
                        if (arr_nodis.Count > 0)
                        {
                            // Lines excluded from the birthday discount are passed through with
                            // their VIP values, so they are still rounded and written back.
                            foreach (DbObject x in arr_nodis)
                            {
                                item = new DbObject();
                                item.Add("id", x.GetString("id"));
                                item.Add("x_price", x.GetDecimal("x_price"));
                                item.Add("vipdiscount", x.GetDecimal("vipdiscount") * 1);
                                item.Add("vips_price", x.GetDecimal("vips_price") * 1);
                                item.Add("vip_base_discount", x.GetDecimal("vip_base_discount") * 1);//VIP基础折扣
                                item.Add("nums", x.GetInt32("nums"));
                                arr_data.Add(item);
                            }
                        }

                        //剩余款式为生日优惠表维护的所有款式
                        List<DbObject> no_arr_yes = arr_discount.Where(x => !arr_number.Any(j => j.GetString("type") == "无优惠" && j.GetString("style_id") == x.GetString("style_id"))).ToList();
                        
                        // no_arr_yes holds the lines whose style has no "no discount" birthday
                        // row. If there are none, the order is marked as having no birthday
                        // discount. Otherwise the birthday parameters are saved as applied.
                        if (no_arr_yes.Count == 0)
                        {
                            //生日优惠表中的款式都是无优惠的款式 修改主单生日优惠字段
                            dao.UpdateIsBirthDay(db, id);
                        }
                        else
                        {
                            //修改主表信息
                            dao.UpdateBirthDisParamByYes(db, id, self.Params);
                        }
                    }
                } 
                #endregion

                #region 金额综合取整
                // Rounding settings come from the logged-in depot's JSON parameters. P1102 holds
                // the rounding method and P1103 holds the number of decimal places.
                string depot_id = self.Depot_Id;
                DbObject dep_param = dao.GetDepotParamsInfo(db, depot_id);
                string _paramij = JsonHelper.ModelToJson(dep_param.GetString("paramjson"));
                string methodprecsion = JsonHelper.JsonToDbObject(dep_param.GetString("paramjson")).GetString("P1102");//金额处理方式
                int showformat = JsonHelper.JsonToDbObject(dep_param.GetString("paramjson")).GetInt32("P1103");//保留小数点位数
                // Scale factor for ceiling and floor. With 2 decimal places, _count is 100.
                int _count = Convert.ToInt32(Math.Pow(10, showformat));

                // Rounding changes only locals and the database row. The values in arr_data stay
                // unrounded, and those are the values returned to the caller.
                foreach (DbObject dbo in arr_data)
                {
                    // A line with x_price 0 is skipped entirely. It is not written back, and this
                    // also avoids dividing by zero below.
                    var x_price = dbo.GetDecimal("x_price");
                    //如果单价或原价=0.则应享受优惠=0.实付价=0.
                    if (x_price == 0)
                        continue;
                    var vipdiscount = dbo.GetDecimal("vipdiscount");
                    var vips_price = dbo.GetDecimal("vips_price");
                    var vip_cent = dbo.GetDecimal("vipdiscount");
                    var vip_base_discount = dbo.GetDecimal("vip_base_discount");
                    var vip_price_total = dbo.GetDecimal("vips_price");
                    var nums = dbo.GetInt32("nums");

                    // vipdiscount is recomputed from the rounded price so that the discount and
                    // the price stay consistent. Example: vips_price 12.345 with 2 places gives
                    // 12.35, and with x_price 20 the discount becomes 0.6175. If P1102 matches
                    // none of the three methods, the values are written unrounded.
                    if (methodprecsion == "四舍五入")
                    {
                        vipdiscount = Math.Round(vips_price, showformat, MidpointRounding.AwayFromZero) / x_price;
                        vips_price = Math.Round(vips_price, showformat, MidpointRounding.AwayFromZero);

                        vip_cent = Math.Round(vip_price_total, showformat, MidpointRounding.AwayFromZero) / x_price;
                        vip_price_total = Math.Round(vip_price_total, showformat, MidpointRounding.AwayFromZero);

                    }
                    else if (methodprecsion == "只入不舍")
                    {
                        // Round up. 12.341 times 100 is 1234.1, the ceiling is 1235, and the
                        // result is 12.35.
                        vipdiscount = (Math.Ceiling(vips_price * _count) / _count) / x_price;
                        vips_price = Math.Ceiling(vips_price * _count) / _count;

                        vip_cent = (Math.Ceiling(vip_price_total * _count) / _count) / x_price;
                        vip_price_total = Math.Ceiling(vip_price_total * _count) / _count;
                    }
                    else if (methodprecsion == "只舍不入")
                    {
                        // Round down. 12.349 times 100 is 1234.9, the floor is 1234, and the
                        // result is 12.34.
                        vipdiscount = (Math.Floor(vips_price * _count) / _count) / x_price;
                        vips_price = Math.Floor(vips_price * _count) / _count;

                        vip_cent = (Math.Floor(vip_price_total * _count) / _count) / x_price;
                        vip_price_total = Math.Floor(vip_price_total * _count) / _count;
                    }
                    // vip_cent and vip_price_total hold the same values as vipdiscount and
                    // vips_price. vip_tprice and vip_price_add both get the rounded unit price,
                    // and vips_totalprice is that price times the quantity, for example 12.35
                    // times 3 gives 37.05.
                    dao.EditOrderSubVipDiscount(db, new { vipdiscount = vipdiscount, vips_price = vips_price, vip_cent = vip_cent, vip_base_discount = vip_base_discount, vip_tprice = vip_price_total, vip_price_add = vip_price_total, vips_totalprice = vip_price_total * nums }, new { id = dbo.GetString("id") });
                }
                #endregion

                //更新主表中的数据
                var rs = new BLRefreshSummary();
                // The order summary is recomputed from the updated lines inside the same
                // transaction, before the commit.
                rs.RefreshOrderPC(db, id);

                // The order-level birthday updates, the line updates and the summary refresh are
                // committed together here.
                db.Commit();
                entity.Data = JsonHelper.ModelToJson(arr_data);
            }
            return entity;
        }
        /// <summary>
        /// Returns the member's birthday discount for birthday_date, or -99 when none applies. It
        /// tries the date-specific rule first, then the week rule, then the month rule. A later
        /// rule is tried only while no earlier one has produced a non-zero discount.
        /// </summary>
        private decimal GetBirthdayDiscount(DbFactory db, string bill_id, DbObject obj_vip, string birthday_date)
        {
            DAOrderPC dao = new DAOrderPC();

            // The starting value 1 is never returned. When no rule sets get_birth_discount, the
            // method returns -99.
            decimal BirthdayDiscount = 1;
            //是否取到有效的生日优惠折扣
            bool get_birth_discount = false;
            // An empty record (no fields) skips every check and yields -99.
            if (obj_vip.Count > 0)
            {
                //判断会员是否维护过生日优惠
                if (dao.ChkeckBirthdayByNumBer(db, obj_vip.GetString("vipuser_id"), birthday_date))
                {
                    //指定日期内维护生日优惠
                    if (dao.ChkeckBirthdayByDay(db, obj_vip.GetString("vipuser_id"), birthday_date))
                    {
                        // The discount comes from the member's date rule. A value of 0 counts as
                        // "not found" and lets the week and month rules run.
                        DbObject obj_bir_day = dao.GetBirthdayByDay(db, obj_vip.GetString("vipuser_id"));
                        BirthdayDiscount = obj_bir_day.GetDecimal("discount");
                        if (BirthdayDiscount == 0)
                        {
                            get_birth_discount = false;
                        }
                        else
                        {
                            get_birth_discount = true;
                        }
                    }
                    //周期内维护生日优惠
                    if (!get_birth_discount)
                    {
                        // Checked only when the date rule did not apply or gave 0. A 0 here again
                        // falls through to the month rule.
                        if (dao.ChkeckBirthdayByWeek(db, obj_vip.GetString("vipuser_id"), birthday_date))
                        {
                            DbObject obj_bir_week = dao.GetBirthdayByWeek(db, obj_vip.GetString("vipuser_id"));
                            BirthdayDiscount = obj_bir_week.GetDecimal("discount");
                            if (BirthdayDiscount == 0)
                            {
                                get_birth_discount = false;
                            }
                            else
                            {
                                get_birth_discount = true;
                            }
                        }
                    }
                    //月份内维护生日优惠
                    if (!get_birth_discount)
                    {
                        // Last tier. If this also gives 0 or does not apply, the method returns
                        // -99.
                        if (dao.ChkeckBirthdayByMonth(db, obj_vip.GetString("vipuser_id"), birthday_date))
                        {
                            DbObject obj_bir_month = dao.GetBirthdayByMonth(db, obj_vip.GetString("vipuser_id"));
                            BirthdayDiscount = obj_bir_month.GetDecimal("discount");
                            if (BirthdayDiscount == 0)
                            {
                                get_birth_discount = false;
                            }
                            else
                            {
                                get_birth_discount = true;
                            }
                        }
                    }
                }
            }
            // A found negative discount becomes 1, meaning the line keeps its full price. Any
            // other found value, including values above 1, is returned as it is.
            if (get_birth_discount)
            {
                //避免生日优惠出现负数
                if (BirthdayDiscount < 0)
                {
                    BirthdayDiscount = 1;
                }
                return BirthdayDiscount;
            }
            else
            {
                // Callers test for -99 exactly to mean that no birthday discount applies.
                return -99;
            }
        }
    }
}
