/*
 * Hosts a map inside a job form field and keeps the field's pipe-delimited text in step with a map
 * state held on the shared MapBase.Instance singleton. Most properties either pass straight
 * through to that singleton or keep a local copy and push each change to it. Construction starts
 * InitializeAsync, which builds the frame and attaches or switches the map; Initialize then hands
 * this control's callbacks to the singleton. Map-side events come back through those callbacks,
 * which rebuild Text through GetMapFieldText and raise ControlValueChanged. Loading goes the other
 * way: Text is parsed through SetMapFieldText into locations and asset identifiers. Helper methods
 * resolve asset attributes, find the asset nearest a defect, toggle overlay groups in settings and
 * place a defect at the view centre.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.UI;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using DalvaNex.Client.PageModels;
using FreshTinyIoC;
using Newtonsoft.Json;
using Xamarin.Essentials;
using StringHelper = DalvaNex.Client.Helpers.StringHelper;

namespace DalvaNex.Client.CustomControls
{
    /// <summary>
    /// A form field control whose value is the serialized map state; it shares one map singleton
    /// with any other map controls on the page.
    /// </summary>
    public class MapControl : BaseControl, IMapControl, IDisposable, IAsyncInitialization
    {
        #region View Properties

        /// <summary>
        /// Frame that renders the field on the form; it is created in AddBaseControl and must exist
        /// before Initialize runs.
        /// </summary>
        MapBaseFrame mapBaseFrame;
        public MapBaseFrame BaseControl
        {
            get
            {
                return mapBaseFrame;
            }
            set
            {
                if (object.Equals(mapBaseFrame, value))
                    return;

                mapBaseFrame = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Kept on the singleton rather than locally, so every map control and the map page see the
        /// same list; the equality check compares list references, so changing items in place
        /// raises no change notification.
        /// </summary>
        public List<JobAssetView> Assets
        {
            get
            {
                return MapBase.Instance.Assets;
            }
            set
            {
                if (object.Equals(Assets, value))
                    return;

                MapBase.Instance.Assets = value;
                OnPropertyChanged();
            }
        }

        #endregion

        #region Fields

        /// <summary>
        /// Task for the construction-time InitializeAsync, exposed through Initialization so
        /// callers can await it.
        /// </summary>
        Task initialization;
        bool canChangeAsset;
        bool _canShowOverlays;
        bool _canShowSearchButton;
        bool _canEditDefect;
        /// <summary>
        /// Local copy of the mode, starting at JobEdit; the public getter reads the singleton
        /// instead.
        /// </summary>
        MapBaseMode _mapBaseMode = MapBaseMode.JobEdit;

        string _transactionId;
        Location _jobLocation;
        Location _defectLocation;
        string _assetKey;
        string _assetLayer;
        string _componentId;

        IPrisaRaMetadataService _prisaRaMetadataService;
        IGisDataService _gisDataService;
        ILogService _logService;
        ISettingsService _settingService;

        #endregion

        #region Text Properties
        /// <summary>
        /// Default serialized value: both locations at zero and all four identifiers empty, in the
        /// same key order GetMapFieldText writes.
        /// </summary>
        string _text = "Latitude=0|Longitude=0|DefectLatitude=0|DefectLongitude=0|TransactionId=|AssetLayer=|AssetKey=|ComponentId=";

        public override string Text
        {
            get
            {
                return _text;
            }
            set
            {
                if (string.Equals(_text, value, StringComparison.Ordinal))
                    return;

                _text = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Builds the field value from the singleton's current locations and this control's
        /// identifiers. With job location (51.5, -0.12), no defect location and asset key "A1", it
        /// returns
        /// "Latitude=51.5|Longitude=-0.12|DefectLatitude=0|DefectLongitude=0|TransactionId=|AssetLayer=|AssetKey=A1|ComponentId=".
        /// </summary>
        public string GetMapFieldText()
        {
            double latitude = 0d;
            double longitude = 0d;

            // Copies the singleton's location into the local property first, so later reads of
            // JobLocation match what gets serialized.
            JobLocation = MapBase.Instance.JobLocation;
            if (JobLocation != null)
            {
                // NaN coordinates are written as 0, so the text never holds "NaN".
                if (!double.IsNaN(JobLocation.Latitude))
                    latitude = JobLocation.Latitude;

                if (!double.IsNaN(JobLocation.Longitude))
                    longitude = JobLocation.Longitude;
            }

            double defectLatitude = 0d;
            double defectLongitude = 0d;

            DefectLocation = MapBase.Instance.DefectLocation;
            if (DefectLocation != null)
            {
                if (!double.IsNaN(DefectLocation.Latitude))
                    defectLatitude = DefectLocation.Latitude;

                if (!double.IsNaN(DefectLocation.Longitude))
                    defectLongitude = DefectLocation.Longitude;
            }

            // Null identifiers become empty strings, keeping every key present and followed by
            // "=".
            string transactionId = TransactionId ?? string.Empty;
            string assetKey = AssetKey ?? string.Empty;
            string assetLayer = AssetLayer ?? string.Empty;
            string componentId = ComponentId ?? string.Empty;

            // Invariant culture keeps "." as the decimal separator on devices whose locale uses
            // ",", so the text parses back the same way.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "Latitude={0}|Longitude={1}|DefectLatitude={2}|DefectLongitude={3}|TransactionId={4}|AssetLayer={5}|AssetKey={6}|ComponentId={7}",
                latitude, longitude, defectLatitude, defectLongitude, transactionId, assetLayer, assetKey, componentId);
        }

        /// <summary>
        /// Reverse of GetMapFieldText. A missing or unparsable coordinate reads as 0, so a blank
        /// field gives a Location at (0, 0) rather than null.
        /// </summary>
        public void SetMapFieldText()
        {
            // Each assignment below goes through a property setter, so parsing the text also
            // pushes every value to MapBase.Instance.
            var latitude = FieldHelper.GetSubField("Latitude", Text).ToDouble();
            var longitude = FieldHelper.GetSubField("Longitude", Text).ToDouble();
            JobLocation = new Location(latitude, longitude);

            var defectLatitude = FieldHelper.GetSubField("DefectLatitude", Text).ToDouble();
            var defectLongitude = FieldHelper.GetSubField("DefectLongitude", Text).ToDouble();
            DefectLocation = new Location(defectLatitude, defectLongitude);

            TransactionId = FieldHelper.GetSubField("TransactionId", Text);
            AssetKey = FieldHelper.GetSubField("AssetKey", Text);
            AssetLayer = FieldHelper.GetSubField("AssetLayer", Text);
            ComponentId = FieldHelper.GetSubField("ComponentId", Text);
        }
        #endregion

        #region Properties - Data USed For the Map - View Bound

        /// <summary>
        /// Pass-through to the singleton with no local field; the setter compares against the
        /// singleton's value and only notifies on a real change.
        /// </summary>
        public bool CanAddAsset
        {
            get
            {
                return MapBase.Instance.CanAddAsset;
            }
            set
            {
                if (CanAddAsset == value)
                    return;

                MapBase.Instance.CanAddAsset = value;
                OnPropertyChanged();
            }
        }

        public bool CanEditAsset
        {
            get
            {
                return MapBase.Instance.CanEditAsset;
            }
            set
            {
                if (CanEditAsset == value)
                    return;

                MapBase.Instance.CanEditAsset = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Kept only on this control and never copied to the singleton; SetLinkedAssetButton reads
        /// it.
        /// </summary>
        public bool CanChangeAsset
        {
            get
            {
                return canChangeAsset;
            }
            set
            {
                if (canChangeAsset == value)
                    return;

                canChangeAsset = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Decides whether the singleton shows the link-asset button. The button shows when there
        /// are no assets, or changing is allowed, and only while neither inspect mode nor the
        /// add-asset button is active. For example, one asset with CanChangeAsset false gives
        /// false.
        /// </summary>
        void SetLinkedAssetButton()
        {
            // CanShowAddAssetButton is read from the singleton here and is not set by this
            // control, so its value depends on whatever last set it.
            MapBase.Instance.CanShowLinkAssetButton = ((Assets == null || Assets.Count == 0 || CanChangeAsset) &&
                                   !CanInspect && !MapBase.Instance.CanShowAddAssetButton);
        }

        public bool CanInspect
        {
            get
            {
                return MapBase.Instance.CanInspect;
            }
            set
            {
                if (CanInspect == value)
                    return;

                MapBase.Instance.CanInspect = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Local field plus push to the singleton; the search-button and edit-defect flags below
        /// follow the same pattern. The singleton is updated after the notification fires.
        /// </summary>
        public bool CanShowOverlays
        {
            get
            {
                return _canShowOverlays;
            }
            set
            {
                if (_canShowOverlays == value)
                    return;

                _canShowOverlays = value;
                OnPropertyChanged();
                MapBase.Instance.CanShowOverlays = _canShowOverlays;
            }
        }



        public bool CanShowSearchButton
        {
            get
            {
                return _canShowSearchButton;
            }
            set
            {
                if (_canShowSearchButton == value)
                    return;

                _canShowSearchButton = value;
                OnPropertyChanged();
                MapBase.Instance.CanShowSearchButton = _canShowSearchButton;
            }
        }

        public bool CanEditDefect
        {
            get
            {
                return _canEditDefect;
            }
            set
            {
                if (_canEditDefect == value)
                    return;

                _canEditDefect = value;
                OnPropertyChanged();
                MapBase.Instance.CanEditDefect = _canEditDefect;
            }
        }

        /// <summary>
        /// The getter reads the singleton, while the setter's early-return check compares against
        /// the local _mapBaseMode field.
        /// </summary>
        public MapBaseMode MapBaseMode
        {
            get
            {
                return MapBase.Instance.MapBaseMode;
            }
            set
            {
                if (_mapBaseMode == value)
                    return;

                _mapBaseMode = value;
                OnPropertyChanged();
                MapBase.Instance.MapBaseMode = _mapBaseMode;
            }
        }


        /// <summary>
        /// String identifiers are compared ordinally, so a change in case alone still counts as a
        /// change and is pushed to the singleton.
        /// </summary>
        public string TransactionId
        {
            get
            {
                return _transactionId;
            }
            set
            {
                if (string.Equals(_transactionId, value, StringComparison.Ordinal))
                    return;

                _transactionId = value;
                OnPropertyChanged();
                MapBase.Instance.TransactionId = _transactionId;
            }
        }

        /// <summary>
        /// Setting this updates the singleton's JobLocation as well; GetMapFieldText relies on that
        /// round trip to serialize the same value it reads.
        /// </summary>
        public Location JobLocation
        {
            get
            {
                return _jobLocation;
            }
            set
            {
                if (object.Equals(_jobLocation, value))
                    return;

                _jobLocation = value;
                OnPropertyChanged();
                MapBase.Instance.JobLocation = _jobLocation;
            }
        }

        public Location DefectLocation
        {
            get
            {
                return _defectLocation;
            }
            set
            {
                if (object.Equals(_defectLocation, value))
                    return;

                _defectLocation = value;
                OnPropertyChanged();
                MapBase.Instance.DefectLocation = _defectLocation;
            }
        }

        public string AssetKey
        {
            get
            {
                return _assetKey;
            }
            set
            {
                if (string.Equals(_assetKey, value, StringComparison.Ordinal))
                    return;

                _assetKey = value;
                OnPropertyChanged();
                MapBase.Instance.AssetKey = _assetKey;
            }
        }

        public string AssetLayer
        {
            get
            {
                return _assetLayer;
            }
            set
            {
                if (string.Equals(_assetLayer, value, StringComparison.Ordinal))
                    return;

                _assetLayer = value;
                OnPropertyChanged();
                MapBase.Instance.AssetLayer = _assetLayer;
            }
        }

        public string ComponentId
        {
            get
            {
                return _componentId;
            }
            set
            {
                if (string.Equals(_componentId, value, StringComparison.Ordinal))
                    return;

                _componentId = value;
                OnPropertyChanged();
                MapBase.Instance.ComponentId = _componentId;
            }
        }

        // Instead of the dynamic labels from JobFields - these are used by AssetInspect Screen.
        public string InspectionMode
        {
            get
            {

                return MapBase.Instance.InspectionMode;

            }
            set
            {
                if (InspectionMode == value)
                {

                    return;
                }

                MapBase.Instance.InspectionMode = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Read live from the singleton; GetSubField returns it as "True" or "False".
        /// </summary>
        public bool IsInspecting
        {
            get
            {
                return MapBase.Instance.IsInspecting;
            }
            set
            {
                if (IsInspecting == value)
                {
                    return;
                }
                MapBase.Instance.IsInspecting = value;
                OnPropertyChanged();
            }
        }

        public bool IsAdding
        {
            get
            {
                return MapBase.Instance.IsAdding;
            }
            set
            {
                if (IsAdding == value)
                {
                    return;
                }
                MapBase.Instance.IsAdding = value;
                OnPropertyChanged();
            }
        }
        #endregion Properties


        #region Constructor

        /// <summary>
        /// isSingleControlOnPage decides whether the map is attached inside this field's frame or
        /// stays on a separate page.
        /// </summary>
        public MapControl(bool isSingleControlOnPage)
        {
            IsSingleControlOnPage = isSingleControlOnPage;

            // InitializeAsync runs synchronously up to its first incomplete await, so BaseControl
            // is already assigned when the constructor returns. The services below are resolved
            // only after that point.
            Initialization = InitializeAsync();

            // Services come from the global container rather than constructor parameters.
            var ioc = FreshTinyIoCContainer.Current;
            _prisaRaMetadataService = ioc.Resolve<IPrisaRaMetadataService>();
            _logService = ioc.Resolve<ILogService>();
            _gisDataService = ioc.Resolve<IGisDataService>();
            _settingService = ioc.Resolve<ISettingsService>();
        }

        public Task Initialization
        {
            get
            {
                return initialization;
            }
            set
            {
                if (object.Equals(initialization, value))
                    return;

                initialization = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Clears the singleton's field values before this control attaches to the map, so values
        /// left by an earlier field or job are gone.
        /// </summary>
        async Task InitializeAsync()
        {
            MapBase.Instance.ClearMapFields();
            await AddBaseControl();
        }

        /// <summary>
        /// Expects BaseControl to be set already, which the constructor guarantees through
        /// AddBaseControl's first assignment.
        /// </summary>
        public override async Task Initialize()
        {
            IsBinaryData = false;
            UseDisabledLabelForReadOnlyState = false;

            // The watermark shows the translated "NoAssetSelected" text while the frame has no
            // data.
            BaseControl.Watermark = GetEmptyText();
            BaseControl.OnTap = new Action(MapButtonTapped);
            BaseControl.IsReadOnly = false;
            BaseControl.Refresh();

            // Runs before the callbacks are attached, so the capability flags are already on the
            // singleton by the time the map can call back.
            ProcessJobTypeParameters();

            // These assignments replace whatever the singleton held, so the most recently
            // initialized map control receives all map events.
            MapBase.Instance.PageModelCoreMethods = PageModelCoreMethods;
            MapBase.Instance.OnJobAssetChanged = OnJobAssetChanged;
            MapBase.Instance.OnJobDataChanged = OnJobDataChangeAsync;
            MapBase.Instance.OnDefectSelected = OnDefectSelectedAsync;
            MapBase.Instance.OnFireBusinessRules = FireBusinessRules;
            MapBase.Instance.OnGetJobAddress = GetJobAddress;
            // Resets any inspection panel left from a previous use before the base initialization
            // runs.
            MapBase.Instance.ClearInspectionPanel();
            UseDisabledLabelForReadOnlyState = false;
            await base.Initialize();
        }

        /// <summary>
        /// Lets the map ask for the job address without holding a reference to the wizard.
        /// </summary>
        string GetJobAddress()
        {
            return WizardControl.GetJobAddress();
        }

        string GetEmptyText()
        {
            return FieldHelper.GetTranslation("NoAssetSelected");
        }

        /// <summary>
        /// Creates the frame with the two styles from the application resources; a missing resource
        /// key would throw here.
        /// </summary>
        async Task AddBaseControl()
        {
            BaseControl = new MapBaseFrame(IsSingleControlOnPage)
            {
                NormalStyle = (Xamarin.Forms.Style)Xamarin.Forms.Application.Current.Resources["MapFrame"],
                DisabledStyle = (Xamarin.Forms.Style)Xamarin.Forms.Application.Current.Resources["MapFrameDisabled"]
            };

            // Tells the singleton whether its view lives inside this form field or on its own
            // page.
            MapBase.Instance.IsSingleMapOnPage = IsSingleControlOnPage;
            // A single control hosts the map in its frame's grid; otherwise only the mode changes
            // and the map is opened by tapping, through MapButtonTapped.
            if (IsSingleControlOnPage)
                await MapBase.Instance.HookMapToView(BaseControl.MainGrid, MapBaseMode.JobEdit);
            else
                await MapBase.Instance.SwitchMode(MapBaseMode.JobEdit);


            // Adds the frame to the control's body after the map is attached or switched.
            AddBodyControl(BaseControl, IsSingleControlOnPage);
        }

        /// <summary>
        /// async void because it is the frame's tap action; it opens the full map page labelled
        /// with this field's label.
        /// </summary>
        async void MapButtonTapped()
        {
            await PageModelCoreMethods.PushPageModel<MapPageModel>(new MapPageInitialData(FieldLabel), true, true);
        }

        public void Dispose()
        {
        }



        /// <summary>
        /// True only when the asset list is non-null and holds at least one item; a null list makes
        /// the comparison false.
        /// </summary>
        protected override bool CheckIfValid()
        {
            return Assets?.Count > 0;
        }

        /// <summary>
        /// Text is rebuilt from the current map state first, so the returned FieldValue is never
        /// older than the singleton.
        /// </summary>
        public override JobFieldDetailView GetFieldData()
        {
            Text = GetMapFieldText();

            return new JobFieldDetailView()
            {
                FieldId = FieldId,
                PageFieldId = PageFieldId,
                FieldName = FieldName,
                FieldValue = Text,
                IsSystemField = PageFieldInfo.IsSystemField
            };
        }

        /// <summary>
        /// Order matters: Text must be stored before SetMapFieldText, because the parser reads
        /// Text.
        /// </summary>
        async Task OnChange(string text, bool isLoading)
        {
            Text = text;
            SetMapFieldText();
            await ControlValueChanged(isLoading);
        }

        /// <summary>
        /// Callback for map data changes: it sends the asset keys to the frame, reserializes the
        /// field and raises a value change that is not marked as loading.
        /// </summary>
        async Task OnJobDataChangeAsync()
        {
            if (Assets != null)
            {
                // Only asset keys go to the frame; with no list the frame keeps its previous data.
                var data = Assets.Select(x => x.AssetKey).ToList();
                BaseControl.SetData(data, false);
            }

            Text = GetMapFieldText();
            await ControlValueChanged(false);
        }

        /// <summary>
        /// Defect placement triggers defect-category business rules with no trigger event.
        /// </summary>
        async Task OnDefectSelectedAsync()
        {
            await FireBusinessRules(BusinessRuleCategoryType.Defect, TriggerEventType.None, false);
        }

        /// <summary>
        /// Copies the identifiers the map selected into local properties; each setter writes the
        /// same value back to the singleton, where the ordinal checks stop repeated notifications.
        /// </summary>
        void OnJobAssetChanged()
        {
            AssetKey = MapBase.Instance.AssetKey;
            AssetLayer = MapBase.Instance.AssetLayer;
            ComponentId = MapBase.Instance.ComponentId;
        }
        #endregion

        #region Overrides
        /// <summary>
        /// Only a validatable, visible, editable, mandatory field with no assets fails here; every
        /// other case goes to base validation.
        /// </summary>
        public override async Task<bool> Validate(bool validateHiddenFields)
        {
            if (IsValidatable && IsVisible && !IsReadOnly && IsMandatory && !CheckIfValid())
                return false;

            return await base.Validate(validateHiddenFields);
        }

        /// <summary>
        /// The bytes argument is not read; the update runs on the main thread because the setters
        /// raise UI-bound notifications and touch the map.
        /// </summary>
        public override async Task UpdateFieldValue(string text, byte[] bytes, bool isLoading)
        {
            await MainThread.InvokeOnMainThreadAsync(async () => await OnChange(text, isLoading));
        }

        /// <summary>
        /// Order: base load, parse Text into locations and ids, take assets from the job for system
        /// fields, reserialize from the map, then set the button, indicator and map marker.
        /// </summary>
        public async override Task LoadData(JobMasterView job)
        {
            await base.LoadData(job);

            // Parses whatever Text holds after the base load, pushing locations and identifiers to
            // the singleton before the map is redrawn.
            SetMapFieldText();

            // System field.
            if (PageFieldInfo.IsSystemField)
            {
                // Only system fields take the asset list from the job; other fields keep the
                // singleton's current list.
                Assets = job.Assets;
            }

            // Rewrites Text from the map state and raises a non-loading value change, even though
            // this runs during a load.
            await OnJobDataChangeAsync();
            // Runs after the assets are set, since its result depends on the asset count.
            SetLinkedAssetButton();

            UpdateMandatoryIndicator();
            // Draws the parsed job location on the map's job overlay.
            MapBase.Instance.ShowLocationOnJobGraphicsOverlay(JobLocation);
        }

        #endregion

        #region Custom

        #region Job Type Parameterss
        /// <summary>
        /// With no job type parameters, every capability flag keeps its current value.
        /// </summary>
        void ProcessJobTypeParameters()
        {
            if (JobTypeParameters != null)
            {
                CanAddAsset = GetJobTypeParameterBool(JobTypeParameterTypes.CanAddAsset);
                CanEditAsset = GetJobTypeParameterBool(JobTypeParameterTypes.CanEditAsset);
                CanChangeAsset = GetJobTypeParameterBool(JobTypeParameterTypes.CanChangeAsset);
                // The defect edit flag is driven by the CanAddDefect parameter.
                CanEditDefect = GetJobTypeParameterBool(JobTypeParameterTypes.CanAddDefect);
                CanInspect = GetJobTypeParameterBool(JobTypeParameterTypes.CanInspect);
            }
        }
        #endregion


        #region Map Overlays

        /// <summary>
        /// Shows or hides the map groups whose names appear in overlayNames, compared without
        /// regard to case, by editing the saved selection and reloading the overlays. Hiding also
        /// deselects the group's asset classes; showing does not select any.
        /// </summary>
        public async Task ShowHideMapOverlays(List<string> overlayNames, bool isVisible)
        {
            // Map Groups
            var mapGroups = new List<MapGroupView>();
            // Unknown names in overlayNames are ignored; only groups the singleton knows are
            // affected.
            foreach (MapGroupView mg in MapBase.Instance.MapGroups)
            {
                if (overlayNames.Contains(mg.MapGroupName, StringComparer.OrdinalIgnoreCase))
                {
                    mapGroups.Add(mg);
                }
            }

            // The selections are changed and then written back to settings, so the new choice
            // persists beyond this map.
            var selectedMapGroups = _settingService.SelectedMapGroups;
            var selectedAssetClasses = _settingService.SelectedAssetClasses;

            foreach (var mapGroup in mapGroups)
            {
                // Adds the group only when it is not already selected, so selecting twice creates
                // no duplicate.
                if (!selectedMapGroups.Contains(mapGroup.MapGroupId) & isVisible)
                {
                    selectedMapGroups.Add(mapGroup.MapGroupId);
                }

                // Example: hiding "Poles" with group id 7 selected removes 7 and each of that
                // group's asset class ids from the selected classes.
                if (selectedMapGroups.Contains(mapGroup.MapGroupId) && !isVisible)
                {
                    selectedMapGroups.Remove(mapGroup.MapGroupId);

                    // Remove asset classes too
                    foreach (var assetClass in mapGroup.AssetClasses)
                    {
                        if (selectedAssetClasses.Contains(assetClass.AssetClassId))
                        {
                            selectedAssetClasses.Remove(assetClass.AssetClassId);
                        }
                    }
                }
            }

            // Saved before the refresh, since RefreshSelectedMapGroupsAndAssetClasses follows the
            // saved selection.
            _settingService.SelectedMapGroups = selectedMapGroups;
            _settingService.SelectedAssetClasses = selectedAssetClasses;

            // Refresh and reload run in this order so the overlays are rebuilt from the updated
            // selection.
            MapBase.Instance.RefreshSelectedMapGroupsAndAssetClasses();
            await MapBase.Instance.ReloadAssetGraphicsOverlaysAsync();
        }

        #endregion


        #region Get Attribute Methods

        /// <summary>
        /// Gets the attibute for the only asset or the first selected one.
        /// </summary>
        /// <param name="assetAttributeName">Asset attribute name.</param>
        /// <returns>The asset attribute value.</returns>
        public async Task<string> GetAssetAttributeValue(string assetAttributeName)
        {
            // Prefers the asset selected on the map, but only if it has both a layer and a key.
            var asset = MapBase.Instance.GetSelectedAsset();

            // No selected asset - get the current mapview single asset.
            if (asset == null || string.IsNullOrEmpty(asset.AssetLayer) || string.IsNullOrEmpty(asset.AssetKey))
            {
                // Falls back to the first job asset; with no assets the overload returns an empty
                // string.
                asset = Assets?.FirstOrDefault();
            }

            return await GetAssetAttributeValue(asset, assetAttributeName);
        }

        /// <summary>
        /// Returns an attribute value for the asset, or an empty string when the asset is null, the
        /// class or attribute cannot be resolved, or the lookup throws.
        /// </summary>
        public async Task<string> GetAssetAttributeValue(JobAssetView asset, string assetAttributeName)
        {
            string assetAttributeValue = string.Empty;

            if (asset != null)
            {
                // Default attributes
                if (StringHelper.SameAs(assetAttributeName, "asset_class_id"))
                {
                    // Five names are answered from the asset itself with no service calls;
                    // "asset_class_id" and "AssetLayer" both return the layer, and "asset_id" and
                    // "AssetKey" both return the key.
                    assetAttributeValue = asset.AssetLayer;
                }
                else if (StringHelper.SameAs(assetAttributeName, "asset_id"))
                {
                    assetAttributeValue = asset.AssetKey;
                }
                else if (StringHelper.SameAs(assetAttributeName, "component_id"))
                {
                    assetAttributeValue = asset.ComponentId;
                }
                else if (StringHelper.SameAs(assetAttributeName, "AssetKey"))
                {
                    assetAttributeValue = asset.AssetKey;
                }
                else if (StringHelper.SameAs(assetAttributeName, "AssetLayer"))
                {
                    assetAttributeValue = asset.AssetLayer;
                }
                else
                {
                    // Any other name needs the numeric asset class id, which is resolved
                    // differently by mode.
                    bool validAssetClassId = false;
                    int assetClassId = 0;


                    // When in PrisaRa Mode we don't need any of the GIS specific behaviour.
                    if (MapBase.Instance.PrisaRaModeIsEnabled)
                    {
                        // In PrisaRa mode the layer must already be numeric: "12" gives 12, while
                        // "Poles" fails and the result stays empty.
                        validAssetClassId = int.TryParse(asset.AssetLayer, out assetClassId);
                    }
                    else
                    {
                        // Get the Asset Class Id.
                        var assetClass = await _gisDataService.GetAssetClass(asset.AssetLayer);
                        if (assetClass != null)
                        {
                            assetClassId = assetClass.AssetClassId;
                            validAssetClassId = true;
                        }
                    }

                    // An unresolved class stops here, with no attribute service call.
                    if (validAssetClassId)
                    {
                        string assetId;

                        // Asset Finder Mode uses the asset key directly - GIS maps it to the internal id.
                        if (MapBase.Instance.PrisaRaModeIsEnabled)
                        {
                            assetId = asset.AssetKey;
                        }
                        else
                        {
                            assetId = await _gisDataService.GetInternalIdByExternalId(asset.AssetKey, assetClassId);
                        }

                        // The attribute record is looked up by asset id and class id; a null
                        // record gives an empty result.
                        var assetAttributeData = await _prisaRaMetadataService.GetAssetAttribute(assetId, assetClassId);

                        if (assetAttributeData != null)
                        {
                            try
                            {
                                string jsonString = assetAttributeData.AttributesJson;

                                // An empty JSON string skips deserialization and leaves the result
                                // empty.
                                if (jsonString.NotEmpty())
                                {
                                    // Attributes are stored as a JSON array of name, id and value
                                    // entries; malformed JSON throws, is caught below and gives an
                                    // empty result.
                                    var attributes = JsonConvert.DeserializeObject<List<AssetAttributeDataJsonProperty>>(jsonString);
                                    if (attributes != null)
                                    {
                                        AssetAttributeDataJsonProperty attribute = null;

                                        if (MapBase.Instance.PrisaRaModeIsEnabled)
                                        {
                                            // Asset attribute name symantics are different for AssetFinder 
                                            // - it is looked up in metadata.
                                            var groupId = MapBase.Instance.GetAssetClassGroupId(assetClassId);

                                            // In PrisaRa mode the requested name is turned into a
                                            // field id through the class's group metadata, and the
                                            // match is made on that id.
                                            var attributeField = await _prisaRaMetadataService.GetAssetAttributeField(groupId, assetAttributeName);

                                            if (attributeField != null)
                                            {
                                                // The first attribute with a matching field id wins;
                                                // if the name has no metadata field, the result
                                                // stays empty.
                                                attribute = attributes.FirstOrDefault(x => x.FieldId == attributeField.FieldId);
                                            }
                                        }
                                        else
                                        {
                                            // Outside PrisaRa mode the match is made on the
                                            // attribute's field name; the first match wins.
                                            attribute = attributes.FirstOrDefault(x => StringHelper.SameAs(x.FieldName, assetAttributeName));
                                        }

                                        if (attribute != null)
                                        {
                                            assetAttributeValue = attribute.FieldValue;
                                        }
                                    }
                                }
                            }
                            catch (Exception está)
                            {
                                // Errors are logged and not rethrown, so callers get an empty
                                // string rather than an exception.
                                _logService.LogException(está);
                            }
                        }
                    }
                }
            }

            // Initialized to empty, so every path that finds nothing returns empty.
            return assetAttributeValue;
        }
        #endregion


        #region Nearest Defect

        /// <summary>
        /// Selects and links the asset of the layer nearest to the defect, when it lies within
        /// distance metres of it.
        /// </summary>
        public async Task GetAssetNearestDefectAsync(string layerName, double distance)
        {
            // Nothing changes when no asset of that layer lies within the distance.
            var graphic = await GetGraphicNearestDefectAsync(layerName, distance);
            if (graphic == null)
                return;

            // The graphic is turned into a job asset and made the map's current asset before the
            // local identifiers are copied.
            var jobAsset = GraphicHelper.GetJobAsset(graphic, MapBase.Instance.PrisaRaModeIsEnabled);
            MapBase.Instance.SetCurrentAsset(jobAsset, graphic, false, true, true);
            AssetKey = jobAsset.AssetKey;
            AssetLayer = jobAsset.AssetLayer;
            ComponentId = jobAsset.ComponentId;
            // Reserializes Text with the new identifiers and raises a value change.
            await OnJobDataChangeAsync();
        }

        /// <summary>
        /// The attribute of the asset nearest to the defect (within distance metres), or empty.
        /// </summary>
        public async Task<string> GetAssetAttributeNearestDefectAsync(string layerName, double distance, string attributeKey)
        {
            // Uses the same nearest-asset search as GetAssetNearestDefectAsync but only reads an
            // attribute, with no selection or field change.
            var graphic = await GetGraphicNearestDefectAsync(layerName, distance);
            if (graphic == null)
                return string.Empty;

            return await GetAssetAttributeValue(GraphicHelper.GetJobAsset(graphic, MapBase.Instance.PrisaRaModeIsEnabled), attributeKey);
        }

        /// <summary>
        /// Returns the asset graphic nearest the defect, or null when the defect location is
        /// invalid, the layer is empty or unknown, no graphic is found, or it lies beyond the
        /// distance.
        /// </summary>
        async Task<Graphic> GetGraphicNearestDefectAsync(string layerName, double distance)
        {
            // The defect is held in WGS84 and projected to Web Mercator, because the X and Y
            // passed to the nearest-graphic query are in that system.
            var defect = MapHelper.ToMapPoint(MapBase.Instance.DefectLocation, SpatialReferences.Wgs84, SpatialReferences.WebMercator);
            if (!MapHelper.IsValid(defect) || string.IsNullOrEmpty(layerName))
                return null;

            // The layer is a class id in PrisaRa mode and a class name otherwise.
            var assetClass = MapBase.Instance.PrisaRaModeIsEnabled && int.TryParse(layerName, out int assetClassId)
                ? await _gisDataService.GetAssetClass(assetClassId)
                : await _gisDataService.GetAssetClass(layerName);
            // An unresolved class ends the search with no graphic query.
            if (assetClass == null)
                return null;

            // The service picks the candidate graphic; its geometry is then measured exactly
            // against the defect.
            var graphic = await _gisDataService.GetNearestAssetGraphic(assetClass.AssetClassId, defect.X, defect.Y);
            // Measures to the closest point on the geometry rather than its centre, so a long line
            // counts as near wherever it passes closest.
            var nearest = graphic?.Geometry == null ? null : GeometryEngine.NearestCoordinate(graphic.Geometry, defect)?.Coordinate;
            if (nearest == null)
                return null;

            // Geodesic distance in metres avoids Web Mercator's stretching of planar distances
            // away from the equator.
            var metres = GeometryEngine.DistanceGeodetic(nearest, defect, LinearUnits.Meters, AngularUnits.Degrees, GeodeticCurveType.Geodesic).Distance;
            // The limit is inclusive: with distance 10, 10 metres returns the graphic and 10.5
            // returns null.
            return metres <= distance ? graphic : null;
        }

        #endregion

        #region Json Meta Data Helper

        /// <summary>
        /// Three names are read from the live singleton state; every other name is parsed from Text
        /// as last stored, which GetFieldData and the map callbacks refresh.
        /// </summary>
        public string GetSubField(string subFieldName)
        {
            var returnValue = string.Empty;

            // Names are matched exactly, with case, unlike the case-insensitive overlay names.
            switch (subFieldName)
            {
                case "IsInspecting":
                    returnValue = IsInspecting.ToString();
                    break;
                case "InspectionMode":
                    returnValue = InspectionMode;
                    break;
                case "IsAdding":
                    returnValue = IsAdding.ToString();
                    break;
                default:
                    // For example, "AssetKey" returns the part after "AssetKey=" in the stored
                    // Text.
                    returnValue = FieldHelper.GetSubField(subFieldName, Text);
                    break;
            }

            return returnValue;
        }

        #endregion

        #region Geometry Methods 


        /// <summary>
        /// Passes the trail type to the singleton and returns its string unchanged.
        /// </summary>
        public async Task<string> StopSnailTrail(TrailType trailType)
        {
            return await MapBase.Instance.StopSnailTrail(trailType);
        }

        public async Task StartSnailTrail(TrailType trailType)
        {


            await MapBase.Instance.StartSnailTrail(trailType);

        }

        #endregion
        #region Add Defect
        /// <summary>
        /// Places the defect at the centre of the last map view and fires defect rules; without a
        /// map view, a viewpoint or a valid centre it does nothing.
        /// </summary>
        public async Task AddMapDefect()
        {
            if ((MapBase.Instance?.MapView) != null)
            {
                // Uses the last recorded viewpoint, not the live view, so the result follows the
                // most recent viewpoint the singleton stored.
                var extent = MapBase.Instance.LastViewpoint?.TargetGeometry?.Extent;

                if (extent != null)
                {
                    // Not all maps use WGS84 - project the viewpoint extent to WGS84.
                    Envelope projectedExtent = extent;
                    // An extent with no spatial reference is used as it is; only a known non-WGS84
                    // reference is projected.
                    if (extent.SpatialReference != null && !(extent.SpatialReference.Equals(SpatialReferences.Wgs84)))
                    {
                        projectedExtent = GeometryEngine.Project(extent, SpatialReferences.Wgs84) as Envelope;
                    }

                    if (projectedExtent != null)
                    {
                        // The centre must be in WGS84 because DefectLocation holds latitude and
                        // longitude.
                        var center = projectedExtent.GetCenter();
                        if (MapHelper.IsValid(center))
                        {
                            // Setting DefectLocation also pushes it to the singleton before the
                            // defect business rules run.
                            DefectLocation = MapHelper.ToLocation(center);
                            await OnDefectSelectedAsync();
                        }
                    }
                }
            }
        }
        #endregion

        #endregion
    }
}
