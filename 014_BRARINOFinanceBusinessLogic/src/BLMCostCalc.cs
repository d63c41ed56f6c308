/*
 * Manages cost calculation bills in u_cost_calc: paging and reading them, saving header data,
 * running the calculation for a bill's month, editing calculated unit costs, moving bills between
 * states, deleting them, and two monthly reports. StatesEdit sets the states: 0 is draft, 1 is
 * audited and 2 is posted. CheckEdit allows calculation, cost edits and deletion only on drafts.
 * Every month range is built the same way, from a yyyy-MM value to its first day at midnight and
 * its last day at 23:59:59.888. GetStates and QuerySubsCount each open their own DbBase, separate
 * from the caller's connection and transaction.
 */
using System;
using Cloud;
using Cloud.DataService;
using Cloud.Public;
using Cloud.Public.BusinessLogic.tools;
using Cloud.Public.DataAccess;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using BRARINO.Finance.DataAccess;

namespace BRARINO.Finance.BusinessLogic {
  /// <summary>
  /// 类名：BLMCostCalc
  /// 类功能: 成本核算-计算单据
  /// </summary>
  [ApiAttr("财务管理-成本核算-计算单据")]
  public class BLMCostCalc:BaseBusiness {
    /// <summary>
    /// 计算单据列表
    /// </summary>
    [ApiAttr("business.cost.calc.list", "分页查询计算单据")]
    public CloudDataEntity GetBillListPager() {
      CloudDataEntity data = new CloudDataEntity();
      DbPageTable dt = new DbPageTable();
      using ( DbBase db = self.GetDbBase() ) {
        DAMCostCalc da = new DAMCostCalc();
        // Page index and size come from the request. GetBillsPager returns the filled table, which
        // replaces dt, and the total record count is sent separately for the pager.
        dt.PageIndex = self.Get("pageindex").ToInt32();
        dt.PageSize = self.Get("pagesize").ToInt32();
        dt = da.GetBillsPager(db , dt , self.Params);
      }

      data.Data = JsonHelper.ModelTofastJSON(dt.Data);
      data.RecordCount = dt.RecordCount;
      return data;
    }

    /// <summary>
    /// 获取单据
    /// </summary>
    /// <returns></returns>
    [ApiAttr("business.cost.calc.bill.get" , "获取单据")]
    public CloudDataEntity GetBillInfo() {
      CloudDataEntity response = new CloudDataEntity();
      string id = self.GetDbObject.GetString("id");
      using ( DbBase db = self.GetDbBase() ) {
        DAMCostCalc da = new DAMCostCalc();
        DbObject bill = da.GetBillInfo(db , id);

        DbObject data = new DbObject();
        // A missing bill returns an empty Data string. A found bill returns its header and style
        // rows under main and styles, with Tag set to 88.
        if ( bill != null ) {
          DbArray values = da.GetStyle(db , id);
          data.Set("main" , bill);
          data.Set("styles" , values);
          response.Data = JsonHelper.ModelToJson(data);
          response.Tag = 88;
        } else {
          response.Data = "";
        }
      }

      return response;
    }
    /// <summary>
    /// 获取建到的计算年月
    /// </summary>
    /// <returns></returns>
    [ApiAttr("business.cost.calc.yearmonth.get" , "获取可计算的计算年月")]
    public CloudDataEntity GetYearMonth()
    {
      CloudDataEntity response = new CloudDataEntity();
      DAMCostCalc da = new DAMCostCalc();
      using ( DbBase db = self.GetDbBase() )
      {
        // Returns the month the calculation may currently run for. GetStates compares bills
        // against this same value during audit and posting.
        DbObject o = da.GetYearMonth(db);
        response.Data = o.GetString("calc_yearmonth");
      }
      return response;
    }

