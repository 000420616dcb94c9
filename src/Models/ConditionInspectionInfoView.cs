/*
 * Transfer form of an inspection record that converts to and from ConditionInspectionInfo field by
 * field.
 */
using System;

namespace DalvaNex.Client.Models
{
	public class ConditionInspectionInfoView
	{
		public int InspectionDataId { get; set; }
		public string InspectionType { get; set; }
		public string InspectionName { get; set; }
		public double InspectionFactor { get; set; }
		public double InspectionValue { get; set; }
		public DateTime InspectionDate { get; set; }
		public string InspectorUsername { get; set; }
		public int AssetClassId { get; set; }
		public string AssetId { get; set; }
		public int ComponentId { get; set; }
		public string ClientUniqueId { get; set; }
		public int InspectionId { get; set; }
		public string InspectorFullname { get; set; }
		public string Notes { get; set; }

		public bool MediaHasBeenStored { get; set; }

		public bool HasMedia { get; set; }

		public ConditionInspectionInfoView() { }

		/// <summary>
		/// Copies every property, including both media flags, so a round trip through the record
		/// keeps them.
		/// </summary>
		public ConditionInspectionInfoView(ConditionInspectionInfo record)
		{
			// A null record does not throw. It leaves a default view with zero ids and numbers,
			// null strings, DateTime.MinValue for the date and both flags false.
			if (record != null)
			{
				InspectionDataId = record.InspectionDataId;
				InspectionType = record.InspectionType;
				InspectionName = record.InspectionName;
				InspectionFactor = record.InspectionFactor;
				InspectionValue = record.InspectionValue;
				InspectionDate = record.InspectionDate;
				InspectorUsername = record.InspectorUsername;
				AssetClassId = record.AssetClassId;
				AssetId = record.AssetId;
				ComponentId = record.ComponentId;
				ClientUniqueId = record.ClientUniqueId;
				InspectionId = record.InspectionId;
				InspectorFullname = record.InspectorFullname;
				Notes = record.Notes;
				MediaHasBeenStored = record.MediaHasBeenStored;
				HasMedia = record.HasMedia;
			}
		}
	}
}
