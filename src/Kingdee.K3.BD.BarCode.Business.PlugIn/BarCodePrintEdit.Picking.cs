/*
 * Handles the picking step of the barcode print form. It takes the rows the user selected in a
 * source list view from that view's session and joins their primary keys into a comma-separated
 * source id string. It then loads the source form's metadata and calls BindBillData, which checks
 * the required rules and fills the bill entry through SetBillData. For STK_Inventory the selected
 * rows are also kept in listData. Other helpers do these jobs: lock the form once print data is
 * fixed, build the barcode rule filter, disable chosen entry rows, restore last-used templates and
 * rules, and find the default printer from user, organisation and client IP.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
	public partial class BarCodePrintEdit : AbstractBillPlugIn
	{
        #region picking

        /// <summary>
        /// Reads the selected rows stored directly under "Data_Collection" in the session of the
        /// list view registered as billPageId. A row counts only if it is Selected and has a
        /// non-blank primary key. For example, selected keys "101" and "102" give _sourceId
        /// "101,102". If no row counts, the method returns before changing _sourceId, _isFromBill
        /// or the metadata.
        /// </summary>
        private void GetReturnDataFromSession(bool clearSessionData)
        {
            // For STK_Inventory the whole ListSelectedRow objects are added to listData as well as
            // their ids; for other forms only the ids are collected.
            bool isStock = false;
            if (_sFormId == "STK_Inventory")
                isStock = true;

            List<string> ids = new List<string>();
            // The view found under billPageId is cast to IListView and used without a null check,
            // so it must be a list view.
            IListView listView = (IListView)View.GetView(billPageId);

            if (listView.Session != null && listView.Session.ContainsKey("Data_Collection"))
            {
                Dictionary<string, ListSelectedRow> ReturnData = listView.Session["Data_Collection"] as Dictionary<string, ListSelectedRow>;
                if (ReturnData != null && ReturnData.Count > 0)
                {
                    ListSelectedRow data;
                    foreach (string key in ReturnData.Keys)
                    {
                        data = ReturnData[key];
                        if (data.Selected && (data.PrimaryKeyValue != null && !string.IsNullOrWhiteSpace(data.PrimaryKeyValue)))
                        {
                            ids.Add(data.PrimaryKeyValue);
                            if (isStock)
                                listData.Add(data);
                        }
                    }
                }
                // The session entry is cleared before the empty check, so an empty selection is
                // also thrown away when clearSessionData is true.
                if (clearSessionData)
                    listView.Session["Data_Collection"] = null;

                if (ids.Count < 1)
                    return;

                _sourceId = string.Join(",", ids);

                // Marks the form as fed from a source bill; both BindBillData and SetDefData
                // branch on this flag.
                _isFromBill = 1;

                // The source form's metadata is loaded again for each accepted selection, just
                // before the bill is bound.
                _billFormMetaData = MetaDataServiceHelper.Load(this.Context, _sFormId, true) as FormMetadata;
                BindBillData();
            }
        }
        /// <summary>
        /// Follows the same flow as GetReturnDataFromSession, but the rows are read from session
        /// "returnData", key "ReturnData". "Data_Collection" must still be present for anything to
        /// run, and it is the entry cleared when clear is true; "returnData" is left as it is.
        /// </summary>
        private void GetReturnDataFrom(bool clear)
        {
            bool isStock = false;
            if (_sFormId == "STK_Inventory")
                isStock = true;

            List<string> ids = new List<string>();
            IListView listView = (IListView)View.GetView(billPageId);

            if (listView.Session != null && listView.Session.ContainsKey("Data_Collection"))
            {
                // A missing key or a wrong type at either level gives null here, which leads to no
                // ids and an early return.
                Dictionary<string, object> returnDataMap = listView.Session.ContainsKey("returnData") ? listView.Session["returnData"] as Dictionary<string, object> : null;
                Dictionary<string, ListSelectedRow> ReturnData = (returnDataMap != null && returnDataMap.ContainsKey("ReturnData")) ? returnDataMap["ReturnData"] as Dictionary<string, ListSelectedRow> : null;
                if (ReturnData != null && ReturnData.Count > 0)
                {
                    ListSelectedRow data;
                    foreach (string key in ReturnData.Keys)
                    {
                        data = ReturnData[key];
                        if (data.Selected && (data.PrimaryKeyValue != null && !string.IsNullOrWhiteSpace(data.PrimaryKeyValue)))
                        {
                            ids.Add(data.PrimaryKeyValue);
                            if (isStock)
                                listData.Add(data);
                        }
                    }
                }
                if (clear)
                    listView.Session["Data_Collection"] = null;

                if (ids.Count < 1)
                    return;

                _sourceId = string.Join(",", ids);

                _isFromBill = 1;

                _billFormMetaData = MetaDataServiceHelper.Load(this.Context, _sFormId, true) as FormMetadata;
                BindBillData();
            }
        }

        /// <summary>
        /// Puts the form into a fixed print state. New, save and exit stay enabled. Choosing
        /// another bill, the FEntityToBill row actions, the entry itself, the source form, rule and
        /// code-head fields, and the customer and assistant controls are all disabled.
        /// </summary>
        private void LockPrintInfo()
        {
            View.GetMainBarItem("tbNew").Enabled = true;
            View.GetMainBarItem("tbSave").Enabled = true;
            View.GetMainBarItem("tbChooseBill").Enabled = false;
            View.GetMainBarItem("tbExit").Enabled = true;
            View.GetBarItem("FEntityToBill", "tbButton").Enabled = false;
            View.GetBarItem("FEntityToBill", "tbDeleteRow").Enabled = false;
            View.GetBarItem("FEntityToBill", "tbBatchFill").Enabled = false;
            View.GetBarItem("FEntityToBill", "tbCreBarCodeSum").Enabled = false;
            View.GetBarItem("FEntityToBill", "tbCreBarCodeRow").Enabled = false;
            View.GetBarItem("FEntityToBill", "tbGetNewData").Enabled = false;
            View.GetBarItem("FEntityToBill", "tbDeleteList").Enabled = false;
            Entity entity = this.View.BusinessInfo.GetEntity("FEntityToBill");
            // Applied to the FEntityToBill entity as a whole, not to single fields.
            this.View.StyleManager.SetEnabled(entity, "", false);
            this.View.StyleManager.SetEnabled("FBillId", "FBillId", false);
            this.View.StyleManager.SetEnabled("FBarCodeRule", "FBarCodeRule", false);
            this.View.StyleManager.SetEnabled("FBILLCODEHEAD", "FBILLCODEHEAD", false);
            View.GetControl("FCustomer").Enabled = false;
            View.GetControl("FAssistantType").Enabled = false;
            View.GetControl("FAssistant").Enabled = false;
        }

        /// <summary>
        /// Builds the filter that limits which barcode rules can be chosen. Without _custRuleIds it
        /// selects the rules linked to the current source form in T_BD_BARCODERULETOBILL, with
        /// single quotes doubled so the form id stays inside the SQL literal. With _custRuleIds the
        /// list is inserted as given, so "5,8" gives "FID IN (5,8)". Both branches give non-empty
        /// text, so the result is always true.
        /// </summary>
        private bool GetBarCodeFilter(out string filter)
        {
            if (string.IsNullOrEmpty(_custRuleIds))
            {
                filter = string.Format(@"
            FID IN (SELECT DISTINCT FID from T_BD_BARCODERULETOBILL
                WHERE FBILLID = '{0}'
            )", (_sFormId ?? string.Empty).Replace("'", "''"));
            }
            else
            {
                filter = "FID IN (" + _custRuleIds + ")";
            }
            return !string.IsNullOrWhiteSpace(filter);
        }

        /// <summary>
        /// lSeq holds 1-based sequence numbers, so rowIndex - 1 is the 0-based row index; sequence
        /// 3 locks row index 2. Every field editor in the row is disabled and FBillCheckBox in that
        /// row is set to 0.
        /// </summary>
        private void SetBillRowLocked(List<int> lSeq)
        {
            EntryEntity entity = base.View.BusinessInfo.GetEntryEntity("FEntityToBill");
            foreach (int rowIndex in lSeq)
            {
                foreach (Field fieldItem in entity.Fields.ToList<Field>())
                {
                    Control control = (Control)base.View.GetFieldEditor(fieldItem.Key, rowIndex - 1);
                    control.Enabled = false;
                    base.View.Model.SetValue("FBillCheckBox", 0, rowIndex - 1);
                }
            }
            return;
        }


        /// <summary>
        /// Runs only when the form was not opened from the print list. It sets the source form when
        /// coming from a bill, then fills templates, merge option and rules from the user's last
        /// print settings.
        /// </summary>
        private void SetDefData()
        {
            #region 打印内容
            if (_isFromPrintList != 1)
            {
                if (_isFromBill == 1)
                {
                    this.Model.SetValue("FBillId", _sFormId);
                }

                // field is used only to read the current FBarCodeModel value, while fields holds
                // all four template fields that may be defaulted.
                Field field = View.BusinessInfo.GetField("FBarCodeModel");
                List<string> modelFieldKeys = new List<string>() {
                    "FBarCodeModel",
                    "FBarCodeBoxModel",
                    "FCenterBoxModel",
                    "FBigBoxModel"
                };
                List<Field> fields = View.BusinessInfo.GetFieldList().Where(p => modelFieldKeys.Contains(p.Key)).ToList();

                DynamicObject dObj = Model.DataObject;
                if (dObj != null)
                {
                    DynamicObject lastUseInfo = BarCodePrintServiceHelper.GetLastPrintTemplates(Context);

                    // Spaces are stripped so a blank value counts as empty. Templates are
                    // defaulted only when FBarCodeModel is empty and _noteTemplates has entries.
                    string dynamicCode = Convert.ToString(dObj[field.PropertyName]).Replace(" ", "");

                    if (dynamicCode == "" && _noteTemplates.Count > 0)
                    {
                        EnumItem firstModelItem = _noteTemplates.FirstOrDefault();
                        foreach (var modelField in fields)
                        {
                            string defModelId = string.Empty;
                            // Each template field starts from the first template. It switches to
                            // the last-used value only if that value still exists in
                            // _noteTemplates. For example, a last-used "T2" that is in the list is
                            // kept; an unknown one falls back to the first template.
                            if (firstModelItem != null)
                            {
                                defModelId = firstModelItem.Value;
                                if (lastUseInfo != null)
                                {
                                    string lastModelId = Convert.ToString(lastUseInfo[modelField.FieldName]);

                                    EnumItem lastModelItem = _noteTemplates.FirstOrDefault(p => p.Value.Equals(lastModelId));

                                    if (lastModelItem != null)
                                    {
                                        defModelId = lastModelItem.Value;
                                    }
                                }
                                this.Model.SetValue(modelField.Key, defModelId);
                            }
                        }
                    }

                    // FMERGEBILLDATA is stored as a number: any nonzero value gives true, and no
                    // last-use record gives false.
                    bool mergeBillData = lastUseInfo != null ? Convert.ToBoolean(Convert.ToInt32((lastUseInfo["FMERGEBILLDATA"]).ToString())) : false;
                    this.Model.SetValue("FMergeBillData", mergeBillData);
                    //从单据列表过来时不设置条码规则
                    if (_isFromBill != 1)
                    {
                        if (lastUseInfo != null && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(lastUseInfo["FBILLID"]))
                        {
                            this.Model.SetValue("FBILLID", Convert.ToString(lastUseInfo["FBILLID"]));
                        }
                        if (lastUseInfo != null && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(lastUseInfo["FBARCODERULE"]))
                        {
                            this.Model.SetValue("FBARCODERULE", Convert.ToString(lastUseInfo["FBARCODERULE"]));
                        }
                    }


                    // The centre-box and big-box rules are restored whatever _isFromBill is, and
                    // each only when its stored value is not empty.
                    if (lastUseInfo != null && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(lastUseInfo["FCENTREBOXRULE"]))
                    {
                        this.Model.SetValue("FCENTREBOXRULE", Convert.ToString(lastUseInfo["FCENTREBOXRULE"]));
                    }
                    if (lastUseInfo != null && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(lastUseInfo["FBIGBOXRULE"]))
                    {
                        this.Model.SetValue("FBIGBOXRULE", Convert.ToString(lastUseInfo["FBIGBOXRULE"]));
                    }
                    // The packing barcode rule is restored only when auto packing is on.
                    if (_isAutoPacking && (lastUseInfo != null && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(lastUseInfo["FBARCODEBOXRULE"])))
                    {
                        this.Model.SetValue("FBARCODEBOXRULE", Convert.ToString(lastUseInfo["FBARCODEBOXRULE"]));
                    }
                }


            }
            #endregion-end-打印内容
        }




        private string GetDefaultPrinter()
        {
            long userId = this.Context.UserId;
            long orgId = this.Context.CurrentOrganizationInfo.ID;
            string ipAddress = Context.IpAddress;
            if (!string.IsNullOrWhiteSpace(ipAddress))
            {
                System.Text.RegularExpressions.Regex digita = new System.Text.RegularExpressions.Regex(@"\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}");
                ipAddress = Convert.ToString(digita.Match(ipAddress));
            }
            string printer = BarCodePrintServiceHelper.GetDefaultPrinter(View.Context, userId, orgId, ipAddress, null);
            return printer;
        }

        /// <summary>
        /// Acts only when _isFromBill is 1. It checks, in order, the source form, the default rule
        /// and the source ids, and warns about only the first one missing. Next, auto packing needs
        /// a box rule and three-layer packing needs a centre-box rule. Only when all of these are
        /// present does SetBillData fill the entry.
        /// </summary>
        private void BindBillData()
        {
            if (_isFromBill == 1)
            {
                if (string.IsNullOrEmpty(_sFormId) || _sRuleId == 0 || string.IsNullOrEmpty(_sourceId))
                {
                    if (string.IsNullOrEmpty(_sFormId))
                    {
                        View.ShowWarnningMessage(ResManager.LoadKDString("请先录入源单单据名称！", "0011019000003164", SubSystemType.SCMC));
                    }
                    else if (_sRuleId == 0)
                    {
                        View.ShowWarnningMessage(ResManager.LoadKDString("请先录入默认条码规则！", "0011019000003092", SubSystemType.SCMC));
                    }
                    else if (string.IsNullOrEmpty(_sourceId))
                    {
                        View.ShowWarnningMessage(ResManager.LoadKDString("请先选择源单数据！", "0011019000003165", SubSystemType.SCMC));
                    }
                }
                else
                {
                    if (_isAutoPacking && _sBoxRuleId == 0)
                    {
                        View.ShowWarnningMessage(ResManager.LoadKDString("请先录入默认包装条码规则！", "58d194b2aae944ca", "APP_ISVPAAC2016062210550", new object[0]));
                    }
                    else if (_isThreePacking && _sCenterBoxRuleId == 0)
                    {
                        View.ShowWarnningMessage(ResManager.LoadKDString("当前为三层装箱，请先录入中包条码规则！", "821ceb6207164fb8", "APP_ISVPAAC2016062210550", new object[0]));
                    }
                    else
                    {
                        this.SetBillData(_sRuleId, _sFieldRuleId, -1);
                        // Lot generation follows the rule held in FBarCodeRule after SetBillData.
                        // When its FIsAutoGenerateLot flag is set, lots are generated into the
                        // FLOT field.
                        DynamicObject lotDefRule = this.Model.GetValue("FBarCodeRule") as DynamicObject;
                        if (Convert.ToBoolean(lotDefRule["FIsAutoGenerateLot"]))
                        {
                            GetFlotBill(this.Context, this.View, "FLOT");
                        }
                    }
                }
            }
        }
#endregion-end-



    }
}
