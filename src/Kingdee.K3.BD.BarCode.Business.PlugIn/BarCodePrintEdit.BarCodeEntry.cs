/*
 * Fills the bar grid (FEntityToBar) of the batch print form from the checked rows of the bill
 * grid. It first loads the chosen bar-code rule and maps each rule property to a matching bar
 * field and bill field, then creates every needed grid row in one batch. It walks each bill entry,
 * each of its boxes and each bar code, writing one grid row per bar code: copied bill values,
 * security and corresponding codes, rule, template and quantities. When the quick-generation
 * switch is on, values go straight into the entity data collection and the grid is redrawn once at
 * the end; otherwise values go through View.Model with field update services. A progress value in
 * the view session advances as work completes, and the rows may be re-sorted by bar code before
 * setCaculate runs.
 */
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.App.Core;
using Kingdee.K3.BD.BarCode.Core;
using Kingdee.K3.BD.BarCode.Core.DataModel.Service;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 批量打印
    /// </summary>
    public partial class BarCodePrintEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// 处理条码中使用的数据 并生成条码数据
        /// </summary>
        public void SetBarCodeValue(List<KeyValuePair<int, Dictionary<string, List<string>>>> AllBoxContrastNumbers, List<KeyValuePair<int, Dictionary<string,string>>> securityCodes, string sType, List<KeyValuePair<int, Dictionary<string, Dictionary<string, string>>>> fieldCodes,
            Dictionary<string, decimal> qtyDic, List<KeyValuePair<int, List<BarCodeCorrespondingValue>>> BarCodeCorrespondings,int billIndex,List<string> existedNumbers=null)
        {
            // FThreeLevelPacking and FBarcodeOrderType from these parameters decide two things:
            // which quantity branch each bar code takes, and whether bar codes are sorted inside a
            // box and across the whole grid at the end.
            BarCodeSysParamsModel _warehouseParameter = BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(this.Context, this.Context.CurrentOrganizationInfo.ID, this._sFormId);
            UNWLogger.Info(this.Context, "SetBarCodeValue", string.Format(ResManager.LoadKDString("生成条码分录数据开始", "c40bc32ce96a4219", "APP_ISVPAAC2016062210550", new object[0]), new object[0]));
            EntryEntity billEntry = (EntryEntity)this.View.BusinessInfo.GetEntity("FEntityToBill");
            // Only bill rows whose BillCheckBox reads "True" take part. The caller's billIndex is
            // a position in this filtered array, not in the full grid, and it moves forward once
            // per outer entry of AllBoxContrastNumbers.
            DynamicObject[] checkedBillRows = (from p in (from row in this.View.Model.GetEntityDataObject(billEntry)
                                                where row["BillCheckBox"].ToString().EqualsIgnoreCase("True")
                                                select row).ToArray()
                                     select p).ToArray();
            var billRuleFields = billEntry.Fields;
            // The rule id is quoted straight into an OQL head filter. If no rule matches,
            // FirstOrDefault yields null and indexing it on the following line fails, so a valid
            // _sRuleId is a precondition of this method.
            string ruleFilterString = string.Format(" FID='{0}' ", this._sRuleId);
            OQLFilter ruleFilter = OQLFilter.CreateHeadEntityFilter(ruleFilterString);
            DynamicObject barCodeRule = null;
            barCodeRule = BusinessDataServiceHelper.Load(this.Context, "BD_BarCodeRule", null, ruleFilter).FirstOrDefault<DynamicObject>();
            DynamicObjectCollection dynamicObjectCollection = (DynamicObjectCollection)barCodeRule["BD_BARCODERULEENTRY"];
            // Rule entries are ordered by Seq so that when several entries resolve to the same bar
            // field, sequence order decides which mapping is kept (see the duplicate rule in the
            // loop below).
            List<DynamicObject> sortedRuleEntries = (from p in dynamicObjectCollection
                                          select p).OrderBy((DynamicObject p) => p["Seq"]).ToList<DynamicObject>();
            EntryEntity barEntry = (EntryEntity)this.View.BusinessInfo.GetEntity("FEntityToBar");
            var barRuleFields = barEntry.Fields;
            var fieldDictionary = new Dictionary<Field, Field>();
            // Builds bar field → bill field pairs for every rule entry whose property key exists
            // in the bar grid. The bar field is matched case-insensitively but the bill field by
            // exact PropertyName, so the bill side can be null; the copy loop skips null or
            // property-less bill fields.
            foreach (DynamicObject ruleField in sortedRuleEntries)
            {
                var barcodeFieldkey = ((DynamicObject)ruleField["BarCodePropertyId"])["BARCODEFIELDKEY"].ToString();
                var _field = barRuleFields.FirstOrDefault(x => x.PropertyName.ToUpper() == barcodeFieldkey.ToUpper());
                // Entries with no bar field are ignored. For a bar field that is already mapped,
                // the first mapping stays, except for FBarCodeRuleToBar, FBarCodeModelToBar and
                // FDetailBillCodeToBar, where a later entry overwrites the earlier one.
                if (_field == null) { continue; }
                else if (fieldDictionary.Keys.Contains(_field) && !_field.Key.EqualsIgnoreCase("FBarCodeRuleToBar")
                    && !_field.Key.EqualsIgnoreCase("FBarCodeModelToBar") && !_field.Key.EqualsIgnoreCase("FDetailBillCodeToBar"))
                { continue; }
                else
                {
                    fieldDictionary[_field] = billRuleFields.Where(x => x.PropertyName.Equals(barcodeFieldkey)).FirstOrDefault();
                }
            }
            // Progress bookkeeping: _proIncrement is this call's share of the progress value. It
            // is split by integer division across bill entries, then boxes, then bar codes. When a
            // share drops to zero, the step becomes 1 and an interval sets how many units pass
            // between updates. Example: 10 over 4 entries gives a step of 2; 10 over 40 entries
            // gives 0, so the step becomes 1 and the interval 40 / 10 = 4.
            int itemIndex = 0;
            List<string> barcodes = null;
            List<string> existNumebrs = new List<string>();
            var barRowCount = 0;
            int proIncrement = 0;
            int billProIncrement = _proIncrement;
            int billProInterval = 1;
            if (AllBoxContrastNumbers.Count() > 0)
            {
                billProIncrement = (this._proIncrement / AllBoxContrastNumbers.Count());
            }
            if (billProIncrement <= 0)
            {
                billProIncrement = 1;
                billProInterval = AllBoxContrastNumbers.Count() / this._proIncrement;
            }
            // Quick-generation switch BARCODE_PRINT_QUICKGENER. When true, most values are
            // assigned directly on DataBar rows, skipping SetValue and its update services, and
            // the grid is redrawn with UpdateView at the end.
            var dy = GetEnabled("BARCODE_PRINT_QUICKGENER");
            // DataBar is the bar entity's row collection; the direct-write branches index it with
            // the same itemIndex that SetValue uses.
            var DataBar = (DynamicObjectCollection)this.Model.DataObject["BD_BARCODEPRINTENTRYBAR"];
            barRowCount = 0;
            // Pre-counts rows: each entry adds its bar codes plus one row for every box with a
            // non-blank code. In row mode, duplicates count separately; otherwise codes are made
            // distinct across all boxes of the entry. Example: one box "B1" holding [A, A, C]
            // gives 3 + 1 = 4 rows in row mode and 2 + 1 = 3 otherwise.
            if (sType.Equals("TBCREBARCODEROW"))
            {
                AllBoxContrastNumbers.ForEach(item => barRowCount += item.Value.SelectMany(x => x.Value).Count() + item.Value.Count(x => x.Value != null && !x.Key.IsNullOrEmptyOrWhiteSpace()));
            }
            else
            {
                AllBoxContrastNumbers.ForEach(item => barRowCount += item.Value.SelectMany(x => x.Value).Distinct().Count() + item.Value.Count(x => x.Value != null && !x.Key.IsNullOrEmptyOrWhiteSpace()));
            }
            // All rows are created before filling starts, so the loops below only write into
            // existing rows by index and never add rows.
            base.View.Model.BatchCreateNewEntryRow("FEntityToBar", barRowCount);
            // Filling starts at the grid's current row index after the batch create. itemIndex
            // moves forward by one for each bar code written.
            itemIndex = this.Model.GetEntryCurrentRowIndex("FEntityToBar");
            // Each outer element is one bill entry. Its Key indexes securityCodes and
            // BarCodeCorrespondings, so those lists need an element at that index. fieldCodes is
            // optional and is only read when it is long enough.
            foreach (var AllBoxlist in AllBoxContrastNumbers)
            {
                var boxContrastNumbers = AllBoxlist.Value;
                // Only boxes with a real box code count here; this count splits the entry's
                // progress share among its boxes.
                var boxCount = boxContrastNumbers.Where(p => !p.Key.IsNullOrEmptyOrWhiteSpace()).ToList().Count();

                var securityKV = securityCodes[AllBoxlist.Key];
                var securitys = securityKV.Value;
                var codeKV = BarCodeCorrespondings[AllBoxlist.Key];
                var codes = codeKV.Value;
                Dictionary<string, Dictionary<string, string>> fieldCodeys = null;
                // A missing or short fieldCodes leaves fieldCodeys null, and then no per-bar-code
                // field overrides are applied for this entry.
                if (fieldCodes != null && fieldCodes.Count() > AllBoxlist.Key)
                {
                    fieldCodeys = fieldCodes[AllBoxlist.Key].Value;
                }
                int itemProIncrement = billProIncrement;
                int itemProInterval = 1;
                if (boxCount > 0)
                {
                    // Same step-and-interval rule as for bill entries, one level down. Example: a
                    // step of 2 over 5 boxes gives 0, so the step is 1 and the interval 5 / 2 = 2.
                    itemProIncrement = billProIncrement / boxCount;
                }
                if (itemProIncrement <= 0)
                {
                    itemProIncrement = 1;
                    itemProInterval = boxCount / billProIncrement;
                }
                int itemJ = 0;
                int processNumber = 0;
                // Each pair is one box: Key is the box code (possibly blank, meaning loose bar
                // codes) and Value is its bar codes.
                foreach (var item in boxContrastNumbers)
                {
                    DynamicObject FBillDataRow = null;
                    int position = -1;
                    decimal subBoxQty = 0;
                    // Every box of an entry uses the same source row, checkedBillRows[billIndex].
                    // Once billIndex runs past the checked rows, the remaining boxes of this entry
                    // are skipped.
                    if (billIndex >= checkedBillRows.Count())
                    {
                        break;
                    }
                    FBillDataRow = checkedBillRows[billIndex];
                    // A box with a null code list writes nothing and leaves position at -1, so no
                    // box total is written for it.
                    if (item.Value != null)
                    {
                        // Row mode keeps repeated bar codes as separate rows; the other modes
                        // write each code once per box. Blank codes are dropped in both modes.
                        if (sType.Equals("TBCREBARCODEROW"))
                        {
                            barcodes = item.Value.Where(p => !p.IsNullOrEmptyOrWhiteSpace()).ToList();
                        }
                        else
                        {
                            barcodes = item.Value.Distinct().Where(p => !p.IsNullOrEmptyOrWhiteSpace()).ToList();
                        }
                        bool hasBoxCode = false;
                        if (!item.Key.IsNullOrEmptyOrWhiteSpace())
                        {
                            // The box code goes first, so the box's own row is written before its
                            // contents. hasBoxCode sends that first row to the packing-box branch,
                            // which then clears the flag, so the contents take the other branches.
                            barcodes.Insert(0, item.Key);
                            hasBoxCode = true;
                        }
                        int barcodeCount = barcodes.Where(p => !p.IsNullOrEmptyOrWhiteSpace()).ToList().Count();
                        int subProIncrement = itemProIncrement;
                        int subProInterval = 1;
                        if (barcodeCount > 0)
                        {
                            // Per-bar-code progress step. Example: a box step of 3 over 7 codes
                            // gives 0, so the step is 1 and the interval 7 / 3 = 2.
                            subProIncrement = itemProIncrement / barcodeCount;
                        }
                        if (subProIncrement <= 0)
                        {
                            subProIncrement = 1;
                            subProInterval = barcodeCount / itemProIncrement;
                        }
                        int newItemj = 0;
                        List<string> existedBarcodes = new List<string>();
                        // Sorting happens only for loose codes (no box code), without three-level
                        // packing, and with order type not "1". Sorting a list that starts with a
                        // box code would move that code away from position 0.
                        if (!hasBoxCode && !_warehouseParameter.FThreeLevelPacking && !_warehouseParameter.FBarcodeOrderType.Equals("1"))
                        {
                            barcodes.Sort();
                        }
                        foreach (var barcode in barcodes)
                        {
                            if (!barcode.IsNullOrEmptyOrWhiteSpace())
                            {
                                // The security code is looked up by exact bar code. If the
                                // security dictionary is judged empty, an empty string is used; if
                                // it has no such key, the code is null.
                                var securityCode = !securitys.IsNullOrEmptyOrWhiteSpace() ? securitys.Where(q => q.Key.Equals(barcode)).Select(q => q.Value).FirstOrDefault() : "";
                                // The matching corresponding value carries the random code, flow
                                // numbers and GUID code. If no match is found it is null and those
                                // four fields are left untouched.
                                var correspondingValue = codes?.Where(q => q.BarCode.Equals(barcode))?.FirstOrDefault();

                                var newDynamicFileds = new Dictionary<string, string>();
                                // Extra per-bar-code field values. They are applied after the bill
                                // copy, so they override copied values on the same bar field.
                                if (fieldCodeys != null && fieldCodeys.ContainsKey(barcode))
                                {
                                    newDynamicFileds = fieldCodeys[barcode];
                                }
                                #region 构造打印机分录产品属性控件
                                // existNumebrs holds bar codes already written in sum mode. A bar
                                // code seen again, for example in a second box, deletes the row at
                                // itemIndex instead of filling it, and itemIndex does not advance.
                                if (existNumebrs == null || (existNumebrs != null && !existNumebrs.Contains(barcode)))
                                {
                                    // Copies each mapped bill field from the source row into the
                                    // current bar row. The method depends on the field type: lot,
                                    // flexible auxiliary group, or other.
                                    foreach (var kv in fieldDictionary)
                                    {
                                        Field scmField = kv.Key;
                                        Field billField = fieldDictionary[scmField];
                                        if (billField != null && billField.DynamicProperty != null)
                                        {
                                            if (billField is LotField)
                                            {
                                                // For a lot field with a non-zero InputModel, the
                                                // lot object is used when present; otherwise the
                                                // number text comes from the source row's "_Text"
                                                // property when it exists, and stays empty if not.
                                                if ((billField as LotField).InputModel != 0)
                                                {
                                                    DynamicObject lot = null;
                                                    string lotNumber = string.Empty;
                                                    if (billField.DynamicProperty.GetValue(FBillDataRow) is DynamicObject)
                                                    {
                                                        lot = (DynamicObject)billField.DynamicProperty.GetValue(FBillDataRow);
                                                    }
                                                    if (lot != null)
                                                    {
                                                        lotNumber = Convert.ToString(lot["number"]);
                                                    }
                                                    else if (FBillDataRow.DynamicObjectType.Properties.Contains(billField.PropertyName + "_Text"))
                                                    {
                                                        lotNumber = Convert.ToString(FBillDataRow[billField.PropertyName + "_Text"]);
                                                    }
                                                    // With a lot object, the object, id and number are
                                                    // placed directly in the bar row, in both modes.
                                                    if (lot != null)
                                                    {
                                                        (View.Model.DataObject["BD_BARCODEPRINTENTRYBAR"] as DynamicObjectCollection)[itemIndex]["LotToBar"] = lot;
                                                        (View.Model.DataObject["BD_BARCODEPRINTENTRYBAR"] as DynamicObjectCollection)[itemIndex]["LotToBar_Id"] = lot["Id"];
                                                        (View.Model.DataObject["BD_BARCODEPRINTENTRYBAR"] as DynamicObjectCollection)[itemIndex]["LotToBar_Text"] = lot["Number"];
                                                    }
                                                    else
                                                    {
                                                        // Without a lot object, only the number text is set,
                                                        // through SetValue.
                                                        View.Model.SetValue(scmField.Key, lotNumber, itemIndex);
                                                    }
                                                }
                                                else if (FBillDataRow.DynamicObjectType.Properties.Contains(billField.PropertyName + "_Id"))
                                                {
                                                    // When InputModel is 0, the lot is set from the
                                                    // source row's "_Id" value, if the row has that
                                                    // property.
                                                    View.Model.SetValue(scmField.Key, FBillDataRow[billField.PropertyName + "_Id"], itemIndex);
                                                }
                                                // The lot field's update service runs in both modes
                                                // after either kind of assignment.
                                                View.InvokeFieldUpdateService(scmField.Key, itemIndex);
                                            }
                                            else if (billField is RelatedFlexGroupField)
                                            {
                                                // The pattern accepts an optional sign followed by
                                                // any number of digits, including none, so "", "-",
                                                // "0" and "123" all take this branch. The flex
                                                // object is then assigned directly and its update
                                                // service run, even when quick generation is off.
                                                if (Regex.IsMatch(FBillDataRow[billField.PropertyName + "_Id"].ToString(), "^[+-]?\\d*$"))
                                                {
                                                    DynamicObject flexValue = billField.DynamicProperty.GetValue(FBillDataRow) as DynamicObject;
                                                    DataBar[itemIndex][scmField.PropertyName] = flexValue;
                                                    if (flexValue != null)
                                                    {
                                                        DataBar[itemIndex][scmField.PropertyName + "_Id"] = flexValue["Id"];
                                                    }
                                                    View.InvokeFieldUpdateService(scmField.Key, itemIndex);
                                                }
                                                else
                                                {
                                                    // For an _Id that is not numeric, quick mode assigns
                                                    // the object directly. Otherwise the value is set by
                                                    // id through SetItemValueByID, and an empty flex
                                                    // value sends an empty id.
                                                    DynamicObject flexValue = billField.DynamicProperty.GetValue(FBillDataRow) as DynamicObject;
                                                    if (dy)
                                                    {
                                                        DataBar[itemIndex][scmField.PropertyName] = flexValue;
                                                        if (flexValue != null)
                                                        {
                                                            DataBar[itemIndex][scmField.PropertyName + "_Id"] = flexValue["Id"];
                                                        }
                                                    }
                                                    else
                                                    {
                                                        View.Model.SetItemValueByID(scmField.Key, flexValue.IsNullOrEmptyOrWhiteSpace() ? "" : flexValue["Id"], itemIndex);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // For other field types, quick mode copies the raw
                                                // property and, when the source row has a non-blank
                                                // "_Id", that id too. Normal mode sets the value and
                                                // then re-sets it by id under the same condition.
                                                if (dy)
                                                {
                                                    DataBar[itemIndex][scmField.PropertyName] = FBillDataRow[billField.PropertyName];
                                                    if (FBillDataRow.DynamicObjectType.Properties.Contains(billField.PropertyName + "_Id") && !FBillDataRow[billField.PropertyName + "_Id"].IsNullOrEmptyOrWhiteSpace())
                                                    {
                                                        DataBar[itemIndex][scmField.PropertyName + "_Id"] = FBillDataRow[billField.PropertyName + "_Id"];
                                                    }
                                                }
                                                else
                                                {
                                                    View.Model.SetValue(scmField.Key, billField.DynamicProperty.GetValue(FBillDataRow), itemIndex);
                                                    if (FBillDataRow.DynamicObjectType.Properties.Contains(billField.PropertyName + "_Id") && !FBillDataRow[billField.PropertyName + "_Id"].IsNullOrEmptyOrWhiteSpace())
                                                    {
                                                        View.Model.SetItemValueByID(scmField.Key, FBillDataRow[billField.PropertyName + "_Id"], itemIndex);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    #region 构造条码
                                    // Per-bar-code field values are matched to bar fields
                                    // case-insensitively by property name. Keys with no matching
                                    // bar field are ignored.
                                    foreach (var fieldCodeKV in newDynamicFileds)
                                    {
                                        var _field = barRuleFields.FirstOrDefault(x => x.PropertyName.ToUpper() == fieldCodeKV.Key.ToUpper());
                                        if (_field != null)
                                        {
                                            View.Model.SetValue(_field.Key, fieldCodeKV.Value, itemIndex);
                                        }
                                    }
                                    #endregion
                                    #region 条码字段赋值
                                    // Quick mode writes the bar code and security code directly.
                                    // Normal mode uses SetValue and also clears FDOCUMENTSTATUS.
                                    if (dy)
                                    {
                                        DataBar[itemIndex]["BarCode"] = barcode;
                                        DataBar[itemIndex]["SecurityCode"] = securityCode;

                                    }
                                    else
                                    {
                                        View.Model.SetValue("FBARCODE", barcode, itemIndex);
                                        View.Model.SetValue("FDOCUMENTSTATUS", "", itemIndex);
                                        View.Model.SetValue("FSecurityCode", securityCode, itemIndex);
                                    }
                                    if (correspondingValue != null)
                                    {
                                        if (dy)
                                        {
                                            DataBar[itemIndex]["RandomCode"] = correspondingValue.RandomCode;
                                            DataBar[itemIndex]["FLowNo"] = correspondingValue.FlowNo;
                                            DataBar[itemIndex]["FShortFlowNo"] = correspondingValue.ShortFlowNo;
                                            DataBar[itemIndex]["FGuidCode"] = correspondingValue.GuidCode;
                                        }
                                        else
                                        {
                                            View.Model.SetValue("FRandomCode", correspondingValue.RandomCode, itemIndex);
                                            View.Model.SetValue("FLowNo", correspondingValue.FlowNo, itemIndex);
                                            View.Model.SetValue("FShortFlowNo", correspondingValue.ShortFlowNo, itemIndex);
                                            View.Model.SetValue("FGuidCode", correspondingValue.GuidCode, itemIndex);
                                        }
                                    }
                                    // Every row first gets the header rule and FBarCodeModel
                                    // template. The packing branches below may replace these for
                                    // box rows.
                                    if (dy)
                                    {
                                        DataBar[itemIndex]["BarCodeRule"] = barCodeRule;
                                        DataBar[itemIndex]["BarCodeRule_Id"] = Convert.ToString(barCodeRule["Id"]);
                                        var BarCodeModel = View.Model.GetValue("FBarCodeModel");
                                        DataBar[itemIndex]["BARCODEMODEL"] = BarCodeModel;
                                    }
                                    else
                                    {
                                        View.Model.SetValue("FBarCodeRuleToBar", barCodeRule, itemIndex);
                                        var BarCodeModel = View.Model.GetValue("FBarCodeModel");
                                        View.Model.SetValue("FBarCodeModelToBar", BarCodeModel, itemIndex);
                                    }
                                    //包装计算

                                    if (_warehouseParameter.FThreeLevelPacking)
                                    {
                                        //3级包装条码，根据当前条码获取条码明细,获取最小包装数量
                                        if (!barcode.IsNullOrEmptyOrWhiteSpace())
                                        {
                                            // Single quotes in the bar code are doubled before it
                                            // is placed inside the N'' literal, so the filter
                                            // string stays well-formed.
                                            string filterString = $" FBARCODE=N'{barcode.Replace("'", "''")}' ";
                                            OQLFilter param = OQLFilter.CreateHeadEntityFilter(filterString);
                                            DynamicObject barcodeMainFile = null;
                                            barcodeMainFile = BusinessDataServiceHelper.Load(this.Context, "BD_BarCodeMainFile", null, param).FirstOrDefault<DynamicObject>();
                                            // A master record counts as found only when it exists,
                                            // has a BOXCAPACITY property, and that value is not
                                            // "0". Then its Qty becomes the row quantity and its
                                            // rule decides the template.
                                            if (!barcodeMainFile.IsNullOrEmptyOrWhiteSpace() && DynamicObjectUtils.Contains(barcodeMainFile, "BOXCAPACITY")
                                              && !barcodeMainFile["BOXCAPACITY"].ToString().Equals("0"))
                                            {
                                                if (dy)
                                                {
                                                    DataBar[itemIndex]["QtyToBar"] = barcodeMainFile["Qty"];
                                                }
                                                else
                                                {
                                                    View.Model.SetValue("FQtyToBar", barcodeMainFile["Qty"], itemIndex);
                                                }
                                                var middleBarcodeRule = FBillDataRow["FBigBoxRuleToBill"] as DynamicObject;
                                                var smallBarcodeRule = FBillDataRow["FCentreBoxRuleToBill"] as DynamicObject;
                                                var _barcodeRule = barcodeMainFile["BarCodeRule"] as DynamicObject;
                                                // A master rule equal by Id to the bill row's
                                                // big-box rule (FBigBoxRuleToBill) switches the row
                                                // to that rule and the FBigBoxModel template.
                                                if (!middleBarcodeRule.IsNullOrEmptyOrWhiteSpace() && !_barcodeRule.IsNullOrEmptyOrWhiteSpace()
                                                    && Convert.ToInt64(middleBarcodeRule["Id"]) == Convert.ToInt64(_barcodeRule["Id"]))
                                                {

                                                    if (dy)
                                                    {
                                                        DataBar[itemIndex]["BarCodeRule"] = middleBarcodeRule;
                                                        DataBar[itemIndex]["BarCodeRule_Id"] = Convert.ToString(middleBarcodeRule["Id"]);
                                                        var BarCodeModel = View.Model.GetValue("FBigBoxModel");
                                                        DataBar[itemIndex]["BARCODEMODEL"] = BarCodeModel;
                                                    }
                                                    else
                                                    {
                                                        View.Model.SetValue("FBarCodeRuleToBar", middleBarcodeRule, itemIndex);
                                                        var BarCodeModel = View.Model.GetValue("FBigBoxModel");
                                                        View.Model.SetValue("FBarCodeModelToBar", BarCodeModel, itemIndex);
                                                    }

                                                }
                                                // A master rule equal to the centre-box rule
                                                // switches the rule through SetValue in both modes.
                                                // The template comes from FCenterBoxModel.
                                                if (!smallBarcodeRule.IsNullOrEmptyOrWhiteSpace() && !_barcodeRule.IsNullOrEmptyOrWhiteSpace()
                                                  && Convert.ToInt64(smallBarcodeRule["Id"]) == Convert.ToInt64(_barcodeRule["Id"]))
                                                {
                                                    View.Model.SetValue("FBarCodeRuleToBar", smallBarcodeRule, itemIndex);
                                                    var BarCodeModel = View.Model.GetValue("FCenterBoxModel");
                                                    if (dy)
                                                    {
                                                        DataBar[itemIndex]["BARCODEMODEL"] = BarCodeModel;
                                                    }
                                                    else
                                                    {
                                                        View.Model.SetValue("FBarCodeModelToBar", BarCodeModel, itemIndex);
                                                    }
                                                }

                                                // Remembering the row lets the box-total step, after
                                                // this box's codes, write subBoxQty into it.
                                                position = itemIndex;
                                            }
                                            else
                                            {
                                                //没查询到
                                                var qty = FBillDataRow["Qty"] != null ? Convert.ToDecimal(FBillDataRow["Qty"]) : 0;
                                                // Qty defaults to 0 and MinPackCount to 1 when null.
                                                // The row quantity comes from qtyDic, which must
                                                // hold this bar code. A remaining quantity below the
                                                // minimum pack marks the last box. Example:
                                                // MinPackCount 10 and a remaining 4 sets FIsLastBox.
                                                var minPackCount = FBillDataRow["MinPackCount"] != null ? Convert.ToDecimal(FBillDataRow["MinPackCount"]) : 1;
                                                if (qty > 0 && minPackCount > 0)
                                                {

                                                    var remaQty = qtyDic[barcode];
                                                    if (dy)
                                                    {
                                                        if (remaQty < minPackCount)
                                                        {
                                                            DataBar[itemIndex]["FIsLastBox"] = true;
                                                        }
                                                        DataBar[itemIndex]["QtyToBar"] = remaQty;
                                                    }
                                                    else
                                                    {
                                                        if (remaQty < minPackCount)
                                                        {
                                                            View.Model.SetValue("FIsLastBox", true, itemIndex);
                                                        }
                                                        View.Model.SetValue("FQtyToBar", remaQty, itemIndex);
                                                    }
                                                    subBoxQty += remaQty;
                                                }
                                            }
                                            // When a master record was loaded, its IsLastBox
                                            // replaces any flag set above, whether or not
                                            // BOXCAPACITY qualified it.
                                            if (barcodeMainFile != null)
                                            {
                                                if (dy)
                                                {
                                                    DataBar[itemIndex]["FIsLastBox"] = Convert.ToBoolean(barcodeMainFile["IsLastBox"]);
                                                }
                                                else
                                                {
                                                    View.Model.SetValue("FIsLastBox", Convert.ToBoolean(barcodeMainFile["IsLastBox"]), itemIndex);
                                                }
                                            }

                                        }
                                    }
                                    else if (hasBoxCode)
                                    {
                                        //如果是装箱单，转换为条码表
                                        var boxQty = FBillDataRow["BoxQty"] != null ? Convert.ToDecimal(FBillDataRow["BoxQty"]) : 0;

                                        // A box-code row takes its quantity from qtyDic and is
                                        // marked last box when that quantity is below the row's
                                        // BoxQty. It uses the source row's BARCODEBOXRULE, which
                                        // must be set, and the FBarCodeBoxModel template.
                                        var remaQty = qtyDic[barcode];
                                        if (dy)
                                        {
                                            DataBar[itemIndex]["QtyToBar"] = remaQty;
                                            if (remaQty < boxQty)
                                            {
                                                DataBar[itemIndex]["FIsLastBox"] = true;
                                            }
                                            var barcodeRuleData = FBillDataRow["BARCODEBOXRULE"] as DynamicObject;
                                            DataBar[itemIndex]["BarCodeRule"] = barcodeRuleData;
                                            DataBar[itemIndex]["BarCodeRule_Id"] = Convert.ToString(barcodeRuleData["Id"]);
                                            var BarCodeModel = View.Model.GetValue("FBarCodeBoxModel");
                                            DataBar[itemIndex]["BARCODEMODEL"] = BarCodeModel;
                                        }
                                        else
                                        {
                                            View.Model.SetValue("FQtyToBar", remaQty, itemIndex);
                                            if (remaQty < boxQty)
                                            {
                                                View.Model.SetValue("FIsLastBox", true, itemIndex);
                                            }
                                            var barcodeRuleData = FBillDataRow["BARCODEBOXRULE"] as DynamicObject;
                                            View.Model.SetValue("FBarCodeRuleToBar", barcodeRuleData, itemIndex);
                                            var BarCodeModel = View.Model.GetValue("FBarCodeBoxModel");
                                            View.Model.SetValue("FBarCodeModelToBar", BarCodeModel, itemIndex);
                                        }

                                        // Clearing the flag sends the following codes of this box
                                        // to the ordinary branch. position points at the box row
                                        // so it receives the summed content quantity later.
                                        hasBoxCode = false;
                                        position = itemIndex;
                                    }
                                    else
                                    {
                                        //其他单据
                                        var qty = FBillDataRow["Qty"] != null ? Convert.ToDecimal(FBillDataRow["Qty"]) : 0;
                                        // Ordinary bills: with Qty > 0 and MinPackCount > 0, the
                                        // quantity comes from qtyDic, and the last-box flag is set
                                        // the same way as in the three-level fallback. The
                                        // quantity is also added to subBoxQty.
                                        var minPackCount = FBillDataRow["MinPackCount"] != null ? Convert.ToDecimal(FBillDataRow["MinPackCount"]) : 1;

                                        if (qty > 0 && minPackCount > 0)
                                        {
                                            var remaQty = qtyDic[barcode];
                                            if (dy)
                                            {
                                                if (remaQty < minPackCount)
                                                {
                                                    DataBar[itemIndex]["FIsLastBox"] = true;
                                                }
                                                DataBar[itemIndex]["QtyToBar"] = remaQty;
                                            }
                                            else
                                            {
                                                if (remaQty < minPackCount)
                                                {
                                                    View.Model.SetValue("FIsLastBox", true, itemIndex);
                                                }
                                                View.Model.SetValue("FQtyToBar", remaQty, itemIndex);
                                            }
                                            subBoxQty += remaQty;
                                        }
                                    }
                                    // These run in both modes. They stamp the source form id and
                                    // recompute dependent fields for the quantity and bill-code
                                    // columns.
                                    View.Model.SetValue("FBILLNAME", _sFormId, itemIndex);
                                    View.InvokeFieldUpdateService("FQtyToBar", itemIndex);
                                    View.InvokeFieldUpdateService("FBillCodeToBar", itemIndex);
                                    // In sum mode the code is recorded, so a later repeat of it is
                                    // deleted rather than written twice.
                                    if (sType.Equals("TBCREBARCODESUM") && existNumebrs != null)
                                    {
                                        existNumebrs.Add(barcode);
                                    }
                                    // Bar codes the caller reports as already existing are shown
                                    // in red in the FBarCode column and collected in
                                    // existedBarcodes.
                                    if (existedNumbers != null && existedNumbers.Contains(barcode))
                                    {
                                        EntryGrid entryGrid = this.View.GetControl<EntryGrid>("FEntityToBar");
                                        entryGrid.SetForecolor("FBarCode", "#FF0000", itemIndex);
                                        existedBarcodes.Add(barcode);
                                    }
                                    // Only written rows advance the index; deleted duplicates
                                    // reuse the same index for the next bar code.
                                    itemIndex++;
                                }
                                #endregion
                                else
                                {
                                    // Removes the surplus row that was pre-created for a repeated
                                    // bar code, keeping the grid free of blank rows.
                                    this.Model.DeleteEntryRow("FEntityToBar", itemIndex);
                                }
                                #endregion
                                newItemj++;
                                // Progress inside a box is pushed to the session's
                                // ProcessRateValue every subProInterval bar codes, whether written
                                // or deleted.
                                if (newItemj % subProInterval == 0)
                                {
                                    ((Dictionary<string, object>)this.View.Session)["ProcessRateValue"] = processNumber + newItemj % subProInterval * subProIncrement;
                                }
                            }
                        }
                    }
                    // After each box, the box row (or the three-level row found in the master
                    // file) receives subBoxQty, the sum of its contents' quantities. It is marked
                    // last box when the source BoxQty exceeds that sum. Example: BoxQty 12 with
                    // contents 5 + 4 = 9 sets FIsLastBox.
                    if (position != -1)
                    {
                        var boxQty = FBillDataRow["BoxQty"] != null ? Convert.ToDecimal(FBillDataRow["BoxQty"]) : 0;
                        if (dy)
                        {
                            // Quick mode overwrites QtyToBar with the sum. Normal mode leaves
                            // QtyToBar alone and sets FBoxQtyToBar instead.
                            DataBar[position]["QtyToBar"] = subBoxQty;
                            if (boxQty > subBoxQty)
                            {
                                DataBar[position]["FIsLastBox"] = true;
                            }
                        }
                        else
                        {
                            View.Model.SetValue("FBoxQtyToBar", subBoxQty, position);
                            if (boxQty > subBoxQty)
                            {
                                View.Model.SetValue("FIsLastBox", true, position);
                            }
                        }
                    }
                    // Box-level progress is stored every itemProInterval boxes and carried in
                    // processNumber for the bar-code updates that follow.
                    itemJ++;
                    if (itemJ % itemProInterval == 0)
                    {
                        processNumber = proIncrement + itemJ % itemProInterval * itemProIncrement;
                        ((Dictionary<string, object>)this.View.Session)["ProcessRateValue"] = processNumber;
                    }
                }
                // One bill entry consumed: the next outer element reads the next checked source
                // row.
                billIndex++;

                if (billIndex % billProInterval == 0)
                {
                    proIncrement = billIndex % billProInterval * billProIncrement;
                    ((Dictionary<string, object>)this.View.Session)["ProcessRateValue"] = proIncrement;
                }
                // The log line carries the running billIndex, which counts from the caller's
                // starting offset, not from zero.
                UNWLogger.Info(this.Context, "SetBarCodeValue", string.Format(ResManager.LoadKDString("源单分录{0}行 全部生成分录数据完成", "2fb244890b1043ab", "APP_ISVPAAC2016062210550", new object[0]), billIndex));
            }
            // Unless three-level packing is on or the order type is "1", all bar rows, including
            // rows filled before this call, are re-ordered by BARCODE. Seq is renumbered from 1 so
            // the row numbers follow the new order.
            if (!_warehouseParameter.FThreeLevelPacking)
            {
                if (!_warehouseParameter.FBarcodeOrderType.Equals("1"))
                {
                    var dataBarCollection = View.Model.DataObject["BD_BARCODEPRINTENTRYBAR"] as DynamicObjectCollection;
                    //按条码字母顺排序
                    var sortedList = dataBarCollection.OrderBy(p => p["BARCODE"]).ToList();

                    // The collection is cleared and refilled with the same row objects in sorted
                    // order; sortedList keeps them while the collection is empty.
                    dataBarCollection.Clear();
                    for (int i = 0; i < sortedList.Count; i++)
                    {
                        var dendData = sortedList[i];
                        //重新赋值行号
                        dendData["seq"] = i + 1;
                        dataBarCollection.Add(dendData);
                    }
                }
            }
            if (dy)
            {
                // Quick mode changed the data without notifying the view, so the grid is redrawn
                // once here.
                this.View.UpdateView("FEntityToBar");
            }
            // setCaculate runs last, after every row, quantity and sort is in place.
            this.setCaculate();
        }
    }
}
