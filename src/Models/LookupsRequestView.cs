/*
 * Holds a list of lookup type ids.
 */
using System.Collections.Generic;

namespace DalvaNex.Client.Models
{
    public class LookupsRequestView
    {
        public List<int> LookupTypeIds { get; set; }
    }
}
