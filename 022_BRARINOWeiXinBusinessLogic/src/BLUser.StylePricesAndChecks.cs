/*
 * Implements cashier and document API endpoints on the partial BLUser class. Each endpoint reads
 * request values through self, opens a DbBase in a using block, and hands queries and writes to
 * DAUser, DASell, DASystemStyleInput and domain helpers. Scan-code rules enter through the public
 * AddTmRule, which validates the scan settings and copies them into the request DbObject; the
 * private overload then decides whether to add or delete a scanned row. The style lookup returns
 * style, colour and size JSON. The shipping-price endpoint starts from the domain price data,
 * overrides discount and s_price per menu and system parameters, and then applies a configurable
 * rounding rule. Check validates documents by type and status, and AddFormAddStyleSub routes
 * selected styles into the detail table that matches the document type.
 */
using System;
using System.Text;
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.DataAccess.system;
using Cloud.Public.BusinessLogic;
using Cloud.Public.BusinessLogic.domain;
using System.Data;
using Cloud.Public.Domain;
using Cloud.Public.Domain.business;
using Cloud.DataService.BusinessLogic;
using Cloud.Public.Entity;
using Cloud.ALiYun.Entity;
using Cloud.Domain.BusinessLogic.business;
using Cloud.Public.Domain.styleprice;
using Cloud.Public.Domain.look;
using BRARINO.WeiXin.DataAccess;
using Cloud.NetPay.Entity;

namespace BRARINO.WeiXin.BusinessLogic
{
    public partial class BLUser : BaseBusiness
    {
        /// <summary>
        /// Validates the two scan-setting inputs and the document code, then stores the quantity as
        /// an Int32 and the overflow flag as a bool on the request DbObject before handing that
        /// object to the private overload.
        /// </summary>
        [ApiAttr("business.weixin.cashier.tmrule.item.add", "添加唯一码")]
        public void AddTmRule()
        {
            using (DbBase db = self.GetDbBase())
            {
                DbObject obj_data = self.GetDbObject;

                // Each setting is checked for an empty string before the conversions below read
                // its value.
                if (string.IsNullOrEmpty(self.Get("input_nums").Value))
                {
                    self.ShowRaiseMessage("系统未检测到界面参数【每次扫描数量】，操作失败！");
                }

                if (string.IsNullOrEmpty(self.Get("input_nums_out_args").Value))
                {
                    self.ShowRaiseMessage("系统未检测到界面参数【是否允许超出】，操作失败！");
                }

                // The private AddTmRule reads nums from obj_data's input_nums entry, so this Set
                // must run before that call.
                obj_data.Set("input_nums", self.Get("input_nums").ToInt32());
                obj_data.Set("input_nums_out_args", self.Get("input_nums_out_args").ToBool());

                string code = self.Get("code").Value;
                self.CheckStringParams("单据编号", code, true, 301);

                DAUser B = new DAUser();
                // The same connection is passed down, so the lookup and the write in the overload
                // run against one DbBase.
                AddTmRule(db, obj_data);
            }
        }

        /// <summary>
        /// Removes a document's received detail rows and passes 2001010 to Deleteform for the same
        /// id, both between BeginTransaction and Commit, so the two deletions are committed
        /// together and an exception in either call leaves Commit unreached.
        /// </summary>
        [ApiAttr("business.weixin.cashier.tatake.list.clear", "清空收货明细")]
        public void ClearSub()
        {
            string id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id, true, 301);

            using (DbBase db = self.GetDbBase())
            {
                DASell B = new DASell();
                DSTmFormList BLTM = new DSTmFormList(self.Params);

                db.BeginTransaction();
                B.clearSub(db, id);
                BLTM.Deleteform(db, id, 2001010);
                db.Commit();
            }
        }

