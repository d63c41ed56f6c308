/*
 * Reads and saves template-message settings, lists the members affected by a points or balance
 * change code, and reads, deletes and inserts the b_depot_wxpublic and vip_wxpublic rows. The
 * class holds no state: each method runs one statement through the DbFactory the caller passes in.
 * Delete and insert are separate calls, so replacing a shop's or member's rows means calling the
 * Del method and then the Add method.
 */
using Cloud.Public;
using System;

namespace BRARINO.Vip.DataAccess
{
    public class DAVipTemplateMsg
    {

        /// <summary>
        /// 配置读取
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DbArray QueryMsgSettings(DbFactory db)
        {
            // The left join returns every row of view_template_msg, even a template with no saved
            // setting. For such a template, isnull gives states 0 and the tm_ and _data columns
            // come back null.
            string SQL = @"

select a.name,a.code,isnull(b.states,0) as states,b.tm_code,b.tm_id,first_data,keyword1_data,keyword2_data,keyword3_data,keyword4_data,keyword5_data,remark_data
from view_template_msg a left join s_template_msg b on a.code=b.code

";
            return db.Query(SQL, new
            {

            });
        }

        /// <summary>
        /// 检索消息参数
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DbObject QueryMsgSettingsByCode(DbFactory db, string code)
        {
            // The isnull(b.states,0)=1 filter drops templates with no s_template_msg row or with
            // states other than 1. So a disabled or unconfigured code gives no row.
            string SQL = @"

select a.name,a.code,isnull(b.states,0) as states,b.tm_code,b.tm_id,first_data,keyword1_data,keyword2_data,keyword3_data,keyword4_data,keyword5_data,remark_data
from view_template_msg a left join s_template_msg b on a.code=b.code
where a.code=@code and isnull(b.states,0)=1

";
            return db.QueryItem(SQL, new
            {
                code = code
            });
        }

        /// <summary>
        /// 保存配置
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        public void Save(DbFactory db, String cr_name, CloudParamEntity p)
        {
            // The MERGE matches on code. A new code is inserted with an id from dbo.func_newid(),
            // getdate() as cr_date, and the given cr_name. An existing code has all its setting
            // columns overwritten, but its cr_date and cr_name are left as they were.
            string SQL = @"

merge into s_template_msg aa
using(
   select @code as code, @states as states,@tm_code as tm_code,@tm_id as tm_id,
    @first_data as first_data,
    @keyword1_data as keyword1_data,
    @keyword2_data as keyword2_data,
    @keyword3_data as keyword3_data,
    @keyword4_data as keyword4_data,
    @keyword5_data as keyword5_data,
    @remark_data as remark_data
)bb on aa.code=bb.code
when not matched then insert(id,code,states,tm_code,tm_id,first_data,keyword1_data,keyword2_data,keyword3_data,keyword4_data,keyword5_data,remark_data,cr_date,cr_name)
values(dbo.func_newid(),bb.code,bb.states,bb.tm_code,bb.tm_id,bb.first_data,bb.keyword1_data,bb.keyword2_data,bb.keyword3_data,bb.keyword4_data,bb.keyword5_data,bb.remark_data,getdate(),@cr_name)
when matched then update set aa.states=bb.states,aa.tm_code=bb.tm_code,aa.tm_id=bb.tm_id,aa.first_data=bb.first_data,aa.keyword1_data=bb.keyword1_data,aa.keyword2_data=bb.keyword2_data,aa.keyword3_data=bb.keyword3_data,
aa.keyword4_data=bb.keyword4_data,aa.keyword5_data=bb.keyword5_data,aa.remark_data=bb.remark_data;

";
            // Only states goes through ToInt32. Every other field is passed as the raw Value from
            // the parameter entity.
            db.Execute(SQL, new
            {
                code = p.Get("code").Value,
                states = p.Get("states").ToInt32(),
                tm_code = p.Get("tm_code").Value,
                tm_id = p.Get("tm_id").Value,
                first_data = p.Get("first_data").Value,
                keyword1_data = p.Get("keyword1_data").Value,
                keyword2_data = p.Get("keyword2_data").Value,
                keyword3_data = p.Get("keyword3_data").Value,
                keyword4_data = p.Get("keyword4_data").Value,
                keyword5_data = p.Get("keyword5_data").Value,
                remark_data = p.Get("remark_data").Value,
                cr_name = cr_name
            });
        }

