/*
 * Defines the view of an asset class and group pairing. It can be created empty or as a copy of
 * all four fields of a stored AssetClassGroupReference, without its Id.
 */
namespace DalvaNex.Client.Models
{
    public class AssetClassGroupReferenceView
    {
        public int AssetClassId { get; set; }
        public string AssetClass { get; set; }
        public int AssetClassGroupId { get; set; }
        public string AssetClassGroup { get; set; }

        public AssetClassGroupReferenceView()
        {
        }

        public AssetClassGroupReferenceView(AssetClassGroupReference assetClassGroupReference)
        {
            AssetClassId = assetClassGroupReference.AssetClassId;
            AssetClass = assetClassGroupReference.AssetClass;
            AssetClassGroupId = assetClassGroupReference.AssetClassGroupId;
            AssetClassGroup = assetClassGroupReference.AssetClassGroup;
        }
    }
}
