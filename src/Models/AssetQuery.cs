/*
 * Minimal wrapper that holds a single asset id string.
 */
namespace DalvaNex.Client.Models
{
	public class AssetQuery
	{
		public string AssetId { get; set; }
	}
}
