/*
 * Finds the DateTimeType member whose name matches the given string using StringHelper.SameAs,
 * stopping at the first match.
 */
using DalvaNex.Client.Helpers;
using System;

namespace DalvaNex.Client.Enums
{
    public static class DateTimeTypeHelper
    {
        public static DateTimeType GetDateTimeType(string dateTimeTypeString)
        {
            // Default returned when no member matches the input.
            DateTimeType dateTimeType = DateTimeType.DateTime;
            foreach (var member in Enum.GetValues(typeof(DateTimeType)) )
            {
                if (StringHelper.SameAs(member.ToString(), dateTimeTypeString)) {
                    dateTimeType = (DateTimeType)member;
                    // Stops at the first match so that the earliest matching member wins.
                    break;   
                }
            }
            return dateTimeType;

        }

    }
}
