/*
 * Turns a posted, unclosed allocation document into a new sell document and serves the reference
 * screen that picks it. GetSellFields and QuerySell supply the field layout and the paged list for
 * that screen. Ref_Add guards the source id with an in-process lock and a keyed lock value, then
 * checks the source's state. In one transaction it writes the sell header, a pick record, the
 * source link, optional detail, style and total rows, and logistics. After the commit it may start
 * a background outbound sync and a supply-chain call, both switched by system parameters.
 */
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Threading.Tasks;
using Cloud.Public;
using Cloud.Public.DataAccess.fields;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using BRARINO.Quota.DataAccess;
namespace BRARINO.Quota.BusinessLogic
{
    /// <summary>    
    /// 发货单参照
    /// </summary>
    [ApiAttr("发货单参照业务处理")]
    public class BLSellref : BaseBusiness
    {
        /// <summary>
        /// Static, so it is shared by every instance in the process; it only makes the
        /// check-and-set of the keyed lock value atomic, not the whole conversion.
        /// </summary>
        private static readonly object quotaLockSync = new object();

        #region 发货单参照 
        /// <summary>
        /// Returns the rows from GetSellFromQuota as a JSON list together with the field
        /// definitions the reference grid needs; no database handle is opened here.
        /// </summary>
        [ApiAttr("business.quotarz.quotafields.ref", "参照界面查询配货单字段")]
        public CloudDataEntity GetSellFields()
        {
            DAFieldsRefbill da = new DAFieldsRefbill();
            DAMemTableFields fields = new DAMemTableFields();
            CloudDataEntity o = new CloudDataEntity();
            o.Data = JsonHelper.ModelToJson<List<CloudFieldEntity>>(da.GetSellFromQuota());
            o.Fields = fields.GetRefSellFromQuotaFields();
            return o;
        }

        /// <summary>
        /// Returns one page of candidate source documents, filtered by the request parameters, with
        /// the total count for the pager.
        /// </summary>
        [ApiAttr("business.quotarz.quotadata.ref", "参照界面查询配货单")]
        public CloudDataEntity QuerySell()
        {
            CloudDataEntity o = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DASellref da = new DASellref();
                DbPageTable page = new DbPageTable();
                page.PageIndex = self.Get("pageindex").ToInt32();//页索引
                int recordCount = 0;
                // recordCount is an int passed without ref or out, so QueryQuota cannot hand a
                // count back through it; the total is read from page.RecordCount instead.
                page = da.QueryQuota(db, page, self.Params, recordCount);
                o.Data = page.ToJson();
                o.RecordCount = page.RecordCount;
            }
            return o;
        }

