/*
 * Turns an employee's picture-browsing draft order, a u_picture_indent header with lines in
 * u_picture_indentsub, into wholesale sales bills or replenishment orders, or clears the draft.
 * The check methods copy the draft lines with a positive quantity, joined to clothing, style,
 * colour and size data, into a temp table. They return that table's name in Data, with Tag saying
 * whether an open bill from today already exists for the same customer. The add method takes that
 * name back as temp_name and reads the same columns. It then either posts a new bill or merges the
 * lines into today's open bill through the wholesale retail item APIs. Every method finds the
 * draft by employe_id alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Cloud.Public;
using Cloud.Public.BusinessLogic.tools;
using BRARINO.WeiXin.DataAccess;
using Cloud.Public.Entity;

namespace BRARINO.WeiXin.BusinessLogic
{
    /// <summary>
    /// 批发单表_iOS提交
    /// </summary>
    public partial class BLIndent : BaseBusiness
    {
        #region 方法

        /// <summary>
        /// 清空数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.wholesale.lookpicture.indent.clear", "清空数据")]
        public CloudDataEntity ClearWholeSaleLookPictureIndent()
        {
            // The result is returned empty; only the two deletes matter to the caller.
            CloudDataEntity result = new CloudDataEntity();

            //数据库
            using (DbBase db = self.GetDbBase())
            {
                //变量
                string employe_id = self.Get("employe_id").Value;

                //验证
                self.CheckStringParams("登陆帐号", employe_id, true, 301);

                //数据
                DbObject dbIndent = db.QueryItem("SELECT * FROM dbo.u_picture_indent AS a WHERE a.employe_id = @employe_id", new { employe_id = employe_id });

                //事务
                db.BeginTransaction();

                //数据处理
                db.Execute("DELETE a FROM u_picture_indentsub AS a WHERE a.code = @code", new { code = dbIndent.GetString("id") });
                
                // Lines go first, then the header, both keyed by the header id, and both deletes
                // sit between BeginTransaction and Commit so they are committed together.
                db.Execute("DELETE a FROM u_picture_indent AS a WHERE a.id = @id", new { id = dbIndent.GetString("id") });
                
                //事务
                db.Commit();
            }
            // The result is returned with nothing set on it.
            return result;
        }

        /// <summary>
        /// 检测生成销售开单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.wholesale.lookpicture.indent.retail.check", "检测生成销售开单")]
        public CloudDataEntity CheckWholeSaleLookPictureIndentRetail()
        {
            // Tag on the result tells the caller what to do with the temp table: 0 means no
            // mergeable bill exists today, or the bill carries a settlement row with skfs_id 2008.
            // 2 means some clothing is already on the bill at a different price. 1 means the lines
            // can be merged without price conflicts.
            CloudDataEntity result = new CloudDataEntity();

            //数据库
            using (DbBase db = self.GetDbBase())
            {
                //实体
                var da = new DAIndent();

                //变量
                string employe_id = self.Get("employe_id").Value;

                //验证
                self.CheckStringParams("登陆帐号", employe_id, true, 301);

                string dtype = self.Get("dtype").Value;

                string by_bill_type = self.Get("by_bill_type").Value;

                // An empty or whitespace bill type falls back to "16", the same default the add
                // method uses, so both look up the same open bill.
                if (string.IsNullOrWhiteSpace(by_bill_type))
                {
                    by_bill_type = "16";
                }

                // Only one draft header per employee is read; the add method repeats this exact
                // lookup.
                DbObject dbIndent = db.QueryItem("SELECT * FROM dbo.u_picture_indent AS a WHERE a.employe_id = @employe_id", new { employe_id = employe_id });

                // The existence test counts any draft line, while the temp table below keeps only
                // lines with nums > 0.
                if (!db.ExistsSql("SELECT TOP 1 1 FROM dbo.u_picture_indentsub AS a WHERE a.code = @id", new { id = dbIndent.GetString("id") }))
                {
                    self.ShowRaiseMessage("当前下单明细为空，请先下单！");
                }

                var customer_id = dbIndent.GetString("customer_id");

                // The open bill must have states 0, the requested d_type, by_look = 1 and the
                // draft's customer. Its set_date must fall on the server's current calendar day,
                // since style 120 truncated to 10 characters gives yyyy-mm-dd. The newest by
                // cr_date wins, and the add method's merge path uses the same query so both pick
                // the same bill.
                DbObject dbOrder = db.QueryItem("SELECT TOP 1 * FROM dbo.u_order AS a WHERE a.states = 0 AND a.d_type = @by_bill_type AND a.by_look = 1 AND a.customer_id = @customer_id AND CONVERT(VARCHAR(10),a.set_date,120) = CONVERT(VARCHAR(10),GETDATE(),120) ORDER BY cr_date DESC", new { customer_id = customer_id, by_bill_type = by_bill_type });

                var indent_id = dbIndent.GetString("id");

                var orders_id = dbOrder.GetString("id");

                // SELECT ... INTO creates this table, so the name must not already exist as a
                // table.
                var temp_table = self.GetTempTable;

                // discount and cus_discount are fixed at 1, one_s_price copies the style's
                // x_price, and spsums is nums × s_price, e.g. 3 × 120 = 360, which the add path
                // later sums for its settlement row.
                db.Execute(@"
SELECT a.id,a.clothing_id,b.clothingid,b.style_id,b.color_id,b.size_id,c.styleid,d.colorid,e.sizeid,
	   e.showorder AS size_order,a.nums,c.x_price,c.j_cost,b.j_price,a.s_price,
	   CAST(1 AS NUMERIC(18, 6)) AS discount,a.nums * a.s_price AS spsums,c.jy_price,
       c.x_price AS one_s_price,CAST(1 AS NUMERIC(18, 6)) AS cus_discount,c.px_price,c.k_price,a.comment
INTO " + temp_table + @"
FROM dbo.u_picture_indentsub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
INNER JOIN dbo.b_style AS c ON b.style_id = c.id
INNER JOIN dbo.b_color AS d ON b.color_id = d.id
INNER JOIN dbo.b_size AS e ON b.size_id = e.id
WHERE a.code = @id AND a.nums > 0
ORDER BY ISNULL(a.show_order, 0),c.styleid,a.s_price,d.colorid,e.showorder,e.sizeid", new { id = indent_id });

                //检测是否生成
                if (string.IsNullOrWhiteSpace(orders_id))
                {
                    // With no open bill today the caller can only create a new one; the temp table
                    // is still returned for that.
                    result.Tag = 0;
                    result.Data = temp_table;
                    return result;
                }

                //是否执行促销
                var dbSkfsArr = db.Query("SELECT a.skfs_id,a.sums FROM dbo.u_orderskfs AS a WHERE a.code = @id", new { id = orders_id });

                // Only when the open bill has settlement rows is skfs_id 2008 looked for; the
                // merge path of the add method refuses to merge such a bill, so Tag 0 is returned
                // here too.
                if (dbSkfsArr.Count() > 0)
                {
                    if (db.ExistsSql("SELECT a.skfs_id,a.sums FROM dbo.u_orderskfs AS a WHERE a.code = @id AND skfs_id = '2008'", new { id = orders_id }))
                    {
                        result.Tag = 0;
                        result.Data = temp_table;
                        return result;
                    }
                }

                //关联是否合并明细价格
                DbArray dbSubArr = db.Query("SELECT * FROM " + temp_table + @" AS a");

                // These are the raw lines of the open bill, not grouped, so one clothing can
                // appear several times at different prices.
                DbArray dbNewArr = db.Query(@"SELECT * FROM dbo.u_ordersub AS a WHERE code = @id", new { id = orders_id });

                // Every draft line is compared with every bill line. The first pair with the same
                // clothing_id but a different s_price returns Tag 2, e.g. draft X at 90 against
                // bill X at 100.
                foreach (DbObject dbSub in dbSubArr)
                {
                    //款号
                    string clothing_id = dbSub.GetString("clothing_id");

                    //价格
                    decimal s_price = dbSub.GetDecimal("s_price");

                    foreach (DbObject dbNew in dbNewArr)
                    {
                        //款号
                        string new_clothing_id = dbNew.GetString("clothing_id");

                        //价格
                        decimal new_s_price = dbNew.GetDecimal("s_price");

                        if (clothing_id == new_clothing_id && s_price != new_s_price)
                        {
                            result.Tag = 2;
                            result.Data = temp_table;
                            return result;
                        }
                    }
                }

                // Reached only when every shared clothing has the same price on both sides, so the
                // merge and acc modes fold the same lines.
                result.Tag = 1;
                result.Data = temp_table;
            }

            return result;
        }

        /// <summary>
        /// 生成销售开单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.wholesale.lookpicture.indent.retail.add", "生成销售开单")]
        public CloudDataEntity AddWholeSaleLookPictureIndentRetail()
        {
            // Depending on by_merge, the temp table either becomes a new bill ("add") or is folded
            // into today's open bill ("merge" or "acc"). The chosen path is posted through another
            // API inside one transaction.
            CloudDataEntity result = new CloudDataEntity();

            //数据库
            using (DbBase db = self.GetDbBase())
            {
                //实体
                var da = new DAIndent();

                //变量
                string employe_id = self.Get("employe_id").Value;

                //验证
                self.CheckStringParams("登陆帐号", employe_id, true, 301);

                // Accepted values are "merge", "acc" and "add"; anything else reaches the "type
                // unknown" message.
                string by_merge = self.Get("by_merge").Value;

                self.CheckStringParams("生成方式", by_merge, true, 301);

                string temp_name = self.Get("temp_name").Value;

                self.CheckStringParams("临时表", temp_name, true, 301);

                // temp_name is concatenated into the SQL text rather than passed as a parameter,
                // so it may only contain letters, digits, underscore, #, dot and square brackets.
                if (!string.IsNullOrEmpty(temp_name) && !Regex.IsMatch(temp_name, @"^[A-Za-z0-9_#.\[\]]+$"))
                {
                    self.ShowRaiseMessage("临时表无效！");
                }

                // Same "16" default as the check method, so the merge lookup below finds the bill
                // that check reported on.
                string by_bill_type = self.Get("by_bill_type").Value;

                if (string.IsNullOrWhiteSpace(by_bill_type))
                {
                    by_bill_type = "16";
                }

                DbObject dbIndent = db.QueryItem("SELECT * FROM dbo.u_picture_indent AS a WHERE a.employe_id = @employe_id", new { employe_id = employe_id });

                if (!db.ExistsSql("SELECT TOP 1 1 FROM dbo.u_picture_indentsub AS b WHERE code = @id", new { id = dbIndent.GetString("id") }))
                {
                    self.ShowRaiseMessage("当前下单明细为空，请先下单！");
                }

                var customer_id = dbIndent.GetString("customer_id");

                // One transaction spans both branches and is committed only at the end of the
                // method.
                db.BeginTransaction();

                // Both modes write into the existing bill; they differ only in how a draft line is
                // matched to an existing line.
                if (by_merge == "merge" || by_merge == "acc")
                {
                    //开单数据
                    DbObject dbNowOrder = db.QueryItem("SELECT TOP 1 * FROM dbo.u_order AS a WHERE a.states = 0 AND a.d_type = @by_bill_type AND a.by_look = 1 AND a.customer_id = @customer_id AND CONVERT(VARCHAR(10),a.set_date,120) = CONVERT(VARCHAR(10),GETDATE(),120) ORDER BY cr_date DESC", new { customer_id = customer_id, by_bill_type = by_bill_type });

                    //合单目标开单
                    string id = dbNowOrder.GetString("id");

                    //合单开单检测是否存在
                    if (!db.ExistsSql("SELECT TOP 1 1 FROM dbo.u_order AS a WHERE a.id = @id", new { id = id }))
                    {
                        // The id comes from the same-day lookup above; this confirms a bill with
                        // that id is present before anything is merged into it.
                        self.ShowRaiseMessage("检测合并单据不存在！");
                    }
                    if (dbNowOrder.GetString("states") == "2")
                    {
                        self.ShowRaiseMessage("合并单据已结算，不允许合单！");
                    }
                    //操作员
                    DbObject m_UserInfo = new DbObject();
                    // The current user's id and name are passed to the invoked API as the
                    // operator.
                    m_UserInfo.Add("UserId", self.UserInfo.GetString("userid_auto"));
                    m_UserInfo.Add("UserName", self.UserInfo.GetString("username"));

                    // The target bill's settlement rows, excluding skfs_id 9003, are kept because
                    // they are rebuilt and posted back with the edited bill.
                    DbArray dbNowSkfsArr = db.Query(@"SELECT a.id,a.code,a.skfs_id,b.name AS skfsname,a.sums
FROM dbo.u_orderskfs AS a
INNER JOIN dbo.view_skfs AS b ON a.skfs_id = b.id
WHERE a.code = @id
AND a.skfs_id != '9003'", new { id = id });

                    // A bill with a skfs_id 2008 settlement row cannot be merged into.
                    if (dbNowSkfsArr.Count() > 0)
                    {
                        if (db.ExistsSql("SELECT a.skfs_id,a.sums FROM dbo.u_orderskfs AS a WHERE a.code = @id AND skfs_id = '2008'", new { id = id }))
                        {
                            self.ShowRaiseMessage("已执行促销，不允许合单！");
                        }
                    }
                    //数据
                    DbArray dbArr = db.Query(@"
SELECT a.clothing_id,a.style_id,a.color_id,a.size_id,a.nums,a.x_price,a.j_cost,a.j_price,a.s_price,a.discount,a.comment
FROM " + temp_name + @" AS a
ORDER BY a.styleid,a.colorid,a.size_order,a.sizeid", new { id = id });

                    // Existing lines are grouped by clothing, x_price, s_price and show order with
                    // quantities summed, so repeats of one clothing at one price collapse into one
                    // row. A null showorder is read as 9999.
                    DbArray dbNowArr = db.Query(@"
SELECT b.clothing_id,MAX(c.style_id) AS style_id,MAX(c.color_id) AS color_id,MAX(c.size_id) AS size_id,
	   SUM(b.nums) AS nums,b.x_price,MAX(b.j_cost) AS j_cost,MAX(b.j_price) AS j_price,b.s_price,MAX(b.discount) AS discount,
	   MAX(a.comment) AS comment,ISNULL(b.showorder,9999) AS showorder
FROM dbo.u_order AS a
INNER JOIN dbo.u_ordersub AS b ON a.id = b.code
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
WHERE a.id = @id
GROUP BY b.clothing_id,c.clothingid,b.x_price,b.s_price,ISNULL(b.showorder,9999)
ORDER BY ISNULL(b.showorder,9999),c.clothingid", new { id = id });

                    //接收数组
                    DbArray dbSubArr = new DbArray();

                    // Each draft row either adds its quantity to a matching existing row or is
                    // queued in dbSubArr as a new line.
                    foreach (DbObject dbSub in dbArr)
                    {
                        //检测开关
                        bool add = true;

                        //款号
                        string clothing_id = dbSub.GetString("clothing_id");

                        //数量
                        int nums = dbSub.GetInt32("nums");

                        //价格
                        decimal s_price = dbSub.GetDecimal("s_price");

                        // With no existing lines every draft row is new.
                        if (dbNowArr.Count() > 0)
                        {
                            foreach (DbObject dbNow in dbNowArr)
                            {
                                //款号
                                string now_clothing_id = dbNow.GetString("clothing_id");

                                //数量
                                int now_nums = dbNow.GetInt32("nums");

                                //价格
                                decimal now_s_price = dbNow.GetDecimal("s_price");

                                // acc matches on clothing and price, merge on clothing alone. For
                                // example, draft X 2 @ 90 with existing X 3 @ 100 becomes X 5 @
                                // 100 under merge, but a separate X 2 @ 90 line under acc.
                                if (by_merge == "acc")
                                {
                                    if (clothing_id == now_clothing_id && s_price == now_s_price)
                                    {
                                        // The first matching existing row takes the quantity and
                                        // the search stops, so a draft row is never counted twice.
                                        dbNow.Set("nums", now_nums + nums);
                                        add = false;
                                        break;
                                    }
                                }
                                else
                                {
                                    if (clothing_id == now_clothing_id)
                                    {
                                        dbNow.Set("nums", now_nums + nums);
                                        add = false;
                                        break;
                                    }
                                }
                            }
                            // Only unmatched rows are queued; matched ones now live in dbNowArr
                            // through the updated nums.
                            if (add)
                            {
                                dbSubArr.Add(dbSub);
                            }
                        }
                        else
                        {
                            dbSubArr.Add(dbSub);
                        }
                    }

                    //最大排序号
                    int max_showorder = 1;

                    // With no existing lines numbering starts after 1; otherwise it continues
                    // after the highest show order, which is 9999 if any existing line had none.
                    if (dbNowArr.Count() > 0)
                    {
                        max_showorder = dbNowArr.Max(x => x.GetInt32("showorder"));
                    }

                    var totalArr = dbNowArr;
                    foreach (var item in dbSubArr)
                    {
                        // New lines are numbered after the existing maximum in queue order, e.g.
                        // max 5 with two new lines gives 6 and 7, or 2 and 3 when the bill had no
                        // lines.
                        item.Set("showorder", max_showorder + dbSubArr.IndexOf(item) + 1);
                        totalArr.Add(item);
                    }


                    //总额
                    decimal m_sums = 0;

                    // The bill total is recomputed from every line, existing and new, as nums ×
                    // s_price.
                    foreach (var item in totalArr)
                    {
                        m_sums += item.GetDecimal("nums") * item.GetDecimal("s_price");
                    }

                    // skfs_id 2007 amounts are subtracted from the total, e.g. 400 of goods with a
                    // 2007 row of 50 leaves 350.
                    foreach (var item in dbNowSkfsArr)
                    {
                        if (item.GetString("skfs_id") == "2007")
                        {
                            m_sums = m_sums - item.GetDecimal("sums");
                        }
                    }
                    // Any skfs_id 2001 row takes the remaining total, replacing its old amount,
                    // e.g. 350 in the example above.
                    foreach (var item in dbNowSkfsArr)
                    {
                        if (item.GetString("skfs_id") == "2001")
                        {
                            item.Set("sums", m_sums);
                        }
                    }
                    //结算信息
                    DbArray dbSkfsArr = new DbArray();

                    // Existing settlement rows are re-posted with their own id, code and sums, all
                    // labelled 现金. A bill without any gets a single 2001 row for the full total.
                    if (dbNowSkfsArr.Count() > 0)
                    {
                        foreach (var item in dbNowSkfsArr)
                        {
                            dbSkfsArr.Add(new DbObject(new Dictionary<string, object>() {
                                        { "id", item.GetString("skfs_id") },
                                        { "code", item.GetString("code") },
                                        { "skfsname", "现金" },
                                        { "sums", item.GetDecimal("sums") },
                                        { "comment", "" },
                                        { "sub_id", "" }
                                    }));
                        }
                    }
                    else
                    {
                        dbSkfsArr.Add(new DbObject(new Dictionary<string, object>() {
                                        { "id", "2001" },
                                        { "code", "2001" },
                                        { "skfsname", "现金" },
                                        { "sums", m_sums },
                                        { "comment", "" },
                                        { "sub_id", "" }
                                    }));
                    }
                    //构建数据
                    PostHelper postData = new PostHelper();

                    // The existing bill id, set_date and comment are sent back so the edit API
                    // rewrites that bill with the full line and settlement arrays.
                    postData.AddItem("id", id);
                    postData.AddItem("customer_id", customer_id);
                    postData.AddItem("employe_id", employe_id);
                    postData.AddItem("set_date", dbNowOrder.GetString("set_date"));
                    postData.AddItem("comment", dbNowOrder.GetString("comment"));
                    postData.AddItem("arr_sub", JsonHelper.ModelToJson(totalArr));
                    postData.AddItem("arr_skfs", JsonHelper.ModelToJson(dbSkfsArr));
                    postData.AddItem("d_type", "0");
                    postData.AddItem("byemp", "1");

                    //获取调用方法
                    var subResult = postData.Invoke(self, "business.weixin.wholesale.retail.item.eidt", new DbArray(), m_UserInfo, false);

                    // Success with empty Data counts as a failure here, but this branch only sets
                    // the result and raises nothing, so the transaction is still committed below.
                    bool flag = subResult.Success;

                    if (flag)
                    {
                        if (string.IsNullOrWhiteSpace(subResult.Data))
                        {
                            result.Success = false;

                            result.MessageInfo = "生成失败！" + result.MessageInfo;
                        }
                        else
                        {
                            result.Data = subResult.Data;
                        }
                    }
                    else
                    {
                        result.Success = false;

                        result.MessageInfo = subResult.MessageInfo;
                    }
                }
                else if (by_merge == "add")
                {
                    // New bills take the temp table rows as they are, with no regrouping or
                    // ordering.
                    DbArray dbArr = db.Query(@"
SELECT a.clothing_id,a.style_id,a.color_id,a.size_id,
	   a.nums,a.x_price,a.j_cost,a.j_price,a.s_price,a.discount,a.comment
FROM " + temp_name + @" AS a");

                    //操作员
                    DbObject m_UserInfo = new DbObject();
                    m_UserInfo.Add("UserId", self.UserInfo.GetString("userid_auto"));
                    m_UserInfo.Add("UserName", self.UserInfo.GetString("username"));
                    //结算信息
                    DbObject dbSum = db.QueryItem("SELECT SUM(a.spsums) AS spsums FROM " + temp_name + " AS a");


                    // The new bill gets one 2001 settlement row for the sum of spsums over the
                    // temp table.
                    DbArray dbSkfsArr = new DbArray();

                    dbSkfsArr.Add(new DbObject(new Dictionary<string, object>() {
                        { "id", "2001" },
                        { "code", "2001" },
                        { "skfsname", "现金" },
                        { "sums", dbSum.GetDecimal("spsums") },
                        { "comment", "" },
                        { "sub_id", "" }
                    }));
                    //构建数据
                    PostHelper postData = new PostHelper();

                    // The same-day lookups filter on by_look = 1 and the bill type, the values
                    // this payload carries as by_look and by_bill_type.
                    postData.AddItem("customer_id", customer_id);
                    postData.AddItem("employe_id", employe_id);
                    postData.AddItem("d_type", "0");
                    postData.AddItem("arr_sub", JsonHelper.ModelToJson(dbArr));
                    postData.AddItem("arr_skfs", JsonHelper.ModelToJson(dbSkfsArr));
                    postData.AddItem("byemp", "1");
                    postData.AddItem("by_look", "1");
                    // The bill date is the current time from self.GetDate, so this bill falls on
                    // today for the same-day lookups.
                    postData.AddItem("set_date", self.GetDate.ToString());
                    postData.AddItem("comment", dbIndent.GetString("comment"));
                    postData.AddItem("by_bill_type", by_bill_type);
                    postData.AddItem("add_wl", "0");

                    //获取调用方法
                    var subResult = postData.Invoke(self, "business.weixin.wholesale.retail.item.add", new DbArray(), m_UserInfo, false);

                    // Unlike the merge branch, this branch also raises the message on failure, not
                    // just setting it on the result.
                    bool flag = subResult.Success;

                    if (flag)
                    {
                        if (string.IsNullOrWhiteSpace(subResult.Data))
                        {
                            result.Success = false;

                            result.MessageInfo = "生成失败！" + result.MessageInfo;

                            self.ShowRaiseMessage("生成失败！" + result.MessageInfo);
                        }
                        else
                        {
                            result.Data = subResult.Data;
                        }
                    }
                    else
                    {
                        result.Success = false;

                        result.MessageInfo = subResult.MessageInfo;

                        self.ShowRaiseMessage(subResult.MessageInfo);
                    }
                }
                else
                {
                    // Reached when by_merge is not "merge", "acc" or "add".
                    self.ShowRaiseMessage("类型未知，生成失败！");
                }

                // The commit covers everything the branches ran on this connection.
                db.Commit();
            }
            return result;
        }
        /// <summary>
        /// 检测生成补货单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.wholesale.lookpicture.indent.indentbh.check", "检测生成补货单")]
        public CloudDataEntity CheckWholeSaleLookPictureIndentIndentBh()
        {
            // Replenishment counterpart of the sales check. The open u_indent must match the
            // draft's setdepot_id, depot_id and customer_id, have states 0 and by_look = 1, and be
            // set today. No settlement or price comparison is made, so Tag is only 0 or 1.
            CloudDataEntity result = new CloudDataEntity();

            //数据库
            using (DbBase db = self.GetDbBase())
            {
                //实体
                var da = new DAIndent();

                //变量
                string employe_id = self.Get("employe_id").Value;

                //验证
                self.CheckStringParams("登陆帐号", employe_id, true, 301);

                DbObject dbIndent = db.QueryItem("SELECT * FROM dbo.u_picture_indent AS a WHERE a.employe_id = @employe_id", new { employe_id = employe_id });

                if (!db.ExistsSql("SELECT TOP 1 1 FROM dbo.u_picture_indentsub AS a WHERE a.code = @id", new { id = dbIndent.GetString("id") }))
                {
                    self.ShowRaiseMessage("当前下单明细为空，请先下单！");
                }

                // The depot pair and customer come from the draft header and must all match for a
                // u_indent to count as today's open order.
                var setdepot_id = dbIndent.GetString("setdepot_id");

                var depot_id = dbIndent.GetString("depot_id");

                var customer_id = dbIndent.GetString("customer_id");

                DbObject dbOrder = db.QueryItem("SELECT TOP 1 * FROM dbo.u_indent AS a WHERE a.states = 0 AND a.by_look = 1 AND a.setdepot_id = @setdepot_id AND a.depot_id = @depot_id AND a.customer_id = @customer_id AND CONVERT(VARCHAR(10),a.set_date,120) = CONVERT(VARCHAR(10),GETDATE(),120) ORDER BY cr_date DESC", new { customer_id = customer_id, setdepot_id = setdepot_id, depot_id = depot_id });

                var indent_id = dbIndent.GetString("id");

                var indents_id = dbOrder.GetString("id");

                var temp_table = self.GetTempTable;

                // Same column set as the sales temp table, but ordered only by style, colour and
                // size, ignoring the draft's show order and price.
                db.Execute(@"
SELECT a.id,a.clothing_id,b.clothingid,b.style_id,b.color_id,b.size_id,c.styleid,d.colorid,e.sizeid,
	   e.showorder AS size_order,a.nums,c.x_price,c.j_cost,b.j_price,a.s_price,
	   CAST(1 AS NUMERIC(18, 6)) AS discount,a.nums * a.s_price AS spsums,c.jy_price,
       c.x_price AS one_s_price,CAST(1 AS NUMERIC(18, 6)) AS cus_discount,c.px_price,c.k_price,a.comment
INTO " + temp_table + @"
FROM dbo.u_picture_indentsub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
INNER JOIN dbo.b_style AS c ON b.style_id = c.id
INNER JOIN dbo.b_color AS d ON b.color_id = d.id
INNER JOIN dbo.b_size AS e ON b.size_id = e.id
WHERE a.code = @id AND a.nums > 0
ORDER BY c.styleid,d.colorid,e.showorder,e.sizeid", new { id = indent_id });

                //检测是否生成
                if (string.IsNullOrWhiteSpace(indents_id))
                {
                    // No open replenishment order today, so Tag 0; the temp table name is still
                    // returned.
                    result.Tag = 0;
                    result.Data = temp_table;
                    return result;
                }
                // An open replenishment order from today exists; Tag 1 with the same temp table.
                result.Tag = 1;
                result.Data = temp_table;
            }

            return result;
        }

        #endregion 方法
    }
}
