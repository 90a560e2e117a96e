/*
 * A bill plug-in that allows at most one row in the FEntity entry. BeforeSave counts the rows and
 * cancels the save with a notice when there are two or more. With null, zero or one row, the save
 * proceeds.
 */
using System.ComponentModel;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.BD.BarCode.App.Core.Utils;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
 
namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    [Description("条码物料管理-表单插件")]
    [HotUpdate]
    public class BarcodeMaterialManageEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// 暂存或保存之前事件
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeSave(BeforeSaveEventArgs e)
        {
            base.BeforeSave(e);
            // The entry is looked up by its key in the bill's business info, and its rows are then
            // read from the model.
            Entity entity = this.View.BillBusinessInfo.GetEntity("FEntity");
            DynamicObjectCollection rows = this.View.Model.GetEntityDataObject(entity);
            // Only a count above one blocks the save, e.g. two rows cancel it and one row passes.
            if (rows != null && rows.Count > 1) 
            {
                string desc = ResManager.LoadKDString("仅支持维护一种拣货策略！", "1081a865751140dc", "APP_ISVPAAC2016062210550");
                this.View.ShowMessage(desc, MessageBoxType.Notice);
                // Setting Cancel stops the save after the notice is shown.
                e.Cancel = true;
            }
        }
    }
}
