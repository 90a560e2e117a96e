/*
 * Drives a scan-task bill form. Picking a scan configuration from a filtered UN_SCAN lookup copies
 * its values into the header and clears the task entry. Picking source bill numbers opens a
 * multi-select list of the source form. The selected rows go to createEntities, which reads the
 * configuration and the barcode item settings, collects the chosen source bills and entry ids, and
 * gets target bill data: the source bills themselves in check mode, otherwise pushed draft bills.
 * It then packs each qualifying target entry row into FScanTaskEntity. packSumEntry rebuilds the
 * summary when the combine box is ticked, before saving, and after entries are built.
 */
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using Kingdee.K3.BD.BarCode.Core.DataModel.Service;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 条码扫描任务表单插件
    /// </summary>
    [Description("条码扫描任务表单插件")]
    public class BarCodeScanTaskEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// 检查超领是否计算超领替代率/使用超发替代率
        /// </summary>
        private bool calcLmtH = false;
        /// <summary>
        /// 检查超收是否计算超发替代率/使用超发替代率
        /// </summary>
        private bool calcReceiveH = false;
        /// <summary>
        /// 检查超产是否计算超发替代率/使用超发替代率
        /// </summary>
        private bool calcPrdInstockH = false;
        /// <summary>
        /// 检查是否配套管理
        /// </summary>
        private bool isSuite = false;

        /// <summary>
        /// Runs after the model is bound, so the two bill-type fields get their filters once the
        /// form has data.
        /// </summary>
        public override void AfterBindData(EventArgs e)
        {
            this.InitBillNameFilter();
        }

        /// <summary>
        /// 初始化单据类型过滤
        /// </summary>
        private void InitBillNameFilter()
        {
            // Both fields are cast to BaseDataField below, so FSOURCEEBILL and FTARGETBILL must be
            // base data fields in the form metadata, or the cast throws.
            Field srcBillType = (Field)View.BusinessInfo.GetField("FSOURCEEBILL");
            Field tgtBillType = (Field)View.BusinessInfo.GetField("FTARGETBILL");

            BarCodeCommonServiceHelper.GetBarCodeBillFilter(Context, (BaseDataField)srcBillType);
            BarCodeCommonServiceHelper.GetBarCodeBillFilter(Context, (BaseDataField)tgtBillType);
        }

        public override void DataChanged(DataChangedEventArgs e)
        {
            // The key is upper-cased so that the case labels match whatever casing the metadata
            // uses.
            var key = e.Field.Key.ToUpperInvariant();
            switch (key)
            {
                case "FISCOMBINED": //装箱标识
                    var flag = Convert.ToBoolean(e.NewValue);
                    // Only ticking the box rebuilds the summary entry. Unticking it, or a null
                    // value (which Convert.ToBoolean turns into false), leaves the summary as it
                    // is.
                    if (flag == true)
                    {
                        BarCodeBillServiceHelper.packSumEntry(Context, View);
                    }
                    break;
            }
            // The base handler runs after the local handling, for every field.
            base.DataChanged(e);
        }

        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            var key = e.FieldKey.ToUpperInvariant();
            switch (key)
            {
                // Both bill-type fields leave the method at once, so they get the default lookup
                // with no extra handling here.
                case "FSOURCEEBILL":
                case "FTARGETBILL":
                    return;
                case "FSCANCONFIG": // 扫描配置
                    {
                        // Replaces the default lookup with the filtered scan-configuration list,
                        // which writes its choice back into the header itself.
                        this.ShowScanForm();

                    }
                    break;
                case "FSRCBILLNO":
                    {
                        // An empty source bill type means either no configuration is chosen yet or
                        // the chosen one has no source bill. FSCANCONFIGID tells the two cases
                        // apart.
                        var srcBill = this.View.Model.GetValue("FSOURCEEBILL") as DynamicObject;
                        if (srcBill == null)
                        {
                            var scanConfigID = this.View.Model.GetValue("FSCANCONFIGID");
                            if (scanConfigID == null || "".Equals(scanConfigID))
                            {
                                this.View.ShowMessage(ResManager.LoadKDString("请先选择扫描配置！", "0011019000003263", SubSystemType.BD));
                            }
                            else
                            {
                                this.View.ShowMessage(ResManager.LoadKDString("请选择有源单的扫描配置！", "0011019000003263", SubSystemType.BD));
                            }
                            return;
                        }
                        // The Id of the source bill-type base data is used as the FormId of the
                        // list that is opened, so it must be a form id.
                        var sourceBillType = ((DynamicObject)srcBill)["Id"].ToString();
                        this.ShowSelectBillForm(sourceBillType);
                        break;
                    }

            }
        }

        public override void BeforeSave(BeforeSaveEventArgs e)
        {
            // Rebuilds the summary entry on every save, so the saved data matches the current task
            // rows. The save is never cancelled here.
            BarCodeBillServiceHelper.packSumEntry(Context, View);
        }

        /// <summary>
        /// 展示列表
        /// </summary>
        private void ShowScanForm()
        {
            ListShowParameter para = new ListShowParameter();
            ListRegularFilterParameter lp = new ListRegularFilterParameter();
            // Keeps only configurations with FPARTIALCREATE and FISASYNC equal to '0' whose target
            // is not one of the four listed forms.
            lp.Filter = "FPARTIALCREATE = '0' " +
                "AND FISASYNC = '0' " +
                "AND FTARGETBILL NOT IN('SFC_OperationPlanning','SFC_OperationTransfer','SFC_OperationReport','UN_Packaging')";
            // Single-select lookup of approved base data, opened as a child of this page.
            para.IsLookUp = true;
            para.ListType = Convert.ToInt32(BOSEnums.Enu_ListType.BaseList);
            para.IsShowUsed = false;
            para.IsShowApproved = true;
            para.ParentPageId = View.PageId;
            para.MultiSelect = false;
            para.ListFilterParameter = lp;
            para.FormId = "UN_SCAN";

            View.ShowForm(para, result =>
            {
                var rt = result.ReturnData;
                // A cancelled dialog returns no ListSelectedRowCollection, so nothing changes.
                if (rt is ListSelectedRowCollection)
                {
                    var collection = rt as ListSelectedRowCollection;
                    if (collection != null && !collection.IsEmpty())
                    {

                        // Only the first row is read, which matches MultiSelect = false.
                        var dy = (collection[0].DataRow as DynamicObjectDataRow).DynamicObject as DynamicObject;

                        //业务需求不允许选择异步生成的单子
                        if (dy.DynamicObjectType.Properties.Contains("FIsAsync") && Convert.ToBoolean(Convert.ToString(dy["FIsAsync"])))
                        {
                            this.View.ShowErrMessage(ResManager.LoadKDString("不允许选择已勾选【异步生成】的扫描配置!", "04984e90af6648d5", "APP_ISVPAAC2016062210550"));
                            return;
                        }
                        if (dy["FTARGETBILL_Id"].Equals("SFC_OperationPlanning") || dy["FTARGETBILL_Id"].Equals("SFC_OperationReport") || dy["FTARGETBILL_Id"].Equals("SFC_OperationTransfer") || dy["FTARGETBILL_Id"].Equals("UN_Packaging"))
                        {
                            this.View.ShowErrMessage(ResManager.LoadKDString("不允许选择目标单据为“工序计划、工序汇报、工序转移单、条码拆装箱”的扫描配置!", "1ea2678f468c4050", "APP_ISVPAAC2016062210550"));
                            return;
                        }
                        // Copies the configuration's name, id, source and target bill types and
                        // check flag. It then clears the source bill numbers and task rows,
                        // because they belonged to the previous configuration.
                        this.Model.SetValue("FScanConfig", dy["FNAME"]);
                        this.Model.SetValue("FSCANCONFIGID", dy["FID"]);
                        this.Model.SetValue("FSOURCEEBILL", dy["FSOURCEEBILL_Id"]);
                        this.Model.SetValue("FTARGETBILL", dy["FTARGETBILL_Id"]);
                        this.Model.SetValue("FCHECK", dy["FCHECK"]);
                        this.View.Model.SetValue("FSRCBILLNO", "");
                        this.View.Model.DeleteEntryData("FScanTaskEntity");
                    }
                }
            });
        }


        /// <summary>
        /// formId is the source bill's form id, taken from the header's source bill type.
        /// </summary>
        private void ShowSelectBillForm(string formId)
        {
            //  展示列表
            ListShowParameter para = new ListShowParameter();
            ListRegularFilterParameter para2 = new ListRegularFilterParameter();
            bool isCheck = Convert.ToBoolean(this.View.Model.GetValue("FCHECK"));
            // The two counting forms always list status codes A, D and Z, whatever the header's
            // FCHECK is.
            if (StringUtils.EqualsIgnoreCase(formId, "STK_StockCountInput") || StringUtils.EqualsIgnoreCase(formId, "FA_CountingReport"))
            {
                para2.Filter = "FDOCUMENTSTATUS='A' OR FDOCUMENTSTATUS='D' OR FDOCUMENTSTATUS='Z'";
            }
            else
            {
                // For other forms the header's FCHECK decides the list: A or D when checked, only
                // C when not.
                if (isCheck)
                {
                    para2.Filter = "FDOCUMENTSTATUS='A' OR FDOCUMENTSTATUS='D'";
                }
                else
                {
                    para2.Filter = "FDOCUMENTSTATUS='C' ";
                }
            }
            para.ListFilterParameter = para2;
            para.IsLookUp = true;
            // A multi-select bill list of the source form that also shows rows already used.
            para.ListType = Convert.ToInt32(BOSEnums.Enu_ListType.SelBillList);
            para.IsShowUsed = true;
            para.IsShowApproved = true;
            para.ParentPageId = View.PageId;
            para.MultiSelect = true;
            //  裸业务列表
            para.FormId = formId;
            View.ShowForm(para, result =>
            {
                var rt = result.ReturnData;
                if (rt is ListSelectedRowCollection)
                {
                    var collection = rt as ListSelectedRowCollection;
                    if (collection != null && !collection.IsEmpty())
                    {
                        // Only a non-empty selection rebuilds the entries, so a cancelled list
                        // keeps the current task rows.
                        createEntities(formId, collection);
                    }
                }
            });
        }


        /// <summary>
        /// 创建单据体
        /// </summary>
        /// <param name="FormId"></param>
        /// <param name="ListSelectedRows"></param>
        private void createEntities(string FormId, ListSelectedRowCollection ListSelectedRows)
        {
            // 获取源业务对象
            FormMetadata srcMeta = (FormMetadata)MetaDataServiceHelper.Load(Context, Convert.ToString(FormId), true);
            // A configuration must be chosen first. This value is set together with the source
            // bill type, which BeforeF7Select has already checked.
            string scanConfigID = this.View.Model.GetValue("FSCANCONFIGID").ToString();
            DynamicObject targetBill = this.View.Model.GetValue("FTARGETBILL") as DynamicObject;
            string createBillFormId = targetBill["Id"].ToString();

            // Reloads the full UN_SCAN record by id to read flags and entry rows that the header
            // does not hold. If no record matches, scaCfg is null and the next line throws.
            OQLFilter oqlFilter = OQLFilter.CreateHeadEntityFilter(string.Format(" FID='{0}' ", scanConfigID));

            DynamicObject scaCfg = BusinessDataServiceHelper.Load(Context, "UN_SCAN", null, oqlFilter).FirstOrDefault();

            var isCheck = Convert.ToBoolean(scaCfg["FCHECK"]);
            // These instance fields are overwritten on every call with the current configuration's
            // flags.
            calcLmtH = Convert.ToBoolean(scaCfg["FCalcLmtH"]);
            calcReceiveH = Convert.ToBoolean(scaCfg["FCalcReceiveH"]);
            calcPrdInstockH = Convert.ToBoolean(scaCfg["FCalcPrdInstockH"]);

            // 配套需要使用此字段 
            isSuite = Convert.ToBoolean(scaCfg["FIsSuite"]);
            var isLotFIFO = Convert.ToBoolean(scaCfg["FIsLotFIFO"]);
            // Counting forms always run in check mode: source bills are used as they are instead
            // of pushing draft target bills.
            if (StringUtils.EqualsIgnoreCase(FormId, "STK_StockCountInput") || StringUtils.EqualsIgnoreCase(FormId, "FA_CountingReport"))
            {
                isCheck = true;
            }

            // 获取扫描配置单据体数据，按序号排序
            var scanConfigurationEntry = scaCfg["ScanConfigurationEntry"] as DynamicObjectCollection;
            // Sorts the configuration rows by UNIndex so the field-count helper sees them in
            // configured order.
            var orderedConfigurationEntry = from p in scanConfigurationEntry
                                            orderby p["UNIndex"]
                                            select p;
            List<DynamicObject> sortedScanConfigurationEntry = orderedConfigurationEntry.ToList();
            // 获取扫描任务数量字段个数 大于1的时候不支持多单
            var qtyFieldCount = BarCodeTaskServiceHelper.GetQtyFieldCount(Context, sortedScanConfigurationEntry, createBillFormId);

            DynamicObject cbtObject = null;
            // The FA counting report uses the barcode item whose FBARCODEFIELDKEY is
            // FWtCardNumber. Every other form uses the first record from LoadBillData.
            if (StringUtils.EqualsIgnoreCase(FormId, "FA_CountingReport"))
            {
                var sncOql = OQLFilter.CreateHeadEntityFilter(string.Format("FBARCODEFIELDKEY='{0}'", Convert.ToString("FWtCardNumber")));
                cbtObject = BusinessDataServiceHelper.Load(Context, "BD_BarCodeItem", null, sncOql).FirstOrDefault();
            }
            else
            {
                cbtObject = BarCodeCommonServiceHelper.LoadBillData(Context, "BD_BarCodeItem",
                    4).FirstOrDefault();
            }

            DynamicObjectCollection BarCodeItemEntitys = cbtObject["BD_BARCODEITEMENTRY"] as
                DynamicObjectCollection;
            // Finds the barcode item row for the source form, comparing form ids without regard to
            // case. If none exists, an exception naming the form and the barcode item stops the
            // build.
            var sequenceNoDO = BarCodeItemEntitys.Where(p =>
                StringUtils.EqualsIgnoreCase(Convert.ToString(p["BILLFORMID_ID"]), Convert.ToString(FormId)))
                .FirstOrDefault();
            if (sequenceNoDO == null)
            {
                throw new Exception(string.Format(ResManager.LoadKDString("业务对象【{0}】，字段：【{1}】未配置条码属性！", "6c9d8f9e52974afe", "APP_ISVPAAC2016062210550"), srcMeta.Name.ToString(this.Context.UserLocale), cbtObject["Name"]));
            }
            // FieldKey names the serial-number field of the source form. Its entity gives the
            // entry collection read from each source bill and the entity key passed to the push.
            var seqFieldKey = Convert.ToString(sequenceNoDO["FieldKey"]);
            // 源单据-条码序列号字段
            var srcSeqNoEntryName = srcMeta.BusinessInfo.GetField(seqFieldKey).Entity.EntryName;
            var srcSeqNoEntryTableName = srcMeta.BusinessInfo.GetField(seqFieldKey).Entity.TableName;
            var srcSeqNoEntityKey = srcMeta.BusinessInfo.GetField(seqFieldKey).EntityKey;      // 源单据多条码序列号字段 单据体标识
            // The bill-number field is used later to record each source bill's number for
            // FSRCBILLNO.
            var N_BillNoField = srcMeta.BusinessInfo.GetBillNoField();

            // 目标单据-条码序列号字段
            FormMetadata targetSrcMeta = (FormMetadata)MetaDataServiceHelper.Load(Context, createBillFormId, true);
            var targetFieldList = targetSrcMeta.BusinessInfo.GetFieldList();
            // Same lookup for the target form. Its serial-number field's entity gives the entry
            // collection looped over in each target bill.
            var targeSequenceNoDO = BarCodeItemEntitys.Where(p =>
                StringUtils.EqualsIgnoreCase(Convert.ToString(p["BILLFORMID_ID"]), Convert.ToString(createBillFormId))).FirstOrDefault();
            if (targeSequenceNoDO == null)
            {
                throw new Exception(string.Format(ResManager.LoadKDString("单据{0}在条码属性中不存在", "6b2b287f2de84a90", "APP_ISVPAAC2016062210550"), createBillFormId));
            }
            var targetSeqFieldKey = Convert.ToString(targeSequenceNoDO["FieldKey"]);
            // 目标单据-条码序列号字段
            var targetSeqNoEntryName = targetSrcMeta.BusinessInfo.GetField(targetSeqFieldKey).Entity.EntryName;
            var targetSeqNoEntryTableName = targetSrcMeta.BusinessInfo.GetField(targetSeqFieldKey).EntityKey;      // 目标多条码序列号字段 单据体标识

            // The target form's main organisation field. Each target bill's organisation id is
            // read from it for packTaskEntry.
            var org = targetSrcMeta.BusinessInfo.MainOrgField; //获取业务主组织

            string linkEntryKey = string.Empty;
            if (!isCheck)
            {
                // In push mode the first link entity of the target form is read; the form must
                // define at least one link entity.
                linkEntryKey = targetSrcMeta.BusinessInfo.GetForm().LinkSet.LinkEntitys[0].Key;
                targetSrcMeta.BusinessInfo.GetEntity(linkEntryKey);
            }

            // The task entry's field list, passed to packTaskEntry to map values into each task
            // row.
            var scanFiledCollection = ((Entity)View.BusinessInfo.GetEntryEntity("FScanTaskEntity")).Fields;
            srcMeta.BusinessInfo.GetFieldList();
            targetSrcMeta.BusinessInfo.GetFieldList();

            // Clears the old task rows so the new selection replaces them instead of adding to
            // them.
            View.Model.DeleteEntryData("FScanTaskEntity");

            //是否带入整单数据
            bool isWhole = (bool)View.Model.GetValue("FIsWhole");
            // 获取源单编号 存储成Dictonary<源单ID，源单单据编号>
            Dictionary<long, string> srcSONo = new Dictionary<long, string>();
            // 获取源单数据 存储成Dictonary<源单ID，源单数据对象>
            Dictionary<long, DynamicObject> srcBillDict = new Dictionary<long, DynamicObject>();
            // 待做区分的单据ID
            HashSet<long> srcBillIdList = new HashSet<long>();
            // 已处理的单据体id
            HashSet<string> selectEntryIdList = new HashSet<string>();
            // 用于推单
            Dictionary<string, List<string>> seletedEntryIdDict = new Dictionary<string, List<string>>();

            // Collects the bills and entry ids to use. With isWhole, each bill contributes every
            // row of its serial-number entry. Otherwise each bill contributes only the entry rows
            // picked.
            foreach (ListSelectedRow entry in ListSelectedRows)
            {
                string entryPrimaryKeyValue = entry.EntryPrimaryKeyValue;

                // 未选择分录时带入整单数据
                if (entryPrimaryKeyValue.IsNullOrEmptyOrWhiteSpace())
                {
                    // A row without an entry key turns whole-bill mode on for the rest of the loop
                    // and for the filter later. Example: picking bill 1's entry 11 and then bill
                    // 2's header row records entry 11 for bill 1 and every entry of bill 2.
                    isWhole = true;
                }

                var primaryKeyRecord = ((DynamicObjectDataRow)entry.DataRow).DynamicObject as DynamicObject;
                // 源单必要参数
                var headId = Convert.ToInt64(primaryKeyRecord["FID"]);

                // 存在多个数量字段时不支持多单
                if (qtyFieldCount > 1 && srcBillIdList.Count() > 0 && !srcBillIdList.Contains(headId))
                {
                    this.View.ShowErrMessage(ResManager.LoadKDString("当前扫描配置存在多个数量字段,不支持多单！", "f4dd450e4962400c", "APP_ISVPAAC2016062210550"));
                    return;
                }
                // In whole-bill mode a bill already added is not loaded again, because all its
                // entries are recorded.
                if (isWhole && srcBillIdList.Contains(headId))
                {
                    continue;
                }
                srcBillIdList.Add(headId); // 添加过滤的单据内码

                // 此处为主键
                var bill_fltr = $" FID='{headId}' ";
                OQLFilter orderOQL = OQLFilter.CreateHeadEntityFilter(bill_fltr);
                // The source bill is loaded once per selected row, even when rows repeat a bill.
                // The dictionaries below keep only the first copy.
                DynamicObject srcBillDyObj = BusinessDataServiceHelper.Load(Context, FormId, null, orderOQL).FirstOrDefault();
                DynamicObjectCollection srcSeqNoDocEntry = srcBillDyObj[srcSeqNoEntryName] as DynamicObjectCollection;

                // 记录源单单据编号
                if (!srcSONo.ContainsKey(headId))
                {
                    var srcSONoText = N_BillNoField.DynamicProperty.GetValue(srcBillDyObj);
                    srcSONo.Add(headId, srcSONoText.ToString());
                }

                // 缓存源单数据对象
                if (!srcBillDict.ContainsKey(headId))
                {
                    srcBillDict.Add(headId, srcBillDyObj);
                }

                // 过滤重复单子之依据 判断是否是带单据体扫描
                if (isWhole || !selectEntryIdList.Contains(entryPrimaryKeyValue))
                {
                    List<string> entryIdLst = null;
                    // Keys are head ids as strings; each list gathers that bill's entry ids for
                    // the push.
                    if (seletedEntryIdDict.ContainsKey(headId.ToString()))
                    {
                        entryIdLst = seletedEntryIdDict[headId.ToString()];
                    }
                    else
                    {
                        entryIdLst = new List<string>(); ;
                        seletedEntryIdDict.Add(headId.ToString(), entryIdLst);
                    }

                    if (isWhole)
                    {
                        foreach (var e in srcSeqNoDocEntry)
                        {
                            selectEntryIdList.Add(e["Id"].ToString());
                            entryIdLst.Add(e["Id"].ToString());
                        }
                        continue;
                    }

                    selectEntryIdList.Add(entryPrimaryKeyValue.ToString());
                    entryIdLst.Add(entryPrimaryKeyValue.ToString());
                }
            }

            DynamicObject[] createBillDataS = null;
            // Check mode works on the loaded source bills directly. Push mode builds draft target
            // bills from the collected entry ids.
            if (isCheck)
            {
                createBillDataS = srcBillDict.Values.ToArray();
            }
            else
            {
                // 获取扫描配置中业务拆分的目标单据类型
                var billTypes = BarCodeBillServiceHelper.GetSourceBillTypes(Context, seletedEntryIdDict.Keys.FirstOrDefault().ToString(), FormId);
                var targetbillTypes = BarCodeBillServiceHelper.GetBillTypesByScanConfig(Context, scanConfigID, billTypes);
                if (targetbillTypes.IsNullOrEmptyOrWhiteSpace())
                {
                    throw new Exception(ResManager.LoadKDString("请在扫描配置维护【单据类型映射关系】", "f0b412ab8f244b7b", "APP_ISVPAAC2016062210550"));
                }
                bool p_PickBacklotmtrl = Convert.ToBoolean(scaCfg["FIgnoreLotPicking"]);
                // FIgnoreLotPicking from the configuration is passed to the push as the
                // lot-picking switch.
                createBillDataS = BarCodeBillServiceHelper.CreatePushDraftBill(Context, targetbillTypes, seletedEntryIdDict, FormId,
                    createBillFormId, srcSeqNoEntityKey, null, p_PickBacklotmtrl);
            }
            // Builds the creation settings once from the configuration id and shares them across
            // every entry row packed below.
            var barCodeCreateBillModel = BarCodeBillServiceHelper.InitCreateBillArgs(Context, Convert.ToInt64(scanConfigID));
            // 循环创建的目标单据主对象
            for (int currentBillRowIndex = 0; currentBillRowIndex < createBillDataS.Count(); currentBillRowIndex++)
            {

                // 创建目标单据对象
                DynamicObject createBill = createBillDataS[currentBillRowIndex];

                // 获取创建目标单据对象的单据结构
                var createBillEntryCollection = createBill[targetSeqNoEntryName] as DynamicObjectCollection;
                // Checked inside the loop, so an empty result never throws, but any bill throws
                // when the target form has no main organisation field.
                if (org == null)
                {
                    throw new Exception(ResManager.LoadKDString("源单主业务组织不存在", "f0b412ab8f244b7b", "APP_ISVPAAC2016062210530"));
                }
                // The organisation id stays 0 when a bill has no organisation set.
                DynamicObject org_Do = org.GetFieldValue(createBill) as DynamicObject;
                // 源单组织Id
                long srcBillorgId = 0;
                if (org_Do != null)
                {
                    srcBillorgId = Convert.ToInt64(org_Do["Id"]);
                }

                for (int currentBillEntrysRowIndex = 0; currentBillEntrysRowIndex < createBillEntryCollection.Count; currentBillEntrysRowIndex++)
                {
                    // 创建目标单据分录单据体对象
                    var createBill_Entry = createBillEntryCollection[currentBillEntrysRowIndex];

                    // 如果为选中状态 不带入整单或者当前分录为选中分录
                    if (!isCheck || isWhole || selectEntryIdList.Contains(createBill_Entry["Id"].ToString()))
                    {
                        BarCodeBillServiceHelper.packTaskEntry(Context, View, barCodeCreateBillModel, scanFiledCollection, srcSONo, srcBillDict,
                            createBill, createBill_Entry, srcBillorgId);
                    }
                }
            }

            // Refreshes the grid so the rows added through the model are shown before the optional
            // lot pass.
            this.View.UpdateView("FScanTaskEntity");
            // 如果启动批次先进先出

            if (isLotFIFO)
            {
                //扫描任务单据体，单据体数据
                DynamicObjectCollection scanTaskEntryDyObj = this.View.Model.DataObject["SCANTASKENTRY"] as DynamicObjectCollection;
                //获取满足批次先进先出的物料并标识
                BarCodeTaskServiceHelper.PackTaskEntryByLotFIFO(Context, View, scanTaskEntryDyObj);
                this.View.UpdateView("FScanTaskEntity");
            }
            //回填源单编号
            this.View.Model.SetValue("FSRCBILLNO", string.Join(",", srcSONo.Values.ToArray()));
            // Rebuilds the summary from the task rows created above.
            BarCodeBillServiceHelper.packSumEntry(Context, View);
        }

        public DynamicObjectCollection Load(string formId, string select, string filter)
        {
            // The select string is turned into query items, and the filter is applied as a keyed
            // filter clause on formId.
            var arg = new QueryBuilderParemeter()
            {
                FormId = formId,
                SelectItems = SelectorItemInfo.CreateItems(select),
                FilterClauseWihtKey = filter
            };
            // Runs the query in the current context and returns the matching rows.
            return QueryServiceHelper.GetDynamicObjectCollection(Context, arg);
        }
    }
}
