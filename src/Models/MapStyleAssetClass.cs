/*
 * Stores, as a SQLite row with its own auto-incremented Id, a record that ties an AssetClassId, a
 * GeometryTypeId, an attribute key/value pair and a Priority to a StyleId.
 */
using DalvaNex.Client.Interfaces;
using SQLite;

namespace DalvaNex.Client.Models
{
    public class MapStyleAssetClass : IRecord
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int StyleAssetClassId { get; set; }

        public int AssetClassId { get; set; }

        public int Priority { get; set; }

        public int GeometryTypeId { get; set; }

        public string AttributeKey { get; set; }

        public string AttributeValue { get; set; }

        public int StyleId { get; set; }

        public MapStyleAssetClass()
        {

        }

        /// <summary>
        /// Copies every field except Id from the view, so Id stays at its default.
        /// MapStyleAssetClassView's constructor maps the fields back.
        /// </summary>
        public MapStyleAssetClass(MapStyleAssetClassView view)
        {
            StyleAssetClassId = view.StyleAssetClassId;
            AssetClassId = view.AssetClassId;
            Priority = view.Priority;
            GeometryTypeId = view.GeometryTypeId;
            AttributeKey = view.AttributeKey;
            AttributeValue = view.AttributeValue;
            StyleId = view.StyleId;
        }
    }
}
