using System;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Torvoza.Core;

namespace Torvoza.Kingshop.Dal.JDSafe
{
    /// <summary>
    /// The audit log that the JD data-security rules ask for: who ran which SQL, and when.
    /// </summary>
    public class KS2_JDSafe
    {
        /// <summary>Writes one row to KS2_JDSafeLog.</summary>
        public void InsertJDSafeLog(string module, string clientIP, string userNo, string userName, string logType, DateTime logTime, string url, string remark, string sqlText)
        {
            Database db = DatabaseService.NewDatabase();
            string sql = "INSERT INTO KS2_JDSafeLog (Module, ClientIP, UserNo, UserName, LogType, LogTime, Url, Remark, SqlText)"
                + " VALUES (@Module, @ClientIP, @UserNo, @UserName, @LogType, @LogTime, @Url, @Remark, @SqlText)";
            try
            {
                using (DbCommand cmd = db.GetSqlStringCommand(sql))
                {
                    db.AddInParameter(cmd, "Module", DbType.AnsiString, module);
                    db.AddInParameter(cmd, "ClientIP", DbType.AnsiString, clientIP);
                    db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                    db.AddInParameter(cmd, "UserName", DbType.AnsiString, userName);
                    db.AddInParameter(cmd, "LogType", DbType.AnsiString, logType);
                    db.AddInParameter(cmd, "LogTime", DbType.DateTime, logTime);
                    db.AddInParameter(cmd, "Url", DbType.AnsiString, url);
                    db.AddInParameter(cmd, "Remark", DbType.AnsiString, remark);
                    db.AddInParameter(cmd, "SqlText", DbType.String, sqlText);
                    db.ExecuteNonQuery(cmd);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_JDSafe(InsertJDSafeLog)", ex, sql);
                throw;
            }
        }
    }
}
