/*
 * Holds the deserialized job data reply. The JSON field Jobs maps to JobsMaster through
 * JsonProperty, while the other three lists bind by their own property names.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace DalvaNex.Client.Models
{
    [ExcludeFromCodeCoverage]
    public class JobDataResponse
    {
        [JsonProperty("Jobs")]
        public List<JobMasterView> JobsMaster { get; set; }
        public List<JobStatusHistoryView> JobStatusHistory { get; set; }
        public List<JobFieldBinaryDetailView> FieldBinaryDetails { get; set; }
        public List<JobGridBinaryDetailView> GridBinaryDetails { get; set; }
    }
}
