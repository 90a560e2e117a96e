/*
 * Keeps the product barcode trace report's filter dialog from closing on OK while every search
 * criterion is empty. When FBTNOK is clicked, OkValidate checks start date, end date, barcode,
 * bill number, material, supplier and customer. If all of them are blank it returns false with a
 * message, and ButtonClick shows that message and cancels the event so the dialog stays open.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.CommonFilter.PlugIn;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System;
using System.Linq;
using System.Text;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 产品条码追溯报表过滤界面插件
    /// </summary>
    [HotUpdate]
    public class ProductBarcodeTrackRptFilter : AbstractCommonFilterPlugIn
    {
        public override void ButtonClick(ButtonClickEventArgs e)
        {
            base.ButtonClick(e);
            switch (e.Key.ToUpperInvariant())
            {
                case "FBTNOK":
                    string errMsg = string.Empty;
                    if (!OkValidate(out errMsg))
                    {
                        // A message that still contains a line break after trimming is shown in a
                        // titled box; a single error has no line break and goes to the plain
                        // ShowMessage.
                        if (errMsg.Contains("\n"))
                        {
                            this.View.ShowMessage(errMsg, MessageBoxOptions.OK,
                                     ResManager.LoadKDString("过滤条件不规范，请修改过滤条件。", "004024030002407",
                                      SubSystemType.BOS,
                                    new object[0]), MessageBoxType.Notice);
                        }
                        else this.View.ShowMessage(errMsg);
                        // Cancelling the click keeps the filter from being accepted.
                        e.Cancel = true;
                    }
                    break;
            }
        }

        private bool OkValidate(out string errMsg)
        {
            bool retValue = true;
            var sb = new StringBuilder();

            // The nesting adds the message only when all seven values are null or blank after
            // trimming; filling any one of them lets OK through. A value whose ToString is blank
            // counts as empty.
            if (this.Model.GetValue("FDateStart") == null || this.Model.GetValue("FDateStart").ToString().Trim().Length <= 0)
            {
                if (this.Model.GetValue("FDateEnd") == null || this.Model.GetValue("FDateEnd").ToString().Trim().Length <= 0)
                {
                    if (this.Model.GetValue("FBarcode") == null || this.Model.GetValue("FBarcode").ToString().Trim().Length <= 0)
                    {
                        if (this.Model.GetValue("FBillNo") == null || this.Model.GetValue("FBillNo").ToString().Trim().Length <= 0)
                        {
                            if (this.Model.GetValue("FItemID") == null || this.Model.GetValue("FItemID").ToString().Trim().Length <= 0)
                            {
                                if (this.Model.GetValue("FSupply") == null || this.Model.GetValue("FSupply").ToString().Trim().Length <= 0)
                                {
                                    if (this.Model.GetValue("FCustomer") == null || this.Model.GetValue("FCustomer").ToString().Trim().Length <= 0)
                                    {
                                        sb.AppendLine(ResManager.LoadKDString("业务日期、条码、单号、物料、客户、供应商不允许同时为空！", "c295540541ab4113",
                                            "APP_ISVPAAC2016062210550", new object[0]));
                                        retValue = false;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Trimming removes the newline that AppendLine adds, so one message ends up with no
            // line break.
            errMsg = sb.ToString().Trim(new char[] { '\r', '\n' });
            return retValue;
        }


    }
}
