/*
 * View of an inspection factor that adds a display description built from the stored values.
 */
using System;

using SQLite;

namespace DalvaNex.Client.Models
{
	public class ConditionInspectionFactorView
	{
		public int InspectionTypeId { get; set; }
		public int InspectionTypeFactorId { get; set; }
		public double InspectionFactor { get; set; }
		public int InspectionId { get; set; }
		public string InspectionName { get; set; }
		/// <summary>
		/// Marked Ignore, so SQLite does not map the derived text to a column.
		/// </summary>
		[Ignore]
		public string InspectionDescription { get; set; }

		public ConditionInspectionFactorView() { }

		public ConditionInspectionFactorView(ConditionInspectionFactor cif)
		{
			InspectionTypeId = cif.InspectionTypeId;
			InspectionTypeFactorId = cif.InspectionTypeFactorId;
			InspectionId = cif.InspectionId;
			InspectionFactor = cif.InspectionFactor;
			InspectionName = cif.InspectionName;
			// Example: the name Rust with factor 37.6 gives "Rust (Factor: 38%)". F0 rounds to a
			// whole number, and the value is shown as is, not multiplied by 100.
			InspectionDescription = String.Format("{0} (Factor: {1:F0}%)", InspectionName, InspectionFactor);
		}
	}
}
