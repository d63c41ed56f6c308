/*
 * Serves the API endpoints for store shipment receipts: paged queries, confirming and cancelling
 * receipt of single and merged shipments, copying shipped quantities into scan quantities, and
 * building discrepancy adjustment documents from receipt gaps. Each endpoint reads request values
 * through self, opens a DbBase in a using block, and hands the data work to DADepotSell, DSSell
 * and DSSellJh. Write endpoints begin a transaction and commit only after every step has returned.
 * Merged-shipment endpoints first act on the merged header through DSSellJh, then repeat the
 * single-document DSSell call for each cz_id row that getSellJhList returns.
 */
using System;
using System.Text;
using System.Threading.Tasks;

using System.Data;

using Cloud.Public;
using Cloud.Public.BusinessLogic; 
using Cloud.Public.BusinessLogic.tools;
using Cloud.Public.DataAccess;
using Cloud.Public.DataAccess.fields;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;

using Cloud.DataService.BusinessLogic;

using BRARINO.Depot.DataAccess;

namespace BRARINO.Depot.BusinessLogic
{
    /// <summary>
    /// Every endpoint gets its parameters, menu id, system parameters, user and database connection
    /// through self.
    /// </summary>
    [ApiAttr("店铺发货收货业务")]
    public class BLDepotSell : BaseBusiness
    {
        [ApiAttr("business.depotsell.page.get", "分页查询发货收货单")]
        public CloudDataEntity Query()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DADepotSell d = new DADepotSell();
                DbPageTable p = new DbPageTable();
                p.PageIndex = self.Get("pageindex").ToInt32();
                //发货单或发差异界面点关联查询的页面，还是用原页面的查询
                if (self.MenuId==3001031)
                {
                    p = d.query2(db, p, self.Params);
                } else
                    p = d.query(db, p, self.Params);
                result.Data = p.ToJson();
                result.RecordCount = p.RecordCount;
            }
            return result;
        }

        //取消店铺收货
        [ApiAttr("business.depotsell.unsure.get", "取消店铺发货收货")]
        public void UnGetsure()
        {
            // Cancels receipt of one document in its own transaction, passing true as the last
            // GetUnSure argument, whereas UnSelljhGetsure passes false for each member document.
            string code = self.Get("id").Value;
            // The id is validated before any connection is opened.
            self.CheckStringParams("收货单号", code, true, 301);
            using (DbBase db = self.GetDbBase())
            {
                DSSell ds = new DSSell(self.Params);
                db.BeginTransaction();
                ds.GetUnSure(db, code, self.GetDate, "", true); 
                db.Commit();
            }
        }

        //取消店铺合并收货.入口界面是合并发货单
        [ApiAttr("business.depotselljh.unsure.get", "取消店铺合单收货")]
        public void UnSelljhGetsure()
        {
            string code = self.Get("id").Value;
            self.CheckStringParams("收货单号", code, true, 301);
            using (DbBase db = self.GetDbBase())
            {
                // The merged header and every member document are cancelled inside one
                // transaction, so Commit is reached only if every GetUnSure call returns.
                db.BeginTransaction();
                DSSellJh dq = new DSSellJh(self.Params);
                dq.GetUnSure(db, code, self.GetDate, "");
                //再对每张发货收货
                DSSell ds = new DSSell(self.Params);
                DADepotSell d = new DADepotSell();
                // Members are read after the header is cancelled, and each row's cz_id is passed
                // as the document code.
                DbArray list = d.getSellJhList(db, code);
                foreach (DbObject item in list)
                {
                    ds.GetUnSure(db, item.GetString("cz_id"), self.GetDate, "", false);
                }
                db.Commit();
            }
        }

        //发货单合并收货确认
        [ApiAttr("business.depotselljh.get.sure", "店铺合单收货确认")]
        public void GetSelljhSure()
        {
            //获取参数
            DbObject param = self.GetDbObject;
            // Values come from the posted object, but a matching key in self.Params overrides the
            // date and comment below.
            self.CheckStringParams("收货单号", param.GetString("id"), true, 301);
            using (DbBase db = self.GetDbBase())
            {
                db.BeginTransaction();
                //审核业务实际处理
                string code = param.GetString("id");
                DbObject para = new DbObject();
                para.Add("id", code);

                string comment = param.GetString("comment");
                DateTime dt = param.GetDateTime("date");
                // Any year below 2000, for example 1999-12-31, is treated as unset and replaced
                // with self.GetDate.
                if (dt.Year < 2000) { dt = self.GetDate; }

                // A date in self.Params is stored raw and converted by para.GetDateTime further
                // down, so dt is used only when that parameter is absent.
                if (self.Params.CheckParameter("date"))
                {
                    para.Add("date", self.Get("date").Value);
                }
                else
                {
                    para.Add("date", dt);
                }
                if (self.Params.CheckParameter("comment"))
                {
                    comment = self.Get("comment").Value;
                }
                para.Add("states", 2);//暂时强制2
                //合并发货单处理
                DADepotSell d = new DADepotSell();
                // The member list is read before the header is confirmed.
                DbArray list = d.getSellJhList(db, code);
                DSSellJh dq = new DSSellJh(self.Params);
                // The header is confirmed with an empty comment, and only member documents receive
                // the comment, each with false as the last argument.
                dq.GetSure(db, code, para.GetDateTime("date"), "");
                DSSell ds = new DSSell(self.Params);
                foreach (DbObject item in list)
                {
                    string zid = item.GetString("cz_id");
                    ds.GetSure(db, zid, para.GetDateTime("date"), comment, false);
                }
                db.Commit();
            }
        }

        //发货单确认
        [ApiAttr("business.depotsell.get.sure", "店铺发货收货确认")]
        public void GetSure()
        {
            //获取参数
            DbObject param = self.GetDbObject;
            self.CheckStringParams("收货单号", param.GetString("id"), true, 301);
            using (DbBase db = self.GetDbBase())
            {
                DADepotSell d = new DADepotSell();
                string code = param.GetString("id");

                //P1005018 是否强制按扫描数量收货 1 是 0 否
                if (self.SystemParams.GetBoolean("P1005018"))
                {
                    //发货单当做。扫描数量需大于0
                    if (self.MenuId != 2001026)
                    {
                        // The first cell of the first row is compared as text with "0"; an empty
                        // table or any other value, such as "3", lets confirmation go on.
                        DataTable dt = d.GetDnums(db, code);
                        if (dt.Rows.Count > 0)
                        {
                            if (dt.Rows[0][0].ToString() == "0")
                            {
                                throw new Exception("没有扫描数量不允许收货确认!");

                            }
                        }
                    }
                    else
                    {  
                        //周转箱收货 当做发货单 扫描数量小于1不允许收货
                        DataTable dtr = d.GetTmboxDnums(db, code);
                        // Turnover-box receipt (menu 2001026) runs the same first-cell check on
                        // GetTmboxDnums instead.
                        if (dtr.Rows.Count > 0)
                        {
                            if (dtr.Rows[0][0].ToString() == "0")
                            {
                                throw new Exception("没有扫描数量不允许收货确认!");

                            }
                        }
                    }

                }
                //审核业务实际处理
                DbObject para = new DbObject();
                para.Add("id", code);

                string comment = param.GetString("comment");
                DateTime dt1 = param.GetDateTime("date");
                // Here a year below 2000 falls back to DateTime.Now, while GetSelljhSure uses
                // self.GetDate.
                if (dt1.Year < 2000) { dt1 = DateTime.Now; }

                if (self.Params.CheckParameter("date"))
                {
                    para.Add("date", self.Get("date").Value);
                }
                else
                {
                    para.Add("date", dt1);
                }
                if (self.Params.CheckParameter("comment"))
                {
                    comment = self.Get("comment").Value;
                }
                para.Add("states", 2);//暂时强制2
                // The transaction starts only after the scan check and parameter assembly, so a
                // rejected scan check never opens one.
                db.BeginTransaction();

                DSSell ds = new DSSell(self.Params);
                ds.GetSure(db, code, para.GetDateTime("date"), comment, true);
                db.Commit();
                //更新对方发货单的收货单 
                if (self.SystemParams.GetBoolean("P1001015"))
                {   //需要输出更新数据至对方
                    // The sync runs on a background task after Commit, so the request returns
                    // without waiting and an exception inside the task does not reach the caller.
                    Task.Factory.StartNew(() =>
                    {
                        VSet_datasyncSell(code, "business.system.datasync.sellreceivestate.back");
                    });
                } 
            }
        }

        /// <summary>
        /// Builds a request whose item array holds only the id and posts it under apicode through
        /// PostHelper.
        /// </summary>
        private void VSet_datasyncSell(string id, string apicode)
        {
            DbObject par = new DbObject();
            //业务所需参数

            DbArray arr = new DbArray();
            //id
            PostHelper.AddItemsParamStr(arr, "id", id);
            CloudDataEntity2 result = PostHelper.post(self
                , PostHelper.GetJsonParamStr(self, apicode, par, arr), false);//业务执行、返回
        }

        //按合单收货数量生成退货发差异单
        [ApiAttr("business.depotselljh.cynums.add", "按合单收货数量生成退货发差异单")]
        public CloudDataEntity SetSellJhCyForm()
        {
            // Builds a discrepancy document for a merged shipment from the gap between shipped and
            // received quantities and returns the new document code in Data.
            CloudDataEntity result = new CloudDataEntity();
            //获取参数
            string code = self.Get("id").Value;
            self.CheckStringParams("发货单号", code, true, 301);

            using (DbBase db = self.GetDbBase())
            {
                DADepotSell d = new DADepotSell();
                DbObject st = d.getSelljhBill(db, code);
                // Requires the merged shipment to exist, to be shipment-confirmed and to be
                // received; otherwise a ResultException stops the call.
                unSureCheckform(st);
                //判断是否有差异数据。无则提示不需要生成。
                string tempTable = d.InsertSelljhcyTemptable(db, code);
                //判断差异就数据存在，否则报错。
                if (!d.existsCy(db, tempTable))
                {
                    // The temp table is filled and checked before any transaction, so a document
                    // with no gaps ends here without writing.
                    throw new ResultException("不存在差异明细，不用生成差异单据！");
                }
                //判断是否已经存在此单据已经生成过差异处理，防止重复生成的情况
                if (d.existsOutindetnsetcy(db, code))
                {
                    // This guard keeps a second call for the same shipment code from creating
                    // another discrepancy document.
                    throw new ResultException("已生成差异处理单据，不允许此操作！"); 
                }

                //生成差异处理单据
                DASystemFormBill dao = new DASystemFormBill();
                string id = self.NewId;
                // The form code is allocated before BeginTransaction, outside the transaction that
                // inserts the document.
                string fcode = dao.GetID(db, EnumFormType.StockOutNotify_SellCy, self.UserId, id);

                db.BeginTransaction();

                // tag stores the same shipment code that existsOutindetnsetcy receives, and
                // getsure_date is copied from the shipment record as an object.
                var otyp = new
                {
                    id = id, states = 0, code = fcode, form_code = fcode, title = "合并发收差异", direction = -1
                    , tag = code, sell_code = st.GetString("code"), merchant_id = st.GetString("merchant_id"), depot_id = st.GetString("depot_id"), setdepot_id = st.GetString("setdepot_id"), setmerchant_id = st.GetString("setmerchant_id")
                    , exec_date = self.GetDate, getsure_date = (object)st.GetValue("getsure_date"), rp_date = self.GetDate, comment = "合并发货单[" + st.GetString("code") + "]收货差异处理"
                    , tp = 0, check_s = 0, check_ss = 0, createdate = self.GetDate, createid = self.UserId, creator = self.UserName
                };
                // The header is inserted first because the style, detail and summary steps that
                // follow are keyed by otyp.id, and the summary update runs after both detail
                // inserts.
                self.TableInsert(db, "u_outindentset", otyp);
                //调整方式
                d.insertOutsetStyle(db, tempTable, otyp.id);
                //2调整明细
                d.insertOutsetSub(db, tempTable, otyp.id);
                //更新汇总的差异数据
                d.updateOutsetSummanry(db, otyp.id);
                result.Data = otyp.code;
                db.Commit();
            }

            return result;
        }


        //按收货数量生成退货发差异单
        [ApiAttr("business.depotsell.cynums.add", "按收货数量生成退货发差异单")]
        public CloudDataEntity SetCyForm()
        {
            // Same flow as SetSellJhCyForm but for a single shipment, read through getSellBill and
            // InsertcyTemptable, with its own title and comment.
            CloudDataEntity result = new CloudDataEntity();
            //获取参数
            string code = self.Get("id").Value;
            self.CheckStringParams("发货单号", code, true, 301);

            using (DbBase db = self.GetDbBase())
            {
                DADepotSell d = new DADepotSell();
                DbObject st = d.getSellBill(db, code);
                // The shipment must exist, be shipment-confirmed and be received before any gap is
                // computed.
                unSureCheckform(st);
                //判断是否有差异数据。无则提示不需要生成。
                string tempTable = d.InsertcyTemptable(db, code);
                //判断差异就数据存在，否则报错。
                if (!d.existsCy(db, tempTable))
                {
                    throw new ResultException("不存在差异明细，不用生成差异单据！");
                }
                //判断是否已经存在此单据已经生成过差异处理，防止重复生成的情况
                if (d.existsOutindetnsetcy(db, code))
                {
                    // The same duplicate guard keyed by the shipment code applies here.
                    throw new ResultException("已生成差异处理单据，不允许此操作！"); 
                }

                //生成差异处理单据
                DASystemFormBill dao = new DASystemFormBill();
                string id = self.NewId;
                string fcode = dao.GetID(db, EnumFormType.StockOutNotify_SellCy, self.UserId, id);

                db.BeginTransaction();

                var otyp = new
                {
                    id = id, states = 0, code = fcode, form_code = fcode, title = "发收差异", direction = -1
                    , tag = code, sell_code = st.GetString("code"), merchant_id = st.GetString("merchant_id"), depot_id = st.GetString("depot_id"), setdepot_id = st.GetString("setdepot_id"), setmerchant_id = st.GetString("setmerchant_id")
                    , exec_date = self.GetDate, getsure_date = (object)st.GetValue("getsure_date"), rp_date = self.GetDate, comment = "发货单[" + st.GetString("code") + "]收货差异处理"
                    , tp = 0, check_s = 0, check_ss = 0, createdate = self.GetDate, createid = self.UserId, creator = self.UserName
                };
                // Header first, then style, detail and summary rows keyed by otyp.id, all in one
                // transaction.
                self.TableInsert(db, "u_outindentset", otyp);
                //调整方式
                d.insertOutsetStyle(db, tempTable, otyp.id);
                //2调整明细
                d.insertOutsetSub(db, tempTable, otyp.id);
                //更新汇总的差异数据
                d.updateOutsetSummanry(db, otyp.id);
                result.Data = otyp.code; 
                db.Commit();
            }

            return result;
        }

        //将发货单导入生成扫描表明细2015.10 精确 读取发货数据到扫描数量
        [ApiAttr("business.depotsell.nums.get", "读取发货明细到扫描数量")]
        public void ReadSellToGet()
        {
            //获取参数
            string code = self.Get("id").Value;
            self.CheckStringParams("发货单号", code, true, 301);

            using (DbBase db = self.GetDbBase())
            {
                DADepotSell d = new DADepotSell();
                // No transaction is begun here, and readSellToget gets only the connection and
                // code.
                d.readSellToget(db, code);
            }
        }

        //将发货单导入生成扫描表明细2015.10 精确 读取合并发货单据数据到扫描数量
        [ApiAttr("business.depotselljh.nums.get", "读取合单发货明细到扫描数量")]
        public void ReadSelljhToGet()
        {
            //获取参数
            string code = self.Get("id").Value;
            self.CheckStringParams("发货单号", code, true, 301);

            using (DbBase db = self.GetDbBase())
            {
                DADepotSell d = new DADepotSell();
                // Like ReadSellToGet, this passes only the connection and the merged shipment code
                // and begins no transaction.
                d.readSelljhToget(db, code);
            }
        }

        //分页查询合单收货单
        [ApiAttr("business.depotsell.selljh.page.get", "分页查询合并收货单")]
        public CloudDataEntity QuerySelljh()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DADepotSell d = new DADepotSell();
                DbPageTable p = new DbPageTable();
                p.PageIndex = self.Get("pageindex").ToInt32();
                // Unlike Query, no menu check picks another query; queryjh always fills the page.
                p = d.queryjh(db, p, self.Params);
                result.Data = p.ToJson();
                result.RecordCount = p.RecordCount;
            }
            return result;
        }

        /// <summary>
        /// 合单发货单据检验控制
        /// </summary>
        /// <param name="obj"></param>
        private void unSureCheckform(DbObject obj)
        {
            // Checks run in the order existence, sure, get_sure; for example sure=1 and get_sure=0
            // raises the not-received message.
            if (obj == null)
            {
                throw new ResultException("发货单不存在，不允许此操作！");
            }
            if (obj.GetInt32("sure") == 0)
            {
                throw new ResultException("发货未确认，不允许此操作！");
            }
            if (obj.GetInt32("get_sure") == 0)
            {
                throw new ResultException("单据未收货，不允许此操作！");
            }
        }

        /// <summary>
        /// 发货单据检验控制
        /// </summary>
        /// <param name="obj"></param>
        private void SureCheckform(DbObject obj)
        {
            // Unlike unSureCheckform, this accepts only documents whose getchk_sure is zero, so
            // any value above zero is rejected.
            if (obj == null)
            {
                throw new ResultException("发货单不存在，不允许此操作！");
            }
            if (obj.GetInt32("sure") == 0)
            {
                throw new ResultException("发货未确认，不允许此操作！");
            }
            if (obj.GetInt32("getchk_sure") > 0)
            {
                throw new ResultException("发货单已收货，不允许此操作");
            }
        }
    }   
}
