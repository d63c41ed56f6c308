/*
 * Serves WeChat API endpoints, each bound by its ApiAttr key, for replenishment indent bills:
 * create, edit, delete and status change, plus depot, logistics-address and wholesale indent list
 * and detail lookups. Every endpoint follows the same path: it opens a connection with
 * self.GetDbBase in a using block, reads request values through self.Get, self.Data or
 * self.Depot_Id, and validates them with CheckStringParams or ShowRaiseMessage. It then delegates
 * reads and writes to DAIndent and returns a CloudDataEntity whose Data holds JSON. Edits must
 * pass CheckBillStates first. Status changes run inside one transaction and may then start a
 * background quota task. System parameters P1005004, P1005012, P1005020 and P1001309 switch on
 * extra checks.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.BusinessLogic;
using Cloud.Public.DataAccess;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using Cloud.DataService.BusinessLogic;
using System.Threading.Tasks;
using Cloud.Public.BusinessLogic.refbill;
using Cloud.Domain.BusinessLogic.formchksure;
using Cloud.Domain.DataAccess;
using System.Web;
using BRARINO.WeiXin.DataAccess;

#region 命名空间

namespace BRARINO.WeiXin.BusinessLogic
{
    /// <summary>
    /// 需求单类
    /// </summary>
    public partial class BLIndent : BaseBusiness
    {
        #region 微信批发端补货

        /// <summary>
        /// 新增补货数据
        /// </summary>
        [ApiAttr("business.weixin.cashier.indentbh.item.add", "新增补货数据")]
        public CloudDataEntity AddCashierIndent()
        {
            #region Code

            // Only Data is set on the result, and only after the insert has run; the caller gets
            // back the new id and code.
            CloudDataEntity result = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                DAIndent daIndent = new DAIndent();
                DASystemFormBill daBill = new DASystemFormBill();

                #region 处理数据

                // The request body supplies the header fields and the shipping warehouse id. The
                // receiving depot comes from self.Depot_Id, not from the body.
                var main = self.Data.JsonToDbObject();

                //主键编号
                string id = self.NewId;
                //操作用户ID
                string userId = self.UserInfo.GetString("userid_auto");
                //操作用户姓名
                string username = self.UserInfo.GetString("username");
                //单据类型  
                string filter_dtype = self.Get("filter_dtype").Value;
                // Only "0" and "1" are handled below. Any other non-blank type keeps the
                // indent-series number generated just after this check.
                if (string.IsNullOrWhiteSpace(filter_dtype))
                {
                    self.ShowRaiseMessage("单据类型不允许为空！");
                }
                //单据编号
                string code = daBill.GetID(db, EnumFormType.indent, userId, id);
                // Type "0" takes a bill number from the indent series and type "1" from the
                // whsebox series. Both are requested with the same user id and new primary key.
                if (filter_dtype == "0")
                {
                    code = daBill.GetID(db, EnumFormType.indent, userId, id);
                }
                else if (filter_dtype == "1")
                {
                    code = daBill.GetID(db, EnumFormType.whsebox, userId, id);
                }

                //处理方式
                var setdepot_id = self.Depot_Id;
                // The caller's own depot must be non-empty before it is used to look up the
                // receiving side.
                self.CheckStringParams("店铺编号", setdepot_id, true, 301);

                // Two b_depot lookups give the (depot_id, merchant_id) pairs. depotEntity2
                // resolves the body's setdepot_id as the shipping side, and depotEntity resolves
                // the caller's depot as the receiving side. The stored ids are read from these
                // query results rather than copied from the input.
                DbObject depotEntity2 = db.QueryItem(@"SELECT a.id AS depot_id,a.merchant_id FROM b_depot AS a WHERE a.id = @setdepot_id", new {
                    setdepot_id = main.GetString("setdepot_id")
                });

                DbObject depotEntity = db.QueryItem(@"SELECT a.id AS depot_id,a.merchant_id FROM b_depot AS a WHERE a.id = @depot_id", new {
                    depot_id = setdepot_id
                });
                // chk_sure and sure start at 0, so a new bill is neither checked nor posted, which
                // is the state CheckBillStates later requires for edits. set_date2 is filled from
                // the same set_date value, and filter_dtype is read again from the request rather
                // than from the variable.
                var entity = new
                {
                    id = id,                                            //主键编号编号
                    states = main.GetValue("states"),                   //单据状态
                    code = code,                                        //单据编号
                    bill = main.GetValue("bill"),                       //经营方式
                    selltype = main.GetValue("selltype"),               //销售方式
                    salestype = main.GetValue("salestype"),             //销售类别
                    filter_dtype = self.Get("filter_dtype").Value,      //单据类型
                    merchant_id = depotEntity.GetString("merchant_id"),
                    depot_id = depotEntity.GetString("depot_id"),       //店铺编号
                    setdepot_id = depotEntity2.GetString("depot_id"),   //处理正门仓编号
                    set_merchant_id = depotEntity2.GetString("merchant_id"),
                    set_date = main.GetValue("set_date"),               //配货日期
                    set_date2 = main.GetValue("set_date"),               //发货日期
                    cr_date = self.GetDate,                             //创建时间
                    comment = main.GetValue("comment"),                 //备注
                    chk_sure = 0,                                       //是否已审核
                    sure = 0,                                           //是否已审核
                    sdate = self.GetDate,                               //最后操作时间
                    cr_personid = userId,                               //创建人编号
                    cr_personname = username,                           //创建人姓名
                    backrate = main.GetValue("backrate"),               //返利比例
                    backdate = main.GetValue("backdate")                //返利日期
                };

                // When system parameter P1005004 is on, the shipping location must pass
                // CheckDepotForStore; otherwise the message says the shipping location cannot be a
                // shop.
                if (self.SystemParams.GetBoolean("P1005004") == true)
                {
                    DSFormPublic dsform = new DSFormPublic();
                    if (dsform.CheckDepotForStore(db, entity.setdepot_id) == false)
                    {
                        self.ShowRaiseMessage("发货地不能为店铺！");
                    }
                }
                //必输项检查
                self.CheckStringParams("id", entity.id, true, 301);
                // These required-field checks run on the built entity, so depot_id and setdepot_id
                // are tested as returned by the b_depot lookups.
                self.CheckStringParams("单据编号", entity.code, true, 301);
                self.CheckStringParams("店铺", entity.depot_id, true, 301);
                self.CheckStringParams("发货仓库", entity.setdepot_id, true, 301);

                #endregion

                // The header is written through DAIndent.AddCashierIndent; no explicit transaction
                // is opened in this method.
                daIndent.AddCashierIndent(db, entity);
                var returnEntity = new DbObject();
                returnEntity.Add("id", entity.id);              //主键编号
                returnEntity.Add("code", entity.code);          //编号
                // The returned id and code are what the client passes as "id" to the save, delete
                // and status endpoints.
                result.Data = returnEntity.ModelToJson();

            }

            return result;

            #endregion
        }

        /// <summary>
        /// 保存补货数据
        /// </summary>
        [ApiAttr("business.weixin.cashier.indentbh.item.save", "保存补货数据")]
        public CloudDataEntity SaveCashierIndent()
        {
            #region Code

            // Saving returns an empty result; success is signalled only by the absence of an
            // exception.
            CloudDataEntity result = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                DAIndent daIndent = new DAIndent();
                // The bill key comes from the "id" parameter, while the editable values come from
                // the JSON body.
                var id = self.Get("id").Value;                          //主键编号

                self.CheckStringParams("单据编号", id, true, 301);
                var entity = self.Data.JsonToDbObject();

                // CheckBillStates runs before any write and throws if the bill is missing, checked
                // or posted. Only draft bills can be edited.
                CheckBillStates(db, id);

                // Only these header fields are updated. The code, states, receiving depot and
                // creator stay as created. Unlike the add path, setdepot_id and setmerchant_id are
                // taken directly from the body without a b_depot lookup.
                var itemMain = new {
                    bill = entity.GetValue("bill"),                       //经营方式
                    selltype = entity.GetValue("selltype"),               //销售方式
                    setdepot_id = entity.GetString("setdepot_id"),      //处理方式
                    setmerchant_id = entity.GetString("setmerchant_id"),//处理正门仓编号
                    set_date = entity.GetValue("set_date"),              //配货日期
                    set_date2 = entity.GetValue("set_date"),             //发货日期
                    comment = entity.GetValue("comment"),                //备注
                    backrate = entity.GetValue("backrate"),              //返利比例
                    backdate = entity.GetValue("backdate"),              //返利日期
                    sdate = self.GetDate,                                //最后操作时间
                    userName = self.UserInfo.GetString("username"),      //操作员姓名
                };

                // The same P1005004 rule as on creation applies to the shipping location sent in
                // the edit.
                if (self.SystemParams.GetBoolean("P1005004") == true)
                {
                    DSFormPublic ds = new DSFormPublic();
                    if (ds.CheckDepotForStore(db, itemMain.setdepot_id) == false)
                    {
                        self.ShowRaiseMessage("发货地不能为店铺！");
                    }
                }
                //必输项检查
                self.CheckStringParams("单据编号", id, true, 301);
                // An edit cannot clear the shipping warehouse; an empty value is rejected here
                // before Edit runs.
                self.CheckStringParams("发货仓库", itemMain.setdepot_id, true, 301);

                // DAIndent.Edit updates the bill matching id with the fields of itemMain.
                daIndent.Edit(db, itemMain, id);

            }

            return result;

            #endregion
        }

        /// <summary>
        /// 删除补货数据
        /// </summary>
        [ApiAttr("business.weixin.cashier.indentbh.item.del", "删除补货数据")]
        public CloudDataEntity DeleteCashierIndent()
        {
            #region Code
            // Deletion returns an empty result; errors surface as exceptions from the checks or
            // the data layer.
            CloudDataEntity result = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                // The bill key must be non-empty before state checking.
                var id = self.Get("id").Value;//主键编号
                self.CheckStringParams("单据编号", id, true, 301);

                DAIndent daIndent = new DAIndent();

                //检查状态
                daIndent.CheckIndentStates(db, id);
                // The transaction starts only after CheckIndentStates has passed, so a rejected
                // bill never opens one. If DeleteCashierIndent throws, Commit is not reached.
                db.BeginTransaction();

                daIndent.DeleteCashierIndent(db, id);

                db.Commit();
            }

            return result;
            #endregion

        }
        /// <summary>
        /// 修改补货单据状态
        /// </summary>
        [ApiAttr("business.weixin.cashier.indentbh.states.edit", "修改补货单据状态")]
        public CloudDataEntity EditCashierIndentStates()
        {
            #region Code

            // One endpoint drives all four status transitions (check, uncheck, post, unpost),
            // chosen by the "states" parameter.
            CloudDataEntity result = new CloudDataEntity();
            DAIndent daIndent = new DAIndent();
            using (var db = self.GetDbBase())
            {
                var indentid = self.Get("id").Value; //单据ID                
                self.CheckStringParams("单据编号", indentid, true, 301);
                // The target state is required, as is the bill id above.
                var stasteValue = self.Get("states").Value;//单据状态
                self.CheckStringParams("状态", stasteValue, true, 301);

                // The raw parameters are packed into a DbObject so that FormChksureEntity can
                // build the typed entity, including the EnumFormSureType held in states.
                DbObject model = new DbObject();

                model.Add("id", self.Get("id").Value);          //ID
                model.Add("date", self.Get("date").Value);      //日期
                model.Add("comment", self.Get("comment").Value);//备注
                model.Add("states", self.Get("states").Value);   //审核状态
                //操作用户ID
                string userId = self.UserInfo.GetString("userid_auto");
                //操作用户姓名
                string username = self.UserInfo.GetString("username");
                model.Add("userid", userId);  //操作员
                model.Add("username", username);  //username

                FormChksureEntity entity = new FormChksureEntity(model);
                // The operator is also set on the entity's own properties after construction,
                // alongside the model's userid and username entries.
                entity.userid = userId;
                entity.username = username;

                // Reverse-posting is refused when P1005012 is on and CheckHasFHStyle finds any
                // style on this bill's u_indentsub lines with virtual allocation at the bill's
                // shipping depot. The error names the first such style id. This check runs before
                // the transaction opens.
                if (entity.states == EnumFormSureType.unsure)
                {
                    if (SystemParamsHelper.GetParams().GetBoolean("P1005012"))
                    {
                        var maindbData = daIndent.getItem(db, entity.id);
                        DbArray styleEntity = daIndent.CheckHasFHStyle(db, entity.id, maindbData.GetString("setdepot_id"), "u_indentsub");
                        if (styleEntity.Count > 0)
                        {
                            throw new ResultException("虚拟分货控制，不允许反登账需求单。款式编号为：" + styleEntity[0].GetString("styleid"));
                        }
                    }
                }

                // All status work and the related line updates share one transaction, committed
                // once below.
                db.BeginTransaction();

                BLFormChksureIndent bl = new BLFormChksureIndent(entity);
                // states holds a single value, so at most one of the following branches runs. For
                // checking, zero-quantity sub lines are removed by DeleteIndentSubByNumsInZero
                // before Chksure, inside the same transaction.
                if (entity.states == EnumFormSureType.chk_sure)
                {
                    daIndent.DeleteIndentSubByNumsInZero(db, entity.id);
                    bl.Chksure(db);
                }

                if (entity.states == EnumFormSureType.chk_unsure)
                {
                    bl.UnChksure(db);
                }

                // After posting, updateIndentsubYNums adjusts the sub lines in the same
                // transaction, so both are committed or neither is.
                if (entity.states == EnumFormSureType.sure)
                {
                    bl.Sure(db);

                    daIndent.updateIndentsubYNums(db, entity.id);
                }

                if (entity.states == EnumFormSureType.unsure)
                {
                    bl.Unsure(db);
                }
                db.Commit();

                // The quota check runs only after a successful commit, only for posting, and only
                // when P1005020 is on.
                if (entity.states == EnumFormSureType.sure)
                {
                    //订货单审核后添加 检查定额信息
                    if (self.SystemParams.GetBoolean("P1005020"))
                    {
                        proc_indent_auto_quota(entity.id);//追加定额报表检查
                    }
                }
            }

            return result;

            #endregion
        }

        #region 补货私有成员

        /// <summary>
        /// Guard shared by edit paths: it throws ResultException when the bill is missing, checked
        /// (chk_sure &gt; 0) or posted (sure &gt; 0). Because chk_sure is tested first, a bill that
        /// is both checked and posted reports the "已审核" message.
        /// </summary>
        private void CheckBillStates(DbFactory db, string id)
        {
            DAIndent dataAccess = new DAIndent();
            var main = dataAccess.getItem(db, id);
            if (main.IsEmpty())
            {
                throw new ResultException("单据不存在，不允许此操作！");
            }

            // Any positive flag counts as set, so values such as 1 or 2 are treated alike.
            if (main.GetInt32("chk_sure") > 0)
            {
                throw new ResultException("单据已审核，不允许此操作！");
            }

            if (main.GetInt32("sure") > 0)
            {
                throw new ResultException("单据已登帐，不允许此操作！");
            }
        }
        #endregion
        //定额
        private void proc_indent_auto_quota(string id)
        {
            // The bill id is passed as the task's state object and read back through dynamic. The
            // task opens its own connection because the caller's connection is disposed when the
            // endpoint returns. Before calling QuotaRefIndent with a fresh sub id, the task adds a
            // filter_ref_sub=true parameter to self.Items.
            Task task = new Task((obj) =>
            {
                using (DbBase prodlc = self.GetDbBase())
                {
                    dynamic ids = obj;
                    BLFromRefPubilc bl = new BLFromRefPubilc();
                    var id_sub = self.NewId;
                    self.Items.Add(new CloudParameter("filter_ref_sub", "true", Cloud.Public.CloudDataType.Bool));
                    bl.QuotaRefIndent(prodlc, id_sub, ids.id, "", "", self);

                }
            }, new { id = id });

            // The task is started without being awaited, so the status endpoint returns without
            // waiting for the quota report. Exceptions inside the task do not reach the caller.
            task.Start();

        }

        #region 获取参数
        /// <summary>
        /// 获取店铺信息
        /// </summary>
        [ApiAttr("business.weixin.wholesale.depot.item.get", "获取店铺信息")]
        public CloudDataEntity GetDepotInfo()
        {
            #region Code

            // The depotid parameter is passed to GetSetDepotInfo as received; this method adds no
            // validation.
            CloudDataEntity result = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                DAIndent daIndent = new DAIndent();
                //获取前台值
                var depotid = self.Get("depotid").Value; //店铺
                result.Data = daIndent.GetSetDepotInfo(db, depotid).ModelToJson();

            }

            return result;
            #endregion
        }
        /// <summary>
        /// 获取物流数据信息
        /// </summary>
        [ApiAttr("business.weixin.wholesale.logistics.item.get", "获取物流数据信息")]
        public CloudDataEntity GetLogisticsInfo()
        {
            #region Code

            // Returns one receiver-address record shaped as get_company, get_name, get_province,
            // get_city, get_region, get_phone and get_address.
            CloudDataEntity result = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                DAIndent daIndent = new DAIndent();
                //获取前台值
                var dtype_name = self.Get("dtype_name").Value; //单据类型
                var customer_id = self.Get("customer_id").Value; //顾客
                self.CheckStringParams("顾客编号", customer_id, true, 301);

                // With P1001309 on, the customer's assigned employee (h_customer.employe_id joined
                // to b_employe) must equal the logged-in user's "id", or the request is rejected.
                if(self.SystemParams.GetBoolean("P1001309"))
                {
                    if(!string.IsNullOrWhiteSpace(customer_id))
                    {
                        DbObject querycustomer = db.QueryItem(@"SELECT b.id AS employe_id
FROM dbo.h_customer AS a 
INNER JOIN dbo.b_employe AS b ON a.employe_id = b.id 
WHERE a.id = @customer_id",new {customer_id = customer_id});
                        if(querycustomer.GetString("employe_id")!= self.UserInfo.GetString("id") )
                        {
                            throw new ResultException("系统参数控制【P1001309】，客户专属导购与登陆账号不一致！");
                        }
                    }
                }

                #region 组织数据

                // "dpt" fills the address from the caller's own depot in b_depot. Any other value
                // uses the customer's record, with get_company returned as an empty string.
                if (dtype_name == "dpt")
                {
                    result.Data = db.QueryItem(@"
SELECT a.s_name AS get_company,a.st_lx_name AS get_name,a.st_province AS get_province,a.st_city AS get_city,a.st_district AS get_region,
       a.st_phone AS get_phone,a.st_add AS get_address
FROM dbo.b_depot AS a 
WHERE a.id = @depot_id;", new { depot_id = self.Depot_Id }).
        ModelToJson();
                }
                else
                {
                    result.Data = db.QueryItem(@"
SELECT '' AS get_company,a.name AS get_name,a.st_province AS get_province,a.st_city AS get_city,a.st_district AS get_region,
	   a.mobtel AS get_phone,a.st_address AS get_address 
FROM dbo.h_customer AS a 
WHERE a.id = @customer_id;", new { customer_id = customer_id }).
        ModelToJson();

                }

                #endregion
            }

            return result;

            #endregion
        }

        /// <summary>
        /// 获取历史物流数据信息
        /// </summary>
        [ApiAttr("business.weixin.wholesale.history.logistics.item.get", "获取历史物流数据信息")]
        public CloudDataEntity GetHistoryLogisticsInfo()
        {
            #region Code

            // Returns up to 50 distinct past delivery addresses for a wholesale customer.
            CloudDataEntity result = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                DAIndent daIndent = new DAIndent();
                //获取前台值
                var dtype_name = self.Get("dtype_name").Value; //单据类型
                var customer_id = self.Get("customer_id").Value; //     顾客
                // A blank customer is reported through ShowRaiseMessage, since history is keyed on
                // the customer's orders.
                if (string.IsNullOrWhiteSpace(customer_id))
                {
                    self.ShowRaiseMessage("批发客户为空，无法查询历史物流信息！");
                }

                // The same P1001309 employee-ownership check as in GetLogisticsInfo.
                if(self.SystemParams.GetBoolean("P1001309"))
                {
                    if(!string.IsNullOrWhiteSpace(customer_id))
                    {
                        DbObject querycustomer = db.QueryItem(@"SELECT b.id AS employe_id
FROM dbo.h_customer AS a 
INNER JOIN dbo.b_employe AS b ON a.employe_id = b.id 
WHERE a.id = @customer_id",new {customer_id = customer_id});
                        if(querycustomer.GetString("employe_id")!= self.UserInfo.GetString("id") )
                        {
                            throw new ResultException("系统参数控制【P1001309】，客户专属导购与登陆账号不一致！");
                        }
                    }
                }

                #region 组织数据
              

                    // Orders of the customer are joined to u_logistics by order id. Rows where any
                    // of name, phone, province, city, region or address is empty are dropped, and
                    // the rest are grouped into distinct addresses. Each address is numbered by
                    // its latest cr_date, newest first, and at most 50 are kept. show_name looks
                    // like "1、<address>，<name>，<phone>".
                    result.Data = db.Query(@"
SELECT TOP 50 aa.*,CONVERT(VARCHAR(50), aa.xuhao) + '、'+ aa.get_address+'，'+ aa.get_name + '，'+ aa.get_phone AS show_name
FROM (
	SELECT ROW_NUMBER() OVER(ORDER BY MAX(b.cr_date) DESC) AS xuhao,b.get_company,b.get_name,b.get_province,b.get_city,b.get_region,b.get_phone,b.get_address
	FROM dbo.u_order AS a
	INNER JOIN dbo.u_logistics AS b ON a.id = b.code
	WHERE ISNULL(b.get_name, '') != ''
	AND ISNULL(b.get_phone, '') != ''
	AND ISNULL(b.get_province, '') != ''
	AND ISNULL(b.get_city, '') != ''
	AND ISNULL(b.get_region, '') != ''
	AND ISNULL(b.get_address, '') != ''
	AND a.customer_id = @customer_id
    GROUP BY b.get_company,b.get_name,b.get_province,b.get_city,b.get_region,b.get_phone,b.get_address
) AS aa
ORDER BY aa.xuhao", new { customer_id = customer_id }).
        ModelToJson();

                #endregion
            }

            return result;

            #endregion
        }
        #endregion

        #endregion

        #region 微信批发商品需求单
        /// <summary>
        /// 批发需求字段列查询
        /// </summary>
        [ApiAttr("business.weixin.indent.fields.get", "批发需求字段列查询")]
        public CloudDataEntity GetWholeSaleIndentFields()
        {
            #region Code

            // Builds the fixed column layout for the wholesale indent grid; the database
            // connection is opened but not queried.
            CloudDataEntity result = new CloudDataEntity();

            using (var pubData = self.GetDbBase())
            {
                var listFields = new List<FieldsEntity>();
                // The serial column carries the total label in SumType. The first eight columns,
                // up to 收货门店, are Fixed; the rest are not.
                listFields.Add(new FieldsEntity()
                {
                    Name = "序号",
                    Width = 50,
                    Field = "xuhao",
                    Fixed = true,
                    SumType = "合计"
                });
                listFields.Add(new FieldsEntity()
                {
                    Name = "可重配",
                    Width = 60,
                    Field = "again_states",
                    Fixed = true,
                    SumType = ""
                });
                // The status column uses SumType "count"; the quantity columns below use "sum"
                // with NullZero.
                listFields.Add(new FieldsEntity()
                {
                    Name = "状态",
                    Width = 60,
                    Field = "states",
                    Fixed = true,
                    SumType = "count"
                });
                listFields.Add(new FieldsEntity()
                {
                    Name = "日期",
                    Width = 70,
                    Field = "set_date",
                    Fixed = true,
                    SumType = ""
                });
                listFields.Add(new FieldsEntity()
                {
                    Name = "批次",
                    Width = 70,
                    Field = "boxid",
                    Fixed = true,
                    SumType = ""
                });
             
                listFields.Add(new FieldsEntity()
                {
                    Name = "客户",
                    Width = 120,
                    Field = "customer_name",
                    Fixed = true,
                    SumType = ""
                });
                listFields.Add(new FieldsEntity()
                {
                    Name = "发货仓店",
                    Width = 100,
                    Field = "setdepot_name",
                    Fixed = true,
                    SumType = ""
                });
                listFields.Add(new FieldsEntity()
                {
                    Name = "收货门店",
                    Width = 100,
                    Field = "depot_name",
                    Fixed = true,
                    SumType = ""
                });
                listFields.Add(new FieldsEntity()
                {
                    Name = "需求数",
                    Width = 70,
                    Field = "znums",
                    Fixed = false,
                    SumType = "sum",
                    NullZero = true
                });
                listFields.Add(new FieldsEntity()
                {
                    Name = "配货数",
                    Width = 70,
                    Field = "ph_znums",
                    Fixed = false,
                    SumType = "sum",
                    NullZero = true
                });
                listFields.Add(new FieldsEntity()
                {
                    Name = "发货数",
                    Width = 70,
                    Field = "pf_znums",
                    Fixed = false,
                    SumType = "sum",
                    NullZero = true
                });
                listFields.Add(new FieldsEntity()
                {
                    Name = "结案数",
                    Width = 70,
                    Field = "over_znums",
                    Fixed = false,
                    SumType = "sum",
                    NullZero = true
                });
                listFields.Add(new FieldsEntity()
                {
                    Name = "需配差",
                    Width = 70,
                    Field = "xpcy_znums",
                    Fixed = false,
                    SumType = "sum",
                    NullZero = true
                });
                listFields.Add(new FieldsEntity()
                {
                    Name = "需发差",
                    Width = 70,
                    Field = "xfcy_znums",
                    Fixed = false,
                    SumType = "sum",
                    NullZero = true
                });
                listFields.Add(new FieldsEntity()
                {
                    Name = "配发差",
                    Width = 70,
                    Field = "pfcy_znums",
                    Fixed = false,
                    SumType = "sum",
                    NullZero = true
                });
                listFields.Add(new FieldsEntity()
                {
                    Name = "实发数",
                    Width = 70,
                    Field = "sf_znums",
                    Fixed = false,
                    SumType = "sum",
                    NullZero = true
                });
                listFields.Add(new FieldsEntity()
                {
                    Name = "单据类型",
                    Width = 110,
                    Field = "selltype",
                    Fixed = false,
                    SumType = ""
                });
                listFields.Add(new FieldsEntity()
                {
                    Name = "创建人",
                    Width = 70,
                    Field = "cr_name",
                    Fixed = false,
                    SumType = ""
                });
                listFields.Add(new FieldsEntity()
                {
                    Name = "创建时间",
                    Width = 70,
                    Field = "cr_date",
                    Fixed = false,
                    SumType = ""
                });
                listFields.Add(new FieldsEntity()
                {
                    Name = "备注",
                    Width = 130,
                    Field = "comment",
                    Fixed = false,
                    SumType = ""
                });
                listFields.Add(new FieldsEntity()
                {
                    Name = "开单批次号",
                    Width = 95,
                    Field = "order_boxid",
                    Fixed = false,
                    SumType = ""
                });
                listFields.Add(new FieldsEntity()
                {
                    Name = "单号",
                    Width = 170,
                    Field = "code",
                    Fixed = false,
                    SumType = ""
                });
                result.Data = listFields.ModelToJson();

            }
            return result;

            #endregion
        }
        /// <summary>
        /// 批发需求单查询
        /// </summary>
        [ApiAttr("business.weixin.wholesale.indent.page.get", "批发需求单查询")]
        public CloudDataEntity GetWholeSaleIndent()
        {
            #region Code

            // Runs the paged wholesale indent query and returns the page rows together with a
            // summary row.
            CloudDataEntity result = new CloudDataEntity();
            DAIndent daIndent = new DAIndent();
            using (var pubData = self.GetDbBase())
            {
                //结果集
                string tempTable = self.GetTempTable;

                //分页实体类
                DbPageTable initPageTable = new DbPageTable();
                //初始化页索引
                initPageTable.PageIndex = self.Get("pageindex").ToInt32();

                //Int 页数量 默认为12 PC为20,手机拉端为12
                int pageSize = 12;
                // Any pagesize of 4 or less, including a missing value read as 0, falls back to
                // 12. For example 3 becomes 12 and 20 stays 20.
                if (self.Get("pagesize").ToInt32() == 0 || self.Get("pagesize").ToInt32() <= 4)
                {
                    pageSize = 12;
                    initPageTable.PageSize = 12;                
                }
                else
                {
                    pageSize = self.Get("pagesize").ToInt32();
                    initPageTable.PageSize = self.Get("pagesize").ToInt32();
                }
                // by_editdis is read from b_employe by code = self.UserId, with NULL treated as 0,
                // and is handed to GetIndentInfo.
                DbObject dbEmploye = pubData.QueryItem("select isnull(by_editdis,0) as by_editdis from b_employe where code = @code",new {code = self.UserId});

                //执行查询
                initPageTable = daIndent.GetIndentInfo(pubData,initPageTable, self.Params,tempTable,dbEmploye.GetInt32("by_editdis"));


                // Sums is read from tempTable, which GetIndentInfo fills during the page query, so
                // the summary must be computed after that call.
                DbObject returnJson = new DbObject();
                returnJson.Add("Data", initPageTable.ToJson());
                returnJson.Add("Sums", daIndent.GetWholeSaleIndentBySummery(pubData, tempTable).ModelToJson());
                result.Data = returnJson.ModelToJson();
                // RecordCount carries the number of pages, not rows, using ceiling division. For
                // example, 25 rows with pageSize 12 give (25 + 11) / 12 = 3.
                result.RecordCount = (initPageTable.RecordCount + pageSize - 1) / pageSize;

            }
            return result;
            #endregion
        }
        /// <summary>
        /// 批发需求单查询明细
        /// </summary>
        [ApiAttr("business.weixin.wholesale.indent.item.get", "批发需求单查询明细")]
        public CloudDataEntity GetWholeSaleIndentSub()
        {
            #region Code

            // Returns one bill's header ("Main") and its lines ("Sub") as nested JSON.
            CloudDataEntity result = new CloudDataEntity();

            using (var pubData = self.GetDbBase())
            {
                //获取前台值
                DAIndent daIndent = new DAIndent();
                var id = self.Get("id").Value; //单据编号                
                self.CheckStringParams("单据编号", id, true, 301);
                var depotId = self.Depot_Id; //店铺编号
                self.CheckStringParams("店铺编号", depotId, true, 301);

                #region 组织数据   
                DbObject json = new DbObject();

                #region 母单信息、款号信息、尺码信息
                // The header is fetched by both bill id and the caller's depot. The lines are
                // fetched by bill id only.
                json.Add("Main", daIndent.GetWholeSaleIndentMainById(pubData, id, depotId).ModelToJson());
                DbArray subList = daIndent.GetWholeSaleIndentSubById(pubData, id);
                foreach (var sub in subList)
                {
                    // Non-empty image names are turned into full URLs under the UpdateUrl setting,
                    // so "a.jpg" becomes "<UpdateUrl>/UploadFiles/styleimage/a.jpg". Null or empty
                    // values are left as they are.
                    if (sub.GetString("image_url")!= ""&& sub.GetString("image_url")!=null)
                    {
                        sub.Set("image_url", ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + sub.GetString("image_url"));
                    }
                }
                json.Add("Sub", subList.ModelToJson());
                #endregion
                result.Data = json.ModelToJson();
                #endregion

            }
            return result;
            #endregion
        }
        #endregion
    }
}

#endregion
