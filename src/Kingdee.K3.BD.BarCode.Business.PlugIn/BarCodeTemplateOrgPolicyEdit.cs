/*
 * Fills the template drop-down lists of a bill's entry rows. OnInitialize fetches two lists of
 * template items once per plug-in instance, one for bill id BD_BarCodePrint and one for
 * BD_BarCodePrintDefined. SetComboField pushes them into the FBarCodeModel and FBarCodeModelDefine
 * combo editors. It runs after data binding and after each new entry row, so both moments use the
 * same cached lists.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    ///  组织-条码模板对应关系表表单插件
    /// </summary> 
    [Description("组织-条码模板对应关系表表单插件")]
    [HotUpdate]
    public class BarCodeTemplateOrgPolicyEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// Items for FBarCodeModel. The field is null until OnInitialize, and the same list is then
        /// reused for every later SetComboField call.
        /// </summary>
        private List<EnumItem> _noteTemplates;
        /// <summary>
        /// Items for FBarCodeModelDefine, loaded and cached the same way.
        /// </summary>
        private List<EnumItem> _noteTemplatesdefine;

        #region 页面事件  
        /// <summary>
        /// 插件初始化
        /// </summary> 
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);

            // The null checks make each list load only on the first initialization of this
            // instance.
            if (_noteTemplates == null)
            {
                _noteTemplates = BarCodeCommonServiceHelper.GetValidNoteTemplatesByBillId(this.View.Context,"BD_BarCodePrint");
            }
            if (_noteTemplatesdefine == null)
            {
                _noteTemplatesdefine = BarCodeCommonServiceHelper.GetValidNoteTemplatesByBillId(this.View.Context, "BD_BarCodePrintDefined");
            }

        }

        /// <summary>
        ///单据绑定数据之后触发
        /// </summary> 
        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            SetComboField();
        }

        /// <summary>
        /// 设置条码模板下拉值
        /// </summary> 
        public void SetComboField()
        {
            ComboFieldEditor cbTemplateListCombo = null;
            ComboFieldEditor cbTemplateListCombo1 = null;
            Entity entryEntity = this.View.BusinessInfo.GetEntity("FEntity");
            this.View.Model.GetEntityDataObject(entryEntity);
            //获取明细中的List类型字段
            cbTemplateListCombo = this.View.GetControl<ComboFieldEditor>("FBarCodeModel");
            if (cbTemplateListCombo != null)
            {
                cbTemplateListCombo.SetComboItems(_noteTemplates); 
            }

            // Any exception from finding or filling the second combo is caught and dropped. The
            // first combo keeps its items and the calling event finishes.
            try
            {
                //获取明细中的List类型字段
                cbTemplateListCombo1 = this.View.GetControl<ComboFieldEditor>("FBarCodeModelDefine");
                if (cbTemplateListCombo1 != null)
                {
                    cbTemplateListCombo1.SetComboItems(_noteTemplatesdefine);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 新增行后触发事件
        /// </summary> 
        public override void AfterCreateNewEntryRow(CreateNewEntryEventArgs e)
        {
            base.AfterCreateNewEntryRow(e);
            // Re-applies the items so the newly added row's combo shows the same choices.
            SetComboField();
        }
        #endregion
    }
}
