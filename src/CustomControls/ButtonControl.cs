/*
 * Builds a tappable button field inside the base control's body. The constructor creates a
 * ButtonBase and adds it to the body. Initialize then reads page field parameters for height,
 * size, position, text alignment and colour, applies them to the main button and its three grid
 * columns, and calls the base Initialize last. Taps go through a lazily cached command, which
 * reports a value change only when the field is not read-only. GetFieldData returns null, so the
 * button supplies no field data.
 */
using System.Threading.Tasks;
using DalvaNex.Client.Helpers;
using Xamarin.Forms;

namespace DalvaNex.Client.CustomControls
{
    public class ButtonControl : BaseControl
    {
        private Command _buttonTappedCommand;

        private ButtonBase _baseControl;
        public ButtonBase BaseControl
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

        public ButtonControl()
        {
            AddBaseControl();
        }

        private void AddBaseControl()
        {
            BaseControl = new ButtonBase();
            AddBodyControl(BaseControl);
        }

        public override void UpdateFieldProperties()
        {
            // The padlock flag is switched off before the base update runs, so the base update
            // sees it off.
            ShowPadlockForReadOnlyState = false;
            base.UpdateFieldProperties();
        }

        public override async Task Initialize()
        {
            UseDisabledLabelForReadOnlyState = false;
            IsValidatable = false;

            BaseControl.MainButton.LabelText = FieldLabel;

            Placeholder = FieldLabel;

            // Reading ButtonTappedCommand here creates the cached command, and the button keeps
            // that same instance.
            BaseControl.MainButton.TapCommand = ButtonTappedCommand;

            string buttonHeight = FieldHelper.GetPageFieldParameter(this.PageFieldInfo, Enums.PageFieldParameterType.ButtonHeight);
            SetButtonHeight(buttonHeight);

            string buttonSize = FieldHelper.GetPageFieldParameter(this.PageFieldInfo, Enums.PageFieldParameterType.ButtonSize);
            string buttonPosition = FieldHelper.GetPageFieldParameter(this.PageFieldInfo, Enums.PageFieldParameterType.ButtonPosition);
            SetButtonSizePosition(buttonSize, buttonPosition);

            string textAlignment = FieldHelper.GetPageFieldParameter(this.PageFieldInfo, Enums.PageFieldParameterType.TextAlignment);
            SetButtonTextAlignment(textAlignment);

            // Colour is applied after sizing and before the base Initialize; RefreshDisabledLabel
            // applies it again when the read-only state changes.
            SetButtonColour();

            await base.Initialize();
        }

        public override void RefreshDisabledLabel()
        {
            this.BaseControl.MainButton.IsReadOnly = this.IsReadOnly;
            this.SetButtonColour();
        }

        private void SetButtonColour()
        {
            // Read-only wins: the ReadOnlyColor resource replaces any configured colour and the
            // ButtonColor parameter is not read.
            if (IsReadOnly)
            {
                BaseControl.MainButton.BackgroundColor = (Color)Application.Current.Resources["ReadOnlyColor"];
                return;
            }

            string buttonColour = FieldHelper.GetPageFieldParameter(this.PageFieldInfo, Enums.PageFieldParameterType.ButtonColor);
            if (buttonColour.NotEmpty())
            {
                try
                {
                    // ColorTypeConverter accepts strings such as "#FF0000" or "Red". A string it
                    // cannot parse throws, and the catch leaves the current background unchanged.
                    object colour = new ColorTypeConverter().ConvertFromInvariantString(buttonColour);
                    if(colour is Color c)
                    {
                        BaseControl.MainButton.BackgroundColor = c;
                    }
                }
                catch
                {
                    // Do nothing
                }
            }
        }

        private void SetButtonHeight(string buttonHeight)
        {
            if (buttonHeight.NotEmpty())
            {
                int height = buttonHeight.ToInt();
                // A height of zero or less leaves HeightRequest unchanged, so the button keeps its
                // default height.
                if (height > 0)
                {
                    BaseControl.MainButton.HeightRequest = height;
                }
            }
        }

