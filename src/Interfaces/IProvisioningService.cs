/*
 * Declares one asynchronous service location lookup for an email address, returning a bool.
 */
using DalvaNex.Client.Models;
using System.Threading.Tasks;

namespace DalvaNex.Client.Interfaces
{
    public interface IProvisioningService
    {
        Task<bool> GetServiceLocations(string email);
    }
}
