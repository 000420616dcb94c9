/*
 * Row shape for a map feature read from snake_case columns. It carries the asset identity, symbol,
 * label, address, flags and geometry.
 */
using DalvaNex.Client.Enums;

using SQLite;

namespace DalvaNex.Client.Models
{
	public class AssetMapObject
	{
		[Column("pkid")]
		public int PKID { get; set; }

		[Column("asset_id")]
		public string AssetId { get; set; }

		[Column("asset_class_id")]
		public int AssetClassId { get; set; }

		[Column("asset_class")]
		public string AssetClassName { get; set; }

		[Column("component_id")]
		public int ComponentId { get; set; }

		[Column("symbol")]
		public int Symbol { get; set; }
		/// <summary>
		/// Geometry from the geom column, kept as raw bytes; nothing here parses them.
		/// </summary>
		[Column("geom")]
		public byte[] Wkb { get; set; }
		[Column("is_dirty")]
		public bool IsDirty { get; set; }
		/// <summary>
		/// Read from the type column; sqlite-net stores enums as their integer value unless told
		/// otherwise.
		/// </summary>
		[Column("type")]
		public MapSymbolType MapSymbolType { get; set; }
		[Column("is_multi")]
		public bool IsMulti { get; set; }
		[Column("label")]
		public string Label { get; set; }
		[Column("external_id")]
		public string ExternalId { get; set; }
		[Column("address")]
		public string Address { get; set; }
	}
}
