/*
 * Creates ArcGIS UniqueValueRenderer objects for each overlay kind and fills or empties their
 * value lists. A renderer chooses a graphic's symbol by matching the attribute named in FieldNames
 * against each UniqueValue's value, and falls back to DefaultSymbol when nothing matches. Asset
 * renderers start with only a default symbol keyed on the Symbol attribute; LoadMapStyles later
 * adds entries and ClearRenderer removes them. Both act only on overlays whose renderer is a
 * UniqueValueRenderer.
 */
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Symbology;
using Esri.ArcGISRuntime.UI;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Interfaces;
using FreshTinyIoC;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalvaNex.Client.Helpers
{
    public static class MapRendererHelper
    {
        /// <summary>
        /// Gets an asset graphics overlay renderer.
        /// </summary>
        /// <param name="type">The map symbol type. The graphicsovelay will be set\disable for that type</param>
        /// <param name="styles">Any exising cached styles.</param>
        /// <returns></returns>
        public static UniqueValueRenderer GetAssetsRenderer(MapSymbolType type, List<Models.MapStyleView> styles = null)
        {
            UniqueValueRenderer renderer = new UniqueValueRenderer();
            renderer.FieldNames.Add("Symbol");

            // The switch only chooses the fallback symbol for the geometry kind and adds no unique
            // values, so every asset graphic draws with this default until LoadMapStyles runs.
            switch (type)
            {
                case MapSymbolType.Point:
                    renderer.DefaultSymbol = SymbolHelper.DefaultMarkerSymbol;
                    break;
                case MapSymbolType.Line:
                    renderer.DefaultSymbol = SymbolHelper.DefaultLineSymbol;
                    break;
                case MapSymbolType.Polygon:
                    renderer.DefaultSymbol = SymbolHelper.DefaultFillSymbol;
                    break;
            }

            return renderer;
        }

        /// <summary>
        /// Clears all renderers from the graphics overlay.
        /// </summary>
        /// <param name="overlay"></param>
        public static void ClearRenderer(this GraphicsOverlay overlay)
        {
            // A null overlay, or a renderer of any other type, is silently ignored. Only the
            // unique-value entries are removed, so FieldNames and the default symbol survive and
            // the renderer can be reloaded.
            if (overlay == null)
                return;

            var renderer = overlay.Renderer as UniqueValueRenderer;
            if (renderer?.UniqueValues == null)
                return;

            renderer.UniqueValues.Clear();
        }

        public static void LoadMapStyles(this GraphicsOverlay overlay, IEnumerable<Models.MapStyleView> styles, MapSymbolType type, string keyPrefix = null)
        {
            if (overlay == null || styles == null)
                return;

            var renderer = overlay.Renderer as UniqueValueRenderer;
            if (renderer?.UniqueValues == null)
                return;

            // load the symbols
            foreach (var s in styles)
            {
                // A style for which SymbolHelper returns no symbol for this geometry kind is
                // skipped, so graphics using it fall back to the default symbol.
                var symbol = SymbolHelper.GetSymbol(s, type);
                if (symbol == null)
                    continue;

                // by default the value is the style id
                Object valueKey = s.StyleId;

                // With a prefix the key becomes a string: prefix "Water" with StyleId 7 gives
                // "Water|7". The graphic's matched attribute then has to hold that exact string.
                if (!string.IsNullOrEmpty(keyPrefix))
                    valueKey = $"{keyPrefix}|{s.StyleId}";

                // create a unique value
                var uniqueValue = new UniqueValue(string.Empty, string.Empty, symbol, valueKey);
                if (uniqueValue != null)
                    renderer.UniqueValues.Add(uniqueValue);
            }
        }

        public static UniqueValueRenderer GetDepotsRenderer()
        {
            UniqueValueRenderer renderer = new UniqueValueRenderer();
            // Depot graphics select their icon through a SymbolType attribute equal to one of the
            // three SVG icon names registered below. No DefaultSymbol is set, so any other value
            // gets no symbol from this renderer.
            renderer.FieldNames.Add("SymbolType");

            // setup depot symbols
            var startDepot = SymbolHelper.GetSVGSymbol(SVGIcons.StartDepot.Name, Xamarin.Forms.Color.Red.ToHex(), 2, 0);
            var endDepot = SymbolHelper.GetSVGSymbol(SVGIcons.EndDepot.Name, Xamarin.Forms.Color.Red.ToHex(), 2, 0);
            var unloadLocation = SymbolHelper.GetSVGSymbol(SVGIcons.UnloadLocation.Name, Xamarin.Forms.Color.Red.ToHex(), 2, 0);

            // add values
            renderer.UniqueValues.Add(new UniqueValue("", "", startDepot, SVGIcons.StartDepot.Name));
            renderer.UniqueValues.Add(new UniqueValue("", "", endDepot, SVGIcons.EndDepot.Name));
            renderer.UniqueValues.Add(new UniqueValue("", "", unloadLocation, SVGIcons.UnloadLocation.Name));

            return renderer;
        }

        public static UniqueValueRenderer GetSnailTrailsRenderer()
        {
            // No field name is set, so every snail-trail graphic draws as this 4-wide purple solid
            // line.
            var renderer = new UniqueValueRenderer
            {
                // default
                DefaultSymbol = new SimpleLineSymbol(SimpleLineSymbolStyle.Solid, System.Drawing.Color.Purple, 4)
            };

            return renderer;
        }

        public static UniqueValueRenderer GetJobsRenderer(IList<Graphic> graphics = null)
        {
            UniqueValueRenderer renderer = new UniqueValueRenderer();
            // Job graphics are keyed on their ColourHex attribute. The orange-red default covers
            // graphics whose colour has no entry, which is every graphic when no list is passed.
            renderer.FieldNames.Add("ColourHex");

            renderer.DefaultSymbol = SymbolHelper.GetSVGSymbol(SVGIcons.Job.Name, "#FF4500", 2, 0);

            // use a unique value for each job schedule colour so the renderer changes per group

            string svg = SVGIcons.Job.Name;
            if (graphics != null)
            {
                // One entry is added per distinct colour. The Description check works because each
                // entry stores the hex both as its description and as its value, so three graphics
                // coloured #00FF00 yield a single entry.
                foreach (var g in graphics.ToList())
                {
                    // try to get the colour hex from the job schedule graphic
                    var hex = (string)g.Attributes["ColourHex"] ?? "#FF4500"; // default to orange red

                    // check if the unique value already exists
                    var exists = renderer.UniqueValues.FirstOrDefault(x => x.Description == hex);
                    if (exists != null)
                        continue;

                    // get the symbol
                    var symbol = SymbolHelper.GetSVGSymbol(svg, hex, 2, 0);
                    if (symbol == null)
                        continue;

                    // create a unique value
                    var uniqueValue = new UniqueValue(hex, string.Empty, symbol, hex);
                    renderer.UniqueValues.Add(uniqueValue);
                }
            }

            return renderer;
        }

        public static UniqueValueRenderer GetDefectsRenderer()
        {
            // With no field names or values, every defect graphic draws with this one alert icon.
            var renderer = new UniqueValueRenderer
            {
                DefaultSymbol = SymbolHelper.GetSVGSymbol(SVGIcons.Alert.Name, null, 2, 180)
            };

            return renderer;
        }

        public static UniqueValueRenderer GetLinkedAssetsRenderer()
        {
            UniqueValueRenderer renderer = new UniqueValueRenderer();
            // The Symbol field is named but no values are added here, so linked assets draw with
            // the default marker unless entries are loaded later.
            renderer.FieldNames.Add("Symbol");

            renderer.DefaultSymbol = SymbolHelper.DefaultLinkedAssetMarkerSymbol;

            return renderer;
        }

        public static UniqueValueRenderer GetRouteRenderer()
        {
            var renderer = new UniqueValueRenderer
            {
                DefaultSymbol = SymbolHelper.DefaultRouteLineSymbol
            };

            return renderer;
        }
    }
}
