/*
 * Key and value attribute tied to a map asset id and an asset class id, with a last-updated time;
 * it carries no SQLite attributes.
 */
using System;

namespace DalvaNex.Client.Models
{
    public class MapAssetAttribute
    {
        //identity
        public int MapAssetAttributeId { get; set; }

        //metadata
        public int MapAssetClassId { get; set; }
        public string AttributeKey { get; set; }
        public string AttributeValue { get; set; }
        public DateTime LastUpdated { get; set; }

        //Relationships
        public int MapAssetId { get; set; }
    }
}
