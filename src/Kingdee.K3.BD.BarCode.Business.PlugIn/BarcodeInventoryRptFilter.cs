/*
 * Common filter plug-in for the barcode inventory report. Button clicks go straight to the base
 * behavior, and a private check rejects a blank FBarcode value with a localized message.
 */
using Kingdee.BOS.Core.CommonFilter.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Resource;
using System;
using System.Text;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    public class BarcodeInventoryRptFilter : AbstractCommonFilterPlugIn
    {
        public override void ButtonClick(ButtonClickEventArgs e)
        {
            base.ButtonClick(e);
        }

        private bool OkValidate(out string errMsg)
        {
            bool result = true;
            StringBuilder stringBuilder = new StringBuilder();
            if (this.Model.GetValue("FBarcode") == null || this.Model.GetValue("FBarcode").ToString().Trim().Length <= 0)
            {
                stringBuilder.AppendLine(ResManager.LoadKDString("条码、不允许为空！", "38a254634ab948a1", "APP_ISVPAAC2016062210550", new object[0]));
                result = false;
            }
            // Messages are collected line by line, and leading or trailing CR and LF are then
            // trimmed from the result.
            errMsg = stringBuilder.ToString().Trim(new char[]
            {
                '\r',
                '\n'
            });
            return result;
        }
    }
}
