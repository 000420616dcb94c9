/*
 * Declares what page logic can ask of a map control: the asset nearest a defect within a distance
 * and its attributes, asset attribute values, the asset list with three permission flags, snail
 * trail start and stop by TrailType, overlay visibility and adding a defect.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using DalvaNex.Client.Models;
using DalvaNex.Client.Enums;

namespace DalvaNex.Client.Interfaces
{
    public interface IMapControl
    {
        Task GetAssetNearestDefectAsync(string layerName, double distance);
        Task<string> GetAssetAttributeNearestDefectAsync(string layerName, double distance, string attributeKey);
        Task<string> GetAssetAttributeValue(string assetAttributeName);
        List<JobAssetView> Assets { get; set; }
        bool CanAddAsset { get; set; }
        bool CanEditAsset { get; set; }
        bool CanChangeAsset { get; set; }
        string GetSubField(string subFieldName);
        /// <summary>
        /// Stopping returns a string, while starting returns nothing; both are keyed by TrailType.
        /// </summary>
        Task<string> StopSnailTrail(TrailType trailType);
        Task StartSnailTrail(TrailType trailType);
        Task ShowHideMapOverlays(List<string> overlayNames, bool triggerResult);
        Task AddMapDefect();
    }
}
