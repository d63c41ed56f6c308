/*
 * Serves the WeChat wholesale front end with product-repair endpoints: grid column definitions, a
 * paged repair list, a display switch, repair-code generation, style and clothing lookups, and
 * creating, reading and editing repair records. Each endpoint reads its inputs through the
 * inherited `self` context, opens a `DbBase` inside a using block, hands queries and writes to
 * `DARepair` or `DASystemFormBill`, and returns JSON in a `CloudDataEntity`. The longest path is
 * `Addrepairrecordpos`. For a headquarters repair of pre-sale goods, it inserts the repair record
 * and then, inside one transaction, builds a return request, a return-handling document and a
 * return-outbound document. It audits and confirms each document before deriving the next one.
 */
using System;
using BRARINO.WeiXin.DataAccess;
using Cloud.Public;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using System.Data;
using System.Collections.Generic;
using Cloud.Public.BusinessLogic.refbill;
using Cloud.Public.BusinessLogic.system;
using Cloud.Domain.BusinessLogic;
using Cloud.DataService.BusinessLogic;

namespace BRARINO.WeiXin.BusinessLogic {   

    /// <summary>
    /// Holds the repair endpoints. Every public method carries an `ApiAttr` with an identifier
    /// string and a description, and all of them share the request context `self` from
    /// `BaseBusiness`.
    /// </summary>
    [ApiAttr("批发-商品维修")]
    public class BLRepair : BaseBusiness {

