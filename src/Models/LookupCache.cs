/*
 * Groups a description with a list of picker items.
 */
using System.Collections.Generic;

namespace DalvaNex.Client.Models
{
    public class LookupCache
    {
        public string Description { get; set; }
        public List<ListPickerItem> Lookups { get; set; }

        public LookupCache() { }
    }
}
