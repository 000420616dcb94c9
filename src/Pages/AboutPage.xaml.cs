/*
 * Code-behind for a content page whose layout is defined entirely in XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalvaNex.Client.Pages {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AboutPage : ContentPage {
        public AboutPage() {
            // Builds the page's elements from its compiled XAML.
            this.InitializeComponent();
        }
    }
}
