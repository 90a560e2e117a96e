/*
 * List plug-in for the barcode print list. Clicking the FBILLCODEHEAD button cell or
 * double-clicking a row opens that row's record read-only in a new main tab. Running the
 * ARCHIVELIST operation opens the BD_ArchiveBarCodePrint list instead. Both row paths go through
 * ShowPrintLog. It reuses the form id of the list's own business info, passes the row's primary
 * key, and adds the custom parameter isFromPrintList=1, which the opened form can read.
 */
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.List.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using System;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    public class BarCodePrintList : AbstractListPlugIn
    {
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
        }

        public override void EntryHyperlinkButtonClick(HyperlinkButtonClickArgs e)
        {
            base.EntryHyperlinkButtonClick(e);
        }

        /// <summary>
        /// 查看当前选中行的打印记录
        /// </summary>
        /// <param name="e"></param>
        public override void EntryButtonCellClick(EntryButtonCellClickEventArgs e)
        {
            base.EntryButtonCellClick(e);
            // The key is upper-cased so the match ignores the field key's casing. Only
            // FBILLCODEHEAD is handled; every other cell keeps the default behaviour.
            switch (e.FieldKey.ToUpper())
            {
                case "FBILLCODEHEAD":
                    {
                        var rowData = this.ListView.CurrentSelectedRowInfo;   //当前选中的行数据
                        ShowPrintLog(rowData);
                        // Cancel is set only after the record form has been opened, and only for
                        // this cell.
                        e.Cancel = true;
                        break;
                    }
                default:
                    break;
            }
        }

        /// <summary>
        /// 列表行双击事件
        /// </summary>
        /// <param name="e"></param>
        public override void ListRowDoubleClick(ListRowDoubleClickArgs e)
        {
            ListSelectedRowCollection seclectRow = ((IListView)this.View).SelectedRowsInfo;
            // With no selected row the method returns before the base call, so the default
            // double-click handling is skipped as well. Otherwise only the first selected row is
            // opened.
            if (seclectRow.Count == 0)
            {
                return;
            }
            ShowPrintLog(seclectRow[0]);
            base.ListRowDoubleClick(e);
        }

        /// <summary>
        /// 操作执行后
        /// </summary>
        /// <param name="e"></param>
        public override void AfterDoOperation(AfterDoOperationEventArgs e)
        {
            base.AfterDoOperation(e);
            // Only ARCHIVELIST is handled, and only after the base operation has finished.
            switch (e.Operation.Operation.ToUpper())
            {
                case "ARCHIVELIST":
                    {
                        this.ShowArchiveList();
                        break;
                    }
            }
        }
        /// <summary>
        /// 打印标签归档记录
        /// </summary>
        private void ShowArchiveList()
        {
            // The archive list opens single-select in the FMainTab tab of the main page.
            ListShowParameter listShowParam = new ListShowParameter
            {
                ParentPageId = this.View.PageId,
                MultiSelect = false,
                FormId = "BD_ArchiveBarCodePrint",
                OpenStyle =
                {
                    ShowType = ShowType.MainNewTabPage,
                    TagetKey ="FMainTab"
                }
            };
            this.View.ShowForm(listShowParam);
        }

        /// <summary>
        /// 查看打印记录
        /// </summary>
        /// <param name="RowData"></param>
        private void ShowPrintLog(ListSelectedRow RowData)
        {
            // The form id comes from the list's own business info, so the opened bill is of the
            // same form the list shows.
            string formID = this.View.BillBusinessInfo.GetForm().Id;
            BillShowParameter listShowParameter = new BillShowParameter();
            listShowParameter.ParentPageId = this.View.PageId;
            listShowParameter.MultiSelect = false;
            listShowParameter.FormId = formID;
            // The row's primary key selects the record, and VIEW status opens it read-only.
            listShowParameter.PKey = RowData.PrimaryKeyValue;
            listShowParameter.Status = Kingdee.BOS.Core.Metadata.OperationStatus.VIEW;
            listShowParameter.OpenStyle.ShowType = ShowType.MainNewTabPage;
            listShowParameter.OpenStyle.TagetKey = "FMainTab";
            // Marks the opened form as launched from this print list.
            listShowParameter.CustomParams.Add("isFromPrintList", "1");
            this.View.ShowForm(listShowParameter);
        }
    }
}
