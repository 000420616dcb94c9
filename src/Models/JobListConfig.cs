/*
 * Job list layouts are stored as JobListConfig rows, with the field list kept as one JSON string.
 * In use they appear as JobListConfigView, which holds a real list. Each constructor converts
 * between the two with Newtonsoft.Json, copies the other fields and leaves Id behind.
 */
using System.Collections.Generic;
using System.Linq;
using DalvaNex.Client.Interfaces;
using Newtonsoft.Json;
using SQLite;

namespace DalvaNex.Client.Models
{
    public class JobListConfig : IRecord
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int JobListConfigId { get; set; }
        public string Description { get; set; }
        public bool? IsTablet { get; set; }
        public int NumColumns { get; set; }
        public string JobListConfigFields { get; set; }

        public JobListConfig()
        {

        }

        public JobListConfig(JobListConfigView view)
        {
            JobListConfigId = view.JobListConfigId;
            Description = view.Description;
            IsTablet = view.IsTablet;
            NumColumns = view.NumColumns;
            // Null properties are left out of the JSON. A null list serializes as the literal
            // null, which the view constructor reads as an empty list.
            JobListConfigFields = JsonConvert.SerializeObject(view.JobListConfigFields, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });
        }
    }

    public class JobListConfigView
    {
        public int JobListConfigId { get; set; }
        public string Description { get; set; }
        public bool? IsTablet { get; set; }
        public int NumColumns { get; set; }
        public List<JobListConfigFieldView> JobListConfigFields { get; set; }

        public JobListConfigView()
        {
        }

        public JobListConfigView(JobListConfig type)
        {
            JobListConfigId = type.JobListConfigId;
            Description = type.Description;
            IsTablet = type.IsTablet;
            // A stored 0 becomes 1, so a config saved with NumColumns 0 shows one column; any
            // other value, such as 3, is kept as it is.
            NumColumns = type.NumColumns == 0 ? 1 : type.NumColumns;
            // The literal null gives a null list, which is read as an empty list.
            var configFields = JsonConvert.DeserializeObject<List<JobListConfigFieldView>>(type.JobListConfigFields)
                ?? new List<JobListConfigFieldView>();
            // Sorts by row, then by column, and because OrderBy is stable, fields that share both
            // numbers keep their JSON order. For example, (row 2, col 1), (row 1, col 2), (row 1,
            // col 1) becomes (1,1), (1,2), (2,1).
            JobListConfigFields = configFields.OrderBy(x => x.JobListConfigRow).ThenBy(x => x.JobListConfigColumn).ToList();
        }
    }
}