        /// <summary>
        /// 获取字段列信息
        /// </summary>
        /// <returns>json格式表列对象</returns>
        [ApiAttr("business.weixin.repair.fields.get", "到货通知单字段列查询")]
        public CloudDataEntity GetWholeSaleRepairFields() {
            // Returns the column layout of the repair grid as a JSON list of field entities and
            // does not query the database.
            CloudDataEntity e = new CloudDataEntity();
            using (DbBase sqlHelper = self.GetDbBase()) {
                // The order of entries here is the order the columns are sent in. The first six
                // are marked Fixed, and only the first two have non-empty Group values ("合计" and
                // "count").
                List<BLPubWeixin.FieldsEntity> xuhao = new List<BLPubWeixin.FieldsEntity>();
                xuhao.Add(new BLPubWeixin.FieldsEntity() { Name = "#", Width = 45, Field = "xuhao", Fixed = true, Group = "合计" });
                xuhao.Add(new BLPubWeixin.FieldsEntity() { Name = "状态", Width = 60, Field = "states", Fixed = true, Group = "count" });
                xuhao.Add(new BLPubWeixin.FieldsEntity() { Name = "维修类型", Width = 75, Field = "ptypestr", Fixed = true, Group = "" });
                xuhao.Add(new BLPubWeixin.FieldsEntity() { Name = "受理日期", Width = 80, Field = "accept_date", Fixed = true, Group = "" });
                xuhao.Add(new BLPubWeixin.FieldsEntity() { Name = "顾客姓名", Width = 65, Field = "rename", Fixed = true, Group = "" });
                xuhao.Add(new BLPubWeixin.FieldsEntity() { Name = "顾客电话", Width = 100, Field = "renametel", Fixed = true, Group = "" });
                xuhao.Add(new BLPubWeixin.FieldsEntity() { Name = "退发单号", Width = 120, Field = "outindentset_code", Fixed = false, Group = "" });
                xuhao.Add(new BLPubWeixin.FieldsEntity() { Name = "款号", Width = 100, Field = "clothingid", Fixed = false, Group = "" });
                xuhao.Add(new BLPubWeixin.FieldsEntity() { Name = "款式编号", Width = 95, Field = "styleid", Fixed = false, Group = "" });
                xuhao.Add(new BLPubWeixin.FieldsEntity() { Name = "款式名称", Width = 100, Field = "style_name", Fixed = false, Group = "" });
                xuhao.Add(new BLPubWeixin.FieldsEntity() { Name = "颜色", Width = 75, Field = "color_name", Fixed = false, Group = "" });
                xuhao.Add(new BLPubWeixin.FieldsEntity() { Name = "单据类型", Width = 60, Field = "bill", Fixed = false, Group = "" });
                xuhao.Add(new BLPubWeixin.FieldsEntity() { Name = "自编号", Width = 120, Field = "bill", Fixed = false, Group = "" });
                xuhao.Add(new BLPubWeixin.FieldsEntity() { Name = "维修时限", Width = 75, Field = "repairday", Fixed = false, Group = "" });
                xuhao.Add(new BLPubWeixin.FieldsEntity() { Name = "退回日期", Width = 80, Field = "setchk_date", Fixed = false, Group = "" });
                xuhao.Add(new BLPubWeixin.FieldsEntity() { Name = "收货日期", Width = 80, Field = "getchk_date", Fixed = false, Group = "" });
                xuhao.Add(new BLPubWeixin.FieldsEntity() { Name = "计划维修天数", Width = 100, Field = "planrepairday", Fixed = false, Group = "" });
                xuhao.Add(new BLPubWeixin.FieldsEntity() { Name = "处理方式", Width = 75, Field = "taketype", Fixed = false, Group = "" });
                xuhao.Add(new BLPubWeixin.FieldsEntity() { Name = "收费金额", Width = 75, Field = "chargesums", Fixed = false, Group = "" });
                xuhao.Add(new BLPubWeixin.FieldsEntity() { Name = "完成日期", Width = 75, Field = "getsure_date", Fixed = false, Group = "" });
                xuhao.Add(new BLPubWeixin.FieldsEntity() { Name = "返回日期", Width = 75, Field = "chksure_date", Fixed = false, Group = "" });
                xuhao.Add(new BLPubWeixin.FieldsEntity() { Name = "接收日期", Width = 75, Field = "sure_date", Fixed = false, Group = "" });
                xuhao.Add(new BLPubWeixin.FieldsEntity() { Name = "发货日期", Width = 75, Field = "chksure_date", Fixed = false, Group = "" });
                // `my1` is the column that `Editrepairrecordpos` writes when it records customer
                // feedback.
                xuhao.Add(new BLPubWeixin.FieldsEntity() { Name = "客户满意度", Width = 75, Field = "my1", Fixed = false, Group = "" });
                xuhao.Add(new BLPubWeixin.FieldsEntity() { Name = "实收金额", Width = 75, Field = "xj_price", Fixed = false, Group = "" });
                xuhao.Add(new BLPubWeixin.FieldsEntity() { Name = "区域", Width = 75, Field = "st_area", Fixed = false, Group = "" });
                xuhao.Add(new BLPubWeixin.FieldsEntity() { Name = "受理店铺", Width = 90, Field = "depotid", Fixed = false, Group = "" });
                xuhao.Add(new BLPubWeixin.FieldsEntity() { Name = "维修单号", Width = 170, Field = "productid", Fixed = false, Group = "" });                
                xuhao.Add(new BLPubWeixin.FieldsEntity() { Name = "操作日期", Width = 160, Field = "cr_date", Fixed = false, Group = "" });
                // The whole list is serialized at once, so adding, removing or reordering an entry
                // changes the layout the client receives.
                e.Data = xuhao.ModelToJson();
            }
            return e;
        }

