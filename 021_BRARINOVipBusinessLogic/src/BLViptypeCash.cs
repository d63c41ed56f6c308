/*
 * Serves the API for points-to-cash deduction schemes kept in vip_typecash, along with their
 * linked card types in vip_typecash_sub and linked depots in vip_typecash_dpt. Read operations
 * either return a grid field layout, build a filtered id list plus a follow-up SQL script, or pass
 * the request parameters straight to DAViptypeCash and serialize its result. Write operations read
 * the posted object or parameters, run private checks, and then delegate to DAViptypeCash or run
 * SQL directly. Every public method opens its own DbBase in a using block, so no connection is
 * shared between calls. New schemes start with states -1; deletion and depot linking are refused
 * while states is 1.
 */
using System.Data;
using Cloud.Public;
using Cloud.Public.Entity;
using BRARINO.Vip.DataAccess;

namespace BRARINO.Vip.BusinessLogic
{
    /// <summary>
    /// 会员管理-会员卡类型设置-积分抵扣现金-操作表
    /// </summary>
    [ApiAttr("业务管理-会员管理-积分抵扣现金-业务")]
    public class BLViptypeCash : BaseBusiness
    {
        #region GetQueryFields//返回单据查询界面字段列表


        /// <summary>
        /// 获取
        /// </summary>
        [ApiAttr("business.viptype.cash.query.fields.get", "返回单据查询界面字段列表")]
        public CloudDataEntity GetQueryFields()
        {
            CloudDataEntity result = new CloudDataEntity();

            // Column layout for the scheme list. The keys match the vip_typecash columns that Add
            // and Edit write, such as s_centum, dk_scale and fb_depot, plus the audit columns
            // cr_name and cr_date.
            CustomReportFieldsArray customReportFieldsArray = new CustomReportFieldsArray();
            customReportFieldsArray.AddRange(new CustomReportFields[]
            {
            #region 参数一：查询字段，参数二显示列，参数三列宽，参数四，合并统计列，参数五真实查询，参数六，自动列宽，参数七，是否为键值，true可以为查询条件，否则不可以，参数八，为True不能排序，为False可以排序，  参数九是否能为查询条件{为true可以}，设置前缀，不可排序会出错，参数十查询条件中的选择项目URL  ，参数十一，是否为查询时间段类型   0，单表查询，1代表关联查询

                new CustomReportFields(1001, 0, "code", "编号", 100, EnumFieldSummany.CountRow, "tb.styleid", true, true, false, true, "", "", 0),
                new CustomReportFields(1003, 0, "name", "方案名称", 200, EnumFieldSummany.CountRow, "tb.style_help", true, true, false, "", "", 0),
                new CustomReportFields(1007, 0, "begdate", "生效开始日期", 100, EnumFieldSummany.None, "", false, false, true, "", "", 0),
                new CustomReportFields(1008, 0, "enddate", "结束日期", 100, EnumFieldSummany.CountRow, "", false, false, true, "", "", 0),
                new CustomReportFields(1011, 0, "s_centum", "积分", 80, EnumFieldSummany.None, "", false, false, true, "", "", 0),
                new CustomReportFields(1011, 0, "s_money", "抵扣现金", 80, EnumFieldSummany.None, "", false, false, true, "", "", 0),
                new CustomReportFields(1011, 0, "dk_scale", "整单抵扣比例", 80, EnumFieldSummany.None, "", false, false, true, "", "", 0),
                new CustomReportFields(1011, 0, "start_centum", "起换积分", 80, EnumFieldSummany.None, "", false, false, true, "", "", 0),
                new CustomReportFields(1011, 0, "start_money", "起兑金额", 80, EnumFieldSummany.None, "", false, false, true, "", "", 0),
                new CustomReportFields(1011, 0, "by_scale", "允许翻倍", 80, EnumFieldSummany.None, "", false, false, true, "", "", 0),
                new CustomReportFields(1012, 0, "fb_scale", "整数倍抵扣", 80, EnumFieldSummany.None, "", false, false, true, "", "", 0),
                new CustomReportFields(1012, 0, "fb_depot", "所有店铺", 80, EnumFieldSummany.None, "", false, false, true, "", "", 0),
                new CustomReportFields(1012, 0, "comment", "描述", 150, EnumFieldSummany.None, "", false, false, true, "", "", 0),
                new CustomReportFields(1012, 0, "cr_name", "创建人", 120, EnumFieldSummany.None, "", false, false, true, "", "", 0),
                new CustomReportFields(1012, 0, "cr_date", "建立时间", 135, EnumFieldSummany.None, "", false, false, true, "", "", 0)
            #endregion
            });
            // Data carries the layout as JSON text rather than rows, so the client builds its grid
            // from this string.
            result.Data = JsonHelper.AsJson(customReportFieldsArray);
            return result;
        }


