/*
 * Maps a row of the SQLite table tiles through explicit column names: zoom level, row, column and
 * raw tile bytes.
 */
using SQLite;

namespace DalvaNex.Client.Models
{
    [Table("tiles")]
    public class MapTile
    {
        [Column("zoom_level")]
        public int ZoomLevel { get; set; }

        [Column("tile_row")]
        public int Row { get; set; }

        [Column("tile_column")]
        public int Column { get; set; }

        [Column("tile_data")]
        public byte[] TileData { get; set; }
    }
}
