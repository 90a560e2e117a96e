/*
 * Client-side plug-in for the scan record report; its one override calls the base after-bind-data
 * handling and adds nothing to it.
 */
using Kingdee.BOS.Contracts.Report;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Report.PlugIn;
using Kingdee.BOS.Core.Metadata.FormElement;
using System;
using System.ComponentModel;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    [Description("条码扫描记录报表客户端插件")]
    public class BarCodeScanRecordRptC : AbstractSysReportPlugIn
    {
        public override void AfterBindData(System.EventArgs e)
        {
            base.AfterBindData(e);
        }
    }
}
