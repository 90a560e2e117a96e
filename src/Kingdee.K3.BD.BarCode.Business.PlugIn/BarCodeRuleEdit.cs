/*
 * Drives the edit form of a barcode rule. For new rules it fills the barcode-type dropdown. For
 * every rule row it keeps the format, length, alignment and padding defaults in step with the
 * chosen barcode property. It rebuilds a sample barcode string in FBarCodeEx after loading, after
 * toolbar saves and submits, and after saving. BeforeSave runs an ordered chain of checks over the
 * rule entry FBarCodeRuleEntity and the write-back entry FEntityBill, and cancels the save at the
 * first check that fails. Picking a write-back field goes through BeforeF7Select, which opens the
 * BarCodeField form for the row kept in RowIndex, and AfterShowLock, which writes the choice back
 * into that row. These paths share the flags filled by CheckWriteBackBarcodeCondition, and
 * IsSetFieldKey decides whether DataChanged lets an FField edit stand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DependencyRules;
using Kingdee.BOS;
using Kingdee.BOS.Core.Metadata.PreInsertData.DataType;
using Kingdee.BOS.App.Data;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using Kingdee.K3.BD.BarCode.Core;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 条码规则编辑插件
    /// </summary>
    [HotUpdate]
    public class BarCodeRuleEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// 条码内容切换是否标记
        /// </summary>
        private bool IsSetFieldKey = false;
        /// <summary>
        /// 是否忽略条码类型变更确认
        /// </summary>
        private bool isIgnore = false;
        /// <summary>
        /// 业务对象-是否包含单据编号属性
        /// </summary>
        private bool isContainBillNoProp = false;
        /// <summary>
        /// 业务对象-是否包含单据行号属性
        /// </summary>
        private bool isContainBillSeqProp = false;
        /// <summary>
        /// 业务对象-是否包含工序号属性
        /// </summary>
        private bool isContainOperNumberProp = false;
        /// <summary>
        /// 条码回填字段是否包含分录
        /// </summary>
        private bool isContainEntryWriteBackField = false;
        /// <summary>
        /// 条码回填字段是否包含子单据体
        /// </summary>
        private bool isContainSubEntryWriteBackField = false;
        /// <summary>
        /// 条码模型Combo临时类
        /// </summary>
        private List<EnumItem> _noteTemplates;

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="e"></param>
        public override void OnInitialize(InitializeEventArgs e)
        {
            // Registers SetFieldValue to run each time a row is added to the FEntityBill entry,
            // with FFieldName as the rule's field key. Each new write-back row therefore gets its
            // Field value copied from FieldName. The rule is registered before the base
            // initialization runs.
            this.View.RuleContainer.AddPluginRule("FEntityBill", RaiseEventType.ItemAdded, SetFieldValue, "FFieldName");
            base.OnInitialize(e);
        }

        /// <summary>
        /// 数据绑定之后
        /// </summary>
        /// <param name="e"></param>
        public override void AfterLoadData(EventArgs e)
        {
            base.AfterLoadData(e);
            // Once data is loaded, IsSetFieldKey is raised so that DataChanged accepts later
            // FField changes. While the flag is false, DataChanged writes the old FField value
            // back.
            IsSetFieldKey = true;
        }

        /// <summary>
        /// 数据加载后
        /// </summary>
        /// <param name="e"></param>
        public override void AfterBindData(EventArgs e)
        {
            // The flag is set here as well, so it is true after binding whichever load path ran.
            // AfterShowLock lowers it again after writing a picked field.
            IsSetFieldKey = true;

            //判断是否为修改状态
            if (this.View.OpenParameter.Status != OperationStatus.ADDNEW)
            {
                //加载条码规则样例
                SetBillNoExample();
            }
            else
            {
                // Only a new rule gets the barcode-type dropdown filled. An existing rule instead
                // has its sample string rebuilt from its saved rows.
                BindBarCodeType();
            }

            // Runs for both new and existing rules, after the branch above.
            InitBillNameFilter();
        }

        /// <summary>
        /// 绑定条码类型
        /// </summary>
        public void BindBarCodeType()
        {
            // Builds the fixed item list for FBarCodeType. The first item is blank with Seq -1,
            // below every other item's Seq, so it gives an empty choice ahead of the six barcode
            // types. Each type's EnumId and Value hold the same string. BeforeSave parses those
            // strings into BarCodeTypeEnum and compares them with "PackageBarCode", so they must
            // match the enum member names exactly.
            List<EnumItem> items = new List<EnumItem>();
            items.Add(new EnumItem()
            {
                Caption = new LocaleValue("", this.Context.UserLocale.LCID),
                EnumId = "",
                Value = "",
                Seq = -1
            });
            items.Add(new EnumItem()
                {
                    Caption = new LocaleValue(ResManager.LoadKDString("物品条码", "cc9bc48746294fd1", "APP_ISVPAAC2016062210550"), this.Context.UserLocale.LCID),
                    EnumId = "MaterialBarCode",
                    Value = "MaterialBarCode",
                    Seq = 0
                });
            items.Add(new EnumItem()
            {
                Caption = new LocaleValue(ResManager.LoadKDString("包装条码", "7e0f52a9955243cb", "APP_ISVPAAC2016062210550"), this.Context.UserLocale.LCID),
                EnumId = "PackageBarCode",
                Value = "PackageBarCode",
                Seq = 1
            });
            items.Add(new EnumItem()
            {
                Caption = new LocaleValue(ResManager.LoadKDString("序列号条码", "194c391b06c24497", "APP_ISVPAAC2016062210550"), this.Context.UserLocale.LCID),
                EnumId = "SNBarCode",
                Value = "SNBarCode",
                Seq = 2
            });
            items.Add(new EnumItem()
            {
                Caption = new LocaleValue(ResManager.LoadKDString("库位条码", "d0702aee6e5d470d", "APP_ISVPAAC2016062210550"), this.Context.UserLocale.LCID),
                EnumId = "StockBarCode",
                Value = "StockBarCode",
                Seq = 4
            });
            items.Add(new EnumItem()
            {
                Caption = new LocaleValue(ResManager.LoadKDString("批号条码", "1428b143847e4322", "APP_ISVPAAC2016062210550"), this.Context.UserLocale.LCID),
                EnumId = "LotBarCode",
                Value = "LotBarCode",
                Seq = 8
            });
            items.Add(new EnumItem()
            {
                Caption = new LocaleValue(ResManager.LoadKDString("容器条码", "8b4466e395014bb8", "APP_ISVPAAC2016062210550"), this.Context.UserLocale.LCID),
                EnumId = "ContainerBarCode",
                Value = "ContainerBarCode",
                Seq = 9
            });
            // SetComboItems replaces whatever items the FBarCodeType editor held before, so on a
            // new rule the dropdown offers exactly the seven items built above.
            this.View.GetControl<Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel.ComboFieldEditor>("FBarCodeType").SetComboItems(items);
        }

        /// <summary>
        /// 初始化条码回填单据
        /// </summary>
        private void InitBillNameFilter()
        {
            // Fetches the FBillId field of the write-back entry as a base-data field and hands it,
            // with the context, to the shared barcode helper. The helper receives the field object
            // itself, not a value.
            BaseDataField fb = this.View.BusinessInfo.GetField("FBillId") as BaseDataField;
            BarCodeCommonServiceHelper.GetBarCodeBillFilter(this.Context, fb);
        }

        /// <summary>
        /// 检查是否已被其他单据占用
        /// </summary>
        /// <returns></returns>
        private bool CheckBaseDataRefInfo()
        {
            // A new rule has no saved primary key that anything could reference. The reference
            // check therefore runs only for saved rules, and a new rule always reports false.
            if (this.View.OpenParameter.Status != OperationStatus.ADDNEW)
            {
                Form form = this.View.BusinessInfo.GetForm();
                // Asks the base-data service for references to this rule's primary key under the
                // form's id and key type. Any returned result counts as the rule being in use.
                var refResults = BaseDataServiceHelper.CheckBaseDataRefInfo(this.Context, form.Id, new object[] { this.View.Model.GetPKValue() }, form.GetPkFieldType());
                if (refResults.Count() > 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 更新模型
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeUpdateValue(BeforeUpdateValueEventArgs e)
        {
            // Only FBarCodeType changes are examined here. Every other key passes straight to the
            // base handler at the end.
            string sBarCodeType;                                                                                    //条码类型
            string upperKey = e.Key.ToUpperInvariant();
            switch (upperKey)
            {
                case "FBARCODETYPE":
                    // The confirmation applies only to rules that are already referenced
                    // elsewhere. New or unreferenced rules change type without a prompt.
                    if (CheckBaseDataRefInfo())                                                                     //检查条码规则是否已经被使用
                    {
                        // This reads the value still in the model, which is the type being changed
                        // away from, not e.Value. The prompt therefore appears when leaving
                        // MaterialBarCode, SNBarCode or LotBarCode. Leaving any other type goes
                        // through unasked.
                        sBarCodeType = Convert.ToString(this.View.Model.GetValue("FBarCodeType"));
                        switch (Convert.ToString(sBarCodeType))
                        {
                            case "MaterialBarCode":                                                                 //物料条码
                            case "SNBarCode":                                                                       //序列号条码
                            case "LotBarCode":                                                                      //批号条码
                                // A two-pass handshake through isIgnore. The first attempt is
                                // cancelled and a Yes/No prompt is shown. On Yes, the callback
                                // sets isIgnore and calls SetValue with the same value, which
                                // re-enters this method. That second pass finds isIgnore true,
                                // clears it and lets the change through. Example: a used rule
                                // going from LotBarCode to PackageBarCode is cancelled once; after
                                // Yes, PackageBarCode is sent again and accepted.
                                if (!isIgnore)
                                {
                                    e.Cancel = true;  //阻止值变化
                                    this.View.ShowMessage(ResManager.LoadKDString("更改条码类型将会影响条码扫描时的相关处理，请确认是否继续？", "5062097c2f6c4c91", "APP_ISVPAAC2016062210550"), MessageBoxOptions.YesNo, result =>
                                    {
                                        if (result == MessageBoxResult.Yes)
                                        {
                                            isIgnore = true;
                                            // The callback captures e, so the value re-sent is the
                                            // one the user first tried to set.
                                            this.View.Model.SetValue("FBarCodeType", e.Value);
                                        }
                                    }
                                    );
                                }
                                else
                                {
                                    isIgnore = false;
                                }
                                break;
                        }
                    }
                    break;
                default:
                    break;
            }
            // The base handler is called for every key, whether or not the change was cancelled
            // above.
            base.BeforeUpdateValue(e);
        }

        /// <summary>
        /// 属性值改变后
        /// </summary>
        /// <param name="e"></param>
        public override void DataChanged(DataChangedEventArgs e)
        {
            // The row's barcode property is read for every changed field, at e.Row. Its Type,
            // upper-cased, picks the cases below. A row without a property gives an empty type,
            // which matches none of the type checks.
            DynamicObject dynamicRow = this.Model.GetValue("FBarCodePropertyId", e.Row) as DynamicObject;                      //属性
            string sBarCoePropName = dynamicRow == null ? "" : dynamicRow["Type"].ToString().ToUpperInvariant();               //属性名称
            switch (e.Field.Key.ToUpperInvariant())
            {
                case "FFORMAT":
                    // For date properties, the row length follows the character count of the
                    // chosen format pattern. Example: "yyyy-MM-dd" gives 10. A pattern whose text
                    // ends in "12" loses two from its count, so a 10-character pattern ending in
                    // "12" gives 8.
                    if (sBarCoePropName.Equals("DATETIME") || sBarCoePropName.Equals("NOWDATE"))
                    {
                        DynamicObject dymaicFormat = this.View.Model.GetValue(e.Field.Key, e.Row) as DynamicObject;
                        if (dymaicFormat != null && dymaicFormat["FormatValue"] != null)
                        {
                            if (dymaicFormat["FormatValue"].ToString().EndsWith("12"))
                            {
                                this.View.Model.SetValue("FLength", dymaicFormat["FormatValue"].ToString().Length - 2, e.Row);
                            }
                            else
                            {
                                this.View.Model.SetValue("FLength", dymaicFormat["FormatValue"].ToString().Length, e.Row);
                            }
                        }
                    }
                    break;
                case "FBARCODEPROPERTYID":
                    switch (sBarCoePropName.ToUpperInvariant())
                    {
                        // Choosing a property resets the row to that type's defaults for format,
                        // length and, for some types, alignment and padding. A type not listed
                        // here leaves the row's current values in place.
                        case "CONST": 
                            // Const rows take the "1" format item, which ConvertNumFormat renders
                            // as "1" in the sample. They also get length 0 and right alignment.
                            this.View.Model.SetItemValueByNumber("FFormat", "1", e.Row);
                            this.View.Model.SetValue("FLength", 0, e.Row);
                            this.View.Model.SetValue("FAlignType", "R", e.Row);
                            break;
                        case "DATETIME":
                        case "NOWDATE":
                            // Date rows get the "yyyy-MM-dd" format and its 10-character length.
                            // This matches the count the FFORMAT case would produce for that
                            // pattern.
                            this.View.Model.SetItemValueByNumber("FFormat", "yyyy-MM-dd", e.Row);
                            this.View.Model.SetValue("FLength", "yyyy-MM-dd".Length, e.Row);
                            break;
                        case "BILLTEXT":
                        case "OTHER":            
                        case "NUMBER": 
                        case "BASEDATA":
                        case "BASEDATAITEM":
                        case "ASSISTANTDATA":
                        case "REGCHAR":
                            this.View.Model.SetItemValueByNumber("FFormat", "Normal", e.Row);
                            this.View.Model.SetValue("FLength", 0, e.Row);
                            break;
                        // GS1CHAR differs from the text group above only in its default length of
                        // 1.
                        case "GS1CHAR":
                            this.View.Model.SetItemValueByNumber("FFormat", "Normal", e.Row);
                            this.View.Model.SetValue("FLength", 1, e.Row);
                            break;
                        case "SEQ":
                        case "DAYOFYEAR":
                        case "FLOWYEAR":
                        case "FLOWMONTH":
                        case "FLOWDATE":
                        case "FLOWNO":
                            // Counter-type rows are zero-padded and right-aligned to three digits,
                            // so GetBillFlowNo renders their sample as "001". These rows keep
                            // whatever FFormat they already had.
                            this.View.Model.SetValue("FAddChar", "0", e.Row);
                            this.View.Model.SetValue("FLength", 3, e.Row); //默认给3位流水号
                            this.View.Model.SetValue("FAlignType", "R", e.Row);
                            break;
                        case "RANDOMCODE":
                            // Random codes default to the "Numbers" format and length 12.
                            // GetRandomCodeValue shows that as twelve zeros in the sample.
                            this.View.Model.SetItemValueByNumber("FFormat", "Numbers", e.Row);
                            this.View.Model.SetValue("FLength", 12, e.Row);//给随机码随机默认长度
                            break;
                        case "GUIDCODE":
                            this.View.Model.SetItemValueByNumber("FFormat", "Normal", e.Row);
                            // GUID codes get length 36, the length of a GUID in its hyphenated
                            // text form.
                            this.View.Model.SetValue("FLength", 36, e.Row);
                            break;
                    }

                    break;
                case "FPROJECTVALUE":
                    // For registered-character rows, the length tracks the entered fixed text.
                    // "ABC" gives 3, and clearing the value gives 0.
                    if (sBarCoePropName == "REGCHAR")
                    {
                        this.View.Model.SetValue("FLength", e.NewValue == null ? 0 : e.NewValue.ToString().Length, e.Row);
                    }
                    break;
                case "FISCHECKMODEL":
                    // Keeps at most one checked row in FEntityBarCodeModel. Checking row 2 of four
                    // rows unchecks rows 0, 1 and 3. Unchecking a row changes nothing else.
                    if (e.NewValue.ToString() == "True")
                    {
                        int iRowEntry = this.View.Model.GetEntryRowCount("FEntityBarCodeModel");

                        for (int iRow = 0; iRow < iRowEntry; iRow++)
                        {
                            if (e.Row != iRow)
                            {
                                this.View.Model.SetValue("FISCHECKMODEL", "False", iRow);
                            }

                        }
                    }

                    break;
                case "FFIELD":     
                    // While IsSetFieldKey is false, a change to FField is undone by writing
                    // e.OldValue back. BeginIniti and EndIniti wrap that write so it raises no
                    // further business events, and so it does not come back through this handler.
                    // AfterShowLock raises the flag around its own FField write so that a picked
                    // field is kept.
                    if (!IsSetFieldKey)
                    {
                        //赋值数据禁止关联或触发任何业务事件
                        this.Model.BeginIniti();
                        this.View.Model.SetValue(e.Field.Key, e.OldValue, e.Row);
                        this.Model.EndIniti();
                    }
                    break;            
                default:
                    break;
            }
        }
        
        /// <summary>
        /// 保存前
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeSave(BeforeSaveEventArgs e)
        {
            // The checks run in a fixed order and stop at the first failure. Most failures show a
            // message, set e.Cancel and return. The counter start-value checks throw instead.
            // Checks that pass can still change the model, for example by clearing the last
            // separator or writing FBARCODELENGTH.
            Entity billEntity = this.View.BusinessInfo.GetEntity("FEntityBill");
            DynamicObjectCollection billRows = this.View.Model.GetEntityDataObject(billEntity);
            bool isContainWriteBackField = false;                                                                   //是否设置了回填字段
            bool isCreateSecurityCode = Convert.ToBoolean(this.View.Model.GetValue("FCreateSecurityCode"));         //生成防伪码
            bool isContainRandomCode = false;
            bool isContainFlowNo = false;
            bool isCreateBarcodeCombin = Convert.ToBoolean(this.View.Model.GetValue("FCreateBarcodeCombin"));       //生成随机码流水号组合值
            bool isCodeRandomCode = false;
            bool isCodeFlowNo = false;
            bool isGroupNowDate = false;

            //即时库存不支持回填
            int iInventoryCount = billRows.Where(p => !ObjectUtils.IsNullOrEmptyOrWhiteSpace(p["BillId"])
                && ((DynamicObject)p["BillId"])["Id"].Equals("STK_Inventory")
                && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(p["FIELDKEY"])).ToList().Count();
            // A row whose business object is STK_Inventory blocks the save only when it also names
            // a write-back field. Rows for that object with no field key are allowed.
            if (iInventoryCount > 0)
            {
                this.View.ShowMessage(ResManager.LoadKDString("暂不支持即时库存条码回填！", "113eb75530b24595", "APP_ISVPAAC2016062210550"));
                e.Cancel = true;
                return;
            }

            // The write-back checks below apply only when at least one FEntityBill row names a
            // field key. The scan stops at the first such row.
            foreach (DynamicObject billRow in billRows)
            {
                string sFieldKey = Convert.ToString(billRow["FieldKey"]);
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(sFieldKey))
                {
                    isContainWriteBackField = true;
                    break;
                }
            }

            //回填字段校验
            if (isContainWriteBackField)
            {
                // Refreshes the three property flags from the current rule rows before they are
                // read. Values left by an earlier call would reflect rows that may since have
                // changed.
                CheckWriteBackBarcodeCondition();
                if (!isContainBillNoProp)
                {
                    string strBillNoTip = ResManager.LoadKDString("条码回填单据需要配置【单据编号】条码属性！", "0011019000003910", SubSystemType.BASE);
                    this.View.ShowMessage(strBillNoTip);
                    e.Cancel = true;
                    return;
                }
                // The entry flags are reset, then set by a scan that loads each write-back
                // object's metadata. The scan stops at the first row whose field sits in an entry,
                // meaning its entity's property type is DynamicObjectCollection. For
                // SFC_OperationPlanning, a field in a sub-entry sets both flags.
                isContainEntryWriteBackField = false;
                isContainSubEntryWriteBackField = false;
                foreach (DynamicObject billRow in billRows)
                {
                    string strBillFormId = Convert.ToString(billRow["BillId_Id"]);
                    string sFieldKey = Convert.ToString(billRow["FieldKey"]);
                    if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(sFieldKey))
                    {
                        continue;
                    }
                    // Metadata is looked up per row, from the form id held in BillId_Id, and the
                    // field key is resolved against that form's business info.
                    FormMetadata formMeta = MetaDataServiceHelper.GetFormMetaData(this.Context, strBillFormId);
                    Field field = formMeta.BusinessInfo.GetField(sFieldKey);
                    bool isEntryField = field.Entity.DynamicProperty != null && StringUtils.EqualsIgnoreCase(field.Entity.DynamicProperty.PropertyType.Name, "DynamicObjectCollection");
                    if (StringUtils.EqualsIgnoreCase(strBillFormId, "SFC_OperationPlanning") && isEntryField && field.Entity is SubEntryEntity)
                    {
                        isContainEntryWriteBackField = true;
                        isContainSubEntryWriteBackField = true;
                        break;
                    }
                    if (isEntryField)
                    {
                        isContainEntryWriteBackField = true;
                        break;
                    }
                }
                // An entry field needs the rule to carry a Seq-type property. An
                // operation-planning sub-entry field also needs the FOPERNUMBER property, which is
                // checked next.
                if (isContainEntryWriteBackField && !isContainBillSeqProp)
                {
                    string strSeqTip = ResManager.LoadKDString("条码回填字段中包含分录字段，条码规则需要配置【单据行号】条码属性！", "0011019000003916", SubSystemType.BASE);
                    this.View.ShowMessage(strSeqTip);
                    e.Cancel = true;
                    return;
                }
                if (isContainSubEntryWriteBackField && !isContainOperNumberProp)
                {
                    string strOperationTip = ResManager.LoadKDString("业务对象【工序计划】条码回填字段中包含子单据体字段，条码规则需要配置【工序号】条码属性！", "a30b1aae7dd7418d", "APP_ISVPAAC2016062210550");
                    this.View.ShowMessage(strOperationTip);
                    e.Cancel = true;
                    return;
                }
            }

            Entity ruleEntity = this.View.BusinessInfo.GetEntity("FBarCodeRuleEntity");
            //参与编码的行号
            List<int> lstCodeItemSeqs = this.View.Model.GetEntityDataObject(ruleEntity)
                .Where(p => StringUtils.EqualsIgnoreCase(p["CodeItem"].ToString(), "True"))
                .Select(p => Convert.ToInt32(p["Seq"])).ToList();
            //重复的条码属性（注册字符除外）
            var lstRepeatProps = this.View.Model.GetEntityDataObject(ruleEntity)
                .Where(p => p["BarCodePropertyId"] != null && !(p["BarCodePropertyId"] as DynamicObject)["Type"].Equals("RegChar"))
                .GroupBy(p => p["BarCodePropertyId_Id"])
                .Where(g => g.Count() > 1)
                .Select(g => new { Key = g.Key, Count = g.Count() }).ToList();
            // Rows are grouped by property id, leaving out rows without a property and rows of
            // type RegChar (exact case). The same registered-character property may appear in
            // several rows, but any other property only once. Example: two rows with the same
            // FlowNo property block the save.
            if (lstRepeatProps.Count() > 0)
            {
                string strRepeatTip = string.Format(ResManager.LoadKDString("规则内容存在重复的条码属性!", "ff25951c32a341c1", "APP_ISVPAAC2016062210550"));
                this.View.ShowErrMessage(strRepeatTip, "", MessageBoxType.Notice);
                e.Cancel = true;
                return;
            }
            // The last code-item row loses its separator, so no separator trails the end of the
            // code. Seq is treated as one-based: with code items at Seq 2, 3 and 5, the separator
            // on row index 4 is cleared.
            if (lstCodeItemSeqs != null && lstCodeItemSeqs.Count() > 0)
            {
                this.View.Model.SetValue("FSeperator", "", lstCodeItemSeqs.Max() - 1);
            }

            bool isContainMaterialProp = false;
            bool isContainLotProp = false;
            bool isContainBillCodeProp = false;
            bool isContainBillSeqCodeProp = false;
            // iMaterialRow and iLotRow both start at 0. Each keeps the last row index at which its
            // field key appears.
            int iMaterialRow = 0;
            int iLotRow = 0;
            // Counter types whose start value is checked below. Contains compares with exact case.
            string[] flowTypes = new string[] { "FlowNo", "FlowDate", "FlowMonth", "FlowYear" };
            // This list holds every rule row in order here. It is reassigned in the dynamic-parse
            // branch and read again by the PC package rule check.
            List<DynamicObject> lstRuleRows = this.View.Model.GetEntityDataObject(ruleEntity).ToList();
            if (lstRuleRows != null && lstRuleRows.Count > 0)
            {
                for (int iRow = 0; iRow < lstRuleRows.Count; iRow++)
                {
                    DynamicObject ruleRow = lstRuleRows[iRow];
                    DynamicObject barCodeProperty = ruleRow["BarCodePropertyId"] as DynamicObject;
                    if (barCodeProperty == null)
                    {
                        continue;
                    }
                    // Each row can feed several flags at once. They record whether a random code
                    // and a FlowNo appear anywhere, whether each is a code item, and whether a
                    // NowDate row is both a code item and a summary item.
                    string sPropType = Convert.ToString(barCodeProperty["Type"]);
                    string sPropFieldKey = Convert.ToString(barCodeProperty["BARCODEFIELDKEY"]);
                    if (sPropType.ToUpper() == "RANDOMCODE")
                    {
                        isContainRandomCode = true;
                    }
                    if (sPropType.ToUpper() == "FLOWNO")
                    {
                        isContainFlowNo = true;
                    }
                    if (sPropType.ToUpper() == "RANDOMCODE" && Convert.ToBoolean(ruleRow["CodeItem"]))
                    {
                        isCodeRandomCode = true;
                    }
                    if (sPropType.ToUpper() == "FLOWNO" && Convert.ToBoolean(ruleRow["CodeItem"]))
                    {
                        isCodeFlowNo = true;
                    }
                    if (sPropType.ToUpper() == "NOWDATE" && Convert.ToBoolean(ruleRow["CodeItem"]) && Convert.ToBoolean(ruleRow["SumItem"]))
                    {
                        isGroupNowDate = true;
                    }
                    //截取位校验
                    int iStartSplit = Convert.ToInt32(this.View.Model.GetValue("FStartSplit", iRow));
                    // Split positions are read from the model by row index, which lines up with
                    // iRow because the list holds every row in order. Both values at 0 means no
                    // split. Otherwise start may not exceed end: start 5 with end 3 is rejected,
                    // while start 2 with end 2 passes. The message numbers rows from 1.
                    int iEndSplit = Convert.ToInt32(this.View.Model.GetValue("FEndSplit", iRow));
                    if ((iStartSplit != 0 || iEndSplit != 0) && iStartSplit > iEndSplit)
                    {
                        string strSplitTip = string.Format(ResManager.LoadKDString("第【{0}】行的截取截止位不允许小于截取起始位", "7ffb3533e966454a", "APP_ISVPAAC2016062210550"), iRow + 1);
                        this.View.ShowErrMessage(strSplitTip, "", MessageBoxType.Notice);
                        e.Cancel = true;
                        return;
                    }
                    //流水号起始值校验
                    if (flowTypes.Contains(sPropType))
                    {
                        // Start values are checked against the row length by digit count.
                        // StartValue 999 with Length 3 passes, and 1000 with Length 3 throws. A
                        // negative start throws before the length is looked at. These two failures
                        // throw rather than cancel with a message.
                        int iStartValue = Convert.ToInt32(ruleRow["StartValue"]);
                        if (iStartValue < 0)
                        {
                            throw new Exception(ResManager.LoadKDString("起始值不允许小于零", "946d5a737f514141", "APP_ISVPAAC2016062210550"));
                        }
                        int iLength = Convert.ToInt32(ruleRow["Length"]);
                        if (iStartValue.ToString().Length > iLength)
                        {
                            throw new Exception(ResManager.LoadKDString("起始值不允许超过当前流水号位数的最大值", "2cf4fb8ca2b045ec", "APP_ISVPAAC2016062210550"));
                        }
                    }
                    // A Const property bound to FQTY may not be left-aligned. Matching on type,
                    // field key and alignment ignores case.
                    if (StringUtils.EqualsIgnoreCase(sPropType, "Const") && StringUtils.EqualsIgnoreCase(sPropFieldKey, "FQTY") && StringUtils.EqualsIgnoreCase(Convert.ToString(ruleRow["AlignType"]), "L"))
                    {
                        this.View.ShowErrMessage(ResManager.LoadKDString("条码属性【数量】对齐方式不支持左对齐", "37c8c502551e49da", "APP_ISVPAAC2016062210550"), "", MessageBoxType.Notice);
                        e.Cancel = true;
                        return;
                    }
                    if (StringUtils.EqualsIgnoreCase(sPropFieldKey, "FMaterialId"))
                    {
                        isContainMaterialProp = true;
                        iMaterialRow = iRow;
                    }
                    if (StringUtils.EqualsIgnoreCase(sPropFieldKey, "FLOT"))
                    {
                        isContainLotProp = true;
                        iLotRow = iRow;
                    }
                    // A random code row needs a length above 0; a length of 0 or less cancels the
                    // save.
                    if (StringUtils.EqualsIgnoreCase(sPropType, "RandomCode") && Convert.ToInt32(ruleRow["Length"]) <= 0)
                    {
                        this.View.ShowErrMessage(ResManager.LoadKDString("随机码的长度须大于0", "cbe53e08ec644d6e", "APP_ISVPAAC2016062210550"), "", MessageBoxType.Notice);
                        e.Cancel = true;
                        return;
                    }
                    if (StringUtils.EqualsIgnoreCase(sPropFieldKey, "FBILLCODE"))
                    {
                        isContainBillCodeProp = true;
                    }
                    if (StringUtils.EqualsIgnoreCase(sPropFieldKey, "FBILLSEQ"))
                    {
                        isContainBillSeqCodeProp = true;
                    }
                }
            }

            //自动填充批号
            bool isAutoFillLot = Convert.ToBoolean(this.View.Model.GetValue("FIsAutoFillFlot"));
            // Auto-filling lots needs both the FMaterialId and FLOT properties, with the material
            // row before the lot row. The last occurrence of each is compared. Material at row 1
            // and lot at row 4 pass; material at row 5 and lot at row 2 fail.
            if (isAutoFillLot)
            {
                if (!isContainMaterialProp || !isContainLotProp)
                {
                    this.View.ShowErrMessage(ResManager.LoadKDString("启用自动填充批号，规则必须包含【物料编码】和【批号】属性字段", "36579cea111c44e3", "APP_ISVPAAC2016062210550"), "", MessageBoxType.Notice);
                    e.Cancel = true;
                    return;
                }
                if (iMaterialRow > iLotRow)
                {
                    this.View.ShowErrMessage(ResManager.LoadKDString("启用自动填充批号，规则中属性字段【物料编码】须在【批号】之前", "ad5cb4e03a544017", "APP_ISVPAAC2016062210550"), "", MessageBoxType.Notice);
                    e.Cancel = true;
                    return;
                }
            }
            // With security codes on, a random code anywhere in the rule requires a FlowNo
            // somewhere too. A rule with neither passes, and so does a rule with only FlowNo.
            if (isCreateSecurityCode)
            {
                if (isContainRandomCode && !isContainFlowNo)
                {
                    this.View.ShowErrMessage(ResManager.LoadKDString("因条码规则中启用了生成防伪码参数，如果规则分录同时设置了随机码属性字段，则必须增加计数流水号属性参与编码配合使用。", "ad4cb4e03a544017", "APP_ISVPAAC2616062210550"), "", MessageBoxType.Notice);
                    e.Cancel = true;
                    return;
                }
            }
            // The combination option needs all three of these: RandomCode as a code item, FlowNo
            // as a code item, and NowDate as both a code item and a summary item.
            if (isCreateBarcodeCombin)
            {
                if (!isCodeRandomCode || !isCodeFlowNo || !isGroupNowDate)
                {
                    this.View.ShowErrMessage(ResManager.LoadKDString("因条码规则中启用了【生成随机码流水号组合值】参数，规则必须包含随机码、流水号、系统日期属性字段且都要参与编码，系统日期要设置为参与分组。", "ad4cb4e03a544017", "APP_ISVPAAC2616062210550"), "", MessageBoxType.Notice);
                    e.Cancel = true;
                    return;
                }
            }
            //回填条码生成标识
            bool isWriteBackSign = Convert.ToBoolean(this.View.Model.GetValue("FWirteBackBarcodeSign"));
            // The write-back sign option needs properties whose field keys are FBILLCODE and
            // FBILLSEQ. It checks field keys, whereas CheckWriteBackBarcodeCondition checks
            // property types.
            if (isWriteBackSign)
            {
                if (!isContainBillCodeProp || !isContainBillSeqCodeProp)
                {
                    this.View.ShowErrMessage(ResManager.LoadKDString("启用回填条码生成标识，规则内容中必需包含系统预设的【单据编号】、【单据行号】条码属性;", "7305aef9aa37414b", "APP_ISVPAAC2016062210550"), "", MessageBoxType.Notice);
                    e.Cancel = true;
                    return;
                }
            }

            //动态解析规则校验
            string sRuleType = Convert.ToString(this.View.Model.GetValue("FRULETYPE"));
            // Enum.Parse needs exact member names. FRULETYPE and FBarCodeType must each hold a
            // name from their enum, or the parse throws before the dynamic-parse condition is even
            // reached.
            string sBarCodeTypeValue = Convert.ToString(this.View.Model.GetValue("FBarCodeType"));
            BarCodeExplainTypeEnum explainType = (BarCodeExplainTypeEnum)Enum.Parse(typeof(BarCodeExplainTypeEnum), sRuleType);
            BarCodeTypeEnum barCodeTypeEnum = (BarCodeTypeEnum)Enum.Parse(typeof(BarCodeTypeEnum), sBarCodeTypeValue);
            // The dynamic-parse checks apply only when FIsRuleCode reads "False". A rule that
            // carries its own number skips all of them.
            if (explainType == BarCodeExplainTypeEnum.DynamicExp && StringUtils.EqualsIgnoreCase(Convert.ToString(this.View.Model.GetValue("FIsRuleCode")), "False"))
            {
                long lCurLevel = Convert.ToInt64(this.View.Model.GetValue("FLevel"));
                // Dynamic parsing is limited to MaterialBarCode rules, and the rule's FLevel must
                // be above 0.
                if (barCodeTypeEnum != BarCodeTypeEnum.MaterialBarCode)
                {
                    string strTypeTip = ResManager.LoadKDString("条码规则类型为动态解析，则条码类型必须为物料条码！", "0011019000003916", SubSystemType.BASE);
                    this.View.ShowErrMessage(strTypeTip, "", MessageBoxType.Notice);
                    e.Cancel = true;
                    return;
                }
                if (lCurLevel <= 0)
                {
                    string strLevelTip = ResManager.LoadKDString("条码规则类型为动态解析，请设置条码解析优先级！", "0011019000003916", SubSystemType.BASE);
                    this.View.ShowErrMessage(strLevelTip, "", MessageBoxType.Notice);
                    e.Cancel = true;
                    return;
                }
                bool bAnalytic = Convert.ToBoolean(this.View.Model.GetValue("FSubAnalytic"));
                long lBarCodeLength = 0;
                long lLevel = Convert.ToInt64(this.View.Model.GetValue("FLevel"));
                // From here on, lstRuleRows holds only the code-item rows. iRow counts code items,
                // and row numbers in messages count among code items too. Where a model row index
                // is needed, IndexOf maps back to it.
                lstRuleRows = this.View.Model.GetEntityDataObject(ruleEntity).Where(p => StringUtils.EqualsIgnoreCase(p["CodeItem"].ToString(), "True")).ToList();
                if (lstRuleRows != null && lstRuleRows.Count > 0)
                {
                    for (int iRow = 0; iRow < lstRuleRows.Count; iRow++)
                    {
                        DynamicObject ruleRow = lstRuleRows[iRow];
                        DynamicObject barCodeProperty = ruleRow["BarCodePropertyId"] as DynamicObject;
                        if (barCodeProperty == null) continue;
                        string sPropType = Convert.ToString(barCodeProperty["Type"]);
                        // With FSubAnalytic set, codes are split on separators. Every code item
                        // except FlowNo has its length set to 0, and each code item except the
                        // last needs a SeperatorStr unless the next row's property is FAUXPROPID.
                        // Without FSubAnalytic, codes are read by fixed widths, so every code item
                        // needs a non-zero length.
                        if (bAnalytic)
                        {
                            if (!StringUtils.EqualsIgnoreCase(sPropType, "FlowNo"))
                            {
                                this.View.Model.SetValue("FLength", "0", this.View.Model.GetEntityDataObject(ruleEntity).IndexOf(ruleRow));
                            }
                            if (iRow != lstRuleRows.Count - 1)
                            {
                                string strSeperator = ruleRow["SeperatorStr"] == null || string.IsNullOrWhiteSpace(ruleRow["SeperatorStr"].ToString())
                                    ? "" : ruleRow["SeperatorStr"].ToString();
                                // A next row always exists here, because the last code item is
                                // excluded by the check above.
                                DynamicObject nextRow = lstRuleRows[iRow + 1];
                                DynamicObject nextProperty = nextRow["BarCodePropertyId"] as DynamicObject;
                                string sNextFieldKey = Convert.ToString(nextProperty["BARCODEFIELDKEY"]);
                                if (!StringUtils.EqualsIgnoreCase(sNextFieldKey, "FAUXPROPID") && ObjectUtils.IsNullOrEmptyOrWhiteSpace(strSeperator))
                                {
                                    string strSeperatorTip = string.Format(ResManager.LoadKDString("请设置第【{0}】行的分隔符", "e2dde398a09744d6", "APP_ISVPAAC2016062210550"), iRow + 1);
                                    this.View.ShowErrMessage(strSeperatorTip, "", MessageBoxType.Notice);
                                    e.Cancel = true;
                                    return;
                                }
                                string sCurFieldKey = Convert.ToString(barCodeProperty["BARCODEFIELDKEY"]);
                                // The separator after an aux-property row must not equal any
                                // configured aux prefix or appear inside one. Example: separator
                                // "-" clashes with prefix "A-". At least one prefix must be
                                // configured at all.
                                if (StringUtils.EqualsIgnoreCase(sCurFieldKey, "FAUXPROPID"))
                                {
                                    Dictionary<string, string> dicAuxPrefixs = BarCodeExplainServiceHelper.GetAuxPrefixs(this.Context);
                                    if (dicAuxPrefixs.Count() <= 0)
                                    {
                                        string strAuxTip = string.Format(ResManager.LoadKDString("规则内容包含辅助属性，请先维护辅助属性前缀设置", "cd7ca2bfe6cc4f72", "APP_ISVPAAC2016062210550"));
                                        this.View.ShowErrMessage(strAuxTip, "", MessageBoxType.Notice);
                                        e.Cancel = true;
                                        return;
                                    }
                                    List<KeyValuePair<string, string>> lstSamePrefixs = dicAuxPrefixs.Where(p => p.Value.Equals(strSeperator) || p.Value.Contains(strSeperator)).ToList();
                                    if (lstSamePrefixs.Count() > 0)
                                    {
                                        string strPrefixTip = string.Format(ResManager.LoadKDString("规则内容中，辅助属性的分隔符不允许与【辅助属性前缀设置】的前缀一致或包含在前缀中", "ba6e43fda2ed4b0d", "APP_ISVPAAC2016062210550"));
                                        this.View.ShowErrMessage(strPrefixTip, "", MessageBoxType.Notice);
                                        e.Cancel = true;
                                        return;
                                    }
                                }
                            }
                        }
                        else
                        {
                            string seperator = ruleRow["Seperator"] == null || string.IsNullOrWhiteSpace(ruleRow["Seperator"].ToString())
                                ? "" : ruleRow["Seperator"].ToString();
                            long lLength = Convert.ToInt64(ruleRow["Length"]);
                            if (lLength == 0)
                            {
                                string strLengthTip = string.Format(ResManager.LoadKDString("请设置第【{0}】行的长度", "9066adfb2a5c471d", "APP_ISVPAAC2016062210550"), iRow + 1);
                                this.View.ShowErrMessage(strLengthTip, "", MessageBoxType.Notice);
                                e.Cancel = true;
                                return;
                            }
                            // The fixed-width total adds each code item's length, plus one for
                            // each non-empty separator. Example: lengths 5, 8 and 3 with
                            // separators on the first two give 5+1+8+1+3 = 18.
                            lBarCodeLength += lLength;
                            if (seperator != null && seperator.Length > 0)
                            {
                                lBarCodeLength++;
                            }
                        }
                    }
                }
                // Only fixed-width mode stores the total. With FSubAnalytic the total stays 0, and
                // that 0 is what the uniqueness check compares.
                if (!bAnalytic)
                {
                    this.View.Model.SetValue("FBARCODELENGTH", lBarCodeLength);
                }
                // Rejects the save when another saved dynamic rule already has the same length and
                // level.
                bool bCheckResult = CheckDynamicAnalyRules(lBarCodeLength, lLevel);
                if (!bCheckResult)
                {
                    string strRepeatLevelTip = ResManager.LoadKDString("条码规则类型为动态解析，相同条码长度时不允许存在重复的优先级！", "0011019000003916", SubSystemType.BASE);
                    this.View.ShowErrMessage(strRepeatLevelTip, "", MessageBoxType.Notice);
                    e.Cancel = true;
                    return;
                }
            }

            //默认包装条码规则校验
            int iCurId = Convert.ToInt32(ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.View.Model.GetPKValue()) ? 0 : this.View.Model.GetPKValue());
            // Convert.ToBoolean on the string form expects "True" or "False". A new rule's key
            // counts as 0 above, so the query that follows excludes FID 0.
            bool isDefaultPackRule = Convert.ToBoolean(this.View.Model.GetValue("FIsDefaultPackRule").ToString());
            string sBarCodeType = this.View.Model.GetValue("FBarCodeType").ToString();
            if (isDefaultPackRule)
            {
                if (!sBarCodeType.Equals("PackageBarCode"))
                {
                    this.View.ShowMessage(ResManager.LoadKDString("仅条码类型为包装条码的条码规则允许设置为默认包装条码规则!", "23df85ef9f314bda", "APP_ISVPAAC2016062210550"));
                    e.Cancel = true;
                    return;
                }
                // The filter text embeds the numeric id and looks for any other saved rule already
                // marked as the default.
                OQLFilter filter = OQLFilter.CreateHeadEntityFilter(string.Format(" FIsDefaultPackRule =1 AND FID<>{0}", iCurId));
                DynamicObject[] defaultRules = BusinessDataServiceHelper.Load(this.View.Context, "BD_BarCodeRule", null, filter);
                if (defaultRules != null && defaultRules.Count() > 0)
                {
                    this.View.ShowMessage(ResManager.LoadKDString("已经存在默认的包装条码规则！", "bdabea865a444708", "APP_ISVPAAC2016062210550"));
                    e.Cancel = true;
                    return;
                }
                DynamicObjectCollection packRuleRows = this.View.Model.GetEntityDataObject(this.View.BusinessInfo.GetEntity("FBarCodeRuleEntity"));
                bool isContainOtherProp = false;
                bool isContainFlowNoProp = false;
                // A default package rule may only use property ids 41, 42 and 47, and must include
                // 47. A row without a property converts to id 0 and counts as disallowed. The loop
                // stops at the first disallowed id.
                foreach (DynamicObject packRuleRow in packRuleRows)
                {
                    int iPropId = Convert.ToInt32(packRuleRow["BarCodePropertyId_Id"]);
                    List<int> lstAllowPropIds = new List<int>() { 41, 42, 47 };
                    if (!lstAllowPropIds.Contains(iPropId))
                    {
                        isContainOtherProp = true;
                        break;
                    }
                    if (iPropId.Equals(47))
                    {
                        isContainFlowNoProp = true;
                    }
                }
                if (isContainOtherProp)
                {
                    this.View.ShowMessage(ResManager.LoadKDString("默认的包装条码规则只能包含【固定字符】【系统日期】【计数流水号】属性！", "ba3f5fe0437744b5", "APP_ISVPAAC2016062210550"));
                    e.Cancel = true;
                    return;
                }
                if (!isContainFlowNoProp)
                {
                    this.View.ShowMessage(ResManager.LoadKDString("默认的包装条码规则必须包含【计数流水号】属性！", "3673ff78279f433c", "APP_ISVPAAC2016062210550"));
                    e.Cancel = true;
                    return;
                }
            }
            // A package rule's level must be 0 or at least 2, so level 1 fails. Other barcode
            // types skip this check.
            int iPackLevel = Convert.ToInt32(this.View.Model.GetValue("FPackLevel"));
            if (sBarCodeType.Equals("PackageBarCode") && iPackLevel != 0 && iPackLevel < 2)
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("包装层级须大于等于2", "ca7d7cc293554239", "APP_ISVPAAC2016062210550"), "", MessageBoxType.Notice);
                e.Cancel = true;
                return;
            }
            // The base handler runs here, before the PC package rule check, and again at the end
            // of the method once that check passes.
            base.BeforeSave(e);

            //PC端包装规则校验
            if (Convert.ToBoolean(Convert.ToString(this.View.Model.GetValue("FIsPCPackRule"))))
            {
                // A PC package rule accepts only the listed types, or property id 4, and needs a
                // FlowNo row. Rows without a property are skipped. The rows checked are those in
                // lstRuleRows: all rule rows, or only the code-item rows if the dynamic-parse
                // branch ran.
                bool isContainInvalidProp = false;
                bool isContainPcFlowNo = false;
                // Contains matches these type names with exact case.
                List<string> lstAllowTypes = new List<string>() { "RegChar", "BillText", "Number", "DateTime", "NowDate", "FlowNo" };
                if (lstRuleRows != null && lstRuleRows.Count > 0)
                {
                    for (int iRow = 0; iRow < lstRuleRows.Count; iRow++)
                    {
                        DynamicObject ruleRow = lstRuleRows[iRow];
                        DynamicObject barCodeProperty = ruleRow["BarCodePropertyId"] as DynamicObject;
                        int iPropId = Convert.ToInt32(ruleRow["BarCodePropertyId_Id"]);
                        if (barCodeProperty != null)
                        {
                            string sPropType = Convert.ToString(barCodeProperty["Type"]);
                            if (!lstAllowTypes.Contains(sPropType) && !iPropId.Equals(4))
                            {
                                isContainInvalidProp = true;
                            }
                            if (StringUtils.EqualsIgnoreCase(sPropType, "FlowNo"))
                            {
                                isContainPcFlowNo = true;
                            }
                        }
                    }
                }
                if (isContainInvalidProp)
                {
                    this.View.ShowErrMessage(ResManager.LoadKDString("仅允许选择固定字符、文本、单据编号、日期、系统日期、计数流水号类型的条码属性或者物料编码", "c73fe59dc6a44f26", "APP_ISVPAAC2016062210550"), "", MessageBoxType.Notice);
                    e.Cancel = true;
                    return;
                }
                if (!isContainPcFlowNo)
                {
                    this.View.ShowErrMessage(ResManager.LoadKDString("必需包含【计数流水号】", "3a9ffc9575ed415e", "APP_ISVPAAC2016062210550"), "", MessageBoxType.Notice);
                    e.Cancel = true;
                    return;
                }
            }
            base.BeforeSave(e);
        }

        /// <summary>
        /// 检查动态解析规则是否存在相同条码长度，且相同的条码长度优先级不能重复
        /// </summary>
        /// <param name="iBarCodeLength"></param>
        /// <param name="lLevel"></param>
        /// <returns></returns>
        private bool CheckDynamicAnalyRules(long iBarCodeLength, long lLevel)
        {
            // Looks for a saved DynamicExp rule with the same barcode length and level, leaving
            // out the current record by its Id. The query is parameterised.
            bool bResult = true;
            //当前维度的规则Id
            long lFID = Convert.ToInt64(this.View.Model.DataObject["Id"]);
            //从条码规则表中检查是否有相同的动态解析类型的条码规则
            string sql = @" select FID from T_BD_BARCODERULE Where FRULETYPE = 'DynamicExp' AND FBARCODELENGTH =@iBarCodeLength AND FLevel =@lLevel AND FID<>@lFID";
            List<SqlParam> list = new List<SqlParam>();
            list.Add(new SqlParam("@iBarCodeLength", KDDbType.Int64, iBarCodeLength));
            list.Add(new SqlParam("@lLevel", KDDbType.Int64, lLevel));
            list.Add(new SqlParam("@lFID", KDDbType.Int64, lFID));            
            // ExecuteScalar yields the first matching FID, or the default 0 when there is none, so
            // any positive id counts as a clash. Example: saving length 18 at level 2 while
            // another rule has 18 and 2 returns false.
            long lCurID = DBUtils.ExecuteScalar<long>(Context, sql, 0, list.ToArray());
            long lCountResult = Convert.ToInt64(lCurID);
            if (lCountResult > 0)
            {
                bResult = false;
                return bResult;
            }            
            return bResult;
        }

        /// <summary>
        /// 工具栏单击事件 - 保存
        /// </summary>
        /// <param name="e"></param>
        public override void AfterBarItemClick(AfterBarItemClickEventArgs e)
        {
            // Button keys are compared in upper case. Only the four save and submit buttons are
            // handled.
            switch (e.BarItemKey.ToUpperInvariant())
            {
                case "TBSPLITSAVE":     //保存
                case "TBSAVE":          //新增时保存
                case "TBSPLITSUBMIT":   //提交
                case "TBSUBMIT":        //新增时提交
                    // Saving or submitting refreshes the sample text. DataChanged is saved before
                    // and restored after, so writing FBarCodeEx does not leave the form marked as
                    // changed.
                    bool isDataChanged = this.Model.DataChanged;
                    SetBillNoExample();
                    this.Model.DataChanged = isDataChanged;
                    break;
                default:
                    break;
            }
        }

        #region 动态处理条码内容

        /// <summary>
        /// 单据编号 自定义过滤
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            // Field keys are upper-cased. FBILLID falls through with no extra handling.
            string upper = e.FieldKey.ToUpperInvariant();
            switch (upper)
            {
                //属性项设置单据过滤处理
                case "FBILLID":
                    break;
                case "FBARCODEPROPERTYID":                                  //属性项
                    // IsShowApproved is set for property lookups, the same as in
                    // BeforeSetItemValueByNumber for typed values.
                    e.IsShowApproved = true;
                    break;
                case "FFORMAT":
                    string filter;                                          //过滤条件

                    // The FItemType condition for the row's property type is ANDed onto any filter
                    // already present. The list is ordered by FSeq in either case.
                    if (GetFieldFilter(e.FieldKey, e.Row, out filter))
                    {
                        if (string.IsNullOrEmpty(e.ListFilterParameter.Filter))
                        {
                            e.ListFilterParameter.Filter = filter;
                        }
                        else
                        {
                            e.ListFilterParameter.Filter = e.ListFilterParameter.Filter + " AND " + filter;
                        }
                    }                    
                    e.ListFilterParameter.OrderBy = " FSeq ASC ";
                    break;
                case "FFIELD":
                    //选择单据关联字段
                    RowIndex = e.Row;
                    // The row is stored in RowIndex first because the picker answers through
                    // AfterShowLock, whose argument carries no row.
                    DynamicObject fentityObj = this.View.Model.GetValue("FBILLID", RowIndex) as DynamicObject;
                    string fentitybillid = fentityObj == null ? "" : fentityObj["Id"].ToString();
                    if (string.IsNullOrWhiteSpace(fentitybillid))
                    {
                        this.View.ShowMessage(ResManager.LoadKDString("请先选择业务对象！", "0011019000003263", SubSystemType.BASE, ""));
                        return;
                    }
                    FormMetadata fmMeta = MetaDataServiceHelper.GetFormMetaData(this.Context, fentitybillid);
                    // Forms whose ModelTypeId is not 100 are refused with a message that
                    // write-back supports bills only.
                    if (fmMeta.ModelTypeId != 100)
                    {
                        string strRewriteTip = ResManager.LoadKDString("条码回填仅支持单据回填！", "0011019000003909", SubSystemType.BASE, "");
                        this.View.ShowMessage(strRewriteTip);
                        return;
                    }
                    //校验是否包含单据编号条码属性属性
                    CheckWriteBackBarcodeCondition();
                    // Each refusal returns without opening the picker. The checks run in this
                    // order: an object is chosen, its model type, a Number-type property is
                    // present, and the object is not STK_Inventory.
                    if (!isContainBillNoProp)
                    {
                        string strBillNoTip = ResManager.LoadKDString("条码回填单据需要配置【单据编号】条码属性！", "0011019000003910", SubSystemType.BASE, "");
                        this.View.ShowMessage(strBillNoTip);
                        return;
                    }
                    if (fentitybillid.Equals("STK_Inventory"))
                    {
                        this.View.ShowMessage(ResManager.LoadKDString("暂不支持即时库存条码回填！", "113eb75530b24595", "APP_ISVPAAC2016062210550"));
                        return;
                    }
                    // The row's current field key is passed to the picker, together with the form
                    // id and the fixed TypeValue and FieldType parameters. Only a single field can
                    // be selected.
                    string tarfieldkey = Convert.ToString(this.View.Model.GetValue("FFieldKey", RowIndex));
                    DynamicFormShowParameter parameter = new DynamicFormShowParameter();
                    parameter.MultiSelect = false;
                    parameter.ParentPageId = this.View.PageId;
                    parameter.FormId = "BarCodeField";
                    parameter.CustomParams.Add("BillFormID", fentitybillid);
                    parameter.CustomParams.Add("TypeValue", "BillText");
                    parameter.CustomParams.Add("FieldType", "1");
                    parameter.CustomParams.Add("FieldKey", tarfieldkey);
                    this.View.ShowForm(parameter, AfterShowLock);
                    break;
                default:
                    break;
            }

        }

        public override void EntryBarItemClick(BarItemClickEventArgs e)
        {
            // TBGETBILLID rebuilds the write-back entry from the business objects configured on
            // the rule's properties.
            switch (e.BarItemKey.ToUpperInvariant())
            {
                case "TBGETBILLID":         //获取单据标识符
                    List<string> lFormIds = GetFormIds();
                    SetBillValue(lFormIds);
                    break;
            }
            base.EntryBarItemClick(e);
        }

        /// <summary>
        /// 设置单据加载
        /// </summary>
        /// <param name="lFormIds"></param>
        private void SetBillValue(List<string> lFormIds)
        {
            // Clears FEntityBill, then writes one form id per row, skipping blank ids; ids A, B
            // and C give three rows. An empty list clears the entry and shows a warning instead.
            // UpdateView redraws the grid afterwards.
            if (lFormIds.Count() > 0)
            {
                this.View.Model.DeleteEntryData("FEntityBill");
                int iEntityBillRow = this.View.Model.GetEntryRowCount("FEntityBill");
                for (int iRow = 0; iRow < lFormIds.Count(); iRow++)
                {
                    if (!string.IsNullOrWhiteSpace(lFormIds[iRow]))
                    {
                        // A new row is created only when the entry holds fewer rows than the
                        // current position needs. Any rows left after the delete are counted.
                        if (iRow + 1 > iEntityBillRow)
                        {
                            this.View.Model.CreateNewEntryRow("FEntityBill");
                        }
                        this.View.Model.SetValue("FBillId", lFormIds[iRow], iRow);
                    }
                }
                this.View.UpdateView("FEntityBill");
            }
            else
            {
                this.View.Model.DeleteEntryData("FEntityBill");
                this.View.ShowWarnningMessage(ResManager.LoadKDString("规则内容中属性项未设置单据！", "997a08d20e5144ab", "APP_ISVPAAC2016062210550"));
            }
        }


        /// <summary>
        /// 获取单据标识符
        /// </summary>
        /// <returns></returns>
        private List<string> GetFormIds()
        {
            // Walks every rule row's property and collects the non-blank BILLFORMID_Id values from
            // its BD_BARCODEITEMENTRY sub-entry. Properties without that sub-entry contribute
            // nothing.
            List<string> lFormIds = new List<string>();             //存放规则内容中属性项设置的表单ID
            DynamicObject BarCodeProperty = null;
            Entity entity = this.View.BusinessInfo.GetEntity("FBarCodeRuleEntity");
            DynamicObjectCollection objs = this.View.Model.GetEntityDataObject(entity) as DynamicObjectCollection;
            if (objs != null && objs.Count() > 0)
            {
                //获取所有属性项表单Id （属性项设置了辅助属性）- 获取所有属性项表单ID
                foreach (DynamicObject o in objs as DynamicObjectCollection)
                {
                    if (o.DynamicObjectType.Properties.ContainsKey("BarCodePropertyId"))
                    {
                        BarCodeProperty = o["BarCodePropertyId"] as DynamicObject;
                        if (BarCodeProperty != null)
                        {
                            if (BarCodeProperty.DynamicObjectType.Properties.ContainsKey("BD_BARCODEITEMENTRY"))
                            {
                                lFormIds.AddRange(((DynamicObjectCollection)BarCodeProperty["BD_BARCODEITEMENTRY"]).Where(p => !ObjectUtils.IsNullOrEmptyOrWhiteSpace(Convert.ToString(p["BILLFORMID_Id"]))).Select(p => p["BILLFORMID_Id"].ToString()).ToList());
                            }
                        }
                    }
                }

            }
            if (lFormIds.Count() > 0)
            {
                // Duplicates are removed, so two properties that list the same form yield a single
                // id.
                lFormIds = lFormIds.Distinct().ToList();
            }
            return lFormIds;
        }


        /// <summary>
        ///设置条码类型Combo
        /// </summary>
        public void SetComboField()
        {
            // Loads _noteTemplates into the FBarCodeModel editor at index 0. _noteTemplates must
            // be set before this is called, because its items and Count are read directly.
            ComboFieldEditor control = this.View.GetFieldEditor<ComboFieldEditor>("FBarCodeModel", 0);

            control.SetComboItems(_noteTemplates);

            EntryEntity entry = (EntryEntity)this.View.BillBusinessInfo.GetEntity("FEntityBarCodeModel");

            DynamicObjectCollection rows = this.Model.GetEntityDataObject(entry);
            int iRows = 1;
            foreach (DynamicObject dy in rows)
            {
                if (_noteTemplates.Count > 0 && dy["BarCodeModel"] != null && !string.IsNullOrEmpty(dy["BarCodeModel"].ToString()))
                {
                    // The template is matched with object Equals between its string Value and the
                    // raw stored BarCodeModel value. A match is set by EnumId on the editor at
                    // index 1.
                    EnumItem item = _noteTemplates.Where(p => p.Value.Equals(dy["BarCodeModel"])).FirstOrDefault();
                    if (item != null)
                    {
                        ((ComboFieldEditor)this.View.GetFieldEditor<ComboFieldEditor>("FBarCodeModel", 1)).SetValue(item.EnumId);
                    }
                }
                iRows += 1;
            }

        }

        /// <summary>
        /// 获取后过滤器条件
        /// </summary>
        /// <param name="fieldKey"></param>
        /// <param name="row"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        private bool GetFieldFilter(string fieldKey, int row, out string filter)
        {
            // Maps the row's property type to an FItemType condition for format lookups, and
            // returns true only when a condition was produced. Example: NowDate gives " FItemType
            // = 'DateTime' ". Types without a case, such as SEQ, GS1CHAR or GUIDCODE, and rows
            // without a property return false, so no filter is added.
            filter = "";
            if (string.IsNullOrWhiteSpace(fieldKey))
            {
                return false;
            }
            string upper = fieldKey.ToUpper();
            switch (upper)
            {
                case "FFORMAT":
                    DynamicObject dyObj = this.Model.GetValue("FBarCodePropertyId", row) as DynamicObject;
                    if (dyObj != null)
                    {
                        string type = dyObj["Type"].ToString();
                        //显示格式
                        switch (type.ToUpperInvariant())
                        {
                            case "OTHER":
                            case "BASEDATA":
                            case "BASEDATAITEM":
                            case "ASSISTANTDATA":
                            case "BILLTEXT":
                            case "NUMBER":
                            case "REGCHAR":
                                filter = string.Format(" FItemType = 'Text' ");
                                break;
                            case "DATETIME":
                            case "NOWDATE":
                                filter = string.Format(" FItemType = 'DateTime' ");
                                break;
                            case "CONST":
                                filter = string.Format(" FItemType = 'Number' ");
                                break;
                            case "RANDOMCODE":
                                filter = string.Format(" FItemType = 'Random' ");
                                break;
                            case "FLOWNO":
                                filter = string.Format(" FItemType = 'FlowNo' ");
                                break;
                        }
                    }
                    break;
                default:
                    break;
            }

            return !string.IsNullOrWhiteSpace(filter);
        }

        /// <summary>
        /// 设置条码规则样例
        /// </summary>
        private void SetBillNoExample()
        {
            // Builds the sample from the code-item rows in order. Each row appends its sample text
            // followed by its separator. Example: a Number property named "po" with AllUpperCase
            // and separator "-", then a FlowNo with AddChar "0", Length 3 and R alignment, gives
            // "PO-001".
            StringBuilder strBuilder = new StringBuilder();

            Entity entity = this.View.BusinessInfo.GetEntity("FBarCodeRuleEntity");

            if (entity == null)
            {
                return;
            }

            // With FSubAnalytic set, the separator comes from SeperatorStr; otherwise it comes
            // from Seperator. This matches the separator column that BeforeSave checks in each
            // mode.
            bool bAnalytic = Convert.ToBoolean(this.View.Model.GetValue("FSubAnalytic"));
            List<DynamicObject> lstCurObjs = ((DynamicObjectCollection)this.View.Model.GetEntityDataObject(entity)).Where(p => StringUtils.EqualsIgnoreCase(p["CodeItem"].ToString(), "True")).ToList();


            string seperator = "";

            if (lstCurObjs != null && lstCurObjs.Count > 0)
            {

                for (int i = 0; i < lstCurObjs.Count; i++)
                {
                    DynamicObject dyObj = lstCurObjs[i];
                    DynamicObject dyBarCodepro = dyObj["BarCodePropertyId"] as DynamicObject;
                    if (bAnalytic)
                    {
                        seperator = dyObj["SeperatorStr"] == null || string.IsNullOrWhiteSpace(dyObj["SeperatorStr"].ToString())
                     ? "" : dyObj["SeperatorStr"].ToString();
                    }
                    else
                    {
                        seperator = dyObj["Seperator"] == null || string.IsNullOrWhiteSpace(dyObj["Seperator"].ToString())
                     ? "" : dyObj["Seperator"].ToString();
                    }

                    string barCodeType = "";

                    // Rows without a property, and types without a case such as GS1CHAR or
                    // GUIDCODE, append nothing, not even their separator.
                    if (dyBarCodepro != null)
                    {
                        barCodeType = dyBarCodepro["Type"].ToString();
                        switch (barCodeType.ToUpperInvariant())
                        {
                            case "BILLTEXT":        //规则内容
                                //获取样例值
                                string barTextVal = GetItemNameValue(dyObj, ResManager.LoadKDString("文本", "0011019000002953", SubSystemType.BASE, ""));
                                strBuilder.Append(barTextVal + seperator);
                                break;
                            case "CONST":
                                string barNumVal = GetNumFieldValue(dyObj);
                                strBuilder.Append(barNumVal + seperator);
                                break;
                            case "DATETIME":        //样例值
                                string barDateVal = GetDateFieldValue(dyObj);
                                strBuilder.Append(barDateVal + seperator);
                                break;
                            case "NUMBER":        //样例值
                                //获取样例值
                                string billCodeVal = GetItemNameValue(dyObj, ResManager.LoadKDString("单据编号", "0011019000003210", SubSystemType.BASE, ""));
                                strBuilder.Append(billCodeVal + seperator);
                                break;
                            case "SEQ":
                                string seqCode = GetBillFlowNo(dyObj);
                                strBuilder.Append(seqCode + seperator);
                                break;
                            case "BASEDATA":    //基础资料
                                string baseVal = GetItemNameValue(dyObj, ResManager.LoadKDString("基础资料", "0011019000003211", SubSystemType.BASE, ""));
                                strBuilder.Append(baseVal + seperator);
                                break;
                            case "ASSISTANTDATA":    //辅助资料
                                string assistVal = GetItemNameValue(dyObj, ResManager.LoadKDString("辅助资料", "0011019000003212", SubSystemType.BASE, ""));
                                strBuilder.Append(assistVal + seperator);
                                break;
                            case "BASEDATAITEM":   //基础属性
                                string baseDataItemVal = GetItemNameValue(dyObj, ResManager.LoadKDString("基础资料属性", "0011019000003213", SubSystemType.BASE, ""));
                                strBuilder.Append(baseDataItemVal + seperator);
                                break;
                            case "OTHER":       //字段
                                string otherVal = GetItemNameValue(dyObj, ResManager.LoadKDString("维度字段", "0011019000003214", SubSystemType.BASE, ""));
                                strBuilder.Append(otherVal + seperator);
                                break;
                            case "REGCHAR":  //注册字符（自定义属性）
                                var customVal = GetFixTextValue(dyObj);
                                strBuilder.Append(customVal + seperator);
                                break;
                            case "NOWDATE": //系统日期
                                var sysDataVal = GetDateFieldValue(dyObj);
                                strBuilder.Append(sysDataVal + seperator);
                                break;
                            case "DAYOFYEAR": //年内天数
                                // Uses today's day of year from the machine clock, unpadded,
                                // rather than a pattern. For example, it gives "45" on February
                                // 14.
                                var dayOfYear = DateTime.Now.DayOfYear.ToString();
                                strBuilder.Append(dayOfYear + seperator);
                                break;
                            case "FLOWYEAR"://年计数流水号
                                var flowYear = GetBillFlowNo(dyObj);
                                strBuilder.Append(flowYear + seperator);
                                break;
                            case "FLOWMONTH"://月计数流水号
                                var flowMonth = GetBillFlowNo(dyObj);
                                strBuilder.Append(flowMonth + seperator);
                                break;
                            case "FLOWDATE": //日计数流水号
                                var flowDate = GetBillFlowNo(dyObj);
                                strBuilder.Append(flowDate + seperator);
                                break;
                            case "FLOWNO"://计数流水号
                                var flowNo = GetBillFlowNo(dyObj);
                                strBuilder.Append(flowNo + seperator);
                                break;
                            case "RANDOMCODE"://生成随机码
                                string randCode = GetRandomCodeValue(dyObj);
                                strBuilder.Append(randCode + seperator);
                                break;
                            default:
                                continue;
                        }
                    }
                }
            }

            //设置规则内容-样例
            bool isRuleCode = StringUtils.EqualsIgnoreCase(Convert.ToString(this.View.Model.GetValue("FIsRuleCode")) , "True");

            if (isRuleCode)
            {
                // When FIsRuleCode is set, the sample ends with the rule's own Number in angle
                // brackets. Example: "PO-001<R01>".
                strBuilder = strBuilder.Append("<" + Convert.ToString(this.View.Model.DataObject["Number"]) + ">");
            }
            // Writing FBarCodeEx changes the model. Callers that must not leave the form marked
            // dirty restore DataChanged afterwards.
            this.View.Model.SetValue("FBarCodeEx", strBuilder.ToString());

        }

        /// <summary>
        /// 获取文本类型条码属性值
        /// </summary>
        /// <param name="dyObj"></param>
        /// <returns></returns>
        private string GetItemNameValue(DynamicObject dyObj, string sName)
        {
            // The caption passed in is kept unless the property's Name is not blank. The row's
            // format then decides the case. Example: Name "Batch" with AllUpperCase gives "BATCH";
            // with no format, "Batch" is returned as is.
            string value = sName;

            if (dyObj == null || !dyObj.DynamicObjectType.Properties.Contains("BarCodePropertyId"))
            {
                return value;
            }
            DynamicObject barPro = dyObj["BarCodePropertyId"] as DynamicObject;

            if (!string.IsNullOrWhiteSpace(Convert.ToString(barPro["Name"])))
            {
                value = Convert.ToString(barPro["Name"]);
            }

            // A missing Format or FormatValue gives "", which ConvertFormat leaves untouched.
            string sBarCodeFormat = dyObj["Format"] == null || ((DynamicObject)dyObj["Format"])["FormatValue"] == null ? "" : ((DynamicObject)dyObj["Format"])["FormatValue"].ToString();

            value = ConvertFormat(sBarCodeFormat, value);

            return value;
        }

        /// <summary>
        /// 获取自定义条码属性值
        /// </summary>
        /// <param name="dyObj"></param>
        /// <returns></returns>
        private string GetTextFieldValue(DynamicObject dyObj)
        {
            // Starts from the localized text caption rather than any row data. Only the format's
            // case rule is applied to it.
            string value = ResManager.LoadKDString("文本", "0011019000002953", SubSystemType.BASE, "");

            if (dyObj == null)
            {
                return value;
            }

            string sBarCodeFormat = dyObj["Format"] == null || ((DynamicObject)dyObj["Format"])["FormatValue"] == null ? "" : ((DynamicObject)dyObj["Format"])["FormatValue"].ToString();

            value = ConvertFormat(sBarCodeFormat, value);

            return value;
        }

        /// <summary>
        /// 获取数值类型条码属性值
        /// </summary>
        /// <param name="dyObj"></param>
        /// <returns></returns>
        private string GetNumFieldValue(DynamicObject dyObj)
        {
            // "0.0" is returned only when no row is passed. Otherwise the result comes from
            // ConvertNumFormat, which depends only on the format.
            string value = "0.0";

            if (dyObj == null)
            {
                return value;
            }
            string sBarCodeFormat = dyObj["Format"] == null || ((DynamicObject)dyObj["Format"])["FormatValue"] == null ? "" : ((DynamicObject)dyObj["Format"])["FormatValue"].ToString();

            value = ConvertNumFormat(sBarCodeFormat, value);

            return value;
        }

        /// <summary>
        /// 获取流水号样例
        /// </summary>
        /// <param name="dyObj"></param>
        /// <returns></returns>
        private string GetBillFlowNo(DynamicObject dyObj)
        {
            // Renders a counter sample from the digit "1". With an AddChar, the digit is padded
            // out to Length: on the left for R alignment, on the right otherwise. Without an
            // AddChar, "1" is returned whatever the length. Example: AddChar "0" with Length 3
            // gives "001" for R and "100" for L; Length 0 gives "1".
            string value = "";
            string defValue = "1";
            string strAddChar = dyObj["AddChar"] == null ? "" : dyObj["AddChar"].ToString();
            // Convert.ToChar on the stored string needs exactly one character.
            char addChar = strAddChar == "" ? '\0' : Convert.ToChar(dyObj["AddChar"]);
            // A missing alignment counts as right alignment.
            string AlignType = dyObj["AlignType"] == null ? "R" : dyObj["AlignType"].ToString();
            int len = Convert.ToInt32(dyObj["Length"].ToString());
            if (addChar != '\0')
            {
                if (len < defValue.Length)
                {
                    return defValue;
                }
                value += defValue;
                if (StringUtils.EqualsIgnoreCase(AlignType, "R"))
                {
                    value = (new string(addChar, len - defValue.Length)) + value;
                }
                else
                {
                    value += new string(addChar, len - defValue.Length);
                }
            }
            else
            {
                value = defValue;
            }

            return value;

        }

        /// <summary>
        /// 获取自定义条码属性值
        /// </summary>
        /// <param name="dyObj"></param>
        /// <returns></returns>
        private string GetFixTextValue(DynamicObject dyObj)
        {
            // The sample is the entered ProjectValue with the case rule applied. It is blank when
            // nothing has been entered.
            string value = "";
            if (dyObj == null)
            {
                return value;
            }
            string sBarCodeFormat = dyObj["Format"] == null || ((DynamicObject)dyObj["Format"])["FormatValue"] == null ? "" : ((DynamicObject)dyObj["Format"])["FormatValue"].ToString();
            string strprojectValue = dyObj["ProjectValue"] == null ? "" : dyObj["ProjectValue"].ToString();
            value = ConvertFormat(sBarCodeFormat, strprojectValue);
            return value;
        }

        /// <summary>
        /// 获取日期格式值
        /// </summary>
        /// <param name="dyObj"></param>
        /// <returns></returns>
        private string GetDateFieldValue(DynamicObject dyObj)
        {
            // Returns the format pattern itself, not a formatted date, so the sample shows text
            // such as "yyyyMMdd". Rows without a format show "yyyy-MM-dd".
            string value = "yyyy-MM-dd";           //初始化默认格式

            if (dyObj == null)
            {
                return value;
            }
            value = dyObj["Format"] == null || ((DynamicObject)dyObj["Format"])["FormatValue"] == null ? value : ((DynamicObject)dyObj["Format"])["FormatValue"].ToString();

            return value;
        }

        /// <summary>
        /// 获取基础资料类型条码属性值 ---FNumber/FName/FDataValue
        /// </summary>
        /// <param name="dyObj"></param>
        /// <param name="sType"></param>
        /// <returns></returns>
        private string GetBaseDataFieldValue(DynamicObject dyObj, string sType)
        {
            // Reads the object stored under sType on the barcode property and uses its Name. When
            // that object is missing, it falls back to the property's own Name, then applies the
            // case rule.
            DynamicObject barPro = ((DynamicObject)dyObj["BarCodePropertyId"])[sType] as DynamicObject;
            string value = barPro == null ? ((DynamicObject)dyObj["BarCodePropertyId"])["Name"].ToString() : barPro["Name"].ToString();

            string sBarCodeFormat = dyObj["Format"] == null || ((DynamicObject)dyObj["Format"])["FormatValue"] == null ? "" : ((DynamicObject)dyObj["Format"])["FormatValue"].ToString();

            value = ConvertFormat(sBarCodeFormat, value);

            return value;
        }

        /// <summary>
        /// 获取基础资料数据类型条码属性值
        /// </summary>
        /// <param name="dyObj"></param>
        /// <param name="sType"></param>
        /// <returns></returns>
        private string GetBaseDataItemFieldValue(DynamicObject dyObj, string sType)
        {
            // When the property points at a base-data form, loads that form's metadata and uses
            // the display name of the field whose key is stored under sType. If there is no such
            // form, or that name is empty, the property's own Name is used instead.
            string showValue = string.Empty;
            string svalue;
            DynamicObject basedata = ((DynamicObject)dyObj["BarCodePropertyId"])["BASEDATA"] as DynamicObject;
            if (basedata != null && !string.IsNullOrWhiteSpace(basedata["Id"].ToString()))
            {
                FormMetadata formMeta = (FormMetadata)MetaDataServiceHelper.Load(this.Context, basedata["Id"].ToString(), true);
                string sFieldKey = ((DynamicObject)dyObj["BarCodePropertyId"])[sType].ToString();
                showValue = formMeta.BusinessInfo.GetField(sFieldKey).Name.ToString();
            }
            svalue = string.IsNullOrEmpty(showValue) ? ((DynamicObject)dyObj["BarCodePropertyId"])["Name"].ToString() : showValue;

            string sBarCodeFormat = dyObj["Format"] == null || ((DynamicObject)dyObj["Format"])["FormatValue"] == null ? "" : ((DynamicObject)dyObj["Format"])["FormatValue"].ToString();

            svalue = ConvertFormat(sBarCodeFormat, svalue);

            return svalue;
        }

        /// <summary>
        /// 获取编码类型条码属性值
        /// </summary>
        /// <param name="dyObj"></param>
        /// <returns></returns>
        private string GetNumberFieldValue(DynamicObject dyObj)
        {
            // Uses the property's own Name, with the row's case rule applied.
            string value = ((DynamicObject)dyObj["BarCodePropertyId"])["Name"].ToString();

            string sBarCodeFormat = dyObj["Format"] == null || ((DynamicObject)dyObj["Format"])["FormatValue"] == null ? "" : ((DynamicObject)dyObj["Format"])["FormatValue"].ToString();

            value = ConvertFormat(sBarCodeFormat, value);

            return value;
        }

        /// <summary>
        ///  获取随机码值
        /// </summary>
        /// <returns></returns>
        private string GetRandomCodeValue(DynamicObject dyObj)
        {
            // Shows a random code as zeros of the row's length: Length 12 gives "000000000000",
            // and Length 0 gives "".
            string value = "";
            int iLength = Convert.ToInt32(dyObj["Length"].ToString());
            value = value.PadRight(iLength, '0');
            return value;
        }

        /// <summary>
        /// 转换格式
        /// </summary>
        /// <param name="sFormat"></param>
        /// <param name="srcValue"></param>
        private string ConvertFormat(string sFormat, string srcValue)
        {
            // Only AllUpperCase and AllLowerCase, matched in any case, change the text. Any other
            // format, including "" and "Normal", returns it unchanged. ToUpper and ToLower follow
            // the current culture.
            string resultValue = srcValue;
            switch (sFormat.ToUpperInvariant())
            {
                case "ALLUPPERCASE":        //全大写
                    resultValue = resultValue.ToUpper();
                    break;
                case "ALLLOWERCASE":        //全小写
                    resultValue = resultValue.ToLower();
                    break;
                default:
                    break;
            }

            return resultValue;
        }

        /// <summary>
        /// 转换数字格式
        /// </summary>
        /// <param name="sFormat"></param>
        /// <param name="srcValue"></param>
        /// <returns></returns>
        private string ConvertNumFormat(string sFormat, string srcValue)
        {
            // The result depends only on sFormat. It is the format string itself when it is one of
            // the five listed decimal steps, and "1" otherwise. Example: "0.001" gives "0.001",
            // and "Normal" gives "1".
            string resultValue = "1";  //默认返回1
            switch (sFormat)
            {
                case "1":
                    resultValue = "1";
                    break;
                case "0.1":
                    resultValue = "0.1";
                    break;
                case "0.01":
                    resultValue = "0.01";
                    break;
                case "0.001":
                    resultValue = "0.001";
                    break;
                case "0.0001":
                    resultValue = "0.0001";
                    break;
            }
            return resultValue;
        }

        /// <summary>
        /// 获取当前登录用户服务的日期时间
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        private DateTime? GetUserNow(FilterObject filter)
        {
            // Scans the filter rows until one has a date-time storage type. Only then does it ask
            // the time service for the user's current date-time. An empty filter, or one without
            // date fields, yields null.
            bool isDateTimeKind = false;
            foreach (FilterRow filterRow in filter.FilterRows)
            {
                isDateTimeKind = filterRow.FilterField.FieldType == SqlStorageType.Sqlvbdatetime
                    || filterRow.FilterField.FieldType == SqlStorageType.Sqldatetime
                    || filterRow.FilterField.FieldType == SqlStorageType.Sqldatetimn;
                if (isDateTimeKind)
                {
                    break;
                }
            }
            return (isDateTimeKind) ? TimeServiceHelper.GetUserDateTime(Context)  //当日期字段才获取当前时间
                : (new DateTime?());
        }

        /// <summary>
        /// 设置字段值
        /// </summary>
        /// <param name="row"></param>
        /// <param name="dynamicRow"></param>
        private void SetFieldValue(DynamicObject row, object dynamicRow)
        {
         
                // Called by the rule registered in OnInitialize when an FEntityBill row is added.
                // It copies FieldName as text into Field, so FieldName must not be null on the new
                // row.
                row["Field"] = row["FieldName"].ToString();
         
        }
        
        #endregion

        #region 动态获取工作计划工序计划的物料与辅助属性

        /// <summary>
        /// The FEntityBill row whose field picker is open. BeforeF7Select sets it and AfterShowLock
        /// reads it. It holds -1 until the first lookup.
        /// </summary>
        int RowIndex = -1;

        /// <summary>
        /// 获取当前条码规则中的单据编号、单据行号与工序号的启用参数情况
        /// </summary>
        private void CheckWriteBackBarcodeCondition()
        {
            // The flags are reset on every call, so each call reflects only the current rows.
            // Three passes follow, each stopping at its first match: a property of type Number, a
            // property of type Seq, and a property with field key FOPERNUMBER.
            isContainBillSeqProp = false;
            isContainBillNoProp = false;
            isContainOperNumberProp = false;
            Entity entity = this.View.BusinessInfo.GetEntity("FBarCodeRuleEntity");
            DynamicObjectCollection lstRuleEntrys = this.View.Model.GetEntityDataObject(entity) as DynamicObjectCollection;
            foreach (DynamicObject rowObj in lstRuleEntrys)
            {
                DynamicObject barCodeProperty = rowObj["BarCodePropertyId"] as DynamicObject;
                if (barCodeProperty == null)
                {
                    continue;
                }
                string barCodeType = Convert.ToString(barCodeProperty["Type"]);
                if (StringUtils.EqualsIgnoreCase(barCodeType, "Number"))
                {
                    isContainBillNoProp = true;
                    break;
                }
            }
            // The Seq-type pass feeds the single-row requirement for entry fields in BeforeSave
            // and AfterShowLock.
            foreach (DynamicObject rowObj in lstRuleEntrys)
            {
                DynamicObject barCodeProperty = rowObj["BarCodePropertyId"] as DynamicObject;
                if (barCodeProperty == null)
                {
                    continue;
                }
                string barCodeType = Convert.ToString(barCodeProperty["Type"]);
                if (StringUtils.EqualsIgnoreCase(barCodeType, "Seq"))
                {
                    isContainBillSeqProp = true;
                    break;
                }
            }
            // This pass matches on the field key rather than the type, unlike the two passes
            // above.
            foreach (DynamicObject rowObj in lstRuleEntrys)
            {
                DynamicObject barCodeProperty = rowObj["BarCodePropertyId"] as DynamicObject;
                if (barCodeProperty == null)
                {
                    continue;
                }
                string barCodeType = Convert.ToString(barCodeProperty["BARCODEFIELDKEY"]);
                if (StringUtils.EqualsIgnoreCase(barCodeType, "FOPERNUMBER"))
                {
                    isContainOperNumberProp = true;
                    break;
                }
            }
        }

        /// <summary>
        /// 弹出页面处理
        /// </summary>
        /// <param name="result"></param>
        protected void AfterShowLock(FormResult result)
        {
            // The picker's returned JSON is read for fieldKey, billFormID, field and fieldName. A
            // null ReturnData means no field was chosen, and the else branch then clears Field,
            // FieldKey and FieldName on the row.
            if (result.ReturnData != null)
            {
                Kingdee.BOS.JSON.JSONObject obj = (Kingdee.BOS.JSON.JSONObject)result.ReturnData;
                string fieldKey = Convert.ToString(obj["fieldKey"]);
                string strBillFormId = Convert.ToString(obj["billFormID"]);
                FormMetadata formMeta = MetaDataServiceHelper.GetFormMetaData(this.Context, strBillFormId);
                BusinessInfo info = formMeta.BusinessInfo;
                Field field = info.GetField(fieldKey);
                // An entry field needs a Seq-type property, and an operation-planning sub-entry
                // field also needs FOPERNUMBER. On failure the message is shown and the row is
                // left as it was.
                if (field.Entity.DynamicProperty != null && StringUtils.EqualsIgnoreCase(field.Entity.DynamicProperty.PropertyType.Name, "DynamicObjectCollection"))
                {
                    CheckWriteBackBarcodeCondition();
                    if (!isContainBillSeqProp)
                    {
                        string strRewriteTip = ResManager.LoadKDString("条码回填字段为分录字段，条码规则需要配置【单据行号】条码属性！", "0011019000003915", SubSystemType.BASE, "");
                        this.View.ShowMessage(strRewriteTip);
                        return;
                    }
                    if (StringUtils.EqualsIgnoreCase(strBillFormId, "SFC_OperationPlanning") && field.Entity is SubEntryEntity)
                    {
                        if (!isContainOperNumberProp)
                        {
                            string strOperationTip = ResManager.LoadKDString("业务对象【工序计划】条码回填字段中包含子单据体字段，条码规则需要配置【工序号】条码属性！", "a30b1aae7dd7418d", "APP_ISVPAAC2016062210550");
                            this.View.ShowMessage(strOperationTip);
                            return;
                        }
                    }
                }
                this.View.Model.SetValue("FBILLID", obj["billFormID"], RowIndex);

                // The flag is raised only for the FField write, so DataChanged keeps the value,
                // and then lowered. From then on, DataChanged undoes direct FField edits until a
                // reload or another picker write raises the flag again.
                IsSetFieldKey = true;   //防止变化属性、格式、内容字段
                this.View.Model.SetValue("FField", obj["field"], RowIndex);
                IsSetFieldKey = false;

                this.View.Model.SetValue("FFieldKey", obj["fieldKey"], RowIndex);
                this.View.Model.SetValue("FFieldName", obj["fieldName"], RowIndex);



            }
            else
            {
                // The same guard applies when clearing, so the blank FField is kept and not
                // reverted to the old field.
                IsSetFieldKey = true;   //防止变化属性、格式、内容字段
                this.View.Model.SetValue("FField", "", RowIndex);
                IsSetFieldKey = false;
                this.View.Model.SetValue("FFieldKey", "", RowIndex);
                this.View.Model.SetValue("FFieldName", "", RowIndex);
            }

        }

        /// <summary>
        /// 自定义基础资料过滤
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeSetItemValueByNumber(BeforeSetItemValueByNumberArgs e)
        {
            string filter;//过滤条件
            // Mirrors BeforeF7Select for values typed in by number. A format typed by hand is held
            // to the same FItemType filter as one picked from the list.
            switch (e.BaseDataFieldKey.ToUpper())
            {
                case "FBARCODEPROPERTYID":              //属性项
                    e.IsShowApproved = true;
                    break;
                case "FFORMAT":
                    if (GetFieldFilter(e.BaseDataFieldKey, e.Row, out filter))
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
            }
        }
        #endregion

        /// <summary>
        /// 防重复提交后，重新加载
        /// </summary>
        /// <param name="e"></param>
        public override void AfterSave(AfterSaveEventArgs e)
        {
            // After a save, the sample is rebuilt from the stored rows and the dirty flag is
            // cleared, so the FBarCodeEx write does not count as an unsaved change.
            base.AfterSave(e);
            SetBillNoExample();
            this.Model.DataChanged = false;
        }
    }
}
