/*
 * Plain holder that pairs an asset id and class with its geometry string.
 */
namespace DalvaNex.Client.Models
{
	public class AssetDetail
	{
		public string AssetId { get; set; }
		public int AssetClassId { get; set; }
		public string AssetGeometry { get; set; }
	}
}
