/*
 * Transport shape of a job priority type, with the same fields as JobPriorityType but without its
 * local Id column.
 */
namespace DalvaNex.Client.Models
{
    public class JobPriorityTypeView
    {
        public int JobPriorityTypeId { get; set; }
        public int? JobTypeId { get; set; }
        public string PriorityKey { get; set; }
        public string PriorityValue { get; set; }
        public int? PlanningResponseTime { get; set; }
        public int SortOrder { get; set; }
        public string ColorHex { get; set; }

        public JobPriorityTypeView() { }

        /// <summary>
        /// Copies every field but Id, so converting a record to a view and back drops the SQLite
        /// key; JobTypeId and PlanningResponseTime stay null when the record has none.
        /// </summary>
        public JobPriorityTypeView(JobPriorityType type)
        {
            JobPriorityTypeId = type.JobPriorityTypeId;
            JobTypeId = type.JobTypeId;
            PriorityKey = type.PriorityKey;
            PriorityValue = type.PriorityValue;
            PlanningResponseTime = type.PlanningResponseTime;
            SortOrder = type.SortOrder;
            ColorHex = type.ColorHex;
        }
    }
}
