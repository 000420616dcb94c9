using System;
using System.Globalization;
using Xamarin.Forms;

namespace DalvaNex.Client.Helpers
{
    /// <summary>
    /// Shows a parent job's child count as the text of its badge button.
    /// </summary>
    public class ChildCountConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            System.Convert.ToString(value ?? 0, culture);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
