/*
 * Recursive expression tree in which nested expressions and page-field expressions are joined by a
 * textual operator.
 */
using System.Collections.Generic;

namespace DalvaNex.Client.Models
{
	public class BooleanExpressionView
	{
		public List<BooleanExpressionView> BooleanExpressions;

		public List<PageFieldExpressionView> PageFieldExpressions;

		public string Operator;
	}
}
