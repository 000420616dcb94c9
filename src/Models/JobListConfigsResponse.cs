/*
 * A timestamped list of job list configuration views, null until set.
 */
using System;
using System.Collections.Generic;

namespace DalvaNex.Client.Models
{
    public class JobListConfigsResponse
    {
        public DateTime Timestamp { get; set; }
        public List<JobListConfigView> JobListConfigs { get; set; }
    }
}
