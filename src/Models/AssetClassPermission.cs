/*
 * Defines a SQLite-mapped grant of one AssetClassPermissionType, optionally scoped to an asset
 * class, built from its view.
 */
using DalvaNex.Client.Enums;
using SQLite;

namespace DalvaNex.Client.Models
{
    public class AssetClassPermission : Interfaces.IRecord
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        /// <summary>
        /// Nullable, so a row may name no asset class.
        /// </summary>
        public int? AssetClassId { get; set; }

        public AssetClassPermissionType PermissionId { get; set; }

        public AssetClassPermission()
        {

        }

        public AssetClassPermission(AssetClassPermissionView assetClassPermission)
        {
            AssetClassId = assetClassPermission.AssetClassId;
            PermissionId = assetClassPermission.PermissionId;
        }
    }
}
