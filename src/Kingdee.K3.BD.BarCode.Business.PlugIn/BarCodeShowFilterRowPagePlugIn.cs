/*
 * Builds the page's controls so that any control whose key is in a fixed set, here only
 * FFieldInfo, is created with its filter query row shown.
 */
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ControlElement;
using System.Collections.Generic;
using System.ComponentModel;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    [Description("条码页面构造，显示过滤查询行")]
    public class BarCodeShowFilterRowPagePlugIn : AbstractDynamicWebFormBuilderPlugIn
    {
        HashSet<string> hashSetEntity = new HashSet<string>();
        public BarCodeShowFilterRowPagePlugIn()
        {
            hashSetEntity.Add("FFieldInfo");
        }

        public override void CreateControl(CreateControlEventArgs e)
        {
            // Controls with other keys go to the base handler unchanged; for matching keys the
            // flag is set before the base handler runs.
            if (hashSetEntity.Contains(e.ControlAppearance.Key))
            {
                e.Control.Put("showFilterRow", true);
            }
            base.CreateControl(e);
        }
    }
}
