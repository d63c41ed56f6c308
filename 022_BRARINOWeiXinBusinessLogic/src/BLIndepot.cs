/*
 * Serves the API operations for wholesale stock-in bills: grid column definitions, a paged list
 * with a summary block, a single bill with its detail rows, and create, edit, delete, state
 * changes and creation from a referenced source document. Each method reads request values through
 * self.Get, checks the required ones with CheckStringParams or CheckIntParams, opens a database
 * handle from self.GetDbBase(), hands the SQL work to DAIndepot or another business object, and
 * returns a CloudDataEntity whose Data is JSON. The writing methods begin a transaction on db and
 * make Commit their final step, so an exception thrown earlier leaves it unreached. After create
 * and edit write detail rows, BLRefreshSummary.RefreshIndepot recomputes the bill's totals, so it
 * must run after those inserts.
 */
using Cloud.DataService.BusinessLogic;
using Cloud.Public;
using Cloud.Public.BusinessLogic.tools;
using Cloud.Public.Entity;
using BRARINO.WeiXin.DataAccess;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace BRARINO.WeiXin.BusinessLogic
{
    /// <summary>
    /// Each public method is exposed under the method name given in its ApiAttr. All of them work
    /// through self for request parameters, session and user info, new ids, dates and database
    /// access.
    /// </summary>
    [ApiAttr("批发-商品入库")]
    public class BLIndepot : BaseBusiness
    {
        #region 批发-商品入库

        /// <summary>
        /// 商品入库单字段列查询
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.indepot.fields.get", "商品入库单字段列查询")]
        public CloudDataEntity GetWholeSaleIndepotFields()
        {
            var res = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                #region 基础字段列

                // Each entry describes one client grid column: caption, width, data field, whether
                // it is fixed, and a Group tag that marks the column as summed, counted or plain.
                // The list order is the column order sent to the client. Only the quantity column
                // sets NullZero, and only the reference column is typed as a checkbox.
                var ls_fields = new List<FieldsEntity>
                {
                    new FieldsEntity
                    {
                        Name = "序号",
                        Width = 50,
                        Field = "xuhao",
                        Fixed = true,
                        Group = "合计"
                    },
                    new FieldsEntity
                    {
                        Name = "状态",
                        Width = 60,
                        Field = "states",
                        Fixed = true,
                        Group =  "count"
                    },
                    new FieldsEntity
                    {
                        Name = "参照",
                        Width = 50,
                        Field = "byref",
                        Fixed = true,
                        TextType="checkbox"
                    },
                    new FieldsEntity
                    {
                        Name = "单号",
                        Width = 170,
                        Field = "code",
                        Fixed = true,
                        Group=""
                    },
                    new FieldsEntity
                    {
                        Name = "通知日期",
                        Width = 90,
                        Field = "set_date",
                        Fixed = true,
                        Group = "count"
                    },
                    new FieldsEntity
                    {
                        Name = "单据类型",
                        Width = 90,
                        Field = "selltype",
                        Fixed = true,
                        Group=""
                    },
                    new FieldsEntity
                    {
                        Name = "供应商",
                        Width = 110,
                        Field = "supplier_name",
                        Fixed = false,
                        Group=""
                    },
                    new FieldsEntity
                    {
                        Name = "入库仓店",
                        Width = 110,
                        Field = "depot_name",
                        Fixed = false,
                        Group=""
                    },
                    new FieldsEntity
                    {
                        Name = "入库数量",
                        Width = 80,
                        Field = "znums",
                        Fixed = false,
                        Group = "sum",
                        NullZero=true
                    },
                    new FieldsEntity
                    {
                        Name = "创建人",
                        Width = 70,
                        Field = "cr_name",
                        Fixed = false,
                        Group=""
                    },
                    new FieldsEntity
                    {
                        Name = "创建时间",
                        Width = 110,
                        Field = "cr_date",
                        Fixed = false,
                        Group = ""
                    },
                    new FieldsEntity
                    {
                        Name = "备注",
                        Width = 200,
                        Field = "comment",
                        Fixed = false,
                        Group=""
                    },
                    new FieldsEntity
                    {
                        Name = "到货通知单",
                        Width = 170,
                        Field = "cz_code",
                        Fixed = false,
                        Group=""
                    },
                };

                // The column list is serialized as-is. No rows are read, so the database handle
                // opened above plays no part in the result.
                res.Data = ls_fields.ModelToJson();

                #endregion 基础字段列
            }
            return res;
        }

        /// <summary>
        /// 商品入库单数据查询
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.wholesale.indepot.page.get", "商品入库单数据查询")]
        public CloudDataEntity GetWholeSaleIndepot()
        {
            var res = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                // The store id comes from the session, not from the request. An empty value is
                // rejected with code 301 before any query runs.
                var depot_id = self.Depot_Id;
                self.CheckStringParams("店铺编号", depot_id, true, 301);
                // The same temp table name goes first to the page query and then to the summary
                // query. This ties the Sums block to the bill set that GetIndepotInfo selected, so
                // the two calls must stay in this order.
                var tempTable = self.GetTempTable;
                var da = new DAIndepot();
                // The page size is fixed at 13 here and must match the divisor used below for the
                // page count.
                var pager = new DbPageTable
                {
                    PageIndex = self.Get("pageindex").ToInt32(),
                    PageSize = 13
                };
                var list = da.GetIndepotInfo(db, pager, self.Params, tempTable);
                var ls = new DbObject();
                ls.Add("Data", list.ToJson());
                ls.Add("Sums", da.GetWholeSaleIndepotBySummery(db, tempTable).ModelToJson());
                res.Data = ls.ModelToJson();
                // RecordCount carries a page count, not a row count, by ceiling division. For
                // example, 27 rows gives (27+12)/13 = 3 pages, 26 rows gives 38/13 = 2, and 0 rows
                // gives 12/13 = 0.
                res.RecordCount = (list.RecordCount + 13 - 1) / 13; //总页数
            }

            return res;
        }

        /// <summary>
        /// 商品入库单查询明细
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.wholesale.indepot.item.get", "商品入库单查询明细")]
        public CloudDataEntity GetWholeSaleIndepotSub()
        {
            var res = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var da = new DAIndepot();
                // The bill id is required. The main row is looked up by both the bill id and the
                // session store id, but the detail rows are looked up by bill id alone.
                var id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);
                var depot_id = self.Depot_Id;
                self.CheckStringParams("店铺编号", depot_id, true, 301);
                var ls = new DbObject();
                ls.Add("Main", da.GetWholeSaleIndepotMainById(db, id, depot_id).ModelToJson());
                var subs = da.GetWholeSaleIndepotSubById(db, id);
                // This turns stored image file names into full URLs built from the UpdateUrl
                // setting plus a fixed folder path, so "a.jpg" becomes UpdateUrl +
                // "/UploadFiles/styleimage/a.jpg". Rows with an empty or null name keep their
                // value.
                foreach (DbObject item in subs)
                {
                    if (item.GetString("image_url") != "" && item.GetString("image_url") != null)
                    {
                        item.Set("image_url", ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + item.GetString("image_url"));
                    }
                }
                // The Sub block is serialized only after the loop, so it carries the rewritten
                // URLs.
                ls.Add("Sub", subs.ModelToJson());
                res.Data = ls.ModelToJson();
            }

            return res;
        }

        /// <summary>
        /// 生成商品入库单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.wholesale.indepot.item.add", "生成商品入库单")]
        public CloudDataEntity AddWholeSaleIndepot()
        {
            var res = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var _e = new DAIndepot();
                // selltype, comment and set_date are taken as given. Only supplier_id and depot_id
                // are required, and both are checked before the transaction opens.
                var selltype = self.Get("selltype").Value;
                var comment = self.Get("comment").Value;
                var set_date = self.Get("set_date").Value;
                var supplier_id = self.Get("supplier_id").Value;
                self.CheckStringParams("供应商编号", supplier_id, true, 301);
                var depot_id = self.Get("depot_id").Value;
                self.CheckStringParams("店铺编号", depot_id, true, 301);

                db.BeginTransaction();

                // This form-bill helper generates the human-readable bill code for the stock-in
                // form type, keyed to the current user and the new bill id.
                var bomform = new Cloud.Public.DataAccess.system.DASystemFormBill();
                // bill_id is both the main row id and the foreign key that every detail row and
                // style row written below points to.
                var bill_id = self.NewId;

                // The store record supplies the main row's resid (its merchant_id) and the stored
                // depot_id, so the id written is the one read back from the store table.
                var b_depot = _e.GetDepotInfo(db, depot_id);

                // New bills start with states, dtype and byref at 0, and end_date equals set_date.
                // boxid is taken from GetMaxBoxid and is also returned to the caller.
                var main = new
                {
                    id = bill_id, //Id
                    hwc_depot_id = 0,//海外仓的店铺Id
                    boxid = _e.GetMaxBoxid(db).GetValue("boxid"), //boxid
                    code = bomform.GetID(db, EnumFormType.amu商品入库单, self.UserId, bill_id),//编号
                    selltype = selltype, //销售类型
                    ls_boxid = 0,//零售店铺的的boxid
                    resid = b_depot.GetString("merchant_id"),//resid
                    depot_id = b_depot.GetString("id"),//仓库ID
                    supplier_id = supplier_id,//供应商ID
                    set_date = set_date, //下单日期
                    end_date = set_date, //到期日期
                    cr_date = self.GetDate, //制单日期
                    comment = comment, //备注
                    states = 0,
                    dtype = 0,
                    byref = 0,
                    cm_date = self.GetDate,
                    cr_id = self.UserInfo.GetString("userid_auto"),
                    cr_name = self.UserInfo.GetString("username")
                };

                // The main row is inserted before any detail rows, which reference bill_id.
                _e.AddMain(db, main);

                //子表基础数据集
                var subItems = self.Get("arr_sub").Value.JsonToDbArray(); //明细数据

                // This maps each style_id to one generated showid, so every detail row of the same
                // style shares one showid. If a style appears twice, the second NewId overwrites
                // the first, but all rows read the map only after this loop, so they all get the
                // final value.
                var dic = new DbObject(); //Key:style_id Value:showid

                foreach (DbObject item in subItems)
                {
                    // This resolves the style, color and size combination to a clothing record and
                    // stores its id back on the request item, so the insert loop can read it.
                    var clothInfo = _e.GetClothingInfo(db, item.GetString("style_id"), item.GetString("color_id"), item.GetString("size_id"));
                    item.Set("clothing_id", clothInfo.GetString("id"));
                    dic.Set(item.GetString("style_id"), self.NewId); //下单商品与唯一标识
                }

                // This second pass has to follow the first one completely. Only then is every
                // item's clothing_id set and every style's showid final.
                foreach (DbObject sub in subItems)
                {
                    var m = new
                    {
                        id = self.NewId,
                        indepot_id = bill_id,
                        showid = dic.GetValue(sub.GetString("style_id")),
                        clothing_id = sub.GetValue("clothing_id"),
                        nums = sub.GetValue("nums"),
                        j_cost = sub.GetValue("j_cost"),
                        j_price = sub.GetValue("j_price"),
                        x_price = sub.GetValue("x_price"),
                        discount = sub.GetValue("discount"),
                        s_price = sub.GetValue("s_price"),
                        comment = sub.GetValue("comment")
                    };
                    _e.AddSub(db, m);
                }

                // This reads style-level rows for the bill back from the detail rows just
                // inserted. Each row's id is reused as the style row id.
                var ls_style = _e.GetSubStyle(db, bill_id);
                foreach (DbObject item in ls_style)
                {
                    // The style row code is "L" plus boxid left-padded with zeros to five
                    // characters. Box 42 gives "L00042"; a longer boxid is not cut, so 123456
                    // gives "L123456".
                    var m = new
                    {
                        id = item.GetString("id"),
                        indepot_id = bill_id,
                        code = "L" + item.GetString("boxid").PadLeft(5, '0'),
                        style_id = item.GetValue("style_id"),
                        nums = item.GetValue("nums"),
                        j_cost = item.GetValue("j_cost"),
                        j_price = item.GetValue("j_price"),
                        x_price = item.GetValue("x_price"),
                        discount = item.GetValue("discount"),
                        s_price = item.GetValue("s_price"),
                        comment = item.GetValue("comment")
                    };
                    _e.AddSubStyle(db, m);
                }

                //对账单重新计算商品总量             
                Cloud.Public.BusinessLogic.domain.BLRefreshSummary bl = new Cloud.Public.BusinessLogic.domain.BLRefreshSummary();
                // Totals are recomputed only after the main, detail and style rows all exist
                // inside the same transaction.
                bl.RefreshIndepot(db, bill_id);

                // The response returns the new box number and bill id, and Tag 1 marks success.
                var obj = new DbObject();
                obj.Add("boxid", main.boxid);
                obj.Add("bill_id", bill_id.ToString());

                res.Tag = 1;
                res.Data = obj.ModelToJson();

                db.Commit();
            }

            return res;
        }

        /// <summary>
        /// 修改商品入库单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.wholesale.indepot.item.edit", "修改商品入库单")]
        public CloudDataEntity EditWholeSaleIndepot()
        {
            var res = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var _e = new DAIndepot();
                var id = self.Get("id").Value; //主表编号
                var dtype = self.Get("dtype").Value;
                var selltype = self.Get("selltype").Value;
                var supplier_id = self.Get("supplier_id").Value;
                self.CheckStringParams("供应商编号", supplier_id, true, 301);
                var depot_id = self.Get("depot_id").Value;
                self.CheckStringParams("店铺编号", depot_id, true, 301);
                // This read runs before the transaction begins. Everything from the state check
                // onward runs inside it.
                var main_db_Obj = _e.GetIndepot(db, id);

                db.BeginTransaction();

                // The state check runs before the update and before the detail delete, so whatever
                // it rejects is rejected before any row changes.
                _e.CheckIndepotStates(db, id);

                // The first object holds the columns to set and the second the match condition.
                // dtype is always written as 0 regardless of the request value.
                _e.UpdateIndepot(db,
                    new
                    {
                        supplier_id = supplier_id,
                        depot_id = depot_id,
                        dtype = 0,
                        selltype = selltype,
                        set_date = self.Get("set_date").Value,
                        comment = self.Get("comment").Value,
                        cm_id = self.UserInfo.GetString("userid_auto"),
                        cm_date = self.GetDate
                    },
                     new
                     {
                         id = id
                     });

                var subItems = self.Get("arr_sub").Value.JsonToDbArray();
                // Editing replaces all detail rows. The old rows for the bill are deleted, and the
                // request array becomes the complete new set.
                _e.DeleteIndepotSub(db, id);

                // Every item is projected onto a fixed set of ten fields, with nums as an integer
                // and the rest as strings. Any other keys the client sent are dropped, so the
                // DataTable built below has exactly these columns.
                subItems = subItems.Select(p => new
                {
                    style_id = p.GetString("style_id"),
                    color_id = p.GetString("color_id"),
                    size_id = p.GetString("size_id"),
                    nums = p.GetInt32("nums"),
                    x_price = p.GetString("x_price"),
                    j_cost = p.GetString("j_cost"),
                    j_price = p.GetString("j_price"),
                    s_price = p.GetString("s_price"),
                    discount = p.GetString("discount"),
                    comment = p.GetString("comment")
                }).ToList().ModelToJson().JsonToDbArray(); //先序列化再反序列化，来生成DbObject为空的字段

                // An empty array leaves the bill with no detail rows, because the delete above has
                // already run.
                if (subItems.Count > 0) //子表为大于0，主要为判断删除情况
                {
                    var bulkHelp = new BulkCopyHelper();
                    // The items are converted to a DataTable through JSON. The helper turns it
                    // into a temporary table, which InsertIndepotSub bulk-inserts under bill id.
                    var dt = subItems.ModelToJson().JsonToModel<DataTable>(); //批量更新明细表
                    var tb = bulkHelp.GetTMPtable(dt, self);
                    _e.InsertIndepotSub(db, id, tb);
                }

                Cloud.Public.BusinessLogic.domain.BLRefreshSummary bl = new Cloud.Public.BusinessLogic.domain.BLRefreshSummary();
                // The summary refresh follows the bulk insert, so it sees the new detail rows.
                bl.RefreshIndepot(db, id);

                res.Tag = 1;
                // On success Data is the bill id string itself, not a JSON object.
                res.Data = id;

                db.Commit();
            }
            return res;
        }

        /// <summary>
        /// 删除商品入库单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.wholesale.indepot.item.del", "删除商品入库单")]
        public CloudDataEntity DeleteWholeSaleIndepot()
        {
            var res = new CloudDataEntity();
            var id = self.Get("id").Value; //主表编号
            // The id is checked before the database is opened, so a missing id costs no
            // connection.
            self.CheckStringParams("单据编号", id, true, 301);

            using (var db = self.GetDbBase())
            {
                var _e = new DAIndepot();
                db.BeginTransaction();

                // The state check comes first. Then the detail rows are deleted before the main
                // row, and print tasks keyed by bill_id are removed last, all within one
                // transaction.
                _e.CheckIndepotStates(db, id);
                _e.DeleteIndepotSub(db, id);
                _e.DeleteIndepot(db, id);

                db.Delete("dbo.s_print_task", new
                {
                    bill_id = id
                });
                db.Commit();
            }

            // Deletion returns an empty result. Errors surface only as exceptions.
            return res;
        }

        /// <summary>
        /// 审核登账商品入库单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.wholesale.indepot.states.edit", "审核登账商品入库单")]
        public CloudDataEntity EditWholeSaleIndepotStates()
        {
            var res = new CloudDataEntity();

            var id = self.Get("id").Value;
            // states chooses the action: 1 calls Chksure, 2 calls Sure, 3 calls UnChksure and 4
            // calls Unsure. 0 and any other value do nothing, though a transaction is still begun
            // and committed.
            var states = self.Get("states").ToInt32();
            self.CheckIntParams("状态", states, true, 301);
            self.CheckStringParams("单据编号", id, true, 301);
            using (var db = self.GetDbBase())
            {
                DateTime strToday = self.GetDate;
                // The IP passed to Chksure and Sure is always null here.
                string userIp = null;

                db.BeginTransaction();
                // The state handler is built from the full request parameters and shares this
                // transaction through db.
                DSIndepot bl = new DSIndepot(self.Params);
                switch (states)
                {
                    case 0:
                        break;
                    case 1:
                        bl.Chksure(db, id, strToday, userIp);
                        break;
                    case 2:
                        bl.Sure(db, id, strToday, userIp);
                        break;
                    case 3:
                        bl.UnChksure(db, id);
                        break;
                    case 4:
                        bl.Unsure(db, id);
                        break;
                }
                db.Commit();
            }
            return res;
        }

        /// <summary>
        /// 参照界面查询生产制造单字段
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.wholesale.indepot.indepotplanfields.ref", "参照界面查询生产制造单字段")]
        public CloudDataEntity GetRefMakeFields()
        {
            var res = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                #region 基础字段列

                // These columns describe the reference grid of source documents. The operation
                // column is a button column whose Btn_Data lists two buttons, one to view details
                // and one to generate a bill.
                var ls_fields = new List<FieldsEntity>
                {
                    new FieldsEntity
                    {
                        Name = "状态",
                        Width = 60,
                        Field = "states",
                        Fixed = true,
                        Group =  "count"
                    },
                     new FieldsEntity
                    {
                        Name = "操作",
                        Width = 160,
                        Field = "handle",
                        Fixed = true,
                        Group="",
                        TextType="btn",
                        Btn_Data=new DbArray(){
                            new DbObject(){{"name","查看明细"}},
                            new DbObject(){{"name","生成单据"}}
                        }
                    },
                    new FieldsEntity
                    {
                        Name = "单据编号",
                        Width = 120,
                        Field = "code",
                        Fixed = true,
                        Group=""
                    },
                    new FieldsEntity
                    {
                        Name = "单据类型",
                        Width = 90,
                        Field = "selltype",
                        Fixed = true,
                        Group=""
                    },
                    new FieldsEntity
                    {
                        Name = "通知日期",
                        Width = 90,
                        Field = "set_date",
                        Fixed = true,
                        Group=""
                    },

                    new FieldsEntity
                    {
                        Name = "供应商",
                        Width = 120,
                        Field = "supplier",
                        Fixed = false,
                        Group=""
                    },
                    new FieldsEntity
                    {
                        Name = "收货地",
                        Width = 120,
                        Field = "depot",
                        Fixed = false,
                        Group=""
                    },
                    new FieldsEntity
                    {
                        Name = "通知数量",
                        Width = 80,
                        Field = "znums",
                        Fixed = false,
                        Group = "sum"
                    },

                    new FieldsEntity
                    {
                        Name = "结算金额",
                        Width = 80,
                        Field = "spsums",
                        Fixed = false,
                        Group = "sum"
                    },
                    new FieldsEntity
                    {
                        Name = "入库数量",
                        Width = 80,
                        Field = "refnums",
                        Fixed = false,
                        Group = "sum"
                    },
                     new FieldsEntity
                    {
                        Name = "差异数量",
                        Width = 80,
                        Field = "cynums",
                        Fixed = false,
                        Group = "sum"
                    },
                      new FieldsEntity
                    {
                        Name = "销售类型",
                        Width = 80,
                        Field = "salestype",
                        Fixed = false,
                        Group=""
                    },
                    new FieldsEntity
                    {
                        Name = "制单人",
                        Width = 80,
                        Field = "cr_name",
                        Fixed = false,
                        Group=""
                    },
                    new FieldsEntity
                    {
                        Name = "制单时间",
                        Width = 90,
                        Field = "cr_date",
                        Fixed = false,
                        Group=""
                    },

                    new FieldsEntity
                    {
                        Name = "审核人",
                        Width = 80,
                        Field = "chk_name",
                        Fixed = false,
                        Group=""
                    },
                    new FieldsEntity
                    {
                        Name = "审核时间",
                        Width = 90,
                        Field = "chk_date",
                        Fixed = false,
                        Group=""
                    },

                    new FieldsEntity
                    {
                        Name = "登帐人",
                        Width = 80,
                        Field = "sure_name",
                        Fixed = false,
                        Group=""
                    },
                    new FieldsEntity
                    {
                        Name = "登帐时间",
                        Width = 90,
                        Field = "sure_date",
                        Fixed = false,
                        Group=""
                    },

                    new FieldsEntity
                    {
                        Name = "自编单号",
                        Width = 110,
                        Field = "bill",
                        Fixed = false,
                        Group=""
                    },
                    new FieldsEntity
                    {
                        Name = "单据备注",
                        Width = 130,
                        Field = "comment",
                        Fixed = false,
                        Group=""
                    }
                };

                // As with the stock-in column list, only the definitions are serialized and no
                // rows are read.
                res.Data = ls_fields.ModelToJson();

                #endregion 基础字段列
            }
            return res;
        }

        /// <summary>
        /// 参照界面查询生产制造单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.wholesale.indepot.indepotplandata.ref", "参照界面查询生产制造单")]
        public CloudDataEntity QueryMakeData()
        {
            var res = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var tempTable = self.GetTempTable;
                var da = new DAIndepot();
                // This page query passes the stock-in form type as an integer along with the
                // request parameters. It shares the temp table with the summary query on the next
                // lines.
                var list = da.QueryMakeData(db, new DbPageTable() { PageIndex = self.Get("pageindex").ToInt32(), PageSize = 11 }, self.Params, (int)EnumFormType.amu商品入库单, tempTable);
                var ls = new DbObject();
                ls.Add("Data", list.ToJson());
                ls.Add("Sums", da.GetWholeSaleIndepotRefBySummery(db, tempTable).ModelToJson());
                res.Data = ls.ModelToJson();
                // The ceiling page count uses 11 to match PageSize. For example, 23 rows gives
                // (23+10)/11 = 3 pages.
                res.RecordCount = (list.RecordCount + 11 - 1) / 11; //总页数
            }
            return res;
        }

        /// <summary>
        /// 参照生产制造单生成商品入库单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.wholesale.indepot.toindepotplan.ref", "参照生产制造单生成商品入库单")]
        public CloudDataEntity RefAddBill()
        {
            var res = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                // The transaction opens before the duplicate check, so the early return below
                // leaves without calling Commit.
                db.BeginTransaction();
                var _e = new DAIndepot();
                var id = self.Get("id").Value;
                self.CheckStringParams("单据id", id, true, 301);
                // This looks for any existing stock-in bill whose cz_id points at the requested
                // source document and whose states is not 2. Supplier and store codes and names
                // are joined in for display, and only the first match is taken.
                var chk_one = db.QueryItem(@"SELECT TOP 1 a.*,b.supplierid,b.s_name AS supplier_name,c.depotid,c.s_name AS depot_name
FROM dbo.u_indepot a
INNER JOIN dbo.b_supplier b ON a.supplier_id=b.id
INNER JOIN dbo.b_depot c ON a.depot_id = c.id
WHERE a.cz_id = @id AND a.states != 2", new { id });
                // When such a bill exists, no new bill is built. Tag 996 signals this, and Data
                // carries the existing bill so the client can show it.
                if (chk_one.Count > 0)
                {
                    res.Tag = 996;
                    res.Data = chk_one.ModelToJson();
                    return res;
                }

                // bid is the id of the bill about to be generated. It is also used to read back
                // its items at the end.
                var bid = self.NewId;

                // The user id and name are copied into Params both as keys and as properties,
                // because the generator below receives self and its parameters.
                self.Params.Set("userid", self.UserInfo.GetString("system_userid"));
                self.Params.Set("username", self.UserInfo.GetString("username"));
                self.Params.UserId = self.UserInfo.GetString("system_userid");
                self.Params.UserName = self.UserInfo.GetString("username");

                // When a filter flag is false, its key is removed from self.Items entirely, so the
                // generator sees the option as absent rather than as false.
                var filter_ref_sub = self.Get("filter_ref_sub").ToBool();
                if (!filter_ref_sub)
                {
                    self.Items.Remove(self.Items.FirstOrDefault(t => t.Key == "filter_ref_sub"));
                }
                var filter_ref_style = self.Get("filter_ref_style").ToBool();
                if (!filter_ref_style)
                {
                    self.Items.Remove(self.Items.FirstOrDefault(t => t.Key == "filter_ref_style"));
                }

                Cloud.Public.BusinessLogic.refbill.BLFromRefPubilc bl = new Cloud.Public.BusinessLogic.refbill.BLFromRefPubilc( );
                // This builds bill bid from the referenced source document id inside the current
                // transaction.
                bl.IndepotRefIndepotPlan(db, bid, id, self);

                // The generated items are read back within the same transaction, before Commit, so
                // they reflect the rows just written.
                res.Data = _e.GetIndepotplanItem(db, bid).ModelToJson();
                db.Commit();
            }
            return res;
        }

        #endregion 批发-商品入库
    }
}
