/*
 * Fills the FEntityToBill entry of the barcode print form from source-bill detail rows. It appends
 * one empty row per source row, then copies every mapped barcode field into that row. Lot,
 * flex-group and base-data fields each get their own assignment path. Material attributes such as
 * the batch-managed flag and box quantity come either from a dictionary fetched up front (quick
 * bind) or from a per-row SQL query in GetMaterialParams. Each row then receives the form's
 * barcode mode and its non-null rule objects, and its quantities are computed. Any failure empties
 * both FEntityToBill and FEntityToBar and rethrows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Kingdee.BOS;
using Kingdee.BOS.App.Param;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.DataEntity.Xls;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.App.Core;
using Kingdee.K3.BD.BarCode.Business.PlugIn.List;
using Kingdee.K3.BD.BarCode.Core;
using Kingdee.K3.BD.BarCode.Core.BarCodeGenService;
using Kingdee.K3.BD.BarCode.Core.DataModel.Service;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using Kingdee.K3.BD.NewCode.Core.BaseService;
using Kingdee.K3.BD.NewCode.Core.Setting;
using Kingdee.K3.BD.NewCode.Core.Utils;
using Newtonsoft.Json.Linq;
using Kingdee.BOS.Web.Import;
using System.Data;
using Kingdee.K3.Core.Mobile;
using Kingdee.K3.Core.SCM;
using Kingdee.BOS.Core.Metadata.ConvertElement.ServiceArgs;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 条码打印
    /// 单据转换调整
    /// 条码打印成功后进入编辑，同时根据源单填充条码打印单信息
    /// 解决单据体，转换时取不到源单上的BOSIID的问题
    /// 仅在源单转换,targetFormId =="BD_BarcodePrint",targetOptionValue == null 并且targetBillTypeId = "" 进入 CreateBillRows，正常新建和单据关联新建，都不会进入
    /// </summary>
    public partial class BarCodePrintEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// 创建单据体
        /// </summary>
        /// <param name="billDetils"></param>
        /// <param name="entity"></param>
        /// <param name="DicFieldCorresMap"></param>
        private void CreateBillRows(DynamicObjectCollection billDetils, EntryEntity entity, Dictionary<string, BarCodeBillCorrespondInfo> DicFieldCorresMap)
        {
            // Quick bind starts from this system switch. It is turned off below when the material
            // objects or the material attribute dictionary cannot be loaded. When it is on, values
            // are written straight into row data objects and the view is refreshed once at the
            // end.
            bool isQuickBind = GetEnabled("BARCODE_PRINT_QUICKBIND");
            try
            {
                // These are the barcode system parameters for the current organization and source
                // form. They are read only by CalcCanCreateQty for each new row.
                BarCodeSysParamsModel model = BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(this.Context, this.Context.CurrentOrganizationInfo.ID, this._sFormId);
                // The material form metadata is loaded only to check whether the material has an
                // FBoxQty field. That check picks the SQL variant and decides whether box quantity
                // is written to the rows.
                FormMetadata meta = (FormMetadata)MetaDataServiceHelper.Load(base.Context, "BD_MATERIAL", true);
                // Index of the next row to fill. New rows are appended after any existing ones, so
                // with 3 existing rows the first source row fills index 3.
                int allRowCount = this.Model.GetEntryRowCount("FEntityToBill");
                //当前条码打印单条码模式
                String barCodeModel = ((IDynamicFormModel)this.View.Model).GetValue("FBARCODEMODEL").ToString();
                //条码规则
                DynamicObject barCodeRuleObj = ((IDynamicFormModel)this.View.Model).GetValue("FBarCodeRule") as DynamicObject;
                //箱码规则
                DynamicObject barCodeBoxRuleObj = ((IDynamicFormModel)this.View.Model).GetValue("FBarCodeBoxRule") as DynamicObject;
                //条码字段规则
                DynamicObject barCodeFieldRuleObj = ((IDynamicFormModel)this.View.Model).GetValue("FBarCodeFieldRule") as DynamicObject;
                //当前条码打印中箱规则
                DynamicObject centreBoxRuleObj = ((IDynamicFormModel)this.View.Model).GetValue("FCentreBoxRule") as DynamicObject;
                //当前条码打印大箱规则
                DynamicObject bigBoxRuleObj = ((IDynamicFormModel)this.View.Model).GetValue("FBigBoxRule") as DynamicObject;
                // The selected FBillId object. When its MODELTYPEID equals 400, the FBASEDATAID
                // field gets the extra handling further below.
                DynamicObject billObj = ((IDynamicFormModel)this.View.Model).GetValue("FBillId") as DynamicObject;
                bool isAssist = false;
                List<BaseDataField> arry = null;
                if (billObj != null && billObj.DynamicObjectType.Properties.Contains("MODELTYPEID") && billObj.DynamicObjectType.Properties.Contains("Id"))
                {
                    isAssist = Convert.ToInt32(billObj["MODELTYPEID"]) == 400;

                    if (isAssist)
                    {
                        // Every base-data field of FEntityToBill. The FBASEDATAID branch searches
                        // this list for the field whose lookup form matches the selected bill's
                        // Id. It is filled only when isAssist is true, and it is only read under
                        // isAssist.
                        arry = (from p in this.View.BusinessInfo.GetEntity("FEntityToBill").Fields.Select(p => p as BaseDataField) where p != null select p).ToList();
                    }
                }

                // Null when the material form has no FBoxQty field.
                Field boxQtyValue = meta.BusinessInfo.GetField("FBoxQty") as Field;
                string boxQty = "";   //箱容量

                // Starts false and is updated each time a material field is processed. A lot field
                // reads whatever value it holds at that moment.
                bool isBatchFlag = false;  
                object[] materIds = null;                              //物料Id数组
                List<int> intMaterListIds = new List<int>();          //物料Id
                #region 获取物料值
                //当前条码规则中的条码字段值 获取物料内码
                BarCodeBillCorrespondInfo materialFieldMap = DicFieldCorresMap.Values.FirstOrDefault(p => p.BarCodeField.Key.EqualsIgnoreCase("FMaterialId"));
                // If no mapped barcode field is FMaterialId, materIds stays null and the id list
                // stays empty, which switches quick bind off below.
                if (materialFieldMap != null)
                {
                    // In the source detail rows, the material's internal id sits under the field's
                    // property name plus "_Id".
                    string materialId = materialFieldMap.BarCodeField.PropertyName + "_Id";
                    // The raw ids are kept for loading material objects; the int list below is
                    // used for dictionary lookups. Distinct means each material is loaded once
                    // however many rows share it.
                    materIds = billDetils.Select(p => p[materialId]).Distinct().ToArray();

                    intMaterListIds = billDetils.Select(p => Convert.ToInt32(p[materialId])).Distinct().ToList();
                }

                // Material attributes keyed by material id. The query variant depends on whether
                // the material form has a box quantity field.
                IDictionary<int, DynamicObject> dicMateials = boxQtyValue == null ? GetMaterialParamsfilednull(intMaterListIds) : GetMaterialParams(intMaterListIds);

                // The entry's own FMaterialId field gives the object type to load. That lets quick
                // bind assign the loaded material objects directly to row data.
                BaseDataField bmaterField = ((IDynamicFormView)this.View).BusinessInfo.GetField("FMaterialId") as BaseDataField;
                var materialObjs = materIds == null ? null : BusinessDataServiceHelper.Load(this.Context, materIds, bmaterField.RefFormDynamicObjectType);

                // Quick bind needs both the loaded material objects and the attribute dictionary.
                // Without them each row falls back to model SetValue calls and a per-row
                // GetMaterialParams query.
                if (materialObjs == null || dicMateials.Count() <= 0) //未查询到数据，不使用快速绑定
                {
                    isQuickBind = false;
                }
                #endregion

                #region 即时库存按选中行过滤

                //根据选中进来的数据源重新过滤，否则会生成全部记录的条码
                List<DynamicObject> billdetils = billDetils.ToList();
                // For inventory sources the detail set can hold more rows than the user selected.
                // Only rows whose SrcEntryId equals a selected listData primary key are kept, in
                // listData order. For example, with selected keys 7 and 9 and rows 5, 7 and 9,
                // rows 7 and 9 are kept.
                if (_sFormId == "STK_Inventory")
                {
                    DynamicObjectCollection newbilldetils;
                    // Cloning and then clearing gives an empty collection of the same type to
                    // gather the matching rows.
                    newbilldetils = KUtil.Clone(billDetils);
                    newbilldetils.Clear();
                    for (int i = 0; i < listData.Count(); i++)
                    {
                        // Keys are compared as strings, so a row is added once for every selected
                        // entry whose key matches it.
                        string entryid = Convert.ToString(listData[i].PrimaryKeyValue);
                        foreach (DynamicObject item in billdetils)
                        {
                            var id = item["SrcEntryId"].ToString();
                            if (id == entryid)
                            {
                                newbilldetils.Add(item);
                            }
                        }
                    }
                    billdetils = newbilldetils.ToList();
                }
                #endregion

                // Every needed row is appended in one call. The loop below then fills them in
                // order by advancing allRowCount.
                BarCodeLog.Info("CreateBillRows", "BatchCreateNewEntryRow");
                ((IDynamicFormModel)this.View.Model).BatchCreateNewEntryRow("FEntityToBill", billdetils.Count);
                BarCodeLog.Info("CreateBillRows", "BatchCreateNewEntryRow");

                #region  当前条码打印单序列号字段、物料内码的处理BaseDataField-过滤
                // Each source row fills exactly one of the rows just appended.
                foreach (DynamicObject dataObj in billdetils)
                {
                    // The target row's data object. Writing to it directly skips the field-change
                    // handling that model SetValue and SetItemValueByID go through.
                    DynamicObject dtDataObj = ((IDynamicFormModel)this.View.Model).GetEntityDataObject(entity, allRowCount);

                    //当前转入条码打印的规则中的字段值
                    foreach (BarCodeBillCorrespondInfo corresItem in DicFieldCorresMap.Values)
                    {
                        Field barCodeField = corresItem.BarCodeField;
                        // Skips mapped fields that have no data property, or that the source row
                        // does not carry.
                        if (barCodeField.DynamicProperty == null) continue;
                        if (!dataObj.DynamicObjectType.Properties.Contains(barCodeField.PropertyName)) continue;
                        try
                        {
                            // A lot field not in LookUp input mode holds its lot as text. The
                            // number is taken from the source lot object, or from the "_Text"
                            // property when that is blank.
                            if (barCodeField is LotField)
                            {
                                if ((barCodeField as LotField).InputModel != LotField.Enum_InputModel.LookUp)
                                {
                                    DynamicObject lotObj = null;
                                    string tmpCreateValue = string.Empty;
                                    if ((barCodeField.DynamicProperty.GetValue(dataObj) is DynamicObject))
                                    {
                                        lotObj = (DynamicObject)barCodeField.DynamicProperty.GetValue(dataObj);
                                    }
                                    if (lotObj != null)
                                    {
                                        tmpCreateValue = Convert.ToString(lotObj["number"]);
                                    }
                                    if (tmpCreateValue.IsNullOrEmptyOrWhiteSpace())
                                    {
                                        tmpCreateValue = Convert.ToString(dataObj[barCodeField.PropertyName + "_Text"]);
                                    }

                                    // A blank lot is auto-filled only when the field rule's
                                    // IsAutoFillFlot is set and the material last processed is
                                    // batch-managed. The fill value is the current date as an
                                    // eight-digit year-month-day string.
                                    if (barCodeFieldRuleObj != null && Convert.ToBoolean(barCodeFieldRuleObj["IsAutoFillFlot"]) && tmpCreateValue.IsNullOrEmptyOrWhiteSpace())
                                    {
                                        if (isBatchFlag)
                                        {
                                            tmpCreateValue = System.DateTime.Now.ToString("yyyyMMdd");
                                        }
                                    }
                                    ((IDynamicFormModel)this.View.Model).SetValue(barCodeField.Key, tmpCreateValue, allRowCount);

                                    //设置批号对象及内码
                                    (barCodeField as LotField).DynamicProperty.SetValue(dtDataObj, lotObj);
                                    (barCodeField as BaseDataField).RefIDDynamicProperty.SetValue(dtDataObj, dataObj[barCodeField.PropertyName + "_Id"]);
                                }
                                else
                                {
                                    //按内码设置批号
                                    //每次只更新一行
                                    if (dataObj.DynamicObjectType.Properties.Contains(barCodeField.PropertyName + "_Id"))
                                    {
                                        ((IDynamicFormModel)this.View.Model).SetItemValueByID(barCodeField.Key, dataObj[barCodeField.PropertyName + "_Id"], allRowCount);
                                    }
                                }
                            }
                            else if (barCodeField is RelatedFlexGroupField)
                            {
                                // For a flex-group field, the source's related object supplies the
                                // id written to the target row.
                                DynamicObject tmpRelatedDynamicObject = barCodeField.DynamicProperty.GetValue(dataObj) as DynamicObject;
                                    // Quick bind writes the id and the object straight into the
                                    // row data. Otherwise SetItemValueByID updates the model one
                                    // row at a time.
                                    if (isQuickBind)
                                    {
                                        // The pattern matches an empty string or an optionally
                                        // signed run of digits. A matching source id is treated as
                                        // numeric, so an empty value becomes 0; any other id type
                                        // gets an empty string.
                                        if (Regex.IsMatch(dataObj[barCodeField.PropertyName + "_Id"].ToString(), @"^[+-]?\d*$"))
                                        {
                                            dtDataObj[barCodeField.PropertyName + "_Id"] = tmpRelatedDynamicObject.IsNullOrEmptyOrWhiteSpace() ? 0 : tmpRelatedDynamicObject["Id"];
                                        }
                                        else
                                        {
                                            dtDataObj[barCodeField.PropertyName + "_Id"] = tmpRelatedDynamicObject.IsNullOrEmptyOrWhiteSpace() ? "" : tmpRelatedDynamicObject["Id"];
                                        }
                                        dtDataObj[barCodeField.PropertyName] = tmpRelatedDynamicObject;
                                    }
                                    else
                                    {
                                        //每次只更新一行
                                        if (Regex.IsMatch(dataObj[barCodeField.PropertyName + "_Id"].ToString(), @"^[+-]?\d*$"))
                                        {
                                            ((IDynamicFormModel)this.View.Model).SetItemValueByID(barCodeField.Key, tmpRelatedDynamicObject.IsNullOrEmptyOrWhiteSpace() ? 0 : tmpRelatedDynamicObject["Id"], allRowCount);
                                        }
                                        else
                                        {
                                            ((IDynamicFormModel)this.View.Model).SetItemValueByID(barCodeField.Key, tmpRelatedDynamicObject.IsNullOrEmptyOrWhiteSpace() ? "" : tmpRelatedDynamicObject["Id"], allRowCount);
                                        }
                                    }
                            }
                            else
                            {
                                //非物料字段直接赋值
                                if (!StringUtils.EqualsIgnoreCase(barCodeField.Key, "FMaterialId"))
                                {
                                    ((IDynamicFormModel)this.View.Model).SetValue(barCodeField.Key, barCodeField.DynamicProperty.GetValue(dataObj), allRowCount);
                                }
                                //判断条码字段是否是ID类型，如果是则处理下
                                if (dataObj.DynamicObjectType.Properties.Contains(barCodeField.PropertyName + "_Id"))
                                {
                                    // For a base-data field, the source row holds both the
                                    // referenced object and its internal id.
                                    DynamicObject dataObj1 = dataObj[barCodeField.PropertyName] as DynamicObject;
                                    object tmpBaseDataId = dataObj[barCodeField.PropertyName + "_Id"];
                                    //源单拷贝到条码打印单时，如果是物料需要设置相关字段值
                                    //存在箱容量字段时取箱容量
                                    if (StringUtils.EqualsIgnoreCase(barCodeField.Key, "FMaterialId") && Convert.ToInt32(tmpBaseDataId) > 0)
                                    {
                                        // Quick bind reads the material's attributes from the
                                        // prefetched dictionary. Otherwise they are queried for
                                        // this one material.
                                        var tmpMat = isQuickBind ? dicMateials[Convert.ToInt32(tmpBaseDataId)] : GetMaterialParams(Convert.ToInt64(tmpBaseDataId), boxQtyValue);
                                        // Batch management is true only when FISBATCHMANAGE equals
                                        // the string "1"; a null result counts as false.
                                        isBatchFlag = tmpMat != null && Convert.ToBoolean(tmpMat["FISBATCHMANAGE"].Equals("1"));

                                        if (boxQtyValue != null)
                                        {
                                            // boxQty keeps its last assigned value until a later
                                            // material replaces it. It is written to the row near
                                            // the end of the loop.
                                            boxQty = tmpMat != null ? Convert.ToString(tmpMat["FBOXQTY"]) : "";
                                        }
                                    }

                                    if (dataObj1 != null)
                                    {
                                        var refP = (barCodeField as BaseDataField).LookUpObject.Name;

                                        var idP = (barCodeField as BaseDataField).NumberProperty.PropertyName;
                                        // In quick bind, only the material field is assigned
                                        // directly, from the preloaded objects. Other base-data
                                        // fields still go through SetValue with their id.
                                        if (isQuickBind)
                                        {
                                            if (barCodeField.Key == "FMaterialId")
                                            {
                                                DynamicObject newMateiral = materialObjs.FirstOrDefault(p => Convert.ToInt32(p["Id"]) == Convert.ToInt32(tmpBaseDataId));
                                                dtDataObj["MaterialId"] = newMateiral;
                                                // The id is stored as a string.
                                                dtDataObj["MaterialId" + "_Id"] = Convert.ToString(tmpBaseDataId); //目前Id都是int
                                            }
                                            else
                                            {
                                                ((IDynamicFormModel)this.View.Model).SetValue(barCodeField.Key, tmpBaseDataId, allRowCount);
                                            }
                                        }
                                        else
                                        {
                                            ((IDynamicFormModel)this.View.Model).SetValue(barCodeField.Key, tmpBaseDataId, allRowCount);
                                        }
                                    }
                                    else
                                    {
                                        ((IDynamicFormModel)this.View.Model).SetValue(barCodeField.Key, tmpBaseDataId, allRowCount);
                                    }
                                }


                            }
                            // Only when MODELTYPEID is 400: FBASEDATAID holds the id of a record
                            // of the form named by billObj's Id, and FBASEDATATYPE records that
                            // form.
                            if (isAssist && barCodeField.Key.EqualsIgnoreCase("FBASEDATAID"))
                            {
                                //当前条码规则类型
                                ((IDynamicFormModel)this.View.Model).SetValue("FBASEDATATYPE", billObj["Id"], allRowCount);
                                // When the source and the selected bill are both the serial master
                                // file, the record is loaded and placed in FSerialNo.
                                if (_sFormId == "BD_SerialMainFile" && billObj["Id"].ToString() == "BD_SerialMainFile")
                                {
                                    DynamicObject dyObj = BusinessDataServiceHelper.LoadSingle(((IDynamicFormView)View).Context, barCodeField.DynamicProperty.GetValue(dataObj), _billFormMetaData.BusinessInfo.GetDynamicObjectType());
                                    ((IDynamicFormModel)this.View.Model).SetValue("FSerialNo", dyObj, allRowCount);

                                }
                                //配关联字段
                                var relatedBaseflexField = arry.Where(p => p.LookUpObject != null && p.LookUpObject.FormId.EqualsIgnoreCase(billObj["Id"].ToString())).FirstOrDefault();
                                // The entry field that looks up the same form receives the id
                                // first, then the loaded record. How the record is applied depends
                                // on the field type.
                                if (relatedBaseflexField != null)
                                {
                                    ((IDynamicFormModel)this.View.Model).SetValue(relatedBaseflexField.Key, barCodeField.DynamicProperty.GetValue(dataObj), allRowCount);
                                    // The record is loaded with the source bill's object type. If
                                    // it is not found, the related field keeps the id already set.
                                    DynamicObject dyObj = BusinessDataServiceHelper.LoadSingle(((IDynamicFormView)View).Context, barCodeField.DynamicProperty.GetValue(dataObj), _billFormMetaData.BusinessInfo.GetDynamicObjectType());
                                    if (dyObj != null)
                                    {
                                        if (relatedBaseflexField is LotField)
                                        {
                                            // A text-mode lot field gets the lot number as its
                                            // value, plus its object and internal id written into
                                            // the row data. A lookup-mode lot is set by id.
                                            if ((relatedBaseflexField as LotField).InputModel != LotField.Enum_InputModel.LookUp)
                                            {
                                                string lotDyObj = Convert.ToString(dyObj["number"]);
                                                ((IDynamicFormModel)this.View.Model).SetValue(relatedBaseflexField.Key, lotDyObj, allRowCount);

                                                (relatedBaseflexField as LotField).DynamicProperty.SetValue(dtDataObj, dyObj);
                                                (relatedBaseflexField as BaseDataField).RefIDDynamicProperty.SetValue(dtDataObj, dyObj["Id"]);
                                            }
                                            else
                                            {
                                                //按内码设置批号
                                                //每次只更新一行
                                                ((IDynamicFormModel)this.View.Model).SetItemValueByID(relatedBaseflexField.Key, dyObj["Id"], allRowCount);
                                            }
                                        }
                                        else
                                        {
                                            ((IDynamicFormModel)this.View.Model).SetValue(relatedBaseflexField.Key, dyObj, allRowCount);
                                        }
                                    }
                                }

                            }
                        }
                        catch (Exception ex)
                        {

                            // The failing field key is logged before rethrowing. The outer handler
                            // then clears the entries.
                            UNWLogger.Error(this.Context, "BarCodePrint", barCodeField.Key + " error:" + ex.Message + ex.StackTrace, ex);
                            throw ex;
                        }
                    }

                    //生成数量计算
                    this.CalcCreateNumber(allRowCount);
                    ((IDynamicFormModel)this.View.Model).SetValue("FBARCODEMODELToBill", barCodeModel, allRowCount);
                    ((IDynamicFormModel)this.View.Model).SetValue("FSrcIndex", allRowCount, allRowCount);
                    ((IDynamicFormModel)this.View.Model).SetValue("FSrcEntryInfo", dataObj["SrcEntryInfo"], allRowCount);
                    // Only rule objects that are set on the form are copied, so rows keep their
                    // defaults for the others.
                    if (barCodeRuleObj != null)
                    {
                        ((IDynamicFormModel)this.View.Model).SetValue("FBARCODERULEToBill", barCodeRuleObj, allRowCount);
                    }
                    if (barCodeBoxRuleObj != null)
                    {
                        ((IDynamicFormModel)this.View.Model).SetValue("FBARCODEBOXRULEToBill", barCodeBoxRuleObj, allRowCount);
                    }
                    if (barCodeFieldRuleObj != null)
                    {
                        ((IDynamicFormModel)this.View.Model).SetValue("FBARCODEFIELDRULEToBill", barCodeFieldRuleObj, allRowCount);
                    }
                    if (centreBoxRuleObj != null)
                    {
                        ((IDynamicFormModel)this.View.Model).SetValue("FCentreBoxRuleTOBILL", centreBoxRuleObj, allRowCount);
                    }
                    if (bigBoxRuleObj != null)
                    {
                        ((IDynamicFormModel)this.View.Model).SetValue("FBigBoxRuleToBill", bigBoxRuleObj, allRowCount);
                    }

                    //可生成数量计算
                    this.CalcCanCreateQty(allRowCount, model);
                    // The row gets the box quantity only when the material form has an FBoxQty
                    // field.
                    if (boxQtyValue != null)
                    {
                        ((IDynamicFormModel)this.View.Model).SetValue("FBoxQty", boxQty, allRowCount);
                    }
                    //扩展关系进行配置
                    this.CalcCreateNumberExtend(allRowCount, dataObj);

                    // Moves to the next appended row, keeping data rows and source rows in step.
                    allRowCount++;
                }
                #endregion

                //触发物料字段的值更新服务
                int entryRowCount = this.Model.GetEntryRowCount("FEntityToBill");
                // After filling, the material field's update service runs for every row from 0,
                // including rows that existed before this call.
                for (int row = 0; row < entryRowCount; row++)
                {
                    ((IDynamicFormView)this.View).InvokeFieldUpdateService("FMaterialId", row);
                }
            }
            catch (Exception ex)
            {
                ((IDynamicFormModel)this.View.Model).DeleteEntryData("FEntityToBill");
                ((IDynamicFormModel)this.View.Model).DeleteEntryData("FEntityToBar");
                // Both entries are emptied so no partly filled rows stay on the form. The
                // exception is then passed on, which also skips the view refresh below.
                throw ex;
            }

            // Quick bind wrote into data objects directly, so the entry grid has to be refreshed
            // to show those values.
            if (isQuickBind)
            {
                this.View.UpdateView("FEntityToBill");
            }
        }

        /// <summary>
        /// 根据物料内码Id获取物料属性
        /// </summary>
        /// <param name="materialId">物料Id</param>
        /// <returns></returns>
        private DynamicObject GetMaterialParams(long materialId, Field boxQtyValue)
        {
            //获取序列号字段，批次字段
            string sqlCommand = "";
            // Without a box quantity field, only the stock attributes are read: serial-number,
            // batch and shelf-life flags.
            if (boxQtyValue == null)
            {
                sqlCommand = @"select FIsSNManage,FISBATCHMANAGE,FISKFPERIOD from T_BD_MATERIALSTOCK  where FMATERIALID=@materialId ";
            }
            else    //存在箱容量
            {
                // With a box quantity field, the purchase table is inner-joined to add FBOXQTY. A
                // material with no purchase row then returns nothing.
                sqlCommand = @"SELECT S.FMATERIALID, S.FISSNMANAGE,S.FISBATCHMANAGE,S.FISKFPERIOD,P.FBOXQTY FROM T_BD_MATERIALSTOCK S
                                        INNER JOIN T_BD_MATERIALPURCHASE P ON S.FMATERIALID=P.FMATERIALID
                                       WHERE S.FMATERIALID=@materialId ";
            }

            List<SqlParam> param = new List<SqlParam>();
            // The id is passed as an Int64 parameter and not built into the SQL text.
            param.Add(new SqlParam("@materialId", Kingdee.BOS.KDDbType.Int64, materialId));
            // FirstOrDefault yields null when no row matches. The caller then treats the material
            // as not batch-managed and leaves boxQty blank.
            var matObj = DBUtils.ExecuteDynamicObject(this.Context, sqlCommand, null, null, CommandType.Text, param.ToArray()).FirstOrDefault();

            return matObj;
        }
    }
}
