// Stand-in of the K3 Cloud platform: the ORM property bag.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Kingdee.BOS.Orm.DataEntity
{
    public class DynamicObjectType
    {
        /// <summary>The entries' property names: each new object gets an empty collection for them.</summary>
        public List<string> EntryNames { get; } = new List<string>();
    }

    /// <summary>A property bag typed by DynamicObjectType; names are case-insensitive.</summary>
    public class DynamicObject
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public DynamicObject(DynamicObjectType type)
        {
            foreach (var name in type.EntryNames) values[name] = new DynamicObjectCollection();
        }

        public object this[string name]
        {
            get { return values.TryGetValue(name, out var v) ? v : null; }
            set { values[name] = value; }
        }
    }

    public class DynamicObjectCollection : Collection<DynamicObject> { }
}
