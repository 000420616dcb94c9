/*
 * SQLite row naming one inspection type that is available for an asset class and component.
 */
using DalvaNex.Client.Interfaces;
using SQLite;

namespace DalvaNex.Client.Models
{
	public class ConditionInspectionType : IRecord
	{
		[PrimaryKey, AutoIncrement]
		public int Id { get; set; }

		/// <summary>
		/// AssetClassId, ComponentId and InspectionTypeId form one unique composite index, so
		/// inserting a duplicate triple fails.
		/// </summary>
		[Indexed(Name = "UniqueEntry", Order = 1, Unique = true)]
		public int AssetClassId { get; set; }

		[Indexed(Name = "UniqueEntry", Order = 2, Unique = true)]
		public int ComponentId { get; set; }

		[Indexed(Name = "UniqueEntry", Order = 3, Unique = true)]
		public int InspectionTypeId { get; set; }

		public string InspectionType { get; set; }

		public ConditionInspectionType() { }

		public ConditionInspectionType(ConditionInspectionTypeView view)
		{
			AssetClassId = view.AssetClassId;
			ComponentId = view.ComponentId;
			InspectionTypeId = view.InspectionTypeId;
			InspectionType = view.InspectionType;
		}
	}
}
