using DalvaNex.Client.CustomControls;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.PageModels;
using DalvaNex.Client.PageModels.HelperPageModels;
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
            InitializeComponent();
        }
    }
}
