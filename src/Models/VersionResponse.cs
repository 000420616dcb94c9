/*
 * Carries a list of API version strings and nothing else.
 */
using System.Collections.Generic;

namespace DalvaNex.Client.Models
{
    public class VersionResponse
    {
        public List<string> ApiVersions { get; set; }
    }
}
