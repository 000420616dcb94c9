/*
 * SQLite row for a status tree that keeps its transitions as a JSON string, which
 * JobStatusTypeTreeView's constructor parses back into a list.
 */
using DalvaNex.Client.Interfaces;
using Newtonsoft.Json;
using SQLite;

namespace DalvaNex.Client.Models
{
    public class JobStatusTypeTree : IRecord
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        public int JobStatusTypeTreeId { get; set; }
        public bool IsDefault { get; set; }
        public string Description { get; set; }
        public string Transitions { get; set; }

        public JobStatusTypeTree() { }

        public JobStatusTypeTree(JobStatusTypeTreeView view)
        {
            JobStatusTypeTreeId = view.JobStatusTypeTreeId;
            Description = view.Description;
            IsDefault = view.IsDefault;
            // Null properties are left out of the JSON, and a null list is written as the text
            // null. The tree's status types are not stored here.
            Transitions = JsonConvert.SerializeObject(view.Transitions, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        }
    }
}
