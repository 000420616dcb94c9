/*
 * Builds a new GraphicsOverlay for one MapOverlays value: the switch picks a renderer from
 * MapRendererHelper, then the rendering mode and a string Id derived from the enum name are
 * applied. Each call creates a fresh overlay and a fresh renderer. The Id is the only value on the
 * overlay that ties it back to its enum member.
 */
using Esri.ArcGISRuntime.UI;
using DalvaNex.Client.Enums;

namespace DalvaNex.Client.Helpers
{
    public class MapOverlayHelper
    {
        /// <summary>
        /// Prefixes the enum member's name, so PointAssets gives "MapOverlayPointAssets". A value
        /// with no named member makes GetName return null, and the Id is then just "MapOverlay".
        /// </summary>
        private static string GetOverlayId(MapOverlays overlayType)
        {
            return "MapOverlay" + System.Enum.GetName(typeof(MapOverlays), overlayType);
        }

        /// <summary>
        /// Gets the overlay.
        /// </summary>
        /// <param name="overlayType">The map overlay to get.</param>
        /// <param name="mode">The rendering mode.</param>
        /// <returns></returns>
        public static GraphicsOverlay GetOverlay(MapOverlays overlayType, GraphicsRenderingMode mode = GraphicsRenderingMode.Dynamic)
        {
            GraphicsOverlay graphicsOverlay = new GraphicsOverlay();

            // Overlay types without a case here keep the overlay's own default renderer. JobEdit
            // and Jobs share one renderer factory, as do SnailTrails and TrackingSnailTrails, but
            // each overlay still receives its own renderer instance.
            switch (overlayType)
            {
                // Assets
                // NOTE: Do not set asset graphics overlay styles here, always set the render manually, as there are point\line\polygon
                case MapOverlays.PointAssets:
                    graphicsOverlay.Renderer = MapRendererHelper.GetAssetsRenderer(MapSymbolType.Point);
                    break;
                case MapOverlays.LineAssets:
                    graphicsOverlay.Renderer = MapRendererHelper.GetAssetsRenderer(MapSymbolType.Line);
                    break;
                case MapOverlays.PolygonAssets:
                    graphicsOverlay.Renderer = MapRendererHelper.GetAssetsRenderer(MapSymbolType.Polygon);
                    break;

                // Jobs
                case MapOverlays.JobEdit:
                    graphicsOverlay.Renderer = MapRendererHelper.GetJobsRenderer();
                    break;
                case MapOverlays.Jobs:
                    graphicsOverlay.Renderer = MapRendererHelper.GetJobsRenderer();
                    break;
                case MapOverlays.Defects:
                    graphicsOverlay.Renderer = MapRendererHelper.GetDefectsRenderer();
                    break;
                case MapOverlays.Depots:
                    graphicsOverlay.Renderer = MapRendererHelper.GetDepotsRenderer();
                    break;
                case MapOverlays.Routes:
                    graphicsOverlay.Renderer = MapRendererHelper.GetRouteRenderer();
                    break;
                case MapOverlays.LinkedAssets:
                    graphicsOverlay.Renderer = MapRendererHelper.GetLinkedAssetsRenderer();
                    break;
                case MapOverlays.SnailTrails:
                    graphicsOverlay.Renderer = MapRendererHelper.GetSnailTrailsRenderer();
                    break;
                case MapOverlays.TrackingSnailTrails:
                    graphicsOverlay.Renderer = MapRendererHelper.GetSnailTrailsRenderer();
                    break;
            }

            // The mode defaults to Dynamic and is applied to every overlay type, including any
            // that the switch skips.
            graphicsOverlay.RenderingMode = mode;

            graphicsOverlay.Id = GetOverlayId(overlayType);

            return graphicsOverlay;
        }
    }
}
