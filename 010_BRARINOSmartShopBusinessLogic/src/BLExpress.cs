/*
 * Records scan events for packing lists and courier waybills, and gives a text reply for each
 * scan. There are three endpoints: dispatch scans, receipt scans, and weight write-back. Each one
 * reads its request fields through self and opens a DbBase. It then looks up the scanned code
 * through DAExpress and does its writes in one transaction. The row returned by the lookup
 * (pboxmain) is passed from step to step, and later calls take express_id and id from it. The two
 * scan endpoints then fill a message template from the database and add the lists of confirmed and
 * unconfirmed box numbers.
 */
using System;
using System.Data;


//-------Cloud 系统级基础类
using Cloud.Public;          //大部分系统级的方法都封装在Cloud.Public中，必须引用
using Cloud.Public.Entity;

using BRARINO.SmartShop.DataAccess;


namespace BRARINO.SmartShop.BusinessLogic
{
    #region 常用型式

    [ApiAttr("商品智能-物流管理-业务处理")]

    public class BLExpress : BaseBusiness
    {
        /// <summary>
        /// <field>
        /// <ps>物流接收业务（输入值）</ps>
        /// <rg></rg>
        /// </field>
        /// </summary>


        [ApiAttr("business.express.item.input.set", "物流发货扫描")]
        public CloudDataEntity InputSet()
        {
            string code = self.Get("code").Value;
            decimal st_weight = self.Get("st_weight").ToDecimal();

            string express_code = self.Get("express_code").Value;
            string express_name = self.Get("express_name").Value;

            // Stops the request when no code was scanned, before any database work. st_weight and
            // the courier fields may be left empty.
            self.VarIsEmpty("扫描的装箱单号或快递单号不能为空！", code);



            using (DbBase DbSql = self.GetDbBase())
            {
                CloudDataEntity CDataEntity = new CloudDataEntity();
                DAExpress Dal = new DAExpress();

                // pboxmain decides the rest of the path: its id is the box key, f_type picks the
                // branch, and express_id ties sub-rows to the main logistics record.
                DbObject pboxmain = Dal.checkInputCode(DbSql, code); // 检查输入的装箱单是否存在
                string returnText = "";
                DbObject pzt = Dal.isSure(DbSql, code); // 检查输入的装箱单是否发货确认

                // Every write below happens in this one transaction, so the header, the sub-row
                // and the flag update are committed together.
                DbSql.BeginTransaction();

                //是否已存在物流收发记录
                string box_id = pboxmain.GetString("id");
                // The first scan of a box creates its main logistics record. Later scans of the
                // same box only add sub-rows and update flags on the record that already exists.
                if (!Dal.existsExpress(DbSql, box_id))  //不存在则新增物流
                {
                    string express_id = self.NewId;
                    int yzt = 0;

                    // The new id is written back into pboxmain, because every later call reads
                    // express_id from that row, not from the local variable.
                    pboxmain.Set("express_id", express_id);

                    // yzt becomes 1 only when f_type is 1, and is then stored as both gys_id and
                    // kddh_flag. For f_type 2, both start at 0 and the flag is set further down.
                    if (pboxmain.GetInt32("f_type") == 1)
                    {
                        yzt = 1;
                    }

                    Dal.addExpress(DbSql, new { express_id = express_id, gys_id = yzt, box_id = box_id, create_user = self.UserName, create_date = self.GetDate, kddh_flag = yzt, kddh_date = self.GetDate, kddh_user = self.UserName,k100_finish=0 });

                    if (pboxmain.GetInt32("f_type") == 2)
                    {
                        Dal.addExpressSub(DbSql, new { id = self.NewId, express_id = pboxmain.GetValue("express_id"), f_sign = 1, yzt = 0, f_code = code, create_date = self.GetDate, create_user = self.UserName, st_weight = st_weight, express_code = express_code, express_name = express_name });

                        // The record's dispatch flags are set to 1 only when existsBoxFinish
                        // returns false for this box and record.
                        if (!Dal.existsBoxFinish(DbSql, new { box_id = pboxmain.GetString("id"), express_id = pboxmain.GetString("express_id") }))
                        {
                            Dal.updateExpressKDDH(DbSql, new { kddh_flag = 1, kddh_flag2 = 1, kddh_date = self.GetDate, kddh_user = self.UserName }, pboxmain.GetString("express_id"));
                        }

                    }
                }
                else //否则更新物流
                {
                    // 对发单状态区分
                    if (pboxmain.GetInt32("f_type") == 1)
                    {
                        Dal.addExpressSub(DbSql, new { id = self.NewId, express_id = pboxmain.GetValue("express_id"), f_sign = 0, yzt = 0, f_code = code, create_date = self.GetDate, create_user = self.UserName, st_weight = st_weight, express_code = express_code, express_name = express_name });

                        Dal.updateExpressKDDH(DbSql, new { kddh_flag = 1, kddh_flag2 = 1, kddh_date = self.GetDate, kddh_user = self.UserName }, pboxmain.GetString("express_id"));
                    }

                    // This repeats the new-record handling for f_type 2: f_sign 1 and a
                    // conditional flag update. f_type values other than 1 and 2 add no sub-row on
                    // either path.
                    if (pboxmain.GetInt32("f_type") == 2)
                    {
                        Dal.addExpressSub(DbSql, new { id = self.NewId, express_id = pboxmain.GetValue("express_id"), f_sign = 1, yzt = 0, f_code = code, create_date = self.GetDate, create_user = self.UserName, st_weight = st_weight, express_code = express_code, express_name = express_name });

                        if (!Dal.existsBoxFinish(DbSql, new { box_id = pboxmain.GetString("id"), express_id = pboxmain.GetString("express_id") }))
                        {
                            Dal.updateExpressKDDH(DbSql, new { kddh_flag = 1, kddh_flag2 = 1, kddh_date = self.GetDate, kddh_user = self.UserName }, pboxmain.GetString("express_id"));
                        }
                    }

                      
                }


                DbSql.Commit();

                // The reply is built after the commit. A null template is turned into an empty
                // string, so the Replace calls below cannot fail on it.
                returnText = Dal.getExpressSetMsg(DbSql, pboxmain.GetString("express_id"));
                if (returnText == null)
                {
                    returnText = "";
                }

                if (pboxmain.GetInt32("f_type") == 1)
                {
                    // "@@text1" must be replaced before "@@text", because "@@text" is a prefix of
                    // it. Example: with code ABC, replacing "@@text" first would turn "@@text1"
                    // into "ABC1".
                    returnText = returnText.Replace("@@text1", "快递单号");
                }
                else
                {
                    returnText = returnText.Replace("@@text1", "装箱单号");
                }
                returnText = returnText.Replace("@@text", code);

                // Each box from gettmbox is put in 【】 and sorted by sure_flag: 0 goes to the
                // unconfirmed list, any other value to the confirmed list. Example: boxes B1 (flag
                // 1) and B2 (flag 0) give " 已确认箱号：【B1】 未确认箱号：【B2】".
                DbArray al = Dal.gettmbox(DbSql, pboxmain.GetString("id"));
                string text_fh = "";
                string text_weifh = "";
                foreach (DbObject dr in al)
                {
                    if (dr.GetInt32("sure_flag") == 0)
                    {
                        text_weifh = text_weifh + "【" + dr.GetString("code") + "】";
                    }
                    else
                    {
                        text_fh = text_fh + "【" + dr.GetString("code") + "】";
                    }
                }
                returnText = returnText + " 已确认箱号：" + text_fh;
                returnText = returnText + " 未确认箱号：" + text_weifh;

                CDataEntity.MessageInfo = returnText;

                return CDataEntity;
            }
        }




