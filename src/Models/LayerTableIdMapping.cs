/*
 * SQLite mapping of three columns, reading AssetID from the column named Asset_ID.
 */
using SQLite;

namespace DalvaNex.Client.Models
{
	public class LayerTableIdMapping
	{
		public int MainID { get; set; }
		public int DeltaID { get; set; }
		[Column("Asset_ID")]
		public string AssetID { get; set; }
	}
}
