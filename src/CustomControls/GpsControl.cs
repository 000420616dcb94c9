/*
 * Shows and edits a GPS location field whose value is stored as text in the form
 * "Latitude=…|Longitude=…". A GpsBase view is built in the constructor and hosted as the body. Two
 * buttons in that view share one command, which reads the current location through FieldHelper and
 * stores it in Text. The label shows "lat, lon", or a translated placeholder when neither
 * coordinate is set. Each change, whether from a tap, from the initial load or from
 * UpdateFieldValue, goes through OnChange, which refreshes the label and then reports the change
 * to the base control.
 */
using System.Threading.Tasks;
using DalvaNex.Client.Helpers;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DalvaNex.Client.CustomControls
{
    public class GpsControl : BaseControl
    {
        /// <summary>
        /// Created on first use by ButtonTappedCommand, so LocationButton and HereButton share the
        /// same instance.
        /// </summary>
        Command _buttonTappedCommand;

        GpsBase _baseControl;
        public GpsBase BaseControl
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

        /// <summary>
        /// The starting value has both coordinates at "0", which GetIsEmptyText treats as no
        /// location.
        /// </summary>
        string _text = "Latitude=0|Longitude=0";
        public GpsControl() => AddBaseControl();

        void AddBaseControl()
        {
            BaseControl = new GpsBase();
            AddBodyControl(BaseControl, false);
        }

        /// <summary>
        /// The buttons are wired before base initialisation. OnChange(true) runs last so the label
        /// shows the current Text and the base sees this as a loading change rather than a user
        /// edit.
        /// </summary>
        public override async Task Initialize()
        {
            UseDisabledLabelForReadOnlyState = false;

            BaseControl.LocationButton.TapCommand = ButtonTappedCommand;
            BaseControl.HereButton.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = ButtonTappedCommand
            });

            await base.Initialize();
            await OnChange(true);
        }

        /// <summary>
        /// Read-only state is shown by switching the HereButton style and passing the flag to
        /// LocationButton. The disabled label is turned off in Initialize.
        /// </summary>
        public override void RefreshDisabledLabel()
        {
            BaseControl.LocationButton.IsReadOnly = IsReadOnly;
            BaseControl.HereButton.Style = IsReadOnly
                ? (Style)Application.Current.Resources["IconLabelAccentLargeDisabled"]
                : (Style)Application.Current.Resources["IconLabelAccentLarge"];
        }

        public Command ButtonTappedCommand => _buttonTappedCommand ??= new Command(async () => await ButtonTapped());

        async Task ButtonTapped()
        {
            // Taps are ignored while read-only, so the stored location cannot be replaced.
            if (!IsReadOnly)
            {
                Text = await FieldHelper.GetCurrentLocation();
                await OnChange(false);
            }
        }

        async Task OnChange(bool isLoading)
        {
            BaseControl.LocationButton.LabelText = DisplayText;
            await ControlValueChanged(isLoading);
        }

        /// <summary>
        /// The field is valid only when at least one coordinate is present and non-zero.
        /// </summary>
        protected override bool CheckIfValid() => !GetIsEmptyText(Text);

        public override string Text
        {
            get => _text;
            set
            {
                // Ordinal comparison skips notifications when the same text is assigned again.
                if (string.Equals(_text, value, System.StringComparison.Ordinal))
                {
                    return;
                }

                _text = value;
                // DisplayText is derived from Text, so its change is raised along with Text's own.
                OnPropertyChanged("DisplayText");
                OnPropertyChanged();
            }
        }

        public override string DisplayText => GetLocationText(Text);

        /// <summary>
        /// For example, "Latitude=51.5|Longitude=-0.1" gives "51.5, -0.1", as long as
        /// FieldHelper.GetSubField returns those parts.
        /// </summary>
        string GetLocationText(string text)
        {
            string locationText;
            if (GetIsEmptyText(text))
            {
                locationText = GetEmptyText();
            }
            else
            {
                var lat = FieldHelper.GetSubField("Latitude", text);
                var lon = FieldHelper.GetSubField("Longitude", text);
                locationText = $"{lat}, {lon}";
            }
            return locationText;
        }

        /// <summary>
        /// Empty only when both coordinates are blank or "0". "Latitude=0|Longitude=7" is not empty
        /// and displays as "0, 7".
        /// </summary>
        bool GetIsEmptyText(string text)
        {
            var isEmpty = false;
            var lat = FieldHelper.GetSubField("Latitude", text);
            var lon = FieldHelper.GetSubField("Longitude", text);
            if (StringHelper.IsEmpty(lat) || lat == "0")
            {
                if (StringHelper.IsEmpty(lon) || lon == "0")
                {
                    isEmpty = true;
                }
            }
            return isEmpty;
        }

        string GetEmptyText()
        {
            var key = "NoLocationEntered";
            return FieldHelper.GetTranslation(key);
        }

        /// <summary>
        /// The update runs on the main thread because setting Text raises property changes and
        /// OnChange writes to the label.
        /// </summary>
        public override async Task UpdateFieldValue(string text, byte[] bytes, bool isLoading = false) =>
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                Text = text;
                await OnChange(isLoading);
            });
    }
}
