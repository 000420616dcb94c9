/*
 * Transport shape of a job type. Built from a JobType record, it parses Parameters from JSON and
 * the snapshot ids from a comma string, and leaves PageCollections unset.
 */
using System.Collections.Generic;
using DalvaNex.Client.Helpers;
using Newtonsoft.Json;

namespace DalvaNex.Client.Models
{
    public class JobTypeView
    {
        public int JobTypeId { get; set; }
        public int? JobStatusTypeTreeId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string IconCode { get; set; }
        public List<ParameterView> Parameters { get; set; }
        public List<int> PageCollectionSnapshotIds { get; set; }
        public List<PageCollectionView> PageCollections { get; set; }

        public JobTypeView() {}

        public JobTypeView(JobType type)
        {
            JobTypeId = type.JobTypeId;
            JobStatusTypeTreeId = type.JobStatusTypeTreeId;
            Name = type.Name;
            Description = type.Description;
            IconCode = type.IconCode;
            // A record holding the text null gives a null Parameters list here.
            Parameters = JsonConvert.DeserializeObject<List<ParameterView>>(type.Parameters);
            PageCollectionSnapshotIds = type.PageCollectionSnapshotIds.ToIntList();
        }

        /// <summary>
        /// Joins name and description with a bar; for example, a name Survey with description Site
        /// check gives "Survey | Site check".
        /// </summary>
        public override string ToString()
        {
            return $"{Name} | {Description}";
        }
    }
}
