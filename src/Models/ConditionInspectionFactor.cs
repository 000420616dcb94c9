/*
 * SQLite row storing one inspection factor for an inspection type, indexed by type id and type
 * factor id. The view constructor copies every value except Id and the view's display-only
 * description.
 */
using DalvaNex.Client.Interfaces;
using SQLite;

namespace DalvaNex.Client.Models
{
	public class ConditionInspectionFactor : IRecord
	{
		[PrimaryKey, AutoIncrement]
		public int Id { get; set; }

		[Indexed]
		public int InspectionTypeId { get; set; }

		[Indexed]
		public int InspectionTypeFactorId { get; set; }

		public double InspectionFactor { get; set; }
		public int InspectionId { get; set; }
		public string InspectionName { get; set; }

		public ConditionInspectionFactor() { }

		public ConditionInspectionFactor(ConditionInspectionFactorView view)
		{
			InspectionTypeId = view.InspectionTypeId;

			InspectionTypeFactorId = view.InspectionTypeFactorId;
			InspectionId = view.InspectionId;
			InspectionFactor = view.InspectionFactor;
			InspectionName = view.InspectionName;
		}
	}
}
