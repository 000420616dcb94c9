/*
 * A one-way multi-binding converter that ANDs its bound values.
 */
using System;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;

namespace DalvaNex.Client.Helpers
{
    /// <summary>
    /// True when every bound value is true.
    /// </summary>
    public class BooleanAndConverter : IMultiValueConverter
    {
        /// <summary>
        /// Null values give false and an empty array true; any entry that is not the boxed bool
        /// true, null included, makes the result false.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) =>
            values != null && values.All(v => v is true);

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
