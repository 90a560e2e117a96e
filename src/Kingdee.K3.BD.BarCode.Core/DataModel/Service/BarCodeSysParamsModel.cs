/*
 * Typed snapshot of barcode system parameters, filled by reflection in
 * GetBarCodeBillSystemParameters, which reads each public property name as a field of the
 * parameter object. Renaming or adding a property therefore requires a parameter field with the
 * same name. Only bool and string properties are converted there, so any new member must be one of
 * those two types.
 */
namespace Kingdee.K3.BD.BarCode.Core.DataModel.Service
{
    /// <summary>
    /// 条码系统参数（BD_BarCodeParameter）：成员名即参数表单字段的属性名
    /// </summary>
    public class BarCodeSysParamsModel
    {
        // 出入库
        public bool AllowOutQty { get; set; }
        public bool FCheckStore { get; set; }
        public bool FUpdateNotStockIn { get; set; }
        public bool FUpdateClearOutQty { get; set; }
        public bool UpdateInventoryInstantly { get; set; }

        // 条码生成与打印
        public string AllowScanCreate { get; set; }
        public bool AsyncCreateBarCode { get; set; }
        public bool AutoCreatePaking { get; set; }
        public bool AutoSavePrintRecord { get; set; }
        /// <summary>
        /// String parameters hold the option value as text. A null parameter value reaches them as
        /// an empty string, because Convert.ToString returns "" for null.
        /// </summary>
        public string CreateCountRule { get; set; }
        public string FCreateOrder { get; set; }
        public bool FAutoCreateBarCode { get; set; }
        public string FBarcodeOrderType { get; set; }
        public string FCaculateCount { get; set; }
        public bool FControlCreateNumber { get; set; }
        public bool FIsDelBarFromList { get; set; }
        public string FCreateIsolation { get; set; }
        public string FGeneratorType { get; set; }
        public bool FOpenBarPrintChainReq { get; set; }
        public string FTemplatePolicyType { get; set; }
        public bool FTemplatepercon { get; set; }
        public bool FThreeLevelPacking { get; set; }
        public bool IsBarcodePrintConfirm { get; set; }
        public bool IsPrintNoCanPrint { get; set; }
        public bool IsTimeConsumReminder { get; set; }

        // 条码扫描
        public bool AutoSaveScanRecord { get; set; }
        public string FFIFO { get; set; }
        public bool IsAllowScanRepeat { get; set; }
        public bool IsMergeSameCode { get; set; }
        public bool IsSameCodeRepeatIn { get; set; }
        public bool IsSameCodeRepeatOut { get; set; }
    }
}
