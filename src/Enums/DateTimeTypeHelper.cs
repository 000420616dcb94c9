using DalvaNex.Client.Helpers;
using System;

namespace DalvaNex.Client.Enums
{
    public static class DateTimeTypeHelper
    {
        /// <summary>
        /// Matches an enum member name with StringHelper.SameAs; unmatched input returns DateTime.
        /// </summary>
        public static DateTimeType GetDateTimeType(string dateTimeTypeString)
        {
            DateTimeType dateTimeType = DateTimeType.DateTime;
            foreach (var suit in Enum.GetValues(typeof(DateTimeType)) )
            {
                if (StringHelper.SameAs(suit.ToString(), dateTimeTypeString)) {
                    dateTimeType = (DateTimeType)suit;
                    // The first matching member wins.
                    break;   
                }
            }
            return dateTimeType;

        }

    }
}
