/*
 * Appends one line per call to text files in a Log folder under the application base directory,
 * creating the folder when it is missing. LogCatch writes to LogCatch.txt and LogSqlCatch writes
 * to LogSqlCatch.txt. Each has a string overload and an Exception overload; the Exception overload
 * first builds a message that includes the inner exception's message, or "null" when there is
 * none. Errors from writing the file are swallowed by an empty catch, while the folder check and
 * creation run before that try.
 */
using System;
using System.IO;

namespace Common
{
    /// <summary>
    /// Класс записи данных в лог файл
    /// </summary>
    public class Logging
    {
        /// <summary>
        /// Read on every access, so each call resolves the base directory afresh.
        /// </summary>
        static string workDir => ApplicationPaths.BaseDirectory;

        /// <summary>
        /// Запись данных об исключениях
        /// </summary>
        /// <param name="message"></param>
        /// <param name="context"></param>
        public static void LogCatch(string message, string context)
        {
            // Appends one line: a leading space, date and time, a comma, the context in
            // parentheses, then the message.
            DateTime dt = DateTime.Now;
            string workPath = Path.Combine(workDir, "Log");
            if (!Directory.Exists(workPath))
                Directory.CreateDirectory(workPath);
            try
            {
                File.AppendAllText(Path.Combine(workPath,
                                                $"LogCatch.txt"),
                $" {dt.ToShortDateString()} {dt.ToLongTimeString()},({context}) {message}\r\n");
            }
            catch { }
        }

        /// <summary>
        /// Запись данных об исключениях
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="context"></param>
        public static void LogCatch(Exception ex, string context)
        {
            // Only the first inner exception is written: for example "Timeout, inner:Socket
            // closed", or "Timeout, inner:null" when there is none.
            string message = String.Format("{0}, inner:{1}",
                                            ex.Message,
                                            ex.InnerException != null ? ex.InnerException.Message : "null");
            DateTime dt = DateTime.Now;
            string workPath = Path.Combine(workDir, "Log");
            if (!Directory.Exists(workPath)) Directory.CreateDirectory(workPath);
            try
            {
                File.AppendAllText(Path.Combine(workPath,
                                                $"LogCatch.txt"),
                $" {dt.ToShortDateString()} {dt.ToLongTimeString()},({context}) {message}\r\n");
            }
            catch { }
        }

        /// <summary>
        /// Запись данных касающихся SQL
        /// </summary>
        /// <param name="message"></param>
        /// <param name="location"></param>
        public static void LogSqlCatch(string message, string location)
        {
            // Same line layout as LogCatch, but without the leading space.
            DateTime dt = DateTime.Now;
            string workPath = Path.Combine(workDir, "Log");
            if (!Directory.Exists(workPath)) Directory.CreateDirectory(workPath);
            try
            {
                File.AppendAllText(Path.Combine(workPath,
                                                $"LogSqlCatch.txt"),
                                   $"{dt.ToShortDateString()} {dt.ToLongTimeString()},({location}) {message}\r\n");
            }
            catch { }
        }

        /// <summary>
        /// Запись исключительных ситуаций
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="location"></param>
        public static void LogSqlCatch(Exception ex, string location)
        {
            // Adds type names, for example "IOException: Disk full, inner:null" or, with an inner
            // exception, "A: x, inner:B: y".
            string message = String.Format("{0}: {1}, inner:{2}",
                                            ex.GetType().Name,
                                            ex.Message,
                                            ex.InnerException != null ? $"{ex.InnerException.GetType().Name}: {ex.InnerException.Message}" : "null");
            DateTime dt = DateTime.Now;
            string workPath = Path.Combine(workDir, "Log");
            if (!Directory.Exists(workPath)) Directory.CreateDirectory(workPath);
            try
            {
                File.AppendAllText(Path.Combine(workPath,
                                                $"LogSqlCatch.txt"),
                                   $"{dt.ToShortDateString()} {dt.ToLongTimeString()},({location}) {message}\r\n");
            }
            catch { }
        }
    }
}
