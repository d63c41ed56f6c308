/*
 * Exposes the product repair workflow as API methods. Each method reads request values through
 * self, opens a database handle with self.GetDbBase in a using block, passes the SQL work to a
 * freshly built DARepairRecord (or DASystemFormBill for numbering), and returns a CloudDataEntity
 * whose Data usually holds JsonHelper.ModelToJson output. A repair record is created by
 * Addrepairrecord or Addrepairrecordpos and changed later by Updaterepairrecord or
 * UpdaterepairrecordPos, where the tj value chooses which group of fields a call writes.
 * Addoutindentsq turns one repair record into a special return application form inside a
 * transaction. The other methods query lists, lookups, images, print data and exports. The class
 * holds no fields of its own, so no state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Data.SqlClient;
using System.Data.Common;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.DataService.BusinessLogic;
using Cloud.Public.DataAccess.system;
using BRARINO.Depot.DataAccess;

namespace BRARINO.Depot.BusinessLogic
{
    /// <summary>
    /// The class-level ApiAttr labels the whole group, and each method's own ApiAttr pairs a dotted
    /// key with a description of that operation.
    /// </summary>
    [ApiAttr("产品维修")]
    public class BLRepairRecord : BaseBusiness
    {
        #region 维修登记
        #region 列表
        /// <summary>
        /// Returns the unpaged repair list for the registration screen. Date range, RadioBtn, type,
        /// product type name and filter text are read as raw strings, so any defaulting of empty
        /// values is left to unpageQuery.
        /// </summary>
        [ApiAttr("business.depot.repairrecord.get", "获取登记处理产品维修记录列表")]
        public CloudDataEntity GetLabelDetail()
        {
            CloudDataEntity entity = new CloudDataEntity();

            // The using block disposes the database handle when the method returns, including when
            // a data-access call throws.
            using (var db = self.GetDbBase())
            {
                DARepairRecord da = new DARepairRecord();

                string begdate = self.Get("begdate").Value;
                string enddate = self.Get("enddate").Value;

                string radioBtn = self.Get("RadioBtn").Value;
                string type = self.Get("type").Value;
                string filterText = self.Get("filter_text").Value;
                string ptype = self.Get("ptype_name").Value;
                // Arguments go in the order radioBtn, type, ptype, filterText, which differs from
                // the order they were read; all are strings, so swapping two here would not fail
                // to compile but would mismatch the filters.
                entity.Data = JsonHelper.ModelToJson(da.unpageQuery(db, self.Params, begdate, enddate, radioBtn,type,ptype,filterText));
            }

            return entity;
        }
        #endregion
        #region 款号获取信息
        /// <summary>
        /// Returns style information for one item number.
        /// </summary>
        [ApiAttr("business.depot.repairrecord.clothing.get", "按款号获取款式信息")]
        public CloudDataEntity GetClothing()
        {
            CloudDataEntity entity = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                DARepairRecord da = new DARepairRecord();
                DbObject dbo = new DbObject();

                // clothingid is read through self.GetDbObject, the same object the add and edit
                // methods read their fields from, not through self.Get, so callers must send it
                // there.
                string clothingid = self.GetDbObject.GetString("clothingid");

               entity.Data = JsonHelper.ModelToJson(da.Getclothing(db, clothingid));
            }
            return entity;
        }
        #endregion
        #region 操作明细
        /// <summary>
        /// Returns one repair record's product details, keyed by id.
        /// </summary>
        [ApiAttr("business.depot.repairrecord.product.get", "获取产品维修记录")]
        public CloudDataEntity GetProduct()
        {
            CloudDataEntity entity = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                DARepairRecord da = new DARepairRecord();
                DbObject dbo = new DbObject();
                         
                // As in GetClothing, the key comes from self.GetDbObject rather than a named
                // parameter.
                string id = self.GetDbObject.GetString("id");

                entity.Data = JsonHelper.ModelToJson(da.GetProduct(db,id));
            }
            return entity;
        }
        #endregion
        #region 新增维修接收登记
        /// <summary>
        /// Inserts a new repair record with a fresh id and numbers from GetCode and returns only id
        /// and productid. tj "1" stores an audited, confirmed record, and any other tj value,
        /// including empty, stores a plain registration.
        /// </summary>
        [ApiAttr("business.depot.repairrecord.item.add", "新增维修登记信息")]
        public CloudDataEntity Addrepairrecord()
        {
            CloudDataEntity entity = new CloudDataEntity();
            DASystemFormBill da = new DASystemFormBill();
            using (var db = self.GetDbBase())
            {
                DbObject dbo = self.GetDbObject;
                // tj picks the branch, while selltype inside each object is a separate field
                // copied from the request object.
                string selltype = self.Get("tj").Value;
                DARepairRecord sa = new DARepairRecord();
                // The new id is fetched once and used both as the row id and in the response, so
                // both refer to the same row.
                string newid = self.NewId;

                if (selltype == "1")
                {
                    // Branch "1": scal_audit and chk_sure are set to 1 and stamped with the server
                    // date. code and productid each come from their own GetCode call on
                    // c_productmaintain for the current user, and s_price is converted with
                    // GetDecimal.
                    var code = new
                    {
                        id = newid,
                        code = da.GetCode(db, "c_productmaintain", self.UserId),
                        productid = da.GetCode(db, "c_productmaintain", self.UserId),
                        selltype = dbo.GetValue("selltype"),
                        st_area = dbo.GetValue("st_area"),
                        bill = dbo.GetValue("bill"),
                        cname = dbo.GetValue("retailname"),
                        accept_date = dbo.GetDateTime("accept_date"),
                        depot_id = dbo.GetValue("depot_id"),
                        depotid = dbo.GetValue("depotid"),
                        style_id = dbo.GetValue("styleid"),
                        clothing_id = dbo.GetValue("clothing_id"),
                        clothingid = dbo.GetValue("clothingid"),
                        color_id = dbo.GetValue("color_name"),
                        s_price = dbo.GetDecimal("s_price"),
                        buy_date = dbo.GetDateTime("buy_date"),
                        newold = dbo.GetValue("newold"),
                        repairday = dbo.GetValue("repairday"),
                        exigence = dbo.GetValue("exigence"),
                        repairtext = dbo.GetValue("repairtext"),
                        scal_audit = 1,
                        scal_auditdate = self.GetDate,
                        chk_sure = 1,
                        chksure_date = self.GetDate,
                        retype = dbo.GetValue("retype"),
                        recompany = dbo.GetValue("recompany"),
                        readd = dbo.GetValue("readd"),
                        retel = dbo.GetValue("retel"),
                        rename = dbo.GetValue("rename"),
                        renametel = dbo.GetValue("renametel"),
                        retext = dbo.GetValue("retext"),
                    };

                    // The anonymous object's property names are the only field names add receives,
                    // so renaming a property here changes what the data layer is given.
                    sa.add(db, code);

                    // The response reads productid from the object passed to add, so it matches
                    // the value submitted for insert.
                    DbObject aa = new DbObject();
                    aa.Add("id", newid);
                    aa.Add("productid", code.productid);
                    entity.Data = JsonHelper.ModelToJson(aa);
                }
                else
                {
                    // Other tj values use the same fields without the audit and confirmation
                    // flags. s_price is passed as the raw GetValue result, so an empty price is
                    // not turned into a number here.
                    var code = new
                    {
                        id = newid,
                        code = da.GetCode(db, "c_productmaintain", self.UserId),
                        productid = da.GetCode(db, "c_productmaintain", self.UserId),
                        selltype = dbo.GetValue("selltype"),
                        st_area = dbo.GetValue("st_area"),
                        bill = dbo.GetValue("bill"),
                        cname = dbo.GetValue("retailname"),
                        accept_date = dbo.GetDateTime("accept_date"),
                        depot_id = dbo.GetValue("depot_id"),
                        depotid = dbo.GetValue("depotid"),
                        style_id = dbo.GetValue("styleid"),
                        clothing_id = dbo.GetValue("clothing_id"),
                        clothingid = dbo.GetValue("clothingid"),
                        color_id = dbo.GetValue("color_name"),
                        s_price = dbo.GetValue("s_price"),
                        buy_date = dbo.GetDateTime("buy_date"),
                        newold = dbo.GetValue("newold"),
                        repairday = dbo.GetValue("repairday"),
                        exigence = dbo.GetValue("exigence"),
                        repairtext = dbo.GetValue("repairtext"),
                        retype = dbo.GetValue("retype"),
                        recompany = dbo.GetValue("recompany"),
                        readd = dbo.GetValue("readd"),
                        retel = dbo.GetValue("retel"),
                        rename = dbo.GetValue("rename"),
                        renametel = dbo.GetValue("renametel"),
                        retext = dbo.GetValue("retext")
                    };

                    sa.add(db, code);

                    DbObject aa = new DbObject();
                    aa.Add("id", newid);
                    aa.Add("productid", code.productid);
                    entity.Data = JsonHelper.ModelToJson(aa);
                }

            }

            return entity;
        }
        #endregion

        #region 修改维修接收登记
        /// <summary>
        /// Updates the record named by id, with tj choosing the fields. "1" and "0" rewrite the
        /// registration fields, and "1" also sets the audit and confirmation flags. "2" writes
        /// inspection, charge and shipping fields, and "3" writes charges and client feedback. Any
        /// other tj updates nothing.
        /// </summary>
        [ApiAttr("business.depot.repairrecord.item.edit", "修改维修登记信息")]
        public CloudDataEntity Updaterepairrecord()
        {
            CloudDataEntity entity = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                DbObject dbo = self.GetDbObject;
                string id = self.Get("id").Value;
                string selltype = self.Get("tj").Value;
                DARepairRecord sa = new DARepairRecord();
                // update gets the key as an object whose single property keyid holds the record
                // id; every branch uses this same key.
                var key = new { keyid = id };
                if (selltype == "1")
                {
                    // Same registration fields as Addrepairrecord branch "1", again marking audit
                    // and confirmation with the server date, and s_price goes through GetDecimal
                    // without an empty check.
                    var code = new
                    {
                        st_area = dbo.GetValue("st_area"),
                        selltype = dbo.GetValue("selltype"),
                        bill = dbo.GetValue("bill"),
                        cname = dbo.GetValue("retailname"),
                        accept_date = dbo.GetDateTime("accept_date"),
                        depot_id = dbo.GetValue("depot_id"),
                        depotid = dbo.GetValue("depotid"),
                        style_id = dbo.GetValue("styleid"),
                        clothing_id = dbo.GetValue("clothing_id"),
                        clothingid = dbo.GetValue("clothingid"),
                        color_id = dbo.GetValue("color_name"),
                        s_price = dbo.GetDecimal("s_price"),
                        buy_date = dbo.GetDateTime("buy_date"),
                        newold = dbo.GetValue("newold"),
                        repairday = dbo.GetValue("repairday"),
                        exigence = dbo.GetValue("exigence"),
                        repairtext = dbo.GetValue("repairtext"),
                        scal_audit = 1,
                        scal_auditdate = self.GetDate,
                        chk_sure = 1,
                        chksure_date = self.GetDate,
                        retype = dbo.GetValue("retype"),
                        recompany = dbo.GetValue("recompany"),
                        readd = dbo.GetValue("readd"),
                        retel = dbo.GetValue("retel"),
                        rename = dbo.GetValue("rename"),
                        renametel = dbo.GetValue("renametel"),
                        retext = dbo.GetValue("retext"),
                    };

                    sa.update(db, code, key);
                }

                else if (selltype == "0")
                {
                    // Registration fields without the flags. An empty s_price becomes 0.00 before
                    // GetDecimal is tried: "" gives 0.00 and "12.5" gives 12.5. Only the exact
                    // empty string is caught.
                    var code = new
                    {
                        selltype = dbo.GetValue("selltype"),
                        st_area = dbo.GetValue("st_area"),
                        bill = dbo.GetValue("bill"),
                        cname = dbo.GetValue("retailname"),
                        accept_date = dbo.GetDateTime("accept_date"),
                        depot_id = dbo.GetValue("depot_id"),
                        depotid = dbo.GetValue("depotid"),
                        style_id = dbo.GetValue("styleid"),
                        clothing_id = dbo.GetValue("clothing_id"),
                        clothingid = dbo.GetValue("clothingid"),
                        color_id = dbo.GetValue("color_name"),
                        s_price = dbo.GetString("s_price")==""? 0.00M: dbo.GetDecimal("s_price"),
                        buy_date = dbo.GetDateTime("buy_date"),
                        newold = dbo.GetValue("newold"),
                        repairday = dbo.GetValue("repairday"),
                        exigence = dbo.GetValue("exigence"),
                        repairtext = dbo.GetValue("repairtext"),
                        retype = dbo.GetValue("retype"),
                        recompany = dbo.GetValue("recompany"),
                        readd = dbo.GetValue("readd"),
                        retel = dbo.GetValue("retel"),
                        rename = dbo.GetValue("rename"),
                        renametel = dbo.GetValue("renametel"),
                        retext = dbo.GetValue("retext")
                    };

                    sa.update(db, code, key);
                }
                else if (selltype == "2")
                {
                    // Inspection stage: planned repair days, notes, a charge flag read as a
                    // boolean, the charge amount with the same empty-to-0.00 rule, and outgoing
                    // shipment details. chksure_date here comes from the request, not from the
                    // server clock as in branch "1".
                    var code = new
                    {
                        planrepairday = dbo.GetValue("planrepairday"),   //预计维修天数
                        qualitytext = dbo.GetValue("qualitytext"),  //质检备注
                        taketext = dbo.GetValue("taketext"),         //送检备注
                        takedissent = dbo.GetValue("takedissent"),     //意见
                        taketype = dbo.GetValue("taketype"),
                        charge = dbo.GetBoolean("charge"),      //是否收费
                        chargetext = dbo.GetValue("chargetext"),      //收费备注
                        chargesums = dbo.GetString("chargesums")=="" ? 0.00M: dbo.GetDecimal("chargesums"),       //收费金额
                        takename = dbo.GetValue("takename"),
                        movetype = dbo.GetValue("movetype"),
                        movecompany = dbo.GetValue("movecompany"),
                        moveadd = dbo.GetValue("moveadd"),
                        movetel = dbo.GetValue("movetel"),
                        movename = dbo.GetValue("movename"),
                        movenametel = dbo.GetValue("movenametel"),
                         chksure_date = dbo.GetDateTime("chksure_date")
                    };

                    sa.update(db, code, key);
                }

                else if (selltype == "3")
                {
                    // Only charge note, amount, my1, my2 and clienttext change, so registration
                    // and inspection fields written earlier stay as they were.
                    var code = new
                    {
                        chargetext = dbo.GetValue("chargetext"),      //收费备注
                        chargesums = dbo.GetString("chargesums") == "" ? 0.00M : dbo.GetDecimal("chargesums"),       //收费金额
                        my1 = dbo.GetValue("my1"),
                        my2 = dbo.GetValue("my2"),
                        clienttext = dbo.GetValue("clienttext")
                    };


                    // No branch sets Data or MessageInfo, so the caller gets the same empty entity
                    // whatever tj was.
                    sa.update(db, code, key);
                }

            }

            return entity;

        }
        #endregion

        #region 修改款式信息
        /// <summary>
        /// Applies a processing change named by type to one or more records. When sub is "0", id
        /// holds a JSON array of objects with id fields; otherwise the raw id string is used.
        /// </summary>
        [ApiAttr("business.depot.repairrecord.product.update", "修改维修处理信息")]
        public CloudDataEntity UpdateProduct()
        {
            CloudDataEntity Rvalue = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                DARepairRecord da = new DARepairRecord();
                string ids = self.Get("id").Value;
                string type = self.Get("type").Value;
                string sub = self.Get("sub").Value;

                // The array is parsed before the branch, and only the "0" branch reads it.
                DbArray WODetailArray = JsonHelper.JsonToDbArray(this.self.Get("id").Value);
                if (sub == "0")
                {
                    string id = "";
                    foreach (DbObject dbo in WODetailArray)
                    {
                        // Builds a quoted, comma-separated list and doubles any single quote
                        // inside an id. For example, ids a and b'c become 'a','b''c', with a
                        // trailing comma.
                        id = id + "'" + dbo.GetString("id").Replace("'", "''") + "',";
                    }

                    // Drops the trailing comma, giving 'a','b''c'. The array needs at least one
                    // element, because on an empty string Remove(-1, 1) throws
                    // ArgumentOutOfRangeException.
                    id = id.Remove(id.Length - 1, 1);
                    da.UpdateProduct(db, type, id, sub);
                }
                else
                {
                    // For any sub other than "0", the id parameter is handed over exactly as
                    // received, without quoting.
                    da.UpdateProduct(db, type, ids, sub);
                }
            }

            return Rvalue;
        }
        #endregion

        #region 删除维修登记
        /// <summary>
        /// Deletes the repair record with the given id.
        /// </summary>
        [ApiAttr("business.depot.repairrecord.item.del", "删除维修信息")]
        public CloudDataEntity repairrecordDel()
        {
            CloudDataEntity entity = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                DARepairRecord da = new DARepairRecord();
                string id = self.Get("id").Value;
                // del receives the raw id string. Its outcome is neither checked nor reported, and
                // the returned entity stays empty.
                da.del(db, id);
              
            }
            return entity;
        }
        #endregion

        #region 获取产品维修图片
        /// <summary>
        /// Returns pzurl, taken from the onImgUrl configuration setting, and sjurl, the image_url
        /// value of the record found by id.
        /// </summary>
        [ApiAttr("business.depot.repairrecord.image.get", "获取图片信息")]
        public CloudDataEntity GetItem()
        {
            CloudDataEntity entity = new CloudDataEntity();

            string id = self.Get("id").Value;

            using (var db = self.GetDbBase())
            {
                DARepairRecord da = new DARepairRecord();
                DbObject dbo = new DbObject();
                dbo.Add("pzurl", ConfigHelper.GetValue("onImgUrl"));

                // GetString is called straight on getImage's result, so that call must return an
                // object for the id given.
                dbo.Add("sjurl", da.getImage(db, id).GetString("image_url"));

                entity.Data = JsonHelper.ModelToJson(dbo);
            }
            return entity;
        }
        #endregion
        #region 获取仓库
        /// <summary>
        /// Returns the depot list; it takes no request parameters.
        /// </summary>
        [ApiAttr("business.depot.repairrecord.depot.get", "获取仓库信息信息")]
        public CloudDataEntity GetDepot()
        {
            CloudDataEntity entity = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                DARepairRecord da = new DARepairRecord();
                entity.Data = JsonHelper.ModelToJson(da.GetDepot(db));
            }
            return entity;
        }
        #endregion
        #region 售后跟踪统计
        /// <summary>
        /// Returns after-sales tracking counts for the date range; begdate and enddate go over as
        /// strings alongside the full parameter set.
        /// </summary>
        [ApiAttr("business.depot.repairrecord.track.get", "获取售后服务跟踪数量统计")]
        public CloudDataEntity GetTrack()
        {
            CloudDataEntity entity = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                DARepairRecord da = new DARepairRecord();

                string begdate = self.Get("begdate").Value;
                string enddate = self.Get("enddate").Value;

                entity.Data = JsonHelper.ModelToJson(da.GetTrack(db, self.Params,begdate, enddate));
            }

            return entity;
        }
        #endregion
        #endregion

        #region 新增特殊退货申请单
        /// <summary>
        /// Builds a special return application form from one repair record. It stops if a form
        /// already exists; otherwise it writes the header, one style line and one item line in a
        /// transaction, recalculates totals and prices, and tags the repair record with the new
        /// form code.
        /// </summary>
        [ApiAttr("business.depot.repairrecord.outindentsq.add", "生成特殊退货申请单")]
        public CloudDataEntity Addoutindentsq()
        {
            CloudDataEntity entity = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                DARepairRecord da = new DARepairRecord();

                string ruid = self.Get("id").Value;
                string depotid = self.Get("depotid").Value;
                string merchant_id = self.Get("merchant_id").Value;

                // s_qualitycheck is the repair record loaded by id, and every style, price and
                // store value on the new form is copied from it.
                DbObject s_qualitycheck = da.Get_productmaintain(db, ruid);

                // Duplicate guard: the record's by3 value is looked up as an existing form code.
                // If found, the method returns before any transaction, with only the message set.
                if (da.Existsoutindentsq(db, new { code = s_qualitycheck.GetString("by3") }))
                {
                    entity.MessageInfo = "已生成退货申请单!";
                    return entity;
                }
                
                // The inserts, totals, price refresh and record tagging below all run on this one
                // transaction and are committed together at the end.
                db.BeginTransaction();

                DSFormPublic dsFormPublic = new DSFormPublic();

                string id = self.NewId;
                DASystemFormBill dasfb = new DASystemFormBill();

                // The form code is issued by GetID for EnumFormType.OutIndent using the new form
                // id.
                string code = dasfb.GetID(db, EnumFormType.OutIndent, UserId, id);

                // type is fixed at 1, and isplatshop, send and accept at 0; make, accept, arrive
                // and bill dates all take the server date. The shipping store and supplier come
                // from the repair record, and the receiving depot and merchant come from the
                // request.
                var addO = new
                {
                    id = id,
                    isplatshop = 0,//是否来自平台
                    code = code,
                    code_cs = s_qualitycheck.GetValue("code"),
                    selltype = s_qualitycheck.GetValue("selltype"),//销售方式
                    salestype = s_qualitycheck.GetValue("salestype"),//直营加盟标识
                    type = 1,
                    setmerchant_id = s_qualitycheck.GetString("setmerchant_id"),//供应商Id
                    setdepot_id = s_qualitycheck.GetString("setdepot_id"),//店铺Id
                    depot_id = depotid,//入库仓库Id	
                    merchant_id = merchant_id,
                    make_date = self.GetDate,
                    accept_date = self.GetDate,
                    arrive_date = self.GetDate,
                    memo = "产品维修，不可维修退货处理",
                    send = 0,
                    accept = 0,
                    bill_date = self.GetDate,
                    userid = self.UserId,
                    username = self.UserName
                };
                // If CheckDepotForStore returns false for the receiving depot, the method returns
                // with Success false and the store-to-warehouse message, before anything is
                // inserted.
                if (!dsFormPublic.CheckDepotForStore(db, addO.depot_id))
                {
                    entity.Success = false;
                    entity.MessageInfo = "【系统控制】只允许从店铺退货到仓库！";
                    return entity;
                }

                // Code, shipping store and receiving depot are each checked through
                // CheckStringParams with the true flag and 301, still before any insert.
                self.CheckStringParams("单据编号", code, true, 301);
                self.CheckStringParams("发货店铺", addO.setdepot_id, true, 301);
                self.CheckStringParams("收货仓库", addO.depot_id, true, 301);

                // The header goes in first, so the lines below can refer to its id through formid.
                da.addsq(db, addO);

                //款式入库
                string styleid = self.NewId;
                // One style line with quantity 1: by1 is "L" plus 1 left-padded to five digits,
                // giving "L00001", and sum_total is x_price because only one piece is returned.
                var addStyle = new
                {
                    id = styleid,
                    formid = id,
                    by1 = "L" + (1).ToString().PadLeft(5, '0'),
                    style_id = s_qualitycheck.GetValue("style_id"),
                    summary_number = 1,
                    j_cost = s_qualitycheck.GetValue("j_cost"),
                    j_price = s_qualitycheck.GetValue("j_price"),
                    x_price = s_qualitycheck.GetValue("x_price"),
                    check_number = 1,
                    sum_total = s_qualitycheck.GetValue("x_price"),
                };

                da.Addsqstyle(db, addStyle);

                //添加款式明细货号表
                var addsub = new
                {
                    id = self.NewId,
                    formid = id,
                    formitemid = styleid,
                    clothing_id = s_qualitycheck.GetValue("clothing_id"),
                    usable_forms = 1,
                    usable_cost = s_qualitycheck.GetValue("j_cost"),
                    usable_price = s_qualitycheck.GetValue("j_price"),
                    usable_money = s_qualitycheck.GetValue("x_price"),
                    usable_number = 1,
                    usable_total = s_qualitycheck.GetValue("x_price")
                };

                // The item line refers to both the form (formid) and the style line (formitemid =
                // styleid), so styleid must stay the id inserted for the style line above.
                da.Addsqsub(db, addsub);

                // Runs after both lines are inserted and before the price refresh, and takes only
                // the form id.
                da.updatesummany(db, id);

                // 刷新价格
                var  blspr = new Cloud.Public.BusinessLogic.system.BLStylePriceRefreshPublic(self.Params);
                // Prices are refreshed for the new form, passing EnumFormType.OutIndentSq cast to
                // int as the form type.
                blspr.RefreshPricePublic(db,id, (int)EnumFormType.OutIndentSq);

                // EditState writes the new form code against the repair record ruid.
                da.EditState(db, ruid, addO.code);

                entity.MessageInfo = "退货申请单[" + addO.code + "]生成成功!";
                entity.Data = addO.code;
                entity.Success = true;

                // Success, message and the code in Data are set before Commit; if Commit throws,
                // this entity never reaches the caller.
                db.Commit();
            }

            return entity;

        }
        #endregion

        #region 打印领料单
        /// <summary>
        /// Prepares print data for selected repair records. id holds a JSON array of objects with
        /// id fields.
        /// </summary>
        [ApiAttr("business.depot.repairrecord.print.get", "打印维修单")]
        public CloudDataEntity GetPrintPickTable()
        {
            CloudDataEntity entity = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                DbArray WODetailArray = JsonHelper.JsonToDbArray(self.Params["id"].Value);
                
                string d = "";
                foreach (DbObject detail in WODetailArray)
                {
                    // Same quoting as in UpdateProduct: each id is wrapped in single quotes, inner
                    // quotes are doubled, and a comma follows.
                    d = d + "'" + detail.GetString("id").Replace("'", "''") + "',";
                }

                // As in UpdateProduct, an empty array leaves an empty string here, and Remove(-1,
                // 1) then throws.
                d = d.Remove(d.Length - 1, 1);

                // The table name is the session's temp table name with "M" appended.
                // GetPrintProductMainSql2 receives that name with the id list, and the response
                // carries only the name, not any rows.
                string mainTable = self.GetTempTable + "M";

                DARepairRecord msDb = new DARepairRecord();
                msDb.GetPrintProductMainSql2(db, self.Params, mainTable, d);

                DbObject result = new DbObject();
                result.Add("main_table", mainTable);
         

                entity.Data = JsonHelper.ModelToJson(result);
            }

            return entity;
        }
        #endregion


        #region 导出维修登记
        /// <summary>
        /// Export for the repair list; the full parameter set goes to RepairImpExport unchanged.
        /// </summary>
        [ApiAttr("business.depot.repairrecord.excel", "产品售后服务处理导出Excel")]
        public CloudDataEntity StockImpExport()
        {
            CloudDataEntity entity = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                DARepairRecord da = new DARepairRecord();
                entity.Data = JsonHelper.ModelToJson(da.RepairImpExport(db, this.self.Params));
            }

            return entity;
        }
        #endregion

        #region POS端接口

        #region 列表
        /// <summary>
        /// POS list: like GetLabelDetail, but Query takes no product type or filter text.
        /// </summary>
        [ApiAttr("business.depot.repairrecord.pos.get", "获取店铺维修列表")]
        public CloudDataEntity GetPosRepairRecord()
        {
            CloudDataEntity entity = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                DARepairRecord da = new DARepairRecord();

                string begdate = self.Get("begdate").Value;
                string enddate = self.Get("enddate").Value;

                string radioBtn = self.Get("RadioBtn").Value;
                string type = self.Get("type").Value;
                
                entity.Data = JsonHelper.ModelToJson(da.Query(db, self.Params, begdate, enddate, radioBtn, type));
            }

            return entity;
        }
        #endregion

        #region 获取登录店铺信息
        /// <summary>
        /// Returns the current store, worked out by GetPosDpt from the full parameter set.
        /// </summary>
        [ApiAttr("business.depot.repairrecord.pos.getdpt", "获取当前店铺")]
        public CloudDataEntity GetPosDpt()
        {
            CloudDataEntity entity = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                DARepairRecord da = new DARepairRecord();
                entity.Data = JsonHelper.ModelToJson(da.GetPosDpt(db, self.Params));
            }

            return entity;
        }
        #endregion

        #region 编号
        /// <summary>
        /// Issues a new c_productmaintain number for the current user and returns it JSON-encoded
        /// in MessageInfo rather than in Data.
        /// </summary>
        [ApiAttr("business.depot.repairrecord.pos.getcode", "获取维修编号")]
        public CloudDataEntity GetCode()
        {
            CloudDataEntity entity = new CloudDataEntity();
            DASystemFormBill da = new DASystemFormBill();
            using (var db = self.GetDbBase())
            {
                entity.MessageInfo = JsonHelper.ModelToJson(da.GetCode(db, "c_productmaintain", self.UserId));
            }

            return entity;
        }
        #endregion

        #region POS新增维修接收登记
        /// <summary>
        /// POS variant of Addrepairrecord that also stores receive_date, image_url and sendin. Only
        /// tj values "1", "0" and "5" insert a row; any other value inserts nothing and leaves Data
        /// unset.
        /// </summary>
        [ApiAttr("business.depot.repairrecord.pos.add", "新增店铺维修登记信息")]
        public CloudDataEntity Addrepairrecordpos()
        {
            CloudDataEntity entity = new CloudDataEntity();
            DASystemFormBill da = new DASystemFormBill();
            using (var db = self.GetDbBase())
            {
                DbObject dbo = self.GetDbObject;
                string selltype = self.Get("tj").Value;
                string platform = self.Get("type").Value;
                // sendin is 1 only when type is exactly "本地" and 2 for every other value,
                // including empty.
                int ptype = 2;
                if (platform == "本地") ptype = 1;
                DARepairRecord sa = new DARepairRecord();
                string newid = self.NewId;

                if (selltype == "1")
                {
                    // Branch "1" also stores tel, vipcode and an express number read from
                    // DptExpressNumber, and marks the record audited and confirmed with the server
                    // date.
                    var code = new
                    {
                        id = newid,
                        code = da.GetCode(db, "c_productmaintain", self.UserId),
                        productid = da.GetCode(db, "c_productmaintain", self.UserId),

                        selltype = dbo.GetValue("selltype"),
                        st_area = dbo.GetValue("st_area"),
                        bill = dbo.GetValue("bill"),
                        cname = dbo.GetValue("retailname"),
                        tel = dbo.GetValue("tel"),
                        vipcode = dbo.GetValue("vipcode"),
                        accept_date = dbo.GetDateTime("accept_date"),
                        depot_id = dbo.GetValue("depot_id"),
                        depotid = dbo.GetValue("depotid"),
                        style_id = dbo.GetValue("styleid"),
                        clothing_id = dbo.GetValue("clothing_id"),
                        clothingid = dbo.GetValue("clothingid"),
                        color_id = dbo.GetValue("color_name"),
                        s_price = dbo.GetDecimal("s_price"),
                        buy_date = dbo.GetDateTime("buy_date"),
                        receive_date = dbo.GetDateTime("receive_date"),
                        newold = dbo.GetValue("newold"),
                        repairday = dbo.GetValue("repairday"),
                        exigence = dbo.GetValue("exigence"),
                        repairtext = dbo.GetValue("repairtext"),
                        scal_audit = 1,
                        scal_auditdate = self.GetDate,
                        chk_sure = 1,
                        chksure_date = self.GetDate,
                        retype = dbo.GetValue("retype"),
                        recompany = dbo.GetValue("recompany"),
                        expressno = dbo.GetValue("DptExpressNumber"),
                        readd = dbo.GetValue("readd"),
                        retel = dbo.GetValue("retel"),
                        rename = dbo.GetValue("rename"),
                        renametel = dbo.GetValue("renametel"),
                        retext = dbo.GetValue("retext"),
                        image_url = dbo.GetValue("image_url"),
                        sendin = ptype
                    };

                    sa.add(db, code);

                    DbObject aa = new DbObject();
                    aa.Add("id", newid);
                    aa.Add("productid", code.productid);
                    entity.Data = JsonHelper.ModelToJson(aa);
                }
                else if (selltype == "0")
                {
                    // Branch "0" sets no audit or confirmation flags and passes s_price as the raw
                    // value.
                    var code = new
                    {
                        id = newid,
                        code = da.GetCode(db, "c_productmaintain", self.UserId),
                        productid = da.GetCode(db, "c_productmaintain", self.UserId),

                        st_area = dbo.GetValue("st_area"),
                        bill = dbo.GetValue("bill"),
                        selltype = dbo.GetValue("selltype"),
                        cname = dbo.GetValue("retailname"),
                       
                        accept_date = dbo.GetDateTime("accept_date"),
                        depot_id = dbo.GetValue("depot_id"),
                        depotid = dbo.GetValue("depotid"),
                        style_id = dbo.GetValue("styleid"),
                        clothing_id = dbo.GetValue("clothing_id"),
                        clothingid = dbo.GetValue("clothingid"),
                        color_id = dbo.GetValue("color_name"),
                        s_price = dbo.GetValue("s_price"),
                        buy_date = dbo.GetDateTime("buy_date"),
                        receive_date = dbo.GetDateTime("receive_date"),
                        newold = dbo.GetValue("newold"),
                        repairday = dbo.GetValue("repairday"),
                        exigence = dbo.GetValue("exigence"),
                        repairtext = dbo.GetValue("repairtext"),
                        retype = dbo.GetValue("retype"),
                        recompany = dbo.GetValue("recompany"),
                        readd = dbo.GetValue("readd"),
                        retel = dbo.GetValue("retel"),
                        rename = dbo.GetValue("rename"),
                        renametel = dbo.GetValue("renametel"),
                        retext = dbo.GetValue("retext"),
                        image_url = dbo.GetValue("image_url"),
                        sendin = ptype
                    };

                    sa.add(db, code);

                    DbObject aa = new DbObject();
                    aa.Add("id", newid);
                    aa.Add("productid", code.productid);
                    entity.Data = JsonHelper.ModelToJson(aa);
                }

                else if (selltype == "5")
                {
                    // Branch "5" sets scal_audit and stamps scal with the current user name plus
                    // scal_auditdate and scaldate, but leaves chk_sure unset.
                    var code = new
                    {
                        id = newid,
                        code = da.GetCode(db, "c_productmaintain", self.UserId),
                        productid = da.GetCode(db, "c_productmaintain", self.UserId),
                        selltype = dbo.GetValue("selltype"),
                        st_area = dbo.GetValue("st_area"),
                        bill = dbo.GetValue("bill"),
                        cname = dbo.GetValue("retailname"),
                        accept_date = dbo.GetDateTime("accept_date"),
                        depot_id = dbo.GetValue("depot_id"),
                        depotid = dbo.GetValue("depotid"),
                        style_id = dbo.GetValue("styleid"),
                        clothing_id = dbo.GetValue("clothing_id"),
                        clothingid = dbo.GetValue("clothingid"),
                        color_id = dbo.GetValue("color_name"),
                        s_price = dbo.GetValue("s_price"),
                        buy_date = dbo.GetDateTime("buy_date"),
                        receive_date = dbo.GetDateTime("receive_date"),
                        newold = dbo.GetValue("newold"),
                        repairday = dbo.GetValue("repairday"),
                        exigence = dbo.GetValue("exigence"),
                        repairtext = dbo.GetValue("repairtext"),
                        retype = dbo.GetValue("retype"),
                        recompany = dbo.GetValue("recompany"),
                        readd = dbo.GetValue("readd"),
                        retel = dbo.GetValue("retel"),
                        rename = dbo.GetValue("rename"),
                        renametel = dbo.GetValue("renametel"),
                        retext = dbo.GetValue("retext"),
                        image_url = dbo.GetValue("image_url"),
                        sendin = ptype,
                        scal_audit = 1,
                        scal_auditdate = self.GetDate,
                        scal = self.UserName,
                        scaldate = self.GetDate,
                  
                    };
                    sa.add(db, code);

                    DbObject aa = new DbObject();
                    aa.Add("id", newid);
                    aa.Add("productid", code.productid);
                    entity.Data = JsonHelper.ModelToJson(aa);
                }
            }

            return entity;
        }
        #endregion

        #region 获取款式颜色尺码信息
        /// <summary>
        /// color and size are each serialized to JSON and then placed in an object that is
        /// serialized again, so Data holds JSON whose two properties are themselves JSON text.
        /// </summary>
        [ApiAttr("business.depot.repairrecord.pos.colorsize.get", "根据款式编号获取款式颜色尺码列表")]
        public CloudDataEntity GetStyleSub()
        {
            CloudDataEntity entity = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                DARepairRecord da = new DARepairRecord();
                DbObject dbo = new DbObject();

                string styleid = self.Get("styleid").Value;  //款式编号

                dbo.Add("color", JsonHelper.ModelToJson(da.GetColor(db, styleid)));
                dbo.Add("size", JsonHelper.ModelToJson(da.GetSize(db, styleid)));

                entity.Data = JsonHelper.ModelToJson(dbo);
            }
            return entity;
        }
        #endregion

        #region 获取货号信息
        /// <summary>
        /// Returns the item for one style, color and size combination; the three values are passed
        /// as received.
        /// </summary>
        [ApiAttr("business.depot.repairrecord.pos.clothing.get", "获取货号信息")]
        public CloudDataEntity GetClothingItem()
        {
            CloudDataEntity entity = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                DARepairRecord da = new DARepairRecord();
                string styleid = self.Get("styleid").Value;
                string colorid = self.Get("color_id").Value;
                string sizeid = self.Get("sizeid").Value;

                entity.Data = JsonHelper.ModelToJson(da.GetClothingItem(db, styleid, colorid, sizeid));
            }
            return entity;
        }
        #endregion

        #region POS修改维修登记
        /// <summary>
        /// POS variant of Updaterepairrecord. tj "1", "0", "3" and "5" choose the fields, "2" has
        /// no branch here, and any other value updates nothing.
        /// </summary>
        [ApiAttr("business.depot.repairrecord.item.pos.edit", "修改店铺维修登记信息")]
        public CloudDataEntity UpdaterepairrecordPos()
        {
            CloudDataEntity entity = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                DbObject dbo = self.GetDbObject;
                string id = self.Get("id").Value;
                string selltype = self.Get("tj").Value;
                DARepairRecord sa = new DARepairRecord();
                var key = new { keyid = id };
                if (selltype == "1")
                {
                    // Registration fields plus tel, with audit and confirmation flags set to 1 and
                    // stamped with the server date.
                    var code = new
                    {
                        selltype = dbo.GetValue("selltype"),
                        st_area = dbo.GetValue("st_area"),
                        bill = dbo.GetValue("bill"),
                        cname = dbo.GetValue("retailname"),
                        accept_date = dbo.GetDateTime("accept_date"),
                        depot_id = dbo.GetValue("depot_id"),
                        depotid = dbo.GetValue("depotid"),
                        style_id = dbo.GetValue("styleid"),
                        clothing_id = dbo.GetValue("clothing_id"),
                        clothingid = dbo.GetValue("clothingid"),
                        color_id = dbo.GetValue("color_name"),
                        s_price = dbo.GetDecimal("s_price"),
                        buy_date = dbo.GetDateTime("buy_date"),
                        newold = dbo.GetValue("newold"),
                        repairday = dbo.GetValue("repairday"),
                        exigence = dbo.GetValue("exigence"),
                        repairtext = dbo.GetValue("repairtext"),
                        retype = dbo.GetValue("retype"),
                        recompany = dbo.GetValue("recompany"),
                        readd = dbo.GetValue("readd"),
                        retel = dbo.GetValue("retel"),
                        rename = dbo.GetValue("rename"),
                        renametel = dbo.GetValue("renametel"),
                        retext = dbo.GetValue("retext"),
                        tel = dbo.GetValue("tel"),
                        scal_audit = 1,
                        scal_auditdate = self.GetDate,
                        chk_sure = 1,
                        chksure_date = self.GetDate
                    };

                    sa.update(db, code, key);
                }

                else if (selltype == "0")
                {
                    // Same registration fields and tel without the flags; s_price goes through
                    // GetDecimal with no empty check, unlike back-office branch "0".
                    var code = new
                    {
                        selltype = dbo.GetValue("selltype"),
                        st_area = dbo.GetValue("st_area"),
                        bill = dbo.GetValue("bill"),
                        cname = dbo.GetValue("retailname"),
                        accept_date = dbo.GetDateTime("accept_date"),
                        depot_id = dbo.GetValue("depot_id"),
                        depotid = dbo.GetValue("depotid"),
                        style_id = dbo.GetValue("styleid"),
                        clothing_id = dbo.GetValue("clothing_id"),
                        clothingid = dbo.GetValue("clothingid"),
                        color_id = dbo.GetValue("color_name"),
                        s_price = dbo.GetDecimal("s_price"),
                        buy_date = dbo.GetDateTime("buy_date"),
                        newold = dbo.GetValue("newold"),
                        repairday = dbo.GetValue("repairday"),
                        exigence = dbo.GetValue("exigence"),
                        repairtext = dbo.GetValue("repairtext"),
                        retype = dbo.GetValue("retype"),
                        recompany = dbo.GetValue("recompany"),
                        readd = dbo.GetValue("readd"),
                        retel = dbo.GetValue("retel"),
                        rename = dbo.GetValue("rename"),
                        renametel = dbo.GetValue("renametel"),
                        retext = dbo.GetValue("retext"),
                        tel = dbo.GetValue("tel")
                    };

                    sa.update(db, code, key);
                }
                else if (selltype == "3")
                {
                    // Writes only my1, my2 and clienttext; unlike back-office branch "3", charge
                    // fields are not touched.
                    var code = new
                    {
                        my1 = dbo.GetValue("my1"),
                        my2 = dbo.GetValue("my2"),
                        clienttext = dbo.GetValue("clienttext")
                    };

                    sa.update(db, code, key);
                }
                
                else if (selltype == "5")
                {
                    // Closes the record in one call. Registration fields are rewritten, and the
                    // audit, confirmation, scfin, repairman and clean flags plus state are all set
                    // to 1. planrepairman and tui get the current user name, and every date takes
                    // the server date.
                    var code = new
                    {
                        selltype = dbo.GetValue("selltype"),
                        st_area = dbo.GetValue("st_area"),
                        bill = dbo.GetValue("bill"),
                        cname = dbo.GetValue("retailname"),
                        accept_date = dbo.GetDateTime("accept_date"),
                        depot_id = dbo.GetValue("depot_id"),
                        depotid = dbo.GetValue("depotid"),
                        style_id = dbo.GetValue("styleid"),
                        clothing_id = dbo.GetValue("clothing_id"),
                        clothingid = dbo.GetValue("clothingid"),
                        color_id = dbo.GetValue("color_name"),
                        s_price = dbo.GetDecimal("s_price"),
                        buy_date = dbo.GetDateTime("buy_date"),
                        newold = dbo.GetValue("newold"),
                        repairday = dbo.GetValue("repairday"),
                        exigence = dbo.GetValue("exigence"),
                        repairtext = dbo.GetValue("repairtext"),
                        scal_audit = 1,
                        scal_auditdate = self.GetDate,
                        chk_sure = 1,
                        chksure_date = self.GetDate,
                        retype = dbo.GetValue("retype"),
                        recompany = dbo.GetValue("recompany"),
                        readd = dbo.GetValue("readd"),
                        retel = dbo.GetValue("retel"),
                        rename = dbo.GetValue("rename"),
                        renametel = dbo.GetValue("renametel"),
                        retext = dbo.GetValue("retext"),
                        tel = dbo.GetValue("tel"),
                        scfin = 1,
                        scfindate = self.GetDate,
                        repairman = 1,
                        repairdate = self.GetDate,
                        clean = 1,
                        cleandate = self.GetDate,
                        planrepairman = self.UserName,
                        state = 1,
                        planrepairdate = self.GetDate,
                        tui= self.UserName,
                        tuidate= self.GetDate
                    };

                    sa.update(db, code, key);
                }
            }

            // As in Updaterepairrecord, no branch fills the entity, so every tj value returns the
            // same empty response.
            return entity;

        }
        #endregion
        #endregion
    }
}
