/*
 * Declares Refit GET calls that return user details and permission views. CrewUsers sends crewIds
 * as a single query string value.
 */
using DalvaNex.Client.Models;
using Refit;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace DalvaNex.Client.Interfaces
{
    public interface IApiPermission
    {
        [Get("/api/Permission/CrewUsers")]
        Task<List<UserPermissionView>> CrewUsers(string crewIds);

        [Get("/api/Permission/User")]
        Task<UserDetailView> User();

        [Get("/api/Permission/AssetClassPermissions")]
        Task<List<AssetClassPermissionView>> AssetClassPermissions();

        [Get("/api/Permission/PrisaRaPermissions")]
        Task<PrisaRaUserPermissionView> PrisaRaPermissions();
    }
}
