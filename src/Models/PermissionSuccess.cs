/*
 * An internal class that holds no data; its only member is an empty public constructor.
 */
namespace DalvaNex.Client.Models
{
    class PermissionSuccess
    {
        public PermissionSuccess()
        {
        }
    }
}
