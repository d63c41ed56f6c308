/*
 * Serves the API endpoints for a store's daily closing bill: creating one per depot and day,
 * rebuilding its detail rows, saving, submitting, reverting and deleting it, and reading its
 * detail views. Each endpoint opens its own dbBase, builds a fresh DADayKnot and reads request
 * values through self.Get. Most first look up the bill's depot_id and cr_date with
 * getCrDateByBill, because the data-access queries they call are keyed by depot and date rather
 * than by bill id. The bill's sure flag ties the flow together: AddDepotDayKnot creates it at 0,
 * EditDepotDayKnot rebuilds the skfs and brand rows only while it is 0, EnterDepotDayKnot sets it
 * to 1 with states 2, and RefEnterDepotDayKnot sets it back to 0.
 */
using System;
using System.Text;
using System.Data.Common;

using Cloud.Public;

using Cloud.Public.Entity;
using Cloud.Public.DataAccess;

using BRARINO.Depot.DataAccess;
using Cloud.Public.DataAccess.system;

namespace BRARINO.Depot.BusinessLogic 
{
    /// <summary>
    /// Every public method carries an ApiAttr route name. The class has no fields, so all state
    /// lives in the request context (self) and the database.
    /// </summary>
    [ApiAttr("店铺日结单")]
    public class BLDayKnot : BaseBusiness
    {
        /// <summary>
        /// 查询日结单
        /// </summary>
        [ApiAttr("business.depotknot.page.get", "分页查询店铺日结单")]
        public CloudDataEntity QueryDepotDayKnot()
        {
            CloudDataEntity _result = new CloudDataEntity();
            using(var dbBase = self.GetDbBase())
            {
                DADayKnot dadayknot = new DADayKnot();
                DbPageTable pageTable = new DbPageTable();
                // Only the page index is set here. Filters travel in self.Params, and the returned
                // page table supplies both the JSON rows and the total record count.
                pageTable.PageIndex = self.Get("pageindex").ToInt32();
                pageTable = dadayknot.QueryDepotDayKnot(dbBase, pageTable, self.Params);
                _result.Data = pageTable.ToJson();
                _result.RecordCount = pageTable.RecordCount;
            }
            return _result;
        }

