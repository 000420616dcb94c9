/*
 * Transfer shapes for style-to-asset-class records. MapStyleAssetClassView mirrors the stored
 * MapStyleAssetClass without its local Id, and MapStyleAssetClassResponseView wraps a list of
 * these views with a To timestamp.
 */
using System;
using System.Collections.Generic;

namespace DalvaNex.Client.Models
{
    public class MapStyleAssetClassView
    {
        public int StyleAssetClassId { get; set; }

        public int AssetClassId { get; set; }

        public int Priority { get; set; }

        public int GeometryTypeId { get; set; }

        public string AttributeKey { get; set; }

        public string AttributeValue { get; set; }

        public int StyleId { get; set; }

        public MapStyleAssetClassView()
        {

        }

        /// <summary>
        /// Copies every field except the local Id, so converting a stored record to a view and back
        /// gives a record whose Id is at its default.
        /// </summary>
        public MapStyleAssetClassView(MapStyleAssetClass styleAssetClass)
        {
            StyleAssetClassId = styleAssetClass.StyleAssetClassId;
            AssetClassId = styleAssetClass.AssetClassId;
            Priority = styleAssetClass.Priority;
            GeometryTypeId = styleAssetClass.GeometryTypeId;
            AttributeKey = styleAssetClass.AttributeKey;
            AttributeValue = styleAssetClass.AttributeValue;
            StyleId = styleAssetClass.StyleId;
        }
    }

    /// <summary>
    /// Groups a batch of these views with the To timestamp returned alongside them.
    /// </summary>
    public class MapStyleAssetClassResponseView
    {
        public List<MapStyleAssetClassView> MapStyleAssetClassData { get; set; }

        public DateTime To { get; set; }
    }
}
