/*
 * Serves API endpoints for pre-sale activity plans. A plan is a main record with store and style
 * sub-lists attached to it. Each endpoint opens a database connection from self.GetDbBase() and
 * reads request values through self.Get or self.GetDbObject. Write endpoints check required keys
 * with CheckStringParams or CheckIntParams, then hand off to a DAAdvanceRetailActivity data-access
 * object. Paged queries fill result.RecordCount from a DbPageTable after the query, and status
 * changes in EditStates run through DSAdvanceRetailAct inside one transaction.
 */
using Cloud.DataService.BusinessLogic;
using Cloud.Public;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using Cloud.Public.Entity.sys_enum;
using BRARINO.Depot.DataAccess;
namespace BRARINO.Depot.BusinessLogic
{
    /// <summary>
    /// 预售管理-预售活动方案
    /// </summary>
    [ApiAttr("预售管理-预售活动方案")]
    public class BLAdvanceRetailActivity : BaseBusiness
    {
        /// <summary>
        /// 分页查询预售活动方案
        /// </summary>
        [ApiAttr("business.advance.retail.act.page.get", "分页查询预售活动方案")]
        public CloudDataEntity QueryAct()
        {
            CloudDataEntity result = new CloudDataEntity();
            DbPageTable pageTable = new DbPageTable();
            using (var db = self.GetDbBase())
            {
                DAAdvanceRetailActivity da = new DAAdvanceRetailActivity();
                // The page number comes from the "pageindex" request value, and the data-access
                // query fills pageTable as it runs.
                pageTable.PageIndex = self.Get("pageindex").ToInt32();
                // The whole self.Params collection is passed as the query filter, so any request
                // value QueryMain looks at can narrow the result.
                result.Data = da.QueryMain(db, pageTable, self.Params).ToJson();
                // RecordCount is only filled once QueryMain has run with this pageTable, so this
                // read has to stay after the query.
                result.RecordCount = pageTable.RecordCount;
            }

            return result;
        }

        /// <summary>
        /// 添加预售活动方案
        /// </summary>
        [ApiAttr("business.advance.retail.act.item.add", "添加预售活动方案")]
        public CloudDataEntity AddAct()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var dbObject = self.GetDbObject;

                // GetID produces the bill number for the 预售活动方案 form type, keyed by the current
                // user and the new record id.
                DASystemFormBill systemFormBill = new DASystemFormBill();

                // The same id becomes the record key and is passed to GetID, which ties the
                // generated bill number to this record.
                var id = self.NewId;
                // i_id, states and states_user always start at 0 for a new plan,
                // whatever the request sends. The requested style type goes into s_style_type.
                var m = new
                {
                    id = id,
                    i_id = 0,
                    code = systemFormBill.GetID(db, EnumFormType.预售活动方案, self.UserId, id),
                    bill = dbObject.GetValue("bill"),
                    selltype = dbObject.GetValue("selltype"),
                    s_style_type = dbObject.GetInt32("s_style_type"),
                    begdate = dbObject.GetString("begdate"),
                    enddate = dbObject.GetValue("enddate"),
                    set_text = dbObject.GetValue("set_text"),
                    comment = dbObject.GetValue("comment"),
                    nums = dbObject.GetInt32("nums"),
                    pay_scale = dbObject.GetDecimal("pay_scale"),
                    states = 0,
                    states_user = 0,
                    states_date = self.GetDate,
                    states_name = self.UserName
                };
                // These checks run after the anonymous object is built, so GetID has already been
                // called with this id by the time the code is checked.
                self.CheckStringParams("单据id", m.id);
                self.CheckStringParams("单据编号", m.code);

                DAAdvanceRetailActivity da = new DAAdvanceRetailActivity();

                // da.Add receives the anonymous object, and its property names are the fields
                // written for the new plan.
                da.Add(db, m);

                // The full inserted values, including the generated id and bill number, go back to
                // the caller as JSON.
                result.Data = m.ToJson();
            }

