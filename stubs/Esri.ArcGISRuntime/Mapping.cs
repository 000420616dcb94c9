// Stand-in for the Esri ArcGIS Runtime map engine (not served here): maps, basemaps, layers,
// viewpoints and labels as plain data (nothing is drawn; tiles are never requested).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.ArcGISServices;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping.Labeling;
using Esri.ArcGISRuntime.Symbology;
using Esri.ArcGISRuntime.UI;

namespace Esri.ArcGISRuntime.Mapping
{
    /// <summary>A map: basemap, scale limit and load state.</summary>
    public class Map
    {
        private Basemap _basemap;

        /// <summary>The basemap; a change is reported to the view showing the map.</summary>
        public Basemap Basemap
        {
            get => _basemap;
            set
            {
                _basemap = value;
                BasemapChanged?.Invoke();
            }
        }

        /// <summary>Viewpoint to open at.</summary>
        public Viewpoint InitialViewpoint { get; set; }

        /// <summary>Loaded once a view shows the map.</summary>
        public LoadStatus LoadStatus { get; internal set; } = LoadStatus.NotLoaded;

        /// <summary>Largest scale denominator the view may zoom out to (0 = no limit).</summary>
        public double MinScale { get; set; }

        internal event Action BasemapChanged;
    }

    /// <summary>A basemap of base layers.</summary>
    public class Basemap
    {
        /// <summary>Basemap of one layer.</summary>
        public Basemap(Layer baseLayer)
        {
            BaseLayers.Add(baseLayer);
        }

        /// <summary>The base layers.</summary>
        public IList<Layer> BaseLayers { get; } = new List<Layer>();
    }

    /// <summary>Base of layers.</summary>
    public abstract class Layer
    {
        /// <summary>Nothing to load in the stand-in.</summary>
        public virtual Task LoadAsync() => Task.CompletedTask;
    }

    /// <summary>A layer of a feature table.</summary>
    public class FeatureLayer : Layer
    {
        /// <summary>Layer over a table.</summary>
        public FeatureLayer(FeatureTable featureTable)
        {
            FeatureTable = featureTable;
        }

        /// <summary>The table.</summary>
        public FeatureTable FeatureTable { get; }
    }

    /// <summary>What to show where a tile has no data.</summary>
    public enum NoDataTileBehavior
    {
        UpSample,
        Blank,
        Show
    }

    /// <summary>Base of layers that serve their own image tiles.</summary>
    public abstract class ImageTiledLayer : Layer
    {
        /// <summary>Keeps the tiling scheme and extent.</summary>
        protected ImageTiledLayer(TileInfo tileInfo, Envelope fullExtent)
        {
            TileInfo = tileInfo;
            FullExtent = fullExtent;
        }

        /// <summary>Tiling scheme.</summary>
        public TileInfo TileInfo { get; }
        /// <summary>Full extent.</summary>
        public Envelope FullExtent { get; }
        /// <summary>No-data behaviour.</summary>
        public NoDataTileBehavior NoDataTileBehavior { get; set; }

        /// <summary>Supplies one tile (never called by the stand-in, which draws nothing).</summary>
        protected abstract Task<ImageTileData> GetTileDataAsync(int level, int row, int column, CancellationToken cancellationToken);
    }

    /// <summary>Data of one tile.</summary>
    public class ImageTileData
    {
        /// <summary>Tile bytes with position and content type.</summary>
        public ImageTileData(int level, int row, int column, byte[] imageData, string contentType)
        {
            Level = level;
            Row = row;
            Column = column;
            ImageData = imageData;
            ContentType = contentType;
        }

        /// <summary>Level.</summary>
        public int Level { get; }
        /// <summary>Row.</summary>
        public int Row { get; }
        /// <summary>Column.</summary>
        public int Column { get; }
        /// <summary>Image bytes.</summary>
        public byte[] ImageData { get; }
        /// <summary>Content type.</summary>
        public string ContentType { get; }
    }

    /// <summary>Bing Maps imagery style.</summary>
    public enum BingMapsLayerStyle
    {
        Road,
        Aerial
    }

    /// <summary>Bing Maps basemap layer (online; not drawn here).</summary>
    public class BingMapsLayer : Layer
    {
        /// <summary>Layer with key and style.</summary>
        public BingMapsLayer(string key, BingMapsLayerStyle style)
        {
            Key = key;
            Style = style;
        }

