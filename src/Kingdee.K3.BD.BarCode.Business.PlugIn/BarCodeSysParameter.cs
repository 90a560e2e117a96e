/*
 * Form plug-in for barcode system parameters that keeps an organization id taken from the OrgId
 * custom parameter, or else the current organization. It writes that id to the data object and to
 * each new row of the bill parameter entity. Before binding it sets FPrintPageCount to 100 when it
 * is empty or zero, and passes the FBillName field to a filter helper. After binding, and whenever
 * FAllowOutQty or FDefaultInvStatus changes, it enables FAllowInQty only if outbound quantity
 * control is on and no default inventory status is set. It enables FPackAllowOutQty only while
 * FAllowOutQty is true, and on data changes it also clears the value of whichever control it
 * disables.
 */
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.Core;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using System;
using System.ComponentModel;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 条码系统参数表单插件
    /// </summary>
    [Description("条码系统参数表单插件")]
    public class BarCodeSysParameter : AbstractDynamicFormPlugIn
    {
        /// <summary>
        /// Set once in OnInitialize and read by the later binding and new-row events.
        /// </summary>
        private long _orgId;
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            object result = e.Paramter.GetCustomParameter("OrgId");
            if (result != null)
            {
                _orgId = Convert.ToInt64(result);
            }
            else
            {
                _orgId = Convert.ToInt64(this.Context.CurrentOrganizationInfo.ID);
            }
        }

        public override void BeforeBindData(EventArgs e)
        {
            // Written before binding so the bound view already carries the organization.
            this.View.Model.DataObject["OrgIdForApp"] = _orgId;
            //处理最大打印页数为空或0
            object result = this.View.Model.GetValue("FPrintPageCount");
            // Example: an empty or 0 value becomes 100; any other value is kept.
            if (result == null || ObjectUtils.IsNullOrEmptyOrWhiteSpace(result) || result.ToString() == "0")
            {
                this.View.Model.SetValue("FPrintPageCount", 100);
            }
            this.InitBillNameFilter();
        }
        private void InitBillNameFilter()
        {
            Field field = this.View.BusinessInfo.GetField("FBillName");
            // Passes the FBillName base data field to the helper; no return value is used.
            BarCodeCommonServiceHelper.GetBarCodeBillFilter(this.Context, (BaseDataField)field);
        }

        public override void AfterCreateNewEntryRow(CreateNewEntryEventArgs e)
        {
            base.AfterCreateNewEntryRow(e);
            // The key is compared upper-cased; rows added to other entities do not get the
            // organization.
            if (e.Entity.Key.ToUpperInvariant() == "FBILLPARAMETERENTITY")
            {
                this.View.Model.SetValue("FOrgId", _orgId, e.Row);
            }
        }
        public override void AfterBindData(EventArgs e)
        {
            //关闭是否全收货按钮
            if (CheckAllInQty())
            {//开启
                this.View.GetControl("FAllowInQty").Enabled = true;
            }
            else
            {//关闭
                // At binding the control is only disabled and its stored value is kept, unlike
                // SetFAllowInQty, which also clears it.
                this.View.GetControl("FAllowInQty").Enabled = false;
            }
            //关闭允许按收货包装数控制出库数量按钮
            this.SetPackAllowOutQtyEnabled(false);
            // Recomputes the menu-set entity values and redraws that grid.
            SetValueOfMenuSet();
        }
        private void SetValueOfMenuSet()
        {
            var entityOfMenuSet = this.View.Model.DataObject["EntityOfMenuSet"] as DynamicObjectCollection;
            // The helper works on the bound collection, and UpdateView then redraws
            // FEntityOfMenuSet so the changes show.
            PdaMenuAdjust.MenuSetValue(entityOfMenuSet);
            this.View.UpdateView("FEntityOfMenuSet");
        }
        /// <summary>
        /// [flag=全收货] 判断全收货是否能开启
        /// </summary>
        /// <returns></returns>
        private bool CheckAllInQty()
        {
            bool result = false;
            string fAllowOutQty = Convert.ToString(this.View.Model.GetValue("FAllowOutQty"));
            string fDefaultInvStatus = Convert.ToString(this.View.Model.GetValue("FDefaultInvStatus"));
            // Accepts "1" or "True" because the checkbox value may come back as a number or as
            // boolean text.
            if (fAllowOutQty == "1" || fAllowOutQty == "True")
            {
                // Example: FAllowOutQty True with FDefaultInvStatus empty or only spaces returns
                // true; any status text returns false.
                if (fDefaultInvStatus.Trim() == "")
                {
                    result = true;
                }
            }
            return result;
        }



        public override void DataChanged(DataChangedEventArgs e)
        {
            base.DataChanged(e);
            string key;
            switch ((key = e.Field.Key.ToUpperInvariant()))
            {
                case "FALLOWOUTQTY":
                    //出库时数量必须等于待出货数量
                    SetFAllowInQty();
                    // Only an FAllowOutQty change affects the pack control; an inventory status
                    // change leaves it alone.
                    SetPackAllowOutQtyEnabled();
                    break;
                case "FDEFAULTINVSTATUS":
                    SetFAllowInQty();
                    break;
                default:
                    break;
            }
        }

        private void SetFAllowInQty()
        {
            //[Flag=全收货值需要按照最新字段值来设置]
            if (CheckAllInQty())
            {//开启
                this.View.GetControl("FAllowInQty").Enabled = true;
            }
            else
            {//关闭
                this.View.GetControl("FAllowInQty").Enabled = false;
                this.View.Model.SetValue("FAllowInQty", false);
            }
        }
        /// <summary>
        /// 控制允许按收货包装数控制出库数量
        /// </summary>
        private void SetPackAllowOutQtyEnabled(bool reset = true)
        {
            // A null value converts to false, which disables the control.
            bool fAllowOutQty = Convert.ToBoolean(this.View.Model.GetValue("FAllowOutQty"));
            if (fAllowOutQty)
            {//开启
                this.View.GetControl("FPackAllowOutQty").Enabled = true;
            }
            else
            {//关闭
                this.View.GetControl("FPackAllowOutQty").Enabled = false;
                // reset defaults to true for data changes; AfterBindData passes false so the
                // loaded value stays untouched.
                if (reset)
                {
                    this.View.Model.SetValue("FPackAllowOutQty", false);
                }
            }
        }
    }
}
