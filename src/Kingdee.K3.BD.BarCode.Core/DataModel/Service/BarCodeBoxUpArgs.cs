/*
 * Packing request for one package barcode. ListChilds, ListChildsQty and ListChildsRemark are read
 * as parallel lists, so index i in each describes the same child.
 */
using System.Collections.Generic;

namespace Kingdee.K3.BD.BarCode.Core.DataModel.Service
{
    /// <summary>
    /// 装箱参数：包装条码及其下的子条码、数量、备注
    /// </summary>
    public class BarCodeBoxUpArgs
    {
        /// <summary>0 装箱</summary>
        public long OperationType { get; set; }
        public string PackageBarCode { get; set; }
        public List<string> ListChilds { get; set; } = new List<string>();
        public List<decimal> ListChildsQty { get; set; } = new List<decimal>();
        public List<string> ListChildsRemark { get; set; } = new List<string>();
    }
}