        private void SetButtonTextAlignment(string textAlignment)
        {
            // Both spellings of centre are accepted. "Right" maps to End, and any other value
            // leaves the current alignment.
            if (textAlignment.SameAs("Center") || textAlignment.SameAs("Centre"))
            {
                BaseControl.MainButton.TextAlignment = TextAlignment.Center;
            }

            if (textAlignment.SameAs("Right"))
            {
                BaseControl.MainButton.TextAlignment = TextAlignment.End;
            }
        }

        /// <summary>
        /// Sizes the button by setting the widths of the three BaseControl columns; the button sits
        /// in the middle column. By default the outer columns are 0 and the middle is 1*, which
        /// gives a full-width button. Any size other than Medium or Small keeps that default,
        /// whatever the position.
        /// </summary>
        private void SetButtonSizePosition(string buttonSize, string buttonPosition)
        {
            GridLength left = new GridLength(0, GridUnitType.Absolute);
            GridLength middle = GridLength.Star;
            GridLength right = new GridLength(0, GridUnitType.Absolute);
            
            if (buttonSize.SameAs("Medium"))
            {
                // Medium with Centre gives 1*:2*:1*, so the button takes half the width. The
                // Right/Left test below does not match this case, so the middle column stays at
                // 2*.
                if (buttonPosition.SameAs("Center") || buttonPosition.SameAs("Centre"))
                {
                    left = GridLength.Star;
                    middle = new GridLength(2, GridUnitType.Star);
                    right = GridLength.Star;
                }
                if (buttonPosition.SameAs("Right"))
                {
                    // Medium Right gives 1*:1*:0, so the middle column is still the default star
                    // and the button fills the right half.
                    left = GridLength.Star;
                    right = new GridLength(0, GridUnitType.Absolute);
                }
                else if (buttonPosition.SameAs("Left"))
                {
                    left = new GridLength(0, GridUnitType.Absolute);
                    right = GridLength.Star;
                }
            }
            else if (buttonSize.SameAs("Small"))
            {
                if (buttonPosition.SameAs("Center") || buttonPosition.SameAs("Centre"))
                {
                    // Small with Centre gives 3*:2*:3*, so the button takes 2/8, a quarter of the
                    // width.
                    left = new GridLength(3, GridUnitType.Star);
                    middle = new GridLength(2, GridUnitType.Star);
                    right = new GridLength(3, GridUnitType.Star);
                }
                if (buttonPosition.SameAs("Right"))
                {
                    // Small Right gives 6*:2*:0 and Small Left gives 0:2*:6*, a quarter-width
                    // button against one edge.
                    left = new GridLength(6, GridUnitType.Star);
                    middle = new GridLength(2, GridUnitType.Star);
                    right = new GridLength(0, GridUnitType.Absolute);
                }
                else if (buttonPosition.SameAs("Left"))
                {
                    left = new GridLength(0, GridUnitType.Absolute);
                    middle = new GridLength(2, GridUnitType.Star);
                    right = new GridLength(6, GridUnitType.Star);
                }
            }

            // BaseControl must already define at least three column definitions.
            BaseControl.ColumnDefinitions[0].Width = left;
            BaseControl.ColumnDefinitions[1].Width = middle;
            BaseControl.ColumnDefinitions[2].Width = right;
        }

        public Command ButtonTappedCommand => _buttonTappedCommand ?? (_buttonTappedCommand = new Command(async () => await ButtonTapped()));

        private async Task ButtonTapped()
        {
            // Taps on a read-only button are ignored and never reach ControlValueChanged.
            if (IsReadOnly)
            {
                return;
            }

            await ControlValueChanged();
        }

        public override Models.JobFieldDetailView GetFieldData()
        {
            return null;
        }
    }
}
