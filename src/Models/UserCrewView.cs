/*
 * Describes one crew membership: its name, its id, whether it is primary, and a status type.
 */
namespace DalvaNex.Client.Models
{
    public class UserCrewView
    {
        public string CrewName { get; set; }
        public int CrewId { get; set; }
        public bool IsPrimary { get; set; }
        public int StatusTypeId { get; set; }
    }
}
