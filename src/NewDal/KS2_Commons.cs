using System.Linq;
using Torvoza.Core;
using Torvoza.Fgs.DAL;

namespace Torvoza.Kingshop.NewDal
{
    /// <summary>
    /// Shared queries of the KS2 module: row checks and options.
    /// </summary>
    public class KS2_Commons
    {
        /// <summary>
        /// True when a row of the table has each of the comma-separated columns equal to the
        /// matching comma-separated value.
        /// </summary>
        public bool ExistTableColumnValue(string tableName, string columnNames, string values)
        {
            string[] columns = columnNames.Split(',').Select(c => c.Trim()).ToArray();
            string[] items = values.Split(',');
            string sql = "SELECT TOP 1 1 FROM [" + tableName + "] WHERE " + string.Join(" AND ", columns.Select(c => "[" + c + "] = @" + c));
            return DatabaseService.Scalar(DatabaseService.NewDatabase(), null, null, "KS2_Commons(ExistTableColumnValue)", sql,
                columns.SelectMany((c, i) => new[] { c, items[i] }).ToArray()) != null;
        }

        /// <summary>The value of a system option, or "" when it is not set.</summary>
        public string GetOptionsData(string optionName)
        {
            return Generic.GetOptions(optionName);
        }

        /// <summary>
        /// The value of a shop's option (table KS2_Options), or "" when the shop has not set it.
        /// </summary>
        public static string GetKSCustomerOptions(string ksCustomerId, string key)
        {
            return ConvertService.ConvertToString(DatabaseService.Scalar(DatabaseService.NewDatabase(), null, null, "KS2_Commons(GetKSCustomerOptions)",
                "SELECT TOP 1 [Data] FROM KS2_Options WHERE KSCustomer_ID = @KSCustomer_ID AND [Key] = @Key",
                "KSCustomer_ID", ksCustomerId, "Key", key));
        }
    }
}
