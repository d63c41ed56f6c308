/*
 * Serves the shipping-bill endpoints: paged lists, review of posted bills, header
 * create/edit/delete, line saving, state transitions, pick notification and batch delete. Each
 * endpoint reads its input through self, opens a DbBase in a using block and passes SQL work to
 * DASell and heavier rules to DSSell, BLFormCheckPublic, BLFormCheckDomain and BLRefreshSummary.
 * Multi-statement writes are wrapped in explicit BeginTransaction/Commit pairs, and the order of
 * checks before the transaction matters. Several branches depend on system parameter flags. Work
 * that follows a state change, such as quota updates and pushes to another system, runs after the
 * main commit; the pushes run on background tasks that are not awaited.
 */
using Cloud.Public;
using Cloud.Public.BusinessLogic.domain;
using Cloud.Public.BusinessLogic.form;
using Cloud.Public.BusinessLogic.tools;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using Cloud.Domain.BusinessLogic;
using BRARINO.Quota.DataAccess;
using System;
using System.Linq;
using System.Text;
using Cloud.DataService.BusinessLogic;

namespace BRARINO.Quota.BusinessLogic
{
    ///<summary>
    ///配发业务-发货管理-业务
    ///</summary>
    [ApiAttr("配发业务-发货管理-业务")]
    public class BLSell : BaseBusiness
    {
        #region 查询
        /// <summary>
        /// Builds the paged result for Query. Only PageIndex is set here from the "pageindex"
        /// parameter. DASell.query receives that table plus every request parameter and returns the
        /// table that is used, so the local instance matters only as the argument.
        /// </summary>
        private DbPageTable QueryData()
        {
            DbPageTable result = new DbPageTable();
            using (DbBase db = self.GetDbBase())
            {
                DASell sellDA = new DASell();
                result.PageIndex = self.Get("pageindex").ToInt32();
                // The returned table replaces the local one, so RecordCount and rows come from
                // DASell.query, not from anything set above.
                result = sellDA.query(db, result, self.Params);
            }
            return result;
        }
        #endregion

        #region 获取分页数据
        /// <summary>
        /// Same shape as QueryData but calls DASell.query2. FhDataQuery uses it for the review
        /// list, so the two lists can filter differently while sharing one paging contract.
        /// </summary>
        private DbPageTable QueryData2()
        {
            DbPageTable result = new DbPageTable();
            using (DbBase db = self.GetDbBase())
            {
                DASell sellDA = new DASell();
                result.PageIndex = self.Get("pageindex").ToInt32();
                result = sellDA.query2(db, result, self.Params);
            }
            return result;
        }
        #endregion

        /// <summary>
        /// 复核-分页查询发货单
        /// </summary>
        [ApiAttr("business.sell.fhdata.page.get", "复核-分页查询发货单")]
        public CloudDataEntity FhDataQuery()
        {
            CloudDataEntity result = new CloudDataEntity();
            DbPageTable pageTable = QueryData2();
            // Rows are serialised to JSON, and the total count travels separately so the client
            // can page without counting rows itself.
            result.Data = pageTable.ToJson();
            result.RecordCount = pageTable.RecordCount;
            return result;
        }

