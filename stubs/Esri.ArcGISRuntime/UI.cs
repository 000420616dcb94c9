// Stand-in for the Esri ArcGIS Runtime map engine (not served here): graphics, overlays with
// selection, callout data, the location display and the sketch editor. Nothing is drawn; the
// MapView (MapView.cs) feeds taps to the sketch editor.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Location;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Symbology;

namespace Esri.ArcGISRuntime.UI
{
    /// <summary>A geometry with attributes, owned by at most one overlay.</summary>
    public class Graphic : GeoElement
    {
        /// <summary>Graphic without attributes.</summary>
        public Graphic(Geometry.Geometry geometry) : this(geometry, null)
        {
        }

        /// <summary>Graphic with a copy of the attributes.</summary>
        public Graphic(Geometry.Geometry geometry, IEnumerable<KeyValuePair<string, object>> attributes)
        {
            Geometry = geometry;
            foreach (var a in attributes ?? Enumerable.Empty<KeyValuePair<string, object>>())
            {
                Attributes[a.Key] = a.Value;
            }
        }

        /// <summary>The geometry.</summary>
        public Geometry.Geometry Geometry { get; set; }
        /// <summary>Attributes (own copy).</summary>
        public IDictionary<string, object> Attributes { get; } = new Dictionary<string, object>();
        /// <summary>Selection state.</summary>
        public bool IsSelected { get; set; }
        /// <summary>The overlay holding the graphic, or null.</summary>
        public GraphicsOverlay GraphicsOverlay { get; internal set; }
    }

    /// <summary>Graphics of an overlay; keeps Graphic.GraphicsOverlay in step.</summary>
    public class GraphicCollection : Collection<Graphic>
    {
        private readonly GraphicsOverlay _owner;

        internal GraphicCollection(GraphicsOverlay owner)
        {
            _owner = owner;
        }

        /// <summary>Adds several graphics.</summary>
        public void AddRange(IEnumerable<Graphic> graphics)
        {
            foreach (var g in graphics.ToList())
            {
                Add(g);
            }
        }

        /// <inheritdoc/>
        protected override void InsertItem(int index, Graphic item)
        {
            Own(item);
            base.InsertItem(index, item);
        }

        /// <inheritdoc/>
        protected override void SetItem(int index, Graphic item)
        {
            this[index].GraphicsOverlay = null;
            Own(item);
            base.SetItem(index, item);
        }

        /// <inheritdoc/>
        protected override void RemoveItem(int index)
        {
            this[index].GraphicsOverlay = null;
            base.RemoveItem(index);
        }

        /// <inheritdoc/>
        protected override void ClearItems()
        {
            foreach (var g in this)
            {
                g.GraphicsOverlay = null;
            }
            base.ClearItems();
        }

