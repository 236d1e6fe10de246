using Torvoza.Fgs.DAL;

namespace Torvoza.Kingshop.NewDal
{
    /// <summary>
    /// Size-grid helpers, as in Torvoza.Common.Dal.Commons.
    /// </summary>
    public static class Commons
    {
        /// <summary>See Torvoza.Common.Dal.Commons.GetListSizeString.</summary>
        public static string GetListSizeString(int sizeCount, string prefix, bool isSum, bool isAlias)
        {
            return Torvoza.Common.Dal.Commons.GetListSizeString(sizeCount, prefix, isSum, isAlias);
        }

        /// <summary>The number of size columns S1..Sn in use.</summary>
        public static int GetSizeCount()
        {
            return Generic.GetMaxSizeCount();
        }
    }
}
