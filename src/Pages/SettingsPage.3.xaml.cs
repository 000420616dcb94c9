using FreshMvvm;
using Newtonsoft.Json;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DalvaNex.Client.Pages
{
    public partial class SettingsPage
    {
    }
}
