/*
 * Drives a barcode entry form whose grid rows are filled by scanning, generated from a barcode
 * rule, saved to a barcode pool, or sent to print and preview with note templates. Scans enter
 * through BeforeUpdateValue into AnalyseBarCode, which explains the code, binds one grid row and
 * records the barcode's row in barcodeAndRowMapping. Generation splits the ticked rows into
 * batches of 1000 for the rule service, and SetBarCodeValue appends one row per returned barcode,
 * using createBatchOffset to find each batch's source rows. Printing fills printDatas, expands it
 * into newPrintDatas with one entry per printed copy, and each OnPrepareNotePrintData call takes
 * the next entry through currPrintIndex. OnAfterPrint then records print counts and resets that
 * state. Saving writes the ticked rows to the pool under the per-load GUID in pkvalue and opens
 * the pool list filtered by it.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.App.Core;
using Kingdee.K3.BD.BarCode.App.Core.BarCodeItem;
using Kingdee.K3.BD.BarCode.Core;
using Kingdee.K3.BD.BarCode.Core.DataModel.Service;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 自定义条码打印表单插件
    /// </summary>
    [Description("自定义条码打印表单插件")]
    [HotUpdate]
    public class BarCodePrintDefined : AbstractDynamicFormPlugIn
    {
        /// <summary>
        /// 条码与行数的映射关系
        /// </summary>
        private Dictionary<string, int> barcodeAndRowMapping = new Dictionary<string, int>();
        /// <summary>
        /// 扫描条码参数
        /// </summary>
        private BarCodeSysParamsModel barcodeSysParm;
        /// <summary>
        /// 默认扫描数量
        /// </summary>
        int defaultScanNumber = 1;
        /// <summary>
        /// 当前打印数据
        /// </summary>
        DynamicObject currPrintData;
        /// <summary>
        /// 当前打印数据索引
        /// </summary>
        int currPrintIndex;
        /// <summary>
        /// 当前打印数量
        /// </summary>
        int currPrintQty;
        /// <summary>
        /// 打印数据相关
        /// </summary>
        List<DynamicObject> printDatas = new List<DynamicObject>();
        /// <summary>
        /// 打印数据相关
        /// </summary>
        List<DynamicObject> newPrintDatas = new List<DynamicObject>();
        /// <summary>
        /// 条码模板列表
        /// </summary>
        private List<EnumItem> _noteTemplates;

        /// <summary>
        /// 打印动作类型
        /// </summary>
        string printOperationType = string.Empty;

        /// <summary>
        /// 单据条码id
        /// </summary>
        string pkvalue = string.Empty;

        /// <summary>
        /// 条码模板列表
        /// </summary>
        public List<EnumItem> NoteTemplates
        {
            // Loads the template list lazily and caches it in _noteTemplates, so the service calls
            // run once for the plugin's lifetime. A later change to the templates is not seen
            // until the form is reopened.
            get
            {
                if (_noteTemplates == null)
                {
                    // This local shadows the barcodeSysParm field, so reading the policy here
                    // leaves the field untouched. An empty form id is passed because the templates
                    // belong to this form and not to a source bill type.
                    BarCodeSysParamsModel barcodeSysParm = BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(this.Context, this.Context.CurrentOrganizationInfo.ID, "");
                    // Policy "1" tries the templates assigned to the current organization first.
                    // It falls back to the general list for the form when that lookup returns null
                    // or an empty list.
                    if (barcodeSysParm.FTemplatePolicyType.Equals("1"))
                    {
                        _noteTemplates = BarCodeCommonServiceHelper.GetValidNoteTemplatesByBillIdDefine_Org(this.View.Context, "BD_BarCodePrintDefined");
                        if (_noteTemplates == null || _noteTemplates.Count == 0)
                        {
                            _noteTemplates = BarCodeCommonServiceHelper.GetValidNoteTemplatesByBillId(this.View.Context, "BD_BarCodePrintDefined");
                        }
                    }
                    else
                    {
                        _noteTemplates = BarCodeCommonServiceHelper.GetValidNoteTemplatesByBillId(this.View.Context, "BD_BarCodePrintDefined");
                    }
                }
                // Callers test Count on the result, so the service helpers are relied on to return
                // a list in the non-org path.
                return this._noteTemplates;
            }
        }

        /// <summary>
        /// 重载插件的初始化方法,在这里可以得到界面的Context,IBillView,插件容器等对象
        /// </summary>
        /// <param name="e">事件对象</param>
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);

            // Row 0 of the header template combo. Its items are replaced only when at least one
            // template exists; otherwise the combo keeps the items defined on the form.
            ComboFieldEditor cfEditor = this.View.GetFieldEditor<ComboFieldEditor>("FBarCodeModelDefined", 0);
            if (this.NoteTemplates.Count > 0)
            {
                //设置条码模板下拉列表项
                cfEditor.SetComboItems(NoteTemplates);
            }

        }

        /// <summary>
        /// 绑定数据后事件
        /// </summary>
        /// <param name="e"></param>
        public override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            //加载页面获取功能默认打印机信息
            string defaultPrinter = GetDefaultPrinter();
            // The stored default printer is keyed by user, organization and client IP, the same
            // key SavePrintAddress writes. When nothing is found the printer field is left as
            // loaded.
            if (!string.IsNullOrEmpty(defaultPrinter))
            {
                this.View.Model.SetValue("FPrintAddress", defaultPrinter);
            }
            // A fresh 32-hex-digit GUID per form load, using .NET's "N" format without hyphens. It
            // is written as FPRINTID on every pool row this session saves, so
            // CreateSavingPrintBarCode can delete and rewrite only its own rows and
            // SavingPrintBarCode can filter the pool list to them.
            pkvalue = Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// F7引用之前触发此事件
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            base.BeforeF7Select(e);
            // Only the serial-number lookup is restricted. Every other F7 field opens with its
            // default filter.
            switch (e.FieldKey.ToUpperInvariant())
            {
                //序列号过滤
                case "FSERIALNO":
                    DynamicObject doMaterial = this.View.Model.GetValue("FMaterialId", e.Row) as DynamicObject;
                    if (doMaterial != null)
                    {
                        // The filter uses the material's master id rather than its
                        // organization-specific Id. Serial numbers are matched by the master
                        // record, so the filter works whichever organization's copy of the
                        // material sits on the row.
                        long msterId = Convert.ToInt64(doMaterial["msterID"]);
                        //过滤条件
                        string oqlFilter = " t0.FMATERIALID=" + msterId;

                        // An existing list filter is kept and the material condition is appended
                        // with AND. For example, a filter "A" becomes "A AND  t0.FMATERIALID=123".
                        if (string.IsNullOrEmpty(e.ListFilterParameter.Filter))
                        {
                            e.ListFilterParameter.Filter = oqlFilter;
                        }
                        else
                        {
                            e.ListFilterParameter.Filter += "" + " AND " + oqlFilter;
                        }
                    }
                    else
                    {
                        // Without a material on the row the lookup is cancelled, because an
                        // unfiltered serial list would mix every material.
                        this.View.ShowMessage(ResManager.LoadKDString("请先选择物料！", "e3b7436058a94a1a", "APP_ISVPAAC2016062210550"));
                        e.Cancel = true;
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 单据界面工具条菜单项单击事件
        /// </summary>
        /// <param name="e">事件对象</param>
        public override void BarItemClick(BarItemClickEventArgs e)
        {
            base.BarItemClick(e);
            // Toolbar keys are matched case-insensitively by upper-casing them. Print and preview
            // share one permission item, while generation and save-to-pool share another.
            switch (e.BarItemKey.ToUpperInvariant())
            {
                //打印
                case "TBPRINTBARCODE":
                    if (BarCodeCommon.CheckPermission(this.Context, "BD_BarCodePrintDefined", "570756a559fbbd"))
                    {
                        PrintBarCode("print");
                    }
                    else
                    {
                        this.View.ShowMessage(ResManager.LoadKDString("您没有打印条码权限！", "0011019000003088", SubSystemType.BASE));
                    }
                    break;
                //预览
                case "TBPREVIEWBARCODE":
                    if (BarCodeCommon.CheckPermission(this.Context, "BD_BarCodePrintDefined", "570756a559fbbd"))
                    {
                        PrintBarCode("preview");
                    }
                    else
                    {
                        this.View.ShowMessage(ResManager.LoadKDString("您没有预览条码权限！", "0011019000003089", SubSystemType.BASE));
                    }
                    break;
                //生成条码
                case "TBCREATEBARCODE":
                    if (BarCodeCommon.CheckPermission(this.Context, "BD_BarCodePrintDefined", "56e91e3b4348ec"))
                    {
                        // Wraps the whole bill in an ExtendedDataEntitySet so the entry rows can
                        // be handed to the rule service as ExtendedDataEntity objects.
                        ExtendedDataEntitySet extEntityDataSet = new ExtendedDataEntitySet();
                        extEntityDataSet.Parse(new DynamicObject[] { this.View.Model.DataObject }, this.View.Model.BusinessInfo);
                        // Only rows whose IsPrint checkbox is ticked take part. IsPrint is
                        // compared as the text "True", ignoring case.
                        ExtendedDataEntity[] detailExtDatas = extEntityDataSet.FindByEntityKey("FBarCodePrintDEntity").Where(p => Kingdee.BOS.Util.StringUtils.EqualsIgnoreCase(p.DataEntity["IsPrint"].ToString(), "True")).ToArray();
                        if (detailExtDatas.Count() < 1)
                        {
                            this.View.ShowWarnningMessage(ResManager.LoadKDString("请先录入选择明细行数据！", "0011019000003091", SubSystemType.BASE));
                            return;
                        }
                        //默认条码规则
                        DynamicObject barcodeRuleDefined = this.View.Model.GetValue("FBarCodeRuleDefined") as DynamicObject;
                        // A header default rule is required because every batch is generated with
                        // that single rule id, not with each row's own FBarCodeRule.
                        if (barcodeRuleDefined == null)
                        {
                            this.View.ShowWarnningMessage(ResManager.LoadKDString("请先录入默认条码规则！", "0011019000003092", SubSystemType.BASE));
                            return;
                        }
                        //一次性生成条码数量过多可能会造成系统错误，建议一次生成条码总数不要超过10000
                        int rowCount = detailExtDatas.Count();
                        // Totals CreateNumber over the ticked rows and treats a null as zero. For
                        // example, rows asking for 6000 and 4001 give 10001, so the request is
                        // refused before any barcode is created.
                        int maxCreateNumber = 0;
                        for (int i = 0; i < rowCount; i++)
                        {
                            DynamicObject objEntry = detailExtDatas[i].DataEntity;
                            int intCreateNumber = objEntry["CreateNumber"] != null ? Convert.ToInt32(objEntry["CreateNumber"]) : 0;
                            maxCreateNumber += intCreateNumber;
                        }
                        if (maxCreateNumber > 10000)
                        {
                            this.View.ShowWarnningMessage(ResManager.LoadKDString("一次性生成条码数量过多可能会造成系统错误，建议一次生成条码总数不要超过10000！", "0011019000003983", SubSystemType.BASE));
                            return;
                        }
                        // Resolves or saves the auxiliary-property combinations on every row
                        // before generation, so the rule service receives rows whose flex objects
                        // carry real ids.
                        SetAuxPropId(Context);
                        BarCodeCreateResult barcodeResult = new BarCodeCreateResult();
                        // intNum is the number of extra 1000-row batches. With 2500 ticked rows
                        // intNum is 2 and the loop runs i = 1..3. Batches 1 and 2 take rows 0-999
                        // and 1000-1999 through the full-batch branch, and batch 3 takes the last
                        // 500. With exactly 1000 rows intNum is 0, and the only pass uses the tail
                        // branch because 1000*1 < 1000 is false.
                        int intNum = (rowCount - 1) / 1000;
                        // Buffer reused for every full batch. The tail batch gets a new array
                        // sized to the rows left over, so the service never receives empty slots.
                        ExtendedDataEntity[] detailExtDatas2 = new ExtendedDataEntity[1000];
                        long ruleId = Convert.ToInt64(barcodeRuleDefined["Id"]);
                        EntryEntity entry = (EntryEntity)View.BusinessInfo.GetEntity("FBarCodePrintDEntity");
                        // The ticked rows and their Seq values are captured before any rows are
                        // appended. The final call to SetBarCodeValue uses these Seq values to
                        // delete the original request rows once all barcode rows exist.
                        DynamicObject[] dynamicObjectCollection = this.View.Model.GetEntityDataObject(entry).Where(p => Kingdee.BOS.Util.StringUtils.EqualsIgnoreCase(Convert.ToString(p["IsPrint"]), "True")).ToArray();
                        List<int> lSeqs = dynamicObjectCollection.Where(p => Kingdee.BOS.Util.StringUtils.EqualsIgnoreCase(Convert.ToString(p["IsPrint"]), "True")).Select(p => Convert.ToInt32(p["Seq"])).ToList();
                        for (int i = 1; i <= intNum + 1; i++)
                        {
                            // nDelete is true only on the last pass, so the original rows are
                            // removed once, after every batch has added its barcode rows.
                            bool nDelete = i == intNum + 1 ? true : false;
                            // Tells SetBarCodeValue which ticked row this batch starts at. For
                            // example, the second batch starts at offset 1000, so its first box
                            // group maps to ticked row 1000.
                            createBatchOffset = (i - 1) * 1000;
                            //一次生成条码数量大于1000,尚未完结,分次生成条码
                            if (1000 * i < rowCount)
                            {
                                // Copies exactly 1000 rows from this batch's start into the
                                // reusable buffer.
                                Array.ConstrainedCopy(detailExtDatas, (i - 1) * 1000, detailExtDatas2, 0, 1000);
                                barcodeResult = BarCodeCreateServiceHelper.BarCodeCreateByRule(Context, View.BusinessInfo, ruleId, detailExtDatas2);
                                //所有条码都没问题，则加入条码池
                                if (barcodeResult.AllDataRight)
                                {
                                    SetBarCodeValue(barcodeResult.CodeQtyDic, barcodeResult.BoxContrastNumbers, lSeqs, nDelete);
                                }
                                else
                                {
                                    // The first batch with any failing row stops the loop. Rows
                                    // appended by earlier successful batches stay in the grid, and
                                    // the original rows are not deleted because nDelete was never
                                    // reached.
                                    this.View.ShowErrMessage(barcodeResult.ErrInfo);
                                    return;
                                }
                                continue;
                            }
                            //一次生成条码数量小于1000,或者一次生成条码数量大于1000,且尾数已完结
                            detailExtDatas2 = new ExtendedDataEntity[rowCount - (i - 1) * 1000];
                            // Tail batch: rowCount - (i-1)*1000 rows. For example, with 2500 rows
                            // and i = 3 this copies 500 rows starting at index 2000.
                            Array.ConstrainedCopy(detailExtDatas, (i - 1) * 1000, detailExtDatas2, 0, rowCount - (i - 1) * 1000);
                            barcodeResult = BarCodeCreateServiceHelper.BarCodeCreateByRule(Context, View.BusinessInfo, ruleId, detailExtDatas2);
                            //所有条码都没问题，则加入条码池
                            if (barcodeResult.AllDataRight)
                            {
                                SetBarCodeValue(barcodeResult.CodeQtyDic, barcodeResult.BoxContrastNumbers, lSeqs, nDelete);
                            }
                            else
                            {
                                this.View.ShowErrMessage(barcodeResult.ErrInfo);
                                return;
                            }
                        }
                    }
                    else
                    {
                        this.View.ShowMessage(ResManager.LoadKDString("您没有生成条码权限！", "0011019000003090", SubSystemType.BASE));
                    }
                    break;
                //清空列表
                case "TBEMPTYTABLE":
                    // Clears the grid and the barcode-to-row map together, so a barcode scanned
                    // afterwards is treated as new rather than pointing at a row that no longer
                    // exists.
                    View.Model.DeleteEntryData("FBarCodePrintDEntity");
                    barcodeAndRowMapping.Clear();
                    break;

                case "TBBUTTONSAVING":
                    // Saving to the pool uses the generation permission. A user without it gets
                    // the print-permission message and the click is cancelled.
                    if (!BarCodeCommon.CheckPermission(this.Context, "BD_BarCodePrintDefined", "56e91e3b4348ec"))
                    {
                        e.Cancel = true;
                        this.View.ShowMessage(ResManager.LoadKDString("您没有打印条码权限！", "0011019000003088", SubSystemType.BASE));
                        return;
                    }
                    SavingPrintBarCode();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// For each RelatedFlexGroupField on the form and each entry row, a flex object with id 0
        /// gets its id resolved. The id of a matching stored combination is written into the
        /// object; when none exists the object itself is saved.
        /// </summary>
        private void SetAuxPropId(Context contxt)
        {
            var entityRows = this.View.Model.DataObject["BarCodePrintDEntity"] as DynamicObjectCollection;

            // Fields are picked by the runtime type name, so only fields whose type is exactly
            // RelatedFlexGroupField qualify.
            var relatedGroupFields = this.View.BusinessInfo.GetFieldList().Where(p => p.GetType().Name.Equals("RelatedFlexGroupField")).ToList();
            if (relatedGroupFields != null && relatedGroupFields.Count > 0 && entityRows != null && entityRows.Count > 0)
            {
                foreach (var field in relatedGroupFields)
                {
                    var groupField = this.View.BusinessInfo.GetField(field.Key);
                    if (groupField != null)
                    {
                        var propName = this.View.BusinessInfo.GetField(field.Key).PropertyName;
                        RelatedFlexGroupField item = (RelatedFlexGroupField)groupField;

                        // The flex form id tells FlexServiceHelper which flex type to search when
                        // matching the row's combination.
                        string formId = item.BDFlexType.FormId;

                        foreach (var row in entityRows)
                        {
                            DynamicObject flexGroupDatas = row[propName] as DynamicObject;
                            if (flexGroupDatas != null)
                            {
                                long fId = Convert.ToInt64(flexGroupDatas["id"]);
                                // A nonzero id means the combination is already stored, and the
                                // row is left alone.
                                if (fId == 0)
                                {
                                    fId = FlexServiceHelper.GetFlexDataId(contxt, flexGroupDatas, formId);
                                    if (fId == 0)
                                    {
                                        BusinessDataServiceHelper.Save(contxt, flexGroupDatas);
                                    }
                                    else
                                    {
                                        flexGroupDatas["id"] = fId;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 行删除后触发的事件
        /// </summary>
        /// <param name="e"></param>
        public override void AfterDeleteRow(AfterDeleteRowEventArgs e)
        {
            base.AfterDeleteRow(e);
            // Clears any red colour on the FBarCode cell at the deleted row index. AnalyseBarCode
            // sets that colour when a scan fails to parse, so later rows moving up do not inherit
            // it.
            EntryGrid entryGrid = this.View.GetControl<EntryGrid>("FBarCodePrintDEntity");
            entryGrid.SetForecolor("FBarCode", "", e.Row);
            // After a grid row is removed, the remaining rows move up. The map is rebuilt from the
            // current rows so every stored index matches a row's position again.
            if (Kingdee.BOS.Util.StringUtils.EqualsIgnoreCase(e.EntityKey, "FBarCodePrintDEntity"))
            {
                //从条码映射关系字典中将已删除的条码剔除
                barcodeAndRowMapping.Clear();
                //重建条码字典
                EntryEntity entry = View.BillBusinessInfo.GetEntryEntity("FBarCodePrintDEntity");
                // Seq is 1-based, so Seq - 1 gives the zero-based row index that SetValue and
                // DeleteEntryRow expect. For a barcode that appears on several rows, only the
                // first row is recorded.
                DynamicObjectCollection dynamicObjectCollection = View.Model.GetEntityDataObject(entry);
                foreach (DynamicObject item in dynamicObjectCollection)
                {
                    string barCode = Convert.ToString(item["BarCode"]);
                    int intSeq = Convert.ToInt32(item["Seq"]) - 1;
                    if (!barcodeAndRowMapping.Keys.Contains(barCode))
                    {
                        barcodeAndRowMapping.Add(barCode, intSeq);
                    }
                }
            }
            {
                // Runs for any entity. The deleted row's barcode is removed from the map even if
                // another remaining row carries the same barcode, so the next scan of that code is
                // treated as a new barcode.
                DynamicObject dynamicObject = e.DataEntity;
                {
                    string barCode = Convert.ToString(dynamicObject["BarCode"]);
                    if (barcodeAndRowMapping.Keys.Contains(barCode))
                    {
                        barcodeAndRowMapping.Remove(barCode);
                    }
                }
            }
        }

        /// <summary>
        /// 打印之后插件操作点（在打印之后做的记录条码、清空SN等操作）
        /// </summary>
        /// <param name="e"></param>
        public override void OnAfterPrint(AfterPrintEventArgs e)
        {
            base.OnAfterPrint(e);

            // The print result is read as JSON with an Items array. Without that array nothing is
            // recorded and the print state is kept.
            JObject jObj = BarCodePrintService.GetJsonObj(e);
            if (jObj == null || jObj["Items"] == null) return;

            JArray jArr = jObj["Items"] as JArray;
            foreach (var item in jArr)
            {
                // For a successful item the print counts are recorded and the print state is
                // reset. Because printDatas is emptied after the first success, later successful
                // items in the same result find no rows and record nothing more.
                if (Convert.ToString(item["isSuccessfull"]).Equals("True"))
                {
                    UpdatePrintCountAfterPrintOP();
                    printOperationType = string.Empty;
                    printDatas = new List<DynamicObject>();
                    newPrintDatas = new List<DynamicObject>();
                }
            }

        }

        /// <summary>
        /// 打印提供数据时的插件点,可以用传递的数据对象进行如下操作
        /// </summary>
        /// <param name="e">数据参数</param>
        public override void OnPrepareNotePrintData(PreparePrintDataEventArgs e)
        {
            // Only the grid's data source is supplied here. Other data sources of the template go
            // straight to the base implementation.
            if (e.DataSourceId.Equals("FBarCodePrintDEntity", StringComparison.OrdinalIgnoreCase))
            {
                List<DynamicObject> result = new List<DynamicObject>();
                if (newPrintDatas != null && newPrintDatas.Count > 0)
                {
                    DynamicObject doPrintData = null;
                    // Each call takes one entry from newPrintDatas and advances a cursor that
                    // wraps to 0 at the end. With three entries, successive calls give entries 0,
                    // 1, 2 and the cursor returns to 0 for the next job.
                    if (currPrintIndex < newPrintDatas.Count)
                    {
                        doPrintData = newPrintDatas[currPrintIndex];
                        currPrintIndex++;
                    }
                    currPrintIndex = currPrintIndex < newPrintDatas.Count ? currPrintIndex : 0;
                    if (doPrintData != null)
                    {
                        // Builds a new object of the type the template asks for and fills only the
                        // fields listed in e.Fields. Each key is either a plain field key or a
                        // dotted path into a referenced object.
                        DynamicObject printObject = new DynamicObject(e.DynamicObjectType);
                        foreach (var item in e.Fields)
                        {
                            string fieldKey = item.ToString();
                            // FExpPeriod is never filled and stays at its default in the print
                            // object.
                            if (fieldKey == "FExpPeriod")
                            {
                                continue;
                            }
                            object value = "";
                            string propName = "";
                            bool isFZ = false;
                            bool isWLFZ = false;
                            string valueName = string.Empty;
                            // A dotted key "Field.Prop" or "Field.Prop.Sub" is written to the
                            // print object as "Field_Prop" or "Field_Prop_Sub". For example,
                            // "FMaterialId.FNumber" reads FMaterialId's object and sets
                            // FMaterialId_FNumber.
                            if (fieldKey.Contains("."))
                            {
                                string fName = fieldKey.Split('.')[0];
                                string fFocus = fieldKey.Split('.')[1];
                                if (fieldKey.Split('.').Count() > 2)
                                {
                                    valueName = fieldKey.Split('.')[2];
                                }
                                propName = ((IDynamicFormView)this.View).BusinessInfo.GetField(fName).PropertyName;
                                DynamicObject itemValue = doPrintData[propName] as DynamicObject;
                                // A null referenced object is skipped. The exception is a lot held
                                // only as text: the row's Lot_Text is printed for both the Text
                                // and FNumber paths.
                                if (itemValue == null)
                                {
                                    if (propName == "Lot" && fFocus == "Text")
                                    {
                                        value = doPrintData[propName + "_Text"];
                                        fieldKey = string.Format("{0}_{1}", fName, fFocus);
                                        printObject[fieldKey] = value;
                                    }
                                    if (propName == "Lot" && fFocus == "FNumber")
                                    {
                                        value = doPrintData[propName + "_Text"];
                                        fieldKey = string.Format("{0}_{1}", fName, fFocus);
                                        printObject[fieldKey] = value;
                                    }
                                    continue;
                                }
                                // These two checks mark flex values: isFZ for the
                                // BD_FLEXSITEMDETAILV object type and isWLFZ for
                                // BD_FLEXVALUESDETAIL. Each gets its own branch when the value is
                                // written.
                                if (itemValue.DynamicObjectType.Name.ToUpperInvariant() == "BD_FLEXSITEMDETAILV")
                                {
                                    isFZ = true;
                                }
                                if (itemValue.DynamicObjectType.Name.ToUpperInvariant() == "BD_FLEXVALUESDETAIL")
                                {
                                    isWLFZ = true;
                                }
                                fieldKey = fName + "_" + fFocus + ((Kingdee.BOS.Util.ObjectUtils.IsNullOrEmptyOrWhiteSpace(valueName) ? "" : ("_" + valueName)));
                                // The path part is tried first without its first character, then
                                // as written. For example, "FNumber" is looked up as "Number"
                                // before "FNumber".
                                if (itemValue.DynamicObjectType.Properties.Contains(fFocus.Remove(0, 1)))
                                {
                                    value = itemValue[fFocus.Remove(0, 1)];
                                }
                                else if (itemValue.DynamicObjectType.Properties.Contains(fFocus))
                                {
                                    value = itemValue[fFocus];
                                }

                                //选择引入
                                if (Kingdee.BOS.Util.ObjectUtils.IsNullOrEmptyOrWhiteSpace(value) && this.View.BusinessInfo.GetField(fName) is BaseDataField)
                                {
                                    // When nothing was found on a base-data object, a text-only
                                    // lot prints its Lot_Text. Other fields load the referenced
                                    // form's metadata and read the value through
                                    // GetBaseDataPropByBaseData.
                                    if (propName == "Lot" && fFocus == "Text")
                                    {
                                        value = doPrintData[propName + "_Text"];
                                    }
                                    else
                                    {
                                        var formId = ((BaseDataField)this.View.BusinessInfo.GetField(fName)).LookUpObject.FormId;
                                        value = GetBaseDataPropByBaseData(formId, fFocus, itemValue);
                                    }
                                }
                            }
                            else if (this.View.BusinessInfo.GetField(fieldKey) is BasePropertyField)
                            {
                                // A property field has no value of its own on the row. Its value
                                // is read from the object held by its controlling F7 field, using
                                // the property field's own property name.
                                string entryF7Key = this.View.BusinessInfo.GetField(fieldKey).ControlFieldKey;
                                propName = this.View.BusinessInfo.GetField(fieldKey).PropertyName;
                                string f7Name = this.View.BusinessInfo.GetField(fieldKey).ControlField.DynamicProperty.Name;
                                DynamicObject itemValue = doPrintData[f7Name] as DynamicObject;
                                if (itemValue != null)
                                {
                                    value = Convert.ToString(itemValue[propName]);
                                }
                            }
                            else
                            {
                                // A plain field is copied from the row by its property name.
                                // Objects are converted to names further down.
                                propName = ((IDynamicFormView)this.View).BusinessInfo.GetField(fieldKey).PropertyName;
                                value = doPrintData[propName];
                            }

                            //辅助属性打印取名称
                            if (fieldKey.Equals("FAuxPropId") || fieldKey.Equals("FAuxPropId_FAuxPropId"))
                            {
                                // Auxiliary properties print as one display string, built by
                                // visiting the flex fields in tab order and joining their values
                                // with ".". When the row has no auxiliary object nothing is
                                // written.
                                var field = ((IDynamicFormView)this.View).BusinessInfo.GetField("FAuxPropId");
                                propName = ((IDynamicFormView)this.View).BusinessInfo.GetField("FAuxPropId").PropertyName;
                                value = doPrintData[propName];

                                RelatedFlexGroupField flexGroup = ((Kingdee.BOS.Core.Metadata.FieldElement.RelatedFlexGroupField)field);
                                var flexFields = flexGroup.RelateFlexBusinessInfo.GetFieldList().OrderBy(p => p.Tabindex);
                                JSONArray custom = new JSONArray();
                                if (value != null)
                                {
                                    foreach (var item1 in flexFields)
                                    {
                                        flexGroup.GetBindSinleValue(item1.Key, (DynamicObject)value, custom, 0, false);
                                    }
                                    printObject[fieldKey] = flexGroup.GetDisplayName(custom, ".");
                                }

                                continue;
                            }

                            // A referenced object is reduced to text. For isFZ values this is
                            // FDataValue, or the requested sub-property when one is named; for
                            // isWLFZ it is Name or the named sub-property; for other objects it is
                            // Name.
                            if (value is DynamicObject)
                            {
                                if (isFZ)
                                {
                                    if ((value as DynamicObject).DynamicObjectType.Properties.Contains("FDataValue"))
                                    {
                                        if (!Kingdee.BOS.Util.ObjectUtils.IsNullOrEmptyOrWhiteSpace(valueName) && (value as DynamicObject).DynamicObjectType.Properties.Contains(valueName))
                                            printObject[fieldKey] = ((value as DynamicObject)[valueName]).ToString();
                                        else
                                            printObject[fieldKey] = ((value as DynamicObject)["FDataValue"]).ToString();

                                        // The part of the key before the first underscore names
                                        // the owning field. For example, "FX_FNumber" gives "FX".
                                        // When the template also has that plain field, it receives
                                        // the raw id from the row's "<property>_Id".
                                        string fieldKeyName = fieldKey.Split('_')[0];
                                        if (printObject.DynamicObjectType.Properties.Contains(fieldKeyName))
                                        {
                                            string valueFName = ((IDynamicFormView)this.View).BusinessInfo.GetField(fieldKeyName).PropertyName;
                                            if (doPrintData.DynamicObjectType.Properties.Contains(valueFName + "_Id"))
                                            {
                                                printObject[fieldKeyName] = doPrintData[valueFName + "_Id"];
                                            }
                                        }
                                        // When the template carries the FMaterialIdToBar
                                        // reference, the row's material object and id are copied
                                        // along with the flex value.
                                        if (printObject.DynamicObjectType.Properties.Contains("FMaterialIdToBar_Ref"))
                                        {
                                            string valueFName = ((IDynamicFormView)this.View).BusinessInfo.GetField("FMaterialIdToBar").PropertyName;
                                            if (doPrintData.DynamicObjectType.Properties.Contains(valueFName) && doPrintData.DynamicObjectType.Properties.Contains(valueFName + "_Id"))
                                            {
                                                printObject["FMaterialIdToBar_Ref"] = doPrintData[valueFName];
                                                printObject["FMaterialIdToBar_Id"] = doPrintData[valueFName + "_Id"];
                                            }
                                        }
                                    }
                                    else if ((value as DynamicObject).DynamicObjectType.Properties.Contains("Name"))
                                    {
                                        // A flex value without FDataValue falls back to its Name,
                                        // and the owning field's id and the material reference are
                                        // copied the same way.
                                        printObject[fieldKey] = ((value as DynamicObject)["Name"]).ToString();
                                        string fieldKeyName = fieldKey.Split('_')[0];
                                        if (printObject.DynamicObjectType.Properties.Contains(fieldKeyName))
                                        {
                                            string valueFName = ((IDynamicFormView)this.View).BusinessInfo.GetField(fieldKeyName).PropertyName;
                                            if (doPrintData.DynamicObjectType.Properties.Contains(valueFName + "_Id"))
                                            {
                                                printObject[fieldKeyName] = doPrintData[valueFName + "_Id"];
                                            }
                                        }
                                        if (printObject.DynamicObjectType.Properties.Contains("FMaterialIdToBar_Ref"))
                                        {
                                            string valueFName = ((IDynamicFormView)this.View).BusinessInfo.GetField("FMaterialIdToBar").PropertyName;
                                            if (doPrintData.DynamicObjectType.Properties.Contains(valueFName) && doPrintData.DynamicObjectType.Properties.Contains(valueFName + "_Id"))
                                            {
                                                printObject["FMaterialIdToBar_Ref"] = doPrintData[valueFName];
                                                printObject["FMaterialIdToBar_Id"] = doPrintData[valueFName + "_Id"];
                                            }
                                        }
                                    }
                                }
                                else if (isWLFZ)
                                {
                                    // A flex value of this kind prints Name unless a sub-property
                                    // was asked for.
                                    string selVal = Kingdee.BOS.Util.ObjectUtils.IsNullOrEmptyOrWhiteSpace(valueName) ? "Name" : valueName;
                                    // This key has its sub-property's leading character removed,
                                    // so "FNumber" is read as "Number".
                                    if (fieldKey == "FStockLocId_FF100001_FNumber")
                                    {
                                        selVal = valueName.Remove(0, 1);
                                    }
                                    if ((value as DynamicObject).DynamicObjectType.Properties.Contains(selVal))
                                    {
                                        printObject[fieldKey] = ((value as DynamicObject)[selVal]).ToString();
                                        string fieldKeyName = fieldKey.Split('_')[0];
                                        if (printObject.DynamicObjectType.Properties.Contains(fieldKeyName))
                                        {
                                            string valueFName = ((IDynamicFormView)this.View).BusinessInfo.GetField(fieldKeyName).PropertyName;
                                            if (doPrintData.DynamicObjectType.Properties.Contains(valueFName + "_Id"))
                                            {
                                                printObject[fieldKeyName] = doPrintData[valueFName + "_Id"];
                                            }
                                        }
                                        // When the template carries the FStockIdToBar reference,
                                        // the row's stock object and id are copied along with the
                                        // location value.
                                        if (printObject.DynamicObjectType.Properties.Contains("FStockIdToBar_Ref"))
                                        {
                                            string valueFName = ((IDynamicFormView)this.View).BusinessInfo.GetField("FStockIdToBar").PropertyName;
                                            if (doPrintData.DynamicObjectType.Properties.Contains(valueFName) && doPrintData.DynamicObjectType.Properties.Contains(valueFName + "_Id"))
                                            {
                                                printObject["FStockIdToBar_Ref"] = doPrintData[valueFName];
                                                printObject["FStockIdToBar_Id"] = doPrintData[valueFName + "_Id"];
                                            }
                                        }
                                    }
                                }
                                else if ((value as DynamicObject).DynamicObjectType.Properties.Contains("Name"))
                                {
                                    // Any other referenced object prints its Name. An object
                                    // without a Name property leaves the field unset.
                                    printObject[fieldKey] = ((value as DynamicObject)["Name"]).ToString();
                                }
                            }
                            else
                            {
                                // Non-object values, such as text, numbers and dates, are copied
                                // as they are.
                                printObject[fieldKey] = value;
                                if (isFZ)
                                {
                                    printObject[fieldKey] = value;
                                    string fieldKeyName = fieldKey.Split('_')[0];
                                    if (printObject.DynamicObjectType.Properties.Contains(fieldKeyName))
                                    {
                                        string valueFName = ((IDynamicFormView)this.View).BusinessInfo.GetField(fieldKeyName).PropertyName;
                                        if (doPrintData.DynamicObjectType.Properties.Contains(valueFName + "_Id"))
                                        {
                                            printObject[fieldKeyName] = doPrintData[valueFName + "_Id"];
                                        }
                                    }
                                    if (printObject.DynamicObjectType.Properties.Contains("FMaterialIdToBar_Ref"))
                                    {
                                        string valueFName = ((IDynamicFormView)this.View).BusinessInfo.GetField("FMaterialIdToBar").PropertyName;
                                        if (doPrintData.DynamicObjectType.Properties.Contains(valueFName) && doPrintData.DynamicObjectType.Properties.Contains(valueFName + "_Id"))
                                        {
                                            printObject["FMaterialIdToBar_Ref"] = doPrintData[valueFName];
                                            printObject["FMaterialIdToBar_Id"] = doPrintData[valueFName + "_Id"];
                                        }
                                    }
                                }
                                else
                                {
                                    valueName = valueName == "" ? "Name" : "Number";
                                    if (value is DynamicObject && (value as DynamicObject).DynamicObjectType.Properties.Contains(valueName))
                                    {
                                        printObject[fieldKey] = ((value as DynamicObject)[valueName]).ToString();
                                    }
                                }

                            }
                        }
                        result.Add(printObject);
                    }
                }
                // With nothing queued, the template receives an empty array rather than the
                // previous data.
                e.DataObjects = result.ToArray();//将处理后的数据传到打印插件中。
            }
            base.OnPrepareNotePrintData(e);
        }

        private object GetBaseDataPropByBaseData(string formId, string fieldProp, DynamicObject itemValue)
        {
            // Loads the referenced form's metadata and looks up the field by the path part, such
            // as "FNumber" or a combo key.
            FormMetadata metadata = (FormMetadata)MetaDataServiceHelper.Load(this.View.Context, Convert.ToString(formId), true);
            BusinessInfo businessInfo = metadata.BusinessInfo;
            Field field = businessInfo.GetField(fieldProp);
            object oriValue = BarCodeCommonService.GetItemValueFromBaseData(field, itemValue);
            // A combo value is turned into its caption so the label prints readable text. When no
            // enum item has that value, the raw value is returned.
            if (field is ComboField)
            {
                ComboField cf = field as ComboField;
                EnumObject enumObj = (EnumObject)cf.EnumObject;
                EnumItem item = enumObj.Items.Where(p => p.Value.Equals(oriValue)).FirstOrDefault();
                if (item != null)
                {
                    oriValue = item.Caption.ToString();
                }
            }
            return oriValue;
        }

        public override void ButtonClick(ButtonClickEventArgs e)
        {
            base.ButtonClick(e);
            switch (e.Key.ToUpperInvariant())
            {
                case "FBTNSELECTPRINTER":
                    // Asks the client to open its printer picker with a single argument, 0.
                    this.View.AddAction("SelectPrinterExt", new JSONArray
                    {
                        0
                    });
                    break;
                default:
                    break;
            }
        }

        public override void CustomEvents(CustomEventsArgs e)
        {
            base.CustomEvents(e);
            switch (e.EventName.ToUpper())
            {
                case "SELECTPRINTER":
                    // The event payload is JSON whose Data member is itself a JSON string. The
                    // default "{}" means no data was sent, and the event is ignored.
                    JSONObject obj = JSONObject.Parse(e.EventArgs);
                    if (obj != null)
                    {
                        string strData = obj.GetValue("Data", "{}");
                        if (strData != "{}")
                        {
                            JSONObject printer = JSONObject.Parse(strData);
                            if (printer != null)
                            {
                                // Selected=true writes the chosen printer into FPrintAddress.
                                // Otherwise any message the client sent is shown as an error.
                                if (printer.GetValue<bool>("Selected", false))
                                {
                                    string printerName = printer.GetValue("PrinterName", "");
                                    this.View.Model.SetValue("FPrintAddress", printerName);
                                }
                                else
                                {
                                    string msg = printer.GetValue("Message", "");
                                    if (!string.IsNullOrWhiteSpace(msg))
                                    {
                                        this.View.ShowErrMessage(msg);
                                    }
                                }
                            }
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 这是抛出值改变事件过程中的前事件，同时它是可取消的
        /// </summary>
        /// <param name="e">事件对象</param>
        public override void BeforeUpdateValue(BeforeUpdateValueEventArgs e)
        {
            base.BeforeUpdateValue(e);
            switch (e.Key.ToUpperInvariant())
            {
                //扫描条码
                case "FSCANBARCODE":
                    // The scan box works as a command line. The scanned text is processed, then
                    // the new value is cleared and the change cancelled, so the box never keeps
                    // the code and focus returns for the next scan.
                    string strScanCodes = e.Value.ToString();
                    //扫描框的内容为空，则返回
                    if (Kingdee.BOS.Util.ObjectUtils.IsNullOrEmptyOrWhiteSpace(strScanCodes))
                    {
                        break;
                    }
                    AnalyseBarCode(strScanCodes);
                    e.Value = "";
                    Control barcodeControl = this.View.GetControl("FScanBarCode");
                    barcodeControl.SetFocus();
                    e.Cancel = true;
                    break;
                //扫描默认数量
                case "FDEFINEDQTY":
                    // A default scan quantity of 0 or less is refused and the previous value is
                    // kept. defaultScanNumber is only updated from valid input.
                    if (Convert.ToInt32(e.Value) <= 0)
                    {
                        e.Value = 1;
                        this.View.ShowNotificationMessage(ResManager.LoadKDString("扫描默认数量需大于0！", "0011019000003227", SubSystemType.BASE));
                        e.Cancel = true;
                        return;
                    }
                    // Kept in a field because AnalyseBarCode, SetPrintData and
                    // BindingScanResultToDetailEntity all use it as the per-scan quantity.
                    defaultScanNumber = Convert.ToInt32(e.Value);
                    break;
                //打印数
                case "FPRINTNUMBER":
                    // Zero is accepted as a print count, which means the row prints no copies.
                    // Only negative values are refused.
                    int intVal = Convert.ToInt32(e.Value);
                    if (intVal < 0)
                    {
                        e.Value = 1;
                        this.View.ShowMessage(ResManager.LoadKDString("打印数不可以小于0！", "0011019000003228", SubSystemType.BASE));
                        e.Cancel = true;
                    }
                    break;
                //生成数
                case "FCREATENUMBER":
                    // Zero is accepted as a create count and adds nothing to the 10000 total. Only
                    // negative values are refused.
                    int intVal2 = Convert.ToInt32(e.Value);
                    if (intVal2 < 0)
                    {
                        e.Value = 1;
                        this.View.ShowMessage(ResManager.LoadKDString("生成数不可以小于0！", "0011019000003229", SubSystemType.BASE));
                        e.Cancel = true;
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 当基础资料F7字段的数据发生变更时触发此事件。在这个事件里面可以了为关联带出字段赋值
        /// </summary>
        /// <param name="e">数据改变参数</param>
        public override void DataChanged(DataChangedEventArgs e)
        {
            switch (e.Field.Key.ToUpperInvariant())
            {
                //扫描默认条码规则
                case "FBARCODERULEDEFINED":
                    // Copies a newly chosen default rule onto every existing row. New rows get it
                    // from AfterCreateNewEntryRow.
                    int rowCount = this.View.Model.GetEntryRowCount("FBarCodePrintDEntity");
                    //没有明细行数据则退出
                    if (rowCount <= 0)
                    {
                        break;
                    }
                    for (int i = 0; i < rowCount; i++)
                    {
                        this.View.Model.SetValue("FBarCodeRule", e.NewValue, i);
                    }
                    break;
                //默认打印机名称
                case "FPRINTADDRESS":
                    string printAddress = Convert.ToString(e.NewValue);
                    if (string.IsNullOrEmpty(printAddress))
                        break;
                    // Stores the printer per user, organization and client IP, so
                    // GetDefaultPrinter can bring it back on the next load. An empty name is not
                    // stored.
                    SavePrintAddress(printAddress);
                    break;
                //物料
                case "FMATERIALID":
                    //序列号
                    string materialId = Convert.ToString(e.NewValue);
                    // Changing the material clears the row's serial number, because the serial
                    // lookup is filtered by material.
                    if (!string.IsNullOrEmpty(materialId))
                    {
                        //切换物料，同时也将包装规则对话框中序列号清空
                        this.View.Model.SetValue("FSerialNo", 0, e.Row);
                    }
                    //计算生成数
                    decimal dcmQty = Convert.ToDecimal(this.View.Model.GetValue("FQty", e.Row));

                    DynamicObject matObj = this.View.Model.GetValue("FMaterialId", e.Row) as DynamicObject;
                    decimal dcmMinPackCount = Convert.ToDecimal(this.View.Model.GetValue("FMinPackCount", e.Row));
                    // Only when the row has a quantity and a material but no pack count: the first
                    // purchase entry of the material supplies the pack size (1 if null) and the
                    // labels per pack (1 if null).
                    if (dcmQty > 0 && matObj != null && dcmMinPackCount <= 0)
                    {
                        DynamicObjectCollection purObjs = matObj["MaterialPurchase"] as DynamicObjectCollection;
                        if (purObjs != null && purObjs.Count > 0)
                        {
                            DynamicObject purObj = purObjs[0];
                            if (purObj != null)
                            {
                                dcmMinPackCount = purObj["MinPackCount"] != null ? Convert.ToInt32(purObj["MinPackCount"]) : 1;
                                int intPrintCount = purObj["PrintCount"] != null ? Convert.ToInt32(purObj["PrintCount"]) : 1;
                                int createNumber = 0;
                                if (dcmMinPackCount > 0)
                                {
                                    // Rounds up qty / pack. For example, 25 / 10 = 2.5;
                                    // Convert.ToInt32 gives 2, which is less than 2.5, so 3
                                    // barcodes. For 30 / 10 = 3 the result stays 3.
                                    decimal xiaoshu = dcmQty / dcmMinPackCount;
                                    int zhengshu = Convert.ToInt32(xiaoshu);
                                    if (zhengshu < xiaoshu)
                                        createNumber = zhengshu + 1;
                                    else
                                        createNumber = zhengshu;
                                    // Set before FCreateNumber is written so the FCREATENUMBER
                                    // branch does not work the pack count back out from this
                                    // computed number.
                                    _isEditQty = true;
                                    this.View.Model.SetValue("FCreateNumber", createNumber, e.Row);
                                    this.View.Model.SetValue("FMinPackCount", dcmMinPackCount, e.Row);
                                }
                                if (createNumber > 0 && intPrintCount > 0)
                                {
                                    // Print count is barcodes × labels per pack. For example, 3
                                    // barcodes × 2 labels give 6.
                                    int printNumber = createNumber * intPrintCount;
                                    this.View.Model.SetValue("FPrintNumber", printNumber, e.Row);
                                }
                            }
                        }
                    }
                    //计算生成数
                    if (dcmQty > 0 && dcmMinPackCount > 0)
                    {
                        // Recomputes the create count with the pack count now in hand, whether it
                        // came from the row or from the material's purchase data.
                        decimal dcmCreateNumber = dcmQty / dcmMinPackCount;
                        int intCreateNumber = 0;
                        int zhengshu = Convert.ToInt32(dcmCreateNumber);
                        if (zhengshu < dcmCreateNumber)
                            intCreateNumber = zhengshu + 1;
                        else
                            intCreateNumber = zhengshu;
                        this.View.Model.SetValue("FCreateNumber", intCreateNumber, e.Row);
                    }
                    break;
                case "FCREATENUMBER":
                    //生成数
                    int intCreateNumber2 = Convert.ToInt32(this.View.Model.GetValue("FCreateNumber", e.Row));
                    //包装数量
                    decimal dcmMinPackCount2 = Convert.ToDecimal(this.View.Model.GetValue("FMinPackCount", e.Row));

                    //数量
                    decimal dcmQty2 = Convert.ToDecimal(this.View.Model.GetValue("FQty", e.Row));
                    // When the user enters a create count, the pack count is worked out from it.
                    // For example, qty 100 with 3 barcodes gives 33.333… per pack. The flag is
                    // cleared on every pass so only the next programmatic write is skipped.
                    if (dcmQty2 > 0 && intCreateNumber2 > 0)
                    {
                        if (!_isEditQty)
                        {
                            decimal minPackCount = dcmQty2 / intCreateNumber2;
                            this.View.Model.SetValue("FMinPackCount", minPackCount, e.Row);
                        }
                    }
                    _isEditQty = false;
                    break;
                case "FQTY":
                case "FMINPACKCOUNT":
                    //包装数量
                    decimal dcmMinPackCount3 = Convert.ToDecimal(this.View.Model.GetValue("FMinPackCount", e.Row));

                    //数量
                    decimal dcmQty3 = Convert.ToDecimal(this.View.Model.GetValue("FQty", e.Row));
                    // Quantity or pack count changes recompute the create count with the same
                    // rounding up. For example, 7 / 2 = 3.5 gives 4, and the flag keeps the pack
                    // count from being overwritten.
                    if (dcmQty3 > 0 && dcmMinPackCount3 > 0)
                    {
                        decimal dcmCreateNumber = dcmQty3 / dcmMinPackCount3;
                        int intCreateNumber3 = 0;
                        int zhengshu = Convert.ToInt32(dcmCreateNumber);
                        if (zhengshu < dcmCreateNumber)
                            intCreateNumber3 = zhengshu + 1;
                        else
                            intCreateNumber3 = zhengshu;
                        _isEditQty = true;
                        this.View.Model.SetValue("FCreateNumber", intCreateNumber3, e.Row);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Set right before the code writes FCreateNumber itself. The FCREATENUMBER branch of
        /// DataChanged reads it and clears it.
        /// </summary>
        private bool _isEditQty;

        /// <summary>
        /// 分次生成条码时当前批次首行在选中行中的位置
        /// </summary>
        private int createBatchOffset;

        /// <summary>
        /// 工具条新增（向上新增、向下新增）时设置特定行默认值
        /// </summary>
        /// <param name="e"></param>
        public override void AfterCreateNewEntryRow(CreateNewEntryEventArgs e)
        {
            // New grid rows take the header's default rule and template, so rows added by hand
            // match scanned ones.
            if (Kingdee.BOS.Util.StringUtils.EqualsIgnoreCase(e.Entity.Key, "FBarCodePrintDEntity"))
            {
                //设置条码规则
                this.View.Model.SetValue("FBARCODERULE", this.View.Model.GetValue("FBarCodeRuleDefined"), e.Row);
                //条码模板
                this.View.Model.SetValue("FBARCODEMODEL", this.View.Model.GetValue("FBarCodeModelDefined"), e.Row);
            }

            // Each row's template combo has its own editor, so the template items have to be set
            // again on every new row.
            if (this.NoteTemplates.Count > 0)
            {
                ComboFieldEditor cfEditor = this.View.GetFieldEditor<ComboFieldEditor>("FBarCodeModel", e.Row);
                //设置条码模板下拉列表项
                cfEditor.SetComboItems(NoteTemplates);
            }

            base.AfterCreateNewEntryRow(e);
        }

        /// <summary>
        /// 保存打印
        /// </summary>
        private void SavingPrintBarCode()
        {
            // The pool list is opened only after the rows were written. With no ticked rows only
            // the warning is shown.
            bool isCreateSavingPrintBarCode = CreateSavingPrintBarCode();
            if (!isCreateSavingPrintBarCode)
            {
                return;
            }
            ListShowParameter showParameter = new ListShowParameter();
            ListRegularFilterParameter listFilterParameter = new ListRegularFilterParameter();
            // Limits the list to pool rows saved under this form load's GUID.
            listFilterParameter.Filter = string.Format("FPRINTID='{0}'", pkvalue);
            showParameter.ListFilterParameter = listFilterParameter;
            showParameter.IsLookUp = false;
            showParameter.ListType = Convert.ToInt32(BOSEnums.Enu_ListType.List);
            showParameter.IsShowUsed = false;
            showParameter.IsShowApproved = false;
            showParameter.ParentPageId = this.View.PageId;
            showParameter.MultiSelect = true;
            showParameter.FormId = "BD_BarCodePool";
            this.View.ShowForm(showParameter);
        }

        /// <summary>
        /// 创建保存打印条码数据
        /// </summary>
        private bool CreateSavingPrintBarCode()
        {
            bool result = false;
            BarCoder barCoder = new BarCoder();
            DynamicObjectCollection objs = this.View.Model.DataObject["BarCodePrintDEntity"] as DynamicObjectCollection;
            // Only ticked rows are saved. IsPrint is compared as the text "True", ignoring case.
            DynamicObject[] detailExtDatas = objs.Where(p => Kingdee.BOS.Util.StringUtils.EqualsIgnoreCase(p["IsPrint"].ToString(), "True")).ToArray();
            //无选择数据则退出
            if (detailExtDatas.Count() < 1)
            {
                this.View.ShowWarnningMessage(ResManager.LoadKDString("请先选择打印数据行！", "0011019000003158", SubSystemType.BASE));
                return false;
            }
            EntryEntity entry = (EntryEntity)View.BusinessInfo.GetEntity("FBarCodePrintDEntity");
            List<Field> infoFields = entry.Fields;
            //删除条码池中该打印主表Id的条码记录
            barCoder.DeleteBarCodePool(Context, pkvalue);

            // The first entity of the pool form holds the fields that describe pool columns.
            FormMetadata metadata = (FormMetadata)MetaDataServiceHelper.Load(this.Context, "BD_BarCodePool", true);
            DynamicObjectType dynType = metadata.BusinessInfo.GetDynamicObjectType();
            Entity entryBar = metadata.BusinessInfo.GetEntity(0);
            List<Field> fields = entryBar.Fields;

            string insertSql = "";
            // Builds the column list for the pool insert. It skips fields without a column, fields
            // stored in other tables and multi-language fields, and leaves out FPRINTID and
            // FPRINTSEQ, which are filled separately.
            foreach (Field fi in fields)
            {
                if (string.IsNullOrWhiteSpace(fi.FieldName)) continue;
                if (Kingdee.BOS.Util.StringUtils.EqualsIgnoreCase("FPRINTID", fi.FieldName)) continue;
                if (!"T_BD_BARCODEPOOL".Equals(fi.TableName)) continue;
                if (fi is MultiLangTextField) continue;
                if (Kingdee.BOS.Util.StringUtils.EqualsIgnoreCase("FPRINTSEQ", fi.FieldName)) continue;
                insertSql += fi.FieldName + ",";
            }
            // Drops the trailing comma left by the loop.
            insertSql = insertSql.Substring(0, insertSql.Length - 1);
            // A pool lot is stored both as a reference and as text, so FLOT_TEXT is added whenever
            // FLOT is listed and FLOT_TEXT is not.
            if (CheckStrIsHave(insertSql, "FLOT") && !CheckStrIsHave(insertSql, "FLOT_TEXT")) insertSql += ",FLOT_TEXT";

            barCoder.CreateBarCodePool(Context, pkvalue, detailExtDatas, infoFields, metadata, dynType, fields, insertSql);
            string TemporaryTableName = "";
            try
            {

                // The temporary table is dropped in finally, whether or not the merge succeeds.
                TemporaryTableName = CreateTemporaryTableBarcodeSeq(Context, detailExtDatas);
                UpdatePrintBoolSeq(Context, pkvalue, TemporaryTableName);
            }
            finally
            {
                DBServiceHelper.DeleteTemporaryTableName(Context, new string[] { TemporaryTableName });
            }

            // Reaching here means the rows were written and numbered, so the caller opens the pool
            // list.
            result = true;
            return result;
        }

        #region overload小方法:条码池相关操作

        /// <summary>
        /// 逗号分隔的字段列表中是否含有该字段
        /// </summary>
        /// <param name="str"></param>
        /// <param name="miniStr"></param>
        /// <returns></returns>
        public bool CheckStrIsHave(string str, string miniStr)
        {
            // Checks for a whole item in a comma-separated list: at the start, at the end, or
            // between two commas. For example, "FLOT,FQTY" contains "FLOT", but "FLOT_TEXT,FQTY"
            // does not.
            bool flag = false;
            if (str.StartsWith(miniStr + ",")) { flag = true ; }
            if (str.EndsWith("," + miniStr)) { flag = true; }
            miniStr = "," + miniStr + ",";
            if (str.IndexOf(miniStr) > 0) { flag = true; }
            return flag;
        }

        /// <summary>
        /// 临时表创建条码、序列号对照记录
        /// </summary>
        /// <param name="context"></param>
        /// <param name="entitys"></param>
        private string CreateTemporaryTableBarcodeSeq(Context context, DynamicObject[] entitys)
        {
            // Asks for one temporary table name and uses the first.
            string TemporaryTableName = DBServiceHelper.CreateTemporaryTableName(this.Context, 1).FirstOrDefault();
            // Two columns: the barcode and its print order. The table is created only if it does
            // not exist.
            string createTable = string.Format(@"IF NOT EXISTS (SELECT 1 FROM KSQL_USERTABLES WHERE KSQL_TABNAME = '{0}' ) 
                           CREATE TABLE {0}
                           (FBARCODE VARCHAR(500) NOT NULL,
                            FSEQ INT DEFAULT 0 NOT NULL); ", TemporaryTableName);

            DataTable barseq = new DataTable();
            barseq.TableName = TemporaryTableName;
            barseq.Columns.Add("FBARCODE", typeof(string));
            barseq.Columns.Add("FSEQ", typeof(int));
            barseq.BeginLoadData();
            int seq = 1;
            List<string> codeList = new List<string>();
            // Numbers the distinct non-empty barcodes from 1 in row order. For example, rows A, B,
            // A, C give A=1, B=2, C=3, and the second A is skipped.
            foreach (DynamicObject item in entitys)
            {
                if (!Kingdee.BOS.Util.ObjectUtils.IsNullOrEmptyOrWhiteSpace(item["BarCode"]))
                {
                    string barCode = item["BarCode"].ToString();
                    if (codeList.Contains(barCode)) continue;

                    codeList.Add(barCode);
                    // Barcodes are trimmed when stored, but duplicates are checked on the
                    // untrimmed text.
                    barseq.LoadDataRow(new object[] { barCode.Trim(), seq }, true);
                    seq++;
                }
            }
            barseq.EndLoadData();
            // The bulk insert runs the create statement and loads all rows in one call.
            DBServiceHelper.BulkInserts(context, string.Empty, createTable, barseq);

            return TemporaryTableName;
        }

        private void UpdatePrintBoolSeq(Context context, object printId, string TemporaryTableName)
        {
            // Copies each barcode's order number into FPRINTSEQ, only on pool rows that carry this
            // print id. Rows saved by other sessions are never touched.
            string upQY = string.Format(@"MERGE INTO T_BD_BARCODEPOOL AS t 
                                        USING (SELECT FBARCODE,FSEQ FROM {0}) AS n 
                                        ON t.FBARCODE = n.FBARCODE AND t.FPRINTID=@printId
                                        WHEN MATCHED THEN
                                        UPDATE SET t.FPRINTSEQ = n.FSEQ ", TemporaryTableName);
            List<SqlParam> listParam = new List<SqlParam>();
            // The print id goes in as a parameter rather than being pasted into the SQL text.
            SqlParam param = new SqlParam("@printId", KDDbType.String, printId);
            listParam.Add(param);

            DBUtils.Execute(context, upQY.ToString(), listParam.ToArray());
        }
        #endregion

        /// <summary>
        /// 更新云共享平台条码表打印次数
        /// </summary>
        private void UpdatePrintCountAfterPrintOP()
        {
            // One timestamp is shared by every row of the print job.
            long userId = this.View.Context.UserId;
            DateTime dateNow = DateTime.Now;
            for (int i = 0; i < printDatas.Count; i++)
            {
                DynamicObject printData = printDatas[i];
                string barcode = Convert.ToString(printData["BarCode"]);
                // Each row's PrintNumber is sent along with its barcode and rule; a row without a
                // rule sends rule id 0.
                int nPrintCount = Convert.ToInt32(printData["PrintNumber"]);
                DynamicObject barcodeRuleObj = printData["BarCodeRule"] as DynamicObject;
                long barcodeRuleId = barcodeRuleObj == null ? 0 : Convert.ToInt64(barcodeRuleObj["Id"]);
                //向共享平台同步打印增加次数
                //实际打印次数
                BarCodePrintServiceHelper.UpdatePrintCountToMain(this.View.Context, barcode, userId, dateNow, barcodeRuleId, nPrintCount, 1);
            }
        }

        /// <summary>
        /// 分析条码
        /// </summary>
        /// <param name="barcode">条码</param>
        private void AnalyseBarCode(string barcode)
        {
            //扫描删除规则
            bool isDeleteStatus = Convert.ToBoolean(this.View.Model.GetValue("FDeleteStatus"));
            //是否扫描即打印
            bool isScanToPrint = Convert.ToBoolean(this.View.Model.GetValue("FScanToPrintIm"));

            // The source bill type's id selects the bill-specific parser settings. Without a bill
            // type an empty id is sent.
            DynamicObject doBillType = this.View.Model.GetValue("FSBillId") as DynamicObject;
            DynamicObject barocdeRuleDefine = this.View.Model.GetValue("FBarCodeRuleDefined") as DynamicObject;
            string strFormId = doBillType == null ? "" : ((DynamicObject)doBillType)["Id"].ToString();
            long barcodeRuleDefined = barocdeRuleDefine == null ? 0 : Convert.ToInt32(barocdeRuleDefine["Id"]);
            //解析到多个明细时，接收当前主表数据
            int currentRow = -1;
            //判断条码是否已扫描录入
            if (barcodeAndRowMapping.Keys.Contains(barcode))
            {
                //获取条码所在行
                int barcodeRow = 0;
                // A barcode already in the map is not parsed again; its existing row is updated
                // instead.
                barcodeAndRowMapping.TryGetValue(barcode, out barcodeRow);
                int scanQuantity = Convert.ToInt32(this.View.Model.GetValue("FScanNumber", barcodeRow));
                // Loads the parameters for this bill type into the field on every scan of a known
                // barcode, so changes to the parameters apply at once.
                barcodeSysParm = BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(Context, Context.CurrentOrganizationInfo.ID, strFormId);

                //当扫描删除规则为扫描删除时:条码已经存在,如果扫描数量大于默认扫描数量，则执行减法(扫描数量-默认扫描数量)，并在打印数量上产生更新
                if (isDeleteStatus)
                {
                    // In delete mode a repeated scan lowers the count by the default quantity. For
                    // example, 5 with a default of 1 gives 4 for both scan and print counts. A
                    // count at or below the default removes the row and its map entry.
                    if (scanQuantity > defaultScanNumber)
                    {
                        //使得单据体焦点停留在行上
                        this.View.GetControl<EntryGrid>("FBarCodePrintDEntity").SetFocusRowIndex(barcodeRow);
                        this.View.Model.SetValue("FScanNumber", scanQuantity - defaultScanNumber, barcodeRow);
                        this.View.Model.SetValue("FPrintNumber", scanQuantity - defaultScanNumber, barcodeRow);
                        currentRow = barcodeRow;
                    }
                    else
                    {
                        barcodeAndRowMapping.Remove(barcode);
                        this.View.Model.DeleteEntryRow("FBarCodePrintDEntity", barcodeRow);
                    }
                }
                //参数设置允许条码重复扫描
                else if (barcodeSysParm.IsAllowScanRepeat)
                {
                    //是否累计增加（如果设置，则同一种条码只生成一行数据，否则生成多行数据）
                    if (barcodeSysParm.IsMergeSameCode)
                    {
                        //使得单据体焦点停留在行上
                        this.View.GetControl<EntryGrid>("FBarCodePrintDEntity").SetFocusRowIndex(barcodeRow);
                        // Merge mode adds the default quantity to the existing row. For example, 2
                        // + 1 gives 3 for both scan and print counts.
                        this.View.Model.SetValue("FScanNumber", scanQuantity + defaultScanNumber, barcodeRow);
                        this.View.Model.SetValue("FPrintNumber", scanQuantity + defaultScanNumber, barcodeRow);
                        currentRow = barcodeRow;
                    }
                    else
                    {
                        // Without merging, the row is copied to the end. The map still points to
                        // the original row, so later repeats are counted from that row.
                        int newRow = this.Model.GetEntryRowCount("FBarCodePrintDEntity");
                        this.View.Model.CopyEntryRow("FBarCodePrintDEntity", barcodeRow, newRow, false);
                        currentRow = newRow;
                    }
                }
                else
                {
                    // With repeats refused, currentRow stays -1, and scan-to-print uses that
                    // index.
                    this.View.ShowNotificationMessage(ResManager.LoadKDString("不允许条码重复扫描！", "0011019000003080", SubSystemType.BASE));
                }
            }
            else
            {
                try
                {
                    //解析条码
                    BarcodeExplainArgs barcodeArgs = new BarcodeExplainArgs();
                    barcodeArgs.Barcode = barcode;
                    barcodeArgs.Barcodes = new List<string> { barcode };
                    barcodeArgs.Context = this.Context;
                    barcodeArgs.BarcodeRule = barcodeRuleDefined;
                    barcodeArgs.BillTypeName = strFormId;
                    long ruleId = 0;
                    // Only the first parsed entry is used, even though the service works on a list
                    // of codes.
                    DynamicObject detailEntry = BarCodeExplainServiceHelper.ExplainBatchBarCode(barcodeArgs).FirstOrDefault();
                    if (detailEntry != null)
                    {
                        // The rule the parser matched is stored on the row when the result has
                        // one; otherwise the rule is 0.
                        if (detailEntry.Contains("BarCodeRule_Id"))
                        {
                            ruleId = Convert.ToInt64(detailEntry["BarCodeRule_Id"]);
                        }
                        // Replaces the print queue with this single scan, which is what
                        // scan-to-print sends.
                        printDatas = new List<DynamicObject>();
                        DynamicObject printData = SetPrintData(detailEntry);
                        if (printData != null)
                        {
                            printDatas.Add(printData);
                        }
                        //绑定解析结果到明细实体
                        currentRow = BindingScanResultToDetailEntity(detailEntry, barcode, defaultScanNumber, ruleId);

                        // A new row gets the header's default template only when that template is
                        // in the loaded template list.
                        string defaultBarCodeModel = Convert.ToString(this.View.Model.GetValue("FBarCodeModelDefined"));
                        if (NoteTemplates.Count > 0)
                        {
                            EnumItem item = NoteTemplates.Where(p => p.Value.Equals(defaultBarCodeModel)).FirstOrDefault();
                            if (item != null)
                            {
                                this.View.Model.SetValue("FBarCodeModel", item.Value, currentRow);
                                this.View.UpdateView("FBarCodeModel", currentRow);
                            }
                        }
                    }
                }
                catch (BarCodeExplainException ex)
                {
                    // A parse failure still adds a row holding the raw code, coloured red, and
                    // shows the parser's message. The map is not updated, so scanning the same
                    // code again tries to parse it again.
                    View.Model.CreateNewEntryRow("FBarCodePrintDEntity");
                    int intRow = View.Model.GetEntryRowCount("FBarCodePrintDEntity") - 1;
                    this.View.Model.SetValue("FBarCode", barcode, intRow);
                    var entryControl = this.View.GetControl<EntryGrid>("FBarCodePrintDEntity");
                    entryControl.SetForecolor("FBarCode", "#FF0000", intRow);
                    this.View.ShowNotificationMessage(string.Format(ResManager.LoadKDString("条形码【{0}】解析失败：", "0011019000003095", SubSystemType.BASE) + ex.Message, barcode));
                }
            }
            // Scan-to-print needs the print permission, a printer name and a template on the
            // scanned row. Any missing piece stops printing with a message, and the row stays in
            // the grid.
            if (isScanToPrint)
            {
                if (!BarCodeCommon.CheckPermission(this.Context, "BD_BarCodePrintDefined", "570756a559fbbd"))
                {
                    this.View.ShowMessage(ResManager.LoadKDString("您没有打印条码权限！", "0011019000003088", SubSystemType.BASE));
                    return;
                }
                //各打印机情况下的打印地址
                string printAddress = Convert.ToString(this.View.Model.GetValue("FPrintAddress")).Trim().ToLowerInvariant();
                if (string.IsNullOrEmpty(printAddress))
                {
                    this.View.ShowNotificationMessage(ResManager.LoadKDString("请填写打印机名称！", "0011019000003156", SubSystemType.BASE));
                    return;
                }
                int intPrintCount = Convert.ToInt32(this.View.Model.GetValue("FPrintNumber", currentRow));
                string barCodeModel = Convert.ToString(this.View.Model.GetValue("FBarCodeModel", currentRow));
                string barcode2 = Convert.ToString(this.View.Model.GetValue("FBarCode", currentRow));

                if (string.IsNullOrEmpty(barCodeModel))
                {
                    this.View.ShowNotificationMessage(string.Format(ResManager.LoadKDString("条形码【{0}】未设置条码模板，不能打印！", "0011019000003096", SubSystemType.BASE), barcode2));
                    return;
                }
                // Each queued object is repeated once per print copy, and each copy gets a row
                // index and template. For example, a print count of 3 gives rows "0", "1", "2",
                // all with the same template.
                if (intPrintCount > 0 && printDatas != null && printDatas.Count > 0)
                {
                    List<string> rows = new List<string>();
                    List<string> billTypes = new List<string>();
                    int nRows = 0;
                    newPrintDatas = new List<DynamicObject>();
                    foreach (DynamicObject item in printDatas)
                    {
                        if (item != null)
                        {
                            for (int j = 0; j < intPrintCount; j++)
                            {
                                newPrintDatas.Add(item);
                                barCodeModel = barCodeModel.Replace(" ", "");
                                billTypes.Add(barCodeModel);
                                rows.Add(nRows.ToString());
                                nRows++;
                            }
                        }
                    }
                    BarCodePrintOperation bcpo = new BarCodePrintOperation();
                    bcpo.BarCodePrintDoAction(null, this, rows, billTypes, "print", printAddress);

                    // After the job is sent, the grid and the map are cleared, so every scan
                    // prints on its own and the grid stays empty.
                    this.View.Model.DeleteEntryData("FBarCodePrintDEntity");
                    barcodeAndRowMapping.Clear();
                    printOperationType = "print";
                }
            }
        }

        /// <summary>
        /// 设置打印数据
        /// </summary>
        /// <param name="explainResult">解析结果</param>
        /// <returns></returns>
        private DynamicObject SetPrintData(DynamicObject explainResult)
        {
            //条码打印表单元数据
            FormMetadata printMetaData = (FormMetadata)MetaDataServiceHelper.Load(this.Context, "BD_BarCodePrintDefined", true);
            // Builds an object of the grid entity's own type, so the print path reads it like a
            // real grid row.
            Entity fbarCodePrintDEntity = printMetaData.BusinessInfo.GetEntity("FBarCodePrintDEntity");
            DynamicObjectType printObjectType = fbarCodePrintDEntity.DynamicObjectType;
            DynamicObject printObj = new DynamicObject(printObjectType);
            // Copies every property that has the same name on the parse result. The template, rule
            // and print count are then replaced by the header defaults and the default scan
            // quantity.
            for (int i = 0; i < printObj.GetDataEntityType().Properties.Count(); i++)
            {
                string fieldKey = printObj.GetDataEntityType().Properties[i].Name;
                if (explainResult.DynamicObjectType.Properties.Contains(fieldKey))
                {
                    printObj[fieldKey] = explainResult[fieldKey];
                }
                if (fieldKey == "BarCodeModel")
                {
                    printObj["BarCodeModel"] = Convert.ToString(this.View.Model.GetValue("FBarCodeModelDefined"));
                }
                if (fieldKey == "BarCodeRule_Id")
                {
                    DynamicObject ruleObj = this.View.Model.GetValue("FBarCodeRuleDefined") as DynamicObject;
                    if (ruleObj != null)
                    {
                        printObj["BarCodeRule_Id"] = Convert.ToInt64(ruleObj["Id"]);
                        printObj["BarCodeRule"] = ruleObj;
                    }
                }
                if (fieldKey == "PrintNumber")
                {
                    printObj["PrintNumber"] = defaultScanNumber;
                }
            }

            return printObj;
        }

        /// <summary>
        /// 绑定扫描的数据到单据明细行
        /// </summary>
        /// <param name="doScanMaterial">扫描出的数据包</param>
        /// <param name="barcode"></param>
        /// <param name="scanCount"></param>
        /// <param name="barcodeRuleId"></param>
        /// <returns></returns>
        private int BindingScanResultToDetailEntity(DynamicObject doScanMaterial, string barcode, int scanCount, long barcodeRuleId)
        {
            //先增加一行
            this.View.Model.CreateNewEntryRow(@"FBarCodePrintDEntity");

            // CreateNewEntryRow makes the new row current, so the current index is the row to
            // fill.
            int newRow = this.Model.GetEntryCurrentRowIndex("FBarCodePrintDEntity");
            //给对应字段赋值
            //循环找出当前实体的所有字段
            Entity entity = this.View.BillBusinessInfo.GetEntity(@"FBarCodePrintDEntity");
            //循环找出当前实体的所有字段
            foreach (Field fld in entity.Fields)
            {
                object value = null;
                if (doScanMaterial.DynamicObjectType.Properties.Contains(fld.PropertyName))
                {
                    // A lot held only as text is read from Lot_Text.
                    if (doScanMaterial["Lot"] == null && fld.Key == "FLot")
                        value = doScanMaterial[fld.PropertyName + "_Text"];
                    else
                        value = doScanMaterial[fld.PropertyName];
                }

                if (value != null)
                {
                    //先把基础资料、辅助资料单独处理
                    if (value is DynamicObject)
                    {
                        if (fld is BaseDataField)
                        {
                            DynamicObject doValue = value as DynamicObject;

                            // Assistant data is set as it is. Material and stock are looked up
                            // again by number within the current organization, because the parsed
                            // object may belong to another organization. Other base data is set as
                            // parsed.
                            if (fld is AssistantField)
                            {
                                this.View.Model.SetValue(fld.Key, value, newRow);
                            }
                            else
                            {
                                string number = Convert.ToString(doValue["Number"]);
                                string filter = string.Format("FUseOrgID='{0}' AND FNumber='{1}'", Context.CurrentOrganizationInfo.ID, number);
                                OQLFilter oqlFilter = OQLFilter.CreateHeadEntityFilter(filter);

                                string formID = string.Empty;
                                formID = (fld as BaseDataField).LookUpObject.FormId;

                                if (StringUtils.EqualsIgnoreCase(formID, @"BD_MATERIAL") ||        // 物料
                                    StringUtils.EqualsIgnoreCase(formID, @"BD_STOCK")              // 仓库
                                    )
                                {
                                    doValue = BusinessDataServiceHelper.Load(Context, formID, null, oqlFilter).FirstOrDefault();

                                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(doValue))
                                    {
                                        // Sets the id, then runs the field's update service so
                                        // dependent fields are filled from the loaded record.
                                        this.View.Model.SetValue(fld.Key, doValue["Id"], newRow);
                                        //更新字段关联的实体 
                                        this.View.InvokeFieldUpdateService(fld.Key, newRow);
                                        if (StringUtils.EqualsIgnoreCase(formID, @"BD_MATERIAL"))
                                        {
                                            DynamicObjectCollection purObjs = doValue["MaterialPurchase"] as DynamicObjectCollection;
                                            if (purObjs != null && purObjs.Count > 0)
                                            {
                                                DynamicObject purObj = purObjs[0];
                                                if (purObj != null)
                                                {
                                                    // The pack count comes from the first purchase
                                                    // entry; a null or non-positive value becomes 1.
                                                    int intMinPackCount = purObj["MinPackCount"] != null ? Convert.ToInt32(purObj["MinPackCount"]) : 1;
                                                    intMinPackCount = intMinPackCount <= 0 ? 1 : intMinPackCount;
                                                    if (intMinPackCount > 0)
                                                    {
                                                        this.View.Model.SetValue("FMinPackCount", intMinPackCount, newRow);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // When the material or stock does not exist in this
                                        // organization, the half-filled row is deleted and a
                                        // message shown. The returned index then points at a row
                                        // that no longer exists.
                                        string sMsg = string.Format(ResManager.LoadKDString("基础资料的【{0}】【{1}】在当前登录组织不存在", "1ddc09c938c04230", "APP_ISVPAAC2016062210550"), fld.Name, Convert.ToString(number));
                                        this.View.ShowMessage(ResManager.LoadKDString(sMsg, "0011019000003240", SubSystemType.BASE));
                                        this.View.Model.DeleteEntryRow("FBarCodePrintDEntity", newRow);
                                        return newRow;
                                    }
                                }
                                else
                                {
                                    this.View.Model.SetValue(fld.Key, value, newRow);
                                }
                            }
                        }

                        // An auxiliary-property combination is set by id, and the update service
                        // fills its display.
                        if (fld is RelatedFlexGroupField && value is DynamicObject)
                        {
                            DynamicObject doValue = value as DynamicObject;
                            this.View.Model.SetValue(fld.Key, doValue["Id"], newRow);
                            //更新字段关联的实体 
                            this.View.InvokeFieldUpdateService(fld.Key, newRow);
                        }
                    }
                    else if (fld is LotField)
                    {
                        // A lot field in text-only input mode is not set from the scan.
                        if ((fld as LotField).InputModel != LotField.Enum_InputModel.OnlyText)
                        {
                            this.View.Model.SetValue(fld.Key, value, newRow);
                        }
                    }
                    else
                    {
                        this.View.Model.SetValue(fld.Key, value, newRow);
                    }
                }
            }
            // After the field copy, every scanned row gets the barcode, the default scan and print
            // counts, a create count of 1 and the matched rule. The rule cell is then locked.
            this.View.Model.SetValue("FBarCode", barcode, newRow);
            this.View.Model.SetValue("FScanNumber", defaultScanNumber, newRow);
            //生成数
            this.View.Model.SetValue("FCreateNumber", 1, newRow);
            this.View.Model.SetValue("FPrintNumber", defaultScanNumber, newRow);
            this.View.Model.SetValue("FBarCodeRule", barcodeRuleId, newRow);
            IFieldEditor fieldEditor = this.View.GetFieldEditor("FBarCodeRule", newRow);
            fieldEditor.Enabled = false;
            //行数映射条码
            barcodeAndRowMapping.Add(barcode, newRow);

            return newRow;
        }

        /// <summary>
        /// 打印条码
        /// </summary>
        /// <param name="printType"></param>
        private void PrintBarCode(string printType)
        {
            // Both queues are cleared first, so a print or preview never includes rows from an
            // earlier job.
            printDatas = new List<DynamicObject>();
            newPrintDatas = new List<DynamicObject>();
            string defefaultBarCodeModel = Convert.ToString(this.View.Model.GetValue("FBarCodeModelDefined"));
            BarCodePrintOperation bcpo = new BarCodePrintOperation();
            if (printType == "print")
            {
                // A printer name is required for printing only; preview passes an empty address.
                string printAddress = Convert.ToString(this.View.Model.GetValue("FPrintAddress")).Trim().ToLowerInvariant();
                if (string.IsNullOrEmpty(printAddress))
                {
                    this.View.ShowNotificationMessage(ResManager.LoadKDString("请填写打印机名称！", "0011019000003156", SubSystemType.BASE));
                    return;
                }
                // CheckPrintData fills printDatas with the ticked rows. When a check fails it
                // empties the list and nothing is sent.
                bool result = CheckPrintData();
                if (result && printDatas != null && printDatas.Count > 0)
                {
                    List<string> rows = new List<string>();
                    List<string> billTypes = new List<string>();
                    int nRows = 0;
                    foreach (DynamicObject item in printDatas)
                    {
                        if (item != null)
                        {
                            // Each row is repeated PrintNumber times; a row with 0 prints nothing.
                            // For example, rows with 2 and 3 give five entries, indexed "0" to
                            // "4".
                            int intPrintCount = Convert.ToInt32(item["PrintNumber"]);
                            for (int j = 0; j < intPrintCount; j++)
                            {
                                newPrintDatas.Add(item);
                                string barCodeModel = Convert.ToString(item["BARCODEMODEL"]);
                                // A row without a template uses the header default. Spaces are
                                // removed from the template key.
                                barCodeModel = string.IsNullOrWhiteSpace(barCodeModel) ? defefaultBarCodeModel : barCodeModel;
                                barCodeModel = barCodeModel.Replace(" ", "");
                                billTypes.Add(barCodeModel);
                                rows.Add(nRows.ToString());
                                nRows++;
                            }
                        }
                    }
                    bcpo.BarCodePrintDoAction(null, this, rows, billTypes, printType, printAddress);
                    printOperationType = printType;
                }
            }
            else if (printType == "preview")
            {
                // Preview queues each ticked row once, whatever its print count.
                bool result = CheckPrintData();
                if (result && printDatas != null && printDatas.Count > 0)
                {
                    List<string> rows = new List<string>();
                    List<string> billTypes = new List<string>();
                    int nRows = 0;
                    foreach (DynamicObject item in printDatas)
                    {
                        if (item != null)
                        {
                            newPrintDatas.Add(item);
                            string barCodeModel = Convert.ToString(item["BARCODEMODEL"]);
                            barCodeModel = string.IsNullOrWhiteSpace(barCodeModel) ? defefaultBarCodeModel : barCodeModel;
                            barCodeModel = barCodeModel.Replace(" ", "");
                            billTypes.Add(barCodeModel);
                            rows.Add(nRows.ToString());
                            nRows++;
                        }
                    }
                    bcpo.BarCodePrintDoAction(null, this, rows, billTypes, printType, "");
                    printOperationType = printType;
                }
            }
        }

        private bool CheckPrintData()
        {
            bool result = true;
            ExtendedDataEntitySet extEntityDataSet = new ExtendedDataEntitySet();
            extEntityDataSet.Parse(new DynamicObject[] { this.View.Model.DataObject }, this.View.Model.BusinessInfo);
            // Reads the ticked rows the same way generation does. IsPrint is compared as the text
            // "True", ignoring case.
            ExtendedDataEntity[] detailExtDatas = extEntityDataSet.FindByEntityKey("FBarCodePrintDEntity").Where(p => Kingdee.BOS.Util.StringUtils.EqualsIgnoreCase(p.DataEntity["IsPrint"].ToString(), "True")).ToArray();
            // With no ticked rows the warning is shown. The loop below then has nothing to check.
            if (detailExtDatas.Count() < 1)
            {
                this.View.ShowWarnningMessage(ResManager.LoadKDString("请先选择打印数据行！", "0011019000003158", SubSystemType.BASE));
                result = false;
            }
            string defaultBarCodeModel = Convert.ToString(this.View.Model.GetValue("FBarCodeModelDefined"));
            List<int> lBarCodes = new List<int>();
            List<int> lBarCodeModels = new List<int>();
            for (int i = 0; i < detailExtDatas.Count(); i++)
            {
                DynamicObject detailObj = detailExtDatas[i].DataEntity;
                // Rows are queued before they are checked. A failure on any row empties the whole
                // queue at the end, so one bad row blocks the whole job.
                printDatas.Add(detailObj);
                string barCodeModel = Convert.ToString(detailObj["BarCodeModel"]);
                barCodeModel = string.IsNullOrEmpty(barCodeModel) ? defaultBarCodeModel : barCodeModel;
                barCodeModel = barCodeModel.Replace(" ", "");
                string barCode = Convert.ToString(detailObj["BarCode"]);
                int seq = Convert.ToInt32(detailObj["Seq"]);
                // A row without a barcode or without any template, header default included, is
                // reported by its 1-based Seq.
                if (string.IsNullOrEmpty(barCode))
                {
                    lBarCodes.Add(seq);
                    result = false;
                }
                if (string.IsNullOrEmpty(barCodeModel))
                {
                    lBarCodeModels.Add(seq);
                    result = false;
                }
            }
            string barCodeMsg = "";
            if (lBarCodes.Count > 0)
            {
                for (int j = 0; j < lBarCodes.Count; j++)
                {
                    // Joins the row numbers with "、". For example, rows 2 and 5 give "2、5", which
                    // goes between the localized "第" and the message text.
                    barCodeMsg += (j < lBarCodes.Count - 1) ? lBarCodes[j].ToString() + "、" : lBarCodes[j].ToString();
                }
            }
            barCodeMsg = string.IsNullOrEmpty(barCodeMsg) ? "" : string.Format(ResManager.LoadKDString("第", "0011019000003159", SubSystemType.BASE) + barCodeMsg + ResManager.LoadKDString("行条形码尚未生成！", "0011019000003160", SubSystemType.BASE));
            string barCodeModelMsg = "";
            if (lBarCodeModels.Count > 0)
            {
                for (int j = 0; j < lBarCodeModels.Count; j++)
                {
                    barCodeModelMsg += (j < lBarCodeModels.Count - 1) ? lBarCodeModels[j].ToString() + "、" : lBarCodeModels[j].ToString();
                }
            }
            barCodeModelMsg = string.IsNullOrEmpty(barCodeModelMsg) ? "" : string.Format(ResManager.LoadKDString("第", "0011019000003159", SubSystemType.BASE) + barCodeModelMsg + ResManager.LoadKDString("行条形码未设置条码模板！", "0011019000003161", SubSystemType.BASE));
            // Both lists are shown together in one notification.
            if (!string.IsNullOrEmpty(barCodeMsg + barCodeModelMsg))
            {
                this.View.ShowNotificationMessage(barCodeMsg + barCodeModelMsg);
            }
            if (!result)
            {
                printDatas = new List<DynamicObject>();
            }
            return result;
        }

        /// <summary>
        /// 将打印机地址保存到本地
        /// </summary>
        /// <param name="printAddress">打印机地址</param>
        private void SavePrintAddress(string printAddress)
        {
            //用户Id
            long userId = this.Context.UserId;
            //组织Id
            long systemId = this.Context.CurrentOrganizationInfo.ID;
            //ip地址
            string ipAddress = this.Context.IpAddress;
            if (!string.IsNullOrEmpty(ipAddress))
            {
                // Keeps the first dotted IPv4 address found in the context's address. With no
                // match, Match returns an empty match whose text is "".
                Regex regIp = new Regex(@"\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}");
                ipAddress = Convert.ToString(regIp.Match(ipAddress));
            }
            if (string.IsNullOrEmpty(printAddress))
            {
                return;
            }

            // The printer is stored per user, organization and client IP.
            BarCodePrintServiceHelper.SavePrintAddress(this.Context, printAddress, userId, systemId, ipAddress, null);
            return;
        }

        /// <summary>
        /// 得获取默认打印机地址
        /// </summary>
        private string GetDefaultPrinter()
        {
            //用户Id
            long userId = this.Context.UserId;
            //组织Id
            long systemId = this.Context.CurrentOrganizationInfo.ID;
            //ip地址
            string ipAddress = this.Context.IpAddress;
            if (!string.IsNullOrEmpty(ipAddress))
            {
                Regex regIp = new Regex(@"\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}");
                ipAddress = Convert.ToString(regIp.Match(ipAddress));
            }
            // Uses the same user, organization and IP key as SavePrintAddress, so a printer saved
            // here is found again on the next load.
            return BarCodePrintServiceHelper.GetDefaultPrinter(View.Context, userId, systemId, ipAddress, null); ;
        }

        /// <summary>
        /// 设置条码值
        /// </summary>
        /// <param name="CodeQtyDic"></param>
        /// <param name="AllBoxContrastNumbers"></param>
        /// <param name="lSeqs">生成条码时,创建的行，要删除掉的条码行 </param>
        /// <param name="nDelete">一次生成条码数量大于1000,且尾数已完结，该值为true </param>
        private void SetBarCodeValue(Dictionary<string, decimal> CodeQtyDic, List<KeyValuePair<int, Dictionary<string, List<string>>>> AllBoxContrastNumbers, List<int> lSeqs, bool nDelete)
        {
            // Re-reads the ticked rows each time. The createBatchOffset index is taken against
            // this list.
            EntryEntity entry = (EntryEntity)View.BusinessInfo.GetEntity("FBarCodePrintDEntity");

            DynamicObject[] detailExtDatas = this.View.Model.GetEntityDataObject(entry).Where(p => Kingdee.BOS.Util.StringUtils.EqualsIgnoreCase(Convert.ToString(p["IsPrint"]), "True")).ToArray();

            List<Field> infoFields = entry.Fields;
            //获取单据体行数
            int rowCount = this.View.Model.GetEntryRowCount("FBarCodePrintDEntity");

            //循环条码,封箱号，创建明细行
            int rowIndex = createBatchOffset;
            // Each entry of the box list belongs to one ticked row, starting at createBatchOffset.
            // Each barcode in each box becomes a new row copied from that ticked row. For example,
            // a row with two boxes of three barcodes adds six rows.
            foreach (var CobjInfo in AllBoxContrastNumbers)
            {
                //箱码号与条码的对照
                Dictionary<string, List<string>> boxData = CobjInfo.Value;
                foreach (var PobjInfo in boxData)
                {
                    foreach (var barcode in PobjInfo.Value)
                    {
                        //先增加一行
                        this.View.Model.CreateNewEntryRow(entry, rowCount);
                        foreach (Field fld in infoFields)
                        {
                            if (detailExtDatas[rowIndex].DynamicObjectType.Properties.ContainsKey(fld.PropertyName))
                            {
                                // The lot text is written straight into the new row's data. The
                                // lot object is set through the model only when the source row
                                // holds one.
                                if (fld.Key == "FLot")
                                {
                                    DynamicObjectCollection lots = this.View.Model.DataObject["BarCodePrintDEntity"] as DynamicObjectCollection;
                                    lots[rowCount]["Lot_Text"] = detailExtDatas[rowIndex]["Lot_Text"] == null ? "" : detailExtDatas[rowIndex]["Lot_Text"].ToString();
                                    if (detailExtDatas[rowIndex]["Lot"] is DynamicObject)
                                    {
                                        this.View.Model.SetValue(fld.Key, fld.DynamicProperty.GetValue(detailExtDatas[rowIndex]), rowCount);
                                    }
                                }
                                else if (fld.Key == "FQty")
                                {
                                    // Each barcode row gets the quantity the service assigned to
                                    // it, or 0 when the barcode is not in CodeQtyDic.
                                    decimal fqty = 0;
                                    if (CodeQtyDic.Keys.Contains(barcode))
                                        fqty = CodeQtyDic[barcode];
                                    this.View.Model.SetValue(fld.Key, fqty, rowCount);
                                }
                                else if (fld.Key == "FCreateNumber")
                                    this.View.Model.SetValue("FCreateNumber", 1, rowCount);
                                else
                                    this.View.Model.SetValue(fld.Key, fld.DynamicProperty.GetValue(detailExtDatas[rowIndex]), rowCount);
                            }
                            // The barcode overwrites whatever the field copy wrote, so each new
                            // row shows its own code.
                            this.View.Model.SetValue("FBarCode", barcode, rowCount);
                        }
                        rowCount++;
                    }
                }
                rowIndex++;
            }
            //删除,条码，已经在上一次生成过了
            if (nDelete == true)
            {
                // Deletes the original request rows by their saved Seq. Each delete moves later
                // rows up, so the index shifts by the rows already deleted. For example, Seq 2 and
                // 5 delete index 1, then index 3, where row 5 now sits.
                var seqIndex = 0;
                foreach (var seq in lSeqs)
                {
                    this.View.Model.DeleteEntryRow("FBarCodePrintDEntity", seq - 1 - seqIndex);
                    seqIndex++;
                }
            }
            // Refreshes the whole grid once after all rows are added and removed.
            this.View.UpdateView("FBarCodePrintDEntity");
        }
    }
}