        /// <summary>API key.</summary>
        public string Key { get; }
        /// <summary>Style.</summary>
        public BingMapsLayerStyle Style { get; }
        /// <summary>No-data behaviour.</summary>
        public NoDataTileBehavior NoDataTileBehavior { get; set; }
    }

    /// <summary>WMS basemap layer (online; not drawn here).</summary>
    public class WmsLayer : Layer
    {
        /// <summary>Layer of a service and layer names.</summary>
        public WmsLayer(Uri url, IEnumerable<string> layerNames)
        {
            Source = url;
            LayerNames = layerNames.ToList();
        }

        /// <summary>Service address.</summary>
        public Uri Source { get; }
        /// <summary>Layer names.</summary>
        public IReadOnlyList<string> LayerNames { get; }
    }

    /// <summary>Kind of viewpoint asked of a view.</summary>
    public enum ViewpointType
    {
        CenterAndScale,
        BoundingGeometry
    }

    /// <summary>A target geometry with a scale (NaN when the geometry is to be fitted).</summary>
    public class Viewpoint
    {
        /// <summary>Centre and scale.</summary>
        public Viewpoint(MapPoint center, double scale)
        {
            TargetGeometry = center;
            TargetScale = scale;
        }

        /// <summary>WGS84 centre and scale.</summary>
        public Viewpoint(double latitude, double longitude, double scale)
            : this(new MapPoint(longitude, latitude, SpatialReferences.Wgs84), scale)
        {
        }

        /// <summary>A geometry to fit.</summary>
        public Viewpoint(Geometry.Geometry targetExtent)
        {
            TargetGeometry = targetExtent;
            TargetScale = double.NaN;
        }

        /// <summary>Target geometry.</summary>
        public Geometry.Geometry TargetGeometry { get; }
        /// <summary>Scale denominator, NaN for a fitted geometry.</summary>
        public double TargetScale { get; }
    }

    /// <summary>Layer draw status.</summary>
    public enum LayerViewStatus
    {
        Active = 1
    }

    /// <summary>State of a layer in a view.</summary>
    public class LayerViewState
    {
        internal LayerViewState(LayerViewStatus status)
        {
            Status = status;
        }

        /// <summary>Status.</summary>
        public LayerViewStatus Status { get; }
    }

    /// <summary>Arguments of MapView.LayerViewStateChanged.</summary>
    public class LayerViewStateChangedEventArgs : EventArgs
    {
        internal LayerViewStateChangedEventArgs(Layer layer, LayerViewState state)
        {
            Layer = layer;
            LayerViewState = state;
        }

        /// <summary>The layer.</summary>
        public Layer Layer { get; }
        /// <summary>Its new state.</summary>
        public LayerViewState LayerViewState { get; }
    }

    /// <summary>Graphics of one overlay found by an identify.</summary>
    public class IdentifyGraphicsOverlayResult
    {
        internal IdentifyGraphicsOverlayResult(GraphicsOverlay overlay, IReadOnlyList<Graphic> graphics)
        {
            GraphicsOverlay = overlay;
            Graphics = graphics;
        }

        /// <summary>The overlay.</summary>
        public GraphicsOverlay GraphicsOverlay { get; }
        /// <summary>Graphics found.</summary>
        public IReadOnlyList<Graphic> Graphics { get; }
    }

    /// <summary>How labels are made.</summary>
    public class LabelDefinition
    {
        /// <summary>Expression and text symbol.</summary>
        public LabelDefinition(LabelExpression expression, TextSymbol textSymbol)
        {
            Expression = expression;
            TextSymbol = textSymbol;
        }

        /// <summary>Expression.</summary>
        public LabelExpression Expression { get; }
        /// <summary>Text symbol.</summary>
        public TextSymbol TextSymbol { get; }
    }
}

namespace Esri.ArcGISRuntime.Mapping.Labeling
{
    /// <summary>Base of label expressions.</summary>
    public abstract class LabelExpression
    {
        /// <summary>Keeps the expression text.</summary>
        protected LabelExpression(string expression)
        {
            Expression = expression;
        }

        /// <summary>Expression text.</summary>
        public string Expression { get; }
    }

    /// <summary>Expression of the form "[Attribute]".</summary>
    public class SimpleLabelExpression : LabelExpression
    {
        /// <summary>Creates the expression.</summary>
        public SimpleLabelExpression(string expression) : base(expression)
        {
        }
    }
}
