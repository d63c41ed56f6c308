/*
 * Exposes API endpoints, keyed by ApiAttr, that compare a transfer document with its box data and
 * rebuild the document's lines from that data. Each document kind (plan, CD, KQ, and CD or KQ
 * shipments checked against a referenced plan) has three methods. The check method sets Tag to 1
 * when the data-access query returns any row and to 0 otherwise. The get method returns the
 * difference rows as JSON text in Data. The edit method opens a transaction on one DbBase, deletes
 * the id's detail and style rows, inserts new style rows numbered L00001, L00002 and so on, each
 * followed by its detail rows linked through sub_code, writes summed quantity and amounts onto the
 * main record, and commits. All reads and writes go through DATmboxMovePlan, and every method
 * takes its key from self.Get("id").
 */
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using BRARINO.Tmbox.DataAccess;
using System.Data;

namespace BRARINO.Tmbox.BusinessLogic
{
    /// <summary>
    /// 外包装箱扫描
    /// </summary>
    [ApiAttr("装箱扫描调拨业务")]
    public class BLTmboxMove : BaseBusiness
    {
        /// <summary>
        /// 获取调拨单差异
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.boxmoveplan.item.checkdif", "检查调拨通知单和装箱单是否存在差异")]
        public CloudDataEntity CheckMovePlanDif()
        {
            // The check endpoints give only a yes/no answer: Data stays unset and the result is
            // carried by Tag alone.
            CloudDataEntity backEntity = new CloudDataEntity();
            // The connection comes from self.GetDbBase for this call only and is disposed when the
            // using block ends, after the query has run.
            using (DbBase base_db = self.GetDbBase())
            {
                DATmboxMovePlan da = new DATmboxMovePlan();
                // The request's id is passed unchanged to the query, and this method makes no
                // check for an empty value first.
                string id = self.Get("id").Value;
                DbArray arr = da.CheckMovePlanDif(base_db, id);

                // Only the row count matters and the row contents are discarded. For example,
                // three difference rows give Tag 1 and an empty result gives Tag 0.
                if (arr.Count > 0)
                {
                    backEntity.Tag = 1;
                }
                else
                {
                    backEntity.Tag = 0;
                }
            }
            return backEntity;
        }

        /// <summary>
        /// 获取调拨单差异
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.boxmoveplan.item.getdif", "获取调拨通知单和装箱单差异数据")]
        public CloudDataEntity GetMovePlanDif() 
        {
            // The check endpoint above only reports whether difference rows exist. This one
            // returns the rows themselves and leaves Tag unset.
            CloudDataEntity backEntity = new CloudDataEntity();
            using (DbBase base_db = self.GetDbBase())
            {
                DATmboxMovePlan da = new DATmboxMovePlan();
                string id = self.Get("id").Value;
                // The DbArray returned by the query is serialized to JSON text with
                // JsonHelper.ModelToJson before the connection is disposed.
                backEntity.Data = JsonHelper.ModelToJson(da.GetMovePlanDif(base_db, id));
            }
            return backEntity;
        }

