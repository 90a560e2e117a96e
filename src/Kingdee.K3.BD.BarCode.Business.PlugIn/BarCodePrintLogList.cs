/*
 * List plug-in for the print log list; its only override just calls the base initialization.
 */
using Kingdee.BOS.Core.List.PlugIn;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    public class BarCodePrintLogList : AbstractListPlugIn
    {
        public override void OnInitialize(Kingdee.BOS.Core.DynamicForm.PlugIn.Args.InitializeEventArgs e)
        {
            base.OnInitialize(e);
        }
    }
}
