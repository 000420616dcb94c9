/*
 * Holds a list of lookup type views together with one timestamp.
 */
using System;
using System.Collections.Generic;

namespace DalvaNex.Client.Models
{
    public class LookupTypesResponse
    {
        public DateTime Timestamp { get; set; }
        public List<LookupTypeView> LookupTypes { get; set; }
    }
}