        /// <summary>
        /// 修改调拨单差异
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.boxmoveplan.item.editdif", "修改调拨通知单和装箱单差异数据")]
        public CloudDataEntity EditMovePlanDif()
        {
            // The edit methods write nothing into backEntity. The caller sees success only when
            // the method returns normally after Commit.
            CloudDataEntity backEntity = new CloudDataEntity();
            using (DbBase base_db = self.GetDbBase())
            {
                DATmboxMovePlan da = new DATmboxMovePlan();
                string id = self.Get("id").Value;
                //事务处理

                base_db.BeginTransaction();

                // These deletes run inside the transaction begun above. Detail rows go before
                // style rows. Detail rows point at their style row through sub_code, so this order
                // never leaves a detail row referring to a style row that has already been
                // removed.
                int flag = da.DeleteMovePlanSub(base_db, id);
                int flag2 = da.DeleteMovePlanStyle(base_db, id);

                // This source is read after the deletes and has one row per style. Each row
                // supplies code, style_id, prices, nums and the per-style totals spsums, jcsums,
                // xpsums and jpsums that are summed below.
                DbArray sarr = da.GetInsertMovePlanStyle(base_db, id);

                // These are the running totals for the main record. If no style rows come back
                // they stay at 0, and the main record is still updated, with zeros.
                int sums = 0;
                decimal spsums = 0;
                decimal jcsums = 0;
                decimal xpsums = 0;
                decimal jpsums = 0;

                // A null or empty source skips every insert, but the main-record update below
                // still runs.
                if (sarr != null && sarr.Count > 0)
                {
                    // k is the 1-based position of the current style row and is used only to build
                    // its group number.
                    int k = 0;
                    foreach (DbObject sobj in sarr)
                    {
                        k++;
                        // The default is left-padded with zeros to five digits. For k = 7 it
                        // becomes "0000" + "7" = "00007", and for k = 42 it becomes "00042". From
                        // k = 100000 upward the number is used as it is, so the width grows past
                        // five digits.
                        string sgroup_num = "00000";
                        if (k.ToString().Length > sgroup_num.Length)
                        {
                            sgroup_num = k.ToString();
                        }
                        else
                        {
                            sgroup_num = sgroup_num.Substring(0, sgroup_num.Length - k.ToString().Length) + k.ToString();
                        }

                        // One new id serves as this style row's id and as sub_code on each detail
                        // row inserted for it below. Reading self.NewId a second time here would
                        // break that link.
                        string lid = self.NewId;

                        // plan_id is taken from the source row's code column, not from the request
                        // id. group_num gets an L prefix, so the first style is stored as L00001.
                        int iflag = da.InsertMovePlanStyle(base_db, new
                        {
                            id = lid,
                            plan_id = sobj.GetString("code"),
                            group_num = "L" + sgroup_num,
                            style_id = sobj.GetString("style_id"),
                            nums = sobj.GetInt32("nums"),
                            j_cost = sobj.GetDecimal("j_cost"),
                            j_price = sobj.GetDecimal("j_price"),
                            x_price = sobj.GetDecimal("x_price"),
                            discount = sobj.GetDecimal("discount"),
                            s_price = sobj.GetDecimal("s_price"),
                        });

                        // Totals are built from the style rows only; detail rows are never added
                        // into them.
                        sums = sums + sobj.GetInt32("nums");
                        spsums = spsums + sobj.GetDecimal("spsums");
                        jcsums = jcsums + sobj.GetDecimal("jcsums");
                        xpsums = xpsums + sobj.GetDecimal("xpsums");
                        jpsums = jpsums + sobj.GetDecimal("jpsums");

                        // Detail rows are fetched per style using the request id and style_id, so
                        // each style row costs one more query.
                        DbArray carr = da.GetInsertMovePlanSub(base_db, id, sobj.GetString("style_id"));

                        if (carr != null && carr.Count > 0)
                        {
                            foreach (DbObject cobj in carr)
                            {
                                // Each detail row gets its own fresh id. Its plan_id again comes
                                // from the code column, and sub_code ties it to the style row
                                // inserted above.
                                int cflag = da.InsertMovePlanSub(base_db, new
                                {
                                    id = self.NewId,
                                    plan_id = cobj.GetString("code"),
                                    sub_code = lid,
                                    clothing_id = cobj.GetString("clothing_id"),
                                    nums = cobj.GetInt32("nums"),
                                    j_cost = cobj.GetDecimal("j_cost"),
                                    j_price = cobj.GetDecimal("j_price"),
                                    x_price = cobj.GetDecimal("x_price"),
                                    discount = cobj.GetDecimal("discount"),
                                    s_price = cobj.GetDecimal("s_price"),
                                });
                            }
                        }
                    }
                }

                //更新主表
                int mflag = da.EditMovePlanMain(base_db, new { all_nums = sums, original_total = spsums, j_costsum = jcsums, original_sum = xpsums, x_pricesum = jpsums }, new { code = id });
                // Commit runs only after the main record, matched by code = id, has received
                // all_nums = sums, original_total = spsums, j_costsum = jcsums, original_sum =
                // xpsums and x_pricesum = jpsums. For example, two styles with nums 10 and 5 give
                // all_nums 15.
                base_db.Commit();
            }
            return backEntity;
        }

