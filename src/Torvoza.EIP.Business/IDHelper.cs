using System;
using System.Data.Common;
using System.Globalization;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.EIP.Business
{
    /// <summary>
    /// Makes bill numbers.
    /// </summary>
    public static class IDHelper
    {
        /// <summary>
        /// A new bill number for tableName.fieldName, on a connection of its own.
        /// </summary>
        public static string GetBillNo(string prefix, string tableName, string fieldName, string customerId, int length)
        {
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                return GetBillNo(db, conn, null, prefix, tableName, fieldName, customerId, length);
            }
        }

        /// <summary>
        /// A new bill number of the given total length: the prefix, the customer ID (may be empty)
        /// and a zero-padded sequence one above the largest number of that shape in
        /// tableName.fieldName, read on the caller's connection and transaction. The first number
        /// ends in 1.
        /// </summary>
        public static string GetBillNo(Database db, DbConnection conn, DbTransaction trans, string prefix, string tableName, string fieldName, string customerId, int length)
        {
            string stem = prefix + customerId;
            int digits = length - stem.Length;
            string pattern = stem + string.Concat(System.Linq.Enumerable.Repeat("[0-9]", digits));
            object max = DatabaseService.Scalar(db, conn, trans, "IDHelper(GetBillNo)",
                "SELECT MAX([" + fieldName + "]) FROM [" + tableName + "] WHERE [" + fieldName + "] LIKE @Pattern", "Pattern", pattern);
            long last = max == null || max == DBNull.Value ? 0 : long.Parse(max.ToString().Substring(stem.Length), CultureInfo.InvariantCulture);
            return stem + (last + 1).ToString(CultureInfo.InvariantCulture).PadLeft(digits, '0');
        }
    }
}
