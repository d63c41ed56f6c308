/*
 * Serves the packing-list API: reading a list by its reference document, deleting it, listing and
 * editing its detail rows in u_tmboxsub, and preparing print tables. Each method opens its own
 * DbBase in a using block and creates a fresh DABoxSingle, so calls share no state. Every method
 * that changes detail rows ends with updateznums on the box code. Where a transaction is opened,
 * that recompute runs before Commit, so the totals and the rows are committed together.
 */
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Tmbox.BusinessLogic
{
    [ApiAttr("单据业务-装箱业务-查看装箱单")]
    public class BLBoxSingle : BaseBusiness
    {

        [ApiAttr("business.tmbox.single.get", "查询装箱单")]
        public CloudDataEntity Query()
        {
            // The list is looked up by the id of its reference document in cz_id, not by its own
            // id.
            string id = self.Get("cz_id").Value;
            self.CheckStringParams("参照单据", id);
            CloudDataEntity res = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DataAccess.DABoxSingle DA = new DataAccess.DABoxSingle();
                // The result from DABoxSingle.query is serialized to JSON and returned in Data.
                res.Data = JsonHelper.ModelToJson(DA.query(db, id));
            }
            return res;
        }
        [ApiAttr("business.tmbox.single.del", "删除装箱单")]
        public void Del()
        {
            var rst = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                string id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id);
                DataAccess.DABoxSingle DA = new DataAccess.DABoxSingle();
                // The header is read before anything is deleted because its cz_id is needed twice:
                // for the audit check and for the box-count entry written after the rows are gone.
                var headerObject=DA.getBoxItem(db, id);
                // An empty header means the id matches no list, so the call stops with a
                // ResultException before any write happens.
                if (headerObject.IsEmpty()) { throw new ResultException("装箱单已删除，不允许此操作！"); }
                if (DA.ExistsFormChksure(db, headerObject.GetString("cz_id")))
                    this.Self.ShowRaiseMessage("单据已审核，不允许此操作！");
                // The header delete, the form-list delete and the box-count entry share one
                // transaction; if any of them throws, Commit is never reached.
                db.BeginTransaction();
                DA.del(db, id);
                DA.delformlist(db, id);
                // box_count = -1 is passed with the reference document id as code, and states,
                // prn_count and box_nums are all passed as 0.
                DA.addBoxCount(db, new { code = headerObject.GetString("cz_id"), states = 0, prn_count = 0, box_nums = 0, tz_name = self.UserName, tz_date = self.GetDate, box_count = -1 });
                db.Commit();
            }
        }
        [ApiAttr("business.tmbox.single.substyle.get", "获取装箱单款式明细列表")]
        public CloudDataEntity GetsubList()
        {
            var rst = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                string id = self.Get("id").Value;
                self.CheckStringParams("装箱单号", id);
                DataAccess.DABoxSingle DA = new DataAccess.DABoxSingle();
                // Returns the style-level rows of the list given by id as JSON.
                rst.Data = JsonHelper.ModelToJson(DA.GetsubList(db, id));
            }
            return rst;
        }
        [ApiAttr("business.tmbox.single.subcolorsize.get", "获取装箱单颜色尺码列表")]
        public CloudDataEntity GetcolorsizeList()
        {
            var res = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DataAccess.DABoxSingle DA = new DataAccess.DABoxSingle();
                var data = new DbObject();
                string id = self.Get("id").Value;
                // code is passed to GetColorSize together with id, but only id goes through
                // CheckStringParams.
                string code = self.Get("code").Value;
                self.CheckStringParams("款式id", id);
                // The grid is nested under a colorsize key, so the client receives an object
                // wrapping the list rather than the bare list.
                data.Add("colorsize", JsonHelper.ModelToJson(DA.GetColorSize(db, id, code)));
                res.Data = JsonHelper.ModelToJson(data);
            }
            return res;
        }
        [ApiAttr("business.tmbox.single.subcolorsize.del", "按款式删除明细")]
        public CloudDataEntity DelcolorsizeList()
        {
            var res = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DataAccess.DABoxSingle DA = new DataAccess.DABoxSingle();
                var data = new DbObject();
                string code = self.Get("code").Value;
                string id = self.Get("id").Value;
                
                self.CheckStringParams("款式id", id);
                // Delstyle's result is what the caller gets back, and updateznums then recomputes
                // the totals for code after that style's rows are removed.
                res.Data = JsonHelper.ModelToJson(DA.Delstyle(db, code, id));
                DA.updateznums(db, code);
            }
            return res;
        }
        [ApiAttr("business.tmbox.single.sub.edit", "修改装箱单明细表")]
        public void EditSub()
        {
            using (DbBase db = self.GetDbBase())
            {
                DataAccess.DABoxSingle DA = new DataAccess.DABoxSingle();
                string style_id = self.Get("style_id").Value;
                string color_id = self.Get("color_id").Value;
                string sizeid = self.Get("sizeid").Value;
                string nums = self.Get("nums").Value;
                string code = self.Get("code").Value;
                // getclothing turns the style, color, size and quantity inputs into rows that each
                // carry a clothing_id and a nums value.
                var items = DA.getclothing(db, nums, style_id, color_id, sizeid);
                self.CheckStringParams("id", code);

                db.BeginTransaction();
                foreach (var row in items)
                {
                    // Only rows already in the list change; a clothing_id with no u_tmboxsub row
                    // for this code matches nothing and is passed over.
                    db.Execute("UPDATE u_tmboxsub SET nums=@nums where code=@code AND clothing_id=@clothing_id;", new { code = code, nums = row.GetString("nums"), clothing_id = row.GetString("clothing_id") });
                }
                // Recomputing the totals inside the transaction keeps the header in step with the
                // edited quantities.
                DA.updateznums(db, code);
                db.Commit();
            }
        }
        [ApiAttr("business.tmbox.single.sub.save", "保存装箱单明细表")]
        public void SaveSub()
        {
            using (DbBase db = self.GetDbBase())
            {
                DataAccess.DABoxSingle DA = new DataAccess.DABoxSingle();
                string style_id = self.Get("style_id").Value;
                string color_id = self.Get("color_id").Value;
                string sizeid = self.Get("sizeid").Value;
                string nums = self.Get("nums").Value;
                string code = self.Get("code").Value;
                // The inputs are expanded the same way as in EditSub, but here the rows are
                // inserted rather than updated.
                var items = DA.getclothing(db, nums, style_id, color_id, sizeid);
                self.CheckStringParams("id", code);

                db.BeginTransaction();
                foreach (var row in items)
                {
                    // Each inserted row takes its id from self.NewId and is added alongside any
                    // rows already present for that clothing_id; BatchSaveSub is the path that
                    // clears old rows first.
                    db.Execute("insert into u_tmboxsub(id,code,clothing_id,nums)values(@id,@code,@clothing_id,@nums);", new { id = this.self.NewId, code = code, clothing_id = row.GetString("clothing_id"), nums = row.GetString("nums") });
                }
                DA.updateznums(db, code);
                db.Commit();
            }
        }
        [ApiAttr("business.tmbox.single.sub.batch.save", "批量保存装箱单明细表")]
        public void BatchSaveSub()
        {
            using (DbBase db = self.GetDbBase())
            {
                DataAccess.DABoxSingle DA = new DataAccess.DABoxSingle();
                string style_id = self.Get("style_id").Value;
                string color_id = self.Get("color_id").Value;
                string sizeid = self.Get("sizeid").Value;
                string nums = self.Get("nums").Value;
                string code = self.Get("code").Value;
                string type = self.Get("type").Value;
                // type is passed to getbatchclothing and also chooses the delete statement below.
                var items = DA.getbatchclothing(db, nums, style_id, color_id, sizeid, type);
                self.CheckStringParams("id", code);

                db.BeginTransaction();
                StringBuilder sb = new StringBuilder();
                // type decides which existing rows are replaced: 所有 clears the whole list, 行
                // clears one style and color in every size, and 列 clears one style and size in
                // every color. For example, 行 with style S1 and color C1 removes S1/C1 in all
                // sizes before the new rows are inserted.
                if (type == "所有") { sb.AppendLine("delete from u_tmboxsub where code = @code"); }
                if (type == "行") { sb.AppendLine("delete from u_tmboxsub where code = @code and clothing_id in (\r\nSELECT id FROM dbo.b_clothing WHERE style_id=@style_id AND color_id=@color_id)"); }
                if (type == "列") { sb.AppendLine("delete from u_tmboxsub where code = @code and clothing_id in (\r\nSELECT id FROM dbo.b_clothing WHERE style_id=@style_id AND sizeid=@sizeid)"); }
                // Any other type builds no SQL, so nothing is deleted and the new rows are simply
                // added.
                if (sb.Length > 0)
                {
                    db.Execute(sb.ToString(), new { code = code, style_id=style_id, color_id= color_id, sizeid= sizeid });
                }
                foreach (var row in items)
                {
                    db.Execute("insert into u_tmboxsub(id,code,clothing_id,nums)values(@id,@code,@clothing_id,@nums);", new { id = this.self.NewId, code = code, clothing_id = row.GetString("clothing_id"), nums = row.GetString("nums") });
                }
                DA.updateznums(db, code);
                db.Commit();
            }
        }

        [ApiAttr("business.print.tmbox.single.get", "打印装箱单")]
        public CloudDataEntity GetPrintPickTable()
        {
            CloudDataEntity res = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                //主键id
                string form_id = JsonHelper.JsonToDbObject(self.Params["id"].Value).GetString("id");
                //临时表
                string tmptable = this.self.GetTempTable + "M";
                // The M and S suffixes give the header and detail temp tables distinct names built
                // from the same base.
                string subtmptable = this.self.GetTempTable + "S";
                DataAccess.DABoxSingle DA = new DataAccess.DABoxSingle();
                // DABoxSingle fills both temp tables for this form.
                DA.GetPrintSellFifteenSizeTable(db, tmptable, subtmptable, form_id);
                var data = new DbObject();
                data.Add("main_table", tmptable);
                data.Add("sub_table", subtmptable);
                // Only the table names are returned; the caller reads the print rows from those
                // tables afterwards.
                res.Data = JsonHelper.ModelToJson(data);
            }
            return res;
        }
    }
}
