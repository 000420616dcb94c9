/*
 * Three permission maps keyed by string: system entries list strings, while job type and page
 * entries list integers.
 */
using System.Collections.Generic;

namespace DalvaNex.Client.Models
{
    public class TokenPermission
    {
        public Dictionary<string, List<string>> Sys { get; set; }
        public Dictionary<string, List<int>> Jobtype { get; set; }
        public Dictionary<string, List<int>> Page { get; set; }
    }
}
