/*
 * Handles the approval, pickup and refund endpoints for advance-sale orders, each exposed through
 * an ApiAttr name and each opening its own DbBase in a using block. The query endpoints read
 * filters from self.Params and return JSON in a CloudDataEntity. EditStates approves or rejects an
 * order, and QueryTakeGood bundles an approved order with its lines, payment methods and staff for
 * pickup. AddOrder then creates a sales order header from the advance order, and SaveSub fills its
 * lines in a transaction. OutOrder builds a sales return with lines, staff, payments and totals,
 * then refunds stored value and points through AddBalanceAndCentum. Order state is judged
 * throughout by the combination of the states, chk_sure and sure columns.
 */
using System;
using System.Text;
using System.Data;
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.BusinessLogic;
using BRARINO.Depot.DataAccess;
using Cloud.Public.Entity;
using Cloud.Public.BusinessLogic.domain;
using Cloud.Public.DataAccess.system;
using Cloud.DataService.BusinessLogic;
using Cloud.Domain.BusinessLogic;


namespace BRARINO.Depot.BusinessLogic
{
    /// <summary>
    /// 预售管理-预售审批
    /// </summary>
    [ApiAttr("预售管理-预售审批")]
    public class BLAdvanceRetailChk : BaseBusiness
    {
        /// <summary>
        /// 分页查询预售单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.advance.retail.page.get", "分页查询预售单")]
        public CloudDataEntity Query()
        {
            // Returns one page of advance orders. Only the page index is set on the DbPageTable
            // here; every filter reaches the data layer through self.Params.
            CloudDataEntity cloudData = new CloudDataEntity();
            DbPageTable pageTable = new DbPageTable();
            using (DbBase db = self.GetDbBase())
            {
                DAAdvanceRetailChk daAdvanceRetailChk = new DAAdvanceRetailChk();
                // The "pageindex" request value is converted with ToInt32 and becomes the page the
                // data layer returns.
                pageTable.PageIndex = self.Get("pageindex").ToInt32();

                // Group-level users are routed to QueryDepotMain and all other user types to
                // QueryMain, so the two kinds of user can get differently scoped lists from the
                // same endpoint.
                if (self.Params.UserType == EnumUserType.集团用户)
                {
                    pageTable = daAdvanceRetailChk.QueryDepotMain(db, pageTable, self.Params);
                }
                else
                {
                    pageTable = daAdvanceRetailChk.QueryMain(db, pageTable, self.Params);
                }

                // The client gets the page rows as JSON in Data and the total match count in
                // RecordCount, which lets it draw pagination.
                cloudData.Data = pageTable.ToJson();
                cloudData.RecordCount = pageTable.RecordCount;
            }
            return cloudData;
        }

        /// <summary>
        /// 查询预售单明细数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.advance.retail.sub.get", "查询预售单明细数据")]
        public CloudDataEntity QuerySub()
        {
            CloudDataEntity cloudData = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAAdvanceRetailChk daAdvanceRetailChk = new DAAdvanceRetailChk();
                // The line filter comes entirely from self.Params. QueryTakeGood calls this same
                // data-layer method after rewriting the "code" parameter.
                cloudData.Data = daAdvanceRetailChk.QuerySub(db, self.Params).ModelToJson();
            }
            return cloudData;
        }

        /// <summary>
        /// 查询预售单收款方式数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.advance.retail.skfs.get", "查询预售单收款方式数据")]
        public CloudDataEntity QuerySkfs()
        {
            CloudDataEntity cloudData = new CloudDataEntity();
            DbPageTable pageTable = new DbPageTable();
            using (DbBase db = self.GetDbBase())
            {
                DAAdvanceRetailChk daAdvanceRetailChk = new DAAdvanceRetailChk();
                // Payment-method rows are selected only by what self.Params carries. QueryTakeGood
                // reuses this call for its arr_skfs section.
                cloudData.Data = daAdvanceRetailChk.QuerySkfs(db, self.Params).ModelToJson();
                cloudData.RecordCount = pageTable.RecordCount;
            }
            return cloudData;
        }

        /// <summary>
        /// 查询预售单营业员数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.advance.retail.emp.get", "查询预售单营业员数据")]
        public CloudDataEntity QueryEmp()
        {
            CloudDataEntity cloudData = new CloudDataEntity();
            DbPageTable pageTable = new DbPageTable();
            using (DbBase db = self.GetDbBase())
            {
                DAAdvanceRetailChk daAdvanceRetailChk = new DAAdvanceRetailChk();
                // Sales-staff rows are selected only by self.Params. QueryTakeGood reuses this
                // call for its arr_emp section.
                cloudData.Data = daAdvanceRetailChk.QueryEmp(db, self.Params).ModelToJson();
                cloudData.RecordCount = pageTable.RecordCount;
            }
            return cloudData;
        }


