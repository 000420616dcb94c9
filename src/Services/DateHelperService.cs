using System;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;

namespace DalvaNex.Client.Services
{
    /// <summary>
    /// IDateHelperService over the static DateHelper.
    /// </summary>
    public class DateHelperService : IDateHelperService
    {
        public string DateTimeDisplayFormat => DateHelper.DateTimeDisplayFormat;

        public string DateTimeStoreFormat => DateHelper.DateTimeStoreFormat;

        /// <summary>
        /// Store format; null gives "".
        /// </summary>
        public string DateTimeToString(DateTime? dateTimeValue) => DateTimeToString(dateTimeValue, DateTimeStoreFormat);

        public string DateTimeToString(DateTime dateTimeValue) => DateHelper.DateTimeToString(dateTimeValue);

        /// <summary>
        /// The given format (invariant); null gives "".
        /// </summary>
        public string DateTimeToString(DateTime? dateTimeValue, string dateTimeFormat)
        {
            return dateTimeValue?.ToString(dateTimeFormat, System.Globalization.CultureInfo.InvariantCulture) ?? "";
        }

        /// <summary>
        /// Display format; null gives "".
        /// </summary>
        public string ToDisplayFormat(DateTime? dateTime) => dateTime == null ? "" : DateHelper.DateTimeToDisplayString(dateTime.Value);

        public DateTime FromUnixTime(long unixTime) => DateHelper.FromUnixTime(unixTime);
    }
}
