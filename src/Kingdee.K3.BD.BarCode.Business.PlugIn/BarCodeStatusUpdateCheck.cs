/*
 * Handles the buttons of a popup that sets a barcode's inspection status, asking for confirmation
 * before submit because its message warns that the update cannot be undone. Yes returns the chosen
 * combo value with State 1, No returns State 0, and either answer closes the popup. Cancel skips
 * the prompt and returns State 0 directly, so the parent cannot tell a declined confirmation from
 * a cancel.
 */
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System.ComponentModel;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    [Description("条码主档检验状态更新插件")]
    public class BarCodeStatusUpdateCheck : AbstractDynamicFormPlugIn
    {
        public override void ButtonClick(ButtonClickEventArgs e)
        {
            if (StringUtils.EqualsIgnoreCase(e.Key, "FSUBMIT"))
            {
                // The result is decided inside the callback, which receives the user's Yes or No
                // answer, so nothing after this call in ButtonClick depends on the choice.
                this.View.ShowMessage(ResManager.LoadKDString("更新过后的条码更新不可逆，确认设置正确，确认操作吗？", "16be439445c94dea", "APP_ISVPAAC2016062210550", new object[0]),
                Kingdee.BOS.Core.DynamicForm.MessageBoxOptions.YesNo,
                delegate (BOS.Core.DynamicForm.MessageBoxResult result)
                {
                    if (result == BOS.Core.DynamicForm.MessageBoxResult.Yes)
                    {
                        var code = this.Model.GetValue("FComboStatus");
                        ReturnInfo returnInfo = new ReturnInfo();
                        returnInfo.ComboStatus = code.ToString();
                        returnInfo.State = 1;
                        this.View.ReturnToParentWindow(new Kingdee.BOS.Core.DynamicForm.FormResult(returnInfo));
                        this.View.Close();
                    }
                    else
                    {
                        // Answering No also closes the popup instead of leaving the user on the
                        // form, and it leaves ComboStatus null, just as cancel does.
                        ReturnInfo returnInfo = new ReturnInfo();
                        returnInfo.State = 0;
                        this.View.ReturnToParentWindow(new Kingdee.BOS.Core.DynamicForm.FormResult(returnInfo));
                        this.View.Close();
                    }
                }, "");

            }

            if (StringUtils.EqualsIgnoreCase(e.Key, "FCANCEL"))
            {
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
