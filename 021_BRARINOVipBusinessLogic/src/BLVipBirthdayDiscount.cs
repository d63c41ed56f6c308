/*
 * Serves the API operations for a member birthday discount bill: a header with date range, comment
 * and style-type flag, child lists of card types and styles, and per-row discount counts. Each
 * operation opens its own database handle, reads parameters from self and passes storage work to
 * DAVipBirthdayDiscount. Operations that change the header or delete card types first call
 * proc_check_edit, which reports a message when the bill is missing or its chk_sure is above 0.
 * Within EditStates, chk_sure moves among 0, 1 and 2. Moving to 2 runs SyncIntoData and state 4
 * runs DeleteSyncIntoData, each in one transaction with the status update.
 */
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using BRARINO.Vip.DataAccess;
using Cloud.Public.DataAccess.system;

namespace BRARINO.Vip.BusinessLogic
{
    /// <summary>
    /// 会员生日优惠，提供了对用于生成会员件数优惠方案的服务，该方案将按会员生日的整月从系会员卡数据中生成会员件数优惠方案数据。
    /// </summary>
    [ApiAttr("业务管理-会员管理-会员生日优惠业务")]
    public class BLVipBirthdayDiscount : BaseBusiness
    {

        #region 基本查询

        /// <summary>
        /// 分页查询.按关键词
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.vipuser.birthdaydis.page.get", "分页查询会员生日优惠件数方案")]
        public CloudDataEntity PageQuery()
        {
            var ret = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var vipdiss = new DAVipBirthdayDiscount();
                var page = new DbPageTable();
                // The page index comes from the request, while the full parameter set is handed to
                // the data layer as the query conditions.
                page.PageIndex = self.Get("pageindex").ToInt32();
                // The data layer returns the filled page, which replaces the local object; its
                // RecordCount is copied beside the data so the client gets both rows and count.
                page = vipdiss.PageQuery(db, page, self.Params);
                ret.Data = page.ToJson();
                ret.RecordCount = page.RecordCount;
            }
            return ret;
        }

        /// <summary>
        /// 添加会员生日件数优惠方案.
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.vipuser.birthdaydis.item.add", "新增")]
        public CloudDataEntity Add()
        {
            var ret = new CloudDataEntity();
            var request = self.GetDbObject;
            using (var db = self.GetDbBase())
            {
                var formBill = new DASystemFormBill();
                // The bill code is produced by the system form-bill numbering for table
                // u_vipbirthdaydis, keyed by the current user and the "TB" argument.
                var code = formBill.GetCode(db,"u_vipbirthdaydis",self.UserId,"TB");
                // A new bill starts with chk_sure, sure, status and guid at 0, so proc_check_edit
                // lets it be edited and only EditStates state 1 can audit it. s_style_type starts
                // at 0, so the style check in EditStates is skipped until Edit sets it.
                var table = new
                {
                    id = self.NewId,
                    guid = 0,
                    code = code,
                    chk_sure = 0,
                    begdate = request.GetValue("begdate"),
                    enddate = request.GetValue("enddate"),
                    comment = request.GetValue("comment"),
                    s_style_type=0,
                    sure = 0,
                    status = 0,
                    adddate = self.GetDate,
                    adduser = self.UserId,
                    addname = self.UserName
                };
                var vipdiss = new DAVipBirthdayDiscount();
                vipdiss.Add(db, table);
                // Only the new id and code go back, so the client can add card types and styles to
                // the bill with that id.
                var result = new DbObject();
                result.Add("id", table.id);
                result.Add("code", table.code);
                ret.Data = result.ToJson();
            }
            return ret;
        }

        /// <summary>
        /// 修改会员生日件数优惠方案.
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.vipuser.birthdaydis.item.edit", "编辑")]
        public CloudDataEntity Edit()
        {
            var ret = new CloudDataEntity();
            var request = self.GetDbObject;
            var id = self.Get("id").Value;
            
            // Every id-based operation here validates the id through CheckStringParams with the
            // label 单据编号, the flag true and the code 301.
            self.CheckStringParams("单据编号", id, true, 301);
            using (var db = self.GetDbBase())
            {
                // The audit check runs before the update, and the update writes only the listed
                // fields, leaving code, flags and creator fields as they were.
                proc_check_edit(db, id);
                // Unlike Add, s_style_type is taken from the request here. A nonzero value makes
                // auditing and posting require at least one style row.
                var table = new {
                    begdate = request.GetValue("begdate"),
                    enddate = request.GetValue("enddate"),
                    comment = request.GetValue("comment"),
                    s_style_type = request.GetValue("s_style_type"),
                    changename = self.UserName,
                    changedate = self.GetDate
                };
                var where = new
                {
                    id = id
                };
                var vipdiss = new DAVipBirthdayDiscount();
                vipdiss.Edit(db, table, where);
            }
            return ret;
        }

