/*
 * Pairs a system permission name with a numeric access type identifier.
 */
namespace DalvaNex.Client.Models
{
    public class SystemPermissionView
    {
        public string SystemPermission { get; set; }
        public int AccessTypeId { get; set; }
    }
}
