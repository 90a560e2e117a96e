/*
 * Generates barcodes for the ticked source-bill rows of the weighing print form and builds the
 * rows the print engine asks for. CreateBarCode checks permission, the packing rule, the
 * selection, minimum pack counts and a 10000-code ceiling. It then uses the scan-create system
 * parameter to look for bill and material pairs that already have codes, and hands the rows to
 * SyncCreateBarCode. That method creates codes in batches of 1000 inside one transaction, can save
 * the print record, writes the codes back and locks the source rows. OnPrepareNotePrintData builds
 * one print row from newPrintDatas per request, and OnAfterPrint resets that shared print state
 * after a successful print.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.App.Core;
using Kingdee.K3.BD.BarCode.Core;
using Kingdee.K3.BD.BarCode.Core.DataModel.Service;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using Newtonsoft.Json.Linq;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    public partial class BarCodeWeighingPrintEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// 生成条码
        /// </summary>
        /// <returns>true已生成false未生成</returns>
        private bool CreateBarCode(string sType, ref List<int> newBarcodeRowIndex, Dictionary<string, decimal> barcodeDic = null)
        {
            // Stays an empty list unless SyncCreateBarCode runs synchronously below. In the Yes
            // callback of the confirm dialog it is reassigned only after this method has returned,
            // so the caller never sees that later list.
            List<int> newRowIndex = new List<int>();
            // Each check that fails below shows a warning and returns true. Reaching the end
            // returns false, whether codes were created or not.
            if (!BarCodeCommon.CheckPermission(this.Context, _permissionConst, "56e91e3b4348ec"))
            {
                this.View.ShowWarnningMessage(ResManager.LoadKDString("没有该操作权限!", "0011019000003162", SubSystemType.BD), string.Empty);
                return true;
            }

            // Automatic packing needs a default package rule id, and zero means none is set.
            if (_isAutoPacking && _sBoxRuleId == 0)
            {
                this.View.ShowWarnningMessage(ResManager.LoadKDString("请先录入默认包装条码规则！", "58d194b2aae944ca", "APP_ISVPAAC2016062210550"));
                return true;
            }


            ExtendedDataEntitySet selectRows = new ExtendedDataEntitySet();
            // Wraps the form's data object so the FEntityToBill rows can be reached with their row
            // indexes. Only rows whose BillCheckBox value reads "True", in any case, are selected.
            selectRows.Parse(new DynamicObject[] { this.View.Model.DataObject }, this.View.Model.BusinessInfo);
            ExtendedDataEntity[] entitys = selectRows.FindByEntityKey("FEntityToBill").Where(p => StringUtils.EqualsIgnoreCase(p.DataEntity["BillCheckBox"].ToString(), "True")).ToArray();
            if (entitys.Count() < 1)
            {
                this.View.ShowWarnningMessage(ResManager.LoadKDString("请先选择源单明细行！", "0011019000003163", SubSystemType.BD));
                return true;
            }

            int iCount = entitys.Count();
            int iTotal = 0;

            // Every selected row goes through CheckCreateQty and must have a MinPackCount above
            // zero. One bad row stops the whole run before anything is created.
            for (int i = 0; i < iCount; i++)
            {
                CheckCreateQty(entitys[i].RowIndex);
                DynamicObject objBill = entitys[i].DataEntity;
                // A null CreateNumber counts as zero toward the total.
                int createrCount = objBill["CreateNumber"] != null ? Convert.ToInt32(objBill["CreateNumber"]) : 0;
                if (objBill["MinPackCount"] == null || Convert.ToDecimal(objBill["MinPackCount"]) <= 0)
                {
                    this.View.ShowWarnningMessage(ResManager.LoadKDString("最小包装数不可为零！", "2b03fcaca96444e5", "APP_ISVPAAC2016062210550"));
                    return true;
                }
                iTotal = iTotal + createrCount;
            }

            // The ceiling applies to the sum over all selected rows. For example, three rows of
            // 4000 give 12000 and are refused, even though each row alone would pass.
            if (iTotal > 10000)
            {
                this.View.ShowWarnningMessage(ResManager.LoadKDString("一次性生成条码数量过多可能会造成系统错误，建议一次生成条码总数不要超过10000！", "0011019000003983", SubSystemType.BD));
                return true;
            }


            // Read again on every run for the current organization and form. AllowScanCreate "1"
            // skips the duplicate check and creates at once.
            barcodeSysParm = BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(this.Context, this.Context.CurrentOrganizationInfo.ID, this._sFormId);
            UNWLogger.Info(this.Context, "BarCode EntryBarItemClick", "AllowScanCreate:" + barcodeSysParm.AllowScanCreate + "OrgID" + this.Context.CurrentOrganizationInfo.ID + "FormID" + this._sFormId);
            if (!StringUtils.EqualsIgnoreCase(barcodeSysParm.AllowScanCreate, "1"))
            {
                string isCreateMsg = string.Empty;
                string currBillNo = string.Empty;
                // The key is "billNo,materialId", and the value lists 1-based positions among the
                // selected rows, not the Seq field. Rows 1 and 3 with bill B1 and material 100
                // give "B1,100" → [1,3]. Rows without a bill number are never checked, and a
                // material that is not a DynamicObject is keyed as 0.
                Dictionary<string, List<int>> dicBillMatIds = new Dictionary<string, List<int>>();
                for (int i = 0; i < iCount; i++)
                {
                    DynamicObject data = entitys[i].DataEntity;
                    currBillNo = data["BILLCODE"] != null ? Convert.ToString(data["BILLCODE"]) : string.Empty;
                    long matIdValue = 0;
                    if (data["MaterialId"] is DynamicObject)
                    {
                        DynamicObject dynamicObj = data["MaterialId"] as DynamicObject;
                        matIdValue = Convert.ToInt64(dynamicObj["Id"]);
                    }

                    if (!StringUtils.IsEmpty(currBillNo))
                    {
                        string key = currBillNo + "," + matIdValue;
                        if (dicBillMatIds.ContainsKey(key))
                        {
                            List<int> listRows = dicBillMatIds[key];
                            listRows.Add(i + 1);
                        }
                        else
                        {
                            List<int> rows = new List<int>();
                            rows.Add(i + 1);
                            dicBillMatIds.Add(key, rows);
                        }
                    }
                }
                if (dicBillMatIds.Count() > 0)
                {
                    // Runs one query per distinct bill number, with that bill's material ids
                    // joined by commas. For example, keys "B1,100", "B1,200" and "B2,100" give two
                    // queries: B1 with "100,200" and B2 with "100".
                    foreach (string billNo in dicBillMatIds.Keys.Select(p => p.Split(',')[0]).Distinct().ToArray())
                    {
                    string materialIds = string.Join(",", dicBillMatIds.Keys.Where(p => p.Split(',')[0] == billNo).Select(p => p.Split(',')[1]).ToArray());
                    DynamicObjectCollection queryResult = BarCodePrintServiceHelper.IsPrintedBarCodes(this.Context, billNo, materialIds, _sFormId);
                    foreach (DynamicObject dataObject in queryResult)
                    {
                        string strFBillCode = Convert.ToString(dataObject["FBILLCODE"]);
                        string strFMaterialId = Convert.ToString(dataObject["FMATERIALID"]);
                        // Each result row is matched by rebuilding the same key text, so FBILLCODE
                        // and FMATERIALID must format exactly like the key parts. Each hit appends
                        // ",positions", so isCreateMsg starts with a comma that Substring(1) drops
                        // when the message is shown.
                        string dicKey = strFBillCode + "," + strFMaterialId;
                        if (dicBillMatIds.ContainsKey(dicKey))
                        {
                            List<int> rows = dicBillMatIds[dicKey];
                            isCreateMsg = isCreateMsg + "," + string.Join<int>(",", rows);
                        }
                    }
                    }
                }
                UNWLogger.Info(this.Context, "BarCode EntryBarItemClick", "isCreateMsg:" + isCreateMsg);
                if (!StringUtils.IsEmpty(isCreateMsg) && isCreateMsg.Length > 0)
                {
                    // Value "3" only reports the rows and stops. Value "2" asks first, and on Yes
                    // it creates codes for all selected rows, already-coded ones included. Any
                    // other value creates nothing here, and the method returns false with an empty
                    // list.
                    if (StringUtils.EqualsIgnoreCase(barcodeSysParm.AllowScanCreate, "3"))
                    {
                        this.View.ShowMessage(string.Format(ResManager.LoadKDString("当前行【{0}】对应的单据和物料已经生成过条码！", "53a1b34d8ef2408f", "APP_ISVPAAC2016062210550"), isCreateMsg.Substring(1)));
                        return true;
                    }
                    if (StringUtils.EqualsIgnoreCase(barcodeSysParm.AllowScanCreate, "2"))
                    {
                        // ShowMessage does not wait for the answer, so this method returns false
                        // with an empty list first. The callback then creates the codes and prints
                        // them by itself.
                        this.View.ShowMessage(string.Format(ResManager.LoadKDString("当前行【{0}】对应的单据和物料已经生成过条码！", "53a1b34d8ef2408f", "APP_ISVPAAC2016062210550"), isCreateMsg.Substring(1)), MessageBoxOptions.YesNo, delegate (MessageBoxResult result)
                        {
                            if (result == MessageBoxResult.Yes)
                            {
                                newRowIndex = SyncCreateBarCode(entitys, iCount, sType, barcodeDic);
                                PrintBarCode("print", newRowIndex); //回调在调用方打印之后才执行，新条码在此打印
                            }
                        });
                    }

                }
                else
                {
                    newRowIndex = SyncCreateBarCode(entitys, iCount, sType, barcodeDic);
                }
            }
            else
            {
                newRowIndex = SyncCreateBarCode(entitys, iCount, sType, barcodeDic);
            }

            // Receives null when SyncCreateBarCode failed, and an empty list when nothing was
            // created synchronously.
            newBarcodeRowIndex = newRowIndex;
            return false;
        }


        /// <summary>
        /// Creates codes for all given rows under one required transaction and returns the row
        /// indexes gathered through SetBarCodeValue. It returns null, after showing the error, when
        /// a batch reports bad data or an exception is thrown. scope.Complete is called only after
        /// every batch, the optional save and WriteBackBarcodeToBill have run.
        /// </summary>
        private List<int> SyncCreateBarCode(ExtendedDataEntity[] entitys, int iCount, string sType, Dictionary<string, decimal> barcodeList = null)
        {
            using (new SessionScope())
            {
                using (KDTransactionScope scope = new KDTransactionScope(System.Transactions.TransactionScopeOption.Required))
                {
                    try
                    {
                        List<int> newBarcodeRowIndex = new List<int>();
                        // Resets the progress value in the view session to zero for this run.
                        this.View.Session["ProcessRateValue"] = 0;
                        DateTime t1 = DateTime.Now;
                        UNWLogger.Info(this.Context, "BarCodePrintEdit", "CreateBarCode Start");
                        BarCodeCreateResult resultData = new BarCodeCreateResult();
                        // pici is the index of the last 1000-row batch. For iCount 2500, pici is 2
                        // and the loop runs i = 1..3. Batches 1 and 2 copy 1000 rows each (1000 <
                        // 2500, 2000 < 2500), and batch 3 takes the remaining 500. For iCount
                        // 1000, pici is 0 and the single pass takes the remainder branch, because
                        // 1000 < 1000 is false.
                        int pici = (iCount - 1) / 1000;
                        // This array is reused for every full batch. The last batch gets a new
                        // array sized exactly to the remaining rows.
                        ExtendedDataEntity[] selectRows2 = new ExtendedDataEntity[1000];
                        for (int i = 1; i <= pici + 1; i++)
                        {
                            if (1000 * i < iCount)
                            {
                                Array.ConstrainedCopy(entitys, (i - 1) * 1000, selectRows2, 0, 1000);
                                resultData = BarCodeCreateServiceHelper.BarCodeCreateByRule(this.Context,
                                    this.View.BusinessInfo, Convert.ToInt64(this._sRuleId), selectRows2, this._sFormId, barcodeList, true);
                                if (resultData.AllDataRight)
                                {
                                    // newBarcodeRowIndex is passed by ref for every batch, so one
                                    // list serves the whole call.
                                    SetBarCodeValue(resultData.BoxContrastNumbers, resultData.SecurityCodes, sType, resultData.FieldCodes, resultData.CodeQtyDic, resultData.BarCodeCorrespondings, ref newBarcodeRowIndex, resultData.ExistedNumbers, barcodeList);
                                }
                                else
                                {
                                    // Returns before scope.Complete is reached, and the service's
                                    // error text is shown.
                                    View.ShowErrMessage(resultData.ErrInfo);
                                    return null;
                                }
                            }
                            else
                            {
                                selectRows2 = new ExtendedDataEntity[iCount - (i - 1) * 1000];
                                Array.ConstrainedCopy(entitys, (i - 1) * 1000, selectRows2, 0, (iCount - (i - 1) * 1000));
                                resultData = BarCodeCreateServiceHelper.BarCodeCreateByRule(this.Context,
                                    this.View.BusinessInfo, Convert.ToInt64(this._sRuleId), selectRows2, this._sFormId, barcodeList, true);
                                if (resultData.AllDataRight)
                                {
                                    SetBarCodeValue(resultData.BoxContrastNumbers, resultData.SecurityCodes, sType, resultData.FieldCodes, resultData.CodeQtyDic, resultData.BarCodeCorrespondings, ref newBarcodeRowIndex, resultData.ExistedNumbers, barcodeList);
                                }
                                else
                                {
                                    View.ShowErrMessage(resultData.ErrInfo);
                                    return null;
                                }

                            }
                        }

                        // System parameters are read again after creation, and AutoSavePrintRecord
                        // decides whether the print form is saved.
                        this.SetComboItems();
                        this.barcodeSysParm = BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(this.Context,
                            this.Context.CurrentOrganizationInfo.ID, this._sFormId);
                        if (this.barcodeSysParm.AutoSavePrintRecord)
                        {
                            OperateOption option = OperateOption.Create();
                            OperateOptionUtils.SetCacheMetadata(option, false);
                            DynamicObject dyPrinhHead = this.Model.DataObject;

                            // Stamps FFormId with the bill form's id before saving the whole head
                            // object. DataChanged is cleared afterwards so the view does not count
                            // the saved record as edited.
                            dyPrinhHead["FFormId"] = this.Model.BillBusinessInfo.GetForm().Id;
                            BusinessDataServiceHelper.Save(this.Context, this.Model.BillBusinessInfo, dyPrinhHead, option);
                            this.View.UpdateView("FBILLCODEHEAD");
                            this.Model.DataChanged = false;
                        }

                        // The write-back to the source bill runs inside the same transaction,
                        // before Complete.
                        WriteBackBarcodeToBill();
                        scope.Complete();
                        DateTime t2 = DateTime.Now;
                        TimeSpan ts = t2 - t1;
                        UNWLogger.Info(this.Context, "BarCodePrintEdit", "CreateBarCode End" + ts.ToString("g"));
                        // Switches to the second tab, index 1, then locks the processed source
                        // rows by their Seq values.
                        this.View.GetControl<TabControl>("FTab").SelectedIndex = 1;
                        List<int> lockRows = entitys.Select(p => Convert.ToInt32(p.DataEntity["Seq"])).ToList<int>();
                        this.SetBillRowLocked(lockRows);
                        return newBarcodeRowIndex;
                    }
                    catch (Exception ex)
                    {
                        // On any exception the scope is disposed without Complete and the
                        // FEntityToBar entries are removed from the model. The method returns
                        // null, which CreateBarCode passes on to its caller.
                        scope.Dispose();
                        UNWLogger.Info(this.Context, "BarCodePrintEdit", string.Format(ResManager.LoadKDString("CreateBarCode错误：{0}", "b0e764f5c3874f24", "APP_ISVPAAC2016062210550"), ex.Message));
                        this.View.Model.DeleteEntryData("FEntityToBar");
                        this.View.ShowErrMessage(ex.Message);
                        return null;
                    }
                }
            }
        }

        #region  打印后的回调设置

        /// <summary>
        /// Reads the print result JSON. Each item whose isSuccessfull text equals "True" exactly
        /// updates print counts and resets printOperationType, printDatas and newPrintDatas. With
        /// several successful items, UpdatePrintCountAfterPrintOP runs once per item, and a missing
        /// Items array leaves the state as it is.
        /// </summary>
        public override void OnAfterPrint(AfterPrintEventArgs e)
        {
            base.OnAfterPrint(e);
            #region 打印后的回调
            JObject obj = BarCodePrintService.GetJsonObj(e);
            if (obj != null && obj["Items"] != null)
            {
                JArray items = obj["Items"] as JArray;
                foreach (JToken item in items)
                {
                    if (Convert.ToString(item["isSuccessfull"]).Equals("True"))
                    {
                        this.UpdatePrintCountAfterPrintOP();
                        printOperationType = String.Empty;
                        printDatas = new List<DynamicObject>();
                        newPrintDatas = new List<DynamicObject>();
                    }
                }
            }
            #endregion
        }

        #region 动态变量条码的值
        /// <summary>
        /// Builds the row for the FEntityToBar data source from newPrintDatas. Every other data
        /// source goes straight to the base handler.
        /// </summary>
        public override void OnPrepareNotePrintData(PreparePrintDataEventArgs e)
        {
            if (e.DataSourceId.Equals("FEntityToBar", StringComparison.OrdinalIgnoreCase))
            {
                List<DynamicObject> _dataObjects = new List<DynamicObject>();
                // Only the first requested id is used, read as a zero-based position into
                // newPrintDatas. For example, pkId "2" prints the third prepared row.
                string pkId = e.BillIds.FirstOrDefault();
                #region 赋值，pkId标识打印了哪行数据，一个pkId对应一行到二维码明细
                if (newPrintDatas != null && (newPrintDatas.Count > 0))
                {
                    DynamicObject data = newPrintDatas[Convert.ToInt32(pkId)];
                    if (data != null)
                    {
                        // The output row uses the print engine's own type, and only the fields
                        // listed in e.Fields are filled.
                        DynamicObject dynamicObject = new DynamicObject(e.DynamicObjectType);
                        foreach (object field in e.Fields)
                        {
                            string fieldname = field.ToString();
                            // FExpPeriod is never filled. A dotted name reads a property of a
                            // referenced object. "FMaterialIdToBar.FNumber" takes the object under
                            // FMaterialIdToBar's property and writes to
                            // "FMaterialIdToBar_FNumber". A third part, as in "A.B.C", gives
                            // "A_B_C" and names the sub-property read when the value is itself an
                            // object.
                            if (fieldname != "FExpPeriod")
                            {
                                object targetValue = "";
                                string propertyName = "";
                                bool flexValueFlag = false;
                                bool baseDataFlag = false;
                                string splitFildname = string.Empty;
                                if (fieldname.Contains("."))
                                {
                                    string[] arr = fieldname.Split('.');
                                    string firstFildName = arr[0];
                                    string skipFildName = arr[1];
                                    if (arr.Count() > 2)
                                    {
                                        splitFildname = arr[2];
                                    }
                                    propertyName = this.View.BusinessInfo.GetField(firstFildName).PropertyName;
                                    DynamicObject refValue = data[propertyName] as DynamicObject;
                                    // A null reference skips the field. The lot field is the only
                                    // exception: its _Text value is stored under the underscore
                                    // name.
                                    if (refValue == null)
                                    {
                                        #region 处理批号
                                        if (StringUtils.EqualsIgnoreCase(propertyName, "LotToBar") || StringUtils.EqualsIgnoreCase(firstFildName, "FLotToBar"))
                                        {
                                            targetValue = data[propertyName + "_Text"];
                                            fieldname = string.Format("{0}_{1}", firstFildName, skipFildName);
                                            dynamicObject[fieldname] = targetValue;
                                        }
                                        #endregion

                                        continue;
                                    }
                                    // The reference's type name decides how an object value is
                                    // read further down. Flex item details default to FDataValue
                                    // and flex value details to Name.
                                    if (refValue.DynamicObjectType.Name.ToUpperInvariant() == "BD_FLEXSITEMDETAILV")
                                    {
                                        flexValueFlag = true;
                                    }
                                    if (refValue.DynamicObjectType.Name.ToUpperInvariant() == "BD_FLEXVALUESDETAIL")
                                    {
                                        baseDataFlag = true;
                                    }
                                    fieldname = string.Format("{0}_{1}{2}", firstFildName, skipFildName, ObjectUtils.IsNullOrEmptyOrWhiteSpace(splitFildname) ? "" : "_" + splitFildname);

                                    // The first character of the second part is dropped first, so
                                    // "FNumber" reads property "Number". The full name is tried
                                    // only when the shortened one is missing.
                                    if (refValue.DynamicObjectType.Properties.Contains(skipFildName.Remove(0, 1)))
                                    {
                                        targetValue = refValue[skipFildName.Remove(0, 1)];
                                    }
                                    else if (refValue.DynamicObjectType.Properties.Contains(skipFildName))
                                    {
                                        targetValue = refValue[skipFildName];
                                    }
                                    // If the value is still empty and the field is base data, it
                                    // is fetched through GetBaseDataPropByBaseData using the
                                    // lookup form id.
                                    if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(targetValue) &&
                                        this.View.BusinessInfo.GetField(firstFildName) is BaseDataField)
                                    {
                                        string formid = ((BaseDataField)this.View.BusinessInfo.GetField(firstFildName)).LookUpObject.FormId;

                                        targetValue = GetBaseDataPropByBaseData(formid, skipFildName, refValue);
                                    }
                                }
                                else if (this.View.BusinessInfo.GetField(fieldname) is BasePropertyField)
                                {
                                    // A base property field keeps its value on the object
                                    // referenced by its controlling field. The value is read from
                                    // there and converted to a string.
                                    propertyName = this.View.BusinessInfo.GetField(fieldname).PropertyName;
                                    string subPropertyName = this.View.BusinessInfo.GetField(fieldname).ControlField.DynamicProperty.Name;
                                    DynamicObject refValue = data[subPropertyName] as DynamicObject;
                                    if (refValue != null)
                                    {
                                        targetValue = Convert.ToString(refValue[propertyName]);
                                    }
                                }
                                else if (this.View.BusinessInfo.GetField(fieldname) != null)
                                {
                                    // Any other known field copies the row value as it is. An
                                    // unknown name leaves targetValue as an empty string.
                                    propertyName = this.View.BusinessInfo.GetField(fieldname).PropertyName;
                                    targetValue = data[propertyName];
                                }

                                // An object value is reduced to the text of one sub-property.
                                if (targetValue is DynamicObject)
                                {
                                    if (flexValueFlag)
                                    {
                                        // For flex item details the sub-property defaults to
                                        // FDataValue. After the text is written, the controlling
                                        // field (the part before the first underscore, e.g.
                                        // "FMaterialIdToBar" from "FMaterialIdToBar_FNumber") gets
                                        // the row's _Id value. The material reference and id are
                                        // also copied when the print type has
                                        // FMaterialIdToBar_Ref.
                                        splitFildname = ObjectUtils.IsNullOrEmptyOrWhiteSpace(splitFildname) ? "FDataValue" : splitFildname;
                                        if ((targetValue as DynamicObject).DynamicObjectType.Properties.Contains(splitFildname))
                                        {
                                            dynamicObject[fieldname] = ((targetValue as DynamicObject)[splitFildname]).ToString();
                                            string newFieldName = fieldname.Split('_')[0];
                                            if (dynamicObject.DynamicObjectType.Properties.Contains(newFieldName))
                                            {
                                                string newPropertyName = this.View.BusinessInfo.GetField(newFieldName).PropertyName;
                                                if ((data.DynamicObjectType.Properties.Contains((newPropertyName + "_Id"))))
                                                {
                                                    dynamicObject[newFieldName] = data[(newPropertyName + "_Id")];
                                                }
                                            }

                                            if (dynamicObject.DynamicObjectType.Properties.Contains("FMaterialIdToBar_Ref"))
                                            {
                                                string subPropertyName = this.View.BusinessInfo.GetField("FMaterialIdToBar").PropertyName;
                                                if ((data.DynamicObjectType.Properties.Contains(subPropertyName)) && (data.DynamicObjectType.Properties.Contains((subPropertyName + "_Id"))))
                                                {
                                                    dynamicObject["FMaterialIdToBar_Ref"] = data[subPropertyName];
                                                    dynamicObject["FMaterialIdToBar_Id"] = data[(subPropertyName + "_Id")];
                                                }
                                            }

                                        }
                                    }
                                    else if (baseDataFlag)
                                    {
                                        // Flex value details default to Name and copy the
                                        // controlling field's _Id in the same way. They also copy
                                        // the stock and in-stock references and ids when the print
                                        // type has those _Ref fields.
                                        splitFildname = ObjectUtils.IsNullOrEmptyOrWhiteSpace(splitFildname) ? "Name" : splitFildname;
                                        if ((targetValue as DynamicObject).DynamicObjectType.Properties.Contains(splitFildname))
                                        {
                                            dynamicObject[fieldname] = ((targetValue as DynamicObject)[splitFildname]).ToString();
                                            string newFieldName = fieldname.Split('_')[0];
                                            if (dynamicObject.DynamicObjectType.Properties.Contains(newFieldName))
                                            {
                                                string newPropertyName = this.View.BusinessInfo.GetField(newFieldName).PropertyName;
                                                if ((data.DynamicObjectType.Properties.Contains((newPropertyName + "_Id"))))
                                                {
                                                    dynamicObject[newFieldName] = data[(newPropertyName + "_Id")];
                                                }
                                            }
                                            if (dynamicObject.DynamicObjectType.Properties.Contains("FStockIdToBar_Ref"))
                                            {
                                                string subPropertyName = this.View.BusinessInfo.GetField("FStockIdToBar").PropertyName;
                                                if ((data.DynamicObjectType.Properties.Contains(subPropertyName)) && (data.DynamicObjectType.Properties.Contains((subPropertyName + "_Id"))))
                                                {
                                                    dynamicObject["FStockIdToBar_Ref"] = data[subPropertyName];
                                                    dynamicObject["FStockIdToBar_Id"] = data[(subPropertyName + "_Id")];
                                                }
                                            }
                                            if (dynamicObject.DynamicObjectType.Properties.Contains("FINSTOCKIDToBar_Ref"))
                                            {
                                                string subPropertyName = this.View.BusinessInfo.GetField("FINSTOCKIDToBar").PropertyName;
                                                if ((data.DynamicObjectType.Properties.Contains(subPropertyName)) && (data.DynamicObjectType.Properties.Contains((subPropertyName + "_Id"))))
                                                {
                                                    dynamicObject["FINSTOCKIDToBar_Ref"] = data[subPropertyName];
                                                    dynamicObject["FINSTOCKIDToBar_Id"] = data[(subPropertyName + "_Id")];
                                                }
                                            }
                                        }
                                    }

                                    else
                                    {
                                        // Any other object prints its Name unless a third name
                                        // part picks another property. Nothing is written when
                                        // that property is missing.
                                        splitFildname = ObjectUtils.IsNullOrEmptyOrWhiteSpace(splitFildname) ? "Name" : splitFildname;

                                        if ((targetValue as DynamicObject).DynamicObjectType.Properties.Contains(splitFildname))
                                        {
                                            dynamicObject[fieldname] = ((targetValue as DynamicObject)[splitFildname]).ToString();
                                        }
                                    }
                                }
                                else
                                {
                                    // A plain value is written only when the print type has the
                                    // field. For flex item details, the controlling field's _Id
                                    // and the material reference are copied as in the object
                                    // branch.
                                    if (dynamicObject.DynamicObjectType.Properties.Contains(fieldname))
                                    {
                                        dynamicObject[fieldname] = targetValue;
                                        if (flexValueFlag)
                                        {
                                            dynamicObject[fieldname] = targetValue;

                                            string newFieldName = fieldname.Split('_')[0];

                                            if (dynamicObject.DynamicObjectType.Properties.Contains(newFieldName))
                                            {
                                                string newPropertyName = this.View.BusinessInfo.GetField(newFieldName).PropertyName;
                                                if ((data.DynamicObjectType.Properties.Contains((newPropertyName + "_Id"))))
                                                {
                                                    dynamicObject[newFieldName] = data[(newPropertyName + "_Id")];
                                                }
                                            }
                                            if (dynamicObject.DynamicObjectType.Properties.Contains("FMaterialIdToBar_Ref"))
                                            {
                                                string subPropertyName = this.View.BusinessInfo.GetField("FMaterialIdToBar").PropertyName;
                                                if ((data.DynamicObjectType.Properties.Contains(subPropertyName)) && (data.DynamicObjectType.Properties.Contains((subPropertyName + "_Id"))))
                                                {
                                                    dynamicObject["FMaterialIdToBar_Ref"] = data[subPropertyName];
                                                    dynamicObject["FMaterialIdToBar_Id"] = data[(subPropertyName + "_Id")];
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        _dataObjects.Add(dynamicObject);
                    }
                }
                #endregion
                // When newPrintDatas is null or empty, or the chosen row is null, the engine
                // receives an empty array.
                e.DataObjects = _dataObjects.ToArray();
            }
      
            base.OnPrepareNotePrintData(e);
        }
        #endregion
        #endregion

    }
}
