// Stand-in of the K3 Cloud platform: the ORM property bag.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Kingdee.BOS.Orm.DataEntity
{
    public class DynamicProperty
    {
        public DynamicProperty(string name, Type propertyType) { Name = name; PropertyType = propertyType; }
        public string Name { get; private set; }
        public Type PropertyType { get; private set; }
        /// <summary>For an entry property: the type of its rows.</summary>
        public DynamicObjectType ItemType { get; set; }
    }

    public class DynamicObjectType
    {
        public DynamicObjectType(string name) { Name = name; }
        public string Name { get; private set; }
        public List<DynamicProperty> Properties { get; } = new List<DynamicProperty>();
    }

    /// <summary>A property bag typed by DynamicObjectType; names are case-insensitive.</summary>
    public class DynamicObject
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public DynamicObject(DynamicObjectType type)
        {
            DynamicObjectType = type;
            if (type == null) return;
            foreach (var p in type.Properties.Where(p => p.ItemType != null))
            {
                values[p.Name] = new DynamicObjectCollection(p.ItemType);
            }
        }

        public DynamicObjectType DynamicObjectType { get; private set; }
        public DynamicObject Parent { get; set; }

        public object this[string name]
        {
            get { return values.TryGetValue(name, out var v) ? v : null; }
            set { values[name] = value; }
        }
    }

    public class DynamicObjectCollection : Collection<DynamicObject>
    {
        public DynamicObjectCollection(DynamicObjectType type) { DynamicCollectionItemPropertyType = type; }
        public DynamicObjectType DynamicCollectionItemPropertyType { get; private set; }
    }
}
