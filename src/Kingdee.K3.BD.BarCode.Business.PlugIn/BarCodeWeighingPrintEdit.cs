/*
 * Drives a barcode print form with a header, a source-bill entry (FEntityToBill) and a barcode
 * entry (FEntityToBar). OnInitialize caches the permission form id, the quantity field scale and
 * the note templates. OnLoad then fills the source object, rule, default printers and the
 * electronic scale, and AfterBindData refreshes the template combos and the packing parameters.
 * Toolbar clicks dispatch to printing, preview, saving to the barcode pool, packing and bill
 * creation. PrintBarCode fills printDatas and newPrintDatas, which UpdatePrintCountAfterPrintOP
 * reads later, so a print has to run before the count update.
 */
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.DataEntity;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.App.Core;
using Kingdee.K3.BD.BarCode.Core.DataModel.Service;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    [Description("条码称重打印表单插件")]
    public partial class BarCodeWeighingPrintEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// Loaded once in OnInitialize; SetComboItems reuses the same list for both the barcode and
        /// the customer template combos.
        /// </summary>
        private List<EnumItem> _noteTemplates;
        private int currPrintQty;
        /// <summary>
        /// Default barcode rule id; 0 means none, and BeforeCreateNewEntryRow then refuses new
        /// source rows. It is set by SetDefRuleId and reset to 0 by the new button.
        /// </summary>
        private int _sRuleId;
        private int _scanConfigId;
        /// <summary>
        /// Default box rule id; it only has to be non-zero when auto packing is on.
        /// </summary>
        private int _sBoxRuleId;
        private int _sCenterBoxRuleId = 0;
        private int _sBigBoxRuleId = 0;
        private int _sFieldRuleId;
        private FormMetadata _billFormMetaData;
        /// <summary>
        /// When 1, OnLoad writes _sFormId and _sRuleId into the header fields.
        /// </summary>
        private int _isFromBill;
        /// <summary>
        /// When 1, AfterBindData calls LockPrintInfo and skips reading the packing parameters; the
        /// new button resets it to 0.
        /// </summary>
        private int _isFromPrintList;
        //自动装箱相关
        private bool _isAutoPacking;
        private bool _isCustomerPolicy;
        private bool _isThreePacking;
        /// <summary>
        /// Copied from the system parameters; when false, CheckCreateQty returns without checking.
        /// </summary>
        private bool _controlCreateNumber;
        private int _isShowResult;
        /// <summary>
        /// System parameters for the current organization and _sFormId, reloaded each time
        /// IsAutoPacking runs.
        /// </summary>
        private BarCodeSysParamsModel barcodeSysParm;
        private List<EnumItem> _comList;
        private KDSerialPortConfig kdConfig;
        /// <summary>
        /// Decimal places of the FQtyToBar field, read from metadata in OnInitialize.
        /// </summary>
        private int _qtyBarScale;
        //电子秤用
        private int EffectiveFrequency;
        private decimal GlobalWeight;
        private int WeightCount;
        /// <summary>
        /// True from the first line of OnLoad until its last line, so it is true for base.OnLoad
        /// and for every step OnLoad runs.
        /// </summary>
        private bool isOnLoad;
        private int _progressValue;

        #region 窗口事件

        /// <summary>
        /// Order matters: the source object and rule are written before defaults and bill data are
        /// bound, and the printers and scale are filled last.
        /// </summary>
        public override void OnLoad(EventArgs e)
        {
            isOnLoad = true;
            base.OnLoad(e);

            // When opened from a source bill, the source object and its rule go into the header
            // before BindBillData reads them.
            if (_isFromBill == 1)
            {
                this.View.Model.SetValue("FSourceeBill", _sFormId);
                this.View.Model.SetValue("FBarCodeRule", _sRuleId);
            } 

            // Defaults are skipped in view status so a viewed record is left untouched.
            if (this.View.OpenParameter.Status != OperationStatus.VIEW)
            {
                SetDefData();//初始化数据
            }
            //绑定单据数据
            BindBillData();
            //默认打印机=====
            string defaultPrinter = GetDefaultPrinter(null);
            // An empty result leaves the field unchanged. The type argument null means the barcode
            // printer, "1" the box printer and "2" the customer label printer, the same codes
            // SavePrintAddress stores.
            if (!string.IsNullOrWhiteSpace(defaultPrinter))
                this.View.Model.SetValue("FPrintAddress", defaultPrinter);
            string defaultBoxPrinter = GetDefaultPrinter("1");
            if (!string.IsNullOrWhiteSpace(defaultBoxPrinter))
                this.View.Model.SetValue("FBoxPrintAddress", defaultBoxPrinter);
			//客户标签打印机
            string defaultCustPrinter = GetDefaultPrinter("2");
            if (!string.IsNullOrWhiteSpace(defaultCustPrinter))
                this.View.Model.SetValue("FCustPrintAddress", defaultCustPrinter);
            //=====
            
			//初始化电子秤
            SetElectronicScaleData();
            // Cleared only after the scale is initialised, so every step of the load runs with the
            // flag set.
            isOnLoad = false;
        }

        /// <summary>
        /// 是否自动装箱参数
        /// </summary>
        private void IsAutoPacking()
        {
            //获取条码打印参数
            barcodeSysParm = BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(this.Context, this.Context.CurrentOrganizationInfo.ID, _sFormId);
            //获取自动装箱
            _isAutoPacking = (bool)this.View.Model.GetValue("FAutoPacking");
            // Runs the field update service for FAutoPacking on row 0 after the value is cached,
            // so dependent fields react to the current value.
            this.View.InvokeFieldUpdateService("FAutoPacking", 0);
            //获取标签按客户策略
            this.View.Model.SetValue("FIsCustomerPolicy", barcodeSysParm.FTemplatePolicyType.Equals("3"));
            // The header field and the cached flag come from the same comparison, so they always
            // agree.
            _isCustomerPolicy = barcodeSysParm.FTemplatePolicyType.Equals("3");
            this.View.InvokeFieldUpdateService("FIsCustomerPolicy", 0);
            //是否启用三级装箱
            this.View.Model.SetValue("FLevelThreePacking", barcodeSysParm.FThreeLevelPacking);
            // Three-level packing follows the system parameter, both on screen and in the cached
            // flag.
            _isThreePacking = barcodeSysParm.FThreeLevelPacking;
            this.View.InvokeFieldUpdateService("FLevelThreePacking", 0);
            //装箱数控制生成件数
            this.View.Model.SetValue("FControlCreateNumber", barcodeSysParm.FControlCreateNumber);
            // This flag turns on the quantity checks in CheckCreateQty.
            _controlCreateNumber = barcodeSysParm.FControlCreateNumber;
            this.View.InvokeFieldUpdateService("FControlCreateNumber", 0);
        }

        /// <summary>
        /// Runs after every data bind, so defaults, combo items and packing parameters are
        /// refreshed even after OnLoad has set them.
        /// </summary>
        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            if (this.View.OpenParameter.Status != OperationStatus.VIEW)
            {
                SetDefData();//初始化数据
            }
            SetComboItems();
            // A form opened from the print list keeps its print settings locked instead of taking
            // them from the system parameters.
            if (_isFromPrintList == 1)
            {
                LockPrintInfo();
            }
            else
            {
                IsAutoPacking();
            }
            InitBillNameFilter();
        }

        /// <summary>
        /// 控制辅助信息是否可以录入
        /// </summary>
        private void ControlTempRadio()
        {
            // Mode "1" allows only a customer. Mode "2" clears the customer but keeps any
            // assistant values and enables them. Any other value clears and disables all three
            // fields.
            string tempRadio = this.Model.GetValue("FTempRadioGroup").ToString();
            if (tempRadio.Equals("1"))
            {
                this.Model.SetValue("FAssistantType", null);
                this.Model.SetValue("FAssistant", null);
                this.View.GetControl("FCustomer").Enabled = true;
                this.View.GetControl("FAssistantType").Enabled = false;
                this.View.GetControl("FAssistant").Enabled = false;
            }
            else if (tempRadio.Equals("2"))
            {
                this.Model.SetValue("FCustomer", null);
                this.View.GetControl("FCustomer").Enabled = false;
                this.View.GetControl("FAssistantType").Enabled = true;
                this.View.GetControl("FAssistant").Enabled = true;
            }
            else
            {
                this.Model.SetValue("FAssistantType", null);
                this.Model.SetValue("FAssistant", null);
                this.Model.SetValue("FCustomer", null);
                this.View.GetControl("FCustomer").Enabled = false;
                this.View.GetControl("FAssistantType").Enabled = false;
                this.View.GetControl("FAssistant").Enabled = false;
            }
        }
        /// <summary>
        /// 根据BillFilter设置业务名称过滤
        /// </summary>
        private void InitBillNameFilter()
        {
            // 设置业务名称可输入
            Field fld = this.View.BusinessInfo.GetField("FSourceeBill");
            // The source field is passed as a BaseDataField; if it is not one, the `as` cast
            // passes null. It runs in both OnInitialize and AfterBindData.
            BarCodeCommonServiceHelper.GetBarCodeBillFilter(this.Context, fld as BaseDataField);
        }

        /// <summary>
        /// 对具备下拉框控件进行赋值
        /// </summary>
        public void SetComboItems()
        {
            Entity entity = this.View.BusinessInfo.GetEntity("FEntityToBar");
            DynamicObjectCollection entityList = this.View.Model.GetEntityDataObject(entity);

            // The barcode template and customer template combos get the identical template list.
            var comboFieldEditor = this.View.GetControl<ComboFieldEditor>("FBarCodeModelToBar");
            comboFieldEditor.SetComboItems(_noteTemplates);

            var custComboFieldEditor = this.View.GetControl<ComboFieldEditor>("FBarCodeCustModelToBar");
            custComboFieldEditor.SetComboItems(_noteTemplates);
        }

        #endregion

        #region 表体事件
        //新增行数据时带入条码规则
        public override void AfterCreateNewEntryRow(CreateNewEntryEventArgs e)
        {
            // Only new source-bill rows get the header's rule, field rule, box rule and template;
            // new rows in other entities are left unchanged.
            if (StringUtils.EqualsIgnoreCase(e.Entity.Key, "FEntityToBill"))
            {
                this.View.Model.SetValue("FBARCODERULEToBill", this.View.Model.GetValue("FBarCodeRule"), e.Row);
                this.View.Model.SetValue("FBARCODEFIELDRULEToBill", this.View.Model.GetValue("FBarCodeFieldRule"),
                    e.Row);
                this.View.Model.SetValue("FBARCODEBOXRULEToBill", this.View.Model.GetValue("FBarCodeBoxRule"), e.Row);
                this.View.Model.SetValue("FBARCODEMODELToBill", this.View.Model.GetValue("FBarCodeModel"), e.Row);
            }
            base.AfterCreateNewEntryRow(e);
        }

        //新增行前校验
        public override void BeforeCreateNewEntryRow(BeforeCreateNewEntryEventArgs e)
        {
            base.BeforeCreateNewEntryRow(e);
            // The checks run in order: source object, then default rule, then box rule when auto
            // packing is on. The first one that fails warns the user, cancels the row and stops.
            if (StringUtils.EqualsIgnoreCase(e.Entity.Key, "FEntityToBill"))
            {
                if (string.IsNullOrEmpty(_sFormId))
                {
                    this.View.ShowWarnningMessage(
                        ResManager.LoadKDString("请先录入源业务对象！", "0011019000003167", SubSystemType.BD));
                    e.Cancel = true;
                    return;
                }
                if (_sRuleId == 0)
                {
                    this.View.ShowWarnningMessage(
                        ResManager.LoadKDString("请先录入默认条码规则！", "0011019000003092", SubSystemType.BD));
                    e.Cancel = true;
                    return;
                }
                if (_isAutoPacking && _sBoxRuleId == 0)
                {
                    this.View.ShowWarnningMessage(
                        ResManager.LoadKDString("请先录入默认包装条码规则！",
                            "58d194b2aae944ca", "APP_ISVPAAC2016062210550"));
                    e.Cancel = true;
                    return;
                }
            }
        }

        /// <summary>
        /// 单据行 蓝色工具条 点击时触发
        /// </summary>
        /// <param name="e"></param>
        public override void EntryBarItemClick(BarItemClickEventArgs e)
        {
            // Keys are compared in upper case, so toolbar keys match in any case.
            switch (e.BarItemKey.ToUpperInvariant())
            {
                // Both entries and the source bill number are cleared together, so no barcode rows
                // remain for removed source rows.
                case "TBDELETELIST": //删除源单单据行
                    this.View.Model.DeleteEntryData("FEntityToBill");
                    this.View.Model.DeleteEntryData("FEntityToBar");
                    this.View.Model.SetValue("FSrcBillNo", null);
                    break;
                // Reloads source data from scratch; clearing first keeps BindBillData from
                // appending to old rows.
                case "TBGETNEWDATA": //重新获取源单数据
                    this.View.Model.DeleteEntryData("FEntityToBill");
                    this.View.Model.DeleteEntryData("FEntityToBar");
                    BindBillData();
                    this.View.UpdateView("FEntityToBill");
                    break;
                case "TBPRINTBARCODE": //打印条码
                    #region 权限检查

                    // The same permission item guards print, preview and save-and-print; on
                    // failure the handler returns before base.EntryBarItemClick runs.
                    if (!BarCodeCommon.CheckPermission(this.Context, _permissionConst, "570756a559fbbd"))
                    {
                        e.Cancel = true;
                        this.View.ShowMessage(ResManager.LoadKDString("您没有打印条码权限！",
                            "0011019000003088", SubSystemType.BD));
                        return;
                    }

                    #endregion

                    // Passing null rows makes PrintBarCode use the checked barcode rows.
                    PrintBarCode("print", null);
                    break;
                case "TBVIEWBARCODE":  //打印预览
                    #region 权限检查

                    if (!BarCodeCommon.CheckPermission(this.Context, _permissionConst, "570756a559fbbd"))
                    {
                        e.Cancel = true;
                        this.View.ShowMessage(ResManager.LoadKDString("您没有打印条码权限！",
                            "0011019000003088", SubSystemType.BD));
                        return;
                    }

                    #endregion
                    PrintBarCode("preview", null);
                    break;
                //保存并打印
                case "TBBUTTONSAVING":  //保存并打印
                    #region 权限检查

                    if (!BarCodeCommon.CheckPermission(this.Context, _permissionConst, "570756a559fbbd"))
                    {
                        e.Cancel = true;
                        this.View.ShowMessage(ResManager.LoadKDString("您没有打印条码权限！",
                            "0011019000003088", SubSystemType.BD));
                        return;
                    }

                    #endregion

                    // 先强制单据保存
                    if (!this.View.InvokeFormOperation("Save"))
                    {
                        break;
                    }

                    SavingPrintBarCode();
                    break;
                //删除条码
                case "TBDELETEBARCODE":
                    DeleteBarCode();
                    break;
            }

            // Reached for every key except a failed permission check, which returns earlier.
            base.EntryBarItemClick(e);
        }

        #endregion

        #region 工具条

        /// <summary>
        /// 点击工具条事件，单击工具条 新增按键 进行后台逻辑处理
        /// </summary>
        /// <param name="e"></param>
        public override void BarItemClick(BarItemClickEventArgs e)
        {
            switch (e.BarItemKey.ToUpperInvariant())
            {
                // Resets the source object, rule and entry-mode flags, so a new record starts
                // without the previous source.
                case "TBNEW": //新增
                    _isFromPrintList = 0;
                    _isFromBill = 0;
                    _sRuleId = 0;
                    _sFormId = string.Empty;
                    _sourceId = string.Empty;
                    break;
                case "TBOPENPORT": //连接电子秤
                    // The two toolbar keys open the scale through different methods:
                    // OpenSerialPort here, OpenPort for the other key.
                    OpenSerialPort();
                    break;
                case "TBOPENCUSTPORT": //连接电子秤
                    OpenPort();
                    break;
            }

            base.BarItemClick(e);
        }

        #endregion

        #region 单据操作

        public override void AfterDoOperation(AfterDoOperationEventArgs e)
        {
            base.AfterDoOperation(e);
            // Operation codes are matched in upper case.
            switch (e.Operation.Operation.ToUpper())
            {
                case "CREATEPACKAGING":// 生成装箱单 
                {
                        // Reads the current FAUTOPACKING value from the model rather than the
                        // cached _isAutoPacking; when it is off, no packing is created.
                        bool isAutoPacking = System.Convert.ToBoolean(this.Model.GetValue("FAUTOPACKING"));
                        if (!isAutoPacking)
                        {
                            return;
                        }
                        CreatePacking();
                        break;
                }
                case "CREATEBILL":// 生成单据
                    // Bill creation is refused with an error when the form is in view status.
                    if (this.View.OpenParameter.Status == OperationStatus.VIEW)
                    {
                        this.View.ShowErrMessage(ResManager.LoadKDString("查看状态不允许生成单据！", "50025f90fa7f43dd", "APP_ISVPAAC2016062210550"));
                        return;
                    }

                    CreateBill();
                    break;
            }
        }

        #endregion

        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            // The form id becomes the permission object used by every CheckPermission call in this
            // form.
            _permissionConst = this.View.BillBusinessInfo.GetForm().Id;
            // The cast assumes FQtyToBar is a decimal field; only its scale is kept.
            _qtyBarScale = ((DecimalField)this.View.BillBusinessInfo.GetField("FQtyToBar")).FieldScale;
            _noteTemplates = BarCodeCommonServiceHelper.GetValidNoteTemplatesByBillId(this.View.Context, "BD_BarCodePrint");
            InitBillNameFilter();
            InitCustParam(e);
        }

        /// <summary>
        /// 源单的默认条码规则
        /// </summary>
        public void SetDefRuleId()
        {
            // An empty source object gives 0, which BeforeCreateNewEntryRow treats as a missing
            // rule.
            _sRuleId = string.IsNullOrEmpty(_sFormId) ? 0 : Convert.ToInt32(BarCodeCommonServiceHelper.GetDefRuleIdbyFormId(this.View.Context, _sFormId));
            this.View.Model.SetValue("FBARCODERULE", _sRuleId);
        }

        /// <summary>
        /// 生成件数：数量按最小包装数向上取整
        /// </summary>
        private void CalcCreateNumber(int row)
        {
            decimal qty = Convert.ToDecimal(this.View.Model.GetValue("FQty", row));
            decimal minPackCount = Convert.ToDecimal(this.View.Model.GetValue("FMinPackCount", row));
            // Either value at zero or below leaves FCreateNumber unchanged and avoids dividing by
            // zero. Example: qty 25 with min pack 10 gives 2.5, rounded up to 3.
            if (qty > 0 && minPackCount > 0)
            {
                this.View.Model.SetValue("FCreateNumber", Math.Ceiling(qty / minPackCount), row);
            }
        }

        /// <summary>
        /// 可生成数量：源单行数量减去该行已生成条码的数量
        /// </summary>
        private void CalcCanCreateQty(int row)
        {
            decimal qty = Convert.ToDecimal(this.View.Model.GetValue("FQty", row));
            // Sums the quantity of existing barcode records that match the row's bill number and
            // sequence; with none, COALESCE returns 0. Example: qty 100 with records of 30 and 40
            // gives 30.
            decimal created = DBUtils.ExecuteScalar<decimal>(this.Context, "SELECT COALESCE(SUM(FQTY),0) FROM T_BD_BARCODEMAIN WHERE FBILLCODE=@billNo AND FBILLSEQ=@seq", 0m,
                new SqlParam("@billNo", KDDbType.String, Convert.ToString(this.View.Model.GetValue("FBILLCODE", row))),
                new SqlParam("@seq", KDDbType.String, Convert.ToString(this.View.Model.GetValue("FBILLSEQ", row))));
            this.View.Model.SetValue("FCanCreateQty", qty - created, row);
        }

        /// <summary>
        /// 控制生成数量时，生成数量须大于零且不超过可生成数量
        /// </summary>
        private void CheckCreateQty(int row)
        {
            // Only active when generation count control is on. It compares FQty with
            // FCanCreateQty, so CalcCanCreateQty has to have filled that row first.
            if (!_controlCreateNumber) return;
            decimal qty = Convert.ToDecimal(this.View.Model.GetValue("FQty", row));
            if (qty <= 0)
            {
                // Row indexes are zero-based, so the message shows row + 1; index 0 is reported as
                // row 1.
                throw new Exception(string.Format(ResManager.LoadKDString("第【{0}】行，生成数量必须大于零！", "84111187b34f44be", "APP_ISVPAAC2016062210550"), row + 1));
            }
            if (qty > Convert.ToDecimal(this.View.Model.GetValue("FCanCreateQty", row)))
            {
                throw new Exception(string.Format(ResManager.LoadKDString("第【{0}】行，生成数量超过可生成数量！", "ca891099848e4078", "APP_ISVPAAC2016062210550"), row + 1));
            }
        }

        /// <summary>
        /// 十六进制文本转字节（"0D0A" → 13,10）
        /// </summary>
        public static byte[] HexStringToBinary(string hex)
        {
            // Null becomes an empty string and spaces are removed, so "0D 0A" also gives 13,10.
            // Integer division drops a trailing odd character, and a pair that is not hex makes
            // Convert.ToByte throw FormatException.
            hex = (hex ?? "").Replace(" ", "");
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        /// <summary>
        /// 打印或预览条码：给定的条码行，未给定时为勾选的行；箱码用箱码打印机和模板
        /// </summary>
        private void PrintBarCode(string printType, List<int> rows)
        {
            Entity entity = this.View.BusinessInfo.GetEntity("FEntityToBar");
            DynamicObjectCollection barRows = this.Model.GetEntityDataObject(entity);
            // With no row list, the checked rows are used; with a list, indexes outside the entry
            // are dropped silently.
            printDatas = rows == null ? barRows.Where(p => Convert.ToBoolean(p["BarCodeCheck"])).ToList() : rows.Where(r => r >= 0 && r < barRows.Count).Select(r => barRows[r]).ToList();
            newPrintDatas = new List<DynamicObject>();
            if (printDatas.Count == 0)
            {
                this.View.ShowWarnningMessage(ResManager.LoadKDString("请先选择打印数据行！", "0011019000003158", SubSystemType.BD));
                return;
            }
            // Box printing is chosen only when every selected row's BarCode appears as the
            // Packaging value of some other row. Example: if selecting box A and item B, box
            // printing applies only if B is also packing other rows.
            bool box = printDatas.All(p => barRows.Any(o => o != p && Convert.ToString(o["Packaging"]) == Convert.ToString(p["BarCode"])));
            string printAddress = Convert.ToString(this.View.Model.GetValue(box ? "FBoxPrintAddress" : "FPrintAddress")).Trim();
            // A printer is required only for printing; preview goes ahead with a blank address.
            if (printType == "print" && string.IsNullOrWhiteSpace(printAddress))
            {
                this.View.ShowNotificationMessage(ResManager.LoadKDString("请填写打印机名称！", "0011019000003156", SubSystemType.BD));
                return;
            }
            string defaultModel = Convert.ToString(this.View.Model.GetValue(box ? "FBarCodeBoxModel" : "FBarCodeModel"));
            List<string> ids = new List<string>(), models = new List<string>();
            foreach (DynamicObject row in printDatas)
            {
                string model = Convert.ToString(row["BARCODEMODEL"]);
                // Each row is queued PrintNumber times, at least once; PrintNumber 0 gives 1 copy
                // and 3 gives 3. The ids are positions in newPrintDatas, so ids, models and
                // newPrintDatas stay aligned.
                for (int i = 0; i < Math.Max(Convert.ToInt32(row["PrintNumber"]), 1); i++)
                {
                    ids.Add(newPrintDatas.Count.ToString());
                    newPrintDatas.Add(row);
                    models.Add(string.IsNullOrWhiteSpace(model) ? defaultModel : model);
                }
            }
            // The printer address is passed trimmed and in lower case.
            new BarCodePrintOperation().BarCodePrintDoAction(this, null, ids, models, printType, printAddress.ToLowerInvariant());
            printOperationType = printType;
        }

        /// <summary>
        /// 勾选的条码存入条码池并打开条码池列表
        /// </summary>
        private void SavingPrintBarCode()
        {
            Entity entity = this.View.BusinessInfo.GetEntity("FEntityToBar");
            DynamicObject[] rows = this.Model.GetEntityDataObject(entity).Where(p => Convert.ToBoolean(p["BarCodeCheck"])).ToArray();
            if (rows.Length == 0)
            {
                this.View.ShowWarnningMessage(ResManager.LoadKDString("请先选择打印数据行！", "0011019000003158", SubSystemType.BD));
                return;
            }
            // The key joins the primary key and a millisecond timestamp; it tags this batch in the
            // pool and filters the list opened below.
            string key = this.View.Model.GetPKValue() + DateTime.Now.ToString("yyyyMMddhhmmssfff");
            FormMetadata pool = (FormMetadata)MetaDataServiceHelper.Load(this.Context, "BD_BarCodePool", true);
            List<Field> poolFields = pool.BusinessInfo.GetEntity(0).Fields;
            var barcoder = new Kingdee.K3.BD.BarCode.App.Core.BarCodeItem.BarCoder();
            // Any pool rows already under this key are deleted before the new ones are written.
            barcoder.DeleteBarCodePool(this.Context, key);
            // All pool fields are copied except FPRINTID and FPRINTSEQ.
            barcoder.CreateBarCodePool(this.Context, key, rows, entity.Fields, pool, pool.BusinessInfo.GetDynamicObjectType(), poolFields,
                string.Join(",", poolFields.Select(f => f.FieldName).Where(f => f != "FPRINTID" && f != "FPRINTSEQ")));
            ListShowParameter param = new ListShowParameter { FormId = "BD_BarCodePool", ParentPageId = this.View.PageId };
            param.ListFilterParameter.Filter = string.Format("FPRINTID='{0}'", key);
            this.View.ShowForm(param);
        }

        /// <summary>
        /// 记住所选打印机（类型：空为条码，"1" 箱码，"2" 客户标签）
        /// </summary>
        private void SavePrintAddress(string printAddress, string printType)
        {
            // A blank address is not saved. Otherwise the address is stored per user,
            // organization, IP address and printer type.
            if (string.IsNullOrWhiteSpace(printAddress)) return;
            BarCodePrintServiceHelper.SavePrintAddress(this.Context, printAddress, this.Context.UserId, this.Context.CurrentOrganizationInfo.ID, this.Context.IpAddress, printType);
        }

        /// <summary>
        /// 打印成功后累加条码主档的打印次数
        /// </summary>
        private void UpdatePrintCountAfterPrintOP()
        {
            // Uses printDatas from the last PrintBarCode call; each code's count goes up by its
            // copy count, PrintNumber with a minimum of 1, matching the copies queued.
            foreach (DynamicObject row in printDatas)
            {
                // A row without a rule passes rule id 0.
                DynamicObject rule = row["BarCodeRule"] as DynamicObject;
                BarCodePrintServiceHelper.UpdatePrintCountToMain(this.Context, Convert.ToString(row["BarCode"]), this.Context.UserId, DateTime.Now,
                    rule == null ? 0 : Convert.ToInt64(rule["Id"]), Math.Max(Convert.ToInt32(row["PrintNumber"]), 1), 1);
            }
        }

        /// <summary>
        /// 生成单据前：删除该源单条码下已无明细的包装记录
        /// </summary>
        private void DeleteRedundancyPackInfo(string billNo)
        {
            // Removes packaging headers that have no entry rows, but only those whose packaging
            // code is a barcode of the given bill. A null bill number is sent as an empty string.
            DBUtils.Execute(this.Context, @"DELETE FROM T_UN_PACKAGING WHERE NOT EXISTS (SELECT 1 FROM T_UN_PACKAGINGENTRY E WHERE E.FID=T_UN_PACKAGING.FID)
                AND FPACKAGING IN (SELECT FBARCODE FROM T_BD_BARCODEMAIN WHERE FBILLCODE=@billNo)", new SqlParam("@billNo", KDDbType.String, billNo ?? ""));
        }

        /// <summary>
        /// 生成单据后：重算该源单条码所在包装的总数量和明细数
        /// </summary>
        private void UpdatePackInfo(string billNo)
        {
            // Recomputes the total quantity and the entry count of each affected package; a
            // package with no entries gets 0 and 0.
            DBUtils.Execute(this.Context, @"UPDATE T_UN_PACKAGING SET FSUMQTY=(SELECT COALESCE(SUM(E.FQTY),0) FROM T_UN_PACKAGINGENTRY E WHERE E.FID=T_UN_PACKAGING.FID),
                FENTRYCOUNT=(SELECT COUNT(1) FROM T_UN_PACKAGINGENTRY E WHERE E.FID=T_UN_PACKAGING.FID)
                WHERE FPACKAGING IN (SELECT FBARCODE FROM T_BD_BARCODEMAIN WHERE FBILLCODE=@billNo)", new SqlParam("@billNo", KDDbType.String, billNo ?? ""));
        }

        /// <summary>
        /// 装箱生成单据后清空界面数据
        /// </summary>
        private void ClearDataAfterPacking()
        {
            // Both entries are cleared before their views are refreshed, so the grid shows no
            // stale rows.
            this.View.Model.DeleteEntryData("FEntityToBill");
            this.View.Model.DeleteEntryData("FEntityToBar");
            this.View.UpdateView("FEntityToBill");
            this.View.UpdateView("FEntityToBar");
        }

        /// <summary>
        /// 源单行没有条码时才可修改可生成数量
        /// </summary>
        private void CheckCanCreateNumberEditAble()
        {
            // Each source row's FCanCreateQty stays editable only while no barcode row has the
            // same sequence; rows are matched by sequence text alone.
            DynamicObjectCollection bars = this.Model.GetEntityDataObject(this.View.BusinessInfo.GetEntity("FEntityToBar"));
            for (int i = 0; i < this.Model.GetEntryRowCount("FEntityToBill"); i++)
            {
                string seq = Convert.ToString(this.View.Model.GetValue("FBILLSEQ", i));
                this.View.GetFieldEditor("FCanCreateQty", i).Enabled = !bars.Any(p => Convert.ToString(p["BillSeqToBar"]) == seq);
            }
        }
    }
}
