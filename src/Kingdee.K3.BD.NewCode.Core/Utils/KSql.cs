/*
 * Thin helpers over DBUtils for text SQL, plus a row-by-row insert of a DataTable.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.K3.BD.NewCode.Core.Utils
{
    /// <summary>
    /// SQL 查询工具
    /// </summary>
    public static class KSql
    {
        public static int Execute(Context ctx, string sql)
        {
            return DBUtils.Execute(ctx, sql);
        }

        public static DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql)
        {
            // Runs as a plain text command without parameters.
            return DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text);
        }

        public static DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql, params SqlParam[] ps)
        {
            return DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text, ps);
        }

        /// <summary>
        /// 批量执行语句
        /// </summary>
        public static void ExecuteBatch(Context ctx, List<string> sqls, int batchSize)
        {
            DBUtils.ExecuteBatch(ctx, sqls, batchSize);
        }

        /// <summary>
        /// 批量插入：DataTable 的行写入表 TableName，列名即字段名
        /// </summary>
        public static void BulkCopy(Context ctx, DataTable dt)
        {
            List<DataColumn> columns = dt.Columns.Cast<DataColumn>().ToList();
            // For table T with columns FID and FNAME this builds INSERT INTO T (FID,FNAME) VALUES
            // (@FID,@FNAME). Table and column names go into the text as they stand.
            string sql = string.Format("INSERT INTO {0} ({1}) VALUES ({2})", dt.TableName, string.Join(",", columns.Select(c => c.ColumnName)), string.Join(",", columns.Select(c => "@" + c.ColumnName)));
            // Runs one statement per row; an empty table writes nothing.
            foreach (DataRow row in dt.Rows)
            {
                // Only long columns are sent as Int64; every other column goes as a string
                // parameter.
                DBUtils.Execute(ctx, sql, columns.Select(c => new SqlParam("@" + c.ColumnName, c.DataType == typeof(long) ? KDDbType.Int64 : KDDbType.String, row[c])).ToList());
            }
        }
    }
}
