/*
 * Applies a user's or salesperson's permissions on a background thread and caches their menu rows
 * in Redis, then rebuilds the system, depot and per-user parameter caches on the calling thread.
 * The other API methods serve the permission picker dialog, style attribute lookup and the detail
 * rows of a referenced bill. The picker methods work on per-user tables in the power database, and
 * the table name is built from the selection type and whether the salesperson mode is on. Request
 * values are read through self, and Redis keys are built from CloudHelper.BaseDB() so that each
 * database keeps its own cache entries.
 */
using BRARINO.WeiXin.DataAccess;
using System;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.SSO;
using Cloud.ALiYun.Entity;
using Cloud.Public.Entity;
using System.Data.SqlClient;

namespace BRARINO.WeiXin.BusinessLogic
{
	/// <summary>
	/// 用户业务逻辑类
	/// </summary>
    public partial class BLUser : BaseBusiness
	{
		/// <summary>
		/// 应用权限
		/// </summary>
        [ApiAttr("plat.weixin.user.power.apply", "应用用户权限")]
		public void AppleyPower()
		{
            //将用户权限应用到行为权限数据表
			BLThreadExecute thread = new BLThreadExecute("刷新用户权限 [" + self.Get("userid").Value + "]", delegate ()
			{
				// The delegate opens and disposes its own DbBase inside the thread body, and it
				// reads the request values through self only when the thread runs.
				using (DbBase db = self.GetDbBase())
				{
                    DAUser dauser = new DAUser();
					// Two similar keys are read here: "user_id" is matched against plat_user.id,
					// while "userid" is the employee number. Only the employee number goes through
					// CheckStringParams.
					string userid = self.Get("user_id").Value;
                    string employeid = self.Get("userid").Value;
                    int utype = self.Get("utype").ToInt32();
                    self.CheckStringParams("用户编号", employeid);
                    string masterdb = CloudHelper.MasterDB();
                    string powerdb = CloudHelper.PowerDB();
                    // byemp chooses between the salesperson path (AppleyPowerByEmp) and the
                    // ordinary path. Both paths receive the same ids, database names and utype.
                    var byemp = self.Get("byemp").ToBool();
                    if (byemp)//如果是营业员权限
                    {
                        // The salesperson path needs a non-blank login id, and that id must also
                        // exist in plat_user. Both checks raise the same message.
                        if (string.IsNullOrWhiteSpace(userid))
                        {
                            self.ShowRaiseMessage("当期营业员未关联店铺登陆账号！");
                        }

                        if (!db.ExistsSql($"SELECT TOP 1 1 FROM plat_user WHERE id = @user_id", new { user_id = userid }))
                        {
                            self.ShowRaiseMessage("当期营业员未关联店铺登陆账号！");
                        }
                        dauser.AppleyPowerByEmp(db, userid, employeid, masterdb, powerdb, utype);
                    }
                    else
                    {
                        dauser.AppleyPower(db, userid, employeid, masterdb, powerdb, utype);
                    }

                    //缓存系统菜单定义
                    DbArray menus = db.Query("select * from view_user_menusub where user_id = @user_id", new { user_id = userid });
					// Each menu row is queried by login id but cached under the employee number.
					// For example, base database "db1", employee "E01" and itemid "M100" give
					// "cloudstore.system.menus:db1.user.E01:M100", which is kept for 16 hours.
					using (RedisHelper redis = new RedisHelper())
					{
						foreach (DbObject item in menus)
						{
							string menu_key = "cloudstore.system.menus:" + CloudHelper.BaseDB() + ".user." + employeid + ":" + item.GetString("itemid");
							redis.SetObject(menu_key, item, ValidHours.Hours_16);
						}
					}
				}
			});
			// Nothing here waits for the thread after Start, so ApplySystemParams below does not
			// wait for the permission and menu work.
			thread.Start();
			//应用系统参数
			ApplySystemParams();
		}