        [ApiAttr("business.quotarz.quotatosell.ref", "参照配货单生成发货单")]
        public CloudDataEntity Ref_Add()
        {
            CloudDataEntity o = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                #region base              
                DASellref da = new DASellref();
                var id = self.Get("id").Value;//配货单Id
                // The key is the id with a fixed prefix, so for id "A1" it is "quota_to_sell"
                // followed by "A1"; a second request for the same id finds the stored value and
                // gets the retry message.
                lock (quotaLockSync)
                {
                    if (RdsCheckHelper.ExistsLockValue("quota_to_sell" + id))
                    { self.ShowRaiseMessage("配货单已经在处理，10秒后重试！"); }
                    // Stores the caller's user parameters under the key, marking the document as
                    // being processed.
                    RdsCheckHelper.LockValue("quota_to_sell" + id, JsonHelper.AsJson(self.UserParams));
                }

                // Validates the id as a required string, using error code 301.
                self.CheckStringParams("单据编号", id, true, 301);//检查单据编号

                DbObject quota = da.GetQuota(db, id);
                // The source must be posted (sure not 0), not closed (ov_sure false), and must not
                // already have a sell document, which stops the same source being converted twice.
                if (quota.GetInt32("sure") == 0)
                { throw new ResultException("单据未登账，不允许此操作！"); }
                if (quota.GetBoolean("ov_sure"))
                { throw new ResultException("单据已结案，不允许此操作！"); }
                if (da.existsSellforQuota(db, id))
                { self.ShowRaiseMessage("【系统控制】此配货单已经生成发货单，不允许重复操作！"); }
               
                DASystemFormBill dafb = new DASystemFormBill();
                var nowSellid = self.NewId;
                bool bypick = self.Get("bypick").ToBool();
                // Only d_type values 2 to 6 carry over into the sell document's d_type; every
                // other value falls back to 0, so d_type 4 gives 4 and d_type 7 or 1 gives 0.
                int subType = 0;
                if (quota.GetInt32("d_type") == 2) { subType = 2; }
                if (quota.GetInt32("d_type") == 3) { subType = 3; }
                if (quota.GetInt32("d_type") == 4) { subType = 4; }
                if (quota.GetInt32("d_type") == 5) { subType = 5; }
                if (quota.GetInt32("d_type") == 6) { subType = 6; }
                // The header values below are copied from a fresh read of the same source record.
                DbObject calcQuotaObject = da.GetQuota(db, id);
                // Builds the new sell header: a new id, a code from the StoreSell numbering for
                // this user, a link back through czcode (source id) and qsdh (source code), and
                // parties, dates and rates copied from the source. It starts unposted and
                // unclosed, with today's date and the current user as confirmer.
                var objSell = new
                {
                    id = nowSellid,
                    discount = 0,
                    code = dafb.GetID(db, EnumFormType.StoreSell, self.UserId, nowSellid),
                    czcode = calcQuotaObject.GetValue("id"),
                    qsdh = calcQuotaObject.GetValue("code"),
                    d_type = subType,
                    merchant_ord = calcQuotaObject.GetString("setmerchant_id"),
                    setdepot_id = calcQuotaObject.GetString("setdepot_id"),
                    merchant_id = calcQuotaObject.GetString("merchant_id"),
                    depot_id = calcQuotaObject.GetString("depot_id"),
                    set_date = calcQuotaObject.GetValue("set_date"),
                    get_date = calcQuotaObject.GetValue("get_date"),
                    make_date = self.GetDate,
                    comment = calcQuotaObject.GetValue("comment"),
                    comment1 = calcQuotaObject.GetValue("comment1"),
                    selltype = calcQuotaObject.GetValue("selltype"),
                    salestype = calcQuotaObject.GetValue("salestype"),
                    make = 0,
                    sure = 0,
                    sure_date = self.GetDate,
                    sure_man = self.UserId,
                    sure_man_text = self.UserName,
                    s_type = 1,
                    print_times = 1,
                    ov_made = 0,
                    ov_sure = 0,
                    bypick = bypick,
                    simplified = 0,
                    backrate = calcQuotaObject.GetValue("backrate"),
                    backdate = calcQuotaObject.GetValue("backdate"),
                    djkj_rate = calcQuotaObject.GetValue("djkj_rate")
                };

                // Runs before BeginTransaction and is not given db, so it sits outside the
                // transaction opened below.
                dafb.UpdateCzcode(nowSellid, calcQuotaObject.GetString("id"));

                #endregion

                // Every write from here to Commit goes through db, so the header, pick, link,
                // detail and logistics rows are committed together.
                db.BeginTransaction();
                /*添加发货单head*/
                da.AddSell(db, objSell);

                DASell vda = new DASell();
                object inpick = new
                {
                    sell_id = objSell.id,
                    s_type = 0,
                    check_sell = 0,
                    check_sell_recv = 0,
                    check_sell_man = self.UserName,
                    check_sell_date = self.GetDate
                };
                // Creates the pick record for the new sell with its check flags at 0.
                vda.insertSellPick(db, inpick);

                // Looks for an existing StoreSell-from-SaleTask link for this source; if there is
                // none, a new link row is added, otherwise the existing one is updated.
                DbObject fqhsell = da.formrefbill(db, calcQuotaObject.GetString("id"), (int)EnumFormType.StoreSell, (int)EnumFormType.SaleTask);

                if (fqhsell == null)
                {
                    var inhidden = new
                    {
                        id = self.NewId,
                        rsr_type = 1,
                        parent_id = calcQuotaObject.GetValue("id"),
                        frmi_id = (int)EnumFormType.StoreSell,
                        fromi_id = (int)EnumFormType.SaleTask,
                        form_type = 1
                    };
                    da.AddFromRef(db, inhidden);
                }
                else
                {
                    da.UptFromRef(db, calcQuotaObject.GetString("id"), (int)EnumFormType.StoreSell);
                }


                #region 处理单据的清单信息
                // Detail rows are copied only when filter_ref_sub is present; without it the sell
                // keeps just its header, and neither style rows nor totals are written.
                if (self.Params.CheckParameter("filter_ref_sub"))//参照明细
                {
                    DbArray quotaArray = da.GetQuotaSub(db, id, objSell.setdepot_id, self.Params);
                    DbObject myTemp = new DbObject();
                    // First pass gives each distinct style_id one generated id. For a repeated
                    // style, Set overwrites the earlier id, so with styles S1, S1, S2 both S1 rows
                    // later share the id made on the second pass.
                    foreach (DbObject row in quotaArray)
                    {
                        myTemp.Set(row.GetString("style_id"), self.NewId);
                    }

                    foreach (DbObject row in quotaArray)
                    {
                        var insubs = new
                        {
                            id = self.NewId,
                            sell_id = nowSellid,
                            style_id = myTemp.GetValue(row.GetString("style_id")),
                            clothing_id = row.GetValue("clothing_id"),
                            nums = row.GetValue("nums"),
                            j_cost = row.GetValue("j_cost"),
                            j_price = row.GetValue("j_price"),
                            x_price = row.GetValue("x_price"),
                            discount = row.GetValue("discount"),
                            s_price = row.GetValue("s_price"),
                            comment = row.GetValue("comment")
                        };

                        da.AddSellSub(db, insubs);
                    }
                    // Reads the grouped style rows for the new sell back and stores them with a
                    // box parent key. A boxid of "12" is padded to "L00012"; a boxid already five
                    // or more characters long is only prefixed.
                    DbArray boxSubs = da.GetSellStyle(db, nowSellid);

                    foreach (DbObject row in boxSubs)
                    {
                        var insubs = new
                        {
                            id = row.GetString("id"),
                            sell_id = nowSellid,
                            parent_id = "L" + row.GetString("boxid").PadLeft(5, '0'),
                            style_id = row.GetValue("style_id"),
                            nums = row.GetValue("nums"),
                            j_cost = row.GetValue("j_cost"),
                            j_price = row.GetValue("j_price"),
                            x_price = row.GetValue("x_price"),
                            discount = row.GetValue("discount"),
                            s_price = row.GetValue("s_price"),
                            comment = row.GetValue("comment")
                        };

                        da.AddSellStyle(db, insubs);
                    }
                    // Totals are computed from the rows just inserted and then written onto the
                    // header, so they match the stored detail.
                    DbObject sellSummany = da.GetSellSummany(db, nowSellid);
                    var upSubTotal = new
                    {
                        znums = sellSummany.GetValue("znums"),
                        spsums = sellSummany.GetValue("spsums"),
                        jcsums = sellSummany.GetValue("jcsums"),
                        xpsums = sellSummany.GetValue("xpsums"),
                        jpsums = sellSummany.GetValue("jpsums")
                    };

                    da.UpdateSummany(db, upSubTotal, nowSellid);
                }
                #endregion

                #region 处理物流信息
                // Logistics are copied only when the lookup returns at least one field; b_type
                // carries the new sell id to tie the record to it.
                DbObject lobj = da.GetLogistics(db, id);
                if (lobj.Count > 0)
                {
                    var iobj = new
                    {
                        id = self.NewId,
                        b_type = objSell.id,
                        add_date = self.GetDate,
                        exp_name = lobj.GetValue("exp_name"),
                        exp_number = lobj.GetString("exp_number"),
                        set_company = lobj.GetValue("set_company"),
                        set_name = lobj.GetValue("set_name"),
                        set_province = lobj.GetString("set_province"),
                        set_phone = lobj.GetString("set_phone"),
                        set_mobile = lobj.GetValue("set_mobile"),
                        set_address = lobj.GetString("set_address"),
                        get_company = lobj.GetValue("get_company"),
                        get_name = lobj.GetString("get_name"),
                        get_province = lobj.GetString("get_province"),
                        get_phone = lobj.GetString("get_phone"),
                        get_mobile = lobj.GetValue("get_mobile"),
                        get_address = lobj.GetString("get_address"),
                        exp_nums = lobj.GetValue("exp_nums"),
                        exp_cartons = lobj.GetValue("exp_cartons"),
                        exp_weight = lobj.GetValue("exp_weight"),
                        exp_weight_sure = lobj.GetValue("exp_weight_sure"),
                        exp_extra = lobj.GetValue("exp_extra"),
                        exp_discount = lobj.GetValue("exp_discount"),
                        exp_s_price = lobj.GetValue("exp_s_price"),
                        exp_fkfs = lobj.GetValue("exp_fkfs"),
                        exp_y_price = lobj.GetValue("exp_y_price"),
                        exp_capacity = lobj.GetValue("exp_capacity"),
                        comment = lobj.GetValue("comment"),
                        make_date = self.GetDate,
                        make_man = self.UserName,
                    };

                    da.AddLogisticeItem(db, iobj);
                }
                #endregion
                /* 最后事务提交 */
                db.Commit();

                /*Sql执行成功后 触发后台线程执行
                 修改OS上面的出库单*/
                if (self.SystemParams.GetBoolean("P1001013") == true)
                {
                    // Started only after Commit, so the sync sees the committed sell; the request
                    // does not wait for it to finish.
                    Task.Factory.StartNew(() => OS_datasyncSell(objSell.id, objSell.code, objSell.setdepot_id));
                }

                #region 如果要调供应链
                // When P1022055 is set, the supply-chain sync is called inline with the new sell
                // id before the response is built.
                if (self.SystemParams.GetBoolean("P1022055")) //是否自动生成到供应链系统
                {
                    var helper = new Cloud.Public.BusinessLogic.tools.PostHelper();
                    helper.AddItem("id", objSell.id);
                    helper.Invoke(self, "business.sell.datasync.other");
                }
                #endregion

                // Responds with the newly created sell document as read back from the database.
                o.Data = JsonHelper.ModelToJson(da.GetSellItem(db, nowSellid));
            }
            return o;
        }

        /// <summary>
        /// 修改出库单/sys_db_* 2015-12-05
        /// </summary>
        /// <param name="id"></param>
        /// <param name="code"></param>
        /// <param name="setdepot_id"></param>
        private void OS_datasyncSell(string id, string code, string setdepot_id)
        {
            // Packs id, code and setdepot_id as parameters and posts them to
            // business.sell.datasync.outboundorder; the returned result is not used.
            var mainParam = new Cloud.Public.DbArray();
            Cloud.Public.BusinessLogic.tools.PostHelper.AddItemsParamStr(mainParam, "id", id);
            Cloud.Public.BusinessLogic.tools.PostHelper.AddItemsParamStr(mainParam, "code", code);
            Cloud.Public.BusinessLogic.tools.PostHelper.AddItemsParamStr(mainParam, "setdepot_id", setdepot_id);
            var result = Cloud.Public.BusinessLogic.tools.PostHelper.post(self,
                Cloud.Public.BusinessLogic.tools.PostHelper.GetJsonParamStr<DbObject>(self, "business.sell.datasync.outboundorder", new DbObject(), mainParam), false);
        }
        #endregion
    }
}
