/*
 * Serves the lookup endpoints of a WeChat ordering front end: styles with prices, colours, sizes,
 * brands, sub-categories, customer types, attribute lists chosen by a type name, style images,
 * remittance methods and the column layout of a wholesale sales order grid. Each endpoint reads
 * request values through this.self.Get and opens a DbBase in a using block. Most then call one
 * DAOrder method, serialise the rows to JSON and store them in CloudDataEntity.Data. Several wrap
 * the rows with the caller's datetime value so the page can match a response to its refresh. The
 * style lookup is the involved one: it settles customer-range restriction, builds a limited-style
 * table, then adds prices to each row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Web;
using System.Text.RegularExpressions;
using System.Data.SqlClient;

using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.BusinessLogic.domain;

using BRARINO.WeiXin.DataAccess;

namespace BRARINO.WeiXin.BusinessLogic
{
    public partial class BLOrder : BaseBusiness
    {
        /// <summary>
        /// 获取款式（模糊）
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.style.vague.item.get", "模糊查询款式信息")]
        public CloudDataEntity GetStyleVague()
        {
            // If the DAO returns no rows, the loop below never runs, so Data and Tag keep whatever
            // values a new CloudDataEntity starts with.
            CloudDataEntity returnData = new CloudDataEntity();

            // by_exact picks the exact DAO query, which skips the zone lookup and the
            // limited-style table; check_limit only affects how that table is built; is_limit is
            // passed straight to the vague DAO query.
            bool byExact = this.self.Get("by_exact").ToBool();
            string search = this.self.Get("search").Value;
            string customerID = this.self.Get("customer_id").Value;
            bool checkLimit = this.self.Get("check_limit").ToBool();
            bool isLimit = this.self.Get("is_limit").ToBool();
            // datetime is never parsed here; it is echoed back unchanged beside Data in the
            // response.
            string datetime = this.self.Get("datetime").Value;//保存页面刷新的时间节点

            using (DbBase db = this.self.GetDbBase())
            {
                // hasAllCus stays true unless switch P1022024 is off and the current user's
                // b_employe row has byallcustomer = 1, in which case it becomes false; both DAO
                // queries receive it.
                bool hasAllCus = true;
                if (this.self.SystemParams.GetBoolean("P1022024") == false)
                {
                    //公司级开关P1022024[查询款式数据时不受客户范围限制（勾选）（不勾选）]
                    int byAllCustomer = db.QueryItem(@"SELECT ISNULL(a.byallcustomer, 0) AS byallcustomer FROM dbo.b_employe AS a WHERE a.id = @id;", new DbObject[]{
                        new DbObject("id", this.self.UserInfo.GetString("id"))}).GetInt32("byallcustomer");
                    if (byAllCustomer == 1)
                    {
                        hasAllCus = false;
                    }
                }

                // Params.UserId is overwritten with UserInfo's employeid before any DAO call,
                // because the DAO methods receive this.self.Params and read it from there.
                this.self.Params.UserId = this.self.Params.UserInfo.GetString("employeid");//避免权限为空的问题

                DAOrder dao = new DAOrder();
                DbArray result = new DbArray();

                if (byExact)
                {
                    // Exact mode passes only the search text, params and customer-range flag;
                    // customerID is not used until the price loop.
                    result = dao.GetStyleVagueByExact(db, search, this.self.Params, hasAllCus);
                }
                else
                {
                    //根据客户编号获取客户区域多条件
                    DbObject zone = db.QueryItem(@"SELECT ISNULL(a.first_area, 0) AS first_area,ISNULL(a.st_province, '') AS st_province,ISNULL(a.st_city, '') AS st_city,ISNULL(a.st_district, '') AS st_district
FROM dbo.h_customer AS a
WHERE a.id = @customer_id", new DbObject("customer_id", customerID));

                    //设置限制款式视图
                    SqlBuilderEntity builder = new SqlBuilderEntity(db);
                    // first_area is wrapped in ISNULL(..., 0) by the query, so a customer with no
                    // value counts as 0 and, when check_limit is set, gets the filled
                    // limited-style table.
                    int firstArea = zone.GetInt32("first_area");
                    //1一区经销商下不限制访问的限制款式
                    if (firstArea == 0 && checkLimit)
                    {
                        // The temp table collects style ids from confirmed (sure > 0) orders of
                        // d_type 16 placed by first_area = 1 customers in the same province, city
                        // and district as this customer. Quantities are summed per customer and
                        // style, and a style is kept when the largest limit_nums is at most the
                        // largest single customer's total. Example: limit 10, customer A ordered 6
                        // and B ordered 12, so MAX(nums) = 12 ≥ 10 and the style is kept. Had A
                        // and B ordered 6 and 5, the maximum 6 < 10 drops it; totals across
                        // customers are never added.
                        builder.AppendLine(
                            @"
IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
CREATE TABLE #temp_data(style_id BIGINT)

INSERT INTO #temp_data(style_id)
SELECT aa.style_id
FROM
(
    SELECT a.customer_id,c.style_id,MAX(d.limit_nums) AS limit_nums,SUM(b.nums) AS nums
    FROM dbo.u_order AS a
    INNER JOIN dbo.u_ordersub AS b ON a.id = b.code
    INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
    INNER JOIN dbo.b_style AS d ON c.style_id = d.id
    INNER JOIN dbo.h_customer AS e ON a.customer_id = e.id
    WHERE a.d_type = 16
    AND ISNULL(a.sure, 0) > 0
    AND ISNULL(e.first_area, 0) = 1
    AND ISNULL(e.st_province, '') = @st_province AND ISNULL(e.st_city, '') = @st_city AND ISNULL(e.st_district, '') = @st_district
    GROUP BY a.customer_id,c.style_id
) AS aa
GROUP BY aa.style_id
HAVING MAX(aa.limit_nums) <= MAX(aa.nums)

SELECT * INTO @@temptable FROM #temp_data AS a");
                    }
                    else
                    {
                        // This branch creates the same one-column table but leaves it empty, so
                        // the DAO query always receives a table with a style_id column.
                        builder.AppendLine(
                            @"
IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
CREATE TABLE #temp_data(style_id BIGINT)

SELECT * INTO @@temptable FROM #temp_data AS a");
                    }
                    // The three area parameters are bound in both branches, even though the
                    // empty-table SQL does not reference them.
                    builder.Execute(new DbObject{
                        {"st_province", zone.GetString("st_province")},
                        {"st_city", zone.GetString("st_city")},
                        {"st_district", zone.GetString("st_district")}});
                    // The @@temptable token is left for SqlBuilderEntity; the table name is read
                    // from the builder only after Execute and handed to the DAO.
                    string tableName = builder.TableName;

                    //查询销售订单款式公司级开关（可选必选款式）P1022045[加载必选款式（勾选）（不勾选）]
                    bool OnlyOptStyle = this.self.SystemParams.GetBoolean("P1022045");

                    // OnlyOptStyle comes from switch P1022045 and, with isLimit and the
                    // limited-style table name, shapes which styles the vague query returns.
                    result = dao.GetStyleVague(db, search, this.self.Params, hasAllCus, tableName, OnlyOptStyle, isLimit);
                }

                // This loop changes every row of result in place. Each branch then serialises its
                // rows again on every pass: the wholesale branch the whole result, the sell-price
                // branch the rows with a price so far. The last serialisation therefore holds all
                // the changes made so far.
                DbArray pricedRows = new DbArray();
                // depotId and systemMenuID are read again on every pass although neither changes
                // between rows.
                foreach (DbObject dataItem in result)
                {
                    string depotId = this.self.Depot_Id;//获取仓库编号
                    string styleId = dataItem.GetString("id");

                    string systemMenuID = this.self.Get("system_menuid").Value;

                    // These four menu ids take the wholesale branch, which keeps every row and
                    // never looks up a sell price or touches Tag.
                    if (systemMenuID == "9001000" || systemMenuID == "9001001"
                        || systemMenuID == "9001013" || systemMenuID == "9001014")
                    {
                        // Two extra queries run for every row here: the style's single wholesale
                        // price for this customer and the customer's style discount.
                        DbObject onePrice = dao.GetStyleOnePrice(db, styleId, customerID);//款式任意颜色尺码的批发价
                        DbObject customerStyle = dao.GetCustomerStyle(db, customerID);

                        //如果为成品批发订单查询订货价格时所用的公式成本成批发改成平台价格乘以会员折扣
                        if (this.self.SystemParams.GetBoolean("P1022056") == true)
                        {
                            // With P1022056 on, px_price becomes the platform price times the
                            // customer discount, rounded to a whole number with halves away from
                            // zero. Example: 199 × 0.85 = 169.15 gives 169; 150 × 0.85 = 127.5
                            // gives 128.
                            dataItem.Set("px_price", Math.Round(dataItem.GetDecimal("px_price") * customerStyle.GetDecimal("discount"), 0, MidpointRounding.AwayFromZero));
                        }

                        // The upload base URL comes from the UpdateUrl config value; unlike
                        // GetStyleImage there is no empty-name check, so a row without an image
                        // gets the bare folder path.
                        dataItem.Set("image_url", ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + dataItem.GetString("image_url"));
                        dataItem.Set("one_s_price", onePrice.GetDecimal("one_s_price"));
                        dataItem.Set("cus_discount", customerStyle.GetDecimal("discount"));

                        // The whole result is serialised here, so rows not yet visited appear in
                        // their unmodified form until the final pass.
                        DbObject returnObj = new DbObject
                        {
                            {"Data", JsonHelper.ModelToJson<DbArray>( result)},
                            {"datetime",datetime}
                        };
                        returnData.Data = JsonHelper.ModelToJson<DbObject>(returnObj);
                    }
                    else
                    {
                        // byPickingList is always 0 here; the sell-price domain is built per row
                        // from the session depot, the row's style id and the request params.
                        int byPickingList = 0;
                        BLStyleSellPriceDomain blSellPrice = new BLStyleSellPriceDomain(db, depotId, styleId, byPickingList, this.self.Params);
                        // The request's price_type is assigned on the domain's sellprice before
                        // GetPrice runs.
                        blSellPrice.sellprice.price_type = this.self.Get("price_type").AsInt32;
                        Cloud.Public.Domain.styleprice.DepotStyleSellPrice getPrice = blSellPrice.GetPrice();

                        // A row whose style has no price is left out of Data. Tag is 1 once any
                        // row has a price, and -1 while none has. If no row has a price, Data is
                        // never set.
                        if (getPrice.exists == true)
                        {
                            //无此价格则不显示
                            DbObject priceItem = blSellPrice.GetData();
                            // Same two per-row lookups as the wholesale branch, but they run only
                            // for rows that have a price.
                            DbObject onePrice = dao.GetStyleOnePrice(db, styleId, customerID);//款式任意颜色尺码的批发价
                            DbObject customerStyle = dao.GetCustomerStyle(db, customerID);

                            //以下修改是因为采用固定门市模式时
                            //返回前台的销售价发生了变化，经核实应该按照时X市场价乘以折扣得到所得得数据应该返回前台。
                            returnData.Tag = 1;

                            //如果为成品批发订单查询订货价格时所用的公式成本成批发改成平台价格乘以会员折扣
                            if (this.self.SystemParams.GetBoolean("P1022056") == true)
                            {
                                dataItem.Set("px_price", Math.Round(dataItem.GetDecimal("px_price") * customerStyle.GetDecimal("discount"), 0, MidpointRounding.AwayFromZero));
                            }

                            // All three values come from the sell-price domain's data; the
                            // discount read here is overwritten below.
                            decimal x_price = priceItem.GetDecimal("x_price");
                            decimal s_price = priceItem.GetDecimal("s_price");
                            decimal discount = priceItem.GetDecimal("discount");

                            //解决价格问题
                            s_price = Math.Round(s_price, 0, MidpointRounding.AwayFromZero);
                            // The discount is rebuilt from the rounded s_price, so the returned
                            // discount and s_price stay consistent. Example: x_price 299 and
                            // s_price 239.4 give s_price 239 and discount 239 / 299 ≈ 0.7993. An
                            // x_price of 0 yields discount 1 and avoids division by zero.
                            discount = x_price == 0 ? 1 : (s_price / x_price);

                            // x_price and j_price are copied as given, without the rounding
                            // applied to s_price.
                            dataItem.Set("x_price", priceItem.GetDecimal("x_price"));
                            dataItem.Set("j_price", priceItem.GetDecimal("j_price"));
                            dataItem.Set("s_price", s_price);
                            dataItem.Set("discount", discount);
                            dataItem.Set("image_url", ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + dataItem.GetString("image_url"));

                            dataItem.Set("one_s_price", onePrice.GetDecimal("one_s_price"));
                            dataItem.Set("cus_discount", customerStyle.GetDecimal("discount"));//客户折扣
                            // Only rows with a price are added, so the Data of this branch can be
                            // shorter than result.
                            pricedRows.Add(dataItem);

                            DbObject returnObj = new DbObject
                            {
                                {"Data", JsonHelper.ModelToJson<DbArray>( pricedRows)},
                                {"datetime",datetime}
                            };
                            returnData.Data = JsonHelper.ModelToJson<DbObject>(returnObj);
                        }
                        else if (pricedRows.Count == 0) { returnData.Tag = -1; }
                    }
                }
            }
            // Returned after the using block has disposed the connection; every value in it is
            // already serialised.
            return returnData;
        }

        /// <summary>
        /// 获取颜色（模糊）
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.color.vague.item.get", "模糊查询颜色信息")]
        public CloudDataEntity GetColorVague()
        {
            CloudDataEntity returnData = new CloudDataEntity();

            string search = this.self.Get("search").Value;
            string datetime = this.self.Get("datetime").Value;//保存页面刷新的时间节点

            using (DbBase db = this.self.GetDbBase())
            {
                DAOrder dao = new DAOrder();


                // The rows are serialised first and that value is stored under Data, then the
                // wrapper holding Data and datetime is serialised again into returnData.Data.
                DbObject returnObj = new DbObject
                {
                    {"Data", JsonHelper.ModelToJson<DbArray>( dao.GetColorVague(db, search))},
                    {"datetime",datetime}
                };
                // Nothing here sets Tag; a lookup with no matches still returns a wrapper whose
                // Data is the serialised empty array.
                returnData.Data = JsonHelper.ModelToJson<DbObject>(returnObj);
            }
            return returnData;
        }

        /// <summary>
        /// 获取尺码（模糊）
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.size.vague.item.get", "模糊查询尺码信息")]
        public CloudDataEntity GetSizeVague()
        {
            CloudDataEntity returnData = new CloudDataEntity();

            string search = this.self.Get("search").Value;
            string datetime = this.self.Get("datetime").Value;//保存页面刷新的时间节点


            using (DbBase db = this.self.GetDbBase())
            {
                DAOrder dao = new DAOrder();


                // Same wrapper shape as the colour lookup; only the DAO method differs.
                DbObject returnObj = new DbObject
                {
                    {"Data", JsonHelper.ModelToJson<DbArray>( dao.GetSizeVague(db, search))},
                    {"datetime",datetime}
                };

                returnData.Data = JsonHelper.ModelToJson<DbObject>(returnObj);
            }

            return returnData;
        }

        /// <summary>
        /// 查询品牌（模糊）
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.brand.vague.item.get", "模糊查询品牌信息")]
        public CloudDataEntity GetBrandVague()
        {
            CloudDataEntity returnData = new CloudDataEntity();

            string search = this.self.Get("search").Value;
            string datetime = this.self.Get("datetime").Value;//保存页面刷新的时间节点

            using (DbBase db = this.self.GetDbBase())
            {
                DAOrder dao = new DAOrder();


                // Same Data plus datetime wrapper; the search text goes to the DAO unchanged, with
                // no trimming or empty check here.
                DbObject returnObj = new DbObject
                {
                    {"Data", JsonHelper.ModelToJson<DbArray>( dao.GetBrandVague(db, search))},
                    {"datetime",datetime}
                };

                returnData.Data = JsonHelper.ModelToJson<DbObject>(returnObj);
            }

            return returnData;
        }

        /// <summary>
        /// 查询款式小类（模糊）
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.stxl.vague.item.get", "模糊查询小类信息")]
        public CloudDataEntity GetStXlVague()
        {
            CloudDataEntity returnData = new CloudDataEntity();

            string search = this.self.Get("search").Value;
            string datetime = this.self.Get("datetime").Value;//保存页面刷新的时间节点

            using (DbBase db = this.self.GetDbBase())
            {
                DAOrder dao = new DAOrder();


                // Same wrapper as the other vague lookups, backed by the sub-category DAO query.
                DbObject returnObj = new DbObject
                {
                    {"Data", JsonHelper.ModelToJson<DbArray>( dao.GetStXlVague(db, search))},
                    {"datetime",datetime}
                };

                returnData.Data = JsonHelper.ModelToJson<DbObject>(returnObj);
            }

            return returnData;
        }

        /// <summary>
        /// 查询顾客类型（模糊）
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.vip.type.vague.item.get", "模糊查询顾客类型信息")]
        public CloudDataEntity GetVipTypeVague()
        {
            CloudDataEntity returnData = new CloudDataEntity();

            string search = this.self.Get("search").Value;
            string datetime = this.self.Get("datetime").Value;//保存页面刷新的时间节点

            using (DbBase db = this.self.GetDbBase())
            {
                DAOrder dao = new DAOrder();


                // Same wrapper, backed by the customer-type DAO query.
                DbObject returnObj = new DbObject
                {
                    {"Data", JsonHelper.ModelToJson<DbArray>( dao.GetVipTypeVague(db, search))},
                    {"datetime",datetime}
                };

                returnData.Data = JsonHelper.ModelToJson<DbObject>(returnObj);
            }

            return returnData;
        }

        /// <summary>
        /// 查询通用模糊
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.be.current.vague.item.get", "模糊查询通用信息")]
        public CloudDataEntity GetBeCurrentVague()
        {
            CloudDataEntity returnData = new CloudDataEntity();

            string typeName = this.self.Get("type_name").Value;
            string search = this.self.Get("search").Value;
            string datetime = this.self.Get("datetime").Value;//保存页面刷新的时间节点

            using (DbBase db = this.self.GetDbBase())
            {
                DAOrder dao = new DAOrder();

                DbObject returnObj = new DbObject();
                // type_name must match one of these fixed labels exactly; no trimming or case
                // handling is applied. Province, platform grade, supplier and size group have
                // their own DAO methods, and every other label maps to GetStyleAttrVague with its
                // own type code string.
                if (typeName == "选择客户省份")
                {
                    returnObj.Add("Data", JsonHelper.ModelToJson<DbArray>(dao.GetCoustomProvince(db, search)));
                }
                else if (typeName == "选择客户平台等级")
                {
                    returnObj.Add("Data", JsonHelper.ModelToJson<DbArray>(dao.GetCoustomPlatformGrade(db, search)));
                }
                else if (typeName == "选择供应商")
                {
                    returnObj.Add("Data", JsonHelper.ModelToJson<DbArray>(dao.GetSupplier(db, search)));
                }
                else if (typeName == "选择款式品牌")
                {
                    // Each style attribute label passes a different code to the same DAO method;
                    // adding a label means adding a branch with its code, since no lookup table
                    // exists.
                    returnObj.Add("Data", JsonHelper.ModelToJson<DbArray>(dao.GetStyleAttrVague(db, search, "1000")));
                }
                else if (typeName == "选择款式年份")
                {
                    returnObj.Add("Data", JsonHelper.ModelToJson<DbArray>(dao.GetStyleAttrVague(db, search, "1001")));
                }
                else if (typeName == "选择款式季节")
                {
                    returnObj.Add("Data", JsonHelper.ModelToJson<DbArray>(dao.GetStyleAttrVague(db, search, "1002")));
                }
                else if (typeName == "选择款式大类")
                {
                    returnObj.Add("Data", JsonHelper.ModelToJson<DbArray>(dao.GetStyleAttrVague(db, search, "1003")));
                }
                else if (typeName == "选择款式小类")
                {
                    returnObj.Add("Data", JsonHelper.ModelToJson<DbArray>(dao.GetStyleAttrVague(db, search, "1004")));
                }
                else if (typeName == "选择款式布种")
                {
                    returnObj.Add("Data", JsonHelper.ModelToJson<DbArray>(dao.GetStyleAttrVague(db, search, "1005")));
                }
                else if (typeName == "选择款式科目")
                {
                    returnObj.Add("Data", JsonHelper.ModelToJson<DbArray>(dao.GetStyleAttrVague(db, search, "1006")));
                }
                else if (typeName == "选择款式种类")
                {
                    returnObj.Add("Data", JsonHelper.ModelToJson<DbArray>(dao.GetStyleAttrVague(db, search, "1007")));
                }
                else if (typeName == "选择款式性别")
                {
                    returnObj.Add("Data", JsonHelper.ModelToJson<DbArray>(dao.GetStyleAttrVague(db, search, "1008")));
                }
                else if (typeName == "选择款式定位")
                {
                    returnObj.Add("Data", JsonHelper.ModelToJson<DbArray>(dao.GetStyleAttrVague(db, search, "1009")));
                }
                else if (typeName == "选择款式风格")
                {
                    returnObj.Add("Data", JsonHelper.ModelToJson<DbArray>(dao.GetStyleAttrVague(db, search, "1010")));
                }
                else if (typeName == "选择款式波段")
                {
                    returnObj.Add("Data", JsonHelper.ModelToJson<DbArray>(dao.GetStyleAttrVague(db, search, "1011")));
                }
                else if (typeName == "选择销售类型")
                {
                    returnObj.Add("Data", JsonHelper.ModelToJson<DbArray>(dao.GetStyleAttrVague(db, search, "1013")));
                }
                else if (typeName == "选款式计量单位")
                {
                    returnObj.Add("Data", JsonHelper.ModelToJson<DbArray>(dao.GetStyleAttrVague(db, search, "1014")));
                }
                else if (typeName == "选择打板师傅")
                {
                    returnObj.Add("Data", JsonHelper.ModelToJson<DbArray>(dao.GetStyleAttrVague(db, search, "1015")));
                }
                else if (typeName == "选择设计师")
                {
                    returnObj.Add("Data", JsonHelper.ModelToJson<DbArray>(dao.GetStyleAttrVague(db, search, "1016")));
                }
                else if (typeName == "选择价格带")
                {
                    returnObj.Add("Data", JsonHelper.ModelToJson<DbArray>(dao.GetStyleAttrVague(db, search, "1017")));
                }
                else if (typeName == "选择面料")
                {
                    returnObj.Add("Data", JsonHelper.ModelToJson<DbArray>(dao.GetStyleAttrVague(db, search, "1018")));
                }
                else if (typeName == "选择版型")
                {
                    returnObj.Add("Data", JsonHelper.ModelToJson<DbArray>(dao.GetStyleAttrVague(db, search, "1020")));
                }
                else if (typeName == "选择领型")
                {
                    returnObj.Add("Data", JsonHelper.ModelToJson<DbArray>(dao.GetStyleAttrVague(db, search, "1021")));
                }
                else if (typeName == "选择元素")
                {
                    returnObj.Add("Data", JsonHelper.ModelToJson<DbArray>(dao.GetStyleAttrVague(db, search, "1022")));
                }
                else if (typeName == "选择衣长")
                {
                    returnObj.Add("Data", JsonHelper.ModelToJson<DbArray>(dao.GetStyleAttrVague(db, search, "1024")));
                }
                else if (typeName == "选择袖长")
                {
                    returnObj.Add("Data", JsonHelper.ModelToJson<DbArray>(dao.GetStyleAttrVague(db, search, "1025")));
                }
                else if (typeName == "选择厚度")
                {
                    returnObj.Add("Data", JsonHelper.ModelToJson<DbArray>(dao.GetStyleAttrVague(db, search, "1026")));
                }
                else if (typeName == "选择买手")
                {
                    returnObj.Add("Data", JsonHelper.ModelToJson<DbArray>(dao.GetStyleAttrVague(db, search, "1027")));
                }
                else if (typeName == "选择订货季度")
                {
                    returnObj.Add("Data", JsonHelper.ModelToJson<DbArray>(dao.GetStyleAttrVague(db, search, "1028")));
                }
                else if (typeName == "选择订货类型")
                {
                    returnObj.Add("Data", JsonHelper.ModelToJson<DbArray>(dao.GetStyleAttrVague(db, search, "1029")));
                }
                else if (typeName == "选择款式属性")
                {
                    returnObj.Add("Data", JsonHelper.ModelToJson<DbArray>(dao.GetStyleAttrVague(db, search, "1031")));
                }
                else if (typeName == "选择款式色系")
                {
                    returnObj.Add("Data", JsonHelper.ModelToJson<DbArray>(dao.GetStyleAttrVague(db, search, "1032")));
                }
                else if (typeName == "选择款式色块")
                {
                    returnObj.Add("Data", JsonHelper.ModelToJson<DbArray>(dao.GetStyleAttrVague(db, search, "1033")));
                }
                else if (typeName == "选择年龄段")
                {
                    returnObj.Add("Data", JsonHelper.ModelToJson<DbArray>(dao.GetStyleAttrVague(db, search, "1034")));
                }
                else if (typeName == "选择目标类别")
                {
                    returnObj.Add("Data", JsonHelper.ModelToJson<DbArray>(dao.GetStyleAttrVague(db, search, "1035")));
                }
                else if (typeName == "选择产地")
                {
                    returnObj.Add("Data", JsonHelper.ModelToJson<DbArray>(dao.GetStyleAttrVague(db, search, "1036")));
                }
                else if (typeName == "选择尺码组")
                {
                    // Size groups use a dedicated DAO query rather than the attribute-code query.
                    returnObj.Add("Data", JsonHelper.ModelToJson<DbArray>(dao.GetSizeGroupVague(db, search)));
                }
                else
                {
                    // No Data entry is added here; if ShowRaiseMessage returns instead of
                    // throwing, the response carries only datetime.
                    this.self.ShowRaiseMessage("类型未知！");
                }

                // datetime is added after the branch in every case, so it is always the last key
                // of the wrapper.
                returnObj.Add("datetime", datetime);
                returnData.Data = JsonHelper.ModelToJson<DbObject>(returnObj);
            }

            return returnData;
        }

        /// <summary>
        /// 获取款式图片列表
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.wholesale.image.item.get", "获取款式图片列表")]
        public CloudDataEntity GetStyleImage()
        {
            CloudDataEntity returnData = new CloudDataEntity();
            // style_id is passed to the DAO as the raw request string.
            string styleId = this.self.Get("style_id").Value;

            using (DbBase db = this.self.GetDbBase())
            {
                DAOrder dao = new DAOrder();
                DbArray item = dao.GetStyleImage(db, styleId);

                foreach (DbObject dataItem in item)
                {
                    // Only rows with a non-empty, non-null image name get the upload URL prefix;
                    // others keep their original value.
                    if (dataItem.GetString("image_url") != "" && dataItem.GetString("image_url") != null)
                    {
                        // The prefix matches the one used by the style lookup, so both endpoints
                        // return image URLs in the same form.
                        string imageUrl = ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + dataItem.GetString("image_url");
                        dataItem.Set("image_url", imageUrl);
                    }
                }

                // Unlike the vague lookups, the rows are returned as a bare array with no datetime
                // wrapper.
                returnData.Data = JsonHelper.ModelToJson<DbArray>(item);
            }

            return returnData;
        }

        /// <summary>
        /// 获取汇款方式
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.remitskfs.item.get", "获取汇款方式")]
        public CloudDataEntity GetRemitskfs()
        {
            CloudDataEntity returnData = new CloudDataEntity();

            using (DbBase db = this.self.GetDbBase())
            {
                DAOrder dao = new DAOrder();

                // Takes no request parameters; the whole remittance-method list from the DAO is
                // returned as a bare array.
                DbArray item = dao.GetRemitskfs(db);

                returnData.Data = JsonHelper.ModelToJson<DbArray>(item);
            }

            return returnData;
        }

        /// <summary>
        /// 批发销售单数据返回字段
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.wholesale.retail.fields.get", "批发销售订单字段列查询")]
        public CloudDataEntity GetWholeSaleRetailFields()
        {
            // by_indent is compared with the string "1"; any other value, including a missing one,
            // produces the non-indent layout.
            string type = this.self.Get("by_indent").Value;
            CloudDataEntity returnData = new CloudDataEntity();

            using (DbBase db = this.self.GetDbBase())
            {
                // The order of additions is the column order sent to the grid; the first seven
                // columns are always present and fixed.
                List<FieldsEntity> item = new List<FieldsEntity>();
                item.Add(new FieldsEntity { Name = "#", Width = 45, Field = "xuhao", Fixed = true, Group = "合计" });
                item.Add(new FieldsEntity { Name = "状态", Width = 60, Field = "states", Fixed = true, Group = "count" });
                item.Add(new FieldsEntity { Name = "类型", Width = 60, Field = "selltypename", Fixed = true, Group = "" });
                item.Add(new FieldsEntity { Name = "批次", Width = 70, Field = "boxid", Fixed = true, Group = "" });
                item.Add(new FieldsEntity { Name = "开单日期", Width = 65, Field = "set_date", Fixed = true, Group = "" });
                item.Add(new FieldsEntity { Name = "客户", Width = 120, Field = "customer_name", Fixed = true, Group = "" });
                item.Add(new FieldsEntity { Name = "店员", Width = 80, Field = "employe_name", Fixed = true, Group = "" });

                // With by_indent "1" an order count column precedes the demand column; otherwise
                // demand stands alone.
                if (type == "1")
                {
                    item.Add(new FieldsEntity { Name = "订单数", Width = 55, Field = "order_znums", Fixed = true, SumType = "sum", NullZero = true });
                    item.Add(new FieldsEntity { Name = "需求数", Width = 55, Field = "indent_znums", Fixed = true, Group = "sum", NullZero = true });
                }
                else
                {
                    item.Add(new FieldsEntity { Name = "需求数", Width = 55, Field = "indent_znums", Fixed = true, Group = "sum", NullZero = true });
                }

                // These four quantity columns appear only in the by_indent "1" layout and, like
                // the order count, carry SumType "sum" rather than Group "sum".
                if (type == "1")
                {
                    item.Add(new FieldsEntity { Name = "调货数", Width = 55, Field = "mh_znums", Fixed = false, SumType = "sum", NullZero = true });
                    item.Add(new FieldsEntity { Name = "配货数", Width = 55, Field = "ph_znums", Fixed = false, SumType = "sum", NullZero = true });
                    item.Add(new FieldsEntity { Name = "发货数", Width = 55, Field = "fh_znums", Fixed = false, SumType = "sum", NullZero = true });
                    item.Add(new FieldsEntity { Name = "欠货数", Width = 55, Field = "qf_znums", Fixed = false, SumType = "sum", NullZero = true });
                }
                // The amount and payment columns are common to both layouts and use Group "sum".
                item.Add(new FieldsEntity { Name = "金额", Width = 75, Field = "spsums", Fixed = false, Group = "sum" });
                item.Add(new FieldsEntity { Name = "现金", Width = 80, Field = "xj_sums", Fixed = false, Group = "sum" });
                item.Add(new FieldsEntity { Name = "微信", Width = 80, Field = "wx_sums", Fixed = false, Group = "sum" });
                item.Add(new FieldsEntity { Name = "支付宝", Width = 80, Field = "zfb_sums", Fixed = false, Group = "sum" });
                item.Add(new FieldsEntity { Name = "刷卡", Width = 80, Field = "sk_sums", Fixed = false, Group = "sum" });
                item.Add(new FieldsEntity { Name = "汇款", Width = 80, Field = "hk_sums", Fixed = false, Group = "sum" });
                item.Add(new FieldsEntity { Name = "优惠券", Width = 80, Field = "yhq_sums", Fixed = false, Group = "sum" });
                item.Add(new FieldsEntity { Name = "促销额", Width = 80, Field = "yhsums", Fixed = false, Group = "sum" });
                item.Add(new FieldsEntity { Name = "实收", Width = 80, Field = "yssums", Fixed = false, Group = "sum" });
                item.Add(new FieldsEntity { Name = "其他", Width = 80, Field = "tssums", Fixed = false, Group = "sum" });
                item.Add(new FieldsEntity { Name = "未结", Width = 80, Field = "jysums", Fixed = false, Group = "sum" });
                item.Add(new FieldsEntity { Name = "还款 / 抵扣", Width = 80, Field = "sjdk_sums", Fixed = false, Group = "sum" });

                item.Add(new FieldsEntity { Name = "备注", Width = 130, Field = "comment", Fixed = false, Group = "" });
                item.Add(new FieldsEntity { Name = "是否补货", Width = 66, Field = "chk_indentbh", Fixed = false, Group = "" });
                item.Add(new FieldsEntity { Name = "补货批次号", Width = 100, Field = "indentbh_boxid", Fixed = false, Group = "" });
                item.Add(new FieldsEntity { Name = "看图补货", Width = 100, Field = "by_look", Fixed = false, Group = "" });
                // The customer order number column appears only in the layout where by_indent is
                // not "1".
                if (type != "1")
                {
                    item.Add(new FieldsEntity { Name = "客户订单号", Width = 100, Field = "cus_order_boxid", Fixed = false, Group = "" });
                }
                item.Add(new FieldsEntity { Name = "操作日期", Width = 170, Field = "update_date", Fixed = false, Group = "" });

                // The column list is serialised directly as a bare JSON array; no datetime wrapper
                // is added.
                returnData.Data = JsonHelper.ModelToJson<List<FieldsEntity>>(item);
            }

            return returnData;
        }
    }
}
