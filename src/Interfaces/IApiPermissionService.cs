/*
 * Higher-level counterpart to IApiPermission, with asset class and PrisaRa permission reads plus
 * two update calls.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DalvaNex.Client.Models;

namespace DalvaNex.Client.Interfaces
{
    public interface IApiPermissionService
    {
        Task<bool> UpdateUserPermissions();
        Task UpdateExternalUserId();
        Task<List<AssetClassPermissionView>> GetAssetClassPermissions();
        Task<PrisaRaUserPermissionView> GetPrisaRaPermissions();
    }
}