        /// <summary>
        /// Adds or removes one scanned code row for a document: a positive nums means a scan in,
        /// and zero or negative means a scan out. The anonymous model gathers menu, document code,
        /// tmid, both clothing keys, quantity, creator, date, box and dtype, and the same object
        /// serves as the lookup key for getValues and as the row for add or del.
        /// </summary>
        private void AddTmRule(DbBase db, DbObject obj_data)
        {
            DAUser B = new DAUser();

            string menuid = self.Get("menuid").Value;
            self.CheckStringParams("菜单编号", menuid, true, 301);

            // dtype is 1 when menuid equals any of the fifteen listed values and 0 otherwise; for
            // example menuid 2001010 gives 1 and 9999999 gives 0.
            int m_type = 0;
            if (menuid == "1021010") { m_type = 1; }
            if (menuid == "1021028") { m_type = 1; }
            if (menuid == "1022004") { m_type = 1; }
            if (menuid == "1022006") { m_type = 1; }
            if (menuid == "1023005") { m_type = 1; }
            if (menuid == "2001007") { m_type = 1; }
            if (menuid == "2001009") { m_type = 1; }
            if (menuid == "2001010") { m_type = 1; }
            if (menuid == "2001023") { m_type = 1; }
            if (menuid == "3001011") { m_type = 1; }
            if (menuid == "3001016") { m_type = 1; }
            if (menuid == "3001019") { m_type = 1; }
            if (menuid == "3001031") { m_type = 1; }
            if (menuid == "3001037") { m_type = 1; }
            if (menuid == "3001040") { m_type = 1; }

            var model = new
            {
                id = self.NewId,
                menuid = menuid,
                code = self.Get("code").Value,
                tmid = obj_data.GetString("tmid"),
                clothingid = obj_data.GetString("clothingid"),
                clothing_id = obj_data.GetString("clothing_id"),
                nums = obj_data.GetInt32("input_nums"),
                cr_name = self.UserName,
                cr_date = self.GetDate,
                box_id = self.Get("box_id").Value,
                dtype = m_type
            };

            // When the request carries the filter_getnums_cycc parameter, getout becomes 1. The
            // duplicate and existence checks still run and can throw, but add and del are skipped,
            // so the call validates without writing.
            int getout = 0;
            if (self.Params.CheckParameter("filter_getnums_cycc"))
            {
                getout = 1;
            }

            // With nums above zero, the row is considered only while system parameter P1002050 is
            // false; when it is true, this branch performs no lookup and no insert.
            if (model.nums > 0)
            {
                if (self.SystemParams.GetBoolean("P1002050") == false)
                {
                    DbArray dba = B.getValues(db, model);
                    // Any row returned by getValues for this model aborts with a duplicate
                    // serial-code error before add can run.
                    if (dba.Count > 0)
                    {
                        throw new ResultException("【系统】单据款式流水码重复！");
                    }
                    else
                    {
                        if (getout == 0)
                        {
                            B.add(db, model);
                        }
                    }
                }
            }
            else
            {
                // On the scan-out path a matching row is required. With none, the request fails
                // with a not-scanned-or-already-scanned-out error; otherwise del removes it unless
                // getout is set.
                DbArray dba = B.getValues(db, model);
                if (dba.Count == 0)
                {
                    throw new ResultException("【系统】单据没有扫描过此流水码或已扫出！");
                }
                else
                {
                    if (getout == 0)
                    {
                        B.del(db, model);
                    }
                }
            }
        }

        /// <summary>
        /// Returns JSON holding styleid, the style row, and the style's colour and size tables for
        /// the entered code. GetColor and GetSize query by style_id directly, while the style row
        /// comes from a temporary table. A missing style, no colours or no sizes each end the call
        /// with a ResultException.
        /// </summary>
        [ApiAttr("business.weixin.cashier.styleinput.get", "获取款式信息")]
        public CloudDataEntity GetStyle()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                int menu_id = self.Get("system_menu_id").ToInt32();
                DbObject return_model = new DbObject();
                string style_id = self.Params.Get("style_id").Value;
                // The parameter must be both present and non-blank; either failure throws the same
                // entry prompt.
                if(self.Params.CheckParameter("style_id") == false)
                {
                    throw new ResultException("请录入款式编码/助记码/条码！");
                }
                if (string.IsNullOrWhiteSpace(self.Params.Get("style_id").Value))
                {
                    throw new ResultException("请录入款式编码/助记码/条码！");
                }

                DAUser dal = new DAUser();

