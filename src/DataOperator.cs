/*
 * Appends a line stamped with the local time to log.txt in the application base directory, but
 * only when AppConfig.WriteLog is on. A static lock keeps writers in this process from
 * interleaving lines.
 */
using System;
using System.IO;
using System.Text;

namespace DataService
{
    public class DataOperator
    {
        private static readonly object logLock = new object();

        /// <summary>
        /// 记录日志到程序目录下的 log.txt
        /// </summary>
        public static void WriteLog(string text)
        {
            if (!AppConfig.WriteLog) return;
            lock (logLock)
            {
                File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "log.txt")
                    , string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}\r\n", DateTime.Now, text), Encoding.UTF8);
            }
        }
    }
}