    /// <summary>
    /// 保存
    /// </summary>
    /// <returns></returns>
    [ApiAttr("business.cost.calc.bill.save" , "保存")]
    public CloudDataEntity SaveBill() {
      CloudDataEntity response = new CloudDataEntity();
      using ( DbBase db = self.GetDbBase() ) {
        DAMCostCalc da = new DAMCostCalc();
        DASystemFormBill daFormSet = new DASystemFormBill();
        string id = string.Empty;
        string code = string.Empty;
        id = self.GetDbObject.GetString("id");
        code = self.GetDbObject.GetString("code");
        // Any date that parses is reduced to its year and month, so a date in the middle of a
        // month stores the same yyyy-MM as the first day of that month.
        string calc_yearmonth =Convert.ToDateTime(self.GetDbObject.GetString("calc_yearmonth")).ToString("yyyy-MM");
        string set_date = self.GetDbObject.GetString("set_date");
        string comment = self.GetDbObject.GetString("comment");
        
        // A non-empty id updates only the month, date and comment of the existing bill. An empty
        // id creates a new bill with a fresh id and a code generated for u_cost_calc and the
        // current user.
        if ( ! string.IsNullOrEmpty(id)) {
          da.UpdateBill(db , new {
            calc_yearmonth = calc_yearmonth ,
            set_date = set_date ,
            comment = comment
          } , id);
        } else {
          id = self.NewId;
          code = daFormSet.GetCode(db  , "u_cost_calc" , self.UserId);
          // New bills start at states 0, with chk_name and sure_name set to 0.
          var o = new {
            id = id ,
            states = 0 ,
            code = code ,
            calc_yearmonth = calc_yearmonth ,
            set_date = set_date ,
            cr_name = self.UserName ,
            cr_date = self.GetDate  ,
            chk_name = 0 ,
            sure_name = 0 ,
            comment = comment
          }; 
          da.AddBill(db , o);
        }
        // Both branches return id and code, so after an insert the client gets the new bill's
        // keys.
        DbObject outData = new DbObject();
        outData.Set("id" , id);
        outData.Set("code" , code);
        response.Data = JsonHelper.ModelToJson(outData);
      }

      return response;
    }
    /// <summary>
    /// 计算
    /// </summary>
    /// <returns></returns>
    [ApiAttr("business.cost.calc.do" , "计算")]
    public CloudDataEntity Calc() {
      CloudDataEntity response = new CloudDataEntity();
      DAMCostCalc da = new DAMCostCalc();
      string id = self.Get("id").Value;
      // Only drafts can be recalculated. The state check runs on its own connection before this
      // one opens.
      CheckEdit(id);
      using ( DbBase db = self.GetDbBase() ) {
        DbObject bill = da.GetBillInfo(db , id);
        // Worked range for a 30-day month: day 01 plus one month minus one day gives day 30. So
        // beg_date is day 01 at 00:00:00.000 and end_date is day 30 at 23:59:59.888. A leap-year
        // February ends on day 29.
        string yearmonth = bill.GetString("calc_yearmonth");
        string beg_date , end_date;

        //开始时间为 月份的第一天
        beg_date = Convert.ToDateTime(yearmonth +"-01").ToString("yyyy-MM-dd 00:00:00.000");
        //结束时间为 月份的最后一天 23:59:59.888   
        end_date = Convert.ToDateTime(yearmonth + "-01").AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd 23:59:59.888"); 

        // The calculation for this bill and date range runs inside one transaction, which is
        // committed after da.Calc returns.
        db.BeginTransaction();
        da.Calc(db , beg_date , end_date , id);
        db.Commit();
      }
      
      return response;
    }
    
    /// <summary>
    /// 编辑成本
    /// </summary>
    /// <returns></returns>
    [ApiAttr("business.cost.calc.sub.edit" , "编辑")]
    public CloudDataEntity EditItemSub() {
      CloudDataEntity response = new CloudDataEntity();
      DAMCostCalc da = new DAMCostCalc();
      string id = self.Get("id").Value;
      string subid = self.Get("subid").Value;
      // Only the closing unit cost of one sub row changes, and only while the parent bill passes
      // CheckEdit.
      decimal qm_cost_price = self.Get("qm_cost_price").ToDecimal();
      CheckEdit(id);
      using ( DbBase db = self.GetDbBase() ) {
        da.EditSub(db , subid , qm_cost_price);
      }

      return response;
    }

