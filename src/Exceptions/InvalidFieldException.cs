/*
 * Exception for a business rule that names a field which is either absent or not allowed for the
 * rule's type or context.
 */
using DalvaNex.Client.Models;
using System;

namespace DalvaNex.Client.Exceptions
{
    public class InvalidFieldException : Exception
    {
        /// <summary>
        /// isMissing picks the wording, either a "missing field" prefix or an "invalid" suffix.
        /// </summary>
        public InvalidFieldException(BusinessRuleView rule, string fieldName, bool isMissing = true) : base(string.Format("Business rule of type {0} references {1}{2}{3}", rule.BusinessRuleTypeId, isMissing ? "missing field " : "", fieldName, !isMissing ? " which is invalid for this business rule type or context" : ""))
        {
        }
    }
}
