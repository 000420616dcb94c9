/*
 * Transfer form of an inspection type for a class and component. It is copied field by field to
 * and from ConditionInspectionType, without the Id.
 */
namespace DalvaNex.Client.Models
{
	public class ConditionInspectionTypeView
	{
		public int AssetClassId { get; set; }
		public int ComponentId { get; set; }
		public int InspectionTypeId { get; set; }
		public string InspectionType { get; set; }

		public ConditionInspectionTypeView() { }

		public ConditionInspectionTypeView(ConditionInspectionType cit)
		{
			AssetClassId = cit.AssetClassId;
			ComponentId = cit.ComponentId;
			InspectionTypeId = cit.InspectionTypeId;
			InspectionType = cit.InspectionType;
		}
	}
}
