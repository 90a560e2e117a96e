// Stand-in of the K3 Cloud platform: the form engine. It opens bills, dynamic forms and lists from metadata with
// their plug-ins, fires their events as the platform does, and writes what the plug-ins show or do to the session log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.List.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.Core
{
    /// <summary>
    /// Runs forms for one client session. ClientSession opens bills, parameter forms, reports and
    /// lists from metadata. FormView passes each user action through its plug-ins' events and
    /// operations, and changes the data held by FormModel. Each plug-in call runs through Guard,
    /// which turns an exception into an error line and stops the remaining plug-ins for that event.
    /// Message boxes with a callback and forms that plug-ins show are kept on two stacks in the
    /// session. Reply, Return or OpenShown takes the top entry and calls the plug-in's callback.
    /// </summary>
    public static class ViewUtils
    {
        /// <summary>Asks the client to raise a custom event back on the view; the stand-in's client raises it at once.</summary>
        public static void FireClientCustomEvents(IDynamicFormView view, string key, string eventName, int delay, JSONObject args)
        {
            ((Engine.FormView)view).RaiseCustomEvent(key, eventName, true);
        }

        /// <summary>Shows a progress form while a task runs; the stand-in's client writes its caption.</summary>
        public static DynamicFormShowParameter ShowProcessForm(IDynamicFormView view, Action<FormResult> closed, bool showRate, string caption)
        {
            ((Engine.FormView)view).Client.Write("progress " + caption);
            return new DynamicFormShowParameter { FormId = "BOS_ProcessForm", PageId = Guid.NewGuid().ToString() };
        }
    }
}

namespace Kingdee.BOS.Core.Engine
{
    /// <summary>One client: its context, the log of what the forms did, and the message boxes and shown forms waiting for an answer.</summary>
    public class ClientSession
    {
        private readonly List<Tuple<MessageBoxOptions, Action<MessageBoxResult>>> messages = new List<Tuple<MessageBoxOptions, Action<MessageBoxResult>>>();
        private readonly List<Tuple<DynamicFormShowParameter, Action<FormResult>>> forms = new List<Tuple<DynamicFormShowParameter, Action<FormResult>>>();

        /// <summary>Waits until the work the plug-ins queued in the background is done, as the user waits before refreshing.</summary>
        public static void WaitBackground()
        {
            var until = DateTime.Now.AddMinutes(1);
            System.Threading.ThreadPool.GetMaxThreads(out int max, out _);
            while (DateTime.Now < until)
            {
                System.Threading.Thread.Sleep(50);
                System.Threading.ThreadPool.GetAvailableThreads(out int available, out _);
                if (available == max) return;
            }
        }

        /// <summary>A client of the given context, as the server opens a bill view for it.</summary>
        public ClientSession(Context ctx) { Context = ctx; }

        public ClientSession()
        {
            Kingdee.BOS.Util.PathUtils.EnterSite();
            Context = new Context();
            var org = Database.Query("SELECT FORGID FROM T_ORG_ORGANIZATIONS ORDER BY FORGID LIMIT 1");
            if (org.Rows.Count > 0) SetOrg(Convert.ToInt64(org.Rows[0][0]));
        }

        public Context Context { get; private set; }
        public List<string> Log { get; } = new List<string>();
        /// <summary>The forms open in this client by page id.</summary>
        internal Dictionary<string, FormView> Views { get; } = new Dictionary<string, FormView>();
        public Action<string> Output { get; set; }
        /// <summary>The subsystem the client opens forms from (SCP: the supplier portal); empty for the ERP client.</summary>
        public string SubSystemId { get; set; }

        public void Write(string line)
        {
            Log.Add(line);
            Output?.Invoke(line);
        }

        public void SetOrg(long orgId)
        {
            if (Database.Scalar("SELECT FORGID FROM T_ORG_ORGANIZATIONS WHERE FORGID=@id", new[] { new SqlParam("@id", KDDbType.Int64, orgId) }) == null)
                throw new ArgumentException("no organisation " + orgId);
            Context.CurrentOrganizationInfo = new OrganizationInfo { ID = orgId };
        }

        private static FormMetadata Metadata(string formId)
        {
            return MetadataStore.Load(formId) ?? throw new ArgumentException("no metadata for form " + formId);
        }

        private DynamicFormOpenParameter Parameter(string formId, string pk, IDictionary<string, object> customParams)
        {
            var p = new DynamicFormOpenParameter { FormId = formId, PageId = Guid.NewGuid().ToString(), PkValue = pk, Status = pk == null ? OperationStatus.ADDNEW : OperationStatus.EDIT, SubSystemId = SubSystemId };
            foreach (var kv in customParams ?? new Dictionary<string, object>()) p.CustomParams[kv.Key] = kv.Value;
            return p;
        }

        /// <summary>Opens a bill or dynamic form, new or by its key, with its plug-ins.</summary>
        public FormView Open(string formId, string pk = null, IDictionary<string, object> customParams = null)
        {
            var meta = Metadata(formId);
            var view = new FormView(this, meta, Parameter(formId, pk, customParams), meta.BusinessInfo.GetForm().PlugIns);
            view.Start();
            return view;
        }

        /// <summary>The last report run.</summary>
        public ReportView LastReport { get; private set; }

        /// <summary>Opens a report: its filter form, else the report at once.</summary>
        public FormView OpenReport(string formId, IDictionary<string, object> customParams = null)
        {
            var filter = Metadata(formId).BusinessInfo.GetForm().Filter;
            if (filter == null) return RunReport(formId, null, customParams);
            var view = Open(filter, null, customParams);
            view.ReportFormId = formId;
            return view;
        }

        /// <summary>Runs a report with the filter form's values and the opener's parameters (and filter).</summary>
        internal ReportView RunReport(string formId, DynamicObject customFilter, IDictionary<string, object> customParams, object openerFilter = null)
        {
            var meta = Metadata(formId);
            var view = new ReportView(this, meta, Parameter(formId, null, customParams));
            var p = new Kingdee.BOS.Core.Report.RptParams();
            p.FilterParameter.CustomFilter = customFilter ?? new DynamicObject(new DynamicObjectType());
            foreach (JObject c in meta.BusinessInfo.GetForm().Columns ?? new JArray())
            {
                p.FilterParameter.ColumnInfo.Add(new Kingdee.BOS.Core.CommonFilter.ColumnField { FieldName = (string)c["key"], Caption = new LocaleValue((string)c["name"]), ColIndex = p.FilterParameter.ColumnInfo.Count });
            }
            foreach (var key in (meta.BusinessInfo.GetForm().Summary ?? new JArray()).Values<string>()) p.FilterParameter.SummaryRows.Add(new Kingdee.BOS.Core.CommonFilter.SummaryField { FieldName = key });
            var open = (customParams ?? new Dictionary<string, object>()).ToDictionary(kv => kv.Key, kv => kv.Value);
            if (openerFilter != null) open["sysreportfilterparameter"] = openerFilter;
            p.CustomParams["OpenParameter"] = open;
            LastReport = view;
            view.Run(p);
            return view;
        }

        /// <summary>Opens the list of a form with its list plug-ins, filtered by a condition on its fields.</summary>
        public ListFormView OpenList(string formId, string filter = null, IDictionary<string, object> customParams = null)
        {
            var meta = Metadata(formId);
            var view = new ListFormView(this, meta, Parameter(formId, null, customParams), filter);
            view.Start();
            return view;
        }

