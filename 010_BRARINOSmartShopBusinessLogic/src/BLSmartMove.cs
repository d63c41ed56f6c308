/*
 * Serves the API endpoints for multi-style, multi-store transfer bills kept in u_smart_move, with
 * their detail rows in u_smart_movesub, and for the move-plan and quota notices those bills
 * generate. Each endpoint reads its parameters from the request context self, opens a connection
 * with self.GetDbBase, hands queries and writes to DASmartMove, and returns a CloudDataEntity
 * whose Data is usually JSON text. Editing endpoints first call getstates, which opens its own
 * connection and lets only draft bills (states 0) through. Auditing sets states 1. Posting groups
 * the positive detail rows by sender and receiver depot, writes one notice per pair with style and
 * size rows, and sets states 2. The single-sure endpoints then check and post each generated
 * notice, recording the outcome on the reference row through UpdateRef.
 */
using Cloud.DataService.BusinessLogic;
using Cloud.Domain.BusinessLogic;
using Cloud.Domain.BusinessLogic.business;
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using BRARINO.SmartShop.DataAccess;
using System;
using System.Collections.Generic;
using System.Linq;
using Cloud.Public.BusinessLogic.domain;
using Cloud.Public.BusinessLogic.archives;
using Cloud.Public.BusinessLogic.system;
using Cloud.Public.Domain.styleprice;
using Cloud.Public.BusinessLogic.refbill;
using System.Text;
using Cloud.Public.Domain.business;

namespace BRARINO.SmartShop.BusinessLogic
{
    /// <summary>
    /// Every public method is an endpoint registered by the key in its ApiAttr. Per-request data
    /// comes from the inherited context self, so the class keeps no per-request fields; its only
    /// member data is the EARTH_RADIUS constant.
    /// </summary>
    [ApiAttr("多款多店调拨")]
    public class BLSmartMove : BaseBusiness
    {
        /// <summary>
        /// Radius in metres used by GetDistance, so every distance comes out in metres; AutoMove's
        /// log labels the value with 米. The number is the WGS-84 equatorial radius.
        /// </summary>
        const double EARTH_RADIUS = 6378137;

        #region 调拨列表 

        /// <summary>
        /// BRARINO.SmartShop:用于获取多款多店调拨单据分页列表
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartmove.bills.get", "多款多店调拨单据列表查询")]
        public CloudDataEntity GetBillListPager()
        {
            CloudDataEntity data = new CloudDataEntity();
            // The page table carries the page index and size into the data layer and brings the
            // page rows and total count back out.
            DbPageTable pagetable = new DbPageTable();

            using (
                var dbbase = self.GetDbBase())
            {
                var dabill = new DASmartMove();
                // Paging values come straight from the request; the filters travel separately in
                // self.Params.
                pagetable.PageIndex = self.Get("pageindex").ToInt32();
                pagetable.PageSize = self.Get("pagesize").ToInt32();
                // GetBillsPager receives the whole parameter set, so any filter the client sends
                // reaches the query. It returns the page table that is read below, replacing the
                // one built here.
                pagetable = dabill.GetBillsPager(dbbase, pagetable, self.Params);
            }

            // Data and RecordCount are read after the connection is disposed, from the table the
            // data layer returned.
            data.Data = JsonHelper.ModelTofastJSON(pagetable.Data);
            data.RecordCount = pagetable.RecordCount;
            return data;
        }

        /// <summary>
        /// BRARINO.SmartShop:用于获取多款多店调拨单据信息
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartmove.bill.get", "多款多店调拨单据查询")]
        public CloudDataEntity GetBillInfo()
        {
            CloudDataEntity data = new CloudDataEntity();
            // The bill id comes from the posted object, not from a plain query parameter.
            string id = self.GetDbObject.GetString("id");

            using (var dbbase = self.GetDbBase())
            {
                var dabill = new DASmartMove();
                // Header row of the transfer bill; it is serialized as it is, so a missing bill
                // becomes whatever ModelToJson makes of its result.
                DbObject db = dabill.GetBillInfo(dbbase, id);

                // The reply nests JSON text: "main" and "stylec" are each serialized on their own
                // and then the outer object is serialized again, so the client decodes "main" and
                // "stylec" a second time.
                DbObject obj = new DbObject();
                obj.Set("main", JsonHelper.ModelToJson(db));
                // Style-colour rows of the same bill, fetched on the same connection.
                obj.Set("stylec", JsonHelper.ModelToJson(dabill.QueryStylec(dbbase, id)));

                data.Data = JsonHelper.ModelToJson(obj);
            }
            return data;
        }

        /// <summary>
        /// BRARINO.SmartShop:用于多款多店调拨单据保存
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartmove.bill.save", "多款多店调拨单据保存")]
        public CloudDataEntity SaveBill()
        {
            CloudDataEntity data = new CloudDataEntity();

            using (var dbbase = self.GetDbBase())
            {
                var dabill = new DASmartMove();
                var danumber = new DASystemFormBill();

                string id = string.Empty;
                string code = string.Empty;

                DbObject dbp = self.GetDbObject;
                // An empty id means "create"; a non-empty id means "update the existing bill".
                id = dbp.GetString("id");
                code = dbp.GetString("code");
                // The two distribution types are stored on the header; StatesEdit later passes
                // them to the price lookups for the sending and receiving sides.
                int setdistype = dbp.GetInt32("setdistype");//发货仓发货类型
                int getdistype = dbp.GetInt32("getdistype");//收货仓发货类型
                string selltype = dbp.GetString("selltype");
                string salestype = dbp.GetString("salestype");
                string comment = dbp.GetString("comment");
                // Optional link to an order bill; it is stored only when a new bill is created.
                string indent_id = dbp.GetString("indent_id");//订货单id

                #region 明细检查
                // Update path: getstates throws "单据不存在" when the id matches no bill and rejects
                // any bill whose states is above 0.
                if (!string.IsNullOrEmpty(id))
                {
                    if (getstates("u_smart_move", id) > 0)
                    {
                        throw new Exception("非草稿状态的单不允许保存！");
                    }

                    // Only the editable header fields are changed on update; code, indent_id and
                    // the status flags keep their stored values.
                    dabill.UpdateBill(dbbase, new
                    {
                        setdistype = setdistype,
                        getdistype = getdistype,
                        selltype = selltype,
                        salestype = salestype,
                        comment = comment
                    }, id);
                }
                else
                {
                    // Create path: the new id is allocated first, because GetID ties the bill
                    // number it hands out to that id.
                    id = self.NewId;
                    // Bill number from the numbering service for the ft_msmartmove form type,
                    // issued under the current user.
                    code = danumber.GetID(dbbase, EnumFormType.ft_msmartmove, self.UserId, id);

                    // New bills start as drafts: states, sure and chk_sure are 0 and d_type is 0.
                    // A blank or whitespace indent_id is stored as null, so bills without an order
                    // link never hold an empty string.
                    var obj = new
                    {
                        id = id,
                        d_type = 0,
                        states = 0,
                        code = code,
                        setdistype = setdistype,
                        getdistype = getdistype,
                        selltype = selltype,
                        salestype = salestype,
                        cr_name = self.UserName,
                        cr_date = self.GetDate,
                        chk_sure = 0,
                        sure = 0,
                        comment = comment,
                        indent_id = string.IsNullOrWhiteSpace(indent_id) ? null : indent_id
                    };

                    // The header is written on its own, with no explicit transaction in this
                    // method.
                    dabill.SaveBill(dbbase, obj);
                }
                #endregion

                #region 生成返回数据
                // The reply always carries id and code. On update the code is the one the client
                // sent, echoed back unchanged.
                DbObject dbobj = new DbObject();
                dbobj.Set("id", id);
                dbobj.Set("code", code);
                data.Data = JsonHelper.ModelToJson(dbobj);
                #endregion
            }
            return data;
        }
        #endregion

        #region 根据设置自动计算数据
        /// <summary>
        ///  用于根据设置自动计算数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartmove.bill.calc", "计算数据")]
        public CloudDataEntity Calc()
        {
            CloudDataEntity data = new CloudDataEntity();
            var dabill = new DASmartMove();

            string id = self.GetDbObject.GetString("id");
            string indent_id = self.GetDbObject.GetString("indent_id");
            bool filter_style = self.GetDbObject.GetBoolean("filter_style");//订货单的款
            // A missing or zero maxrecord_nums becomes 200000, the cap on rows the calculation may
            // produce.
            int maxrecord_nums = self.GetDbObject.GetInt32("maxrecord_nums");//计算的最大记录数，如果为0则默认为200000
            if (maxrecord_nums == 0)
                maxrecord_nums = 200000;

            // id is required; a missing value is reported with error code 301.
            self.CheckStringParams("id", id, true, 301);

            // The state check runs on its own connection before the calculation connections are
            // opened, so a non-draft bill fails fast.
            if (getstates("u_smart_move", id) > 0)
            {
                throw new Exception("非草稿状态的单不允许操作！");
            }

            // A second connection is opened; only its Database value is handed to the data layer
            // along with the main connection.
            using (var poweredDB = self.GetDbPower())
            {
                using (var dbbase = self.GetDbBase())
                {
                    // The whole calculation runs in one transaction on the main connection.
                    dbbase.BeginTransaction();

                    // Without an order bill the plain calculation runs. With one, CalcByIndent
                    // also gets filter_style, which the request comment ties to the order's
                    // styles.
                    if (string.IsNullOrEmpty(indent_id))
                    {
                        dabill.Calc(dbbase, poweredDB.Database, self.UserId, id, maxrecord_nums);
                    }
                    else
                    {
                        dabill.CalcByIndent(dbbase, poweredDB.Database, self.UserId, id, indent_id, filter_style, maxrecord_nums);
                    }
                    // Commit is reached only when the chosen calculation returns normally; an
                    // exception skips it and leaves the using blocks.
                    dbbase.Commit();
                }
            }
            return data;
        }
        #endregion

