/*
 * Writes to UNWLogger's daily file without a Context. Info, Debug and Error map to the three
 * levels. InitLog and EndLog mark the start and end of a timed session, kept separately for each
 * thread.
 */
using System;
using Kingdee.BOS;

namespace Kingdee.K3.BD.BarCode.App.Core
{
    /// <summary>
    /// 条码日志（无上下文），与 UNWLogger 写入同一日志
    /// </summary>
    public static class BarCodeLog
    {
        /// <summary>
        /// Thread-static, so only EndLog on the same thread ends a session. A second InitLog before
        /// EndLog replaces the first session, and no end line is written for it.
        /// </summary>
        [ThreadStatic]
        private static string session;

        [ThreadStatic]
        private static DateTime sessionStart;

        public static void Info(string title, string message)
        {
            UNWLogger.Write("INFO", title, message);
        }

        public static void Debug(string title, string message)
        {
            UNWLogger.Write("DEBUG", title, message);
        }

        public static void Error(string title, string message, Exception ex)
        {
            UNWLogger.Write("ERROR", title, message + Environment.NewLine + ex);
        }

        /// <summary>
        /// 开始一段进度日志（如一次扫描界面的使用），记下功能、来源和会话标识
        /// </summary>
        public static void InitLog(Context ctx, string name, string source, string guid)
        {
            // Title of the start and end lines. Example: name Scan and guid abc give Scan[abc].
            session = string.Format("{0}[{1}]", name, guid);
            sessionStart = DateTime.Now;
            UNWLogger.Write("INFO", session, string.Format(" start, source {0}, user {1}", source, ctx.UserId));
        }

        /// <summary>
        /// 结束进度日志，记下用时
        /// </summary>
        public static void EndLog()
        {
            // With no session on this thread nothing is written, so an extra EndLog call does
            // nothing.
            if (session == null) return;
            // Wall-clock time since InitLog, cut to whole milliseconds.
            UNWLogger.Write("INFO", session, string.Format(" end, {0} ms", (long)(DateTime.Now - sessionStart).TotalMilliseconds));
            session = null;
        }
    }
}
