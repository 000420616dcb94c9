using System;
using System.Globalization;
using Xamarin.Forms;

namespace DalvaNex.Client.Helpers
{
    /// <summary>
    /// Job list values: a DateTime shows in local time as a short date, plus the short time when
    /// it has one; every other value passes through unchanged.
    /// </summary>
    public class ReadableDateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is DateTime date))
            {
                return value;
            }

            if (date.Kind == DateTimeKind.Utc)
            {
                date = date.ToLocalTime();
            }

            return date.ToString(date.TimeOfDay == TimeSpan.Zero ? "d" : "g", culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
