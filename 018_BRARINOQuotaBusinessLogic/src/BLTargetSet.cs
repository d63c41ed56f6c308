/*
 * Exposes the monthly salesperson-target endpoints, each tagged with a dotted ApiAttr name. They
 * cover target bill headers, their depot and target detail rows, state changes, discount-parameter
 * settings, per-depot daily targets and per-employee daily targets, and reports. Every handler
 * follows one pattern: it opens a DbBase from self.GetDbBase in a using block and reads input from
 * self.Get, self.GetDbObject or self.Params. It then checks required values with
 * CheckStringParams, delegates to a fresh DATargetSet and returns a CloudDataEntity whose Data is
 * serialized JSON or empty. Handlers that change several rows wrap the call in
 * BeginTransaction/Commit. A bill is created first, then depots are added before targets can be
 * read, and approving or revoking it writes or removes target data.
 */
using System;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess;
using BRARINO.Quota.DataAccess;
using Cloud.Public.DataAccess.system;

namespace BRARINO.Quota.BusinessLogic
{
    /// <summary>
    /// 营业员目标
    /// </summary>
    [ApiAttr("营业员目标")]
    public class BLTargetSet : BaseBusiness
    {
        #region business.month.targetset.item.get  按月设置营业员目标
        /// <summary>
        /// business.month.targetset.item.get 按月设置营业员目标
        /// </summary>
        [ApiAttr("business.month.targetset.item.get", "查询按月设置营业员目标")]
        public CloudDataEntity GetTargetSetByMonth()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                // The paging object goes into the query carrying the requested page index.
                // RecordCount is read from this same object after the query, so the query call is
                // expected to fill it in.
                DbPageTable pagetable = new DbPageTable();

