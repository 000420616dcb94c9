/*
 * Turns map style settings into ArcGIS Runtime symbols. Colours and default symbols are static;
 * the static constructor builds the default marker, line, fill, route and linked-asset symbols
 * from colours the field initialisers set. GetSymbol normalises a MapStyleView through
 * SafeGetStyleValue, then picks a marker, line or fill symbol by MapSymbolType, and falls back to
 * the shared DefaultMarkerSymbol for image points, text and any other type. GetSVGSymbol renders
 * an embedded SVG icon to PNG bytes via SVGHelper and wraps them in a picture marker.
 */
using System.Drawing;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Symbology;
using Esri.ArcGISRuntime.UI;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Models;
using Xamarin.Essentials;
using Xamarin.Forms;
using Color = System.Drawing.Color;

namespace DalvaNex.Client.Helpers
{
    public static partial class SymbolHelper
    {
        public const int DefaultLineWidth = 10;
        public const double DefaultSymbolOpacity = 0.8;
        public static Color DefaultSymbolColor = Color.FromArgb(128, Color.Black);
        public static Color RouteLineColor = Xamarin.Essentials.ColorConverters.FromHex("4A89F3").WithAlpha(192);
        /// <summary>
        /// This is read from application resources when the class is first used, so
        /// Application.Current and its ComplementaryColor resource must exist by then; the hex
        /// feeds LinkedAssetColor and DefaultPointLinkedAssetStyle.
        /// </summary>
        public static string LinkedAssetColorHex = ((Xamarin.Forms.Color)Application.Current.Resources["ComplementaryColor"]).ToHex() ?? "FF6900";
        public static Color LinkedAssetColor = Xamarin.Essentials.ColorConverters.FromHex(LinkedAssetColorHex).WithAlpha(192);

        public static string NoDefectColorHex = "#800080";
        public static Color NoDefectColor = Color.FromArgb(160, Color.Purple);

        public static string DirtyAssetColorHex = "#ff0000";

        public const int DefaultMarkerSize = 10;
        public const double DefaultMarkerSizeFactor = 2.0;

        // Built in the static constructor (no initialisers, so the colours above are ready first).
        public static SimpleMarkerSymbol DefaultMarkerSymbol;
        public static SimpleMarkerSymbol DefaultLinkedAssetMarkerSymbol;
        public static SimpleLineSymbol DefaultLineSymbol;
        public static SimpleLineSymbol DefaultRouteLineSymbol;
        public static SimpleFillSymbol DefaultFillSymbol;

        public static MapStyleView DefaultPointLinkedAssetStyle = new MapStyleView()
        {
            StyleId = 6,
            FillColor = LinkedAssetColorHex,
            OutlineColor = LinkedAssetColorHex,
            Opacity = 0.75
        };

        static SymbolHelper()
        {
            // The diameter is DefaultMarkerSize times DefaultMarkerSizeFactor, 10 × 2.0 = 20.
            DefaultMarkerSymbol = new SimpleMarkerSymbol(SimpleMarkerSymbolStyle.Circle, DefaultSymbolColor, DefaultMarkerSize * DefaultMarkerSizeFactor);
            DefaultLineSymbol = new SimpleLineSymbol(SimpleLineSymbolStyle.Solid, DefaultSymbolColor, DefaultLineWidth);
            DefaultFillSymbol = new SimpleFillSymbol(SimpleFillSymbolStyle.Solid, DefaultSymbolColor, DefaultLineSymbol);
            DefaultRouteLineSymbol = new SimpleLineSymbol(SimpleLineSymbolStyle.Solid, RouteLineColor, DefaultLineWidth);
            DefaultLinkedAssetMarkerSymbol = new SimpleMarkerSymbol(SimpleMarkerSymbolStyle.Circle, LinkedAssetColor, 40);
        }