                // Colour and size data for the entered code are checked before CreateTempTable.
                // That method builds a table from the request parameters and returns its name,
                // which GetStyle2 then reads.
                if (dal.existsStyleColorAndSize(db, style_id) == false)
                {
                    self.ShowRaiseMessage("没有生成款式颜色与尺码资料！");
                }
                string tableName = dal.CreateTempTable(db, self.Params, style_id);

                string sell_price_radio = self.SystemParams.GetString("P1002115");//价格取值规则
                int sell_price_decimal_places = self.SystemParams.GetInt32("P1002116");//价格小数点位数

                DbObject style = dal.GetStyle2(db, tableName);
                if (style.Count == 0)
                {
                    throw new ResultException("款式编号不存在！");
                }
                if (menu_id == 1020106)//销售退货申请单 设置备注为空，其他都显示
                {
                    style.Set("comment", "");
                }

                return_model.Add("styleid", style.GetString("styleid"));
                // The style row is added through JsonHelper.AsJson, while color and size are added
                // from their DataTables through ModelToJson before the whole model is serialised.
                return_model.Add("style", JsonHelper.AsJson(style));

                DataTable dtcolor = dal.GetColor(db, style_id);
                if (dtcolor.Rows.Count == 0)
                {
                    throw new ResultException("款式没有设置颜色！");
                }

                DataTable dtsize = dal.GetSize(db, style_id);
                if (dtsize.Rows.Count == 0)
                {
                    throw new ResultException("款式没有设置尺码！");
                }

                return_model.Add("color", JsonHelper.ModelToJson(dtcolor));
                return_model.Add("size", JsonHelper.ModelToJson(dtsize));


