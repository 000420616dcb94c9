using System;
using System.Collections.Generic;
using System.Globalization;
using Xamarin.Forms;

namespace DalvaNex.Client.Helpers
{
    /// <summary>
    /// An icon code to its Material Design Icons glyph. The code is an icon name as the server and
    /// the app give it ("CheckboxBlankCircle", also "checkbox-blank-circle") or the glyph's hex
    /// code point ("F012F"); an unknown code gives no glyph.
    /// </summary>
    public class IconCodeConverter : IValueConverter
    {
        private static readonly Dictionary<string, int> Glyphs = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "Check", 0xF012C },
            { "CheckboxBlankCircle", 0xF012F },
            { "CheckboxBlankCircleOutline", 0xF0130 },
            { "ChevronDown", 0xF0140 },
            { "ChevronRight", 0xF0142 },
            { "Close", 0xF0156 },
            { "Flash", 0xF0241 },
            { "Loading", 0xF0772 },
            { "Magnify", 0xF0349 },
            { "Tools", 0xF1064 },
        };

        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var code = (value as string)?.Trim();
            if (string.IsNullOrEmpty(code))
            {
                return string.Empty;
            }

            if (Glyphs.TryGetValue(code.Replace("-", string.Empty), out var glyph)
                || (code.Length >= 4 && code.Length <= 5
                    && int.TryParse(code, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out glyph)
                    && (glyph < 0xD800 || glyph > 0xDFFF)))
            {
                return char.ConvertFromUtf32(glyph);
            }

            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
