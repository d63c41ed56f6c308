/*
 * Creates a new outgoing bill from an existing received bill, chosen by the request id. Each of
 * the four public handlers reads the source header through DADiffHandle, gets a bill code from
 * DASystemFormBill and inserts a header whose totals start at zero. It then copies every source
 * detail row, giving rows of the same style one shared group id, and reads back per-style rows for
 * the new bill to store them with a padded box id. Last, it overwrites the header totals with a
 * summary read of the new bill. All steps share one DbBase per call, and the order matters because
 * each later read queries rows that earlier steps inserted.
 */
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess;
using Cloud.Public.DataAccess.system;
using Cloud.DataService.BusinessLogic;
using BRARINO.Quota.DataAccess;

namespace BRARINO.Quota.BusinessLogic
{
    /// <summary>
    /// The four handlers run the same sequence. They differ only in which DADiffHandle read and
    /// write methods they call, the form type passed to GetID, the header's ftype, and whether the
    /// header carries zperpnum and zperprocost.
    /// </summary>
    [ApiAttr("发货收货生成对应的退货发货单")]
    public class BLDiffHandle : BaseBusiness
    {
        /// <summary>
        /// 发货收货 生成退货发货单
        /// </summary>
        [ApiAttr("business.selltooutsetdiff.item.hdl", "发货收货生成对应的退货发货单")]
        public void SellToOutSetDiff()
        {
            // Reads the source through GetSell and GetSellSub and writes through the OutIndentSet
            // methods with ftype 1013. The connection is disposed when the using block ends,
            // including when a check or a data call throws partway through.
            using (DbBase dbase = self.GetDbBase())
            {
                // This one request value keys the check call, the header read and the detail read
                // below. The new bill gets its own id.
                string Id = self.Get("id").Value;

                DADiffHandle da = new BRARINO.Quota.DataAccess.DADiffHandle();
                DASystemFormBill dasys = new DASystemFormBill();
                // Runs with the source id before anything is read or written. Nothing it returns
                // is kept, so it affects the handler only through its own database work or by
                // throwing, which would stop the handler before any Add call.
                da.GetSellToOutIndentSetDiff(dbase, Id);

                // infomaster supplies the header fields copied below. Its id and code become setid
                // and setcode, which link the new bill back to its source.
                DbObject infomaster = da.GetSell(dbase, Id);

                // The new id is taken before the code because GetID receives it together with the
                // form type and the user.
                string outSetId = self.NewId;
                string code = dasys.GetID(dbase, EnumFormType.ftOutIndentSet, self.UserId, outSetId);

                // The header starts at state 0 with zero totals, because the real totals exist
                // only after the detail rows are inserted. sub_date and accept_date both take
                // self.GetDate, and sub_id and sub_man record the current user.
                var master = new
                {
                    id = outSetId,
                    sv = 0,
                    code = code,
                    bill = infomaster.GetValue("bill"),
                    setid = infomaster.GetValue("id"),
                    setcode = infomaster.GetValue("code"),
                    selltype = infomaster.GetValue("selltype"),
                    state = 0,
                    setmerchant_id = infomaster.GetString("setmerchant_id"),
                    setdepot_id = infomaster.GetString("setdepot_id"),
                    depot_id = infomaster.GetString("depot_id"),
                    merchant_id = infomaster.GetString("merchant_id"),
                    set_date = infomaster.GetValue("set_date"),
                    get_date = infomaster.GetValue("get_date"),
                    sub_date = self.GetDate,
                    comment = infomaster.GetValue("comment"),
                    backrate = infomaster.GetValue("backrate"),
                    backdate = infomaster.GetValue("backdate"),
                    znums = 0,
                    zrpsums = 0,
                    ftype = 1013,
                    accept_date = self.GetDate,
                    sub_id = self.UserId,
                    sub_man = self.UserName
                };
                // The checks run after the code is issued but before the first Add call. A source
                // header missing depot_id or setdepot_id therefore stops the handler without this
                // method inserting anything.
                self.CheckStringParams("id", master.id, true, 301);
                self.CheckStringParams("单据编号", code, true, 301);
                self.CheckStringParams("店铺", master.depot_id, true, 301);
                self.CheckStringParams("发货仓库", master.setdepot_id, true, 301);

                #region 主表
                // The header must be written first because every detail and style row refers to it
                // through mid = outSetId.
                da.AddOutIndentSet(dbase, master);
                #endregion

                #region 细表
                // The source detail rows are read with the request id, not the new bill id.
                DbArray sub = da.GetSellSub(dbase, Id);

                // style_ids serves as a map from style key to group id. The first loop fills it
                // completely before any row is written.
                DbObject style_ids = new DbObject();
                //根据MSubId分组
                foreach (DbObject r in sub)
                {
                    // Each row's style key is set again, so a style's final value is the one
                    // assigned at its last row. Because this loop finishes before the next one
                    // starts, every row of one style reads the same value back. Example: rows (A,
                    // red), (A, blue), (B) end with A holding the value set at the second row and
                    // B the value set at the third.
                    style_ids.Set(r.GetString("style_id"), self.NewId);
                }

                // Each source row becomes exactly one detail row of the new bill. Quantity, costs,
                // prices, discount and comment are copied unchanged.
                foreach (DbObject r in sub)
                {
                    // id is read from self.NewId again for each row, while msubid comes from the
                    // completed style map. Rows sharing style_id therefore share msubid.
                    var sub2 = new
                    {
                        id = self.NewId,
                        mid = outSetId,
                        msubid = style_ids.GetValue(r.GetString("style_id")),
                        style_id = r.GetValue("style_id"),
                        color_id = r.GetValue("color_id"),
                        size_id = r.GetValue("size_id"),
                        nums = r.GetValue("nums"),
                        j_cost = r.GetValue("j_cost"),
                        j_price = r.GetValue("j_price"),
                        x_price = r.GetValue("x_price"),
                        discount = r.GetValue("discount"),
                        s_price = r.GetValue("s_price"),
                        comment = r.GetValue("comment")
                    };

                    // Inserting every detail row before the style read below is required, because
                    // that read queries by the new bill id and sees only rows already written.
                    da.AddOutIndentSetSub(dbase, sub2);
                }
                #endregion

                #region 针式表款色汇总
                // Returns rows for the new bill, keyed by outSetId. Their id and boxid are taken
                // from the read rows rather than generated here.
                DbArray sub3 = da.GetOutIndentSetStyle(dbase, outSetId);

                foreach (var i in sub3)
                {
                    // boxid gets an L prefix and is left-padded with zeros to at least five
                    // characters. For example, 12 becomes L00012, and 123456 becomes L123456
                    // because PadLeft never shortens a string.
                    var sub4 = new
                    {
                        id = i.GetString("id"),
                        mid = outSetId,
                        boxid = "L" + i.GetString("boxid").PadLeft(5, '0'),
                        style_id = i.GetValue("style_id"),
                        nums = i.GetValue("nums"),
                        j_cost = i.GetValue("j_cost"),
                        j_price = i.GetValue("j_price"),
                        x_price = i.GetValue("x_price"),
                        discount = i.GetValue("discount"),
                        s_price = i.GetValue("s_price"),
                        comment = i.GetValue("comment")
                    };
                    // Each read row is written back as one style row of the same bill.
                    da.AddOutIndentSetStyle(dbase, sub4);
                }
                #endregion

                #region 更新数量
                // Read by the new bill id after all detail and style inserts, so the totals cover
                // the rows this method wrote.
                DbObject summany = da.GetOutIndentSetSummany(dbase, outSetId);
                // The summary columns have different names from the header fields: znums to znums,
                // spsums to zrpsums, jcsums to zperprocost, xpsums to zperpricesums and jpsums to
                // zperpjsums. zperprocost, zperpricesums and zperpjsums are not in this header's
                // initial insert and get values only here.
                var master2 = new
                {
                    znums = summany.GetValue("znums"),
                    zrpsums = summany.GetValue("spsums"),
                    zperprocost = summany.GetValue("jcsums"),
                    zperpricesums = summany.GetValue("xpsums"),
                    zperpjsums = summany.GetValue("jpsums")
                };
                // Replaces the zero totals written with the header. This must stay the last step
                // so it reads the completed bill.
                da.OutIndentSetUpdateSummany(dbase, master2, outSetId);
                #endregion
            }
        }

