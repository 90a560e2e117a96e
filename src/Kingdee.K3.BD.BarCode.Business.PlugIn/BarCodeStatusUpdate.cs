/*
 * Handles the two buttons of a popup form that picks a new barcode status: submit reads the chosen
 * combo value and cancel does not, and both hand a ReturnInfo back to the parent window and then
 * close the popup. The parent tells the outcomes apart by State, 1 for submit and 0 for cancel.
 */
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Util;
using System.ComponentModel;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    [Description("条码主档状态更新插件")]
    public class BarCodeStatusUpdate : AbstractDynamicFormPlugIn
    {
        public override void ButtonClick(ButtonClickEventArgs e)
        {
            if (StringUtils.EqualsIgnoreCase(e.Key, "FSUBMIT"))
            {
                var code = this.Model.GetValue("FComboStatus");
                ReturnInfo returnInfo = new ReturnInfo();
                returnInfo.ComboStatus = code.ToString();
                returnInfo.State = 1;

                this.View.ReturnToParentWindow(new Kingdee.BOS.Core.DynamicForm.FormResult(returnInfo));

                this.View.Close();
            }
            if (StringUtils.EqualsIgnoreCase(e.Key, "FCANCEL"))
            {
                // ComboStatus stays null here, so the parent should read it only when State is 1.
                ReturnInfo returnInfo = new ReturnInfo();
                returnInfo.State = 0;

                this.View.ReturnToParentWindow(new Kingdee.BOS.Core.DynamicForm.FormResult(returnInfo));

                this.View.Close();
            }
        }


        public class ReturnInfo
        {
            public string ComboStatus { get; set; }

            public int State { get; set; }
        }
    }
}
