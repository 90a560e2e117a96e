/*
 * Supplies two private helpers for the barcode weighing print form: one reads a single field's
 * display value from a base data object, the other keeps the template selections valid.
 * GetBaseDataPropByBaseData loads the form metadata for formId and finds the field. It reads the
 * value through BarCodeCommonService, maps combo values to their enum caption, and reloads the
 * whole object by Id when a non-group field comes back empty. SetComboValue checks each header
 * template field and each FEntityToBar row against _noteTemplates, so that list must be filled
 * before it runs.
 */
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.Linq;
using Kingdee.K3.BD.BarCode.App.Core;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
 
    /// <summary>
    /// 条码称重打印表单插件
    /// </summary>
    public partial class BarCodeWeighingPrintEdit : AbstractBillPlugIn
    {

        #region 私有方法

        /// <summary>
        /// 通过基础资料取基础资料某属性的缓存值
        /// </summary>
        /// <param name="formId"></param>
        /// <param name="fieldProp"></param>
        /// <param name="itemValue"></param>
        /// <returns></returns>
        private object GetBaseDataPropByBaseData(string formId, string fieldProp, DynamicObject itemValue)
        {
            try
            {
                // Metadata is loaded on every call, so each lookup repeats this cost.
                FormMetadata meta = (FormMetadata)MetaDataServiceHelper.Load(this.View.Context, Convert.ToString(formId));
                BusinessInfo info = meta.BusinessInfo;
                Field valField = info.GetField(fieldProp);

                //取属性值
                object oriValue = BarCodeCommonService.GetItemValueFromBaseData(valField, itemValue);

                //如果取到的属性值为关联的F_BOS_Assistant字段，使用BarCodeCommonService.GetItemValueFromBaseData取不到，需要再进行转换
                if (valField is ComboField)
                {
                    var comboField = valField as ComboField;
                    var enumList = comboField.EnumObject as EnumObject;
                    // If no enum item's value equals the raw value, the raw value is returned
                    // unchanged rather than a caption.
                    var curEnum = enumList.Items.FirstOrDefault(p => p.Value.Equals(oriValue));

                    if (curEnum != null)
                    {
                        oriValue = curEnum.Caption.ToString();
                    }
                }
                else if (!(valField is GroupField) && ObjectUtils.IsNullOrEmptyOrWhiteSpace(oriValue))
                {
                    //先直接动态加载取basefield的值，若是基础资料类型，则先加载整个基础资料的动态类型数据项，再次取值
                    itemValue = BusinessDataServiceHelper.LoadSingle(this.Context, itemValue["Id"], valField.Entity.DynamicObjectType);
                    oriValue = BarCodeCommonService.GetItemValueFromBaseData(valField, itemValue);
                }
                return oriValue;
            }
            catch (Exception ex)
            {
                // Any failure in loading, lookup or conversion is logged with its message and
                // stack trace, and null is returned so the caller simply sees no value.
                UNWLogger.Error(this.Context, "BarCode OnPrepareNotePrintData", "error:" + ex.Message + ex.StackTrace, ex);
                return null;
            }
        }


        /// <summary>
        /// 动态控制下拉框默认值
        /// </summary>
        private void SetComboValue()
        {
            int cnt = this.View.Model.GetEntryRowCount("FEntityToBar");
            string model = Convert.ToString(this.View.Model.GetValue("FBarCodeModel"));//主包版本
            string boxmodel = Convert.ToString(this.View.Model.GetValue("FBarCodeBoxModel"));//箱包版本
            string cboxmodel = Convert.ToString(this.View.Model.GetValue("FCenterBoxModel"));//中箱包版本
            string bboxmodel = Convert.ToString(this.View.Model.GetValue("FBigBoxModel"));//大箱包版本
            string custModel = Convert.ToString(this.View.Model.GetValue("FBarCodeCustModel"));//自定义版本
            // When no templates are available, the header fields are left as they are; the row
            // loop below still runs.
            if (_noteTemplates.Count() > 0)
            {
                var modelItem = _noteTemplates.FirstOrDefault();
                if (modelItem != null)
                {
                    // The first template is the fallback, e.g. with templates "A" and "B", a
                    // header value "C" or an empty value becomes "A", while "b" matches "B"
                    // ignoring case and is kept.
                    string defaultModel = modelItem.EnumId;
                    //主包版本
                    if (_noteTemplates.Where(p => StringUtils.EqualsIgnoreCase(p.EnumId, model)).ToList().Count() == 0)
                    {
                        // Each of the five header fields is checked independently, so only the
                        // invalid ones are reset.
                        this.View.Model.SetValue("FBarCodeModel", defaultModel);
                    }
                    //箱包版本
                    if (_noteTemplates.Where(p => StringUtils.EqualsIgnoreCase(p.EnumId, boxmodel)).ToList().Count() == 0)
                    {
                        this.View.Model.SetValue("FBarCodeBoxModel", defaultModel);
                    }
                    //中箱包版本
                    if (_noteTemplates.Where(p => StringUtils.EqualsIgnoreCase(p.EnumId, cboxmodel)).ToList().Count() == 0)
                    {
                        this.View.Model.SetValue("FCenterBoxModel", defaultModel);
                    }
                    //大箱包版本
                    if (_noteTemplates.Where(p => StringUtils.EqualsIgnoreCase(p.EnumId, bboxmodel)).ToList().Count() == 0)
                    {
                        this.View.Model.SetValue("FBigBoxModel", defaultModel);
                    }
                    //自定义版本
                    if (_noteTemplates.Where(p => StringUtils.EqualsIgnoreCase(p.EnumId, custModel)).ToList().Count() == 0)
                    {
                        this.View.Model.SetValue("FBarCodeCustModel", defaultModel);
                    }
                }
            }
            // Rows are handled after the header so that they can copy header values that have
            // already been corrected.
            if (cnt > 0)
            {
                for (int i = 0; i < cnt; i++)
                {
                    string modeltobar = Convert.ToString(this.View.Model.GetValue("FBarCodeModelToBar", i));//条码使用版本
                    string custModelToBar = Convert.ToString(this.View.Model.GetValue("FBarCodeCustModelToBar", i));//条码自定义版本
                    //条码使用版本
                    if (_noteTemplates.Where(p => StringUtils.EqualsIgnoreCase(p.EnumId, modeltobar)).ToList().Count() == 0)
                    {
                        // An invalid row template takes the current header main template value,
                        // read after any reset above, rather than the first template directly.
                        this.View.Model.SetValue("FBarCodeModelToBar", this.View.Model.GetValue("FBarCodeModel"), i);
                    }
                    //条码自定义版本
                    if (_noteTemplates.Where(p => StringUtils.EqualsIgnoreCase(p.EnumId, custModelToBar)).ToList().Count() == 0)
                    {
                        // The row custom template falls back to the header custom template in the
                        // same way, one row index at a time.
                        this.View.Model.SetValue("FBarCodeCustModelToBar", this.View.Model.GetValue("FBarCodeCustModel"), i);
                    }
                }
            }
        }


        #endregion
    }
}
