/*
 * Appends error lines to text files in a Log folder under the current working directory, creating
 * the folder when it is absent. LogCatch writes to LogCatch.txt and LogSqlCatch to
 * LogSqlCatch.txt. Each has a string overload and an Exception overload, which logs the exception
 * message plus its inner exception's message. Exceptions thrown while appending are swallowed.
 */
using System;
using System.IO;

namespace Common
{
    public class Logging
    {

        /// <summary>
        /// Line layout, e.g. message "timeout" at location "Save": a leading space, the culture's
        /// short date and long time, then ",(Save) timeout" and CRLF.
        /// </summary>
        public static void LogCatch(string message,string location)
        {
            DateTime s = DateTime.Now;
            
            // GetCurrentDirectory follows the process working directory, which may differ from the
            // application folder.
            string LogPath = System.IO.Path.Combine(Directory.GetCurrentDirectory(), "Log");
            if (Directory.Exists(LogPath) == false)
            {
                Directory.CreateDirectory(LogPath);
            }
            try
            {
                System.IO.File.AppendAllText(System.IO.Path.Combine(LogPath, "LogCatch.txt"),
                    string.Format(" {1} {2},({4}) {3}\r\n"
                    , 0, s.ToShortDateString(), s.ToLongTimeString()
                    , message, location));
            }
            catch { }


        }


        /// <summary>
        /// Only one level of InnerException is read; a missing one is written as "null".
        /// </summary>
        public static void LogCatch(Exception ex, string location)
        {
            string message = string.Format("{0}, inner:{1}", ex.Message, ex.InnerException != null ? ex.InnerException.Message : "null");
            DateTime s = DateTime.Now;

            string LogPath = System.IO.Path.Combine(Directory.GetCurrentDirectory(), "Log");
            if (Directory.Exists(LogPath) == false)
            {
                Directory.CreateDirectory(LogPath);
            }
            try
            {
                System.IO.File.AppendAllText(System.IO.Path.Combine(LogPath, "LogCatch.txt"),
                    string.Format(" {1} {2},({4}) {3}\r\n"
                    , 0, s.ToShortDateString(), s.ToLongTimeString()
                    , message, location));
            }
            catch
            { }
        }
        /// <summary>
        /// Same layout as LogCatch but without the leading space, written to LogSqlCatch.txt.
        /// </summary>
        public static void LogSqlCatch(string message, string location)
        {
            DateTime s = DateTime.Now;

            string LogPath = System.IO.Path.Combine(Directory.GetCurrentDirectory(), "Log");
            if (Directory.Exists(LogPath) == false)
            {
                Directory.CreateDirectory(LogPath);
            }
            try
            {
                System.IO.File.AppendAllText(System.IO.Path.Combine(LogPath, "LogSqlCatch.txt"),
                    string.Format("{1} {2},({4}) {3}\r\n"
                    , 0, s.ToShortDateString(), s.ToLongTimeString()
                    , message, location));
            }
            catch
            { }

        }
        /// <summary>
        /// Exception variant of LogSqlCatch, building the message the same way as
        /// LogCatch(Exception, string).
        /// </summary>
        public static void LogSqlCatch(Exception ex, string location)
        {
            string message = string.Format("{0}, inner:{1}", ex.Message, ex.InnerException != null ? ex.InnerException.Message : "null");
            DateTime s = DateTime.Now;

            string LogPath = System.IO.Path.Combine(Directory.GetCurrentDirectory(), "Log");
            if (Directory.Exists(LogPath) == false)
            {
                Directory.CreateDirectory(LogPath);
            }
            try
            {
                System.IO.File.AppendAllText(System.IO.Path.Combine(LogPath, "LogSqlCatch.txt"),
                    string.Format("{1} {2},({4}) {3}\r\n"
                    , 0, s.ToShortDateString(), s.ToLongTimeString()
                    , message, location));
            }
            catch
            { }
        }
    }
}
