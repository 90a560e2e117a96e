/*
 * Reads one key of a parameter group from T_BAS_SYSPARAMETER, preferring the current
 * organisation's value over the one for all organisations.
 */
using System;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;

namespace Kingdee.K3.BD.NewCode.Extension.Accessors
{
    /// <summary>
    /// 重要参数：系统参数表中参数对象为分组（如 USERDEFINE）的键值，当前组织的优先，其次为全组织（0）的
    /// </summary>
    public static class MajorParamAccessor
    {
        public static T Get<T>(Context ctx, MajorSection section, string group, string key)
        {
            // FORGID DESC puts the current organisation's row before org 0, and the scalar read
            // takes the first: with "1" for the organisation and "0" for org 0, the result is "1".
            string sql = "SELECT FVALUE FROM T_BAS_SYSPARAMETER WHERE FPARAMETEROBJID=@group AND FKEY=@key AND FORGID IN (0, @org) ORDER BY FORGID DESC";
            object value = DBUtils.ExecuteScalar<object>(ctx, sql, null, new SqlParam("@group", KDDbType.String, group),
                new SqlParam("@key", KDDbType.String, key), new SqlParam("@org", KDDbType.Int64, ctx.CurrentOrganizationInfo.ID));
            return value == null || value is DBNull ? default(T) : (T)Convert.ChangeType(value, typeof(T));
        }
    }
}
