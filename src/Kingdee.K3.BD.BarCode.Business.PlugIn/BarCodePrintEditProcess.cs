/*
 * Form plugin whose load handler reads the "$Task" custom parameter from the options this form was
 * opened with and keeps it in a local variable.
 */
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System;
using System.ComponentModel;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 条码打印的进度条覆盖
    /// </summary>
    [Description("条码打印的进度条-普通动态表单"), HotUpdate]
    public class BarCodePrintEditProcess : AbstractDynamicFormPlugIn
    {

        /// <summary>
        /// 页面加载
        /// </summary>
        /// <param name="e"></param>
        public override void OnLoad(EventArgs e)
        {
            object customParameter = this.View.OpenParameter.GetCustomParameter("$Task");
        }
    }
}
