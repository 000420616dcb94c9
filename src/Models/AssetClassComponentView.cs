/*
 * Defines a storage-free view of an asset class component. Its record constructor copies all six
 * fields and leaves out only the record's Id.
 */
namespace DalvaNex.Client.Models
{
    public class AssetClassComponentView
    {
        public int ComponentId { get; set; }

        public int AssetClassId { get; set; }

        public int? Attribute1 { get; set; }

        public int? Attribute2 { get; set; }

        public int? Attribute3 { get; set; }

        public int? Attribute4 { get; set; }

        public AssetClassComponentView()
        {
            
        }

        public AssetClassComponentView(AssetClassComponent record)
        {
            ComponentId = record.ComponentId;
            AssetClassId = record.AssetClassId;
            Attribute1 = record.Attribute1;
            Attribute2 = record.Attribute2;
            Attribute3 = record.Attribute3;
            Attribute4 = record.Attribute4;
        }
    }
}