        /// <summary>
        /// 删除会员生日件数优惠方案.
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.vipuser.birthdaydis.item.del", "删除")]
        public void Delete()
        {
            var id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id, true, 301);
            using (var db = self.GetDbBase())
            {
             
                proc_check_edit(db,id);
                var vipdiss = new DAVipBirthdayDiscount();
                // Only the delete runs inside the transaction; the audit check before it reads
                // outside the transaction.
                db.BeginTransaction();
                vipdiss.Delete(db, id);
                db.Commit();
            }
        }

        /// <summary>
        /// 查询会员生日优惠件数方案
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.vipuser.birthdaydis.item.get", "查询会员生日优惠件数方案")]
        public CloudDataEntity GetData()
        {
            var ret = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);
                var vipdiss = new DAVipBirthdayDiscount();
                var result = vipdiss.GetData(db,id);
                ret.Data = result.ToJson();
            }
            return ret;
        }

        #endregion

        #region 卡类型相关方法.

        /// <summary>
        /// 查询子表（卡类型）.
        /// </summary>
        [ApiAttr("business.vipuser.birthdaydis.viptype.item.get", "查询卡类型")]
        public CloudDataEntity GetVipType()
        {
            var ret = new CloudDataEntity();
            var id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id, true, 301);
            using (var db = self.GetDbBase())
            {
                var vipdiss = new DAVipBirthdayDiscount();
                // Card types are read in one call by bill id, without the paging used for styles.
                var result = vipdiss.QuerySubVipType(db, id);
                ret.Data = result.ToJson();
            }
            return ret;
        }

        /// <summary>
        ///添加卡类型（有卡类型才允许生成后台数据）.不会马上生成后台数据，需要今日调用“ 审核登帐”接口。
        /// </summary>
        [ApiAttr("business.vipuser.birthdaydis.viptype.add", "添加卡类型")]
        public void AddVipType()
        {
            var id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id, true, 301);
            using (var db = self.GetDbBase())
            {
                var vipdiss = new DAVipBirthdayDiscount();
                // The whole request parameter set goes to the data layer, which reads the card
                // types from it. Generated data changes only when the bill is posted through
                // EditStates state 2.
                vipdiss.AddVipType(db, id, self.Params);
            }
        }

        /// <summary>
        ///删除卡类型，不会马上删除后台数据，需要今日调用“ 审核登帐”接口。
        /// </summary>
        [ApiAttr("business.vipuser.birthdaydis.viptype.item.del", "删除卡类型")]
        public void DelTypeItem()
        {
            var id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id, true, 301);
            using (var db = self.GetDbBase())
            {
                // The audit check is given the request's code parameter while DelType below is
                // given id, so the client must send both.
                proc_check_edit(db,self.Get("code").Value);
                var vipdiss = new DAVipBirthdayDiscount();
                db.BeginTransaction();
                vipdiss.DelType(db, id);
                db.Commit();
            }
        }

        #endregion

        #region 款式相关方法.

        /// <summary>
        /// 树形查询款式.
        /// </summary>
        [ApiAttr("business.vipuser.birthdaydis.style.item.get", "查询款式")]
        public CloudDataEntity GetStyle()
        {
            var ret = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);
                var vipdiss = new DAVipBirthdayDiscount();
                var page = new DbPageTable();
                page.PageIndex = self.Get("pageindex").ToInt32();
                // Styles of the bill are fetched one page at a time, with pageindex choosing the
                // page and RecordCount returned for the pager.
                page = vipdiss.PageQuerySubStyle(db, page, id);
                ret.Data = page.ToJson();
                ret.RecordCount = page.RecordCount;
            }
            return ret;
        }

        /// <summary>
        ///添加款式（有款式才允许生成后台数据,如果款式类型为不区分款式的不允许调用该分法）.
        ///不会马上生成后台数据，需要今日调用“ 审核登帐”接口。
        /// 提交 json：
        /// {
        ///   "list":[
        ///          {
        ///          "category":category',
        ///          "ladder":'ladder',
        ///          "brand":'brand',
        ///          "sex":'sex',
        ///          "syear":'syear',
        ///          "sclass":'sclass',
        ///          "sband":'sband'}
        ///          ]
        /// }\
        /// </summary>
        [ApiAttr("business.vipuser.birthdaydis.style.add", "添加款式")]
        public void AddStyle()
        {
            var id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id, true, 301);
            using (var db = self.GetDbBase())
            {
                var vipdiss = new DAVipBirthdayDiscount();
                // The parameter set carries the list of style filter objects shown in the summary
                // above, and it is passed through unchanged.
                vipdiss.AddStyle(db, id, self.Params);
            }
        }

        /// <summary>
        ///删除款式，不会马上删除后台数据，需要今日调用“ 审核登帐”接口。
        /// </summary>
        [ApiAttr("business.vipuser.birthdaydis.style.del", "移除款式")]
        public void DelStyle()
        {
            var id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id, true, 301);
            using (var db = self.GetDbBase())
            {
                var vipdiss = new DAVipBirthdayDiscount();
                // As with AddStyle, the parameters select which style rows are removed from the
                // bill with this id.
                vipdiss.DelStyle(db, id, self.Params);
            }
        }

        #endregion

        #region 面向后台生成数据.

        /// <summary>
        /// 调整优惠件数.
        /// </summary>
        [ApiAttr("business.vipuser.birthdaydis.nums.edit", "调整优惠件数")]
        public void EditNums()
        {
            var id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id, true, 301);
            var val = self.Get("val").AsInt32;
            // Zero is accepted and negatives are reported before any database handle is opened.
            if (val < 0)
            {
                self.ShowRaiseMessage("值不允许小于零！");
            }
            using (var db = self.GetDbBase())
            {
                var vipdiss = new DAVipBirthdayDiscount();
                // The single-row adjustment writes val for the given id.
                vipdiss.EditNums(db, id, val);
            }
        }

        /// <summary>
        /// 批量调整优惠件数。
        /// </summary>
        [ApiAttr("business.vipuser.birthdaydis.nums.bath", "批量调整优惠件数")]
        public void BathEditNums()
        {
            var id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id, true, 301);
            var val = self.Get("val").AsInt32;
            if (val < 0)
            {
                self.ShowRaiseMessage("值不允许小于零！");
            }
            using (var db = self.GetDbBase())
            {
                var vipdiss = new DAVipBirthdayDiscount();
                // The batch form sends the same checked val and id to BathEditNums instead of
                // EditNums.
                vipdiss.BathEditNums(db, id, val);
            }
        }

        /// <summary>
        /// 审核。
        /// </summary>
        [ApiAttr("business.vipuser.birthdaydis.states.edit", "审核登帐")]
        public void EditStates()
        {
            var request = self.GetDbObject;
            // Unlike the other operations, id is read from the JSON body through GetDbObject.
            var id = request.GetString("id");
            self.CheckStringParams("单据编号", id, true, 301);
            using (var db = self.GetDbBase())
            {
                var dal = new DAVipBirthdayDiscount();
                // The row is loaded once, so every flag checked below reflects the state before
                // this call.
                var obj = dal.getItem(db, id);
                if (obj.IsEmpty())
                {
                    self.ShowRaiseMessage("单据不存在，不允许此操作！");
                }
                var states = request.GetInt32("states");
                // In this method chk_sure is set only to 0, 1 or 2, so > 0 means audited whether
                // or not posted.
                var chk_sure = obj.GetInt32("chk_sure") > 0;
                var sure = obj.GetInt32("sure") > 0;
                // Guard rules: state 1 needs chk_sure 0, and states 2 and 3 need chk_sure above 0
                // and sure at 0. For example, a bill with chk_sure 1 and sure 0 passes every guard
                // for states 2 and 3.
                if (states == 1 & chk_sure)
                {
                    self.ShowRaiseMessage("单据已审核，不允许此操作！");
                }
                if (states == 2 & !chk_sure)
                {
                    self.ShowRaiseMessage("单据没有审核，不允许此操作！");
                }
                if (states == 2 & sure)
                {
                    self.ShowRaiseMessage("单据已登帐，不允许此操作！");
                }
                if (states == 3 & sure)
                {
                    self.ShowRaiseMessage("单据已登帐，不允许此操作！");
                }
                if (states == 3 & !chk_sure)
                {
                    self.ShowRaiseMessage("单据没有审核，不允许此操作！");
                }
                // states 1 audits, 2 posts, 3 withdraws the audit and 4 withdraws the posting; any
                // other value reaches default and changes nothing.
                switch (states)
                {
                    case 1:
                        // Auditing needs at least one card type, and needs style rows only when
                        // s_style_type is nonzero.
                        if (!dal.ExistsType(db, id))
                        {
                            self.ShowRaiseMessage("没有设置卡类型，不允许此操作！");
                        }
                        if (obj.GetInt32("s_style_type") != 0)
                        {
                            if (!dal.ExistsStyle(db, id))
                            {
                                self.ShowRaiseMessage("没有设置款式，不允许此操作！");
                            }
                        }
                        // guid is set to 1 together with chk_sure; state 3 and state 4 put it back
                        // to 0.
                        var table1 = new
                        {
                            chk_sure =1,
                            guid = 1,
                            changeuser = self.UserId,
                            changedate = self.GetDate,
                            changename = self.UserName
                        };
                        dal.Edit(db, table1, new { id = id});
                        break;
                    case 2://审核登账
                        if (!dal.ExistsType(db, id))
                        {
                            self.ShowRaiseMessage("没有设置卡类型，不允许此操作！");
                        }
                        if (obj.GetInt32("s_style_type") != 0)
                        {
                            if (!dal.ExistsStyle(db, id))
                            {
                                self.ShowRaiseMessage("没有设置款式，不允许此操作！");
                            }
                        }
                        var table2 = new
                        {
                            chk_sure = 2,
                            guid = 1,
                            changeuser = self.UserId,
                            changedate = self.GetDate,
                            changename = self.UserName
                        };
                        // The status update and SyncIntoData share one transaction and are
                        // committed together.
                        db.BeginTransaction();
                        dal.Edit(db, table2, new { id = id });
                        dal.SyncIntoData(db, id, self.UserName);
                        db.Commit();

                        break;
                    case 3:
                        //弃审
                        var table3 = new
                        {
                            chk_sure = 0,
                            guid = 0,
                            changeuser = self.UserId,
                            changename = self.UserName
                        };
                        dal.Edit(db, table3, new { id = id });
                        break;
                    case 4:
                        //弃审登账
                        if (obj.GetInt32("chk_sure") != 2)
                        {
                            self.ShowRaiseMessage("单据没有登帐，不允许此操作！");
                        }
                        var table4 = new
                        {
                            chk_sure = 1,
                            guid = 0,
                            changeuser = self.UserId,
                            changename = self.UserName
                        };
                        db.BeginTransaction();
                        dal.Edit(db, table4, new { id = id });
                        dal.DeleteSyncIntoData(db, id);
                        db.Commit();

                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// 异步同步到后台系统数据内.
        /// </summary>
        [ApiAttr("business.vipuser.birthdaydis.async.add", "异步生成后台数据")]
        public void AysncIntoBirthdaydis()
        {
            using (var db = self.GetDbBase())
            {
                var id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);
                var dal = new DAVipBirthdayDiscount();
                // Runs SyncIntoData directly for the id, with no status checks and no transaction,
                // and leaves chk_sure unchanged.
                dal.SyncIntoData(db, id, self.UserName);
            }
        }

        #endregion

        #region 业务检查.
        /// <summary>
        /// Loads the bill by id and reports a message when it is missing or when chk_sure is above
        /// 0. Callers run it before they change anything.
        /// </summary>
        private void proc_check_edit(DbBase db,string id)
        {
            //是否已经审核.
            var dal = new DAVipBirthdayDiscount();
            var obj = dal.getItem(db, id);
            if (obj.IsEmpty())
            {
                self.ShowRaiseMessage("单据不存在，不允许此操作！");
            }
            if(obj.GetInt32("chk_sure") > 0)
            {
                self.ShowRaiseMessage("单据已审核，不允许编辑！");
            }
        }
        #endregion
    }
}
