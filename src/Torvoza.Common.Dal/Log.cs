using System;
using System.IO;
using System.Text;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// The error and diagnostic log: each entry (time, source, message or exception, SQL) is
    /// appended to the text file Torvoza.log in the application's base directory. Writing never
    /// throws, so callers can rethrow their own exception right after.
    /// </summary>
    public class Log
    {
        private static readonly Log instance = new Log();

        public static Log Instance
        {
            get { return instance; }
        }

        private static readonly string FilePath = Path.Combine(AppContext.BaseDirectory, "Torvoza.log");

        public void SaveLog(string source, Exception ex)
        {
            SaveLog(source, ex, null);
        }

        /// <summary>Records a failure with the SQL text that was being built or run.</summary>
        public void SaveLog(string source, Exception ex, string sql)
        {
            Write(source, ex == null ? "" : ex.ToString(), sql);
        }

        /// <summary>Records an informational message.</summary>
        public void SaveLog(string source, string message)
        {
            Write(source, message, null);
        }

        private void Write(string source, string message, string sql)
        {
            StringBuilder entry = new StringBuilder();
            entry.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + source);
            entry.AppendLine(message);
            if (!string.IsNullOrEmpty(sql))
            {
                entry.AppendLine("SQL: " + sql);
            }
            try
            {
                lock (instance)
                {
                    File.AppendAllText(FilePath, entry.ToString(), Encoding.UTF8);
                }
            }
            catch (Exception)
            {
                // A log that cannot be written must not hide the caller's own failure.
            }
        }
    }
}
