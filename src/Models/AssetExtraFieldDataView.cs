/*
 * Transfer shapes for extra-field data: a single entry, and a response that lists entries together
 * with a To timestamp.
 */
using System;
using System.Collections.Generic;

namespace DalvaNex.Client.Models
{
	public class AssetExtraFieldDataView
	{
		public int AssetClassId { get; set; }
		public string AssetId { get; set; }
		public int ComponentId { get; set; }
		public string ExtraFieldsJson { get; set; }
		public bool IsDirty { get; set; }

		public AssetExtraFieldDataView() { }

		/// <summary>
		/// IsDirty is not copied and stays false whatever the record holds.
		/// </summary>
		public AssetExtraFieldDataView(AssetExtraFieldData record)
		{

			AssetClassId = record.AssetClassId;
			AssetId = record.AssetId;
			ComponentId = record.ComponentId;
			ExtraFieldsJson = record.ExtraFieldsJson;
		}
	}

	public class AssetExtraFieldDataResponseView
	{
		public List<AssetExtraFieldDataView> AssetExtraFieldsData { get; set; }

		public DateTime To { get; set; }
	}
}
