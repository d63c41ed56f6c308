/*
 * Backs the logistics dispatch-confirmation screens: a field list from DAFieldsQuota, two paged
 * queries (dispatch and receipt) that each pick a DALogisticsSet method by whether the caller is a
 * single-department user, and a drill-down that returns SQL text plus a fixed column list. Each
 * paged method builds a DbPageTable from the request's page index, hands it to the DAO, and
 * returns the page's JSON with its RecordCount. Only GetData's non-single-department branch
 * changes rows after the query, adding an exp_states value computed from box counts.
 */
using System.Collections.Generic;
using System.Linq;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.DataService.System.DataAccess.Field;
using Cloud.DataService.BusinessLogic;
using BRARINO.SmartShop.DataAccess;
using Cloud.Public.BusinessLogic.system;
using Cloud.Public.DataAccess.fields;

namespace BRARINO.SmartShop.BusinessLogic
{
    [ApiAttr("商品智能-物流发货确认-业务管理")]
    public class BLLogisticsSet : BaseBusiness
    {
        /// <summary>
        /// 获取查询界面字段列表
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartshop.logisticsset.fields.get", "获取查询界面字段列表")]
        public CloudDataEntity GetFields()
        {
            CloudDataEntity result = new CloudDataEntity();
            DAFieldsQuota daldfields = new DAFieldsQuota();
            // The field definitions come straight from DAFieldsQuota without opening a database
            // connection.
            result.Data = JsonHelper.ModelToJson(daldfields.GetLogisticsSetQueryFields());
            return result;
        }

        /// <summary>
        /// 获取查询界面数据列表
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartshop.logisticsset.data.get", "获取查询界面数据列表")]
        public CloudDataEntity GetData()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = this.self.GetDbBase())
            {
                DALogisticsSet dao = new DALogisticsSet();
                DbPageTable page = new DbPageTable();
                page.PageIndex = this.self.Params.PageIndex;
                //从系统参数获取页面查询行数
                int pagesize=this.self.SystemParams.GetInt32("P1022008");
                if(pagesize<=0)
                {
                    pagesize=this.self.Params.PageSize;
                }
                page.PageSize = pagesize;

                if (this.self.Params.UserType == EnumUserType.Single_depart)   //单部门
                {
                    // Single-department users get pageQuerydpt, and its rows are returned as
                    // queried with no exp_states added.
                    page = dao.pageQuerydpt(db, page, this.self.Params);
                    result.Data = page.ToJson();
                    result.RecordCount = page.RecordCount;
                }
                else
                {
                    page = dao.pageQuery(db, page, this.self.Params);
                    // exp_states is derived per row from the two box counts. With box_count 5:
                    // ok_box_count 5 gives 1, 0 gives 0, and 3 gives 2. With both counts 0, the
                    // first test fails on box_count > 0 and the second sets 0.
                    foreach (var item in page.Data)
                    {
                        int box_count = item.GetInt32("box_count");
                        int ok_box_count = item.GetInt32("ok_box_count");
                        if (box_count == ok_box_count && box_count > 0)
                        {
                            item.Set("exp_states", 1);
                        }
                        else if (ok_box_count == 0)
                        {
                            item.Set("exp_states", 0);
                        }
                        else if (ok_box_count < box_count)
                        {
                            item.Set("exp_states", 2);
                        }

                    }
                    result.Data = page.ToJson();
                    result.RecordCount = page.RecordCount;
                }
            }
            return result;
        }

        /// <summary>
        /// 获取物流收货数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartshop.logisticsget.data.get", "获取物流收货数据")]
        public CloudDataEntity GetDataExpresSet()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = this.self.GetDbBase())
            {
                DALogisticsSet dao = new DALogisticsSet();
                DbPageTable page = new DbPageTable();
                // Unlike GetData, no page size is assigned here, so the page keeps whatever size
                // DbPageTable is constructed with.
                page.PageIndex = this.self.Params.PageIndex;
                
                // Both branches pass rows through unchanged; they differ only in which DAO method
                // runs.
                if (this.self.Params.UserType == EnumUserType.Single_depart)   //单部门
                {
                    page = dao.pageQueryGetdpt(db, page, this.self.Params);
                    result.Data = page.ToJson();
                    result.RecordCount = page.RecordCount;
                }
                else
                {
                    page = dao.pageQueryGet(db, page, this.self.Params);
                    result.Data = page.ToJson();
                    result.RecordCount = page.RecordCount;
                }
            }
            return result;
        }

        /// <summary>
        /// 物流发货穿透数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.logisticsset.penet.data.get", "获取物流发货穿透")]
        public CloudDataEntity GetLogisticsSetPenet()
        {
            string id = this.self.Get("id").Value;
            // The id is validated before the column list is built or a connection is opened.
            this.self.CheckStringParams("id", id, true, 301);

            CloudDataEntity result = new CloudDataEntity();

            List<CloudFieldEntity> fields = GetLogisticsSetPenetFields();

            DALogisticsSet dao = new DALogisticsSet();
            using (DbBase db=this.self.GetDbBase())
            {
                // Data carries a SELECT statement rather than rows: the string returned by
                // GetLogisticsSetPenetQueryData is placed after "from", and the results are
                // ordered by code, then sure_date.
                result.Data = "select * from " + dao.GetLogisticsSetPenetQueryData(db, id) + " order by code,sure_date";
            }
            // The drill-down column layout travels in MessageInfo as JSON, alongside the SQL text
            // in Data.
            result.MessageInfo = JsonHelper.ModelToJson(fields);
            return result;
        }

        /// <summary>
        /// 物流发货穿透字段列表
        /// </summary>
        /// <returns></returns>
        private List<CloudFieldEntity> GetLogisticsSetPenetFields()
        {
            // The list is rebuilt on every call, and its entry order is the order of the
            // drill-down columns.
            List<CloudFieldEntity> fields = new List<CloudFieldEntity>()
            {
                new CloudFieldEntity(100001, "formtype","业务类型",88),
                new CloudFieldEntity(100002, "code","发/合单流水号",165),
                new CloudFieldEntity(100003, "setdepotid","发货地编号",88),
                new CloudFieldEntity(100004, "setdepot_name","发货地名称",99),
                new CloudFieldEntity(100005, "boxcode","装箱单流水号",165),
                new CloudFieldEntity(100006, "fhqrname","物流出货确认人",88),
                new CloudFieldEntity(100007, "fhqrdate","物流出货确认时间",120),
                new CloudFieldEntity(100007, "st_weight","重量",120),
                new CloudFieldEntity(100007, "express_code","物流单号",120),
                new CloudFieldEntity(100007, "express_company","物流公司",120),
                new CloudFieldEntity(100008, "depotid","收货地编号",88),
                new CloudFieldEntity(100009, "depot_name","收货地名称",99),
                new CloudFieldEntity(100010, "sure_date","发/合单发货登账时间",120),
                new CloudFieldEntity(100011, "sure_name","发/合单发货登账人",77),
                new CloudFieldEntity(100012, "get_sure","发/合单收货登账标识",66)
            };
            return fields;
        }
    }
}
