/*
 * Builds one wizard page at runtime from a PageView description: it lays out a column grid,
 * creates a control for each page field, and then forwards page-wide actions to those controls.
 * SetPage stores the page and job type, reads the page parameters into button and popup flags, and
 * then awaits the layout build. A page with one qualifying visible field goes into single-control
 * mode. In that mode the control sits in PageGrid, and _hasSingleControl sends every later lookup,
 * validation, data and teardown call to PageGrid instead of the per-column grids. For grid-row
 * editing, SetGridData pushes a row's cells into the controls, and RefreshGridData copies the
 * edited values back into the same row object.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using DalvaNex.Client.Services;
using FreshMvvm;
using FreshTinyIoC;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalvaNex.Client.CustomControls
{
    public partial class WizardPageControl : Grid
    {
        /// <summary>
        /// Resolved once in the constructor; used only to log a page field that has no matching
        /// grid column.
        /// </summary>
        private readonly ILogService _logService;

        /// <summary>
        /// The number of layout columns actually built. It is the page's NumColumns on tablet or
        /// desktop and 1 on phones, so SetupColumns and AddControl agree on the count.
        /// </summary>
        private int _numColumns;
        /// <summary>
        /// Holds one inner Grid per layout column, in column order. Every call outside
        /// single-control mode walks these grids to reach the field controls.
        /// </summary>
        private List<Grid> _columnGrids = new List<Grid>();
        /// <summary>
        /// The row last given to SetGridData. RefreshGridData writes control values back into its
        /// CellData and returns this same object.
        /// </summary>
        private GridRowInfo _row;

        /// <summary>
        /// Set by AddControl when a control is placed in PageGrid. Each traversal method checks it
        /// to decide between PageGrid and ColumnGrids.
        /// </summary>
        private bool _hasSingleControl;
        /// <summary>
        /// Field type ids that may take a page on their own. AddControl also gives them a
        /// star-height row so they fill the remaining height.
        /// </summary>
        private readonly List<int> _controlsThatSupportSingleOnPage = new List<int>() { 25, 16 };

        private IWizardControl _wizardControl;
        private IFieldHelperService _fieldHelper;
        private IBusinessRuleHelperService _businessRuleHelper;
        private IPageModelCoreMethods _pageModelCoreMethods;
        private bool _isVisible = true;
        private bool _isGridPage;
        private CustomValidation _customValidation;
        private PageView _page;
        private JobTypeView _jobType;
        private int _gridPageFieldId;
        /// <summary>
        /// Nullable cache for the popup flag: null means no PopupPage parameter has been read yet.
        /// ProcessPageParameters or the IsPopupPage getter fills it.
        /// </summary>
        private bool? _isPopupPage;

        private bool _isPrevButtonDisabled;
        private bool _isNextButtonDisabled;
        private bool _isCloseButtonDisabled;

        /// <summary>
        /// The XAML-generated InitializeComponent must run first so that PageGrid, ControlGrid and
        /// PageScrollView exist before any build method touches them.
        /// </summary>
        public WizardPageControl()
        {
            InitializeComponent();

            var container = FreshTinyIoCContainer.Current;
            _logService = container.Resolve<ILogService>();
        }

        #region Properties

        /// <summary>
        /// Like the other setters here, it returns early on an equal value, so bindings get no
        /// change notification when nothing changed.
        /// </summary>
        public IWizardControl WizardControl
        {
            get => _wizardControl;
            set
            {
                if (Equals(_wizardControl, value))
                    return;

                _wizardControl = value;
                OnPropertyChanged();
            }
        }

        public IFieldHelperService FieldHelper
        {
            get => _fieldHelper;
            set
            {
                if (Equals(_fieldHelper, value))
                    return;

                _fieldHelper = value;
                OnPropertyChanged();
            }
        }

        public IBusinessRuleHelperService BusinessRuleHelper
        {
            get => _businessRuleHelper;
            set
            {
                if (Equals(_businessRuleHelper, value))
                    return;

                _businessRuleHelper = value;
                OnPropertyChanged();
            }
        }

        public IPageModelCoreMethods PageModelCoreMethods
        {
            get => _pageModelCoreMethods;
            set
            {
                if (Equals(_pageModelCoreMethods, value))
                    return;

                _pageModelCoreMethods = value;
                OnPropertyChanged();
            }
        }

        public bool PageIsVisible
        {
            get => _isVisible;
            set
            {
                if (_isVisible == value)
                    return;

                _isVisible = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Desktop counts as tablet here, so both get multi-column layout and honour each field's
        /// PageColumn.
        /// </summary>
        public bool IsTablet => Device.Idiom == TargetIdiom.Tablet || Device.Idiom == TargetIdiom.Desktop;

        public List<Grid> ColumnGrids
        {
            get => _columnGrids;
            set
            {
                if (Equals(ColumnGrids, value))
                    return;

                _columnGrids = value;
                OnPropertyChanged();
            }
        }

        public CustomValidation CustomValidation
        {
            get => _customValidation;
            private set
            {
                if (Equals(_customValidation, value))
                    return;

                _customValidation = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The order matters. Page must be set before ProcessPageParameters reads its Parameters.
        /// FieldHelper, BusinessRuleHelper, PageModelCoreMethods and WizardControl must already be
        /// assigned because BuildPageLayout passes them to BuildControl. IsGridPage must be set
        /// beforehand for the controls to store their initial state.
        /// </summary>
        public async Task SetPage(PageView page, JobTypeView jobType)
        {
            Page = page;
            JobType = jobType;

            ProcessPageParameters();

            await BuildPage(Page, jobType);
        }

        public PageView Page
        {
            get => _page;
            set
            {
                if (Equals(_page, value))
                    return;

                _page = value;
                // Raised along with Page because IsPopupPage reads the page's parameters.
                OnPropertyChanged(nameof(IsPopupPage));
                OnPropertyChanged();
            }
        }

        public JobTypeView JobType
        {
            get => _jobType;
            set
            {
                if (Equals(_jobType, value))
                    return;

                _jobType = value;
                OnPropertyChanged();
            }
        }

        public int GridPageFieldId
        {
            get => _gridPageFieldId;
            set
            {
                if (_gridPageFieldId == value)
                    return;

                _gridPageFieldId = value;
                OnPropertyChanged();
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Example: a page with NumColumns 3 on a phone gets _numColumns 1, so every field stacks
        /// in a single column.
        /// </summary>
        private async Task BuildPage(PageView page, JobTypeView jobType)
        {
            PageIsVisible = page.IsVisible;
            _numColumns = (IsTablet) ? page.NumColumns : 1;

            await BuildPageLayout(page, jobType);
        }

        /// <summary>
        /// Controls are built and added one at a time in PageFields order, awaiting each one.
        /// Within a column, the row order therefore follows list order, not PageRow. A field whose
        /// BuildControl returns null is skipped without leaving a gap.
        /// </summary>
        private async Task BuildPageLayout(PageView page, JobTypeView jobType)
        {
            if (page?.PageFields == null)
                return;

            var isSingleControlOnPage = GetIsSingleControlOnPageMode(page.PageFields);
            SetupColumns(_numColumns, isSingleControlOnPage);

            foreach (var pageField in page.PageFields)
            {
                // Each field is told about the page mode before its control is built, so
                // BuildControl can see the same flag that AddControl uses.
                pageField.IsSingleControlOnPage = isSingleControlOnPage;

                var uc = await FieldHelper.BuildControl(pageField, jobType, BusinessRuleHelper, PageModelCoreMethods, this.WizardControl);
                if (uc != null)
                {
                    uc.ParentPage = this;
                    // Phones ignore the stored column and put everything in column 0, matching the
                    // single column created for them.
                    var column = (IsTablet) ? pageField.PageColumn : 0;
                    AddControl(uc, column, pageField.PageRow, isSingleControlOnPage);

                    // On grid pages, each control records its starting state right after it is
                    // added, so HasChanged in ChangesDetected can compare against it later.
                    if (_isGridPage)
                        uc.StoreInitialState();
                }
            }

            // Padding goes only into the column layout; a single-control page fills its height
            // through the star row instead.
            if (!isSingleControlOnPage)
                PadPageToAllowScroll();
        }

        /// <summary>
        /// Counts visible fields, leaving out the one named JobStatusTypeId. Example:
        /// JobStatusTypeId plus one visible field whose type is in the list gives count 1 with a
        /// match, so the result is true. Two visible fields of any types give false.
        /// </summary>
        private bool GetIsSingleControlOnPageMode(List<PageFieldView> pageFields)
        {
            var visibleFieldCount = 0;
            var hasSingleControlPageField = false;
            foreach (var pageField in pageFields)
            {
                if (pageField.IsVisible && !(StringHelper.SameAs(pageField.FieldName, "JobStatusTypeId")))
                {
                    visibleFieldCount++;
                    if (_controlsThatSupportSingleOnPage.Contains(pageField.FieldTypeId))
                        hasSingleControlPageField = true;
                }
            }

            return visibleFieldCount == 1 && hasSingleControlPageField;
        }

        /// <summary>
        /// Adds an empty spacer below the first column so the scroll view has room to scroll.
        /// Example: on a non-UWP platform the minimum is 30; with 12 visible controls the spacer is
        /// (30 - 12) * 30 = 540 units high. With 30 or more, nothing is added.
        /// </summary>
        private void PadPageToAllowScroll()
        {
            var minVisibleControls = 20;
            if (Device.RuntimePlatform != "UWP")
                minVisibleControls = 30;

            if (ColumnGrids.Count <= 0) return;
            var columnGrid = ColumnGrids[0];
            if (columnGrid == null) return;

            var visibleControls = 0;
            // Only BaseControl children whose IsFieldVisible is exactly true are counted, and only
            // in the first column grid.
            foreach (var child in columnGrid.Children)
            {
                if (child is BaseControl control && control.IsFieldVisible == true)
                    visibleControls++;
            }

            if (visibleControls >= minVisibleControls) return;
            var controlGap = (minVisibleControls - visibleControls) * 30;

            // The spacer takes a new Auto row at the bottom of the grid, so it always sits after
            // every control already added.
            var rowDefinition = new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) };
            columnGrid.RowDefinitions.Add(rowDefinition);
            var control2Pad = new StackLayout { HeightRequest = controlGap };
            control2Pad.SetValue(Grid.RowProperty, columnGrid.RowDefinitions.Count - 1);
            columnGrid.Children.Add(control2Pad);
        }

        /// <summary>
        /// Each column is a star-width ColumnDefinition in ControlGrid holding its own child Grid,
        /// so all columns share the width equally. In single-control mode no columns are made and
        /// ColumnGrids stays empty.
        /// </summary>
        private void SetupColumns(int numColumns, bool isSingleControlOnPage)
        {
            if (!isSingleControlOnPage)
            {
                for (var i = 0; i < numColumns; i++)
                {
                    var col = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
                    ControlGrid.ColumnDefinitions.Add(col);
                    // RowSpacing 0 and StartAndExpand keep the controls packed at the top of each
                    // column.
                    var colGrid = new Grid { RowSpacing = 0, VerticalOptions = LayoutOptions.StartAndExpand };
                    colGrid.SetValue(Grid.ColumnProperty, i);
                    ControlGrid.Children.Add(colGrid);

                    _columnGrids.Add(colGrid);
                }
            }
        }

        /// <summary>
        /// In column mode, the control is appended as a new Auto row at the bottom of its column
        /// grid, so yPos is not used for placement.
        /// </summary>
        private void AddControl(BaseControl userControl, int xPos, int yPos, bool isSingleControlOnPage)
        {
            if (userControl == null)
                return;

            if (isSingleControlOnPage)
            {
                // Example: a single control whose type is in the list gets a Star row and fills
                // the page; any other type gets an Auto row sized to its content.
                var height = _controlsThatSupportSingleOnPage.Contains(userControl.PageFieldInfo.FieldTypeId) ? GridUnitType.Star : GridUnitType.Auto;
                var row = new RowDefinition { Height = new GridLength(1, height) };
                PageGrid.RowDefinitions.Add(row);

                userControl.SetValue(Grid.RowProperty, PageGrid.RowDefinitions.Count - 1);
                PageGrid.Children.Add(userControl);
                // Once set, this switches every traversal method over to PageGrid.Children.
                _hasSingleControl = true;
                return;
            }

            // A column number past the last built column is clamped to the last one. Example: a
            // field in column 2 on a two-column page goes into column 1.
            if (xPos > ColumnGrids.Count - 1)
                xPos = ColumnGrids.Count - 1;

            var columnControlGrid = ColumnGrids[xPos];
            if (columnControlGrid == null)
                return;

            var rowDefinition = new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) };
            columnControlGrid.RowDefinitions.Add(rowDefinition);

            userControl.SetValue(Grid.RowProperty, columnControlGrid.RowDefinitions.Count - 1);
            columnControlGrid.Children.Add(userControl);
        }

        /// <summary>
        /// Matching is delegated to each control's IsRequiredControl. Returns null when no control
        /// matches.
        /// </summary>
        public BaseControl GetControlByPageFieldId(int pageFieldId)
        {
            BaseControl foundControl = null;

            if (_hasSingleControl)
            {
                foreach (var child in PageGrid.Children)
                {
                    if (!(child is BaseControl control) || !control.IsRequiredControl(pageFieldId)) continue;
                    foundControl = control;
                    break;
                }
            }
            else
            {
                foreach (var columnGrid in ColumnGrids)
                {
                    foreach (var child in columnGrid.Children)
                    {
                        if (!(child is BaseControl control) || !control.IsRequiredControl(pageFieldId)) continue;
                        foundControl = control;
                        break;
                    }
                }
            }

            return foundControl;
        }

        /// <summary>
        /// Stops at the first control whose IsRequiredControl accepts the name and leaves both
        /// loops. Returns null if none match.
        /// </summary>
        public BaseControl GetControlByFieldName(string fieldName)
        {
            BaseControl foundControl = null;

            if (_hasSingleControl)
            {
                foreach (var child in PageGrid.Children)
                {
                    if (!(child is BaseControl control) || !control.IsRequiredControl(fieldName)) continue;
                    foundControl = control;
                    break;
                }
            }
            else
            {
                foreach (var columnGrid in ColumnGrids)
                {
                    foreach (var child in columnGrid.Children)
                    {
                        if (!(child is BaseControl control) || !control.IsRequiredControl(fieldName)) continue;
                        foundControl = control;
                        break;
                    }

                    if (foundControl != null)
                        break;
                }
            }

            return foundControl;
        }

        /// <summary>
        /// Collects every control whose page field has the given source, in column and row order.
        /// The result is an empty list, never null, when none match.
        /// </summary>
        public List<BaseControl> GetControls(FieldSourceType fieldSourceType)
        {
            var foundControls = new List<BaseControl>();

            if (_hasSingleControl)
            {
                foreach (var child in PageGrid.Children)
                {
                    if (child is BaseControl control && control.PageFieldInfo.FieldSource == fieldSourceType)
                        foundControls.Add(control);
                }
            }
            else
            {
                foreach (var columnGrid in ColumnGrids)
                {
                    foreach (var child in columnGrid.Children)
                    {
                        if (child is BaseControl control && control.PageFieldInfo.FieldSource == fieldSourceType)
                            foundControls.Add(control);
                    }
                }
            }

            return foundControls;
        }

        /// <summary>
        /// The system setting is read once and passed to each control so that all controls apply
        /// the same hidden-field rule. Validation stops at the first control that fails, so later
        /// controls are not validated. A page with no controls returns true.
        /// </summary>
        public async Task<bool> Validate()
        {
            var retval = true;
            var validateHiddenFields = await FieldHelper.GetSystemSettingBool("FireValidationRulesOnHiddenFields");

            if (_hasSingleControl)
            {
                foreach (var child in PageGrid.Children)
                {
                    if (!(child is BaseControl control))
                        continue;

                    retval = await control.Validate(validateHiddenFields);
                    if (!retval)
                        break;
                }
            }
            else
            {
                foreach (var columnGrid in ColumnGrids)
                {
                    foreach (var child in columnGrid.Children)
                    {
                        if (!(child is BaseControl control))
                            continue;

                        retval = await control.Validate(validateHiddenFields);
                        if (!retval)
                            break;
                    }

                    if (!retval)
                        break;
                }
            }

            return retval;
        }


        /// <summary>
        /// Returns true as soon as any control reports HasChanged, and false when none do or there
        /// are no controls.
        /// </summary>
        public bool ChangesDetected()
        {
            var retval = false;

            if (_hasSingleControl)
            {
                foreach (var child in PageGrid.Children)
                {
                    if (!(child is BaseControl control))
                        continue;

                    retval = control.HasChanged;
                    if (retval)
                        break;
                }
            }
            else
            {
                foreach (var columnGrid in ColumnGrids)
                {
                    foreach (var child in columnGrid.Children)
                    {
                        if (!(child is BaseControl control))
                            continue;

                        retval = control.HasChanged;
                        if (retval)
                            break;
                    }

                    if (retval)
                        break;
                }
            }

            return retval;
        }

        /// <summary>
        /// Forwards the reset to every BaseControl in the active layout.
        /// </summary>
        public void ResetControlBehaviour()
        {
            if (_hasSingleControl)
            {
                foreach (var child in PageGrid.Children)
                {
                    if (!(child is BaseControl control))
                        continue;

                    control.ResetControlBehaviour();
                }
            }
            else
            {
                foreach (var columnGrid in ColumnGrids)
                {
                    foreach (var child in columnGrid.Children)
                    {
                        if (!(child is BaseControl control))
                            continue;

                        control.ResetControlBehaviour();
                    }
                }
            }
        }

        /// <summary>
        /// Forwards Refresh to every BaseControl in the active layout, in column and row order.
        /// </summary>
        public void Refresh()
        {
            if (_hasSingleControl)
            {
                foreach (var child in PageGrid.Children)
                {
                    if (child is BaseControl control)
                        control.Refresh();
                }
            }
            else
            {
                foreach (var columnGrid in ColumnGrids)
                {
                    foreach (var child in columnGrid.Children)
                    {
                        if (child is BaseControl control)
                            control.Refresh();
                    }
                }
            }
        }

        /// <summary>
        /// Read by BuildPageLayout, so it only takes effect for controls built after it is set.
        /// </summary>
        public bool IsGridPage
        {
            get => _isGridPage;
            set
            {
                if (_isGridPage == value)
                    return;

                _isGridPage = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Works out the flag lazily: the first PopupPage parameter found is cached in
        /// _isPopupPage, and later reads use the cache. No parameter, or a null cache, gives false.
        /// </summary>
        public bool IsPopupPage
        {
            get
            {
                if (_isPopupPage == null && Page.Parameters != null)
                {
                    foreach (var parameter in Page.Parameters)
                    {
                        if (parameter.TypeId != (int)PageParameterType.PopupPage) continue;
                        _isPopupPage = parameter.Value.ToBool();
                        break;
                    }
                }

                return (_isPopupPage != null && (bool)_isPopupPage);
            }
        }

        public bool IsPrevButtonDisabled
        {
            get => _isPrevButtonDisabled;
            set
            {
                if (_isPrevButtonDisabled == value)
                    return;

                _isPrevButtonDisabled = value;
                OnPropertyChanged();
            }
        }

        public bool IsNextButtonDisabled
        {
            get => _isNextButtonDisabled;
            set
            {
                if (_isNextButtonDisabled == value)
                    return;

                _isNextButtonDisabled = value;
                OnPropertyChanged();
            }
        }

        public bool IsCloseButtonDisabled
        {
            get => _isCloseButtonDisabled;
            private set
            {
                if (_isCloseButtonDisabled == value)
                    return;

                _isCloseButtonDisabled = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Sets each button flag from the matching parameter's value, and fills the popup cache so
        /// IsPopupPage does not need to scan again. Parameter types not listed are ignored. If a
        /// type appears twice, the later value wins.
        /// </summary>
        private void ProcessPageParameters()
        {
            if (Page.Parameters == null)
                return;

            foreach (var parameter in Page.Parameters)
            {
                switch ((PageParameterType)parameter.TypeId)
                {
                    case PageParameterType.PrevButton:
                        IsPrevButtonDisabled = parameter.Value.ToBool();
                        break;
                    case PageParameterType.NextButton:
                        IsNextButtonDisabled = parameter.Value.ToBool();
                        break;
                    case PageParameterType.CloseButton:
                        IsCloseButtonDisabled = parameter.Value.ToBool();
                        break;
                    case PageParameterType.PopupPage:
                        _isPopupPage = parameter.Value.ToBool();
                        break;
                }
            }
        }


        /// <summary>
        /// Stores the row for RefreshGridData and loads each control from it in turn, awaiting each
        /// control before moving to the next.
        /// </summary>
        public async Task SetGridData(GridRowInfo row, List<GridColumnView> gridColumns)
        {
            _row = row;

            if (_hasSingleControl)
            {
                foreach (var child in Children)
                {
                    await SetGridColumnData(child, row, gridColumns);
                }
            }
            else
            {
                foreach (var columnGrid in ColumnGrids)
                {
                    foreach (var child in columnGrid.Children)
                    {
                        await SetGridColumnData(child, row, gridColumns);
                    }
                }
            }
        }

        /// <summary>
        /// Looks up this control's cell by page field id. Non-BaseControl children are skipped.
        /// </summary>
        private async Task SetGridColumnData(Xamarin.Forms.View control, GridRowInfo row,
            List<GridColumnView> gridColumns)
        {
            if (control is BaseControl baseControl)
            {
                var cell = GetCellData(baseControl.PageFieldId, baseControl.PageFieldInfo.FieldTypeId, row, gridColumns);
                await SetGridColumnData(baseControl, cell);
            }
        }

        /// <summary>
        /// The control is always reset first. When there is a cell, an empty FieldValue is replaced
        /// by the control's default value before the value and bytes are pushed in. When there is
        /// no cell, the control keeps its reset state.
        /// </summary>
        private async Task SetGridColumnData(Xamarin.Forms.View control, GridCellInfo cell)
        {
            if (control is BaseControl baseControl)
            {
                await baseControl.Reset();

                if (cell != null)
                {
                    var displayValue = cell.FieldValue;
                    if (StringHelper.IsEmpty(displayValue))
                    {
                        displayValue = await baseControl.GetDefaultValue();
                    }

                    await baseControl.UpdateFieldValue(displayValue, cell.FieldValueBytes, true);
                }
            }
        }


        /// <summary>
        /// Copies each control's current Text and Bytes into the cell with the same page field id
        /// and returns the row passed to SetGridData. Controls without a matching cell are left
        /// out. _row must have been set by SetGridData first.
        /// </summary>
        public GridRowInfo RefreshGridData()
        {
            if (_hasSingleControl)
            {
                foreach (var child in Children)
                {
                    if (child is BaseControl baseControl)
                    {
                        SetCellData(baseControl.PageFieldId, baseControl.Text, baseControl.Bytes, _row.CellData);
                    }
                }
            }
            else
            {
                foreach (var columnGrid in ColumnGrids)
                {
                    foreach (var child in columnGrid.Children)
                    {
                        if (child is BaseControl baseControl)
                        {
                            SetCellData(baseControl.PageFieldId, baseControl.Text, baseControl.Bytes, _row.CellData);
                        }
                    }
                }
            }

            return _row;
        }

        /// <summary>
        /// When several cells share the page field id, the last one wins because the loop does not
        /// break. For a data field with no cell, a blank cell is added to the row so that a later
        /// RefreshGridData has somewhere to write the control's value. That new cell is not
        /// returned here.
        /// </summary>
        private GridCellInfo GetCellData(int pageFieldId, int fieldTypeId, GridRowInfo row,
            List<GridColumnView> gridColumns)
        {
            GridCellInfo retval = null;
            var cellFound = false;
            foreach (var cell in row.CellData)
            {
                if (cell.PageFieldId == pageFieldId)
                {
                    cellFound = true;
                    retval = cell;
                }
            }

            if (!cellFound && FieldHelper.IsDataField(fieldTypeId))
            {
                var gridColumnId = GetGridColumnId(pageFieldId, gridColumns);
                // A grid column id of 0 means no column maps to this field, so no cell is created
                // and the miss is logged.
                if (gridColumnId > 0)
                {
                    var cell = new GridCellInfo
                    {
                        RowNumber = row.RowNumber,
                        PageFieldId = pageFieldId,
                        FieldValue = string.Empty,
                        GridColumnId = gridColumnId
                    };

                    row.CellData.Add(cell);
                }
                else
                {
                    _logService.LogError($"Could not find a grid column for page field id: {pageFieldId}");
                }
            }

            return retval;
        }

        /// <summary>
        /// Returns the GridColumnId of the first column bound to the page field, or 0 when none is.
        /// </summary>
        private int GetGridColumnId(int pageFieldId, List<GridColumnView> gridColumns)
        {
            var gridColumnId = 0;
            foreach (var gridColumn in gridColumns)
            {
                if (gridColumn.PageFieldId == pageFieldId)
                {
                    gridColumnId = gridColumn.GridColumnId;
                    break;
                }
            }

            return gridColumnId;
        }

        /// <summary>
        /// Updates only the first matching cell. If nothing matches, the values are dropped.
        /// </summary>
        private void SetCellData(int pageFieldId, string text, byte[] bytes, List<GridCellInfo> cellData)
        {
            foreach (var cell in cellData)
            {
                if (cell.PageFieldId == pageFieldId)
                {
                    cell.FieldValue = text;
                    cell.FieldValueBytes = bytes;
                    break;
                }
            }
        }

        /// <summary>
        /// Awaits each control's LoadData in layout order, so controls load one after another.
        /// </summary>
        public async Task LoadData(JobMasterView job)
        {
            if (_hasSingleControl)
            {
                foreach (var child in PageGrid.Children)
                {
                    if (child is BaseControl uc)
                        await uc.LoadData(job);
                }
            }
            else
            {
                foreach (var columnGrid in ColumnGrids)
                {
                    foreach (var child in columnGrid.Children)
                    {
                        if (child is BaseControl uc)
                            await uc.LoadData(job);
                    }
                }
            }
        }

        /// <summary>
        /// In column mode, an exception from one control's rules is caught and skipped so the
        /// remaining controls still run. In single-control mode, such an exception propagates to
        /// the caller.
        /// </summary>
        public async Task FireBusinessRules(BusinessRuleCategoryType categoryType, TriggerEventType eventType, bool isDownStreamAllowed = false)
        {
            if (_hasSingleControl)
            {
                foreach (var child in PageGrid.Children)
                {
                    if (child is BaseControl uc)
                        await uc.FireBusinessRules(categoryType, eventType, isDownStreamAllowed);
                }
            }
            else
            {
                foreach (var columnGrid in ColumnGrids)
                {
                    foreach (var child in columnGrid.Children)
                    {
                        if (child is BaseControl uc)
                        {
                            try
                            {
                                await uc.FireBusinessRules(categoryType, eventType, isDownStreamAllowed);
                            }
                            catch (Exception)
                            {
                                continue;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same error handling as FireBusinessRules: failures are swallowed per control in
        /// column mode and propagate in single-control mode.
        /// </summary>
        public async Task FireFocusFieldRules(TriggerEventType eventType)
        {
            if (_hasSingleControl)
            {
                foreach (var child in PageGrid.Children)
                {
                    if (child is BaseControl uc)
                        await uc.FireFocusFieldRules(eventType);
                }
            }
            else
            {
                foreach (var columnGrid in ColumnGrids)
                {
                    foreach (var child in columnGrid.Children)
                    {
                        if (child is BaseControl uc)
                        {
                            try
                            {
                                await uc.FireFocusFieldRules(eventType);
                            }
                            catch (Exception)
                            {
                                continue;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Jumps to the matching control, without animation, so that its top edge sits at the start
        /// of the scroll view.
        /// </summary>
        public async Task ScrollToField(int pageFieldId)
        {
            if (_hasSingleControl)
            {
                foreach (var child in PageGrid.Children)
                {
                    if (!(child is BaseControl control)) continue;
                    if (control.IsRequiredControl(pageFieldId))
                    {
                        await PageScrollView.ScrollToAsync(child, ScrollToPosition.Start, false);
                    }
                }
            }
            else
            {
                foreach (var columnGrid in ColumnGrids)
                {
                    foreach (var child in columnGrid.Children)
                    {
                        if (child is BaseControl control && control.IsRequiredControl(pageFieldId))
                        {
                            await PageScrollView.ScrollToAsync(child, ScrollToPosition.Start, false);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the grid control whose PageFieldId equals the given id and awaits its RefreshGrid.
        /// </summary>
        public async Task RefreshGrid(int gridPageFieldId)
        {
            if (_hasSingleControl)
            {
                foreach (var child in Children)
                {
                    if (child is GridControl control && control.PageFieldId == gridPageFieldId)
                    {
                        await control.RefreshGrid();
                    }
                }
            }
            else
            {
                foreach (var columnGrid in ColumnGrids)
                {
                    foreach (var child in columnGrid.Children)
                    {
                        if (child is GridControl control && control.PageFieldId == gridPageFieldId)
                        {
                            await control.RefreshGrid();
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Passes the row number to the matching grid control's DeleteRow. Nothing happens if no
        /// grid control has that page field id.
        /// </summary>
        public async Task DeleteGridRow(int gridPageFieldId, int rowNumber)
        {
            if (_hasSingleControl)
            {
                foreach (var child in Children)
                {
                    if (child is GridControl control && control.PageFieldId == gridPageFieldId)
                    {
                        await control.DeleteRow(rowNumber);
                    }
                }
            }
            else
            {
                foreach (var columnGrid in ColumnGrids)
                {
                    foreach (var child in columnGrid.Children)
                    {
                        if (child is GridControl control && control.PageFieldId == gridPageFieldId)
                        {
                            await control.DeleteRow(rowNumber);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collects field values, grid data and map assets from every control in layout order into
        /// one PageDataView. Binary fields are saved along the way, so this method writes data as
        /// well as reading it.
        /// </summary>
        public async Task<PageDataView> GetPageData(int jobId)
        {
            var fieldTextList = new List<JobFieldDetailView>();
            var gridDataList = new List<JobGridDataView>();
            var assets = new List<JobAssetView>();

            if (_hasSingleControl)
            {
                foreach (var child in PageGrid.Children)
                {
                    await GetControlData(jobId, child, fieldTextList, gridDataList, assets);
                }
            }
            else
            {
                foreach (var columnGrid in ColumnGrids)
                {
                    foreach (var child in columnGrid.Children)
                    {
                        await GetControlData(jobId, child, fieldTextList, gridDataList, assets);
                    }
                }
            }

            return new PageDataView { FieldText = fieldTextList, GridData = gridDataList, Assets = assets };
        }

        private async Task GetControlData(int jobId, Xamarin.Forms.View control, List<JobFieldDetailView> fieldTextList,
            List<JobGridDataView> gridDataList, List<JobAssetView> assets)
        {
            // A GridControl takes only the grid branch and adds its whole grid as one entry, never
            // a field-text entry.
            if (control is GridControl gridControl)
            {
                var gridData = gridControl.GetGridData(jobId);
                gridDataList.Add(gridData);
            }
            else if (control is BaseControl baseControl)
            {
                var fieldData = baseControl.GetFieldData();
                // Field text is kept only for controls bound to a real page field, that is with a
                // PageFieldId above 0, and with data present.
                if (fieldData != null && baseControl.PageFieldId > 0)
                {
                    fieldTextList.Add(fieldData);
                }

                if (baseControl.IsBinaryData)
                {
                    var fieldBinaryData = baseControl.GetFieldBinary();
                    // The binary record is stamped with the job id before saving. The id returned
                    // by the save is stored on the control, so a later call refers to the saved
                    // record.
                    fieldBinaryData.JobId = jobId;
                    var binDataId = await FieldHelper.SaveFieldBinaryData(fieldBinaryData);
                    baseControl.FieldBinaryDataId = binDataId;
                }

                // Assets are taken only from map controls on system fields, and only when the list
                // is non-empty.
                if (control is IMapControl mapControl && baseControl.PageFieldInfo.IsSystemField)
                {
                    if (mapControl.Assets != null && mapControl.Assets.Count > 0)
                        assets.AddRange(mapControl.Assets);
                }
            }
        }

        /// <summary>
        /// Creates the control by reflection and appends it at the bottom of column 0 in column
        /// mode, whatever the page's current mode.
        /// </summary>
        public BaseControl InjectControl(Type controlType)
        {
            var control = ReflectionHelperService.GenerateReflectedControl(controlType);
            AddControl(control, 0, 0, false);

            return control;
        }

        /// <summary>
        /// Scrolls with animation to centre the control and then gives it focus. The result is true
        /// whether or not a control was found.
        /// </summary>
        public async Task<bool> ScrollAndFocusControl(int pageFieldId)
        {
            var control = GetControlByPageFieldId(pageFieldId);

            if (control != null)
            {
                await PageScrollView.ScrollToAsync(control, ScrollToPosition.Center, true);
                control.SetFocus();
            }

            return true;
        }

        /// <summary>
        /// CustomValidation has a private setter, so this is the only way to assign it from outside
        /// the class.
        /// </summary>
        public void SetCustomValidation(CustomValidation customValidation)
        {
            CustomValidation = customValidation;
        }

        /// <summary>
        /// Only children that implement ITeardown are torn down; other children are left as they
        /// are.
        /// </summary>
        public void TeardownControls()
        {
            if (_hasSingleControl)
            {
                foreach (var child in PageGrid.Children)
                {
                    if (child is ITeardown uc)
                        uc.Teardown();
                }
            }
            else
            {
                foreach (var columnGrid in ColumnGrids)
                {
                    foreach (var child in columnGrid.Children)
                    {
                        if (child is ITeardown uc)
                            uc.Teardown();
                    }
                }
            }
        }

        /// <summary>
        /// Awaits each control's SetDefaultValue in turn, in the same order used by the other
        /// traversal methods.
        /// </summary>
        public async Task SetDefaultValues()
        {
            if (_hasSingleControl)
            {
                foreach (var child in PageGrid.Children)
                {
                    if (child is BaseControl uc)
                    {
                        await uc.SetDefaultValue();
                    }
                }
            }
            else
            {
                foreach (var columnGrid in ColumnGrids)
                {
                    foreach (var child in columnGrid.Children)
                    {
                        if (child is BaseControl uc)
                        {
                            await uc.SetDefaultValue();
                        }
                    }
                }
            }
        }

        #endregion
    }
}
