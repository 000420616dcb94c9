// Stand-in for the Esri ArcGIS Runtime map engine (not served here): the Xamarin.Forms MapView.
// It draws nothing but keeps a viewport (Web Mercator centre, scale, size; 800x600 DIU when the
// view has no size) at 96 DIU per inch, so metres per DIU = scale * 0.0254 / 96. Taps come from
// the host through SimulateTap.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.UI;
using XF = Xamarin.Forms;

namespace Esri.ArcGISRuntime.Xamarin.Forms
{
    /// <summary>Arguments of a tap on the view.</summary>
    public class GeoViewInputEventArgs : EventArgs
    {
        internal GeoViewInputEventArgs(XF.Point position, MapPoint location)
        {
            Position = position;
            Location = location;
        }

        /// <summary>Screen position in DIU.</summary>
        public XF.Point Position { get; }
        /// <summary>Map location (map reference).</summary>
        public MapPoint Location { get; }
    }

    /// <summary>A map view that keeps its viewport and answers screen/map questions.</summary>
    public class MapView : XF.View
    {
        private const double MetresPerDiuPerScale = 0.0254 / 96;
        private const double FallbackScale = 10000;
        private static readonly SpatialReference MapSr = SpatialReferences.WebMercator;
        private Map _map;
        private Basemap _shownBasemap;
        private MapPoint _center;
        private readonly List<XF.Element> _parents = new List<XF.Element>();
        private XF.Page _page;

        /// <summary>Creates an empty view.</summary>
        public MapView()
        {
            SketchEditor = new SketchEditor();
        }

        /// <summary>Raised for a tap when no sketch runs.</summary>
        public event EventHandler<GeoViewInputEventArgs> GeoViewTapped;
        /// <summary>Raised after each viewpoint change.</summary>
        public event EventHandler NavigationCompleted;
        /// <summary>Raised when the viewpoint changes.</summary>
        public event EventHandler ViewpointChanged;
        /// <summary>Raised when the layers of a newly shown basemap become active.</summary>
        public event EventHandler<LayerViewStateChangedEventArgs> LayerViewStateChanged;

        /// <summary>The map; setting one loads it, creates the LocationDisplay and shows its basemap.</summary>
        public Map Map
        {
            get => _map;
            set
            {
                if (_map == value)
                {
                    return;
                }
                if (_map != null)
                {
                    _map.BasemapChanged -= ShowBasemap;
                }
                _map = value;
                _shownBasemap = null;
                OnPropertyChanged();
                if (_map == null)
                {
                    return;
                }
                _map.LoadStatus = LoadStatus.Loaded;
                _map.BasemapChanged += ShowBasemap;
                if (LocationDisplay == null)
                {
                    LocationDisplay = new LocationDisplay(this);
                    OnPropertyChanged(nameof(LocationDisplay));
                }
                ShowBasemap();
            }
        }

        /// <summary>Graphics overlays, bottom first.</summary>
        public IList<GraphicsOverlay> GraphicsOverlays { get; } = new List<GraphicsOverlay>();
        /// <summary>Location display (created when a map is first set).</summary>
        public LocationDisplay LocationDisplay { get; private set; }
        /// <summary>Sketch editor fed by SimulateTap.</summary>
        public SketchEditor SketchEditor { get; }
        /// <summary>Selection colour.</summary>
        public SelectionProperties SelectionProperties { get; } = new SelectionProperties();
        /// <summary>Scale denominator (NaN until a viewpoint is set).</summary>
        public double MapScale { get; private set; } = double.NaN;
        /// <summary>True while a callout is shown.</summary>
        public bool IsCalloutVisible { get; private set; }
        /// <summary>The callout shown, if any.</summary>
        public CalloutDefinition Callout { get; private set; }
        /// <summary>Where the callout is shown.</summary>
        public MapPoint CalloutLocation { get; private set; }

