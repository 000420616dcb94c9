/*
 * Code-behind for a content page whose layout comes entirely from its XAML.
 */
using FreshMvvm;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using DalvaNex.Client.CustomControls;
using Xamarin.Forms.Xaml.Diagnostics;

namespace DalvaNex.Client.Pages
{
    [XamlCompilation(XamlCompilationOptions.Skip)]
    public partial class DateTimePickerPage : ContentPage
    {
        public DateTimePickerPage()
        {
            // Because compilation is skipped, the XAML is parsed here at runtime, so markup errors
            // appear when the page is constructed.
            InitializeComponent();
        }
    }
}
