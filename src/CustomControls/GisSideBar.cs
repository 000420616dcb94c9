using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.UI;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Interfaces;
using FreshTinyIoC;
using Xamarin.Forms;

namespace DalvaNex.Client.CustomControls
{
    /// <summary>
    /// Side bar for drawing a new asset on the map: a point, line or polygon sketched with taps, or
    /// the GPS position; OK hands the geometry to OkCommand, Cancel runs CancelCommand.
    /// </summary>
    public class GisSideBar : ContentView
    {
        public static readonly BindableProperty CanAddPointProperty = BindableProperty.Create(nameof(CanAddPoint), typeof(bool), typeof(GisSideBar), false);
        public static readonly BindableProperty CanAddLineProperty = BindableProperty.Create(nameof(CanAddLine), typeof(bool), typeof(GisSideBar), false);
        public static readonly BindableProperty CanAddPolygonProperty = BindableProperty.Create(nameof(CanAddPolygon), typeof(bool), typeof(GisSideBar), false);
        public static readonly BindableProperty OkCommandProperty = BindableProperty.Create(nameof(OkCommand), typeof(ICommand), typeof(GisSideBar));
        public static readonly BindableProperty CancelCommandProperty = BindableProperty.Create(nameof(CancelCommand), typeof(ICommand), typeof(GisSideBar));

        private GISSideBarAddingMode _mode;
        private Geometry _gpsPoint;

        public GisSideBar()
        {
            Content = new StackLayout
            {
                BackgroundColor = Color.White,
                Children =
                {
                    AddButton("GPS point", GISSideBarAddingMode.GPSPoint, nameof(CanAddPoint)),
                    AddButton("Point", GISSideBarAddingMode.Point, nameof(CanAddPoint)),
                    AddButton("Line", GISSideBarAddingMode.Line, nameof(CanAddLine)),
                    AddButton("Polygon", GISSideBarAddingMode.Polygon, nameof(CanAddPolygon)),
                    new Button { Text = "OK", Command = new Command(Ok) },
                    new Button { Text = "Cancel", Command = new Command(Cancel) }
                }
            };
        }

        public bool CanAddPoint
        {
            get => (bool)GetValue(CanAddPointProperty);
            set => SetValue(CanAddPointProperty, value);
        }

        public bool CanAddLine
        {
            get => (bool)GetValue(CanAddLineProperty);
            set => SetValue(CanAddLineProperty, value);
        }

        public bool CanAddPolygon
        {
            get => (bool)GetValue(CanAddPolygonProperty);
            set => SetValue(CanAddPolygonProperty, value);
        }

        /// <summary>
        /// Run with the finished geometry (Web Mercator).
        /// </summary>
        public ICommand OkCommand
        {
            get => (ICommand)GetValue(OkCommandProperty);
            set => SetValue(OkCommandProperty, value);
        }

        public ICommand CancelCommand
        {
            get => (ICommand)GetValue(CancelCommandProperty);
            set => SetValue(CancelCommandProperty, value);
        }

        private static SketchEditor SketchEditor => MapBase.Instance.MapView.SketchEditor;

        /// <summary>
        /// The geometry drawn so far, or null.
        /// </summary>
        private Geometry PendingGeometry => _mode == GISSideBarAddingMode.GPSPoint ? _gpsPoint
            : _mode == GISSideBarAddingMode.None ? null : SketchEditor.Geometry;

        private Button AddButton(string text, GISSideBarAddingMode mode, string canAddProperty)
        {
            var button = new Button { Text = text, Command = new Command(async () => await StartAsync(mode)) };
            button.SetBinding(IsVisibleProperty, new Binding(canAddProperty, source: this));
            return button;
        }

        private async Task StartAsync(GISSideBarAddingMode mode)
        {
            ClearStatus();
            _mode = mode;
            if (mode == GISSideBarAddingMode.GPSPoint)
            {
                var locationService = FreshTinyIoCContainer.Current.Resolve<ILocationService>();
                _gpsPoint = await locationService.GetCurrentLocationAsync(SpatialReferences.WebMercator);
                return;
            }

            // Map taps now go to the sketch; the task ends when the sketch stops.
            var creationMode = mode == GISSideBarAddingMode.Point ? SketchCreationMode.Point
                : mode == GISSideBarAddingMode.Line ? SketchCreationMode.Polyline : SketchCreationMode.Polygon;
            _ = SketchEditor.StartAsync(creationMode, new SketchEditConfiguration());
        }

        /// <summary>
        /// A line needs two points and a polygon three before it counts as drawn.
        /// </summary>
        private static bool IsComplete(Geometry geometry)
        {
            if (geometry == null || geometry.IsEmpty)
                return false;
            var points = (geometry as Multipart)?.Parts.FirstOrDefault()?.Points.Count ?? 1;
            return points >= (geometry is Polygon ? 3 : geometry is Polyline ? 2 : 1);
        }

        private void Ok()
        {
            var geometry = PendingGeometry;
            if (!IsComplete(geometry))
                return;

            ClearStatus();
            OkCommand?.Execute(geometry);
        }

        private void Cancel()
        {
            ClearStatus();
            CancelCommand?.Execute(null);
        }

        /// <summary>
        /// Cancels the side bar; with a geometry drawn the user confirms first. onConfirmed runs
        /// after cancelling, onCancelled when the user keeps drawing.
        /// </summary>
        public async Task CancelAsync(Action onConfirmed = null, Action onCancelled = null)
        {
            if (PendingGeometry != null)
            {
                var dialogService = FreshTinyIoCContainer.Current.Resolve<IDialogService>();
                if (!await dialogService.DisplayAlert("Warning", "DiscardNewAssetMessage", "OK", "Cancel"))
                {
                    onCancelled?.Invoke();
                    return;
                }
            }

            Cancel();
            onConfirmed?.Invoke();
        }

        /// <summary>
        /// Forgets the adding mode and any geometry, ending a sketch this side bar started.
        /// </summary>
        public void ClearStatus()
        {
            if (_mode != GISSideBarAddingMode.None && _mode != GISSideBarAddingMode.GPSPoint)
                SketchEditor.Stop();
            _mode = GISSideBarAddingMode.None;
            _gpsPoint = null;
        }
    }
}
