/*
 * Reads attribute values from an Esri Graphic as strings or integers, turning a missing or null
 * attribute into an empty string and an unparsable number into 0. A boolean mode flag decides
 * which attributes identify an asset: when true, AssetId and AssetClassId; when false, ExternalId
 * and AssetClassName. The layer and key chosen this way feed both the match check and the
 * JobAssetView built from a graphic.
 */
using System.Diagnostics.CodeAnalysis;
using Esri.ArcGISRuntime.UI;
using DalvaNex.Client.Models;

namespace DalvaNex.Client.Helpers {
    public static class GraphicHelper {
        /// <summary>
        /// A missing key leaves value null after TryGetValue, so absent and null-valued attributes
        /// both come back as string.Empty.
        /// </summary>
        public static string GetAttribute(this Graphic graphic, string key) {
            object value = null;
            graphic.Attributes.TryGetValue(key, out value);
            if (value == null) {
                return string.Empty;
            } else {
                return value.ToString();
            }
        }
        public static string GetAssetId(this Graphic graphic) => graphic.GetAttribute("AssetId");
        public static string GetExternalId(this Graphic graphic) => graphic.GetAttribute("ExternalId");
        public static string GetAssetKey(this Graphic graphic, bool prisaRaModeIsEnabled) =>
            prisaRaModeIsEnabled ? graphic.GetAssetId() : graphic.GetExternalId();
        /// <summary>
        /// A value of "12" gives 12, while "" or "abc" gives 0 because TryParse fails and sets
        /// result to 0.
        /// </summary>
        public static int GetAssetClassId(this Graphic graphic) {
            var value = graphic.GetAssetClassIdString();
            var result = 0;
            int.TryParse(value, out result);
            return result;
        }
        public static string GetAssetClassIdString(this Graphic graphic) {
            return graphic.GetAttribute("AssetClassId");
        }
        public static string GetAssetClassName(this Graphic graphic) {
            return graphic.GetAttribute("AssetClassName");
        }
        public static string GetAssetLayer(this Graphic graphic, bool prisaraModeIsEnabled) =>
            prisaraModeIsEnabled ? graphic.GetAssetClassIdString() : graphic.GetAssetClassName();
        /// <summary>
        /// Layer and key are read under the same mode flag, so assetLayer and assetKey must be
        /// given in that mode's form: ids when true, class name and external id when false.
        /// </summary>
        public static bool SameAsAssetLayerAndKey(this Graphic graphic, string assetLayer, string assetKey, bool prisaRaModeIsEnabled) => GetAssetLayer(graphic, prisaRaModeIsEnabled).SameAs(assetLayer) && GetAssetKey(graphic, prisaRaModeIsEnabled).SameAs(assetKey);
        public static string GetComponentIdString(this Graphic graphic) {
            return graphic.GetAttribute("ComponentId").ToString();
        }
        /// <summary>
        /// A missing ComponentId reaches TryParse as an empty string and so yields 0.
        /// </summary>
        public static int GetComponentId(this Graphic graphic) {
            var value = 0;
            int.TryParse(graphic.GetComponentIdString(), out value);
            return value;
        }
        public static string GetAddress(this Graphic graphic) {
            return graphic.GetAttribute("Address").ToString();
        }
        /// <summary>
        /// The layer, key and component id string are passed in that order, all read under one mode
        /// flag.
        /// </summary>
        public static JobAssetView GetJobAsset(this Graphic graphic, bool prisaRaModeIsEnabled) {
            return new DalvaNex.Client.Models.JobAssetView(graphic.GetAssetLayer(prisaRaModeIsEnabled),
                graphic.GetAssetKey(prisaRaModeIsEnabled), graphic.GetComponentIdString());
        }
    }
}
