/*
 * Bill plug-in for the print log form with no overridden events, so the default handling applies.
 */
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    public class BarCodePrintLogEdit : AbstractBillPlugIn
    {
       
    }

}
