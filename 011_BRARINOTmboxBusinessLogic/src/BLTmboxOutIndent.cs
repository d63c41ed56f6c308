/*
 * Compares return documents with packing data and rewrites their detail rows to match. There are
 * three document kinds, SQ, SP and FH, which the ApiAttr labels describe as the return request,
 * approval and shipment documents. Each kind has a Check method that sets Tag to 1 when its
 * difference query returns rows and to 0 otherwise, a Get method that returns those rows as JSON
 * in Data, and an Edit method. In one transaction, the Edit method deletes the document's sub and
 * style rows, reinserts them from a query with renumbered line codes, and writes the accumulated
 * totals to the main row. A second set repeats this for SP against its referenced SQ and for FH
 * against its referenced SP. No Edit method calls its Check method, so the rows are rewritten
 * whether or not a difference exists.
 */
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess;
using System.Data;
using BRARINO.Tmbox.DataAccess;


namespace BRARINO.Tmbox.BusinessLogic
{
    /// <summary>
    /// 装箱扫描退货业务
    /// </summary>
    [ApiAttr("装箱扫描退货业务")]
    public class BLTmboxOutIndent : BaseBusiness
    {
        /// <summary>
        /// Only the row count matters: one or more rows from CheckOutIndentSQDif give Tag 1, and an
        /// empty result gives Tag 0.
        /// </summary>
        [ApiAttr("business.boxoutindentsq.item.checkdif","检查退货申请单和装箱单是否存在差异")]
        public CloudDataEntity CheckOutIndentSQDif()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase base_ = this.self.GetDbBase())
            {
                DATmboxOutIndent ot = new DATmboxOutIndent();
                string id = this.self.Get("id").Value;
                DbArray outIndent = ot.CheckOutIndentSQDif(base_, id);
                if(outIndent.Count>0)
                {
                    result.Tag = 1;
                }
                else
                {
                    result.Tag = 0;
                }
            }
            return result;
        }

        /// <summary>
        /// Serializes the SQ difference rows for id as they are into Data and leaves Tag unset.
        /// </summary>
        [ApiAttr("business.boxoutindentsq.item.getdif", "获取退货申请单和装箱单差异数据")]
        public CloudDataEntity GetOutIndentSQDif()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase base_ = this.self.GetDbBase())
            {
                DATmboxOutIndent ot = new DATmboxOutIndent();
                string id = this.self.Get("id").Value;
                result.Data = JsonHelper.ModelToJson<object>(ot.GetOutIndentSQDif(base_, id));
            }
            return result;
        }

        /// <summary>
        /// Rebuilds the SQ document's style rows and their sub rows from the GetInsert queries and
        /// then overwrites the main row's totals. Commit is reached only after the main row update,
        /// so an exception thrown earlier leaves the transaction uncommitted.
        /// </summary>
        [ApiAttr("business.boxoutindentsq.item.editdif", "修改退货申请单和装箱单差异数据")]
        public CloudDataEntity EditOutIndentSQDif()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase base_ = this.self.GetDbBase())
            {
                DATmboxOutIndent ot = new DATmboxOutIndent();
                string id = this.self.Get("id").Value;
                
                base_.BeginTransaction();

                // Sub rows are removed before style rows; each inserted sub row stores its parent
                // style row's id in id_sub, so the children go first.
                int delSubList = ot.DeleteOutIndentSQSub(base_, id);
                int delStyleList = ot.DeleteOutIndentSQStyle(base_, id);

                // The replacement list is queried after the deletes, so any read of this
                // document's own style rows already sees them gone.
                DbArray insStyleList = ot.GetInsertOutIndentSQStyle(base_, id);
                // Totals start at zero. If the style query returns null or no rows, the main row
                // is still updated and all five totals are written as 0.
                int nums = 0;
                decimal spsums = 0;
                decimal jcsums = 0;
                decimal xpsums = 0;
                decimal jpsums = 0;
                if (insStyleList != null && insStyleList.Count > 0)
                {
                    int i = 0;
                    foreach (DbObject m in insStyleList)
                    {
                        i++;
                        // Line numbers are left-padded to five digits, so i = 7 gives "00007" and
                        // i = 42 gives "00042". From i = 100000 (six digits) the padding is
                        // skipped, the plain number is used, and line_code becomes "L100000".
                        string code = "00000";
                        if (i.ToString().Length > code.Length)
                        {
                            code = i.ToString();
                        }
                        else
                        {
                            code = code.Substring(0, code.Length - i.ToString().Length) + i.ToString();
                        }

                        // A fresh id per style row is kept in subId so that the sub rows inserted
                        // below can point at it through id_sub.
                        string subId = base.self.NewId;
                        // Here code comes from the query row itself, not from the id parameter.
                        int insCount = ot.InsertOutIndentSQStyle(base_, new { id = subId, code = m.GetString("code"), line_code = "L" + code, style_id = m.GetString("style_id"), nums = m.GetInt32("nums"), j_cost = m.GetDecimal("j_cost"), j_price = m.GetDecimal("j_price"), x_price = m.GetDecimal("x_price"), discount = m.GetDecimal("discount"), s_price = m.GetDecimal("s_price") });
                        // nums is summed from the style rows. The four money totals are added from
                        // the query's own spsums, jcsums, xpsums and jpsums columns, not
                        // recomputed from the prices being inserted.
                        nums += m.GetInt32("nums");
                        spsums += m.GetDecimal("spsums");
                        jcsums += m.GetDecimal("jcsums");
                        xpsums += m.GetDecimal("xpsums");
                        jpsums += m.GetDecimal("jpsums");
                        // One sub-row query runs for each style row, filtered by the document id
                        // and that row's style_id.
                        DbArray insSubList = ot.GetInsertOutIndentSQSub(base_, id, m.GetString("style_id"));
                        if (insSubList != null && insSubList.Count > 0)
                        {
                            foreach (DbObject s in insSubList)
                            {
                                // Each sub row gets its own new id and is linked to its parent
                                // through id_sub = subId.
                                int insSub = ot.InsertOutIndentSQSub(base_, new { id = base.self.NewId, code = s.GetString("code"), id_sub = subId, clothing_id = s.GetString("clothing_id"), nums = s.GetInt32("nums"), j_cost = s.GetDecimal("j_cost"), j_price = s.GetDecimal("j_price"), x_price = s.GetDecimal("x_price"), discount = s.GetDecimal("discount"), s_price = s.GetDecimal("s_price") });
                            }
                        }
                    }

                }
                // The accumulated totals overwrite those of the main row matched by id, and only
                // then is the transaction committed.
                int eoc = ot.EditOutIndentSQMain(base_, new { nums = nums, spsums = spsums, jcsums = jcsums, xpsums = xpsums, jpsums = jpsums }, new { id = id });
                base_.Commit();
            }
            return result;

        }


        /// <summary>
        /// Same rule as the SQ check: Tag is 1 for any returned row and 0 for none.
        /// </summary>
        [ApiAttr("business.boxoutindentsp.item.checkdif", "检查退货审批单和装箱单是否存在差异")]
        public CloudDataEntity CheckOutIndentSPDif()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase base_ = this.self.GetDbBase())
            {
                DATmboxOutIndent ot = new DATmboxOutIndent();
                string id = this.self.Get("id").Value;
                DbArray outIndent = ot.CheckOutIndentSPDif(base_, id);
                if (outIndent.Count > 0)
                {
                    result.Tag = 1;
                }
                else
                {
                    result.Tag = 0;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the SP difference rows as JSON in Data and leaves Tag unset.
        /// </summary>
        [ApiAttr("business.boxoutindentsp.item.getdif", "获取退货审批单和装箱单差异数据")]
        public CloudDataEntity GetOutIndentSPDif()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase base_ = this.self.GetDbBase())
            {
                DATmboxOutIndent ot = new DATmboxOutIndent();
                string id = this.self.Get("id").Value;
                result.Data = JsonHelper.ModelToJson<object>(ot.GetOutIndentSPDif(base_, id));
            }
            return result;
        }

        /// <summary>
        /// Same rebuild as EditOutIndentSQDif, but against the SP style, sub and main calls. Sub
        /// rows are deleted before style rows, and the totals are written before Commit.
        /// </summary>
        [ApiAttr("business.boxoutindentsp.item.editdif", "修改退货审批单和装箱单差异数据")]
        public CloudDataEntity EditOutIndentSPDif()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase base_ = this.self.GetDbBase())
            {
                DATmboxOutIndent ot = new DATmboxOutIndent();
                string id = this.self.Get("id").Value;
                
                base_.BeginTransaction();

                int delSubList = ot.DeleteOutIndentSPSub(base_, id);
                int delStyleList = ot.DeleteOutIndentSPStyle(base_, id);

                DbArray insStyleList = ot.GetInsertOutIndentSPStyle(base_, id);
                int nums = 0;
                decimal spsums = 0;
                decimal jcsums = 0;
                decimal xpsums = 0;
                decimal jpsums = 0;
                if (insStyleList != null && insStyleList.Count > 0)
                {
                    int i = 0;
                    foreach (DbObject m in insStyleList)
                    {
                        i++;
                        string code = "00000";
                        if (i.ToString().Length > code.Length)
                        {
                            code = i.ToString();
                        }
                        else
                        {
                            // For example, i = 3 gives "0000".Substring result "0000" + "3" =
                            // "00003", so line_code is "L00003"; a six-digit counter skips the
                            // padding.
                            code = code.Substring(0, code.Length - i.ToString().Length) + i.ToString();
                        }

                        string subId = base.self.NewId;
                        int insCount = ot.InsertOutIndentSPStyle(base_, new { id = subId, code = m.GetString("code"), line_code = "L" + code, style_id = m.GetString("style_id"), nums = m.GetInt32("nums"), j_cost = m.GetDecimal("j_cost"), j_price = m.GetDecimal("j_price"), x_price = m.GetDecimal("x_price"), discount = m.GetDecimal("discount"), s_price = m.GetDecimal("s_price") });
                        nums += m.GetInt32("nums");
                        spsums += m.GetDecimal("spsums");
                        jcsums += m.GetDecimal("jcsums");
                        xpsums += m.GetDecimal("xpsums");
                        jpsums += m.GetDecimal("jpsums");
                        // One sub-row query runs per style row, keyed on id and style_id, and each
                        // child is linked back through id_sub = subId.
                        DbArray insSubList = ot.GetInsertOutIndentSPSub(base_, id, m.GetString("style_id"));
                        if (insSubList != null && insSubList.Count > 0)
                        {
                            foreach (DbObject s in insSubList)
                            {
                                int insSub = ot.InsertOutIndentSPSub(base_, new { id = base.self.NewId, code = s.GetString("code"), id_sub = subId, clothing_id = s.GetString("clothing_id"), nums = s.GetInt32("nums"), j_cost = s.GetDecimal("j_cost"), j_price = s.GetDecimal("j_price"), x_price = s.GetDecimal("x_price"), discount = s.GetDecimal("discount"), s_price = s.GetDecimal("s_price") });
                            }
                        }

                    }

                }

                // With a null or empty style list this still runs and sets all totals on the SP
                // main row to 0.
                int insMain = ot.EditOutIndentSPMain(base_, new { nums = nums, spsums = spsums, jcsums = jcsums, xpsums = xpsums, jpsums = jpsums }, new { id = id });
                base_.Commit();
            }
            return result;

        }


        /// <summary>
        /// Tag is 1 when the FH difference query returns any row and 0 when it returns none.
        /// </summary>
        [ApiAttr("business.boxoutindentfh.item.checkdif", "检查退货发货单和装箱单是否存在差异")]
        public CloudDataEntity CheckOutIndentFHDif()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase base_ = this.self.GetDbBase())
            {
                DATmboxOutIndent ot = new DATmboxOutIndent();
                string id = this.self.Get("id").Value;
                DbArray outIndent = ot.CheckOutIndentFHDif(base_, id);
                if (outIndent.Count > 0)
                {
                    result.Tag = 1;
                }
                else
                {
                    result.Tag = 0;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the FH difference rows as JSON in Data and leaves Tag unset.
        /// </summary>
        [ApiAttr("business.boxoutindentfh.item.getdif", "获取退货发货单和装箱单差异数据")]
        public CloudDataEntity GetOutIndentFHDif()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase base_ = this.self.GetDbBase())
            {
                DATmboxOutIndent ot = new DATmboxOutIndent();
                string id = this.self.Get("id").Value;
                result.Data = JsonHelper.ModelToJson<object>(ot.GetOutIndentFHDif(base_, id));
            }
            return result;
        }


        /// <summary>
        /// Runs the same delete, reinsert, renumber and total sequence for the FH document inside
        /// one transaction, which is committed after EditOutIndentFHMain.
        /// </summary>
        [ApiAttr("business.boxoutindentfh.item.editdif", "修改退货发货单和装箱单差异数据")]
        public CloudDataEntity EditOutIndentFHDif()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase base_ = this.self.GetDbBase())
            {
                DATmboxOutIndent ot = new DATmboxOutIndent();
                string id = this.self.Get("id").Value;
                
                base_.BeginTransaction();

                int delSubList = ot.DeleteOutIndentFHSub(base_, id);
                int delStyleList = ot.DeleteOutIndentFHStyle(base_, id);

                DbArray insStyleList = ot.GetInsertOutIndentFHStyle(base_, id);
                int nums = 0;
                decimal spsums = 0;
                decimal jcsums = 0;
                decimal xpsums = 0;
                decimal jpsums = 0;
                if (insStyleList != null && insStyleList.Count > 0)
                {
                    int i = 0;
                    foreach (DbObject m in insStyleList)
                    {
                        i++;
                        string code = "00000";
                        if (i.ToString().Length > code.Length)
                        {
                            code = i.ToString();
                        }
                        else
                        {
                            // For example, i = 12 gives "00000".Substring(0, 3) + "12" = "00012".
                            code = code.Substring(0, code.Length - i.ToString().Length) + i.ToString();
                        }

                        string subId = base.self.NewId;
                        int insCount = ot.InsertOutIndentFHStyle(base_, new { id = subId, code = m.GetString("code"), line_code = "L" + code, style_id = m.GetString("style_id"), nums = m.GetInt32("nums"), j_cost = m.GetDecimal("j_cost"), j_price = m.GetDecimal("j_price"), x_price = m.GetDecimal("x_price"), discount = m.GetDecimal("discount"), s_price = m.GetDecimal("s_price") });
                        nums += m.GetInt32("nums");
                        spsums += m.GetDecimal("spsums");
                        jcsums += m.GetDecimal("jcsums");
                        xpsums += m.GetDecimal("xpsums");
                        jpsums += m.GetDecimal("jpsums");
                        // Children are fetched per style row and attached through id_sub = subId.
                        DbArray insSubList = ot.GetInsertOutIndentFHSub(base_, id, m.GetString("style_id"));
                        if (insSubList != null && insSubList.Count > 0)
                        {
                            foreach (DbObject s in insSubList)
                            {
                                int insSub = ot.InsertOutIndentFHSub(base_, new { id = base.self.NewId, code = s.GetString("code"), id_sub = subId, clothing_id = s.GetString("clothing_id"), nums = s.GetInt32("nums"), j_cost = s.GetDecimal("j_cost"), j_price = s.GetDecimal("j_price"), x_price = s.GetDecimal("x_price"), discount = s.GetDecimal("discount"), s_price = s.GetDecimal("s_price") });
                            }
                        }
                    }

                }

                // The FH main row receives the loop's totals, which are zero when no style rows
                // came back, and then the transaction commits.
                int insMain = ot.EditOutIndentFHMain(base_, new { nums = nums, spsums = spsums, jcsums = jcsums, xpsums = xpsums, jpsums = jpsums }, new { id = id });
                base_.Commit();
            }
            return result;

        }

        //根据参照的退货申请单修改退货审批单的数据
        [ApiAttr("business.boxoutindentsp.item.checkrefsqdif", "检查退货审批单和参照的退货申请单是否存在差异")]
        public CloudDataEntity CheckOutIndentSPRefSQDif()
        {
            // A null result and an empty one both give Tag 0; one or more rows give Tag 1.
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase base_ = this.self.GetDbBase())
            {
                string id = this.self.Get("id").Value;
                DATmboxOutIndent ot = new DATmboxOutIndent();
                DbArray spiniList = ot.CheckOutIndentSPRefSQDif(base_, id);
                if (spiniList != null && spiniList.Count > 0)
                {
                    result.Tag = 1;
                }
                else
                {
                    result.Tag = 0;
                }

            }
            return result;
        }

        /// <summary>
        /// Returns the differences between the SP document and the SQ document it references as
        /// JSON in Data, with Tag left unset.
        /// </summary>
        [ApiAttr("business.boxoutindentsp.item.getrefsqdif", "获取退货审批单和参照的退货申请单差异数据")]
        public CloudDataEntity GetOutIndentSPRefSQDif()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase base_ = this.self.GetDbBase())
            {
                string id = this.self.Get("id").Value;
                DATmboxOutIndent ot = new DATmboxOutIndent();
                DbArray spiniList = ot.GetOutIndentSPRefSQDif(base_, id);
                result.Data = JsonHelper.ModelToJson(spiniList);

            }
            return result;
        }

        /// <summary>
        /// Replaces the SP document's style and sub rows with those produced from its referenced SQ
        /// document, then rewrites the SP main totals, all in one transaction.
        /// </summary>
        [ApiAttr("business.boxoutindentsp.item.editrefsqdif", "修改退货审批单和参照的退货申请单差异数据")]
        public CloudDataEntity EditOutIndentSPRefSQDif()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase base_ = this.self.GetDbBase())
            {
                DATmboxOutIndent ot = new DATmboxOutIndent();
                string id = this.self.Get("id").Value;
                
                base_.BeginTransaction();

                // Both replacement lists are read before the SP rows are deleted. The sub list is
                // fetched once for the whole document instead of once per style.
                DbArray insStyleList = ot.GetInsertOutIndentSPRefSQStyle(base_, id);
                DbArray insSubList = ot.GetInsertOutIndentSPRefSQSub(base_, id);

                // Sub rows are deleted first, then style rows, as in EditOutIndentSPDif.
                ot.DeleteOutIndentSPSub(base_, id);
                ot.DeleteOutIndentSPStyle(base_, id);            
                int nums = 0;
                decimal spsums = 0;
                decimal jcsums = 0;
                decimal xpsums = 0;
                decimal jpsums = 0;
                // i2 numbers the lines the same way i does in the other edits: 1 becomes L00001
                // and 25 becomes L00025.
                int i2 = 0;
                foreach(DbObject m in insStyleList)
                {
                    i2++;
                    string code = "00000";
                    if (i2.ToString().Length > code.Length)
                    {
                        code = i2.ToString();
                    }
                    else
                    {
                        code = code.Substring(0, code.Length - i2.ToString().Length) + i2.ToString();
                    }

                    // id_sub holds the new style row's id so that matching sub rows can reference
                    // it.
                    string id_sub = base.self.NewId;
                    // Here code is set to the id parameter, not to a code column from the query.
                    int insCount = ot.InsertOutIndentSPStyle(base_, new { id = id_sub, code = id, line_code = "L" + code, style_id = m.GetString("style_id"), nums = m.GetInt32("nums"), j_cost = m.GetDecimal("j_cost"), j_price = m.GetDecimal("j_price"), x_price = m.GetDecimal("x_price"), discount = m.GetDecimal("discount"), s_price = m.GetDecimal("s_price") });
                    // Every sub row is tested against every style row, which is s × t comparisons
                    // for s styles and t sub rows. A sub row is inserted only under the style
                    // whose style_id equals its own, so sub rows whose style_id is absent from
                    // insStyleList are not written.
                    foreach (DbObject s in insSubList)
                    {
                        if(m.GetString("style_id") == s.GetString("style_id"))
                        {
                            int insSub = ot.InsertOutIndentSPSub(base_, new { id = base.self.NewId, code = id, id_sub = id_sub, clothing_id = s.GetString("clothing_id"), nums = s.GetInt32("nums"), j_cost = s.GetDecimal("j_cost"), j_price = s.GetDecimal("j_price"), x_price = s.GetDecimal("x_price"), discount = s.GetDecimal("discount"), s_price = s.GetDecimal("s_price") });
                        }
                    }
                    // The totals come only from the style row m, so adding them after the children
                    // are inserted does not change the result.
                    nums += m.GetInt32("nums");
                    spsums += m.GetDecimal("spsums");
                    jcsums += m.GetDecimal("jcsums");
                    xpsums += m.GetDecimal("xpsums");
                    jpsums += m.GetDecimal("jpsums");
                    
                }
                
                // The loop's totals overwrite those on the SP main row for id, and then the
                // transaction commits.
                int insMain = ot.EditOutIndentSPMain(base_, new { nums = nums, spsums = spsums, jcsums = jcsums, xpsums = xpsums, jpsums = jpsums }, new { id = id });
                base_.Commit();
            }
            return result;

        }


        /// <summary>
        /// A null or empty result gives Tag 0; any row means the FH document differs from its
        /// referenced SP document, which gives Tag 1.
        /// </summary>
        [ApiAttr("business.boxoutindentfh.item.checkrefspdif", "检查退货发货单和参照的退货审批单是否存在差异")]
        public CloudDataEntity CheckOutIndentFHRefSPDif()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase base_ = this.self.GetDbBase())
            {
                string id = this.self.Get("id").Value;
                DATmboxOutIndent ot = new DATmboxOutIndent();
                DbArray spiniList = ot.CheckOutIndentFHRefSPDif(base_, id);
                if (spiniList != null && spiniList.Count > 0)
                {
                    result.Tag = 1;
                }
                else
                {
                    result.Tag = 0;
                }

            }
            return result;
        }

        /// <summary>
        /// Returns the FH-against-referenced-SP difference rows as JSON in Data.
        /// </summary>
        [ApiAttr("business.boxoutindentfh.item.getrefspdif", "获取退货发货单和参照的退货审批单差异数据")]
        public CloudDataEntity GetOutIndentFHRefSPDif()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase base_ = this.self.GetDbBase())
            {
                string id = this.self.Get("id").Value;
                DATmboxOutIndent ot = new DATmboxOutIndent();
                DbArray spiniList = ot.GetOutIndentFHRefSPDif(base_, id);
                result.Data = JsonHelper.ModelToJson(spiniList);

            }
            return result;
        }

        /// <summary>
        /// Follows the same sequence as EditOutIndentSPRefSQDif, applied to the FH document and the
        /// SP document it references.
        /// </summary>
        [ApiAttr("business.boxoutindentfh.item.editrefspdif", "修改退货发货单和参照的退货审批单差异数据")]
        public CloudDataEntity EditOutIndentFHRefSPDif()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase base_ = this.self.GetDbBase())
            {
                DATmboxOutIndent ot = new DATmboxOutIndent();
                string id = this.self.Get("id").Value;
                
                base_.BeginTransaction();

                // Both lists are read before the FH rows are deleted, and the sub list is fetched
                // once for the whole document.
                DbArray insStyleList = ot.GetInsertOutIndentFHRefSPStyle(base_, id);
                DbArray insSubList = ot.GetInsertOutIndentFHRefSPSub(base_, id);

                // The children are deleted before their style rows.
                ot.DeleteOutIndentFHSub(base_, id);
                ot.DeleteOutIndentFHStyle(base_, id);
                int nums = 0;
                decimal spsums = 0;
                decimal jcsums = 0;
                decimal xpsums = 0;
                decimal jpsums = 0;
                int i2 = 0;
                foreach(DbObject m in insStyleList)
                {
                    i2++;
                    string code = "00000";
                    if (i2.ToString().Length > code.Length)
                    {
                        code = i2.ToString();
                    }
                    else
                    {
                        code = code.Substring(0, code.Length - i2.ToString().Length) + i2.ToString();
                    }

                    string id_sub = base.self.NewId;
                    // code is set to id here, and line_code follows the five-digit padding, so the
                    // third style row gets L00003.
                    int insCount = ot.InsertOutIndentFHStyle(base_, new { id = id_sub, code = id, line_code = "L" + code, style_id = m.GetString("style_id"), nums = m.GetInt32("nums"), j_cost = m.GetDecimal("j_cost"), j_price = m.GetDecimal("j_price"), x_price = m.GetDecimal("x_price"), discount = m.GetDecimal("discount"), s_price = m.GetDecimal("s_price") });
                    // Only sub rows whose style_id equals the current style row's style_id are
                    // inserted under it.
                    foreach (DbObject s in insSubList)
                    {
                        if(m.GetString("style_id") == s.GetString("style_id"))
                        {
                            int insSub = ot.InsertOutIndentFHSub(base_, new { id = base.self.NewId, code = id, id_sub = id_sub, clothing_id = s.GetString("clothing_id"), nums = s.GetInt32("nums"), j_cost = s.GetDecimal("j_cost"), j_price = s.GetDecimal("j_price"), x_price = s.GetDecimal("x_price"), discount = s.GetDecimal("discount"), s_price = s.GetDecimal("s_price") });
                        }
                    }

                    nums += m.GetInt32("nums");
                    spsums += m.GetDecimal("spsums");
                    jcsums += m.GetDecimal("jcsums");
                    xpsums += m.GetDecimal("xpsums");
                    jpsums += m.GetDecimal("jpsums");  
                    
                }
                
                // The FH main row receives the accumulated totals before Commit.
                int insMain = ot.EditOutIndentFHMain(base_, new { nums = nums, spsums = spsums, jcsums = jcsums, xpsums = xpsums, jpsums = jpsums }, new { id = id });
                base_.Commit();
            }
            return result;

        }


    }

}
