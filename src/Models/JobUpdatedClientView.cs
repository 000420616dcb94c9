/*
 * Ties a job master id to a client job id and job number, with collections of field and grid
 * detail views.
 */
using System.Collections.Generic;

namespace DalvaNex.Client.Models
{
    public class JobUpdatedClientView
    {
        public int JobMasterId { get; set; }
        public string ClientJobId { get; set; }
        public string JobNumber { get; set; }
        public ICollection<JobFieldDetailView> FieldDetails { get; set; }
        public ICollection<JobGridDetailView> GridDetails { get; set; }
    }
}
