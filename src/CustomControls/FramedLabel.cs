/*
 * Extends BorderedLabel with four bindable properties. Read-only dims the inner ContentLabel.
 * Selection switches the background and text colour to theme resources and back. TextAlignment
 * sets the inner label's horizontal alignment, and Key is only stored for the caller.
 */
using Xamarin.Forms;

namespace DalvaNex.Client.CustomControls
{
    /// <summary>
    /// A BorderedLabel that can be selected (selected colours), read-only (dimmed), carries a key
    /// and aligns its text.
    /// </summary>
    public class FramedLabel : BorderedLabel
    {
        /// <summary>
        /// Read-only is shown purely by opacity: 0.5 when true, 1 when false.
        /// </summary>
        public static readonly BindableProperty IsReadOnlyProperty = BindableProperty.Create(nameof(IsReadOnly), typeof(bool), typeof(FramedLabel), false, propertyChanged: (b, o, n) => ((FramedLabel)b).ContentLabel.Opacity = (bool)n ? 0.5 : 1);
        public static readonly BindableProperty IsSelectedProperty = BindableProperty.Create(nameof(IsSelected), typeof(bool), typeof(FramedLabel), false, propertyChanged: (b, o, n) => ((FramedLabel)b).ShowSelected((bool)n));
        public static readonly BindableProperty KeyProperty = BindableProperty.Create(nameof(Key), typeof(string), typeof(FramedLabel));
        public static readonly BindableProperty TextAlignmentProperty = BindableProperty.Create(nameof(TextAlignment), typeof(TextAlignment), typeof(FramedLabel), TextAlignment.Start, propertyChanged: (b, o, n) => ((FramedLabel)b).ContentLabel.HorizontalTextAlignment = (TextAlignment)n);

        public bool IsReadOnly
        {
            get => (bool)GetValue(IsReadOnlyProperty);
            set => SetValue(IsReadOnlyProperty, value);
        }

        public bool IsSelected
        {
            get => (bool)GetValue(IsSelectedProperty);
            set => SetValue(IsSelectedProperty, value);
        }

        /// <summary>
        /// The key of the item the label stands for.
        /// </summary>
        public string Key
        {
            get => (string)GetValue(KeyProperty);
            set => SetValue(KeyProperty, value);
        }

        /// <summary>
        /// Horizontal alignment of the text.
        /// </summary>
        public TextAlignment TextAlignment
        {
            get => (TextAlignment)GetValue(TextAlignmentProperty);
            set => SetValue(TextAlignmentProperty, value);
        }

        private void ShowSelected(bool selected)
        {
            if (selected)
            {
                // Dynamic resources are used so the selected colours follow a theme change while
                // the label stays selected.
                SetDynamicResource(BackgroundColorProperty, "SelectedItemBackgroundColor");
                ContentLabel.SetDynamicResource(Label.TextColorProperty, "SelectedItemTextColor");
            }
            else
            {
                // ClearValue, not a fixed colour, so the frame and label return to whatever their
                // style or default gives them. This also removes the dynamic resource links set on
                // selection.
                ClearValue(BackgroundColorProperty);
                ContentLabel.ClearValue(Label.TextColorProperty);
            }
        }
    }
}