        /// <summary>
        /// 获取到货通知单列表
        /// </summary>
        /// <returns>json格式列表Table</returns>
        [ApiAttr("business.weixin.wholesale.repair.page.get", "到货通知单数据查询")]
        public CloudDataEntity GetWholeSaleRepair() {
            // Returns one page of repair records plus a page count, using a page size fixed on the
            // server.
            CloudDataEntity e = new CloudDataEntity();
            using (DbBase sqlHelper = self.GetDbBase()) {
                DARepair da = new DARepair();
                // The store id comes from the session's `Depot_Id`, not from a request parameter,
                // and it is validated before any query runs.
                string depot_id = self.Depot_Id;
                self.CheckStringParams("店铺编号", depot_id);
                DbPageTable pt = new DbPageTable();
                // The page index is taken from the "pageindex" request parameter and converted
                // with `ToInt32`.
                pt.PageIndex = self.Get("pageindex").ToInt32();
                // The page size is hard-coded to 13; the client cannot choose it. The page-count
                // formula below uses the same variable, so both stay consistent if it changes.
                int pageSize = 13;
                pt.PageSize = pageSize;
                // `GetRepairInfo` receives the full request parameter set as well as the page
                // settings, so any filtering it applies comes from `self.Params`.
                pt = da.GetRepairInfo(sqlHelper, pt, self.Params);
                DbObject obj = new DbObject();
                obj.Add("Data", pt.ToJson());
                // The "Sums" key is always present in the response, with a null value.
                obj.Add("Sums", null);
                e.Data = obj.ModelToJson();
                // `RecordCount` carries the number of pages, not the number of rows, computed by
                // ceiling division. For example, 27 rows gives (27 + 12) / 13 = 3 pages, 26 rows
                // gives 38 / 13 = 2, and 0 rows gives 12 / 13 = 0.
                e.RecordCount = (pt.RecordCount + pageSize - 1) / pageSize;
            }
            return e;
        }
        /// <summary>
        /// 获取显示本地维修
        /// </summary>
        /// <returns>返回布尔值</returns>
        [ApiAttr("business.weixin.wholesale.local.repair.show", "获取显示隐藏本地维修参数")]
        public CloudDataEntity GetshowhideLocalrepair() {
            // Reads a boolean system parameter and returns it to the client as the string "1" or
            // "0", not as a JSON boolean.
            CloudDataEntity e = new CloudDataEntity();
            bool showhideLocalrepair = self.SystemParams.GetBoolean("P1009062");
            e.Data = showhideLocalrepair ? "1" : "0";
            return e;
        }

        /// <summary>
        /// 获取收货编码
        /// </summary>
        /// <returns>json格式的表</returns>
        [ApiAttr("business.weixin.wholesale.repair.getcode", "获取维修编号")]
        public CloudDataEntity GetCode() {
            // Produces the next repair code by asking `DASystemFormBill.GetCode` for table
            // c_productmaintain, passing the current user id and "TB"; the same call is made when
            // a record is added.
            CloudDataEntity e = new CloudDataEntity();
            DASystemFormBill dasComeInDataBill = new DASystemFormBill();
            using (DbBase sqlHelper = self.GetDbBase()) {
                e.Data = dasComeInDataBill.GetCode(sqlHelper, "c_productmaintain", self.UserId, "TB");
            }
            return e;
        }
        /// <summary>
        /// 检查款式编码
        /// </summary>
        /// <returns>json格式表</returns>
        [ApiAttr("business.weixin.wholesale.repair.styleid.chk", "检查款式编码")]
        public CloudDataEntity GetStyleid() {
            // Validates the "styleid" request parameter and returns the matching style data from
            // `DARepair.GetStyle` as JSON.
            CloudDataEntity e = new CloudDataEntity();
            using (DbBase sqlHelper = self.GetDbBase()) {
                DARepair da = new DARepair();
                string style_id = self.Get("styleid").Value;
                self.CheckStringParams("款式编号", style_id);
                e.Data = da.GetStyle(sqlHelper,style_id).ModelToJson();
            }
            return e;
        }
        /// <summary>
        /// 检查款号
        /// </summary>
        /// <returns>json格式的表</returns>
        [ApiAttr("business.weixin.wholesale.repair.clothing.chk", "检查款号")]
        public CloudDataEntity GetClothing() {
            // Same pattern as the style lookup, but it reads the "clothingid" parameter and
            // queries through `DARepair.GetClothing`.
            CloudDataEntity e = new CloudDataEntity();
            using (DbBase sqlHelper = self.GetDbBase()) {
                DARepair da = new DARepair();
                string clothing_id = self.Get("clothingid").Value;
                self.CheckStringParams("款号", clothing_id);
                e.Data = da.GetClothing(sqlHelper, clothing_id).ModelToJson();
            }
            return e;
        }

