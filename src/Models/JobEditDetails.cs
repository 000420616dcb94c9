/*
 * A plain data holder for a job's ids, job type, icon code, crew id and name, coordinates and
 * address.
 */
namespace DalvaNex.Client.Models
{
    public class JobEditDetails
    {
        public int JobId { get; set; }
        public int JobMasterId { get; set; }
        public int JobTypeId { get; set; }
        public string IconCode { get; set; }
        public int CrewId { get; set; }
        public string CrewName { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string JobAddress { get; set; }
    }
}
