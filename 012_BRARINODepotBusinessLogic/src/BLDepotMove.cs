/*
 * Exposes API endpoints for store and warehouse transfer bills (u_move) and cross-region transfer
 * bills (u_msell): paged send and receive queries, reading editable detail, confirming and
 * cancelling receipt, and generating a difference bill from received quantities. Each endpoint
 * reads its inputs through self, opens a DbBase in a using block and hands the database work to
 * DADepotMove or to DSMove/DSMsell. Write endpoints begin a transaction on that DbBase and reach
 * Commit only if every step returns without throwing. Both difference-bill methods run the same
 * sequence: load the source bill, validate it with unSureCheckform, reject an existing difference
 * bill, stage the differences, then insert the header and detail and update the totals.
 * BLDepotMoveFields returns query-field lists, trimmed or switched by a system parameter and the
 * menu's price-view right.
 */
using System;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess.fields;
using Cloud.Public.DataAccess.system;
using BRARINO.Depot.DataAccess;
using Cloud.DataService.BusinessLogic;

namespace BRARINO.Depot.BusinessLogic
{
    [ApiAttr("店铺需求界面字段业务管理")]
    public class BLDepotMove : BaseBusiness
    {
        /// <summary>
        /// 店铺仓库调拨发货单分页查询
        /// </summary>
        [ApiAttr("business.depotmoveset.page.get", "分页查询仓店调拨发货单")]
        public CloudDataEntity QuerySet()
        {
            CloudDataEntity response = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DADepotMove da = new DADepotMove();

                DbPageTable page = new DbPageTable();

                //业务类型
                this.self.Params["filter_d_type"].Value = "0";
                // Together with the assignment above, this pins the business-type filter to "0"
                // whatever the client sent, and it also adds the same filter as a separate Items
                // entry before queryset reads the Params.
                this.self.Items.Add(new CloudParameter("filter_d_type", "0", CloudDataType.String, ""));

                page.PageIndex = self.Get("pageindex").ToInt32();

                // queryset receives the page with only PageIndex set and all request Params, and
                // the page it returns supplies both the JSON Data and RecordCount.
                page = da.queryset(db, page, self.Params);

                response.Data = page.ToJson();
                response.RecordCount = page.RecordCount;
            }
            return response;
        }