        /// <summary>
        /// 获取调拨单差异
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.boxmovecd.item.checkdif", "检查仓店调拨单和装箱单是否存在差异")]
        public CloudDataEntity CheckMoveCDDif() 
        {
            CloudDataEntity backEntity = new CloudDataEntity();
            using (DbBase base_db = self.GetDbBase())
            {
                DATmboxMovePlan da = new DATmboxMovePlan();
                string id = self.Get("id").Value;
                // This is the CD form of the yes/no check and uses the CD difference query.
                DbArray arr = da.CheckMoveCDDif(base_db, id);

                if (arr.Count > 0)
                {
                    // Tag 1 means the query returned at least one difference row for this id.
                    backEntity.Tag = 1;
                }
                else
                {
                    backEntity.Tag = 0;
                }
            }
            return backEntity;
        }

        /// <summary>
        /// 获取调拨单差异
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.boxmovecd.item.getdif", "获取仓店调拨单和装箱单差异数据")]
        public CloudDataEntity GetMoveCDDif()
        {
            CloudDataEntity backEntity = new CloudDataEntity();
            using (DbBase base_db = self.GetDbBase())
            {
                DATmboxMovePlan da = new DATmboxMovePlan();
                string id = self.Get("id").Value;
                // This is the CD form of the get endpoint: rows from GetMoveCDDif become JSON text
                // in Data.
                backEntity.Data = JsonHelper.ModelToJson(da.GetMoveCDDif(base_db, id));
            }
            return backEntity;
        }

