/*
 * Describes one element of a printed layout. It holds the element's name and value text, whether
 * the name is shown, and its size, boldness, alignment, padding, margin and colours. Through the
 * Table list an element can hold child elements of the same type, forming a tree.
 */
using System;
using System.Collections.Generic;

using BRARINO.WeiXin.DataAccess;
using Cloud.Public;

namespace BRARINO.WeiXin.BusinessLogic
{
    public class PrintFieldsEntity
    {
        /// <summary>
        /// ShowName defaults to true, so the name prints beside the value unless it is switched
        /// off. Table and Control are not created here and stay null, so a caller must assign a
        /// list before adding children. Size stays null, Bold stays false, and all widths, paddings
        /// and margins stay 0.
        /// </summary>
        public PrintFieldsEntity()
        {
            this.Fixed = false;
            this.ShowName = true;
            this.Align = "center";
            this.Level = "";
            this.TColor = "";
            this.BColor = "";
            this.Type = "";
        }

        public string Name { get; set; }

        public string Value { get; set; }

        public bool ShowName { get; set; }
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
        /// 表示将显示文本的水平对齐方式
        /// center居中，left居左，right居右
        /// </summary>
        public string Align { get; set; }
        /// <summary>
        /// 大小XLarge/Small/Medium/Large/XSmall/XLarge
        /// Size10/Size9/Size8/Size7/Size6/Size5
        /// </summary>
        public string Size { get; set; }
        /// <summary>
        /// 是否粗体
        /// </summary>
        public bool Bold { get; set; }
        /// <summary>
        /// These four padding values and the four margin values below are plain integers with no
        /// unit or range check, and each defaults to 0.
        /// </summary>
        public int PaddingTop { get; set; }
        public int PaddingDown { get; set; }
        public int PaddingLeft { get; set; }
        public int PaddingRight { get; set; }
        public int MarginTop { get; set; }
        public int MarginDown { get; set; }
        public int MarginLeft { get; set; }
        public int MarginRight { get; set; }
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

        /// <summary>
        /// Left null by the constructor, unlike Type, which defaults to an empty string.
        /// </summary>
        public DbArray Control { get; set; }

        /// <summary>
        /// 表格属性
        /// </summary>
        public List<PrintFieldsEntity> Table { get; set; }


    }
}
