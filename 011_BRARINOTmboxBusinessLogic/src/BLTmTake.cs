/*
 * Exposes barcode-scan receiving operations as API endpoints. Five lookups return a document's
 * receiving detail as JSON. Other endpoints add or update scanned items, clear a document's scan
 * data, receive a whole box, list a box's styles, and rebuild inbound stock detail from scanned
 * quantities. Each endpoint reads its parameters from self, opens a DbBase in a using block and
 * hands the work to DATmTake. Most endpoints first check the document code with CheckStringParams.
 * Endpoints that write several things in sequence wrap them in BeginTransaction and Commit, so
 * nothing is committed if a step throws first.
 */
using Cloud.DataService.BusinessLogic;
using Cloud.Public;
using Cloud.Public.BusinessLogic.domain;
using Cloud.Public.Entity;
using BRARINO.Tmbox.DataAccess;
using System.Data;
using System.Text;

namespace BRARINO.Tmbox.BusinessLogic {
    [ApiAttr("扫描业务-条码扫描-业务")]
    public class BLTmTake: BaseBusiness {

        /// <summary>
        /// The five Ref methods share one shape and differ only in which DATmTake query they call.
        /// Each result is serialised with JsonHelper.ModelToJson into result.Data.
        /// </summary>
        [ApiAttr("business.tmtake.selljh.ref", "查询合单收货明细")]
        public CloudDataEntity RefSellJh() {
            CloudDataEntity result = new CloudDataEntity();
            
            using (DbBase db = self.GetDbBase()) {
                DATmTake da = new DATmTake();
                string code = this.self["code"].Value;
                // The check runs inside the using block, so if it throws, the connection is still
                // disposed.
                this.self.CheckStringParams("单据编号",code,true,301);
                result.Data = JsonHelper.ModelToJson(da.refselljh(db, code));
            }

            return result;
        }

        [ApiAttr("business.tmtake.sell.ref", "查询发货收货明细")]
        public CloudDataEntity RefSell() {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase()) {
                DATmTake da = new DATmTake();
                string code = this.self["code"].Value;
                this.self.CheckStringParams("单据编号", code, true, 301);
                result.Data = JsonHelper.ModelToJson(da.refsell(db, code));
            }

            return result;
        }

        [ApiAttr("business.tmtake.move.ref", "查询调拨发货收货明细")]
        public CloudDataEntity RefMove() {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase()) {
                DATmTake da = new DATmTake();
                string code = this.self["code"].Value;
                this.self.CheckStringParams("单据编号", code, true, 301);
                result.Data = JsonHelper.ModelToJson(da.refmove(db, code));
            }

