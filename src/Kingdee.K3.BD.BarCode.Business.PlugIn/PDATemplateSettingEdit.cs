/*
 * Supplies the barcode template choices for a PDA template setting and keeps that setting to a
 * single record. OnInitialize fetches template items for bill id BD_BarCodeMainFile once per
 * instance. SetComboField loads them into the FBarCodeModel combo after data binding and after
 * each new entry row. BeforeSave refuses to save a new record while one already exists.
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
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    ///  PDA条码模板设置表单插件
    /// </summary> 
    [Description("PDA条码模板设置表单插件")]
    public class PDATemplateSettingEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// Null until OnInitialize. The same list then feeds every SetComboField call.
        /// </summary>
        private List<EnumItem> _noteTemplates;

        #region 页面事件  
        /// <summary>
        /// 插件初始化
        /// </summary> 
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);

            if (_noteTemplates == null)
            {
                // The fetch is skipped if the list is already set, so re-initialization keeps the
                // first result.
                _noteTemplates = BarCodeCommonServiceHelper.GetValidNoteTemplatesByBillId(this.View.Context, "BD_BarCodeMainFile");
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
            Entity entryEntity = this.View.BusinessInfo.GetEntity("FEntity");
            this.View.Model.GetEntityDataObject(entryEntity);
            //获取明细中的List类型字段
            cbTemplateListCombo = this.View.GetControl<ComboFieldEditor>("FBarCodeModel");
            // A form without an FBarCodeModel control skips the fill instead of failing.
            if (cbTemplateListCombo != null)
            {
                cbTemplateListCombo.SetComboItems(_noteTemplates);
            }
        }

        /// <summary>
        /// 新增行后触发事件
        /// </summary> 
        public override void AfterCreateNewEntryRow(CreateNewEntryEventArgs e)
        {
            base.AfterCreateNewEntryRow(e);
            // Re-applies the items so the newly added row offers the same templates.
            SetComboField();
        }
        #endregion

        #region 校验

        /// <summary>
        /// 保存前进行校验，数据库中只有单笔数据，不允许新增
        /// </summary> 
        public override void BeforeSave(BeforeSaveEventArgs e)
        {
            base.BeforeSave(e);
            // Only add-new status is checked, so editing the existing record still saves. Load
            // reads this form's records. If one or more are found, the error is shown and e.Cancel
            // stops the save.
            if (this.View.OpenParameter.Status == Kingdee.BOS.Core.Metadata.OperationStatus.ADDNEW)
            {
                var barCodeInf = BusinessDataServiceHelper.Load(this.Context, this.View.BusinessInfo);
                if (barCodeInf != null && barCodeInf.Count() > 0)
                {
                    this.View.ShowErrMessage(ResManager.LoadKDString("已存在配置信息，不允许新增！", "323789bcd446412e", "APP_ISVPAAC2016062210550"));
                    e.Cancel = true;
                }
            }
        }
        #endregion
    }
}
