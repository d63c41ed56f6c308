/*
 * Serves request endpoints that compare, read and rebuild the style and item lines of allocation
 * orders (配货单) and shipping orders (发货单), either against packing data or against the order each
 * one refers to. Every endpoint reads "id" from the request through base.self, opens its own
 * DbBase and leaves all SQL to a fresh DATmboxQuota. Check endpoints only set Tag to 1 or 0, and
 * get endpoints put the difference rows into Data as JSON. Edit endpoints, inside one transaction,
 * delete the order's lines, insert new ones numbered L00001 upward, and write the summed totals
 * back to the order's main record.
 */
using System.Data;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess;
using BRARINO.Tmbox.DataAccess;

namespace BRARINO.Tmbox.BusinessLogic
{
    /// <summary>
    /// 配发指令
    /// </summary>
    [ApiAttr("装箱扫描配发业务")]
    public class BLTmboxQuota : BaseBusiness
    {
        #region 配货单

        /// <summary>
        /// 检查配货单和装箱单是否存在差异
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.boxquotaph.item.checkdif", "检查配货单和装箱单是否存在差异")]
        public CloudDataEntity CheckQuotaPHDif()
        {

            // Only Tag is set on this result; Data stays as the constructor leaves it.
            CloudDataEntity result = new CloudDataEntity();
            // Each call gets its own connection, which is released when the using block ends, so
            // nothing is shared with the other endpoints.
            using (DbBase db = base.self.GetDbBase())
            {
                DATmboxQuota daTmboxQuota = new DATmboxQuota();

                //配货单ID
                string id = base.self.Get("id").Value;

                // The query returns the rows where the allocation order and the packing data
                // disagree; only how many rows come back matters here.
                DbArray da = daTmboxQuota.CheckQuotaPHDif(db, id);
                // One difference row is enough for Tag 1; with zero rows the caller gets Tag 0.
                if (da.Count > 0)
                {
                    result.Tag = 1;//存在差异
                }
                else
                {
                    result.Tag = 0;//不存在差异
                }

            }
            return result;
        }

        /// <summary>
        /// 获取配货单和装箱单差异数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.boxquotaph.item.getdif", "获取配货单和装箱单差异数据")]
        public CloudDataEntity GetQuotaPHDif()
        {

            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = base.self.GetDbBase())
            {
                DATmboxQuota daTmboxQuota = new DATmboxQuota();

                //配货单ID
                string id = base.self.Get("id").Value;


                // Whatever rows the query returns, including none, are serialized unchanged into
                // Data; no filtering or reshaping happens here.
                result.Data = JsonHelper.ModelToJson<object>(daTmboxQuota.GetQuotaPHDif(db, id));

            }
            return result;
        }

