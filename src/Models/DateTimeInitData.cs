/*
 * Setup values for a date-time page: a title, a text, a DateTimeType and an OnChange value.
 */
using DalvaNex.Client.Enums;

namespace DalvaNex.Client.Models
{
    public class DateTimeInitData
    {
        public string PageTitle { get; set; }

        public string Text { get; set; }

        public DateTimeType DateTimeType { get; set; }

        public OnChange OnChange { get; set; }
    }
}
