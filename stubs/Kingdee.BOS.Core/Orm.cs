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
            foreach (var p in type.Properties.Where(p => p.PropertyType == typeof(DynamicObjectCollection))) values[p.Name] = new DynamicObjectCollection { Owner = this };
        }

        public DynamicObjectType DynamicObjectType { get; private set; }
        /// <summary>The object whose entry holds this row.</summary>
        public object Parent { get; internal set; }

        public object this[string name]
        {
            get { return values.TryGetValue(name, out var v) ? v : null; }
            set { values[name] = value; }
        }
    }

    public class DynamicObjectCollection : Collection<DynamicObject>
    {
        internal DynamicObject Owner { get; set; }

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

    public class DynamicObjectType
    {
        /// <summary>The properties of the type: each field's, and each entry's collection.</summary>
        public DynamicPropertyCollection Properties { get; } = new DynamicPropertyCollection();
    }

    public class DynamicProperty
    {
        public string Name { get; set; }
        public Type PropertyType { get; set; }
        public object GetValue(DynamicObject obj) { return obj[Name]; }
    }

    public class DynamicPropertyCollection : KeyedCollection<string, DynamicProperty>
    {
        public DynamicPropertyCollection() : base(StringComparer.OrdinalIgnoreCase) { }
        protected override string GetKeyForItem(DynamicProperty item) { return item.Name; }
        public bool ContainsKey(string name) { return Contains(name); }
    }
}
