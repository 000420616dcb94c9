/*
 * Shows a glyph label and a caption side by side, styled by the IconLabel and ListLabel resources.
 * The text properties are copied to the labels when they change. IsSelected, IsDarkTheme and
 * DarkTextColor all go through UpdateColors, which recomputes both labels' colour from the current
 * state, so the order in which they are set does not matter.
 */
using Xamarin.Forms;

namespace DalvaNex.Client.CustomControls
{
    /// <summary>
    /// An icon glyph beside a caption. Selected shows in the accent colour; otherwise the text
    /// is DarkTextColor on a dark theme and the style's colour on a light one. Taps come from
    /// the caller's GestureRecognizers.
    /// </summary>
    public class IconLabelButton : ContentView
    {
        public static readonly BindableProperty IconTextProperty = BindableProperty.Create(nameof(IconText), typeof(string), typeof(IconLabelButton), null, propertyChanged: (b, o, n) => ((IconLabelButton)b)._icon.Text = (string)n);
        public static readonly BindableProperty LabelTextProperty = BindableProperty.Create(nameof(LabelText), typeof(string), typeof(IconLabelButton), null, propertyChanged: (b, o, n) => ((IconLabelButton)b)._caption.Text = (string)n);
        public static readonly BindableProperty IsDarkThemeProperty = BindableProperty.Create(nameof(IsDarkTheme), typeof(bool), typeof(IconLabelButton), false, propertyChanged: (b, o, n) => ((IconLabelButton)b).UpdateColors());
        public static readonly BindableProperty IsSelectedProperty = BindableProperty.Create(nameof(IsSelected), typeof(bool), typeof(IconLabelButton), false, propertyChanged: (b, o, n) => ((IconLabelButton)b).UpdateColors());

        private readonly Label _icon = new Label { VerticalTextAlignment = TextAlignment.Center };
        private readonly Label _caption = new Label { VerticalTextAlignment = TextAlignment.Center };
        /// <summary>
        /// A plain field, not a bindable property, so it cannot be data-bound; its setter recolours
        /// at once.
        /// </summary>
        private Color _darkTextColor = Color.White;

        /// <summary>
        /// UpdateColors is not run here because the defaults, not selected and not dark, already
        /// mean the style's colour.
        /// </summary>
        public IconLabelButton()
        {
            _icon.SetDynamicResource(StyleProperty, "IconLabel");
            _caption.SetDynamicResource(StyleProperty, "ListLabel");
            Content = new StackLayout { Orientation = StackOrientation.Horizontal, Children = { _icon, _caption } };
        }

        public string IconText
        {
            get => (string)GetValue(IconTextProperty);
            set => SetValue(IconTextProperty, value);
        }

        public string LabelText
        {
            get => (string)GetValue(LabelTextProperty);
            set => SetValue(LabelTextProperty, value);
        }

        public bool IsDarkTheme
        {
            get => (bool)GetValue(IsDarkThemeProperty);
            set => SetValue(IsDarkThemeProperty, value);
        }

        public bool IsSelected
        {
            get => (bool)GetValue(IsSelectedProperty);
            set => SetValue(IsSelectedProperty, value);
        }

        /// <summary>
        /// Text colour on a dark theme (white unless set).
        /// </summary>
        public Color DarkTextColor
        {
            get => _darkTextColor;
            set
            {
                _darkTextColor = value;
                UpdateColors();
            }
        }

        /// <summary>
        /// Priority is selected, then dark theme, then style. For example, with IsSelected and
        /// IsDarkTheme both true the labels get AccentColor; clearing IsSelected then switches them
        /// to DarkTextColor.
        /// </summary>
        private void UpdateColors()
        {
            foreach (var label in new[] { _icon, _caption })
            {
                if (IsSelected)
                {
                    label.SetDynamicResource(Label.TextColorProperty, "AccentColor");
                }
                else if (IsDarkTheme)
                {
                    label.TextColor = DarkTextColor;
                }
                else
                {
                    // Clearing the local value lets the style's colour show again instead of a
                    // leftover accent or dark colour.
                    label.ClearValue(Label.TextColorProperty);
                }
            }
        }
    }
}
