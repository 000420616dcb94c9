using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Esri.ArcGISRuntime;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Mapping.Labeling;
using Esri.ArcGISRuntime.Security;
using Esri.ArcGISRuntime.Symbology;
using Esri.ArcGISRuntime.Tasks.Geocoding;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.Xamarin.Forms;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Messages;
using DalvaNex.Client.Models;
using DalvaNex.Client.PageModels;
using FreshMvvm;
using FreshTinyIoC;
using Plugin.Permissions.Abstractions;
using Xamarin.Essentials;
using Xamarin.Essentials.Interfaces;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Internals;
using Command = Xamarin.Forms.Command;
using PermissionStatus = Plugin.Permissions.Abstractions.PermissionStatus;
using GeometryHelper = DalvaNex.Client.Helpers.GeometryHelper;
using Point = Xamarin.Forms.Point;

namespace DalvaNex.Client.CustomControls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MapBase
    {
        /// <summary>
        /// Scale for MapHelper.DefaultZoomLevel. MoveMapAsync uses it whenever it centres on a
        /// single point such as the job, the defect, the device position or FallbackLocation, and
        /// the job list view uses it when its fitted extent has no usable scale.
        /// </summary>
        private double DefaultZoomScale = MapHelper.ScaleByZoomLevel(MapHelper.DefaultZoomLevel);

        private List<FeatureLayer> _layers = new List<FeatureLayer>();
        /// <summary>
        /// ResetOverlays replaces each overlay created here when the map is first built, and only
        /// the replacements are added to MapView.GraphicsOverlays. Until then, drawing into these
        /// fields has no visible effect.
        /// </summary>
        private GraphicsOverlay _jobEditGraphicsOverlay = new GraphicsOverlay(); // Can accommodate dynamic job location
        private GraphicsOverlay _jobListGraphicsOverlay = new GraphicsOverlay(); // overlay layer for JobList Map 
        private GraphicsOverlay _defectGraphicsOverlay = new GraphicsOverlay(); // overlay layer for single defect shown on JobEditMap
        private GraphicsOverlay _depotGraphicsOverlay = new GraphicsOverlay();  // overlay layerfor Depots
        private GraphicsOverlay _routeGraphicsOverlay = new GraphicsOverlay();  // overlay layerfor Route
        private GraphicsOverlay _linkedAssetsGraphicsOverlay = new GraphicsOverlay();  // overlay layerfor linked assets for JobEdit Map, cleared for JobList Map
        private GraphicsOverlay _snailTrailsOverlay = new GraphicsOverlay();// SnailTrails from other crews
        private GraphicsOverlay _currentSnailTrailOverlay = new GraphicsOverlay();// current user' SnailTrail
        private GraphicsOverlay _assetPointOverlay = new GraphicsOverlay();// asset point overlay with defect symbols
        private GraphicsOverlay _assetLineOverlay = new GraphicsOverlay();// asset line overlay with defect symbols
        private GraphicsOverlay _assetPolygonOverlay = new GraphicsOverlay();// asset polygon overlay with defect symbols

        private List<MapStyleView> _mapStyles = new List<MapStyleView>();
        /// <summary>
        /// Every lookup of an asset class by id in this control searches the AssetClasses of these
        /// groups. ReloadMapGroups refills the list from the GIS data service on every mode switch
        /// and before the map group page opens.
        /// </summary>
        private List<MapGroupView> _mapGroups = new List<MapGroupView>();
        /// <summary>
        /// Ids of the map groups the user has switched on, mirrored into the settings service. The
        /// list may hold FakeMapGroupIdSnailTrail, which no real group has, to turn on the other
        /// crews' snail trails.
        /// </summary>
        private List<int> _selectedMapGroups = new List<int>();
        /// <summary>
        /// Selected asset class ids, mirrored into the settings service. SelectAssetAsync ignores
        /// tapped graphics of other classes, and AddAsset and SwitchInspection demand exactly one
        /// entry.
        /// </summary>
        private List<int> _selectedAssetClasses = new List<int>();
        /// <summary>
        /// A single callout shared by job and depot graphics. ShowJobCalloutCalloutOver and
        /// ShowDepotCalloutCalloutOver each rewrite its text, button image and leader offset before
        /// showing it.
        /// </summary>
        private CalloutDefinition _callout = new CalloutDefinition(string.Empty);
        /// <summary>
        /// Copy of the job graphics bound through JobGraphicsProperty. MoveMapAsync fits the job
        /// list view to these together with the depot graphics.
        /// </summary>
        private IList<Graphic> _jobGraphics = new List<Graphic>();
        private IList<CrewView> _crews = new List<CrewView>();
        /// <summary>
        /// Empty, "Defect" or "Condition". The inspection buttons set it, and most selection
        /// changes reset it to empty.
        /// </summary>
        private string _inspectionMode = string.Empty;
        private ObservableCollection<ListPickerItem> _searchAssets = new ObservableCollection<ListPickerItem>();

        /// <summary>
        /// Records positions for a polygon trail. StopSnailTrail saves its result as a SnailTrail
        /// record before clearing it.
        /// </summary>
        private SnailTrailBuilder _overviewSnailTrailBuilder =
            new SnailTrailBuilder(); // Attributes to capture location and wkt
        /// <summary>
        /// Records positions for a line trail. StopSnailTrail only returns its WKT and then clears
        /// it.
        /// </summary>
        private SnailTrailBuilder _miniSnailTrailBuilder =
            new SnailTrailBuilder(); // Attributes to capture location and wkt

        /// <summary>
        /// The one control instance. Instance creates it on first read, and it is then moved
        /// between pages rather than rebuilt, so its overlays and state outlive each page.
        /// </summary>
        private static MapBase _instance = null;
        /// <summary>
        /// WGS84 position used as the last resort by MoveMapAsync. GetBasemap also uses it as the
        /// centre of the local tile extent when the map has no initial viewpoint.
        /// </summary>
        private static Location FallbackLocation = new Location(-38.203418, 146.517383);

        /// <summary>
        /// The constructor is private, so this getter is the only way to reach the control. The
        /// first read also runs the constructor's service resolution and event hookup.
        /// </summary>
        public static MapBase Instance
        {
            get
            {
                return _instance ?? (_instance = new MapBase());
            }
        }

        /// <summary>
        /// Equals on two lists compares references, so assigning a freshly loaded list raises the
        /// notification even when its contents are unchanged.
        /// </summary>
        public List<MapGroupView> MapGroups
        {
            get => _mapGroups;
            set
            {
                if (Equals(MapGroups, value))
                    return;
                _mapGroups = value;
                OnPropertyChanged("MapGroups");
            }
        }

        /// <summary>
        /// Read from a system setting in EnableOptionalFeatures. It is passed to GraphicHelper and
        /// the data service when graphics are turned into job assets, and it decides in
        /// EnableLayers whether assets match classes by id or by class value. It also gates the
        /// inspect button, the attribute button and the add asset permission check.
        /// </summary>
        private bool _prisaRaModeIsEnabled;
        public bool PrisaRaModeIsEnabled
        {
            get => _prisaRaModeIsEnabled;
            set
            {
                if (_prisaRaModeIsEnabled == value)
                    return;
                _prisaRaModeIsEnabled = value;
                OnPropertyChanged("PrisaRaModeIsEnabled");
            }
        }

        /// <summary>
        /// Like the other notifying properties in this control, the setter returns early when the
        /// value is unchanged, so PropertyChanged fires only on a real change. Strings compare
        /// ordinally, so a change of case counts as a change.
        /// </summary>
        private string _assetPopupTitle;
        public string AssetPopupTitle
        {
            get => _assetPopupTitle;
            set
            {
                if (string.Equals(_assetPopupTitle, value, StringComparison.Ordinal))
                    return;
                _assetPopupTitle = value;
                OnPropertyChanged("AssetPopupTitle");
            }
        }

        private string _assetPopupDetail;
        public string AssetPopupDetail
        {
            get => _assetPopupDetail;
            set
            {
                if (string.Equals(_assetPopupDetail, value, StringComparison.Ordinal))
                    return;
                _assetPopupDetail = value;
                OnPropertyChanged("AssetPopupDetail");
            }
        }

        private bool _isAerialBasemapToggled;
        public bool IsAerialBasemapToggled
        {
            get => _isAerialBasemapToggled;
            set
            {
                if (_isAerialBasemapToggled == value)
                    return;
                _isAerialBasemapToggled = value;
                OnPropertyChanged("IsAerialBasemapToggled");
            }
        }

        private bool _isInspecting;
        public bool IsInspecting
        {
            get => _isInspecting;
            set
            {
                if (_isInspecting == value)
                    return;
                _isInspecting = value;
                OnPropertyChanged("IsInspecting");
            }
        }

        private bool _isShowingSearchPanel;
        public bool IsShowingSearchPanel
        {
            get => _isShowingSearchPanel;
            set
            {
                if (_isShowingSearchPanel == value)
                    return;
                _isShowingSearchPanel = value;
                OnPropertyChanged("IsShowingSearchPanel");
            }
        }

        private bool _isSearching;
        public bool IsSearching
        {
            get => _isSearching;
            set
            {
                if (_isSearching == value)
                    return;
                _isSearching = value;
                OnPropertyChanged("IsSearching");
            }
        }

        private string _searchText;
        public string SearchText
        {
            get => _searchText;
            set
            {
                if (string.Equals(_searchText, value, StringComparison.Ordinal))
                    return;
                _searchText = value;
                OnPropertyChanged("SearchText");
            }
        }

        /// <summary>
        /// GISSideBarOk sets this true once it has saved a new asset; a delete message or
        /// ClearMapFields sets it false again. While true, AddAsset refuses with a dialog and
        /// UpdateAddAssetButtonStatus hides the add button, and the setter recomputes that button
        /// on every change.
        /// </summary>
        private bool _isAdding;
        public bool IsAdding
        {
            get => _isAdding;

            set
            {
                if (_isAdding != value)
                {
                    _isAdding = value;
                    OnPropertyChanged("IsAdding");
                    UpdateAddAssetButtonStatus();
                }
            }
        }

        /// <summary>
        /// Toggled by LinkAssetsTapped. While true, taps and list picks add or remove assets in
        /// Assets instead of selecting them, HighlightAsset does nothing, and list rows show as
        /// ticked when the asset is already linked.
        /// </summary>
        private bool _isLinkingAssets;
        public bool IsLinkingAssets
        {
            get => _isLinkingAssets;
            set
            {
                if (_isLinkingAssets == value)
                    return;
                _isLinkingAssets = value;
                OnPropertyChanged("IsLinkingAssets");
            }
        }

        private bool _canEditDefect;
        public bool CanEditDefect
        {
            get => _canEditDefect;
            set
            {
                if (_canEditDefect == value)
                    return;
                _canEditDefect = value;
                OnPropertyChanged("CanEditDefect");
            }
        }

        private bool _canEditAsset;
        public bool CanEditAsset
        {
            get => _canEditAsset;
            set
            {
                if (_canEditAsset == value)
                    return;
                _canEditAsset = value;
                OnPropertyChanged("CanEditAsset");
            }
        }

        /// <summary>
        /// Set by the hosting page. Like IsAdding, it recomputes the add button through
        /// UpdateAddAssetButtonStatus whenever it changes.
        /// </summary>
        private bool _canAddAsset;
        public bool CanAddAsset
        {
            get => _canAddAsset;
            set
            {
                if (_canAddAsset != value)
                {
                    _canAddAsset = value;
                    OnPropertyChanged("CanAddAsset");
                    UpdateAddAssetButtonStatus();
                }
            }
        }

        private bool _canShowOverlays;
        public bool CanShowOverlays
        {
            get => _canShowOverlays;
            set
            {
                if (_canShowOverlays == value)
                    return;
                _canShowOverlays = value;
                OnPropertyChanged("CanShowOverlays");
            }
        }

        private bool _canShowSearchButton;
        public bool CanShowSearchButton
        {
            get => _canShowSearchButton;
            set
            {
                if (_canShowSearchButton == value)
                    return;
                _canShowSearchButton = value;
                OnPropertyChanged("CanShowSearchButton");
            }
        }

        private bool _canShowAssetAttributesButton;
        public bool CanShowAssetAttributesButton
        {
            get => _canShowAssetAttributesButton;
            set
            {
                if (_canShowAssetAttributesButton == value)
                    return;
                _canShowAssetAttributesButton = value;
                OnPropertyChanged("CanShowAssetAttributesButton");
            }
        }

        private bool _canShowInspectButton;
        public bool CanShowInspectButton
        {
            get => _canShowInspectButton;
            set
            {
                if (_canShowInspectButton == value)
                    return;
                _canShowInspectButton = value;
                OnPropertyChanged("CanShowInspectButton");
            }
        }

        private bool _canShowAddAssetButton;
        public bool CanShowAddAssetButton
        {
            get => _canShowAddAssetButton;
            set
            {
                if (_canShowAddAssetButton == value)
                    return;
                _canShowAddAssetButton = value;
                OnPropertyChanged("CanShowAddAssetButton");
            }
        }

        private bool _canShowLocationButton;
        public bool CanShowLocationButton
        {
            get => _canShowLocationButton;
            set
            {
                if (_canShowLocationButton == value)
                    return;
                _canShowLocationButton = value;
                OnPropertyChanged("CanShowLocationButton");
            }
        }

        /// <summary>
        /// CanInspect is also sent to GetAssetGraphicsByExtent when assets are loaded, and it turns
        /// TrackUserLocation into a no-op. The three dependent properties below are recomputed only
        /// when CanInspect changes, so EnableOptionalFeatures sets them again once
        /// PrisaRaModeIsEnabled is known.
        /// </summary>
        private bool _canInspect;
        public bool CanInspect
        {
            get { return _canInspect; }
            set
            {
                if (_canInspect != value)
                {
                    _canInspect = value;
                    OnPropertyChanged("CanInspect");
                    // Inspecting hides the location button. Tracking is turned on only in JobEdit
                    // when not inspecting, and the inspect button also needs PrisaRa mode.
                    CanShowLocationButton = !CanInspect;
                    IsTrackingUserLocation = !CanInspect && MapBaseMode.JobEdit == MapBaseMode;
                    CanShowInspectButton = CanInspect && PrisaRaModeIsEnabled;
                }
            }
        }

        private bool _canShowLinkAssetButton;
        public bool CanShowLinkAssetButton
        {
            get => _canShowLinkAssetButton;
            set
            {
                if (_canShowLinkAssetButton == value)
                    return;
                _canShowLinkAssetButton = value;
                OnPropertyChanged("CanShowLinkAssetButton");
            }
        }

        private bool _isSingleMapOnPage;
        public bool IsSingleMapOnPage
        {
            get => _isSingleMapOnPage;
            set
            {
                if (_isSingleMapOnPage == value)
                    return;
                _isSingleMapOnPage = value;
                OnPropertyChanged("IsSingleMapOnPage");
            }
        }

        private bool _isShowingGisSideBar;
        public bool IsShowingGisSideBar
        {
            get => _isShowingGisSideBar;
            set
            {
                if (_isShowingGisSideBar == value)
                    return;
                _isShowingGisSideBar = value;
                OnPropertyChanged("IsShowingGisSideBar");
            }
        }

        /// <summary>
        /// TryEnableLocationDisplay reads this after each hookup to start or stop the location
        /// display, so the tracking choice survives moving the control between pages.
        /// </summary>
        private bool _isTrackingUserLocation;
        public bool IsTrackingUserLocation
        {
            get => _isTrackingUserLocation;
            set
            {
                if (_isTrackingUserLocation == value)
                    return;
                _isTrackingUserLocation = value;
                OnPropertyChanged("IsTrackingUserLocation");
            }
        }

        /// <summary>
        /// AddAsset copies these three flags from the single selected asset class, so the GIS side
        /// bar offers only the geometry types that class supports.
        /// </summary>
        private bool _gisSideBarCanAddPoint;
        public bool GISSideBarCanAddPoint
        {
            get => _gisSideBarCanAddPoint;
            set
            {
                if (_gisSideBarCanAddPoint == value)
                    return;
                _gisSideBarCanAddPoint = value;
                OnPropertyChanged("GISSideBarCanAddPoint");
            }
        }

        private bool _gisSideBarCanAddLine;
        public bool GISSideBarCanAddLine
        {
            get => _gisSideBarCanAddLine;
            set
            {
                if (_gisSideBarCanAddLine == value)
                    return;
                _gisSideBarCanAddLine = value;
                OnPropertyChanged("GISSideBarCanAddLine");
            }
        }

        private bool _gisSideBarCanAddPolygon;
        public bool GISSideBarCanAddPolygon
        {
            get => _gisSideBarCanAddPolygon;
            set
            {
                if (_gisSideBarCanAddPolygon == value)
                    return;
                _gisSideBarCanAddPolygon = value;
                OnPropertyChanged("GISSideBarCanAddPolygon");
            }
        }

        /// <summary>
        /// AssetKey, AssetLayer and ComponentId together form the current selection;
        /// SetAssetSelection always writes them together and ClearAssetSelection empties them
        /// together. UpdateInspectionPanel and the sub-asset handlers parse AssetLayer as an asset
        /// class id, so a value that is not a number becomes class 0 there.
        /// </summary>
        private string _assetKey;
        public string AssetKey
        {
            get => _assetKey;
            set
            {
                if (string.Equals(_assetKey, value, StringComparison.Ordinal))
                    return;
                _assetKey = value;
                OnPropertyChanged("AssetKey");
            }
        }

        private string _assetLayer;
        public string AssetLayer
        {
            get => _assetLayer;
            set
            {
                if (string.Equals(_assetLayer, value, StringComparison.Ordinal))
                    return;
                _assetLayer = value;
                OnPropertyChanged("AssetLayer");
            }
        }

        private string _componentId;
        public string ComponentId
        {
            get => _componentId;
            set
            {
                if (string.Equals(_componentId, value, StringComparison.Ordinal))
                    return;
                _componentId = value;
                OnPropertyChanged("ComponentId");
            }
        }

        private string _jobAddress;
        public string JobAddress
        {
            get => _jobAddress;
            set
            {
                if (string.Equals(_jobAddress, value, StringComparison.Ordinal))
                    return;
                _jobAddress = value;
                OnPropertyChanged("JobAddress");
            }
        }

        private MapBaseMode _mapPageMode;

        public MapBaseMode MapBaseMode
        {
            get => _mapPageMode;
            set
            {
                if (_mapPageMode == value)
                    return;
                _mapPageMode = value;
                OnPropertyChanged("MapBaseMode");
            }
        }

        /// <summary>
        /// AddDefect while the sketch editor waits for the defect point. The tap handler ignores
        /// taps in any mode other than None, and the sketch handler sets the mode back to None.
        /// </summary>
        private MapBaseGeometryEditingMode _geometryEditingMode;

        public MapBaseGeometryEditingMode GeometryEditingMode
        {
            get => _geometryEditingMode;
            set
            {
                if (_geometryEditingMode == value)
                    return;
                _geometryEditingMode = value;
                OnPropertyChanged("GeometryEditingMode");
            }
        }

        /// <summary>
        /// Callback for the hosting page. It runs synchronously after each selection, link or
        /// inspection change, just before JobDataChanged awaits OnJobDataChanged.
        /// </summary>
        private Action _onJobAssetChanged;

        public Action OnJobAssetChanged
        {
            get => _onJobAssetChanged;
            set
            {
                if (Equals(_onJobAssetChanged, value))
                    return;
                _onJobAssetChanged = value;
                OnPropertyChanged("OnJobAssetChanged");
            }
        }

        /// <summary>
        /// Awaited after a plain asset selection only when Assets is an empty list. With Assets
        /// null, the test Assets?.Count == 0 is false, so the rules are skipped.
        /// </summary>
        private Func<Task> _onFireBusinessRules;

        public Func<Task> OnFireBusinessRules
        {
            get => _onFireBusinessRules;
            set
            {
                if (Equals(OnFireBusinessRules, value))
                    return;
                _onFireBusinessRules = value;
                OnPropertyChanged("OnFireBusinessRules");
            }
        }

        private Func<Task> _onJobDataChanged;
        public Func<Task> OnJobDataChanged
        {
            get => _onJobDataChanged;
            set
            {
                if (Equals(OnJobDataChanged, value))
                    return;
                _onJobDataChanged = value;
                OnPropertyChanged("OnJobDataChanged");
            }
        }

        private Func<Task> _onDefectSelected;
        public Func<Task> OnDefectSelected
        {
            get => _onDefectSelected;
            set
            {
                if (Equals(OnDefectSelected, value))
                    return;
                _onDefectSelected = value;
                OnPropertyChanged("OnDefectSelected");
            }
        }

        /// <summary>
        /// MoveMapAsync calls this only when the job, defect and linked asset positions all fail,
        /// and then geocodes the address it returns.
        /// </summary>
        private Func<string> _onGetJobAddress;
        public Func<string> OnGetJobAddress
        {
            get => _onGetJobAddress;
            set
            {
                if (Equals(OnGetJobAddress, value))
                    return;
                _onGetJobAddress = value;
                OnPropertyChanged("OnGetJobAddress");
            }
        }

        /// <summary>
        /// The job's linked assets. SetCurrentAsset changes this list in place, which raises no
        /// PropertyChanged; only assigning a new list does.
        /// </summary>
        private List<JobAssetView> _assets;
        public List<JobAssetView> Assets
        {
            get => _assets;
            set
            {
                if (Equals(Assets, value))
                    return;
                _assets = value;
                OnPropertyChanged("Assets");
            }
        }

        /// <summary>
        /// First choice for the JobEdit starting view. Setting it does not redraw the job marker.
        /// SetSubFieldsForLinkedAsset moves it to a linked asset, and HookMapToView draws it only
        /// when it builds the map.
        /// </summary>
        private Location _jobLocation;
        public Location JobLocation
        {
            get => _jobLocation;
            set
            {
                if (Equals(_jobLocation, value))
                    return;
                _jobLocation = value;

                OnPropertyChanged("JobLocation");
            }
        }

        /// <summary>
        /// Unlike JobLocation, every change redraws the defect overlay through
        /// ShowLocationOnDefectGraphicsOverlay. The sketch handler sets it from a tapped point,
        /// RemoveDefectAsync sets it to a NaN location, and ClearMapFields sets it to null.
        /// </summary>
        private Location _defectLocation;
        public Location DefectLocation
        {
            get => _defectLocation;
            set
            {
                if (Equals(_defectLocation, value))
                    return;
                _defectLocation = value;
                OnPropertyChanged("DefectLocation");
                ShowLocationOnDefectGraphicsOverlay(_defectLocation);
            }
        }

        /// <summary>
        /// Bound to the page model's CoreMethods in JobList mode. SafePushPageModel navigates
        /// through it, so pages cannot be pushed until a binding or a caller has set it.
        /// </summary>
        public static readonly BindableProperty PageModelCoreMethodsProperty = BindableProperty.Create(
            propertyName: "PageModelCoreMethods",
            returnType: typeof(IPageModelCoreMethods),
            declaringType: typeof(MapBase),
            defaultValue: null,
            defaultBindingMode: BindingMode.OneWay);

        public IPageModelCoreMethods PageModelCoreMethods
        {
            get { return (IPageModelCoreMethods)GetValue(PageModelCoreMethodsProperty); }
            set
            {
                if (Equals(PageModelCoreMethods, value))
                    return;

                SetValue(PageModelCoreMethodsProperty, value);
                OnPropertyChanged("PageModelCoreMethods");
            }
        }

        /// <summary>
        /// Registered under the name RouteSummary. On change it draws the new route; a null value
        /// skips ShowRoute and leaves the previous route in the overlay.
        /// </summary>
        public static readonly BindableProperty RouteProperty = BindableProperty.Create(propertyName: "RouteSummary",
            returnType: typeof(RouteSummaryView),
            declaringType: typeof(MapBase),
            defaultValue: null,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: (bindable, oldValue, newValue) =>
            {
                var mapBase = (MapBase)bindable;
                if (newValue is RouteSummaryView route)
                {
                    mapBase.ShowRoute(route);
                }
            }
        );

        public RouteSummaryView RouteSummary

        {
            get { return (RouteSummaryView)GetValue(RouteProperty); }
            set
            {
                if (Equals(RouteSummary, value))
                    return;

                SetValue(RouteProperty, value);
                OnPropertyChanged("RouteSummary");
            }
        }

        /// <summary>
        /// Reacts only when the bound collection itself is replaced. Items added to that collection
        /// afterwards are not drawn, because no CollectionChanged handler is attached.
        /// </summary>
        public static readonly BindableProperty JobGraphicsProperty = BindableProperty.Create(
            propertyName: "JobGraphics",
            returnType: typeof(ObservableCollection<Graphic>),
            declaringType: typeof(MapBase),
            defaultValue: new ObservableCollection<Graphic>(),
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: (bindable, oldValue, newValue) =>
            {
                var mapBase = (MapBase)bindable;
                var newGraphics = (ObservableCollection<Graphic>)newValue;

                // JobGraphics is this control's own list, separate from the bound collection, and
                // MoveMapAsync reads it to fit the job list view.
                mapBase.JobGraphics.Clear();
                newGraphics.ForEach(x => mapBase.JobGraphics.Add(x));

                // The jobs renderer is rebuilt from the new graphics before they are added. Any
                // open callout is closed first, because it may point at a graphic that is about to
                // be removed.
                mapBase._jobListGraphicsOverlay.Renderer = MapRendererHelper.GetJobsRenderer(mapBase.JobGraphics);
                mapBase.DismissCallout();

                mapBase._jobListGraphicsOverlay.Graphics.Clear();
                mapBase._jobListGraphicsOverlay.Graphics.AddRange(newGraphics.ToList());
            }
        );

        /// <summary>
        /// Rebuilds the depot overlay from the crews. Each crew gets a start marker, an end marker
        /// unless the end equals the start, and an unload marker unless it equals the start or the
        /// end. For a crew starting and ending at (1, 2) with unloading at (3, 4), the overlay
        /// gains a start marker and an unload marker. Coordinates compare by exact double equality.
        /// </summary>
        public static readonly BindableProperty CrewsProperty = BindableProperty.Create(
            propertyName: "Crews",
            returnType: typeof(ObservableCollection<CrewView>),
            declaringType: typeof(MapBase),
            defaultValue: new ObservableCollection<CrewView>(),
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: (bindable, oldValue, newValue) =>
            {
                var mapBase = (MapBase)bindable;
                var newCrews = (ObservableCollection<CrewView>)newValue;

                mapBase.Crews.Clear();
                foreach (var crew in newCrews)
                {
                    mapBase.Crews.Add(crew);
                }

                mapBase.DismissCallout();
                // The depot overlay is emptied before redrawing, so crews missing from the new
                // collection lose their markers.
                mapBase._depotGraphicsOverlay.Graphics.Clear();

                foreach (var crew in mapBase.Crews)
                {
                    var startGraphic = MapHelper.GetDepotGraphic(crew.StartLatitude, crew.StartLongitude,
                        crew.StartAddress, crew.CrewName, SVGIcons.StartDepot);
                    if (startGraphic != null)
                        mapBase._depotGraphicsOverlay.Graphics.Add(startGraphic);

                    if (!(crew.StartLatitude.Equals(crew.EndLatitude) && crew.StartLongitude.Equals(crew.EndLongitude)))
                    {
                        var endGraphic = MapHelper.GetDepotGraphic(crew.EndLatitude, crew.EndLongitude,
                            crew.EndAddress, crew.CrewName, SVGIcons.EndDepot);
                        if (endGraphic != null)
                            mapBase._depotGraphicsOverlay.Graphics.Add(endGraphic);
                    }

                    // The two continue statements skip only this crew's unload marker; its start
                    // and end markers have already been added.
                    if (crew.StartLatitude.Equals(crew.UnloadLatitude) && crew.StartLongitude.Equals(crew.UnloadLongitude))
                        continue;

                    if (crew.EndLatitude.Equals(crew.UnloadLatitude) && crew.EndLongitude.Equals(crew.UnloadLongitude))
                        continue;

                    var unloadGraphic = MapHelper.GetDepotGraphic(crew.UnloadLatitude, crew.UnloadLongitude,
                        crew.UnloadAddress, crew.CrewName, SVGIcons.UnloadLocation);
                    if (unloadGraphic != null)
                        mapBase._depotGraphicsOverlay.Graphics.Add(unloadGraphic);
                }
            }
        );

        /// <summary>
        /// The MapView declared in the markup; every map operation in this control goes through it.
        /// </summary>
        public MapView MapView => InternalMapView;

        /// <summary>
        /// Services resolved once in the constructor from the FreshTinyIoC container; the control
        /// never replaces them.
        /// </summary>
        private IGisDataService _gisDataService;
        private ISettingsService _settingsService;
        private ILocationService _locationService;
        private IDialogService _dialogService;
        private ITranslator _translator;
        private IStaticDataService _staticService;
        private IConnectivity _connectivity;
        private IMessagingService _messagingService;
        private ILogService _logService;
        private IPrisaRaMetadataService _prisaRaMetadataService;

        /// <summary>
        /// Resolves all services from FreshTinyIoCContainer.Current, so the container must be
        /// registered before Instance is first read. It does not create the Map; InitialMap does
        /// that on the first hookup or on a connectivity change while no map exists.
        /// </summary>
        private MapBase()
        {
            InitializeComponent();

            var container = FreshTinyIoCContainer.Current;
            _gisDataService = container.Resolve<IGisDataService>();
            _settingsService = container.Resolve<ISettingsService>();
            _dialogService = container.Resolve<IDialogService>();
            _translator = container.Resolve<ITranslator>();
            _staticService = container.Resolve<IStaticDataService>();
            _locationService = container.Resolve<ILocationService>();
            _connectivity = container.Resolve<IConnectivity>();
            _messagingService = container.Resolve<IMessagingService>();
            _logService = container.Resolve<ILogService>();
            _prisaRaMetadataService = container.Resolve<IPrisaRaMetadataService>();

            // Asset delete messages and refresh requests from elsewhere in the app reach the
            // control through these subscriptions. Only the refresh handler catches and logs its
            // exceptions.
            _messagingService?.Subscribe<ModifyAssetMessage>(this,
                async (sender, message) => await ModifyAssetMessageHandlerAsync(message));

            _messagingService?.Subscribe<RefreshMapMessage>(this,
                async (sender, message) => await RefreshMapMessageHandlerAsync(message));

            // Taps, finished navigation, layer activation and viewpoint changes all feed the asset
            // loading, the selection and the remembered extents below.
            MapView.GeoViewTapped += MapViewGeoViewTappedHandler;
            MapView.NavigationCompleted += MapView_NavigationCompleted;
            MapView.PropertyChanged += MapView_PropertyChanged;
            MapView.LayerViewStateChanged += MapView_LayerViewStateChanged;
            MapView.ViewpointChanged += MapView_ViewpointChanged;

            // Connectivity changes rebuild the basemap, because GetBasemap picks a local or an
            // online basemap by network access.
            _connectivity.ConnectivityChanged += _connectivity_ConnectivityChanged;
        }

        ~MapBase()
        {
            _messagingService?.Unsubscribe<ModifyAssetMessage>(this);
            _messagingService?.Unsubscribe<RefreshMapMessage>(this);

            if (MapView != null)
            {
                MapView.GeoViewTapped -= MapViewGeoViewTappedHandler;
                MapView.NavigationCompleted -= MapView_NavigationCompleted;
                MapView.PropertyChanged -= MapView_PropertyChanged;
                MapView.LayerViewStateChanged -= MapView_LayerViewStateChanged;
            }

            _connectivity.ConnectivityChanged -= _connectivity_ConnectivityChanged;
        }

        private async Task RefreshMapMessageHandlerAsync(RefreshMapMessage message)
        {
            try
            {
                // The renderers are rebuilt from fresh map styles before the visible assets are
                // fetched again. Any exception is logged and not passed on to the messaging
                // subscription.
                if (MapView != null && _assetPointOverlay != null && _assetLineOverlay != null &&
                    _assetPolygonOverlay != null)
                {
                    await RefreshGraphicOverlaysRendererAsync();
                    await ReloadAssetGraphicsOverlaysAsync();
                }
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }
        }

        private async Task ModifyAssetMessageHandlerAsync(ModifyAssetMessage message)
        {
            // Acts only on delete messages that name both a non-zero asset class and a non-empty
            // asset id; other modification types are ignored here.
            if (message != null && message.AssetModificationType == ModifyAssetMessage.AssetModificationTypeEnum.Delete
                                && message.AssetClassId != 0 && !string.IsNullOrEmpty(message.AssetId))
            {
                // The asset is removed from the store first, so the reload that follows no longer
                // returns it.
                await _gisDataService.DeleteAsset(message.AssetClassId, message.AssetId, true);
                await ReloadAssetGraphicsOverlaysAsync();

                ClearAssetSelection();

                IsAdding = false;
                // Setting IsAdding recomputes the add button only when the value changes, so this
                // call also covers the case where IsAdding was already false.
                UpdateAddAssetButtonStatus();

                OnJobAssetChanged?.Invoke();
                await JobDataChanged();
            }
        }

        private void InitialMap()
        {
            // An empty Map is created synchronously. Its basemap is set later on the main thread,
            // after EnableOptionalFeatures has loaded the base map URL and layer names that
            // GetBasemap reads.
            MapView.Map = new Esri.ArcGISRuntime.Mapping.Map();
            Device.InvokeOnMainThreadAsync(async () =>
            {
                await EnableOptionalFeatures();
                MapView.Map.Basemap = GetBasemap();
            });

            // The basemap may not be assigned yet, in which case this returns without a change.
            // SwitchAerialBasemap applies the minimum scale again after each basemap swap.
            EnsureMapHasMinScale();

            MapView.SelectionProperties.Color = Color.Yellow;

            InitialCallout();

            InitialSketchEditor();

            // ResetOverlays must run before InitialLabel, because it replaces the overlay fields
            // and the label definitions attach to whichever overlays those fields hold.
            ResetOverlays();

            InitialLabel();
        }

        private void InitialLabel()
        {
            // Each asset graphic's text comes from its Label attribute. The same definition,
            // 15-point black text, is shared by the point, line and polygon overlays.
            var labelExpression = new SimpleLabelExpression("[Label]");
            TextSymbol textSymbol = new TextSymbol()
            {
                Size = 15,
                Color = Color.Black
            };
            var labelDefinition = new LabelDefinition(labelExpression, textSymbol);
            _assetPointOverlay.LabelDefinitions.Add(labelDefinition);
            _assetPointOverlay.LabelsEnabled = true;

            _assetLineOverlay.LabelDefinitions.Add(labelDefinition);
            _assetLineOverlay.LabelsEnabled = true;

            _assetPolygonOverlay.LabelDefinitions.Add(labelDefinition);
            _assetPolygonOverlay.LabelsEnabled = true;
        }

        private void _connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            // With no map yet, a connectivity change is used to build one. With a loaded map, the
            // basemap is dropped and, half a second later, rebuilt from the event's own network
            // state. A map that is still loading is left alone.
            if (MapView.Map == null)
            {
                InitialMap();
            }
            else
            {
                if (MapView.Map.LoadStatus == LoadStatus.Loaded)
                {
                    MapView.Map.Basemap = null;
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await Task.Delay(500);
                        MapView.Map.Basemap = GetBasemap(e.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet);
                    });
                }
            }
        }


        private async void MapView_LayerViewStateChanged(object sender, LayerViewStateChangedEventArgs e)
        {
            // Runs every time any layer becomes active, not only the first time. Animation is used
            // only for the first JobEdit positioning. After that, MoveMapAsync in JobEdit skips
            // the job-based positions and reuses LastExtent, so later activations keep the user's
            // view.
            if (e.LayerViewState.Status == LayerViewStatus.Active)
            {
                bool showed = false;
                if (!_mapShowed
                    && MapBaseMode == MapBaseMode.JobEdit
                )
                {
                    showed = true;
                }
                await MoveMapAsync(showed);
            }
        }

        private void MapView_ViewpointChanged(object sender,EventArgs e)
        {

            // LastViewpoint follows every viewpoint change, including intermediate ones during a
            // pan. LastExtent, by contrast, updates only when navigation completes.
            var viewpoint = MapView.GetCurrentViewpoint(ViewpointType.CenterAndScale);
            if (viewpoint != null)
            {
                LastViewpoint = viewpoint;
            }
        }

        private void MapView_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // When the MapView replaces its LocationDisplay, the new display is given the shared
            // MapLocationDataSource, created once on first need, and restarted if it was already
            // running.
            var locationDisplay = MapView.LocationDisplay;

            if (e.PropertyName == nameof(MapView.LocationDisplay) && locationDisplay != null)
            {
                if ((!(locationDisplay.DataSource is MapLocationDataSource)))
                {
                    if (mapLocationDataSource == null)
                    {
                        mapLocationDataSource = new MapLocationDataSource();
                    }

                    locationDisplay.DataSource = mapLocationDataSource;

                    if (locationDisplay.Started)
                    {
                        Device.BeginInvokeOnMainThread(async () => { await mapLocationDataSource.RestartAsync(); });
                    }
                }

                // The flag keeps LocationChanged from being attached twice. This handler runs
                // again on every LocationDisplay replacement, and the data source is the same
                // object each time.
                if (!_MapView_LocationDisplayLoaded)
                {
                    mapLocationDataSource.LocationChanged += LocationDisplay_LocationChangedAsync;
                    _MapView_LocationDisplayLoaded = true;
                }
            }
        }

        private async Task EnableOptionalFeatures()
        {
            // Loads the system settings that decide the snail trail layer, PrisaRa mode, single
            // selection, the layer defaults and the online basemap. GetBasemap reads the basemap
            // fields, so it must run after this.
            SnailTrailLayerIsEnabled = await _staticService.GetSystemSettingBool("SnailTrailLayerIsEnabled");
            PrisaRaModeIsEnabled = await _staticService.GetSystemSettingBool("PrisaRaModeIsEnabled");
            _isSingleSelectionMode = await _staticService.GetSystemSettingBool("AssetSelectionModeIsSingle");
            _gisEnableAllLayers = await _staticService.GetSystemSettingBool("GisEnableAllLayers");
            _baseMapUrl = await _staticService.GetSystemSetting("BaseMapUrl", "");
            _baseMapName = await _staticService.GetSystemSetting("BaseMapName", "");
            _baseMapAerialName = await _staticService.GetSystemSetting("BaseMapAerialName", "");

            // These mirror the CanInspect setter, which ran before PrisaRaModeIsEnabled was known.
            // They also hide the asset attribute button in PrisaRa mode.
            CanShowInspectButton = CanInspect && PrisaRaModeIsEnabled;
            CanShowAssetAttributesButton = !PrisaRaModeIsEnabled;
            _snailTrailsOverlay.IsVisible = SnailTrailLayerIsEnabled;
            CanShowLocationButton = !CanInspect;
        }

        /// <summary>
        /// Scale at the last asset load, compared after each navigation to decide whether to
        /// reload.
        /// </summary>
        private double _scale;
        /// <summary>
        /// Last completed-navigation viewpoint whose centre has non-zero X and Y; MoveMapAsync
        /// reuses it to restore the view.
        /// </summary>
        private Viewpoint LastExtent;
        public bool SnailTrailLayerIsEnabled;
        /// <summary>
        /// Envelope fetched by the last asset load. Navigation inside it fetches nothing, and the
        /// snail trail query reuses it.
        /// </summary>
        public Envelope CurrentLoadingWindow;
        private RuntimeImage _jobCalloutImage;
        /// <summary>
        /// Guard for SafePushPageModel, so that repeated taps push only one page.
        /// </summary>
        private bool isPushingPageModel;
        /// <summary>
        /// True once JobEdit has applied its starting view; HookMapToView resets it when the mode
        /// changes.
        /// </summary>
        private bool _mapShowed;
        public Viewpoint LastViewpoint;
        private bool _isSingleSelectionMode;
        private bool _gisEnableAllLayers;
        private string _baseMapUrl;
        private string _baseMapName;
        private string _baseMapAerialName;
        private bool _MapView_LocationDisplayLoaded;
        private MapLocationDataSource mapLocationDataSource;
        /// <summary>
        /// Map group id under which the snail trail entry appears on the map group page. When the
        /// user selects it, it lands in _selectedMapGroups, and ReloadSnailTrailsLayerAsync then
        /// draws the trails.
        /// </summary>
        private const int FakeMapGroupIdSnailTrail = -1;
        /// <summary>
        /// How far (device-independent units) from a tap a graphic still counts as tapped.
        /// </summary>
        private const int TapTolerance = 10;

        private async void MapView_NavigationCompleted(object sender, EventArgs e)
        {
            // A viewpoint whose centre has an X or Y of exactly 0 is not remembered, so LastExtent
            // keeps the earlier view in that case.
            var perspective = MapView.GetCurrentViewpoint(ViewpointType.CenterAndScale);
            if (perspective != null && perspective.TargetGeometry != null && perspective.TargetGeometry.Extent != null && 
                perspective.TargetGeometry.Extent.GetCenter().X != 0 && perspective.TargetGeometry.Extent.GetCenter().Y != 0)
            {
                LastExtent = perspective;
            }

            // Nothing reloads while the MapView cannot report its bounding box.
            var currentViewpoint = MapHelper.GetCurrentBoundingBox(MapView);

            if (currentViewpoint == null)
                return;

            var needToLoadData = false;
            // Scales compare after rounding to whole numbers, so 2256.9 and 2257.2 both give 2257
            // and count as unchanged. A reload follows on a scale change, on the first navigation,
            // or when the view leaves the loading window; panning inside the window fetches
            // nothing.
            if ((int)Math.Round(MapView.MapScale) != (int)Math.Round(_scale))
            {
                _scale = MapView.MapScale;
                needToLoadData = true;
            }
            else if (CurrentLoadingWindow == null)
            {
                needToLoadData = true;
            }
            else if (!GeometryEngine.Within(currentViewpoint, CurrentLoadingWindow))
            {
                needToLoadData = true;
            }

            // Assets load first because that call sets CurrentLoadingWindow, which the snail trail
            // reload then uses as its query extent.
            if (needToLoadData)
            {
                await ReloadAssetGraphicsOverlaysAsync();
                await ReloadSnailTrailsLayerAsync();
            }
        }

        /// <summary>
        /// Update the symbols for point, line and polygon assets.
        /// </summary>
        public async Task RefreshGraphicOverlaysRendererAsync()
        {
            // Every call rebuilds the three asset renderers. It first loads each map style under
            // its own id, then every style id again under the tags "nodefect" and "dirty", and
            // finally the linked-asset renderer under the tags "1", "2" and "3".
            var mapStyles = await _prisaRaMetadataService.GetMapStyles();

            // load default symbols
            MapRendererHelper.ClearRenderer(_assetPointOverlay);
            MapRendererHelper.LoadMapStyles(_assetPointOverlay, mapStyles, MapSymbolType.Point);

            MapRendererHelper.ClearRenderer(_assetLineOverlay);
            MapRendererHelper.LoadMapStyles(_assetLineOverlay, mapStyles, MapSymbolType.Line);

            MapRendererHelper.ClearRenderer(_assetPolygonOverlay);
            MapRendererHelper.LoadMapStyles(_assetPolygonOverlay, mapStyles, MapSymbolType.Polygon);

            //setup default default styles for point, line and polygon asset classes.
            //symbol with "nodefect" tag are default symbols for assets without defects
            Func<MapStyleView, MapStyleView, string, double?, MapStyleView> defaultStyleAssinger = (ms,
                defaultMs,
                defaultHex, bufferSize) =>
                new MapStyleView()
                {
                    StyleId = ms.StyleId,
                    FillColor = defaultMs == null
                        ? defaultHex
                        : defaultMs.FillColor,
                    OutlineColor = defaultMs == null
                        ? defaultHex
                        : defaultMs.OutlineColor,
                    Opacity = defaultMs == null ? 0.8 : defaultMs.Opacity,
                    Width = ms.Width == 0
                        ? 12
                        : (int)(ms.Width * (bufferSize ?? 1))
                };
            // For each style, the helper builds a copy that keeps its StyleId and takes its
            // colours and opacity from the given default style, or the fallback hex and 0.8 when
            // that style is missing. Width 0 becomes 12; otherwise the width is multiplied by the
            // buffer and cut to an int, so width 10 stays 10 with no buffer and becomes 14 with
            // 1.4. Style 9 supplies the "nodefect" point colours.
            var defaultNoDefectPoint = mapStyles.FirstOrDefault(ms => ms.StyleId == 9);
            MapRendererHelper.LoadMapStyles(_assetPointOverlay, mapStyles
                .Select(ms => defaultStyleAssinger(ms, defaultNoDefectPoint,
                    SymbolHelper.NoDefectColorHex, null)).ToList(), MapSymbolType.Point, "nodefect");

            var defaultNoDefectLine = mapStyles.FirstOrDefault(ms => ms.StyleId == 10);
            MapRendererHelper.LoadMapStyles(_assetLineOverlay, mapStyles
                .Select(ms => defaultStyleAssinger(ms, defaultNoDefectLine,
                    SymbolHelper.NoDefectColorHex, null)).ToList(), MapSymbolType.Line, "nodefect");

            var defaultNoDefectPolygon = mapStyles.FirstOrDefault(ms => ms.StyleId == 11);
            MapRendererHelper.LoadMapStyles(_assetPolygonOverlay, mapStyles
                .Select(ms => defaultStyleAssinger(ms, defaultNoDefectPolygon,
                    SymbolHelper.NoDefectColorHex, null)).ToList(), MapSymbolType.Polygon, "nodefect");

            // Styles 12 to 14 give the colours of the "dirty" tag in the same way, with
            // DirtyAssetColorHex as the fallback.
            var defaultDirtyPoint = mapStyles.FirstOrDefault(ms => ms.StyleId == 12);
            MapRendererHelper.LoadMapStyles(_assetPointOverlay, mapStyles
                .Select(ms => defaultStyleAssinger(ms, defaultDirtyPoint,
                    SymbolHelper.DirtyAssetColorHex, null)).ToList(), MapSymbolType.Point, "dirty");

            var defaultDirtyLine = mapStyles.FirstOrDefault(ms => ms.StyleId == 13);
            MapRendererHelper.LoadMapStyles(_assetLineOverlay, mapStyles
                .Select(ms => defaultStyleAssinger(ms, defaultDirtyLine,
                    SymbolHelper.DirtyAssetColorHex, null)).ToList(), MapSymbolType.Line, "dirty");

            var defaultDirtyPolygon = mapStyles.FirstOrDefault(ms => ms.StyleId == 14);
            MapRendererHelper.LoadMapStyles(_assetPolygonOverlay, mapStyles
                .Select(ms => defaultStyleAssinger(ms, defaultDirtyPolygon,
                    SymbolHelper.DirtyAssetColorHex, null)).ToList(), MapSymbolType.Polygon, "dirty");

            //setup default symbols for Linked assets, Asset's group id = 1,2,3
            MapRendererHelper.ClearRenderer(_linkedAssetsGraphicsOverlay);
            // Linked asset symbols use a 1.4 buffer, so a width of 5 becomes 7. Styles 6, 7 and 8
            // give their colours, with LinkedAssetColorHex as the fallback.
            var defaultLinkedPointAssetStyle = mapStyles.FirstOrDefault(ms => ms.StyleId == 6);
            MapRendererHelper.LoadMapStyles(_linkedAssetsGraphicsOverlay, mapStyles
                    .Select(ms => defaultStyleAssinger(ms, defaultLinkedPointAssetStyle,
                        SymbolHelper.LinkedAssetColorHex, 1.4)).ToList(), MapSymbolType.Point,
                1.ToString());

            var defaultLinkedLineAssetStyle = mapStyles.FirstOrDefault(ms => ms.StyleId == 7);
            MapRendererHelper.LoadMapStyles(_linkedAssetsGraphicsOverlay, mapStyles
                .Select(ms => defaultStyleAssinger(ms, defaultLinkedLineAssetStyle,
                    SymbolHelper.LinkedAssetColorHex, 1.4)).ToList(), MapSymbolType.Line,
                2.ToString());

            var defaultLinkedPolygonAssetStyle = mapStyles.FirstOrDefault(ms => ms.StyleId == 8);
            MapRendererHelper.LoadMapStyles(_linkedAssetsGraphicsOverlay, mapStyles
                .Select(ms => defaultStyleAssinger(ms, defaultLinkedPolygonAssetStyle,
                    SymbolHelper.LinkedAssetColorHex, 1.4)).ToList(), MapSymbolType.Polygon,
                3.ToString());
        }

        public void HighlightAsset(string assetKey, string assetLayer)
        {
            // for linking assets, do not selection any graphics
            if (IsLinkingAssets)
                return;

            // The arguments serve only as the emptiness check. The search below matches on the
            // AssetLayer and AssetKey properties, and every caller here passes those same
            // properties.
            if (string.IsNullOrEmpty(assetKey))
                return;
            if (string.IsNullOrEmpty(assetLayer))
                return;

            // Existing selections are cleared first, so at most one asset graphic ends up
            // selected. The point overlay is searched before the line and polygon overlays, and
            // the first match wins.
            ClearAllLayerSelection();

            Graphic _graphic =
                _assetPointOverlay.Graphics.FirstOrDefault(g =>
                    GraphicHelper.SameAsAssetLayerAndKey(g, AssetLayer, AssetKey, PrisaRaModeIsEnabled));
            _graphic = _graphic ?? _assetLineOverlay.Graphics.FirstOrDefault(g =>
                GraphicHelper.SameAsAssetLayerAndKey(g, AssetLayer, AssetKey, PrisaRaModeIsEnabled));
            _graphic = _graphic ?? _assetPolygonOverlay.Graphics.FirstOrDefault(g =>
                GraphicHelper.SameAsAssetLayerAndKey(g, AssetLayer, AssetKey, PrisaRaModeIsEnabled));
            if (_graphic != null)
                _graphic.IsSelected = true;
        }

        public async Task ReloadAssetGraphicsOverlaysAsync()
        {
            // The loading window is the visible box buffered by its own width on every side: a
            // view 1000 wide and 600 tall yields a window about 3000 by 2600. NavigationCompleted
            // fetches again only once the view leaves this window or the scale changes.
            var currentViewpoint = MapHelper.GetCurrentBoundingBox(MapView);
            if (currentViewpoint == null)
                return;

            // Set current loading window 
            CurrentLoadingWindow = GeometryEngine.Buffer(currentViewpoint, currentViewpoint.Width).Extent;
            var currentZoomLevel = MapHelper.CurrentZoomLevel(MapView);


            // Only asset classes of selected map groups whose zoom range includes the current
            // level are fetched. Both limits are inclusive, so a class with MinZoomLevel 12 and
            // MaxZoomLevel 18 loads at 12 and at 18.
            var relatedAssetClasses = MapGroups.Where(x => _selectedMapGroups.Contains(x.MapGroupId))
                .SelectMany(x => x.AssetClasses)
                .Where(x => x.MaxZoomLevel >= currentZoomLevel && x.MinZoomLevel <= currentZoomLevel)
                .Select(x => x.AssetClassId).ToList();

            var wExtent = CurrentLoadingWindow;

            // The data service is queried with Web Mercator coordinates, so a WGS84 window is
            // projected first.
            if (CurrentLoadingWindow.SpatialReference.Equals(SpatialReferences.Wgs84))
            {
                wExtent = GeometryEngine.Project(CurrentLoadingWindow, SpatialReferences.WebMercator) as Envelope;
            }

            //while scrolling on map
            var graphics = await _gisDataService.GetAssetGraphicsByExtent(wExtent.XMin, wExtent.XMax, wExtent.YMin,
                wExtent.YMax, relatedAssetClasses, CanInspect);


            // Multipoints go to the point overlay. Geometry types other than point, multipoint,
            // polyline and polygon are not drawn.
            var points = graphics.Where(x => x.Geometry.GeometryType == GeometryType.Point || x.Geometry.GeometryType == GeometryType.Multipoint);
            var lines = graphics.Where(x => x.Geometry.GeometryType == GeometryType.Polyline);
            var polygons = graphics.Where(x => x.Geometry.GeometryType == GeometryType.Polygon);


            // Each overlay is cleared and refilled, so graphics outside the new window disappear.
            _assetPolygonOverlay.Graphics.Clear();
            _assetPolygonOverlay.Graphics.AddRange(polygons);

            _assetLineOverlay.Graphics.Clear();
            _assetLineOverlay.Graphics.AddRange(lines);

            _assetPointOverlay.Graphics.Clear();
            _assetPointOverlay.Graphics.AddRange(points);

            // The refreshed graphics are new objects with no selection, so the current asset is
            // selected again.
            HighlightAsset(AssetKey, AssetLayer);
            // This must stay after the AddRange calls: points, lines and polygons are deferred
            // queries over this list and would be empty if it were cleared first.
            graphics.Clear();

        }

        private void ResetOverlays()
        {
            // Overlays added later draw above earlier ones, so depots and the route sit at the
            // bottom and linked assets on top. The asset overlays and the linked overlay use
            // static rendering.
            MapView.GraphicsOverlays.Clear();
            _depotGraphicsOverlay = MapOverlayHelper.GetOverlay(MapOverlays.Depots);
            MapView.GraphicsOverlays.Add(_depotGraphicsOverlay);

            _routeGraphicsOverlay = MapOverlayHelper.GetOverlay(MapOverlays.Routes);
            MapView.GraphicsOverlays.Add(_routeGraphicsOverlay);

            _assetPolygonOverlay = MapOverlayHelper.GetOverlay(MapOverlays.PolygonAssets, mode: GraphicsRenderingMode.Static);
            MapView.GraphicsOverlays.Add(_assetPolygonOverlay);

            _assetLineOverlay = MapOverlayHelper.GetOverlay(MapOverlays.LineAssets, mode: GraphicsRenderingMode.Static);
            MapView.GraphicsOverlays.Add(_assetLineOverlay);

            _assetPointOverlay = MapOverlayHelper.GetOverlay(MapOverlays.PointAssets, mode: GraphicsRenderingMode.Static);
            MapView.GraphicsOverlays.Add(_assetPointOverlay);

            _snailTrailsOverlay = MapOverlayHelper.GetOverlay(MapOverlays.SnailTrails);
            MapView.GraphicsOverlays.Add(_snailTrailsOverlay);

            _currentSnailTrailOverlay = MapOverlayHelper.GetOverlay(MapOverlays.TrackingSnailTrails);
            MapView.GraphicsOverlays.Add(_currentSnailTrailOverlay);

            _defectGraphicsOverlay = MapOverlayHelper.GetOverlay(MapOverlays.Defects);
            MapView.GraphicsOverlays.Add(_defectGraphicsOverlay);

            _jobListGraphicsOverlay = MapOverlayHelper.GetOverlay(MapOverlays.Jobs);
            MapView.GraphicsOverlays.Add(_jobListGraphicsOverlay);

            _jobEditGraphicsOverlay = MapOverlayHelper.GetOverlay(MapOverlays.JobEdit);
            MapView.GraphicsOverlays.Add(_jobEditGraphicsOverlay);

            _linkedAssetsGraphicsOverlay = MapOverlayHelper.GetOverlay(MapOverlays.LinkedAssets, mode: GraphicsRenderingMode.Static);
            MapView.GraphicsOverlays.Add(_linkedAssetsGraphicsOverlay);
        }

        private void InitialCallout()
        {
            // The button icon is read from an embedded resource; UWP gets a white pencil and the
            // other platforms a black one.
            var iconPath = "DalvaNex.Client.Resources.pencil-black.png";
            if (Device.RuntimePlatform == Device.UWP)
            {
                iconPath = "DalvaNex.Client.Resources.pencil-white.png";
            }

            using (Stream resourceStream = GetType().GetTypeInfo().Assembly.GetManifestResourceStream(iconPath))
            {
                var stream = resourceStream.AsBytes();

                _jobCalloutImage = new RuntimeImage(stream);
                _callout.ButtonImage = _jobCalloutImage;
            }

            // The button opens the job edit page for the graphic in the callout tag. It uses that
            // graphic's Id and JobTypeId attributes, which must be boxed ints.
            _callout.OnButtonClick += async e =>
            {
                var graphic = e as Graphic;
                var jobId = (int)graphic.Attributes["Id"];
                var jobTypeId = (int)graphic.Attributes["JobTypeId"];
                JobEditDetails initData = new JobEditDetails() {JobTypeId = jobTypeId, JobId = jobId};
                await SafePushPageModel<JobEditPageModel>(initData);
            };
            // The leader offset is negative on iOS and positive elsewhere; the job callout uses 24
            // and the depot callout 12.
            _callout.LeaderOffsetY = Device.RuntimePlatform == Device.iOS ? -24 : 24;
        }

        private async Task SafePushPageModel<T>(object data) where T : FreshBasePageModel
        {
            try
            {
                // Requests that arrive while a push is in progress are dropped. The flag is
                // released 500 ms after the push completes or fails, so a quick double tap opens
                // only one page.
                if (isPushingPageModel == false)
                {
                    isPushingPageModel = true;
                    await PageModelCoreMethods.PushPageModel<T>(data, true, true);
                }
            }
            catch (Exception e)
            {
                _logService.LogException(e);
            }
            finally
            {
                await Task.Delay(500);
                isPushingPageModel = false;
            }
        }

        private void InitialSketchEditor()
        {
            // The handler is active only in AddDefect mode. It projects the sketched point to
            // WGS84, stores it as the defect location (latitude from Y, longitude from X), redraws
            // it, and lets the page react through OnDefectSelected.
            MapView.SketchEditor.GeometryChanged += async (sender, e) =>
            {
                if (GeometryEditingMode == MapBaseGeometryEditingMode.AddDefect)
                {
                    if (e.NewGeometry != null && !e.NewGeometry.IsEmpty && e.NewGeometry.GeometryType == GeometryType.Point)
                    {
                        // convert web mercator to wgs84
                        var wgsGeometry = GeometryEngine.Project((MapPoint)e.NewGeometry, SpatialReferences.Wgs84);

                        if (wgsGeometry != null && !wgsGeometry.IsEmpty)
                        {
                            var point = (MapPoint)wgsGeometry;
                            DefectLocation = new Location(point.Y, point.X);

                            ShowLocationOnDefectGraphicsOverlay(DefectLocation);

                            if (OnDefectSelected != null)
                            {
                                await OnDefectSelected();
                            }
                        }
                    }

                    // The first geometry change ends defect placement whether or not it produced a
                    // usable point, so each AddDefect call takes exactly one tap.
                    GeometryEditingMode = MapBaseGeometryEditingMode.None;
                    MapView.SketchEditor.Stop();
                }
            };
        }

        private async void MapViewGeoViewTappedHandler(object sender, GeoViewInputEventArgs e)
        {
            // Any tap closes an open callout. Taps are ignored while a geometry is being sketched
            // or the GIS side bar is open.
            DismissCallout();
            if (GeometryEditingMode != MapBaseGeometryEditingMode.None)
            {
                return;
            }

            if (IsShowingGisSideBar)
            {
                return;
            }

            // On the job list map, the job or depot graphic picked by MapHelper.FindNearestGraphic
            // within TapTolerance gets the callout that matches the overlay it belongs to.
            if (this.MapBaseMode == MapBaseMode.JobList)
            {
                // JobList map: can tap and view callout on job
                var overlays = new List<Graphic>();
                overlays.AddRange(_jobListGraphicsOverlay.Graphics);
                overlays.AddRange(_depotGraphicsOverlay.Graphics);
                if (e.Location != null)
                {
                    var graphic = MapHelper.FindNearestGraphic(overlays, e.Location, MapView, TapTolerance);
                    if (graphic != null)
                    {
                        if (graphic.GraphicsOverlay.Id.SameAs(_jobListGraphicsOverlay.Id))
                        {
                            ShowJobCalloutCalloutOver(graphic);
                        }
                        else if (graphic.GraphicsOverlay.Id.SameAs(_depotGraphicsOverlay.Id))
                        {
                            ShowDepotCalloutCalloutOver(graphic);
                        }
                    }
                }
            }

            // In every mode the tap then goes on to asset selection. Selection is single when the
            // system setting asks for it or an inspection is running.
            await SelectAssetAsync(e, _isSingleSelectionMode || IsInspecting);
        }

        public async Task SelectAssetAsync(GeoViewInputEventArgs e, bool isSingleSelectionMode)
        {
            const int tolerance = TapTolerance;
            const bool returnPopupsOnly = false;

            var screenPoint = e.Position;
            var tapLocation = e.Location;

            if (MapView == null || e == null || e.Position == null || e.Location == null)
                return;

            // Identify runs on every graphics overlay. Only results from the three asset overlays
            // are kept, and within them only graphics whose asset class is currently selected.
            var identifyLayerResults =
                await MapView.IdentifyGraphicsOverlaysAsync(screenPoint, tolerance, returnPopupsOnly);

            if (identifyLayerResults == null)
                return;

            // limit the selection to {tolerance}pixels from the tapped location
            List<Graphic> graphics = identifyLayerResults
                .Where(x =>
                    x.GraphicsOverlay.Id.SameAs(_assetPointOverlay.Id) || x.GraphicsOverlay.Id.SameAs(_assetLineOverlay.Id) ||
                            x.GraphicsOverlay.Id.SameAs(_assetPolygonOverlay.Id))
                .SelectMany(x => x.Graphics
                    .Where(g => _selectedAssetClasses.Contains(GraphicHelper.GetAssetClassId(g)))).ToList();


            ClearAllLayerSelection();

            // Three outcomes follow: no hit clears the selection, one hit or single mode selects a
            // graphic, and several hits in multi mode open a list. For example, three hits in
            // multi mode open a list of three rows with no graphic selected yet.
            var count = graphics.Count();
            if (count == 0)
            {
                ClearAssetSelection();
                InspectionMode = string.Empty;
                ClearInspectionPanel();
                await CloseMapSearchPanel();

                // select first asset, if asset is seleted
                if (Assets?.Count > 0)
                {
                    // When linked assets exist, the first one becomes the selection again, so the
                    // job keeps a current asset after a tap on empty map.
                    SetAssetSelection(Assets[0]);
                }

                OnJobAssetChanged?.Invoke();
                await JobDataChanged();
            }
            else if (isSingleSelectionMode || count == 1)
            {
                // The search panel is closed before the new selection is made. If no nearest
                // graphic is found, nothing else happens.
                await CloseMapSearchPanel();

                //find nearest graphics to onscreen location
                var graphic = MapHelper.FindNearestGraphic(graphics, tapLocation, MapView, tolerance);

                if (graphic != null)
                {
                    // if it is in inspect mode, call inspect using the graphic
                    if (IsInspecting)
                    {
                        // The inspection panel is reloaded for the tapped asset, and the
                        // inspection mode resets to empty.
                        graphic.IsSelected = true;
                        SetAssetSelection(graphic);
                        await UpdateInspectionPanel();
                        InspectionMode = string.Empty;

                        OnJobAssetChanged?.Invoke();
                        await JobDataChanged();
                    }
                    //user is linking asset, 
                    else if (IsLinkingAssets)
                    {
                        // In linking mode the tap toggles the asset in Assets. The selection then
                        // returns to the first linked asset, and the list shows every hit with its
                        // linked state.
                        LinkAsset(graphic);

                        SetSubFieldsForLinkedAsset(graphic);

                        ShowAssetSelectionList(graphics);

                        OnJobAssetChanged?.Invoke();
                        await JobDataChanged();
                    }
                    else
                    {
                        // A plain tap selects the graphic and lists every hit, which here is
                        // usually one row.
                        graphic.IsSelected = true;
                        SetAssetSelection(graphic);
                        ShowAssetSelectionList(graphics);

                        // Business rules run only when the job has an empty, non-null asset list.
                        if (Assets?.Count == 0 && OnFireBusinessRules != null)
                        {
                            await OnFireBusinessRules();
                        }
                    }
                }
            }
            else
            {
                // Several hits in multi mode only open the list; nothing is selected until a row
                // is picked in MapSearchPanelSelectedHandler.
                ShowAssetSelectionList(graphics);
            }
        }

        private async Task MapSearchPanelSelectedHandler(object obj)
        {
            // Acts only on a ListPickerItem whose Tag holds a Graphic, as GetListPickerItem builds
            // them; anything else is ignored.
            if (obj is ListPickerItem item)
            {
                if (item.Tag is Graphic graphic)
                {
                    ClearAllLayerSelection();

                    // Inspecting and linking behave as they do for a tap. In the plain case, the
                    // row's tick decides whether the asset is selected or the selection is
                    // cleared.
                    if (IsInspecting)
                    {
                        graphic.IsSelected = true;
                        SetAssetSelection(graphic);

                        await CloseMapSearchPanel();

                        InspectionMode = string.Empty;

                        OnJobAssetChanged?.Invoke();
                        await JobDataChanged();
                    }
                    else if (IsLinkingAssets)
                    {
                        LinkAsset(graphic);

                        SetSubFieldsForLinkedAsset(graphic);

                        OnJobAssetChanged?.Invoke();
                        await JobDataChanged();
                    }
                    else
                    {
                        graphic.IsSelected = item.IsSelected;

                        if (item.IsSelected)
                            SetAssetSelection(graphic);
                        else
                        {
                            ClearAssetSelection();
                        }

                        if (Assets?.Count == 0 && OnFireBusinessRules != null)
                        {
                            await OnFireBusinessRules();
                        }
                    }
                    // After a ticked row, the map moves to the asset. Graphics from a keyword
                    // search need not be the ones drawn in the overlays, so HighlightAsset selects
                    // the drawn copy by layer and key.
                    if (item.IsSelected)
                    {
                        if (graphic?.Geometry != null)
                        {
                            HighlightAsset(AssetKey, AssetLayer);
                            var wgsGeometry =GeometryEngine.Project(graphic.Geometry, SpatialReferences.Wgs84);

                            if (wgsGeometry?.Extent?.GetCenter() != null)
                            {
                                // Points and multipoints are centred at the scale of their class's
                                // MaxZoomLevel, or at zoom level 15 when the class is unknown.
                                // Lines and polygons are fitted to their geometry.
                                if (wgsGeometry is MapPoint || wgsGeometry is Multipoint)
                                {
                                    var assetClassId = GraphicHelper.GetAssetClassId(graphic);
                                    var assetClass = MapGroups.SelectMany(g => g.AssetClasses).Where(ac => ac.AssetClassId == assetClassId).FirstOrDefault();
                                    if (assetClass != null)
                                    {
                                        await MapView.SetViewpointCenterAsync(wgsGeometry.Extent.GetCenter(), MapHelper.ScaleByZoomLevel(assetClass.MaxZoomLevel));
                                    }
                                    else
                                    {
                                        await MapView.SetViewpointCenterAsync(wgsGeometry.Extent.GetCenter(), MapHelper.ScaleByZoomLevel(15));
                                    }
                                }
                                else
                                {
                                    await MapView.SetViewpointGeometryAsync(wgsGeometry);
                                }
                            }
                        }
                    }
                }
            }
        }

        private ListPickerItem GetListPickerItem(Graphic graphic)
        {
            // The asset class is looked up across all map groups. When none matches, the class
            // value is empty and the iOS padding below is zero.
            var assetClassId = GraphicHelper.GetAssetClassId(graphic);
            var jobAsset = GraphicHelper.GetJobAsset(graphic, PrisaRaModeIsEnabled);
            var assetClass = MapGroups.SelectMany(x => x.AssetClasses.Where(a => a.AssetClassId == assetClassId))
                .FirstOrDefault();
            bool isSelected = graphic.IsSelected;

            // In linking mode the tick shows whether the asset is already in Assets, not whether
            // its graphic is selected.
            if (IsLinkingAssets)
            {
                isSelected = Assets?.Where(x => x.SameAs(jobAsset.AssetLayer, jobAsset.AssetKey))
                                 .FirstOrDefault() != null;
            }

            var assetClassValue = assetClass?.AssetClassValue ?? string.Empty;
            var address = GraphicHelper.GetAddress(graphic);

            // On iOS the loading text is padded to one line per info field: with
            // NumberOfInfoFields 3 it is "Loading.." followed by two line breaks. Outside PrisaRa
            // mode, the row shows the graphic's address instead.
            var statusMsg = Device.RuntimePlatform == Device.iOS
                ? string.Concat("Loading..",
                    string.Concat(Enumerable.Repeat(Environment.NewLine,
                        assetClass == null || assetClass.NumberOfInfoFields - 1 < 0 ? 0 : assetClass.NumberOfInfoFields - 1)))
                : "Loading..";

            // The key joins the class id and the asset key with an underscore, so class 42 with
            // key A1 gives "42_A1".
            var listPickItem = new ListPickerItem()
            {
                Key = $"{assetClassId}_{jobAsset.AssetKey}",
                Description1 = jobAsset.AssetKey + " " + assetClassValue,
                Description2 = PrisaRaModeIsEnabled ? statusMsg : address ?? string.Empty,
                Tag = graphic,
                IsSelected = isSelected
            };

            // In PrisaRa mode the placeholder gives way to the asset's info fields once they are read.
            if (PrisaRaModeIsEnabled)
            {
                Device.BeginInvokeOnMainThread(async () => listPickItem.Description2 = await _prisaRaMetadataService.GetAssetPopupDetail(
                    jobAsset.AssetKey, assetClassId, assetClass?.AssetClassGroupId ?? 0, true, true));
            }
            return listPickItem;
        }

        private void ShowAssetSelectionList(IEnumerable<Graphic> graphics)
        {
            //Show pickerlist            
            var items = new List<ListPickerItem>();
            // Rows are built in the order of the given graphics.
            foreach (var graphic in graphics)
            {
                var item = GetListPickerItem(graphic);
                items.Add(item);
            }

            // Opening a result list always starts with an empty search box.
            SearchText = string.Empty;

            if (IsShowingSearchPanel == false)
                IsShowingSearchPanel = true;

            // A new collection instance is assigned, because the setter ignores an equal reference
            // and would not notify.
            SearchAssets = new ObservableCollection<ListPickerItem>(items);
        }

        public ObservableCollection<ListPickerItem> SearchAssets
        {
            get => _searchAssets;
            set
            {
                if (Equals(SearchAssets, value))
                    return;
                _searchAssets = value;
                OnPropertyChanged("SearchAssets");
            }
        }

        public void SetSubFieldsForLinkedAsset(Graphic asset)
        {
            //set current asset to the first asset. Assets is null or has no assets
            //means current asset is not a linked asset but the main asset
            var firstAsset = Assets?.FirstOrDefault();

            if (firstAsset != null)
            {
                SetAssetSelection(firstAsset);

                // The job location moves only when there is a linked asset, and only to a graphic
                // that has a geometry.
                if (asset != null && asset.Geometry != null)
                    JobLocation = MapHelper.GetLocation(asset.Geometry);
            }
        }

        public void ClearAllLayerSelection()
        {
            // Only the three asset overlays are cleared; linked asset and job graphics keep their
            // selection.
            _assetPointOverlay.ClearSelection();
            _assetLineOverlay.ClearSelection();
            _assetPolygonOverlay.ClearSelection();
        }

        private void ClearAssetSelection()
        {
            // Empty strings, not null, mark that nothing is selected; HighlightAsset returns early
            // on either value.
            AssetKey = string.Empty;
            AssetLayer = string.Empty;
            ComponentId = string.Empty;
            ClearAllLayerSelection();
        }

        private void SetAssetSelection(Graphic graphic)
        {
            // GraphicHelper reads the job asset from the graphic's attributes, in a form that
            // depends on PrisaRa mode.
            var jobAsset = GraphicHelper.GetJobAsset(graphic, PrisaRaModeIsEnabled);
            SetAssetSelection(jobAsset);
        }

        private void SetAssetSelection(JobAssetView jobAsset)
        {
            AssetLayer = jobAsset.AssetLayer;
            AssetKey = jobAsset.AssetKey;
            ComponentId = jobAsset.ComponentId;
        }

        internal JobAssetView GetSelectedAsset()
        {
            // Always returns a new view built from the three selection properties, even when they
            // are empty.
            var jobAsset = new JobAssetView(AssetLayer, AssetKey, ComponentId);
            return jobAsset;
        }

        public async Task ReloadLinkedAssetsGraphicsOverlayAsync()
        {
            // Replaces the linked asset overlay with graphics fetched for the whole Assets list.
            // MoveMapAsync calls this on every view change it applies.
            var graphics = await _gisDataService.GetAssetGraphicsByJobAssets(Assets, PrisaRaModeIsEnabled, true);

            _linkedAssetsGraphicsOverlay.Graphics.Clear();
            _linkedAssetsGraphicsOverlay.Graphics.AddRange(graphics);
        }

        private void LinkAsset(Graphic graphic, bool autoRemoveSelected = true)
        {
            // Linking is not possible on the job list map, and graphics that carry no job asset
            // are ignored.
            if (this.MapBaseMode == MapBaseMode.JobList)
                return;

            var jobAsset = GraphicHelper.GetJobAsset(graphic, PrisaRaModeIsEnabled);

            if (jobAsset.IsNullOrEmpty())
                return;

            // With autoRemoveSelected false, as in LinkAssetsTapped, an asset that is already
            // linked stays linked instead of being toggled off.
            SetCurrentAsset(jobAsset, graphic, autoRemoveSelected);

        }

        private void UnlinkAsset(Graphic graphic)
        {
            if (Assets == null)
                return;

            if (graphic == null)
                return;

            if (this.MapBaseMode == MapBaseMode.JobList)
                return;

            var jobAsset = GraphicHelper.GetJobAsset(graphic, PrisaRaModeIsEnabled);
            if (jobAsset.IsNullOrEmpty())
                return;

            //remove JobAsset from Assets list and linkded asset graphics overlay
            foreach (var asset in Assets)
            {
                if (asset.SameAs(jobAsset.AssetLayer, jobAsset.AssetKey))
                {
                    Assets.Remove(asset);

                    RemoveAssetToLinkedAssetsGraphicsOverlay(graphic);

                    return;
                }
            }
        }

        private void AddAssetToLinkedAssetsGraphicsOverlay(Graphic graphic)
        {
            //new up a dict to copy over the symbol attributes
            var attributes = new Dictionary<string, object>();
            // Attributes are copied into a new dictionary so that rewriting Symbol below leaves
            // the source graphic unchanged.
            foreach (var dictionary in graphic.Attributes)
            {
                if (!attributes.ContainsKey(dictionary.Key))
                    attributes.Add(dictionary.Key, dictionary.Value);
            }

            // Symbol and MapSymbolType must exist, and MapSymbolType must hold an int, or these
            // reads throw. A MapSymbolType of 2 with Symbol 7 is stored as "2|7".
            var symbol = attributes["Symbol"];
            var mapSymbolType = (int)attributes["MapSymbolType"];
            //store symbol as "{MapSymbolType}|{Symbol}"
            attributes["Symbol"] = $"{mapSymbolType}|{symbol}";

            if (graphic != null)
            {
                var linkedGraphic = new Graphic(graphic.Geometry, attributes);

                // An asset whose id is already in the overlay is not added a second time.
                if (!_linkedAssetsGraphicsOverlay.Graphics.Any(g =>
                    GraphicHelper.GetAssetId(g).SameAs(GraphicHelper.GetAssetId(linkedGraphic))))
                {
                    _linkedAssetsGraphicsOverlay.Graphics.Add(linkedGraphic);
                }
            }
        }

        private void RemoveAssetToLinkedAssetsGraphicsOverlay(Graphic graphic)
        {
            if (graphic != null)
            {
                JobAssetView jobAsset = GraphicHelper.GetJobAsset(graphic, PrisaRaModeIsEnabled);
                // Only the first graphic that matches the asset's layer and key is removed.
                var _graphic = _linkedAssetsGraphicsOverlay.Graphics.FirstOrDefault(g =>
                    GraphicHelper.SameAsAssetLayerAndKey(g, jobAsset.AssetLayer, jobAsset.AssetKey, PrisaRaModeIsEnabled));

                if (_graphic != null)
                {
                    _linkedAssetsGraphicsOverlay.Graphics.Remove(_graphic);
                }
            }
        }

        //Synch current linked asset graphic and selected current asset to Assets collection
        public void SetCurrentAsset(JobAssetView asset, Graphic graphic, bool autoRemoveSelected = true
            , bool clearExistsAssets = false, bool ignoreLinkingStatus = false)
        {
            // Assets is created when missing, so callers can rely on it afterwards.
            // clearExistsAssets empties both the list and the linked overlay before any toggle.
            if (Assets == null)
            {
                Assets = new List<JobAssetView>();
            }

            if (clearExistsAssets)
            {
                Assets.Clear();
                _linkedAssetsGraphicsOverlay.Graphics.Clear();
            }

            // The toggle happens only while linking or when the caller passes ignoreLinkingStatus.
            // An asset already in the list is removed if autoRemoveSelected is true and otherwise
            // left alone; an asset not in the list is added. Membership uses JobAssetView's own
            // equality.
            if (IsLinkingAssets || ignoreLinkingStatus)
            {
                if (Assets.Contains(asset))
                {
                    if (autoRemoveSelected)
                    {
                        Assets.Remove(asset);
                        RemoveAssetToLinkedAssetsGraphicsOverlay(graphic);
                    }
                }
                else
                {
                    Assets.Add(asset);
                    AddAssetToLinkedAssetsGraphicsOverlay(graphic);
                }
            }
        }

        public void ShowJobCalloutCalloutOver(Graphic graphic)
        {
            // The job offset and the pencil button are restored every time, because the depot
            // callout changes both on the shared definition.
            _callout.LeaderOffsetY = Device.RuntimePlatform == Device.iOS ? -24 : 24;
            _callout.ButtonImage = _jobCalloutImage;
            if (graphic != null && _callout != null)
            {
                string description = string.Empty;
                // The callout title is the graphic's JobAddress attribute and the detail is its
                // JobDescription. The callout is anchored at the centre of the graphic's extent.
                description = GraphicHelper.GetAttribute(graphic, "JobAddress");

                string snippet = string.Empty;
                if (graphic.Attributes.ContainsKey("JobDescription"))
                {
                    snippet = graphic.Attributes["JobDescription"]?.ToString();
                }

                _callout.Tag = graphic;
                _callout.Text = description;
                _callout.DetailText = snippet;

                MapView.ShowCalloutAt(graphic.Geometry.Extent.GetCenter(), _callout);
            }
        }

        public void ShowDepotCalloutCalloutOver(Graphic graphic)
        {
            // Depot callouts use the smaller offset and no button image. The title is the Address
            // attribute and the detail is the CrewName.
            _callout.LeaderOffsetY = Device.RuntimePlatform == Device.iOS ? -12 : 12;
            _callout.ButtonImage = null;

            if (graphic != null && _callout != null)
            {
                string description = string.Empty;
                if (graphic.Attributes.ContainsKey("Address"))
                {
                    description = graphic.Attributes["Address"]?.ToString();
                }

                string snippet = string.Empty;
                if (graphic.Attributes.ContainsKey("CrewName"))
                {
                    snippet = graphic.Attributes["CrewName"]?.ToString();
                }

                _callout.Tag = graphic;
                _callout.Text = description;
                _callout.DetailText = snippet;

                MapView.ShowCalloutAt(graphic.Geometry.Extent.GetCenter(), _callout);
            }
        }

        public void DismissCallout()
        {
            // Dismisses only when a callout is visible, so it can be called on every tap.
            if (_callout != null && MapView.IsCalloutVisible)
            {
                MapView.DismissCallout();
            }
        }

        private Basemap GetBasemap(bool? hasNetworkConnection = null)
        {
            Basemap basemap = null;
            // check if geopackages exists
            var aerialGpkgExists = _gisDataService.AerialPackageExists;
            var osmGpkgExists = _gisDataService.OsmPackageExists;
            // When the caller gives no network state, the current connectivity decides; SwitchMode
            // and the connectivity handler pass the state explicitly.
            if (hasNetworkConnection == null)
                hasNetworkConnection = _connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet;

            // The local tiled layer is used when either geopackage exists or there is no internet.
            // Only the online branch consults IsAerialBasemapToggled.
            if (aerialGpkgExists || osmGpkgExists || hasNetworkConnection.Value == false)
            {
                var tileInfo = MapHelper.GetAerialTileInfo();

                var fallbackLocation = MapHelper.ToMapPoint(FallbackLocation, SpatialReferences.Wgs84, SpatialReferences.WebMercator);
                if (MapView.Map != null && MapView.Map.InitialViewpoint != null)
                {
                    fallbackLocation = MapView.Map.InitialViewpoint.TargetGeometry.Extent.GetCenter();
                }

                // The tile extent is a square 100,000,000 map units on a side, centred on the
                // map's initial viewpoint centre, or on FallbackLocation when the map has none.
                var extent = new Envelope(fallbackLocation, 100000000.000, 100000000.000);

                basemap = new Basemap(new AerialImageTiledLayer(tileInfo, extent, _gisDataService));
            }
            else
            {
                // Online, a configured WMS URL and layer name take precedence. If either is empty,
                // a Bing Maps layer in road or aerial style is used, upsampling tiles that have no
                // data.
                var wmsLayerName = IsAerialBasemapToggled ? _baseMapAerialName : _baseMapName;
                if (_baseMapUrl.IsEmpty() || wmsLayerName.IsEmpty())
                {
                    var style = IsAerialBasemapToggled ? BingMapsLayerStyle.Aerial : BingMapsLayerStyle.Road;
                    basemap = new Basemap(new BingMapsLayer(_settingsService.BingMapKey, style)
                    {
                        NoDataTileBehavior = NoDataTileBehavior.UpSample
                    });
                }
                else
                {
                    var wmsLayer = new WmsLayer(new Uri(_baseMapUrl),
                        new List<string>() {wmsLayerName});
                    basemap = new Basemap(wmsLayer);

                    // The WMS layer load starts on the main thread without being awaited, so the
                    // method returns the basemap at once and load errors are only logged.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        try
                        {
                            ArcGISRuntimeEnvironment.Initialize();
                            await wmsLayer.LoadAsync();
                        }
                        catch (Exception e)
                        {
                            _logService.LogException(e);
                        }
                    });
                }
            }

            return basemap;
        }

        public async Task SwitchAerialBasemap(bool isAerialBasemapToggled)
        {
            if (MapView == null || MapView.Map == null)
                return;

            // The toggle is stored in the settings service so that SwitchMode restores it on the
            // next hookup. The basemap is swapped only on a loaded map.
            IsAerialBasemapToggled = isAerialBasemapToggled;
            _settingsService.IsAerialLayerToggled = isAerialBasemapToggled;
            if (MapView.Map.LoadStatus == LoadStatus.Loaded)
            {
                await Device.InvokeOnMainThreadAsync(() =>
                {
                    // The basemap is set to null before the new one is assigned, as in the
                    // connectivity handler, and the minimum scale is then applied to the new
                    // basemap.
                    MapView.Map.Basemap = null;
                    MapView.Map.Basemap = GetBasemap();
                    EnsureMapHasMinScale();
                });
            }
        }

        private async void ZoomIn()
        {
            // Declared async void because the Command calls it without awaiting.
            await MapHelper.ZoomInByOneLevel(MapView);
        }

        private async void ZoomOut()
        {
            await MapHelper.ZoomOutByOneLevel(MapView);
        }

        private async Task ShowRoad()
        {
            await SwitchAerialBasemap(false);
        }

        private async Task ShowAerial()
        {
            await SwitchAerialBasemap(true);
        }

        ///<summary>
        ///enable default map layers to display
        ///update configuration
        ///</summary> 
        private void EnableLayers()
        {
            // In JobEdit, every linked asset turns on its map group and asset class. Entries are
            // only added, never removed, duplicates are skipped, and the result is stored in the
            // settings service.
            if (MapBaseMode == MapBaseMode.JobEdit)
            {
                if (MapGroups == null || Assets == null)
                    return;
                //job asset's group id, type id
                foreach (var group in MapGroups)
                {
                    foreach (var asset in Assets)
                    {
                        // In PrisaRa mode, assets match classes by id. Otherwise they match by
                        // trimmed class value, ignoring surrounding spaces.
                        var assetClass =
                            group.AssetClasses.FirstOrDefault(x => (PrisaRaModeIsEnabled
                                                                       ? x.AssetClassId.ToString().SameAs(asset.AssetLayer)
                                                                       : x.AssetClassValue.Trim().SameAs(asset.AssetLayer
                                                                           ?.Trim())));
                        if (assetClass != null)
                        {
                            if (!_selectedMapGroups.Contains(group.MapGroupId))
                            {
                                _selectedMapGroups.Add(group.MapGroupId);
                            }

                            if (!_selectedAssetClasses.Contains(assetClass.AssetClassId))
                            {
                                _selectedAssetClasses.Add(assetClass.AssetClassId);
                            }
                        }
                    }
                }

                _settingsService.SelectedMapGroups = _selectedMapGroups;
                _settingsService.SelectedAssetClasses = _selectedAssetClasses;
            }

            // In all modes, the enable-all setting then applies when nothing at all is selected.
            EnableLayersByGisEnableAllLayersSetting();
        }

        private void EnableLayersByGisEnableAllLayersSetting()
        {
            // Only when both lists are empty and GisEnableAllLayers is on is every group and class
            // selected. Group 1 with classes 10 and 11 plus group 2 with class 20 give groups [1,
            // 2] and classes [10, 11, 20]. The snail trail group id is not added.
            if (_selectedMapGroups.Count <= 0 && _selectedAssetClasses.Count <= 0 && _gisEnableAllLayers)
            {
                _selectedMapGroups = MapGroups.Select(mg => mg.MapGroupId).ToList();
                _selectedAssetClasses = MapGroups.SelectMany(mg => mg.AssetClasses.Select(ac => ac.AssetClassId))
                    .ToList();
                _settingsService.SelectedMapGroups = _selectedMapGroups;
                _settingsService.SelectedMapGroups = _selectedMapGroups;
                _settingsService.SelectedAssetClasses = _selectedAssetClasses;
            }
        }

        public void RefreshSelectedMapGroupsAndAssetClasses()
        {
            // Replaces the in-memory selections with whatever the settings service holds, for use
            // after another page has changed them.
            _selectedAssetClasses = _settingsService.SelectedAssetClasses;
            _selectedMapGroups = _settingsService.SelectedMapGroups;
        }

        private async Task ShowMapGroups()
        {
            // Groups are reloaded and the enable-all default is applied before the page opens, so
            // the page sees the current selection.
            await ReloadMapGroups();
            EnableLayersByGisEnableAllLayersSetting();

            MapGroupInitData initData = new MapGroupInitData()
            {
                SelectedMapGroups = _selectedMapGroups,
                SelectedAssetClasses = _selectedAssetClasses,
                OnSelect = OnSelect
            };
            initData.MapGroupViews = new List<MapGroupView>();

            // When the feature is enabled, the snail trail entry goes first in the page's list.
            if (SnailTrailLayerIsEnabled)
            {
                MapGroupView fakeMapGroupSnailTrail = new MapGroupView()
                {
                    MapGroupId = FakeMapGroupIdSnailTrail, //fake mapgroupid 
                    MapGroupName = "Snail Trail"
                };
                initData.MapGroupViews.Add(fakeMapGroupSnailTrail);
            }

            initData.MapGroupViews.AddRange(MapGroups);
            await SafePushPageModel<MapGroupPageModel>(initData);
        }

        private async Task OnSelect(IEnumerable<int> selectedMapGroups, IEnumerable<int> selectedAssetClasses)
        {
            // The page's choice replaces both lists and is persisted, and it can change the add
            // button. Assets and snail trails then reload for the new layers.
            _selectedMapGroups = selectedMapGroups.ToList();
            _selectedAssetClasses = selectedAssetClasses.ToList();

            _settingsService.SelectedMapGroups = _selectedMapGroups;
            _settingsService.SelectedAssetClasses = _selectedAssetClasses;

            UpdateAddAssetButtonStatus();

            await ReloadAssetGraphicsOverlaysAsync();
            await ReloadSnailTrailsLayerAsync();
        }

        private async Task ReloadMapGroups()
        {
            MapGroups = await _gisDataService.GetMapGroupViews();
        }


        private async Task TrackUserLocation()
        {
            if (MapView == null)
            {
                return;
            }

            if (CanInspect)
                return;

            // Works as a toggle. A running display is stopped, and tracking is marked on only when
            // StartLocationDisplay reports that it actually started.
            if (IsTrackingUserLocation)
            {
                await StopLocationDisplay();
                IsTrackingUserLocation = false;
            }
            else
            {
                var isStarted = await StartLocationDisplay();
                if (isStarted)
                    IsTrackingUserLocation = true;
            }
        }


        private async Task SearchAsync()
        {
            //toggle search UI
            if (IsSearching)
            {
                // Opening starts from an empty list and empty text. Closing goes through
                // CloseMapSearchPanel, which may keep the panel open on the selected asset.
                await CloseMapSearchPanel();
            }
            else
            {
                SearchAssets.Clear();
                SearchText = string.Empty;
                IsShowingSearchPanel = true;
                IsSearching = true;
            }
        }

        private async Task SearchKeywordAsync()
        {
            // An asset key is tried before an address. ShowAssetSelectionList clears SearchText,
            // so the keyword is read first and put back after.
            var keyword = SearchText;
            // Both searches cover only the selected asset classes, and the address search runs
            // only on an empty key result.
            var graphics = await _gisDataService.GetAssetGraphicsByKeyword(_selectedAssetClasses, keyword,
                AddressSearchMode.AssetKey, PrisaRaModeIsEnabled);
            if (graphics.Count == 0)
            {
                graphics = await _gisDataService.GetAssetGraphicsByKeyword(_selectedAssetClasses, keyword,
                    AddressSearchMode.Address, PrisaRaModeIsEnabled);
            }

            ShowAssetSelectionList(graphics);
            SearchText = keyword;
        }

        private async void LocationDisplay_LocationChangedAsync(object sender, Esri.ArcGISRuntime.Location.Location e)
        {
            // Fixes without a position are skipped.
            var point = e?.Position;
            if (point == null)
                return;

            // Each fix extends the trails being recorded; when both run, the overview trail is
            // the one drawn.
            SnailTrailBuilder shown = null;
            // For example, after Start the first fix gives Count 1 and draws nothing; the second
            // gives Count 2 and the trail appears.
            foreach (var builder in new[] { _miniSnailTrailBuilder, _overviewSnailTrailBuilder })
            {
                if (builder.Started)
                {
                    builder.Add(point);
                    shown = builder;
                }
            }

            // One point is not drawn: reading SnailTrail would widen it into its buffer.
            if (shown == null || shown.Count < 2)
                return;

            // The current trail overlay holds one graphic, which is replaced on the main thread
            // with each new fix.
            await Device.InvokeOnMainThreadAsync(() =>
            {
                _currentSnailTrailOverlay.Graphics.Clear();
                _currentSnailTrailOverlay.Graphics.Add(new Graphic(shown.SnailTrail));
            });
        }

        private async Task SubAssetSelectedHanlder(JobAssetView asset)
        {
            if (!asset.IsNullOrEmpty())
            {
                // The component id comes from the inspection panel's main asset key and from its
                // AssetLayer parsed as a class id, which is 0 when parsing fails. The chosen sub
                // asset then becomes the selection and is highlighted.
                int.TryParse(InspectionPanel?.AssetLayer, out int AssetClassId);
                int compId = await _gisDataService.GetComponentId(InspectionPanel?.AssetKey ?? string.Empty, AssetClassId);
                asset.ComponentId = compId.ToString();

                SetAssetSelection(asset);
                HighlightAsset(AssetKey, AssetLayer);

                InspectionMode = string.Empty;

                OnJobAssetChanged?.Invoke();
                await JobDataChanged();
            }
        }

        private async Task ClearSubAssetHandler()
        {
            // Returns the selection to the inspection panel's main asset with a freshly looked-up
            // component id, and resets the inspection mode.
            InspectionMode = string.Empty;

            var assetKey = InspectionPanel?.AssetKey ?? string.Empty;
            var assetLayer = InspectionPanel?.AssetLayer ?? string.Empty;

            int.TryParse(assetLayer, out int AssetClassId);
            int compId = await _gisDataService.GetComponentId(assetKey, AssetClassId);


            JobAssetView inspectedAsset = new JobAssetView(assetLayer, assetKey, compId.ToString());
            SetAssetSelection(inspectedAsset);
            HighlightAsset(AssetKey, AssetLayer);


            OnJobAssetChanged?.Invoke();
            await JobDataChanged();
        }


        private async Task CloseMapSearchPanel()
        {
            // There are three outcomes. While searching with an asset selected and not inspecting,
            // the list shrinks to the selected asset, fetched again and ticked, and the panel
            // stays open. While searching during an inspection, the panel closes and the
            // inspection panel reloads. In every other case the panel closes and both the list and
            // the search text are emptied.
            if (!string.IsNullOrWhiteSpace(AssetKey) && IsSearching)
            {
                if (!IsInspecting)
                {
                    var jobAsset = GetSelectedAsset();
                    if (jobAsset != null)
                    {
                        var selectedGraphics = await _gisDataService.GetAssetGraphicsByJobAssets(new List<JobAssetView>() { jobAsset }, PrisaRaModeIsEnabled);
                        var graphic = selectedGraphics?.FirstOrDefault();
                        if (graphic != null)
                        {
                            graphic.IsSelected = true;
                            var item = GetListPickerItem(graphic);
                            SearchAssets = new ObservableCollection<ListPickerItem>() { item };
                        }
                        IsSearching = false;
                        IsShowingSearchPanel = true;
                    }
                }
                else
                {
                    IsSearching = false;
                    IsShowingSearchPanel = false;

                    await UpdateInspectionPanel();
                }

            }
            else
            {
                IsSearching = false;
                IsShowingSearchPanel = false;
                SearchAssets = new ObservableCollection<ListPickerItem>();
                SearchText = string.Empty;
            }
        }

        private void AddDefect()
        {
            if (MapView == null)
            {
                return;
            }

            // The mode is set before the sketch starts, so the geometry handler in
            // InitialSketchEditor already sees AddDefect on the first point. The returned task is
            // not awaited.
            GeometryEditingMode = MapBaseGeometryEditingMode.AddDefect;
            var sketchConfiguration = new SketchEditConfiguration();
            MapView.SketchEditor.StartAsync(SketchCreationMode.Point, sketchConfiguration);
        }

        private async Task RemoveDefectAsync()
        {
            // Nothing happens without a valid defect location; otherwise the user must confirm in
            // a dialog first.
            if (!DefectLocation.IsValid())
                return;

            var result = await _dialogService.DisplayAlert("Warning", "RemoveDefectWarning", "OK", "Cancel");

            if (result)
            {
                // A NaN location marks the defect as removed. The page is told before the overlay
                // is cleared.
                DefectLocation = new Location(double.NaN, double.NaN);
                await JobDataChanged();
                //Clear defect graphics
                _defectGraphicsOverlay.Graphics.Clear();
            }
        }

        private void EditAssets()
        {
        }

        private async Task ShowAssetAttributesAsync()
        {
            // The selected asset graphics are used first; with none selected, every linked asset
            // graphic is tried instead. A page opens only when exactly one graphic remains, so no
            // selection with two linked assets gives two graphics and nothing happens.
            List<Graphic> graphics = new List<Graphic>();
            graphics.AddRange(_assetPointOverlay.SelectedGraphics);
            graphics.AddRange(_assetLineOverlay.SelectedGraphics);
            graphics.AddRange(_assetPolygonOverlay.SelectedGraphics);
            if (graphics.Count == 0)
            {
                graphics.AddRange(_linkedAssetsGraphicsOverlay.Graphics);
            }
            if (graphics.Count == 0)
            {
                await _dialogService.DisplayAlert("Warning", "NoAssetSelected", "OK");
            }
            else if (graphics.Count == 1)
            {
                var graphic = graphics.FirstOrDefault();
                if (graphic != null)
                {
                    // AssetClassId must be a boxed int in the attributes, or the cast throws.
                    var assetClassId = (int)graphic.Attributes["AssetClassId"];
                    var assetId = graphic.Attributes["AssetId"]?.ToString();
                    var assetClass = MapGroups.SelectMany(x => x.AssetClasses.Where(a => a.AssetClassId == assetClassId))
                        .FirstOrDefault();

                    var asset = await _prisaRaMetadataService.GetAssetAttribute(assetId, assetClassId);
                    if (asset != null)
                    {
                        // Attributes are read-only on the job list map or when CanEditAsset is
                        // false. The page opens only when the metadata service returns the asset.
                        AssetAttributesPageModelInitData initData = new AssetAttributesPageModelInitData()
                        {
                            AssetClassId = assetClassId,
                            AssetId = assetId,
                            Asset = asset,
                            IsReadOnly = MapBaseMode == MapBaseMode.JobList || !CanEditAsset,
                            IdAttributeKey = assetClass?.IdAttributeKey
                        };

                        await SafePushPageModel<AssetAttributesPageModel>(initData);
                    }
                }
            }
        }

        public void ShowLocationOnJobGraphicsOverlay(Location location)
        {
            // Holds at most one marker: the overlay is cleared first, and an invalid projected
            // point leaves it empty.
            _jobEditGraphicsOverlay.Graphics.Clear();
            // convert wgs84 location to web mercator MapPoint
            MapPoint mapPoint =
                MapHelper.ToMapPoint(location, SpatialReferences.Wgs84, SpatialReferences.WebMercator);
            if (mapPoint.IsValid())
            {
                var graphic = new Graphic(mapPoint);
                _jobEditGraphicsOverlay.Graphics.Add(graphic);
            }
        }

        public void ShowPointOnJobGraphicsOverlay(MapPoint point)
        {
            // Takes a point already in map coordinates, so no projection happens; MoveMapAsync
            // uses it for the geocoded job address.
            _jobEditGraphicsOverlay.Graphics.Clear();
            Graphic graphic = new Graphic(point);
            _jobEditGraphicsOverlay.Graphics.Add(graphic);
        }

        public void ShowLocationOnDefectGraphicsOverlay(Location location)
        {
            // Follows the same single-marker rule as the job overlay; an invalid point leaves the
            // defect overlay empty.
            _defectGraphicsOverlay.Graphics.Clear();
            MapPoint mapPoint =
                MapHelper.ToMapPoint(location, SpatialReferences.Wgs84, SpatialReferences.WebMercator);
            if (mapPoint.IsValid())
            {
                var graphic = new Graphic(mapPoint);
                _defectGraphicsOverlay.Graphics.Add(graphic);
            }
        }

        private void GISSideBarCancelled()
        {
            IsShowingGisSideBar = false;
        }

        private async Task GISSideBarOk(Geometry geometry)
        {
            IsShowingGisSideBar = false;

            // Uses the first selected class, which AddAsset has checked to be the only one, or 0
            // when the list is empty. A transaction id is created once and kept for later snail
            // trails.
            var assetClassId = _selectedAssetClasses?.FirstOrDefault() ?? 0;
            if (TransactionId.IsEmpty())
                TransactionId = Guid.NewGuid().ToString();

            // The new asset key comes from DateHelper.DateTimeToUniqueString. The selection is set
            // before saving because SaveAsset is passed AssetKey.
            JobAssetView jobAsset =
                new JobAssetView(assetClassId.ToString(), DateHelper.DateTimeToUniqueString(), null);
            SetAssetSelection(jobAsset);

            //1.Save Asset to JobGeopackage                
            if (geometry != null)
                await _gisDataService.SaveAsset(geometry, assetClassId, AssetKey, 0);

            // IsAdding stays true after this, hiding the add button until a delete message or
            // ClearMapFields resets it.
            IsAdding = true;

            //2.Reload Map to Asset Graphics Overlay
            await ReloadAssetGraphicsOverlaysAsync();

            OnJobAssetChanged?.Invoke();
            await JobDataChanged();
        }

        public async Task ExecuteGISSideBarCancelActionAsync(Action onConfirmed = null, Action onCancelled = null)
        {
            // Lets the page run the side bar's own cancel flow with its confirm and cancel
            // callbacks.
            await GISSideBar.CancelAsync(onConfirmed, onCancelled);
        }

        private async Task AddAsset()
        {
            // Checks run in order: an add already in progress, then no selected class, then
            // several selected classes. Only exactly one class reaches the side bar.
            if (IsAdding)
            {
                await _dialogService.DisplayAlert("CannotAddAsset", "CannotAddAssetMessage", "OK");
            }
            else if (_selectedAssetClasses?.Count == 0)
            {
                await _dialogService.DisplayAlert("NoLayersSelected",
                    "AddAssetSelectLayerMessage", "OK");
            }
            else if (_selectedAssetClasses?.Count > 1)
            {
                await _dialogService.DisplayAlert("ManyLayersSelected",
                    "AddAssetSelectLayerMessage", "OK");
            }
            else
            {
                var assetClassId = _selectedAssetClasses[0];
                // Deleted classes are skipped; if no live class matches, the button does nothing.
                var assetClass = MapGroups.SelectMany(mg => mg.AssetClasses).Where(mac =>
                        !mac.IsDeleted
                        && mac.AssetClassId == assetClassId)
                    .FirstOrDefault();

                if (assetClass != null)
                {
                    GISSideBarCanAddPoint = assetClass.IsPoint;
                    GISSideBarCanAddLine = assetClass.IsLine;
                    GISSideBarCanAddPolygon = assetClass.IsPolygon;

                    // The side bar is reset and the selection cleared before the side bar opens,
                    // and the page is told about the cleared selection.
                    GISSideBar.ClearStatus();
                    ClearAssetSelection();

                    OnJobAssetChanged?.Invoke();
                    await JobDataChanged();

                    IsShowingGisSideBar = true;
                }
            }
        }

        public async Task<string> StopSnailTrail(TrailType trailType)
        {
            String wkt = null;
            // Returns the finished trail as WKT for the given type, or null when that trail was
            // never started or no position was available.
            if (trailType == TrailType.POLYGON)
            {
                if (_overviewSnailTrailBuilder.Started == true)
                {
                    // A trail with no geometry yet gets the current location as a single point, so
                    // stopping right after starting can still produce a result.
                    if (_overviewSnailTrailBuilder.SnailTrail == null)
                    {
                        var mapPoint = await _locationService.GetCurrentLocationAsync(SpatialReferences.WebMercator);
                        if (mapPoint != null)
                        {
                            _overviewSnailTrailBuilder.Add(mapPoint);
                        }
                    }

                    if (_overviewSnailTrailBuilder.SnailTrail != null)
                    {
                        wkt = _overviewSnailTrailBuilder.WKT;
                        // The record gets its end time as MM/dd/yyyy HH:mm:ss in local time, the
                        // trail as WKB, and the trail's extent, and is then saved.
                        _currentSnailTrail.EndTime = DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss");
                        _currentSnailTrail.WKB = _overviewSnailTrailBuilder.WKB;
                        _currentSnailTrail.XMin = _overviewSnailTrailBuilder.SnailTrail.Extent.XMin;
                        _currentSnailTrail.XMax = _overviewSnailTrailBuilder.SnailTrail.Extent.XMax;
                        _currentSnailTrail.YMin = _overviewSnailTrailBuilder.SnailTrail.Extent.YMin;
                        _currentSnailTrail.YMax = _overviewSnailTrailBuilder.SnailTrail.Extent.YMax;

                        await _gisDataService.SaveSnailTrail(_currentSnailTrail);
                    }

                    // Stopping a polygon trail also stops the location display and clears the
                    // selection; stopping a line trail leaves both as they are.
                    await StopLocationDisplay();
                    _overviewSnailTrailBuilder.Clear();

                    ClearAssetSelection();
                    OnJobAssetChanged?.Invoke();
                    await JobDataChanged();
                }
            }
            else if (trailType == TrailType.LINE)
            {
                if (_miniSnailTrailBuilder.Started == true)
                {
                    if (_miniSnailTrailBuilder.SnailTrail == null)
                    {
                        var mapPoint = await _locationService.GetCurrentLocationAsync(SpatialReferences.WebMercator);
                        if (mapPoint != null)
                        {
                            _miniSnailTrailBuilder.Add(mapPoint);
                        }
                    }

                    // The line trail is only returned, never saved.
                    wkt = _miniSnailTrailBuilder.WKT;
                    _miniSnailTrailBuilder.Clear();
                }
            }
            else
            {
                //point
                var mapPoint = await _locationService.GetCurrentLocationAsync(SpatialReferences.WebMercator);
                // A point trail has no builder. Its result is just the current location in Web
                // Mercator as WKT, or null when no location is available.
                if (mapPoint != null)
                {
                    wkt = mapPoint.ToWKT();
                }
            }

            return wkt;
        }

        public async Task StartSnailTrail(TrailType trailType)
        {
            if (trailType == TrailType.POLYGON)
            {
                // Starting a trail that is already running does nothing.
                if (_overviewSnailTrailBuilder.Started == false)
                {
                    _overviewSnailTrailBuilder.Start();
                    // Snail trail on overview map is polygon

                    var assetClassId = _selectedAssetClasses.FirstOrDefault();

                    // The record is tied to the first selected asset class, or 0 when none is
                    // selected, and to the transaction id, which is created here if it is still
                    // empty.
                    if (TransactionId.IsEmpty())
                        TransactionId = Guid.NewGuid().ToString();

                    _currentSnailTrail = new SnailTrail(assetClassId, 0, TransactionId);

                    await StartLocationDisplay();
                }
            }
            else if (trailType == TrailType.LINE)
            {
                if (_miniSnailTrailBuilder.Started == false)
                {
                    _miniSnailTrailBuilder.Start();
                    await StartLocationDisplay();
                }
            }
            else if (trailType == TrailType.POINT)
            {
                // A point needs no builder; the display is started so that a location is available
                // when StopSnailTrail reads it.
                await StartLocationDisplay();
            }
        }


        private async Task<bool> StartLocationDisplay()
        {
            bool retval = false;
            var locationDisplay = MapView?.LocationDisplay;
            // Does nothing when the display is already enabled. It needs the MapLocationDataSource
            // installed by MapView_PropertyChanged, and with any other source it returns false.
            if (locationDisplay != null && !locationDisplay.IsEnabled)
            {
                locationDisplay.AutoPanMode = LocationDisplayAutoPanMode.Recenter;

                if (locationDisplay.DataSource is MapLocationDataSource dataSource)
                {
                    // Without location permission, an error message is published for the app to
                    // show and the display stays off.
                    var isOK = await dataSource.HaveLocationPermissions();

                    if (isOK)
                    {
                        await dataSource.StartAsync();
                        retval = true;
                    }
                    else
                    {
                        _messagingService.Publish(new ShowErrorMessage()
                        {
                            Title = "LocationPermissionErrorTitle",
                            Message = "LocationPermissionErrorMessage"
                        });
                    }
                }
            }

            return retval;
        }

        private async Task StopLocationDisplay()
        {
            var locationDisplay = MapView?.LocationDisplay;
            // Only an enabled display is stopped, and the display is disabled before its source
            // stops.
            if (locationDisplay != null && locationDisplay.IsEnabled)
            {
                locationDisplay.IsEnabled = false;
                if (locationDisplay.DataSource is MapLocationDataSource dataSource)
                {
                    await dataSource.StopAsync();
                }
            }
        }

        private async Task SwitchInspection()
        {
            InspectionMode = string.Empty;

            // Turning inspection off always succeeds. Turning it on needs granted location
            // permission and exactly one selected asset class, and each failed check shows its own
            // dialog.
            if (IsInspecting)
            {
                IsInspecting = false;

                OnJobAssetChanged?.Invoke();
                await JobDataChanged();
            }
            else if (await _locationService.CheckAndRequestLocationPermission() == PermissionStatus.Granted)
            {
                if (_selectedAssetClasses?.Count == 0)
                {
                    await _dialogService.DisplayAlert("NoLayersSelected",
                        "StartInspectionSelectedLayerMessage", "OK");
                }
                else if (_selectedAssetClasses?.Count > 1)
                {
                    await _dialogService.DisplayAlert("ManyLayersSelected",
                        "StartInspectionSelectedLayerMessage", "OK");
                }
                else
                {
                    // The inspection panel is loaded for the current selection before the search
                    // panel is closed.
                    IsInspecting = true;
                    await UpdateInspectionPanel();
                    await CloseMapSearchPanel();

                    OnJobAssetChanged?.Invoke();
                    await JobDataChanged();
                }
            }
            else
            {
                await _dialogService.DisplayAlert("LocationPermissionIsRequired",
                    "LocationPermissionIsRequiredMessage", "OK");
            }
        }

        public async Task LinkAssetsTapped()
        {
            // Entering linking mode links the current selection at once, without toggling it off
            // if it is already linked, and shows only that asset in the list. Leaving linking mode
            // closes the search panel.
            IsLinkingAssets = !IsLinkingAssets;

            var selectedAsset = GetSelectedAsset();

            if (IsLinkingAssets)
            {
                var graphics = await _gisDataService.GetAssetGraphicsByJobAssets(new List<JobAssetView>() { selectedAsset }, PrisaRaModeIsEnabled, false);
                if (graphics != null)
                {
                    var graphic = graphics.FirstOrDefault();
                    if (graphic != null)
                    {
                        LinkAsset(graphic, false);
                        SetSubFieldsForLinkedAsset(graphic);

                        OnJobAssetChanged?.Invoke();
                        await JobDataChanged();

                        ClearAllLayerSelection();
                        ShowAssetSelectionList(new List<Graphic>() { graphic });
                    }
                }
            }
            else
            {
                await CloseMapSearchPanel();
            }
        }

        public async Task UpdateInspectionPanel()
        {
            // AssetLayer must hold the class id as text; otherwise class 0 is passed to the panel.
            int.TryParse(AssetLayer, out int assetClassId);
            await InspectionPanel.Update(assetClassId, AssetKey, MapGroups, true);
        }

        private void UpdateAddAssetButtonStatus()
        {
            // An add in progress or CanAddAsset being false hides the add button before any other
            // rule applies.
            if (IsAdding || !_canAddAsset)
            {
                CanShowAddAssetButton = false;
                return;
            }

            if (PrisaRaModeIsEnabled)
            {
                // With exactly one class selected in PrisaRa mode, the button needs ReadWrite
                // permission, and an unknown class counts as NoAccess. With zero or several
                // classes it is shown, and AddAsset explains the problem.
                if (_settingsService != null && _settingsService.SelectedAssetClasses != null
                                             && _settingsService.SelectedAssetClasses.Count == 1)
                {
                    var assetClassId = _settingsService.SelectedAssetClasses.FirstOrDefault();
                    var assetClass = MapGroups.SelectMany(g => g.AssetClasses)
                        .FirstOrDefault(ac => ac.AssetClassId == assetClassId);
                    var permissionType = assetClass != null
                        ? assetClass.PermissionType
                        : AssetClassPermissionType.NoAccess;
                    CanShowAddAssetButton = permissionType == AssetClassPermissionType.ReadWrite;
                }
                else
                {
                    CanShowAddAssetButton = true;
                }
            }
            else
            {
                CanShowAddAssetButton = true;
            }

            // Whenever the add button shows, the link button is hidden; when the add button is
            // hidden, the link button keeps its value.
            if (CanShowAddAssetButton)
            {
                CanShowLinkAssetButton = false;
            }
        }

        public void ClearInspectionPanel()
        {
            InspectionPanel?.Clear();
        }

        private Command _zoomInButtonTappedCommand;
        private Command _zoomOutButtonTappedCommand;
        private Command _showRoadButtonTappedCommand;
        private Command _showAerialButtonTappedCommand;
        private Command _showMapGroupsButtonTappedCommand;
        private Command _moveToLocationButtonTappedCommand;
        private Command _searchButtonTappedCommand;
        private Command _addDefectButtonTappedCommand;
        private Command _removeDefectButtonTappedCommand;
        private Command _editAssetsButtonTappedCommand;
        private Command _showAssetAttributesButtonTappedCommand;
        private Command _inspectionTappedCommand;
        private Command _conditionInspectionTappedCommand;
        private Command _linkAssetsTappedCommand;
        private Command _defectInspectionTappedCommand;
        private Command _gisSideBarCancelCommand;
        private Command<Geometry> _gisSideBarOkCommand;
        private Command _canAddAssetButtonTappedCommand;
        private Command<ParentChildHierarchyInitData> _hierarchyTappedCommand;
        private Command<JobAssetView> _subAssetSelectedCommand;
        private Command _clearSubAssetCommand;
        private Command _closeMapSearchPanelTappedCommand;
        private Command _mapSearchPanelSelectedCommand;
        private Command _searchKeywordCommand;
        private SnailTrail _currentSnailTrail;
        private String _transactionId;

        /// <summary>
        /// Each command is created on first read and then reused, so bindings keep the same
        /// instance.
        /// </summary>
        public Command ZoomInButtonTappedCommand =>
            _zoomInButtonTappedCommand ?? (_zoomInButtonTappedCommand = new Command(ZoomIn));

        public Command ZoomOutButtonTappedCommand =>
            _zoomOutButtonTappedCommand ?? (_zoomOutButtonTappedCommand = new Command(ZoomOut));

        public Command ShowRoadButtonTappedCommand =>
            _showRoadButtonTappedCommand ?? (_showRoadButtonTappedCommand = new Command(async () => await ShowRoad()));

        public Command ShowAerialButtonTappedCommand =>
            _showAerialButtonTappedCommand ?? (_showAerialButtonTappedCommand = new Command(async () => await ShowAerial()));

        public Command ShowMapGroupsTappedCommand =>
            _showMapGroupsButtonTappedCommand ?? (_showMapGroupsButtonTappedCommand = new Command(async () => await ShowMapGroups()));

        public Command MoveToLocationButtonTappedCommand =>
            _moveToLocationButtonTappedCommand ?? (_moveToLocationButtonTappedCommand = new Command(async () => await TrackUserLocation()));

        public Command SearchButtonTappedCommand =>
            _searchButtonTappedCommand ?? (_searchButtonTappedCommand = new Command(async () => await SearchAsync()));

        public Command AddDefectButtonTappedCommand =>
            _addDefectButtonTappedCommand ?? (_addDefectButtonTappedCommand = new Command(AddDefect));

        public Command RemoveDefectButtonTappedCommand =>
            _removeDefectButtonTappedCommand ?? (_removeDefectButtonTappedCommand = new Command(async () => await RemoveDefectAsync()));

        public Command EditAssetButtonTappedCommand =>
            _editAssetsButtonTappedCommand ?? (_editAssetsButtonTappedCommand = new Command(EditAssets));

        public Command ShowAssetAttributesButtonTappedCommand =>
            _showAssetAttributesButtonTappedCommand ?? (_showAssetAttributesButtonTappedCommand = new Command(async () => await ShowAssetAttributesAsync()));

        public Command InspectionTappedCommand =>
            _inspectionTappedCommand ?? (_inspectionTappedCommand = new Command(async () => await SwitchInspection()));

        public Command LinkAssetsTappedCommand =>
            _linkAssetsTappedCommand ?? (_linkAssetsTappedCommand = new Command(async () => await LinkAssetsTapped()));

        public Command DefectInspectionTappedCommand =>
            _defectInspectionTappedCommand ?? (_defectInspectionTappedCommand = new Command(async () => await DefectInspectionAction()));

        public Command ConditionInspectionTappedCommand =>
            _conditionInspectionTappedCommand ?? (_conditionInspectionTappedCommand = new Command(async () => await ConditionInspectionButtonTapped()));

        public Command GISSideBarCancelCommand =>
            _gisSideBarCancelCommand ?? (_gisSideBarCancelCommand = new Command(GISSideBarCancelled));

        public Command<Geometry> GISSideBarOkCommand =>
            _gisSideBarOkCommand ?? (_gisSideBarOkCommand = new Command<Geometry>(async geometry => await GISSideBarOk(geometry)));

        public Command CanAddAssetButtonTappedCommand =>
            _canAddAssetButtonTappedCommand ?? (_canAddAssetButtonTappedCommand = new Command(async () => await AddAsset()));

        /// <summary>
        /// The hierarchy page opens through SafePushPageModel, so it shares the double-tap guard
        /// with the other pages.
        /// </summary>
        public Command<ParentChildHierarchyInitData> HierarchyTappedCommand =>
            _hierarchyTappedCommand ?? (_hierarchyTappedCommand = new Command<ParentChildHierarchyInitData>(
                async initData => await SafePushPageModel<ParentChildHierarchyPage>(initData)));

        public Command<JobAssetView> SubAssetSelectedCommand =>
            _subAssetSelectedCommand ?? (_subAssetSelectedCommand = new Command<JobAssetView>(async asset => await SubAssetSelectedHanlder(asset)));

        public Command ClearSubAssetCommand =>
            _clearSubAssetCommand ?? (_clearSubAssetCommand = new Command(async () => await ClearSubAssetHandler()));

        public Command CloseMapSearchPanelTappedCommand =>
            _closeMapSearchPanelTappedCommand ?? (_closeMapSearchPanelTappedCommand = new Command(async () => await CloseMapSearchPanel()));

        /// <summary>
        /// The command passes its parameter untyped, and the handler ignores anything but a
        /// ListPickerItem.
        /// </summary>
        public Command MapSearchPanelSelectedCommand =>
            _mapSearchPanelSelectedCommand ?? (_mapSearchPanelSelectedCommand = new Command(async item => await MapSearchPanelSelectedHandler(item)));

        public Command SearchKeywordCommand =>
            _searchKeywordCommand ?? (_searchKeywordCommand = new Command(async () => await SearchKeywordAsync()));

        public IList<Graphic> JobGraphics
        {
            get => _jobGraphics;
            set
            {
                if (Equals(JobGraphics, value))
                    return;
                _jobGraphics = value;
                OnPropertyChanged();
            }
        }

        public IList<CrewView> Crews
        {
            get => _crews;
            set
            {
                if (Equals(Crews, value))
                    return;
                _crews = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Created on first need by GISSideBarOk or StartSnailTrail and kept after that;
        /// ClearMapFields does not reset it.
        /// </summary>
        public String TransactionId
        {
            get => _transactionId;
            set
            {
                if (string.Equals(_transactionId, value))
                    return;
                _transactionId = value;
                OnPropertyChanged();
            }
        }

        public string InspectionMode
        {
            get => _inspectionMode;
            set
            {
                if (string.Equals(_inspectionMode, value))
                    return;
                _inspectionMode = value;
                OnPropertyChanged();
            }
        }

        ///<summary>
        ///default pan to user job
        ///</summary> 
        public async Task MoveMapAsync(bool withAnimation = false)
        {
            // Picks one viewpoint by falling through a chain of candidates, applies it, and then
            // reloads the linked and the visible asset graphics.
            Viewpoint viewpoint = null;

            if (this.MapBaseMode == MapBaseMode.JobEdit)
            {
                // Only the first JobEdit positioning tries the job-based places, in this order:
                // job location, defect location, centre of the linked assets' extent, and geocoded
                // job address.
                if (!_mapShowed)
                {
                    MapPoint mp = MapHelper.ToMapPoint(JobLocation, SpatialReferences.Wgs84,
                        SpatialReferences.WebMercator);
                    if (MapHelper.IsValid(mp))
                    {
                        viewpoint = new Viewpoint(mp, DefaultZoomScale);
                    }

                    if (viewpoint == null)
                    {
                        MapPoint defectLocation = MapHelper.ToMapPoint(DefectLocation, SpatialReferences.Wgs84,
                            SpatialReferences.WebMercator);
                        if (MapHelper.IsValid(defectLocation))
                        {
                            viewpoint = new Viewpoint(defectLocation, DefaultZoomScale);
                        }
                    }

                    //find job assets' location
                    if (viewpoint == null)
                    {
                        var center = MapHelper.GetExtent(
                            await _gisDataService.GetAssetGraphicsByJobAssets(Assets, PrisaRaModeIsEnabled, false));
                        // The linked assets' extent is projected to Web Mercator, if needed,
                        // before its centre is used.
                        if(center != null && !center.SpatialReference.Equals(SpatialReferences.WebMercator))
                        {
                            var geometry = GeometryEngine.Project(center, SpatialReferences.WebMercator);
                            if (geometry != null)
                            {
                                center = geometry.Extent;
                            }
                        }
                        

                        if (center != null && center.GetCenter() != null)
                        {
                            viewpoint = new Viewpoint(center.GetCenter(), DefaultZoomScale);
                        }
                    }

                    // find job address' location
                    if (viewpoint == null)
                    {
                        // No map field may have set the callback yet.
                        string address = OnGetJobAddress?.Invoke();
                        if (Helpers.StringHelper.NotEmpty(address))
                        {
                            var geocodeResult = await _gisDataService.GetAssetGeometryByAddress(address, PrisaRaModeIsEnabled);
                            var joblocationPoint = geocodeResult?.Extent?.GetCenter();
                            if (joblocationPoint != null)
                            {
                                viewpoint = new Viewpoint(joblocationPoint, DefaultZoomScale);
                                // A geocoded address is also drawn as the job marker, since no job
                                // location exists in this case.
                                ShowPointOnJobGraphicsOverlay(joblocationPoint);
                            }
                        }
                    }


                }

                // After the job-based places, JobEdit falls back to LastExtent, then the device
                // position, then FallbackLocation. After the first positioning, only these three
                // are tried.
                if (viewpoint == null && LastExtent != null)
                {
                    viewpoint = LastExtent;
                }

                //move to user current location.
                if (viewpoint == null)
                {
                    Viewpoint currentPoint = await _locationService.GetCurrentLocationViewpointAsync(DefaultZoomScale);
                    if (currentPoint != null)
                        viewpoint = currentPoint;
                }

                //fallback location
                if (viewpoint == null)
                {
                    var fallbackPoint = new Viewpoint(MapHelper.ToMapPoint(FallbackLocation, SpatialReferences.Wgs84, SpatialReferences.WebMercator), DefaultZoomScale);
                    if (fallbackPoint != null)
                        viewpoint = fallbackPoint;
                }
            }
            else if (this.MapBaseMode == MapBaseMode.JobList)
            {
                // On the job list map, the remembered extent wins when the setting asks for it.
                // Otherwise the view fits the jobs and depots, and when there are neither, it
                // centres on the device.
                if (LastExtent != null && _settingsService.ShouldRememberExtentReturningFromJob)
                {
                    viewpoint = LastExtent;
                }
                else if (_jobGraphics.Count > 0
                         || _depotGraphicsOverlay.Graphics.Count > 0)
                {
                    List<Graphic> graphics = new List<Graphic>(_jobGraphics);
                    graphics.AddRange(_depotGraphicsOverlay.Graphics);

                    var geom = MapHelper.GetExtent(graphics);

                    if (geom.IsValid())
                    {
                        var scale = MapHelper.ScaleByExtent(MapView, geom);

                        // A single graphic has an extent with no size, so the default scale is
                        // used; a scale that is not positive or is NaN is replaced the same way.
                        // One job and no depots therefore centre on that job at DefaultZoomScale.
                        if (graphics.Count == 1 || scale <= 0 || double.IsNaN(scale))
                            scale = DefaultZoomScale;

                        viewpoint = new Viewpoint(geom.GetCenter(), scale);
                    }
                }
                else
                {
                    Viewpoint currentPoint = await _locationService.GetCurrentLocationViewpointAsync(DefaultZoomScale);
                    if (currentPoint != null && viewpoint == null)
                        viewpoint = currentPoint;
                }
            }

            // move agreed position                
            if (viewpoint != null && MapView.Map != null)
            {
                // Pending viewpoint operations are cancelled before the new viewpoint is applied,
                // and animation is used only when the caller asks for it.
                MapView.CancelSetViewpointOperations();

                if (withAnimation)
                {
                    await MapView.SetViewpointAsync(viewpoint);
                }
                else
                {
                    MapView.SetViewpoint(viewpoint);
                }

                await ReloadLinkedAssetsGraphicsOverlayAsync();
                await ReloadAssetGraphicsOverlaysAsync();

                // JobEdit counts as shown only after a viewpoint has been applied, so a run that
                // found none tries the job-based places again on the next layer activation.
                if (this.MapBaseMode == MapBaseMode.JobEdit)
                {
                    _mapShowed = true;
                }
            }
        }

        internal void ClearLastExtent()
        {
            // Forgetting the extent makes the next MoveMapAsync choose a fresh viewpoint instead
            // of restoring the last one.
            LastExtent = null;
        }

        internal void ClearMapFields()
        {
            // Resets the per-job state on entering the job list. If CanInspect was true, setting
            // it false also makes the location button visible and turns tracking off. The add and
            // link buttons end hidden because CanShowAddAssetButton is set after CanAddAsset.
            DefectLocation = null;
            JobLocation = null;
            IsInspecting = false;
            IsShowingSearchPanel = false;
            IsSearching = false;
            IsLinkingAssets = false;
            IsAdding = false;
            CanInspect = false;
            CanAddAsset = false;
            CanEditAsset = false;
            CanEditDefect = false;
            InspectionMode = string.Empty;
            IsSingleMapOnPage = false;
            IsShowingGisSideBar = false;
            Assets = new List<JobAssetView>();
            CanShowLinkAssetButton = false;
            CanShowAddAssetButton = false;
            AssetPopupTitle = string.Empty;
            AssetPopupDetail = string.Empty;
            GISSideBar.ClearStatus();
        }

        internal async Task SwitchMode(MapBaseMode mode)
        {
            // Settings are read before the main-thread block below, because GetBasemap and the
            // layer loading use the aerial toggle and the selected layers.
            MapBaseMode = mode;
            CanShowSearchButton = true;
            IsAerialBasemapToggled = _settingsService.IsAerialLayerToggled;
            _selectedAssetClasses = _settingsService.SelectedAssetClasses;
            _selectedMapGroups = _settingsService.SelectedMapGroups;
            GeometryEditingMode = MapBaseGeometryEditingMode.None;

            //clear snailtrail graphics
            _currentSnailTrailOverlay.Graphics.Clear();

            // On a loaded map, the basemap is replaced only when the new basemap's first layer is
            // of a different type, for example a local tiled layer after losing internet.
            await Device.InvokeOnMainThreadAsync(async () =>
            {
                if (MapView?.Map?.LoadStatus == LoadStatus.Loaded)
                {
                    var currentLayerCount = MapView.Map.Basemap.BaseLayers.FirstOrDefault();
                    var newBasemap = GetBasemap(_connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet);
                    var newBasemapLayer = newBasemap.BaseLayers.FirstOrDefault();

                    if (currentLayerCount?.GetType() != newBasemapLayer?.GetType())
                    {
                        MapView.Map.Basemap = null;
                        MapView.Map.Basemap = newBasemap;
                    }
                }

                // Then, in order: system settings, map groups, renderers built from fresh map
                // styles, layers enabled from the job's assets or the enable-all setting, and
                // finally the add button recomputed from all of these.
                await EnableOptionalFeatures();

                await ReloadMapGroups();
                await RefreshGraphicOverlaysRendererAsync();

                EnableLayers();
                UpdateAddAssetButtonStatus();
            });

            switch (MapBaseMode)
            {
                case MapBaseMode.JobList:
                    // In JobList mode these bindings need a BindingContext that exposes
                    // JobLocations, CoreMethods, Crews and RouteSummary.
                    this.SetBinding(JobGraphicsProperty, "JobLocations");
                    this.SetBinding(PageModelCoreMethodsProperty, "CoreMethods");
                    this.SetBinding(CrewsProperty, "Crews");
                    this.SetBinding(RouteProperty, "RouteSummary");

                    _jobEditGraphicsOverlay.IsVisible = false;
                    _defectGraphicsOverlay.IsVisible = false;
                    _jobListGraphicsOverlay.IsVisible = true;
                    _linkedAssetsGraphicsOverlay.IsVisible = false;
                    // Assets are offered on the job list map only when the GIS geopackage exists
                    // and the setting allows it; on the job edit map the geopackage alone decides.
                    CanShowOverlays = _gisDataService.GisGeopackageExists && _settingsService.ShouldShowAssetsOnJobListMap;

                    // Job fields, the selection, the linked graphics and both trail builders are
                    // cleared, so nothing from the last job carries over.
                    ClearMapFields();
                    ClearAssetSelection();
                    _linkedAssetsGraphicsOverlay.Graphics.Clear();
                    _miniSnailTrailBuilder.Clear();
                    _overviewSnailTrailBuilder.Clear();

                    // The layers can turn active before the bindings above bring the jobs and
                    // depots, so the map is fitted to them once more now that they are here.
                    await MoveMapAsync();
                    break;
                case MapBaseMode.JobEdit:
                    _jobEditGraphicsOverlay.IsVisible = true;
                    _defectGraphicsOverlay.IsVisible = true;
                    _jobListGraphicsOverlay.IsVisible = false;
                    _linkedAssetsGraphicsOverlay.IsVisible = true;
                    CanShowOverlays = _gisDataService.GisGeopackageExists;

                    // The defect overlay is redrawn for whatever DefectLocation the page has set.
                    ShowLocationOnDefectGraphicsOverlay(DefectLocation);

                    break;
            }
        }

        public void ShowRoute(RouteSummaryView routeSummary)
        {
            // The route WKT is read as WGS84; if it cannot be parsed, the previous route stays.
            Geometry geometry = GeometryHelper.GeometryFromWkt(routeSummary.RouteGeometryWkt, SpatialReferences.Wgs84);
            if (geometry != null)
            {
                Graphic graphic = new Graphic(geometry);

                //populate graphics
                _routeGraphicsOverlay.Graphics.Clear();
                _routeGraphicsOverlay.Graphics.Add(graphic);
            }
        }

        private void EnsureMapHasMinScale()
        {
            var basemap = MapView?.Map?.Basemap;

            if (basemap == null)
                return;

            // Only local tiled and WMS basemaps get a minimum scale, which stops zoom-out at zoom
            // level 1; other basemaps leave MinScale unchanged.
            var firstLayer = basemap.BaseLayers.FirstOrDefault();
            if (firstLayer != null)
            {
                if (firstLayer is AerialImageTiledLayer || firstLayer is WmsLayer)
                    MapView.Map.MinScale = MapHelper.ScaleByZoomLevel(1);
            }
        }

        async Task ReloadSnailTrailsLayerAsync()
        {
            var currentViewpoint = CurrentLoadingWindow;

            // The overlay is emptied every time. Trails are fetched only when the snail trail
            // group is selected, the feature is enabled, and an asset load has set a loading
            // window.
            _snailTrailsOverlay.Graphics.Clear();
            if (_selectedMapGroups.Contains(FakeMapGroupIdSnailTrail) && SnailTrailLayerIsEnabled)
            {
                if (currentViewpoint == null)
                    return;
                var graphics = await _gisDataService.GetSnailTrailGraphicsByExtent(currentViewpoint.XMin, currentViewpoint.XMax, currentViewpoint.YMin, currentViewpoint.YMax);
                if (graphics != null)
                    _snailTrailsOverlay.Graphics.AddRange(graphics);
            }
        }
        private async Task DefectInspectionAction()
        {
            // Only records the mode and tells the page; the page acts on InspectionMode.
            InspectionMode = "Defect";

            OnJobAssetChanged?.Invoke();
            await JobDataChanged();
        }

        private async Task ConditionInspectionButtonTapped()
        {
            InspectionMode = "Condition";

            OnJobAssetChanged?.Invoke();
            await JobDataChanged();
        }

        internal int GetAssetClassGroupId(int assetClassId)
        {
            // Returns 0 when map groups are missing or no class has the given id.
            int assetClassGroupId = 0;
            if (MapGroups != null)
            {
                var assetClasses = MapGroups.SelectMany(x => x.AssetClasses);

                if (assetClasses != null)
                {
                    var assetClass = assetClasses.FirstOrDefault(x => x.AssetClassId == assetClassId);
                    if (assetClass != null)
                    {
                        assetClassGroupId = assetClass.AssetClassGroupId;
                    }
                }
            }

            return assetClassGroupId;
        }

        public void UnhookMapFromParentView()
        {
            if (Instance != null)
            {
                // The parent must be a Grid, or the cast throws. Removing the control from it lets
                // it be added to another page.
                Grid parentView = (Grid)Instance.Parent;
                if (parentView != null)
                {
                    parentView.Children.Remove(Instance);
                }
            }
        }

        private Grid _jobListViewMapGrid;

        /// <summary>
        /// Remembered so that HookMapToJobListView can move the control back to the job list page.
        /// </summary>
        public Grid JobListViewMapGrid
        {
            get => _jobListViewMapGrid;
            set
            {
                if (Equals(JobListViewMapGrid, value))
                    return;
                _jobListViewMapGrid = value;
                OnPropertyChanged("JobListViewMapGrid");
            }
        }

        public async Task HookMapToJobListView()
        {
            if (Instance != null && JobListViewMapGrid != null)
                await HookMapToView(JobListViewMapGrid, MapBaseMode.JobList);
        }

        public async Task HookMapToView(Grid view, MapBaseMode mode)
        {
            // The control is moved only if it is not already in this grid, and it is always placed
            // at row 0, column 0.
            if (Instance != null && view != null)
            {
                //hook up parent
                if (Instance.Parent != view)
                {
                    UnhookMapFromParentView();
                    view.Children.Add(Instance, 0, 0);
                }

                // The map is built on the first hookup only; later hookups reuse it.
                if (MapView.Map == null)
                {
                    InitialMap();
                    // The new overlays lack the job's place that a map field drew when it loaded.
                    ShowLocationOnJobGraphicsOverlay(JobLocation);
                }

                // This comparison must come before SwitchMode changes MapBaseMode. A mode change
                // makes JobEdit position itself on the job again.
                if (MapBaseMode != mode)
                {
                    _mapShowed = false;
                }

                await Instance.SwitchMode(mode);
                // After each hookup, the location display follows the tracking flag or a JobEdit
                // inspection.
                TryEnableLocationDisplay();
            }
        }

        private void TryEnableLocationDisplay()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // && binds tighter than ||, so tracking alone starts the display, while inspecting
                // starts it only in JobEdit. Inspecting on the job list map without tracking
                // therefore stops the display.
                if (IsTrackingUserLocation || IsInspecting && MapBaseMode == MapBaseMode.JobEdit)
                {
                    await StartLocationDisplay();
                }
                else
                {
                    await StopLocationDisplay();
                }
            });
        }

        private async Task JobDataChanged()
        {
            // Awaits the page's callback when one is set; without one, nothing happens.
            if (OnJobDataChanged != null)
                await OnJobDataChanged();
        }
    }
}
