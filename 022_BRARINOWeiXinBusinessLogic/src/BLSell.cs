/*
 * Serves the WeChat shipment and receipt endpoints: listing shipment documents and their detail
 * lines, building column definitions for the cashier receipt screens, confirming receipt of a
 * single shipment or of a merged shipment, and generating a discrepancy document from shipped
 * versus scanned quantities. Public methods read request values through self.Get, open a DbBase in
 * a using block, hand the query work to DASell, and return a CloudDataEntity whose Data holds JSON
 * and whose RecordCount, where set, is a page count rather than a row count. System parameter
 * P1001314 chooses between sale-price and current-price amounts in the field lists and in the
 * header SQL. P1001302 supplies the cashier page size, with 20 as the fallback. Write paths
 * validate first, then call BeginTransaction, perform the writes, and Commit; the single and
 * merged flows share the same guards and the same discrepancy-insert sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess;
using Cloud.Public.DataAccess.system;
using Cloud.Public.BusinessLogic;

using Cloud.Domain.BusinessLogic;
using Cloud.Domain.BusinessLogic.business;

using BRARINO.WeiXin.DataAccess;

using Cloud.DataService.BusinessLogic;

namespace BRARINO.WeiXin.BusinessLogic
{
    /// <summary>
    /// 微信端发货收货业务逻辑层
    /// </summary>
    [ApiAttr("微信发货收货管理")]
    public class BLSell : BaseBusiness
    {
        #region 发货收货查询汇总数据

        /// <summary>
        /// 发货收货查询页数
        /// </summary>
        /// <returns>返回查询页数</returns>
        [ApiAttr("business.weixin.sell.page.get", "获取发货收货单最大页数")]
        public CloudDataEntity GetSellPageSize()
        {
            // RecordCount is never set in this method; the page information reaches the caller
            // only inside Data.
            CloudDataEntity result = new CloudDataEntity();

            #region 获取参数

            //单据类型
            string dType = self.Get("d_type").Value;
            //起始时间
            string startTime = self.Get("startTime").Value;
            //结束时间
            string endTime = self.Get("endTime").Value;
            //当前页数
            int pageIndex = self.Get("page").ToInt32();
            //每页条数
            int pageSize = int.Parse(ConfigHelper.GetValue("PageSize"));

            #endregion

            // A fresh DASell is created per call, so no query state is shared between requests.
            DASell DASell = new DASell();

            // The using block disposes the connection when the query finishes, including when it
            // throws.
            using (DbBase db = self.GetDbBase())
            {
                // DASell computes the page count from the current depot, the document type, the
                // time range, and the PageSize config value. The DbObject it returns is serialized
                // as-is, so DASell alone decides the shape of the JSON.
                DbObject list = DASell.getSellPageSize(db, self.Depot_Id, dType, startTime, endTime, pageSize);
                result.Data = JsonHelper.ModelToJson(list);
            }

            return result;
        }

        /// <summary>
        /// 查询发货收货信息
        /// </summary>
        /// <returns>单据数据信息</returns>
        [ApiAttr("business.weixin.sell.get", "查询发货收货单")]
        public CloudDataEntity GetSellInfo()
        {
            // Unlike GetSellPageSize, this method returns the rows and the page count together in
            // one response.
            CloudDataEntity result = new CloudDataEntity();

            DASell DASell = new DASell();

            using (DbBase db = self.GetDbBase())
            {
                // Only PageIndex is set on the page table here. The client's page number is
                // shifted up by one, so a request with page 0 is sent to DASell as PageIndex 1.
                DbPageTable select = new DbPageTable();

                //取配置的每页条数
                int pageSize = int.Parse(ConfigHelper.GetValue("PageSize"));

                //取当前页数
                select.PageIndex = self.Get("page").ToInt32() + 1;

                // All filters reach DASell through self.Params rather than being read here. DASell
                // returns the page table filled with rows and the total matching row count.
                select = DASell.GetSellInfo(db, select, self.Params);

                result.Data = select.ToJson();
                // This is ceiling division from the total row count to a page count, using the
                // config PageSize. With 45 rows and a page size of 20: (45 + 19) / 20 = 3. With 40
                // rows: 59 / 20 = 2. With 0 rows: 19 / 20 = 0. A PageSize of 0 throws
                // DivideByZeroException, and a missing or non-numeric value makes int.Parse throw.
                result.RecordCount = (select.RecordCount + pageSize - 1) / pageSize;
            }

            return result;
        }

        #endregion

        #region 发货收货单子单查询

        /// <summary>
        /// 发货收货单子单查询
        /// </summary>
        /// <returns>单据子单信息</returns>
        [ApiAttr("business.weixin.sellsub.get", "查询发货收货明细")]
        public CloudDataEntity GetSellSubInfo()
        {
            CloudDataEntity result = new CloudDataEntity();
            DbArray SubOutList = new DbArray();
            DbObject obj = new DbObject();

            //获取发货收货单ID
            string Id = self.Get("id").Value;

            // Each call builds its own DASell and connection; the detail query needs only the
            // document id.
            DASell DASell = new DASell();
            using (DbBase db = self.GetDbBase())
            {
                // Returns the detail lines belonging to the single document named by the id
                // request value.
                DbArray SubList = DASell.getSellSubInfo(db, Id);

                // The rows are changed in place before serialization, so the JSON carries the
                // rewritten image paths.
                foreach (DbObject Sub in SubList)
                {
                    // Every row gets the UpdateUrl prefix plus the styleimage folder, even when
                    // image_url is empty. An empty value therefore becomes a path ending in
                    // '/UploadFiles/styleimage/'. The cashier detail methods further down skip
                    // empty values instead.
                    Sub.Set("image_url", ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + Sub.GetString("image_url"));
                }

                // The whole detail array is sent in one response; this endpoint has no paging.
                result.Data = JsonHelper.ModelToJson(SubList);
            }

            return result;
        }

        #endregion

        #region 微信发货收货收货

        /// <summary>
        /// 微信发货收货收货
        /// </summary>
        [ApiAttr("business.weixin.sellget.edit", "微信整单收货")]
        public void SellGet()
        {
            // The connection spans both the status check and the confirmation, so both use the
            // same database session.
            using (DbBase db = self.GetDbBase())
            {
                //获取单据编号
                string id = self.Get("id").Value;
                // The id is validated first, with the required flag and the Bus_ParamsNullError
                // code, before any database work.
                self.CheckStringParams("收货单号", id, true, RetCodeDefine.Bus_ParamsNullError);
                // This fixed text is recorded as the comment on the receipt confirmation below.
                string strComment = "微信发货收货";
                //获取用户ID
                string userId = self.UserInfo.GetString("userid");
                //获取用户姓名
                string userName = self.UserInfo.GetString("username");
                // The login user is copied into Params, so the check and confirm objects built
                // from Params below act as that user.
                self.Params.UserId = userId;
                self.Params.UserName = userName;
                // values describes the intended change (document id, current date, target state
                // 2), which CheckForm uses to judge whether an ft_SellGet transition is allowed.
                DbObject values = new DbObject();
                values.Add(new KeyValue("id", id));
                values.Add(new KeyValue("date", self.GetDate));
                values.Add(new KeyValue("states", 2));
                //检查单据状态
                BLFormStatesCheckCommon psBLFormStatesCheckCommon = new BLFormStatesCheckCommon(self.Params);
                // The status check runs before the transaction starts, so a rejection here leaves
                // no open transaction behind.
                psBLFormStatesCheckCommon.CheckForm(db, EnumFormType.ft_SellGet, values);

                // Everything from here to Commit runs inside the transaction.
                DASell DASell = new DASell();
                //开始事务
                db.BeginTransaction();

                // The shipment is reloaded inside the transaction. SureCheckform then requires
                // that it exists, that sure is nonzero, and that getchk_sure is not above zero;
                // otherwise it throws before any write.
                DbObject sellValue = DASell.getBill(db, id);
                SureCheckform(sellValue);

                // The confirm object receives the same db, so its writes join the open
                // transaction. It confirms with fs_Get, the current date, and the fixed comment,
                // and the next line's Commit makes the receipt permanent.
                BLFormSureDomain psBLFormSureDomain = new BLFormSureDomain(self.Params, db);
                psBLFormSureDomain.ChkSureSellGet(EnumFormSureType.fs_Get, id, self.GetDate, strComment);

                //提交事务
                db.Commit();
            }
        }

        #endregion

        #region 整单收货

        /// <summary>
        /// 收货执行数据
        /// </summary>
        /// <returns>返回列名</returns>       
        [ApiAttr("business.weixin.cashier.sellget.fields.get", "发货收货字段列查询")]
        public CloudDataEntity GetCashierSellGetFields()
        {
            // Nothing is read from the database here except the system parameters; the connection
            // below is opened but not queried.
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                // The client lays out the header panel from this list of field descriptors.
                List<CashierFieldsEntity> list = new List<CashierFieldsEntity>();

                // fromtype 1 entries are the shipping depot, receiving shop, bill number, comment
                // and express number, each with width 100. Their fieldid values use the 1001xx
                // series, matching fromtype 1.
                list.Add(new CashierFieldsEntity() { fromtype = 1, fieldid = "100101", fieldname = "setdepot", fieldlabel = "发货仓库", fieldwidth = 100 });
                list.Add(new CashierFieldsEntity() { fromtype = 1, fieldid = "100102", fieldname = "getdepot", fieldlabel = "收货店铺", fieldwidth = 100 });
                list.Add(new CashierFieldsEntity() { fromtype = 1, fieldid = "100103", fieldname = "bill", fieldlabel = "自编号", fieldwidth = 100 });
                list.Add(new CashierFieldsEntity() { fromtype = 1, fieldid = "100104", fieldname = "comment", fieldlabel = "备注", fieldwidth = 100 });
                list.Add(new CashierFieldsEntity() { fromtype = 1, fieldid = "100105", fieldname = "exp_number", fieldlabel = "快递单号", fieldwidth = 100 });

                // fromtype 2 entries carry no width. They are the shipped, scanned and difference
                // totals, and their fieldname values match the znums, d_znums and cy_znums columns
                // of the summary data.
                list.Add(new CashierFieldsEntity() { fromtype = 2, fieldid = "100201", fieldname = "znums", fieldlabel = "发货数量" });
                list.Add(new CashierFieldsEntity() { fromtype = 2, fieldid = "100202", fieldname = "d_znums", fieldlabel = "扫描数量" });
                list.Add(new CashierFieldsEntity() { fromtype = 2, fieldid = "100203", fieldname = "cy_znums", fieldlabel = "差异数量" });

                DbObject psSystemParams = self.SystemParams;
                // P1001314 selects the amount column. A blank value or '销售价' gives re_spsums; any
                // other value gives xpsums. Both use fieldid 100204, so the client always gets
                // exactly one amount slot.
                string isxsj = psSystemParams.GetString("P1001314");
                if (string.IsNullOrWhiteSpace(isxsj) || isxsj == "销售价")
                {
                    list.Add(new CashierFieldsEntity() { fromtype = 2, fieldid = "100204", fieldname = "re_spsums", fieldlabel = "销售金额" });
                }
                else
                {
                    list.Add(new CashierFieldsEntity() { fromtype = 2, fieldid = "100204", fieldname = "xpsums", fieldlabel = "现价金额" });
                }

                // fromtype 3 entries are audit fields: names have width 45 and dates have width
                // 55. The creator and posting-user pairs come first.
                list.Add(new CashierFieldsEntity() { fromtype = 3, fieldid = "100301", fieldname = "cr_name", fieldlabel = "创建人", fieldwidth = 45 });
                list.Add(new CashierFieldsEntity() { fromtype = 3, fieldid = "100302", fieldname = "cr_date", fieldlabel = "创建时间", fieldwidth = 55 });
                list.Add(new CashierFieldsEntity() { fromtype = 3, fieldid = "100303", fieldname = "sure_name", fieldlabel = "登账人", fieldwidth = 45 });
                list.Add(new CashierFieldsEntity() { fromtype = 3, fieldid = "100304", fieldname = "sure_date", fieldlabel = "登账时间", fieldwidth = 55 });

                // The receiver name and receipt time close the list, matching getsure_name and
                // getsure_date in the data.
                list.Add(new CashierFieldsEntity() { fromtype = 3, fieldid = "100305", fieldname = "getsure_name", fieldlabel = "收货人", fieldwidth = 45 });
                list.Add(new CashierFieldsEntity() { fromtype = 3, fieldid = "100306", fieldname = "getsure_date", fieldlabel = "收货时间", fieldwidth = 55 });

                // The list is serialized in insertion order, which fixes the order in which the
                // client shows these fields.
                result.Data = JsonHelper.ModelToJson(list);
            }

            return result;
        }

        /// <summary>
        /// 获取查询数据
        /// </summary>
        /// <returns>返回数据</returns>
        [ApiAttr("business.weixin.cashier.sellget.item.get", "查询发货收货数据")]
        public CloudDataEntity GetCashierSellGetData()
        {
            // This method returns one page of shipments awaiting receipt, along with the page
            // count.
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                string depotId = self.Depot_Id;
                // The current depot is required; an empty depot stops the request before any query
                // runs.
                self.CheckStringParams("店铺编号", depotId, true, RetCodeDefine.Bus_ParamsNullError);

                DASell DASell = new DASell();

                DbPageTable pageTable = new DbPageTable();

                DbObject psSystemParams = self.SystemParams;
                // P1001302 is the page size. A value of 0 falls back to 20, while any nonzero
                // value, including a negative one, is used as is.
                int pageSize = psSystemParams.GetInt32("P1001302");
                if (pageSize == 0)
                {
                    pageSize = 20;
                }

                // pageindex is passed to DASell unchanged, unlike GetSellInfo, which adds one to
                // its page value.
                int pageIndex = self.Get("pageindex").ToInt32();

                pageTable.PageIndex = pageIndex;
                pageTable.PageSize = pageSize;

                BLPubWeixin pubcommon = new BLPubWeixin();
                // This runs before UserId is set and before DASell reads self.Params, so whatever
                // it does to the parameters applies to the query.
                pubcommon.ReturnExactParams(self.Params);

                // byemp switches the user filter that DASell receives through Params. True uses
                // the employeid value from the user info; false uses userid_auto.
                bool byemp = self.Get("byemp").ToBool();
                if (byemp)
                {
                    self.Params.UserId = self.Params.UserInfo.GetString("employeid");
                }
                else
                {
                    self.Params.UserId = self.Params.UserInfo.GetString("userid_auto");
                }

                // The system parameters are passed along with Params, so DASell can apply the same
                // price-mode setting when it builds the amounts.
                pageTable = DASell.GetCashierSellGetData(db, pageTable, psSystemParams, self.Params);

                result.Data = pageTable.ToJson();
                // Ceiling division gives the page count. With a page size of 20 and 41 rows: (41 +
                // 19) / 20 = 3. With 0 rows the result is 0 pages.
                result.RecordCount = (pageTable.RecordCount + pageSize - 1) / pageSize;
            }

            return result;
        }

        /// <summary>
        /// 收货明细字段
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.cashier.sellget.fields.sub.get", "获取发货收货明细表格字段")]
        public CloudDataEntity GetCashierSellGetSubFields()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                // Loads the price-visibility flags for the platform user behind the login. Only
                // byviewprice is read below, where it controls the settlement-price columns.
                DbObject user = db.QueryItem("SELECT TOP 1 a.byviewcost,a.byviewprice FROM dbo.plat_user AS a WHERE a.id = @user_id", new { user_id = self.UserInfo.GetString("system_user_id") });

                List<CashierSubFieldsEntity> list = new List<CashierSubFieldsEntity>();


                // filter_group picks the grouping level. The three blocks test distinct values, so
                // at most one of them adds columns; any other value leaves the list empty.
                if (self.Params.Get("filter_group").Value == "款式")
                {
                    // In the style grouping, the image, style id and style name columns are all
                    // clickable. In the colour and size groupings only the image column is.
                    list.Add(new CashierSubFieldsEntity() { Name = "图片", Width = 60, Field = "image_url", Click = true, Fixed = true, Type = "image" });
                    list.Add(new CashierSubFieldsEntity() { Name = "款式编号", Width = 130, Field = "styleid", Click = true, Sort = true, Fixed = true, Level = "款式", Align = "left" });
                    list.Add(new CashierSubFieldsEntity() { Name = "款式名称", Width = 130, Field = "style_name", Click = true, Sort = true, Fixed = true, Level = "款式", Align = "left" });
                    // The quantity columns are sortable, and Sort_Name equals Field, so sorting
                    // uses the same column that is displayed.
                    list.Add(new CashierSubFieldsEntity() { Name = "数量", Width = 65, Field = "nums", Click = false, Sort = true, Sort_Name = "nums" });
                    list.Add(new CashierSubFieldsEntity() { Name = "扫描数", Width = 65, Field = "d_nums", Click = false, Sort = true, Sort_Name = "d_nums" });
                    list.Add(new CashierSubFieldsEntity() { Name = "差异数", Width = 65, Field = "cy_nums", Click = false, Sort = true, Sort_Name = "cy_nums" });

                    // The same P1001314 rule as the header fields applies here. A blank value or
                    // '销售价' shows the sale price and amount; any other value shows the current
                    // price and amount.
                    DbObject psSystemParams = self.SystemParams;
                    string isxsj = psSystemParams.GetString("P1001314");
                    if (string.IsNullOrWhiteSpace(isxsj) || isxsj == "销售价")
                    {
                        list.Add(new CashierSubFieldsEntity() { Name = "销售价", Width = 90, Field = "re_s_price", Click = false, Sort = true, Sort_Name = "re_s_price" });
                        list.Add(new CashierSubFieldsEntity() { Name = "销售金额", Width = 110, Field = "re_spsums", Click = false, Sort = true, Sort_Name = "re_spsums" });
                    }
                    else
                    {
                        list.Add(new CashierSubFieldsEntity() { Name = "现价", Width = 90, Field = "x_price", Click = false, Sort = true, Sort_Name = "x_price" });
                        list.Add(new CashierSubFieldsEntity() { Name = "现价金额", Width = 110, Field = "xpsums", Click = false, Sort = true, Sort_Name = "xpsums" });

                        // Settlement price and amount appear only in current-price mode, and only
                        // when the user's byviewprice flag is true. In sale-price mode they never
                        // appear, whatever the flag.
                        if (user.GetBoolean("byviewprice"))
                        {
                            list.Add(new CashierSubFieldsEntity() { Name = "结算价", Width = 90, Field = "s_price", Click = false, Sort = true, Sort_Name = "s_price" });
                            list.Add(new CashierSubFieldsEntity() { Name = "结算金额", Width = 110, Field = "spsums", Click = false, Sort = true, Sort_Name = "spsums" });
                        }
                    }
                }
                // The colour grouping adds colour id and name at level 颜色 after the style columns.
                // Its quantity and price columns follow the style grouping exactly.
                if (self.Params.Get("filter_group").Value == "款色")
                {
                    list.Add(new CashierSubFieldsEntity() { Name = "图片", Width = 60, Field = "image_url", Click = true, Fixed = true, Type = "image" });
                    list.Add(new CashierSubFieldsEntity() { Name = "款式编号", Width = 130, Field = "styleid", Click = false, Sort = true, Fixed = true, Level = "款式", Align = "left" });
                    list.Add(new CashierSubFieldsEntity() { Name = "款式名称", Width = 130, Field = "style_name", Click = false, Sort = true, Fixed = true, Level = "款式", Align = "left" });
                    list.Add(new CashierSubFieldsEntity() { Name = "颜色编号", Width = 77, Field = "colorid", Click = false, Sort = true, Fixed = true, Level = "颜色", Align = "left" });
                    list.Add(new CashierSubFieldsEntity() { Name = "颜色名称", Width = 77, Field = "color_name", Click = false, Sort = true, Fixed = true, Level = "颜色", Align = "left" });
                    list.Add(new CashierSubFieldsEntity() { Name = "数量", Width = 65, Field = "nums", Click = false, Sort = true, Sort_Name = "nums" });
                    list.Add(new CashierSubFieldsEntity() { Name = "扫描数", Width = 65, Field = "d_nums", Click = false, Sort = true, Sort_Name = "d_nums" });
                    list.Add(new CashierSubFieldsEntity() { Name = "差异数", Width = 65, Field = "cy_nums", Click = false, Sort = true, Sort_Name = "cy_nums" });


                    DbObject psSystemParams = self.SystemParams;
                    string isxsj = psSystemParams.GetString("P1001314");
                    if (string.IsNullOrWhiteSpace(isxsj) || isxsj == "销售价")
                    {
                        list.Add(new CashierSubFieldsEntity() { Name = "销售价", Width = 90, Field = "re_s_price", Click = false, Sort = true, Sort_Name = "re_s_price" });
                        list.Add(new CashierSubFieldsEntity() { Name = "销售金额", Width = 110, Field = "re_spsums", Click = false, Sort = true, Sort_Name = "re_spsums" });
                    }
                    else
                    {
                        list.Add(new CashierSubFieldsEntity() { Name = "现价", Width = 90, Field = "x_price", Click = false, Sort = true, Sort_Name = "x_price" });
                        list.Add(new CashierSubFieldsEntity() { Name = "现价金额", Width = 110, Field = "xpsums", Click = false, Sort = true, Sort_Name = "xpsums" });

                        if (user.GetBoolean("byviewprice"))
                        {
                            list.Add(new CashierSubFieldsEntity() { Name = "结算价", Width = 90, Field = "s_price", Click = false, Sort = true, Sort_Name = "s_price" });
                            list.Add(new CashierSubFieldsEntity() { Name = "结算金额", Width = 110, Field = "spsums", Click = false, Sort = true, Sort_Name = "spsums" });
                        }
                    }
                }
                // The size grouping adds colour and sizeid columns. Its list carries the scanned
                // and difference counts without the 数量 column that the other two groupings add.
                if (self.Params.Get("filter_group").Value == "款号")
                {
                    list.Add(new CashierSubFieldsEntity() { Name = "图片", Width = 60, Field = "image_url", Click = true, Fixed = true, Type = "image" });
                    list.Add(new CashierSubFieldsEntity() { Name = "款式编号", Width = 130, Field = "styleid", Click = false, Sort = true, Fixed = true, Level = "款式", Align = "left" });
                    list.Add(new CashierSubFieldsEntity() { Name = "款式名称", Width = 130, Field = "style_name", Click = false, Sort = true, Fixed = true, Level = "款式", Align = "left" });
                    list.Add(new CashierSubFieldsEntity() { Name = "颜色编号", Width = 77, Field = "colorid", Click = false, Sort = true, Fixed = true, Level = "颜色", Align = "left" });
                    list.Add(new CashierSubFieldsEntity() { Name = "颜色名称", Width = 77, Field = "color_name", Click = false, Sort = true, Fixed = true, Level = "颜色", Align = "left" });
                    list.Add(new CashierSubFieldsEntity() { Name = "尺码", Width = 60, Field = "sizeid", Click = false, Sort = true, Fixed = true, Align = "left" });
                    list.Add(new CashierSubFieldsEntity() { Name = "扫描数", Width = 65, Field = "d_nums", Click = false, Sort = true, Sort_Name = "d_nums" });
                    list.Add(new CashierSubFieldsEntity() { Name = "差异数", Width = 65, Field = "cy_nums", Click = false, Sort = true, Sort_Name = "cy_nums" });

                    // Price columns for the size grouping follow the same P1001314 and byviewprice
                    // rules as the other two groupings.
                    DbObject psSystemParams = self.SystemParams;
                    string isxsj = psSystemParams.GetString("P1001314");
                    if (string.IsNullOrWhiteSpace(isxsj) || isxsj == "销售价")
                    {
                        list.Add(new CashierSubFieldsEntity() { Name = "销售价", Width = 90, Field = "re_s_price", Click = false, Sort = true, Sort_Name = "re_s_price" });
                        list.Add(new CashierSubFieldsEntity() { Name = "销售金额", Width = 110, Field = "re_spsums", Click = false, Sort = true, Sort_Name = "re_spsums" });
                    }
                    else
                    {
                        list.Add(new CashierSubFieldsEntity() { Name = "现价", Width = 90, Field = "x_price", Click = false, Sort = true, Sort_Name = "x_price" });
                        list.Add(new CashierSubFieldsEntity() { Name = "现价金额", Width = 110, Field = "xpsums", Click = false, Sort = true, Sort_Name = "xpsums" });

                        if (user.GetBoolean("byviewprice"))
                        {
                            list.Add(new CashierSubFieldsEntity() { Name = "结算价", Width = 90, Field = "s_price", Click = false, Sort = true, Sort_Name = "s_price" });
                            list.Add(new CashierSubFieldsEntity() { Name = "结算金额", Width = 110, Field = "spsums", Click = false, Sort = true, Sort_Name = "spsums" });
                        }
                    }
                }

                // An empty list, meaning filter_group matched none of the three values, triggers
                // ShowRaiseMessage with a message about unconfigured columns.
                if (list.Count <= 0)
                {
                    self.ShowRaiseMessage("未配置汇总表格数据列！");
                }
                // Column order in the JSON follows insertion order: fixed identity columns, then
                // quantities, then prices.
                result.Data = JsonHelper.ModelToJson(list);
            }
            return result;
        }

        /// <summary>
        /// 获取发货收货明细数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.cashier.sellget.data.sub.get", "获取发货收货明细表格数据")]
        public CloudDataEntity GetCashierSellGetSubInfo()
        {
            // Returns one page of detail lines for one shipment, with image paths resolved to full
            // URLs.
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DASell DASell = new DASell();
                DbPageTable pageTable = new DbPageTable();

                string id = self.Get("id").Value;
                // The document id is required; an empty id is rejected before paging is set up.
                self.CheckStringParams("单据编号", id, true, RetCodeDefine.Bus_ParamsNullError);

                DbObject psSystemParams = self.SystemParams;
                // Same page-size rule as the summary query: a value of 0 becomes 20.
                int pageSize = psSystemParams.GetInt32("P1001302");
                if (pageSize == 0)
                {
                    pageSize = 20;
                }
                int pageIndex = self.Get("pageindex").ToInt32();


                pageTable.PageIndex = pageIndex;
                pageTable.PageSize = pageSize;

                // Filtering by id happens inside DASell through self.Params; the page table comes
                // back with rows and the total row count.
                pageTable = DASell.GetCashierSellGetSubInfo(db, pageTable, self.Params);

                DbArray SubList = pageTable.Data;

                foreach (DbObject Sub in SubList)
                {

                    // Only non-empty, non-null image_url values get the UpdateUrl and styleimage
                    // prefix, so rows without an image keep their empty value instead of a bare
                    // folder path.
                    if (Sub.GetString("image_url") != "" && Sub.GetString("image_url") != null)
                    {
                        string image_url = ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + Sub.GetString("image_url");
                        Sub.Set("image_url", image_url);
                    }
                }

                result.Data = pageTable.ToJson();
                // This is a page count, not a row count. For example, 25 lines with a page size of
                // 20 give (25 + 19) / 20 = 2.
                result.RecordCount = (pageTable.RecordCount + pageSize - 1) / pageSize;
            }

            return result;
        }

        /// <summary>
        /// 按单查询发货收货
        /// </summary>
        /// <returns>返回对象</returns>
        [ApiAttr("business.weixin.cashier.sellget.byid.get", "按单查询发货收货主单数据")]
        public CloudDataEntity GetCashierIndentById()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                //获取单据编号
                string id = self.Get("id").Value;
                // The id is required; it is bound as the @id parameter rather than concatenated
                // into the SQL.
                self.CheckStringParams("单据编号", id, true, RetCodeDefine.Bus_ParamsNullError);

                StringBuilder sql = new StringBuilder();

                // Builds one summary row for the shipment in #temp. Header columns use MAX, which
                // is harmless because a.id is the grouping key. Line totals use SUM over
                // u_sellsub: znums = Σnums, xpsums = Σ(x_price × nums), spsums = Σ(s_price ×
                // nums). For example, 3 pieces at 100 plus 2 at 50 gives znums 5 and xpsums 400.
                // states reduces get_sure to 0 or 1. The detail join is LEFT, so a shipment
                // without lines still yields a row, with NULL sums. The depot joins are INNER, so
                // a missing depot yields no row. The initial DROP clears any #temp already on the
                // connection.
                sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp;
SELECT CAST(a.id AS VARCHAR(100)) AS id,
       MAX(CASE WHEN a.get_sure = 0 THEN 0 ELSE 1 END) AS states,
       MAX(a.chk_sure) AS chk_sure,
       MAX(a.chk_date) AS chk_date,
       MAX(a.sure) AS sure,
       MAX(a.sure_date) AS sure_date,
       --MAX(a.set_date) AS set_date,
       MAX(a.selltype) AS selltype,
       MAX(a.code) AS code,
       MAX(a.bill) AS bill,
       MAX(CONVERT(VARCHAR(10), a.set_date, 126)) AS set_date,
       MAX(CAST(c.merchant_id AS VARCHAR(100))) AS setmerchant_id,
       MAX(CAST(a.setdepot_id AS VARCHAR(100))) AS setdepot_id,
       MAX(c.depotid) AS setdepotid,
       MAX(c.s_name) AS setdepot_name,
       MAX(d.depotid) AS depotid,
       MAX(d.s_name) AS depot_name,
       MAX('【' + c.depotid + '】' + c.s_name) AS setdepot,
       MAX('【' + d.depotid + '】' + d.s_name) AS getdepot,
       MAX(a.comment) AS comment,
       SUM(b.nums) AS znums,
       SUM(b.x_price * b.nums) AS xpsums,
       SUM(b.s_price * b.nums) AS spsums,
       MAX(e.exp_number) AS exp_number
INTO #temp
FROM dbo.u_sell AS a
LEFT JOIN dbo.u_sellsub AS b ON a.id = b.code
INNER JOIN dbo.b_depot AS c ON a.setdepot_id = c.id
INNER JOIN dbo.b_depot AS d ON a.depot_id = d.id
LEFT JOIN dbo.u_logistics AS e ON a.id = e.code
WHERE a.id = @id
GROUP BY a.id");
                // P1001314 decides whether the batch adds the sale-price amount column before the
                // final SELECT.
                DbObject psSystemParams = self.SystemParams;
                string isxsj = psSystemParams.GetString("P1001314");
                if (string.IsNullOrWhiteSpace(isxsj) || isxsj == "销售价")
                {
                    // Adds re_spsums. For each line, the follow price s_price is used when one
                    // exists for the receiving depot, style and colour with d_type '1' and is
                    // nonzero; otherwise x_price is used. The price is multiplied by nums and
                    // rounded to 2 places, then summed per shipment. For example, 3 pieces with a
                    // follow price of 80 plus 2 pieces with no follow price at x_price 100 give
                    // 240 + 200 = 440. Lines without a b_clothing match are left out by the inner
                    // join.
                    sql.AppendLine(@"
ALTER TABLE #temp ADD re_spsums DECIMAL(18, 6)

UPDATE t1 SET t1.re_spsums = t2.re_spsums
FROM #temp AS t1
INNER JOIN (
    SELECT a.id,SUM(CAST(CASE WHEN ISNULL(d.s_price, 0) != 0 THEN d.s_price ELSE b.x_price END * b.nums AS DECIMAL(18, 2))) AS re_spsums 
    FROM dbo.u_sell AS a
    INNER JOIN dbo.u_sellsub AS b ON a.id = b.code
    INNER JOIN dbo.b_clothing AS c ON c.id = b.clothing_id
    LEFT JOIN dbo.s_followpricestyc AS d ON d.depot_id = a.depot_id AND d.style_id = c.style_id AND d.color_id = c.color_id AND d.d_type = '1'
	INNER JOIN #temp AS e ON a.id = e.id
    GROUP BY a.id
) AS t2 ON t1.id = t2.id

SELECT * FROM #temp");


                    // The whole batch runs as one command, so #temp lives through every statement.
                    // The single id parameter serves @id in both the build and the update.
                    result.Data = JsonHelper.ModelToJson(db.QueryItem(sql.ToString(), new object[] { new { id = id } }));
                }
                else
                {
                    // Current-price mode only selects #temp, so the returned row has no re_spsums
                    // column.
                    sql.AppendLine(@"SELECT * FROM #temp");


                    // QueryItem gives a single row. A shipment dropped by the inner depot joins
                    // produces no row for the client.
                    result.Data = JsonHelper.ModelToJson(db.QueryItem(sql.ToString(), new object[] { new { id = id } }));
                }

            }

            return result;
        }
        #endregion

        #region 扫描生成退货发差异单

        /// <summary>
        /// 读取发货明细到扫描数量
        /// </summary>
        [ApiAttr("business.weixin.cashier.read.sell.tmtake.get", "读取发货明细到扫描数量")]
        public void ReadSellToGet()
        {
            string id = self.Get("id").Value;
            // The shipment id is required before the connection is opened.
            self.CheckStringParams("发货单号", id, true, RetCodeDefine.Bus_ParamsNullError);

            using (DbBase db = self.GetDbBase())
            {
                DASell DASell = new DASell();

                // Per its endpoint description, this copies the shipment's detail quantities into
                // the scanned quantities. No transaction is started at this level.
                DASell.ReadSellToGet(db, id);
            }
        }

        /// <summary>
        /// 按收货数量生成退货发差异单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.cashier.sellget.cynums.add", "按收货数量生成退货发差异单")]
        public CloudDataEntity GetCashierSellGetCyForm()
        {
            // Result Data is the new discrepancy document's code, not its id.
            CloudDataEntity result = new CloudDataEntity();

            string id = self.Get("id").Value;
            // The id must be present before any lookup is made.
            self.CheckStringParams("发货单号", id, true, RetCodeDefine.Bus_ParamsNullError);

            using (DbBase db = self.GetDbBase())
            {
                DASell DASell = new DASell();

                // unSureCheckform requires the returned shipment to exist, to be confirmed (sure ≠
                // 0), and to be received (get_sure ≠ 0). Any failure throws before staging begins.
                DbObject obj = DASell.GetSellBill(db, id);

                //检查单据状态
                unSureCheckform(obj);

                //插入临时表
                string myOriginId = DASell.InsertCyTemptable(db, id);

                //是否有数据返回
                if (!DASell.ExistsCy(db, myOriginId))
                {
                    // InsertCyTemptable staged the difference rows under the returned key
                    // myOriginId, and ExistsCy checks that key. A shipment whose scans match
                    // exactly stops here, before a form number is taken.
                    throw new ResultException("不存在差异明细，不用生成差异单据！");
                }

                // A repeat run is refused when DASell reports that a discrepancy document already
                // exists for this shipment id, so each shipment gets at most one.
                if (DASell.ExistsOutindetnSetCy(db, id))
                {
                    throw new ResultException("已生成差异处理单据，不允许此操作！");
                }

                DASystemFormBill DASystemFormBill = new DASystemFormBill();
                // The new document id is generated up front because both GetID and every insert
                // below need it.
                string myId = this.self.NewId;
                string snNo = this.self.UserInfo.GetString("userid_auto");
                string snName = this.self.UserInfo.GetString("username");
                // GetID issues an ft_OutindentSet number from the user number and the new id.
                // formNo is used as both code and bill.
                string formNo = DASystemFormBill.GetID(db, EnumFormType.ft_OutindentSet, snNo, myId);

                // The checks, staging and number allocation above run outside the transaction.
                // Only the header insert, the row inserts and the summary update are covered by
                // it.
                db.BeginTransaction();

                #region 增加默认值
                int i_close = 0;
                int bymoney = 0;
                int states = 0;
                string inout_type = "发收差异";
                // chk_date copies the shipment's getsure_date, so the discrepancy document's check
                // date is the original receipt time, not the current time.
                object chk_date = obj.GetValue("getsure_date");

                #endregion

                // The header links back to the shipment through cz_id and cz_code, and copies both
                // merchant/depot pairs so the document runs between the same two parties.
                // settle_id is -1, and the close, money, state and loss flags all start at 0.
                var strbill = new
                {
                    id = myId,
                    i_close = i_close,
                    code = formNo,
                    bill = formNo, //商家制定后可以为空，如为空会取code值
                    inout_type = inout_type,
                    settle_id = -1,
                    cz_id = id,
                    cz_code = obj.GetString("code"),
                    merchant_id = obj.GetString("merchant_id"),
                    depot_id = obj.GetString("depot_id"),
                    setdepot_id = obj.GetString("setdepot_id"),
                    setmerchant_id = obj.GetString("setmerchant_id"),
                    set_date = this.self.GetDate,
                    chk_date = chk_date,
                    date = this.self.GetDate,
                    comment = "发货单[" + obj.GetString("code") + "]收货差异处理",

                    bymoney = bymoney,
                    states = states,
                    i_lose = 0,
                    cr_date = this.self.GetDate,

                    sn_no = snNo,
                    sn_name = snName
                };

                // The header row is inserted into u_outindentset from strbill. The row inserts
                // that follow carry strbill.id and run after it.
                this.self.TableInsert(db, "u_outindentset", strbill);

                // Style rows, then detail rows, are taken from the staged set under myOriginId and
                // attached to the new document.
                DASell.InsertOutindetnSetStyle(db, myOriginId, strbill.id);

                DASell.InsertOutindetnSetSub(db, myOriginId, strbill.id);

                // The summary update runs last, after both row sets exist.
                DASell.UpdateOutindetnSetSummanry(db, strbill.id);

                // The generated form number is returned to the client once the inserts are done;
                // Commit on the next line makes the document permanent.
                result.Data = strbill.code;

                db.Commit();
            }

            return result;
        }
        #endregion

        #region 合单收货

        /// <summary>
        /// 收货执行数据
        /// </summary>
        /// <returns>返回列名</returns>       
        [ApiAttr("business.weixin.cashier.selljhget.fields.get", "合单收货字段列查询")]
        public CloudDataEntity GetCashierSellJhGetFields()
        {
            // This builds the same field list as GetCashierSellGetFields, for the merged-shipment
            // receipt screen.
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                List<CashierFieldsEntity> list = new List<CashierFieldsEntity>();

                // fromtype 1 header fields have width 100, in the same order and with the same
                // fieldids as the single-shipment list.
                list.Add(new CashierFieldsEntity() { fromtype = 1, fieldid = "100101", fieldname = "setdepot", fieldlabel = "发货仓库", fieldwidth = 100 });
                list.Add(new CashierFieldsEntity() { fromtype = 1, fieldid = "100102", fieldname = "getdepot", fieldlabel = "收货店铺", fieldwidth = 100 });
                list.Add(new CashierFieldsEntity() { fromtype = 1, fieldid = "100103", fieldname = "bill", fieldlabel = "自编号", fieldwidth = 100 });
                list.Add(new CashierFieldsEntity() { fromtype = 1, fieldid = "100104", fieldname = "comment", fieldlabel = "备注", fieldwidth = 100 });
                list.Add(new CashierFieldsEntity() { fromtype = 1, fieldid = "100105", fieldname = "exp_number", fieldlabel = "快递单号", fieldwidth = 100 });

                // fromtype 2 total fields carry no width; their names match the znums, d_znums and
                // cy_znums summary columns.
                list.Add(new CashierFieldsEntity() { fromtype = 2, fieldid = "100201", fieldname = "znums", fieldlabel = "发货数量" });
                list.Add(new CashierFieldsEntity() { fromtype = 2, fieldid = "100202", fieldname = "d_znums", fieldlabel = "扫描数量" });
                list.Add(new CashierFieldsEntity() { fromtype = 2, fieldid = "100203", fieldname = "cy_znums", fieldlabel = "差异数量" });

                DbObject psSystemParams = self.SystemParams;
                // Same rule as before: a blank value or '销售价' gives re_spsums, any other value
                // gives xpsums, both under fieldid 100204.
                string isxsj = psSystemParams.GetString("P1001314");
                if (string.IsNullOrWhiteSpace(isxsj) || isxsj == "销售价")
                {
                    list.Add(new CashierFieldsEntity() { fromtype = 2, fieldid = "100204", fieldname = "re_spsums", fieldlabel = "销售金额" });
                }
                else
                {
                    list.Add(new CashierFieldsEntity() { fromtype = 2, fieldid = "100204", fieldname = "xpsums", fieldlabel = "现价金额" });
                }

                // fromtype 3 audit fields: names have width 45 and dates have width 55.
                list.Add(new CashierFieldsEntity() { fromtype = 3, fieldid = "100301", fieldname = "cr_name", fieldlabel = "创建人", fieldwidth = 45 });
                list.Add(new CashierFieldsEntity() { fromtype = 3, fieldid = "100302", fieldname = "cr_date", fieldlabel = "创建时间", fieldwidth = 55 });
                list.Add(new CashierFieldsEntity() { fromtype = 3, fieldid = "100303", fieldname = "sure_name", fieldlabel = "登账人", fieldwidth = 45 });
                list.Add(new CashierFieldsEntity() { fromtype = 3, fieldid = "100304", fieldname = "sure_date", fieldlabel = "登账时间", fieldwidth = 55 });

                list.Add(new CashierFieldsEntity() { fromtype = 3, fieldid = "100305", fieldname = "getsure_name", fieldlabel = "收货人", fieldwidth = 45 });
                list.Add(new CashierFieldsEntity() { fromtype = 3, fieldid = "100306", fieldname = "getsure_date", fieldlabel = "收货时间", fieldwidth = 55 });

                result.Data = JsonHelper.ModelToJson(list);
            }

            return result;
        }

        /// <summary>
        /// 获取查询数据
        /// </summary>
        /// <returns>返回数据</returns>
        [ApiAttr("business.weixin.cashier.selljhget.item.get", "查询合单收货数据")]
        public CloudDataEntity GetCashierSellJhGetData()
        {
            // Returns one page of merged shipments awaiting receipt, with the page count.
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                string depotId = self.Depot_Id;

                // The current depot is required before any query runs.
                self.CheckStringParams("店铺编号", depotId, true, RetCodeDefine.Bus_ParamsNullError);

                DASell DASell = new DASell();

                DbPageTable pageTable = new DbPageTable();

                DbObject psSystemParams = self.SystemParams;
                // P1001302 page size: 0 becomes 20, and any other value is used unchanged.
                int pageSize = psSystemParams.GetInt32("P1001302");
                if (pageSize == 0)
                {
                    pageSize = 20;
                }

                // pageindex passes through without adjustment.
                int pageIndex = self.Get("pageindex").ToInt32();

                pageTable.PageIndex = pageIndex;
                pageTable.PageSize = pageSize;

                BLPubWeixin pubcommon = new BLPubWeixin();
                // This runs before UserId is set and before the query reads Params, so its effect
                // on the parameters applies to the query.
                pubcommon.ReturnExactParams(self.Params);

                // byemp true filters by employeid; false filters by userid_auto. The choice
                // reaches DASell through Params.
                bool byemp = self.Get("byemp").ToBool();
                if (byemp)
                {
                    self.Params.UserId = self.Params.UserInfo.GetString("employeid");
                }
                else
                {
                    self.Params.UserId = self.Params.UserInfo.GetString("userid_auto");
                }

                // Uses the merged-shipment query rather than GetCashierSellGetData; the inputs and
                // the page-count handling are identical.
                pageTable = DASell.QueryCashierSellJhGetData(db, pageTable, psSystemParams, self.Params);

                result.Data = pageTable.ToJson();
                // Ceiling division: 61 rows with a page size of 20 give (61 + 19) / 20 = 4 pages.
                result.RecordCount = (pageTable.RecordCount + pageSize - 1) / pageSize;
            }

            return result;
        }

        /// <summary>
        /// 收货明细字段
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.cashier.selljhget.fields.sub.get", "获取合单收货明细表格字段")]
        public CloudDataEntity GetCashierSellJhGetSubFields()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                // Reads byviewprice for the platform user; it controls the settlement-price
                // columns in current-price mode.
                DbObject user = db.QueryItem("SELECT TOP 1 a.byviewcost,a.byviewprice FROM dbo.plat_user AS a WHERE a.id = @user_id", new { user_id = self.UserInfo.GetString("system_user_id") });
                List<CashierSubFieldsEntity> list = new List<CashierSubFieldsEntity>();


                // At most one of the three grouping blocks matches filter_group. An unmatched
                // value leaves the list empty, which triggers the message below.
                if (self.Params.Get("filter_group").Value == "款式")
                {
                    list.Add(new CashierSubFieldsEntity() { Name = "图片", Width = 60, Field = "image_url", Click = true, Fixed = true, Type = "image" });
                    list.Add(new CashierSubFieldsEntity() { Name = "款式编号", Width = 130, Field = "styleid", Click = true, Sort = true, Fixed = true, Level = "款式", Align = "left" });
                    list.Add(new CashierSubFieldsEntity() { Name = "款式名称", Width = 130, Field = "style_name", Click = true, Sort = true, Fixed = true, Level = "款式", Align = "left" });
                    list.Add(new CashierSubFieldsEntity() { Name = "数量", Width = 65, Field = "nums", Click = false, Sort = true, Sort_Name = "nums" });
                    list.Add(new CashierSubFieldsEntity() { Name = "扫描数", Width = 65, Field = "d_nums", Click = false, Sort = true, Sort_Name = "d_nums" });
                    list.Add(new CashierSubFieldsEntity() { Name = "差异数", Width = 65, Field = "cy_nums", Click = false, Sort = true, Sort_Name = "cy_nums" });

                    DbObject psSystemParams = self.SystemParams;
                    string isxsj = psSystemParams.GetString("P1001314");
                    // In sale-price mode, only the sale price and amount are listed, regardless of
                    // byviewprice.
                    if (string.IsNullOrWhiteSpace(isxsj) || isxsj == "销售价")
                    {
                        list.Add(new CashierSubFieldsEntity() { Name = "销售价", Width = 90, Field = "re_s_price", Click = false, Sort = true, Sort_Name = "re_s_price" });
                        list.Add(new CashierSubFieldsEntity() { Name = "销售金额", Width = 110, Field = "re_spsums", Click = false, Sort = true, Sort_Name = "re_spsums" });
                    }
                    else
                    {
                        list.Add(new CashierSubFieldsEntity() { Name = "现价", Width = 90, Field = "x_price", Click = false, Sort = true, Sort_Name = "x_price" });
                        list.Add(new CashierSubFieldsEntity() { Name = "现价金额", Width = 110, Field = "xpsums", Click = false, Sort = true, Sort_Name = "xpsums" });

                        // Settlement price and amount are added only when the user's byviewprice
                        // flag is true.
                        if (user.GetBoolean("byviewprice"))
                        {
                            list.Add(new CashierSubFieldsEntity() { Name = "结算价", Width = 90, Field = "s_price", Click = false, Sort = true, Sort_Name = "s_price" });
                            list.Add(new CashierSubFieldsEntity() { Name = "结算金额", Width = 110, Field = "spsums", Click = false, Sort = true, Sort_Name = "spsums" });
                        }
                    }
                }
                // The colour grouping adds colour id and name at level 颜色, with the same quantity
                // and price columns as the style grouping.
                if (self.Params.Get("filter_group").Value == "款色")
                {
                    list.Add(new CashierSubFieldsEntity() { Name = "图片", Width = 60, Field = "image_url", Click = true, Fixed = true, Type = "image" });
                    list.Add(new CashierSubFieldsEntity() { Name = "款式编号", Width = 130, Field = "styleid", Click = false, Sort = true, Fixed = true, Level = "款式", Align = "left" });
                    list.Add(new CashierSubFieldsEntity() { Name = "款式名称", Width = 130, Field = "style_name", Click = false, Sort = true, Fixed = true, Level = "款式", Align = "left" });
                    list.Add(new CashierSubFieldsEntity() { Name = "颜色编号", Width = 77, Field = "colorid", Click = false, Sort = true, Fixed = true, Level = "颜色", Align = "left" });
                    list.Add(new CashierSubFieldsEntity() { Name = "颜色名称", Width = 77, Field = "color_name", Click = false, Sort = true, Fixed = true, Level = "颜色", Align = "left" });
                    list.Add(new CashierSubFieldsEntity() { Name = "数量", Width = 65, Field = "nums", Click = false, Sort = true, Sort_Name = "nums" });
                    list.Add(new CashierSubFieldsEntity() { Name = "扫描数", Width = 65, Field = "d_nums", Click = false, Sort = true, Sort_Name = "d_nums" });
                    list.Add(new CashierSubFieldsEntity() { Name = "差异数", Width = 65, Field = "cy_nums", Click = false, Sort = true, Sort_Name = "cy_nums" });


                    DbObject psSystemParams = self.SystemParams;
                    string isxsj = psSystemParams.GetString("P1001314");
                    if (string.IsNullOrWhiteSpace(isxsj) || isxsj == "销售价")
                    {
                        list.Add(new CashierSubFieldsEntity() { Name = "销售价", Width = 90, Field = "re_s_price", Click = false, Sort = true, Sort_Name = "re_s_price" });
                        list.Add(new CashierSubFieldsEntity() { Name = "销售金额", Width = 110, Field = "re_spsums", Click = false, Sort = true, Sort_Name = "re_spsums" });
                    }
                    else
                    {
                        list.Add(new CashierSubFieldsEntity() { Name = "现价", Width = 90, Field = "x_price", Click = false, Sort = true, Sort_Name = "x_price" });
                        list.Add(new CashierSubFieldsEntity() { Name = "现价金额", Width = 110, Field = "xpsums", Click = false, Sort = true, Sort_Name = "xpsums" });

                        if (user.GetBoolean("byviewprice"))
                        {
                            list.Add(new CashierSubFieldsEntity() { Name = "结算价", Width = 90, Field = "s_price", Click = false, Sort = true, Sort_Name = "s_price" });
                            list.Add(new CashierSubFieldsEntity() { Name = "结算金额", Width = 110, Field = "spsums", Click = false, Sort = true, Sort_Name = "spsums" });
                        }
                    }
                }
                // The size grouping adds colour and sizeid columns, and lists scanned and
                // difference counts without the 数量 column.
                if (self.Params.Get("filter_group").Value == "款号")
                {
                    list.Add(new CashierSubFieldsEntity() { Name = "图片", Width = 60, Field = "image_url", Click = true, Fixed = true, Type = "image" });
                    list.Add(new CashierSubFieldsEntity() { Name = "款式编号", Width = 130, Field = "styleid", Click = false, Sort = true, Fixed = true, Level = "款式", Align = "left" });
                    list.Add(new CashierSubFieldsEntity() { Name = "款式名称", Width = 130, Field = "style_name", Click = false, Sort = true, Fixed = true, Level = "款式", Align = "left" });
                    list.Add(new CashierSubFieldsEntity() { Name = "颜色编号", Width = 77, Field = "colorid", Click = false, Sort = true, Fixed = true, Level = "颜色", Align = "left" });
                    list.Add(new CashierSubFieldsEntity() { Name = "颜色名称", Width = 77, Field = "color_name", Click = false, Sort = true, Fixed = true, Level = "颜色", Align = "left" });
                    list.Add(new CashierSubFieldsEntity() { Name = "尺码", Width = 60, Field = "sizeid", Click = false, Sort = true, Fixed = true, Align = "left" });
                    list.Add(new CashierSubFieldsEntity() { Name = "扫描数", Width = 65, Field = "d_nums", Click = false, Sort = true, Sort_Name = "d_nums" });
                    list.Add(new CashierSubFieldsEntity() { Name = "差异数", Width = 65, Field = "cy_nums", Click = false, Sort = true, Sort_Name = "cy_nums" });

                    DbObject psSystemParams = self.SystemParams;
                    string isxsj = psSystemParams.GetString("P1001314");
                    if (string.IsNullOrWhiteSpace(isxsj) || isxsj == "销售价")
                    {
                        list.Add(new CashierSubFieldsEntity() { Name = "销售价", Width = 90, Field = "re_s_price", Click = false, Sort = true, Sort_Name = "re_s_price" });
                        list.Add(new CashierSubFieldsEntity() { Name = "销售金额", Width = 110, Field = "re_spsums", Click = false, Sort = true, Sort_Name = "re_spsums" });
                    }
                    else
                    {
                        list.Add(new CashierSubFieldsEntity() { Name = "现价", Width = 90, Field = "x_price", Click = false, Sort = true, Sort_Name = "x_price" });
                        list.Add(new CashierSubFieldsEntity() { Name = "现价金额", Width = 110, Field = "xpsums", Click = false, Sort = true, Sort_Name = "xpsums" });

                        if (user.GetBoolean("byviewprice"))
                        {
                            list.Add(new CashierSubFieldsEntity() { Name = "结算价", Width = 90, Field = "s_price", Click = false, Sort = true, Sort_Name = "s_price" });
                            list.Add(new CashierSubFieldsEntity() { Name = "结算金额", Width = 110, Field = "spsums", Click = false, Sort = true, Sort_Name = "spsums" });
                        }
                    }
                }

                // An empty column list raises the same unconfigured-columns message as the
                // single-shipment version.
                if (list.Count <= 0)
                {
                    self.ShowRaiseMessage("未配置汇总表格数据列！");
                }
                result.Data = JsonHelper.ModelToJson(list);
            }
            return result;
        }

        /// <summary>
        /// 获取合单收货明细数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.cashier.selljhget.data.sub.get", "获取合单收货明细表格数据")]
        public CloudDataEntity GetCashierSellJhGetSubInfo()
        {
            // Returns one page of detail lines for a merged shipment.
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DASell DASell = new DASell();
                DbPageTable pageTable = new DbPageTable();

                string id = self.Get("id").Value;
                // The merged shipment id is required.
                self.CheckStringParams("合单发货单号", id, true, RetCodeDefine.Bus_ParamsNullError);

                DbObject psSystemParams = self.SystemParams;
                // A page size of 0 from P1001302 falls back to 20.
                int pageSize = psSystemParams.GetInt32("P1001302");
                if (pageSize == 0)
                {
                    pageSize = 20;
                }
                int pageIndex = self.Get("pageindex").ToInt32();


                pageTable.PageIndex = pageIndex;
                pageTable.PageSize = pageSize;

                // The merged-detail query reads the id and any filters from self.Params.
                pageTable = DASell.QueryCashierSellJhGetSubInfo(db, pageTable, self.Params);

                DbArray SubList = pageTable.Data;

                foreach (DbObject Sub in SubList)
                {

                    // Only rows with an image name get the full URL prefix; rows without one keep
                    // their empty value.
                    if (Sub.GetString("image_url") != "" && Sub.GetString("image_url") != null)
                    {
                        string image_url = ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + Sub.GetString("image_url");
                        Sub.Set("image_url", image_url);
                    }
                }

                result.Data = pageTable.ToJson();
                // Page count by ceiling division of the row total by the page size.
                result.RecordCount = (pageTable.RecordCount + pageSize - 1) / pageSize;
            }

            return result;
        }

        /// <summary>
        /// 按单查询合单收货
        /// </summary>
        /// <returns>返回对象</returns>
        [ApiAttr("business.weixin.cashier.selljhget.byid.get", "按单查询合单收货主单数据")]
        public CloudDataEntity GetCashierSellJhGetyId()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                //获取单据编号
                string id = self.Get("id").Value;
                // The merged shipment id is required and is bound as @id.
                self.CheckStringParams("合单发货单号", id, true, RetCodeDefine.Bus_ParamsNullError);

                StringBuilder sql = new StringBuilder();

                // Same summary batch as GetCashierIndentById, but over u_selljh and u_selljhsub.
                // It produces one row per merged document, with MAX for header columns and SUM for
                // znums, xpsums (Σ x_price × nums) and spsums (Σ s_price × nums). The LEFT detail
                // join keeps a document that has no lines; the INNER depot joins drop a document
                // whose depot is missing.
                sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp;
SELECT CAST(a.id AS VARCHAR(100)) AS id,
       MAX(CASE WHEN a.get_sure = 0 THEN 0 ELSE 1 END) AS states,
       MAX(a.chk_sure) AS chk_sure,
       MAX(a.chk_date) AS chk_date,
       MAX(a.sure) AS sure,
       MAX(a.sure_date) AS sure_date,
       --MAX(a.set_date) AS set_date,
       MAX(a.selltype) AS selltype,
       MAX(a.code) AS code,
       MAX(a.bill) AS bill,
       MAX(CONVERT(VARCHAR(10), a.set_date, 126)) AS set_date,
       MAX(CAST(c.merchant_id AS VARCHAR(100))) AS setmerchant_id,
       MAX(CAST(a.setdepot_id AS VARCHAR(100))) AS setdepot_id,
       MAX(c.depotid) AS setdepotid,
       MAX(c.s_name) AS setdepot_name,
       MAX(d.depotid) AS depotid,
       MAX(d.s_name) AS depot_name,
       MAX('【' + c.depotid + '】' + c.s_name) AS setdepot,
       MAX('【' + d.depotid + '】' + d.s_name) AS getdepot,
       MAX(a.comment) AS comment,
       SUM(b.nums) AS znums,
       SUM(b.x_price * b.nums) AS xpsums,
       SUM(b.s_price * b.nums) AS spsums,
       MAX(e.exp_number) AS exp_number
INTO #temp
FROM dbo.u_selljh AS a
LEFT JOIN dbo.u_selljhsub AS b ON a.id = b.code
INNER JOIN dbo.b_depot AS c ON a.setdepot_id = c.id
INNER JOIN dbo.b_depot AS d ON a.depot_id = d.id
LEFT JOIN dbo.u_logistics AS e ON a.id = e.code
WHERE a.id = @id
GROUP BY a.id");
                DbObject psSystemParams = self.SystemParams;
                string isxsj = psSystemParams.GetString("P1001314");
                // In sale-price mode, re_spsums is added using the same follow-price rule as the
                // single-shipment batch.
                if (string.IsNullOrWhiteSpace(isxsj) || isxsj == "销售价")
                {
                    // For each merged line, a nonzero follow price for the receiving depot, style
                    // and colour (d_type '1') wins; otherwise x_price is used. The price is
                    // multiplied by nums and rounded to 2 places. For example, 4 pieces at follow
                    // price 60 give 240.
                    sql.AppendLine(@"
ALTER TABLE #temp ADD re_spsums DECIMAL(18, 6)

UPDATE t1 SET t1.re_spsums = t2.re_spsums
FROM #temp AS t1
INNER JOIN (
    SELECT a.id,SUM(CAST(CASE WHEN ISNULL(d.s_price, 0) != 0 THEN d.s_price ELSE b.x_price END * b.nums AS DECIMAL(18, 2))) AS re_spsums 
    FROM dbo.u_selljh AS a
    INNER JOIN dbo.u_selljhsub AS b ON a.id = b.code
    INNER JOIN dbo.b_clothing AS c ON c.id = b.clothing_id
    LEFT JOIN dbo.s_followpricestyc AS d ON d.depot_id = a.depot_id AND d.style_id = c.style_id AND d.color_id = c.color_id AND d.d_type = '1'
	INNER JOIN #temp AS e ON a.id = e.id
    GROUP BY a.id
) AS t2 ON t1.id = t2.id

SELECT * FROM #temp");


                    result.Data = JsonHelper.ModelToJson(db.QueryItem(sql.ToString(), new object[] { new { id = id } }));
                }
                else
                {
                    // Current-price mode returns #temp as built, without re_spsums.
                    sql.AppendLine(@"SELECT * FROM #temp");


                    result.Data = JsonHelper.ModelToJson(db.QueryItem(sql.ToString(), new object[] { new { id = id } }));
                }

            }

            return result;
        }
        #endregion

        #region 合单收货扫描生成退货发差异单

        /// <summary>
        /// 合单收货读取发货明细到扫描数量
        /// </summary>
        [ApiAttr("business.weixin.cashier.read.selljh.tmtake.get", "读取合单收货明细到扫描数量")]
        public void ReadSellToSellJhGet()
        {
            string id = self.Get("id").Value;
            // The id is required before the connection is opened.
            self.CheckStringParams("发货单号", id, true, RetCodeDefine.Bus_ParamsNullError);

            using (DbBase db = self.GetDbBase())
            {
                DASell DASell = new DASell();

                // Per its endpoint description, this fills the scanned quantities from the merged
                // shipment's detail. No transaction is started here.
                DASell.ReadSellToSellJhGet(db, id);
            }
        }

        /// <summary>
        /// 合单收货按收货数量生成退货发差异单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.cashier.selljhget.cynums.add", "合单收货按收货数量生成退货发差异单")]
        public CloudDataEntity GetCashierSellJhGetCyForm()
        {
            // Result Data is the generated discrepancy document code.
            CloudDataEntity result = new CloudDataEntity();

            string id = self.Get("id").Value;
            self.CheckStringParams("合单发货单号", id, true, RetCodeDefine.Bus_ParamsNullError);

            using (DbBase db = self.GetDbBase())
            {
                DASell DASell = new DASell();

                // Loads the merged shipment header. unSureCheckform then requires it to exist, to
                // be confirmed (sure ≠ 0) and to be received (get_sure ≠ 0).
                DbObject obj = DASell.QuerySellJhGetBill(db, id);

                //检查单据状态
                unSureCheckform(obj);

                //插入临时表
                string myOriginId = DASell.InsertSellJhGetCyTemptable(db, id);

                //是否有数据返回
                if (!DASell.ExistsCy(db, myOriginId))
                {
                    // Staging under myOriginId produced no difference rows, so no document is
                    // created and no number is taken.
                    throw new ResultException("不存在差异明细，不用生成差异单据！");
                }

                // Refused when DASell already reports a discrepancy document for this merged id,
                // so the method cannot create a second one.
                if (DASell.ExistsOutindetnSetCy(db, id))
                {
                    throw new ResultException("已生成差异处理单据，不允许此操作！");
                }

                DASystemFormBill DASystemFormBill = new DASystemFormBill();
                string myId = this.self.NewId;
                string snNo = this.self.UserInfo.GetString("userid_auto");
                string snName = this.self.UserInfo.GetString("username");
                // The form number is drawn before the transaction begins; formNo is used as both
                // code and bill.
                string formNo = DASystemFormBill.GetID(db, EnumFormType.ft_OutindentSet, snNo, myId);

                // Only the header insert, the row inserts and the summary update run inside the
                // transaction.
                db.BeginTransaction();

                #region 增加默认值
                int i_close = 0;
                int bymoney = 0;
                int states = 0;
                string inout_type = "发收差异";
                // The check date is copied from the merged shipment's receipt time.
                object chk_date = obj.GetValue("getsure_date");

                #endregion

                // cz_id holds the merged shipment id and cz_code its code. The merchant and depot
                // pairs are copied from the merged header, and the flags start at 0 with settle_id
                // -1.
                var strbill = new
                {
                    id = myId,
                    i_close = i_close,
                    code = formNo,
                    bill = formNo, //商家制定后可以为空，如为空会取code值
                    inout_type = inout_type,
                    settle_id = -1,
                    cz_id = id,
                    cz_code = obj.GetString("code"),
                    merchant_id = obj.GetString("merchant_id"),
                    depot_id = obj.GetString("depot_id"),
                    setdepot_id = obj.GetString("setdepot_id"),
                    setmerchant_id = obj.GetString("setmerchant_id"),
                    set_date = this.self.GetDate,
                    chk_date = chk_date,
                    date = this.self.GetDate,
                    comment = "发货单[" + obj.GetString("code") + "]收货差异处理",

                    bymoney = bymoney,
                    states = states,
                    i_lose = 0,
                    cr_date = this.self.GetDate,

                    sn_no = snNo,
                    sn_name = snName
                };

                // The header goes in first; the style and detail inserts after it carry
                // strbill.id.
                this.self.TableInsert(db, "u_outindentset", strbill);

                // Style rows, then detail rows, are copied from the staged set keyed by
                // myOriginId.
                DASell.InsertOutindetnSetStyle(db, myOriginId, strbill.id);

                DASell.InsertOutindetnSetSub(db, myOriginId, strbill.id);

                // The summary update runs after both row sets are inserted.
                DASell.UpdateOutindetnSetSummanry(db, strbill.id);

                // The new form number is returned; Commit below makes it final.
                result.Data = strbill.code;

                db.Commit();
            }

            return result;
        }
        #endregion

        #region 合单收货账

        /// <summary>
        /// 合单收货账
        /// </summary>
        [ApiAttr("business.weixin.cashier.selljhget.states.edit", "合单收货确认")]
        public void EditSellJhGetStates()
        {
            //获取单据编号
            string id = self.Get("id").Value;
            // The id is required before any database work.
            self.CheckStringParams("收货单号", id, true, RetCodeDefine.Bus_ParamsNullError);
            // This default comment is used for the member shipments unless the request supplies a
            // comment.
            string strComment = "微信发货收货";
            //获取用户ID
            string userId = self.UserInfo.GetString("userid");
            //获取用户姓名
            string userName = self.UserInfo.GetString("username");
            // The login user is copied into Params, so DSSellJh and DSSell, both built from
            // Params, confirm as that user.
            self.Params.UserId = userId;
            self.Params.UserName = userName;
            // One connection and one transaction cover the merged confirmation and every member
            // confirmation, so they commit together.
            using (DbBase db = self.GetDbBase())
            {
                //开始事务
                db.BeginTransaction();
                // values here only collects the id and the confirmation date; the date is read
                // back for every GetSure call.
                DbObject values = new DbObject();
                values.Add(new KeyValue("id", id));


                // ckDate is the server date used when the request carries no date.
                DateTime ckDate = self.GetDate;
                if (ckDate.Year < 2000)
                    ckDate = self.GetDate;

                // A request date overrides the server date. It is stored as the raw string and
                // converted by values.GetDateTime when it is handed to each GetSure call.
                if (self.Params.CheckParameter("date"))
                {
                    values.Add(new KeyValue("date", self.Get("date").Value));
                }
                else
                {
                    values.Add(new KeyValue("date", ckDate));
                }

                // A request comment replaces the default, but only for the member shipment
                // confirmations; the merged confirmation always passes an empty comment.
                if (self.Params.CheckParameter("comment"))
                {
                    strComment = self.Get("comment").Value;
                }

                values.Add(new KeyValue("states", 2));

                DASell DASell = new DASell();

                // The member list is read before the merged document is confirmed. Each row's
                // cz_id names one member shipment.
                DbArray zdList = DASell.getSellJhList(db, id);

                DSSellJh DSSellJh = new DSSellJh(self.Params);
                // Confirms receipt of the merged document with the chosen date and an empty
                // comment.
                DSSellJh.GetSure(db, id, values.GetDateTime("date"), "");

                // A single DSSell instance, sharing the same Params, confirms every member
                // shipment.
                DSSell DSSell = new DSSell(self.Params);

                //真正审核合单下的发货单
                foreach (DbObject v in zdList)
                {
                    // Each member shipment id comes from the cz_id column of the merged detail
                    // list.
                    string zz_sellid = v.GetString("cz_id");
                    // Each member shipment is confirmed with the same date and comment and a
                    // trailing false argument. An empty member list means only the merged document
                    // is confirmed.
                    DSSell.GetSure(db, zz_sellid, values.GetDateTime("date"), strComment, false);
                }

                //提交事务
                db.Commit();
            }
        }

        /// <summary>
        /// Guard for discrepancy generation. The shipment must exist, sure must be nonzero, and
        /// get_sure must be nonzero. The first rule that fails throws a ResultException with its
        /// message, so later rules are not reached.
        /// </summary>
        private void unSureCheckform(DbObject obj)
        {
            if (obj == null)
                throw new ResultException("发货单不存在，不允许此操作！");

            // A shipment that has not been confirmed (sure = 0) cannot yet have a receipt
            // discrepancy.
            if (obj.GetInt32("sure") == 0)
                throw new ResultException("发货未确认，不允许此操作！");

            // get_sure = 0 means the shipment has not been received, so there are no received
            // quantities to compare.
            if (obj.GetInt32("get_sure") == 0)
                throw new ResultException("单据未收货，不允许此操作！");
        }

        /// <summary>
        /// Guard for receipt confirmation. The shipment must exist and sure must be nonzero, and
        /// getchk_sure must be zero or less. Note that it checks getchk_sure, where unSureCheckform
        /// checks get_sure.
        /// </summary>
        private void SureCheckform(DbObject obj)
        {
            if (obj == null)
                throw new ResultException("发货单不存在，不允许此操作！");

            // Receipt is blocked until the sender side has posted (sure ≠ 0).
            if (obj.GetInt32("sure") == 0)
                throw new ResultException("发货未登账，不允许此操作！");

            // A getchk_sure value above zero marks the shipment as already received, so a second
            // receipt is refused.
            if (obj.GetInt32("getchk_sure") > 0)
                throw new ResultException("发货单已收货，不允许此操作");
        }

        #endregion
    }
}
