/*
 * Exposes the store day-end monitor through two read endpoints and two write endpoints. The read
 * endpoints pass the request parameters straight to DADepotDayEndMonitor and return its result as
 * JSON. The write endpoints set the day-end date, either for the depots selected by the request
 * parameters or for one depot. Each write records the same values twice, first in the monitor data
 * and then in its log, through paired data-access calls on one dbBase.
 */
using System.Data.Common;

using Cloud.Public;

using Cloud.Public.Entity;

using BRARINO.Depot.DataAccess;
using Cloud.Public.DataAccess;

namespace BRARINO.Depot.BusinessLogic 
{
    /// <summary>
    /// 店铺日结监控
    /// </summary>
    public class BLDepotDayEndMonitor : BaseBusiness
    {
        /// <summary>
        /// 未结算数据查询
        /// </summary>
        [ApiAttr("business.depot.dayend.monitor.get", "查询店铺日结监控")]
        public CloudDataEntity QueryDepotDayEndMonitor()
        {
            CloudDataEntity _result = new CloudDataEntity();

            using (var dbBase = self.GetDbBase())
            {
                DADepotDayEndMonitor dadepotdayendmonitor = new DADepotDayEndMonitor();

                var data = dadepotdayendmonitor.QueryDepotDayEndMonitor(dbBase, self.Params);

                _result.Data = JsonHelper.ModelToJson(data);

            }

            return _result;
        }

        /// <summary>
        /// 日志查询
        /// </summary>
        [ApiAttr("business.depot.dayend.monitor.log.get", "查询店铺日结监控日志")]
        public CloudDataEntity QueryDepotDayEndMonitorlog()
        {
            CloudDataEntity _result = new CloudDataEntity();

            using (var dbBase = self.GetDbBase())
            {
                DADepotDayEndMonitor dadepotdayendmonitor = new DADepotDayEndMonitor();

                var data = dadepotdayendmonitor.QueryDepotDayEndMonitorLog(dbBase, self.Params);

                _result.Data = JsonHelper.ModelToJson(data);

            }

            return _result;
        }

        /// <summary>
        /// 设置结算日期（批量）
        /// </summary>
        [ApiAttr("business.depot.dayend.monitor.date.batchset", "按店铺批量设置结算日期")]
        public CloudDataEntity BatchSetDepotDayEndMonitorDate()
        {
            CloudDataEntity _result = new CloudDataEntity();

            using (var dbBase = self.GetDbBase())
            {
                DADepotDayEndMonitor dadepotdayendmonitor = new DADepotDayEndMonitor();
                
                // Batch mode takes dayend_date exactly as sent and stamps it with the current time
                // and user. Which depots change is left to the data-access call, which receives
                // self.Params.
                var obj = new
                {
                    dayend_date = self.Get("dayend_date").Value,
                    up_date = self.GetDate,
                    up_name = self.UserName
                };
                dadepotdayendmonitor.BatchSetDepotDayEndMonitorDate(dbBase, obj, self.Params);
                // The log write reuses the same object, so the log matches the update. The
                // returned result carries no data or message.
                dadepotdayendmonitor.BatchSetDepotDayEndMonitorDateLog(dbBase, obj, self.Params);
            }
            return _result;
        }


        /// <summary>
        /// 设置结算日期
        /// </summary>
        [ApiAttr("business.depot.dayend.monitor.date.set", "设置结算日期")]
        public CloudDataEntity SetDepotDayEndMonitorDate()
        {
            CloudDataEntity _result = new CloudDataEntity();

            using (var dbBase = self.GetDbBase())
            {
                //店铺
                var depot_id = self.Get("depot_id").Value;
                self.CheckStringParams("店铺编号", depot_id, true, 301);
                DADepotDayEndMonitor dadepotdayendmonitor = new DADepotDayEndMonitor();
                // The current record is fetched through self.Params rather than by the depot_id
                // just read. Its Count tells whether a record exists.
                var daymonitor = dadepotdayendmonitor.GetDepotDayEndMonitorDate(dbBase, self.Params);
                //结算日期

                string dayend_date = "";
                // 管理员 callers cannot choose the date. It becomes the day after the stored
                // dayend_date, or the day after self.GetDate when nothing is stored. For example,
                // a stored day N yields day N+1 as yyyy-MM-dd text. Other callers supply
                // dayend_date directly.
                if (self.Params.UserType ==  EnumUserType.管理员)
                {
                    //判断数据库是否有数据
                    if (daymonitor.Count > 0)
                    {
                        var day = daymonitor.GetDateTime("dayend_date");
                        dayend_date = day.AddDays(1).ToString("yyyy-MM-dd");
                    }
                    else
                    {
                        var cday = self.GetDate.AddDays(1);
                        dayend_date = cday.ToString("yyyy-MM-dd");
                    }
                }
                else
                {
                    dayend_date = self.Get("dayend_date").Value;
                }
                var obj = new
                {
                    depot_id = depot_id,
                    dayend_date = dayend_date,
                    up_date = self.GetDate,
                    up_name = self.UserName
                };
                // The monitor update and its log entry take the same object, so both record the
                // same depot, date, time and user.
                dadepotdayendmonitor.SetDepotDayEndMonitorDate(dbBase, obj);
                dadepotdayendmonitor.SetDepotDayEndMonitorDateLog(dbBase, obj);


            }
            return _result;
        }
    }
}
