/*
 * Serves API endpoints for VIP card type point ranges, discount ranges and the discount and point
 * rules built on them. Each endpoint opens a DbBase in a using block, so the connection is
 * disposed before the method returns. Input comes from self's request parameters and DbObject, is
 * validated, and is then passed to DAVipTypeDiscount or written directly to the vip_typejf_*
 * tables. Adds and edits stamp time and user from self.GetDate and self.UserName. The rule
 * endpoints branch on filter_type: 1001 works on vip_typejf_rule and its depot and brand link
 * tables, and any other value goes through DAVipTypeDiscount's rule methods.
 */
using System.Linq;
using System.Text;
using System.Data;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess;
using Cloud.Public.DataAccess.system;
using BRARINO.Vip.DataAccess;//VIP卡类型折扣业务管理

namespace BRARINO.Vip.BusinessLogic
{
    /// <summary>
    /// VIP卡类型折扣业务管理
    /// </summary>
    [ApiAttr("VIP卡类型折扣业务管理")]
    public class BLVipTypeDiscount : BaseBusiness
	{
        #region vip_cardcentum

        /// <summary>
        /// Returns the point range rows that DAVipTypeDiscount finds for the request parameters,
        /// serialized to JSON in Data; the query and serialization both finish inside the using
        /// block, before the connection is disposed.
        /// </summary>
        [ApiAttr("business.vipcardcentum.item.get", "获取VIP卡类型积分范围")]
        public CloudDataEntity GetVipCardTypeCentum()
        {
            CloudDataEntity rd = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVipTypeDiscount bll = new DAVipTypeDiscount();
                rd.Data = JsonHelper.ModelToJson(bll.GetVipCardTypeCentum(db, self.Params));
            }
            return rd;
        }

        /// <summary>
        /// Adds a point range for a card type. The duplicate check on boxid, brand_id and
        /// viptype_id passes null as the id; a match throws ResultException before any field is
        /// read into the record, so nothing is written.
        /// </summary>
        [ApiAttr("business.vipcardcentum.item.add", "添加VIP卡类型积分范围")]
        public void VipCardTypeCentumAdd()
        {
            using (DbBase db = self.GetDbBase())
            {
                DAVipTypeDiscount bll = new DAVipTypeDiscount();
                DbObject dbo = self.GetDbObject;
                DASystemFormBill dab = new DASystemFormBill();
                if (bll.GetChkVipCardType(db, null, dbo.GetInt32("boxid"), dbo.GetString("brand_id"), dbo.GetString("viptype_id")))
                {
                    throw new ResultException("序号重复，不允许此操作！");
                }
                // The record id is taken from the request rather than generated here, while
                // create_time and creator_id come from self.GetDate and self.UserName, not from
                // the request.
                var tabparams = new
                {
                    id = dbo.GetString("id"),
                    brand_id = dbo.GetString("brand_id"),
                    boxid = dbo.GetInt32("boxid"),
                    viptype_id= dbo.GetString("viptype_id"),
                    beg_centum = dbo.GetDecimal("beg_centum"),
                    end_centum = dbo.GetDecimal("end_centum"),
                    comment = dbo.GetString("comment"),
                    create_time = self.GetDate,
                    creator_id = self.UserName
                };
                // Every check here is marked required and passes 301, as all checks in this class
                // do; they run after the duplicate query, so that query sees the raw values before
                // they are validated.
                self.CheckIntParams("序号", tabparams.boxid, true, 301);
                self.CheckDecimalParams("开始积分", tabparams.beg_centum, true, 301);
                self.CheckDecimalParams("结束积分", tabparams.end_centum, true, 301);
                self.CheckStringParams("卡类型", tabparams.viptype_id, true, 301);
                bll.AddVipCardTypeCentum(db, tabparams);
            }
        }

