using System.Collections.Generic;
using Kingdee.BOS.Core.Metadata.FieldElement;

namespace Kingdee.K3.BD.BarCode.Core.DataModel.Service
{
    /// <summary>
    /// 按扫描配置生成目标单的参数
    /// </summary>
    public class CreateBillModel : CreateBillArgs
    {
        /// <summary>目标单的字段</summary>
        public List<Field> TargetFieldList { get; set; }
        /// <summary>有源单（源单与目标单不同，或校验模式）</summary>
        public bool IsHavingSource { get; set; }
        /// <summary>目标单字段标识 → 条码属性字段标识（T_BD_BARCODEITEM.FBARCODEFIELDKEY）</summary>
        public Dictionary<string, string> BarCodeFieldKeys { get; set; }
    }
}