        /// <summary>
        /// 调拨收货 生成调拨发货单
        /// </summary>
        [ApiAttr("business.movegettomovesetdiff.item.hdl", "调拨收货生成对应的调拨发货单")]
        public void MoveGetToMoveSetDiff()
        {
            // Follows the same sequence as SellToOutSetDiff. The source comes from GetMoveGet and
            // GetMoveGetSub, the writes go through the MoveSet methods, and the form type used for
            // the code is ftMoveClothSet.
            using (DbBase dbase = self.GetDbBase())
            {
                string Id = self.Get("id").Value;

                DADiffHandle da = new BRARINO.Quota.DataAccess.DADiffHandle();
                DASystemFormBill dasys = new DASystemFormBill();
                // Like the sales path, this runs before any read or insert and its result is not
                // used afterwards.
                da.GetMoveGetToMoveSetDiff(dbase, Id);

                DbObject infomaster = da.GetMoveGet(dbase, Id);

                string moveSetId = self.NewId;
                // moveSetId is passed to GetID and then used as the header id and as mid for every
                // child row.
                string code = dasys.GetID(dbase, EnumFormType.ftMoveClothSet, self.UserId, moveSetId);

                // ftype is cast from the same enum value passed to GetID. Unlike the sales header,
                // this header also starts zperpnum and zperprocost at zero.
                var master = new
                {
                    id = moveSetId,
                    sv = 0,
                    code = code,
                    bill = infomaster.GetValue("bill"),
                    setid = infomaster.GetValue("id"),
                    setcode = infomaster.GetValue("code"),
                    selltype = infomaster.GetValue("selltype"),
                    state = 0,
                    setmerchant_id = infomaster.GetString("setmerchant_id"),
                    setdepot_id = infomaster.GetString("setdepot_id"),
                    depot_id = infomaster.GetString("depot_id"),
                    merchant_id = infomaster.GetString("merchant_id"),
                    set_date = infomaster.GetValue("set_date"),
                    get_date = infomaster.GetValue("get_date"),
                    sub_date = self.GetDate,
                    comment = infomaster.GetValue("comment"),
                    backrate = infomaster.GetValue("backrate"),
                    backdate = infomaster.GetValue("backdate"),
                    zperpnum = 0,
                    znums = 0,
                    zrpsums = 0,
                    zperprocost = 0,
                    ftype = (int)EnumFormType.ftMoveClothSet,
                    accept_date = self.GetDate,
                    sub_id = self.UserId,
                    sub_man = self.UserName
                };
                // A blank depot_id or setdepot_id copied from the transfer receipt header stops
                // the handler here, before AddMoveSet.
                self.CheckStringParams("id", master.id, true, 301);
                self.CheckStringParams("单据编号", code, true, 301);
                self.CheckStringParams("店铺", master.depot_id, true, 301);
                self.CheckStringParams("发货仓库", master.setdepot_id, true, 301);

                #region 主表
                da.AddMoveSet(dbase, master);
                #endregion

                #region 细表
                DbArray sub = da.GetMoveGetSub(dbase, Id);

                DbObject style_ids = new DbObject();
                //根据MSubId分组
                foreach (DbObject r in sub)
                {
                    // Running this pass to completion first gives all rows of one style the same
                    // msubid in the insert loop.
                    style_ids.Set(r.GetString("style_id"), self.NewId);
                }

                foreach (DbObject r in sub)
                {
                    var sub2 = new
                    {
                        id = self.NewId,
                        mid = moveSetId,
                        msubid = style_ids.GetValue(r.GetString("style_id")),
                        style_id = r.GetValue("style_id"),
                        color_id = r.GetValue("color_id"),
                        size_id = r.GetValue("size_id"),
                        nums = r.GetValue("nums"),
                        j_cost = r.GetValue("j_cost"),
                        j_price = r.GetValue("j_price"),
                        x_price = r.GetValue("x_price"),
                        discount = r.GetValue("discount"),
                        s_price = r.GetValue("s_price"),
                        comment = r.GetValue("comment")
                    };

                    da.AddMoveSetSub(dbase, sub2);
                }
                #endregion

                #region 针式表款色汇总
                // Reads by moveSetId, so this must follow every AddMoveSetSub call.
                DbArray sub3 = da.GetMoveSetStyle(dbase, moveSetId);

                foreach (var i in sub3)
                {
                    var sub4 = new
                    {
                        id = i.GetString("id"),
                        mid = moveSetId,
                        boxid = "L" + i.GetString("boxid").PadLeft(5, '0'),
                        style_id = i.GetValue("style_id"),
                        nums = i.GetValue("nums"),
                        j_cost = i.GetValue("j_cost"),
                        j_price = i.GetValue("j_price"),
                        x_price = i.GetValue("x_price"),
                        discount = i.GetValue("discount"),
                        s_price = i.GetValue("s_price"),
                        comment = i.GetValue("comment")
                    };
                    da.AddMoveSetStyle(dbase, sub4);
                }
                #endregion

                #region 更新数量
                // Reads by moveSetId after all inserts, so the totals cover this bill's rows.
                DbObject summany = da.GetMoveSetSummany(dbase, moveSetId);
                // zperprocost, set to zero in the header, is overwritten here, but zperpnum is not
                // part of this update and keeps its initial zero as far as this method goes.
                var master2 = new
                {
                    znums = summany.GetValue("znums"),
                    zrpsums = summany.GetValue("spsums"),
                    zperprocost = summany.GetValue("jcsums"),
                    zperpricesums = summany.GetValue("xpsums"),
                    zperpjsums = summany.GetValue("jpsums")
                };
                da.MoveSetUpdateSummany(dbase, master2, moveSetId);
                #endregion
            }
        }

