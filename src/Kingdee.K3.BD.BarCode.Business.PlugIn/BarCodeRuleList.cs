/*
 * List plug-in whose initialization override only calls the base implementation, adding no
 * behavior yet.
 */
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List.PlugIn;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    public class BarCodeRuleList: AbstractListPlugIn
    {
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
        }
    }
}
