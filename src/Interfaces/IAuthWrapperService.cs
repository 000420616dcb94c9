/*
 * Exposes the auth API and its own IApiVersion instance as read-only properties.
 */
namespace DalvaNex.Client.Interfaces
{
    public interface IAuthWrapperService
    {
        IApiAuth ApiAuth { get; }
        IApiVersion ApiAuthVersion { get; }
    }
}
