/*
 * Transport shape of a lookup entry, the reverse of Lookup's constructor from a view.
 */
namespace DalvaNex.Client.Models
{
    public class LookupView
    {
        public int LookupId { get; set; }
        public int LookupTypeId { get; set; }
        public string FilterCode { get; set; }
        public string LookupKey { get; set; }
        public string LookupValue { get; set; }
        public int SortOrder { get; set; }

        public LookupView() { }

        /// <summary>
        /// Unlike the Lookup constructor, this copies LookupTypeId straight from the record, and it
        /// drops the SQLite Id.
        /// </summary>
        public LookupView(Lookup l)
        {
            LookupId = l.LookupId;
            LookupTypeId = l.LookupTypeId;
            FilterCode = l.FilterCode;
            LookupKey = l.LookupKey;
            LookupValue = l.LookupValue;
            SortOrder = l.SortOrder;
        }
    }
}
