/*
 * Lets a user of the product barcode trace report jump from a report row to related documents or
 * to another report. Clicking a bill-number cell works in four steps: the column key picks a form
 * id, the bill number is read from the report's data table, the bill's primary key is looked up
 * through a query built from that form's metadata, and the bill opens read-only in a new page. The
 * raw-material trace toolbar button reads columns 17 and 18 of the first selected row and fetches
 * pick-material bill numbers for that inbound id. It then opens a second report whose filter is
 * those numbers as a quoted, comma-separated list.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Core.Report.PlugIn;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using System;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 产品条码追溯报表客户端插件
    /// </summary>
    [Description("产品条码追溯报表客户端插件")]
    public class ProductBarcodeTrackRptEdit : AbstractSysReportPlugIn
    {
        /// <summary>
        /// Filter text kept by the plugin; it is reset to empty after every data bind.
        /// </summary>
        protected string _filter = string.Empty;

        public override void AfterBindData(EventArgs e)
        {
            this._filter = string.Empty;
            base.AfterBindData(e);
        }
        public override void AfterBarItemClick(AfterBarItemClickEventArgs e)
        {
            base.AfterBarItemClick(e);
            // The key is upper-cased so that the comparison with the constant does not depend on
            // the letter case of the bar item key.
            switch (e.BarItemKey.ToUpperInvariant())
            {
                case "TBRAWMATTRACK":
                    DataRow[] dataRows = ((ISysReportView)this.View).SelectedDataRows;
                    // Stops with a notice when nothing is selected, because the code below reads
                    // dataRows[0].
                    if (dataRows == null || dataRows.Count() <= 0)
                    {
                        this.View.ShowMessage(ResManager.LoadKDString("请先选择行！", "3f793e0943994c7e",
                                      "APP_ISVPAAC2016062210550", new object[0]), MessageBoxType.Notice);
                        return;
                    }
                    // Positional column 17 is treated as the production inbound bill number. When
                    // several rows are selected, only the first is used, and a DBNull cell
                    // converts to an empty string and falls to the "no data" branch.
                    string prdInStockBillNo = Convert.ToString(dataRows[0].ItemArray[17]);
                    if (prdInStockBillNo != null && prdInStockBillNo.Trim().Length > 0)
                    {
                        var sb = new StringBuilder();
                        // Positional column 18 is the id passed to the service to find
                        // pick-material bills.
                        string prdInstockId = Convert.ToString(dataRows[0].ItemArray[18]);
                        DynamicObjectCollection rePickObjCol = BarCodeScanServiceHelper.GetPrdPickMtrlBillNo(this.View.Context, prdInstockId);
                        // Only a null result shows the "no data" notice. A non-null but empty
                        // collection leaves sb empty and still opens the report with an empty
                        // list.
                        if (rePickObjCol != null)
                        {
                            foreach (DynamicObject pickMtrlObj in rePickObjCol)
                            {
                                // Wraps each number in single quotes with a trailing comma; for
                                // bills A and B the text becomes 'A','B', once TrimEnd removes the
                                // last comma.
                                sb.Append("'" + Convert.ToString(pickMtrlObj["FBILLNO"]) + "',");
                            }
                            // The second argument is the form id of the report to open.
                            ShowRptForm(sb.ToString().TrimEnd(','), "RawMatBarCodeTrackRpt");
                        }
                        else
                        {
                            this.View.ShowMessage(ResManager.LoadKDString("没有查询到原材料追溯数据！", "08e5b3e46d974ee3",
                                      "APP_ISVPAAC2016062210550", new object[0]), MessageBoxType.Notice);
                        }
                    }
                    else
                    {
                        this.View.ShowMessage(ResManager.LoadKDString("没有查询到原材料追溯数据！", "08e5b3e46d974ee3",
                                      "APP_ISVPAAC2016062210550", new object[0]), MessageBoxType.Notice);
                    }
                    break;
            }
        }

        /// <summary>
        /// 按钮单击事件
        /// </summary>
        /// <param name="e"></param>
        public override void EntryButtonCellClick(EntryButtonCellClickEventArgs e)
        {
            base.EntryButtonCellClick(e);

            int nRow = e.Row;
            string fldKey = e.FieldKey;
            string formId = string.Empty;

            switch (fldKey.ToUpper())
            {
                case "FPRDINSTOCKBILLNO":
                    formId = "PRD_INSTOCK";
                    break;
                case "FSTKINSTOCKBILLNO":
                    formId = "STK_InStock";
                    break;
                case "FSALOUTSTOCKBILLNO":
                    formId = "SAL_OUTSTOCK";
                    break;
                // Clicks on any other column are ignored.
                default:
                    return;
            }

            //按单据编号 加载主键值
            string billNo = GetBillNo(fldKey, nRow - 1);
            if (string.IsNullOrWhiteSpace(billNo))
            {
                return;
            }

            // An empty key comes back when no bill matches, and ShowForm is still called with it.
            string pkValue = LoadPKValue(formId, billNo);
            //显示表单
            ShowForm(formId, pkValue);
        }

        /// <summary>
        /// 获取行上单据编号字段
        /// </summary>
        /// <param name="fldKey"></param>
        /// <param name="rowIndex"></param>
        /// <returns></returns>
        private string GetBillNo(string fldKey, int rowIndex)
        {
            var dtReport = ((ISysReportModel)this.View.Model).DataSource;

            // An empty table or an index past the last row gives an empty bill number, which makes
            // the caller return without opening anything.
            if (dtReport.Rows.Count == 0 || rowIndex >= dtReport.Rows.Count)
            {
                return string.Empty;
            }

            DataRow drRow = dtReport.Rows[rowIndex];
            // The report column name is the same as the clicked field key.
            string billNo = Convert.ToString(drRow[fldKey]);
            return billNo;
        }

        /// <summary>
        /// 根据单据编号加载单据主键值
        /// </summary>
        /// <param name="formId"></param>
        /// <param name="billNo"></param>
        /// <returns></returns>
        private string LoadPKValue(string formId, string billNo)
        {
            // The target form's metadata supplies both the primary-key field name to select and
            // the bill-number field key to filter on.
            FormMetadata meta = MetaDataServiceHelper.Load(this.Context, formId, true) as FormMetadata;

            QueryBuilderParemeter qbPara = new QueryBuilderParemeter();
            qbPara.FormId = formId;
            qbPara.BusinessInfo = meta.BusinessInfo;
            qbPara.SelectItems.Add(new SelectorItemInfo(meta.BusinessInfo.GetForm().PkFieldName));
            Field field = meta.BusinessInfo.GetBillNoField();
            // The bill number is bound as the @FBillNo parameter instead of being written into the
            // filter text.
            qbPara.FilterClauseWihtKey = string.Format(" {0} = @FBillNo ", field.Key);
            SqlParam para = new SqlParam("@FBillNo", KDDbType.String, billNo);
            qbPara.SqlParams.Add(para);

            DynamicObjectCollection objs = QueryServiceHelper.GetDynamicObjectCollection(this.Context, qbPara);

            string pkValue = string.Empty;

            if (objs != null && objs.Count > 0)
            {
                // The primary key is the only selected item, so it is column 0. If several bills
                // share the number, the first row is taken.
                pkValue = Convert.ToString(objs[0][0]);
            }

            return pkValue;

        }

        private void ShowForm(string formId, string pkValue)
        {
            //2、显示单据
            string pageId = Guid.NewGuid().ToString();
            BillShowParameter billShowParameter = new BillShowParameter();
            billShowParameter.FormId = formId;
            // A fresh page id and VIEW status make each click open a separate read-only page.
            billShowParameter.OpenStyle.ShowType = ShowType.BillHistory;
            billShowParameter.PageId = pageId;
            billShowParameter.Status = OperationStatus.VIEW;
            billShowParameter.PKey = pkValue;
            View.ShowForm(billShowParameter);
        }

        /// <summary>
        /// 显示报表
        /// </summary>
        /// <param name="billNo"></param>
        /// <param name="formId"></param>
        private void ShowRptForm(string billNo, string formId)
        {
            //显示报表
            var reportShowParam = new SysReportShowParameter();
            reportShowParam.FormId = formId;
            reportShowParam.IsShowFilter = false;
            // The quoted list is appended to whatever filter the parameter already holds, and the
            // report's filter dialog is skipped.
            reportShowParam.ReportFilterParameter.Filter += billNo;
            reportShowParam.OpenStyle.ShowType = ShowType.BillHistory;
            View.ShowForm(reportShowParam);
        }
    }
}
