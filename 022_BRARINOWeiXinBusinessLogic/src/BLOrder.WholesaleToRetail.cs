/*
 * Converts an existing order into a new retail sale, and serves a paged breakdown of one style's
 * wholesale-order quantities in one of three column layouts. The page method builds the column
 * list itself. It then has the data-access layer fill a temp table for the style and pages through
 * that table. The private conversion routine runs every step on the caller's db connection. It
 * inserts the sale header first, then detail and style rows, then copies payments, staff,
 * promotions and coupons, and applies any points deduction. Totals, status and confirmation come
 * last, because they read or update rows written earlier. Two helpers report whether a URL answers
 * with a usable response.
 */
using BRARINO.WeiXin.DataAccess;
using Cloud.Public;
using Cloud.Domain.BusinessLogic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Cloud.Public.Entity;
using Cloud.Public.BusinessLogic;
using Cloud.Public.BusinessLogic.tools;
using Cloud.Public.DataAccess.system;
using System.Data;
using Cloud.WeiXin.Entity;

namespace BRARINO.WeiXin.BusinessLogic
{
    public partial class BLOrder : BaseBusiness
    {
        /// <summary>
        /// Reads style_id, dtype_name, pageindex and pagenumber through self. It returns the column
        /// definitions and one page of rows, serialised together into res.Data, and puts the row
        /// count reported by the pager in RecordCount.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.orderbygroup.sub.page.get", "批发需求订单按明细查询")]
        public CloudDataEntity GetWholeSaleOrderInfoByGroupSub()
        {
            CloudDataEntity res = new CloudDataEntity();

            string styleId = self.Get("style_id").Value;
            // The style id is checked before the database connection is opened, so anything this
            // check raises happens without touching the database.
            self.CheckStringParams("款式编号", styleId, true, 301);

            // The using block disposes the connection once the page has been read and res filled;
            // res itself is returned after that.
            using (DbBase db = self.GetDbBase())
            {
                DAOrder dao = new DAOrder();
                //主表字段
                List<FieldsEntity> Fields = new List<FieldsEntity>();
                // dtype_name picks the layout: by SKU, by order or by customer. Any other value
                // adds no columns. The temp table is still filled and paged, so the call returns
                // rows with an empty Fields list.
                if (self.Get("dtype_name").Value == "按SKU")
                {
                    Fields.Add(new FieldsEntity() { Name = "#", Width = 40, Field = "sys_row_number", Fixed = true, Level = "" });
                    Fields.Add(new FieldsEntity() { Name = "款号", Width = 120, Field = "clothingid", Fixed = true, Level = "" });
                    Fields.Add(new FieldsEntity() { Name = "款式编号", Width = 95, Field = "styleid", Fixed = false, Level = "" });
                    Fields.Add(new FieldsEntity() { Name = "款式名称", Width = 95, Field = "style_name", Fixed = false, Level = "" });
                    // The two colour columns share the Level value "颜色", while the other
                    // identifying columns leave Level empty.
                    Fields.Add(new FieldsEntity() { Name = "颜色", Width = 75, Field = "colorid", Fixed = false, Level = "颜色" });
                    Fields.Add(new FieldsEntity() { Name = "颜色", Width = 75, Field = "color_name", Fixed = false, Level = "颜色" });
                    Fields.Add(new FieldsEntity() { Name = "尺码", Width = 55, Field = "sizeid", Fixed = false, Level = "" });

                    Fields.Add(new FieldsEntity() { Name = "订单数", Width = 55, Field = "order_znums", Fixed = true, SumType = "sum" });

                    Fields.Add(new FieldsEntity() { Name = "需求数", Width = 55, Field = "indent_znums", Fixed = true, Group = "sum" });
                    Fields.Add(new FieldsEntity() { Name = "调货数", Width = 55, Field = "mh_znums", Fixed = false, SumType = "sum" });
                    Fields.Add(new FieldsEntity() { Name = "配货数", Width = 55, Field = "ph_znums", Fixed = false, SumType = "sum" });
                    Fields.Add(new FieldsEntity() { Name = "发货数", Width = 55, Field = "fh_znums", Fixed = false, SumType = "sum" });

                    Fields.Add(new FieldsEntity() { Name = "欠货数", Width = 55, Field = "qf_znums", Fixed = false, SumType = "sum" });
                    Fields.Add(new FieldsEntity() { Name = "需配差", Width = 70, Field = "xpcy_znums", Fixed = false, SumType = "sum" });
                    Fields.Add(new FieldsEntity() { Name = "需发差", Width = 70, Field = "xfcy_znums", Fixed = false, SumType = "sum" });
                    Fields.Add(new FieldsEntity() { Name = "配发差", Width = 70, Field = "pfcy_znums", Fixed = false, SumType = "sum" });
                }
                else if (self.Get("dtype_name").Value == "按单")
                {
                    // The by-order layout adds date, batch and customer as fixed columns before
                    // the shared quantity columns.
                    Fields.Add(new FieldsEntity() { Name = "#", Width = 55, Field = "sys_row_number", Click = false, Fixed = true });
                    Fields.Add(new FieldsEntity() { Name = "日期", Width = 70, Field = "set_date", Fixed = true, SumType = "" });
                    Fields.Add(new FieldsEntity() { Name = "批次", Width = 70, Field = "boxid", Fixed = true, SumType = "" });
                    Fields.Add(new FieldsEntity() { Name = "客户", Width = 120, Field = "customer_name", Fixed = true, SumType = "" });

                    Fields.Add(new FieldsEntity() { Name = "订单数", Width = 55, Field = "order_znums", Fixed = true, SumType = "sum" });

                    Fields.Add(new FieldsEntity() { Name = "需求数", Width = 55, Field = "indent_znums", Fixed = true, Group = "sum" });
                    Fields.Add(new FieldsEntity() { Name = "调货数", Width = 55, Field = "mh_znums", Fixed = false, SumType = "sum" });
                    Fields.Add(new FieldsEntity() { Name = "配货数", Width = 55, Field = "ph_znums", Fixed = false, SumType = "sum" });
                    Fields.Add(new FieldsEntity() { Name = "发货数", Width = 55, Field = "fh_znums", Fixed = false, SumType = "sum" });

                    Fields.Add(new FieldsEntity() { Name = "欠货数", Width = 55, Field = "qf_znums", Fixed = false, SumType = "sum" });
                    Fields.Add(new FieldsEntity() { Name = "需配差", Width = 70, Field = "xpcy_znums", Fixed = false, SumType = "sum" });
                    Fields.Add(new FieldsEntity() { Name = "需发差", Width = 70, Field = "xfcy_znums", Fixed = false, SumType = "sum" });
                    Fields.Add(new FieldsEntity() { Name = "配发差", Width = 70, Field = "pfcy_znums", Fixed = false, SumType = "sum" });
                    // Bill type, creator, creation time and remark appear only in the by-order
                    // layout, and each has an empty SumType.
                    Fields.Add(new FieldsEntity() { Name = "单据类型", Width = 110, Field = "selltype", Fixed = false, SumType = "" });
                    Fields.Add(new FieldsEntity() { Name = "创建人", Width = 70, Field = "cr_name", Fixed = false, SumType = "" });
                    Fields.Add(new FieldsEntity() { Name = "创建时间", Width = 160, Field = "cr_date", Fixed = false, SumType = "" });
                    Fields.Add(new FieldsEntity() { Name = "备注", Width = 130, Field = "comment", Fixed = false, SumType = "" });
                }
                else if (self.Get("dtype_name").Value == "按客户")
                {
                    // The by-customer layout has only the row number and customer before the same
                    // quantity and difference columns.
                    Fields.Add(new FieldsEntity() { Name = "#", Width = 55, Field = "sys_row_number", Click = false, Fixed = true });
                    Fields.Add(new FieldsEntity() { Name = "客户", Width = 90, Field = "customer_name", Click = false, Fixed = true });

                    Fields.Add(new FieldsEntity() { Name = "订单数", Width = 55, Field = "order_znums", Fixed = true, SumType = "sum" });
                    Fields.Add(new FieldsEntity() { Name = "需求数", Width = 55, Field = "indent_znums", Fixed = true, Group = "sum" });
                    Fields.Add(new FieldsEntity() { Name = "调货数", Width = 55, Field = "mh_znums", Fixed = false, SumType = "sum" });
                    Fields.Add(new FieldsEntity() { Name = "配货数", Width = 55, Field = "ph_znums", Fixed = false, SumType = "sum" });
                    Fields.Add(new FieldsEntity() { Name = "发货数", Width = 55, Field = "fh_znums", Fixed = false, SumType = "sum" });

                    Fields.Add(new FieldsEntity() { Name = "欠货数", Width = 55, Field = "qf_znums", Fixed = false, SumType = "sum" });
                    Fields.Add(new FieldsEntity() { Name = "需配差", Width = 70, Field = "xpcy_znums", Fixed = false, SumType = "sum" });
                    Fields.Add(new FieldsEntity() { Name = "需发差", Width = 70, Field = "xfcy_znums", Fixed = false, SumType = "sum" });
                    Fields.Add(new FieldsEntity() { Name = "配发差", Width = 70, Field = "pfcy_znums", Fixed = false, SumType = "sum" });
                }

                // 结果中的临时表名
                string tempTable = self.GetTempTable;
                // 样品图的地址前缀
                string picTxt = ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/";
                // This must run before the page query, because that query reads nothing but the
                // temp table named here. The picture prefix and the full request parameters are
                // passed in together with the style id.
                dao.GetWholeSaleOrderInfoByGroupSub(db, styleId, tempTable, picTxt, self.Params);
                // pagenumber sets the page size and pageindex selects the page within the temp
                // table.
                int pageNum = self.Get("pagenumber").AsInt32;
                // 明细数据
                DbPageTable pageTable = new DbPageTable()
                {
                    PageIndex = self.Get("pageindex").ToInt32(),
                    PageSize = pageNum
                };
                StringBuilder sql = new StringBuilder();
                // Every column of the temp table is selected, so the returned rows carry whatever
                // columns the data-access call wrote, not only those listed in Fields.
                sql.AppendLine("SELECT * FROM " + tempTable + " AS a");
                pageTable.Sql = sql.ToString();
                // The pager is given xuhao as its key column, so the temp table has to contain an
                // xuhao column for the page query to work.
                pageTable.PrimaryKey = "xuhao";
                // An empty parameter object is passed because the SQL text has no parameters.
                pageTable = db.PageQuery(pageTable, new { });

                DbObject data = new DbObject();
                // Fields and the page rows are each serialised on their own before the container
                // holding them is serialised into res.Data.
                data.Set("Fields", JsonHelper.ModelToJson(Fields));
                data.Add("Data", JsonHelper.ModelToJson(pageTable.Data));

                res.Data = JsonHelper.ModelToJson(data);
                res.RecordCount = pageTable.RecordCount;
            }

            return res;
        }
        /// <summary>
        /// 判断url是否存在
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        private static bool JudgeFileExist(string url)
        {
            try
            {
                // Sends a HEAD request with a one-second timeout and returns true only when the
                // final status is 200. A malformed URL throws in the Uri constructor, and 4xx/5xx
                // replies throw WebException from GetResponse. A timeout also throws. The catch
                // turns each of these into false.
                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.CreateDefault(new Uri(url));
                //发送请求  
                request.Method = "HEAD";
                //设置超时时间
                request.Timeout = 1000;
                // Disposing the response releases the connection even though only the status code
                // is read.
                using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse())
                {
                    return response.StatusCode == System.Net.HttpStatusCode.OK;
                }
            }
            catch
            {
                //远程服务器异常
                return false;
            }
        }