        /// <summary>
        /// 根据款式编号获取款式颜色尺码列表
        /// </summary>
        /// <returns>json格式表</returns>
        [ApiAttr("business.weixin.wholesale.repair.colorsize.get", "根据款式编号获取款式颜色尺码列表")]
        public CloudDataEntity GetStyleSub() {
            // Returns the colors and sizes of one style in a single object with "color" and "size"
            // keys.
            CloudDataEntity e = new CloudDataEntity();
            using (DbBase sqlHelper = self.GetDbBase()) {
                DARepair da = new DARepair();
                DbObject obj = new DbObject();
                // This endpoint reads the parameter "style_id", with an underscore, while the
                // style lookup above reads "styleid"; clients must send the name each endpoint
                // expects.
                string style_id = self.Get("style_id").Value;
                self.CheckStringParams("款式编号", style_id);
                // Each list is serialized on its own and stored under its key before the outer
                // object is serialized.
                obj.Add("color", da.GetColor(sqlHelper, style_id).ModelToJson());
                obj.Add("size", da.GetSize(sqlHelper, style_id).ModelToJson());
                e.Data = obj.ModelToJson();
            }
            return e;
        }

        /// <summary>
        /// 新增店铺维修登记信息
        /// </summary>
        /// <returns>json格式表</returns>
        [ApiAttr("business.weixin.wholesale.repair.item.add", "新增店铺维修登记信息")]
        public CloudDataEntity Addrepairrecordpos() {
            // Creates a repair record from the JSON request body. The "dtype_name" parameter
            // chooses between a headquarters repair, which may also create and confirm a chain of
            // return documents, and a local repair, which is a single insert.
            CloudDataEntity e = new CloudDataEntity();
            DASystemFormBill dasComeInDataBill = new DASystemFormBill();
            using (DbBase sqlHelper = self.GetDbBase()) {
                DARepair da = new DARepair();
                // The record fields come from the request body in `self.Data`, while the repair
                // type comes from a separate request parameter.
                DbObject obj = self.Data.JsonToDbObject();
                string dtype_name = self.Get("dtype_name").Value;
                self.CheckStringParams("类型", dtype_name);
                // `ptype` is 1 only for "本地维修" (local repair); every other type, including "总部维修",
                // stores 2.
                int ptype = 2;
                if (dtype_name == "本地维修") ptype = 1;
                // One generated id serves as the repair record's key, is used again to reload that
                // record for the return documents, and is returned to the client.
                string id = self.NewId;
                string image_url = "";
                // "image_url" in the body is itself a JSON array string. A blank value parses as
                // "[]", so the loop does not run and the stored image URL stays empty.
                DbArray arr = !string.IsNullOrWhiteSpace(obj.GetString("image_url")) ? obj.GetString("image_url").JsonToDbArray() : "[]".JsonToDbArray();
                // Each element overwrites `image_url`, so only the last element's URL is stored.
                // For example, elements with URLs a then b store b.
                foreach (DbObject o in arr) {
                    image_url = o.GetString("image_url");
                }
                // Headquarters repair branch. The record gets `tel`, `vipcode` and
                // `DptExpressNumber`, and pre-sale goods go on to the return-document chain.
                if (dtype_name == "总部维修") {
                    // The property names of this object are what `da.Add` receives. `by4` and
                    // `productid` each come from their own `GetCode` call. `accept_date` and
                    // `buy_date` keep the submitted day and append the current server time of day,
                    // so a submitted day with the clock at 14:05:09 becomes "<day> 14:05:09".
                    // `outdate` is simply the current time.
                    var add = new {
                        id = id,
                        by4 = dasComeInDataBill.GetCode(sqlHelper, "c_productmaintain", self.UserId, "TB"),
                        productid = dasComeInDataBill.GetCode(sqlHelper, "c_productmaintain", self.UserId, "TB"),
                        selltype = obj.GetValue("selltype"),//销售类型
                        st_area = obj.GetValue("st_area"),//区域
                        bill = obj.GetValue("bill"),//单据类型
                        retailname = obj.GetValue("retailname"),//受理人
                        tel = obj.GetValue("tel"),
                        accept_date = obj.GetDateTime("accept_date").ToString("yyyy-MM-dd") + " " + self.GetDate.ToString("HH:mm:ss"),//受理日期
                        depot_id = obj.GetValue("depot_id"),//受理店铺编号
                        depotid = obj.GetValue("depotid"),//受理店铺名称
                        styleid = obj.GetValue("styleid"),//款式编号
                        clothing_id = obj.GetValue("clothing_id"),//库存ID
                        clothingid = obj.GetValue("clothingid"),//款号
                        color_name = obj.GetValue("color_name"),//颜色
                        s_price = obj.GetDecimal("s_price"),//吊牌价
                        buy_date = obj.GetDateTime("buy_date").ToString("yyyy-MM-dd") + " " + self.GetDate.ToString("HH:mm:ss"),//购买日期
                        outdate = self.GetDate, //销售日期
                        newold = obj.GetValue("newold"),//货品状态
                        repairday = obj.GetValue("repairday"),//维修时限
                        exigence = obj.GetValue("exigence"),//紧急程度
                        repairtext = obj.GetValue("repairtext"),//维修描述
                        retype = obj.GetValue("retype"),//处理方式
                        recompany = obj.GetValue("recompany"),//快递公司
                        readd = obj.GetValue("readd"),//收件人地址
                        retel = obj.GetValue("retel"),//收件人电话
                        rename = obj.GetValue("rename"),//收件人姓名
                        renametel = obj.GetValue("renametel"),//收件人手机
                        retext = obj.GetValue("retext"),//其他留言
                        image_url = image_url,
                        ptype = ptype,
                        exemine_user = 1,
                        exemine_date = self.GetDate,
                        customerid = 1,
                        customer_date = self.GetDate,
                        check_user = self.UserName,
                        check_date = self.GetDate,
                        vipcode = obj.GetValue("vipcode"),
                        DptExpressNumber = obj.GetValue("DptExpressNumber")
                    };
                    // The transaction opens before the insert, so the repair record and every
                    // document created for pre-sale goods are committed together at the `Commit`
                    // below.
                    sqlHelper.BeginTransaction();
                    da.Add(sqlHelper, add);
                    // Only goods whose "newold" value is "售前" (pre-sale) trigger the return
                    // documents; other states just insert the repair record and commit.
                    if (obj.GetString("newold") == "售前") {
                        // The return warehouse id comes from the body and must be non-blank. Its
                        // `b_depot` row supplies `depot_id` and `merchant_id` for the return
                        // request.
                        string outdepot_id = obj.GetString("outdepot_id");
                        self.CheckStringParams("退货仓", outdepot_id);
                        DbObject outdepot = sqlHelper.QueryItem("SELECT * FROM b_depot AS a WHERE a.id = @id", new { id = outdepot_id });
                        // Reloads the freshly inserted repair through the transaction's
                        // connection. Costs, prices, style, clothing and the sending store and
                        // merchant on the return documents come from this row, not from the
                        // request body.
                        DbObject obg = da.GetRepairInfo(sqlHelper, id);
                        // If a return request already exists for the code in the reloaded record's
                        // "by3" field, the method returns at once with a message and creates no
                        // documents.
                        if (da.ExistsOutIndentSQ(sqlHelper, new { code = obg.GetString("by3") })) {
                            e.MessageInfo = "已生成退货申请单!";
                            return e;
                        }
                        string indentset_id = self.NewId;
                        DASystemFormBill dal = new DASystemFormBill();
                        // The return request's code comes from `GetID` for the `OutIndentForStore`
                        // form type and is tied to the new request id.
                        string code = dal.GetID(sqlHelper, EnumFormType.OutIndentForStore, base.UserId, indentset_id);
                        // Header of the return request. `setcount` is 1 because the request covers
                        // exactly the one repaired item, and the set, check and confirm dates are
                        // all stamped with the current time.
                        var dicIndentSetAdd = new {
                            id = indentset_id,
                            ishead = 0,
                            code = code,
                            st_area = obg.GetValue("code"),
                            selltype = obg.GetValue("selltype"),
                            salestype = obg.GetValue("salestype"),
                            setcount = 1,
                            setmerchant_id = obg.GetString("setmerchant_id"),
                            setdepot_id = obg.GetString("setdepot_id"),
                            depot_id = outdepot.GetString("id"),
                            merchant_id = outdepot.GetString("merchant_id"),
                            setchk_date = self.GetDate,
                            set_date = self.GetDate,
                            chksure_date = self.GetDate,
                            remark = "产品维修，不可维修退货处理",
                            is_pause = 0,
                            hadoutprice = 0,
                            check_date = self.GetDate,
                            check_user = self.UserId,
                            username = self.UserName
                        };
                        DSFormPublic ds = new DSFormPublic();
                        // `CheckDepotForStore` is run on the receiving warehouse; if it fails,
                        // `Success` is set to false and the method returns with the message shown.
                        if (!ds.CheckDepotForStore(sqlHelper, dicIndentSetAdd.depot_id)) {
                            e.Success = false;
                            e.MessageInfo = "【系统控制】只允许从店铺退货到仓库！";
                            return e;
                        }
                        // The code, sending store and receiving warehouse are validated only after
                        // the header object has been built, and before anything is saved.
                        self.CheckStringParams("单据编号", code);
                        self.CheckStringParams("发货店铺", dicIndentSetAdd.setdepot_id);
                        self.CheckStringParams("收货仓库", dicIndentSetAdd.depot_id);
                        da.AddOutIndentSQ(sqlHelper, dicIndentSetAdd);   //保存退货申请单
                        string sub_id_1 = self.NewId;
                        // Style line of the return request. `counts` is "L" followed by 1 padded
                        // to five digits, i.e. "L00001"; quantities are 1, and the assessed amount
                        // equals the reloaded `x_price`.
                        var dicIndentSetAddsub1 = new {
                            id = sub_id_1,
                            indentset_id = indentset_id,
                            counts = "L" + (1).ToString().PadLeft(5, '0'),
                            style_id = obg.GetValue("style_id"),
                            sums = 1,
                            j_cost = obg.GetValue("j_cost"),
                            j_price = obg.GetValue("j_price"),
                            x_price = obg.GetValue("x_price"),
                            assess_counts = 1,
                            assess_sums = obg.GetValue("x_price")
                        };
                        //保存退货申请单款式表
                        da.AddOutIndentSQStyle(sqlHelper, dicIndentSetAddsub1);
                        string sub_id_2 = self.NewId;
                        // Detail line for the single garment. It points at the style line through
                        // `tbIndentSetStyleId` = `sub_id_1` and gets its own id from a fresh
                        // `NewId`.
                        var dicIndentSetAddsub2 = new {
                            id = self.NewId,
                            indentset_id = indentset_id,
                            tbIndentSetStyleId = sub_id_1,
                            clothing_id = obg.GetValue("clothing_id"),
                            sums = 1,
                            j_cost = obg.GetValue("j_cost"),
                            j_price = obg.GetValue("j_price"),
                            x_price = obg.GetValue("x_price"),
                            assess_counts = 1,
                            assess_sums = obg.GetValue("x_price")
                        };
                        //保存退货申请单明细表
                        da.AddOutIndentSQSub(sqlHelper, dicIndentSetAddsub2);
                        //刷新退货申请单主表数据合计
                        da.UpdateOutIndentSQSummany(sqlHelper, indentset_id);
                        // The totals are refreshed first, and then the style price refresh is run
                        // for the new return request with the numeric argument 1023002.
                        BLStylePriceRefreshPublic bl = new BLStylePriceRefreshPublic(self.Params);
                        //更新款式售价
                        bl.RefreshPricePublic(sqlHelper, indentset_id, 1023002);
                        // Writes the return request's code back onto the repair record, linking
                        // the two.
                        da.EditRepairStates(sqlHelper, add.id, dicIndentSetAdd.code);

                        //审核-全仓库
                        BLFormSureDomain sd = new BLFormSureDomain(self.Params, sqlHelper);
                        // The return request is audited with `ChkAll` before it is confirmed with
                        // `SureAll`; the handling document is generated from it only after both
                        // steps.
                        sd.ChkSureOutIndentSQ(EnumFormSureType.ChkAll, dicIndentSetAdd.id, self.GetDate, "");
                        //确认-全仓库
                        sd.ChkSureOutIndentSQ(EnumFormSureType.SureAll, dicIndentSetAdd.id, self.GetDate, "");
                        //强制生成退货处理单
                        self.Params.Set("filter_ref_sub", "true", CloudDataType.String);
                        //获取UUID
                        string outindentchk_id = self.NewId;
                        BLFromRefPubilc bl_ref = new BLFromRefPubilc();
                        //调用生成退货处理方法
                        bl_ref.OutIndentSqRefOutIndentChk(sqlHelper, outindentchk_id, dicIndentSetAdd.id, self);
                        //审核
                        DSOutindentChk chk = new DSOutindentChk(self.Params);
                        // The handling document is audited, then confirmed, before the outbound
                        // document is derived from it.
                        chk.ChkSure(sqlHelper, outindentchk_id, self.GetDate, "");
                        //确认
                        chk.Sure(sqlHelper, outindentchk_id, self.GetDate, "");

                        //退回出库单
                        string outindentset_id = self.NewId;
                        BLFromRefPubilc bl_ref_set = new BLFromRefPubilc();
                        //调用退货出库单生成过程
                        bl_ref_set.OutIndentChkRefOutIndentSet(sqlHelper, outindentset_id, outindentchk_id, self);
                        //审核、确认退回出库单
                        DSOutindentSet set = new DSOutindentSet(self.Params);
                        // Audit, then confirm, mirroring the two earlier documents. When these
                        // calls finish, all three documents have been audited and confirmed inside
                        // the one transaction.
                        set.ChkSure(sqlHelper, outindentset_id, self.GetDate, "");
                        set.Sure(sqlHelper, outindentset_id, self.GetDate, "");

                    }
                    // Commits the repair record together with any documents created above. The
                    // response carries the new id and the stored `productid`.
                    sqlHelper.Commit();
                    DbObject o = new DbObject();
                    o.Add("id", id);
                    o.Add("productid", add.productid);
                    e.Data = o.ModelToJson();
                }
                // Local repair branch. It is a single insert with no transaction and no return
                // documents. Unlike the headquarters object, it has no `tel`, `vipcode` or
                // `DptExpressNumber`, and `s_price` is read with `GetValue` rather than
                // `GetDecimal`.
                if (dtype_name == "本地维修") {
                    var add_by4 = new {
                        id = id,
                        by4 = dasComeInDataBill.GetCode(sqlHelper, "c_productmaintain", self.UserId, "TB"),
                        productid = dasComeInDataBill.GetCode(sqlHelper, "c_productmaintain", self.UserId, "TB"),
                        selltype = obj.GetValue("selltype"),//销售类型
                        st_area = obj.GetValue("st_area"),//区域
                        bill = obj.GetValue("bill"),//单据类型
                        retailname = obj.GetValue("retailname"),//受理人
                        accept_date = obj.GetDateTime("accept_date").ToString("yyyy-MM-dd") + " " + self.GetDate.ToString("HH:mm:ss"),//受理日期
                        depot_id = obj.GetValue("depot_id"),//受理店铺编号
                        depotid = obj.GetValue("depotid"),//受理店铺名称
                        styleid = obj.GetValue("styleid"),//款式编号
                        clothing_id = obj.GetValue("clothing_id"),//库存ID
                        clothingid = obj.GetValue("clothingid"),//款号
                        color_name = obj.GetValue("color_name"),//颜色
                        s_price = obj.GetValue("s_price"),//吊牌价
                        buy_date = obj.GetDateTime("buy_date").ToString("yyyy-MM-dd") + " " + self.GetDate.ToString("HH:mm:ss"),//购买日期
                        outdate = self.GetDate, //销售日期
                        newold = obj.GetValue("newold"),//货品状态
                        repairday = obj.GetValue("repairday"),//维修时限
                        exigence = obj.GetValue("exigence"),//紧急程度
                        repairtext = obj.GetValue("repairtext"),//维修描述
                        retype = obj.GetValue("retype"),//处理方式
                        recompany = obj.GetValue("recompany"),//快递公司
                        readd = obj.GetValue("readd"),//收件人地址
                        retel = obj.GetValue("retel"),//收件人电话
                        rename = obj.GetValue("rename"),//收件人姓名
                        renametel = obj.GetValue("renametel"),//收件人手机
                        retext = obj.GetValue("retext"),//其他留言
                        image_url = image_url,
                        ptype = ptype,
                        exemine_user = 1,
                        exemine_date = self.GetDate,
                        customerid = 1,
                        customer_date = self.GetDate,
                        check_user = self.UserName,
                        check_date = self.GetDate
                    };
                    // Inserts the local repair record; the response below has the same shape as in
                    // the headquarters branch.
                    da.Add(sqlHelper, add_by4);
                    DbObject o = new DbObject();
                    o.Add("id", id);
                    o.Add("productid", add_by4.productid);
                    e.Data = o.ModelToJson();
                }
            }
            // A `dtype_name` that matches neither branch reaches this point with nothing written
            // and no Data set.
            return e;
        }
        /// <summary>
        /// 获取明细
        /// </summary>
        /// <returns>json格式的表</returns>
        [ApiAttr("business.weixin.wholesale.repair.item.get", "获取明细")]
        public CloudDataEntity GetSubData() {
            // Returns one repair record's details for the id in the request.
            CloudDataEntity e = new CloudDataEntity();
            using (DbBase sqlHelper = self.GetDbBase()) {
                DARepair da = new DARepair();
                DbObject obj = new DbObject();
                string id = self.Get("id").Value;
                self.CheckStringParams("单号", id);
                // The base file URL is read from the "FileServerUrl" setting, with "/UploadFiles/"
                // appended, and handed to `GetProduct` together with the id.
                string FileUrl = ConfigHelper.GetValue("FileServerUrl") + "/UploadFiles/";
                e.Data = da.GetProduct(sqlHelper, id, FileUrl).ModelToJson();
            }
            return e;
        }