        /// <summary>
        /// 获取复核发货单明细
        /// </summary>
        [ApiAttr("business.sell.fhdata.sub.get", "获取复核发货单明细")]
        public CloudDataEntity GetfhDataSub()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DASell withReceivingDA = new DASell();
                string id = self.Get("id").Value;
                // The header must exist before any detail is returned; a missing bill raises
                // ResultException instead of yielding an empty list.
                DbObject withReceivingItem = withReceivingDA.getItem(db, id);
                if (withReceivingItem.IsEmpty())
                {
                    throw new ResultException("单据不存在，不允许此操作！");
                }
                result.Data = JsonHelper.ModelToJson(withReceivingDA.getSellSub(db, id));
            }
            return result;
        }


        /// <summary>
        /// Changes the review state of a posted bill. Input is id plus the new states value. It
        /// refuses missing bills, bills whose sure flag is 0 and bills whose depot is locked for
        /// the bill's sure_date, then overwrites states and restamps sure_date and sure_man.
        /// </summary>
        [ApiAttr("business.sell.fhdata.states.edit", "待复核的单据状态修改")]
        public void FhDataStatesEdit()
        {
            string id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id, true, EnumCheckError.NullOrEmpty);
            using (DbBase db = self.GetDbBase())
            {
                DASell sellDA = new DASell();
                DbObject item = sellDA.getItem(db, id);
                if (item.IsEmpty())
                {
                    throw new ResultException("单据不存在，不允许此操作！");
                }
                // A bill with sure equal to 0 counts as not posted and cannot be reviewed.
                if (item.GetInt32("sure") == 0)
                {
                    throw new ResultException("单据没有登帐，不允许此操作！");
                }

                BLFormCheckDomain dlCheckDepotLock = new BLFormCheckDomain();
                // The lock check uses the stored sure_date, so the check is tied to the posting
                // period. A true result means the depot's books are locked.
                if (dlCheckDepotLock.CheckDepotLock(db, item.GetString("depot_id"), item.GetDateTime("sure_date")))
                {
                    throw new ResultException("收货地已锁帐，不允许此操作！");
                }

                // This is a single update with no explicit transaction. It also moves sure_date to
                // the current time, which is the date later lock checks on this bill will read.
                sellDA.updateItem(db, new
                {
                    states = self.Get("states").AsInt32,
                    sure_date = self.GetDate,
                    sure_man = self.UserName
                }, new
                {
                    id
                });
            }
        }


        /// <summary>
        /// Records a repricing of a posted bill's lines. The sequence is: validate the bill and
        /// depot lock, check the customer's available balance, then insert one u_finan_price row
        /// per line under a shared pid and link the batch with update_u_finan_price in one
        /// transaction. After commit it refreshes totals, recalculates the merchant account and
        /// sets selltype.
        /// </summary>
        [ApiAttr("business.sell.fhdata.price.edit", "复核单据修改价格")]
        public CloudDataEntity FhSellPriceEdit()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DASell sellDA = new DASell();
                string id = self.Get("id").Value;
                var item = sellDA.getItem(db, id);
                if (item.IsEmpty())
                {
                    throw new ResultException("单据不存在，不允许此操作！");
                }
                BLFormCheckDomain dlCheckDepotLock = new BLFormCheckDomain();
                if (dlCheckDepotLock.CheckDepotLock(db, item.GetString("depot_id"), item.GetDateTime("sure_date")))
                {
                    throw new ResultException("收货地已锁帐，不允许此操作！");
                }

                // The request body array holds one object per line, with current prices (x_price,
                // discount, s_price) and the previous values in the log_ fields.
                DbArray sellsub = self.GetDbArray;
                var MerchantAccount = sellDA.getMerchantAccount(db, item.GetString("parentid"));
                // The balance check applies only to merchants whose m_type is the Customer enum
                // value; any other type skips it.
                if (MerchantAccount.GetInt32("m_type") == (int)EnumCAccount.Customer)
                {
                    decimal c_sums = MerchantAccount.GetDecimal("ky_sums");
                    // Example: ky_sums 1000 with lines whose cysums are 300 and 800 gives 1000 -
                    // 1100 = -100, which is rejected. A total of exactly 1000 passes because only
                    // a negative remainder fails.
                    decimal ysprice = sellsub.Sum(j => j.GetDecimal("cysums"));
                    if (c_sums - ysprice < 0)
                    {
                        throw new ResultException("客户可用余额不足，不允许此操作！");
                    }
                }

                // One new id groups every price row written by this call. update_u_finan_price
                // uses it to find the batch.
                string Price_code = self.NewId;

                // The transaction opens only after all validations, so a rejected request never
                // leaves one open.
                db.BeginTransaction();

                foreach (var record in sellsub)
                {
                    self.TableInsert(db, "u_finan_price", new
                    {
                        id = self.NewId,
                        pid = Price_code,
                        code = record.GetString("code"),
                        sub_id = record.GetString("id"),

                        x_price = record.GetValue("x_price"),
                        discount = record.GetValue("discount"),
                        s_price = record.GetValue("s_price"),
                        nums = record.GetValue("nums"),

                        log_x_price = record.GetValue("log_x_price"),
                        log_discount = record.GetValue("log_discount"),
                        log_s_price = record.GetValue("log_s_price"),

                        check_date = self.GetDate,
                        check_man = self.UserName
                    });
                }
                // Runs inside the same transaction as the inserts, so the price rows and their
                // link to bill id commit together.
                sellDA.update_u_finan_price(db, Price_code, id);

                db.Commit();
                // The summary refresh and the account recalculation run after Commit, so a failure
                // here does not roll back the committed price rows.
                BLRefreshSummary blRefresh = new BLRefreshSummary();
                blRefresh.RefreshSell(db, id);
                BLMerchantAccount dlMerchantAccount = new BLMerchantAccount();
                dlMerchantAccount.CalcMerchantAccount(db, item.GetString("parentid"));

                // main_data is a separate object parameter; only its selltype is applied to the
                // header.
                DbObject main_data = self.Get("main_data").AsDbObject;
                self.TableUpdate(db, "u_sell", new { selltype = main_data.GetString("selltype") }, new { id });
                // The bill is read again so the response reflects the refresh and the selltype
                // update.
                result.Data = JsonHelper.ModelToJson(sellDA.getItem(db, id));
            }

            return result;
        }

        /// <summary>
        /// 分页查询发货单
        /// </summary>
        [ApiAttr("business.sell.page.get", "分页查询发货单")]
        public CloudDataEntity Query()
        {
            CloudDataEntity result = new CloudDataEntity();
            // Uses QueryData (DASell.query), the general list, not the review list behind
            // FhDataQuery.
            DbPageTable pageTable = QueryData();
            result.Data = pageTable.ToJson();
            result.RecordCount = pageTable.RecordCount;
            return result;
        }

        /// <summary>
        /// 查询发货单款式明细
        /// </summary>
        [ApiAttr("business.sell.style.get", "查询发货单款式明细")]
        public CloudDataEntity QueryStyle()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                string id = self.Get("id").Value;
                // The id is required, and the style rows come back as a raw DataTable serialised
                // to JSON.
                self.CheckStringParams("id", id, true, EnumCheckError.NullOrEmpty);
                DASell sellDA = new DASell();
                System.Data.DataTable dt = sellDA.querystyle(db, id);
                result.Data = JsonHelper.ModelToJson(dt);
            }
            return result;
        }

        /// <summary>
        /// 查询发货单明细数量
        /// </summary>
        [ApiAttr("business.sell.sub.get", "查询发货单明细数量")]
        public CloudDataEntity QuerySub()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DASell sellDA = new DASell();
                // The style id arrives in the "id" parameter and is required before querysub runs.
                string s_id = self.Get("id").Value;
                self.CheckStringParams("款式id", s_id, true, EnumCheckError.NullOrEmpty);
                result.Data = JsonHelper.ModelToJson(sellDA.querysub(db, s_id));
            }
            return result;
        }

        #region 新增修改删除
        /// <summary>
        /// 新增发货单
        /// </summary>
        [ApiAttr("business.sell.item.add", "新增发货单")]
        public CloudDataEntity Add()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                // When flag P1002010 is on, free-standing creation is refused outright, so every
                // header must come from another route.
                if (SystemParamsHelper.GetParams().GetBoolean("P1002010"))
                {
                    throw new ResultException("商品发货单必须参照配货单");
                }
                DASell sellDA = new DASell();
                DbObject tmpItem = self.GetDbObject;
                DASystemFormBill sysFormBillDA = new DASystemFormBill();
                int d_type = tmpItem.GetInt32("d_type");
                // The bill code is generated from the Sell form type, the user id and the
                // client-supplied id. This happens before any validation below, so a code is
                // requested even for input that is later rejected.
                string code = sysFormBillDA.GetID(db, EnumFormType.Sell, self.UserId, tmpItem.GetString("id"));
                // Header fields come straight from the request, but every quantity and amount
                // total starts at zero. Lines added later through SaveSub trigger RefreshSell,
                // which fills these totals.
                var item = new
                {
                    id = tmpItem.GetString("id"),
                    states = tmpItem.GetValue("states"),
                    code = code,
                    bill = tmpItem.GetValue("bill"),
                    cz_id = tmpItem.GetValue("cz_id"),
                    cz_code = tmpItem.GetValue("cz_code"),
                    selltype = tmpItem.GetValue("selltype"),
                    salestype = tmpItem.GetValue("salestype"),
                    d_type = d_type,
                    setmerchant_id = tmpItem.GetString("setmerchant_id"),
                    setdepot_id = tmpItem.GetString("setdepot_id"),
                    depot_id = tmpItem.GetString("depot_id"),
                    merchant_id = tmpItem.GetString("merchant_id"),
                    set_date = tmpItem.GetValue("set_date"),
                    get_date = tmpItem.GetValue("get_date"),
                    creat_date = self.GetDate,
                    comment = tmpItem.GetValue("comment"),
                    backrate = tmpItem.GetValue("backrate"),
                    backdate = tmpItem.GetValue("backdate"),
                    data_states = 0,
                    boxs = 0,
                    nums = 0,
                    x_sums = 0,
                    s_sums = 0,
                    d_sums = 0,
                    c_sums = 0,
                    x_price = 0,
                    j_price = 0,
                    date = self.GetDate,
                    man = self.UserId,
                    d_man = self.UserName
                };
                // When flag P1005004 is on, the shipping depot must pass CheckDepotForStore; a
                // false result goes to ShowRaiseMessage.
                if (self.SystemParams.GetBoolean("P1005004"))
                {
                    DSFormPublic dsCheckDepot = new DSFormPublic();
                    if (!dsCheckDepot.CheckDepotForStore(db, item.setdepot_id))
                    {
                        self.ShowRaiseMessage("发货地不能为店铺！");
                    }
                }

                // id, generated code, depot and shipping depot must all be non-empty before the
                // insert.
                self.CheckStringParams("id", item.id, true, EnumCheckError.NullOrEmpty);
                self.CheckStringParams("单据编号", code, true, EnumCheckError.NullOrEmpty);
                self.CheckStringParams("店铺", item.depot_id, true, EnumCheckError.NullOrEmpty);
                self.CheckStringParams("发货仓库", item.setdepot_id, true, EnumCheckError.NullOrEmpty);
                sellDA.add(db, item);
                // The response returns the generated code, not the id, so the client learns the
                // number it was given.
                result.Data = item.code;
            }
            return result;
        }

        /// <summary>
        /// 编辑发货单
        /// </summary>
        [ApiAttr("business.sell.item.edit", "编辑发货单")]
        public void Edit()
        {
            using (DbBase db = self.GetDbBase())
            {
                DASell sellDA = new DASell();
                DbObject tmp_item = self.GetDbObject;
                string id = tmp_item.GetString("id");

                self.CheckStringParams("单据编号", id, true, EnumCheckError.NullOrEmpty);
                BLFormCheckPublic check = new BLFormCheckPublic(self.Params);
                // The shared bill-state check runs against id before anything is built or written,
                // so status-based blocks apply to edits.
                check.CheckBillStates(db, id);
                // Only descriptive and party fields are updatable. code, states, d_type and all
                // totals are left out, and last_date/last_man record the editor.
                var item = new
                {
                    bill = tmp_item.GetValue("bill"),
                    selltype = tmp_item.GetValue("selltype"),
                    salestype = tmp_item.GetValue("salestype"),
                    setmerchant_id = tmp_item.GetString("setmerchant_id"),
                    setdepot_id = tmp_item.GetString("setdepot_id"),
                    depot_id = tmp_item.GetString("depot_id"),
                    merchant_id = tmp_item.GetString("merchant_id"),
                    set_date = tmp_item.GetValue("set_date"),
                    get_date = tmp_item.GetValue("get_date"),
                    comment = tmp_item.GetValue("comment"),
                    backrate = tmp_item.GetValue("backrate"),
                    backdate = tmp_item.GetValue("backdate"),
                    last_date = self.GetDate,
                    last_man = self.UserName
                };
                if (self.SystemParams.GetBoolean("P1005004"))
                {
                    DSFormPublic dsCheckDepot = new DSFormPublic();
                    if (!dsCheckDepot.CheckDepotForStore(db, item.setdepot_id))
                    {
                        self.ShowRaiseMessage("发货地不能为店铺！");
                    }
                }
                self.CheckStringParams("店铺编号", item.depot_id, true, EnumCheckError.NullOrEmpty);
                self.CheckStringParams("发货仓库", item.setdepot_id, true, EnumCheckError.NullOrEmpty);
                sellDA.edit(db, item, id);
            }
        }

        /// <summary>
        /// 删除发货单
        /// </summary>
        [ApiAttr("business.sell.item.del", "删除发货单")]
        public void Del()
        {
            using (DbBase db = self.GetDbBase())
            {
                //效验单据编号
                string id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, EnumCheckError.NullOrEmpty);

                BLFormCheckPublic check = new BLFormCheckPublic(self.Params);
                // The same bill-state check as Edit gates deletion before any push or delete.
                check.CheckBillStates(db, id);

                DSSell blsell = new DSSell(self.Params);

                #region 抽单合款-发货单删除状态推送
                // With flag P1001015 on, a bill whose d_type reads "7" (compared as a string)
                // triggers a cancellation push to another endpoint.
                if (self.SystemParams.GetBoolean("P1001015"))
                {
                    DASell dasell = new DASell();
                    var sell = dasell.GetVsetSell(db, id);
                    // When GetVsetSell returns null, no push is attempted and the delete
                    // continues.
                    if (sell != null)
                    {
                        if (sell.GetString("d_type") == "7")
                        {
                            // The push starts on a background task before the local transaction
                            // and is not awaited, so it runs independently of whether blsell.Del
                            // commits.
                            System.Threading.Tasks.Task.Factory.StartNew(() =>
                            {
                                VSet_datasyncCancelSell(id, sell.GetString("code"), sell.GetString("bill"), "business.system.datasync.sellcancelstate.back");
                            });
                        }
                    }
                }
                #endregion

                // DSSell.Del performs the deletion inside this transaction; the cleanup it covers
                // lives in DSSell.
                db.BeginTransaction();
                blsell.Del(db, id);
                db.Commit();
            }
        }
        #region 抽单合款-发货单删除状态推送
        /// <summary>
        /// Packs id, code and bill as string parameters into a DbArray, wraps them with apicode and
        /// an empty DbObject through GetJsonParamStr, and posts through PostHelper. The reply is
        /// stored but never read, and because callers run this on a background task, its exceptions
        /// do not reach the request.
        /// </summary>
        private void VSet_datasyncCancelSell(string id, string code, string bill, string apicode)
        {
            var postData = new DbArray();
            PostHelper.AddItemsParamStr(postData, "id", id);
            PostHelper.AddItemsParamStr(postData, "code", code);
            PostHelper.AddItemsParamStr(postData, "bill", bill);
            //推送合款店铺
            var returnEntity = PostHelper.post(self, PostHelper.GetJsonParamStr(self, apicode, new DbObject(), postData));
        }
        #endregion

        #endregion



        #region 发货单明细表
        /// <summary>
        ///  保存发货单明细表
        /// </summary>
        [ApiAttr("business.sell.sub.save", "保存发货单明细表")]
        public void SaveSub()
        {
            // Replaces one style row and all of its size rows on bill code. Inside one transaction
            // it deletes the style row by id and its sub rows by code and style_code, reinserts
            // the style, inserts each sub row with a fresh id, then refreshes the bill totals.
            using (DbBase db = self.GetDbBase())
            {
                // data_style and data_sub arrive as JSON strings and are parsed here, not taken
                // from the request body.
                DbObject sell_style = JsonHelper.JsonToDbObject(self.Get("data_style").Value);
                DbArray sell_sub = JsonHelper.JsonToDbArray(self.Get("data_sub").Value);
                string id = sell_style.GetString("id");
                string code = self.Get("code").Value;
                self.CheckStringParams("单据编号", code, true, EnumCheckError.NullOrEmpty);
                self.CheckStringParams("款式明细", id, true, EnumCheckError.NullOrEmpty);
                BLFormCheckPublic check = new BLFormCheckPublic(self.Params);
                // The bill-state check uses code (the bill), not the style id.
                check.CheckBillStates(db, code);
                DASell sellDA = new DASell();
                db.BeginTransaction();
                StringBuilder sql = new StringBuilder();
                // Delete then insert makes repeated saves of the same style id overwrite, not
                // duplicate. A sub row dropped from data_sub disappears because every old sub row
                // for this style is deleted first.
                sql.AppendLine(@"delete from u_sellstyle where id=@id;
delete from u_sellsub where code = @code and style_code=@id;");
                sql.AppendLine(@"insert into u_sellstyle(id,code,boxid,style_id,x_price,discount,s_price,nums,j_price,j_cost,comment)
values(@id,@code,@boxid,@style_id,@x_price,@discount,@s_price,@nums,@j_price,@j_cost,@comment);");

                // Every line is checked for a clothing_id of "0" or empty before any SQL runs,
                // though the transaction is already open at this point.
                foreach (var sellsub in sell_sub)
                {
                    if (sellsub.GetString("clothing_id").Equals("0") || sellsub.GetString("clothing_id").Equals(""))
                    {
                        self.ShowRaiseMessage("未找到此货号，请重新输入！");
                    }
                }
                db.Execute(sql.ToString(), new
                {
                    id = id,
                    code = code,
                    style_code = id,
                    boxid = sell_style.GetString("boxid"),
                    style_id = sell_style.GetString("style_id"),
                    x_price = sell_style.GetValue("x_price"),
                    discount = sell_style.GetValue("discount"),
                    s_price = sell_style.GetValue("s_price"),
                    nums = sell_style.GetValue("nums"),
                    j_price = sell_style.GetValue("j_price"),
                    j_cost = sell_style.GetValue("j_cost"),
                    comment = sell_style.GetString("comment")
                });

                // Each sub row takes clothing_id and nums from its own entry, but prices, cost and
                // comment from the style, so all sub rows under one style share the style's
                // pricing.
                const string subSql = @"insert into u_sellsub(id,code,style_code,clothing_id,
nums,j_cost,j_price,x_price,discount,s_price,comment)values(
@id,@code,@style_code,@clothing_id,@nums,@j_cost,@j_price,@x_price,@discount,@s_price,@comment);";
                foreach (var sellsub in sell_sub)
                {
                    db.Execute(subSql, new
                    {
                        id = self.NewId,
                        code = code,
                        style_code = id,
                        clothing_id = sellsub.GetString("clothing_id") ?? "",
                        nums = sellsub.GetInt32("nums"),
                        j_cost = sell_style.GetValue("j_cost"),
                        j_price = sell_style.GetValue("j_price"),
                        x_price = sell_style.GetValue("x_price"),
                        discount = sell_style.GetValue("discount"),
                        s_price = sell_style.GetValue("s_price"),
                        comment = sell_style.GetString("comment")
                    });
                }

                // The refresh runs before Commit, so the header totals change atomically with the
                // lines. FhSellPriceEdit refreshes after its commit instead.
                BLRefreshSummary blRefresh = new BLRefreshSummary();
                blRefresh.RefreshSell(db, code);
                db.Commit();
            }
        }

        /// <summary>
        /// 删除发货单明细表
        /// </summary>
        [ApiAttr("business.sell.sub.del", "删除发货单明细表")]
        public void DelSub()
        {
            using (DbBase db = self.GetDbBase())
            {
                DASell sellDA = new DASell();
                string id = self.Get("id").Value;
                string code = self.Get("code").Value;
                BLFormCheckPublic check = new BLFormCheckPublic(self.Params);
                // The bill-state check runs on code before id is validated.
                check.CheckBillStates(db, code);
                self.CheckStringParams("id", id, true, EnumCheckError.NullOrEmpty);
                // The order is delformlist, then delsub, then updatesummany, all in one
                // transaction. The totals are recomputed only after both deletions.
                db.BeginTransaction();
                sellDA.delformlist(db, id, code);
                sellDA.delsub(db, id);
                sellDA.updatesummany(db, code);
                db.Commit();
            }
        }

        /// <summary>
        ///  编辑发货单明细
        /// </summary>
        [ApiAttr("business.sell.sub.edit", "编辑发货单明细")]
        public void EditSub()
        {
            using (DbBase db = self.GetDbBase())
            {
                DASell sellDA = new DASell();
                DbObject tmp_item = self.GetDbObject;
                string id = tmp_item.GetString("id");
                string code = self.Get("code").Value;
                BLFormCheckPublic check = new BLFormCheckPublic(self.Params);
                check.CheckBillStates(db, code);
                // Only pricing, cost and comment can change here; quantities are not part of the
                // update.
                var item = new
                {
                    x_price = tmp_item.GetValue("x_price"),
                    discount = tmp_item.GetValue("discount"),
                    s_price = tmp_item.GetValue("s_price"),
                    j_price = tmp_item.GetValue("j_price"),
                    j_cost = tmp_item.GetValue("j_cost"),
                    comment = tmp_item.GetValue("comment")
                };
                self.CheckStringParams("单据编号", id, true, EnumCheckError.NullOrEmpty);
                self.CheckStringParams("明细编号", code, true, EnumCheckError.NullOrEmpty);
                db.BeginTransaction();
                // updatesummany follows in the same transaction so the header totals match the
                // edited line.
                sellDA.editsub(db, item, id);
                sellDA.updatesummany(db, code);
                db.Commit();
            }
        }




        #endregion

        #region 修改发货单状态
        /// <summary>
        /// 编辑发货单状态
        /// </summary>
        [ApiAttr("business.sell.states.edit", "编辑发货单状态")]
        public void EditStates()
        {
            // Moves a bill between states by code: 1 calls ChkSure, 2 Sure, 3 UnChksure, 4 Unsure.
            // 0 and any other value change nothing, but a transaction is still opened and
            // committed. Follow-up work runs only after that commit.
            using (DbBase db = self.GetDbBase())
            {
                DbObject obj = self.GetDbObject;
                string id = obj.GetString("id");
                DateTime date = obj.GetDateTime("date");
                string comment = obj.GetString("comment");
                int states = obj.GetInt32("states");
                self.CheckIntParams("状态", states, true, EnumCheckError.NullOrEmpty);
                self.CheckStringParams("单据编号", id, true, EnumCheckError.NullOrEmpty);
                // The transaction is opened before DSSell is built and covers only the switch
                // below.
                db.BeginTransaction();
                DSSell blsell = new DSSell(self.Params);
                switch (states)
                {
                    //未登账
                    case 0:
                        break;
                    //登账
                    case 1:
                        // The same date and comment are passed to ChkSure and Sure. UnChksure
                        // receives only the id, and Unsure receives the id plus a true flag.
                        blsell.ChkSure(db, id, date, comment, true);
                        break;
                    case 2:
                        blsell.Sure(db, id, date, comment);
                        break;
                    case 3:
                        blsell.UnChksure(db, id);
                        break;
                    case 4:
                        blsell.Unsure(db, id, true);
                        break;
                }
                db.Commit();
                // SellToCert_djkj receives 1 after state 2 and -1 after state 4, outside the
                // committed transaction. If it fails, the state change stays committed.
                if (states == 2)
                {
                    blsell.SellToCert_djkj(db, id, 1);
                }
                if (states == 4)
                {
                    blsell.SellToCert_djkj(db, id, -1);
                }
                // When flag P1005014 is on, approval (2) also runs SellOvsureQuota in its own
                // separate transaction.
                if (states == 2)
                {
                    //审核发货单超配额更新实际配额表
                    if (self.SystemParams.GetBoolean("P1005014"))
                    {
                        db.BeginTransaction();
                        blsell.SellOvsureQuota(db, id);
                        db.Commit();
                    }
                }
                #region 抽单合款-审核信息推送
                if (states == 2)
                {
                    if (self.SystemParams.GetBoolean("P1001015"))
                    {
                        // When flag P1001015 is on, approval also pushes the bill id on a
                        // background task that is not awaited.
                        System.Threading.Tasks.Task.Factory.StartNew(() =>
                        {
                            VSet_datasyncSell(obj.GetString("id"), "business.system.datasync.sellsendstate.back");
                        });
                    }
                }
                #endregion

            }
        }

        #region 抽单合款-审核信息推送
        /// <summary>
        /// Sends only the bill id under apicode through PostHelper, the same way as
        /// VSet_datasyncCancelSell; the reply is not used.
        /// </summary>
        private void VSet_datasyncSell(string id, string apicode)
        {
            var postData = new DbArray();
            PostHelper.AddItemsParamStr(postData, "id", id);
            //推送合款店铺
            var returnEntity = PostHelper.post(self, PostHelper.GetJsonParamStr(self, apicode, new DbObject(), postData));
        }
        #endregion


        #endregion

        #region 查询明细数量
        /// <summary>
        /// 按发货单获取明细数量
        /// </summary>
        [ApiAttr("business.sellsub.list.get", "按发货单获取明细数量")]
        public CloudDataEntity GetSubList()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                // The "id" parameter carries the bill code here, and it must be non-empty.
                string code = self.Get("id").Value;
                self.CheckStringParams("发货单号", code, true, EnumCheckError.NullOrEmpty);
                DASell sellDA = new DASell();
                result.Data = JsonHelper.ModelToJson(sellDA.getsubList(db, code));
            }
            return result;
        }
        #endregion

        #region 发货单转成[捡货状态]

        /// <summary>
        /// 发货单通知捡货
        /// </summary>
        [ApiAttr("business.sell.pick.edit", "发货单通知捡货")]
        public void EditPickState()
        {
            // Sets the bypick flag and creates a pick record when needed. Rejection happens when
            // check_status finds nothing, when chk_sure is non-zero, or when bypick is already
            // set. The two writes run without a transaction.
            string id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id, true, EnumCheckError.NullOrEmpty);
            using (DbBase db = self.GetDbBase())
            {
                DASell sellDA = new DASell();
                var chkItem = sellDA.check_status(db, id);
                if (chkItem == null)
                {
                    throw new ResultException("此单不存在，不允许此操作！");
                }
                if (chkItem.GetInt32("chk_sure") != 0)
                {
                    throw new ResultException("发货单已审核，不允许此操作！");
                }

                if (chkItem.GetBoolean("bypick"))
                {
                    throw new ResultException("发货单已通知捡货，不允许此操作！");
                }

                sellDA.edit(db, new { bypick = true }, id);

                // A pick record with all three states at zero is inserted only when check_status
                // reports pick_states as -1; any other value leaves the existing pick data
                // untouched.
                if (chkItem.GetInt32("pick_states") == -1)
                {
                    sellDA.insertSellPick(db, new
                    {
                        id = chkItem.GetString("id"),
                        states = 0,
                        states2 = 0,
                        states3 = 0,
                        make_man = self.UserName,
                        make_date = self.GetDate
                    });
                }
            }
        }
        #endregion

        #region 批量删除
        /// <summary>
        /// 批量删除
        /// </summary>
        [ApiAttr("business.sell.batch.item.del", "批量删除发货单")]
        public void BatchDel()
        {
            using (DbBase db = self.GetDbBase())
            {
                // checkBatchSellDelete runs before the transaction opens, so a rejected batch
                // never starts one.
                string id = self.Get("id").Value;
                self.CheckStringParams("id", id, true, EnumCheckError.NullOrEmpty);
                DASell sellDA = new DASell();
                sellDA.checkBatchSellDelete(db, id);
                db.BeginTransaction();
                // The bills are deleted with the Sell form type, then their box records through
                // BLFormTmBoxPublic, both inside one transaction so they commit or fail together.
                sellDA.batchdel(db, id, (int)EnumFormType.Sell);
                BLFormTmBoxPublic blFormTmBox = new BLFormTmBoxPublic();
                blFormTmBox.BatchDel(db, id);
                db.Commit();
            }
        }
        #endregion
    }
}
