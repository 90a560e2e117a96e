using System.Data;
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
            return DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text);
        }

        public static DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql, params SqlParam[] ps)
        {
            return DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text, ps);
        }
    }
}
