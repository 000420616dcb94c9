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
            // Loads the layout from the paired XAML; named elements stay null until this has run.
            InitializeComponent();
            
        }


    }
}
