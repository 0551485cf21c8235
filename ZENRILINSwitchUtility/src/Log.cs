/*
 * A static logger that appends timestamped lines to one monthly file under the user's Documents,
 * in Logs\<APP_NAME>\AutoStart. The static constructor creates that folder, and Info, Warning and
 * Error all pass through WriteLog, which takes a lock around each append and swallows any write
 * failure.
 */
using System;
using System.IO;

namespace ZENRILIN_Switch_Utility
{
    public static class Log
    {
        // 获取应用程序的基础目录
        private static readonly string LogDirectory0 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs\\AutoStart");

        /// <summary>
        /// Reads OEMManager.Current during type initialization, so SetCurrent must run before the
        /// first Log call.
        /// </summary>
        private static readonly string LogDirectory = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), @"Logs\" + OEMManager.Current.APP_NAME + @"\AutoStart");

        /// <summary>
        /// Chosen once per process in yyyy-MM form, so a run that crosses into a new month keeps
        /// writing to the file of the month it started in.
        /// </summary>
        private static readonly string LogFilePath = Path.Combine(LogDirectory, $"{DateTime.Now:yyyy-MM}.log");

        private static readonly object LockObject = new object();

        static Log()
        {
            if (!Directory.Exists(LogDirectory))
            {
                Directory.CreateDirectory(LogDirectory);
            }
        }

        public static void Info(string message)
        {
            WriteLog("INFO", message);
        }

        public static void Warning(string message)
        {
            WriteLog("WARNING", message);
        }

        public static void Error(string message, Exception ex = null)
        {
            string logMessage = message;

            if (ex != null)
            {
                logMessage += $"{Environment.NewLine}Exception: {ex}";
            }

            WriteLog("ERROR", logMessage);
        }

        private static void WriteLog(string level, string message)
        {
            // The lock orders writes between threads of this process only.
            lock (LockObject)
            {
                try
                {
                    string logEntry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}";
                    File.AppendAllText(LogFilePath, logEntry + Environment.NewLine);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
