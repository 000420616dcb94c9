using System;
using System.Globalization;
using Xamarin.Forms;

namespace DalvaNex.Client.Helpers
{
    /// <summary>
    /// Icon colour of a row: the accent colour when it can be selected, the read-only colour when
    /// not.
    /// </summary>
    public class IconSelectableColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            Application.Current.Resources[value is true ? "AccentColor" : "ReadOnlyColor"];

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
