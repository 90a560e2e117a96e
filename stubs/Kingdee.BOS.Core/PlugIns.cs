// Stand-in of the K3 Cloud platform: plug-in base classes and their event arguments.
using System;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core.DynamicForm.PlugIn.Args
{
    public class AfterSaveEventArgs : EventArgs { }

    /// <summary>The print service asks the plug-in for the rows of one data source of a label.</summary>
    public class PreparePrintDataEventArgs : EventArgs
    {
        public string DataSourceId { get; set; }
        public string[] BillIds { get; set; }
        /// <summary>The template's field names of this data source.</summary>
        public System.Collections.Generic.List<string> Fields { get; set; }
        public Kingdee.BOS.Orm.Metadata.DataEntity.DynamicObjectType DynamicObjectType { get; set; }
        public DynamicObject[] DataObjects { get; set; }
    }

    /// <summary>After a client print job: the client's result (JSON).</summary>
    public class AfterPrintEventArgs : EventArgs
    {
        public string Result { get; set; }
        /// <summary>The printed bills and their templates.</summary>
        public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> NoteIDPairs { get; set; } = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
    }

    public class InitializeEventArgs : EventArgs
    {
        public InitializeEventArgs(DynamicFormOpenParameter paramter) { Paramter = paramter; }
        public DynamicFormOpenParameter Paramter { get; private set; }
    }

    public class BeforeClosedEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    /// <summary>After an entry row is deleted: the entity, the row's index and its data.</summary>
    public class AfterDeleteRowEventArgs : EventArgs
    {
        public AfterDeleteRowEventArgs(string entityKey, int row, DynamicObject dataEntity) { EntityKey = entityKey; Row = row; DataEntity = dataEntity; }
        public string EntityKey { get; private set; }
        public int Row { get; private set; }
        public DynamicObject DataEntity { get; private set; }
    }

    public class ButtonClickEventArgs : EventArgs
    {
        public ButtonClickEventArgs(string key) { Key = key; }
        public string Key { get; private set; }
        public bool Cancel { get; set; }
    }

    public class BarItemClickEventArgs : EventArgs
    {
        public BarItemClickEventArgs(string barItemKey) { BarItemKey = barItemKey; }
        public string BarItemKey { get; private set; }
        public bool Cancel { get; set; }
    }

    public class DataChangedEventArgs : EventArgs
    {
        public Field Field { get; set; }
        public object OldValue { get; set; }
        /// <summary>The new value (a base-data field's: the id).</summary>
        public object NewValue { get; set; }
        public int Row { get; set; }
    }

    public class BeforeUpdateValueEventArgs : EventArgs
    {
        public string Key { get; set; }
        public object Value { get; set; }
        public int Row { get; set; }
        public bool Cancel { get; set; }
    }

    public class AfterBarItemClickEventArgs : EventArgs
    {
        public AfterBarItemClickEventArgs(string barItemKey) { BarItemKey = barItemKey; }
        public string BarItemKey { get; private set; }
    }

    public class BeforeSetItemValueByNumberArgs : EventArgs
    {
        public string BaseDataFieldKey { get; set; }
        public int Row { get; set; }
        /// <summary>A condition on the referenced form's columns.</summary>
        public string Filter { get; set; }
        public bool IsShowApproved { get; set; }
    }

    public class BeforeF7SelectEventArgs : EventArgs
    {
        public BeforeF7SelectEventArgs(string fieldKey, int row) { FieldKey = fieldKey; Row = row; }
        public string FieldKey { get; private set; }
        public int Row { get; private set; }
        public bool IsShowApproved { get; set; }
        public bool Cancel { get; set; }
        public Kingdee.BOS.Core.CommonFilter.ListRegularFilterParameter ListFilterParameter { get; } = new Kingdee.BOS.Core.CommonFilter.ListRegularFilterParameter();
    }

    public class CreateNewEntryEventArgs : EventArgs
    {
        public CreateNewEntryEventArgs(Kingdee.BOS.Core.Metadata.EntityElement.Entity entity, int row) { Entity = entity; Row = row; }
        public Kingdee.BOS.Core.Metadata.EntityElement.Entity Entity { get; private set; }
        public int Row { get; private set; }
    }

    public class BeforeCreateNewEntryEventArgs : EventArgs
    {
        public BeforeCreateNewEntryEventArgs(Kingdee.BOS.Core.Metadata.EntityElement.Entity entity) { Entity = entity; }
        public Kingdee.BOS.Core.Metadata.EntityElement.Entity Entity { get; private set; }
        public bool Cancel { get; set; }
    }

    public class EntityRowClickEventArgs : EventArgs
    {
        public EntityRowClickEventArgs(string key, int row) { Key = key; Row = row; }
        public string Key { get; private set; }
        public int Row { get; private set; }
    }

    public class BeforeFilterGridF7SelectEventArgs : EventArgs
    {
        public BeforeFilterGridF7SelectEventArgs(string fieldKey) { FieldKey = fieldKey; }
        public string FieldKey { get; private set; }
    }

    public class EntryButtonCellClickEventArgs : EventArgs
    {
        public EntryButtonCellClickEventArgs(string fieldKey) { FieldKey = fieldKey; }
        public string FieldKey { get; private set; }
        /// <summary>The row (of a report: 1-based).</summary>
        public int Row { get; set; }
        public bool Cancel { get; set; }
    }

    public class HyperlinkButtonClickArgs : EventArgs { }

    public class CustomEventsArgs : EventArgs
    {
        public CustomEventsArgs(string key, string eventName, string eventArgs) { Key = key; EventName = eventName; EventArgs = eventArgs; }
        public string Key { get; private set; }
        public string EventName { get; private set; }
        public string EventArgs { get; private set; }
    }

    public class BeforeDoOperationEventArgs : EventArgs
    {
        public BeforeDoOperationEventArgs(IOperation operation, object[] ids, IOperationResult result) { Operation = operation; Ids = ids; Result = result; }
        public IOperation Operation { get; private set; }
        /// <summary>The selected keys, on a list.</summary>
        public object[] Ids { get; set; }
        public IOperationResult Result { get; private set; }
        public bool Cancel { get; set; }
    }

    public class AfterDoOperationEventArgs : EventArgs
    {
        public AfterDoOperationEventArgs(FormOperation operation, IOperationResult result) { Operation = operation; OperationResult = result; }
        public FormOperation Operation { get; private set; }
        public IOperationResult OperationResult { get; set; }
    }

    public class BeginOperationTransactionArgs : EventArgs
    {
        public BeginOperationTransactionArgs(DynamicObject[] dataEntitys) { DataEntitys = dataEntitys; }
        public DynamicObject[] DataEntitys { get; private set; }
    }

    public class ControlAppearance
    {
        public string Key { get; set; }
    }

    public class CreateControlEventArgs : EventArgs
    {
        public CreateControlEventArgs(ControlAppearance appearance, JSONObject control) { ControlAppearance = appearance; Control = control; }
        public ControlAppearance ControlAppearance { get; private set; }
        /// <summary>The control's client description.</summary>
        public JSONObject Control { get; private set; }
    }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn
{
    using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;

    public abstract class AbstractDynamicFormPlugIn
    {
        public IDynamicFormView View { get; internal set; }
        public IDynamicFormModel Model { get { return View.Model; } }
        public Context Context { get { return View.Context; } }

        public virtual void OnInitialize(InitializeEventArgs e) { }
        public virtual void OnLoad(EventArgs e) { }
        public virtual void AfterLoadData(EventArgs e) { }
        public virtual void BeforeBindData(EventArgs e) { }
        public virtual void AfterBindData(EventArgs e) { }
        public virtual void BeforeCreateNewEntryRow(BeforeCreateNewEntryEventArgs e) { }
        public virtual void AfterCreateNewEntryRow(CreateNewEntryEventArgs e) { }
        public virtual void EntityRowDoubleClick(EntityRowClickEventArgs e) { }
        public virtual void ButtonClick(ButtonClickEventArgs e) { }
        public virtual void BarItemClick(BarItemClickEventArgs e) { }
        public virtual void AfterBarItemClick(AfterBarItemClickEventArgs e) { }
        public virtual void EntryBarItemClick(BarItemClickEventArgs e) { }
        public virtual void AfterEntryBarItemClick(AfterBarItemClickEventArgs e) { }
        public virtual void AfterCreateNewData(EventArgs e) { }
        public virtual void AfterDeleteRow(AfterDeleteRowEventArgs e) { }
        public virtual void BeforeClosed(BeforeClosedEventArgs e) { }
        public virtual void BeforeUpdateValue(BeforeUpdateValueEventArgs e) { }
        public virtual void DataChanged(DataChangedEventArgs e) { }
        public virtual void BeforeSetItemValueByNumber(BeforeSetItemValueByNumberArgs e) { }
        public virtual void BeforeF7Select(BeforeF7SelectEventArgs e) { }
        public virtual void EntryButtonCellClick(EntryButtonCellClickEventArgs e) { }
        public virtual void EntryHyperlinkButtonClick(HyperlinkButtonClickArgs e) { }
        public virtual void CustomEvents(CustomEventsArgs e) { }
        public virtual void PortDataReceived(Kingdee.BOS.Core.DynamicForm.KDSerialPortEventArgs e) { }
        public virtual void OnPrepareNotePrintData(PreparePrintDataEventArgs e) { }
        public virtual void OnAfterPrint(AfterPrintEventArgs e) { }
        public virtual void BeforeDoOperation(BeforeDoOperationEventArgs e) { }
        public virtual void AfterDoOperation(AfterDoOperationEventArgs e) { }
    }

    /// <summary>Builds the client description of a form's controls.</summary>
    public abstract class AbstractDynamicWebFormBuilderPlugIn
    {
        public virtual void CreateControl(CreateControlEventArgs e) { }
    }

    public abstract class AbstractOperationServicePlugIn
    {
        public Context Context { get; internal set; }
        public virtual void BeginOperationTransaction(BeginOperationTransactionArgs e) { }
    }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn.WizardForm
{
    public abstract class AbstractWizardFormPlugIn : AbstractDynamicFormPlugIn { }
}

namespace Kingdee.BOS.Core.Bill.PlugIn.Args
{
    public class BeforeSaveEventArgs : EventArgs
    {
        public BeforeSaveEventArgs(Kingdee.BOS.Orm.DataEntity.DynamicObject[] objects) { DynamicObjects = objects; }
        public Kingdee.BOS.Orm.DataEntity.DynamicObject[] DynamicObjects { get; private set; }
        public bool Cancel { get; set; }
    }
}

namespace Kingdee.BOS.Core.Bill.PlugIn
{
    using Kingdee.BOS.Core.Bill.PlugIn.Args;
    using Kingdee.BOS.Core.DynamicForm.PlugIn;

    public abstract class AbstractBillPlugIn : AbstractDynamicFormPlugIn
    {
        public new Kingdee.BOS.Core.Bill.IBillView View { get { return (Kingdee.BOS.Core.Bill.IBillView)base.View; } }
        public virtual void BeforeSave(BeforeSaveEventArgs e) { }
        public virtual void AfterSave(Kingdee.BOS.Core.DynamicForm.PlugIn.Args.AfterSaveEventArgs e) { }
    }

    /// <summary>The platform's filter form BusinessFilter: the scheme it saves keeps the SchemaId and FormId (the filtered form) it was opened with.</summary>
    public class BusinessFilterPlugIn : AbstractBillPlugIn
    {
        public override void BeforeSave(BeforeSaveEventArgs e)
        {
            foreach (var key in new[] { "SchemaId", "FormId" })
            {
                var value = this.View.OpenParameter.GetCustomParameter(key);
                if (value != null) this.Model.SetValue("F" + key, value);
            }
        }
    }
}

namespace Kingdee.BOS.Core.List.PlugIn.Args
{
    public class ListRowDoubleClickArgs : EventArgs { }

    /// <summary>The list's filter before it queries: plug-ins add to FilterString.</summary>
    public class FilterArgs : EventArgs
    {
        public string FilterString { get; set; }
    }
}

namespace Kingdee.BOS.Core.List.PlugIn
{
    using Kingdee.BOS.Core.DynamicForm.PlugIn;
    using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
    using Kingdee.BOS.Core.List.PlugIn.Args;

    public abstract class AbstractListPlugIn : AbstractDynamicFormPlugIn
    {
        public IListView ListView { get { return (IListView)base.View; } }
        public virtual void ListRowDoubleClick(ListRowDoubleClickArgs e) { }
        public virtual void AfterGetData() { }
        public virtual void BeforeFilterGridF7Select(BeforeFilterGridF7SelectEventArgs e) { }
        public virtual void PrepareFilterParameter(FilterArgs e) { }
    }
}

namespace Kingdee.BOS.Core.NotePrint
{
    using System.Collections.Generic;

    public class PrintJobItem
    {
        public PrintJobItem(string billId, string templateId) { BillId = billId; TemplateId = templateId; }
        public string BillId { get; private set; }
        public string TemplateId { get; private set; }
    }

    public class PrintJob
    {
        public string Id { get; set; }
        public string FormId { get; set; }
        public List<PrintJobItem> PrintJobItems { get; set; }
        public bool IsMergedPrint { get; set; }
        public string Printer { get; set; }
        public int BatchPrintPageCount { get; set; }
    }
}
