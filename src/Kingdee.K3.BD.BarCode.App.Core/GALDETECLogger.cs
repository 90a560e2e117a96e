/*
 * Writes an INFO line to UNWLogger's daily file; the Context is accepted but not used.
 */
using Kingdee.BOS;

namespace Kingdee.K3.BD.BarCode.App.Core
{
    /// <summary>
    /// 异步扫描数据的业务日志：写入条码业务日志
    /// </summary>
    public static class GALDETECLogger
    {
        public static void Info(Context ctx, string title, string message)
        {
            UNWLogger.Write("INFO", title, message);
        }
    }
}
