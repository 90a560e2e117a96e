/*
 * Appends timestamped lines to a daily file, UNWyyyyMMdd.log. The folder is named by K3_LOG, or
 * else is K3Cloud/Log under the temp folder. BarCodeLog and GALDETECLogger also write through
 * Write, and every Context parameter here is ignored.
 */
using System;
using System.IO;
using Kingdee.BOS;

namespace Kingdee.K3.BD.BarCode.App.Core
{
    /// <summary>
    /// 条码业务日志：按天写入日志目录（环境变量 K3_LOG，默认临时目录下 K3Cloud/Log）
    /// </summary>
    public static class UNWLogger
    {
        /// <summary>
        /// One lock for the whole process keeps lines from different threads from mixing; it does
        /// not cover other processes.
        /// </summary>
        private static readonly object locker = new object();

        public static void Info(Context ctx, string title, string message)
        {
            Write("INFO", title, message);
        }

        public static void Debug(Context ctx, string title, string message)
        {
            Write("DEBUG", title, message);
        }

        public static void Error(Context ctx, string title, string message, Exception ex)
        {
            Write("ERROR", title, message + Environment.NewLine + ex);
        }

        internal static void Write(string level, string title, string message)
        {
            // Read on every write, so a change to K3_LOG applies from the next line on.
            string folder = Environment.GetEnvironmentVariable("K3_LOG") ?? Path.Combine(Path.GetTempPath(), "K3Cloud", "Log");
            lock (locker)
            {
                Directory.CreateDirectory(folder);
                // Each line is the time, the level, then the title with the message straight after
                // it and no separator. Messages are not escaped, so an exception spans several
                // lines.
                File.AppendAllText(Path.Combine(folder, "UNW" + DateTime.Now.ToString("yyyyMMdd") + ".log"),
                    string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2}{3}{4}", DateTime.Now, level, title, message, Environment.NewLine));
            }
        }
    }
}