        /// <summary>
        /// Deletes one point range by the id request parameter; the id is required, and no
        /// duplicate or existence check is made before the delete.
        /// </summary>
        [ApiAttr("business.vipcardcentum.item.del", "删除VIP卡类型积分范围")]
        public void VipCardTypeCentumDelete()
        {
            using (DbBase db = self.GetDbBase())
            {
                string id = self.Get("id").Value;
                self.CheckStringParams("id", id, true, 301);
                DAVipTypeDiscount bll = new DAVipTypeDiscount();
                bll.DelVipCardTypeCentum(db, id);
            }
        }

        [ApiAttr("business.vipcardcentum.item.edit", "修改VIP卡类型积分范围")]
        public void VipCardTypeCentumUpdate()
        {
            using (DbBase db = self.GetDbBase())
            {
                DAVipTypeDiscount bll = new DAVipTypeDiscount();
                DbObject dbo = self.GetDbObject;
                string id = dbo.GetString("id");
                self.CheckStringParams("id", id, true, 301);
                // Unlike the add, the duplicate check gets the record's own id; brand_id is read
                // only for this check and is not among the updated fields, so an edit does not
                // change the brand.
                if (bll.GetChkVipCardType(db, id, dbo.GetInt32("boxid"), dbo.GetString("brand_id"), dbo.GetString("viptype_id")))
                {
                    throw new ResultException("序号重复，不允许此操作！");
                }
                DASystemFormBill dab = new DASystemFormBill();
                // Only these fields and the modify stamp are written, so id, brand_id, create_time
                // and creator_id keep their stored values.
                var tabparams = new
                {
                    boxid = dbo.GetInt32("boxid"),
                    viptype_id = dbo.GetString("viptype_id"),
                    beg_centum = dbo.GetDecimal("beg_centum"),
                    end_centum = dbo.GetDecimal("end_centum"),
                    comment = dbo.GetString("comment"),
                    modify_time = self.GetDate,
                    modifier_id = self.UserName
                };
                self.CheckIntParams("序号", tabparams.boxid, true, 301);
                self.CheckDecimalParams("开始积分", tabparams.beg_centum, true, 301);
                self.CheckDecimalParams("结束积分", tabparams.end_centum, true, 301);
                self.CheckStringParams("卡类型", tabparams.viptype_id, true, 301);
                bll.EditVipCardTypeCentum(db, tabparams, id);
            }
        }

        #endregion

