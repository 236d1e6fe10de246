/*
 * Writes one audit row per call through a parameterized INSERT built in Write. InsertSafeLog
 * targets KS2_SafeLog and always supplies a platform. KS2_JDSafe calls Write for KS2_JDSafeLog
 * with no platform. The column list and the VALUES list are built from the same HasValue test, so
 * they stay aligned. Any failure is written to the application log with the SQL text and then
 * rethrown, so the caller still sees it.
 */
using System;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Torvoza.Core;

namespace Torvoza.Kingshop.Dal.Safe
{
    /// <summary>
    /// The data-security audit log for every platform: who ran which SQL, and when.
    /// </summary>
    public class KS2_SafeLog
    {
        /// <summary>Writes one row to KS2_SafeLog; platformID -1 means no one platform.</summary>
        public void InsertSafeLog(string module, int platformID, string clientIP, string userNo, string userName, string logType, DateTime logTime, string url, string remark, string sqlText)
        {
            // The int parameter always converts to an int? that has a value, so this path always
            // writes PlatformID, including -1.
            Write("KS2_SafeLog", platformID, module, clientIP, userNo, userName, logType, logTime, url, remark, sqlText);
        }

        /// <summary>
        /// Inserts one audit row into the table; the PlatformID column is written only when a
        /// platform is given.
        /// </summary>
        internal static void Write(string tableName, int? platformID, string module, string clientIP, string userNo, string userName, string logType, DateTime logTime, string url, string remark, string sqlText)
        {
            Database db = DatabaseService.NewDatabase();
            string platform = platformID.HasValue ? "PlatformID, " : "";
            // A table name cannot be a parameter, so tableName goes into the SQL text, while every
            // column value goes through a parameter.
            string sql = "INSERT INTO " + tableName + " (Module, " + platform + "ClientIP, UserNo, UserName, LogType, LogTime, Url, Remark, SqlText)"
                + " VALUES (@Module, " + (platformID.HasValue ? "@PlatformID, " : "") + "@ClientIP, @UserNo, @UserName, @LogType, @LogTime, @Url, @Remark, @SqlText)";
            try
            {
                using (DbCommand cmd = db.GetSqlStringCommand(sql))
                {
                    // Text columns are sent as AnsiString, which is non-Unicode; only SqlText is
                    // sent as String, so Unicode in the logged SQL survives.
                    db.AddInParameter(cmd, "Module", DbType.AnsiString, module);
                    if (platformID.HasValue)
                    {
                        // This parameter is added only when the INSERT text holds the @PlatformID
                        // placeholder, so the parameter count always matches the placeholders.
                        db.AddInParameter(cmd, "PlatformID", DbType.Int32, platformID.Value);
                    }
                    db.AddInParameter(cmd, "ClientIP", DbType.AnsiString, clientIP);
                    db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                    db.AddInParameter(cmd, "UserName", DbType.AnsiString, userName);
                    db.AddInParameter(cmd, "LogType", DbType.AnsiString, logType);
                    db.AddInParameter(cmd, "LogTime", DbType.DateTime, logTime);
                    db.AddInParameter(cmd, "Url", DbType.AnsiString, url);
                    db.AddInParameter(cmd, "Remark", DbType.AnsiString, remark);
                    db.AddInParameter(cmd, "SqlText", DbType.String, sqlText);
                    // AddInParameter sends a null argument as DBNull, so a null remark or URL is
                    // stored as NULL.
                    db.ExecuteNonQuery(cmd);
                }
            }
            catch (Exception ex)
            {
                // The plain throw keeps the original exception and its stack trace after the SQL
                // has been logged.
                Log.Instance.SaveLog("KS2_SafeLog(" + tableName + ")", ex, sql);
                throw;
            }
        }
    }
}
