/*
 * Outgoing form of a status history row that keeps the master id, status type and time, but not
 * the local JobId or Id.
 */
using System;

namespace DalvaNex.Client.Models
{
    public class JobStatusHistoryView
    {
        public int JobMasterId { get; set; }
        public int JobStatusTypeId { get; set; }
        public DateTime Timestamp { get; set; }

        public JobStatusHistoryView()
        {
        }

        public JobStatusHistoryView(JobStatusHistory history)
        {
            JobMasterId = history.JobMasterId;
            JobStatusTypeId = history.JobStatusTypeId;
            Timestamp = history.LastUpdated;
        }
    }
}
