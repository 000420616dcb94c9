/*
 * Groups one user's system permissions and job type permissions under that user's id.
 */
using System.Collections.Generic;

namespace DalvaNex.Client.Models
{
    public class UserPermissionView
    {
        public int UserId { get; set; }
        public List<SystemPermissionView> SystemPermissions { get; set; }
        public List<JobTypePermissionView> JobTypePermissions { get; set; }
    }
}
