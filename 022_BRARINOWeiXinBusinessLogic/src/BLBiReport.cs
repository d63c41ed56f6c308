/*
 * Serves the WeChat BI report dialogs over API calls: it reads and saves the set of stores a user
 * has picked, builds the exact-filter template groups a dialog shows, and writes chosen exact
 * filters into temporary tables. Each endpoint reads its inputs through base.self.Get, opens one
 * DbBase inside a using block for the whole call, and returns a CloudDataEntity whose Data is JSON
 * made by JsonHelper. The store-selection pair shares a temporary table name that moves back and
 * forth: GetSelectDepotInfo hands a name to the client in MessageInfo, and SaveSelectDepotInfo
 * later reads the name sent back as dpt_temp. GetFilterTemplate builds one DbObject by calling
 * FilterExactType once per group, and FilterExactType passes each call on to a BLUser that shares
 * this request's Params.
 */
using System;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess;
using Cloud.Public.BusinessLogic;




using BRARINO.WeiXin.DataAccess;

namespace BRARINO.WeiXin.BusinessLogic
{
    /// <summary>
    /// BI报表业务逻辑
    /// </summary>
    [ApiAttr("微信BI报表")]
    public partial class BLBiReport : BaseBusiness
    {
        /// <summary>
        /// 获取已选择的仓店信息
        /// </summary>
        [ApiAttr("business.weixin.bi.dialog.depotpower.get", "查询已选择的仓店")]
        public CloudDataEntity GetSelectDepotInfo()
        {
            // Data is filled with the store rows and MessageInfo with a temporary table name;
            // nothing else is set on the result.
            CloudDataEntity result = new CloudDataEntity();

            // The using block disposes the DbBase when the method returns, so the connection and
            // anything bound to it last only for this request.
            using (DbBase dbBase = base.self.GetDbBase())
            {
                //创建数据访问类
                DABiReport dal = new DABiReport();

                // The client's dpt_temp parameter holds the table name from an earlier selection
                // and goes into select_temp; it can be empty when the dialog opens for the first
                // time.
                string select_temp = base.self.Get("dpt_temp").Value;
                // The names are crossed over: the local dpt_temp holds the value of
                // base.self.GetTempTable, not the request parameter of the same name.
                string dpt_temp = base.self.GetTempTable;

                // The argument order is (db, GetTempTable name, request's table name); swapping
                // the two strings would hand the data access layer the wrong table for each role.
                DbArray dpt_info = dal.GetSelectDepotInfo(dbBase, dpt_temp, select_temp);

                // The store rows are returned as JSON text in Data, not as an object.
                result.Data = JsonHelper.ModelToJson(dpt_info);

                // MessageInfo tells the client which table name to send back as dpt_temp next
                // time. Example: a request with dpt_temp empty gets the GetTempTable name back,
                // while a request with dpt_temp "T1" gets "T1" back unchanged.
                if (string.IsNullOrWhiteSpace(select_temp))
                {
                    result.MessageInfo = dpt_temp;
                }
                else
                {
                    result.MessageInfo = select_temp;
                }
            }

            return result;
        }


