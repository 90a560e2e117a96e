/*
 * Static entry points that build the offline SQLite database, each call delegating to a new
 * BarCodeOfflineService instance.
 */
using Kingdee.BOS;
using Kingdee.K3.BD.BarCode.App.Core;

namespace Kingdee.K3.BD.BarCode.ServiceHelper
{
    /// <summary>
    /// 离线数据库（SQLite）的生成
    /// </summary>
    public static class BarCodeOfflineServiceHelper
    {
        public static string InitSQLiteFile(Context ctx, string filePath, long orgId, bool overwrite, string outBarCodeRange)
        {
            return new BarCodeOfflineService().InitSQLiteFile(ctx, filePath, orgId, overwrite, outBarCodeRange);
        }

        /// <summary>
        /// Takes no path, organization or range from the caller and returns nothing.
        /// </summary>
        public static void InitSQLiteFileByConfig(Context ctx, bool overwrite)
        {
            new BarCodeOfflineService().InitSQLiteFileByConfig(ctx, overwrite);
        }
    }
}