        /// <summary>Rectangle of the view in map coordinates (null until a viewpoint is set).</summary>
        public Polygon VisibleArea
        {
            get
            {
                if (_center == null)
                {
                    return null;
                }
                double hw = ViewWidth / 2 * MetresPerDiu, hh = ViewHeight / 2 * MetresPerDiu;
                double x = _center.X, y = _center.Y;
                var ring = new[]
                {
                    new MapPoint(x - hw, y - hh), new MapPoint(x - hw, y + hh),
                    new MapPoint(x + hw, y + hh), new MapPoint(x + hw, y - hh)
                };
                return new Polygon(new[] { ring }, MapSr);
            }
        }

        private double ViewWidth => Width > 0 ? Width : 800;
        private double ViewHeight => Height > 0 ? Height : 600;
        private double MetresPerDiu => MapScale * MetresPerDiuPerScale;

        /// <summary>Current viewpoint (null until one is set).</summary>
        public Viewpoint GetCurrentViewpoint(ViewpointType viewpointType)
        {
            if (_center == null)
            {
                return null;
            }
            return viewpointType == ViewpointType.CenterAndScale ? new Viewpoint(_center, MapScale) : new Viewpoint(VisibleArea.Extent);
        }

        /// <summary>Moves the view.</summary>
        public void SetViewpoint(Viewpoint viewpoint) => Apply(viewpoint);

        /// <summary>Moves the view (no animation).</summary>
        public Task<bool> SetViewpointAsync(Viewpoint viewpoint) => Task.FromResult(Apply(viewpoint));

        /// <summary>Centres the view at a scale.</summary>
        public Task<bool> SetViewpointCenterAsync(MapPoint center, double scale) => SetViewpointAsync(new Viewpoint(center, scale));

        /// <summary>Fits the view to a geometry.</summary>
        public Task<bool> SetViewpointGeometryAsync(Geometry.Geometry boundingGeometry) => SetViewpointAsync(new Viewpoint(boundingGeometry));

        /// <summary>Changes the scale about the current centre.</summary>
        public Task<bool> SetViewpointScaleAsync(double scale) =>
            Task.FromResult(_center != null && Apply(new Viewpoint(_center, scale)));

        /// <summary>Nothing to cancel: viewpoint changes are immediate.</summary>
        public void CancelSetViewpointOperations()
        {
        }

        /// <summary>Screen position (DIU) of a map point.</summary>
        public XF.Point LocationToScreen(MapPoint location)
        {
            if (_center == null || location == null)
            {
                return new XF.Point(double.NaN, double.NaN);
            }
            var p = ToMapSr(location);
            return new XF.Point(ViewWidth / 2 + (p.X - _center.X) / MetresPerDiu, ViewHeight / 2 - (p.Y - _center.Y) / MetresPerDiu);
        }

        /// <summary>Map point at a screen position (null until a viewpoint is set).</summary>
        public MapPoint ScreenToLocation(XF.Point screenPoint)
        {
            if (_center == null)
            {
                return null;
            }
            return new MapPoint(_center.X + (screenPoint.X - ViewWidth / 2) * MetresPerDiu, _center.Y - (screenPoint.Y - ViewHeight / 2) * MetresPerDiu, MapSr);
        }

        /// <summary>
        /// For each visible overlay, topmost first, the graphic nearest to the screen point within
        /// tolerance DIU (a tie goes to the graphic drawn last).
        /// </summary>
        public Task<IReadOnlyList<IdentifyGraphicsOverlayResult>> IdentifyGraphicsOverlaysAsync(XF.Point screenPoint, double tolerance, bool returnPopupsOnly)
        {
            var results = new List<IdentifyGraphicsOverlayResult>();
            var tap = ScreenToLocation(screenPoint);
            if (tap != null && !returnPopupsOnly)
            {
                double max = tolerance * MetresPerDiu;
                foreach (var overlay in GraphicsOverlays.Reverse().Where(o => o.IsVisible))
                {
                    Graphic best = null;
                    double bestDistance = double.MaxValue;
                    foreach (var g in overlay.Graphics.Where(g => g.Geometry != null && !g.Geometry.IsEmpty))
                    {
                        double d = GeometryEngine.Distance(tap, g.Geometry);
                        if (d <= max && d <= bestDistance)
                        {
                            best = g;
                            bestDistance = d;
                        }
                    }
                    if (best != null)
                    {
                        results.Add(new IdentifyGraphicsOverlayResult(overlay, new[] { best }));
                    }
                }
            }
            return Task.FromResult<IReadOnlyList<IdentifyGraphicsOverlayResult>>(results);
        }

