/*
 * Manages VIP card records through DAVipCard: a paged query, creating one card or a numbered range
 * of cards, deleting by id and updating p1001 to p1004 and the comment. Card codes must be unique.
 * Both creation paths ask GetVipCard whether a code exists: the single path throws a
 * ResultException, and the batch path skips the code and lists it in the returned text.
 */
using System;
using System.Text;
using Cloud.Public;
using Cloud.Public.DataAccess.system;
using BRARINO.Vip.DataAccess;
using Cloud.Public.Entity;

namespace BRARINO.Vip.BusinessLogic
{
    /// <summary>
    /// VIP卡业务.
    /// </summary>
    [ApiAttr("VIP卡业务管理")]
    public class BLVipCard : BaseBusiness
    {
        //查询VIP卡档案.
        [ApiAttr("business.vipcard.item.get", "查询VIP卡档案")]
        public CloudDataEntity GetVipCard()
        {
            var ret = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                // viptype_id is copied into both Params and Items before the query. Only Params is
                // passed to the query.
                self.Params["viptype_id"].Value = self.Get("viptype_id").Value;
                self.Items.Add(new CloudParameter("viptype_id", self.Get("viptype_id").Value));
                var daVipCard = new DAVipCard();
                var page = new DbPageTable();
                page.PageIndex = self.Get("pageindex").ToInt32();
                page = daVipCard.query(db, page, self.Params);
                ret.Data = page.ToJson();
                ret.RecordCount = page.RecordCount;
            }
            return ret;
        }

        //VIP卡单张生成
        [ApiAttr("business.vipcard.item.add", "VIP卡单张生成")]
        public CloudDataEntity OneCardAdd()
        {
            var ret = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var daVipCard = new DAVipCard();
                var json = self.GetDbObject;
                DASystemFormBill formBill = new DASystemFormBill();

                // The duplicate check on code runs before the required-field checks below.
                if (daVipCard.GetVipCard(db, json.GetString("code")))
                {
                    throw new ResultException("VIP卡已经存在！");
                }
                var table = new
                {
                    id = self.NewId,
                    guid = 0,
                    code = json.GetString("code"),
                    dtype = json.GetInt32("dtype"),
                    viptype_id = json.GetString("viptype_id"),
                    vipuser_id = json.GetString("vipuser_id"),
                    p1001 = json.GetInt32("p1001"),
                    p1002 = json.GetInt32("p1002"),
                    p1003 = json.GetInt32("p1003"),
                    p1004 = json.GetInt32("p1004"),
                    adddate = self.GetDate,
                    addname = self.UserName,
                    comment = json.GetString("comment")
                };

                // The code and card type are validated after the row object is built, and the add
                // runs only after both checks.
                self.CheckStringParams("编号", table.code, true, 301);
                self.CheckStringParams("卡类型", table.viptype_id, true, 301);

                daVipCard.add(db, table);
                // The new card's code, not its id, is returned to the caller.
                ret.Data = table.code;
            }
            return ret;
        }


        //VIP卡批量生成
        [ApiAttr("business.vipcardbatch.item.add", "VIP卡批量生成")]
        public CloudDataEntity BatchCardAdd()
        {
            var ret = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                // All cards in the range are inserted inside one transaction and committed after
                // the loop.
                db.BeginTransaction();
                var daVipCard = new DAVipCard();
                var json = self.GetDbObject;
                var sb = new StringBuilder();

                // Both bounds are inclusive. If min is greater than max the loop runs zero times
                // and the result text is empty.
                int vip_number_min = self.Get("vip_number_min").ToInt32();
                int vip_number_max = self.Get("vip_number_max").ToInt32();

                string vip_start_str = self.Get("vip_start_str").Value;//前缀.
                string vip_end_str = self.Get("vip_end_str").Value;//后缀.

                self.CheckStringParams("卡类型", json.GetString("viptype_id"), true, 301);

                for (long i = vip_number_min; i <= vip_number_max; i++)
                {
                    var code = "";
                    // When a filter_length parameter is present, the number is zero-padded so the
                    // prefix, digits and suffix fill length characters.
                    if (self.Params.CheckParameter("filter_length"))
                    {
                        //前缀 后缀
                        int len = self.Get("length").ToInt32()
                        - (vip_start_str.Trim().Length + vip_end_str.Trim().Length);
                        if (len <= 0)
                        {
                            throw new ResultException("超出指定长度！");
                        }
                        code = vip_start_str + i.ToString().PadLeft(len, '0') + vip_end_str;
                    }
                    else
                    {
                        code = vip_start_str + i.ToString() + vip_end_str;
                    }
                    // An existing code is recorded in sb and skipped, so one duplicate does not
                    // stop the rest of the range.
                    if (daVipCard.GetVipCard(db, code))
                    {
                        sb.AppendLine("卡号：" + code + "，已经存在");
                        continue;
                    }
                    var table = new
                    {
                        id = self.NewId,
                        guid = 0,
                        code = code,
                        dtype = 0,
                        viptype_id = json.GetString("viptype_id"),
                        p1001 = json.GetInt32("p1001"),
                        p1002 = json.GetInt32("p1002"),
                        p1003 = json.GetInt32("p1003"),
                        p1004 = json.GetInt32("p1004"),
                        adddate = self.GetDate,
                        addname = self.UserName,
                        comment = self.Get("comment").Value
                    };

                    daVipCard.add(db, table);
                }
                db.Commit();
                ret.Data = sb.ToString();
            }
            return ret;
        }

        //VIP卡删除
        [ApiAttr("business.vipcard.item.del", "VIP卡删除")]
        public void CardDelete()
        {
            using (var db = self.GetDbBase())
            {
                var id = self.Get("id").Value;
                self.CheckStringParams("id", id, true, 301);
                var daVipCard = new DAVipCard();
                // The card is deleted by id after the id check, without a lookup first.
                daVipCard.del(db, id);
            }
        }

        //VIP卡修改
        [ApiAttr("business.vipcard.item.edit", "VIP卡修改")]
        public void CardUpdate()
        {
            using (var db = self.GetDbBase())
            {
                var daVipCard = new DAVipCard();
                var json = self.GetDbObject;
                var id = json.GetString("id");
                var table = new
                {
                    p1001 = json.GetInt32("p1001"),
                    p1002 = json.GetInt32("p1002"),
                    p1003 = json.GetInt32("p1003"),
                    p1004 = json.GetInt32("p1004"),
                    changedate = self.GetDate,
                    changename = self.UserName,
                    comment = json.GetString("comment")
                };
                // The update is keyed by id and changes only these fields. Code, type and member
                // stay as they were.
                daVipCard.Edit(db, table, id);
            }
        }
    }
}