        /// <summary>
        /// 跨区调拨收货 生成跨区调拨发货单
        /// </summary>
        [ApiAttr("business.msellgettomsellsetdiff.item.hdl", "跨区调拨收货生成对应的跨区调拨发货单")]
        public void MsellGetToMsellSetDiff()
        {
            // Follows the same sequence again. The source comes from GetMsellGet and
            // GetMsellGetSub, the writes go through the MsellSet methods, and the form type is
            // ftMoveSellSet.
            using (DbBase dbase = self.GetDbBase())
            {
                string Id = self.Get("id").Value;

                DADiffHandle da = new BRARINO.Quota.DataAccess.DADiffHandle();
                DASystemFormBill dasys = new DASystemFormBill();
                da.GetMsellGetToMsellSetDiff(dbase, Id);

                DbObject infomaster = da.GetMsellGet(dbase, Id);

                string msellSetId = self.NewId;
                // The code is produced under ftMoveSellSet for msellSetId, matching the ftype
                // stored in the header below.
                string code = dasys.GetID(dbase, EnumFormType.ftMoveSellSet, self.UserId, msellSetId);

                // As on the transfer path, zperpnum and zperprocost start at zero. zperprocost is
                // replaced by the summary update at the end, while zperpnum is not touched again
                // here.
                var master = new
                {
                    id = msellSetId,
                    sv = 0,
                    code = code,
                    bill = infomaster.GetValue("bill"),
                    setid = infomaster.GetValue("id"),
                    setcode = infomaster.GetValue("code"),
                    selltype = infomaster.GetValue("selltype"),
                    state = 0,
                    setmerchant_id = infomaster.GetString("setmerchant_id"),
                    setdepot_id = infomaster.GetString("setdepot_id"),
                    depot_id = infomaster.GetString("depot_id"),
                    merchant_id = infomaster.GetString("merchant_id"),
                    set_date = infomaster.GetValue("set_date"),
                    get_date = infomaster.GetValue("get_date"),
                    sub_date = self.GetDate,
                    comment = infomaster.GetValue("comment"),
                    backrate = infomaster.GetValue("backrate"),
                    backdate = infomaster.GetValue("backdate"),
                    zperpnum = 0,
                    znums = 0,
                    zrpsums = 0,
                    zperprocost = 0,
                    ftype = (int)EnumFormType.ftMoveSellSet,
                    accept_date = self.GetDate,
                    sub_id = self.UserId,
                    sub_man = self.UserName
                };
                // These checks guard the AddMsellSet insert. Failing one leaves this handler
                // without any insert of its own.
                self.CheckStringParams("id", master.id, true, 301);
                self.CheckStringParams("单据编号", code, true, 301);
                self.CheckStringParams("店铺", master.depot_id, true, 301);
                self.CheckStringParams("发货仓库", master.setdepot_id, true, 301);

                #region 主表
                da.AddMsellSet(dbase, master);
                #endregion

                #region 细表
                DbArray sub = da.GetMsellGetSub(dbase, Id);

                DbObject style_ids = new DbObject();
                //根据MSubId分组
                foreach (DbObject r in sub)
                {
                    // The map must be complete before the insert loop so that repeated styles
                    // resolve to one shared value.
                    style_ids.Set(r.GetString("style_id"), self.NewId);
                }

                foreach (DbObject r in sub)
                {
                    var sub2 = new
                    {
                        id = self.NewId,
                        mid = msellSetId,
                        msubid = style_ids.GetValue(r.GetString("style_id")),
                        style_id = r.GetValue("style_id"),
                        color_id = r.GetValue("color_id"),
                        size_id = r.GetValue("size_id"),
                        nums = r.GetValue("nums"),
                        j_cost = r.GetValue("j_cost"),
                        j_price = r.GetValue("j_price"),
                        x_price = r.GetValue("x_price"),
                        discount = r.GetValue("discount"),
                        s_price = r.GetValue("s_price"),
                        comment = r.GetValue("comment")
                    };

                    da.AddMsellSetSub(dbase, sub2);
                }
                #endregion

                #region 针式表款色汇总
                // Must run after the detail loop, because it reads rows stored under msellSetId.
                DbArray sub3 = da.GetMsellSetStyle(dbase, msellSetId);

                foreach (var i in sub3)
                {
                    var sub4 = new
                    {
                        id = i.GetString("id"),
                        mid = msellSetId,
                        boxid = "L" + i.GetString("boxid").PadLeft(5, '0'),
                        style_id = i.GetValue("style_id"),
                        nums = i.GetValue("nums"),
                        j_cost = i.GetValue("j_cost"),
                        j_price = i.GetValue("j_price"),
                        x_price = i.GetValue("x_price"),
                        discount = i.GetValue("discount"),
                        s_price = i.GetValue("s_price"),
                        comment = i.GetValue("comment")
                    };
                    da.AddMsellSetStyle(dbase, sub4);
                }
                #endregion

                #region 更新数量
                DbObject summany = da.GetMsellSetSummany(dbase, msellSetId);
                // Uses the same column-to-field mapping as the other handlers: spsums to zrpsums,
                // jcsums to zperprocost, xpsums to zperpricesums and jpsums to zperpjsums.
                var master2 = new
                {
                    znums = summany.GetValue("znums"),
                    zrpsums = summany.GetValue("spsums"),
                    zperprocost = summany.GetValue("jcsums"),
                    zperpricesums = summany.GetValue("xpsums"),
                    zperpjsums = summany.GetValue("jpsums")
                };
                da.MsellSetUpdateSummany(dbase, master2, msellSetId);
                #endregion
            }
        }

