/*
 * Code-behind for a XAML-compiled content page; it only loads its markup.
 */
using DalvaNex.Client.Interfaces;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalvaNex.Client.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TreeViewPage : ContentPage
    {
        public TreeViewPage()
        {
            InitializeComponent();
        }
    }
}
