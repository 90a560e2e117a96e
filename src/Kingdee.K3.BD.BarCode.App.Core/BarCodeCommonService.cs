/*
 * Reads one field's value from a data packet for server code, with a fallback for base-data
 * fields.
 */
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.K3.BD.BarCode.App.Core
{
    /// <summary>
    /// 条码公共服务（服务端）
    /// </summary>
    public static class BarCodeCommonService
    {
        /// <summary>
        /// 数据包中某字段的值：基础资料取其对象，无对象时取其内码
        /// </summary>
        public static object GetItemValueFromBaseData(Field field, DynamicObject data)
        {
            if (field == null || data == null) return null;
            object value = data[field.PropertyName];
            // A base-data field whose object is null falls back to the PropertyName_Id property,
            // so the result may be an object or a bare id. For other fields a null value is
            // returned as it is.
            if (value == null && field is BaseDataField) value = data[field.PropertyName + "_Id"];
            return value;
        }
    }
}
