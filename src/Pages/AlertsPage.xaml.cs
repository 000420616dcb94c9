using Xamarin.Forms.Xaml;

namespace DalvaNex.Client.Pages
{
    /// <summary>
    /// Popup listing the alerts; a tapped row opens it, and closing waits until all are read.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AlertsPage : OverlayPage
    {
        public AlertsPage()
        {
            InitializeComponent();
        }
    }
}
