using DalvaNex.Client.Shared;
using DalvaNex.Client.Shared.Models;
using DalvaNex.Client.Shared.Models.Unexposed;
using DalvaNex.Client.Shared.ViewModels;
using DalvaNex.Core;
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
