/*
 * Holds a list of job priority type views together with one timestamp.
 */
using System;
using System.Collections.Generic;

namespace DalvaNex.Client.Models
{
    public class JobPriorityTypesResponse
    {
        public DateTime Timestamp { get; set; }
        public List<JobPriorityTypeView> JobPriorityTypes { get; set; }
    }
}
