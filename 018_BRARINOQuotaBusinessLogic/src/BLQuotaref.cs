/*
 * Creates allocation (quota) bills from demand (indent) bills and serves the fields and queries of
 * the reference screen. Ref_Add does the creation inside one transaction. It reads the indent,
 * maps its d_type to a form ID and a reference code, and inserts the quota header. It then links
 * the two bills and records a reference row, and it copies detail rows, box rows and totals when
 * asked. For batches, BatchSureRabbitMQ bulk-copies the posted id table into a temp table,
 * registers the rows, and sends one queue message per returned bill. BatchSureRabbitMQDo handles
 * one bill id by setting "id" and calling Ref_Add, then logging the outcome.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Cloud.Public;
using Cloud.Public.DataAccess.fields;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using BRARINO.Quota.DataAccess;
using Cloud.Public.BusinessLogic.RabbitMQ;
using Cloud.Public.BusinessLogic.system;

namespace BRARINO.Quota.BusinessLogic
{
    [ApiAttr("配货单参照业务处理")]
    public class BLQuotaref : BaseBusiness
    {
        /// <summary>
        /// 参照界面查询需求单字段
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.quotarz.indentfields.ref", "参照界面查询需求单字段")]
        public CloudDataEntity GetQuotaFields()
        {
            // fieldref supplies the search-screen fields, and fieldmem supplies the column
            // metadata of the result grid. Both are returned in the same entity.
            DAFieldsRefbill fieldref = new DAFieldsRefbill();
            DAMemTableFields fieldmem = new DAMemTableFields();

            //查询界面字段
            CloudDataEntity de = new CloudDataEntity();
            de.Data = JsonHelper.ModelToJson(fieldref.GetQuotaFromIndent());

            //查询的字段信息
            de.Fields = fieldmem.GetRefQuotaFromIndentFields();

            return de;
        }

        /// <summary>
        /// 需求单参照界面查询数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.quotarz.indentdata.ref", "需求单参照界面查询数据")]
        public CloudDataEntity QueryData()
        {
            CloudDataEntity ds = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DAQuotaref da = new DAQuotaref();

                //查询配置
                DbPageTable page = new DbPageTable();
                // The page index comes from the request. The "dtype" tag is passed through to
                // QueryIndentNew unchanged.
                page.PageIndex = self.Get("pageindex").ToInt32();

                //款式SKU总数量信息
                int tag = self.Get("dtype").ToInt32();

                //Query
                page = da.QueryIndentNew(db, page, self.Params, tag);

                //赋值
                ds.Data = page.Sql;
            }

            // Data holds the Sql property of the page object returned by QueryIndentNew, not a row
            // set.
            return ds;
        }

        /// <summary>
        /// 配货单参照界面获取需求单列表
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.quotaref.indentdata.list.get", "配货单参照界面获取需求单列表")]
        public CloudDataEntity QueryIndentData()
        {
            CloudDataEntity ds = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DAQuotaref da = new DAQuotaref();
                //款式SKU总数量信息
                int tag = self.Get("dtype").ToInt32();

                // Params.Tag selects the step. Tag 1 returns the text produced by QueryIndent3,
                // and tag 2 passes the "datatable" parameter as the SQL argument of
                // QueryIndentData_3. Any other tag returns an empty entity.
                int itag = self.Params.Tag;
                if (itag == 1)
                {
                    string sql = da.QueryIndent3(db, self.Params, tag);
                    ds.Data = sql;
                    return ds;
                }
                else if (itag == 2)
                {
                    string sql = self.Get("datatable").Value;
                    ds.Data = da.QueryIndentData_3(db, sql, self.Params);
                    return ds;
                }
            }

            return ds;
        }


        /// <summary>
        /// 参照需求单生成配货单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.quotarz.indenttoquota.ref", "参照需求单生成配货单")]
        public CloudDataEntity Ref_Add()
        {
            //返回结果
            CloudDataEntity oResult = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                // The transaction starts before any write. Everything up to Commit, from the
                // header through the price refresh, belongs to it.
                db.BeginTransaction();

                DAQuotaref da = new DAQuotaref();

                //获取操作单据(需求单ID)
                string indentID = self.Get("id").Value;
                // The indent id comes from self.Params. BatchSureRabbitMQDo sets it there before
                // calling this method.
                self.CheckStringParams("单据id", indentID, true, 301);

                //参照序列号生成

                DASystemFormBill oSys = new DASystemFormBill();

                //获取单据ID
                string id = self.NewId;

                //需求单信息
                DbObject bill = da.GetIndent(db, indentID);

                // An empty result means the indent no longer exists.
                if (bill.IsEmpty())
                {
                    self.ShowRaiseMessage("需求单已删除，不允许此操作！");
                }

                // A sure value of 0 means the indent is not posted, and creating a quota from it
                // is refused.
                if (bill.GetInt32("sure") == 0)
                {
                    self.ShowRaiseMessage("需求单已反登帐，不允许此操作！");
                }
                // The settlement depot defaults to the indent's own, but the filter_form_setdpt
                // parameter overrides it when present.
                string setdepot_id = bill.GetString("setdepot_id");
                if (self.Params.CheckParameter("filter_form_setdpt"))
                {
                    setdepot_id = self.Get("filter_form_setdpt").Value;
                }

                //4.配货
                int FormID = 0;

                //调拨配货
                if (bill.GetInt32("d_type") == 0)
                {
                    // d_type 0 to 4 map to form IDs 2 to 6 (for example, d_type 3 gives 5). Any
                    // other d_type leaves FormID at 0, and that value is stored as afd_id.
                    FormID = 2;
                }

                //批发配货
                if (bill.GetInt32("d_type") == 1)
                {
                    FormID = 3;
                }

                //联营配货
                if (bill.GetInt32("d_type") == 2)
                {
                    FormID = 4;
                }

                //空调出
                if (bill.GetInt32("d_type") == 3)
                {
                    FormID = 5;
                }

                //领用
                if (bill.GetInt32("d_type") == 4)
                {
                    FormID = 6;
                }

                //当前系统参数的店级扣率(需求参照配货时，如果是调拨配货，参照入库店扣率)
                decimal sys_depot_rate = da.getdjkj_rate(db, new { depot_id = bill.GetString("depot_id") });

                //3.新增配货单
                var addQuota = new
                {
                    id = id,
                    code_tmp = 0,
                    code = oSys.GetID(db, EnumFormType.FormType_012, self.UserId, id),
                    cz_id = bill.GetString("id"),
                    indent_code = bill.GetValue("code"),
                    afd_id = FormID,
                    merchant_id = bill.GetString("setmerchant_id"),
                    setdepot_id = setdepot_id,
                    setmerchant_id = bill.GetString("merchant_id"),
                    depot_id = bill.GetString("depot_id"),
                    date_cr = self.GetDate,
                    date_sys = bill.GetValue("get_date"),
                    date_happen = self.GetDate,
                    comment = bill.GetValue("comment"),
                    selltype = bill.GetValue("selltype"),
                    salestype = bill.GetValue("salestype"),
                    moneys = 0,
                    z_moneys = 0,
                    m_moneys = 0,
                    date_stime = self.GetDate,
                    h_user = self.UserId,
                    h_nickname = self.UserName,
                    sure = 1,
                    flag = 1,
                    tag = 0,
                    cz_flag = 0,
                    backrate = bill.GetValue("backrate"),
                    backdate = bill.GetValue("backdate"),
                    setdjkj_rate = (FormID == 2 ? sys_depot_rate : 0)
                };

                // The header swaps the parties: the quota's merchant_id is the indent's
                // setmerchant_id, and the other way round. All amounts start at 0 and are only
                // filled by UpdateSummany when detail rows are copied. setdjkj_rate is set only
                // for FormID 2, and the code is drawn from the FormType_012 sequence.
                da.AddQuota(db, addQuota);

                //状态处理
                oSys.UpdateCzcode(id, bill.GetString("id"));

                //更新需求单配货标识
                string tagEnum = bill.GetValue("d_type").ToString();
                int czcode = 0;
                // The switch compares the string form of d_type. "0" to "4" give reference codes
                // 1007 to 1011, in step with the FormID mapping above, and any other value leaves
                // czcode at 0.
                switch (tagEnum)
                {
                    case "0":
                        czcode = 1007;
                        break;
                    case "1":
                        czcode = 1008;
                        break;
                    case "2":
                        czcode = 1009;
                        break;
                    case "3":
                        czcode = 1010;
                        break;
                    case "4":
                        czcode = 1011;
                        break;
                }

                // Records the link on the indent side: code carries the indent id and cz_id the
                // new quota id.
                var upIndentCz = new { code = addQuota.cz_id, cz_id = addQuota.id };

                da.addIndentcz(db, upIndentCz);

                //更新参照中间表
                //如果为空则写入否则更新
                DbObject refhav = da.formrefbill(db, bill.GetString("id"), (int)EnumFormType.FormType_012, czcode);
                // The lookup is by indent id, form type 012 and czcode. When no row exists, a new
                // one is inserted with flag and tag 1; otherwise the existing row is updated
                // without passing czcode.
                if (refhav == null)
                {
                    var addref = new
                    {
                        id = self.NewId,
                        flag = 1,
                        from_id = bill.GetValue("id"),
                        afd_id = (int)EnumFormType.FormType_012,
                        to_afd_id = czcode,
                        tag = 1
                    };

                    da.AddFromRef(db, addref);
                }
                else
                {
                    da.UptFromRef(db, bill.GetString("id"), (int)EnumFormType.FormType_012);
                }

                //添加子表(这里可能需要根据表体配置进行添加,否则会报错)
                if (self.Params.CheckParameter("filter_ref_sub"))
                {
                    string disk_rate = "";
                    // disk_rate carries a region id, not a numeric rate. It and is_sys_set change
                    // only when both system parameters are on and both lookups return data.
                    bool is_sys_set = false;
                    //获取地区店扣
                    if (SystemParamsHelper.GetParams().GetBoolean("P1005012") && SystemParamsHelper.GetParams().GetBoolean("P1005111"))
                    {
                        // Both lookups use the new quota id, so they depend on the header inserted
                        // by AddQuota earlier in the same transaction.
                        var fhselect = da.CheckIsFHdpt(db, id);
                        var vregion_id = da.GetVRegionId(db, id);
                        if (!fhselect.IsEmpty() && !vregion_id.IsEmpty())
                        {
                            disk_rate = vregion_id.GetString("vregion_id");
                            is_sys_set = true;
                        }
                    }
                    // Detail rows are read from the indent using the settlement depot chosen
                    // above, which may be the filter_form_setdpt override.
                    DbArray dis = da.GetIndentSub(db, indentID, addQuota.setdepot_id, self.Params, disk_rate, is_sys_set);

                    //款式ID符合
                    DbObject styleid = new DbObject();
                    foreach (DbObject row in dis)
                    {
                        // Builds a map from each indent style_id to a newly generated key. The
                        // style_id written on each quota sub row is this key, not the indent's own
                        // style id.
                        styleid.Set(row.GetString("style_id"), self.NewId);
                    }

                    //这里穿透参数的处理（比如写入特定子段值）
                    //其他常规属性参照过来
                    foreach (DbObject row in dis)
                    {
                        var subAdd = new
                        {
                            id = self.NewId,
                            quota_id = id,
                            style_id = styleid.GetValue(row.GetString("style_id")),
                            clothing_id = row.GetValue("clothing_id"),
                            nums = row.GetValue("nums"),
                            j_cost = row.GetValue("j_cost"),
                            j_price = row.GetValue("j_price"),
                            x_price = row.GetValue("x_price"),
                            discount = row.GetValue("discount"),
                            s_price = row.GetValue("s_price"),
                            comment = row.GetValue("comment"),
                        };

                        // Each indent detail row becomes one quota sub row, carrying its quantity,
                        // prices, discount and comment.
                        da.AddQuotaSub(db, subAdd);
                    }

                    //拆箱
                    DbArray styleitem = da.GetQuotaStyle(db, id);

                    //新增款式子表
                    foreach (DbObject row in styleitem)
                    {
                        // Box rows read back from the new quota keep the id returned by
                        // GetQuotaStyle. box_id is "L" plus boxid left-padded with zeros to five
                        // characters, so "12" becomes "L00012" and a longer value stays unpadded.
                        var subAddStyle = new
                        {
                            id = row.GetString("id"),
                            quota_id = id,
                            box_id = "L" + row.GetString("boxid").PadLeft(5, '0'),
                            style_id = row.GetValue("style_id"),
                            nums = row.GetValue("nums"),
                            j_cost = row.GetValue("j_cost"),
                            j_price = row.GetValue("j_price"),
                            x_price = row.GetValue("x_price"),
                            discount = row.GetValue("discount"),
                            s_price = row.GetValue("s_price"),
                            comment = row.GetValue("comment"),
                        };

                        da.AddQuotaStyle(db, subAddStyle);
                    }

                    //更新单据主表的汇总数据
                    DbObject summany = da.GetQuotaSummany(db, id);

                    // Totals are read from the rows just inserted. The znums column feeds the
                    // zsums field, and the others keep their names.
                    var updates = new
                    {
                        zsums = summany.GetValue("znums"),
                        spsums = summany.GetValue("spsums"),
                        jcsums = summany.GetValue("jcsums"),
                        xpsums = summany.GetValue("xpsums"),
                        jpsums = summany.GetValue("jpsums"),
                    };

                    da.UpdateSummany(db, updates, id);

                    //联动自动刷新相关信息(生成单据后马上刷新金额)
                    if (self.SystemParams.GetBoolean("P1005008"))
                    {
                        // When P1005008 is on, prices are refreshed for the new quota with form
                        // code 1021001. This runs before Commit, inside the same transaction.
                        BLStylePriceRefreshPublic price = new BLStylePriceRefreshPublic(self.Params);
                        price.RefreshPricePublic(db, addQuota.id, 1021001);
                    }
                }

                // Commit comes only after the header, the links, the reference row and any detail,
                // box and total writes.
                db.Commit();

                DASellref da_sellref = new DASellref();

                DbObject logistinfo = da_sellref.GetLogistics(db, bill.GetString("id"));

                // Logistics data of the indent are copied only when a row is found. The copy is
                // attached to the new quota through parent_id.
                if (logistinfo.Count > 0)
                {
                    da_sellref.AddLogisticeItem(db, new
                    {
                        id = self.NewId,
                        parent_id = addQuota.id,
                        dt_oper = self.GetDate,
                        exp_name = logistinfo.GetValue("exp_name"),
                        exp_number = logistinfo.GetString("exp_number"),
                        set_company = logistinfo.GetValue("set_company"),
                        set_name = logistinfo.GetValue("set_name"),
                        set_province = logistinfo.GetString("set_province"),
                        set_phone = logistinfo.GetString("set_phone"),
                        set_mobile = logistinfo.GetValue("set_mobile"),
                        set_address = logistinfo.GetString("set_address"),
                        get_company = logistinfo.GetValue("get_company"),
                        get_name = logistinfo.GetString("get_name"),
                        get_province = logistinfo.GetString("get_province"),
                        get_phone = logistinfo.GetString("get_phone"),
                        get_mobile = logistinfo.GetValue("get_mobile"),
                        get_address = logistinfo.GetString("get_address"),
                        exp_nums = logistinfo.GetValue("exp_nums"),
                        exp_cartons = logistinfo.GetValue("exp_cartons"),
                        exp_weight = logistinfo.GetValue("exp_weight"),
                        exp_weight_sure = logistinfo.GetValue("exp_weight_sure"),
                        exp_extra = logistinfo.GetValue("exp_extra"),
                        exp_discount = logistinfo.GetValue("exp_discount"),
                        exp_s_price = logistinfo.GetValue("exp_s_price"),
                        exp_fkfs = logistinfo.GetValue("exp_fkfs"),
                        exp_y_price = logistinfo.GetValue("exp_y_price"),
                        exp_capacity = logistinfo.GetValue("exp_capacity"),
                        comment = logistinfo.GetValue("comment"),
                        sys_date = self.GetDate,
                        sys_user = self.UserName
                    });
                }

                oResult.Data = JsonHelper.ModelToJson(da.GetQuotaItem(db, id));
                // Data carries the new quota as JSON, and Value carries its generated code, which
                // BatchSureRabbitMQDo logs as code0.
                oResult.Value = addQuota.code;
            }
            return oResult;
        }

        /// <summary>
        /// 参照需求生成配货单消息投递
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.quota.batch.refindent.rabbitmq", "投递参照需求生成配货单消息")]
        public CloudDataEntity BatchSureRabbitMQ()
        {
            //返回结果
            CloudDataEntity de = new CloudDataEntity();

            //更改业务对象
            DAQuotaref da = new DAQuotaref();

            DbArray ay = JsonHelper.JsonToDbArray(self.Get("id").Value);

            // Batch queuing requires both P1001100 and P1001156 to be on.
            if (!base.SystemParams.GetBoolean("P1001100") || !base.SystemParams.GetBoolean("P1001156"))
            {
                self.ShowRaiseMessage("参数未配置，暂不支持此功能，请联系系统管理员！");
            }

            string guid = string.Empty;

            using (DbFactory dbtemp = self.GetDbTemp())
            {
                // guid holds the temp table name returned by GetTMPtable. The same "id" JSON is
                // parsed again here as a DataTable for bulk copy.
                guid = this.GetTMPtable(dbtemp, JsonHelper.JsonToModel<DataTable>(self.Get("id").Value));
            }

            using (DbBase db = self.GetDbBase())
            {
                //存储并获取数据
                DbArray oitems = da.InsertAndQueryOKItems(db, guid, "u_indent", "1.批量参照需求生成配货单", self.UserId, self.UserName);

                // One message is sent for each row returned by InsertAndQueryOKItems, keyed by its
                // bill_id. Each message carries a CloudParamEntity rebuilt from the JSON of the
                // current parameters.
                foreach (DbObject item in oitems)
                {
                    ProducterHelper.SendRabbitMQ(
                        JsonHelper.JsonToModel<CloudParamEntity>(JsonHelper.ModelToJson(self.Params)), EnumProducterType.Next_bill_Ref
                        , item.GetString("bill_id"), null, "id"
                    );
                }

                // The count reported is the number of rows queued, not the number of rows posted.
                de.MessageInfo = string.Format("已排队 {0} 张单据到系统后台运行，请稍后查询操作进度。", oitems.Count.ToString());

                return de;
            }
        }
        /// <summary>
        /// 参照需求生成配货单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.rabbitMQ.quotarefindent.do", "参照需求生成配货单")]
        public CloudDataEntity BatchSureRabbitMQDo()
        {
            CloudDataEntity de = new CloudDataEntity();
            //请求参数信息
            string id = self.Get("ids").Value;
            // This method handles a single indent id, taken from the "ids" parameter.
            DAQuotaref da = new DAQuotaref();

            //初始化
            string typename = "1.批量参照需求生成配货单";


            string tablename = "u_indent";

            self.CheckStringParams("单据编号", id, true, 301);

            //单据
            self.Params.Set("id", id, CloudDataType.Text);

            // indentBill starts as null, so the catch block can log an empty code2 when GetIndent
            // fails.
            DbObject indentBill = null;

            using (DbBase db = self.GetDbBase())
            {
                // Any exception from GetIndent or Ref_Add is logged with states -1 and not
                // rethrown. The entity is returned as it stood.
                try
                {
                    //采购需求信息获取
                    indentBill = da.GetIndent(db, id);
                    // When no indent is found, the method returns an empty entity without writing
                    // a log.
                    if (indentBill == null)
                    {
                        return de;
                    }

                    // Ref_Add reads the "id" value that was set in self.Params just before.
                    de = this.Ref_Add();

                    // A success log records the quota code (code0), the indent id (code1) and the
                    // indent code (code2), with states 1.
                    if (de.Success)
                    {
                        //操作日志
                        var logger = new
                        {
                            typename = tablename,
                            bill_id = self.NewId,
                            msg = string.Format("参照生成配货单成功[{0}] ", self.GetDate.ToString("yyyy-MM-dd HH:mm:ss")),
                            sys_date = self.GetDate,
                            date_stime = self.GetDate,
                            opcode = typename,
                            cr_user = self.UserId,
                            cr_name = self.UserName,
                            states = 1,
                            code0 = de.Value,
                            code1 = id,
                            code2 = indentBill.GetString("code")
                        };

                        //生成日志
                        ProducterHelper.BatchBillOpeLogger(logger.typename, logger.bill_id, logger.cr_user, logger.msg, logger.states, logger.code1, "", "", logger);
                    }
                    else
                    {
                        // When Ref_Add does not succeed, its message is raised here.
                        self.ShowRaiseMessage(de.MessageInfo);
                    }
                }
                catch (Exception ex)
                {

                    //操作日志
                    var logger = new
                    {
                        typename = tablename,
                        bill_id = self.NewId,
                        msg = string.Format("失败[{0}][{1}] ", self.GetDate.ToString("yyyy-MM-dd HH:mm:ss"), ex.Message),
                        sys_date = self.GetDate,
                        date_stime = self.GetDate,
                        opcode = typename,
                        cr_user = self.UserId,
                        cr_name = self.UserName,
                        states = -1,
                        code0 = de.Value,
                        code1 = id,
                        code2 = indentBill == null ? "" : indentBill.GetString("code")
                    };

                    //生成日志
                    ProducterHelper.BatchBillOpeLogger(logger.typename, logger.bill_id, logger.cr_user, logger.msg, logger.states, logger.code1, "", "", logger);
                }
            }
            return de;
        }

        /// <summary>
        /// Creates a temp table with one VARCHAR(333) column per DataTable column and bulk-copies
        /// the rows into it. The table name is returned for InsertAndQueryOKItems.
        /// </summary>
        private string GetTMPtable(DbFactory db, DataTable dt)
        {
            DAQuotaref da = new DAQuotaref();

            string basecolumn = string.Empty;

            for (int i = 0; i < dt.Columns.Count; i++)
            {
                // A "]" in a column name is doubled inside the brackets, so "a]b" becomes "[a]]b]
                // VARCHAR(333),". The trailing comma is left for CreateTMP.
                basecolumn += "[" + dt.Columns[i].ColumnName.Replace("]", "]]") + "] VARCHAR(333),";
            }

            //创建基础存储表
            string tableName = da.CreateTMP(db, basecolumn);

            // The bulk copy opens its own connection from the "DbTemp" configuration value instead
            // of using the db argument. The table that CreateTMP made must therefore be reachable
            // from that connection.
            using (SqlBulkCopy bulkCopy = new SqlBulkCopy(ConfigHelper.GetValue("DbTemp")))
            {
                bulkCopy.BatchSize = 100;//分批区大小

                bulkCopy.DestinationTableName = tableName; //表名 

                // Rows go to the server in batches of 100. Without explicit column mappings,
                // SqlBulkCopy maps columns by position, which matches the order used in
                // basecolumn.
                bulkCopy.WriteToServer(dt);
            }

            return tableName;
        }
    }
}
