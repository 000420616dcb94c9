/*
 * Identifies an asset on a job by layer, key and component id. Equality and matching rely on
 * StringHelper.SameAs, and the emptiness check relies on string.IsNullOrWhiteSpace.
 */
using DalvaNex.Client.Helpers;

namespace DalvaNex.Client.Models
{
    public class JobAssetView
    {

        public string AssetLayer { get; set; }
        public string AssetKey { get; set; }
        public string ComponentId { get; set; }

        public JobAssetView()
        {

        }

        public JobAssetView(string assetLayer, string assetKey, string componentId)
        {
            AssetLayer = assetLayer;
            AssetKey = assetKey;
            ComponentId = componentId;
        }

        /// <summary>
        /// Equal only when all three strings match under StringHelper.SameAs. Any object that is
        /// not a JobAssetView, including null, is unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            JobAssetView a = obj as JobAssetView;

            return a != null && ((StringHelper.SameAs(AssetLayer, a.AssetLayer)
                                  && StringHelper.SameAs(AssetKey, a.AssetKey)
                                  && StringHelper.SameAs(ComponentId, a.ComponentId)));

        }

        /// <summary>
        /// Checks only AssetKey and AssetLayer, so ComponentId may be blank. For example, key " "
        /// with layer "L" gives true, while key "K" with layer "L" and a null ComponentId gives
        /// false.
        /// </summary>
        public bool IsNullOrEmpty()
        {
            if (this == null)
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(AssetKey))
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(AssetLayer))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Compares only layer and key, ignoring ComponentId, unlike Equals.
        /// </summary>
        public bool SameAs(string assetLayer, string assetKey) => StringHelper.SameAs(AssetKey, assetKey) && StringHelper.SameAs(AssetLayer, assetLayer);
    }
}
