/*
 * Exposes the logistics (shipping) record operations as API entry points. Query, Add and Edit hand
 * request fields straight to DAEditLogistics. AddItem, AddBatchData and UpdatedptLogistics build
 * records from depot data for a bill. AddItem and AddBatchData share AddItem2, which inserts only
 * when existsItem reports no record for the bill id. UpdatedptLogistics2 fills the record from the
 * shipping and receiving depots, inserting or updating as needed. Each entry point opens its own
 * database handle in a using block, so nothing is shared between calls.
 */
using Cloud.Public;
using Cloud.Public.DataAccess.fields;
using Cloud.Public.Entity;
using BRARINO.Quota.DataAccess;
using System.Collections.Generic;
using System.Data;

namespace BRARINO.Quota.BusinessLogic
{
    [ApiAttr("配发管理-物流信息-业务管理")]
    public class BLEditLogistics : Cloud.Public.Entity.BaseBusiness
    {
        [ApiAttr("business.quota.logistics.item.get", "按单查询物流信息")]
        public CloudDataEntity Query()
        {
            // The logistics rows for one bill are looked up by the "code" request value, which
            // must be present, and are returned as JSON in Data.
            CloudDataEntity result = new CloudDataEntity();
            var bill_code = self.Get("code").Value;
            self.CheckStringParams("业务单号", bill_code, true, 301);
            using (var db = self.GetDbBase())
            {
                DAEditLogistics da = new DAEditLogistics();
                result.Data = JsonHelper.ModelToJson(da.query(db, bill_code));
            }
            return result;
        }

        [ApiAttr("business.quota.logistics.item.add", "添加物流信息")]
        public void Add()
        {
            using (var db = self.GetDbBase())
            {
                // Every listed column is copied from the request as sent, with no checks. Only
                // sec_time and sec_user are set on the server, from the current date and user.
                var d = self.GetDbObject;

                var param = new
                {
                    id = d.GetValue("id"),
                    bill_code = d.GetValue("code"),
                    set_date = d.GetValue("set_date"),
                    exp_name = d.GetValue("exp_name"),
                    exp_number = d.GetValue("exp_number"),
                    set_company = d.GetValue("set_company"),
                    set_name = d.GetValue("set_name"),
                    set_province = d.GetValue("set_province"),
                    set_phone = d.GetValue("set_phone"),
                    set_mobile = d.GetValue("set_mobile"),
                    set_address = d.GetValue("set_address"),
                    get_company = d.GetValue("get_company"),
                    get_name = d.GetValue("get_name"),
                    get_province = d.GetValue("get_province"),
                    get_phone = d.GetValue("get_phone"),
                    get_mobile = d.GetValue("get_mobile"),
                    get_address = d.GetValue("get_address"),
                    exp_nums = d.GetValue("exp_nums"),
                    exp_cartons = d.GetValue("exp_cartons"),
                    exp_weight = d.GetValue("exp_weight"),
                    exp_weight_sure = d.GetValue("exp_weight_sure"),
                    exp_extra = d.GetValue("exp_extra"),
                    exp_discount = d.GetValue("exp_discount"),
                    exp_s_price = d.GetValue("exp_s_price"),
                    exp_fkfs = d.GetValue("exp_fkfs"),
                    exp_y_price = d.GetValue("exp_y_price"),
                    exp_capacity = d.GetValue("exp_capacity"),
                    comment = d.GetValue("comment"),
                    sec_time = this.self.GetDate,
                    sec_user = this.self.UserName
                };
                DAEditLogistics da = new DAEditLogistics();
                da.add(db, param);
            }
        }

