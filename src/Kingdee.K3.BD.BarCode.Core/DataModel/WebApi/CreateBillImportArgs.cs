/*
 * Request body for asynchronous bill generation driven by a scan configuration. Header values
 * arrive as one JObject, and entry rows as a JArray in which each row carries its own barcodeList.
 */
using Newtonsoft.Json.Linq;

namespace Kingdee.K3.BD.BarCode.Core.DataModel.WebApi
{
    /// <summary>
    /// 按扫描配置异步生成（更新）单据的数据：表头属性，及每行的条码属性值与条码列表 barcodeList [{ value, barcodeQ, entryId, serialno }]
    /// </summary>
    public class CreateBillImportArgs
    {
        /// <summary>扫描配置内码</summary>
        public long _DefaultSolutionId { get; set; }
        public string _Guid { get; set; }
        /// <summary>来源数据内码（如条码盘点清单）</summary>
        public string _Billno { get; set; }
        public CreateBillInfo _Info { get; set; }

        /// <summary>
        /// Nested type, so callers refer to it as CreateBillImportArgs.CreateBillInfo.
        /// </summary>
        public class CreateBillInfo
        {
            public JObject ParentProperties { get; set; }
            public JArray EntryProperties { get; set; }
        }
    }
}
