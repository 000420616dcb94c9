using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DalvaNex.Host;
using DalvaNex.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DalvaNex.Client.Tests
{
    /// <summary>
    /// The server and the app on the Host's screen, in process, as a user at the text screen has them.
    /// </summary>
    public sealed class AppSession : IDisposable
    {
        private readonly WebApplication _server;
        public readonly Screen Screen = new Screen();
        public string Url { get; }
        public string Last { get; private set; }
        public WebApplication Server => _server;
        public Store Store => _server.Services.GetRequiredService<Store>();
        /// <summary>The app's data folder.</summary>
        public string Folder { get; }

        /// <summary>Starts the server and the app; settings are written over the default ones.</summary>
        public AppSession(IDictionary<string, string> settings = null)
        {
            // no config file watchers: each one takes an inotify instance, and the user's limit is small
            Environment.SetEnvironmentVariable("DOTNET_hostBuilder__reloadConfigOnChange", "false");
            _server = ServerApp.Build(new[] { "--urls", "http://127.0.0.1:0" });
            _server.StartAsync().Wait();
            Url = _server.Urls.First();
            Folder = Path.Combine(Path.GetTempPath(), "dnx-" + Guid.NewGuid().ToString("N"));
            var all = new Dictionary<string, string>
            {
                ["ProvisioningServiceUrl"] = Url,
                ["W3WServiceUrl"] = Url,
            };
            foreach (var setting in settings ?? all)
            {
                all[setting.Key] = setting.Value;
            }
            // a new device: no position fed yet
            Xamarin.Essentials.Geolocation.LastLocation = null;
            Plugin.Geolocator.CrossGeolocator.Current = new Plugin.Geolocator.GeolocatorImplementation();
            Fresh();
            Last = Screen.Start(Folder, all);
        }

        /// <summary>The app's statics as a new process has them (a session may end mid-edit or mid-sync).</summary>
        private static void Fresh()
        {
            App.IsEditing = App.IsSyncing = App.IsMessageSyncing = false;
            App.ExternalUri = null;
            DalvaNex.Client.PageModels.JobListPageModel.Subscribed = false;
            typeof(CustomControls.MapBase).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        /// <summary>Ends the app and starts it again on the same data folder; returns the first screen.</summary>
        public string Restart()
        {
            Screen.Stop();
            Fresh();
            return Last = Screen.Start(Folder, null);
        }

        /// <summary>Runs the commands one by one; returns the last screen.</summary>
        public string Do(params string[] commands)
        {
            foreach (var command in commands)
            {
                Last = Screen.Run(command);
            }
            return Last;
        }

        /// <summary>Signs in from the Login page; returns the screen after it (the urgent alert).</summary>
        public string SignIn(string user = "alex@example.com", string password = "alex-pass-1")
        {
            return Do("type Username " + user, "tap Next", "type Password " + password, "tap Login");
        }

        /// <summary>Signs in, reads the urgent alert and closes the popup: the job list.</summary>
        public string SignInToJobList() => Do(SignIn().Contains("Storm warning") ? new[] { "tap Storm", "tap Close", "tap Close" } : new string[0]);

        public void Dispose()
        {
            Screen.Stop();
            _server.StopAsync().Wait();
        }
    }
}
