/*
 * Settles a wholesale order being converted to retail: it runs a set of checks, then does all
 * posting inside one database transaction. Request parameters are read first. Checks switched on
 * by system parameters then run against the stored order before BeginTransaction: return dumping,
 * balance occupancy, inventory count and lock dates, and exclusive salesperson. Inside the
 * transaction the order row is marked settled, occupancy use is booked, and one of two branches
 * posts the customer receipt through BLCustomerAccountDomain.OrderSure. The non-indent branch may
 * generate a retail order and return documents, while the indent branch may create refund orders
 * and stock adjustments. After Commit, mall orders have their shared-stock records removed and a
 * message is published.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Cloud.DataService.BusinessLogic;
using Cloud.Domain.BusinessLogic;
using Cloud.Public;
using Cloud.Public.BusinessLogic;
using Cloud.Public.BusinessLogic.domain;
using Cloud.Public.BusinessLogic.RabbitMQ;
using Cloud.Public.BusinessLogic.system;
using Cloud.Public.DataAccess;
using Cloud.Public.DataAccess.business;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using BRARINO.WeiXin.DataAccess;
using Cloud.WeiXin.Entity;
using Cloud.ALiYun.Entity;

namespace BRARINO.WeiXin.BusinessLogic
{
	/// <summary>
	/// 订单管理
	/// </summary>
	[ApiAttr("订单管理")]
	public partial class BLOrder : BaseBusiness
	{
		/// <summary>
		/// 批发改零售-销售开单
		/// </summary>
		[ApiAttr("business.weixin.wholesale.retail.item.sure", "结算批发销售开单")]
		public CloudDataEntity SureWholeSaleRetail()
		{
			// rtn is returned in two places: early with Tag 996, or at the end. The indent branch
			// also hands it to AddOrderKd.
			CloudDataEntity rtn = new CloudDataEntity();
			// Every query, update and helper call below shares this one dbBase, so after
			// BeginTransaction all of them run inside the same transaction.
			using (DbBase dbBase = self.GetDbBase())
			{
				//单据类型
				string by_indent = self.Get("by_indent").Value;
				//单据编号
				string id = self.Get("id").Value;
				// id and customer_id are both checked as required codes within the code length
				// limit before any database read.
				self.CheckStringParams("单据编号", id, true, Cloud.Public.Entity.DictionaryType.DicSysItemLen.code.GetHashCode());

				//客户编号
				string customer_id = self.Get("customer_id").Value;
				self.CheckStringParams("客户", customer_id, true, Cloud.Public.Entity.DictionaryType.DicSysItemLen.code.GetHashCode());

				//是否结算（传进来的为空）
				string arr_checksubs = self.Get("arr_checksubs").Value;

				//付款方式
				string arr_skfs = self.Get("arr_skfs").Value;

				//零售明细
				DbArray arr_sub = JsonHelper.JsonToDbArray(self.Get("arr_sub").Value);

				//物流单
				DbObject obj_out_logistics = JsonHelper.JsonToDbObject(self.Get("arr_out_logistics").Value);

				#region 保存验证
				// Both order checks run before the order is loaded. The loaded objOrder then
				// supplies sure, set_date, depot, customer, selltype, d_type and bill for the rest
				// of the method.
				DAOrder dao_order = new DAOrder();
				dao_order.CheckOrderSub(dbBase, id);
				dao_order.CheckOrderCustom(dbBase, id);

				//取得订单数据
				DbObject objOrder = dao_order.GetOrder(dbBase, id);
				// A sure value above zero means the order is already settled; the settlement below
				// writes sure = 2.
				if (objOrder.GetInt32("sure") > 0)
				{
					self.ShowRaiseMessage("当前单据已结算，不允许此操作！");
				}

                #region 系统参数P1001337【批零结合是否开启防倒包校验】
                // For each style, the query sums this order's negative (return) quantities and the
                // quantities on this customer's other settled d_type 16 orders. It keeps the
                // styles whose returned total exceeds what was sold. Example: 30 returned against
                // 20 sold gives a row with outretail_nums 30 and retail_nums 20; 30 returned
                // against 40 sold gives no row.
                if (self.SystemParams.GetBoolean("P1001337"))
                {
                    //防倒包仅校验退货；通过过滤结算数量<0验证 并包含同款不同色码（需按款式汇总）
                    List<DbObject> list_exists = dbBase.Query(@"IF OBJECT_ID('tempdb..#temp_data_outretail') <> 0 DROP TABLE #temp_data_outretail
SELECT c.style_id,SUM(b.nums) AS nums
INTO #temp_data_outretail
FROM dbo.u_order AS a
INNER JOIN dbo.u_ordersub AS b ON a.id = b.code
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
WHERE a.id = @id
AND b.nums < 0
GROUP BY c.style_id

IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data_retail
SELECT c.style_id,SUM(b.nums) AS nums
INTO #temp_data_retail
FROM dbo.u_order AS a
INNER JOIN dbo.u_ordersub AS b ON a.id = b.code
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
WHERE a.d_type = 16
AND a.sure > 0
AND a.id != @id
AND a.customer_id = @customer_id
AND EXISTS(SELECT TOP 1 1 FROM #temp_data_outretail AS t1 WHERE t1.style_id = b.style_id)
GROUP BY c.style_id

SELECT CAST(a.style_id AS VARCHAR(50)) AS style_id,MAX(c.styleid) AS styleid,MAX(c.s_name) AS style_name,ABS(SUM(a.nums)) AS outretail_nums,SUM(b.nums) AS retail_nums
FROM #temp_data_outretail AS a
LEFT JOIN #temp_data_retail AS b ON a.style_id = b.style_id
INNER JOIN dbo.b_style AS c ON a.style_id = c.id
GROUP BY CAST(a.style_id AS VARCHAR(50))
HAVING ABS(SUM(ISNULL(a.nums,0))) > SUM(ISNULL(b.nums,0))", new
                    {
                        id,
                        customer_id
                    });
                    // An offending style stops settlement before the transaction starts. Instead
                    // of an error, the method returns a grid description, with Fields columns and
                    // Data rows, for the client to display.
                    if (list_exists.Count > 0)
                    {
                        DbArray arr = new DbArray();
                        arr.Add(new DbObject(new Dictionary<string, object>() {
                             { "name","款式编号"},{ "width",120},{ "field","styleid"},{ "fixed",false},{ "group",""}
                        }));
                        arr.Add(new DbObject(new Dictionary<string, object>() {
                             { "name","款式名称"},{ "width",110},{ "field","style_name"},{ "fixed",false},{ "group",""}
                        }));
                        arr.Add(new DbObject(new Dictionary<string, object>() {
                             { "name","退货数量"},{ "width",70},{ "field","outretail_nums"},{ "fixed",false},{ "group",""}
                        }));
                        arr.Add(new DbObject(new Dictionary<string, object>() {
                             { "name","销售数量"},{ "width",70},{ "field","retail_nums"},{ "fixed",false},{ "group",""}
                        }));

                        DbObject obj_ym = new DbObject();
                        obj_ym.Add("Fields", arr);
                        obj_ym.Add("Data", list_exists);

                        // Tag 996 marks this grid reply; nothing has been written to the database
                        // at this point.
                        rtn.Tag = 996;
                        rtn.Data = JsonHelper.ModelToJson(obj_ym);
                        return rtn;
                    }
                }
				#endregion

				#region 【开单页面跳确认按钮校验资金占用】
				//系统参数P1001325【批发开单后确认按钮，验证占用金额是否超出】
				if (self.SystemParams.GetBoolean("P1001325"))
				{
					#region 按批发开单实际收款+批发开单非实际金额和-客户余额(欠款-预收) 
					//非实际金额和
					decimal pz_sums = 0;
					// pz_sums adds the amounts of the payment lines whose id is not one of the
					// three excluded bank ids. Lines with an empty sums are skipped, so GetDecimal
					// is never read on them.
					foreach (DbObject obj_skfs in JsonHelper.JsonToDbArray(arr_skfs))
					{
						string bank_id = obj_skfs.GetString("id");

						//不是信用卡、微信支付、支付宝
						if (!bank_id.Equals("9003") && !bank_id.Equals("9004") && !bank_id.Equals("2008"))
						{
							if (string.IsNullOrEmpty(obj_skfs.GetString("sums")))
							{
								continue;
							}
							pz_sums = pz_sums + obj_skfs.GetDecimal("sums");
						}
					}
					//客户余额限制
					bool is_depot_balance = self.SystemParams.GetBoolean("P1022024");
					// The batch returns three values. ye_sums is account balance, minus
					// outstanding occupancy (occupy minus used occupy), minus the frozen amount,
					// plus the credit limit. spsums is this order's total of s_price times nums,
					// and use_occupy_sums is the occupancy the order consumes. With P1022024 on,
					// only account rows of the order's depot count toward the balance.
					DbObject obj = dbBase.QueryItem(@"
DECLARE @ye_sums DECIMAL(18, 6)
SELECT @ye_sums = SUM(ISNULL(b.balance, 0)) - (SUM(ISNULL(b.occupy_sums, 0)) - SUM(ISNULL(b.use_occupy_sums, 0))) - MAX(ISNULL(a.freeze_sums, 0)) + MAX(ISNULL(a.credit_sums, 0))
FROM dbo.h_customer AS a
LEFT JOIN dbo.h_customer_account AS b ON a.id = b.customer_id " + (is_depot_balance ? "AND b.depot_id = @depot_id" : "") + @"
WHERE a.id = @customer_id
GROUP BY a.id

DECLARE @spsums DECIMAL(18, 6),@use_occupy_sums DECIMAL(18, 6)
SELECT @spsums = SUM(ISNULL(t2.s_price * t2.nums, 0)),@use_occupy_sums = MAX(ISNULL(t1.use_occupy_sums, 0))
FROM dbo.u_order AS t1
INNER JOIN dbo.u_ordersub AS t2 on t1.id = t2.code
WHERE t1.id = @id
GROUP BY t1.id

SELECT @spsums AS spsums, @use_occupy_sums AS use_occupy_sums, @ye_sums AS ye_sums", new
					{
						id = id,
						customer_id = objOrder.GetString("customer_id"),
						depot_id = objOrder.GetString("depot_id")
					});
					decimal spsums = obj.GetDecimal("spsums");
					decimal use_occupy_sums = obj.GetDecimal("use_occupy_sums");
					decimal ye_sums = obj.GetDecimal("ye_sums");
					// Only orders with a positive total are checked. Example: spsums 1000,
					// use_occupy_sums 300, ye_sums 500 and pz_sums 150 compare 700 against 650, so
					// settlement is refused. With use_occupy_sums 0 the comparison is 1000 against
					// 650.
					if (spsums > 0)
					{
						if (use_occupy_sums != 0)
						{
							//批发金额大于使用资金占用时才校验
							if ((spsums - use_occupy_sums) > (ye_sums + pz_sums))
							{
								//账户欠款，不允许结算
								self.ShowRaiseMessage("【系统控制】余额不足，不允许结算！");
							}
						}
						else
						{
							//账户欠款，不允许结算
							if (spsums > (ye_sums + pz_sums))
							{
								self.ShowRaiseMessage("【系统控制】余额不足，不允许结算！");
							}
						}
					}
					#endregion
				}
				#endregion

				// depot_id comes from the logged-in session, not from the order. It is used for
				// the inventory and lock checks and later by the indent branch.
				DSFormPublic dsForm = new DSFormPublic();
				string depot_id = self.Depot_Id;
				self.CheckStringParams("店铺编号", depot_id, true, Cloud.Public.Entity.DictionaryType.DicSysItemLen.code.GetHashCode());
				//检查单据日期之后是否存在盘点单
				if (dsForm.CheckInventory(dbBase, depot_id, objOrder.GetDateTime("set_date")))
				{
					self.ShowRaiseMessage("【系统控制】结算日期之后有盘点单审核，不允许此操作！");
				}
				//检查店铺锁账日期
				if (dsForm.CheckdepotLockDate(dbBase, depot_id, objOrder.GetDateTime("set_date")))
				{
					self.ShowRaiseMessage("【系统控制】店铺已锁帐到结算日期之后，不允许此操作！");
				}

                //系统参数控制【P1001309】,P1001309【导购结算必须属于客户专享导购】
                if (self.SystemParams.GetBoolean("P1001309"))
                {
                    // When customer_id is blank, the exclusive salesperson check is skipped.
                    if (!string.IsNullOrWhiteSpace(customer_id))
                    {
                        DbObject obj_customer = dbBase.QueryItem(@"SELECT b.id AS employe_id
FROM dbo.h_customer AS a 
INNER JOIN dbo.b_employe AS b ON a.employe_id = b.id 
WHERE a.id = @customer_id", new
                        {
                            customer_id
                        });

                        // The customer's assigned employee id is compared with the logged-in
                        // user's id. Unlike the other checks, this one throws ResultException
                        // directly.
                        if (obj_customer.GetString("employe_id") != self.UserInfo.GetString("id"))
                        {
                            throw new ResultException("系统参数控制【P1001309】，客户专属导购与登陆账号不一致！");
                        }
                    }
                }

				// Every step before this point only reads; all writes from here to Commit belong
				// to one transaction.
				dbBase.BeginTransaction();
				DateTime order_date = objOrder.GetDateTime("set_date");
				// For by_indent "1" the settlement, audit and set dates all become the current
				// date. Otherwise the order keeps its own set_date.
				if (by_indent == "1")
				{
					order_date = self.GetDate;
				}
				//更新为已结算状态
				self.TableUpdate(dbBase, "u_order", new
				{
					set_date = order_date,
					sure = 2,
					state = 1,
					s_date = order_date,
					s_userid = self.UserInfo.GetString("userid_auto"),
					s_username = self.UserInfo.GetString("username"),
					set = 1,
					clt_date = order_date,
					clt_userid = self.UserInfo.GetString("userid_auto"),
					clt_username = self.UserInfo.GetString("username")
				}, new
				{
					id = id
				});

				#region 系统参数验证【P1001321】,P1001321【使用客户占用金额校验】
				// Occupancy is checked again inside the transaction. The query groups the order's
				// use_occupy_sums by depot and customer, and flags any account where occupy minus
				// already-used minus this order's use falls below zero. Example: occupy 500, used
				// 300 and order use 250 gives -50, so the order is refused.
				if (self.SystemParams.GetBoolean("P1001321"))
				{
					//使用占用金额还得再验证占用总额是否充足
					if (dbBase.ExistsSql(@"SELECT TOP 1 1
FROM dbo.h_customer_account AS a
INNER JOIN (
	SELECT t1.depot_id,t1.customer_id,SUM(t1.use_occupy_sums) AS use_occupy_sums
	FROM dbo.u_order AS t1
	WHERE t1.id = @id
    AND ISNULL(t1.use_occupy_sums, 0) != 0
	GROUP BY t1.depot_id,t1.customer_id
) AS b ON a.depot_id = b.depot_id AND a.customer_id = b.customer_id
WHERE 1 = 1
AND ISNULL(a.occupy_sums, 0) - ISNULL(a.use_occupy_sums, 0) - ISNULL(b.use_occupy_sums, 0) < 0", new
					{
						id = id
					}))
					{
						self.ShowRaiseMessage("使用占用金额超出，不允许此操作！");
					}

					//判断单据类型
					DbObject ckDepotId = dbBase.QueryItem(@"SELECT t1.id,t1.depot_id
FROM dbo.u_order AS t1
WHERE 1 = 1 AND t1.d_type = @d_type
AND t1.id = (SELECT TOP 1 a.cz_id AS id FROM u_order AS a WHERE a.id = @id)", new
					{
						id = id,
						//批发收款单
						d_type = 17
					});
					//更新资金占用信息，客户账户中
					if (!string.IsNullOrWhiteSpace(ckDepotId.GetString("id")))
					{
						//按客户、店铺分组，把收款单使用的占用额分开，按照客户、店铺的占用金额更新资金占用
						dbBase.Execute(@"
UPDATE a SET a.use_occupy_sums = ISNULL(a.use_occupy_sums, 0) + ISNULL(b.use_occupy_sums, 0)
FROM dbo.h_customer_account AS a
INNER JOIN (
	SELECT t1.depot_id,t1.customer_id,SUM(t1.use_occupy_sums) AS use_occupy_sums
	FROM dbo.u_order AS t1
	WHERE t1.id = @id
    AND ISNULL(t1.use_occupy_sums, 0) != 0
	GROUP BY t1.depot_id,t1.customer_id
) AS b ON a.depot_id = b.depot_id AND a.customer_id = b.customer_id", new
						{
							id = id
						});

						//开单单据编号
						string indent_order_id = dbBase.QueryItem(@"SELECT cz_id AS id FROM dbo.u_order AS t1 WHERE t1.id = @id", new
						{
							id = id
						}).GetString("id");

						//创建公用临时表
						string temp_table = self.GetTempTable;

						// Booking happens only when the order's cz_id points to a d_type 17 order.
						// The aggregate has no GROUP BY, so the temp table gets at most one row.
						// That row holds the originating order's quantities and those of settled
						// orders created from it, and HAVING keeps it only when the original is
						// used up. Example: 10 originally and 10 across later orders gives 0, so
						// the row exists.
						dbBase.Execute(@"
SELECT SUM(a.indent_nums) AS indent_nums,SUM(a.kd_nums) AS kd_nums
INTO " + temp_table + @"
FROM
(
	SELECT b.clothing_id,b.nums AS indent_nums, 0 AS kd_nums
	FROM dbo.u_order AS a
	INNER JOIN dbo.u_ordersub AS b ON a.id = b.code
	WHERE 1 = 1
	AND a.id = @indent_order_id
    AND a.sure > 0
	UNION ALL
    SELECT b.clothing_id,0 AS indent_nums, b.nums AS kd_nums
	FROM dbo.u_order AS a
	INNER JOIN dbo.u_ordersub AS b ON a.id = b.code
	WHERE a.cz_id = @indent_order_id
    AND a.sure > 0
) AS a
HAVING SUM(ISNULL(a.indent_nums, 0) - ISNULL(a.kd_nums, 0)) <= 0", new
						{
							indent_order_id
						});

						//判断是否超出范围
						if (dbBase.ExistsSql("SELECT TOP 1 1 FROM " + temp_table + " AS a", new
						{
							id = id
						}))
						{
							//修改余额处理方式
							dbBase.Execute("UPDATE a SET a.by_occupy = 0 FROM h_balance_customer AS a WHERE order_id = @id", new
							{
								id = indent_order_id
							});

							// Once the original order is fully consumed, its balance rows stop
							// counting as occupied. The procedure then recalculates the customer
							// account for the original's depot.
							dbBase.Execute("exec proc_calc_customer_account_obj @depot_id,@customer_id ", new
							{
								depot_id = ckDepotId.GetString("depot_id"),
								customer_id = customer_id
							});
						}
					}
				}
				#endregion

				//批发--零售过账
				if (by_indent != "1")
				{
					//客户收款（这个地方修改，mdf=0 ;表示临时余额不会参与计算）
					BLCustomerAccountDomain cfa = new BLCustomerAccountDomain(self.Params);
					// In the non-indent branch, the receipt is posted with the caller's checksubs
					// and payments and with by_occupy 0.
					DbObject obj = new DbObject();
					obj.Add("order_id", id);
					obj.Add("customer_id", customer_id);
					obj.Add("checksubs", arr_checksubs);
					obj.Add("skfs", arr_skfs);
					obj.Add("by_occupy", 0);
					cfa.OrderSure(dbBase, obj);

					#region 【批发改零售2-0做法】 自动生成零售单登账
					// A retail order is generated only when the request carried detail lines. Its
					// returned Data feeds the VIP points posting.
					if (arr_sub.Count != 0)
					{
						//自动生成零售单
						CloudDataEntity rt_entity = WholeSaleOrderToRetail(dbBase, id);

						BLVipAccountDomain blVip = new BLVipAccountDomain(self.Params);
						//会员积分
						blVip.RetailSure(dbBase, rt_entity.Data);
					}
					#endregion

					#region 【批发改零售】 批发驳交时跳转退货单
					if (self.SystemParams.GetBoolean("P1001313"))
					{
						// With P1001313 on, a request mixing positive and negative quantities is
						// refused. Only a pure-return request goes on to the logistics and return
						// documents.
						bool has_pos = arr_sub.Where(x => x.GetInt32("nums") > 0).Count() > 0;
						//退货（负数）
						bool has_neg = arr_sub.Where(x => x.GetInt32("nums") < 0).Count() > 0;

						//同单（正、负数）
						if (has_pos && has_neg)
						{
							self.ShowRaiseMessage("系统参数【P1001313】开启退货模式，不允许同单销退！");
						}
						else
						{
							//有退货数据；生成批发物流单填写逻辑
							//1.物流单上加"零售退货选择选项"
							//（默认选中），1.原方式退货，同时生成批发退货-批发调拨-来自批零；
							//（不选中） 只是生成批发物流退货单
							if (has_neg)
							{
								// isdpt chooses the path. Within this branch a logistics row for
								// this order is always written. A return depot, a transfer or
								// wholesale return document, and a second logistics row are added
								// only when isdpt is false.
								bool outretaildpt = obj_out_logistics.GetBoolean("isdpt");
								//零售退货单编号
								string outretaildpt_exp_number = obj_out_logistics.GetString("outretaildpt_exp_number");
								//退货仓店
								string outretaildpt_id = obj_out_logistics.GetString("outretaildpt_id");
								//备注
								string outretaildpt_exp_comment = obj_out_logistics.GetString("outretaildpt_exp_comment");

								// The return tracking number is validated as a required code
								// before any logistics row is written.
								self.CheckStringParams("退货物流单号", outretaildpt_exp_number, true, Cloud.Public.Entity.DictionaryType.DicSysItemLen.code.GetHashCode());

								//保存物流单
								dbBase.Insert("u_logistics", new
								{
									id = self.NewId,
									order_id = id,
									exp_number = string.IsNullOrWhiteSpace(outretaildpt_exp_number) ? "" : outretaildpt_exp_number,
									exp_comment = outretaildpt_exp_comment,
									clt_date = self.GetDate,
									clt_username = self.UserName
								});

								//不允许改于原来的物流中
								if (!outretaildpt)
								{
									self.CheckStringParams("退货仓店", outretaildpt_id, true, Cloud.Public.Entity.DictionaryType.DicSysItemLen.code.GetHashCode());

									if (arr_sub.Count == 0)
									{
										self.ShowRaiseMessage("单据没有明细不允许保存！");
									}

									// CreateTMP supplies a temp table with style_id, color_id,
									// size_id and nums columns. AddStyleAndSub later builds the
									// document's style and detail rows from it.
									string tempTable = dao_order.CreateTMP(dbBase);

									//批过验证，将输入明细整理到临时表
									StringBuilder strSql = new StringBuilder();
									strSql.AppendLine(string.Format("INSERT INTO {0}(style_id,color_id,size_id,nums) VALUES", tempTable));
									// Quantities are negated because return lines arrive negative,
									// so nums -2 is stored as 2. Only the last row omits the
									// trailing comma, which closes the VALUES list.
									for (int i = 0; i < arr_sub.Count; i++)
									{
										DbObject obj_sub = arr_sub[i];
										//款式编号
										long style_id = obj_sub.GetInt64("style_id");
										//颜色编号
										long color_id = obj_sub.GetInt64("color_id");
										//尺码编号
										long size_id = obj_sub.GetInt64("size_id");
										//数量
										int nums = (-1) * obj_sub.GetInt32("nums");
										if (i == (arr_sub.Count - 1))
										{
											strSql.AppendLine(string.Format("({0},{1},{2},{3})", style_id, color_id, size_id, nums));
										}
										else
										{
											strSql.AppendLine(string.Format("({0},{1},{2},{3}),", style_id, color_id, size_id, nums));
										}
									}
									dbBase.Execute(strSql.ToString(), new { });

									DASystemFormBill daBill = new DASystemFormBill();

									//调入仓
									DbObject ckDpt = dao_order.GetDptInfo(dbBase, outretaildpt_id);
									// The target depot must exist, since its merchant_id decides
									// the document kind below.
									if (ckDpt.IsEmpty())
									{
										self.ShowRaiseMessage("调入店铺不存在，请检查！");
									}

									//调拨单 或 批发退货单
									bool is_move = true;
									// The same merchant produces a transfer (u_move tables,
									// ft_u_move bill type). A different merchant produces a
									// wholesale return (u_msell tables, ft_u_msell).
									if (self.Merchant_Id != ckDpt.GetString("merchant_id"))
									{
										is_move = false;
									}

									//调拨单或批发退货单编号
									string move_id = self.NewId;

									//生成调拨单或批发退货单
									string bill_no = daBill.GetID(dbBase, is_move ? EnumFormType.ft_u_move : EnumFormType.ft_u_msell, self.UserInfo.GetString("userid_auto"), move_id);

									//根据已添加的箱号查询出最大箱号
									long maxBoxId = 1;
									// In both cases the initial 1 is replaced by the box number
									// that the matching table query returns.
									maxBoxId = is_move ? dao_order.GetMaxBoxidMove(dbBase).GetInt64("boxid") : dao_order.GetMaxBoxidMsell(dbBase).GetInt64("boxid");

									//主表
									var mobjSpxd = new
									{
										id = move_id,
										bill = bill_no,
										sums = 0,
										nums = 0,
										boxid = maxBoxId,
										set_date = self.GetDate, //调拨入库
										selltype = self.Get("selltype").Value,
										merchant_id = self.UserInfo.GetString("merchant_id"),
										depot_id = self.UserInfo.GetString("depot_id"),
										outmerchant_id = ckDpt.GetString("merchant_id"),
										outdepot_id = outretaildpt_id,
										enter = self.UserInfo.GetString("username"),
										last_date = self.GetDate,
										set_time = self.GetDate,
										ref_set = 0,
										ref_mrk = 0,
										ref_sell = 0,
										ref_trns = 0,
										ref_mstocks = 0,
										memo = "【批发开单】零售退货"
									};
									if (is_move)
									{
										//调拨单
										dao_order.AddMain(dbBase, "u_move", mobjSpxd);
										//简码输入子表
										dao_order.AddStyleAndSub(dbBase, "u_movestyle", "u_movesub", tempTable, move_id);
									}
									else
									{
										//批发退货单
										dao_order.AddMain(dbBase, "u_msell", mobjSpxd);
										//简码输入子表
										dao_order.AddStyleAndSub(dbBase, "u_msellstyle", "u_msellsub", tempTable, move_id);
									}

									//中间计算过程，刷新汇总
									BLRefreshSummary dsf = new BLRefreshSummary();
									// The main row is inserted with sums and nums 0. The Refresh
									// call then recomputes the totals, and RefreshPricePublic
									// reprices using the type code that matches the document kind.
									BLStylePriceRefreshPublic bsp = new BLStylePriceRefreshPublic(self.Params);
									if (is_move)
									{
										dsf.RefreshMove(dbBase, move_id);
										bsp.RefreshPricePublic(dbBase, move_id, 2001006);
									}
									else
									{
										dsf.RefreshMsell(dbBase, move_id);
										bsp.RefreshPricePublic(dbBase, move_id, 2001008);
									}

									//批发开单做过账确认
									if (is_move)
									{
										// The document is audited with ChkSure and then posted
										// with Sure, in that order, both dated now.
										DSMove dsmove = new DSMove(self.Params);
										dsmove.ChkSure(dbBase, move_id, self.GetDate, "【批发开单】零售退货自动审核");
										dsmove.Sure(dbBase, move_id, self.GetDate, "【批发开单】零售退货自动登账");
									}
									else
									{
										DSMsell dsmove = new DSMsell(self.Params);
										dsmove.ChkSure(dbBase, move_id, self.GetDate, "【批发开单】零售退货自动审核");
										dsmove.Sure(dbBase, move_id, self.GetDate, "【批发开单】零售退货自动登账");
									}
									//保存物流单
									dbBase.Insert("u_logistics", new
									{
										id = self.NewId,
										order_id = move_id,
										exp_number = string.IsNullOrWhiteSpace(outretaildpt_exp_number) ? "" : outretaildpt_exp_number,
										exp_comment = outretaildpt_exp_comment,
										clt_date = self.GetDate,
										clt_username = self.UserName
									});
								}
							}
						}
					}
					#endregion
				}
				else
				{
					// In the indent branch, the receipt is posted with an empty checksubs list,
					// the by_indent flag, and by_occupy taken from P1001321.
					BLCustomerAccountDomain cfa = new BLCustomerAccountDomain(self.Params);
					DbObject obj = new DbObject();
					obj.Add("order_id", id);
					obj.Add("customer_id", customer_id);
					obj.Add("checksubs", "[]");
					obj.Add("skfs", arr_skfs);
					obj.Add("by_indent", by_indent);
					obj.Add("by_occupy", self.SystemParams.GetBoolean("P1001321"));
					cfa.OrderSure(dbBase, obj);

					//生成退货单
					if (arr_sub.Count() > 0)
					{
						// With P1022025 off, indent requests that carry detail lines post only the
						// receipt.
						bool by_indent_kd = self.SystemParams.GetBoolean("P1022025");
						if (by_indent_kd)
						{
							//操作人信息
							DbObject objOper = new DbObject();
							objOper.Add("UserId", self.UserInfo.GetString("userid_auto"));
							objOper.Add("UserName", self.UserInfo.GetString("username"));

							//开单单据、店铺
							DbObject objOrder_indent = dbBase.QueryItem(@"SELECT a.id,a.customer_id,a.depot_id,b.merchant_id,a.vip_emp_id AS employe_id,a.set_date,a.boxid
FROM dbo.u_order AS a
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
WHERE a.id = @id", new
							{
								id = id
							});

							//先把当前单据的明细存到临时表，方便查询
							string tempTable = self.GetTempTable;
							// The order's stored detail lines are copied into a temp table, not
							// the request's arr_sub. Each copied line has check 1 and sf_nums
							// equal to nums, and this list feeds AddOrderKd.
							dbBase.Execute(@"
SELECT b.clothing_id,c.style_id,c.color_id,c.size_id,b.nums,0 AS fh_nums,b.nums AS sf_nums,b.x_price,
       b.j_cost,b.j_price,b.s_price,b.fcalcprice,b.fcalcsums,b.discount,b.comment,1 AS [check]
INTO " + tempTable + @"
FROM dbo.u_order AS a
INNER JOIN dbo.u_ordersub AS b ON a.id = b.code
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
WHERE a.id = @id", new
							{
								id = id
							});

							string strGlidesEx = "in";

							DbArray list_ck_sub = dbBase.Query(@"SELECT * FROM " + tempTable + " AS a");

							//生成批发退款单
							AddOrderKd(dbBase, id, objOrder_indent, list_ck_sub, objOper, depot_id, strGlidesEx, by_indent, rtn);

							//存在退款单，是退订项
							dbBase.Execute(@"DELETE a FROM " + tempTable + " AS a WHERE a.nums < 0");

							// After AddOrderKd, negative lines are deleted from the temp table.
							// The stock adjustment therefore sees only positive quantities, and it
							// runs only if at least one remains.
							if (dbBase.ExistsSql(@"SELECT TOP 1 1 FROM " + tempTable + " AS a WHERE a.nums > 0"))
							{
								AddInventoryTz(dbBase, objOrder_indent, tempTable, "批发零售-增加库存");
							}
						}
					}
					else
					{
						#region 清空余额处理
						// Without detail lines, the order's balance rows are released from
						// occupancy and the customer account is recalculated for the session
						// depot.
						dbBase.Execute("UPDATE a SET a.by_occupy = 0 FROM h_balance_customer AS a WHERE order_id = @id", new
						{
							id = id
						});

						dbBase.Execute("exec proc_calc_customer_account_obj @depot_id,@customer_id ", new
						{
							depot_id = depot_id,
							customer_id = customer_id
						});
						#endregion
					}
				}

				// Commit ends the transaction. The shared-stock cleanup and message below run
				// outside it, so a failure there leaves the settlement committed.
				dbBase.Commit();

				//发货信息
				string selltype = objOrder.GetString("selltype");
				//如果是商城发货单，就要重算共享库存，因为当存在部分发货或缺货时候，会有锁库未释放的问题
				if (!string.IsNullOrEmpty(selltype) && objOrder.GetInt32("d_type") == 16)
				{
					// Only d_type 16 orders with this selltype qualify. Share records with this
					// bill and item name are deleted first, and proc_calc_stock_share then
					// recomputes shared stock.
					if (selltype.Equals("商城订单"))
					{
						dbBase.Execute(@"--按单号删除占用
DELETE a FROM b_stock_share_records AS a WHERE a.bill_code = @bill AND a.itemname = 'NEXT订单-占用'

--重算共享库存
EXEC proc_calc_stock_share", new
						{
							bill = objOrder.GetString("bill")
						});

						//取消订单状态发送MQ消息
						self.Params.Set("states", "1");
						// states is set on the shared Params before they are serialized, then
						// rebuilt as a fresh CloudParamEntity and sent with the order's bill in
						// the delivery-cancel message.
						ProducterHelper.SendRabbitMQ(JsonHelper.JsonToModel<CloudParamEntity>(JsonHelper.ModelToJson(self.Params)), EnumProducterType.MQDeliveryCancel, objOrder.GetString("bill"), null, "id");
					}
				}
				#endregion
			}
			// On the normal settlement path nothing here sets rtn's Tag or Data. Only AddOrderKd,
			// in the indent branch, receives rtn before this return.
			return rtn;
		}
	}
}
