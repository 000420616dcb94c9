using System;
using System.Globalization;
using Xamarin.Forms;

namespace DalvaNex.Client.Helpers
{
    /// <summary>
    /// A list item's icon colour hex to a colour; the accent colour when the item has none.
    /// </summary>
    public class IconColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is string hex && !string.IsNullOrWhiteSpace(hex)
                ? Color.FromHex(hex)
                : Application.Current.Resources["AccentColor"];

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