        /// <summary>
        /// 店铺仓库调拨收货单分页查询
        /// </summary>
        [ApiAttr("business.depotmoveget.page.get", "分页查询仓店调拨收货单")]
        public CloudDataEntity QueryGet()
        {
            CloudDataEntity response = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DADepotMove da = new DADepotMove();

                // Only the data-access call differs between the branches: queryget2 for menu
                // 3001019, queryget for any other menu. Page setup and response fields are
                // identical.
                if (self.MenuId == 3001019)//服务器所属单据查询
                 {
                     DbPageTable page = new DbPageTable();
                    page.PageIndex = self.Get("pageindex").ToInt32();

                    page = da.queryget2(db, page, self.Params);

                    response.Data = page.ToJson();
                    response.RecordCount = page.RecordCount;
                }
                else
                {
                    DbPageTable page = new DbPageTable();

                    page.PageIndex = self.Get("pageindex").ToInt32();

                    page = da.queryget(db, page, self.Params);

                    response.Data = page.ToJson();
                    response.RecordCount = page.RecordCount;
                }
            }
            return response;
        }

        /// <summary>
        /// 读取小店调拨单可修改的明细（原始）
        /// </summary>
        [ApiAttr("business.depotmoveget.nums.get", "读取调拨发货明细")]
        public void ReadMoveToGet()
        {
            string id = self.Get("id").Value;

            // The id is validated before GetDbBase is called, so an empty id fails before any
            // connection work starts.
            this.self.CheckStringParams("单据编号", id,true,301);//NOTNULL

            using (DbBase db = self.GetDbBase())
            {
                DADepotMove da = new DADepotMove();
                da.readSetToGet(db, id);
            }
        }

        /// <summary>
        /// 调拨收货确认
        /// </summary>
        [ApiAttr("business.depotmoveget.get.sure", "店铺调拨收货确认")]
        public void GetSure()
        {
            // The receipt id and date come from the request's DbObject, whereas UnGetsure reads
            // its id through Get.
            DbObject obj = this.self.GetDbObject;

            //调拨单编号
            this.self.CheckStringParams("收货单号", obj.GetString("id"),true, 301);

            using (DbBase db = self.GetDbBase())
            {
                DSMove ds = new DSMove(this.self.Params);
                // DSMove is built from the request Params before the transaction starts. GetSure
                // runs inside the transaction with an empty final string argument, and Commit is
                // reached only if GetSure does not throw.
                db.BeginTransaction();
                ds.GetSure(db, obj.GetString("id"), obj.GetDateTime("date"),"");
                db.Commit();
            }
        }

        /// <summary>
        /// 调拨收货取消
        /// </summary>
        [ApiAttr("business.depotmoveget.get.unsure", "取消店铺调拨收货")]
        public void UnGetsure()
        {
            var id = this.self.Get("id").Value;

            //调拨单编号
            this.self.CheckStringParams("收货单号", id, true, 301);

            using (DbBase db = self.GetDbBase())
            {
                DSMove ds = new DSMove(this.self.Params);
                db.BeginTransaction();

                // Cancelling passes the server's current date (self.GetDate) rather than a date
                // supplied by the client.
                ds.GetUnSure(db, id,this.self.GetDate, "");
                db.Commit();
            }
        }

        /// <summary>
        /// Builds a transfer difference bill from receipt quantities. The source bill must exist,
        /// be send-confirmed and received, have no difference bill yet and yield at least one
        /// difference line; otherwise a ResultException is thrown before anything is inserted into
        /// u_move.
        /// </summary>
        [ApiAttr("business.depotmoveget.cynums.add", "按收货数量生成调拨发货差异单")]
        public CloudDataEntity SetCyForm()
        {
            CloudDataEntity response = new CloudDataEntity();

            var id = this.self.Get("id").Value;

            self.CheckStringParams("单据编号", id,true, 301);//NOTNULL

            using (DbBase db = self.GetDbBase())
            {
                DADepotMove da = new DADepotMove();

                DbObject item = da.getSellBill(db, id);

                    // A missing bill, where item is null, is rejected inside unSureCheckform, so
                    // the item.GetString calls below never run on null.
                    unSureCheckform(item);

                    // This check runs before any staging, so a repeated request for the same bill
                    // fails instead of creating a second difference bill.
                    var exists = da.existsOutindetnsetcy(db, id);

                    if (exists)
                    {
                        throw new ResultException("已生成差异处理单据，不允许此操作！");
                    }

                //判断是不是 仓配的盘点差异单生成的单子
                if (this.self.MenuId == 1022007)
                    {
                        // For this menu the box id comes from the source bill's getbox_id. The box
                        // data is copied before InsertcyTemptable runs, so the staging step sees
                        // it.
                        var bid = item.GetString("getbox_id");
                        if (!da.CheckMoveBox(db, bid))
                            base.self.ShowRaiseMessage("没有录入装箱单，不允许此操作！");

                        //装箱数据写入到收货
                        da.InsertTmBoxToTmTake(db, id, bid);
                    }
                

                // The returned string is passed on to existsCy and to the style and sub inserts.
                // This staging, like the box copy above, runs before the transaction is begun.
                string s= da.InsertcyTemptable(db, id);

                if (!da.existsCy(db, s))
                {
                    throw new ResultException("不存在差异明细，不用生成差异单据！");
                }

                DASystemFormBill fb = new DASystemFormBill();
                    string bill_id = this.self.NewId;
                    // The code generated for form type 调拨发货差异 under the new bill_id is used as
                    // both the bill's code and its number.
                    string code = fb.GetID(db, EnumFormType.调拨发货差异, self.UserId, bill_id);

                    //部分信息另外获取
                    var addbill = new
                    {
                        id = bill_id,
                        status = 0,//表单状态0正常1暂存
                        code = code,
                        number = code,
                        type = "发收差异",
                        d_type = -1,
                        sell_id = id,
                        sell_code = item.GetString("code"),
                        issetmerchant_id = item.GetString("merchant_id"),
                        depot_id = item.GetString("depot_id"),
                        setdepot_id = item.GetString("setdepot_id"),
                        setmerchant_id = item.GetString("setmerchant_id"),
                        merchant_id = item.GetString("merchant_id"),
                        getsure_date = item.GetValue("getsure_date"),
                        sell_date = this.self.GetDate, //发货日期为填写日期，确定日期调整为必须入库明细时编辑提交入库
                        comment = "调拨发货单[" + item.GetString("code") + "]收货差异处理",
                        out_num = 0,
                        in_num = 0,
                        max_num = 0,
                        addmax_num = 0,
                        submax_num = 0,
                        create_time = base.self.GetDate,
                        create_merchant_id = base.self.UserId,
                        create_person_id = base.self.UserName,
                    };

                    // The header above links to the source through sell_id and sell_code and
                    // copies the depot and merchant ids from it. It sets d_type to -1, type to
                    // 发收差异 and every quantity total to 0, and updateOutsetSummanry fills those
                    // totals in after the detail rows exist.
                    db.BeginTransaction();

                    base.self.TableInsert(db, "u_move", addbill);//添加入库总表

                    // Order matters: the header row comes first, then style and sub rows keyed by
                    // addbill.id, then the summary update, which reads the rows just inserted.
                    da.insertOutsetStyle(db, s,  addbill.id);
                    da.insertOutsetSub(db, s,  addbill.id);
                    da.updateOutsetSummanry(db, addbill.id);

                    // The caller receives the generated code, not the internal bill id.
                    response.Data = addbill.code;
                    db.Commit();
                
            }
            return response;
        }

        /// <summary>
        /// 店铺仓库调拨发货单分页查询
        /// </summary>
        [ApiAttr("business.depotmovekqset.page.get", "分页查询跨区调拨发货单")]
        public CloudDataEntity QueryKQSet()
        {
            CloudDataEntity response = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DADepotMove da = new DADepotMove();
                DbPageTable page = new DbPageTable();

                //业务类型
                this.self.Params["filter_d_type"].Value = "0";
                // As in QuerySet, the business-type filter is pinned to "0" before querykqset
                // runs.
                this.self.Items.Add(new CloudParameter("filter_d_type", "0", CloudDataType.String, ""));

                page.PageIndex = self.Get("pageindex").ToInt32();

                page = da.querykqset(db, page, self.Params);

                response.Data = page.ToJson();
                response.RecordCount = page.RecordCount;
            }
            return response;
        }

        /// <summary>
        /// 获取用于显示的数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.depotmovekqset.data.item.get", "获取跨区发货单单据")]
        public CloudDataEntity QueryMsellItem()
        {
            var ds = new CloudDataEntity();
            var bid = this.self.Get("id").AsString;
            if (string.IsNullOrEmpty(bid))
            {
                base.self.ShowRaiseMessage("单据编号不允许为空！");
            }
            using (DbBase db = base.self.GetDbBase())
            {
                var da = new DADepotMove();
                //收货明细查询

                if (base.self.MenuId == 2001006)
                {
                    // For menu 2001006 the bill is read with GetMoveItem and returned at once.
                    // Leaving the using block early still disposes the DbBase. Any other menu
                    // reads the bill with GetMsellItem.
                    var item = da.GetMoveItem(db, bid);
                    ds.Data = JsonHelper.AsJson(item);
                    return ds;
                }

                var moveitem = da.GetMsellItem(db, bid);


                ds.Data = JsonHelper.AsJson(moveitem);
            }

            return ds;
        }

        /// <summary>
        /// 店铺仓库调拨收货单分页查询
        /// </summary>
        [ApiAttr("business.depotmovekqget.page.get", "分页查询跨区调拨收货单")]
        public CloudDataEntity QueryKQGet()
        {
            CloudDataEntity response = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DADepotMove da = new DADepotMove();

                DbPageTable page = new DbPageTable();

                page.PageIndex = self.Get("pageindex").ToInt32();

                // Unlike QueryKQSet, no business-type filter is forced here, so the client's
                // Params reach querykqget unchanged.
                page = da.querykqget(db, page, self.Params);

                response.Data = page.ToJson();
                response.RecordCount = page.RecordCount;
            }
            return response;
        }

        /// <summary>
        /// 读取小店调拨单可修改的明细（原始）
        /// </summary>
        [ApiAttr("business.dptmsellset.nums.get", "读取跨区调拨发货明细")]
        public void ReadMsellsetToGet()
        {
            string id = this.self.Get("id").Value;

            this.self.CheckStringParams("单据编号", id,true, 301);//NOTNULL

            using (DbBase db = this.self.GetDbBase())
            {
                DADepotMove da = new DADepotMove();
                // This is the cross-region counterpart of ReadMoveToGet, and the id is checked
                // before GetDbBase is called.
                da.readMsellsetToGet(db, id);
            }
        }

        /// <summary>
        /// 调拨收货确认
        /// </summary>
        [ApiAttr("business.dptmsellset.get.sure", "跨区调拨收货确认")]
        public void MsellGetSure()
        {
            DbObject obj = this.self.GetDbObject;

            string id = obj.GetString("id");

            //调拨单编号
            this.self.CheckStringParams("收货单号", id,true, 301);

            using (DbBase db = self.GetDbBase())
            {
                DSMsell ds = new DSMsell(this.self.Params);
                db.BeginTransaction();
                // Unlike GetSure, the client's comment is passed through rather than an empty
                // string.
                ds.GetSure(db, id, obj.GetDateTime("date"), obj.GetString("comment"));
                db.Commit();
            }
        }

        /// <summary>
        /// 调拨收货取消
        /// </summary>
        [ApiAttr("business.dptmsellset.get.unsure", "取消跨区调拨收货")]
        public void UnMsellGetsure()
        {
            var id = this.self.Get("id").Value;

            //调拨单编号
            this.self.CheckStringParams("收货单号", id,true, 301);

            using (DbBase db = self.GetDbBase())
            {
                DSMsell ds = new DSMsell(this.self.Params);
                db.BeginTransaction();
                // Mirrors UnGetsure but goes through DSMsell. The cancellation date is the
                // server's GetDate and the comment is empty.
                ds.GetUnSure(db, id, this.self.GetDate, "");
                db.Commit();
            }
        }

        /// <summary>
        /// This is the cross-region form of SetCyForm, with the same validation order and header
        /// layout. It reads the bill with getBillmsell, checks for an existing difference bill with
        /// existsMsellsetcy, has no box-data step, and writes to u_msell under form type 跨区调拨发货差异.
        /// </summary>
        [ApiAttr("business.dptmsellset.cynums.add", "按收货数量生成跨区调拨发货差异单")]
        public CloudDataEntity MsellSetCyForm()
        {
            CloudDataEntity response = new CloudDataEntity();

            string id = this.self.Get("id").Value;

            self.CheckStringParams("单据编号", id,true, 301);//NOTNULL

            using (DbBase db = self.GetDbBase())
            {
                DADepotMove da = new DADepotMove();

                DbObject item = da.getBillmsell(db, id);

                unSureCheckform(item);

                bool exists = da.existsMsellsetcy(db, id);

                if (exists)
                {
                    throw new ResultException("已生成差异处理单据，不允许此操作！");
                }


                // The string returned here goes through the same existsCy check used by SetCyForm,
                // then to the msell style and sub inserts.
                var s = da.msellCySubIntoTempTable(db, id);

                if (!da.existsCy(db, s))
                {
                    throw new ResultException("不存在差异明细，不用生成差异单据！");
                }
              

                DASystemFormBill fb = new DASystemFormBill();
                string bill_id = this.self.NewId;
                string code = fb.GetID(db, EnumFormType.跨区调拨发货差异, self.UserId, bill_id);

                //部分信息另外获取
                var addbill = new
                {
                    id = bill_id,
                    status = 0,//表单状态0正常1暂存
                    code = code,
                    number = code,
                    type = "发收差异",
                    d_type = -1,
                    sell_id = id,
                    sell_code = item.GetString("code"),
                    issetmerchant_id = item.GetString("merchant_id"),
                    depot_id = item.GetString("depot_id"),
                    setdepot_id = item.GetString("setdepot_id"),
                    setmerchant_id = item.GetString("setmerchant_id"),
                    merchant_id = item.GetString("merchant_id"),
                    getsure_date = item.GetValue("getsure_date"),
                    sell_date = this.self.GetDate, //发货日期为填写日期，确定日期调整为必须入库明细时编辑提交入库
                    comment = "跨区调拨发货单[" + item.GetString("code") + "]收货差异处理",
                    out_num = 0,
                    in_num = 0,
                    max_num = 0,
                    addmax_num = 0,
                    submax_num = 0,
                    create_time = base.self.GetDate,
                    create_merchant_id = base.self.UserId,
                    create_person_id = base.self.UserName,
                };

                // The u_msell header insert, both detail inserts and the totals update share one
                // transaction. The staging call above runs outside it.
                db.BeginTransaction();

                base.self.TableInsert(db, "u_msell", addbill);//添加入库总表

                da.insertMsellsetStyle(db,s,  addbill.id);
                da.insertMsellsetSub(db, s,  addbill.id);
                da.updateMsellsetSummanry(db, addbill.id);

                response.Data = addbill.code;
                db.Commit();

            }
            return response;
        }

        //检查单据是否存在
        private void SureCheckform(DbObject obj)
        {
            // Accepts only an existing bill whose sure flag is non-zero and whose getchk_sure is
            // not positive. For example, sure 1 with getchk_sure 0 passes, while getchk_sure 1 is
            // rejected.
            if (obj == null)
            {
                throw new ResultException("单据不存在，不允许此操作！");
            }
            //调动发货单
            if (obj.GetInt32("sure") == 0)
            {
                throw new ResultException("发货未确认，不允许此操作！");
            }
            if (obj.GetInt32("getchk_sure") > 0)
            {
                throw new ResultException("已收货，不允许此操作");
            }
        }

        //检查单据是否存在
        private void unSureCheckform(DbObject obj)
        {
            // Checks run in order, so a missing bill reports not-found before any flag is read.
            // Both sure and get_sure must be non-zero: sure 1 with get_sure 0 fails with the
            // not-received message.
            if (obj == null)
            {
                throw new ResultException("单据不存在，不允许此操作！");
            }
            //调动发货单
            if (obj.GetInt32("sure") == 0)
            {
                throw new ResultException("发货未确认，不允许此操作！");
            }
            if (obj.GetInt32("get_sure") == 0)
            {
                throw new ResultException("单据未收货，不允许此操作！");
            }
        }
    }

    [ApiAttr("店铺调拨界面字段业务管理")]
    public class BLDepotMoveFields : BaseBusiness
    {

        [ApiAttr("business.depotmoveset.qfields.get", "获取(跨区)调拨发货单查询界面字段列表")]
        public CloudDataEntity GetMoveFields()
        {
            CloudDataEntity response = new CloudDataEntity();
            DAFieldsDepotMove biz = new DAFieldsDepotMove();
            var cfe = biz.GetMoveSetqFields();
            // When system parameter P1022005 is false, the field with FieldId 190001 is removed
            // from the list before it is serialized.
            if (!this.self.SystemParams.GetBoolean("P1022005"))
            {
                //跨区调拨
                cfe.Remove(cfe.Find(j => j.FieldId == 190001));
            }

            response.Data = JsonHelper.ModelToJson(cfe);
            return response;
        }

        [ApiAttr("business.depotmoveget.qfields.get", "获取(跨区)调拨收货单查询界面字段列表")]
        public CloudDataEntity GetMoveGetFields()
        {
            CloudDataEntity response = new CloudDataEntity();
            DAFieldsDepotMove biz = new DAFieldsDepotMove();
            // The menu's byViewpirce right selects the field set through the string argument
            // "true" or "false". Both branches serialize the result the same way.
            if (this.self.GetMenuPower.byViewpirce)
            {
                response.Data = JsonHelper.ModelToJson(biz.GetMoveGetqFields("true"));
            }
            else
            {
                response.Data = JsonHelper.ModelToJson(biz.GetMoveGetqFields("false"));
            }
            return response;
        }
    }

}