        public static Symbol GetSymbol(MapStyleView mapStyle, MapSymbolType type)
        {
            (var opacity, Color fillColor, Color outlineColor, int width) = SafeGetStyleValue(mapStyle);

            switch (type)
            {
                case MapSymbolType.Point:
                    // Marker size doubles the style width, so a width of 0 (defaulted to 10) gives
                    // a 20-unit circle.
                    return new SimpleMarkerSymbol(SimpleMarkerSymbolStyle.Circle, fillColor, width * DefaultMarkerSizeFactor);
                case MapSymbolType.Line:
                    var s = new SimpleLineSymbol(SimpleLineSymbolStyle.Solid, fillColor, width);
                    return s;
                case MapSymbolType.Polygon:
                    // Polygon outlines always use DefaultLineWidth; the style's width is not
                    // applied here.
                    var outline = new SimpleLineSymbol(SimpleLineSymbolStyle.Solid, outlineColor, DefaultLineWidth);
                    return new SimpleFillSymbol(SimpleFillSymbolStyle.Solid, fillColor, outline);
                // This returns the shared static instance, so any change to the returned symbol
                // affects every user of DefaultMarkerSymbol.
                case MapSymbolType.ImagePoint:
                    return DefaultMarkerSymbol;
                case MapSymbolType.Text:
                    return DefaultMarkerSymbol;
            }

            // default symbol
            return DefaultMarkerSymbol;
        }

        public static (double opacity, Color fillColor, Color outlineColor, int width) SafeGetStyleValue(MapStyleView mapStyle)
        {
            var opacity = mapStyle.Opacity;

            // Zero opacity is treated as unset and becomes 0.8.
            if (opacity.Equals(0d))
            {
                opacity = DefaultSymbolOpacity;
            }

            // Null colours are written back onto mapStyle as white, so the caller's object
            // changes.
            if (mapStyle.FillColor == null)
            {
                mapStyle.FillColor = "#FFFFFF";
            }
            var fillClr = Xamarin.Essentials.ColorConverters.FromHex(mapStyle.FillColor);

            // Alpha is opacity scaled to 0–255, e.g. 0.8 gives 204 and 0.75 gives 191; opacity
            // above 1 gives an alpha that FromArgb rejects with an exception.
            var fillColor = Color.FromArgb((int)System.Math.Round(opacity * 255), fillClr);

            if (mapStyle.OutlineColor == null)
            {
                mapStyle.OutlineColor = "#FFFFFF";
            }
            var outlineC = Xamarin.Essentials.ColorConverters.FromHex(mapStyle.OutlineColor);
            var outlineColor = Color.FromArgb((int)System.Math.Round(opacity * 255), outlineC);

            var width = mapStyle.Width;
            // A zero width falls back to DefaultLineWidth (10).
            if (width == 0)
            {
                width = DefaultLineWidth;
            }

            return (opacity, fillColor, outlineColor, width);
        }

        public static Symbol GetSVGSymbol(string iconName, string jobStatusColourHex = null, float scale = 1.0f, float rotateDegrees = 0.0f)
        {
            PictureMarkerSymbol marker = null;
            var runtimeImage = new RuntimeImage(SVGHelper.GetPngBytesFromEmbeddedResource(iconName, jobStatusColourHex, scale));

            if (runtimeImage != null)
            {
                // The image shifts vertically by half its height less 6, with the sign flipped
                // when turned 180 degrees; a 40-pixel image gets 14, or -14 upside down.
                var offsetY = rotateDegrees == 180.0f ? -runtimeImage.Height / 2.0 + 6 : runtimeImage.Height / 2.0 - 6;

                // Map angle alignment keeps the rotation fixed relative to the map, not the
                // screen, as the map rotates.
                marker = new PictureMarkerSymbol(runtimeImage)
                {
                    Width = runtimeImage.Width,
                    Height = runtimeImage.Height,
                    Angle = rotateDegrees,
                    AngleAlignment = SymbolAngleAlignment.Map,
                    OffsetY = offsetY
                };
            }

            return marker;
        }
    }
}
