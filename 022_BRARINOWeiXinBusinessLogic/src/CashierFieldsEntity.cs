/*
 * Describes the fields of a cashier form and the columns of a read-only grid as plain property
 * bags, and offers one static helper that checks whether a URL answers a request.
 * CashierFieldsEntity carries a field's id, name, label, width, column order and FieldEntity type.
 * CashierSubFieldsEntity carries a grid column's layout and behaviour flags, and its constructor
 * fills in defaults. The types hold no shared state, and none of their setters check or change
 * values.
 */
using System;
using System.ComponentModel;

using Cloud.Public;

using BRARINO.WeiXin.DataAccess;

namespace BRARINO.WeiXin.BusinessLogic
{
    /// <summary>
    /// 字段业务实体
    /// </summary>
    public class CashierFieldsEntity
    {
        /// <summary>
        /// 字段类型
        /// </summary>
        public enum FieldEntity
        {
            /// <summary>
            /// Each member has an explicit integer from 0 to 7, so its numeric value stays the same
            /// even if members are reordered. The Description text is the display label for that
            /// type.
            /// </summary>
            [Description("日期型")]
            Date = 0,
            [Description("文本")]
            Text = 1,
            [Description("下接列表框")]
            ComboBox = 2,
            [Description("复选框")]
            CheckBox = 3,
            [Description("整数")]
            Integer = 4,
            [Description("数值")]
            Float = 5,
            [Description("日期时间")]
            DateTime = 6,
            [Description("单选结算方")]
            SelectMerchant = 7,
        }

        public int fromtype { get; set; }
        ///<summary>
        ///字段编号
        ///</summary>
        public string fieldid { get; set; }
        ///<summary>
        ///字段名称
        ///</summary>
        public string fieldname { get; set; }
        ///<summary>
        ///运行参数
        ///</summary>
        public string fieldlabel { get; set; }
        ///<summary>
        ///字段长度
        ///</summary>
        public int fieldwidth { get; set; }
        ///<summary>
        ///序号
        ///</summary>
        public int fieldcol { get; set; }
        ///<summary>
        ///字段类型
        ///</summary>
        public FieldEntity fieldtype { get; set; }

        public DbArray show_value { get; set; }

        public bool fieldsummary { get; set; }

        /// <summary>
        /// Sends a request to fileUrl through WebRequest and returns true only when a response
        /// object comes back. Any failure returns false instead of throwing, for example a
        /// malformed or null URL, a DNS or connection error, or an HTTP error status such as 404,
        /// which GetResponse raises as a WebException. No timeout is set, so the WebRequest default
        /// of 100 seconds applies.
        /// </summary>
        public static bool RemoteFileExists(string fileUrl)
        {
            System.Boolean result = false;
            System.Net.WebResponse response = null;
            try
            {
                System.Net.WebRequest req = System.Net.WebRequest.Create(fileUrl);
                response = req.GetResponse();
                if (response == null) result = false;
                else result = true;
            }
            catch (Exception)
            {
                result = false;
            }
            finally
            {
                // Closing in finally releases the response's connection on both paths. Leaving it
                // open could tie up pooled connections to the same host.
                if (response != null)
                    response.Close();
            }
            return result;
        }

    }

    /// <summary>
    /// 只读表格属性
    /// </summary>
    public class CashierSubFieldsEntity
    {
        /// <summary>
        /// 字段名称
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 字段宽度
        /// </summary>
        public int Width { get; set; }
        /// <summary>
        /// 字段
        /// </summary>
        public string Field { get; set; }
        /// <summary>
        /// 是否锁定
        /// </summary>
        public bool Fixed { get; set; }
        /// <summary>
        /// 分组排序方式
        /// </summary>
        public string Group { get; set; }
        /// <summary>
        /// 是否可以排序
        /// </summary>
        public bool Sort { get; set; }
        /// <summary>
        /// 排序类型 
        /// </summary>
        public string Sort_Name { get; set; }
        /// <summary>
        /// 是否可以点击
        /// </summary>
        public bool Click { get; set; }
        /// <summary>
        /// 是否可以编辑
        /// </summary>
        public bool Edit { get; set; }
        /// <summary>
        /// 表示将显示文本的水平对齐方式
        /// center居中，left居左，right居右
        /// </summary>
        public string Align { get; set; }
        /// <summary>
        /// 样式级别 h1，h2，h3，h4，h5，h6，p
        /// </summary>
        public string Level { get; set; }
        /// <summary>
        /// text color字体颜色
        /// design高级设计模式颜色
        /// design:mirage幻影版，blue--weLight专业级，
        /// default 自创版,
        /// rainbow--imac版本
        /// </summary>
        public string TColor { get; set; }
        /// <summary>
        /// back color背景颜色
        /// text:SingtelBlue蓝背景，MetroSilver北极银，PowerBlue亮蓝，MoneyGreen绿，TahitiGold金色，PinkCupid樱桃粉，PurpleMountainsAzalea洁紫色 
        /// </summary>
        public string BColor { get; set; }

        public string Type { get; set; }

        public DbArray Control { get; set; }

        /// <summary>
        /// Sets the default look of a column: centred text, every flag false, and empty strings for
        /// group, sort name, level, colours and type. Name, Field and Control stay null and Width
        /// stays 0, so callers must set them.
        /// </summary>
        public CashierSubFieldsEntity()
        {
            this.Fixed = false;
            this.Group = "";
            this.Sort = false;
            this.Sort_Name = "";
            this.Click = false;
            this.Edit = false;
            this.Align = "center";
            this.Level = "";
            this.TColor = "";
            this.BColor = "";
            this.Type = "";
        }
    }

}
