/*
 * Maps the Lut_Asset_Class SQLite table to an asset class with geometry flags, active and deleted
 * flags, attribute keys and zoom settings. The Column attributes bind each property to its table
 * column name.
 */
using SQLite;

namespace DalvaNex.Client.Models
{
    [Table("Lut_Asset_Class")]
    public class AssetClass
    {
        [Column("Asset_Class_ID")]
        public int AssetClassId { get; set; }

        [Column("Asset_Class")]
        public string AssetClassValue { get; set; }

        [Column("Asset_Class_Group_ID")]
        public int AssetClassGroupID { get; set; }

        [Column("IsPoint")]
        public bool IsPoint { get; set; }

        [Column("IsLine")]
        public bool IsLine { get; set; }
        
        [Column("IsPolygon")]
        public bool IsPolygon { get; set; }

        [Column("Is_Active")]
        public bool IsActive { get; set; }

        [Column("is_deleted")]
        public bool IsDeleted { get; set; }

        [Column("LabelAttributeKey")]
        public string LabelAttributeKey { get; set; }

        [Column("IdAttributeKey")]
        public string IdAttributeKey { get; set; }

        [Column("IsAddressLayer")]
        public bool IsAddressLayer { get; set; }

        /// <summary>
        /// These three have no Column attribute, so they map to columns named after the properties
        /// themselves.
        /// </summary>
        public int MaxZoomLevel { get; set; }

        public int MinZoomLevel { get; set; }

        public int NumberOfInfoFields { get; set; }
    }
}
