/*
 * Replaces the standard lookup of the scan configuration field on the scan task scheme bill with a
 * custom list picker over the UN_SCAN form. The F7 handler cancels the default lookup and opens a
 * single-select list of approved records. The callback writes the chosen record's bill number back
 * into the field.
 */
using System;
using System.ComponentModel;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    [Description("条码扫描任务方案表单插件")]
    public class BarCodeTaskScanSchemeEdit : AbstractBillPlugIn
    {
        //单击扫描配置F7时执行
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            // Upper-casing makes the field key match regardless of its case.
            switch (e.FieldKey.ToUpperInvariant())
            {
                case "FSCANCONFIG":
                    // Cancelling stops the default lookup so only the custom list is shown.
                    e.Cancel = true;
                    this.ShowSelectBillForm("UN_SCAN");
                    break;
            }
        }
        /// <summary>
        /// 单据选择弹出框
        /// </summary>
        /// <param name="formId"></param>
        private void ShowSelectBillForm(string formId)
        {
            ListShowParameter showParameter = new ListShowParameter();
            showParameter.IsLookUp = true;
            showParameter.ListType = Convert.ToInt32(BOSEnums.Enu_ListType.BaseList);
            showParameter.IsShowUsed = false;
            showParameter.IsShowApproved = true;
            showParameter.ParentPageId = this.View.PageId;
            showParameter.MultiSelect = false;
            showParameter.FormId = formId;
            // The callback runs when the list closes. ReturnData is not a selected-row collection
            // when nothing was chosen, and the field is then left unchanged.
            this.View.ShowForm(showParameter, delegate (FormResult result)
            {
                object obj = result.ReturnData;
                if (obj is ListSelectedRowCollection)
                {
                    ListSelectedRowCollection selectedRowCollection = obj as ListSelectedRowCollection;
                    if (selectedRowCollection != null && !ListUtils.IsEmpty(selectedRowCollection))
                    {
                        // Stores the bill number rather than an ID; with single select, the first
                        // row is the only choice.
                        this.Model.SetValue("FSCANCONFIG", selectedRowCollection[0].BillNo);
                    }
                }
            });
        }
    }
}
