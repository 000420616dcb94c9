/*
 * A Grid-based side panel entry that runs a command when its TapBox element is tapped. The
 * constructor binds ShowPageCommand to the binding context's ShowPageCommand property, and the tap
 * gesture calls that command's Execute with a null parameter.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalvaNex.Client.CustomControls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SidePanelItemControl : Grid
    {
        public SidePanelItemControl()
        {
            InitializeComponent();

            this.SetBinding(ShowPageCommandProperty, "ShowPageCommand", BindingMode.OneTime);
            // The lambda reads ShowPageCommand at tap time, not at construction, so it uses
            // whatever command the binding has set by then.
            TapBox.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => ShowPageCommand.Execute(null)) });
        }

        public static readonly BindableProperty ShowPageCommandProperty = BindableProperty.Create("ShowPageCommand", typeof(Command), typeof(SidePanelItemControl), null, BindingMode.OneWay);
        public Command ShowPageCommand
        {
            get
            {
                return (Command)GetValue(ShowPageCommandProperty);
            }
            set
            {
                // An equal value returns early, so no change notification is raised.
                if (Equals(ShowPageCommand, value))
                {
                    return;
                }

                SetValue(ShowPageCommandProperty, value);
                OnPropertyChanged(nameof(ShowPageCommand));
            }
        }
    }
}
