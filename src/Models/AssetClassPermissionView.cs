/*
 * Defines the view of an asset class permission with the same two fields, copied from an
 * AssetClassPermission record without its Id.
 */
using DalvaNex.Client.Enums;

namespace DalvaNex.Client.Models
{
    public class AssetClassPermissionView
    {
        public int? AssetClassId { get; set; }

        public AssetClassPermissionType PermissionId { get; set; }

        public AssetClassPermissionView()
        {

        }

        public AssetClassPermissionView(AssetClassPermission assetClassPermission)
        {
            AssetClassId = assetClassPermission.AssetClassId;
            PermissionId = assetClassPermission.PermissionId;
        }
    }
}