        /// <summary>
        /// 增加日结单
        /// </summary>
        [ApiAttr("business.depotknot.item.add", "添加店铺日结单")]
        public CloudDataEntity AddDepotDayKnot()
        {
            CloudDataEntity _result = new CloudDataEntity();
            using (var dbBase = self.GetDbBase())
            {
                // One transaction covers the lookup, the header insert and both detail rebuilds.
                // It is committed on both the existing-bill path and the new-bill path, so rows
                // rebuilt for an existing bill are kept as well.
                dbBase.BeginTransaction();
                DADayKnot dadayknot = new DADayKnot();

                string depot_id = "";
                string cr_date = "";
                // Callers whose UserType is not 管理员 must send depot_id and cr_date. 管理员 callers
                // use the session's Depot_Id and the current time, formatted to whole seconds.
                if (self.Params.UserType != EnumUserType.管理员)
                {
                    #region 店铺用户
                    depot_id = self.Get("depot_id").Value;
                    cr_date = self.Get("cr_date").Value;
                    #endregion
                }
                else
                {
                    #region 数据管理员
                    depot_id = self.Depot_Id;
                    cr_date = Convert.ToString(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    #endregion
                }

                // Returns the existing bill for this depot and date, or null when there is none. A
                // non-null result means no second bill is created.
                var daykot = dadayknot.chkDepotDayBySure(dbBase, depot_id, cr_date);
                if (daykot != null)
                {
                    //如果存在则执行
                    dadayknot.addDayKnotSkfsSub(dbBase, daykot.GetString("id"), depot_id, daykot.GetDateTime("cr_date"));
                    dadayknot.addDayKnotBrandSub(dbBase, daykot.GetString("id"), depot_id, daykot.GetDateTime("cr_date"));
                    var data = new
                    {
                        id = daykot.GetString("id"),
                        code = daykot.GetString("code"),
                        cr_name = daykot.GetString("cr_name"),
                        cr_date = daykot.GetString("cr_date"),
                        states = daykot.GetString("states"),
                    };
                    _result.Data = JsonHelper.ModelToJson(data);
                    _result.Success = false;
                    _result.MessageInfo = "当天已存在日结单！";
                }
                else
                {

                    // The bill code comes from DASystemFormBill, keyed by form type and the
                    // yyyyMMdd form of cr_date, together with the user and the new id.
                    // Convert.ToDateTime throws on a cr_date string it cannot parse, and that
                    // happens before anything is inserted.
                    string newid = self.NewId;
                    DASystemFormBill dasystemformbill = new DASystemFormBill();
                    string code = dasystemformbill.GetIDByCrDate(dbBase, EnumFormType.店铺日结单,
                        Convert.ToDateTime(cr_date).ToString("yyyyMMdd"), self.UserId, newid);

                    // New bills start with zero counts and with states, sure and dayend all 0. A
                    // sure value of 0 is what EditDepotDayKnot requires before it rebuilds detail
                    // rows.
                    var simple = new
                    {
                        id = newid,
                        code = code,
                        depot_id = depot_id,
                        day_customer_count = 0,  //客流量
                        day_tryon_nums = 0,  //试穿数
                        day_tryon_h_nums = 0,//盒子试穿数
                        cr_date = cr_date,
                        cr_name = self.UserName,
                        states = 0,
                        sure = 0,
                        dayend = 0
                    };

                    // After the insert, the bill is read back by id. Its stored cr_date, as a
                    // DateTime, feeds both detail builders and the response, so the detail rows
                    // match the date the database kept rather than the raw request string.
                    dadayknot.addDayKnot(dbBase, simple);

                    //--------------------start 创建明细行---------------------------------

                    //创建收款方式单据行
                    var daysum = dadayknot.getDayKnotId(dbBase, newid);
                    dadayknot.addDayKnotSkfsSub(dbBase, newid, depot_id, daysum.GetDateTime("cr_date"));
                    //创建品牌销售统计单据行
                    dadayknot.addDayKnotBrandSub(dbBase, newid, depot_id, daysum.GetDateTime("cr_date"));

                    //--------------------end 创建明细行---------------------------------


                    //返回单据号
                    var data = new 
                    {
                        id = newid,
                        code = daysum.GetString("code"),
                        cr_name = daysum.GetString("cr_name"),
                        cr_date = daysum.GetString("cr_date"),
                        states = daysum.GetString("states"),
                    };
                    // Success is set to true only on this path. The response carries the new id
                    // along with the stored code, creator, date and states.
                    _result.Data = JsonHelper.ModelToJson(data);
                    _result.Success = true;
                }

                
                
                dbBase.Commit();
            }
            return _result;
        }

        /// <summary>
        /// 编辑日结单
        /// </summary>
        [ApiAttr("business.depotknot.item.edit", "修改店铺日结单")]
        public void EditDepotDayKnot()
        {
            var id = self.Get("id").Value;

            // The id is required; CheckStringParams is given error code 301 and runs before any
            // database work, the same pattern the other endpoints use.
            self.CheckStringParams("单据编号", id, true, 301);

            using (var dbBase = self.GetDbBase())
            {
                DADayKnot dadayknot = new DADayKnot();

                // The header supplies the sure flag and cr_date, while getCrDateByBill supplies
                // depot_id. Both are read by the same id.
                var dayknotinfo = dadayknot.getDayKnotId(dbBase, id);
                //是否初审
                int sure = dayknotinfo.GetInt32("sure");
                // Only bills with sure 0 have their detail rows rebuilt. Once EnterDepotDayKnot
                // has set sure to 1, this call changes nothing, and it returns nothing either way.
                if (sure == 0)
                {
                    //未初审的重新生成明细信息
                    DbObject _obj = null;
                    if (!string.IsNullOrEmpty(id))
                    {
                        _obj = dadayknot.getCrDateByBill(dbBase, id);
                    }

                    //更新 收款方式收入
                    dadayknot.addDayKnotSkfsSub(dbBase, id,
                        _obj.GetString("depot_id"), dayknotinfo.GetDateTime("cr_date"));
                    //更新 品牌销售统计
                    dadayknot.addDayKnotBrandSub(dbBase, id,
                        _obj.GetString("depot_id"), dayknotinfo.GetDateTime("cr_date"));
                }



            }
        }

        /// <summary>
        /// 删除日结单
        /// </summary>
        [ApiAttr("business.depotknot.item.del", "删除店铺日结单")]
        public void DelDepotDayKnot()
        {
            var id = self.Get("id").Value;

            self.CheckStringParams("单据编号", id, true, 301);

            using (var dbBase = self.GetDbBase())
            {
                DADayKnot dadayknot = new DADayKnot();
                // The header delete and the detail delete share one transaction, which is
                // committed only after both calls return.
                dbBase.BeginTransaction();
                //删除日结单
                dadayknot.delDayKnot(dbBase, id);
                //删除明细行
                dadayknot.delDayKnotSub(dbBase, id);
                dbBase.Commit();


            }
        }

        #region [单据状态处理]
        /// <summary>
        /// 提交、初审日结单单据
        /// </summary>
        [ApiAttr("business.depotknot.item.enter", "提交店铺日结单")]
        public CloudDataEntity EnterDepotDayKnot()
        {
            CloudDataEntity _result = new CloudDataEntity();
            //提交日期
            var enter_date = self.Get("enter_date").Value;
            var id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id, true, 301);
            // Both the bill id and enter_date are required. Convert.ToDateTime below throws if
            // enter_date cannot be parsed.
            self.CheckStringParams("提交日期", enter_date, true, 301);

            using (var dbBase = self.GetDbBase())
            {
                DADayKnot dadayknot = new DADayKnot();
                DbObject _obj=null;
                string cr_date = null;
                if (!string.IsNullOrEmpty(id))
                {
                    // The lookup supplies the depot_id that checkEnterDayKnot is scoped to.
                    _obj = dadayknot.getCrDateByBill(dbBase, id);
                    cr_date = _obj.GetDateTime("cr_date").ToString("yyyy-MM-dd HH:mm:ss");
                }

                DateTime enterDate = Convert.ToDateTime(enter_date);
                // Formatting and reparsing the current time drops the fraction of a second. For
                // example, a current time of 10:15:30.7 becomes 10:15:30, so an enter_date of
                // 10:15:30 passes and 10:15:31 is rejected.
                DateTime nowDay = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                if (enterDate > nowDay)
                {
                    _result.MessageInfo = "提交日期不能大于当前日期！";
                    _result.Success = false;
                    return _result;
                }

                // checkEnterDayKnot receives the enter date and the bill's depot. When it returns
                // true, the bill is left untouched and a failure message is returned instead.
                if (!dadayknot.checkEnterDayKnot(dbBase, enter_date, _obj.GetString("depot_id")))
                {
                    // Submitting sets sure and dayend to 1 and states to 2 in one update,
                    // recording enter_date and the current user for both. RefEnterDepotDayKnot
                    // writes the inverse of these values.
                    var sum = new
                    {
                        sure = 1,
                        sure_date = enter_date,
                        sure_name=self.UserName,
                        dayend = 1,
                        dayend_date = enter_date,
                        dayend_name=self.UserName,
                        states=2
                    };
                    dadayknot.enterDayKnot(dbBase,sum, new { id = id });

                    //删除收款方式为零的行
                    dadayknot.DeleteSkfsInZero(dbBase, id);
                }
                else
                {
                    _result.MessageInfo = "提交日期已存在登账单据！";
                    _result.Success = false;
                }
            }
            return _result;
        }

