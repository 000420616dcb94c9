/*
 * SQLite row for a job priority type, built from a JobPriorityTypeView by copying its seven fields
 * one for one; JobPriorityTypeView's own constructor copies them back the same way.
 */
using DalvaNex.Client.Interfaces;
using SQLite;

namespace DalvaNex.Client.Models
{
    public class JobPriorityType : IRecord
    {
        /// <summary>
        /// Id is assigned by SQLite on insert and is separate from JobPriorityTypeId; neither
        /// conversion carries it, so a record built from a view keeps Id 0 until it is stored.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int JobPriorityTypeId { get; set; }
        public int? JobTypeId { get; set; }
        public string PriorityKey { get; set; }
        public string PriorityValue { get; set; }
        public int? PlanningResponseTime { get; set; }
        public int SortOrder { get; set; }
        public string ColorHex { get; set; }

        public JobPriorityType() { }

        public JobPriorityType(JobPriorityTypeView view)
        {
            JobPriorityTypeId = view.JobPriorityTypeId;
            JobTypeId = view.JobTypeId;
            PriorityKey = view.PriorityKey;
            PriorityValue = view.PriorityValue;
            PlanningResponseTime = view.PlanningResponseTime;
            SortOrder = view.SortOrder;
            ColorHex = view.ColorHex;
        }
    }
}
