/*
 * Builds a two-row grid with the icon label above the caption label, both styled through dynamic
 * resources. Each bindable property is pushed into a label, or into the view's opacity, from its
 * property-changed callback, so the labels change only when a property changes. Taps are caught on
 * the grid and filtered in OnTapped.
 */
using System.Windows.Input;
using Xamarin.Forms;

namespace DalvaNex.Client.CustomControls
{
    /// <summary>
    /// A bar button: an icon glyph over a caption. Tapping runs TapCommand unless IsDisabled,
    /// which also dims it. The tap sits on the inner grid, so subclasses own GestureRecognizers.
    /// </summary>
    public class MenuButton : ContentView
    {
        public static readonly BindableProperty IconTextProperty = BindableProperty.Create(nameof(IconText), typeof(string), typeof(MenuButton), null, propertyChanged: (b, o, n) => ((MenuButton)b)._icon.Text = (string)n);
        public static readonly BindableProperty LabelTextProperty = BindableProperty.Create(nameof(LabelText), typeof(string), typeof(MenuButton), null, propertyChanged: (b, o, n) => ((MenuButton)b)._caption.Text = (string)n);
        public static readonly BindableProperty IsLabelVisibleProperty = BindableProperty.Create(nameof(IsLabelVisible), typeof(bool), typeof(MenuButton), true, propertyChanged: (b, o, n) => ((MenuButton)b)._caption.IsVisible = (bool)n);
        /// <summary>
        /// Only opacity changes (0.4 when disabled, 1 otherwise); IsEnabled is untouched, so taps
        /// still arrive and OnTapped blocks them.
        /// </summary>
        public static readonly BindableProperty IsDisabledProperty = BindableProperty.Create(nameof(IsDisabled), typeof(bool), typeof(MenuButton), false, propertyChanged: (b, o, n) => ((MenuButton)b).Opacity = (bool)n ? 0.4 : 1);
        /// <summary>
        /// No callback is needed; the command is read at tap time.
        /// </summary>
        public static readonly BindableProperty TapCommandProperty = BindableProperty.Create(nameof(TapCommand), typeof(ICommand), typeof(MenuButton));
        public static readonly BindableProperty IconTextColorProperty = BindableProperty.Create(nameof(IconTextColor), typeof(Color), typeof(MenuButton), Color.Default, propertyChanged: ApplyIconTextColor);

        private readonly Label _icon = new Label { HorizontalTextAlignment = TextAlignment.Center };
        private readonly Label _caption = new Label { HorizontalTextAlignment = TextAlignment.Center };

        public MenuButton()
        {
            _icon.SetDynamicResource(StyleProperty, "IconLabel");
            _caption.SetDynamicResource(StyleProperty, "ControlLabel");
            // The first row takes the remaining height and the caption row sizes to its text, so
            // the icon fills whatever space the caption leaves.
            var grid = new Grid { RowSpacing = 0, RowDefinitions = { new RowDefinition(), new RowDefinition { Height = GridLength.Auto } } };
            grid.Children.Add(_icon, 0, 0);
            grid.Children.Add(_caption, 0, 1);
            grid.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(OnTapped) });
            Content = grid;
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

        public bool IsLabelVisible
        {
            get => (bool)GetValue(IsLabelVisibleProperty);
            set => SetValue(IsLabelVisibleProperty, value);
        }

        /// <summary>
        /// Dims the button and stops TapCommand.
        /// </summary>
        public bool IsDisabled
        {
            get => (bool)GetValue(IsDisabledProperty);
            set => SetValue(IsDisabledProperty, value);
        }

        public ICommand TapCommand
        {
            get => (ICommand)GetValue(TapCommandProperty);
            set => SetValue(TapCommandProperty, value);
        }

        /// <summary>
        /// Colour of the icon; Default leaves the style's colour.
        /// </summary>
        public Color IconTextColor
        {
            get => (Color)GetValue(IconTextColorProperty);
            set => SetValue(IconTextColorProperty, value);
        }

        private static void ApplyIconTextColor(BindableObject bindable, object oldValue, object newValue)
        {
            var icon = ((MenuButton)bindable)._icon;
            if ((Color)newValue == Color.Default)
            {
                // Clearing the value, rather than setting Default, lets the IconLabel style's text
                // colour apply again.
                icon.ClearValue(Label.TextColorProperty);
            }
            else
            {
                icon.TextColor = (Color)newValue;
            }
        }

        private void OnTapped()
        {
            // IsDisabled is checked first, then CanExecute with a null parameter; the command
            // always receives null.
            if (!IsDisabled && TapCommand != null && TapCommand.CanExecute(null))
            {
                TapCommand.Execute(null);
            }
        }
    }
}