        /// <summary>
        /// 修改调拨单差异
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.boxmovecd.item.editdif", "修改仓店调拨单和装箱单差异数据")]
        public CloudDataEntity EditMoveCDDif()
        {
            CloudDataEntity backEntity = new CloudDataEntity();
            using (DbBase base_db = self.GetDbBase())
            {
                DATmboxMovePlan da = new DATmboxMovePlan();
                string id = self.Get("id").Value;
                //事务处理

                base_db.BeginTransaction();

                // Same delete-and-rebuild sequence as EditMovePlanDif, run against the CD style
                // and detail writes. Detail rows are again deleted before style rows.
                int flag = da.DeleteMoveCDSub(base_db, id);
                int flag2 = da.DeleteMoveCDStyle(base_db, id);

                // Source style rows are read after the deletes. plan_id for the new rows again
                // comes from their code column.
                DbArray sarr = da.GetInsertMoveCDStyle(base_db, id);

                int sums = 0;
                decimal spsums = 0;
                decimal jcsums = 0;
                decimal xpsums = 0;
                decimal jpsums = 0;

                if (sarr != null && sarr.Count > 0)
                {
                    int k = 0;
                    foreach (DbObject sobj in sarr)
                    {
                        k++;
                        string sgroup_num = "00000";
                        if (k.ToString().Length > sgroup_num.Length)
                        {
                            sgroup_num = k.ToString();
                        }
                        else
                        {
                            // Worked example: the twelfth style, with k = 12, gives "000" + "12" =
                            // "00012" and is stored as L00012.
                            sgroup_num = sgroup_num.Substring(0, sgroup_num.Length - k.ToString().Length) + k.ToString();
                        }

                        // This id is used as the style row's id and as sub_code on its detail
                        // rows, which links the two.
                        string lid = self.NewId;

                        int iflag = da.InsertMoveCDStyle(base_db, new
                        {
                            id = lid,
                            plan_id = sobj.GetString("code"),
                            group_num = "L" + sgroup_num,
                            style_id = sobj.GetString("style_id"),
                            nums = sobj.GetInt32("nums"),
                            j_cost = sobj.GetDecimal("j_cost"),
                            j_price = sobj.GetDecimal("j_price"),
                            x_price = sobj.GetDecimal("x_price"),
                            discount = sobj.GetDecimal("discount"),
                            s_price = sobj.GetDecimal("s_price"),
                        });

                        // The per-style nums values are summed. For three styles with nums 3, 4
                        // and 8, all_nums ends at 15.
                        sums = sums + sobj.GetInt32("nums");
                        spsums = spsums + sobj.GetDecimal("spsums");
                        jcsums = jcsums + sobj.GetDecimal("jcsums");
                        xpsums = xpsums + sobj.GetDecimal("xpsums");
                        jpsums = jpsums + sobj.GetDecimal("jpsums");

                        // Detail lookup for the current style, using the request id and style_id.
                        DbArray carr = da.GetInsertMoveCDSub(base_db, id, sobj.GetString("style_id"));

                        if (carr != null && carr.Count > 0)
                        {
                            foreach (DbObject cobj in carr)
                            {
                                int cflag = da.InsertMoveCDSub(base_db, new
                                {
                                    id = self.NewId,
                                    plan_id = cobj.GetString("code"),
                                    sub_code = lid,
                                    clothing_id = cobj.GetString("clothing_id"),
                                    nums = cobj.GetInt32("nums"),
                                    j_cost = cobj.GetDecimal("j_cost"),
                                    j_price = cobj.GetDecimal("j_price"),
                                    x_price = cobj.GetDecimal("x_price"),
                                    discount = cobj.GetDecimal("discount"),
                                    s_price = cobj.GetDecimal("s_price"),
                                });
                            }
                        }
                    }
                }

                //更新主表
                int mflag = da.EditMoveCDMain(base_db, new { all_nums = sums, original_total = spsums, j_costsum = jcsums, original_sum = xpsums, x_pricesum = jpsums }, new { code = id });
                // The CD main record matched by code = id gets the totals. The deletes, inserts
                // and update then commit together.
                base_db.Commit();
            }
            return backEntity;
        }

        /// <summary>
        /// 获取调拨单差异
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.boxmovekq.item.checkdif", "检查跨区调拨单和装箱单是否存在差异")]
        public CloudDataEntity CheckMoveKQDif()
        {
            CloudDataEntity backEntity = new CloudDataEntity();
            using (DbBase base_db = self.GetDbBase())
            {
                DATmboxMovePlan da = new DATmboxMovePlan();
                string id = self.Get("id").Value;
                // This is the KQ form of the yes/no check and uses the KQ difference query.
                DbArray arr = da.CheckMoveKQDif(base_db, id);

                if (arr.Count > 0)
                {
                    backEntity.Tag = 1;
                }
                else
                {
                    backEntity.Tag = 0;
                }
            }
            return backEntity;
        }

        /// <summary>
        /// 获取调拨单差异
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.boxmovekq.item.getdif", "获取跨区调拨单和装箱单差异数据")]
        public CloudDataEntity GetMoveKQDif()
        {
            CloudDataEntity backEntity = new CloudDataEntity();
            using (DbBase base_db = self.GetDbBase())
            {
                DATmboxMovePlan da = new DATmboxMovePlan();
                string id = self.Get("id").Value;
                // This is the KQ form of the get endpoint: difference rows become JSON text in
                // Data and Tag is left unset.
                backEntity.Data = JsonHelper.ModelToJson(da.GetMoveKQDif(base_db, id));
            }
            return backEntity;
        }

