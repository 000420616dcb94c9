using System;
using System.Globalization;

namespace DalvaNex.Client.Helpers
{
    /// <summary>
    /// A job type's icon code to its glyph; a job type without one shows the "Tools" icon, as the
    /// job type list does.
    /// </summary>
    public class JobTypeIconCodeConverter : IconCodeConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            base.Convert(string.IsNullOrWhiteSpace(value as string) ? "Tools" : value, targetType, parameter, culture);
    }
}