        [ApiAttr("business.quota.logistics.item.edit", "修改物流信息")]
        public void Edit()
        {
            using (var db = self.GetDbBase())
            {
                var d = self.GetDbObject;
                // Unlike Add, id and bill_code are left out of the update set. id is only the key
                // passed to edit. exp_number is read with GetString rather than GetValue, so it
                // reaches the data layer as a string.
                var param = new
                {
                    set_date = d.GetValue("set_date"),
                    exp_name = d.GetValue("exp_name"),
                    exp_number = d.GetString("exp_number"),
                    set_company = d.GetValue("set_company"),
                    set_name = d.GetValue("set_name"),
                    set_province = d.GetValue("set_province"),
                    set_phone = d.GetValue("set_phone"),
                    set_mobile = d.GetValue("set_mobile"),
                    set_address = d.GetValue("set_address"),
                    get_company = d.GetValue("get_company"),
                    get_name = d.GetValue("get_name"),
                    get_province = d.GetValue("get_province"),
                    get_phone = d.GetValue("get_phone"),
                    get_mobile = d.GetValue("get_mobile"),
                    get_address = d.GetValue("get_address"),
                    exp_nums = d.GetValue("exp_nums"),
                    exp_cartons = d.GetValue("exp_cartons"),
                    exp_weight = d.GetValue("exp_weight"),
                    exp_weight_sure = d.GetValue("exp_weight_sure"),
                    exp_extra = d.GetValue("exp_extra"),
                    exp_discount = d.GetValue("exp_discount"),
                    exp_s_price = d.GetValue("exp_s_price"),
                    exp_fkfs = d.GetValue("exp_fkfs"),
                    exp_y_price = d.GetValue("exp_y_price"),
                    exp_capacity = d.GetValue("exp_capacity"),
                    comment = d.GetValue("comment"),
                    sec_time = this.self.GetDate,
                    sec_user = this.self.UserName
                };

                var id = d.GetString("id");
                // The bill code is required here but is not passed to edit. It only guards the
                // call, and it runs after the parameter object has been built.
                this.self.CheckStringParams("业务单号", d.GetString("code"), true, 301);

                DAEditLogistics da = new DAEditLogistics();
                da.edit(db, param, id);
            }
        }

        [ApiAttr("business.logistics.item.add", "添加单据物流信息")]
        public CloudDataEntity AddItem()
        {
            // Returns the logistics record for the bill after making sure one exists. The record's
            // "id" is the bill id, which becomes oper_id on the logistics row.
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DbObject record = this.self.GetDbObject;
                if (string.IsNullOrWhiteSpace(record.GetString("code")))
                {
                    throw new ResultException("单据编号为空，不允许为空！");
                }
                // When del_wl_info is 1, existing u_logistics rows whose oper_id is this bill id
                // are deleted before AddItem2 runs. Otherwise AddItem2 leaves any existing record
                // as it is.
                var del_wl_info = self.Get("del_wl_info").AsInt32;
                if (del_wl_info == 1)
                {
                    db.Delete("u_logistics", new { oper_id = record.GetString("id") });
                }

                // AddItem2 returns the bill id it was given, not the id of any new logistics row,
                // so getItem is keyed by the bill.
                string id = AddItem2(db, record);

                DAEditLogistics da = new DAEditLogistics();
                result.Data = JsonHelper.ModelToJson(da.getItem(db, id));
            }
            return result;
        }

