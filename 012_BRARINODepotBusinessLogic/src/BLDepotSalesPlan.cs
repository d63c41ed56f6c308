/*
 * Serves the API endpoints for yearly depot sales-target documents. It lists the query-screen
 * fields, pages through documents, and creates or edits the header. It adds and removes depots,
 * sets the twelve monthly targets and runs the audit/post workflow. Most edits first pass through
 * proc_check_edit, which rejects documents that are missing, audited or posted. Posting and
 * reverse posting copy rows into, or delete them from, the depot plan through the data layer
 * inside one transaction. Each endpoint that reads or writes data opens its own database handle
 * from self.GetDbBase and disposes it at the end of its using block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Cloud.Public;
using BRARINO.Depot.DataAccess;

namespace BRARINO.Depot.BusinessLogic
{
    [ApiAttr("店铺业务管理-店铺销售目标-业务")]
    public class BLDepotSalesPlan : Cloud.Public.Entity.BaseBusiness
    {
        /// <summary>
        /// Builds a fixed list of field definitions and touches no database, so it returns the same
        /// JSON on every call.
        /// </summary>
        [ApiAttr("business.depotsalesplan.formfileds.get", "获取查询界面字段列表")]
        public CloudDataEntity GetformFields()
        {
            CloudDataEntity cl = new CloudDataEntity();
            List<Cloud.Public.CloudFieldEntity> clslist = new List<Cloud.Public.CloudFieldEntity>();

            clslist.AddRange(
                new CloudFieldEntity[]
                { new CloudFieldEntity(100001,"code","单据编号",165,"单据", "", true, false, 0)
                , new CloudFieldEntity(100002,"st_year","设置年份",75,"明细", "", true, false, 0)
                , new CloudFieldEntity(100003,"set_date","设置日期",80,"明细", "", true, false, 0)
                , new CloudFieldEntity(100004,"set_text","设置说明",150,"明细", "", true, false, 0)


                , new CloudFieldEntity(100012,"cr_name","制单人",80,"明细", "", true, false, 0)
                , new CloudFieldEntity(100013,"cr_date","制单时间",140,"明细", "", true, false, 0)
                , new CloudFieldEntity(100014,"chk_name","审核人",80,"明细", "", true, false, 0)
                , new CloudFieldEntity(100015,"chk_date","审核时间",140,"明细", "", true, false, 0)
                , new CloudFieldEntity(100016,"sure_name","登帐人",80,"明细", "", true, false, 0)
                , new CloudFieldEntity(100017,"sure_date","登帐时间",140,"明细", "", true, false, 0)
                , new CloudFieldEntity(100020,"comment","单据备注",277,"明细", "", true, false, 0)
                }
                );

            cl.Data = JsonHelper.ModelToJson<List<Cloud.Public.CloudFieldEntity>>(clslist);

            return cl;
        }

        /// <summary>
        /// The page index comes from self.FP and the filters from self.Params. dal.pageQuery
        /// returns the filled table, whose rows are serialized and whose RecordCount is returned
        /// beside them for client paging.
        /// </summary>
        [ApiAttr("business.dptsalesplan.page.data.get", "分页查询单据")]
        public CloudDataEntity GetQueryData()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (var db = this.self.GetDbBase())
            {
                var dal = new DADepotSalesPlan();

                // The page table is created with the current UserId before the page index is set
                // and before it is handed to the query.
                Cloud.Public.Entity.DbPageTable dptable = new Cloud.Public.Entity.DbPageTable(self.UserId);
                dptable.PageIndex = self.FP.PageIndex;
                dptable = dal.pageQuery(db, dptable, self.Params);
                entity.Data = dptable.ToJson();
                entity.RecordCount = dptable.RecordCount;

            }

            return entity;
        }

        /// <summary>
        /// Skips proc_check_edit because no document exists yet. The code comes from the
        /// "u_dpt_salesplan" numbering through GetCode before the insert, and that code, not the
        /// id, is returned to the caller.
        /// </summary>
        [ApiAttr("business.dptsalesplan.item.add", "添加单据")]
        public CloudDataEntity Add()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (var db = this.self.GetDbBase())
            {
                var dadata = new Cloud.Public.DataAccess.system.DASystemFormBill();

                string newCode = dadata.GetCode(db, "u_dpt_salesplan", self.UserId);
                var ldict = self.GetDbObject;


                // The dates and creator come from the server, not the request. chk_sure and sure
                // start at 0 so that the later edit endpoints pass proc_check_edit.
                var dic = new
                {
                    id = ldict.GetValue("id"),
                    states = ldict.GetValue("states"),
                    code = newCode,
                    st_year = ldict.GetValue("st_year"),
                    set_date = self.GetDate,
                    set_text = ldict.GetValue("set_text"),
                    cr_date = self.GetDate,
                    cr_name = self.UserName,
                    chk_sure = 0,
                    sure = 0,
                    comment = ldict.GetValue("comment"),
                    create_date = self.GetDate,
                    create_user = self.UserName


                };

                DADepotSalesPlan dal = new DADepotSalesPlan();
                dal.Add(db, dic);
                entity.Data = dic.code;
            }



            return entity;
        }

        /// <summary>
        /// Updates only the four header fields plus the modify stamp, as a single update with no
        /// explicit transaction, and returns an empty entity.
        /// </summary>
        [ApiAttr("business.dptsalesplan.item.edit", "修改单据")]
        public CloudDataEntity Edit()
        {
            CloudDataEntity entity = new CloudDataEntity();

            using (var db = this.self.GetDbBase())
            {

                var dict = this.self.GetDbObject;

                string id = dict.GetString("id");

                // Throws ResultException when the document is missing, audited or posted, so the
                // update below never runs in those cases.
                proc_check_edit(db, id);

                var dic = new
                {
                    st_year = dict.GetValue("st_year"),
                    set_date = dict.GetValue("set_date"),
                    set_text = dict.GetValue("set_text"),
                    comment = dict.GetValue("comment"),
                    modify_date = this.self.GetDate,
                    modify_user = self.UserName
                };


                DADepotSalesPlan dal = new DADepotSalesPlan();
                dal.edit(db, dic, id);




            }
            return entity;
        }

        /// <summary>
        /// Reads id from a request parameter rather than the body object. The delete runs inside a
        /// transaction that is committed only if dal.del returns.
        /// </summary>
        [ApiAttr("business.dptsalesplan.item.del", "删除单据")]
        public CloudDataEntity Del()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (var db = this.self.GetDbBase())
            {
                string id = self.Get("id").Value;

                proc_check_edit(db, id);

                DADepotSalesPlan dal = new DADepotSalesPlan();
                db.BeginTransaction();
                dal.del(db, id);
                db.Commit();

            }

            return entity;
        }


        /// <summary>
        /// The "id" parameter is used as the document code; proc_check_edit looks the document up
        /// with the same key. Which depots get added is decided by the data layer from the full
        /// self.Params.
        /// </summary>
        [ApiAttr("business.dptsales.plan.depot.add", "添加店铺")]
        public void AddDepot()
        {
            using (var db = this.self.GetDbBase())
            {
                string code = self.Get("id").Value;
                proc_check_edit(db, code);

                DADepotSalesPlan dal = new DADepotSalesPlan();
                dal.addDepot(db, code, self.Params);

            }
        }



        /// <summary>
        /// Takes the document key from the body field "code" and removes the single depot row
        /// matching that code and depot_id.
        /// </summary>
        [ApiAttr("business.dptsales.plan.depot.item.del", "移除店铺")]
        public void DelDepotItem()
        {
            using (var db = this.self.GetDbBase())
            {

                var dict = this.self.GetDbObject;

                string id = dict.GetString("code");
                proc_check_edit(db, id);
                DADepotSalesPlan dal = new DADepotSalesPlan();
                db.BeginTransaction();
                dal.deldepotItem(db, new { code = id, depot_id = dict.GetString("depot_id") });
                db.Commit();
            }
        }
        /// <summary>
        /// Batch form of depot removal; the data layer picks the depots out of self.Params, and the
        /// whole batch is committed as one transaction.
        /// </summary>
        [ApiAttr("business.dptsales.plan.depot.del", "批量移除店铺")]
        public void DelDepot()
        {
            using (var db = this.self.GetDbBase())
            {
                string code = self.Get("id").Value;

                proc_check_edit(db, code);

                DADepotSalesPlan dal = new DADepotSalesPlan();
                db.BeginTransaction();
                dal.delDepot(db, code, self.Params);
                db.Commit();

            }
        }


        /// <summary>
        /// Writes all twelve monthly targets of one depot in one transaction and returns their
        /// total, for example m1=100, m2=50 and the rest 0 give {"sums":150}.
        /// </summary>
        [ApiAttr("business.dptsales.plan.depot.edit", "修改店铺目标")]
        public CloudDataEntity EditDepot()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (var db = this.self.GetDbBase())
            {
                var ldict = this.self.GetDbObject;


                string code = ldict.GetString("code");

                proc_check_edit(db, code);

                DADepotSalesPlan dal = new DADepotSalesPlan();

                decimal sums;
                sums = 0;
                db.BeginTransaction();

                // Months run 1 to 12 inclusive and read the body fields "m1" to "m12"; each month
                // is written with a separate setDepotPlanVar call.
                for (int ig = 1; ig <= 12; ig += 1)
                {
                    var dic = new
                    {
                        code = code,
                        depot_id = ldict.GetString("depot_id"),
                        st_month = ig,
                        sums = ldict.GetDecimal("m" + ig.ToString())

                    };
                    dal.setDepotPlanVar(db, dic);

                    // The total is summed from the values that were sent, not read back from the
                    // database.
                    sums += dic.sums;
                }
                db.Commit();


                var data = new DbObject();
                data.Add("sums", sums);
                entity.Data = data.AsJson();

            }
            return entity;
        }


        /// <summary>
        /// Unlike EditDepot, depot_id and code come from request parameters while the monthly
        /// values and options come from the body. A dtype other than 0 or 1 opens and commits a
        /// transaction without writing anything.
        /// </summary>
        [ApiAttr("business.dptsales.plan.batchval.set", "批量调整")]
        public void BatchTzValue()
        {
            using (var db = this.self.GetDbBase())
            {

                var ldict = this.self.GetDbObject;

                string code = self.Get("code").Value;

                proc_check_edit(db, code);

                DbArray items = new DbArray();

                DADepotSalesPlan dal = new DADepotSalesPlan();



                db.BeginTransaction();
                //数量
                if (ldict.GetInt32("dtype") == 0)
                {
                    for (int ig = 1; ig <= 12; ig += 1)
                    {
                        var index = new
                        {
                            code = code,
                            depot_id = self.Get("depot_id").Value,
                            st_month = ig,
                            sums = ldict.GetDecimal("m" + ig.ToString())
                        };
                        // With byzero set, months of 0 are skipped and keep their stored value;
                        // without it, 0 is written. For example m3=0 leaves month 3 untouched when
                        // byzero is true and sets it to 0 when false. Negative values are skipped
                        // either way.
                        if (ldict.GetBoolean("byzero"))
                        {
                            if (index.sums > 0)
                            {
                                dal.setDepotPlanVar(db, index);
                            }

                        }
                        else
                        {
                            if (index.sums >= 0)
                            {
                                dal.setDepotPlanVar(db, index);
                            }
                        }
                    }
                }
                //百分比
                if (ldict.GetInt32("dtype") == 1)
                {
                    for (int ig = 1; ig <= 12; ig += 1)
                    {
                        var index = new
                        {
                            code = code,
                            depot_id = self.Get("depot_id").Value,
                            st_month = ig,
                            sums = ldict.GetDecimal("m" + ig.ToString())
                        };
                        // Same filtering as the dtype 0 branch, but each surviving month goes to
                        // setDepotPlanVar2 instead of setDepotPlanVar.
                        if (ldict.GetBoolean("byzero"))
                        {
                            if (index.sums > 0)
                            {
                                dal.setDepotPlanVar2(db, index);
                            }
                        }
                        else
                        {
                            if (index.sums >= 0)
                            {
                                dal.setDepotPlanVar2(db, index);
                            }
                        }
                    }
                }
                db.Commit();
            }
        }

        /// <summary>
        /// Drives the state changes by "states": 1 audit, 2 post, 3 unaudit, 4 unpost, while "date"
        /// is stored as the audit or post date. It does not use proc_check_edit because each
        /// transition needs its own checks. Any other states value matches no case and changes
        /// nothing.
        /// </summary>
        [ApiAttr("business.dptsales.plan.chksure.set", "审核登帐单据")]
        public void ChkSure()
        {
            using (var db = this.self.GetDbBase())
            {
                DADepotSalesPlan dal = new DADepotSalesPlan();
                var dict = this.self.GetDbObject;
                string id = dict.GetString("id");
                var item = dal.getItem(db, id);

                int states = dict.GetInt32("states");

                DateTime dt = dict.GetDateTime("date");
                // Deleted documents are rejected before any transition is considered.
                if (item.IsEmpty())
                {
                    throw new Cloud.Public.Entity.ResultException("单据已删除，不允许此操作！");
                }


                switch (states)
                {
                    //审核
                    case 1:
                        {
                            // Audit needs chk_sure to be 0; it sets chk_sure and chk_staus to 1
                            // and stamps the auditor.
                            if (item.GetInt32("chk_sure") > 0)
                            {
                                throw new Cloud.Public.Entity.ResultException("单据已审核，不允许此操作！");
                            }
                            dal.edit(db, new
                            {
                                chk_sure = 1,
                                chk_staus = 1,
                                chk_name = this.self.UserName,
                                chk_date = dt

                            }, id);

                        }
                        break;
                    //登帐
                    case 2:
                        {
                            // Posting needs an audited document that is not yet posted.
                            if (item.GetInt32("chk_sure") == 0)
                            {
                                throw new Cloud.Public.Entity.ResultException("单据没有审核，不允许此操作！");
                            }
                            if (item.GetInt32("sure") > 0)
                            {
                                throw new Cloud.Public.Entity.ResultException("单据已登帐，不允许此操作！");
                            }
                            // The flag update and the copy through intoDptSalesPlan share one
                            // transaction, so the document is marked posted only if the copy also
                            // succeeds.
                            db.BeginTransaction();
                            dal.edit(db, new
                            {
                                chk_staus = 2,
                                sure = 1,
                                sure_name = this.self.UserName,
                                sure_date = dt

                            }, id);
                            dal.intoDptSalesPlan(db, id);
                            db.Commit();
                        }
                        break;
                    //反审核
                    case 3:
                        {
                            // Unaudit is refused once the document is posted, so a posted document
                            // must be unposted first. It resets chk_sure and chk_staus to 0.
                            if (item.GetInt32("chk_sure") == 0)
                            {
                                throw new Cloud.Public.Entity.ResultException("单据没有审核，不允许此操作！");
                            }
                            if (item.GetInt32("sure") > 0)
                            {
                                throw new Cloud.Public.Entity.ResultException("单据已登帐，不允许此操作！");
                            }
                            dal.edit(db, new
                            {
                                chk_sure = 0,
                                chk_staus = 0
                            }, id);
                        }
                        break;
                    //反登帐
                    case 4:
                        {
                            if (item.GetInt32("chk_sure") == 0)
                            {
                                throw new Cloud.Public.Entity.ResultException("单据没有审核，不允许此操作！");
                            }
                            if (item.GetInt32("sure") == 0)
                            {
                                throw new Cloud.Public.Entity.ResultException("单据没有登帐，不允许此操作！");
                            }

                            // The copied plan rows are deleted and sure is reset in one
                            // transaction. chk_staus returns to 1, so the document stays audited.
                            db.BeginTransaction();
                            dal.delDptSalesPlan(db, id);
                            dal.edit(db, new
                            {
                                chk_staus = 1,
                                sure = 0
                            }, id);
                            db.Commit();
                            break;
                        }
                }
            }
        }


        /// <summary>
        /// The data layer copies each depot's current targets into the document details; this is
        /// allowed only while the document is still editable. The code is read before the
        /// connection is opened.
        /// </summary>
        [ApiAttr("business.dptsales.plan.copy.tosub", "读取店铺当前目标到明细")]
        public void ReaddptSales()
        {
            string code = self.Get("id").Value;
            using (var db = this.self.GetDbBase())
            {
                proc_check_edit(db, code);

                DADepotSalesPlan dal = new DADepotSalesPlan();

                dal.readDptSales(db, code);

            }
        }


        /// <summary>
        /// Returns SQL text in Data rather than executing it. The query reads from the temp table
        /// that getdptSalesPlanTempTable prepares on this connection for the given year and
        /// self.Params.
        /// </summary>
        [ApiAttr("business.dptsales.plan.report.get", "查询店铺销售目标情况")]
        public CloudDataEntity GetSalesPlanData()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (var db = this.self.GetDbBase())
            {
                DADepotSalesPlan dal = new DADepotSalesPlan();

                int st_year = self.Get("st_year").AsInt32;

                string tempTable = dal.getdptSalesPlanTempTable(db, st_year, self.Params);


                var sb = new StringBuilder();

                // xuhao numbers the depots by depotid. Later pieces start with a comma, so the
                // column list continues this first Append.
                sb.Append("SELECT ROW_NUMBER()OVER(ORDER BY depotid) AS xuhao,depotid,depot_name,helpid");


                for (int ig = 1; ig <= 12; ig += 1)
                {
                    // Pivots the monthly rows into columns: month 3 yields ",max(case st_month
                    // when 3 then spsums end) as m_3_spsums". The case gives null for other
                    // months, which max ignores.
                    sb.AppendLine(string.Format(",max(case st_month when {0} then spsums end) as m_{1}_spsums", ig, ig));
                    sb.AppendLine(string.Format(",max(case st_month when {0} then m_sums end) as m_{1}_mbsums", ig, ig));
                }






                // Grouping by depot folds its month rows into one row that holds 24 month columns.
                sb.AppendLine("from " + tempTable + " group by depotid,depot_name,helpid order by depotid;");

                entity.Data = sb.ToString();

            }
            return entity;
        }



        /// <summary>
        /// Gate for the edit endpoints. It throws ResultException, stopping the caller, when no
        /// document matches id, when chk_sure is above 0, or when sure is above 0, in that order.
        /// </summary>
        void proc_check_edit(Cloud.Public.DbBase db, string id)
        {
            DADepotSalesPlan dal = new DADepotSalesPlan();

            var item = dal.getItem(db, id);

            if (item.IsEmpty())
            {
                throw new Cloud.Public.Entity.ResultException("【系统】单据已删除，不允许此操作！");
            }

            if (item.GetInt32("chk_sure") > 0)
            {
                throw new Cloud.Public.Entity.ResultException("【系统】单据已审核，不允许此操作！");
            }
            if (item.GetInt32("sure") > 0)
            {
                throw new Cloud.Public.Entity.ResultException("【系统】单据已登帐，不允许此操作！");
            }
        }
    }
}
