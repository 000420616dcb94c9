/*
 * Response pairing a list of inspection records with a To timestamp.
 */
using System;
using System.Collections.Generic;

namespace DalvaNex.Client.Models
{
	public class ConditionInspectionHistoryView
	{
		public List<ConditionInspectionInfoView> ConditionInspectionHistory { get; set; }

		public DateTime To { get; set; }
	}
}
