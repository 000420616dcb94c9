/*
 * Maps rows of the asset_class_web_map_zoom_level table to a zoom range per asset class, using
 * explicit snake_case column names.
 */
using SQLite;

namespace DalvaNex.Client.Models
{
	[Table("asset_class_web_map_zoom_level")]
	public class AssetClassZoomLevel
	{
		[Column("id")]
		public int ID { get; set; }
		[Column("asset_class_id")]
		public int AssetClassId { get; set; }
		[Column("min_zoom_level")]
		public int MinZoomLevel { get; set; }
		[Column("max_zoom_level")]
		public int MaxZoomLevel { get; set; }
	}
}
