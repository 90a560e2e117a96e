/*
 * Replaces the standard F7 lookup on the packing list's barcode field with a multi-select list of
 * barcode master records. The selected barcodes are copied into the entry grid: the first one
 * overwrites the current row, and each further one goes into a newly appended row. Each filled row
 * gets the barcode text, its material and its quantity.
 */
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using CommonFilter = Kingdee.BOS.Core.CommonFilter;
using Enums = Kingdee.BOS.Core.Enums;
using System;
using System.ComponentModel;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 预装箱清单单据插件
    /// </summary>
    [System.ComponentModel.Description("预装箱清单单据插件")]
    public class PreinstalledBoxEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// F7相关业务
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            base.BeforeF7Select(e);

            switch (e.FieldKey.ToUpper())
            {
                case "FUNBARCODE":
                    // Cancelling stops the platform from opening its own lookup, so only the
                    // custom list appears.
                    e.Cancel = true;
                    ShowBarCodeForm();
                    break;
            }
        }


        public void ShowBarCodeForm()
        {
            ListShowParameter listShowParameter = new ListShowParameter();
            CommonFilter.ListRegularFilterParameter listparameter = new CommonFilter.ListRegularFilterParameter();
            listShowParameter.IsLookUp = true;
            listShowParameter.ListType = (int)Enums.BOSEnums.Enu_ListType.BaseList;
            listShowParameter.IsShowUsed = false;
            listShowParameter.IsShowApproved = false;
            listShowParameter.ParentPageId = View.PageId;
            listShowParameter.MultiSelect = true;
            listShowParameter.FormId = "BD_BarCodeMainFile";
            this.View.ShowForm(listShowParameter, delegate (FormResult result)
            {
                object selectData = result.ReturnData;
                if (selectData is ListSelectedRowCollection)
                {
                    ListSelectedRowCollection listViewSelected = selectData as ListSelectedRowCollection;
                    if (listViewSelected != null && !listViewSelected.IsEmpty())
                    {
                        // Filling starts at the row the cursor is on, so any data already in that
                        // row is overwritten.
                        int index = View.Model.GetEntryCurrentRowIndex("FEntity");
                        DynamicObject selectedData;
                        string UNBarCode;
                        int count = 0;
                        foreach (ListSelectedRow selectedRow in listViewSelected)
                        {
                            selectedData = ((DynamicObjectDataRow)selectedRow.DataRow).DynamicObject;
                            UNBarCode = Convert.ToString(selectedData["FBarCode"]);
                            this.Model.SetValue("FUNBarCode", UNBarCode, index);
                            this.Model.SetValue("FUNMaterialId", selectedData["FMaterialId_Id"], index);
                            this.Model.SetValue("FUNQty", selectedData["FQTY"], index);
                            count++;
                            // A new row is created only while selections remain, so no blank row
                            // is left at the end. For example, with 3 selections the current row
                            // is filled and 2 rows are appended.
                            if (count < listViewSelected.Count)
                            {
                                View.Model.CreateNewEntryRow("FEntity");//新增UN信息
                                // New rows are appended at the end, so the last index is the row
                                // just created, even if the cursor started higher up.
                                index = View.Model.GetEntryRowCount("FEntity") - 1;
                            }
                        }
                        // Refreshes the grid so that the rows appended in code become visible.
                        View.UpdateView("FEntity");
                    }
                }
            });
        }
    }
}