                DATargetSet da = new DATargetSet();
                // Only the page index is set here; no page size is assigned in this handler.
                pagetable.PageIndex = self.Get("pageindex").ToInt32();
                // All request parameters are passed as the filter. This getter serializes with
                // ToJson, while the other getters in this class use ModelToJson.
                result.Data = da.GetTargetSetByMonth(db, pagetable, self.Params).ToJson();
                // Copied after the query so the client receives the total row count for paging
                // together with the current page of rows.
                result.RecordCount = pagetable.RecordCount;
            }
            return result; 
        }
        #endregion

        #region business.month.targetset.type.get  查询目标类别
        /// <summary>
        /// business.month.targetset.type.get 查询目标类别
        /// </summary>
        [ApiAttr("business.month.targetset.type.get", "查询目标类别")]
        public CloudDataEntity GetTargetSetType()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DATargetSet da = new DATargetSet();
                // No value is validated here; the full parameter set goes straight to the type
                // lookup.
                result.Data = da.GetTargetSetType(db, self.Params).ModelToJson();
            }
            return result;
        }
        #endregion
 
        #region business.month.targetset.dptsub.get 查询目标店铺明细
        /// <summary>
        /// business.month.targetset.dptsub.get 查询目标店铺明细
        /// </summary>
        [ApiAttr("business.month.targetset.dptsub.get", "查询目标店铺明细")]
        public CloudDataEntity GetTargetSetByMonthDepotSub()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DATargetSet da = new DATargetSet();
                // The bill number comes from the query value "code" and is checked before any
                // data-layer call. A request without it never reaches GetTargetSetByMonthDepotSub.
                string code = self.Get("code").Value;

                self.CheckStringParams("单据编号", code, true, 301);
                result.Data = da.GetTargetSetByMonthDepotSub(db, code).ModelToJson();
            }
            return result;
        }
        #endregion

        #region business.month.targetset.sub.get   查询目标明细
        /// <summary>
        /// business.month.targetset.sub.get 查询目标明细
        /// </summary>
        [ApiAttr("business.month.targetset.sub.get", "查询目标明细")]
        public CloudDataEntity GetTargetSetByMonthSub()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DbPageTable pagetable = new DbPageTable();
                DATargetSet da = new DATargetSet();
                string code = self.Get("code").Value;
                // depot_id is read but not passed to CheckStringParams, so it reaches
                // GetTargetSetByMonthSub as whatever the request held. Only code is required.
                string depot_id = self.Get("depot_id").Value;
                self.CheckStringParams("单据编号", code, true, 301);

                // Returns target detail rows for the bill, narrowed by depot_id as the data layer
                // sees fit; the paging object above is not passed in.
                result.Data = da.GetTargetSetByMonthSub(db, code, depot_id).ModelToJson();

            }
            return result;
        }
        #endregion

        #region business.month.targetset.item.add  添加按月设置营业员目标
        /// <summary>
        /// business.month.targetset.item.add 添加按月设置营业员目标
        /// </summary>
        [ApiAttr("business.month.targetset.item.add", "添加按月设置营业员目标")]
        public CloudDataEntity AddTargetSetByMonth()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DATargetSet da = new DATargetSet();
                DbObject val = self.GetDbObject;
                DASystemFormBill systemformbill = new DASystemFormBill();
                // The new record id is generated first because the bill-number generator below
                // takes it as an argument.
                string id = self.NewId;
                // The bill number comes from DASystemFormBill for form type fmTargetSet, keyed by
                // the current user id and the new record id. The header therefore gets both an
                // internal id and a separate readable code.
                string code = systemformbill.GetID(db, EnumFormType.fmTargetSet, self.UserId, id);
                // New headers always start with state, check_state, sure_rule_id and sure_state at
                // 0. The business fields come from the request body, and the creation stamp comes
                // from the current date and user name.
                var m = new
                {
                    id = id,
                    state = 0,
                    code = code,
                    bill = val.GetValue("bill"),//单据类型
                    selltype = val.GetValue("selltype"),//内外部销售
                    salestype = val.GetValue("salestype"),//销售类型
                    check_state = 0,
                    set_year = val.GetValue("set_year"),
                    set_date = val.GetValue("set_date"),
                    comment = val.GetValue("comment"),
                    sure_rule_id = 0,
                    sure_state = 0,
                    create_time = self.GetDate,
                    creator = self.UserName
                };

                // Both checks run after the model is built but before da.Add. If the id or the
                // generated code is empty, nothing is inserted.
                self.CheckStringParams("id", m.id, true, 301);
                self.CheckStringParams("单据编号", code, true, 301);
                da.Add(db, m);
                // The inserted model, including the generated id and code, is returned so the
                // client can use them in later detail and state calls.
                result.Data = m.ModelToJson();
            }
            return result;

        }
        #endregion

        #region business.month.targetset.item.edit  修改按月设置营业员目标
        /// <summary>
        /// business.month.targetset.item.edit 修改按月设置营业员目标
        /// </summary>
        [ApiAttr("business.month.targetset.item.edit", "修改按月设置营业员目标")]
        public CloudDataEntity EditTargetSetByMonth()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DATargetSet da = new DATargetSet();

                // The bill is addressed by the request value "id", held in a variable named code,
                // and passed to Edit as the key.
                string code = self.Get("id").Value;
                DbObject val = self.GetDbObject;

                // Only the editable business fields and the modification stamp are in this model.
                // State, code and creation fields are not part of it.
                var m = new
                {
                    bill = val.GetValue("bill"),//单据类型
                    selltype = val.GetValue("selltype"),//内外部销售
                    salestype = val.GetValue("salestype"),//销售类型
                    set_year = val.GetValue("set_year"),
                    set_date = val.GetValue("set_date"),
                    comment = val.GetValue("comment"),
                    modify_time = self.GetDate,
                    modifier = self.UserName
                };
                self.CheckStringParams("单据编号", code, true, 301);

                // Nothing is placed in result.Data, so a successful edit returns an empty entity.
                da.Edit(db, m, code);
            }
            return result;
        }
        #endregion

        #region business.month.targetset.dptsub.save //添加店铺明细
        /// <summary>
        /// business.month.targetset.dptsub.save 添加店铺明细
        /// </summary>
        [ApiAttr("business.month.targetset.dptsub.save", "添加店铺明细")]
        public CloudDataEntity SaveDepotSub()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DATargetSet da = new DATargetSet();
                string code = self.Get("code").Value;
                // The bill number is required. The depot rows to add are taken from the full
                // parameter set passed next.
                self.CheckStringParams("单据编号", code, true, 301);                
                // Unlike RemoveDepotSub, this call is not wrapped in BeginTransaction/Commit in
                // this handler.
                da.SaveDepotSub(db, code, self.Params);
            }
            return result;
        }
        #endregion

        #region business.month.targetset.dptsub.remove //移除店铺明细
        /// <summary>
        /// business.month.targetset.dptsub.remove 移除店铺明细
        /// </summary>
        [ApiAttr("business.month.targetset.dptsub.remove", "移除店铺明细")]
        public CloudDataEntity RemoveDepotSub()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DATargetSet da = new DATargetSet();
                string code = self.Get("code").Value;
                self.CheckStringParams("单据编号", code, true, 301);
                // The removal runs inside a transaction so all of its database steps commit
                // together at Commit.
                db.BeginTransaction();
                da.RemoveDepotSub(db, code, self.Params);
                db.Commit();
            }
            return result;
        }
        #endregion

        #region business.month.targetset.sub.save //保存目标明细
        /// <summary>
        /// business.month.targetset.sub.save 保存目标明细
        /// </summary>
        [ApiAttr("business.month.targetset.sub.save", "保存目标明细")]
        public CloudDataEntity SaveSub()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DATargetSet da = new DATargetSet();
                DbObject val = self.GetDbObject;
                // id, code and depot_id come from query values through self.Get, while the target
                // figures come from the body object. The figures are tar_type plus twelve numbered
                // base/over pairs. Creation and modification stamps are both filled with the same
                // time and user.
                var m = new
                {
                    id = self.Get("id").Value,
                    code = self.Get("code").Value,
                    depot_id = self.Get("depot_id").Value,
                    tar_type = val.GetValue("tar_type"),
                    base1 = val.GetValue("base1"),
                    over1 = val.GetValue("over1"),
                    base2 = val.GetValue("base2"),
                    over2 = val.GetValue("over2"),
                    base3 = val.GetValue("base3"),
                    over3 = val.GetValue("over3"),
                    base4 = val.GetValue("base4"),
                    over4 = val.GetValue("over4"),
                    base5 = val.GetValue("base5"),
                    over5 = val.GetValue("over5"),
                    base6 = val.GetValue("base6"),
                    over6 = val.GetValue("over6"),
                    base7 = val.GetValue("base7"),
                    over7 = val.GetValue("over7"),
                    base8 = val.GetValue("base8"),
                    over8 = val.GetValue("over8"),
                    base9 = val.GetValue("base9"),
                    over9 = val.GetValue("over9"),
                    base10 = val.GetValue("base10"),
                    over10 = val.GetValue("over10"),
                    base11 = val.GetValue("base11"),
                    over11 = val.GetValue("over11"),
                    base12 = val.GetValue("base12"),
                    over12 = val.GetValue("over12"),
                    modify_time = self.GetDate,
                    modifier = self.UserName,
                    create_time=self.GetDate,
                    creator = self.UserName
                };
                // code and depot_id are required, but id is not checked, so SaveSub may receive an
                // empty id.
                self.CheckStringParams("单据编号", m.code, true, 301);
                self.CheckStringParams("店铺编号", m.depot_id, true, 301);
                da.SaveSub(db, m);
            }
            return result;
        }
        #endregion

        #region business.month.targetset.item.del 删除目标
        /// <summary>
        /// business.month.targetset.item.del 删除目标
        /// </summary>
        [ApiAttr("business.month.targetset.item.del", "删除目标")]
        public void DeleteTargetSetByMonth()
        {
            using (DbBase db = self.GetDbBase())
            {
                // The bill to delete is addressed by the request value "id", although the check
                // labels it as the bill number.
                string code = self.Get("id").Value;
                self.CheckStringParams("单据编号", code, true, 301);
                DATargetSet da = new DATargetSet();
                // The delete runs in a transaction, so its database steps commit together.
                db.BeginTransaction();
                da.Delete(db, code);
                db.Commit();
            }
        }
        #endregion

        #region business.month.targetset.depot.del 删除店铺明细
        /// <summary>
        /// business.month.targetset.depot.del 删除店铺明细
        /// </summary>
        [ApiAttr("business.month.targetset.depot.del", "删除店铺明细")]
        public void DeleteDepotSub()
        {
            using (DbBase db = self.GetDbBase())
            {
                // id is only checked for presence. DeleteDepotSub receives the whole parameter set
                // rather than this variable.
                string id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);
                DATargetSet da = new DATargetSet();
                db.BeginTransaction();
                da.DeleteDepotSub(db, self.Params);
                db.Commit();
            }          
        }
        #endregion

        #region business.month.targetset.sub.del 删除目标明细
        /// <summary>
        /// business.month.targetset.sub.del 删除目标明细
        /// </summary>
        [ApiAttr("business.month.targetset.sub.del", "删除目标明细")]
        public void DeleteTargetSetByMonthSub()
        {
            using (DbBase db = self.GetDbBase())
            {
                string id = self.Get("id").Value;
                // Here id identifies a single target detail row, not a bill header.
                self.CheckStringParams("单据明细编号", id, true, 301);
                DATargetSet da = new DATargetSet();      
                db.BeginTransaction();
                da.DeleteSub(db, id);
                db.Commit();
            }
        }
        #endregion

        #region business.month.targetset.states.edit 修改目标明细状态
        /// <summary>
        /// business.month.targetset.states.edit 修改目标明细状态
        /// </summary>
        [ApiAttr("business.month.targetset.states.edit", "修改目标明细状态")]
        public void EditTargetSetByMonthStates()
        {
            DATargetSet da = new DATargetSet();
            using (DbBase db = self.GetDbBase())
            {
                DbObject val = self.GetDbObject;
                // All four values come from the JSON body, not from query parameters.
                string id = val.GetString("id");
                DateTime date = val.GetDateTime("date");
                string comment = val.GetString("comment");
                int star = val.GetInt32("states");
                // The state code must pass CheckIntParams, and the bill id must pass
                // CheckStringParams, before the transaction is opened.
                self.CheckIntParams("状态", star, true, 301);
                self.CheckStringParams("单据编号", id, true, 301);
                db.BeginTransaction();
                // DSTargetSet is built from the same request parameters and does the approval-rule
                // work on the shared db connection, inside this handler's transaction.
                Cloud.DataService.BusinessLogic.DSTargetSet ds = new Cloud.DataService.BusinessLogic.DSTargetSet(self.Params);
                // The value of states selects the transition. For example, states=2 for bill X
                // runs Sure(db, X, date, comment) and then UpdateTargetSetData(db, X, UserName),
                // and both take effect only at Commit. Values 0 and any unlisted number make no
                // change before committing.
                switch (star)
                {
                    case 0:  //保存数据
                        break;
                    case 1:  //提交审核：检查审核
                        ds.ChkSure(db, id, date, comment);
                        break;
                    case 2:  //审核：检查审核+审核
                        // Approval comes first, then the bill's targets are written into the
                        // target table. If Sure throws, no target data is written.
                        ds.Sure(db, id, date, comment);
                        da.UpdateTargetSetData(db, id, self.UserName);//将目标数据序列化到目标表
                        break;
                    case 3: //撤消提交：撤销审核
                        ds.UnChksure(db, id);
                        break;
                    case 4: //撤消审核：撤销审核+撤销审核
                        // Mirrors case 2 in reverse: the approval is revoked, then the target data
                        // written at approval is deleted in the same transaction.
                        ds.Unsure(db, id);
                        da.DeleteTargetSetData(db, id);
                        break;
                    default:
                        break;
                }
                // Commit is reached only when no call above threw.
                db.Commit();
            }

        }
        #endregion

        #region business.month.targetset.sub.batch 批量调整目标明细
        /// <summary>
        /// business.month.targetset.sub.batch 批量调整目标明细
        /// </summary>
        [ApiAttr("business.month.targetset.sub.batch", "批量调整目标明细")]
        public void EditTargetSetBatch()
        {
            DATargetSet da = new DATargetSet();
            using (DbBase db = self.GetDbBase())
            {
                // The request body is read as an array of rows and passed with the parameters in a
                // single call. No transaction is opened in this handler.
                DbArray val = self.GetDbArray;
                da.EditTargetSetBatch(db, val, self.Params);
            }
        }
        #endregion

        #region business.month.targetset.item.read 读取目标明细
        /// <summary>
        /// business.month.targetset.item.read 读取目标明细
        /// </summary>
        [ApiAttr("business.month.targetset.item.read", "读取目标明细")]
        public void ReadTargetSet()
        {
            DATargetSet da = new DATargetSet();
            using (DbBase db = self.GetDbBase())
            {
                // The transaction is opened before the check. If the bill has no depots, the
                // exception leaves without reaching Commit.
                db.BeginTransaction();
                // Reading targets requires at least one depot on the bill; otherwise the user is
                // told to add a depot first.
                if (da.CheckTargetDepot(db, self.Params))
                {
                    da.ReadTargetSet(db, self.Params);
                }
                else
                {
                    throw new ResultException("请先添加店铺,再读取目标！");
                }
                db.Commit();
            }
        }
        #endregion

        #region business.month.targetset.param.get 查询款式目标类型折扣参数月份
        /// <summary>
        /// business.month.targetset.param.get  查询款式目标类型折扣参数月份
        /// </summary>
        [ApiAttr("business.month.targetset.param.get", "查询款式目标类型折扣参数月份")]
        public CloudDataEntity GetTargetParam()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DATargetSet da = new DATargetSet();
                result.Data = da.GetTargetParam(db, self.Params).ModelToJson();
                
            }
            return result;
        }
        #endregion

        #region business.month.targetset.paramsub.get 查询款式目标类型折扣参数明细
        /// <summary>
        /// business.month.targetset.paramsub.get  查询款式目标类型折扣参数明细
        /// </summary>
        [ApiAttr("business.month.targetset.paramsub.get", "查询款式目标类型折扣参数明细")]
        public CloudDataEntity GetTargetParamSub()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DATargetSet da = new DATargetSet();
                result.Data = da.GetTargetParamSub(db, self.Params).ModelToJson();

            }
            return result;
        }
        #endregion

        #region business.month.targetset.param.add 添加款式目标类型折扣参数
        /// <summary>
        /// business.month.targetset.param.add 添加款式目标类型折扣参数
        /// </summary>
        [ApiAttr("business.month.targetset.param.add", "添加款式目标类型折扣参数")]
        public CloudDataEntity AddTargetParam()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DATargetSet da = new DATargetSet();
                // Only one parameter header may exist per str_year and str_month pair. A duplicate
                // pair throws before anything is inserted.
                if (da.ChkeckTargetParam(db, self.Get("str_year").Value, self.Get("str_month").Value))
                {
                    throw new ResultException("已存在设置的年份！");
                }
                // creator stores the user id and creator_name stores the user name. Bill headers
                // above use the user name as creator instead.
                var m = new { id = self.NewId, str_year = self.Get("str_year").Value, str_month = self.Get("str_month").Value, create_time = self.GetDate, creator = self.UserId, creator_name = self.UserName };
                da.AddTargetParam(db, m);
            }
            return result;
        }
        #endregion
  
        #region business.month.targetset.paramsub.add 添加款式目标类型折扣参数明细
        /// <summary>
        /// business.month.targetset.paramsub.add 添加款式目标类型折扣参数明细
        /// </summary>
        [ApiAttr("business.month.targetset.paramsub.add", "添加款式目标类型折扣参数明细")]
        public CloudDataEntity AddTargetParamSub()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DbObject val = self.GetDbObject;
                DATargetSet da = new DATargetSet();
                // The parent header code comes from the query, while the discount range and rates
                // come from the body. beg_dis, end_dis, base_rate and over_rate are not
                // range-checked here.
                var m = new
                {
                    id = self.NewId, 
                    code = self.Get("code").Value,
                    tar_type = val.GetValue("tar_type"),
                    dis_desc = val.GetValue("dis_desc"),
                    beg_dis = val.GetValue("beg_dis"),
                    end_dis = val.GetValue("end_dis"),
                    base_rate = val.GetValue("base_rate"),
                    over_rate = val.GetValue("over_rate"),
                    create_time = self.GetDate,
                    creator = self.UserId,
                    creator_name = self.UserName
                };
                da.AddTargetParamSub(db, m);
            }
            return result;
        }
        #endregion

        #region business.month.targetset.param.edit 修改款式目标类型折扣参数明细
        /// <summary>
        /// business.month.targetset.param.edit 修改款式目标类型折扣参数明细
        /// </summary>
        [ApiAttr("business.month.targetset.param.edit", "修改款式目标类型折扣参数明细")]
        public CloudDataEntity EditTargetParamSub()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DbObject val = self.GetDbObject;
                DATargetSet da = new DATargetSet();
                // m holds the columns to update, and w, built from the body's id, selects the row
                // to update.
                var m = new
                {
                    tar_type = val.GetValue("tar_type"),
                    dis_desc = val.GetValue("dis_desc"),
                    beg_dis = val.GetValue("beg_dis"),
                    end_dis = val.GetValue("end_dis"),
                    base_rate = val.GetValue("base_rate"),
                    over_rate = val.GetValue("over_rate"),
                    modify_time = self.GetDate,
                    modifier_name = self.UserName
                };
                var w = new { id = val.GetString("id") };
                da.EditTargetParamSub(db, m, w);
            }
            return result;
        }
        #endregion
  
        #region business.month.targetset.param.del 删除款式目标类型折扣参数
        /// <summary>
        /// business.month.targetset.param.del 删除款式目标类型折扣参数
        /// </summary>
        [ApiAttr("business.month.targetset.param.del", "删除款式目标类型折扣参数")]
        public CloudDataEntity DeleteTargetParam()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DATargetSet da = new DATargetSet();
                // The id is passed without a CheckStringParams call, so an empty id reaches
                // DeleteTargetParam as is.
                da.DeleteTargetParam(db, self.Get("id").Value);
            }
            return result;
        }
        #endregion

        #region business.month.targetset.paramsub.del 删除款式目标类型折扣参数明细
        /// <summary>
        /// business.month.targetset.paramsub.del 删除款式目标类型折扣参数明细
        /// </summary>
        [ApiAttr("business.month.targetset.paramsub.del", "删除款式目标类型折扣参数明细")]
        public CloudDataEntity DeleteTargetParamSub()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DATargetSet da = new DATargetSet();
                // Same as the header delete: the detail id is passed through unchecked.
                da.DeleteTargetParamSub(db, self.Get("id").Value);
            }
            return result;
        }
        #endregion


        #region business.month.targetset.paramtype.get 获取款式目标类型
        /// <summary>
        /// business.month.targetset.paramtype.get 获取款式目标类型
        /// </summary>
        [ApiAttr("business.month.targetset.paramtype.get", "获取款式目标类型")]
        public CloudDataEntity GetTargetParamType()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DATargetSet da = new DATargetSet();
                // Looks up style target types for the given id.
                result.Data = da.GetTargetParamType(db, self.Get("id").Value).ModelToJson();
            }
            return result;
        }
        #endregion



        #region business.month.dpttarget.sum.get  SUMmary 获取店铺按天总目标


        /// <summary>
        /// business.month.dpttarget.sum.get SUMmary 获取店铺按天总目标
        /// </summary>
        [ApiAttr("business.month.dpttarget.sum.get", "获取店铺按天总目标")]
        public CloudDataEntity GetDptSumTarget()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DbPageTable pagetable = new DbPageTable();
                DATargetSet da = new DATargetSet();
                // Returns the depot daily-target summary for the request filters. The paging
                // object above is not passed to the query.
                result.Data = da.GetDptSumTarget(db, self.Params).ModelToJson();
            }
            return result; 
        }
        #endregion

        #region business.month.dpttarget.item.get 获取店铺按天目标
        /// <summary>
        /// business.month.dpttarget.item.get 获取店铺按天目标
        /// </summary>
        [ApiAttr("business.month.dpttarget.item.get", "获取店铺按天目标")]
        public CloudDataEntity GetDptTarget()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DbPageTable pagetable = new DbPageTable();
                DATargetSet da = new DATargetSet();
                // Returns per-day depot targets for the request filters.
                result.Data = da.GetDptTarget(db, self.Params).ModelToJson();
            }
            return result; 
        }
        #endregion

        #region business.month.dpttargetemp.item.get 获取店铺按天营业员目标
        /// <summary>
        /// business.month.dpttargetemp.item.get 获取店铺按天营业员目标
        /// </summary>
        [ApiAttr("business.month.dpttargetemp.item.get", "获取店铺按天营业员目标")]
        public CloudDataEntity GetDptTargetEmp()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DbPageTable pagetable = new DbPageTable();
                DATargetSet da = new DATargetSet();
                // Returns per-day salesperson targets within the depot for the request filters.
                result.Data = da.GetDptTargetEmp(db, self.Params).ModelToJson();
            }
            return result; 
        }
        #endregion

        #region business.month.dpttarget.item.check 检查是否初始化店铺目标
        /// <summary>
        /// business.month.dpttarget.item.check 检查是否初始化店铺目标
        /// </summary>
        [ApiAttr("business.month.dpttarget.item.check", "检查是否初始化店铺目标")]
        public CloudDataEntity CheckDptTarget()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DbPageTable pagetable = new DbPageTable();
                DATargetSet da = new DATargetSet();
                // The check result is converted with ToString rather than serialized as JSON, so
                // the client receives its plain text form.
                result.Data = da.CheckDptTarget(db, self.Params).ToString();
            }
            return result; 
        }
        #endregion

        #region business.month.dpttarget.item.initial 初始化店铺目标
        /// <summary>
        /// business.month.dpttarget.item.initial 初始化店铺目标
        /// </summary>
        [ApiAttr("business.month.dpttarget.item.initial", "初始化店铺目标")]
        public CloudDataEntity InitialDptTarget()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DbPageTable pagetable = new DbPageTable();
                // Both initialization paths run in one transaction, so a failure in either step
                // leaves nothing committed.
                db.BeginTransaction();
                DATargetSet da = new DATargetSet();
                // The comparison is exact and case-sensitive. Only "dpt" initializes depot targets
                // and then employee targets, in that order. Any other value, including a missing
                // one, initializes employee targets by day only.
                if (self.Get("type").Value == "dpt")
                {
                    da.InitialDptTarget(db, self.Params);
                    da.InitialEmpTarget(db, self.Params);
                }
                else
                {
                    da.InitialEmpByDayTarget(db, self.Params); 
                }
                
                db.Commit();
            }
            return result; 
        }
        #endregion

        #region business.month.dpttarget.empdaynums.initial  初始化店铺目标按营业员天数
        /// <summary>
        /// business.month.dpttarget.empdaynums.initial 初始化店铺目标按营业员天数
        /// </summary>
        [ApiAttr("business.month.dpttarget.empdaynums.initial", "初始化店铺目标按营业员天数")]
        public CloudDataEntity InitialDptTargetByEmpDayNums()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DbPageTable pagetable = new DbPageTable();
                DATargetSet da = new DATargetSet();
                // Runs without BeginTransaction/Commit in this handler.
                da.InitialDptTargetByEmpDayNums(db, self.Params);
            }
            return result; 
        }
        #endregion

        #region business.month.dpttarget.item.edit 修改店铺目标
        /// <summary>
        /// business.month.dpttarget.item.edit 修改店铺目标
        /// </summary>
        [ApiAttr("business.month.dpttarget.item.edit", "修改店铺目标")]
        public CloudDataEntity EditDptTarget()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DbPageTable pagetable = new DbPageTable();
                DATargetSet da = new DATargetSet();
                // Passes the full parameter set to update depot daily targets; no transaction is
                // opened here.
                da.EditDptTarget(db, self.Params);
            }
            return result; 
        }
        #endregion

        #region business.month.dpttargetemp.item.edit 修改店铺营业员目标
        /// <summary>
        /// business.month.dpttargetemp.item.edit 修改店铺营业员目标
        /// </summary>
        [ApiAttr("business.month.dpttargetemp.item.edit", "修改店铺营业员目标")]
        public CloudDataEntity EditDptTargetEmp()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DbPageTable pagetable = new DbPageTable();
                DATargetSet da = new DATargetSet();
                // Same pattern as EditDptTarget, applied to salesperson targets.
                da.EditDptTargetEmp(db, self.Params);
            }
            return result; 
        }
        #endregion

        #region business.month.targetsetemp.sub.del 删除店铺营业员目标
        /// <summary>
        /// business.month.targetsetemp.sub.del 删除店铺营业员目标
        /// </summary>
        [ApiAttr("business.month.targetsetemp.sub.del", "删除店铺营业员目标")]
        public CloudDataEntity DeleteDptTargetEmp()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DbPageTable pagetable = new DbPageTable();
                // The delete is wrapped in a transaction so its steps commit together.
                db.BeginTransaction();
                DATargetSet da = new DATargetSet();
                da.DeleteDptTargetEmp(db, self.Params);
                db.Commit();
            }
            return result; 
        }
        #endregion

        #region business.month.targetset.employe.get 获取店铺营业员
        /// <summary>
        /// business.month.targetset.employe.get 获取店铺营业员
        /// </summary>
        [ApiAttr("business.month.targetset.employe.get", "获取店铺营业员")]
        public CloudDataEntity GetDptEmploye()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DATargetSet da = new DATargetSet();
                result.Data = da.GetDptEmploye(db, self.Params).ModelToJson();
            }

            return result;
        }
        #endregion

        #region business.month.dpttargetemp.item.add  添加店铺营业员目标
        /// <summary>
        /// business.month.dpttargetemp.item.add 添加店铺营业员目标
        /// </summary>
        [ApiAttr("business.month.dpttargetemp.item.add", "添加店铺营业员目标")]
        public CloudDataEntity AddDptTargetEmp()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DbPageTable pagetable = new DbPageTable();
                db.BeginTransaction();
                DbObject val = self.GetDbObject;
                DATargetSet da = new DATargetSet();
                // depot_id comes from the session's Depot_Id, not from the request, so a
                // salesperson target is always created for the caller's own depot. New rows start
                // with states=1.
                var m = new
                {
                    id = self.NewId,
                    depot_id = self.Depot_Id,
                    employe_id = val.GetString("employe_id"),
                    set_year = val.GetString("set_year"),
                    set_month = val.GetString("set_month"),
                    tar_day = val.GetString("tar_day"),
                    states = 1,
                    create_time = self.GetDate,
                    creator = self.UserId,
                    creator_name = self.UserName
                };
                // Stops the insert when the session has no depot.
                self.CheckStringParams("店铺编号", m.depot_id, true, 301);
                // The header row is inserted first, and the detail rows are then added with the
                // header's new id as their parent key. Both writes share the transaction and
                // commit together.
                da.AddDptTargetEmp(db, m);
                da.AddDptTargetEmpSub(db, m.id, self.Params);
                db.Commit();
            }
            return result;
        }
        #endregion

        #region business.month.dpttargetemp.item.clear 清空店铺营业员目标
        /// <summary>
        /// business.month.dpttargetemp.item.clear 清空店铺营业员目标
        /// </summary>
        [ApiAttr("business.month.dpttargetemp.item.clear", "清空店铺营业员目标")]
        public void ClearDptTargetEmp()
        {
            using (DbBase db = self.GetDbBase())
            {
                DATargetSet da = new DATargetSet();
                // Clears salesperson targets using the request parameters. No transaction is
                // opened and nothing is returned.
                da.ClearDptTargetEmp(db, self.Params); 
            }
        }
        #endregion

        #region business.month.dpttargetemp.class.edit 添加店铺营业员班次
        /// <summary>
        /// business.month.dpttargetemp.class.edit 添加店铺营业员班次
        /// </summary>
        [ApiAttr("business.month.dpttargetemp.class.edit", "添加店铺营业员班次")]
        public CloudDataEntity EditDptTargetEmpClass()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DbPageTable pagetable = new DbPageTable();
                DATargetSet da = new DATargetSet();
                // Despite the "add" wording in the label, the whole parameter set goes to
                // EditDptTargetEmpClass as a single call.
                da.EditDptTargetEmpClass(db, self.Params); 
            }
            return result;
        }
        #endregion



        #region business.month.dpttarget.item.report 查询店铺目标报表
        /// <summary>
        /// business.month.dpttarget.item.report 查询店铺目标报表
        /// </summary>
        [ApiAttr("business.month.dpttarget.item.report", "查询店铺目标报表")]
        public CloudDataEntity GetDepotTargetReport()
        {
            CloudDataEntity result = new CloudDataEntity();
            DATargetSet da = new DATargetSet();
            using (DbBase db = self.GetDbBase())
            {
                // Depot target report rows are serialized straight from the data-layer result; the
                // DATargetSet is created before the connection is opened.
                result.Data = da.GetDepotTargetReport(db, self.Params).ModelToJson();
            }

            return result;
        }
        #endregion


        #region business.month.dpttargetemp.item.report 查询店铺营业员目标报表
        /// <summary>
        /// business.month.dpttargetemp.item.report 查询店铺营业员目标报表
        /// </summary>
        [ApiAttr("business.month.dpttargetemp.item.report", "查询店铺营业员目标报表")]
        public CloudDataEntity GetEmployeTargetSetReport()
        {
            CloudDataEntity result = new CloudDataEntity();
            DATargetSet da = new DATargetSet();
            using (DbBase db = self.GetDbBase())
            {
                // Salesperson target report, built the same way as the depot report above.
                result.Data = da.GetEmployeTargetSetReport(db, self.Params).ModelToJson();
            }

            return result;
        }
        #endregion

    }
}