            return result;
        }

        /// <summary>
        /// 修改预售活动方案
        /// </summary>
        [ApiAttr("business.advance.retail.act.item.edit", "保存修改预售活动方案")]
        public CloudDataEntity EditAct()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                DAAdvanceRetailActivity da = new DAAdvanceRetailActivity();
                // The plan is found by the "id" request value, which is kept in a variable named
                // code and checked as the bill number.
                var code = self.Get("id").Value;
                var dbObject = self.GetDbObject;
                // The update object carries no id, code, states or states_user, so an edit cannot
                // change the plan's key, number or status fields.
                var m = new
                {
                    bill = dbObject.GetValue("bill"),
                    selltype = dbObject.GetValue("selltype"),
                    set_text = dbObject.GetValue("set_text"),
                    begdate = dbObject.GetValue("begdate"),
                    enddate = dbObject.GetValue("enddate"),
                    comment = dbObject.GetValue("comment"),
                    s_style_type = dbObject.GetInt32("s_style_type"),
                    nums = dbObject.GetInt32("nums"),
                    pay_scale = dbObject.GetDecimal("pay_scale"),
                    states_date = self.GetDate,
                    states_name = self.UserName
                };
                self.CheckStringParams("单据编号", code);
                da.Edit(db, m, code);
            }

            // A successful edit returns an empty result with no data.
            return result;
        }



        /// <summary>
        /// 添加预售活动方案店铺
        /// </summary>
        [ApiAttr("business.advance.retail.act.dptsub.add", "添加预售活动方案店铺")]
        public CloudDataEntity AddDepotSub()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                DAAdvanceRetailActivity da = new DAAdvanceRetailActivity();
                // The store and style sub-list endpoints find the plan by the "code" request
                // value, while the item edit and delete endpoints use "id".
                var code = self.Get("code").Value;
                self.CheckStringParams("单据编号", code);
                // The whole parameter set goes to AddDepotSub, which picks out the stores to
                // attach from it.
                da.AddDepotSub(db, code, self.Params);
            }

            return result;
        }


        /// <summary>
        /// 移除预售活动方案店铺
        /// </summary>
        [ApiAttr("business.advance.retail.act.dptsub.remove", "移除预售活动方案店铺")]
        public CloudDataEntity RemoveDepotSub()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                DAAdvanceRetailActivity da = new DAAdvanceRetailActivity();
                var code = self.Get("code").Value;
                self.CheckStringParams("单据编号", code);
                da.RemoveDepotSub(db, code, self.Params);
            }

            return result;
        }

        /// <summary>
        /// 添加预售活动方案款式
        /// </summary>
        [ApiAttr("business.advance.retail.act.stysub.add", "添加预售活动方案款式")]
        public CloudDataEntity AddStyleSub()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                DAAdvanceRetailActivity da = new DAAdvanceRetailActivity();
                var code = self.Get("code").Value;
                self.CheckStringParams("单据编号", code);
                da.AddStyleSub(db, code, self.Params);
            }

            return result;
        }


        /// <summary>
        /// 移除预售活动方案款式
        /// </summary>
        [ApiAttr("business.advance.retail.act.stysub.remove", "移除预售活动方案款式")]
        public CloudDataEntity RemoveStyleSub()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                DAAdvanceRetailActivity da = new DAAdvanceRetailActivity();
                var code = self.Get("code").Value;
                self.CheckStringParams("单据编号", code);
                da.RemoveStyleSub(db, code, self.Params);
            }

            return result;
        }


        /// <summary>
        /// 查询预售活动方案店铺
        /// </summary>
        [ApiAttr("business.advance.retail.act.dptsub.get", "查询预售活动方案店铺")]
        public CloudDataEntity QueryActDepotInfo()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                DAAdvanceRetailActivity da = new DAAdvanceRetailActivity();
                // This store query is not paged, unlike the style query below, so every matching
                // row is returned at once.
                result.Data = da.QueryActDepotInfo(db, self.Params).ToJson();
            }

            return result;
        }


        /// <summary>
        /// 查询预售活动方案款式
        /// </summary>
        [ApiAttr("business.advance.retail.act.stysub.get", "查询预售活动方案款式")]
        public CloudDataEntity QueryActStyleInfo()
        {
            CloudDataEntity result = new CloudDataEntity();
            DbPageTable pageTable = new DbPageTable();
            using (var db = self.GetDbBase())
            {
                DAAdvanceRetailActivity da = new DAAdvanceRetailActivity();
                pageTable.PageIndex = self.Get("pageindex").ToInt32();
                // This follows the same paging pattern as QueryAct: PageIndex is set first and
                // RecordCount is read back after the query.
                result.Data = da.QueryActStyleInfo(db, pageTable, self.Params).ToJson();
                result.RecordCount = pageTable.RecordCount;
            }

            return result;
        }

        /// <summary>
        /// 删除预售活动方案
        /// </summary>
        [ApiAttr("business.advance.retail.act.item.del", "删除预售活动方案")]
        public CloudDataEntity Delete()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                DAAdvanceRetailActivity da = new DAAdvanceRetailActivity();
                var code = self.Get("id").Value;
                self.CheckStringParams("编号", code);
                // The delete is keyed only by the "id" value checked above.
                da.Delete(db, code);
            }

            return result;
        }



        /// <summary>
        /// 删除预售活动方案店铺
        /// </summary>
        [ApiAttr("business.advance.retail.act.item.deldpt", "删除预售活动方案店铺")]
        public CloudDataEntity DelDepotSub()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                DAAdvanceRetailActivity da = new DAAdvanceRetailActivity();
                var code = self.Get("id").Value;
                self.CheckStringParams("编号", code);
                // Unlike RemoveDepotSub, which takes the plan code and request parameters, this
                // removes store sub-rows by a single "id".
                da.DelDepotSub(db, code);
            }

            return result;
        }

        /// <summary>
        /// 删除预售活动方案款式
        /// </summary>
        [ApiAttr("business.advance.retail.act.item.delSty", "删除预售活动方案款式")]
        public CloudDataEntity DelStyleSub()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                DAAdvanceRetailActivity da = new DAAdvanceRetailActivity();
                var code = self.Get("id").Value;
                self.CheckStringParams("编号", code);
                // This removes style sub-rows by a single "id", the style counterpart of
                // DelDepotSub.
                da.DelStyleSub(db, code);
            }

            return result;
        }

        /// <summary>
        /// 修改预售活动方案状态
        /// </summary>
        [ApiAttr("business.advance.retail.act.states.edit", "修改预售活动方案状态")]
        public void EditStates()
        {
            // This endpoint returns void, so callers get no CloudDataEntity back.
            DAAdvanceRetailActivity daAdvanceRetailActivity = new DAAdvanceRetailActivity();
            using (var db = self.GetDbBase())
            {
                DbObject obj = self.GetDbObject;
                var id = obj.GetString("id");
                var date = obj.GetDateTime("date");
                var comment = obj.GetString("comment");
                // The states value picks the action: 1 calls ChkSure, 2 calls Sure and then
                // UpdateSetData, 3 calls UnChksure, and 4 calls Over and then DeleteSetData.
                var states = obj.GetInt32("states");
                self.CheckIntParams("状态", states);
                self.CheckStringParams("单据编号", id);

                // The transaction starts only after the parameter checks, so a rejected request
                // never opens one.
                db.BeginTransaction();
                // The status service is built from the request parameters, and date and comment
                // are passed on only in states 1 and 2.
                DSAdvanceRetailAct dsAdvanceRetailAct = new DSAdvanceRetailAct(self.Params);
                // A states value outside 1 to 4 matches no case, so the transaction commits with
                // nothing changed.
                switch (states)
                {
                    case 1:
                        dsAdvanceRetailAct.ChkSure(db, id, date, comment);
                        break;
                    case 2:
                        dsAdvanceRetailAct.Sure(db, id, date, comment);
                        // UpdateSetData runs in the same transaction as Sure, so the plan's set
                        // data is updated together with the status, under the current user name.
                        daAdvanceRetailActivity.UpdateSetData(db, id, self.UserName);
                        break;
                    case 3:
                        dsAdvanceRetailAct.UnChksure(db, id);
                        break;
                    case 4:
                        dsAdvanceRetailAct.Over(db, id);
                        // DeleteSetData runs in the same transaction as Over, so ending a plan
                        // also removes its set data.
                        daAdvanceRetailActivity.DeleteSetData(db, id);
                        break;
                }

                // Commit is reached only if the calls for the chosen state return without
                // throwing.
                db.Commit();
            }
        }


        /// <summary>
        /// 修改预售活动方案款式
        /// </summary>
        [ApiAttr("business.advance.retail.act.styitem.save", "修改预售活动方案款式")]
        public CloudDataEntity SaveStyInfo()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                DAAdvanceRetailActivity da = new DAAdvanceRetailActivity();
                // The id picks the style sub-row to update; its values are read through self.Get
                // rather than from the posted object.
                var id = self.Get("id").Value;
                var m = new
                {
                    nums = self.Get("nums").ToInt32(),
                    pay_scale = self.Get("pay_scale").ToDecimal(),
                    comment = self.Get("comment").Value
                };
                self.CheckStringParams("单据编号", id);
                // Only nums, pay_scale and comment are written to the style row found by id.
                da.EditStySub(db, m, id);
            }

            return result;
        }



        /// <summary>
        /// 批量修改预售活动方案款式
        /// </summary>
        [ApiAttr("business.advance.retail.act.styitem.batch", "批量修改预售活动方案款式")]
        public CloudDataEntity BatchEditStyInfo()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                DAAdvanceRetailActivity da = new DAAdvanceRetailActivity();
                var id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id);

                // rido_nums is checked first, so when both flags are true only nums is changed.
                // When neither flag is set, nothing is written and the call still returns an empty
                // success result.
                if (self.Get("rido_nums").ToBool())
                {
                    var m = new
                    {
                        nums = self.Get("nums").ToInt32()
                    };

                    // The condition { code = id } covers every style row under the plan. For
                    // example, with rido_nums true and nums 5, all of that plan's style rows get
                    // nums = 5.
                    da.BatchEditStySub(db, m, new { code = id });
                }
                else if (self.Get("rido_pay_scale").ToBool())
                {
                    var m = new
                    {
                        pay_scale = self.Get("pay_scale").ToDecimal()
                    };

                    // In the same way, the pay_scale value replaces the pay scale on all style
                    // rows of the plan.
                    da.BatchEditStySub(db, m, new { code = id });
                }
            }

            return result;
        }


        /// <summary>
        /// The report query passes all request parameters as filters and returns the rows without
        /// paging.
        /// </summary>
        [ApiAttr("business.advance.retail.rpt.get", "查询预售有效数据报表")]
        public CloudDataEntity QueryAdvanceRetail()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                DAAdvanceRetailActivity da = new DAAdvanceRetailActivity();
                result.Data = da.QueryAdvanceRetail(db, self.Params).ToJson();
            }

            return result;
        }


    }
}
