/*
 * SQLite row for one condition inspection of an asset component. It holds the type, name, factor,
 * measured value, date, inspector, notes and two media flags. It is filled field by field from
 * ConditionInspectionInfoView, and that view's record constructor reads it back, so the two
 * property lists must stay in step.
 */
using System;

using DalvaNex.Client.Interfaces;

using SQLite;

namespace DalvaNex.Client.Models
{
	public class ConditionInspectionInfo : IRecord
	{
		[PrimaryKey, AutoIncrement]
		public int Id { get; set; }

		/// <summary>
		/// The index on InspectionDataId is not unique, so several rows can share the same value.
		/// </summary>
		[Indexed]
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
		/// <summary>
		/// Both media flags are copied from the view; nothing in this class derives them from
		/// stored media.
		/// </summary>
		public bool MediaHasBeenStored { get; set; }
		public bool HasMedia { get; set; }

		public ConditionInspectionInfo() { }

		public ConditionInspectionInfo(ConditionInspectionInfoView view)
		{
			InspectionDataId = view.InspectionDataId;
			InspectionType = view.InspectionType;
			InspectionName = view.InspectionName;
			InspectionFactor = view.InspectionFactor;
			InspectionValue = view.InspectionValue;
			InspectionDate = view.InspectionDate;
			InspectorUsername = view.InspectorUsername;
			AssetClassId = view.AssetClassId;
			AssetId = view.AssetId;
			ComponentId = view.ComponentId;
			ClientUniqueId = view.ClientUniqueId;
			InspectionId = view.InspectionId;
			InspectorFullname = view.InspectorFullname;
			Notes = view.Notes;
			MediaHasBeenStored = view.MediaHasBeenStored;
			HasMedia = view.HasMedia;
		}
	}
}
