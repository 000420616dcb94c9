/*
 * Stores a single permitted service type id as a row in the local SQLite table, built from its
 * view; Id is the key SQLite assigns to the row.
 */
using DalvaNex.Client.Interfaces;
using SQLite;

namespace DalvaNex.Client.Models
{
    public class ServiceTypePermission : IRecord
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        [Indexed] public int ServiceTypeId { get; set; }

        public ServiceTypePermission() { }

        public ServiceTypePermission(ServiceTypePermissionView view)
        {
            ServiceTypeId = view.ServiceTypeId;
        }
    }
}
