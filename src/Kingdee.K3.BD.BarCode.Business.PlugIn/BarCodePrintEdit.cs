/*
 * Runs the barcode print edit form as a bill plug-in. On initialization it picks the note-template
 * list from the barcode system parameters and the calling subsystem. On load and after data
 * binding it fills defaults, the printer, the packing flags and the template combo. Toolbar clicks
 * either reset the source context or open bill selection. The template cache, rule ids and flags
 * are instance state shared by these events, so OnInitialize must fill _noteTemplates before
 * AfterBindData pushes it into the combo, and each overridden event handler logs any exception
 * through UNWLogger under its own event name and rethrows it.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.Cache;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Contracts.Report;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.ListView;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.BarCodeElement;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.NotePrint;
using Kingdee.BOS.Core.NotePrint.Model;
using Kingdee.BOS.Core.Parameters;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.ServiceHelper.Report;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.App.Core;
using Kingdee.K3.BD.BarCode.Core;
using Kingdee.K3.BD.BarCode.Core.DataModel;
using Kingdee.K3.BD.BarCode.Core.DataModel.Service;
using Kingdee.K3.BD.BarCode.Core.List;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using Kingdee.K3.BD.BarCode.ServiceHelperExKernel;
using Kingdee.K3.Core.BD;
using Kingdee.K3.Core.BD.BarCode;
using Kingdee.K3.Core.MFG.EnumConst;
using Kingdee.K3.FIN.ServiceHelper;
using Kingdee.K3.SCM.App.Core;
using Kingdee.K3.SCM.ServiceHelper;
using Kingdee.K3.SCM.ServiceHelper.BarCode;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
	/// 条码打印编辑
	/// </summary>
    [HotUpdate]
    public partial class BarCodePrintEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// 需要打印的总数
        /// </summary>
        private int totalCount;

        /// <summary>
        /// 计数器
        /// </summary>
        private int currentCount;

        /// <summary>
        /// 模板缓冲
        /// </summary>
        private List<EnumItem> _noteTemplates;

        /// <summary>
        /// 生单之后的最后一个打印数量
        /// </summary>
        private int currPrintQty = 0;

        /// <summary>
        /// Barcode rule id written to FBarCodeRule in OnLoad when the form comes from a bill; TBNEW
        /// resets it to 0.
        /// </summary>
        private long _sRuleId = 0L;
        //箱的条码规则Id
        private long _sBoxRuleId = 0L;
        //中间箱的条码规则Id
        private long _sCenterBoxRuleId = 0L;
        //大箱的条码规则Id
        private long _sBigBoxRuleId = 0L;

        private long _sFieldRuleId = 0L;
        /// <summary>
        /// Reset to 0 at the start of every OnLoad.
        /// </summary>
        protected int IsCheck = 0; //是否选中条码

        private FormMetadata _billFormMetaData;
        /// <summary>
        /// 1 marks a form opened from a bill: OnLoad then writes FBillId and FBarCodeRule, applies
        /// listData and may auto-create barcodes; TBNEW sets it back to 0.
        /// </summary>
        private int _isFromBill = 0;
        /// <summary>
        /// These four flags mirror the system parameters and are set together in IsAutoPacking,
        /// alongside the model fields of the same meaning.
        /// </summary>
        private bool _isAutoPacking = false;
        private bool _isCustomerPolicy = false;
        private bool _isThreePacking = false;
        private bool _controlCreateNumber = false;
        /// <summary>
        /// 是否来自打印列表
        /// </summary>
        private int _isFromPrintList = 0;
        /// <summary>
        /// Loaded in OnInitialize only while _noteTemplates is still null, and reloaded by
        /// IsAutoPacking; ControlTempRadio reads its FTemplatePolicyType.
        /// </summary>
        protected BarCodeSysParamsModel barcodeSysParm;
        //是否打勾整批创建条码
        private bool _ctrlBatchCreate = false;

        //手工输入箱数统计
        private List<CaculateCountInfo> caculateCountInfos;
        private string _custRuleIds;
        //计数器
        private int _progressValue = 0;

        //是否编辑打印数量
        private bool _isEditQty = false;

        /// <summary>
        /// Chooses the permission key, loads the template cache once, toggles the lot toolbar item,
        /// then runs the combo and custom-parameter setup.
        /// </summary>
        public override void OnInitialize(Kingdee.BOS.Core.DynamicForm.PlugIn.Args.InitializeEventArgs e)
        {
            try
            {
                base.OnInitialize(e);
                // Subsystem "SCP" selects the SCP_BarCodePrint key; any other value selects
                // BD_BarCodePrint and also applies the FBillId filter. The same key later drives
                // permission checks and template filtering.
                _permissionConst = ((DynamicFormOpenParameter)this.View.OpenParameter).SubSystemId == "SCP" ? "SCP_BarCodePrint" : "BD_BarCodePrint";
                if (_permissionConst != "SCP_BarCodePrint")
                    this.InitBillNameFilter();

                // Template lookup: policy "1" reads templates per organization, "2" per user. A
                // null or empty result, or FTemplatepercon set, replaces it with the full
                // BD_BarCodePrint list, and with FTemplatepercon that list is narrowed by
                // GetPrint. Example: policy "1" returns three templates but FTemplatepercon is
                // true, so those three are discarded, the full list is reloaded and only templates
                // enabled in the user's print settings remain.
                if (this._noteTemplates == null)
                {
                    barcodeSysParm = BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(this.Context, this.Context.CurrentOrganizationInfo.ID, _sFormId);
                    if (barcodeSysParm.FTemplatePolicyType.Equals("1"))
                    {
                        this._noteTemplates = BarCodeCommonServiceHelper.GetValidNoteTemplatesByBillId_Org(this.View.Context, "BD_BarCodePrint");
                    }
                    else if (barcodeSysParm.FTemplatePolicyType.Equals("2"))
                    {
                        this._noteTemplates = BarCodeCommonServiceHelper.GetValidNoteTemplatesByBillId_User(this.View.Context, "BD_BarCodePrint");
                    }
                    if (this._noteTemplates == null || this._noteTemplates.Count == 0 || barcodeSysParm.FTemplatepercon)
                    {
                        this._noteTemplates = BarCodeCommonServiceHelper.GetValidNoteTemplatesByBillId(this.View.Context, "BD_BarCodePrint");
                        if (null != this._noteTemplates && barcodeSysParm.FTemplatepercon)
                        {
                            // For SCP the list is reloaded under the SCP_BarCodePrint key before
                            // filtering, so SCP users see that form's templates.
                            if (_permissionConst == "SCP_BarCodePrint")
                            {
                                this._noteTemplates = BarCodeCommonServiceHelper.GetValidNoteTemplatesByBillId(this.View.Context, _permissionConst);
                                this._noteTemplates = this.GetPrint(this._noteTemplates, _permissionConst);
                            }
                            else
                                this._noteTemplates = this.GetPrint(this._noteTemplates, "BD_BarCodePrint");
                        }
                    }
                }


                // The lot barcode button is shown only when the model has an FBCLOT field;
                // AfterBindData repeats this check.
                if (((IDynamicFormModel)this.View.Model).BusinessInfo.GetField("FBCLOT") != null)
                {
                    this.View.GetBarItem("FEntityToBill", "tbCreateBarcodeLot").Visible = true;
                }
                else
                {
                    this.View.GetBarItem("FEntityToBill", "tbCreateBarcodeLot").Visible = false;
                }
                this.SetComboField();
                InitCustParam(e);
            }
            catch (Exception ex)
            {
                UNWLogger.Error(base.Context, "BarCodePrintEdit", "OnInitialize error:" + ex.Message + ex.StackTrace, ex);
                throw ex;
            }
        }
        public override void OnLoad(EventArgs e)
        {
            IsCheck = 0;
            try
            {
                base.OnLoad(e);
                // FBillId and FBarCodeRule are set before SetDefData and ApplyReturnData run, so
                // both steps see the source bill and rule.
                if (_isFromBill == 1)
                {
                    this.Model.SetValue("FBillId", _sFormId);
                    this.Model.SetValue("FBarCodeRule", _sRuleId);
                }
                // Defaults are filled only when the form is not opened in edit status;
                // AfterBindData applies the same condition.
                if (((DynamicFormOpenParameter)this.View.OpenParameter).Status != OperationStatus.EDIT)
                {
                    this.SetDefData();
                }
                if (_isFromBill == 1)
                {
                    this.ApplyReturnData(this.listData);
                }
                // The printer field is overwritten only when a non-blank default printer is found.
                string defaultPrinter = this.GetDefaultPrinter();
                if (!string.IsNullOrWhiteSpace(defaultPrinter))
                {
                    this.Model.SetValue("FPrintAddress", defaultPrinter);
                }
                if (_isFromBill == 1)
                {
                    // With FAutoCreateBarCode, FBillCheckBox is ticked first, barcodes are created
                    // under the TBCREBARCODEROW key, and the barcode sign is written back
                    // afterwards.
                    BarCodeSysParamsModel barcodeSysParam = BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(this.Context, this.Context.CurrentOrganizationInfo.ID, this._sFormId);
                    if (barcodeSysParam.FAutoCreateBarCode)
                    {
                        this.Model.SetValue("FBillCheckBox", true);
                        this.CreateBarCode("TBCREBARCODEROW");
                        WirteBackBarcodeSign(((IDynamicFormView)this.View).Context);
                    }

                }

            }
            catch (Exception ex)
            {
                UNWLogger.Error(base.Context, "BarCodePrintEdit", "OnLoad error:" + ex.Message + ex.StackTrace, ex);
                throw ex;
            }
        }
        /// <summary>
        /// 获取当前组织的打印模板
        /// </summary>
        /// <param name="_noteTemplates"></param>
        /// <returns></returns>
        public List<EnumItem> GetPrint(List<EnumItem> _noteTemplates, string type = "")
        {
            // Builds fresh EnumItem copies only for templates the setting enables, keeping input
            // order; Value is set from EnumId, not copied from the source item. An empty input
            // gives an empty list.
            List<EnumItem> newList = new List<EnumItem>();
            // The template setting is fetched once for the current user and the given type, which
            // defaults to an empty string.
            PrintTemplateSetting pset = PrintServiceHelper.GetPrintTemplateSetting(this.View.Context, type, this.Context.UserId);
            foreach (var item in _noteTemplates)
            {
                if (pset.NoteTemplateEnable(item.EnumId))
                {
                    EnumItem enumItem = new EnumItem();
                    enumItem.EnumId = item.EnumId;
                    enumItem.Value = item.EnumId;
                    enumItem.Caption = item.Caption;
                    newList.Add(enumItem);
                }
            }
            return newList;
        }

        /// <summary>
        /// Reloads the system parameters and, for each of four flags, sets the model field and the
        /// matching instance field, then invokes the field update service at row 0 so that field's
        /// dependent update logic runs.
        /// </summary>
        private void IsAutoPacking()
        {
            barcodeSysParm = BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(this.Context, this.Context.CurrentOrganizationInfo.ID, this._sFormId);
            this.Model.SetValue("FAutoPacking", barcodeSysParm.AutoCreatePaking);
            _isAutoPacking = barcodeSysParm.AutoCreatePaking;
            ((IDynamicFormView)this.View).InvokeFieldUpdateService("FAutoPacking", 0);
            // Policy type "3" counts as customer policy and also forces FTempRadioGroup to 1.
            this.Model.SetValue("FIsCustomerPolicy", barcodeSysParm.FTemplatePolicyType == "3");
            this._isCustomerPolicy = barcodeSysParm.FTemplatePolicyType == "3";
            ((IDynamicFormView)this.View).InvokeFieldUpdateService("FIsCustomerPolicy", 0);
            if (barcodeSysParm.FTemplatePolicyType == "3")
            {
                this.Model.SetValue("FTempRadioGroup", 1);
            }
            this.Model.SetValue("FLevelThreePacking", barcodeSysParm.FThreeLevelPacking);
            _isThreePacking = barcodeSysParm.FThreeLevelPacking;
            ((IDynamicFormView)this.View).InvokeFieldUpdateService("FLevelThreePacking", 0);
            this.Model.SetValue("FControlCreateNumber", barcodeSysParm.FControlCreateNumber);
            _controlCreateNumber = barcodeSysParm.FControlCreateNumber;
            ((IDynamicFormView)this.View).InvokeFieldUpdateService("FControlCreateNumber", 0);
        }

        /// <summary>
        /// Sends an optional client event, fills defaults, the template combo and the radio-driven
        /// field states, then either locks print info or loads packing flags, toggles the lot
        /// button and adjusts printed rows.
        /// </summary>
        public override void AfterBindData(EventArgs e)
        {
            try
            {
                base.AfterBindData(e);
                BarCodeSysParamsModel sysParam = BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(this.Context, this.Context.CurrentOrganizationInfo.ID, this._sFormId);
                // With FOpenBarPrintChainReq on, ViewUtils.FireClientCustomEvents is found by
                // reflection using its exact parameter types and invoked statically with an empty
                // JSONObject; if the type or method is not found, nothing is sent.
                if (sysParam.FOpenBarPrintChainReq)
                {
                    JSONObject clientParams = new JSONObject();
                    Type viewUtilsType = Type.GetType("Kingdee.BOS.Core.ViewUtils,Kingdee.BOS.Core");
                    MethodInfo fireMethod = viewUtilsType != null
                        ? viewUtilsType.GetMethod("FireClientCustomEvents", new Type[] { typeof(IDynamicFormView), typeof(string), typeof(string), typeof(int), typeof(JSONObject) })
                        : null;
                    if (fireMethod != null)
                    {
                        fireMethod.Invoke(null, new object[] { this.View, "SetClientParams", "Custom.SetClientParams.SeqReqEnabled", 3000, clientParams });
                    }
                }
                if (((DynamicFormOpenParameter)this.View.OpenParameter).Status != OperationStatus.EDIT)
                {
                    this.SetDefData();
                }
                // Combo items come from the _noteTemplates cache filled in OnInitialize;
                // ControlTempRadio then sets which customer and assistant fields are editable.
                SetComboItems();
                ControlTempRadio();
                // A form opened from the print list locks its print info instead of reloading the
                // packing flags from the system parameters.
                if (_isFromPrintList == 1)
                {
                    LockPrintInfo();
                }
                else
                {
                    IsAutoPacking();
                }
                if (((IDynamicFormModel)this.View.Model).BusinessInfo.GetField("FBCLOT") != null)
                {
                    this.View.GetBarItem("FEntityToBill", "tbCreateBarcodeLot").Visible = true;
                }
                else
                {
                    this.View.GetBarItem("FEntityToBill", "tbCreateBarcodeLot").Visible = false;
                }
                ResetIsPrint();
            }
            catch (Exception ex)
            {
                UNWLogger.Error(base.Context, "BarCodePrintEdit", "AfterBindData error:" + ex.Message + ex.StackTrace, ex);
                throw ex;
            }
        }
        /// <summary>
        /// 重置是否打印
        /// </summary>
        public void ResetIsPrint()
        {
            // Works only when IsPrintNoCanPrint is false. It selects FEntityToBar rows whose
            // IsPrinted equals true, sets IsPrinted to true through the model at each row's index,
            // and refreshes the grid.
            BarCodeSysParamsModel barcodeSysParm = BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(this.Context, this.Context.CurrentOrganizationInfo.ID, this._sFormId);
            if (!barcodeSysParm.IsPrintNoCanPrint)
            {
                Entity entity = this.View.BusinessInfo.GetEntity("FEntityToBar");
                //过滤已打印的
                List<DynamicObject> lstEntry = ((IDynamicFormModel)this.View.Model).GetEntityDataObject(entity).Where(p =>p["IsPrinted"].Equals(true)).ToList<DynamicObject>();
                if (lstEntry != null && lstEntry.Count > 0)
                {
                    for (var i = 0; i < lstEntry.Count(); i++)
                    {
                        ((IDynamicFormModel)View.Model).SetValue("IsPrinted", true, this.Model.GetRowIndex(entity, lstEntry[i]));
                    }
                }
                View.UpdateView("FEntityToBar");
            }
        }

        /// <summary>
        /// 控制取值方式
        /// </summary>
        private void ControlTempRadio()
        {
            // Radio value "1" enables only the customer and clears the assistant fields. "2"
            // enables only the assistant fields and clears the customer. Any other value clears
            // the assistant fields and disables all three, and it clears the customer as well
            // unless the policy type is "3".
            string _type = this.Model.GetValue("FTempRadioGroup").ToString();
            if (_type.Equals("1"))
            {
                this.Model.SetValue("FAssistantType", null);
                this.Model.SetValue("FAssistant", null);
                this.View.GetControl("FCustomer").Enabled = true;
                this.View.GetControl("FAssistantType").Enabled = false;
                this.View.GetControl("FAssistant").Enabled = false;
            }
            else if (_type.Equals("2"))
            {
                this.Model.SetValue("FCustomer", null);
                this.View.GetControl("FCustomer").Enabled = false;
                this.View.GetControl("FAssistantType").Enabled = true;
                this.View.GetControl("FAssistant").Enabled = true;
            }
            else
            {
                this.Model.SetValue("FAssistantType", null);
                this.Model.SetValue("FAssistant", null);
                if (!barcodeSysParm.FTemplatePolicyType.Equals("3"))
                {
                    this.Model.SetValue("FCustomer", null);
                }
                this.View.GetControl("FCustomer").Enabled = false;
                this.View.GetControl("FAssistantType").Enabled = false;
                this.View.GetControl("FAssistant").Enabled = false;
            }
        }

        /// <summary>
        /// Hands the FBillId base-data field to the helper, which applies the bill filter to it;
        /// this is called only for the non-SCP key.
        /// </summary>
        private void InitBillNameFilter()
        {
            Field field = this.View.BusinessInfo.GetField("FBillId");
            BarCodeCommonServiceHelper.GetBarCodeBillFilter(this.Context, (BaseDataField)field);
        }
        /// <summary>
        /// 设置打印模板下拉列表
        /// </summary>
        public void SetComboItems()
        {
            // The FBarCodeModelToBar combo is filled only from the cached _noteTemplates list.
            Entity entity = this.View.BusinessInfo.GetEntity("FEntityToBar");
            DynamicObjectCollection source = ((IDynamicFormModel)this.View.Model).GetEntityDataObject(entity);
            ComboFieldEditor control = this.View.GetControl<ComboFieldEditor>("FBarCodeModelToBar");
            control.SetComboItems(this._noteTemplates);
        }

        /// <summary>
        /// 新建行后事件
        /// </summary>
        /// <param name="e"></param>
        public override void AfterCreateNewEntryRow(CreateNewEntryEventArgs e)
        {
            try
            {
                // A new FEntityToBill row takes the header FBarCodeModel as its
                // FBARCODEMODELToBill value before the base handler runs.
                if (StringUtils.EqualsIgnoreCase(e.Entity.Key, "FEntityToBill"))
                {
                    ((IDynamicFormModel)View.Model).SetValue("FBARCODEMODELToBill", ((IDynamicFormModel)View.Model).GetValue("FBarCodeModel"), e.Row);
                }
                base.AfterCreateNewEntryRow(e);
            }
            catch (Exception ex)
            {
                UNWLogger.Error(base.Context, "BarCodePrintEdit", "AfterCreateNewEntryRow error:" + ex.Message + ex.StackTrace, ex);
                throw ex;
            }
        }
        public override void BarItemClick(BarItemClickEventArgs e)
        {
            try
            {
                // Upper-casing the key makes the case labels match regardless of the key's casing.
                var barItemKey = e.BarItemKey.ToUpperInvariant();
                switch (barItemKey)
                {
                    // TBNEW clears the source context so the new form is treated as coming from
                    // neither a bill nor the print list; the base handler still runs afterwards.
                    case "TBNEW":
                        {
                            _isFromPrintList = 0;
                            _isFromBill = 0;
                            _sRuleId = 0;
                            _sFormId = string.Empty;
                            _sourceId = string.Empty;
                        }
                        break;
                    //选单
                    case "TBCHOOSEBILL":
                        {
                            // Bill selection is refused while FEntityToBill already has rows,
                            // because appending is not supported; this branch returns without
                            // cancelling and skips the base handler.
                            var cnt = this.Model.GetEntryRowCount("FEntityToBill");
                            if (cnt > 0)
                            {
                                this.View.ShowWarnningMessage(ResManager.LoadKDString("暂不支持追加选单!", "0011019000003945",
                                    SubSystemType.BD));
                                return;
                            }
                            // Without the permission item under the current key the click is
                            // cancelled and a warning is shown.
                            if (!BarCodeCommon.CheckPermission(Context, _permissionConst, "5709b1a2a857e6"))
                            {
                                e.Cancel = true;
                                this.View.ShowWarnningMessage(ResManager.LoadKDString("没有该操作权限!", "0011019000003162",
                                    SubSystemType.BD));
                                return;
                            }

                            // When ChooseBillCtrl returns true the click is cancelled and the
                            // selection dialog is not opened.
                            var result = ChooseBillCtrl(_sFormId);
                            if (result)
                            {
                                e.Cancel = true;
                                return;
                            }
                            this.OpenBarCodeGetBill();
                            break;
                        }
                }
                // Reached only by keys with no case here, by TBNEW, or by bill selection that
                // passed every check.
                base.BarItemClick(e);
            }
            catch (Exception ex)
            {
                UNWLogger.Error(base.Context, "BarCodePrintEdit", "BarItemClick error:" + ex.Message + ex.StackTrace, ex);
                throw ex;
            }
        }
    }
}
