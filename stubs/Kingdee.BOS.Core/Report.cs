// Stand-in of the K3 Cloud platform: reports. A report form (metadata kind "report") names its data service ("service",
// a SysReportBaseService) and its filter form ("filter"). The platform shows the filter form; its OK (FBTNOK) runs the
// service: BuilderReportSqlAndTempTable into a temporary table, then the headers, titles and the page's data, which the
// report view shows and its UI plug-ins read.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Engine;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Core.Report
{
    public enum ReportType { REPORT_NORMAL, REPORTTYPE_NORMAL = REPORT_NORMAL }

    public class ListHeader
    {
        public string Key { get; set; }
        public LocaleValue Caption { get; set; }
        public int Index { get; set; }
    }

    /// <summary>The columns of a report.</summary>
    public class ReportHeader
    {
        public List<ListHeader> Children { get; } = new List<ListHeader>();

        public ListHeader AddChild(string key, LocaleValue caption)
        {
            var header = new ListHeader { Key = key, Caption = caption, Index = Children.Count };
            Children.Add(header);
            return header;
        }

        public ListHeader AddChild(string key, LocaleValue caption, Kingdee.BOS.Core.Metadata.PreInsertData.DataType.SqlStorageType type, bool visible) { return AddChild(key, caption); }
    }

    /// <summary>The title fields of a report (field key → text).</summary>
    public class ReportTitles
    {
        public Dictionary<string, string> Titles { get; } = new Dictionary<string, string>();
        public void AddTitle(string key, string value) { Titles[key] = value; }
    }

    public class SummaryField
    {
        public SummaryField(string fieldName, Kingdee.BOS.Core.Enums.BOSEnums.Enu_SummaryType type) { FieldName = fieldName; }
        public string FieldName { get; private set; }
    }

    public class DspInsteadColumnsInfo
    {
        public Dictionary<string, string> DefaultDspInsteadColumns { get; set; } = new Dictionary<string, string>();
    }

    public class GroupSummaryInfoData
    {
        public string GroupLevelFieldName { get; set; } = "FGROUPLEVEL";
    }

    public class ReportProperty
    {
        public ReportType ReportType { get; set; }
        public bool IsUIDesignerColumns { get; set; }
        /// <summary>The row-number column of the report's table.</summary>
        public string IdentityFieldName { get; set; } = "FIDENTITYID";
        public LocaleValue ReportName { get; set; }
        public DspInsteadColumnsInfo DspInsteadColumnsInfo { get; } = new DspInsteadColumnsInfo();
        public GroupSummaryInfoData GroupSummaryInfoData { get; } = new GroupSummaryInfoData();
    }

    /// <summary>What a report is run with: the filter form's values and the opener's parameters.</summary>
    public interface IRptParams
    {
        FilterParameter FilterParameter { get; }
        string BaseDataTempTable { get; }
        long StartRow { get; }
        long EndRow { get; }
        bool IsOnlyQuerySumData { get; }
        Dictionary<string, object> CustomParams { get; }
    }

    public class RptParams : IRptParams
    {
        public FilterParameter FilterParameter { get; } = new FilterParameter();
        public string BaseDataTempTable { get; set; } = "";
        public long StartRow { get; set; } = 1;
        public long EndRow { get; set; } = -1;
        public bool IsOnlyQuerySumData { get; set; }
        public Dictionary<string, object> CustomParams { get; } = new Dictionary<string, object>();
    }

    /// <summary>A report's view: the rows the user selected.</summary>
    public interface ISysReportView : IDynamicFormView
    {
        DataRow[] SelectedDataRows { get; }
    }

    /// <summary>A report's model: the rows of the shown page.</summary>
    public interface ISysReportModel
    {
        DataTable DataSource { get; }
    }
}

namespace Kingdee.BOS.Core.Report.PlugIn
{
    /// <summary>A report form's UI plug-in.</summary>
    public abstract class AbstractSysReportPlugIn : Kingdee.BOS.Core.DynamicForm.PlugIn.AbstractDynamicFormPlugIn
    {
        public ISysReportView SysReportView { get { return (ISysReportView)View; } }
    }
}

namespace Kingdee.BOS.Core.CommonFilter
{
    public class ColumnField
    {
        public string FieldName { get; set; }
        public LocaleValue Caption { get; set; }
        public Kingdee.BOS.Core.Metadata.PreInsertData.DataType.SqlStorageType ColType { get; set; }
        public int ColIndex { get; set; }
    }