        #region 修正调拨数量
        /// <summary>
        /// 根据勾选的数据修正调拨数量
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartmove.bill.again.calc", "多款多店调拨单据修正数据")]
        public CloudDataEntity AgainCalcData()
        {
            CloudDataEntity data = new CloudDataEntity();

            using (var dbbase = self.GetDbBase())
            {
                // This endpoint reads plain request values through self.Get instead of the posted
                // object.
                string id = self.Get("id").Value;
                // arr_data is a JSON array of the rows the user selected; each row needs id and
                // revise_nums.
                var arr_data = JsonHelper.JsonToDbArray(self.Get("arr_data").Value);

                self.CheckStringParams("单据编号", id, true, 301);
                // An empty selection is reported through ShowRaiseMessage before any table is
                // created.
                if (arr_data.Count <= 0)//未找到须修正的数据
                    self.ShowRaiseMessage("请勾选需修正的数据！");

                // Temporary table name supplied by the context; the table is created on this
                // connection and used only by the update below.
                string tempTable = self.GetTempTable;

                //创建临时表，用于存储需要修正的数据
                dbbase.Execute(
                        @"
CREATE TABLE " + tempTable + @" 
(
    id BIGINT,
    revise_nums INT
)");
                // Each selected row is cut down to id and revise_nums and round-tripped through
                // JSON, so the array matches the two columns of the temporary table exactly.
                var new_array = JsonHelper.JsonToDbArray(JsonHelper.ModelToJson(arr_data.Select(c => new { id = c.GetString("id"), revise_nums = c.GetInt32("revise_nums") }).ToList()));
                dbbase.InsertDbArry(tempTable, new_array);

                #region 现在的逻辑
                // Subtracts each row's revise_nums from the stored nums and stores NULL when the
                // result is zero. For example nums 5 with revise 2 becomes 3; nums 2 with revise 2
                // becomes NULL; a NULL nums with revise 1 becomes -1 because ISNULL turns it into
                // 0 first. Rows not in the selection are untouched.
                dbbase.Execute(@"
UPDATE a SET a.nums = CASE WHEN ISNULL(a.nums, 0) - ISNULL(b.revise_nums, 0) = 0 THEN null ELSE ISNULL(a.nums, 0) - ISNULL(b.revise_nums, 0) END
FROM dbo.u_smart_movesub AS a
INNER JOIN " + tempTable + @" AS b ON a.id = b.id");
                #endregion
            }

            return data;
        }
        #endregion

        #region 智能调货新增功能
        #region 删除款色
        /// <summary>
        /// 用于删除款色明细
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartmove.stylec.del", "删除款色明细")]
        public CloudDataEntity DelStylec()
        {
            CloudDataEntity data = new CloudDataEntity();

            using (var dbbase = self.GetDbBase())
            {
                var dasetting = new DASmartMove();

                string id = self.GetDbObject.GetString("id");
                string stylec_id = self.GetDbObject.GetString("stylec_id");

                // Deleting lines is allowed only on draft bills; a missing bill also fails here.
                if (getstates("u_smart_move", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许删除！");
                }

                dbbase.BeginTransaction();

                // DelStylec returns the affected row count for the style-colour line of this bill.
                var cnt = dasetting.DelStylec(dbbase, id, stylec_id);
                // Zero affected rows is treated as failure: the transaction is rolled back and
                // "删除失败" is thrown, so a stale or wrong stylec_id never reports success.
                if (cnt > 0)
                {
                    dbbase.Commit();
                }
                else
                {
                    dbbase.Rollback();
                    throw new Exception("删除失败！");
                }
            }
            return data;
        }
        #endregion

        #region 删除发货地 收货地
        /// <summary>
        /// 删除发货地 收货地
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartmove.dpt.del", "删除发货地收货地")]
        public CloudDataEntity Deldpt()
        {
            CloudDataEntity data = new CloudDataEntity();

            using (var dbbase = self.GetDbBase())
            {
                DASmartMove dasetting = new DASmartMove();

                string id = self.GetDbObject.GetString("id");
                // io_type 1 calls DelSetdpt and -1 calls DelGetdpt. Any other value, including 0,
                // commits an empty transaction and changes nothing.
                int io_type = self.GetDbObject.GetInt32("io_type");//in=1,out=-1,transfer=0
                string depot_id = self.GetDbObject.GetString("depot_id");

                // Depots may be removed only from draft bills.
                if (getstates("u_smart_move", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许删除！");
                }

                dbbase.BeginTransaction();
                if (io_type == 1)
                {
                    dasetting.DelSetdpt(dbbase, id, depot_id);
                }
                else if (io_type == -1)
                {
                    dasetting.DelGetdpt(dbbase, id, depot_id);
                }
                dbbase.Commit();
            }

            return data;
        }
        #endregion

        #region 获取发货地数据
        /// <summary>
        /// 获取发货地数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartmove.setdpts.get", "获取发货地")]
        public CloudDataEntity GetSetdpts()
        {
            CloudDataEntity data = new CloudDataEntity();
            DbObject db = self.GetDbObject;
            string id = db.GetString("id");
            string style_id = db.GetString("style_id");
            string color_id = db.GetString("color_id");
            string retail_begdate = db.GetString("retail_begdate");
            string retail_enddate = db.GetString("retail_enddate");

            using (var dbbase = self.GetDbBase())
            {
                var dabill = new DASmartMove();

                // Size list of the style, sent back so the client can lay out size columns.
                DbArray stylesizes = dabill.GetStyleSizes(dbbase, style_id);
                // SKU rows (clothing ids) of the style, used by the client to map cells to
                // clothing ids.
                DbArray styleclothings = dabill.GetStyleClothings(dbbase, style_id);
                // Per-depot detail for the style and colour on this bill, returned under "datas2".
                DbArray datas = dabill.GetStyleColorSizeDetail2(dbbase, id, style_id, color_id);
                // Extra detail that uses the retail date range, returned under "datas2_add"; the
                // dates are passed on as the strings received.
                DbArray datas_add = dabill.GetStyleColorSizeDetail2_add(dbbase, id, style_id, color_id, retail_begdate, retail_enddate);
                DbObject newdbobject = new DbObject();
                // Each array is serialized on its own, so the client decodes every value of the
                // reply object again.
                newdbobject.Set("sizes", JsonHelper.ModelToJson(stylesizes));
                newdbobject.Set("clothings", JsonHelper.ModelToJson(styleclothings));
                newdbobject.Set("datas2", JsonHelper.ModelToJson(datas));
                newdbobject.Set("datas2_add", JsonHelper.ModelToJson(datas_add));
                data.Data = JsonHelper.ModelToJson(newdbobject);
            }
            return data;
        }
        #endregion

        #region 获取收货地数据
        /// <summary>
        /// 获取收货地数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartmove.getdpts.get", "获取收货地")]
        public CloudDataEntity GetGetdpts()
        {
            CloudDataEntity data = new CloudDataEntity();
            DbObject db = self.GetDbObject;
            string id = db.GetString("id");
            string style_id = db.GetString("style_id");
            string color_id = db.GetString("color_id");
            string setdepot_id = db.GetString("setdepot_id");
            string retail_begdate = db.GetString("retail_begdate");
            string retail_enddate = db.GetString("retail_enddate");

            using (var dbbase = self.GetDbBase())
            {
                var dabill = new DASmartMove();

                DbArray stylesizes = dabill.GetStyleSizes(dbbase, style_id);
                DbArray styleclothings = dabill.GetStyleClothings(dbbase, style_id);
                // Receiving-side detail filtered by the chosen sending depot and the retail dates;
                // the last argument is always false from this endpoint.
                DbArray datas = dabill.GetStyleColorSizeDetail3(dbbase, id, style_id, color_id,
                    setdepot_id, retail_begdate, retail_enddate, false);
                // Extra receiving-side detail for the same style, colour and date range, returned
                // under "datas3_add".
                DbArray datas_add = dabill.GetStyleColorSizeDetail3_add(dbbase, id, style_id, color_id, retail_begdate, retail_enddate);
                DbObject newdbobject = new DbObject();
                newdbobject.Set("sizes", JsonHelper.ModelToJson(stylesizes));
                newdbobject.Set("clothings", JsonHelper.ModelToJson(styleclothings));
                newdbobject.Set("datas3", JsonHelper.ModelToJson(datas));
                newdbobject.Set("datas3_add", JsonHelper.ModelToJson(datas_add));
                data.Data = JsonHelper.ModelToJson(newdbobject);
            }
            return data;
        }
        #endregion

        #region 获取仓店款色相关数量的详细信息
        /// <summary>
        /// 获取仓店款色相关数量的详细信息
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartmove.nums.get", "点击获取-仓店款色尺码相关数量的详细信息")]
        public CloudDataEntity GetNumsInfo()
        {
            CloudDataEntity data = new CloudDataEntity();

            DbObject db = self.GetDbObject;
            string id = db.GetString("id");
            string style_id = db.GetString("style_id");
            string color_id = db.GetString("color_id");
            string depot_id = db.GetString("depot_id");
            DateTime begdate = db.GetDateTime("begdate");
            DateTime enddate = db.GetDateTime("enddate");

            // All six inputs are required; a missing one is reported with code 301 before any
            // connection opens.
            self.CheckStringParams("id", id, true, 301);
            self.CheckStringParams("style_id", style_id, true, 301);
            self.CheckStringParams("color_id", color_id, true, 301);
            self.CheckStringParams("depot_id", depot_id, true, 301);
            self.CheckDateTimeParams("begdate", begdate, true, 301);
            self.CheckDateTimeParams("enddate", enddate, true, 301);

            using (var dbbase = self.GetDbBase())
            {
                var dabill = new DASmartMove();
                DbArray sizes = dabill.GetStyleSizes(dbbase, style_id);
                // Quantity detail for one depot, style and colour within the date range; only
                // these rows are sent back.
                DbArray items = dabill.GetNumsInfo(dbbase, id, style_id, color_id, depot_id, begdate, enddate);
                data.Data = JsonHelper.ModelToJson(items);
            }
            return data;
        }
        #endregion

        #region 获取仓店款色相关日期的详细信息
        /// <summary>
        /// 获取仓店款色相关日期的详细信息
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartmove.stylec.date.get", "点击获取-仓店款色相关日期的详细信息")]
        public CloudDataEntity GetStylecDateInfo()
        {
            CloudDataEntity data = new CloudDataEntity();

            DbObject db = self.GetDbObject;
            string style_id = db.GetString("style_id");
            string color_id = db.GetString("color_id");
            string depot_id = db.GetString("depot_id");
            DateTime begdate = db.GetDateTime("begdate");
            DateTime enddate = db.GetDateTime("enddate");
            // flag chooses which stock figure fills the "目前库存" line: n9 when true, n8 when false.
            bool flag = db.GetBoolean("flag");//是否显示在途库存 旧的不显示
            // bill id is not needed here; only depot, style, colour and the date range are
            // checked.
            self.CheckStringParams("style_id", style_id, true, 301);
            self.CheckStringParams("color_id", color_id, true, 301);
            self.CheckStringParams("depot_id", depot_id, true, 301);
            self.CheckDateTimeParams("begdate", begdate, true, 301);
            self.CheckDateTimeParams("enddate", enddate, true, 301);

            string str = string.Empty;
            using (var dbbase = self.GetDbBase())
            {
                var dabill = new DASmartMove();

                // A missing result becomes an empty object, so the text below is still produced,
                // with blank values.
                DbObject result = dabill.GetStylecDateInfo(dbbase, style_id, color_id, depot_id, begdate, enddate) ?? new DbObject();

                // Builds nine labelled lines of plain text: d0 to d5 are the first and last
                // arrival, sale and return dates, n6 the sales quantity, n7 the in-transit stock,
                // and n8 or n9 the current stock.
                str = string.Format(@"首次到货：{0}
最后到货：{1}
最早销售：{2}
最晚销售：{3}
最早退货：{4}
最晚退货：{5}
销售数量：{6}
在途库存：{7}
目前库存：{8}
",
    result.GetString("d0"),
    result.GetString("d1"),
    result.GetString("d2"),
    result.GetString("d3"),
    result.GetString("d4"),
    result.GetString("d5"),
    result.GetValue("n6"),
    result.GetValue("n7"),
    flag ? result.GetValue("n9") : result.GetValue("n8")
    );

                // Data here is plain text, not JSON, so the client shows it as it is.
                data.Data = str;
            }
            return data;
        }
        #endregion

        #region 编辑调货数量
        /// <summary>
        /// 编辑调货数量
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartmove.sub.edit", "编辑调货数量")]
        public CloudDataEntity EditSub()
        {
            CloudDataEntity data = new CloudDataEntity();
            DbObject db = self.GetDbObject;
            // id is the transfer bill id; it is stored as code on each detail row.
            string id = db.GetString("id");//规划单据号
            string style_code = db.GetString("style_code");
            string setdepot_id = db.GetString("setdepot_id");
            string getdepot_id = db.GetString("getdepot_id");
            string clothing_id = db.GetString("clothing_id");
            // The quantity typed for one sender, receiver and SKU cell; it replaces any stored
            // value rather than adding to it.
            int nums = db.GetInt32("nums");

            // All five keys are required, so the cell is fully identified before anything is
            // written.
            self.CheckStringParams("id", id, true, 301);
            self.CheckStringParams("style_code", style_code, true, 301);
            self.CheckStringParams("setdepot_id", setdepot_id, true, 301);
            self.CheckStringParams("getdepot_id", getdepot_id, true, 301);
            self.CheckStringParams("clothing_id", clothing_id, true, 301);

            // Quantities may be edited only on draft bills.
            if (getstates("u_smart_move", id) > 0)
            {
                throw new Exception("非草稿状态的单不允许操作！");
            }

            using (var dbbase = self.GetDbBase())
            {
                var dabill = new DASmartMove();

                //获取调入数量
                if (nums < 0)
                {
                    // A negative entry is refused without writing. The reply carries the quantity
                    // currently stored for the cell, or "0" when there is none, so the client can
                    // restore it.
                    DbObject dr = dabill.GetClothingDRSL(dbbase, id, setdepot_id, getdepot_id, clothing_id);
                    data.Data = dr == null ? "0" : dr.GetString("nums");
                    data.Success = false;
                    data.MessageInfo = "不允许为负数！";
                    return data;
                }

                // Delete, insert and the availability check run in one transaction so that an
                // over-allocation can be undone as a whole.
                dbbase.BeginTransaction();

                //删除数据
                dabill.DelSub(dbbase, id, setdepot_id, getdepot_id, clothing_id);

                //如果输入的数量大于0则插入数据
                if (nums > 0)
                {
                    // A fresh row id is generated for every edit; style_code is stored as the
                    // client sent it.
                    dabill.InsertSub(dbbase, new { id = self.NewId, code = id, style_code = style_code, setdepot_id = setdepot_id, getdepot_id = getdepot_id, clothing_id = clothing_id, nums = nums });
                }

                //获取可调数量
                DbObject db2 = dabill.GetClothingKDSL(dbbase, id, setdepot_id, clothing_id);
                // Below zero means the sender cannot cover all of its rows for this SKU: the write
                // is rolled back and the reply restores the previously stored quantity with
                // Success false.
                if (db2.GetInt32("nums") < 0)
                {
                    dbbase.Rollback();
                    DbObject dr = dabill.GetClothingDRSL(dbbase, id, setdepot_id, getdepot_id, clothing_id);
                    data.Data = dr == null ? "0" : dr.GetString("nums");
                    data.Success = false;
                    data.MessageInfo = "可调数量不足！";
                }
                else
                {
                    // On success the reply carries the availability row, so the client can show
                    // the remaining quantity.
                    dbbase.Commit();
                    data.Success = true;
                    data.Data = JsonHelper.ModelToJson(db2);
                }
            }

            return data;
        }
        #endregion
        #endregion

        #region 智能调货新增逻辑
        #region 删除
        /// <summary>
        /// 用于删除单据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartmove.bill.del", "删除")]
        public CloudDataEntity DelBill()
        {
            CloudDataEntity data = new CloudDataEntity();

            using (var dbbase = self.GetDbBase())
            {
                var dabill = new DASmartMove();
                string id = self.GetDbObject.GetString("id");

                // Only draft bills can be deleted; getstates also throws when the bill does not
                // exist.
                if (getstates("u_smart_move", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许删除！");
                }

                dbbase.BeginTransaction();
                // DelBill runs inside the transaction, so all of its statements are committed
                // together.
                dabill.DelBill(dbbase, id);
                dbbase.Commit();
            }
            return data;
        }
        #endregion

        #region [花店]获取收货地的销售库存
        /// <summary>
        /// 获取收货地的销售库存
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartmove.retailstock.get", "获取收货地销售库存")]
        public CloudDataEntity GetRetailStock()
        {
            CloudDataEntity data = new CloudDataEntity();
            using (var dbbase = self.GetDbBase())
            {
                DASmartMove dasetting = new DASmartMove();

                string id = self.GetDbObject.GetString("id");
                string retail_begdate = self.GetDbObject.GetString("retail_begdate");
                string retail_enddate = self.GetDbObject.GetString("retail_enddate");

                DbObject newdbobject = new DbObject();
                // Both values are stored as returned by the data layer rather than pre-serialized,
                // unlike most other endpoints here.
                newdbobject.Set("sizes", dasetting.getRetailStocksizes(dbbase, id));
                // The retail date range is passed as the strings received.
                newdbobject.Set("datas", dasetting.getRetailStockdatas(dbbase, id, retail_begdate, retail_enddate));
                data.Data = JsonHelper.ModelToJson(newdbobject);
            }
            return data;
        }
        #endregion

        #region 审核，登账
        /// <summary>
        /// 用于审核 登账
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartmove.states.edit", "审核登账")]
        public CloudDataEntity StatesEdit()
        {
            CloudDataEntity data = new CloudDataEntity();

            using (var dbbase = self.GetDbBase())
            {
                var dabill = new DASmartMove();

                string id = self.GetDbObject.GetString("id");
                string typename = self.GetDbObject.GetString("typename");
                DateTime date = self.GetDbObject.GetDateTime("date");
                DateTime comment = self.GetDbObject.GetDateTime("comment");


                // Number of bill headers changed by the chosen action; it stays 0 for an unknown
                // typename, so the final check throws "操作失败".
                int cnt = 0;

                DbArray data_array = new DbArray();
                // typename picks the action by its Chinese label: 审核 audits, 登账 posts and
                // generates notices, 反审核 reverts an audit, and 反登账 is always refused.
                switch (typename)
                {
                    case "审核":
                        // Auditing needs a draft bill with at least one detail row.
                        if (getstates("u_smart_move", id) > 0)
                            throw new Exception("非草稿状态的单不允许审核！");
                        if (getsubscnt("u_smart_movesub", id) <= 0)
                            throw new Exception("没有明细，不允许操作！");

                        //检查调拨是否存在店到仓的情况
                        this.CheckDepotToInventory(dbbase, id);

                        // Audit sets states 1 and sure 1 but leaves chk_sure 0; the audit date
                        // comes from the request.
                        cnt = dabill.Edit(dbbase, new { states = 1, sure = 1, chk_sure = 0, chk_name = self.UserName, chk_date = date }, new { id = id });
                        break;
                    case "登账":
                        // Posting needs an audited bill (states exactly 1) that still has detail
                        // rows, and the store-to-warehouse check is repeated.
                        if (getstates("u_smart_move", id) != 1)
                            throw new Exception("非审核状态的单不允许登账！");
                        if (getsubscnt("u_smart_movesub", id) <= 0)
                            throw new Exception("没有明细，不允许操作！");

                        //检查调拨是否存在店到仓的情况
                        this.CheckDepotToInventory(dbbase, id);


                        #region 调拨生成调拨通知单
                        DASystemFormBill dabillnumber = new DASystemFormBill();
                        Dictionary<string, DbObject> billids = new Dictionary<string, DbObject>();

                        // Maps "setdepot@getdepot" to "setmerchant@getmerchant"; each distinct
                        // depot pair becomes one notice.
                        Dictionary<string, string> resetdeotidp = new Dictionary<string, string>();

                        // The header supplies the two distribution types for the price lookups and
                        // the comment and sale types copied onto each notice.
                        var inoutobj = dabill.GetBillInfo(dbbase, id);
                        var setdistype = inoutobj.GetInt32("setdistype");
                        var getdistype = inoutobj.GetInt32("getdistype");


                        // Only rows with a positive quantity take part; each row also carries the
                        // merchants of both depots and the style of its SKU.
                        DbArray dbdata = dbbase.Query(@"
select a.*,
b.merchant_id as setmerchant_id,
c.merchant_id as getmerchant_id,
d.style_id
from u_smart_movesub a 
left join b_depot b on a.setdepot_id=b.id
left join b_depot c on a.getdepot_id=c.id
left join b_clothing d on a.clothing_id=d.id
where a.code=@code and a.nums>0", new { code = id });

                        // The first row of a depot pair fixes its merchant pair; later rows with
                        // the same pair are skipped by ContainsKey.
                        foreach (var item in dbdata)
                        {
                            var key = item.GetString("setdepot_id") + "@" + item.GetString("getdepot_id");
                            var value = item.GetString("setmerchant_id") + "@" + item.GetString("getmerchant_id");
                            if (!resetdeotidp.ContainsKey(key))
                                resetdeotidp.Add(key, value);
                        }

                        // The transaction starts after the read, so bill-number allocation and
                        // every insert below are committed or lost together.
                        dbbase.BeginTransaction();
                        //用于生成款色明细的sql逻辑 此处不加分批存储处理 数据量不会很大
                        StringBuilder allsql_sub = new StringBuilder();
                        StringBuilder stylessql_int = new StringBuilder();


                        foreach (var item in resetdeotidp)
                        {
                            // New id for the notice; it is also the key in billids and the id
                            // returned to the client.
                            var mpid = self.NewId;


                            string setdepot_id = item.Key.Split('@')[0];
                            string getdepot_id = item.Key.Split('@')[1];

                            string setmerchant_id = item.Value.Split('@')[0];
                            string getmerchant_id = item.Value.Split('@')[1];


                            // d_type 0 (move plan, ft_moveplan numbering) when both depots belong
                            // to the same merchant, 1 (ft_msellplan) when they differ. For example
                            // merchant pair A@A gives 0 and A@B gives 1.
                            int d_type = 0;
                            if (setmerchant_id != getmerchant_id)
                            {
                                d_type = 1;
                            }

                            // Detail rows of this depot pair only.
                            var rows = dbdata.Where(p => p.GetString("setdepot_id") == setdepot_id && p.GetString("getdepot_id") == getdepot_id).ToList();
                            // Distinct styles in first-seen order; the position of a style in this
                            // list becomes its box number.
                            var styles = rows.Select(p => p.GetString("style_id")).Distinct().ToList();//有序

                            if (styles == null || styles.Count() < 0)
                                continue;

                            DbObject md = new DbObject();
                            md.Set("d_type", d_type);
                            md.Set("setdepot_id", setdepot_id);
                            md.Set("getdepot_id", getdepot_id);
                            md.Set("setmerchant_id", setmerchant_id);
                            md.Set("getmerchant_id", getmerchant_id);
                            // Remembers each generated notice with its type, depots and merchants;
                            // only the keys are sent back.
                            billids.Add(mpid, md);

                            var number = dabillnumber.GetID(dbbase, d_type == 0 ? EnumFormType.ft_moveplan : EnumFormType.ft_msellplan, self.UserId, mpid);

                            #region 先插入主记录及插入引用关系表
                            allsql_sub.Clear();
                            // Notice header starts unaudited (states, chk_sure and sure 0) and
                            // keeps the transfer bill id in bill; sending depot and merchant go to
                            // setdepot_id and setmerchant_id, receiving ones to depot_id and
                            // merchant_id.
                            allsql_sub.Append(@"
insert into u_moveplan(id,states,code,bill,d_type,setmerchant_id,setdepot_id,depot_id,merchant_id,crdate,cr_date,cr_name,chk_date,chk_sure,chk_name,sure,set_date,comment,selltype,salestype)
values(@id,0,@code,@bill,@d_type,@setmerchant_id,@setdepot_id,@depot_id,@merchant_id,@date,@date,@cr_name,'',0,'',0,@date,@comment,@selltype,@salestype);
");

                            // Runs the header insert with these parameters; the date is passed as
                            // the text form of the current date.
                            dabill.createMovePlanBill(dbbase, allsql_sub.ToString(), new
                            {
                                id = mpid,
                                code = number,
                                bill = id,
                                d_type = d_type,
                                setmerchant_id = setmerchant_id,
                                setdepot_id = setdepot_id,
                                depot_id = getdepot_id,
                                merchant_id = getmerchant_id,
                                date = self.GetDate.ToString(),
                                cr_name = self.UserName,
                                comment = inoutobj.GetString("comment") ?? "",
                                selltype = inoutobj.GetValue("selltype"),
                                salestype = inoutobj.GetValue("salestype")
                            });

                            // Reference row linking the transfer bill (aform) to the notice
                            // (bform); SingleSure later writes its result message onto this row.
                            dabill.InsertRef(dbbase, new
                            {
                                id = self.NewId,
                                aform = id,
                                bform = mpid
                            });
                            #endregion

                            #region 插入款色等信息

                            //设置价格用到的类
                            for (int i = 0; i < styles.Count(); i++)
                            {
                                string setdepot = styles[i];
                                BLStyleSellPriceDomain blsp = new BLStyleSellPriceDomain(dbbase, setdepot_id, setdepot, setdistype, self.Params);
                                blsp.sellprice.price_type = 0;
                                DepotStyleSellPrice pdomain = blsp.GetPrice();

                                string getdepot = styles[i];
                                BLStyleSellPriceDomain blsp1 = new BLStyleSellPriceDomain(dbbase, getdepot_id, getdepot, getdistype, self.Params);
                                blsp1.sellprice.price_type = 1;
                                DepotStyleSellPrice pdomain_get = blsp1.GetPrice();

                                var boxid = self.NewId;
                                // Box number is "L" plus the 1-based style position padded to five
                                // digits: position 0 gives L00001 and position 11 gives L00012.
                                var boxno = "L" + (i + 1).ToString().PadLeft(5, '0');

                                // Style row of the notice: j_cost comes from b_style, the prices
                                // and discounts from the two price records, and get_ columns hold
                                // the receiving side.
                                stylessql_int.Append(
string.Format(@"
insert into u_moveplanstyle(id,code,boxid,style_id,j_cost,j_price,x_price,s_price,discount,get_x_price,get_s_price,get_discount)
select '{0}','{1}','{2}','{3}',a.j_cost,{4},{5},{6},{7},{8},{9},{10} from b_style a where a.id='{3}';
",
boxid,
mpid,
boxno,
styles[i],
pdomain.j_price,
pdomain.x_price,
pdomain.s_price,
pdomain.discount,
pdomain_get.x_price,
pdomain_get.s_price,
pdomain_get.discount
));

                                // Every SKU row of this style and depot pair becomes a size row
                                // whose style_code is the style row's id (boxid), with the same
                                // prices as its style row.
                                var clothings = rows.Where(p => p.GetString("style_id") == styles[i]).ToList();
                                foreach (var sub in clothings)
                                {
                                    var subid = self.NewId;
                                    stylessql_int.Append(
string.Format(@"
insert into u_moveplansub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,s_price,discount,get_x_price,get_s_price,get_discount)
select '{0}','{1}','{2}','{3}',{4},a.j_cost,{6},{7},{8},{9},{10},{11},{12} from b_style a where a.id='{5}';
",
subid,
mpid,
boxid,
sub.GetString("clothing_id"),
sub.GetInt32("nums"),
styles[i],
pdomain.j_price,
pdomain.x_price,
pdomain.s_price,
pdomain.discount,
pdomain_get.x_price,
pdomain_get.s_price,
pdomain_get.discount
));
                                }
                            }
                            #endregion
                        }
                        // All style and size inserts of every notice run here in one batch, inside
                        // the same transaction as the headers.
                        dabill.createMovePlanBill(dbbase, stylessql_int.ToString(), new { });
                        #endregion

                        // Posting sets states 2 with sure and chk_sure 1; cnt is the number of
                        // headers updated.
                        cnt = dabill.Edit(dbbase, new { states = 2, sure = 1, chk_sure = 1, chk_name = self.UserName, chk_date = date }, new { id = id });
                        dbbase.Commit();

                        // The reply lists the ids of the generated notices under "mp_arr".
                        DbArray mp_arr = new DbArray();
                        foreach (var item in billids)
                        {
                            mp_arr.Add(new DbObject("id", item.Key));
                        }
                        DbObject d_temp = new DbObject();
                        d_temp.Set("mp_arr", JsonHelper.ModelToJson(mp_arr));
                        data.Data = JsonHelper.ModelToJson(d_temp);
                        break;
                    case "反审核":
                        // Reverting an audit needs states exactly 1; it returns the bill to draft
                        // and stamps the check date with the current time instead of the request
                        // date.
                        if (getstates("u_smart_move", id) != 1)
                            throw new Exception("非审核状态的单不允许反审核！");

                        cnt = dabill.Edit(dbbase, new { states = 0, sure = 0, chk_sure = 0, chk_name = self.UserName, chk_date = self.GetDate }, new { id = id });
                        break;
                    case "反登账":
                        // Posted bills can never be reverted through this endpoint.
                        throw new Exception("不允许反登账！");
                    default:
                        break;
                }
                // Any action that changed no header row, including an unknown typename, ends with
                // "操作失败".
                if (cnt <= 0) throw new Exception("操作失败！");
            }
            return data;
        }
        #endregion

        #region 单个审核/登账
        /// <summary>
        /// 用于审核 登账
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartmove.single.sure", "单个审核登账")]
        public CloudDataEntity SingleSure()
        {
            CloudDataEntity data = new CloudDataEntity();

            // billid is the transfer bill and id the generated notice; both key the reference row
            // that records the outcome.
            string billid = self.Get("billid").Value;
            string id = self.Get("id").Value;
            // The date must parse as a DateTime; an unparsable value throws before the try block,
            // so it is not recorded on the reference row.
            DateTime date = System.Convert.ToDateTime(self.Get("date").Value);
            self.CheckStringParams("调拨通知单id", id, true, 301);

            DASmartMove dabill = new DASmartMove();
            BLRefreshSummary blrefreshsummary = new BLRefreshSummary();
            DSMovePlan blsure = new DSMovePlan(self.Params);

            using (var dbbase = self.GetDbBase())
            {
                try
                {
                    // Notice header, read on the same connection as the checks and postings below.
                    DbObject dbobj = dbbase.Single(@"SELECT * FROM u_moveplan where id=@id", new { id = id });
                    // Notice totals are refreshed before any check, so the checks see current
                    // figures.
                    blrefreshsummary.RefreshMoveplan(dbbase, id);
                    var blchk = new BLFormCheckCommon(self.Params);
                    // Refuses the posting when the sending depot's books are locked for the given
                    // date.
                    blchk.CheckLockzmDate(dbbase, dbobj.GetString("setdepot_id"), date);

                    // Same-merchant notices (d_type 0) go through the move-plan stock check;
                    // d_type 1 goes through the sell-plan check. A non-zero tag becomes an
                    // exception with the text from ConvertTag2Msg.
                    if (dbobj.GetInt32("d_type") == 0)
                    {
                        //调拨检查
                        var mp = blchk.GetMovePlan(dbbase, id);
                        if (mp.tag != 0) throw new Exception(ConvertTag2Msg(mp.tag));
                    }

                    if (dbobj.GetInt32("d_type") == 1)
                    {
                        //调拨检查
                        var mp = blchk.GetMsellPlan(dbbase, id);
                        if (mp.tag != 0) throw new Exception(ConvertTag2Msg(mp.tag));
                    }
                    // ChkSure then Sure, in that order, both stamped with the current time and a
                    // fixed note.
                    blsure.ChkSure(dbbase, id, self.GetDate, "多款多店调拨登账自动生成");
                    blsure.Sure(dbbase, id, self.GetDate, "多款多店调拨登账自动生成");
                    // Marks the reference row as posted successfully.
                    dabill.UpdateRef(dbbase, new { msg1 = "自动登账成功" }, new { aform = billid, bform = id });

                    //是否自动转成调拨单
                    bool tz_moveplan_f = SystemParamsHelper.GetParams().GetBoolean("P1007001");//生成的通知单是否是的转成调拨单
                    bool tz_sell_move = SystemParamsHelper.GetParams().GetBoolean("P1007002");//生成的通知单是否是的转成调拨单

                    BLFromRefPubilc blrefpublic = new BLFromRefPubilc();
                    //调拨通知单
                    if (tz_moveplan_f && dbobj.GetInt32("d_type") == 0)
                    {
                        string moveid = self.NewId;
                        blrefpublic.MoveRefMovePlan(dbbase, moveid, id, self);
                    }

                    //销售通知单
                    if (tz_sell_move && dbobj.GetInt32("d_type") == 1)
                    {
                        string sellmoveid = self.NewId;
                        blrefpublic.MoveSellRefMovePlan(dbbase, sellmoveid, id, self);
                    }
                }
                catch (System.Exception ex)
                {
                    data.Success = false;

                    try
                    {
                        dabill.UpdateRef(dbbase, new { msg1 = ex.Message }, new { aform = billid, bform = id });
                    }
                    catch (System.Exception)
                    {
                    }
                }
            }

            return data;
        }

        /// <summary>
        /// Turns a check tag into its labelled message: for example tag 1 gives "1可配库存不足" and tag 7
        /// "7店铺已锁账". Values outside -1 to 8 give "未知错误".
        /// </summary>
        private string ConvertTag2Msg(int tag)
        {
            switch (tag)
            {
                case -1:
                    return "-1异常";
                case 0:
                    return "0通过";
                case 1:
                    return "1可配库存不足";
                case 2:
                    return "2参照数量超出";
                case 3:
                    return "3装箱数量超出";
                case 4:
                    return "4可用余额不足";
                case 5:
                    return "5目前库存不足";
                case 6:
                    return "6目前余额不足";
                case 7:
                    return "7店铺已锁账";
                case 8:
                    return "8超出目标库存";
                default:
                    break;
            }
            return "未知错误";
        }
        #endregion
        #endregion

        #region 查看调拨通知单、款式、明细数据，修改，删除
        #region 获取生成的调拨通知单
        /// <summary>
        /// 获取生成的调拨通知单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartmove.moveplans.get", "获取生成的调拨通知单")]
        public CloudDataEntity GetMoveplanBills()
        {
            CloudDataEntity data = new CloudDataEntity();
            using (var dbbase = self.GetDbBase())
            {
                var dabill = new DASmartMove();
                var id = self.GetDbObject.GetString("id");
                // Notices generated from the given transfer bill, serialized as one array.
                data.Data = JsonHelper.ModelToJson(dabill.GetMoveplanBills(dbbase, id));
            }
            return data;
        }
        #endregion

        #region 获取生成的调拨通知单的调拨明细
        /// <summary>
        /// 获取调拨明细
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartmove.detail.get", "获取调拨明细")]
        public CloudDataEntity GetDetail()
        {
            CloudDataEntity data = new CloudDataEntity();
            using (var dbbase = self.GetDbBase())
            {
                var dabill = new DASmartMove();
                var id = self.GetDbObject.GetString("id");
                // Detail rows for the given id, read by DASmartMove.GetDetail.
                data.Data = JsonHelper.ModelToJson(dabill.GetDetail(dbbase, id));
            }
            return data;
        }
        #endregion

        #region 获取生成的调拨通知单 款式
        /// <summary>
        /// 获取生成的调拨通知单 款式
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartmove.moveplan.style.get", "获取生成的调拨通知单款式")]
        public CloudDataEntity GetMovePlanStyle()
        {
            CloudDataEntity data = new CloudDataEntity();
            using (var dbbase = self.GetDbBase())
            {
                var dabill = new DASmartMove();
                var id = self.GetDbObject.GetString("id");
                // Style rows of one notice; each row's id is the box id that its size rows point
                // to.
                data.Data = JsonHelper.ModelToJson(dabill.GetMovePlanStyle(dbbase, id));
            }
            return data;
        }
        #endregion

        #region 获取生成的调拨通知单款式 款色尺码明细
        /// <summary>
        /// 获取生成的调拨通知单款式 款色尺码明细
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartmove.moveplan.sub.get", "获取生成的调拨通知单款式明细")]
        public CloudDataEntity GetMovePlanSub()
        {
            CloudDataEntity data = new CloudDataEntity();

            using (var dbbase = self.GetDbBase())
            {
                var dabill = new DASmartMove();
                //单据属性
                var id = self.GetDbObject.GetString("id");//通知单编码
                // style_code is the id of a notice style row (its box id), not a style number.
                var style_code = self.GetDbObject.GetString("style_code");//款色box编码
                var style_id = self.GetDbObject.GetString("style_id");//款
                //根据类型获取尺码
                DbArray stylesizes = dabill.GetStyleSizes(dbbase, style_id);
                DbArray stylecolors = dabill.GetStyleColors(dbbase, style_id);
                DbArray styleclothings = dabill.GetStyleClothings(dbbase, style_id);
                // Size rows of this notice that point to the given style row.
                var datas = dabill.GetMovePlanSub(dbbase, id, style_code);//款色明细数据
                DbObject d = new DbObject();
                d.Set("sizes", JsonHelper.ModelToJson(stylesizes));
                d.Set("colors", JsonHelper.ModelToJson(stylecolors));
                d.Set("clothings", JsonHelper.ModelToJson(styleclothings));
                d.Set("datas3", JsonHelper.ModelToJson(datas));
                data.Data = JsonHelper.ModelToJson(d);
            }
            return data;
        }
        #endregion

        #region 删除通知单
        /// <summary>
        /// 删除通知单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartmove.moveplan.bill.del", "删除通知单")]
        public CloudDataEntity DelMovePlan()
        {
            CloudDataEntity data = new CloudDataEntity();

            using (var dbbase = self.GetDbBase())
            {
                var dabill = new DASmartMove();
                string id = self.GetDbObject.GetString("id");

                // Edits to a generated notice follow the same rule: only states 0 is accepted,
                // read from u_moveplan.
                if (getstates("u_moveplan", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许删除！");
                }

                dbbase.BeginTransaction();
                // DelMovePlan runs inside the transaction, so all of its deletes are committed
                // together.
                dabill.DelMovePlan(dbbase, id);
                dbbase.Commit();
            }
            return data;
        }
        #endregion

        #region 调拨通知单主数据修改
        /// <summary>
        /// 调拨通知单主数据修改
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartmove.moveplan.bill.edit", "修改通知单主属性")]
        public CloudDataEntity EditMovePlan()
        {
            CloudDataEntity data = new CloudDataEntity();

            using (var dbbase = self.GetDbBase())
            {
                var dabill = new DASmartMove();
                string id = self.GetDbObject.GetString("id");
                string selltype = self.GetDbObject.GetString("selltype");
                string salestype = self.GetDbObject.GetString("salestype");
                string comment = self.GetDbObject.GetString("comment");

                if (getstates("u_moveplan", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许操作！");
                }

                // Only sale type, sales type and comment can be changed here; the update runs
                // without an explicit transaction.
                dabill.UpdateMovePlanMain(dbbase, new { selltype = selltype, salestype = salestype, comment = comment }, id);
            }
            return data;
        }
        #endregion

        #region 删除款
        /// <summary>
        /// 删除款
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartmove.moveplan.style.del", "删除款式")]
        public CloudDataEntity DelMovePlanStyle()
        {
            CloudDataEntity data = new CloudDataEntity();

            using (var dbbase = self.GetDbBase())
            {
                var dabill = new DASmartMove();
                string id = self.GetDbObject.GetString("id");
                string style_code = self.GetDbObject.GetString("style_code");

                if (getstates("u_moveplan", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许删除！");
                }

                dbbase.BeginTransaction();
                // Removes the style row and whatever DelMovePlanStyle deletes with it, committed
                // together.
                dabill.DelMovePlanStyle(dbbase, id, style_code);
                dbbase.Commit();
            }
            return data;
        }
        #endregion

        #region 修改调拨通知单款式折扣
        /// <summary>
        /// 修改调拨通知单款式折扣
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartmove.moveplan.styledis.edit", "修改款式折扣")]
        public CloudDataEntity EditStyleDis()
        {
            CloudDataEntity data = new CloudDataEntity();

            using (var dbbase = self.GetDbBase())
            {
                var dabill = new DASmartMove();
                string id = self.GetDbObject.GetString("id");
                string style_code = self.GetDbObject.GetString("style_code");
                decimal discount = self.GetDbObject.GetDecimal("discount");
                decimal get_discount = self.GetDbObject.GetDecimal("get_discount");

                // Both discounts are required; zero and missing values are judged by
                // CheckDecimalParams.
                self.CheckDecimalParams("discount", discount, true, 301);
                self.CheckDecimalParams("get_discount", get_discount, true, 301);

                if (getstates("u_moveplan", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许操作！");
                }

                #region 修改款、款色
                // Sets both discounts on the style row (its id is style_code) and on every size
                // row of that box, and recomputes the sale prices from x_price. For example
                // x_price 200 with discount 0.8 gives s_price 160, and get_discount 0.9 gives
                // get_s_price 180.
                string sql = @"
update a 
set a.discount=@discount,
a.get_discount=@get_discount,
a.s_price=@discount*a.x_price,
a.get_s_price=@get_discount*a.x_price
from u_moveplanstyle a 
where a.id=@style_code;

update a 
set a.discount=@discount,
a.get_discount=@get_discount,
a.s_price=@discount*a.x_price,
a.get_s_price=@get_discount*a.x_price
from u_moveplansub a 
where a.code=@id and a.style_code=@style_code;
";
                #endregion
                BLRefreshSummary blrefreshsummary = new BLRefreshSummary();

                dbbase.BeginTransaction();
                dbbase.Execute(sql, new
                {
                    id = id,
                    style_code = style_code,
                    discount = discount,
                    get_discount = get_discount
                });
                // Totals are recalculated inside the same transaction, so the header never commits
                // with stale sums.
                blrefreshsummary.RefreshMoveplan(dbbase, id);
                dbbase.Commit();

                // The refreshed header is read after commit and returned to the client.
                data.Data = JsonHelper.ModelToJson(dabill.GetMovePlanBill(dbbase, id));
            }
            return data;
        }
        #endregion

        #region 修改调拨通知单指定款式和明细 用于单据自动重算
        /// <summary>
        /// 修改调拨通知单指定款式和明细 用于单据自动重算
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartmove.moveplan.sub.edit", "修改明细")]
        public CloudDataEntity EditMovePlanSub()
        {
            CloudDataEntity data = new CloudDataEntity();

            using (var dbbase = self.GetDbBase())
            {
                var dabill = new DASmartMove();

                string id = self.GetDbObject.GetString("id");
                string style_code = self.GetDbObject.GetString("style_code");
                string clothing_id = self.GetDbObject.GetString("clothing_id");
                int nums = self.GetDbObject.GetInt32("nums");
                self.CheckIntParams("nums", nums, true, 301);
                // Zero is allowed and means "remove the size row"; negatives are refused.
                if (nums < 0) throw new Exception("数量不正确不允许操作！");

                if (getstates("u_moveplan", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许操作！");
                }

                #region 修改明细、款式、款色
                // Clearing first makes the edit a replacement for this SKU in this box.
                string sql2 = @"
delete from u_moveplansub where code=@id and style_code=@style_code and clothing_id=@clothing_id;
";

                // The new size row copies cost, prices and discounts from its style row, so it
                // always matches the box's current pricing; the id comes from dbo.func_newid.
                string sql3 = @"
insert into u_moveplansub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price,get_discount,get_x_price,get_s_price)
select dbo.func_newid(),@code,@style_code,@clothing_id,@nums,b.j_cost,b.j_price,b.x_price, b.discount,b.s_price,b.get_discount,b.get_x_price,b.get_s_price
from u_moveplanstyle b 
where b.id=@style_code;
";
                #endregion

                BLRefreshSummary blrefreshsummary = new BLRefreshSummary();

                dbbase.BeginTransaction();
                //1.删除明细数据            
                dbbase.Execute(sql2, new
                {
                    id = id,
                    style_code = style_code,
                    clothing_id = clothing_id
                });

                //2.新增大于0的明细数据
                if (nums > 0)
                {
                    dbbase.Execute(sql3, new
                    {
                        code = id,
                        style_code = style_code,
                        clothing_id = clothing_id,
                        nums = nums
                    });
                }

                //3.更新单据数据
                blrefreshsummary.RefreshMoveplan(dbbase, id);
                dbbase.Commit();

                DbObject dobj = new DbObject();
                // The reply carries the refreshed header and the single style row, each as its own
                // JSON text.
                dobj.Set("main", JsonHelper.ModelToJson(dabill.GetMovePlanBill(dbbase, id)));
                dobj.Set("style", JsonHelper.ModelToJson(dabill.GetMovePlanStyleSingle(dbbase, style_code)));

                data.Data = JsonHelper.ModelToJson(dobj);
            }
            return data;
        }
        #endregion
        #endregion

        #region 调拨数据检查
        #region 获取可配库存和单据数量有差异的数据
        /// <summary>
        /// 获取可配库存和单据数量有差异的数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartmove.pnumcheck.get", "获取可配库存和单据数量有差异的数据")]
        public CloudDataEntity GetPnumCY()
        {
            CloudDataEntity data = new CloudDataEntity();

            using (var dbbase = self.GetDbBase())
            {
                var dabill = new DASmartMove();
                var id = self.GetDbObject.GetString("id");
                // Rows of the bill where the transfer quantity differs from the allocatable stock;
                // MoveQuotaStatesEdit blocks its actions when this list is not empty.
                data.Data = JsonHelper.ModelToJson(dabill.onExistsPnumsIsOut(dbbase, id));
            }
            return data;
        }
        #endregion
        #endregion

        #region 单据状态及明细检查
        /// <summary>
        /// Reads the states column of one bill from the given table on a separate connection,
        /// outside any transaction the caller holds. A missing bill throws "单据不存在".
        /// </summary>
        private int getstates(string tablename, string id)
        {
            using (var dbbase = self.GetDbBase())
            {
                var dabill = new DASmartMove();
                DbObject db = dabill.GetBillStates(dbbase, tablename, id);
                if (db == null)
                {
                    throw new Exception("单据不存在！");
                }
                // Callers treat 0 as draft, 1 as audited and 2 as posted, matching the values
                // StatesEdit writes.
                return db.GetInt32("states");
            }
        }

        /// <summary>
        /// Counts the detail rows of a bill through DASmartRefQuota, on its own connection; audit
        /// and posting require at least one.
        /// </summary>
        private int getsubscnt(string tablename, string id)
        {
            using (var dbbase = self.GetDbBase())
            {
                var daquota = new DASmartRefQuota();
                DbArray subs = daquota.GetBillSubs(dbbase, tablename, id);
                return subs.Count;
            }
        }

        /// <summary>
        /// Rejects a bill with any detail row whose sender's d_type is outside the list and whose
        /// receiver's d_type is inside it; the quota posting query labels that list 仓 and the rest
        /// 店, so these are store-to-warehouse moves.
        /// </summary>
        private void CheckDepotToInventory(DbFactory db, string code)
        {
            // With LEFT JOINs a row whose sending depot is missing has a NULL d_type, which NOT IN
            // does not match, so such rows never trigger the error.
            string sql = @"
SELECT b.depotid as setdepotid,b.s_name as setdepotname,
c.depotid,c.s_name as depotname
from u_smart_movesub a 
LEFT JOIN b_depot b on a.setdepot_id=b.id
LEFT JOIN b_depot c on a.getdepot_id=c.id
WHERE a.code=@code
AND b.d_type NOT IN(0,1,10,80,81,90,91)
AND c.d_type IN(0,1,10,80,81,90,91)
";
            DbArray items = db.Query(sql, new { code = code });
            if (items.Count > 0)
            {
                // The message names only the first offending pair, as code followed by name for
                // each depot.
                throw new Exception(string.Format("不允许店【{0}】到仓【{1}】的调货！",
                    items[0].GetString("setdepotid") + items[0].GetString("setdepotname"),
                    items[0].GetString("depotid") + items[0].GetString("depotname")));
            }
        }
        #endregion

        #region 配货查询
        /// <summary>
        /// 配货查询单据查询逻辑
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartmovequota.bill.get", "综合智能调货-单据查询")]
        public CloudDataEntity GetMoveQuotaInfo()
        {
            CloudDataEntity data = new CloudDataEntity();
            string id = self.GetDbObject.GetString("id");//单据
            // retail_days, noshow1 and sj_days go straight to the query; sj_days is the "recent X
            // days of sales" window.
            int retail_days = self.GetDbObject.GetInt32("retail_days");
            int noshow1 = self.GetDbObject.GetInt32("noshow1");
            int sj_days = self.GetDbObject.GetInt32("sj_days");//近X天销售
            using (var dbbase = self.GetDbBase())
            {
                var dabill = new DASmartMove();
                DbObject row = dabill.GetBillInfo(dbbase, id);
                DbObject newobj = new DbObject();
                // Style-colour rows of the bill with dynamic columns whose names carry numeric
                // prefixes.
                DbArray zdatesc = dabill.QueryMoveQuotaStylec(dbbase, id, retail_days, noshow1, sj_days);
                DbArray indexes = new DbArray();
                if (zdatesc.Count > 0)
                {
                    // Column names are taken from the first row only and sent as "fs" so the
                    // client can build the dynamic columns. The test is a substring match, so a
                    // key such as "11_x" also matches "1_".
                    foreach (var key in ((Dictionary<string, object>)zdatesc[0]).Keys)
                    {
                        if (key.Contains("1_") || key.Contains("2_") || key.Contains("3_") || key.Contains("4_"))
                        {
                            indexes.Add(new DbObject() { { "fieldname", key } });
                        }
                    }
                }
                newobj.Set("main", JsonHelper.ModelToJson(row));
                newobj.Set("fs", JsonHelper.ModelToJson(indexes));
                newobj.Set("stylec", JsonHelper.ModelToJson(zdatesc));
                data.Data = JsonHelper.ModelToJson(newobj);
            }
            return data;
        }
        #endregion

        #region 根据款色获取收货地
        /// <summary>
        /// 根据款色获取收货地
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartmovequota.getdpts.get", "综合智能调货-获取收货地")]
        public CloudDataEntity GetMoveQuotaGetdpts()
        {
            CloudDataEntity data = new CloudDataEntity();
            DbObject db = self.GetDbObject;
            string id = db.GetString("id");
            //订货单下的发货仓
            string indent_id = db.GetString("indent_id");
            string depot_id = db.GetString("depot_id");
            string style_id = db.GetString("style_id");
            string color_id = db.GetString("color_id");
            int retail_days = db.GetInt32("retail_days");
            int noshow1 = self.GetDbObject.GetInt32("noshow1");
            int sj_days = self.GetDbObject.GetInt32("sj_days");//近X天销售
            using (var dbbase = self.GetDbBase())
            {
                var dabill = new DASmartMove();
                DbObject newobj = new DbObject();
                // Candidate receiving depots for one style and colour, with order-bill and
                // sales-window filters.
                DbArray sl = dabill.QueryMoveQuotaStylec2(dbbase, id, depot_id, style_id, color_id, retail_days, noshow1, indent_id, sj_days);
                // Walks backwards so RemoveAt does not shift rows still to be checked; the sending
                // depot is dropped from its own list.
                for (var i = sl.Count - 1; i >= 0; i--)
                {
                    if (sl[i].GetString("depot_id") == depot_id)
                        sl.RemoveAt(i);
                }
                DbArray zdates = new DbArray();
                if (sl.Count > 0)
                {
                    foreach (var key in ((Dictionary<string, object>)sl[0]).Keys)
                    {
                        // This list also includes prefixes 0_ and 5_, unlike the bill query above.
                        if (key.Contains("0_") || key.Contains("1_") || key.Contains("2_")
                            || key.Contains("3_") || key.Contains("4_") || key.Contains("5_"))
                        {
                            zdates.Add(new DbObject() { { "fieldname", key } });
                        }
                    }
                }
                newobj.Set("fs", JsonHelper.ModelToJson(zdates));
                newobj.Set("stylec", JsonHelper.ModelToJson(sl));
                data.Data = JsonHelper.ModelToJson(newobj);
            }
            return data;
        }
        #endregion

        #region 智能调货新增功能
        #region 编辑调货数量
        /// <summary>
        /// 编辑调货数量
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartmovequota.sub.edit", "综合智能调货-编辑调货数量")]
        public CloudDataEntity EditMoveQuotaSub()
        {
            CloudDataEntity data = new CloudDataEntity();
            DbObject db = self.GetDbObject;
            string id = db.GetString("id");//规划单据号
            string style_id = db.GetString("style_id");
            string color_id = db.GetString("color_id");
            string setdepot_id = db.GetString("setdepot_id");
            string getdepot_id = db.GetString("getdepot_id");
            string sizeid = db.GetString("sizeid");
            int nums = db.GetInt32("nums");
            //通过入参信息获取款色box 然后插入调拨单尺寸下的明细              

            if (getstates("u_smart_move", id) > 0)
            {
                throw new Exception("非草稿状态的单不允许操作！");
            }

            using (var dbbase = self.GetDbBase())
            {
                var dabill = new DASmartMove();

                // The style-colour line of this bill supplies the style_code stored on the detail
                // row.
                DbObject stylec = dbbase.Single(@"SELECT id from u_smart_movestylec a where a.code=@code and a.style_id=@style_id and a.color_id=@color_id;",
                    new { code = id, style_id = style_id, color_id = color_id });

                // The SKU is resolved from style, colour and size instead of being sent by the
                // client.
                DbObject cl = dbbase.Single(@"SELECT id from b_clothing a where a.style_id=@style_id and a.color_id=@color_id and a.sizeid=@sizeid;",
                    new { style_id = style_id, color_id = color_id, sizeid = sizeid });

                // A missing line or SKU stops the edit before anything is written.
                if (stylec == null || cl == null)
                    throw new Exception("未找到款色明细表内容或货号不存在！");

                var stylecid = stylec.GetString("id");
                var clothingid = cl.GetString("id");

                // Negative entries are refused after the lookups; unlike EditSub no current
                // quantity is sent back.
                if (nums < 0)
                    throw new Exception("不允许为负数！");

                dbbase.BeginTransaction();
                // Clearing the cell first makes the entry a replacement; zero removes the cell.
                dabill.DelSub(dbbase, id, setdepot_id, getdepot_id, clothingid);
                //如果输入的数量大于0则插入数据
                if (nums > 0)
                {
                    dabill.InsertSub(dbbase, new { id = self.NewId, code = id, style_code = stylecid, setdepot_id = setdepot_id, 
                        getdepot_id = getdepot_id, clothing_id = clothingid, nums = nums });
                }

                //获取可调数量
                DbObject db2 = dabill.GetClothingKDSL(dbbase, id, setdepot_id, clothingid);
                // Over-allocation rolls back and throws instead of returning a reply with Success
                // false.
                if (db2.GetInt32("nums") < 0)
                {
                    dbbase.Rollback();
                    throw new Exception("可调数量不足！");
                }
                dbbase.Commit();
                data.Success = true;
                // The availability row is returned so the client can show the remaining quantity.
                data.Data = JsonHelper.ModelToJson(db2);
            }

            return data;
        }
        #endregion

        #region 审核/登账/反审
        /// <summary>
        /// 用于审核 登账
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartmovequota.states.edit", "综合智能调货-审核登账")]
        public CloudDataEntity MoveQuotaStatesEdit()
        {
            CloudDataEntity data = new CloudDataEntity();
            using (var dbbase = self.GetDbBase())
            {
                var dabill = new DASmartMove();

                string id = self.GetDbObject.GetString("id");
                string typename = self.GetDbObject.GetString("typename");
                DateTime date = self.GetDbObject.GetDateTime("date");
                string comment = self.GetDbObject.GetString("comment");
                // The header is loaded before the switch; a non-empty bill column means the bill
                // was generated from demand.
                DbObject billInfo = dabill.GetBillInfo(dbbase, id);
                var bill = billInfo.GetString("bill");//是否按需求生成
                DbArray oldData = new DbArray();//原有数据

                int cnt = 0;
                switch (typename)
                {
                    case "审核":
                        if (getstates("u_smart_move", id) > 0)
                            throw new Exception("非草稿状态的单不允许审核！");
                        if (getsubscnt("u_smart_movesub", id) <= 0)
                            throw new Exception("没有输入调货明细，不允许操作！");

                        //如果是根据需求生成的单则统计调的数据是否超过需求差数
                        if (!string.IsNullOrWhiteSpace(bill))
                        {
                            // Demand-based bills are checked first: any row whose transfer exceeds
                            // the open demand returns Tag 9001 with those rows, leaving the state
                            // unchanged.
                            DbArray result = dabill.CheckIndentQuotaCynums(dbbase, id, bill);
                            if (result.Count > 0)
                            {
                                data.Success = false;
                                data.MessageInfo = "本次调配数大于需配差数";
                                data.Data = JsonHelper.ModelToJson(result);
                                data.Tag = 9001;
                                return data;
                            }
                        }

                        //超过可配库存检查
                        oldData = dabill.onExistsPnumsIsOut(dbbase, id);
                        if (oldData.Count > 0)
                        {
                            data.Success = false;
                            data.MessageInfo = "可配库存不足";
                            data.Data = JsonHelper.ModelToJson(oldData);
                            data.Tag = 9002;
                            return data;
                        }
                        // Audit sets states 1, sure 1 and chk_sure 0, as in StatesEdit.
                        cnt = dabill.Edit(dbbase, new { states = 1, sure = 1, chk_sure = 0, chk_name = self.UserName, chk_date = date }, new { id = id });
                        break;
                    case "登账":
                        // Posting repeats the demand and stock checks, since quantities may have
                        // changed after the audit.
                        if (getstates("u_smart_move", id) != 1)
                            throw new Exception("非审核状态的单不允许登账！");
                        if (getsubscnt("u_smart_movesub", id) <= 0)
                            throw new Exception("没有输入调货明细，不允许操作！");

                        //如果是根据需求生成的单则统计调的数据是否超过需求差数
                        if (!string.IsNullOrWhiteSpace(bill))
                        {
                            DbArray result = dabill.CheckIndentQuotaCynums(dbbase, id, bill);
                            if (result.Count > 0)
                            {
                                data.Success = false;
                                data.MessageInfo = "本次调配数大于需配差数";
                                data.Data = JsonHelper.ModelToJson(result);
                                data.Tag = 9001;
                                return data;
                            }
                        }

                        //超过可配库存检查
                        oldData = dabill.onExistsPnumsIsOut(dbbase, id);
                        if (oldData.Count > 0)
                        {
                            data.Success = false;
                            data.MessageInfo = "可配库存不足";
                            data.Data = JsonHelper.ModelToJson(oldData);
                            data.Tag = 9002;
                            return data;
                        }
                        #region 调拨生成调拨通知单
                        DASystemFormBill dabillnumber = new DASystemFormBill();
                        Dictionary<string, DbObject> billids = new Dictionary<string, DbObject>();

                        Dictionary<string, string> resetdeotidp = new Dictionary<string, string>();

                        int setdistype = billInfo.GetInt32("setdistype");
                        int getdistype = billInfo.GetInt32("getdistype");


                        // Besides the merchants this query labels each depot 仓 or 店 from its
                        // d_type, which decides the kind of document generated.
                        DbArray dbdata = dbbase.Query(@"
select a.*,
b.merchant_id as setmerchant_id,
c.merchant_id as getmerchant_id,
CASE WHEN b.d_type IN(0,1,10,80,81,90,91) THEN '仓' ELSE '店' END AS setdepottype,
CASE WHEN c.d_type IN(0,1,10,80,81,90,91) THEN '仓' ELSE '店' END AS getdepottype,
d.style_id
from u_smart_movesub a 
left join b_depot b on a.setdepot_id=b.id
left join b_depot c on a.getdepot_id=c.id
left join b_clothing d on a.clothing_id=d.id
where a.code=@code and a.nums>0", new { code = id });


                        //增加单据类型 仓到店的生成配货单(1)，其余生成调拨通知单(0)
                        foreach (var item in dbdata)
                        {
                            var key = "";
                            if (item.GetString("setdepottype") == "仓" && item.GetString("getdepottype") == "店")
                            {
                                key = item.GetString("setdepot_id") + "@" + item.GetString("getdepot_id") + "@1";//按需求
                            }
                            else
                            {
                                key = item.GetString("setdepot_id") + "@" + item.GetString("getdepot_id") + "@0";
                            }
                            var value = item.GetString("setmerchant_id") + "@" + item.GetString("getmerchant_id");
                            if (!resetdeotidp.ContainsKey(key))
                                resetdeotidp.Add(key, value);
                        }

                        dbbase.BeginTransaction();

                        // Collects each generated document as id plus is_quota (1 or 0), which is
                        // returned as "mp_arr" and tells MoveQuotaSingleSure which path to take.
                        DbArray datajson = new DbArray();

                        //用于生成款色明细的sql逻辑 此处不加分批存储处理 数据量不会很大
                        StringBuilder allsql_sub = new StringBuilder();
                        //用于生成款色明细的sql逻辑
                        StringBuilder stylessql_int = new StringBuilder();


                        foreach (var item in resetdeotidp)
                        {
                            var mpid = self.NewId;

                            string setdepot_id = item.Key.Split('@')[0];
                            string getdepot_id = item.Key.Split('@')[1];
                            // Read back from the key's third part.
                            bool is_quota = item.Key.Split('@')[2] == "1" ? true : false;

                            string setmerchant_id = item.Value.Split('@')[0];
                            string getmerchant_id = item.Value.Split('@')[1];


                            // d_type still follows the merchant pair: 0 for the same merchant, 1
                            // for different ones.
                            int d_type = 0;
                            if (setmerchant_id != getmerchant_id)
                            {
                                d_type = 1;
                            }

                            var rows = dbdata.Where(p => p.GetString("setdepot_id") == setdepot_id && p.GetString("getdepot_id") == getdepot_id).ToList();
                            var styles = rows.Select(p => p.GetString("style_id")).Distinct().ToList();//有序

                            if (styles == null || styles.Count() < 0)
                                continue;

                            DbObject md = new DbObject();
                            md.Set("d_type", d_type);
                            md.Set("setdepot_id", setdepot_id);
                            md.Set("getdepot_id", getdepot_id);
                            md.Set("setmerchant_id", setmerchant_id);
                            md.Set("getmerchant_id", getmerchant_id);
                            billids.Add(mpid, md);

                            // The number is allocated from the move-plan or sell-plan sequence
                            // first.
                            var number = dabillnumber.GetID(dbbase, d_type == 0 ? EnumFormType.ft_moveplan : EnumFormType.ft_msellplan, self.UserId, mpid);

                            #region 先插入主记录及插入引用关系表
                            allsql_sub.Clear();


                            DbObject sureobj = new DbObject();
                            sureobj.Set("id", mpid);
                            sureobj.Set("is_quota", is_quota ? 1 : 0);
                            datajson.Add(sureobj);

                            // Quota documents get a number from the ft_quota sequence instead, and
                            // their header goes to u_quota with byref 0; both header kinds record
                            // the creating user id in cr_user.
                            if (is_quota)
                            {
                                number = dabillnumber.GetID(dbbase, EnumFormType.ft_quota, self.UserId, mpid);
                                allsql_sub.Append(@"
                        insert into u_quota(id,states,code,bill,d_type,setmerchant_id,setdepot_id,depot_id,merchant_id,crdate,cr_date,cr_name,chk_date,chk_sure,chk_name,sure,set_date,comment,selltype,salestype,byref,cr_user)
                        values(@id,0,@code,@bill,@d_type,@setmerchant_id,@setdepot_id,@depot_id,@merchant_id,@date,@date,@cr_name,'',0,'',0,@date,@comment,@selltype,@salestype,0,@cr_user);
                        ");
                            }
                            else
                            {
                                allsql_sub.Append(@"
                        insert into u_moveplan(id,states,code,bill,d_type,setmerchant_id,setdepot_id,depot_id,merchant_id,crdate,cr_date,cr_name,chk_date,chk_sure,chk_name,sure,set_date,comment,selltype,salestype,cr_user)
                        values(@id,0,@code,@bill,@d_type,@setmerchant_id,@setdepot_id,@depot_id,@merchant_id,@date,@date,@cr_name,'',0,'',0,@date,@comment,@selltype,@salestype,@cr_user);
                        ");
                            }


                            // One parameter set serves both header inserts, since they use the
                            // same parameter names.
                            dabill.createMovePlanBill(dbbase, allsql_sub.ToString(), new
                            {
                                id = mpid,
                                code = number,
                                bill = id,
                                d_type = d_type,
                                setmerchant_id = setmerchant_id,
                                setdepot_id = setdepot_id,
                                depot_id = getdepot_id,
                                merchant_id = getmerchant_id,
                                date = self.GetDate.ToString(),
                                cr_name = self.UserName,
                                comment = billInfo.GetString("comment") ?? "",
                                selltype = billInfo.GetValue("selltype"),
                                salestype = billInfo.GetValue("salestype"),
                                cr_user = self.UserId.ToString()
                            });

                            // The reference row links the transfer bill to the generated document
                            // whichever table it lives in.
                            dabill.InsertRef(dbbase, new
                            {
                                id = self.NewId,
                                aform = id,
                                bform = mpid
                            });
                            #endregion

                            #region 插入款色等信息
                            // Quota rows skip the price lookups: prices come from b_style, s_price
                            // equals x_price and discount is 1.
                            if (is_quota)
                            {
                                for (int i = 0; i < styles.Count(); i++)
                                {
                                    string setdepot = styles[i];

                                    var boxid = self.NewId;
                                    // Same box numbering as the notices: L00001 for the first
                                    // style.
                                    var boxno = "L" + (i + 1).ToString().PadLeft(5, '0');
                                    stylessql_int.Append(
                            string.Format(@"
                        insert into u_quotastyle(id,code,boxid,style_id,j_cost,j_price,x_price,s_price,discount)
                        select '{0}','{1}','{2}','{3}',a.j_cost,a.j_price,a.x_price,a.x_price,1 from b_style a where a.id='{3}';
                        ",
                    boxid,
                    mpid,
                    boxno,
                    styles[i]
                    ));

                                    var clothings = rows.Where(p => p.GetString("style_id") == styles[i]).ToList();
                                    foreach (var sub in clothings)
                                    {
                                        var subid = self.NewId;
                                        stylessql_int.Append(
                string.Format(@"
                        insert into u_quotasub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,s_price,discount)
                        select '{0}','{1}','{2}','{3}',{4},a.j_cost,a.j_price,a.x_price,a.x_price,1 from b_style a where a.id='{5}';
                        ",
                subid,
                mpid,
                boxid,
                sub.GetString("clothing_id"),
                sub.GetInt32("nums"),
                styles[i]
                ));
                                    }
                                }
                            }
                            else
                            {
                                //设置价格用到的类
                                for (int i = 0; i < styles.Count(); i++)
                                {
                                    string setdepot = styles[i];
                                    BLStyleSellPriceDomain blsp = new BLStyleSellPriceDomain(dbbase, setdepot_id, setdepot, setdistype, self.Params);
                                    blsp.sellprice.price_type = 0;
                                    DepotStyleSellPrice pdomain = blsp.GetPrice();

                                    string getdepot = styles[i];
                                    BLStyleSellPriceDomain blsp1 = new BLStyleSellPriceDomain(dbbase, getdepot_id, getdepot, getdistype, self.Params);
                                    blsp1.sellprice.price_type = 1;
                                    DepotStyleSellPrice pdomain_get = blsp1.GetPrice();

                                    var boxid = self.NewId;
                                    var boxno = "L" + (i + 1).ToString().PadLeft(5, '0');

                                    stylessql_int.Append(
$@"
insert into u_moveplanstyle(id,code,boxid,style_id,j_cost,j_price,x_price,s_price,discount,get_x_price,get_s_price,get_discount)
select '{boxid}','{mpid}','{boxno}','{styles[i]}',
a.j_cost,{pdomain.j_price},{pdomain.x_price},{pdomain.s_price},{pdomain.discount},
{pdomain_get.x_price},{pdomain_get.s_price},{pdomain_get.discount}
from b_style a where a.id='{styles[i]}';
");

                                    var clothings = rows.Where(p => p.GetString("style_id") == styles[i]).ToList();
                                    foreach (var sub in clothings)
                                    {
                                        var subid = self.NewId;
                                        stylessql_int.Append(
$@"
insert into u_moveplansub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,s_price,discount,get_x_price,get_s_price,get_discount)
select '{subid}','{mpid}','{boxid}','{sub.GetString("clothing_id")}',{sub.GetInt32("nums")},
a.j_cost,{pdomain.j_price},{pdomain.x_price},{pdomain.s_price},{pdomain.discount},
{pdomain_get.x_price},{pdomain_get.s_price},{pdomain_get.discount}
from b_style a where a.id='{styles[i]}';
");
                                    }
                                }
                            }
                            #endregion
                        }
                        // All style and size rows of every document run in one batch inside the
                        // transaction.
                        dabill.createMovePlanBill(dbbase, stylessql_int.ToString(), new { });
                        #endregion

                        // Posting sets states 2 with sure and chk_sure 1 before commit.
                        cnt = dabill.Edit(dbbase, new { states = 2, sure = 1, chk_sure = 1, chk_name = self.UserName, chk_date = date }, new { id = id });
                        dbbase.Commit();

                        DbObject d_temp = new DbObject();
                        d_temp.Set("mp_arr", JsonHelper.ModelToJson(datajson));
                        data.Data = JsonHelper.ModelToJson(d_temp);
                        break;
                    case "反审核":
                        if (getstates("u_smart_move", id) != 1)
                            throw new Exception("非审核状态的单不允许反审核！");

                        // Reverting returns an audited bill to draft and stamps the current time.
                        cnt = dabill.Edit(dbbase, new { states = 0, sure = 0, chk_sure = 0, chk_name = self.UserName, chk_date = self.GetDate }, new { id = id });
                        break;
                    case "反登账":
                        throw new Exception("不允许反登账！");
                    default:
                        break;
                }
                // An unknown typename leaves cnt at 0 and ends in "操作失败".
                if (cnt <= 0) throw new Exception("操作失败！");
            }
            return data;
        }
        #endregion

        #region 单个审核/登账
        /// <summary>
        /// 用于审核 登账
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartmovequota.single.sure", "综合智能调货-单个审核登账")]
        public CloudDataEntity MoveQuotaSingleSure()
        {
            CloudDataEntity returndata = new CloudDataEntity();

            string billid = self.Get("billid").Value;
            string id = self.Get("id").Value;
            // Each option below is switched on only by the exact string "1"; any other value, or a
            // missing one, leaves the step out.
            string surenumber_tz = self.Get("sure_tz").Value;//登账
            string add_moveset = self.Get("add_moveset").Value;//生成
            string sure_moveset = self.Get("sure_moveset").Value;//审核
            string sure_moveget = self.Get("sure_moveget").Value;//新增登账
            string sure_quota = self.Get("sure_quota").Value;//确认调货单
            // is_quota "0" selects the notice path; any other value selects the quota path.
            string is_quota = self.Get("is_quota").Value;//是否是配货
            string dpk = self.Get("dpk").Value;
            // The date must parse; an unparsable value throws before the try block and is not
            // recorded on the reference row.
            DateTime date = System.Convert.ToDateTime(self.Get("date").Value);
            self.CheckStringParams("通知单或配货单id", id, true, 301);

            DASmartMove dabill = new DASmartMove();

            BLRefreshSummary blrefreshsummary = new BLRefreshSummary();

            using (var dbbase = self.GetDbBase())
            {
                try
                {
                    if (is_quota == "0")
                    {
                        DbObject dbobj = dbbase.Single(@"SELECT * FROM u_moveplan where id=@id", new { id = id });
                        // Totals are refreshed before the optional pack split and the checks.
                        blrefreshsummary.RefreshMoveplan(dbbase, id);

                        // When dpk is "1", GetStyleQuotadp splits the packed quantities and the
                        // totals are refreshed again so the checks see the split rows.
                        if (dpk == "1")//是否处理打印件
                        {
                            //拆打包 用于拆分计算出来的数据
                            BLArchivesStyle dostyleinfount = new BLArchivesStyle();
                            dostyleinfount.GetStyleQuotadp(dbbase, id, 1022001);
                            blrefreshsummary.RefreshMoveplan(dbbase, id);
                        }

                        //登账检查
                        if (surenumber_tz == "1")
                        {
                            //检查锁账
                            var blchk = new BLFormCheckCommon(self.Params);
                            blchk.CheckLockzmDate(dbbase, dbobj.GetString("setdepot_id"), date);

                            if (dbobj.GetInt32("d_type") == 0)
                            {
                                //调拨检查
                                var mp = blchk.GetMovePlan(dbbase, id);
                                if (mp.tag != 0) throw new Exception(ConvertTag2Msg(mp.tag));
                            }

                            if (dbobj.GetInt32("d_type") == 1)
                            {
                                //调拨检查
                                var mp = blchk.GetMsellPlan(dbbase, id);
                                if (mp.tag != 0) throw new Exception(ConvertTag2Msg(mp.tag));
                            }

                            DSMovePlan blsure = new DSMovePlan(self.Params);
                            blsure.ChkSure(dbbase, id, self.GetDate, "综合智能调货登账自动生成");
                            blsure.Sure(dbbase, id, self.GetDate, "综合智能调货登账自动生成");
                            dabill.UpdateRef(dbbase, new { msg1 = "自动登账成功" }, new { aform = billid, bform = id });

                            #region 旧逻辑
                            // The conversion driven by system parameters P1007001 and P1007002
                            // runs for every menu except 1024009.
                            if (self.MenuId != 1024009)
                            {
                                //是否自动转成调拨单
                                bool tz_moveplan_f = SystemParamsHelper.GetParams().GetBoolean("P1007001");//生成的通知单是否是的转成调拨单
                                bool tz_sell_move = SystemParamsHelper.GetParams().GetBoolean("P1007002");//生成的通知单是否是的转成调拨单

                                BLFromRefPubilc blrefpublic = new BLFromRefPubilc();
                                //调拨通知单
                                if (tz_moveplan_f && dbobj.GetInt32("d_type") == 0)
                                {
                                    string moveid = self.NewId;
                                    blrefpublic.MoveRefMovePlan(dbbase, moveid, id, self);
                                }

                                //销售通知单
                                if (tz_sell_move && dbobj.GetInt32("d_type") == 1)
                                {
                                    string sellmoveid = self.NewId;
                                    blrefpublic.MoveSellRefMovePlan(dbbase, sellmoveid, id, self);
                                }
                            }
                            #endregion
                        }

                        //调拨单操作
                        if (add_moveset == "1")
                        {
                            BLFromRefPubilc blrefpublic = new BLFromRefPubilc();

                            //发货仓
                            if (dbobj.GetInt32("d_type") == 0)
                            {
                                //调拨单
                                string moveid = self.NewId;
                                blrefpublic.MoveRefMovePlan(dbbase, moveid, id, self);

                                // sure_moveset "1" audits and posts the sending side of the new
                                // bill; sure_moveget "1" then posts its receiving side through
                                // GetSure. sure_moveget has no effect without sure_moveset.
                                if (sure_moveset == "1")//新增审核完单据才请求
                                {
                                    DSMove setdomain = new DSMove(self.Params);
                                    setdomain.ChkSure(dbbase, moveid, self.GetDate, "综合智能调货登账自动生成");
                                    setdomain.Sure(dbbase, moveid, self.GetDate, "综合智能调货登账自动生成");
                                    if (sure_moveget == "1")//登账
                                    {
                                        DSMove getdomain = new DSMove(self.Params);
                                        getdomain.GetSure(dbbase, moveid, self.GetDate);
                                    }
                                }
                            }

                            //销售仓
                            if (dbobj.GetInt32("d_type") == 1)
                            {
                                //销售单
                                string sellid = self.NewId;
                                blrefpublic.MoveSellRefMovePlan(dbbase, sellid, id, self);
                                if (sure_moveset == "1")//新增审核完单据才请求
                                {
                                    DSMsell setdomain = new DSMsell(self.Params);
                                    setdomain.ChkSure(dbbase, sellid, self.GetDate, "综合智能调货登账自动生成");
                                    setdomain.Sure(dbbase, sellid, self.GetDate, "综合智能调货登账自动生成");
                                    if (sure_moveget == "1")//登账
                                    {
                                        DSMsell getdomain = new DSMsell(self.Params);
                                        getdomain.GetSure(dbbase, sellid, self.GetDate);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Quota path: totals and prices are refreshed before anything else, and
                        // again after an optional pack split.
                        blrefreshsummary.RefreshQuota(dbbase, id);
                        BLStylePriceRefreshPublic blsp = new BLStylePriceRefreshPublic(self.Params);
                        blsp.RefreshPricePublic(dbbase, id, 1021001);

                        if (dpk == "1")//是否处理打印件
                        {
                            BLArchivesStyle dostyleinfount = new BLArchivesStyle();
                            dostyleinfount.GetStyleQuotadp(dbbase, id, 1021001);
                            blrefreshsummary.RefreshQuota(dbbase, id);
                            blsp.RefreshPricePublic(dbbase, id, 1021001);
                        }

                        //登账检查
                        if (sure_quota == "1")
                        {
                            //检查单据是否锁账
                            DbObject dobj = dbbase.Single("select setdepot_id from u_quota where id=@id", new { id = id });
                            var blchk = new BLFormCheckCommon(self.Params);
                            blchk.CheckLockzmDate(dbbase, dobj.GetString("setdepot_id"), date);
                            //库存检查
                            FormCheckCommon tag = blchk.GetQuota(dbbase, id);
                            if (tag.tag != 0) throw new Exception(ConvertTag2Msg(tag.tag));

                            //配货操作
                            DSQuota setdomain = new DSQuota(self.Params);
                            setdomain.ChkSure(dbbase, id, self.GetDate, "综合智能调货登账自动生成");
                            setdomain.Sure(dbbase, id, self.GetDate, "综合智能调货登账自动生成");
                            dabill.UpdateRef(dbbase, new { msg1 = "自动登账成功" }, new { aform = billid, bform = id });
                            // Success is set to true only on this path; the notice path leaves it
                            // as the entity's default.
                            returndata.Success = true;
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // Failures are not rethrown: Success becomes false and the message goes into
                    // the reference row's msg1, and a failure of that write is ignored.
                    returndata.Success = false;

                    try
                    {
                        dabill.UpdateRef(dbbase, new { msg1 = ex.Message }, new { aform = billid, bform = id });
                    }
                    catch (System.Exception)
                    {
                    }
                }
            }

            return returndata;
        }
        #endregion

        #region 更新选货信息
        /// <summary>
        /// 更新选货信息
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartmovequota.sellinfo.update", "综合智能调货-更新通知捡货信息")]
        public CloudDataEntity MoveQuotaUpdateSellInfo()
        {
            CloudDataEntity data = new CloudDataEntity();
            using (var dbbase = self.GetDbBase())
            {
                var dabill = new DASmartMove();
                string id = self.GetDbObject.GetString("id");//规划存储过程id
                string moveplan_id = self.GetDbObject.GetString("moveplan_id");//通知单id
                string sell_code = self.GetDbObject.GetString("sell_code");//销售捡货单号
                string msg1 = self.GetDbObject.GetString("msg1");//自动登账标签
                // Stores the picking bill number in msg2 and the posting label in msg1 of the
                // reference row linking the bill to one notice.
                dabill.UpdateRef(dbbase, new { msg2 = sell_code, msg1 = msg1 }, new { aform = id, bform = moveplan_id });
            }
            return data;
        }
        #endregion

        #region 获取生成的调拨通知单配货单
        /// <summary>
        /// 获取生成的调拨通知单配货单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartmovequota.createdbills.get", "综合智能调货-获取生成的调拨通知单和配货单")]
        public CloudDataEntity MoveQuotaGetCreatedBills()
        {
            CloudDataEntity data = new CloudDataEntity();
            using (var dbbase = self.GetDbBase())
            {
                var dabill = new DASmartMove();
                var id = self.GetDbObject.GetString("id");//存储过程id

                DbObject rdata = new DbObject();
                // Generated notices and quota bills are returned separately as "arr1" and "arr2".
                DbArray moveplans = dabill.GetMoveplanBills(dbbase, id);
                DbArray quotas = dabill.GetQuotaBills(dbbase, id);
                rdata.Set("arr1", JsonHelper.ModelToJson(moveplans));
                rdata.Set("arr2", JsonHelper.ModelToJson(quotas));

                data.Data = JsonHelper.ModelToJson(rdata);
            }
            return data;
        }
        #endregion
        #endregion

        #region 智能调货新增逻辑
        #region 获取智能调货款式
        /// <summary>
        /// 智能调货获取需要调货的款式信息
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartmovequota.styles.get", "综合智能调货-智能调货获取需要调货的款式信息")]
        public CloudDataEntity GetMoveQuotaGetAutoInfo()
        {
            CloudDataEntity data = new CloudDataEntity();
            string id = self.Get("id").Value;//规划存储过程查询id

            self.CheckStringParams("单据编号", id, true, 301);

            using (var dbbase = self.GetDbBase())
            {
                DASmartMove dabill = new DASmartMove();

                DbObject dbobject = new DbObject();

                // The bill data is refreshed first so that the depot and style lists below come
                // from current figures.
                dabill.RefreshBill(dbbase, CloudHelper.PowerDB(), self.UserId, id);//先刷新一下数据

                // Depot and style selections for the current user; only the number of depots is
                // returned.
                DbArray setdpts = dabill.GetSelectdpts(dbbase, CloudHelper.PowerDB(), self.UserId, self.UserName);
                DbArray styles = dabill.GetSelectStyles(dbbase, CloudHelper.PowerDB(), self.UserId, self.UserName);

                dbobject.Set("depot_nums", setdpts.Count);
                dbobject.Set("styles", JsonHelper.ModelToJson(styles));

                data.Data = JsonHelper.ModelToJson(dbobject);
            }
            return data;
        }
        #endregion

        #region 智能调货
        /// <summary>
        /// 智能调货调货数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartmovequota.automove.set", "综合智能调货-按款智能调货")]
        public CloudDataEntity AutoMove()
        {
            CloudDataEntity data = new CloudDataEntity();
            string id = self.Get("id").Value;//规划存储过程查询id
            string style_id = self.Get("style_id").Value;
            string styleid = self.Get("styleid").Value;
            string stylename = self.Get("stylename").Value;
            // retail_days narrows which stores count as needing or offering stock.
            int retail_days = self.Get("retail_days").ToInt32();
            self.CheckStringParams("单据编号", id, true, 301);
            self.CheckStringParams("款式编号", style_id, true, 301);

            using (var dbbase = self.GetDbBase())
            {
                DASmartMove dabill = new DASmartMove();

                StringBuilder sqlbuilder = new StringBuilder();

                StringBuilder datamsg = new StringBuilder();

                // One row per store and SKU that needs stock, with its need, current stock, sales
                // and coordinates.
                DbArray indepots = dabill.GetMoveInDepots(dbbase, id, style_id, retail_days);
                // With no demand rows, nothing is written and only the message is returned.
                if (indepots.Count == 0)
                {
                    data.MessageInfo = string.Format("{0} 此款式没有需要调货的店铺！", styleid + " " + stylename);
                    return data;
                }
                // Supplier rows are loaded once and shared by every demand row; their can_nums is
                // lowered in place, so later demands see only what earlier ones left.
                DbArray outdepots = dabill.GetMoveOutDepots(dbbase, id, style_id, retail_days);

                foreach (var indepot in indepots)
                {
                    #region 入属性
                    var indepot_id = indepot.GetString("depot_id");//规划店铺id
                    var in_clothingid = indepot.GetString("clothing_id");//规划款式id
                    var in_styleid = indepot.GetString("style_code");//款色编码
                    var in_depotid = indepot.GetString("depotid");//规划店铺编码
                    var in_depotname = indepot.GetString("depotname");//规划店铺名称
                    var clothingid = indepot.GetString("clothingid");
                    var qty = indepot.GetInt32("nums");//销售数量
                    var k_num = indepot.GetInt32("k_num");//目前库存数量
                    var need_nums = indepot.GetInt32("need_nums");//需求数量
                    double in_longitude = indepot.GetDouble("st_longitude");
                    double in_latitude = indepot.GetDouble("st_latitude");
                    #endregion

                    #region 展示详情
                    datamsg.Append(string.Format(@"
需求店铺：{0}，需求商品：{1}，销售数量：{2}，目前库存：{3}，需求数量：{4}
", in_depotid + " " + in_depotname, clothingid, qty, k_num, need_nums));
                    #endregion

                    // The shared supplier list is sorted again by distance from this store each
                    // time, so the nearest suppliers are tried first.
                    SortDepots(ref outdepots, in_longitude, in_latitude);

                    // Quantity already arranged for this demand row.
                    int thisnums = 0;
                    foreach (var outdepot in outdepots)
                    {
                        #region 出属性
                        var outdepot_id = outdepot.GetString("depot_id");//规划店铺id
                        var out_clothingid = outdepot.GetString("clothing_id");//规划款式id
                        var out_qty = outdepot.GetInt32("nums");
                        var out_k_num = outdepot.GetInt32("k_num");//目前库存数量
                        var out_depotid = outdepot.GetString("depotid");//规划店铺编码
                        var out_depotname = outdepot.GetString("depotname");//规划店铺名称
                        #endregion

                        // Stops as soon as the need is met.
                        if (thisnums >= need_nums)
                        {
                            break;
                        }

                        // Only suppliers of the same SKU count, and a store never supplies itself.
                        if (in_clothingid != out_clothingid)
                        {
                            continue;
                        }
                        if (indepot_id == outdepot_id)//排除自身
                        {
                            continue;
                        }

                        int out_can_nums = outdepot.GetInt32("can_nums");//剩余的可调数量

                        int out_need_nums = need_nums - thisnums;//还需要调的数量
                        int real_out_nums = 0;
                        // Takes the smaller of what the supplier can give and what is still
                        // needed. For example need 5: a supplier with 3 gives 3, then one with 4
                        // gives 2 and keeps 2. A supplier with 0 still produces a MERGE that adds
                        // 0.
                        if (out_can_nums <= out_need_nums)//可调数量不足时全部调出，否则只调还需要的数量
                        {
                            real_out_nums = out_can_nums;
                        }
                        else
                        {
                            real_out_nums = out_need_nums;
                        }

                        // Each transfer is logged with its distance, depots and quantities, so the
                        // user can see the reasoning.
                        datamsg.Append(string.Format(@"√距离：{0}米，调出店铺：{1}，调入店铺：{2}，可调出数量：{3}，实际调出数量：{4}，调出后剩余可调数量：{5}
", outdepot.GetDouble("distance"), out_depotid + " " + out_depotname, in_depotid + " " + in_depotname,
out_can_nums, real_out_nums, out_can_nums - real_out_nums));
                        #region 生成sql
                        // MERGE inserts a new detail row or adds to the stored quantity of the
                        // same bill, style, sender, receiver and SKU, so running the transfer
                        // again accumulates quantities.
                        sqlbuilder.Append(
    string.Format(@"
MERGE INTO u_smart_movesub as t
using(select @code as code,{0} as style_code,{1} as setdepot_id,{2} as getdepot_id,{3} as clothing_id,{4} as nums) as s
on(t.code=s.code and t.style_code=s.style_code and t.setdepot_id=s.setdepot_id and t.getdepot_id=s.getdepot_id and t.clothing_id=s.clothing_id)
when not matched then insert(id,code,style_code,setdepot_id,getdepot_id,clothing_id,nums)
values(dbo.func_newid(),s.code,s.style_code,s.setdepot_id,s.getdepot_id,s.clothing_id,s.nums)
when matched then update set t.nums=isnull(t.nums,0)+isnull(s.nums,0);
", in_styleid, outdepot_id, indepot_id, in_clothingid, real_out_nums));
                        #endregion
                        // The running total drives the stop test above; the supplier's remaining
                        // capacity is written back for later demands.
                        thisnums = thisnums + real_out_nums;//累计调货数量 做判断
                        outdepot.Set("can_nums", out_can_nums - real_out_nums);
                    }
                    // A demand row that found no supplier is marked with × in the log.
                    if (thisnums == 0)
                    {
                        datamsg.Append("×未找到符合条件的店铺进行调货\r\n");
                    }
                }
                //执行调货数据
                dbbase.BeginTransaction();
                dbbase.Execute(sqlbuilder.ToString(), new { code = id });
                dbbase.Commit();

                // MessageInfo carries the whole transfer log as text.
                data.MessageInfo = datamsg.ToString();
            }
            return data;
        }
        #endregion

        #region 根据经度纬度排序数据
        /// <summary>
        /// Stores each supplier's distance from the given point on the row itself, then sorts the
        /// list in place, nearest first.
        /// </summary>
        private void SortDepots(ref DbArray items, double st_longitude, double st_latitude)
        {
            foreach (var item in items)
            {
                // Arguments are passed latitude first, matching GetDistance's parameter order.
                item.Set("distance", GetDistance(st_latitude, st_longitude, item.GetDouble("st_latitude"), item.GetDouble("st_longitude")));
            }
            items.Sort((d1, d2) =>
            {
                return d1.GetDouble("distance").CompareTo(d2.GetDouble("distance"));
            });
        }

        #region GPS经纬度距离计算
        /// <summary>
        /// Great-circle distance by the haversine formula: the latitude and longitude differences
        /// in radians feed 2R·asin(√(sin²(Δlat/2)+cos lat1·cos lat2·sin²(Δlng/2))), rounded to two
        /// decimals. Two points one degree of latitude apart give about 111319.49 metres.
        /// </summary>
        public double GetDistance(double lat1, double lng1, double lat2, double lng2)
        {
            double radLat1 = Rad(lat1);
            double radLng1 = Rad(lng1);
            double radLat2 = Rad(lat2);
            double radLng2 = Rad(lng2);
            double a = radLat1 - radLat2;
            double b = radLng1 - radLng2;
            double result = 2 * Math.Asin(Math.Sqrt(Math.Pow(Math.Sin(a / 2), 2) + Math.Cos(radLat1) * Math.Cos(radLat2) * Math.Pow(Math.Sin(b / 2), 2))) * EARTH_RADIUS;
            return Math.Round(result, 2);
        }

        /// <summary>
        /// Degrees to radians: 180 gives π and 90 gives π/2.
        /// </summary>
        private double Rad(double d)
        {
            return d * Math.PI / 180.0;
        }
        #endregion
        #endregion
        #endregion

        #region 新的调货预备表
        /// <summary>
        /// BRARINO.SmartShop:查询的调货预备单据列表
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartpremove.bills.get", "调货预备查询单据列表查询")]
        public CloudDataEntity GetPreMoveBillListPager()
        {
            CloudDataEntity data = new CloudDataEntity();
            DbPageTable pagetable = new DbPageTable();

            using (
                var dbbase = self.GetDbBase())
            {
                var dabill = new DASmartMove();
                pagetable.PageIndex = self.Get("pageindex").ToInt32();
                pagetable.PageSize = self.Get("pagesize").ToInt32();
                // The pre-transfer list has its own paging query but the same page table in and
                // out as GetBillListPager.
                pagetable = dabill.GetPreMoveBillsPager(dbbase, pagetable, self.Params);
            }

            data.Data = JsonHelper.ModelTofastJSON(pagetable.Data);
            data.RecordCount = pagetable.RecordCount;
            return data;
        }
        #endregion
        #region 获取单据主属性和款式

        /// <summary>
        /// 配货查询单据查询逻辑
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartpremove.bill.get", "综合智能调货-单据查询")]
        public CloudDataEntity GetPreMoveInfo()
        {
            CloudDataEntity data = new CloudDataEntity();
            string id = self.GetDbObject.GetString("id");//单据
            int retail_days = self.GetDbObject.GetInt32("retail_days");
            int noshow1 = self.GetDbObject.GetInt32("noshow1");
            int sj_days = self.GetDbObject.GetInt32("sj_days");//近X天销售
            using (var dbbase = self.GetDbBase())
            {
                var dabill = new DASmartMove();
                DbObject row = dabill.GetBillInfo(dbbase, id);
                DbObject newobj = new DbObject();
                // Rows are queried for the depot stored on the bill header.
                DbArray zdatesc = dabill.QueryPreMoveStylec(dbbase, id, row.GetString("depot_id"), retail_days, noshow1);
                //删除本身默认带来的数量
                for (var i = zdatesc.Count - 1; i >= 0; i--)
                {
                    var item = zdatesc[i];
                    if (item.ContainsKey("2_Z1nums") && item.GetInt32("2_Z1nums") <= 0
                        && item.ContainsKey("4_Z1nums") && item.GetInt32("4_Z1nums") <= 0)
                    {
                        zdatesc.RemoveAt(i);
                    }
                }
                DbArray indexes = new DbArray();
                if (zdatesc.Count > 0)
                {
                    foreach (var key in ((Dictionary<string, object>)zdatesc[0]).Keys)
                    {
                        // Column names again come from the first remaining row, this time with
                        // prefixes 0_, 2_, 3_ and 4_.
                        if (key.Contains("0_") || key.Contains("2_") || key.Contains("3_") || key.Contains("4_"))
                        {
                            indexes.Add(new DbObject() { { "fieldname", key } });
                        }
                    }
                }
                newobj.Set("main", JsonHelper.ModelToJson(row));
                newobj.Set("fs", JsonHelper.ModelToJson(indexes));
                newobj.Set("stylec", JsonHelper.ModelToJson(zdatesc));
                data.Data = JsonHelper.ModelToJson(newobj);
            }
            return data;
        }
        #endregion


        #region 用于单据保存
        /// <summary>
        /// BRARINO.SmartShop:用于多款多店调拨单据保存
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartpremove.bill.save", "调货预备查询单据保存")]
        public CloudDataEntity SaveRefBill()
        {
            CloudDataEntity data = new CloudDataEntity();

            using (var dbbase = self.GetDbBase())
            {
                var dabill = new DASmartMove();
                var danumber = new DASystemFormBill();

                string id = string.Empty;
                string code = string.Empty;

                DbObject dbp = self.GetDbObject;
                id = dbp.GetString("id");
                code = dbp.GetString("code");
                int setdistype = dbp.GetInt32("setdistype");//发货仓发货类型
                int getdistype = dbp.GetInt32("getdistype");//收货仓发货类型
                string selltype = dbp.GetString("selltype");
                string salestype = dbp.GetString("salestype");
                string comment = dbp.GetString("comment");
                // The receiving store arrives as depot_id and is stored in the header's indent_id
                // column.
                string indent_id = dbp.GetString("depot_id");//收货仓 

                // A receiving store is required before anything is read or written.
                if (string.IsNullOrEmpty(indent_id))
                {
                    throw new Exception("调入店铺不允许为空！");
                }
                #region 基础信息检查完成后 插入分析表用于生成源明细
                // Update path: only draft bills may be saved.
                if (!string.IsNullOrEmpty(id))
                {
                    //检查状态
                    if (getstates("u_smart_move", id) > 0)
                        throw new Exception("非草稿状态的单不允许保存！");


                    // Header update, receiving-store update and DeleteSelfDepot for the same store
                    // commit together.
                    dbbase.BeginTransaction();
                    //数据修改的时候刷新新的供货店铺
                    dabill.UpdateBill(dbbase, new
                    {
                        setdistype = setdistype,
                        getdistype = getdistype,
                        selltype = selltype,
                        salestype = salestype,
                        comment = comment,
                        indent_id = indent_id
                    }, id);
                    dabill.UpdateInDepot(dbbase, id, indent_id);

                    dabill.DeleteSelfDepot(dbbase, id, indent_id);
                    dbbase.Commit();
                }
                else
                {
                    id = self.NewId;
                    code = danumber.GetID(dbbase, EnumFormType.ft_msmartmove, self.UserId, id);

                    // New pre-transfer bills start as drafts like SaveBill's, but the receiving
                    // store is always stored and never replaced with null.
                    var obj = new
                    {
                        id = id,
                        d_type = 0,
                        states = 0,
                        code = code,
                        setdistype = setdistype,
                        getdistype = getdistype,
                        selltype = selltype,
                        salestype = salestype,
                        cr_name = self.UserName,
                        cr_date = self.GetDate,
                        chk_sure = 0,
                        sure = 0,
                        comment = comment,
                        indent_id = indent_id
                    };
                    // Header insert and receiving-store update share one transaction.
                    dbbase.BeginTransaction();
                    dabill.SaveBill(dbbase, obj);
                    dabill.UpdateInDepot(dbbase, id, indent_id);
                    dbbase.Commit();
                }
                #endregion

                #region 生成返回数据
                DbObject dbobj = new DbObject();
                dbobj.Set("id", id);
                dbobj.Set("code", code);
                data.Data = JsonHelper.ModelToJson(dbobj);
                #endregion
            }
            return data;
        }
        #endregion

        #region 智能调货-根据设置自动计算数据
        /// <summary>
        ///  智能调货-根据设置自动计算数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartpremove.bill.calc", "计算数据")]
        public CloudDataEntity PreCalc()
        {
            CloudDataEntity data = new CloudDataEntity();
            var dabill = new DASmartMove();

            string id = self.GetDbObject.GetString("id");
            // A missing or zero cap becomes 200000 rows.
            int maxrecord_nums = self.GetDbObject.GetInt32("maxrecord_nums");//计算的最大记录数，如果为0则默认为200000
            if (maxrecord_nums == 0)
                maxrecord_nums = 200000;

            self.CheckStringParams("id", id, true, 301);

            // Only draft bills may be recalculated.
            if (getstates("u_smart_move", id) > 0)
            {
                throw new Exception("非草稿状态的单不允许操作！");
            }

            using (var poweredDB = self.GetDbPower())
            {
                using (var dbbase = self.GetDbBase())
                {
                    // The header is read before the transaction so that its depot_id is at hand
                    // after the calculation.
                    var movebillinfo = dabill.GetBillInfo(dbbase, id);
                    dbbase.BeginTransaction();
                    // The calculation runs on the main connection, with the second connection's
                    // Database passed in.
                    dabill.PreCalc(dbbase, poweredDB.Database, self.UserId, id, maxrecord_nums);
                    // DeleteSelfDepot runs after PreCalc for the header's depot, in the same
                    // transaction, so it applies to the rows PreCalc has just written.
                    dabill.DeleteSelfDepot(dbbase, id, movebillinfo.GetString("depot_id"));
                    dbbase.Commit();
                }
            }
            return data;
        }

        #endregion
    }
}
