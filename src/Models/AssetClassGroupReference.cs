/*
 * Defines a SQLite-mapped record that pairs an asset class with its group by id and name, built
 * from AssetClassGroupReferenceView.
 */
using SQLite;

namespace DalvaNex.Client.Models
{
    public class AssetClassGroupReference : Interfaces.IRecord
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        /// <summary>
        /// Indexed for lookup by class but not unique.
        /// </summary>
        [Indexed]
        public int AssetClassId { get; set; }
        public string AssetClass { get; set; }

        public int AssetClassGroupId { get; set; }
        public string AssetClassGroup { get; set; }

        public AssetClassGroupReference()
        {

        }

        public AssetClassGroupReference(AssetClassGroupReferenceView view)
        {
            AssetClassId = view.AssetClassId;
            AssetClass = view.AssetClass;
            AssetClassGroupId = view.AssetClassGroupId;
            AssetClassGroup = view.AssetClassGroup;
        }
    }
}
