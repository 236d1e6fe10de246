using System;
using Torvoza.Kingshop.Dal.Safe;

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
            KS2_SafeLog.Write("KS2_JDSafeLog", null, module, clientIP, userNo, userName, logType, logTime, url, remark, sqlText);
        }
    }
}
