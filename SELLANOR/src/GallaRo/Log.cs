using System;
using System.IO;

namespace GallaRo
{
    /// <summary>
    /// Appends to a monthly file in Documents, Logs, APP_NAME; writes only while nEnable is 2 (on),
    /// 1 turns logging off. All write failures are silently dropped.
    /// </summary>
    public static class Log
    {
        public static int nEnable = 2;

        private static readonly object LockObject = new object();

        /// <summary>
        /// Resolved on each write, so the folder follows the OEM profile set by the App.
        /// </summary>
        private static string LogDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Logs", OEMManager.AppName);

        public static void Info(string message)
        {
            WriteLog("INFO", message);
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
            if (nEnable != 2) return;

            lock (LockObject)
            {
                try
                {
                    Directory.CreateDirectory(LogDirectory);
                    string logEntry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}";
                    File.AppendAllText(Path.Combine(LogDirectory, $"{DateTime.Now:yyyy-MM}.log"), logEntry + Environment.NewLine);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