        /// <summary>Shows a callout (kept as data).</summary>
        public void ShowCalloutAt(MapPoint location, CalloutDefinition definition)
        {
            CalloutLocation = location;
            Callout = definition;
            IsCalloutVisible = true;
        }

        /// <summary>Hides the callout.</summary>
        public void DismissCallout()
        {
            Callout = null;
            CalloutLocation = null;
            IsCalloutVisible = false;
        }

        /// <summary>
        /// Host input: a tap at a map point. While a sketch runs the point goes to the sketch editor;
        /// otherwise GeoViewTapped is raised with the point's screen position.
        /// </summary>
        public void SimulateTap(MapPoint location)
        {
            var p = ToMapSr(location);
            if (SketchEditor.IsActive)
            {
                SketchEditor.AddPoint(p);
                return;
            }
            GeoViewTapped?.Invoke(this, new GeoViewInputEventArgs(LocationToScreen(p), p));
        }

        private static MapPoint ToMapSr(MapPoint p) =>
            p.SpatialReference == null ? new MapPoint(p.X, p.Y, MapSr) : (MapPoint)GeometryEngine.Project(p, MapSr);

        private bool Apply(Viewpoint viewpoint)
        {
            var target = viewpoint?.TargetGeometry;
            if (target == null || target.IsEmpty)
            {
                return false;
            }
            var extent = GeometryEngine.Project(target, MapSr).Extent;
            double scale = viewpoint.TargetScale;
            if (double.IsNaN(scale))
            {
                scale = extent.Width > 0 || extent.Height > 0
                    ? Math.Max(extent.Width / ViewWidth, extent.Height / ViewHeight) / MetresPerDiuPerScale
                    : double.IsNaN(MapScale) ? FallbackScale : MapScale;
            }
            if (_map?.MinScale > 0)
            {
                scale = Math.Min(scale, _map.MinScale);
            }
            var c = extent.GetCenter();
            _center = new MapPoint(c.X, c.Y, MapSr);
            MapScale = scale;
            ViewpointChanged?.Invoke(this, EventArgs.Empty);
            NavigationCompleted?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// A view that comes to be shown on another page, itself or a container of it moved there,
        /// draws its layers again, as on the device: each parent on the way up is watched.
        /// </summary>
        protected override void OnParentSet()
        {
            base.OnParentSet();
            WatchParents(this, new PropertyChangedEventArgs(nameof(Parent)));
        }

        private void WatchParents(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(Parent))
            {
                return;
            }
            _parents.ForEach(p => p.PropertyChanged -= WatchParents);
            _parents.Clear();
            for (var p = Parent; p != null; p = p.Parent)
            {
                _parents.Add(p);
                p.PropertyChanged += WatchParents;
            }
            var page = _parents.OfType<XF.Page>().FirstOrDefault();
            if (page == null || page == _page)
            {
                return;
            }
            _page = page;
            if (_shownBasemap != null)
            {
                _shownBasemap = null;
                global::Xamarin.Forms.Device.BeginInvokeOnMainThread(ShowBasemap);
            }
        }

        private void ShowBasemap()
        {
            var basemap = _map?.Basemap;
            if (basemap == null || basemap == _shownBasemap)
            {
                return;
            }
            _shownBasemap = basemap;
            foreach (var layer in basemap.BaseLayers.ToList())
            {
                LayerViewStateChanged?.Invoke(this, new LayerViewStateChangedEventArgs(layer, new LayerViewState(LayerViewStatus.Active)));
            }
        }
    }
}
