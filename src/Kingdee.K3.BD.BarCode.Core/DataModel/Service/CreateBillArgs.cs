using System.Collections.Generic;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.K3.BD.BarCode.Core.DataModel.Service
{
    /// <summary>
    /// 按扫描配置由条码生成单据的参数：配置及要生成单据的条码行
    /// </summary>
    public class CreateBillArgs : BarCodeScanConfigModel
    {
        /// <summary>生成单据的条码行（称重打印的条码明细）</summary>
        public List<DynamicObject> BarcodeInfoList { get; set; }
    }
}
