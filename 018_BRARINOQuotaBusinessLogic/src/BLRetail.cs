/*
 * Serves the retail sales bill API: bill header create, edit and delete, paged and detail queries,
 * style and size line entry, splitting payment methods and salesperson shares, and audit status
 * changes. Each endpoint opens a DbBase from the request context `self`, reads its parameters, and
 * passes the SQL work to DARetail or DSRetail. Writes with more than one step run inside one
 * transaction that is committed as the last step. Most write endpoints first confirm the bill can
 * still be changed, through CheckBillStates, a chk_sure test or CheckEditing. After a line
 * changes, totals are rebuilt from the lines and written to the header, and the one-dimensional
 * entry flow also rebalances the cash payment row through PushSkfs.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public.BusinessLogic;
using Cloud.Public.Entity;
using System.Data;
using Cloud.Public;
using BRARINO.Quota.DataAccess;
using Cloud.Public.DataAccess.system;
using Cloud.Public.DataAccess.fields;
using Cloud.DataService.BusinessLogic;
using Cloud.Public.BusinessLogic.form;

namespace BRARINO.Quota.BusinessLogic
{
    /// <summary>
    /// 零售单业务
    /// </summary>
    [ApiAttr("配发管理-零售单业务")]
    public class BLRetail : BaseBusiness
    {
        /// <summary>
        /// Builds a paged result with DARetail.query. Only the page index is set here, from the
        /// "pageindex" parameter; every other filter travels in self.Params. The table that query
        /// returns replaces the one built here, so whatever paging state it carries is what the
        /// caller sees.
        /// </summary>
        private DbPageTable QueryData()
        {
            using (var dbBase = self.GetDbBase())
            {
                var da = new DARetail();
                DbPageTable dptb = new DbPageTable();
                dptb.PageIndex = self.Get("pageindex").ToInt32();
                dptb = da.query(dbBase,dptb, self.Params);
                return dptb;
            }
        }

        /// <summary>
        /// Same paging setup as QueryData but runs DARetail.queryNew; this is the version the Query
        /// endpoint uses.
        /// </summary>
        private DbPageTable QueryDataNew()
        {
            using (var dbBase = self.GetDbBase())
            {
                var da = new DARetail();
                DbPageTable dptb = new DbPageTable();
                dptb.PageIndex = self.Get("pageindex").ToInt32();
                dptb = da.queryNew(dbBase, dptb, self.Params);
                return dptb;
            }
        }

        /// <summary>
        /// Returns the field definitions for the retail query screen from DAQuotaGridColumns,
        /// serialized to JSON; no database connection is opened.
        /// </summary>
        [ApiAttr("business.retail.qfields.get", "获取零售单查询界面字段列表")]
        public CloudDataEntity GetqFields()
        {
            CloudDataEntity cde = new CloudDataEntity();
            DAQuotaGridColumns da = new DAQuotaGridColumns();
            cde.Data = JsonHelper.ModelToJson(da.GetRetailqFields());
            return cde;
        }

        /// <summary>
        /// Paged list endpoint. Data holds only the rows of the requested page, while RecordCount
        /// carries the total so the client can work out how many pages there are.
        /// </summary>
        [ApiAttr("business.retail.page.get", "分页查询零售单")]
        public CloudDataEntity Query()
        {
            CloudDataEntity cde = new CloudDataEntity();
            DbPageTable dt = QueryDataNew();
			// The rows go through the fastJSON serializer here, while the other endpoints use
			// ModelToJson.
			cde.Data = JsonHelper.ModelTofastJSON(dt.Data);
            cde.RecordCount = dt.RecordCount;
            return cde;
        }

        /// <summary>
        /// Returns the style-level lines of one bill; "id" is the bill code and must be a non-empty
        /// string before the query runs.
        /// </summary>
        [ApiAttr("business.retail.style.get", "查询零售单款式明细")]
        public CloudDataEntity QueryStyle()
        {
            CloudDataEntity cde = new CloudDataEntity();
            using (var dbBase = self.GetDbBase())
            {
                string code = self.Get("id").Value;
                self.CheckStringParams("id", code);
                DARetail da = new DARetail();
                DataTable dt = da.querystyle(dbBase, code);
                cde.Data = JsonHelper.ModelToJson(dt);
            }
            return cde;
        }


        /// <summary>
        /// Returns the size-level quantities of one bill, looked up by the "id" parameter through
        /// querysub.
        /// </summary>
        [ApiAttr("business.retail.sub.get", "查询零售单明细数量")]
        public CloudDataEntity QuerySub()
        {
            CloudDataEntity cde = new CloudDataEntity();
            using (var dbBase = self.GetDbBase())
            {
                DARetail da = new DARetail();
                string code = self.Get("id").Value;
                self.CheckStringParams("款式id", code);
                cde.Data = JsonHelper.ModelToJson(da.querysub(dbBase, code));
            }
            return cde;
        }

        /// <summary>
        /// Creates a retail bill header and returns its generated bill number in Data. The bill
        /// starts unchecked (states, chk_sure and chk_sure2 all 0) and not a return (is_back 0). It
        /// is marked as entered from the web via d_type f_WEB.
        /// </summary>
        [ApiAttr("business.retail.item.add", "新增零售单")]
        public CloudDataEntity Add()
        {
            CloudDataEntity cde = new CloudDataEntity();
            using (var dbBase = self.GetDbBase())
            {
                DbObject dbo = self.GetDbObject;
                DASystemFormBill sfb = new DASystemFormBill();
                var post = new
                {
                    id = dbo.GetString("id"),
                    states = 0,
                    code = sfb.GetID(dbBase, EnumFormType.efttRetail, self.UserId, dbo.GetString("id")),
                    bill = dbo.GetValue("bill"),
                    selltype = dbo.GetValue("selltype"),
                    salestype = dbo.GetValue("salestype"),
                    d_type = enum_u_retail_d_type.f_WEB,
                    depot_id = dbo.GetString("depot_id"),
                    vipuser_id = dbo.GetValue("vipuser_id"),
                    set_date = dbo.GetValue("set_date"),
                    cr_date = self.GetDate,
                    retail_class = dbo.GetValue("retail_class"),
                    retail_weather = dbo.GetValue("retail_weather"),
                    retail_temperature = dbo.GetValue("retail_temperature"),
                    retail_receipt = dbo.GetValue("retail_receipt"),
                    retail_card = dbo.GetValue("retail_card"),
                    comment = dbo.GetValue("comment"),
                    chk_sure = 0,
                    chk_sure2 = 0,
                    chk_date = self.GetDate,
                    chk_user = this.self.UserName,
                    user_id = dbo.GetValue("cr_user"),
                    edit_states = 1,
                    //1 编辑中，0 定稿
                    is_back = 0,
                    st_tpname = dbo.GetValue("st_tpname")
                };

                // The checks run after the anonymous object is built, so a missing id, bill number
                // or depot stops the request before anything is inserted.
                self.CheckStringParams("单据id", post.id);
                self.CheckStringParams("单据编号", post.code);
                self.CheckStringParams("零售仓店", post.depot_id);

                DARetail r = new DARetail();
                r.add(dbBase, post);
                // The caller gets back the generated bill number, not the row id, and uses it to
                // refer to the bill from then on.
                cde.Data = post.code;
            }
            return cde;
        }

        /// <summary>
        /// Updates the editable header fields of a bill identified by the posted "id".
        /// CheckBillStates runs first so a bill that is no longer in an editable state is rejected
        /// before any write. Creation-time fields such as code, states and cr_date are not part of
        /// the update.
        /// </summary>
        [ApiAttr("business.retail.item.edit", "编辑零售单")]
        public void Edit()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                DbObject dbo = this.self.GetDbObject;
                string code = dbo.GetString("id");
                self.CheckStringParams("单据编号", code);
                BLFormCheckPublic bfc = new BLFormCheckPublic(self.Params);
                bfc.CheckBillStates(dbBase,code);
                var post = new
                {
                    bill = dbo.GetValue("bill"),
                    selltype = dbo.GetValue("selltype"),
                    salestype = dbo.GetValue("salestype"),
                    depot_id = dbo.GetString("depot_id"),
                    vipuser_id = dbo.GetValue("vipuser_id"),
                    set_date = dbo.GetValue("set_date"),
                    retail_class = dbo.GetValue("retail_class"),
                    retail_weather = dbo.GetValue("retail_weather"),
                    retail_temperature = dbo.GetValue("retail_temperature"),
                    retail_receipt = dbo.GetValue("retail_receipt"),
                    retail_card = dbo.GetValue("retail_card"),
                    comment = dbo.GetValue("comment"),
                    chk_date = this.self.GetDate,
                    chk_user = this.self.UserName,
                    st_tpname = dbo.GetValue("st_tpname"),
                };

                // The depot is required on edit as well as on add.
                self.CheckStringParams("零售仓店", post.depot_id);
                DARetail r = new DARetail();
                r.edit(dbBase, post, code);
            }
        }

        /// <summary>
        /// Deletes one bill after the same state check as Edit. The delete runs inside a
        /// transaction so DARetail.del's statements are committed together.
        /// </summary>
        [ApiAttr("business.retail.item.del", "删除零售单")]
        public void Del()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                string code = self.Get("id").Value;
                self.CheckStringParams("单据编号", code);
                BLFormCheckPublic bfc = new BLFormCheckPublic(self.Params);
                bfc.CheckBillStates(dbBase, code);

                DARetail r = new DARetail();
                dbBase.BeginTransaction();
                r.del(dbBase, code);
                dbBase.Commit();
            }
        }

        /// <summary>
        /// Replaces one style line and all of its size lines with the posted data, then rebuilds
        /// the bill totals, all in one transaction. data_style holds the style row and data_sub
        /// holds the per-size rows. The style row's id also serves as style_code on every size row,
        /// which is how the two are linked.
        /// </summary>
        [ApiAttr("business.retail.sub.save", "保存零售单明细表")]
        public void SaveSub()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                DbObject postStyle = JsonHelper.JsonToDbObject(self.Get("data_style").Value);
                DbArray postSub = JsonHelper.JsonToDbArray(self.Get("data_sub").Value);
                string code = self.Get("code").Value;
                self.CheckStringParams("单据编号", code);
                BLFormCheckPublic bfc = new BLFormCheckPublic(self.Params);
                bfc.CheckBillStates(dbBase, code);
                string id = postStyle.GetString("id");
                self.CheckStringParams("id", code);
                self.CheckStringParams("款式明细", id);

                DARetail r = new DARetail();
                dbBase.BeginTransaction();
                StringBuilder sb = new StringBuilder();
                // The old style row and its size rows are deleted before the inserts in the same
                // batch, so saving the same style again replaces it instead of adding duplicates.
                sb.AppendLine("delete from u_retailstyle where id=@id;\r\ndelete from u_retailsub where code = @code and style_code=@id;");
                sb.AppendLine("insert into u_retailstyle(id,states,code,boxid,style_id,x_price,discount,s_price,nums,j_price,j_cost,comment)\r\nvalues(@id,0,@code,@boxid,@style_id,@x_price,@discount,@s_price,@nums,@j_price,@j_cost,@comment);");
                // One insert is appended per size entry. Each gets a fresh NewId, its clothing id
                // with single quotes doubled, and its quantity written in as an integer literal.
                // Prices, discount and comment are shared parameters taken from the style row.
                foreach (DbObject dt in postSub)
                {
                    // fcalcprice and acc_price are set to s_price, and fcalcsums and acc_sums to
                    // s_price times the quantity. For example, s_price 90 and nums 2 give
                    // fcalcsums 180 and acc_sums 180.
                    sb.AppendLine(string.Format(@"insert into u_retailsub(id,code,style_code,clothing_id,
nums,j_cost,j_price,x_price,discount,s_price,comment,fcalcprice,fcalcsums,acc_price,acc_sums)values(
'{0}',@code,@style_code,'{1}',{2},@j_cost,@j_price,@x_price,@discount,@s_price,@comment,@s_price,
@s_price*{2},@s_price,@s_price*{2}
);", self.NewId, (dt.GetString("clothing_id") ?? "").Replace("'", "''"), dt.GetInt32("nums")));
                }
                // The property names of this object supply the @ parameters of the whole batch, so
                // each name must match a placeholder used above (id, code, style_code, boxid and
                // so on).
                var post = new
                {
                    id = id,
                    code = code,
                    style_code = id,
                    boxid = postStyle.GetString("boxid"),
                    style_id = postStyle.GetString("style_id"),
                    x_price = postStyle.GetValue("x_price"),
                    discount = postStyle.GetValue("discount"),
                    s_price = postStyle.GetValue("s_price"),
                    nums = postStyle.GetValue("nums"),
                    j_price = postStyle.GetValue("j_price"),
                    j_cost = postStyle.GetValue("j_cost"),
                    comment = postStyle.GetString("comment"),
                };
                dbBase.Execute(sb.ToString(), post);
                // Totals are read back only after the batch has run inside the transaction, so
                // they include the lines just written.
                var sd = r.GetSummany(dbBase,code);
                // The header fields sp_sums, fcalcsums and acc_sums all take the summary's spsums,
                // while acc_price takes xpsums. This mapping is repeated in DelSub and EditSub and
                // should change in all three together.
                var post2 = new
                {
                    znums = sd.Rows[0]["znums"],
                    spsums = sd.Rows[0]["spsums"],
                    jcsums = sd.Rows[0]["jcsums"],
                    xpsums = sd.Rows[0]["xpsums"],
                    jpsums =sd.Rows[0]["jpsums"],
                    sp_sums = sd.Rows[0]["spsums"],
                    fcalcsums = sd.Rows[0]["spsums"],
                    acc_price = sd.Rows[0]["xpsums"],
                    acc_sums = sd.Rows[0]["spsums"],
					
                };
                r.updatesummany(dbBase, post2, code);
                dbBase.Commit();

            }
        }
        /// <summary>
        /// Deletes one detail row by the "id" parameter, then recomputes the bill totals and writes
        /// them to the header in the same transaction. The state check is made against the bill
        /// given in "code".
        /// </summary>
        [ApiAttr("business.retail.sub.del", "删除零售单明细表")]
        public void DelSub()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                string orderLinkId = self.Get("id").Value;
                string code = self.Get("code").Value;
                self.CheckStringParams("单据编号", code);
                BLFormCheckPublic bfc = new BLFormCheckPublic(self.Params);
                bfc.CheckBillStates(dbBase, code);
                DARetail r = new DARetail();
                dbBase.BeginTransaction();
                r.delsub(dbBase, orderLinkId);
                var sd = r.GetSummany(dbBase, code);
                var post2 = new
                {
                    znums = sd.Rows[0]["znums"],
                    spsums = sd.Rows[0]["spsums"],
                    jcsums = sd.Rows[0]["jcsums"],
                    xpsums = sd.Rows[0]["xpsums"],
                    jpsums = sd.Rows[0]["jpsums"],
                    sp_sums = sd.Rows[0]["spsums"],
                    fcalcsums = sd.Rows[0]["spsums"],
                    acc_price = sd.Rows[0]["xpsums"],
                    acc_sums = sd.Rows[0]["spsums"],

                };
                r.updatesummany(dbBase, post2, code);
                dbBase.Commit();
            }
        }

        /// <summary>
        /// Updates the prices, discount and comment of one style line, then refreshes the amounts
        /// derived from its size lines, then the header totals, all in one transaction.
        /// </summary>
        [ApiAttr("business.retail.sub.edit", "编辑零售单明细")]
        public void EditSub()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                DbObject dbo = this.self.GetDbObject;
                string id=dbo.GetString("id");
                string code = self.Get("code").Value;
                self.CheckStringParams("单据编号", code);
                BLFormCheckPublic bfc = new BLFormCheckPublic(self.Params);
                bfc.CheckBillStates(dbBase, code);
                var post = new
                {
                    x_price = dbo.GetValue("x_price"),
                    discount = dbo.GetValue("discount"),
                    s_price = dbo.GetValue("s_price"),
                    j_price = dbo.GetValue("j_price"),
                    j_cost = dbo.GetValue("j_cost"),
                    comment = dbo.GetValue("comment"),
                };
                self.CheckStringParams("款式编号", id);
                self.CheckStringParams("单据编号", code);

                DARetail r = new DARetail();
                dbBase.BeginTransaction();
                // The order matters: editsub changes the prices, updateSubFcalcAccSums then
                // recomputes the derived per-line amounts for the whole bill, and only after that
                // does GetSummany read totals. Reading totals earlier would give the header the
                // old amounts.
                r.editsub(dbBase, post, id);
                r.updateSubFcalcAccSums(dbBase, code);
                var sd = r.GetSummany(dbBase, code);
                var post2 = new
                {
                    znums = sd.Rows[0]["znums"],
                    spsums = sd.Rows[0]["spsums"],
                    jcsums = sd.Rows[0]["jcsums"],
                    xpsums = sd.Rows[0]["xpsums"],
                    jpsums = sd.Rows[0]["jpsums"],
                    sp_sums = sd.Rows[0]["spsums"],
                    fcalcsums = sd.Rows[0]["spsums"],
                    acc_price = sd.Rows[0]["xpsums"],
                    acc_sums = sd.Rows[0]["spsums"],

                };
                r.updatesummany(dbBase, post2, code);
                dbBase.Commit();
            }
        }

        /// <summary>
        /// Moves a bill through its audit states: 1 runs ChkSure, 2 runs Sure, 3 runs UnChksure and
        /// 4 runs UnSure. Any other value matches no case, so the transaction is committed with no
        /// change.
        /// </summary>
        [ApiAttr("business.retail.states.edit", "编辑零售单状态")]
        public void EditStates()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                DbObject dbo = this.self.GetDbObject;
                string code = dbo.GetString("id");
                DateTime date = dbo.GetDateTime("date");
                string comment = dbo.GetString("comment");
                int states = dbo.GetInt32("states");
                self.CheckIntParams("状态", states);
                self.CheckStringParams("单据编号", code);
                dbBase.BeginTransaction();
                DSRetail r = new DSRetail(self.Params);
                DARetail dr = new DARetail();
                switch (states)
                {
                    case 1:
                        r.ChkSure(dbBase, code, date, comment); break;
                    // After Sure, and only when P1022011 is on, each line's cost and purchase
                    // price are recomputed. For example, j_cost 50 with a costxs of 1.2 becomes
                    // 60.
                    case 2:
                        r.Sure(dbBase, code, date, comment); 
                        // Any exception inside this block is caught and dropped. Rows updated
                        // before it keep their new values, and the outer transaction still commits
                        // the Sure status.
                        try
                        {
                            if (self.SystemParams.GetBoolean("P1022011"))//零售销售单审核时重置系数
                            {
                                var dts = dr.GetRetailSub(dbBase, code);

                                foreach (var dt in dts)
                                {
                                    var retailrate = dr.QueryXs(dbBase, dt.GetString("style_id"));
                                    // The rate falls back to "0" when the style has no coefficient
                                    // row, and then the computed cost is 0.
                                    string rate = "0";
                                    if (retailrate.Count > 0)
                                    {
                                        rate = retailrate.GetString("costxs");
                                    }
                                    decimal jcost = decimal.Parse(dt.GetString("j_cost")) * decimal.Parse(rate);
                                    var retailPrice = dr.getStylecolorTjPricejg(dbBase, dt.GetString("depot_id"), dt.GetString("style_id"), dt.GetString("color_id"));
                                    // The line is written only when a price row exists for the
                                    // line's depot, style and color. Without one, neither j_cost
                                    // nor j_price is changed, even if a rate was found.
                                    if (retailPrice.Count > 0)
                                    {
                                        decimal jprice = retailPrice.GetDecimal("s_price");
                                        // Rows are matched on both the bill code and the clothing
                                        // id, so every row of this bill with that clothing id gets
                                        // the same values.
                                        dr.EditRetailSub(dbBase, new { j_cost = jcost, j_price = jprice }, new { code = code, clothing_id = dt.GetString("clothing_id") });
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {

                        }
                        break;
                    case 3:
                        r.UnChksure(dbBase, code); break;
                    case 4:
                        r.UnSure(dbBase, code); break;
                }
                dbBase.Commit();
            }
        }

        /// <summary>
        /// Returns the size-level quantity list of one bill from getsubList; the bill code comes in
        /// as "id" and must not be empty.
        /// </summary>
        [ApiAttr("business.retail.list.get", "按零售单获取明细数量")]
        public CloudDataEntity GetSubList()
        {
            CloudDataEntity cde = new CloudDataEntity();
            using (var dbBase = self.GetDbBase())
            {
                string code = self.Get("id").Value;
                self.CheckStringParams("零售单号", code);
                DARetail da = new DARetail();
                cde.Data = JsonHelper.ModelToJson(da.getsubList(dbBase, code));
            }
            return cde;
        }

        /// <summary>
        /// Deletes several bills in one transaction. The posted "id" is a JSON array whose id
        /// fields are joined into one string with the separator "','". The delete is refused if
        /// none of the bills exist, or if any of them has already been checked.
        /// </summary>
        [ApiAttr("business.retail.batch.item.del", "批量删除零售单")]
        public void BatchDel()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                DbArray dbo = JsonHelper.JsonToDbArray(self.Get("id").Value);
                string code = sfStringHelper.GetArrayJoinStr(dbo, "id", "','");
                self.CheckStringParams("单据编号", code);
                DARetail da = new DARetail();
                DbArray dt = da.getBatchItem(dbBase, code);
                // An empty result means no bill in the list still exists, so the request is
                // rejected as already deleted.
                if (dt.IsEmpty())
                {
                    throw new ResultException("单据已删除，不允许此操作！");
                }
                DbArray dt2 = da.getBatchChkItem(dbBase, code);
                // Checked bills are not filtered out: a single checked bill in the list blocks the
                // whole batch.
                if (!dt2.IsEmpty())
                {
                    throw new ResultException("单据已审核，不允许此操作！");
                }

                dbBase.BeginTransaction();
                da.batchdel(dbBase, code);
                dbBase.Commit();
            }
        }

        /// <summary>
        /// Returns the header rows of the bills selected for a batch action, using the same id
        /// joining as BatchDel.
        /// </summary>
        [ApiAttr("business.retail.batch.item.get", "查询批量选择零售单")]
        public CloudDataEntity BatchGetItem()
        {
            CloudDataEntity cde = new CloudDataEntity();
            using (var dbBase = self.GetDbBase())
            {
                DbArray dbo = JsonHelper.JsonToDbArray(self.Get("id").Value);
                string code = sfStringHelper.GetArrayJoinStr(dbo, "id", "','");
                self.CheckStringParams("单据编号", code);
                DARetail da = new DARetail();
                cde.Data = JsonHelper.ModelToJson(da.getBatchItem(dbBase, code));
            }
            return cde;
        }

        /// <summary>
        /// Returns the detail rows used by the one-dimensional entry screen for a bill and a depot.
        /// The "depot_id" parameter is passed through as dpeotid.
        /// </summary>
        [ApiAttr("business.retail.sub.edit.get", "一维单据录入销售明细查询")]
        public CloudDataEntity SubEditGet()
        {
            CloudDataEntity cde = new CloudDataEntity();
            using (var dbBase = self.GetDbBase())
            {
                DARetail da = new DARetail();
                string code = self.Get("code").Value;
                string dpeotid = self.Get("depot_id").Value;
                cde.Data = JsonHelper.ModelToJson(da.getSubEdit(dbBase,code,dpeotid));
            }
            return cde;
        }
        /// <summary>
        /// Adds one line in one-dimensional entry mode. Each call creates a matching style row, so
        /// every line has its own style row. After that, header totals and the cash payment row are
        /// refreshed in the same transaction.
        /// </summary>
        [ApiAttr("business.retail.sub.edit.add", "一维单据录入销售明细添加")]
        public void SubEditSave()
        {
            using (var dbBase = self.GetDbBase())
            {
                DbObject data = self.GetDbObject;
                string code = data.GetString("code");
                DARetail da = new DARetail();
                DbObject dt = da.getItem(dbBase, code);
                // Before any write, the bill must still exist and must have chk_sure 0. These two
                // checks guard every one-dimensional line change against a bill that was deleted
                // or checked meanwhile.
                if (dt.IsEmpty())
                {
                    throw new ResultException("单据已被他人删除，不允许此操作！");
                }
                if (dt.GetInt32("chk_sure") > 0)
                {
                    throw new ResultException("单据已被他人审核，不允许此操作！");
                }
                // This new id becomes the style row's id and the line's style_code, which links
                // the two rows added below.
                string id = CloudHelper.NewId();
                var post = new
                {
                    id = data.GetValue("id"),
                    code = data.GetValue("code"),
                    style_code = id,
                    clothing_id = data.GetValue("clothing_id"),
                    nums = data.GetValue("nums"),
                    j_cost = data.GetValue("j_cost"),
                    j_price = data.GetValue("j_price"),
                    x_price = data.GetValue("x_price"),
                    discount = data.GetValue("discount"),
                    s_price = data.GetValue("s_price"),
                    comment = data.GetValue("comment"),
                    addb = this.self.UserName,
                    addt = this.self.GetDate,
                    emp_id = data.GetValue("emp_id"),
                    t_dis = data.GetValue("t_dis"),
                    t_price = data.GetValue("t_price"),
                    t_sums = data.GetValue("t_sums"),
                    fcalcprice = data.GetValue("fcalcprice"),
                    fcalcsums = data.GetValue("fcalcsums"),
                    acc_price = data.GetValue("acc_price"),
                    acc_sums = data.GetValue("acc_sums"),
                };
                DSRetail r = new DSRetail(this.self.Params);
                dbBase.BeginTransaction();
                r.AddSubObj(dbBase,post);
                r.AddStyleObj(dbBase, new
                {
                    id = id,
                    states = 0,
                    code =  post.code,
                    boxid = CloudHelper.DateTimestamp2(),
                    style_id = data.GetString("style_id"),
                    j_cost=data.GetValue("j_cost"),
                    j_price=data.GetValue("j_price"),
                    x_price=data.GetValue("x_price"),
                    discount=data.GetValue("discount"),
                    s_price=data.GetValue("s_price"),
                    comment=data.GetValue("comment")
                });
                // RefreshSummary has to run before PushSkfs, because PushSkfs reads the header's
                // spsums to work out the cash amount.
                r.RefreshSummary(dbBase,code);
                PushSkfs(dbBase,code);
                dbBase.Commit();
            }
        }

        /// <summary>
        /// Deletes one line by its id after the same existence and chk_sure checks. The header
        /// totals and cash payment row are then rebuilt in the same transaction.
        /// </summary>
        [ApiAttr("business.retail.sub.edit.del", "一维单据录入销售明细删除")]
        public void SubEditDel()
        {
            using (var dbBase = self.GetDbBase())
            {
                string code = self.Get("code").Value;
                string id = self.Get("id").Value;
                DARetail da = new DARetail();
                DbObject dt = da.getItem(dbBase, code);
                if (dt.IsEmpty())
                {
                    throw new ResultException("单据已被他人删除，不允许此操作！");
                }
                if (dt.GetInt32("chk_sure") > 0)
                {
                    throw new ResultException("单据已被他人审核，不允许此操作！");
                }
                DSRetail r = new DSRetail(this.self.Params);
                dbBase.BeginTransaction();
                r.DelSubFromId(dbBase, id);
                r.RefreshSummary(dbBase, code);
                PushSkfs(dbBase, code);
                dbBase.Commit();
            }
        }
        /// <summary>
        /// Updates one line in one-dimensional mode and derives its return and class markers from
        /// the posted values. Header totals and the cash payment row are then refreshed.
        /// </summary>
        [ApiAttr("business.retail.sub.edit.save", "一维单据录入销售明细保存")]
        public void SubEditPost()
        {
            using (var dbBase = self.GetDbBase())
            {
                DbObject data = this.self.GetDbObject;
                string code = data.GetString("code");
                string id = data.GetString("id");
                DARetail da = new DARetail();
                DbObject dt = da.getItem(dbBase, code);
                if (dt.IsEmpty())
                {
                    throw new ResultException("单据已被他人删除，不允许此操作！");
                }
                if (dt.GetInt32("chk_sure") > 0)
                {
                    throw new ResultException("单据已被他人审核，不允许此操作！");
                }
                DSRetail r = new DSRetail(this.self.Params);
                dbBase.BeginTransaction();
                int retailClass = 0;
                int is_back = 0;
                // A negative quantity marks the line as a return: retail_class -2 and is_back 1.
                if (data.GetInt32("nums") < 0)
                {
                    retailClass = -2;
                    is_back = 1;
                }
                // A zero sale price sets retail_class to -1 after the quantity test, so it
                // overrides the -2. For example, nums -1 with s_price 0 gives retail_class -1 and
                // is_back 1.
                if (data.GetDecimal("s_price") == 0)
                {
                    retailClass = -1;
                }
                r.EditSub(dbBase, new
                {
                    retail_class = retailClass,
                    is_back = is_back,
                    nums = data.GetValue("nums"),
                    j_cost = data.GetValue("j_cost"),
                    j_price = data.GetValue("j_price"),
                    x_price = data.GetValue("x_price"),
                    discount = data.GetValue("discount"),
                    s_price = data.GetValue("s_price"),
                    comment = data.GetValue("comment"),
                    mdy = this.self.UserName,
                    mdt = this.self.GetDate,
                    emp_id = data.GetValue("emp_id"),
                    t_dis = data.GetValue("t_dis"),
                    t_price = data.GetValue("t_price"),
                    t_sums = data.GetValue("t_sums"),
                    fcalcprice = data.GetValue("fcalcprice"),
                    fcalcsums = data.GetValue("fcalcsums"),
                    acc_price = data.GetValue("acc_price"),
                    acc_sums = data.GetValue("acc_sums"),
					sc_price = data.GetValue("sc_price"),
                    sc_sums = data.GetValue("sc_sums"),
                    sc_disc = data.GetDecimal("x_price") == 0 ? 0 : data.GetDecimal("sc_price") / data.GetDecimal("x_price"),
                }, new { id = id });
                r.RefreshSummary(dbBase, code);
                PushSkfs(dbBase, code);
                dbBase.Commit();
            }
        }

        /// <summary>
        /// Rebuilds the bill's payment-method rows from scratch. The existing rows are deleted and
        /// InitSkfs creates new ones from the bill's spsums. spsums is read before the transaction
        /// starts, and CheckEditing must pass first.
        /// </summary>
        [ApiAttr("business.retail.subedit.skfs.add", "一维单据录入收款方式添加")]
        public void SubEditSkfsAdd()
        {
            using (var dbBase = self.GetDbBase())
            {
                string code = self.Get("code").Value;
                DSRetail dr = new DSRetail(this.self.Params);
                dr.CheckEditing(dbBase,code);
                DARetail da = new DARetail();
                decimal spsums = da.getRetailSpsums(dbBase, code);
                dbBase.BeginTransaction();
                da.delSkfs(dbBase, code);
                da.InitSkfs(dbBase, code, this.self.UserName, spsums);
                dbBase.Commit();
            }
        }
        /// <summary>
        /// Updates the amount and comment of one payment-method row chosen by its id, once
        /// CheckEditing confirms the bill given in "code" can still be edited.
        /// </summary>
        [ApiAttr("business.retail.subedit.skfs.save", "一维单据录入收款方式编辑")]
        public void SubEditSkfsSave()
        {
            using (var dbBase = self.GetDbBase())
            {
                DbObject dbo = this.self.GetDbObject;
                string code=dbo.GetString("code");
                string id = dbo.GetString("id");
                DSRetail dr = new DSRetail(this.self.Params);
                dr.CheckEditing(dbBase, code);
                DARetail da = new DARetail();
                da.editSkfs(dbBase, new { sums = dbo.GetValue("sums"), comment = dbo.GetValue("comment") }, id);
            }
        }

        /// <summary>
        /// Recomputes the cash payment amount from two values: the total of the non-cash payment
        /// rows and the bill's spsums. Both are read, then handed to refreshXjSums.
        /// </summary>
        [ApiAttr("business.retail.skfs.xjsums.calc", "计算销售单现金收款方式")]
        public void RefreshXjSums()
        {
            string code = self.Get("code").Value;
            // A blank bill code is reported through ShowRaiseMessage before any database work.
            if (string.IsNullOrWhiteSpace(code))
            {
                self.ShowRaiseMessage("单据编号不能为空！");
            }
            using (var dbBase = self.GetDbBase())
            {
                DARetail da = new DARetail();
                DSRetail dr = new DSRetail(this.self.Params);
                dr.CheckEditing(dbBase, code);
                decimal sums = da.getNotXjSums(dbBase, code);
                decimal spsums = da.getRetailSpsums(dbBase, code);
                da.refreshXjSums(dbBase, new { code = code, sums = sums, spsums=spsums });
            }
        }

        /// <summary>
        /// Replaces the bill's salesperson rows with the posted list and splits the bill amount
        /// evenly among them. Each share is cut to two decimals, and the last person also gets the
        /// remainder. An empty list returns early and leaves the existing rows untouched.
        /// </summary>
        [ApiAttr("business.retail.subedit.emp.add", "一维单据录入-营业员-添加")]
        public void SubEditEmpAdd()
        {
            using (var dbBase = self.GetDbBase())
            {
                DbArray dbas = this.self.GetDbArray;
                string code = self.Get("code").Value;
                DARetail da = new DARetail();
                DSRetail r = new DSRetail(this.self.Params);
                r.CheckEditing(dbBase, code);
                int ecount = dbas.Count;
                if (ecount == 0)
                {
                    return;
                }
                DbObject to=da.getSpSumsAndCalcSums(dbBase, code);
                double esums = 0;
                double sysums = 0;
                // P1009005 picks the base of the split: fcalcsums when it is on, spsums when it is
                // off. SubEditChksure uses the same parameter to choose which total the
                // salesperson amounts must match.
                if (self.SystemParams.GetBoolean("P1009005"))
                {
                    // The share is truncated toward zero, not rounded. For example, 100.00 over 3
                    // people gives 3333.33 as cents, which truncates to 3333, so each share is
                    // 33.33. The remainder is 100 - 99.99 = 0.01. A negative total truncates the
                    // same way toward zero. The cast to int throws OverflowException if the share
                    // in cents goes beyond the int range.
                    esums = (int)((to.GetDecimal("fcalcsums") / ecount) * 100) / 100.0;
                    sysums = Convert.ToDouble(to.GetDecimal("fcalcsums")) - esums * ecount;
                }
                else
                {
                    esums = (int)((to.GetDecimal("spsums") / ecount) * 100) / 100.0;
                    sysums = Convert.ToDouble(to.GetDecimal("spsums")) - esums * ecount;
                }
                int idx = 1;
                // The old salesperson rows are deleted before the new ones are added, so calling
                // this again does not add to the earlier rows.
                da.delEmp(dbBase, code);
                foreach (var i in dbas)
                {
                    r.AddEmpObj(dbBase,new { 
                        id = self.NewId,
                        code=code,
                        emp_id=i.GetValue("id"),
                        sums=idx==ecount?(esums+sysums):esums,
                        addb=self.UserName,
                        addt=self.GetDate
                    });
                    idx++;
                }
            }
        }

        /// <summary>
        /// Updates the amount and comment of one salesperson row chosen by its id. The state check
        /// is made against the bill given in "code".
        /// </summary>
        [ApiAttr("business.retail.subedit.empitem.save", "一维单据录入-营业员-编辑")]
        public void SubEditEmpItemSave()
        {
            using (var dbBase = self.GetDbBase())
            {
                string code = self.Get("code").Value;
                DSRetail r = new DSRetail(this.self.Params);
                r.CheckEditing(dbBase,code);
                DbObject dbo = this.self.GetDbObject;
                DARetail da = new DARetail();
                da.editEmp(dbBase, new { sums = dbo.GetValue("sums"), comment = dbo.GetValue("comment") }, dbo.GetString("id"));
            }
        }

        /// <summary>
        /// Removes one salesperson row by its id once the bill passes CheckEditing. The other rows
        /// are not rebalanced.
        /// </summary>
        [ApiAttr("business.retail.subedit.empitem.del", "一维单据录入-营业员-删除")]
        public void SubEditEmpItemDel()
        {
            using (var dbBase = self.GetDbBase())
            {
                string code = self.Get("code").Value;
                DSRetail r = new DSRetail(this.self.Params);
                r.CheckEditing(dbBase, code);
                DbObject dbo = this.self.GetDbObject;
                DARetail da = new DARetail();
                da.delEmpItem(dbBase, dbo.GetString("id"));
            }
        }       

        /// <summary>
        /// Runs the audit actions of the one-dimensional entry screen. Status 1 (check and post)
        /// runs the consistency checks below before calling ChkSure. Status 2 runs Sure with the
        /// same optional cost reset as EditStates, and statuses 3 and 4 undo the two steps. Every
        /// path runs inside one transaction that is committed at the end.
        /// </summary>
        [ApiAttr("business.retail.subedit.chksure.set", "一维单据录入-审核登帐")]
        public void SubEditChksure()
        {
            using (var dbBase = self.GetDbBase())
            {
                DbObject dbo = this.self.GetDbObject;             
                string code = dbo.GetString("id");
                int states = dbo.GetInt32("states");
                DSRetail r = new DSRetail(this.self.Params);
                DARetail da = new DARetail();
                // P1009038 is copied onto the DSRetail instance before any of its methods run, so
                // its logic can use the parameter.
                r.P1009038 = self.SystemParams.GetBoolean("P1009038");
                dbBase.BeginTransaction();
                if (states == 1)
                {
                    // The payment rows must add up to the settled amount before anything else is
                    // checked. PushSkfs and RefreshXjSums are what keep the cash row balanced for
                    // this check.
                    if (!da.CheckSumsDiff(dbBase,code))
                    {
                        throw new Exception("收款方式和结算金额不相同,不允许审核！");
                    }
                    // CalcSums runs before the stock and salesperson checks, so those checks see
                    // its amounts.
                    r.CalcSums(dbBase, code);
                    //参数开启后，如果可分库存不足不允许审核
                    if (Cloud.Public.Entity.SystemParamsHelper.GetParams().GetBoolean("P1005012"))
                    {
                        // When P1005012 is on, CheckFirstKFStock returns the rows that lack enough
                        // allocatable stock. Only the first one is named in the error message.
                        DbArray da1 = da.CheckFirstKFStock(dbBase, code);
                        if (da1.Count > 0)
                        {
                            throw new ResultException(string.Format("仓店{0} {1} 的可分库存不足,商品条码为：{2}",
                                da1[0].GetString("depotid"), da1[0].GetString("depotname"), da1[0].GetString("clothingid")
                                ));
                            
                        }
                    }                   
                    // For the two menu ids tested here, P1009041 turns off the salesperson amount
                    // check. From any other menu the check always runs.
                    bool flag = this.self.MenuId == 3001021 || this.self.MenuId == 1021008;
                    if (flag)
                    {
                        if (!this.self.SystemParams.GetBoolean("P1009041"))
                        {
                            if (SystemParamsHelper.GetParams().GetBoolean("P1009005"))
                            {
                                if (!da.CheckEmpFcalcSumsDiff(dbBase, code))
                                {
                                    throw new System.Exception("营业员业绩和实销金额不相同,不允许审核！");
                                }
                            }
                            else
                            {
                                if (!da.CheckEmpSumsDiff(dbBase, code))
                                {
                                    throw new System.Exception("营业员业绩和结算金额不相同,不允许审核！");
                                }
                            }
                        }
                    }
                    else
                    {
                        if (SystemParamsHelper.GetParams().GetBoolean("P1009005"))
                        {
                            if (!da.CheckEmpFcalcSumsDiff(dbBase, code))
                            {
                                throw new System.Exception("营业员业绩和实销金额不相同,不允许审核！");
                            }
                        }
                        else
                        {
                            if (!da.CheckEmpSumsDiff(dbBase, code))
                            {
                                throw new System.Exception("营业员业绩和结算金额不相同,不允许审核！");
                            }
                        }

                    }
                    // With P1009038 on, two conditions are refused: exchange goods added to a
                    // return, and a payment total above zero on a return bill.
                    if (this.self.SystemParams.GetBoolean("P1009038"))
                    {
                        if (da.existsP1009038(dbBase, code))
                        {
                            self.ShowRaiseMessage("【P1009038】系统参数控制退货时不允许添加换货商品！");
                        }
                        if (da.CheckSkfsSumsZero(dbBase, code))
                        {
                            self.ShowRaiseMessage("销售单退货时，收款方式金额不允许大于零！");
                        }
                    }

                    r.ChkSure(dbBase, code, dbo.GetDateTime("date"), dbo.GetString("comment"));
                }
                // Each status is tested with its own if rather than else-if. Only one can match
                // because states is a single value.
                if (states == 2)
                {
                    r.Sure(dbBase, code, dbo.GetDateTime("date"), dbo.GetString("comment"));
                    // This is the same recalculation as in EditStates: the cost is multiplied by
                    // the style's costxs and the purchase price comes from the depot/style/color
                    // price row. Any exception inside it is caught, and the Sure status is still
                    // committed.
                    try
                    {

                        if (self.SystemParams.GetBoolean("P1022011"))//零售销售单审核时重置系数
                        {
                            var dts = da.GetRetailSub(dbBase, code);

                            foreach (var dt in dts)
                            {
                                var retailrate = da.QueryXs(dbBase, dt.GetString("style_id"));
                                string rate="0";   
                                if (retailrate.Count > 0)
                                {
                                    rate = retailrate.GetString("costxs");                               
                                }
                                decimal jcost = decimal.Parse(dt.GetString("j_cost")) * decimal.Parse(rate);
                                var retailPrice = da.getStylecolorTjPricejg(dbBase, dt.GetString("depot_id"), dt.GetString("style_id"),dt.GetString("color_id"));
                                if (retailPrice.Count > 0)
                                {
                                    decimal jprice = retailPrice.GetDecimal("s_price");
                                    da.EditRetailSub(dbBase, new { j_cost = jcost, j_price = jprice }, new { code = code, clothing_id = dt.GetString("clothing_id") });
                                }                                
                            }
                        }
                    }
                    catch (Exception e)
                    {

                    }
                }
                if (states == 3)
                {
                    r.UnChksure(dbBase, code);
                }
                if (states == 4)
                {
                    r.UnSure(dbBase, code);
                }
                dbBase.Commit();
            }
        }
        /// <summary>
        /// Sets the cash payment row so that all payment rows add up to the bill's spsums: cash
        /// equals spsums minus the total of the other methods. For example, spsums 300 with 200
        /// paid by card leaves 100 in cash; if the other methods add up to more than spsums, the
        /// cash amount goes negative. It must run on the caller's DbBase, after the header totals
        /// have been refreshed.
        /// </summary>
        private void PushSkfs(DbBase db,string code)
        {
            DARetail da=new DARetail();
            DbObject summ = da.GetRetailSummany(db, code);
            DbObject xj=da.GetXjSkfs(db);
            // The cash method's own id is passed so its current amount is left out of the "other"
            // total; without that, each call would subtract the previous cash amount again.
            DbObject sfso=da.GetSkfsOtherSums(db,code,xj.GetString("id"));
            da.UpdateSkfs(db, new
            {
                id = this.self.NewId,
                code = code,
                skfs_id = xj.GetString("id"),
                sums = summ.GetDecimal("spsums") - sfso.GetDecimal("sums"),
                byfcalc = xj.GetValue("byfcalc"),
                cr_name = this.self.UserName,
                cr_date = this.self.GetDate,
                comment = ""
            });
        }
    }
}
