// Stand-in for Xamarin.Essentials (not usable off the phone): the colour helpers the app calls.
using System.Drawing;
using System.Globalization;

namespace Xamarin.Essentials
{
    /// <summary>Colours from hex text.</summary>
    public static class ColorConverters
    {
        /// <summary>"#RGB", "#ARGB", "#RRGGBB" or "#AARRGGBB", with or without '#'.</summary>
        public static Color FromHex(string hex)
        {
            hex = (hex ?? string.Empty).TrimStart('#');
            if (hex.Length == 3 || hex.Length == 4)
            {
                var wide = string.Empty;
                foreach (var c in hex)
                {
                    wide += new string(c, 2);
                }
                hex = wide;
            }
            var value = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            if (hex.Length == 6)
            {
                value |= 0xFF000000;
            }
            return Color.FromArgb(unchecked((int)value));
        }
    }

    /// <summary>Colour changes.</summary>
    public static class ColorExtensions
    {
        /// <summary>The same colour with another alpha (0-255).</summary>
        public static Color WithAlpha(this Color color, int alpha) => Color.FromArgb(alpha, color);
    }
}
