/*
 * Splits one main barcode from the barcode master table into several child barcodes, and then
 * saves and lists them. When the user enters a main barcode, DataChanged clears the entry rows and
 * loads two values: the next split serial number (from t_UN_BarCodeSplit) and the remaining
 * quantity (from T_BD_BARCODEMAIN). ConfirmSplit fills the entry grid with rows named
 * "main-serial", split either by count or by pack size, and keeps the next serial in _lowNo.
 * SaveBarCodeMain then writes those rows into the master, reduces the main quantity, stores _lowNo
 * and logs the split, so ConfirmSplit must run first in the same form instance. The print fields
 * (printDatas, printBarCodeMainDatas, newPrintDatas) are filled by PrintBarCode and
 * CheckPrintData, read back by OnPrepareNotePrintData and cleared by OnAfterPrint.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.JSON;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using Kingdee.K3.BD.BarCode.App.Core;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    [Description("条码拆分业务端表单插件")]
    [HotUpdate]
    public partial class BarCodeSplitEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// Valid note templates of BD_BarCodeMainFile. They are loaded once in OnInitialize and
        /// become the combo items of FBARCODEMODEL on every entry row in AfterBindData.
        /// </summary>
        private List<EnumItem> _noteTemplates;

        /// <summary>
        /// Next split serial number to persist. ConfirmSplit sets it to the last serial used plus
        /// one. UpdateMainBarCodeMaxFlow, the t_UN_BarCodeSplit insert and WriteBarcodeSplitLog all
        /// read it, so it stays 0 until ConfirmSplit has run in this instance.
        /// </summary>
        private long _lowNo;
        
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);

            // The null check loads the template list only once per plug-in instance, even if
            // initialization repeats.
            if (_noteTemplates == null)
            {
                _noteTemplates = BarCodeCommonServiceHelper.GetValidNoteTemplatesByBillId(View.Context, "BD_BarCodeMainFile");
            }
        }

        public override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
           
            //设置默认打印机
            string strPrinter = GetDefaultPrinter();
            if (string.IsNullOrWhiteSpace(strPrinter) == false)
            {
                this.View.Model.SetValue("FPrintAddress", strPrinter);
            }
        }

        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            Entity entity = View.BusinessInfo.GetEntity("FEntity");
            DynamicObjectCollection data = this.View.Model.GetEntityDataObject(entity);
            // Seq is 1-based while the field editor takes a 0-based row index, so Seq 3 maps to
            // row index 2. Rows with a missing or non-positive Seq are skipped.
            int seq;
            foreach (DynamicObject datum in data)
            {
                if (datum["Seq"]==null) continue;
                seq = Convert.ToInt32(datum["Seq"]);
                if (seq <= 0) continue;
                
                // Only a combo editor receives the template items; any other editor type on that
                // row is left alone.
                if (this.View.GetFieldEditor("FBARCODEMODEL", seq - 1) is ComboFieldEditor editor)
                {
                    editor.SetComboItems(this._noteTemplates);
                }
            }
        }

        /// <summary>
        /// 数据改变时
        /// </summary>
        /// <param name="e"></param>
        public override void DataChanged(DataChangedEventArgs e)
        {
            string mainBarCode = string.Empty;
            
            // Field keys are compared upper-cased, so the case labels must be written in upper
            // case.
            switch (e.Field.Key.ToUpperInvariant())
            {
                case "FMAINBARCODE":
                    {
                        #region 自动带出流水号和数量
                        ((IDynamicFormModel)this.View.Model).DeleteEntryData("FEntity");
                        // The entry rows were deleted just above, before this value is checked.
                        // Any change of the main barcode, even to blank, therefore discards split
                        // rows built earlier.
                        mainBarCode = Convert.ToString(View.Model.GetValue("FMainBarCode"));
                        if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(mainBarCode))
                        {
                            View.ShowErrMessage(ResManager.LoadKDString("请先输入主条码信息", "05ecd979e3b9409e", "APP_ISVPAAC2016062210550"));
                            return;
                        }

                        // The stored FLOWNO is the first suffix ConfirmSplit will use. The 1L
                        // handed to ExecuteScalar as its default means a main barcode that was
                        // never split starts at "-1".
                        long lflow = GetMainBarCodeMaxFlow(mainBarCode);
                        UNWLogger.Info(this.Context, ResManager.LoadKDString("拆分流水号_lflowno：", "9d659e881a14472c", "APP_ISVPAAC2016062210550"), System.Convert.ToString(lflow));
                        View.Model.SetValue("FLowNo", lflow);

                        // The remaining quantity is FQTY minus FOUTQTY, taken from the master row
                        // of this barcode.
                        decimal barcodeqty = GetBarcodeMainQty(mainBarCode);
                        // A negative remaining quantity (FOUTQTY above FQTY) stops here, so
                        // FMainBarCodeQty is not updated.
                        if (barcodeqty < 0)
                        {
                            View.ShowErrMessage(ResManager.LoadKDString("条码主档不存在此条码", "5473baa30c844d4f", "APP_ISVPAAC2016062210550"));
                            return;
                        }

                        View.Model.SetValue("FMainBarCodeQty", barcodeqty);
                        #endregion
                    }
                    break;
                // This case only validates the count; rows are built later by ConfirmSplit, which
                // checks the count again.
                case "FSPLITCOUNT":
                    {
                        #region 校验拆分个数
                        long icount = Convert.ToInt64(View.Model.GetValue("FSplitCount"));
                        long llow = Convert.ToInt64(View.Model.GetValue("FLowNo"));
                        mainBarCode = Convert.ToString(View.Model.GetValue("FMainBarCode"));
                        if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(mainBarCode))
                        {
                            View.ShowErrMessage(ResManager.LoadKDString("请先输入主条码信息", "05ecd979e3b9409e", "APP_ISVPAAC2016062210550"));
                            return;
                        }

                        if (icount <= 0)
                        {
                            View.ShowErrMessage(ResManager.LoadKDString("拆分个数必须大于0", "7722e4beeddd42f3", "APP_ISVPAAC2016062210550"));
                            return;
                        }
                        #endregion
                    }
                    break;
                //包装数量改变事件
                case "FPACKQTY":
                {
                    // This case only validates the pack size; ConfirmSplit repeats the check
                    // before building pack rows.
                    decimal fpackqty = Convert.ToDecimal(View.Model.GetValue("FPackQty"));
                    if (fpackqty <= 0)
                    {
                        View.ShowErrMessage(ResManager.LoadKDString("包装数量须大于0", "6b8f7932997348a0", "APP_ISVPAAC2016062210550"));
                        return;
                    }                        
                }
                    break;
            }
        }

        /// <summary>
        /// 获取主条码拆分最大流水号
        /// </summary>
        /// <param name="strmainBarCode"></param>
        /// <returns></returns>
        private long GetMainBarCodeMaxFlow(string strmainBarCode)
        {
            // Reads the serial stored for this main barcode. SaveBarCodeMain stores the last
            // serial used plus one, so the value read here is the next free suffix.
            string sql = "SELECT FLOWNO FROM t_UN_BarCodeSplit Where FMAINBARCODE=@BarCode;";
            var lstparam = new List<SqlParam>();
            lstparam.Add(new SqlParam("@BarCode", KDDbType.String, strmainBarCode));
            long lflow = DBUtils.ExecuteScalar<long>(this.Context, sql, 1L, lstparam.ToArray());
            return Convert.ToInt64(lflow);
        }

        /// <summary>
        /// 更新最大流水号
        /// </summary>
        /// <param name="strmainBarCode"></param>
        private void UpdateMainBarCodeMaxFlow(string strmainBarCode)
        {
            // Overwrites the stored serial with _lowNo. SaveBarCodeMain calls this only when a
            // t_UN_BarCodeSplit row already exists for the main barcode; otherwise it inserts one.
            string sql = "UPDATE t_UN_BarCodeSplit SET FLOWNO=@lowNo Where FMAINBARCODE=@strmainBarCode ";
            var lstparam = new List<SqlParam>();
            lstparam.Add(new SqlParam("@lowNo", KDDbType.Int64, _lowNo));
            lstparam.Add(new SqlParam("@strmainBarCode", KDDbType.String, strmainBarCode));
            var brs = DBUtils.Execute(this.Context, sql, lstparam);
        }

        /// <summary>
        /// 单据体[打印条码][预览条码]按钮事件
        /// </summary>
        public override void EntryBarItemClick(BarItemClickEventArgs e)
        {
            // Both the print and preview entry buttons open the barcode list through
            // ShowBarCodeForm, so the button key makes no difference here.
            switch (e.BarItemKey.ToUpperInvariant())
            {
                case "TBPRINTCODE":
                case "TBPRINTVIEWCODE":
                    {
                        ShowBarCodeForm();
                        break;
                    }
            }
        }

        /// <summary>
        /// Entry rows collected by CheckPrintData. PrintBarCode pairs them by position with the
        /// master records in printBarCodeMainDatas.
        /// </summary>
        private List<DynamicObject> printDatas = new List<DynamicObject>();
        /// <summary>
        /// Master records (BD_BarCodeMainFile) loaded by CheckPrintData for the barcodes in the
        /// entry rows.
        /// </summary>
        private List<DynamicObject> printBarCodeMainDatas = new List<DynamicObject>();
        /// <summary>
        /// One master record per label to print. The position in this list is the package number
        /// that OnPrepareNotePrintData receives as the bill id.
        /// </summary>
        private List<DynamicObject> newPrintDatas = new List<DynamicObject>();
        /// <summary>
        /// 打印/预览条码
        /// </summary>
        private void PrintBarCode(string printType)
        {
            // Only these two lists are reset here; CheckPrintData adds to printDatas and
            // printBarCodeMainDatas afterwards.
            printDatas = new List<DynamicObject>();
            newPrintDatas = new List<DynamicObject>();
            BarCodePrintOperation printOperation = new BarCodePrintOperation();
            // "print" requires a printer name, "preview" does not, and any other value does
            // nothing.
            if (printType == "print")
            {
                //获取打印机名称
                string printAddr = System.Convert.ToString(this.View.Model.GetValue("FPrintAddress")).Trim().ToLowerInvariant();
                if (string.IsNullOrWhiteSpace(printAddr))
                {
                    this.View.ShowNotificationMessage(ResManager.LoadKDString("请填写打印机名称！", "3c31911b70d04c81", "APP_ISVPAAC2016062210550"));
                    return;
                }
                //检查所有数据是否都设置了条码模板
                bool bCheckOut = CheckPrintData();
                // CheckPrintData returns false if any row lacks a template or no enabled master
                // record matches, and in that case it empties printDatas.
                if (bCheckOut && printDatas != null && printDatas.Count > 0)
                {
                    List<string> packages = new List<string>();
                    List<string> templates = new List<string>();
                    //打印
                    int pkgNo = 0;
                    int index = 0;
                    // Each entry row expands into FPrintNumber labels, and package numbers run
                    // "0","1","2"… across all rows. For example, rows with FPrintNumber 2 and 1
                    // give packages "0","1","2" and newPrintDatas [m0, m0, m1].
                    foreach (var data in printDatas)
                    {
                        if (data != null)
                        {
                            int printNo = Convert.ToInt32(data["FPrintNumber"]);
                            for (int i = 0; i < printNo; i++)
                            {
                                // The row at position index is paired with the master record at
                                // the same position in printBarCodeMainDatas.
                                newPrintDatas.Add(printBarCodeMainDatas[index]);

                                string templateNumber = Convert.ToString(data["FBARCODEMODEL"]);
                                // A blank template becomes empty, and all spaces are removed so
                                // the number matches the template key.
                                templateNumber = string.IsNullOrWhiteSpace(templateNumber) ? string.Empty : templateNumber;
                                templateNumber = templateNumber.Replace(" ", "");
                                templates.Add(templateNumber);
                                packages.Add(pkgNo.ToString());
                                pkgNo++;
                            }
                        }
                        index++;
                    }

                    printOperation.BarCodePrintDoAction(this, null, packages, templates, printType, printAddr);
                    // The mode stays recorded until OnAfterPrint clears it.
                    printOperationType = printType;
                }
            }
            else if (printType == "preview")
            {
                //检查所有数据是否都设置了条码模板
                var bCheckOut = CheckPrintData();
                if (bCheckOut && printDatas != null && printDatas.Count > 0)
                {
                    List<string> packages = new List<string>();
                    List<string> templates = new List<string>();
                    //打印
                    int pkgNo = 0;
                    int index = 0;
                    // Preview ignores FPrintNumber and produces exactly one label per non-null
                    // row.
                    foreach (var data in printDatas)
                    {
                        if (data != null)
                        {
                            newPrintDatas.Add(printBarCodeMainDatas[index]);
                            string templateNumber = Convert.ToString(data["FBARCODEMODEL"]);
                            templateNumber = string.IsNullOrWhiteSpace(templateNumber) ? string.Empty : templateNumber;
                            templateNumber = templateNumber.Replace(" ", "");
                            templates.Add(templateNumber);
                            packages.Add(pkgNo.ToString());
                            pkgNo++;
                        }
                        index++;
                    }
                    printOperation.BarCodePrintDoAction(this, null, packages, templates, printType, "");
                    printOperationType = printType;
                }
            }
        }
        /// <summary>
        /// 检查所有数据是否都设置了条码模板
        /// </summary>
        private bool CheckPrintData()
        {
            // Every entry row is added to printDatas, including rows without a template. The Seq
            // of each row without a template is collected so one message can list them all.
            bool isCanPrint = true;
            var fullExtendDataEntityObjects = new ExtendedDataEntitySet();
            // Parsing the whole bill through ExtendedDataEntitySet gives a flat list of the
            // FEntity rows.
            fullExtendDataEntityObjects.Parse(new DynamicObject[] { this.View.Model.DataObject }, ((IDynamicFormModel)View.Model).BusinessInfo);
            //获取子单据
            ExtendedDataEntity[] entrys = fullExtendDataEntityObjects.FindByEntityKey("FEntity").ToArray();
            List<string> lstbarcode = new List<string>();
            List<int> npackageno = new List<int>();
            List<int> lnotntemplate = new List<int>();
            //循环子单据
            int index;
            for (index = 0; index < entrys.Count(); index++)
            {
                var rowData = entrys[index].DataEntity;
                printDatas.Add(rowData);

                string templateNumber = System.Convert.ToString(rowData["FBARCODEMODEL"]);
                templateNumber = string.IsNullOrWhiteSpace(templateNumber) ? string.Empty : templateNumber;
                templateNumber = templateNumber.Replace(" ", "");

                string barcode = System.Convert.ToString(rowData["FBarCode"]);
                lstbarcode.Add(barcode);

                int iseq = Convert.ToInt32(rowData["Seq"]);

                if (string.IsNullOrWhiteSpace(templateNumber))
                {
                    lnotntemplate.Add(iseq);
                    isCanPrint = false;
                    continue;
                }
            }

            string display = "";
            if(lnotntemplate.Count>0)
            {
                // The Seq numbers are joined with "、", so rows 2 and 5 give "2、5".
                for (int i = 0; i < lnotntemplate.Count; i++)
                {
                    display += i >= lnotntemplate.Count - 1 ? lnotntemplate[i].ToString() : lnotntemplate[i] + "、";
                }
            }

            if(!string.IsNullOrWhiteSpace(display))
            {
                this.View.ShowNotificationMessage(string.Format(ResManager.LoadKDString("第{0}行条形码未设置条码模板！", "6bf99880328f4df3", "APP_ISVPAAC2016062210550"), display));
            }

            #region 取出需要打印的条码行数据
            // Only enabled master records (FFORBIDSTATUS 'A') whose barcode appears among the rows
            // are loaded. ConvertList2String quotes the values and drops blank ones.
            if (lstbarcode.Count > 0)
            {
                string strbarCode = ConvertList2String(lstbarcode);
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(strbarCode))
                {
                    var strBarFilter = string.Format(" FFORBIDSTATUS='A' AND FBarCode IN({0})", strbarCode);
                    OQLFilter filter = OQLFilter.CreateHeadEntityFilter(strBarFilter);
                    var barCodeData = BusinessDataServiceHelper.LoadFromCache(this.View.Context, "BD_BarCodeMainFile", null, filter);
                    if (barCodeData != null && barCodeData.Count() > 0)
                    {
                        foreach (var codedata in barCodeData)
                        {
                            printBarCodeMainDatas.Add(codedata);
                        }
                    }
                    else
                    {
                        // If no enabled master record matches any row barcode, printing fails.
                        View.ShowErrMessage(ResManager.LoadKDString("请先确认！", "a09d6b9d7f7d480f", "APP_ISVPAAC2016062210550"));
                        isCanPrint = false;
                    }
                }
            }
            #endregion

            // On failure both collected lists are emptied, so PrintBarCode sees nothing to print.
            if (!isCanPrint)
            {
                printDatas = new List<DynamicObject>();
                printBarCodeMainDatas = new List<DynamicObject>();
                lstbarcode = new List<string>();
            }
            return isCanPrint;
        }

        /// <summary>
        /// 打印完成后还原打印数据
        /// </summary>
        public override void OnAfterPrint(AfterPrintEventArgs e)
        {
            // Clears all print state, so a later OnPrepareNotePrintData without a new PrintBarCode
            // call finds newPrintDatas empty.
            base.OnAfterPrint(e);
            printOperationType = string.Empty;
            printDatas = new List<DynamicObject>();
            newPrintDatas = new List<DynamicObject>();
        }

        /// <summary>
        /// 条码打印对缺省条码模板还原其值
        /// </summary>
        /// <param name="e"></param>
        public override void OnPrepareNotePrintData(PreparePrintDataEventArgs e)
        {
            // Only the FEntityToBar data source is filled here; other sources go straight to the
            // base handler.
            if (e.DataSourceId.Equals("FEntityToBar", StringComparison.OrdinalIgnoreCase))
            {
                List<DynamicObject> values = new List<DynamicObject>();
                // The bill id is the package number assigned in PrintBarCode and is used as an
                // index into newPrintDatas. For example, "2" selects the third label's master
                // record.
                var id = e.BillIds.FirstOrDefault();
                if (newPrintDatas != null && newPrintDatas.Count > 0)
                {
                    var dynamicObject = newPrintDatas[Convert.ToInt32(id)];
                    if (dynamicObject != null)
                    {
                        // One print object is built, typed as the template expects, with values
                        // copied from the master record field by field.
                        DynamicObject printData = new DynamicObject(e.DynamicObjectType);
                        foreach (var fieldKey in e.Fields)
                        {
                            string field = fieldKey.ToString();
                            // FExpPeriod is never copied onto the label.
                            if (field == "FExpPeriod")
                            {
                                continue;
                            }

                            object fieldValue = "";
                            string fieldName = "";
                            bool isFlexItem = false;
                            bool isFlexValue = false;
                            // For a dotted key "Head.Sub", the value is read from the object that
                            // Head refers to and stored under "Head_Sub". The code tries Sub
                            // without its first character first, then Sub itself, so
                            // "FMaterialId.FNumber" tries "Number" and then "FNumber".
                            if (field.Contains("."))
                            {
                                string headField = field.Split('.')[0];
                                string subField = field.Split('.')[1];
                                fieldName = this.View.BusinessInfo.GetField(headField).PropertyName;
                                var refObj = dynamicObject[fieldName] as DynamicObject;
                                // If the referenced object is empty, that field is left unset on
                                // the label.
                                if (refObj == null)
                                {
                                    continue;
                                }

                                // The type name of the referenced object decides later whether the
                                // value is read through FDataValue (flex item detail) or Name
                                // (flex value detail).
                                if (refObj.DynamicObjectType.Name.ToUpperInvariant() == "BD_FLEXSITEMDETAILV")
                                {
                                    isFlexItem = true;
                                }

                                if (refObj.DynamicObjectType.Name.ToUpperInvariant() == "BD_FLEXVALUESDETAIL")
                                {
                                    isFlexValue = true;
                                }

                                field = string.Format("{0}_{1}", headField, subField);
                                if (refObj.DynamicObjectType.Properties.Contains(subField.Remove(0, 1)))
                                {
                                    fieldValue = refObj[subField.Remove(0, 1)];
                                }
                                else if (refObj.DynamicObjectType.Properties.Contains(subField))
                                {
                                    fieldValue = refObj[subField];
                                }
                            }
                            else if (this.View.BusinessInfo.GetField(field) is BasePropertyField)
                            {
                                var fildKey = this.View.BusinessInfo.GetField(field).ControlFieldKey;
                                fieldName = this.View.BusinessInfo.GetField(field).PropertyName;
                                var propertyName = this.View.BusinessInfo.GetField(field).ControlField.DynamicProperty.Name;
                                var fieldObj = dynamicObject[propertyName] as DynamicObject;
                                if (fieldObj != null)
                                {
                                    fieldValue = System.Convert.ToString(fieldObj[fieldName]);
                                }
                            }
                            else
                            {
                                // A plain field is copied by its property name on the master
                                // record.
                                fieldName = this.View.BusinessInfo.GetField(field).PropertyName;
                                fieldValue = dynamicObject[fieldName];
                            }

                            // Reference values are reduced to text: flex items use FDataValue, and
                            // flex values and other references use Name. References with neither
                            // property leave the field unset.
                            if (fieldValue is DynamicObject)
                            {
                                if (isFlexItem)
                                {
                                    if ((fieldValue as DynamicObject).DynamicObjectType.Properties.Contains("FDataValue"))
                                    {
                                        printData[field] = (fieldValue as DynamicObject)["FDataValue"].ToString();
                                        // The part before the first underscore is the head field.
                                        // When the template also has that key, the master's
                                        // "<property>_Id" is stored under it so the template can
                                        // resolve the reference.
                                        string shortcutField = field.Split('_')[0];
                                        if (printData.DynamicObjectType.Properties.Contains(shortcutField))
                                        {
                                            fieldName = this.View.BusinessInfo.GetField(shortcutField).PropertyName;
                                            if (dynamicObject.DynamicObjectType.Properties.Contains($"{fieldName}_Id"))
                                            {
                                                printData[shortcutField] = dynamicObject[$"{fieldName}_Id"];
                                            }
                                        }

                                        // For flex items, the material reference and its id are
                                        // copied as well when both the template and the master
                                        // record carry them.
                                        if (printData.DynamicObjectType.Properties.Contains("FMaterialId_Ref"))
                                        {
                                            string fldMaterial = this.View.BusinessInfo.GetField("FMaterialId").PropertyName;
                                            if (dynamicObject.DynamicObjectType.Properties.Contains(fldMaterial) && dynamicObject.DynamicObjectType.Properties.Contains($"{fldMaterial}_Id"))
                                            {
                                                printData["FMaterialId_Ref"] = dynamicObject[fldMaterial];
                                                printData["FMaterialId_Id"] = dynamicObject[$"{fldMaterial}_Id"];
                                            }
                                        }
                                    }
                                }
                                else if (isFlexValue)
                                {
                                    if ((fieldValue as DynamicObject).DynamicObjectType.Properties.Contains("Name"))
                                    {
                                        printData[field] = (fieldValue as DynamicObject)["Name"].ToString();
                                        string shortcutField = field.Split('_')[0];
                                        if (printData.DynamicObjectType.Properties.Contains(shortcutField))
                                        {
                                            fieldName = this.View.BusinessInfo.GetField(shortcutField).PropertyName;
                                            if (dynamicObject.DynamicObjectType.Properties.Contains($"{fieldName}_Id"))
                                            {
                                                printData[shortcutField] = dynamicObject[$"{fieldName}_Id"];
                                            }
                                        }

                                        // For flex values, the stock reference and its id are
                                        // copied in the same way.
                                        if (printData.DynamicObjectType.Properties.Contains("FStockId_Ref"))
                                        {
                                            string fldStock = this.View.BusinessInfo.GetField("FStockId").PropertyName;
                                            if (dynamicObject.DynamicObjectType.Properties.Contains(fldStock) && dynamicObject.DynamicObjectType.Properties.Contains($"{fldStock}_Id"))
                                            {
                                                printData["FStockId_Ref"] = dynamicObject[fldStock];
                                                printData["FStockId_Id"] = dynamicObject[$"{fldStock}_Id"];
                                            }
                                        }
                                    }
                                }
                                else if ((fieldValue as DynamicObject).DynamicObjectType.Properties.Contains("Name"))
                                {
                                    printData[field] = (fieldValue as DynamicObject)["Name"].ToString();
                                }
                            }
                            else
                            {
                                // Scalar values are copied as they are. For flex items, the
                                // head-field id and the material reference are also filled, just
                                // as in the reference branch.
                                printData[field] = fieldValue;
                                if (isFlexItem)
                                {
                                    printData[field] = fieldValue;
                                    string shortcutField = field.Split('_')[0];
                                    if (printData.DynamicObjectType.Properties.Contains(shortcutField))
                                    {
                                        fieldName = this.View.BusinessInfo.GetField(shortcutField).PropertyName;
                                        if (dynamicObject.DynamicObjectType.Properties.Contains($"{fieldName}_Id"))
                                        {
                                            printData[shortcutField] = dynamicObject[$"{fieldName}_Id"];
                                        }
                                    }

                                    if (printData.DynamicObjectType.Properties.Contains("FMaterialId_Ref"))
                                    {
                                        string fldMaterial = this.View.BusinessInfo.GetField("FMaterialId").PropertyName;
                                        if (dynamicObject.DynamicObjectType.Properties.Contains(fldMaterial) && dynamicObject.DynamicObjectType.Properties.Contains($"{fldMaterial}_Id"))
                                        {
                                            printData["FMaterialId_Ref"] = dynamicObject[fldMaterial];
                                            printData["FMaterialId_Id"] = dynamicObject[$"{fldMaterial}_Id"];
                                        }
                                    }
                                }
                            }
                        }
                        values.Add(printData);
                    }
                }

                // DataObjects holds at most one object, or none when newPrintDatas is empty or the
                // selected entry is null.
                e.DataObjects = values.ToArray();
            }
            base.OnPrepareNotePrintData(e);
        }

        #region 确定提交、保存操作、拆分
        public override void ButtonClick(ButtonClickEventArgs e)
        {
            base.ButtonClick(e);

            switch (e.Key.ToUpperInvariant())
            {
                // The event is cancelled only after a successful save. On failure the method
                // returns before e.Cancel is set.
                case "FBTNCONFIRM":
                    {
                        bool bResult = SaveBarCodeMain();
                        if (!bResult)
                        {
                            return;
                        }

                        e.Cancel = true;
                        break;
                    }
                case "FBTNSELECTPRINTER":
                    {
                        // Asks the client to pick a printer; the answer comes back through
                        // CustomEvents as "SELECTPRINTER".
                        JSONArray jsonArray = new JSONArray();
                        jsonArray.Add(0);
                        View.AddAction("SelectPrinterExt", jsonArray);
                        break;
                    }
                case "FBTNCONFIRMSPLIT":
                    {
                        // Only builds the entry rows. Nothing is written to the database until
                        // FBTNCONFIRM runs SaveBarCodeMain.
                        ConfirmSplit();
                        break;
                    }
            }
        }
        #endregion

        #region 预览打印和重新选择打印机
        public override void CustomEvents(CustomEventsArgs e)
        {
            base.CustomEvents(e);
            var lstParam = new List<SqlParam>();
            // Event names are compared upper-cased.
            switch (e.EventName.ToUpper())
            {
                case "SELECTPRINTER":
                    {
                        JSONObject jsonObj = JSONObject.Parse(e.EventArgs);
                        if (jsonObj != null)
                        {
                            // A missing "Data" value defaults to "{}", which is treated as no
                            // answer.
                            string strDataValue = jsonObj.GetValue<string>("Data", "{}");
                            if (strDataValue != "{}")
                            {
                                JSONObject dataobj = JSONObject.Parse(strDataValue);
                                if (dataobj != null)
                                {
                                    // A selection fills FPrintAddress. Otherwise the client's
                                    // reason is shown if it sent one.
                                    if (dataobj.GetValue<bool>("Selected", false))
                                    {
                                        string PrinterName = dataobj.GetValue<string>("PrinterName", "");
                                        this.View.Model.SetValue("FPrintAddress", PrinterName);
                                    }
                                    else//错误原因
                                    {
                                        string strMessage = dataobj.GetValue<string>("Message", "");
                                        if (!string.IsNullOrWhiteSpace(strMessage))
                                        {
                                            this.View.ShowErrMessage(strMessage);
                                        }
                                    }
                                }
                            }
                        }

                        break;
                    }
            }
        }
        #endregion

        /// <summary>
        /// 还原批量修改的条码的基本数量数据
        /// </summary>
        /// <param name="dctBarCodeBaseQty">更新的条码-基本数量</param>
        private void ResetBaseQty(Dictionary<string, decimal> dctBarCodeBaseQty)
        {
            // Issues one batched UPDATE that sets FBASEQTY to the given value for each barcode,
            // doubling single quotes in the key. SaveBarCodeMain passes the same dictionary here
            // and to ResetAuxiliaryOty, so both columns end up equal to the new quantity.
            if (dctBarCodeBaseQty.Count() > 0)
            {
                StringBuilder sbSql = new StringBuilder();
                foreach (var kv in dctBarCodeBaseQty)
                {
                    sbSql.Append(" UPDATE T_BD_BARCODEMAIN SET FBASEQTY=" + kv.Value + " WHERE FBARCODE='" + kv.Key.Replace("'", "''") + "'; ");
                }

                if (sbSql.ToString() != "")
                {
                    DBUtils.Execute(this.Context, sbSql.ToString());
                }
            }
        }

        /// <summary>
        /// 还原批量修改的条码的辅助单位数量数据
        /// </summary>
        /// <param name="dctBarCodeAuxiliaryOty">更新的条码-辅助单位</param>
        private void ResetAuxiliaryOty(Dictionary<string, decimal> dctBarCodeAuxiliaryOty)
        {
            // Same batch pattern as ResetBaseQty, but for FAUXILIARYQTY.
            if (dctBarCodeAuxiliaryOty.Count() > 0)
            {
                StringBuilder sbSql = new StringBuilder();
                foreach (var kv in dctBarCodeAuxiliaryOty)
                {
                    sbSql.Append(" UPDATE T_BD_BARCODEMAIN SET FAUXILIARYQTY=" + kv.Value + " WHERE FBARCODE='" + kv.Key.Replace("'", "''") + "'; ");
                }

                if (sbSql.ToString() != "")
                {
                    DBUtils.Execute(this.Context, sbSql.ToString());
                }
            }
        }

        /// <summary>
        /// 记录条码拆分日志表
        /// </summary>
        /// <param name="strmainBarCode"></param>
        /// <param name="count"></param>
        private void WriteBarcodeSplitLog(string strmainBarCode, int count)
        {
            IDBService service = Kingdee.BOS.App.ServiceHelper.GetService<IDBService>();
            // The log row id is drawn from the T_UN_BARCODESPLITLOG sequence.
            long entryID = service.GetSequenceInt64(Context, "T_UN_BARCODESPLITLOG", 1).FirstOrDefault();
            // The timestamp is taken on the database server: GETDATE() on SQL Server and SYSDATE
            // on any other database type.
            string strSql = " INSERT INTO[T_UN_BARCODESPLITLOG]([FID],[FMAINBARCODE],[FSPLITCOUNT],[FLOWNO],[FTIME]) VALUES(" + entryID + ",@strmainBarCode, @count, @lowNo,GETDATE());";
            //数据库类型
            if (Context.DatabaseType != DatabaseType.MS_SQL_Server)
            {
                //注意时间取值的问题
                strSql = " INSERT INTO[T_UN_BARCODESPLITLOG]([FID],[FMAINBARCODE],[FSPLITCOUNT],[FLOWNO],[FTIME]) VALUES(" + entryID + ",@strmainBarCode, @count, @lowNo,SYSDATE);";
            }
            // The log records the number of split rows and _lowNo, the next serial after this
            // split.
            var lstparam = new List<SqlParam>();
            lstparam.Add(new SqlParam("@lowNo", KDDbType.Int64, _lowNo));
            lstparam.Add(new SqlParam("@count", KDDbType.Int32, count));
            lstparam.Add(new SqlParam("@strmainBarCode", KDDbType.String, strmainBarCode));
            var brs = DBUtils.Execute(this.Context, strSql, lstparam);
        }

        /// <summary>
        /// 改变条码主档中条码在打印模块上的数据
        /// </summary>
        /// <param name="dic"></param>
        private void ResetBarCodeMainFiled(Dictionary<string, List<filedMsg>> dic)
        {
            // Builds one UPDATE per barcode, setting each listed column to its value in quotes,
            // and runs them all as one batch. For example, {"M-1": [FLOT="L1", FNOTE="x"]} gives
            // "UPDATE T_BD_BARCODEMAIN SET FLOT='L1',FNOTE='x' WHERE FBARCODE='M-1';". Barcodes
            // with an empty list add nothing, and an empty dictionary runs no SQL.
            StringBuilder sbSql = new StringBuilder();
            foreach (var kv in dic)
            {
                StringBuilder sbBarSql = new StringBuilder();
                if (kv.Value.Count() > 0)
                {
                    sbBarSql.Append(" UPDATE T_BD_BARCODEMAIN SET ");
                    int i = 0;
                    foreach (var filedValue in kv.Value)
                    {
                        if (i > 0)
                        {
                            sbBarSql.Append(",");
                        }

                        // Values always go in as quoted strings with single quotes doubled; column
                        // names are inserted as they are.
                        sbBarSql.Append(filedValue.filedName + "='" + (filedValue.value ?? string.Empty).Replace("'", "''") + "'");
                        i++;
                    }

                    sbBarSql.Append(" WHERE FBARCODE='" + kv.Key.Replace("'", "''") + "';");
                }

                sbSql.Append(sbBarSql.ToString());
            }

            if (sbSql.ToString().Length > 0)
            {
                DBUtils.Execute(this.Context, sbSql.ToString());
            }
        }

        /// <summary>
        /// One column name and value pair, used to copy master columns to a new barcode in
        /// ResetBarCodeMainFiled.
        /// </summary>
        public class filedMsg
        {
            public string filedName { get; set; }
            public string value { get; set; }
        }

        /// <summary>
        /// Returns the distinct, non-blank database column names of the first entity of
        /// BD_BarCodeMainFile, upper-cased. SaveBarCodeMain uses them to choose which columns of
        /// the main barcode to copy.
        /// </summary>
        public List<string> GetBarMainFieldName()
        {
            List<string> fieldNames = new List<string>();
            FormMetadata meta = (FormMetadata)MetaDataServiceHelper.Load(this.Context, "BD_BarCodeMainFile", true);
            var fields = meta.BusinessInfo.Entrys[0].Fields;

            foreach (Field field in fields)
            {
                if (!fieldNames.Contains(field.FieldName.ToUpper()) && field.FieldName.ToUpper().Trim() != "")
                {
                    fieldNames.Add(field.FieldName.ToUpper());
                }
            }
            return fieldNames;
        }

        /// <summary>
        /// 保存打印地址
        /// </summary>
        private void SavePrintAddress(string printAddress)
        {
            // Saves the printer under user, current organization and client IP, which is the same
            // key GetDefaultPrinter reads.
            var userId = this.Context.UserId;
            var orgId = this.Context.CurrentOrganizationInfo.ID;


            var ipAddress = this.Context.IpAddress;

            //获取客户端IP
            if (!string.IsNullOrWhiteSpace(ipAddress))
            {
                // Keeps only the first dotted four-number group in the context address; if none is
                // found, Match converts to an empty string.
                Regex ip = new Regex(@"\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}");
                ipAddress = Convert.ToString(ip.Match(ipAddress));
            }

            // A blank printer name is not saved.
            if (string.IsNullOrWhiteSpace(printAddress))
            {
                return;
            }

            BarCodePrintServiceHelper.SavePrintAddress(this.Context, printAddress, userId, orgId, ipAddress, null);
        }

        /// <summary>
        /// 获取默认打印机
        /// </summary>
        /// <returns></returns>
        private string GetDefaultPrinter()
        {
            // Builds the same user, organization and IP key as SavePrintAddress and returns the
            // printer stored for it.
            var userId = this.Context.UserId;
            var orgId = this.Context.CurrentOrganizationInfo.ID;


            var ipAddress = this.Context.IpAddress;

            //获取客户端IP
            if (!string.IsNullOrWhiteSpace(ipAddress))
            {
                Regex ip = new Regex(@"\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}");
                ipAddress = Convert.ToString(ip.Match(ipAddress));
            }

            return BarCodePrintServiceHelper.GetDefaultPrinter(this.View.Context, userId, orgId, ipAddress, null);
        }

        /// <summary>
        /// Joins non-blank strings into a quoted list for SQL IN clauses, doubling single quotes.
        /// For example, ["A", "B'C", ""] gives 'A','B''C'. A null or all-blank list gives an empty
        /// string.
        /// </summary>
        public static string ConvertList2String(List<string> list)
        {
            string str = string.Empty;
            long num = 0L;
            if (list != null)
            {
                foreach (string data in list)
                {
                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(data))
                    {
                        if (num == 0L)
                        {
                            str = "'" + data.Replace("'", "''") + "'";
                        }
                        else
                        {
                            str = str + ",'" + data.Replace("'", "''") + "'";
                        }

                        num++;
                    }
                }
            }
            return str;
        }

        private void ShowBarCodeForm()
        {
            // The list can only be shown once a main barcode is entered.
            string mainBarCode = Convert.ToString(View.Model.GetValue("FMainBarCode"));
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(mainBarCode))
            {
                View.ShowErrMessage(ResManager.LoadKDString("请先输入主条码信息", "05ecd979e3b9409e", "APP_ISVPAAC2016062210550"));
                return;
            }
            bool chk = System.Convert.ToBoolean(View.Model.GetValue("FCBPrintMainCode"));

            string where = "";
            int i = 0;
            // ORs one FBARCODE test per barcode saved by the last successful SaveBarCodeMain. When
            // FCBPrintMainCode is checked, the main barcode is added too: ["M-1","M-2"] plus "M"
            // gives "FBARCODE = 'M-1' OR FBARCODE = 'M-2' OR FBARCODE = 'M'".
            splitBarcode.ForEach(X =>
            {
                if (i != 0)
                {
                    where += " OR ";
                }
                where = where + " FBARCODE = '" + (X ?? string.Empty).Replace("'", "''") + "'";
                i++;
            });

            if (chk)
            {
                if (i != 0)
                {
                    where += " OR ";
                }
                where = where + " FBARCODE = '" + mainBarCode.Replace("'", "''") + "'";
            }
            // With no barcode to show, the filter falls back to FID=0 instead of being left empty.
            if (where == "")
            {
                where = " FID=0 ";
            }
            // Opens the BD_BarCodeMainFile list without paging, with multi-select, not as a
            // lookup, and as a child of this page. Its close callback does nothing.
            ListShowParameter listShowParameter = new ListShowParameter();
            ListRegularFilterParameter listFilter = new ListRegularFilterParameter();
            listFilter.Filter = where;
            listShowParameter.ListFilterParameter = listFilter;
            listShowParameter.IsLookUp = false;
            listShowParameter.ListType = (int)BOSEnums.Enu_ListType.NoPagerList;
            listShowParameter.IsShowUsed = false;
            listShowParameter.IsShowApproved = false;
            listShowParameter.ParentPageId = this.View.PageId;
            listShowParameter.MultiSelect = true;
            listShowParameter.FormId = "BD_BarCodeMainFile";
            this.View.ShowForm(listShowParameter, new Action<FormResult>((FormResult result) =>
            {
            }));
        }

        /// <summary>
        /// "print" or "preview" after PrintBarCode hands off the job; OnAfterPrint resets it to
        /// empty.
        /// </summary>
        private string printOperationType = string.Empty;
        
        /// <summary>
        /// 携带到列表的条码
        /// </summary>
        private List<string> splitBarcode = new List<string>();

        /// <summary>
        /// 确定拆分事件
        /// </summary>
        private void ConfirmSplit()
        {
            // Clears the barcodes from any earlier save, so the list shows nothing new until this
            // split is saved.
            splitBarcode = new List<string>();

            var strSplitMode = System.Convert.ToString(View.Model.GetValue("FSplitMode"));
            long lflow = System.Convert.ToInt64(View.Model.GetValue("FLowNo"));
            string mainBarCode = System.Convert.ToString(View.Model.GetValue("FMainBarCode"));
            decimal barcodeqty = 0;
            // The remaining quantity is reloaded and displayed before the blank-barcode check, so
            // a blank barcode shows 0.
            barcodeqty = GetBarcodeMainQty(mainBarCode);
            View.Model.SetValue("FMainBarCodeQty", barcodeqty);

            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(mainBarCode))
            {
                View.ShowErrMessage(ResManager.LoadKDString("请先输入主条码信息", "05ecd979e3b9409e", "APP_ISVPAAC2016062210550"));
                return;
            }

            if (barcodeqty <= 0)
            {
                View.ShowErrMessage(ResManager.LoadKDString("主条码没有可拆分的数量", "c506ea162c1846b7", "APP_ISVPAAC2016062210550"));
                return;
            }

            // Mode "1" splits by count and mode "2" by pack size. With any other mode no rows are
            // built, yet _lowNo is still set to FLowNo plus one.
            if (strSplitMode == "1")
            {
                #region 按个数拆分
                long icount = System.Convert.ToInt64(View.Model.GetValue("FSplitCount"));
                if (icount <= 0)
                {
                    View.ShowErrMessage(ResManager.LoadKDString("拆分个数必须大于0", "7722e4beeddd42f3", "APP_ISVPAAC2016062210550"));
                    return;
                }

                // Rejects splits that give each row less than 0.01 of the main quantity. For
                // example, 5 split into 600 gives about 0.0083 and is refused.
                if (barcodeqty / icount < (decimal)0.01)
                {
                    View.ShowErrMessage("当前拆分条码的比例：(主条码数量/拆分条码个数)<百分之一");
                    return;
                }

                // Each row gets the quotient rounded to 4 decimals, so the rows may not sum
                // exactly to the main quantity. For example, 2 split into 3 gives 0.6667 each,
                // summing to 2.0001; SaveBarCodeMain clamps the main quantity at zero.
                decimal dEachQty = Math.Round((barcodeqty / icount), 4);

                long indexMax = 0;//当前转包条码（序列）
                
                //创建拆分条码
                View.Model.DeleteEntryData("FEntity");
                for (int index = 0; index < icount; index++)
                {
                    // Suffixes continue from FLowNo. With main "M", FLowNo 4 and count 3, the rows
                    // are M-4, M-5 and M-6, and _lowNo becomes 7.
                    indexMax = lflow + index;//当前转包条码（序列）
                    string barcode = mainBarCode + string.Format("-{0}", indexMax);
                    View.Model.CreateNewEntryRow("FEntity");
                    View.Model.SetValue("FBarCode", barcode, index);
                    View.Model.SetValue("FQty", dEachQty, index);
                }

                // lflow now holds the last serial used, so the assignment at the end yields the
                // next free one.
                lflow = indexMax;

                //删除最后一行空白条码，否则会出现校验不通过的问题
                View.Model.DeleteEntryRow("FEntity", View.Model.GetEntryRowCount("FEntity") - 1);
                View.UpdateView("FEntity");

                #endregion
            }
            else if (strSplitMode == "2")
            {
                #region 转包
                decimal fpackqty = Convert.ToDecimal(View.Model.GetValue("FPackQty"));
                if (fpackqty <= 0)
                {
                    View.ShowErrMessage(ResManager.LoadKDString("包装数量必须大于0", "de081df4b8e54332", "APP_ISVPAAC2016062210550"));
                    return;
                }

                //条码转包的包数
                long lnum = Convert.ToInt64(Math.Ceiling(barcodeqty / fpackqty));

                long indexMax = 0;//当前转包条码（序列）
                
                //创建拆分条码
                View.Model.DeleteEntryData("FEntity");
                for (int index = 0; index < lnum; index++)
                {
                    indexMax = lflow + index;//当前转包条码（序列）
                    string barcode = mainBarCode + string.Format("-{0}", indexMax);
                    View.Model.CreateNewEntryRow("FEntity");
                    View.Model.SetValue("FBarCode", barcode, index);

                    if (index == lnum - 1)
                    {
                        // The last pack takes the remainder. For example, 25 − 2×10 = 5, so the
                        // rows hold 10, 10 and 5 and sum exactly to the main quantity.
                        fpackqty = barcodeqty - (decimal)index * fpackqty;
                    }

                    View.Model.SetValue("FQty", fpackqty, index);
                }

                lflow = indexMax;

                //删除最后一行空白条码，否则会出现校验不通过的问题
                View.Model.DeleteEntryRow("FEntity", View.Model.GetEntryRowCount("FEntity") - 1);
                View.UpdateView("FEntity");
                #endregion
            }
            // _lowNo is only held in memory here; SaveBarCodeMain stores it in t_UN_BarCodeSplit.
            _lowNo = lflow + 1;
        }

        /// <summary>
        /// 获取条码表母条码的数量
        /// </summary>
        /// <param name="barcode"></param>
        private decimal GetBarcodeMainQty(string barcode)
        {
            // Returns FQTY minus FOUTQTY for the barcode, with 0 as the default handed to
            // ExecuteScalar.
            string xsql = " select FQTY=FQTY-FOUTQTY FROM T_BD_BARCODEMAIN where FBARCODE=@barcode ";

            var lstParam = new List<SqlParam>();
            lstParam.Add(new SqlParam("@barcode", KDDbType.String, barcode));
            var rqty = DBUtils.ExecuteScalar<decimal>(this.Context, xsql, 0, lstParam.ToArray());
            return rqty;
        }

        /// <summary>
        /// 确认拆分：拆分行作为新条码写入条码主档（其余内容同主条码），主条码减去拆出的数量，
        /// 记下主条码的拆分流水号（t_UN_BarCodeSplit）和拆分日志
        /// </summary>
        private bool SaveBarCodeMain()
        {
            string mainBarCode = Convert.ToString(View.Model.GetValue("FMainBarCode"));
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(mainBarCode))
            {
                View.ShowErrMessage(ResManager.LoadKDString("请先输入主条码信息", "05ecd979e3b9409e", "APP_ISVPAAC2016062210550"));
                return false;
            }
            Entity entity = View.BusinessInfo.GetEntity("FEntity");
            // Only rows with a non-blank barcode are saved, and their quantities are summed as the
            // amount taken from the main barcode.
            var rows = this.View.Model.GetEntityDataObject(entity).Where(p => !ObjectUtils.IsNullOrEmptyOrWhiteSpace(p["FBarCode"])).ToList();
            if (rows.Count == 0)
            {
                View.ShowErrMessage(ResManager.LoadKDString("请先拆分条码", "3d7f1b9e5a2c4e60", "APP_ISVPAAC2016062210550"));
                return false;
            }
            decimal splitQty = rows.Sum(p => Convert.ToDecimal(p["FQty"]));
            var lstParam = new List<SqlParam> { new SqlParam("@barcode", KDDbType.String, mainBarCode) };
            // The whole main master row is read so its columns can be copied onto each new
            // barcode.
            DynamicObject main = DBUtils.ExecuteDynamicObject(this.Context, "SELECT * FROM T_BD_BARCODEMAIN WHERE FBARCODE=@barcode", null, null, System.Data.CommandType.Text, lstParam.ToArray()).FirstOrDefault();
            string existed = ConvertList2String(rows.Select(p => Convert.ToString(p["FBarCode"])).ToList());
            // If any split barcode already exists in the master, the save stops before anything is
            // written. A second confirm after a successful save is therefore refused.
            if (DBUtils.ExecuteScalar<int>(this.Context, "SELECT COUNT(1) FROM T_BD_BARCODEMAIN WHERE FBARCODE IN (" + existed + ")", 0) > 0)
            {
                View.ShowErrMessage(ResManager.LoadKDString("拆分的条码已存在于条码主档", "5f0a2d8c6e3b4a15", "APP_ISVPAAC2016062210550"));
                return false;
            }

            //拆分条码写入主档，内容取主条码的各字段
            IDBService service = Kingdee.BOS.App.ServiceHelper.GetService<IDBService>();
            // One master id is reserved per row, in the same order as the rows.
            long[] ids = service.GetSequenceInt64(Context, "T_BD_BARCODEMAIN", rows.Count);
            var dicFields = new Dictionary<string, List<filedMsg>>();
            var dicQty = new Dictionary<string, decimal>();
            // Barcode and quantity are left out because each new row sets its own.
            List<string> columns = GetBarMainFieldName().Where(c => c != "FBARCODE" && c != "FQTY").ToList();
            for (int i = 0; i < rows.Count; i++)
            {
                string barcode = Convert.ToString(rows[i]["FBarCode"]);
                decimal qty = Convert.ToDecimal(rows[i]["FQty"]);
                // Each new barcode first gets a minimal row (id, barcode, quantity); the other
                // columns are then filled in by ResetBarCodeMainFiled.
                DBUtils.Execute(this.Context, "INSERT INTO T_BD_BARCODEMAIN (FID, FBARCODE, FQTY) VALUES (@id, @barcode, @qty)", new List<SqlParam>
                    { new SqlParam("@id", KDDbType.Int64, ids[i]), new SqlParam("@barcode", KDDbType.String, barcode), new SqlParam("@qty", KDDbType.String, qty) });
                // Only non-blank main columns are copied. Dates are formatted as "yyyy-MM-dd
                // HH:mm:ss" and other values use the invariant culture, so the string SQL built in
                // ResetBarCodeMainFiled gets stable text.
                dicFields[barcode] = columns.Where(c => !ObjectUtils.IsNullOrEmptyOrWhiteSpace(main[c]))
                    .Select(c => new filedMsg { filedName = c, value = main[c] is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(main[c], System.Globalization.CultureInfo.InvariantCulture) }).ToList();
                // The child quantity is recorded so that its FBASEQTY and FAUXILIARYQTY are set to
                // the same value.
                dicQty[barcode] = qty;
            }
            ResetBarCodeMainFiled(dicFields);

            //主条码减去拆出的数量（按个数拆分时各行数量的舍入不使其为负）
            decimal mainQty = Math.Max(Convert.ToDecimal(main["FQTY"]) - splitQty, 0m);
            DBUtils.Execute(this.Context, "UPDATE T_BD_BARCODEMAIN SET FQTY=@qty WHERE FBARCODE=@barcode", new List<SqlParam>
                { new SqlParam("@qty", KDDbType.String, mainQty), new SqlParam("@barcode", KDDbType.String, mainBarCode) });
            // The main barcode is included so its base and auxiliary quantities follow its new
            // FQTY.
            dicQty[mainBarCode] = mainQty;
            ResetBaseQty(dicQty);
            ResetAuxiliaryOty(dicQty);

            //拆分流水号与拆分日志
            if (DBUtils.ExecuteScalar<int>(this.Context, "SELECT COUNT(1) FROM t_UN_BarCodeSplit WHERE FMAINBARCODE=@barcode", 0, lstParam.ToArray()) == 0)
            {
                DBUtils.Execute(this.Context, "INSERT INTO t_UN_BarCodeSplit (FID, FMAINBARCODE, FLOWNO) VALUES (@id, @barcode, @lowNo)", new List<SqlParam>
                    { new SqlParam("@id", KDDbType.Int64, service.GetSequenceInt64(Context, "t_UN_BarCodeSplit", 1)[0]), new SqlParam("@barcode", KDDbType.String, mainBarCode), new SqlParam("@lowNo", KDDbType.Int64, _lowNo) });
            }
            else
            {
                UpdateMainBarCodeMaxFlow(mainBarCode);
            }
            // The log records the number of saved rows, not the split count entered by the user.
            WriteBarcodeSplitLog(mainBarCode, rows.Count);

            // These barcodes are the ones ShowBarCodeForm lists next.
            splitBarcode = rows.Select(p => Convert.ToString(p["FBarCode"])).ToList();
            // The displayed quantity is reloaded from the database, so it reflects the reduced
            // main FQTY minus FOUTQTY.
            View.Model.SetValue("FMainBarCodeQty", GetBarcodeMainQty(mainBarCode));
            View.ShowMessage(ResManager.LoadKDString("拆分成功！", "2a9c7e1f3b5d4c08", "APP_ISVPAAC2016062210550"));
            return true;
        }
    }
}
