/*
 * Client plugin for the raw-material barcode trace report that opens the source bill behind a
 * clicked bill-number cell. EntryButtonCellClick maps the clicked column to a bill form and reads
 * the bill number from the report's DataTable through GetBillNo. LoadPKValue then looks up that
 * bill's primary key by number, and ShowForm opens the bill read-only in a floating window. Each
 * step returns quietly when it finds nothing to act on. AfterBindData only reads a custom open
 * parameter from the report view.
 */
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Core.Report.PlugIn;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.SqlBuilder;
using System.Data;
using Kingdee.BOS.Resource;
using Kingdee.BOS.App.Data;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    [Description("原材料条码追溯报表客户端插件")]
    public class RawMatBarCodeTrackRptEdit : AbstractSysReportPlugIn
    {
        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);

            var source = (DynamicFormOpenParameter)this.SysReportView.OpenParameter;
            source.GetCustomParameter("FPrdPickMtrlBillNo");
        }

        public override void EntryButtonCellClick(EntryButtonCellClickEventArgs e)
        {
            base.EntryButtonCellClick(e);

            int row = e.Row;
            string colkey = e.FieldKey;
            string formId = string.Empty;
            // Only the two bill-number columns lead to a bill form; any other button column
            // returns before any lookup. The key is upper-cased first, so its casing does not
            // matter.
            switch (colkey.ToUpper())
            {
                case "FPRDPICKMTRLBILLNO":
                    formId = "PRD_PickMtrl";
                    break;
                case "FSTKINSTOCKBILLNO":
                    formId = "STK_InStock";
                    break;
                default:
                    return;
            }
            // The event row is reduced by one before indexing the report DataTable, so Row 3 reads
            // table row 2.
            string strBillNo = GetBillNo(colkey, row - 1);
            // A blank or whitespace-only bill number means there is nothing to open.
            if (string.IsNullOrWhiteSpace(strBillNo))
            {
                return;
            }
            // LoadPKValue returns an empty string when no bill matches, and that value is passed
            // on to ShowForm unchanged.
            string pkVal = this.LoadPKValue(formId, strBillNo);
            this.ShowForm(formId, pkVal);
        }

        private string GetBillNo(string fldKey, int rowIndex)
        {
            // The clicked FieldKey is also used as the DataTable column name, so grid field keys
            // and table columns must match.
            DataTable table = ((ISysReportModel)this.View.Model).DataSource;
            
            // A null table, an empty table or an index past the last row all give an empty string,
            // which the caller treats as nothing to open.
            if (table == null || table.Rows.Count==0 || rowIndex >= table.Rows.Count)
            {
                return string.Empty;
            }
            DataRow dataRow = table.Rows[rowIndex];
            // Convert.ToString turns a DBNull cell into an empty string.
            string billNo = Convert.ToString(dataRow[fldKey]);
            return billNo;

        }

        private string LoadPKValue(string formId, string billNo)
        {
            // The primary-key field name and the bill-number field key come from the loaded form
            // metadata, so one method serves both pick and stock-in bills.
            var meta = MetaDataServiceHelper.Load(this.Context, formId, true) as FormMetadata;
            var parameter = new QueryBuilderParemeter();
            parameter.FormId = formId;
            parameter.BusinessInfo = meta.BusinessInfo;
            parameter.SelectItems.Add(new SelectorItemInfo(meta.BusinessInfo.GetForm().PkFieldName));
            Field billNoFld = meta.BusinessInfo.GetBillNoField();
            // Only the field key is formatted into the filter text; the bill number itself is
            // bound as the @FBillNo parameter.
            parameter.FilterClauseWihtKey = string.Format(" {0} = @FBillNo ", billNoFld.Key);
            SqlParam para = new SqlParam("@FBillNo", Kingdee.BOS.KDDbType.String, billNo);
            parameter.SqlParams.Add(para);
            var objs = QueryServiceHelper.GetDynamicObjectCollection(this.Context, parameter);
            string retVal = string.Empty;
            if (objs != null && objs.Count > 0)
            {
                // If several rows match, the first row's first selected column, the primary key,
                // is returned.
                retVal = Convert.ToString(objs[0][0]);
            }
            return retVal;

        }

        private void ShowForm(string formId, string pkValue)
        {
            // A new GUID gives each opened bill its own page id, so repeated clicks open separate
            // pages.
            var id = Guid.NewGuid().ToString();
            var formParam = new BillShowParameter();
            formParam.FormId = formId; //BOS单据标识
            formParam.OpenStyle.ShowType = ShowType.Floating;
            formParam.PageId = id;
            formParam.Status = OperationStatus.VIEW;
            formParam.PKey = pkValue;
            this.View.ShowForm(formParam);
        }

        /// <summary>
        /// Opens the form's list in lookup mode, single select, filtered to one bill number. Single
        /// quotes in the number are doubled before it goes into the filter text, so O'1 becomes
        /// O''1; a null number becomes an empty match. The close callback does nothing.
        /// </summary>
        private void ShowBillForm(string billNo,string formId)
        {
            var upgradeFormShow = new ListShowParameter();
            var filter = new ListRegularFilterParameter();
            filter.Filter = string.Format("FBILLNO='{0}'", (billNo ?? string.Empty).Replace("'", "''"));
            upgradeFormShow.ListFilterParameter = filter;
            upgradeFormShow.IsLookUp = true;
            upgradeFormShow.ListType = (int)BOSEnums.Enu_ListType.AllOrHistory;
            upgradeFormShow.IsShowUsed = false;
            upgradeFormShow.IsShowApproved = true;

            upgradeFormShow.ParentPageId = this.View.PageId;
            upgradeFormShow.MultiSelect = false;
            upgradeFormShow.FormId = formId;
            this.View.ShowForm(upgradeFormShow, (result) =>
            {

            });
        }
        protected string _filter = string.Empty;
    }
}