        /// <summary>
        /// 修改调拨单差异
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.boxmovekq.item.editdif", "修改跨区调拨单和装箱单差异数据")]
        public CloudDataEntity EditMoveKQDif()
        {
            CloudDataEntity backEntity = new CloudDataEntity();
            using (DbBase base_db = self.GetDbBase())
            {
                DATmboxMovePlan da = new DATmboxMovePlan();
                string id = self.Get("id").Value;
                //事务处理

                base_db.BeginTransaction();

                // Same rebuild as the plan and CD edits, run against the KQ detail and style
                // writes. Detail rows are deleted before style rows.
                int flag = da.DeleteMoveKQSub(base_db, id);
                int flag2 = da.DeleteMoveKQStyle(base_db, id);

                // KQ style source, read after the deletes and holding one row per style.
                DbArray sarr = da.GetInsertMoveKQStyle(base_db, id);

                int sums = 0;
                decimal spsums = 0;
                decimal jcsums = 0;
                decimal xpsums = 0;
                decimal jpsums = 0;

                if (sarr != null && sarr.Count > 0)
                {
                    int k = 0;
                    foreach (DbObject sobj in sarr)
                    {
                        k++;
                        string sgroup_num = "00000";
                        if (k.ToString().Length > sgroup_num.Length)
                        {
                            sgroup_num = k.ToString();
                        }
                        else
                        {
                            // Worked example: k = 5 gives "0000" + "5" = "00005" and is stored as
                            // L00005.
                            sgroup_num = sgroup_num.Substring(0, sgroup_num.Length - k.ToString().Length) + k.ToString();
                        }

                        // This is the link value: the style row's id, and sub_code for each KQ
                        // detail row under it.
                        string lid = self.NewId;

                        int iflag = da.InsertMoveKQStyle(base_db, new
                        {
                            id = lid,
                            plan_id = sobj.GetString("code"),
                            group_num = "L" + sgroup_num,
                            style_id = sobj.GetString("style_id"),
                            nums = sobj.GetInt32("nums"),
                            j_cost = sobj.GetDecimal("j_cost"),
                            j_price = sobj.GetDecimal("j_price"),
                            x_price = sobj.GetDecimal("x_price"),
                            discount = sobj.GetDecimal("discount"),
                            s_price = sobj.GetDecimal("s_price"),
                        });

                        // Only style-row values are summed. jpsums ends up in x_pricesum and
                        // xpsums in original_sum on the main record.
                        sums = sums + sobj.GetInt32("nums");
                        spsums = spsums + sobj.GetDecimal("spsums");
                        jcsums = jcsums + sobj.GetDecimal("jcsums");
                        xpsums = xpsums + sobj.GetDecimal("xpsums");
                        jpsums = jpsums + sobj.GetDecimal("jpsums");

                        // KQ details for this style are looked up by the request id and style_id.
                        DbArray carr = da.GetInsertMoveKQSub(base_db, id, sobj.GetString("style_id"));

                        if (carr != null && carr.Count > 0)
                        {
                            foreach (DbObject cobj in carr)
                            {
                                int cflag = da.InsertMoveKQSub(base_db, new
                                {
                                    id = self.NewId,
                                    plan_id = cobj.GetString("code"),
                                    sub_code = lid,
                                    clothing_id = cobj.GetString("clothing_id"),
                                    nums = cobj.GetInt32("nums"),
                                    j_cost = cobj.GetDecimal("j_cost"),
                                    j_price = cobj.GetDecimal("j_price"),
                                    x_price = cobj.GetDecimal("x_price"),
                                    discount = cobj.GetDecimal("discount"),
                                    s_price = cobj.GetDecimal("s_price"),
                                });
                            }
                        }
                    }
                }

                //更新主表
                int mflag = da.EditMoveKQMain(base_db, new { all_nums = sums, original_total = spsums, j_costsum = jcsums, original_sum = xpsums, x_pricesum = jpsums }, new { code = id });
                // The KQ main record matched by code = id is updated, and then the transaction
                // commits.
                base_db.Commit();
            }
            return backEntity;
        }

