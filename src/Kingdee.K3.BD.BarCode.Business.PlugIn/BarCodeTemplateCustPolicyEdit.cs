/*
 * Bill plugin for the form that maps a customer to barcode print templates, main-file label
 * templates and barcode rules. At initialization it caches two lists of valid note templates, one
 * for each target bill. After data binding, and after a new entry row is added, it pushes those
 * lists into the two combo columns of FEntity. Before saving, it cancels the save when a new
 * record's customer already has a mapping, or when any template or rule repeats across entry rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using System.ComponentModel;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.BusinessFlow;


using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata.EntityElement;

using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.ServiceHelper;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 客户-条码模板对应关系表表单插件
    /// </summary>
    [Description("客户-条码模板对应关系表表单插件")]
    public class BarCodeTemplateCustPolicyEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// Valid note templates of BD_BarCodePrint, fetched in OnInitialize and used as the items
        /// of the FBarCodeModel combo.
        /// </summary>
        private List<EnumItem> _noteTemplates;

        /// <summary>
        /// Valid note templates of BD_BarCodeMainFile, fetched in the same way and used as the
        /// items of the FMainFileModel combo.
        /// </summary>
        private List<EnumItem> _mainFileTemplates;
        /// <summary>
        /// 基础资料界面的初始化事件
        /// </summary>
        /// <param name="e"></param>
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);//调用父类方法
            // The null checks mean that if OnInitialize runs again on the same instance, it reuses
            // the lists already fetched instead of querying again.
            if (this._noteTemplates == null)
            {
                this._noteTemplates = BarCodeCommonServiceHelper.GetValidNoteTemplatesByBillId(View.Context, "BD_BarCodePrint");
            }
            if (this._mainFileTemplates == null)
            {
                this._mainFileTemplates = BarCodeCommonServiceHelper.GetValidNoteTemplatesByBillId(View.Context, "BD_BarCodeMainFile");
            }
        }

        /// <summary>
        /// 保存前事件
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeSave(BeforeSaveEventArgs e)
        {
            // The one-mapping-per-customer check runs only when the form was opened to add a new
            // record.
            if (((Kingdee.BOS.Core.DynamicForm.DynamicFormOpenParameter)View.OpenParameter).Status == Kingdee.BOS.Core.Metadata.OperationStatus.ADDNEW)
            {
                Kingdee.BOS.Orm.DataEntity.DynamicObject customer = ((Kingdee.BOS.Core.DynamicForm.IDynamicFormModel)View.Model).GetValue("FCustomer") as Kingdee.BOS.Orm.DataEntity.DynamicObject;
                // If no customer is set, the save is cancelled without showing any message.
                if (customer == null)
                {
                    e.Cancel = true;
                    return;
                }
                string customerNumber = Convert.ToString(customer["Number"]);
                // Null filter arguments load every saved mapping of this form, and each one is
                // compared with the new record by customer number.
                Kingdee.BOS.Orm.DataEntity.DynamicObject[] allPolicies = BusinessDataServiceHelper.Load(base.Context, View.BusinessInfo, null, null);
                Kingdee.BOS.Orm.DataEntity.DynamicObject[] policies = allPolicies;
                for (int i = 0; i < policies.Length; i++)
                {
                    Kingdee.BOS.Orm.DataEntity.DynamicObject policy = policies[i];
                    Kingdee.BOS.Orm.DataEntity.DynamicObject policyCustomer = policy["Customer"] as Kingdee.BOS.Orm.DataEntity.DynamicObject;
                    // Saved mappings without a customer are skipped, and numbers are compared with
                    // case-sensitive ordinal Equals.
                    if (policyCustomer != null && Convert.ToString(policyCustomer["Number"]).Equals(customerNumber))
                    {
                        View.ShowErrMessage(Kingdee.BOS.Resource.ResManager.LoadKDString("一个客户只能存在一个对应关系", "dec03dbad8d844c5", "APP_ISVPAAC2016062210550"), "", Kingdee.BOS.Core.DynamicForm.MessageBoxType.Notice);
                        e.Cancel = true;
                        return;
                    }
                }
            }
            Entity entity = base.View.BusinessInfo.GetEntity("FEntity");
            Kingdee.BOS.Orm.DataEntity.DynamicObjectCollection entityDataObject = base.View.Model.GetEntityDataObject(entity);
            // With no entry rows there is nothing to check, so the save goes ahead.
            if (entityDataObject == null)
            {
                return;
            }
            if (entityDataObject.Count() <= 0)
            {
                return;
            }
            // Each collection holds the non-blank values seen in earlier rows, and a value seen
            // again cancels the save with a message naming the repeated column. Example: rows with
            // templates A, B, A pass the first two rows and cancel on the third. Blank values are
            // ignored, so several rows may leave a column empty.
            List<string> barCodeModels = new List<string>();
            List<string> mainFileModels = new List<string>();
            HashSet<string> barcodeRuleIds = new HashSet<string>();
            foreach (Kingdee.BOS.Orm.DataEntity.DynamicObject item in entityDataObject)
            {
                string barCodeModel = Convert.ToString(item["BarCodeModel"]);
                if (!barCodeModel.IsNullOrEmptyOrWhiteSpace())
                {
                    if (barCodeModels.Contains(barCodeModel))
                    {
                        base.View.ShowErrMessage(Kingdee.BOS.Resource.ResManager.LoadKDString("条码模板不可重复", "5928e65bba2340ce", "APP_ISVPAAC2016062210550"), "", Kingdee.BOS.Core.DynamicForm.MessageBoxType.Notice);
                        e.Cancel = true;
                        return;
                    }
                    barCodeModels.Add(barCodeModel);
                }
                string mainFileModel = Convert.ToString(item["FMainFileModel"]);
                if (!mainFileModel.IsNullOrEmptyOrWhiteSpace())
                {
                    if (mainFileModels.Contains(mainFileModel))
                    {
                        View.ShowErrMessage(Kingdee.BOS.Resource.ResManager.LoadKDString("主档标签模板不可重复", "78577e8e142d4c9d", "APP_ISVPAAC2016062210550"), "", Kingdee.BOS.Core.DynamicForm.MessageBoxType.Notice);
                        e.Cancel = true;
                        return;
                    }
                    mainFileModels.Add(mainFileModel);
                }
                string barcodeRuleId = Convert.ToString(item["FBarcodeRuleId_Id"]);
                // An id of "0" is skipped just like a blank one. HashSet.Add returns false when
                // the id is already present, which is the duplicate case.
                if (!barcodeRuleId.IsNullOrEmptyOrWhiteSpace() && barcodeRuleId != "0" && !barcodeRuleIds.Add(barcodeRuleId))
                {
                    View.ShowErrMessage(Kingdee.BOS.Resource.ResManager.LoadKDString("条码规则不可重复", "9bd31f601bf148e6", "APP_ISVPAAC2016062210550"), "", Kingdee.BOS.Core.DynamicForm.MessageBoxType.Notice);
                    e.Cancel = true;
                    return;
                }
            }
        }

        /// <summary>
        /// 页面加载完毕，重绘变更界面。
        /// </summary>
        /// <param name="e"></param>
        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            // The combo items are set after binding so that they apply to the rows just loaded.
            SetComboField();
        }


        /// <summary>
        /// 初始化组合基础资料下拉数据
        /// </summary>
        public void SetComboField()
        {
            Entity entity = base.View.BusinessInfo.GetEntity("FEntity");
            base.View.Model.GetEntityDataObject(entity);
            // The cast to IDynamicFormView is used to reach GetControl, and a null editor simply
            // skips that combo.
            ComboFieldEditor barCodeModelEditor = ((Kingdee.BOS.Core.DynamicForm.IDynamicFormView)base.View).GetControl<ComboFieldEditor>("FBarCodeModel");
            if (barCodeModelEditor != null)
            {
                // Both combos receive the lists cached in OnInitialize, so no query runs here.
                barCodeModelEditor.SetComboItems(_noteTemplates);
            }
            ComboFieldEditor mainFileModelEditor = ((Kingdee.BOS.Core.DynamicForm.IDynamicFormView)base.View).GetControl<ComboFieldEditor>("FMainFileModel");
            if (mainFileModelEditor != null)
            {
                mainFileModelEditor.SetComboItems(_mainFileTemplates);
            }
        }

        /// <summary>
        /// A newly added entry row gets the same combo items because SetComboField is run again.
        /// </summary>
        public override void AfterCreateNewEntryRow(CreateNewEntryEventArgs e)
        {
            base.AfterCreateNewEntryRow(e);
            SetComboField();
        }
    }
}
