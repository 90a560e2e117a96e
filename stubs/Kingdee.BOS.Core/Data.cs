// Stand-in of the K3 Cloud platform: data access on PostgreSQL, with the platform's KSQL translated in a few plain steps.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Newtonsoft.Json;
using Npgsql;
using NpgsqlTypes;

namespace Kingdee.BOS.App.Data
{
    /// <summary>A transaction scope of the platform; the stand-in database writes each statement at once (no rollback).</summary>
    public class KDTransactionScope : IDisposable
    {
        public KDTransactionScope(System.Transactions.TransactionScopeOption option) { }
        public void Complete() { }
        public void Dispose() { }
    }

    /// <summary>The platform's database session scope; the stand-in has one connection a call.</summary>
    public class SessionScope : IDisposable
    {
        public void Dispose() { }
    }

    public static class DBUtils
    {
        public static int Execute(Context ctx, string strSQL)
        {
            return Database.Execute(strSQL);
        }

        public static int Execute(Context ctx, string strSQL, params SqlParam[] paramList) { return Execute(ctx, strSQL, paramList.ToList()); }

        public static DataSet ExecuteDataSet(Context ctx, string strSQL)
        {
            var set = new DataSet();
            set.Tables.Add(Database.Query(strSQL));
            return set;
        }

        /// <summary>A session's temporary table of the name and the columns "(...)" (made anew); its name.</summary>
        public static string CreateSessionTemplateTable(Context ctx, string name, string columns)
        {
            Execute(ctx, "DROP TABLE IF EXISTS " + name);
            Execute(ctx, "CREATE TABLE " + name + " " + columns);
            return name;
        }

        public static void DropSessionTemplateTable(Context ctx, string name) { Execute(ctx, "DROP TABLE IF EXISTS " + name); }

        /// <summary>Runs the statements one by one.</summary>
        public static void ExecuteBatch(Context ctx, List<string> sqls, int batchSize)
        {
            foreach (var sql in sqls) Execute(ctx, sql);
        }

        public static int Execute(Context ctx, string strSQL, List<SqlParam> paramList)
        {
            return Database.Execute(strSQL, paramList);
        }

        /// <summary>The first column of the first row, or the default when there is none.</summary>
        public static T ExecuteScalar<T>(Context ctx, string strSQL, T defaultValue, params SqlParam[] paramList)
        {
            var value = Database.Scalar(strSQL, paramList);
            return value == null || value is DBNull ? defaultValue : (T)Convert.ChangeType(value, typeof(T));
        }

        public static IEnumerable<IDataRecord> ExecuteEnumerable(Context ctx, string strSQL, CommandType cmdtype, params SqlParam[] paramList)
        {
            using (var reader = Database.Query(strSQL, paramList).CreateDataReader())
            {
                while (reader.Read()) yield return reader;
            }
        }

        public static IDataReader ExecuteReader(Context ctx, string strSQL, List<SqlParam> paramList)
        {
            return Database.Query(strSQL, paramList).CreateDataReader();
        }

        public static DynamicObjectCollection ExecuteDynamicObject(Context ctx, string strSQL, DynamicObjectType dataEntityType = null, IDictionary<string, Type> columnTypes = null, CommandType commandType = CommandType.Text, params SqlParam[] parameters)
        {
            var table = Database.Query(strSQL, parameters);
            var type = dataEntityType ?? new DynamicObjectType();
            var result = new DynamicObjectCollection();
            foreach (DataRow row in table.Rows)
            {
                var obj = new DynamicObject(type);
                foreach (DataColumn col in table.Columns)
                {
                    obj[col.ColumnName] = row[col];
                }
                result.Add(obj);
            }
            return result;
        }
    }

