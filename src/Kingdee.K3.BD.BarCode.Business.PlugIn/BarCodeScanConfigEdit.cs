/*
 * Drives the barcode scan configuration bill after its data is bound. Editors, entry grids,
 * toolbar buttons and template combos are switched on or off according to the chosen target bill,
 * the product edition and the scan authorization range type. SetFieldNames loads the target bill's
 * metadata and, for each FEntity row that has a field key, writes the display name and enables or
 * disables that row's option editors by field kind and lookup object. InitBillNameFilter applies
 * barcode filters to the source, target and predecessor lookups. Two static helpers fetch a
 * field's value by walking up parent entities or down into a child collection.
 */
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.App.Core.Versions;
using Kingdee.K3.BD.BarCode.Core;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.Bill.PlugIn;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
/// <summary>
    /// 扫描配置表单插件
    /// </summary>
    [System.ComponentModel.Description("扫描配置表单插件"), Kingdee.BOS.Util.HotUpdate]
    public partial class BarCodeScanConfigEdit : Kingdee.BOS.Core.Bill.PlugIn.AbstractBillPlugIn
    {
        /// <summary>
        /// Raised by AfterShowLock only while it writes the Field value on a row.
        /// </summary>
        private bool IsSetFieldKey = false;
        /// <summary>
        ///  保存前触发表示
        /// </summary>
        private bool isBeforeSave = false;

        /// <summary>
        /// 打印模板
        /// </summary>
        private List<Kingdee.BOS.Core.Metadata.EnumItem> _noteTemplates;

        /// <summary>
        /// 条形码打印模板
        /// </summary>
        private List<Kingdee.BOS.Core.Metadata.EnumItem> _defaultBarcodeTemplates;

        /// <summary>
        /// 包装条码打印模板
        /// </summary>
        private List<Kingdee.BOS.Core.Metadata.EnumItem> _packageTemplates;

        /// <summary>
        /// 当前单据类型标识
        /// </summary>
        private string BillTypeId
        {
            get
            {
                // Returns the Id of the object in FTARGETBILL, or an empty string when no target
                // bill is chosen; SetFieldNames loads metadata with this value.
                Kingdee.BOS.Orm.DataEntity.DynamicObject dynamicObject = this.View.Model.GetValue("FTARGETBILL") as Kingdee.BOS.Orm.DataEntity.DynamicObject;
                if (dynamicObject == null)
                {
                    return string.Empty;
                }
                return dynamicObject["Id"].ToString();
            }
        }

        /// <summary>
        /// 通过实体属性字段信息获取实体属性值
        /// </summary>
        /// <param name="field">基本属性字段信息</param>
        /// <param name="entity">动态实体对象</param>
        /// <returns>实体属性值</returns>
        public static object GetFieldValueFromEntity(Kingdee.BOS.Core.Metadata.FieldElement.Field field, Kingdee.BOS.Orm.DataEntity.DynamicObject entity)
        {
            // A null field or entity returns null at once.
            if (field == null || entity == null)
            {
                return null;
            }
            object result = null;
            // The type of the entity that owns the field decides where the value is read: the
            // given entity, its parent, or its grandparent.
            Kingdee.BOS.Orm.Metadata.DataEntity.DynamicObjectType dynamicObjectType = field.Entity.DynamicObjectType;
            if (dynamicObjectType.Equals(entity.DynamicObjectType))
            {
                result = field.DynamicProperty.GetValue(entity);
            }
            else
            {
                // The entity's own type did not match, so the parent is tried, for example the
                // header when a detail row was passed for a header field.
                Kingdee.BOS.Orm.DataEntity.DynamicObject dynamicObject = (Kingdee.BOS.Orm.DataEntity.DynamicObject)entity.Parent;
                if (dynamicObjectType.Equals(dynamicObject.DynamicObjectType))
                {
                    result = field.DynamicProperty.GetValue(dynamicObject);
                }
                else
                {
                    // Third level, such as a sub-entry row whose field belongs to the header two
                    // levels up; a null grandparent is checked before use.
                    dynamicObject = (Kingdee.BOS.Orm.DataEntity.DynamicObject)dynamicObject.Parent;
                    if (dynamicObject != null && dynamicObjectType.Equals(dynamicObject.DynamicObjectType))
                    {
                        result = field.DynamicProperty.GetValue(dynamicObject);
                    }
                }
            }
            // Null when no level's type matches the field's entity.
            return result;
        }

        /// <summary>
        /// 绑定数据后，初始化字段状态
        /// </summary>
        /// <param name="e"></param>
        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            //为字段赋值和设置可用性
            if (!string.IsNullOrWhiteSpace(this.BillTypeId))
            {
                // Field names are filled only when a target bill is chosen, because SetFieldNames
                // loads the target's metadata by BillTypeId.
                this.SetFieldNames();
                //获取当前单据已赋值字段，设置可用性（系统模板）
                if (this._noteTemplates == null)
                {
                    // Reads the same Id as BillTypeId, giving the target bill's form id for the
                    // template lookup.
                    var strFormId = Convert.ToString(this.View.Model.GetValue("FTARGETBILL") is Kingdee.BOS.Orm.DataEntity.DynamicObject ?  Convert.ToString((this.View.Model.GetValue("FTARGETBILL") as Kingdee.BOS.Orm.DataEntity.DynamicObject)["Id"]) : "");
                    this._noteTemplates = BarCodeCommonServiceHelper.GetValidNoteTemplatesByBillId(this.View.Context, strFormId);
                }
                // 成品装配单扫描场景默认条码模板获取
                if (this._defaultBarcodeTemplates == null)
                {
                    this._defaultBarcodeTemplates = BarCodeCommonServiceHelper.GetValidNoteTemplatesByBillId(this.View.Context, "UN_PDATemplateSetting");
                }
                this.SetComboField();
            }

            // 成品装配单扫描场景默认条码模板获取
            if (this._defaultBarcodeTemplates == null)
            {
                // Runs when no target bill was chosen, so the default barcode template list is
                // loaded in either case before SetBarcodeModelVaule.
                this._defaultBarcodeTemplates = BarCodeCommonServiceHelper.GetValidNoteTemplatesByBillId(this.View.Context, "UN_PDATemplateSetting");
            }

            SetBarcodeModelVaule();

            IVersionChanged version = VersionChangedFactory.Creator(this.Context);
            // On the standard edition, cross-organization scanning is cleared and locked,
            // organization range selection is disabled, and the range type is forced to "2" before
            // it is read below.
            bool isStandardEdition = version.IsStandardEdition(Context);
            if (isStandardEdition)
            {
                this.View.GetControl("FCrossOrgScan").Enabled = false;
                this.Model.SetValue("FCrossOrgScan", false);
                this.View.GetControl("FRdoOrg").Enabled = false;
                //标准版设置扫描授权范围默认选中部门
                this.Model.SetValue("FRANGSETTYPE", "2");
            }
            //设置授权类型可用性
            string rangSetType = System.Convert.ToString(this.Model.GetValue("FRANGSETTYPE"));

            // Range type "1" keeps only the organization entry and "2" only the user entry; the
            // other entry's rows are deleted and its grid and buttons disabled. Any other value
            // leaves both entries untouched.
            if (!string.IsNullOrWhiteSpace(rangSetType))
            {
                if (rangSetType.Equals("1"))
                {
                    this.Model.DeleteEntryData("FEntityUser");
                    this.View.GetControl<EntryGrid>("FEntityUser").Enabled = false;
                    this.View.GetControl<EntryGrid>("FEntityOrg").Enabled = true;
                    this.View.GetBarItem("FEntityUser", "tbAddLineU").Enabled = false;
                    this.View.GetBarItem("FEntityUser", "tbDeleteLineU").Enabled = false;
                    this.View.GetBarItem("FEntityOrg", "tbAddLineO").Enabled = true;
                    this.View.GetBarItem("FEntityOrg", "tbDeleteLineO").Enabled = true;
                }
                else if (rangSetType.Equals("2"))
                {
                    this.Model.DeleteEntryData("FEntityOrg");
                    this.View.GetControl<EntryGrid>("FEntityOrg").Enabled = false;
                    this.View.GetControl<EntryGrid>("FEntityUser").Enabled = true;
                    this.View.GetBarItem("FEntityOrg", "tbAddLineO").Enabled = false;
                    this.View.GetBarItem("FEntityOrg", "tbDeleteLineO").Enabled = false;
                    this.View.GetBarItem("FEntityUser", "tbAddLineU").Enabled = true;
                    this.View.GetBarItem("FEntityUser", "tbDeleteLineU").Enabled = true;
                }
            }

            // 逻辑匹配是否启用
            ResetMatchLoclFormEnable();

            this.RestFBarcodeModel();

            this.InitBillNameFilter();
            //更新扫描行，辅助属性，复选框是否启用
            SetAuxPtyEntry();
            SetComboFieldPackage();
        }
        /// <summary>
        /// 成品装配扫描场景
        /// </summary>
        public void SetComboFieldPackage()
        {
			// Unlike the other template lists, the package templates are fetched again on every
			// call rather than cached.
			_packageTemplates = BarCodeCommonServiceHelper.GetValidNoteTemplatesByBillId(View.Context, "UN_Packaging");
            ComboFieldEditor packPrintTempleteCombo = null;
            packPrintTempleteCombo = View.GetControl<ComboFieldEditor>("FPackagePrintTemplete");
            // The combo is filled only if the form contains FPackagePrintTemplete.
            if (packPrintTempleteCombo != null)
            {
                packPrintTempleteCombo.SetComboItems(_packageTemplates);
			}
        }

        /// <summary>
        /// 设置源单/目标单/前置业务对象可用性
        /// </summary>
        private void InitBillNameFilter()
        {
            Kingdee.BOS.Core.Metadata.FieldElement.Field fieldSrcBill = this.View.BusinessInfo.GetField("FSOURCEEBILL");
            Kingdee.BOS.Core.Metadata.FieldElement.Field fieldDestBill = this.View.BusinessInfo.GetField("FTARGETBILL");
            Kingdee.BOS.Core.Metadata.FieldElement.Field fieldUpstreamBill = this.View.BusinessInfo.GetField("FPREBUSINESSOBJ");

            // The predecessor lookup takes the target lookup's filter first, and both then pass
            // through the barcode bill filter below.
            if (fieldDestBill != null && fieldUpstreamBill != null)
            {
                Kingdee.BOS.Core.Metadata.FieldElement.BaseDataField destField =
                    (Kingdee.BOS.Core.Metadata.FieldElement.BaseDataField)fieldDestBill;
                Kingdee.BOS.Core.Metadata.FieldElement.BaseDataField uField =
                    (Kingdee.BOS.Core.Metadata.FieldElement.BaseDataField)fieldUpstreamBill;
                uField.Filter = destField.Filter;
            }

            //源单启用条码的过滤
            BarCodeCommonServiceHelper.GetBarCodeBillFilter(this.Context, (Kingdee.BOS.Core.Metadata.FieldElement.BaseDataField)fieldSrcBill);
            //目标单启用条码的过滤
            BarCodeCommonServiceHelper.GetBarCodeBillFilter(this.Context, (Kingdee.BOS.Core.Metadata.FieldElement.BaseDataField)fieldDestBill);
            //前置业务对象启用条码的过滤
            BarCodeCommonServiceHelper.GetBarCodeBillFilter(this.Context, (Kingdee.BOS.Core.Metadata.FieldElement.BaseDataField)fieldUpstreamBill);
            // 库存类型不为1或2的单据禁用序列号管理
            Kingdee.BOS.Orm.DataEntity.DynamicObject dynamicObject = this.View.Model.GetValue("FTARGETBILL") as Kingdee.BOS.Orm.DataEntity.DynamicObject;
            // An empty id when no target bill is chosen; it is then not found in KEY2INVTYPE, so
            // serial number management is disabled.
            var targetBillId = dynamicObject == null ? "" : dynamicObject["Id"].ToString();

            // Serial number management stays usable only when the target's inventory type is "1"
            // or "2". For example, type "3" or an unmapped form turns it off; this code never
            // turns it back on.
            if (!BarCodeConst.KEY2INVTYPE.ContainsKey(targetBillId)
                || (!StringUtils.EqualsIgnoreCase(BarCodeConst.KEY2INVTYPE[targetBillId], "2")
                && !StringUtils.EqualsIgnoreCase(BarCodeConst.KEY2INVTYPE[targetBillId], "1")))
            {
                this.View.GetControl("FSNManage").Enabled = false;
            }

            // 表初盘扫描单、初盘录入单、资产盘点表 禁用条码回写
            if (targetBillId == "STK_StockCountScheme" || targetBillId == "STK_StockCountInput" || targetBillId == "FA_CountingReport")
            {
                // For these three counting forms the bill number write-back is cleared and locked.
                this.Model.SetValue("FIsWritebackBillNO", false);
                this.View.GetControl("FIsWritebackBillNO").Enabled = false;
            }
        }

        /// <summary>
        /// 设置字段【关联字段名称】、条形码表单位置（字段、关联字段名称的可用性）
        /// </summary>
        private void SetFieldNames()
        {
            // 获取【授权组织特殊处理类型】的值
            var orgSpecialType = Convert.ToString(this.Model.GetValue("FRewirteBarcodeWareHouse"));
            // The target form's metadata is loaded by id; AfterBindData only calls this method
            // when BillTypeId is non-empty.
            var targetBillBusinessInfo = ((Kingdee.BOS.Core.Metadata.FormMetadata)MetaDataServiceHelper.Load(
                this.Context, BillTypeId, true)).BusinessInfo;
            if (targetBillBusinessInfo != null)
            {
                Kingdee.BOS.Orm.DataEntity.DynamicObject dynamicObject = this.View.Model.GetValue("FTARGETBILL") as Kingdee.BOS.Orm.DataEntity.DynamicObject;
                var targetBillId = dynamicObject == null ? "" : Convert.ToString((this.View.Model.GetValue("FTARGETBILL") as Kingdee.BOS.Orm.DataEntity.DynamicObject)["Id"]);
                // Rows with an empty FFieldKey, or a key not found in the target metadata, are
                // skipped, so their editors keep their current state.
                int iCount = this.Model.GetEntryRowCount("FEntity");
                for (int i = 0; i < iCount; i++)
                {
                    var fieldKey = System.Convert.ToString(this.Model.GetValue("FFieldKey", i));
                    if (!string.IsNullOrWhiteSpace(fieldKey))
                    {
                        Kingdee.BOS.Core.Metadata.FieldElement.Field fieldModel = targetBillBusinessInfo.GetField(fieldKey);
                        // Field is rebuilt as "EntityName.FieldName" from the target metadata, for
                        // example "Entry.Material".
                        if (fieldModel != null)
                        {
                            //字段名（实体名.属性名）
                            this.Model.SetValue("Field", string.Format("{0}.{1}", fieldModel.Entity.Name, fieldModel.Name), i);
                            //条形码表单位置
                            if ((fieldModel is Kingdee.BOS.Core.Metadata.FieldElement.BaseDataField
                                && !(fieldModel is Kingdee.BOS.Core.Metadata.FieldElement.LotField))
                                || fieldModel is Kingdee.BOS.Core.Metadata.FieldElement.RelatedFlexGroupField
                                || fieldModel is Kingdee.BOS.Core.Metadata.FieldElement.AssistantField)
                            {
                                // FShowName is enabled for base data fields other than lot fields,
                                // and for flex group and assistant fields; every other kind of
                                // field has it disabled in the else branch.
                                FieldEditor fieldEditorEntryItemName = this.View.GetFieldEditor("FShowName", i);
                                fieldEditorEntryItemName.Enabled = true;
                            }
                            else
                            {
                                FieldEditor fieldEditorEntryItemName = this.View.GetFieldEditor("FShowName", i);
                                fieldEditorEntryItemName.Enabled = false;
                            }
                            // 单据编号或物料字段禁用来源设置
                            if (fieldModel is Kingdee.BOS.Core.Metadata.FieldElement.BillNoField
                                || fieldModel is Kingdee.BOS.Core.Metadata.FieldElement.BaseDataField
                                && StringUtils.EqualsIgnoreCase(((Kingdee.BOS.Core.Metadata.FieldElement.BaseDataField)fieldModel).LookUpObject.FormId.ToString(), "BD_MATERIAL"))
                            {
                                // Bill number fields and material lookups lock both FFromSource
                                // and FFormInventory, but only on forms that define FFromSource.
                                Kingdee.BOS.Core.Metadata.FieldElement.Field fromSourceField = this.View.BillBusinessInfo.GetField("FFromSource");
                                if (fromSourceField != null)
                                {
                                    FieldEditor fieldEditorFromSource = this.View.GetFieldEditor("FFromSource", i);
                                    fieldEditorFromSource.Enabled = false;
                                    FieldEditor fieldEditorFormInventory = this.View.GetFieldEditor("FFormInventory", i);
                                    fieldEditorFormInventory.Enabled = false;
                                }
                            }
                            // 单据头字段禁用来源设置
                            if (fieldModel.Entity != null && fieldModel.Entity is Kingdee.BOS.Core.Metadata.EntityElement.HeadEntity)
                            {
                                // A header field locks only FFromSource; FFormInventory keeps the
                                // state set above.
                                Kingdee.BOS.Core.Metadata.FieldElement.Field fromSourceField = this.View.BillBusinessInfo.GetField("FFromSource");
                                if (fromSourceField != null)
                                {
                                    FieldEditor fieldEditorFromSource = this.View.GetFieldEditor("FFromSource", i);
                                    fieldEditorFromSource.Enabled = false;
                                }
                            }
                            // 授权组织特殊处理类型
                            // 原厂仓从源单 ，库存单据中的仓库，仓位，批号字段，批号可用性跟随仓库，仓位前端逻辑已处理
                            // A-无  
                            if (fieldModel is Kingdee.BOS.Core.Metadata.FieldElement.BillNoField
                               || fieldModel is Kingdee.BOS.Core.Metadata.FieldElement.BaseDataField
                                && (StringUtils.EqualsIgnoreCase(((Kingdee.BOS.Core.Metadata.FieldElement.BaseDataField)fieldModel).LookUpObject.FormId.ToString(), "BD_MATERIAL")
                                    || (orgSpecialType.Equals("A") && StringUtils.EqualsIgnoreCase(((Kingdee.BOS.Core.Metadata.FieldElement.BaseDataField)(fieldModel)).LookUpObject.FormId.ToString(), "BD_STOCK"))
                                   )
                                || (orgSpecialType.Equals("A") && fieldModel is Kingdee.BOS.Core.Metadata.FieldElement.RelatedFlexGroupField
                                   && StringUtils.EqualsIgnoreCase(
                                        ((Kingdee.BOS.Core.Metadata.FieldElement.RelatedFlexGroupField)fieldModel).BDFlexType.FormId,
                                        "BD_FLEXVALUESDETAIL"))
                               )
                            {
                                // Because && binds tighter than ||, write-back is locked for bill
                                // number and material fields in every case. It is locked for
                                // warehouse and BD_FLEXVALUESDETAIL flex fields only when
                                // orgSpecialType is "A". For example, a BD_STOCK field with type
                                // "B" stays enabled.
                                FieldEditor fieldEditorEntryItemName = this.View.GetFieldEditor("FRewirteBarcode", i);
                                fieldEditorEntryItemName.Enabled = false;
                            }
                            else
                            {
                                FieldEditor fieldEditorEntryItemName = this.View.GetFieldEditor("FRewirteBarcode", i);
                                fieldEditorEntryItemName.Enabled = true;
                            }

                            // 是否展开列表：成品装配扫描场景下的已装数量字段禁用
                            if (StringUtils.EqualsIgnoreCase(targetBillId, "UN_Packaging")
                                && StringUtils.EqualsIgnoreCase(fieldModel.Key, "FInstalledQty"))
                            {
                                // FIsShowList is disabled only for FInstalledQty when the target
                                // is UN_Packaging; every other row with a resolved field gets it
                                // enabled.
                                FieldEditor fieldEditorEntryItemName = this.View.GetFieldEditor("FIsShowList", i);
                                fieldEditorEntryItemName.Enabled = false;
                            }
                            else
                            {
                                FieldEditor fieldEditorEntryItemName = this.View.GetFieldEditor("FIsShowList", i);
                                fieldEditorEntryItemName.Enabled = true;
                            }

                            // 逻辑匹配
                            // 如果对应字段是基础属性字段，就将该行中的是否逻辑匹配设为不可用。
                            if (fieldModel is Kingdee.BOS.Core.Metadata.FieldElement.BasePropertyField)
                            {
                                // Base property fields disable both match options; there is no
                                // else branch, so other rows keep their current state.
                                FieldEditor fieldEditorisMatch = this.View.GetFieldEditor("FIsMatch", i);
                                FieldEditor fieldEditorRecmdMatch = this.View.GetFieldEditor("FUNIsRecmdMatch", i);
                                fieldEditorisMatch.Enabled = false;
                                fieldEditorRecmdMatch.Enabled = false;
                            }
                            // 启用即时库存查询
                            if ((!ObjectUtils.IsNullOrEmptyOrWhiteSpace(Convert.ToString(this.View.Model.GetValue("FCarryInvQtySet")))
                                && fieldModel is Kingdee.BOS.Core.Metadata.FieldElement.BaseDataField
                                && (StringUtils.EqualsIgnoreCase((((Kingdee.BOS.Core.Metadata.FieldElement.BaseDataField)fieldModel).LookUpObject.FormId.ToString()), "BD_MATERIAL")
                                    || StringUtils.EqualsIgnoreCase((((Kingdee.BOS.Core.Metadata.FieldElement.BaseDataField)fieldModel).LookUpObject.FormId.ToString()), "BD_STOCK")))
                                || (fieldModel.Key.ToUpper() == "FLOT"
                                    || fieldModel.Key.ToUpper() == "FMTONO"
                                    || fieldModel.PropertyName.ToString().ToUpper().Equals("PRODUCEDATE"))
                                )
                            {
                                // Enabled when FCarryInvQtySet is non-blank and the field is a
                                // material or warehouse lookup. It is also enabled for FLOT,
                                // FMTONO or a PRODUCEDATE property even when FCarryInvQtySet is
                                // blank, because of the outer OR.
                                FieldEditor fieldEditorEntryItemName = this.View.GetFieldEditor("FIsInvQueryDimension", i);
                                fieldEditorEntryItemName.Enabled = true;
                            }
                            else
                            {
                                FieldEditor fieldEditorEntryItemName = this.View.GetFieldEditor("FIsInvQueryDimension", i);
                                fieldEditorEntryItemName.Enabled = false;
                            }
                        }
                    }
                }

                //FIFO出库 单据库存类型为2时可用，其余为不可用
		        if (BarCodeConst.KEY2INVTYPE.ContainsKey(targetBillId) && StringUtils.EqualsIgnoreCase(BarCodeConst.KEY2INVTYPE[targetBillId], "2"))
                {
                    // FIFO lot picking is allowed only for inventory type "2"; any other type, or
                    // an unmapped target, disables it and clears its value.
                    this.View.GetControl("FIsLotFIFO").Enabled = true;
                }
                else
                {
                    this.View.GetControl("FIsLotFIFO").Enabled = false;
                    this.Model.SetValue("FIsLotFIFO", false);
                }

                //单据库存类型为3时禁用并清空备货检查，其余可用
                if (BarCodeConst.KEY2INVTYPE.ContainsKey(targetBillId) && StringUtils.EqualsIgnoreCase(BarCodeConst.KEY2INVTYPE[targetBillId], "3"))
                {
                    // Inventory type "3" disables and clears the stock-up check; every other case,
                    // including an unmapped target, enables it.
                    this.View.GetControl("FIsStockUp").Enabled = false;
                    this.Model.SetValue("FIsStockUp", false);
                }
                else
                {
                    this.View.GetControl("FIsStockUp").Enabled = true;
                }
            }
        }

        /// <summary>
        /// 取基础属性字段对应数据包中的值（用于物料类基础资料）
        /// </summary>
        /// <param name="field">物料属性字段</param>
        /// <param name="basedata">物料基础资料包</param>
        /// <returns>字段属性值，比如：物料编码的值为001</returns>
        public static object GetItemValueFromBaseData(Kingdee.BOS.Core.Metadata.FieldElement.Field field, Kingdee.BOS.Orm.DataEntity.DynamicObject basedata)
        {
            // A null field or base data object returns null.
            if (field == null || basedata == null)
            {
                return null;
            }
            object result = null;
            Kingdee.BOS.Orm.Metadata.DataEntity.DynamicObjectType dynamicObjectType = field.Entity.DynamicObjectType;
            // Types are matched by their ToString text here, where GetFieldValueFromEntity uses
            // Equals.
            if (dynamicObjectType.ToString().Equals(basedata.DynamicObjectType.ToString()))
            {
                result = field.DynamicProperty.GetValue(basedata);
            }
            else if (basedata.DynamicObjectType.Properties.Contains(dynamicObjectType.ToString()))
            {
                // If the base data has a collection property named after the field's entity type,
                // the first row of that collection is searched recursively. An empty collection
                // gives null, and the recursive call then returns null.
                DynamicObject dynamicObject = ((DynamicObjectCollection)basedata[dynamicObjectType.ToString()]).FirstOrDefault();
                result = GetItemValueFromBaseData(field, dynamicObject);
            }
            // Null when the field's entity is neither this object nor one of its named child
            // collections.
            return result;
        }
    }
}
