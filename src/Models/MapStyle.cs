/*
 * Stores a map drawing style as a SQLite row. Its local auto-incremented Id is separate from
 * StyleId, and the constructor copies every other field one-to-one from a MapStyleView.
 */
using DalvaNex.Client.Interfaces;
using SQLite;

namespace DalvaNex.Client.Models
{
    public class MapStyle : IRecord
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int StyleId { get; set; }

        public string Description { get; set; }

        public int Width { get; set; }

        public string FillColor { get; set; }

        public string OutlineColor { get; set; }

        public double Opacity { get; set; }

        public int? FillStyleId { get; set; }

        public int GeometryTypeId { get; set; }

        public MapStyle()
        {

        }

        /// <summary>
        /// Id is not copied and stays at its default, because the view carries no local row key.
        /// MapStyleView's constructor does the reverse mapping.
        /// </summary>
        public MapStyle(MapStyleView view)
        {
            StyleId = view.StyleId;
            Description = view.Description;
            Width = view.Width;
            FillColor = view.FillColor;
            OutlineColor = view.OutlineColor;
            Opacity = view.Opacity;
            FillStyleId = view.FillStyleId;
            GeometryTypeId = view.GeometryTypeId;
        }
    }
}
