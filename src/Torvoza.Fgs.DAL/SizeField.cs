using System.Linq;
using Torvoza.Common.Dal;

namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// Builds lists of the size columns S1..Sn for SQL text.
    /// </summary>
    public static class SizeField
    {
        /// <summary>The columns for an INSERT column list: "S1,S2,...,Sn", each prefixed.</summary>
        public static string GetSizeFieldForInsert(int sizeCount, string prefix)
        {
            return Commons.GetListSizeString(sizeCount, prefix, false);
        }

        /// <summary>
        /// The columns for a SELECT list, each prefixed and named after its size with the alias
        /// prefix: "S1 AS 'S1',S2 AS 'S2'".
        /// </summary>
        public static string GetSizeField(int sizeCount, string prefix, string asName)
        {
            return string.Join(",", Enumerable.Range(1, sizeCount).Select(i => prefix + "S" + i + " AS '" + asName + "S" + i + "'"));
        }
    }
}
