/*
 * Shows a CheckBox as a field whose text value is "Y" or "N". Text is computed from IsChecked, and
 * setting Text sets IsChecked only when the value is "Y". Initialize subscribes to CheckedChanged,
 * applies the style and loads the default through UpdateFieldValue with loading on, then calls the
 * base Initialize. IsLoading is true while a value is being written, so the change handler can
 * tell a load from a user toggle. Teardown removes the handler.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DalvaNex.Client.CustomControls
{
    public class CheckboxControl : BaseControl, ITeardown
    {
        private CheckBox _baseControl;
        public CheckBox BaseControl
        {
            get => _baseControl;
            set
            {
                if (Equals(_baseControl, value))
                {
                    return;
                }

                _baseControl = value;
                // Text is computed from the CheckBox, so swapping the CheckBox also changes Text.
                OnPropertyChanged(nameof(Text));
                OnPropertyChanged();
            }
        }

        public CheckboxControl()
        {
            AddBaseControl();
        }

        private void AddBaseControl()
        {
            BaseControl = new CheckBox();
            AddBodyControl(BaseControl);
        }

        public override async Task Initialize()
        {
            UseDisabledLabelForReadOnlyState = false;

            // The handler is attached before SetDefaultValue. A default that changes the checked
            // state therefore reaches ControlValueChanged with IsLoading true.
            BaseControl.CheckedChanged += OnCheckedChanged;
            BaseControl.Style = (Style) Application.Current.Resources["CheckboxControl"];

            await SetDefaultValue();

            await base.Initialize();
        }

        public override async Task SetDefaultValue()
        {
            string defaultValue = FieldHelper.GetPageFieldParameter(this.PageFieldInfo, Enums.PageFieldParameterType.CheckboxDefaultValue);

            await UpdateFieldValue(defaultValue, null, true);
        }

        public override void UpdateReadOnlyIndicator()
        {
            base.UpdateReadOnlyIndicator();
            // Disabling the CheckBox stops the user from toggling it while the field is read-only.
            BaseControl.IsEnabled = !IsReadOnly;
        }

        private async void OnCheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            // The handler reads IsLoading while the Text setter is still running, before
            // UpdateFieldValue's finally block resets it.
            await ControlValueChanged(IsLoading);
        }

        public override string Text
        {
            // The getter ignores base.Text. Any stored value other than "Y", such as "yes" or "N",
            // reads back as "N".
            get
            {
                if (BaseControl.IsChecked)
                {
                    return "Y";
                }

                return "N";
            }
            set
            {
                base.Text = value;
                BaseControl.IsChecked = value.SameAs("Y");
            }
        }

        /// <summary>
        /// The bytes argument is not used. The Text assignment is marshalled to the main thread
        /// because it changes the CheckBox.
        /// </summary>
        public override async Task UpdateFieldValue(string text, byte[] bytes, bool isLoading)
        {
            try
            {
                IsLoading = isLoading;
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    Text = text;
                });
            }
            finally
            {
                // The flag is reset in finally, so a failed write does not leave later user
                // toggles flagged as loads.
                IsLoading = false;
            }
        }

        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                if (_isLoading == value)
                {
                    return;
                }

                _isLoading = value;
                OnPropertyChanged();
            }
        }

        public void Teardown()
        {
            BaseControl.CheckedChanged -= OnCheckedChanged;
        }
    }
}
