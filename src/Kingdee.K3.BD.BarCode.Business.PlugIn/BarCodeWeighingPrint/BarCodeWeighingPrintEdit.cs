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

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    [Description("条码称重打印表单插件")]
    public partial class BarCodeWeighingPrintEdit : AbstractBillPlugIn
    {
        private List<EnumItem> _noteTemplates;
        private int currPrintQty;
        private int _sRuleId;
        private int _scanConfigId;
        private int _sBoxRuleId;
        private int _sCenterBoxRuleId = 0;
        private int _sBigBoxRuleId = 0;
        private int _sFieldRuleId;
        private FormMetadata _billFormMetaData;
        private int _isFromBill;
        private int _isFromPrintList;
        //自动装箱相关
        private bool _isAutoPacking;
        private bool _isCustomerPolicy;
        private bool _isThreePacking;
        private bool _controlCreateNumber;
        private int _isShowResult;
        private BarCodeSysParamsModel barcodeSysParm;
        private List<EnumItem> _comList;
        private KDSerialPortConfig kdConfig;
        private int _qtyBarScale;
        //电子秤用
        private int EffectiveFrequency;
        private decimal GlobalWeight;
        private int WeightCount;
        private bool isOnLoad;
        private int _progressValue;

        #region 窗口事件

        public override void OnLoad(EventArgs e)
        {
            isOnLoad = true;
            base.OnLoad(e);

            if (_isFromBill == 1)
            {
                this.View.Model.SetValue("FSourceeBill", _sFormId);
                this.View.Model.SetValue("FBarCodeRule", _sRuleId);
            } 

            if (this.View.OpenParameter.Status != OperationStatus.VIEW)
            {
                SetDefData();//初始化数据
            }
            //绑定单据数据
            BindBillData();
            //默认打印机=====
            string defaultPrinter = GetDefaultPrinter(null);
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
            this.View.InvokeFieldUpdateService("FAutoPacking", 0);
            //获取标签按客户策略
            this.View.Model.SetValue("FIsCustomerPolicy", barcodeSysParm.FTemplatePolicyType.Equals("3"));
            _isCustomerPolicy = barcodeSysParm.FTemplatePolicyType.Equals("3");
            this.View.InvokeFieldUpdateService("FIsCustomerPolicy", 0);
            //是否启用三级装箱
            this.View.Model.SetValue("FLevelThreePacking", barcodeSysParm.FThreeLevelPacking);
            _isThreePacking = barcodeSysParm.FThreeLevelPacking;
            this.View.InvokeFieldUpdateService("FLevelThreePacking", 0);
            //装箱数控制生成件数
            this.View.Model.SetValue("FControlCreateNumber", barcodeSysParm.FControlCreateNumber);
            _controlCreateNumber = barcodeSysParm.FControlCreateNumber;
            this.View.InvokeFieldUpdateService("FControlCreateNumber", 0);
        }

        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            if (this.View.OpenParameter.Status != OperationStatus.VIEW)
            {
                SetDefData();//初始化数据
            }
            SetComboItems();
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
            BarCodeCommonServiceHelper.GetBarCodeBillFilter(this.Context, fld as BaseDataField);
        }

        /// <summary>
        /// 对具备下拉框控件进行赋值
        /// </summary>
        public void SetComboItems()
        {
            Entity entity = this.View.BusinessInfo.GetEntity("FEntityToBar");
            DynamicObjectCollection entityList = this.View.Model.GetEntityDataObject(entity);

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
            switch (e.BarItemKey.ToUpperInvariant())
            {
                case "TBDELETELIST": //删除源单单据行
                    this.View.Model.DeleteEntryData("FEntityToBill");
                    this.View.Model.DeleteEntryData("FEntityToBar");
                    this.View.Model.SetValue("FSrcBillNo", null);
                    break;
                case "TBGETNEWDATA": //重新获取源单数据
                    this.View.Model.DeleteEntryData("FEntityToBill");
                    this.View.Model.DeleteEntryData("FEntityToBar");
                    BindBillData();
                    this.View.UpdateView("FEntityToBill");
                    break;
                case "TBPRINTBARCODE": //打印条码
                    #region 权限检查

                    if (!BarCodeCommon.CheckPermission(this.Context, _permissionConst, "570756a559fbbd"))
                    {
                        e.Cancel = true;
                        this.View.ShowMessage(ResManager.LoadKDString("您没有打印条码权限！",
                            "0011019000003088", SubSystemType.BD));
                        return;
                    }

                    #endregion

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
                    this.View.Model.Save(null);

                    SavingPrintBarCode();
                    break;
                //删除条码
                case "TBDELETEBARCODE":
                    DeleteBarCode();
                    break;
            }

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
                case "TBNEW": //新增
                    _isFromPrintList = 0;
                    _isFromBill = 0;
                    _sRuleId = 0;
                    _sFormId = string.Empty;
                    _sourceId = string.Empty;
                    break;
                case "TBOPENPORT": //连接电子秤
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
            switch (e.Operation.Operation.ToUpper())
            {
                case "CREATEPACKAGING":// 生成装箱单 
                {
                        bool isAutoPacking = System.Convert.ToBoolean(this.Model.GetValue("FAUTOPACKING"));
                        if (!isAutoPacking)
                        {
                            return;
                        }
                        CreatePacking();
                        break;
                }
                case "CREATEBILL":// 生成单据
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
    }
}
