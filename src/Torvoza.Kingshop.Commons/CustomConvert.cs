using System;
using System.Globalization;

namespace Torvoza.Kingshop.Commons
{
    /// <summary>
    /// Converters that fall back to a default or to null instead of throwing.
    /// </summary>
    public static class CustomConvert
    {
        /// <summary>
        /// The value as text, "" for null or DBNull. A Json.NET JValue gives its plain value
        /// (a JSON null gives ""), so a JSON token and a DataRow cell can be compared as strings.
        /// </summary>
        public static string ToString(object value)
        {
            if (value == null || value is DBNull)
            {
                return "";
            }
            // JValue.ToString() already returns the bare value ("abc", not "\"abc\"") and "" for
            // a JSON null, so no special case is needed for Json.NET tokens.
            return value.ToString();
        }

        /// <summary>
        /// The value as text, or defaultValue when it is null or DBNull.
        /// </summary>
        public static string ToString<T>(T value, string defaultValue)
        {
            object boxed = value;
            if (boxed == null || boxed is DBNull)
            {
                return defaultValue;
            }
            return boxed.ToString();
        }

        /// <summary>
        /// "1" or "true" give true, "0" or "false" give false (case and surrounding blanks are
        /// ignored); anything else, including null, DBNull and "", gives defaultValue.
        /// </summary>
        public static bool ToBool(object value, bool defaultValue)
        {
            if (value == null || value is DBNull)
            {
                return defaultValue;
            }
            string text = value.ToString().Trim();
            if (text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (text == "0" || string.Equals(text, "false", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return defaultValue;
        }

        /// <summary>
        /// The value as a date, or null when it is null, DBNull, empty or not a date. Text is
        /// parsed with the invariant culture.
        /// </summary>
        public static DateTime? ToDateTimeOrNull(object value)
        {
            if (value == null || value is DBNull)
            {
                return null;
            }
            if (value is DateTime)
            {
                return (DateTime)value;
            }
            DateTime result;
            if (DateTime.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// The value as a 16-bit integer, or null when it is null, DBNull, empty, not a whole
        /// number or out of range.
        /// </summary>
        public static short? ToInt16OrNull(object value)
        {
            if (value == null || value is DBNull)
            {
                return null;
            }
            short result;
            if (short.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
            {
                return result;
            }
            return null;
        }
    }
}