    /// <summary>The PostgreSQL database behind the stand-in (K3_DB), and the KSQL rewrite.</summary>
    public static class Database
    {
        public static string ConnectionString
        {
            get { return Environment.GetEnvironmentVariable("K3_DB") ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres;Database=k3"; }
        }

        /// <summary>Translates KSQL (SQL Server-like) into PostgreSQL; text literals are left as they are.</summary>
        public static string Translate(string sql)
        {
            sql = MergeToUpdate(StripComments(sql));
            // SQL Server's UPDATE alias SET ... FROM table alias INNER JOIN ...: UPDATE table AS alias ... FROM the joined tables WHERE the first join's condition
            sql = Regex.Replace(sql, @"\bUPDATE\s+(\w+)\s+SET\s+(.+?)\s+FROM\s+(\w+)\s+\1\s+INNER\s+JOIN\s+(\w+)\s+(\w+)\s+ON\s*\(([^()]*)\)(.*?)(?:\s+WHERE\s+([^;]*?))?\s*(;|$)",
                m => string.Format("UPDATE {0} AS {1} SET {2} FROM {3} {4}{5} WHERE ({6}){7}{8}", m.Groups[3].Value, m.Groups[1].Value, Regex.Replace(m.Groups[2].Value, @"(^|,)\s*\w+\.(\w+)\s*=", "$1 $2="),
                    m.Groups[4].Value, m.Groups[5].Value, m.Groups[7].Value, m.Groups[6].Value, m.Groups[8].Success ? " AND (" + m.Groups[8].Value + ")" : "", m.Groups[9].Value),
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            sql = Regex.Replace(sql, @"\bIF\s+NOT\s+EXISTS\s*\(\s*SELECT\s+1\s+FROM\s+KSQL_USERTABLES\s+WHERE\s+KSQL_TABNAME\s*=\s*'(\w+)'\s*\)\s*CREATE\s+TABLE\s+\1\b", "CREATE TABLE IF NOT EXISTS $1", RegexOptions.IgnoreCase);
            var parts = Regex.Split(sql, "('(?:[^']|'')*')");
            for (int i = 0; i < parts.Length; i += 2)
            {
                // SQL Server takes a no-break space for a space, and names a column as SELECT name=expression
                parts[i] = parts[i].Replace('\u00A0', ' ');
                parts[i] = Regex.Replace(parts[i], @"\bSELECT\s+(\w+)\s*=\s*(?!\()([^,]+?)\s+FROM\b", "SELECT $2 AS $1 FROM", RegexOptions.IgnoreCase);
                parts[i] = Regex.Replace(parts[i], @"\s*WITH\s*\(\s*NOLOCK\s*\)", "", RegexOptions.IgnoreCase);
                parts[i] = Regex.Replace(parts[i], @"(\w?)\[(\w+)\]", m => m.Groups[1].Value + (m.Groups[1].Value.Length > 0 ? " " : "") + m.Groups[2].Value);
                parts[i] = Regex.Replace(parts[i], @"\bnvarchar\b", "varchar", RegexOptions.IgnoreCase);
                parts[i] = Regex.Replace(parts[i], @"\bdatetime\b", "timestamp", RegexOptions.IgnoreCase);
                parts[i] = Regex.Replace(parts[i], @"\bISNULL\s*\(", "COALESCE(", RegexOptions.IgnoreCase);
                parts[i] = Regex.Replace(parts[i], @"\bTHEN\s+UPDATE\s+SET\s+\w+\.", "THEN UPDATE SET ", RegexOptions.IgnoreCase);
                parts[i] = Regex.Replace(parts[i], @"\bTABLE\s*\(\s*(fn_StrSplit\s*\(@\w+\s*,)", "ROWS FROM($1", RegexOptions.IgnoreCase);
                // SQL Server runs statements one after another without a separating semicolon
                parts[i] = Regex.Replace(parts[i], @"(?<=[^;\s])(\s*\n\s*)(?=INSERT\s+INTO\b)", ";$1", RegexOptions.IgnoreCase);
            }
            sql = string.Join("", parts);
            sql = Regex.Replace(sql, @"\bIF\s+NOT\s+EXISTS\s*\(\s*SELECT\s+1\s+FROM\s+KSQL_INDEXES\s+WHERE\s+KSQL_INDNAME\s*=\s*'(\w+)'\s*\)\s*CREATE\s+INDEX\s+\1\b", "CREATE INDEX IF NOT EXISTS $1", RegexOptions.IgnoreCase);
            // a select list's name=(subquery) and CONVERT(type, value)
            sql = Rewrite(sql, @"(?<=(?:\bSELECT|,)\s*)(\w+)\s*=\s*\(", (m, inner) => "(" + inner + ") AS " + m.Groups[1].Value,
                before => Regex.Matches(SameLevel(before), @"\b(SELECT|SET|WHERE|ON|AND|OR|VALUES|WHEN)\b", RegexOptions.IgnoreCase).Cast<Match>().LastOrDefault()?.Value.ToUpperInvariant() == "SELECT");
            sql = Rewrite(sql, @"\bCONVERT\s*\(", (m, inner) => "CAST(" + inner.Substring(inner.IndexOf(',') + 1) + " AS " + inner.Substring(0, inner.IndexOf(',')).Trim() + ")");
            // TOP n: LIMIT n at the end of its (sub)query
            Match top;
            while ((top = Regex.Match(sql, @"\bSELECT\s+TOP\s+\(?(\d+)\)?\s+", RegexOptions.IgnoreCase)).Success)
            {
                int depth = 0, end = sql.Length;
                for (int i = top.Index; i < sql.Length; i++)
                {
                    if (sql[i] == '(') depth++;
                    if (sql[i] == ')' && --depth < 0) { end = i; break; }
                }
                var body = sql.Substring(top.Index + top.Length, end - top.Index - top.Length);
                var tail = end == sql.Length && body.TrimEnd().EndsWith(";") ? ";" : "";
                sql = sql.Substring(0, top.Index) + "SELECT " + body.TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[1].Value + tail + sql.Substring(end);
            }
            return sql;
        }

        /// <summary>The statement without its line comments (-- to the end of the line, outside text literals).</summary>
        private static string StripComments(string sql)
        {
            var text = new System.Text.StringBuilder();
            bool literal = false;
            for (int i = 0; i < sql.Length; i++)
            {
                if (sql[i] == '\'') literal = !literal;
                if (!literal && sql[i] == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    while (i < sql.Length && sql[i] != '\n') i++;
                    if (i < sql.Length) text.Append('\n');
                    continue;
                }
                text.Append(sql[i]);
            }
            return text.ToString();
        }

        /// <summary>The text before a point that is at its parenthesis level (inner groups left out), back to the group that holds it.</summary>
        private static string SameLevel(string before)
        {
            var kept = new System.Text.StringBuilder();
            int depth = 0;
            for (int i = before.Length - 1; i >= 0; i--)
            {
                if (before[i] == ')') depth++;
                else if (before[i] == '(' && --depth < 0) break;
                else if (depth == 0) kept.Insert(0, before[i]);
            }
            return kept.ToString();
        }

        /// <summary>Rewrites each match whose pattern ends with an opening parenthesis, given the text up to its closing one.</summary>
        private static string Rewrite(string sql, string pattern, Func<Match, string, string> replace, Func<string, bool> applies = null)
        {
            Match m;
            int start = 0;
            while ((m = Regex.Match(sql.Substring(start), pattern, RegexOptions.IgnoreCase)).Success)
            {
                if (applies != null && !applies(sql.Substring(0, start + m.Index)))
                {
                    start += m.Index + m.Length;
                    continue;
                }
                int open = start + m.Index + m.Length - 1, depth = 0, close = open;
                for (; close < sql.Length; close++)
                {
                    if (sql[close] == '(') depth++;
                    if (sql[close] == ')' && --depth == 0) break;
                }
                if (close >= sql.Length) break;
                var text = replace(m, sql.Substring(open + 1, close - open - 1));
                sql = sql.Substring(0, start + m.Index) + text + sql.Substring(close + 1);
                start = start + m.Index + text.Length;
            }
            return sql;
        }

        /// <summary>A MERGE that only updates matched rows becomes UPDATE ... FROM, whose row count the driver reports.</summary>
        private static string MergeToUpdate(string sql)
        {
            int start = 0;
            Match m;
            while ((m = Regex.Match(sql.Substring(start), @"\bMERGE\s+INTO\s+(\w+)\s+(?:AS\s+)?(\w+)\s+USING\s*", RegexOptions.IgnoreCase)).Success)
            {
                int begin = start + m.Index, pos = start + m.Index + m.Length, depth = 0, end = pos;
                if (pos < sql.Length && sql[pos] == '(')
                {
                    for (end = pos; end < sql.Length; end++)
                    {
                        if (sql[end] == '(') depth++;
                        if (sql[end] == ')' && --depth == 0) break;
                    }
                    end++;
                }
                else end = Regex.Match(sql.Substring(pos), @"^\w+").Length + pos;
                var rest = Regex.Match(sql.Substring(end), @"^\s*(?:AS\s+)?(\w+)\s+ON\s+(.+?)\s+WHEN\s+MATCHED\s+THEN\s+UPDATE\s+SET\s+([^;]+?)\s*(;|$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (!rest.Success || Regex.IsMatch(rest.Groups[3].Value, @"\bWHEN\s+NOT\s+MATCHED\b", RegexOptions.IgnoreCase))
                {
                    start = end;
                    continue;
                }
                var sets = Regex.Replace(rest.Groups[3].Value, @"(^|,)\s*\w+\.(\w+)\s*=", "$1 $2=");
                var update = string.Format("UPDATE {0} AS {1} SET {2} FROM {3} AS {4} WHERE {5}{6}", m.Groups[1].Value, m.Groups[2].Value, sets,
                    sql.Substring(pos, end - pos), rest.Groups[1].Value, rest.Groups[2].Value, rest.Groups[4].Value);
                sql = sql.Substring(0, begin) + update + sql.Substring(end + rest.Length);
                start = begin + update.Length;
            }
            return sql;
        }

        public static NpgsqlConnection Open()
        {
            var conn = new NpgsqlConnection(ConnectionString);
            conn.Open();
            return conn;
        }

        private static NpgsqlCommand Command(NpgsqlConnection conn, string sql, IEnumerable<SqlParam> ps)
        {
            var cmd = new NpgsqlCommand(Translate(sql), conn);
            foreach (var p in ps ?? Enumerable.Empty<SqlParam>())
            {
                // like SQL Server, let the database convert a parameter to the column's type
                if (p.DbType == KDDbType.udt_nvarchartable)
                {
                    cmd.Parameters.Add(new NpgsqlParameter(p.Name.TrimStart('@'), NpgsqlDbType.Array | NpgsqlDbType.Text) { Value = ((System.Collections.IEnumerable)p.Value).Cast<object>().Select(Convert.ToString).ToArray() });
                    continue;
                }
                // an array object is a list parameter: numbers as a bigint list, others as text
                if (p.DbType == KDDbType.Object && p.Value is Array array)
                {
                    var items = array.Cast<object>().ToArray();
                    bool numbers = items.All(i => long.TryParse(Convert.ToString(i), out _));
                    cmd.Parameters.Add(numbers ? new NpgsqlParameter(p.Name.TrimStart('@'), NpgsqlDbType.Array | NpgsqlDbType.Bigint) { Value = items.Select(Convert.ToInt64).ToArray() }
                        : new NpgsqlParameter(p.Name.TrimStart('@'), NpgsqlDbType.Array | NpgsqlDbType.Text) { Value = items.Select(Convert.ToString).ToArray() });
                    continue;
                }
                if (p.DbType == KDDbType.udt_inttable)
                {
                    cmd.Parameters.Add(new NpgsqlParameter(p.Name.TrimStart('@'), NpgsqlDbType.Array | NpgsqlDbType.Bigint) { Value = ((System.Collections.IEnumerable)p.Value).Cast<object>().Select(Convert.ToInt64).ToArray() });
                    continue;
                }
                bool asText = p.Value == null || p.DbType == KDDbType.String;
                cmd.Parameters.Add(asText
                    ? new NpgsqlParameter(p.Name.TrimStart('@'), NpgsqlDbType.Unknown) { Value = p.Value == null ? DBNull.Value : (object)Convert.ToString(p.Value, System.Globalization.CultureInfo.InvariantCulture) }
                    : new NpgsqlParameter(p.Name.TrimStart('@'), p.Value));
            }
            return cmd;
        }

        public static DataTable Query(string sql, IEnumerable<SqlParam> ps = null)
        {
            using (var conn = Open())
            using (var cmd = Command(conn, sql, ps))
            using (var reader = cmd.ExecuteReader())
            {
                var table = new DataTable();
                table.Load(reader);
                return table;
            }
        }

        public static int Execute(string sql, IEnumerable<SqlParam> ps = null)
        {
            using (var conn = Open())
            using (var cmd = Command(conn, sql, ps))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        public static object Scalar(string sql, IEnumerable<SqlParam> ps = null)
        {
            using (var conn = Open())
            using (var cmd = Command(conn, sql, ps))
            {
                return cmd.ExecuteScalar();
            }
        }

        public static long NextId()
        {
            return Convert.ToInt64(Scalar("SELECT nextval('K3_SEQ')"));
        }

        /// <summary>Creates the database if it is missing (or anew when reset), with the schema of stubs/db/ and db/.</summary>
        public static void Create(bool reset)
        {
            var builder = new NpgsqlConnectionStringBuilder(ConnectionString);
            var name = builder.Database;
            builder.Database = "postgres";
            using (var conn = new NpgsqlConnection(builder.ConnectionString))
            {
                conn.Open();
                bool exists = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname=@n", conn) { Parameters = { new NpgsqlParameter("n", name) } }.ExecuteScalar() != null;
                if (exists && !reset) return;
                if (exists) new NpgsqlCommand("DROP DATABASE \"" + name + "\" WITH (FORCE)", conn).ExecuteNonQuery();
                new NpgsqlCommand("CREATE DATABASE \"" + name + "\"", conn).ExecuteNonQuery();
            }
            NpgsqlConnection.ClearAllPools();
            var root = MetadataStore.Root;
            using (var conn = Open())
            {
                foreach (var dir in new[] { Path.Combine(root, "stubs", "db"), Path.Combine(root, "db") })
                {
                    foreach (var file in Directory.GetFiles(dir, "*.sql").OrderBy(f => f, StringComparer.Ordinal))
                    {
                        new NpgsqlCommand(System.IO.File.ReadAllText(file), conn).ExecuteNonQuery();
                    }
                }
            }
        }
    }

    /// <summary>Reads and writes a form's objects through its metadata: the head table, one table a entry (keyed to the head's key, ordered by FSEQ).</summary>
    public static class DataStore
    {
        public static List<DynamicObject> Load(BusinessInfo info, string where = null, params SqlParam[] ps)
        {
            var head = info.Entrys[0];
            var result = new List<DynamicObject>();
            if (head.TableName == null) return result;
            var rows = Database.Query("SELECT * FROM " + head.TableName + " t0" + (where == null ? "" : " WHERE " + where) + " ORDER BY " + head.EntryPkFieldName, ps);
            foreach (DataRow row in rows.Rows)
            {
                var obj = new DynamicObject(head.DynamicObjectType);
                obj["Id"] = row[head.EntryPkFieldName] is string key ? (object)key : Convert.ToInt64(row[head.EntryPkFieldName]);
                Fill(obj, head, row);
                foreach (var entry in info.Entrys.Skip(1).Where(e => e.TableName != null && !(e is SubEntryEntity))) LoadRows(info, entry, obj, head.EntryPkFieldName);
                result.Add(obj);
            }
            return result;
        }

        /// <summary>Loads the rows of an entry whose parent key column holds the parent's key, and their sub-entries' rows.</summary>
        private static void LoadRows(BusinessInfo info, Entity entry, DynamicObject parent, string parentKey)
        {
            var coll = (DynamicObjectCollection)parent[entry.EntryName];
            var entryRows = Database.Query("SELECT * FROM " + entry.TableName + " WHERE " + parentKey + "=@id ORDER BY FSEQ", new[] { new SqlParam("@id", KDDbType.Int64, parent["Id"]) });
            foreach (DataRow er in entryRows.Rows)
            {
                var item = new DynamicObject(entry.DynamicObjectType);
                item["Id"] = Convert.ToInt64(er[entry.EntryPkFieldName]);
                item["Seq"] = Convert.ToInt32(er["FSEQ"]);
                Fill(item, entry, er);
                coll.Add(item);
                foreach (var sub in info.Entrys.OfType<SubEntryEntity>().Where(s => s.ParentEntity == entry && s.TableName != null)) LoadRows(info, sub, item, entry.EntryPkFieldName);
            }
        }

        /// <summary>Writes the rows of an entry under the parent's key, and their sub-entries' rows: a row already in the table is updated
        /// in place (only the metadata's columns, so columns that plug-ins wrote with SQL stay), a new one inserted, a removed one deleted with its sub-entries' rows.</summary>
        private static void WriteRows(BusinessInfo info, Entity entry, DynamicObject parent, string parentKey)
        {
            int seq = 1;
            var kept = new List<long>();
            var subs = info.Entrys.OfType<SubEntryEntity>().Where(s => s.ParentEntity == entry && s.TableName != null).ToList();
            foreach (var item in (DynamicObjectCollection)parent[entry.EntryName])
            {
                bool isNew = Convert.ToInt64(item["Id"] ?? 0L) == 0;
                if (isNew) item["Id"] = Database.NextId();
                item["Seq"] = seq++;
                kept.Add(Convert.ToInt64(item["Id"]));
                Write(entry, item, entry.EntryPkFieldName, isNew, new SqlParam("@" + parentKey, KDDbType.Int64, parent["Id"]));
                foreach (var sub in subs) WriteRows(info, sub, item, entry.EntryPkFieldName);
            }
            var ps = new[] { new SqlParam("@id", KDDbType.Int64, parent["Id"]), new SqlParam("@kept", KDDbType.udt_inttable, kept) };
            string removed = string.Format("SELECT {0} FROM {1} WHERE {2}=@id AND {0}<>ALL(@kept)", entry.EntryPkFieldName, entry.TableName, parentKey);
            foreach (var sub in subs) Database.Execute(string.Format("DELETE FROM {0} WHERE {1} IN ({2})", sub.TableName, entry.EntryPkFieldName, removed), ps);
            Database.Execute(string.Format("DELETE FROM {0} WHERE {1} IN ({2})", entry.TableName, entry.EntryPkFieldName, removed), ps);
        }

        /// <summary>Deletes a bill's entry rows: the sub-entries' rows first.</summary>
        private static void DeleteRows(BusinessInfo info, object pk)
        {
            var head = info.Entrys[0];
            foreach (var sub in info.Entrys.OfType<SubEntryEntity>().Where(s => s.TableName != null))
            {
                Database.Execute(string.Format("DELETE FROM {0} WHERE {1} IN (SELECT {1} FROM {2} WHERE {3}=@id)", sub.TableName, sub.ParentEntity.EntryPkFieldName, sub.ParentEntity.TableName, head.EntryPkFieldName),
                    new[] { new SqlParam("@id", KDDbType.String, pk) });
            }
            foreach (var entry in info.Entrys.Skip(1).Where(e => e.TableName != null && e.TableName != head.TableName && !(e is SubEntryEntity)))
            {
                Database.Execute("DELETE FROM " + entry.TableName + " WHERE " + head.EntryPkFieldName + "=@id", new[] { new SqlParam("@id", KDDbType.String, pk) });
            }
        }

        private static void Fill(DynamicObject obj, Entity entity, DataRow row)
        {
            foreach (var field in entity.Fields.Where(f => f.FieldName != null && row.Table.Columns.Contains(f.FieldName)))
            {
                SetFieldValue(obj, field, row[field.FieldName]);
            }
        }

        /// <summary>Stores a value by the field's type; a base-data value is the referenced object, its id in "&lt;Name&gt;_Id".</summary>
        public static void SetFieldValue(DynamicObject obj, Field field, object value)
        {
            if (field is LotField lot)
            {
                // a lot is kept as its number (text); its object is the lot master of that number, when there is one
                var text = value is DynamicObject l ? Convert.ToString(l["Number"]) : value == null || value is DBNull ? "" : Convert.ToString(value);
                var master = value as DynamicObject ?? (text == "" ? null : LoadReference(lot.LookUpObject.FormId, null, text));
                obj[lot.TextPropertyName] = text;
                obj[field.PropertyName] = master;
                obj[field.PropertyName + "_Id"] = master?["Id"] ?? 0L;
                return;
            }
            value = field.Convert(value);
            if (field is BaseDataField || field is RelatedFlexGroupField)
            {
                var refFormId = (field as BaseDataField)?.LookUpObject.FormId ?? ((RelatedFlexGroupField)field).RelateFlexBusinessInfo.GetForm().Id;
                var reference = value as DynamicObject ?? LoadReference(refFormId, value ?? 0L);
                obj[field.PropertyName] = reference;
                obj[field.PropertyName + "_Id"] = reference != null ? reference["Id"] : MetadataStore.Load(refFormId)?.BusinessInfo.GetForm().TextKey == true ? (object)"" : 0L;
                return;
            }
            obj[field.PropertyName] = value;
        }

        /// <summary>Loads the referenced base-data object by id (a number, or a text key such as a form id), or by its number among those the filter leaves.</summary>
        public static DynamicObject LoadReference(string formId, object id, string number = null, string filter = null)
        {
            if ((id == null || Equals(id, 0L) || Equals(id, "")) && number == null) return null;
            var meta = MetadataStore.Load(formId);
            if (meta == null) return null;
            var info = meta.BusinessInfo;
            var numberField = info.Entrys[0].Fields.FirstOrDefault(f => f.PropertyName == "Number");
            var found = number == null
                ? Load(info, info.Entrys[0].EntryPkFieldName + "=@id", new SqlParam("@id", KDDbType.String, id))
                : Load(info, numberField.FieldName + "=@no" + (string.IsNullOrWhiteSpace(filter) ? "" : " AND (" + filter + ")"), new SqlParam("@no", KDDbType.String, number));
            return found.FirstOrDefault();
        }

        /// <summary>A new bill gets its creator and creation time (fields FCreatorId, FCreateDate) as the platform sets them.</summary>
        public static void Stamp(Context ctx, BusinessInfo info, DynamicObject obj)
        {
            if (Convert.ToInt64(obj["Id"] ?? 0L) != 0) return;
            foreach (var f in info.Entrys[0].Fields.Where(f => f.Key == "FCreatorId" || f.Key == "FCreateDate"))
            {
                obj[f.PropertyName] = f.Key == "FCreatorId" ? (object)ctx.UserId : DateTime.Now;
            }
        }

        /// <summary>Deletes an object's head row and its entry rows.</summary>
        public static void Delete(BusinessInfo info, object pk)
        {
            var head = info.Entrys[0];
            DeleteRows(info, pk);
            Database.Execute("DELETE FROM " + head.TableName + " WHERE " + head.EntryPkFieldName + "=@id", new[] { new SqlParam("@id", KDDbType.String, pk) });
        }

        /// <summary>Inserts or updates the object; entry rows are updated in place, new ones inserted, removed ones deleted. New keys come from K3_SEQ.</summary>
        public static void Save(BusinessInfo info, DynamicObject obj)
        {
            var head = info.Entrys[0];
            bool isNew = Convert.ToInt64(obj["Id"] ?? 0L) == 0;
            if (isNew) obj["Id"] = Database.NextId();
            // a new bill without a number gets one from the form's coding rule: the form id and the key
            if (isNew && info.BillNoField != null && string.IsNullOrEmpty(Convert.ToString(obj[info.BillNoField.PropertyName]))) obj[info.BillNoField.PropertyName] = info.GetForm().Id + obj["Id"];
            Write(head, obj, head.EntryPkFieldName, isNew, null);
            foreach (var entry in info.Entrys.Skip(1).Where(e => e.TableName != null && !(e is SubEntryEntity))) WriteRows(info, entry, obj, head.EntryPkFieldName);
        }

        private static void Write(Entity entity, DynamicObject obj, string pk, bool insert, SqlParam parentKey)
        {
            var ps = new List<SqlParam> { new SqlParam("@" + pk, KDDbType.Int64, obj["Id"]) };
            if (parentKey != null)
            {
                ps.Add(parentKey);
                ps.Add(new SqlParam("@FSEQ", KDDbType.Int64, obj["Seq"]));
            }
            foreach (var field in entity.Fields.Where(f => f.FieldName != null))
            {
                ps.Add(new SqlParam("@" + field.FieldName, KDDbType.String, ValueOf(obj, field)));
            }
            var cols = ps.Select(p => p.Name.Substring(1)).ToList();
            // an object with a key is updated; one whose key a plug-in gave (no row yet) is inserted
            if (!insert && (cols.Count == 1 ? Database.Scalar(string.Format("SELECT 1 FROM {0} WHERE {1}=@{1}", entity.TableName, pk), ps) != null
                : Database.Execute(string.Format("UPDATE {0} SET {1} WHERE {2}=@{2}", entity.TableName, string.Join(",", cols.Skip(1).Select(c => c + "=@" + c)), pk), ps) > 0)) return;
            Database.Execute(string.Format("INSERT INTO {0} ({1}) VALUES ({2})", entity.TableName, string.Join(",", cols), string.Join(",", ps.Select(p => p.Name))), ps);
        }

        /// <summary>A field's value as text for the database (a base-data field: the referenced id).</summary>
        public static string ValueOf(DynamicObject obj, Field field)
        {
            if (field is LotField lot) return ToText(obj[lot.TextPropertyName]);
            return ToText(field is BaseDataField || field is RelatedFlexGroupField ? obj[field.PropertyName + "_Id"] ?? 0L : obj[field.PropertyName]);
        }

        /// <summary>A value as text for the database to convert to the column's type.</summary>
        private static string ToText(object value)
        {
            if (value == null) return null;
            if (value is bool b) return b ? "1" : "0";
            if (value is DateTime d) return d.ToString("yyyy-MM-dd HH:mm:ss.fff");
            return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}

namespace Kingdee.BOS.Core.Permission
{
    public class BusinessObject
    {
        public string Id { get; set; }
    }

    /// <summary>An organisation of the user.</summary>
    public class OrgInfo
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string AcctOrgType { get; set; }
        public string FunctionIds { get; set; }
    }

    public class PermissionAuthResult
    {
        public bool Passed { get; set; }
    }

    /// <summary>A saved filter scheme (data rule): its row in a table, and the condition it holds.</summary>
    public class DataRule
    {
        public string Id { get; set; }
        public string DataRuleFormId { get; set; }
        public string DataRuleTable { get; set; }
        public string PrimaryKey { get; set; }
        public string FilterString { get; set; }
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    using Kingdee.BOS.App.Data;
    using Kingdee.BOS.Core.Permission;

    public static class BusinessDataServiceHelper
    {
        /// <summary>The objects of the form that the filter (OQLFilter, on its head's columns) leaves; the selector is not used.</summary>
        public static DynamicObject[] Load(Context ctx, BusinessInfo businessInfo, object selector = null, object filter = null)
        {
            return DataStore.Load(businessInfo, (filter as OQLFilter)?.Filter).ToArray();
        }

        /// <summary>The objects of a form that the filter on its columns leaves: on the head's, else on an entry's (an object with such a row).</summary>
        public static DynamicObject[] Load(Context ctx, string formId, List<SelectorItemInfo> selector, OQLFilter filter)
        {
            return LoadWhere(ctx, formId, filter?.Filter);
        }

        /// <summary>The objects of a form that the condition on its columns leaves: on the head's, else on an entry's (an object with such a row).</summary>
        internal static DynamicObject[] LoadWhere(Context ctx, string formId, string filter, params SqlParam[] ps)
        {
            var info = MetaDataServiceHelper.GetFormMetaData(ctx, formId).BusinessInfo;
            try
            {
                return DataStore.Load(info, filter, ps).ToArray();
            }
            catch (PostgresException ex) when (ex.SqlState == "42703" && info.Entrys.Count > 1)
            {
                var head = info.Entrys[0];
                return DataStore.Load(info, string.Join(" OR ", info.Entrys.Skip(1).Where(e => e.TableName != null).Select(e => string.Format("EXISTS (SELECT 1 FROM {0} E WHERE E.{1}=t0.{1} AND ({2}))", e.TableName, head.EntryPkFieldName, filter))), ps).ToArray();
            }
        }

        public static DynamicObject[] Load(Context ctx, object[] pks, DynamicObjectType type)
        {
            return pks.Select(pk => LoadSingle(ctx, pk, type)).Where(o => o != null).ToArray();
        }

        /// <summary>The objects of the form; a query parameter's filter on field keys (KEY.FPROPERTY of base data, .Id its key) is applied.</summary>
        public static DynamicObject[] Load(Context ctx, DynamicObjectType type, object filter)
        {
            var info = FormOf(type);
            var where = (filter as Kingdee.BOS.Core.SqlBuilder.QueryBuilderParemeter)?.FilterClauseWihtKey;
            if (string.IsNullOrWhiteSpace(where)) return DataStore.Load(info).ToArray();
            // KEY.FPROPERTY[.Id]: the column of the referenced object's row
            where = System.Text.RegularExpressions.Regex.Replace(where, @"\b(F\w+)\.(F\w+)(\.Id)?\b", m =>
            {
                var field = info.GetField(m.Groups[1].Value) as BaseDataField;
                var lookup = field == null ? null : MetadataStore.Load(field.LookUpObject.FormId)?.BusinessInfo;
                var target = lookup?.GetField(m.Groups[2].Value);
                if (target == null) return m.Value;
                return string.Format("(SELECT r.{0} FROM {1} r WHERE r.{2}=t0.{3})", target.FieldName, lookup.Entrys[0].TableName, lookup.Entrys[0].EntryPkFieldName, field.FieldName);
            });
            return DataStore.Load(info, where).ToArray();
        }

        public static DynamicObject LoadSingle(Context ctx, object pk, BusinessInfo info) { return LoadSingle(ctx, pk, info.GetDynamicObjectType()); }
        public static DynamicObject LoadSingle(Context ctx, object pk, BusinessInfo info, Kingdee.BOS.Orm.OperateOption option) { return LoadSingle(ctx, pk, info); }
        public static DynamicObject LoadSingle(Context ctx, object pk, DynamicObjectType type, Kingdee.BOS.Orm.OperateOption option) { return LoadSingle(ctx, pk, type); }
        public static DynamicObject[] Load(Context ctx, object[] pks, DynamicObjectType type, Kingdee.BOS.Orm.OperateOption option) { return Load(ctx, pks, type); }

        /// <summary>Deletes the objects (and their entry rows) by key.</summary>
        public static void Delete(Context ctx, BusinessInfo info, object[] pks)
        {
            foreach (var pk in pks) DataStore.Delete(info, pk);
        }

        /// <summary>Saves the object as the form's Save operation does (no operation plug-ins).</summary>
        public static void Save(Context ctx, BusinessInfo info, DynamicObject obj, Kingdee.BOS.Orm.OperateOption option = null, string operationNumber = "")
        {
            DataStore.Stamp(ctx, info, obj);
            DataStore.Save(info, obj);
        }

        public static void Save(Context ctx, DynamicObject obj) { Save(ctx, FormOf(obj.DynamicObjectType), obj); }
        /// <summary>Saves the objects as the form's Save operation does; a success.</summary>
        public static Kingdee.BOS.Core.DynamicForm.IOperationResult Save(Context ctx, BusinessInfo info, DynamicObject[] objs, Kingdee.BOS.Orm.OperateOption option, string operationNumber)
        {
            foreach (var obj in objs) Save(ctx, info, obj, option, operationNumber);
            return new Kingdee.BOS.Core.DynamicForm.OperationResult();
        }
        public static void Save(Context ctx, DynamicObject[] objs) { foreach (var obj in objs) Save(ctx, obj); }

        private static BusinessInfo FormOf(DynamicObjectType type)
        {
            return MetadataStore.FormIds().Select(id => MetadataStore.Load(id).BusinessInfo).First(i => i.Entrys[0].DynamicObjectType == type);
        }

        /// <summary>The object of the form whose head has this type, by its key.</summary>
        public static DynamicObject LoadSingle(Context ctx, object pk, DynamicObjectType type)
        {
            var info = FormOf(type);
            return DataStore.Load(info, info.Entrys[0].EntryPkFieldName + "=@id", new SqlParam("@id", KDDbType.String, pk)).FirstOrDefault();
        }

        public static DynamicObject[] LoadFromCache(Context ctx, string formId, List<SelectorItemInfo> selector, OQLFilter filter)
        {
            return Load(ctx, formId, selector, filter);
        }

        public static DynamicObject[] LoadFromCache(Context ctx, object[] pks, DynamicObjectType type) { return Load(ctx, pks, type); }
    }

    public static class QueryServiceHelper
    {
        public static Kingdee.BOS.Core.SqlBuilder.QueryObject GetQueryObject(Context ctx, Kingdee.BOS.Core.SqlBuilder.QueryBuilderParemeter arg)
        {
            return new Kingdee.BOS.Core.SqlBuilder.QueryObject { FormId = arg.FormId, SelectItems = arg.SelectItems, Filter = arg.FilterClauseWihtKey, IsDistincted = arg.IsDistincted, Limit = arg.Limit };
        }

        /// <summary>The chosen fields of the form's objects that the filter leaves.</summary>
        public static DynamicObjectCollection GetDynamicObjectCollection(Context ctx, Kingdee.BOS.Core.SqlBuilder.QueryBuilderParemeter arg, List<SqlParam> paramList = null)
        {
            var result = new DynamicObjectCollection();
            var type = new DynamicObjectType();
            foreach (var obj in BusinessDataServiceHelper.LoadWhere(ctx, arg.FormId, arg.FilterClauseWihtKey, (paramList ?? arg.SqlParams).ToArray()))
            {
                var row = new DynamicObject(type);
                foreach (var item in arg.SelectItems) row[item.Key] = obj[item.Key.Substring(1)];
                result.Add(row);
            }
            return result;
        }
    }

    public static class FormMetaDataCache
    {
        public static FormMetadata GetCachedFormMetaData(Context ctx, string formId) { return MetadataStore.Load(formId); }
    }

    public static class MetaDataServiceHelper
    {
        public static FormMetadata GetFormMetaData(Context ctx, string formId) { return MetadataStore.Load(formId); }
        public static FormMetadata Load(Context ctx, string formId, bool loadReference = true) { return MetadataStore.Load(formId); }
    }

    public static class SystemParameterServiceHelper
    {
        /// <summary>A parameter of a parameter form, kept a row per key in T_BAS_SYSPARAMETER; null when not set.</summary>
        public static object GetParamter(Context ctx, long orgId, long acctBookId, string formId, string key, long userId = 0)
        {
            var value = Database.Scalar("SELECT FVALUE FROM T_BAS_SYSPARAMETER WHERE FORGID=@org AND FACCTBOOKID=@book AND FUSERID=@user AND FPARAMETEROBJID=@form AND FKEY=@key",
                new[] { new SqlParam("@org", KDDbType.Int64, orgId), new SqlParam("@book", KDDbType.Int64, acctBookId), new SqlParam("@user", KDDbType.Int64, userId),
                        new SqlParam("@form", KDDbType.String, formId), new SqlParam("@key", KDDbType.String, key) });
            return value is DBNull ? null : value;
        }

        /// <summary>A parameter form's data for an organisation: head fields from their rows, each entry from one row of JSON.</summary>
        public static DynamicObject Load(Context ctx, long orgId, long acctBookId, string formId, long userId = 0)
        {
            var info = MetadataStore.Load(formId).BusinessInfo;
            var obj = new DynamicObject(info.Entrys[0].DynamicObjectType);
            obj["Id"] = 0L;
            foreach (var f in info.Entrys[0].Fields) DataStore.SetFieldValue(obj, f, GetParamter(ctx, orgId, acctBookId, formId, f.Key, userId));
            foreach (var entity in info.Entrys.Skip(1))
            {
                var json = GetParamter(ctx, orgId, acctBookId, formId, entity.Key, userId) as string;
                var rows = (DynamicObjectCollection)obj[entity.EntryName];
                foreach (var values in JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(json ?? "[]"))
                {
                    var row = new DynamicObject(entity.DynamicObjectType);
                    row["Seq"] = rows.Count + 1;
                    foreach (var f in entity.Fields) DataStore.SetFieldValue(row, f, values.TryGetValue(f.Key, out var v) ? v : null);
                    rows.Add(row);
                }
            }
            return obj;
        }

        /// <summary>Stores a parameter form's data for an organisation, a row a head field and a row of JSON an entry.</summary>
        public static void Save(Context ctx, long orgId, long acctBookId, string formId, DynamicObject data, long userId = 0)
        {
            var info = MetadataStore.Load(formId).BusinessInfo;
            var values = new Dictionary<string, object>();
            foreach (var entity in info.Entrys)
            {
                if (entity is HeadEntity)
                {
                    foreach (var f in entity.Fields) values[f.Key] = DataStore.ValueOf(data, f);
                    continue;
                }
                values[entity.Key] = JsonConvert.SerializeObject(((DynamicObjectCollection)data[entity.EntryName]).Select(r => entity.Fields.ToDictionary(f => f.Key, f => DataStore.ValueOf(r, f))));
            }
            foreach (var kv in values)
            {
                var ps = new[] { new SqlParam("@org", KDDbType.Int64, orgId), new SqlParam("@book", KDDbType.Int64, acctBookId), new SqlParam("@user", KDDbType.Int64, userId),
                                 new SqlParam("@form", KDDbType.String, formId), new SqlParam("@key", KDDbType.String, kv.Key), new SqlParam("@value", KDDbType.String, kv.Value) };
                const string where = " WHERE FORGID=@org AND FACCTBOOKID=@book AND FUSERID=@user AND FPARAMETEROBJID=@form AND FKEY=@key";
                Database.Execute("DELETE FROM T_BAS_SYSPARAMETER" + where, ps);
                Database.Execute("INSERT INTO T_BAS_SYSPARAMETER (FORGID, FACCTBOOKID, FUSERID, FPARAMETEROBJID, FKEY, FVALUE) VALUES (@org, @book, @user, @form, @key, @value)", ps);
            }
        }
    }

    public static class BaseDataServiceHelper
    {
        /// <summary>Where base data are used: a line for each stored base-data field of any form that refers to one of them.</summary>
        public static List<string> CheckBaseDataRefInfo(Context ctx, string formId, object[] pks, Type pkFieldType)
        {
            var result = new List<string>();
            foreach (var info in MetadataStore.FormIds().Select(id => MetadataStore.Load(id).BusinessInfo))
            {
                foreach (var field in info.GetFieldList().OfType<BaseDataField>().Where(f => f.FieldName != null && f.Entity.TableName != null
                    && string.Equals(f.LookUpObject.FormId, formId, StringComparison.OrdinalIgnoreCase)))
                {
                    foreach (var pk in pks)
                    {
                        var sql = "SELECT COUNT(1) FROM " + field.Entity.TableName + " WHERE " + field.FieldName + "=@pk";
                        if (Convert.ToInt64(Database.Scalar(sql, new[] { new SqlParam("@pk", KDDbType.String, pk) })) > 0) result.Add(info.GetForm().Id + "." + field.Key + " = " + pk);
                    }
                }
            }
            return result;
        }
    }

    public static class TimeServiceHelper
    {
        public static DateTime GetUserDateTime(Context ctx) { return DateTime.Now; }
    }

    public static class PermissionServiceHelper
    {
        /// <summary>The condition of a saved filter scheme (the row's FFILTERSTRING).</summary>
        public static DataRule GetDataRule(Context ctx, DataRule rule)
        {
            rule.FilterString = Convert.ToString(Database.Scalar(string.Format("SELECT FFILTERSTRING FROM {0} WHERE {1}=@id", rule.DataRuleTable, rule.PrimaryKey),
                new[] { new SqlParam("@id", KDDbType.String, rule.Id) }));
            return rule;
        }

        /// <summary>Permission checks grant.</summary>
        public static PermissionAuthResult FuncPermissionAuth(Context ctx, BusinessObject bo, string permissionItemId)
        {
            return new PermissionAuthResult { Passed = true };
        }

        /// <summary>The user's organisations: all.</summary>
        public static List<OrgInfo> GetUserOrg(Context ctx)
        {
            return Database.Query("SELECT FORGID, FNAME FROM T_ORG_ORGANIZATIONS ORDER BY FORGID").Rows.Cast<DataRow>()
                .Select(r => new OrgInfo { Id = Convert.ToInt64(r[0]), Name = Convert.ToString(r[1]) }).ToList();
        }

        /// <summary>The organisations where the user holds the permission: all.</summary>
        public static List<long> GetPermissionOrg(Context ctx, BusinessObject bo, string permissionItemId)
        {
            return Database.Query("SELECT FORGID FROM T_ORG_ORGANIZATIONS").Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r[0])).ToList();
        }
    }
}

namespace Kingdee.BOS.Core
{
    /// <summary>A schedule of the platform's scheduler.</summary>
    public class Schedule
    {
        public string Id { get; set; }
    }
}

namespace Kingdee.BOS.Contracts
{
    public interface IDBService
    {
        /// <summary>Count new keys for a table.</summary>
        long[] GetSequenceInt64(Context ctx, string tableName, int count);
        /// <summary>Gives the objects without a key a new one.</summary>
        void AutoSetPrimaryKey(Context ctx, DynamicObject[] objects, DynamicObjectType type);
        string[] CreateTemporaryTableName(Context ctx, int count);
    }

    /// <summary>Loads an object of a form by its key.</summary>
    public interface IViewService
    {
        DynamicObject LoadSingle(Context ctx, object pk, DynamicObjectType type);
    }

    public interface IMetaDataService
    {
        object Load(Context ctx, string formId, bool loadReference = true);
    }

    /// <summary>The platform's services by interface, for a context.</summary>
    public static class ServiceFactory
    {
        private class ViewService : IViewService
        {
            public DynamicObject LoadSingle(Context ctx, object pk, DynamicObjectType type) { return Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.LoadSingle(ctx, pk, type); }
        }

        private class MetaDataService : IMetaDataService
        {
            public object Load(Context ctx, string formId, bool loadReference = true) { return Kingdee.BOS.Core.Metadata.MetadataStore.Load(formId); }
        }

        public static T GetService<T>(Context ctx) where T : class
        {
            if (typeof(T) == typeof(IViewService)) return (T)(object)new ViewService();
            if (typeof(T) == typeof(IMetaDataService)) return (T)(object)new MetaDataService();
            throw new NotSupportedException(typeof(T).Name);
        }
    }

    /// <summary>A schedule's plug-in: the platform's scheduler calls Run.</summary>
    public interface IScheduleService
    {
        void Run(Context ctx, Kingdee.BOS.Core.Schedule schedule);
    }

    /// <summary>The Save operation run on the server.</summary>
    public interface ISaveService
    {
        Kingdee.BOS.Core.DynamicForm.IOperationResult Save(Context ctx, Kingdee.BOS.Core.Metadata.BusinessInfo info, DynamicObject[] objs, Kingdee.BOS.Orm.OperateOption option, string operationNumber);
    }
}

namespace Kingdee.BOS.App
{
    using Kingdee.BOS.App.Data;
    using Kingdee.BOS.Contracts;

    /// <summary>The platform's services by interface.</summary>
    public static class ServiceHelper
    {
        private class DBService : IDBService
        {
            public long[] GetSequenceInt64(Context ctx, string tableName, int count) { return Enumerable.Range(0, count).Select(i => Database.NextId()).ToArray(); }
            public string[] CreateTemporaryTableName(Context ctx, int count) { return Kingdee.BOS.ServiceHelper.DBServiceHelper.CreateTemporaryTableName(ctx, count); }
            public void AutoSetPrimaryKey(Context ctx, DynamicObject[] objects, DynamicObjectType type)
            {
                foreach (var obj in objects.Where(o => Convert.ToInt64(o["Id"] ?? 0L) == 0)) obj["Id"] = Database.NextId();
            }
        }

        private class SaveService : ISaveService
        {
            public Kingdee.BOS.Core.DynamicForm.IOperationResult Save(Context ctx, Kingdee.BOS.Core.Metadata.BusinessInfo info, DynamicObject[] objs, Kingdee.BOS.Orm.OperateOption option, string operationNumber)
            {
                var result = new Kingdee.BOS.Core.DynamicForm.OperationResult();
                foreach (var obj in objs)
                {
                    Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.Save(ctx, info, obj, option);
                    result.OperateResult.Add(new Kingdee.BOS.Core.DynamicForm.OperateResult { PKValue = obj["Id"], SuccessStatus = true, Message = "保存成功" });
                }
                return result;
            }
        }

        public static T GetService<T>() where T : class
        {
            if (typeof(T) == typeof(IDBService)) return (T)(object)new DBService();
            if (typeof(T) == typeof(ISaveService)) return (T)(object)new SaveService();
            throw new NotSupportedException(typeof(T).Name);
        }
    }
}

namespace Kingdee.BOS.Core.SqlBuilder
{
    public class QueryBuilderParemeter
    {
        public string FormId { get; set; }
        public List<SelectorItemInfo> SelectItems { get; set; } = new List<SelectorItemInfo>();
        public string FilterClauseWihtKey { get; set; }
        public Kingdee.BOS.Core.Metadata.BusinessInfo BusinessInfo { get; set; }
        /// <summary>The parameters of the filter.</summary>
        public List<SqlParam> SqlParams { get; } = new List<SqlParam>();
        public int StartRow { get; set; }
        /// <summary>The most rows to read; 0 for all.</summary>
        public int Limit { get; set; }
        public bool IsDistincted { get; set; }
        /// <summary>Sets the chosen fields: field keys, a base-data field's property as KEY.FPROPERTY, each with an optional AS alias.</summary>
        public void CreateItems(string keys) { SelectItems = SelectorItemInfo.CreateItems(keys); }
    }

    /// <summary>A query of a form's data: its form, the chosen fields, the filter on field keys.</summary>
    public class QueryObject
    {
        public string FormId { get; set; }
        public List<SelectorItemInfo> SelectItems { get; set; }
        public string Filter { get; set; }
        public bool IsDistincted { get; set; }
        public int Limit { get; set; }
    }
}

namespace Kingdee.BOS.Core
{
    /// <summary>A row of a data entity with its entity.</summary>
    public class ExtendedDataEntity
    {
        public ExtendedDataEntity() { }
        public ExtendedDataEntity(DynamicObject dataEntity, int dataEntityIndex, int rowIndex) { DataEntity = dataEntity; DataEntityIndex = dataEntityIndex; RowIndex = rowIndex; }
        public DynamicObject DataEntity { get; set; }
        public int DataEntityIndex { get; set; }
        public int RowIndex { get; set; }
        public object this[string name] { get { return DataEntity[name]; } }
    }

    /// <summary>The rows of objects by entity.</summary>
    public class ExtendedDataEntitySet
    {
        private readonly Dictionary<string, List<ExtendedDataEntity>> rows = new Dictionary<string, List<ExtendedDataEntity>>(StringComparer.OrdinalIgnoreCase);

        public void Parse(DynamicObject[] objects, BusinessInfo info)
        {
            foreach (var entity in info.Entrys)
            {
                rows[entity.Key] = objects.SelectMany(o => entity is HeadEntity ? new[] { o } : ((DynamicObjectCollection)o[entity.EntryName]).AsEnumerable())
                    .Select((o, i) => new ExtendedDataEntity { DataEntity = o, RowIndex = i }).ToList();
            }
        }

        public ExtendedDataEntity[] FindByEntityKey(string key) { return rows.TryGetValue(key, out var r) ? r.ToArray() : new ExtendedDataEntity[0]; }
    }
}

namespace Kingdee.BOS.ServiceHelper.FileServer
{
    /// <summary>No file server is set up beside the stand-in.</summary>
    public static class FileServerHelper
    {
        public static bool UsedFileServer(Kingdee.BOS.Context ctx) { return false; }
    }
}

namespace Kingdee.K3.SCM.App.Core.Util
{
    /// <summary>Stand-in of the K3 Cloud supply-chain module's SQL helper.</summary>
    public static class SCMCommonUtil
    {
        /// <summary>The optimiser hint on the size of a split list; none on this database.</summary>
        public static string GetCardinalityString(Kingdee.BOS.Context ctx, string alias, int count) { return ""; }
    }
}
