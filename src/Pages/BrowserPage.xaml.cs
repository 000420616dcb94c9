/*
 * Xamarin.Forms page whose content InitializeComponent sets up at construction.
 */
using Xamarin.Forms;

namespace DalvaNex.Client.Pages {

    public partial class BrowserPage : ContentPage {
        public BrowserPage() {
            // Must run before any code uses the controls it creates.
            InitializeComponent();
        }
    }
}