        [ApiAttr("business.quota.logistics.batchfields.get", "批量编辑字段列表")]
        public CloudDataEntity GetBatchEditList()
        {
            // Builds a fixed column list for the batch edit grid. The first five (bill code and
            // the two depots' codes and names) differ from the rest only in the eighth argument.
            // Captions under each section share the text before "|", such as 寄件信息 for sender
            // fields.
            CloudDataEntity result = new CloudDataEntity();
            List<CloudFieldEntity> fields = new List<CloudFieldEntity>();
            fields.AddRange(new CloudFieldEntity[] {
                new CloudFieldEntity(1,"bill_code","单据编号",170,"","",true,false,0),
                new CloudFieldEntity(1,"setdepotid","发货地编号",80,"","",true,false,0),
                new CloudFieldEntity(1,"setdepot_name","发货地名称",100,"","",true,false,0),
                new CloudFieldEntity(1,"depotid","收货地编号",80,"","",true,false,0),
                new CloudFieldEntity(1,"depot_name","收货地名称",100,"","",true,false,0),
                new CloudFieldEntity(1,"exp_name","寄件信息|快递公司",100,"","",true,true,0),
                new CloudFieldEntity(1,"set_date","寄件信息|寄件时间",100,"","",true,true,0),
                new CloudFieldEntity(1,"exp_number","寄件信息|快递单号",100,"","",true,true,0),
                new CloudFieldEntity(1,"set_company","寄件信息|寄件公司",100,"","",true,true,0),
                new CloudFieldEntity(1,"set_name","寄件信息|寄件人",100,"","",true,true,0),
                new CloudFieldEntity(1,"set_province","寄件信息|寄件省份",100,"","",true,true,0),
                new CloudFieldEntity(1,"set_phone","寄件信息|联系电话",100,"","",true,true,0),
                new CloudFieldEntity(1,"set_address","寄件信息|联系地址",100,"","",true,true,0),
                new CloudFieldEntity(1,"get_company","收件信息|收件公司",100,"","",true,true,0),
                new CloudFieldEntity(1,"get_name","收件信息|收件人",100,"","",true,true,0),
                new CloudFieldEntity(1,"get_province","收件信息|收件省份",100,"","",true,true,0),
                new CloudFieldEntity(1,"get_phone","收件信息|联系电话",100,"","",true,true,0),
                new CloudFieldEntity(1,"get_address","收件信息|收件地址",100,"","",true,true,0),
                new CloudFieldEntity(1,"exp_nums","计费信息|件数",80,"","",true,true,0),
                new CloudFieldEntity(1,"exp_cartons","计费信息|箱数",80,"","",true,true,0),
                new CloudFieldEntity(1,"exp_weight","计费信息|计费重量",80,"","",true,true,0),
                new CloudFieldEntity(1,"exp_weight_sure","计费信息|实际重量",80,"","",true,true,0),
                new CloudFieldEntity(1,"exp_extra","计费信息|体积",80,"","",true,true,0),
                new CloudFieldEntity(1,"exp_fkfs","计费信息|付款方式",80,"","",true,true,0),
                new CloudFieldEntity(1,"exp_s_price","计费信息|运费",80,"","",true,true,0)
            });

            result.Data = JsonHelper.ModelToJson(fields);
            return result;
        }

        [ApiAttr("business.quota.logistics.batchdata.add", "批量添加物流信息")]
        public CloudDataEntity AddBatchData()
        {
            CloudDataEntity result = new CloudDataEntity();

            var list = self.GetDbArray;
            using (DbBase db = self.GetDbBase())
            {
                // Entries whose id is exactly "" are skipped. Each remaining entry gets a
                // logistics row only if none exists, and existing rows are not refreshed.
                foreach (DbObject obj in list)
                {
                    if (obj.GetString("id") != "")
                    {
                        AddItem2(db, obj);
                    }
                }
                var da = new DAEditLogistics();
                // getFormList receives the whole array, including entries that were skipped above.
                result.Data = da.getFormList(db, list);
            }

            return result;

        }

        [ApiAttr("business.quota.logistics.depot.update", "更新单据收发货地物流信息")]
        public void UpdatedptLogistics()
        {
            var obj = this.self.GetDbObject;
            string id = obj.GetString("id");
            string setdepot_id = obj.GetString("setdepot_id");
            string depot_id = obj.GetString("depot_id");
            // A blank bill id raises a message through ShowRaiseMessage before any database work
            // is attempted.
            if (string.IsNullOrWhiteSpace(id))
            {
                this.self.ShowRaiseMessage("单据不能为空，不允许此操作！");
            }

            using (var db = this.self.GetDbBase())
            {
                UpdatedptLogistics2(db, id, setdepot_id, depot_id);
            }
        }

