/*
 * Exposes API handlers for quota bills: paged queries, header add, edit and delete, style and
 * detail line upkeep, state changes, and batch posting through RabbitMQ. Each handler reads
 * request values through self and opens a database connection from self. SQL work goes to DAQuota
 * and state changes go to DSQuota, and writes run between BeginTransaction and Commit. Handlers
 * that change an existing bill call CheckBillStates first, and detail changes end with
 * updatesummany inside the same transaction. Batch posting has two steps: BatchSureRabbitMQ stages
 * ids and queues one message per accepted bill, and BatchSureRabbitMQDo posts a single bill id,
 * logs the result and then asks for a sell bill to be generated.
 */
using Cloud.DataService.BusinessLogic;
using Cloud.Public;
using Cloud.Public.BusinessLogic;
using Cloud.Public.BusinessLogic.form;
using Cloud.Public.BusinessLogic.RabbitMQ;
using Cloud.Public.BusinessLogic.tools;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Domain;
using Cloud.Public.Domain.business;
using Cloud.Public.Entity;
using BRARINO.Quota.DataAccess;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace BRARINO.Quota.BusinessLogic
{
    [ApiAttr("配发管理-配货业务-业务处理")]
    public class BLQuota : BaseBusiness
    {
        /// <summary>
        /// Shared paging helper for Query: only PageIndex is set from the request, and
        /// DAQuota.query receives the full parameter set for filtering, so any parameter changes
        /// must happen before this call.
        /// </summary>
        private DbPageTable QueryData()
        {
            DbPageTable page = new DbPageTable();

            using (DbBase db = self.GetDbBase())
            {
                DAQuota dao = new DAQuota();

                page.PageIndex = self.Get("pageindex").ToInt32();

                // The page returned by the data layer replaces the local one, so the caller gets
                // whatever object query builds, with its RecordCount, and not the object created
                // above.
                page = dao.query(db, page, self.Params);
            }

            return page;
        }

        /// <summary>
        /// Same flow as QueryData but calls dao.query2; it is used only by QueryTzsell.
        /// </summary>
        private DbPageTable QueryData2()
        {
            DbPageTable page = new DbPageTable();

            using (DbBase db = self.GetDbBase())
            {
                DAQuota dao = new DAQuota();

                page.PageIndex = self.Get("pageindex").ToInt32();

                page = dao.query2(db, page, self.Params);
            }

            return page;
        }

        /// <summary>
        /// Returns the DbArray that getIndentQuota builds for the bill code, serialized as JSON;
        /// the code value goes straight to the data layer with no emptiness check here.
        /// </summary>
        [ApiAttr("business.quota.indent.list.set", "按配发明细查询")]
        public CloudDataEntity GetIndentQuota()
        {
            CloudDataEntity ret = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DAQuota dao = new DAQuota();

                string code = self.Get("code").Value;

                ret.Data = JsonHelper.ModelToJson<DbArray>(dao.getIndentQuota(db, code));
            }

            return ret;
        }

        /// <summary>
        /// Pages through quota bills with filter_d_type forced to "0", whatever value the client
        /// sent.
        /// </summary>
        [ApiAttr("business.quota.page.get", "分页查询配货单")]
        public CloudDataEntity Query()
        {
            CloudDataEntity ret = new CloudDataEntity();

            // The value is written both into the existing Params entry and as a new Key item in
            // Items, so both lookups see "0" when the query runs.
            self.Params["filter_d_type"].Value = "0";
            self.Items.Add(new CloudParameter("filter_d_type", "0", CloudDataType.Key, ""));

            DbPageTable page = this.QueryData();

            ret.Data = page.ToJson();

            ret.RecordCount = page.RecordCount;

            return ret;
        }

        /// <summary>
        /// Same forced filter_d_type as Query, but paging goes through QueryData2 and dao.query2.
        /// </summary>
        [ApiAttr("business.quota.tzsell.page.get", "分页查询仓库通知发货")]
        public CloudDataEntity QueryTzsell()
        {
            CloudDataEntity ret = new CloudDataEntity();

            self.Params["filter_d_type"].Value = "0";
            self.Items.Add(new CloudParameter("filter_d_type", "0", CloudDataType.Key, ""));

            DbPageTable page = this.QueryData2();

            ret.Data = page.ToJson();

            ret.RecordCount = page.RecordCount;

            return ret;
        }

        /// <summary>
        /// Closes a bill: the id must not be empty, then DSQuota.OvSure runs inside its own
        /// transaction built from the current request parameters.
        /// </summary>
        [ApiAttr("business.quota.ovsure.set", "配货单结案")]
        public void OvSure()
        {
            string id = self.Get("id").Value;

            self.VarIsEmpty("配货单号", id);

            using (DbBase db = self.GetDbBase())
            {
                DSQuota ds = new DSQuota(self.Params);

                db.BeginTransaction();

                ds.OvSure(db, id);

                //提交事务
                db.Commit();
            }
        }

        /// <summary>
        /// Returns the style rows of one bill as a JSON DataTable; the id is checked before
        /// querystyle runs.
        /// </summary>
        [ApiAttr("business.quota.style.get", "查询配货单款式明细")]
        public CloudDataEntity QueryStyle()
        {
            CloudDataEntity ret = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                string id = self.Get("id").Value;

                self.CheckStringParams("id", id);

                DAQuota dao = new DAQuota();

                DataTable dt = dao.querystyle(db, id);

                ret.Data = JsonHelper.ModelToJson<DataTable>(dt);
            }

            return ret;
        }

        /// <summary>
        /// Returns the detail quantity rows for one style id, not for a bill code, as a JSON
        /// DataTable.
        /// </summary>
        [ApiAttr("business.quota.sub.get", "查询配货单明细数量")]
        public CloudDataEntity QuerySub()
        {
            CloudDataEntity ret = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DAQuota dao = new DAQuota();

                string id = self.Get("id").Value;

                self.CheckStringParams("款式id", id);

                ret.Data = JsonHelper.ModelToJson<DataTable>(dao.querysub(db, id));
            }

            return ret;
        }

        /// <summary>
        /// Creates a bill header and returns its generated bill code in Data.
        /// </summary>
        [ApiAttr("business.quota.item.add", "新增配货单")]
        public CloudDataEntity Add()
        {
            CloudDataEntity ret = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DAQuota dao = new DAQuota();

                DbObject item = self.GetDbObject;

                DASystemFormBill dasb = new DASystemFormBill();

                // d_type is read as an integer so it is stored as a number and not passed through
                // as a raw value.
                int d_type = item.GetInt32("d_type");

                // The bill code comes from DASystemFormBill for the Quota form type, keyed by the
                // current user and the incoming id; it is requested before any of the checks
                // below.
                string code = dasb.GetID(db, EnumFormType.Quota, self.UserId, item.GetString("id"));

                // Header snapshot passed to dao.add. Status flags chk_sure, sure and chk_re always
                // start at 0, cr_date and date both take the server date, and user fields come
                // from the session and not from the request.
                var formItem = new
                {
                    id = item.GetString("id"),
                    states = item.GetValue("states"),
                    code = code,
                    bill = item.GetValue("bill"),
                    cz_id = item.GetValue("cz_id"),
                    cz_code = item.GetValue("cz_code"),
                    selltype = item.GetValue("selltype"),
                    salestype=item.GetValue("salestype"),
                    d_type = d_type,
                    setmerchant_id = item.GetString("setmerchant_id"),
                    setdepot_id = item.GetString("setdepot_id"),
                    depot_id = item.GetString("depot_id"),
                    merchant_id = item.GetString("merchant_id"),
                    set_date = item.GetValue("set_date"),
                    get_date = item.GetValue("get_date"),
                    cr_date = self.GetDate,
                    comment= item.GetValue("comment"),
                    backrate = item.GetValue("backrate"),
                    backdate= item.GetValue("backdate"),
                    chk_sure = 0,
                    sure = 0,
                    chk_re = 0,
                    date = self.GetDate,
                    user_id = self.UserId,
                    user_name = self.UserName,
                    comment1 = item.GetValue("comment1")
                };

                // Only when system parameter P1005004 is on, the sending depot is checked with
                // CheckDepotForStore, and a message is raised when that check returns false.
                if (self.SystemParams.GetBoolean("P1005004"))
                {
                    DSFormPublic ds = new DSFormPublic();
                    if (!ds.CheckDepotForStore(db, formItem.setdepot_id))
                    {
                        self.ShowRaiseMessage("发货地不能为店铺！");
                    }
                }

                // These checks run after the code has been generated and the depot check has run,
                // so an empty depot_id is reported only here.
                self.CheckStringParams("id", formItem.id);

                self.CheckStringParams("单据编号", code);

                self.CheckStringParams("店铺", formItem.depot_id);

                self.CheckStringParams("发货仓库", formItem.setdepot_id);

                // add runs with no explicit transaction, unlike the detail and delete handlers.
                dao.add(db, formItem);

                ret.Data = formItem.code;
            }

            return ret;
        }

        /// <summary>
        /// Updates the editable header fields of an existing bill. The id comes from the posted
        /// object, and CheckBillStates runs before any value is read.
        /// </summary>
        [ApiAttr("business.quota.item.edit", "编辑配货单")]
        public void Edit()
        {
            using (DbBase db = self.GetDbBase())
            {
                DAQuota dao = new DAQuota();

                DbObject item = self.GetDbObject;

                string id = item.GetString("id");

                self.CheckStringParams("单据编号", id);

                BLFormCheckPublic hk1 = new BLFormCheckPublic(self.Params);

                hk1.CheckBillStates(db, id);

                // Leaves out code, states, the status flags, cr_date and user_id, so an edit never
                // changes them; date and user_name are refreshed from the session.
                var formItem = new
                {
                    bill = item.GetValue("bill"),
                    selltype = item.GetValue("selltype"),
                    salestype=item.GetValue("salestype"),
                    setmerchant_id = item.GetString("setmerchant_id"),
                    setdepot_id = item.GetString("setdepot_id"),
                    depot_id = item.GetString("depot_id"),
                    merchant_id = item.GetString("merchant_id"),
                    set_date = item.GetValue("set_date"),
                    get_date = item.GetValue("get_date"),
                    comment = item.GetValue("comment"),
                    backrate = item.GetValue("backrate"),
                    backdate = item.GetValue("backdate"),
                    date = self.GetDate,
                    user_name = self.UserName,
                    comment1 = item.GetValue("comment1")
                };

                // Same P1005004 depot check as Add, applied to the new sending depot.
                if (self.SystemParams.GetBoolean("P1005004"))
                {
                    DSFormPublic ds = new DSFormPublic();
                    if (!ds.CheckDepotForStore(db, formItem.setdepot_id))
                    {
                        self.ShowRaiseMessage("发货地不能为店铺！");
                    }
                }



                self.CheckStringParams("单据编号", id);

                self.CheckStringParams("店铺编号", formItem.depot_id);

                self.CheckStringParams("发货仓库", formItem.setdepot_id);


                // edit runs without BeginTransaction, like Add.
                dao.edit(db, formItem, id);
            }
        }

        /// <summary>
        /// Deletes a single bill after the state check and the temporary credit check.
        /// </summary>
        [ApiAttr("business.quota.item.del", "删除配货单")]
        public void Del()
        {
            using (DbBase db = self.GetDbBase())
            {
                string id = self.Get("id").Value;

                self.CheckStringParams("单据编号", id);

                BLFormCheckPublic hk = new BLFormCheckPublic(self.Params);

                hk.CheckBillStates(db, id);

                DAQuota dao = new DAQuota();

                // getQuotaSp loads any temporary credit record linked to the bill; an empty result
                // skips both checks.
                DbObject itemSp = dao.getQuotaSp(db, id);

                if (!itemSp.IsEmpty())
                {
                    // A linked record with chk_sure 0 blocks deletion. Once chk_sure is non-zero,
                    // deletion is still blocked while end_date is today or later: an end_date of
                    // today blocks, and yesterday's end_date lets the delete continue.
                    if (itemSp.GetInt32("chk_sure") == 0)
                    {
                        self.ShowRaiseMessage("已申请临时信誉额度，不允许删除单据！");
                    }
                    else
                    {
                        // Only the date parts are compared, so the time of day on end_date and on
                        // the server clock has no effect.
                        if (itemSp.GetDateTime("end_date").Date >= DateTime.Now.Date)
                        {
                            self.ShowRaiseMessage("已申请临时信誉未过期，不允许删除单据！");
                        }
                    }
                }

                db.BeginTransaction();

                // The Quota form type is passed as its integer value so the data layer can scope
                // the delete to this form type.
                dao.del(db, id, (int)EnumFormType.Quota);

                //提交事务
                db.Commit();
            }
        }

        /// <summary>
        /// Replaces one style row and all its detail rows in a single SQL batch, then recalculates
        /// the bill summary, all in one transaction.
        /// </summary>
        [ApiAttr("business.quota.sub.save", "保存配货单明细表")]
        public void SaveSub()
        {
            using (DbBase db = self.GetDbBase())
            {
                // data_style holds one style object whose id is the style row key; data_sub is a
                // JSON array of detail lines for that style.
                DbObject itemstyle = JsonHelper.JsonToDbObject(self.Get("data_style").Value);

                DbArray array = JsonHelper.JsonToDbArray(self.Get("data_sub").Value);

                string styleid = itemstyle.GetString("id");

                self.CheckStringParams("款式明细", styleid);

                string code = self.Get("code").Value;

                self.CheckStringParams("单据编号", code);

                BLFormCheckPublic hk = new BLFormCheckPublic(self.Params);

                hk.CheckBillStates(db, code);

                DAQuota dao = new DAQuota();

                db.BeginTransaction();

                // The whole statement is built as one string and sent with one Execute call, so
                // the deletes and inserts run together on the open transaction.
                StringBuilder sb = new StringBuilder();


                //先删除再新增
                sb.AppendLine(@"delete from u_quotastyle where id=@id;
delete from u_quotasub where code = @code and style_code=@id;");

                //单表插入
                sb.AppendLine(@"insert into u_quotastyle(id,code,boxid,style_id,x_price,discount,s_price,nums,j_price,j_cost,comment)
values(@id,@code,@boxid,@style_id,@x_price,@discount,@s_price,@nums,@j_price,@j_cost,@comment);");

                //子表插入
                foreach (DbObject item in array)
                {
                    // A clothing_id of "0" or an empty string means the item code was not found,
                    // and a message is raised for that line.
                    if (item.GetString("clothing_id").Equals("0") || item.GetString("clothing_id").Equals(""))
                    {
                        self.ShowRaiseMessage("未找到此货号，请重新输入！");
                    }

                    // Each detail insert gets a fresh NewId, embeds clothing_id as a literal with
                    // single quotes doubled, and embeds nums as an integer. The remaining columns
                    // bind to the style's parameters, so every line shares the style prices and
                    // comment. For example, two lines give two deletes, one style insert and two
                    // detail inserts.
                    sb.AppendLine($@"insert into u_quotasub(id,code,style_code,clothing_id,
nums,j_cost,j_price,x_price,discount,s_price,comment)values(
'{self.NewId}',@code,@style_code,'{item.GetString("clothing_id").Replace("'", "''")}',{item.GetInt32("nums")},@j_cost,@j_price,@x_price,@discount,@s_price,@comment);");
                }

                // id and style_code both carry styleid, because the delete and the style insert
                // use @id while the detail inserts use @style_code.
                db.Execute(sb.ToString(), new
                {
                    code = code,
                    id = styleid,
                    style_code = styleid,
                    boxid = itemstyle.GetString("boxid"),
                    style_id = itemstyle.GetString("style_id"),
                    x_price = itemstyle.GetValue("x_price"),
                    discount = itemstyle.GetValue("discount"),
                    s_price = itemstyle.GetValue("s_price"),
                    nums = itemstyle.GetValue("nums"),
                    j_price = itemstyle.GetValue("j_price"),
                    j_cost = itemstyle.GetValue("j_cost"),
                    comment = itemstyle.GetString("comment")
                });

                // Runs after the batch inside the same transaction, so the bill totals are
                // recomputed from the rows just written.
                dao.updatesummany(db, code);

                //提交事务
                db.Commit();
            }
        }

        /// <summary>
        /// Deletes one style detail by id and recalculates the bill totals in the same transaction.
        /// </summary>
        [ApiAttr("business.quota.sub.del", "删除配货单明细表")]
        public void DelSub()
        {
            using (DbBase db = self.GetDbBase())
            {
                DAQuota dao = new DAQuota();

                string id = self.Get("id").Value;

                self.CheckStringParams("款式明细", id);

                string code = self.Get("code").Value;

                self.CheckStringParams("单据编号", code);

                BLFormCheckPublic hk = new BLFormCheckPublic(self.Params);

                hk.CheckBillStates(db, code);

                self.CheckStringParams("id", id);

                db.BeginTransaction();

                dao.delsub(db, id);

                dao.updatesummany(db, code);

                //提交事务
                db.Commit();
            }
        }

        /// <summary>
        /// Updates the price, discount, cost and comment of one style detail, then recalculates the
        /// bill totals; nums is not part of this update.
        /// </summary>
        [ApiAttr("business.quota.sub.edit", "编辑配货单明细")]
        public void EditSub()
        {
            using (DbBase db = self.GetDbBase())
            {
                DAQuota dao = new DAQuota();

                DbObject item = self.GetDbObject;

                string id = item.GetString("id");

                self.CheckStringParams("款式明细", id);

                string code = self.Get("code").Value;

                self.CheckStringParams("单据编号", code);

                BLFormCheckPublic hk = new BLFormCheckPublic(self.Params);

                hk.CheckBillStates(db, code);

                var formItem = new
                {
                    x_price = item.GetValue("x_price"),
                    discount = item.GetValue("discount"),
                    s_price = item.GetValue("s_price"),
                    j_price = item.GetValue("j_price"),
                    j_cost = item.GetValue("j_cost"),
                    comment = item.GetValue("comment")
                };

                db.BeginTransaction();

                dao.editsub(db, formItem, id);

                dao.updatesummany(db, code);

                //提交事务
                db.Commit();
            }
        }

        /// <summary>
        /// Changes a bill's state according to the states code: 1 runs ChkSure, 2 runs Sure, 3 runs
        /// UnChksure and 4 runs Unsure.
        /// </summary>
        [ApiAttr("business.quota.states.edit", "编辑配货单状态")]
        public void EditStates()
        {
            using (DbBase db = self.GetDbBase())
            {
                DbObject item = self.GetDbObject;

                string id = item.GetString("id");

                // date and comment are used only by ChkSure and Sure; the reverse operations take
                // the id alone.
                DateTime date = item.GetDateTime("date");

                string comment = item.GetString("comment");

                int states = item.GetInt32("states");

                self.CheckIntParams("状态", states);

                self.CheckStringParams("单据编号", id);

                db.BeginTransaction();

                DSQuota ds = new DSQuota(self.Params);

                // Code 0 and any value outside 1 to 4 do nothing, but the empty transaction is
                // still opened and committed.
                switch (states)
                {
                    case 0:
                        break;
                    case 1:
                        ds.ChkSure(db, id, date, comment);
                        break;
                    case 2:
                        ds.Sure(db, id, date, comment);
                        break;
                    case 3:
                        ds.UnChksure(db, id);
                        break;
                    case 4:
                        ds.Unsure(db, id);
                        break;
                    default:
                        break;
                }

                //提交事务
                db.Commit();
            }
        }

        /// <summary>
        /// Deletes detail rows for one style and colour selection of a bill. Here the bill code
        /// arrives in the "id" parameter, and style and colour come from tb_styleid and tb_colorid
        /// in the posted object.
        /// </summary>
        [ApiAttr("business.quota.dimen.del", "配货单二维明细删除")]
        public void DelDimenSub()
        {
            using (DbBase db = self.GetDbBase())
            {
                DAQuota dao = new DAQuota();

                string code = self.Get("id").Value;

                self.CheckStringParams("单据编号", code);

                BLFormCheckPublic hk = new BLFormCheckPublic(self.Params);

                hk.CheckBillStates(db, code);

                DbObject item = self.GetDbObject;

                string styleid = item.GetString("tb_styleid");

                string colorids = item.GetString("tb_colorid");

                self.CheckStringParams("款式编号", styleid);

                self.CheckStringParams("颜色编号", colorids);

                db.BeginTransaction();

                // The order matters inside the transaction: detail rows go first, then updatestyle
                // refreshes that style's row, then updatesummany recalculates the bill, so each
                // step reads what the step before it left.
                dao.deldimensub(db, code, styleid, colorids);

                dao.updatestyle(db, code, styleid);

                dao.updatesummany(db, code);

                //提交事务
                db.Commit();
            }
        }

        /// <summary>
        /// Deletes several bills in one transaction. Unlike Del, it does not call CheckBillStates
        /// or check temporary credit records.
        /// </summary>
        [ApiAttr("business.quota.batch.item.del", "批量删除配货单")]
        public void BatchDel()
        {
            using (DbBase db = self.GetDbBase())
            {
                DbArray array = JsonHelper.JsonToDbArray(self.Get("id").Value);

                // Joins the id field of every element with "','"; for ids a and b this gives
                // a','b, which batchdel receives as one string.
                string idsstr = sfStringHelper.GetArrayJoinStr(array, "id", "','");

                self.CheckStringParams("单据编号", idsstr);

                DAQuota dao = new DAQuota();

                db.BeginTransaction();

                dao.batchdel(db, idsstr, (int)EnumFormType.Quota);

                //提交事务
                db.Commit();
            }
        }

        /// <summary>
        /// Queues posting messages for a list of bill ids and reports how many were queued.
        /// </summary>
        [ApiAttr("business.quota.batch.sure.rabbitmq", "投递配货单登账消息")]
        public CloudDataEntity BatchSureRabbitMQ()
        {
            CloudDataEntity ret = new CloudDataEntity();

            DAQuota dao = new DAQuota();

            DbArray array = JsonHelper.JsonToDbArray(self.Get("ids").Value);

            // Both P1001100 and P1001150 must be on; if either one is off, a message is raised.
            if (!SystemParams.GetBoolean("P1001100") || !SystemParams.GetBoolean("P1001150"))//检查参数
            {
                self.ShowRaiseMessage("参数未配置，暂不支持此功能，请联系系统管理员！");
            }

            //临时表id
            string tmpTable = string.Empty;

            // The ids JSON is loaded into a DataTable and written to a temporary table on the
            // DbTemp database; only the table name crosses into the main database step below.
            using (DbFactory db = self.GetDbTemp())
            {
                tmpTable = GetTMPtable(db,
                    JsonHelper.JsonToModel<DataTable>(self.Get("ids").Value));
            }

            using (DbBase db = self.GetDbBase())
            {
                //只插入要投递的单据
                DbArray okarray = dao.InsertAndQueryOKItems(db, tmpTable, "u_quota", "3.批量配货单登账", self.UserId, self.UserName);

                foreach (DbObject item in okarray)
                {
                    // date and comment are written into the shared request parameters before each
                    // send, so each message carries the current server time and that bill's
                    // comment.
                    self.Params.Set("date", self.GetDate.ToString("yyyy-MM-dd HH:mm:ss"));

                    self.Params.Set("comment", item.GetString("comment"));

                    // The JSON round trip turns the parameters into a separate CloudParamEntity,
                    // so later Params.Set calls in this loop do not change messages already handed
                    // over; bill_id is passed as the message's id value.
                    ProducterHelper.SendRabbitMQ(
                       JsonHelper.JsonToModel<CloudParamEntity>(JsonHelper.ModelToJson<CloudParamEntity>(self.Params)),
                        EnumProducterType.quotaharvest,
                        item.GetString("bill_id"),
                        null, "id");
                }

                ret.MessageInfo = string.Format("已排队 {0} 张单据到系统后台运行，请稍后查询配货单登账情况。",
                    okarray.Count.ToString());
            }

            return ret;
        }

        /// <summary>
        /// Posts one quota bill and then generates its sell bill, logging each stage. Every
        /// failure, including one after the commit, is caught and logged, and ret is returned
        /// empty.
        /// </summary>
        [ApiAttr("business.rabbitMQ.quotasure.do", "登帐配货单+生成发货单")]
        public CloudDataEntity BatchSureRabbitMQDo()
        {
            CloudDataEntity ret = new CloudDataEntity();

            string idsstr = self.Get("ids").Value;

            try
            {
                DAQuota dao = new DAQuota();

                using (DbBase db = self.GetDbBase())
                {
                    // ids holds a single bill id here, and that id is used for every lookup and
                    // for the log entries.
                    string id = idsstr;

                    self.CheckStringParams("单据编号", id);

                    DbArray array = dao.getQuotaSub(db, id);

                    DbObject item = dao.getItem(db, id);

                    // These use ResultException directly, so a missing bill or empty details end
                    // up in the failure log below.
                    if (item.IsEmpty())
                    {
                        throw new ResultException("单据不存在！");
                    }

                    if (array.IsEmpty())
                    {
                        throw new ResultException("单据明细为空！");
                    }

                    BLFormCheckCommon bl = new BLFormCheckCommon(self.Params);

                    //检查是否锁定日期
                    bl.CheckLockzmDate(db, item.GetString("setdepot_id"), self.Get("date").AsDateTime);

                    //销售，发货检查
                    FormCheckCommon filter = bl.GetQuota(db, id);
                    // A non-zero tag from GetQuota means the sales or shipping check failed, and
                    // tagMsg is raised as the message.
                    if (filter.tag != 0)
                    {
                        self.ShowRaiseMessage(filter.tagMsg);
                    }

                    //开始事务处理
                    db.BeginTransaction();

                    DSQuota ds = new DSQuota(self.Params);

                    //结算日期
                    //结算备注
                    ds.Sure(db, id, self.Get("date").ToDateTime(), self.Get("comment").Value);

                    //提交事务
                    db.Commit();

                    //成功
                    var bl2 = new
                    {
                        typename = "u_quota",
                        id = self.NewId,
                        msg = "排队登账成功[" + self.GetDate.ToString("yyyy-MM-dd HH:mm:ss") + "] ",
                        cr_date = self.GetDate,
                        up_date = self.GetDate,
                        method = "3.批量配货单登账",
                        user_id = self.UserId,
                        cr_user = self.UserName,
                        states = (int)EnumRabbitMQSolveStates.success,
                        bill_id = idsstr,
                        bill_code = item.GetString("code")
                    };
                    // Logs the success of the posting stage against the bill id, with the detail
                    // rows attached.
                    ProducterHelper.BatchBillOpeLogger(bl2.typename, bl2.bill_id, bl2.cr_user, bl2.msg,
                        bl2.states, "", "", "", array);

                    //自动生成发货单
                    //发货单数据
                    PostHelper ph = new PostHelper();

                    // filter_ref_sub "1" is sent along with the bill id to the
                    // business.quotarz.quotatosell.ref API, which runs through PostHelper against
                    // the same request context.
                    ph.AddItem("id", idsstr);
                    ph.AddItem("filter_ref_sub", "1");

                    ph.Invoke(self, "business.quotarz.quotatosell.ref");

                    //成功
                    var bl3 = new
                    {
                        typename = "u_quota",
                        id = self.NewId,
                        msg = "排队生成发货单成功[" + self.GetDate.ToString("yyyy-MM-dd HH:mm:ss") + "] ",
                        cr_date = self.GetDate,
                        up_date = self.GetDate,
                        method = "3.批量配货单登账",
                        user_id = self.UserId,
                        cr_user = self.UserName,
                        states = (int)EnumRabbitMQSolveStates.emptyArray,
                        bill_id = idsstr,
                        bill_code = item.GetString("code")
                    };
                    // The second log entry uses the emptyArray state value for the generation
                    // stage.
                    ProducterHelper.BatchBillOpeLogger(bl3.typename, bl3.bill_id, bl3.cr_user, bl3.msg, bl3.states,
                    "", "", "", array);
                }
            }
            catch (Exception e)
            {
                //失败退出，仅1条记录
                var bl = new
                {
                    typename = "u_quota",
                    id = self.NewId,
                    msg = "失败[" + self.GetDate.ToString("yyyy-MM-dd HH:mm:ss") + "][" + e.Message + "] ",
                    cr_date = self.GetDate,
                    up_date = self.GetDate,
                    method = "3.批量配货单登账",
                    user_id = self.UserId,
                    cr_user = self.UserName,
                    states = (int)EnumRabbitMQSolveStates.failure,
                    bill_id = idsstr
                };
                // Exactly one failure entry is written, holding the exception message. Here the
                // entry object itself is passed where the detail array goes in the success logs,
                // and bill_code is left out because the bill may not have loaded.
                ProducterHelper.BatchBillOpeLogger(bl.typename, bl.bill_id, bl.cr_user, bl.msg, bl.states,
                        "", "", "", bl);
            }


            return ret;
        }


        /// <summary>
        /// Fills a report temp table with the requirement and distribution figures for one bill and
        /// returns, in Data, the SELECT statement that reads it, not the rows.
        /// </summary>
        [ApiAttr("business.quota.indent.list.supplement", "查看需求单配发情况表")]
        public CloudDataEntity GetIndentQuotasub()
        {
            using (DbReport db = self.GetDbReport())
            {
                CloudDataEntity ret = new CloudDataEntity();

                DAQuota dao = new DAQuota();

                string tableName = self.GetTempTable;

                // The bill id is read from a JSON object in the data parameter, not from a plain
                // id parameter.
                DbObject item = JsonHelper.JsonToDbObject(self.Get("data").Value);

                string id = item.GetString("id");

                self.CheckStringParams("单据编号", id);

                dao.getIndentrepairQuota(db, id, tableName);

                ret.Data = string.Format("select * from {0};", tableName);

                return ret;
            }
        }

        /// <summary>
        /// Returns the column definitions for that report: each entry has a numeric field id,
        /// column name, caption and width, and the quantity columns pass "SUM" as their last
        /// argument.
        /// </summary>
        [ApiAttr("business.quota.indent.listfield.supplement", "查看需求单配发情况表-字段")]
        public CloudDataEntity GetIndentQuotasubFilter()
        {
            CloudDataEntity ret = new CloudDataEntity();

            List<CloudFieldEntity> cloudFieldEntities = new List<CloudFieldEntity>();

            cloudFieldEntities.AddRange(new CloudFieldEntity[]{
            new CloudFieldEntity(101000, "st_bd", "波段", 80),
            new CloudFieldEntity(101001, "clothingid", "货号", 160),
            new CloudFieldEntity(101002, "styleid", "款式编号", 100),
            new CloudFieldEntity(101003, "style_name", "款式名称", 100),
            new CloudFieldEntity(101004, "colorid", "颜色", 80),
            new CloudFieldEntity(101005, "color_name", "颜色名称", 80),
           new CloudFieldEntity(101007, "sizeid", "尺码", 80),
            new CloudFieldEntity(101008, "size_name", "尺码名称", 80),
                     new CloudFieldEntity(101009, "nums", "需求", 60,  "", "SUM"),
                    new CloudFieldEntity(101010, "phnum", "已配", 60,  "", "SUM"),
                     new CloudFieldEntity(101011, "phcy", "配需差", 60,  "", "SUM"),
                     new CloudFieldEntity(101012, "fhnum", "已发", 100,  "", "SUM"),
                     new CloudFieldEntity(101013, "fhcy", "需发差", 60,  "", "SUM"),
                     new CloudFieldEntity(101014, "i_num", "本单明细", 60,  "", "SUM"),
                     new CloudFieldEntity(101015, "k_num", "库存", 60,  "", "SUM"),
                     new CloudFieldEntity(101016, "p_num", "可配",80,  "",  "SUM"),

            new CloudFieldEntity(101017, "getk_num", "店铺库存", 80,  "", "SUM"),
              new CloudFieldEntity(101018, "getzt_num", "店铺在途", 80,  "", "SUM"),
            new CloudFieldEntity(101019, "getxs_num", "店铺销售", 80,  "",  "SUM"),
        });

            ret.Data = JsonHelper.ModelToJson(cloudFieldEntities);

            return ret;
        }

        /// <summary>
        /// Like GetIndentQuota but also passes the check parameter to getIndentQuotaP.
        /// </summary>
        [ApiAttr("business.quota.indent.plugin.get", "插件-按配发明细查询")]
        public CloudDataEntity GetIndentQuotaP()
        {
            CloudDataEntity ret = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DAQuota dao = new DAQuota();

                string code = self.Get("code").Value;

                string check = self.Get("check").Value;

                ret.Data = JsonHelper.ModelToJson<DbArray>(dao.getIndentQuotaP(db, code, check));
            }

            return ret;
        }

        #region 临时数据表相关

        /// <summary>
        /// 写入临时表数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="dt"></param>
        /// <returns></returns>
        private string GetTMPtable(DbFactory db, DataTable dt)
        {
            // Creates a staging table whose columns match the DataTable, bulk-loads the rows into
            // it and returns the table name.
            DAQuota dao = new DAQuota();

            string tmpcol = string.Empty;

            for (int i = 0; i < dt.Columns.Count; i++)
            {
                // Every column becomes VARCHAR(333), and any ] in its name is doubled so the
                // bracketed name stays intact. Columns id and x give "[id] VARCHAR(333),[x]
                // VARCHAR(333),", and the trailing comma is passed on to CreateTMP unchanged.
                tmpcol += "[" + dt.Columns[i].ColumnName.Replace("]", "]]") + "] VARCHAR(333),";
            }

            string tempTable = dao.CreateTMP(db, tmpcol);

            // The bulk copy opens its own connection from the DbTemp configuration value and does
            // not use db, so the table CreateTMP created must be reachable under that connection
            // string.
            using (SqlBulkCopy bulkCopy = new SqlBulkCopy(ConfigHelper.GetValue("DbTemp")))
            {
                // Rows are sent in batches of 100, so 250 ids go over in three batches.
                bulkCopy.BatchSize = 100;
                bulkCopy.DestinationTableName = tempTable;
                bulkCopy.WriteToServer(dt);
            }

            return tempTable;
        }

        #endregion
    }
}
