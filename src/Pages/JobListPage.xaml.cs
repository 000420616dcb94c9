/*
 * Page holding a main grid and a map grid. The constructor hands the map grid to the shared
 * MapBase instance, and AddMap later hooks the map into that grid in job-list mode.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using DalvaNex.Client.CustomControls;
using System.Threading.Tasks;

namespace DalvaNex.Client.Pages
{
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class JobListPage : ContentPage
  {
    // Set by InitializeComponent (JobListPage.Layout); CreateJobItemTemplate (JobListPage.ItemTemplate) binds to MainList.
    Grid InternalMainGrid;
    Grid InternalMapGrid;
    LiteList MainList;

    public Grid MainGrid
    {
      get { return InternalMainGrid; }
    }

    public Grid MapGrid
    {
      get { return InternalMapGrid; }
    }

    public JobListPage()
    {
      InitializeComponent();

      // Must follow InitializeComponent, which assigns the field that MapGrid returns.
      MapBase.Instance.JobListViewMapGrid = MapGrid;
    }

    public async Task AddMap()
    {
      await MapBase.Instance.HookMapToView(MapGrid, MapBaseMode.JobList);
    }
  }
}