        /// <summary>
        /// Inserts or updates the bill's logistics row so that its sender and receiver fields
        /// mirror the shipping depot (setdepot_id) and the receiving depot (depot_id). Existence is
        /// checked by the bill id, and the update branch targets rows by oper_id.
        /// </summary>
        void UpdatedptLogistics2(DbBase db, string id, string setdepot_id, string depot_id)
        {
            DAEditLogistics dalogistics = new DAEditLogistics();
            if (!dalogistics.existsItem(db, id))
            {
                // Both key arguments of getDepot receive the same depot id here, whereas AddItem2
                // passes two different request fields.
                DbObject hqsetobj = dalogistics.getDepot(db, setdepot_id, setdepot_id);
                DbObject hqobj = dalogistics.getDepot(db, depot_id, depot_id);
                //新增
                dalogistics.addItem(db, new
                {
                    id = this.self.NewId,
                    oper_id = id,
                    sec_time = this.self.GetDate,
                    set_company = string.IsNullOrWhiteSpace(hqsetobj.GetString("f_name")) ? hqsetobj.GetString("s_name") : hqsetobj.GetString("f_name"),
                    set_name = hqsetobj.GetString("st_lx_name"),
                    set_province = hqsetobj.GetString("st_province"),
                    set_phone = hqsetobj.GetString("st_phone"),
                    set_address = hqsetobj.GetString("st_add"),
                    get_company = string.IsNullOrWhiteSpace(hqobj.GetString("f_name")) ? hqobj.GetString("s_name") : hqobj.GetString("f_name"),
                    get_name = hqobj.GetString("st_lx_name"),
                    get_province = hqobj.GetString("st_province"),
                    get_phone = hqobj.GetString("st_phone"),
                    get_address = hqobj.GetString("st_add"),
                    modify_time = this.self.GetDate,
                    modify_user = this.self.UserName
                });
            }
            else
            {
                // The update branch repeats the insert's field mapping but leaves id, oper_id and
                // sec_time unchanged. Only the depot-derived fields and the modify stamp are
                // rewritten.
                DbObject hqsetobj = dalogistics.getDepot(db, setdepot_id, setdepot_id);
                DbObject hqobj = dalogistics.getDepot(db, depot_id, depot_id);
                //更新
                dalogistics.edit2(db, new
                {
                    set_company = string.IsNullOrWhiteSpace(hqsetobj.GetString("f_name")) ? hqsetobj.GetString("s_name") : hqsetobj.GetString("f_name"),
                    set_name = hqsetobj.GetString("st_lx_name"),
                    set_province = hqsetobj.GetString("st_province"),
                    set_phone = hqsetobj.GetString("st_phone"),
                    set_address = hqsetobj.GetString("st_add"),
                    get_company = string.IsNullOrWhiteSpace(hqobj.GetString("f_name")) ? hqobj.GetString("s_name") : hqobj.GetString("f_name"),
                    get_name = hqobj.GetString("st_lx_name"),
                    get_province = hqobj.GetString("st_province"),
                    get_phone = hqobj.GetString("st_phone"),
                    get_address = hqobj.GetString("st_add"),
                    modify_time = this.self.GetDate,
                    modify_user = this.self.UserName
                }, new { oper_id = id });
            }
        }

        /// <summary>
        /// Shared by AddItem and AddBatchData. It accepts a DbFactory, so the DbBase handles opened
        /// by those callers are passed in as is.
        /// </summary>
        private string AddItem2(DbFactory db, DbObject obj)
        {
            string id = obj.GetString("id");
            DAEditLogistics dalogistics = new DAEditLogistics();
            if (!dalogistics.existsItem(db, id))
            {
                // The depot lookups take two candidate keys from the request: setdepot_id or
                // setdepotid for the sender, and depot_id or depotid for the receiver. This lets
                // either naming of the depot fields reach getDepot.
                DbObject logi = dalogistics.getDepot(db, obj.GetString("setdepot_id"), obj.GetString("setdepotid"));
                DbObject logo = dalogistics.getDepot(db, obj.GetString("depot_id"), obj.GetString("depotid"));
                //新增
                dalogistics.addItem(db, new
                {
                    id = this.self.NewId,
                    oper_id = obj.GetValue("id"),
                    sec_time = this.self.GetDate,
                    set_company = logi.GetString("s_name"),
                    set_name = logi.GetString("st_lx_name"),
                    set_province = logi.GetString("st_province"),
                    set_phone = logi.GetString("st_phone"),
                    set_address = logi.GetString("st_add"),
                    get_company = logo.GetString("s_name"),
                    get_name = logo.GetString("st_lx_name"),
                    get_province = logo.GetString("st_province"),
                    get_phone = logo.GetString("st_phone"),
                    get_address = logo.GetString("st_add"),
                    modify_time = this.self.GetDate,
                    modify_user = this.self.UserName
                });
            }

            // The bill id is returned whether or not a row was inserted, so callers can read the
            // record back either way.
            return id;
        }
    }
}
