/*
 * SQLite row for one lookup entry, indexed both by its lookup id and by the lookup type it belongs
 * to.
 */
using DalvaNex.Client.Interfaces;
using SQLite;

namespace DalvaNex.Client.Models
{
    public class Lookup : IRecord
    {
        [PrimaryKey][AutoIncrement] public int Id { get; set; }
        [Indexed] public int LookupId { get; set; }
        [Indexed] public int LookupTypeId { get; set; }
        public string FilterCode { get; set; }
        public string LookupKey { get; set; }
        public string LookupValue { get; set; }
        public int SortOrder { get; set; }

        public Lookup() { }

        /// <summary>
        /// The type id comes from the argument, not from view.LookupTypeId, so the caller decides
        /// which type the row is filed under.
        /// </summary>
        public Lookup(int lookupTypeId, LookupView view)
        {
            LookupId = view.LookupId;
            LookupTypeId = lookupTypeId;
            FilterCode = view.FilterCode;
            LookupKey = view.LookupKey;
            LookupValue = view.LookupValue;
            SortOrder = view.SortOrder;
        }
    }
}
