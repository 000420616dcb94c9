/*
 * SQLite row for a job status type, built from a JobStatusTypeView by copying all eight of its
 * fields; JobStatusTypeView converts back the same way.
 */
using DalvaNex.Client.Interfaces;
using SQLite;

namespace DalvaNex.Client.Models
{
    public class JobStatusType : IRecord
    {
        /// <summary>
        /// Both JobStatusTypeId and JobStatusCode are indexed; Id is the local SQLite key, and
        /// neither conversion copies it.
        /// </summary>
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        [Indexed] public int JobStatusTypeId { get; set; }
        [Indexed] public string JobStatusCode { get; set; }
        public string Description { get; set; }
        public string ColorHex { get; set; }
        public bool IsClosed { get; set; }
        /// <summary>
        /// GetAllocatedDefault in JobStatusTypeTreeView takes the first status with this flag set,
        /// so if several carry it, only the first in list order counts.
        /// </summary>
        public bool IsAllocatedDefault { get; set; }
        public bool IsUnallocatedDefault { get; set; }
        public bool CanDownload { get; set; }

        public JobStatusType() { }

        public JobStatusType(JobStatusTypeView view)
        {
            JobStatusTypeId = view.JobStatusTypeId;
            JobStatusCode = view.JobStatusCode;
            IsClosed = view.IsClosed;
            Description = view.Description;
            ColorHex = view.ColorHex;
            IsAllocatedDefault = view.IsAllocatedDefault;
            IsUnallocatedDefault = view.IsUnallocatedDefault;
            CanDownload = view.CanDownload;
        }
    }
}