        /// <summary>
        /// 更新已选择的仓店信息
        /// </summary>
        [ApiAttr("business.weixin.bi.dialog.depotpower.edit", "更新已选择的仓店")]
        public CloudDataEntity SaveSelectDepotInfo()
        {
            // No Data is set, so a caller only sees success or the message raised below.
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase dbBase = base.self.GetDbBase())
            {
                //创建数据访问类
                DABiReport dal = new DABiReport();

                // select_temp is the name that GetSelectDepotInfo handed out through MessageInfo
                // and that the client sends back as dpt_temp.
                string select_temp = base.self.Get("dpt_temp").Value;
                // An empty or whitespace name means the earlier selection can no longer be found,
                // so the user is asked to pick stores again.
                if (string.IsNullOrWhiteSpace(select_temp))
                {
                    base.self.ShowRaiseMessage("店铺选择已失效，请重新选择店铺！");
                }


                // The flag is read as a bool and passed to the data access layer unchanged; this
                // method does not branch on it.
                bool dtype = base.self.Get("dtype").ToBool();//类型 点击确定时false , 点击绿色按钮更新 true
                // As in GetSelectDepotInfo, the local dpt_temp holds the GetTempTable name, and it
                // is the table created and filled below.
                string dpt_temp = base.self.GetTempTable;

                // dpt_info arrives as a JSON array of store rows from the client and is turned
                // into a DbArray; only its depot_id values are used below.
                DbArray dpt_info_old = JsonHelper.JsonToDbArray(base.self.Get("dpt_info").Value.ToString());

                // The table gets a single BIGINT column, depot_id, and it has to exist before the
                // insert on the next line writes to it.
                dbBase.Execute("CREATE TABLE " + dpt_temp + "(depot_id BIGINT)");
                // Each row is cut down to just depot_id, and the result goes through JSON again so
                // the DbArray has exactly the one column the table has. Example: rows
                // {depot_id:"101", name:"A"} and {depot_id:"102", name:"B"} become
                // {depot_id:"101"} and {depot_id:"102"}. An empty dpt_info gives an empty table.
                dbBase.InsertDbArry(dpt_temp, JsonHelper.JsonToDbArray(JsonHelper.ModelToJson(dpt_info_old.Select(c => new { depot_id = c.GetString("depot_id") }).ToList())));

                // Argument order here is (db, dtype, earlier selection table, freshly filled
                // table), which differs from the order used in GetSelectDepotInfo.
                dal.SaveSelectDepotInfo(dbBase, dtype, select_temp, dpt_temp);
            }