        /// <summary>
        /// 修改店铺维修登记信息
        /// </summary>
        /// <returns>json格式的表</returns>
        [ApiAttr("business.weixin.wholesale.repair.item.eidt", "修改店铺维修登记信息")]
        public CloudDataEntity Editrepairrecordpos() {
            // Records customer feedback on a repair record and changes nothing else.
            CloudDataEntity e = new CloudDataEntity();
            DASystemFormBill dasComeInDataBill = new DASystemFormBill();
            using (DbBase sqlHelper = self.GetDbBase()) {
                DARepair da = new DARepair();
                string id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id);
                string dtype_name = self.Get("dtype_name").Value;
                self.CheckStringParams("类型", dtype_name);
                // Only the type "已处理出货未收货" leads to an update; any other value returns an empty
                // result without writing.
                if (dtype_name == "已处理出货未收货") {
                    // `my1`, `my2` and `clienttext` come straight from the request parameters.
                    // `excuteevent` is set to 1 and `excute_date` to the current time.
                    var edit = new {
                        my1 = self.Get("my1").Value,
                        my2 = self.Get("my2").Value,
                        clienttext = self.Get("clienttext").Value,
                        excuteevent = 1,
                        excute_date = self.GetDate
                    };
                    // Updates the repair record whose id was validated above.
                    da.Update(sqlHelper, edit, id);
                }
            }
            return e;
        }
    }
}
