/*
 * Manages gift items for order promotions. It generates the giftable styles for an order and pages
 * through them. A barcode scan adds or removes gifts in a caller-named working table with a
 * unique-code side table. Finally, the selected gifts are written onto the order and its totals
 * refreshed. Table names come from the request and are concatenated into SQL, so
 * EditOrderGiveStyle and AddOrderGive pass them through CheckTableName. A scan changes nums and
 * states in the working table, and AddOrderGive later reads the rows with states = 1.
 */
namespace BRARINO.Order.BusinessLogic
{
    using Cloud.Public;
    using Cloud.Public.BusinessLogic.domain;
    using System;
    using Cloud.Public.BusinessLogic.depot;
    using Cloud.Public.Entity;
    using BRARINO.Order.DataAccess;

    [ApiAttr("销售订单-促销管理-业务")]
    public class BLOrderactpro : BaseBusiness
    {
        /// <summary>
        /// Requires an order id and returns in Data whatever DAOrderactpro.setPage produces for it.
        /// </summary>
        [ApiAttr("business.order.actpro.givesty.set", "生成订单促销赠送款式")]
        public CloudDataEntity SetOrderGive()
        {
            CloudDataEntity _dbtable = new CloudDataEntity();
            string _id = self.Get("id").Value;
            self.CheckStringParams("订单编号", _id);
            using (var _db = self.GetDbBase())
            {
                DAOrderactpro _da = new DAOrderactpro();
                 _dbtable.Data = _da.setPage(_db, _id);
            }
            return _dbtable;
        }

        /// <summary>
        /// Pages the named gift table for the current depot. The page index comes from self.Params,
        /// and RecordCount carries the total.
        /// </summary>
        [ApiAttr("business.order.actpro.givesty.get", "获取订单促销赠送款式")]
        public CloudDataEntity GetOrderGive()
        {
            CloudDataEntity _dbtable = new CloudDataEntity();
            string _tablename = self.Get("tablename").Value;
            using (var _db = self.GetDbBase())
            {
                DbPageTable _table = new DbPageTable();
                _table.PageIndex = self.Params.PageIndex;
                DAOrderactpro _da = new DAOrderactpro();
                _table = _da.getPage(_db, _table, _tablename, self.Depot_Id);
                _dbtable.RecordCount = _table.RecordCount;
                _dbtable.Data = _table.ToJson();
            }
            return _dbtable;
        }

