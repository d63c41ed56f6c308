/*
 * Computes and saves smart transfers between depots and turns the results into transfer plan
 * bills. GetData checks the request, prepares work tables and computes the transfers in one
 * transaction. It returns the names of the generated tables in MessageInfo and size data in Data.
 * SaveData writes edited lines back. SetMovePlan reads the computed source and destination pairs
 * for the current user. For each pair it creates a plan bill with lines, box rows and totals,
 * refreshes prices, and can optionally check and post the bill and create linked documents. A pair
 * whose two merchants match follows the same-region path and any other pair the cross-region path,
 * and all bills share one transaction. GetMovePlanData returns only a cross-tab report definition
 * whose query name matches queryMovePlanData.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Domain.BusinessLogic;
using Cloud.Domain.BusinessLogic.business;
using Cloud.DataService.BusinessLogic;
using BRARINO.SmartShop.DataAccess;

namespace BRARINO.SmartShop.BusinessLogic
{
    /// <summary>
    /// 智能调拨
    /// </summary>
    [ApiAttr("商品智能-店铺智能调拨-业务")]
    public class BLDepotMove:BaseBusiness
    {
        #region 计算发货地
        /// <summary>
        /// 计算发货地数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartshop.setdpt.data.get", "计算发货地数据")]
        public CloudDataEntity GetData()
        {
            var returnInfo = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                var dADepotMove = new DADepotMove();

                // The whole computation runs in one transaction, and the work tables it builds
                // exist on this dbBase.
                dbBase.BeginTransaction();

                // The order matters: checkData, then initDataTable, then getData. The last one
                // returns the name of the summary table that the later calls take as input.
                dADepotMove.checkData(dbBase, self.Params);

                dADepotMove.initDataTable(dbBase, self.Params);

                string sum_table_name = dADepotMove.getData(dbBase, self.Params);

                DbObject returnSummanyTable = new DbObject();
                // The flag only tells whether filter_retail_nums_desc is present, and it is passed
                // as a boolean to the style and colour summary. That call returns another table
                // name.
                string returnSizeTable = dADepotMove.getData_Style_color(dbBase, sum_table_name, self.Params.CheckParameter("filter_retail_nums_desc"));
                returnSummanyTable.Add("table_style_summary", returnSizeTable);
                returnSummanyTable.Add("table_data", sum_table_name);

                // MessageInfo carries a JSON object holding both table names under
                // table_style_summary and table_data. Data holds the size breakdown read from the
                // summary table.
                returnInfo.MessageInfo = JsonHelper.ModelToJson(returnSummanyTable);

                returnInfo.Data = JsonHelper.ModelToJson(dADepotMove.getSize(dbBase, sum_table_name));

                dbBase.Commit();
            }
            return returnInfo;
        }
        #endregion

        #region 保存计算配货数据明细
        /// <summary>
        /// 保存数据明细
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartshop.setdpt.data.save", "保存数据明细")]
        public CloudDataEntity SaveData()
        {
            var returnInfo = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                var dADepotMove = new DADepotMove();

                // saveData and refreshSetData receive the same posted body. No transaction is
                // opened here, so each call stands on its own.
                dADepotMove.saveData(dbBase, self.GetDbObject, self.Params);
                dADepotMove.refreshSetData(dbBase, self.GetDbObject, self.Params);
            }
            return returnInfo;
        }
        #endregion

        #region 生成调拨单据
        /// <summary>
        /// 生成调拨单据
        /// </summary>
        [ApiAttr("business.smartshop.moveplan.set", "智能调拨生成单据")]
        public void SetMovePlan()
        {
            // The method returns nothing, and failure shows only as an exception.
            using (DbBase dbBase = self.GetDbBase())
            {
                var dac = new DADepotMove();
                // A single transaction covers every bill in the loop, so an exception on any pair
                // leaves all of them uncommitted.
                dbBase.BeginTransaction();
                DbObject paramObj = self.GetDbObject;
                object set_date = paramObj.GetValue("set_date");                                //调拨日期
                object selltype = paramObj.GetValue("selltype");                                //发货地发货方式
                object getselltype = paramObj.GetValue("getselltype");                          //收货地收货发数
                string comment = paramObj.GetString("comment");
                // Both flags are written into self.Params before the price refresh, form check and
                // form-sure services below are constructed with it.
                self.Params.Set("filter_ref_sub", "True", CloudDataType.vbBoolean);             //明细必填标记        
                self.Params.Set("filter_ref_knum", "True", CloudDataType.vbBoolean);            //库存ID之间的
                var userId = self.UserId;
                Cloud.Public.DataAccess.system.DASystemFormBill DAformBill = new Cloud.Public.DataAccess.system.DASystemFormBill();
                // Each returned row is one source and destination pair for this user. The row
                // carries setdepot_id and setmerchant_id for the source, and depot_id and
                // merchant_id for the destination.
                DbArray result = dac.GetMove(dbBase, userId);                                   //获得调拨单据中向外调拨单据信息 调拨单据中向外调拨，调出和调进款式不一样
                foreach (DbObject dbData in result)
                {
                    // Each pair gets a fresh bill id. That id also seeds the bill code and links
                    // the lines, boxes, totals, price refresh, checks and linked documents below.
                    string bill_id = self.NewId;
                    string code = null;
                    // 当前基地调拨(调出调入款式一致) & 相反调入款式不一致
                    if (dbData.GetString("setmerchant_id") == dbData.GetString("merchant_id"))
                    {
                        //调拨计划单（同基地配货）
                        code = DAformBill.GetID(dbBase, EnumFormType.单据_调拨计划单同区, self.UserId, bill_id);
                        // The same-merchant branch uses the same-region form type and move_type 0.
                        // Otherwise the header fields match the cross-region branch.
                        var headModel = new
                        {
                            id = bill_id,
                            btype = 0,
                            code = code,
                            move_selltype = selltype, //调拨发货方式
                            move_getselltype = getselltype, //调拨收货方式
                            move_type = 0,
                            setdepot_id = dbData.GetString("setdepot_id"),
                            setmerchant_id = dbData.GetString("setmerchant_id"),
                            depot_id = dbData.GetString("depot_id"),
                            merchant_id = dbData.GetString("merchant_id"),
                            bill_date = self.GetDate,
                            operdate = self.GetDate,
                            create_date = self.GetDate,
                            comment = comment,
                            chk_sure = 0,
                            sure = 0,
                            sure_date = self.GetDate,
                            sure_userid = self.UserId,
                            sure_username = self.UserName
                        };
                        dac.AddMovePlan(dbBase, headModel);
                    }
                    else
                    {
                        //调拨计划单（跨区配货）
                        code = DAformBill.GetID(dbBase, EnumFormType.单据_调拨计划单跨区, self.UserId, bill_id);
                        // The cross-merchant branch uses the cross-region form type and move_type
                        // 1.
                        var headModel = new
                        {
                            id = bill_id,
                            btype = 0,
                            code = code,
                            move_selltype = selltype, //调拨发货方式
                            move_getselltype = getselltype, //调拨收货方式
                            move_type = 1,
                            setdepot_id = dbData.GetString("setdepot_id"),
                            setmerchant_id = dbData.GetString("setmerchant_id"),
                            depot_id = dbData.GetString("depot_id"),
                            merchant_id = dbData.GetString("merchant_id"),
                            bill_date = self.GetDate,
                            operdate = self.GetDate,
                            create_date = self.GetDate,
                            comment = comment,
                            chk_sure = 0,
                            sure = 0,
                            sure_date = self.GetDate,
                            sure_userid = self.UserId,
                            sure_username = self.UserName
                        };
                        dac.AddMovePlan(dbBase, headModel);
                    }
                    //调拨明细数据
                    DbArray bill_style = dac.GetMoveSub(dbBase, userId, dbData.GetString("setdepot_id"), dbData.GetString("depot_id"));

                    DbObject style_id = new DbObject();//用于存储原来的款式编号与新生产的明细编号的对应关系
                    // Every style_id in this pair's lines maps to one new id, so lines of the same
                    // style share a style id on the plan.
                    foreach (DbObject dbdata in bill_style)
                    {
                        style_id.Set(dbdata.GetString("style_id"), self.NewId);
                    }

                    // Each line keeps its own new id and points to its style through the map built
                    // above.
                    foreach (DbObject dbdata in bill_style)
                    {
                        var addModel = new
                        {
                            id = self.NewId,
                            bill_id = bill_id,
                            style_id = style_id.GetValue(dbdata.GetString("style_id")),
                            clothing_id = dbdata.GetValue("clothing_id"),
                            nums = dbdata.GetValue("nums"),
                            j_cost = dbdata.GetValue("j_cost"),
                            j_price = dbdata.GetValue("j_price"),
                            x_price = dbdata.GetValue("x_price"),
                            discount = dbdata.GetValue("discount"),
                            s_price = dbdata.GetValue("s_price"),
                            comment = dbdata.GetValue("comment")
                        };
                        dac.AddMovePlanSub(dbBase, addModel);
                    }
                    //获取框的数据
                    DbArray moveplan_Stylebox = dac.GetMovePlanStyle(dbBase, bill_id);
                    // Box rows are read back for this bill after its lines are inserted. boxid
                    // gets an L prefix and is zero-padded to five characters, so "42" becomes
                    // "L00042".
                    foreach (DbObject dbdata in moveplan_Stylebox)
                    {
                        var styleModel = new
                        {
                            id = dbdata.GetString("id"),
                            bill_id = bill_id,
                            boxid = "L" + dbdata.GetString("boxid").PadLeft(5, '0'),
                            style_id = dbdata.GetValue("style_id"),
                            nums = dbdata.GetValue("nums"),
                            j_cost = dbdata.GetValue("j_cost"),
                            j_price = dbdata.GetValue("j_price"),
                            x_price = dbdata.GetValue("x_price"),
                            discount = dbdata.GetValue("discount"),
                            s_price = dbdata.GetValue("s_price"),
                            comment = dbdata.GetValue("comment")
                        };
                        dac.AddMovePlanStyle(dbBase, styleModel);
                    }
                    //获取合计数据并更新主表数据
                    DbObject summanyData = dac.GetMovePlanSummany(dbBase, bill_id);
                    // Totals are read after all lines and boxes for this bill are in, then written
                    // onto its header.
                    var summanyModel = new
                    {
                        znums = summanyData.GetValue("znums"),
                        spsums = summanyData.GetValue("spsums"),
                        jcsums = summanyData.GetValue("jcsums"),
                        xpsums = summanyData.GetValue("xpsums"),
                        jpsums = summanyData.GetValue("jpsums"),
                    };
                    dac.UpdateMovePlanSummany(dbBase, summanyModel, bill_id);

                    //入库成本价
                    if (dbData.GetString("setmerchant_id") == dbData.GetString("merchant_id"))
                    {
                        // Same-merchant plans refresh prices with 1022001.
                        Cloud.Public.BusinessLogic.system.BLStylePriceRefreshPublic Calprice = new Cloud.Public.BusinessLogic.system.BLStylePriceRefreshPublic(self.Params);
                        Calprice.RefreshPricePublic(dbBase, bill_id, 1022001);
                    }
                    else
                    {
                        // Cross-merchant plans refresh prices with 1022002.
                        Cloud.Public.BusinessLogic.system.BLStylePriceRefreshPublic Calprice = new Cloud.Public.BusinessLogic.system.BLStylePriceRefreshPublic(self.Params);
                        Calprice.RefreshPricePublic(dbBase, bill_id, 1022002);
                    }

                    //直接审核
                    if (paramObj.GetBoolean("filter_chksure"))
                    {
                        // The form state check receives the form type picked by the same merchant
                        // comparison, together with the source pair row.
                        BLFormStatesCheckCommon BLFormState = new BLFormStatesCheckCommon(self.Params);
                        // The form check uses the form type matching the plan's region.
                        BLFormState.CheckForm(dbBase, dbData.GetString("setmerchant_id") == dbData.GetString("merchant_id") ? EnumFormType.单据_调拨计划单同区 : EnumFormType.单据_调拨计划单跨区, dbData);

                        DateTime curTime = self.GetDate;
                        DbObject recordInfo = null;

                        // The status is read before the check step. A missing bill or one with
                        // chk_sure 1 stops the whole method with a ResultException, so Commit is
                        // never reached.
                        recordInfo = dac.check_status(dbBase, bill_id);


                        dac.check_chksure(dbBase, bill_id);

                        if (recordInfo == null)
                        {
                            throw new ResultException("此单不存在，不允许审核！");
                        }
                        else if (recordInfo.GetInt32("chk_sure") == 1)
                        {
                            throw new ResultException("此单据已审核，不允许再次审核！");
                        }
                        // First pass: the check step (EnumFormSureType.审核) runs for this bill at
                        // curTime.
                        BLFormSureDomain formSureDomain = new BLFormSureDomain(self.Params, dbBase);

                        formSureDomain.ChkSureMovePlan(EnumFormSureType.审核, bill_id, curTime, "智能调拨自动审核");

                        // The status is read again after checking. Posting needs sure still 0 and
                        // chk_sure now 1, and anything else throws and abandons the whole batch.
                        recordInfo = dac.check_status(dbBase, bill_id);

                        if (recordInfo == null)
                        {
                            throw new ResultException("此单不存在，不允许审核！");
                        }
                        else if (recordInfo.GetInt32("sure") == 1)
                        {
                            throw new ResultException("此单据已登账，不允许再次登账！");
                        }
                        else if (recordInfo.GetInt32("chk_sure") == 0)
                        {
                            throw new ResultException("此单据没有审核，不允许登账！");
                        }

                        BLFormSureDomain formSureDomain1 = new BLFormSureDomain(self.Params, dbBase);


                        // Second pass: the posting step (EnumFormSureType.登账) runs with the same
                        // curTime as the check step.
                        formSureDomain1.ChkSureMovePlan(EnumFormSureType.登账, bill_id, curTime, "智能调拨自动登账");
                    }

                    // Linked documents are created only when both filter_moveset and
                    // filter_chksure are true, that is, only for plans checked and posted in this
                    // same call.
                    if (paramObj.GetBoolean("filter_moveset") && paramObj.GetBoolean("filter_chksure"))
                    {
                        //关联调拨入库
                        if (dbData.GetString("setmerchant_id") == dbData.GetString("merchant_id"))
                        {
                            //同区发货地同区调拨
                            string ref_bill_id = self.NewId;
                            // For a same-merchant pair, the linked document uses a new id and goes
                            // through MoveRefMovePlan.
                            Cloud.Public.BusinessLogic.refbill.BLFromRefPubilc RefBLL = new Cloud.Public.BusinessLogic.refbill.BLFromRefPubilc();
                            RefBLL.MoveRefMovePlan(dbBase, ref_bill_id, bill_id, self);

                        }
                        else
                        {
                            //同区发货地跨区调拨
                            string ref_bill_id = self.NewId;
                            // For a cross-merchant pair, the linked document uses a new id and
                            // goes through MoveSellRefMovePlan instead.
                            Cloud.Public.BusinessLogic.refbill.BLFromRefPubilc RefBLL = new Cloud.Public.BusinessLogic.refbill.BLFromRefPubilc();
                            RefBLL.MoveSellRefMovePlan(dbBase, ref_bill_id, bill_id, self);

                        }
                    }
                }
                // The commit is reached only if every pair has been processed without an
                // exception.
                dbBase.Commit();
            }
        }
        #endregion

        #region 查询计算数据
        /// <summary>
        /// 查询明细数据  
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartshop.moveplan.data.get", "查询调拨明细")]
        public CloudDataEntity GetMovePlanData()
        {
            var returnInfo = new CloudDataEntity();
            // 创建动态报表对象
            DefineReportRegister drr = new DefineReportRegister();
            // The report is a cross-tab. Group fields form the rows, size becomes the columns, and
            // the quantity is summed into each cell.
            drr.bycross = true;
            drr.report_type = EnumDefineReport.按表ID30定制报表;
            // 第一步 添加报表字段
            CustomReportFieldsArray fields = new CustomReportFieldsArray();
            // The first constructor argument is the field number that GetCrossItem and
            // GetSummanyItem refer to below. Size is 9, and its extra argument orders columns by
            // max(a.size_order).
            fields.AddRange(new[]{
				new CustomReportFields(1,0, "a.setdepotid","发货地编号", 80, EnumFieldSummany.小计, "",true, true, false, true,"","",0),
				new CustomReportFields(2,0,"a.setdepot_name","发货地名称", 90, EnumFieldSummany.统计,"", true, true, false, true,"","",0),
				new CustomReportFields(3,0,"a.depotid","收货地编号", 80, EnumFieldSummany.统计, "",true, true, false, true,"","",0),
				new CustomReportFields(4,0,"a.depot_name","收货地名称", 90, EnumFieldSummany.统计, "",true, true, false, true,"","",0),
				new CustomReportFields(5,0,"a.styleid","款式编号", 80, EnumFieldSummany.统计, "",true, true, false, true,"","",0),
				new CustomReportFields(6,0,"a.style_name","款式名称",90,EnumFieldSummany.统计,"", true, true, false, true,"","",0),
				new CustomReportFields(7,0,"a.colorid","颜色", 50, EnumFieldSummany.统计,"", true, true, false, true,"","",0),
				new CustomReportFields(8,0, "a.color_name","颜色名称", 60, EnumFieldSummany.统计, "",true, true, false, true,"","",0),
                new CustomReportFields(9,0,"a.sizeid","尺码", 50,EnumFieldSummany.统计,"max(a.size_order)",true,false,true,false,"","",0),
				new CustomReportFields(10,0,"a.nums","调入数量", 60, EnumFieldSummany.求和, "",false, false, true, false,"","",0)
			});
            drr.AddGroupFields(fields);
            // Field 9 (size) is the only cross field, and field 10 (quantity) is the only summed
            // field.
            drr.AddCrossFields(new[] { fields.GetCrossItem(9) });
            drr.AddSummanyFields(new[] { fields.GetSummanyItem(10) });

            // This string matches the name of queryMovePlanData below.
            drr.report_query = "queryMovePlanData";
            // No database is touched here, and Data holds only the serialized report definition.
            returnInfo.Data = JsonHelper.ModelToJson(drr);

            return returnInfo;
        }
        /// <summary>
        /// Rows are fetched through a DbReport rather than a DbBase. Data holds whatever
        /// queryMovePlanDataSql returns for the current request parameters.
        /// </summary>
        public CloudDataEntity queryMovePlanData()
        {
            var returnInfo = new CloudDataEntity();
            using (DbReport dbReport = self.GetDbReport())
            {
                var dADepotMove = new DADepotMove();
                returnInfo.Data = dADepotMove.queryMovePlanDataSql(dbReport, self.Params);
            }
            return returnInfo;
        }
        #endregion
    }
}
