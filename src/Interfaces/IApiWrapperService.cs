/*
 * Holds the Refit API interfaces used for client calls as read-only properties, plus
 * ClearSessions. IApiVersion appears here as ApiClientVersion and in IAuthWrapperService as
 * ApiAuthVersion.
 */
using DalvaNex.Client.Enums;
using DalvaNex.Client.Models;

namespace DalvaNex.Client.Interfaces
{
    public interface IApiWrapperService
    {
        IApiPermission ApiPermission { get; }
        IApiClient ApiClient { get; }
        IApiVersion ApiClientVersion { get; }
        IApiPrisaRaMetadata ApiPrisaRaMetadata { get; }

        void ClearSessions();
    }
}
