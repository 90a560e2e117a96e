namespace Kingdee.K3.BD.BarCode.App.Core
{
    /// <summary>
    /// 条码日志（无上下文），与 UNWLogger 写入同一日志
    /// </summary>
    public static class BarCodeLog
    {
        public static void Info(string title, string message)
        {
            UNWLogger.Write("INFO", title, message);
        }

        public static void Debug(string title, string message)
        {
            UNWLogger.Write("DEBUG", title, message);
        }
    }
}