        /// <summary>
        /// <field>
        /// <ps>物流收货确认（输入值）</ps>
        /// <rg></rg>
        /// </field>
        /// </summary>


        [ApiAttr("business.express.item.input.get", "物流收货扫描")]
        public CloudDataEntity InputGet()
        {
            string code = self.Get("code").Value;

            self.VarIsEmpty("扫描的装箱单号或快递单号不能为空！", code);



            using (DbBase DbSql = self.GetDbBase())
            {
                CloudDataEntity CDataEntity = new CloudDataEntity();
                DAExpress Dal = new DAExpress();

                // The receipt lookup uses checkInputCode2. Its row gives id for the row-level
                // update and code for the record-level updates below.
                DbObject pboxmain = Dal.checkInputCode2(DbSql, code); //物流单输入
                string returnText = "";
                DbObject pzt = Dal.isSure(DbSql, code); // 检查输入的装箱单是否发货确认

                DbSql.BeginTransaction();

                // Marks the scanned row itself as received, stamping the user and time into the
                // kddh_flag2 fields.
                Dal.updateExpressget(DbSql, new { kddh_flag2 = 1, kddh_date2 = self.GetDate, kddh_user2 = self.UserName }, new{ id = pboxmain.GetString("id")});


                // When tm_type is 0, the scan is a waybill, and the record that code names is
                // marked received at once.
                if (pboxmain.GetInt32("tm_type") == 0)   // 判断是种 箱号 还是 物流号 如果为 物流单号  则全部更新
                {
                    Dal.updateExpressget2(DbSql, new { kddh_flag2 = 1, kddh_user2 = self.UserName, kddh_date2 = self.GetDate }, new { id = pboxmain.GetString("code") });
                }
                else
                {
                    //非物流单  检查物流单下面是否还有其他箱  有则不修改 无则修改
                    if (!Dal.existsExpressGet(DbSql, pboxmain.GetString("code")))
                    {
                        Dal.updateExpressget2(DbSql, new { kddh_flag2 = 1, kddh_user2 = self.UserName, kddh_date2 = self.GetDate }, new { id = pboxmain.GetString("code") });
                    }
                }

                // The template is read before the commit, inside the same transaction, so it is
                // read on the same connection that made the updates above.
                returnText = Dal.getExpressSetMsg2(DbSql, pboxmain.GetString("code"));

                
                if (returnText == null)
                {
                    returnText = "";
                }

                DbSql.Commit();


                // The label is chosen by tm_type here, where the dispatch endpoint uses f_type.
                // The placeholder order and the box list work the same way as in InputSet.
                if (pboxmain.GetInt32("tm_type") == 0)
                {
                    returnText = returnText.Replace("@@text1", "快递单号");
                }
                else
                {
                    returnText = returnText.Replace("@@text1", "装箱单号");
                }
                returnText = returnText.Replace("@@text", code);

                DbArray al = Dal.gettmbox(DbSql, pboxmain.GetString("id"));
                string text_fh = "";
                string text_weifh = "";
                foreach (DbObject dr in al)
                {
                    if (dr.GetInt32("sure_flag") == 0)
                    {
                        text_weifh = text_weifh + "【" + dr.GetString("code") + "】";
                    }
                    else
                    {
                        text_fh = text_fh + "【" + dr.GetString("code") + "】";
                    }
                }
                returnText = returnText + " 已确认箱号：" + text_fh;
                returnText = returnText + " 未确认箱号：" + text_weifh;

                CDataEntity.MessageInfo = returnText;

                return CDataEntity;
            }
        }

