using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.EIP.Business;

namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// General helpers: system options, bill numbers, the size grid and schema probes.
    /// </summary>
    public static class Generic
    {
        /// <summary>
        /// The number of size columns S1..Sn in use, read from the columns of the size-detail
        /// table RenoticeDetail.
        /// </summary>
        public static int GetMaxSizeCount()
        {
            return ConvertService.ConvertToInt(DatabaseService.Scalar(DatabaseService.NewDatabase(), null, null, "Generic(GetMaxSizeCount)",
                "SELECT COUNT(1) FROM sys.columns WHERE object_id = OBJECT_ID(@TableName) AND (name LIKE 'S[1-9]' OR name LIKE 'S[1-9][0-9]')",
                "TableName", "RenoticeDetail"));
        }

        /// <summary>
        /// True when the physical table has the column.
        /// </summary>
        public static bool ExistColumn(string tableName, string columnName)
        {
            return ConvertService.ConvertToInt(DatabaseService.Scalar(DatabaseService.NewDatabase(), null, null, "Generic(ExistColumn)",
                "SELECT COUNT(1) FROM sys.columns WHERE object_id = OBJECT_ID(@TableName) AND name = @ColumnName",
                "TableName", tableName, "ColumnName", columnName)) > 0;
        }

        /// <summary>
        /// The value of a system option (table Options), or "" when it is not set.
        /// </summary>
        public static string GetOptions(string optionName)
        {
            return GetOptions(DatabaseService.NewDatabase(), (DbConnection)null, optionName);
        }

        /// <summary>As GetOptions(optionName), read inside the caller's transaction.</summary>
        public static string GetOptions(Database db, DbTransaction trans, string optionName)
        {
            return ReadOption(db, trans.Connection, trans, optionName);
        }

        /// <summary>As GetOptions(optionName), read on the caller's open connection.</summary>
        public static string GetOptions(Database db, DbConnection conn, string optionName)
        {
            return ReadOption(db, conn, null, optionName);
        }

        private static string ReadOption(Database db, DbConnection conn, DbTransaction trans, string optionName)
        {
            return ConvertService.ConvertToString(DatabaseService.Scalar(db, conn, trans, "Generic(GetOptions)",
                "SELECT TOP 1 Data FROM Options WHERE Name = @Name", "Name", optionName));
        }

        /// <summary>
        /// The next bill number of tableName.fieldName for the customer, read inside the
        /// transaction: the prefix, the customer ID and a ten-digit sequence.
        /// </summary>
        public static string GetNewBillNo(Database db, DbTransaction trans, string prefix, string tableName, string fieldName, string customerId)
        {
            return IDHelper.GetBillNo(db, trans.Connection, trans, prefix, tableName, fieldName, customerId, prefix.Length + customerId.Length + 10);
        }
    }
}
