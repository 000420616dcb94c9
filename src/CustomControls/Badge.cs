/*
 * A rounded frame around one centred label. Each bindable property's changed callback copies the
 * new value straight onto that label, so the label only changes through these properties.
 */
using Xamarin.Forms;

namespace DalvaNex.Client.CustomControls
{
    /// <summary>
    /// A small rounded frame showing a count or short text.
    /// </summary>
    public class Badge : Frame
    {
        /// <summary>
        /// A null BadgeText leaves the label without text.
        /// </summary>
        public static readonly BindableProperty BadgeTextProperty = BindableProperty.Create(nameof(BadgeText), typeof(string), typeof(Badge), null, propertyChanged: (b, o, n) => ((Badge)b)._label.Text = (string)n);
        public static readonly BindableProperty BadgeTextColorProperty = BindableProperty.Create(nameof(BadgeTextColor), typeof(Color), typeof(Badge), Color.Default, propertyChanged: (b, o, n) => ((Badge)b)._label.TextColor = (Color)n);
        /// <summary>
        /// The default of 14 matches the label's initial FontSize. The callback fires only on a
        /// change, so setting BadgeFontSize to 14 first leaves the label as it was.
        /// </summary>
        public static readonly BindableProperty BadgeFontSizeProperty = BindableProperty.Create(nameof(BadgeFontSize), typeof(double), typeof(Badge), 14d, propertyChanged: (b, o, n) => ((Badge)b)._label.FontSize = (double)n);

        private readonly Label _label = new Label { FontSize = 14, HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center };

        public Badge()
        {
            // Corner radius 12 with 2 vertical padding gives a pill shape around one line of short
            // text.
            HasShadow = false;
            CornerRadius = 12;
            Padding = new Thickness(8, 2);
            Content = _label;
        }

        public string BadgeText
        {
            get => (string)GetValue(BadgeTextProperty);
            set => SetValue(BadgeTextProperty, value);
        }

        public Color BadgeTextColor
        {
            get => (Color)GetValue(BadgeTextColorProperty);
            set => SetValue(BadgeTextColorProperty, value);
        }

        public double BadgeFontSize
        {
            get => (double)GetValue(BadgeFontSizeProperty);
            set => SetValue(BadgeFontSizeProperty, value);
        }
    }
}
