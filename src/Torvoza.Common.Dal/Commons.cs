using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.Fgs.DAL;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// Helpers for the size grid, whose sizes are stored as the columns S1..Sn.
    /// </summary>
    public static class Commons
    {
        /// <summary>
        /// The size columns as a comma-separated list, each prefixed ("C.S1,C.S2,..."); a size
        /// count of 0 or less means all sizes in use. With isSum each column is summed.
        /// </summary>
        public static string GetListSizeString(int sizeCount, string prefix, bool isSum)
        {
            return GetListSizeString(sizeCount, prefix, isSum, false);
        }

        /// <summary>
        /// As GetListSizeString(sizeCount, prefix, isSum); with isAlias each item is named after
        /// its size column ("SUM(S1) AS S1").
        /// </summary>
        public static string GetListSizeString(int sizeCount, string prefix, bool isSum, bool isAlias)
        {
            if (sizeCount <= 0)
            {
                sizeCount = Generic.GetMaxSizeCount();
            }
            return string.Join(",", Enumerable.Range(1, sizeCount).Select(i =>
                (isSum ? "SUM(" + prefix + "S" + i + ")" : prefix + "S" + i) + (isAlias ? " AS S" + i : "")));
        }

        /// <summary>
        /// Turns the size columns S1..Sn of a temp table into rows with a Size and a Quantity
        /// column, through the stored procedure p_GetColDataFromSize on the caller's open
        /// connection; sizes without a quantity are left out. Returns the new table's name.
        /// </summary>
        public static string ConvertSizeRowToCol(Database db, DbConnection conn, string tableName)
        {
            string colTable = DatabaseService.NewTempTableName();
            using (DbCommand cmd = db.GetStoredProcCommand("p_GetColDataFromSize"))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "RowTable", DbType.AnsiString, tableName);
                db.AddInParameter(cmd, "ColTable", DbType.AnsiString, colTable);
                db.AddInParameter(cmd, "IsDelNull", DbType.Boolean, true);
                cmd.ExecuteNonQuery();
            }
            return colTable;
        }
    }
}
