/*
 * Code-behind for a compiled XAML content page whose constructor only builds its markup-defined
 * view.
 */
using DalvaNex.Client.Resources;
using FreshMvvm;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalvaNex.Client.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ListPickerPage : ContentPage
    {
        public ListPickerPage()
        {
            // Named XAML elements stay null until this call creates them.
            InitializeComponent();
        }
    }
}