                result.Data = JsonHelper.ModelToJson(return_model);
            }
            return result;
        }

        /// <summary>
        /// Computes the shipping price of a style for the caller's depot. The price domain object
        /// supplies the base fields and x_price, menu-specific rules may replace discount and
        /// s_price, and a rounding rule is applied last. Tag is 1 with Data set when a price entry
        /// exists, otherwise -1 with no Data.
        /// </summary>
        [ApiAttr("business.weixin.cashier.stylesell.price.get", "按店铺获取款式发货价格")]
        public CloudDataEntity GetStyleSellPrice()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                string menuid = self.Get("menuid").Value;
                self.CheckStringParams("菜单", menuid, true, 301);

                string depot_id = self.Depot_Id;
                self.CheckStringParams("店铺编号", depot_id, true, 301);

                string style_id = self.Get("style_id").Value;
                self.CheckStringParams("款式编号", style_id, true, 301);

                int d_type = self.Get("d_type").ToInt32();

                // d_type and the depot and style ids configure the domain object, and price_type
                // is assigned on its sellprice member before GetPrice is called.
                BLStyleSellPriceDomain BLSP = new BLStyleSellPriceDomain(db, depot_id, style_id, d_type, self.Params);
                BLSP.sellprice.price_type = self.Get("price_type").AsInt32;
                DepotStyleSellPrice dsp = BLSP.GetPrice();

                if (dsp.exists)//判断款式的信息，此款式是否存在于【仓店款式盘点价格设置】里，dsp.exists == false 时不执行任何查询
                {
                    // GetData supplies the starting discount, s_price and x_price. The branches
                    // below overwrite discount and s_price only for a matching menu and rule, and
                    // the rounding step reads whatever values remain.
                    DbObject return_model = BLSP.GetData();

                    // For the return-shipment menu, P1006005 picks the price rule. P1006008 picks
                    // whether the value is looked up by settlement party only, or by depot first
                    // with settlement party as the fallback. An unmatched combination leaves the
                    // GetData values in place.
                    if (menuid == "退货发货")
                    {
                        DASystemStyleInput D_ST = new DASystemStyleInput();
                        string P1006005 = this.self.SystemParams.GetString("P1006005");//取价格规则
                        string P1006008 = this.self.SystemParams.GetString("P1006008");//取款式规则

                        #region //按店铺+结算方取值（按结算方取值）

                        // Discount rules take a discount from shipping history and derive s_price
                        // as dsp.x_price times that discount; for example x_price 200 with a
                        // lowest discount of 0.45 gives s_price 90.
                        if (P1006005 == "取最低发货折扣")
                        {
                            if (P1006008 == "按结算方取值")
                            {
                                DbObject dbo = D_ST.GetStyleMinDiscountByMerchant(db, depot_id, style_id);
                                return_model.Set("discount", dbo.GetDecimal("discount"));
                                return_model.Set("s_price", dsp.x_price * dbo.GetDecimal("discount"));
                            }
                            if (P1006008 == "按店铺+结算方取值")
                            {
                                DbObject dbo = D_ST.GetStyleMinDiscountByDepot(db, depot_id, style_id);
                                // A depot-level lookup that returns no rows falls back to the
                                // settlement-party query; every depot-plus-party branch below
                                // follows this same pattern.
                                if (dbo.Count == 0)
                                {
                                    dbo = D_ST.GetStyleMinDiscountByMerchant(db, depot_id, style_id);
                                }
                                return_model.Set("discount", dbo.GetDecimal("discount"));
                                return_model.Set("s_price", dsp.x_price * dbo.GetDecimal("discount"));
                            }
                        }

                        #endregion

                        #region //取最后发货折扣（按结算方与否值）

                        if (P1006005 == "取最后发货折扣")
                        {
                            if (P1006008 == "按结算方取值")
                            {
                                DbObject dbo = D_ST.GetStyleLastDiscountByMerchant(db, depot_id, style_id);
                                return_model.Set("discount", dbo.GetDecimal("discount"));
                                return_model.Set("s_price", dsp.x_price * dbo.GetDecimal("discount"));
                            }
                            if (P1006008 == "按店铺+结算方取值")
                            {
                                DbObject dbo = D_ST.GetStyleLastDiscountByDepot(db, depot_id, style_id);
                                if (dbo.Count == 0)
                                {
                                    dbo = D_ST.GetStyleLastDiscountByMerchant(db, depot_id, style_id);
                                }
                                return_model.Set("discount", dbo.GetDecimal("discount"));
                                return_model.Set("s_price", dsp.x_price * dbo.GetDecimal("discount"));
                            }
                        }

                        #endregion

                        #region //取款式最小发货价（按结算方或否）

                        // Price rules work the other way round: s_price comes from history, and
                        // discount is s_price divided by dsp.x_price rounded to 6 places, or 1
                        // when x_price is zero. For example s_price 88.5 over x_price 200 gives
                        // 0.4425.
                        if (P1006005 == "取最小发货价")
                        {
                            if (P1006008 == "按结算方取值")
                            {
                                DbObject dbo = D_ST.GetStyleMinPriceByMerchant(db, depot_id, style_id);
                                return_model.Set("s_price", dbo.GetDecimal("s_price"));
                                return_model.Set("discount", Math.Round(dsp.x_price == 0 ? 1 : (dbo.GetDecimal("s_price") / dsp.x_price), 6));
                            }
                            if (P1006008 == "按店铺+结算方取值")
                            {
                                DbObject dbo = D_ST.GetStyleMinPriceByDepot(db, depot_id, style_id);
                                if (dbo.Count == 0)
                                {
                                    dbo = D_ST.GetStyleMinPriceByMerchant(db, depot_id, style_id);
                                }
                                return_model.Set("s_price", dbo.GetDecimal("s_price"));
                                return_model.Set("discount", Math.Round(dsp.x_price == 0 ? 1 : (dbo.GetDecimal("s_price") / dsp.x_price), 6));
                            }
                        }

                        #endregion

                        #region //取款式最小发货(含跨区)价格（按结算方或否）

                        // Same calculation as the minimum-price rule, but using the queries whose
                        // rule name includes cross-region shipments.
                        if (P1006005 == "取最小发货价(含跨区)")
                        {
                            if (P1006008 == "按结算方取值")
                            {
                                DbObject dbo = D_ST.GetStyleMinAllPriceByMerchant(db, depot_id, style_id);
                                return_model.Set("s_price", dbo.GetDecimal("s_price"));
                                return_model.Set("discount", Math.Round(dsp.x_price == 0 ? 1 : (dbo.GetDecimal("s_price") / dsp.x_price), 6));
                            }
                            if (P1006008 == "按店铺+结算方取值")
                            {
                                DbObject dbo = D_ST.GetStyleMinAllPriceByDepot(db, depot_id, style_id);
                                if (dbo.Count == 0)
                                {
                                    dbo = D_ST.GetStyleMinAllPriceByMerchant(db, depot_id, style_id);
                                }
                                return_model.Set("s_price", dbo.GetDecimal("s_price"));
                                return_model.Set("discount", Math.Round(dsp.x_price == 0 ? 1 : (dbo.GetDecimal("s_price") / dsp.x_price), 6));
                            }
                        }

                        #endregion

                        #region //取最后发货价（按结算方或否）

                        // Same price-to-discount calculation, taking the last shipping price
                        // instead of the minimum.
                        if (P1006005 == "取最后发货价")
                        {
                            if (P1006008 == "按结算方取值")
                            {
                                DbObject dbo = D_ST.GetStyleLastPriceByMerchant(db, depot_id, style_id);
                                return_model.Set("s_price", dbo.GetDecimal("s_price"));
                                return_model.Set("discount", Math.Round(dsp.x_price == 0 ? 1 : (dbo.GetDecimal("s_price") / dsp.x_price), 6));
                            }
                            if (P1006008 == "按店铺+结算方取值")
                            {
                                DbObject dbo = D_ST.GetStyleLastPriceByDepot(db, depot_id, style_id);
                                if (dbo.Count == 0)
                                {
                                    dbo = D_ST.GetStyleLastPriceByMerchant(db, depot_id, style_id);
                                }
                                return_model.Set("s_price", dbo.GetDecimal("s_price"));
                                return_model.Set("discount", Math.Round(dsp.x_price == 0 ? 1 : (dbo.GetDecimal("s_price") / dsp.x_price), 6));
                            }
                        }

                        #endregion

                        #region //取款式最后发货(含跨区)价格（按结算方或否）

                        if (P1006005 == "取最后发货价(含跨区)")
                        {
                            if (P1006008 == "按结算方取值")
                            {
                                DbObject dbo = D_ST.GetStyleLastAllPriceByMerchant(db, depot_id, style_id);
                                return_model.Set("s_price", dbo.GetDecimal("s_price"));
                                return_model.Set("discount", Math.Round(dsp.x_price == 0 ? 1 : (dbo.GetDecimal("s_price") / dsp.x_price), 6));
                            }
                            if (P1006008 == "按店铺+结算方取值")
                            {
                                DbObject dbo = D_ST.GetStyleLastAllPriceByDepot(db, depot_id, style_id);
                                if (dbo.Count == 0)
                                {
                                    dbo = D_ST.GetStyleLastAllPriceByMerchant(db, depot_id, style_id);
                                }
                                return_model.Set("s_price", dbo.GetDecimal("s_price"));
                                return_model.Set("discount", Math.Round(dsp.x_price == 0 ? 1 : (dbo.GetDecimal("s_price") / dsp.x_price), 6));
                            }
                        }

                        #endregion

                        #region // 取款式折扣,取系统折扣(不作处理)

                        // The style-discount rule resets to list price (discount 1, s_price equal
                        // to dsp.x_price), while the system-discount rule keeps the GetData values
                        // unchanged.
                        if (P1006005 == "取款式折扣")
                        {
                            return_model.Set("discount", 1);
                            return_model.Set("s_price", dsp.x_price);
                        }

                        if (P1006005 == "取系统折扣")
                        {
                            //do nothing
                        }

                        #endregion
                    }


                    // For the same-region transfer menu, P1007009 being true forces discount 1 and
                    // s_price equal to dsp.x_price, replacing the GetData values.
                    if (menuid == "同区调拨")
                    {
                        bool IsMove = this.self.SystemParams.GetBoolean("P1007009");//取款式折扣为1

                        if (IsMove == true)
                        {
                            return_model.Set("discount", 1);
                            return_model.Set("s_price", dsp.x_price);
                        }
                    }

                    //四舍五入 只入不舍 只舍不入
                    string sell_price_radio = self.SystemParams.GetString("P1002115");//价格取值规则
                    int sell_price_decimal_places = self.SystemParams.GetInt32("P1002116");//价格小数点位数
                    // A negative setting or one above 6 becomes 6; for example -1 and 8 both give
                    // 6, matching the 6-place rounding applied at the end.
                    if (sell_price_decimal_places < 0 || sell_price_decimal_places > 6)
                    {
                        sell_price_decimal_places = 6;//小数点最大保留6位
                    }

                    #region // 最小数位设置

                    // Rounding reads x_price from return_model rather than from dsp, so it works
                    // on the base price that GetData placed in the model.
                    decimal P_x_price = return_model.GetDecimal("x_price");
                    decimal P_discount = return_model.GetDecimal("discount");
                    decimal P_s_price = return_model.GetDecimal("s_price");

                    if (sell_price_radio == "四舍五入")
                    {
                        // The discount is recomputed from the rounded price so discount times
                        // x_price matches the stored s_price; for example s_price 99.456 at 2
                        // places rounds to 99.46 and, with x_price 199, gives a discount of about
                        // 0.499799. A zero x_price in the return model gives a discount of 1.
                        P_discount = P_x_price == 0 ? 1 : Math.Round(P_s_price, sell_price_decimal_places, MidpointRounding.AwayFromZero) / P_x_price;
                        P_s_price = Math.Round(P_s_price, sell_price_decimal_places, MidpointRounding.AwayFromZero);
                    }
                    else if (sell_price_radio == "只入不舍")
                    {
                        // Round-up and round-down ignore the decimal-places setting and snap
                        // s_price to a whole number. For example s_price 99.2 with x_price 200
                        // becomes 100 and discount 0.5 when rounding up, or 99 and 0.495 when
                        // rounding down.
                        P_discount = P_x_price == 0 ? 1 : Math.Ceiling(P_s_price) / P_x_price;
                        P_s_price = Math.Ceiling(P_s_price);
                    }
                    else if (sell_price_radio == "只舍不入")
                    {
                        P_discount = P_x_price == 0 ? 1 : Math.Floor(P_s_price) / P_x_price;
                        P_s_price = Math.Floor(P_s_price);
                    }

                    // Every path ends by rounding both values to 6 places, so an unmatched
                    // rounding rule still trims discount and s_price to 6 decimals.
                    return_model.Set("discount", Math.Round(P_discount, 6));
                    return_model.Set("s_price", Math.Round(P_s_price, 6));

                    #endregion

                    result.Tag = 1;//发货规则
                    result.Data = JsonHelper.ModelToJson(return_model);
                }
                else
                {
                    // -1 with Data unset signals that no price entry exists for this depot and
                    // style.
                    result.Tag = -1;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns a common-attribute table filtered by the request parameters; a code of 3000
        /// selects s_type 2, and any other code selects 0.
        /// </summary>
        [ApiAttr("business.weixin.lookfilter.get", "按条件获取常用资料属性")]
        public CloudDataEntity GetFilterLooksub()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                DAUser B = new DAUser();
                CloudParamEntity adou_Params = this.self.Params;
                int code = this.self.Get("code").AsInt32;
                int s_type = 0;
                if (code == 3000)
                {
                    s_type = 2;
                }
                DataTable dt = B.GetFilterLooksub(db, adou_Params, s_type);
                result.Data = JsonHelper.ModelToJson(dt);
            }
            return result;
        }

        #region "业务单据操作【检查动作】"

        /// <summary>
        /// Validates a document by dtype and states against the JSON posted in self.Data.
        /// Requirement orders and same-region transfer shipments get depot checks, while other
        /// dtype values pass through with Tag 0. Problems surface as a ResultException, a
        /// ShowRaiseMessage call, or the tag copied from the transfer check.
        /// </summary>
        [ApiAttr("business.weixin.system.form.check.get", "业务单据检查")]
        public CloudDataEntity Check()
        {
            CloudDataEntity result = new CloudDataEntity();
            result.Tag = 0;
            using (DbBase db = this.self.GetDbBase())
            {
                string id = this.self.Get("id").Value;
                this.self.CheckStringParams("单据编号", id, true, 301);

                string dtype = this.self.Get("dtype").Value;
                int states = this.self.Get("states").ToInt32();

                if (string.IsNullOrWhiteSpace(this.self.Data))
                {
                    throw new ResultException("数据集未传递至接口，无法进行业务单据检查！");
                }

                // The posted JSON supplies setdepot_id, depot_id and date for the depot and
                // lock-date checks; id comes from the request parameter, not from this object.
                DbObject dbo = JsonHelper.JsonToDbObject(this.self.Data);
                DAUser dal = new DAUser();
                if (dtype == "需求单")
                {
                    BLFormCheckCommon BFCC = new BLFormCheckCommon(this.self.Params);
                    // Both setdepot_id and depot_id go through CheckDepotNoUse before any
                    // status-specific work.
                    BFCC.CheckDepotNoUse(db, dbo.GetString("setdepot_id"));
                    BFCC.CheckDepotNoUse(db, dbo.GetString("depot_id"));

                    // Only states 1 runs the indent check. Tag -1 rejects negative detail
                    // quantities, -2 rejects an allocation-control mismatch, and 1005025 raises
                    // the non-allocatable style message; the tag is not copied to result here.
                    if (states == 1)
                    {
                        FormCheckCommon fc = BFCC.GetIndent(db, id);
                        if (fc.tag == -1)
                        {
                            throw new ResultException("系统控制，明细数量不允许小于零！");
                        }
                        if (fc.tag == -2)
                        {
                            throw new ResultException("系统启用分货控制，区域仓 计算方式 需求店铺不匹配！");
                        }
                        if (fc.tag == 1005025)
                        {
                            this.self.ShowRaiseMessage("存在不可需配发款！");
                        }


                        // When P1002034 is on, details are apportioned by dpSaveSub and the indent
                        // summary is refreshed after the tag checks.
                        if (states == 1 && self.SystemParams.GetBoolean("P1002034") == true)
                        {
                            this.dpSaveSub(dtype, id);
                            BLRefreshSummary br = new BLRefreshSummary();
                            br.RefreshIndent(db, id);
                        }
                    }
                }
                if (dtype == "同区调拨发货单")
                {
                    BLFormCheckCommon BFCC = new BLFormCheckCommon(this.self.Params);
                    // The transfer is checked against the lock date of setdepot_id using the
                    // posted date, in addition to the two depot checks.
                    BFCC.CheckLockzmDate(db, dbo.GetString("setdepot_id"), dbo.GetDateTime("date"));
                    BFCC.CheckDepotNoUse(db, dbo.GetString("setdepot_id"));
                    BFCC.CheckDepotNoUse(db, dbo.GetString("depot_id"));

                    if (states == 1 || states == 2)//制单保存 促销单检查
                    {
                        // For states 1 with P1002034 on, apportioning and the summary refresh run
                        // before GetMoveset, so the transfer check sees the updated details;
                        // states 2 only checks.
                        if (states == 1 && this.self.SystemParams.GetBoolean("P1002034") == true)
                        {
                            this.dpSaveSub(dtype, id);//明细均摊
                            BLRefreshSummary br = new BLRefreshSummary();
                            br.RefreshMove(db, id);
                        }

                        FormCheckCommon fc = BFCC.GetMoveset(db, id);
                        // The transfer check's tag becomes the response tag. A tag of 1005025
                        // shows the non-allocatable message, and any other tag is passed to
                        // GetQuerySql.
                        result.Tag = fc.tag;
                        if (fc.tag == 1005025)
                        {
                            this.self.ShowRaiseMessage("存在不可需配发款！");
                        }
                        else
                        {
                            this.GetQuerySql(fc);
                        }

                        // Returning here disposes db on the way out and hands the caller the
                        // transfer tag.
                        return result;
                    }
                }
            }
            if (result.Tag == 1001108)//拆单异常
            {
                throw new Exception("共享库存不足");
            }
            return result;
        }

        #endregion

        #region "mobile微信版本 SELECT 款式资料明细"

        /// <summary>
        /// Copies the styles the user selected into the detail table of document id, where the
        /// table is chosen by the business type d_type. For each recognised type, CheckMethodStates
        /// runs on the matching table before the corresponding Add*Sub call. An unrecognised type
        /// does nothing, and the returned entity carries no data in either case.
        /// </summary>
        [ApiAttr("business.weixin.form.addstyle.sub.set", "添加选择的款式到单据明细表")]
        public CloudDataEntity AddFormAddStyleSub()
        {
            CloudDataEntity returnResult = new CloudDataEntity();
            string id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id, true, 301);

            string dtype = self.Get("d_type").Value;
            self.CheckStringParams("业务类型", dtype, true, 301);

            using (DbBase db = self.GetDbBase())
            {
                DAUser dal = new DAUser();
                //by员工编号 已式 emp_员工编号
                string userid = this.self.Params.UserInfo.GetString("userid_auto");

                // With byemp true, the user key becomes emp_ followed by the employee id, so
                // employee 1024 gives emp_1024. Assigning it to Params.UserId before the DAL calls
                // means they receive this key through self.Params.
                bool byemp = self.Get("byemp").ToBool();
                if (byemp == true)
                {
                    userid = "emp_" + self.Params.UserInfo.GetString("employeid");
                }
                self.Params.UserId = userid;

                if (dtype == "商品需求单")
                {
                    dal.CheckMethodStates(db, "u_indent", id);
                    dal.AddIndentSub(db, id, self.Params);
                }
                if (dtype == "商品计划单")
                {
                    dal.CheckMethodStates(db, "u_plan", id);
                    dal.AddPlanSub(db, id, self.Params);
                }
                if (dtype == "商品制造单")
                {
                    dal.CheckMethodStates(db, "u_make", id);
                    dal.AddMakeSub(db, id, self.Params);
                }
                if (dtype == "商品实裁单")
                {
                    dal.CheckMethodStates(db, "u_plansked", id);
                    dal.AddPlanSkedSub(db, id, self.Params);
                }
                if (dtype == "到货通知单")
                {
                    dal.CheckMethodStates(db, "u_indepotplan", id);
                    dal.AddIndepotPlanSub(db, id, self.Params);
                }
                if (dtype == "商品入库单")
                {
                    dal.CheckMethodStates(db, "u_indepot", id);
                    dal.AddIndepotSub(db, id, self.Params);
                }
                if (dtype == "退厂通知单")
                {
                    dal.CheckMethodStates(db, "u_outdepotplan", id);
                    dal.AddOutdepotPlanSub(db, id, self.Params);
                }
                if (dtype == "商品退厂单")
                {
                    dal.CheckMethodStates(db, "u_outdepot", id);
                    dal.AddOutdepotSub(db, id, self.Params);
                }
                if (dtype == "商品配货单")
                {
                    dal.CheckMethodStates(db, "u_quota", id);
                    dal.AddQuotaSub(db, id, self.Params);
                }
                if (dtype == "商品发货单")
                {
                    dal.CheckMethodStates(db, "u_sell", id);
                    dal.AddSellSub(db, id, self.Params);
                }
                // Both transfer-notice types share the u_moveplan status check and AddMovePlanSub.
                if (dtype == "同区调拨通知单" || dtype == "跨区调拨通知单")
                {
                    dal.CheckMethodStates(db, "u_moveplan", id);
                    dal.AddMovePlanSub(db, id, self.Params);
                }
                if (dtype == "同区调拨发货单")
                {
                    dal.CheckMethodStates(db, "u_move", id);
                    dal.AddMoveSub(db, id, self.Params);
                }
                if (dtype == "跨区调拨发货单")
                {
                    dal.CheckMethodStates(db, "u_msell", id);
                    dal.AddMSellSub(db, id, self.Params);
                }
                if (dtype == "退货申请单")
                {
                    dal.CheckMethodStates(db, "u_outindentsq", id);
                    dal.AddOutindentSqSub(db, id, self.Params);
                }
                if (dtype == "退货审批单")
                {
                    dal.CheckMethodStates(db, "u_outindentchk", id);
                    dal.AddOutindentChkSub(db, id, self.Params);
                }
                if (dtype == "退货发货单")
                {
                    dal.CheckMethodStates(db, "u_outindentset", id);
                    dal.AddOutindentSetSub(db, id, self.Params);
                }
                // Three stock document types share the u_inventory status check and
                // AddInventorySub.
                if (dtype == "商品盘点单" || dtype == "仓店盘点单" || dtype == "库存调整单")
                {
                    dal.CheckMethodStates(db, "u_inventory", id);
                    dal.AddInventorySub(db, id, self.Params);
                }
            }
            return returnResult;
        }
        #endregion

    }
}
