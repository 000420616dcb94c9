/*
 * Transport shape of a job status type, carrying the same eight fields as JobStatusType without
 * its local Id.
 */
namespace DalvaNex.Client.Models
{
    public class JobStatusTypeView
    {
        public int JobStatusTypeId { get; set; }
        public string JobStatusCode { get; set; }
        public string Description { get; set; }
        public string ColorHex { get; set; }
        public bool IsClosed { get; set; }
        public bool IsAllocatedDefault { get; set; }
        public bool IsUnallocatedDefault { get; set; }
        public bool CanDownload { get; set; }

        public JobStatusTypeView()
        {

        }

        /// <summary>
        /// Copies all eight fields but not Id, so converting a record to a view and back loses the
        /// SQLite key.
        /// </summary>
        public JobStatusTypeView(JobStatusType type)
        {
            JobStatusTypeId = type.JobStatusTypeId;
            JobStatusCode = type.JobStatusCode;
            IsClosed = type.IsClosed;
            Description = type.Description;
            ColorHex = type.ColorHex;
            IsAllocatedDefault = type.IsAllocatedDefault;
            IsUnallocatedDefault = type.IsUnallocatedDefault;
            CanDownload = type.CanDownload;
        }
    }
}