        private void Own(Graphic item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }
            if (item.GraphicsOverlay != null)
            {
                throw new ArgumentException("Graphic is already owned by a graphics overlay.");
            }
            item.GraphicsOverlay = _owner;
        }
    }

    /// <summary>How an overlay is drawn.</summary>
    public enum GraphicsRenderingMode
    {
        Dynamic,
        Static
    }

    /// <summary>A layer of graphics on the view.</summary>
    public class GraphicsOverlay
    {
        /// <summary>Empty, visible overlay.</summary>
        public GraphicsOverlay()
        {
            Graphics = new GraphicCollection(this);
        }

        /// <summary>The graphics.</summary>
        public GraphicCollection Graphics { get; }
        /// <summary>Renderer.</summary>
        public Renderer Renderer { get; set; }
        /// <summary>Rendering mode.</summary>
        public GraphicsRenderingMode RenderingMode { get; set; }
        /// <summary>Identifier.</summary>
        public string Id { get; set; }
        /// <summary>Visible (hidden overlays are skipped by identify).</summary>
        public bool IsVisible { get; set; } = true;
        /// <summary>Label definitions.</summary>
        public IList<LabelDefinition> LabelDefinitions { get; } = new List<LabelDefinition>();
        /// <summary>Labels shown.</summary>
        public bool LabelsEnabled { get; set; }
        /// <summary>Graphics with IsSelected.</summary>
        public IEnumerable<Graphic> SelectedGraphics => Graphics.Where(g => g.IsSelected).ToList();

        /// <summary>Unselects every graphic.</summary>
        public void ClearSelection()
        {
            foreach (var g in Graphics)
            {
                g.IsSelected = false;
            }
        }
    }

    /// <summary>An image; PNG sizes are read from the header.</summary>
    public class RuntimeImage
    {
        /// <summary>Image from encoded bytes.</summary>
        public RuntimeImage(byte[] imageData)
        {
            ImageData = imageData;
            if (imageData?.Length >= 24 && imageData[1] == 'P' && imageData[2] == 'N' && imageData[3] == 'G')
            {
                Width = (imageData[16] << 24) | (imageData[17] << 16) | (imageData[18] << 8) | imageData[19];
                Height = (imageData[20] << 24) | (imageData[21] << 16) | (imageData[22] << 8) | imageData[23];
            }
        }

        /// <summary>Encoded bytes.</summary>
        public byte[] ImageData { get; }
        /// <summary>Width in pixels (0 when unknown).</summary>
        public double Width { get; }
        /// <summary>Height in pixels (0 when unknown).</summary>
        public double Height { get; }
    }

    /// <summary>Content of a callout.</summary>
    public class CalloutDefinition
    {
        /// <summary>Callout with a text.</summary>
        public CalloutDefinition(string text)
        {
            Text = text;
        }

        /// <summary>Title text.</summary>
        public string Text { get; set; }
        /// <summary>Detail text.</summary>
        public string DetailText { get; set; }
        /// <summary>Button image.</summary>
        public RuntimeImage ButtonImage { get; set; }
        /// <summary>Called with Tag when the button is clicked (the host or a test invokes it).</summary>
        public Action<object> OnButtonClick { get; set; }
        /// <summary>Leader offset.</summary>
        public double LeaderOffsetY { get; set; }
        /// <summary>User object.</summary>
        public object Tag { get; set; }
    }

    /// <summary>Colour of selected graphics.</summary>
    public class SelectionProperties
    {
        /// <summary>Selection colour.</summary>
        public Color Color { get; set; } = Color.Cyan;
    }

    /// <summary>Auto-pan modes of the location display.</summary>
    public enum LocationDisplayAutoPanMode
    {
        Off,
        Recenter
    }

    /// <summary>Shows the device location from a data source.</summary>
    public class LocationDisplay
    {
        private readonly Xamarin.Forms.MapView _view;
        private LocationDataSource _dataSource;

        internal LocationDisplay(Xamarin.Forms.MapView view)
        {
            _view = view;
        }

        /// <summary>Source of locations; in Recenter mode each fix centres the view on it.</summary>
        public LocationDataSource DataSource
        {
            get => _dataSource;
            set
            {
                if (_dataSource != null)
                {
                    _dataSource.LocationChanged -= OnLocationChanged;
                }
                _dataSource = value;
                if (_dataSource != null)
                {
                    _dataSource.LocationChanged += OnLocationChanged;
                }
            }
        }

        private void OnLocationChanged(object sender, Location.Location location)
        {
            if (AutoPanMode == LocationDisplayAutoPanMode.Recenter && location?.Position != null)
            {
                _view.SetViewpoint(new Mapping.Viewpoint(location.Position, _view.MapScale));
            }
        }
        /// <summary>True while the data source is started.</summary>
        public bool Started => DataSource?.IsStarted == true;
        /// <summary>Same as Started; setting it starts or stops the data source.</summary>
        public bool IsEnabled
        {
            get => Started;
            set
            {
                if (DataSource != null)
                {
                    _ = value ? DataSource.StartAsync() : DataSource.StopAsync();
                }
            }
        }
        /// <summary>Auto-pan mode.</summary>
        public LocationDisplayAutoPanMode AutoPanMode { get; set; }
    }

    /// <summary>What a sketch creates.</summary>
    public enum SketchCreationMode
    {
        Point,
        Polyline,
        Polygon
    }

    /// <summary>Sketch options (none used).</summary>
    public class SketchEditConfiguration
    {
    }

    /// <summary>Arguments of SketchEditor.GeometryChanged.</summary>
    public class GeometryChangedEventArgs : EventArgs
    {
        internal GeometryChangedEventArgs(Geometry.Geometry newGeometry)
        {
            NewGeometry = newGeometry;
        }

        /// <summary>Geometry after the change.</summary>
        public Geometry.Geometry NewGeometry { get; }
    }

    /// <summary>Builds a geometry from the points tapped while a sketch runs.</summary>
    public class SketchEditor
    {
        private TaskCompletionSource<Geometry.Geometry> _session;
        private SketchCreationMode _mode;

        internal SketchEditor()
        {
        }

        /// <summary>Raised after each tapped point changes the geometry.</summary>
        public event EventHandler<GeometryChangedEventArgs> GeometryChanged;

        /// <summary>The sketch so far (null when none).</summary>
        public Geometry.Geometry Geometry { get; private set; }

        internal bool IsActive => _session != null;

        /// <summary>Starts a sketch; completes with the geometry on Complete, null on Stop.</summary>
        public Task<Geometry.Geometry> StartAsync(SketchCreationMode creationMode, SketchEditConfiguration configuration = null)
        {
            End(null);
            _mode = creationMode;
            _session = new TaskCompletionSource<Geometry.Geometry>(TaskCreationOptions.RunContinuationsAsynchronously);
            return _session.Task;
        }

        /// <summary>Ends the sketch without a result.</summary>
        public void Stop() => End(null);

        /// <summary>Ends the sketch with the current geometry.</summary>
        public void Complete() => End(Geometry);

        internal void AddPoint(MapPoint point)
        {
            var points = (Geometry as Multipart)?.Parts[0].Points.ToList() ?? new List<MapPoint>();
            points.Add(point);
            Geometry = _mode == SketchCreationMode.Point ? point
                : _mode == SketchCreationMode.Polyline ? new Polyline(points)
                : new Polygon(new[] { points }, point.SpatialReference);
            GeometryChanged?.Invoke(this, new GeometryChangedEventArgs(Geometry));
        }

        private void End(Geometry.Geometry result)
        {
            var session = _session;
            _session = null;
            Geometry = null;
            session?.TrySetResult(result);
        }
    }
}
