using DalvaNex.Client.Helpers;
using Xamarin.Forms.Xaml;

namespace DalvaNex.Client.Pages
{
    /// <summary>
    /// Popup for one alert: its time, its body by content type and its link.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AlertPage : OverlayPage
    {
        public AlertPage()
        {
            InitializeComponent();
            MarkdownBody.Theme = MarkdownHelper.GetTheme();
        }
    }
}
