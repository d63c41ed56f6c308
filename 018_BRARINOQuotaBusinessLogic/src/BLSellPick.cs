/*
 * Serves the pick-list API: a query field list, a paged query, status and print-count edits, a
 * refresh of box totals, state changes with their follow-up steps, and pick-versus-box difference
 * reports for single bills (u_sell) and merged bills (u_selljh). Each public method reads its
 * input from the inherited self context and opens a DbBase in a using block. It then hands the
 * database work to DASellPick or DSSell and returns a CloudDataEntity or nothing. The difference
 * reports come in steps: GetjhBoxCy and GetSelljhBoxCy build a temp table and return its name in
 * MessageInfo. The Suba and Subb methods take a "temptable" parameter and return column layouts
 * plus a SQL string instead of rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using System.Data;
using Cloud.Public.BusinessLogic.tools;
using Cloud.Public.Domain;
using Cloud.Public.DataAccess.fields;
using Cloud.DataService.BusinessLogic;
using BRARINO.Quota.DataAccess;

namespace BRARINO.Quota.BusinessLogic
{
    /// <summary>
    /// Each public method is an API endpoint keyed by the string in its ApiAttr. All request data
    /// comes from self, and the class keeps no fields, so calls share nothing but the database.
    /// </summary>
    [ApiAttr("配发管理-捡货单-业务管理")]
    public class BLSellPick : Cloud.Public.Entity.BaseBusiness
    {
        #region 查询字段列表
        [ApiAttr("business.sell.pick.qfields.get", "获取查询界面字段列表")]
        public Cloud.Public.CloudDataEntity GetqFields()
        {
            // No connection is opened here; the field definitions come from DAFieldsQuota and are
            // serialized to JSON as they are.
            CloudDataEntity entity = new CloudDataEntity();
            DAFieldsQuota db = new DAFieldsQuota();
            entity.Data = JsonHelper.ModelToJson(db.GetSellPcikqFields());
            return entity;
        }
        #endregion

        #region 分页查询
        [ApiAttr("business.sell.pick.page.get", "分页查询捡货单")]
        public Cloud.Public.CloudDataEntity Query()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DbPageTable dbtable = new DbPageTable();
                dbtable.PageIndex = self.Params.PageIndex;
                // System parameter P1022008 overrides the client's page size when it is positive.
                // Example: with the parameter at 50 and the client asking for 20, pages hold 50
                // rows; with the parameter at 0 or below, the client's 20 is used.
                int pageSize = self.SystemParams.GetInt32("P1022008");
                if (pageSize <= 0)
                    pageSize = self.Params.PageSize;

                dbtable.PageSize = pageSize;

                DASellPick das = new DASellPick();
                // query returns the filled page table, so the result is reassigned before its rows
                // and RecordCount are copied into the response.
                dbtable = das.query(db, dbtable, self.Params);
                entity.Data = dbtable.ToJson();
                entity.RecordCount = dbtable.RecordCount;
            }
            return entity;
        }
        #endregion

        #region 状态编辑
        /// <summary>
        /// 捡货单状态编辑
        /// </summary>
        [ApiAttr("business.sell.pick.states.edit", "编辑捡货单状态")]
        public void EditStates()
        {
            // Both parameters are validated with error code 301 before any connection is opened,
            // so a missing code or states value never reaches the database.
            string ls_code = this.self.Get("code").Value;
            this.self.CheckStringParams("单据编号", ls_code, true, 301);
            int? states = this.self.Get("states").ToInt32();
            this.self.CheckIntParams("状态值", states, true, 301);
            using (DbBase db = this.self.GetDbBase())
            {
                DASellPick das = new DASellPick();
                var ls_states = states;
                // A states value of -9 is not passed to editStates. It runs its own checks in
                // order (existing box list, bill still present, bill not yet checked), and then
                // sets del_remark to 0 in u_sell.
                if (ls_states == -9)
                {
                    //判断是否装箱单
                    if (das.existsSellTmbox(db, ls_code))
                        self.ShowRaiseMessage("已存在装箱单，不允许此操作！");
                    //判断是否存在记录
                    DbObject json = das.getItem(db, ls_code);
                    // The existence check comes after the box-list check, so a bill that has a box
                    // list is rejected with the box message even if its row is gone.
                    if (json.IsEmpty())
                        self.ShowRaiseMessage("单据已删除，不允许此操作！");
                    //判断是否审核
                    if (json.GetInt32("chk_sure") > 0)
                        self.ShowRaiseMessage("单据已审核，不允许此操作！");
                    //修改删除标识
                    db.Update("u_sell", new { del_remark = 0 }, new { id = ls_code });
                }
                else
                    das.editStates(db, states, ls_code);
            }
        }
        #endregion

        #region 打印次数编辑
        [ApiAttr("business.sell.pick.prncnt.edit", "编辑捡货单打印次数")]
        public void EditPrnCount()
        {
            string ls_code = this.self.Get("code").Value;
            this.self.CheckStringParams("单据编号", ls_code, true, 301);
            using (DbBase db = this.self.GetDbBase())
            {
                DASellPick das = new DASellPick();
                // The current count is read first and then written back plus one, with the user
                // and server time. Example: a null count becomes 1, and a count of 3 becomes 4.
                int? count = das.getPrnCount(db, ls_code);
                das.edit(db,
                    new
                    {
                        print_optid = this.self.UserName,
                        print_time = this.self.GetDate,
                        print_count = (count ?? 0) + 1
                    }, new { code = ls_code });
            }
        }
        #endregion

        #region 刷新汇总数量
        /// <summary>
        /// 装箱外单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.sell.pick.boxnums.refresh", "刷新装箱单汇总数量")]
        public Cloud.Public.CloudDataEntity RefreshBoxNums()
        {
            string ls_code = this.self.Get("code").Value;
            this.self.CheckStringParams("单据编号", ls_code, true, 301);
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                DASellPick das = new DASellPick();
                // Totals are recomputed from the bill's boxes and stored on the pick record keyed
                // by code, so the stored box_nums and box_count follow the boxes.
                DbObject objbn = das.getBoxNumsAndCount(db, ls_code);
                int? boxnums = objbn.GetInt32("box_nums");
                int? boxcount = objbn.GetInt32("box_count");
                // The cast requires box_nums to be non-null; a null value throws
                // InvalidOperationException before the edit below runs.
                entity.Tag = (int)boxnums;
                das.edit(db,
                    new
                    {
                        box_nums = boxnums,
                        box_count = boxcount
                    }, new { code = ls_code });
                // Only menu ids 1021012 and 3001043 get the summary from getSelljhznums; any other
                // menu gets getSellznums.
                if (this.self.MenuId == 1021012 || this.self.MenuId == 3001043)
                    entity.Data = JsonHelper.ModelToJson(das.getSelljhznums(db, ls_code));
                else
                    entity.Data = JsonHelper.ModelToJson(das.getSellznums(db, ls_code));
            }
            return entity;
        }
        #endregion

        #region 审核修改接口
        /// <summary>
        /// 捡货单审核修改接口
        /// </summary>
        [ApiAttr("business.sell.pick.chksure.edit", "审核登帐捡货单")]
        public void ChkSure()
        {
            using (DbBase db = this.self.GetDbBase())
            {
                // Unlike the other endpoints, the input comes from the posted DbObject rather than
                // self.Get. Only the id is validated; date, comment and states are taken as given.
                DbObject obj = self.GetDbObject;

                string ls_code = obj.GetString("id");
                DateTime date = obj.GetDateTime("date");
                string comment = obj.GetString("comment");
                int? states = obj.GetInt32("states");

                this.self.CheckStringParams("单据编号", ls_code, true, 301);

                // The state change runs in one transaction. State 0, or any value outside 1 to 4
                // including null, matches no case and commits an empty transaction.
                db.BeginTransaction();
                DSSell ds = new DSSell(self.Params);

                switch (states)
                {
                    case 0:
                        break;
                    case 1:
                        ds.ChkSure(db, ls_code, date, comment,true);
                        break;
                    case 2:
                        ds.Sure(db, ls_code, date, comment);
                        break;
                    case 3:
                        ds.UnChksure(db, ls_code);
                        break;
                    case 4:
                        ds.Unsure(db, ls_code,true);
                        break;
                }
                // The commit happens before the certificate import, quota update and sync steps. A
                // failure in those steps leaves the state change already committed.
                db.Commit();
                //导入配货证
                if (states == 2)
                {
                    // State 2 calls SellToCert_djkj with 1, and state 4 calls it with -1.
                    ds.SellToCert_djkj(db, ls_code, 1);
                }
                if (states == 4)
                {
                    ds.SellToCert_djkj(db, ls_code, -1);
                }

                //超配额审核更新配额
                if (states == 2)
                {
                    // When P1005014 is on, SellOvsureQuota runs in a second, separate transaction
                    // after the first commit.
                    if (this.self.SystemParams.GetBoolean("P1005014"))
                    {
                        db.BeginTransaction();
                        ds.SellOvsureQuota(db, ls_code);
                        db.Commit();
                    }
                }

                //审核确定增加出库单回写数据中心回写同步队列
                if (states == 2)
                {
                    if (this.self.SystemParams.GetBoolean("P1001015"))
                    {
                        // When P1001015 is on, the sync post is started on a background task that
                        // is never awaited. The method returns without waiting, and exceptions in
                        // the task are not observed here.
                        System.Threading.Tasks.Task.Factory.StartNew(() => { VSet_datasyncSell(obj.GetString("id"), "business.system.datasync.sellsendstate.back"); });
                    }
                }
                //审核确定进行ec回写
                if (states == 2)
                {
                    // When P1022055 is on, the API business.sell.datasync.other is called through
                    // PostHelper with the bill id as "id".
                    if (this.self.SystemParams.GetBoolean("P1022055"))
                    {
                        PostHelper pr = new PostHelper();
                        pr.AddItem("id", ls_code);
                        pr.Invoke(this.self, "business.sell.datasync.other");
                    }
                }
            }
        }

        /// <summary>
        /// Wraps the id in a DbArray, builds the JSON call for apicode with an empty DbObject as
        /// the header, and posts it. The result is assigned but never read.
        /// </summary>
        private void VSet_datasyncSell(string id, string apicode)
        {
            DbArray arr = new DbArray();
            PostHelper.AddItemsParamStr(arr, "id", id);
            var result = PostHelper.post(self, PostHelper.GetJsonParamStr(self, apicode, new DbObject(), arr), false);
        }

        #endregion

        #region 获取捡货装箱差异
        /// <summary>
        /// 获取捡货装箱差异
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.sell.pick.boxcy.get", "获取捡货装箱差异")]
        public Cloud.Public.CloudDataEntity GetjhBoxCy()
        {
            // Builds the single-bill difference temp table and returns its totals merged with the
            // bill code and both depots. The table name goes back in MessageInfo.
            string ls_id = this.self.Get("id").Value;
            this.self.CheckStringParams("单据编号", ls_id, true, 301);
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                DASellPick d = new DASellPick();
                //获取临时表名
                string tablename = d.getSellBoxCySub(db, ls_id);
                // The table name is formatted into the SQL because identifiers cannot be passed as
                // parameters. The query sums over the whole table and returns one row.
                DbObject objnums = db.QueryItem(string.Format(@"select sum(s_nums) as s_nums,sum(b_nums) as b_nums from {0}", tablename));

                // b_depot is joined twice: b through depot_id and c through setdepot_id. This
                // gives the codes and names of both depots for the same bill in one row.
                DbObject obj2 = db.QueryItem(@"select a.code,b.depotid,b.s_name as depot_name,
    c.depotid as setdepot_id,c.s_name as setdepot_name
from u_sell a(nolock),b_depot b(nolock),b_depot c(nolock)
where a.id = @id and a.depot_id = b.id and a.setdepot_id = c.id", new { id = ls_id });
                // The bill and depot columns are added onto the totals object, so one JSON object
                // carries s_nums, b_nums and the five descriptive keys.
                objnums.Add("code", obj2.GetValue("code"));
                objnums.Add("depotid", obj2.GetValue("depotid"));
                objnums.Add("depot_name", obj2.GetValue("depot_name"));
                objnums.Add("setdepot_id", obj2.GetValue("setdepot_id"));
                objnums.Add("setdepot_name", obj2.GetValue("setdepot_name"));

                entity.Data = JsonHelper.ModelToJson(objnums);
                entity.MessageInfo = tablename;
            }
            return entity;
        }
        #endregion

        #region 获取配额装箱差异一维显示
        /// <summary>
        /// 获取配额装箱差异一维显示
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.sell.pick.boxcysuba.get", "获取捡货装箱差异一维显示")]
        public Cloud.Public.CloudDataEntity GetjhBoxCySuba()
        {
            CloudDataEntity entity = new CloudDataEntity();

            //获取报表字段列表
            CustomReportFieldsList fields = new CustomReportFieldsList();//自定义报表字段列表类
            // The flat report has ten columns. Those flagged 合计 get totals in the client grid, and
            // seat_value uses the constructor without a summary flag.
            fields.AddRange(new CustomReportFields[] {
                new CustomReportFields("styleid","款式编码",100,EnumFieldSummany.不合计),
                new CustomReportFields("style_name","款式名称",120,EnumFieldSummany.不合计),
                new CustomReportFields("colorid","颜色",70,EnumFieldSummany.不合计),
                new CustomReportFields("color_name","颜色名称",80,EnumFieldSummany.不合计),
                new CustomReportFields("sizeid","尺码",70,EnumFieldSummany.不合计),
                new CustomReportFields("s_nums","发货数量",80,EnumFieldSummany.合计),
                new CustomReportFields("b_nums","装箱数量",80,EnumFieldSummany.合计),
                new CustomReportFields("cynums","差异数量",80,EnumFieldSummany.合计),
                new CustomReportFields("kcnums","库存",80,EnumFieldSummany.合计),
                new CustomReportFields("seat_value","仓位",100),
            });

            //转为JSON返回
            entity.Data = JsonHelper.ModelToJson(fields);

            //SQL语句
            using (DbBase db = this.self.GetDbBase())
            {
                DASellPick d = new DASellPick();
                string temptable = this.self.Get("temptable").Value;
                // The temptable parameter is passed through GetSellBoxCySuba, and the table name
                // it returns is the one queried.
                temptable = d.GetSellBoxCySuba(db, temptable);
                // The SQL is returned as text in MessageInfo and not executed here. Rows come back
                // ordered by xuhao.
                entity.MessageInfo = string.Format(@"select * from {0} order by xuhao", temptable);
            }

            return entity;
        }
        #endregion

        #region 获取捡货装箱差异二维显示
        /// <summary>
        /// 获取捡货装箱差异二维显示
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.sell.pick.boxcysubb.get", "获取捡货装箱差异二维显示")]
        public Cloud.Public.CloudDataEntity GetjhBoxCySubb()
        {
            CloudDataEntity entity = new CloudDataEntity();

            using (DbBase db = this.self.GetDbBase())
            {
                DASellPick d = new DASellPick();
                string temptable = this.self.Get("temptable").Value;

                //表头列表
                CustomReportBandArray bands = new CustomReportBandArray();
                // There are five header bands: band_1 for the fixed style and colour columns,
                // band_2 to band_4 for per-size shipped, boxed and difference quantities, and
                // band_5 for the location. The band names must match the keys added to json below.
                bands.AddRange(new CustomReportBand[] {
                    new CustomReportBand(1,"band_1",""),
                    new CustomReportBand(2,"band_2","发货数量"),
                    new CustomReportBand(3,"band_3","装箱数量"),
                    new CustomReportBand(4,"band_4","差异数量"),
                    new CustomReportBand(5,"band_5","")
                });
                DbObject json = new DbObject();
                json.Add("json_bands", JsonHelper.ModelToJson(bands));

                //固定字段
                temptable = d.GetSelljhBoxCySubb(db, temptable);

                StringBuilder sbSQL = new StringBuilder();

                // One result row per style and colour; sizes are turned into columns by
                // conditional sums.
                sbSQL.AppendLine("select styleid,style_name,colorid,color_name");

                //款式尺码固定字段
                CustomReportFieldsArray band_1 = new CustomReportFieldsArray();
                band_1.AddRange(new CustomReportFields[]{
                    new CustomReportFields("styleid","款式编码",100,EnumFieldSummany.不合计),
                    new CustomReportFields("style_name","款式名称",120,EnumFieldSummany.不合计),
                    new CustomReportFields("colorid","颜色",70,EnumFieldSummany.不合计),
                    new CustomReportFields("color_name","颜色名称",80,EnumFieldSummany.不合计)
                });
                json.Add("band_1", JsonHelper.ModelToJson(band_1));

                // Each size in the temp table yields three columns named fh_i, bx_i and cy_i, with
                // i counting from 1. Example: sizes S and M give fh_1, bx_1, cy_1, fh_2, bx_2 and
                // cy_2, in that order in both the SQL and the bands.
                DbArray sizelist = d.getTempTableSizeList(db, temptable);
                CustomReportFieldsArray dynacols2 = new CustomReportFieldsArray();
                CustomReportFieldsArray dynacols3 = new CustomReportFieldsArray();
                CustomReportFieldsArray dynacols4 = new CustomReportFieldsArray();
                CustomReportFieldsArray dynacols5 = new CustomReportFieldsArray();
                #region 动态列字段
                int i = 1;
                foreach (DbObject obj in sizelist)
                {
                    // Column aliases use the index, so size text never becomes an identifier. The
                    // size value goes into a quoted literal with single quotes doubled: a'b
                    // becomes 'a''b'. A null size is written as an empty string in the SQL but
                    // stays null as the header caption.
                    string sqlSizeId = (obj.GetString("sizeid") ?? "").Replace("'", "''");
                    dynacols2.Add(new CustomReportFields("fh_" + i.ToString(), obj.GetString("sizeid"), 45, EnumFieldSummany.合计));
                    sbSQL.AppendLine(string.Format(",sum(case when sizeid='{0}' then s_nums end) as {1}", sqlSizeId, "fh_" + i.ToString()));
                    dynacols3.Add(new CustomReportFields("bx_" + i.ToString(), obj.GetString("sizeid"), 45, EnumFieldSummany.合计));
                    sbSQL.AppendLine(string.Format(",sum(case when sizeid='{0}' then b_nums end) as {1}", sqlSizeId, "bx_" + i.ToString()));
                    dynacols4.Add(new CustomReportFields("cy_" + i.ToString(), obj.GetString("sizeid"), 45, EnumFieldSummany.合计));
                    sbSQL.AppendLine(string.Format(",sum(case when sizeid='{0}' then cynums end) as {1}", sqlSizeId, "cy_" + i.ToString()));
                    i++;
                }
                #endregion
                // Subtotal columns are appended after the loop, so each quantity band ends with
                // its 小计 column after all size columns.
                sbSQL.AppendLine(",sum(s_nums) as fh_nums");
                dynacols2.Add(new CustomReportFields("fh_nums", "小计", 45, EnumFieldSummany.合计));
                sbSQL.AppendLine(",sum(b_nums) as bx_nums");
                dynacols3.Add(new CustomReportFields("bx_nums", "小计", 45, EnumFieldSummany.合计));
                sbSQL.AppendLine(",sum(cynums) as cy_nums");
                dynacols4.Add(new CustomReportFields("cy_nums", "小计", 45, EnumFieldSummany.合计));

                // seat_value is not in the group by, so max picks a single value per style and
                // colour.
                sbSQL.AppendLine(",max(seat_value) as seat_value");
                dynacols5.Add(new CustomReportFields("seat_value", "仓位", 100));


                sbSQL.AppendLine(string.Format("from {0} group by styleid,style_name,colorid,color_name order by styleid,colorid", temptable));
                json.Add("band_2", JsonHelper.ModelToJson(dynacols2));
                json.Add("band_3", JsonHelper.ModelToJson(dynacols3));
                json.Add("band_4", JsonHelper.ModelToJson(dynacols4));
                json.Add("band_5", JsonHelper.ModelToJson(dynacols5));


                // The roles are the reverse of the Suba methods: here Data holds the SQL and
                // MessageInfo holds the band and column layout JSON.
                entity.Data = sbSQL.ToString();
                entity.MessageInfo = JsonHelper.ModelToJson(json);
            }

            return entity;
        }
        #endregion

        #region 获取合并捡货装箱差异
        /// <summary>
        /// 获取合并捡货装箱差异
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.selljh.pick.boxcy.get", "获取合并捡货装箱差异")]
        public Cloud.Public.CloudDataEntity GetSelljhBoxCy()
        {
            // Merged-bill counterpart of GetjhBoxCy. The temp table comes from getSelljhBoxCySub,
            // and the header data from u_selljh instead of u_sell.
            string ls_id = this.self.Get("id").Value;
            this.self.CheckStringParams("单据编号", ls_id, true, 301);
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                DASellPick d = new DASellPick();
                //获取临时表名
                string tablename = d.getSelljhBoxCySub(db, ls_id);
                DbObject sumnums = db.QueryItem(string.Format(@"select sum(s_nums) as s_nums,sum(b_nums) as b_nums from {0}", tablename));

                DbObject billinfo = db.QueryItem(@"select a.code,b.depotid,b.s_name as depot_name,
    c.depotid as setdepot_id,c.s_name as setdepot_name
from u_selljh a(nolock),b_depot b(nolock),b_depot c(nolock)
where a.id = @id and a.depot_id = b.id and a.setdepot_id = c.id", new { id = ls_id });
                // Copies the same five bill and depot keys onto the totals as the single-bill
                // version does.
                foreach (string key in new string[] { "code", "depotid", "depot_name", "setdepot_id", "setdepot_name" })
                    sumnums.Add(key, billinfo.GetValue(key));

                entity.Data = JsonHelper.ModelToJson(sumnums);
                entity.MessageInfo = tablename;
            }
            return entity;
        }
        #endregion

        #region 获取合并捡货装箱差异一维显示
        /// <summary>
        /// 获取合并捡货装箱差异一维显示
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.selljh.pick.boxcysuba.get", "获取合并捡货装箱差异一维显示")]
        public Cloud.Public.CloudDataEntity GetSelljhBoxCySuba()
        {
            CloudDataEntity entity = new CloudDataEntity();

            //获取报表字段列表
            CustomReportFieldsList reportFields = new CustomReportFieldsList();
            reportFields.AddRange(new CustomReportFields[] {
                new CustomReportFields("styleid","款式编码",100,EnumFieldSummany.不合计),
                new CustomReportFields("style_name","款式名称",120,EnumFieldSummany.不合计),
                new CustomReportFields("colorid","颜色",70,EnumFieldSummany.不合计),
                new CustomReportFields("color_name","颜色名称",80,EnumFieldSummany.不合计),
                new CustomReportFields("sizeid","尺码",70,EnumFieldSummany.不合计),
                new CustomReportFields("s_nums","发货数量",80,EnumFieldSummany.合计),
                new CustomReportFields("b_nums","装箱数量",80,EnumFieldSummany.合计),
                new CustomReportFields("cynums","差异数量",80,EnumFieldSummany.合计),
                new CustomReportFields("kcnums","库存",80,EnumFieldSummany.合计),
                new CustomReportFields("seat_value","仓位",100),
            });
            // The layout is the same ten columns as GetjhBoxCySuba; the field list is in Data and
            // the SQL in MessageInfo.
            entity.Data = JsonHelper.ModelToJson(reportFields);

            //SQL语句
            using (DbBase db = this.self.GetDbBase())
            {
                DASellPick d = new DASellPick();
                // The temptable parameter goes straight into GetSelljhBoxCySuba, and the returned
                // name is what the SQL reads.
                string temptable = d.GetSelljhBoxCySuba(db, this.self.Get("temptable").Value);
                entity.MessageInfo = string.Format(@"select * from {0} order by xuhao", temptable);
            }

            return entity;
        }
        #endregion

        #region 获取合并捡货装箱差异二维显示
        /// <summary>
        /// 获取合并捡货装箱差异二维显示
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.selljh.pick.boxcysubb.get", "获取合并捡货装箱差异二维显示")]
        public Cloud.Public.CloudDataEntity GetSelljhBoxCySubb()
        {
            CloudDataEntity entity = new CloudDataEntity();

            using (DbBase db = this.self.GetDbBase())
            {
                string temptable = this.self.Get("temptable").Value;

                //表头列表
                CustomReportBandArray bands = new CustomReportBandArray();
                bands.AddRange(new CustomReportBand[] {
                    new CustomReportBand(1,"band_1",""),
                    new CustomReportBand(2,"band_2","发货数量"),
                    new CustomReportBand(3,"band_3","装箱数量"),
                    new CustomReportBand(4,"band_4","差异数量"),
                    new CustomReportBand(5,"band_5","")
                });
                DbObject layout = new DbObject();
                layout.Add("json_bands", JsonHelper.ModelToJson(bands));

                DASellPick d = new DASellPick();
                // The table is prepared by GetjhBoxCySubb. After that, the pivot SQL and the five
                // bands are built exactly as in GetjhBoxCySubb above.
                temptable = d.GetjhBoxCySubb(db, temptable);

                StringBuilder sql = new StringBuilder();
                sql.AppendLine("select styleid,style_name,colorid,color_name");

                //款式颜色固定字段
                CustomReportFieldsArray fixedCols = new CustomReportFieldsArray();
                fixedCols.AddRange(new CustomReportFields[]{
                    new CustomReportFields("styleid","款式编码",100,EnumFieldSummany.不合计),
                    new CustomReportFields("style_name","款式名称",120,EnumFieldSummany.不合计),
                    new CustomReportFields("colorid","颜色",70,EnumFieldSummany.不合计),
                    new CustomReportFields("color_name","颜色名称",80,EnumFieldSummany.不合计)
                });
                layout.Add("band_1", JsonHelper.ModelToJson(fixedCols));

                DbArray sizes = d.getTempTableSizeList(db, temptable);
                CustomReportFieldsArray sendCols = new CustomReportFieldsArray();
                CustomReportFieldsArray boxCols = new CustomReportFieldsArray();
                CustomReportFieldsArray diffCols = new CustomReportFieldsArray();
                CustomReportFieldsArray seatCols = new CustomReportFieldsArray();
                #region 动态列字段
                // Same naming rule as above: index-based aliases fh_, bx_ and cy_, with the raw
                // size shown as the caption and the escaped size used in the literal.
                int index = 1;
                foreach (DbObject size in sizes)
                {
                    string sizeid = size.GetString("sizeid");
                    string sqlSizeId = (sizeid ?? "").Replace("'", "''");
                    string fhName = "fh_" + index.ToString();
                    string bxName = "bx_" + index.ToString();
                    string cyName = "cy_" + index.ToString();
                    sendCols.Add(new CustomReportFields(fhName, sizeid, 45, EnumFieldSummany.合计));
                    sql.AppendLine(string.Format(",sum(case when sizeid='{0}' then s_nums end) as {1}", sqlSizeId, fhName));
                    boxCols.Add(new CustomReportFields(bxName, sizeid, 45, EnumFieldSummany.合计));
                    sql.AppendLine(string.Format(",sum(case when sizeid='{0}' then b_nums end) as {1}", sqlSizeId, bxName));
                    diffCols.Add(new CustomReportFields(cyName, sizeid, 45, EnumFieldSummany.合计));
                    sql.AppendLine(string.Format(",sum(case when sizeid='{0}' then cynums end) as {1}", sqlSizeId, cyName));
                    index++;
                }
                #endregion
                // The subtotals come last in each band, after every size column.
                sql.AppendLine(",sum(s_nums) as fh_nums");
                sendCols.Add(new CustomReportFields("fh_nums", "小计", 45, EnumFieldSummany.合计));
                sql.AppendLine(",sum(b_nums) as bx_nums");
                boxCols.Add(new CustomReportFields("bx_nums", "小计", 45, EnumFieldSummany.合计));
                sql.AppendLine(",sum(cynums) as cy_nums");
                diffCols.Add(new CustomReportFields("cy_nums", "小计", 45, EnumFieldSummany.合计));

                sql.AppendLine(",max(seat_value) as seat_value");
                seatCols.Add(new CustomReportFields("seat_value", "仓位", 100));

                // Grouping by all four fixed columns keeps names in step with ids. Sorting uses
                // only styleid and colorid.
                sql.AppendLine(string.Format("from {0} group by styleid,style_name,colorid,color_name order by styleid,colorid", temptable));
                layout.Add("band_2", JsonHelper.ModelToJson(sendCols));
                layout.Add("band_3", JsonHelper.ModelToJson(boxCols));
                layout.Add("band_4", JsonHelper.ModelToJson(diffCols));
                layout.Add("band_5", JsonHelper.ModelToJson(seatCols));

                // Data carries the SQL text and MessageInfo carries the layout, matching the
                // single-bill two-dimensional method.
                entity.Data = sql.ToString();
                entity.MessageInfo = JsonHelper.ModelToJson(layout);
            }

            return entity;
        }
        #endregion
    }
}