        /// <summary>
        /// 获取积分变动发布列表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public DbArray QueryJFchangesub(DbFactory db, string code)
        {
            // a.centum is the change on the sub-line (vipcentum_offset), while c.centum is the
            // member's current account total. The inner joins drop members that lack a vip_user or
            // vip_account row.
            string SQL = @"

select a.vipuser_id,b.depot_id,a.centum as vipcentum_offset,c.centum as vipcentum,c.balance,c.waysums
from vip_jfchangesub a inner join vip_user b on a.vipuser_id=b.id
inner join vip_account c on b.id=c.vipuser_id
where a.code=@code

";
            return db.Query(SQL, new
            {
                code = code
            });
        }

        /// <summary>
        /// 获取余额变动发布列表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public DbArray QueryBalancechangesub(DbFactory db, string code)
        {
            // The offset adds the sub-line's balance and waysums, counting null as 0: balance 50
            // with waysums null gives 50. Here depot_id comes from the vip_balance header matched
            // by a.code=vb.id, not from the member.
            string SQL = @"

select a.vipuser_id,vb.depot_id,isnull(a.balance,0)+isnull(a.waysums,0) as vipbalance_offset,c.balance,c.waysums
from vip_balancesub a
inner join vip_balance vb on a.code=vb.id
inner join vip_user b on a.vipuser_id=b.id
inner join vip_account c on b.id=c.vipuser_id
where a.code=@code

";
            return db.Query(SQL, new
            {
                code = code
            });
        }

        public DbObject GetDepotwxpublic(DbFactory db, string depot_id)
        {
            // top 1 has no order by, so if a depot has several rows, the query does not fix which
            // one is returned.
            string SQL = @"

select top 1 a.*
from b_depot_wxpublic a
where a.depot_id=@depot_id

";
            return db.QueryItem(SQL, new
            {
                depot_id = depot_id
            });
        }

        /// <summary>
        /// Both vipuser_id and openid must match.
        /// </summary>
        public DbObject GetVipwxpublic(DbFactory db, string vipuser_id, string openid)
        {
            string SQL = @"

select top 1 a.*
from vip_wxpublic a
where a.vipuser_id=@vipuser_id and a.openid=@openid

";
            return db.QueryItem(SQL, new
            {
                vipuser_id = vipuser_id,
                openid= openid
            });
        }

        /// <summary>
        /// The match is on id and returns the separate depotid column.
        /// </summary>
        public DbObject GetDepotItem(DbFactory db, string depot_id)
        {
            string SQL = @"

select a.depotid
from b_depot a
where a.id=@depot_id

";
            return db.QueryItem(SQL, new
            {
                depot_id = depot_id
            });
        }

        /// <summary>
        /// mobtel is returned under the name mobile.
        /// </summary>
        public DbObject GetVipUserItem(DbFactory db, String vipuser_id)
        {
            string SQL = @"

select a.mobtel as mobile,a.depot_id
from vip_user a
where a.id=@vipuser_id

";
            return db.QueryItem(SQL, new
            {
                vipuser_id = vipuser_id
            });
        }

        /// <summary>
        /// Deletes every row for the depot.
        /// </summary>
        public void DelDepotwxpublic(DbFactory db, string depot_id)
        {
            db.Delete("b_depot_wxpublic", new
            {
                depot_id = depot_id
            });
        }

        /// <summary>
        /// The columns come from the caller's data object.
        /// </summary>
        public void AddDepotwxpublic(DbFactory db, object data)
        {
            db.Insert("b_depot_wxpublic", data);
        }

        /// <summary>
        /// Deletes all of the member's rows whatever their openid, whereas GetVipwxpublic looks up
        /// by member and openid together.
        /// </summary>
        public void DelVipwxpublic(DbFactory db, string vipuser_id)
        {
            db.Delete("vip_wxpublic",new
            {
                vipuser_id = vipuser_id
            });
        }

        /// <summary>
        /// The row is taken as given in data; nothing is checked here before the insert.
        /// </summary>
        public void AddVipwxpublic(DbFactory db, object data)
        {
            db.Insert("vip_wxpublic",data);
        }
    }
}
