/*
 * Takes RFID scan rows posted as JSON, bulk-copies them into a temp table and passes that table to
 * DARFID.Add, then checks the rows' sellbox values. The private helpers cover follow-up steps.
 * AddBusinessTmBox picks a source document table from the menu id and builds a packing-list header
 * and its detail rows from it. AddBusinessLable creates labels only after a duplicate check.
 * BackBusinessLable forwards the request parameters to BackTmLable. Each helper creates its own
 * DARFID and works on the DbBase it is given.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.BusinessLogic.tools;
using Cloud.Public.Entity;

namespace BRARINO.Tmbox.BusinessLogic
{
    [ApiAttr("RFID业务处理")]
    public class BLRFID : BaseBusiness
    {
        [ApiAttr("business.rfid.data.do", "RFID数据处理")]
        public void Add()
        {
            CloudDataEntity res = new CloudDataEntity();
            DataAccess.DARFID DA = new DataAccess.DARFID();
            
            string menuid = self.Get("menuid").Value;
            string id = self.Get("id").Value;
            string items = self.Get("items").Value;
            self.CheckStringParams("单据编号", id);

            using (DbBase db = self.GetDbBase())
            {
                var copy = new BulkCopyHelper();
                // The items JSON becomes a DataTable for the bulk copy, which returns the name of
                // the temp table now holding the scanned rows.
                string tmptable = copy.GetTMPtable(JsonHelper.JsonToModel<System.Data.DataTable>(items), self);
                string tmptableend = DA.Add(db, tmptable);
             
                #region 检查箱数数据错误
                // The same JSON is parsed again, this time as a DbArray, for the checks below.
                DbArray res_check = JsonHelper.JsonToDbArray(items);
                if (res_check.Count == 0) { self.ShowRaiseMessage("暂无数据需要处理！"); }
                //判断是否只生成一个装箱单
                var boxarr_gp = from e in res_check
                                group e by e.GetString("sellbox") into g
                                select new
                                {
                                    sellbox = g.Key
                                };
                // Blank box numbers are rejected only when the rows span more than one sellbox
                // group. For example, sellbox values B1, B1 and an empty string form two groups,
                // so the empty one is reported; if every row has an empty sellbox there is a
                // single group and no message.
                if (boxarr_gp.Count() > 1)
                {
                    foreach (var x in boxarr_gp)
                    {
                        if (string.IsNullOrWhiteSpace(x.sellbox)) { self.ShowRaiseMessage("装箱编号不能为空的字符串！"); }
                    }
                }
                #endregion
            }
        }
        private void AddBusinessTmBox(DbBase db, int menuid,string id, string temp_data,int d_type)
        {
            Cloud.Public.DataAccess.system.DASystemFormBill DAsp = new Cloud.Public.DataAccess.system.DASystemFormBill();
            DataAccess.DARFID DA = new DataAccess.DARFID();
            // d_type selects the work: 0 records a take from the temp data, 1 builds a packing
            // list, and any other value reports a configuration message.
            if (d_type == 0)
            {
                DA.AddTmTake(db, id, temp_data, self.UserName, self.GetDate);
            }
            else if (d_type == 1)
            {
                DbArray items = new DbArray();
                string table = "";
                // Each menu id below appears in exactly one branch, so at most one table name is
                // assigned; an id found in no branch leaves table empty and triggers the message
                // at the end.
                if (menuid == 1020101 || menuid == 1020102 || menuid == 1020103 || menuid == 1020104
                   || menuid == 1020105 || menuid == 2001004 || menuid == 2001005 || menuid == 3001001
                   || menuid == 3001002 || menuid == 3001005 || menuid == 3001006 || menuid == 3001007
                    ) { table = "u_indent"; }//提货入库操作
                if (menuid == 1021001 || menuid == 3001008) { table = "u_quota"; }//承包出库操作
                if (menuid == 1021002 || menuid == 3001009) { table = "u_sell"; }//零售出库操作
                if (menuid == 1021003) { table = "u_sell"; }//零售出库操作  使用发货单方式
                if (menuid == 1021012) { table = "u_selljh"; }//零售出库操作
                if (menuid == 1021008 || menuid == 1021009 || menuid == 3001021 || menuid == 3001020) { table = "u_retail"; }//零售入库操作
                if (menuid == 1022001 || menuid == 3001017 || menuid == 1022002 || menuid == 3001038) { table = "u_moveplan"; }//拣货出库
                if (menuid == 1022003 || menuid == 2001006 || menuid == 3001018) { table = "u_move"; }//调拨出库
                if (menuid == 1022005 || menuid == 2001008 || menuid == 3001036 || menuid == 3001039) { table = "u_msell"; }//配货出库
                if (menuid == 1023001 || menuid == 1023002 || menuid == 2001011 || menuid == 3001003 || menuid == 3001012 || menuid == 3001013 ) { table = "u_outindentsq"; }//退货出库
                if (menuid == 1023003 || menuid == 3001014) { table = "u_outindentchk"; }//退货批核
                if (menuid == 1023004 || menuid == 2001012 || menuid == 3001004 || menuid == 3001015) { table = "u_outindentset"; }//退货出库
                if (menuid == 1020113 || menuid == 1020114 || menuid == 1020117 || menuid == 2001013 || menuid == 2001014 || menuid == 2001017 || menuid == 3001022 || menuid == 3001023 || menuid == 3001024) { table = "dbo.u_inventory"; }//盘点入库
                if (menuid == 1020106) { table = "dbo.u_plan"; }//入库计划批核
                if (menuid == 1020115) { table = "dbo.u_make"; }// 生产强制入库
                if (menuid == 1020107) { table = "dbo.u_plansked"; }//入库计划执行
                if (menuid == 1020108) { table = "dbo.u_indepotplan"; }//移仓入库计划批核
                if (menuid == 1020109) { table = "dbo.u_indepot"; }//移仓入库
                if (menuid == 1020110) { table = "dbo.u_outdepotplan"; }//移仓出库计划批核
                if (menuid == 1020111) { table = "dbo.u_depotplan"; }//移仓出库计划执行
                if (table == "") { self.ShowRaiseMessage("业务菜单配置不存在！"); }
                //根据临时表的条码读取提货数据
                items = DA.GetBusinessInfo(db, table, id, self.UserId, temp_data);
                string labletmp = this.self.GetTempTable;
                // A fresh temp table from GetTempTable holds the fetched rows in id, code, bill,
                // depot_id and sellbox columns, and the DARFID calls below receive it by name.
                db.Execute(@"
CREATE TABLE " + labletmp + @"
(
    id BIGINT,
    code VARCHAR(100),
    bill VARCHAR(100),
    depot_id VARCHAR(100),
    sellbox VARCHAR(100),
)");
                db.InsertDbArry(labletmp, items);
                // The header is created first, then the detail rows, then BackTmBox runs, all
                // keyed by the same id; both the header and the detail calls are given the label
                // temp table.
                DA.AddTmBox(db, id, labletmp, self.UserName, self.GetDate);
                DA.AddTmBoxSub(db, id, temp_data, labletmp, self.UserName, self.GetDate);
                DA.BackTmBox(db, id);
                // Only these two menu ids also record a box count.
                if (menuid == 1021003 || menuid == 1021012)
                {
                    DA.AddBoxCount(db, id, self.UserName, self.GetDate);
                }

            }
            else
            {
                self.ShowRaiseMessage("业务类型配置异常！");
            }
           

        }
        private void AddBusinessLable(DbBase db, int menuid, string id, string temp_data)
        {
            DataAccess.DARFID DA = new DataAccess.DARFID();
            // The check receives the menu id, the temp data and the full request parameters; any
            // row it returns means the labels would repeat.
            var check = DA.CheckTmLable(db, menuid,id, temp_data, self.Params);
            if(check.Count > 0)
            {
                self.ShowRaiseMessage("唯一码已存在不允许重复生成！");
            }
            else
            {
                // Labels are written only when the check returned no rows.
                DA.AddTmLable(db, menuid, id, temp_data, self.UserName, self.GetDate,self.Params);
            }

        }
        private void BackBusinessLable(DbBase db, int menuid, string id, string temp_data)
        {
            DataAccess.DARFID DA = new DataAccess.DARFID();
            // Everything is handed to BackTmLable, with no checks made here.
            DA.BackTmLable(db, menuid, id, temp_data, self.Params);
        }


    }
}
