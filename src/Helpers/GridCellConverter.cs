using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Models;
using Xamarin.Forms;

namespace DalvaNex.Client.Helpers
{
    /// <summary>
    /// A grid row's cells (List of GridCellInfo) to the text of the column the GridConverterParameter
    /// names: stored dates ("yyyy-MM-dd HH:mm:ss") show as date, time or both by the cell's
    /// DateTimeType, text longer than MaxColumnSize is cut with "...", and an empty cell shows "-"
    /// when ShowEmptyIndicatorInGrid is set.
    /// </summary>
    public class GridCellConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var column = parameter as GridConverterParameter;
            var cell = (value as IEnumerable<GridCellInfo>)?.FirstOrDefault(c => c.PageFieldId == column?.PageFieldId);
            var text = cell?.FieldValue;

            if (string.IsNullOrWhiteSpace(text))
            {
                return column?.ShowEmptyIndicatorInGrid == false ? string.Empty : "-";
            }

            if (cell.DateTimeType != 0
                && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                text = date.ToString(cell.DateTimeType == DateTimeType.Date ? "d"
                    : cell.DateTimeType == DateTimeType.Time ? "t" : "g", culture);
            }

            if (column?.MaxColumnSize > 0 && text.Length > column.MaxColumnSize)
            {
                text = text.Substring(0, column.MaxColumnSize) + "...";
            }

            return text;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
