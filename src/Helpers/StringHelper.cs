using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DalvaNex.Client.Helpers
{
    /// <summary>
    /// String tests and conversions, callable as extensions or as static methods.
    /// </summary>
    public static class StringHelper
    {
        private const string DefaultColorHex = "#808080";

        /// <summary>
        /// True for null or empty text.
        /// </summary>
        public static bool IsEmpty(this string value) => string.IsNullOrEmpty(value);

        /// <summary>
        /// True for text with at least one character.
        /// </summary>
        public static bool NotEmpty(this string value) => !string.IsNullOrEmpty(value);

        /// <summary>
        /// Case-insensitive equality; two nulls are the same.
        /// </summary>
        public static bool SameAs(this string value, string other) => string.Equals(value, other, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Joins two URL parts with exactly one slash between them.
        /// </summary>
        public static string Join(this string first, string second)
        {
            return (first ?? "").TrimEnd('/') + "/" + (second ?? "").TrimStart('/');
        }

        /// <summary>
        /// The text as an int; 0 when it is not a number.
        /// </summary>
        public static int ToInt(this string value)
        {
            return int.TryParse(value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : 0;
        }

        /// <summary>
        /// The text as a long; 0 when it is not a number.
        /// </summary>
        public static long ToLong(this string value)
        {
            return long.TryParse(value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : 0;
        }

        /// <summary>
        /// The text as a double (invariant first, then the current culture); 0 when it is not a number.
        /// </summary>
        public static double ToDouble(this string value)
        {
            value = value?.Trim();
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result)
                || double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out result))
            {
                return result;
            }

            return 0;
        }

        /// <summary>
        /// True for "Y", "Yes", "T", "True" and "1" in any case.
        /// </summary>
        public static bool ToBool(this string value)
        {
            switch (value?.Trim().ToUpperInvariant())
            {
                case "Y":
                case "YES":
                case "T":
                case "TRUE":
                case "1":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Splits on the separator, dropping empty parts; empty text gives an empty list.
        /// </summary>
        public static List<string> ToStringList(this string value, char separator)
        {
            return (value ?? "").Split(separator).Where(s => s.Length > 0).ToList();
        }

        /// <summary>
        /// Replaces every occurrence using the given comparison; null text stays null.
        /// </summary>
        public static string Replace(this string value, string oldValue, string newValue, StringComparison comparison)
        {
            return value?.Replace(oldValue, newValue ?? "", comparison);
        }

        /// <summary>
        /// The text without trailing slashes.
        /// </summary>
        public static string RemoveEndForwardSlash(this string value) => value?.TrimEnd('/');

        /// <summary>
        /// The colour hex, or a grey when it is empty.
        /// </summary>
        public static string ValueOrDefaultColor(this string colorHex) => colorHex.NotEmpty() ? colorHex : DefaultColorHex;

        /// <summary>
        /// Text safe inside a single-quoted SQL literal (quotes doubled); null gives "".
        /// </summary>
        public static string SqlStringSanitize(this string value) => (value ?? "").Replace("'", "''");
    }
}
