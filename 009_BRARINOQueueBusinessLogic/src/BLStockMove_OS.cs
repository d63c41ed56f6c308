/*
 * Moves negative stock back into depot 1001 by creating transfer bills, one per depot pairing.
 * StockMoveBack first checks whether the depot has negative-stock SKUs, then lists the depot
 * pairs. For each pair it loads a two-table DataSet: table 0 holds style rows and table 1 holds
 * SKU rows. When both tables have rows, a transaction writes the header, style rows, SKU rows and
 * u_tmtake rows, refreshes totals and prices, audits and posts, commits, and then runs the
 * receiving step. Success is reported only when at least one pair was processed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.BusinessLogic.commodity.stylebarcode.batch.MessageQuict;
using Cloud.Public.BusinessLogic.system;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using Cloud.Domain.BusinessLogic;
using BRARINO.Queue.DataAccess;
using Cloud.Public.BusinessLogic;

namespace BRARINO.Queue.BusinessLogic
{
    [ApiAttr("接口队列-1001深圳门店总仓-负库存回调")]
    public class BLStockMove_OS : BaseBusiness
    {
        [ApiAttr("queue.stock.skumin.move.callback", "深圳门店总仓负库存回调")]
        public CloudDataEntity StockMoveBack()
        {
            CloudDataEntity data = new CloudDataEntity();
            DAStockMove_OS das = new DAStockMove_OS();
            // The configured user id and name act as the operator for bill codes, record fields
            // and the audit calls.
            string uid = ConfigHelper.GetValue("o_userid");
            string username = ConfigHelper.GetValue("o_username");
            using (DbBase db = self.GetDbBase())
            {
                // The fixed depot id is the only input to both the negative-stock check and the
                // pair listing.
                var obj = new { depotid = "1001" };
                // When no negative-stock SKUs exist, the method reports success with a message and
                // creates nothing.
                if (!das.ChkMinSku(db, obj))
                {
                    data.Success = true;
                    data.MessageInfo = obj.depotid + "仓暂无负库存记录";
                    return data;
                }
                DbArray dalist = das.Sel_DepotclassifyList(db,obj);
                // A null or empty pair list is also treated as success, with its own message.
                if (dalist == null || dalist.Count <= 0) { data.Success = true; data.MessageInfo = "暂无有效回调仓库数据!"; return data; }
                // ct becomes 1 once any pair passes the DataSet checks, and it alone decides the
                // final Success flag.
                int ct = 0;

                {
                    // This id is generated once, outside the loop, so every transfer bill created
                    // in this run carries the same source_id.
                    string _newid = self.NewId;
                    foreach (DbObject d in dalist)
                    {
                        System.Data.DataSet ds = das.Sel_MoveList(db,new { depotid = d.GetString("getdepotid"), setdepotid = d.GetString("setdepotid") });
                        // The DataSet must contain exactly two tables. Any other shape skips the
                        // pair before a transaction is opened.
                        if (ds == null || ds.Tables.Count != 2)
                        {
                            continue;
                        }
                        bool ckd = true;
                        // If either table is null or has no rows, ckd becomes false and the pair
                        // is skipped, again with no transaction open.
                        for (int i = 0; i < ds.Tables.Count; i++)
                        {
                            if (ds.Tables[i] == null || ds.Tables[i].Rows.Count == 0)
                            {
                                ckd = false;
                            }
                        }
                        if (ckd == false) {
                           
                            continue; }

                        ct = 1;
                        db.BeginTransaction();
                        DASystemFormBill dasysfrmbill = new DASystemFormBill();
                        string id2 = "", code2 = "";
                        #region 调拨单
                        id2 = self.NewId;
                        // The bill code is generated for the transfer form type from the new id
                        // and the configured user.
                        code2 = dasysfrmbill.GetID(db, EnumFormType.ALLOT,uid,id2);
                        // get_date is copied from set_date, movetype from selltype, and d_type is
                        // always imdtOutFactory.
                        var table = new
                        {
                            id = id2,
                            sure = 0,
                            code = code2,
                            source_id = _newid,
                            selltype = d.GetValue("selltype"),
                            salestype = d.GetValue("salestype"),
                            movetype = d.GetValue("selltype"),
                            d_type = enum_u_move_d_type.imdtOutFactory,
                            setmerchant_id = d.GetValue("setmerchant_id"),
                            setdepot_id = d.GetValue("setdepot_id"),
                            merchant_id = d.GetString("merchant_id"),
                            depot_id = d.GetValue("depot_id"),
                            set_date = d.GetValue("set_date"),
                            get_date = d.GetValue("set_date"),
                            active_date = self.GetDate,
                            comment = d.GetString("comment"),
                            bgsure = 0,
                            bgaccounts = 0,
                            print = 0,
                            export = 0,
                            backrate = 0,
                            rec_date = self.GetDate,
                            rec_user = uid,
                            rec_username = username,
                        };
                        base.self.TableInsert(db, "u_move", table);
                        #endregion
                        #region 转移单
                        // The style DataTable is turned into a DbArray by a JSON round trip, so
                        // its rows can be read with GetString, GetInt32 and GetValue.
                        DbArray ms = Cloud.Public.JsonHelper.JsonToDbArray(Cloud.Public.JsonHelper.ModelToJson(ds.Tables[0]));
                        DbObject _newids = new DbObject();
                        int cc = 1;
                        // An empty result rolls back only this pair's transaction and returns at
                        // once, ending the run. Bills committed for earlier pairs remain.
                        if (ms == null || ms.Count <= 0)
                        { data.Success = false; data.MessageInfo = "获取自动调拨款式数据获取失败!"; db.Rollback(); return data; }
                        foreach (DbObject row in ms)
                        {
                            // Each style's generated id is recorded under its style_id, so the SKU
                            // rows below can point at their style row.
                            string newid = base.self.NewId;
                            //插入 款式表
                            _newids.Set(row.GetString("style_id"), newid);
                            base.self.TableInsert(db, "u_movestyle", new
                            {
                                id = newid,
                                footid = id2,
                                cstcode = "L" + cc.ToString().PadLeft(5, '0'),//SKU流水
                                styleid = row.GetString("style_id"),//款式码
                                nums = row.GetInt32("dbnum"),//调拨数量
                                cost_price = row.GetValue("j_cost"),//成本价
                                cost_taxrate = row.GetValue("j_price"),//成本税率
                                tax_rate = row.GetValue("x_price"),//吊牌价
                                sell_price = row.GetValue("s_price"),//折后价
                                discount = row.GetValue("discount"),//折扣
                                comment = row.GetString("comment")
                            });
                            cc++;
                        }
                        // SKU rows go through the same JSON conversion. An empty result ends the
                        // run with a rollback, just like the style check.
                        DbArray dssms = Cloud.Public.JsonHelper.JsonToDbArray(Cloud.Public.JsonHelper.ModelToJson(ds.Tables[1]));
                        if (dssms == null || dssms.Count <= 0)
                        { data.Success = false; data.MessageInfo = "获取自动调拨SKU数据获取失败!"; db.Rollback(); return data; }
                        foreach (DbObject row in dssms)
                        {
                            //插入 SKU表
                            base.self.TableInsert(db, "u_movesub", new
                            {
                                id = base.self.NewId,
                                footid = id2,//母表ID
                                styleid = _newids.GetValue(row.GetString("style_id")),//款式码
                                clothingid = row.GetString("clothing_id"),//SKU
                                nums = row.GetInt32("dbnum"),//调拨数量
                                cost_price = row.GetValue("j_cost"),//成本价
                                cost_taxrate = row.GetValue("j_price"),//成本税率
                                tax_rate = row.GetValue("x_price"),//吊牌价
                                sell_price = row.GetValue("s_price"),//折后价
                                discount = row.GetValue("discount"),//折扣
                                comment = row.GetString("comment")
                            });
                            // Every SKU also gets a u_tmtake row, with qtynum and optnum both set
                            // to the transfer quantity.
                            base.self.TableInsert(db, "u_tmtake", new
                            {
                                id = base.self.NewId,
                                billid = id2,
                                clothingid = row.GetString("clothing_id"),
                                qtynum = row.GetInt32("dbnum"),
                                optnum = row.GetInt32("dbnum"),
                                rec_date = self.GetDate,
                                rec_user = username

                            });
                        }
                        // Totals are computed from the rows just inserted under id2, so this must
                        // come after both insert loops.
                        DbObject sums = das.GetMoveSummany(db, id2);
                        var sumsp = new
                        {
                            znums = sums.GetValue("znums"),
                            spsums = sums.GetValue("spsums"),
                            jcsums = sums.GetValue("jcsums"),
                            xpsums = sums.GetValue("xpsums"),
                            jpsums = sums.GetValue("jpsums"),
                        };
                        das.UpdateMoveSummany(db, sumsp, id2);
                        BLStylePriceRefreshPublic priceRefresh = new BLStylePriceRefreshPublic(base.self.Params);
                        // Prices on the new bill are refreshed with the numeric type argument
                        // before it is audited.
                        priceRefresh.RefreshPricePublic(db, id2, 1022003);
                        //自动回调调拨单审核及登帐
                        CloudParamEntity Cloudparam = new CloudParamEntity();
                        Cloudparam.UserId = uid;
                        Cloudparam.UserName = username;
                        Cloudparam.Set("id", id2, CloudDataType.dbstring);
                        BLFormSureDomain cmsStock = new BLFormSureDomain(Cloudparam, db);
                        // Audit and posting each use a fresh BLFormSureDomain, DateTime.Now and
                        // the header comment as remark, inside this pair's transaction.
                        cmsStock.ChkSureMove(EnumFormSureType.fssure, id2, DateTime.Now, table.comment);
                        cmsStock = new BLFormSureDomain(Cloudparam, db);
                        cmsStock.ChkSureMove(EnumFormSureType.fsaccounts, id2, DateTime.Now, table.comment);
                        // The commit comes before the receiving step. ChkSureMoveGet therefore
                        // runs on db outside this pair's transaction.
                        db.Commit();
                        cmsStock = new BLFormSureDomain(Cloudparam, db);
                        cmsStock.ChkSureMoveGet(EnumFormSureType.fsposting, id2, DateTime.Now, table.comment);
                        #endregion
                    }
                }
                // Success is false when no pair passed the checks, together with a message that no
                // stock can be moved back.
                data.Success = ct < 1 ? false : true;
                data.MessageInfo =  ct < 1 ? "暂无有效库存可调回" : "总仓负库存回调处理完成";
            }
                return data;
        }
    }
}
