/*
 * Updates user details, reporting the outcome as a bool.
 */
using System.Threading.Tasks;

namespace DalvaNex.Client.Interfaces
{
    public interface IApiUserService
    {
        Task<bool> UpdateUserDetails();
    }
}
