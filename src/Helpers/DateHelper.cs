using System;
using System.Globalization;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Interfaces;

namespace DalvaNex.Client.Helpers
{
    /// <summary>
    /// Date and time conversions. Values are stored as "yyyy-MM-dd HH:mm:ss" text.
    /// </summary>
    public static class DateHelper
    {
        /// <summary>
        /// The format dates are stored in.
        /// </summary>
        public const string DateTimeStoreFormat = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// The format dates are shown in.
        /// </summary>
        public const string DateTimeDisplayFormat = "dd MMM yyyy HH:mm";

        private const string DateDisplayFormat = "dd MMM yyyy";
        private const string TimeDisplayFormat = "HH:mm";

        /// <summary>
        /// The value in store format, first turned from UTC to local time when toLocalTime is set.
        /// </summary>
        public static string DateTimeToString(DateTime value, bool toLocalTime = false)
        {
            if (toLocalTime)
            {
                value = DateTime.SpecifyKind(value, DateTimeKind.Utc).ToLocalTime();
            }

            return value.ToString(DateTimeStoreFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parses text in the given format; null when it does not parse.
        /// </summary>
        public static DateTime? StringToDateTime(string value, string format)
        {
            return DateTime.TryParseExact(value?.Trim(), format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result)
                ? result
                : (DateTime?)null;
        }

        /// <summary>
        /// Stored text shown as a date, a time or both; text that does not parse is returned as it is.
        /// </summary>
        public static string FormatDateTimeStringForDisplay(string value, DateTimeType dateTimeType)
        {
            var dateTime = StringToDateTime(value, DateTimeStoreFormat);
            if (dateTime == null)
            {
                return value;
            }

            var format = dateTimeType == DateTimeType.Date ? DateDisplayFormat
                : dateTimeType == DateTimeType.Time ? TimeDisplayFormat
                : DateTimeDisplayFormat;
            return dateTime.Value.ToString(format, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// The value in display format.
        /// </summary>
        public static string DateTimeToDisplayString(DateTime value) => value.ToString(DateTimeDisplayFormat, CultureInfo.CurrentCulture);

        /// <summary>
        /// A key made from the current time to the millisecond: prefix + yyyyMMddHHmmssfff + suffix.
        /// </summary>
        public static string DateTimeToUniqueString(string prefix = "", int suffix = 0, bool useUtc = false)
        {
            var now = useUtc ? DateTime.UtcNow : DateTime.Now;
            return prefix + now.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + suffix.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A UTC time shown as local clock time, e.g. "14:05" (or "14:05:09" with seconds).
        /// </summary>
        public static string UtcDateTimeToFormattedTime(DateTime utcValue, bool showSeconds)
        {
            var local = DateTime.SpecifyKind(utcValue, DateTimeKind.Utc).ToLocalTime();
            return local.ToString(showSeconds ? "HH:mm:ss" : TimeDisplayFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A duration in seconds as "1h 30m", or "45m" under an hour.
        /// </summary>
        public static string SecondsToFormattedTime(int seconds)
        {
            var hours = seconds / 3600;
            var minutes = seconds % 3600 / 60;
            return hours > 0 ? $"{hours}h {minutes}m" : $"{minutes}m";
        }

        /// <summary>
        /// True when the local time given is null or at least the seconds ago.
        /// </summary>
        public static bool HaveSecondsElapsed(DateTime? since, int seconds)
        {
            return since == null || (DateTime.Now - since.Value).TotalSeconds >= seconds;
        }

        /// <summary>
        /// A Unix time in seconds as a UTC DateTime.
        /// </summary>
        public static DateTime FromUnixTime(long unixTime) => DateTimeOffset.FromUnixTimeSeconds(unixTime).UtcDateTime;

        /// <summary>
        /// The date of the first day of the week containing the value.
        /// </summary>
        public static DateTime StartOfWeek(DateTime value, DayOfWeek firstDay)
        {
            return value.Date.AddDays(-(((int)value.DayOfWeek - (int)firstDay + 7) % 7));
        }

        /// <summary>
        /// The date of the last day of the week containing the value.
        /// </summary>
        public static DateTime EndOfWeek(DateTime value, DayOfWeek lastDay)
        {
            return value.Date.AddDays(((int)lastDay - (int)value.DayOfWeek + 7) % 7);
        }

        /// <summary>
        /// How long ago a UTC time was, e.g. "5 minutes ago", through the translation keys
        /// JustNow, MinutesAgo, HoursAgo and DaysAgo ({0} = the number).
        /// </summary>
        public static string TimeSinceToString(DateTime nowUtc, DateTime timeUtc, ITranslator translator)
        {
            var span = nowUtc - timeUtc;
            if (span.TotalMinutes < 1)
            {
                return translator.Translate("JustNow");
            }

            if (span.TotalHours < 1)
            {
                return string.Format(translator.Translate("MinutesAgo"), (int)span.TotalMinutes);
            }

            return span.TotalDays < 1
                ? string.Format(translator.Translate("HoursAgo"), (int)span.TotalHours)
                : string.Format(translator.Translate("DaysAgo"), (int)span.TotalDays);
        }
    }
}