        /// <summary>
        /// 修改预售单据状态
        /// </summary>
        [ApiAttr("business.advance.retail.states.edit", "修改预售单据状态")]
        public void EditStates()
        {
            CloudDataEntity cloudData = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAAdvanceRetailChk daAdvanceRetailChk = new DAAdvanceRetailChk();
                // Unlike the query endpoints, this one reads id, date, comment and the requested
                // states from the posted body object rather than from self.Params.
                DbObject obj = self.GetDbObject;
                //参数接收...
                string id = obj.GetString("id");
                DateTime date = obj.GetDateTime("date");
                string comment = obj.GetString("comment");
                int states = obj.GetInt32("states");

                // The current record is loaded first so the guards below can refuse a change based
                // on the order's present state rather than on what the caller sent.
                DbObject dbObject = daAdvanceRetailChk.GetAdvanceRetailInfo(db, id);
                if (dbObject.IsEmpty())
                {
                    throw new ResultException("单据不存在，不允许此操作！");
                }

                // An order with states 2 and both chk_sure and sure set to 1 counts as already
                // picked up, and states 3 with both flags set counts as already refunded. Neither
                // may be approved or rejected again.
                if (dbObject.GetInt32("states") == 2 && dbObject.GetInt32("chk_sure") == 1 && dbObject.GetInt32("sure") == 1)
                {
                    throw new ResultException("单据已提货，不允许此操作！");
                }

                if (dbObject.GetInt32("states") == 3 && dbObject.GetInt32("chk_sure") == 1 && dbObject.GetInt32("sure") == 1)
                {
                    throw new ResultException("单据已退款，不允许此操作！");
                }

                // A requested states of 1 approves the order. It is refused when the record
                // already shows states 1, chk_sure 1 and sure 0, the same combination
                // QueryTakeGood treats as ready for pickup.
                if (states == 1)//审批通过
                {
                    if (dbObject.GetInt32("states") == 1 && dbObject.GetInt32("chk_sure") == 1 && dbObject.GetInt32("sure") == 0)
                    {
                        throw new ResultException("单据已审批通过，不允许此操作！");
                    }

                    daAdvanceRetailChk.EditStates(db, id, date, comment, self.UserName, states);
                }

                // A requested states of 2 rejects the order, and a rejection must carry a note.
                // For any requested value other than 1 or 2, neither branch runs and the method
                // returns without writing anything.
                if (states == 2)//审批不通过
                {
                    if (comment == "")
                    {
                        throw new ResultException("驳回备注不允许为空，请填写驳回备注！");
                    }

                    // A rejected order is recognised by states -1 with chk_sure and sure both 1.
                    // Rejecting it again is refused.
                    if (dbObject.GetInt32("states") == -1 && dbObject.GetInt32("chk_sure") == 1 && dbObject.GetInt32("sure") == 1)
                    {
                        throw new ResultException("单据已审批驳回，不允许此操作！");
                    }
                    daAdvanceRetailChk.EditStates(db, id, date, comment, self.UserName, states);
                }
            }
        }

        /// <summary>
        /// 查询取货预售单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.advance.retail.take.skfs.get", "查询取货预售单")]
        public CloudDataEntity QueryTakeGood()
        {
            // Prepares an advance order for pickup. The code must pass format validation and the
            // order must exist. Then every known state combination is checked in turn, and only an
            // approved, unconfirmed order gets past the guards and has its data returned.
            CloudDataEntity cloudData = new CloudDataEntity();
            DbPageTable pageTable = new DbPageTable();
            using (DbBase db = self.GetDbBase())
            {
                #region 参数准备
                string id = self.Get("code").Value;
                DAAdvanceRetailChk daAdvanceRetailChk = new DAAdvanceRetailChk();

                // The third argument marks the code as required, and the format check uses the
                // single-number rule shared by the other endpoints.
                self.CheckStringParams("预售单号", id, true, StringFormCheckType.单号);
                #endregion

                DbObject main = daAdvanceRetailChk.GetAdvanceRetailTakeGoodInfo(db, id);
                if (main.IsEmpty())
                {
                    throw new ResultException("预售单不存在，不允许此操作！");
                }

                // states 1 with both flags 0 means the order is still waiting for approval.
                if (main.GetInt32("states") == 1 && main.GetInt32("chk_sure") == 0 && main.GetInt32("sure") == 0)
                {
                    throw new ResultException("单据待审批，不允许此操作！");
                }

                if (main.GetInt32("states") == 2 && main.GetInt32("chk_sure") == 1 && main.GetInt32("sure") == 1)
                {
                    throw new ResultException("单据已提货，不允许此操作！");
                }

                if (main.GetInt32("states") == 3 && main.GetInt32("chk_sure") == 1 && main.GetInt32("sure") == 1)
                {
                    throw new ResultException("单据已退款，不允许此操作！");
                }

                // For a rejected order, the stored rejection comment is included in the error so
                // the caller sees why it was rejected.
                if (main.GetInt32("states") == -1 && main.GetInt32("chk_sure") == 1 && main.GetInt32("sure") == 1)
                {
                    throw new ResultException("单据已审批驳回：" + main.GetString("comment") + "，不允许此操作！");
                }

                // This is the only combination that proceeds: states 1, chk_sure 1, sure 0. Any
                // other combination not caught above falls through to the "not yet approved"
                // error.
                if (main.GetInt32("states") == 1 && main.GetInt32("chk_sure") == 1 && main.GetInt32("sure") == 0)
                {
                    // The "code" parameter is overwritten with the record's id. QuerySub,
                    // QuerySkfs and QueryEmp read self.Params, so this step is what makes them
                    // load rows for this order.
                    self.Params.Set("code", main.GetString("id"));
                    string query_id = self.Get("code").Value;

                    // If the stored id is blank, an empty CloudDataEntity is returned instead of
                    // an error.
                    if (string.IsNullOrWhiteSpace(query_id))
                    {
                        return cloudData;
                    }

                    // Any record that ExistsTakeGood finds is removed by DelOrderByCz before the
                    // ExistsRetail check. A leftover record of that kind therefore never blocks a
                    // new pickup, while an existing sales order does.
                    if (daAdvanceRetailChk.ExistsTakeGood(db, query_id))
                    {
                        daAdvanceRetailChk.DelOrderByCz(db, query_id);
                    }

                    if (daAdvanceRetailChk.ExistsRetail(db, query_id))
                    {
                        throw new ResultException("销售单已存在，不允许重复取货！");
                    }

                    // The response is an array of named objects: id, arr_main with the header,
                    // then arr_sub, arr_skfs and arr_emp. Each section is looked up by these keys,
                    // so renaming one changes the response shape.
                    DbArray mainData = new DbArray();
                    mainData.Add(new DbObject("id", self.Get("code").Value));
                    mainData.Add(new DbObject("arr_main", main));
                    mainData.Add(new DbObject("arr_sub", daAdvanceRetailChk.QuerySub(db, self.Params)));
                    mainData.Add(new DbObject("arr_skfs", daAdvanceRetailChk.QuerySkfs(db, self.Params)));
                    mainData.Add(new DbObject("arr_emp", daAdvanceRetailChk.QueryEmp(db, self.Params)));

                    cloudData.Data = mainData.ModelToJson();
                    cloudData.RecordCount = pageTable.RecordCount;
                }
                else
                {
                    throw new ResultException("单据还未审批通过，不允许此操作！");
                }
            }
            return cloudData;
        }

        /// <summary>
        /// 取货预售单生成
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.advance.order.item.add", "取货预售单生成")]
        public CloudDataEntity AddOrder()
        {
            // Creates the sales-order header for a pickup. Most header fields are copied from the
            // advance order returned by GetOrder. The new row gets a fresh id, a fresh code from
            // OrderId, a link back through advance_id, the caller's set_date, and fixed values for
            // states, xs_type, bill_bz, sure and sourcebill.
            CloudDataEntity data = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                var da = new DAAdvanceRetailChk();
                string id = self.Get("id").Value;
                self.CheckStringParams("预售单号", id, true, StringFormCheckType.单号);

                DateTime set_date = self.Get("set_date").ToDateTime();
                // The pickup date is validated as a required string after conversion, using the
                // same check type as the order numbers.
                self.CheckStringParams("取货日期", set_date.ToString(), true, StringFormCheckType.单号);

                // query_model supplies every copied header field. GetValue passes each stored
                // value through without conversion.
                DbObject query_model = da.GetOrder(db, id);
                //执行生成订单........
                var adv = new
                {
                    id = self.NewId,
                    states = 0,
                    code = self.OrderId.ToString(),
                    advance_id = id,
                    bill = query_model.GetValue("bill"),
                    selltype = query_model.GetValue("selltype"),
                    xs_type = -9,
                    depot_id = query_model.GetValue("depot_id"),
                    vipuser_id = query_model.GetValue("vipuser_id"),
                    viptype_id = query_model.GetValue("viptype_id"),
                    set_date = set_date,
                    date = self.GetDate,
                    retail_class = query_model.GetValue("retail_class"),
                    retail_weather = query_model.GetValue("retail_weather"),
                    retail_temperature = query_model.GetValue("retail_temperature"),
                    retail_receipt = query_model.GetValue("retail_receipt"),
                    retail_card = query_model.GetValue("retail_card"),
                    comment = query_model.GetValue("comment"),
                    bill_bz = 0,
                    sure = 0,
                    crt_date = self.GetDate,
                    crt_user = self.UserName,
                    crt_userid = self.UserId,
                    nocentum = query_model.GetValue("nocentum"),
                    by_novip_birthdis = query_model.GetValue("by_novip_birthdis"),
                    vip_dis_type = query_model.GetValue("vip_dis_type"),
                    sourcebill = 200,
                    single_id = query_model.GetValue("single_id"),
                    single_code = query_model.GetValue("single_code"),
                    by_prsell_kc = query_model.GetValue("by_prsell_kc")
                };

                // These date checks run before anything is written. They report through
                // ShowRaiseMessage when the sale date is later than today by calendar day, or
                // falls before an inventory count or a store lock date for the current user's
                // depot.
                if (adv.set_date.Date > DateTime.Now.Date)
                {
                    self.ShowRaiseMessage("销售日期不允许大于系统日期！");
                }
                DSFormPublic dsFormPublic = new DSFormPublic();
                if (dsFormPublic.CheckInventory(db, self.Depot_Id, adv.set_date))
                {
                    self.ShowRaiseMessage("【系统控制】销售日期之后有盘点单审核，不允许此操作！");
                }

                if (dsFormPublic.CheckdepotLockDate(db, self.Depot_Id, adv.set_date))
                {
                    self.ShowRaiseMessage("【系统控制】店铺已锁帐到销售日期之后，不允许此操作！");
                }
                //补录参数
                DbObject depotParams = SystemParamsHelper.GetDepotParams(self.Depot_Id);
                // The depot parameter P1106 limits back-dated sales. A negative value allows only
                // today's date, a positive value allows at most that many whole days back, and
                // zero applies no limit. Example with P1106 = 3 and now at 15:00 on the 10th:
                // set_date 00:00 on the 6th gives 4 days 15 hours, Days = 4 > 3, so the message is
                // reported. A set_date on the 7th gives Days = 3 and passes.
                int P1106 = depotParams.GetInt32("P1106");
                if (P1106 < 0)
                {
                    if (adv.set_date.Date != DateTime.Now.Date)
                    {
                        self.ShowRaiseMessage("【系统控制】不允许补录销售！");
                    }
                }
                if (P1106 > 0)
                {
                    if ((DateTime.Now - adv.set_date).Days > P1106)
                    {
                        self.ShowRaiseMessage(string.Format("【系统控制】补录的销售单不允许超出{0}天！", P1106));
                    }
                }
                //先删除已存在的订单...
                da.delOrder(db, adv.id);

                //生成订单...
                da.addOrder(db, adv);

                // Before this line, any row carrying the new id was deleted and the header
                // inserted. The new id returned here is the value SaveSub reads as new_id.
                data.Data = adv.id;

            }
            return data;
        }

        /// <summary>
        /// 取货预售单明细保存
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.advance.order.sub.save", "取货预售单明细保存")]
        public void SaveSub()
        {
            // Copies the advance order's lines into the pickup sales order. id names the advance
            // order and new_id names the target order created by AddOrder. Both must pass the
            // order-number check.
            using (DbBase db = self.GetDbBase())
            {
                var da = new DAAdvanceRetailChk();
                string id = self.Get("id").Value;
                self.CheckStringParams("预售单号", id, true, StringFormCheckType.单号);

                string single_id = self.Get("new_id").Value;
                self.CheckStringParams("预售单号", single_id, true, StringFormCheckType.单号);

                // The line delete, the line inserts, the staff rows and the footer refresh all run
                // inside one transaction, which is committed only after the footer is refreshed.
                db.BeginTransaction();//开启事务...
                // The target's existing lines are removed first, so saving again replaces the
                // lines instead of duplicating them.
                da.delOrderSub(db, single_id);
                //查询预售单明细数据...
                var subInfo = da.GetOrderSub(db, id);
                foreach (var item in subInfo)
                {
                    // The line factor depends on pay_scale. A zero pay_scale gives 1, otherwise
                    // the factor is (1 - pay_scale) / pay_scale. Example: pay_scale 0.2 gives 0.8
                    // / 0.2 = 4, so an s_price of 50 becomes 200. pay_scale 0.5 gives 1, and
                    // pay_scale 1 gives 0. The zero branch also keeps the division from running
                    // with a zero divisor.
                    decimal jzdis;
                    jzdis = 0M;
                    if (item.GetDecimal("pay_scale") == 0)
                    {
                        jzdis = 1M;
                    }
                    else
                    {
                        // Only s_price, fcalcprice and fcalcsums are multiplied by the factor, and
                        // discount stores the factor itself. All other price and sum fields are
                        // copied unchanged from the advance line.
                        jzdis = (1M - item.GetDecimal("pay_scale")) / item.GetDecimal("pay_scale");
                    }
                    //参数...
                    var sql = new
                    {
                        id = self.NewId,
                        states = item.GetValue("states"),
                        single_id = single_id,
                        clothing_id = item.GetValue("clothing_id"),
                        style_id = item.GetValue("style_id"),
                        color_id = item.GetValue("color_id"),
                        nums = item.GetValue("nums"),
                        j_cost = item.GetValue("j_cost"),
                        j_price = item.GetValue("j_price"),
                        x_price = item.GetValue("x_price"),
                        discount = jzdis,
                        s_price = item.GetDecimal("s_price") * jzdis,
                        back = item.GetValue("back"),
                        comment = item.GetValue("comment"),
                        crt_user = self.UserName,
                        crt_date = self.GetDate,
                        emp_id = item.GetValue("emp_id"),
                        t_dis = item.GetValue("t_dis"),
                        t_price = item.GetValue("t_price"),
                        t_sums = item.GetValue("t_sums"),
                        sc_discount = item.GetValue("sc_discount"),
                        sc_price = item.GetValue("sc_price"),
                        sc_sums = item.GetValue("sc_sums"),
                        acc_price = item.GetValue("acc_price"),
                        acc_sums = item.GetValue("acc_sums"),
                        fcalcprice = item.GetDecimal("fcalcprice") * jzdis,
                        fcalcsums = item.GetDecimal("fcalcsums") * jzdis
                    };
                    //插入明细表数据...
                    da.insertOrderSub(db, sql);
                }
                //插入人员明细...
                da.addOrderEmp(db, single_id);

                //刷新单据尾部...
                var bl = new BLRefreshSummary();
                // Staff rows are added only after every line has been inserted. The footer is then
                // recomputed from the new lines inside the same transaction, before commit.
                bl.RefreshOrderFooter(db, single_id);
                //提交事务...
                db.Commit();
            }
        }

        #region 删除主单据
        /// <summary>
        /// 删除取货预售单
        /// </summary>
        [ApiAttr("business.advance.order.item.del", "删除取货预售单")]
        public void DelOrder()
        {
            // Deletes a pickup sales order by id inside a transaction. It uses the same delOrder
            // call that AddOrder runs before inserting a header.
            using (DbBase db = self.GetDbBase())
            {
                //获取参数...
                string id = self.Get("id").Value;
                self.CheckStringParams("销售单号", id, true, StringFormCheckType.单号);

                var da = new DAAdvanceRetailChk();
                db.BeginTransaction();//开启事务...
                //执行删除...
                da.delOrder(db, id);
                db.Commit();
            }
        }

        /// <summary>
        /// 删除取货预售单其他明细
        /// </summary>
        [ApiAttr("business.advance.retail.take.other.del", "删除取货预售单其他明细")]
        public void DelOrderOther()
        {
            // Deletes the other detail rows of a pickup order by id inside a transaction, leaving
            // the main-order delete to DelOrder.
            using (DbBase db = self.GetDbBase())
            {
                //获取参数...
                string id = self.Get("id").Value;
                self.CheckStringParams("销售单号", id, true, StringFormCheckType.单号);

                var da = new DAAdvanceRetailChk();
                db.BeginTransaction();//开启事务...
                //执行删除...
                da.DelOrderOther(db, id);
                db.Commit();
            }
        }
        #endregion


        /// <summary>
        /// 通知客户取货
        /// </summary>
        [ApiAttr("business.advance.retail.order.notice", "通知客户取货")]
        public void EditNoticeCustomer()
        {
            CloudDataEntity cloudData = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAAdvanceRetailChk daAdvanceRetailChk = new DAAdvanceRetailChk();
                DbObject obj = self.GetDbObject;
                //参数接收...
                string id = obj.GetString("id");
                // The id is handed straight to the data layer; no existence or state check runs
                // here.
                daAdvanceRetailChk.EditNoticeCustomer(db, id);
            }
        }

        /// <summary>
        /// 预售单据退货
        /// </summary>
        [ApiAttr("business.advance.retail.order.out", "预售单据退货")]
        public void OutOrder()
        {
            // Returns an advance order. After existence, date and state guards, one transaction
            // creates a sales return order copied from the advance order, along with its lines,
            // staff rows and payment methods. The transaction then recomputes the return's totals,
            // stamps it approved and confirmed, refunds stored value and points, and finally marks
            // the advance order itself.
            CloudDataEntity cloudData = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAAdvanceRetailChk daAdvanceRetailChk = new DAAdvanceRetailChk();
                DbObject obj = self.GetDbObject;
                //参数接收...
                string id = obj.GetString("id");
                // This date becomes the return's set_date and its approval and confirmation dates,
                // and it is the date checked against inventory counts and store lock dates.
                DateTime date = obj.GetDateTime("date");
                string comment = obj.GetString("comment");

                DbObject dbObject = daAdvanceRetailChk.GetAdvanceRetailInfo(db, id);
                if (dbObject.IsEmpty())
                {
                    throw new ResultException("单据不存在，不允许此操作！");
                }

                // The inventory and lock-date checks use the current user's depot, not the
                // depot_id stored on the order.
                DSFormPublic dsFormPublic = new DSFormPublic();
                if (dsFormPublic.CheckInventory(db, self.Depot_Id, date))
                {
                    self.ShowRaiseMessage("【系统控制】销售日期之后有盘点单登帐，不允许此操作！");
                }

                if (dsFormPublic.CheckdepotLockDate(db, self.Depot_Id, date))
                {
                    self.ShowRaiseMessage("【系统控制】店铺已锁帐到销售日期之后，不允许此操作！");
                }

                // Only the picked-up and refunded combinations block a return here. Other states,
                // including pending or rejected, reach the transaction.
                if (dbObject.GetInt32("states") == 2 && dbObject.GetInt32("chk_sure") == 1 && dbObject.GetInt32("sure") == 1)
                {
                    throw new ResultException("单据已提货，不允许此操作！");
                }

                if (dbObject.GetInt32("states") == 3 && dbObject.GetInt32("chk_sure") == 1 && dbObject.GetInt32("sure") == 1)
                {
                    throw new ResultException("单据已退款，不允许此操作！");
                }

                // The advance order's stored-value and points amounts are read before the
                // transaction starts and feed the refund section further down.
                DbObject queryorder = daAdvanceRetailChk.GetOrder(db, id);
                db.BeginTransaction();//开启事务...
                #region 生成销售退单...

                // Header fields for the return are copied from GetOutOrder. The quantity and price
                // totals copied here are partly overwritten later by UpdateSummany.
                DbObject outOrder = daAdvanceRetailChk.GetOutOrder(db, id);
                var add_retail = new
                {
                    id = self.NewId,
                    states = 0,
                    code = self.OrderId.ToString(),
                    bill = outOrder.GetValue("bill"),
                    selltype = outOrder.GetValue("selltype"),
                    xs_type = enum_u_retail_d_type.销售退单,
                    depot_id = outOrder.GetValue("depot_id"),
                    vipuser_id = outOrder.GetString("vipuser_id"),
                    set_date = date,
                    znums = outOrder.GetValue("znums"),
                    spsums = outOrder.GetValue("spsums"),
                    xpsums = outOrder.GetValue("xpsums"),
                    jcsums = outOrder.GetValue("jcsums"),
                    jpsums = outOrder.GetValue("jpsums"),
                    ssums = outOrder.GetValue("ssums"),
                    cxsums = outOrder.GetValue("cxsums"),
                    xjprice = outOrder.GetValue("xjprice"),
                    zlsums = outOrder.GetValue("zlsums"),
                    xssums = outOrder.GetValue("xssums"),
                    fcalcsums = outOrder.GetValue("fcalcsums"),
                    vip_balance = outOrder.GetValue("vip_balance"),
                    vip_waysums = outOrder.GetValue("vip_waysums"),
                    date = self.GetDate,
                    retail_class = outOrder.GetValue("retail_class"),
                    retail_weather = outOrder.GetValue("retail_weather"),
                    retail_temperature = outOrder.GetValue("retail_temperature"),
                    retail_receipt = outOrder.GetValue("retail_receipt"),
                    retail_card = outOrder.GetValue("retail_card"),
                    single_id = id,
                    single_no = outOrder.GetString("code"),
                    comment = comment,
                    bill_bz = 0,
                    sure = 0,
                    dk_use = outOrder.GetBoolean("dk_use"),
                    dk_centum = outOrder.GetDecimal("dk_centum"),
                    crt_date = self.GetDate,
                    crt_user = self.UserName,
                    crt_userid = self.UserId,
                    by_storetake = 1,
                    shoptake_type = 0,
                    by_emp_set = outOrder.GetValue("by_emp_set")
                };
                //用客户单据 产生 销售退单..
                daAdvanceRetailChk.Add(db, add_retail);

                // Each return line gets states -2 and is linked to the new return header through
                // add_retail.id. Prices, discount and pay_scale are copied as stored, without the
                // factor SaveSub applies.
                var retail_dj = daAdvanceRetailChk.OrderSingleOutIndentSub(db, id);
                foreach (var sub_item in retail_dj)
                {
                    var add_retail_d = new
                    {
                        id = self.NewId,
                        states = -2,
                        single_id = add_retail.id,
                        clothing_id = sub_item.GetValue("clothing_id"),
                        style_id = sub_item.GetValue("style_id"),
                        color_id = sub_item.GetValue("color_id"),
                        nums = sub_item.GetValue("nums"),
                        j_cost = sub_item.GetValue("j_cost"),
                        j_price = sub_item.GetValue("j_price"),
                        x_price = sub_item.GetValue("x_price"),
                        discount = sub_item.GetDecimal("discount"),
                        s_price = sub_item.GetDecimal("s_price"),
                        back = sub_item.GetValue("back"),
                        comment = sub_item.GetValue("comment"),
                        crt_user = self.UserName,
                        crt_date = self.GetDate,
                        emp_id = sub_item.GetValue("emp_id"),
                        t_dis = sub_item.GetValue("t_dis"),
                        t_price = sub_item.GetValue("t_price"),
                        t_sums = sub_item.GetValue("t_sums"),
                        fcalcprice = sub_item.GetDecimal("fcalcprice"),
                        fcalcsums = sub_item.GetDecimal("fcalcsums"),
                        sc_discount = sub_item.GetValue("sc_discount"),
                        sc_price = sub_item.GetValue("sc_price"),
                        sc_sums = sub_item.GetValue("sc_sums"),
                        acc_price = sub_item.GetValue("acc_price"),
                        acc_sums = sub_item.GetValue("acc_sums"),
                        pay_scale = sub_item.GetValue("pay_scale")
                    };
                    daAdvanceRetailChk.AddSub(db, add_retail_d);
                }
                //插入人员明细...
                var retail_emp = daAdvanceRetailChk.OrderSingleOutIndentEmp(db, id);
                // Staff rows from the advance order are copied one for one under the new return
                // header.
                foreach (var emp_item in retail_emp)
                {
                    //明细...
                    var emp = new
                    {
                        id = self.NewId,
                        single_id = add_retail.id,
                        emp_id = emp_item.GetValue("emp_id"),
                        sums = emp_item.GetValue("sums"),
                        comment = emp_item.GetValue("comment"),
                        crt_date = self.GetDate,
                        crt_user = self.UserName
                    };
                    daAdvanceRetailChk.AddEmp(db, emp);
                }
                //收款方式表也要记录
                var retail_skfs = daAdvanceRetailChk.OrderSingleOutIndentSkfs(db, id);
                // Payment-method rows, including the card flags and card sums, are copied one for
                // one under the return header.
                foreach (var skfs_item in retail_skfs)
                {
                    //明细...
                    var skfs = new
                    {
                        id = self.NewId,
                        single_id = add_retail.id,
                        skfs_id = skfs_item.GetValue("skfs_id"),
                        sums = skfs_item.GetValue("sums"),
                        comment = skfs_item.GetValue("comment"),
                        byfcalc = skfs_item.GetValue("byfcalc"),
                        byfacc = skfs_item.GetValue("byfacc"),
                        bycard = skfs_item.GetValue("bycard"),
                        card_sums = skfs_item.GetValue("card_sums"),
                        crt_date = self.GetDate,
                        crt_user = self.UserName
                    };

                    daAdvanceRetailChk.AddSkfs(db, skfs);
                }

                //刷新合计金额..
                var rtsummary = daAdvanceRetailChk.GetRetailSummany(db, add_retail.id);
                // Totals are read back only after all lines exist, and just these five are written
                // to the header. After that, one edit_status call stamps both the approval and the
                // confirmation fields with the caller's date and a comment holding the return
                // code. The customer's birthday flag is then updated using the advance order's id.
                var sln = new
                {
                    znums = rtsummary.GetValue("znums"),
                    spsums = rtsummary.GetValue("spsums"),
                    jcsums = rtsummary.GetValue("jcsums"),
                    xpsums = rtsummary.GetValue("xpsums"),
                    jpsums = rtsummary.GetValue("jpsums"),
                };
                //更新合计
                daAdvanceRetailChk.UpdateSummany(db, sln, add_retail.id);
                //审批...
                daAdvanceRetailChk.edit_status(db, new { states = (int)EnumSureStatus.不通过, chk_sure = 1, chk_userid = self.UserId, chk_user = self.UserName, chk_date = date, comment = "预售退单:" + add_retail.code, sure = 1, sure_userid = self.UserId, sure_user = self.UserName, sure_date = date, upd_datetime = self.GetDate, upd_user = self.UserName, sure_comment = "预售退单:" + add_retail.code }, new { id = add_retail.id });
                //修改该客户当天是否已生日送券
                daAdvanceRetailChk.UpdateIsBirthDay(db, id);

                #endregion

                #region 退储值款...

                // The refund request is built from the advance order's balance, way sums,
                // points-use flag and points amount, with a fixed comment. AddBalanceAndCentum
                // decides from these values which bills to create.
                var tk_info = new DbObject();
                tk_info.Add("vip_balance", queryorder.GetDecimal("vip_balance"));
                tk_info.Add("vip_waysums", queryorder.GetDecimal("vip_waysums"));
                tk_info.Add("dk_use", queryorder.GetDecimal("dk_use"));
                tk_info.Add("dk_centum", queryorder.GetDecimal("dk_centum"));
                tk_info.Add("comment", "预售退款");
                AddBalanceAndCentum(db, queryorder, tk_info);

                #endregion

                // The advance order is marked as returned last, so it changes only after
                // everything above has run in the same transaction.
                daAdvanceRetailChk.OutOrder(db, id, date, comment, self.UserName);

                //提交事务...
                db.Commit();
            }
        }

        /// <summary>
        /// 预售单据退货-更新品牌储值和积分字段 
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="obj_data">预售单据Model</param>
        /// <param name="obj_tz">退预售单-储值和积分字段</param>
        public void AddBalanceAndCentum(DbBase db, DbObject obj_data, DbObject obj_tz)
        {
            // Creates up to two refund bills on the caller's open connection, one for stored value
            // and one for points. Each is inserted unconfirmed and then updated to confirmed, and
            // a follow-up domain call runs for each. The method starts no transaction of its own.
            var daAdvanceRetailChk = new DAAdvanceRetailChk();
            var systemFormBill = new DASystemFormBill();

            #region 储值字段处理...
            // The stored-value bill is created when either amount is non-zero. Example:
            // vip_balance 0 and vip_waysums 20 still produce a bill.
            if (obj_tz.GetDecimal("vip_balance") != 0 || obj_tz.GetDecimal("vip_waysums") != 0)
            {
                // The id is generated first because GetID takes it when producing the bill number
                // for the stored-value refund form.
                string yh_ztz_id = self.NewId;
                //主表...
                var add_m_ztz = new
                {
                    id = yh_ztz_id,
                    states = 0,
                    depot_id = self.Depot_Id,
                    bill = systemFormBill.GetID(db, EnumFormType.储值充退单, self.UserId, yh_ztz_id),
                    bill_bz = 0,
                    date = self.GetDate,
                    comment = obj_tz.GetString("comment") + "储值，预售单号：" + obj_data.GetString("code"),
                    sm = obj_tz.GetString("comment"),
                    sure_comment = "该单据不允许反登帐",
                    sure_date = self.GetDate,
                    sure_user = self.UserName,
                    sure = 0,
                    sourcebill = 0
                };
                // The header starts with sure 0 and the message "该单据不允许反登帐" in sure_comment. It is
                // switched to confirmed only after its detail row exists.
                daAdvanceRetailChk.AddBalance(db, add_m_ztz);
                //明细...
                var add_d_ztz = new
                {
                    id = self.NewId,
                    single_id = add_m_ztz.id,
                    vipuser_id = obj_data.GetString("vipuser_id"),
                    money = obj_tz.GetDecimal("vip_balance"),
                    waymoney = obj_tz.GetDecimal("vip_waysums"),
                    comment = obj_tz.GetString("comment"),
                    upd_datetime = self.GetDate,
                    upd_user = self.UserName
                };
                // The detail row carries the member id and both amounts. After it, TableUpdate on
                // vip_balance sets chk_sure and sure to 1 with the current user and time, using
                // the supplied comment for both comment fields.
                daAdvanceRetailChk.AddBalanceSub(db, add_d_ztz);
                //更新储值单审核状态...
                self.TableUpdate(db, "vip_balance", new
                {
                    states = (int)EnumSureStatus.审批或执行中,
                    chk_sure = 1,
                    chk_date = self.GetDate,
                    chk_userid = self.UserId,
                    chk_user = self.UserName,
                    comment = obj_tz.GetString("comment"),  //外围审核后写的内容
                    sure = 1,
                    sure_date = self.GetDate,
                    sure_userid = self.UserId,
                    sure_user = self.UserName,
                    sure_comment = obj_tz.GetString("comment")  //外围审核后写的内容
                }, new
                {
                    id = add_m_ztz.id
                });

                //编辑记录汇总表
                var brrs = new BLRefreshSummary();
                // The summary records for this stored-value bill are refreshed only after it is
                // confirmed.
                brrs.RefreshVipBalanceRecord(db, add_m_ztz.id);

                //会员账户储值审批通过==========================================            
                //零售客户动态信息更新 - 看是否可领取优惠券
                var vipact = new BLVipAccountDomain(self.Params);
                // The member-account step for the confirmed stored-value bill runs last, after the
                // summary refresh.
                vipact.VipBalanceRecordSure(db, add_m_ztz.id);
            }
            #endregion

            #region 积分字段处理..
            // The points bill depends only on the dk_use flag, so it is created even when
            // dk_centum is zero.
            if (obj_tz.GetBoolean("dk_use"))
            {
                // A separate id is generated so the points bill gets its own number from the
                // points-consumption form type.
                string yh_ztz_id = self.NewId;

                // Unlike the stored-value header, this header has no depot_id and starts both
                // points totals at zero.
                var add_m_jfchange = new
                {
                    id = yh_ztz_id,
                    states = 0,
                    bill = systemFormBill.GetID(db, EnumFormType.积分消费单, self.UserId, yh_ztz_id),
                    bill_bz = 0,
                    date = self.GetDate,
                    comment = obj_tz.GetString("comment") + "积分，预售单号：" + obj_data.GetString("code"),
                    sm = obj_tz.GetString("comment"),
                    crt_date = self.GetDate,
                    crt_user = self.UserName,
                    sure = 0,
                    crt_jfsums = 0,
                    hx_jfsums = 0,
                    sure_comment = "该单据不允许反登帐"
                };

                // The points header is inserted unconfirmed, in the same pattern as the
                // stored-value header.
                daAdvanceRetailChk.AddCentum(db, add_m_jfchange);

                //明细...
                var add_d_jfchange = new
                {
                    id = self.NewId,
                    single_id = add_m_jfchange.id,
                    vipuser_id = obj_data.GetString("vipuser_id"),
                    crtjf = obj_tz.GetString("dk_centum"),
                    comment = obj_tz.GetString("comment"),
                    upd_datetime = self.GetDate,
                    upd_user = self.UserName
                };

                // The points amount is written into crtjf as a string read from dk_centum. After
                // insertion, TableUpdate on vip_jfchange confirms the header with the current user
                // and time.
                daAdvanceRetailChk.AddCentumSub(db, add_d_jfchange);

                //更新积分单审核状态...
                self.TableUpdate(db, "vip_jfchange", new
                {
                    states = (int)EnumSureStatus.审批或执行中,
                    chk_sure = 1,
                    chk_date = self.GetDate,
                    chk_userid = self.UserId,
                    chk_user = self.UserName,
                    comment = obj_tz.GetString("comment"),  //外围审核后写的内容
                    sure = 1,
                    sure_date = self.GetDate,
                    sure_userid = self.UserId,
                    sure_user = self.UserName,
                    sure_comment = obj_tz.GetString("comment")  //外围审核后写的内容
                }, new
                {
                    id = add_m_jfchange.id
                });

                //会员账户积分审批通过==========================================                  
                //零售客户动态信息更新 - 看是否可领取优惠券
                var vipact = new BLVipAccountDomain(self.Params);
                // The member-account step for the points bill runs only after the bill has been
                // confirmed.
                vipact.JFChangeSure(db, add_m_jfchange.id);
            }
            #endregion
        }
    }
}
