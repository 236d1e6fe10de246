using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Torvoza.Core;

namespace Torvoza.Kingshop.NewDal
{
    /// <summary>
    /// Data access for shops (table KS2_Customer).
    /// </summary>
    public class KS2_Customer
    {
        /// <summary>
        /// The shop's row with its API settings (AccessThridPartType among them), or null when the
        /// shop does not exist.
        /// </summary>
        public DataRow GetApiInfo(string customerId)
        {
            Database db = DatabaseService.NewDatabase();
            string sql = "SELECT TOP 1 * FROM KS2_Customer WHERE KSCustomer_ID = @KSCustomer_ID";
            try
            {
                using (DbCommand cmd = db.GetSqlStringCommand(sql))
                {
                    db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, customerId);
                    DataTable dt = db.ExecuteDataSet(cmd).Tables[0];
                    return dt.Rows.Count > 0 ? dt.Rows[0] : null;
                }
            }
            catch (System.Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(GetApiInfo)", ex, sql);
                throw;
            }
        }
    }
}
