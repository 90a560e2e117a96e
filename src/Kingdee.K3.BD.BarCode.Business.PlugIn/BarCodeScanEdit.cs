/*
 * Runs the barcode scanning bill. Each value typed into FScanCode is checked against the repeat-in
 * and repeat-out system parameters, parsed by the explain service and written as a row of the
 * detail entity. When matching is on, the row is also tied to an entry row of the chosen source
 * bill using the barcode rule's match items. On SAVE, SummaryScanDetail_New folds the detail rows
 * into the summary entity and builds per-row barcode quantity and serial maps. The split-submit
 * button sends those rows and maps to the bill-creation service, saves the user's defaults and
 * opens a fresh scan page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Resources;

using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.App.Core;
using Kingdee.K3.BD.BarCode.Core;
using Kingdee.K3.BD.BarCode.Core.DataModel.Service;
using Kingdee.K3.BD.BarCode.ServiceHelper;



namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 条码扫描业务端表单插件
    /// </summary>
    [Description("条码扫描业务端表单插件"), HotUpdate]
    public partial class BarCodeScanEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// Key of the grid that receives one row per scanned barcode. The barcode-to-row
        /// dictionaries store zero-based row indexes of this entity, so any code that inserts or
        /// deletes its rows must keep those dictionaries in step.
        /// </summary>
        private const string ScanDetailEntityKey = "FScanDetailEntity";

        /// <summary>
        /// Key of the grid that holds the summarized rows. SummaryScanDetail_New rebuilds it on
        /// SAVE, and the submit button only calls the creation service when this entity has at
        /// least one row.
        /// </summary>
        private const string ScanSummaryEntityKey = "FScanSummaryEntity";

        //缓存特征权限标识
        private string _permissionConst = string.Empty;

        //允许删除标识
        private bool isAllowDelete;

        //生成单据失败标志
        private bool isFailure;

        //每次默认扫描数量
        private int defaultScanNumber = 1;

        //是否匹配源单逻辑
        private bool needMatchToSourceBill;

        //源单单据类型
        private string sourceBillFormId = string.Empty;

        //源单表单元数据
        private FormMetadata billFormMetaData;

        //生成单据表单元数据
        private FormMetadata tagbillFormMetaData;

        //返回的源单内容Model
        private DynamicObject doSourceBillInfo;

        //条码规则对象
        private DynamicObject barcodeRule;

        /// <summary>
        /// Form id of the bill to be generated. DataChanged, BeforeF7Select, GetDefaultByUserID and
        /// the submit handler all set it, and a SAVE in status Z or A is cancelled while it is
        /// blank.
        /// </summary>
        private string createBillFormId = string.Empty;

        //条码规则集合
        private DynamicObject[] barcodeRuleEntities;

        //有效条码和行号映射
        private Dictionary<string, int> validCodeAndRowMapping = new Dictionary<string, int>();

        //有效条码和行数量映射
        private Dictionary<string, decimal> validCodeAndQtyMapping = new Dictionary<string, decimal>();

        //有效条码和行数量映射（汇总）
        private Dictionary<string, int> validCodeAndSumRowMapping = new Dictionary<string, int>();

        //有效行码和源单单据头ID映射
        private Dictionary<string, long> validCodeAndSumSrcEntryIDMapping = new Dictionary<string, long>();

        //有效条码和汇总数量映射
        private Dictionary<int, Dictionary<string, decimal>> validSumRowMapping = new Dictionary<int, Dictionary<string, decimal>>();

        //有效条码和汇总序列号映射
        private Dictionary<int, Dictionary<string, string>> validSumRowSeriMapping = new Dictionary<int, Dictionary<string, string>>();

        //无效条码和行号映射
        private Dictionary<int, string> invalidCodeAndRowMapping = new Dictionary<int, string>();

        //无效条码和行号映射
        private Dictionary<int, string> invalidCodeAndRowSeriMapping = new Dictionary<int, string>();

        //源单编号
        private string sourceBillNo = string.Empty;

        //源单ID
        private long sourceBillId;

        //源单匹配项集合
        private List<Dictionary<Field, Field>> lstMatchItem = new List<Dictionary<Field, Field>>();

        //源单匹配项集合(汇总)
        private List<Dictionary<Field, Field>> lstSumMatchItem = new List<Dictionary<Field, Field>>();

        //未匹配条码和行映射关系
        private Dictionary<string, int> noMatchCodeAndRowMapping = new Dictionary<string, int>();

        //系统参数
        private BarCodeSysParamsModel barcodeSysParm;

        //条码规则ID
        private long barcodeRuleId;

        //新条码规则Id
        private long barcodeRuleNewId;

        //是否条码规则
        private bool isCKBarCodeRule;

        //源单物料字段所在实体标识
        private string srcEntryKey;

        //源单物料字段标识
        private string srcMaterialIdKey;

        //源单物料字段属性名
        private string srcMaterialIdPropName;

        //源单数量字段标识
        private string srcQtyKey;

        //源单物料字段所在实体
        private Entity srcEntryEntity;

        //生成单据物料字段所在实体标识
        private string createEntryKey;

        //生成单据物料字段标识
        private string createMaterialIdKey;

        //生成单据物料字段属性名
        private string createMaterialIdPropName;

        //生成单据数量字段标识
        private string createQtyKey;

        //匹配数据
        /// <summary>
        /// 记录匹配项的值和单据头分录ID、单据体分录ID对应关系:Dictionary MATERIALMASTERID分录映射ID
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> dctMatchData = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Holds the summary collection from the last SummaryScanDetail_New run that produced rows.
        /// GetNewQtyByMatchData_New reads quantities from it.
        /// </summary>
        private DynamicObjectCollection doSummaryDatas;

        #region 重写事件

        /// <summary>
        /// 界面初始化
        /// </summary>
        /// <param name="e"></param>
        public override void OnInitialize(InitializeEventArgs e)
        {
            //进度日志
            BarCodeLog.InitLog(base.Context, "ScanEdit", "CloudIDE", Guid.NewGuid().ToString());
            // The log session is opened before the base initialization and uses a new GUID for
            // each initialization. BeforeClosed ends it with BarCodeLog.EndLog. The permission key
            // cached next is passed to BarCodeCommon.CheckPermission when the user generates a
            // bill.
            base.OnInitialize(e);
            //缓存当前特征权限类别
            _permissionConst = ((DynamicFormOpenParameter)View.OpenParameter).SubSystemId == "SCP" ? "SCP_BarCodeScan" : "BD_BarCodeScan";
        }

        /// <summary>
        /// Pairs with OnInitialize: the log session opened there is closed here after the base
        /// close handling.
        /// </summary>
        public override void BeforeClosed(BeforeClosedEventArgs e)
        {
            base.BeforeClosed(e);
            BarCodeLog.EndLog();
        }

        /// <summary>
        /// 创建新数据
        /// </summary>
        /// <param name="e"></param>
        public override void AfterCreateNewData(EventArgs e)
        {
            // The order matters. InitNewVaraible zeroes barcodeRuleId, sourceBillFormId and the
            // cached rule entities, and GetDefaultByUserID then restores the saved rule, source
            // and target. Calling them the other way round would wipe the restored defaults.
            InitNewVaraible();
            //上次默认值并赋值
            GetDefaultByUserID();
        }

        /// <summary>
        /// 绑定数据
        /// </summary>
        /// <param name="e"></param>
        public override void AfterBindData(EventArgs e)
        {
            // The lookup filters on the two bill-name fields are applied each time data is bound,
            // so a newly created or reloaded record gets them as well.
            InitBillNameFilter();
        }

        /// <summary>
        /// 初始化源单单据名称和生成单据名称的过滤，固定过滤为单据
        /// </summary>
        private void InitBillNameFilter()
        {
            // Both fields are cast to BaseDataField below. The cast throws InvalidCastException if
            // either key resolves to another field type.
            Field fieldSource = this.View.BusinessInfo.GetField("FSourceBillName");
            Field fieldCreate = this.View.BusinessInfo.GetField("FCreatedBillName");
            BarCodeCommonServiceHelper.GetBarCodeBillFilter(base.Context, (BaseDataField)fieldSource);
            BarCodeCommonServiceHelper.GetBarCodeBillFilter(base.Context, (BaseDataField)fieldCreate);
        }

        /// <summary>
        /// 单据体界面操作，提交之前获取单据头Model中的属性
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeDoOperation(BeforeDoOperationEventArgs e)
        {
            // The status is read once, before the switch, because both the SAVE and CLOSE branches
            // depend on it.
            string status = Convert.ToString(this.View.Model.GetValue("FDocumentStatus"));
            // The operation code is upper-cased, so "Save" and "SAVE" take the same branch.
            switch (e.Operation.FormOperation.Operation.ToUpperInvariant())
            {
                case "SAVE":
                    // The summary is rebuilt only while the status is Z or A. In any other status
                    // the record saves with its existing summary rows, but the quantity limit
                    // below is still checked.
                    if (StringUtils.EqualsIgnoreCase(status, "Z") || StringUtils.EqualsIgnoreCase(status, "A"))
                    {
                        // With no target bill chosen the save is cancelled. The break also skips
                        // the quantity check, because nothing is saved.
                        if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.createBillFormId))
                        {
                            this.View.ShowMessage(ResManager.LoadKDString("请先选择生成单据名称！", "f5502ba0733042e9", "APP_ISVPAAC2016062210550"), MessageBoxType.Notice);
                            e.Cancel = true;
                            break;
                        } 
                        // The target metadata is loaded here if DataChanged has not loaded it yet.
                        // GetMatchRuleContentByTagBillName, called inside SummaryScanDetail_New,
                        // reads tagbillFormMetaData.
                        if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.tagbillFormMetaData))
                        {
                            tagbillFormMetaData = (FormMetadata)MetaDataServiceHelper.Load(this.Context, createBillFormId, true);
                        }
                        SummaryScanDetail_New();
                    }

                     
                    // FQTY is read without a row index, and the value must fit in an Int32. The
                    // matching methods convert quantities with Convert.ToInt32, which throws for
                    // values such as 3000000000. Anything above 2147483647 cancels the save.
                    decimal nCount = Convert.ToDecimal(this.View.Model.GetValue("FQTY"));
                    if (nCount > int.MaxValue)
                    {
                        this.View.ShowNotificationMessage("扫描数量录入过大(大于2147483647)，请重新录入！");
                        e.Cancel = true;
                    } 
                    break;
                // The system parameters are loaded only if an earlier scan has not cached them.
                // They are fetched for the current organization and sourceBillFormId.
                case "CLOSE":
                    //关闭时自动保存
                    barcodeSysParm = barcodeSysParm ?? (BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(base.Context, base.Context.CurrentOrganizationInfo.ID, sourceBillFormId));
                    // Auto-save on close needs all three: the parameter switch on, status Z or A,
                    // and unsaved changes. Otherwise the form closes without an extra save.
                    if (barcodeSysParm.AutoSaveScanRecord)
                    {
                        if (StringUtils.EqualsIgnoreCase(status, "Z") || StringUtils.EqualsIgnoreCase(status, "A"))
                        {
                            if (this.Model.DataChanged)
                            {
                                this.View.InvokeFormOperation(FormOperationEnum.Save);
                            }
                        } 
                    }
                    // isFailure is set by the submit handler when bill creation throws. On close,
                    // such a record is moved to status C and saved again.
                    if (this.isFailure)
                    {
                        this.View.Model.SetValue("FDocumentStatus", "C");
                        this.View.InvokeFormOperation(FormOperationEnum.Save);
                    }
                    break;
            }
            // The base handler runs last, so it sees any e.Cancel set by the branches above.
            base.BeforeDoOperation(e);
        }

        /// <summary>
        /// 字段更新前
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeUpdateValue(BeforeUpdateValueEventArgs e)
        {
            base.BeforeUpdateValue(e);
            switch (e.Key.ToUpperInvariant())
            {
                case "FSCANCODE":
                    string barCode = e.Value.ToString();
                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(barCode))
                    {
                        //刷新条码规则
                        DynamicObject createBillName = this.View.Model.GetValue("FCREATEDBILLNAME") as DynamicObject;
                        // The target form id comes from the bill-name base-data object and becomes
                        // an empty string when no target bill is selected. The system parameters
                        // below are looked up with it.
                        string formId = (createBillName==null) ? "":Convert.ToString(createBillName["Id"]); 
                        UNWLogger.Info(base.Context, "BarCodeScanEdit AnalyseBarCode", ResManager.LoadKDString("BeforeUpdateValue开始", "78e1539e8de74fce", "APP_ISVPAAC2016062210550") + barCode);
                        // The parameters are fetched on every scan for the current organization
                        // and the chosen target form. A null result skips both repeat checks.
                        BarCodeSysParamsModel scanSysParm = BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(base.Context, base.Context.CurrentOrganizationInfo.ID, formId);
                        // When repeated inbound scanning is not allowed, the barcode's stored
                        // inventory status is read. The scan is rejected only if GetBarCodeStatus
                        // returns true and the target form maps to "1" in
                        // BarCodeConst.KEY2INVTYPE.
                        if (scanSysParm != null && !scanSysParm.IsSameCodeRepeatIn)
                        {
                            bool isInStatus = GetBarCodeStatus(this.Context, barCode, string.Empty);
                            //只有采购入库来源才去判断是否已经入库
                            if (isInStatus && BarCodeConst.KEY2INVTYPE.ContainsKey(formId) && BarCodeConst.KEY2INVTYPE[formId].Equals("1"))
                            {
                                // This rejection throws rather than setting e.Cancel, so the
                                // exception leaves BeforeUpdateValue with its localized text. The
                                // field update does not complete.
                                throw new Exception(ResManager.LoadKDString("当前条码【", "92d54ea4836c45d0", "APP_ISVPAAC2016062210550") + barCode + ResManager.LoadKDString("】已经入库，不允许扫描！", "b379da0445924f82", "APP_ISVPAAC2016062210550"));
                            }
                        }
                        // When repeated outbound scanning is not allowed, a target form is
                        // required. IsCanOutScan then decides whether this barcode may be scanned
                        // for that form, and a false result cancels the update with a notice.
                        if (scanSysParm!=null && !scanSysParm.IsSameCodeRepeatOut)
                        {
                            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(formId))
                            {

                                // The notice text goes through LoadKDString three times with
                                // different keys. The innermost call supplies the text that is
                                // shown.
                                this.View.ShowMessage(ResManager.LoadKDString(ResManager.LoadKDString(ResManager.LoadKDString("请先选择生成单据名称！", "f5502ba0733042e9", "APP_ISVPAAC2016062210550"), "af9bdd7c5e6d4abc", "APP_ISVPAAC2016062210550"), "0011019000003170", SubSystemType.BD), MessageBoxType.Notice);
                                e.Cancel = true;
                                return;
                            }
                            bool isSizeCode = BarCodeCommonServiceHelper.IsCanOutScan(base.Context, barCode, formId);
                            if (!isSizeCode)
                            {
                                 
                                this.View.ShowMessage(ResManager.LoadKDString("当前条码【" + barCode + ResManager.LoadKDString("】已经出库，不允许扫描！", "b11f35b68c9f45d7", "APP_ISVPAAC2016062210550"), "0011019000003170", SubSystemType.BD), MessageBoxType.Notice);
                                e.Cancel = true;
                                return;
                            } 
                        }


                        // With the rule checkbox ticked, a rule must be selected before any scan.
                        // Otherwise barcodeRuleId is reset to 0, so ExplainAnalyseBarCode passes 0
                        // to the explain service and takes the rule id from the BarCodeRule_Id of
                        // the result.
                        if (this.isCKBarCodeRule)
                        {
                            DynamicObject barcodeRuleobj = this.View.Model.GetValue("FBarCodeRule") as DynamicObject;
                            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(barcodeRuleobj))
                            {
                                this.View.ShowMessage(ResManager.LoadKDString("请选择条码规则!", "811a54b853f74bff", "APP_ISVPAAC2016062210550"), MessageBoxType.Notice);
                                e.Cancel = true;
                                return;
                            }
                        }
                        else
                        {
                            this.barcodeRuleId = 0;
                        }
                        UNWLogger.Info(base.Context, "BarCodeScanEdit AnalyseBarCode", ResManager.LoadKDString("AnalyseBarCode开始", "273cba0aa8e9406a", "APP_ISVPAAC2016062210550") + barCode);
                        // AnalyseBarCode does the actual work: repeat handling, parsing, matching
                        // and writing the detail row. The log lines around it bracket that work
                        // for one barcode.
                        this.AnalyseBarCode(barCode);
                        UNWLogger.Info(base.Context, "BarCodeScanEdit AnalyseBarCode", ResManager.LoadKDString("AnalyseBarCode结束", "50880294a810495c", "APP_ISVPAAC2016062210550") + barCode);
                        // Clearing e.Value and cancelling the update keeps the scanned text out of
                        // the model, so the scan box never holds a committed value. Focus goes
                        // back to it for the next scan.
                        e.Value = "";
                        Control ctrol = this.View.GetControl("FScanCode");
                        ctrol.SetFocus();
                        e.Cancel = true;
                        UNWLogger.Info(base.Context, "BarCodeScanEdit BeforeUpdateValue", "newScanBarCode" + barCode);
                        
                    }
                    break;
                // Turning on source matching needs both the source bill type and the source bill
                // number. Otherwise the change is cancelled, and DataChanged never runs
                // MatchScanData. The local needMatchToSourceBill shadows the field, which is only
                // updated in DataChanged.
                case "FISMAPTOSOURCEBILL":
                    DynamicObject doSourceBillName = this.View.Model.GetValue("FSOURCEBILLNAME") as DynamicObject;
                    string sourceBillId = Convert.ToString(this.View.Model.GetValue("FSOURCEBILLID"));
                    bool needMatchToSourceBill = Convert.ToBoolean(e.Value);
                    if (needMatchToSourceBill)
                    {
                        if (ObjectUtils.IsNullOrEmpty(doSourceBillName)
                            || ObjectUtils.IsNullOrEmptyOrWhiteSpace(sourceBillId))
                        {
                            this.View.ShowMessage(ResManager.LoadKDString("匹配源单，请先输入源单单据类型和源单单据编号。", "0011019000003240", SubSystemType.BD), MessageBoxType.Notice);
                            e.Cancel = true;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// 取指定条码的状态
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="barCode"></param>
        /// <param name="formID"></param>
        /// <returns></returns>
        public static bool GetBarCodeStatus(Context ctx, string barCode, string formID)
        {
            // Reads FBARCODEINVSTATUS for one barcode through a parameterized query. It returns
            // true only when that status equals "1", compared without case. No row, a null value
            // or a blank value all give false. The formID argument does not appear in the query.
            string sql = string.Empty;
            sql = @" SELECT FBARCODEINVSTATUS FROM T_BD_BARCODEMAIN
                                    WHERE FBARCODE=@barCode";
            List<SqlParam> paramList = new List<SqlParam>();
            paramList.Add(new SqlParam("@barCode", KDDbType.String, barCode));
            string status = DBUtils.ExecuteScalar<string>(ctx, sql, "", paramList.ToArray());
            if (!string.IsNullOrWhiteSpace(status))
            {
                if (StringUtils.EqualsIgnoreCase(status, "1"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 字段值改变
        /// </summary>
        /// <param name="e"></param>
        public override void DataChanged(DataChangedEventArgs e)
        {
            // Each branch keeps the plug-in's cached fields in step with a header field after its
            // value has been committed.
            base.DataChanged(e);
            switch (e.Field.Key.ToUpperInvariant())
            {
                case "FSOURCEBILLNAME":
                    // The new value of the source bill-name field is its form id. The bill number
                    // and id are reset because a number belongs to one bill type.
                    this.sourceBillFormId = e.NewValue as string;
                    DynamicObject doSourceBillName = this.View.Model.GetValue("FSOURCEBILLNAME") as DynamicObject;
                    this.sourceBillNo = "";
                    this.sourceBillId = 0;
                    this.View.Model.SetValue("FSOURCEBILLID", null);
                    //如果所选类型不是“单据”，则不允许编辑源单编码
                    this.View.GetControl("FSourceBillId").Enabled = doSourceBillName == null || Convert.ToInt32(doSourceBillName["ModelTypeId"]) == 100;

                    // Loads the source field keys (material field, entry, quantity field) for the
                    // new type, then clears the match flags and match records that were built
                    // against the previous type.
                    GetSourceBillTypeKeyProperty(this.sourceBillFormId);
                    ClearMatchData();
                    break;
                case "FSOURCEBILLID":
                    // Loading the source bill needs both a source form id and a number. The bill's
                    // metadata is reloaded each time the number changes and is kept in
                    // billFormMetaData, which the matching methods read.
                    this.sourceBillNo = e.NewValue as string;
                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.sourceBillFormId) && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.sourceBillNo))
                    {
                        billFormMetaData = (FormMetadata)MetaDataServiceHelper.Load(this.Context, this.sourceBillFormId, true);
                        Field billNoField = this.billFormMetaData.BusinessInfo.GetBillNoField();
                        // Single quotes are doubled before the number is embedded in the OQL
                        // filter. For example, AB'1 becomes the condition FBillNo = 'AB''1'. The
                        // doubling is undone at the not-found message so the user sees the number
                        // as typed.
                        this.sourceBillNo = this.sourceBillNo.Replace("'", "''");
                        string whereValue = string.Format("{0} = '{1}' ", billNoField.Key, this.sourceBillNo);
                        OQLFilter filter = OQLFilter.CreateHeadEntityFilter(whereValue);
                        // Only the first bill whose number field equals the value is kept. Its
                        // entry collections are what IsMatchSourceBillByMatchItem searches.
                        this.doSourceBillInfo = BusinessDataServiceHelper.Load(this.Context, this.sourceBillFormId, null, filter).FirstOrDefault();

                        // When no bill has that number, a notification names it, the number field
                        // is cleared and the method returns. doSourceBillInfo is left as the
                        // failed lookup's result.
                        if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.doSourceBillInfo))
                        {
                            this.sourceBillNo = this.sourceBillNo.Replace("''", "'");
                            this.View.ShowNotificationMessage(string.Format(ResManager.LoadKDString("当前源单不存在【{0}】，请检查！", "59621fae77b4492e", "APP_ISVPAAC2016062210550"), this.sourceBillNo));
                            this.View.Model.SetValue("FSOURCEBILLID", null);
                            return;
                        }
                        //在匹配的情况下更新匹配的数据
                        if (this.needMatchToSourceBill)
                        {
                            // When matching is on, the match items are rebuilt and every detail
                            // row is matched again against the newly loaded bill.
                            this.lstMatchItem = GetMatchRuleContent();
                            this.MatchScanData();
                        }
                    }
                    break;
                case "FALLOWDELETE":
                    // isAllowDelete switches AnalyseBarCode's repeat path into subtract mode: a
                    // rescan reduces or removes the row instead of adding to it.
                    this.isAllowDelete = Convert.ToBoolean(e.NewValue);
                    break;
                case "FISMAPTOSOURCEBILL":
                    // Switching matching on rebuilds the match items and re-matches all rows.
                    // Switching it off resets every row's FIsMatched flag and the match records.
                    this.needMatchToSourceBill = Convert.ToBoolean(e.NewValue);
                    if (this.needMatchToSourceBill)
                    {
                        this.lstMatchItem = GetMatchRuleContent();
                        this.MatchScanData();
                    }
                    else
                    {
                        //不匹配的情况下清除源单匹配的数据
                        this.ClearMatchData();
                    }
                    break;
                case "FBARCODERULE":
                    // The rule's Id is converted to Int32 before it is stored in the long field.
                    // The rule entities are reloaded so that GetMatchRuleContent and
                    // GetMatchRuleContentByTagBillName see the new rule's entries.
                    this.barcodeRule = this.View.Model.GetValue("FBarCodeRule") as DynamicObject;
                    this.barcodeRuleId = barcodeRule == null ? 0 : Convert.ToInt32(barcodeRule["Id"]);
                    barcodeRuleEntities = BarCodeCommonServiceHelper.GetBarCodeRuleById(base.Context, barcodeRuleId);
                    break;
                case "FDEFAULTSCANNUMBER":
                    // Only zero is rejected and reset to 1. A negative value such as -2 is kept
                    // and later used as the row quantity or the repeat step.
                    this.defaultScanNumber = Convert.ToInt32(e.NewValue);
                    if (this.defaultScanNumber==0)
                    {
                        this.View.ShowNotificationMessage(ResManager.LoadKDString("每次默认扫描数量不可为0！", "0011019000003081", SubSystemType.BD));
                        this.View.Model.SetValue("FDEFAULTSCANNUMBER", 1);
                    }
                    break;
                case "FCREATEDBILLNAME":
                    // Changing the target bill reloads its metadata, or clears it when blank. The
                    // bill type is cleared because the lookup in BeforeF7Select offers only types
                    // of the selected target bill.
                    this.createBillFormId = e.NewValue as string;
                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(createBillFormId))
                    {
                        tagbillFormMetaData = (FormMetadata)MetaDataServiceHelper.Load(this.Context, createBillFormId, true);
                    }
                    else
                    {
                        tagbillFormMetaData = null;
                    }
                    this.View.Model.SetValue("FCreatedBillType", null);
                    break;
                case "FCKBARCODERULE":
                     // Unchecking the rule option clears the rule field and all three cached rule
                     // values. The next scan then runs ExplainAnalyseBarCode with rule 0.
                     isCKBarCodeRule = Convert.ToBoolean(e.NewValue);
                    //单据带入单据体默认值
                    if (!this.isCKBarCodeRule)
                    {
                        this.View.Model.SetValue("FBARCODERULE", 0);
                        this.barcodeRuleId = 0;
                        this.barcodeRule = null;
                        this.barcodeRuleEntities = null; 
                    }
                    break;
            }
        }

        /// <summary>
        /// F7弹出前
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            // Each branch narrows or replaces the F7 lookup for one header field before it opens.
            switch (e.FieldKey.ToUpperInvariant())
            {
                // The source bill picker opens only when a source type is chosen and its
                // ModelTypeId is 100. ShowSelectBillForm opens it and sets the number in its
                // callback.
                case "FSOURCEBILLID":
                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.sourceBillFormId))
                    {
                        DynamicObject doSourceBillName = this.View.Model.GetValue("FSOURCEBILLNAME") as DynamicObject;
                        if (doSourceBillName != null)
                        {
                            //只有所选类型是“单据”时才允许选择源单编码
                            if (Convert.ToInt32(doSourceBillName["ModelTypeId"]) == 100)
                            {
                                this.ShowSelectBillForm(this.sourceBillFormId);
                            }
                        }
                    }
                    else
                    {
                        this.View.ShowNotificationMessage(ResManager.LoadKDString("请先选择业务对象名称！", "0011019000003816", SubSystemType.BD));

                    }
                    break;
                case "FSOURCEBILLNAME":
                case "FCREATEDBILLNAME":
                    // When a rule is required, both bill-name lookups are limited to the bills
                    // listed in the rule's BD_BARCODERULEENTRYToBill entry. For example, bill ids
                    // X and Y give the filter FID IN ('X','Y').
                    if (this.isCKBarCodeRule)
                    {
                        this.barcodeRule = this.View.Model.GetValue("FBarCodeRule") as DynamicObject;
                        this.barcodeRuleId = barcodeRule == null ? 0 : Convert.ToInt32(barcodeRule["Id"]);
                        if (barcodeRuleId == 0)
                        {
                            this.View.ShowNotificationMessage(ResManager.LoadKDString("请先选择条码规则！", "0011019000003169", SubSystemType.BD));
                            e.Cancel = true;
                            return;
                        }
                        // GetBarCodeRuleById returns a collection, and only its first element's
                        // bill list is used for the filter.
                        var doBarCodeRuleGenBillType = BarCodeCommonServiceHelper.GetBarCodeRuleById(base.Context, barcodeRuleId).FirstOrDefault();
                        DynamicObjectCollection doBarCodeRuleGenBillTypeEntity = doBarCodeRuleGenBillType["BD_BARCODERULEENTRYToBill"] as DynamicObjectCollection;
                        List<string> listGenBillTypeId = doBarCodeRuleGenBillTypeEntity.Select(q => Convert.ToString(q["BillId_Id"])).ToList();

                        string FFormId = "FID";

                        string filterString = string.Format("{0} IN ('{1}')", FFormId, string.Join("','", listGenBillTypeId));
                        e.ListFilterParameter.Filter = filterString;
                    }
                    break;
                case "FCREATEDBILLTYPE":
                    // The bill-type lookup is limited to the types that GetBillTypesByBillName
                    // returns for the target bill. An empty result leaves the lookup unfiltered.
                    DynamicObject tagbillFormName = this.View.Model.GetValue("FCREATEDBILLNAME") as DynamicObject;
                    this.createBillFormId = (tagbillFormName == null) ? "" : Convert.ToString(tagbillFormName["Id"]);
                    if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.createBillFormId))
                    {
                        this.View.ShowMessage(ResManager.LoadKDString(ResManager.LoadKDString(ResManager.LoadKDString("请先选择生成单据名称！", "f5502ba0733042e9", "APP_ISVPAAC2016062210550"), "af9bdd7c5e6d4abc", "APP_ISVPAAC2016062210550"), "0011019000003170", SubSystemType.BD), MessageBoxType.Notice);
                        e.Cancel = true;
                        return;
                    }
                    var billTypes = BarCodeScanServiceHelper.GetBillTypesByBillName(base.Context, createBillFormId);
                    if (!ObjectUtils.IsNullOrEmpty(billTypes) && billTypes.Count > 0)
                    {
                        string billTypeFilterString = string.Format("FBILLTYPEID IN ('{0}')", string.Join("','", billTypes));
                        e.ListFilterParameter.Filter = billTypeFilterString;
                    }
                    break;
            }
        }
       
        /// <summary>
        /// 工具栏点击事件
        /// </summary>
        /// <param name="e"></param>
        public override void BarItemClick(BarItemClickEventArgs e)
        {
            base.BarItemClick(e);

            switch (e.BarItemKey.ToUpperInvariant())
            {
                // Opens the scan log list in a new main tab, with this page as its parent and
                // single selection.
                case "TBBTNSCANLOG":
                    //查看日志
                    ListShowParameter param = new ListShowParameter();
                    param.ParentPageId = View.PageId;
                    param.MultiSelect = false;
                    param.FormId = "BD_BarCodeScanLog";
                    param.OpenStyle.ShowType = ShowType.MainNewTabPage;
                    this.View.ShowForm(param);
                    break;
                // Generating a bill runs these checks in order: no unsaved changes, status not
                // already B, permission granted, a target bill type given, at least one summary
                // row, and a rule that lists the target bill. Any failed check stops with a
                // message.
                case "TBSPLITSUBMIT"://
                    //判断是否存在单据体数据是否已经改变
                    if (this.View.Model.DataChanged)
                    {
                        this.View.ShowErrMessage(ResManager.LoadKDString("数据已更改,请先保存！", "0011019000003087", SubSystemType.BD));
                        return;
                    }
                    //执行生成单据业务
                    string billSts = Convert.ToString(this.View.Model.GetValue("FDocumentStatus"));
                    // Status B is what this handler writes after a successful generation, so
                    // reaching it blocks a second generation from the same record.
                    if (StringUtils.EqualsIgnoreCase(billSts, "B"))
                    {
                        this.View.ShowErrMessage(ResManager.LoadKDString("已经生成单据，不能重复生成。", "0011019000003278", SubSystemType.BD));
                        return;
                    }
                    //验证权限
                    if (!BarCodeCommon.CheckPermission(base.Context, _permissionConst, "57074a7d59fae3"))
                    {
                        this.View.ShowMessage(ResManager.LoadKDString("您没有生成单据的权限！", "0011019000003086", SubSystemType.BD), MessageBoxType.Notice);
                        return;
                    }
                    //生成目标单据名称
                    DynamicObject createBillName = this.View.Model.GetValue("FCreatedBillName") as DynamicObject;
                    // The target bill's Id is read with "as string". A non-string id becomes null
                    // and then fails IsAvailableRule, which rejects blank names.
                    this.createBillFormId = createBillName != null ? createBillName["Id"] as string : string.Empty;
                    //生成目标单据类型
                    DynamicObject createBillType = this.View.Model.GetValue("FCreatedBillType") as DynamicObject;
                    string createdBillType = createBillType != null ? createBillType["Id"] as string : string.Empty;
                    if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(createdBillType))
                    {
                        this.View.ShowMessage(ResManager.LoadKDString("请录入生成单据类型以提交单据！", "0011019000003171", SubSystemType.BD), MessageBoxType.Notice);
                        return;
                    }

                    // With no summary rows the click does nothing and shows no message.
                    if (this.View.Model.GetEntryRowCount(ScanSummaryEntityKey) > 0)
                    {
                        // The rule is re-read from the field, because ExplainAnalyseBarCode writes
                        // the rule resolved for each scan into FBarCodeRule.
                        this.barcodeRule = this.View.Model.GetValue("FBarCodeRule") as DynamicObject;
                        this.barcodeRuleId = barcodeRule == null ? 0 : Convert.ToInt32(barcodeRule["Id"]);
                        var doBarCodeRuleGenBillType = BarCodeCommonServiceHelper.GetBarCodeRuleById(base.Context, barcodeRuleId).FirstOrDefault();
                        // IsAvailableRule returns true only if the rule's bill list contains the
                        // target form id.
                        if (!IsAvailableRule(doBarCodeRuleGenBillType, this.createBillFormId))
                        {
                            this.View.ShowMessage(ResManager.LoadKDString("条码规则不支持生成单据名称！", "0011019000003084", SubSystemType.BD), MessageBoxType.Notice);
                            return;
                        }
                        // The outer try catches errors from reading the summary entity and from
                        // the save and refresh at the end. The inner try handles failures of the
                        // creation service itself.
                        try
                        {
                            // Schema 
                            Entity targetEntity = View.BusinessInfo.GetEntity(ScanSummaryEntityKey);
                            DynamicObjectCollection selectedRows = Model.GetEntityDataObject(targetEntity);
                            // curUserId receives the scan record's primary key value, and that is
                            // what is passed to CreateNewBillBySource.
                            long curUserId = Convert.ToInt64(this.View.Model.GetPKValue());
                            long billId = 0;
                            //扫描保存成功
                            bool isSave = Convert.ToBoolean(this.Model.GetValue("FIsSave"));
                            //扫描提交成功
                            bool isAudit = Convert.ToBoolean(this.Model.GetValue("FIsAudit"));
                            try
                            {
                                // Without a source type, or with matching off, the target form id
                                // is used as the source form id. This overwrites the field, and
                                // the value is also the one saved as the user's default in
                                // AfterCreateBillAutoNewBill.
                                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.sourceBillFormId) || !this.needMatchToSourceBill)
                                {
                                    this.sourceBillFormId = this.createBillFormId;
                                }
                                // The source bill id is taken from the loaded source bill so it
                                // agrees with the number shown on the form.
                                if (this.doSourceBillInfo != null)
                                {
                                    this.sourceBillId = Convert.ToInt64(this.doSourceBillInfo["Id"]);
                                }
                                //生成目标单据并下推（或关联）下层的单据
                                var dctRst = BarCodeScanServiceHelper.CreateNewBillBySource(base.Context, this.createBillFormId, createdBillType, this.sourceBillFormId,
                                    this.needMatchToSourceBill ? this.sourceBillId.ToString() : "", this.barcodeRuleId, curUserId, this.View.BusinessInfo,
                                    selectedRows, this.validSumRowMapping, this.validSumRowSeriMapping, false, isSave, isAudit);
                                //匹配信息
                                var message = new System.Text.StringBuilder();
                                //记录匹配信息
                                foreach (Dictionary<string, string> item in dctRst)
                                {
                                    message.AppendLine(item["message"]);
                                }
                                billId = Convert.ToInt64(dctRst[0]["billid"]);

                                this.View.ShowMessage(message.ToString());
                                // Marks the record as generated (status B), with the submitting
                                // user and today's date and the new bill number. Clearing
                                // DataChanged stops the framework from treating these values as
                                // unsaved edits.
                                this.View.Model.SetValue("FDocumentStatus", "B");
                                this.View.Model.SetValue("FSubmitUserId", Context.UserId);
                                this.View.Model.SetValue("FSubmitDate", DateTime.Now.Date);
                                this.View.Model.SetValue("FCreatedBillId", dctRst[0]["billno"]); 
                                this.View.Model.DataChanged = false;
                                this.isFailure = false;
                                //每次生成完新的单据自动打开一个扫描界面
                                this.AfterCreateBillAutoNewBill(barcodeRuleId, sourceBillFormId, createBillFormId, createdBillType);
                                // The new bill is opened for viewing only when the service
                                // returned a positive bill id and the auto-open option is ticked.
                                bool isAutoOpenTargetBill = Convert.ToBoolean(this.View.Model.GetValue("FAutoOpenTargetBill"));
                                if (billId>0)
                                {
                                    if (isAutoOpenTargetBill)
                                    {
                                        ShowTargetForm(this.createBillFormId, billId);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // On failure the service message is appended to a fixed prefix.
                                // DataChanged is cleared to suppress the unsaved-data prompt, and
                                // isFailure is set so that CLOSE later moves the record to status
                                // C.
                                var failMsg = ResManager.LoadKDString("生成单据失败！", "0011019000003252", SubSystemType.BD);
                                this.View.ShowErrMessage(failMsg + ex.Message);
                                //去除页面弹出打开单据的提示
                                this.Model.DataChanged = false;
                                this.isFailure = true;
                            }
                            // This Save runs after both success and failure, so status B and the
                            // bill number are persisted. BeforeDoOperation does not rebuild the
                            // summary here because the status is no longer Z or A.
                            this.View.InvokeFormOperation("Save");
                            this.View.UpdateView();
                        }
                        catch (Exception ex)
                        {
                            // Reached only when something outside the inner try throws. The prefix
                            // text names an associate-only bill type as one possible cause.
                            var errMsgHead = ResManager.LoadKDString("生成单据失败，可能由以下原因导致：1、生成单据类型仅支持关联生成。", "0011019000003374", SubSystemType.BD);
                            this.View.ShowErrMessage(errMsgHead + ex.Message);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// 每次生成新单据后自动打开新的
        /// </summary>
        ///  <param name="newbarcodeRuleId">条码规则ID</param>
        /// <param name="newsourceBillFormId">源单类型</param>
        /// <param name="newcreateBillFormId">生成单据类型</param>
        /// <param name="newcreatedBillType">生成单据类型</param>
        private void AfterCreateBillAutoNewBill(long newbarcodeRuleId, string newsourceBillFormId, string newcreateBillFormId, string newcreatedBillType)
        {
            //保存
            BarCodeScanServiceHelper.SaveDefaultToDB(base.Context, base.Context.UserId, "BD_BarCodeScan", newbarcodeRuleId, newsourceBillFormId, newcreateBillFormId, newcreatedBillType);
            //打开新的扫描界面
            BillShowParameter param = new BillShowParameter();
            // Before the new page opens, the rule, source form, target form and target type are
            // stored as this user's defaults. The new page's AfterCreateNewData reads them back
            // through GetDefaultByUserID, and the page opens inside the FMainTab container of this
            // view.
            param.ParentPageId = View.PageId;
            param.MultiSelect = false;
            param.FormId = "BD_BarCodeScan";
            param.OpenStyle.ShowType = ShowType.InContainer;
            param.OpenStyle.TagetKey = "FMainTab";
            this.View.ShowForm(param);
        }
 
        #endregion

        /// <summary>
        /// 获取并赋值默认值
        /// </summary>
        private void GetDefaultByUserID()
        {
            // The stored defaults must contain all four keys. The dictionary indexer throws
            // KeyNotFoundException if one is absent, and a null or empty result leaves every field
            // as created.
            Dictionary<string, string> lst = BarCodeScanServiceHelper.GetDefaultFromDB(base.Context, base.Context.UserId, "BD_BarCodeScan");
            if (lst != null && lst.Count > 0)
            {
                long FBarCodeRuleID = Convert.ToInt64(lst["FBarCodeRuleID"]);
                string sourceBillName = lst["FSOURCEBILLID"];
                string createBillName = lst["FCREATEDBILLID"];
                string createBillType = lst["FCREATEDBILLTYPE"];
                //条码规则
                this.Model.SetValue("FBarCodeRule", FBarCodeRuleID);
                // InvokeFieldUpdateService runs the field's update rules for row 0 after SetValue,
                // so values derived from the rule field are refreshed.
                View.InvokeFieldUpdateService("FBarCodeRule", 0);
                // The cached rule id and rule entities are assigned directly as well, so they
                // match the restored rule whatever the field events did.
                this.barcodeRuleId = FBarCodeRuleID;
                this.barcodeRuleEntities = BarCodeCommonServiceHelper.GetBarCodeRuleById(base.Context, FBarCodeRuleID);
                //源单单据
                this.Model.SetValue("FSourceBillName", sourceBillName);
                View.InvokeFieldUpdateService("FSourceBillName", 0);
                // Same sequence as the FSOURCEBILLNAME branch of DataChanged: cache the form id,
                // load its key fields, then drop old match state.
                this.sourceBillFormId = sourceBillName;
                GetSourceBillTypeKeyProperty(this.sourceBillFormId);
                ClearMatchData();
                //生成单据
                this.Model.SetValue("FCreatedBillName", createBillName);
                View.InvokeFieldUpdateService("FCreatedBillName", 0);
                // Only the form id is cached here. The target metadata is loaded later, either in
                // DataChanged or lazily at SAVE.
                this.createBillFormId = createBillName;

                //单据类型
                this.Model.SetValue("FCreatedBillType", createBillType);
                View.InvokeFieldUpdateService("FCreatedBillType", 0);
            }
        }

        #region EntryGrid分录转发按钮事件 

        /// <summary>
        /// 单据体工具列表点击事件
        /// </summary>
        /// <param name="e"></param>
        public override void EntryBarItemClick(BarItemClickEventArgs e)
        {
            base.EntryBarItemClick(e);

            switch (e.BarItemKey.ToUpperInvariant())
            {
                case "TBBTNCLEAR"://清空条码
                    // Clearing removes every row of both grids, then empties the four dictionaries
                    // that AnalyseBarCode and SummaryScanDetail_New consult for repeats, invalid
                    // rows, match records and per-code quantities. Without this, a rescan of a
                    // cleared code would be treated as a repeat of a row that no longer exists.
                    this.Model.DeleteEntryData(ScanDetailEntityKey);
                    this.Model.DeleteEntryData(ScanSummaryEntityKey);
                    this.validCodeAndRowMapping.Clear();
                    this.invalidCodeAndRowMapping.Clear();
                    this.dctMatchData.Clear();
                    this.validCodeAndQtyMapping.Clear();
                    break;
            }
        }

        /// <summary>
        /// 有效判断
        /// </summary>
        /// <param name="e"></param>
        public override void AfterDeleteRow(AfterDeleteRowEventArgs e)
        {
            base.AfterDeleteRow(e);

            // The colour reset runs for the deleted row index on the detail grid whichever entity
            // raised the delete.
            EntryGrid cntrol = this.View.GetControl<EntryGrid>(ScanDetailEntityKey);
            cntrol.SetForecolor("FBarCode", "", e.Row);
            //1.单据体删除行
            if (StringUtils.EqualsIgnoreCase(e.EntityKey, ScanDetailEntityKey))
            {
                //删除行
                string barCode = Convert.ToString(e.DataEntity["BarCode"]);
                //重新加载当前行列表
                this.validCodeAndRowMapping.Clear();
                // Row indexes shift after a delete, so both maps are rebuilt from the remaining
                // rows. The index is taken as Seq minus one (Seq 3 gives index 2). For a valid
                // code only its first row is kept; invalid rows are keyed by row and all are kept.
                this.invalidCodeAndRowMapping.Clear();
                EntryEntity entity = this.View.BillBusinessInfo.GetEntryEntity(ScanDetailEntityKey);

                DynamicObjectCollection selectedRows = this.Model.GetEntityDataObject(entity);
                foreach (DynamicObject detailEntry in selectedRows)
                {
                    barCode = Convert.ToString(detailEntry["BarCode"]);
                    bool isValidCode = Convert.ToBoolean(detailEntry["IsValidCode"]);
                    int rowIndex = Convert.ToInt32(detailEntry["Seq"]) - 1;
                    if (isValidCode)
                    {
                        if (!this.validCodeAndRowMapping.Keys.Contains(barCode))
                        {
                            this.validCodeAndRowMapping.Add(barCode, rowIndex);
                        }
                    }
                    if (!isValidCode)
                    {
                        this.invalidCodeAndRowMapping.Add(rowIndex, barCode);
                    }
                } 
            }
        }
        #endregion

        #region 私有方法

        /// <summary>
        /// 显示源单单据列表框
        /// </summary>
        private void ShowSelectBillForm(string formId)
        {
            // Opens the source bill list in lookup mode with single selection. Approved bills are
            // shown and used ones are hidden.
            ListShowParameter param = new ListShowParameter();

            param.IsLookUp = true;
            param.ListType = Convert.ToInt32(BOSEnums.Enu_ListType.SelBill);
            param.IsShowUsed = false;
            param.IsShowApproved = true;
            param.ParentPageId = View.PageId;
            param.MultiSelect = false;
            param.FormId = formId;

            this.View.ShowForm(param, (result) =>
            {
                object selectedValue = result.ReturnData;
                if (selectedValue is ListSelectedRowCollection)
                {
                    ListSelectedRowCollection collection = selectedValue as ListSelectedRowCollection;
                    if (collection != null && !ListUtils.IsEmpty(collection))
                    {
                        // The id is stored before the number is set, because setting FSOURCEBILLID
                        // triggers DataChanged, which loads the bill by number and may re-match
                        // rows.
                        this.sourceBillId = Convert.ToInt32(collection[0].PrimaryKeyValue);
                        this.Model.SetValue("FSOURCEBILLID", collection[0].BillNo);
                    }
                }
            });
        }

        /// <summary>
        /// 扫描明细汇总
        /// </summary>
        private void SummaryScanDetail()
        {
            // Schema 
            Entity targetEntity = View.BusinessInfo.GetEntity(ScanSummaryEntityKey);
            // Builds summary rows from valid detail rows; when matching is on, it only takes rows
            // that are not matched. Each detail property is copied to the summary property
            // prefixed with "Sum", except Id and Seq, which keep their names. Properties the
            // summary lacks are skipped.
            DynamicObjectCollection newRows = new DynamicObjectCollection(targetEntity.DynamicObjectType, null);

            Entity srcEntity = View.BusinessInfo.GetEntity(ScanDetailEntityKey);
            DynamicObjectCollection selectedRows = Model.GetEntityDataObject(srcEntity);
            foreach (DynamicObject detailEntry in selectedRows)
            {
                string barcode = Convert.ToString(detailEntry["BarCode"]);
                bool isMatched = Convert.ToBoolean(detailEntry["IsMatched"]);
                //排除异常条码
                if (!this.invalidCodeAndRowMapping.Values.Contains(barcode))
                {
                    if (!this.needMatchToSourceBill || !isMatched)
                    {
                        DynamicObject newRow = new DynamicObject(targetEntity.DynamicObjectType);
                        foreach (DynamicProperty property in detailEntry.DynamicObjectType.Properties)
                        {
                            string targetProperty = string.Empty;
                            if (property.Name == "Id" || property.Name == "Seq")
                            {
                                targetProperty = property.Name;
                            }
                            else
                            {
                                targetProperty = "Sum" + property.Name;
                            }
                            if (newRow.DynamicObjectType.Properties.Contains(targetProperty))
                            {
                                newRow[targetProperty] = detailEntry[property.Name];
                            }
                        }
                        // A new row joins the first summary row that shares at least one property
                        // non-empty on both sides, with every such shared property equal. For
                        // example, two rows with the same material and quantities 2 and 3 give one
                        // row with SumQty 5. Otherwise the row is appended.
                        if (newRows.Count == 0)
                        {
                            newRows.Add(newRow);
                        }
                        else
                        {
                            bool isExists = false;
                            foreach (DynamicObject item in newRows)
                            {
                                foreach (DynamicProperty property in item.DynamicObjectType.Properties)
                                {
                                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(item[property]) && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(newRow[property]))
                                    {
                                        isExists = item[property].Equals(newRow[property]);//非空判断
                                        if (!isExists)
                                        {
                                            break;
                                        }
                                    }
                                }
                                if (isExists)
                                {
                                    decimal qty = Convert.ToDecimal(item["SumQty"]);
                                    item["SumQty"] = qty + Convert.ToDecimal(detailEntry["Qty"]);
                                    break;
                                }
                            }
                            if (!isExists)
                            {
                                newRows.Add(newRow);
                            }
                        }
                    }
                }
            }

            // The collected rows are inserted at consecutive indexes from 0, and only the summary
            // grid is refreshed.
            int i = 0;
            foreach (DynamicObject item in newRows)
            {
                this.Model.CreateNewEntryRow(targetEntity, i++, item);
            }
            View.UpdateView(ScanSummaryEntityKey);
        }

        private void DeleteUnMatchedRow()
        {
            Entity srcEntity = View.BusinessInfo.GetEntity(ScanDetailEntityKey);
            DynamicObjectCollection srcRows = Model.GetEntityDataObject(srcEntity);

            foreach (DynamicObject item in srcRows)
            {
            }

            Entity targetEntity = View.BusinessInfo.GetEntity(ScanSummaryEntityKey);
            DynamicObjectCollection targetRows = Model.GetEntityDataObject(targetEntity);

            foreach (DynamicObject item in targetRows)
            {
            }
        }

        /// <summary>
        /// （非使用）根据条码规则是否解析出来的结果判断是否匹配源单
        /// </summary>
        /// <param name="doMaterial"></param>
        /// <returns></returns>
        private bool IsMatchToSourceBill(DynamicObject doMaterial)
        {
            // Returns false unless BillCode, MaterialId and the key checked first are all present.
            // A match needs the parsed bill code to equal the number typed on the form.
            if (doMaterial["Billseq"] == null
                || doMaterial["BillCode"] == null
                || doMaterial["MaterialId"] == null)
            {
                return false;
            }

            bool blResult = false;
            string billCode = Convert.ToString(doMaterial["BillCode"]);
            int billSeq = Convert.ToInt32(doMaterial["BillSeq"]);
            long materialId = Convert.ToInt64(doMaterial["MaterialId_Id"]);

            //这里能匹配是基于界面上的编码与解析出来的源单编码一致
            if (billCode == this.sourceBillNo)
            {
                // Each source entry entity with a sequence property is searched. Its first
                // base-data field that looks up BD_MATERIAL names the material property, and the
                // result is true when a row has the parsed sequence and the same material Id.
                foreach (Entity entity in this.billFormMetaData.BusinessInfo.Entrys)
                {
                    string seqPropName = entity.SeqDynamicProperty != null ? entity.SeqDynamicProperty.Name : string.Empty;
                    string materialIdPropName = string.Empty;
                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(seqPropName))
                    {
                        foreach (Field field in entity.Fields)
                        {
                            if (field is BaseDataField)
                            {
                                BaseDataField baseDataFld = field as BaseDataField;
                                if (StringUtils.EqualsIgnoreCase(baseDataFld.LookUpObject.FormId, "BD_MATERIAL"))
                                {
                                    materialIdPropName = field.PropertyName;
                                    break;
                                }
                            }
                        }

                        if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(materialIdPropName))
                        {
                            // The entry collection is read from the loaded source bill by the
                            // entity's entry name, so doSourceBillInfo must already hold the bill.
                            DynamicObjectCollection entryInfo = this.doSourceBillInfo[entity.EntryName] as DynamicObjectCollection;

                            foreach (DynamicObject item in entryInfo)
                            {
                                DynamicObject doMaterialInfo = item[materialIdPropName] as DynamicObject;

                                if (doMaterialInfo != null
                                    && Convert.ToInt32(item[seqPropName]) == billSeq
                                    && Convert.ToInt64(doMaterialInfo["Id"]) == materialId)
                                {
                                    blResult = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            return blResult;
        }

        /// <summary>
        /// 解析条码
        /// </summary>
        /// <param name="barcode">条码值</param>
        private void AnalyseBarCode(string barcode)
        {
            //判断是否绑定单据体
            bool isBindToEntry = true;
            UNWLogger.Info(base.Context, "BarCodeScanEdit AnalyseBarCode", ResManager.LoadKDString("AnalyseBarCode进入开始", "5f84cd6a15db440f", "APP_ISVPAAC2016062210550"));
            // A blank barcode is ignored.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(barcode)) { return; }
            #region 重复判断


            // A code counts as a repeat only if it already has a valid row and is not recorded as
            // unmatched. Codes that failed source matching go through a fresh parse instead.
            if (this.validCodeAndRowMapping.Keys.Contains(barcode) && !this.noMatchCodeAndRowMapping.ContainsKey(barcode))
            {
                //已经扫描过的相同条码
                UNWLogger.Info(base.Context, "BarCodeScanEdit AnalyseBarCode", ResManager.LoadKDString("AnalyseBarCode界面已有数据进入开始", "30c98bbf999742bb", "APP_ISVPAAC2016062210550"));
                int rowIndexByBarCode = 0;

                // The existing row's index comes from the first-seen mapping, and its current FQty
                // is the base for adding or subtracting.
                validCodeAndRowMapping.TryGetValue(barcode, out rowIndexByBarCode);
                decimal recordQty = Convert.ToDecimal(this.Model.GetValue("FQty", rowIndexByBarCode));
                // The parameters are reloaded for the source form on every repeat and cached for
                // the CLOSE handler.
                barcodeSysParm = BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(base.Context, base.Context.CurrentOrganizationInfo.ID, sourceBillFormId);
                // In delete mode a rescan subtracts the per-code step: the quantity recorded for
                // the code, or defaultScanNumber when that is 0 or absent. A row with FQty 5 and
                // step 2 drops to 3. A row with FQty 2 and step 2 is deleted and its mapping
                // removed.
                if (isAllowDelete)
                {
                    decimal barCodeQty = new decimal(0);
                    if (validCodeAndQtyMapping.ContainsKey(barcode))
                    {
                        validCodeAndQtyMapping.TryGetValue(barcode, out barCodeQty);
                        if (barCodeQty == new decimal(0))
                        {
                            barCodeQty = defaultScanNumber;
                        }
                    }
                    else
                    {
                        barCodeQty = defaultScanNumber;
                    }
                    if (recordQty > barCodeQty)
                    {
                        this.View.GetControl<EntryGrid>(ScanDetailEntityKey).SetFocusRowIndex(rowIndexByBarCode);
                        this.Model.SetValue("FQty", recordQty - barCodeQty, rowIndexByBarCode);
                    }
                    else
                    {
                        this.validCodeAndRowMapping.Remove(barcode);
                        this.Model.DeleteEntryRow(ScanDetailEntityKey, rowIndexByBarCode);
                    }
                }
                else if (barcodeSysParm.IsAllowScanRepeat)
                {
                    if (barcodeSysParm.IsMergeSameCode)
                    {
                        this.View.GetControl<EntryGrid>(ScanDetailEntityKey).SetFocusRowIndex(rowIndexByBarCode);
                        decimal barCodeQty = new decimal(0);
                        if (validCodeAndQtyMapping.ContainsKey(barcode))
                        {
                            validCodeAndQtyMapping.TryGetValue(barcode, out barCodeQty);
                            if (barCodeQty == new decimal(0))
                            {
                                barCodeQty = defaultScanNumber;
                            }
                        }
                        else
                        {
                            barCodeQty = defaultScanNumber;
                        }
                        this.Model.SetValue("FQty", recordQty + barCodeQty, rowIndexByBarCode);
                    }
                    else
                    {
                        // Without merging, FSameCopy appends a copy of the existing row at the end
                        // of the grid, because the target index is the current row count.
                        // Otherwise the code is parsed again and gets its own new row.
                        var sameCopy = this.Model.GetValue("FSameCopy");
                        if (Convert.ToBoolean(sameCopy))
                        {
                            var rowIndex = Model.GetEntryRowCount(ScanDetailEntityKey);
                            this.Model.CopyEntryRow(ScanDetailEntityKey, rowIndexByBarCode, rowIndex, false);
                        }
                        else
                        {
                            ExplainAnalyseBarCode(barcode, isBindToEntry);
                        }
                    }
                }
                else
                {
                    //不允许重码情况下提示
                    this.View.ShowNotificationMessage(ResManager.LoadKDString("不允许条码重复扫描！", "0011019000003080", SubSystemType.BD));
                }

                UNWLogger.Info(base.Context, "BarCodeScanEdit AnalyseBarCode", ResManager.LoadKDString("AnalyseBarCode界面已有数据进入结束", "b874c39f1a3c4830", "APP_ISVPAAC2016062210550"));
            }
            else
            {
                //未扫描过或没有存储过
                ExplainAnalyseBarCode(barcode, isBindToEntry);
            }
            #endregion

            // Focus goes back to the scan box so the next barcode can be scanned straight away.
            Control ctrol = this.View.GetControl("FScanCode");
            ctrol.SetFocus();
            UNWLogger.Info(base.Context, "BarCodeScanEdit AnalyseBarCode", ResManager.LoadKDString("AnalyseBarCode完成", "a4d7a0ee58914ac2", "APP_ISVPAAC2016062210550"));
        }

        /// <summary>
        /// 调用条码解析操作
        /// </summary>
        /// <param name="barcode">条码值</param>
        private void ExplainAnalyseBarCode(string barcode, bool isBindToEntry)
        {
            try
            {
                //输入条码，处理条码，自动匹配条码规则编码和条码值，如果解析成功插入明细，否则下个提示信息
                BarcodeExplainArgs param = new BarcodeExplainArgs();
                // The explain arguments carry the current rule id (0 when no rule is required),
                // the source form id and number, and a one-item Barcodes list. Only the first
                // result of the batch call is used.
                param.Barcode = barcode;
                param.Context = base.Context;//上下文信息
                param.BarcodeRule = this.barcodeRuleId;//条码规则
                param.BillTypeName = this.sourceBillFormId;//源单类型
                param.BillNo = this.sourceBillNo;//源单编码
                param.Barcodes = new List<string>() { param.Barcode };
                UNWLogger.Info(base.Context, "BarCodeScanEdit AnalyseBarCode", ResManager.LoadKDString("ExplainBarCode_New解析开始", "cadec661729046dc", "APP_ISVPAAC2016062210550"));
                var doMaterialInfo = BarCodeExplainServiceHelper.ExplainBatchBarCode(param).FirstOrDefault();
                UNWLogger.Info(base.Context, "BarCodeScanEdit AnalyseBarCode", ResManager.LoadKDString("ExplainBarCode_New解析结束", "0a59d2c2d513485d", "APP_ISVPAAC2016062210550"));
                //存放条码规则Id
                if (DynamicObjectUtils.Contains(doMaterialInfo, "BarCodeRule_Id"))
                {
                    // barcodeRuleNewId is a field, so if the result has no BarCodeRule_Id it keeps
                    // the rule of an earlier scan. It is 0 only before any rule has been resolved.
                    this.barcodeRuleNewId = Convert.ToInt64(doMaterialInfo["BarCodeRule_Id"]);
                }

                if (barcodeRuleNewId == 0)
                {
                    // This plain Exception is not a BarCodeExplainException, so the catch below
                    // does not turn it into an invalid row. It leaves the method and surfaces from
                    // BeforeUpdateValue.
                    throw new Exception(ResManager.LoadKDString("解析失败,未找到满足条码的条码规则,请检查！", "251604046f8e419c", "APP_ISVPAAC2016062210550"));
                }
                if (barcodeRuleNewId > 0)
                {
                    // The resolved rule is written back to FBarCodeRule, and the matching flag is
                    // re-read from the form. The match items are then rebuilt for the rule now in
                    // effect.
                    this.View.Model.SetValue("FBarCodeRule", barcodeRuleNewId);
                    this.needMatchToSourceBill = Convert.ToBoolean(this.View.Model.GetValue("FISMAPTOSOURCEBILL"));
                    if (this.needMatchToSourceBill)
                    {
                        this.lstMatchItem = GetMatchRuleContent();
                        UNWLogger.Info(base.Context, "BarCodeScanEdit AnalyseBarCode", "needMatchToSourceBill" + needMatchToSourceBill+lstMatchItem.Count);
                    }
                }
                else
                {
                    this.View.Model.SetValue("FBarCodeRule", 0);
                }

                if (doMaterialInfo != null)
                {
                    // The FIFO setting comes from the target form's parameters. "1" skips the date
                    // check. Any other value compares the barcode's BillDate with the date that
                    // GetBillDateByMaterial returns for this material, stock and barcode.
                    BarCodeSysParamsModel createSysParm = BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(base.Context, base.Context.CurrentOrganizationInfo.ID, createBillFormId);
                    UNWLogger.Info(base.Context, "BarCodeScanEdit AnalyseBarCode", $"AnalyseBarCode:{createSysParm.FFIFO}OrgID{base.Context.CurrentOrganizationInfo.ID}FormID");
                    if (!StringUtils.EqualsIgnoreCase(createSysParm.FFIFO, "1"))
                    {
                        UNWLogger.Info(base.Context, "BarCodeScanEdit AnalyseBarCode", ResManager.LoadKDString("barcodecreatesysparam开始", "cb99e9cd7ae54b07", "APP_ISVPAAC2016062210550"));
                        var createOrgId = string.Empty;
                        string wrhouse = string.Empty;
                        var mater = doMaterialInfo["MaterialId"] as DynamicObject;
                        var cStock = doMaterialInfo["StockId"] as DynamicObject;
                        var BillDate = Convert.ToString(doMaterialInfo["BillDate"]); //先进先出 收货日期
                        // The date check only runs when BillDate, the material and the stock are
                        // all present. createOrgId here receives the material's Number, and
                        // wrhouse receives the stock's Number.
                        if (!string.IsNullOrWhiteSpace(BillDate))
                        {
                            var BillDateTime = Convert.ToDateTime(BillDate);
                            if (mater != null && cStock != null)
                            {
                                createOrgId = Convert.ToString(mater["Number"]);
                                wrhouse = Convert.ToString(cStock["Number"]);
                                UNWLogger.Info(base.Context, "BarCodeScanEdit AnalyseBarCode", ResManager.LoadKDString("GetBillDateByMaterial开始", "78f75fc6c5a14437", "APP_ISVPAAC2016062210550"));
                                var thatBatch = BarCodeCommonServiceHelper.GetBillDateByMaterial(base.Context, createOrgId, wrhouse, barcode, "1");
                                UNWLogger.Info(base.Context, "BarCodeScanEdit AnalyseBarCode", ResManager.LoadKDString("GetBillDateByMaterial结束", "ef3e9140012946ba", "APP_ISVPAAC2016062210550") + thatBatch);
                                //不先进先出，给提示，先提示后保存
                                if (!String.IsNullOrWhiteSpace(thatBatch))
                                {
                                    var thatBatchDatetime = Convert.ToDateTime(thatBatch);
                                    // Only a BillDate later than the returned date triggers the
                                    // check. For example, a BillDate of the 10th against the 5th
                                    // does, while equal dates pass.
                                    if (BillDateTime > thatBatchDatetime)
                                    {
                                        if (StringUtils.EqualsIgnoreCase(createSysParm.FFIFO, "3"))
                                        {
                                            isBindToEntry = false;
                                            this.View.ShowMessage(string.Format(ResManager.LoadKDString("当前条码【{0}】对应的日期不是最早日期！", "a2910c5be946498f", "APP_ISVPAAC2016062210550"), barcode), MessageBoxType.Notice);
                                            // Setting "3" blocks the scan: a notice is shown and
                                            // the method returns before any row is written.
                                            return;
                                        }
                                        else if (StringUtils.EqualsIgnoreCase(createSysParm.FFIFO, "2"))
                                        {
                                            isBindToEntry = false;
                                            // Setting "2" asks the user. isBindToEntry is cleared
                                            // at once so the code below does not bind, and the row
                                            // is written later in the callback only if the user
                                            // answers Yes.
                                            this.View.ShowMessage(string.Format(ResManager.LoadKDString("当前条码【{0}】对应的日期不是最早日期！", "a2910c5be946498f", "APP_ISVPAAC2016062210550"), barcode), MessageBoxOptions.YesNo, (result) =>
                                            {
                                                if (result == MessageBoxResult.Yes)
                                                {
                                                    this.BindingScanResultToDetailEntity(doMaterialInfo, barcode, defaultScanNumber);
                                                }
                                                else if (result == MessageBoxResult.No)
                                                {
                                                    isBindToEntry = false;
                                                }
                                            });
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Reached for FIFO setting "1", when no check applied, when the date was not
                    // later, or for setting values other than "2" and "3".
                    if (isBindToEntry)
                    {
                        //把解析的结果绑定到分录
                        UNWLogger.Info(base.Context, "BarCodeScanEdit AnalyseBarCode", ResManager.LoadKDString("BindingScanResultToDetailEntity开始", "e8982c7a493b42f0", "APP_ISVPAAC2016062210550"));
                        this.BindingScanResultToDetailEntity(doMaterialInfo, barcode, defaultScanNumber);
                        UNWLogger.Info(base.Context, "BarCodeScanEdit AnalyseBarCode", ResManager.LoadKDString("BindingScanResultToDetailEntity完成", "59d20f4790ce4b8b", "APP_ISVPAAC2016062210550"));
                    }
                }
            }
            catch (BarCodeExplainException ex)
            {
                UNWLogger.Info(base.Context, "BarCodeScanEdit AnalyseBarCode", ResManager.LoadKDString("AnalyseBarCode异常", "0af732e840ac4f17", "APP_ISVPAAC2016062210550"));
                // A parse failure adds a row holding just the barcode, flagged invalid and shown
                // in red. Its row index is recorded in invalidCodeAndRowMapping, so
                // SummaryScanDetail_New skips it and a later valid parse of the same code deletes
                // it first.
                this.Model.CreateNewEntryRow(ScanDetailEntityKey);
                int rowIndex = this.Model.GetEntryCurrentRowIndex(ScanDetailEntityKey);
                this.Model.SetValue("FBarCode", barcode, rowIndex);
                this.Model.SetValue("FIsValidCode", false, rowIndex);
                EntryGrid cntrol = this.View.GetControl<EntryGrid>(ScanDetailEntityKey);
                cntrol.SetForecolor("FBarCode", "#FF0000", rowIndex);
                this.invalidCodeAndRowMapping.Add(rowIndex, barcode);

                this.View.ShowNotificationMessage(ex.Message);
            }
            UNWLogger.Info(base.Context, "BarCodeScanEdit AnalyseBarCode", ResManager.LoadKDString("AnalyseBarCode完成", "66749e08ae024630", "APP_ISVPAAC2016062210550"));
        }

        /// <summary>
        /// 把扫描的解析结果绑定到条码列表中
        /// </summary>
        /// <param name="doScanMaterial">解析结果</param>
        /// <param name="barcode">条码,需要独立赋值</param>
        /// <param name="scanCount">扫描次数,需要独立赋值</param>
        private void BindingScanResultToDetailEntity(DynamicObject doScanMaterial, string barcode, int scanCount)
        {
            // Before a valid row is written, earlier invalid rows holding the same barcode are
            // removed.
            UNWLogger.Info(base.Context, "BarCodeScanEdit AnalyseBarCode", ResManager.LoadKDString("BindingScanResultToDetailEntity 首先删除之前未解析出来的相同条码记录开始", "aefe29f4d1154ca5", "APP_ISVPAAC2016062210550"));
            string barcodeValue;
            do
            {
                // Each pass deletes the first detail row that the map lists with this barcode. The
                // do-while repeats while the map still contains the barcode, and AfterDeleteRow is
                // the handler that rebuilds the map from the remaining detail rows.
                foreach (int validCodeAndRow in this.invalidCodeAndRowMapping.Keys)
                {
                    barcodeValue = string.Empty;
                    this.invalidCodeAndRowMapping.TryGetValue(validCodeAndRow, out barcodeValue);
                    if (barcodeValue == barcode)
                    {
                        this.Model.DeleteEntryRow(ScanDetailEntityKey, validCodeAndRow);
                        break;
                    }
                }
            } while (this.invalidCodeAndRowMapping.Values.Contains(barcode));
            UNWLogger.Info(base.Context, "BarCodeScanEdit AnalyseBarCode", ResManager.LoadKDString("BindingScanResultToDetailEntity 首先删除之前未解析出来的相同条码记录结束", "33cdee362bd2442f", "APP_ISVPAAC2016062210550"));
            UNWLogger.Info(base.Context, "BarCodeScanEdit AnalyseBarCode", ResManager.LoadKDString("BindingScanResultToDetailEntity IsMatchSourceBillByMatchItem开始", "b434d75fc6b34cd7", "APP_ISVPAAC2016062210550"));
            // The match check runs only when matching is on. IsMatchSourceBillByMatchItem also
            // records the code in dctMatchData, so it is not called otherwise.
            bool isMatched = this.needMatchToSourceBill && this.IsMatchSourceBillByMatchItem(doScanMaterial);

            UNWLogger.Info(base.Context, "BarCodeScanEdit AnalyseBarCode", ResManager.LoadKDString("BindingScanResultToDetailEntity IsMatchSourceBillByMatchItem结束", "80dfc402db2343b4", "APP_ISVPAAC2016062210550") + this.needMatchToSourceBill);
            // With matching on, an unmatched barcode gets no row at all; it only raises an error
            // message.
            if (this.needMatchToSourceBill && !isMatched)
            {
                string errMsg = string.Format(ResManager.LoadKDString("条码【{0}】未找到匹配的行！", "ca77c58466b44f8d", "APP_ISVPAAC2016062210550"), barcode);
                this.View.ShowErrMessage(errMsg);
                return;
            }
            //新增一行分录
            this.Model.CreateNewEntryRow(ScanDetailEntityKey);
            //当前行索引
            int rowIndex = this.Model.GetEntryCurrentRowIndex(ScanDetailEntityKey);

            // 以明细字段过滤
            Entity targetEntity = View.BillBusinessInfo.GetEntity(ScanDetailEntityKey);
            // Every field of the detail entity takes the parse result's property of the same name,
            // if it has one, with special handling by field type.
            foreach (Field fld in targetEntity.Fields)
            {
                object value = null;//与界面的字段比较

                #region 取珠解析到的值
                // A parse result without a property for this field leaves the value null, so the
                // field either stays empty or falls into the lot-field text branch.
                if (doScanMaterial.DynamicObjectType.Properties.Contains(fld.PropertyName)) { value = doScanMaterial[fld.PropertyName]; }//解析到的物料是否跟科目的字段匹配
                if (value != null)
                {
                    if (value is DynamicObject)
                    {
                        #region 基础资料字段赋值
                        // Assistant fields take the parsed object as is. Other base-data fields
                        // are resolved by their number; the number is quoted with doubled single
                        // quotes, so M'01 becomes FNumber='M''01' restricted to the current
                        // organization.
                        if (fld is BaseDataField)//基础资料赋值时，特殊处理
                        {
                            DynamicObject baseDoc = value as DynamicObject;
                            //基础资料且是辅助属性
                            if (fld is AssistantField)
                            {
                                this.View.Model.SetValue(fld.Key, value, rowIndex);
                            }
                            else
                            {
                                string number = ((BaseDataField)fld).NumberProperty.PropertyName;
                                var number1 = Convert.ToString(baseDoc[number]);
                                string whereValue = string.Format("FUseOrgID='{0}' AND FNumber='{1}'", base.Context.CurrentOrganizationInfo.ID, number1 == null ? null : number1.Replace("'", "''"));
                                OQLFilter filter = OQLFilter.CreateHeadEntityFilter(whereValue);
                                string formId = string.Empty;
                                formId = (fld as BaseDataField).LookUpObject.FormId;
                                //如果是物料，先通过工厂和物料编码列查找获取内码信息
                                if (StringUtils.EqualsIgnoreCase(formId, "BD_MATERIAL"))
                                {
                                    // A material is reloaded by organization and number. If none
                                    // exists in the current organization, a message is shown, the
                                    // new row is deleted and no other field is written.
                                    baseDoc = BusinessDataServiceHelper.Load(base.Context, formId, null, filter).FirstOrDefault();
                                    if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(baseDoc))
                                    {
                                        string msg = string.Format(ResManager.LoadKDString("基础资料的【{0}】【{1}】在当前登录组织不存在", "1ddc09c938c04230", "APP_ISVPAAC2016062210550"), ((Element)fld).Name, System.Convert.ToString(number1));
                                        this.View.ShowMessage(ResManager.LoadKDString(msg, "0011019000003240", SubSystemType.BD), MessageBoxType.Notice);
                                        this.Model.DeleteEntryRow(ScanDetailEntityKey, rowIndex);
                                        return;
                                    }
                                    this.View.Model.SetValue(fld.Key, baseDoc["Id"], rowIndex);
                                    this.View.InvokeFieldUpdateService(fld.Key, rowIndex);
                                }
                                else if (StringUtils.EqualsIgnoreCase(formId, "BD_BatchMainFile"))
                                {
                                    //批号按编码赋值
                                    this.View.Model.SetValue(fld.Key, number1, rowIndex);
                                    this.View.InvokeFieldUpdateService(fld.Key, rowIndex);
                                }
                                else
                                {
                                    this.View.Model.SetValue(fld.Key, value, rowIndex);
                                }
                            }
                        }
                        #endregion
                        #region 非基础资料，如桉品基础资料
                        // Flex-group fields are set by FieldName, using the Id of the parsed
                        // object, followed by their update rules.
                        if (fld is RelatedFlexGroupField && value is DynamicObject)
                        {
                            DynamicObject baseDoc = value as DynamicObject;
                            this.View.Model.SetValue(fld.FieldName, baseDoc["Id"], rowIndex);
                            this.View.InvokeFieldUpdateService(fld.FieldName, rowIndex);
                        }
                        #endregion
                    }
                    else//非对象类型赋值-二维
                    {
                        // Plain values such as text, dates or numbers are copied straight into the
                        // field on the new row.
                        this.View.Model.SetValue(fld.Key, value, rowIndex);
                    }
                }
                else if (fld is LotField)
                {
                    // A lot field with no object value falls back to the parsed "<property>_Text"
                    // value, and a blank text leaves the field empty.
                    if (DynamicObjectUtils.Contains(doScanMaterial, fld.PropertyName + "_Text"))
                    {
                        value = doScanMaterial[fld.PropertyName + "_Text"];
                        if (System.Convert.ToString(value) != null && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(System.Convert.ToString(value)))//不为空
                        {
                            this.View.Model.SetValue(fld.Key, System.Convert.ToString(value), rowIndex);
                        }
                    }
                }
                #endregion
            }
            // A parsed quantity of 0 falls back to the scan count passed in (defaultScanNumber)
            // below.
            decimal qty = Convert.ToDecimal(doScanMaterial["Qty"])==new decimal(0)? new decimal(0): Convert.ToDecimal(doScanMaterial["Qty"]);
            //设置条码
            this.View.Model.SetValue("FBarCode", barcode, rowIndex);
            // For example, a barcode with no quantity and a default scan number of 1 gets FQty 1.
            if (qty == new decimal(0))
            {
                //老代码中如果条码属性解析的数量是数字的话，那么每次扫描的数量就是+1，这儿需要自动填写1
                this.View.Model.SetValue("FQty", scanCount, rowIndex);
            }
            else
            {
                //数量直接赋值 
                //添加默认扫描数量逻辑为是 则赋值为1
                if (this.Model.DataObject.DynamicObjectType.Properties.Contains("isNomalSetQty"))
                {
                    // When the form has the isNomalSetQty property and it is true, the default
                    // scan number overrides the parsed quantity. Without that property FQty keeps
                    // the new row's default value.
                    if (this.Model.GetValue("FisNomalSetQty").Equals(true))
                    {
                        this.View.Model.SetValue("FQty", this.Model.GetValue("FDEFAULTSCANNUMBER"), rowIndex);
                    }
                    else
                    {
                        this.View.Model.SetValue("FQty", qty, rowIndex);
                    }
                }
            }
            //设置是否匹配
            this.View.Model.SetValue("FIsMatched", isMatched, rowIndex);
            //设置是否有效编码
            this.View.Model.SetValue("FIsValidCode", true, rowIndex);
            // The red colour of any earlier invalid row is cleared for the new row.
            EntryGrid cntrol = this.View.GetControl<EntryGrid>(ScanDetailEntityKey);
            cntrol.SetForecolor("FBarCode", "", rowIndex);
            // Only the first row and the first parsed quantity of a code are recorded. A recorded
            // quantity of 0 makes the repeat logic use defaultScanNumber as its step.
            if (!validCodeAndRowMapping.ContainsKey(barcode))
            {
                this.validCodeAndRowMapping.Add(barcode, rowIndex);
            }
            if (!validCodeAndQtyMapping.ContainsKey(barcode))
            {
                this.validCodeAndQtyMapping.Add(barcode, qty);
            }
            UNWLogger.Info(base.Context, "BarCodeScanEdit AnalyseBarCode", ResManager.LoadKDString("BindingScanResultToDetailEntity 字段赋值结束", "367f74e81f214c6a", "APP_ISVPAAC2016062210550") + rowIndex);
        }

        /// <summary>
        /// 根据单据编码获取单据名称
        /// </summary>
        /// <param name="billTypeNumber">单据类型编码</param>
        /// <returns>返回单据名称</returns>
        private string GetBillNameByBillTypeNumber(string billTypeNumber)
        {
            // A blank type number returns an empty string without calling the service.
            string billName = string.Empty;
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(billTypeNumber))
            {
                billName = BarCodeScanServiceHelper.GetBillNameByBillTypeNumber(base.Context, billTypeNumber);
            }
            return billName;
        }

        /// <summary>
        /// 获取单据名称下的单据类型
        /// </summary>
        /// <param name="billName">单据名称</param>
        /// <returns>返回单据名称下的单据类型</returns>
        private List<string> GetBillTypeByBillName(string billName)
        {
            // A blank bill name returns an empty list without calling the service.
            List<string> billTypes = new List<string>();
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(billName))
            {
                billTypes = BarCodeScanServiceHelper.GetBillTypesByBillName(base.Context, billName);
            }
            return billTypes;
        }

        /// <summary>
        /// 条码规则是否适用于所选生成单据名称
        /// </summary>
        /// <param name="doRule"></param>
        /// <param name="billName"></param>
        /// <returns></returns>
        private bool IsAvailableRule(DynamicObject doRule, string billName)
        {
            // Returns true when any row of the rule's BD_BARCODERULEENTRYToBill entry has
            // BillId_Id equal to the bill name, compared without case. For example, "stk_instock"
            // matches "STK_InStock". A null rule or a blank name gives false.
            bool blResult = false;
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(billName)
                && doRule != null)
            {
                DynamicObjectCollection doBillTypeEntry = doRule["BD_BARCODERULEENTRYToBill"] as DynamicObjectCollection;
                foreach (DynamicObject row in doBillTypeEntry)
                {
                    string billFormName = Convert.ToString(row["BillId_Id"]);//生成单据在条码规则中的单据类型编码
                    if (StringUtils.EqualsIgnoreCase(billFormName, billName))
                    {
                        blResult = true;
                        break;
                    }
                }
            }
            return blResult;
        }

        /// <summary>
        /// 匹配检验，(未使用使用新方法IsMatchSourceBillByMatchItem)
        /// </summary>
        /// <param name="doMaterial"></param>
        /// <returns></returns>
        private bool IsMatchSourceBill_New(DynamicObject doMaterial)
        {
            // Without a source type nothing can match. A barcode already in dctMatchData matches
            // again and adds this quantity to the stored QTY string, so "2" plus 3 becomes "5".
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.sourceBillFormId))
            {
                return false;
            }
            string barcode = Convert.ToString(doMaterial["BarCode"]);
            int qty = Convert.ToInt32(doMaterial["Qty"]);
            if (this.dctMatchData.ContainsKey(barcode))
            {
                var poVerItem = this.dctMatchData[barcode];
                int recQty = Convert.ToInt32(poVerItem["QTY"]) + qty;
                //记录匹配的条码数量
                poVerItem["QTY"] = recQty.ToString();
                return true;
            }
            // When the parsed bill type's form, the bill code and the sequence all agree with the
            // loaded source bill, the entry row with that Seq is matched. A type that agrees but a
            // code that does not gives false without trying the material.
            if (!ObjectUtils.IsNullOrEmpty(doMaterial["BillType"]) && !ObjectUtils.IsNullOrEmpty(doMaterial["Billseq"]) && !ObjectUtils.IsNullOrEmpty(doMaterial["BillCode"]))
            {
                var doBillType = doMaterial["BillType"] as DynamicObject;
                string billFormId = Convert.ToString(doBillType["BillFormID_Id"]);
                string billCode = Convert.ToString(doMaterial["BillCode"]);
                int billSeq = Convert.ToInt32(doMaterial["BillSeq"]);

                //检查单据类型是否匹配
                if (StringUtils.EqualsIgnoreCase(billFormId, this.sourceBillFormId))
                {
                    if (StringUtils.EqualsIgnoreCase(billCode, this.sourceBillNo))
                    {
                        var srcEntryKey = (billFormMetaData.BusinessInfo.GetEntryEntity(this.srcEntryKey) as EntryEntity).EntryName;
                        var entryInfo = this.doSourceBillInfo[srcEntryKey] as DynamicObjectCollection;
                        var doMatchedInfo = entryInfo.Where(p => Convert.ToInt32(p["Seq"]) == billSeq).FirstOrDefault();
                        if (ObjectUtils.IsNullOrEmpty(doMatchedInfo))
                        {
                            return false;
                        }
                        long entryid = Convert.ToInt64(doMatchedInfo["Id"]);//源单ID
                        long seq = 0;
                        if (doMatchedInfo.DynamicObjectType.Properties.ContainsKey("Seq"))
                        {
                            seq = Convert.ToInt64(doMatchedInfo["Seq"]);
                        }
                        //正向匹配目标单基础资料
                        var doMatchMaterial = doMatchedInfo[this.srcMaterialIdPropName] as DynamicObject;
                        var masterid = Convert.ToInt64(doMatchMaterial[FormConst.MASTER_ID]);
                        Dictionary<string, string> rec = new Dictionary<string, string>();
                        rec.Add("MATERIALMASTERID", masterid.ToString());
                        rec.Add("ENTRYID", entryid.ToString());
                        rec.Add("SUBENTRYID", 0.ToString());
                        rec.Add("SEQ", seq.ToString());
                        rec.Add("QTY", qty.ToString());
                        //记录匹配的条码
                        dctMatchData.Add(barcode, rec);
                        return true;
                    }

                    return false;
                }
            }
            // Otherwise the first source entry row whose material has the same master id is
            // matched, and the record stores that row's entry id and sequence.
            if (!ObjectUtils.IsNullOrEmpty(doMaterial["MaterialId"]))
            {
                var doMaterialInfo = doMaterial["MaterialId"] as DynamicObject;
                long materialmasterId = Convert.ToInt64(doMaterialInfo[FormConst.MASTER_ID]);

                var srcEntryKey = (billFormMetaData.BusinessInfo.GetEntryEntity(this.srcEntryKey) as EntryEntity).EntryName;
                var entryInfo = this.doSourceBillInfo[srcEntryKey] as DynamicObjectCollection;
                //排除情况： 源单据行基础资料物料 <>解析出来的物料
                DynamicObject doMatchedInfo = entryInfo.Where(p => Convert.ToInt64((p[this.srcMaterialIdPropName] as DynamicObject)[FormConst.MASTER_ID]) == materialmasterId).FirstOrDefault();
                if (ObjectUtils.IsNullOrEmpty(doMatchedInfo))
                {
                    return false;
                }
                long entryid = Convert.ToInt64(doMatchedInfo["Id"]);//源单ID
                long seq = 0;
                if (doMatchedInfo.DynamicObjectType.Properties.ContainsKey("Seq"))
                {
                    seq = Convert.ToInt64(doMatchedInfo["Seq"]);
                }
                Dictionary<string, string> rec = new Dictionary<string, string>();
                rec.Add("MATERIALMASTERID", materialmasterId.ToString());
                rec.Add("SEQ", seq.ToString());
                rec.Add("ENTRYID", entryid.ToString());
                rec.Add("SUBENTRYID", 0.ToString());
                rec.Add("QTY", qty.ToString());
                //记录匹配的条码
                dctMatchData.Add(barcode, rec);
                return true;
            }
            return false;
        }

        /// <summary>
        /// 根据匹配项匹配
        /// </summary>
        /// <param name="doMaterial"></param>
        /// <returns></returns>
        private bool IsMatchSourceBillByMatchItem(DynamicObject doMaterial)
        {
            // The result also feeds dctMatchData, whose records are what SummaryScanDetail_New
            // uses to group matched rows. Each record here includes a "BillSeq" key, which
            // SummaryScanDetail_New reads.
            UNWLogger.Info(base.Context, "BarCodeScanEdit AnalyseBarCode", ResManager.LoadKDString("BindingScanResultToDetailEntity IsMatchSourceBillByMatchItem进入", "54459867fc6b4db2", "APP_ISVPAAC2016062210550"));
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.sourceBillFormId))
            {
                return false;
            }
            string barcode = Convert.ToString(doMaterial["BarCode"]);
            // A repeat match adds this quantity to the stored QTY string and skips the search. The
            // quantity is converted to Int32, which is why SAVE refuses quantities above
            // Int32.MaxValue.
            int qty = Convert.ToInt32(doMaterial["Qty"]);
            if (this.dctMatchData.ContainsKey(barcode))
            {
                var poVerItem = this.dctMatchData[barcode];
                int recQty = Convert.ToInt32(poVerItem["QTY"]) + qty;
                //记录匹配的条码数量
                poVerItem["QTY"] = recQty.ToString();
                return true;
            }
            // With no match items the user is told to set them, and the barcode is treated as
            // unmatched.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.lstMatchItem))
            {
                this.View.ShowMessage(ResManager.LoadKDString("当前条码规则不存在匹配项，请设置！", "0011019000003240", SubSystemType.BD), MessageBoxType.Notice);
                return false;
            }
            UNWLogger.Info(base.Context, "BarCodeScanEdit AnalyseBarCode", "BindingScanResultToDetailEntity lstMatchItem.Count" + lstMatchItem.Count);
            //默认取第一个的方案
            if (!ObjectUtils.IsNullOrEmpty(doMaterial["MaterialId"]) && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.lstMatchItem) && this.lstMatchItem.Count > 0)
            {
                string msg = string.Empty;
                //正向匹配传送过来的值
                if (this.srcEntryEntity is EntryEntity)
                {
                    var doMaterialInfo = doMaterial["MaterialId"] as DynamicObject;
                    long materialmasterId = Convert.ToInt64(doMaterialInfo[FormConst.MASTER_ID]);

                    var srcEntryKey = (billFormMetaData.BusinessInfo.GetEntryEntity(this.srcEntryKey) as EntryEntity).EntryName;
                    var entryInfo = this.doSourceBillInfo[srcEntryKey] as DynamicObjectCollection;

                    // msg is reset on each call of isMatchWhereValueByOperation, so the message
                    // shown after a failed search describes only the last row checked. An empty
                    // entry collection leaves msg empty.
                    DynamicObject doMatchedInfo = entryInfo.Where(p =>
                    isMatchWhereValueByOperation(p, doMaterial, ref msg)).FirstOrDefault();
                    if (ObjectUtils.IsNullOrEmpty(doMatchedInfo))
                    {
                        this.View.ShowMessage(ResManager.LoadKDString(msg, "0011019000003240", SubSystemType.BD), MessageBoxType.Notice);
                        return false;
                    }
                    long entryid = Convert.ToInt64(doMatchedInfo["Id"]);//源单ID
                    long seq = 0;
                    if (doMatchedInfo.DynamicObjectType.Properties.ContainsKey("Seq"))
                    {
                        seq = Convert.ToInt64(doMatchedInfo["Seq"]);
                    }


                    // The parsed source bill sequence is kept as BillSeq, and
                    // SummaryScanDetail_New compares it with SUMBILLSEQ when grouping.
                    long srcBillSeq = 0;
                    if (doMaterial.DynamicObjectType.Properties.ContainsKey("BillSeq"))
                    {
                        srcBillSeq = Convert.ToInt64(doMaterial["BillSeq"]);
                    }
                    UNWLogger.Info(base.Context, "BarCodeScanEdit AnalyseBarCode", "BindingScanResultToDetailEntity entryId" + doMatchedInfo["Id"]);
                    Dictionary<string, string> rec = new Dictionary<string, string>();
                    rec.Add("MATERIALMASTERID", materialmasterId.ToString());
                    rec.Add("SEQ", seq.ToString());
                    rec.Add("ENTRYID", entryid.ToString());
                    rec.Add("SUBENTRYID", 0.ToString());
                    rec.Add("QTY", qty.ToString());
                    rec.Add("BillSeq", srcBillSeq.ToString());
                    dctMatchData.Add(barcode, rec);

                    UNWLogger.Info(base.Context, "BarCodeScanEdit AnalyseBarCode", "BindingScanResultToDetailEntity barcode" + barcode);
                    return true;
                }
                else
                {
                    // For SFC_OperationPlanning the bill is searched by operation instead: a
                    // sub-entry row matches when its OperNumber and its parent row's SeqNumber
                    // equal the parsed values, compared without case.
                    if (StringUtils.EqualsIgnoreCase(this.sourceBillFormId, "SFC_OperationPlanning"))
                    {
                        UNWLogger.Info(base.Context, "BarCodeScanEdit AnalyseBarCode", "BindingScanResultToDetailEntity SFC_OperationPlanning");
                        //工序汇报特殊匹配方式
                        var objs = this.doSourceBillInfo["Entity"] as DynamicObjectCollection;
                        foreach (var obj in objs)
                        {
                            long srcEntryId = Convert.ToInt64(obj["Id"]);
                            var oprSeq = obj["SeqNumber"].ToString();
                            var entitys = obj["SubEntity"] as DynamicObjectCollection;
                            foreach (var entity in entitys)
                            {
                                long seq = 0;
                                long srcBillSeq = 0;
                                long srcSubEntryId = 0;
                                var oper = entity["OperNumber"].ToString();
                                var badoper = doMaterial["OperNumber"].ToString();
                                var seqNumber = doMaterial["SeqNumber"].ToString();
                                if (StringUtils.EqualsIgnoreCase(oper, badoper) && StringUtils.EqualsIgnoreCase(oprSeq, seqNumber))
                                {
                                    if (entity.DynamicObjectType.Properties.ContainsKey("Seq"))
                                    {
                                        seq = Convert.ToInt64(entity["Seq"]);
                                    }
                                    srcSubEntryId = Convert.ToInt64(entity["Id"]);
                                    Dictionary<string, string> rec = new Dictionary<string, string>();
                                    // Operation matches store master id "0" and a zero BillSeq,
                                    // with both the entry id and the sub-entry id filled.
                                    rec.Add("MATERIALMASTERID", "0");
                                    rec.Add("SEQ", seq.ToString());
                                    rec.Add("ENTRYID", srcEntryId.ToString());
                                    rec.Add("SUBENTRYID", srcSubEntryId.ToString());
                                    rec.Add("QTY", qty.ToString());
                                    rec.Add("BillSeq", srcBillSeq.ToString());
                                    dctMatchData.Add(barcode, rec);
                                    return true;
                                }
                            } 
                        }
                        UNWLogger.Info(base.Context, "BarCodeScanEdit AnalyseBarCode", ResManager.LoadKDString("BindingScanResultToDetailEntity SFC_OperationPlanning完成", "8ff9abaf4e374774", "APP_ISVPAAC2016062210550"));
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 获取要汇总的匹配项值
        /// </summary>
        /// <param name="srcEntryInfo">源单据服务端返回值</param>
        /// <param name="doScanMaterial">识别条码的值</param>
        /// <param name="msg">匹配信息</param>
        /// <returns></returns>
        private bool isMatchSumWhereValue(DynamicObject srcEntryInfo, DynamicObject doScanMaterial, ref string msg)
        {
            // Compares a detail row with a summary row using only the first match-item dictionary
            // built for the target bill. No match items, or an empty first dictionary, returns
            // false, so every detail row then gets its own summary row.
            if (lstSumMatchItem.Count == 0)
            {
                return false;
            }
            var item = lstSumMatchItem[0];
            string srcPropName = string.Empty;
            string badPropName = string.Empty;
            msg = string.Empty;
            //默认取第一个的方案
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(item) && item.Count > 0)
            {
                //遍历汇总“匹配项”中字段的值
                //利用匹配项（通过下游单据快速匹配到源单指定的行）
                foreach (var keyItem in item.Keys)
                {
                    // The detail row is read by the field's own property name and the summary row
                    // by the same name prefixed with "Sum". Items the detail row lacks are
                    // skipped, so they count as equal.
                    srcPropName = keyItem.PropertyName;
                    badPropName = keyItem.PropertyName;

                    srcPropName = "Sum" + srcPropName;

                    if (srcEntryInfo.DynamicObjectType.Properties.Contains(badPropName))
                    {
                        // Base-data and flex fields compare their "_Id" values as strings. For
                        // FSerialNo with both string properties present, SerialNoStr and
                        // SumSerialNoStr must also be equal.
                        if (keyItem is BaseDataField && !(keyItem is LotField) || keyItem is RelatedFlexGroupField)
                        {

                            bool isSerialMatch = false;
                            //比较Id
                            string srcFldValue = Convert.ToString(srcEntryInfo[badPropName + "_Id"]);
                            string badFldValue = Convert.ToString(doScanMaterial[srcPropName + "_Id"]);
                            if (keyItem.Key.Equals("FSerialNo") && srcEntryInfo.DynamicObjectType.Properties.Contains("SerialNoStr") && doScanMaterial.DynamicObjectType.Properties.Contains("SumSerialNoStr"))
                            {
                                //取序列号字符型字段，原单序列号字段为0，序列号字符型字段一定有值
                                string srcSerialNoStr = Convert.ToString(srcEntryInfo["SerialNoStr"]);
                                string badSerialNoStr = Convert.ToString(doScanMaterial["SumSerialNoStr"]);
                                if (srcSerialNoStr == badSerialNoStr)
                                {
                                    isSerialMatch = true;
                                }
                            }
                            else
                            {
                                isSerialMatch = true;
                            }
                            if (badFldValue == srcFldValue)
                            {
                                if (isSerialMatch)
                                {
                                    continue;
                                }
                            }
                            msg = msg + ResManager.LoadKDString("匹配项【", "365a6bce3ca64ce7", "APP_ISVPAAC2016062210550") + ((Element)keyItem).Name + ResManager.LoadKDString("】不匹配", "a354658df5984dc5", "APP_ISVPAAC2016062210550");
                           return false;
                        }
                        // Lot fields compare their text without case. If either text is empty, the
                        // "_Id" values decide instead: for example, an empty text with Ids 7 and 7
                        // matches.
                        if (keyItem is LotField)//批号
                        {
                            var srcFldValue = Convert.ToString(srcEntryInfo[badPropName + "_Text"]);
                            var badFldValue = Convert.ToString(doScanMaterial[srcPropName + "_Text"]);
                            if (StringUtils.IsEmpty(badFldValue) || StringUtils.IsEmpty(srcFldValue))
                            {
                                //有一方值为空，则判断Id是否相等
                                long otherId = Convert.ToInt64(srcEntryInfo[badPropName + "_Id"]);
                                long labelId = Convert.ToInt64(doScanMaterial[srcPropName + "_Id"]);
                                if (labelId == otherId)
                                {
                                    continue;
                                }
                                else
                                {
                                    msg = msg + ResManager.LoadKDString("匹配项【", "365a6bce3ca64ce7", "APP_ISVPAAC2016062210550") + ((Element)keyItem).Name + ResManager.LoadKDString("】不匹配", "a354658df5984dc5", "APP_ISVPAAC2016062210550");
                                }
                                return false;
                            }
                            else
                            {
                                if (StringUtils.EqualsIgnoreCase(badFldValue, srcFldValue))
                                {
                                    continue;
                                }
                                else
                                {
                                    msg = msg + ResManager.LoadKDString("匹配项【", "365a6bce3ca64ce7", "APP_ISVPAAC2016062210550") + ((Element)keyItem).Name + ResManager.LoadKDString("】不匹配", "a354658df5984dc5", "APP_ISVPAAC2016062210550");
                                    return false;
                                } 
                            }
                        }
                        // Any other field type compares its plain values as strings, without case.
                        string srcFldValue2 = Convert.ToString(srcEntryInfo[badPropName]);
                        string badFldValue2 = Convert.ToString(doScanMaterial[srcPropName]);
                        if (!StringUtils.EqualsIgnoreCase(badFldValue2, srcFldValue2))
                        {
                            msg = msg + ResManager.LoadKDString("匹配项【", "365a6bce3ca64ce7", "APP_ISVPAAC2016062210550") + ((Element)keyItem).Name + ResManager.LoadKDString("】不匹配", "a354658df5984dc5", "APP_ISVPAAC2016062210550");
                            return false;
                        }
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Compares a source entry row with a parse result using the first match-item dictionary.
        /// Each key is a barcode main-file field and its value is the source bill field. The caller
        /// checks that lstMatchItem is not empty before calling.
        /// </summary>
        private bool isMatchWhereValueByOperation(DynamicObject srcEntryInfo, DynamicObject doScanMaterial, ref string msg)
        {
            var item = lstMatchItem[0];
            string srcPropName = string.Empty;
            string badPropName = string.Empty;
            msg = string.Empty;
            //默认取第一个的方案
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(item) && item.Count > 0)
            {
                //遍历“匹配项”中字段的值
                //利用匹配项（通过下游单据快速匹配到源单指定的行）
                foreach (var keyItem in item.Keys)
                {
                    srcPropName = keyItem.PropertyName;
                    badPropName = item[keyItem].PropertyName;
                    if (srcEntryInfo.DynamicObjectType.Properties.Contains(badPropName))
                    {
                        // Base-data and flex items compare their "_Id" values as Int64, so null on
                        // both sides counts as equal (0 and 0).
                        if (keyItem is BaseDataField && !(keyItem is LotField) || keyItem is RelatedFlexGroupField)
                        {
                            //比较Id
                            long srcFldValue = Convert.ToInt64(srcEntryInfo[badPropName + "_Id"]);
                            long badFldValue = Convert.ToInt64(doScanMaterial[srcPropName + "_Id"]);                 
                            if (badFldValue == srcFldValue)
                            {
                                continue;
                            }
                            msg = msg + ResManager.LoadKDString("匹配项【", "365a6bce3ca64ce7", "APP_ISVPAAC2016062210550") + ((Element)keyItem).Name + ResManager.LoadKDString("】不匹配", "a354658df5984dc5", "APP_ISVPAAC2016062210550");
                            return false;
                        }
                        // Lot items compare the source text with the parsed text without case, and
                        // fall back to the Ids when either text is empty.
                        if (keyItem is LotField)//批号
                        {
                            var srcFldValue = Convert.ToString(srcEntryInfo[badPropName + "_Text"]);
                            var badFldValue = Convert.ToString(doScanMaterial[srcPropName + "_Text"]);
                            if (StringUtils.IsEmpty(badFldValue)||StringUtils.IsEmpty(srcFldValue))
                            {
                                //有一方值为空，则判断Id是否相等
                                long otherId = Convert.ToInt64(srcEntryInfo[badPropName + "_Id"]);
                                long labelId = Convert.ToInt64(doScanMaterial[srcPropName + "_Id"]);
                                if (labelId == otherId)
                                {
                                    continue;
                                }
                                else
                                {
                                    msg = msg + ResManager.LoadKDString("匹配项【", "365a6bce3ca64ce7", "APP_ISVPAAC2016062210550") + ((Element)keyItem).Name + ResManager.LoadKDString("】不匹配", "a354658df5984dc5", "APP_ISVPAAC2016062210550");
                                }
                                return false;
                            }
                            else
                            {
                                if (StringUtils.EqualsIgnoreCase(badFldValue, srcFldValue))
                                {
                                    continue;
                                }
                                else
                                {
                                    msg = msg + ResManager.LoadKDString("匹配项【", "365a6bce3ca64ce7", "APP_ISVPAAC2016062210550") + ((Element)keyItem).Name + ResManager.LoadKDString("】不匹配", "a354658df5984dc5", "APP_ISVPAAC2016062210550");
                                    return false;
                                }
                                
                            } 
                        }
                    // Any other item type compares its plain values as strings, without case.
                    // Items the source row lacks are skipped.
                    string srcFldValue2 = Convert.ToString(srcEntryInfo[badPropName]);
                    
                    string badFldValue2 = Convert.ToString(doScanMaterial[srcPropName]);
                    if (!StringUtils.EqualsIgnoreCase(badFldValue2, srcFldValue2))
                    {
                        msg = msg + ResManager.LoadKDString("匹配项【", "365a6bce3ca64ce7", "APP_ISVPAAC2016062210550") + ((Element)keyItem).Name + ResManager.LoadKDString("】不匹配", "a354658df5984dc5", "APP_ISVPAAC2016062210550");
                        return false;
                    }
                }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// 获取匹配规则内容
        /// </summary>
        /// <returns></returns>
        private List<Dictionary<Field, Field>> GetMatchRuleContent()
        {
            //获取单据和源单的单据头和单据体 
            var scanBaseFormMetadata = (FormMetadata)MetaDataServiceHelper.Load(this.Context, "BD_BarCodeMainFile", true);
            List<Dictionary<Field, Field>> lst = new List<Dictionary<Field, Field>>();
            //取当前条码规则的匹配项方案
            if (barcodeRuleEntities != null && barcodeRuleEntities.Count() > 0)
            {
                var doBarCodeRuleEntity = barcodeRuleEntities[0]["BD_BARCODERULEENTRY"] as DynamicObjectCollection;
                Dictionary<Field, Field> tempLst = new Dictionary<Field, Field>();
                foreach (DynamicObject item in doBarCodeRuleEntity)
                {
                    var barCodePropId = Convert.ToInt32(item["BarCodePropertyId_Id"]);
                    bool IsPCmatch = Convert.ToBoolean(item["FIsPCMatch"]);
                    if (IsPCmatch)
                    {
                        // One service load per flagged row. A property with no entry for the
                        // source form, or whose fields do not resolve, is left out.
                        var doBarCodeItem = BarCodeCommonServiceHelper.LoadBillData(base.Context, "BD_BarCodeItem", barCodePropId).FirstOrDefault();
                        var doBarCodeField = doBarCodeItem["BD_BARCODEITEMENTRY"] as DynamicObjectCollection;
                        var doFormValue = doBarCodeField.Where(q => StringUtils.EqualsIgnoreCase(Convert.ToString(q["BILLFORMID_ID"]), this.sourceBillFormId)).FirstOrDefault();
                        var barCodeField = Convert.ToString(doBarCodeItem["BarCodeFieldKey"]);
                        //取解析字段对应的值
                        var field = scanBaseFormMetadata.BusinessInfo.GetField(barCodeField);
                        if (field != null && doFormValue != null)
                        {
                            var targetbarCodeField = Convert.ToString(doFormValue["FieldKey"]);
                            //取源单对应的字段
                            var targetField = this.billFormMetaData.BusinessInfo.GetField(targetbarCodeField);
                            if (targetField != null)
                            {
                                // A field that is already a key keeps its first source field, so
                                // duplicate rule rows cannot add a second mapping.
                                if (!tempLst.ContainsKey(field))
                                {
                                    tempLst.Add(field, targetField);
                                }
                            }
                        }
                    }
                }

                lst.Add(tempLst);
            }
            return lst;
        }

        /// <summary>
        /// 获取匹配规则内容
        /// </summary>
        /// <returns></returns>
        private List<Dictionary<Field, Field>> GetMatchRuleContentByTagBillName()
        {
            //获取单据和源单的单据头和单据体 
            var scanBaseFormMetadata = (FormMetadata)MetaDataServiceHelper.Load(this.Context, "BD_BarCodeMainFile", true);
            // Same construction as GetMatchRuleContent, but it takes every rule row, not only
            // flagged ones, and resolves fields in the target bill's metadata for
            // createBillFormId. Its result is used by isMatchSumWhereValue.
            List<Dictionary<Field, Field>> lst = new List<Dictionary<Field, Field>>();
            //取当前条码规则的匹配项方案
            if (barcodeRuleEntities != null && barcodeRuleEntities.Count() > 0)
            {
                var doBarCodeRuleEntity = barcodeRuleEntities[0]["BD_BARCODERULEENTRY"] as DynamicObjectCollection;
                Dictionary<Field, Field> tempLst = new Dictionary<Field, Field>();
                foreach (DynamicObject item in doBarCodeRuleEntity)
                {
                    var barCodePropId = Convert.ToInt32(item["BarCodePropertyId_Id"]);

                    // Loaded per rule row. Quantity fields are excluded below because quantities
                    // are summed rather than compared.
                    var doBarCodeItem = BarCodeCommonServiceHelper.LoadBillData(base.Context, "BD_BarCodeItem", barCodePropId).FirstOrDefault();
                    var doBarCodeField = doBarCodeItem["BD_BARCODEITEMENTRY"] as DynamicObjectCollection;
                    var doFormValue = doBarCodeField.Where(q => StringUtils.EqualsIgnoreCase(Convert.ToString(q["BILLFORMID_ID"]), this.createBillFormId)).FirstOrDefault();
                    var barCodeField = Convert.ToString(doBarCodeItem["BarCodeFieldKey"]);
                    //取解析字段对应的值
                    var field = scanBaseFormMetadata.BusinessInfo.GetField(barCodeField);
                    //数量作为判断有效与否标志，在这儿略过这个字段
                    if ((field as QtyField) == null && field != null && doFormValue != null)
                    {
                        var targetbarCodeField = Convert.ToString(doFormValue["FieldKey"]);
                        //取生成单据对应的字段
                        var targetField = tagbillFormMetaData.BusinessInfo.GetField(targetbarCodeField);
                        if (targetField != null)
                        {
                            if (!tempLst.ContainsKey(field))
                            {
                                tempLst.Add(field, targetField);
                            }
                        }
                    }
                }

                lst.Add(tempLst);
            }
            return lst;
        }

        /// <summary>
        /// 匹配
        /// </summary>
        private void MatchScanData()
        {
            //重写匹配数据
            dctMatchData = new Dictionary<string, Dictionary<string, string>>();
            //刷新一次“匹配”标识
            Entity entity = View.BusinessInfo.GetEntity(ScanDetailEntityKey);
            DynamicObjectCollection entityInfo = Model.GetEntityDataObject(entity);
            foreach (DynamicObject item in entityInfo)
            {
                string barCode = Convert.ToString(item["BarCode"]);
                // The detail row itself is passed as the parse result, so its BarCode, Qty and
                // MaterialId properties drive the match.
                bool isMatched = IsMatchSourceBillByMatchItem(item);
                int rowIndex = Model.GetRowIndex(entity, item);
                this.Model.SetValue("FIsMatched", isMatched, rowIndex);
                //条码是有效，但是匹配失败的条码暂存（供手动删除）
                if (needMatchToSourceBill && !isMatched && !noMatchCodeAndRowMapping.ContainsKey(barCode))
                {
                    this.noMatchCodeAndRowMapping.Add(barCode, rowIndex);
                }
                EntryGrid cntrol = this.View.GetControl<EntryGrid>(ScanDetailEntityKey);
                cntrol.SetForecolor("FBarCode", "#FF0000", rowIndex);
            }
        }

        /// <summary>
        /// 取消匹配时清除数据
        /// </summary>
        private void ClearMatchData()
        {
            // Resets FIsMatched and the barcode colour on every detail row, then empties the
            // unmatched-code and match-record dictionaries.
            var entryCount = this.Model.GetEntryRowCount(ScanDetailEntityKey);
            EntryGrid cntrol = this.View.GetControl<EntryGrid>(ScanDetailEntityKey);
            for (int i = 0; i < entryCount; i++)
            {
                this.Model.SetValue("FIsMatched", false, i);
                cntrol.SetForecolor("FBarCode", "", i);
            }
            this.noMatchCodeAndRowMapping.Clear();
            this.dctMatchData.Clear();
        }

        /// <summary>
        /// 扫描明细汇总
        /// </summary>
        private void SummaryScanDetail_New()
        {
            //有效随机码行汇总映射清空
            this.validCodeAndSumRowMapping = new Dictionary<string, int>();
            //有效随机码对应的单据体ID映射
            this.validCodeAndSumSrcEntryIDMapping = new Dictionary<string, long>();
            // All per-summary maps are replaced, and the summary collection is cleared in place.
            // Each SAVE therefore rebuilds the summary from the current detail rows alone.
            this.validSumRowMapping = new Dictionary<int, Dictionary<string, decimal>>();
            this.validSumRowSeriMapping = new Dictionary<int, Dictionary<string, string>>();
            //schema
            Entity targetEntity = View.BusinessInfo.GetEntity(ScanSummaryEntityKey);
            DynamicObjectCollection selectedRows = Model.GetEntityDataObject(targetEntity);
            selectedRows.Clear();
            Entity srcEntity = View.BusinessInfo.GetEntity(ScanDetailEntityKey);
            DynamicObjectCollection srcRows = Model.GetEntityDataObject(srcEntity);
            //行号
            int rowIndex = 0;
            // Matching is re-read from the form, and the target-bill match items are rebuilt,
            // because the user may have changed the rule or the target since the last scan.
            this.needMatchToSourceBill = Convert.ToBoolean(this.View.Model.GetValue("FISMAPTOSOURCEBILL"));
            this.lstSumMatchItem = GetMatchRuleContentByTagBillName();
            foreach (DynamicObject detailEntry in srcRows)
            {
                string barcode = Convert.ToString(detailEntry["BarCode"]);
                // The serial kept for a barcode is the barcode itself, unless matching is on and
                // the row has a SerialNo object, in which case that object's Number is used.
                string SerialNo = barcode;
                if (needMatchToSourceBill)
                {
                    var doSerialNo = detailEntry["SerialNo"] as DynamicObject;
                    if (doSerialNo != null)
                    {
                        SerialNo = Convert.ToString(doSerialNo["Number"]);
                    }
                }
                //排除异常条码
                if (!this.invalidCodeAndRowMapping.Values.Contains(barcode))
                {
                    //单据体行与源单据体行映射（获取源单单据行Id、单据体行Id）
                    DynamicObject doSumDetail = null;
                    long srcEntryId = 0;
                    long srcSubEntryId = 0;
                    long BillSeq = 0;
                    //有匹配源单的情况
                    if (needMatchToSourceBill && dctMatchData.ContainsKey(barcode))
                    {
                        var matchSum = dctMatchData[barcode];//已经记录匹配的条码数据
                        srcEntryId = Convert.ToInt64(matchSum["ENTRYID"]);
                        srcSubEntryId = Convert.ToInt64(matchSum["SUBENTRYID"]);
                        long seq = Convert.ToInt64(matchSum["SEQ"]);
                        BillSeq = Convert.ToInt64(matchSum["BillSeq"]);
                        string msg = string.Empty;
                        doSumDetail = selectedRows.Where(p => Convert.ToInt64(p["SUMBILLENTRYID"]) == srcEntryId && Convert.ToInt64(p["SUMBILLSUBENTRYID"]) == srcSubEntryId
                         && Convert.ToInt64(p["SUMBILLSEQ"]) == BillSeq && isMatchSumWhereValue(detailEntry, p, ref msg)).FirstOrDefault();
                    }
                    else
                    {
                        string msg = string.Empty;
                        doSumDetail = selectedRows.Where(q => isMatchSumWhereValue(detailEntry, q, ref msg)).FirstOrDefault();//全部明细和已汇总的明细逐条对比，判断是否有相同行
                    }
                    //没有相等行新增
                    if (ObjectUtils.IsNullOrEmpty(doSumDetail))
                    {
                        // rowIndex counts only new summary rows, so Seq runs 1, 2, 3 and the maps
                        // keyed by it line up with the summary rows.
                        rowIndex++;
                        DynamicObject newRow = new DynamicObject(targetEntity.DynamicObjectType);
                        newRow["Seq"] = rowIndex;//加行号

                        //源单ID
                        newRow["SUMBILLID"] = this.sourceBillId;
                        newRow["SUMBILLENTRYID"] = srcEntryId;
                        newRow["SUMBILLSUBENTRYID"] = srcSubEntryId;

                        foreach (DynamicProperty property in detailEntry.DynamicObjectType.Properties)
                        {
                            string targetProperty = string.Empty;
                            if (property.Name == "Id" || property.Name == "Seq")
                            {
                                continue;
                            }
                            else
                            {
                                targetProperty = "Sum" + property.Name;
                            }

                            if (newRow.DynamicObjectType.Properties.Contains(targetProperty))
                            {
                                newRow[targetProperty] = detailEntry[property.Name];
                            }
                        }

                        //单据体行映射
                        if (!validSumRowMapping.ContainsKey(rowIndex))
                        {
                            Dictionary<string, decimal> poSumItem = new Dictionary<string, decimal>();
                            poSumItem.Add(barcode, Convert.ToDecimal(detailEntry["Qty"]));
                            validSumRowMapping.Add(rowIndex, poSumItem);
                        }
                        else
                        {
                            var poVerItem = validSumRowMapping[rowIndex];
                            if (poVerItem.ContainsKey(barcode))
                            {
                                poVerItem[barcode] = poVerItem[barcode] + Convert.ToDecimal(detailEntry["Qty"]);
                            }
                            else
                            {
                                poVerItem.Add(barcode, Convert.ToDecimal(detailEntry["Qty"]));
                            }
                        }

                        //序列号行映射
                        if (!validSumRowSeriMapping.ContainsKey(rowIndex))
                        {
                            Dictionary<string, string> poSumItem = new Dictionary<string, string>();
                            poSumItem.Add(barcode, SerialNo);
                            validSumRowSeriMapping.Add(rowIndex, poSumItem);
                        }
                        else
                        {
                            var poVerItem = validSumRowSeriMapping[rowIndex];
                            if (!poVerItem.ContainsKey(barcode))
                            {
                                poVerItem.Add(barcode, SerialNo);
                            }
                        }

                        if (!validCodeAndSumRowMapping.ContainsKey(barcode))
                        {
                            this.validCodeAndSumRowMapping.Add(barcode, rowIndex);
                        }

                        if (!validCodeAndSumSrcEntryIDMapping.ContainsKey(barcode))
                        {
                            this.validCodeAndSumSrcEntryIDMapping.Add(barcode, srcEntryId);
                        }
                        //更新页面删除条码数量
                        if (!validCodeAndQtyMapping.ContainsKey(barcode))
                        {
                            this.validCodeAndQtyMapping.Add(barcode, Convert.ToDecimal(detailEntry["Qty"]));
                        }
                        else
                        {
                            var poVerItem = validCodeAndQtyMapping;
                            poVerItem[barcode] = poVerItem[barcode] + Convert.ToDecimal(detailEntry["Qty"]);
                        }
                        selectedRows.Add(newRow);
                    }
                    else
                    {
                        // A matching summary row gets this detail quantity added to SumQty, and
                        // its Seq is the row number used in the maps.
                        decimal qty = Convert.ToDecimal(doSumDetail["SumQty"]);
                        doSumDetail["SumQty"] = qty + Convert.ToDecimal(detailEntry["Qty"]);
                        var updateRow = Convert.ToInt32(doSumDetail["Seq"]);//添加序号
                        //单据体行映射
                        if (!validSumRowMapping.ContainsKey(updateRow))
                        {
                            Dictionary<string, decimal> poSumItem = new Dictionary<string, decimal>();
                            poSumItem.Add(barcode, Convert.ToDecimal(detailEntry["Qty"]));
                            validSumRowMapping.Add(rowIndex, poSumItem);
                        }
                        else
                        {
                            var poVerItem = validSumRowMapping[updateRow];
                            if (poVerItem.ContainsKey(barcode))
                            {
                                poVerItem[barcode] = poVerItem[barcode] + Convert.ToDecimal(detailEntry["Qty"]);
                            }
                            else
                            {
                                poVerItem.Add(barcode, Convert.ToDecimal(detailEntry["Qty"]));
                            }
                        }

                        //序列号行映射
                        if (!validSumRowSeriMapping.ContainsKey(updateRow))
                        {
                            Dictionary<string, string> poSumItem = new Dictionary<string, string>();
                            poSumItem.Add(barcode, SerialNo);
                            validSumRowSeriMapping.Add(rowIndex, poSumItem);
                        }
                        else
                        {
                            var poVerItem = validSumRowSeriMapping[updateRow];
                            if (!poVerItem.ContainsKey(barcode))
                            {
                                poVerItem.Add(barcode, SerialNo);
                            }
                        }

                        if (!validCodeAndSumRowMapping.ContainsKey(barcode))
                        {
                            this.validCodeAndSumRowMapping.Add(barcode, updateRow);
                        }

                        if (!validCodeAndSumSrcEntryIDMapping.ContainsKey(barcode))
                        {
                            this.validCodeAndSumSrcEntryIDMapping.Add(barcode, srcEntryId);
                        }
                        //更新页面删除条码数量
                        if (!validCodeAndQtyMapping.ContainsKey(barcode))
                        {
                            this.validCodeAndQtyMapping.Add(barcode, Convert.ToDecimal(detailEntry["Qty"]));
                        }
                        else
                        {
                            var poVerItem = validCodeAndQtyMapping;
                            poVerItem[barcode] = poVerItem[barcode] + Convert.ToDecimal(detailEntry["Qty"]);
                        }
                    }
                }
            }


            // doSummaryDatas is replaced only when the rebuilt collection has rows, so an empty
            // rebuild leaves the previous value in place.
            if (selectedRows != null && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(selectedRows))
            {
                this.doSummaryDatas = selectedRows;
            }
            View.UpdateView(ScanSummaryEntityKey);
        }

        /// <summary>
        /// 获取新匹配值
        /// </summary>
        /// <param name="masterialmasterId"></param>
        /// <returns></returns>
        private decimal GetNewQtyByMatchData(long masterialmasterId)
        {
            // Returns the QTY of the last match record with this material master id, not a sum
            // across records. For example, records with 2 and 5 for the same material give 5, and
            // no record gives 0.
            decimal newQty = 0;
            foreach (var item in this.dctMatchData.Values)
            {
                if (Convert.ToInt64(item["MATERIALMASTERID"]) == masterialmasterId)
                {
                    newQty = Convert.ToDecimal(item["QTY"]);
                }
            }
            return newQty;
        }

        /// <summary>
        /// 获取新匹配值
        /// </summary>
        /// <param name="masterialmasterId"></param>
        /// <returns></returns>
        private decimal GetNewQtyByMatchData_New(long masterialmasterId)
        {
            // Returns SUMQTY of the last summary row whose material has this master id, or 0 when
            // doSummaryDatas is null or no row matches.
            decimal newQty = 0;
            if (doSummaryDatas != null)
            {
                foreach (var item in this.doSummaryDatas)
                {
                    if (item["SumMaterialId"] != null)
                    {
                        DynamicObject obj = item["SumMaterialId"] as DynamicObject;
                        if (Convert.ToInt64(obj[FormConst.MASTER_ID]) == masterialmasterId)
                        {
                            newQty = Convert.ToDecimal(item["SUMQTY"]);
                        }
                    }
                }
            }
            return newQty;
        }

        /// <summary>
        /// 初始化源单单据类型对应的关键属性
        /// </summary>
        /// <param name="formId">源单单据类型</param>
        private void GetSourceBillTypeKeyProperty(string formId)
        {
            // A blank form id clears the cached source field keys and stops there.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(formId))
            {
                ClearSourceBillTypeKeyProperty();
                return;
            }
            //先取得当前选中的属性
            FormMetadata billFormMetaData = (FormMetadata)MetaDataServiceHelper.Load(this.View.Context, formId, true);
            //按内码字段拿主档分录实体
            DynamicObject doBarCodeItem = BarCodeCommonServiceHelper.LoadBillData(base.Context, "BD_BarCodeItem", 4).FirstOrDefault();
            DynamicObjectCollection doBarCodeField = doBarCodeItem["BD_BARCODEITEMENTRY"] as DynamicObjectCollection;
            var doFormValue = doBarCodeField.Where(q => StringUtils.EqualsIgnoreCase(Convert.ToString(q["BILLFORMID_ID"]), formId)).FirstOrDefault();

            if (doFormValue != null)
            {
                this.srcMaterialIdKey = Convert.ToString(doFormValue["FieldKey"]);
                // The entry key, property name and entity of the material field let the matching
                // methods find the right entry collection of the source bill.
                this.srcMaterialIdPropName = billFormMetaData.BusinessInfo.GetField(srcMaterialIdKey).PropertyName;//字段名称
                this.srcEntryKey = billFormMetaData.BusinessInfo.GetField(srcMaterialIdKey).EntityKey;//字段实体
                this.srcEntryEntity = billFormMetaData.BusinessInfo.GetField(srcMaterialIdKey).Entity;
            }
            else
            {
                this.Model.SetValue("FSOURCEBILLNAME", null);
                this.View.ShowErrMessage(String.Format(ResManager.LoadKDString("条码属性【物料编码】的业务对象设置中缺少源单单据【{0}】及对应的字段，请先维护！", "eccc647f9e43469a", "APP_ISVPAAC2016062210550"), billFormMetaData.Name.ToString(base.Context.UserLocale)));
            }

            // A second barcode property record supplies the source quantity field key, which is
            // empty when it has no entry for this form.
            doBarCodeItem = BarCodeCommonServiceHelper.LoadBillData(base.Context, "BD_BarCodeItem", 19).FirstOrDefault();
            doBarCodeField = doBarCodeItem["BD_BARCODEITEMENTRY"] as DynamicObjectCollection;
            doFormValue = doBarCodeField.Where(q => StringUtils.EqualsIgnoreCase(Convert.ToString(q["BILLFORMID_ID"]), formId)).FirstOrDefault();
            this.srcQtyKey = doFormValue != null ? Convert.ToString(doFormValue["FieldKey"]) : string.Empty;//字段名称
        }

        /// <summary>
        /// 清除源单单据类型对应的关键属性
        /// </summary>
        private void ClearSourceBillTypeKeyProperty()
        {
            this.srcEntryKey = "";
            this.srcMaterialIdKey = "";
            this.srcMaterialIdPropName = "";
            this.srcQtyKey = "";
            this.srcEntryEntity = null;
        }

        /// <summary>
        /// 初始化生成单据类型对应的关键属性
        /// </summary>
        /// <param name="formId">生成单据类型</param>
        private void GetCreateBillTypeKeyProperty(string formId)
        {
            // Mirrors GetSourceBillTypeKeyProperty for the target bill: a blank id clears the
            // keys; otherwise the same two property records give the material and quantity field
            // keys.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(formId))
            {
                ClearCreateBillTypeKeyProperty();
                return;
            }

            //先取得当前选中的属性
            FormMetadata billFormMetaData = (FormMetadata)MetaDataServiceHelper.Load(this.View.Context, formId, true);

            //按内码字段拿主档分录实体
            DynamicObject doBarCodeItem = BarCodeCommonServiceHelper.LoadBillData(base.Context, "BD_BarCodeItem", 4).FirstOrDefault();
            DynamicObjectCollection doBarCodeField = doBarCodeItem["BD_BARCODEITEMENTRY"] as DynamicObjectCollection;
            var doFormValue = doBarCodeField.Where(q => StringUtils.EqualsIgnoreCase(Convert.ToString(q["BILLFORMID_ID"]), formId)).FirstOrDefault();

            // Unlike the source version, this reads doFormValue without checking it for null.
            this.createMaterialIdKey = Convert.ToString(doFormValue["FieldKey"]);
            this.createMaterialIdPropName = billFormMetaData.BusinessInfo.GetField(createMaterialIdKey).PropertyName;//字段名称
            this.createEntryKey = billFormMetaData.BusinessInfo.GetField(createMaterialIdKey).EntityKey;//字段实体

            doBarCodeItem = BarCodeCommonServiceHelper.LoadBillData(base.Context, "BD_BarCodeItem", 19).FirstOrDefault();
            doBarCodeField = doBarCodeItem["BD_BARCODEITEMENTRY"] as DynamicObjectCollection;
            doFormValue = doBarCodeField.Where(q => StringUtils.EqualsIgnoreCase(Convert.ToString(q["BILLFORMID_ID"]), formId)).FirstOrDefault();
            this.createQtyKey = Convert.ToString(doFormValue["FieldKey"]);//字段名称
        }

        /// <summary>
        /// 清除生成单据类型对应的关键属性
        /// </summary>
        private void ClearCreateBillTypeKeyProperty()
        {
            this.createEntryKey = "";
            this.createMaterialIdKey = "";
            this.createMaterialIdPropName = "";
            this.createQtyKey = "";
        }

        /// <summary>
        /// 初始化新的变量信息
        /// </summary>
        private void InitNewVaraible()
        {
            // Runs on every new record. The matching flag is read first, then the barcode
            // dictionaries are replaced, then rows are matched or cleared, and finally the rule,
            // source and target caches are reset.
            this.needMatchToSourceBill = Convert.ToBoolean(this.View.Model.GetValue("FISMAPTOSOURCEBILL"));
            this.validCodeAndRowMapping = new Dictionary<string, int>();
            this.validCodeAndQtyMapping = new Dictionary<string, decimal>();
            this.dctMatchData = new Dictionary<string, Dictionary<string, string>>();
            this.invalidCodeAndRowMapping = new Dictionary<int, string>();
            if (this.needMatchToSourceBill)
            {
                this.lstMatchItem = GetMatchRuleContent();
                this.MatchScanData();
            }
            else
            {
                this.ClearMatchData();
            }
            this.sourceBillId = 0;
            this.sourceBillFormId = "";
            this.sourceBillNo = "";
            this.barcodeRuleId = 0;
            this.barcodeRuleNewId = 0;
            this.barcodeRuleEntities = null;
            this.ClearCreateBillTypeKeyProperty();
            this.ClearSourceBillTypeKeyProperty();
        }

        /// <summary>
        /// 查看单据
        /// </summary>
        /// <param name="pkValue"></param>
        private void ShowTargetForm(string formId, long pkValue)
        {
            // The generated bill opens in its own new tab, in view-only status, under a fresh page
            // id each time.
            string strPageId = Guid.NewGuid().ToString();
            //启动生成单据的单据界面
            BillShowParameter param = new BillShowParameter();
            param.FormId = formId;
            param.OpenStyle.ShowType = ShowType.NewTabPage;
            param.PageId = strPageId;
            param.Status = OperationStatus.VIEW;
            param.PKey = Convert.ToString(pkValue);
            this.View.ShowForm(param);
        }
        #endregion
    }
}