    /// <summary>
    /// 编辑状态（审核、登账）
    /// </summary>
    /// <returns></returns>
    [ApiAttr("business.cost.calc.states.edit" , "编辑状态")]
    public CloudDataEntity StatesEdit() {
      CloudDataEntity response = new CloudDataEntity();
      using ( DbBase db = self.GetDbBase() ) {
        DAMCostCalc da = new DAMCostCalc();
        string id = self.GetDbObject.GetString("id");
        string typeName = self.GetDbObject.GetString("typename");
        DateTime editDate = self.GetDbObject.GetDateTime("date");
        string comment = self.GetDbObject.GetString("comment");
        int r = 0;
        // Each case checks the current state before writing. r counts the rows changed by da.Edit.
        // An unknown typename leaves r at 0, so the method ends with the failure exception.
        switch ( typeName ) {
          case "审核":
            // Audit passes checkYearMonth, so the bill's month must equal the month from
            // GetYearMonth. The bill must also be a draft with at least one detail row.
            if ( this.GetStates(id , true) > 0 ) {
              throw new Exception("非草稿状态的单不允许审核！");
            }
            if ( QuerySubsCount(id) <= 0 ) throw new Exception("没有明细，不允许操作！"); 
            r = da.Edit(db , new {
              states = 1 ,
              sure = 1 ,
              is_year = 0 ,
              chk_name = self.UserName ,
              chk_date = editDate ,
            } , new { id = id } );
            break;
          case "登账":
            // Posting requires state 1 and repeats both the month check and the detail count.
            if ( this.GetStates(id , true) == 1 ) {
              if ( QuerySubsCount(id) <= 0 ) throw new Exception("没有明细，不允许操作！"); 
              
              DbObject bill = da.GetBillInfo(db ,id);
              string year = bill.GetString("calc_yearmonth");
              string beg_date , end_date;
              beg_date = Convert.ToDateTime(year + "-01").ToString("yyyy-MM-dd 00:00:00.000");
              end_date = Convert.ToDateTime(year + "-01").AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd 23:59:59.888");

              // Depots whose zmlockdate is earlier than the month's end are collected. They are
              // sent, with that end as filter_date, to the archives.depot.zmlockdate.list.set
              // service. If the call fails, its message is reported through ShowRaiseMessage.
              DbArray depots = db.Query("select id from b_depot where zmlockdate<@end_date" , new {
                end_date = end_date
              });
              PostHelper postHelper = new PostHelper();
              postHelper.AddData(JsonHelper.ModelToJson(depots));
              postHelper.AddItem("filter_date" , end_date);
              Cloud.Public.CloudDataEntity entity = postHelper.Invoke(self , "archives.depot.zmlockdate.list.set");
              if ( !entity.Success ) {
                self.ShowRaiseMessage(entity.MessageInfo);
              }
              // WriteBackBillJCost writes the calculated cost for the period into each listed bill
              // table. These writes run before the transaction below begins.
              string[] tableNames = new string[] {
                  "u_plan",   //计划
                  "u_plansked",   //生产计划
                  "u_make",   //生产入库
                  "u_indepotplan",  //批量调拨在途
                  "u_outdepotplan",   //批量出库在途
                  "u_indepot",    //批量入库
                  "u_outdepot",   //批量出库
                  "u_indent",     //零售单
                  "u_quota",   //零售单
                  "u_sell",     //猫店出库
                  "u_outindentsq",   //调拨出库申请
                  "u_outindentchk",   //调拨出库发货
                  "u_outindentset",   //调拨出库收货
                  "u_outindent",   //调拨出库
                  "u_moveplan",   //批量调拨计划
                  "u_move",   //批量调拨
                  "u_msell",   //外销
                  "u_retail",   //门店零售单
                     "u_inventory",   //盘点单
                 };
              foreach (string tableName in tableNames) {
                da.WriteBackBillJCost(db , beg_date , end_date , id ,  tableName);
              }
              db.BeginTransaction();
              // Inside the transaction, each style's j_cost is set to the qm_cost_price of its sub
              // row in this bill, matched where b.code equals the bill id. The bill then moves to
              // state 2 with is_year 1 and the poster's name and date.
              db.Execute(@"update a set a.j_cost=b.qm_cost_price from b_style a inner join u_cost_calcsub b on a.id=b.style_id where b.code=@id" , new {
                id = id
              });
              r = da.Edit(db , new {
              states = 2,
              sure = 1 ,
              is_year= 1,
              sure_name = self.UserName ,
              sure_date = editDate ,
            } , new { id = id } );
              db.Commit();

            }else{
            throw new Exception("非审核状态的单不允许登账！");
            }
            break;
          case "反审核":
            // Unaudit skips the month check. It only returns an audited bill to draft, recording
            // the current user and server time as the checker.
            if ( this.GetStates(id , false) == 1 ) {
              r = da.Edit(db , new {
                states = 0 ,
                sure = 0 ,
                is_year =0,
                chk_name = self.UserName ,
                chk_date = self.GetDate
              } , new { id = id });
            }else{
            throw new Exception("非审核状态的单不允许反审核！");
            }
            break;
          case "反登账":
            if ( this.GetStates(id , false) == 2 ) {
              DbObject bill = da.GetBillInfo(db , id);
              var new_calc_yearmonth = bill.GetString("calc_yearmonth");
              // Unposting is refused through ShowRaiseMessage when another bill with sure above 0
              // has a later calc_yearmonth, compared as yyyy-MM text. Otherwise the bill returns
              // to state 1 with sure cleared.
              if ( db.ExistsSql(@"select top 1 1 from u_cost_calc where sure>0 and id<>@id and calc_yearmonth>@calc_yearmonth4 " , new {
                id = id ,
                calc_yearmonth4 = new_calc_yearmonth
              })
              ) self.ShowRaiseMessage("此计算单据之后有计算单据登账，不允许反登账！");
              r = da.Edit(db , new {
                states = 1 ,
                sure = 0
              } , new { id = id });
            }else{
            throw new Exception("非登账状态的单不允许反登账！");
            }
            break;
          default:
            break;
        }
        // A row count of 0 is reported as failure, whether it comes from a case that does nothing
        // or from an update that matched no bill.
        if ( r <= 0 )
          throw new Exception("操作失败！");
        
      }

      return response;
    }

