/*
 * Scan configuration linking a source bill form to a target form. Its mapping rows stay raw
 * DynamicObject records, so readers access fields such as FFIELDKEY by property name.
 */
using System.Collections.Generic;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.K3.BD.BarCode.Core.DataModel.Service
{
    /// <summary>
    /// 扫描配置（UN_SCAN）
    /// </summary>
    public class BarCodeScanConfigModel
    {
        public long Id { get; set; }
        public string SourceBillFormId { get; set; }
        public string TargetBillFormId { get; set; }
        /// <summary>校验模式</summary>
        public bool IsCheck { get; set; }
        /// <summary>字段映射行（按顺序号）：FFIELDKEY、FFIELDNAME、ISMATCH ...</summary>
        public List<DynamicObject> ScanConfigEntryObjs { get; set; }
    }
}
