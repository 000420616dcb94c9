/*
 * Carries a timestamp kept as a string, along with two lists of job ids.
 */
using System.Collections.Generic;

namespace DalvaNex.Client.Models
{
    public class JobSyncView
    {
        public string Timestamp { get; set; }
        public List<int> DownloadJobs { get; set; }
        public List<int> RemoveJobs { get; set; }
    }
}