    public class SummaryField
    {
        public string FieldName { get; set; }
    }

    /// <summary>The values of a report's filter form (CustomFilter) and its scheme's settings.</summary>
    public class FilterParameter
    {
        public DynamicObject CustomFilter { get; set; }
        public string FilterString { get; set; } = "";
        public string SortString { get; set; } = "";
        public string GroupbyString { get; set; } = "";
        public List<ColumnField> ColumnInfo { get; } = new List<ColumnField>();
        public List<SummaryField> SummaryRows { get; } = new List<SummaryField>();
    }
}

namespace Kingdee.BOS.Core.CommonFilter.PlugIn
{
    /// <summary>A report filter form's plug-in.</summary>
    public abstract class AbstractCommonFilterPlugIn : Kingdee.BOS.Core.DynamicForm.PlugIn.AbstractDynamicFormPlugIn { }
}

namespace Kingdee.BOS.Contracts.Report
{
    /// <summary>A report's data service: the platform runs BuilderReportSqlAndTempTable into a temporary table, then reads its pages.</summary>
    public abstract class SysReportBaseService
    {
        public Context Context { get; set; }
        public ReportProperty ReportProperty { get; } = new ReportProperty();
        /// <summary>The row number over an order: format it with the ORDER BY columns.</summary>
        protected string KSQL_SEQ { get { return "ROW_NUMBER() OVER(ORDER BY {0}) FIDENTITYID"; } }
        protected bool IsCreateTempTableByPlugin { get; set; }

        public virtual void Initialize() { }
        public virtual ReportHeader GetReportHeaders(IRptParams filter) { return new ReportHeader(); }
        public virtual ReportTitles GetReportTitles(IRptParams filter) { return new ReportTitles(); }
        public virtual void BuilderReportSqlAndTempTable(IRptParams filter, string tableName) { }
        public virtual List<Kingdee.BOS.Core.Report.SummaryField> GetSummaryColumnInfo(IRptParams filter) { return new List<Kingdee.BOS.Core.Report.SummaryField>(); }
        public virtual void CloseReport() { }
        protected bool IsNoDspSubtotalRow(IRptParams filter) { return false; }
        protected bool IsNoDspSumtotalRow(IRptParams filter) { return false; }

        protected virtual string BuilderSelectFieldSQL(IRptParams filter) { return "SELECT *"; }
        protected virtual string BuilderFromWhereSQL(IRptParams filter) { return ""; }

        /// <summary>The rows of the page (StartRow..EndRow by the identity column; EndRow -1: all).</summary>
        protected virtual DataTable GetReportData(string tablename, IRptParams filter)
        {
            var id = ReportProperty.IdentityFieldName;
            return Database.Query(string.Format("SELECT * FROM {0} WHERE {1} >= {2}{3} ORDER BY {1}", tablename, id, filter.StartRow, filter.EndRow < 0 ? "" : " AND " + id + " <= " + filter.EndRow));
        }

        protected virtual DataTable GetReportData(IRptParams filter) { return GetReportData(TableName, filter); }

        public virtual int GetRowsCount(IRptParams filter) { return Convert.ToInt32(Database.Scalar("SELECT COUNT(1) FROM " + TableName)); }

        /// <summary>The temporary table of the run.</summary>
        internal string TableName { get; set; }

        internal DataTable PageData(IRptParams filter) { return GetReportData(TableName, filter); }
    }
}

namespace Kingdee.BOS.Core.Engine
{
    using Kingdee.BOS.Contracts.Report;

    /// <summary>A report's view: the rows of its data and the UI plug-ins of the report form.</summary>
    public class ReportView : FormView, ISysReportView
    {
        internal ReportView(ClientSession client, FormMetadata meta, DynamicFormOpenParameter param) : base(client, meta, param, meta.BusinessInfo.GetForm().PlugIns) { }

        public DataRow[] SelectedDataRows { get; set; } = new DataRow[0];

