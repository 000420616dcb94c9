using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalvaNex.Client.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {

        /// <summary>
        /// Builds the page layout only; nothing here reads or stores settings.
        /// </summary>
        public SettingsPage()
        {
            // Builds the layout in code (SettingsPage.2); this page has no XAML.
            InitializeComponent();
            
        }


    }
}
