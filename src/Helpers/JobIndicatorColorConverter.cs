using System;
using System.Globalization;
using Xamarin.Forms;

namespace DalvaNex.Client.Helpers
{
    /// <summary>
    /// A job's status or priority colour hex ("#FF0000") to the colour of its list strip;
    /// transparent when the job has none.
    /// </summary>
    public class JobIndicatorColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is string hex && !string.IsNullOrWhiteSpace(hex) ? Color.FromHex(hex) : Color.Transparent;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
