/*
 * Builds SQL text from a QueryObject using form metadata. It selects from the head table as t0,
 * adding a left join for each referenced-field item.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.SqlBuilder;

namespace Kingdee.K3.BD.NewCode.Core.Utils
{
    /// <summary>
    /// 查询对象的工具
    /// </summary>
    public static class QueryUtilExtend
    {
        /// <summary>
        /// 查询对象转为 SQL：字段标识取表单表头的列，“基础资料字段.属性”关联所引用的表取其列，过滤条件按字段标识写
        /// </summary>
        public static string ToSqlQueryString(QueryObject query)
        {
            BusinessInfo info = MetadataStore.Load(query.FormId).BusinessInfo;
            List<string> columns = new List<string>();
            List<string> joins = new List<string>();
            foreach (SelectorItemInfo item in query.SelectItems ?? new List<SelectorItemInfo>())
            {
                // An item reads as Key or Key.Property, either with an optional AS alias. The
                // alias defaults to the key, so "FMaterialId.FNumber" is named FMaterialId.
                Match m = Regex.Match(item.Key, @"^\s*(\w+)(?:\.(\w+))?(?:\s+AS\s+(\w+))?\s*$", RegexOptions.IgnoreCase);
                Field field = info.GetField(m.Groups[1].Value);
                string alias = m.Groups[3].Success ? m.Groups[3].Value : m.Groups[1].Value;
                // Unknown keys and fields without a column are left out of the select list
                // entirely.
                if (field == null || field.FieldName == null) continue;
                if (!m.Groups[2].Success)
                {
                    columns.Add(string.Format("t0.{0} AS {1}", field.FieldName, alias));
                    continue;
                }
                // A referenced property is resolved only on base-data fields, in the referenced
                // form's metadata.
                BusinessInfo refInfo = (field as BaseDataField) == null ? null : MetadataStore.Load(((BaseDataField)field).LookUpObject.FormId).BusinessInfo;
                Field refField = refInfo == null ? null : refInfo.GetField(m.Groups[2].Value);
                // Aliases count the joins made so far (j0, j1, and so on), so each dotted item
                // gets its own join, even on the same field.
                string joinAlias = "j" + joins.Count;
                if (refField == null)
                {
                    // A property that cannot be resolved still yields a column under the alias,
                    // holding NULL, and adds no join.
                    columns.Add(string.Format("NULL AS {0}", alias));
                    continue;
                }
                // The join matches the referenced head table's key to the field's column in t0.
                joins.Add(string.Format(" LEFT JOIN {0} {1} ON {1}.{2}=t0.{3}", refInfo.Entrys[0].TableName, joinAlias, refInfo.Entrys[0].EntryPkFieldName, field.FieldName));
                columns.Add(string.Format("{0}.{1} AS {2}", joinAlias, refField.FieldName, alias));
            }
            //过滤条件中的字段标识取表头的列
            string filter = query.Filter ?? "";
            foreach (Field field in info.Entrys[0].Fields.Where(f => f.FieldName != null))
            {
                // Each head field key in the filter becomes t0 plus its column,
                // case-insensitively. A key right after a letter, digit, dot or quote, or right
                // before a quote, is left alone, so in FBillNo='FBillNo' only the first is
                // replaced.
                filter = Regex.Replace(filter, @"(?<![\w.'])" + field.Key + @"\b(?!')", "t0." + field.FieldName, RegexOptions.IgnoreCase);
            }
            // DISTINCT, WHERE and LIMIT are added only when set: a blank filter adds no WHERE, and
            // a Limit of 0 or less reads all rows.
            return string.Format("SELECT {0}{1} FROM {2} t0{3}{4}{5}", query.IsDistincted ? "DISTINCT " : "", string.Join(", ", columns), info.Entrys[0].TableName, string.Concat(joins),
                string.IsNullOrWhiteSpace(filter) ? "" : " WHERE " + filter, query.Limit > 0 ? " LIMIT " + query.Limit : "");
        }
    }
}
