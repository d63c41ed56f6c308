/*
 * Serves API calls for a sales-target document that holds monthly targets (months 1 to 12) per
 * depot and per employee, storing its header and month rows through DADepotSalesEmpPlan. Add
 * creates the header with chk_sure and sure at 0, and every later editing call except ChkSure
 * first goes through proc_check_edit, which refuses the document once it is missing, audited
 * (chk_sure > 0) or posted (sure > 0). ChkSure is the only way to move the document through audit
 * and posting and back, and posting is where intoDptSalesPlan is called. Each call opens its own
 * DbBase in a using block, and calls that write several rows wrap them in BeginTransaction and
 * Commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Cloud.Public.BusinessLogic;
using Cloud.Public.Entity;
using Cloud.Public;
using Cloud.Public.DataAccess.system;
using BRARINO.Depot.DataAccess;

namespace BRARINO.Depot.BusinessLogic
{
    /// <summary>
    /// Business class for the document: each public method is one API operation, and
    /// proc_check_edit is the shared guard that keeps audited or posted documents read-only.
    /// </summary>
    [ApiAttr("店铺业务管理-营业员销售目标-业务")]
    public class BLDepotSalesEmpPlan : BaseBusiness
    {
        #region 业务接口

        [ApiAttr("business.depotsalesemp.formfileds.get", "获取查询界面字段列表")]
        public CloudDataEntity GetformFields()
        {
            // Returns the column definitions of the query screen as JSON; the list is fixed and
            // does not depend on the caller or the database.
            CloudDataEntity result = new CloudDataEntity();
            List<CloudFieldEntity> fields = new List<CloudFieldEntity>();
            // Each entry pairs a numeric field id with a column key, caption, width and group; the
            // keys must match the columns returned by GetQueryData for the grid to fill.
            fields.AddRange(new CloudFieldEntity[] {
                new CloudFieldEntity(100001, "code", "单据编号", 165, "单据", "", true, false, DataFieldEntity.FieldType.String),
                new CloudFieldEntity(100002, "st_year", "设置年份", 75, "明细", "", true, false, DataFieldEntity.FieldType.String),
                new CloudFieldEntity(100003, "set_date", "设置日期", 80, "明细", "", true, false, DataFieldEntity.FieldType.String),
                new CloudFieldEntity(100004, "set_text", "设置说明", 150, "明细", "", true, false, DataFieldEntity.FieldType.String),
                new CloudFieldEntity(100012, "cr_name", "制单人", 80, "明细", "", true, false, DataFieldEntity.FieldType.String),
                new CloudFieldEntity(100013, "cr_date", "制单时间", 140, "明细", "", true, false, DataFieldEntity.FieldType.String),
                new CloudFieldEntity(100014, "chk_name", "审核人", 80, "明细", "", true, false, DataFieldEntity.FieldType.String),
                new CloudFieldEntity(100015, "chk_date", "审核时间", 140, "明细", "", true, false, DataFieldEntity.FieldType.String),
                new CloudFieldEntity(100016, "sure_name", "登帐人", 80, "明细", "", true, false, DataFieldEntity.FieldType.String),
                new CloudFieldEntity(100017, "sure_date", "登帐时间", 140, "明细", "", true, false, DataFieldEntity.FieldType.String),
                new CloudFieldEntity(100020, "comment", "单据备注", 277, "明细", "", true, false, DataFieldEntity.FieldType.String),
            });
            result.Data = JsonHelper.ModelToJson(fields);
            return result;
        }

        [ApiAttr("business.depotsalesemp.page.data.get", "分页查询单据")]
        public CloudDataEntity GetQueryData()
        {
            // Pages through documents using the page index from the request and the rest of the
            // request parameters as filters, returning one page of rows plus the total row count.
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase sdb = this.self.GetDbBase())
            {
                DADepotSalesEmpPlan busObj = new DADepotSalesEmpPlan();
                // The page table is built for the current user and given the requested page index
                // before pageQuery fills it.
                DbPageTable pageTable = new DbPageTable(this.self.UserId);
                pageTable.PageIndex = this.self.FP.PageIndex;
                pageTable = busObj.pageQuery(sdb, pageTable, this.self.Params);
                result.Data = pageTable.ToJson();
                // RecordCount is the total across all pages, not the size of the returned page, so
                // the client can size its pager.
                result.RecordCount = pageTable.RecordCount;
            }
            return result;
        }

        [ApiAttr("business.depotsalesemp.item.add", "添加单据")]
        public CloudDataEntity Add()
        {
            // Creates a new header row and returns its generated document code; no edit guard is
            // needed because the document does not exist yet.
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase sdb = this.self.GetDbBase())
            {
                DASystemFormBill billObj = new DASystemFormBill();
                // The document code is issued by the bill-numbering service under the key
                // u_dpt_salesemp for the current user, before the row is inserted.
                string code = billObj.GetCode(sdb, "u_dpt_salesemp", this.self.UserId);
                DbObject param = this.self.GetDbObject;
                var paras = new
                {
                    id = param.GetValue("id"),
                    states = param.GetValue("states"),
                    code,
                    st_year = param.GetValue("st_year"),
                    set_date = this.self.GetDate,
                    set_text = param.GetValue("set_text"),
                    cr_date = this.self.GetDate,
                    cr_name = this.self.UserName,
                    chk_sure = 0,
                    sure = 0,
                    comment = param.GetValue("comment"),
                    up_date = this.self.GetDate,
                    up_name = this.self.UserName
                };
                DADepotSalesEmpPlan busObj = new DADepotSalesEmpPlan();
                busObj.Add(sdb, paras);
                result.Data = paras.code;
            }
            return result;
        }

        [ApiAttr("business.depotsalesemp.item.edit", "修改单据")]
        public CloudDataEntity Edit()
        {
            // Updates only the editable header fields; audit and posting fields are left alone and
            // are changed only by ChkSure.
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase sdb = this.self.GetDbBase())
            {
                DbObject param = this.self.GetDbObject;
                // The document is identified by the request field id, which holds the document
                // code.
                string code = param.GetString("id");
                this.proc_check_edit(sdb, code);
                var paras = new
                {
                    st_year = param.GetValue("st_year"),
                    set_date = param.GetValue("set_date"),
                    set_text = param.GetValue("set_text"),
                    comment = param.GetValue("comment"),
                    up_date = this.self.GetDate,
                    up_name = this.self.UserName,
                };
                DADepotSalesEmpPlan busObj = new DADepotSalesEmpPlan();
                busObj.edit(sdb, paras, code);
            }
            return result;
        }

        [ApiAttr("business.depotsalesemp.item.del", "删除单据")]
        public CloudDataEntity Del()
        {
            // Deletes a document through the data layer inside a transaction, after the guard
            // confirms it is still unaudited and unposted.
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase sdb = this.self.GetDbBase())
            {
                string code = this.self.Get("id").Value;
                this.proc_check_edit(sdb, code);
                DADepotSalesEmpPlan busObj = new DADepotSalesEmpPlan();
                sdb.BeginTransaction();
                busObj.del(sdb, code);
                sdb.Commit();
            }
            return result;
        }

        [ApiAttr("business.depotsalesemp.plan.depot.add", "添加店铺")]
        public void AddDepot()
        {
            // Adds depots to the document from the request parameters; unlike DelDepot, this call
            // opens no explicit transaction.
            using (DbBase sdb = this.self.GetDbBase())
            {
                string code = this.self.Get("id").Value;
                this.proc_check_edit(sdb, code);
                DADepotSalesEmpPlan busObj = new DADepotSalesEmpPlan(); 
                busObj.addDepot(sdb, code, this.self.Params);
            }
        }

        [ApiAttr("business.depotsalesemp.plan.depot.item.del", "移除店铺")]
        public void DelDepotItem()
        {
            using (DbBase sdb = this.self.GetDbBase())
            {
                string code = this.self.Get("id").Value;
                this.proc_check_edit(sdb, code);
                DADepotSalesEmpPlan busObj = new DADepotSalesEmpPlan();
                sdb.BeginTransaction();
                sdb.Commit();
            }
        }

        [ApiAttr("business.depotsalesemp.plan.depot.del", "批量移除店铺")]
        public void DelDepot()
        {
            // Removes the depots listed in the request parameters from the document in one
            // transaction.
            using (DbBase sdb = this.self.GetDbBase())
            {
                string code = this.self.Get("id").Value;
                this.proc_check_edit(sdb, code);
                DADepotSalesEmpPlan busObj = new DADepotSalesEmpPlan();
                sdb.BeginTransaction();
                busObj.delDepot(sdb, code,this.self.Params);
                sdb.Commit();
            }
        }

        [ApiAttr("business.depotsalesemp.batch.dptsub.edit", "按店铺批量修改")]
        public void BatchEditDptSums()
        {
            // Rebuilds every employee's twelve month rows for one depot from a single amount;
            // dtype 1 writes the amount unchanged into each row, and any other dtype spreads it
            // evenly across all rows.
            string id= this.self.Get("id").Value;
            string depotid = this.self.Get("depot_id").Value;
            decimal sums = this.self.Get("sums").AsDecimal;
            int dtype = this.self.Get("dtype").AsInt32;
            using (DbBase sdb = this.self.GetDbBase())
            {
                this.proc_check_edit(sdb, id);
                DADepotSalesEmpPlan busObj = new DADepotSalesEmpPlan();
                DbArray depotemps = busObj.getdptEmpList(sdb, depotid);

                // One row per employee per month, so 3 employees give 36 rows.
                int count12 = depotemps.Count*12;//批量计算分配
                // With no employees the method returns before the transaction starts, so the
                // depot's existing rows are left untouched.
                if (count12 == 0) { return; }
                decimal plan_val;
                if (dtype == 1)//平均数
                {
                    plan_val = sums;
                }
                else { plan_val = decimal.Round(sums / count12, 2); }
                sdb.BeginTransaction();
                // Existing rows for this depot are deleted first so the loop below replaces them
                // rather than adding duplicates.
                busObj.Deldptemp(sdb, id, depotid);
                foreach (DbObject p in depotemps.ToList())
                {
                    for (int i = 1; i <=12; i++)
                    {
                        // this.self.NewId is read again on each iteration, once for every row
                        // written.
                        var paras = new
                        {
                            this.self.NewId,
                            code = id,
                            depot_id = depotid,
                            emp_id = p.GetString("emp_id"),
                            st_month = i,
                            plan_val
                        };
                        busObj.AddSub(sdb, paras);
                    }
                }
                sdb.Commit();
            }
            
        }

        [ApiAttr("business.depotsalesemp.plan.depot.edit", "修改店铺目标")]
        public CloudDataEntity EditDepot()
        {
            // Sets a depot's target for each month from the request fields m1 to m12 and returns
            // the yearly total as JSON under sums.
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase sdb = this.self.GetDbBase())
            {
                DbObject param = this.self.GetDbObject;
                // Here the document code comes from the request field code rather than id.
                string id = param.GetString("code");
                this.proc_check_edit(sdb, id);
                DADepotSalesEmpPlan busObj = new DADepotSalesEmpPlan();
                decimal sumv = 0;
                sdb.BeginTransaction();
                for (int i = 1; i <= 12; i++)
                {
                    var paras = new
                    {
                        code = id,
                        depot_id = param.GetString("depot_id"),
                        st_month=i,
                        sums=param.GetDecimal("m"+i.ToString())
                    };
                    busObj.setDepotPlanVar(sdb, paras);
                    // Running total, e.g. twelve months of 100 give a returned sums of 1200.
                    sumv = sumv + paras.sums;
                }
                sdb.Commit();
                DbObject rs = new DbObject();rs.Add("sums", sumv);
                result.Data = rs.AsJson();
            }
            return result;
        }
     
        [ApiAttr("business.depotsalesemp.plan.batchval.set", "批量调整")]
        public void BatchTzValue()
        {
            // Applies monthly depot amounts m1 to m12 with one of two data-layer methods chosen by
            // dtype: 0 calls setDepotPlanVar and 1 calls setDepotPlanVar2.
            using (DbBase sdb = this.self.GetDbBase())
            {
                DbObject param = this.self.GetDbObject;
                string id = this.self.Get("code").Value;
                this.proc_check_edit(sdb, id);
                DADepotSalesEmpPlan busObj = new DADepotSalesEmpPlan();
                sdb.BeginTransaction();
                // With any dtype other than 0 or 1, neither loop runs, so nothing is written and
                // the empty transaction is simply committed.
                if (param.GetInt32("dtype") == 0)//按照营业员比例
                {
                    for (int i = 1; i <= 12; i++)
                    {
                        var paras = new
                        {
                            code=id,
                            depot_id= this.self.Get("depot_id").Value,
                            st_month = i,
                            sums = param.GetDecimal("m" + i.ToString()),
                        };
                        // When byzero is true, months with zero or negative amounts are skipped;
                        // otherwise only negative amounts are skipped and zero is still written.
                        if (param.GetBoolean("byzero"))
                        {
                            if (paras.sums > 0)
                            {
                                busObj.setDepotPlanVar(sdb, paras);
                            }
                        }else
                        {
                            if (paras.sums >= 0)
                            {
                                busObj.setDepotPlanVar(sdb, paras);
                            }
                        }
                        
                    }
                }
                if (param.GetInt32("dtype") == 1)//保持每个营业员点击数不变反算
                {
                    for (int i = 1; i <= 12; i++)
                    {
                        var paras = new
                        {
                            code = id,
                            depot_id = this.self.Get("depot_id").Value,
                            st_month = i,
                            sums = param.GetDecimal("m" + i.ToString()),
                        };
                        // Same month filter as the dtype 0 branch, applied to setDepotPlanVar2.
                        if (param.GetBoolean("byzero"))
                        {
                            if (paras.sums > 0)
                            {
                                busObj.setDepotPlanVar2(sdb, paras);
                            }
                        }
                        else
                        {
                            if (paras.sums >= 0)
                            {
                                busObj.setDepotPlanVar2(sdb, paras);
                            }
                        }

                    }
                }
                
                sdb.Commit();
            }
        }

        [ApiAttr("business.depotsalesemp.plan.chksure.set", "审核登帐单据")]
        public void ChkSure()
        {
            // Moves a document through its states after checking the current flags read from the
            // database, raising a ResultException when the requested step does not fit them.
            using (DbBase sdb = this.self.GetDbBase())
            {
                DADepotSalesEmpPlan busObj = new DADepotSalesEmpPlan();
                DbObject param = this.self.GetDbObject;
                string code = param.GetString("id");
                DbObject item = busObj.getItem(sdb,code);
                int state = param.GetInt32("states");//1=审核,2=审核并登帐;3=撤消，4=撤消登帐
                DateTime date = param.GetDateTime("date");
                // A document that no longer exists is refused before the state is examined.
                if (item.IsEmpty())
                {
                    throw new ResultException("单据已删除，不允许此操作！");
                }
                // A states value outside 1 to 4 matches no case, so the call changes nothing and
                // raises no error.
                switch (state)
                {
                    case 1:
                        // Audit checks only chk_sure; the caller-supplied date is stored as the
                        // audit date.
                        if (item.GetInt32("chk_sure") > 0)
                        {
                            throw new ResultException("单据已审核，不允许此操作！");
                        }
                        var paras1 = new { chk_sure = 1, states = 1,  chk_name = this.self.UserName, chk_date=date };
                        busObj.edit(sdb, paras1, code);
                        break;
                    case 2:
                        if (item.GetInt32("chk_sure") == 0)
                        {
                            throw new ResultException("单据没有审核，不允许此操作！");
                        }
                        if (item.GetInt32("sure") > 0)
                        {
                            throw new ResultException("单据已登帐，不允许此操作！");
                        }
                        sdb.BeginTransaction();
                        // Posting sets sure to 2 and copies the document into the depot sales plan
                        // through intoDptSalesPlan; both writes share one transaction.
                        var paras2 = new { sure = 2, states=1, sure_name = this.self.UserName, sure_date=date };
                        busObj.edit(sdb, paras2, code);
                        busObj.intoDptSalesPlan(sdb, code);
                        sdb.Commit();
                        break;
                    case 3:
                        if (item.GetInt32("chk_sure") == 0)
                        {
                            throw new ResultException("单据没有审核，不允许此操作！");
                        }
                        if (item.GetInt32("sure") > 0)
                        {
                            throw new ResultException("单据已登帐，不允许此操作！");
                        }
                        // Undoing the audit is refused once posted, so a posted document must
                        // first be unposted through case 4.
                        var paras3 = new { chk_sure=0, states=0};
                        busObj.edit(sdb, paras3, code);
                        break;
                    case 4:
                        if (item.GetInt32("chk_sure") == 0)
                        {
                            throw new ResultException("单据没有审核，不允许此操作！");
                        }
                        if (item.GetInt32("sure") == 0)
                        {
                            throw new ResultException("单据没有登帐，不允许此操作！");
                        }
                        sdb.BeginTransaction();
                        // Unposting removes the copied depot sales plan before clearing sure,
                        // inside one transaction; chk_sure stays set, so the document remains
                        // audited and still locked for editing.
                        busObj.delDptSalesPlan(sdb, code);
                        var paras4 = new { sure = 0 ,states=1};
                        busObj.edit(sdb, paras4, code);
                        sdb.Commit();
                        break;

                }
            }
        }
        [ApiAttr("business.depotsalesemp.plan.copy.tosub", "读取店铺当前目标到明细")]
        public void ReaddptSales()
        {
            // Fills the document's detail rows from the depots' current targets through
            // readDptSales; no explicit transaction is opened here.
            string code = this.self.Get("id").Value;
            using (DbBase sdb = this.self.GetDbBase())
            {
                this.proc_check_edit(sdb, code);
                DADepotSalesEmpPlan busObj = new DADepotSalesEmpPlan();
                busObj.readDptSales(sdb,code);
            }
        }

        [ApiAttr("business.depotsalesemp.plan.sub.edit", "编辑营业员目标")]
        public void EditEmpSub()
        {
            // Replaces one employee's month rows: all existing rows for that employee are deleted,
            // then months m1_sums to m12_sums are re-added.
            DbObject param = this.self.GetDbObject;
            using (DbBase sdb = this.self.GetDbBase())
            {
                string code = param.GetString("code");
                this.proc_check_edit(sdb, code);
                DADepotSalesEmpPlan busObj = new DADepotSalesEmpPlan();
                sdb.BeginTransaction();
                busObj.Delemp(sdb, code,param.GetString("emp_id"));
                for (int s = 1; s <= 12; s++)
                {
                    decimal plan_val = param.GetDecimal(string.Format("m{0}_sums",s));
                    // Only positive amounts get a row, so a month set to 0 or below ends with no
                    // row for that employee.
                    if (plan_val > 0)
                    {
                        var paras = new
                        {
                            this.self.NewId, code, depot_id = param.GetString("depot_id"),
                            emp_id = param.GetString("emp_id"), st_month = s, plan_val
                        };
                        busObj.AddSub(sdb, paras);
                    }
                }
                sdb.Commit();


            }
        }

        [ApiAttr("business.depotsalesemp.plan.report.get", "查询店铺销售目标情况")]
        public CloudDataEntity GetSalesPlanData()
        {
            // Builds a temporary table of the year's data through getdptSalesPlanTempTable and
            // returns SQL text that pivots it into one row per depot, not the query results.
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase sdb = this.self.GetDbBase())
            {
                DADepotSalesEmpPlan busObj = new DADepotSalesEmpPlan();
                int st_year = this.self.Get("st_year").AsInt32;
                string sftemptable = busObj.getdptSalesPlanTempTable(sdb, st_year, this.self.Params);
                StringBuilder sql = new StringBuilder();
                // xuhao numbers the output rows in depot order.
                sql.Append("SELECT ROW_NUMBER()OVER(ORDER BY depotid) AS xuhao,depotid,depot_name,helpid");
                for (int i = 1; i <= 12; i++)
                {
                    // For each month i two columns are produced, m_i_spsums from spsums and
                    // m_i_mbsums from m_sums; max over a CASE picks the one value for that month
                    // in each depot group.
                    sql.AppendLine(string.Format(",max(case st_month when {0} then spsums end) as m_{1}_spsums",i, i));
                    sql.AppendLine(string.Format(",max(case st_month when {0} then m_sums end) as m_{1}_mbsums", i, i));
                }
                // Grouping must list every non-aggregated column selected (depotid, depot_name,
                // helpid) for the pivot to be valid SQL.
                sql.AppendLine("from " + sftemptable + " group by depotid,depot_name,helpid order by depotid;");
                result.Data = sql.ToString();
            }
            return result;
        }
        #endregion 业务接口

        #region 业务内部方法



        /// <summary>
        /// Guard called before edits: the document must exist, must not be audited (chk_sure &gt;
        /// 0) and must not be posted (sure &gt; 0), otherwise a ResultException stops the operation
        /// before any write.
        /// </summary>
        private void proc_check_edit(DbBase db, string id)
        {
            DADepotSalesEmpPlan busObj = new DADepotSalesEmpPlan();
            DbObject item = busObj.getItem(db, id);
            if (item.IsEmpty())
            {
                throw new ResultException("【系统】单据已删除，不允许此操作！");
            }
            // The audit check runs before the posting check, so a document that is both audited
            // and posted reports the audit message.
            if (item.GetInt32("chk_sure") > 0)
            {
                throw new ResultException("【系统】单据已审核，不允许此操作！");
            }
            if (item.GetInt32("sure") > 0)
            {
                throw new ResultException("【系统】单据已登帐，不允许此操作！");
            }
        }

  
        #endregion 业务内部方法

    }
}
