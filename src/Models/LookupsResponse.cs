/*
 * Holds a list of lookup views together with one timestamp.
 */
using System;
using System.Collections.Generic;

namespace DalvaNex.Client.Models
{
    public class LookupsResponse
    {
        public DateTime Timestamp { get; set; }
        public List<LookupView> Lookups { get; set; }
    }
}
