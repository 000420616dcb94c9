/*
 * MapStyleView carries a map style without its local SQLite Id: description, width, fill and
 * outline colours, opacity, optional fill style and geometry type. MapStylesResponseView bundles a
 * list of these views with a To timestamp.
 */
using System;
using System.Collections.Generic;

namespace DalvaNex.Client.Models
{
    public class MapStyleView
    {
        public int StyleId { get; set; }

        public string Description { get; set; }

        public int Width { get; set; }

        public string FillColor { get; set; }

        public string OutlineColor { get; set; }

        public double Opacity { get; set; }

        /// <summary>
        /// Nullable, so a style can carry no fill style id. A null passes unchanged through both
        /// conversion constructors.
        /// </summary>
        public int? FillStyleId { get; set; }

        public int GeometryTypeId { get; set; }

        public MapStyleView()
        {

        }

        public MapStyleView(MapStyle mapStyle)
        {
            StyleId = mapStyle.StyleId;
            Description = mapStyle.Description;
            Width = mapStyle.Width;
            FillColor = mapStyle.FillColor;
            OutlineColor = mapStyle.OutlineColor;
            Opacity = mapStyle.Opacity;
            FillStyleId = mapStyle.FillStyleId;
            GeometryTypeId = mapStyle.GeometryTypeId;
        }
    }

    public class MapStylesResponseView
    {
        public List<MapStyleView> MapStyleData { get; set; }

        public DateTime To { get; set; }
    }
}
