// Stand-in of the K3 Cloud platform: form metadata, read from metadata/ and stubs/metadata/ (one JSON file a form).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.Core.Metadata
{
    /// <summary>
    /// Builds form metadata from JSON: Load finds formId.json under metadata, then stubs/metadata,
    /// of a root taken from K3_HOME or the first folder upward from the base, then current,
    /// directory that holds stubs/metadata, parses it and caches it by form id ignoring case; a
    /// missing file gives null and is not cached. Parse takes the first entity as the head and
    /// later ones as entries, or sub-entries under a named earlier parent, adding each entry's row
    /// collection to its parent's or the head's type. Each field, made by Field.Create from its
    /// type, adds its property, plus "_Id" for base-data and flex fields and "_Text" for lots.
    /// </summary>
    public enum OperationStatus { ADDNEW, EDIT, VIEW }

    public class Form
    {
        public string Id { get; set; }
        /// <summary>bill, dynamic, list, report or wizard.</summary>
        public string Kind { get; set; }
        /// <summary>The objects are keyed by text (an empty reference's id is "").</summary>
        public bool TextKey { get; set; }
        /// <summary>The entry whose rows the list shows, one list row each (metadata "listEntity"); null: the heads.</summary>
        public string ListEntity { get; set; }
        /// <summary>A report's data service class (metadata "service") and filter form (metadata "filter").</summary>
        public string Service { get; set; }
        public string Filter { get; set; }
        /// <summary>A report's columns and summed columns of the filter scheme (metadata "columns": [{key, name}], "summary": [key]).</summary>
        public JArray Columns { get; set; }
        public JArray Summary { get; set; }
        /// <summary>The rows of a report page (metadata "pageSize"; 0: one page).</summary>
        public int PageSize { get; set; }
        public List<string> PlugIns { get; } = new List<string>();
        public List<string> ListPlugIns { get; } = new List<string>();
        /// <summary>Operation code → its operation service plug-ins.</summary>
        public Dictionary<string, List<string>> Operations { get; } = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        public Type GetPkFieldType() { return typeof(object); }
        public string PkFieldName { get { return "FID"; } }
        public EnumPkFieldType PkFieldType { get { return TextKey ? EnumPkFieldType.String : EnumPkFieldType.Long; } }
        public LinkSet LinkSet { get; } = new LinkSet();
    }

    /// <summary>The entities that hold a bill's links to its source rows.</summary>
    public class LinkSet
    {
        public List<Entity> LinkEntitys { get; } = new List<Entity>();
    }

    /// <summary>An element of the metadata, known by its key.</summary>
    public class AbstractElement
    {
        public string Key { get; set; }
    }

    public static class FormConst
    {
        /// <summary>The property of a base-data object that holds its master id.</summary>
        public const string MASTER_ID = "msterID";
    }

    public class Element : AbstractElement
    {
        public LocaleValue Name { get; set; }
    }

    public class BusinessInfo
    {
        private Form form;
        public List<Entity> Entrys { get; } = new List<Entity>();
        /// <summary>The field that holds the bill number (ListSelectedRow.BillNo).</summary>
        public Field BillNoField { get; set; }
        public Field GetBillNoField() { return BillNoField; }
        /// <summary>The bill's status field (key FDocumentStatus).</summary>
        public Field GetBillStatusField() { return GetField("FDocumentStatus"); }
        /// <summary>The organisation field that owns the bill.</summary>
        public OrgField MainOrgField { get; set; }
        public Form GetForm() { return form; }
        internal void SetForm(Form f) { form = f; }
        public Entity GetEntity(string key) { return Entrys.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase)); }
        public EntryEntity GetEntryEntity(string key) { return GetEntity(key) as EntryEntity; }
        public Field GetField(string key) { return GetFieldList().FirstOrDefault(f => string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase)); }
        public List<Field> GetFieldList() { return Entrys.SelectMany(e => e.Fields).ToList(); }
        public Entity GetEntity(int index) { return Entrys[index]; }
        public bool ContainsKey(string key) { return GetField(key) != null || GetEntity(key) != null; }
        /// <summary>The head's type.</summary>
        public DynamicObjectType GetDynamicObjectType() { return Entrys[0].DynamicObjectType; }
    }

    public enum EnumPkFieldType { String, Int, Long, Varchar = String }

    /// <summary>Entity.EntityType values.</summary>
    public static class EntityType
    {
        public const int Main = 0;
        public const int ENTRY = 1;
    }

    /// <summary>The items of a combo field.</summary>
    public class EnumObject
    {
        public List<EnumItem> Items { get; } = new List<EnumItem>();
    }

    public class FormMetadata
    {
        public BusinessInfo BusinessInfo { get; set; }
        /// <summary>100 for a bill.</summary>
        public int ModelTypeId { get; set; }
        public LocaleValue Name { get; set; }
    }

    /// <summary>A combo item: value and caption.</summary>
    public class EnumItem
    {
        public static readonly DynamicObjectType EnumItemType = new DynamicObjectType();
        public EnumItem() { }
        public EnumItem(DynamicObject data) { }
        public string EnumId { get; set; }
        public string Value { get; set; }
        public LocaleValue Caption { get; set; }
        public int Seq { get; set; }
    }

    public class SelectorItemInfo
    {
        public SelectorItemInfo(string key) { Key = key; }
        public string Key { get; private set; }
        public static List<SelectorItemInfo> CreateItems(string keys) { return keys.Split(',').Select(k => new SelectorItemInfo(k.Trim())).ToList(); }
    }

    /// <summary>A condition on the head table's columns.</summary>
    public class OQLFilter
    {
        public string Filter { get; private set; }
        public static OQLFilter CreateHeadEntityFilter(string filter) { return new OQLFilter { Filter = filter }; }
    }

    /// <summary>Reads the JSON metadata files of the product (metadata/) and of the platform (stubs/metadata/).</summary>
    public static class MetadataStore
    {
        private static readonly Dictionary<string, FormMetadata> cache = new Dictionary<string, FormMetadata>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The repository root: K3_HOME, else the first folder upwards that holds stubs/metadata.</summary>
        public static string Root
        {
            get
            {
                var home = Environment.GetEnvironmentVariable("K3_HOME");
                if (!string.IsNullOrEmpty(home)) return home;
                foreach (var start in new[] { AppDomain.CurrentDomain.BaseDirectory, Directory.GetCurrentDirectory() })
                {
                    for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                    {
                        if (Directory.Exists(Path.Combine(d.FullName, "stubs", "metadata"))) return d.FullName;
                    }
                }
                throw new DirectoryNotFoundException("stubs/metadata");
            }
        }

        public static FormMetadata Load(string formId)
        {
            lock (cache)
            {
                if (cache.TryGetValue(formId, out var meta)) return meta;
                var file = new[] { "metadata", Path.Combine("stubs", "metadata") }.Select(d => Path.Combine(Root, d, formId + ".json")).FirstOrDefault(System.IO.File.Exists);
                if (file == null) return null;
                meta = Parse(JObject.Parse(System.IO.File.ReadAllText(file)));
                cache[formId] = meta;
                return meta;
            }
        }

        /// <summary>The ids of all forms.</summary>
        public static IEnumerable<string> FormIds()
        {
            return new[] { "metadata", Path.Combine("stubs", "metadata") }.SelectMany(d => Directory.GetFiles(Path.Combine(Root, d), "*.json")).Select(Path.GetFileNameWithoutExtension);
        }

        private static FormMetadata Parse(JObject json)
        {
            var form = new Form { Id = (string)json["id"], Kind = (string)json["kind"] ?? "bill", TextKey = (bool?)json["textKey"] == true, ListEntity = (string)json["listEntity"],
                Service = (string)json["service"], Filter = (string)json["filter"], Columns = json["columns"] as JArray, Summary = json["summary"] as JArray, PageSize = (int?)json["pageSize"] ?? 0 };
            var meta = new FormMetadata { ModelTypeId = form.Kind == "bill" ? 100 : 200, Name = new LocaleValue((string)json["name"] ?? form.Id, 2052) };
            form.PlugIns.AddRange(json["plugins"]?.Values<string>() ?? new string[0]);
            form.ListPlugIns.AddRange(json["listPlugins"]?.Values<string>() ?? new string[0]);
            foreach (var op in (json["operations"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                form.Operations[op.Name] = op.Value.Values<string>().ToList();
            }
            var info = new BusinessInfo();
            info.SetForm(form);
            var headType = new DynamicObjectType { Name = form.Id };
            foreach (JObject e in json["entities"])
            {
                bool isHead = info.Entrys.Count == 0;
                var key = (string)e["key"];
                // a sub-entry ("parent": the entry key) keeps its rows in each row of its parent entry
                var parent = (string)e["parent"] == null ? null : info.GetEntity((string)e["parent"]);
                Entity entity = isHead ? (Entity)new HeadEntity() : parent != null ? new SubEntryEntity { ParentEntity = parent } : new EntryEntity();
                entity.Key = key;
                entity.Name = new LocaleValue((string)e["name"] ?? key, 2052);
                entity.EntryName = (string)e["prop"] ?? key;
                entity.EntityType = isHead ? 0 : 1;
                entity.NewRows = (int?)e["newRows"] ?? 0;
                entity.AutoNewRow = (bool?)e["autoNewRow"] ?? false;
                entity.TableName = (string)e["table"];
                entity.EntryPkFieldName = (string)e["pk"] ?? (isHead ? "FID" : "FENTRYID");
                entity.DynamicObjectType = isHead ? headType : new DynamicObjectType { Name = entity.EntryName };
                // the primary key property of the entity's rows
                entity.DynamicObjectType.Properties.Add(new DynamicProperty { Name = "Id", PropertyType = typeof(object) });
                if (!isHead)
                {
                    entity.SeqFieldKey = "FSeq";
                    entity.DynamicObjectType.Properties.Add(new DynamicProperty { Name = "Seq", PropertyType = typeof(int) });
                    entity.DynamicProperty = new DynamicProperty { Name = entity.EntryName, PropertyType = typeof(DynamicObjectCollection), ItemType = entity.DynamicObjectType };
                    (parent?.DynamicObjectType ?? headType).Properties.Add(entity.DynamicProperty);
                }
                foreach (JObject f in e["fields"] ?? new JArray())
                {
                    var type = (string)f["type"] ?? "text";
                    Field field = Field.Create(type);
                    if (field is BaseDataField bf) bf.LookUpObject = new LookUpObject { FormId = (string)f["lookup"] };
                    if (field is RelatedFlexGroupField flex) flex.BDFlexType.FormId = (string)f["lookup"];
                    field.Key = (string)f["key"];
                    field.Name = new LocaleValue((string)f["name"] ?? field.Key, 2052);
                    field.PropertyName = (string)f["prop"] ?? ((bool?)e["keyProps"] == true ? field.Key : field.Key.Substring(1));
                    field.FieldName = f.ContainsKey("column") ? (string)f["column"] : field.Key.ToUpperInvariant();
                    field.FieldType = type;
                    field.Default = f["default"] is JValue d ? d.Value : null;
                    field.Entity = entity;
                    field.DynamicProperty = new DynamicProperty { Name = field.PropertyName, PropertyType = typeof(object) };
                    var lookupId = (string)f["lookup"];
                    if (lookupId != null) field.DynamicProperty.ComplexType = () => Load(lookupId)?.BusinessInfo.GetDynamicObjectType();
                    entity.DynamicObjectType.Properties.Add(field.DynamicProperty);
                    if (field is BaseDataField || field is RelatedFlexGroupField) entity.DynamicObjectType.Properties.Add(new DynamicProperty { Name = field.PropertyName + "_Id", PropertyType = typeof(object) });
                    if (field is LotField lot)
                    {
                        lot.LookUpObject.FormId = lot.LookUpObject.FormId ?? "BD_BatchMainFile";
                        entity.DynamicObjectType.Properties.Add(new DynamicProperty { Name = lot.TextPropertyName, PropertyType = typeof(string) });
                    }
                    if (field is DecimalField dec && f["scale"] != null) dec.FieldScale = (int)f["scale"];
                    if (f["main"] != null) { info.MainOrgField = (OrgField)field; info.MainOrgField.IsMain = true; }
                    entity.Fields.Add(field);
                }
                info.Entrys.Add(entity);
                if (e["link"] != null) form.LinkSet.LinkEntitys.Add(entity);
            }
            if (json["billNo"] != null) info.BillNoField = info.GetField((string)json["billNo"]);
            meta.BusinessInfo = info;
            return meta;
        }
    }
}

namespace Kingdee.BOS.Core.Metadata.EntityElement
{
    public class Entity
    {
        public string Key { get; set; }
        /// <summary>An entry's collection property in the head (null for the head).</summary>
        public Kingdee.BOS.Orm.Metadata.DataEntity.DynamicProperty DynamicProperty { get; set; }
        public string SeqFieldKey { get; set; }
        /// <summary>The empty rows an entry gets on a new bill (metadata "newRows").</summary>
        public int NewRows { get; set; }
        /// <summary>A value put in an entry's last row adds an empty row after it (metadata "autoNewRow").</summary>
        public bool AutoNewRow { get; set; }
        /// <summary>An entry's row number property.</summary>
        public Kingdee.BOS.Orm.Metadata.DataEntity.DynamicProperty SeqDynamicProperty { get { return this is HeadEntity ? null : DynamicObjectType.Properties["Seq"]; } }
        /// <summary>Property name of the entry's rows in the head object.</summary>
        public string EntryName { get; set; }
        public LocaleValue Name { get; set; }
        public string TableName { get; set; }
        public string EntryPkFieldName { get; set; }
        /// <summary>0 the head, 1 an entry.</summary>
        public int EntityType { get; set; }
        public List<Field> Fields { get; } = new List<Field>();
        public DynamicObjectType DynamicObjectType { get; set; }
    }

    public class HeadEntity : Entity { }

    public class EntryEntity : Entity
    {
        public bool IsKeyEntry { get; set; }
    }

    public class SubEntryEntity : EntryEntity
    {
        public Entity ParentEntity { get; set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.FieldElement
{
    public class Field : Kingdee.BOS.Core.Metadata.Element
    {
        /// <summary>The field class of a metadata type.</summary>
        public static Field Create(string type)
        {
            switch (type)
            {
                case "base": return new BaseDataField();
                case "qty": return new QtyField();
                case "date": return new DateField();
                case "org": return new OrgField();
                case "text": return new TextField();
                case "billno": return new BillNoField();
                case "decimal": return new DecimalField();
                case "check": return new CheckBoxField();
                case "combo": return new ComboField();
                case "multilang": return new MultiLangTextField();
                case "lot": return new LotField();
                case "flex": return new RelatedFlexGroupField();
                default: return new Field();
            }
        }

        public string ControlFieldKey { get; set; }
        public string PropertyName { get; set; }
        /// <summary>The table column; null for a field that is not stored.</summary>
        public string FieldName { get; set; }
        public Entity Entity { get; set; }
        public string EntityKey { get { return Entity?.Key ?? entityKey; } set { entityKey = value; } }
        private string entityKey;
        public bool MustInput { get; set; }
        public bool IsMustInput() { return MustInput; }
        public string TableName { get { return Entity?.TableName; } }
        public int Tabindex { get; set; }
        /// <summary>The field that holds the form the value refers to.</summary>
        public Field ControlField { get; set; }
        public object GetFieldValue(DynamicObject obj) { return obj[PropertyName]; }
        public Kingdee.BOS.Orm.Metadata.DataEntity.DynamicProperty DynamicProperty { get; set; }
        /// <summary>text, billno, multilang, int, decimal, qty, date, check, combo, base, org, lot or flex.</summary>
        public string FieldType { get; set; }
        /// <summary>The metadata's default value of a new object.</summary>
        public object Default { get; set; }

        /// <summary>Converts a value to this field's type (base-data fields keep ids as long).</summary>
        public object Convert(object value)
        {
            if (value == null || value is DBNull) return this is BaseDataField || this is RelatedFlexGroupField || FieldType == "date" ? null : DefaultValue;
            if (value is Newtonsoft.Json.Linq.JValue jv) value = jv.Value;
            switch (FieldType)
            {
                case "int": return System.Convert.ToInt32(value);
                case "decimal": case "qty": return System.Convert.ToDecimal(value);
                case "date": return System.Convert.ToDateTime(value);
                case "check": return value is string s ? s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) : System.Convert.ToBoolean(value);
                case "base": case "org": case "flex": return value is DynamicObject || (value is string t && !long.TryParse(t, out _)) ? value : (object)System.Convert.ToInt64(value);
                default: return System.Convert.ToString(value);
            }
        }

        public object DefaultValue
        {
            get
            {
                if (Default != null) return Convert(Default);
                switch (FieldType)
                {
                    case "int": return 0;
                    case "decimal": case "qty": return 0m;
                    case "check": return false;
                    case "multilang": return "";
                    default: return null;
                }
            }
        }
    }

    public class LookUpObject
    {
        public string FormId { get; set; }
        public string Name { get { return FormId; } }
        public string TableName { get { return MetadataStore.Load(FormId).BusinessInfo.Entrys[0].TableName; } }
        public string PkFieldName { get { return MetadataStore.Load(FormId).BusinessInfo.Entrys[0].EntryPkFieldName; } }
    }

    public class BaseDataField : Field
    {
        public LookUpObject LookUpObject { get; set; }
        /// <summary>The property that holds the id ("Prop_Id").</summary>
        public Kingdee.BOS.Orm.Metadata.DataEntity.DynamicProperty RefIDDynamicProperty { get { return new Kingdee.BOS.Orm.Metadata.DataEntity.DynamicProperty { Name = PropertyName + "_Id" }; } }
        public Field NumberProperty { get { return new Field { PropertyName = "Number" }; } }
        /// <summary>The organisation field whose organisation the data belong to.</summary>
        public string OrgFieldKey { get; set; }
        public Kingdee.BOS.Orm.Metadata.DataEntity.DynamicObjectType RefFormDynamicObjectType { get { return MetadataStore.Load(LookUpObject.FormId).BusinessInfo.Entrys[0].DynamicObjectType; } }
        /// <summary>The lookup's filter on the referenced form's columns.</summary>
        public string Filter { get; set; }
    }

    public class OrgField : BaseDataField
    {
        internal bool IsMain { get; set; }
        public bool IsMainOrgField() { return IsMain; }
    }
    public class QtyField : DecimalField { }
    public class LotField : BaseDataField
    {
        public enum Enum_InputModel { Input = 0, LookUp = 1, Text = Input, EOM_Text = Input, OnlyText = 2, NO = 3 }
        public Enum_InputModel InputModel { get; set; } = Enum_InputModel.LookUp;
        /// <summary>The property that holds the typed lot number.</summary>
        public string TextPropertyName { get { return PropertyName + "_Text"; } }
    }
    public class MulBaseDataField : BaseDataField { }
    public class GroupField : BaseDataField { }
    public class DateField : DateTimeField { }
    public class ItemClassField : Field { }
    public class BaseDataPropertyField : Field { }
    public class TextField : Field { }
    public class BillNoField : TextField { }
    public class MultiLangTextField : Field { }
    public class DecimalField : Field
    {
        /// <summary>Decimal places (metadata "scale").</summary>
        public int FieldScale { get; set; } = 10;
    }
    public class DateTimeField : Field { }
    public class CheckBoxField : Field { }
    public class ComboField : Field
    {
        public EnumObject EnumObject { get; set; } = new EnumObject();
    }
    public class AssistantField : Field { }
    public class MulAssistantField : Field { }
    public class BasePropertyField : Field
    {
        /// <summary>The field of the base data the property shows.</summary>
        public Field SourceField { get; set; }
    }
    public class ItemClassTypeField : Field { }
    public class ProxyField : Field { }

    public class BDFlexType
    {
        public string BaseInfo { get; set; }
        public string FormId { get; set; }
    }

    public class RelatedFlexGroupField : Field
    {
        /// <summary>The key of the base-data field whose flex group this field shows.</summary>
        public string RelatedBaseDataFlexGroupField { get; set; }
        public BDFlexType BDFlexType { get; set; } = new BDFlexType();
        /// <summary>The form of the flex values.</summary>
        public BusinessInfo RelateFlexBusinessInfo { get { return MetadataStore.Load(BDFlexType.FormId ?? "BD_FLEXVALUESDETAIL").BusinessInfo; } }
        public Kingdee.BOS.Orm.Metadata.DataEntity.DynamicObjectType RefFormDynamicObjectType { get { return RelateFlexBusinessInfo.Entrys[0].DynamicObjectType; } }
        /// <summary>The property that holds the id of the flex value.</summary>
        public Kingdee.BOS.Orm.Metadata.DataEntity.DynamicProperty RefIDDynamicProperty { get { return new Kingdee.BOS.Orm.Metadata.DataEntity.DynamicProperty { Name = PropertyName + "_Id" }; } }

        /// <summary>Adds the value of one flex field of the data to the array.</summary>
        public void GetBindSinleValue(string key, DynamicObject data, Kingdee.BOS.JSON.JSONArray values, int row, bool withName)
        {
            var field = RelateFlexBusinessInfo.GetField(key);
            var value = field == null || data == null ? null : data[field.PropertyName];
            if (value is DynamicObject d) value = d["Number"] ?? d["Name"];
            if (value != null && System.Convert.ToString(value).Length > 0) values.Add(value);
        }

        public string GetDisplayName(Kingdee.BOS.JSON.JSONArray values, string separator) { return string.Join(separator, values); }
    }
}

namespace Kingdee.BOS.Core.Enums
{
    public static class BOSEnums
    {
        public enum Enu_ListType { BaseList = 1, SelBillList = 2, SelBaseList = 3, SelBill = 4, NoShowAnyToolBar = 5, BD = 6, LOOKUPREFDATA_LISTWINFORM = 7, PageDefaultStyle = 8, NoPagerList = 9, List = 10, DetailList = 11, ListF7Bill = 12, AllOrHistory = 13, OnlyList = 14 }
        public enum Enu_SummaryType { SUM = 1 }
    }
}

namespace Kingdee.BOS.Core.Metadata.PreInsertData.DataType
{
    public enum SqlStorageType { Sqldatetime, Sqlvbdatetime, Sqldatetimn }
}
