/*
 * Gathers a job grid's text cells and binary cells under one JobId and PageFieldId. Both lists
 * start empty rather than null.
 */
using System.Collections.Generic;

namespace DalvaNex.Client.Models
{
    public class JobGridDataView
    {
        public List<JobGridDetailView> GridText { get; set; } = new List<JobGridDetailView>();
        public List<JobGridBinaryData> GridBinary { get; set; } = new List<JobGridBinaryData>();
        public int JobId { get; set; }
        public int PageFieldId { get; set; }
    }

    
}
