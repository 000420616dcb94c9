/*
 * A XAML-compiled content page whose only code sets its icon image after loading its markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalvaNex.Client.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MainMasterPage : ContentPage
    {

        public MainMasterPage()
		{

			InitializeComponent();

            // Set after InitializeComponent, so it replaces any icon the XAML assigns.
            IconImageSource = "icon_menu.png";
		}
	}
}
