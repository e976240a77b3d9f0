/*
 * Appends timestamped, level-tagged entries to one UTF-8 log file per local calendar day, kept in
 * a Logs folder under the application base directory. All three public logging methods pass
 * through WriteLog, which serializes writers with one shared lock, recreates the folder if it is
 * missing, and appends the entry. Errors while creating the folder or writing are swallowed, so a
 * failed entry is silently lost.
 */
using System;
using System.IO;
using System.Text;

namespace CalsaNia
{
    /// <summary>
    /// 统一文件日志管理器（线程安全）
    /// </summary>
    public static class CompressLogger
    {
        private static readonly string LogDirectory;
        /// <summary>
        /// Static and shared by every writer, so it only serializes threads within this process;
        /// other processes appending the same file are not coordinated.
        /// </summary>
        private static readonly object LogLock = new object();

        static CompressLogger()
        {
            // 统一存放在软件根目录的 Logs 文件夹下
            LogDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
            // A failure here is not fatal, because WriteLog calls this again before each write.
            EnsureDirectoryExists();
        }

        private static void EnsureDirectoryExists()
        {
            try
            {
                if (!Directory.Exists(LogDirectory))
                {
                    Directory.CreateDirectory(LogDirectory);
                }
            }
            catch { }
        }

        /// <summary>
        /// 获取日志存放目录路径
        /// </summary>
        public static string GetLogFolderPath()
        {
            return LogDirectory;
        }

        /// <summary>
        /// 记录 INFO 级别日志
        /// </summary>
        public static void LogInfo(string module, string message)
        {
            WriteLog("INFO", module, message);
        }

        /// <summary>
        /// 记录 WARNING 级别警告
        /// </summary>
        public static void LogWarning(string module, string message)
        {
            WriteLog("WARN", module, message);
        }

        /// <summary>
        /// 记录 ERROR 级别错误及完整异常堆栈
        /// </summary>
        public static void LogError(string module, string message, Exception ex = null)
        {
            var sb = new StringBuilder();
            sb.AppendLine(message);
            
            if (ex != null)
            {
                sb.AppendLine($"[Exception]: {ex.GetType().FullName} - {ex.Message}");
                sb.AppendLine($"[StackTrace]: {ex.StackTrace}");
            }

            // TrimEnd drops the newline left by the last AppendLine, so WriteLog adds exactly one
            // line break; exception and stack lines follow without their own header.
            WriteLog("ERROR", module, sb.ToString().TrimEnd());
        }

        private static void WriteLog(string level, string module, string content)
        {
            lock (LogLock)
            {
                try
                {
                    EnsureDirectoryExists();

                    // The time is read once, so the file name and the header always agree.
                    DateTime now = DateTime.Now;
                    // Uses local time, so a new file starts at local midnight; a lock-held call at
                    // 23:59:59.999 still writes to that day's file.
                    string fileName = $"Compress_{now:yyyyMMdd}.log";
                    string filePath = Path.Combine(LogDirectory, fileName);
                    
                    string header = $"[{now:yyyy-MM-dd HH:mm:ss.fff}] [{level}] [{module}] ";
                    string logLine = header + content + Environment.NewLine;

                    // 使用 File.AppendAllText 避免文件被长期锁定占用
                    File.AppendAllText(filePath, logLine, Encoding.UTF8);
                }
                catch
                {
                    // 发生极端锁文件异常等情况时，不阻断业务主流程
                }
            }
        }
    }
}
