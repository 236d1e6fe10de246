using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// Copies DataTables into temp tables.
    /// </summary>
    public static class SqlBulk
    {
        /// <summary>
        /// Copies the rows into a new temp table inside the open transaction; returns its name.
        /// </summary>
        public static string DataTableToSqlTmpTable(Database db, DbConnection conn, DbTransaction trans, DataTable table)
        {
            return DatabaseService.DataTableToSqlTmpTable(db, conn, trans, table);
        }
    }
}
