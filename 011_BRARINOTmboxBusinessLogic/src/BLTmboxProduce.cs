/*
 * Runs the check, fetch and rebuild steps that keep a packing document's detail rows in line with
 * another document of the same id, plus one rebuild of inbound item rows and their totals. Every
 * public method opens a DbBase from self, makes a new DATmboxProduce and reads the target id
 * through self.Get("id"), then hands db to each data-access call. Check methods only set Tag, Get
 * methods serialize the difference rows into Data, and Edit methods delete the detail rows,
 * re-insert them from a source query and rewrite the main record's totals inside one transaction.
 * Nothing is kept on the instance between calls, and no method here requires another to run before
 * it.
 */
using System.Data;
using BRARINO.Tmbox.DataAccess;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess;
using Cloud.Public.BusinessLogic;

namespace BRARINO.Tmbox.BusinessLogic
{
    /// <summary>
    ///  装箱单 业务管理
    /// </summary>
    [ApiAttr("业务管理-装箱单业务-业务处理")]
    class BLTmboxProduce : BaseBusiness
    {
        #region 商品入库单

        /// <summary>
        /// 添加入库单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.boxproduce.indepotitem.add", "装箱扫描商品入库单")]
        public CloudDataEntity AddIndepot()
        {
            // This entity is returned empty. The caller learns that the rebuild worked only
            // because the method returns instead of throwing.
            CloudDataEntity ds = new CloudDataEntity();
            // The connection is disposed when the using block ends. The transaction begun below
            // belongs to this same object, so each data-access call must be handed db to take part
            // in it.
            using (var db = this.self.GetDbBase())
            {
                // A fresh data-access instance is created per request. Every call on it below
                // receives db explicitly.
                DATmboxProduce da = new DATmboxProduce();
                // This is the key of the inbound document that all four steps act on. It is not
                // checked for empty before use.
                string indepot_id = self.Get("id").Value;

                // The transaction opens before the delete, so the delete, both adds and the
                // summary update are committed together. If any of them throws, Commit is never
                // reached.
                db.BeginTransaction();
                // The delete comes first so the two add calls that follow rebuild the item rows
                // for this id instead of adding to rows an earlier call left behind.
                da.DelIndepotItemSub(db, indepot_id);
                // Style-level rows are added before the item-level rows. Keep this order when
                // changing the sequence.
                da.AddIndepotStySub(db, indepot_id);
                da.AddIndepotSub(db, indepot_id);

                // The summary is read inside the same transaction and after the adds, so it
                // reflects the rows just written rather than the committed state.
                var stotal = da.GetIndepotSummany(db, indepot_id);
                // The five summary values are passed through as returned by GetValue, with no
                // conversion or defaulting. For example, a summary whose znums is 120 writes 120
                // to the main record. The property names must match what UpdateIndepotSummany
                // expects.
                var d = new { znums = stotal.GetValue("znums"), spsums = stotal.GetValue("spsums"), jcsums = stotal.GetValue("jcsums"),xpsums = stotal.GetValue("xpsums"),jpsums = stotal.GetValue("jpsums") };
                // The recomputed totals are written back onto the inbound document's main record
                // under the same id.
                da.UpdateIndepotSummany(db,d,indepot_id);

                // Commit is reached only if every earlier step returned normally.
                db.Commit();

            }
            // The result is always the empty entity created at the start.
            return ds;
        }
        #endregion

        #region 商品计划单和装箱单对比

        /// <summary>
        /// Reports only whether the JH comparison found any difference rows, through Tag. The rows
        /// themselves come from GetProduceJHDif.
        /// </summary>
        [ApiAttr("business.boxproducejh.item.checkdif", "检查商品计划单和装箱单是否存在差异")]
        public CloudDataEntity CheckProduceJHDif()
        {

            // Data stays unset here. Only Tag carries the answer.
            CloudDataEntity ce = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                DATmboxProduce da = new DATmboxProduce();
                var id = self.Get("id").Value;
                // The query's row count is the only thing used. Each returned row is treated as
                // one difference.
                var dt1 = da.CheckProduceJHDif(db, id);
                // Any row at all gives Tag 1, so three difference rows and one difference row both
                // report 1. Zero rows give 0.
                if (dt1.Count > 0)
                {
                    ce.Tag = 1;
                }
                else
                {
                    ce.Tag = 0;
                }
            }
            return ce;
        }

