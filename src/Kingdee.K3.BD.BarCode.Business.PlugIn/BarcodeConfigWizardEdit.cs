/*
 * Drives a barcode configuration wizard: its buttons open the barcode rule, print and scan forms
 * in new tabs or open the scan check form, and its field-check operation validates barcode item
 * records against the fields designed into the print and scan forms. After the FIELDCHECK
 * operation, CheckField loads every cached barcode item plus the print and scan form metadata. For
 * each non-preset item it calls CheckEntryField on four entries, which uses MatchFieldTypeControl
 * to compare the item's type code with the field's class. Messages for one item are joined into
 * one string, and each item with any message becomes a failed row of the operation result.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.WizardForm;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.Core;
using Kingdee.K3.BD.BarCode.ServiceHelper.Extion;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    [Description("条码应用配置向导插件")]
    public class BarcodeConfigWizardEdit : AbstractWizardFormPlugIn
    {
        /// <summary>
        /// Resource subsystem id passed with every localized string lookup in this class.
        /// </summary>
        private const string ResSubSystemId = "APP_ISVPAAC2016062210550";

        /// <summary>
        /// Form ids used by this plug-in: the rule, print and scan-setting forms are opened from
        /// buttons, while the item, print and scan forms are loaded as metadata by CheckField.
        /// </summary>
        private const string FBARCODERULE = "BD_BarCodeRule";
        private const string FBARCODEITEM = "BD_BarCodeItem";
        private const string FBARCODEPRINT = "BD_BarCodePrint";
        private const string FBARCODESCAN = "BD_BarCodeScan";
        private const string FSCANFORM = "UN_SCAN";
        private const string FBARCODESCANSET = "UN_ScanCheck";
        /// <summary>
        /// Entity keys inside the print form (source bill rows and barcode rows) and the scan form
        /// (detail and summary rows) whose fields are checked.
        /// </summary>
        private const string FENTITYTOBILL = "FEntityToBill";
        private const string FENTITYTOBAR = "FEntityToBar";
        private const string FSCANDETAILENTITY = "FScanDetailEntity";
        private const string FSCANSUMMARYENTITY = "FScanSummaryEntity";
        /// <summary>
        /// Property of a barcode item record holding the field name that the print and scan forms
        /// must carry.
        /// </summary>
        private const string FBarCodeItemKey = "BARCODEFIELDKEY";
        private const string SrtartWith_F = "F";
        private const string DocumentStatus_C = "C";

        /// <summary>
        /// Item type codes compared in MatchFieldTypeControl; each maps to one or two field
        /// classes, and any other code matches every field.
        /// </summary>
        private const string FTBillText = "BillText";
        private const string FTConst = "Const";
        private const string FTDate = "DateTime";
        private const string FTNumber = "Number";
        private const string FTOther = "Other";
        private const string FTBaseData = "BaseData";
        private const string FTBaseDataItem = "BaseDataItem";
        private const string FTAssistant = "AssistantData";
        private const string FTBool = "Boole";

        /// <summary>
        /// 设置按钮点击事件
        /// </summary>
        /// <param name="e"></param>
        public override void ButtonClick(ButtonClickEventArgs e)
        {
            base.ButtonClick(e);
            // Keys are upper-cased so the case labels match however the button key is cased in the
            // form design.
            string ukey = e.Key.ToUpper();
            switch (ukey)
            {
                #region 条码配置-按钮
                case "FBTNCREATERULE":
                    this.ShowForm(FBARCODERULE);
                    break;
                case "FBTNFIELDCHECK":
                    break;
                case "FBTNOPENPRINT":
                    this.ShowForm(FBARCODEPRINT);
                    break;
                case "FBTNCHECKSCANCONFIG":
                    ShowScanConfigutionForm();
                    break;
                case "FBTNOPENSCANCONFIG":
                    this.ShowForm(FSCANFORM);
                    break;
                    #endregion
            }
        }

        /// <summary>
        /// 操作执行后，字段检查
        /// </summary>
        /// <param name="e"></param>
        public override void AfterDoOperation(AfterDoOperationEventArgs e)
        {
            base.AfterDoOperation(e);
            // Only the field-check operation is handled; CheckField adds its rows to the result
            // the platform already produced.
            switch (e.Operation.Operation.ToUpper())
            {
                case "FIELDCHECK":
                    CheckField(e);
                    break;
            }
        }

        /// <summary>
        /// Builds the field-check report from name rules, audit status and the four entry checks;
        /// only non-preset items with at least one message become failed rows of e.OperationResult.
        /// </summary>
        public void CheckField(AfterDoOperationEventArgs e)
        {

            IOperationResult result = e.OperationResult;
            FormMetadata metadata = MetaDataServiceHelper.Load(this.Context, Convert.ToString(FBARCODEITEM), true) as FormMetadata;
            //条码主档                    
            List<BarCodeItemCheckModel> fieldChecks = new List<BarCodeItemCheckModel>();
            // Loads every barcode item record with no selector or filter, so the check covers all
            // items returned from the cache; when none are returned the report stays empty.
            DynamicObject[] barCodeItemObjs = BusinessDataServiceHelper.LoadFromCache(this.Context, FBARCODEITEM, (List<SelectorItemInfo>)null, (OQLFilter)null);
            if (barCodeItemObjs != null && barCodeItemObjs.Count() > 0)
            {
                //打印向导
                FormMetadata wizardFormMetadata = MetaDataServiceHelper.Load(this.Context, FBARCODEPRINT, true) as FormMetadata;
                // Fields of the source-bill and barcode entries of the print form; each non-preset
                // item is looked up in both.
                List<Field> wizardPrintBill = wizardFormMetadata.BusinessInfo.GetEntity(FENTITYTOBILL).Fields;
                List<Field> wizardPrintBar = wizardFormMetadata.BusinessInfo.GetEntity(FENTITYTOBAR).Fields;
                //条码扫描
                FormMetadata scanFormMetadata = MetaDataServiceHelper.Load(this.Context, FBARCODESCAN, true) as FormMetadata;
                // Scan detail and summary fields; in the summary an item is looked up under an
                // FSUM-prefixed name, as CheckEntryField builds it.
                List<Field> wizardScanDetails = scanFormMetadata.BusinessInfo.GetEntity(FSCANDETAILENTITY).Fields;
                List<Field> wizardScanSums = scanFormMetadata.BusinessInfo.GetEntity(FSCANSUMMARYENTITY).Fields;
                // 校验条码属性
                foreach (DynamicObject itemObj in barCodeItemObjs)
                {
                    // The message starts empty for each item; the item counts as faulty as soon as
                    // any text is appended.
                    string errorMsg = string.Empty;
                    string fieldKey = Convert.ToString(itemObj[FBarCodeItemKey]);
                    // The comparison is case-sensitive, so a key such as fLot fails this rule.
                    if (!fieldKey.Substring(0, 1).Equals(SrtartWith_F))
                    {
                        errorMsg += ResManager.LoadKDString("条码属性字段名未以F开头;", "ed01b767e3cd4e85", ResSubSystemId);
                    }
                    if (ContainChinese(fieldKey))
                    {
                        errorMsg += ResManager.LoadKDString("字段名的值不可包含中文;", "d64e17439cdf4064", ResSubSystemId);
                    }
                    // Status C is treated as audited; any other status adds a message.
                    if (!itemObj["DocumentStatus"].ToString().Equals(DocumentStatus_C))
                    {
                        errorMsg += ResManager.LoadKDString(" 条码属性未审核。", "b357f123822b465d", ResSubSystemId);
                    }
                    // ISSYSPRESET is turned into text and parsed, so it must read as a boolean;
                    // only items that are not preset go on to the entry checks and into the
                    // report.
                    if (!Convert.ToBoolean(itemObj["ISSYSPRESET"].ToString()))
                    {
                        // The item's Type code decides which field class MatchFieldTypeControl
                        // expects and whether CheckEntryField takes its BaseDataItem path.
                        string fBItemType = Convert.ToString(itemObj["Type"]);
                        var errorPrintInfo = this.CheckEntryField("printBill", wizardPrintBill, fieldKey, fBItemType);
                        var errorPrintBarInfo = this.CheckEntryField("printBar", wizardPrintBar, fieldKey, fBItemType);
                        var errorScanDetailInfo = this.CheckEntryField("scanDetail", wizardScanDetails, fieldKey, fBItemType);
                        var errorScanSumInfo = this.CheckEntryField("scanSum", wizardScanSums, fieldKey, fBItemType);
                        // All messages are joined into one string per item, e.g. a key without F
                        // plus a missing print field yields both texts back to back.
                        errorMsg += errorPrintInfo + errorPrintBarInfo + errorScanDetailInfo + errorScanSumInfo;
                        if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(errorMsg))
                        {
                            BarCodeItemCheckModel data = new BarCodeItemCheckModel();
                            data.FieldKey = Convert.ToString(itemObj["BARCODEFIELDKEY"]);
                            data.FieldName = Convert.ToString(itemObj["Name"]);
                            data.errorMsg = errorMsg;
                            fieldChecks.Add(data);
                        }
                    }
                }
            }
            //显示操作结果
            int index = 1;
            // Each reported item becomes one failed row numbered from 1; any row marks the whole
            // result as failed, while an empty list leaves IsSuccess as the operation set it.
            foreach (BarCodeItemCheckModel item in fieldChecks)
            {
                OperateResult detailResult = new OperateResult();
                detailResult.RowIndex = index++;
                detailResult.PKValue = index;
                detailResult.Number = item.FieldKey;
                // Row title is the localized label followed by the item key, a dash and the item
                // name.
                detailResult.Name = ResManager.LoadKDString("条码属性", "f1b5df33cd3a421e", ResSubSystemId) + item.FieldKey + "-" + item.FieldName;
                detailResult.Message = item.errorMsg;
                detailResult.SuccessStatus = false;
                detailResult.MessageType = MessageType.Normal;
                result.OperateResult.Add(detailResult);
                result.IsSuccess = false;
            }
            //刷新界面
            this.View.Refresh();

            e.OperationResult = result;
            // 将错误数据消息显示
            if (e.OperationResult != null)
            {
                // IsShowMessage makes the platform display the collected rows to the user.
                e.OperationResult.IsShowMessage = true;
            }
        }

        #region 校验字段

        /// <summary>
        /// Returns the joined messages for one barcode item against one entry's fields, or an empty
        /// string when the field exists and meets every naming and setup rule. entryType only
        /// selects the label put in front of each message; an unrecognised entryType leaves the
        /// label empty.
        /// </summary>
        public string CheckEntryField(string entryType, List<Field> entryFields, string BarCodeItemKey, string itemFieldType)
        {
            string errorMsg = string.Empty;
            string entryName = string.Empty;
            switch (entryType)
            {
                case "printBill":
                    entryName = ResManager.LoadKDString("【条码打印-源单明细】", "929be84697e24074", ResSubSystemId);
                    break;
                case "printBar":
                    entryName = ResManager.LoadKDString("【条码打印-条码明细】", "fa18b0551bc74953", ResSubSystemId);
                    break;
                case "scanDetail":
                    entryName = ResManager.LoadKDString("【条码扫描-扫描明细】", "e33ba827ab42456f", ResSubSystemId);
                    break;
                case "scanSum":
                    entryName = ResManager.LoadKDString("【条码扫描-扫描汇总】", "c15b252705db4620", ResSubSystemId);
                    break;
                case "barMain":
                    entryName = ResManager.LoadKDString("【条码主档】", "9a9a4f5d0e514f95", ResSubSystemId);
                    break;
                default:
                    break;
            }
            //BaseDataItem |条码判断
            if (!itemFieldType.Equals("BaseDataItem"))
            {
                Field field = null;
                if (entryType.Equals("scanSum"))
                {
                    // Summary fields are named FSUM plus the item key with its leading F
                    // characters trimmed, e.g. FLOT becomes FSUMLOT; other entries must use the
                    // item key itself as field name, compared case-sensitively.
                    field = entryFields.Where(p => p.FieldName.Equals("FSUM" + BarCodeItemKey.TrimStart(new char[] { 'F' }))).FirstOrDefault();
                }
                else
                {
                    field = entryFields.Where(p => p.FieldName.Equals(BarCodeItemKey)).FirstOrDefault();
                }

                // 检查是否缺少此分录
                if (field == null)
                {
                    // A missing field skips every other rule for this entry, so it yields just
                    // this one message.
                    errorMsg += string.Format(ResManager.LoadKDString("{0}缺少此字段;", "e4e129395ac44d99", ResSubSystemId), entryName);
                }
                else
                {
                    //检查分录对象类型匹配
                    bool fieldMatch = this.MatchFieldTypeControl(field, itemFieldType);
                    if (!fieldMatch)
                    {
                        errorMsg += string.Format(ResManager.LoadKDString("{0}此字段元素类型不一致;", "5c53c19ecd7d42a7", ResSubSystemId), entryName);
                    }
                    // Naming rule for barcode rows: ignoring case, the key is the field name plus
                    // TOBAR, e.g. field name FLOT needs key FLOTTOBAR; in the other entries the
                    // key equals the field name.
                    if (entryType.Equals("printBar") && !field.Key.EqualsIgnoreCase(field.FieldName + "TOBAR"))
                    {
                        errorMsg += string.Format(ResManager.LoadKDString("{0}字段的标识（key）与字段名不一致;", "a698da9c645446c5", ResSubSystemId), entryName);
                    }
                    else if (!entryType.Equals("printBar") && !field.Key.EqualsIgnoreCase(field.FieldName))
                    {
                        errorMsg += string.Format(ResManager.LoadKDString("{0}字段的标识（key）与字段名不一致;", "a698da9c645446c5", ResSubSystemId), entryName);
                    }
                    // The bound property must be the key without leading F for barcode rows
                    // (FLOTTOBAR binds LOTTOBAR) and the field name without leading F elsewhere
                    // (FLOT binds LOT).
                    if (entryType.Equals("printBar"))
                    {
                        if (!field.PropertyName.EqualsIgnoreCase(field.Key.TrimStart(new char[] { 'F' })))
                        {
                            errorMsg += string.Format(ResManager.LoadKDString("{0}绑定实体属性不是命名为去掉首个F后的标识的值;", "46dbfb99fba64dff", ResSubSystemId), entryName);
                        }
                    }
                    else
                    {
                        if (!field.PropertyName.EqualsIgnoreCase(field.FieldName.TrimStart(new char[] { 'F' })))
                        {
                            errorMsg += string.Format(ResManager.LoadKDString("{0}绑定实体属性不是命名为去掉首个F后的字段名的值;", "a2254721b2844997", ResSubSystemId), entryName);
                        }
                    }

                    //基础资料类型-检查基础资料绑定数据对象类型是否匹配，如果不匹配，则强制转换会导致表单动态加载错误 
                    if (field is BaseDataField && (field as BaseDataField).LookUpObject == null)
                    {
                        errorMsg += string.Format(ResManager.LoadKDString("{0}基础资料类型字段，未设置【基础资料类型】;", "76a2126d6e04494c", ResSubSystemId), entryName);
                    }
                    //辅助资料类型
                    if (field is AssistantField && ObjectUtils.IsNullOrEmptyOrWhiteSpace(field.ControlFieldKey))
                    {
                        errorMsg += string.Format(ResManager.LoadKDString("{0}单选辅助资料列表类型字段，检查是否设置【辅助资料类型】;", "2e13211abae34990", ResSubSystemId), entryName);
                    }
                    //维度关联类型->关联字段内不为空  
                    if (field is RelatedFlexGroupField && ObjectUtils.IsNullOrEmptyOrWhiteSpace((field as RelatedFlexGroupField).BDFlexType.BaseInfo))
                    {
                        errorMsg += string.Format(ResManager.LoadKDString("{0}维度关联字段类型，未设置【维度关联字段】;", "5e99ef60e10e4a14", ResSubSystemId), entryName);
                    }

                    // Both the BaseInfo and the FormId of the flex type must be set; each missing
                    // one adds its own message.
                    if (field is RelatedFlexGroupField && ObjectUtils.IsNullOrEmptyOrWhiteSpace((field as RelatedFlexGroupField).BDFlexType.FormId))
                    {
                        errorMsg += string.Format(ResManager.LoadKDString("{0}维度关联字段类型，未设置【维度数据表单】;", "1142f8a8b9ff4c06", ResSubSystemId), entryName);
                    }
                }
            }
            else if (itemFieldType.Equals("BaseDataItem"))//BaseDataItem |打印向导
            {
                Field field = null;
                // BaseDataItem items are matched by field key instead of field name; the key
                // comparison ignores case in the print and detail entries but not in the summary
                // entry.
                if (entryType.Equals("scanSum"))
                {
                    field = entryFields.Where(p => p.Key.Equals("FSUM" + BarCodeItemKey.TrimStart(new char[] { 'F' }))).FirstOrDefault();
                }
                else
                {
                    field = entryFields.Where(p => p.Key.EqualsIgnoreCase(BarCodeItemKey)).FirstOrDefault();
                }
                if (field == null)
                {
                    errorMsg += ResManager.LoadKDString("【条码打印-源单明细】缺少此字段;", "d2011358a01c4fe7", ResSubSystemId);
                }
                else
                {
                    bool fieldMatch = this.MatchFieldTypeControl(field, itemFieldType);
                    if (!fieldMatch)
                    {
                        errorMsg += ResManager.LoadKDString("【条码打印-源单明细】此字段元素类型不一致;", "2a9e864d78384576", ResSubSystemId);
                    }
                    // The bound property must equal the key without its leading F, e.g. key FLOT
                    // binds LOT.
                    if (!field.PropertyName.EqualsIgnoreCase(field.Key.TrimStart(new char[] { 'F' })))
                    {
                        errorMsg += ResManager.LoadKDString("【条码打印-源单明细】绑定实体属性不是命名为去掉首个F后的标识的值;", "6671e503324a47c7", ResSubSystemId);
                    }
                    // For a base-data field of this kind, ControlFieldKey must name the related
                    // base-data field; an empty value adds a message.
                    if (field is BaseDataField && ObjectUtils.IsNullOrEmptyOrWhiteSpace(field.ControlFieldKey))
                    {
                        errorMsg += ResManager.LoadKDString("【条码打印-源单明细】基础资料属性类型字段，未设置【关联基础资料字段名】;", "935a817e56504e8a", ResSubSystemId);
                    }
                }
            }
            return errorMsg;
        }
        #endregion
        /// <summary>
        /// Returns whether the field's class suits the item type code, e.g. Boole accepts only a
        /// CheckBoxField and BillText accepts plain or multi-language text fields.
        /// </summary>
        public bool MatchFieldTypeControl(Field field, string typeValue)
        {
            bool match = false;
            switch (typeValue)
            {
                case FTBillText:
                    match = (field is TextField || field is MultiLangTextField);
                    break;
                case FTConst:
                    match = (field is DecimalField);
                    break;
                case FTDate:
                    match = (field is DateTimeField);
                    break;
                case FTNumber:
                    match = (field is BillNoField);
                    break;
                case FTOther:
                    match = (field is RelatedFlexGroupField);
                    break;
                case FTBaseData:
                    match = (field is BaseDataField);
                    break;
                case FTBaseDataItem:
                    match = (field is BasePropertyField);
                    break;
                case FTAssistant:
                    match = (field is AssistantField || field is MulAssistantField);
                    break;
                case FTBool:
                    match = (field is CheckBoxField);
                    break;
                default:
                    // A type code outside the listed constants accepts any field, so no type
                    // message is raised for it.
                    match = true;
                    break;
            }
            return match;
        }

        /// <summary>
        /// Opens the given form id as a new bill in a main-window tab; a fresh GUID page id gives
        /// each click its own page.
        /// </summary>
        private void ShowForm(string formId)
        {
            BillShowParameter showParam = new BillShowParameter();
            showParam.FormId = formId;
            showParam.PageId = System.Guid.NewGuid().ToString();
            showParam.OpenStyle.ShowType = ShowType.MainNewTabPage;
            showParam.Status = OperationStatus.ADDNEW;
            this.View.ShowForm(showParam);
        }

        /// <summary>
        /// Opens the scan check form at 800 by 500 with the default show type and a fresh page id.
        /// </summary>
        private void ShowScanConfigutionForm()
        {
            var para = new DynamicFormShowParameter();
            para.FormId = FBARCODESCANSET;
            para.OpenStyle.ShowType = ShowType.Default;
            para.PageId = System.Guid.NewGuid().ToString();
            para.Width = 800;
            para.Height = 500;
            this.View.ShowForm(para);
        }

        /// <summary>
        /// 判断字符串中是否含有中文
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private bool ContainChinese(string input)
        {
            //判断字符串中是否含有中文
            string pattern = "[\u4e00-\u9fbb]";
            // The pattern is the CJK unified ideograph range U+4E00 to U+9FBB, so one such
            // character anywhere in the key is enough.
            bool result = Regex.IsMatch(input, pattern);
            return result;
        }
    }
}
