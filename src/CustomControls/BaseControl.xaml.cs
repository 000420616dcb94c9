using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using FreshMvvm;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DalvaNex.Client.CustomControls
{
    public partial class BaseControl : Grid, ITextField
    {
        #region properties

        private Func<string, bool> _customControlValidator = null;        
        /// <summary>
        /// -1 means no page field id has been resolved yet; see the PageFieldId getter.
        /// </summary>
        private int _pageFieldId = -1;
        /// <summary>
        /// Starts as true, so setting IsReadOnly to true the first time does nothing and skips the
        /// indicator refreshes. Only a switch to false runs them.
        /// </summary>
        private bool _isReadOnly = true;
        private Label _readOnlyIndicator;
        private View _bodyControl;
        private Label _disabledLabel;
        private bool _isSingleControlOnPage;
        private int _jobMasterId;
        private IFieldHelperService _fieldHelper;
        private IBusinessRuleHelperService _businessRuleHelper;
        private IWizardControl _wizardControl;
        private WizardPageControl _parentPage;
        private int _fieldBinaryDataId;
        private string _fieldName;
        private string _defaultValue;
        private bool _isMandatory;
        private string _fieldLabel;
        private string _placeholder;
        private bool _isBinaryData;
        private bool _isValidatable = true;
        private bool _showPadlockForReadOnlyState = true;
        private bool _useDisabledLabelForReadOnlyState = true;
        private string _text = string.Empty;
        private byte[] _bytes;
        private string _originalText = string.Empty;
        private byte[] _originalBytes;
        private LabelPositionType _labelPosition;
        private PageFieldView _pageFieldInfo;
        private IPageModelCoreMethods _pageModelCoreMethods;
        private int _jobTypeId;
        private List<ParameterView> _jobTypeParameters;

        public BaseControl()
		{
			InitializeComponent ();
		}

        /// <summary>
        /// A custom validator if necessary
        /// </summary>
        public Func<string, bool> CustomControlValidator
        {
            get => _customControlValidator;
            set
            {
                // Delegates compare by target and method, so reassigning the same lambda instance
                // is ignored.
                if (Equals(CustomControlValidator, value)) return;
                _customControlValidator = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Inform the control that it is the only control on the page (changes the layout positioning of the controls)
        /// </summary>
        public bool IsSingleControlOnPage
        {
            get => _isSingleControlOnPage;
            set
            {
                if (_isSingleControlOnPage == value) return;
                _isSingleControlOnPage = value;
                OnPropertyChanged();
            }
        }

        public int JobMasterId
        {
            get => _jobMasterId;
            set
            {
                if (_jobMasterId == value) return;
                _jobMasterId = value;
                OnPropertyChanged();
            }
        }

        public IFieldHelperService FieldHelper
        {
            get => _fieldHelper;
            set
            {
                if (Equals(_fieldHelper, value)) return;
                _fieldHelper = value;
                OnPropertyChanged();
            }
        }

        public IBusinessRuleHelperService BusinessRuleHelper
        {
            get => _businessRuleHelper;
            set
            {
                if (Equals(_businessRuleHelper, value)) return;
                _businessRuleHelper = value;
                OnPropertyChanged();
            }
        }

        public IWizardControl WizardControl
        {
            get => _wizardControl;
            set
            {
                if (Equals(_wizardControl, value)) return;
                _wizardControl = value;
                OnPropertyChanged();
            }
        }

        public WizardPageControl ParentPage
        {
            get => _parentPage;
            set
            {
                if (Equals(_parentPage, value)) return;
                _parentPage = value;
                OnPropertyChanged();
            }
        }

        public int FieldBinaryDataId
        {
            get => _fieldBinaryDataId;
            set
            {
                if (_fieldBinaryDataId == value) return;
                _fieldBinaryDataId = value;
                OnPropertyChanged();
            }
        }

        public int FieldId
        {
            get
            {
                // -1 when no configuration has been assigned.
                var fieldId = -1;
                if (PageFieldInfo != null)
                    fieldId = PageFieldInfo.FieldId;
                return fieldId;
            }
        }

        public int PageFieldId
        {
            get
            {
                // The id is only taken from PageFieldInfo while it is still -1. Once it holds a
                // value, replacing PageFieldInfo does not change it unless it is set back to -1.
                if (_pageFieldId == -1 && PageFieldInfo != null) _pageFieldId = PageFieldInfo.PageFieldId;
                return _pageFieldId;
            }
            set
            {
                if (_pageFieldId == value) return;
                _pageFieldId = value;
                OnPropertyChanged();
            }
        }

        public string FieldName
        {
            get => _fieldName;
            set
            {
                if (string.Equals(_fieldName, value, StringComparison.Ordinal)) return;
                _fieldName = value;
                OnPropertyChanged();
            }
        }

        public virtual string DefaultValue
        {
            get => _defaultValue;
            set
            {
                if (string.Equals(_defaultValue, value, StringComparison.Ordinal)) return;
                _defaultValue = value;
                OnPropertyChanged();
            }
        }

        public bool IsMandatory
        {
            get => _isMandatory;
            set
            {
                if (_isMandatory == value) return;
                _isMandatory = value;
                OnPropertyChanged();
                UpdateMandatoryIndicator();
            }
        }

        public bool IsReadOnly
        {
            get => _isReadOnly;
            set
            {
                if (_isReadOnly == value) return;
                // The order matters. The padlock and disabled label follow the new state first,
                // and then the mandatory indicator, which is hidden while read-only.
                _isReadOnly = value;
                OnPropertyChanged();
                UpdateReadOnlyIndicator();
                RefreshDisabledLabel();
                RefreshDisabledText();
                UpdateMandatoryIndicator();
                UpdateControlReadOnlyState();
            }
        }

        /// <summary>
        /// The label to be shown with the control
        /// </summary>
        public virtual string FieldLabel
        {
            get => _fieldLabel;
            set
            {
                if (string.Equals(_fieldLabel, value, StringComparison.Ordinal)) return;
                _fieldLabel = value;
                OnPropertyChanged();
            }
        }

        public string Placeholder
        {
            get => _placeholder;
            set
            {
                if (string.Equals(_placeholder, value, StringComparison.Ordinal)) return;
                _placeholder = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Desktop is grouped with tablet.
        /// </summary>
        public bool IsTablet => Device.Idiom == TargetIdiom.Tablet || Device.Idiom == TargetIdiom.Desktop;

        public bool IsBinaryData
        {
            get => _isBinaryData;
            set
            {
                if (_isBinaryData == value) return;
                _isBinaryData = value;
                OnPropertyChanged();
            }
        }

        public bool IsValidatable
        {
            get => _isValidatable;
            set
            {
                if (_isValidatable == value) return;
                _isValidatable = value;
                OnPropertyChanged();
            }
        }

        public bool ShowPadlockForReadOnlyState
        {
            get => _showPadlockForReadOnlyState;
            set
            {
                if (_showPadlockForReadOnlyState == value) return;
                _showPadlockForReadOnlyState = value;
                OnPropertyChanged();
            }
        }

        public bool UseDisabledLabelForReadOnlyState
        {
            get => _useDisabledLabelForReadOnlyState;
            set
            {
                if (_useDisabledLabelForReadOnlyState == value) return;
                _useDisabledLabelForReadOnlyState = value;
                OnPropertyChanged();
            }
        }

        public virtual Task UpdateFieldValue(string text, byte[] bytes = null, bool isLoading = false)
        {
            Text = text;
            Bytes = bytes;
            return Task.CompletedTask;
        }

        #endregion

        #region text and binary states

        public virtual string Text
        {
            // A null stored value reads as empty, but HasChanged and the equality check in the
            // setter use the raw field.
            get => _text ?? string.Empty;
            set
            {
                if (string.Equals(_text, value, StringComparison.Ordinal)) return;
                _text = value;
                // HasChanged, DisplayText and DisplayColor all derive from Text, so they are
                // raised here; none of them has a setter of its own.
                OnPropertyChanged(nameof(HasChanged));
                OnPropertyChanged(nameof(DisplayText));
                OnPropertyChanged(nameof(DisplayColor));
                OnPropertyChanged();
            }
        }

        public virtual byte[] Bytes
        {
            get => _bytes;
            set
            {
                _bytes = value;
                OnPropertyChanged();
            }
        }

        #endregion

        #region original text and binary states

        public virtual Task SetOriginalFieldValue(string fieldValue, byte[] fieldValueBytes = null)
        {
            _originalText = fieldValue;
            _originalBytes = fieldValueBytes;
            return Task.CompletedTask;
        }

        public string OriginalText
        {
            get => _originalText;
        }

        public byte[] OriginalBytes
        {
            get => _originalBytes;
        }

        /// <summary>
        /// if the text or bytes has changed since the original state
        /// </summary>
        public bool HasChanged
        {
            // Byte arrays are compared by reference, so a new array with the same contents counts
            // as a change. Null and empty text count as equal.
            get
            {
                // if both would be null or empty, or the text has not changed
                if (StringHelper.IsEmpty(_originalText) && StringHelper.IsEmpty(_text) || _originalText == _text)
                {
                    // then if both bytes are null, or they are the same bytes, then no change
                    if (_originalBytes == null && Bytes == null || _originalBytes == Bytes) return false;
                }

                // otherwise there is definitely a change
                return true;
            }
        }
        #endregion

        /// <summary>
        /// The default value is applied before the indicators refresh, so they reflect it.
        /// </summary>
        public virtual async Task Initialize()
        {
            await SetDefaultValue();
            UpdateMandatoryIndicator();
            RefreshDisabledLabel();
            RefreshDisabledText();
            UpdateReadOnlyIndicator();
        }

        public virtual async Task SetDefaultValue()
        {
            var defaultValue = await GetDefaultValue();
            // An empty default leaves the current value untouched. It is applied as loading, so no
            // SourceChanged rules fire.
            if (StringHelper.NotEmpty(defaultValue)) await UpdateFieldValue(defaultValue, null, true);
        }

        public virtual async Task<string> GetDefaultValue()
        {
            // get the raw configured default value
            var defaultValue = FieldHelper.GetPageFieldParameter(PageFieldInfo, PageFieldParameterType.TextboxDefaultValue, "");

            // apply any business rule macro's that need expanding
            return await BusinessRuleHelper.ExpandMacro(defaultValue);
        }

        public virtual async Task<bool> Validate(bool validateHiddenFields)
        {
            var ret = true;
            var validateMessage = string.Empty;

            // custom validators if supplied, override the default validators
            if (CustomControlValidator != null)
            {
                // A custom validator replaces everything below. The mandatory checks and the
                // Validate business rules do not run when one is set.
                return CustomControlValidator(Text);
            }            

            // no need to check the validity of readonly fields or hidden fields
            if (IsValidatable && IsVisible && !IsReadOnly)
            {
                // CASE 1 - is mandatory
                if (IsMandatory)
                {
                    // if it is binary content
                    if (IsBinaryData)
                    {
                        // if it is null, then no file has been selected
                        if (Bytes == null) ret = false;
                    }
                    // if it is a grid control
                    else if (this is IGridField gridControl)
                    {
                        // get the number of rows in the grid
                        if (gridControl.CountAllGridRows() < 1) ret = false;
                    }
                    // if it is any other text box
                    else
                    {
                        // if there is not any text
                        if (string.IsNullOrEmpty(Text)) ret = false;
                    }
                }
            }

            // if they have not entered anything and it is mandatory then show a message
            if (!ret)
            {
                // allow it to have been set by another check before hand
                if(StringHelper.IsEmpty(validateMessage)) validateMessage = "Please enter something in the " + FieldLabel + " field";
            }
            // if all is good then run any business rules validation if there are any, and if forcing validation of hidden fields then don't check the visibility
            else if (IsVisible || validateHiddenFields)
            { 
                // Validate business rules only run once the mandatory checks pass. Their result
                // becomes the overall result.
                ret = await FireBusinessRules(BusinessRuleCategoryType.Validate);
            }

            return ret;
        }

        public virtual LabelPositionType LabelPosition
        {
            get => _labelPosition;
            set
            {
                if (_labelPosition == value) return;
                _labelPosition = value;
                OnPropertyChanged();
            }
        }

        public virtual string DisplayText => Text;

        /// <summary>
        /// Both resource keys must exist in the application resources; the indexer throws
        /// otherwise.
        /// </summary>
        public virtual Color DisplayColor =>
            !StringHelper.IsEmpty(Text)
                ? (Color) Application.Current.Resources["ThemedTextColor"]
                : (Color) Application.Current.Resources["ThemedHintColor"];

        public virtual bool IsFieldVisible
        {
            get
            {
                var visible = false;
                if (PageFieldInfo != null)
                    visible = PageFieldInfo.IsVisible;
                return visible;
            }
        }

        public virtual string GetControlValue()
        {
            return Text;
        }

        public virtual byte[] GetControlValueBytes()
        {
            return Bytes;
        }

        public PageFieldView PageFieldInfo
        {
            get => _pageFieldInfo;
            set
            {
                if (Equals(_pageFieldInfo, value)) return;
                _pageFieldInfo = value;
                OnPropertyChanged(nameof(FieldId));
                OnPropertyChanged(nameof(PageFieldId));
                OnPropertyChanged(nameof(IsFieldVisible));
                OnPropertyChanged(nameof(PageFieldInfo));
            }
        }

        /// <summary>
        /// Properties are copied from the config before Initialize, which reads IsReadOnly and
        /// IsMandatory.
        /// </summary>
        public async Task SetPageFieldInfo(PageFieldView pageFieldView)
        {
            PageFieldInfo = pageFieldView;
            UpdateFieldProperties();
            await Initialize();
        }

        public IPageModelCoreMethods PageModelCoreMethods
        {
            get => _pageModelCoreMethods;
            set
            {
                if (Equals(_pageModelCoreMethods, value)) return;
                _pageModelCoreMethods = value;
                OnPropertyChanged();
            }
        }

        public int JobTypeId
        {
            get => _jobTypeId;
            set
            {
                if (_jobTypeId == value) return;
                _jobTypeId = value;
                OnPropertyChanged();
            }
        }

        public List<ParameterView> JobTypeParameters
        {
            get => _jobTypeParameters;
            set
            {
                if (Equals(JobTypeParameters, value)) return;
                _jobTypeParameters = value;
                OnPropertyChanged();
            }
        }

        #region validation and updates

        /// <summary>
        /// An opportunity to override the default behaviour of the control based on some configuration
        /// </summary>
        public virtual void ResetControlBehaviour()
        {
            // set its visiility based on the configuration
            IsVisible = PageFieldInfo.IsVisible;

            // set its readonly status based on the configuration
            IsReadOnly = PageFieldInfo.IsReadOnly;

            // if it is not readonly
            if (!IsReadOnly)
            {
                // the mandatory status from the field configuration
                IsMandatory = PageFieldInfo.IsMandatory;
            }
            // otherwise if it is readonly, it cant be mandatory
            else
            {
                // so be sure it is not mandatory
                IsMandatory = false;
            }
        }

        #endregion

        #region control updates & read only

        /// <summary>
        /// LabelPosition must be set before AddLabel, which reads it. AddLabel appends a new labels
        /// grid on every call, so calling this twice adds a second one. At the end IsMandatory
        /// takes the configured value whatever the read-only state. The indicator stays transparent
        /// while read-only.
        /// </summary>
        public virtual void UpdateFieldProperties()
        {
            if (PageFieldInfo != null)
            {
                // set if the control is visible by default
                IsVisible = PageFieldInfo.IsVisible;

                // set the name
                FieldName = PageFieldInfo.FieldName;

                // set the field label
                FieldLabel = PageFieldInfo.FieldLabel;

                // set the placeholder
                Placeholder = PageFieldInfo.ToolTip;

                // set the label position
                LabelPosition = GetLabelPosition();

                // add the optional label to the control
                AddLabel();

                // set if the control is readonly or not
                IsReadOnly = PageFieldInfo.IsReadOnly;

                // if it is not readonly
                if (!IsReadOnly)
                {
                    // set the mandatory status
                    IsMandatory = PageFieldInfo.IsMandatory;
                }

                // binary content must always, at the very least, be an empty byte array
                if (IsBinaryData)
                {
                    // An empty array is not null, so Validate treats it as a selected file.
                    // UpdateMandatoryIndicator needs a length above zero, so it still shows
                    // invalid.
                    Bytes = new byte[0];
                }

                // set the mandatory status
                IsMandatory = PageFieldInfo.IsMandatory;
            }
        }

        private LabelPositionType GetLabelPosition()
        {
            // The configured id is cast straight to the enum. An id with no matching member keeps
            // its numeric value and matches none of the positions below.
            var position = (LabelPositionType)PageFieldInfo.LabelPositionTypeId;

            // if we have a single control on the page, don't show the label.  
            // or if it is a control type that shows the field label itself then hide the text field label
            if (IsSingleControlOnPage || PageFieldInfo.FieldTypeId == (int)ControlType.Button ||
                PageFieldInfo.FieldTypeId == (int)ControlType.Instruction || PageFieldInfo.FieldTypeId == (int)ControlType.LinkButton)
            {
                // Buttons, instructions and link buttons get no label here. The same three types
                // are also special-cased in FireBusinessRules.
                position = LabelPositionType.None;
            }

            // if we are on a mobile phone, then always use top position for labels even if the configuration doesnt match
            if (Device.Idiom == TargetIdiom.Phone && position == LabelPositionType.Left)
            {
                // Only Left is moved to Top on phones. None and Top are kept.
                position = LabelPositionType.Top;
            }

            return position;
        }

        public virtual void UpdateReadOnlyIndicator()
        {
            if (ShowPadlockForReadOnlyState && _readOnlyIndicator != null)
            {
                _readOnlyIndicator.IsVisible = IsReadOnly;
            }
        }

        /// <summary>
        /// show or hide the disabled label vs the actual body control based on the readonly state
        /// </summary>
        public virtual void RefreshDisabledLabel()
        {
            if (UseDisabledLabelForReadOnlyState && _disabledLabel != null)
            {
                // _bodyControl is set in AddBodyControl, which is also the only place
                // _disabledLabel is created. So a non-null disabled label means a body control
                // exists.
                _bodyControl.IsVisible = !IsReadOnly;
                _disabledLabel.IsVisible = IsReadOnly;
            }
        }

        public virtual void RefreshDisabledText()
        {            
            if (UseDisabledLabelForReadOnlyState && _disabledLabel != null)
            {
                // this has to be done on the main thread
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // When there is no value, the placeholder is shown instead.
                    _disabledLabel.Text = StringHelper.NotEmpty(DisplayText) ? DisplayText : Placeholder;
                });
            }
        }

        protected virtual bool CheckIfValid()
        {
            var check = true;
            if (CustomControlValidator != null)
            {
                check = CustomControlValidator(Text);
            }
            return check;
        }

        public virtual void UpdateControlReadOnlyState()
        {
        }

        /// <summary>
        /// Some controls may needs to store some states so the 'display values' may be clearer/cleaner or more custom as a result of control values
        /// </summary>
        public virtual void StoreInitialState()
        {
        }

        /// <summary>
        /// Reset the field to blank
        /// </summary>
        /// <returns></returns>
        public virtual async Task Reset()
        {
            // Passed as loading, so resetting does not fire SourceChanged rules.
            await UpdateFieldValue(string.Empty, null, true);
        }

        public virtual void UpdateMandatoryIndicator()
        {
            Color indicatorColor;

            // Exact type comparison, so subclasses of ButtonControl or InstructionControl still
            // get an indicator.
            var not_suitable = this.GetType() == typeof(ButtonControl) || this.GetType() == typeof(InstructionControl);
            if (not_suitable)
            {
                return;
            }

            if (IsMandatory && !IsReadOnly)
            {
                var isValid = true;

                if (IsBinaryData)
                {
                    isValid = CheckIfValid() && Bytes != null && Bytes.Length > 0;
                }
                else if (this is IGridField gridControl)
                {
                    isValid = CheckIfValid() && gridControl.CountAllGridRows() > 0;
                }
                else if (this is GpsControl gpsControl)
                {
                    // GPS controls have no text or bytes check. Only a custom validator can mark
                    // them invalid, and without one they always show as valid.
                    isValid = CheckIfValid();
                }
                else
                {
                    isValid = CheckIfValid() && StringHelper.NotEmpty(Text);
                }

                indicatorColor = isValid
                    ? (Color) Application.Current.Resources["MandatoryValidColor"]
                    : (Color) Application.Current.Resources["MandatoryInvalidColor"];
            }
            else
            {
                indicatorColor = Color.Transparent;
            }

            // this has to be done on the main thread
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // Queued to the UI thread. The colour is captured now, so a later call can still
                // be overtaken by an earlier queued one only if the dispatcher reorders, which it
                // does not.
                MandatoryIndicator.BackgroundColor = indicatorColor;
            });

        }

        /// <summary>
        /// Used to refresh the control based on it's own internal state.  It can call it's own logic to correctly set its values
        /// </summary>
        public virtual void Refresh()
        {
        }

        private void AddLabel()
        {
            // if we are going to display the label above the control itself
            // update the ColumnDefinitions within the main grid so it doesnt reserve any space for a label
            if (LabelPosition == LabelPositionType.Top)
            {
                // Relies on the XAML grid having at least two columns and two rows, because index
                // 1 is used directly.
                ColumnDefinitions[1].Width = 0;
            }

            // if we are not going to use a label then the column only takes the space it needs
            if (LabelPosition == LabelPositionType.None)
            {
                ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Auto);
            }

            // set the widths of the columns
            var width1Unit = LabelPosition == LabelPositionType.Left ? GridUnitType.Star : GridUnitType.Auto;
            var width2Unit = LabelPosition == LabelPositionType.Top ? GridUnitType.Star : GridUnitType.Auto;

            // set what cells are used for the 2 columns
            var cellNum1 = LabelPosition == LabelPositionType.Left ? 1 : 0;
            var cellNum2 = LabelPosition == LabelPositionType.Top ? 1 : 0;

            // create the labels grid
            var labelsGrid = new Grid {ColumnSpacing = 0};

            // set the columns based on the layout position setting
            labelsGrid.ColumnDefinitions.Add(new ColumnDefinition
                {Width = new GridLength(1, width1Unit)});
            // With None only one column exists, which is why the label is not added below either.
            if (LabelPosition != LabelPositionType.None)
                labelsGrid.ColumnDefinitions.Add(new ColumnDefinition
                    {Width = new GridLength(1, width2Unit)});
            
            // add the Read Only indicator
            if (ShowPadlockForReadOnlyState)
            {
                _readOnlyIndicator = new Label();
                _readOnlyIndicator.Style = (Style) Application.Current.Resources["IconLabelComplementarySmall"];
                // The glyph depends on the icon font set by the IconLabelComplementarySmall style.
                _readOnlyIndicator.Text = "\udb80\udf3e";
                labelsGrid.Children.Add(_readOnlyIndicator, cellNum1, 0);
            }            

            // add the control's label
            if (LabelPosition != LabelPositionType.None)
            {
                var label = new Label();
                label.Style = (Style) Application.Current.Resources["ControlLabel"];
                label.Text = FieldLabel;
                labelsGrid.Children.Add(label, cellNum2, 0);
            }
            
            // add the labelsGrid which is 1 row, several columns wide, into the main grid
            // the row this goes into and column to start in is dependant on the layout position
            var colNum = LabelPosition == LabelPositionType.Top ? 2 : 1;
            var rowNum = LabelPosition == LabelPositionType.Top ? 0 : 1;
            Children.Add(labelsGrid, colNum, rowNum);
        }

        public async Task ControlValueChanged(bool isLoading = false)
        {
            RefreshDisabledText();
            UpdateMandatoryIndicator();
            await UpdatePageTitle();
            // While loading, the display and indicator are refreshed, but SourceChanged rules are
            // not fired. This keeps loading a job from triggering rule side effects.
            if (!isLoading)
            {
                await FireBusinessRules();
            }
        }

        public async Task FireBusinessRules()
        {
            await FireBusinessRules(BusinessRuleCategoryType.Event, TriggerEventType.SourceChanged);
        }

        public async Task<bool> FireBusinessRules(BusinessRuleCategoryType categoryType, TriggerEventType eventType = TriggerEventType.None, bool isScaffolding = false)
        {
            var ruleSuccess = true;
            if (PageFieldInfo != null)
            {
                // some control types always run their business rules in their own methods
                var handledByAnotherMethod = PageFieldInfo.FieldTypeId == (int)ControlType.Instruction;

                // others run them in their own methods unless it is a source changed event that is not scaffolding
                if (PageFieldInfo.FieldTypeId == (int)ControlType.Button && (eventType != TriggerEventType.SourceChanged || isScaffolding))
                {
                    handledByAnotherMethod = true;
                }
                if (PageFieldInfo.FieldTypeId == (int)ControlType.LinkButton && (eventType != TriggerEventType.SourceChanged || isScaffolding))
                {
                    handledByAnotherMethod = true;
                }

                if (!handledByAnotherMethod)
                {
                    var value = GetControlValue();
                    // With no PageFieldInfo nothing runs and the result is true.
                    ruleSuccess = await BusinessRuleHelper.FireBusinessRules(PageFieldInfo.BusinessRules, PageFieldId, value,
                        categoryType, eventType, isScaffolding);
                }
            }
            return ruleSuccess;
        }

        public async Task<bool> FireFocusFieldRules(TriggerEventType eventType)
        {
            var ruleSuccess = true;
            if (PageFieldInfo != null)
            {
                foreach (var rule in PageFieldInfo.BusinessRules)
                {
                    // Only FocusField rules whose triggers include this event run. Each is fired
                    // alone with event None, and the result of the last match wins. With no match
                    // the result is true.
                    if (rule.BusinessRuleTypeId == (int)BusinessRuleType.FocusField &&
                        rule.TriggerEventTypeIds.Contains((int) eventType))
                    {
                        var value = GetControlValue();
                        var rules = new List<BusinessRuleView>();
                        rules.Add(rule);
                        ruleSuccess = await BusinessRuleHelper.FireBusinessRules(rules, PageFieldId, value,
                            BusinessRuleCategoryType.Event, TriggerEventType.None, false);
                    }
                }
            }
            return ruleSuccess;
        }

        #endregion

        #region Methods from PageModel

        /// <summary>
        /// Returns false when either name is empty, so two empty names never match.
        /// </summary>
        public bool IsRequiredControl(string controlName)
        {
            var required = false;
            if (StringHelper.NotEmpty(FieldName) && StringHelper.NotEmpty(controlName))
            {
                required = StringHelper.SameAs(FieldName, controlName);
            }
            return required;
        }

        public bool IsRequiredControl(int controlId)
        {
            var required = false;
            // Zero on either side is treated as no id and never matches. -1 is not excluded.
            if (PageFieldId != 0 && controlId != 0)
            {
                required = PageFieldId == controlId;
            }
            return required;
        }

        public virtual void Clear()
        {
            if (IsBinaryData)
            {
                // Clearing binary data leaves Bytes null. That differs from the empty array set in
                // UpdateFieldProperties, and mandatory checks treat the two differently.
                Bytes = null;
            }
            else
            {
                Text = string.Empty;
            }
        }

        /// <summary>
        /// Load data into the control for a job
        /// </summary>
        /// <param name="job"></param>
        /// <returns></returns>
        public virtual async Task LoadData(JobMasterView job)
        {
            // if there is no field data to work with then no need to continue
            if (job.FieldDetails == null) return;

            // always set the job master id
            JobMasterId = job.JobMasterId;

            var loadFieldValue = false;
            // Starts from the current text, so if nothing matches below, the control keeps what it
            // already shows.
            var fieldValue = Text;
            byte[] fieldValueBytes = null;

            // first look for the field value based on the page field id
            foreach (var item in job.FieldDetails)
            {
                if (item.PageFieldId == PageFieldId)
                {
                    loadFieldValue = true;
                    // The first matching entry wins. A null stored value loads as empty.
                    fieldValue = item.FieldValue ?? string.Empty;
                    break;
                }
            }

            // if we couldn't find it based on the page field id, look based on the field name
            if (!loadFieldValue)
            {
                foreach (var item in job.FieldDetails)
                {
                    // This fallback by name only runs when no entry matched the page field id.
                    if (StringHelper.SameAs(item.FieldName, FieldName))
                    {
                        loadFieldValue = true;
                        fieldValue = item.FieldValue ?? string.Empty;
                        break;
                    }
                }
            }

            // if this is a special system field then work out what the value should be
            if (PageFieldInfo.IsSystemField)
            {
                if (StringHelper.SameAs(PageFieldInfo.FieldName, "JobPriorityTypeId"))
                {
                    // need to load the 'key' into the field
                    fieldValue = await FieldHelper.GetJobPriorityKeyById(job.JobPriorityTypeId);
                }
                else
                {
                    fieldValue = FieldHelper.GetSystemField(PageFieldInfo.FieldName, fieldValue, job);
                }

                loadFieldValue = true;
            }

            // if this is a binary control then we need to get the binary content as well
            if (IsBinaryData && job.FieldBinaryData != null)
            {
                foreach (var item in job.FieldBinaryData)
                {
                    // Matched by page field id only, with no fallback by name. FieldBinaryDataId
                    // is kept so GetFieldBinary writes back to the same record.
                    if (item.PageFieldId == PageFieldId)
                    {
                        loadFieldValue = true;
                        FieldBinaryDataId = item.Id;
                        fieldValueBytes = item.FieldValueBytes;
                        break;
                    }
                }
            }

            // The original value is recorded after the update with the same text and bytes. This
            // makes HasChanged false straight after loading.
            if (loadFieldValue)
            {
                // update the text (can update without databinding)
                await UpdateFieldValue(fieldValue, fieldValueBytes, true);

                // set the original field value & bytes
                await SetOriginalFieldValue(fieldValue, fieldValueBytes);
            }
        }

        /// <summary>
        /// Add the actual control in
        /// </summary>
        /// <param name="control"></param>
        /// <param name="isSingleControlOnPage"></param>
        public void AddBodyControl(View control, bool isSingleControlOnPage = false)
        {
            _bodyControl = control;

            // if this is the only control on the page then allow it room to overflow into the bottom spacing row
            if (isSingleControlOnPage)
            {
                // The body row stretches only when this argument is true; the
                // IsSingleControlOnPage property is not consulted here.
                RowDefinitions[1].Height = new GridLength(1, GridUnitType.Star);
            }

            // Any previous body control is removed, so calling this again replaces the body rather
            // than adding to it.
            BodyGrid.Children.Clear();
            BodyGrid.Children.Add(_bodyControl);

            // no real need to create the disabled label if we are not using it
            if (UseDisabledLabelForReadOnlyState)
            {
                // Starts hidden; RefreshDisabledLabel toggles it against the body control.
                _disabledLabel = new Label();
                _disabledLabel.IsVisible = false;
                _disabledLabel.Style = (Style) Application.Current.Resources["DisabledControlLabel"];

                BodyGrid.Children.Add(_disabledLabel);
            }
        }

        public virtual JobFieldDetailView GetFieldData()
        {
            var fieldData = new JobFieldDetailView
            {
                PageFieldId = PageFieldId,
                FieldName = FieldName,
                FieldValue = Text,
                IsSystemField = PageFieldInfo.IsSystemField
            };
            return fieldData;
        }

        public JobFieldBinaryData GetFieldBinary()
        {
            var fieldData = new JobFieldBinaryData
            {
                Id = FieldBinaryDataId,
                PageFieldId = PageFieldId,
                FieldValueBytes = Bytes
            };
            return fieldData;
        }

        protected bool GetJobTypeParameterBool(JobTypeParameterTypes type)
        {
            var ret = false;

            // JobTypeParameters must be set, since Find on null throws. A missing parameter reads
            // as false.
            var parameter = JobTypeParameters.Find(param => param.TypeId == (int) type);
            if (parameter != null)
            {
                // Only "Y" counts as true, compared through StringHelper.SameAs.
                ret = StringHelper.SameAs(parameter.Value, "Y");
            }

            return ret;
        }
      
        public virtual void SetFocus()
        {
            
        }

        #endregion

        #region Private methods

        private async Task UpdatePageTitle()
        {
            if (PageFieldInfo != null && PageFieldInfo.IsSystemField)
            {
                var updateTitle = false;
                var controlValue = GetControlValue();
                if (StringHelper.SameAs(PageFieldInfo.FieldName, "JobAddress"))
                {
                    var showJobAddress = await FieldHelper.GetSystemSettingBool("ShowJobAddressInPageTitle");
                    if (showJobAddress)
                    {                        
                        // WizardControl and its JobData must be set for system fields named
                        // JobAddress or JobDescription.
                        WizardControl.JobData.JobAddress = controlValue;
                        updateTitle = true;
                    }
                }
                if (StringHelper.SameAs(PageFieldInfo.FieldName, "JobDescription"))
                {
                    var showJobDesc = await FieldHelper.GetSystemSettingBool("ShowJobDescriptionInPageTitle");
                    if (showJobDesc)
                    {
                        WizardControl.JobData.JobDescription = controlValue;
                        updateTitle = true;
                    }
                }
                // The title refreshes once, even when both settings changed a value.
                if (updateTitle)
                {
                    FieldHelper.RefreshPageTitle();
                }
            }
        }

        #endregion
	}
}
