/*
 * A list of job type ids with a DateTime stamp; the list is null until set.
 */
using System;
using System.Collections.Generic;

namespace DalvaNex.Client.Models
{
    public class GoneJobTypesResponse
    {
        public DateTime Timestamp { get; set; }
        public List<int> JobTypeIds { get; set; }
    }
}
