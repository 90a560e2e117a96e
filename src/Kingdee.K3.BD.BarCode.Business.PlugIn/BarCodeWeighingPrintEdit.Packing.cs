/*
 * Supports the weighing-and-print bill form's packing work. PackEntryProperties turns stock-up
 * rows into a JSON array of entries. It groups rows that share non-quantity field values and the
 * same source bill and entry ids, lists each row's barcode, quantity and package under
 * "barcodelist", and sums the quantity fields of each group. GetFieldList picks the fields that
 * take part by reading barcode rule items and form metadata, and GetPropertiesValue turns one
 * field of a row into a string. CreatePacking works on the open form: it totals the FEntityToBar
 * rows not yet marked as packages and asks BarCoder for a package barcode against the focused
 * FEntityToBill row. It then writes the totals onto the new box row, can save the form, and
 * finally writes back, locks rows and prints.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.App.Core;
using Kingdee.K3.BD.BarCode.App.Core.BarCodeItem;
using Kingdee.K3.BD.BarCode.Core.DataModel.Service;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using SelectorItemInfo = Kingdee.BOS.Core.Metadata.SelectorItemInfo;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 条码称重打印表单插件
    /// </summary>
    public partial class BarCodeWeighingPrintEdit: AbstractBillPlugIn
    {
        /// <summary>
        /// Builds one JSON object per group of stock-up rows and skips null rows. A row whose
        /// grouping key is already known adds a barcodelist item to that group and raises its
        /// quantity fields. Example: two rows for the same source bill and entry, with equal
        /// non-quantity values and QtyToBar 5 and 3, give one object whose barcodelist has two
        /// items and whose main quantity goes from 5 to 8. Output order follows the first
        /// appearance of each group.
        /// </summary>
        public JArray PackEntryProperties(Context context, CreateBillModel billArgObj, DynamicObject[] stockUpDataBySrcs)
        {
            // 获取搜集数据，整理拆码属性
            var barcodeStockUpService = new BarCodeStockUpService();
            string mainQtyKey = string.Empty;
            var needAddFields = new List<ScanConfigFieldModel>();
            // GetFieldList fills mainQtyKey by ref with the barcode field key of the last quantity
            // field it finds. It stays empty when there is none, and then each quantity field is
            // summed from its own "ToBar" property.
            needAddFields = GetFieldList(context, billArgObj, ref mainQtyKey);


            var resultData = new List<JObject>();
            // Maps each grouping key to the index of its object in resultData. packageNumber
            // equals resultData.Count at each insertion, so the stored index points at the object
            // just added.
            Dictionary<string, int> groupItem = new Dictionary<string, int>();
            int packageNumber = 0;
            foreach (var stockUpDataBySrc in stockUpDataBySrcs)
            {
                var jsonEntrys = new JObject();
                if (stockUpDataBySrc != null)
                {
                    string propValue = string.Empty;
                    string addStr = string.Empty;
                    // Only fields whose target-form field lives in an entry entity get a JSON
                    // property. Quantity fields stay out of the key, so rows that differ only in
                    // quantity can merge.
                    foreach (var field in needAddFields)
                    {
                        if (field.FieldIsEntry)
                        {
                            propValue = GetPropertiesValue(field, stockUpDataBySrc);
                            // GetPropertiesValue may rename a FLot key to "FLot_Text" before this
                            // line reads BarcodeFieldKey, and the rename stays on the shared field
                            // model for later rows.
                            jsonEntrys.Add(new JProperty(field.BarcodeFieldKey, propValue));
                        }
                        if (!(field.Field is QtyField))
                        {
                            addStr += propValue;
                        }
                    }
                    // 物料字段，批号字段以及源单单据编号，行号字段，保证为同一包装物源相同，其他字段相同时才能合并数量
                    string fsrcbillid = Convert.ToString(stockUpDataBySrc["SrcIdToBar"]);
                    string fsrcentryid = Convert.ToString(stockUpDataBySrc["SrcEntryIdToBar"]);
                    // The source bill id and entry id close the key, so rows from different source
                    // lines never merge, even with identical field values.
                    addStr += (fsrcbillid + fsrcentryid);
                    if (!groupItem.Keys.Contains(addStr))
                    {
                        // First row of a new group: its field values become the group's values,
                        // and its own barcode, quantity and package start the barcodelist.
                        JArray packs = new JArray();
                        jsonEntrys.Add(new JProperty("fsrcBillId", fsrcbillid));
                        jsonEntrys.Add(new JProperty("fsrcEntryId", fsrcentryid));
                        jsonEntrys.Add(new JProperty("fsrcSubEntryId", ""));
                        var packItem = new JObject();
                        var barcode = Convert.ToString(stockUpDataBySrc["BarCode"]);
                        var qty = Convert.ToString(stockUpDataBySrc["QtyToBar"]);
                        packItem.Add(new JProperty("barcode", barcode));
                        packItem.Add(new JProperty("qty", qty));
                        packItem.Add(new JProperty("packagebarcode", Convert.ToString(stockUpDataBySrc["Packaging"])));
                        packs.Add(packItem);
                        jsonEntrys.Add(new JProperty("barcodelist", packs));
                        groupItem.Add(addStr, packageNumber);
                        resultData.Add(jsonEntrys);
                        packageNumber += 1;
                    }
                    else if (groupItem.Keys.Contains(addStr))
                    {
                        var packItem = new JObject();
                        var barcode = Convert.ToString(stockUpDataBySrc["BarCode"]);
                        var qty = Convert.ToString(stockUpDataBySrc["QtyToBar"]);
                        packItem.Add(new JProperty("barcode", barcode));
                        packItem.Add(new JProperty("qty", qty));
                        packItem.Add(new JProperty("packagebarcode", Convert.ToString(stockUpDataBySrc["Packaging"])));
                        // Later rows of a group only add a barcodelist item and raise quantities.
                        // Their non-quantity values are not written to the group object.
                        int index = Convert.ToInt32(groupItem[addStr]);
                        var packs = resultData[index]["barcodelist"] as JArray;
                        packs.Add(packItem);
                        foreach (var field in needAddFields)
                        {
                            if (field.Field is QtyField)
                            {
                                // The main quantity field adds the row's QtyToBar, the same value
                                // listed in barcodelist. Other quantity fields add their own
                                // "ToBar" property. The stored value starts as the string from
                                // GetPropertiesValue and becomes a decimal after the first merge.
                                if (field.BarcodeFieldKey.Equals(mainQtyKey))
                                {
                                    resultData[index][field.BarcodeFieldKey] = Convert.ToDecimal(resultData[index][field.BarcodeFieldKey].ToString()) + Convert.ToDecimal(qty);
                                }
                                else
                                {
                                    resultData[index][field.BarcodeFieldKey] = Convert.ToDecimal(resultData[index][field.BarcodeFieldKey].ToString()) + Convert.ToDecimal(stockUpDataBySrc[field.Field.PropertyName + "ToBar"]);
                                }
                            }
                        }
                    }
                }
            }
            // Copies the grouped objects into the returned JArray; empty input yields an empty
            // array.
            JArray availableItem = new JArray();
            foreach (var item in resultData)
            {
                availableItem.Add(item);
            }
            return availableItem;
        }

        /// <summary>
        /// 获取搜集属性列表
        /// </summary>
        /// <param name="context"></param>
        /// <param name="billArgObj"></param>
        /// <param name="mainQtyKey"></param>
        /// <returns></returns>
        public List<ScanConfigFieldModel> GetFieldList(Context context, CreateBillModel billArgObj, ref string mainQtyKey)
        {
            var fieldList = new List<ScanConfigFieldModel>();
            var selectInfo = new List<SelectorItemInfo>();
            selectInfo.Add(new SelectorItemInfo("FBARCODEFIELDKEY"));

            // Each config entry is resolved in two steps. The barcode rule item for the target
            // bill form and field key gives BARCODEFIELDKEY, and that key must name a field on the
            // UN_BarCodeWeighingPrint form. Entries failing either step are dropped, so the result
            // can be shorter than ScanConfigEntryObjs.
            foreach (var configEntry in billArgObj.ScanConfigEntryObjs)
            {
                ScanConfigFieldModel scanConfigField = new ScanConfigFieldModel();
                if (configEntry != null)
                {
                    // 采集条码规则条目获取，业务对象字段对应对象，判断条码字段是否主条码
                    var filter = OQLFilter.CreateHeadEntityFilter($"FBILLFORMID='{Convert.ToString(billArgObj.TargetBillFormId)}' AND FFIELDKEY='{Convert.ToString(configEntry["FFieldKey"])}'");
                    // Only the first matching rule item is used, and the query selects just
                    // FBARCODEFIELDKEY.
                    var barcoderule = BusinessDataServiceHelper.Load(context, "BD_BarCodeItem", selectInfo, filter).FirstOrDefault();
                    if (barcoderule != null)
                    {
                        var barcodeFieldKey = Convert.ToString(barcoderule["BARCODEFIELDKEY"]);
                        Field field = ((FormMetadata)MetaDataServiceHelper.Load(context, "UN_BarCodeWeighingPrint", true)).BusinessInfo.GetFieldList().FirstOrDefault(p => StringUtils.EqualsIgnoreCase(p.Key, Convert.ToString(barcodeFieldKey)));
                        if (field != null)
                        {
                            // The target bill's field decides FieldIsEntry. It is false when the
                            // key is missing there or the field sits in a non-entry entity.
                            var targetFormFieldList = ((FormMetadata)MetaDataServiceHelper.Load(context, billArgObj.TargetBillFormId, true)).BusinessInfo.GetFieldList();
                            var targetField = targetFormFieldList.FirstOrDefault(p => StringUtils.EqualsIgnoreCase(p.Key, Convert.ToString(configEntry["FFieldKey"])));
                            scanConfigField.Field = field;
                            scanConfigField.BarcodeFieldKey = barcodeFieldKey;
                            scanConfigField.IsMatch = Convert.ToBoolean(configEntry["ISMATCH"]);
                            scanConfigField.FieldIsEntry = targetField != null && targetField.Entity.EntityType == EntityType.ENTRY;
                            if (field is QtyField)
                            {
                                // Each quantity field overwrites mainQtyKey, so with several of
                                // them the last in config order wins.
                                mainQtyKey = barcodeFieldKey;
                            }
                            fieldList.Add(scanConfigField);
                        }
                    }
                }
            }
            return fieldList;
        }
        /// <summary>
        /// Reads one field of a stock-up row as a string. Row properties use the weighing form's
        /// property name plus "ToBar". Base data and assistant fields yield the referenced object's
        /// Id, or "0" when it is empty; flex groups use the "_Id" value, dates "yyyy-MM-dd" (empty
        /// when blank) and check boxes "1" or "0". BasePropertyField values come from the object
        /// held by their controlling base data field.
        /// </summary>
        public string GetPropertiesValue(ScanConfigFieldModel field, DynamicObject stockUpDataBySrc)
        {
            string value = string.Empty;
            if (!(field.Field is BasePropertyField))
            {
                var propName = field.Field.PropertyName + "ToBar";
                // 1.是否基础资料字段
                // 2.是否辅助资料字段
                if (field.Field is BaseDataField || field.Field is AssistantField)
                {
                    // 2.1 特殊字段处理FLot  关联采集条码值类型为 已建档的条码实体
                    if (!(field.Field is LotField))
                    {
                        var propValue = stockUpDataBySrc[propName] as DynamicObject;
                        if (propValue != null)
                        {
                            value = Convert.ToString(propValue["Id"]);
                        }
                        else
                        {
                            value = "0";
                        }
                    }
                    else if (field.Field is LotField && DynamicObjectUtils.Contains(stockUpDataBySrc, propName + "_Text"))
                    {
                        value = Convert.ToString(stockUpDataBySrc[propName + "_Text"]);
                        if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(value))
                        {
                            var lotField = stockUpDataBySrc[propName] as DynamicObject;
                            if (lotField != null)
                            {
                                value = Convert.ToString(lotField["Number"]).Trim();
                            }
                        }
                    }
                    else
                    {
                        value = "";
                    }
                }
                //2.2 辅助属性
                else if (field.Field is RelatedFlexGroupField)
                {
                    // The flex group value comes from the "_Id" property and is passed through
                    // Int64, so it is written as a plain integer string.
                    var longValue = Convert.ToInt64(Convert.ToString(stockUpDataBySrc[propName + "_Id"]));
                    value = Convert.ToString(longValue);
                }
                // 2.3 数量字段
                else if (field.Field is QtyField)
                {
                    value = Convert.ToString(stockUpDataBySrc[propName]);
                }
                // 2.4 日期类型
                else if (field.Field is DateField || field.Field is DateTimeField)
                {
                    value = ObjectUtils.IsNullOrEmptyOrWhiteSpace(stockUpDataBySrc[propName]) ? "" : Convert.ToDateTime(stockUpDataBySrc[propName]).ToString("yyyy-MM-dd");
                }
                // 2.5 复选框类型
                else if (field.Field is CheckBoxField)
                {
                    value = Convert.ToBoolean(stockUpDataBySrc[propName]) ? "1" : "0";
                }
                else if (field.Field.PropertyName.Equals("BarCode"))
                {
                    value = Convert.ToString(stockUpDataBySrc[field.Field.PropertyName]);
                }
                else
                {
                    value = Convert.ToString(stockUpDataBySrc[propName]);
                }
            }
            else
            {
                // 2.6 跨表字段
                var controlField = field.Field.ControlField as BaseDataField;
                // 2.6.1 BasePropertyField
                if (controlField != null && field.Field is BasePropertyField)
                {
                    var refFieldKey = ((BasePropertyField)field.Field).SourceField.PropertyName;
                    if (stockUpDataBySrc.DynamicObjectType.Properties.Contains(controlField.PropertyName + "ToBar"))
                    {
                        var controlValue = stockUpDataBySrc[controlField.PropertyName + "ToBar"] as DynamicObject;
                        if (controlValue != null && controlValue.DynamicObjectType.Properties.Contains(refFieldKey))
                        {
                            value = Convert.ToString(controlValue[refFieldKey]);
                        }
                    }
                }
            }
            // A non-empty lot value renames the key to "FLot_Text" on the shared field model. The
            // check against "FLot" ignores case, so a key already renamed is not suffixed again.
            if (StringUtils.EqualsIgnoreCase(field.BarcodeFieldKey, "FLot") && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(value))
            {
                field.BarcodeFieldKey = field.BarcodeFieldKey + "_Text";
            }
            return value;
        }

        /// <summary>
        /// 创建包装物
        /// </summary>
        public void CreatePacking()
        {
            var groupRows = new List<int>();
            var entryToBarCode = this.View.BusinessInfo.GetEntity("FEntityToBar");
            // Only FEntityToBar rows whose FIsPackage reads "False" are packed, so box rows made
            // earlier are left out.
            var entryRows = this.Model.GetEntityDataObject(entryToBarCode).Where(p => StringUtils.EqualsIgnoreCase(p["FIsPackage"].ToString(), "False"));
            var dicBarCodeQty = new Dictionary<string, decimal>();
            var strDetailQtyInfo = new System.Text.StringBuilder();
            decimal boxQty = 0;
            decimal boxTareWeight = 0;
            decimal boxGrossWeight = 0;
            foreach (var entry in entryRows)
            {
                var barCode = Convert.ToString(entry["BarCode"]);
                var qty = Convert.ToDecimal(entry["QtyToBar"]);
                // Dictionary.Add throws when two rows carry the same barcode.
                dicBarCodeQty.Add(barCode, qty);
                boxQty += qty;
                var tareWeight = Convert.ToDecimal(entry["TareWeightToBar"]);
                boxTareWeight += tareWeight;
                var grossWeight = Convert.ToDecimal(entry["GrossWeightToBar"]);
                boxGrossWeight += grossWeight;
                // Example: rows with QtyToBar 5 and 3, tare 0.2 and 0.3 and gross 5.5 and 3.6 give
                // boxQty 8, boxTareWeight 0.5 and boxGrossWeight 9.1. The detail string lists each
                // quantity followed by ';'.
                strDetailQtyInfo.Append(qty + ";");
            }
            ;
            // Nothing happens when there are no unpacked rows.
            if (dicBarCodeQty != null && dicBarCodeQty.Count() > 0)
            {
                // 获取所选中分录行
                var focusRow = 0;
                DynamicObject currentEntryRowData = null;
                // The focused FEntityToBill row becomes the only checked row, because the package
                // barcode below is created for the checked rows.
                this.Model.TryGetEntryCurrentRow("FEntityToBill", out currentEntryRowData, out focusRow);
                var cntRM = this.Model.GetEntryRowCount("FEntityToBill");
                for (var i = 0; i < cntRM; i++)
                {
                    if (i == focusRow)
                    {
                        this.Model.SetValue("FBillCheckBox", true, i);
                    }
                    else
                    {
                        // The focused row is set normally, while the other rows are set inside
                        // BeginIniti/EndIniti and then refreshed cell by cell with UpdateView.
                        this.Model.BeginIniti();
                        this.Model.SetValue("FBillCheckBox", false, i);
                        this.Model.EndIniti();
                        this.View.UpdateView("FBillCheckBox", i);
                    }
                }
                // Box totals go onto the focused row: one box, the summed quantity, the number of
                // barcodes as carton size, and the summed weights. FCreateBoxNumber is set back to
                // 0 once the box is made.
                this.Model.SetValue("FCreateBoxNumber", 1, focusRow);
                this.Model.SetValue("FBoxQty", boxQty, focusRow);
                this.Model.SetValue("FCartonSizeB", dicBarCodeQty.Count(), focusRow);
                this.Model.SetValue("FBoxTareWeight", boxTareWeight, focusRow);
                this.Model.SetValue("FBoxGrossWeight", boxGrossWeight, focusRow);
                // 获得数据构造dataset
                var extDataSet = new Kingdee.BOS.Core.ExtendedDataEntitySet();
                // The data object is parsed into extended entities to find the checked bill rows,
                // and billSelectRows[0] is the focused row checked above.
                extDataSet.Parse(new[] { this.Model.DataObject }, this.View.Model.BusinessInfo);
                var billSelectRows = extDataSet.FindByEntityKey("FEntityToBill").Where(p => StringUtils.EqualsIgnoreCase(p.DataEntity["BillCheckBox"].ToString(), "True")).ToArray();
                var barcoderPlugin = new BarCoder();
                var barCodeCreateResult = new Kingdee.K3.BD.BarCode.Core.BarCodeCreateResult();
                // 获取箱号
                var packageBarcodeNo = barcoderPlugin.CreatePackageBarCode(this.Context, this.View.BusinessInfo, billSelectRows[0], this._sFormId, dicBarCodeQty);
                if (packageBarcodeNo.AllDataRight)
                {

                    // SetBarCodeValue adds the generated box rows to groupRows by ref. The first
                    // of them is marked as a package and receives the weights, the box quantity
                    // and the detail string.
                    SetBarCodeValue(packageBarcodeNo.BoxContrastNumbers, packageBarcodeNo.SecurityCodes, "TBCREBARCODEROW", packageBarcodeNo.FieldCodes, packageBarcodeNo.CodeQtyDic, packageBarcodeNo.BarCodeCorrespondings, ref groupRows, packageBarcodeNo.ExistedNumbers, dicBarCodeQty, "1");
                    if (groupRows != null && groupRows.Count() > 0)
                    {
                        this.Model.SetValue("FIsPackage", true, groupRows[0]);
                    }
                    // 回写箱规格成箱条码
                    this.Model.SetValue("FCreateBoxNumber", 0, focusRow);
                    this.Model.SetValue("FTareWeightToBar", boxTareWeight, groupRows[0]);
                    this.Model.SetValue("FGrossWeightToBar", boxGrossWeight, groupRows[0]);
                    this.Model.SetValue("FBoxQtyToBar", boxQty, groupRows[0]);
                    // TrimEnd removes the trailing ';' left by the collecting loop, turning "5;3;"
                    // into "5;3".
                    this.Model.SetValue("FDetailQty", strDetailQtyInfo.ToString().TrimEnd(';'), groupRows[0]);
                }
                else
                {
                    // On failure the error text is shown, and nothing is saved, written back or
                    // printed.
                    base.View.ShowErrMessage(packageBarcodeNo.ErrInfo, string.Empty, MessageBoxType.Notice);
                    return;
                }
                SetComboItems();
                // barcodeSysParm is reloaded for the current organization and _sFormId before its
                // flag is checked.
                barcodeSysParm = BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(this.Context, this.Context.CurrentOrganizationInfo.ID, _sFormId);
                if (barcodeSysParm.AutoSavePrintRecord)
                {
                    // The form data is saved with FFormId set to the bill form's id and metadata
                    // caching off. DataChanged is then cleared, so the form no longer counts as
                    // changed.
                    var operateOption = OperateOption.Create();
                    OperateOptionUtils.SetCacheMetadata(operateOption, false);
                    var modelObj = this.Model.DataObject;
                    modelObj["FFormId"] = this.Model.BillBusinessInfo.GetForm().Id;
                    BusinessDataServiceHelper.Save(this.Context, this.Model.BillBusinessInfo, modelObj, operateOption, "");
                    this.View.UpdateView("FBILLCODEHEAD");
                    this.Model.DataChanged = false;
                }
                WriteBackBarcodeToBill();
                // 跳转页签
                this.View.GetControl<BOS.Core.DynamicForm.PlugIn.ControlModel.TabControl>("FTab").SelectedIndex = 1;
                // 关联打印单据生成的箱条码行
                var realSelectRows = billSelectRows.Select(p => Convert.ToInt32(p.DataEntity["Seq"])).ToList();
                SetBillRowLocked(realSelectRows);
                PrintBarCode("print", groupRows);
            }

        }
    }
}
