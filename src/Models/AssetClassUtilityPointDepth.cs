/*
 * SQLite row for a depth range (DepthMin to DepthMax) tied to an asset class. The view constructor
 * copies every field except Id, which SQLite assigns on insert.
 */
using DalvaNex.Client.Interfaces;
using SQLite;

namespace DalvaNex.Client.Models
{
	public class AssetClassUtilityPointDepth : IRecord
	{
		[PrimaryKey, AutoIncrement]
		public int Id { get; set; }
		public int DepthId { get; set; }
		public int AssetClassId { get; set; }
		public double DepthMin { get; set; }
		public double DepthMax { get; set; }

		public AssetClassUtilityPointDepth() { }

		public AssetClassUtilityPointDepth(AssetClassUtilityPointDepthView view)
		{
			DepthId = view.DepthId;
			AssetClassId = view.AssetClassId;
			DepthMin = view.DepthMin;
			DepthMax = view.DepthMax;
		}
	}
}
