/*
 * Defines a page whose constructor only builds its visual tree from compiled XAML markup.
 */
using DalvaNex.Client.CustomControls;
using DalvaNex.Client.Resources;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalvaNex.Client.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MessagesPage : ContentPage
    {
        public MessagesPage()
        {
            // Must run before any element named in the XAML is used.
            InitializeComponent();

        }
    }
}
