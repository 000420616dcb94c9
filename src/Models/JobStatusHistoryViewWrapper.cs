/*
 * Wraps a list of status history views under one JobChanges property.
 */
using System.Collections.Generic;

namespace DalvaNex.Client.Models
{
    public class JobStatusHistoryViewWrapper
    {
        public List<JobStatusHistoryView> JobChanges { get; set; }

        public JobStatusHistoryViewWrapper()
        {
        }
    }
}