        /// <summary>
        /// <field>
        /// <ps>物流-称重数据回传</ps>
        /// </field>
        /// </summary>
        [ApiAttr("business.express.item.boxweight", "回传箱号重量给F100")]
        public CloudDataEntity WriteBoxWeight()
        {
            using (DbBase DbSql = self.GetDbBase())
            {
                CloudDataEntity CDataEntity = new CloudDataEntity();

                // Unlike the scan endpoints, this one catches any exception, rolls back, and
                // reports the failure through Success and MessageInfo.
                try
                {
                    string code = self.Get("code").Value;
                    decimal st_weight = self.Get("st_weight").ToDecimal();
                    self.VarIsEmpty("装箱单号不能为空！", code);

                    

                    DAExpress Dal = new DAExpress();
                    // Uses its own lookup and existence check (WightCheckInputCode and
                    // WightExistsExpress), separate from the ones the dispatch scan uses.
                    DbObject pboxmain = Dal.WightCheckInputCode(DbSql, code);


                    DbSql.BeginTransaction();


                    
                    //是否已存在物流收发记录
                    string box_id = pboxmain.GetString("id");
                    if (!Dal.WightExistsExpress(DbSql, box_id))  //不存在则新增物流
                    {
                        string express_id = self.NewId;
                        int yzt = 0;

                        pboxmain.Set("express_id", express_id);

                        // A new header is always created with gys_id and kddh_flag set to 0,
                        // because no f_type check is made here.
                        Dal.addExpress(DbSql, new { express_id = express_id, gys_id = yzt, box_id = box_id, create_user = self.UserName, create_date = self.GetDate, kddh_flag = yzt, kddh_date = self.GetDate, kddh_user = self.UserName,k100_finish=0 });
                    }

                    

                    // Every call adds one sub-row with f_sign 1 and the given weight, with no
                    // courier code or name. Calling it again for the same box adds another row.
                    Dal.addExpressSub(DbSql, new { id = self.NewId, express_id = pboxmain.GetValue("express_id"), f_sign = 1, yzt = 0, f_code = code, create_date = self.GetDate, create_user = self.UserName, st_weight = st_weight});

                    // The same conditional flag update as the f_type 2 dispatch path.
                    if (!Dal.existsBoxFinish(DbSql, new { box_id = pboxmain.GetString("id"), express_id = pboxmain.GetString("express_id") }))
                    {
                        Dal.updateExpressKDDH(DbSql, new { kddh_flag = 1, kddh_flag2 = 1, kddh_date = self.GetDate, kddh_user = self.UserName }, pboxmain.GetString("express_id"));
                    }
                    


                    DbSql.Commit();

                    CDataEntity.MessageInfo = "处理完成";
                    CDataEntity.Success = true;
                }
                catch (Exception e)
                {
                    // Discards every write made since BeginTransaction. The message carries the
                    // exception text back to the caller.
                    DbSql.Rollback();

                    CDataEntity.MessageInfo = "处理失败:" + e.Message;
                    CDataEntity.Success = false;
                }

                return CDataEntity;
            }
        }
        
    }
    #endregion
}
