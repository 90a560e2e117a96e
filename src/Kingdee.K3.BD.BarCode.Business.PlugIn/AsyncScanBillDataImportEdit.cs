/*
 * Lets a user pick a scan configuration and, when needed, a source bill, download an Excel
 * template built from that configuration, upload a filled copy, and queue its rows as an
 * asynchronous scan-data job. Choosing a configuration in ShowScanForm sets the shared fields
 * scanConfigId, sourceBill, targetBill and isCheck, which the bill lookup, template generation and
 * import all read, so a configuration must be chosen first. The template holds a key row and a
 * caption row, and AssemblyData starts at the third row, walking the configuration entries in the
 * same order so columns stay aligned. ImportData turns the merged rows into JSON through
 * AssemblyData and AssemblyXML, stores it with a flag and digest, then starts the job and closes
 * the form.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.ServiceHelper.Excel;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Web;
using Kingdee.BOS.Resource;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.K3.BD.BarCode.Core.DataModel.WebApi;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Newtonsoft.Json;
namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 采集异步生成数据动态表单插件
    /// </summary>
    [Description("采集异步生成数据动态表单插件")]
    public class AsyncScanBillDataImportEdit : AbstractDynamicFormPlugIn
    {
        /// <summary>
        /// 文件路径
        /// </summary>
        private string _filePath;
        /// <summary>
        /// 文件服务器路径
        /// </summary>
        private string _OutServicePath;
        /// <summary>
        /// 有源单据
        /// </summary>
        private string sourceBill = "";
        /// <summary>
        /// 目标单据
        /// </summary>
        private string targetBill = "";

        /// <summary>
        /// 扫描配置方案
        /// </summary>
        private long scanConfigId=0;
        /// <summary>
        /// 反写
        /// </summary>
        private bool isCheck = false;
        /// <summary>
        /// BeforeF7Select
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            // Only two lookups are intercepted; any other field keeps the default F7 behaviour.
            switch (e.FieldKey.ToUpperInvariant())
            {
                case "FSCANCONFIG":
                    // Cancelling stops the standard lookup so that the custom scan configuration
                    // list in ShowScanForm opens instead.
                    e.Cancel = true;
                    ShowScanForm();
                    break;
                case "FSRCBILLNO":
                    if (sourceBill == null )
                    {
                        // The message depends on whether a configuration id has been stored yet;
                        // both branches return without opening a list.
                        if (scanConfigId==0)
                        {
                            this.View.ShowMessage(ResManager.LoadKDString("请先选择扫描配置！", "7b95e77d912e4679", "APP_ISVPAAC2016062210550", new object[0]));
                            return;
                        }
                        else
                        {
                            this.View.ShowMessage(ResManager.LoadKDString("请选择有源单的扫描配置！", "17980c8deddb4006", "APP_ISVPAAC2016062210550", new object[0]));
                            return;
                        }
                        
                    }
                    // The bill list shown is the source bill form of the last chosen
                    // configuration, so the form id comes from sourceBill rather than from the
                    // field metadata.
                    var BillForm = sourceBill;
                    ShowSelectBillForm(BillForm);
                    break;
                default:
                    break;
            }
        }

        public override void ButtonClick(ButtonClickEventArgs e)
        {
            base.ButtonClick(e);
            // Keys are compared upper-cased, so button keys match whatever their case in the form
            // metadata.
            switch (e.Key.ToUpper())
            {
                case "FIMPORTDATA":
                    // ImportData reads whichever file _filePath points to at the moment of the
                    // click.
                    ImportData();
                    break;
                case "FDOWNLOADTEMPLATE":
                    // Builds a fresh template and opens a download for it; this also overwrites
                    // _filePath, so the file ImportData reads is the path set last, by this call
                    // or by an upload.
                    GetTemplateFile();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 自定义事件
        /// </summary>
        /// <param name="e"></param>
        public override void CustomEvents(CustomEventsArgs e)
        {
            // Only events from the upload control FFileUpdate are handled here; every event still
            // reaches the base handler at the end.
            if (StringUtils.EqualsIgnoreCase(e.Key, "FFileUpdate"))
            {
                //回传
                this.View.GetControl("FFileUpdate").SetCustomPropertyValue("NeedCallback", true);
                this.View.GetControl("FFileUpdate").SetCustomPropertyValue("IsRequesting", false);
                // FILECHANGED fires when the uploaded file list changes; its arguments carry the
                // new list as JSON under NewValue.
                if (StringUtils.EqualsIgnoreCase(e.EventName.ToUpper(), "FILECHANGED"))
                {
                    // 同步解析

                    JSONObject sendObj = KDObjectConverter.DeserializeObject<JSONObject>(e.EventArgs);
                    if (sendObj != null)
                    {
                        // NewValue holds an array of uploaded file entries; only the first entry's
                        // ServerFileName is used, so any extra files are ignored.
                        JSONArray files = new JSONArray(sendObj["NewValue"].ToString());
                        if (files.Count > 0)
                        {
                            string fileName = (files[0] as Dictionary<string, object>)["ServerFileName"].ToString();
                            // CheckFile throws on a wrong extension before _filePath is set, so
                            // the previous path and the import button state stay as they were.
                            CheckFile(fileName);
                            // This physical path is what ImportData later opens, and the import
                            // button is enabled only once such a path exists.
                            _filePath = GetFilePath(fileName);
                            this.View.GetControl("FIMPORTDATA").Enabled = true;
                        }
                        else
                        {
                            // An empty list, as when the file is removed, disables import, while
                            // _filePath keeps its old value.
                            this.View.GetControl("FIMPORTDATA").Enabled = false;
                        }
                    }

                }
            }
            base.CustomEvents(e);

        }

        /// <summary>
        /// 选择扫描配置方案
        /// </summary>
        private void ShowScanForm()
        {
            // Opens the UN_SCAN list as a single-select lookup; the callback copies the chosen row
            // into the model and into the fields the rest of the form depends on.
            var listShowParameter = new ListShowParameter();

            var filterParameter = new ListRegularFilterParameter();   
            listShowParameter.IsLookUp = true;
            listShowParameter.ListType = Convert.ToInt32(BOSEnums.Enu_ListType.SelBill);
            listShowParameter.IsShowUsed = false;
            listShowParameter.IsShowApproved = true;
            listShowParameter.ParentPageId = View.PageId;
            listShowParameter.MultiSelect = false;
            listShowParameter.FormId = "UN_SCAN";
            View.ShowForm(listShowParameter, result =>
            {
                // ReturnData is handled only when it is a selected-row collection, so closing the
                // list without a choice leaves every field unchanged.
                object obj = result.ReturnData;
                if (obj is ListSelectedRowCollection)
                {
                     var rows = obj as ListSelectedRowCollection;
                    if (rows != null && !rows.IsEmpty())
                    {
                         var item = ((DynamicObjectDataRow)rows[0].DataRow).DynamicObject;
                        this.Model.SetValue("FScanConfig", item["FNAME"]);
                        this.Model.SetValue("FScanConfigId", item["FID"]);
                        // scanConfigId is what GenerateTemplateFile and AssemblyData later use to
                        // reload the configuration and its entries.
                        scanConfigId = Convert.ToInt64(item["FID"]);
                        // sourceBill and targetBill are form ids read from the configuration; when
                        // they are equal the configuration has no separate source bill form.
                        sourceBill = item["FSOURCEEBILL_Id"].ToString();
                        targetBill = Convert.ToString(item["FTARGETBILL_Id"]);
                        // FCHECK is parsed through its string form, so it must read as true or
                        // false or Convert.ToBoolean throws.
                        isCheck = Convert.ToBoolean(item["FCHECK"].ToString());
                        // Clearing the source bill number keeps a bill picked under a previous
                        // configuration from carrying over.
                        this.View.Model.SetValue("FSrcBillNo", null);
                        // The source bill field is disabled only when source and target forms
                        // match, FCHECK is off and the target is neither counting form; ImportData
                        // uses the same test to decide when a source bill number is required.
                        if (sourceBill.Equals(targetBill) && !isCheck && !StringUtils.EqualsIgnoreCase(targetBill, "STK_StockCountInput")&& !StringUtils.EqualsIgnoreCase(targetBill, "FA_CountingReport"))  //到货单直接判断源单是否存在
                        {
                            this.View.GetControl("FSrcBillNo").Enabled = false;
                        }
                        else
                        {
                            this.View.GetControl("FSrcBillNo").Enabled = true;
                        }
                    }
                }
            });
        }


        /// <summary>
        /// 选择单据
        /// </summary>
        private void ShowSelectBillForm(string formId)
        {
            var listShowParameter = new ListShowParameter();

            var filterParameter = new ListRegularFilterParameter();
            // The selectable bills depend on the configuration: the two counting forms list
            // FDOCUMENTSTATUS A, D and Z, a configuration with FCHECK lists A and D, and all
            // others list only C.
            if (StringUtils.EqualsIgnoreCase(formId, "STK_StockCountInput")|| StringUtils.EqualsIgnoreCase(formId, "FA_CountingReport"))
                filterParameter.Filter = "FDOCUMENTSTATUS='A' OR FDOCUMENTSTATUS='D' OR FDOCUMENTSTATUS='Z'"; //单据列表过滤
            else if (isCheck)
            {
                filterParameter.Filter = "FDOCUMENTSTATUS='A' OR FDOCUMENTSTATUS='D'"; //单据列表过滤
            }
            else
            {
                filterParameter.Filter = "FDOCUMENTSTATUS='C' "; //单据列表过滤
            }
            listShowParameter.ListFilterParameter = filterParameter;
            listShowParameter.IsLookUp = true;
            // Unlike the configuration list, this lookup uses the base list type and shows used
            // records.
            listShowParameter.ListType = Convert.ToInt32(BOSEnums.Enu_ListType.BaseList);
            listShowParameter.IsShowUsed = true;
            listShowParameter.IsShowApproved = false;
            listShowParameter.ParentPageId = View.PageId;
            listShowParameter.MultiSelect = false;
            listShowParameter.FormId = formId;
            View.ShowForm(listShowParameter, result =>
            {
                object obj = result.ReturnData;
                if (obj is ListSelectedRowCollection)
                {
                    ListSelectedRowCollection rows = obj as ListSelectedRowCollection;
                    if (rows != null && !rows.IsEmpty())
                    {
                        DynamicObject item = ((DynamicObjectDataRow)rows[0].DataRow).DynamicObject;
                        // Only the bill number is kept; AssemblyXML sends it as FBILLCODE and
                        // ImportData passes it as the source bill number of the job.
                        this.Model.SetValue("FSrcBillNo", item["FBILLNO"]);
                    }
                }
            });
        }


        #region 模板文件

        /// <summary>
        /// 生成模板文件
        /// </summary>
        private void GetTemplateFile()
        {
            // The configuration name in the model is checked first; an empty name stops the
            // download before any file work.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(Convert.ToString(this.View.Model.GetValue("FScanConfig"))))
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("请先选择对应的扫描配置！", "47c323a5bf1843a8", "APP_ISVPAAC2016062210550", new object[0]));
                return;
            }
                if (scanConfigId==0)
                {
                this.View.ShowMessage(ResManager.LoadKDString("请先选择对应的扫描配置！", "47c323a5bf1843a8", "APP_ISVPAAC2016062210550", new object[0]));
                }
            // Templates are refused for FA_CountingReport; ImportData refuses the same form.
            if (targetBill.Equals("FA_CountingReport"))
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("暂不支持固定资产盘点！", "352362a666fb495f", "APP_ISVPAAC2016062210550", new object[0]));
                return;
            }
            // InitPath gives a new file name on every call, so _filePath normally points to a file
            // that does not exist yet and a template is generated.
            InitPath();
            bool isOk = true;
            var filePath = this._filePath;
            if (File.Exists(filePath) == false)
            {
                // A failed generation returns false and no download is offered.
                isOk = this.GenerateTemplateFile();
            }
            if (isOk)
            {
                this.DownLoadFile(this._OutServicePath);
            }
        }

        /// <summary>
        /// 初始化文件路径
        /// </summary>
        private void InitPath()
        {
            // Milliseconds since the Unix epoch make each template name unique per request;
            // TotalMilliseconds is a double and can carry a fractional part into the name.
            var timeSpan = DateTime.Now.ToUniversalTime() - new DateTime(1970, 1, 1);
            // The user's locale id is part of the name, giving the form
            // BD_AsyncScanBillDataImport_<LCID>_<milliseconds>.xls.
            string fileName = string.Format("{0}_{1}_{2}.xls", "BD_AsyncScanBillDataImport", View.Context.UserLocale.LCID, timeSpan.TotalMilliseconds);
            fileName = PathUtils.GetValidFileName(fileName);
            CheckFile(fileName);
            // The directory must exist before EndExport writes into it.
            InitDirectioy(); // 初始化目录
            // The physical path is where the template is written; the server path is the URL later
            // handed to the download form.
            this._filePath = PathUtils.GetPhysicalPath(KeyConst.IMPORTTEMPLATE_PATH, fileName);
            this._OutServicePath = PathUtils.GetServerPath(KeyConst.IMPORTTEMPLATE_PATH, fileName);
        }

        /// <summary>
        /// 初始化目录
        /// </summary>
        private void InitDirectioy()
        {
            // The app-relative virtual path is resolved with MapPath, so this depends on a current
            // HTTP request being present.
            var servers = "~" + PathUtils.GetServerPath(KeyConst.IMPORTTEMPLATE_PATH);
            string path = HttpContext.Current.Server.MapPath(servers);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        /// 生成模板Excel
        /// </summary>
        /// <returns>
        /// true-成功，false-失败
        /// </returns>
        private bool GenerateTemplateFile()
        {
             // Reloads the configuration by id; its ScanConfigurationEntry rows decide which
             // columns the template has.
             var scanConfig = BarCodeCommonServiceHelper.LoadBillData(this.Context, "UN_SCAN", Convert.ToInt32(scanConfigId)).FirstOrDefault();
            var dyEntry = scanConfig["ScanConfigurationEntry"] as DynamicObjectCollection;
             // Entries are ordered by UNIndex; AssemblyData sorts the same way, and that shared
             // order is what keeps template columns and import parsing aligned.
             var scanConfigDynamic = from p in dyEntry orderby p["UNIndex"] select p;
            // 按预设显示设置的顺序对集合排序
            var dyEntryList = scanConfigDynamic.ToList<DynamicObject>();
            // The target form's metadata supplies the field objects used for captions and for type
            // checks.
            var form = (FormMetadata)MetaDataServiceHelper.Load(this.Context, Convert.ToString(targetBill), true);
            List<Field> fieldList = form.BusinessInfo.GetFieldList();//获取单据所有字段

            // 输出文件，第一行为字段key
            var output = string.Empty;
            var ds = new DataSet();
            DataTable dt = new DataTable();
            // Column 0 is the barcode, which is why AssemblyData reads the barcode from index 0
            // and starts the other fields at 1.
            dt.Columns.Add("FBarCode");
            var dataList = new List<string>() { };
            var captionList = new List<string>() { };
            for (int i = 0; i < dyEntryList.Count; i++)
            {
                // Disabled entries get no column.
                if (Convert.ToBoolean(dyEntryList[i]["FIsEnable"]))
                {
                    var strWhere = "FBILLFORMID=@FBillFormId AND FFIELDKEY=@FFieldKey";
                    QueryBuilderParemeter para = new QueryBuilderParemeter()
                    {
                        FormId = "BD_BarCodeItem",
                        SelectItems = SelectorItemInfo.CreateItems("FBARCODEFIELDKEY"),
                        FilterClauseWihtKey = strWhere
                    };
                    var sqlParams = new List<SqlParam>()
                    {
                        new SqlParam("@FBillFormId", KDDbType.String, Convert.ToString(targetBill)),
                        new SqlParam("@FFieldKey", KDDbType.String, Convert.ToString(dyEntryList[i]["FFIELDKEY"]))
                    };
                    // An entry gets a column only if BD_BarCodeItem has a binding row for the
                    // target form and this field key; entries without one are skipped here and in
                    // AssemblyData alike.
                    var barCodeItem = QueryServiceHelper.GetDynamicObjectCollection(Context, para, sqlParams).FirstOrDefault();
                    if (barCodeItem != null)
                    {
                        var FBARCODEFIELDKEY = Convert.ToString(barCodeItem["FBARCODEFIELDKEY"]);//获取该字段绑定到的字段KEY  
                        var field = fieldList.FirstOrDefault(p => p.Key == Convert.ToString(dyEntryList[i]["FFIELDKEY"]));
                        // Bill number fields and material base data fields get no column;
                        // AssemblyData mirrors this by undoing its column step for material fields
                        // in the body branch and by reading no cell for bill number fields in the
                        // header branch.
                        if (field is BillNoField)
                            continue;//BillNoField
                        else if (field is BaseDataField && StringUtils.EqualsIgnoreCase((field as BaseDataField).LookUpObject.FormId, "BD_MATERIAL"))
                            continue;//导入模版中，之前是如果获取到的物料和产品的字段同时存在时。只显示产品字段，不允许显示物料字段引入
                        // The DataTable column name is the field key, and the key and caption
                        // lists grow in step with the columns.
                        dt.Columns.Add(field.Key);
                        dataList.Add(field.Key);
                        captionList.Add((string)field.Name);
                    }
                }

            }

            // Two rows are written, keys first and captions second; ImportData needs more than two
            // rows and AssemblyData starts at index 2, so on import these two rows act as headers.
            var keyRow = dt.NewRow();
            var captionRow = dt.NewRow();
            keyRow["FBarCode"] = "FBarCode";
            captionRow["FBarCode"] = ResManager.LoadKDString("条码", "00fd8b0c32f14a25", "APP_ISVPAAC2016062210550", new object[0]);
            // dataList and captionList were filled together, so index i pairs each key with its
            // caption.
            for (int i = 0; i < dataList.Count; i++)
            {
                var key = dataList[i];
                var caption = captionList[i];
                keyRow[key] = key;
                captionRow[key] = caption;
            }
            dt.Rows.Add(keyRow);
            dt.Rows.Add(captionRow);
            ds.Tables.Add(dt);
            if (ds.Tables.Count == 0)
            {
                this.View.ShowMessage(ResManager.LoadKDString("生成模板失败,该单据中字段均不能引入！", "d5daf71f3bbf4b92", "APP_ISVPAAC2016062210550", new object[0]));
                return false;
            }
            using (ExcelOperation excel = new ExcelOperation(this.View))
            {
                // EndExport writes the workbook to the physical path chosen in InitPath; the using
                // block disposes the exporter afterwards.
                excel.BeginExport();
                excel.ExportToFile(ds, output);
                excel.EndExport(this._filePath);
            }
            return true;
        }

        /// <summary>
        /// 显示下载表单
        /// </summary>
        /// <param name="url"></param>
        private void DownLoadFile(string url)
        {

            // Opens the download form inside the current container, passing the server path as its
            // url parameter.
            var formParam = new DynamicFormShowParameter()
            {
                FormId = "BOS_FileDownLoad"
            };
            formParam.OpenStyle.ShowType = ShowType.InContainer;
            formParam.CustomParams.Add("url", url);
            this.View.ShowForm(formParam);
        }


        /// <summary>
        /// 检查文件后缀
        /// </summary>
        /// <param name="fileName"></param>
        private void CheckFile(string fileName)
        {
            // The extension is tested only when the name splits into exactly two parts; for
            // example data.xlsx passes and data.txt throws.
            var paths = fileName.Split('.');
            if (paths.Length == 2)
                if (!StringUtils.EqualsIgnoreCase(paths[1], "xls") && !StringUtils.EqualsIgnoreCase(paths[1], "xlsx"))
                {
                    // The exception propagates to the caller, so the upload handling stops at this
                    // point.
                    throw new Exception(ResManager.LoadKDString("请选择正确的文件进行引入", "88b830fc09d94351", "APP_ISVPAAC2016062210550", new object[0]));
                }
        }

        /// <summary>
        /// 获取文件地址
        /// </summary>
        /// <param name="serverFileName"></param>
        /// <returns></returns>
        private string GetFilePath(string serverFileName)
        {
            // Uploaded files are resolved under the upload service folder by their server-side
            // name, not by the name the user chose.
            var directory = "FileUpLoadServices\\UploadFiles";
            return PathUtils.GetPhysicalPath(directory, serverFileName);
        }
        #endregion


        #region 引入
        /// <summary>
        /// 引入数据
        /// </summary>
        private void ImportData()
        {
            // Checks run in order: configuration chosen, target not FA_CountingReport, source bill
            // present when needed, file uploaded, file has data rows.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(Convert.ToString(this.View.Model.GetValue("FScanConfig"))))
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("请先选择对应的扫描配置！", "47c323a5bf1843a8", "APP_ISVPAAC2016062210550", new object[0]));
                return;
            }
            if (targetBill.Equals("FA_CountingReport"))
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("暂不支持固定资产盘点！", "352362a666fb495f", "APP_ISVPAAC2016062210550", new object[0]));
                return;
            }
            // A source bill number is required when source and target forms differ, when FCHECK is
            // on, or for STK_StockCountInput; this matches the test that enables FSrcBillNo in
            // ShowScanForm.
            if (!sourceBill.Equals(targetBill) || isCheck || targetBill.Equals("STK_StockCountInput"))
            {
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(Convert.ToString(this.View.Model.GetValue("FSrcBillNo"))))
                {
                    this.View.ShowErrMessage(ResManager.LoadKDString("请先选择源单！", "b967e63a9e5b4fe4", "APP_ISVPAAC2016062210550", new object[0]));
                    return;
                }
            }
            using (ExcelOperation excel = new ExcelOperation(this.View))
            {
                // _filePath is empty until an upload or a template download has set it.
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(this._filePath))
                {
                    this.View.ShowMessage(ResManager.LoadKDString("文档上传需要一会儿，请稍后再引入数据！", "63f72103ba9e4edf", "APP_ISVPAAC2016062210550", new object[0]));
                    return;
                }
                DataSet ds = excel.ReadFromFile(this._filePath);
                // More than two rows means at least one data row below the key and caption rows;
                // this check looks at every sheet, but only the first table is parsed below.
                var existsRow = ds.Tables.Cast<DataTable>().Any(p => p.Rows.Count > 2);
                if (!existsRow)
                {
                    this.View.ShowErrMessage(ResManager.LoadKDString("引入数据为空!", "41d464ebb4ab455e", "APP_ISVPAAC2016062210550", new object[0]));
                    return;
                }
                Context ctx = this.View.Context;
                // The GUID identifies this import job and is embedded in the serialized arguments.
                string strGUID = System.Guid.NewGuid().ToString();
                Dictionary<string, string> headData;
                // AssemblyData merges the rows and returns header values through headData, which
                // AssemblyXML adds to the parent properties.
                List<Dictionary<string, object>> list = AssemblyData(ctx, strGUID, ds.Tables[0],out headData);
                string XML = AssemblyXML(ctx, strGUID, list, headData).ToString();
                // The digest is taken over the exact serialized text that is stored with the job.
                string MD5 = BarCodeCommonServiceHelper.GetMD5(base.Context, XML);
                string FFLAG = string.Empty;
                // FFLAG tells the stored job how to treat the data: FCHECK gives StockBill, equal
                // forms give Inventroy for STK_StockCountInput and NoSource otherwise, and
                // differing forms give Source.
                if (isCheck)
                {
                    FFLAG = "StockBill";
                }
                else if(targetBill.Equals(sourceBill))
                {
                    if (targetBill.Equals("STK_StockCountInput"))
                        FFLAG = "Inventroy";
                    else
                       FFLAG = "NoSource";   //盘点表和无源单的单据
                }
                else if(!targetBill.Equals(sourceBill))
                {
                    FFLAG = "Source";
                } 
                string FSRCBILLNO = string.Empty;
                // An empty source bill number is sent as an empty string rather than null.
                if (!this.View.Model.GetValue("FSrcBillNo").IsNullOrEmpty())
                {
                    FSRCBILLNO = Convert.ToString(this.View.Model.GetValue("FSrcBillNo"));
                }
                // The whole context is serialized and stored with the job data.
                var CtxJson = KDObjectConverter.SerializeObject(ctx);
                // Stores the job with its flag, context, data, source bill, digest and GUID, and
                // returns the new record id used to load it below.
                long id = BarCodeAsyncServiceHelper.SetAsyncScanData(ctx, FFLAG, CtxJson, XML, FSRCBILLNO,MD5,strGUID, "3");
                
                var query = new object[] { id };
                // The job record is loaded back through BD_AsyncBillScanData metadata so its Id
                // and Status can be checked.
                DynamicObjectType dynamicFormType = ((FormMetadata)MetaDataServiceHelper.Load(ctx, "BD_AsyncBillScanData", true)).BusinessInfo.GetDynamicObjectType();
                DynamicObject[] LoadData = BusinessDataServiceHelper.Load(ctx, query, dynamicFormType);
                List<DynamicObject> dyList = new List<DynamicObject>() { };
                foreach (var item in LoadData)
                {
                    if (item != null)
                    {
                        var Id  = Convert.ToInt64(item["Id"]);
                        var Status = Convert.ToString(item["Status"]);
                        // Only records in status -1 or 0 are reset to 0 and queued; a record in
                        // any other status is loaded but not started.
                        if (Status.Equals("-1") || Status.Equals("0"))
                        {                          
                            BarCodeAsyncServiceHelper.UpdateAsyncScanDataStatusById(ctx, Id, 0);
                            dyList.Add(item);
                        }
                    }
                }
                // RunAsync receives only the queued records; the completion message and closing of
                // the form follow whether or not any were queued.
                BarCodeAsyncServiceHelper.RunAsync(ctx, dyList);
                this.View.ShowMessage(ResManager.LoadKDString("本次导入数据完毕！", "5ddd8503b83c4a20", "APP_ISVPAAC2016062210550", new object[0]));
                this.View.Close();
            }
        }


        /// <summary>
        /// 组装数据
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="strGUID">异步任务ID</param>
        /// <param name="dt">被解析的Excel数据</param>
        /// <returns></returns>
        public List<Dictionary<string, object>> AssemblyData(Context ctx, string strGUID, System.Data.DataTable dt, out Dictionary<string, string> headData)
        {
            // Builds one dictionary per distinct combination of body field values, each holding
            // the values of its first row plus a map of barcodes to quantities, while headData
            // collects header values that must agree across all rows.
            string fieldValue = string.Empty;
            var scanConfig = BarCodeCommonServiceHelper.LoadBillData(this.Context, "UN_SCAN", Convert.ToInt32(scanConfigId)).FirstOrDefault();
            var dyEntry = scanConfig["ScanConfigurationEntry"] as DynamicObjectCollection;
            // The configuration is reloaded and sorted by UNIndex as in GenerateTemplateFile, so
            // the column counter below meets fields in template order.
            var scanConfigDynamic = from p in dyEntry orderby p["UNIndex"] select p;
            // 按预设显示设置的顺序对集合排序
            var dyEntryList = scanConfigDynamic.ToList<DynamicObject>();


            // 获取当前目标单据的新增数量字段，从数据表取出的字段数据取值需要更具此字段类型取出方式
            var dyBd_BarCodeEntry = BarCodeCommonServiceHelper.LoadBillData(ctx, "BD_BarCodeItem", 19).FirstOrDefault();
            var dySubEntry = dyBd_BarCodeEntry["BD_BARCODEITEMENTRY"] as DynamicObjectCollection;
            // The first entry whose BILLFORMID_ID equals targetBill supplies createQtyKey, the
            // quantity field whose values go into the barcode map instead of the row values.
            var createQty = dySubEntry.Where(p => StringUtils.EqualsIgnoreCase(Convert.ToString(p["BILLFORMID_ID"]), targetBill)).FirstOrDefault();
            var createQtyKey = Convert.ToString(createQty["FieldKey"]);

            //表头模版字段
            var form = (FormMetadata)MetaDataServiceHelper.Load(this.Context, Convert.ToString(targetBill), true);
            List<Field> fieldList = form.BusinessInfo.GetFieldList();//获取单据所有字段
            var createQtyFidld = fieldList.FirstOrDefault(p => p.Key == Convert.ToString(createQtyKey));
            // The entity owning the quantity field defines the body: fields whose property sits on
            // it are row values, and every other field is handled as a header value.
            var createQtyEntity = createQtyFidld.Entity;

            //条码生单，存储条码和扩展属性字段
            List<string> unResultNumber = new List<string>();

            //导入合并整理出来的数据集合（根据FID和FEntryID进行合并，存储条码和扩展属性字段）
            var dictionaryList = new Dictionary<string, Dictionary<string, object>>();
            headData = new Dictionary<string, string>();
            // Rows 0 and 1 are the key and caption rows written by the template, so parsing starts
            // at index 2.
            for (int row = 2; row < dt.Rows.Count; row++)
            {
                DataRow dataRow = dt.Rows[row];
                var fieldValues = new Dictionary<string, object>();
                #region 解析表体行
                // col is the next cell to read; it must advance exactly once per field that has a
                // template column, or every later value lands in the wrong field.
                int col = 1;
                var barCode = dataRow[0].ToString();  // 获取条码

                // Rows with an empty barcode cell are skipped entirely, including their header
                // values.
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(barCode))
                {
                    #region 遍历获标准体中取UN_SCANdata中有的字段进行赋值
                    // 获取除条码行之外的所有数据
                    var FIDKEY = string.Empty;//根据该key  主要是为了获取条码中的主键  合并整理相同单据中的行
                    // FentryQtyKey holds this row's value for the configured quantity field and
                    // stays 0 when that field has no column.
                    var FentryQtyKey = (decimal)0; //某个条码获取的数据
                    for (int i = 0; i < dyEntryList.Count; i++)
                    {
                        if (Convert.ToBoolean(dyEntryList[i]["FIsEnable"]))
                        {
                            var strWhere = "FBILLFORMID=@FBillFormId AND FFIELDKEY=@FFieldKey";


                            QueryBuilderParemeter para = new QueryBuilderParemeter()
                            {
                                FormId = "BD_BarCodeItem",
                                SelectItems = SelectorItemInfo.CreateItems("FBARCODEFIELDKEY"),
                                FilterClauseWihtKey = strWhere
                            };
                            var sqlParams = new List<SqlParam>()
                            {
                                new SqlParam("@FBillFormId", KDDbType.String, Convert.ToString(targetBill)),
                                new SqlParam("@FFieldKey", KDDbType.String, Convert.ToString(dyEntryList[i]["FFIELDKEY"]))
                            };
                            // Same binding lookup as in GenerateTemplateFile, so the entries
                            // handled here are the ones that got template columns.
                            var barCodeItem = QueryServiceHelper.GetDynamicObjectCollection(Context, para, sqlParams).FirstOrDefault();
                            if (barCodeItem != null)
                            {
                                #region 根据字段绑定到的字段KEY  获取目标单据对应的字段
                                var FBARCODEFIELDKEY = Convert.ToString(barCodeItem["FBARCODEFIELDKEY"]);//获取该字段绑定到的字段KEY  
                                var field = fieldList.FirstOrDefault(p => p.Key == Convert.ToString(dyEntryList[i]["FFIELDKEY"]));
                                #endregion
                                 // Membership in the quantity field's entity decides body versus
                                 // header handling.
                                 if (createQtyEntity.DynamicObjectType.Properties.Contains(field.PropertyName))   //标准表体
                                {
                                    #region 赋值
                                        // The cell is read before the type checks, so col moves on
                                        // even when the value is later dropped as empty.
                                        fieldValue = Convert.ToString(dataRow[col++]);
                                        if (field is BaseDataField || field is RelatedFlexGroupField || field is AssistantField)
                                        {
                                            if (field is BaseDataField && StringUtils.EqualsIgnoreCase((field as BaseDataField).LookUpObject.FormId, "BD_MATERIAL"))
                                            {
                                                // Material fields had no template column, so the
                                                // step just taken is undone.
                                                col--;
                                                continue;//导入模版中，之前是如果获取到的物料和产品的字段同时存在时。只显示产品字段，不允许显示物料字段引入
                                            }
                                            // Empty reference values are left out of the row and
                                            // are not added to FIDKEY either.
                                            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(fieldValue)) continue;
                                            if (field is LotField)
                                            {
                                                // Lot values are keyed with the _Text suffix and
                                                // other reference fields with _number;
                                                // Dictionary.Add throws if two enabled entries bind
                                                // to the same key.
                                                fieldValues.Add(FBARCODEFIELDKEY + "_Text", fieldValue);
                                            }
                                            else
                                            {
                                                fieldValues.Add(FBARCODEFIELDKEY + "_number", fieldValue);
                                            }
                                        }
                                        else if (field is QtyField)
                                        {
                                            if (!unResultNumber.Contains(FBARCODEFIELDKEY))
                                            {
                                                unResultNumber.Add(FBARCODEFIELDKEY);
                                            }
                                            decimal result = new decimal(0);
                                            // An empty quantity counts as 0; text that is not a
                                            // decimal in the current culture throws with the
                                            // barcode and field name, ending the whole import.
                                            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(fieldValue))
                                                fieldValue = "0";
                                            if (decimal.TryParse(fieldValue, out result))
                                            {
                                                // The configured quantity field goes to the barcode
                                                // map instead of the row values; a cell of 5 sets
                                                // FentryQtyKey to 5.
                                                if (StringUtils.EqualsIgnoreCase(createQtyKey, field.Key))//解析到的数据就是新增或者是差异数量
                                                {
                                                    FentryQtyKey = result;
                                                }
                                                else
                                                    fieldValues.Add(FBARCODEFIELDKEY, result);
                                            }
                                            else
                                            {
                                                throw new Exception(string.Format(ResManager.LoadKDString("条码【{0}】，数量字段【{1}】不是合法数字！", "a096b609f39a4b7e", "APP_ISVPAAC2016062210550", new object[0]), barCode, field.Name));
                                            }
                                            // Skipping here keeps the configured quantity out of
                                            // FIDKEY, so rows that differ only in that quantity
                                            // still merge.
                                            if (StringUtils.EqualsIgnoreCase(createQtyKey, field.Key))
                                                continue;
                                        }
                                        else if (field is DateField)
                                        {
                                            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(fieldValue)) continue;
                                            double oaDate;
                                            DateTime textDate;
                                            // Dates arrive as text or as spreadsheet serial
                                            // numbers: non-numeric text is rewritten as yyyy-MM-dd
                                            // HH:mm:ss if it parses and kept as is if not, a
                                            // serial with a dot keeps its time (45000.5 ends in
                                            // 12:00:00), and a whole serial gets 00:00:00.
                                            if (!Double.TryParse(fieldValue, out oaDate))
                                            {
                                                if (DateTime.TryParse(fieldValue, out textDate))
                                                    fieldValue = textDate.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.DateTimeFormatInfo.InvariantInfo);
                                            }
                                            else if (fieldValue.Contains("."))
                                            {
                                                DateTime dateTime = DateTime.FromOADate(oaDate);
                                                fieldValue = dateTime.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.DateTimeFormatInfo.InvariantInfo);
                                            }
                                            else
                                            {

                                                fieldValue = DateTime.FromOADate(oaDate).ToString("yyyy-MM-dd 00:00:00");
                                            }
                                            fieldValues.Add(FBARCODEFIELDKEY, fieldValue);
                                        }
                                        else
                                        {
                                            // Any other field type is stored as its raw text under
                                            // the bound key.
                                            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(fieldValue)) continue;
                                            fieldValues.Add(FBARCODEFIELDKEY, fieldValue);
                                        }
                                    // Non-empty row values, including quantities other than the
                                    // configured one, are concatenated in column order to form the
                                    // merge key; values M1 and L1 give M1L1.
                                    FIDKEY += Convert.ToString(fieldValue);

                                     #endregion
                                }
                                else
                                {
                                    #region BillNoField
                                    // Bill number fields have no template column, so no cell is
                                    // read for them.
                                    if (!(field is BillNoField))
                                    {
                                        fieldValue = Convert.ToString(dataRow[col++]);
                                        if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(fieldValue))
                                        {
                                            // The first non-empty value of a header field is kept;
                                            // a later row with a different value throws, so 100
                                            // followed by 101 for the same field stops the import,
                                            // while empty cells are ignored.
                                            if (headData.ContainsKey(FBARCODEFIELDKEY))
                                            {
                                                string Value = headData[FBARCODEFIELDKEY];
                                                if (!Value.Equals(fieldValue))
                                                {
                                                    throw new Exception(string.Format(ResManager.LoadKDString("单据头字段【{0}】值不一致，请检查!", "7469f1fd25d9488c", "APP_ISVPAAC2016062210550", new object[0]), field.Name));
                                                }
                                            }
                                            else
                                            {
                                                headData.Add(FBARCODEFIELDKEY, fieldValue);
                                            }
                                        }
                                    }
                                    #endregion
                                }

                            }
                        }
                    }
                    #endregion

                    #region 整理相同单据中的行

                    // Rows with the same FIDKEY share one entry and only its barcode map grows, so
                    // their other values come from the first such row; two rows for barcode A with
                    // quantities 5 and 3 give A with [5, 3].
                    if (dictionaryList.ContainsKey(FIDKEY))
                    {
                        var field = dictionaryList[FIDKEY];
                        var array = field["barcode"] as Dictionary<string, List<decimal>>;
                        // A repeated barcode keeps every quantity as a separate item instead of
                        // summing them.
                        if (array.ContainsKey(barCode))
                        {
                            var arrayList = array[barCode];
                            arrayList.Add(FentryQtyKey);
                        }
                        else
                        {
                            var arrayList = new List<decimal>();
                            arrayList.Add(FentryQtyKey);
                            array.Add(barCode, arrayList);
                        }
                    }
                    else
                    {
                        // A new key starts a fresh barcode map holding this row's barcode and
                        // quantity, stored in the row values under barcode.
                        var FnewData = new Dictionary<string, List<decimal>>();
                        if (FnewData.ContainsKey(barCode))
                        {
                            var arrayList = FnewData[barCode];
                            arrayList.Add(FentryQtyKey);
                        }
                        else
                        {
                            var arrayList = new List<decimal>();
                            arrayList.Add(FentryQtyKey);
                            FnewData.Add(barCode, arrayList);
                        }
                        fieldValues.Add("barcode", FnewData);
                        // When a row has no body values the key is empty, so all such rows merge
                        // into one entry.
                        dictionaryList.Add(FIDKEY, fieldValues);
                    }
                    #endregion

                }
                #endregion
            }
            // Only the merged entries are returned; header values reach the caller through the out
            // parameter.
            return dictionaryList.Values.ToList<Dictionary<string, object>>();
        }
        /// <summary>
        /// 转化为存储条码时解析到的表格数据
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="strGUID">异步任务ID</param>
        /// <param name="datas">被组装的数据</param>
        /// <param name="headData">解析到的表头数据 存储以根据此字段进行查找 此处添加了条码生单添加了【上传数据条码生单】表头字段</param>
        /// <returns></returns>
        public string AssemblyXML(Context ctx, string strGUID, List<Dictionary<string, object>> datas, Dictionary<string, string> headData)
        {
            // The result is JSON text from JsonConvert; with no entries the initial value is
            // returned unchanged.
            string Xml = string.Empty;
            if (datas.Count > 0)
            {
                //构造存储的参数对象
                CreateBillImportArgs args = new CreateBillImportArgs();
                // The solution id comes from the model's FScanConfigId, which is set together with
                // the configuration choice.
                args._DefaultSolutionId = Convert.ToInt64(View.Model.GetValue("FScanConfigId"));
                args._Guid = strGUID;
                args._Info = new CreateBillImportArgs.CreateBillInfo();
                //封装表头
                args._Info.ParentProperties = new JObject();
                // 来源单据单号
                var FBILLCODE = Convert.ToString(this.View.Model.GetValue("FSrcBillNo"));
                // FBILLCODE carries the chosen source bill number, which is empty when no source
                // bill was selected.
                args._Info.ParentProperties.Add(new JProperty("FBILLCODE", FBILLCODE));
                //来源单据其他扩展属性，根据生成单据的xml需要添加扩展属性
                foreach (string key in headData.Keys)
                {
                    // Header values from the sheet are added next to FBILLCODE; JObject.Add throws
                    // if a header key repeats a property already added.
                    args._Info.ParentProperties.Add(new JProperty(key, headData[key]));
                }

                //封装表格
                args._Info.EntryProperties = new JArray();
                foreach (var rowDic in datas)
                {
                    // Each merged entry becomes one JSON object holding its row values and a
                    // barcodeList.
                    var entry = new JObject();
                    foreach (string key in rowDic.Keys)
                    {     //  存储条码和扩展属性字段
                        if (StringUtils.EqualsIgnoreCase(key, "barcode"))//条码
                        {
                            //barcodeList，是一个value：barcode,barcodeQ数组的数据格式，用于保存此条码和数量的
                            var arrayData = new JArray();
                            // The barcode map is flattened to one object per quantity, so A with
                            // [5, 3] becomes [{value: A, barcodeQ: 5}, {value: A, barcodeQ: 3}].
                            var dicArray = rowDic[key] as Dictionary<string, List<decimal>>;//持久化，条码，【数量】
                            foreach (var pair in dicArray.Keys)
                            {
                                var values = dicArray[pair];
                                foreach (decimal value in values)
                                {
                                    var obj = new JObject();
                                    obj.Add(new JProperty("value", pair.ToString()));
                                    obj.Add(new JProperty("barcodeQ", value));
                                    arrayData.Add(obj);
                                }
                            }
                            entry.Add(new JProperty("barcodeList", arrayData));
                        }
                        else
                            entry.Add(new JProperty(key, rowDic[key]));
                    }
                    args._Info.EntryProperties.Add(entry);
                }
                // This serialized argument object is what ImportData hashes and stores as the job
                // data.
                Xml = JsonConvert.SerializeObject(args);
            }
            return Xml;
        }

        #endregion
    }
}
