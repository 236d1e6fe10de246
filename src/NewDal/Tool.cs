using System;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Torvoza.Core;
using Torvoza.Fgs.DAL;

namespace Torvoza.Kingshop.NewDal
{
    /// <summary>
    /// Small data-access helpers of this library.
    /// </summary>
    public static class Tool
    {
        /// <summary>True when the physical table has the column.</summary>
        public static bool ExistColumn(string tableName, string columnName)
        {
            return Generic.ExistColumn(tableName, columnName);
        }

        /// <summary>
        /// Runs a prepared command (its connection, transaction and timeout already set); a
        /// failure is logged with the statement and raised again.
        /// </summary>
        public static int ExecuteNonQueryForLog(DbCommand cmd)
        {
            try
            {
                return cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("Tool(ExecuteNonQueryForLog)", ex, cmd.CommandText);
                throw;
            }
        }

        /// <summary>
        /// Creates the clustered index IX_tableName on the column, on the caller's open
        /// connection; the statement is left in sql for the caller's log.
        /// </summary>
        public static void CreateClusteredIndex(Database db, DbConnection conn, StringBuilder sql, string tableName, string columnName)
        {
            sql.Length = 0;
            sql.Append(DatabaseService.IndexSql(tableName, columnName, "IX_" + tableName, true));
            DatabaseService.CreateIndex(db, conn, null, tableName, columnName, "IX_" + tableName, true);
        }
    }
}
