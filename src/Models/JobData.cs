/*
 * Shapes for job data. Two responses each pair a timestamp with a job list, one of JobMasterView
 * items and one of JobUpdatedClientView items. JobDataView holds a job's field detail and grid
 * detail lists.
 */
using System;
using System.Collections.Generic;

namespace DalvaNex.Client.Models
{
    public class JobDataResponse
    {
        public DateTime Timestamp { get; set; }
        public List<JobMasterView> Jobs { get; set; }
    }

    public class JobDataUpdateResponse
    {
        public DateTime Timestamp { get; set; }
        public List<JobUpdatedClientView> Jobs { get; set; }
    }

    public class JobDataView
    {
        public List<JobFieldDetailView> FieldDetails { get; set; }
        public List<JobGridDetailView> GridDetails { get; set; } 
    }
}