        /// <summary>
        /// Applies one scan, adding d_type to the style's nums, so 1 adds a gift and -1 takes one
        /// away. The reply holds the running total value and count.
        /// </summary>
        [ApiAttr("business.order.actpro.givesty.tmcate", "条码扫描选择促销的款式")]
        public CloudDataEntity EditOrderGiveStyle()
        {
            CloudDataEntity _dbtable = new CloudDataEntity();
            string _tablename = CheckTableName(self.Get("temptable").Value);
            string _tmtablesub = CheckTableName(self.Get("tmtablesub").Value);
            string _clothing_id = self.Get("clothingid").Value;
            string _tmid = self.Get("tmid").Value;
            int _type = self.Get("d_type").AsInt32;
            int _givenums = self.Get("givenums").AsInt32;
            if (_clothing_id == "")
            {
                self.ShowRaiseMessage("条码不能为空！");
            }
            using (var _db = self.GetDbBase())
            {
                DAOrderactpro _da = new DAOrderactpro();
                // The barcode resolves to a clothing_id. That style must also be present in the
                // working table to count as a gift.
                DbObject _dbobj = _da.getClothingId(_db, _clothing_id);
                string _clothingid = _dbobj.GetString("clothing_id");
                if (_clothingid == "")
                {
                    self.ShowRaiseMessage("条码不存在！");
                }
                DbObject _data0 = _db.QueryItem("select * from " + _tablename + " where clothing_id = @clothing_id", new { clothing_id = _clothingid });
                if (_data0.IsEmpty())
                {
                    self.ShowRaiseMessage("非活动赠送款，不允许此操作！");
                }

                if (_type == 1)
                {
                    // When the scanned code differs from tmid, tmid is a unique code usable once,
                    // so an existing side-table row rejects it.
                    if (_clothing_id != _tmid)
                    {
                        DbObject _data1 = _db.QueryItem("select * from " + _tmtablesub + " where tmid = @tmid", new { tmid = _tmid });
                        if (!_data1.IsEmpty())
                        {
                            self.ShowRaiseMessage("唯一码重复，请重新扫描！");
                        }
                    }
                    DbObject _data2 = _db.QueryItem("select sum(nums) as nums,sum(give_price) as give_price from " + _tablename + " where states = 1", null);
                    // The count check covers active rows only. For example, with givenums 3 and 3
                    // already chosen, 3 + 1 > 3 is refused.
                    if ((_data2.GetInt32("nums") + 1) > _givenums)
                    {
                        self.ShowRaiseMessage("超出活动最大赠送件数！");
                    }
                }

                // _type is formatted into the SQL as the delta. A row left at zero is then set to
                // states 0, so it drops out of the totals and out of AddOrderGive.
                _db.Execute(string.Format(@"update {0} set nums = isnull(nums,0) + {1},states = 1 where clothing_id = @clothing_id", _tablename, _type), new { clothing_id = _clothingid });
                _db.Execute(@"update " + _tablename + " set states = 0 where clothing_id = @clothing_id and isnull(nums,0) = 0", new { clothing_id = _clothingid });

                if (_type == 1)
                {
                    if (_clothing_id != _tmid)
                    {
                        // Only scans carrying a distinct unique code are recorded in the side
                        // table.
                        _db.Insert(_tmtablesub, new { tmid = _tmid, clothingid = _dbobj.GetString("clothingid"), clothing_id = _clothingid });
                    }
                }
                else
                {
                    // A removal deletes any one side-table row for the style.
                    _db.Execute(@"DELETE TOP(1) FROM " + _tmtablesub + " WHERE clothing_id=@clothing_id;", new { clothing_id = _clothingid });
                }

                // Totals use give_price times nums. For example, two gifts at 30 and one at 50
                // give 110 with max_nums 3.
                DbObject _data3 = _db.QueryItem("select sum(nums) as nums,sum(give_price*nums) as give_price from " + _tablename + " where states = 1", null);
                DbObject _daat = new DbObject();
                _daat.Add("give_price", _data3.GetDecimal("give_price"));
                _daat.Add("max_nums", _data3.GetInt32("nums"));
                _dbtable.Data = JsonHelper.AsJson<DbObject>(_daat);
            }

            return _dbtable;
        }

        /// <summary>
        /// Writes each active gift row onto order id, then recalculates the order footer and
        /// returns the side table's rows.
        /// </summary>
        [ApiAttr("business.order.actpro.givesty.add", "添加订单促销赠送款式")]
        public CloudDataEntity AddOrderGive()
        {
            CloudDataEntity _dbtable = new CloudDataEntity();
            DAOrderactpro _da = new DAOrderactpro();
            string _id = self.Get("id").Value;
            string _tablename = CheckTableName(self.Get("tablename").Value);
            string _tmtablesub = CheckTableName(self.Get("tmtablesub").Value);
            using (var _db = self.GetDbBase())
            {
                DbArray _orderAct = _db.Query("select * from " + _tablename + " where states=1", new object[0]);
                foreach (var _d in _orderAct)
                {
                    // AddGiveStylePro runs once per unit and at least once per row. So nums 3
                    // gives three calls, and nums 0 still gives one.
                    for (int i = 1; i <= Math.Max(1, _d.GetInt32("nums")); i++)//表判断不允许为null
                    {
                        _da.AddGiveStylePro(_db, _tablename, _id, self.Params.UserName, self.GetDate, _d.GetString("clothing_id"));
                    }
                }
                //计算赠品总额
                BLRefreshSummary _br = new BLRefreshSummary();
                _br.RefreshOrderFooter(_db, _id);

                DbArray _dbarray = _db.Query("select * from " + _tmtablesub, null);
                _dbtable.Data = JsonHelper.AsJson<DbArray>(_dbarray);
            }
            return _dbtable;
        }

        /// <summary>
        /// Allows only word characters, #, dots and square brackets. For example, "#tmp_give" or
        /// "[dbo].[t1]" pass, while "a b" fails on the space. A failing or null name is reported
        /// through ShowRaiseMessage, and the name is returned unchanged.
        /// </summary>
        private string CheckTableName(string name)
        {
            if (name == null || !System.Text.RegularExpressions.Regex.IsMatch(name, @"^[#\w\.\[\]]+$"))
            {
                self.ShowRaiseMessage("无效的表名！");
            }
            return name;
        }
    }
}
