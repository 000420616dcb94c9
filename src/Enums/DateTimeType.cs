/*
 * Selects whether a value holds date and time, only a date, or only a time.
 */
namespace DalvaNex.Client.Enums
{
    public enum DateTimeType
    {
        DateTime = 1,
        Date = 2,
        Time = 3,
    }
}
