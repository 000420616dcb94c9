/*
 * Flattened description of an asset class combined with a permission value for it. The
 * two-argument constructor copies the AssetClass fields one to one and takes the permission
 * separately from the caller.
 */
using DalvaNex.Client.Enums;

namespace DalvaNex.Client.Models
{
	public class AssetClassView
	{
		public int AssetClassId { get; set; }
		public string AssetClassValue { get; set; }
		public int AssetClassGroupId { get; set; }
		public bool IsActive { get; set; }
		public bool IsDeleted { get; set; }
		/// <summary>
		/// Zoom bounds are copied as given, and nothing here checks that MinZoomLevel is at most
		/// MaxZoomLevel.
		/// </summary>
		public int MaxZoomLevel { get; set; }
		public int MinZoomLevel { get; set; }
		public bool IsPoint { get; set; }
		public bool IsLine { get; set; }
		public bool IsPolygon { get; set; }
		public string LabelAttributeKey { get; set; }
		public AssetClassPermissionType PermissionType { get; set; }
		public string IdAttributeKey { get; set; }
		public int NumberOfInfoFields { get; set; }

		public AssetClassView() { }

		public AssetClassView(AssetClass asset, AssetClassPermissionType type)
		{
			AssetClassId = asset.AssetClassId;
			AssetClassValue = asset.AssetClassValue;
			// The source property is spelled AssetClassGroupID; only the casing differs from this
			// property.
			AssetClassGroupId = asset.AssetClassGroupID;
			IsActive = asset.IsActive;
			IsDeleted = asset.IsDeleted;
			MaxZoomLevel = asset.MaxZoomLevel;
			MinZoomLevel = asset.MinZoomLevel;
			IsPoint = asset.IsPoint;
			IsLine = asset.IsLine;
			IsPolygon = asset.IsPolygon;
			PermissionType = type;
			LabelAttributeKey = asset.LabelAttributeKey;
			IdAttributeKey = asset.IdAttributeKey;
			NumberOfInfoFields = asset.NumberOfInfoFields;
		}
	}
}