        /// <summary>
        /// Returns the JH difference rows as JSON in Data and leaves Tag unset. A caller can pair
        /// it with CheckProduceJHDif, which only flags whether rows exist.
        /// </summary>
        [ApiAttr("business.boxproducejh.item.getdif", "获取商品计划单和装箱单差异数据")]
        public CloudDataEntity GetProduceJHDif()
        {
            CloudDataEntity ce = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                DATmboxProduce da = new DATmboxProduce();
                var id = self.Get("id").Value;
                // The result is serialized while db is still open, before the using block disposes
                // the connection.
                ce.Data = JsonHelper.ModelToJson(da.GetProduceJHDif(db, id));

            }
            return ce;
        }

        /// <summary>
        /// Replaces the document's style and sub detail rows with the rows produced by the JH
        /// insert queries, then rewrites the main record's quantity and amount totals. All of this
        /// happens in one transaction keyed by the request id.
        /// </summary>
        [ApiAttr("business.boxproducejh.item.editdif", "修改商品计划单和装箱单差异数据")]
        public CloudDataEntity EditProduceJHDif()
        {

            CloudDataEntity ce = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DATmboxProduce da = new DATmboxProduce();
                var id = self.Get("id").Value;
                // Everything from the deletes to the main-record update sits in this transaction,
                // so a failure partway leaves no half-rebuilt detail.
                db.BeginTransaction();
                // Sub rows are removed before style rows because, as the inserts below show, each
                // sub row points at a style row through style_sub_id.
                var n1 = da.DeleteProduceJHSub(db, id);
                var n2 = da.DeleteProduceJHStyle(db, id);
                // The source style rows are read after the deletes but within the same
                // transaction. Each row supplies both the values for the insert and the sums added
                // to the totals.
                var styleList = da.GetInsertProduceJHStyle(db, id);
                // The quantity total is an int and the four amount totals are decimal. All start
                // at zero, so an empty or null style list still updates the main record, writing
                // zeros.
                var snums = 0;
                decimal spsums = 0;
                decimal jcsums = 0;
                decimal xpsums = 0;
                decimal jpsums = 0;
                // A null or empty style list skips all inserts. The main record is then set to
                // zero totals while its detail rows stay deleted.
                if (styleList != null && styleList.Count > 0)
                {

                    // This counter numbers styles from 1 in the order the query returns them, and
                    // it drives sort_no.
                    int num = 0;
                    foreach (var style in styleList)
                    {
                        num++;
                        // The padding below trims the five-zero prefix by the digit count of num.
                        // For num 7 the result is "0000" plus "7", giving "00007". For num 42 it
                        // gives "00042".
                        string sortNo = "00000";
                        // Numbers longer than five digits are used unpadded; for example, 123456
                        // gives "123456". The overall result matches num.ToString("D5").
                        if (num.ToString().Length > sortNo.Length)
                        {
                            sortNo = num.ToString();
                        }
                        else
                        {
                            // Substring keeps 5 minus the digit count of leading zeros. For num
                            // 100 that is 5 - 3 = 2 zeros, giving "00100".
                            sortNo = sortNo.Substring(0, sortNo.Length - num.ToString().Length) + num.ToString();
                        }
                        // The new id is kept in styleId so that every sub row inserted for this
                        // style can reference it.
                        var styleId = self.NewId;
                        // The style row gets the source row's code and a sort_no of "L" plus the
                        // padded counter, such as "L00007". The running totals are then increased
                        // from this same source row's nums, spsums, jcsums, xpsums and jpsums, not
                        // from its sub rows.
                        var n = da.InsertProduceJHStyle(db,
                            new
                            {
                                id = styleId,
                                code = style.GetString("code"),
                                sort_no = "L" + sortNo,
                                style_id = style.GetString("style_id"),
                                nums = style.GetInt32("nums"),
                                j_cost = style.GetDecimal("j_cost"),
                                j_price = style.GetDecimal("j_price"),
                                x_price = style.GetDecimal("x_price"),
                                discount = style.GetDecimal("discount"),
                                s_price = style.GetDecimal("s_price")
                            });
                        //snums
                        snums += style.GetInt32("nums");
                        //spsums
                        spsums += style.GetDecimal("spsums");
                        //jcsums
                        jcsums += style.GetDecimal("jcsums");
                        //xpsums
                        xpsums += style.GetDecimal("xpsums");
                        //jpsums
                        jpsums += style.GetDecimal("jpsums");


                        //查询颜色
                        var subList = da.GetInsertProduceJHSub(db, id, style.GetString("style_id"));
                        // Sub rows are fetched per style, using the document id and this style's
                        // style_id. If the result is null or empty, the style row is kept with no
                        // sub rows.
                        if (subList != null && subList.Count > 0)
                        {
                            // Each sub row from the source becomes one inserted row under the
                            // current style.
                            foreach (var sub in subList)
                            {
                                // Each sub row gets its own new id, with style_sub_id set to the
                                // style row just inserted. Its code comes from the source sub row.
                                var n3 = da.InsertProduceJHSub(db, new
                                {
                                    id = self.NewId,
                                    code = sub.GetString("code"),
                                    style_sub_id = styleId,
                                    clothing_id = sub.GetString("clothing_id"),
                                    nums = sub.GetInt32("nums"),
                                    j_cost = sub.GetDecimal("j_cost"),
                                        j_price = sub.GetDecimal("j_price"),
                                        x_price = sub.GetDecimal("x_price"),
                                        discount = sub.GetDecimal("discount"),
                                        s_price = sub.GetDecimal("s_price")
                                });
                            }
                        }


                    }
                }
                //更新主表
                var n4 = da.EditProduceJHMain(db, new { znums = snums, spsums, jcsums, xpsums, jpsums }, new { id = id });
                // Commit follows the main-record update, so the new details and the totals that
                // describe them become visible together.
                db.Commit();

            }
            // The edit returns the empty entity, whatever number of rows was affected.
            return ce;
        }

        #endregion

        #region 生产制造单和装箱单对比

        /// <summary>
        /// Flags through Tag whether the ZZ comparison returns any difference rows. It works the
        /// same way as CheckProduceJHDif.
        /// </summary>
        [ApiAttr("business.boxproducezz.item.checkdif", "检查生产制造单和装箱单是否存在差异")]
        public CloudDataEntity CheckProduceZZDif()
        {

            CloudDataEntity ce = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                DATmboxProduce da = new DATmboxProduce();
                var id = self.Get("id").Value;
                // Only the row count of this result is used to decide Tag.
                var dt1 = da.CheckProduceZZDif(db, id);
                // One or more rows set Tag to 1, and none set it to 0.
                if (dt1.Count > 0)
                {
                    ce.Tag = 1;
                }
                else
                {
                    ce.Tag = 0;
                }
            }
            return ce;
        }

        /// <summary>
        /// Serializes the ZZ difference rows into Data while the connection is still open.
        /// </summary>
        [ApiAttr("business.boxproducezz.item.getdif", "获取生产制造单和装箱单差异数据")]
        public CloudDataEntity GetProduceZZDif()
        {
            CloudDataEntity ce = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                DATmboxProduce da = new DATmboxProduce();
                var id = self.Get("id").Value;
                ce.Data = JsonHelper.ModelToJson(da.GetProduceZZDif(db, id));

            }
            return ce;
        }
        /// <summary>
        /// Runs the same delete, re-insert and retotal sequence as EditProduceJHDif, using the ZZ
        /// data-access calls.
        /// </summary>
        [ApiAttr("business.boxproducezz.item.editdif", "修改生产制造单和装箱单差异数据")]
        public CloudDataEntity EditProduceZZDif()
        {

            CloudDataEntity ce = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DATmboxProduce da = new DATmboxProduce();
                var id = self.Get("id").Value;
                // One transaction covers the two deletes, every insert and the main-record update.
                db.BeginTransaction();
                // The sub rows are cleared first, then the style rows they reference through
                // style_sub_id.
                var n1 = da.DeleteProduceZZSub(db, id);
                var n2 = da.DeleteProduceZZStyle(db, id);

                // The style source is read after the deletes in the same transaction.
                var styleList = da.GetInsertProduceZZStyle(db, id);
                // The totals start at zero, so they are only as large as the style rows returned.
                // For example, two styles with nums 10 and 5 and spsums 100.50 and 50 give znums
                // 15 and spsums 150.50.
                var snums = 0;
                decimal spsums = 0;
                decimal jcsums = 0;
                decimal xpsums = 0;
                decimal jpsums = 0;
                // With no style rows, nothing is inserted and the main record gets zero totals.
                if (styleList != null && styleList.Count > 0)
                {

                    int num = 0;
                    foreach (var style in styleList)
                    {
                        num++;
                        string sortNo = "00000";
                        // Counts above 99999 bypass the padding and give a six-or-more-digit sort
                        // number.
                        if (num.ToString().Length > sortNo.Length)
                        {
                            sortNo = num.ToString();
                        }
                        else
                        {
                            // The tenth style yields "000" plus "10", so the stored sort_no is
                            // "L00010".
                            sortNo = sortNo.Substring(0, sortNo.Length - num.ToString().Length) + num.ToString();
                        }
                        // The id generated for this style is reused as style_sub_id for each of
                        // its sub rows.
                        var styleId = self.NewId;
                        var n = da.InsertProduceZZStyle(db,
                            new
                            {
                                id = styleId,
                                code = style.GetString("code"),
                                sort_no = "L" + sortNo,
                                style_id = style.GetString("style_id"),
                                nums = style.GetInt32("nums"),
                                j_cost = style.GetDecimal("j_cost"),
                                j_price = style.GetDecimal("j_price"),
                                x_price = style.GetDecimal("x_price"),
                                discount = style.GetDecimal("discount"),
                                s_price = style.GetDecimal("s_price")
                            });
                        //snums
                        snums += style.GetInt32("nums");
                        //spsums
                        spsums += style.GetDecimal("spsums");
                        //jcsums
                        jcsums += style.GetDecimal("jcsums");
                        //xpsums
                        xpsums += style.GetDecimal("xpsums");
                        //jpsums
                        jpsums += style.GetDecimal("jpsums");


                        //查询颜色
                        var subList = da.GetInsertProduceZZSub(db, id, style.GetString("style_id"));
                        // The sub query is filtered by this style's style_id, so each style only
                        // receives its own sub rows.
                        if (subList != null && subList.Count > 0)
                        {
                            foreach (var sub in subList)
                            {
                                // Price and quantity columns are copied from the source sub row,
                                // with a new id for each row.
                                var n3 = da.InsertProduceZZSub(db, new
                                {
                                    id = self.NewId,
                                    code = sub.GetString("code"),
                                    style_sub_id = styleId,
                                    clothing_id = sub.GetString("clothing_id"),
                                    nums = sub.GetInt32("nums"),
                                    j_cost = sub.GetDecimal("j_cost"),
                                        j_price = sub.GetDecimal("j_price"),
                                        x_price = sub.GetDecimal("x_price"),
                                        discount = sub.GetDecimal("discount"),
                                        s_price = sub.GetDecimal("s_price")
                                });
                            }
                        }


                    }
                }
                //更新主表
                var n4 = da.EditProduceZZMain(db, new { znums = snums, spsums, jcsums, xpsums, jpsums }, new { id = id });
                // The commit runs only after the ZZ main record has been updated.
                db.Commit();

            }
            return ce;
        }

        #endregion

        #region 生产裁床单和装箱单对比

        /// <summary>
        /// Flags through Tag whether the CC comparison returns any difference rows.
        /// </summary>
        [ApiAttr("business.boxproducecc.item.checkdif", "检查生产裁床单和装箱单是否存在差异")]
        public CloudDataEntity CheckProduceCCDif()
        {

            CloudDataEntity ce = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                DATmboxProduce da = new DATmboxProduce();
                var id = self.Get("id").Value;
                // Each returned row counts as a difference. The row contents are not examined
                // here.
                var dt1 = da.CheckProduceCCDif(db, id);
                // Tag becomes 1 for any row and 0 otherwise.
                if (dt1.Count > 0)
                {
                    ce.Tag = 1;
                }
                else
                {
                    ce.Tag = 0;
                }
            }
            return ce;
        }

        /// <summary>
        /// Serializes the CC difference rows into Data for display. Tag is not set.
        /// </summary>
        [ApiAttr("business.boxproducecc.item.getdif", "获取生产裁床单和装箱单差异数据")]
        public CloudDataEntity GetProduceCCDif()
        {
            CloudDataEntity ce = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                DATmboxProduce da = new DATmboxProduce();
                var id = self.Get("id").Value;
                ce.Data = JsonHelper.ModelToJson(da.GetProduceCCDif(db, id));

            }
            return ce;
        }
        /// <summary>
        /// Rebuilds the CC style and sub detail rows and totals in the same sequence as the other
        /// Edit methods.
        /// </summary>
        [ApiAttr("business.boxproducecc.item.editdif", "修改生产裁床单和装箱单差异数据")]
        public CloudDataEntity EditProduceCCDif()
        {

            CloudDataEntity ce = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DATmboxProduce da = new DATmboxProduce();
                var id = self.Get("id").Value;
                // The transaction makes the rebuild all-or-nothing for this id.
                db.BeginTransaction();
                // Children are deleted before parents, matching the style_sub_id link used when
                // inserting.
                var n1 = da.DeleteProduceCCSub(db, id);
                var n2 = da.DeleteProduceCCStyle(db, id);
                var styleList = da.GetInsertProduceCCStyle(db, id);
                var snums = 0;
                decimal spsums = 0;
                decimal jcsums = 0;
                decimal xpsums = 0;
                decimal jpsums = 0;
                // The null and empty check guards both the loop and the later sub inserts, but not
                // the main-record update.
                if (styleList != null && styleList.Count > 0)
                {

                    int num = 0;
                    foreach (var style in styleList)
                    {
                        num++;
                        // The counter restarts from 1 for each call, so sort_no values are
                        // renumbered on every edit regardless of earlier values.
                        string sortNo = "00000";
                        if (num.ToString().Length > sortNo.Length)
                        {
                            sortNo = num.ToString();
                        }
                        else
                        {
                            sortNo = sortNo.Substring(0, sortNo.Length - num.ToString().Length) + num.ToString();
                        }
                        // Each style gets a freshly generated id, so the rebuilt rows do not keep
                        // the ids of the deleted ones.
                        var styleId = self.NewId;
                        var n = da.InsertProduceCCStyle(db,
                            new
                            {
                                id = styleId,
                                code = style.GetString("code"),
                                sort_no = "L" + sortNo,
                                style_id = style.GetString("style_id"),
                                nums = style.GetInt32("nums"),
                                j_cost = style.GetDecimal("j_cost"),
                                j_price = style.GetDecimal("j_price"),
                                x_price = style.GetDecimal("x_price"),
                                discount = style.GetDecimal("discount"),
                                s_price = style.GetDecimal("s_price")
                            });
                        //snums
                        snums += style.GetInt32("nums");
                        //spsums
                        spsums += style.GetDecimal("spsums");
                        //jcsums
                        jcsums += style.GetDecimal("jcsums");
                        //xpsums
                        xpsums += style.GetDecimal("xpsums");
                        //jpsums
                        jpsums += style.GetDecimal("jpsums");


                        //查询颜色
                        var subList = da.GetInsertProduceCCSub(db, id, style.GetString("style_id"));
                        // Styles with no matching sub rows are still inserted and still count
                        // toward the totals.
                        if (subList != null && subList.Count > 0)
                        {
                            foreach (var sub in subList)
                            {
                                // Each new sub row is tied to the style row just inserted through
                                // styleId.
                                var n3 = da.InsertProduceCCSub(db, new
                                {
                                    id = self.NewId,
                                    code = sub.GetString("code"),
                                    style_sub_id = styleId,
                                    clothing_id = sub.GetString("clothing_id"),
                                    nums = sub.GetInt32("nums"),
                                    j_cost = sub.GetDecimal("j_cost"),
                                        j_price = sub.GetDecimal("j_price"),
                                        x_price = sub.GetDecimal("x_price"),
                                        discount = sub.GetDecimal("discount"),
                                        s_price = sub.GetDecimal("s_price")
                                });
                            }
                        }


                    }
                }
                //更新主表
                var n4 = da.EditProduceCCMain(db, new { znums = snums, spsums, jcsums, xpsums, jpsums }, new { id = id });
                // Commit makes the deletes, inserts and CC main-record totals visible together.
                db.Commit();

            }
            return ce;
        }

        #endregion

        #region 到货通知单和装箱单对比

        /// <summary>
        /// Flags through Tag whether the DHTZ comparison returns any difference rows.
        /// </summary>
        [ApiAttr("business.boxproducedhtz.item.checkdif", "检查到货通知单和装箱单是否存在差异")]
        public CloudDataEntity CheckProduceDHTZDif()
        {

            CloudDataEntity ce = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                DATmboxProduce da = new DATmboxProduce();
                var id = self.Get("id").Value;
                // The comparison result is used for its count only.
                var dt1 = da.CheckProduceDHTZDif(db, id);
                // Any row gives Tag 1; an empty result gives 0.
                if (dt1.Count > 0)
                {
                    ce.Tag = 1;
                }
                else
                {
                    ce.Tag = 0;
                }
            }
            return ce;
        }

        /// <summary>
        /// Serializes the DHTZ difference rows into Data.
        /// </summary>
        [ApiAttr("business.boxproducedhtz.item.getdif", "获取到货通知单和装箱单差异数据")]
        public CloudDataEntity GetProduceDHTZDif()
        {
            CloudDataEntity ce = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                DATmboxProduce da = new DATmboxProduce();
                var id = self.Get("id").Value;
                ce.Data = JsonHelper.ModelToJson(da.GetProduceDHTZDif(db, id));

            }
            return ce;
        }
        /// <summary>
        /// Rebuilds the DHTZ detail rows from the DHTZ insert queries and rewrites the DHTZ main
        /// totals. EditProduceDHTZRefSCZZDif writes the same tables from a different source.
        /// </summary>
        [ApiAttr("business.boxproducedhtz.item.editdif", "修改到货通知单和装箱单差异数据")]
        public CloudDataEntity EditProduceDHTZDif()
        {

            CloudDataEntity ce = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DATmboxProduce da = new DATmboxProduce();
                var id = self.Get("id").Value;
                // The transaction spans every write in this method.
                db.BeginTransaction();
                // Sub rows go first because they reference style rows.
                var n1 = da.DeleteProduceDHTZSub(db, id);
                var n2 = da.DeleteProduceDHTZStyle(db, id);
                // Unlike the reference-based rebuild further on, this reads the style source after
                // the deletes.
                var styleList = da.GetInsertProduceDHTZStyle(db, id);
                var snums = 0;
                decimal spsums = 0;
                decimal jcsums = 0;
                decimal xpsums = 0;
                decimal jpsums = 0;
                // When the list is null or empty, only the zeroed main-record update runs.
                if (styleList != null && styleList.Count > 0)
                {

                    int num = 0;
                    foreach (var style in styleList)
                    {
                        num++;
                        string sortNo = "00000";
                        if (num.ToString().Length > sortNo.Length)
                        {
                            sortNo = num.ToString();
                        }
                        else
                        {
                            // The padded counter gives sort numbers such as "00001", "00002" and
                            // so on, in query order.
                            sortNo = sortNo.Substring(0, sortNo.Length - num.ToString().Length) + num.ToString();
                        }
                        // The id generated here links this style row to the sub rows inserted
                        // below it.
                        var styleId = self.NewId;
                        var n = da.InsertProduceDHTZStyle(db,
                            new
                            {
                                id = styleId,
                                code = style.GetString("code"),
                                sort_no = "L" + sortNo,
                                style_id = style.GetString("style_id"),
                                nums = style.GetInt32("nums"),
                                j_cost = style.GetDecimal("j_cost"),
                                j_price = style.GetDecimal("j_price"),
                                x_price = style.GetDecimal("x_price"),
                                discount = style.GetDecimal("discount"),
                                s_price = style.GetDecimal("s_price")
                            });
                        //snums
                        snums += style.GetInt32("nums");
                        //spsums
                        spsums += style.GetDecimal("spsums");
                        //jcsums
                        jcsums += style.GetDecimal("jcsums");
                        //xpsums
                        xpsums += style.GetDecimal("xpsums");
                        //jpsums
                        jpsums += style.GetDecimal("jpsums");

                        //查询颜色
                        var subList = da.GetInsertProduceDHTZSub(db, id, style.GetString("style_id"));
                        // A null or empty sub result leaves the style row without sub rows.
                        if (subList != null && subList.Count > 0)
                        {
                            foreach (var sub in subList)
                            {
                                // The sub row copies code, clothing_id, quantity and price columns
                                // from its source row.
                                var n3 = da.InsertProduceDHTZSub(db, new
                                {
                                    id = self.NewId,
                                    code = sub.GetString("code"),
                                    style_sub_id = styleId,
                                    clothing_id = sub.GetString("clothing_id"),
                                    nums = sub.GetInt32("nums"),
                                    j_cost = sub.GetDecimal("j_cost"),
                                        j_price = sub.GetDecimal("j_price"),
                                        x_price = sub.GetDecimal("x_price"),
                                        discount = sub.GetDecimal("discount"),
                                        s_price = sub.GetDecimal("s_price")
                                });
                            }
                        }


                    }
                }
                //更新主表
                var n4 = da.EditProduceDHTZMain(db, new { znums = snums, spsums, jcsums, xpsums, jpsums }, new { id = id });
                // The commit covers the DHTZ main-record update as well as the detail rows.
                db.Commit();

            }
            return ce;
        }

        #endregion

        #region 商品入库单和装箱单对比

        /// <summary>
        /// Flags through Tag whether the RK comparison returns any difference rows.
        /// </summary>
        [ApiAttr("business.boxproducerk.item.checkdif", "检查商品入库单和装箱单是否存在差异")]
        public CloudDataEntity CheckProduceRKDif()
        {

            CloudDataEntity ce = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                DATmboxProduce da = new DATmboxProduce();
                var id = self.Get("id").Value;
                // Only the number of returned rows matters here.
                var dt1 = da.CheckProduceRKDif(db, id);
                // A non-empty result gives Tag 1, and an empty one gives Tag 0.
                if (dt1.Count > 0)
                {
                    ce.Tag = 1;
                }
                else
                {
                    ce.Tag = 0;
                }
            }
            return ce;
        }

        /// <summary>
        /// Serializes the RK difference rows into Data.
        /// </summary>
        [ApiAttr("business.boxproducerk.item.getdif", "获取商品入库单和装箱单差异数据")]
        public CloudDataEntity GetProduceRKDif()
        {
            CloudDataEntity ce = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                DATmboxProduce da = new DATmboxProduce();
                var id = self.Get("id").Value;
                ce.Data = JsonHelper.ModelToJson(da.GetProduceRKDif(db, id));

            }
            return ce;
        }
        /// <summary>
        /// Rebuilds the RK detail rows from the RK insert queries and rewrites the RK main totals.
        /// EditProduceRKRefDHTZDif writes the same tables from a referenced source.
        /// </summary>
        [ApiAttr("business.boxproducerk.item.editdif", "修改商品入库单和装箱单差异数据")]
        public CloudDataEntity EditProduceRKDif()
        {

            CloudDataEntity ce = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DATmboxProduce da = new DATmboxProduce();
                var id = self.Get("id").Value;
                // All deletes, inserts and the totals update are bound to this transaction.
                db.BeginTransaction();
                // Sub rows are deleted before the style rows they reference.
                var n1 = da.DeleteProduceRKSub(db, id);
                var n2 = da.DeleteProduceRKStyle(db, id);
                // The source style rows are read after the deletes in the same transaction.
                var styleList = da.GetInsertProduceRKStyle(db, id);
                var snums = 0;
                decimal spsums = 0;
                decimal jcsums = 0;
                decimal xpsums = 0;
                decimal jpsums = 0;
                // An empty source still results in the RK main record being zeroed.
                if (styleList != null && styleList.Count > 0)
                {

                    int num = 0;
                    foreach (var style in styleList)
                    {
                        num++;
                        string sortNo = "00000";
                        if (num.ToString().Length > sortNo.Length)
                        {
                            sortNo = num.ToString();
                        }
                        else
                        {
                            // For a third style this gives "00003", stored as "L00003".
                            sortNo = sortNo.Substring(0, sortNo.Length - num.ToString().Length) + num.ToString();
                        }
                        // This id is what the sub rows below store in style_sub_id.
                        var styleId = self.NewId;
                        var n = da.InsertProduceRKStyle(db,
                            new
                            {
                                id = styleId,
                                code = style.GetString("code"),
                                sort_no = "L" + sortNo,
                                style_id = style.GetString("style_id"),
                                nums = style.GetInt32("nums"),
                                j_cost = style.GetDecimal("j_cost"),
                                j_price = style.GetDecimal("j_price"),
                                x_price = style.GetDecimal("x_price"),
                                discount = style.GetDecimal("discount"),
                                s_price = style.GetDecimal("s_price")
                            });
                        //snums
                        snums += style.GetInt32("nums");
                        //spsums
                        spsums += style.GetDecimal("spsums");
                        //jcsums
                        jcsums += style.GetDecimal("jcsums");
                        //xpsums
                        xpsums += style.GetDecimal("xpsums");
                        //jpsums
                        jpsums += style.GetDecimal("jpsums");

                        //查询颜色
                        var subList = da.GetInsertProduceRKSub(db, id, style.GetString("style_id"));
                        // Sub rows are queried per style. Only rows for this style_id are inserted
                        // under it.
                        if (subList != null && subList.Count > 0)
                        {
                            foreach (var sub in subList)
                            {
                                // Each inserted sub row gets a new id and a link to its style row.
                                var n3 = da.InsertProduceRKSub(db, new
                                {
                                    id = self.NewId,
                                    code = sub.GetString("code"),
                                    style_sub_id = styleId,
                                    clothing_id = sub.GetString("clothing_id"),
                                    nums = sub.GetInt32("nums"),
                                    j_cost = sub.GetDecimal("j_cost"),
                                        j_price = sub.GetDecimal("j_price"),
                                        x_price = sub.GetDecimal("x_price"),
                                        discount = sub.GetDecimal("discount"),
                                        s_price = sub.GetDecimal("s_price")
                                });
                            }
                        }


                    }
                }
                //更新主表
                var n4 = da.EditProduceRKMain(db, new { znums = snums, spsums, jcsums, xpsums, jpsums }, new { id = id });
                // Commit follows the RK main-record update.
                db.Commit();

            }
            return ce;
        }

        #endregion

        #region 退厂通知单和装箱单对比

        /// <summary>
        /// Flags through Tag whether the TCTZ comparison returns any difference rows.
        /// </summary>
        [ApiAttr("business.boxproducetctz.item.checkdif", "检查退厂通知单和装箱单是否存在差异")]
        public CloudDataEntity CheckProduceTCTZDif()
        {

            CloudDataEntity ce = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                DATmboxProduce da = new DATmboxProduce();
                var id = self.Get("id").Value;
                // The row count is the only part of this result that is read.
                var dt1 = da.CheckProduceTCTZDif(db, id);
                // One or more rows give Tag 1, and none give 0.
                if (dt1.Count > 0)
                {
                    ce.Tag = 1;
                }
                else
                {
                    ce.Tag = 0;
                }
            }
            return ce;
        }

        /// <summary>
        /// Serializes the TCTZ difference rows into Data.
        /// </summary>
        [ApiAttr("business.boxproducetctz.item.getdif", "获取退厂通知单和装箱单差异数据")]
        public CloudDataEntity GetProduceTCTZDif()
        {
            CloudDataEntity ce = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                DATmboxProduce da = new DATmboxProduce();
                var id = self.Get("id").Value;
                ce.Data = JsonHelper.ModelToJson(da.GetProduceTCTZDif(db, id));

            }
            return ce;
        }
        /// <summary>
        /// Runs the same rebuild and retotal sequence as the other Edit methods against the TCTZ
        /// tables.
        /// </summary>
        [ApiAttr("business.boxproducetctz.item.editdif", "修改退厂通知单和装箱单差异数据")]
        public CloudDataEntity EditProduceTCTZDif()
        {

            CloudDataEntity ce = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DATmboxProduce da = new DATmboxProduce();
                var id = self.Get("id").Value;
                // The rebuild and totals update commit or are abandoned together.
                db.BeginTransaction();
                // Deleting sub rows before style rows keeps style_sub_id references from pointing
                // at removed style rows during the rebuild.
                var n1 = da.DeleteProduceTCTZSub(db, id);
                var n2 = da.DeleteProduceTCTZStyle(db, id);
                var styleList = da.GetInsertProduceTCTZStyle(db, id);
                var snums = 0;
                decimal spsums = 0;
                decimal jcsums = 0;
                decimal xpsums = 0;
                decimal jpsums = 0;
                // A null or empty style list leaves the TCTZ detail empty and its totals at zero.
                if (styleList != null && styleList.Count > 0)
                {

                    int num = 0;
                    foreach (var style in styleList)
                    {
                        num++;
                        string sortNo = "00000";
                        if (num.ToString().Length > sortNo.Length)
                        {
                            sortNo = num.ToString();
                        }
                        else
                        {
                            // Padding keeps sort_no five digits wide up to 99999 styles, for
                            // example "L00099" for the 99th.
                            sortNo = sortNo.Substring(0, sortNo.Length - num.ToString().Length) + num.ToString();
                        }
                        // The style id generated here is reused for every sub row of this style.
                        var styleId = self.NewId;
                        var n = da.InsertProduceTCTZStyle(db,
                            new
                            {
                                id = styleId,
                                code = style.GetString("code"),
                                sort_no = "L" + sortNo,
                                style_id = style.GetString("style_id"),
                                nums = style.GetInt32("nums"),
                                j_cost = style.GetDecimal("j_cost"),
                                j_price = style.GetDecimal("j_price"),
                                x_price = style.GetDecimal("x_price"),
                                discount = style.GetDecimal("discount"),
                                s_price = style.GetDecimal("s_price")
                            });
                        //snums
                        snums += style.GetInt32("nums");
                        //spsums
                        spsums += style.GetDecimal("spsums");
                        //jcsums
                        jcsums += style.GetDecimal("jcsums");
                        //xpsums
                        xpsums += style.GetDecimal("xpsums");
                        //jpsums
                        jpsums += style.GetDecimal("jpsums");

                        //查询颜色
                        var subList = da.GetInsertProduceTCTZSub(db, id, style.GetString("style_id"));
                        // Sub rows come from a per-style query keyed by the document id and
                        // style_id.
                        if (subList != null && subList.Count > 0)
                        {
                            foreach (var sub in subList)
                            {
                                // Each sub row insert copies its values from the source and links
                                // to styleId.
                                var n3 = da.InsertProduceTCTZSub(db, new
                                {
                                    id = self.NewId,
                                    code = sub.GetString("code"),
                                    style_sub_id = styleId,
                                    clothing_id = sub.GetString("clothing_id"),
                                    nums = sub.GetInt32("nums"),
                                    j_cost = sub.GetDecimal("j_cost"),
                                        j_price = sub.GetDecimal("j_price"),
                                        x_price = sub.GetDecimal("x_price"),
                                        discount = sub.GetDecimal("discount"),
                                        s_price = sub.GetDecimal("s_price")
                                });
                            }
                        }


                    }
                }
                //更新主表
                var n4 = da.EditProduceTCTZMain(db, new { znums = snums, spsums, jcsums, xpsums, jpsums }, new { id = id });
                // The TCTZ main record and the detail rows commit together.
                db.Commit();

            }
            return ce;
        }

        #endregion

        #region 商品退厂和装箱单对比

        /// <summary>
        /// Flags through Tag whether the TC comparison returns any difference rows.
        /// </summary>
        [ApiAttr("business.boxproducetc.item.checkdif", "检查商品退厂单和装箱单是否存在差异")]
        public CloudDataEntity CheckProduceTCDif()
        {

            CloudDataEntity ce = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                DATmboxProduce da = new DATmboxProduce();
                var id = self.Get("id").Value;
                // Only the count of this result is checked.
                var dt1 = da.CheckProduceTCDif(db, id);
                // Any returned row gives Tag 1, and an empty result gives 0.
                if (dt1.Count > 0)
                {
                    ce.Tag = 1;
                }
                else
                {
                    ce.Tag = 0;
                }
            }
            return ce;
        }

        /// <summary>
        /// Serializes the TC difference rows into Data.
        /// </summary>
        [ApiAttr("business.boxproducetc.item.getdif", "获取商品退厂单和装箱单差异数据")]
        public CloudDataEntity GetProduceTCDif()
        {
            CloudDataEntity ce = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                DATmboxProduce da = new DATmboxProduce();
                var id = self.Get("id").Value;
                ce.Data = JsonHelper.ModelToJson(da.GetProduceTCDif(db, id));

            }
            return ce;
        }
        /// <summary>
        /// Rebuilds the TC detail rows and main totals using the same sequence as the other Edit
        /// methods.
        /// </summary>
        [ApiAttr("business.boxproducetc.item.editdif", "修改商品退厂单和装箱单差异数据")]
        public CloudDataEntity EditProduceTCDif()
        {

            CloudDataEntity ce = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DATmboxProduce da = new DATmboxProduce();
                var id = self.Get("id").Value;
                // One transaction wraps the whole TC rebuild.
                db.BeginTransaction();
                // Sub rows are deleted first because they reference style rows through
                // style_sub_id.
                var n1 = da.DeleteProduceTCSub(db, id);
                var n2 = da.DeleteProduceTCStyle(db, id);
                var styleList = da.GetInsertProduceTCStyle(db, id);
                var snums = 0;
                decimal spsums = 0;
                decimal jcsums = 0;
                decimal xpsums = 0;
                decimal jpsums = 0;
                // When there are no style rows, only the zeroed main-record update follows.
                if (styleList != null && styleList.Count > 0)
                {

                    int num = 0;
                    foreach (var style in styleList)
                    {
                        num++;
                        string sortNo = "00000";
                        if (num.ToString().Length > sortNo.Length)
                        {
                            sortNo = num.ToString();
                        }
                        else
                        {
                            // The counter is zero-padded to five digits, for example 5 becomes
                            // "00005".
                            sortNo = sortNo.Substring(0, sortNo.Length - num.ToString().Length) + num.ToString();
                        }
                        // Each style receives a new id, which the following sub inserts use.
                        var styleId = self.NewId;
                        var n = da.InsertProduceTCStyle(db,
                            new
                            {
                                id = styleId,
                                code = style.GetString("code"),
                                sort_no = "L" + sortNo,
                                style_id = style.GetString("style_id"),
                                nums = style.GetInt32("nums"),
                                j_cost = style.GetDecimal("j_cost"),
                                j_price = style.GetDecimal("j_price"),
                                x_price = style.GetDecimal("x_price"),
                                discount = style.GetDecimal("discount"),
                                s_price = style.GetDecimal("s_price")
                            });
                        //snums
                        snums += style.GetInt32("nums");
                        //spsums
                        spsums += style.GetDecimal("spsums");
                        //jcsums
                        jcsums += style.GetDecimal("jcsums");
                        //xpsums
                        xpsums += style.GetDecimal("xpsums");
                        //jpsums
                        jpsums += style.GetDecimal("jpsums");


                        //查询颜色
                        var subList = da.GetInsertProduceTCSub(db, id, style.GetString("style_id"));
                        // Sub rows are looked up for this style only; none found means the style
                        // row has no sub rows.
                        if (subList != null && subList.Count > 0)
                        {
                            foreach (var sub in subList)
                            {
                                // Each sub row is inserted with a new id under the current style.
                                var n3 = da.InsertProduceTCSub(db, new
                                {
                                    id = self.NewId,
                                    code = sub.GetString("code"),
                                    style_sub_id = styleId,
                                    clothing_id = sub.GetString("clothing_id"),
                                    nums = sub.GetInt32("nums"),
                                    j_cost = sub.GetDecimal("j_cost"),
                                        j_price = sub.GetDecimal("j_price"),
                                        x_price = sub.GetDecimal("x_price"),
                                        discount = sub.GetDecimal("discount"),
                                        s_price = sub.GetDecimal("s_price")
                                });
                            }
                        }


                    }
                }
                //更新主表
                var n4 = da.EditProduceTCMain(db, new { znums = snums, spsums, jcsums, xpsums, jpsums }, new { id = id });
                // The TC totals and detail rows commit together.
                db.Commit();

            }
            return ce;
        }

        #endregion

        #region 到货通知单参照生产制造单和装箱单对比

        /// <summary>
        /// Flags through Tag whether the DHTZ document differs from the ZZ document it refers to.
        /// </summary>
        [ApiAttr("business.boxproducedhtz.item.checkrefsczzdif", "检查到货通知单和参照的生产制造单是否存在差异")]
        public CloudDataEntity CheckProduceDHTZRefSCZZDif()
        {

            CloudDataEntity ce = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var id = self.Get("id").Value;
                DATmboxProduce da = new DATmboxProduce();
                var dt1 = da.CheckProduceDHTZRefSCZZDif(db, id);
                // Unlike the non-reference checks, a null result is treated the same as an empty
                // one and gives Tag 0.
                if (dt1 != null && dt1.Count > 0)
                {
                    ce.Tag = 1;
                }
                else
                {
                    ce.Tag = 0;
                }
            }
            return ce;
        }

        /// <summary>
        /// Serializes the rows describing how the DHTZ document differs from its referenced ZZ
        /// document into Data.
        /// </summary>
        [ApiAttr("business.boxproducedhtz.item.getrefsczzdif", "获取到货通知单和参照的生产制造单差异数据")]
        public CloudDataEntity GetProduceDHTZRefSCZZDif()
        {
            CloudDataEntity ce = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var id = self.Get("id").Value;
                DATmboxProduce da = new DATmboxProduce();
                var dt1 = da.GetProduceDHTZRefSCZZDif(db, id);
                ce.Data = JsonHelper.ModelToJson(dt1);
            }
            return ce;
        }
        /// <summary>
        /// Overwrites the DHTZ style and sub rows with rows built from the referenced ZZ document,
        /// then rewrites the DHTZ main totals in one transaction.
        /// </summary>
        [ApiAttr("business.boxproducedhtz.item.editrefsczzdif", "修改到货通知单和参照的生产制造单差异数据")]
        public CloudDataEntity EditProduceDHTZRefSCZZDif()
        {

            CloudDataEntity ce = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {

                DATmboxProduce da = new DATmboxProduce();
                var id = self.Get("id").Value;
                // The transaction opens before the source reads, so the reads, deletes, inserts
                // and totals update all share it.
                db.BeginTransaction();
                //明细
                var styleList = da.GetInsertProduceDHTZRefSCZZStyle(db, id);
                // Both source lists are loaded before the deletes run. They therefore reflect the
                // table state from before the DHTZ rows are cleared. Moving the reads after the
                // deletes would change that.
                var subList = da.GetInsertProduceDHTZRefSCZZSub(db, id);
                // Sub rows are cleared before style rows, matching the style_sub_id link.
                da.DeleteProduceDHTZSub(db, id);
                da.DeleteProduceDHTZStyle(db, id);
                //统计
                var snums = 0;
                // The totals start at zero and are increased only from the style rows in
                // styleList.
                decimal spsums = 0;
                decimal jcsums = 0;
                decimal xpsums = 0;
                decimal jpsums = 0;

                // This counter supplies the padded sort_no, as in the other rebuilds.
                int num = 0;
                foreach (var style in styleList)
                {
                    num++;
                    string sortNo = "00000";
                    if (num.ToString().Length > sortNo.Length)
                    {
                        sortNo = num.ToString();
                    }
                    else
                    {
                        // For the 12th style this gives "000" plus "12", so the stored sort_no is
                        // "L00012".
                        sortNo = sortNo.Substring(0, sortNo.Length - num.ToString().Length) + num.ToString();
                    }
                    // The new style id is what matching sub rows receive as style_sub_id.
                    var styleId = self.NewId;
                    // Here code is set to the DHTZ document id itself, not to a code column of the
                    // source row as in EditProduceDHTZDif.
                    var n = da.InsertProduceDHTZStyle(db,
                        new
                        {
                            id = styleId,
                            code = id,
                            sort_no = "L" + sortNo,
                            style_id = style.GetString("style_id"),
                            nums = style.GetInt32("nums"),
                            j_cost = style.GetDecimal("j_cost"),
                            j_price = style.GetDecimal("j_price"),
                            x_price = style.GetDecimal("x_price"),
                            discount = style.GetDecimal("discount"),
                            s_price = style.GetDecimal("s_price")
                        });

                    // The full sub list is scanned once per style. With 3 styles and 20 sub rows
                    // that is 60 comparisons. A sub row whose style_id matches no style is never
                    // inserted.
                    foreach (var sub in subList)
                    {
                        // The style_id comparison is an ordinal, case-sensitive string equality. A
                        // sub row matching two styles with the same style_id would be inserted
                        // under each of them.
                        if (style.GetString("style_id") == sub.GetString("style_id"))
                        {
                            // The sub row also takes the document id as code and links to the
                            // style row just inserted.
                            var n3 = da.InsertProduceDHTZSub(db, new
                            {
                                id = self.NewId,
                                code = id,
                                style_sub_id = styleId,
                                clothing_id = sub.GetString("clothing_id"),
                                nums = sub.GetInt32("nums"),
                                j_cost = sub.GetDecimal("j_cost"),
                                        j_price = sub.GetDecimal("j_price"),
                                        x_price = sub.GetDecimal("x_price"),
                                        discount = sub.GetDecimal("discount"),
                                        s_price = sub.GetDecimal("s_price")
                            });
                        }
                    }
                    //snums
                    snums += style.GetInt32("nums");
                    //spsums
                    spsums += style.GetDecimal("spsums");
                    //jcsums
                    jcsums += style.GetDecimal("jcsums");
                    //xpsums
                    xpsums += style.GetDecimal("xpsums");
                    //jpsums
                    jpsums += style.GetDecimal("jpsums");
                }
                //更新主表
                var n4 = da.EditProduceDHTZMain(db, new { znums = snums, spsums, jcsums, xpsums, jpsums }, new { id = id });
                // Commit makes the rebuilt DHTZ rows and totals visible together.
                db.Commit();

            }
            return ce;
        }

        #endregion

        #region 商品入库单参照到货通知单和装箱单对比

        /// <summary>
        /// Flags through Tag whether the RK document differs from the DHTZ document it refers to.
        /// </summary>
        [ApiAttr("business.boxproducerk.item.checkrefdhtzdif", "检查商品入库单和参照的到货通知单是否存在差异")]
        public CloudDataEntity CheckProduceRKRefDHTZDif()
        {

            CloudDataEntity ce = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var id = self.Get("id").Value;
                DATmboxProduce da = new DATmboxProduce();
                var dt1 = da.CheckProduceRKRefDHTZDif(db, id);
                // A null or empty result gives Tag 0, and any rows give 1.
                if (dt1 != null && dt1.Count > 0)
                {
                    ce.Tag = 1;
                }
                else
                {
                    ce.Tag = 0;
                }
            }
            return ce;
        }

        /// <summary>
        /// Serializes the rows describing how the RK document differs from its referenced DHTZ
        /// document into Data.
        /// </summary>
        [ApiAttr("business.boxproducerk.item.getrefdhtzdif", "获取商品入库单和参照的到货通知单差异数据")]
        public CloudDataEntity GetProduceRKRefDHTZDif()
        {
            CloudDataEntity ce = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var id = self.Get("id").Value;
                DATmboxProduce da = new DATmboxProduce();
                var dt1 = da.GetProduceRKRefDHTZDif(db, id);
                ce.Data = JsonHelper.ModelToJson(dt1);
            }
            return ce;
        }
        /// <summary>
        /// Overwrites the RK style and sub rows with rows built from the referenced DHTZ document,
        /// then rewrites the RK main totals. It mirrors EditProduceDHTZRefSCZZDif.
        /// </summary>
        [ApiAttr("business.boxproducerk.item.editrefdhtzdif", "修改商品入库单和参照的到货通知单差异数据")]
        public CloudDataEntity EditProduceRKRefDHTZDif()
        {

            CloudDataEntity ce = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {

                DATmboxProduce da = new DATmboxProduce();
                var id = self.Get("id").Value;
                // The transaction covers the source reads as well as every write.
                db.BeginTransaction();
                //明细
                var styleList = da.GetInsertProduceRKRefDHTZStyle(db, id);
                // Both source lists are read before the RK deletes, so they see the rows as they
                // were before clearing.
                var subList = da.GetInsertProduceRKRefDHTZSub(db, id);
                // RK sub rows are removed before RK style rows because of the style_sub_id link.
                da.DeleteProduceRKSub(db, id);
                da.DeleteProduceRKStyle(db, id);
                //统计
                var snums = 0;
                // The four amount totals accumulate as decimals from the style rows only. For
                // example, jcsums of 30.25 and 19.75 give 50.00.
                decimal spsums = 0;
                decimal jcsums = 0;
                decimal xpsums = 0;
                decimal jpsums = 0;

                // The counter and sort_no are rebuilt from 1 on every call.
                int num = 0;
                foreach (var style in styleList)
                {
                    num++;
                    string sortNo = "00000";
                    if (num.ToString().Length > sortNo.Length)
                    {
                        sortNo = num.ToString();
                    }
                    else
                    {
                        // For num 3 the padding keeps two fewer zeros than five minus one digit,
                        // giving "00003".
                        sortNo = sortNo.Substring(0, sortNo.Length - num.ToString().Length) + num.ToString();
                    }
                    // This style id is reused for each matching sub row below.
                    var styleId = self.NewId;
                    // As in the DHTZ reference rebuild, code is the RK document id rather than a
                    // source column.
                    var n = da.InsertProduceRKStyle(db,
                        new
                        {
                            id = styleId,
                            code = id,
                            sort_no = "L" + sortNo,
                            style_id = style.GetString("style_id"),
                            nums = style.GetInt32("nums"),
                            j_cost = style.GetDecimal("j_cost"),
                            j_price = style.GetDecimal("j_price"),
                            x_price = style.GetDecimal("x_price"),
                            discount = style.GetDecimal("discount"),
                            s_price = style.GetDecimal("s_price")
                        });

                    // Every sub row is checked against each style. Unmatched sub rows are skipped
                    // without error.
                    foreach (var sub in subList)
                    {
                        // Only sub rows whose style_id equals this style's style_id are inserted
                        // under it.
                        if (style.GetString("style_id") == sub.GetString("style_id"))
                        {
                            // The inserted sub row carries the document id as code and styleId as
                            // its parent link.
                            var n3 = da.InsertProduceRKSub(db, new
                            {
                                id = self.NewId,
                                code = id,
                                style_sub_id = styleId,
                                clothing_id = sub.GetString("clothing_id"),
                                nums = sub.GetInt32("nums"),
                                j_cost = sub.GetDecimal("j_cost"),
                                        j_price = sub.GetDecimal("j_price"),
                                        x_price = sub.GetDecimal("x_price"),
                                        discount = sub.GetDecimal("discount"),
                                        s_price = sub.GetDecimal("s_price")
                            });
                        }
                    }
                    //snums
                    snums += style.GetInt32("nums");
                    //spsums
                    spsums += style.GetDecimal("spsums");
                    //jcsums
                    jcsums += style.GetDecimal("jcsums");
                    //xpsums
                    xpsums += style.GetDecimal("xpsums");
                    //jpsums
                    jpsums += style.GetDecimal("jpsums");
                }
                //更新主表
                var n4 = da.EditProduceRKMain(db, new { znums = snums, spsums, jcsums, xpsums, jpsums }, new { id = id });
                // The RK detail rows and the totals computed from the same style list commit
                // together.
                db.Commit();

            }
            // The edit returns the empty entity; the affected-row counts are not passed back to
            // the caller.
            return ce;
        }

        #endregion

    }
}
