/*
 * Carries the output of rule-based barcode generation back to the caller. Per-row data is kept as
 * lists of row-number/value pairs rather than dictionaries, so a row number can appear more than
 * once. CodeQtyDic and ExistedNumbers are flat across all rows. Every collection starts as an
 * empty instance, so consumers can enumerate them without null checks even when nothing was
 * generated.
 */
using System.Collections.Generic;

namespace Kingdee.K3.BD.BarCode.Core
{
    /// <summary>
    /// 按规则生成条码的结果（每个键为本次传入的行序号）
    /// </summary>
    public class BarCodeCreateResult
    {
        /// <summary>
        /// Defaults to false, so a result counts as failed unless the producer sets it; ErrInfo
        /// holds the accompanying text.
        /// </summary>
        public bool AllDataRight { get; set; }
        public string ErrInfo { get; set; }
        /// <summary>行 → 箱码（无箱码时为空串）→ 其下的条码</summary>
        public List<KeyValuePair<int, Dictionary<string, List<string>>>> BoxContrastNumbers { get; set; } = new List<KeyValuePair<int, Dictionary<string, List<string>>>>();
        /// <summary>行 → 条码 → 防伪码</summary>
        public List<KeyValuePair<int, Dictionary<string, string>>> SecurityCodes { get; set; } = new List<KeyValuePair<int, Dictionary<string, string>>>();
        /// <summary>行 → 条码 → 条码字段 → 值</summary>
        public List<KeyValuePair<int, Dictionary<string, Dictionary<string, string>>>> FieldCodes { get; set; } = new List<KeyValuePair<int, Dictionary<string, Dictionary<string, string>>>>();
        /// <summary>条码 → 数量</summary>
        public Dictionary<string, decimal> CodeQtyDic { get; set; } = new Dictionary<string, decimal>();
        /// <summary>
        /// Maps a row number to one record per barcode of that row, pairing it with its random
        /// code, flow numbers and GUID code.
        /// </summary>
        public List<KeyValuePair<int, List<BarCodeCorrespondingValue>>> BarCodeCorrespondings { get; set; } = new List<KeyValuePair<int, List<BarCodeCorrespondingValue>>>();
        /// <summary>已存在于条码主档的条码</summary>
        public List<string> ExistedNumbers { get; set; } = new List<string>();
        /// <summary>行 → 该行生成的全部条码</summary>
        public List<KeyValuePair<int, string[]>> CodeNumbers { get; set; } = new List<KeyValuePair<int, string[]>>();
    }

    /// <summary>
    /// 条码与其随机码、流水号的对应
    /// </summary>
    public class BarCodeCorrespondingValue
    {
        public string BarCode { get; set; }
        public string RandomCode { get; set; }
        public string FlowNo { get; set; }
        public string ShortFlowNo { get; set; }
        public string GuidCode { get; set; }
    }
}
