/*
 * SQLite row giving one user an access type for one job type. The view constructor takes the user
 * id as an argument, copies the job type and access type from the view, and leaves Id at 0 for
 * SQLite to assign.
 */
using DalvaNex.Client.Interfaces;
using SQLite;

namespace DalvaNex.Client.Models
{
    public class UserJobTypePermission : IRecord
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int UserId { get; set; }
        public int JobTypeId { get; set; }
        public int AccessTypeId { get; set; }

        public UserJobTypePermission()
        {

        }

        public UserJobTypePermission(int userId, JobTypePermissionView view)
        {
            UserId = userId;
            JobTypeId = view.JobTypeId;
            AccessTypeId = view.AccessTypeId;
        }
    }
}
