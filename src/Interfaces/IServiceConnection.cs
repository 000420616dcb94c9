/*
 * Declares connectivity checks: a ServiceConnectionType, a synchronous internet check and an
 * asynchronous service check.
 */
using DalvaNex.Client.Enums;
using System.Threading.Tasks;

namespace DalvaNex.Client.Interfaces
{
    public interface IServiceConnection
    {
        Task<ServiceConnectionType> GetServiceConnectionType();
        bool HaveInternetConnection();
        Task<bool> HaveServiceConnection();
    }
}
