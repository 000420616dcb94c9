/*
 * Code-behind for an overlay page whose XAML is compiled at build time.
 */
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalvaNex.Client.Pages {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AlertWebPage : OverlayPage {
        public AlertWebPage() {
            // Builds the page's XAML-declared content.
            InitializeComponent();
        }
    }
}
