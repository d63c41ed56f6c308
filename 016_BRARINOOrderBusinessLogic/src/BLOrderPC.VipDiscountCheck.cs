/*
 * Decides whether a member's birthday discount applies to an order and builds the prompt the
 * cashier sees. The API entry reads the member id and the order id from the request object and
 * loads the member's birthday. It moves the birthday into the current year, and from lunar to
 * solar when the system setting allows, then asks DAOrderPC which birthday rules match. Order
 * lines are copied into a temporary table that the later style and brand checks query, so that
 * copy must come first. A day rule outranks a week rule, which outranks a month rule, and Tag 1
 * marks that a positive discount was found.
 */
using System;
using System.Linq;
using System.Text;

using BRARINO.Order.DataAccess;
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.Entity;
using Cloud.NetPay.Entity;

namespace BRARINO.Order.BusinessLogic
{
    /// <summary>
    /// 销售订单
    /// </summary>
    public partial class BLOrderPC : BaseBusiness
    {
        #region 新收银
        #region 校验会员折扣
        /// <summary>
        /// 校验会员折扣
        /// </summary>
        [ApiAttr("business.system.order.vipdiscount.check.pc", "检查会员折扣")]
        public CloudDataEntity ChkeckOrderVipDiscount()
        {
            // Request fields come from self.GetDbObject: vipuser_id selects the member and id
            // selects the order whose lines are checked. MessageInfo carries the question, plus
            // per-style lists when some lines are limited. When the birthday-count check fails,
            // the method returns without setting Tag here.
            DbObject dbObj = self.GetDbObject;
            // Holds the last looked-up rule discount; it only appears inside message text and is
            // never returned as a number.
            decimal discount = 0.0M;
            CloudDataEntity cloudData = new CloudDataEntity();
            // All queries share this one DbBase, including those on the temp tables named by
            // GetTempTable and InsertBirthdayBrand.
            using (DbBase dbBase = self.GetDbBase())
            {
                var daOrderPC = new DAOrderPC();
                // Read before the Count check; an empty request falls to the else branch that sets
                // Tag 0.
                string vipuser_id = dbObj.GetString("vipuser_id");
                if (dbObj.Count > 0)
                {
                    // ISNULL turns a missing birthday into an empty string and a missing lunar
                    // flag into 0, so GetBoolean and the blank check below always get a value.
                    DbObject dbObjVip = dbBase.QueryItem(@"
SELECT a.id AS vipuser_id,a.vipcode,ISNULL(a.by_birth_lunar, 0) AS by_birth_lunar,ISNULL(a.st_birthday, '') AS st_birthday
FROM dbo.vip_user AS a 
WHERE a.id = @vipuser_id", new DbParam("vipuser_id", vipuser_id));
                    bool by_birth_lunar = dbObjVip.GetBoolean("by_birth_lunar");
                    string st_birthday = dbObjVip.GetString("st_birthday");
                    // Without a birthday no birthday rule can match, so Tag 0 ends the check
                    // early.
                    if (string.IsNullOrWhiteSpace(st_birthday))
                    {
                        cloudData.Tag = 0;
                        return cloudData;
                    }
                    // Builds a date string from the current year and the month and day parts of
                    // the stored birthday, passes it through dbo.func_IsLeapYear, and takes that
                    // function's output as the birthday to compare with this year's rules.
                    st_birthday = (dbBase.QueryItem(@"SELECT dbo.func_IsLeapYear(CONVERT(VARCHAR(4), DATENAME(YEAR, GETDATE())) + '-' + CONVERT(VARCHAR(2), DATENAME(MONTH, @st_birthday)) + '-' + CONVERT(VARCHAR(2), DATENAME(DAY, @st_birthday))) AS st_birthday", new DbParam("st_birthday", st_birthday))).GetString("st_birthday");
                    // Normalises to yyyy-MM-dd, the form passed to every DAOrderPC birthday call;
                    // Convert.ToDateTime throws FormatException if the function returns text it
                    // cannot parse.
                    string st_birthday2 = Convert.ToDateTime(st_birthday).ToString("yyyy-MM-dd");
                    //农历转公历
                    if (by_birth_lunar && self.SystemParams.GetBoolean("P1009074"))
                    {
                        // Runs only when the member is flagged lunar and system parameter P1009074
                        // is on; otherwise the date is used as computed above.
                        st_birthday2 = LunarToSolar(st_birthday2);
                    }
                    //判断是否为生日月
                    if (daOrderPC.CheckBirthdayByNumBer2(dbBase, vipuser_id, st_birthday2))
                    {
                        // The same temp table name is used by TempOrderSub, the existence check,
                        // GetBirthdayByNumBer and both brand queries, so it must be filled first.
                        string tempName = self.GetTempTable;
                        daOrderPC.TempOrderSub(dbBase, dbObj.GetString("id"), tempName);
                        // An order with no lines copied into the temp table gets Tag 0.
                        if (!dbBase.ExistsSql("SELECT TOP 1 1 FROM " + tempName))
                        {
                            cloudData.Tag = 0;
                            return cloudData;
                        }
                        //根据单据的类目件数，校验符合的活动
                        DbArray lstDbArray = daOrderPC.GetBirthdayByNumBer(dbBase, tempName, vipuser_id, st_birthday2);
                        // Returns the name of a table with a brand_id column that both brand
                        // checks compare the order lines against.
                        string tempBrand = daOrderPC.InsertBirthdayBrand(dbBase, vipuser_id);
                        bool isBrandNo = false;
                        //启用品牌权限时，判断是否有做品牌优惠权限
                        if (self.SystemParams.GetBoolean("P1009066"))
                        {
                            // True when any order line's brand_id has no match in the brand table;
                            // under SQL comparison a NULL brand_id never matches, so it also
                            // counts as missing.
                            isBrandNo = dbBase.ExistsSql("SELECT TOP 1 1 FROM " + tempName + " AS a WHERE NOT EXISTS (SELECT TOP 1 1 FROM " + tempBrand + " AS k1 WHERE k1.brand_id = a.brand_id)");
                        }
                        // Plain path: no per-style limits and no missing brand (or brand checks
                        // off), so a single question is written straight to MessageInfo.
                        if (lstDbArray.Count == 0 && !isBrandNo)
                        {
                            //第一优先：生日日
                            if (daOrderPC.ChkeckBirthdayByDay(dbBase, vipuser_id, st_birthday2))
                            {
                                DbObject dbObj2 = daOrderPC.GetBirthdayByDay(dbBase, vipuser_id);
                                discount = dbObj2.GetDecimal("discount");
                                // A matching rule whose discount is 0 or less does not count, and
                                // Tag 0 lets the week rule be tried.
                                if (discount > 0)
                                {
                                    cloudData.MessageInfo = "满足会员生日日优惠折扣【" + discount.ToString() + "】，是否执行？";
                                    cloudData.Tag = 1;
                                }
                                else
                                {
                                    cloudData.Tag = 0;
                                }
                            }
                            //第二优先：生日周
                            if (cloudData.Tag == 0)
                            {
                                // The week rule is tried only when Tag is 0 after the day step, so
                                // a positive day discount wins and its message is not overwritten.
                                if (daOrderPC.ChkeckBirthdayByWeek(dbBase, vipuser_id, st_birthday2))
                                {
                                    DbObject dbObj2 = daOrderPC.GetBirthdayByWeek(dbBase, vipuser_id);
                                    discount = dbObj2.GetDecimal("discount");
                                    if (discount > 0)
                                    {
                                        cloudData.MessageInfo = "满足会员生日周优惠折扣【" + discount.ToString() + "】，是否执行？";
                                        cloudData.Tag = 1;
                                    }
                                    else
                                    {
                                        cloudData.Tag = 0;
                                    }
                                }
                            }
                            //第三优先：生日月
                            if (cloudData.Tag == 0)
                            {
                                // Same guard for the month rule, the lowest priority.
                                if (daOrderPC.ChkeckBirthdayByMonth(dbBase, vipuser_id, st_birthday2))
                                {
                                    DbObject dbObj2 = daOrderPC.GetBirthdayByMonth(dbBase, vipuser_id);
                                    discount = dbObj2.GetDecimal("discount");
                                    if (discount > 0)
                                    {
                                        cloudData.MessageInfo = "满足会员生日月优惠折扣【" + discount.ToString() + "】，是否执行？";
                                        cloudData.Tag = 1;
                                    }
                                    else
                                    {
                                        cloudData.Tag = 0;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Splits rows by type: fully eligible styles, tips text for partially
                            // eligible styles, and styles over the eligible piece count.
                            var strArray1 = lstDbArray.Where(x => x.GetString("type") == "可优惠").Select(a => a.GetString("styleid")).ToArray();
                            var strArray2 = lstDbArray.Where(x => x.GetString("type") == "部分可优惠").Select(a => a.GetString("tips")).ToArray();
                            var strArray3 = lstDbArray.Where(x => x.GetString("type") == "无优惠").Select(a => a.GetString("styleid")).ToArray();
                            // Styles without brand permission; stays empty when P1009066 is off.
                            var strArray6 = new string[] { };

                            //启用品牌权限时，判断是否有做品牌优惠权限
                            if (self.SystemParams.GetBoolean("P1009066"))
                            {
                                //判读是否有品牌权限
                                var lstArray = dbBase.Query(@"
SELECT a.styleid,MAX(CASE WHEN ISNULL(b.brand_id, '') = '' THEN '没权限' ELSE '有权限' END) AS dtype
FROM " + tempName + " AS a " +
@"LEFT JOIN " + tempBrand + " AS b ON a.brand_id = b.brand_id " +
@"GROUP BY a.styleid");
                                //有权限
                                var strArray4 = lstArray.Where(x => x.GetString("dtype") == "有权限").Select(a => a.GetString("styleid")).ToArray();
                                //无权限
                                var strArray5 = lstArray.Where(x => x.GetString("dtype") == "没权限").Select(a => a.GetString("styleid")).ToArray();
                                // Reached only through isBrandNo, so eligibility comes from brand
                                // permission alone and permitted styles become the eligible list.
                                if (lstDbArray.Count == 0)
                                {
                                    strArray1 = strArray4;
                                    strArray6 = strArray5;
                                }
                                else
                                {
                                    // Styles without permission are removed from the eligible and
                                    // partial lists; their over-limit rows in strArray3 are left
                                    // unchanged.
                                    strArray1 = strArray1.Except(strArray5).ToArray();
                                    strArray2 = lstDbArray.Where(x => x.GetString("type") == "部分可优惠" && !strArray5.Contains(x.GetString("styleid"))).Select(a => a.GetString("tips")).ToArray();
                                    strArray6 = strArray5;
                                }
                            }

                            // The discount ladder runs only when at least one style or partial tip
                            // remains eligible; otherwise Tag 0.
                            if (strArray2.Count() > 0 || strArray1.Count() > 0)
                            {
                                // Unlike the plain path, lines are appended, so the question and
                                // the style lists form one multi-line prompt.
                                StringBuilder sb = new StringBuilder();
                                //第一优先：生日日
                                if (daOrderPC.ChkeckBirthdayByDay(dbBase, vipuser_id, st_birthday2))
                                {
                                    DbObject dbObj2 = daOrderPC.GetBirthdayByDay(dbBase, vipuser_id);
                                    discount = dbObj2.GetDecimal("discount");
                                    if (discount > 0)
                                    {
                                        sb.AppendLine("满足会员生日日优惠折扣【" + discount.ToString() + "】，是否执行？");
                                        cloudData.Tag = 1;
                                    }
                                    else
                                    {
                                        cloudData.Tag = 0;
                                    }
                                }
                                //第二优先：生日周
                                if (cloudData.Tag == 0)
                                {
                                    if (daOrderPC.ChkeckBirthdayByWeek(dbBase, vipuser_id, st_birthday2))
                                    {
                                        DbObject dbObj2 = daOrderPC.GetBirthdayByWeek(dbBase, vipuser_id);
                                        discount = dbObj2.GetDecimal("discount");
                                        if (discount > 0)
                                        {
                                            sb.AppendLine("满足会员生日周优惠折扣【" + discount.ToString() + "】，是否执行？");
                                            cloudData.Tag = 1;
                                        }
                                        else
                                        {
                                            cloudData.Tag = 0;
                                        }
                                    }
                                }
                                //第三优先：生日月
                                if (cloudData.Tag == 0)
                                {
                                    if (daOrderPC.ChkeckBirthdayByMonth(dbBase, vipuser_id, st_birthday2))
                                    {
                                        DbObject dbObj2 = daOrderPC.GetBirthdayByMonth(dbBase, vipuser_id);
                                        discount = dbObj2.GetDecimal("discount");
                                        if (discount > 0)
                                        {
                                            sb.AppendLine("满足会员生日月优惠折扣【" + discount.ToString() + "】，是否执行？");
                                            cloudData.Tag = 1;
                                        }
                                        else
                                        {
                                            cloudData.Tag = 0;
                                        }
                                    }
                                }
                                // Lists follow the question in a fixed order: eligible, partial,
                                // then a separator and the excluded groups.
                                if (strArray1.Count() > 0)
                                {
                                    sb.AppendLine("可优惠：【" + string.Join("】【", strArray1) + "】");
                                }
                                if (strArray2.Count() > 0)
                                {
                                    sb.AppendLine("部分优惠：【" + string.Join("】【", strArray2) + "】");
                                }
                                // The separator is written only when at least one excluded group
                                // follows it.
                                if (strArray3.Count() > 0 || strArray6.Count() > 0)
                                {
                                    sb.AppendLine("-------------------------------------------");
                                }
                                if (strArray3.Count() > 0)
                                {
                                    sb.AppendLine("超出优惠件数：【" + string.Join("】【", strArray3) + "】，不可执行优惠！");
                                }
                                if (strArray6.Count() > 0)
                                {
                                    sb.AppendLine("无品牌权限：【" + string.Join("】【", strArray6) + "】，不可执行优惠！");
                                }
                                // MessageInfo is set even when no rule gave a positive discount;
                                // then it holds only the style lists and Tag keeps the value the
                                // ladder left.
                                cloudData.MessageInfo = sb.ToString();
                            }
                            else
                            {
                                cloudData.Tag = 0;
                            }
                        }
                    }
                }
                else
                {
                    // Empty request object: nothing to check.
                    cloudData.Tag = 0;
                }
            }
            return cloudData;
        }
        #endregion
        #endregion
    }
}