        /// <summary>
        /// Unlike the HEAD probe, this issues the scheme's default request, a GET for http, with
        /// the default timeout. Any response that comes back without an exception counts as
        /// existing, whatever its status or content.
        /// </summary>
        private bool RemoteFileExists(string fileUrl)
        {
            bool result = false;
            System.Net.WebResponse webRes = null;
            try
            {
                System.Net.WebRequest webReq = System.Net.WebRequest.Create(fileUrl);
                webRes = webReq.GetResponse();
                result = (webRes == null ? false : true);
            }
            catch (Exception)
            {
                result = false;
            }
            finally
            {
                if (webRes != null)
                {
                    // Closing in finally releases the response on both the success and the
                    // exception path.
                    webRes.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// Copies order id into a new retail sale on the caller's connection. It returns the new
        /// sale id in Data and the source order id in MessageInfo, because data.code is set to id.
        /// </summary>
        private CloudDataEntity WholeSaleOrderToRetail(DbBase db, string id)
        {
            CloudDataEntity res = new CloudDataEntity();

            DAOrder dao = new DAOrder();
            DASystemFormBill daFormBill = new DASystemFormBill();

            // The new sale id is taken once, up front, because the header, every child row, the
            // totals update and the status update all refer to it.
            string new_id = self.NewId;

            DbObject idata = dao.GetOrder(db, id);
            // A missing order stops the conversion before a bill number is drawn or any row is
            // written.
            if (idata.Count == 0)
            {
                throw new ResultException("订单不存在，请重新做单！");
            }

            // A bill number for the wxapp_retail form type is drawn under the current user's auto
            // id. It goes into m_code, while code keeps the source order id.
            string order_code = daFormBill.GetID(db, EnumFormType.wxapp_retail, self.UserInfo.GetString("userid_auto"), id);

            // Most header values are copied from the order. set_date keeps the order's date, while
            // vip_date and sale_date take the current time. The status flags start at fixed
            // values. guid repeats the order's boxid and channel_id takes vip_emp_id. The copied
            // totals are partly overwritten later by the fcalcsums update and the summary update.
            var data = new
            {
                id = new_id,
                tb_status = 0,
                code = id,
                m_code = order_code,
                boxid = idata.GetValue("boxid"),
                selltype = idata.GetValue("selltype"),
                d_type = idata.GetValue("d_type"),
                depot_id = idata.GetString("depot_id"),
                vipuser_id = idata.GetString("vipuser_id"),
                viptype_id = idata.GetString("viptype_id"),
                set_date = idata.GetDateTime("set_date"),
                znums = idata.GetValue("znums"),
                spsums = idata.GetValue("spsums"),
                xpsums = idata.GetValue("xpsums"),
                jcsums = idata.GetValue("jcsums"),
                jpsums = idata.GetValue("jpsums"),
                ssums = idata.GetValue("ssums"),
                cxsums = idata.GetValue("cxsums"),
                xjprice = idata.GetValue("xjprice"),
                zlsums = idata.GetValue("zlsums"),
                xssums = idata.GetValue("xssums"),
                fcalcsums = idata.GetValue("fcalcsums"),
                yhsums = idata.GetValue("yhsums"),
                vip_balance = idata.GetValue("vip_balance"),
                vip_waysums = idata.GetValue("vip_waysums"),
                vip_date = self.GetDate,
                retail_class = idata.GetValue("retail_class"),
                retail_weather = idata.GetValue("retail_weather"),
                retail_temperature = idata.GetValue("retail_temperature"),
                retail_receipt = idata.GetValue("retail_receipt"),
                retail_card = idata.GetValue("retail_card"),
                comment = idata.GetValue("comment"),
                dinghuo = 0,
                wx_submit = 0,
                sale_date = self.GetDate,
                sale_name = self.UserInfo.GetString("username"),
                sale_id = self.UserInfo.GetString("userid_auto"),
                tb_bill_type = 1,
                tb_is_make = 0,
                customer_id = idata.GetValue("customer_id"),
                guid = idata.GetValue("boxid"),
                channel_id = idata.GetValue("vip_emp_id")
            };
            // The header is inserted before any detail row, because the fcalcsums update below
            // joins u_retail to u_retailsub on this id.
            dao.add(db, data);

            // The source order lines feed both the style rows and the detail rows, so both
            // projections below must see the same set in the same order.
            DbArray style_data = dao.GetOrderSub(db, id);

            // The ToList makes each style row's NewId be evaluated once. Without it, the deferred
            // query would run again inside the Zip below and produce different ids, so style_code
            // would no longer match any u_retailstyle row.
            var res_data_style = (from t1 in style_data
                                  orderby t1.GetString("styleid")
                                  select new
                                  {
                                      // Each style row takes a fresh id. code holds the colour id.
                                      // j_price and x_price both take the line's xssums, and
                                      // s_price takes its spsums.
                                      id = self.NewId,
                                      states = 0,
                                      boxid = t1.GetValue("boxid"),
                                      style_id = t1.GetString("styleid"),
                                      code = t1.GetString("colorid"),
                                      nums = t1.GetInt32("znums"),
                                      j_cost = t1.GetDecimal("cost_price_sum"),
                                      j_price = t1.GetDecimal("xssums"),
                                      x_price = t1.GetDecimal("xssums"),
                                      s_price = t1.GetDecimal("spsums"),
                                      discount = t1.GetDecimal("discount"),
                                      comment = t1.GetValue("comment")
                                  }).ToList();

            // Each style row is paired with the order line it was made from (both in styleid
            // order), so each order line gives one detail row.
            var res_data_style_boxid = res_data_style.Zip(style_data.OrderBy(t2 => t2.GetString("styleid")), (t1, t2) => new
                                       {
                                           id = self.NewId,
                                           code = data.id,
                                           style_code = t1.id,
                                           clothing_id = t2.GetString("clothing_id"),
                                           nums = t2.GetInt32("znums"),
                                           j_cost = t2.GetDecimal("cost_price"),
                                           j_price = t2.GetDecimal("xjprice"),
                                           x_price = t2.GetDecimal("xjprice"),
                                           discount = t2.GetDecimal("discount"),
                                           s_price = t2.GetDecimal("s_price"),
                                           fcalcprice = t2.GetDecimal("fcalcprice"),
                                           fssums = t2.GetDecimal("fssums"),
                                           fcalcsums = t2.GetDecimal("fcalcsums"),
                                           back = 0,
                                           vipcentum = t2.GetDecimal("vipcentum"),
                                           vips_price = t2.GetDecimal("vips_price"),
                                           cr_date = self.GetDate,
                                           cr_name = self.UserInfo.GetString("username"),
                                           comment = t2.GetValue("comment"),
                                           emp_id = t2.GetValue("emp_id")
                                       });

            BulkCopyHelper bulk = new BulkCopyHelper();
            // The JSON round trip turns the anonymous rows into a DataTable whose column names are
            // the property names. GetTMPtable loads that table into a temporary table and returns
            // its name.
            DataTable dt = JsonHelper.JsonToModel<DataTable>(JsonHelper.ModelToJson(res_data_style_boxid));

            string tdb_ordersub = bulk.GetTMPtable(dt, self);

            DataTable dt1 = JsonHelper.JsonToModel<DataTable>(JsonHelper.ModelToJson(res_data_style));
            string t_retailstyle = bulk.GetTMPtable(dt1, self);

            // The detail rows are copied into u_retailsub with code set to the new sale id and
            // style_code pointing at the style row they were paired with.
            db.Execute(@"
INSERT INTO u_retailsub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price,fcalcprice,fssums,fcalcsums,back,vipcentum,vips_price,cr_date,cr_name,comment,emp_id)
SELECT id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price,fcalcprice,fssums,fcalcsums,back,vipcentum,vips_price,cr_date,cr_name,comment,emp_id
FROM " + tdb_ordersub + " AS a");

            // The copied boxid is replaced by 'L' plus the row number, zero-padded to five digits
            // and numbered in id order. Row 1 gives L00001 and row 12 gives L00012.
            db.Execute(@"
INSERT INTO u_retailstyle(id,states,boxid,style_id,code,nums,j_cost,j_price,x_price,s_price,discount,comment)
SELECT id,states,'L' + REPLICATE('0',5 - LEN(ROW_NUMBER() OVER(ORDER BY a.id))) + CAST(ROW_NUMBER() OVER(ORDER BY a.id) AS VARCHAR(100)) AS boxid,style_id,code,nums,j_cost,j_price,x_price,s_price,discount,comment
FROM " + t_retailstyle.ToString() + " AS a");

            // Resets the header's fcalcsums to the sum of its detail rows; for example, details of
            // 30 and 45 give 75. The inner query filters on selltype '客户批发', so for any other sell
            // type nothing joins and the copied value stays.
            db.Execute(@"
UPDATE aa SET aa.fcalcsums = bb.fcalcsums
FROM dbo.u_retail AS aa
INNER JOIN (
	SELECT a.id,a.selltype,a.cr_date,SUM(b.fcalcsums) AS fcalcsums
	FROM u_retail AS a
	INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
	WHERE a.selltype = '客户批发' AND a.id = @id
	GROUP BY a.id,a.selltype,a.cr_date
) AS bb ON aa.id = bb.id", new { id = new_id });

            // ISNULL turns a missing use_occupy_sums into 0, and 0 sends the conversion down the
            // plain-copy branch below.
            DbObject retailskfs = db.QueryItem("SELECT a.id,a.cz_id,ISNULL(a.use_occupy_sums, 0) AS use_occupy_sums FROM u_order AS a WHERE a.id = @id", new { id });
            if (retailskfs.GetDecimal("use_occupy_sums") > 0)
            {
                // When the order uses a positive occupied amount, the payment rows are read
                // through the order's cz_id rather than the order id itself.
                DbArray ischkskfs = dao.GetRetailSkfs(db, retailskfs.GetString("cz_id"));
                //有预存，直接用客户销售单可以添加支付方式
                foreach (DbObject skfs in ischkskfs)
                {
                    // For entries with skfs_id 9003, the order's spsums is added before copying.
                    // For example, an entry of 200 with spsums 150 is written as 350. The change
                    // is made on the fetched object and is then carried into skfsdata.
                    if (skfs.GetString("skfs_id") == "9003")
                    {
                        //--扣除预存本金，销售单支付方式显示成“预存冲账”，该金额追加到现金或 微信 支付方式上
                        skfs.Set("sums", idata.GetDecimal("spsums") + skfs.GetDecimal("sums"));
                    }

                    var skfsdata = new
                    {
                        id = self.NewId,
                        id_m = new_id,
                        skfs_id = skfs.GetValue("skfs_id"),
                        sums = skfs.GetValue("sums"),
                        bycard = skfs.GetValue("bycard"),
                        comment = skfs.GetValue("comment"),
                        cr_name = self.UserInfo.GetString("username"),
                        cr_date = self.GetDate,
                        byfcalc = skfs.GetValue("byfcalc")
                    };
                    // Each payment row gets a new id and is attached to the new sale through id_m,
                    // with the current user and time as creator.
                    dao.AddRetailSkfs(db, skfsdata);
                }
            }
            else
            {
                //没有预存，直接拷贝
                DbArray skfs_arr = dao.GetRetailSkfs(db, id);
                // Without an occupied amount, the order's own payment rows are copied unchanged
                // apart from new ids, id_m and creator fields.
                foreach (DbObject iskfs in skfs_arr)
                {
                    var skfsdata = new
                    {
                        id = self.NewId,
                        id_m = new_id,
                        skfs_id = iskfs.GetValue("skfs_id"),
                        sums = iskfs.GetValue("sums"),
                        bycard = iskfs.GetValue("bycard"),
                        comment = iskfs.GetValue("comment"),
                        cr_name = self.UserInfo.GetString("username"),
                        cr_date = self.GetDate,
                        byfcalc = iskfs.GetValue("byfcalc")
                    };

                    dao.AddRetailSkfs(db, skfsdata);
                }
            }

            DbArray ischkemp = dao.GetRetailEmp(db, id);
            // Staff rows are copied with new ids and attached to the new sale, keeping each
            // employee and amount.
            foreach (DbObject iemp in ischkemp)
            {
                var empdata = new
                {
                    id = self.NewId,
                    id_m = new_id,
                    emp_id = iemp.GetValue("emp_id"),
                    sums = iemp.GetValue("sums"),
                    comment = iemp.GetValue("comment"),
                    cr_name = self.UserInfo.GetString("username"),
                    cr_date = self.GetDate
                };

                dao.AddRetailEmp(db, empdata);
            }

            DbArray promote = dao.GetRetailPromote(db, id);
            // Promotion rows, their item lines and their programme rows are copied in three
            // separate passes. Each row gets a new id and id_m set to the new sale.
            foreach (DbObject ipro in promote)
            {
                var prodata = new
                {
                    id = self.NewId,
                    id_m = new_id,
                    salespro_id = ipro.GetValue("salespro_id"),
                    salesact_id = ipro.GetValue("salesact_id"),
                    cxsums = ipro.GetValue("cxsums"),
                    givenums = ipro.GetValue("givenums"),
                    ticket_id = ipro.GetValue("ticket_id"),
                    centum = ipro.GetValue("centum")
                };

                dao.AddRetailPromote(db, prodata);
            }

            DbArray promotesub = dao.GetRetailPromoteSub(db, id);
            foreach (DbObject iprosub in promotesub)
            {
                var prosubdata = new
                {
                    id = self.NewId,
                    id_m = new_id,
                    salesact_id = iprosub.GetValue("salesact_id"),
                    clothing_id = iprosub.GetValue("clothing_id"),
                    nums = iprosub.GetValue("nums"),
                    x_price = iprosub.GetValue("x_price"),
                    discount = iprosub.GetValue("discount"),
                    s_price = iprosub.GetValue("s_price"),
                    spsums = iprosub.GetValue("spsums"),
                    cxdis = iprosub.GetValue("cxdis"),
                    cxs_price = iprosub.GetValue("cxs_price"),
                    cxsums = iprosub.GetValue("cxsums"),
                    boxid = iprosub.GetValue("boxid")
                };

                dao.AddRetailPromoteSub(db, prosubdata);
            }

            DbArray promotepro = dao.GetRetailPromotePro(db, id);
            foreach (DbObject ipropro in promotepro)
            {
                var propro = new
                {
                    id = self.NewId,
                    id_m = new_id,
                    salespro_id = ipropro.GetValue("salespro_id"),
                    znums = ipropro.GetValue("znums"),
                    spsums = ipropro.GetValue("spsums"),
                    cxsums = ipropro.GetValue("cxsums"),
                    yhsums = ipropro.GetValue("yhsums"),
                    sc_scale = ipropro.GetValue("sc_scale"),
                    pricetype = ipropro.GetValue("pricetype")
                };

                dao.AddRetailPromotePro(db, propro);
            }

            DbArray ticket = dao.GetOrderTicket(db, id);
            // The ticket service is created only when the order has coupons, and one instance
            // serves all of them.
            if (ticket.Count > 0)
            {
                Cloud.DataService.BusinessLogic.DSTicket dSTicket = new Cloud.DataService.BusinessLogic.DSTicket(self.Params);
                foreach (DbObject itic in ticket)
                {
                    // A coupon already marked as used throws at once. Coupons before it have
                    // already been written and confirmed on the same connection by then.
                    if (dao.chkRetailTickIsUse(db, itic.GetString("ticket_id")))
                    {
                        throw new ResultException("该优惠券已被使用，请重新选择优惠券！");
                    }

                    var ticdata = new
                    {
                        id = self.NewId,
                        id_m = new_id,
                        ticket_id = itic.GetString("ticket_id"),
                        ticket_value = itic.GetValue("ticket_value"),
                        use_date = self.GetDate,
                        use_name = self.UserInfo.GetString("username")
                    };

                    dao.addRetailTick(db, ticdata);


                    // After the coupon row is stored, the ticket service confirms it against the
                    // new sale id, depot, member and the order's date.
                    dSTicket.SureRetail(db, itic.GetString("ticket_id"), data.id, data.depot_id, data.vipuser_id, data.set_date);
                }
            }

            // The deduction runs only when dk_use is set and dk_centum is non-zero. The amount is
            // passed as a negative number to reduce the member's points, and it is linked to the
            // new sale id and the source order id.
            if (idata.GetBoolean("dk_use") && idata.GetDecimal("dk_centum") != 0)
            {

                // The current user's id and name are set on the parameters before the member
                // service is built from them.
                CloudParamEntity _param = self.Params;
                _param.UserId = self.UserInfo.GetString("userid");
                _param.UserName = self.UserInfo.GetString("username");

                Cloud.DataService.BusinessLogic.DSVipUser svr = new Cloud.DataService.BusinessLogic.DSVipUser(_param);
                svr.SetCentum_Dk(
                    db,
                    idata.GetString("vipuser_id"),
                    -1 * idata.GetDecimal("dk_centum"),
                    "积分抵扣",
                    "积分抵扣",
                    data.id,
                    data.code);
            }

            // The summary is read only after all detail, payment and promotion rows exist. Its
            // jcsums, xpsums and jpsums are written back as cbprice, tc_amount and xfcent_amount.
            DbObject summanydata = dao.GetRetailSummany(db, data.id);
            var summany = new
            {
                znums = summanydata.GetValue("znums"),
                spsums = summanydata.GetValue("spsums"),
                cbprice = summanydata.GetValue("jcsums"),
                tc_amount = summanydata.GetValue("xpsums"),
                xfcent_amount = summanydata.GetValue("jpsums")
            };
            dao.UpdateSummany(db, summany, data.id);

            /* 审核 */
            dao.edit_status(
                db,
                new
                {
                    states = 2,
                    check_states = 1,
                    check_id = self.UserInfo.GetString("userid_auto"),
                    check_name = self.UserInfo.GetString("username"),
                    check_date = data.set_date,
                    hx_states = 1,
                    hx_id = self.UserInfo.GetString("userid_auto"),
                    hx_name = self.UserInfo.GetString("username"),
                    hx_date = data.set_date,
                    dispose_date = data.set_date,
                    upd_name = self.UserInfo.GetString("username")
                },
                new { id = data.id });

            // Confirmation runs last, after the status update above marks the sale as checked.
            // That update sets the check and hx dates to the order's set_date rather than the
            // current time.
            var formSure = new BLFormSureDomain(self.Params, db);
            formSure.ChkSureRetail(EnumFormSureType.Sure, data.id, data.set_date, "");

            // Data carries the new sale id, while MessageInfo carries data.code, which is the
            // source order id and not the generated bill number.
            res.Data = data.id;
            res.MessageInfo = data.code;
            return res;
        }

    }
}
