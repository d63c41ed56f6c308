/*
 * Serves the purchase-plan endpoints for design review forms (审板单), and each public method is
 * called through the route in its ApiAttr. Every method opens a DbBase from self.GetDbBase in a
 * using block, hands the request parameters to a DAPurchPlan instance, and returns the
 * JSON-serialized result in a CloudDataEntity. Submit is the only multi-row write. It parses four
 * JSON request fields, resolves the style attributes, picks a free style code, and then inserts
 * one main row with its sub rows and image rows inside one transaction. UpdateList later moves
 * that main row from state 0 to 1 (approved) or -1 (rejected).
 */
using System.Data;
using System.Web;
using System.Text;

using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess;
using Cloud.Public.DataAccess.system;
using Cloud.Public.BusinessLogic;
using BRARINO.WeiXin.DataAccess;

namespace BRARINO.WeiXin.BusinessLogic
{
    [ApiAttr("微信采购计划管理")]
    public class BLPurchPlan : BaseBusiness
    {
        /// <summary>
        /// Passes every request parameter straight to the data-access call, so any filtering comes
        /// from whatever keys the caller sends. The resulting array goes back as JSON.
        /// </summary>
        [ApiAttr("business.weixin.purchplan.baseattr.item.get","获取款式基础属性")]
        public CloudDataEntity GetPurchPlanBaseAttrInfo()
        {
            CloudDataEntity entry = new CloudDataEntity();
            // The using block disposes the connection even if the data-access call throws.
            using( DbBase dbBase = self.GetDbBase())
            {
                DAPurchPlan daPurchPlan = new DAPurchPlan();
                DbArray dbArray = daPurchPlan.GetPurchPlanBaseAttrInfo(dbBase, self.Params);
                entry.Data = JsonHelper.ModelToJson(dbArray);
            }
            return entry;
        }

        /// <summary>
        /// Works like GetPurchPlanBaseAttrInfo but queries the detail rows of the base attributes.
        /// </summary>
        [ApiAttr("business.weixin.purchplan.baseattr.sub.get", "获取款式基础属性明细数据")]
        public CloudDataEntity GetPurchPlanBaseAttrSubInfo()
        {
            CloudDataEntity entry = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                DAPurchPlan daPurchPlan = new DAPurchPlan();
                DbArray dbArray = daPurchPlan.GetPurchPlanBaseAttrSubInfo(dbBase, self.Params);
                entry.Data = JsonHelper.ModelToJson(dbArray);
            }
            return entry;
        }