        #endregion


        #region GetQueryData//返回查询单据列表脚本


        /// <summary>
        /// 获取查询数据
        /// </summary>
        [ApiAttr("business.viptype.cash.query.data.get", "返回查询单据列表脚本")]
        public CloudDataEntity GetQueryData()
        {
            CloudDataEntity result = new CloudDataEntity();
            // Any value of -9 or below disables the matching filter further down. For example,
            // filter_states = -9 lists every state, while 0 keeps only rows whose states is 0.
            var states = self.Get("filter_states").AsInt32;
            var filter_date = self.Get("filter_date").AsInt32;
            var filter_search = self.Get("filter_search").Value;

            using (var db = self.GetDbBase())
            {
                // The builder runs against the request parameters. Its first statement collects
                // matching ids INTO a temporary table, which is later read back through
                // sql.TableName.
                var sql = new SqlBuilderEntity(db, self.Params);
                // "where 1=1" lets each optional filter below begin with " and" without tracking
                // whether it is the first condition.
                sql.AppendLine(
                    @"SELECT id into @@temptable FROM dbo.vip_typecash where 1=1");
                if (states > -9)
                {
                    sql.AppendLine(" and states = @filter_states");
                }
                if (filter_date > -9)
                {
                    // The date filter applies to the creation time cr_date, not to the scheme's
                    // begdate/enddate validity window. Both bounds come from the begdate and
                    // enddate parameters passed in Execute.
                    sql.AppendLine(" and cr_date between @begdate and @enddate");
                }
                // Whitespace-only search text is treated as empty, so no LIKE clause is added.
                if (!string.IsNullOrWhiteSpace(filter_search))
                {
                    // This is a substring match on code, name and comment. The search text is
                    // concatenated between % wildcards inside SQL, so it stays a bound parameter.
                    // For example, "VIP" matches code "A-VIP-01".
                    sql.AppendLine(@" and (
    code like '%'+@filter_search+'%'
    or name like '%'+@filter_search+'%'
    or comment like '%'+@filter_search+'%'
)");
                }
                // begdate and enddate are always bound, even when the date filter was skipped.
                // Extra unused parameters do not change the statement.
                sql.Execute(new
                {
                    filter_states = states,
                    begdate = self.Get("begdate").Value,
                    enddate = self.Get("enddate").Value,
                    filter_search,

                });
                // Only the id list is materialised here. The returned script, when executed,
                // selects the full rows for those ids with the newest cr_date first, and then
                // drops the temporary table.
                result.Data = @"select a.*
from vip_typecash a
where a.id in(select id from " + sql.TableName + @")
order by cr_date desc;
drop table " + sql.TableName + @";";
            }
            return result;
        }


        #endregion