        /// <summary>Opens the last form (or list, filtered) a plug-in showed, with its parameters; what it returns goes to the plug-in's callback when it closes.</summary>
        public FormView OpenShown()
        {
            if (forms.Count == 0) return null;
            var f = forms[forms.Count - 1];
            forms.RemoveAt(forms.Count - 1);
            var custom = f.Item1.CustomParams.ToDictionary(kv => kv.Key, kv => (object)kv.Value);
            foreach (var kv in f.Item1.CustomComplexParams) custom[kv.Key] = kv.Value;
            var view = f.Item1 is ListShowParameter list ? OpenList(list.FormId, list.ListFilterParameter?.Filter, custom)
                : f.Item1 is Kingdee.BOS.Core.Report.SysReportShowParameter report ? (report.IsShowFilter ? OpenReport(report.FormId, custom) : RunReport(report.FormId, null, custom, report.ReportFilterParameter))
                : Open(f.Item1.FormId, f.Item1 is BillShowParameter bill && bill.Status != OperationStatus.ADDNEW ? bill.PKey : null, custom);
            if (!string.IsNullOrEmpty(f.Item1.PageId)) Views[f.Item1.PageId] = view;
            view.ParentCallback = f.Item2;
            return view;
        }

        internal void AddMessage(MessageBoxOptions options, Action<MessageBoxResult> callback) { messages.Add(Tuple.Create(options, callback)); }
        internal void AddForm(DynamicFormShowParameter param, Action<FormResult> callback) { forms.Add(Tuple.Create(param, callback)); }

        /// <summary>Answers the last open message box; false when none waits.</summary>
        public bool Reply(bool yes)
        {
            if (messages.Count == 0) return false;
            var m = messages[messages.Count - 1];
            messages.RemoveAt(messages.Count - 1);
            var ok = m.Item1 == MessageBoxOptions.OKCancel;
            Guard(() => m.Item2(yes ? (ok ? MessageBoxResult.OK : MessageBoxResult.Yes) : (ok ? MessageBoxResult.Cancel : MessageBoxResult.No)));
            return true;
        }

        /// <summary>Returns data from the last form opened by ShowForm: for a list, a JSON array of the chosen keys.</summary>
        public bool Return(string json)
        {
            if (forms.Count == 0) return false;
            var f = forms[forms.Count - 1];
            forms.RemoveAt(forms.Count - 1);
            var token = JToken.Parse(json);
            object data = token is JValue v ? v.Value : token is JObject o ? o.ToObject<JSONObject>() : (object)token;
            if (f.Item1 is ListShowParameter && token is JArray keys)
            {
                var info = Metadata(f.Item1.FormId).BusinessInfo;
                var rows = new ListSelectedRowCollection();
                foreach (var key in keys.Values<string>())
                {
                    var obj = DataStore.Load(info, info.Entrys[0].EntryPkFieldName + "=@id", new SqlParam("@id", KDDbType.String, key.Split(':')[0])).FirstOrDefault();
                    rows.Add(ListFormView.RowOf(info, obj, key));
                }
                data = rows;
            }
            Guard(() => f.Item2?.Invoke(new FormResult(data)));
            return true;
        }

        /// <summary>Runs plug-in code; an exception is shown to the user as the platform does.</summary>
        internal bool Guard(Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception ex)
            {
                while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
                Write("error: " + ex.Message);
                return false;
            }
        }

