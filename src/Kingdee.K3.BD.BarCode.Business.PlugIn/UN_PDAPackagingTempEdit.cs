/*
 * A bill plug-in for the PDA packing template setting. It fills the FPackagingModel combo with the
 * valid note templates of "UN_Packaging". The templates are loaded once in OnInitialize and
 * applied again after data binding and after each new entry row. On saving a record opened as new,
 * it refuses the save while any record of this form already exists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.BD.BarCode.ServiceHelper;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// PDA无箱号装箱模板设置表单插件
    /// </summary>
    [Description("PDA无箱号装箱模板设置表单插件")]
    public class UN_PDAPackagingTempEdit : AbstractBillPlugIn
    {
        //PDA装箱页面打印模板集合
        private List<EnumItem> _noteTemplates = null;

        /// <summary>
        /// 插件的初始化（绑定数据前发生）
        /// </summary>
        /// <param name="e"></param>
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            // The null check means the template service is queried at most once for each plug-in
            // instance.
            if (_noteTemplates == null)
            {
                _noteTemplates = BarCodeCommonServiceHelper.GetValidNoteTemplatesByBillId(this.View.Context, "UN_Packaging");
                
            }
        }

        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            SetComboField();
        }

        //Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel.ComboFieldEditor对象为下拉选择框控件对象。
        //可以通过IDynamicFormView的GetControl<TControl>方法取得，以及付给下拉选项列表值，具体实现方式如下：
        public void SetComboField()
        {
            ComboFieldEditor comboFieldEditor = null;
            //取得分录集合属性
            Entity entryEntity = this.View.BusinessInfo.GetEntity("FEntity");
            //取得界面上分录对应的数据包对象
            this.View.Model.GetEntityDataObject(entryEntity);
            // The lookup returns null when the field has no control on the layout; in that case
            // the combo is left unchanged.
            comboFieldEditor = this.View.GetControl<ComboFieldEditor>("FPackagingModel");
            if (comboFieldEditor != null)
            {
                // The same cached list is applied on every call, so all rows show the same
                // template choices.
                comboFieldEditor.SetComboItems(_noteTemplates);
            }
        }

        /// <summary>
        /// 新增或插入分录行后，产生该事件（在绑定数据后，界面显示数据前发生）
        /// </summary>
        /// <param name="e"></param>
        public override void AfterCreateNewEntryRow(CreateNewEntryEventArgs e)
        {
            base.AfterCreateNewEntryRow(e);
            // The combo items are set again after a row is added, so the new row shows the same
            // choices as existing rows.
            SetComboField();
        }

        public override void BeforeSave(BeforeSaveEventArgs e)
        {
            base.BeforeSave(e);

            // Only a form opened in ADDNEW status is checked; editing an existing record saves
            // without this check.
            if (this.View.OpenParameter.Status == OperationStatus.ADDNEW)
            {
                DynamicObject[] dynamics = BusinessDataServiceHelper
                    .Load(this.Context, this.View.BusinessInfo, null, null);
                // Any returned record, even one, blocks the new save.
                if (dynamics != null && dynamics.Count() > 0)
                {
                    //最多只允许一个条码参数存在
                    this.View.ShowErrMessage(ResManager.LoadKDString("已存在配置信息，不允许新增！", "323789bcd446412e", "APP_ISVPAAC2016062210550"));
                    // Cancelling here keeps the new record from being saved after the error is
                    // shown.
                    e.Cancel = true;                   
                }
            }

        }
    }
}
