/*
 * Transfer form of a service type permission; the second constructor copies the id back from a
 * stored row.
 */
namespace DalvaNex.Client.Models
{
    public class ServiceTypePermissionView
    {
        public int ServiceTypeId { get; set; }

        public ServiceTypePermissionView() { }

        public ServiceTypePermissionView(ServiceTypePermission record)
        {
            ServiceTypeId = record.ServiceTypeId;
        }
    }
}
