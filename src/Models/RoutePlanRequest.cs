/*
 * Asks for a route plan over the given job master ids, starting from one latitude and longitude.
 */
using System.Collections.Generic;

namespace DalvaNex.Client.Models
{
    public class RoutePlanRequest
    {
        public List<int> JobMasterIds { get; set; }

        public double StartLatitude { get; set; }
        public double StartLongitude { get; set; }
    }
}