        /// <summary>
        /// 修改配货单和装箱单差异数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.boxquotaph.item.editdif", "修改配货单和装箱单差异数据")]
        public CloudDataEntity EditQuotaPHDif()
        {

            // The edit returns this entity untouched, so its outcome shows only in the database,
            // or as an exception if a step fails.
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = base.self.GetDbBase())
            {
                DATmboxQuota daTmboxQuota = new DATmboxQuota();

                //配货单ID
                string id = base.self.Get("id").Value;

                // The transaction starts before the deletes so that removing the old lines,
                // inserting the new ones and updating the main record are committed together at
                // the end.
                db.BeginTransaction();

                //删除（没有关联的数据）
                int xx = daTmboxQuota.DeleteQuotaPHSub(db, id);
                // Item rows are deleted before style rows; item rows point at their style row
                // through iid, so the children go first.
                int xxx = daTmboxQuota.DeleteQuotaPHStyle(db, id);

                //获取同步数据
                DbArray _boolxRow = daTmboxQuota.GetInsertQuotaPHStyle(db, id);

                // The five totals start at zero and stay zero when the sync query yields nothing,
                // so the main record is then overwritten with zero pieces and zero sums.
                int nums = 0;
                decimal spsums = 0;
                decimal jcsums = 0;
                decimal xpsums = 0;
                decimal jpsums = 0;

                // A null result and an empty result are handled the same way: no lines are
                // inserted.
                if (_boolxRow != null)
                {
                    if (_boolxRow.Count > 0)
                    {
                        // Rows are numbered from 1 in the order the query returns them, and that
                        // number becomes the line's idx.
                        int _index = 0;
                        foreach (DbObject _boolx in _boolxRow)
                        {
                            _index += 1;
                            string _indexs = "00000";

                            // Left-pads the number with zeros to five digits: 7 gives "00007", 123
                            // gives "00123" and 12345 gives "12345"; 100000 is longer than the pad
                            // and is used whole, giving idx "L100000".
                            if (_index.ToString().Length > _indexs.Length)
                            {
                                _indexs = _index.ToString();
                            }
                            else
                            {
                                _indexs = _indexs.Substring(0, _indexs.Length - _index.ToString().Length) + _index.ToString();
                            }

                            //IID
                            string iid = base.self.NewId;

                            // Each style line gets a new iid from base.self.NewId, and that id is
                            // reused below to tie this style's item rows to it. Here code comes
                            // from the sync row, and no order id column is passed.
                            int ii = daTmboxQuota.InsertQuotaPHStyle(db, new
                            {
                                iid = iid,
                                code = _boolx.GetString("code"),
                                idx = "L" + _indexs,
                                style_id = _boolx.GetString("style_id"),
                                nums = _boolx.GetInt32("nums"),
                                j_cost = _boolx.GetDecimal("j_cost"),
                                j_price = _boolx.GetDecimal("j_price"),
                                x_price = _boolx.GetDecimal("x_price"),
                                discount = _boolx.GetDecimal("discount"),
                                s_price = _boolx.GetDecimal("s_price")
                            });

                            //统计
                            nums += _boolx.GetInt32("nums");
                            // The four sums are read from the sync row's own spsums, jcsums,
                            // xpsums and jpsums columns, not computed from prices here. nums adds
                            // up to the pieces total: style rows with nums 3 and 4 give pieces 7.
                            spsums += _boolx.GetDecimal("spsums");
                            jcsums += _boolx.GetDecimal("jcsums");
                            xpsums += _boolx.GetDecimal("xpsums");
                            jpsums += _boolx.GetDecimal("jpsums");



                            //存款项
                            DbArray _InsertQuotaPHSub = daTmboxQuota.GetInsertQuotaPHSub(db, id, _boolx.GetString("style_id"));
                            // Item rows are fetched with one query per style, by order id and this
                            // row's style_id; when the query returns null or nothing, the style
                            // line gets no items.
                            if (_InsertQuotaPHSub != null)
                            {
                                if (_InsertQuotaPHSub.Count > 0)
                                {
                                    foreach (DbObject _dbc in _InsertQuotaPHSub)
                                    {
                                        // Each item row gets its own new triid as its key, while
                                        // iid carries the id of the parent style line.
                                        int iii = daTmboxQuota.InsertQuotaPHSub(db, new
                                        {
                                            triid = base.self.NewId,
                                            code = _dbc.GetString("code"),
                                            iid = iid,
                                            clothing_id = _dbc.GetString("clothing_id"),
                                            nums = _dbc.GetInt32("nums"),
                                            j_cost = _dbc.GetDecimal("j_cost"),
                                            j_price = _dbc.GetDecimal("j_price"),
                                            x_price = _dbc.GetDecimal("x_price"),
                                            discount = _dbc.GetDecimal("discount"),
                                            s_price = _dbc.GetDecimal("s_price")
                                        });
                                    }
                                }
                            }

                        }

                    }

                }
                // The totals replace the main record's values on the row whose triid is this order
                // id; pieces takes the summed nums.
                int hhh = daTmboxQuota.EditQuotaPHMain(db, new
                {
                    pieces = nums,
                    spsums = spsums,
                    jcsums = jcsums,
                    xpsums = xpsums,
                    jpsums = jpsums
                }, new
                {
                    triid = id
                });


                // Reached only when every step above succeeded; an exception skips this Commit.
                db.Commit();

            }

