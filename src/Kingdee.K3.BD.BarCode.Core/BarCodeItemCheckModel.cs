/*
 * Plain record pairing a barcode property field's key and name with the error text found for it.
 */
namespace Kingdee.K3.BD.BarCode.Core
{
    /// <summary>
    /// 条码属性字段检查结果
    /// </summary>
    public class BarCodeItemCheckModel
    {
        public string FieldKey { get; set; }
        public string FieldName { get; set; }
        public string errorMsg { get; set; }
    }
}
