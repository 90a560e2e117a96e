/*
 * Reacts to edits on a barcode scan-configuration bill by switching on the changed field's key.
 * Depending on that key it clears dependent entry grids, seeds rows, and turns editors on or off
 * so that conflicting options cannot both be set. Picking a target bill does most of the work: its
 * form id is looked up in BarCodeConst.KEY2INVTYPE to gate the lot, stock-update, serial-number
 * and location options, and then the print templates are reloaded. The per-row helpers load form
 * metadata and lock or unlock editors in the FEntity grid according to each row's field type or
 * lookup form. CheckMatchLoclFormEnable is a separate check that throws when full location
 * matching conflicts with other settings.
 */
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.MulBaseData;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.DataEntity;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.BOS.Web.Handlers;
using Kingdee.BOS.Web.Import;
using Kingdee.K3.BD.BarCode.Business.PlugIn.MemberDictItemSelect;
using Kingdee.K3.BD.BarCode.Core;
using Kingdee.K3.BD.BarCode.Core.Entity;
using Kingdee.K3.BD.BarCode.Core.Enums;
using Kingdee.K3.BD.BarCode.Core.Model;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using Kingdee.K3.BD.BarCode.ServiceHelper.BarCodeRule;
using Kingdee.K3.BD.BarCode.ServiceHelper.Op;
using Kingdee.K3.BD.ServiceHelper;
using Kingdee.K3.Core.XPZ;
using Kingdee.K3.FIN.ServiceHelper.BusinessSimulation;
using Kingdee.K3.FIN.ServiceHelper.BusinessSimulation.Pre;
using Kingdee.K3.SCM.App.Core;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 表单界面扫描配置表界面操作插件。
    /// </summary>
    public partial class BarCodeScanConfigEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// 数据变更事件
        /// </summary>
        /// <param name="e">数据</param>
        public override void DataChanged(DataChangedEventArgs e)
        {
            // The base handler runs first, so the framework's own change handling is done before
            // the custom reactions below.
            base.DataChanged(e);
            // The key is upper-cased with the invariant culture so that it matches the upper-case
            // case labels whatever casing the metadata uses; for example
            // "FRewirteBarcodeWareHouse" becomes "FREWIRTEBARCODEWAREHOUSE".
            switch (e.Field.Key.ToUpperInvariant())
            {
                case "FSOURCEEBILL":
                    // The bill-type, field-mapping and source-field rows were built for the
                    // previous source bill, so all three grids are emptied before the new source
                    // is read.
                    View.Model.DeleteEntryData("FScanConfigBillType");//清空原单据体数据
                    View.Model.DeleteEntryData("FEntity");//清空原单据体数据
                    View.Model.DeleteEntryData("FEntitySourceField");//清空原单据体数据
                    // A cleared source bill gives an empty id string, and the query below still
                    // runs with that value as its parameter.
                    var sourceBillId = (View.Model.GetValue("FSOURCEEBILL") as DynamicObject)?["Id"].ToString() ?? "";
                    // Joins barcode item headers, their entries and the localized entry names in
                    // the user's locale. It finds the field on the source bill that is mapped to
                    // the barcode item FBILLCODE. The LCID is an integer from the context and is
                    // placed into the text directly, while the bill id goes in as a parameter.
                    var sqlBillKey = $"SELECT t1.FFIELDKEY, t2.FFIELDNAME FROM T_BD_BARCODEITEM t\r\n                                                    inner join T_BD_BARCODEITEMENTRY t1 on t.FID = t1.FID\r\n                                                    inner join T_BD_BARCODEITEMENTRY_L t2 on t2.FENTRYID = t1.FENTRYID and t2.FLOCALEID = {this.Context.UserLocale.LCID}\r\n                                                    WHERE t1.FBILLFORMID = @sourceBillId AND FBARCODEFIELDKEY = 'FBILLCODE'";
                    var barInfo = DBUtils.ExecuteDynamicObject(this.Context, sqlBillKey, null, null, System.Data.CommandType.Text, new SqlParam("@sourceBillId", KDDbType.String, sourceBillId)).ToList();
                    // Only the first returned row is used and any further matches are ignored.
                    // With no rows, FEntitySourceField stays empty after the clear above.
                    if (barInfo != null && barInfo.Count() > 0)
                    {
                        var srcFieldKey = Convert.ToString(barInfo[0]["FFIELDKEY"]);
                        var fieldName = Convert.ToString(barInfo[0]["FFIELDNAME"]);
                        // The grid was just emptied, so the new row is at index 0, which is why
                        // every SetValue below addresses row 0; FSrcIndex starts the numbering at
                        // 1.
                        View.Model.CreateNewEntryRow("FEntitySourceField");
                        View.Model.SetValue("FSrcFieldKey", srcFieldKey, 0);
                        View.Model.SetValue("FSrcFieldNameL", fieldName, 0);
                        View.Model.SetValue("FSrcIndex", 1, 0);
                    }
                    break;
                case "FTARGETBILL":
                    // A target change clears the bill types and the field mapping but keeps
                    // FEntitySourceField, which is driven only by the source bill.
                    View.Model.DeleteEntryData("FScanConfigBillType");//清空原单据体数据
                    View.Model.DeleteEntryData("FEntity");//清空原单据体数据
                    //适用于即时库存检查
                    var tagertObj = View.Model.GetValue("FTARGETBILL") as DynamicObject;
                    // A cleared target gives "", which is not a key in KEY2INVTYPE. Every
                    // dictionary test below then fails, so lot FIFO is locked and set false, stock
                    // update is unlocked, and FSNManage is left as it was.
                    var targetFormId = tagertObj?["Id"].ToString() ?? "";
                    //根据单据类型确认是否开启即时库存检查
                    if (BarCodeConst.KEY2INVTYPE.ContainsKey(targetFormId) && StringUtils.EqualsIgnoreCase(BarCodeConst.KEY2INVTYPE[targetFormId], "2"))
                    {
                        // KEY2INVTYPE maps a form id to a type code. Lot FIFO can be edited only
                        // when the code is "2"; any other code, or a form missing from the map,
                        // reaches the else branch.
                        View.GetControl("FIsLotFIFO").Enabled = true;
                    }
                    else
                    {
                        View.GetControl("FIsLotFIFO").Enabled = false;
                        // Locking the editor also resets its value to false, so a previously
                        // ticked option does not stay on the bill while it cannot be changed.
                        this.Model.SetValue("FIsLotFIFO", false);
                    }
                    //是否启用库存更新
                    if (BarCodeConst.KEY2INVTYPE.ContainsKey(targetFormId) && StringUtils.EqualsIgnoreCase(BarCodeConst.KEY2INVTYPE[targetFormId], "3"))
                    {
                        // Type "3" turns stock update off and locks it. Every other target,
                        // including forms missing from the map, leaves it editable and keeps its
                        // current value.
                        View.GetControl("FIsStockUp").Enabled = false;
                        this.Model.SetValue("FIsStockUp", false);
                    }
                    else
                    {
                        View.GetControl("FIsStockUp").Enabled = true;
                    }
                    //当单据数据有序列号管理的时候，是否限定序列号管理需要启用
                    if (BarCodeConst.KEY2INVTYPE.ContainsKey(targetFormId))
                    {
                        // FSNManage is only ever enabled here, for type "1" or "2". Other targets
                        // do not disable it, so its enabled state carries over from earlier
                        // changes.
                        if (StringUtils.EqualsIgnoreCase(BarCodeConst.KEY2INVTYPE[targetFormId], "2") || StringUtils.EqualsIgnoreCase(BarCodeConst.KEY2INVTYPE[targetFormId], "1"))
                        {
                            View.GetControl("FSNManage").Enabled = true;
                        }
                    }
                    //当单据为即时库存盘点的时候，是否启用起始结束序列号扫描配置不启用且不用启用，其他启用
                    if (targetFormId == "STK_StockCountInput" || targetFormId == "FA_CountingReport")
                    {
                        // For these two count forms, begin/end serial scanning is forced off and
                        // locked; every other target unlocks it without changing its value.
                        View.Model.SetValue("FBeginEndSerialNumberScan", false);
                        View.GetControl("FBeginEndSerialNumberScan").Enabled = false;
                    }
                    else
                    {
                        View.GetControl("FBeginEndSerialNumberScan").Enabled = true;
                    }

                    //当单据为即时库存盘点的时候，反写单据编号是否启用不启用且不用启用，其他启用
                    if (targetFormId == "STK_StockCountScheme" || targetFormId == "STK_StockCountInput" || targetFormId == "FA_CountingReport")
                    {
                        // Write-back of the bill number is locked for the same two count forms and
                        // also for STK_StockCountScheme.
                        View.Model.SetValue("FIsWritebackBillNO", false);
                        View.GetControl("FIsWritebackBillNO").Enabled = false;
                    }
                    else
                    {
                        View.GetControl("FIsWritebackBillNO").Enabled = true;
                    }
                    //获取有效打印模板, 根据单据标识获取打印模板
                    _noteTemplates = BarCodeCommonServiceHelper.GetValidNoteTemplatesByBillId(this.View.Context, targetFormId);
                    //动态加载模板类型、模板名称下拉列表选择项
                    SetComboField();
                    // The templates of "UN_PDATemplateSetting" are fetched only while
                    // _defaultBarcodeTemplates is null, so later target changes in the same plugin
                    // instance reuse the first result.
                    if (_defaultBarcodeTemplates == null)
                    {
                        //获取默认值，BOS标签打印配置
                        _defaultBarcodeTemplates =
                            BarCodeCommonServiceHelper.GetValidNoteTemplatesByBillId(this.View.Context, "UN_PDATemplateSetting");
                    }
                    //设置默认值
                    SetBarcodeModelVaule();

                    //数据变更时判断是否开启开启库存全匹配
                    ResetMatchLoclFormEnable();

                    break;
                case "FRANGSETTYPE":
                    //选项变更按钮是否可操作
                    var type = this.Model.GetValue("FRANGSETTYPE").ToString();
                    // "1" clears the user rows and leaves only the department grid and its
                    // add/delete buttons usable; "2" does the reverse. Any other value changes
                    // nothing.
                    if (type.Equals("1"))
                    {
                        //清空使用人分录
                        this.Model.DeleteEntryData("FEntityUser");
                        //使用人权限设置为不可用
                        View.GetControl<EntryGrid>("FEntityUser").Enabled = false;
                        //部门权限设置为可用
                        View.GetControl<EntryGrid>("FEntityOrg").Enabled = true;
                        //使用人相关按钮不可用
                        View.GetBarItem("FEntityUser", "tbAddLineU").Enabled = false;
                        View.GetBarItem("FEntityUser", "tbDeleteLineU").Enabled = false;
                        //部门相关按钮可用
                        View.GetBarItem("FEntityOrg", "tbAddLineO").Enabled = true;
                        View.GetBarItem("FEntityOrg", "tbDeleteLineO").Enabled = true;
                    }
                    else if (type.Equals("2"))
                    {
                        this.Model.DeleteEntryData("FEntityOrg");
                        //部门权限设置为不可用
                        View.GetControl<EntryGrid>("FEntityOrg").Enabled = false;
                        //使用人权限设置为可用
                        View.GetControl<EntryGrid>("FEntityUser").Enabled = true;
                        //部门相关按钮不可用
                        View.GetBarItem("FEntityOrg", "tbAddLineO").Enabled = false;
                        View.GetBarItem("FEntityOrg", "tbDeleteLineO").Enabled = false;
                        //使用人相关按钮可用
                        View.GetBarItem("FEntityUser", "tbAddLineU").Enabled = true;
                        View.GetBarItem("FEntityUser", "tbDeleteLineU").Enabled = true;
                    }

                    break;
                case "FISWMSOPERATION":
                    // The WMS flag is the other input of ResetMatchLoclFormEnable, so toggling it
                    // re-runs the same check as a target change.
                    ResetMatchLoclFormEnable();
                    break;
                case "FREWIRTEBARCODEWAREHOUSE":
                    var fBarcodeWareHouse = Convert.ToString(this.Model.GetValue("FRewirteBarcodeWareHouse"));
                    // The raw option value is passed on; the helper acts only on "A" or "B" and
                    // leaves the editors alone for any other value.
                    ControlrewirteEditor(fBarcodeWareHouse);
                    break;
                case "FCARRYINVQTYSET":
                    var fCarryInvQtySet = Convert.ToString(this.Model.GetValue("FCarryInvQtySet"));
                    // The helper re-evaluates every FEntity row, not only the rows affected by
                    // this header option.
                    ControlInvQueryDimensionEditor(fCarryInvQtySet);
                    break;
                case "FFIELDKEY":
                    var fCarryInvQtySetChange = Convert.ToString(this.Model.GetValue("FCarryInvQtySet"));
                    // Editing one row's field key re-checks the dimension editors of all rows,
                    // using the header value of FCarryInvQtySet.
                    ControlInvQueryDimensionEditor(fCarryInvQtySetChange);
                    break;
                case "FOUTSTOCKFIFOSCAN":
                    var fOutStockFIFOScan = Convert.ToString(View.Model.GetValue("FOutStockFIFOScan"));
                    // FIFO scanning and the execution list exclude each other. Any non-blank FIFO
                    // value switches the execution list off and locks it, and clearing the FIFO
                    // value unlocks it without ticking it again.
                    if (fOutStockFIFOScan.Trim() != "")
                    {
                        View.Model.SetValue("FBarcodeExecutionList", false);
                        View.GetControl("FBarcodeExecutionList").Enabled = false;
                    }
                    else
                    {
                        View.GetControl("FBarcodeExecutionList").Enabled = true;
                    }
                    break;
                case "FBARCODEEXECUTIONLIST":
                    var fBarcodeExecutionList = Convert.ToBoolean(View.Model.GetValue("FBarcodeExecutionList"));
                    // This is the opposite direction: ticking the execution list blanks the FIFO
                    // option and locks it, and unticking only unlocks it.
                    if (fBarcodeExecutionList)
                    {
                        View.Model.SetValue("FOutStockFIFOScan", "");
                        View.GetControl("FOutStockFIFOScan").Enabled = false;
                    }
                    else
                    {
                        View.GetControl("FOutStockFIFOScan").Enabled = true;
                    }
                    break;
                case "FAPPPRINTCODE":

                    //条码模板输入框状态
                    RestFBarcodeModel();
                    break;
                case "FCOMPQTYBYSUMCOND":
                    var fCompQtyBySumCond = Convert.ToBoolean(this.Model.GetValue("FCompQtyBySumCond"));
                    // Each summary flag passes only its own value, so the flag changed last
                    // decides the row editors' state even if the other flag differs.
                    ControlGetSouceOrInverty(fCompQtyBySumCond);
                    break;
                case "FSQTYBYSUMCOT":
                    var fSqtyBySumCond = Convert.ToBoolean(this.Model.GetValue("FSqtyBySumCot"));
                    ControlGetSouceOrInverty(fSqtyBySumCond);
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// For each FEntity row whose field key names a QtyField on the target form, true forces
        /// FFromSource and FFormInventory to false and locks them, and false only unlocks them.
        /// Rows of other field types, and a cleared target, change nothing.
        /// </summary>
        private void ControlGetSouceOrInverty(bool isContrl)
        {
            var entity = this.View.BusinessInfo.GetEntryEntity("FEntity");
            var barcodeFormEntity = this.View.Model.GetEntityDataObject(entity);

            #region 通过单据类型获取字段ID
            var tagertveObj = this.View.Model.GetValue("FTARGETBILL") as DynamicObject;
            if (tagertveObj!=null)
            {
                // The target form's metadata is loaded so that each row's field key can be
                // resolved to a field type.
                var businessFormInfo = (FormMetadata)MetaDataServiceHelper.Load(this.Context, Convert.ToString(tagertveObj["Id"]));
                var businessInfo = businessFormInfo.BusinessInfo;
                var fieldList = businessInfo.GetFieldList();
                if (barcodeFormEntity.Count>0)
                {
                    for (int i = 0; i < barcodeFormEntity.Count; i++)
                    {
                        var fieldkey = Convert.ToString(barcodeFormEntity[i]["FFieldKey"]);
                        if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(fieldkey))
                        {
                            // The key is matched exactly. A key missing from the target form
                            // yields null, which is not a QtyField, so that row is skipped.
                            var field = fieldList.FirstOrDefault(p => p.Key == Convert.ToString(fieldkey));
                            if (field is QtyField)
                            {
                                if (isContrl)
                                {
                                    var FFromSource = View.GetFieldEditor("FFromSource", i);
                                    Model.SetValue("FFromSource", false, i);
                                    FFromSource.Enabled = false;
                                    var FFormInventory = View.GetFieldEditor("FFormInventory", i);
                                    Model.SetValue("FFormInventory", false, i);
                                    FFormInventory.Enabled = false;
                                }
                                else
                                {
                                    var FFromSource = View.GetFieldEditor("FFromSource", i);
                                    FFromSource.Enabled = true;
                                    var FFormInventory = View.GetFieldEditor("FFormInventory", i);
                                    FFormInventory.Enabled = true;
                                }
                               
                            }
                        }
                    }                   
                }
            }
            #endregion
        }
        /// <summary>
        /// Uses BillTypeId rather than the target read from the model, and does nothing when it is
        /// blank. For each row it locks FRewirteBarcode on identifying fields and unlocks it on the
        /// rest; a value other than "A" or "B" enters neither branch.
        /// </summary>
        private void ControlrewirteEditor(string fRewirteBarcodeWareHouse)
        {
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(BillTypeId))
            {
                return;
            }
            var businessFormInfo = (FormMetadata)MetaDataServiceHelper.Load(this.Context, BillTypeId);
            var businessInfo = businessFormInfo.BusinessInfo;
            if (businessInfo != null)
            {
                // Rows with a blank key, or a key not found on the form, keep their current editor
                // state.
                var entryCount = this.Model.GetEntryRowCount("FEntity");
                for (int i = 0; i < entryCount; i++)
                {
                    var fieldKey = Convert.ToString(this.Model.GetValue("FFieldKey", i));
                    var RewirteBarcode = View.GetFieldEditor("FRewirteBarcode", i);
                    if (!string.IsNullOrWhiteSpace(fieldKey))
                    {
                        var field = businessInfo.GetField(fieldKey);
                        if (field != null)
                        {
                            if (fRewirteBarcodeWareHouse == "B")
                            {
                                // With "B", a bill-number field or a material lookup is locked; a
                                // stock lookup stays editable. The flex-group test is evaluated
                                // inside the BaseDataField parentheses.
                                if (field is BillNoField
                                    || (field is BaseDataField && (StringUtils.EqualsIgnoreCase(((BaseDataField)field).LookUpObject.FormId.ToString(), "BD_MATERIAL")
                                    || field is RelatedFlexGroupField && StringUtils.EqualsIgnoreCase(((RelatedFlexGroupField)field).BDFlexType.FormId, "BD_FLEXVALUESDETAIL"))))
                                {
                                    RewirteBarcode.Enabled = false;
                                }
                                else
                                {
                                    RewirteBarcode.Enabled = true;
                                }
                            }
                            if (fRewirteBarcodeWareHouse == "A")
                            {
                                // With "A", stock lookups are locked too. Here the flex-group test
                                // stands as its own alternative, so for example a BD_STOCK row is
                                // locked under "A" but editable under "B".
                                if (field is BillNoField
                                    || (field is BaseDataField && (StringUtils.EqualsIgnoreCase(((BaseDataField)field).LookUpObject.FormId.ToString(), "BD_MATERIAL")
                                    || StringUtils.EqualsIgnoreCase(((BaseDataField)field).LookUpObject.FormId.ToString(), "BD_STOCK")))
                                    || field is RelatedFlexGroupField && StringUtils.EqualsIgnoreCase(((RelatedFlexGroupField)field).BDFlexType.FormId, "BD_FLEXVALUESDETAIL"))
                                {
                                    RewirteBarcode.Enabled = false;
                                }
                                else
                                {
                                    RewirteBarcode.Enabled = true;
                                }
                            }

                        }
                    }
                }
            }
        }
        /// <summary>
        /// Enables FIsInvQueryDimension row by row. Material or stock lookups qualify only when
        /// FCarryInvQtySet is non-blank. Properties named MTONO, a LotField named LOT, or any field
        /// named PRODUCEDATE always qualify. Blank BillTypeId means no change.
        /// </summary>
        private void ControlInvQueryDimensionEditor(string fCarryInvQtySet)
        {
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(BillTypeId))
            {
                return;
            }
            var businessFormInfo = (FormMetadata)MetaDataServiceHelper.Load(this.Context, BillTypeId);
            var businessInfo = businessFormInfo.BusinessInfo;
            if (businessInfo != null)
            {
                var entryCount = this.Model.GetEntryRowCount("FEntity");
                for (int i = 0; i < entryCount; i++)
                {
                    var fieldKey = Convert.ToString(this.Model.GetValue("FFieldKey", i));
                    var CarryInv = View.GetFieldEditor("FIsInvQueryDimension", i);
                    if (!string.IsNullOrWhiteSpace(fieldKey))
                    {
                        var field = businessInfo.GetField(fieldKey);
                        if (field != null)
                        {
                            // Trace: with FCarryInvQtySet blank, a stock lookup row is disabled,
                            // while an MTONO row is still enabled because that test does not
                            // depend on the setting.
                            if ((!ObjectUtils.IsNullOrEmptyOrWhiteSpace(fCarryInvQtySet) && field is BaseDataField && (StringUtils.EqualsIgnoreCase(((BaseDataField)field).LookUpObject.FormId.ToString(), "BD_MATERIAL")
                                    || StringUtils.EqualsIgnoreCase(((BaseDataField)field).LookUpObject.FormId.ToString(), "BD_STOCK")))
                                    || field.PropertyName.ToString().ToUpper().Equals("MTONO")|| (field is LotField && field.PropertyName.ToString().ToUpper().Equals("LOT") || field.PropertyName.ToString().ToUpper().Equals("PRODUCEDATE")))
                            {
                                CarryInv.Enabled = true;
                            }
                            else
                            {
                                CarryInv.Enabled = false;
                            }
                        }
                    }
                }
            }
        }

        //数据变更时判断是否开启开启库存全匹配
        public void ResetMatchLoclFormEnable()
        {
            //数据加载时判断是否开启开启库存全匹配
            var tagertObj = View.Model.GetValue("FTARGETBILL") as DynamicObject;
            // A cleared target gives "", which never matches the map, so the option is locked.
            var targetId = (tagertObj == null) ? "" : tagertObj["Id"].ToString();
            var FIsWMSOperation = Convert.ToBoolean(this.Model.GetValue("FIsWMSOperation"));
            //仅当是WMS扫描模式和单据类型为入库时可以开启库存全匹配规则
            if (FIsWMSOperation && BarCodeConst.KEY2INVTYPE.ContainsKey(targetId) && StringUtils.EqualsIgnoreCase(BarCodeConst.KEY2INVTYPE[targetId], "2"))
            {
                View.GetControl("FMatchLoclForm").Enabled = true;
            }
            else
            {
                View.GetControl("FMatchLoclForm").Enabled = false;
            }
        }
        //条码模板输入框状态
        private void RestFBarcodeModel()
        {
            //获取标签打印
            var applabel = Convert.ToString(this.Model.GetValue("FAppPrintCode"));
            // Without a print code the template editor is locked and its value blanked; any
            // non-blank code unlocks it without restoring a value.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(applabel))
            {
                View.GetControl("FBarCodeModel").Enabled = false;
                this.Model.SetValue("FBarCodeModel", "");
            }
            else
            {
                View.GetControl("FBarCodeModel").Enabled = true;
            }
        }
        /// <summary>
        /// 开启库存全匹配规则验证方法
        /// </summary>
        public void CheckMatchLoclFormEnable()
        {
            // Stays true unless some FEntity row maps a warehouse lookup, or a field named
            // FSTOCKLOCID, on an entry entity with FFormInventory or FFromSource ticked.
            var bCanSaveFlag = true;
            //获取【开启库仓位全匹配规则】值
            var MatchLoclForm = ((View.Model.GetValue("FMatchLoclForm")).ToString()).Trim();
            //获取【扫描携带库位选项】值
            var CarryLocationOpt = ((View.Model.GetValue("FCarryLocationOpt")).ToString()).Trim();
            //当开启库仓位全匹配规则后，【（条码确认）仓库为空时的处理方式】应为空
            var tagertObj = View.Model.GetValue("FTARGETBILL") as DynamicObject;
            // A cleared target gives "", which is still used to load metadata for each row with a
            // field key.
            var targetId = (tagertObj == null) ? "" : tagertObj["Id"].ToString();
            var entity = this.View.BusinessInfo.GetEntryEntity("FEntity");
            var barcodeFormEntity = this.View.Model.GetEntityDataObject(entity);
            //保存后检查参数是否符合需求，不符合需求则弹出提示，如果不满足则不能开启条码规则
            foreach (DynamicObject subEntityData in barcodeFormEntity)
            {
                var barFormInfo = (FormMetadata)MetaDataServiceHelper.Load(Context, targetId);
                // Rows without a field key are skipped before the key is resolved on the target
                // form.
                if (Convert.ToString(subEntityData["FFieldKey"]).Trim() != "")
                {
                    var curfield = barFormInfo.BusinessInfo.GetField(subEntityData["FFieldKey"].ToString());
                    var curEntity = curfield.Entity;
                    string curFieldName = curfield.FieldName;
                    bool curFormInvFlag = Convert.ToBoolean(subEntityData["FFormInventory"]);
                    bool fromSourseFlag = Convert.ToBoolean(subEntityData["FFromSource"]);
                    // Only fields on entry entities are checked; header-level fields never clear
                    // the flag.
                    if (curEntity is EntryEntity)
                    {
                        if (curfield is BaseDataField)
                        {
                            var bd = ((BaseDataField)curfield).LookUpObject.FormId.ToString();
                            if (StringUtils.EqualsIgnoreCase(bd, "BD_STOCK"))
                            {
                                if (curFormInvFlag || fromSourseFlag)
                                {
                                    bCanSaveFlag = false;
                                }
                            }
                        }
                        // This test is on the field's database name rather than its lookup form,
                        // so it applies whatever the field type.
                        if (curFieldName == "FSTOCKLOCID")
                        {
                            if (curFormInvFlag || fromSourseFlag)
                            {
                                bCanSaveFlag = false;
                            }
                        }
                    }

                }
            }
            // The source/inventory conflict is checked first. The location-option conflict is
            // reported only when the first does not apply, and each case throws a localized
            // message that ends the caller's operation.
            if (!bCanSaveFlag && MatchLoclForm != "0" && MatchLoclForm != "")
            {
                throw new Exception(ResManager.LoadKDString("仓库或仓位勾选【从源单取值】、【从即时库存】取值【（条码确认）仓库为空时的处理方式】不可以有值。", "81a40b8836ea49e3", "APP_ISVPAAC2016062210550"));
            }
            else if (CarryLocationOpt != "0" && CarryLocationOpt != "" && MatchLoclForm != "0" && MatchLoclForm != "")
            {
                throw new Exception(ResManager.LoadKDString("【扫描携带库位选项】有值时【（条码确认）仓库为空时的处理方式】不可以有值。", "89289dbb735b4e72", "APP_ISVPAAC2016062210550"));
            }
        }
        #region 获取字段标识和标识规则的关系
        /// <summary>
        /// Builds a map from each bill field key configured for the given form to a barcode item
        /// name read from the joined tables. When a key appears more than once, the first row read
        /// is kept.
        /// </summary>
        private Dictionary<string, string> GetFieldAndBarCodeFieldRelation(string tagBillFormID, List<Field> FieldInfo)
        {
            Dictionary<string, string> fieldRelation = new Dictionary<string, string>();
            // LEFT JOINs keep entry rows even without a matching header or name row. The name
            // table has no locale filter, so one key can come back once per locale.
            string sql = @"SELECT V1.FFIELDKEY,V2.FBARCODEFIELDKEY,V3.FNAME FROM T_BD_BARCODEITEMENTRY V1 
                                LEFT JOIN T_BD_BARCODEITEM V2 ON V1.FID=V2.FID 
                                LEFT JOIN T_BD_BARCODEITEM_L V3 ON V2.FID=V3.FID
                                WHERE v1.FBILLFORMID=@tagBillFormID ";
            List<SqlParam> sqlParams = new List<SqlParam>();
            sqlParams.Add(new SqlParam("@tagBillFormID", KDDbType.String, tagBillFormID));

            // The reader is disposed by the using block even when reading throws.
            using (var reader = DBUtils.ExecuteReader(this.Context, sql, sqlParams))
            {
                while (reader.Read())
                {
                    string billkey = Convert.ToString(reader["FFIELDKEY"]);
                    string barcodeKey = Convert.ToString(reader["FBARCODEFIELDKEY"]);
                    string name = Convert.ToString(reader["FNAME"]);
                    // Duplicate keys are skipped rather than added, because Dictionary.Add would
                    // throw on a repeated key.
                    if (!fieldRelation.ContainsKey(billkey))
                    {
                        fieldRelation.Add(billkey, name);
                    }
                }
            }

            return fieldRelation;
        }
        #endregion
    }
}