        /// <summary>
        /// 查询单据
        /// </summary>
        [ApiAttr("business.viptype.cash.item.query", "查询方案")]
        public CloudDataEntity Query()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                // Query, QueryDptSub, QueryDpt, QueryAllDpt and QueryVipTypeList all follow the
                // same pattern. Each hands the raw request parameters to one DAViptypeCash reader
                // and returns its model as JSON.
                DAViptypeCash static_vip = new DAViptypeCash();
                result.Data = JsonHelper.ModelToJson
                            (static_vip.query(db, self.Params));
            }
            return result;
        }

        /// <summary>
        /// 查询方案明细
        /// </summary>
        [ApiAttr("business.viptype.cash.subdpt.query", "查询方案店铺明细")]
        public CloudDataEntity QueryDptSub()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DAViptypeCash static_vip = new DAViptypeCash();
                result.Data = JsonHelper.ModelToJson
                            (static_vip.QueryDptSub(db, self.Params));
            }
            return result;
        }

        /// <summary>
        /// 查询
        /// </summary>
        [ApiAttr("business.viptype.cash.dpt.query", "查询店铺")]
        public CloudDataEntity QueryDpt()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DAViptypeCash static_vip = new DAViptypeCash();
                result.Data = JsonHelper.ModelToJson
                            (static_vip.querydpt(db, self.Params));
            }
            return result;
        }

        /// <summary>
        /// 查询
        /// </summary>
        [ApiAttr("business.viptype.cash.alldpt.query", "默认所有店铺")]
        public CloudDataEntity QueryAllDpt()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DAViptypeCash static_vip = new DAViptypeCash();
                result.Data = JsonHelper.ModelToJson
                            (static_vip.queryalldpt(db, self.Params));
            }
            return result;
        }

        /// <summary>
        /// 查询
        /// </summary>
        [ApiAttr("business.viptype.cash.viptype.query", "加载下拉列表")]
        public CloudDataEntity QueryVipTypeList()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DAViptypeCash static_vip = new DAViptypeCash();
                result.Data = JsonHelper.ModelToJson
                            (static_vip.QueryVipTypeList(db, self.Params));
            }
            return result;
        }

        /// <summary>
        /// 添加
        /// </summary>
        [ApiAttr("business.viptype.cash.item.add", "添加方案")]
        public void Add()
        {
            var data = self.GetDbObject;

            using (DbBase db = self.GetDbBase())
            {
                // Validation runs before the insert. A duplicate code throws before anything is
                // written.
                proc_check_edit(db, data);

                DAViptypeCash static_vip = new DAViptypeCash();
                // ukey is fixed at 0 and states at -1. This means a new scheme is never enabled on
                // creation, and it stays deletable and open to depot linking until EditStates sets
                // states to 1. The creator and time come from the session, not from the posted
                // data.
                static_vip.add(db, new
                {
                    id = data.GetString("id"),
                    ukey = 0,
                    code = data.GetValue("code"),
                    name = data.GetValue("name"),
                    states = -1,
                    s_centum = data.GetValue("s_centum"),
                    s_money = data.GetValue("s_money"),
                    dk_scale = data.GetValue("dk_scale"),
                    comment = data.GetValue("comment"),

                    cr_name = self.UserName,
                    cr_date = self.GetDate,

                    by_scale = data.GetValue("by_scale"),
                    fb_scale = data.GetValue("fb_scale"),
                    begdate = data.GetValue("begdate"),
                    enddate = data.GetValue("enddate"),

                    start_centum = data.GetValue("start_centum"),
                    start_money = data.GetValue("start_money"),
                    fb_depot = data.GetValue("fb_depot"),
                });
            }
        }

        /// <summary>
        /// 添加
        /// </summary>
        [ApiAttr("business.viptype.cash.item.viptype.add", "添加会员卡类型")]
        public void AddVipType()
        {
            using (DbBase db = self.GetDbBase())
            {
                // The three modes are checked in order. del_item wins over del, and the final
                // branch adds links.
                if (self.Params.CheckParameter("del_item"))
                {
                    // Removes a single link row by its own id. The method then returns, so neither
                    // the del branch nor the add branch runs.
                    var sql = @"delete from vip_typecash_sub where id = @id";
                    db.Execute(sql, new
                    {
                        id = self.Get("id").Value
                    });
                    return;
                }

                if (self.Params.CheckParameter("del"))
                {
                    var data = self.GetDbObject;
                    // The posted id is the scheme id, and it is matched against the code column of
                    // vip_typecash_sub.
                    var p_viptype_id = data.GetString("id");
                    //先删除
                    //权限
                    var sql = @"delete a from vip_typecash_sub a
where a.viptype_id in(select data_id from s_power_viptype t1 where t1.user_id = @user_id and t1.selection=1)
    and a.code = @code";
                    db.Execute(sql, new
                    {
                        code = p_viptype_id,
                        user_id = self.User_Id,
                    });
                }
                else
                {
                    var data = self.GetDbObject;
                    var p_viptype_id = data.GetString("id");
                    // Links the scheme to every card type the user has selected (selection = 1).
                    // Pairs of code and viptype_id that already exist are skipped, so repeating
                    // the call adds no duplicates. For example, if types A and B are selected and
                    // A is already linked, only B is inserted, with a new id from dbo.func_id().
                    var sql = @"MERGE INTO vip_typecash_sub AS a
USING
(
	SELECT @id AS code,t1.data_id AS viptype_id
	FROM s_power_viptype t1
	WHERE t1.selection = 1 and t1.user_id = @user_id
	 ) AS b ON a.code = b.code AND a.viptype_id = b.viptype_id
WHEN NOT MATCHED THEN INSERT(id,code,viptype_id)
VALUES(dbo.func_id(),@id,b.viptype_id);";
                    db.Execute(sql, new
                    {
                        id = p_viptype_id,
                        user_id = self.User_Id,

                    });
                }
            }
        }

        /// <summary>
        /// 修改
        /// </summary>
        [ApiAttr("business.viptype.cash.item.update", "修改方案")]
        public CloudDataEntity Update()
        {
            var result = new CloudDataEntity();
            var db_vip = new DAViptypeCash();
            var data = self.GetDbObject;

            using (DbBase db = self.GetDbBase())
            {
                // Only the code-uniqueness check runs on this path. The field checks in
                // proc_check_edit are not applied here.
                Valite_Code(db, data);
                //编辑参数
                var p_code = data.GetString("id");
                var p_viptype_id = data.GetString("viptype_id");
                db_vip.update(db, new
                {
                    code = data.GetValue("code"),
                    name = data.GetValue("name"),
                    viptype_id = data.GetValue("viptype_id"),
                    s_centum = data.GetValue("s_centum"),
                    s_money = data.GetValue("s_money"),
                    dk_scale = data.GetValue("dk_scale"),
                    comment = data.GetValue("comment"),

                    by_scale = data.GetValue("by_scale"),
                    fb_scale = data.GetValue("fb_scale"),
                    begdate = data.GetValue("begdate"),
                    enddate = data.GetValue("enddate"),
                    start_centum = data.GetValue("start_centum"),
                    start_money = data.GetValue("start_money")
                }, p_code);

                //返回结果
                result.Data = JsonHelper.ModelToJson(db_vip.queryName(db, self.Params, p_viptype_id));
            }

            return result;
        }

        /// <summary>
        /// 添加
        /// </summary>
        [ApiAttr("business.viptype.cash.item.insert", "批量添加")]
        public void Insert()
        {
            var data = self.GetDbObject;
            using (DbBase db = self.GetDbBase())
            {
                DAViptypeCash staticDAViptypeCash = new DAViptypeCash();
                // An empty "all" value selects a per-item insert driven by the request parameters.
                // Any other value inserts in bulk for the given code.
                if (self.Get("all").Value == "")
                {
                    staticDAViptypeCash.Insert(db, self.Params);
                }
                else
                {
                    staticDAViptypeCash.InsertAll(db, self.Params, self.Get("code").Value);
                }
            }
        }

        /// <summary>
        /// 添加
        /// </summary>
        [ApiAttr("business.viptype.cash.itemdpt.add", "添加方案店铺")]
        public void AddDpt()
        {
            var id = self.Get("id").Value;
            using (DbBase db = self.GetDbBase())
            {
                // The scheme row is loaded first so that proc_check_edit2 can reject a missing or
                // enabled scheme before any link changes.
                var data = db.QueryItem("SELECT * FROM dbo.vip_typecash where id = @id", new { id });

                proc_check_edit2(db, data);

                if (self.Params.CheckParameter("del"))
                {
                    //删除
                    var sql_delete = new SqlBuilderEntity(db, self.Params);
                    // Both branches read depot ids from #dpt after AddPowerDepot, so the changes
                    // are limited to the depots that call places there.
                    sql_delete.AddPowerDepot(self.Params);
                    // Removes this scheme's links to those depots only. Other depot links for the
                    // scheme remain.
                    sql_delete.AppendLine("delete from vip_typecash_dpt where code = @id and depot_id in(select id from #dpt);");
                    sql_delete.Execute(new
                    {
                        id
                    });

                }
                else
                {
                    //添加
                    var sql = new SqlBuilderEntity(db, self.Params);
                    sql.AddPowerDepot(self.Params);
                    // Adds a link for each depot in #dpt that is not yet linked to the scheme.
                    // Existing pairs are skipped, so repeated calls add no duplicates.
                    sql.AppendLine(@"
MERGE INTO dbo.vip_typecash_dpt AS a
USING
(
	SELECT id 
	FROM #dpt t1 
	) AS b ON a.code = @id AND a.depot_id = b.id
WHEN NOT MATCHED THEN INSERT(id,code,depot_id)
VALUES(dbo.func_id(),@id,B.id);");
                    sql.Execute(new
                    {
                        id
                    });
                }

            }
        }

        /// <summary>
        /// 编辑
        /// </summary>
        [ApiAttr("business.viptype.cash.item.edit", "编辑方案")]
        public void Edit()
        {
            var data = self.GetDbObject;

            using (DbBase db = self.GetDbBase())
            {
                // Edit uses the same validation as Add, including the duplicate-code check.
                proc_check_edit(db, data);

                DAViptypeCash static_vip = new DAViptypeCash();
                // The first object holds the column values and the second holds the key. states,
                // ukey, cr_name and cr_date are not in the value set, so an edit keeps the
                // scheme's state and creator.
                static_vip.edit(db, new
                {
                    code = data.GetValue("code"),
                    name = data.GetValue("name"),
                    s_centum = data.GetValue("s_centum"),
                    s_money = data.GetValue("s_money"),
                    dk_scale = data.GetValue("dk_scale"),
                    comment = data.GetValue("comment"),

                    by_scale = data.GetValue("by_scale"),
                    fb_scale = data.GetValue("fb_scale"),
                    begdate = data.GetValue("begdate"),
                    enddate = data.GetValue("enddate"),
                    start_centum = data.GetValue("start_centum"),
                    start_money = data.GetValue("start_money"),
                    fb_depot = data.GetValue("fb_depot"),
                }, new
                {
                    id = data.GetString("id")
                });

            }
        }

        /// <summary>
        /// 删除
        /// </summary>
        [ApiAttr("business.viptype.cash.item.del", "删除方案")]
        public void Del()
        {
            string id = self.Get("id").Value;
            // The id is required before any database work. The label and the number 301 are passed
            // through to the check as given.
            self.CheckStringParams("方案编号", id, true, 301);

            using (DbBase db = self.GetDbBase())
            {
                // A missing scheme or one with states 1 is reported before the delete is
                // attempted.
                proc_check_del(db, id);

                DAViptypeCash static_vip = new DAViptypeCash();
                static_vip.del(db, new { id });
            }
        }

        /// <summary>
        /// 方案状态编辑
        /// </summary>
        [ApiAttr("business.viptype.cash.states.edit", "状态编辑")]
        public void EditStates()
        {
            var id = self.Get("id").Value;
            // The new state is taken as sent. Only existence is checked here, so an enabled scheme
            // can still be switched to another state.
            int states = self.Get("states").AsInt32;
            self.CheckStringParams("方案编号", id, true, 301);

            using (var db = self.GetDbBase())
            {
                DAViptypeCash dbchk = new DAViptypeCash();
                DbObject data = dbchk.getItem(db, id);

                if (data.IsEmpty())
                {
                    self.ShowRaiseMessage("方案不存在，不允许此操作！");
                }

                // Only states is written, so the other scheme columns keep their values.
                var status = new
                {
                    states,
                };
                dbchk.edit(db, status, new
                {
                    id
                });
            }
        }

        #region CheckXXXXXX//参数过程校验

        /// <summary>
        /// 判断方案是否存在及是否已启用{已启用则不让删除}
        /// </summary>
        void proc_check_del(DbBase db, string id)
        {
            // Loads the scheme by id. An empty object means no such scheme exists.
            DAViptypeCash dbchk = new DAViptypeCash();
            DbObject data = dbchk.getItem(db, id);

            if (data.IsEmpty())
            {
                self.ShowRaiseMessage("方案不存在，不允许此操作！");
            }

            // A value of 1 marks an enabled scheme. Any other value, including the -1 set by Add,
            // lets the deletion proceed.
            if (data.GetInt32("states") == 1)   //启用状态，不允许此操作
            {
                self.ShowRaiseMessage("方案已启用，不允许此操作！");
            }
        }

        /// <summary>
        /// Validates a posted scheme for Add and Edit. A duplicate code throws ResultException
        /// directly, and every other rule is reported through ShowRaiseMessage.
        /// </summary>
        void proc_check_edit(DbBase db, DbObject data)
        {
            DAViptypeCash dbchk = new DAViptypeCash();
            // Both code and id are passed, so the data layer decides what counts as a duplicate
            // for this scheme.
            if (dbchk.existsInsertCode(db, new
            {
                code = data.GetString("code"),
                id = data.GetString("id")
            }))
            { throw new ResultException("方案编号不能重复！"); }
            if (string.IsNullOrWhiteSpace(data.GetString("name")))
            {
                self.ShowRaiseMessage("方案名称不能为空！");
            }

            if (string.IsNullOrWhiteSpace(data.GetString("begdate")))
            {
                self.ShowRaiseMessage("开始日期不能为空！");
            }

            if (data.IsNullOrEmpty("enddate"))
            {
                self.ShowRaiseMessage("结束日期不能为空！");
            }

            // s_centum and s_money must both be strictly positive. A value of 0 is rejected.
            if (data.GetDecimal("s_centum") <= 0.00m)
            {
                self.ShowRaiseMessage("积分请填写正确的值（>0）！");
            }

            if (data.GetDecimal("s_money") <= 0.00m)
            {
                self.ShowRaiseMessage("抵扣现金请填写正确的值（>0）！");
            }

            // start_centum may be 0 but not negative.
            if (data.GetDecimal("start_centum") < 0.00m)
            {
                self.ShowRaiseMessage("抵扣现金请填写正确的值（>=0）！");
            }

            // dk_scale must fall in the range above 0 and up to 100. For example, 100 passes,
            // while 0 and 100.5 are both rejected.
            if (data.GetDecimal("dk_scale") <= 0.00m || data.GetDecimal("dk_scale") > 100.00m)
            {
                self.ShowRaiseMessage("抵扣现金请填写正确的值（>0或<=100）！");
            }
        }

        /// <summary>
        /// 判断方案编号是否重复
        /// </summary>
        void Valite_Code(DbBase db, DbObject data)
        {
            DAViptypeCash dbchk = new DAViptypeCash();

            // Uses existsEditVipcode, which is a different lookup from existsInsertCode in
            // proc_check_edit, with the same code and id pair.
            if (dbchk.existsEditVipcode(db, new
            {
                code = data.GetString("code"),
                id = data.GetString("id")
            }))
            { throw new ResultException("卡编号不能重复！"); }
        }

        /// <summary>
        /// Checks the already loaded scheme row for AddDpt. It uses the same existence and
        /// enabled-state rules as proc_check_del, but without a second lookup.
        /// </summary>
        void proc_check_edit2(DbFactory db, DbObject data)
        {
            if (data.IsEmpty())
            {
                self.ShowRaiseMessage("设置方案不存在，不允许此操作！");
            }

            // A value of 1 marks an enabled scheme, so depot links cannot change while it is
            // active.
            if (data.GetInt32("states") == 1)   //启用状态，不允许此操作
            {
                self.ShowRaiseMessage("方案已启用，不允许此操作！");
            }
        }
        #endregion
    }
}
