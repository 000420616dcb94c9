/*
 * Pairs a job id with a job master id; the only constructor requires both values.
 */
namespace DalvaNex.Client.Models
{
    public class JobIds
    {
        public int JobId { get; set; }
        public int JobMasterId { get; set; }

        public JobIds(int jobId, int jobMasterId)
        {
            JobId = jobId;
            JobMasterId = jobMasterId;
        }
    }
}
