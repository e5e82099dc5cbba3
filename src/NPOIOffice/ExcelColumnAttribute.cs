/*
 * Attaches column metadata to properties only: a name, an order and two flags. The constructors
 * chain, so the two-argument form runs the name-only form and then sets Order.
 */
using System;

namespace Quill.Foundation.Common.NPOIOffice
{
    /// <summary>
    /// 修饰Excel列名
    /// 主要用于将导出到Excel列名操作
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ExcelColumnAttribute : Attribute
    {
        public ExcelColumnAttribute()
        {
        }

        public ExcelColumnAttribute(string name) : this()
        {
            Name = name;
        }

        /// <summary>
        /// Order is set after the chained constructor has already assigned Name.
        /// </summary>
        public ExcelColumnAttribute(string name, int order) : this(name)
        {
            Order = order;
        }

        public string Name { get; set; }
        /// <summary>
        /// Order stays at its default of zero when the parameterless or name-only constructor is
        /// used.
        /// </summary>
        public int Order { get; set; }
        /// <summary>
        /// 是否是Key
        /// 导入字段必须有一个主键列
        /// 否则无法完成对比
        /// </summary>
        public bool IsKey { get; set; }

        /// <summary>
        /// 是否是动态属性(扩展栏位)
        /// </summary>
        public bool IsDynamic { get; set; }
    }
}