            return result;
        }

        #endregion

        #region  发货单


        /// <summary>
        /// 检查发货单和装箱单是否存在差异
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.boxquotafh.item.checkdif", "检查发货单和装箱单是否存在差异")]
        public CloudDataEntity CheckQuotaFHDif()
        {

            // Same check as for the allocation order, run against the shipping order's difference
            // query.
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = base.self.GetDbBase())
            {
                DATmboxQuota daTmboxQuota = new DATmboxQuota();

                //发货单ID
                string id = base.self.Get("id").Value;

                // Tag is 1 when this query returns any row and 0 when it returns none.
                DbArray da = daTmboxQuota.CheckQuotaFHDif(db, id);
                if (da.Count > 0)
                {
                    result.Tag = 1;//存在差异
                }
                else
                {
                    result.Tag = 0;//不存在差异
                }

            }
            return result;
        }

        /// <summary>
        /// 获取发货单和装箱单差异数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.boxquotafh.item.getdif", "获取发货单和装箱单差异数据")]
        public CloudDataEntity GetQuotaFHDif()
        {

            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = base.self.GetDbBase())
            {
                DATmboxQuota daTmboxQuota = new DATmboxQuota();

                //发货单ID
                string id = base.self.Get("id").Value;


                // Rows from the shipping-order difference query go into Data unchanged.
                result.Data = JsonHelper.ModelToJson<object>(daTmboxQuota.GetQuotaFHDif(db, id));

            }
            return result;
        }

        /// <summary>
        /// 修改发货单和装箱单差异数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.boxquotafh.item.editdif", "修改发货单和装箱单差异数据")]
        public CloudDataEntity EditQuotaFHDif()
        {

            // Runs the same rebuild as EditQuotaPHDif on the shipping-order tables: the style line
            // key is ididtfgid, the item key is didtfgid and the main record is matched on
            // picksid.
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = base.self.GetDbBase())
            {
                DATmboxQuota daTmboxQuota = new DATmboxQuota();

                //发货单ID
                string id = base.self.Get("id").Value;

                db.BeginTransaction();

                //删除（没有关联的数据）
                int xx = daTmboxQuota.DeleteQuotaFHSub(db, id);
                // As above, item rows go before style rows, since items refer to their style line
                // through ididtfgid.
                int xxx = daTmboxQuota.DeleteQuotaFHStyle(db, id);

                //获取同步数据
                DbArray _boolxRow = daTmboxQuota.GetInsertQuotaFHStyle(db, id);

                // The totals stay zero if no sync rows come back, and are then written as zero.
                int nums = 0;
                decimal spsums = 0;
                decimal jcsums = 0;
                decimal xpsums = 0;
                decimal jpsums = 0;

                if (_boolxRow != null)
                {
                    if (_boolxRow.Count > 0)
                    {
                        int _index = 0;
                        foreach (DbObject _boolx in _boolxRow)
                        {
                            _index += 1;
                            string _indexs = "00000";

                            // Same five-digit padding: the 42nd row becomes idx "L00042".
                            if (_index.ToString().Length > _indexs.Length)
                            {
                                _indexs = _index.ToString();
                            }
                            else
                            {
                                _indexs = _indexs.Substring(0, _indexs.Length - _index.ToString().Length) + _index.ToString();
                            }

                            //IID
                            string iid = base.self.NewId;

                            // The new ididtfgid is both this style line's key and the link that
                            // its item rows receive below.
                            int ii = daTmboxQuota.InsertQuotaFHStyle(db, new
                            {
                                ididtfgid = iid,
                                code = _boolx.GetString("code"),
                                idx = "L" + _indexs,
                                style_id = _boolx.GetString("style_id"),
                                nums = _boolx.GetInt32("nums"),
                                j_cost = _boolx.GetDecimal("j_cost"),
                                j_price = _boolx.GetDecimal("j_price"),
                                x_price = _boolx.GetDecimal("x_price"),
                                discount = _boolx.GetDecimal("discount"),
                                s_price = _boolx.GetDecimal("s_price")
                            });

                            //统计
                            nums += _boolx.GetInt32("nums");
                            // The sums are read from the sync row's columns and added, just as in
                            // the allocation-order rebuild.
                            spsums += _boolx.GetDecimal("spsums");
                            jcsums += _boolx.GetDecimal("jcsums");
                            xpsums += _boolx.GetDecimal("xpsums");
                            jpsums += _boolx.GetDecimal("jpsums");



                            //存款项
                            DbArray _InsertQuotaFHSub = daTmboxQuota.GetInsertQuotaFHSub(db, id, _boolx.GetString("style_id"));
                            // One query runs per style line; no item rows are inserted for a style
                            // when it returns null or nothing.
                            if (_InsertQuotaFHSub != null)
                            {
                                if (_InsertQuotaFHSub.Count > 0)
                                {
                                    foreach (DbObject _dbc in _InsertQuotaFHSub)
                                    {
                                        // didtfgid gets a fresh id for each item, and ididtfgid
                                        // links the item to the style line inserted above.
                                        int iii = daTmboxQuota.InsertQuotaFHSub(db, new
                                        {
                                            didtfgid = base.self.NewId,
                                            code = _dbc.GetString("code"),
                                            ididtfgid = iid,
                                            clothing_id = _dbc.GetString("clothing_id"),
                                            nums = _dbc.GetInt32("nums"),
                                            j_cost = _dbc.GetDecimal("j_cost"),
                                            j_price = _dbc.GetDecimal("j_price"),
                                            x_price = _dbc.GetDecimal("x_price"),
                                            discount = _dbc.GetDecimal("discount"),
                                            s_price = _dbc.GetDecimal("s_price")
                                        });
                                    }
                                }
                            }

                        }

                    }

                }
                // Writes pieces and the four sums to the shipping main record where picksid equals
                // the request id.
                int hhh = daTmboxQuota.EditQuotaFHMain(db, new
                {
                    pieces = nums,
                    spsums = spsums,
                    jcsums = jcsums,
                    xpsums = xpsums,
                    jpsums = jpsums
                }, new
                {
                    picksid = id
                });


                // Commit happens once, after the main record update.
                db.Commit();

            }

            return result;
        }

        #endregion

        #region 配货单参照需求


        /// <summary>
        /// 检查配货单和参照的需求单是否存在差异
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.boxquotaph.item.checkrefindentdif", "检查配货单和参照的需求单是否存在差异")]
        public CloudDataEntity CheckQuotaRefIndentDif()
        {

            // Reports only whether the allocation order differs from the demand order it refers
            // to.
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = base.self.GetDbBase())
            {
                //配货单ID
                string id = base.self.Get("id").Value;

                DATmboxQuota daTmboxQuota = new DATmboxQuota();

                DbArray da = daTmboxQuota.CheckQuotaRefIndentDif(db, id);

                // A null result counts as no difference, so Tag is 0 both for null and for zero
                // rows.
                if (da != null && da.Count > 0)
                {
                    result.Tag = 1;//存在差异
                }
                else
                {
                    result.Tag = 0;//不存在差异
                }

            }
            return result;
        }


        /// <summary>
        /// 获取配货单和参照的需求单差异数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.boxquotaph.item.getrefindentdif", "获取配货单和参照的需求单差异数据")]
        public CloudDataEntity GetQuotaRefIndentDif()
        {

            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = base.self.GetDbBase())
            {

                //配货单ID
                string id = base.self.Get("id").Value;

                DATmboxQuota daTmboxQuota = new DATmboxQuota();

                //获取配发单有差异的货号

                DbArray da = daTmboxQuota.GetQuotaRefIndentDif(db, id);

                // The rows are serialized without change; a null result is passed to ModelToJson
                // as it is.
                result.Data = JsonHelper.ModelToJson(da);

            }
            return result;
        }

        /// <summary>
        /// 修改配货单和参照的需求单差异数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.boxquotaph.item.editrefindentdif", "修改配货单和参照的需求单差异数据")]
        public CloudDataEntity EditQuotaRefIndentDif()
        {
            // Rebuilds the allocation order's lines from the referenced demand order rather than
            // from packing data; like the other edits, it returns an empty entity.
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = base.self.GetDbBase())
            {
                DATmboxQuota daTmboxQuota = new DATmboxQuota();

                //配货单ID
                string id = base.self.Get("id").Value;

                // Both source queries below run inside the transaction, before anything is
                // deleted.
                db.BeginTransaction();

                //获取同步数据
                DbArray _boolxRow = daTmboxQuota.GetInsertQuotaRefIndentStyle(db, id);

                //获取不同的货号
                DbArray daClothing = daTmboxQuota.GetInsertQuotaRefIndentSub(db, id);


                //删除（没有关联的数据）
                daTmboxQuota.DeleteQuotaPHSub(db, id);
                // Both reads happen before these deletes, so whatever they select is taken from
                // the data as it stood before this order's lines were removed.
                daTmboxQuota.DeleteQuotaPHStyle(db, id);

                // The totals start at zero; if no style rows come back, they are written as zero.
                int nums = 0;
                decimal spsums = 0;
                decimal jcsums = 0;
                decimal xpsums = 0;
                decimal jpsums = 0;

                int _index = 0;
                // Each style row from the demand order becomes one new allocation style line,
                // numbered in query order.
                foreach (DbObject _boolx in _boolxRow)
                {
                    _index += 1;
                    string _indexs = "00000";

                    // Same padding as the other rebuilds: row 9 becomes idx "L00009".
                    if (_index.ToString().Length > _indexs.Length)
                    {
                        _indexs = _index.ToString();
                    }
                    else
                    {
                        _indexs = _indexs.Substring(0, _indexs.Length - _index.ToString().Length) + _index.ToString();
                    }

                    //IID
                    string iid = base.self.NewId;

                    // Unlike EditQuotaPHDif, this insert passes the order id as triid and passes
                    // no code.
                    int ii = daTmboxQuota.InsertQuotaPHStyle(db, new
                    {
                        iid = iid,
                        triid = id,
                        idx = "L" + _indexs,
                        style_id = _boolx.GetString("style_id"),
                        nums = _boolx.GetInt32("nums"),
                        j_cost = _boolx.GetDecimal("j_cost"),
                        j_price = _boolx.GetDecimal("j_price"),
                        x_price = _boolx.GetDecimal("x_price"),
                        discount = _boolx.GetDecimal("discount"),
                        s_price = _boolx.GetDecimal("s_price")
                    });


                    //存款项

                    foreach (DbObject _boolxs in daClothing)
                    {
                        // All item rows were fetched in one query, so for each style the whole
                        // list is scanned and only rows with the same style_id are inserted. Items
                        // whose style is not among the style rows are never inserted, and the work
                        // grows as styles times items: 20 styles and 500 items give 10,000
                        // comparisons.
                        if (_boolx.GetString("style_id") == _boolxs.GetString("style_id"))
                        {
                            // The item's code is set to the order id itself, and iid ties the item
                            // to the style line just inserted.
                            int iii = daTmboxQuota.InsertQuotaPHSub(db, new
                            {
                                triid = base.self.NewId,
                                code = id,
                                iid = iid,
                                clothing_id = _boolxs.GetString("clothing_id"),
                                nums = _boolxs.GetInt32("nums"),
                                j_cost = _boolxs.GetDecimal("j_cost"),
                                j_price = _boolxs.GetDecimal("j_price"),
                                x_price = _boolxs.GetDecimal("x_price"),
                                discount = _boolxs.GetDecimal("discount"),
                                s_price = _boolxs.GetDecimal("s_price")
                            });
                        }
                    }



                    //统计
                    nums += _boolx.GetInt32("nums");
                    // The totals come from the style rows' own sum columns; the item rows add
                    // nothing to them.
                    spsums += _boolx.GetDecimal("spsums");
                    jcsums += _boolx.GetDecimal("jcsums");
                    xpsums += _boolx.GetDecimal("xpsums");
                    jpsums += _boolx.GetDecimal("jpsums");
                }

                // pieces and the sums overwrite the allocation main record matched on triid.
                int hhh = daTmboxQuota.EditQuotaPHMain(db, new
                {
                    pieces = nums,
                    spsums = spsums,
                    jcsums = jcsums,
                    xpsums = xpsums,
                    jpsums = jpsums
                }, new
                {
                    triid = id
                });


                // Deletes, inserts and the main update are committed together here.
                db.Commit();

            }

            return result;
        }

        #endregion


        #region 发货单参照配货单

        /// <summary>
        /// 检查发货单和参照的配货单是否存在差异
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.boxquotafh.item.checkrefquotaphdif", "检查发货单和参照的配货单是否存在差异")]
        public CloudDataEntity CheckQuotaFHRefQuotaPHDif()
        {

            // Checks the shipping order against the allocation order it refers to; any difference
            // row gives Tag 1.
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = base.self.GetDbBase())
            {
                //发货单ID
                string id = base.self.Get("id").Value;

                DATmboxQuota daTmboxQuota = new DATmboxQuota();

                DbArray da = daTmboxQuota.CheckQuotaFHRefQuotaPHDif(db, id);

                // Null and empty results both give Tag 0.
                if (da != null && da.Count > 0)
                {
                    result.Tag = 1;//存在差异
                }
                else
                {
                    result.Tag = 0;//不存在差异
                }

            }
            return result;
        }

        /// <summary>
        /// 获取发货单和参照的配货单差异数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.boxquotafh.item.getrefquotaphdif", "获取发货单和参照的配货单差异数据")]
        public CloudDataEntity GetQuotaFHRefQuotaPHDif()
        {

            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = base.self.GetDbBase())
            {

                //发货单ID
                string id = base.self.Get("id").Value;

                DATmboxQuota daTmboxQuota = new DATmboxQuota();


                //获取发货单有差异的货号
                DbArray da = daTmboxQuota.GetQuotaFHRefQuotaPHDif(db, id);

                // The rows go to Data unchanged; a null result is passed to ModelToJson as it is.
                result.Data = JsonHelper.ModelToJson(da);

            }
            return result;
        }

        /// <summary>
        /// 修改发货单和参照的配货单差异数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.boxquotafh.item.editrefquotaphdif", "修改发货单和参照的配货单差异数据")]
        public CloudDataEntity EditQuotaFHRefQuotaPHDif()
        {
            // Same rebuild as EditQuotaRefIndentDif, applied to the shipping order from its
            // referenced allocation order and using the shipping tables' keys ididtfgid, didtfgid
            // and picksid.
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = base.self.GetDbBase())
            {
                DATmboxQuota daTmboxQuota = new DATmboxQuota();

                //发货单ID
                string id = base.self.Get("id").Value;

                // Reads, deletes, inserts and the main update all run in this transaction and are
                // committed together.
                db.BeginTransaction();

                //获取同步数据
                DbArray _boolxRow = daTmboxQuota.GetInsertQuotaFHRefQuotaPHStyle(db, id);

                //获取不同的货号
                DbArray daClothing = daTmboxQuota.GetInsertQuotaFHRefQuotaPHSub(db, id);


                //删除（没有关联的数据）
                int xx = daTmboxQuota.DeleteQuotaFHSub(db, id);
                // Both source sets were read before these deletes, so they reflect the data as it
                // stood before the shipping order's lines were removed.
                int xxx = daTmboxQuota.DeleteQuotaFHStyle(db, id);

                int nums = 0;
                decimal spsums = 0;
                decimal jcsums = 0;
                decimal xpsums = 0;
                decimal jpsums = 0;

                // _index starts at zero on each call, so the first style line is always L00001.
                int _index = 0;
                foreach (DbObject _boolx in _boolxRow)
                {
                    _index += 1;
                    string _indexs = "00000";

                    if (_index.ToString().Length > _indexs.Length)
                    {
                        _indexs = _index.ToString();
                    }
                    else
                    {
                        _indexs = _indexs.Substring(0, _indexs.Length - _index.ToString().Length) + _index.ToString();
                    }

                    //IID
                    string iid = base.self.NewId;

                    // The order id goes into picksid, and the new ididtfgid becomes the link for
                    // the matching item rows.
                    int ii = daTmboxQuota.InsertQuotaFHStyle(db, new
                    {
                        ididtfgid = iid,
                        picksid = id,
                        idx = "L" + _indexs,
                        style_id = _boolx.GetString("style_id"),
                        nums = _boolx.GetInt32("nums"),
                        j_cost = _boolx.GetDecimal("j_cost"),
                        j_price = _boolx.GetDecimal("j_price"),
                        x_price = _boolx.GetDecimal("x_price"),
                        discount = _boolx.GetDecimal("discount"),
                        s_price = _boolx.GetDecimal("s_price")
                    });


                    //存款项

                    foreach (DbObject _boolxs in daClothing)
                    {
                        // Same style_id match against the full item list; an item row whose style
                        // has no style row is skipped.
                        if (_boolx.GetString("style_id") == _boolxs.GetString("style_id"))
                        {
                            // code is set to the shipping order id, and didtfgid is a new key for
                            // each item.
                            int iii = daTmboxQuota.InsertQuotaFHSub(db, new
                            {
                                didtfgid = base.self.NewId,
                                code = id,
                                ididtfgid = iid,
                                clothing_id = _boolxs.GetString("clothing_id"),
                                nums = _boolxs.GetInt32("nums"),
                                j_cost = _boolxs.GetDecimal("j_cost"),
                                j_price = _boolxs.GetDecimal("j_price"),
                                x_price = _boolxs.GetDecimal("x_price"),
                                discount = _boolxs.GetDecimal("discount"),
                                s_price = _boolxs.GetDecimal("s_price")
                            });
                        }
                    }



                    //统计
                    nums += _boolx.GetInt32("nums");
                    // As in the other edits, the sums are taken from the style row columns and
                    // added.
                    spsums += _boolx.GetDecimal("spsums");
                    jcsums += _boolx.GetDecimal("jcsums");
                    xpsums += _boolx.GetDecimal("xpsums");
                    jpsums += _boolx.GetDecimal("jpsums");
                }

                // The totals overwrite the shipping main record where picksid matches the request
                // id.
                int hhh = daTmboxQuota.EditQuotaFHMain(db, new
                {
                    pieces = nums,
                    spsums = spsums,
                    jcsums = jcsums,
                    xpsums = xpsums,
                    jpsums = jpsums
                }, new
                {
                    picksid = id
                });


                db.Commit();

            }

            // The result carries no Tag or Data; the rebuild shows only in the database.
            return result;

        }

        #endregion



    }
}
