using System;
using System.Globalization;
using Xamarin.Forms;

namespace DalvaNex.Client.Helpers
{
    /// <summary>
    /// Visible when the value is not null and, for text, not blank.
    /// </summary>
    public class ElementVisibleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is string text ? !string.IsNullOrWhiteSpace(text) : value != null;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
