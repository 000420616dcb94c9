/*
 * Code-behind for a XAML content page whose markup is compiled at build time.
 */
using DalvaNex.Client.ExtendedControls;
using DalvaNex.Client.PageModels;
using FreshMvvm;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalvaNex.Client.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BulkChangePage : ContentPage
    {
        public BulkChangePage()
        {
            // Builds the controls declared in XAML; without this call the page stays empty.
            InitializeComponent();
        }
    }
}
