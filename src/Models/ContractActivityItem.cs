/*
 * SQLite row for one contract activity item with its codes, unit, quantity and rate. The view
 * constructor copies all values except Id.
 */
using DalvaNex.Client.Interfaces;
using SQLite;

namespace DalvaNex.Client.Models
{
	public class ContractActivityItem : IRecord
	{
		[PrimaryKey, AutoIncrement]
		public int Id { get; set; }

		[Indexed]
		public int ContractTitleId { get; set; }

		/// <summary>
		/// Contract title id and contract item id are indexed separately, not as one composite key,
		/// and neither index is unique.
		/// </summary>
		[Indexed]
		public int ContractItemId { get; set; }
		public int ActivityId { get; set; }
		public string ActivityDescription { get; set; }
		public string GLCode { get; set; }
		public string ScheduleCode { get; set; }
		public string ContractType { get; set; }
		/// <summary>
		/// sqlite-net stores decimal values as floating-point REAL by default, so Quantity and Rate
		/// may not keep exact decimal precision in the table.
		/// </summary>
		public decimal Quantity { get; set; }
		public string ContractFinancialYear { get; set; }
		public string ContractorCode { get; set; }
		public string Description { get; set; }
		public string ContractUnit { get; set; }
		public decimal Rate { get; set; }

		public ContractActivityItem() { }

		public ContractActivityItem(ContractActivityItemView view)
		{
			ContractTitleId = view.ContractTitleId;
			ContractItemId = view.ContractItemId;
			ActivityId = view.ActivityId;
			ActivityDescription = view.ActivityDescription;
			GLCode = view.GLCode;
			ScheduleCode = view.ScheduleCode;
			ContractType = view.ContractType;
			Quantity = view.Quantity;
			ContractFinancialYear = view.ContractFinancialYear;
			ContractorCode = view.ContractorCode;
			Description = view.Description;
			ContractUnit = view.ContractUnit;
			Rate = view.Rate;
		}
	}
}