        /// <summary>
        /// 获取调拨单差异
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.boxmovecdfh.item.checkrefplandif", "检查仓店调拨发货和参照的仓店调拨通知单是否存在差异")]
        public CloudDataEntity CheckMoveCDFHRefPlanDif()
        {
            CloudDataEntity backEntity = new CloudDataEntity();
            using (DbBase base_db = self.GetDbBase())
            {
                string id = self.Get("id").Value;
                DATmboxMovePlan da = new DATmboxMovePlan();
                // Compares a CD shipment with the plan it refers to, using the request id.
                DbArray arr = da.CheckMoveCDFHRefPlanDif(base_db, id);

                // A null result is treated the same as an empty one and gives Tag 0.
                if (arr != null && arr.Count > 0)
                {
                    backEntity.Tag = 1;
                }
                else 
                {
                    backEntity.Tag = 0;                
                }
                
            }
            

            return backEntity;
        }

        /// <summary>
        /// 获取差异
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.boxmovecdfh.item.getrefplandif", "获取仓店调拨发货和参照的仓店调拨通知单差异数据")]
        public CloudDataEntity GetMoveCDFHRefPlanDif()
        {
            CloudDataEntity backEntity = new CloudDataEntity();
            using (DbBase base_db = self.GetDbBase())
            {
                string id = self.Get("id").Value;
                DATmboxMovePlan da = new DATmboxMovePlan();
                // Fetches the shipment-versus-plan difference rows for this id.
                DbArray arr = da.GetMoveCDFHRefPlanDif(base_db, id);

                // The rows are serialized to JSON text in Data.
                backEntity.Data = JsonHelper.ModelToJson(arr);

            }

            return backEntity;
        }

        /// <summary>
        /// 修改差异
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.boxmovecdfh.item.editrefplandif", "修改仓店调拨发货和参照的仓店调拨通知单差异数据")]
        public CloudDataEntity EditMoveCDFHRefPlanDif()
        {
            CloudDataEntity backEntity = new CloudDataEntity();
            using (DbBase base_db = self.GetDbBase())
            {
                DATmboxMovePlan da = new DATmboxMovePlan();
                string id = self.Get("id").Value;

                // The transaction starts before the reads here, so reads, deletes and inserts all
                // run on the same transactional connection.
                base_db.BeginTransaction();

                // Unlike EditMoveCDDif, both source sets are loaded before anything is deleted.
                // All style rows and all detail rows for the id come from one query each.
                DbArray sarr = da.GetInsertMoveCDFHRefPlanStyle(base_db, id);

                DbArray darr = da.GetInsertMoveCDFHRefPlanSub(base_db, id);

                // The CD detail and style rows for the id are cleared after the sources are
                // loaded, detail first, and are then rebuilt from the preloaded sets.
                int flag = da.DeleteMoveCDSub(base_db, id);

                int flag2 = da.DeleteMoveCDStyle(base_db, id);

                int sums = 0;
                decimal spsums = 0;
                decimal jcsums = 0;
                decimal xpsums = 0;
                decimal jpsums = 0;

                // k numbers the style rows from 1 and gives the same L-prefixed, zero-padded group
                // numbers as the other edit methods.
                int k = 0;
                foreach (DbObject sobj in sarr)
                {
                    k++;
                    string sgroup_num = "00000";
                    if (k.ToString().Length > sgroup_num.Length)
                    {
                        sgroup_num = k.ToString();
                    }
                    else
                    {
                        sgroup_num = sgroup_num.Substring(0, sgroup_num.Length - k.ToString().Length) + k.ToString();
                    }

                    //增加明细
                    string did = self.NewId;
                    // Here plan_id is the request id itself, not a code column from the source
                    // row.
                    int iflag = da.InsertMoveCDStyle(base_db, new
                    {
                        id = did,
                        plan_id = id,
                        group_num = "L" + sgroup_num,
                        style_id = sobj.GetString("style_id"),
                        nums = sobj.GetInt32("nums"),
                        j_cost = sobj.GetDecimal("j_cost"),
                        j_price = sobj.GetDecimal("j_price"),
                        x_price = sobj.GetDecimal("x_price"),
                        discount = sobj.GetDecimal("discount"),
                        s_price = sobj.GetDecimal("s_price"),
                    });

                    // Details are matched to the current style by comparing style_id strings
                    // across the whole of darr, so each style scans every detail row. A detail
                    // whose style_id matches no style row is never inserted. For example, 3 styles
                    // and 40 details mean 120 comparisons.
                    foreach (DbObject infoobj in darr)
                    {
                        if (sobj.GetString("style_id") == infoobj.GetString("style_id"))
                        {
                            // sub_code = did attaches the detail to the style row just inserted,
                            // and plan_id is again the request id.
                            int dflag = da.InsertMoveCDSub(base_db, new
                            {
                                id = self.NewId,
                                plan_id = id,
                                sub_code = did,
                                clothing_id = infoobj.GetString("clothing_id"),
                                nums = infoobj.GetInt32("nums"),
                                j_cost = infoobj.GetDecimal("j_cost"),
                                j_price = infoobj.GetDecimal("j_price"),
                                x_price = infoobj.GetDecimal("x_price"),
                                discount = infoobj.GetDecimal("discount"),
                                s_price = infoobj.GetDecimal("s_price"),
                            });
                        }
                    }

                    // Totals are added after the details are inserted, and still come from the
                    // style row only.
                    sums = sums + sobj.GetInt32("nums");
                    spsums = spsums + sobj.GetDecimal("spsums");
                    jcsums = jcsums + sobj.GetDecimal("jcsums");
                    xpsums = xpsums + sobj.GetDecimal("xpsums");
                    jpsums = jpsums + sobj.GetDecimal("jpsums");
                }

                //更新主表
                int mflag = da.EditMoveCDMain(base_db, new { all_nums = sums, original_total = spsums, j_costsum = jcsums, original_sum = xpsums, x_pricesum = jpsums }, new { code = id });
                // Commit follows the CD main-record update matched by code = id, the same target
                // that EditMoveCDDif writes.
                base_db.Commit();
            }


            return backEntity;
        }



