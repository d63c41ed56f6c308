using BRARINO.WeiXin.DataAccess;
using Cloud.Public;

namespace BRARINO.WeiXin.BusinessLogic
{
    /// <summary>
    /// 可编辑的统一表格属性
    /// </summary>
    public class FieldsEntity
    {
        /// <summary>
        /// 编号
        /// </summary>
        public int Id { get; set; }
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
        /// 分组排序方式
        /// </summary>
        public string Group { get; set; }
        /// <summary>
        /// 是否锁定
        /// </summary>
        public bool Fixed { get; set; }
        /// <summary>
        /// 汇总行的生成方式，None 不生成,
        /// COUNT 计数,AVG  平均数,
        /// MAX  最大值,
        /// MIN  最小值,
        /// SUM  总和
        /// </summary>
        public string SumType { get; set; }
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
        /// <summary>
        /// 全选型
        /// </summary>
        public bool AllCheck { get; set; }
        /// <summary>
        /// default 默认类型,dropdown 下接列表框,date 日期型
        /// </summary>
        public string TextType { get; set; }
        /// <summary>
        /// 无下接菜单时，表格中按钮的名称
        /// </summary>
        public string Btn_Name { get; set; }
        /// <summary>
        /// 下接列表框的下列数据值
        /// </summary>
        public DbArray Btn_Data { get; set; }
        /// <summary>
        /// 是否转为0（0%字串供百分比著）
        /// </summary>
        public bool NullZero { get; set; }

        /// <summary>
        /// By default the field is not fixed, sortable, clickable or editable, is centred and has
        /// no summary type. Name, Field and Group are not set here and stay null, unlike the other
        /// string properties.
        /// </summary>
        public FieldsEntity()
        {
            this.Id = 0;
            this.Fixed = false;
            this.SumType = "";
            this.Sort = false;
            this.Sort_Name = "";
            this.Click = false;
            this.Edit = false;
            this.Align = "center";
            this.Level = "";
            this.TColor = "";
            this.BColor = "";
            this.AllCheck = false;
            this.TextType = "";
            // This is the default label of the in-table button used when there is no dropdown.
            this.Btn_Name = "按钮";
            this.NullZero = false;
            // Btn_Data starts as an empty list, so it is not null unless a caller replaces it.
            this.Btn_Data = new DbArray();
        }
    }

}
