/*
 * Holds a role as listed for display: its id, the Active Directory group it maps to, a
 * description, the number of users and a status type id.
 */
namespace DalvaNex.Client.Models
{
    public class RoleView
    {
        public int RoleId { get; set; }
        public string ActiveDirectoryGroup { get; set; }
        public string Description { get; set; }
        public int UserCount { get; set; }
        public int StatusTypeId { get; set; }
    }
}
