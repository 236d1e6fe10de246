using System;
using System.Globalization;

namespace Torvoza.Core
{
    /// <summary>
    /// Lenient converters from database values (object, possibly DBNull) to CLR values. They never
    /// throw: a value that cannot be converted gives "", 0 or false.
    /// </summary>
    public static class ConvertService
    {
        /// <summary>
        /// The value's ToString(), or "" for null and DBNull (callers test the result with
        /// string.IsNullOrEmpty to detect a NULL column).
        /// </summary>
        public static string ConvertToString(object value)
        {
            if (value == null || value is DBNull)
            {
                return "";
            }
            return value.ToString();
        }

        /// <summary>
        /// The value as an int, truncated toward zero ("12", "12.7", 12m and 12.0 give 12; true
        /// gives 1). Null, DBNull, non-numeric text and values outside the int range give 0.
        /// </summary>
        public static int ConvertToInt(object value)
        {
            decimal number;
            if (!TryGetDecimal(value, out number))
            {
                return 0;
            }
            number = decimal.Truncate(number);
            if (number < int.MinValue || number > int.MaxValue)
            {
                return 0;
            }
            return (int)number;
        }

        /// <summary>
        /// True for true, "true" (any case), "1" and any other non-zero number; false for
        /// everything else, including null and DBNull.
        /// </summary>
        public static bool ConvertToBool(object value)
        {
            if (value == null || value is DBNull)
            {
                return false;
            }
            if (value is bool)
            {
                return (bool)value;
            }
            string text = Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
            if (string.Equals(text, "true", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            decimal number;
            return TryGetDecimal(value, out number) && number != 0m;
        }

        /// <summary>
        /// The value as a decimal; null, DBNull and anything that is not a number give 0.
        /// </summary>
        public static decimal ConvertToDecimal(object value)
        {
            decimal number;
            return TryGetDecimal(value, out number) ? number : 0m;
        }

        /// <summary>
        /// Reads a number from a boxed numeric value, a bool (1 or 0) or invariant-culture text.
        /// </summary>
        private static bool TryGetDecimal(object value, out decimal number)
        {
            number = 0m;
            if (value == null || value is DBNull)
            {
                return false;
            }
            if (value is bool)
            {
                number = (bool)value ? 1m : 0m;
                return true;
            }
            if (value is decimal)
            {
                number = (decimal)value;
                return true;
            }
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            return decimal.TryParse(text, NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out number);
        }
    }
}
