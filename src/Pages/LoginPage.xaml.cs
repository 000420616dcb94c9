/*
 * Login page built from compiled XAML, with two public methods that let callers move keyboard
 * focus to its username or password entry.
 */
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace DalvaNex.Client.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : ContentPage
    {
        public LoginPage()
        {
            // Creates the XAML-named entries, so both focus methods depend on this constructor
            // having run first.
            InitializeComponent();
        }

        public void FocusPassword()
        {
            this.PasswordEntry.Focus();
        }

        public void FocusUsername()
        {
            this.UsernameEntry.Focus();
        }
    }
}
