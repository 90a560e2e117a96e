// Stand-in of the K3 Cloud platform: the ORM property bag.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Orm.DataEntity
{
    /// <summary>A property bag typed by DynamicObjectType; names are case-insensitive.</summary>
    public class DynamicObject
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>A new object; each entry of the type gets an empty collection.</summary>
        public DynamicObject(DynamicObjectType type)
        {
            DynamicObjectType = type;
            foreach (var p in type.Properties.Where(p => p.PropertyType == typeof(DynamicObjectCollection))) values[p.Name] = new DynamicObjectCollection(p.ItemType, this);
        }

        public DynamicObjectType DynamicObjectType { get; private set; }
        /// <summary>The object whose entry holds this row.</summary>
        public object Parent { get; internal set; }

        public object this[string name]
        {
            get { return values.TryGetValue(name, out var v) ? v : null; }
            set { values[name] = value; }
        }

        public object this[DynamicProperty property] { get { return this[property.Name]; } set { this[property.Name] = value; } }
        /// <summary>The value at the index, in the order the values were set (a query row's columns).</summary>
        public object this[int index] { get { return values.Values.ElementAt(index); } }

        public DynamicObjectType GetDataEntityType() { return DynamicObjectType; }
    }

    public class DynamicObjectCollection : Collection<DynamicObject>
    {
        public DynamicObjectCollection() { }
        public DynamicObjectCollection(DynamicObjectType itemType, object parent = null) { DynamicCollectionItemPropertyType = itemType; Owner = parent as DynamicObject; }

        internal DynamicObject Owner { get; set; }
        /// <summary>The type of the rows.</summary>
        public DynamicObjectType DynamicCollectionItemPropertyType { get; internal set; }

        public void Sort<TKey>(Func<DynamicObject, TKey> keySelector, IComparer<TKey> comparer)
        {
            var sorted = this.OrderBy(keySelector, comparer ?? Comparer<TKey>.Default).ToList();
            Items.Clear();
            foreach (var row in sorted) Items.Add(row);
        }

        /// <summary>Runs the action on each row with its index, as long as the index is in the collection.</summary>
        public void ForEach(Action<DynamicObject, int> action)
        {
            for (int i = 0; i < Count; i++) action(this[i], i);
        }

        protected override void InsertItem(int index, DynamicObject item)
        {
            if (Owner != null) item.Parent = Owner;
            base.InsertItem(index, item);
        }
    }
}

namespace Kingdee.BOS.Orm.Metadata.DataEntity
{
    using Kingdee.BOS.Orm.DataEntity;

    public interface IMetadata
    {
        string Name { get; }
    }

    public class DynamicObjectType : IMetadata
    {
        /// <summary>An entry's property name; a form's id.</summary>
        public string Name { get; set; }
        public DynamicProperty PrimaryKey { get { return new DynamicProperty { Name = "Id" }; } }
        /// <summary>The properties of the type: each field's, and each entry's collection.</summary>
        public DynamicPropertyCollection Properties { get; } = new DynamicPropertyCollection();
    }

    /// <summary>A property holding another object: its type.</summary>
    public interface IComplexProperty
    {
        DynamicObjectType ComplexPropertyType { get; }
    }

    public class DynamicProperty : IComplexProperty
    {
        /// <summary>A base-data field's property: the head type of the form it references.</summary>
        public DynamicObjectType ComplexPropertyType { get { return ComplexType?.Invoke(); } }
        internal Func<DynamicObjectType> ComplexType { get; set; }
        public string Name { get; set; }
        public Type PropertyType { get; set; }
        /// <summary>The row type of an entry's collection property.</summary>
        public DynamicObjectType ItemType { get; set; }
        public bool IsReadOnly { get; set; }
        public object GetValue(DynamicObject obj) { return obj[Name]; }
        public T GetValue<T>(DynamicObject obj) { return (T)obj[Name]; }
        public void SetValue(DynamicObject obj, object value) { obj[Name] = value; }
    }

    public class DynamicPropertyCollection : KeyedCollection<string, DynamicProperty>
    {
        public DynamicPropertyCollection() : base(StringComparer.OrdinalIgnoreCase) { }
        protected override string GetKeyForItem(DynamicProperty item) { return item.Name; }
        public bool ContainsKey(string name) { return Contains(name); }
    }
}
