/*
 * A Xamarin.Forms settings page with no behavior beyond construction; its content comes from
 * InitializeComponent, and the XamlCompilation attribute asks for the markup to be compiled at
 * build time.
 */
using FreshMvvm;
using Newtonsoft.Json;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup;
using Rg.Plugins.Popup.Pages;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Security;
using Microsoft.Identity.Client;

using Esri.ArcGISRuntime.Data.UtilityNetworks;

namespace DalvaNex.Client.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {

        /// <summary>
        /// Parameterless, so the page can be created directly; the constructor wires no state,
        /// bindings or event handlers.
        /// </summary>
        public SettingsPage()
        {
            // Builds the layout in code (SettingsPage.Layout); this page has no XAML.
            InitializeComponent();
            
        }


    }
}