        /// <summary>
        /// Unlike the other reads, this also passes the name from self.GetTempTable to the
        /// data-access layer along with the request parameters.
        /// </summary>
        [ApiAttr("business.weixin.purchplan.sub.get","返回明细数据")]
        public CloudDataEntity AddPurchPlanSubInfo()
        {
            CloudDataEntity entry = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                DAPurchPlan daPurchPlan = new DAPurchPlan();
                string temptable = self.GetTempTable;

                DbArray dbArray = daPurchPlan.AddPurchPlanSubInfo(dbBase, self.Params, temptable);
                entry.Data = JsonHelper.ModelToJson(dbArray);
            }
            return entry;
        }

        /// <summary>
        /// Expects list_type, list_text, list_sub and list_image as JSON strings in the request. On
        /// success it returns an entry without Data set.
        /// </summary>
        [ApiAttr("business.weixin.purchplan.desgin.item.submit", "审板单提交")]
        public CloudDataEntity Submit()
        {
            CloudDataEntity entry = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                DAPurchPlan daPurchPlan = new DAPurchPlan();
                DASystemFormBill daSystemFormBill = new DASystemFormBill();

                string newid = self.NewId;

                // list_type and list_sub are parsed as arrays and list_text as a single object
                // whose txt_* keys feed the main row below.
                DbArray list_type = JsonHelper.JsonToDbArray(self.Get("list_type").Value);
                DbObject list_text = JsonHelper.JsonToDbObject(self.Get("list_text").Value);
                DbArray list_sub = JsonHelper.JsonToDbArray(self.Get("list_sub").Value);
                DbArray list_image = JsonHelper.JsonToDbArray(self.Get("list_image").Value);

                // The style code comes only from the first sub row, so list_sub needs at least one
                // row even before the insert loop.
                string styleid = list_sub[0].GetString("styleid");
                string name = list_text.GetString("txt_name");
                string buynums = list_text.GetString("txt_buynums");
                string buyprice = list_text.GetString("txt_buyprice");
                string specific = list_text.GetString("txt_specific");
                string get_date = list_text.GetString("txt_get_date");
                string st_seed = list_text.GetString("txt_st_seed");
                string st_diamond = list_text.GetString("txt_st_diamond");
                string st_plating = list_text.GetString("txt_st_plating");
                string sup_mobile = list_text.GetString("txt_sup_mobile");
                string sup_lx_name = list_text.GetString("txt_sup_lx_name");
                string sup_code = list_text.GetString("txt_sup_code");
                string sup_s_name = list_text.GetString("txt_sup_s_name");
                string sup_f_name = list_text.GetString("txt_sup_f_name");
                string sup_address = list_text.GetString("txt_sup_address");
                string sup_comment = list_text.GetString("txt_sup_comment");
                string sup_stycode = list_text.GetString("txt_sup_stycode");
                string sup_styprice = list_text.GetString("txt_sup_styprice");
                string sup_stydis = list_text.GetString("txt_sup_stydis");
                string sup_stycard = list_text.GetString("txt_sup_stycard");

                // Attribute ids are resolved from list_type before the transaction starts. They
                // fill the st_* and rptsizegrp_id columns of the main row.
                DbObject entityBase = daPurchPlan.ReturnStyleAttr(dbBase,list_type);

                //检查新增行款式code是否存在
                if (dbBase.ExistsSql("SELECT TOP 1 1 FROM b_style_desgin AS a WHERE styleid = @styleid", new { styleid = styleid }))
                {
                    //自动生成新的款式code
                    styleid = daPurchPlan.AutoStyleid(dbBase, list_type);
                }

                // The bill number, the main row, every sub row and every image row are all written
                // between BeginTransaction and Commit, so Commit is reached only if each of those
                // steps returns normally.
                dbBase.BeginTransaction();

                // newid becomes the main row's id and the parent key of every sub and image row.
                // Both apply_status and states start at 0, the value UpdateList later changes to 1
                // or -1.
                var main = new
                {
                    id = newid,
                    billid = daSystemFormBill.GetID(dbBase, EnumFormType.purchplan_bill_add, self.UserInfo.GetString("userid"), newid),
                    apply_status = 0,
                    styleid = styleid,
                    name = name,
                    buynums = buynums,
                    buyprice = buyprice,
                    specific = specific,
                    get_date = get_date,
                    st_seed = st_seed,
                    st_diamond = st_diamond,
                    st_plating = st_plating,
                    sup_mobile = sup_mobile,
                    sup_lx_name = sup_lx_name,
                    sup_code = sup_code,
                    sup_s_name = sup_s_name,
                    sup_f_name = sup_f_name,
                    sup_address = sup_address,
                    sup_comment = sup_comment,
                    sup_stycode = sup_stycode,
                    sup_styprice = sup_styprice,
                    sup_stydis = sup_stydis,
                    sup_stycard = sup_stycard,
                    st_brand_id = entityBase.GetString("st_brand_id"),
                    st_year_id = entityBase.GetString("st_year_id"),
                    st_month_id = entityBase.GetString("st_month_id"),
                    st_type_id = entityBase.GetString("st_type_id"),
                    st_dl_id = entityBase.GetString("st_dl_id"),
                    st_xl_id = entityBase.GetString("st_xl_id"),
                    st_price_id = entityBase.GetString("st_price_id"),
                    st_color_system_id = entityBase.GetString("st_color_system_id"),
                    rptsizegrp_id = entityBase.GetString("rptsizegrp_id"),
                    states = 0,
                    creator = self.UserInfo.GetString("username"),
                    create_date = self.GetDate
                };

                // The main row is inserted first, and the rows added in the loops below point to
                // its id.
                daPurchPlan.AddDesgin(dbBase, main);

                // Each sub row draws two fresh values from self.NewId, one for id and one for
                // substockid. nums is kept as the string read from the request.
                foreach (DbObject row in list_sub)
                {
                    var sub = new
                    {
                        id = self.NewId,
                        parentid = newid,
                        substockid = self.NewId,
                        color_id = row.GetString("color_id"),
                        size_id = row.GetString("size_id"),
                        nums = row.GetString("nums"),
                        creator = self.UserInfo.GetString("username"),
                        create_date = self.GetDate
                    };

                    daPurchPlan.AddDesginSub(dbBase, sub);
                }

                // Image rows use the key parentId, with a capital I, where sub rows use parentid.
                // Each row stores only its image_url plus the creator and date.
                foreach (DbObject row in list_image)
                {
                    var image = new
                    {
                        id = self.NewId,
                        parentId = newid,
                        image_url = row.GetString("image_url"),
                        creator = self.UserInfo.GetString("username"),
                        create_date = self.GetDate
                    };

                    daPurchPlan.AddDesginImage(dbBase, image);
                }

                dbBase.Commit();
            }

            return entry;
        }

        /// <summary>
        /// Returns one page of main rows. The page index comes from the request, and pageTable is
        /// replaced by the object the data-access call returns.
        /// </summary>
        [ApiAttr("business.weixin.purchplan.desgin.item.get", "获取审板单主数据")]
        public CloudDataEntity GetPurchPlanDesginInfo()
        {
            CloudDataEntity entry = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                DAPurchPlan daPurchPlan = new DAPurchPlan();
                DbPageTable pageTable = new DbPageTable();

                // PageSize is read from configuration, and int.Parse throws if the value is
                // missing or not numeric.
                int PageSize = int.Parse(ConfigHelper.GetValue("PageSize"));
                pageTable.PageIndex = self.Get("pageindex").ToInt32();
                pageTable = daPurchPlan.GetPurchPlanDesginInfo(dbBase, pageTable, self.Params);

                entry.Data = pageTable.ToJson();
                // RecordCount is sent as a page count using ceiling division. For example, 45
                // records with PageSize 20 gives (45 + 19) / 20 = 3.
                entry.RecordCount = (pageTable.RecordCount + PageSize - 1) / PageSize;
            }

            return entry;
        }

        /// <summary>
        /// Loads the main object and its sub rows with the same request parameters, then wraps them
        /// under the keys "main" and "sub". Each value is already the output of ModelToJson before
        /// the wrapper itself is serialized again.
        /// </summary>
        [ApiAttr("business.weixin.purchplan.desgin.sub.get", "获取款式明细数据")]
        public CloudDataEntity GetPurchPlanDesginSubInfo()
        {
            CloudDataEntity entry = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                DAPurchPlan daPurchPlan = new DAPurchPlan();

                DbObject main = daPurchPlan.GetPurchPlanDesginMainInfo(dbBase, self.Params);
                DbArray sub = daPurchPlan.GetPurchPlanDesginSubInfo(dbBase, self.Params);

                DbObject entity = new DbObject();
                entity.Add("main", JsonHelper.ModelToJson(main));
                entity.Add("sub", JsonHelper.ModelToJson(sub));

                entry.Data = JsonHelper.ModelToJson(entity);
            }

            return entry;
        }

        /// <summary>
        /// Returns the image rows for the form selected by the request parameters, as one JSON
        /// array.
        /// </summary>
        [ApiAttr("business.weixin.purchplan.desgin.image.get", "获取审板单图片数据")]
        public CloudDataEntity GetPurchPlanDesginImageInfo()
        {
            CloudDataEntity entry = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                DAPurchPlan daPurchPlan = new DAPurchPlan();
 
                DbArray dbArray = daPurchPlan.GetPurchPlanDesginImageInfo(dbBase, self.Params);
                entry.Data = JsonHelper.ModelToJson(dbArray);
            }

            return entry;
        }

        /// <summary>
        /// The caller's datetime value is returned unchanged next to the supplier results under the
        /// key "datetime".
        /// </summary>
        [ApiAttr("business.weixin.purchplan.supplier.item.get", "检索供应商信息")]
        public CloudDataEntity GetPurchPlanSupplierInfo()
        {
            CloudDataEntity entry = new CloudDataEntity();

            string datetime = self.Get("datetime").Value;

            using (DbBase dbBase = self.GetDbBase())
            {
                DAPurchPlan daPurchPlan = new DAPurchPlan();

                DbObject dragItem = new DbObject();
                dragItem.Add("Data", JsonHelper.ModelToJson(daPurchPlan.GetPurchPlanSupplierInfo(dbBase, self.Params)));
                dragItem.Add("datetime", datetime);

                entry.Data = JsonHelper.ModelToJson(dragItem);
            }

            return entry;
        }

        #region 更改状态
        /// <summary>
        /// Reads the review decision from the request body object. A states value of 1 approves the
        /// form and stores the price fields. A value of -1 rejects it. Any other value passes the
        /// checks below but leads to no update in this method.
        /// </summary>
        [ApiAttr("business.weixin.purchplan.states.update", "更改审版状态")]
        public CloudDataEntity UpdateList()
        {
            CloudDataEntity entry = new CloudDataEntity();
            using (var dbBase = self.GetDbBase())
            {
                DbObject doc = self.GetDbObject;
                string id = doc.GetString("id");
                int states = doc.GetInt32("states");
                string chk_comment = doc.GetString("comment");
                string buy_price = doc.GetString("buy_price");
                string brate = doc.GetString("brate");
                string retailprice = doc.GetString("retailprice");

                // Both required-value checks, for the state and the bill id, run before any
                // database write.
                self.CheckIntParams("状态", states, true, 301);
                self.CheckStringParams("单据编号", id, true, 301);

                DAPurchPlan daPurchPlan = new DAPurchPlan();

                // Approval needs a transaction because the update and the CheckBill call must
                // commit together.
                if (states == 1)
                {
                    dbBase.BeginTransaction();
                    // Besides the state, approval records the check flag, the date, the comment
                    // and the three price values on the row matched by id.
                    dbBase.Execute(
                        @"
UPDATE b_style_desgin SET 
    states = @states ,
    chk_sure = @chk_sure ,
    chk_date = @chk_date ,
    chk_comment = @comment ,
    buy_price = @buy_price ,
    brate = @brate ,
    retailprice = @retailprice 
WHERE id = @id;"
                , new
                {
                    states = 1,
                    chk_sure = 1,
                    chk_date = self.GetDate,
                    comment = chk_comment,
                    username = self.UserName,
                    id = id,
                    buy_price = buy_price,
                    brate = brate,
                    retailprice = retailprice
                });

                    // CheckBill runs after the state update and before Commit, so it belongs to
                    // the same transaction.
                    daPurchPlan.CheckBill(dbBase, id);

                    dbBase.Commit();
                }
                else if (states == -1)
                {
                    // Rejection is a single statement without a transaction. It sets states and
                    // chk_sure to -1 and leaves the price columns as they were.
                    dbBase.Execute(
                        @"
UPDATE b_style_desgin SET 
    states = @states ,
    chk_sure = @chk_sure ,
    chk_date = @chk_date ,
    chk_comment = @comment
WHERE id = @id;"
                 , new
                 {
                     states = -1,
                     chk_sure = -1,
                     chk_date = self.GetDate,
                     comment = chk_comment,
                     username = self.UserName,
                     id = id
                 });
                }

                // The response echoes the request object as it was received, not the stored row.
                entry.Data = JsonHelper.ModelToJson(doc);
            }

            return entry;
        }
        #endregion

        /// <summary>
        /// Describes one column's display settings, such as width, alignment, colors, sorting and
        /// edit or click flags.
        /// </summary>
        public class FieldsEntity
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public int Width { get; set; }
            public string Field { get; set; }
            public string Group { get; set; }
            public bool Fixed { get; set; }
            public string SumType { get; set; }
            public bool Sort { get; set; }
            public string Sort_Name { get; set; }
            public bool Click { get; set; }
            public bool Edit { get; set; }
            public string Align { get; set; }
            public string Level { get; set; }
            public string TColor { get; set; }
            public string BColor { get; set; }
            public bool AllCheck { get; set; }
            public string TextType { get; set; }
            public string Btn_Name { get; set; }

            /// <summary>
            /// Defaults are center alignment, a button label of 按钮, every bool flag false, and
            /// empty strings for the other text settings. Name, Field, Group and Width are not set
            /// here, so they stay null or 0.
            /// </summary>
            public FieldsEntity()
            {
                Id = 0;
                Fixed = false;
                SumType = "";
                Sort = false;
                Sort_Name = "";
                Click = false;
                Edit = false;
                Align = "center";
                Level = "";
                TColor = "";
                BColor = "";
                AllCheck = false;
                TextType = "";
                Btn_Name = "按钮";
            }
        }
    }
}