        /// <summary>
        /// 反提交、反初审日结单单据
        /// </summary>
        [ApiAttr("business.depotknot.item.refenter", "反提交店铺日结单")]
        public void RefEnterDepotDayKnot()
        {
            var id = self.Get("id").Value;

            self.CheckStringParams("单据编号", id, true, 301);

            using (var dbBase = self.GetDbBase())
            {
                DADayKnot dadayknot = new DADayKnot();
                // Resets every field the submit wrote: the flags and states go back to 0, and the
                // dates and names become empty strings. No date or depot check is made, and the
                // skfs rows removed at submit are not restored here.
                var sum = new
                {
                    sure = 0,
                    sure_date = "",
                    sure_name = "",
                    dayend = 0,
                    dayend_name = "",
                    dayend_date = "",
                    states = 0
                };
                dadayknot.enterDayKnot(dbBase,
                    sum, new { id = id });
            }
        }
        #endregion

        #region [DETAIL]

        /// <summary>
        /// 查询日结单详细信息
        /// </summary>
        [ApiAttr("business.depotknot.sub.get", "获取店铺日结单明细")]
        public CloudDataEntity GetDepotDayKnotSub()
        {
            CloudDataEntity _result = new CloudDataEntity();
            var id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id, true, 301);

            using (var dbBase = self.GetDbBase())
            {
                DADayKnot dadayknot = new DADayKnot();
                DbObject _obj = null;
                if (!string.IsNullOrEmpty(id))
                {
                    _obj = dadayknot.getCrDateByBill(dbBase, id);
                }
                // Unlike the other detail readers, this one raises an exception carrying the id
                // when the bill is not found.
                if (_obj == null)
                {
                    throw new Exception("日结单不存在！" + id);
                }
                // The detail query is keyed by depot and by the bill's cr_date rendered as
                // yyyy-MM-dd HH:mm:ss text, not by bill id.
                string cr_date = _obj.GetDateTime("cr_date").ToString("yyyy-MM-dd HH:mm:ss");
                string depot_id = _obj.GetString("depot_id");
                //取得明细结果
                _result.Data = JsonHelper.ModelToJson(dadayknot.GetDepotDayKnotSub(dbBase, depot_id, cr_date));
            }
            return _result;
        }

