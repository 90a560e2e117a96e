/*
 * Looks up one base data record's primary key by its number within a using organisation.
 */
using System;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;

namespace Kingdee.K3.BD.BarCode.ServiceHelper
{
    /// <summary>
    /// 条码基础资料服务
    /// </summary>
    public static class BarCodeBaseInfoServiceHelper
    {
        /// <summary>
        /// 按编码取组织下基础资料的内码（表、主键字段由调用方给出）；没有时为空串
        /// </summary>
        public static string GetBaseDataByNumberOrg_SQL(Context ctx, string formId, long orgId, string number, string filter, string tableName, string pkFieldName)
        {
            // Column, table and the optional filter are spliced into the SQL text, while number
            // and organisation go in as parameters. A non-blank filter is wrapped and ANDed, so
            // "A=1 OR B=2" becomes " AND (A=1 OR B=2)".
            string sql = string.Format("SELECT {0} FROM {1} WHERE FNUMBER=@FNUMBER AND FUSEORGID=@FUSEORGID{2}", pkFieldName, tableName,
                string.IsNullOrWhiteSpace(filter) ? "" : " AND (" + filter + ")");
            // Convert.ToString turns a null scalar into an empty string, which is how "not found"
            // reaches the caller.
            return Convert.ToString(DBUtils.ExecuteScalar<object>(ctx, sql, "", new SqlParam("@FNUMBER", KDDbType.String, number), new SqlParam("@FUSEORGID", KDDbType.Int64, orgId)));
        }
    }
}
