/*
 * Formats dates as strings using a store format, a display format or a format the caller passes.
 * Overloads accept both nullable and non-nullable DateTime, and a Unix time long converts back to
 * a DateTime.
 */
using System;
using DalvaNex.Client.Enums;

namespace DalvaNex.Client.Interfaces
{
    public interface IDateHelperService
    {
        string DateTimeDisplayFormat { get; }
        string DateTimeStoreFormat { get; }

        string DateTimeToString(DateTime? dateTimeValue);
        string DateTimeToString(DateTime dateTimeValue);
        string DateTimeToString(DateTime? dateTimeValue, string dateTimeFormat);
        string ToDisplayFormat(DateTime? dateTime);
        DateTime FromUnixTime(long unixTime);
    }
}
