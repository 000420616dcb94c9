using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup;
using Rg.Plugins.Popup.Pages;
using DalvaNex.Client.Station;
using DalvaNex.Client.Charge;
using DalvaNex.Client.ViewModels;
using DalvaNex.Client.Utilities;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Security;
using Microsoft.Identity.Client;
using Essential.Interfaces;
using DalvaNex.Client.Station.AssetManagement;

using DalvaNex.Client.Utilities.DalvaNexErrors;
using Esri.ArcGISRuntime.Data.UtilityNetworks;

namespace DalvaNex.Client.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {

        /// <summary>
        /// Builds the page layout only; nothing here reads or stores settings.
        /// </summary>
        public SettingsPage()
        {
            // Loads the layout from the paired XAML; named elements stay null until this has run.
            InitializeComponent();
            
        }


    }
}
