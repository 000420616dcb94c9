/*
 * Code-behind that only builds the page from its XAML, which the XamlCompilation attribute
 * compiles ahead of time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalvaNex.Client.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddJobPage : ContentPage
    {
        public AddJobPage()
        {
            InitializeComponent();
        }
    }
}
