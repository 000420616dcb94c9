/*
 * SQLite row for a lookup type with its two flags; LookupTypeView converts to and from it by
 * copying all four fields.
 */
using DalvaNex.Client.Interfaces;
using SQLite;

namespace DalvaNex.Client.Models
{
    public class LookupType : IRecord
    {
        /// <summary>
        /// Id is the local SQLite key; LookupTypeId is indexed and is the id the conversions carry.
        /// </summary>
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        [Indexed] public int LookupTypeId { get; set; }
        public string Description { get; set; }
        public bool IsFilteredLookup { get; set; }
        public bool IsSortedLookup { get; set; }

        public LookupType() { }

        public LookupType(LookupTypeView view)
        {
            LookupTypeId = view.LookupTypeId;
            Description = view.Description;
            IsFilteredLookup = view.IsFilteredLookup;
            IsSortedLookup = view.IsSortedLookup;
        }
    }
}
