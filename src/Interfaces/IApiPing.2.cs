/*
 * Refit GET on /ping returning a bool, sent without an Authorization header.
 */
using System.Threading.Tasks;
using Refit;

namespace DalvaNex.Client.Interfaces
{
    public interface IApiPing
    {
        [Get("/ping")]
        Task<bool> Ping();
    }
}
