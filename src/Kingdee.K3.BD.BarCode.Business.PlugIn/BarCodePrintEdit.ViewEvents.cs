/*
 * Handles the view events of the barcode print bill: field changes, lookup filtering for barcode
 * rules, refresh after save, the printer-selection button and custom events sent back from the
 * client or child list pages. DataChanged is the hub. Changing the template radio group, the
 * customer or the assistant field reloads _noteTemplates and then reapplies the combo fields,
 * items and values in that order. Changing the bill type or any header rule clears both entry
 * grids. Quantity and packing fields cascade into the create-number recalculations. Each
 * overridden handler logs any exception through UNWLogger with its message and stack trace, then
 * rethrows it.
 */
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ElementService;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.App.Core;
using Kingdee.K3.BD.BarCode.Core.DataModel.Service;
using Kingdee.K3.BD.BarCode.Core.Formula;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using Kingdee.K3.BD.BarCode.ServiceHelper.MsgHeader;
using Kingdee.K3.BD.NewCode.Core;
using Kingdee.K3.BD.NewCode.Core.Utils;
using Kingdee.K3.BD.NewCode.Extension;
using Kingdee.K3.Core;
using Kingdee.K3.SCM.App.Core;
using Kingdee.K3.SCM.App.Stock.Report;
using Kingdee.K3.SCM.ServiceHelper;
using System;
using System.Data;
using System.Linq;
using System.Web;
using RuleType = Kingdee.K3.BD.BarCode.Core.BarCodeExplainTypeEnum;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    public partial class BarCodePrintEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// Makes every template combo hold a value found in _noteTemplates (compared
        /// case-insensitively), falling back to the first template's EnumId. For example, with
        /// templates A and B and FBarCodeModel set to C, FBarCodeModel becomes A. Afterwards each
        /// FEntityToBar row whose FBarCodeModelToBar is not a known template takes the header
        /// FBarCodeModel value.
        /// </summary>
        private void SetComboValue()
        {
            // The row count and the four header values are read before any SetValue below, so each
            // check compares against the value the field had on entry.
            int count = this.View.Model.GetEntryRowCount("FEntityToBar");
            string model = Convert.ToString(this.View.Model.GetValue("FBarCodeModel"));
            string boxmodel = Convert.ToString(this.View.Model.GetValue("FBarCodeBoxModel"));
            string cboxmodel = Convert.ToString(this.View.Model.GetValue("FCenterBoxModel"));
            string bboxmodel = Convert.ToString(this.View.Model.GetValue("FBigBoxModel"));
            if (_noteTemplates.Count() > 0)
            {
                // Only the first template is used as the fallback. The four header combos are
                // checked independently, so any of them that already holds a valid template keeps
                // it.
                var enumItem = _noteTemplates.FirstOrDefault();
                if (enumItem != null)
                {
                    var noteTemplate = enumItem.EnumId;

                    var count1 = _noteTemplates.Where(p => p.EnumId.EqualsIgnoreCase(model)).ToList().Count();
                    if (count1 == 0)
                    {
                        this.View.Model.SetValue("FBarCodeModel", noteTemplate);
                    }
                    var count2 = _noteTemplates.Where(p => p.EnumId.EqualsIgnoreCase(boxmodel)).ToList().Count();
                    if (count2 == 0)
                    {
                        this.View.Model.SetValue("FBarCodeBoxModel", noteTemplate);
                    }
                    var count3 = _noteTemplates.Where(p => p.EnumId.EqualsIgnoreCase(cboxmodel)).ToList().Count();
                    if (count3 == 0)
                    {
                        this.View.Model.SetValue("FCenterBoxModel", noteTemplate);
                    }
                    var count4 = _noteTemplates.Where(p => p.EnumId.EqualsIgnoreCase(bboxmodel)).ToList().Count();
                    if (count4 == 0)
                    {
                        this.View.Model.SetValue("FBigBoxModel", noteTemplate);
                    }
                }
            }
            // The row pass runs even when _noteTemplates is empty. In that case every row fails
            // the lookup and is overwritten with the header value.
            if (count > 0)
            {
                for (var i = 0; i < count; i++)
                {
                    var modeltobar = Convert.ToString(this.View.Model.GetValue("FBarCodeModelToBar", i));
                    var count5 = _noteTemplates.Where(p => p.EnumId.EqualsIgnoreCase(modeltobar)).ToList().Count();
                    if (count5 == 0)
                    {
                        // FBarCodeModel is read again here, not taken from the local captured
                        // earlier, so rows receive the header value after it may have been reset
                        // above.
                        this.View.Model.SetValue("FBarCodeModelToBar", this.View.Model.GetValue("FBarCodeModel"), i);
                    }
                }
            }
        }

        /// <summary>
        /// Dispatches on the changed field's key. Some branches reload template lists, some clear
        /// the generated entries, and some recompute box and create counts for the changed row. The
        /// base handler runs only after the plug-in's own handling succeeds.
        /// </summary>
        public override void DataChanged(DataChangedEventArgs e)
        {
            try
            {
                // Both entry row counts are captured before the switch. Only the FBARCODEMODEL
                // branch uses them.
                var billRowCount = this.View.Model.GetEntryRowCount("FEntityToBill");
                var barRowCount = this.View.Model.GetEntryRowCount("FEntityToBar");
                switch (e.Field.Key.ToUpperInvariant())
                {
                    case "FCUSTOMER":
                        // The customer change matters only while the template radio group is "1".
                        // Otherwise templates stay as they are.
                        var srRadio = (this.Model.GetValue("FTempRadioGroup")).ToString();
                        if (srRadio.Equals("1"))
                        {
                            // A cleared customer gives id 0. Customer rule ids are then reset, but
                            // templates are still looked up with id 0 and fall back to the general
                            // list if none come back.
                            long id = e.NewValue == null ? 0 : Convert.ToInt64(e.NewValue);

                            if (id == 0)
                            {
                                _custRuleIds = string.Empty;
                            }
                            // Customer-specific templates are preferred. An empty or null result
                            // falls back to all valid templates of BD_BarCodePrint, so the combos
                            // are never left without a source.
                            _noteTemplates = BarCodeCommonServiceHelper.GetValidNoteTemplatesByBillId_Customer(base.Context, "BD_BarCodePrint", id);
                            if (_noteTemplates == null || _noteTemplates.Count == 0)
                            {
                                _noteTemplates = BarCodeCommonServiceHelper.GetValidNoteTemplatesByBillId(View.Context, "BD_BarCodePrint");
                            }

                            // The field, then the items, then the value correction run in this
                            // order. SetComboValue checks the current selections against the
                            // freshly loaded _noteTemplates.
                            SetComboField();
                            SetComboItems();
                            SetComboValue();
                            // The template lookup used e.NewValue, but the customer rule is set
                            // from the reloaded customer object's msterID, passing 0 when no
                            // customer is selected.
                            var customer = this.Model.GetValue(e.Field) as DynamicObject;
                            SetCustRule(customer == null ? 0 : customer.Get<long>("msterID"));
                        }
                        break;

                    case "FASSISTANT":
                        // Assistant-based templates apply only while the radio group is "2". A
                        // cleared assistant is passed as an empty string.
                        var assiRadio = (this.Model.GetValue("FTempRadioGroup")).ToString();
                        if (assiRadio.Equals("2"))
                        {
                            String str = e.NewValue == null ? "" : Convert.ToString(e.NewValue);
                            
                            _noteTemplates = BarCodeCommonServiceHelper.GetValidNoteTemplatesByBillId_Assist(base.Context, "BD_BarCodePrint", str);
                            if (_noteTemplates == null || _noteTemplates.Count == 0)
                            {
                                _noteTemplates = BarCodeCommonServiceHelper.GetValidNoteTemplatesByBillId(View.Context, "BD_BarCodePrint");
                            }

                            SetComboField();
                            SetComboItems();
                            SetComboValue();
                        }
                        break;
                    // Switching the radio mode drops customer rule ids and always starts again
                    // from the general template list, whatever customer or assistant is entered.
                    case "FTEMPRADIOGROUP":
                        _custRuleIds = string.Empty;
                        this.ControlTempRadio();
                        _noteTemplates = BarCodeCommonServiceHelper.GetValidNoteTemplatesByBillId(View.Context, "BD_BarCodePrint");
                        SetComboField();
                        SetComboItems();
                        SetComboValue();
                        break;
                    case "FBILLID":
                        // Stores the new bill form id, then derives the default rule and the
                        // auto-packing setting. The existing bill and barcode rows are cleared
                        // because they were generated for the previous bill type.
                        this._sFormId = e.NewValue == null ? "" : e.NewValue.ToString();
                        this.SetDefRuleId();
                        this.IsAutoPacking();
                        //清除单据体和条码明细中的所有数据
                        this.View.Model.DeleteEntryData("FEntityToBill");
                        this.View.Model.DeleteEntryData("FEntityToBar");
                        break;
                    case "FBARCODEBOXRULE":
                        // Each header rule branch stores the new id (0 when cleared) in its field
                        // and clears both entries, so no row keeps data built under an old rule.
                        this._sBoxRuleId = e.NewValue == null ? 0 : Convert.ToInt64(e.NewValue);
                        //清除单据体和条码明细中的所有数据
                        this.View.Model.DeleteEntryData("FEntityToBill");
                        this.View.Model.DeleteEntryData("FEntityToBar");
                        break;
                    case "FBARCODEFIELDRULE":
                        this._sFieldRuleId = e.NewValue == null ? 0 : Convert.ToInt64(e.NewValue);
                        //清除单据体和条码明细中的所有数据
                        this.View.Model.DeleteEntryData("FEntityToBill");
                        this.View.Model.DeleteEntryData("FEntityToBar");
                        break;
                    case "FBIGBOXRULE":
                        this._sBigBoxRuleId = e.NewValue == null ? 0 : Convert.ToInt64(e.NewValue);
                        //清除单据体和条码明细中的所有数据
                        this.View.Model.DeleteEntryData("FEntityToBill");
                        this.View.Model.DeleteEntryData("FEntityToBar");
                        break;
                    case "FCENTREBOXRULE":
                        this._sCenterBoxRuleId = e.NewValue == null ? 0 : Convert.ToInt64(e.NewValue);
                        //清除单据体和条码明细中的所有数据
                        this.View.Model.DeleteEntryData("FEntityToBill");
                        this.View.Model.DeleteEntryData("FEntityToBar");
                        break;
                    case "FBARCODERULE":
                        this._sRuleId = e.NewValue == null ? 0 : Convert.ToInt64(e.NewValue);
                        //清除单据体和条码明细中的所有数据
                        this.View.Model.DeleteEntryData("FEntityToBill");
                        this.View.Model.DeleteEntryData("FEntityToBar");
                        break;
                    case "FBARCODEMODEL":
                        // A new header template overwrites the template on every bill row. Barcode
                        // rows take it only where their own template is blank, so row-level
                        // choices survive.
                        if (billRowCount > 0)
                            for (int i = 0; i < billRowCount; i++)
                            {
                                this.View.Model.SetValue("FBARCODEMODELToBill", e.NewValue, i);
                            }
                        if (barRowCount > 0)
                        {
                            for (int i = 0; i < barRowCount; i++)
                            {
                                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.View.Model.GetValue("FBarCodeModelToBar", i)))
                                {
                                    this.View.Model.SetValue("FBarCodeModelToBar", e.NewValue, i);
                                }
                            }
                        }
                        break;
                    case "FBARCODERULETOBILL":
                        // A missing row value or missing field rule gives 0 for that id.
                        var barcoderuleid = e.NewValue == null ? 0 : Convert.ToInt64(e.NewValue);
                        var fieldruleobj = this.View.Model.GetValue("FBARCODEFIELDRULEToBill", e.Row) as DynamicObject;
                        var fieldruleid = fieldruleobj == null ? 0 : Convert.ToInt64(fieldruleobj["Id"]);
                        //先生成字段信息，再生成箱码
                        if (barcoderuleid > 0 && barcoderuleid != this._sRuleId)
                        {
                            this.SetBillData(barcoderuleid, fieldruleid,
                                e.Row);
                        }
                        break;
                    case "FBARCODEFIELDRULETOBILL":
                        var fieldRuleId = e.NewValue == null ? 0 : Convert.ToInt64(e.NewValue);
                        var barcoderuleobj = this.View.Model.GetValue("FBARCODERULEToBill", e.Row) as DynamicObject;
                        //先生成字段信息，再生成箱码
                        if (barcoderuleobj != null && fieldRuleId > 0 && fieldRuleId != this._sFieldRuleId)
                        {
                            this.SetBillData(Convert.ToInt64(barcoderuleobj["Id"]), fieldRuleId,
                                e.Row);
                        }
                        break;
                    case "FMATERIALID":
                        // Computes the box count FCreateNumber as qty divided by the minimum pack
                        // count, rounded up.
                        var qty = Convert.ToDecimal(this.View.Model.GetValue("FQty", e.Row));
                        var minpackcount = Convert.ToDecimal(this.View.Model.GetValue("FMinPackCount", e.Row));
                        // If the row has no positive pack size, it is taken from the material's
                        // first purchase record, using 1 when that record has no MinPackCount.
                        // With no purchase data it stays at its row value, and the box count is
                        // not written.
                        if (minpackcount <= 0)
                        {
                            var materialObj = this.View.Model.GetValue("FMaterialId", e.Row) as DynamicObject;
                            if (materialObj != null)
                            {
                                var materialPurchase = materialObj["MaterialPurchase"] as DynamicObjectCollection;
                                if (materialPurchase != null && materialPurchase.Count > 0)
                                {
                                    var materialPurchaseObj = materialPurchase[0];
                                    if (materialPurchaseObj != null)
                                    {
                                        minpackcount = materialPurchaseObj["MinPackCount"] == null
                                            ? 1
                                            : Convert.ToDecimal(materialPurchaseObj["MinPackCount"]);
                                    }
                                }

                            }
                        }
                        //反写箱数量
                        if (qty > 0 && minpackcount > 0)
                        {
                            var boxqty = qty / minpackcount;
                            var boxqty1 = 0;
                            // Convert.ToInt32 rounds a decimal to the nearest integer (ties to
                            // even), so the comparison below turns this into a ceiling. For 10/4 =
                            // 2.5, the result rounds to 2, which is below 2.5, giving 3. For 11/4
                            // = 2.75, it rounds to 3, giving 3. For 8/4 = 2, it stays 2.
                            var boxqty_ParseToInt = Convert.ToInt32(boxqty);
                            if (boxqty_ParseToInt < boxqty)
                            {
                                boxqty1 = boxqty_ParseToInt + 1;
                            }
                            else
                            {
                                boxqty1 = boxqty_ParseToInt;
                            }

                            this.View.Model.SetValue("FCreateNumber", boxqty1, e.Row);
                        }
                        // The three recalculations run for the row even when no box count was
                        // written, in small, centre, big order.
                        this.CalcCreateNumber2(e.Row);
                        this.CenterCalcCreateNumber(e.Row);
                        this.BigCalcCreateNumber(e.Row);
                        break;
                    case "FPRINTADDRESS":
                        // A cleared print address is not saved. Any non-empty value is persisted
                        // through SavePrintAddress.
                        String printAddress = Convert.ToString(e.NewValue);
                        if (string.IsNullOrEmpty(printAddress))
                            break;
                        SavePrintAddress(printAddress);
                        break;
                    //条码明细
                    case "FQTYTOBAR":
                    case "FMATERIALIDTOBAR":
                        // For a barcode detail row with positive quantity and a material, the
                        // print count comes from the material's first purchase record, using 1
                        // when PrintCount is null. MinPackCount is only checked to be positive and
                        // is not used otherwise.
                        var qtytobar = Convert.ToDecimal(this.View.Model.GetValue("FQtyToBar", e.Row));
                        var materialobjtobar = this.View.Model.GetValue("FMaterialIdToBar", e.Row) as DynamicObject;
                        if (qtytobar > 0 && materialobjtobar != null)
                        {
                            var materialPurchasetobar = materialobjtobar["MaterialPurchase"] as DynamicObjectCollection;
                            if (materialPurchasetobar != null && materialPurchasetobar.Count > 0)
                            {
                                var materialPurchaseObj = materialPurchasetobar[0];
                                if (materialPurchaseObj != null)
                                {
                                    long packetobar = materialPurchaseObj["MinPackCount"] == null
                                        ? 1 : Convert.ToInt64(materialPurchaseObj["MinPackCount"]);
                                    int printcount = materialPurchaseObj["PrintCount"] == null
                                        ? 1 : Convert.ToInt32(materialPurchaseObj["PrintCount"]);
                                    if (packetobar > 0 && printcount > 0)
                                    {
                                        this.View.Model.SetValue("FPrintNumber", printcount, e.Row);
                                    }
                                }
                            }
                        }
                        break;
                    case "FQTY":
                    case "FBOXQTY":
                    case "FMINPACKCOUNT":
                        // Quantity, box quantity and pack size all feed the create number, so all
                        // three levels are recomputed. The centre level comes before the big box
                        // level because big boxes follow from centre boxes.
                        this.CalcCreateNumber2(e.Row);
                        this.CenterCalcCreateNumber(e.Row);
                        this.BigCalcCreateNumber(e.Row);
                        break;
                    case "FCREATENUMBER":
                        // _isEditQty suppresses the reverse quantity calculation for one change
                        // and is always reset afterwards. Only the next FCreateNumber change
                        // without the flag writes the quantity back.
                        if (!this._isEditQty)
                        {
                            //反写数量
                            this.CalcPackCount(e.Row);
                        }
                        this._isEditQty = false;
                        this.CenterCalcCreateNumber(e.Row);
                        this.BigCalcCreateNumber(e.Row);
                        break;
                    case "FCENTERBOXQTY":
                        // A centre box quantity change affects only the centre and big levels. A
                        // big box quantity change affects only the big level.
                        this.CenterCalcCreateNumber(e.Row);
                        this.BigCalcCreateNumber(e.Row);
                        break;
                    case "FBIGBOXQTY":
                        this.BigCalcCreateNumber(e.Row);
                        break;
                    default:
                        break;
                }
                base.DataChanged(e);
            }
            catch (Exception ex)
            {
                // The exception is rethrown after logging, so the platform still sees the failure
                // and base.DataChanged is skipped.
                UNWLogger.Error(base.Context, "BarCodePrintEdit", "DataChanged error:" + ex.Message + ex.StackTrace, (Exception)ex);
                throw ex;
            }
        }

        /// <summary>
        /// Narrows the lookup list for the barcode rule and box rule fields when GetBarCodeFilter
        /// supplies a condition. FBILLID is listed explicitly but adds no filter.
        /// </summary>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            try
            {
                switch (e.FieldKey.ToUpper())
                {
                    case "FBILLID":
                        break;
                    case "FBARCODERULE":
                    case "FBARCODEBOXRULE":
                        if (this.GetBarCodeFilter(out var filter))
                        {
                            // An existing filter is kept and combined with AND. For example,
                            // filter "A" and extra condition "B" give "A AND B".
                            if (string.IsNullOrEmpty(e.ListFilterParameter.Filter))
                            {
                                e.ListFilterParameter.Filter = filter;
                            }
                            else
                            {
                                e.ListFilterParameter.Filter = e.ListFilterParameter.Filter + " AND " + filter;
                            }
                        }
                        break;
                    default:
                        break;
                }
                base.BeforeF7Select(e);
            }
            catch (Exception ex)
            {
                UNWLogger.Error(base.Context, "BarCodePrintEdit", "BeforeF7Select error:" + ex.Message + ex.StackTrace, (Exception)ex);
                throw ex;
            }
        }

        /// <summary>
        /// Applies the same GetBarCodeFilter condition when a barcode rule is entered by number
        /// instead of through the lookup list, so typed and picked values meet the same
        /// restriction. Only FBARCODERULE is handled here.
        /// </summary>
        public override void BeforeSetItemValueByNumber(BeforeSetItemValueByNumberArgs e)
        {
            try
            {
                switch (e.BaseDataFieldKey.ToUpper())
                {
                    case "FBARCODERULE":
                        if (this.GetBarCodeFilter(out var filter))
                        {
                            if (string.IsNullOrEmpty(e.Filter))
                            {
                                e.Filter = filter;
                            }
                            else
                            {
                                e.Filter = e.Filter + " AND " + filter;
                            }
                        }
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                UNWLogger.Error(base.Context, "BarCodePrintEdit", "BeforeSetItemValueByNumber error:" + ex.Message + ex.StackTrace, (Exception)ex);
                throw ex;
            }
        }

        public override void AfterSave(AfterSaveEventArgs e)
        {
            try
            {
                //界面刷新
                this.View.UpdateView("FBILLCODEHEAD");
                base.AfterSave(e);
            }
            catch (Exception ex)
            {
                UNWLogger.Error(base.Context, "BarCodePrintEdit", "AfterSave error:" + ex.Message + ex.StackTrace, (Exception)ex);
                throw ex;
            }
        }
        public override void ButtonClick(ButtonClickEventArgs e)
        {
            try
            {
                // The base handler runs first. Only FBTNSELECTPRINTER is handled here.
                base.ButtonClick(e);
                switch (e.Key.ToUpperInvariant())
                {
                    case "FBTNSELECTPRINTER":
                        JSONArray reqArgs = new JSONArray();
                        //为当前页面设置的客户端连接DMC打印控件，不设置则为全局连接客户端连接DMC打印控件，设置了当前页面则连接当前AgentId的客户端连接DMC打印控件，可根据AgentId区分不同的客户端
                        reqArgs.Add(0); // AgentId = 0
                        // Asks the client print control to open its printer picker. The client's
                        // answer comes back through CustomEvents as SELECTPRINTER.
                        this.View.AddAction("SelectPrinterExt", reqArgs);
                        break;
                }
            }
            catch (Exception ex)
            {
                UNWLogger.Error(base.Context, "BarCodePrintEdit", "ButtonClick error:" + ex.Message + ex.StackTrace, (Exception)ex);
                throw ex;
            }
        }
        public override void CustomEvents(CustomEventsArgs e)
        {
            try
            {
                base.CustomEvents(e);
                // Checked separately before the switch and matched case-sensitively. The chained
                // print request flag is enabled on the client only when the barcode system
                // parameters for the current organization and _sFormId turn on
                // FOpenBarPrintChainReq.
                if(e.EventName == "Custom.SetClientParams.SeqReqEnabled")
                {
                    BarCodeSysParamsModel paramsModel = BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(base.Context, base.Context.CurrentOrganizationInfo.ID, _sFormId);
                    if (paramsModel.FOpenBarPrintChainReq)
                    {
                        JSONObject input = new JSONObject();
                        input["SeqReqEnabled"] = true;
                        JSONArray args = new JSONArray();
                        args.Add(input);
                        this.View.AddAction("SetClientParams", args);
                    }
                }
                // Event names are upper-cased so the case labels match regardless of how the
                // client spells them.
                switch (e.EventName.ToUpper())
                {
                    // The return events pull data from the child list page before closing it.
                    // GetReturnData reads that page's selected rows, so the order matters: the
                    // data must be read before the close.
                    case "RETURNANDCLEARDATACOLLECTION": //选择相关销售订单
                    case "TBRETURNANDCLEAR":
                        GetReturnDataFromSession(true);
                        ((IListView)this.View.GetView(this.billPageId)).Close();
                        break;
                    case "RETURNDETAILDATA": //选择销售订单和物料下相关数据

                        GetReturnData();
                        ((IListView)this.View.GetView(this.billPageId)).Close();
                        break;
                    case "CLOSEDATACOLLECTIONANDRETURN":
                        GetReturnDataFrom(false);
                        ((IListView)this.View.GetView(this.billPageId)).Close();
                        break;
                    // Returning from the detail view closes the child list page without taking any
                    // data.
                    case "CLOSEWINDOWBYDETAIL": //详情界面下，点击列表界面的向上返回按钮	

                        ((IListView)this.View.GetView(this.billPageId)).Close();
                        break;
                    case "SELECTPRINTER":
                        // The printer reply carries a Data string that defaults to "{}". "{}" is
                        // treated as no reply and ignored.
                        JSONObject jsonData = JSONObject.Parse(e.EventArgs);
                        if (jsonData != null)
                        {
                            string jsonDataObj = jsonData.GetValue<string>("Data", "{}");
                            if (jsonDataObj != "{}")
                            {
                                JSONObject result = JSONObject.Parse(jsonDataObj);
                                if (result != null)
                                {
                                    // A successful selection writes the printer name into
                                    // FPrintAddress. A failed one shows the client's message only
                                    // when it is not blank.
                                    if (result.GetValue<bool>("Selected", false))
                                    {//选择成功
                                        string printerName = result.GetValue<string>("PrinterName", "");
                                        this.View.Model.SetValue("FPrintAddress", printerName);
                                    }
                                    else
                                    {
                                        string message = result.GetValue<string>("Message", "");
                                        if (!string.IsNullOrWhiteSpace(message))
                                        {
                                            this.View.ShowErrMessage(message);
                                        }
                                    }
                                }
                            }
                        }
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                UNWLogger.Error(base.Context, "BarCodePrintEdit", "CustomEvents error:" + ex.Message + ex.StackTrace, (Exception)ex);
                throw ex;
            }
        }
        /// <summary>
        /// 获取
        /// </summary>
        private void GetReturnData()
        {
            // Takes the selected row information from the child list page identified by billPageId
            // and hands it to ApplyReturnData, which fills this bill. The page must still be open
            // when this runs.
            var eventView = ((IListView)this.View.GetView(this.billPageId)).SelectedRowsInfo;
            this.ApplyReturnData(eventView);
        }
    }
}
