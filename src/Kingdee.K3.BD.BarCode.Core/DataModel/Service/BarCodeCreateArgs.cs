/*
 * Input for three-level generation: each level suffix (1st barcode, 2nd middle box, 3rd large box)
 * pairs a rule id with a label template, and BillFormId names the source bill.
 */
namespace Kingdee.K3.BD.BarCode.Core.DataModel.Service
{
    /// <summary>
    /// 按规则生成三层条码的参数：来源渠道、来源单据，及各层（条码、中箱、大箱）的条码规则与标签模板
    /// </summary>
    public class BarCodeCreateArgs
    {
        /// <summary>来源渠道（"1" 自动生成）</summary>
        public string SourceChannel { get; set; }
        public string BillFormId { get; set; }
        public long BarCodeRuleId1st { get; set; }
        public long BarCodeRuleId2nd { get; set; }
        public long BarCodeRuleId3rd { get; set; }
        public string BarCodeTemplate1st { get; set; }
        public string BarCodeTemplate2nd { get; set; }
        public string BarCodeTemplate3rd { get; set; }
    }
}
