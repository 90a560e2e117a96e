/*
 * Handles the form events of a weighing and bar code printing bill: field changes, lookup (F7)
 * selection, base data typed by number, saving, button clicks and client callbacks. Field changes
 * keep shared fields such as the rule ids, source form and source key in step with the model. They
 * clear the grids FEntityToBill and FEntityToBar whenever a header rule changes, and they reload
 * the print template combos. A source bill comes either from a number typed into FSrcBillNo or
 * from rows picked in the child page billPageId; both paths set _sourceId and _isFromBill and then
 * call BindBillData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.ServiceHelper;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    public partial class BarCodeWeighingPrintEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// Reacts to one field change, choosing the case by the upper-cased field key. Several
        /// cases return early after an error message, and those returns also skip the
        /// base.DataChanged call at the end.
        /// </summary>
        public override void DataChanged(DataChangedEventArgs e)
        {
            // Both grid row counts are read once, before any case runs; only the two default
            // template cases use them.
            int iRule = this.View.Model.GetEntryRowCount("FEntityToBill");
            int iRule1 = this.View.Model.GetEntryRowCount("FEntityToBar");
            switch (e.Field.Key.ToUpperInvariant())
            {
                case "FCUSTOMER":
                    // The template list follows the customer only while FTempRadioGroup is "1";
                    // for any other value a customer change leaves the templates as they are.
                    string sType = this.Model.GetValue("FTempRadioGroup").ToString();
                    if (sType.Equals("1"))
                    {
                        int iNewCustomerId = 0;
                        if (e.NewValue != null)
                        {
                            // A cleared customer gives id 0, which is still passed to the customer
                            // lookup below.
                            iNewCustomerId = Convert.ToInt32(e.NewValue);
                        }
                        int iCustomerId = iNewCustomerId;
                        var templates = BarCodeCommonServiceHelper
                            .GetValidNoteTemplatesByBillId_Customer(this.Context, "BD_BarCodePrint", iCustomerId);
                        // When the lookup returns null or an empty list, the list falls back to
                        // all valid templates of BD_BarCodePrint.
                        if (templates == null || templates.Count == 0)
                        {
                            templates = BarCodeCommonServiceHelper.GetValidNoteTemplatesByBillId(this.View.Context,
                                "BD_BarCodePrint");
                        }
                        // The new list is stored in _noteTemplates, then the three combo helpers
                        // reload the print templates in the order SetComboField, SetComboItems,
                        // SetComboValue.
                        _noteTemplates = templates;

                        //重新加载打印模板

                        SetComboField();

                        SetComboItems();

                        SetComboValue();
                    }
                    break;
                case "FASSISTANT":
                    // Same flow as the customer case, but driven by FASSISTANT while
                    // FTempRadioGroup is "2". The value is passed as a string, so a cleared field
                    // becomes an empty string rather than 0.
                    string sType1 = this.Model.GetValue("FTempRadioGroup").ToString();
                    if (sType1.Equals("2"))
                    {
                        string iNewCustomerId = "";
                        if (e.NewValue != null)
                        {
                            iNewCustomerId = Convert.ToString(e.NewValue);
                        }
                        string iCustomerId = iNewCustomerId;
                        var templates = BarCodeCommonServiceHelper.GetValidNoteTemplatesByBillId_Assist(this.Context,
                            "BD_BarCodePrint", iCustomerId);
                        if (templates == null || templates.Count == 0)
                        {
                            templates = BarCodeCommonServiceHelper.GetValidNoteTemplatesByBillId(this.View.Context,
                                "BD_BarCodePrint");
                        }
                        _noteTemplates = templates;

                        //重新加载打印模板

                        SetComboField();

                        SetComboItems();

                        SetComboValue();
                    }
                    break;
                case "FTEMPRADIOGROUP"://更改单证
                    // ControlTempRadio runs first. The template list is then reset to the full set
                    // of valid BD_BarCodePrint templates, dropping any list tied to a customer or
                    // to FASSISTANT.
                    ControlTempRadio();

                    _noteTemplates = BarCodeCommonServiceHelper.GetValidNoteTemplatesByBillId(this.View.Context, "BD_BarCodePrint");

                    //重新加载打印模板

                    SetComboField();

                    SetComboItems();

                    SetComboValue();
                    break;
                case "FBARCODEBOXRULE"://包装条码规则
                    // A cleared box rule stores 0, and while FAutoPacking is on, 0 makes the
                    // FSRCBILLNO case refuse a source bill.
                    _sBoxRuleId = e.NewValue == null ? 0 : Convert.ToInt32(e.NewValue);

                    // Rows built under the previous rule are discarded from both grids, so the
                    // source bill has to be loaded again.
                    this.View.Model.DeleteEntryData("FEntityToBill");
                    this.View.Model.DeleteEntryData("FEntityToBar");

                    break;
                case "FBARCODEFIELDRULE"://字段条码规则
                    // The header field rule is kept for comparison in the FBARCODEFIELDRULETOBILL
                    // case; changing it also empties both grids.
                    _sFieldRuleId = e.NewValue == null ? 0 : Convert.ToInt32(e.NewValue);

                    this.View.Model.DeleteEntryData("FEntityToBill");
                    this.View.Model.DeleteEntryData("FEntityToBar");

                    break;
                case "FBARCODERULE"://默认条码规则
                    // _sRuleId is the default rule. A value of 0 blocks entry of FSrcBillNo, and a
                    // row rule equal to it does not rebuild the row in FBARCODERULETOBILL.
                    _sRuleId = e.NewValue == null ? 0 : Convert.ToInt32(e.NewValue);

                    this.View.Model.DeleteEntryData("FEntityToBill");
                    this.View.Model.DeleteEntryData("FEntityToBar");

                    break;
                case "FBARCODEMODEL"://默认条码打印模板
                    // The new default template overwrites FBARCODEMODELToBill on every
                    // FEntityToBill row, whatever the row held before.
                    if (iRule > 0)
                    {
                        //1.单据体1已填，填充单据体1所有现存行
                        for (int i = 0; i < iRule; i++)
                        {
                            this.View.Model.SetValue("FBARCODEMODELToBill", e.NewValue, i);
                        }
                    }
                    if (iRule1 > 0)
                    {
                        //2.单据体2已填，填充单据体2所有现存行对应的行
                        for (int i = 0; i < iRule1; i++)
                        {
                            // On FEntityToBar only blank cells take the default, so a template
                            // already chosen for a bar code row is kept.
                            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.View.Model.GetValue("FBarCodeModelToBar", i)))
                            {
                                this.View.Model.SetValue("FBarCodeModelToBar", e.NewValue, i);
                            }
                        }
                    }
                    break;
                case "FBARCODECUSTMODEL"://默认客户条码打印模板
                    if (iRule > 0)
                    {
                        //1.单据体1已填，填充单据体1所有现存行
                        for (int i = 0; i < iRule; i++)
                        {
                            // Same rule as the default template case, applied to the customer
                            // template columns: every FEntityToBill row is overwritten, and only
                            // blank FEntityToBar cells are filled.
                            this.View.Model.SetValue("FBarCodeCustModelToBill", e.NewValue, i);
                        }
                    }
                    if (iRule1 > 0)
                    {
                        //2.单据体2已填，填充单据体2所有现存行对应的行
                        for (int i = 0; i < iRule1; i++)
                        {
                            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.View.Model.GetValue("FBarCodeCustModelToBar", i)))
                            {
                                this.View.Model.SetValue("FBarCodeCustModelToBar", e.NewValue, i);
                            }
                        }
                    }
                    break;
                case "FBARCODERULETOBILL":
                    // A cleared row rule changes nothing.
                    if (e.NewValue == null)
                    {
                        break;
                    }

                    int iNewValue = Convert.ToInt32(e.NewValue);

                    DynamicObject dynamicObject = View.Model.GetValue("FBARCODEFIELDRULEToBill", e.Row) as DynamicObject; //单据体
                    // Only a positive rule that differs from the default _sRuleId rebuilds the
                    // row. SetBillData gets the new rule, the row's field rule id (0 when that
                    // cell is empty) and the row index. Example: with _sRuleId 5, choosing 5 does
                    // nothing, while choosing 7 calls SetBillData(7, fieldRuleId, row).
                    if (iNewValue > 0 && iNewValue != _sRuleId)
                    {
                        SetBillData(iNewValue, dynamicObject == null ? 0 : Convert.ToInt32(dynamicObject["Id"]), e.Row);
                    }

                    break;
                case "FBARCODEFIELDRULETOBILL"://字段条码规则
                    if (e.NewValue == null)
                    {
                        break;
                    }
                    int iNewValue1 = Convert.ToInt32(e.NewValue);

                    DynamicObject dynamicObject1 = View.Model.GetValue("FBARCODERULEToBill", e.Row) as DynamicObject; //单据体

                    // Unlike the rule case, the row needs both values here. Without a row bar code
                    // rule nothing is rebuilt, and a field rule equal to the header _sFieldRuleId
                    // is ignored.
                    if (dynamicObject1 != null && iNewValue1 > 0 && iNewValue1 != _sFieldRuleId)
                    {
                        SetBillData(Convert.ToInt32(dynamicObject1["Id"]), iNewValue1, e.Row);
                    }

                    break;
                case "FPRINTADDRESS":
                    var address = Convert.ToString(e.NewValue);
                    // Empty addresses are not saved. The second argument picks the address that
                    // SavePrintAddress stores: null for the print address, "1" for the box
                    // address, "2" for the customer address.
                    if (!string.IsNullOrEmpty(address))
                    {
                        SavePrintAddress(address, null);
                    }
                    break;
                case "FBOXPRINTADDRESS":
                    var boxAddress = Convert.ToString(e.NewValue);
                    if (!string.IsNullOrEmpty(boxAddress))
                    {
                        SavePrintAddress(boxAddress, "1");
                    }
                    break;
                case "FCUSTPRINTADDRESS":
                    var custAddress = Convert.ToString(e.NewValue);
                    if (!string.IsNullOrEmpty(custAddress))
                    {
                        SavePrintAddress(custAddress, "2");
                    }
                    break;
                case "FWEIGHQTY":
                    var qtyObj = e.NewValue;
                    var qty = Convert.ToDecimal(qtyObj);
                    var tareObj = this.Model.GetValue("FTare");
                    // A blank tare converts to 0, so any gross weight of 0 or less is then
                    // rejected.
                    var tare = Convert.ToDecimal(tareObj);
                    // The gross weight is shown in red in FLblWeighQty before it is checked, so
                    // the label also shows a value that is then rejected.
                    this.View.GetControl("FLblWeighQty").SetCustomPropertyValue("forecolor", "#FF0000");
                    this.View.GetControl("FLblWeighQty").Text = Convert.ToString(qty);
                    // A negative weight only shows a message and keeps the value. A weight at or
                    // below the tare is reset to 0. Example: with tare 2.5, a weight of 2.5 shows
                    // the error and sets FWeighQty to 0.
                    if (qty < 0)
                    {
                        this.View.ShowErrMessage(ResManager.LoadKDString("毛重不可小于0", "699188269cf2442a", "APP_ISVPAAC2016062210550"),
                            "");
                        return;
                    }
                    if (qty <= tare)
                    {
                        this.View.ShowErrMessage(ResManager.LoadKDString("毛重不可小于等于皮重", "fede2823558d42c7", "APP_ISVPAAC2016062210550"),
                            "");
                        this.Model.SetValue("FWeighQty", 0);
                        return;
                    }
                    break;
                case "FTARE":
                    var tareNewObj = e.NewValue;
                    var tareNew = Convert.ToDecimal(tareNewObj);

                    // The tare is shown in blue in FLblTare. A negative tare is reported but not
                    // cleared, and the current gross weight is not checked again here.
                    this.View.GetControl("FLblTare").SetCustomPropertyValue("forecolor", "#0000FF");
                    this.View.GetControl("FLblTare").Text = Convert.ToString(tareNew);
                    if (tareNew < 0)
                    {
                        this.View.ShowErrMessage(ResManager.LoadKDString("皮重不可小于0", "46b91e840b1145ed", "APP_ISVPAAC2016062210550"),
                            "");
                        return;
                    }
                    break;
                case "FCARTONSIZE":
                    var cartonSizeObj = e.NewValue;
                    var cartonSize = Convert.ToDecimal(cartonSizeObj);
                    // A negative carton size is reported, but the value stays in the model.
                    if (cartonSize < 0)
                    {
                        this.View.ShowErrMessage(ResManager.LoadKDString("装箱件数不可小于0", "356efc840f7149be", "APP_ISVPAAC2016062210550"),
                            "");
                        return;
                    }
                    break;
                case "FSRCBILLNO":
                    // A second source bill cannot be added: once FEntityToBill has rows, any
                    // change to FSrcBillNo only shows a warning.
                    int rowCount = this.View.Model.GetEntryRowCount("FEntityToBill");
                    if (rowCount > 0)
                    {
                        this.View.ShowWarnningMessage(ResManager.LoadKDString("暂不支持追加选单!", "0011019000003945",
                             SubSystemType.MFG));
                        return;
                    }
                    else
                    {
                        // The lookup runs only when a number is entered into an empty field. Each
                        // reset of FSrcBillNo below fires this case again with a non-empty old
                        // value, so those resets do not loop back into the lookup.
                        if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(e.OldValue))
                        {
                            string sBillNo = e.NewValue as string;

                            // When _isShowResult is 1, the number is accepted without loading
                            // anything.
                            if (_isShowResult == 1)
                            {
                                break;
                            }

                            // Three preconditions, each of which clears FSrcBillNo when it fails:
                            // a source form id, a default rule, and a box rule while automatic
                            // packing is on.
                            if (String.IsNullOrEmpty(_sFormId))
                            {
                                this.View.ShowWarnningMessage(ResManager.LoadKDString("请先录入源业务对象！", "0011019000003167",
                                    SubSystemType.MFG));
                                this.Model.SetValue("FSrcBillNo", null);
                                return;
                            }

                            if (_sRuleId == 0)
                            {
                                this.View.ShowWarnningMessage(ResManager.LoadKDString("请先录入默认条码规则！", "0011019000003092",
                                    SubSystemType.MFG));
                                this.Model.SetValue("FSrcBillNo", null);
                                return;
                            }

                            if (_isAutoPacking && _sBoxRuleId == 0)
                            {
                                this.View.ShowWarnningMessage(ResManager.LoadKDString("请先录入默认包装条码规则！",
                                    "58d194b2aae944ca", "APP_ISVPAAC2016062210550"));
                                this.Model.SetValue("FSrcBillNo", null);
                                return;
                            }

                            // The source form metadata is loaded into the shared _billFormMetaData
                            // field, and its bill number field gives the key used in the filter.
                            _billFormMetaData = MetaDataServiceHelper.Load(this.Context, _sFormId, true) as FormMetadata;

                            //构造查询过滤
                            Field idField = _billFormMetaData.BusinessInfo.GetBillNoField();

                            // Single quotes are doubled so the number stays inside the quoted
                            // literal of the header filter; A'1 becomes A''1, giving a filter of
                            // the form key = 'A''1'.
                            sBillNo = sBillNo.Replace("'", "''");

                            string sFilterStrings = string.Format("{0} = '{1}' ", idField.Key, sBillNo);
                            OQLFilter filter = OQLFilter.CreateHeadEntityFilter(sFilterStrings);

                            var bill =
                                BusinessDataServiceHelper.Load(this.Context, _sFormId, null, filter).FirstOrDefault();
                            if (bill == null)
                            {
                                // When no bill matches, the doubling is undone only for the
                                // message. The number is then cleared and both grids are emptied.
                                sBillNo = sBillNo.Replace("''", "'");

                                this.View.ShowNotificationMessage(
                                    string.Format(
                                        ResManager.LoadKDString("当前源单不存在【{0}】，请检查！", "59621fae77b4492e", "APP_ISVPAAC2016062210550"),
                                        sBillNo));
                                this.Model.SetValue("FSrcBillNo", null);
                                this.View.Model.DeleteEntryData("FEntityToBill");

                                this.View.Model.DeleteEntryData("FEntityToBar");
                                return;
                            }

                            // Only the first matching bill is used. Its primary key goes into
                            // _sourceId as plain text, while the list selection methods below
                            // store a quoted, comma-separated list.
                            _sourceId = OrmUtils.GetPrimaryKeyValue(bill, true).ToString();
                            // listData is reset and _isFromBill is set to 1 before any binding, so
                            // later steps work from this bill.
                            listData = null;
                            _isFromBill = 1;
                            // While the form is loading (isOnLoad), the bill is only recorded and
                            // BindBillData is not called.
                            if (!isOnLoad)
                            {                                
                                BindBillData();
                            }
                        }
                    }
                    break;
                case "FAUTOPACKING":
                    // Cached so the FSRCBILLNO check can require a box rule without reading the
                    // model.
                    _isAutoPacking = Convert.ToBoolean(e.NewValue);
                    break;
            }
            base.DataChanged(e);
            return;
        }

        /// <summary>
        /// Adjusts a lookup before its list opens. The two header rule lookups get an extra filter
        /// from GetBarCodeFilter, joined with AND to any filter already set. The source bill and
        /// scan config fields open their own forms instead.
        /// </summary>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            string filter;
            switch (e.FieldKey.ToUpper())
            {
                case "FBARCODERULE":
                    if (GetBarCodeFilter(out filter))
                    {
                        if (String.IsNullOrEmpty(e.ListFilterParameter.Filter))
                        {
                            e.ListFilterParameter.Filter = filter;
                        }
                        else
                        {
                            e.ListFilterParameter.Filter += " AND " + filter;
                        }
                    }
                    break;
                case "FBARCODEBOXRULE":
                    if (GetBarCodeFilter(out filter))
                    {
                        if (String.IsNullOrEmpty(e.ListFilterParameter.Filter))
                        {
                            e.ListFilterParameter.Filter = filter;
                        }
                        else
                        {
                            e.ListFilterParameter.Filter += " AND " + filter;
                        }
                    }
                    break;
                case "FSRCBILLNO":
                    int rowCount = this.View.Model.GetEntryRowCount("FEntityToBill");
                    if (rowCount > 0)
                    {
                        this.View.ShowWarnningMessage(ResManager.LoadKDString("暂不支持追加选单!", "0011019000003945",
                            SubSystemType.MFG));
                        return;
                    }
                    else
                    {
                        // With no rows yet, OpenBarCodeGetBill opens the source bill selection.
                        OpenBarCodeGetBill();
                    }
                    break;
                case "FSCANCONFIG":
                    // Opening the scan configuration form is followed at once by SetDefRuleId and
                    // the clearing of both grids, so rows built under earlier settings are
                    // dropped.
                    ShowScanConfigForm();
                    SetDefRuleId();
                    this.View.Model.DeleteEntryData("FEntityToBill");
                    this.View.Model.DeleteEntryData("FEntityToBar");
                    break;
                default:
                    break;
            }

            base.BeforeF7Select(e);
        }

        /// <summary>
        /// Applies the same GetBarCodeFilter restriction when a bar code rule is typed by number
        /// instead of picked. Unlike BeforeF7Select, FBARCODEBOXRULE gets no filter here.
        /// </summary>
        public override void BeforeSetItemValueByNumber(BeforeSetItemValueByNumberArgs e)
        {
            string filter;
            switch (e.BaseDataFieldKey.ToUpper())
            {
                case "FBARCODERULE":
                    if (GetBarCodeFilter(out filter))
                    {
                        if (String.IsNullOrEmpty(e.Filter))
                        {
                            e.Filter = filter;
                        }
                        else
                        {
                            e.Filter += " AND " + filter;
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        public override void AfterSave(AfterSaveEventArgs e)
        {
            // The FBILLCODEHEAD panel is redrawn once the save completes, before the base handler
            // runs.
            this.View.UpdateView("FBILLCODEHEAD");//更新基本单据头
            base.AfterSave(e);
        }

        public override void ButtonClick(ButtonClickEventArgs e)
        {
            // The base handler runs first. Each printer button sends SelectPrinterExt with its own
            // index, 0, 1 or 2, and the SELECTPRINTER case maps RetType 0, 1 and 2 to the matching
            // address field.
            base.ButtonClick(e);
            switch (e.Key.ToUpperInvariant())
            {
                case "FBTNSELECTPRINTER":
                    JSONArray parm = new JSONArray();
                    parm.Add(0);
                    this.View.AddAction("SelectPrinterExt", parm);
                    break;
                case "FBTNSELECTPRINTER1":
                    JSONArray parm1 = new JSONArray();
                    parm1.Add(1);
                    this.View.AddAction("SelectPrinterExt", parm1);
                    break;
                case "FBTNSELECTPRINTER2":
                    JSONArray parm2 = new JSONArray();
                    parm2.Add(2);
                    this.View.AddAction("SelectPrinterExt", parm2);
                    break;
                case "FBTNWEIGHTING":
                    this.CreateAndPrintAfterWeigh();
                    break;
            }
        }

        /// <summary>
        /// Handles callbacks from the client and from the child list page opened as billPageId.
        /// </summary>
        public override void CustomEvents(CustomEventsArgs e)
        {
            base.CustomEvents(e);
            switch (e.EventName.ToUpper())
            {
                // Both return events read the selection and then close the child page. The session
                // variant also empties its Data_Collection cache.
                case "RETURNANDCLEARDATACOLLECTION":
                    GetReturnDataFromSession(true);
                    View.GetView(billPageId).Close();
                    break;
                case "RETURNDETAILDATA":
                    GetReturnData();
                    View.GetView(billPageId).Close();
                    break;
                case "CLOSEWINDOWBYDETAIL":
                    View.GetView(billPageId).Close();
                    break;
                case "SELECTPRINTER":
                    // The payload is parsed twice: the outer object holds RetType and a Data
                    // string, which is parsed as JSON in turn. A Data value of "{}" is ignored.
                    JSONObject jsonObj = JSONObject.Parse(e.EventArgs);
                    if (jsonObj == null)
                        break;
                    string dataTxt = jsonObj.GetValue("Data", "{}");
                    string retType = jsonObj.GetValue("RetType", "");
                    if (dataTxt != "{}")
                    {
                        JSONObject data = JSONObject.Parse(dataTxt);
                        if (data == null)
                            break;
                        if (data.GetValue<bool>("Selected", false))
                        {
                            String strPrinterName = data.GetValue("PrinterName", "");

                            // The printer name goes to the field chosen by RetType, and any other
                            // RetType drops it. Setting the field leads to the matching
                            // DataChanged case, where SavePrintAddress stores the name.
                            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(retType) && retType.Equals("0"))
                                this.Model.SetValue("FPrintAddress", strPrinterName);
                            else if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(retType) && retType.Equals("1"))
                                this.Model.SetValue("FBoxPrintAddress", strPrinterName);
                            else if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(retType) && retType.Equals("2"))
                                this.Model.SetValue("FCustPrintAddress", strPrinterName);

                        }
                        else
                        {
                            // When no printer was selected, a non-blank Message is shown as an
                            // error, and a blank one is ignored.
                            string msg = data.GetValue<string>("Message", "");
                            if (string.IsNullOrWhiteSpace(msg)) break;

                            View.ShowErrMessage(msg, "");
                        }
                    }
                    break;
                case "CLIENTPORTLIST":
                    SetPortList(e.EventArgs);
                    break;
                case "DATARECEIVED":
                    DataReceived(e.EventArgs);
                    break;
                case "OPENRESULTSUCCESS":
                    // The default scale is updated before OpenResultSuccess runs.
                    UpdateDefaultElectronicScale();//更新默认电子秤
                    OpenResultSuccess();
                    break;
                case "OPENRESULTFAIL":
                    OpenResultFail(e.EventArgs);
                    break;
            }
        }

        /// <summary>
        /// Collects the primary keys of the selected rows in the child list page, skipping blank
        /// keys, and loads those bills. Example: keys 101 and 102 give _sourceId '101','102'. With
        /// no usable key, nothing changes.
        /// </summary>
        private void GetReturnData()
        {
            List<string> sBarids = new List<string>();
            foreach (var item in ((IListView)View.GetView(billPageId)).SelectedRowsInfo)
            {
                if (item.Selected && item.PrimaryKeyValue != null && !string.IsNullOrWhiteSpace(item.PrimaryKeyValue))
                {
                    sBarids.Add(item.PrimaryKeyValue);
                }
            }
            if (sBarids.Count < 1)
            {
                return;
            }
            _sourceId = "'" + string.Join("','", sBarids) + "'";
            _isFromBill = 1;
            // The metadata for _sFormId is loaded here as well, since BindBillData follows
            // directly.
            _billFormMetaData = MetaDataServiceHelper.Load(this.Context, _sFormId, true) as FormMetadata;
            BindBillData();
        }

        /// <summary>
        /// Works like GetReturnData, but reads the saved selection from the Data_Collection entry
        /// of the child page session, a dictionary of ListSelectedRow objects.
        /// </summary>
        private void GetReturnDataFromSession(bool clearSessionData)
        {
            List<string> ids = new List<string>();
            var pageWin = View.GetView(billPageId);
            if (pageWin.Session != null && pageWin.Session.ContainsKey("Data_Collection"))
            {
                var cache = pageWin.Session["Data_Collection"] as Dictionary<string, ListSelectedRow>;
                if (cache != null && cache.Count > 0)
                {
                    ListSelectedRow lsr;
                    foreach (var key in cache.Keys)
                    {
                        lsr = cache[key];
                        if (lsr.Selected && lsr.PrimaryKeyValue != null && !string.IsNullOrWhiteSpace(lsr.PrimaryKeyValue))
                        {
                            ids.Add(lsr.PrimaryKeyValue);
                        }
                    }
                }
                // The cache is cleared when asked, even if no usable key was found, and only after
                // the keys have been copied into ids.
                if (clearSessionData)
                {
                    pageWin.Session["Data_Collection"] = null;
                }
                // With no keys, _sourceId keeps its old value and nothing is bound.
                if (ids.Count < 1)
                {
                    return;
                }
                _sourceId = "'" + string.Join("','", ids) + "'";
                _isFromBill = 1;
                _billFormMetaData = MetaDataServiceHelper.Load(this.Context, _sFormId, true) as FormMetadata;
                BindBillData();
            }
        }
    }
}
