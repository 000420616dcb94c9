/*
 * Holds a list of status tree views together with one timestamp.
 */
using System;
using System.Collections.Generic;

namespace DalvaNex.Client.Models
{
    public class JobStatusTypeTreesResponse
    {
        public DateTime Timestamp { get; set; }
        public List<JobStatusTypeTreeView> JobStatusTypeTrees { get; set; }
    }
}