        /// <summary>
        /// 获取调拨发货和调拨通知单差异
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.boxmovekqfh.item.checkrefplandif", "检查仓店调拨发货和参照的仓店调拨通知单是否存在差异")]
        public CloudDataEntity CheckMoveKQFHRefPlanDif()
        {
            CloudDataEntity backEntity = new CloudDataEntity();
            using (DbBase base_db = self.GetDbBase())
            {
                string id = self.Get("id").Value;
                DATmboxMovePlan da = new DATmboxMovePlan();
                // KQ shipment compared with the plan it refers to, using the request id.
                DbArray arr = da.CheckMoveKQFHRefPlanDif(base_db, id);

                // As in the CD shipment check, a null or empty result gives Tag 0 and any row
                // gives Tag 1.
                if (arr != null && arr.Count > 0)
                {
                    backEntity.Tag = 1;
                }
                else 
                {
                    backEntity.Tag = 0;                
                }
                
            }
            
            return backEntity;
        }

        /// <summary>
        /// 获取差异
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.boxmovekqfh.item.getrefplandif", "获取仓店调拨发货和参照的仓店调拨通知单差异数据")]
        public CloudDataEntity GetMoveKQFHRefPlanDif()
        {
            CloudDataEntity backEntity = new CloudDataEntity();
            using (DbBase base_db = self.GetDbBase())
            {
                string id = self.Get("id").Value;
                DATmboxMovePlan da = new DATmboxMovePlan();
                // Difference rows between the KQ shipment and its referenced plan, returned as
                // JSON text in Data.
                DbArray arr = da.GetMoveKQFHRefPlanDif(base_db, id);

                backEntity.Data = JsonHelper.ModelToJson(arr);

            }

            return backEntity;
        }

