/*
 * Transfer form of the stored depth range without the local Id. The record constructor copies the
 * four values back out, mirroring the record's own view constructor.
 */
namespace DalvaNex.Client.Models
{
	public class AssetClassUtilityPointDepthView
	{
		public int DepthId { get; set; }
		public int AssetClassId { get; set; }
		public double DepthMin { get; set; }
		public double DepthMax { get; set; }
		public AssetClassUtilityPointDepthView() { }
		public AssetClassUtilityPointDepthView(AssetClassUtilityPointDepth record)
		{
			DepthId = record.DepthId;
			AssetClassId = record.AssetClassId;
			DepthMin = record.DepthMin;
			DepthMax = record.DepthMax;
		}
	}
}