    /// <summary>
    /// 删除
    /// </summary>
    /// <returns></returns>
    [ApiAttr("business.cost.calc.del" , "删除")]
    public CloudDataEntity DelBill() {
      CloudDataEntity response = new CloudDataEntity();
      DAMCostCalc da = new DAMCostCalc();
      string id = self.GetDbObject.GetString("id");
      using ( DbBase db = self.GetDbBase() ) {
        // Deletion is allowed only for drafts and runs in its own transaction.
        CheckEdit(id);
        db.BeginTransaction();
        da.Del(db , id);
        db.Commit();
       }

      return response;
    }

    
    /// <summary>
    /// 查询总公司库存，FDefTSVal4=10001
    /// </summary>
    /// <returns></returns>
    [ApiAttr("business.cost.stock.query" , "查询总公司库存")]
    public CloudDataEntity StockQuery() {
      CloudDataEntity response = new CloudDataEntity();
      DAMCostCalc da = new DAMCostCalc();
      
      var year = self.Get("calc_yearmonth").Value;
      string startDate , endDate;
      startDate = Convert.ToDateTime(year + "-01").ToString("yyyy-MM-dd 00:00:00.000");
      endDate = Convert.ToDateTime(year + "-01").AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd 23:59:59.888");
      using ( DbBase dbCm = self.GetDbBase() ) {
        //仅计算过成本表，才允许报表查询
        DbObject chk = dbCm.QueryItem("select id from u_cost_calc where sure>0 and calc_yearmonth=@calc_yearmonth" , new {
          calc_yearmonth = year
        });
        // The report needs a bill with sure above 0 for exactly the requested month. If none is
        // found, ShowRaiseMessage is called before the query runs with the month's start and end.
        if ( chk.IsEmpty() ) {
          self.ShowRaiseMessage("当前没有计算成本数据，报表不能查询！");
        }
        DbArray values = da.StockQuery(dbCm , self.Params , startDate , endDate , year);
        response.Data = JsonHelper.ModelToJson(values);
      }
      return response;
    }
    /// <summary>
    /// 按月查询成本汇总表
    /// </summary>
    /// <returns></returns>
    [ApiAttr("business.cost.stycost.query" , "按月查询成本汇总表")]
    public CloudDataEntity StycostQuery() {
      CloudDataEntity response = new CloudDataEntity();
      DAMCostCalc da = new DAMCostCalc();
      
      var year = self.Get("calc_yearmonth").Value;
      string startDate , endDate;
      startDate = Convert.ToDateTime(year + "-01").ToString("yyyy-MM-dd 00:00:00.000");
      endDate = Convert.ToDateTime(year + "-01").AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd 23:59:59.888");
      using ( DbBase dbCm = self.GetDbBase() ) {
        //仅计算过成本表，才允许报表查询
        DbObject chk = dbCm.QueryItem("select id from u_cost_calc where sure>0 and calc_yearmonth=@calc_yearmonth" , new {
          calc_yearmonth = year
        });
        // Same guard as StockQuery, followed by the monthly cost summary query.
        if ( chk.IsEmpty() ) {
          self.ShowRaiseMessage("当前没有计算成本数据，报表不能查询！");
        }
        DbArray values = da.StycostQuery(dbCm , self.Params , startDate , endDate , year);
        response.Data = JsonHelper.ModelToJson(values);
      }
      return response;
    }
    