        /// <summary>
        /// 退货收货 生成退货发货单
        /// </summary>
        [ApiAttr("business.outindentgettooutindentsetdiff.item.hdl", "退货收货生成对应的退货发货单")]
        public void OutIndentGetToOutIndentSetDiff()
        {
            // Differs from SellToOutSetDiff only in the source reads, GetOutIndentGet and
            // GetOutIndentGetSub. The target writes, the form type ftOutIndentSet for the code and
            // ftype 1013 are the same, so both handlers produce the same kind of header.
            using (DbBase dbase = self.GetDbBase())
            {
                string Id = self.Get("id").Value;

                DADiffHandle da = new BRARINO.Quota.DataAccess.DADiffHandle();
                DASystemFormBill dasys = new DASystemFormBill();
                // Runs with the source id first, and its result is not kept, as in the other
                // handlers.
                da.GetOutIndentGetToOutIndentSetDiff(dbase, Id);

                DbObject infomaster = da.GetOutIndentGet(dbase, Id);

                string outSetId = self.NewId;
                string code = dasys.GetID(dbase, EnumFormType.ftOutIndentSet, self.UserId, outSetId);

                // This header has the same shape as the sales one: no zperpnum or zperprocost at
                // insert, with totals left at zero until the update step.
                var master = new
                {
                    id = outSetId,
                    sv = 0,
                    code = code,
                    bill = infomaster.GetValue("bill"),
                    setid = infomaster.GetValue("id"),
                    setcode = infomaster.GetValue("code"),
                    selltype = infomaster.GetValue("selltype"),
                    state = 0,
                    setmerchant_id = infomaster.GetString("setmerchant_id"),
                    setdepot_id = infomaster.GetString("setdepot_id"),
                    depot_id = infomaster.GetString("depot_id"),
                    merchant_id = infomaster.GetString("merchant_id"),
                    set_date = infomaster.GetValue("set_date"),
                    get_date = infomaster.GetValue("get_date"),
                    sub_date = self.GetDate,
                    comment = infomaster.GetValue("comment"),
                    backrate = infomaster.GetValue("backrate"),
                    backdate = infomaster.GetValue("backdate"),
                    znums = 0,
                    zrpsums = 0,
                    ftype = 1013,
                    accept_date = self.GetDate,
                    sub_id = self.UserId,
                    sub_man = self.UserName
                };
                // The source header read above must supply a non-blank depot_id and setdepot_id,
                // or the handler stops before AddOutIndentSet.
                self.CheckStringParams("id", master.id, true, 301);
                self.CheckStringParams("单据编号", code, true, 301);
                self.CheckStringParams("店铺", master.depot_id, true, 301);
                self.CheckStringParams("发货仓库", master.setdepot_id, true, 301);

                #region 主表
                da.AddOutIndentSet(dbase, master);
                #endregion

                #region 细表
                DbArray sub = da.GetOutIndentGetSub(dbase, Id);

                DbObject style_ids = new DbObject();
                //根据MSubId分组
                foreach (DbObject r in sub)
                {
                    // Group ids are assigned per style before any detail row is inserted.
                    style_ids.Set(r.GetString("style_id"), self.NewId);
                }

                foreach (DbObject r in sub)
                {
                    var sub2 = new
                    {
                        id = self.NewId,
                        mid = outSetId,
                        msubid = style_ids.GetValue(r.GetString("style_id")),
                        style_id = r.GetValue("style_id"),
                        color_id = r.GetValue("color_id"),
                        size_id = r.GetValue("size_id"),
                        nums = r.GetValue("nums"),
                        j_cost = r.GetValue("j_cost"),
                        j_price = r.GetValue("j_price"),
                        x_price = r.GetValue("x_price"),
                        discount = r.GetValue("discount"),
                        s_price = r.GetValue("s_price"),
                        comment = r.GetValue("comment")
                    };

                    da.AddOutIndentSetSub(dbase, sub2);
                }
                #endregion

                #region 针式表款色汇总
                // Returns the style rows for outSetId, which exist only once the detail inserts
                // above have run.
                DbArray sub3 = da.GetOutIndentSetStyle(dbase, outSetId);

                foreach (var i in sub3)
                {
                    var sub4 = new
                    {
                        id = i.GetString("id"),
                        mid = outSetId,
                        boxid = "L" + i.GetString("boxid").PadLeft(5, '0'),
                        style_id = i.GetValue("style_id"),
                        nums = i.GetValue("nums"),
                        j_cost = i.GetValue("j_cost"),
                        j_price = i.GetValue("j_price"),
                        x_price = i.GetValue("x_price"),
                        discount = i.GetValue("discount"),
                        s_price = i.GetValue("s_price"),
                        comment = i.GetValue("comment")
                    };
                    da.AddOutIndentSetStyle(dbase, sub4);
                }
                #endregion

                #region 更新数量
                // Read after every insert for outSetId, so the totals reflect this bill's own
                // rows.
                DbObject summany = da.GetOutIndentSetSummany(dbase, outSetId);
                var master2 = new
                {
                    znums = summany.GetValue("znums"),
                    zrpsums = summany.GetValue("spsums"),
                    zperprocost = summany.GetValue("jcsums"),
                    zperpricesums = summany.GetValue("xpsums"),
                    zperpjsums = summany.GetValue("jpsums")
                };
                // Writes the summed totals over the header's initial zeros. This ends the handler
                // and disposes the connection.
                da.OutIndentSetUpdateSummany(dbase, master2, outSetId);
                #endregion
            }
        }
    }
}
