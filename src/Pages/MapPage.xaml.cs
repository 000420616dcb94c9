/*
 * Builds the page from compiled XAML, then has the shared MapBase instance attach to its grid in
 * job-edit mode.
 */
using DalvaNex.Client.CustomControls;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalvaNex.Client.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MapPage : ContentPage
    {
        public MapPage()
        {
            InitializeComponent();
            // Queued on the main thread after InitializeComponent, so the XAML grid exists; the
            // constructor returns before this runs.
            Device.BeginInvokeOnMainThread(async () => await MapBase.Instance.HookMapToView(MapGrid, MapBaseMode.JobEdit));
        }

        public Grid MapGrid => InternalMapGrid;
    }
}
