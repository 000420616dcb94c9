/*
 * Code-behind for a Xamarin.Forms page whose XAML is compiled at build time; its constructor only
 * loads that markup.
 */
using DalvaNex.Client.CustomControls;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.PageModels;
using FreshMvvm;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalvaNex.Client.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ParentChildHierarchyPage : ContentPage
    {
        public ParentChildHierarchyPage()
        {
            // Builds the page's visual tree from the paired XAML; x:Name fields are assigned here,
            // so they stay null until this call.
            InitializeComponent();
        }
    }
}
