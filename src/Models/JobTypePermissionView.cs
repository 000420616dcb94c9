/*
 * Pairs a job type id with an access type id.
 */
namespace DalvaNex.Client.Models
{
    public class JobTypePermissionView
    {
        public int JobTypeId { get; set; }
        public int AccessTypeId { get; set; }
    }
}