		/// <summary>
		/// 应用系统参数
		/// </summary>
		public void ApplySystemParams()
		{
			//先获取原始系统参数
			DbObject systemparams = SystemParamsHelper.GetParams();

            // Both objects start empty. dbDepot is replaced, and later written to Redis, only when
            // the user type is Depot.
            DbObject dbDepot = new DbObject();
            DbObject dbUser = new DbObject();
            //组合系统参数
            //系统参数库
            string key = "cloudstore.system.params:database." + CloudHelper.BaseDB();
            //业务参数库
            string keydepot = "cloudstore.depot.params:" + CloudHelper.BaseDB() + ".depot." + self.Depot_Id;
            //用户行为参数
            string keyuser = "cloudstore.users.params:database." + CloudHelper.BaseDB() + "." + self.UserId;

			// Three keys are built above: one for system params per base database, one for depot
			// params per base database and depot, and one for user params per base database and
			// UserId.
			using (DbBase db = self.GetDbBase())
			{
				//sql与poi,print,master定义的系统参数同步
				string sql = @"SELECT * FROM dbo.s_sysparams where isnull(params_value,'')<>'' and code < 1099;";
				// Only rows with a non-empty params_value and a code below 1099 are merged.
				DbArray dynamicRegs = db.Query(sql, null);
				// Each row's JSON keys overwrite keys already in systemparams, so later rows win
				// over earlier ones. For example, base {"A":1} merged with a row {"A":2,"B":3}
				// gives {"A":2,"B":3}. The query has no ORDER BY, so which row counts as later
				// depends on the order the rows come back.
				foreach (DbObject item in dynamicRegs)
				{
					DbObject dyParams = JsonHelper.JsonToDbObject(item.GetString("params_value"));
					// A params_value that JsonToDbObject returns as null is skipped, and the other
					// rows are still merged.
					if (dyParams != null)
					{
						foreach (string subkey in dyParams.Keys)
						{
							systemparams.Set(subkey, dyParams.GetValue(subkey));
						}
					}
				}

				//重写登录者的权限列表
				string userPowerSql = @"SELECT power_id FROM plat_user_powerext WHERE USER_ID = @user_id";
				// The powers are looked up by self.Params.User_ID, but they are cached under the
				// key built from self.UserId.
				DbArray dbArray = db.Query(userPowerSql, new { user_id = self.Params.User_ID });
				foreach (DbObject item in dbArray)
				{
                    // Each power_id is trimmed and prefixed with "P", so " 1017 " becomes "P1017"
                    // = true. Duplicate ids collapse into one key.
                    dbUser.Set("P" + item.GetString("power_id").Trim(),true);
				}
				//获取系统参数
				if (self.UserType == EnumUserType.Depot)
				{
                    //业务参数
                    sql = "select isnull(paramjson,'{}') as paramjson from b_depot where id = @depot_id;";
                    // NULL paramjson comes back as '{}', so the depot cache holds an empty object
                    // rather than a null.
                    dbDepot = db.QueryItem(sql, new { depot_id = self.Depot_Id });
				}
				// With filter_login set, the stock-control rebuild runs only when the
				// USER_LOGIN_DEPOT_STOCK_CONTROL marker is missing. The marker is then kept for a
				// year, so later logins skip the rebuild.
				bool login = self.Get("filter_login").AsBoolean;
				if (login)
				{
					using (RedisHelper redis = new RedisHelper())
					{
						if (!redis.ExistsKey("USER_LOGIN_DEPOT_STOCK_CONTROL"))
						{
							ApplyDepotParamsStockSet(db);
							redis.Set("USER_LOGIN_DEPOT_STOCK_CONTROL", GetDate, ValidHours.Hours_1year);
						}
					}
				}
				else
				{
					// Without filter_login, the rebuild always runs and the marker is refreshed.
					using (RedisHelper redis = new RedisHelper())
					{
						ApplyDepotParamsStockSet(db);
						redis.Set("USER_LOGIN_DEPOT_STOCK_CONTROL", GetDate, ValidHours.Hours_1year);
					}
				}
                //专用业态参数
				ClothingHelper objhelper = new ClothingHelper();
                // ApplyRule runs on the same connection before the using block disposes it.
                objhelper.ApplyRule(db);
            }
            // The cache writes happen after the database work is done. System params are kept for
            // a year, user powers for 48 hours, and the depot JSON for a year.
            using (RedisHelper redis = new RedisHelper())
            {
                redis.Set(key, JsonHelper.ModelToJson(systemparams), ValidHours.Hours_1year);
                redis.Set(keyuser, JsonHelper.AsJson(dbUser), ValidHours.Hours_48);
				if (self.UserType == EnumUserType.Depot)
				{
					string depotJson = dbDepot.GetString("paramjson");
					redis.Set(keydepot, depotJson, ValidHours.Hours_1year);
				}
            }
        }


