/*
 * Helpers shared by the public-account entry points. They look up a member by WeChat openid or by
 * mobile number through DAPubWeixin, and copy task filter values from a request's filter_exact
 * JSON into the same request's parameters. A nested class describes report grid columns. The
 * methods keep no state; each builds a fresh data-access object and works on the database handle
 * or parameter entity passed in.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Cloud.Public.DataAccess;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.BusinessLogic;
using BRARINO.WeiXin.DataAccess;

namespace BRARINO.WeiXin.BusinessLogic
{
    /// <summary>
    /// 接入公众号统一拉取用户信息业务
    /// </summary>
    public class BLPubWeixin
    {
        #region 公用方法
        #region 查询会员信息
        /// <summary>
        /// openid获取会员信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="weixin_openid"></param>
        /// <returns></returns>
        public DbObject getVipuserByWeixinopenid(DbFactory db, string weixin_openid)
        {
            DAPubWeixin oDAPubWeixin = new DAPubWeixin();

            //根据openid查询是否存在会员
            DbObject vipBase = oDAPubWeixin.getVipInfoByOpenid(db, weixin_openid);
            // A null result and an empty row both count as no member and throw, so callers never
            // receive an empty object. The mobile-number lookup below has no such check and
            // returns whatever the query gives.
            if ((vipBase == null) || (vipBase.Count == 0))
            {
                throw new Exception("当前会员不存在，请登陆或注册！");
            }
            return vipBase;
        }
        /// <summary>
        /// 根据手机号获取会员信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="mobtel"></param>
        /// <returns></returns>
        public DbObject getVipuserByMobtel(DbFactory db, string mobtel)
        {
            DAPubWeixin oDAPubWeixin = new DAPubWeixin();
            DbObject vipBase = oDAPubWeixin.getVipuserByMobtel(db, mobtel);
            return vipBase;
        }
        #endregion

        #region openid赋值与任务条件赋值

        /// <summary>
        /// openid赋值与任务条件赋值
        /// </summary>
        /// <param name="p"></param>
        public void ReturnExactParams(CloudParamEntity p)
        {
            //任务规则赋值
            DbObject extactobj = JsonHelper.JsonToDbObject(p.Get("filter_exact").Value);
            // filter_exact is expected to be a JSON object whose values are arrays of
            // {group_filter, value} entries. Each entry becomes a request parameter named by
            // group_filter, so an entry with group_filter age and value 30 sets age to 30. When
            // two entries share a group_filter, the one processed last wins.
            foreach (KeyValuePair<string, object> item in extactobj)
            {
                string fil = item.Key.ToString();
                // Each value is serialised again and parsed back, so it can be walked as a DbArray
                // whatever type the first parse produced.
                DbArray arrv = JsonHelper.JsonToDbArray(JsonHelper.ModelToJson<object>(extactobj.GetValue(fil)));
                foreach (var v in arrv)
                {
                    p.Set(v.GetString("group_filter"), v.GetString("value"));
                }
            }
        }
        #endregion
        #region 衣服服务参谋
        /// <summary>
        /// 添加衣服服务参谋规则
        /// </summary>
        public void AddClothTmRule()
        {

           
        }
        #endregion

        #region 字段实体类
        /// <summary>
        /// 字段实体类
        /// </summary>
        public class FieldsEntity
        {
            /// <summary>
            /// Name, Width, Field and Group get no defaults in the constructor; they are left to
            /// the code that builds the column.
            /// </summary>
            public int Id { get; set; }
            public string Name { get; set; }
            public int Width { get; set; }
            public string Field { get; set; }

            public string Group { get; set; }
            /// <summary>
            /// 是否固定列，默认false
            /// </summary>
            public bool Fixed { get; set; }
            /// <summary>
            /// 分组后的统计类型，可设为空,可设为count，sum等
            /// </summary>
            public string SumType { get; set; }
            /// <summary>
            /// 可选参数，是否排序，默认false
            /// </summary>
            public bool Sort { get; set; }
            /// <summary>
            /// 可选参数，排序字段，默认为空，后台将取Field排序，否则以Sort_Name进行排序字段
            /// </summary>
            public string Sort_Name { get; set; }
            /// <summary>
            /// 可选参数，是否允许单击查看数据，默认false
            /// </summary>
            public bool Click { get; set; }
            /// <summary>
            /// 可选参数，是否允许双击修改数据，默认false
            /// </summary>
            public bool Edit { get; set; }
            /// <summary>
            /// 可选参数，content对其方式，值为left,right或则center，默认为center
            /// </summary>
            public string Align { get; set; }
            /// <summary>
            /// 分组后的统计为均值类型，值为1,2,3：1-保留一位小数，2-保留2位小数，3-不保留小数
            /// </summary>
            public string Level { get; set; }
            /// <summary>
            /// 字段仅在减法公式（Sales_work-Yj-avg-subtract）有效
            /// </summary>
            public string TColor { get; set; }
            /// <summary>
            /// 字段仅在减法公式（Sales_work-Yj-avg-subtract）有效
            /// </summary>
            public string BColor { get; set; }
            /// <summary>
            /// Sort＝true时设置全选，true-全选，false-单选
            /// </summary>
            public bool AllCheck { get; set; }
            /// <summary>
            /// 设置获取数据文本な格式，rmb-价格保留2位，固定的不需要ascreg时间格式，页面显示yy－mm－dd
            /// </summary>
            public string TextType { get; set; }
            /// <summary>
            /// 文本手工绑定按钮名称，默认 按钮
            /// </summary>
            public string Btn_Name { get; set; }
            /// <summary>
            /// The defaults centre-align content and turn off fixing, sorting, clicking, editing
            /// and select-all. Manual buttons get the default button label, and Name, Width, Field
            /// and Group stay null or 0.
            /// </summary>
            public FieldsEntity()
            {
                Id = 0;
                Fixed = false;
                SumType = "";

                Sort = false;
                Sort_Name = "";

                Click = false;
                Edit = false;
                Align = "center";
                Level = "";
                TColor = "";
                BColor = "";
                AllCheck = false;
                TextType = "";
                Btn_Name = "按钮";
            }
        }
        #endregion
        #endregion
    }
}
