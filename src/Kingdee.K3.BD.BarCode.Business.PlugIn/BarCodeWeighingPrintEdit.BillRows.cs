/*
 * Fills the "FEntityToBill" entry from source-bill detail objects. CreateBillRows appends one row
 * per detail, and ModifyBillRow rewrites one existing row. Both copy values through the
 * field-correspondence map, with their own handling for material, lot and base-data fields.
 * InitCustParam reads the form-open custom parameters into instance fields; when opened with
 * isFromBill 1 it also sets the header FSourceeBill and FBarCodeRule values that CreateBillRows
 * later reads back, and it loads _billFormMetaData, which the base-data lookup in both row methods
 * uses. SetComboField loads _noteTemplates into three template combo editors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.BD.BarCode.Common.Model;
using Kingdee.K3.BD.BarCode.Core;
using Kingdee.K3.BD.BarCode.Core.BarCodeGenerator;
using System.Data;
using Kingdee.K3.BD.BarCode.Business.PlugIn.BillPlugIn;
using Newtonsoft.Json;
using Kingdee.BOS.Util.Pagination;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using Kingdee.K3.SCM.ServiceHelper;
using Kingdee.BOS.Core.List;
using Kingdee.K3.BD.ServiceHelper;
using Kingdee.K3.BD.NewCode.Common.Services;
using Kingdee.K3.BD.BarCode.App.Core.GenerateBarCode;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.Util;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.App.Core.Utils;
using Kingdee.K3.FIN.ServiceHelper;
using Kingdee.K3.BD.NewCode.Core;
namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    public partial class BarCodeWeighingPrintEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// 将源单明细插入单据详细
        /// </summary>
        /// <param name="billDetils"></param>
        /// <param name="entity"></param>
        /// <param name="DicFieldCorresMap"></param>
        private void CreateBillRows(DynamicObjectCollection billDetils, EntryEntity entity, Dictionary<string, BarCodeBillCorrespondInfo> DicFieldCorresMap)
        {
            try
            {
                // Starting from the current row count makes new rows append after existing ones.
                // CreateNewEntryRow adds one row per detail and index advances in step at the end
                // of the loop. For example, 3 existing rows and 2 details write rows 3 and 4.
                int index = this.Model.GetEntryRowCount("FEntityToBill");//获取当前行数
                // Header values are read once before the loop and copied onto every new row.
                // ToString throws if the template value is null, which lands in the outer catch
                // that clears both entries.
                string codeModel = this.View.Model.GetValue("FBARCODEMODEL").ToString();
                string codeCustModel = this.View.Model.GetValue("FBarCodeCustModel").ToString();
                bool printCustFlag = Convert.ToBoolean(this.View.Model.GetValue("FPrintCustCode"));
                DynamicObject codeRule = this.View.Model.GetValue("FBarCodeRule") as DynamicObject;
                DynamicObject codeBoxRule = this.View.Model.GetValue("FBarCodeBoxRule") as DynamicObject;
                DynamicObject codeFieldRule = this.View.Model.GetValue("FBarCodeFieldRule") as DynamicObject;
                DynamicObject centreRule = this.View.Model.GetValue("FCentreBoxRule") as DynamicObject;
                DynamicObject bigBoxRule = this.View.Model.GetValue("FBigBoxRule") as DynamicObject;
                DynamicObject fSourceBillDyn = this.View.Model.GetValue("FSourceeBill") as DynamicObject;
                bool flag = false;
                List<BaseDataField> baseFields = null;
                // Only a source bill object that has both MODELTYPEID and Id properties, with
                // MODELTYPEID equal to 400, turns on flag. Flag enables the FBASEDATAID handling
                // below.
                if (fSourceBillDyn != null && fSourceBillDyn.DynamicObjectType.Properties.Contains("MODELTYPEID") && fSourceBillDyn.DynamicObjectType.Properties.Contains("Id"))
                {
                    flag = Convert.ToInt32(fSourceBillDyn["MODELTYPEID"]) == 400;
                    if (flag)
                    {
                        // Collects the entry's base-data fields once, so that the field whose
                        // lookup form matches the source form id can be picked for each row.
                        baseFields = this.View.BusinessInfo.GetEntity("FEntityToBill").Fields.Select(p => p as BaseDataField).Where(p => p != null).ToList();
                    }
                }
                foreach (DynamicObject detil in billDetils)
                {
                    //新增一行
                    this.Model.CreateNewEntryRow("FEntityToBill");
                    //将要更新的数据插入单据体
                    DynamicObject dybill = this.Model.GetEntityDataObject(entity, index);
                    // Each map entry names a barcode field. It is copied only when the field has a
                    // dynamic property and the detail object has a property with the same name;
                    // otherwise it is skipped silently.
                    foreach (BarCodeBillCorrespondInfo bcc in DicFieldCorresMap.Values)
                    {
                        Field f = bcc.BarCodeField;//获取设置的值
                        if (f.DynamicProperty != null)
                        {
                            if (detil.DynamicObjectType.Properties.Contains(f.PropertyName))//判断对象是否存在某个属性
                            {
                                // The per-field try means a failure on one field is discarded, and
                                // the remaining fields and the rest of the row still get filled.
                                try
                                {

                                    // Material is set from the "_Id" companion property when the
                                    // detail has one, otherwise from the property value itself.
                                    if (StringUtils.EqualsIgnoreCase(f.Key, "FMaterialId"))
                                    {
                                        if (detil.DynamicObjectType.Properties.Contains(f.PropertyName + "_Id"))
                                            this.View.Model.SetValue(f.Key, detil[f.PropertyName + "_Id"], index);
                                        else
                                            this.View.Model.SetValue(f.Key, f.DynamicProperty.GetValue(detil), index);
                                    }
                                    else if (f is LotField)
                                    {//批号特殊处理  
                                        // For lot fields not in text input mode, the lot number
                                        // string is set through the model. Then the lot object and
                                        // its id are written directly onto the row data object. If
                                        // the detail holds no lot object, an empty number and a
                                        // null object are written.
                                        if ((f as LotField).InputModel != LotField.Enum_InputModel.EOM_Text)
                                        {
                                            DynamicObject dylot = null;
                                            string lot = string.Empty;
                                            if (f.DynamicProperty.GetValue(detil) is DynamicObject)
                                            {
                                                dylot = (DynamicObject)f.DynamicProperty.GetValue(detil);
                                            }
                                            if (dylot != null)
                                            {
                                                lot = Convert.ToString(dylot["number"]);
                                            }
                                            this.View.Model.SetValue(f.Key, lot, index);
                                            ((LotField)f).DynamicProperty.SetValue(dybill, dylot);
                                            ((BaseDataField)f).RefIDDynamicProperty.SetValue(dybill, detil[f.PropertyName + "_Id"]);
                                        }
                                        //继续处理Id
                                        else if (detil.DynamicObjectType.Properties.Contains(f.PropertyName + "_Id"))
                                        {
                                            // Text-mode lot fields are set only by id, and only
                                            // when the detail carries the "_Id" companion.
                                            this.View.Model.SetItemValueByID(f.Key, detil[f.PropertyName + "_Id"], index);
                                        }
                                    }
                                    else if ((f is RelatedFlexGroupField))
                                    {//辅助属性
                                        // The pattern accepts an optional sign followed by digits,
                                        // including an empty string. A numeric id such as "123"
                                        // falls back to 0 when the aux object is empty, and a
                                        // value such as "abc" falls back to an empty string. Both
                                        // branches pass the aux object's Id when it is present.
                                        if (Regex.IsMatch(detil[f.PropertyName + "_Id"].ToString(), @"^[+-]?\d*$"))
                                        {
                                            DynamicObject dyAux = f.DynamicProperty.GetValue(detil) as DynamicObject;
                                            this.View.Model.SetItemValueByID(f.Key, ObjectUtils.IsNullOrEmptyOrWhiteSpace(dyAux) ? 0 : dyAux["Id"], index);
                                        }
                                        else
                                        {
                                            DynamicObject dyAux = f.DynamicProperty.GetValue(detil) as DynamicObject;
                                            this.View.Model.SetItemValueByID(f.Key, ObjectUtils.IsNullOrEmptyOrWhiteSpace(dyAux) ? "" : dyAux["Id"], index);
                                        }
                                    }
                                    else
                                    {
                                        // The plain value is set first. When an "_Id" companion
                                        // exists, setting by id follows and overrides it.
                                        this.View.Model.SetValue(f.Key, f.DynamicProperty.GetValue(detil), index);
                                        if (detil.DynamicObjectType.Properties.Contains(f.PropertyName + "_Id"))
                                        {
                                            this.View.Model.SetItemValueByID(f.Key, detil[f.PropertyName + "_Id"], index);
                                        }
                                    }
                                    // For flag, FBASEDATAID also stores the source form id in
                                    // FBASEDATATYPE. It then fills the entry base-data field whose
                                    // lookup form equals that form, first with the raw value and
                                    // again with the loaded object when LoadSingle finds one.
                                    if (flag && StringUtils.EqualsIgnoreCase(f.Key, "FBASEDATAID"))
                                    {
                                        this.View.Model.SetValue("FBASEDATATYPE", fSourceBillDyn["Id"], index);
                                        BaseDataField fBase = baseFields.FirstOrDefault(p => StringUtils.EqualsIgnoreCase(p.LookUpObject.FormId, fSourceBillDyn["Id"].ToString()));
                                        if (fBase != null)
                                        {
                                            this.View.Model.SetValue(fBase.Key, f.DynamicProperty.GetValue(detil), index);
                                            // The load uses the dynamic type from
                                            // _billFormMetaData. That field is only set by
                                            // InitCustParam when isFromBill was 1.
                                            DynamicObject dyBaseObj = BusinessDataServiceHelper.LoadSingle(this.View.Context, f.DynamicProperty.GetValue(detil),
                                _billFormMetaData.BusinessInfo.GetDynamicObjectType(), null);
                                            if (dyBaseObj != null)
                                            {
                                                this.View.Model.SetValue(fBase.Key, dyBaseObj, index);
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // The exception is discarded, so a failed field leaves its row
                                    // cell as it was.
                                    ex.StackTrace.ToString();
                                }
                            }
                        }
                    }
                    //计算创建数量
                    CalcCreateNumber(index);
                    //计算可创建数量
                    CalcCanCreateQty(index);
                    // Every new row gets the header template. The customer template is copied only
                    // when printing customer codes is on, and each rule id is copied only when
                    // that rule is chosen.
                    this.View.Model.SetValue("FBARCODEMODELToBill", codeModel, index);
                    if (printCustFlag)
                    {
                        this.View.Model.SetValue("FBarCodeCustModelToBill", codeCustModel, index);
                    }
                    if (codeRule != null) this.View.Model.SetValue("FBARCODERULEToBill", codeRule["Id"], index);
                    if (codeBoxRule != null) this.View.Model.SetValue("FBARCODEBOXRULEToBill", codeBoxRule["Id"], index);
                    if (codeFieldRule != null) this.View.Model.SetValue("FBARCODEFIELDRULEToBill", codeFieldRule["Id"], index);
                    if (centreRule != null) this.View.Model.SetValue("FCentreBoxRuleTOBILL", centreRule["Id"], index);
                    if (bigBoxRule != null) this.View.Model.SetValue("FBigBoxRuleToBill", bigBoxRule["Id"], index);
                    // The source link ids are read without a property check, so every detail must
                    // carry SrcId and SrcEntryId.
                    this.View.Model.SetValue("FSrcId", detil["SrcId"], index);
                    this.View.Model.SetValue("FSrcEntryId", detil["SrcEntryId"], index);
                    #region 单据没有处理到的特殊字段的处理，比如最小包装数量、材料号等等
                    // Material is read back from the row after mapping, then reloaded as a full
                    // BD_MATERIAL object by its Id. BoxQty is taken from the first
                    // MaterialPurchase entry and is set only when that entry has the property.
                    DynamicObject materDyn = this.View.Model.GetValue("FMaterialId", index) as DynamicObject;
                    if (materDyn != null)
                    {
                        string filterDt = string.Format("FMATERIALID = {0} ", materDyn["Id"]);
                        Kingdee.BOS.Core.Metadata.OQLFilter filter = Kingdee.BOS.Core.Metadata.OQLFilter.CreateHeadEntityFilter(filterDt);
                        materDyn = BusinessDataServiceHelper.Load(this.Context, "BD_MATERIAL", null, filter).FirstOrDefault<DynamicObject>();
                        if (materDyn != null)
                        {
                            DynamicObject dyMpurchase = (materDyn["MaterialPurchase"] as DynamicObjectCollection).FirstOrDefault();
                            if (dyMpurchase != null && dyMpurchase.DynamicObjectType.Properties.Contains("BoxQty"))
                            {
                                decimal fBoxQty = Convert.ToDecimal(dyMpurchase["BoxQty"]);
                                this.View.Model.SetValue("FBoxQty", fBoxQty, index);
                            }
                        }
                    }
                    #endregion
                    index++;
                }
                // After all details are added, the FMaterialId field update service runs for every
                // row in the entry. This includes rows that existed before this call.
                for (int i = 0, rowCount = this.Model.GetEntryRowCount("FEntityToBill"); i < rowCount; i++)
                {
                    this.View.InvokeFieldUpdateService("FMaterialId", i);
                }
            }
            catch (Exception ex)
            {
                // Any failure outside the per-field catch clears FEntityToBill and FEntityToBar
                // entirely, including rows present before the call, and then rethrows.
                this.View.Model.DeleteEntryData("FEntityToBill");
                this.View.Model.DeleteEntryData("FEntityToBar");
                throw ex;
            }
        }

        /// <summary>
        /// 将源单明细信息修改到分录上
        /// </summary>
        /// <param name="detil"></param>
        /// <param name="DicFieldCorresMap"></param>
        /// <param name="RowIndex"></param>
        private void ModifyBillRow(DynamicObject detil, Dictionary<string, BarCodeBillCorrespondInfo> DicFieldCorresMap, int RowIndex)
        {
            // The source-bill check is repeated on every call, so each modified row decides flag
            // and baseFields afresh.
            DynamicObject fSourceBillDyn = this.View.Model.GetValue("FSourceeBill") as DynamicObject;
            bool flag = false;
            List<BaseDataField> baseFields = null;
            if (fSourceBillDyn != null && fSourceBillDyn.DynamicObjectType.Properties.Contains("MODELTYPEID") && fSourceBillDyn.DynamicObjectType.Properties.Contains("Id"))
            {
                flag = Convert.ToInt32(fSourceBillDyn["MODELTYPEID"]) == 400;
                if (flag)
                {
                    baseFields = this.View.BusinessInfo.GetEntity("FEntityToBill").Fields.Select(p => p as BaseDataField).Where(p => p != null).ToList();
                }
            }

            // Mapping follows CreateBillRows with differences. Non-text lots set only the number
            // text, not the object or id. Text-mode lots and generic fields set the "_Id" value
            // through SetValue instead of SetItemValueByID. There is no aux-property branch, so
            // those fields take the generic path.
            foreach (BarCodeBillCorrespondInfo bcc in DicFieldCorresMap.Values)
            {
                Field f = bcc.BarCodeField;//获取设置的值
                if (f.DynamicProperty != null)
                {
                    if (detil.DynamicObjectType.Properties.Contains(f.PropertyName))
                    {
                        try
                        {
                            if (StringUtils.EqualsIgnoreCase(f.Key, "FMaterialId"))
                            {
                                if (detil.DynamicObjectType.Properties.Contains(f.PropertyName + "_Id"))
                                    this.View.Model.SetValue(f.Key, detil[f.PropertyName + "_Id"], RowIndex);
                                else
                                    this.View.Model.SetValue(f.Key, f.DynamicProperty.GetValue(detil), RowIndex);
                            }
                            else if (f is LotField)
                            {//批号特殊处理  
                                if ((f as LotField).InputModel != LotField.Enum_InputModel.EOM_Text)
                                {
                                    DynamicObject dylot = null;
                                    string lot = string.Empty;
                                    if (f.DynamicProperty.GetValue(detil) is DynamicObject)
                                    {
                                        dylot = (DynamicObject)f.DynamicProperty.GetValue(detil);
                                    }
                                    if (dylot != null)
                                    {
                                        lot = Convert.ToString(dylot["number"]);
                                    }
                                    this.View.Model.SetValue(f.Key, lot, RowIndex);
                                }
                                else if (detil.DynamicObjectType.Properties.Contains(f.PropertyName + "_Id"))//继续处理Id
                                {
                                    this.View.Model.SetValue(f.Key, detil[f.PropertyName + "_Id"], RowIndex);
                                }
                            }
                            else
                            {
                                this.View.Model.SetValue(f.Key, f.DynamicProperty.GetValue(detil), RowIndex);
                                if (detil.DynamicObjectType.Properties.Contains(f.PropertyName + "_Id"))
                                {
                                    this.View.Model.SetValue(f.Key, detil[f.PropertyName + "_Id"], RowIndex);
                                }
                            }

                            // Same base-data handling as CreateBillRows, applied at RowIndex.
                            if (flag && StringUtils.EqualsIgnoreCase(f.Key, "FBASEDATAID"))
                            {
                                this.View.Model.SetValue("FBASEDATATYPE", fSourceBillDyn["Id"], RowIndex);
                                BaseDataField fBase = baseFields.FirstOrDefault(p => StringUtils.EqualsIgnoreCase(p.LookUpObject.FormId, fSourceBillDyn["Id"].ToString()));
                                if (fBase != null)
                                {
                                    this.View.Model.SetValue(fBase.Key, f.DynamicProperty.GetValue(detil), RowIndex);
                                    DynamicObject dyBaseObj = BusinessDataServiceHelper.LoadSingle(this.View.Context, f.DynamicProperty.GetValue(detil),
                        _billFormMetaData.BusinessInfo.GetDynamicObjectType(), null);
                                    if (dyBaseObj != null)
                                    {
                                        this.View.Model.SetValue(fBase.Key, dyBaseObj, RowIndex);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Discarded like in CreateBillRows, so the loop continues with the
                            // next field.
                            ex.StackTrace.ToString();
                        }
                    }
                }
            }
            // The source link ids are updated even when mapped fields failed. Templates, rules,
            // BoxQty and the field update service are not touched here.
            this.View.Model.SetValue("FSrcId", detil["SrcId"], RowIndex);
            this.View.Model.SetValue("FSrcEntryId", detil["SrcEntryId"], RowIndex);
        }
        /// <summary>
        /// 获取源单参数
        /// </summary>
        /// <param name="e"></param>
        private void InitCustParam(InitializeEventArgs e)
        {
            // TryParse leaves 0 when the parameter is missing or not an integer, so only a
            // parseable 1 turns on the source-bill path below.
            int.TryParse(e.Paramter.GetCustomParameter("isFromBill") == null ? string.Empty : e.Paramter.GetCustomParameter("isFromBill").ToString()
                , out this._isFromBill);
            int.TryParse(e.Paramter.GetCustomParameter("isFromPrintList") == null ? string.Empty : e.Paramter.GetCustomParameter("isFromPrintList").ToString()
                , out this._isFromPrintList);
            // Source parameters are read only when opened from a bill. Otherwise these fields and
            // _billFormMetaData keep whatever values they already held.
            if (this._isFromBill == 1)
            {
                this._sFormId = (e.Paramter.GetCustomParameter("SourceFormId") == null ? "" : e.Paramter.GetCustomParameter("SourceFormId").ToString());
                this._sourceId = (e.Paramter.GetCustomParameter("SourceId") == null ? "" : e.Paramter.GetCustomParameter("SourceId").ToString());
                // Convert.ToInt32 throws on a non-numeric RuleId or scanConfigId, unlike the
                // TryParse used for the flags.
                this._sRuleId = (e.Paramter.GetCustomParameter("RuleId") == null ? 0 : Convert.ToInt32(e.Paramter.GetCustomParameter("RuleId")));
                this._scanConfigId = (e.Paramter.GetCustomParameter("scanConfigId") == null ? 0 : Convert.ToInt32(e.Paramter.GetCustomParameter("scanConfigId")));
                this._sourseBillNo = (e.Paramter.GetCustomParameter("soursebillNo") == null ? "" : Convert.ToString(e.Paramter.GetCustomParameter("soursebillNo")));
                // This metadata supplies the dynamic type for LoadSingle in the base-data branch
                // of both row methods.
                this._billFormMetaData = (FormMetadata)Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.Load(this.Context, this._sFormId, true);
                this._sourceEntryId = (e.Paramter.GetCustomParameter("SourceEntryId") == null ? "" : e.Paramter.GetCustomParameter("SourceEntryId").ToString());
                // The as-cast leaves listData null when SelectedRows is missing or of another
                // type.
                listData = e.Paramter.GetCustomParameter("SelectedRows") as ListSelectedRowCollection;
                // Writing these header fields is what lets CreateBillRows and ModifyBillRow find
                // the source form through FSourceeBill, and lets CreateBillRows copy the rule onto
                // each row.
                this.View.Model.SetValue("FSourceeBill", this._sFormId);
                this.View.Model.SetValue("FBarCodeRule", this._sRuleId);
            }
        }
        /// <summary>
        /// 重新设置模版下拉框模版
        /// </summary>
        public void SetComboField()
        {
            // The same _noteTemplates list is given to the editors at row 0 of the three template
            // fields.
            ComboFieldEditor comboFileditor = null;
            comboFileditor = this.View.GetFieldEditor<ComboFieldEditor>("FBarCodeModel", 0);
            comboFileditor.SetComboItems(this._noteTemplates);
            comboFileditor = this.View.GetFieldEditor<ComboFieldEditor>("FBarCodeBoxModel", 0);
            comboFileditor.SetComboItems(this._noteTemplates);
            comboFileditor = this.View.GetFieldEditor<ComboFieldEditor>("FBarCodeCustModel", 0);
            comboFileditor.SetComboItems(this._noteTemplates);
        }
    }
}
