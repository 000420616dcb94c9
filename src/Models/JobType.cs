/*
 * SQLite row for a job type that flattens the view's list fields: Parameters becomes JSON text,
 * and PageCollectionSnapshotIds becomes a comma string through CommaListHelper. JobTypeView
 * reverses both.
 */
using DalvaNex.Client.Interfaces;
using Newtonsoft.Json;
using SQLite;

namespace DalvaNex.Client.Models
{
    public class JobType : IRecord
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        public int JobTypeId { get; set; }
        public int? JobStatusTypeTreeId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string IconCode { get; set; }
        public string Parameters { get; set; }
        public string PageCollectionSnapshotIds { get; set; }

        public JobType() { }

        public JobType(JobTypeView view)
        {
            JobTypeId = view.JobTypeId;
            JobStatusTypeTreeId = view.JobStatusTypeTreeId;
            Name = view.Name;
            Description = view.Description;
            IconCode = view.IconCode;
            // Null properties are omitted from the JSON, and a null Parameters list is written as
            // the text null. PageCollections from the view is not stored at all.
            Parameters = JsonConvert.SerializeObject(view.Parameters, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            PageCollectionSnapshotIds = Helpers.CommaListHelper.ToCommaString(view.PageCollectionSnapshotIds);
        }
    }
}
