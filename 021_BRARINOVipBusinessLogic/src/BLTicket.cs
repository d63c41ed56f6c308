/*
 * Exposes API endpoints that manage custom member ticket definitions stored in vip_ticket, plus
 * their store links, style and look links, and the individual ticket numbers in vip_ticketsub.
 * Each endpoint reads its input from the request context `self`, opens its own DbBase in a using
 * block and works through DATicket, DSTicket or inline SQL. A definition is created with states 0,
 * and EditStates later moves it to 1 or -1 after checking its dates and store list. BatchAdd and
 * AddSub generate ticket numbers under a definition's id and then call
 * BLRefreshSummary.RefreshTicket so that derived totals follow the new rows. GetTicketSubFields
 * describes the columns that GetTickSubData produces, and the two are used together for the detail
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BRARINO.Vip.DataAccess;
using Cloud.Public.Entity;
using Cloud.Public;
using BRARINO.Vip.BusinessLogic;
using System.Data;
using Cloud.DataService.BusinessLogic;
using Cloud.Public.BusinessLogic.domain;
using Cloud.Public.DataAccess.system;

namespace BRARINO.Vip.BusinessLogic
{
    #region 自定义券基础项目

    /// <summary>
    /// 自定义券基础项目
    /// </summary>
    [ApiAttr("业务管理-会员管理-券业务")]
    public class BLTicket : BaseBusiness
    {
        #region 会员券增删改

        /// <summary>
        /// 添加会员券
        /// </summary>
        [ApiAttr("business.vipticket.item.add", "添加会员券")]
        public CloudDataEntity Add()
        {
            // Data is set only after the insert succeeds, so the caller receives the generated
            // document code and not the id.
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DbObject item = self.GetDbObject;
                DATicket da = new DATicket();
                DASystemFormBill dasCode = new DASystemFormBill();

                // Name is the only field checked here; every other field goes to the insert as the
                // request sent it.
                self.VarIsEmpty("券名称", item.GetString("name"));

                // The document code is drawn from the ticket-business numbering and keyed by the
                // caller's id, and it is stored in the code column while the request's id becomes
                // the row key.
                string _CODE = dasCode.GetID(db, EnumFormType.券业务, self.UserId, item.GetString("id"));

                string _parent_id = null;
                // Only a supplier login stamps its Parent_Id on the row; for any other user type
                // parent_id stays null.
                if (self.UserType == EnumUserType.供应商) //供应商登录
                {
                    _parent_id = self.Parent_Id;
                }

                // New definitions always start at states 0, and EditStates must later set them to
                // 1 before the checks there are applied.
                var paramObj = new
                {
                    id = item.GetString("id"),
                    states = (int)0,
                    code = _CODE,
                    name = item.GetString("name"),
                    d_type = item.GetInt32("d_type"),
                    ticktype_id = item.GetValue("ticktype_id"),
                    ticket_nums = item.GetInt32("ticket_nums"),
                    ticket_value = item.GetValue("ticket_value"),
                    set_type = item.GetInt32("set_type"),
                    usetype = item.GetInt32("usetype"),
                    useday = item.GetInt32("useday"),
                    begdate = item.GetDateTime("begdate"),
                    enddate = item.GetDateTime("enddate"),
                    comment = item.GetValue("comment"),
                    cr_date = self.GetDate,
                    cr_name = self.UserName,
                    by_weixin = item.GetValue("by_weixin"),
                    get_nums = item.GetValue("get_nums"),
                    day_nums = item.GetValue("day_nums"),
                    by_dayget = item.GetValue("by_dayget"),
                    by_depot = item.GetValue("by_depot"),
                    by_style = item.GetValue("by_style"),
                    min_spsums = item.GetValue("min_spsums"),
                    min_spsums_type = item.GetValue("min_spsums_type"),
                    parent_id = _parent_id
                };

                da.add(db, paramObj);

                entity.Data = _CODE;
            }

            return entity;
        }

        /// <summary>
        /// 删除会员券
        /// </summary>
        [ApiAttr("business.vipticket.item.del", "删除会员券")]
        public void Del()
        {
            // The id from the request is the definition key, and it is checked for emptiness
            // before the transaction opens.
            using (DbBase db = self.GetDbBase())
            {
                DATicket da = new DATicket();
                string _code = self.Get("id").Value;
                self.VarIsEmpty("券流水号", _code);

                // The delete runs between BeginTransaction and Commit, so whatever rows da.del
                // removes are committed together.
                db.BeginTransaction();
                da.del(db, _code);
                db.Commit();
            }
        }

        /// <summary>
        /// 修改会员券
        /// </summary>
        [ApiAttr("business.vipticket.item.edit", "编辑会员券")]
        public void Edit()
        {
            // Edit runs without a transaction, so the definition update and the link-table deletes
            // below are separate statements.
            using (DbBase db = self.GetDbBase())
            {
                DbObject item = self.GetDbObject;
                DATicket da = new DATicket();
                DASystemFormBill dasCode = new DASystemFormBill();

                self.VarIsEmpty("券名称", item.GetString("name"));

                string _CODE = item.GetString("id");
                // checkstates is given the definition id and -1 and runs before any write, so
                // whatever it enforces is applied to the row as it is before the edit.
                da.checkstates(db, _CODE, -1);

                // code, states, parent_id and the creation stamps are left out, so an edit never
                // changes them, while up_date and up_name record the editor.
                var paramObj = new
                {                    
                    name = item.GetString("name"),
                    d_type = item.GetInt32("d_type"),
                    ticktype_id = item.GetValue("ticktype_id"),
                    ticket_nums = item.GetInt32("ticket_nums"),
                    ticket_value = item.GetValue("ticket_value"),
                    set_type = item.GetInt32("set_type"),
                    day_nums = item.GetValue("day_nums"),
                    usetype = item.GetInt32("usetype"),
                    useday = item.GetInt32("useday"),
                    begdate = item.GetDateTime("begdate"),
                    enddate = item.GetDateTime("enddate"),
                    comment = item.GetValue("comment"),
                    up_date = self.GetDate,
                    up_name = self.UserName,
                    by_weixin = item.GetValue("by_weixin"),
                    get_nums = item.GetValue("get_nums"),
                    by_dayget = item.GetValue("by_dayget"),
                    by_depot = item.GetInt32("by_depot"),
                    by_style = item.GetInt32("by_style"),
                    min_spsums = item.GetValue("min_spsums"),
                    min_spsums_type = item.GetValue("min_spsums_type")                 
                };

                // The row is matched on id only, which is the same key that Add took from the
                // request.
                da.edit(db, paramObj, new { id = _CODE });

                // The style-range value decides which link tables are cleared. For 0,
                // delStyleFroId runs here and the else branch below also empties
                // vip_ticket_stylook. For 1, only the look rows are removed. For 2, delStyleFroId
                // runs and the look rows are kept.
                if (paramObj.by_style==0)
                {
                    da.delStyleFroId(db, _CODE);
                }
               

                if (paramObj.by_style == 2)
                {
                    da.delStyleFroId(db, _CODE);
                } 
                else
                {
                    db.Execute("delete from vip_ticket_stylook where code = @id", new { id = _CODE });
                }
                
                // With by_depot 0 the store list no longer applies, so every vip_ticket_depot row
                // for the definition is removed. Any other value keeps the list, which EditStates
                // checks when by_depot is 1.
                if (paramObj.by_depot == 0)
                {
                    db.Execute("delete from vip_ticket_depot where code = @id;", new { id=_CODE});
                }
                  
            }
        }

        #endregion

        #region 会员券查询及状态

        /// <summary>
        /// 分页查询会员券
        /// </summary>
        [ApiAttr("business.vipticket.page.query.get", "分页查询会员券")]
        public CloudDataEntity Query()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                // The page index comes from the paging info, and the filters are whatever request
                // parameters pageQuery reads from self.Params.
                DATicket da = new DATicket();
                DbPageTable pageTable = new DbPageTable();
                pageTable.PageIndex = self.FP.PageIndex;
                pageTable = da.pageQuery(db, pageTable, self.Params);
                entity.Data = pageTable.ToJson();                
                // RecordCount is taken from the page table after the query, so the caller can page
                // through the full result.
                entity.RecordCount = pageTable.RecordCount;
            }
            return entity;
        }

        /// <summary>
        /// 停用、启用
        /// </summary>
        [ApiAttr("business.vipticket.states.set", "修改状态")]
        public void EditStates()
        {
            using (DbBase db = self.GetDbBase())
            {
                var dat = new DATicket();
                var f_code = self.Get("id").Value;
                var states = self.Get("states").AsInt32;

                // The current row is loaded first so that checks run on stored values and not on
                // request values.
                DbObject itemObj = dat.getItem(db, f_code);

                if (itemObj.Count == 0) throw new ResultException("优惠券已经被删除，不允许此操作！");

                // Setting the same state again returns without writing, so up_date and up_name are
                // not touched.
                if (itemObj.GetInt32("states") == states) return;

                // Only -1 and 1 are handled. Disabling writes at once, enabling runs the checks
                // below first, and any other value leaves the row as it is.
                if (states == -1)
                {
                    dat.edit(db, new { states = states,up_date=self.GetDate,up_name=self.UserName },
                        new { id = f_code });
                }
                else if (states == 1)
                {
                    // set_type 0 makes validity count from the day a ticket is received, so useday
                    // must be positive. Any other set_type uses the fixed begdate to enddate
                    // window.
                    if (itemObj.GetInt32("set_type") == 0)
                    {
                        if (itemObj.GetInt32("useday") <= 0) throw new ResultException("有效天数必须大于零！");
                        dat.editUseDay(db, f_code); //处理按领用天数
                    }
                    else
                    {

                        if (itemObj.GetDateTime("begdate") > itemObj.GetDateTime("enddate")) throw new ResultException("有效开始日期不能大于结束日期！");

                        // Only the date parts are compared, so an enddate of today still passes.
                        // An enddate of yesterday throws.
                        if (itemObj.GetDateTime("enddate").Date < DateTime.Now.Date) throw new ResultException("结束日期不能小于今天！");
                    }

                    #region 验证单据数据

                    // A definition limited to stores (by_depot 1) needs at least one row from
                    // existsDepot before it can be enabled.
                    if (itemObj.GetInt32("by_depot") == 1)
                    {
                        if (!dat.existsDepot(db, f_code)) self.ShowRaiseMessage("没有添加店铺，不允许此操作！");
                    }

                    #endregion

                    // The states write comes after every check, so a failed check leaves the
                    // definition unchanged.
                    dat.edit(db, new { states = states, up_date = self.GetDate, up_name = self.UserName }, new { id = f_code });
                }
            }
        }
        #endregion

        #region 券批次维护
        /// <summary>
        /// 批量生成券
        /// </summary>
        [ApiAttr("business.vipticket.sub.list.add", "批量生成券")]
        public CloudDataEntity BatchAdd()
        {
            CloudDataEntity entity = new CloudDataEntity();

            // The definition id is validated before the connection opens, and every generated
            // number is attached to it.
            var _code = self.Get("id").Value;
            self.VarIsEmpty("券编号", _code);

            using (DbBase db = self.GetDbBase())
            {
                int _length = self.Get("filter_length").AsInt32;
                int _beg = self.Get("filter_beg").AsInt32;
                int _end = self.Get("filter_end").AsInt32;

                string _labe = self.Get("filter_lab").Value;

                var _sel = self.Get("filter_sel").AsBoolean;

                // filter_sel maps to the value passed as _use: true gives 0 and false gives -1,
                // and the same mapping appears in AddSub.
                int _use = 0;
                if (!_sel)
                {
                    _use = -1;
                }

                if (string.IsNullOrWhiteSpace(_labe)) _labe = "XJ";

                // The pad width is never narrower than the digits of the end number. For example,
                // beg 1, end 120 and length 0 or 2 give width 3, which produces XJ001 to XJ120
                // with the default prefix.
                if (_length == 0) _length = _end.ToString().Length;
                if (_length<_end.ToString().Length) _length = _end.ToString().Length;

                // Equal begin and end numbers are allowed and produce exactly one code.
                if (_beg>_end) throw new ResultException("券流水号开始序号不能大于结束序号！");

                int count = 0;
                DSTicket dsTicket = new DSTicket(self.Params);

                DataTable _data = sfDataTableHelper.CreateTypeKeylistTable();

                // Both the bulk insert and the summary refresh run inside this transaction, so
                // they are committed together.
                db.BeginTransaction();
                for (int i=_beg;i<=_end;i++)
                {
                    // Codes are built in memory into a key-list table, and count records how many
                    // were requested before any database write.
                    string code = _labe + i.ToString().PadLeft(_length, '0');
                    sfDataTableHelper.AddTypeKeylistRow(_data, code);

                    count++;
                }

                // DSTicket receives the whole code table in one call, together with the definition
                // id and the _use value.
                DbObject resultObj = dsTicket.BatchAdd(db, _code, _data,_use);

                BLRefreshSummary blFresh = new BLRefreshSummary();
                blFresh.RefreshTicket(db, _code);

                db.Commit();

                // Data holds the requested count minus the _COUNT value that BatchAdd returned,
                // and MessageInfo carries _COUNT itself. For example, 120 requested with _COUNT 5
                // gives Data "115".
                entity.Data = (count - resultObj.GetInt32("_COUNT")).ToString();
                entity.MessageInfo= resultObj.GetString("_COUNT");
            }

            return entity;
        }

        /// <summary>
        /// 单张添加
        /// </summary>
        [ApiAttr("business.vipticket.sub.item.add", "单张生成券")]
        public void AddSub()
        {
            var _code = self.Get("id").Value;
            self.VarIsEmpty("优惠券", _code);

            // An empty ticket_code is replaced below by a new id, so a single ticket can be added
            // without the caller choosing a number.
            var _tcode = self.Get("ticket_code").Value;
            string _labe = self.Get("filter_lab").Value;

            var _sel = self.Get("filter_sel").AsBoolean;

            int _use = 0;
            if (!_sel)
            {
                _use = -1;
            }

            if (string.IsNullOrWhiteSpace(_labe)) _labe = "XJ";

            using (DbBase db = self.GetDbBase())
            {
                if (string.IsNullOrWhiteSpace(_tcode))
                {
                    _tcode = self.NewId;                    
                }

                DSTicket dsTicket = new DSTicket(self.Params);
                // The existence check is made on the bare number, while the prefixed form is
                // passed to AddSub together with it. A number that is already known throws instead
                // of inserting.
                if (!dsTicket.Exists(db,_tcode))
                {
                    dsTicket.AddSub(db, _code, _labe+_tcode, _tcode,_use);
                } else
                {
                    throw new ResultException("自定义券号已经存在！");
                }

                // The summary refresh runs after the insert without a transaction, as a separate
                // step.
                BLRefreshSummary blFresh = new BLRefreshSummary();
                blFresh.RefreshTicket(db,_code);
            }
        }
        #endregion

        #region 店铺相关

        /// <summary>
        /// 添加店铺
        /// </summary>
        [ApiAttr("business.vipticket.depot.list.add", "添加店铺")]
        public void AddDepot()
        {
            // CheckStringParams validates the definition id before any database work; the store
            // ids themselves are read by addDepot from the full parameter set.
            string _code = self.Get("id").Value;
            self.CheckStringParams("券档案", _code, true, 301);            

            using (DbBase db = self.GetDbBase())
            {
                DATicket da = new DATicket();
                da.addDepot(db, _code, self.Params);

            }
        }

        /// <summary>
        /// 删除店铺
        /// </summary>
        [ApiAttr("business.vipticket.depot.list.del", "删除店铺")]
        public void DelDepot()
        {
            string _code = self.Get("id").Value;
            self.CheckStringParams("券档案", _code, true, 301);            

            using (DbBase db = self.GetDbBase())
            {
                DATicket da = new DATicket();
                // delDepot is given the same parameter set, so the request carries which stores to
                // remove.
                da.delDepot(db, _code, self.Params);
            }
        }
        #endregion

        #region 款式相关

        /// <summary>
        /// 增加款式
        /// </summary>
        [ApiAttr("business.vipticket.style.list.add", "添加或移除款式")]
        public void AddStyle()
        {
            string _code = self.Get("id").Value;
            self.CheckStringParams("券档案", _code, true, 301);

            using (DbBase db = self.GetDbBase())
            {
                DATicket da = new DATicket();

                // The presence of filter_delete switches the endpoint from adding to removing.
                // filter_stylext then chooses between the caller's saved look rules and an
                // explicit style list from the parameters.
                if (self.Params.CheckParameter("filter_delete"))//批量移除
                {
                    if (self.Params.CheckParameter("filter_stylext"))//选取规则
                    {
                        SqlBuilderEntity sb = new SqlBuilderEntity(db, self.Params);
                        // The temporary table #looksub collects the look code and name pairs from
                        // the current user's s_power_styext rules, joined to view_style_look.
                        sb.AppendLine("select b.code AS look_code,b.name AS look_name\r\n" +
                                        "INTO #looksub\r\n" +
                                        "FROM s_power_styext a,view_style_look b \r\n" +
                                        "WHERE a.look_id = b.id AND a.user_id = @user_id;\r\n");

                        // Only look rows of this definition whose code and name both match a rule
                        // pair are deleted.
                        sb.AppendLine("delete a from vip_ticket_stylook a\r\n" +
                                    "where exists(select 1 from #looksub t1 where a.look_code = t1.look_code and a.look_name = t1.look_name)\r\n" +
                                    "    and a.code = @code;");

                        sb.Execute(new {user_id=self.User_Id,code=_code });
                    } else
                    {
                        da.delStyle(db, _code, self.Params);
                    }
                    
                }
                else
                {
                    
                    if (self.Params.CheckParameter("filter_stylext"))
                    {
                        SqlBuilderEntity sb = new SqlBuilderEntity(db, self.Params);
                        sb.AppendLine("select b.code AS look_code,b.name AS look_name\r\n" +
                                        "INTO #looksub\r\n" +
                                        "FROM s_power_styext a,view_style_look b \r\n" +
                                        "WHERE a.look_id = b.id AND a.user_id = @user_id;\r\n");

                        // NOT EXISTS skips pairs already linked to this definition, so repeating
                        // the call does not add duplicate look rows.
                        sb.AppendLine("INSERT INTO vip_ticket_stylook(code,look_code,look_name,cr_name,cr_date)\r\n" +
                                    "SELECT @code,t1.look_code,t1.look_name,@username,GETDATE()\r\n" +
                                    "FROM #looksub t1 \r\n" +
                                    "WHERE NOT EXISTS(SELECT 1 FROM vip_ticket_stylook t2 WHERE t2.code = @code \r\n" +
                                    "\tAND t2.look_code = t1.look_code AND t2.look_name = t1.look_name);");

                        sb.Execute(new { user_id = self.User_Id, code = _code,username=self.UserName });
                    } else
                    {
                        da.addStyle(db, _code, self.Params);
                    }
                    
                }
            }
        }
  
        /// <summary>
        /// 编辑款式
        /// </summary>
        [ApiAttr("business.vipticket.style.list.edit", "修改单据款式范围")]
        public void EditStyle()
        {
            string _code = self.Get("id").Value;
            // by_style is read from the request and passed to editStyle along with the parameters,
            // without being checked here.
            int _by_style = self.Get("by_style").ToInt32();
            self.CheckStringParams("券档案", _code, true, 301);

            using (DbBase db = self.GetDbBase())
            {
                DATicket da = new DATicket();
                da.editStyle(db, _code, _by_style, self.Params);
            }
        }

        /// <summary>
        /// 分页获取款式
        /// </summary>
        [ApiAttr("business.vipticket.style.page.get", "分页加载款式")]
        public CloudDataEntity GetPageStyle()
        {
            CloudDataEntity entity = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                var _id = self.Get("id").Value;
                int _index = self.Get("pageindex").AsInt32;
                string _table = self.Get("table").Value;

                // Only page 1 builds the style table through getStyleTable and counts its rows.
                // Later pages reuse the table name the client sends back in "table", so page 1 has
                // to be requested first.
                if (_index==1)
                {
                    DATicket da = new DATicket();
                    _table = da.getStyleTable(db,_id, self.Params);

                    entity.RecordCount = db.GetRowsCount(_table);
                }

                // Value carries the table name in both cases, and RecordCount is set only on page
                // 1.
                entity.Value = _table;
                
            }

            return entity;
        }

        #endregion

        #region 查看券明细

        /// <summary>
        /// 查看券明细列表
        /// </summary>
        [ApiAttr("business.vipticket.sub.data.get", "查看券明细字段列表")]
        public CloudDataEntity GetTickSubData()
        {
            CloudDataEntity entity = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                SqlBuilderEntity sb = new SqlBuilderEntity(db, self.Params);
                // #data gathers one row per ticket number of the definition, with the definition
                // name, type label and usage-scope text. Its states column starts at 0 before the
                // updates below adjust it.
                sb.AppendLine("IF OBJECT_ID('tempdb..#data')<>0 DROP TABLE #data;\r\n" +
                            "SELECT a.id,CAST(0 AS INT) AS states,\r\n" +
                            "\ta.ticket_box AS code,\r\n" +
                            "\tcast(a.ticket_code as varchar(100)) AS ticketid,b.name AS ticket_name,a.value,\r\n" +
                            "\tc.code+'-'+c.name AS ticktype_name,CAST(a.begdate AS DATE) AS begdate,\r\n" +
                            "\tCAST(a.enddate AS DATE) AS enddate,b.comment,b.cr_name,b.cr_date,\r\n" +
                            "\ta.vipuser_id,a.cr_date AS ticket_cr_date,a.use_date,a.use_depot_id,a.use_retail_id,\r\n" +
                            "    case b.usetype when 0 then '仅限会员使用' WHEN 1 THEN  '所有人可以使用'\r\n" +
                            "\t\tWHEN 2 THEN '会员仅限在归属店铺使用' END AS usetype_name,\r\n" +
                            "\r\n" +
                            "    a.states as ticket_states\r\n" +
                            "INTO #data\r\n" +
                            "FROM dbo.vip_ticketsub a,dbo.vip_ticket b,dbo.vip_ticktype c\r\n" +
                            "WHERE a.code = b.id AND b.ticktype_id = c.id\r\n" +
                            "\tAND a.code = @code;\r\n\r\n" +
                            "--状态标识：0：有效, 1 已使用 -1：已过期 -2 已停用\r\n" +
                            "UPDATE a\r\n" +
                            "SET a.states = 1\r\n" +
                            "FROM #data AS a\r\n" +
                            "WHERE ISNULL(a.use_retail_id,0) >0;\r\n\r\n" +
                            "UPDATE a\r\n" +
                            "SET a.states = -1\r\n" +
                            "FROM #data AS a\r\n" +
                            "WHERE ISNULL(a.use_retail_id,0) = 0\r\n" +
                            "\tAND enddate<CAST(GETDATE() AS DATE);\r\n\r\n" +
                            "update a\r\n" +
                            "set a.states = -2\r\n" +
                            "from #data as a\r\n" +
                            "where isnull(ticket_states,0) = -1;\r\n\r\n" +
                            "SELECT a.*,\r\n" +
                            "\tb.vipcode AS vipuser_code,b.name AS vipuser_name,\r\n" +
                            "\tc.code AS retail_code,d.s_name AS depot_name,\r\n" +
                            "\tt1.s_name AS vipdpt_name,t2.s_name AS vipcrdpt_name,b.mobtel as vipuser_mobtel,\r\n" +
                            "\te.name as vipcard_type,c.spsums as retailspsums,c.fcalcsums as retailfcsums,\r\n" +
                            "    b.st_usertype\r\n" +
                            "into @@temptable\r\n" +
                            "FROM #data a\r\n" +
                            "LEFT JOIN vip_user b ON a.vipuser_id = b.id\r\n" +
                            "LEFT JOIN vip_type e on b.viptype_id = e.id\r\n" +
                            "LEFT JOIN dbo.u_retail c ON a.use_retail_id = c.id\r\n" +
                            "LEFT JOIN dbo.b_depot d ON a.use_depot_id = d.id\r\n" +
                            "LEFT JOIN dbo.b_depot t1 ON b.depot_id = t1.id\r\n" +
                            "LEFT JOIN dbo.b_depot t2 ON b.cr_depot_id = t2.id\r\n" +
                            "where 1=1\r\n");

                // Values 0, 1 and 2 narrow the result. Any other value, including an absent filter
                // read as 0 by AsInt32 if that is its default, chooses as coded: only 0, 1 and 2
                // add a condition.
                int _type1 = self.Get("filter_type1").AsInt32;

                if (_type1 == 0)//可使用
                {
                    sb.AppendLine("and isnull(a.use_retail_id,0) = 0 and cast(getdate() as date) between a.begdate and a.enddate");
                } else if (_type1 == 1)//已过期
                {
                    // not(between) treats both expired tickets and tickets whose begdate is still
                    // in the future as "expired" for this filter.
                    sb.AppendLine("and isnull(a.use_retail_id,0) = 0 and not(cast(getdate() as date) between a.begdate and a.enddate)");
                } else if (_type1 == 2)//已使用
                {
                    sb.AppendLine("and isnull(a.use_retail_id,0) > 0");
                }

                // The definition key here comes from the "code" parameter, not from "id" as in the
                // other endpoints.
                sb.Execute(new { code = self.Get("code").Value });

                // Data returns the result table's name and MessageInfo returns all of its rows as
                // JSON. Value names "code" as the key column, and that column is the ticket_box
                // alias.
                entity.Data = sb.TableName;

                string strsql = "select * from " + sb.TableName;

                entity.MessageInfo = JsonHelper.ModelToJson(db.Query(strsql));

                entity.Value = "code";
            }
            return entity;
        }


        /// <summary>
        /// 获取分项字段
        /// </summary>
        [ApiAttr("business.vipticket.sub.fields.get", "查看券明细字段列表")]
        public CloudDataEntity GetTicketSubFields()
        {
            CloudDataEntity entity = new CloudDataEntity();
            CustomReportFieldsArray _CustomReportFieldsArray = new CustomReportFieldsArray();

            // The field names match the column aliases produced by GetTickSubData, such as code,
            // ticketid, vipuser_code and retailspsums, so a column renamed in that SQL must also
            // be renamed here.
            _CustomReportFieldsArray.AddRange(new CustomReportFields[]
            {
                new CustomReportFields(1001, 0, "code", "券号", 150, EnumFieldSummany.计数,"",true,true,false,true,"","",0),
                new CustomReportFields(1003, 0, "ticket_name", "名称", 150, EnumFieldSummany.文本,"",true,true,false,"","",0),
                new CustomReportFields(1006, 0, "ticktype_name", "券类型", 100, EnumFieldSummany.文本,"",true,true,false,"","",0),
                new CustomReportFields(1004, 0, "value", "面值(折扣)", 80, EnumFieldSummany.文本,"",true,true,false,true,"","",0),
                new CustomReportFields(1005, 0, "usetype_name", "使用范围", 120, EnumFieldSummany.文本,"",true,true,false,"","",0),
                new CustomReportFields(1007, 0, "begdate", "生效开始日期", 100, EnumFieldSummany.文本,"",false,false,true,"","",0),
                new CustomReportFields(1008, 0, "enddate", "生效结束日期", 100, EnumFieldSummany.文本,"",false,false,true,"","",0),

                new CustomReportFields(1011, 0, "st_usertype", "会员类型", 100, EnumFieldSummany.文本,"",false,false,true,"","",0),
                new CustomReportFields(1012, 0, "vipuser_code", "会员卡号", 100, EnumFieldSummany.文本, "",false,false,true,"","",0),
                new CustomReportFields(1013, 0, "vipuser_name", "会员姓名", 100, EnumFieldSummany.文本, "",false,false,true,"","",0),
                new CustomReportFields(1014, 0, "vipcard_type", "卡类型名称", 100, EnumFieldSummany.文本,"",false,false,true,"","",0),
                new CustomReportFields(1015, 0, "vipuser_mobtel", "手机号码", 100, EnumFieldSummany.文本, "",false,false,true,"","",0),
                new CustomReportFields(1016, 0, "vipdpt_name", "会员所属店铺", 120, EnumFieldSummany.文本,"",false,false,true,"","",0),
                new CustomReportFields(1017, 0, "vipcrdpt_name", "开卡店铺", 120, EnumFieldSummany.文本,"",false,false,true,"","",0),
                new CustomReportFields(1018, 0, "use_date", "消费时间", 135, EnumFieldSummany.文本,"",false,false,true,"","",0),
                new CustomReportFields(1019, 0, "depot_name", "消费店铺", 120, EnumFieldSummany.文本,"",false,false,true,"","",0),
                new CustomReportFields(1020, 0, "retail_code", "销售单号", 170, EnumFieldSummany.文本,"",false,false,true,"","",0),
                new CustomReportFields(1021, 0, "retailspsums", "销售结算金额", 100, EnumFieldSummany.文本,"",false,false,true,"","",0),
                new CustomReportFields(1022, 0, "retailfcsums", "销售实销金额", 100, EnumFieldSummany.文本,"",false,false,true,"","",0),

                new CustomReportFields(1023, 0, "comment", "描述", 200,EnumFieldSummany.文本,"",false,false,true,"","",0),
                new CustomReportFields(1024, 0, "ticket_cr_date", "建立时间", 135,EnumFieldSummany.文本,"",false,false,true,"","",0),

                new CustomReportFields(1025, 0, "ticketid", "系统券号", 150, EnumFieldSummany.文本,"tb.style_name",true,true,false,"","",0)
            });

            entity.Data = JsonHelper.ModelToJson(_CustomReportFieldsArray);

            // Value passes back a temporary table name from the context for the client to use with
            // the detail query.
            entity.Value = self.GetTempTable;

            return entity;
        }
        #endregion

        /// <summary>
        /// 后台停用
        /// </summary>
        [ApiAttr("business.vipticket.item.states.off", "后台停用指定的券")]
        public void StopTicket()
        {
            string _code = self.Get("id").AsString;
            if (string.IsNullOrWhiteSpace(_code)) self.ShowRaiseMessage("券编号不能为空！");

            using (DbBase db = self.GetDbBase())
            {
                // Every vip_ticketsub row whose code equals the given id is set to states -1,
                // which GetTickSubData then shows as -2, stopped. The definition row in vip_ticket
                // is not changed.
                db.Update("vip_ticketsub", new
                {
                    states=(int)-1                   
                },new
                {
                    code=_code
                });
            }
        }

        /// <summary>
        /// 后台启用
        /// </summary>
        [ApiAttr("business.vipticket.item.states.on", "后台启用指定的券")]
        public void EnableTicket()
        {
            string _code = self.Get("id").AsString;
            if (string.IsNullOrWhiteSpace(_code)) self.ShowRaiseMessage("券编号不能为空！");

            using (DbBase db = self.GetDbBase())
            {
                // Writing 0 clears the per-ticket stop flag, so the derived states in
                // GetTickSubData again depend only on use and dates.
                db.Update("vip_ticketsub", new
                {
                    states = (int)0
                }, new
                {
                    code = _code
                });
            }
        }

        /// <summary>
        /// 拷贝优惠券方案
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.vipticket.item.copy.set", "拷贝指定的优惠券方案")]
        public CloudDataEntity CopyTicketToNew()
        {
            CloudDataEntity entity = new CloudDataEntity();
            string _code = Self.Get("id").AsString;

            if (string.IsNullOrWhiteSpace(_code)) self.ShowRaiseMessage("请选择需要拷贝的优惠券！");

            using (DbBase db = self.GetDbBase())
            {
                // The whole source row is loaded so that its values can be copied column by column
                // into the new definition.
                DbObject item = db.QueryItem("select * from vip_ticket where id = @id", new { id = _code });
                if (item.IsEmpty()) self.ShowRaiseMessage("要拷贝的优惠券不存在！");

                // The copy gets a new id and a new document code. The code is drawn before the
                // transaction opens, so it is taken even if the inserts later fail.
                string _id = Self.NewId;

                DASystemFormBill dasCode = new DASystemFormBill();
                string code = dasCode.GetID(db, EnumFormType.券业务, self.UserId, _id);

                db.BeginTransaction();
                // The copy starts at states 0 with fresh creation stamps, and it keeps parent_id
                // and losedate from the source, which Add itself never sets.
                db.Insert("vip_ticket", new
                {
                    id = _id,
                    states = 0,
                    code =code,
                    name = item.GetValue("name"),
                    d_type = item.GetValue("d_type"),
                    ticktype_id = item.GetValue("ticktype_id"),
                    ticket_nums = item.GetValue("ticket_nums"),
                    ticket_value = item.GetValue("ticket_value"),
                    set_type = item.GetValue("set_type"),
                    usetype = item.GetValue("usetype"),
                    useday = item.GetValue("useday"),
                    losedate = item.GetValue("losedate"),
                    begdate = item.GetValue("begdate"),
                    enddate = item.GetValue("enddate"),
                    comment = item.GetValue("comment"),
                    cr_date = self.GetDate,
                    cr_name = self.UserName,
                    by_weixin = item.GetValue("by_weixin"),
                    get_nums = item.GetValue("get_nums"),
                    day_nums = item.GetValue("day_nums"),
                    by_dayget = item.GetValue("by_dayget"),
                    by_depot = item.GetValue("by_depot"),
                    parent_id = item.GetValue("parent_id"),
                    by_style = item.GetValue("by_style"),
                    min_spsums = item.GetValue("min_spsums"),
                    min_spsums_type = item.GetValue("min_spsums_type")
                });
                // Store, style and look links are copied from the source id to the new id inside
                // the same transaction. Ticket numbers in vip_ticketsub are not copied, so the new
                // definition starts with none.
                string strSQL = "insert into vip_ticket_depot(code,depot_id)\r\nselect @newid,depot_id from vip_ticket_depot(nolock) where code = @id;";
                db.Execute(strSQL, new { newid = _id, id = _code });

                strSQL = "insert into vip_ticket_style(code,style_id)\r\nselect @newid,style_id from vip_ticket_style(nolock) where code = @id;";
                db.Execute(strSQL, new { newid = _id, id = _code });

                strSQL = "insert into vip_ticket_stylook(code,look_code,look_name,cr_date,cr_name)\r\n" +
                        "select @newid,look_code,look_name,getdate(),@username from vip_ticket_stylook(nolock) where code = @id;";
                db.Execute(strSQL, new { newid = _id, id = _code, username = self.UserName });

                db.Commit();

                // The caller receives the new document code, as Add returns it, and not the new
                // id.
                entity.Data = code;
            }

            return entity;
        }
    }
    #endregion
}
