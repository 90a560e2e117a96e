/*
 * Fills the label print template drop-down on the barcode template mapping bill. The template list
 * is fetched in OnInitialize from the valid note templates of BD_BarCodePrint, at most once per
 * plug-in instance. It is then applied to the FBarCodeModel combo after data binding and again
 * after each new entry row is created.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.Metadata;
using Kingdee.K3.BD.BarCode.ServiceHelper;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    [Description("辅助资料-条码模板对应关系表表单插件")]
    public class BarCodeTemplateAssisPolicyEdit : AbstractBillPlugIn
    {
        List<EnumItem> _noteTemplates = null;//标签打印模板
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            // Only fetched while the field is null, so later initializations reuse the loaded
            // list.
            if (_noteTemplates == null)
                _noteTemplates = BarCodeCommonServiceHelper.GetValidNoteTemplatesByBillId(this.View.Context, "BD_BarCodePrint");//标签打印模板
        }

        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            SetComboField();
        }

        public void SetComboField()//初始化标签打印模板
        {
            ComboFieldEditor comboListField = null;
            var entity = this.View.BusinessInfo.GetEntity("FEntity");
            var entityDataObject = this.View.Model.GetEntityDataObject(entity);
            comboListField = this.View.GetControl<ComboFieldEditor>("FBarCodeModel");
            // The combo items are set only when the FBarCodeModel control exists on the view.
            if (comboListField != null)
            {
                comboListField.SetComboItems(_noteTemplates);
            }
        }
        
        public override void AfterCreateNewEntryRow(CreateNewEntryEventArgs e)
        {
            base.AfterCreateNewEntryRow(e);
            // Re-applies the template items so a newly added row offers the same choices.
            SetComboField();
        }
    }
}
