/*
 * Serves the wholesale WeChat API calls for style records: paged listing and single reads, adding,
 * editing, deleting and copying a style, maintaining its color and size lines, enabling or
 * disabling it, generating its barcode items, and adding lookup, color and size master data. Each
 * API method opens a DbBase through self, reads parameters with self.Get or a JSON body from
 * self.Data, runs existence and state checks as inline SQL or DAStyle calls, and then writes
 * through DAStyle or direct SQL. The states values 0, 1 and -1 gate many of the writes, and the
 * messages treat them as draft, enabled and disabled. Several methods put multi-table writes
 * between db.BeginTransaction and db.Commit. The static helpers at the end download an image over
 * HTTP and post it as multipart form data, and the private UpdateStyleImage combines them with
 * DAStyle and Redis.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using BRARINO.WeiXin.DataAccess;
using System.Net;
using System.Web;
using System.Collections.Specialized;
using System.IO;
using System.Data;
using System.Text.RegularExpressions;

namespace BRARINO.WeiXin.BusinessLogic
{
    /// <summary>
    /// Every public method is bound to an API key through ApiAttr and gets its input, user name,
    /// date and new ids from self. The class declares no fields, so calls share no in-memory state
    /// and each call opens and disposes its own DbBase.
    /// </summary>
    public class BLStyle : BaseBusiness
    {

        /// <summary>
        /// Returns one page of styles for the list screen. The page index comes from the request,
        /// the page size is fixed, and the whole self.Params set goes to DAStyle as the filter.
        /// Stored image names are then turned into full URLs, and RecordCount is replaced by a page
        /// count rather than a row count.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.style.page.get", "分页查询款式资料")]
        public CloudDataEntity QueryWholeSaleStylePage()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                string tempempleid = self.Get("employe_id");
                self.CheckStringParams("登陆帐号", tempempleid);
                DAStyle tDAStyle = new DAStyle();

                DbPageTable pages = new DbPageTable();
                pages.PageIndex = self.Get("pageindex").ToInt32();
                // The local page must stay equal to PageSize, because the page-count arithmetic
                // below divides by it.
                int page = 12; pages.PageSize = 12;
                // The returned DbPageTable replaces the one built above, so Data and RecordCount
                // are read from the query result.
                pages = tDAStyle.QueryWholeSaleStylePage(db, pages, self.Params);
                DbArray arr = pages.Data;
                foreach (DbObject obj in arr)
                {
                    // Rows whose image_url is empty or null keep their value unchanged, so the
                    // client gets no half-built URL such as a bare folder path.
                    if (obj.GetString("image_url") != "" && obj.GetString("image_url") != null)
                    {
                        // The stored value is only a file name under the styleimage upload folder.
                        // For example, "S01_0_a.jpg" becomes the UpdateUrl setting followed by
                        // "/UploadFiles/styleimage/S01_0_a.jpg". This is the same Updir that
                        // UpdateStyleImage posts to.
                        string imgurl = ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + obj.GetString("image_url");
                        obj.Set("image_url",imgurl);
                    }
                }
                result.Data = pages.ToJson();
                // This is ceiling division by the page size. With 25 rows, (25 + 11) / 12 = 3
                // pages. With 24 rows, 35 / 12 = 2 pages. With 0 rows, 11 / 12 = 0 pages.
                result.RecordCount = (pages.RecordCount + page - 1) / page;
            }
            return result;
        }

        /// <summary>
        /// Reads one style. employe_id and style_id are only checked here; DAStyle receives the
        /// whole self.Params set and picks its own keys from it. The returned DbObject is
        /// serialised as is.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.style.item.get", "按款获取款式资料")]
        public CloudDataEntity GetWholeSaleStyleInfo()
        {

            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                string tempempleid = self.Get("employe_id");
                self.CheckStringParams("登陆帐号", tempempleid);

                string tempstyleid = self.Get("style_id");
                self.CheckStringParams("款式编号", tempstyleid);

                DAStyle tDAStyle = new DAStyle();
                DbObject obj = tDAStyle.GetWholeSaleStyleInfo(db, self.Params);
                result.Data = JsonHelper.ModelToJson(obj);
            }
            return result;

        }

        /// <summary>
        /// Creates a new style in the draft state from the JSON body. The body is first run through
        /// TableCheckEmpty, then mapped to a column object. The code and name are checked, and
        /// DAStyle.CheckData is run against the new id. The main row and its three extension values
        /// are then written, and each submitted image is recorded. The new id is returned in
        /// result.Data.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.style.item.add", "新增款获取款式资料")]
        public CloudDataEntity AddWholeSaleStyleInfo()
        {

            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAStyle tDAStyle = new DAStyle();
                string tempempleid = self.Get("employe_id");
                self.CheckStringParams("登陆帐号", tempempleid);

                // The style fields come from the JSON body in self.Data, not from self.Params.
                // self.Params is still passed to CheckData below.
                DbObject dataObj = JsonHelper.JsonToDbObject(self.Data);

                //这里支持提交的参数为负数，表示后台生成
                TableCheckEmpty tableCheck = new TableCheckEmpty();
                tableCheck.CheckEmpty(db, 100102, dataObj);

                // The fields are mapped by hand, so body keys and column names can differ:
                // style_name feeds s_name. Several values are set here rather than taken from the
                // client: id comes from self.NewId, states is 0, st_produces is 1, and the record
                // user and both dates come from self. styleid is reduced to ASCII letters and
                // digits by SpecialChar.
                var item = new
                {
                    id = self.NewId,
                    states = 0,
                    styleid = SpecialChar(dataObj.GetString("styleid")),
                    s_name = dataObj.GetString("style_name"),
                    helpid = dataObj.GetString("helpid"),
                    brand_id = dataObj.GetValue("brand_id"),
                    st_brand = dataObj.GetValue("st_brand"),
                    st_year = dataObj.GetValue("st_year"),
                    st_month = dataObj.GetValue("st_month"),
                    st_dl = dataObj.GetValue("st_dl"),
                    st_xl = dataObj.GetValue("st_xl"),
                    st_cloth = dataObj.GetValue("st_cloth"),
                    st_xz = dataObj.GetString("st_xz"),
                    st_type = dataObj.GetValue("st_type"),
                    st_sex = dataObj.GetValue("st_sex"),
                    st_pitch = dataObj.GetValue("st_pitch"),
                    st_patern = dataObj.GetValue("st_patern"),
                    st_bd = dataObj.GetValue("st_bd"),
                    st_selltype = dataObj.GetValue("st_selltype"),
                    st_form = dataObj.GetValue("st_form"),
                    st_stylist = dataObj.GetValue("st_stylist"),
                    st_price = dataObj.GetValue("st_price"),
                    j_price = dataObj.GetValue("j_price"),
                    x_price = dataObj.GetValue("x_price"),
                    pj_price = dataObj.GetValue("pj_price"),
                    px_price = dataObj.GetValue("px_price"),
                    j_cost = dataObj.GetValue("j_cost"),
                    h_cost = dataObj.GetValue("h_cost"),
                    k_price = dataObj.GetString("k_price"),
                    jy_price = dataObj.GetValue("jy_price"),
                    unit = dataObj.GetValue("unit"),
                    comment = dataObj.GetValue("comment"),
                    style_label = dataObj.GetValue("style_label"),
                    st_material = dataObj.GetValue("st_material"),
                    st_template = dataObj.GetValue("st_template"),
                    st_element = dataObj.GetValue("st_element"),
                    st_colour = dataObj.GetValue("st_colour"),
                    st_clothlen = dataObj.GetValue("st_clothlen"),
                    st_outside = dataObj.GetValue("st_outside"),
                    st_thickness = dataObj.GetValue("st_thickness"),
                    st_dh_month = dataObj.GetValue("st_dh_month"),
                    st_dh_type = dataObj.GetValue("st_dh_type"),
                    st_dh_date = dataObj.GetValue("st_dh_date"),
                    st_attribute = dataObj.GetValue("st_attribute"),
                    st_color_system = dataObj.GetValue("st_color_system"),
                    st_color_block = dataObj.GetValue("st_color_block"),
                    st_buyer = dataObj.GetValue("st_buyer"),
                    supplier_id = dataObj.GetValue("supplier_id"),
                    st_wl = dataObj.GetValue("st_wl"),
                    st_ages = dataObj.GetValue("st_ages"),
                    st_mbtype = dataObj.GetValue("st_mbtype"),
                    st_sell_label = dataObj.GetValue("st_sell_label"),
                    st_produces = 1,
                    st_ec2 = dataObj.GetValue("st_ec2"),
                    st_ec3 = dataObj.GetValue("st_ec3"),
                    st_weight = dataObj.GetValue("st_weight"),
                    st_deser = dataObj.GetValue("st_deser"),
                    st_rec_man = self.UserName,
                    st_rec_date = self.GetDate,
                    lastupdate = self.GetDate,
                    st_htdate = dataObj.GetValue("st_htdate"),
                    st_supplier1 = dataObj.GetValue("st_supplier1"),
                    st_supplier2 = dataObj.GetValue("st_supplier2"),
                    st_supplier3 = dataObj.GetValue("st_supplier3"),
                    st_supplier4 = dataObj.GetValue("st_supplier4")
                };
                //校验数据
                self.CheckStringParams("款式编码", item.styleid);
                // Both checks read from item, so they see the code after SpecialChar. A code made
                // only of other characters, such as "---", arrives here as an empty string.
                self.CheckStringParams("款式名称", item.s_name);
                // CheckData receives the freshly generated id together with the code, name and
                // helpid, so the check is made against a row that does not exist yet.
                tDAStyle.CheckData(db, self.Params, new { id = item.id, styleid = item.styleid, s_name = item.s_name, helpid = item.helpid });


                // UpdateExt runs after Add and uses the same item.id both in the values and as the
                // key, so the ext_sty_* values land on the row that was just inserted. These
                // writes are not wrapped in a transaction here.
                tDAStyle.Add(db, item);

                //扩展数据写入
                tDAStyle.UpdateExt(db, new
                {
                    id = item.id,
                    ext_sty_tuan = dataObj.GetValue("ext_sty_tuan"),
                    ext_sty_kxing = dataObj.GetValue("ext_sty_kxing"),
                    ext_sty_uxing = dataObj.GetValue("ext_sty_uxing")
                }, item.id);
                // image_url in the body is itself a JSON array string. Each element's image_url is
                // passed to EditImageUrl with the current local time as text and with the style
                // code (item.styleid), not the row id.
                DbArray arr_image = JsonHelper.JsonToDbArray(dataObj.GetString("image_url"));
                foreach(DbObject obj in arr_image)
                {
                    string brief_introduction = DateTime.Now.ToString();
                    tDAStyle.EditImageUrl(db,obj.GetString("image_url"),brief_introduction,item.styleid);
                }
                // The new row id is the only data returned. The client needs it as style_id for
                // the later color, size and state calls.
                result.Data = item.id.ToString() ;
            }
            return result;

        }

        /// <summary>
        /// Updates an existing style, named by the style_id parameter (the row id), from a JSON
        /// body. Changing the style code is allowed only while the stored row is in states 0 and
        /// DAStyle.Existsclothingsub reports nothing for it. All other fields are overwritten from
        /// the body, and the images are recorded the same way as on add. No data is returned.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.style.item.edit", "修改款获取款式资料")]
        public CloudDataEntity EditWholeSaleStyleInfo()
        {

            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                string tempempleid = self.Get("employe_id");
                self.CheckStringParams("登陆帐号", tempempleid);

                string tempstyleid = self.Get("style_id");
                self.CheckStringParams("款式编号", tempstyleid);

                DAStyle tDAStyle = new DAStyle();
                DbObject dataObj = JsonHelper.JsonToDbObject(self.Data);
                // The stored row is loaded so that its current code can be compared with the
                // submitted one before anything is written.
                DbObject sytle = tDAStyle.GetStyle(db, tempstyleid);

                // The comparison uses the raw body value, before SpecialChar. A submitted "AB-01"
                // against a stored "AB01" therefore counts as a change and triggers both checks.
                // Both checks throw ResultException, so they stop the edit.
                if (sytle.GetString("styleid") != dataObj.GetString("styleid"))
                {
                    if (sytle.GetInt32("states") != 0)
                        throw new ResultException("款式资料非草稿状态，不允许修改款式编码！");
                    if (tDAStyle.Existsclothingsub(db, new { id = tempstyleid }))
                        throw new ResultException("款号资料已生成，不允许修改款式编码！");
                }

                    //这里支持提交的参数为负数，表示后台生成
                    TableCheckEmpty tableCheck = new TableCheckEmpty();
                tableCheck.CheckEmpty(db, 100102, dataObj);

                // Unlike the add mapping, this one carries no id, states or record fields. It
                // takes st_produces and st_ec1 from the body instead of fixing them, and stamps
                // op_man and lastupdate. A body key that is absent still produces a column value
                // here, from whatever GetValue or GetString returns for it.
                var item = new
                {
                    styleid = SpecialChar(dataObj.GetString("styleid")),
                    s_name = dataObj.GetString("style_name"),
                    helpid = dataObj.GetString("helpid"),
                    brand_id = dataObj.GetValue("brand_id"),
                    st_brand = dataObj.GetValue("st_brand"),
                    st_year = dataObj.GetValue("st_year"),
                    st_month = dataObj.GetValue("st_month"),
                    st_dl = dataObj.GetValue("st_dl"),
                    st_xl = dataObj.GetValue("st_xl"),
                    st_cloth = dataObj.GetValue("st_cloth"),
                    st_type = dataObj.GetValue("st_type"),
                    st_xz = dataObj.GetString("st_xz"),
                    st_sex = dataObj.GetValue("st_sex"),
                    st_pitch = dataObj.GetValue("st_pitch"),
                    st_patern = dataObj.GetValue("st_patern"),
                    st_bd = dataObj.GetValue("st_bd"),
                    st_selltype = dataObj.GetValue("st_selltype"),
                    st_form = dataObj.GetValue("st_form"),
                    st_stylist = dataObj.GetValue("st_stylist"),
                    st_price = dataObj.GetValue("st_price"),
                    j_price = dataObj.GetValue("j_price"),
                    x_price = dataObj.GetValue("x_price"),
                    pj_price = dataObj.GetValue("pj_price"),
                    px_price = dataObj.GetValue("px_price"),
                    k_price = dataObj.GetString("k_price"),
                    j_cost = dataObj.GetValue("j_cost"),
                    h_cost = dataObj.GetValue("h_cost"),
                    jy_price = dataObj.GetValue("jy_price"),
                    unit = dataObj.GetValue("unit"),
                    comment = dataObj.GetValue("comment"),
                    style_label = dataObj.GetValue("style_label"),
                    st_htdate = dataObj.GetValue("st_htdate"),
                    st_material = dataObj.GetValue("st_material"),
                    st_template = dataObj.GetValue("st_template"),
                    st_element = dataObj.GetValue("st_element"),
                    st_colour = dataObj.GetValue("st_colour"),
                    st_clothlen = dataObj.GetValue("st_clothlen"),
                    st_outside = dataObj.GetValue("st_outside"),
                    st_thickness = dataObj.GetValue("st_thickness"),
                    st_dh_month = dataObj.GetValue("st_dh_month"),
                    st_dh_type = dataObj.GetValue("st_dh_type"),
                    st_dh_date = dataObj.GetValue("st_dh_date"),
                    st_attribute = dataObj.GetValue("st_attribute"),
                    st_color_system = dataObj.GetValue("st_color_system"),
                    st_color_block = dataObj.GetValue("st_color_block"),
                    st_buyer = dataObj.GetValue("st_buyer"),
                    supplier_id = dataObj.GetValue("supplier_id"),
                    st_wl = dataObj.GetValue("st_wl"),
                    st_ages = dataObj.GetValue("st_ages"),
                    st_mbtype = dataObj.GetValue("st_mbtype"),
                    st_sell_label = dataObj.GetValue("st_sell_label"),
                    st_produces = dataObj.GetValue("st_produces"),
                    st_ec1 = dataObj.GetValue("st_ec1"),
                    st_ec2 = dataObj.GetValue("st_ec2"),
                    st_ec3 = dataObj.GetValue("st_ec3"),
                    st_weight = dataObj.GetValue("st_weight"),
                    st_deser = dataObj.GetValue("st_deser"),
                    st_supplier1 = dataObj.GetValue("st_supplier1"),
                    st_supplier2 = dataObj.GetValue("st_supplier2"),
                    st_supplier3 = dataObj.GetValue("st_supplier3"),
                    st_supplier4 = dataObj.GetValue("st_supplier4"),
                    st_sup_stycode = dataObj.GetValue("st_sup_stycode"),
                    st_sup_styprice = dataObj.GetValue("st_sup_styprice"),
                    st_sup_stydis = dataObj.GetValue("st_sup_stydis"),
                    st_sup_stycard = dataObj.GetValue("st_sup_stycard"),
                    op_man = self.UserName,
                    lastupdate = self.GetDate
                };
                //校验数据
                self.CheckStringParams("款式编码", item.styleid);
                self.CheckStringParams("款式名称", item.s_name);
                // The existing row id is passed this time, so CheckData can tell the row being
                // edited apart from other rows.
                tDAStyle.CheckData(db, self.Params, new { id = tempstyleid, styleid = item.styleid, s_name = item.s_name, helpid = item.helpid });

                // Edit is keyed by the row id in tempstyleid. The code in item.styleid can differ
                // from the stored one when the change was allowed above.
                tDAStyle.Edit(db, item, tempstyleid);
                //扩展数据写入
                tDAStyle.UpdateExt(db, new
                {
                    id = tempstyleid,
                    ext_sty_tuan = dataObj.GetValue("ext_sty_tuan"),
                    ext_sty_kxing = dataObj.GetValue("ext_sty_kxing"),
                    ext_sty_uxing = dataObj.GetValue("ext_sty_uxing")
                }, tempstyleid);

                // The images are keyed by the new code in item.styleid. After a code change they
                // therefore attach to the new code.
                DbArray arr_image = JsonHelper.JsonToDbArray(dataObj.GetString("image_url"));
                foreach (DbObject obj in arr_image)
                {
                    string brief_introduction = DateTime.Now.ToString();
                    tDAStyle.EditImageUrl(db, obj.GetString("image_url"), brief_introduction, item.styleid);
                }

            }
            // The result is returned without Data; success is signalled only by the absence of an
            // exception.
            return result;
        }

        /// <summary>
        /// Deletes a style by row id and takes one of two paths depending on the stored states. A
        /// style whose states is not 0 must not be states 1. After the stored-procedure check it is
        /// removed through DAStyle.delStyle plus the b_style_a9 rows, inside a transaction. A draft
        /// style (states 0) is removed table by table with direct deletes and no transaction.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.style.item.delete", "删除款获取款式资料")]
        public CloudDataEntity DeleteWholeSaleStyleInfo()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                string tempempleid = self.Get("employe_id");
                self.CheckStringParams("登陆帐号", tempempleid);

                string tempstyleid = self.Get("style_id");
                self.CheckStringParams("款式编号", tempstyleid);

                // The full row is loaded before the existence check because its states and styleid
                // are needed later. The b_style_a9 delete is keyed by the code, not the id.
                DbObject existStyle = db.QueryItem("SELECT * FROM dbo.b_style AS a WHERE a.id = @style_id", new { style_id = tempstyleid });

                if (!db.ExistsSql(@"SELECT TOP 1 1 FROM dbo.b_style AS a WHERE a.id = @style_id", new { style_id = tempstyleid }))
                    self.ShowRaiseMessage("款式不存在，无法删除！");


                // The two branches handle states 1 the same way: the SQL check raises a message,
                // and the wording differs per branch.
                if(existStyle.GetInt32("states") != 0)
                {
                    if (db.ExistsSql(@"SELECT TOP 1 1 FROM dbo.b_style AS a WHERE a.id = @style_id AND a.states = 1", new { style_id = tempstyleid }))
                        self.ShowRaiseMessage("款式已启用，请停用再删除！");

                    // The same procedure is called with 1 here, with 2 in the color delete and
                    // with 3 in the size delete. It receives -1 in the slots where those calls
                    // pass a color or size id. It runs before the transaction begins.
                    db.Execute("[proc_check_stylestates] @style_id,-1,-1,1", new { style_id = tempstyleid });
                    DAStyle tDAStyle = new DAStyle();
                    db.BeginTransaction();

                    tDAStyle.delStyle(db, new { style_id = tempstyleid });


                    // b_style_a9 is matched by the style code read from existStyle, because that
                    // table is filtered on styleid rather than on the row id.
                    db.Execute("delete from b_style_a9 where styleid = @styleid", new { styleid = existStyle.GetString("styleid") });
                    db.Commit();
                }
                else
                {
                    if (db.ExistsSql(@"SELECT TOP 1 1 FROM dbo.b_style AS a WHERE a.id = @style_id AND a.states = 1", new { style_id = tempstyleid }))
                        self.ShowRaiseMessage("款式已启用，无法删除！");

                    // b_clothingsub rows are found only through the join to b_clothing. For that
                    // reason they must be deleted before b_clothing; in the other order the join
                    // would match nothing and those rows would remain.
                    db.Execute(@"DELETE a FROM b_clothingsub a
                    INNER JOIN b_clothing b ON a.code = b.id
                    WHERE b.style_id = @style_id", new { style_id = tempstyleid });
                    db.Delete("b_clothing", new { style_id = tempstyleid });

                    // These five deletes run one by one outside any transaction. A failure
                    // part-way leaves the earlier tables already cleared.
                    db.Delete("b_stylesubs", new { style_id = tempstyleid });
                    db.Delete("b_stylesubc", new { style_id = tempstyleid });
                    db.Delete("b_style", new { id = tempstyleid });
                    db.Delete("b_styleattr", new { style_id = tempstyleid });
                    db.Delete("b_style_tmlabel", new { style_id = tempstyleid });
                }


            }
            return result;
        }


        /// <summary>
        /// Copies an existing style under a new code. The source must exist, and the cleaned new
        /// code must not match any b_style.styleid. DAStyle.CopyWholeSaleStyleInfo performs the
        /// copy inside a transaction, and the new row id is returned. This method does not read or
        /// check employe_id.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.archives.style.copy", "拷贝款式资料")]
        public CloudDataEntity CopyWholeSaleStyleInfo()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAStyle tDAStyle = new DAStyle();
                string style_id = self.Get("style_id");
                self.CheckStringParams("款式编号", style_id);

                if (!db.ExistsSql(@"SELECT TOP 1 1 FROM dbo.b_style AS a WHERE a.id = @style_id", new { style_id = style_id }))
                    self.ShowRaiseMessage("款式不存在，无法拷贝！");

                // SpecialChar runs before both the empty check and the uniqueness query, so
                // "AB-01" is checked and stored as "AB01". Input made only of stripped characters
                // becomes empty.
                string new_styleid = SpecialChar(self.Get("new_styleid"));
                self.CheckStringParams("新款编码", new_styleid);

                if (db.ExistsSql(@"SELECT TOP 1 1 FROM dbo.b_style AS a WHERE a.styleid = @new_styleid", new { new_styleid = new_styleid }))
                    self.ShowRaiseMessage("款式编码已存在，无法拷贝新增！");
                // The new id is generated after BeginTransaction and passed into the copy together
                // with the user name and date, so the copied rows carry this call's user and time.
                db.BeginTransaction();
                string new_id = self.NewId;

                tDAStyle.CopyWholeSaleStyleInfo(db, style_id, new_id, new_styleid, self.UserName, self.GetDate);
                // result.Data is set before Commit. If Commit throws, the id is never returned,
                // because the exception leaves the method.
                result.Data =  new_id;
                db.Commit();

            }
            return result;

        }

        /// <summary>
        /// Returns the color lines of one style as a JSON array. employe_id is checked but only the
        /// style id reaches DAStyle.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.color.item.get", "获取颜色资料")]
        public CloudDataEntity GetWholeSaleColorInfo()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                string tempempleid = self.Get("employe_id");
                self.CheckStringParams("登陆帐号", tempempleid);

                string tempstyleid = self.Get("style_id");
                self.CheckStringParams("款式编号", tempstyleid);

                DAStyle tDAStyle = new DAStyle();
                DbArray arr = tDAStyle.GetWholeSaleColorInfo(db, tempstyleid);
                result.Data = JsonHelper.ModelToJson(arr);
            }
            return result;

        }


        /// <summary>
        /// Returns the size lines of one style as a JSON array, in the same way as the color read
        /// above.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.size.item.get", "获取尺码资料")]
        public CloudDataEntity GetWholeSaleSizeInfo()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                string tempempleid = self.Get("employe_id");
                self.CheckStringParams("登陆帐号", tempempleid);

                string tempstyleid = self.Get("style_id");
                self.CheckStringParams("款式编号", tempstyleid);

                DAStyle tDAStyle = new DAStyle();
                DbArray arr = tDAStyle.GetWholeSaleSizeInfo(db, tempstyleid);
                result.Data = JsonHelper.ModelToJson(arr);
            }
            return result;

        }

        /// <summary>
        /// Applies one action to one color line of a style. d_type_name chooses the action: "新增"
        /// adds, "删除" deletes, "启用" sets states 1 and "停用" sets states -1. Any other value raises
        /// "类型未知". The style must exist and must not be in states 1 for any action.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.style.color.item.edit", "修改款式颜色")]
        public CloudDataEntity EditWholeSaleStyleColor()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                string tempempleid = self.Get("employe_id");
                self.CheckStringParams("登陆帐号", tempempleid);

                string style_id = self.Get("style_id");
                self.CheckStringParams("款式", style_id);

                string color_id = self.Get("color_id");
                self.CheckStringParams("颜色", color_id);

                string d_type_name = self.Get("d_type_name");
                self.CheckStringParams("操作类型", d_type_name);

                DAStyle tDAStyle = new DAStyle();
                if (!db.ExistsSql(@"SELECT TOP 1 1 FROM dbo.b_style AS a WHERE a.id = @style_id", new { style_id = style_id }))
                    self.ShowRaiseMessage("款式不存在，无法修改！");

                if (db.ExistsSql(@"SELECT TOP 1 1 FROM dbo.b_style AS a WHERE a.id = @style_id AND a.states = 1", new { style_id = style_id }))
                    self.ShowRaiseMessage("款式已启用，无法修改！");

                // A duplicate add is skipped silently when ExistsColor reports the pair: no row is
                // written and no message is raised. The new line starts in states 0.
                if(d_type_name=="新增")
                {
                    if(!tDAStyle.ExistsColor(db,style_id,color_id))
                    tDAStyle.AddStyleColor(db, new
                    {
                        id = self.NewId,
                        states = 0,
                        style_id = style_id,
                        color_id = color_id,
                        op_man = self.UserName,
                        lastupdate = self.GetDate
                    });
                }
                else if (d_type_name == "删除")
                {
                    // Delete requires the b_stylesubc row to exist and not be in states 1. It then
                    // runs the stored-procedure check with scope 2, and only after that opens a
                    // transaction around DeleteStyleColor.
                    if (!db.ExistsSql(@"SELECT TOP 1 1 FROM dbo.b_stylesubc AS a WHERE a.style_id = @style_id AND a.color_id = @color_id", new { style_id = style_id, color_id = color_id }))
                        self.ShowRaiseMessage("款式颜色不存在，无法删除！");

                    if (db.ExistsSql(@"SELECT TOP 1 1 FROM dbo.b_stylesubc AS a WHERE a.style_id = @style_id AND a.color_id = @color_id AND a.states = 1", new { style_id = style_id, color_id = color_id }))
                        self.ShowRaiseMessage("款式颜色已启用，无法删除！");

                    db.Execute("[proc_check_stylestates] @style_id,@color_id,-1,2", new { style_id = style_id, color_id = color_id });
                    db.BeginTransaction();
                    tDAStyle.DeleteStyleColor(db, style_id, color_id);
                    db.Commit();
                }
                else if (d_type_name == "启用")
                {
                    // Enable only moves a line that exists and is not already in states 1. From 0
                    // or -1, states goes to 1 and lastupdate is refreshed.
                    if (!db.ExistsSql(@"SELECT TOP 1 1 FROM dbo.b_stylesubc AS a WHERE a.style_id = @style_id AND a.color_id = @color_id", new { style_id = style_id, color_id = color_id }))
                        self.ShowRaiseMessage("款式颜色不存在，无法启用！");

                    if (db.ExistsSql(@"SELECT TOP 1 1 FROM dbo.b_stylesubc AS a WHERE a.style_id = @style_id AND a.color_id = @color_id AND a.states = 1", new { style_id = style_id, color_id = color_id }))
                        self.ShowRaiseMessage("款式颜色已启用，无法再启用！");

                    tDAStyle.EditStyleColor(db, new { states = 1, lastupdate = self.GetDate }, new { style_id = style_id, color_id = color_id });
                }
                else if (d_type_name == "停用")
                {
                    if (!db.ExistsSql(@"SELECT TOP 1 1 FROM dbo.b_stylesubc AS a WHERE a.style_id = @style_id AND a.color_id = @color_id", new { style_id = style_id, color_id = color_id }))
                        self.ShowRaiseMessage("款式颜色不存在，无法停用！");

                    if (db.ExistsSql(@"SELECT TOP 1 1 FROM dbo.b_stylesubc AS a WHERE a.style_id = @style_id AND a.color_id = @color_id AND a.states = -1", new { style_id = style_id, color_id = color_id }))
                        self.ShowRaiseMessage("款式颜色已停用，无法再停用！");

                    // style_id and color_id are read again from self.Get. They carry the same
                    // values as the locals checked at the top.
                    tDAStyle.CheckStyleColorStates(db, new { style_id = self.Get("style_id"), color_id = self.Get("color_id"), size_id = "", is_style = 2 });
                    tDAStyle.EditStyleColor(db, new { states = -1, lastupdate = self.GetDate }, new { style_id = style_id, color_id = color_id });
                }
                else
                {
                    self.ShowRaiseMessage("类型未知！");
                }
                
            }
            return result;

        }

        /// <summary>
        /// Applies one action to one size line of a style, with the same d_type_name values and
        /// states rules as the color method. Before the action it first reconciles the style's size
        /// group (rptsizegrp_id) with the requested one. That step runs for every d_type_name,
        /// including one that ends in "类型未知".
        /// </summary>
        [ApiAttr("business.weixin.wholesale.style.size.item.edit", "修改款式尺码")]
        public CloudDataEntity EditWholeSaleStyleSize()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                string tempempleid = self.Get("employe_id");
                self.CheckStringParams("登陆帐号", tempempleid);

                string style_id = self.Get("style_id");
                self.CheckStringParams("款式编码", style_id);

                string rptsizegrp_id = self.Get("rptsizegrp_id");
                self.CheckStringParams("尺码组", rptsizegrp_id);

                string size_id = self.Get("size_id");
                self.CheckStringParams("尺码", size_id);

                string d_type_name = self.Get("d_type_name");
                self.CheckStringParams("操作类型", d_type_name);

                DAStyle tDAStyle = new DAStyle();
                if (!db.ExistsSql(@"SELECT TOP 1 1 FROM dbo.b_style AS a WHERE a.id = @style_id", new { style_id = style_id }))
                    self.ShowRaiseMessage("款式不存在，无法修改！");

                if (db.ExistsSql(@"SELECT TOP 1 1 FROM dbo.b_style AS a WHERE a.id = @style_id AND a.states = 1", new { style_id = style_id }))
                    self.ShowRaiseMessage("款式已启用，无法修改！");
                // ISNULL turns a NULL group into "" so that the string checks below see one value
                // for unset.
                DbObject styledetail = db.QueryItem(@"SELECT ISNULL(rptsizegrp_id, '') AS rptsizegrp_id FROM dbo.b_style AS a WHERE a.id = @style_id", new { style_id = style_id });
                // A stored group that is empty or "0" is overwritten with the request every time.
                // For another stored value, nothing happens when it matches the request. Example:
                // stored "5", requested "7". If any b_stylesubs row exists for the style, the
                // message is raised; with none, the group is changed to "7".
                if (styledetail.GetString("rptsizegrp_id") != "0" && !string.IsNullOrWhiteSpace(styledetail.GetString("rptsizegrp_id")))
                {
                    if (styledetail.GetString("rptsizegrp_id") != rptsizegrp_id)
                    {
                        if (db.ExistsSql(@"SELECT TOP 1 1 FROM dbo.b_stylesubs AS a WHERE a.style_id = @style_id", new { style_id = style_id }))
                            self.ShowRaiseMessage("已选择尺码组，无法修改！");
                        else
                            db.Execute(@"UPDATE a SET a.rptsizegrp_id = @rptsizegrp_id FROM dbo.b_style AS a WHERE a.id = @style_id", new { style_id = style_id, rptsizegrp_id = rptsizegrp_id });
                    }
                }
                else
                {
                    db.Execute(@"UPDATE a SET a.rptsizegrp_id = @rptsizegrp_id FROM dbo.b_style AS a WHERE a.id = @style_id", new { style_id = style_id, rptsizegrp_id = rptsizegrp_id });
                }
                

                // Sizes follow the color pattern: a duplicate add is skipped silently and a new
                // line starts in states 0. Delete passes the procedure check with scope 3 and then
                // a transaction. Enable and disable move states to 1 or -1.
                if (d_type_name == "新增")
                {
                    if (!tDAStyle.ExistsSize(db, style_id, size_id))
                        tDAStyle.AddStyleSize(db, new
                        {
                            id = self.NewId,
                            states = 0,
                            style_id = style_id,
                            size_id = size_id,
                            op_man = self.UserName,
                            lastupdate = self.GetDate
                        });
                }
                else if (d_type_name == "删除")
                {
                    if (!db.ExistsSql(@"SELECT TOP 1 1 FROM dbo.b_stylesubs AS a WHERE a.style_id = @style_id AND a.size_id = @size_id", new { style_id = style_id, size_id = size_id }))
                        self.ShowRaiseMessage("款式颜色不存在，无法删除！");

                    if (db.ExistsSql(@"SELECT TOP 1 1 FROM dbo.b_stylesubs AS a WHERE a.style_id = @style_id AND a.size_id = @size_id AND a.states = 1", new { style_id = style_id, size_id = size_id }))
                        self.ShowRaiseMessage("款式颜色已启用，无法删除！");

                    db.Execute("[proc_check_stylestates] @style_id,-1,@size_id,3", new { style_id = style_id, size_id = size_id });
                    db.BeginTransaction();
                    tDAStyle.DeleteStyleSize(db, style_id, size_id);
                    db.Commit();
                }
                else if (d_type_name == "启用")
                {
                    if (!db.ExistsSql(@"SELECT TOP 1 1 FROM dbo.b_stylesubs AS a WHERE a.style_id = @style_id AND a.size_id = @size_id", new { style_id = style_id, size_id = size_id }))
                        self.ShowRaiseMessage("款式颜色不存在，无法启用！");

                    if (db.ExistsSql(@"SELECT TOP 1 1 FROM dbo.b_stylesubs AS a WHERE a.style_id = @style_id AND a.size_id = @size_id AND a.states = 1", new { style_id = style_id, size_id = size_id }))
                        self.ShowRaiseMessage("款式颜色已启用，无法再启用！");

                    tDAStyle.EditStyleSize(db, new { states = 1, lastupdate = self.GetDate }, new { style_id = style_id, size_id = size_id });
                }
                else if (d_type_name == "停用")
                {
                    if (!db.ExistsSql(@"SELECT TOP 1 1 FROM dbo.b_stylesubs AS a WHERE a.style_id = @style_id AND a.size_id = @size_id", new { style_id = style_id, size_id = size_id }))
                        self.ShowRaiseMessage("款式颜色不存在，无法停用！");

                    if (db.ExistsSql(@"SELECT TOP 1 1 FROM dbo.b_stylesubs AS a WHERE a.style_id = @style_id AND a.size_id = @size_id AND a.states = -1", new { style_id = style_id, size_id = size_id }))
                        self.ShowRaiseMessage("款式颜色已停用，无法再停用！");

                    tDAStyle.CheckStyleSizeStates(db, new { style_id = self.Get("style_id"), color_id = "", size_id = self.Get("size_id"), is_style = 3 });
                    tDAStyle.EditStyleSize(db, new { states = -1, lastupdate = self.GetDate }, new { style_id = style_id, size_id = size_id });
                }
                else
                {
                    self.ShowRaiseMessage("类型未知！");
                }


            }
            return result;

        }

        /// <summary>
        /// Generates the clothing (barcode) items of a style that exists and is not in states 1.
        /// CheckColorAndSize runs first. A style whose CheckSizeGroup reports false, or whose
        /// CheckSizeGroupSize reports true, throws ResultException. Only then does ApplyStyle run;
        /// it is not wrapped in a transaction here.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.clothing.item.add", "条码生成")]
        public CloudDataEntity AddWholeSaleClothing()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                string tempempleid = self.Get("employe_id");
                self.CheckStringParams("登陆帐号", tempempleid);

                string style_id = self.Get("style_id");
                self.CheckStringParams("款式编码", style_id);

                DAStyle tDAStyle = new DAStyle();

                if (!db.ExistsSql(@"SELECT TOP 1 1 FROM dbo.b_style AS a WHERE a.id = @style_id", new { style_id = style_id }))
                    self.ShowRaiseMessage("款式不存在，无法修改！");

                if (db.ExistsSql(@"SELECT TOP 1 1 FROM dbo.b_style AS a WHERE a.id = @style_id AND a.states = 1", new { style_id = style_id }))
                    self.ShowRaiseMessage("款式已启用，无法修改！");

                tDAStyle.CheckColorAndSize(db, style_id);
                if (!tDAStyle.CheckSizeGroup(db, style_id))
                    throw new ResultException("没有设置尺码组！");
                if (tDAStyle.CheckSizeGroupSize(db, style_id))
                    throw new ResultException("款式尺码与设置的尺码组不匹配！");
                tDAStyle.ApplyStyle(db, new { id = style_id });
            }
            return result;
        }

        /// <summary>
        /// Sets a style's states from the request. For states 1 it first runs the same checks as
        /// barcode generation, then calls ApplyStyle and EditStates inside one transaction. A
        /// system log entry is written after the commit for 1 and for -1 only. Other values go
        /// straight to EditStates with no checks and no log.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.style.states.edit", "编辑款式档案状态")]
        public void EditWholeSaleStates()
        {
            using (DbBase db = self.GetDbBase())
            {
                string tempempleid = self.Get("employe_id");
                self.CheckStringParams("登陆帐号", tempempleid);

                string style_id = self.Get("style_id");
                self.CheckStringParams("款式编码", style_id);

                int states = self.Get("states").ToInt32();

                DAStyle tDAStyle = new DAStyle();

                // Only id and styleid are read. styleid is kept for the log text after the commit.
                DbObject dataObj = db.QueryItem(@"select id,styleid from b_style where id = @id", new { id = style_id });
                if(dataObj.IsEmpty())
                    self.ShowRaiseMessage("款式已删除，不允许此操作！");

                // The checks run before BeginTransaction, so a throw here leaves the transaction
                // unopened.
                if(states == 1)//生效前进行校验款式
                {
                    tDAStyle.CheckColorAndSize(db, style_id);
                    if (!tDAStyle.CheckSizeGroup(db, style_id))
                        throw new ResultException("没有设置款式尺码组！");
                    if (tDAStyle.CheckSizeGroupSize(db, style_id))
                        throw new ResultException("款式尺码组与尺码组不匹配！");
                }
                
                // ApplyStyle and EditStates share the transaction, so enabling does not commit the
                // state change separately from the generated items.
                db.BeginTransaction();
                if (states == 1)//生效前进行生成款号档
                    tDAStyle.ApplyStyle(db, new { id = style_id });

                tDAStyle.EditStates(db, states, self.GetDate, style_id, self.UserName);
                db.Commit();
                // Logging happens after Commit, so a failed commit produces no log entry. Both
                // branches use the same title and differ only in the message verb.
                if (states == 1) 
                Cloud.Public.Entity.LogHelper2.AddSysLog("款式启用", "操作员 ["+self.UserName+"] 启用了款式 ["+dataObj.GetString("styleid")+"]", "", 1);
                if (states == -1) 
                Cloud.Public.Entity.LogHelper2.AddSysLog("款式启用", "操作员 ["+self.UserName+"] 停用了款式 ["+dataObj.GetString("styleid")+"]", "", 1);



            }
        }

        /// <summary>
        /// Adds one entry to the lookup list named by the code parameter, in states 1 with pro_id
        /// 0. The next lookid and showorder values come from DAStyle.GetLookSubCode. The name is
        /// trimmed, the required fields are checked, and CheckLookSubData runs before AddLookSub.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.archives.attr.add", "新增常用资料档案")]
        public void AddWholeSaleArchivesAttr()
        {
            using (DbBase db = self.GetDbBase())
            {
                string tempempleid = self.Get("employe_id");
                self.CheckStringParams("登陆帐号", tempempleid);

                string code = self.Get("code");
                self.CheckStringParams("属性类型", code);

                DAStyle tDAStyle = new DAStyle();
                DbObject dataObj = JsonHelper.JsonToDbObject(self.Data);

                // The value fetched with "lookid" feeds item.lookid, and the one fetched with
                // "showorder" feeds item.showorder, whatever the local names suggest.
                string tempcode = tDAStyle.GetLookSubCode(db,code,"lookid");
                string templookid = tDAStyle.GetLookSubCode(db,code,"showorder");

                var item = new
                {
                    id = self.NewId,
                    states = 1,
                    pro_id = 0,
                    code = code,
                    lookid = tempcode,
                    name = dataObj.GetString("name").Trim(),
                    showorder = templookid,
                    comment = dataObj.GetValue("comment"),
                    rec_man = self.UserName,
                    rec_date = self.GetDate
                };
                //校验数据
                self.CheckStringParams("类别", item.code);
                self.CheckStringParams("编号", item.lookid);
                self.CheckStringParams("名称", item.name);
                self.CheckStringParams("id", item.id);
                // The check receives the trimmed name, so a name that is only spaces reaches it as
                // empty.
                tDAStyle.CheckLookSubData(db, new { id = item.id, lookid = item.lookid, name = item.name, code = item.code });

                tDAStyle.AddLookSub(db, item);

            }
        }

        //新增颜色
        [ApiAttr("business.weixin.wholesale.archives.color.add", "新增颜色")]
        public void AddWholeSaleArchivesColor()
        {
            // Adds a master color in states 1. colorid and st_colour come from the body, the name
            // comes from color_name, and the next showorder comes from GetColorCode. The required
            // fields are checked, and CheckColorData runs before AddColor. This does not run
            // inside a transaction.
            using (DbBase db = self.GetDbBase())
            {
                string tempempleid = self.Get("employe_id");
                self.CheckStringParams("登陆帐号", tempempleid);

                DAStyle tDAStyle = new DAStyle();
                DbObject dataObj = JsonHelper.JsonToDbObject(self.Data);

                string templookid = tDAStyle.GetColorCode(db, "showorder");

                var item = new
                {
                    id = self.NewId,
                    states = 1,
                    colorid = dataObj.GetString("colorid"),
                    colorname = dataObj.GetString("color_name"),
                    st_colour = dataObj.GetString("st_colour"),
                    comment = dataObj.GetValue("comment"),
                    showorder = templookid,
                    rec_man = self.UserName,
                    rec_date = self.GetDate
                };
                //校验数据
                self.CheckStringParams("编号", item.colorid);
                self.CheckStringParams("名称", item.colorname);
                self.CheckStringParams("id", item.id);
                tDAStyle.CheckColorData(db, new { id = item.id, colorid = item.colorid, colorname = item.colorname });

                tDAStyle.AddColor(db, item);

            }
        }

        [ApiAttr("business.weixin.wholesale.archives.size.add", "新增尺码")]
        public void AddWholeSaleArchivesSize()
        {
            // Adds a master size and can attach it to a size group. The check, insert, group
            // mapping and group-string rebuild all share one transaction opened after the plain
            // parameter checks. A throw from any of them prevents the Commit.
            using (DbBase db = self.GetDbBase())
            {
                string tempempleid = self.Get("employe_id");
                self.CheckStringParams("登陆帐号", tempempleid);

                DAStyle tDAStyle = new DAStyle();
                DbObject dataObj = JsonHelper.JsonToDbObject(self.Data);
                // showorder is computed before the transaction opens and is not locked by it.
                string templookid = tDAStyle.GetSizeCode(db, "showorder");

                var item = new
                {
                    id = self.NewId,
                    states = 1,
                    sizeid = dataObj.GetString("sizeid"),
                    sizename = dataObj.GetString("size_name"),
                    comment = dataObj.GetValue("comment"),
                    showorder = templookid,
                    rec_man = self.UserName,
                    rec_date = self.GetDate
                };
                //校验数据
                self.CheckStringParams("编号", item.sizeid);
                self.CheckStringParams("名称", item.sizename);
                self.CheckStringParams("id", item.id);
                db.BeginTransaction();
                tDAStyle.CheckSizeData(db, new { id = item.id, sizeid = item.sizeid, sizename = item.sizename });

                tDAStyle.AddSize(db, item);

                // The group step runs only when sizegroup_id is non-blank in the body. Without it,
                // the size is stored ungrouped.
                string sizegroup_id = dataObj.GetString("sizegroup_id");
                if (!string.IsNullOrWhiteSpace(sizegroup_id))
                {
                    // size_help is read from self.GetDbObject, not from the JSON body used for the
                    // other fields.
                    DbObject db_obj = self.GetDbObject;
                    var item_map = new { id = self.NewId, sizegroup_id = sizegroup_id, size_id = item.id, op_man = self.UserName, lastupdate = self.GetDate, size_help = db_obj.GetString("size_help") };
                    if (!string.IsNullOrWhiteSpace(item_map.size_help))
                    {
                        // When size_help is given, any row returned by getSizeHelpList for this
                        // group blocks the insert with ResultException. The throw happens inside
                        // the open transaction.
                        DbArray array = tDAStyle.getSizeHelpList(db, sizegroup_id, item_map.size_help, item_map.size_id);
                        if (array.Count > 0)
                        {
                            throw new ResultException("同一尺码组中尺码别名不能重复！");
                        }
                    }
                    
                    // After the mapping row is written, the group's member list is read back and
                    // joined on sizeid. For example, members S, M and L give "S,M,L". That string
                    // is stored in size_groups, so the group text follows the new membership.
                    tDAStyle.UpdateSizeGroupStates(db, item_map, 1, new {sizegroup_id= sizegroup_id,size_id=item_map.size_id });
                    DbArray size_group_array = tDAStyle.GetSizeGroupArray(db, sizegroup_id);
                    string size_strs = sfStringHelper.GetArrayJoinStr(size_group_array, "sizeid", ",");
                    tDAStyle.EditSizeGroup(db, new { size_groups = size_strs }, sizegroup_id);
                }
                db.Commit();
            }
        }

        /// <summary>
        /// For each image entry not flagged byUpload, downloads the file from the onImgUrl host and
        /// posts it to the Upload.ashx handler under UpdateUrl into the styleimage folder. When the
        /// JSON reply has Success true and a style code is given, it records the new file name
        /// through DAStyle and stores it in Redis.
        /// </summary>
        private void UpdateStyleImage(DbBase db, string styleid, DbArray arr_image)
        {
            DAStyle tDAStyle = new DAStyle();
            foreach (DbObject obj in arr_image)
            {
                // Entries with byUpload true are skipped entirely: nothing is downloaded, posted
                // or recorded for them.
                if (obj.GetBoolean("byUpload"))//是本地上传的文件
                {
                    continue;
                }
                //存储本地图片
                string filename = obj.GetString("image_url");
                string path = ConfigHelper.GetValue("UpdateUrl") + "/Upload.ashx";

                string urlImg = ConfigHelper.GetValue("onImgUrl") + "/UploadFiles/" + filename;
                byte[] imgBytes = Url_To_Byte(urlImg);
                //上传到服务器路径

                int index = filename.LastIndexOf('/');
                // The uploaded name is the style code, the entry's position and the last path
                // segment. Example: code "S01", position 2, "a/b/pic.jpg" give "S01_2_pic.jpg". A
                // name without "/" gives LastIndexOf -1, so Substring(0) keeps the whole name.
                string file_str = styleid + "_" + arr_image.IndexOf(obj).ToString() + "_" + filename.Substring(index + 1);

                NameValueCollection data = new NameValueCollection();
                data.Add("uploadType", "1");
                data.Add("Updir", "styleimage");
                data.Add("UpfileName", file_str);
                //返回地址
                DbObject newUrl = JsonHelper.JsonToDbObject(HttpUploadFile(path, imgBytes, data, file_str));
                // A reply without Success true skips recording, and the loop carries on with the
                // next entry.
                if (newUrl.GetBoolean("Success"))
                {
                    if (!string.IsNullOrEmpty(styleid))
                    {
                        // A single-image array goes through EditImageUrl with the time text. With
                        // several images, each goes through EditImageIndex with its position as
                        // imageindex.
                        if (arr_image.Count == 1)
                        {
                            string brief_introduction = DateTime.Now.ToString();
                            tDAStyle.EditImageUrl(db, file_str, brief_introduction, styleid);
                        }
                        else
                        {
                            int showno = arr_image.IndexOf(obj);
                            tDAStyle.EditImageIndex(db, new { imageindex = showno, styleid = styleid, image_url = file_str, username = self.UserName });
                        }
                        // The key joins a fixed prefix, the base database name and the style code.
                        // Each successful upload for the same style sets the same key, so the last
                        // one processed stays.
                        string styleKey = "cloudstore.system.params:database." + CloudHelper.BaseDB_Name + ".style:style_image_" + styleid;
                        using (var redis = new RedisHelper())
                        {
                            redis.Set(styleKey, file_str, 2592000);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Keeps only ASCII letters and digits and drops everything else, including spaces and
        /// non-ASCII characters. null is returned as null.
        /// </summary>
        private string SpecialChar(string Schar)
        {
            if (Schar != null)
            {
                // Example: "AB-01 x" becomes "AB01x".
                string result = Regex.Replace(Schar, "[^A-Za-z0-9]", "");
                return result;
            }
            else
                return Schar;
        }

        #region 图片上传

        /// <summary>
        /// 图片url转二进制
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static byte[] Url_To_Byte(string filePath)
        {
            // Reads the whole body of a GET to filePath into a byte array.
            HttpWebRequest mywebrequest = (HttpWebRequest)WebRequest.Create(filePath);
            byte[] imageBytes;
            using (Stream stream = mywebrequest.GetResponse().GetResponseStream())//获取响应并获取响应流
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    int hasRead = 0;
                    byte[] byte_ = new byte[1024];
                    int length = 0;
                    // Copies in 1024-byte chunks until Read returns 0 and counts the bytes in
                    // hasRead. A 2500-byte body gives hasRead 2500, however the reads are split.
                    while ((length = stream.Read(byte_, 0, 1024)) > 0)
                    {
                        hasRead += length;
                        ms.Write(byte_, 0, length);
                    }
                    // Rewinds the memory stream so that ReadBytes(hasRead) returns exactly the
                    // bytes written.
                    ms.Position = 0;
                    //输出为二进制
                    using (BinaryReader read = new BinaryReader(ms))
                    {
                        imageBytes = read.ReadBytes(hasRead);
                    }
                }
            }
            return imageBytes;
        }

        /// <summary>
        /// Builds a multipart/form-data POST by hand. Each NameValueCollection pair becomes a text
        /// part, followed by one part named file that carries the bytes under the given filename.
        /// The method returns the reply body as a string; UpdateStyleImage parses it as JSON.
        /// </summary>
        public static string HttpUploadFile(string url, byte[] file_base64, NameValueCollection data, string filename)//(目标地址,图片二进制数据,数据集,文件名)
        {
            // The boundary is 27 dashes followed by the current tick count in hex, so it changes
            // with every call.
            string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");//分割符
            // Each part starts with CRLF, "--", the boundary and CRLF. The closing marker adds
            // "--" after the boundary, which tells the server the form has ended.
            byte[] boundarybytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
            byte[] endbytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
            HttpWebRequest myHttpWebRequest = (HttpWebRequest)WebRequest.Create(url);//根据url创建HTTP web请求
            myHttpWebRequest.ContentType = "multipart/form-data; boundary=" + boundary;
            myHttpWebRequest.Method = "POST";
            myHttpWebRequest.KeepAlive = true;
            myHttpWebRequest.Credentials = System.Net.CredentialCache.DefaultCredentials;
            using (Stream stream = myHttpWebRequest.GetRequestStream())
            {
                //发送表单Key和Value
                string formDataTemplate = "Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";
                // A null collection is allowed and sends only the file part.
                if (data != null)
                {
                    foreach (string k in data.Keys)
                    {
                        stream.Write(boundarybytes, 0, boundarybytes.Length);
                        string formitem = string.Format(formDataTemplate, k, data[k]);
                        byte[] formitembytes = System.Text.Encoding.UTF8.GetBytes(formitem);
                        stream.Write(formitembytes, 0, formitembytes.Length);
                    }
                }
                //上传图片二进制数据
                string headerTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: application/octet-stream\r\n\r\n";//图片类型通用使用application/octet-stream
                byte[] buffer = new byte[0x1000];
                // The file part goes last, with an application/octet-stream header and the raw
                // bytes. endbytes is written after it.
                stream.Write(boundarybytes, 0, boundarybytes.Length);
                var header = string.Format(headerTemplate, "file", filename);
                var headerbytes = System.Text.Encoding.UTF8.GetBytes(header);
                stream.Write(headerbytes, 0, headerbytes.Length);
                stream.Write(file_base64, 0, file_base64.Length);

                //添加返回标识
                stream.Write(endbytes, 0, endbytes.Length);
            }

            //服务器返回响应
            HttpWebResponse myResponse = (HttpWebResponse)myHttpWebRequest.GetResponse();
            // The whole reply is read as text, and any failure status is left to GetResponse.
            using (var reader = new StreamReader(myResponse.GetResponseStream()))
            {
                return reader.ReadToEnd();//读取响应字符串
            }
        }
        #endregion
    }
}
