/*
 * Maps the SQLite table map_group, naming each property's column explicitly, such as Map_Group_ID
 * and is_deleted.
 */
using SQLite;

namespace DalvaNex.Client.Models
{
    [Table("map_group")]
    public class MapGroup
    {
        [Column("Map_Group_ID")]
        public int MapGroupId { get; set; }

        [Column("Map_Group_Name")]
        public string MapGroupName { get; set; }

        [Column("Asset_Class_ID")]
        public int AssetClassId { get; set; }  // relationship

        [Column("is_deleted")]
        public bool IsDeleted { get; set; }
    }
}
