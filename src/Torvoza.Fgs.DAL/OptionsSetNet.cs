namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// Reads system options.
    /// </summary>
    public static class OptionsSetNet
    {
        /// <summary>The value of a system option, or "" when it is not set.</summary>
        public static string GetOptionDataByName(string optionName)
        {
            return Generic.GetOptions(optionName);
        }
    }
}
