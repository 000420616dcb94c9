/*
 * Defines a SQLite-mapped record that holds one asset's attributes as unparsed JSON text. It also
 * defines the Newtonsoft.Json shape of one entry inside that text. A record is built from an
 * AssetAttributeDataView.
 */
using Newtonsoft.Json;
using SQLite;

namespace DalvaNex.Client.Models
{
    public class AssetAttributeData : Interfaces.IRecord
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        /// <summary>
        /// Together with AssetId this forms the unique composite index UniqueEntry, so a second row
        /// with the same class and asset pair violates the index.
        /// </summary>
        [Indexed(Name = "UniqueEntry", Order = 1, Unique = true)]
        public int AssetClassId { get; set; }

        [Indexed(Name = "UniqueEntry", Order = 2, Unique = true)]
        public string AssetId { get; set; }

        public string AttributesJson { get; set; }

        public int SystemNameId { get; set; }

        public bool IsDirty { get; set; }

        public AssetAttributeData()
        {

        }

        /// <summary>
        /// Id stays 0 so AutoIncrement assigns it on insert, and IsDirty stays false because the
        /// view's value is not copied.
        /// </summary>
        public AssetAttributeData(AssetAttributeDataView view)
        {
            AssetClassId = view.AssetClassId;
            AssetId = view.AssetId;
            AttributesJson = view.AttributesJson;
            SystemNameId = view.SystemNameId;
        }
    }

    public class AssetAttributeDataJsonProperty
    {
        [JsonProperty("id")]
        public int FieldId { get; set; }

        [JsonProperty("field_name")]
        public string FieldName { get; set; }

        [JsonProperty("value")]
        public string FieldValue { get; set; }
    }
}
