/*
 * Extension helpers for DynamicObject: typed reads of a property and shallow copies of a
 * collection.
 */
using System;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.K3.BD.NewCode.Core.Utils
{
    /// <summary>
    /// 数据包工具
    /// </summary>
    public static class KUtil
    {
        /// <summary>
        /// 取属性值并转换为指定类型（空值取默认值）
        /// </summary>
        public static T Get<T>(this DynamicObject obj, string name)
        {
            object value = obj == null ? null : obj[name];
            if (value == null || value is DBNull) return default(T);
            if (value is T t) return t;
            // A referenced base-data object is read as its Id, so a material field gives 100L for
            // a material whose Id is 100.
            if (value is DynamicObject dyn && dyn["Id"] != null) value = dyn["Id"];
            return (T)Convert.ChangeType(value, typeof(T));
        }

        /// <summary>
        /// 复制集合（同一行类型，行为同一批对象）
        /// </summary>
        public static DynamicObjectCollection Clone(DynamicObjectCollection source)
        {
            var copy = new DynamicObjectCollection(source.DynamicCollectionItemPropertyType);
            // The rows are the same objects: editing a row shows in both collections, but adding
            // or removing rows does not.
            foreach (DynamicObject row in source) copy.Add(row);
            return copy;
        }
    }
}
