/*
 * Generates rows in the barcode entry FEntityToBar from the checked rows of the bill entry
 * FEntityToBill, grouped by box. For each box and each of its contrast entries, it creates a batch
 * of rows at once and fills each row. Values are copied from the matching bill row through a field
 * map built from the barcode rule, then per-barcode overrides, security codes, flow numbers,
 * models, quantities and weights are applied. When a contrast entry has a non-empty key, that key
 * gets one extra row as a package row, which collects the box totals. Progress is written to the
 * view session under ProcessRateValue, and the index of each row written is appended to the
 * caller's newRowIndex.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.Core.Const;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Metadata.ReportElement;
using Kingdee.BOS.Core.MulBusinessFlow;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.App.Core;
using Kingdee.K3.BD.BarCode.Core;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using Kingdee.K3.FIN.ServiceHelper;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    public partial class BarCodeWeighingPrintEdit : AbstractBillPlugIn
    {       
        /// <summary>
        /// AllBoxContrastNumbers maps, per box, a package code (possibly empty) to its item
        /// barcodes. box.Key is used as a list position into securityCodes and
        /// BarCodeCorrespondings, so both must have an element at every box key. fieldCodes is only
        /// read when it is long enough. qtyDic supplies the quantity per barcode. sType selects
        /// duplicate handling and summary de-duplication. A non-empty type switches every row to
        /// the box rule and box model.
        /// </summary>
        public void SetBarCodeValue(List<KeyValuePair<int, Dictionary<string, List<string>>>> AllBoxContrastNumbers, List<KeyValuePair<int, Dictionary<string, string>>> securityCodes, string sType, List<KeyValuePair<int, Dictionary<string, Dictionary<string, string>>>> fieldCodes, Dictionary<string, decimal> qtyDic, List<KeyValuePair<int, List<BarCodeCorrespondingValue>>> BarCodeCorrespondings, ref List<int> newRowIndex, List<string> existedNumbers = null, Dictionary<string, decimal> barcodeDic = null, string type=null)
        {
            BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(this.Context, this.Context.CurrentOrganizationInfo.ID, _sFormId);
            UNWLogger.Info(this.Context, "SetBarCodeValue", ResManager.LoadKDString("生成条码分录数据开始", "c40bc32ce96a4219", "APP_ISVPAAC2016062210550"));

            //单据分录 可以打印的行
            EntryEntity billEntity = (EntryEntity)View.BusinessInfo.GetEntity("FEntityToBill");
            // Only bill rows whose BillCheckBox is true are used. Their order matters, because
            // rows are later picked by position, not by key.
            DynamicObject[] objs = View.Model.GetEntityDataObject(billEntity).Where(p => p["BillCheckBox"].ToString().EqualsIgnoreCase("True")).ToArray();
            //单据分录 字段列表
            List<Field> billFields = billEntity.Fields;
            
            // The rule id is taken from the FBarCodeRule field only while _sRuleId is still 0, so
            // a value set earlier is reused across calls.
            if (_sRuleId == 0)
            {
                DynamicObject ruleObj = View.Model.GetValue("FBarCodeRule") as DynamicObject;
                _sRuleId = ruleObj != null ? Convert.ToInt32(ruleObj["Id"]) : 0;
            }
            string filterString = (string.Format(" FID='{0}' ", _sRuleId));
            var filter = OQLFilter.CreateHeadEntityFilter(filterString);
            // Loads the barcode rule, or null if no rule has that FID. The rule's entries decide
            // which barcode fields are filled from the bill row.
            DynamicObject BarCodeRuleObj = BusinessDataServiceHelper.Load(this.Context, "BD_BarCodeRule", null, filter).FirstOrDefault();
            DynamicObjectCollection ruleEntrys = (BarCodeRuleObj != null ? BarCodeRuleObj["BD_BARCODERULEENTRY"] as DynamicObjectCollection : null);
            bool isPrintCustCode = Convert.ToBoolean(View.Model.GetValue("FPrintCustCode"));
            //条码分录 第一个，创建条码
            EntryEntity barEntity = (EntryEntity)View.BusinessInfo.GetEntity("FEntityToBar");
            List<Field> barFields = barEntity.Fields;
            Dictionary<Field, Field> dictBarcodeDest = new Dictionary<Field, Field>();
            foreach (Field sourceField in barFields)
            {
                // A barcode field is mapped when a rule entry's property BARCODEFIELDKEY equals
                // its FieldName, ignoring case. The rule, model and bill code fields are always
                // mapped.
                DynamicObject dy = ruleEntrys.FirstOrDefault(p => (p["BarCodePropertyId"] as DynamicObject)["BARCODEFIELDKEY"].ToString().EqualsIgnoreCase(sourceField.FieldName));           
                if ((dy != null && !dictBarcodeDest.Keys.Contains(sourceField)) || (sourceField.Key.EqualsIgnoreCase("FBarCodeRuleToBar") || sourceField.Key.EqualsIgnoreCase("FBarCodeModelToBar")|| sourceField.Key.EqualsIgnoreCase("FDetailBillCodeToBar")))
                {
                    // The map goes from barcode field (key) to the bill field with the same
                    // FieldName (value). The value is null when the bill entry has no such field,
                    // and such pairs are skipped later.
                    dictBarcodeDest.Add(sourceField, billFields.Where(p => p.FieldName.EqualsIgnoreCase(sourceField.FieldName)).FirstOrDefault());
                }
            }

            int entryRow = 0;
            int iSourceCount = 0;
            List<string> barcodeNumbers = null;
            // Holds the barcodes already written in summary mode (TBCREBARCODESUM), so a repeated
            // barcode in that mode produces a row only once per call.
            List<string> modifiedNumbers = new List<string>();

            int iTargetCount = 0;
            int iTargetCountEntry = 0;

            int iProcessIncrement = _proIncrement; //进度初始增量
            int iProcessCount = 1; //进度动态增加倍数
            if (AllBoxContrastNumbers.Count() > 0)
            {
                // Splits the outer progress budget _proIncrement evenly over the boxes. For
                // example, 100 over 4 boxes gives 25 per box.
                iProcessIncrement = _proIncrement / AllBoxContrastNumbers.Count();
            }
            if (iProcessIncrement <= 0)
            {
                iProcessIncrement = 1;
                // When integer division gives 0, the step is forced to 1 and progress is reported
                // only every iProcessCount boxes. For example, 250 boxes with _proIncrement 100
                // gives 250 / 100 = 2, so progress is reported every second box.
                iProcessCount = AllBoxContrastNumbers.Count() / _proIncrement; //控制进度的动态增加倍数
            }

            int sourceProRate = 0;
            foreach (KeyValuePair<int, Dictionary<string, List<string>>> box in AllBoxContrastNumbers)
            {
                Dictionary<string, List<string>> BoxContrastNumbers = box.Value;
                // Counts only contrast entries with a non-empty key, which are the ones carrying a
                // package code. This count sizes the middle progress level.
                int iSourceEntryCount = BoxContrastNumbers.Where(p => !p.Key.IsNullOrEmptyOrWhiteSpace()).ToList().Count();
                KeyValuePair<int, Dictionary<string, string>> securityCodeKV = securityCodes[box.Key];
                Dictionary<string, string> securityCodeDict = securityCodeKV.Value;
                KeyValuePair<int, List<BarCodeCorrespondingValue>> barCodeCorrespondingKV = BarCodeCorrespondings[box.Key];
                List<BarCodeCorrespondingValue> barCodeCorrespondings = barCodeCorrespondingKV.Value;
                // Stays null when fieldCodes is null or has no element at this box position, and
                // then no per-barcode overrides are applied for the box.
                Dictionary<string, Dictionary<string, string>> fieldCodeDict = null;
                if (fieldCodes != null && fieldCodes.Count() > box.Key)
                {
                    fieldCodeDict = fieldCodes[box.Key].Value;
                }


                int iTargetProcessIncrement = iProcessIncrement;  //中级 进度初始增量
                int iTargetProcessCount = 1; //中级 进度动态增加倍数
                if (iSourceEntryCount > 0)
                {
                    // Same splitting as the outer level, one level down: the box's share is
                    // divided among its package entries, falling back to a step of 1 with a
                    // multiplier.
                    iTargetProcessIncrement = iProcessIncrement / iSourceEntryCount;
                }
                if (iTargetProcessIncrement <= 0)
                {
                    iTargetProcessIncrement = 1;
                    iTargetProcessCount = iSourceEntryCount / iProcessIncrement; //控制进度的动态增加倍数
                }
                int iSourceProRate = 0;
                int targetProRate = 0;
                //源单分录行
                foreach (KeyValuePair<string, List<string>> contrastEntry in BoxContrastNumbers)
                {
                    DynamicObject srcObj = null;
                    int packageRowIndex = -1;
                    decimal boxCount = 0;
                    // iSourceCount advances once per box, not once per contrast entry. So every
                    // contrast entry in a box reads the same checked bill row. When boxes
                    // outnumber the checked rows, the inner loop ends at once.
                    if (iSourceCount >= objs.Count())
                    {
                        break;
                    }
                    else
                    {
                        srcObj = objs[iSourceCount];
                    }

                    if (contrastEntry.Value != null)
                    {
                        //2021.10.21 标准版 制造 补料 汇报单
                        if (sType.Equals("TBCREBARCODEROW"))
                        {
                            // Row-generation mode keeps repeated barcodes, so each repeat gets its
                            // own row. Other modes drop duplicates before blank values are
                            // filtered out.
                            barcodeNumbers = contrastEntry.Value.Where(p => !p.IsNullOrEmptyOrWhiteSpace()).ToList();
                        }
                        else
                        {
                            barcodeNumbers = contrastEntry.Value.Distinct().Where(p => !p.IsNullOrEmptyOrWhiteSpace()).ToList();
                        }
                        //§包装条码特殊处理
                        bool hasAdd = false;
                        if (!contrastEntry.Key.IsNullOrEmptyOrWhiteSpace())
                        {
                            // The package code is appended after the item barcodes, so its row is
                            // the last one of the batch created below.
                            barcodeNumbers.Add(contrastEntry.Key);
                            hasAdd = true;
                        }
                        int barcodeNumbersCount = barcodeNumbers.Where(p => !p.IsNullOrEmptyOrWhiteSpace()).ToList().Count();

                        int iTargetBarcodeProCount = iTargetProcessIncrement;  //条码插入 进度初始增量
                        int iTargetBarcodeProIncrement = 1; //条码插入进度动态增加倍数
                        if (barcodeNumbersCount > 0)
                        {
                            // Third progress level: the entry's share is divided per barcode, with
                            // the same fallback to a step of 1 and a multiplier when the division
                            // reaches 0.
                            iTargetBarcodeProCount = iTargetProcessIncrement / barcodeNumbersCount;
                        }
                        if (iTargetBarcodeProCount <= 0)
                        {
                            iTargetBarcodeProCount = 1;
                            iTargetBarcodeProIncrement = barcodeNumbersCount / iTargetProcessIncrement; //控制进度的动态增加倍数
                        }
                        int barCodeProRate = 0;

                        int selectBarcodeCount = barcodeNumbers.Where(p => !p.IsNullOrEmptyOrWhiteSpace()).Count();
                        // Creates all rows for this entry in one call. The loop then treats the
                        // current row index as the row for the first barcode and advances it once
                        // for each barcode it writes.
                        Model.BatchCreateNewEntryRow("FEntityToBar", selectBarcodeCount);
                        entryRow = Model.GetEntryCurrentRowIndex("FEntityToBar");

                        if (hasAdd)
                        {
                            // The package row is the last row of the batch. For example, 3 item
                            // barcodes plus the package code with entryRow 10 give 10 + 4 - 1 =
                            // 13.
                            packageRowIndex = entryRow + barcodeNumbers.Count() - 1;
                        }

                        foreach (string barcode in barcodeNumbers)
                        {
                            if (!barcode.IsNullOrEmptyOrWhiteSpace())
                            {
                                string securityCode = "";
                                if (!securityCodeDict.IsNullOrEmptyOrWhiteSpace())
                                {
                                    // Exact-key lookup of the barcode's security code.
                                    // FirstOrDefault yields null when the barcode has no entry,
                                    // and the value stays an empty string when the dictionary is
                                    // empty.
                                    securityCode = securityCodeDict.Where(q => q.Key == barcode).Select(q => q.Value).FirstOrDefault();
                                }

                                //根据条码号获取对应流水号
                                BarCodeCorrespondingValue barCodeCorresponding = barCodeCorrespondings?.Where(p => p.BarCode == barcode).FirstOrDefault();
                                iTargetCount += 1;
                                Dictionary<string, string> fieldsValue = new Dictionary<string, string>();
                                if (fieldCodeDict != null && fieldCodeDict.ContainsKey(barcode))
                                {
                                    fieldsValue = fieldCodeDict[barcode];
                                }

                                // modifiedNumbers is never null here, so this only skips barcodes
                                // already recorded in summary mode. Progress is still counted for
                                // skipped barcodes.
                                if (modifiedNumbers == null || (modifiedNumbers != null && !modifiedNumbers.Contains(barcode)))
                                {
                                    //明源单 分录
                                    foreach (KeyValuePair<Field, Field> kv in dictBarcodeDest)
                                    {
                                        //源单
                                        Field sourceField = kv.Key;
                                        //目标单 如果有的表单没有某个字段时，目标单 字段可以为空
                                        Field destField = dictBarcodeDest[sourceField];
                                        if (destField != null && destField.DynamicProperty != null)
                                        {
                                            //特殊的业务属性用Number
                                            if (destField is LotField)
                                            {
                                                // Lot fields not entered as plain text copy the
                                                // referenced object's number, falling back to the
                                                // row's "_Text" property. Text-mode lot fields copy
                                                // the "_Id" property instead.
                                                if ((destField as LotField).InputModel != LotField.Enum_InputModel.Text)
                                                {
                                                    DynamicObject destObj = null;
                                                    string valueStr = string.Empty;
                                                    if (destField.DynamicProperty.GetValue(srcObj) is DynamicObject)
                                                    {
                                                        destObj = (DynamicObject)destField.DynamicProperty.GetValue(srcObj);
                                                    }
                                                    if (destObj != null)
                                                    {
                                                        valueStr = Convert.ToString(destObj["number"]);
                                                    }
                                                    else if (srcObj.DynamicObjectType.Properties.Contains(destField.PropertyName + "_Text"))
                                                    {
                                                        valueStr = Convert.ToString(srcObj[destField.PropertyName + "_Text"]);
                                                    }
                                                    Model.SetValue(sourceField.Key, valueStr, entryRow);
                                                }
                                                else if (srcObj.DynamicObjectType.Properties.Contains(destField.PropertyName + "_Id"))
                                                {
                                                    Model.SetValue(sourceField.Key, srcObj[destField.PropertyName + "_Id"], entryRow);
                                                }
                                            }
                                            else if (destField is RelatedFlexGroupField)
                                            {
                                                // The pattern matches an optional sign followed by
                                                // digits, including an empty string. A
                                                // numeric-looking id falls back to 0 when no object
                                                // is referenced; otherwise the fallback is an empty
                                                // string.
                                                if (Regex.IsMatch(srcObj[destField.PropertyName + "_Id"].ToString(), @"^[+-]?\d*$"))
                                                {
                                                    var relatedObjValue = destField.DynamicProperty.GetValue(srcObj) as DynamicObject;
                                                    Model.SetItemValueByID(sourceField.Key, relatedObjValue.IsNullOrEmptyOrWhiteSpace() ? 0 : relatedObjValue["Id"], entryRow);
                                                }
                                                else
                                                {
                                                    var relatedObjValue = destField.DynamicProperty.GetValue(srcObj) as DynamicObject;
                                                    Model.SetItemValueByID(sourceField.Key, relatedObjValue.IsNullOrEmptyOrWhiteSpace() ? "" : relatedObjValue["Id"], entryRow);
                                                }
                                            }
                                            else
                                            {
                                                // Copies the value as is. Then, when the bill row
                                                // also has a non-empty "_Id" property for the field,
                                                // the value is set again by id so that base-data
                                                // fields are resolved from their id.
                                                Model.SetValue(sourceField.Key, destField.DynamicProperty.GetValue(srcObj), entryRow);

                                                //过滤出条目中的 基础资料 再将 属性_Id的值 赋值给 基础资料字段，避免基础资料的属性_Id为空而报错
                                                if (srcObj.DynamicObjectType.Properties.Contains(destField.PropertyName + "_Id") && !srcObj[destField.PropertyName + "_Id"].IsNullOrEmptyOrWhiteSpace())
                                                {
                                                    Model.SetItemValueByID(sourceField.Key, srcObj[destField.PropertyName + "_Id"], entryRow);
                                                }
                                            }


                                        }
                                    }

                                    //单据字段的特殊处理
                                    foreach (var fieldCodeKV in fieldsValue)
                                    {
                                        // Per-barcode field values are applied after the rule
                                        // mapping, so they overwrite mapped values for the same
                                        // field. They are matched to barcode fields by FieldName,
                                        // ignoring case.
                                        var destField = barFields.FirstOrDefault(p => p.FieldName.EqualsIgnoreCase(fieldCodeKV.Key));
                                        if (destField != null)
                                        {
                                            Model.SetValue(destField.Key, fieldCodeKV.Value, entryRow);
                                        }
                                    }
                                    //条码规则储存条码规则 载体主键
                                    Model.SetValue("FBarCodeFieldRuleToBar", srcObj["BARCODEFIELDRULE"], entryRow);
                                    // FBARCODE receives the barcode itself. FDOCUMENTSTATUS is
                                    // cleared so the new row counts as not yet printed.
                                    Model.SetValue("FBARCODE", barcode, entryRow);
                                    //生成"未打印"
                                    Model.SetValue("FDOCUMENTSTATUS", "", entryRow);
                                    Model.SetValue("FSecurityCode", securityCode, entryRow);
                                    if (barCodeCorresponding != null)
                                    {
                                        Model.SetValue("FLowNo", barCodeCorresponding.FlowNo, entryRow);
                                        Model.SetValue("FShortFlowNo", barCodeCorresponding.ShortFlowNo, entryRow);
                                    }
                                    // Item rows point to their package code. The package row
                                    // itself is left without an FPackaging value.
                                    if (!contrastEntry.Key.IsNullOrEmptyOrWhiteSpace() && entryRow != packageRowIndex)
                                    {
                                        Model.SetValue("FPackaging", contrastEntry.Key, entryRow);
                                    }
                                    Model.SetValue("FSrcIdToBar", srcObj["SrcId"], entryRow);   //源单Id
                                    Model.SetValue("FSrcEntryIDToBar", srcObj["SrcEntryId"], entryRow);   //源单明细ID

                                    //如果是包装条码列时，则采用箱码规则和箱码模板
                                    if (!type.IsNullOrEmptyOrWhiteSpace())
                                    {          
                                        DynamicObject boxRule = srcObj["BARCODEBOXRULE"] as DynamicObject;
                                        Model.SetValue("FBarCodeRuleToBar", boxRule, entryRow);
                                        var boxModel = Model.GetValue("FBarCodeBoxModel");
                                        Model.SetValue("FBarCodeModelToBar", boxModel, entryRow);
                                    }
                                    else
                                    {
                                        var model = Model.GetValue("FBarCodeModel");
                                        Model.SetValue("FBarCodeModelToBar", model, entryRow);
                                    }

                                    if (isPrintCustCode)
                                    {
                                        var custModel = Model.GetValue("FBarCodeCustModel");
                                        Model.SetValue("FBarCodeCustModelToBar", custModel, entryRow);
                                    }

                                    // Package row: its quantity comes from qtyDic under the
                                    // package code, and its weights come from the bill row's box
                                    // tare and box gross weights instead of the item weights.
                                    if (hasAdd && entryRow == packageRowIndex)
                                    {
                                        decimal packageQty = qtyDic[barcode];

                                        Model.SetValue("FQtyToBar", packageQty, entryRow);
                                        var BarCodeTareWeight = Convert.ToDecimal(srcObj["BoxTareWeight"]);
                                        Model.SetValue("FTareWeightToBar", BarCodeTareWeight, entryRow);
                                        var BarCodeGrossWeight = Convert.ToDecimal(srcObj["BoxGrossWeight"]);
                                        Model.SetValue("FGrossWeightToBar", BarCodeGrossWeight, entryRow);
                                        // Compares the package quantity with the number of item
                                        // barcodes. For example, 3 item rows with a package
                                        // quantity of 5 give 5 > 3, so the box is flagged as the
                                        // last box.
                                        if (packageQty > barcodeNumbers.Count() - 1)
                                        {
                                            Model.SetValue("FIsLastBox", true, entryRow);
                                        }

                                        //如果是箱码时，则采用箱码规则和箱码模板
                                        DynamicObject boxRule = srcObj["BARCODEBOXRULE"] as DynamicObject;
                                        Model.SetValue("FBarCodeRuleToBar", boxRule, entryRow);
                                        var boxModel = Model.GetValue("FBarCodeBoxModel");
                                        Model.SetValue("FBarCodeModelToBar", boxModel, entryRow);

                                        hasAdd = false;
                                        // After the package row, hasAdd is cleared, so any later
                                        // row is treated as an item row, and packageRowIndex stays
                                        // on the package row for the totals below.
                                        packageRowIndex = entryRow;
                                    }
                                    else
                                    {
                                        iTargetCountEntry += 1;
                                        // A missing Qty counts as 0 and a missing MinPackCount as
                                        // 1. The per-barcode quantity is read from qtyDic and
                                        // added to the box total only when both are positive.
                                        decimal barCodeCount = (srcObj["Qty"]) != null ? Convert.ToDecimal(srcObj["Qty"]) : 0;
                                        decimal barCodeMinCount = (srcObj["MinPackCount"]) != null ? Convert.ToDecimal(srcObj["MinPackCount"]) : 1;
                                        var BarCodeTareWeight = Convert.ToDecimal(srcObj["TareWeight"]);
                                        Model.SetValue("FTareWeightToBar", BarCodeTareWeight, entryRow);
                                        var BarCodeGrossWeight = Convert.ToDecimal(srcObj["GrossWeight"]);
                                        Model.SetValue("FGrossWeightToBar", BarCodeGrossWeight, entryRow);
                                        if (barCodeCount > 0 && barCodeMinCount > 0)
                                        {

                                            var realBarCodeCount = qtyDic[barcode];

                                            // A barcode holding less than the minimum pack is
                                            // flagged as the last box. For example, MinPackCount
                                            // 10 and a quantity of 4 set FIsLastBox.
                                            if (realBarCodeCount < barCodeMinCount)
                                            {
                                                Model.SetValue("FIsLastBox", true, entryRow);
                                            }
                                            Model.SetValue("FQtyToBar", realBarCodeCount, entryRow);
                                            boxCount += realBarCodeCount;
                                        }
                                    }
                                    Model.SetValue("FBILLNAME", _sFormId, entryRow);

                                    //触发计算
                                    View.InvokeFieldUpdateService("FQtyToBar", entryRow);
                                    View.InvokeFieldUpdateService("FBillCodeToBar", entryRow);
                                    // Records the written row for the caller through the ref list.
                                    // entryRow then moves to the next row of the batch.
                                    newRowIndex.Add(entryRow);
                                    entryRow++;

                                    if (sType.Equals("TBCREBARCODESUM"))
                                    {
                                        if (modifiedNumbers != null)
                                        {
                                            modifiedNumbers.Add(barcode);
                                        }
                                    }

                                    //如果当前条码已存在，则将该条条码以红色字体显示
                                    if (existedNumbers != null && existedNumbers.Contains(barcode))
                                    {
                                        // entryRow has already been advanced, so entryRow - 1 is
                                        // the row just written. A barcode listed in existedNumbers
                                        // is shown in red.
                                        EntryGrid egird = this.View.GetControl<EntryGrid>("FEntityToBar");
                                        egird.SetForecolor("FBarCode", "#FF0000", entryRow - 1);
                                    }
                                }
                                barCodeProRate += 1;
                                if (barCodeProRate % iTargetBarcodeProIncrement == 0)
                                {
                                    // Stores the progress value in the view session under
                                    // ProcessRateValue when the barcode counter reaches a multiple
                                    // of the step multiplier.
                                    this.View.Session["ProcessRateValue"] = targetProRate + barCodeProRate % iTargetBarcodeProIncrement * iTargetBarcodeProCount;
                                }
                            }
                        }
                    }
                    // For each barcode in barcodeDic, this finds the existing barcode row with the
                    // same barcode, ignoring case, and marks it as packaged. Its quantity is added
                    // to this entry's box total. This runs again for every contrast entry.
                    if (barcodeDic != null)
                    {
                        Entity entity = this.View.BusinessInfo.GetEntity("FEntityToBar");
                        foreach (KeyValuePair<string, decimal> keyValuePair in barcodeDic)
                        {
                            var row = this.Model.GetEntityDataObject(entity).Where(p => Convert.ToString(p["BarCode"]).EqualsIgnoreCase(Convert.ToString(keyValuePair.Key))).FirstOrDefault();
                            int rowIndex = this.Model.GetRowIndex(entity, row);
                            if (!type.IsNullOrEmptyOrWhiteSpace())
                            {
                                // With a type set, the package reference is the first value of the
                                // contrast entry rather than its key.
                                Model.SetValue("FPackaging", contrastEntry.Value.FirstOrDefault(), rowIndex);
                            }
                            else
                            {
                                Model.SetValue("FPackaging", contrastEntry.Key, rowIndex);
                            }                          
                            Model.SetValue("FIsPackage", true, rowIndex);
                            boxCount += keyValuePair.Value;
                        }
                    }

                    //底部汇总值
                    if (packageRowIndex != -1)
                    {
                        // Writes the accumulated item quantities and barcodeDic quantities as the
                        // box quantity of the package row. This is done only when the entry
                        // produced a package row.
                        this.Model.SetValue("FBoxQtyToBar", boxCount, packageRowIndex);

                        iTargetCount += 1;
                    }

                    iSourceProRate += 1;
                    //进度动态
                    if (iSourceProRate % iTargetProcessCount == 0)
                    {
                        // Middle-level progress: it is updated each time the count of processed
                        // contrast entries reaches a multiple of iTargetProcessCount, and the
                        // barcode level builds on this value.
                        targetProRate = sourceProRate + iSourceProRate % iTargetProcessCount * iTargetProcessIncrement;
                        this.View.Session["ProcessRateValue"] = targetProRate;
                    }
                }
                iSourceCount += 1;
                //进度动态
                if (iSourceCount % iProcessCount == 0)
                {
                    // Outer-level progress: it is updated every iProcessCount boxes, and the
                    // middle level builds on this value.
                    sourceProRate = iSourceCount % iProcessCount * iProcessIncrement;
                    this.View.Session["ProcessRateValue"] = sourceProRate;
                }

                // Logs, after each box, how many boxes have been completed so far, using
                // iSourceCount.
                UNWLogger.Info(this.Context, "SetBarCodeValue", string.Format(ResManager.LoadKDString("源单分录{0}行 全部生成分录数据完成", "2fb244890b1043ab", "APP_ISVPAAC2016062210550"), iSourceCount));

            }
            DateTime beginDate = System.DateTime.Now;

            DateTime endDate = System.DateTime.Now;
            TimeSpan ts = endDate - beginDate;
        }
    }
}
