using Xamarin.Forms;

namespace DalvaNex.Client.ExtendedControls
{
    /// <summary>
    /// Extended Button Custom Control Definition
    /// </summary>
    public class ExtendedButton : Button
    {
        public ExtendedButton()
        {
        }

        /// <summary>
        /// <para>HorizontalContentAlignment - BindingObject</para>
        /// <para>Description: Defines the Horizontal Content Alignment value for the Content Control</para>
        /// </summary>
        public static readonly BindableProperty HorizontalContentAlignmentProperty = BindableProperty.Create(
            propertyName: "HorizontalContentAlignment",
            returnType: typeof(TextAlignment),
            declaringType: typeof(ExtendedButton),
            defaultValue: null,
            defaultBindingMode: BindingMode.TwoWay,
            validateValue: null,
            propertyChanged: null);

        /// <summary>
        /// <para>HorizontalContentAlignment - Public Accessor</para>
        /// <para>Description: Defines the Horizontal Content Alignment value for the Content Control</para>
        /// </summary>
        public TextAlignment HorizontalContentAlignment
        {
            // All four properties default to two-way binding, so a value set on the button is also
            // written back to whatever source it is bound to.
            get => (TextAlignment)GetValue(HorizontalContentAlignmentProperty);
            set
            {
                // Equal values return early, so an unchanged assignment neither stores anything
                // nor raises a change notification.
                if (HorizontalContentAlignment == value)
                {
                    return;
                }
                SetValue(HorizontalContentAlignmentProperty, value);
                // Raised only after SetValue, so listeners that read the property see the new
                // value.
                OnPropertyChanged(nameof(HorizontalContentAlignment));
            }
        }

        /// <summary>
        /// <para>UwpHoverColor - BindingObject</para>
        /// <para>Description: Defines the Hovering Color for UWP Buttons</para>
        /// </summary>
        public static readonly BindableProperty UwpHoverColorProperty = BindableProperty.Create(
            propertyName: "UwpHoverColor",
            returnType: typeof(Color),
            declaringType: typeof(ExtendedButton),
            defaultValue: null,
            defaultBindingMode: BindingMode.TwoWay,
            validateValue: null,
            propertyChanged: null);

        /// <summary>
        /// <para>UwpHoverColor - Public Accessor</para>
        /// <para>Description: Defines the Hovering Color for UWP Buttons</para>
        /// </summary>
        public Color UwpHoverColor
        {
            // The hover and pressed colours only hold values here; nothing in this class reads
            // them to paint the button.
            get => (Color)GetValue(UwpHoverColorProperty);
            set
            {
                // Same early return as the alignment setter: reassigning the current colour does
                // nothing.
                if (UwpHoverColor == value)
                {
                    return;
                }
                SetValue(UwpHoverColorProperty, value);
                OnPropertyChanged(nameof(UwpHoverColor));
            }
        }

        /// <summary>
        /// <para>UwpPressedColor - BindingObject</para>
        /// <para>Description: Defines the Pressed Color for UWP Buttons</para>
        /// </summary>
        public static readonly BindableProperty UwpPressedColorProperty = BindableProperty.Create(
            propertyName: "UwpPressedColor",
            returnType: typeof(Color),
            declaringType: typeof(ExtendedButton),
            defaultValue: null,
            defaultBindingMode: BindingMode.TwoWay,
            validateValue: null,
            propertyChanged: null);

        /// <summary>
        /// <para>UwpPressedColor - Public Accessor</para>
        /// <para>Description: Defines the Pressed Color for UWP Buttons</para>
        /// </summary>
        public Color UwpPressedColor
        {
            get => (Color)GetValue(UwpPressedColorProperty);
            set
            {
                // Comparison uses Color equality, so a colour with the same components counts as
                // unchanged.
                if (UwpPressedColor == value)
                {
                    return;
                }
                SetValue(UwpPressedColorProperty, value);
                OnPropertyChanged(nameof(UwpPressedColor));
            }
        }
        /// <summary>
        /// <para>PressedTextColor - BindingObject</para>
        /// <para>Description: Defines the Pressed TextColor for UWP Buttons</para>
        /// </summary>
        public static readonly BindableProperty PressedTextColorProperty = BindableProperty.Create(
            propertyName: "PressedTextColor",
            returnType: typeof(Color),
            declaringType: typeof(ExtendedButton),
            defaultValue: null,
            defaultBindingMode: BindingMode.TwoWay,
            validateValue: null,
            propertyChanged: null);

        /// <summary>
        /// <para>PressedTextColor - Public Accessor</para>
        /// <para>Description: Defines the Pressed Text Color for UWP Buttons</para>
        /// </summary>
        public Color PressedTextColor
        {
            // Although the name has no platform prefix, this holds the text colour for the pressed
            // state alongside the two UWP colours.
            get => (Color)GetValue(PressedTextColorProperty);
            set
            {
                // Skips the store and notification when the colour is unchanged.
                if (PressedTextColor == value)
                {
                    return;
                }

                SetValue(PressedTextColorProperty, value);
                OnPropertyChanged(nameof(PressedTextColor));
            }
        }
    }
}
