// Stand-in of the K3 Cloud platform: the form API that plug-ins see (views, models, show parameters, results).
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core.DynamicForm
{
    /// <summary>The client serial control's port settings (the scale's port).</summary>
    public class KDSerialPortConfig
    {
        public string PortName { get; set; }
        public int Rate { get; set; }
        public int Bits { get; set; }
        public int Parity { get; set; }
        public int StopBits { get; set; }
        public int Timeout { get; set; }
        public string EncodingName { get; set; }
        /// <summary>The frame's end characters, or the scale's frame configuration.</summary>
        public string RecDataEndingChars { get; set; }
    }

    /// <summary>Data the client read from the serial port.</summary>
    public class KDSerialPortEventArgs : EventArgs
    {
        public KDSerialPortEventArgs(object value) { Value = value; }
        public object Value { get; private set; }
    }

    public enum ShowType { Default, MainNewTabPage, InContainer, Modal, NewTabPage, BillHistory, Floating }
    public enum MessageBoxOptions { OK, YesNo, OKCancel }
    public enum MessageBoxResult { Yes, No, OK, Cancel }
    public enum MessageBoxType { Notice, Error, Advise }

    public enum OpenType { Default }

    /// <summary>The platform's standard form operations.</summary>
    public enum FormOperationEnum { Refresh, Save }

    public class OpenStyle
    {
        public ShowType ShowType { get; set; }
        public OpenType OpenType { get; set; }
        public string TagetKey { get; set; }
    }

    public class DynamicFormShowParameter
    {
        public string FormId { get; set; }
        public string PageId { get; set; }
        public string ParentPageId { get; set; }
        public string LayoutId { get; set; }
        public bool MultiSelect { get; set; }
        public bool Resizable { get; set; }
        public string Caption { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public OpenStyle OpenStyle { get; } = new OpenStyle();
        public Dictionary<string, string> CustomParams { get; } = new Dictionary<string, string>();
        public Dictionary<string, object> CustomComplexParams { get; } = new Dictionary<string, object>();
    }

    /// <summary>What a form was opened with.</summary>
    public class DynamicFormOpenParameter
    {
        public string FormId { get; set; }
        public string PageId { get; set; }
        public OperationStatus Status { get; set; }
        public object PkValue { get; set; }
        /// <summary>The sub-system the form was opened from.</summary>
        public string SubSystemId { get; set; }
        public Dictionary<string, object> CustomParams { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public object GetCustomParameter(string key) { return CustomParams.TryGetValue(key, out var v) ? v : null; }
        public void SetCustomParameter(string key, object value) { CustomParams[key] = value; }
    }

    public class FormResult
    {
        public FormResult(object returnData) { ReturnData = returnData; }
        public object ReturnData { get; set; }
    }

    public enum MessageType { Normal, Info, Warning }

    /// <summary>One row of an operation's result.</summary>
    public class OperateResult
    {
        public int RowIndex { get; set; }
        public object PKValue { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        public string Message { get; set; }
        public bool SuccessStatus { get; set; }
        public MessageType MessageType { get; set; }
    }

    public class OperateResultCollection : List<OperateResult> { }

    public interface IOperationResult
    {
        OperateResultCollection OperateResult { get; }
        bool IsSuccess { get; set; }
        /// <summary>The platform shows the rows of OperateResult after the operation.</summary>
        bool IsShowMessage { get; set; }
        /// <summary>Adds the validation errors to OperateResult (the stand-in's operations report theirs there already).</summary>
        void MergeValidateErrors();
    }

    public class OperationResult : IOperationResult
    {
        public OperateResultCollection OperateResult { get; } = new OperateResultCollection();
        public bool IsSuccess { get; set; } = true;
        public bool IsShowMessage { get; set; }
        public void MergeValidateErrors() { }
    }

    /// <summary>A view's value service: sets a field by id as the client does.</summary>
    public interface IDynamicFormViewService
    {
        void SetItemValueByID(string key, object id, int row);
    }

    public interface IDynamicFormModel
    {
        BusinessInfo BusinessInfo { get; }
        BusinessInfo BillBusinessInfo { get; }
        DynamicObject DataObject { get; }
        /// <summary>Saves the bill as its Save operation does.</summary>
        void Save();
        void Save(Kingdee.BOS.Orm.OperateOption option);
        /// <summary>The field of the entry that has the focus.</summary>
        string GetEntryCurrentFieldKey(string entityKey);
        DynamicFormOpenParameter OpenParameter { get; }
        Context Context { get; }
        /// <summary>Whether the data changed since it was saved (the plug-ins reset it).</summary>
        bool DataChanged { get; set; }
        object GetPKValue();
        object GetValue(string key, int row = -1);
        object GetValue(Field field, int row = -1);
        void SetValue(string key, object value, int row = -1);
        void SetItemValueByID(string key, object id, int row = -1);
        /// <summary>The focused row of an entry and its index; false when the entry has none.</summary>
        bool TryGetEntryCurrentRow(string entityKey, out DynamicObject row, out int rowIndex);
        void SetItemValueByNumber(string key, string number, int row);
        int GetEntryRowCount(string entityKey);
        void CreateNewEntryRow(string entityKey);
        void CreateNewEntryRow(Entity entity, int row);
        /// <summary>Adds the row's data at the index.</summary>
        void CreateNewEntryRow(Entity entity, int row, DynamicObject data);
        /// <summary>Loads the saved object of the key into the model.</summary>
        void Load(object pk);
        void CreateNewData();
        /// <summary>Copies a row's values to a new row at the index.</summary>
        void CopyEntryRow(string entityKey, int row, int newRow, bool isCopyLinkEntry);
        object GetEntryPKValue(string entityKey, int row);
        void InsertEntryRow(string entityKey, int row);
        int GetRowIndex(Entity entity, DynamicObject row);
        void BatchCreateNewEntryRow(string entityKey, int count);
        /// <summary>The row of the entry that has the focus.</summary>
        int GetEntryCurrentRowIndex(string entityKey);
        void SetEntryCurrentRowIndex(string entityKey, int row);
        /// <summary>Adds a row at the index to a sub-entry of the parent row.</summary>
        void CreateNewEntryRow(DynamicObject parentRow, Entity entity, int row);
        /// <summary>Removes the entry rows that hold no value.</summary>
        void ClearNoDataRow();
        void DeleteEntryData(string entityKey);
        /// <summary>Between BeginIniti and EndIniti values are set without DataChanged.</summary>
        void BeginIniti();
        void EndIniti();
        bool DeleteEntryRow(string entityKey, int row);
        DynamicObjectCollection GetEntityDataObject(Entity entity);
        DynamicObject GetEntityDataObject(Entity entity, int row);
    }

    public interface IStyleManager
    {
        void SetEnabled(string key, object controlKey, bool enabled);
        void SetEnabled(Entity entity, object controlKey, bool enabled);
    }

    public interface IDynamicFormView
    {
        string PageId { get; }
        Context Context { get; }
        IDynamicFormModel Model { get; }
        BusinessInfo BusinessInfo { get; }
        BusinessInfo BillBusinessInfo { get; }
        DynamicFormOpenParameter OpenParameter { get; }
        Dictionary<string, object> Session { get; }
        void ShowForm(DynamicFormShowParameter param, Action<FormResult> action = null);
        void ShowMessage(string msg, MessageBoxOptions options = MessageBoxOptions.OK, Action<MessageBoxResult> action = null, string title = "", MessageBoxType type = MessageBoxType.Notice);
        void ShowMessage(string msg, MessageBoxType type);
        void ShowMessage(string msg, MessageBoxOptions options, string title, MessageBoxType type);
        void ShowErrMessage(string msg, string title = "", MessageBoxType type = MessageBoxType.Error);
        void ReturnToParentWindow(object returnData);
        void ReturnToParentWindow(FormResult result);
        void AddAction(string actionName, object args);
        Control GetControl(string key);
        T GetControl<T>(string key) where T : Control, new();
        /// <summary>A field's editor; a combo field's is a ComboFieldEditor.</summary>
        FieldEditor GetFieldEditor(string key, int row);
        /// <summary>An item of an entry's toolbar.</summary>
        Control GetBarItem(string entityKey, string barItemKey);
        /// <summary>Runs an operation of the form as its button does.</summary>
        bool InvokeFormOperation(string operationCode);
        bool InvokeFormOperation(FormOperationEnum operation);
        /// <summary>Runs the value-update rules the metadata sets on a field.</summary>
        void InvokeFieldUpdateService(string key, int row);
        T GetFieldEditor<T>(string key, int row) where T : Control, new();
        IStyleManager StyleManager { get; }
        Kingdee.BOS.Core.DependencyRules.IRuleContainer RuleContainer { get; }
        void ShowWarnningMessage(string msg);
        void ShowWarnningMessage(string msg, MessageBoxType type);
        void ShowWarnningMessage(string msg, string title, MessageBoxOptions options = MessageBoxOptions.OK, Action<MessageBoxResult> action = null, MessageBoxType type = MessageBoxType.Notice);
        void Refresh();
        void UpdateView();
        void UpdateView(string key);
        void UpdateView(string key, int row);
        /// <summary>A form this client has open, by its page id (null when none).</summary>
        IDynamicFormView GetView(string pageId);
        /// <summary>An item of the form's main toolbar.</summary>
        Control GetMainBarItem(string barItemKey);
        void ShowNotificationMessage(string msg);
        /// <summary>Sends what another form did to the client.</summary>
        void SendDynamicFormAction(IDynamicFormView view);
        /// <summary>Shows a progress form while a task runs (ViewUtils.ShowProcessForm).</summary>
        DynamicFormShowParameter ShowProcessForm(Action<FormResult> closed, bool showRate, string caption);
        void SetFormTitle(LocaleValue title);
        void SetInnerTitle(LocaleValue title);
        void Close();
    }
}

namespace Kingdee.BOS.Core.DynamicForm.Operation
{
    using Kingdee.BOS.Core.Metadata.FormElement;

    public interface IOperation
    {
        FormOperation FormOperation { get; }
    }
}

namespace Kingdee.BOS.Core.Metadata.FormElement
{
    public class FormOperation : Kingdee.BOS.Core.DynamicForm.Operation.IOperation
    {
        public const long Operation_Print = 1, Operation_PrintPreview = 2, Operation_PatchSelectedPrint = 3, Operation_PatchSelectedPrintPreview = 4,
            Operation_PatchAllPrint = 5, Operation_PatchAllPrintPreview = 6;
        private static readonly string[] printCodes = { "Print", "PrintPreview", "PatchSelectedPrint", "PatchSelectedPrintPreview", "PatchAllPrint", "PatchAllPrintPreview" };

        public FormOperation(string operation) { Operation = operation; }
        /// <summary>The platform's id of a standard operation (the print operations); 0 for others.</summary>
        public long OperationId { get { return Array.FindIndex(printCodes, c => c.Equals(Operation, StringComparison.OrdinalIgnoreCase)) + 1; } }
        public override string ToString() { return Operation; }
        /// <summary>The operation code (Save, Delete, ArchiveList, ...).</summary>
        public string Operation { get; private set; }
        public string Id { get { return Operation; } }
        FormOperation Kingdee.BOS.Core.DynamicForm.Operation.IOperation.FormOperation { get { return this; } }
    }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel
{
    /// <summary>A control of the view; what the plug-in sets is written to the view's log.</summary>
    public class Control
    {
        private string text;
        private bool enabled = true;
        internal Action<string> Log { get; set; }
        public string Key { get; internal set; }
        public string Text
        {
            get { return text; }
            set { text = value; Log?.Invoke("text " + Key + " = " + value); }
        }

        public void SetFocus() { }

        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; Log?.Invoke("enabled " + Key + " = " + (value ? "true" : "false")); }
        }

        public bool Visible
        {
            get { return visible; }
            set { visible = value; Log?.Invoke("visible " + Key + " = " + (value ? "true" : "false")); }
        }
        private bool visible = true;

        /// <summary>Sets a property of a custom client control.</summary>
        public void SetCustomPropertyValue(string name, object value) { Log?.Invoke("control " + Key + "." + name + " = " + Newtonsoft.Json.JsonConvert.SerializeObject(value)); }

        /// <summary>Calls a method of the client control.</summary>
        public void InvokeControlMethod(string method, params object[] args)
        {
            Log?.Invoke("invoke " + Key + " " + method + " " + Newtonsoft.Json.JsonConvert.SerializeObject(args));
            Invoked?.Invoke(this, method, args);
        }

        internal Action<Control, string, object[]> Invoked { get; set; }
    }

    public interface IFieldEditor
    {
        bool Enabled { get; set; }
    }

    public class FieldEditor : Control, IFieldEditor { }

    public class EntryGrid : Control
    {
        /// <summary>The rows the user selected (the host's selectrows command).</summary>
        public int[] SelectedRows { get; set; } = new int[0];
        public int[] GetSelectedRows() { return SelectedRows; }
        public void SetForecolor(string fieldKey, string color, int row) { Log?.Invoke("forecolor " + fieldKey + "[" + row + "] = " + color); }
        public void SetFocusRowIndex(int row) { Log?.Invoke("focus " + Key + "[" + row + "]"); }
    }

    public class TabControl : Control
    {
        public int SelectedIndex { get; set; }
    }

    /// <summary>A combo box; its items are written to the view's log.</summary>
    public class ComboFieldEditor : FieldEditor
    {
        public void SetValue(object value) { Log?.Invoke("value " + Key + " = " + value); }

        public void SetComboItems(List<Kingdee.BOS.Core.Metadata.EnumItem> items)
        {
            Log?.Invoke("combo " + Key + " = [" + string.Join(", ", (items ?? new List<Kingdee.BOS.Core.Metadata.EnumItem>()).ConvertAll(i => i.Value + " " + i.Caption)) + "]");
        }
    }
}

namespace Kingdee.BOS.Core.Bill
{
    using Kingdee.BOS.Core.DynamicForm;

    public interface IBillView : IDynamicFormView { }

    public class BillShowParameter : DynamicFormShowParameter
    {
        public string PKey { get; set; }
        public string ParentId { get; set; }
        public OperationStatus Status { get; set; }
    }
}

namespace Kingdee.BOS.Core.CommonFilter
{
    public interface IRegularFilterParameter
    {
        string Filter { get; set; }
    }

    public class ListRegularFilterParameter : IRegularFilterParameter
    {
        public string Filter { get; set; }
        public string OrderBy { get; set; }
        /// <summary>The columns the list shows.</summary>
        public List<string> SelectFields { get; set; }
    }

    public class FilterField
    {
        public Kingdee.BOS.Core.Metadata.PreInsertData.DataType.SqlStorageType FieldType { get; set; }
    }

    public class FilterRow
    {
        public FilterField FilterField { get; set; }
    }

    public class FilterObject
    {
        public List<FilterRow> FilterRows { get; } = new List<FilterRow>();
    }
}

namespace Kingdee.BOS.Core.List
{
    using Kingdee.BOS.Core.DynamicForm;

    /// <summary>The data of a selected list row.</summary>
    /// <summary>A list row's data; its columns are named by field key (a base-data field's id: KEY_Id).</summary>
    public class DynamicObjectDataRow
    {
        private readonly BusinessInfo info;

        public DynamicObjectDataRow(Kingdee.BOS.Orm.DataEntity.DynamicObject obj, BusinessInfo info = null) { DynamicObject = obj; this.info = info; }
        public Kingdee.BOS.Orm.DataEntity.DynamicObject DynamicObject { get; private set; }

        private string Property(string column)
        {
            bool id = column.EndsWith("_Id", StringComparison.OrdinalIgnoreCase);
            var field = info?.GetField(id ? column.Substring(0, column.Length - 3) : column);
            return field == null ? column : field.PropertyName + (id ? "_Id" : "");
        }

        public object this[string column] { get { return DynamicObject?[Property(column)]; } }
        public bool ColumnContains(string column) { return DynamicObject != null && DynamicObject.DynamicObjectType.Properties.Contains(Property(column)); }
    }

    public class ListSelectedRow
    {
        public string PrimaryKeyValue { get; set; }
        /// <summary>The key of the entry row (a list of entry rows).</summary>
        public string EntryPrimaryKeyValue { get; set; }
        public DynamicObjectDataRow DataRow { get; set; }
        /// <summary>The entry the row key belongs to.</summary>
        public string EntryEntityKey { get; set; }
        public Dictionary<string, string> FieldValues { get; } = new Dictionary<string, string>();
        public string BillNo { get; set; }
        public bool Selected { get; set; }
    }

    public class ListSelectedRowCollection : List<ListSelectedRow> { }

    public interface IListView : IDynamicFormView
    {
        ListSelectedRowCollection SelectedRowsInfo { get; }
        ListSelectedRow CurrentSelectedRowInfo { get; }
        ListSelectedRowCollection CurrentPageRowsInfo { get; }
    }

    public class ListSelBillShowParameter : ListShowParameter { }

    public class ListShowParameter : DynamicFormShowParameter
    {
        public bool IsLookUp { get; set; }
        public int ListType { get; set; }
        public bool IsShowUsed { get; set; }
        public bool IsShowApproved { get; set; }
        public bool IsShowFilter { get; set; } = true;
        public bool IsIsolationOrg { get; set; }
        public long UseOrgId { get; set; }
        public ListRegularFilterParameter ListFilterParameter { get; set; } = new ListRegularFilterParameter();
    }
}

namespace Kingdee.BOS.Core.DependencyRules
{
    using Kingdee.BOS.Orm.DataEntity;

    public enum RaiseEventType { DataChanged, ItemAdded }

    /// <summary>Rules a plug-in adds: run on a row when one of the fields changes (DataChanged) or when a row is added (ItemAdded).</summary>
    public interface IRuleContainer
    {
        void AddPluginRule(string entityKey, RaiseEventType raiseEventType, Action<DynamicObject, object> action, params string[] fieldKeys);
    }
}

namespace Kingdee.BOS.Core.Report
{
    /// <summary>What a report is opened with.</summary>
    public class SysReportShowParameter : Kingdee.BOS.Core.DynamicForm.DynamicFormShowParameter
    {
        public bool IsShowFilter { get; set; } = true;
        /// <summary>The opener's filter, handed to the service as CustomParams["OpenParameter"]["sysreportfilterparameter"].</summary>
        public Kingdee.BOS.Core.CommonFilter.ListRegularFilterParameter ReportFilterParameter { get; } = new Kingdee.BOS.Core.CommonFilter.ListRegularFilterParameter { Filter = "" };
    }
}

namespace Kingdee.BOS.Core.Interaction
{
    public class InteractionContext
    {
        public string SimpleMessage { get; set; }
    }

    /// <summary>An operation result that waits for the user's answer.</summary>
    public interface IInteractionResult
    {
        InteractionContext InteractionContext { get; }
    }
}