    private void CheckEdit(string id) {
      // Any state above 0 blocks editing. If the bill does not exist, GetStates throws first.
      if ( this.GetStates(id) > 0 ) {
        throw new Exception("非草稿状态的单不允许编辑！");
      }
    }

    /// <summary>
    /// 计算单据明细
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    private int QuerySubsCount(string id) {
      using ( DbBase db = self.GetDbBase() ) {
        DAMCostCalc da = new DAMCostCalc();
        // Counts the bill's rows in u_cost_calcsub. Both audit and posting require a count above
        // 0.
        DbArray values = da.GetBillSubs(db , "u_cost_calcsub" , id); 
        return values.Count;
      }
    }

    /// <summary>
    /// 检查单据状态
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    private int GetStates(string id , bool checkYearMonth = false) {
      using ( DbBase db = self.GetDbBase() ) {
        DAMCostCalc da = new DAMCostCalc();
        DbObject values = da.GetBillStates(db , "u_cost_calc" , id);
        // A missing bill raises an exception instead of returning a state.
        if ( values == null ) {
          throw new Exception("单据不存在！");
        }
        if ( checkYearMonth ) {
          DbObject data = da.GetYearMonth(db);
          var earlyCalcYearMonth = data.GetString("calc_yearmonth");
          // With checkYearMonth set, an empty allowed month, or one that differs from the bill's
          // calc_yearmonth, is reported through ShowRaiseMessage before the state is returned.
          if ( string.IsNullOrEmpty(earlyCalcYearMonth) ) {
            self.ShowRaiseMessage("没有可用的计算年月，请先设置开始计算年月！");
          } else if ( !earlyCalcYearMonth.Equals(values.GetString("calc_yearmonth")) ) {
            self.ShowRaiseMessage(string.Format("可审核登账的计算年月为{0}，与本单的计算年月不匹配！" , earlyCalcYearMonth));
          }
        }
        
        return values.GetInt32("states");
      }
    }

  }
}