        /// <summary>
        /// 修改差异
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.boxmovekqfh.item.editrefplandif", "修改仓店调拨发货和参照的仓店调拨通知单差异数据")]
        public CloudDataEntity EditMoveKQFHRefPlanDif()
        {
            CloudDataEntity backEntity = new CloudDataEntity();
            using (DbBase base_db = self.GetDbBase())
            {
                DATmboxMovePlan da = new DATmboxMovePlan();
                string id = self.Get("id").Value;
                // The transaction is opened before the source reads, which follow on the same
                // connection.
                base_db.BeginTransaction();

                // Both KQ sources, all style rows and then all detail rows for the id, are loaded
                // before the deletes below.
                DbArray sarr = da.GetInsertMoveKQFHRefPlanStyle(base_db, id);

                DbArray darr = da.GetInsertMoveKQFHRefPlanSub(base_db, id);

                // The existing KQ detail rows are removed first, then the style rows, and both are
                // rebuilt from the preloaded sets.
                int flag = da.DeleteMoveKQSub(base_db, id);

                int flag2 = da.DeleteMoveKQStyle(base_db, id);

                int sums = 0;
                decimal spsums = 0;
                decimal jcsums = 0;
                decimal xpsums = 0;
                decimal jpsums = 0;

                int k = 0;
                foreach (DbObject sobj in sarr)
                {
                    k++;
                    string sgroup_num = "00000";
                    if (k.ToString().Length > sgroup_num.Length)
                    {
                        sgroup_num = k.ToString();
                    }
                    else
                    {
                        sgroup_num = sgroup_num.Substring(0, sgroup_num.Length - k.ToString().Length) + k.ToString();
                    }

                    //增加明细
                    string did = self.NewId;
                    // New KQ style row whose plan_id is the request id and whose group number
                    // follows k, for example L00003 for the third style.
                    int iflag = da.InsertMoveKQStyle(base_db, new
                    {
                        id = did,
                        plan_id = id,
                        group_num = "L" + sgroup_num,
                        style_id = sobj.GetString("style_id"),
                        nums = sobj.GetInt32("nums"),
                        j_cost = sobj.GetDecimal("j_cost"),
                        j_price = sobj.GetDecimal("j_price"),
                        x_price = sobj.GetDecimal("x_price"),
                        discount = sobj.GetDecimal("discount"),
                        s_price = sobj.GetDecimal("s_price"),
                    });

                    // Each detail row in darr whose style_id equals this style's is inserted under
                    // did. Rows with no matching style are skipped.
                    foreach (DbObject infoobj in darr)
                    {
                        if (sobj.GetString("style_id") == infoobj.GetString("style_id"))
                        {
                            int dflag = da.InsertMoveKQSub(base_db, new
                            {
                                id = self.NewId,
                                plan_id = id,
                                sub_code = did,
                                clothing_id = infoobj.GetString("clothing_id"),
                                nums = infoobj.GetInt32("nums"),
                                j_cost = infoobj.GetDecimal("j_cost"),
                                j_price = infoobj.GetDecimal("j_price"),
                                x_price = infoobj.GetDecimal("x_price"),
                                discount = infoobj.GetDecimal("discount"),
                                s_price = infoobj.GetDecimal("s_price"),
                            });
                        }
                    }

                    // Sums come from the style rows only, exactly as in the CD shipment rebuild.
                    sums = sums + sobj.GetInt32("nums");
                    spsums = spsums + sobj.GetDecimal("spsums");
                    jcsums = jcsums + sobj.GetDecimal("jcsums");
                    xpsums = xpsums + sobj.GetDecimal("xpsums");
                    jpsums = jpsums + sobj.GetDecimal("jpsums");
                }

                //更新主表
                int mflag = da.EditMoveKQMain(base_db, new { all_nums = sums, original_total = spsums, j_costsum = jcsums, original_sum = xpsums, x_pricesum = jpsums }, new { code = id });
                // Commit follows the KQ main-record update matched by code = id.
                base_db.Commit();
            }

            return backEntity;
        }

    }
}
