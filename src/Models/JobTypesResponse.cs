/*
 * Holds a list of job type views together with one timestamp.
 */
using System;
using System.Collections.Generic;

namespace DalvaNex.Client.Models
{
    public class JobTypesResponse
    {
        public DateTime Timestamp { get; set; }
        public List<JobTypeView> JobTypes { get; set; }
    }
}
