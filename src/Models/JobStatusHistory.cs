/*
 * SQLite row recording that a job took a status type, indexed on JobId so rows can be looked up
 * per job.
 */
using System;
using DalvaNex.Client.Interfaces;
using SQLite;

namespace DalvaNex.Client.Models
{
    public class JobStatusHistory : IRecord
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        [Indexed] public int JobId { get; set; }
        public int JobMasterId { get; set; }
        public int JobStatusTypeId { get; set; }
        public DateTime LastUpdated { get; set; }

        public JobStatusHistory() { }

        /// <summary>
        /// Stamps LastUpdated with the current UTC time, so the row marks when it was created
        /// rather than any time passed in.
        /// </summary>
        public JobStatusHistory(int jobId, int jobMasterId, int jobStatusTypeId)
        {
            JobId = jobId;
            JobMasterId = jobMasterId;
            JobStatusTypeId = jobStatusTypeId;
            LastUpdated = DateTime.UtcNow;
        }
    }
}