		/// <summary>
		/// 应用参数:应用调拨逻辑
		/// </summary>
		/// <param name="db"></param>
		private void ApplyDepotParamsStockSet(DbFactory db)
		{
			// The CASE turns NULL, an empty string, or a paramjson equal to a single double-quote
			// character into '{}', so every row yields a JSON object.
			DbArray dbArray = db.Query(@"
SELECT id,CASE WHEN ISNULL(paramjson, '{}') = '""' THEN '{}' 
               WHEN ISNULL(paramjson, '{}') = '' THEN '{}'
          ELSE ISNULL(paramjson, '{}') END AS paramjson, ISNULL(stock_control, 0) AS stock_control
FROM dbo.b_depot w", null);

			//全部仓库
			foreach (DbObject item in dbArray)
			{
				DbObject p = JsonHelper.JsonToDbObject(item.GetString("paramjson"));
				// A true P1017 gives stock_control 0, and any other value gives 1. Every depot row
				// is rewritten with one UPDATE per row.
				int stock_control = p.GetBoolean("P1017") ? 0 : 1;
				db.Execute("update b_depot set stock_control = @stock_control where id = @id;", new { stock_control = stock_control, id = item.GetString("id") });
			}
		}

		/// <summary>
		/// 查询已选择的数据
		/// </summary>
		/// <returns></returns>
		[ApiAttr("business.weixin.dialog.power.get", "查询已选择的项")]
		public CloudDataEntity GetSelectInfo()
		{
			// The table to page through depends on d_type and byemp. An unknown d_type leaves
			// table_view_name empty, and it is still passed to dauser.GetSelectInfo.
			CloudDataEntity ret = new CloudDataEntity();
			using (DbBase db = self.GetDbBase())
			{
				DAUser dauser = new DAUser();

				string date_time = self.Get("datetime").Value;
				string d_type = self.Get("d_type").Value;
				self.CheckStringParams("选择类型", d_type);
				string table_view_name = "";

                // In salesperson mode this value is overwritten twice. The final value comes from
                // Params.UserInfo "employeid", so the request "userid" set at the next assignment
                // is never used to build a name.
                string user_id = self.UserInfo.GetString("userid");
				var byemp = self.Get("byemp").ToBool();
				if (byemp)//如果是营业员权限
				{
					user_id = self.Get("userid").Value;
					string userid = self.Get("user_id").Value;
					if (!db.ExistsSql($"SELECT TOP 1 1 FROM plat_user WHERE id = @user_id", new { user_id = userid }))
					{
						self.ShowRaiseMessage("当期营业员未关联店铺登陆账号，无法选择！");
					}
					user_id = self.Params.UserInfo.GetString("employeid");
					// Salesperson tables add "emp_" to the name. For example, PowerDB "pw" and
					// employeid "E01" give "pw.dbo.power_suppemp_E01", while the ordinary branch
					// gives "pw.dbo.power_supp" followed by the user id.
					switch (d_type)
					{
						case "选供应商":
							table_view_name = CloudHelper.PowerDB() + ".dbo.power_suppemp_" + user_id;
							break;
						case "选结算方":
							table_view_name = CloudHelper.PowerDB() + ".dbo.power_jmsemp_" + user_id;
							break;
						case "选择店铺":
							table_view_name = CloudHelper.PowerDB() + ".dbo.power_dptemp_" + user_id;
							break;
						case "选择款式":
							table_view_name = CloudHelper.PowerDB() + ".dbo.power_styemp_" + user_id;
							break;
						case "选发货地":
							table_view_name = CloudHelper.PowerDB() + ".dbo.power_setdptemp_" + user_id;
							break;
						case "选收货地":
							table_view_name = CloudHelper.PowerDB() + ".dbo.power_getdptemp_" + user_id;
							break;
						case "选择退货仓":
							table_view_name = CloudHelper.PowerDB() + ".dbo.power_outdptemp_" + user_id;
							break;
                        case "选批发客户":
                            table_view_name = CloudHelper.PowerDB() + ".dbo.power_cstmeremp_" + user_id;
                            // Before reading, the customer table is synced with h_customer. Active
                            // customers that are missing are inserted with access 1 and selection
                            // 0, and rows no longer in the source are deleted. Rows that already
                            // exist are left unchanged, so their selection is kept.
                            string sql = $@"
MERGE INTO {table_view_name} AS a
USING
(
	SELECT a.id,a.code AS name_id,a.name,a.mobtel AS helpid,a.states,1 AS access,0 AS selection
	FROM h_customer a
	WHERE a.states <> 0
) AS b ON a.id = b.id
WHEN NOT MATCHED THEN INSERT (id,name_id,name,helpid,states,access,selection)
VALUES(b.id,b.name_id,b.name,b.helpid,b.states,b.access,b.selection)
WHEN NOT MATCHED BY SOURCE THEN DELETE;";
								db.Execute(sql, null);
							break;
						default:
							break;
					}
				}
				else
				{
					switch (d_type)
					{
						case "选供应商":
							table_view_name = CloudHelper.PowerDB() + ".dbo.power_supp" + user_id;
							break;
						case "选结算方":
							table_view_name = CloudHelper.PowerDB() + ".dbo.power_jms" + user_id;
							break;
						case "选择店铺":
							table_view_name = CloudHelper.PowerDB() + ".dbo.power_dpt" + user_id;
							break;
						case "选择款式":
							table_view_name = CloudHelper.PowerDB() + ".dbo.power_sty" + user_id;
							break;
						case "选发货地":
							table_view_name = CloudHelper.PowerDB() + ".dbo.power_setdpt" + user_id;
							break;
						case "选收货地":
							table_view_name = CloudHelper.PowerDB() + ".dbo.power_getdpt" + user_id;
							break;
						case "选择退货仓":
							table_view_name = CloudHelper.PowerDB() + ".dbo.power_outdpt" + user_id;
							break;
						case "选批发客户":
							table_view_name = CloudHelper.PowerDB() + ".dbo.power_cstmer" + user_id;
							// This MERGE is the same as the salesperson one, only aimed at the
							// ordinary table name. The two copies have to be changed together.
							string sql = $@"
MERGE INTO {table_view_name} AS a
USING
(
	SELECT a.id,a.code AS name_id,a.name,a.mobtel AS helpid,a.states,1 AS access,0 AS selection
	FROM h_customer a
	WHERE a.states <> 0
) AS b ON a.id = b.id
WHEN NOT MATCHED THEN INSERT (id,name_id,name,helpid,states,access,selection)
VALUES(b.id,b.name_id,b.name,b.helpid,b.states,b.access,b.selection)
WHEN NOT MATCHED BY SOURCE THEN DELETE;";
							db.Execute(sql, null);
							break;
						default:
							break;
					}
				}
				
				var table = new DbPageTable();
				table.PageIndex = self.Get("pageindex").ToInt32();
				// The page size is fixed at 20. The same number is used to turn the record count
				// into a page count below.
				int PageSize = 20;
				table.PageSize = PageSize;
				table = dauser.GetSelectInfo(db,table, table_view_name, self.Params);
				ret.Data = table.ToJson();
				// RecordCount carries the number of pages, using ceiling division. For example, 41
				// records give (41 + 19) / 20 = 3.
				ret.RecordCount = (table.RecordCount + PageSize - 1) / PageSize;
				// The request's datetime is sent back unchanged in MessageInfo.
				ret.MessageInfo = date_time;
			}
			return ret;
		}

		/// <summary>
		/// 保存勾选的项
		/// </summary>
		/// <returns></returns>
        [ApiAttr("business.weixin.dialog.power.edit", "更新已选择的项")]
		public CloudDataEntity SaveSelectInfo()
		{
			// The table names here must match GetSelectInfo's two switch blocks, including the
			// "emp_" variants. No MERGE runs here. db is used only for the plat_user existence
			// check, and the save goes through DbPower.
			CloudDataEntity ret = new CloudDataEntity();
			using (DbBase db = self.GetDbBase())
			{
				using (DbPower power = self.GetDbPower())
				{
					DAUser dauser = new DAUser();

					string d_type = self.Get("d_type").Value;
					self.CheckStringParams("选择类型",d_type);
					string table_view_name = "";

					string user_id = self.UserInfo.GetString("userid");
					var byemp = self.Get("byemp").ToBool();
					if (byemp)//如果是营业员权限
					{
						user_id = self.Get("userid").Value;
						string userid = self.Get("user_id").Value;
						if (!db.ExistsSql($"SELECT TOP 1 1 FROM plat_user WHERE id = @user_id", new { user_id = userid }))
						{
							self.ShowRaiseMessage("当期营业员未关联店铺登陆账号，无法选择！");
						}
						user_id = self.Params.UserInfo.GetString("employeid");
						switch (d_type)
						{
							case "选供应商":
								table_view_name = CloudHelper.PowerDB() + ".dbo.power_suppemp_" + user_id;
								break;
							case "选结算方":
								table_view_name = CloudHelper.PowerDB() + ".dbo.power_jmsemp_" + user_id;
								break;
							case "选择店铺":
								table_view_name = CloudHelper.PowerDB() + ".dbo.power_dptemp_" + user_id;
								break;
							case "选择款式":
								table_view_name = CloudHelper.PowerDB() + ".dbo.power_styemp_" + user_id;
								break;
							case "选发货地":
								table_view_name = CloudHelper.PowerDB() + ".dbo.power_setdptemp_" + user_id;
								break;
							case "选收货地":
								table_view_name = CloudHelper.PowerDB() + ".dbo.power_getdptemp_" + user_id;
								break;
							case "选择退货仓":
								table_view_name = CloudHelper.PowerDB() + ".dbo.power_outdptemp_" + user_id;
								break;
                            case "选批发客户":
                                table_view_name = CloudHelper.PowerDB() + ".dbo.power_cstmeremp_" + user_id;
                                break;
                        }
					}
					else
					{
						switch (d_type)
						{
							case "选供应商":
								table_view_name = CloudHelper.PowerDB() + ".dbo.power_supp" + user_id;
								break;
							case "选结算方":
								table_view_name = CloudHelper.PowerDB() + ".dbo.power_jms" + user_id;
								break;
							case "选择店铺":
								table_view_name = CloudHelper.PowerDB() + ".dbo.power_dpt" + user_id;
								break;
							case "选择款式":
								table_view_name = CloudHelper.PowerDB() + ".dbo.power_sty" + user_id;
								break;
							case "选发货地":
								table_view_name = CloudHelper.PowerDB() + ".dbo.power_setdpt" + user_id;
								break;
							case "选收货地":
								table_view_name = CloudHelper.PowerDB() + ".dbo.power_getdpt" + user_id;
								break;
							case "选择退货仓":
								table_view_name = CloudHelper.PowerDB() + ".dbo.power_outdpt" + user_id;
								break;
							case "选批发客户":
								table_view_name = CloudHelper.PowerDB() + ".dbo.power_cstmer" + user_id;
								break;
						}
					}
					// An unknown d_type reaches SaveSelectInfo with an empty table name.
					dauser.SaveSelectInfo(power, table_view_name, self.Params);
				}
			}
			return ret;
		}

		/// <summary>
		/// 获取款式属性
		/// </summary>
		/// <returns></returns>
		[ApiAttr("business.weixin.style.attr.info,get", "获取款式属性")]
		public CloudDataEntity GetStyleAttr()
		{
			CloudDataEntity ret = new CloudDataEntity();
			using (DbBase db = self.GetDbBase())
			{
				string style_id = self.Get("style_id").Value;
				self.CheckStringParams("款式编号", style_id);

				// The statement fills @@temptable, and the row is read back by the name the
				// builder reports in sql.TableName.
				var sql = new SqlBuilderEntity(db);
				sql.AppendLine(@"
SELECT a.id,a.styleid,a.s_name,a.helpid,b.name st_brand,a.st_year,a.st_month,a.st_dl,
       a.st_xl,a.st_cloth,a.st_xz,a.st_type,a.st_sex,a.st_pitch,a.st_bd,a.st_patern,
       a.st_selltype,a.st_form,a.st_stylist,a.st_price,
       a.x_price,a.image_url,a.style_label,
       st_material,st_style,st_template,st_element,st_colour,st_clothlen,st_outside,
       st_thickness,st_dh_month,st_dh_type,st_dh_date,st_attribute,st_color_system,
       st_color_block,st_buyer,c.s_name as st_supplier,a.st_sell_label,
       a.st_htdate,cast(null as DATE) AS st_rk_date,a.st_deser,a.unit,
       a.st_supplier1,a.st_supplier2,a.st_supplier3,a.st_supplier4,
       a.st_sup_stycode,a.st_sup_styprice,a.st_sup_stydis,a.st_sup_stycard
INTO @@temptable
FROM b_style AS a (NOLOCK)
LEFT JOIN dbo.b_looksub AS b (NOLOCK) ON a.brand_id = b.id 
LEFT JOIN dbo.b_supplier AS c (NOLOCK) on c.id=a.supplier_id
WHERE (CONVERT(VARCHAR(36),a.id) = @id or a.styleid=@id);

WITH sub AS 
(
	SELECT d.id AS style_id,MIN(a.sure_date) AS st_rk_date
	FROM u_indepot(NOLOCK) a,dbo.u_indepotsub(NOLOCK) b,dbo.b_clothing(NOLOCK) AS c,@@temptable d
	WHERE a.id = b.code AND a.sure > 0
		AND b.clothing_id = c.id AND c.style_id = d.id
    GROUP BY d.id
)
UPDATE aa
SET aa.st_rk_date=bb.st_rk_date
FROM @@temptable aa,sub bb
WHERE aa.id = bb.style_id;");

				// style_id matches either the id as text or the styleid. st_rk_date starts as NULL
				// and is set to the earliest sure_date among receipts with sure > 0 that contain
				// any clothing item of the style.
				sql.Execute(new { id = style_id });

				string select_sql = "SELECT * FROM " + sql.TableName;
				// QueryItem returns a single row from the filled table.
				ret.Data = JsonHelper.ModelToJson(db.QueryItem(select_sql, new { }));
			}

			return ret;
		}

		/// <summary>
		/// 获取参照的单据明细数据
		/// </summary>
		/// <returns></returns>
		[ApiAttr("business.weixin.wholesale.bill.sub.get", "获取参照的单据明细数据")]
		public CloudDataEntity GetRefBillSubInfo()
		{
			CloudDataEntity ret = new CloudDataEntity();
			string id = self.Get("id").Value;
			self.CheckStringParams("单据编号",id);
			string d_type_name = self.Get("d_type_name").Value;

			using (DbBase db = self.GetDbBase())
			{
				DAIndent daindent = new DAIndent();

				// sub_table only ever holds one of two fixed table names before it is concatenated
				// into the SQL. The query groups the bill's rows by clothing_id, sums nums into
				// fh_nums and takes MAX of the other columns. It then numbers the rows by style,
				// colour and size order, and the last column gives NULL where the summed quantity
				// is zero.
				string sub_table = "u_makesub";
				if (d_type_name == "生产制造单")
				{
					sub_table = "u_makesub";
				}else if (d_type_name == "到货通知单")
				{
					sub_table = "u_indepotplansub";
				}
				else
				{
					self.ShowRaiseMessage("类型未知！");
                }
				//使用临时表

				DbArray sub = db.Query(@"IF OBJECT_ID('tempdb..#temp_main')<>0 DROP TABLE #temp_main
CREATE TABLE #temp_main
(
	sub_id VARCHAR(50),
	clothing_id BIGINT,
	nums INT,
	x_price NUMERIC(18,6),
	j_price NUMERIC(18,6),
	discount NUMERIC(18,6),
	s_price NUMERIC(18,6),
	comment VARCHAR(300),
	fh_nums INT
)

INSERT INTO #temp_main(sub_id,clothing_id,nums,x_price,j_price,discount,s_price,comment)
SELECT a.id,a.clothing_id,a.nums,a.x_price,a.j_price,a.discount,a.s_price,a.comment
FROM " + sub_table + @" AS a
WHERE a.code = @id

IF OBJECT_ID('tempdb..#temp_summery')<>0 DROP TABLE #temp_summery
SELECT MAX(a.sub_id) AS sub_id,a.clothing_id,MAX(comment) AS comment,MAX(a.x_price) AS x_price,MAX(a.j_price) AS j_price,
       MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,SUM(a.nums) AS fh_nums
INTO #temp_summery
FROM #temp_main AS a
GROUP BY a.clothing_id

SELECT ROW_NUMBER() OVER(ORDER BY c.styleid,d.colorid,e.showorder,e.sizeid) AS xuhao,
       a.sub_id,c.styleid AS code,CAST(b.color_id AS VARCHAR(50)) AS color_id,d.colorid,d.colorname,a.discount,
	   CAST(b.style_id AS VARCHAR(50)) AS id,a.j_price,c.s_name AS name,a.fh_nums,
       a.s_price,c.styleid+'、'+c.s_name AS show_name,CAST(b.size_id AS VARCHAR(50)) AS size_id, 
       e.sizeid, e.sizename,a.s_price * a.fh_nums AS spsums,CAST(b.style_id AS VARCHAR(50)) AS style_id,
       c.styleid +' '+c.s_name AS styleid, a.x_price,c.image_url,a.comment,
       CASE WHEN ISNULL(a.fh_nums, 0) != 0 THEN a.fh_nums END AS fh_nums
FROM #temp_summery AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
INNER JOIN dbo.b_style AS c ON b.style_id = c.id
INNER JOIN dbo.b_color AS d ON b.color_id = d.id
INNER JOIN dbo.b_size AS e ON b.size_id = e.id
ORDER BY c.styleid,d.colorid,e.showorder,e.sizeid;"
, new { id = id }
);

				// A non-empty image_url is made absolute. For example, "a.jpg" becomes the
				// configured UpdateUrl followed by "/UploadFiles/styleimage/a.jpg". Empty or null
				// values are left as they are.
				foreach(DbObject item in sub)
				{
					if (item.GetString("image_url") != "" && item.GetString("image_url") != null)
					{
						item.Set("image_url", ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + item.GetString("image_url"));
					}
				}
				// The adjusted rows are serialized as a JSON array into Data.
				ret.Data = JsonHelper.ModelToJson(sub);
			}
			return ret;
		}
	}
}
