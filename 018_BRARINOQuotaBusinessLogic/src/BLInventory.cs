/*
 * Serves the API endpoints for stocktake bills, which are u_inventory headers with
 * u_inventorystyle style rows and u_inventorysub item rows, and for their stock-adjustment and
 * difference views. Each endpoint reads request values from self, opens a database connection from
 * self.GetDbBase, delegates the SQL work to DAInventory and returns a CloudDataEntity, or nothing
 * for write actions. Write endpoints that change several tables open a transaction and commit only
 * after the last step. Any change to item rows is followed by updatesummany or a summary refresh
 * so the header totals stay in step. Whether cost columns are shown depends on the menu's
 * byViewcost power.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.DataService;
using Cloud.Public.Entity;
using Cloud.Public.BusinessLogic.form;
using BRARINO.Quota.DataAccess;
using Cloud.DataService.BusinessLogic;
using Cloud.Public.BusinessLogic.system;
using Cloud.Public.BusinessLogic.domain;
// business.inventory,盘点单

namespace BRARINO.Quota.BusinessLogic
{
    [ApiAttr("单据业务-盘点管理-业务")]
    public class BLInventory : BaseBusiness
    {
        /// <summary>
        /// Builds one page of stocktake headers from the request's pageindex and filter params, the
        /// same first step that Query performs before its detail SQL.
        /// </summary>
        private DbPageTable QueryData()
        {
            DbPageTable page = new DbPageTable();
            using (var db = self.GetDbBase())
            {
                var da = new DAInventory();
                // The page number is set on the fresh page before query2 runs; query2 returns the
                // page object that is kept.
                page.PageIndex = self.Get("pageindex").ToInt32();
                page = da.query2(db, page,self.Params);
            }
            return page;
        }

        [ApiAttr("business.inventory.qfields.get", "获取盘点单查询界面字段列表")]
        public CloudDataEntity GetQuotaFields()
        {
            // Field definitions for the stocktake search screen are returned as JSON.
            var ds = new CloudDataEntity();
            var d = new Cloud.Public.DataAccess.fields.DAFieldsInventory();
            // Passed as the string "true" only when the menu grants byViewcost, so cost fields are
            // included just for those users; otherwise it stays an empty string.
            var byViewCost = "";
            if (self.GetMenuPower.byViewcost)
            {
                byViewCost = "true";
            }
            ds.Data = d.GetInventoryFieldsPower(byViewCost).ToJson<List<CloudFieldEntity>>();
            return ds;
        }


        [ApiAttr("business.inventory.stock.qfields.get", "获取库存调整单查询界面字段列表")]
        public CloudDataEntity GetStockFields()
        {
            // Field definitions for the stock-adjustment search screen; here the byViewcost flag
            // is passed directly as a boolean.
            var ds = new CloudDataEntity();
            var da = new Cloud.Public.DataAccess.fields.DAFieldsInventory();
            ds.Data = da.GetInventorycyFields(self.GetMenuPower.byViewcost).ToJson<List<CloudFieldEntity>>();
            return ds;
        }

        [ApiAttr("business.inventory.stock.page.get", "分页查询库存调整单")]
        public CloudDataEntity QueryStock()
        {
            // Paged stock-adjustment list; RecordCount is copied from the page so the client can
            // size its pager.
            var ds = new CloudDataEntity();
            DbPageTable page = new DbPageTable();
            using (var db = self.GetDbBase())
            {
                var dainventory = new DAInventory();
                page.PageIndex = self.Get("pageindex").ToInt32();
                page = dainventory.queryStock(db, page, self.Params);
            }
            ds.Data = page.ToJson();
            ds.RecordCount = page.RecordCount;
            return ds;
        }

        [ApiAttr("business.inventory.styletz.page.get", "分页查询款式库存调整单")]
        public CloudDataEntity QueryStyleTz()
        {
            // Same paging flow as QueryStock, but uses queryStock2, the style-level adjustment
            // query.
            var ds = new CloudDataEntity();
            DbPageTable page = new DbPageTable();
            using (var db = self.GetDbBase())
            {
                var dainventory = new DAInventory();
                page.PageIndex = self.Get("pageindex").ToInt32();
                page = dainventory.queryStock2(db, page, self.Params);
            }
            ds.Data = page.ToJson();
            ds.RecordCount = page.RecordCount;
            return ds;
        }


        [ApiAttr("business.inventory.page.get", "分页查询盘点单")]
        public CloudDataEntity Query()
        {
            // Pages the stocktake headers, then enriches the current page's rows with depot,
            // print, WMS state and amount columns.
            var ds = new CloudDataEntity();
            DbPageTable page = new DbPageTable();
            using (var db = self.GetDbBase())
            {
                var da = new DAInventory();
                page.PageIndex = self.Get("pageindex").ToInt32();
                page = da.query2(db, page,self.Params);
                // query2 leaves the ids of the current page in a temp table; that table drives all
                // three placeholders of the detail SQL below, so only the current page's bills are
                // expanded.
                var maintable = page.MainTempTable;
                // damount sums dnums times x_price over each bill's item rows, hcsums sums nums
                // times the style's h_cost, and znums_1 turns a null znums into 0. Rows come back
                // newest set_date first, then by code.
                var sql = string.Format(@"SELECT a.*,
	c.depotid AS depotid,c.s_name AS depot_name,f.wms_name,h.hcsums,
    (SELECT SUM( uisub.dnums*uisub.x_price) FROM {0} as uisub2,dbo.u_inventorysub(nolock) AS uisub 
WHERE uisub2.id = uisub.code and a.id=uisub.code) damount,
    d.prn_name,d.prn_date,d.prn_count,
    isnull(a.znums,0) as znums_1
FROM {1} t1
left join dbo.u_inventory a on t1.id = a.id
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
LEFT JOIN s_print_info d ON d.code=a.id 
LEFT JOIN (select a.id,sum(b.nums*d.j_cost)jcsums,sum(b.nums*d.h_cost)hcsums
            from {2} a
            inner join u_inventorysub(nolock) b on a.id=b.code
            left join b_clothing c on b.clothing_id=c.id
            left join b_style d on c.style_id=d.id
            group by a.id)h on a.id=h.id
LEFT JOIN dbo.view_wms_states f ON f.wms_states = a.wms_states
order by a.set_date DESC,a.code;", maintable, maintable, maintable);
                // The total count comes from the paging query, not from the detail query, which
                // only holds one page of rows.
                ds.RecordCount = page.RecordCount;
                DbArray dt = db.Query(sql);
                // Users without the cost-view power get the cost columns nulled on every row
                // before serialisation, so the values never reach the client.
                if (!self.GetMenuPower.byViewcost)
                {
                    foreach (var item in dt)
                    {
                        item.Set("jcsums", null);
                        item.Set("hcsums", null);
                    }
                }

                ds.Data = dt.ToJson();
            }
            return ds;
        }

        [ApiAttr("business.inventorymerge.page.get", "分页查询待选择的盘点单")]
        public CloudDataEntity QueryMerge()
        {
            // Lists the bills that can be picked for merging, using the request params as filters.
            var ds = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var da = new DAInventory();
                ds.Data = da.querymerge(db, self.Params);
            }
            return ds;
        }

        [ApiAttr("business.inventorymerge.merge.get", "合并选择的盘点单")]
        public CloudDataEntity Merge()
        {
            // Merges the selected bills in the request array into the bill given by id, all inside
            // one transaction.
            var ds = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                db.BeginTransaction();
                var id = self.Get("id").Value;
                var dbobjs = self.GetDbArray;
                string str_ids = "";
                var da = new DAInventory();
                foreach (DbObject dbobj in dbobjs)
                {
                    // Collects a SQL IN-list of quoted ids with single quotes doubled. For
                    // example, ids a and o'k give "'a','o''k',", and the trailing comma is cut
                    // afterwards.
                    str_ids += "'" + dbobj.GetString("id").Replace("'", "''") + "',";
                    // When system parameter P1008001 is on, each source bill is first stamped with
                    // bykc, byck and the checker's date, name and user id.
                    if (self.SystemParams.GetBoolean("P1008001"))
                    {
                        da.edit(db, new { bykc = 1, byck = 1, check_date = GetDate, check_name = self.UserName,chk_uid = self.UserId }, dbobj.GetString("id"));
                    }
                }
                // At least one bill must be selected; with none, the string is empty and Substring
                // with length -1 throws ArgumentOutOfRangeException.
                str_ids = str_ids.Substring(0, str_ids.Length - 1);
                // The target id is appended to the list. For example, sources 'a','b' and target X
                // give 'a','b','X', so the duplicate check covers both the source bills and the
                // target.
                var new_ids = str_ids + ",'" + (id ?? "").Replace("'", "''") + "'";
                var mergerRepeat2 = da.MergeQuery(db, new_ids, id, MenuId);
                // Any barcode found on more than one of these bills aborts the merge by throwing
                // before MergerAdd runs, so nothing is committed.
                if (mergerRepeat2.Count != 0)
                {
                    throw new Cloud.Public.Entity.ResultException("条码重复无法合并!");
                }
                // Order matters here: the merge record is added, the rows are merged into the
                // target, and only then are the target's totals recomputed from its merged items.
                da.MergerAdd(db, str_ids, id, UserName, MenuId);
                ds.Data = da.merge(db, id, str_ids);
                da.updatesummany(db, id);
                db.Commit();
            }
            return ds;
        }

        [ApiAttr("business.inventorymerge.repeattmid.get", "查询合并时重复的tmid")]
        public CloudDataEntity GetRepeat()
        {
            // Returns the duplicate barcodes that would block Merge, using the same id list built
            // from the selected bills plus the target. This lets the user inspect them and remove
            // them through DelRepeat.
            var ds = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                db.BeginTransaction();
                var id = self.Get("id").Value;
                var dbobjs = self.GetDbArray;
                string str_ids = "";
                var da = new DAInventory();
                foreach (DbObject dbobj in dbobjs)
                {
                    // Quotes and escapes each id exactly as Merge does, so both endpoints check
                    // the same set of bills.
                    str_ids += "'" + dbobj.GetString("id").Replace("'", "''") + "',";
                }
                str_ids = str_ids.Substring(0, str_ids.Length - 1);
                var new_ids = str_ids + ",'" + (id ?? "").Replace("'", "''") + "'";
                var mergerRepeat2 = da.MergeQueryRepeat(db, new_ids, id, MenuId);
                ds.Data = mergerRepeat2.ToJson();
            }
            return ds;
        }

        [ApiAttr("business.inventorymerge.repeattmid.del", "删除盘点单内的重复的tmid")]
        public CloudDataEntity DelRepeat()
        {
            // Removes the duplicate barcode rows sent in items, then refreshes each affected
            // bill's summary. Both steps run in one transaction.
            var ds = new CloudDataEntity();
            var da = new DAInventory();
            var dbobjs = self.Get("items").Value.JsonToDbArray();
            using (var db = self.GetDbBase())
            {
                db.BeginTransaction();
                // All deletions run before any refresh, so each summary is recalculated from the
                // rows that remain.
                da.DeleteTmid(db,dbobjs);
                foreach (DbObject dbobj in dbobjs)
                {
                     // A new refresher is created for each item and given that item's id, so a
                     // bill that appears in several items is refreshed once per item.
                     var  refresh=new BLRefreshSummary ();
                        refresh.RefreshInventory(db,dbobj.GetString("id"));
                }
                db.Commit();
             }

            return ds;
        }

        [ApiAttr("business.inventory.style.get", "查询盘点单款式明细")]
        public CloudDataEntity QueryStyle()
        {
            // Returns a bill's style rows, serialised with the fastJSON helper rather than ToJson.
            var ds = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var id = self.Get("id").Value;
                self.CheckStringParams("id", id);
                var da = new DAInventory();
                ds.Data = JsonHelper.ModelTofastJSON(da.querystyle(db, id));
            }
            return ds;
        }

        [ApiAttr("business.inventory.sub.get", "查询盘点单明细数量")]
        public CloudDataEntity QuerySub()
        {
            // Returns the quantity rows for the given id after CheckStringParams has validated it
            // under the label 款式id.
            var ds = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var da = new DAInventory();
                var id = self.Get("id").Value;
                self.CheckStringParams("款式id", id);
                ds.Data = da.querysub(db, id).ToJson();
            }
            return ds;
        }

        [ApiAttr("business.inventory.item.add", "新增盘点单")]
        public CloudDataEntity Add()
        {
            // Creates a stocktake header and returns the generated bill code.
            var rds = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                //inventory
                var dbobj = self.GetDbObject;
                Cloud.Public.DataAccess.system.DASystemFormBill dada = new Cloud.Public.DataAccess.system.DASystemFormBill();
                string code = "";
                var dtype = dbobj.GetInt32("d_type");
                // Menu 2001017 always forces d_type 5, whatever the client sent.
                if (self.MenuId == 2001017)
                {
                    dtype = 5;
                }
                // d_type 3 or 5 draws the code from the retail number series and any other value
                // from the wholesale series. For example, d_type 4 from another menu gets a
                // wholesale code.
                if (dtype == 3 || dtype == 5)
                {
                    code = dada.GetID(db, Cloud.Public.Entity.EnumFormType.盘点单_零售_, self.UserId, dbobj.GetString("id"));//盘点单，3零售、4批发
                }
                else
                {
                    code = dada.GetID(db, Cloud.Public.Entity.EnumFormType.盘点单_批发_, self.UserId, dbobj.GetString("id"));//盘点单，3零售、4批发
                }
                // A new bill starts as a detail bill (summany 0) with hx_state 0 and chk_sure 0,
                // and its create and operation dates are both set to the current server date.
                var param = new { 
                    id = dbobj.GetString("id"), 
                    states = dbobj.GetValue("states"), 
                    code = code, 
                    bill = dbobj.GetValue("bill"), 
                    selltype = dbobj.GetValue("selltype"), 
                    salestype = dbobj.GetValue("salestype"), 
                    d_type = dtype,//盘点单，3零售、4批发
                    summany = 0,//盘点单，0明细、1汇总
                    depot_id = dbobj.GetString("depot_id"), 
                    merchant_id = dbobj.GetValue("merchant_id"),set_date = dbobj.GetValue("set_date")
                    , create_date = self.GetDate, hx_state = 0, chk_sure = 0
                    , comment = dbobj.GetValue("comment"), opera_date = self.GetDate,opera_id=self.UserId,opera=self.UserName
                    , by_st_wl = dbobj.GetValue("by_st_wl")//0普通，1需要批次号
                };
                // Checks run after the code has been generated, so a missing depot is only caught
                // after GetID has already been called.
                self.CheckStringParams("单据id", param.id);
                self.CheckStringParams("单据编号", code);
                self.CheckStringParams("盘点仓店", param.depot_id);
                DAInventory da = new DAInventory();
                da.add(db, param);
                // The client receives the generated code, not the id it supplied.
                rds.Data = param.code;
            }
            return rds;
        }

        [ApiAttr("business.inventory.item.edit", "编辑盘点单")]
        public void Edit()
        {
            // Updates the editable header fields. Code, states and the approval flags are not part
            // of the update.
            using (var db = self.GetDbBase())
            {
                var dbobj = self.GetDbObject;
                var dtype = dbobj.GetInt32("d_type");
                var id = dbobj.GetString("id");
                BLFormCheckPublic bl = new Cloud.Public.BusinessLogic.form.BLFormCheckPublic(self.Params);

                // The bill-state check runs before anything is written.
                bl.CheckBillStates(db, id);

                // Same menu rule as Add: menu 2001017 always stores d_type 5.
                if (self.MenuId == 2001017)
                {
                    dtype = 5;
                }
                var param = new { bill = dbobj.GetValue("bill"), selltype = dbobj.GetValue("selltype"), salestype = dbobj.GetValue("salestype"), d_type = dtype, depot_id = dbobj.GetString("depot_id"), merchant_id = dbobj.GetValue("merchant_id"), set_date = dbobj.GetValue("set_date"), comment = dbobj.GetValue("comment"), opera_date = self.GetDate, opera = self.UserName ,cyref= dbobj.GetValue("cyref") ,by_st_wl=dbobj.GetValue("by_st_wl") };
                self.CheckStringParams("单据id", id);
                self.CheckStringParams("盘点仓店", param.depot_id);
                DAInventory da = new DAInventory();
                da.edit(db, param, id);
            }
        }

        [ApiAttr("business.inventory.item.del", "删除盘点单")]
        public void Del()
        {
            // Deletes a bill after state, existence and approval checks.
            using (var db = self.GetDbBase())
            {
                var id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id);
                Cloud.Public.BusinessLogic.form.BLFormCheckPublic bl = new Cloud.Public.BusinessLogic.form.BLFormCheckPublic(self.Params);
                bl.CheckBillStates(db, id);
                DAInventory da = new DAInventory();
                DbObject item = da.getItem(db, id);
                if (item.IsEmpty())
                {
                    self.ShowRaiseMessage("单据已删除，不允许此操作！");
                }
                // Bills with chk_sure above 0 count as approved and are refused.
                if (item.GetInt32("chk_sure") > 0)
                {
                    self.ShowRaiseMessage("单据已审核，不允许此操作！");
                }
                // The delete log is written only after Commit, so a failed delete leaves no log
                // entry.
                db.BeginTransaction();
                da.del(db, id);
                db.Commit();
                Cloud.Public.Entity.LogHelper2.Add(self.UserName, self.MenuId, EnumLogType2.删除, id, item.GetString("code"), self.GetDate);
            }

        }

        [ApiAttr("business.inventory.sub.save", "保存盘点单明细表")]
        public void SaveSub()
        {
            // Replaces one style row of a bill together with all of its item rows, in a single
            // batch executed in one transaction.
            using (var db = self.GetDbBase())
            {
                var dbobj_style = self.Get("data_style").Value.JsonToDbObject();
                var dbobj_sub = self.Get("data_sub").Value.JsonToDbArray();
                var code = self.Get("code").Value;
                Cloud.Public.BusinessLogic.form.BLFormCheckPublic bl = new Cloud.Public.BusinessLogic.form.BLFormCheckPublic(self.Params);

                bl.CheckBillStates(db, code);
                var id = dbobj_style.GetString("id");
                self.CheckStringParams("id", code);
                self.CheckStringParams("款式明细", id);
                DAInventory da = new DAInventory();
                db.BeginTransaction();
                var sql = new StringBuilder();
                // The old style row and every item row whose style_code equals the style id are
                // deleted first, so saving the same style twice never duplicates rows.
                sql.AppendLine(@"delete from u_inventorystyle where id=@id;
delete from u_inventorysub where style_code=@id;");
                sql.AppendLine(@"insert into u_inventorystyle(id,code,boxid,style_id,x_price,discount,s_price,nums,j_price,j_cost,comment)
values(@id,@code,@boxid,@style_id,@x_price,@discount,@s_price,@nums,@j_price,@j_cost,@comment);");
                foreach (var dbobj in dbobj_sub)
                {
                    // Item rows whose clothing_id is "0" or empty are rejected with a message
                    // asking the user to re-enter the item number.
                    if (dbobj.GetString("clothing_id").Equals("0") || dbobj.GetString("clothing_id").Equals(""))
                    {
                        self.ShowRaiseMessage("未找到此货号，请重新输入！");
                    }
                    // Each item row gets a fresh id from self.NewId. clothing_id is inlined with
                    // quotes doubled, and nums is inlined as an integer via GetInt32. The prices,
                    // discount and comment come from the shared parameters, so every item row
                    // takes the style row's values.
                    sql.AppendLine(string.Format(@"insert into u_inventorysub(id,code,style_code,clothing_id,
nums,j_cost,j_price,x_price,discount,s_price,comment)values(
'{0}',@code,@style_code,'{1}',{2},@j_cost,@j_price,@x_price,@discount,@s_price,@comment);",
                    self.NewId, dbobj.GetString("clothing_id").Replace("'", "''"), dbobj.GetInt32("nums")));
                };
                // The style id is bound to both @id and @style_code, linking the new item rows to
                // the new style row.
                db.Execute(sql.ToString(), new { id = id, code = code, style_code = id, boxid = dbobj_style.GetString("boxid"), style_id = dbobj_style.GetString("style_id"), x_price = dbobj_style.GetValue("x_price"), discount = dbobj_style.GetValue("discount"), s_price = dbobj_style.GetValue("s_price"), nums = dbobj_style.GetValue("nums"), j_price = dbobj_style.GetValue("j_price"), j_cost = dbobj_style.GetValue("j_cost"), comment = dbobj_style.GetString("comment") });
                // Totals are recomputed for the bill code inside the same transaction, so they
                // reflect the rows just written.
                da.updatesummany(db, code);
                db.Commit();
            }
        }

        [ApiAttr("business.inventory.sub.del", "删除盘点单明细表")]
        public void DelSub()
        {
            // Removes one detail entry. The delformlist, delsub and updatesummany steps run in
            // that order inside one transaction, and the bill state is checked by code first.
            using (var db = self.GetDbBase())
            {
                var id = self.Get("id").Value;
                var code = self.Get("code").Value;
                self.CheckStringParams("单据id", id);
                Cloud.Public.BusinessLogic.form.BLFormCheckPublic bl = new Cloud.Public.BusinessLogic.form.BLFormCheckPublic(self.Params);
                bl.CheckBillStates(db, code);
                DAInventory da = new DAInventory();
                db.BeginTransaction();
                da.delformlist(db, id, code);
                da.delsub(db, id);
                da.updatesummany(db, code);
                db.Commit();
            }
        }

        [ApiAttr("business.inventory.sub.edit", "编辑盘点单明细")]
        public void EditSub()
        {
            using (var db = self.GetDbBase())
            {
                // Updates only the price, discount, cost and comment of one detail row; quantities
                // are not touched here.
                var dbobj = self.GetDbObject;
                var id = dbobj.GetString("id");
                var code = self.Get("code").Value;
                Cloud.Public.BusinessLogic.form.BLFormCheckPublic bl = new Cloud.Public.BusinessLogic.form.BLFormCheckPublic(self.Params);
                bl.CheckBillStates(db, code);
                var param = new { x_price = dbobj.GetValue("x_price"), discount = dbobj.GetValue("discount"), s_price = dbobj.GetValue("s_price"), j_price = dbobj.GetValue("j_price"), j_cost = dbobj.GetValue("j_cost"), comment = dbobj.GetValue("comment") };
                self.CheckStringParams("单据id", id);
                self.CheckStringParams("单据编号", code);
                DAInventory da = new DAInventory();
                db.BeginTransaction();
                da.editsub(db, param, id);
                // Totals are recomputed because changed prices alter the bill's amount sums.
                da.updatesummany(db, code);
                db.Commit();
            }
        }

        [ApiAttr("business.inventory.states.edit", "编辑盘点单状态")]
        public void EditStates()
        {
            // Applies a state transition chosen by states: 1 approve, 2 confirm, 3 unapprove, 4
            // unconfirm. The work is done by DSInventory inside one transaction.
            using (var db = self.GetDbBase())
            {
                var dbobj = self.GetDbObject;
                var id = dbobj.GetString("id");
                var date = dbobj.GetDateTime("date");
                var comment = dbobj.GetString("comment");
                var states = dbobj.GetInt32("states");
                self.CheckIntParams("状态", states);
                self.CheckStringParams("单据编号", id);

                DSInventory bl = new DSInventory(self.Params);
                db.BeginTransaction();
                switch (states)
                {
                    // Value 0 and any unlisted value do nothing, and the empty transaction is
                    // still committed.
                    case 0://删除
                        break;
                    case 1://审核
                        // The request's date and comment are passed on only to approve and
                        // confirm; the reversals take just the id.
                        bl.Chksure(db, id, date, comment);
                        break;
                    case 2://确认
                        bl.Sure(db, id, date, comment);
                        break;
                    case 3://反审核
                        bl.UnChksure(db, id);
                        break;
                    case 4://反确认
                        bl.Unsure(db, id);
                        break;
                    default:
                        break;
                }
                db.Commit();
            }
        }

        /// <summary>
        /// Runs the three DAInventory checks in order: approval state, then the bill and date
        /// check, then the existence check for the date.
        /// </summary>
        private void CheckInventory2(DAInventory da, DbBase db, string id, DateTime date)
        {
            da.check_chksure(db, id);
            da.check_chkorbill(db, id, date);
            da.check_isexist(db, id, date);
        }

        [ApiAttr("business.sellsub.list.get", "按盘点单获取明细数量")]
        public CloudDataEntity GetSubList()
        {
            // Returns the item quantities of one bill after CheckStringParams has validated the
            // id.
            var ds = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var id = self.Get("id").Value;
                self.CheckStringParams("盘点单号", id);
                var da = new DAInventory();
                ds.Data = da.getsubList(db, id).ToJson();
            }
            return ds;
        }

        [ApiAttr("business.inventorydiff.stock.page.get", "分页查询库存差异")]
        public CloudDataEntity GetInventoryDiff()
        {
            // Pages the stock differences of one bill.
            var ds = new CloudDataEntity();
            DbPageTable page = new DbPageTable();
            using (var db = self.GetDbBase())
            {
                var da = new DAInventory();
                var id = self.Get("id").Value;
                self.CheckStringParams("单据id", id);
                // The same temp table name is used for both calls: tempStockDiff must fill it
                // before queryStockDiff pages over it.
                var maintable = self.GetTempTable;
                da.tempStockDiff(db, self.Params, id, maintable);
                page.PageIndex = self.Get("pageindex").ToInt32();
                page = da.queryStockDiff(db, page, self.Params, maintable);
            }
            ds.Data = page.ToJson();
            ds.RecordCount = page.RecordCount;
            return ds;
        }

        [ApiAttr("business.inventorydiff.stock.item.add", "盘点单生成差异")]
        public void InventoryDiff()
        {
            // Generates stock differences for a bill and recalculates its summary.
            using (var db = self.GetDbBase())
            {
                var da = new DAInventory();
                var id = self.Get("id").Value;
                var menuid = self.MenuId;
                self.CheckStringParams("单据编号", id);
                var d_type = self.Get("d_type").ToInt32();
                var table = self.GetTempTable;
                //判断箱明细是否存在数据，如果有数据则到明细表
                if (da.existsboxsub(db, id))
                {
                    da.UpdateTmboxToSub(db, id);
                }
                db.BeginTransaction();
                // Only for d_type 1, and only when the filter_no_nmumber parameter is present,
                // does DeleteStwl run before the differences are built. Per the inline comment,
                // this drops lines where both stock and counted quantity are 0.
                if (d_type == 1)//盘点
                {
                    //判断生成差异时库存为0且盘点数量为0的过滤
                    if (self.Params.CheckParameter("filter_no_nmumber"))
                    {
                        da.DeleteStwl(db, id);
                    }
                }
                // Differences are written first and states second, so the state update sees the
                // new difference rows.
                da.UpdateInventoryCy(db, id, d_type, self.Params);
                da.UpdateInventoryCyStates(db, id);
                // When system parameter P1008002 is on, the bill is approved in the same
                // transaction, using the request date and a fixed comment meaning "auto-approved
                // on generating differences".
                if (self.SystemParams.GetBoolean("P1008002"))
                {
                    var bl = new DSInventory(self.Params);
                    bl.Chksure(db, id, self.Get("date").ToDateTime(), "生成差异自动审核");
                }
                // Prices are refreshed for the bill under the current menu before the totals are
                // read back.
                var newprices_style = new BLStylePriceRefreshPublic(self.Params);
                newprices_style.RefreshPricePublic(db,id,menuid);
                // The six summary totals are read from GetIndentSummany and written back to the
                // header unchanged, so the header reflects the prices and differences just
                // updated.
                var objsms = da.GetIndentSummany(db, id);
                var sms = new { znums = objsms.GetValue("znums"), dnums = objsms.GetValue("dnums"), spsums = objsms.GetValue("spsums"), jcsums = objsms.GetValue("jcsums"), xpsums = objsms.GetValue("xpsums"), jpsums = objsms.GetValue("jpsums") };
                da.UpdateSummany(db, sms, id);
                db.Commit();
            }
        }

        [ApiAttr("business.inventory.style.sub.add", "添加选择款式")]
        public void SetInventoryStyle() 
        {
        }

        [ApiAttr("business.inventory.batch.item.del", "批量删除盘点单")]
        public void BatchDel() 
        {
            // Deletes the bills identified by id in one transaction. Unlike Del, no state or
            // approval check runs here.
            using (var db = self.GetDbBase())
            {
                var id = self.Get("id").Value;
                self.CheckStringParams("单据id", id);

                var da = new DAInventory();
                db.BeginTransaction();
                da.batchdel(db, id);
                db.Commit();
            }
        }

        [ApiAttr("business.inventory.nohandle.item.get", "查询未处理的单据")]
        public CloudDataEntity QueryNoHandle()
        {
            // Returns the unprocessed bills that match the request params.
            var ds = new CloudDataEntity();
            DbPageTable page = new DbPageTable();
            using (var db = self.GetDbBase())
            {
                var da = new DAInventory();
                ds.Data = da.queryNoHandle(db, self.Params);
            }
            return ds;
        }
        [ApiAttr("business.inventory.nohandle.fields.get", "获取未处理的单据查询界面字段列表")]
        public CloudDataEntity GetNoHandleFields()
        {
            // Field definitions for the unprocessed-bills screen; no cost-power flag is applied.
            var ds = new CloudDataEntity();
            var d = new Cloud.Public.DataAccess.fields.DAFieldsInventory();
            ds.Data = d.GetInventoryNoHandleFields().ToJson<List<CloudFieldEntity>>();
            return ds;
        }

        [ApiAttr("business.inventory.sub.data.get", "审核检查导致负库存数据")]
        public CloudDataEntity GetInventorysubItem()
        {
            // Returns the item rows that would drive stock negative on approval, together with an
            // explanatory message.
            var ds = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var da = new DAInventory();
                var id = self.Get("id").Value;
                var depot_id = self.Get("depot_id").Value;
                var type = self.Get("type").Value;

                ds.Data = da.GetInventorysubItem(db, self.Params, id, depot_id, type).ToJson();
                // A type of "盘点" gives the message that negative counted quantities make current
                // stock negative. Any other type gives the message that adjustment plus stock is
                // negative. Both messages say the shop may not ship when its stock is 0.
                if (type == "盘点")
                {
                    ds.MessageInfo = "盘点数量为负数，影响当前库存为负数，系统控制店铺库存为0不允许出库！";
                }
                else {
                    ds.MessageInfo = "调整数+库存数为负数，影响当前库存为负数，系统控制店铺库存为0不允许出库！";
                }
            }
            return ds;
        }
        
    }
}
