/*
 * GisExportInfo pairs an export id with an export type id. GisExportInfoResponse carries a list of
 * them together with a Timestamp held as a string.
 */
using System.Collections.Generic;

namespace DalvaNex.Client.Models
{
    public class GisExportInfo
    {
        public int GisExportId { get; set; }
        public int ExportTypeId { get; set; }

        public GisExportInfo()
        {

        }
    }

    public class GisExportInfoResponse
    {
        public string Timestamp { get; set; }
        public List<GisExportInfo> GisExportInfoList { get; set; }
    }
}
