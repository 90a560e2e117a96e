/*
 * When the list opens, replaces both its form title and inner title with one localized caption
 * loaded from the resource manager.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Resource;
using System.ComponentModel;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    [
        Description("条码扫描列表插件")
    ]
    public class BarCodeScanList : AbstractListPlugIn
    {
        /// <summary>
        /// 初始化进入列表插件
        /// </summary>
        /// <param name="e"></param>
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            //设置标题
            SetTitles();
        }

        /// <summary>
        /// 设置标题
        /// </summary>
        private void SetTitles()
        {
            string text = ResManager.LoadKDString("条码扫描日志", "0011019000003271", SubSystemType.FIN, new object[0]);
            // The caption is tagged with the current user's locale ID, so the title is stored
            // under that user's language.
            LocaleValue localeValue = new LocaleValue(text, base.Context.UserLocale.LCID);
            // The window title and the inner title get the same value, so they stay in step.
            base.View.SetFormTitle(localeValue);
            base.View.SetInnerTitle(localeValue);
        }
    }
}
