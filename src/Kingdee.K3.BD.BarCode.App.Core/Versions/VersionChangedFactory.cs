/*
 * Provides the edition check through IVersionChanged: Creator ignores ctx and returns a new
 * private implementation on each call.
 */
using System;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.K3.BD.BarCode.App.Core.Versions
{
    /// <summary>
    /// 产品版本差异工厂
    /// </summary>
    public static class VersionChangedFactory
    {
        public static IVersionChanged Creator(Context ctx)
        {
            return new VersionChanged();
        }

        /// <summary>
        /// 按组织数判断版本：只有一个组织的为标准版
        /// </summary>
        private class VersionChanged : IVersionChanged
        {
            public bool IsStandardEdition(Context ctx)
            {
                // Counts every row in T_ORG_ORGANIZATIONS, whatever its status. Zero or one counts
                // as the standard edition.
                DynamicObject count = DBUtils.ExecuteDynamicObject(ctx, "SELECT COUNT(1) FCOUNT FROM T_ORG_ORGANIZATIONS")[0];
                return Convert.ToInt64(count["FCOUNT"]) <= 1;
            }
        }
    }
}
