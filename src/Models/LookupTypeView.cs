/*
 * Transport shape of a lookup type; its constructor copies every field of a LookupType except the
 * SQLite Id.
 */
namespace DalvaNex.Client.Models
{
    public class LookupTypeView
    {
        public int LookupTypeId { get; set; }
        public string Description { get; set; }
        public bool IsFilteredLookup { get; set; }
        public bool IsSortedLookup { get; set; }

        public LookupTypeView() { }

        public LookupTypeView(LookupType lt)
        {
            LookupTypeId = lt.LookupTypeId;
            Description = lt.Description;
            IsFilteredLookup = lt.IsFilteredLookup;
            IsSortedLookup = lt.IsSortedLookup;
        }
    }
}