        /// <summary>Runs the service with the parameters and shows the headers, titles and rows.</summary>
        internal void Run(RptParams p)
        {
            var service = (SysReportBaseService)Activator.CreateInstance(Type.GetType(BusinessInfo.GetForm().Service, true));
            service.Context = Context;
            service.TableName = "TMP" + Guid.NewGuid().ToString("N").Substring(0, 20).ToUpperInvariant();
            Client.Write("opened " + FormId + " (report)");
            if (!Client.Guard(() =>
            {
                service.Initialize();
                service.BuilderReportSqlAndTempTable(p, service.TableName);
                var titles = service.GetReportTitles(p);
                foreach (var t in titles.Titles) Client.Write("title " + t.Key + " = " + t.Value);
                var headers = service.GetReportHeaders(p);
                Client.Write("columns " + string.Join(" | ", headers.Children.OrderBy(h => h.Index).Select(h => h.Key + " " + h.Caption)));
                Client.Write("rows " + service.GetRowsCount(p));
                var sums = service.GetSummaryColumnInfo(p);
                if (sums.Count > 0) Client.Write("total " + string.Join(" ", sums.Select(s => s.FieldName + "=" + ClientSession.Display(Database.Scalar("SELECT SUM(" + s.FieldName + ") FROM " + service.TableName)))));
                this.service = service;
                this.headers = headers;
                this.p = p;
                ShowPage(1);
            })) return;
            Fire(p2 => p2.OnLoad(EventArgs.Empty));
            Fire(p2 => p2.AfterBindData(EventArgs.Empty));
        }

        private SysReportBaseService service;
        private ReportHeader headers;
        private RptParams p;

        /// <summary>Shows a page of the rows (the report form's "pageSize" rows a page; all without it).</summary>
        public void ShowPage(int page)
        {
            int size = BusinessInfo.GetForm().PageSize;
            p.StartRow = size == 0 ? 1 : (page - 1) * size + 1;
            p.EndRow = size == 0 ? -1 : page * size;
            Model.DataSource = service.PageData(p);
            // the header columns first, then the table's other columns; a column shown instead of another (DspInsteadColumns) gives its value
            var columns = Model.DataSource.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
            var keys = headers.Children.Select(h => h.Key).Where(k => Model.DataSource.Columns.Contains(k))
                .Concat(columns.Where(c => !headers.Children.Any(h => h.Key.Equals(c, StringComparison.OrdinalIgnoreCase)) && !c.Equals(service.ReportProperty.IdentityFieldName, StringComparison.OrdinalIgnoreCase))).ToList();
            var instead = new Dictionary<string, string>(service.ReportProperty.DspInsteadColumnsInfo.DefaultDspInsteadColumns ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < Model.DataSource.Rows.Count; i++)
            {
                var row = Model.DataSource.Rows[i];
                Client.Write("row " + i + ": " + string.Join(" ", keys.Select(k =>
                {
                    var value = row[instead.TryGetValue(k, out var shown) && Model.DataSource.Columns.Contains(shown) ? shown : k];
                    return k.ToUpperInvariant() + "=" + ClientSession.Display(value is DBNull ? null : value);
                })));
            }
        }

        /// <summary>A bill-number cell of a report row: EntryButtonCellClick with the 1-based row.</summary>
        public override void ClickCell(string fieldKey, int row)
        {
            SelectedDataRows = Model.DataSource == null || row >= Model.DataSource.Rows.Count ? new DataRow[0] : new[] { Model.DataSource.Rows[row] };
            var e = new Kingdee.BOS.Core.DynamicForm.PlugIn.Args.EntryButtonCellClickEventArgs(fieldKey) { Row = row + 1 };
            Fire(p => p.EntryButtonCellClick(e));
        }
    }
}

namespace Kingdee.K3.SCM.App.Stock.Report
{
    using Kingdee.BOS.Contracts;

    /// <summary>The stock module's report helpers.</summary>
    public static class RptCommon
    {
        /// <summary>A stock location's text: the number of its flex value (BD_FLEXVALUESDETAIL), kept per id.</summary>
        public static string GetStockLocExtValues(Kingdee.BOS.Context ctx, FormMetadata flexMetadata, IViewService service, ref Dictionary<string, KeyValuePair<string, string>> values, ref Dictionary<long, DynamicObject> datas, long stockLocId)
        {
            datas = datas ?? new Dictionary<long, DynamicObject>();
            if (!datas.TryGetValue(stockLocId, out var data))
            {
                data = Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.LoadSingle(ctx, stockLocId, MetadataStore.Load("BD_FLEXVALUESDETAIL").BusinessInfo.GetDynamicObjectType());
                datas[stockLocId] = data;
            }
            return Convert.ToString(data?["Number"]);
        }
    }
}
