/*
 * Filter-dialog plugin for the raw-material barcode trace report that keeps the OK button from
 * closing the dialog until at least one of start date, end date, barcode or production pick bill
 * number is filled in. ButtonClick calls OkValidate for the FBTNOK key. On failure it shows the
 * returned message and cancels the click.
 */
using System;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.CommonFilter.PlugIn;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Util;
using System.Linq;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.SqlBuilder;
using System.Data;
using Kingdee.BOS.Resource;


namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    public class RawMatBarCodeTrackRptFilter : AbstractCommonFilterPlugIn
    {


        public override void ButtonClick(ButtonClickEventArgs e)
        {
            base.ButtonClick(e);
            string currFilter = string.Empty;
            // The key is compared in upper case, so its casing does not matter; only FBTNOK is
            // validated, and every other button passes through.
            switch (e.Key.ToUpperInvariant())
            {
                case "FBTNOK":
                    currFilter = string.Empty;
                    if (!OkValidate(out currFilter))
                    {
                        // A message with line breaks gets a titled notice box. With the single
                        // check in OkValidate, trimming leaves one line, so the plain box is what
                        // appears.
                        if (currFilter.Contains("\n"))
                        {
                            this.View.ShowMessage(currFilter, MessageBoxOptions.OK, ResManager.LoadKDString("过滤条件不规范，请修改过滤条件。", "004024030002407", SubSystemType.REPORTMGR), MessageBoxType.Notice);
                        }
                        else
                        {
                            this.View.ShowMessage(currFilter, MessageBoxOptions.OK);
                        }
                        // Cancelling the click keeps the dialog open with the user's values
                        // unchanged.
                        e.Cancel = true;
                        return;
                    }
                    break;
                default:
                    break;
            }
        }

        private bool OkValidate(out string errMsg)
        {
            bool isCorrect = true;
            StringBuilder sbErr = new StringBuilder(); 

            // The error is raised only when all four values are empty; a value counts as empty if
            // it is null or whitespace-only text. For example, setting only the barcode ABC
            // passes.
            if (this.Model.GetValue("FDateStart") == null || this.Model.GetValue("FDateStart").ToString().Trim().Length <= 0)
            {
                if (this.Model.GetValue("FDateEnd") == null || this.Model.GetValue("FDateEnd").ToString().Trim().Length <= 0)
                {
                    if (this.Model.GetValue("FBarcode") == null || this.View.Model.GetValue("FBarcode").ToString().Trim().Length <= 0)
                    {
                        if (this.Model.GetValue("FPrdPickMtrlBillNo") == null || this.Model.GetValue("FPrdPickMtrlBillNo").ToString().Trim().Length <= 0)
                        {
                            sbErr.AppendLine(ResManager.LoadKDString("业务日期、条码、生产领料单号不允许同时为空！！", "748420cba015433b", "APP_ISVPAAC2016062210550"));
                            isCorrect = false;
                        }

                    }
                }
            }

            // Strips the CR/LF that AppendLine adds, so a passing check returns an empty string.
            errMsg = sbErr.ToString().Trim(new char[2] { '\r', '\n' });
            return isCorrect;
        }
    }
}
