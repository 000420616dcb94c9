using System;
using System.Globalization;
using DalvaNex.Client.CustomControls;
using Xamarin.Forms;

namespace DalvaNex.Client.Helpers
{
    /// <summary>
    /// Turns the args of LiteList's ItemClicked event into the clicked item, the parameter of the
    /// command that EventToCommandBehavior runs.
    /// </summary>
    public class LiteListItemClickedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            (value as ItemClickedEventArgs)?.Item;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
