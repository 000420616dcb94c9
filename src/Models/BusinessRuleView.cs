/*
 * Describes a business rule: a run condition tree, the page fields it targets, its trigger event
 * types and parameters, and its type, category, status and toggle values.
 */
using System.Collections.Generic;

namespace DalvaNex.Client.Models
{
	public class BusinessRuleView
	{
		public BooleanExpressionView RunCondition;

        public int BusinessRuleTypeId { get; set; }

        public List<int> TargetPageFieldIds { get; set; }

		public List<int> TriggerEventTypeIds { get; set; }

		public List<ParameterView> Parameters { get; set; }

		public int BusinessRuleCategoryId { get; set; }

		public bool IsToggled { get; set; }

		public int StatusTypeId { get; set; }
	}
}
