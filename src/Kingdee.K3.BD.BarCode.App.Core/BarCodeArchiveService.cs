/*
 * Moves rows between a table and an archive table of the same shape, together with an entry table
 * linked by FID if one is given. Rows are picked by a date range or a list of ids: MoveByDate and
 * MoveByIds each build a WHERE clause and pass it to Move. GetTableField reads the form's metadata
 * and maps each table to its field columns, leaving out the fixed key columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.K3.BD.BarCode.App.Core
{
    /// <summary>
    /// 条码归档服务：把一段时间的记录移到归档表，或把归档的记录移回
    /// </summary>
    public class BarCodeArchiveService
    {
        /// <summary>归档表及其数据源的主键、日期列固定列出，其余列由表单元数据给出</summary>
        private static readonly string[] fixedColumns = { "FID", "FMASTERID", "FFORMID" };

        /// <summary>
        /// 表单各表的字段列（不含 FID、FMASTERID、FFORMID）：表名 → 列名
        /// </summary>
        public Dictionary<string, List<string>> GetTableField(Context ctx, string formId)
        {
            // Entries with no table name are skipped, and entries on the same table, compared in
            // upper case, are merged. Columns are checked against fixedColumns in upper case but
            // keep their own case, and duplicates are dropped.
            return MetaDataServiceHelper.GetFormMetaData(ctx, formId).BusinessInfo.Entrys.Where(e => e.TableName != null).GroupBy(e => e.TableName.ToUpperInvariant())
                .ToDictionary(g => g.Key, g => g.SelectMany(e => e.Fields).Select(f => f.FieldName).Where(c => c != null && !fixedColumns.Contains(c.ToUpperInvariant())).Distinct().ToList());
        }

        /// <summary>SQL 中的日期常量</summary>
        public string GetDateSql(Context ctx, DateTime date)
        {
            // ctx is not used. Formatted as yyyy-MM-dd HH:mm:ss inside single quotes; fractions of
            // a second are dropped.
            return "'" + date.ToString("yyyy-MM-dd HH:mm:ss") + "'";
        }

        /// <summary>
        /// 把表中日期在 [开始日期, 截止日期的次日) 的行移到另一张同结构的表；有分录表时一并移动。返回移动的行数
        /// </summary>
        public int MoveByDate(Context ctx, string fromTable, string toTable, string dateColumn, DateTime start, DateTime end, string fromEntryTable = null, string toEntryTable = null)
        {
            // Either bound left at DateTime.MinValue is rejected with a localized message.
            if (start <= DateTime.MinValue || end <= DateTime.MinValue)
            {
                throw new Exception(Kingdee.BOS.Resource.ResManager.LoadKDString("请填写归档的日期范围！", "3e5a7c9b1d2f4068", "APP_ISVPAAC2016062210550"));
            }
            // Times are dropped and the upper bound is the next day's midnight, exclusive, so the
            // whole end day is included. Example: start and end on the same day select all of that
            // day.
            string where = string.Format("{0} >= {1} AND {0} < {2}", dateColumn, GetDateSql(ctx, start.Date), GetDateSql(ctx, end.Date.AddDays(1)));
            return Move(ctx, fromTable, toTable, where, fromEntryTable, toEntryTable);
        }

        /// <summary>按内码把行移到另一张同结构的表，有分录表时一并移动</summary>
        public int MoveByIds(Context ctx, string fromTable, string toTable, List<long> ids, string fromEntryTable = null, string toEntryTable = null)
        {
            // An empty list returns 0 without any SQL, because "FID IN ()" would not be valid SQL.
            if (ids.Count == 0) return 0;
            return Move(ctx, fromTable, toTable, "FID IN (" + string.Join(",", ids) + ")", fromEntryTable, toEntryTable);
        }

        /// <summary>
        /// Entry rows move first because they are picked by a subquery on the head table's FIDs;
        /// deleting the heads first would leave that subquery empty. Each step copies and then
        /// deletes with the same condition. SELECT * needs both tables to have the same columns in
        /// the same order. The result is the count of head rows inserted.
        /// </summary>
        private int Move(Context ctx, string fromTable, string toTable, string where, string fromEntryTable, string toEntryTable)
        {
            string heads = string.Format("FID IN (SELECT FID FROM {0} WHERE {1})", fromTable, where);
            if (fromEntryTable != null)
            {
                DBUtils.Execute(ctx, string.Format("INSERT INTO {0} SELECT * FROM {1} WHERE {2}", toEntryTable, fromEntryTable, heads));
                DBUtils.Execute(ctx, string.Format("DELETE FROM {0} WHERE {1}", fromEntryTable, heads));
            }
            int count = DBUtils.Execute(ctx, string.Format("INSERT INTO {0} SELECT * FROM {1} WHERE {2}", toTable, fromTable, where));
            DBUtils.Execute(ctx, string.Format("DELETE FROM {0} WHERE {1}", fromTable, where));
            return count;
        }
    }
}
