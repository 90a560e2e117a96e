using Kingdee.BOS.Core.Metadata.FieldElement;

namespace Kingdee.K3.BD.BarCode.Core.DataModel.Service
{
    /// <summary>
    /// 扫描配置中一个采集属性：称重打印单上对应的条码属性字段
    /// </summary>
    public class ScanConfigFieldModel
    {
        /// <summary>称重打印单上的条码属性字段</summary>
        public Field Field { get; set; }
        /// <summary>条码属性字段标识（T_BD_BARCODEITEM.FBARCODEFIELDKEY）</summary>
        public string BarcodeFieldKey { get; set; }
        /// <summary>是否匹配项</summary>
        public bool IsMatch { get; set; }
        /// <summary>目标单字段是否在单据体</summary>
        public bool FieldIsEntry { get; set; }
    }
}