            return result;
        }

        [ApiAttr("business.tmtake.msell.ref", "查询跨区调拨发货收货明细")]
        public CloudDataEntity RefMsell() {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase()) {
                DATmTake da = new DATmTake();
                string code = this.self["code"].Value;
                this.self.CheckStringParams("单据编号", code, true, 301);
                result.Data = JsonHelper.ModelToJson(da.refmsell(db, code));
            }

            return result;
        }

        [ApiAttr("business.tmtake.outindent.ref", "查询退货收货单明细")]
        public CloudDataEntity RefOutindent() {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase()) {
                DATmTake da = new DATmTake();
                string code = this.self["code"].Value;
                this.self.CheckStringParams("单据编号", code, true, 301);
                result.Data = JsonHelper.ModelToJson(da.refoutindent(db, code));
            }

            return result;
        }

        [ApiAttr("business.tmtake.item.add", "添加收货明细")]
        public void Add() {
            using (DbBase db = this.self.GetDbBase()) {
                DbObject obj = this.self.GetDbObject;

                this.self.CheckStringParams("单据编号", obj.GetString("code"), true, 301);

                DATmTake da = new DATmTake();
                // ExistsItem chooses between updating and inserting. An update passes the whole
                // request object, plus the current user name, to edit. An insert builds a new
                // object holding only the listed fields, with the server date and user as creation
                // stamp.
                if (da.ExistsItem(db,obj)) {
                    obj.Add("user_name", this.self.UserName);
                    da.edit(db, obj);
                } else {
                    var obj2 = new {
                        id = obj.GetString("id"),
                        code = obj.GetString("code"),
                        clothing_id = obj.GetString("clothing_id"),
                        nums = obj.GetValue("nums"),
                        d_nums = obj.GetValue("d_nums"),
                        cr_date = this.self.GetDate,
                        cr_name = this.self.UserName
                    };
                    // No transaction is opened here, so each edit or insert call stands on its
                    // own.
                    da.insert(db, obj2);
                }
            }
        }

        [ApiAttr("business.tmtake.input.data.add", "保存条码扫描录入的明细")]
        public void Tminputadd() {
            string code = this.self["code"].Value;
            this.self.CheckStringParams("单据编号", code, true, 301);
            using (DbBase db = this.self.GetDbBase()) {
                DbObject obj = this.self.GetDbObject;

                DATmTake da = new DATmTake();
                // The existence check and the write share one transaction. If either throws before
                // Commit, the change is not committed.
                db.BeginTransaction();
                // The update matches rows whose clothing_id equals the request's "id" field and
                // overwrites nums and cz_nums. The insert instead stores the request's
                // "clothing_id" as style_id and takes code from the query parameter, not from the
                // posted object.
                if (da.ExistsItem2(db, obj)) {
                    da.editsub(db, new { nums = obj.GetInt32("nums"), cz_nums = obj.GetInt32("cz_nums")},new {
                        clothing_id = obj.GetString("id")
                    });
                } else {
                    var obj2 = new
                    {
                        id = obj.GetString("id"),
                        code = code,
                        style_id = obj.GetString("clothing_id"),
                        nums = obj.GetValue("nums"),
                        cz_nums= obj.GetInt32("cz_nums")
                    };
                    da.insert(db, obj2);
                }
                db.Commit();
            }
        }

        [ApiAttr("business.tmtake.input.update.set", "条码扫描后修正单据明细")]
        public void TmInputUpdateFormSub() {
            string code = this.self["code"].Value;
            using (DbBase db = this.self.GetDbBase()) {
                int menuid = this.self["menuid"].AsInt32;
                // Only menu id 1020109 triggers the inbound-detail rebuild. For any other menu id,
                // the call opens a connection and does nothing.
                if (menuid == 1020109) {
                    db.BeginTransaction();
                    proc_update_indepot(db, code);
                    db.Commit();
                }
            }
        }

        [ApiAttr("business.tatake.list.clear", "清空收货明细")]
        public void ClearSub() {
            string code = this.self["code"].Value;

            this.self.CheckStringParams("单据编号", code, true, 301);

            using (DbBase db = this.self.GetDbBase()) {
                DATmTake da = new DATmTake();
                DSTmFormList bll = new DSTmFormList(this.self.Params);
                // Clearing the scan detail and deleting the form list entry for this menu run in
                // one transaction, so both are committed together or not at all.
                db.BeginTransaction();
                da.clearSub(db,code);
                bll.Deleteform(db, code, this.self.MenuId);
                db.Commit();
            }
        }

        [ApiAttr("business.tmtake.box.input.get", "按箱收货确认")]
        public void GetBoxTake() {
            string code = this.self["code"].Value;
            string boxid = this.self["boxid"].Value;
            this.self.CheckStringParams("收货单号",code,true,301);
            this.self.CheckStringParams("箱号", boxid, true, 301);

            using (DbBase db = this.self.GetDbBase()) {
                DATmTake da = new DATmTake();
                // The filter_box_del flag goes to both calls. The box check runs before AddBoxGet,
                // and neither call is wrapped in a transaction here.
                bool m1 = this.self.Params.CheckParameter("filter_box_del");
                da.checkboxInputGet(db, code, boxid, m1);
                da.AddBoxGet(db, code, boxid, m1);
            }
        }

        [ApiAttr("business.tmtake.stylebox.list.get", "获取箱")]
        public CloudDataEntity GetStyleBoxSub() {
            CloudDataEntity result = new CloudDataEntity();
            string boxid = this.self["code"].Value;
            using (DbBase db = self.GetDbBase()) {
                DATmTake da = new DATmTake();
                var items = da.getStyleBoxSub(db, boxid);
                // An empty list for the box id ends the call with a ResultException instead of
                // returning empty data.
                if (items.Count == 0) {
                    throw new ResultException("箱号不存在或没有设置款式！");
                }
                // Unlike the Ref lookups, this result is serialised with ModelTofastJSON.
                result.Data = JsonHelper.ModelTofastJSON(items);
            }
            return result;
        }

        /// <summary>
        /// Rebuilds the inbound document's detail from its scan rows. The rows are copied into a
        /// temp table, and the batch stops if every nums is null or zero. Otherwise the existing
        /// u_indepotsub rows are deleted. Next, one u_indepotstyle row per style not already on the
        /// document is added, with box L00001 and nums summed per style. Finally, one detail row
        /// per clothing item is inserted, with prices taken from the style row. Example: scans of
        /// items A (2, then 3) and B (1), both style S, give a style row with nums 6 and detail
        /// rows A=5 and B=1. Styles already on the document keep their existing row and nums.
        /// </summary>
        private void proc_update_indepot(DbBase db,string code) {
            string sql = @"SELECT * INTO #tmtake
FROM dbo.u_tmtake a
WHERE a.code = @code;

IF NOT EXISTS(SELECT 1 FROM #tmtake WHERE ISNULL(nums,0) <>0)
BEGIN
	RETURN;
END;

DELETE FROM u_indepotsub WHERE code = @code;

--生成款式表
INSERT INTO u_indepotstyle(id,code,boxid,style_id,j_cost,j_price,x_price,discount,s_price,nums)
SELECT dbo.func_id(),@code,'L00001',c.id,MAX(c.j_cost),MAX(c.j_price),MAX(c.x_price),
	1,MAX(c.x_price),SUM(a.nums)
FROM #tmtake a,dbo.b_clothing b,dbo.b_style c
WHERE a.clothing_id = b.id AND b.style_id = c.id
	AND NOT EXISTS(SELECT 1 FROM u_indepotstyle t1 WHERE t1.code = @code
		AND t1.style_id = c.id)
GROUP BY c.id;

--生成明细表
INSERT INTO u_indepotsub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price,comment)
SELECT dbo.func_id() AS id,@code,d.id AS style_code,b.id AS clothing_id,
	SUM(a.nums) AS nums,MAX(d.j_cost) AS j_cost,
	MAX(d.j_price) AS j_price,MAX(d.x_price) AS x_price,MAX(d.discount) AS discount,
	MAX(d.s_price) AS s_price,MAX(d.comment) AS comment
FROM #tmtake a,dbo.b_clothing b,dbo.b_style c,u_indepotstyle d
WHERE a.clothing_id = b.id AND b.style_id = c.id AND d.code = @code AND c.id = d.style_id
GROUP BY b.id,d.id;

DROP TABLE #tmtake;";
            // The code is bound as the @code parameter, which every statement in the batch uses.
            db.Execute(sql, new {
                code = code
            });
            // The summary refresh runs on the same connection and transaction after the batch. The
            // SQL RETURN ends only the batch, so the refresh also runs when no scan quantities
            // were found.
            BLRefreshSummary bl = new BLRefreshSummary();
            bl.RefreshIndepot(db, code);
        }

    }
}
