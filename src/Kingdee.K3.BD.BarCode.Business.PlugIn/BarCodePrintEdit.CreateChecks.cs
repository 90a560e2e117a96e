/*
 * Handles the barcode print bill's entry actions: opening an unpackaging bill for viewing,
 * splitting a source row through a copy-row dialog, ticking the check boxes of grid rows the user
 * has selected, and validating and starting barcode creation. CreateBarCode works through its
 * checks in a fixed order: permission, packing rule settings, ticked source rows, then per row the
 * minimum pack count, the rule's required fields and rule consistency. It then checks the total
 * count limit and, depending on AllowScanCreate, whether bill and sequence pairs were already
 * printed, before handing off to AsyncCreateBarCode or SyncCreateBarCode. Shared fields such as
 * _sFormId, _isAutoPacking, _sBoxRuleId, _ctrlBatchCreate and caculateCountInfos carry state
 * between these steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Parameter;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Newtonsoft.Json.Linq;
using Kingdee.K3.BD.BarCode.Core.DataModel.Service;
using Kingdee.K3.BD.BarCode.App.Core;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.FIN.ServiceHelper;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Resource;
using Kingdee.BOS.App.Data;
using System.Data;
using Kingdee.BOS.Web.UI.ThinClient;
using Kingdee.K3.Core.SCM;
using Kingdee.K3.Core.Utils.CommonUtils;
using Newtonsoft.Json;
using Kingdee.K3.BD.NewCode.Common.Services.ServiceImpl;
using Kingdee.K3.BD.BarCode.Core.DataModel;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 条码打印单编辑界面
    /// </summary>
    public partial class BarCodePrintEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// Opens the UN_Packaging bill for the given primary key in view status, with this page as
        /// its parent, so the packaging can be inspected but not edited from here.
        /// </summary>
        private void OpenUnPackagingForm(string packagingId)
        {
            BillShowParameter param = new BillShowParameter();
            param.ParentPageId = View.PageId;
            param.MultiSelect = false;
            param.FormId = "UN_Packaging";
            param.PKey = packagingId;
            param.Status = OperationStatus.VIEW;
            param.OpenStyle.ShowType = ShowType.Default;
            View.ShowForm(param);
        }
        /// <summary>
        /// Sends the row's quantity and its grid index to the BarCodePrintCopyRow dialog as string
        /// parameters, and registers AfterShowLock to act on its answer. A null Qty converts to 0.
        /// </summary>
        void OpenBarcodePrintSplitCopyRowEdit(ExtendedDataEntity entity)
        {
            DynamicObject dr = entity.DataEntity;
            decimal qty = Convert.ToDecimal(dr["Qty"]);
            int row = entity.RowIndex;
            DynamicFormShowParameter showPara = new DynamicFormShowParameter();
            showPara.MultiSelect = false;
            showPara.ParentPageId = View.PageId;
            showPara.FormId = "BarCodePrintCopyRow";
            showPara.CustomParams.Add("srcQty", Convert.ToString(qty));
            showPara.CustomParams.Add("srcIndex", row.ToString());
            View.ShowForm(showPara, new Action<FormResult>(AfterShowLock));
        }
        /// <summary>
        /// Applies the copy-row dialog's answer. Null ReturnData, as on a cancelled dialog, changes
        /// nothing. Otherwise it writes the returned srcQty back to the source row, copies that
        /// row, and fills the new row's quantity, minimum pack count and create number from the
        /// returned values.
        /// </summary>
        protected void AfterShowLock(FormResult result)
        {
            if (result.ReturnData != null)
            {
                JObject obj = (JObject)result.ReturnData;
                string srcQty = obj["srcQty"].ToString();
                string srcIndex = obj["srcIndex"].ToString();

                decimal newQty = Convert.ToDecimal(obj["newQty"].ToString());
                decimal minPackCount = Convert.ToDecimal(obj["minPackCount"].ToString());
                int createNum = Convert.ToInt32(obj["createNum"].ToString());

                string copyLoc = Convert.ToString(obj["copyLoc"]);
                var entity = View.BusinessInfo.GetEntity("FEntityToBill");
                this.View.Model.SetValue("FQty", Convert.ToDecimal(srcQty), Convert.ToInt32(srcIndex));

                // With copyLoc "B" the copy is appended after the last row; otherwise it goes
                // directly below the source. Example: with 5 rows and srcIndex 2, "B" gives
                // insertLoc 5 and anything else gives 3. Either way insertLoc is greater than
                // srcIndex, so the source row keeps its index.
                int insertLoc = (ObjectUtils.IsNullOrEmptyOrWhiteSpace(copyLoc) == false && copyLoc.Equals("B") ) ? View.Model.GetEntryRowCount("FEntityToBill") : Convert.ToInt32(srcIndex) + 1; //默认在下一行
                // The copy must exist before the row at insertLoc is read back below. Because
                // insertLoc lies after the source, the object read at srcIndex is still the
                // original row.
                AssociatedCopyRowUtil.CopyRow(View, "FEntityToBill", Convert.ToInt32(srcIndex), insertLoc, false);

                DynamicObject oriDyn = this.View.Model.GetEntityDataObject(entity, Convert.ToInt32(srcIndex));//插入行原数据
                DynamicObject copyDyn = this.View.Model.GetEntityDataObject(entity, insertLoc);//插入行新数据

                // The lot id, lot object and lot text are assigned directly on the data objects
                // from the original row.
                copyDyn["LOT_Id"] = oriDyn["LOT_Id"];
                copyDyn["LOT"] = oriDyn["LOT"];
                copyDyn["LOT_Text"] = oriDyn["LOT_Text"];
                IDBService dbService = Kingdee.BOS.App.ServiceHelper.GetService<IDBService>();
                // Assigns primary keys to the copied row's data object through the DB service,
                // using the entry's dynamic type.
                dbService.AutoSetPrimaryKey(this.Context, new DynamicObject[] { copyDyn }, entity.DynamicObjectType);

                this.View.Model.SetValue("FQty", newQty, insertLoc);
                this.View.Model.SetValue("FMinPackCount", minPackCount, insertLoc);
                this.View.Model.SetValue("FCreateNumber", createNum, insertLoc);
                // Refreshes the grid so the directly assigned lot values and the newly set values
                // are shown.
                this.View.UpdateView("FEntityToBill");
            }
        }

        #region 勾选
        /// <summary>
        /// Sets FBillCheckBox to the given value on every row selected in the FEntityToBill grid.
        /// CreateBarCode processes only rows whose BillCheckBox is true, so this decides which rows
        /// it handles.
        /// </summary>
        public void SelectedTick(bool check)
        {
            var entryGrid = View.GetControl<EntryGrid>("FEntityToBill");
            var selectedRows = entryGrid.GetSelectedRows().ToList();
            selectedRows.ForEach(X =>
            {
                this.Model.SetValue("FBillCheckBox", check, X);
            });
        }
        #endregion

        #region 条码单勾选
        /// <summary>
        /// Same as SelectedTick, but sets FBarCodeCheck on the rows selected in the FEntityToBar
        /// grid.
        /// </summary>
        public void BarcodeSelectedTick(bool check)
        {
            var entryGrid = View.GetControl<EntryGrid>("FEntityToBar");
            var selectedRows = entryGrid.GetSelectedRows().ToList();
            selectedRows.ForEach(X =>
            {
                this.Model.SetValue("FBarCodeCheck", check, X);
            });
        }
        #endregion

        #region 生成条码
        /// <summary>
        /// 生成条码
        /// </summary>
        /// <returns></returns>
        private bool CreateBarCode(string sType)
        {
            // Parameters are loaded for the current organization and _sFormId. They control the
            // quantity check, the repeat-print policy (AllowScanCreate) and whether creation runs
            // asynchronously.
            var barcodecreatesysparam = BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(this.Context, this.Context.CurrentOrganizationInfo.ID, _sFormId);
            // 检查单据权限
            if (!BarCodeCommon.CheckPermission(this.Context, _permissionConst, "56e91e3b4348ec"))
            {
                View.ShowWarnningMessage(ResManager.LoadKDString("没有该操作权限!", "0011019000003162",SubSystemType.SCM), "", MessageBoxOptions.OK, null, MessageBoxType.Advise);
                // Every early exit shows a message and returns true. Reaching the end returns
                // false, including when creation waits on a confirmation dialog.
                return true;
            }

            // 检查系统参数里面自动包装设置
            if (_isAutoPacking == true && _sBoxRuleId == 0)
            {
                // Automatic packing cannot run without a default box barcode rule, so a rule id of
                // 0 stops creation.
                View.ShowWarnningMessage(ResManager.LoadKDString("请先录入默认包装条码规则！", "58d194b2aae944ca", "APP_ISVPAAC2016062210550"), "", MessageBoxOptions.OK, null, MessageBoxType.Advise);
                return true;
            }

            // 检查中包装规则与成组规则生成条码
            if (_isThreePacking == true && _sCenterBoxRuleId == 0)
            {
                View.ShowWarnningMessage(ResManager.LoadKDString("请先录入中包装条码规则！", "2d6674718ec34edf", "APP_ISVPAAC2016062210550"), "", MessageBoxOptions.OK, null, MessageBoxType.Advise);
                return true;
            }
            var result = new ExtendedDataEntitySet();
            // Parses the whole bill into an ExtendedDataEntitySet so each entry row keeps its
            // RowIndex alongside its data.
            result.Parse(new DynamicObject[] { Model.DataObject }, Model.BusinessInfo);
            // Keeps only rows whose BillCheckBox reads "True" case-insensitively, meaning the rows
            // ticked through SelectedTick or in the grid.
            var entitys = result.FindByEntityKey("FEntityToBill").Where(p => StringUtils.EqualsIgnoreCase(p.DataEntity["BillCheckBox"].ToString(), "True")).ToArray();
            if (entitys.Count() < 1)
            {
                View.ShowWarnningMessage(ResManager.LoadKDString("请先选择源单明细行！", "0011019000003163", SubSystemType.SCM), "", MessageBoxOptions.OK, null, MessageBoxType.Advise);
                return true;
            }
            // Piece-count information is computed for the ticked rows before the per-row checks,
            // using the code from GetCaculateCount.
            caculateCountInfos = GetCountMsg(entitys, GetCaculateCount());
            var iCount = entitys.Count();  //获取需要生成条码行

            int countNum = 0;//获取总生成条码数量(用于校验最大生成条码数量限制) 
            long lastBarcodeRuleId = 0;  //记录上一个条码规则Id 
            _ctrlBatchCreate = false;

            //BarCode CheckRepeat
            HashSet<long> ruleidSet = new HashSet<long>();
            List<string> ruleBarCodeList = new List<string>();
            for (int i = 0; i < iCount; i++)
            {
                // CheckCreateQty runs for each ticked row's grid index before that row's other
                // checks.
                CheckCreateQty(entitys[i].RowIndex, barcodecreatesysparam);
                var dyOrderMianModel = entitys[i].DataEntity;
                // A missing CreateNumber counts as 0 toward the total. A missing material gives id
                // 0, which makes IsWarningByMaterial return false.
                var createNumber = dyOrderMianModel["CreateNumber"] != null ? Convert.ToInt32(dyOrderMianModel["CreateNumber"]) : 0;
                var materialId = dyOrderMianModel["MaterialId_Id"] != null ? Convert.ToInt32(dyOrderMianModel["MaterialId_Id"]) : 0;
                // One row with a missing or non-positive minimum pack count stops creation for
                // every row.
                if (dyOrderMianModel["MinPackCount"] == null || Convert.ToDecimal(dyOrderMianModel["MinPackCount"]) <= 0)
                {
                    View.ShowWarnningMessage(ResManager.LoadKDString("最小包装数不可为零！", "2b03fcaca96444e5", "APP_ISVPAAC2016062210550"), "", MessageBoxOptions.OK, null, MessageBoxType.Advise);
                    return true;
                }

                // 当前批量生成条码规则
                DynamicObject barCodeRule = dyOrderMianModel["BARCODERULE"] as DynamicObject;

                // 当前条码规则ID
                var useRuleBarcodeId = barCodeRule != null ? Convert.ToInt64(barCodeRule["Id"]) : 0;
                // ruleidSet only ever holds the last loaded rule id, so rule items are fetched
                // again only when the rule changes or the cached list is empty. Example: rows with
                // rules A, A, B load A once, reuse it for the second row, then load B. Rows
                // without a rule use id 0.
                if (!ruleidSet.Contains(useRuleBarcodeId) || ruleBarCodeList == null || ruleBarCodeList.Count <= 0)
                {
                    ruleidSet.Clear();
                    ruleidSet.Add(useRuleBarcodeId);
                    ruleBarCodeList = GetRuleBarcodeItem(useRuleBarcodeId);
                }
                #region 校验必有字段是否已经填写
                if (ruleBarCodeList != null && ruleBarCodeList.Count() > 0)
                {
                    string warningMsg = string.Empty;
                    foreach (var fieldkey in ruleBarCodeList)
                    {
                        var field = View.BusinessInfo.GetField(fieldkey);
                        if (field != null && field.IsMustInput())
                        {
                            // Reads each required field by its property name. For a lot field with
                            // no value, the entered text in "_Text" is used instead.
                            var str = Convert.ToString(dyOrderMianModel[field.PropertyName]);  //根据字段Key取值【例如：@"[FooterRow].FLOT"】
                            if (field is LotField && ObjectUtils.IsNullOrEmptyOrWhiteSpace(str))
                            {
                                str = Convert.ToString(dyOrderMianModel[field.PropertyName + "_Text"]);
                            }
                            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(str))
                            {
                                // An empty lot, production date or expiration date is reported
                                // only when the material enables batch or shelf-life management.
                                // Any other empty required field is always reported.
                                if (field.FieldName.Equals("FLOT") || field.FieldName.Equals("FPRODUCTIONDATE") || field.FieldName.Equals("FEXPIRATIONDATE"))
                                {
                                    if (IsWarningByMaterial(field, materialId)) //是否启用批次或保质期等字段管理
                                    {
                                        // Field names build up with a trailing comma, which is
                                        // trimmed before the message is shown.
                                        warningMsg += $"{field.Name.ToString(this.Context.UserLocale)},";
                                    }
                                }
                                else
                                {
                                    warningMsg += $"{field.Name.ToString(this.Context.UserLocale)},";
                                }
                            }
                        }
                    }
                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(warningMsg))
                    {
                        View.ShowWarnningMessage(string.Format(ResManager.LoadKDString("存在必录字段{0}为空，不允许生成条码", "cfa79f2c6ec0488e", "APP_ISVPAAC2016062210550"), warningMsg.TrimEnd(',')), "", MessageBoxOptions.OK, null, MessageBoxType.Advise);
                        return true;
                    }
                }
                #endregion
                // The first row's rule id is the reference. It is never updated, so every later
                // row is compared against the first row.
                if (i == 0)
                {
                    lastBarcodeRuleId = useRuleBarcodeId;
                }
                // 不是第一行时，且当前生成条码规则不为空 且 当前可批量生成条码为真 且  规则ID与上一次规则ID不相等 就提示只允许用一个规则
                if (i != 0 && barCodeRule != null && Convert.ToBoolean(barCodeRule["FBatchCreateBarcode"]) && !(lastBarcodeRuleId.Equals(useRuleBarcodeId)))
                {
                    View.ShowWarnningMessage(ResManager.LoadKDString("条码规则允许批量生成条码时，不可以使用多个规则!", "429b4cf05c444463", "APP_ISVPAAC2016062210550"), "", MessageBoxOptions.OK, null, MessageBoxType.Advise);
                    return true;
                }
                // Only a row whose own rule allows batch creation triggers the single-rule check.
                // Example: row 0 with batch rule A followed by row 1 with non-batch rule B passes.
                // Any batch rule also sets _ctrlBatchCreate, which switches the total limit from
                // 10000 to 200000.
                if (barCodeRule != null && Convert.ToBoolean(barCodeRule["FBatchCreateBarcode"]))
                {
                    _ctrlBatchCreate = true;
                }
                // countNum is the sum of CreateNumber across all ticked rows.
                countNum += createNumber;
            }
            // Example: 12000 barcodes in total stops creation when no batch rule is involved, but
            // passes when one is, because the cap then rises to 200000.
            if (countNum > 10000 && !_ctrlBatchCreate)
            {
                View.ShowWarnningMessage(ResManager.LoadKDString("一次性生成条码数量过多可能会造成系统错误，建议一次生成条码总数不要超过10000！", "0011019000003983", SubSystemType.SCM), "", MessageBoxOptions.OK, null, MessageBoxType.Advise);
                return true;
            }
            // 批量生成条码大于200000之后系统内部出错
            if (countNum > 200000 && _ctrlBatchCreate)
            {
                View.ShowWarnningMessage(ResManager.LoadKDString("一次性生成条码数量过多可能会造成系统错误，建议一次生成条码总数不要超过200000！", "6ff0e30220d441f8", "APP_ISVPAAC2016062210550"), "", MessageBoxOptions.OK, null, MessageBoxType.Advise);
                return true;
            }

            UNWLogger.Info(this.Context, "BarCode EntryBarItemClick", "AllowScanCreate:" + barcodecreatesysparam.AllowScanCreate + "OrgID" + this.Context.CurrentOrganizationInfo.ID + "FormID" + _sFormId);
            // AllowScanCreate "1" skips the repeat-print check and creates straight away. Any
            // other value first looks for rows that were already printed.
            if (!StringUtils.EqualsIgnoreCase(barcodecreatesysparam.AllowScanCreate, "1"))
            {
                var isCreateMsg = string.Empty;
                string mutifyBillCode = string.Empty;
                string mutifuyBillCodeKey = string.Empty;
                Dictionary<string, List<int>> dicbillcodes = new Dictionary<string, List<int>>();
                for (int i = 0; i < iCount; i++)
                {
                    var dyOrderMianModel = entitys[i].DataEntity;
                    // Rows are grouped by a "BILLCODE,BILLSEQ" key, and rows with an empty bill
                    // code are skipped. Each key stores 1-based positions in the ticked-row list,
                    // not grid indexes, so duplicate rows for the same bill and sequence share one
                    // key.
                    mutifyBillCode = dyOrderMianModel["BILLCODE"] != null ? Convert.ToString(dyOrderMianModel["BILLCODE"]) : string.Empty;
                    if (!StringUtils.IsEmpty(mutifyBillCode))
                    {
                        mutifuyBillCodeKey = Convert.ToString(mutifyBillCode + "," +dyOrderMianModel["BILLSEQ"]);
                        if (dicbillcodes.ContainsKey(mutifuyBillCodeKey))
                        {
                            List<int> billids = dicbillcodes[mutifuyBillCodeKey];
                            billids.Add(i+1);

                        }
                        else
                        {
                            List<int> billids = new List<int>();
                            billids.Add(i+1);
                            dicbillcodes.Add(mutifuyBillCodeKey, billids);
                        }
                    }
                }
                if (dicbillcodes.Count() > 0)
                {
                    // The bill codes are joined with a quote-comma-quote separator and the
                    // sequences with plain commas. Each list is taken from the keys in the same
                    // order, so a bill with two sequences appears twice in the code list.
                    string fBillCodes = string.Join("','", dicbillcodes.Keys.Select(p =>p.Split(',')[0]).ToArray());
                    string fBillSeqos = string.Join("," , dicbillcodes.Keys.Select(p => p.Split(',')[1]).ToArray());
                    // IsRepetPrinted returns rows with FBILLCODE and FBILLSEQ. Each returned pair
                    // that matches a key adds that key's positions to the message.
                    var getPrintResult = BarCodePrintServiceHelper.IsRepetPrinted(this.Context, fBillCodes, fBillSeqos, _sFormId);
                    DynamicObject dyBarRepeatData;
                    for (int i = 0; i < getPrintResult.Count; i++)
                    {
                        dyBarRepeatData = getPrintResult[i] as DynamicObject;
                        var fBillCode = Convert.ToString(dyBarRepeatData["FBILLCODE"]);
                        var fBillSeq = Convert.ToString(dyBarRepeatData["FBILLSEQ"]);

                        var billkey = fBillCode + "," + fBillSeq;
                        if (dicbillcodes.ContainsKey(billkey))
                        {
                            List<int> billRows = dicbillcodes[billkey];
                            // Each match adds a leading comma, and Substring(1) later removes the
                            // first one. Example: matches for keys holding [1] and [2,3] give
                            // ",1,2,3", which is shown as "1,2,3".
                            isCreateMsg +=  ","+ string.Join(",", billRows);
                        }
                    }
                }
                UNWLogger.Info(this.Context, "BarCode EntryBarItemClick", "isCreateMsg:" +isCreateMsg);
                if (!StringUtils.IsEmpty(isCreateMsg) && isCreateMsg.Length > 0)
                {
                    // With "3", already printed rows block creation with a notice. With "2", the
                    // user is asked, and creation runs only in the Yes callback after this method
                    // has already returned false. Other values do not create anything while
                    // repeats exist.
                    if (StringUtils.EqualsIgnoreCase(barcodecreatesysparam.AllowScanCreate, "3"))
                    {
                        View.ShowMessage(string.Format(ResManager.LoadKDString("当前行【{0}】对应的单据和物料已经生成过条码！", "53a1b34d8ef2408f", "APP_ISVPAAC2016062210550"),isCreateMsg.Substring(1)), MessageBoxType.Notice);
                        return true;
                    }
                    else if (StringUtils.EqualsIgnoreCase(barcodecreatesysparam.AllowScanCreate, "2"))
                    {
                        View.ShowMessage(string.Format(ResManager.LoadKDString("当前行【{0}】对应的单据和物料已经生成过条码！", "53a1b34d8ef2408f", "APP_ISVPAAC2016062210550"), isCreateMsg.Substring(1)), MessageBoxOptions.YesNo, delegate (MessageBoxResult msgResult)
                        {
                            if (msgResult == MessageBoxResult.Yes)
                            {
                                //同步生成条码
                                if (barcodecreatesysparam.AsyncCreateBarCode)
                                {
                                    AsyncCreateBarCode(entitys, iCount, sType);
                                }
                                else
                                {
                                    SyncCreateBarCode(entitys, iCount, sType);
                                }
                            }

                        }, "", MessageBoxType.Notice);
                    }
                }
                else
                {
                    //同步生成条码
                    if (barcodecreatesysparam.AsyncCreateBarCode)
                    {
                        // No already-printed rows were found, so creation starts directly. The
                        // AsyncCreateBarCode parameter picks the asynchronous or the synchronous
                        // path.
                        AsyncCreateBarCode(entitys, iCount, sType);
                    }
                    else
                    {
                        SyncCreateBarCode(entitys, iCount, sType);
                    }
                }
            }
            else
            {
                //同步生成条码
                if (barcodecreatesysparam.AsyncCreateBarCode)
                {
                    // The repeat-print check is not applied under AllowScanCreate "1", so only the
                    // async or sync choice remains.
                    AsyncCreateBarCode(entitys, iCount, sType);
                }
                else
                {
                    SyncCreateBarCode(entitys, iCount, sType);
                }
            }
            return false;
        }

        #endregion

        #region 检查条码类物料是否启用批次或保质期等字段管理
        /// <summary>
        /// Decides whether an empty lot or date field counts as missing for this material. It
        /// returns true for the FLOT lot field when the material is batch-managed, and for the
        /// FPRODUCTIONDATE or FEXPIRATIONDATE date fields when it is shelf-life managed. It returns
        /// false when the material id is not positive or no row is found.
        /// </summary>
        private bool IsWarningByMaterial(Field field, long materialId)
        {
            try
            {
                if (materialId > 0)
                {
                    // The stock record is joined on the material's master id, while the material
                    // itself is filtered by its own id and the current organization as use
                    // organization.
                    string sql = @"SELECT FISBATCHMANAGE,FISKFPERIOD FROM T_BD_MATERIAL T1
                           INNER JOIN t_BD_MaterialStock T2 ON T1.FMASTERID=T2.FMATERIALID
                           AND T1.FMATERIALID=@materialId AND T1.FUSEORGID=@useOrgId";

                    SqlParam vidName = new SqlParam("@materialId", KDDbType.Int64, materialId);
                    SqlParam vidkeys = new SqlParam("@useOrgId", KDDbType.Int64, this.Context.CurrentOrganizationInfo.ID);
                    var result = DBUtils.ExecuteDynamicObject(this.Context, sql, null, null, System.Data.CommandType.Text, vidName, vidkeys).FirstOrDefault();
                    if (result != null)
                    {
                        string FISBATCHMANAGE = Convert.ToString(result["FISBATCHMANAGE"]);
                        string FISKFPERIOD = Convert.ToString(result["FISKFPERIOD"]);
                        // The flags are compared as the string "1" after conversion, so any other
                        // stored value counts as not enabled.
                        if (FISBATCHMANAGE.Equals("1"))
                        {
                            if (field is LotField)
                            {
                                if (field.FieldName.Equals("FLOT"))
                                {
                                    return true;
                                }
                            }
                        }
                        if (FISKFPERIOD.Equals("1"))
                        {
                            if (field is DateTimeField)
                            {
                                if (field.FieldName.Equals("FPRODUCTIONDATE") || field.FieldName.Equals("FEXPIRATIONDATE"))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any failure is rethrown as a plain Exception carrying only the original message.
                throw new System.Exception(ex.Message);
            }
            return false;
        }

        #endregion

        #region 获取计算件数方式
        /// <summary>
        /// Turns the piece-calculation parameter and the packing mode into one code for
        /// GetCountMsg. Each of the settings "2" to "6" covers three codes: plain, automatic
        /// packing and three-level packing. Example: "4" gives 7 plain, 8 with automatic packing
        /// and 9 with three-level packing. Any other setting, including "1", leaves 0.
        /// </summary>
        private int GetCaculateCount()
        {
            var barcodecreatesysparam = BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(this.Context, this.Context.CurrentOrganizationInfo.ID, _sFormId);
            var n = 0;
            //（添加对自动包装和三级包装的判断处理）
            //1： 按最小包装数
            //2： 按箱包装数
            //3： 按小箱包装数
            //4： 按大箱包装数
            //5： 按中箱包装数 
            //6： 按调拨单包装数
            if (barcodecreatesysparam.FCaculateCount == "2")
            {
                //2A： 按箱包装数 
                if (barcodecreatesysparam.AutoCreatePaking == true)
                {
                    n = 2;
                }
                //2B： 按箱包装数 三级包装  
                if (barcodecreatesysparam.FThreeLevelPacking == true)
                {
                    n = 3;
                }
                //2C： 按箱包装数 不选择自动和三级包装 
                if (barcodecreatesysparam.AutoCreatePaking == false && barcodecreatesysparam.FThreeLevelPacking == false)
                {
                    n = 1;
                }
            }
            // Setting "3" maps to 4 plain, 5 with automatic packing and 6 with three-level
            // packing.
            if (barcodecreatesysparam.FCaculateCount == "3")
            {
                //3A： 按箱包装数 
                if (barcodecreatesysparam.AutoCreatePaking == true)
                {
                    n = 5;
                }
                // 3B： 按小箱包装数 三级包装  
                if (barcodecreatesysparam.FThreeLevelPacking == true)
                {
                    n = 6;
                }
                // 3C： 按小箱包装数 不选择自动和三级包装 
                if (barcodecreatesysparam.AutoCreatePaking == false && barcodecreatesysparam.FThreeLevelPacking == false)
                {
                    n = 4;
                }
            }
            if (barcodecreatesysparam.FCaculateCount == "4")
            {
                // 4A： 按大箱包装数 自动包装 
                if (barcodecreatesysparam.AutoCreatePaking == true)
                {
                    n = 8;
                }
                // 4B： 按大箱包装数 三级包装
                if (barcodecreatesysparam.FThreeLevelPacking == true)
                {
                    n = 9;
                }
                // 4C： 按大箱包装数 不选择自动和三级包装 
                if (barcodecreatesysparam.AutoCreatePaking == false && barcodecreatesysparam.FThreeLevelPacking == false)
                {
                    n = 7;
                }
            }
            // Setting "5" maps to 10, 11 and 12. The "true ==" and "true !=" tests treat any value
            // that is not true as off.
            if (barcodecreatesysparam.FCaculateCount == "5")
            {
                // 5A： 按中箱包装数 自动包装                  
                if (true == barcodecreatesysparam.AutoCreatePaking)
                {
                    n = 11;
                }
                //5B： 按中箱包装数 三级包装                  
                if (true == barcodecreatesysparam.FThreeLevelPacking)
                {
                    n = 12;
                }
                //5C： 按中箱包装数 不选择自动和三级包装 
                if (true != barcodecreatesysparam.AutoCreatePaking && true != barcodecreatesysparam.FThreeLevelPacking)
                {
                    n = 10;
                }
            }
            //6：按调拨单包装数
            if (barcodecreatesysparam.FCaculateCount == "6")
            {
                // 6A： 按调拨单包装数 自动包装 
                if (true == barcodecreatesysparam.AutoCreatePaking)
                {
                    n = 14;
                }
                // 6B： 按调拨单包装数 三级包装 
                if (true == barcodecreatesysparam.FThreeLevelPacking)
                {
                    n = 15;
                }
                // 6C： 按调拨单包装数 不选择自动和三级包装 
                if (true != barcodecreatesysparam.AutoCreatePaking && true != barcodecreatesysparam.FThreeLevelPacking)
                {
                    n = 13;
                }
            }
            return n;
        }

        #endregion
    }
}
