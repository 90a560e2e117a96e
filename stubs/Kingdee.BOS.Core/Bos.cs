// Stand-in of the K3 Cloud platform: context, resources, utilities and JSON types.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;

namespace Kingdee.BOS
{
    public enum KDDbType { String, Int32, Int64, DateTime, udt_nvarchartable, udt_inttable, Object, AnsiString = String }

    public enum DatabaseType { MS_SQL_Server, Oracle, ORACLE = Oracle, Oracle12 }

    public class SqlParam
    {
        public SqlParam(string name, KDDbType type, object value) { Name = name; DbType = type; Value = value; }
        public string Name { get; private set; }
        public KDDbType DbType { get; private set; }
        public object Value { get; private set; }
    }

    public class OrganizationInfo
    {
        public long ID { get; set; }
        public string Name { get; set; }
        public string AcctOrgType { get; set; }
        public string FunctionIds { get; set; }
    }

    /// <summary>The current organisation and the user's language.</summary>
    public class Context
    {
        public OrganizationInfo CurrentOrganizationInfo { get; set; } = new OrganizationInfo();
        public CultureInfo UserLocale { get; set; } = new CultureInfo(2052);
        public CultureInfo DefaultLocale { get; set; } = new CultureInfo(2052);
        public long UserId { get; set; } = 1;
        public string UserName { get; set; }
        /// <summary>The data centre (database) of the session.</summary>
        public string DBId { get; set; } = "K3";
        /// <summary>The client's address.</summary>
        public string IpAddress { get; set; } = "127.0.0.1";
        /// <summary>The SQL the platform speaks (the stand-in database takes the T-SQL forms the plug-ins write).</summary>
        public DatabaseType DatabaseType { get { return DatabaseType.MS_SQL_Server; } }
        /// <summary>The kind of client (web, desktop or mobile).</summary>
        public ClientType ClientType { get; set; } = ClientType.WPF;
    }

    public enum ClientType { WPF, Html, Pocket }

    /// <summary>A text of the user's language; it is written to JSON as its text.</summary>
    [JsonConverter(typeof(LocaleValueConverter))]
    public class LocaleValue : IComparable
    {
        private string value;
        /// <summary>
        /// The language id is ignored and one text serves every language; the platform's
        /// LocaleValue keeps a text per language id.
        /// </summary>
        public LocaleValue(string value, int lcid) { this.value = value; }
        public LocaleValue(string value) : this(value, 2052) { }
        public override string ToString() { return value; }
        public string ToString(CultureInfo locale) { return value; }
        /// <summary>A caption given as a text of the user's language.</summary>
        public static implicit operator string(LocaleValue text) { return text?.value; }
        public object Clone() { return new LocaleValue(value, 2052); }
        public int CompareTo(object other) { return string.CompareOrdinal(value, Convert.ToString(other)); }

        /// <summary>Appends another text after a separator (no separator when this one is empty).</summary>
        public void Merger(string other, string separator, bool ignoreEmpty = false)
        {
            value = string.IsNullOrEmpty(value) ? other : value + separator + other;
        }

        public void Merger(LocaleValue other, string separator, bool ignoreEmpty = false) { Merger(Convert.ToString(other), separator, ignoreEmpty); }
    }

    public class LocaleValueConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) { return objectType == typeof(LocaleValue); }
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) { return new LocaleValue((string)reader.Value, 2052); }
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) { writer.WriteValue(value.ToString()); }
    }
}

namespace Kingdee.BOS.Resource
{
    public enum SubSystemType { FIN, BASE, SCM, BD, SCMC, MFG, BOS, REPORTMGR, FORM }

    public static class ResManager
    {
        public static string LoadKDString(string text, string id) { return text; }
        /// <summary>
        /// Returns the given text as it is; the platform looks the id up in its resources for the
        /// user's language.
        /// </summary>
        public static string LoadKDString(string text, string id, string subSystem, params object[] args) { return text; }
        public static string LoadKDString(string text, string id, SubSystemType subSystem, params object[] args) { return text; }
    }
}

namespace Kingdee.BOS.Util
{
    [AttributeUsage(AttributeTargets.Class)]
    public class HotUpdateAttribute : Attribute { }

    /// <summary>The platform's serializer of objects (a context) to JSON.</summary>
    public static class KDObjectConverter
    {
        public static string SerializeObject(object obj) { return Newtonsoft.Json.JsonConvert.SerializeObject(obj); }
        public static T DeserializeObject<T>(string json) { return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json); }
    }

    public static class StringUtils
    {
        public static bool EqualsIgnoreCase(this string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        public static bool IsNullOrEmptyOrWhiteSpace(this string s) { return string.IsNullOrWhiteSpace(s); }
        public static bool IsEmpty(string s) { return string.IsNullOrEmpty(s); }
        /// <summary>Joins two filter conditions with the operator; an empty one is left out.</summary>
        public static string JoinFilterString(string a, string b, string op)
        {
            if (string.IsNullOrWhiteSpace(a)) return b ?? "";
            return string.IsNullOrWhiteSpace(b) ? a : "(" + a + ") " + op + " (" + b + ")";
        }
    }

    public static class PropertyUtil
    {
        /// <summary>A public property's value of an object, by name; null when it has none.</summary>
        public static object GetPropertyValue(object obj, string name)
        {
            return obj?.GetType().GetProperty(name)?.GetValue(obj);
        }
    }

    public static class ObjectUtils
    {
        public static bool IsNullOrEmpty(this object o) { return o == null || o is DBNull || (o is string s && s.Length == 0); }
        public static bool IsNullOrEmptyOrWhiteSpace(this object o) { return IsNullOrEmpty(o) || string.IsNullOrWhiteSpace(Convert.ToString(o)); }
        public static string Object2String(object o) { return o == null || o is DBNull ? "" : Convert.ToString(o); }
    }

    public static class DynamicObjectUtils
    {
        /// <summary>Whether the object's type has the property.</summary>
        public static bool Contains(this Kingdee.BOS.Orm.DataEntity.DynamicObject obj, string name) { return obj.DynamicObjectType.Properties.Contains(name); }
    }

    public static class ListUtils
    {
        public static bool IsEmpty<T>(this IEnumerable<T> list) { return list == null || !list.Any(); }
    }

    public static class SequentialGuid
    {
        public static Guid NewGuid() { return Guid.NewGuid(); }
    }
}

namespace Kingdee.BOS.JSON
{
    public class JSONObject : Dictionary<string, object>
    {
        public void Put(string key, object value) { this[key] = value; }
        public object Get(string key) { return TryGetValue(key, out var v) ? v : null; }
        public T GetValue<T>(string key, T defaultValue) { var v = Get(key); return v == null ? defaultValue : (T)System.Convert.ChangeType(v is Newtonsoft.Json.Linq.JValue j ? j.Value : v, typeof(T)); }
        public static JSONObject Parse(string json) { return JsonConvert.DeserializeObject<JSONObject>(json); }
        public override string ToString() { return JsonConvert.SerializeObject(this); }
    }

    public class JSONArray : List<object>
    {
        public JSONArray() { }
        /// <summary>The array of a JSON text; its objects are JSONObjects.</summary>
        public JSONArray(string json)
        {
            foreach (var item in Newtonsoft.Json.Linq.JArray.Parse(json)) Add(item is Newtonsoft.Json.Linq.JObject o ? o.ToObject<JSONObject>() : (object)item.ToString());
        }

        public override string ToString() { return JsonConvert.SerializeObject(this); }
    }
}