        public static string Display(object value)
        {
            switch (value)
            {
                case null: return "";
                case DynamicObject d: return Convert.ToString(d["Number"] ?? d["Name"] ?? d["Id"]);
                case decimal m: return (m / 1.000000000000000000000000000000000m).ToString(CultureInfo.InvariantCulture);
                case DateTime t: return t.ToString("yyyy-MM-dd HH:mm:ss");
                case string s: return s;
                case bool b: return b ? "true" : "false";
                case DynamicObjectCollection c: return "[" + c.Count + " rows]";
                default: return value.GetType().IsPrimitive ? Convert.ToString(value, CultureInfo.InvariantCulture) : JsonConvert.SerializeObject(value);
            }
        }
    }

    /// <summary>A bill or dynamic form view with its plug-ins.</summary>
    public class FormView : IBillView, IDynamicFormViewService, IStyleManager, Kingdee.BOS.Core.DependencyRules.IRuleContainer
    {
        private readonly Dictionary<string, Control> controls = new Dictionary<string, Control>(StringComparer.OrdinalIgnoreCase);
        private readonly List<Tuple<string, Kingdee.BOS.Core.DependencyRules.RaiseEventType, Action<DynamicObject, object>, string[]>> rules = new List<Tuple<string, Kingdee.BOS.Core.DependencyRules.RaiseEventType, Action<DynamicObject, object>, string[]>>();
        private readonly List<AbstractDynamicWebFormBuilderPlugIn> builders = new List<AbstractDynamicWebFormBuilderPlugIn>();

        internal FormView(ClientSession client, FormMetadata meta, DynamicFormOpenParameter param, IEnumerable<string> plugIns)
        {
            Client = client;
            BusinessInfo = meta.BusinessInfo;
            OpenParameter = param;
            client.Views[param.PageId] = this;
            Model = new FormModel(this);
            foreach (var name in plugIns)
            {
                var plugIn = Activator.CreateInstance(Type.GetType(name, true));
                if (plugIn is AbstractDynamicWebFormBuilderPlugIn builder) builders.Add(builder);
                else
                {
                    ((AbstractDynamicFormPlugIn)plugIn).View = this;
                    PlugIns.Add((AbstractDynamicFormPlugIn)plugIn);
                }
            }
        }

        public ClientSession Client { get; private set; }
        public List<AbstractDynamicFormPlugIn> PlugIns { get; } = new List<AbstractDynamicFormPlugIn>();
        public FormModel Model { get; private set; }
        IDynamicFormModel IDynamicFormView.Model { get { return Model; } }
        public string PageId { get { return OpenParameter.PageId; } }
        public Context Context { get { return Client.Context; } }
        public BusinessInfo BusinessInfo { get; private set; }
        public BusinessInfo BillBusinessInfo { get { return BusinessInfo; } }
        public DynamicFormOpenParameter OpenParameter { get; private set; }
        public Dictionary<string, object> Session { get; } = new Dictionary<string, object>();
        public bool IsClosed { get; private set; }
        public object ReturnData { get; private set; }
        /// <summary>The callback of the plug-in that showed this form; it gets ReturnData when the form closes.</summary>
        internal Action<FormResult> ParentCallback { get; set; }
        protected string FormId { get { return BusinessInfo.GetForm().Id; } }

        /// <summary>Runs an event on every plug-in; false when one threw (the error is shown).</summary>
        public bool Fire(Action<AbstractDynamicFormPlugIn> handler)
        {
            foreach (var plugIn in PlugIns.ToList())
            {
                if (!Client.Guard(() => handler(plugIn))) return false;
            }
            return true;
        }

        internal virtual void Start()
        {
            var kind = BusinessInfo.GetForm().Kind;
            Client.Write(string.Format("opened {0} ({1}{2})", FormId, kind, kind == "param" ? ", organisation " + ParameterOrgId : OpenParameter.PkValue == null ? ", new" : ", " + OpenParameter.PkValue));
            var init = new InitializeEventArgs(OpenParameter);
            Fire(p => p.OnInitialize(init));
            if (kind == "param")
            {
                Model.DataObject = SystemParameterServiceHelper.Load(Context, ParameterOrgId, 0, FormId);
            }
            else if (OpenParameter.PkValue != null)
            {
                var info = BusinessInfo;
                Model.DataObject = DataStore.Load(info, info.Entrys[0].EntryPkFieldName + "=@id", new SqlParam("@id", KDDbType.String, OpenParameter.PkValue)).FirstOrDefault()
                    ?? throw new ArgumentException("no " + FormId + " with key " + OpenParameter.PkValue);
            }
            else
            {
                Model.CreateNewData();
                Fire(p => p.AfterCreateNewData(EventArgs.Empty));
            }
            Fire(p => p.AfterLoadData(EventArgs.Empty));
            BuildControls();
            Fire(p => p.OnLoad(EventArgs.Empty));
            Fire(p => p.BeforeBindData(EventArgs.Empty));
            Fire(p => p.AfterBindData(EventArgs.Empty));
            // what the form set while it opened is no change of the user's
            Model.DataChanged = false;
        }

        /// <summary>A parameter form's organisation: the OrgId it was opened with, else the current one.</summary>
        private long ParameterOrgId
        {
            get { return Convert.ToInt64(OpenParameter.GetCustomParameter("OrgId") ?? Context.CurrentOrganizationInfo.ID); }
        }

        /// <summary>Builds the client description of each entity and field through the builder plug-ins.</summary>
        private void BuildControls()
        {
            if (builders.Count == 0) return;
            foreach (var key in BusinessInfo.Entrys.Select(e => e.Key).Concat(BusinessInfo.GetFieldList().Select(f => f.Key)))
            {
                var control = new JSONObject { { "key", key } };
                var e = new CreateControlEventArgs(new ControlAppearance { Key = key }, control);
                foreach (var b in builders) Client.Guard(() => b.CreateControl(e));
                if (control.Count > 1) Client.Write("control " + key + " " + control);
            }
        }

        public void ClickButton(string key)
        {
            var e = new ButtonClickEventArgs(key);
            if (!Fire(p => p.ButtonClick(e)) || e.Cancel || ReportFormId == null || !key.Equals("FBTNOK", StringComparison.OrdinalIgnoreCase)) return;
            // a report's filter form: OK runs the report with the form's values
            IsClosed = true;
            Client.RunReport(ReportFormId, Model.DataObject, OpenParameter.CustomParams);
        }

        /// <summary>The report whose filter form this is.</summary>
        internal string ReportFormId { get; set; }
        public void ClickBarItem(string key)
        {
            var e = new BarItemClickEventArgs(key);
            if (!Fire(p => p.BarItemClick(e)) || e.Cancel) return;
            // the bill's standard "new" and "save" buttons run the New and Save operations
            if (key.Equals("tbNew", StringComparison.OrdinalIgnoreCase)) DoOperation("New");
            else if (key.Equals("tbSave", StringComparison.OrdinalIgnoreCase) && BusinessInfo.GetForm().Kind == "bill" && !(this is ListFormView)) DoOperation("Save");
            Fire(p => p.AfterBarItemClick(new AfterBarItemClickEventArgs(key)));
        }
        public void ClickEntryBarItem(string key)
        {
            var e = new BarItemClickEventArgs(key);
            if (!Fire(p => p.EntryBarItemClick(e)) || e.Cancel) return;
            // the platform's delete-row item deletes the selected rows of the entry
            if (key.Equals("TBDELETEENTRY", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var grid in controls.Values.OfType<EntryGrid>().Where(g => BusinessInfo.GetEntity(g.Key) != null).ToList())
                {
                    foreach (int row in grid.SelectedRows.OrderByDescending(r => r)) Model.DeleteEntryRow(grid.Key, row);
                    grid.SelectedRows = new int[0];
                }
            }
            Fire(p => p.AfterEntryBarItemClick(new AfterBarItemClickEventArgs(key)));
        }

        /// <summary>The client runs the last print job: the plug-ins supply each label's data (every entity a data source,
        /// its fields the template's), then, unless it is a preview, hear that each job printed.</summary>
        public void Print(bool preview)
        {
            var jobs = Session.Values.OfType<List<Kingdee.BOS.Core.NotePrint.PrintJob>>().LastOrDefault() ?? DefaultPrintJob();
            if (jobs == null) { Client.Write("no print job"); return; }
            foreach (var item in jobs.SelectMany(j => j.PrintJobItems))
            {
                var bill = DataStore.Load(BusinessInfo, BusinessInfo.Entrys[0].EntryPkFieldName + "=@id", new SqlParam("@id", KDDbType.String, item.BillId)).FirstOrDefault();
                foreach (var entity in BusinessInfo.Entrys)
                {
                    // a template binds each field, and a base-data field's number as KEY.FNumber (its data column KEY_FNumber)
                    var fields = entity.Fields.Select(f => f.Key).Concat(entity.Fields.OfType<BaseDataField>().Select(f => f.Key + ".FNumber")).ToList();
                    var type = new DynamicObjectType();
                    foreach (var k in new[] { "FID", "FEntryID" }.Concat(fields)) type.Properties.Add(new DynamicProperty { Name = k.Replace('.', '_'), PropertyType = typeof(object) });
                    var e = new PreparePrintDataEventArgs { DataSourceId = entity.Key, BillIds = new[] { item.BillId }, Fields = fields, DynamicObjectType = type, DataObjects = PrintRows(bill, entity, type) };
                    Fire(p => p.OnPrepareNotePrintData(e));
                    foreach (var o in e.DataObjects ?? new DynamicObject[0])
                    {
                        Client.Write("label " + item.TemplateId + " " + string.Join(" ", e.Fields.Where(k => !ObjectUtils.IsNullOrEmptyOrWhiteSpace(o[k.Replace('.', '_')])).Select(k => k + "=" + ClientSession.Display(o[k.Replace('.', '_')]))));
                    }
                }
            }
            if (preview) return;
            var result = new AfterPrintEventArgs { Result = JsonConvert.SerializeObject(new { Items = jobs.Select(j => new { isSuccessfull = true }) }) };
            result.NoteIDPairs.AddRange(jobs.SelectMany(j => j.PrintJobItems).Select(i => new KeyValuePair<string, string>(i.BillId, i.TemplateId)));
            Fire(p => p.OnAfterPrint(result));
        }

        /// <summary>The form's print button: the selected rows of a list, or the bill, with the form's first template.</summary>
        private List<Kingdee.BOS.Core.NotePrint.PrintJob> DefaultPrintJob()
        {
            var ids = this is ListFormView list ? list.SelectedRowsInfo.Select(r => r.PrimaryKeyValue).ToList() : Model.DataObject == null || Convert.ToString(Model.GetPKValue()) == "0" ? new List<string>() : new List<string> { Convert.ToString(Model.GetPKValue()) };
            if (ids.Count == 0) return null;
            var template = Convert.ToString(Database.Scalar("SELECT MIN(FID) FROM T_META_NOTETEMPLATE WHERE FFORMID=@form", new[] { new SqlParam("@form", KDDbType.String, FormId) }));
            return new List<Kingdee.BOS.Core.NotePrint.PrintJob> { new Kingdee.BOS.Core.NotePrint.PrintJob { FormId = FormId, PrintJobItems = ids.Select(id => new Kingdee.BOS.Core.NotePrint.PrintJobItem(id, template)).ToList() } };
        }

        /// <summary>The data the platform gives a data source: the bill's head, or a row per entry row, by the template's fields.</summary>
        private static DynamicObject[] PrintRows(DynamicObject bill, Entity entity, DynamicObjectType type)
        {
            if (bill == null) return new DynamicObject[0];
            var rows = entity is HeadEntity ? new List<DynamicObject> { bill } : ((DynamicObjectCollection)bill[entity.EntryName]).ToList();
            return rows.Select(r =>
            {
                var o = new DynamicObject(type);
                o["FID"] = bill["Id"];
                o["FEntryID"] = r == bill ? null : r["Id"];
                foreach (var f in entity.Fields)
                {
                    var value = r[ShownProperty(f)];
                    o[f.Key] = value is DynamicObject d ? d["Number"] ?? d["Name"] ?? d["Id"] : value;
                    if (f is BaseDataField) o[f.Key + "_FNumber"] = (r[f.PropertyName] as DynamicObject)?["Number"];
                }
                return o;
            }).ToArray();
        }

        /// <summary>The lookup button of a field; when an id is chosen, a base-data field takes it. A field with a
        /// lookup filter opens its lookup list, and takes the row returned from it.</summary>
        public void F7(string fieldKey, int row, string id)
        {
            var e = new BeforeF7SelectEventArgs(fieldKey, row);
            if (!Fire(p => p.BeforeF7Select(e)) || e.Cancel) return;
            var filter = string.Join(" AND ", new[] { (BusinessInfo.GetField(fieldKey) as BaseDataField)?.Filter, e.ListFilterParameter.Filter }.Where(f => !string.IsNullOrWhiteSpace(f)).Select(f => f.Trim()));
            if (id != null) Model.SetItemValueByID(fieldKey, id, row);
            else if (BusinessInfo.GetField(fieldKey) is BaseDataField bf && filter.Length > 0)
            {
                var list = new ListShowParameter { FormId = bf.LookUpObject.FormId, IsLookUp = true };
                list.ListFilterParameter.Filter = filter;
                ShowForm(list, r => { if (r.ReturnData is ListSelectedRowCollection rows && rows.Count > 0) Model.SetItemValueByID(fieldKey, rows[0].PrimaryKeyValue, row); });
            }
        }

        /// <summary>The client control whose serial port the plug-in opened (its frames come as its DataReceived events).</summary>
        private string portControl;

        private void OnControlInvoked(Control control, string method, object[] args)
        {
            if (method == "DoCustomMethod" && args.Length > 0 && Equals(args[0], "OpenPort")) portControl = control.Key;
        }

        /// <summary>A frame read from the scale's serial port: the DataReceived event of the client control that opened
        /// the port, else the platform's PortDataReceived.</summary>
        public void PortData(string data)
        {
            if (portControl != null) RaiseCustomEvent(portControl, "DataReceived", false, data);
            else Fire(p => p.PortDataReceived(new KDSerialPortEventArgs(data)));
        }

        public void RaiseCustomEvent(string key, string eventName, bool fromServer = false, string eventArgs = null)
        {
            if (fromServer) Client.Write("client event " + key + " " + eventName);
            var e = new CustomEventsArgs(key, eventName, eventArgs);
            Fire(p => p.CustomEvents(e));
        }

        public virtual void ClickCell(string fieldKey, int row)
        {
            Model.Focus(BusinessInfo.GetField(fieldKey)?.Entity, row, fieldKey);
            var e = new EntryButtonCellClickEventArgs(fieldKey);
            Fire(p => p.EntryButtonCellClick(e));
        }

        protected virtual object[] OperationIds()
        {
            return Model.DataObject == null ? new object[0] : new[] { Model.DataObject["Id"] };
        }

        protected virtual DynamicObject[] OperationData()
        {
            return Model.DataObject == null ? new DynamicObject[0] : new[] { Model.DataObject };
        }

        /// <summary>Runs an operation: BeforeDoOperation, BeforeSave, the operation service plug-ins, the save, AfterDoOperation.</summary>
        public bool DoOperation(string code)
        {
            var op = new FormOperation(code);
            var result = new OperationResult();
            var before = new BeforeDoOperationEventArgs(op, OperationIds(), result);
            if (!Fire(p => p.BeforeDoOperation(before)) || before.Cancel) return false;
            bool save = code.Equals("Save", StringComparison.OrdinalIgnoreCase);
            if (save)
            {
                var e = new BeforeSaveEventArgs(OperationData());
                if (!Fire(p => (p as AbstractBillPlugIn)?.BeforeSave(e)) || e.Cancel) return false;
            }
            var data = OperationData();
            var form = BusinessInfo.GetForm();
            foreach (var name in form.Operations.TryGetValue(code, out var names) ? names : new List<string>())
            {
                // Only BeginOperationTransaction is called on each service plug-in. The platform's
                // other operation service events, such as OnPreparePropertys, OnAddValidators,
                // EndOperationTransaction and AfterExecuteOperationTransaction, never fire here,
                // and no validator runs, so the operation cannot fail validation.
                var service = (AbstractOperationServicePlugIn)Activator.CreateInstance(Type.GetType(name, true));
                service.Context = Context;
                if (!Client.Guard(() => service.BeginOperationTransaction(new BeginOperationTransactionArgs(data)))) return false;
            }
            if (code.Equals("Delete", StringComparison.OrdinalIgnoreCase))
            {
                // the standard Delete: the keys the plug-ins left
                foreach (var id in before.Ids ?? new object[0]) DataStore.Delete(BusinessInfo, id);
                Client.Write("deleted " + FormId + " " + string.Join(",", before.Ids ?? new object[0]));
                Refresh();
            }
            // the standard Forbid and Enable set the forbid status of the objects they run on
            bool forbid = code.Equals("Forbid", StringComparison.OrdinalIgnoreCase);
            if ((forbid || code.Equals("Enable", StringComparison.OrdinalIgnoreCase)) && before.Ids?.Length > 0 && BusinessInfo.Entrys[0].TableName != null)
            {
                DBUtils.Execute(Context, string.Format("UPDATE {0} SET FFORBIDSTATUS='{1}' WHERE {2} IN ({3})", BusinessInfo.Entrys[0].TableName, forbid ? "B" : "A",
                    BusinessInfo.Entrys[0].EntryPkFieldName, string.Join(",", before.Ids.Select(id => "'" + Convert.ToString(id).Replace("'", "''") + "'"))));
            }
            if (code.Equals("New", StringComparison.OrdinalIgnoreCase))
            {
                Model.CreateNewData();
                OpenParameter.Status = OperationStatus.ADDNEW;
                Fire(p => p.AfterCreateNewData(EventArgs.Empty));
                Fire(p => p.BeforeBindData(EventArgs.Empty));
                Fire(p => p.AfterBindData(EventArgs.Empty));
                Model.DataChanged = false;
            }
            if (save && form.Kind == "param")
            {
                SystemParameterServiceHelper.Save(Context, ParameterOrgId, 0, FormId, Model.DataObject);
                Client.Write("saved " + FormId + " for organisation " + ParameterOrgId);
            }
            else if (save)
            {
                foreach (var obj in data) { DataStore.Stamp(Context, BusinessInfo, obj); DataStore.Save(BusinessInfo, obj); }
                OpenParameter.Status = OperationStatus.EDIT;
                Model.DataChanged = false;
                Client.Write("saved " + FormId + " " + string.Join(",", data.Select(d => d["Id"])));
                Fire(p => (p as AbstractBillPlugIn)?.AfterSave(new AfterSaveEventArgs()));
            }
            var after = new AfterDoOperationEventArgs(op, result);
            Fire(p => p.AfterDoOperation(after));
            if (after.OperationResult != null && (after.OperationResult.IsShowMessage || after.OperationResult.OperateResult.Count > 0))
            {
                foreach (var r in after.OperationResult.OperateResult) Client.Write("result " + r.Name + ": " + r.Message);
            }
            // the form's close button is the Close operation; the print buttons print
            if (code.Equals("Close", StringComparison.OrdinalIgnoreCase)) Close();
            if (code.Equals("Print", StringComparison.OrdinalIgnoreCase) || code.Equals("PrintPreview", StringComparison.OrdinalIgnoreCase)) Print(code.Length > 5);
            return true;
        }

        /// <summary>
        /// The form is not opened here: it waits on the session's stack until OpenShown or Return
        /// takes it. The platform opens the form at once.
        /// </summary>
        public void ShowForm(DynamicFormShowParameter param, Action<FormResult> action = null)
        {
            var line = "showform " + param.FormId;
            if (param is BillShowParameter bill) line += " bill status=" + bill.Status + (bill.PKey == null ? "" : " pk=" + bill.PKey);
            if (param is ListShowParameter list) line += " list" + (list.IsLookUp ? " lookup" : "") + (string.IsNullOrEmpty(list.ListFilterParameter?.Filter) ? "" : " filter=" + list.ListFilterParameter.Filter);
            if (param.CustomParams.Count > 0) line += " params=" + JsonConvert.SerializeObject(param.CustomParams);
            Client.Write(line);
            Client.AddForm(param, action);
        }

        public void ShowMessage(string msg, MessageBoxOptions options = MessageBoxOptions.OK, Action<MessageBoxResult> action = null, string title = "", MessageBoxType type = MessageBoxType.Notice)
        {
            Client.Write("message: " + msg + (options == MessageBoxOptions.OK ? "" : " [" + options + "]"));
            if (action != null) Client.AddMessage(options, action);
        }

        public void ShowMessage(string msg, MessageBoxType type) { ShowMessage(msg, MessageBoxOptions.OK, null, "", type); }
        public void ShowMessage(string msg, MessageBoxOptions options, string title, MessageBoxType type) { ShowMessage(msg, options, null, title, type); }
        public void ShowWarnningMessage(string msg) { Client.Write("warning: " + msg); }
        public void ShowWarnningMessage(string msg, MessageBoxType type) { ShowWarnningMessage(msg); }
        /// <summary>
        /// The title, options and action are ignored. The warning is not pushed to the session's
        /// message stack, so Reply cannot answer it and the plug-in's callback is never called,
        /// unlike on the platform, which calls it when the user answers.
        /// </summary>
        public void ShowWarnningMessage(string msg, string title, MessageBoxOptions options = MessageBoxOptions.OK, Action<MessageBoxResult> action = null, MessageBoxType type = MessageBoxType.Notice) { ShowWarnningMessage(msg); }
        public void ShowErrMessage(string msg, string title = "", MessageBoxType type = MessageBoxType.Error) { Client.Write("error: " + msg); }

        public void ReturnToParentWindow(object returnData)
        {
            ReturnData = returnData;
            Client.Write("return " + JsonConvert.SerializeObject(returnData));
        }

        /// <summary>A null result (a plug-in's ReturnToParentWindow(null)) returns nothing and closes the form.</summary>
        public void ReturnToParentWindow(FormResult result)
        {
            if (result == null) Close();
            else ReturnToParentWindow(result.ReturnData);
        }

        public void AddAction(string actionName, object args) { Client.Write("action " + actionName + " " + JsonConvert.SerializeObject(args)); }

        public Control GetControl(string key) { return GetControl<Control>(key); }

        public T GetControl<T>(string key) where T : Control, new()
        {
            if (!controls.TryGetValue(key, out var control) || !(control is T)) controls[key] = control = new T { Key = key, Log = Client.Write, Invoked = OnControlInvoked };
            return (T)control;
        }

        /// <summary>A field's editor; an entry field's is the cell of the row (key[row]).</summary>
        public FieldEditor GetFieldEditor(string key, int row)
        {
            var field = BusinessInfo.GetField(key);
            if (!(field?.Entity is HeadEntity) && row >= 0) key += "[" + row + "]";
            return field is ComboField ? GetControl<ComboFieldEditor>(key) : GetControl<FieldEditor>(key);
        }

        /// <summary>
        /// The entity key is ignored, so a bar item and a main bar item with the same key are one
        /// shared control.
        /// </summary>
        public Control GetBarItem(string entityKey, string barItemKey) { return GetControl(barItemKey); }
        public bool InvokeFormOperation(string operationCode) { return DoOperation(operationCode); }
        public bool InvokeFormOperation(FormOperationEnum operation)
        {
            // Only Save is run. Any other operation is only written to the log and reports success
            // without running.
            if (operation == FormOperationEnum.Save) return DoOperation("Save");
            Client.Write("operation " + operation);
            return true;
        }
        /// <summary>
        /// Does nothing, so no field update service runs after a value changes.
        /// </summary>
        public void InvokeFieldUpdateService(string key, int row) { }
        public void SetItemValueByID(string key, object id, int row) { Model.SetItemValueByID(key, id, row); }

        public void DoubleClickRow(string entityKey, int row)
        {
            Model.Focus(BusinessInfo.GetEntity(entityKey), row);
            var e = new EntityRowClickEventArgs(entityKey, row);
            Fire(p => p.EntityRowDoubleClick(e));
        }
        public T GetFieldEditor<T>(string key, int row) where T : Control, new() { return GetControl<T>(key); }
        public IStyleManager StyleManager { get { return this; } }
        public void SetEnabled(string key, object controlKey, bool enabled) { GetControl(key).Enabled = enabled; }
        public Kingdee.BOS.Core.DependencyRules.IRuleContainer RuleContainer { get { return this; } }

        public void AddPluginRule(string entityKey, Kingdee.BOS.Core.DependencyRules.RaiseEventType raiseEventType, Action<DynamicObject, object> action, params string[] fieldKeys)
        {
            rules.Add(Tuple.Create(entityKey, raiseEventType, action, fieldKeys));
        }

        /// <summary>Runs the plug-in rules of an entity on a row: for DataChanged those that name the field.</summary>
        internal void RunRules(Entity entity, Kingdee.BOS.Core.DependencyRules.RaiseEventType type, DynamicObject row, string fieldKey = null)
        {
            foreach (var rule in rules.Where(r => r.Item2 == type && string.Equals(r.Item1, entity.Key, StringComparison.OrdinalIgnoreCase)
                && (fieldKey == null || r.Item4.Contains(fieldKey, StringComparer.OrdinalIgnoreCase))).ToList())
            {
                Client.Guard(() => rule.Item3(row, row));
            }
        }

        /// <summary>Reloads a saved bill from the database.</summary>
        public virtual void Refresh()
        {
            var pk = Convert.ToString(Model.GetPKValue());
            if (BusinessInfo.Entrys[0].TableName == null || pk == "" || pk == "0" || BusinessInfo.GetForm().Kind == "param") return;
            Model.DataObject = DataStore.Load(BusinessInfo, BusinessInfo.Entrys[0].EntryPkFieldName + "=@id", new SqlParam("@id", KDDbType.String, pk)).FirstOrDefault() ?? Model.DataObject;
        }
        /// <summary>
        /// These do nothing, because the session has no client display to refresh. Values only
        /// reach the log when they are set or when Show lists them.
        /// </summary>
        public void UpdateView() { }
        public void UpdateView(string key) { }
        public void UpdateView(string key, int row) { }
        public IDynamicFormView GetView(string pageId) { return pageId != null && Client.Views.TryGetValue(pageId, out var v) && !v.IsClosed ? v : null; }
        public Control GetMainBarItem(string barItemKey) { return GetControl(barItemKey); }
        public void ShowNotificationMessage(string msg) { Client.Write("notification: " + msg); }
        /// <summary>
        /// Does nothing; the other view gets no actions sent to its client.
        /// </summary>
        public void SendDynamicFormAction(IDynamicFormView view) { }
        public DynamicFormShowParameter ShowProcessForm(Action<FormResult> closed, bool showRate, string caption) { return ViewUtils.ShowProcessForm(this, closed, showRate, caption); }
        public void SetEnabled(Entity entity, object controlKey, bool enabled) { GetControl(entity.Key).Enabled = enabled; }
        public void SetFormTitle(LocaleValue title) { Client.Write("title " + title); }
        public void SetInnerTitle(LocaleValue title) { Client.Write("inner title " + title); }

        public void Close()
        {
            var e = new BeforeClosedEventArgs();
            if (!Fire(p => p.BeforeClosed(e)) || e.Cancel) return;
            IsClosed = true;
            Client.Write("closed " + FormId);
            if (ParentCallback != null) Client.Guard(() => ParentCallback(new FormResult(ReturnData)));
        }

        /// <summary>The property that shows a field's value: a lot's number, else the field's own.</summary>
        internal static string ShownProperty(Field f)
        {
            return f is LotField lot ? lot.TextPropertyName : f.PropertyName;
        }

        /// <summary>The model's values as lines: head fields, or the rows of an entry.</summary>
        public virtual IEnumerable<string> Show(string entityKey = null)
        {
            var entity = entityKey == null ? BusinessInfo.Entrys[0] : BusinessInfo.GetEntity(entityKey) ?? throw new ArgumentException("no entity " + entityKey);
            if (Model.DataObject == null) yield break;
            if (entity is HeadEntity)
            {
                foreach (var f in entity.Fields) yield return f.Key + " = " + ClientSession.Display(Model.DataObject[ShownProperty(f)]);
                yield break;
            }
            var rows = (DynamicObjectCollection)Model.DataObject[entity.EntryName];
            for (int i = 0; i < rows.Count; i++)
            {
                yield return entity.Key + "[" + i + "] " + string.Join(" ", entity.Fields.Select(f => f.Key + "=" + ClientSession.Display(rows[i][ShownProperty(f)])));
            }
        }
    }

    /// <summary>A list view: the rows of the form's head table, with the form's list plug-ins.</summary>
    public class ListFormView : FormView, IListView
    {
        private readonly string filter;

        internal ListFormView(ClientSession client, FormMetadata meta, DynamicFormOpenParameter param, string filter)
            : base(client, meta, param, meta.BusinessInfo.GetForm().ListPlugIns)
        {
            this.filter = string.IsNullOrWhiteSpace(filter) ? null : filter;
        }

        public List<DynamicObject> Data { get; private set; } = new List<DynamicObject>();
        public ListSelectedRowCollection SelectedRowsInfo { get; } = new ListSelectedRowCollection();
        public ListSelectedRow CurrentSelectedRowInfo { get; private set; }
        public ListSelectedRowCollection CurrentPageRowsInfo { get; } = new ListSelectedRowCollection();

        /// <summary>A list row: its key (KEY:ENTRYKEY for an entry row) and its data, which also holds the key under the key column's name.</summary>
        internal static ListSelectedRow RowOf(BusinessInfo info, DynamicObject obj, string key)
        {
            var entryKey = key.Contains(":") ? key.Substring(key.IndexOf(':') + 1) : null;
            key = entryKey == null ? key : key.Substring(0, key.IndexOf(':'));
            if (obj != null)
            {
                // a list's columns are also named by field key (a base-data field's id: KEY_Id, its object: KEY_Ref)
                var type = new DynamicObjectType { Name = obj.DynamicObjectType.Name };
                var columns = new DynamicObject(type);
                foreach (var p in obj.DynamicObjectType.Properties)
                {
                    type.Properties.Add(p);
                    columns[p.Name] = obj[p.Name];
                }
                columns["Id"] = obj["Id"];
                void Column(string name, object value)
                {
                    if (!type.Properties.Contains(name)) type.Properties.Add(new DynamicProperty { Name = name, PropertyType = typeof(object) });
                    columns[name] = value;
                }
                Column(info.Entrys[0].EntryPkFieldName, obj["Id"]);
                foreach (var f in info.Entrys[0].Fields)
                {
                    Column(f.Key, obj[f.PropertyName]);
                    if (!(f is BaseDataField || f is RelatedFlexGroupField)) continue;
                    Column(f.Key + "_Id", obj[f.PropertyName + "_Id"]);
                    Column(f.Key + "_Ref", obj[f.PropertyName]);
                }
                obj = columns;
            }
            return new ListSelectedRow
            {
                PrimaryKeyValue = key,
                EntryPrimaryKeyValue = entryKey,
                DataRow = new DynamicObjectDataRow(obj, info),
                BillNo = info.BillNoField == null || obj == null ? null : Convert.ToString(obj[info.BillNoField.PropertyName]),
                Selected = true
            };
        }

        internal override void Start()
        {
            Client.Write("opened " + FormId + " (list)");
            var init = new InitializeEventArgs(OpenParameter);
            Fire(p => p.OnInitialize(init));
            Refresh();
            Fire(p => p.OnLoad(EventArgs.Empty));
        }

        public override void Refresh()
        {
            var e = new FilterArgs { FilterString = filter };
            Fire(p => (p as AbstractListPlugIn)?.PrepareFilterParameter(e));
            Data = DataStore.Load(BusinessInfo, string.IsNullOrWhiteSpace(e.FilterString) ? null : e.FilterString);
            CurrentPageRowsInfo.Clear();
            SelectedRowsInfo.Clear();
            var entry = BusinessInfo.GetForm().ListEntity == null ? null : BusinessInfo.GetEntity(BusinessInfo.GetForm().ListEntity);
            var rowType = new DynamicObjectType();
            foreach (var f in entry == null ? new Field[0] : BusinessInfo.Entrys[0].Fields.Concat(entry.Fields))
            {
                rowType.Properties.Add(new DynamicProperty { Name = f.Key, PropertyType = typeof(object) });
                if (f is BaseDataField || f is RelatedFlexGroupField) rowType.Properties.Add(new DynamicProperty { Name = f.Key + "_Id", PropertyType = typeof(object) });
            }
            for (int i = 0; i < Data.Count; i++)
            {
                if (entry == null)
                {
                    var row = RowOf(BusinessInfo, Data[i], Convert.ToString(Data[i]["Id"]));
                    row.Selected = false;
                    CurrentPageRowsInfo.Add(row);
                    continue;
                }
                // a list of entry rows: each row's data holds the head's and the entry row's columns, named by field key
                foreach (var item in (DynamicObjectCollection)Data[i][entry.EntryName])
                {
                    var data = new DynamicObject(rowType);
                    data["Id"] = Data[i]["Id"];
                    foreach (var f in BusinessInfo.Entrys[0].Fields.Concat(entry.Fields))
                    {
                        var source = f.Entity == entry ? item : Data[i];
                        data[f.PropertyName] = data[f.Key] = source[ShownProperty(f)];
                        data[f.PropertyName + "_Id"] = data[f.Key + "_Id"] = source[f.PropertyName + "_Id"];
                    }
                    var row = RowOf(BusinessInfo, data, Data[i]["Id"] + ":" + item["Id"]);
                    row.EntryEntityKey = entry.Key;
                    row.Selected = false;
                    CurrentPageRowsInfo.Add(row);
                }
            }
            Fire(p => (p as AbstractListPlugIn)?.AfterGetData());
        }

        public void Select(params int[] rows)
        {
            SelectedRowsInfo.Clear();
            for (int i = 0; i < CurrentPageRowsInfo.Count; i++) CurrentPageRowsInfo[i].Selected = rows.Contains(i);
            SelectedRowsInfo.AddRange(rows.Select(r => CurrentPageRowsInfo[r]));
            CurrentSelectedRowInfo = SelectedRowsInfo.LastOrDefault();
            // the client's data collection of a lookup list: the rows chosen so far, by key
            var collected = Session.TryGetValue("Data_Collection", out var c) && c is Dictionary<string, ListSelectedRow> d ? d : new Dictionary<string, ListSelectedRow>();
            foreach (var row in SelectedRowsInfo) collected[row.PrimaryKeyValue + ":" + row.EntryPrimaryKeyValue] = row;
            Session["Data_Collection"] = collected;
            Session["returnData"] = new Dictionary<string, object> { { "ReturnData", collected } };
        }

        public void DoubleClick(int row)
        {
            Select(row);
            var e = new ListRowDoubleClickArgs();
            Fire(p => (p as AbstractListPlugIn)?.ListRowDoubleClick(e));
        }

        public override void ClickCell(string fieldKey, int row)
        {
            CurrentSelectedRowInfo = CurrentPageRowsInfo[row];
            base.ClickCell(fieldKey, row);
        }

        protected override object[] OperationIds() { return SelectedRowsInfo.Select(r => (object)r.PrimaryKeyValue).ToArray(); }

        protected override DynamicObject[] OperationData()
        {
            var ids = new HashSet<string>(SelectedRowsInfo.Select(r => r.PrimaryKeyValue));
            return Data.Where(d => ids.Contains(Convert.ToString(d["Id"]))).ToArray();
        }

        public override IEnumerable<string> Show(string entityKey = null)
        {
            var head = BusinessInfo.Entrys[0];
            if (BusinessInfo.GetForm().ListEntity != null)
            {
                var fields = head.Fields.Concat(BusinessInfo.GetEntity(BusinessInfo.GetForm().ListEntity).Fields).ToList();
                for (int i = 0; i < CurrentPageRowsInfo.Count; i++)
                {
                    var r = CurrentPageRowsInfo[i];
                    yield return "row " + i + ": Id=" + r.PrimaryKeyValue + ":" + r.EntryPrimaryKeyValue + " " + string.Join(" ", fields.Select(f => f.Key + "=" + ClientSession.Display(r.DataRow[f.Key])));
                }
                yield break;
            }
            for (int i = 0; i < Data.Count; i++)
            {
                yield return "row " + i + ": Id=" + Data[i]["Id"] + " " + string.Join(" ", head.Fields.Select(f => f.Key + "=" + ClientSession.Display(Data[i][ShownProperty(f)])));
            }
        }
    }

    /// <summary>The data of a view: the head object with its entries; SetValue fires DataChanged on the plug-ins.</summary>
    public class FormModel : IDynamicFormModel, Kingdee.BOS.Core.Report.ISysReportModel
    {
        /// <summary>A report's rows.</summary>
        public System.Data.DataTable DataSource { get; internal set; }

        private readonly FormView view;

        internal FormModel(FormView view) { this.view = view; }

        private bool initializing;
        private readonly Dictionary<string, int> currentRows = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public BusinessInfo BusinessInfo { get { return view.BusinessInfo; } }
        public DynamicObject DataObject { get; internal set; }
        public DynamicFormOpenParameter OpenParameter { get { return view.OpenParameter; } }
        public bool DataChanged { get; set; }
        public object GetPKValue() { return DataObject?["Id"]; }

        /// <summary>Gives an entry row the focus.</summary>
        internal void Focus(Entity entity, int row, string fieldKey = null)
        {
            if (entity is EntryEntity) currentRows[entity.Key] = Math.Max(row, 0);
            if (entity is EntryEntity && fieldKey != null) currentFields[entity.Key] = fieldKey;
        }

        private readonly Dictionary<string, string> currentFields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string GetEntryCurrentFieldKey(string entityKey) { return currentFields.TryGetValue(entityKey, out var key) ? key : ""; }
        public BusinessInfo BillBusinessInfo { get { return BusinessInfo; } }
        public void Save() { view.DoOperation("Save"); }
        /// <summary>
        /// The operate option is ignored; the save runs just as Save() does.
        /// </summary>
        public void Save(Kingdee.BOS.Orm.OperateOption option) { Save(); }

        public int GetEntryCurrentRowIndex(string entityKey) { return currentRows.TryGetValue(entityKey, out var row) ? row : 0; }

        public void BeginIniti() { initializing = true; }
        public void EndIniti() { initializing = false; }

        public void Load(object pk)
        {
            DataObject = DataStore.Load(BusinessInfo, BusinessInfo.Entrys[0].EntryPkFieldName + "=@id", new SqlParam("@id", KDDbType.String, pk)).FirstOrDefault() ?? DataObject;
        }

        public void CreateNewData()
        {
            var head = BusinessInfo.Entrys[0];
            DataObject = new DynamicObject(head.DynamicObjectType);
            DataObject["Id"] = 0L;
            foreach (var f in head.Fields) DataStore.SetFieldValue(DataObject, f, null);
            foreach (var entry in BusinessInfo.Entrys.Where(e => e.NewRows > 0))
            {
                for (int i = 0; i < entry.NewRows; i++)
                {
                    var row = new DynamicObject(entry.DynamicObjectType);
                    row["Id"] = 0L;
                    row["Seq"] = i + 1;
                    foreach (var f in entry.Fields) DataStore.SetFieldValue(row, f, null);
                    ((DynamicObjectCollection)DataObject[entry.EntryName]).Add(row);
                }
            }
        }

        private Field FieldOf(string key)
        {
            return BusinessInfo.GetField(key) ?? throw new ArgumentException("no field " + key + " in " + BusinessInfo.GetForm().Id);
        }

        private DynamicObject Target(Field field, int row)
        {
            if (DataObject == null) return null;
            if (field.Entity is HeadEntity) return DataObject;
            var rows = Rows(field.Entity);
            row = row < 0 ? 0 : row;
            return row < rows.Count ? rows[row] : null;
        }

        /// <summary>A field's value; a key that is no field reads the head's property of that name (e.g. "FStock_Id").</summary>
        public object GetValue(string key, int row = -1)
        {
            var field = BusinessInfo.GetField(key);
            return field == null ? DataObject?[key] : GetValue(field, row);
        }

        public object GetValue(Field field, int row = -1)
        {
            return field == null ? null : Target(field, row)?[field.PropertyName];
        }

        /// <summary>Sets a value as the user does: BeforeUpdateValue may cancel it, then DataChanged and the plug-in rules run.</summary>
        public void SetValue(string key, object value, int row = -1)
        {
            var field = FieldOf(key);
            var target = Target(field, row);
            if (target == null) return;
            var idName = field is LotField lot ? lot.TextPropertyName : field is BaseDataField || field is RelatedFlexGroupField ? field.PropertyName + "_Id" : field.PropertyName;
            if (!initializing)
            {
                var before = new BeforeUpdateValueEventArgs { Key = field.Key, Value = value, Row = row };
                if (!view.Fire(p => p.BeforeUpdateValue(before)) || before.Cancel) return;
            }
            var old = target[idName];
            DataStore.SetFieldValue(target, field, value);
            var now = target[idName];
            // an empty text is no value: "" over null is no change
            if (Equals(old, now) || (old ?? "").Equals("") && (now ?? "").Equals("") || initializing) return;
            Focus(field.Entity, row);
            DataChanged = true;
            view.Client.Write("changed " + key + (field.Entity is HeadEntity ? "" : "[" + Math.Max(row, 0) + "]") + " = " + ClientSession.Display(target[FormView.ShownProperty(field)]));
            var e = new DataChangedEventArgs { Field = field, OldValue = old, NewValue = now, Row = Math.Max(row, 0) };
            view.Fire(p => p.DataChanged(e));
            if (field.Entity.AutoNewRow && Math.Max(row, 0) == GetEntryRowCount(field.Entity.Key) - 1) CreateNewEntryRow(field.Entity, -1);
            view.RunRules(field.Entity, Kingdee.BOS.Core.DependencyRules.RaiseEventType.DataChanged, target, field.Key);
        }

        public void SetItemValueByID(string key, object id, int row = -1) { SetValue(key, id, row); }

        public bool TryGetEntryCurrentRow(string entityKey, out DynamicObject row, out int rowIndex)
        {
            rowIndex = GetEntryCurrentRowIndex(entityKey);
            var rows = Rows(entityKey);
            row = rowIndex < rows.Count ? rows[rowIndex] : null;
            return row != null;
        }

        /// <summary>Sets a base-data field by number, among the objects that BeforeSetItemValueByNumber's filter leaves.</summary>
        public void SetItemValueByNumber(string key, string number, int row)
        {
            var field = FieldOf(key) as BaseDataField ?? throw new ArgumentException(key + " is not a base-data field");
            var e = new BeforeSetItemValueByNumberArgs { BaseDataFieldKey = field.Key, Row = row };
            if (!view.Fire(p => p.BeforeSetItemValueByNumber(e))) return;
            SetValue(key, DataStore.LoadReference(field.LookUpObject.FormId, 0, number, e.Filter) ?? throw new ArgumentException("no " + field.LookUpObject.FormId + " numbered " + number), row);
        }

        private DynamicObjectCollection Rows(string entityKey)
        {
            var entity = BusinessInfo.GetEntity(entityKey) ?? throw new ArgumentException("no entity " + entityKey);
            return Rows(entity);
        }

        /// <summary>An entry's rows; a sub-entry's are those of its parent's current row.</summary>
        private DynamicObjectCollection Rows(Entity entity)
        {
            if (!(entity is SubEntryEntity sub)) return (DynamicObjectCollection)DataObject[entity.EntryName];
            var parents = Rows(sub.ParentEntity);
            var current = GetEntryCurrentRowIndex(sub.ParentEntity.Key);
            return current < parents.Count ? (DynamicObjectCollection)parents[current][entity.EntryName] : new DynamicObjectCollection();
        }

        public void SetEntryCurrentRowIndex(string entityKey, int row) { Focus(BusinessInfo.GetEntity(entityKey), row); }

        public void CreateNewEntryRow(DynamicObject parentRow, Entity entity, int index)
        {
            var parents = Rows(((SubEntryEntity)entity).ParentEntity);
            SetEntryCurrentRowIndex(((SubEntryEntity)entity).ParentEntity.Key, parents.IndexOf(parentRow));
            CreateNewEntryRow(entity, index);
        }

        public int GetEntryRowCount(string entityKey) { return Rows(entityKey).Count; }
        public object GetEntryPKValue(string entityKey, int row) { return Rows(entityKey)[row]["Id"]; }

        /// <summary>
        /// isCopyLinkEntry is ignored. The copy takes every property of the source row except its
        /// Id, which is reset to 0.
        /// </summary>
        public void CopyEntryRow(string entityKey, int row, int newRow, bool isCopyLinkEntry)
        {
            var entity = BusinessInfo.GetEntity(entityKey);
            var copy = new DynamicObject(entity.DynamicObjectType);
            foreach (var p in entity.DynamicObjectType.Properties) copy[p.Name] = Rows(entityKey)[row][p.Name];
            copy["Id"] = 0L;
            CreateNewEntryRow(entity, newRow, copy);
            view.Client.Write("copied row " + entityKey + "[" + row + "] to [" + GetEntryCurrentRowIndex(entityKey) + "]");
        }

        public void CreateNewEntryRow(string entityKey) { CreateNewEntryRow(BusinessInfo.GetEntity(entityKey), -1); }

        /// <summary>Adds a row at the index (at the end when out of range), then fires AfterCreateNewEntryRow.</summary>
        public void CreateNewEntryRow(Entity entity, int index) { CreateNewEntryRow(entity, index, null); }

        public void CreateNewEntryRow(Entity entity, int index, DynamicObject row)
        {
            var rows = Rows(entity.Key);
            var before = new BeforeCreateNewEntryEventArgs(entity);
            if (!view.Fire(p => p.BeforeCreateNewEntryRow(before)) || before.Cancel) return;
            if (row == null)
            {
                row = new DynamicObject(entity.DynamicObjectType);
                row["Id"] = 0L;
                foreach (var f in entity.Fields) DataStore.SetFieldValue(row, f, null);
            }
            index = index < 0 || index > rows.Count ? rows.Count : index;
            rows.Insert(index, row);
            for (int i = 0; i < rows.Count; i++) rows[i]["Seq"] = i + 1;
            Focus(entity, index);
            view.RunRules(entity, Kingdee.BOS.Core.DependencyRules.RaiseEventType.ItemAdded, row);
            var e = new CreateNewEntryEventArgs(entity, index);
            view.Fire(p => p.AfterCreateNewEntryRow(e));
        }

        /// <summary>Adds rows at the end; the first of them gets the focus.</summary>
        public void BatchCreateNewEntryRow(string entityKey, int count)
        {
            int first = Rows(entityKey).Count;
            for (int i = 0; i < count; i++) CreateNewEntryRow(entityKey);
            if (count > 0) currentRows[entityKey] = first;
        }

        public void ClearNoDataRow()
        {
            foreach (var entity in BusinessInfo.Entrys.OfType<EntryEntity>())
            {
                var rows = Rows(entity.Key);
                foreach (var row in rows.Where(r => entity.Fields.All(f => ObjectUtils.IsNullOrEmpty(r[f.PropertyName]) || Equals(r[f.PropertyName], f.DefaultValue))).ToList()) rows.Remove(row);
            }
        }

        public void DeleteEntryData(string entityKey) { Rows(entityKey).Clear(); }

        public bool DeleteEntryRow(string entityKey, int row)
        {
            var rows = Rows(entityKey);
            if (row < 0 || row >= rows.Count) return false;
            var data = rows[row];
            rows.RemoveAt(row);
            for (int i = 0; i < rows.Count; i++) rows[i]["Seq"] = i + 1;
            view.Client.Write("deleted row " + entityKey + "[" + row + "]");
            var e = new AfterDeleteRowEventArgs(entityKey, row, data);
            view.Fire(p => p.AfterDeleteRow(e));
            return true;
        }

        public Context Context { get { return view.Context; } }
        public void InsertEntryRow(string entityKey, int row) { CreateNewEntryRow(BusinessInfo.GetEntity(entityKey), row); }
        public int GetRowIndex(Entity entity, DynamicObject row) { return Rows(entity.Key).IndexOf(row); }

        public DynamicObjectCollection GetEntityDataObject(Entity entity)
        {
            return entity is HeadEntity ? null : (DynamicObjectCollection)DataObject[entity.EntryName];
        }

        public DynamicObject GetEntityDataObject(Entity entity, int row)
        {
            return entity is HeadEntity ? DataObject : Target(entity.Fields.First(), row);
        }
    }
}
