/*
 * Refit interface for permission and user-detail GET endpoints. Each call carries an Authorization
 * header that names only the Bearer scheme, so the token value is not given here.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DalvaNex.Client.Models;
using Refit;

namespace DalvaNex.Client.Interfaces
{
    public interface IApiPermission
    {
        /// <summary>
        /// crewIds is one string, sent as a query parameter rather than a list.
        /// </summary>
        [Get("/permissions/crewusers")]
        [Headers("Authorization: Bearer")]
        Task<List<UserPermissionView>> CrewUsers(string crewIds);

        [Get("/user")]
        [Headers("Authorization: Bearer")]
        Task<UserDetailView> User();

        [Get("/permissions/assetclasses")]
        [Headers("Authorization: Bearer")]
        Task<List<AssetClassPermissionView>> AssetClassPermissions();

        [Get("/permissions/prisara")]
        [Headers("Authorization: Bearer")]
        Task<PrisaRaUserPermissionView> PrisaRaPermissions();
    }
}