            return result;
        }
        /// <summary>
        /// 获取精确筛选模板数据
        /// </summary>
        [ApiAttr("business.weixin.bi.filter.template.get", "获取精确筛选模板数据")]
        public CloudDataEntity GetFilterTemplate()
        {
            // Data ends up holding the JSON of every filter group gathered below for the requested
            // title.
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dbBase = base.self.GetDbBase())
            {
                // filterData starts empty and grows by reassignment: each FilterExactType call
                // returns the updated object, and the next call works on that value.
                DbObject filterData = new DbObject();
                //控制参数列表
                string check_params = base.self.Get("check_params").Value;
                //抬头标题
                string title = base.self.Get("title").Value;


                // The title blocks are separate ifs rather than else-ifs, but the titles differ,
                // so at most one block runs; an unknown title leaves filterData empty. Each call
                // receives filterData.Count() as it is at that moment, so the first group gets 0
                // and later groups get the running count. This block passes check_params and the
                // -1 to -4 levels, but FilterExactType drops them, so they do not change the
                // result.
                if (title == "all")//BI报表高级筛选
                {
                    //市场类型
                    filterData = FilterExactType(dbBase, filterData, "filter_dpt_type"
                        , filterData.Count()
                        , check_params);
                    //市场区域
                    filterData = FilterExactType(dbBase, filterData, "filter_dpt_area"
                        , filterData.Count()
                        , check_params
                        , -1);
                    //连锁总公司
                    filterData = FilterExactType(dbBase, filterData, "filter_dpt_link_pro"
                       , filterData.Count()
                       , check_params
                       , -2);
                    //连锁分公司
                    filterData = FilterExactType(dbBase, filterData, "filter_dpt_link_city"
                    , filterData.Count()
                    , check_params
                    , -3);
                    //连锁区域公司
                    filterData = FilterExactType(dbBase, filterData, "filter_dpt_link_area"
                        , filterData.Count()
                        , check_params
                        , -4);
                    //上级区域公司
                    filterData = FilterExactType(dbBase, filterData, "filter_dpt_sup_area"
                        , filterData.Count()
                        , check_params
                        , -1);
                    //店铺级别
                    filterData = FilterExactType(dbBase, filterData, "filter_dpt_level"
                        , filterData.Count()
                        , check_params
                        , -1);
                    //款品	品牌
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_brand"
                        , filterData.Count()
                        , check_params);
                    //款品	年份
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_year"
                        , filterData.Count()
                        , check_params);
                    //款品	季度
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_month"
                        , filterData.Count()
                        , check_params);
                    //款品	款式类型
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_type"
                        , filterData.Count()
                        , check_params);
                    //款品	产品大类
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_dl"
                        , filterData.Count()
                        , check_params);
                    //款品	产品小类
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_xl"
                        , filterData.Count()
                        , check_params);
                }

                // Supplier-permission dialog: three supplier groups are added, each with an empty
                // check_params.
                if (title == "power_supp")//供应商权限
                {
                    //供应商类型
                    filterData = FilterExactType(dbBase, filterData, "filter_supptype"
                        , filterData.Count()
                        , "");
                    //对方跟单
                    filterData = FilterExactType(dbBase, filterData, "filter_suppbuyer"
                        , filterData.Count()
                        , "");
                    //供应商分类
                    filterData = FilterExactType(dbBase, filterData, "filter_suppclass"
                        , filterData.Count()
                        , "");
                }

                // Franchisee-permission dialog: six groups are added, covering area, province,
                // city, district, type and the independent-franchisee flag.
                if (title == "power_jms")//加盟商权限
                {
                    //市场地区
                    filterData = FilterExactType(dbBase, filterData, "filter_mch_area"
                        , filterData.Count()
                        , "");
                    //所在省份
                    filterData = FilterExactType(dbBase, filterData, "filter_mch_province"
                        , filterData.Count()
                        , "");
                    //所在城市
                    filterData = FilterExactType(dbBase, filterData, "filter_mch_city"
                        , filterData.Count()
                        , "");
                    //所在区县
                    filterData = FilterExactType(dbBase, filterData, "filter_mch_district"
                        , filterData.Count()
                        , "");
                    //加盟商类型
                    filterData = FilterExactType(dbBase, filterData, "filter_mch_type"
                        , filterData.Count()
                        , "");
                    //独立加盟商
                    filterData = FilterExactType(dbBase, filterData, "filter_mch_onemch"
                        , filterData.Count()
                        , "");
                }

                // Store-permission dialog: nine store groups are added in this order; power_setdpt
                // and power_getdpt below use the same nine in the same order.
                if (title == "power_dpt")//店铺权限
                {
                    //市场类型
                    filterData = FilterExactType(dbBase, filterData, "filter_dpt_type"
                        , filterData.Count()
                        , "");
                    //拥有人
                    filterData = FilterExactType(dbBase, filterData, "filter_dpt_mch"
                        , filterData.Count()
                        , "");
                    //市场区域
                    filterData = FilterExactType(dbBase, filterData, "filter_dpt_area"
                        , filterData.Count()
                        , "");
                    //店铺级别
                    filterData = FilterExactType(dbBase, filterData, "filter_dpt_level"
                        , filterData.Count()
                        , "");
                    //店铺分类
                    filterData = FilterExactType(dbBase, filterData, "filter_dpt_classify"
                        , filterData.Count()
                        , "");
                    //加盟区域
                    filterData = FilterExactType(dbBase, filterData, "filter_dpt_dptarea"
                        , filterData.Count()
                        , "");
                    //加盟专员
                    filterData = FilterExactType(dbBase, filterData, "filter_dpt_commissioner"
                        , filterData.Count()
                        , "");
                    //上级区域
                    filterData = FilterExactType(dbBase, filterData, "filter_dpt_sup_area"
                        , filterData.Count()
                        , "");
                    //加盟代理
                    filterData = FilterExactType(dbBase, filterData, "filter_dpt_agent"
                        , filterData.Count()
                        , "");
                }

                // Style-permission dialog: the longest list, one group per style attribute, from
                // brand through supplier. Their order sets the running count each group receives.
                if (title == "power_sty")//款品权限
                {
                    //款品品牌
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_brand"
                        , filterData.Count()
                        , "");
                    //款品年份 
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_year"
                        , filterData.Count()
                        , "");
                    //季度 
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_month"
                        , filterData.Count()
                        , "");
                    //款品大类
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_dl"
                        , filterData.Count()
                        , "");
                    //款品小类
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_xl"
                        , filterData.Count()
                        , "");
                    //款品成份
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_cloth"
                        , filterData.Count()
                        , "");
                    //羽绒成分
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_xz"
                        , filterData.Count()
                        , "");
                    //款品类型
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_type"
                        , filterData.Count()
                        , "");
                    //款品性别
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_sex"
                        , filterData.Count()
                        , "");
                    //宝贝气质
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_pitch"
                        , filterData.Count()
                        , "");
                    //图案
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_patern"
                        , filterData.Count()
                        , "");
                    //波段
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_bd"
                        , filterData.Count()
                        , "");
                    //销售类型
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_selltype"
                        , filterData.Count()
                        , "");
                    //单位
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_unit"
                        , filterData.Count()
                        , "");
                    //款品造型
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_form"
                        , filterData.Count()
                        , "");
                    //造型师
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_stylist"
                        , filterData.Count()
                        , "");
                    //吊牌价
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_price"
                        , filterData.Count()
                        , "");
                    //面料
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_material"
                        , filterData.Count()
                        , "");
                    //版型
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_template"
                        , filterData.Count()
                        , "");
                    //元素
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_element"
                        , filterData.Count()
                        , "");
                    //颜色
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_colour"
                        , filterData.Count()
                        , "");
                    //服装长度
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_clothlen"
                        , filterData.Count()
                        , "");
                    //版型外形
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_outside"
                        , filterData.Count()
                        , "");
                    //货品厚薄
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_thickness"
                        , filterData.Count()
                        , "");
                    //跟单
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_buyer"
                        , filterData.Count()
                        , "");
                    //回单月份
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_dh_month"
                        , filterData.Count()
                        , "");
                    //回单类型
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_dh_type"
                        , filterData.Count()
                        , "");
                    //特殊属性
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_attribute"
                        , filterData.Count()
                        , "");
                    //配色体系
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_color_system"
                        , filterData.Count()
                        , "");
                    //配色主题
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_color_block"
                        , filterData.Count()
                        , "");
                    //适龄
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_ages"
                        , filterData.Count()
                        , "");
                    //会员类型
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_mbtype"
                        , filterData.Count()
                        , "");
                    //产地
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_produces"
                        , filterData.Count()
                        , "");
                    //尺码组
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_sizegroup"
                        , filterData.Count()
                        , "");
                    //供应商
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_supplier"
                        , filterData.Count()
                        , "");
                }

                // The same nine store groups as power_dpt, for the dialog that sets permissions on
                // area stores.
                if (title == "power_setdpt")//设置权限的地区店铺
                {
                    //市场类型
                    filterData = FilterExactType(dbBase, filterData, "filter_dpt_type"
                        , filterData.Count()
                        , "");
                    //拥有人
                    filterData = FilterExactType(dbBase, filterData, "filter_dpt_mch"
                        , filterData.Count()
                        , "");
                    //市场区域
                    filterData = FilterExactType(dbBase, filterData, "filter_dpt_area"
                        , filterData.Count()
                        , "");
                    //店铺级别
                    filterData = FilterExactType(dbBase, filterData, "filter_dpt_level"
                        , filterData.Count()
                        , "");
                    //店铺分类
                    filterData = FilterExactType(dbBase, filterData, "filter_dpt_classify"
                        , filterData.Count()
                        , "");
                    //加盟区域
                    filterData = FilterExactType(dbBase, filterData, "filter_dpt_dptarea"
                        , filterData.Count()
                        , "");
                    //加盟专员
                    filterData = FilterExactType(dbBase, filterData, "filter_dpt_commissioner"
                        , filterData.Count()
                        , "");
                    //上级区域
                    filterData = FilterExactType(dbBase, filterData, "filter_dpt_sup_area"
                        , filterData.Count()
                        , "");
                    //加盟代理
                    filterData = FilterExactType(dbBase, filterData, "filter_dpt_agent"
                        , filterData.Count()
                        , "");
                }
                // Again the same nine store groups as power_dpt, for the dialog that receives
                // permissions on area stores.
                if (title == "power_getdpt")//领取权限的地区店铺
                {
                    //市场类型
                    filterData = FilterExactType(dbBase, filterData, "filter_dpt_type"
                        , filterData.Count()
                        , "");
                    //拥有人
                    filterData = FilterExactType(dbBase, filterData, "filter_dpt_mch"
                        , filterData.Count()
                        , "");
                    //市场区域
                    filterData = FilterExactType(dbBase, filterData, "filter_dpt_area"
                        , filterData.Count()
                        , "");
                    //店铺级别
                    filterData = FilterExactType(dbBase, filterData, "filter_dpt_level"
                        , filterData.Count()
                        , "");
                    //店铺分类
                    filterData = FilterExactType(dbBase, filterData, "filter_dpt_classify"
                        , filterData.Count()
                        , "");
                    //加盟区域
                    filterData = FilterExactType(dbBase, filterData, "filter_dpt_dptarea"
                        , filterData.Count()
                        , "");
                    //加盟专员
                    filterData = FilterExactType(dbBase, filterData, "filter_dpt_commissioner"
                        , filterData.Count()
                        , "");
                    //上级区域
                    filterData = FilterExactType(dbBase, filterData, "filter_dpt_sup_area"
                        , filterData.Count()
                        , "");
                    //加盟代理
                    filterData = FilterExactType(dbBase, filterData, "filter_dpt_agent"
                        , filterData.Count()
                        , "");
                }
                // Member dialog: four groups are added, covering store, shopping guide, brand and
                // the brand-ownership flag.
                if (title == "power_cstmer")//会员
                {
                    //店铺名称
                    filterData = FilterExactType(dbBase, filterData, "filter_cstmer_dpt"
                        , filterData.Count()
                        , "");
                    //导购姓名
                    filterData = FilterExactType(dbBase, filterData, "filter_cstmer_emp"
                        , filterData.Count()
                        , "");
                    //所属品牌（货品）
                    filterData = FilterExactType(dbBase, filterData, "filter_cstmer_brand"
                        , filterData.Count()
                        , "");
                    //是否货品归属品牌
                    filterData = FilterExactType(dbBase, filterData, "filter_cstmer_type"
                        , filterData.Count()
                        , "");
                }
                // This report title gets four style groups (brand, year, quarter, style type),
                // which are a subset of the all block, with an empty check_params.
                if (title == "售罄率")//BI报表高级筛选
                {
                    //款品	品牌
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_brand"
                        , filterData.Count()
                        , "");
                    //款品	年份
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_year"
                        , filterData.Count()
                        , "");
                    //款品	季度
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_month"
                        , filterData.Count()
                        , "");
                    //款品	款式类型
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_type"
                        , filterData.Count()
                        , "");
                }
                // Same four style groups as the block above, for the best-seller ranking report
                // title.
                if (title == "畅销款排名") {//BI报表高级筛选
                    //款品	品牌
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_brand"
                        , filterData.Count()
                        , "");
                    //款品	年份
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_year"
                        , filterData.Count()
                        , "");
                    //款品	季度
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_month"
                        , filterData.Count()
                        , "");
                    //款品	款式类型
                    filterData = FilterExactType(dbBase, filterData, "filter_sty_type"
                        , filterData.Count()
                        , "");
                }

                // The accumulated groups are serialized together; when no title matched, this
                // serializes the empty DbObject.
                result.Data = JsonHelper.ModelToJson(filterData);
            }

            // The result is returned after the using block has closed the DbBase.
            return result;
        }

        /// <summary>
        /// 根据精确筛选获取panel里的数据插入临时表
        /// </summary>
        [ApiAttr("business.weixin.bi.filter.temp.add", "插入精确筛选模板临时表")]
        public CloudDataEntity GetFilterInsertTemp()
        {
            // On the dialog path Data stays unset; only the report path fills it.
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dbBase = base.self.GetDbBase())
            {
                //精确筛选
                string filter_exact = base.self.Get("filter_exact").Value;

                DABiReport dal = new DABiReport();

                // The title decides which of two insert routines runs.
                string title = base.self.Get("title").Value;
                #region 如果是按钮列表，单独处理
                // The seven permission and member dialog titles are kept as they are; any other
                // title, including "all" and report titles such as the sell-through one, is
                // cleared to "".
                switch (title)
                {
                    case "power_supp":
                    case "power_jms":
                    case "power_dpt":
                    case "power_sty":
                    case "power_setdpt":
                    case "power_getdpt":
                    case "power_cstmer":
                        // A matching dialog title keeps its value and is later passed to
                        // InsertExactByDialog.
                        break;
                    default:
                        // Clearing the title sends every other request down the InsertExact branch
                        // below.
                        title = "";
                        break;
                }
                #endregion

                // The cleared empty string is the marker that separates the two paths, so a real
                // title that happened to be "" would also go to InsertExact.
                if (title != "")
                {
                    // The dialog path hands over the raw filter_exact text together with the title
                    // and returns nothing to the client.
                    InsertExactByDialog(dbBase, filter_exact, title);
                }
                else
                {
                    // InsertExact returns a DbObject, and only the four keys copied below reach
                    // the client.
                    DbObject filter_exact_temp = InsertExact(dbBase, filter_exact);

                    DbObject rst = new DbObject();
                    // temp_dpt and temp_style carry the names of the store and style temporary
                    // tables built from the exact filter.
                    rst.Add("temp_dpt", filter_exact_temp.GetString("temp_dpt"));
                    rst.Add("temp_style", filter_exact_temp.GetString("temp_style"));
                    // isdpt and issty are flags telling the client whether a store filter and a
                    // style filter apply.
                    rst.Add("isdpt", filter_exact_temp.GetBoolean("isdpt"));
                    rst.Add("issty", filter_exact_temp.GetBoolean("issty"));
                    // The four fields are sent as JSON in Data.
                    result.Data = JsonHelper.ModelToJson(rst);
                }

            }
            // On the dialog path this is the empty result created at the start.
            return result;
        }

        /// <summary>
        /// The filter groups of BLUser.FilterExactType (BLUser.ExactFilterTypes.cs), asked here by their
        /// group_filter name: "filter_dpt_type" is the group of type "dpt_type".
        /// check_params and level are passed by the callers and read by no form of it here.
        /// </summary>
        private DbObject FilterExactType(DbBase db, DbObject obj, string filter, int count, string check_params, int level = 0)
        {
            // The "filter_" prefix is removed to get the group type. Example: "filter_dpt_type"
            // becomes "dpt_type". A name without the prefix is passed on unchanged.
            string type = filter.StartsWith("filter_") ? filter.Substring("filter_".Length) : filter;
            // A new BLUser is made for each call and shares this request's Params, so it reads the
            // same inputs. It gets the database, the accumulating object, the type and the count,
            // and what it returns becomes the caller's new filterData.
            return new BLUser { Params = self.Params }.FilterExactType(db, obj, type, count);
        }
    }
}
