/*
 * Grid-based control that creates a FramedLabel, adds it to its children, and exposes it and a
 * bindable string Key, each raising a change notification only when the assigned value differs.
 */
using Xamarin.Forms;

namespace DalvaNex.Client.CustomControls
{
    public partial class ToggleButton : Grid
    {
        /// <summary>
        /// Backs Key so it can be data-bound; its default is null.
        /// </summary>
        public static readonly BindableProperty KeyProperty =
            BindableProperty.Create(
                nameof(Key),
                typeof(string),
                typeof(ToggleButton),
                default(string));

        private FramedLabel buttonControl;

        public ToggleButton() 
        {
            InitializeComponent();
            ButtonControl = new FramedLabel();
            Children.Add(ButtonControl);
        }

        public FramedLabel ButtonControl
        {
            get => buttonControl;
            set
            {
                // Skips the notification when the same label is assigned again.
                if (Equals(buttonControl, value)) return;
                buttonControl = value;
                OnPropertyChanged();
            }
        }

        public string Key
        {
            get => (string)GetValue(KeyProperty);
            set
            {
                if (string.Equals(Key, value)) return;
                SetValue(KeyProperty, value);
                OnPropertyChanged();
            }
        }
    }
}