        /// <summary>
        /// 查询日结单试穿记录
        /// </summary>
        [ApiAttr("business.depotknot.fit.item.get", "查询店铺日结单试穿记录")]
        public CloudDataEntity GetFitList()
        {
            CloudDataEntity _result = new CloudDataEntity();
            var id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id, true, 301);

            using (var dbBase = self.GetDbBase())
            {

                DADayKnot dadayknot = new DADayKnot();
                // Fit records are looked up directly by bill id, with no depot or date lookup.
                _result.Data = JsonHelper.ModelToJson(dadayknot.GetFitList(dbBase, id));
            }
            return _result;
        }

        /// <summary>
        /// 查询营业员业绩明细
        /// </summary>
        [ApiAttr("business.depotknot.achirev.page.get", "查询店铺日结单营业员业绩按明细")]
        public CloudDataEntity QueryEmpAchievList()
        {
            CloudDataEntity _result = new CloudDataEntity();
            using (var dbBase = self.GetDbBase())
            {
                DADayKnot dadayknot = new DADayKnot();

                var id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);

                DbPageTable pageTable = new DbPageTable();
                pageTable.PageIndex = self.Get("pageindex").ToInt32();
                string cr_date = null;
                DbObject _obj = null;
                if (!string.IsNullOrEmpty(id))
                {
                    _obj = dadayknot.getCrDateByBill(dbBase, id);
                    cr_date = _obj.GetDateTime("cr_date").ToString("yyyy-MM-dd HH:mm:ss");
                }
                // The response JSON and record count are taken from pageTable, which this method
                // does not reassign, unlike QueryEmpAchievListByBill.
                var items = dadayknot.QueryEmpAchievList(dbBase, pageTable, _obj.GetString("depot_id"), cr_date);
                _result.Data = pageTable.ToJson();
                _result.RecordCount = pageTable.RecordCount;
            }
            return _result;
        }

        /// <summary>
        /// 查询营业员业绩
        /// </summary>
        [ApiAttr("business.depotknot.achirevbybill.page.get", "查询店铺日结单营业员业绩按单")]
        public CloudDataEntity QueryEmpAchievListByBill()
        {
            CloudDataEntity _result = new CloudDataEntity();

            var id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id, true, 301);

            using (var dbBase = self.GetDbBase())
            {
                DADayKnot dadayknot = new DADayKnot();

                DbPageTable pageTable = new DbPageTable();
                pageTable.PageIndex = self.Get("pageindex").ToInt32();
                string cr_date = null;
                DbObject _obj = null;
                if (!string.IsNullOrEmpty(id))
                {
                    _obj = dadayknot.getCrDateByBill(dbBase, id);
                    cr_date = _obj.GetDateTime("cr_date").ToString("yyyy-MM-dd HH:mm:ss");
                }
                // Same depot-and-date lookup as the other paged readers. Here the returned page
                // table replaces the local one before it is serialised.
                pageTable = dadayknot.QueryEmpAchievListByBill(dbBase, pageTable, _obj.GetString("depot_id"), cr_date);
                _result.Data = pageTable.ToJson();
                _result.RecordCount = pageTable.RecordCount;
            }
            return _result;
        }

        /// <summary>
        /// 查询分析统计
        /// </summary>
        [ApiAttr("business.depotknot.analy.page.get", "查询店铺日结单销售分析")]
        public CloudDataEntity QueryRetailAnalyList()
        {
            CloudDataEntity _result = new CloudDataEntity();

            var id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id, true, 301);

            using (var dbBase = self.GetDbBase())
            {
                DADayKnot dadayknot = new DADayKnot();

                DbPageTable pageTable = new DbPageTable();
                pageTable.PageIndex = self.Get("pageindex").ToInt32();
                string cr_date = null;
                DbObject _obj = null;
                if (!string.IsNullOrEmpty(id))
                {
                    _obj = dadayknot.getCrDateByBill(dbBase, id);
                    cr_date = _obj.GetDateTime("cr_date").ToString("yyyy-MM-dd HH:mm:ss");
                }

                // The temporary table named by the request context is filled first with analysis
                // rows for the bill's depot and date, using the retail_sums request value. Only
                // then is it paged. The paged query reads nothing but that table, so the insert
                // must come first.
                string tempTable=self.GetTempTable;

                dadayknot.InsertRetailAnalyListTemp(dbBase, tempTable,_obj.GetString("depot_id"), cr_date,self.Get("retail_sums").AsDecimal);

                pageTable = dadayknot.QueryRetailAnalyList(dbBase, pageTable, tempTable);
                _result.Data = pageTable.ToJson();
                _result.RecordCount = pageTable.RecordCount;
            }
            return _result;
        }

        /// <summary>
        /// 查询畅销款排名
        /// </summary>
        [ApiAttr("business.depotknot.retailrank.page.get", "查询店铺日结单畅销款排名")]
        public CloudDataEntity QuerySalableRankList()
        {
            CloudDataEntity _result = new CloudDataEntity();

            var id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id, true, 301);
            using (var dbBase = self.GetDbBase())
            {
                DADayKnot dadayknot = new DADayKnot();

                DbPageTable pageTable = new DbPageTable();
                pageTable.PageIndex = self.Get("pageindex").ToInt32();
                string cr_date = null;
                DbObject _obj = null;
                if (!string.IsNullOrEmpty(id))
                {
                    _obj = dadayknot.getCrDateByBill(dbBase, id);
                    cr_date = _obj.GetDateTime("cr_date").ToString("yyyy-MM-dd HH:mm:ss");
                }
                // Ranking rows are paged by pageindex, for the depot and cr_date of the bill.
                pageTable = dadayknot.QuerySalableRankList(dbBase, pageTable, _obj.GetString("depot_id"), cr_date);
                _result.Data = pageTable.ToJson();
                _result.RecordCount = pageTable.RecordCount;
            }
            return _result;
        }

        /// <summary>
        /// 查询日结单退换货记录
        /// </summary>
        [ApiAttr("business.depotknot.threcord.item.get", "查询店铺日结单退换货记录")]
        public CloudDataEntity ReturnRecordList()
        {
            CloudDataEntity _result = new CloudDataEntity();
            var id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id, true, 301);

            using (var dbBase = self.GetDbBase())
            {
                DADayKnot dadayknot = new DADayKnot();
                string cr_date = null;
                DbObject _obj = null;
                if (!string.IsNullOrEmpty(id))
                {
                    _obj = dadayknot.getCrDateByBill(dbBase, id);
                    cr_date = _obj.GetDateTime("cr_date").ToString("yyyy-MM-dd HH:mm:ss");
                }
                // Return and exchange records are keyed by depot and date text, and are returned
                // whole without paging.
                _result.Data = JsonHelper.ModelToJson(dadayknot.GetReturnRecord(dbBase, _obj.GetString("depot_id"), cr_date));
            }
            return _result;
        }

        /// <summary>
        /// 保存日结单
        /// </summary>
        [ApiAttr("business.depotknot.item.save", "保存店铺日结单")]
        public void SaveDepotDayKnot()
        {

            var id = self.Get("id").Value;

            // The header values that follow are read as sent: the three counts stay strings, while
            // the cash, market and four st_cz amounts go through ToDecimal.
            self.CheckStringParams("单据编号", id, true, 301);
            //客流量
            var day_customer_count = self.Get("day_customer_count").Value;
            //试穿数
            var day_tryon_nums = self.Get("day_tryon_nums").Value;
            //盒子试穿数
            var day_tryon_h_nums = self.Get("day_tryon_h_nums").Value;
            //备注信息
            var comment = self.Get("comment").Value;
            //现金
            decimal day_xj_price = self.Get("day_xj_price").ToDecimal();
            //替现
            decimal day_market_sums = self.Get("day_market_sums").ToDecimal();
            //现金备注
            var xj_comment = self.Get("xj_comment").Value;
            //昨日现金
            decimal st_cz_xj = self.Get("st_cz_xj").ToDecimal();
            //昨日刷卡
            decimal st_cz_sk = self.Get("st_cz_sk").ToDecimal();
            //昨日微信
            decimal st_cz_wx = self.Get("st_cz_wx").ToDecimal();
            //昨日支付宝
            decimal st_cz_zfb = self.Get("st_cz_zfb").ToDecimal();
            //昨日备注
            var skfs_comment = self.Get("skfs_comment").Value;
            //品牌销售统计
            var brand_comment = self.Get("brand_comment").Value;

            // The detail arrays come from the request body object as arr_skfs and arr_brand. Each
            // element must carry its row id plus sums and enter_sums.
            DbObject arraydb = self.GetDbObject;
            var arr_skfs = arraydb.GetArray("arr_skfs");
            var arr_brand = arraydb.GetArray("arr_brand");

            using (var dbBase = self.GetDbBase())
            {
                DADayKnot dadayknot = new DADayKnot();
                // All row updates and the header update share one transaction committed at the
                // end, so nothing is committed unless every update returns.
                dbBase.BeginTransaction();

                //保存收款方式信息
                foreach (var objSkfs in arr_skfs)
                {
                    // Every skfs row receives the same skfs_comment rather than a comment of its
                    // own. Rows are matched by id, so rows absent from the array keep their
                    // values.
                    var sumSkfs = new
                    {
                        sums = objSkfs.GetDecimal("sums"),
                        enter_sums = objSkfs.GetDecimal("enter_sums"),
                        comment=skfs_comment
                    };
                    dadayknot.PayDayKnotSkfsSave(dbBase, sumSkfs, new { id = objSkfs.GetString("id") });
                }

                //保存品牌销售统计信息
                foreach (var objBrand in arr_brand)
                {
                    // Brand rows follow the same rule: they are matched by id, and each receives
                    // the shared brand_comment.
                    var sumBrand = new
                    {
                        sums = objBrand.GetDecimal("sums"),
                        enter_sums = objBrand.GetDecimal("enter_sums"),
                        comment= brand_comment
                    };
                    dadayknot.PayDayKnotBrandSave(dbBase, sumBrand, new { id = objBrand.GetString("id") });
                }


                // The header update writes only these fields, matched by bill id. The status flags
                // and their dates are left to the submit and revert endpoints.
                var simple = new
                {
                    day_customer_count = day_customer_count,
                    day_tryon_nums = day_tryon_nums,
                    day_tryon_h_nums = day_tryon_h_nums,
                    comment = comment,
                    day_xj_price = day_xj_price,
                    day_market_sums = day_market_sums,
                    xj_comment = xj_comment,
                    st_cz_xj = st_cz_xj,
                    st_cz_sk = st_cz_sk,
                    st_cz_wx = st_cz_wx,
                    st_cz_zfb=st_cz_zfb
                };
                dadayknot.PayDayKnotSave(dbBase, simple, new { id = id });


                dbBase.Commit();
            }
        }
        #endregion

        #region [收款方式明细]
        /*--------------------收款方式方法start--------------------*/

        /// <summary>
        /// 重新计算收款方式
        /// </summary>
        [ApiAttr("business.depotknot.skfs.calc", "重新计算收款方式")]
        public void CalcDayKnotSkfs()
        {
            using (var dbBase = self.GetDbBase())
            {
                DADayKnot dadayknot = new DADayKnot();
                var id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);
                DbObject _obj = null;
                if (!string.IsNullOrEmpty(id))
                {
                    _obj = dadayknot.getCrDateByBill(dbBase, id);
                }
                // The bill's existing skfs rows for this depot are deleted before recalculation,
                // so the recalculated rows replace them instead of being added beside them.
                dadayknot.delDayKnotSkfs(dbBase, id, _obj.GetString("depot_id"));
                dadayknot.doCalcDayKnotSkfs(dbBase, id, _obj.GetString("depot_id"));
            }
        }

        /// <summary>
        /// 查询收款方式
        /// </summary>
        [ApiAttr("business.depotknot.item.skfs.get", "查询店铺日结单收款方式")]
        public CloudDataEntity GetDepotDayKnotPaySkfs()
        {
            CloudDataEntity _result = new CloudDataEntity();
            var id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id, true, 301);

            using (var dbBase = self.GetDbBase())
            {
                DADayKnot dadayknot = new DADayKnot();
                // Skfs rows are read by bill id, and self.Params is passed through to the query.
                _result.Data = JsonHelper.ModelToJson(dadayknot.GetDepotDayKnotPaySkfs(dbBase, id, self.Params));
            }
            return _result;
        }


        /// <summary>
        /// 重新加载所有收款方式
        /// </summary>
        [ApiAttr("business.depotknot.skfs.item.add", "重新加载所有收款方式")]
        public void LoadSkfsAllInfo()
        {
            using (var dbBase = self.GetDbBase())
            {
                DADayKnot dadayknot = new DADayKnot();

                var id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);
                DbObject _obj = null;
                if (!string.IsNullOrEmpty(id))
                {
                    _obj = dadayknot.getCrDateByBill(dbBase, id);
                }
                dadayknot.delDayKnotSkfs(dbBase, id, _obj.GetString("depot_id"));
                // Same delete-then-rebuild order as CalcDayKnotSkfs, but the rebuild uses
                // doCalcDayKnotAllSkfs.
                dadayknot.doCalcDayKnotAllSkfs(dbBase, id, _obj.GetString("depot_id"));
            }
        }

        /// <summary>
        /// 删除为零的收款方式
        /// </summary>
        [ApiAttr("business.depotknot.skfs.item.del", "删除为零的收款方式")]
        public void DeleteSkfsInZero()
        {
            using (var dbBase = self.GetDbBase())
            {
                DADayKnot dadayknot = new DADayKnot();

                var id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);
                // The same zero-row cleanup that EnterDepotDayKnot runs after submitting, exposed
                // on its own and keyed only by bill id.
                dadayknot.DeleteSkfsInZero(dbBase, id);
            }
        }
        #endregion

        #region [品牌销售统计明细]
        /*--------------------品牌销售统计方法start--------------------*/

        /// <summary>
        /// 查询品牌销售统计
        /// </summary>
        [ApiAttr("business.depotknot.item.brand.get", "查询店铺日结单品牌销售统计")]
        public CloudDataEntity GetDepotDayKnotPayBrand()
        {
            CloudDataEntity _result = new CloudDataEntity();
            var id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id, true, 301);

            using (var dbBase = self.GetDbBase())
            {
                DADayKnot dadayknot = new DADayKnot();
                // Brand rows are read by bill id, and self.Params is passed through to the query.
                _result.Data = JsonHelper.ModelToJson(dadayknot.GetDepotDayKnotPayBrand(dbBase, id, self.Params));
            }
            return _result;
        }


        /// <summary>
        /// 重新加载所有品牌销售统计
        /// </summary>
        [ApiAttr("business.depotknot.brand.item.add", "重新加载所有品牌销售统计")]
        public void LoadBrandAllInfo()
        {
            using (var dbBase = self.GetDbBase())
            {
                DADayKnot dadayknot = new DADayKnot();

                var id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);
                DbObject _obj = null;
                if (!string.IsNullOrEmpty(id))
                {
                    _obj = dadayknot.getCrDateByBill(dbBase, id);
                }
                // Existing brand rows are deleted first, so doCalcDayKnotAllBrand replaces them
                // rather than adding duplicates.
                dadayknot.delDayKnotBrand(dbBase, id, _obj.GetString("depot_id"));
                dadayknot.doCalcDayKnotAllBrand(dbBase, id, _obj.GetString("depot_id"));
            }
        }

        /// <summary>
        /// 删除为零的品牌销售统计
        /// </summary>
        [ApiAttr("business.depotknot.brand.item.del", "删除为零的品牌销售统计")]
        public void DeleteBrandInZero()
        {
            using (var dbBase = self.GetDbBase())
            {
                DADayKnot dadayknot = new DADayKnot();

                var id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);
                // Brand counterpart of DeleteSkfsInZero, keyed only by bill id.
                dadayknot.DeleteBrandInZero(dbBase, id);
            }
        }
        #endregion
    }
}
