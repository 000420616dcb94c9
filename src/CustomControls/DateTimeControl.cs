/*
 * Runs a date, time or date-time field whose value is a text string shown on a DateTimeBase
 * button, with optional Now and Delete buttons. Tapping the date button pushes
 * DateTimePickerPageModel with an OnChange callback, and the picked text comes back through that
 * callback. Now, Delete and the picker all route through UpdateFieldValue, which sets Text,
 * refreshes the label and notifies ControlValueChanged on the main thread. DateTimeType,
 * ShowNowButton and ShowDeleteButton read their page field parameter once and cache the result.
 * The label shows Text formatted for the type, or a translated message when the value is empty.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Models;
using DalvaNex.Client.PageModels;
using DalvaNex.Client.Helpers;

namespace DalvaNex.Client.CustomControls
{
    public class DateTimeControl : BaseControl
    {
        private Command _selectDateCommand;
        private Command _setNowCommand;
        private Command _clearDateCommand;

        private DateTimeBase _baseControl;
        public DateTimeBase BaseControl
        {
            get => _baseControl;
            set
            {
                if (Equals(_baseControl, value))
                {
                    return;
                }

                _baseControl = value;
                OnPropertyChanged();
            }
        }

        public DateTimeControl()
        {
            AddBaseControl();
        }

        private void AddBaseControl()
        {
            BaseControl = new DateTimeBase();
            BaseControl.Margin = new Thickness(0, 0, 5, 0);

            AddBodyControl(BaseControl);
        }

        public override async Task UpdateFieldValue(string text, byte[] bytes, bool isLoading)
        {
            // The steps run in order on the main thread: the label is built from the new Text
            // before listeners are notified.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                this.Text = text;
                this.RefreshText();
                await this.ControlValueChanged(isLoading);
            });
        }

        public override async Task Initialize()
        {
            UseDisabledLabelForReadOnlyState = false;

            // The label and placeholder are set first; both depend on DateTimeType, which is
            // resolved and cached on first use.
            RefreshText();

            Placeholder = GetEmptyText();

            BaseControl.DateButton.TapCommand = this.SelectDateCommand;

            BaseControl.NowButton.IsVisible = this.ShowNowButton;
            // The tap recognizer is added only when the button is shown.
            if (this.ShowNowButton)
            {
                BaseControl.NowButton.GestureRecognizers.Add(new TapGestureRecognizer { Command = this.SetNowCommand });
            }

            BaseControl.DeleteButton.IsVisible = this.ShowDeleteButton;
            if (this.ShowDeleteButton)
            {
                BaseControl.DeleteButton.GestureRecognizers.Add(new TapGestureRecognizer { Command = this.ClearDateCommand });
            }

            await base.Initialize();
        }

        public override async Task<string> GetDefaultValue()
        {
            string defaultValue = FieldHelper.GetPageFieldParameter(this.PageFieldInfo, PageFieldParameterType.DateTimeDefaultValue);
            // The configured default is returned only after it passes through ExpandMacro.
            return await BusinessRuleHelper.ExpandMacro(defaultValue);
        }

        public override void RefreshDisabledLabel()
        {
            this.BaseControl.DateButton.IsReadOnly = this.IsReadOnly;

            // Only visible buttons get the disabled or enabled icon style; hidden ones are left
            // unchanged.
            if (BaseControl.NowButton.IsVisible)
            {
                BaseControl.NowButton.Style = this.IsReadOnly ? (Style)Application.Current.Resources["IconLabelAccentLargeDisabled"] : (Style)Application.Current.Resources["IconLabelAccentLarge"];
            }
            if (BaseControl.DeleteButton.IsVisible)
            {
                BaseControl.DeleteButton.Style = this.IsReadOnly ? (Style)Application.Current.Resources["IconLabelAccentLargeDisabled"] : (Style)Application.Current.Resources["IconLabelAccentLarge"];
            }
        }

        private void RefreshText()
        {
            BaseControl.DateButton.LabelText = this.DisplayText;
        }

        /// <summary>
        /// Each command is created on first access and then reused, so Initialize binds the same
        /// instances every time.
        /// </summary>
        public Command SelectDateCommand => _selectDateCommand ?? (_selectDateCommand = new Command(async () => await SelectDate()));
        public Command SetNowCommand => _setNowCommand ?? (_setNowCommand = new Command(async () => await SetNow()));
        public Command ClearDateCommand => _clearDateCommand ?? (_clearDateCommand = new Command(async () => await ClearDate()));

        private async Task SetNow()
        {
            if (IsReadOnly)
            {
                return;
            }

            // The current time is taken in UTC before it is converted to the stored string.
            string text = DateHelper.DateTimeToString(DateTime.UtcNow, false);
            await UpdateFieldValue(text, null, false);
        }

        private async Task ClearDate()
        {
            if (IsReadOnly)
            {
                return;
            }

            // An empty value makes DisplayText fall back to the translated empty message.
            await UpdateFieldValue(string.Empty, null, false);
        }

        private async Task SelectDate()
        {
            if (IsReadOnly)
            {
                return;
            }

            // With no page navigation available, the picker cannot be opened, so the tap does
            // nothing.
            if (this.PageModelCoreMethods == null)
            {
                return;
            }
            
            // OnChange hands the picker's result back into UpdateFieldValue with isLoading false,
            // so it counts as a user change.
            DateTimeInitData initData = new DateTimeInitData
            {
                DateTimeType = this.DateTimeType,
                PageTitle = FieldLabel,
                Text = this.Text,
                OnChange = this.OnChange
            };

            await this.PageModelCoreMethods.PushPageModel<PageModels.DateTimePickerPageModel>(initData, true);
        }

        private DateTimeType? _dateTimeType;
        public DateTimeType DateTimeType
        {
            get
            {
                if(_dateTimeType == null)
                {
                    // "DATETIME" is passed as the fallback when the parameter is absent. The
                    // parsed type is cached, so later parameter changes are not seen.
                    string fieldParameter = FieldHelper.GetPageFieldParameter(this.PageFieldInfo, PageFieldParameterType.DateTimeType, "DATETIME");
                    _dateTimeType = Enums.DateTimeTypeHelper.GetDateTimeType(fieldParameter);
                }

                return _dateTimeType.Value;
            }
        }

        private bool? _showNowButton;
        public bool ShowNowButton
        {
            get
            {
                if(_showNowButton == null)
                {
                    // "N" is passed as the fallback for a missing parameter. The same caching
                    // applies to ShowDeleteButton below.
                    string fieldParameter = FieldHelper.GetPageFieldParameter(this.PageFieldInfo, PageFieldParameterType.ShowNowButton, "N");
                    _showNowButton = StringHelper.ToBool(fieldParameter);
                }
                return _showNowButton.Value;
            }
        }

        private bool? _showDeleteButton;
        public bool ShowDeleteButton
        {
            get
            {
                if (_showDeleteButton == null)
                {
                    string fieldParameter = FieldHelper.GetPageFieldParameter(this.PageFieldInfo, PageFieldParameterType.ShowDeleteButton, "N");
                    _showDeleteButton = StringHelper.ToBool(fieldParameter);
                }
                return _showDeleteButton.Value;
            }
        }

        private async Task OnChange(string text)
        {
            await UpdateFieldValue(text, null, false);
        }

        public override string DisplayText
        {
            get
            {
                // Non-empty text is formatted according to DateTimeType. For example, a Date-type
                // field shows only the date part that FormatDateTimeStringForDisplay produces.
                if (!StringHelper.IsEmpty(this.Text))
                {
                    return DateHelper.FormatDateTimeStringForDisplay(this.Text, this.DateTimeType);
                }

                return GetEmptyText();
            }
        }

        private string GetEmptyText()
        {
            string emptyText = string.Empty;

            // Each type maps to a translation key. A type not listed here leaves the key empty,
            // and that empty key is what gets passed to GetTranslation.
            switch (DateTimeType)
            {
                case DateTimeType.DateTime:
                    emptyText = "NoDateAndTimeSelected";
                    break;
                case DateTimeType.Date:
                    emptyText = "NoDateSelected";
                    break;
                case DateTimeType.Time:
                    emptyText = "NoTimeSelected";
                    break;
            }

            return FieldHelper.GetTranslation(emptyText);
        }
    }
}
