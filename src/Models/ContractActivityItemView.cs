/*
 * Transfer form of a contract activity item with the same thirteen values as ContractActivityItem
 * but no Id.
 */
namespace DalvaNex.Client.Models
{
	public class ContractActivityItemView
	{
		public int ContractTitleId { get; set; }
		public int ContractItemId { get; set; }
		public int ActivityId { get; set; }
		public string ActivityDescription { get; set; }
		public string GLCode { get; set; }
		public string ScheduleCode { get; set; }
		public string ContractType { get; set; }
		/// <summary>
		/// Quantity and Rate stay decimal here, so arithmetic on the view uses decimal rather than
		/// binary floating point.
		/// </summary>
		public decimal Quantity { get; set; }
		public string ContractFinancialYear { get; set; }
		public string ContractorCode { get; set; }
		public string Description { get; set; }
		public string ContractUnit { get; set; }
		public decimal Rate { get; set; }

		public ContractActivityItemView() { }

		/// <summary>
		/// Copies each value back from a stored row. The record must not be null; unlike
		/// ConditionInspectionInfoView, there is no null check.
		/// </summary>
		public ContractActivityItemView(ContractActivityItem record)
		{
			ContractTitleId = record.ContractTitleId;
			ContractItemId = record.ContractItemId;
			ActivityId = record.ActivityId;
			ActivityDescription = record.ActivityDescription;
			GLCode = record.GLCode;
			ScheduleCode = record.ScheduleCode;
			ContractType = record.ContractType;
			Quantity = record.Quantity;
			ContractFinancialYear = record.ContractFinancialYear;
			ContractorCode = record.ContractorCode;
			Description = record.Description;
			ContractUnit = record.ContractUnit;
			Rate = record.Rate;
		}
	}
}
