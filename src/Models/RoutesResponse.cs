/*
 * Server response that returns a list of route summaries with a timestamp.
 */
using System;
using System.Collections.Generic;

namespace DalvaNex.Client.Models
{
    public class RoutesResponse
    {
        public DateTime Timestamp { get; set; }
        public List<RouteSummaryView> Routes { get; set; }
    }
}
