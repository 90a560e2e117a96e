/*
 * Prepares and sends barcode printing from the barcode print bill. Checked rows of the bar entry
 * are either copied into the barcode pool under a one-off print key and shown in a pool list, or
 * validated and expanded into parallel lists of sequence ids and templates that
 * BarCodePrintOperation prints or previews. The class fields link the steps: _sFormId selects the
 * system parameters and write-back target, printDatas holds the validated rows that
 * UpdatePrintCountAfterPrintOP later counts, newPrintDatas holds the expanded copies, and _pPageId
 * ties ClosePrintProcessForm to the page that OpenPrintProcessForm embedded. PrintBarCode must
 * reset printDatas before CheckPrintData appends to it.
 */
using Kingdee.BOS;
using Kingdee.BOS.BusinessEntity.BusinessFlow.UpdateValue;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Contracts.BusinessFlow.UpdateValue;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.CommonFilter.Parameter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.FlexGrid;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.ConvertElement.ServiceArgs;
using Kingdee.BOS.Core.Metadata.DataEntity;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Metadata.ServiceArgs;
using Kingdee.BOS.Core.Metadata.SubSystemElement;
using Kingdee.BOS.Core.Metadata.ValidationElement;
using Kingdee.BOS.Core.Misc;
using Kingdee.BOS.Core.Object;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.DataEntity;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.App.Core;
using Kingdee.K3.BD.BarCode.App.Core.BarCodeItem;
using Kingdee.K3.BD.BarCode.Core.DataModel.Service;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using Kingdee.K3.BD.NewCode.Core;
using Kingdee.K3.BD.NewCode.Extension.Service;
using Kingdee.K3.Core.BD.BarCode;
using Kingdee.K3.SCM.App.Core;
using Kingdee.K3.SCM.App.Stock.Report.Model;
using Kingdee.K3.SCM.ServiceHelper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 条码打印列表的表单插件
    /// </summary>
    public partial class BarCodePrintEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// 设置默认的条码规则ID
        /// </summary>
        public void SetDefRuleId()
        {
            // A source form id is needed to look up its default rule; without one the rule field
            // is cleared to 0 and _sRuleId keeps its previous value.
            if (!string.IsNullOrEmpty(_sFormId))
            {
                // The looked-up id is kept in _sRuleId as well as written to the bill field, so
                // later code can read it without going back to the model.
                _sRuleId = BarCodeCommonServiceHelper.GetDefRuleIdbyFormId(this.View.Context, _sFormId);
                this.View.Model.SetValue("FBARCODERULE", _sRuleId);
            }
            else
            {
                this.View.Model.SetValue("FBARCODERULE", 0);
            }
        }

        /// <summary>
        /// 打印查询保存下的条码
        /// </summary>
        private void SavingPrintBarCode()
        {
            // The key is the bill's primary key followed by the current time to the millisecond,
            // so each run gets its own set of pool rows.
            string time = DateTime.Now.ToString("yyyyMMddhhmmssfff");
            string printKey = this.View.Model.GetPKValue() + time;
            // Nothing is shown when no row was checked; CreateSavingPrintBarCode has already
            // warned the user in that case.
            bool printEdit = CreateSavingPrintBarCode(printKey);
            if (!printEdit)
            {
                return;
            }

            ListShowParameter param = new ListShowParameter();
            ListRegularFilterParameter filter = new ListRegularFilterParameter();
            // System parameters are read per current organization and source form id; the same
            // call is repeated in PrintBarCode and UpdatePrintCountAfterPrintOP.
            BarCodeSysParamsModel sysModel = BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(this.Context, this.Context.CurrentOrganizationInfo.ID, this._sFormId);
            // The list shows only the pool rows written under this print key.
            filter.Filter = $"FPRINTID='{printKey}'";
            if (sysModel.IsPrintNoCanPrint)
            {
                // With IsPrintNoCanPrint set, barcodes whose print count is above zero are also
                // hidden, matching UpdatePrintCountAfterPrintOP, which raises counts and marks
                // rows printed under the same setting.
                filter.Filter = $"FPRINTID='{printKey}' AND FPRINTCOUNT=0";
            }

            // Sorting by FPRINTSEQ keeps the pool list in the order the rows were written.
            filter.OrderBy = " FPRINTSEQ ";
            param.ListFilterParameter = filter;
            param.IsLookUp = false;
            param.ListType = Convert.ToInt32(BOSEnums.Enu_ListType.NoShowAnyToolBar);
            param.IsShowUsed = false;
            param.IsShowApproved = false;
            param.ParentPageId = base.View.PageId;
            param.MultiSelect = true;
            
            // The pool list opens as a child of this page, with no toolbar and multi-select, so
            // the user picks the barcodes to print there.
            param.FormId = "BD_BarCodePool";
            this.View.ShowForm(param);
        }

        /// <summary>
        /// 创建待打印的条码
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        private bool CreateSavingPrintBarCode(string key)
        {
            // Returns true only when at least one bar-entry row is checked, after the pool rows
            // for the key have been written; returns false with a warning otherwise.
            bool hasDataForPrint = false;
            BarCoder barcoder = new BarCoder();
            DynamicObjectCollection entityData = this.View.Model.DataObject["BD_BARCODEPRINTENTRYBAR"] as DynamicObjectCollection;
            // A row counts as selected when its BarCodeCheck value, compared as text ignoring
            // case, equals "True".
            DynamicObject[] drows = entityData.Where<DynamicObject>(p => StringUtils.EqualsIgnoreCase(p["BarCodeCheck"].ToString(), "True")).ToArray();

            if (drows.Count() < 1)
            {
                base.View.ShowWarnningMessage(
                   ResManager.LoadKDString("请先选择打印数据行！",
                       "0011019000003158",
                       SubSystemType.BD,
                       new object[0]));

                return hasDataForPrint;
            }
            // The bar entry's field list is handed to CreateSavingPrintBarCode together with the
            // selected rows.
            EntryEntity eentity = this.View.BusinessInfo.GetEntity("FEntityToBar") as EntryEntity;
            List<Field> eFields = eentity.Fields;

            // 删除 临时条码池资源中的真实未打印条码资源和当前单据打印key的条码资源
            barcoder.DeleteBarCodePoolAtRegularTime(this.Context);
            barcoder.DeleteBarCodePool(this.Context, key);

            if (drows.Count() > 0)
            {
                hasDataForPrint = true;
            }

            // Pool metadata is loaded to get its object type, its first entity and that entity's
            // fields, which define the columns being written.
            FormMetadata formMetadata = (FormMetadata)MetaDataServiceHelper.Load(this.Context, "BD_BarCodePool", true);
            DynamicObjectType sDynamicObjectType = formMetadata.BusinessInfo.GetDynamicObjectType();
            Entity entityType = formMetadata.BusinessInfo.GetEntity(0);
            List<Field> fields = entityType.Fields;
            List<string> fieldNames = new List<string>();
            // Builds the column list for the insert: each distinct, non-blank field name stored in
            // T_BD_BARCODEPOOL, leaving out multi-language text fields, FPRINTID and FPRINTSEQ.
            foreach (Field _field in fields)
            {
                if (!string.IsNullOrWhiteSpace(_field.FieldName) && !fieldNames.Contains(_field.FieldName)
                    && !StringUtils.EqualsIgnoreCase("FPRINTID", _field.FieldName)
                    && "T_BD_BARCODEPOOL".Equals(_field.TableName)
                    && !(_field is Kingdee.BOS.Core.Metadata.FieldElement.MultiLangTextField)
                    && !StringUtils.EqualsIgnoreCase("FPRINTSEQ", _field.FieldName))
                {
                    fieldNames.Add(_field.FieldName);
                }
                // A lot field also contributes the FLOT_Text column, even when the FLOT column
                // itself was filtered out above.
                if (_field.FieldName.ToUpper() == "FLOT")
                {
                    fieldNames.Add("FLOT_Text");
                }
            }
            // Example: fields FBARCODE, FPRINTID and FLOT, all in T_BD_BARCODEPOOL, give
            // "FBARCODE,FLOT,FLOT_Text".
            string sFields = string.Join(",", fieldNames);
            barcoder.CreateBarCodePool(this.Context, key, drows, eFields, formMetadata, sDynamicObjectType, fields, sFields);
            return hasDataForPrint;
        }

        /// <summary>
        /// 打印条码
        /// </summary>
        /// <param name="printType"></param>
        private void PrintBarCode(string printType)
        {
            try
            {
                // Both lists are recreated on each call, because CheckPrintData appends to
                // printDatas and the expansion loops append to newPrintDatas.
                this.printDatas = new List<DynamicObject>();
                this.newPrintDatas = new List<DynamicObject>();
                //获取默认的条码模板
                string defaultBarCodeModel = Convert.ToString(this.View.Model.GetValue("FBarCodeModel"));
                BarCodePrintOperation printOperation = new BarCodePrintOperation();
                // Only "print" and "preview" are handled; any other printType does nothing.
                if (printType == "print")
                {
                    // The printer name is trimmed and lower-cased before it is checked and passed
                    // on.
                    string printAddress = Convert.ToString(this.View.Model.GetValue("FPrintAddress")).Trim().ToLowerInvariant();

                    // The printer name is checked before the rows, so a blank name stops printing
                    // without any row validation.
                    if (string.IsNullOrWhiteSpace(printAddress))
                    {
                        View.ShowNotificationMessage(ResManager.LoadKDString("请填写打印机名称！", "0011019000003156", SubSystemType.BD));
                        return;
                    }

                    bool checkResult = this.CheckPrintData();
                    // CheckPrintData empties printDatas whenever it fails, so these conditions go
                    // on only with rows that all have a barcode and a template.
                    if (checkResult && this.printDatas != null && this.printDatas.Count > 0)
                    {
                        BarCodeSysParamsModel sysModel = BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(this.Context, this.Context.CurrentOrganizationInfo.ID, this._sFormId);
                        // With confirmation switched on, the lists are built and printing starts
                        // inside the dialog callback, and only after the user answers Yes; No
                        // leaves newPrintDatas empty and printOperationType unchanged.
                        if (sysModel.IsBarcodePrintConfirm)
                        {
                            // The prompt includes the count of selected rows, not the copy count
                            // after PrintNumber is applied.
                            View.ShowMessage(ResManager.LoadKDString($"当前共选择{this.printDatas.Count}{ResManager.LoadKDString("个条码，确认发送打印？", "0dfe9ea5f48f4a2f", "APP_ISVPAAC2016062210550")}", "16be439445c94dea", "APP_ISVPAAC2016062210550"),
                               MessageBoxOptions.YesNo, results =>
                               {
                                   if (results == MessageBoxResult.Yes)
                                   {
                                       List<string> printDataIds = new List<string>();
                                       List<string> printBarCodes = new List<string>();
                                       List<string> printBarCodeModels = new List<string>();
                                       int printDataId = 0;
                                       // Each row is repeated PrintNumber times, and every copy
                                       // gets the next id, so ids are positions in newPrintDatas.
                                       // Example: row A with PrintNumber 2 and row B with 1 give
                                       // ids "0","1","2", newPrintDatas A,A,B, and three template
                                       // entries.
                                       foreach (DynamicObject printDataRow in printDatas)
                                       {
                                           if (printDataRow != null)
                                           {
                                               int printNumber = Convert.ToInt32(printDataRow["PrintNumber"]);
                                               // A row whose PrintNumber is 0 or less adds no
                                               // copies.
                                               for (int i = 0; i < printNumber; i++)
                                               {
                                                   this.newPrintDatas.Add(printDataRow);
                                                   string printBarCode = Convert.ToString(printDataRow["BarCode"]);

                                                   //获质条码数据中的 条码模板
                                                   string printBarCodeModel = Convert.ToString(printDataRow["BARCODEMODEL"]);
                                                   printBarCodeModel = string.IsNullOrWhiteSpace(printBarCodeModel) ? defaultBarCodeModel : printBarCodeModel;
                                                   // Spaces are removed from the template name, the
                                                   // same as in CheckPrintData, so the value validated
                                                   // there is the one sent.
                                                   printBarCodeModel = printBarCodeModel.Replace(" ", "");

                                                   printBarCodeModels.Add(printBarCodeModel);

                                                   printBarCodes.Add(printBarCode);
                                                   printDataIds.Add(printDataId.ToString());
                                                   printDataId = printDataId + 1;
                                               }
                                           }
                                       }
                                       // Logs the ids, the total copy count, the print type and
                                       // the barcodes of this run.
                                       UNWLogger.Info(this.Context, "PrintBarCode：", $"printDataId={string.Join(",", printDataIds)}");
                                       UNWLogger.Info(this.Context, "PrintBarCode：", $"{ResManager.LoadKDString("总数量：", "14512b12f13e4f85", "APP_ISVPAAC2016062210550")}{printBarCodes.Count()},{printType},BarCode={string.Join(",", printBarCodes)}");
                                       // The ids, templates, type and printer name go to the print
                                       // operation; newPrintDatas is filled before this call.
                                       printOperation.BarCodePrintDoAction(this, null, printDataIds, printBarCodeModels, printType, printAddress); //打印真正动作
                                       // printOperationType is set only after the print action is
                                       // started.
                                       printOperationType = printType;
                                   }
                               });
                        }
                        else
                        {
                            // Without confirmation the same expansion runs at once: each row
                            // repeated PrintNumber times with consecutive ids and its own or the
                            // default template.
                            List<string> printDataIds = new List<string>();
                            List<string> printBarCodes = new List<string>();
                            // 获取最终打印的条码模板
                            List<string> printBarCodeModels = new List<string>();
                            int printDataId = 0;
                            foreach (DynamicObject printDataRow in printDatas)
                            {
                                if (printDataRow != null)
                                {
                                    int printNumber = Convert.ToInt32(printDataRow["PrintNumber"]);
                                    for (int i = 0; i < printNumber; i++)
                                    {
                                        this.newPrintDatas.Add(printDataRow);
                                        string printBarCode = Convert.ToString(printDataRow["BarCode"]);

                                        //获质条码数据中的 条码模板
                                        string printBarCodeModel = Convert.ToString(printDataRow["BARCODEMODEL"]);
                                        printBarCodeModel = string.IsNullOrWhiteSpace(printBarCodeModel) ? defaultBarCodeModel : printBarCodeModel;
                                        printBarCodeModel = printBarCodeModel.Replace(" ", "");

                                        printBarCodeModels.Add(printBarCodeModel);

                                        printBarCodes.Add(printBarCode);
                                        printDataIds.Add(printDataId.ToString());
                                        printDataId = printDataId + 1;
                                    }
                                }
                            }
                            UNWLogger.Info(this.Context, "PrintBarCode：", $"printDataId={string.Join(",", printDataIds)}");
                            UNWLogger.Info(this.Context, "PrintBarCode：", $"{ResManager.LoadKDString("总数量：", "14512b12f13e4f85", "APP_ISVPAAC2016062210550")}{printBarCodes.Count()},{printType},BarCode={string.Join(",", printBarCodes)}");
                            printOperation.BarCodePrintDoAction(this, null, printDataIds, printBarCodeModels, printType, printAddress); //打印真正动作     
                            printOperationType = printType;
                        }
                    }
                }
                else if (printType == "preview")
                {
                    // Preview checks the same rows but needs no printer name.
                    bool checkResult = this.CheckPrintData();
                    if (checkResult && this.printDatas != null && this.printDatas.Count > 0)
                    {
                        List<string> printDataIds = new List<string>();
                        List<string> printBarCodes = new List<string>();
                        // 获取最终打印的条码模板
                        List<string> printBarCodeModels = new List<string>();
                        int printDataId = 0;
                        // Preview ignores PrintNumber: each valid row appears once, so rows A and
                        // B give ids "0","1" whatever their copy counts.
                        foreach (DynamicObject printDataRow in printDatas)
                        {
                            if (printDataRow != null)
                            {
                                this.newPrintDatas.Add(printDataRow);
                                string printBarCode = Convert.ToString(printDataRow["BarCode"]);
                                string printBarCodeModel = Convert.ToString(printDataRow["BARCODEMODEL"]);
                                printBarCodeModel = string.IsNullOrWhiteSpace(printBarCodeModel) ? defaultBarCodeModel : printBarCodeModel;
                                printBarCodeModel = printBarCodeModel.Replace(" ", "");
                                printBarCodeModels.Add(printBarCodeModel);
                                printBarCodes.Add(printBarCode);
                                printDataIds.Add(printDataId.ToString());
                                printDataId = printDataId + 1;
                            }
                        }
                        UNWLogger.Info(this.Context, "PrintBarCode：", $"printDataId={string.Join(",", printDataIds)}");
                        UNWLogger.Info(this.Context, "PrintBarCode：", $"{ResManager.LoadKDString("总数量：", "14512b12f13e4f85", "APP_ISVPAAC2016062210550")}{printBarCodes.Count()},{printType},BarCode={string.Join(",", printBarCodes)}");
                        // An empty printer name is passed for preview.
                        printOperation.BarCodePrintDoAction(this, null, printDataIds, printBarCodeModels, printType, ""); //打印动作 走预览
                        printOperationType = printType;
                    }
                }
            }
            catch (Exception ex)
            {
                ex.StackTrace.ToString();
            }
        }

        public void OpenPrintProcessForm()
        {
            // A fresh page id is kept in _pPageId so ClosePrintProcessForm can find this embedded
            // form again.
            this._pPageId = Guid.NewGuid().ToString();

            BOS.Core.DynamicForm.DynamicFormShowParameter param = new DynamicFormShowParameter();
            param.FormId = "UN_BarcodePrintProcess";
            param.LayoutId = Guid.NewGuid().ToString();
            param.ParentPageId = base.View.PageId;
            param.PageId = this._pPageId;
            // The progress form is shown inside a container of the current page, not as a separate
            // window.
            param.OpenStyle.ShowType = ShowType.InContainer; // 打开容器 以嵌入到页面之中
            param.OpenStyle.OpenType = BOS.Core.DynamicForm.OpenType.Default; //重新装载插入容器中
            // The $Task parameter is passed to the progress form with the value "1".
            param.CustomParams.Add("$Task", "1");   

            base.View.ShowForm(param);
        }

        public void ClosePrintProcessForm()
        {
            // Depends on _pPageId set by OpenPrintProcessForm; the view is looked up by that page
            // id.
            IDynamicFormView busPrintPlanVew = (IDynamicFormView)this.View.GetView(_pPageId); 
            busPrintPlanVew.Close();    

            // After closing, the child view's action is sent through the parent view.
            this.View.SendDynamicFormAction(busPrintPlanVew);
        }


        /// <summary>
        /// 校验是否可以打印
        /// </summary>
        /// <returns></returns>
        private bool CheckPrintData()
        {
            // Returns false and leaves printDatas empty when no row is checked, or when any
            // checked row lacks a barcode or ends up with no template after the fallback.
            bool checkResult = true;
            //获取分录的选中行
            ExtendedDataEntitySet entitySet = new ExtendedDataEntitySet();
            // The bill's data object is parsed into extended entities so the bar entry rows can be
            // fetched by entity key.
            entitySet.Parse(new DynamicObject[] { this.View.Model.DataObject }, this.View.Model.BusinessInfo);
            ExtendedDataEntity[] rows = entitySet.FindByEntityKey("FEntityToBar").Where<ExtendedDataEntity>(p => StringUtils.EqualsIgnoreCase(p.DataEntity["BarCodeCheck"].ToString(), "True")).ToArray();

            // Nothing selected: warn and fail; the loop below then has no rows, so no second
            // message follows.
            if (rows.Count() < 1)
            {
                base.View.ShowWarnningMessage(
                   ResManager.LoadKDString("请先选择打印数据行！",
                        "0011019000003158",
                       SubSystemType.BD,
                       new object[0]));

                checkResult = false;
            }

            var defaultBarCodeModel = Convert.ToString(this.View.Model.GetValue("FBarCodeModel"));
            // 校验当前情况下 如果传出的条码资源无单号和条码模板的行数
            List<int> noBarCodeRows = new List<int>();
            List<int> noBarCodeModelRows = new List<int>();
            // Every checked row is appended to printDatas before it is validated; the list is
            // cleared at the end if any row fails.
            for (int i = 0; i < rows.Count(); i++)
            {
                var row = rows[i].DataEntity;
                this.printDatas.Add(row);
                // 记录中的条码模板
                var barCodeModel = Convert.ToString(row["BARCODEMODEL"]);
                // 单据中的条码模板
                // 获取最终条码模板 
                barCodeModel = string.IsNullOrWhiteSpace(barCodeModel) ? defaultBarCodeModel : barCodeModel;
                barCodeModel = barCodeModel.Replace(" ", "");

                var barCode = Convert.ToString(row["BarCode"]);
                // The row's Seq number is what the messages show.
                int seqno = Convert.ToInt32(row["Seq"]);
                if (string.IsNullOrWhiteSpace(barCode))
                {
                    noBarCodeRows.Add(seqno);
                    checkResult = false;
                }
                if (string.IsNullOrWhiteSpace(barCodeModel))
                {
                    noBarCodeModelRows.Add(seqno);
                    checkResult = false;
                }
            }
            string noBarCodeRowMessage = "";
            if (noBarCodeRows.Count > 0)
            {
                // Numbers are joined with "、" and no trailing separator: rows 3 and 5 give "3、5".
                for (int i = 0; i < noBarCodeRows.Count; i++)
                {
                    noBarCodeRowMessage += i >= noBarCodeRows.Count - 1 ? $"{noBarCodeRows[i]}" : noBarCodeRows[i] + "、";
                }
            }
            // The missing-barcode message wraps the list between the localized prefix and suffix,
            // and stays empty when no row is missing a barcode.
            noBarCodeRowMessage = string.IsNullOrWhiteSpace(noBarCodeRowMessage) ? "" :
                string.Format(ResManager.LoadKDString(ResManager.LoadKDString("第", "5e2976b208924f20", "APP_ISVPAAC2016062210550"), "0011019000003159", SubSystemType.BD) + noBarCodeRowMessage + ResManager.LoadKDString("行条形码尚未生成！", "0011019000003160", SubSystemType.BD));
            // 打印数据所在行中 无条码模板
            string noBarCodeModelMessage = "";
            if (noBarCodeModelRows.Count > 0)
            {
                for (int i = 0; i < noBarCodeModelRows.Count; i++)
                {
                    noBarCodeModelMessage += i >= noBarCodeModelRows.Count - 1 ? $"{noBarCodeModelRows[i]}" : noBarCodeModelRows[i] + "、";
                }
            }

            noBarCodeModelMessage = string.IsNullOrWhiteSpace(noBarCodeModelMessage) ? "" :
                 string.Format(ResManager.LoadKDString(ResManager.LoadKDString("第", "5e2976b208924f20", "APP_ISVPAAC2016062210550"), "0011019000003159", SubSystemType.BD) + noBarCodeModelMessage + ResManager.LoadKDString("行条形码未设置条码模板！", "0011019000003161", SubSystemType.BD));
            // Both messages are joined into one notification, shown only when at least one is
            // non-empty.
            if (!string.IsNullOrWhiteSpace(noBarCodeRowMessage + noBarCodeModelMessage))
            {
                View.ShowNotificationMessage(noBarCodeRowMessage + noBarCodeModelMessage);
            }
            // Clearing printDatas on failure keeps PrintBarCode and UpdatePrintCountAfterPrintOP
            // from using rows that were only partly valid.
            if (!checkResult)
            {
                this.printDatas = new List<DynamicObject>();
            }
            return checkResult;
        }

        /// <summary>
        /// 本地打印 新增条码打印记录
        /// </summary>
        /// <param name="printAddress"></param>
        private void SavePrintAddress(string printAddress)
        {
            long userId = this.Context.UserId;
            long orgId = this.Context.CurrentOrganizationInfo.ID;
            var ip = this.Context.IpAddress;
            // Only the first dotted group of one to three digits is kept from the client address;
            // if none is found the match value is an empty string.
            if (!string.IsNullOrWhiteSpace(ip))
            {
                Regex regex = new Regex(@"\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}");
                ip = Convert.ToString(regex.Match(ip));
            }
            // The IP is worked out first, but nothing is saved when the printer name is blank.
            if (string.IsNullOrWhiteSpace(printAddress))
            {
                return;
            }
            // The record stores the printer name with the current user, organization and client
            // IP.
            BarCodePrintServiceHelper.SavePrintAddress(this.Context, printAddress, userId, orgId, ip);
        }

        /// <summary>
        /// 打印后 做条码打印次数+1
        /// </summary>
        private void UpdatePrintCountAfterPrintOP()
        {
            // userId
            long userId = this.View.Context.UserId;
            // 时间 DateTime.Now
            DateTime orgId = DateTime.Now;

            // 遍历条码池资源 找到对应条码让打印次数 PrintCount +1
            for (int i = 0; i < this.printDatas.Count; i++)
            {
                // Goes through printDatas as CheckPrintData left it, one call per validated row,
                // not per printed copy.
                DynamicObject printDataRow = this.printDatas[i];
                var barCode = Convert.ToString(printDataRow["BarCode"]);
                // printTimes 打印数量
                var printNumber = Convert.ToInt32(printDataRow["PrintNumber"]);
                // A row with no rule object passes rule id 0.
                var barCodeRule = printDataRow["BarCodeRule"] as DynamicObject;
                var ruleId = barCodeRule == null ? 0 : Convert.ToInt64(barCodeRule["Id"]);
                // Each call passes the barcode, user, current time, rule id, the row's PrintNumber
                // and a final 1.
                BarCodePrintServiceHelper.UpdatePrintCountToMain(this.View.Context, barCode, userId, orgId, ruleId, printNumber, 1);
            }

            //如果不启用打印可致 要全部设置成已打印
            BarCodeSysParamsModel sysModel = BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(this.Context, this.Context.CurrentOrganizationInfo.ID, this._sFormId);
            // With IsPrintNoCanPrint set, every still-checked row is unchecked and marked as
            // printed, then the grid is refreshed and the bill saved.
            if (sysModel.IsPrintNoCanPrint)
            {
                var entity = this.View.BusinessInfo.GetEntity("FEntityToBar");
                var entityRows = this.View.Model.GetEntityDataObject(entity);
                for (int i = 0; i < entityRows.Count(); i++)
                {
                    //打印了BarCodeCheck=true
                    var barCodeCheck = Convert.ToBoolean(entityRows[i]["BarCodeCheck"]);
                    if (barCodeCheck)
                    {
                        entityRows[i]["BarCodeCheck"] = false;
                        entityRows[i]["IsPrinted"] = true;
                    }
                }
                // The grid is refreshed from the changed rows before the save.
                this.View.UpdateView("FEntityToBar");
                this.View.Model.Save();
            }
        }

        /// <summary>
        /// 由于单据删除后，不需要回写【已生成条码】字段的值
        /// </summary>
        /// <param name="ctx"></param>
        private void WirteBackBarcodeSign(Kingdee.BOS.Context ctx)
        {
            // Writes back to the source bill only when its key field exists, the entity owning
            // that field has a FISCREBARCODE column, and at least one bill-entry row qualifies.
            BarCodeLog.Debug("BarcodePrintEdit", "Call WirteBackBarcodeSign");
            string fieldKey = GetMainFieldKey(ctx, this._sFormId);
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(fieldKey))
            {
                return;
            }
            FormMetadata billFormMetadata = (FormMetadata)MetaDataServiceHelper.Load(ctx, this._sFormId, true);
            // The target entity is the one owning the key field; missing metadata or a missing
            // field gives null and ends the method below.
            Entity targetEntity = billFormMetadata != null && billFormMetadata.BusinessInfo.GetField(fieldKey) != null ? billFormMetadata.BusinessInfo.GetField(fieldKey).Entity : null;
            // The table name is upper-cased before the column check.
            bool isContainField = targetEntity != null ? IsContainField(ctx, targetEntity.TableName.ToUpper(), "FISCREBARCODE") : false;
            if (!isContainField)
            {
                return;
            }
            Entity entity = this.View.BusinessInfo.GetEntity("FEntityToBill");
            DynamicObjectCollection entityRows = this.View.Model.GetEntityDataObject(entity);
            // Source bill numbers map to lists of their entry sequence numbers.
            Dictionary<string, List<string>> fourPKs = new Dictionary<string, List<string>>();
            if (entityRows == null || entityRows.Count() <= 0)
            {
                return;
            }
            foreach (DynamicObject entityRow in entityRows)
            {
                DynamicObject codeRule = entityRow["BARCODERULE"] as DynamicObject;
                // A row qualifies only if its barcode rule exists, has an FWirteBackBarcodeSign
                // property and that value is true; missing rules or properties count as false.
                bool isSuplyProductInfo = codeRule != null && codeRule.DynamicObjectType.Properties.Contains("FWirteBackBarcodeSign") ? Convert.ToBoolean(codeRule["FWirteBackBarcodeSign"]) : false;
                // Both BILLCODE and BILLSEQ must exist as properties and be non-blank.
                if (isSuplyProductInfo && entityRow.DynamicObjectType.Properties.Contains("BILLCODE") && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(entityRow["BILLCODE"]) &&
                    entityRow.DynamicObjectType.Properties.Contains("BILLSEQ") && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(entityRow["BILLSEQ"]))
                {
                    var billCode = Convert.ToString(entityRow["BILLCODE"]);
                    var seq = Convert.ToString(entityRow["BILLSEQ"]);
                    // Sequences are grouped per bill number: rows (BN1,1), (BN1,2) and (BN2,1)
                    // give BN1 → [1,2] and BN2 → [1].
                    if (fourPKs.ContainsKey(billCode))
                    {
                        fourPKs[billCode].Add(seq);
                    }
                    else
                    {
                        fourPKs.Add(billCode, new List<string>() { seq });
                    }
                }
            }
            if (fourPKs != null && fourPKs.Count() > 0)
            {
                // The update receives the bill-number column name, the entry's sequence key and
                // the main and entry table names to locate the rows to flag.
                string billNo = billFormMetadata.BusinessInfo.GetBillNoField().FieldName;
                string seqNo = targetEntity.SeqFieldKey;
                // The main table is taken from the first entity whose type is Main.
                Entity targetMainEntity = billFormMetadata.BusinessInfo.Entrys.Where(P => P.EntityType == EntityType.Main).FirstOrDefault();
                UpdateIsCreBarcode(ctx, targetMainEntity.TableName, targetEntity.TableName, billNo, seqNo, fourPKs);
            }

        }

    }
}