        #region vip_carddiscount
        /// <summary>
        /// Same flow as the point range query: DAVipTypeDiscount filters by the request parameters
        /// and the result goes out as JSON in Data.
        /// </summary>
        [ApiAttr("business.vipcarddiscount.item.get", "获取VIP卡类型折扣范围")]
        public CloudDataEntity GetVipCardTypeDiscount()
        {
            CloudDataEntity rd = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVipTypeDiscount bll = new DAVipTypeDiscount();
                rd.Data = JsonHelper.ModelToJson(bll.GetVipCardTypeDiscount(db, self.Params));
            }
            return rd;
        }

        [ApiAttr("business.vipcarddiscount.item.add", "添加VIP卡类型折扣范围")]
        public void VipCardTypeDiscountAdd()
        {
            using (DbBase db = self.GetDbBase())
            {
                DAVipTypeDiscount bll = new DAVipTypeDiscount();
                DbObject dbo = self.GetDbObject;
                DASystemFormBill dab = new DASystemFormBill();
                // The duplicate check for discount ranges takes code, id and boxid, in that
                // argument order, and runs before any field validation.
                if(bll.GetChkVipCardDisBoxid(db,dbo.GetString("code"), dbo.GetString("id"), dbo.GetInt32("boxid")))
                {
                    throw new ResultException("序号重复，不允许此操作！");
                }
                // code and id both come from the request; the check above used the same two
                // values, so the row written matches the row that was checked.
                var tabparams = new
                {
                    id = dbo.GetString("id"),
                    code = dbo.GetString("code"),
                    boxid = dbo.GetInt32("boxid"),
                    beg_discount = dbo.GetDecimal("beg_discount"),
                    end_discount = dbo.GetDecimal("end_discount"),
                    discount = dbo.GetDecimal("discount"),
                    comment = dbo.GetString("comment"),
                    create_time = self.GetDate,
                    creator_id = self.UserName
                };
                self.CheckIntParams("序号", tabparams.boxid, true, 301);
                self.CheckDecimalParams("开始折扣", tabparams.beg_discount, true, 301);
                self.CheckDecimalParams("结束折扣", tabparams.end_discount, true, 301);
                // The discount value itself is required as well as the two range bounds.
                self.CheckDecimalParams("折扣", tabparams.discount, true, 301);
                bll.AddVipCardTypeDiscount(db, tabparams);
            }
        }

        /// <summary>
        /// Deletes one discount range by the required id request parameter.
        /// </summary>
        [ApiAttr("business.vipcarddiscount.item.del", "删除VIP卡类型折扣范围")]
        public void VipCardTypeDiscountDelete()
        {
            using (DbBase db = self.GetDbBase())
            {
                string id = self.Get("id").Value;
                self.CheckStringParams("id", id, true, 301);
                DAVipTypeDiscount bll = new DAVipTypeDiscount();
                bll.DelVipCardTypeDiscount(db, id);
            }
        }

        [ApiAttr("business.vipcarddiscount.item.edit", "修改VIP卡类型折扣范围")]
        public void VipCardTypeDiscountUpdate()
        {
            using (DbBase db = self.GetDbBase())
            {
                DAVipTypeDiscount bll = new DAVipTypeDiscount();
                DbObject dbo = self.GetDbObject;
                string id = dbo.GetString("id");
                self.CheckStringParams("id", id, true, 301);
                // The edit calls the same check with the same arguments as the add, including the
                // id read from the DbObject.
                if (bll.GetChkVipCardDisBoxid(db, dbo.GetString("code"), dbo.GetString("id"), dbo.GetInt32("boxid")))
                {
                    throw new ResultException("序号重复，不允许此操作！！");
                }
                DASystemFormBill dab = new DASystemFormBill();
                // code is not among the updated fields, so a range stays under the code it was
                // added with.
                var tabparams = new
                {
                    boxid = dbo.GetInt32("boxid"),
                    beg_discount = dbo.GetDecimal("beg_discount"),
                    end_discount = dbo.GetDecimal("end_discount"),
                    discount = dbo.GetDecimal("discount"),
                    comment = dbo.GetString("comment"),
                    modify_time = self.GetDate,
                    modifier_id = self.UserName
                };
                self.CheckIntParams("序号", tabparams.boxid, true, 301);
                self.CheckDecimalParams("开始折扣", tabparams.beg_discount, true, 301);
                self.CheckDecimalParams("结束折扣", tabparams.end_discount, true, 301);
                self.CheckDecimalParams("折扣", tabparams.discount, true, 301);
                bll.EditVipCardTypeDiscount(db, tabparams, id);
            }
        }

        #endregion

        #region vip_typejf_rule
        /// <summary>
        /// Saves a rule, routed by filter_type. With 1001, filter_exec picks the action: 0 inserts
        /// a vip_typejf_rule row, 1 links depots to the rule named by id, 2 unlinks them, and any
        /// other filter_exec value writes nothing. Every other filter_type builds one record and
        /// passes it to DAVipTypeDiscount.saveRule.
        /// </summary>
        [ApiAttr("business.vipcarddiscount.rule.item.add", "添加VIP卡类型折扣规则")]
        public void SaveRule()
        {
            using (DbBase db = self.GetDbBase())
            {
                int filter_type = self.Get("filter_type").AsInt32;
                DbObject dbo = self.GetDbObject;
                if (filter_type == 1001)
                {
                    int filter_exec = Self.Get("filter_exec").AsInt32;
                    if (filter_exec == 0)
                    {//单个款式条件
                        // The new rule gets its id from self.NewId and stores vipcentum with the
                        // discount bounds instead of a point range; filter_type and filter_exec
                        // are written as 0 regardless of the request.
                        var tabparams = new
                        {
                            id = self.NewId,
                            filter_type = 0,
                            filter_exec = 0,
                            boxid = dbo.GetValue("boxid"),
                            viptype_id = dbo.GetValue("viptype_id"),
                            beg_discount = dbo.GetValue("beg_discount"),
                            end_discount = dbo.GetValue("end_discount"),
                            vipcentum = dbo.GetValue("vipcentum"),
                            comment = dbo.GetValue("comment"),
                            create_time = self.GetDate,
                            creator_id = self.UserName
                        };
                        db.Insert("vip_typejf_rule", tabparams);
                    }
                    else if (filter_exec == 1)
                    {//增加适用门店
                        // AddPowerDepot is added to the same builder ahead of the statement, and
                        // the statement takes its depots from the temp table #dpt.
                        SqlBuilderEntity sqlbd = new SqlBuilderEntity(db,self.Params);
                        sqlbd.AddPowerDepot(self.Params);
                        // NOT EXISTS skips depots already linked, so repeating the call adds no
                        // duplicates: with #dpt holding depots A and B and A already linked to
                        // @id, only B is inserted.
                        sqlbd.AppendLine(@"INSERT INTO vip_typejf_depot(code,depot_id)
SELECT @id AS code,id AS depot_id
FROM #dpt t1
WHERE NOT EXISTS(SELECT TOP 1 1 FROM vip_typejf_depot a WHERE a.code = @id AND t1.id = a.depot_id);");
                        sqlbd.Execute(new
                        {
                            id = dbo.GetString("id")
                        });
                    }
                    else if (filter_exec == 2)
                    {//移除适用门店
                        SqlBuilderEntity sqlbd = new SqlBuilderEntity(db,self.Params);
                        sqlbd.AddPowerDepot(self.Params);
                        // Removes only links whose depot is in #dpt; the rule's links to any other
                        // depot stay.
                        sqlbd.AppendLine("delete from vip_typejf_depot where code = @id and depot_id in(select id from #dpt);");
                        sqlbd.Execute(new
                        {
                            id = dbo.GetString("id")
                        });
                    }
                }
                else
                {
                    // This record carries a point range (beg_centum, end_centum) as well as a
                    // discount range and discount value, unlike the 1001 insert, which uses
                    // vipcentum.
                    var tabparams = new
                    {
                        id = self.NewId,
                        filter_type = 0,
                        boxid = dbo.GetValue("boxid"),
                        viptype_id = dbo.GetValue("viptype_id"),
                        beg_centum = dbo.GetValue("beg_centum"),
                        end_centum = dbo.GetValue("end_centum"),
                        beg_discount = dbo.GetValue("beg_discount"),
                        end_discount = dbo.GetValue("end_discount"),
                        discount = dbo.GetValue("discount"),
                        comment = dbo.GetValue("comment"),
                        create_time = self.GetDate,
                        creator_id = self.UserName
                    };
                    DAVipTypeDiscount bll = new DAVipTypeDiscount();
                    bll.saveRule(db, tabparams);
                }
            }
        }
        [ApiAttr("business.vipcarddiscount.rule.item.edit", "编辑VIP卡类型折扣规则")]
        public void EditRule()
        {
            using (DbBase db = self.GetDbBase())
            {
                DbObject dbo = self.GetDbObject;
                string id = dbo.GetString("id");
                // The rule id is required in both branches and is read from the DbObject, while
                // filter_type comes from the request parameters.
                self.CheckStringParams("规则编号", id, true, 301);

                int filter_type = self.Get("filter_type").AsInt32;
                if (filter_type == 1001)
                {
                    // The 1001 branch updates the same fields the 1001 insert wrote, with a modify
                    // stamp in place of the create stamp.
                    var tabparams = new
                    {
                        boxid = dbo.GetValue("boxid"),
                        viptype_id = dbo.GetValue("viptype_id"),
                        beg_discount = dbo.GetValue("beg_discount"),
                        end_discount = dbo.GetValue("end_discount"),
                        vipcentum = dbo.GetValue("vipcentum"),
                        comment = dbo.GetValue("comment"),
                        modify_time = self.GetDate,
                        modifier_id = self.UserName
                    };
                    // The second anonymous object is the match condition, so only the row with
                    // this id is updated.
                    db.Update("vip_typejf_rule", tabparams, new
                    {
                        id = id
                    });
                }
                else
                {
                    // For other filter types, editRule gets the wider field set with point range,
                    // discount range and discount.
                    var tabparams = new
                    {
                        boxid = dbo.GetValue("boxid"),
                        viptype_id = dbo.GetValue("viptype_id"),
                        beg_centum = dbo.GetValue("beg_centum"),
                        end_centum = dbo.GetValue("end_centum"),
                        beg_discount = dbo.GetValue("beg_discount"),
                        end_discount = dbo.GetValue("end_discount"),
                        discount = dbo.GetValue("discount"),
                        comment = dbo.GetValue("comment"),
                        modify_time = self.GetDate,
                        modifier_id = self.UserName
                    };
                    DAVipTypeDiscount bll = new DAVipTypeDiscount();
                    bll.editRule(db, tabparams, id);
                }
            }
        }
        /// <summary>
        /// Only PageIndex is set from the request before getPageRule returns the filled page;
        /// RecordCount is copied out next to the JSON rows so the caller has the total for paging.
        /// </summary>
        [ApiAttr("business.vipcarddiscount.rule.page.get", "分页查询VIP卡类型折扣规则")]
        public CloudDataEntity GetPageRule()
        {
            CloudDataEntity rd = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DbPageTable pagetab=new DbPageTable();
                pagetab.PageIndex = self.Params.PageIndex;

                DAVipTypeDiscount bll = new DAVipTypeDiscount();
                pagetab = bll.getPageRule(db, pagetab, self.Params);
                rd.RecordCount = pagetab.RecordCount;
                rd.Data = pagetab.ToJson();
            }
            return rd;
        }
        [ApiAttr("business.vipcarddiscount.rule.states.edit", "编辑VIP卡类型折扣规则状态")]
        public CloudDataEntity EditRuleStates()
        {
            CloudDataEntity rd = new CloudDataEntity();
            string id = self.Get("id").Value;
            // states is read with ToInt32 while filter_type uses AsInt32; the id is validated
            // before the connection is opened.
            int states = self.Get("states").ToInt32();
            self.CheckStringParams("规则编号", id, true, 301);
            int filter_type = self.Get("filter_type").AsInt32;
            using (DbBase db = self.GetDbBase())
            {
                if (filter_type == 1001)
                {
                    // Enabling a 1001 rule (states 1) first checks for at least one
                    // vip_typejf_rule_brand row and one vip_typejf_depot row under its id; other
                    // state values skip both checks.
                    if (states == 1)
                    {
                        if (!db.ExistsSql("select 1 from vip_typejf_rule_brand where code = @id", new
                        {
                            id = id
                        }))
                        {
                            self.ShowRaiseMessage("没有启用品牌，不允许此操作！");
                        }
                        if (!db.ExistsSql("select 1 from vip_typejf_depot where code = @id", new
                        {
                            id = id
                        }))
                        {
                            self.ShowRaiseMessage("没有添加生效店铺，不允许此操作！");
                        }
                    }
                    // The new state and modify stamp are written for every states value, including
                    // values other than 1.
                    db.Update("vip_typejf_rule", new
                    {
                        states = states,
                        modify_time = self.GetDate,
                        modifier_id = self.UserName
                    }, new
                    {
                        id = id
                    });
                }
                else
                {
                    DAVipTypeDiscount bll = new DAVipTypeDiscount();
                    // For other filter types, states decides the steps before the state is saved:
                    // -1 runs delRule; 1 runs checkRule, delRule and addRule in that order; any
                    // other value only updates the state. For example, states 1 on rule X calls
                    // checkRule(X), delRule(X), addRule(X), then editRule with states 1.
                    if (states == (-1))
                    {
                        bll.delRule(db, id);
                    }
                    if (states == 1)
                    {
                        bll.checkRule(db, id);
                        bll.delRule(db, id);
                        bll.addRule(db, id);
                    }
                    bll.editRule(db, new
                    {
                        states = states,
                        modify_time = self.GetDate,
                        modifier_id = self.UserName
                    },id);
                }
            }
            return rd;
        }

        /// <summary>
        /// The rule id is the id request parameter, while the brand id is the id field of the
        /// DbObject; new_id and selection come from the DbObject too.
        /// </summary>
        [ApiAttr("business.vipcarddiscount.rule.brand.save", "保存VIP卡类型折扣规则品牌")]
        public void SaveRuleBrand()
        {
            using (DbBase db = self.GetDbBase())
            {
                DbObject dbo = self.GetDbObject;
                DAVipTypeDiscount bll = new DAVipTypeDiscount();
                string rule_id = self.Get("id").Value;
                self.CheckStringParams("规则编号", rule_id, true, 301);
                int filter_type = self.Get("filter_type").AsInt32;
                // pmentity gathers the four values once, so both branches receive the same values
                // under their own key names.
                var pmentity = new {
                    new_id = dbo.GetString("new_id"),
                    brand_id = dbo.GetString("id"),
                    selection = dbo.GetString("selection"),
                    rule_id = rule_id
                };
                if (filter_type == 1001)
                {
                    // The 1001 branch passes the record with its own key names: new_id, brand_id,
                    // selection and rule_id.
                    bll.saveJfRuleBrand(db, pmentity);
                }
                else
                {
                    // saveRuleBrand expects other key names, so the brand goes in as id and the
                    // rule id as code.
                    bll.saveRuleBrand(db, new { pmentity.new_id, id = pmentity.brand_id, pmentity.selection, code = pmentity.rule_id });
                }

            }
        }

        [ApiAttr("business.vipcarddiscount.rule.item.del", "删除VIP卡类型折扣规则")]
        public void DelRule()
        {
            string id = self.Get("id").Value;
            self.CheckStringParams("规则编号", id, true, 301);
            using (DbBase db = self.GetDbBase())
            {
                int filter_type = Self.Get("filter_type").AsInt32;
                if (filter_type == 1001)
                {
                    SqlBuilderEntity sqlbd = new SqlBuilderEntity(db, Self.Params);
                    // Depot and brand link rows keyed by the rule code are deleted before the rule
                    // row itself, in one batch, so no link rows remain for the deleted rule id.
                    sqlbd.AppendLine(@"delete from vip_typejf_depot where code = @id;
delete from vip_typejf_rule_brand where code = @id;
delete from vip_typejf_rule where id = @id;");
                    sqlbd.Execute(new
                    {
                        id= id
                    });
                }
                else
                {
                    DAVipTypeDiscount bll = new DAVipTypeDiscount();
                    // Other filter types delete through delRuleItem with the same validated id.
                    bll.delRuleItem(db, id);
                }
            }
        }

        #endregion

        #region vip_typejf_rule/vip_discount_rule_spec
        
        /// <summary>
        /// 查询会员按款式折扣积分政策
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.vipcardjf.stylediscount.rule.page.get","查询会员按款式折扣积分政策")]
        public CloudDataEntity QueryjfForDiscount()
        { 
            CloudDataEntity rd = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVipTypeDiscount bll = new DAVipTypeDiscount();
                // getJfRuledata returns a table name, not rows; the name is concatenated into the
                // statement text below.
                string tableStaticData = bll.getJfRuledata(db, self.Params);
                // Data carries a SELECT statement over that table, ordered by viptype_name and
                // then boxid, so the caller receives SQL text rather than JSON rows.
                rd.Data = "select * from "+tableStaticData+" order by viptype_name,boxid;";
              
            }
            return rd;
        }

        #endregion
    }
}
